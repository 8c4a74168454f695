// Stand-in for DLToolkit.Forms.Controls.FlowListView (package DLToolkit.Forms.Controls.FlowListView): a ListView whose
// rows each hold several items of FlowItemsSource, every item drawn with FlowColumnTemplate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    /// <summary>
    /// A tap on a column raises no FlowItemTapped event and runs no FlowItemTappedCommand, unlike
    /// the package's FlowListView, which has both; only the width-based column count and the rows
    /// of FlowColumnTemplate views are kept.
    /// </summary>
    public class FlowListView : ListView
    {
        public static readonly BindableProperty FlowItemsSourceProperty =
            BindableProperty.Create(nameof(FlowItemsSource), typeof(IList), typeof(FlowListView), null,
                propertyChanged: (b, o, n) => ((FlowListView)b).OnFlowItemsSourceChanged((IList)o, (IList)n));

        public static readonly BindableProperty FlowColumnTemplateProperty =
            BindableProperty.Create(nameof(FlowColumnTemplate), typeof(DataTemplate), typeof(FlowListView), null,
                propertyChanged: (b, o, n) => ((FlowListView)b).ReloadRows());

        public static readonly BindableProperty FlowColumnMinWidthProperty =
            BindableProperty.Create(nameof(FlowColumnMinWidth), typeof(double), typeof(FlowListView), 50d,
                propertyChanged: (b, o, n) => ((FlowListView)b).ReloadRows());

        int columnCount = 1;

        public FlowListView() : base(ListViewCachingStrategy.RetainElement)
        {
            ItemTemplate = new DataTemplate(() => new FlowRowCell(this));
            SizeChanged += (s, e) =>
            {
                if (DesiredColumnCount() != columnCount)
                    ReloadRows();
            };
        }

        /// <summary>Kept for the package's start-up call; nothing platform-side to register.</summary>
        public static void Init()
        {
        }

        public IList FlowItemsSource
        {
            get { return (IList)GetValue(FlowItemsSourceProperty); }
            set { SetValue(FlowItemsSourceProperty, value); }
        }

        public DataTemplate FlowColumnTemplate
        {
            get { return (DataTemplate)GetValue(FlowColumnTemplateProperty); }
            set { SetValue(FlowColumnTemplateProperty, value); }
        }

        public double FlowColumnMinWidth
        {
            get { return (double)GetValue(FlowColumnMinWidthProperty); }
            set { SetValue(FlowColumnMinWidthProperty, value); }
        }

        int DesiredColumnCount()
        {
            // Until the list has a width every item sits on its own row.
            if (Width <= 0 || FlowColumnMinWidth <= 0)
                return 1;
            return Math.Max(1, (int)Math.Floor(Width / FlowColumnMinWidth));
        }

        void OnFlowItemsSourceChanged(IList oldList, IList newList)
        {
            if (oldList is INotifyCollectionChanged oldNotify)
                oldNotify.CollectionChanged -= OnFlowItemsChanged;
            if (newList is INotifyCollectionChanged newNotify)
                newNotify.CollectionChanged += OnFlowItemsChanged;
            ReloadRows();
        }

        void OnFlowItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ReloadRows();
        }

        void ReloadRows()
        {
            columnCount = DesiredColumnCount();
            var items = FlowItemsSource;
            if (items == null)
            {
                ItemsSource = null;
                return;
            }
            var rows = new ObservableCollection<IList<object>>();
            List<object> row = null;
            foreach (var item in items.Cast<object>().ToList())
            {
                if (row == null || row.Count == columnCount)
                {
                    row = new List<object>();
                    rows.Add(row);
                }
                row.Add(item);
            }
            ItemsSource = rows;
        }

        internal View CreateColumnView(object item)
        {
            var template = FlowColumnTemplate;
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, this);
            if (template == null)
                return new Label { Text = item?.ToString() };
            var content = template.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            view.BindingContext = item;
            return view;
        }

        internal int ColumnCount => columnCount;

        class FlowRowCell : ViewCell
        {
            readonly FlowListView owner;

            public FlowRowCell(FlowListView owner)
            {
                this.owner = owner;
            }

            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();
                var row = BindingContext as IList<object>;
                if (row == null)
                {
                    View = null;
                    return;
                }
                var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
                for (var i = 0; i < owner.ColumnCount; i++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                for (var i = 0; i < row.Count; i++)
                {
                    var view = owner.CreateColumnView(row[i]);
                    Grid.SetColumn(view, i);
                    grid.Children.Add(view);
                }
                View = grid;
            }
        }
    }
}

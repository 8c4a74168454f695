/*
 * Builds a horizontal, scrolling row of tabs from a list of titles and tracks the selection by
 * title text, not by position. Assigning Children rebuilds every tab through BuildItems. Setting
 * ItemSelected, by a tab tap or from code, fires a callback that restyles the tabs through
 * UpdateItems, scrolls if AutoScroll is on and raises SelectedItemChanged. The three colour
 * properties also call UpdateItems, so colours may be set before or after the titles.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Horizontal bar of text tabs with a line under the selected one. Children holds the tab
    /// titles; ItemSelected is the selected title. Selecting a tab, by a tap or from code, raises
    /// SelectedItemChanged with the title and its index; with AutoScroll the bar scrolls the
    /// selected tab into view.
    /// </summary>
    public class SegmentedBarControl : ContentView
    {
        /// <summary>
        /// Holds a title, not an index, and is null by default, so no tab is highlighted until it
        /// is set; a title missing from Children is accepted and highlights nothing.
        /// </summary>
        public static readonly BindableProperty ItemSelectedProperty =
            BindableProperty.Create(nameof(ItemSelected), typeof(string), typeof(SegmentedBarControl), null,
                                    propertyChanged: OnItemSelectedChanged);

        public string ItemSelected
        {
            get { return (string)GetValue(ItemSelectedProperty); }
            set { SetValue(ItemSelectedProperty, value); }
        }

        public static readonly BindableProperty AutoScrollProperty =
            BindableProperty.Create(nameof(AutoScroll), typeof(bool), typeof(SegmentedBarControl), false);

        public bool AutoScroll
        {
            get { return (bool)GetValue(AutoScrollProperty); }
            set { SetValue(AutoScrollProperty, value); }
        }

        /// <summary>
        /// All three colours start as Color.Default, and each change restyles the existing tabs at
        /// once.
        /// </summary>
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SegmentedBarControl), Color.Default,
                                    propertyChanged: OnColorChanged);

        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        public static readonly BindableProperty SelectedTextColorProperty =
            BindableProperty.Create(nameof(SelectedTextColor), typeof(Color), typeof(SegmentedBarControl), Color.Default,
                                    propertyChanged: OnColorChanged);

        public Color SelectedTextColor
        {
            get { return (Color)GetValue(SelectedTextColorProperty); }
            set { SetValue(SelectedTextColorProperty, value); }
        }

        public static readonly BindableProperty SelectedLineColorProperty =
            BindableProperty.Create(nameof(SelectedLineColor), typeof(Color), typeof(SegmentedBarControl), Color.Default,
                                    propertyChanged: OnColorChanged);

        public Color SelectedLineColor
        {
            get { return (Color)GetValue(SelectedLineColorProperty); }
            set { SetValue(SelectedLineColorProperty, value); }
        }

        public event EventHandler<SelectedItemChangedEventArgs> SelectedItemChanged;

        readonly ScrollView scrollView;
        readonly StackLayout itemsLayout;
        /// <summary>
        /// Backing list for Children. The getter returns this same list, so adding titles to it in
        /// place does not rebuild the tabs; only assigning a list does.
        /// </summary>
        List<string> children = new List<string>();

        public SegmentedBarControl()
        {
            itemsLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
            scrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                Content = itemsLayout
            };
            Content = scrollView;
        }

        /// <summary>
        /// The tab titles, in order; setting the list rebuilds the tabs.
        /// </summary>
        public new List<string> Children
        {
            get { return children; }
            set
            {
                // A null list becomes an empty one, which clears every tab.
                children = value ?? new List<string>();
                BuildItems();
            }
        }

        /// <summary>
        /// Clears and recreates every tab, so a selection survives a rebuild only as a title: if
        /// the new list still contains ItemSelected, that tab is highlighted again.
        /// </summary>
        void BuildItems()
        {
            itemsLayout.Children.Clear();
            for (int i = 0; i < children.Count; i++)
            {
                var title = children[i];
                var label = new Label
                {
                    Text = title,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(16, 10, 16, 8)
                };
                // The 2-high line under the title marks the selection; UpdateItems gives it
                // SelectedLineColor or makes it transparent.
                var line = new BoxView { HeightRequest = 2 };
                var item = new StackLayout
                {
                    Spacing = 0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = { label, line }
                };

                var tapGestureRecognizer = new TapGestureRecognizer();
                // Each handler captures its own title. Tapping the tab that is already selected
                // sets the same value, so no callback runs and SelectedItemChanged is not raised
                // again.
                tapGestureRecognizer.Tapped += (sender, e) => ItemSelected = title;
                item.GestureRecognizers.Add(tapGestureRecognizer);

                itemsLayout.Children.Add(item);
            }

            // Applies the current selection and colours to the new tabs, because
            // OnItemSelectedChanged does not run on a rebuild.
            UpdateItems();
        }

        void UpdateItems()
        {
            for (int i = 0; i < itemsLayout.Children.Count; i++)
            {
                // Relies on the shape BuildItems gives each item: a StackLayout with the label at
                // 0 and the line at 1, where item i shows children[i].
                var item = (StackLayout)itemsLayout.Children[i];
                var label = (Label)item.Children[0];
                var line = (BoxView)item.Children[1];
                // Matching is by text, so equal titles are highlighted together. With Children A,
                // B, A and ItemSelected A, tabs 0 and 2 turn bold while the event reports index 0.
                var isSelected = children[i] == ItemSelected;

                label.TextColor = isSelected ? SelectedTextColor : TextColor;
                label.FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None;
                line.Color = isSelected ? SelectedLineColor : Color.Transparent;
            }
        }

        static void OnColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((SegmentedBarControl)bindable).UpdateItems();
        }

        static void OnItemSelectedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var bar = (SegmentedBarControl)bindable;
            var title = (string)newValue;
            // IndexOf gives the first match, or -1 for null or a title that is not listed.
            var index = bar.children.IndexOf(title);

            bar.UpdateItems();

            // The bounds check keeps ScrollToAsync from getting a tab that does not exist, as when
            // ItemSelected is set before Children.
            if (bar.AutoScroll && index >= 0 && index < bar.itemsLayout.Children.Count)
            {
                // The scroll is not awaited; the tab is selected whether or not it finishes.
                bar.scrollView.ScrollToAsync(bar.itemsLayout.Children[index], ScrollToPosition.MakeVisible, true);
            }

            // Raised even when index is -1, so handlers must accept a title that has no tab.
            bar.SelectedItemChanged?.Invoke(bar, new SelectedItemChangedEventArgs(title, index));
        }
    }
}

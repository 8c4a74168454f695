using System;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Row of tab options, one of which is selected. Tapping an option selects it; every change
    /// of SelectedSegment, from a tap or from code, highlights the option and raises ValueChanged.
    /// No option is selected until SelectedSegment is set.
    /// </summary>
    public class PbTab : StackLayout
    {
        public static readonly BindableProperty SelectedSegmentProperty =
            BindableProperty.Create(nameof(SelectedSegment), typeof(int), typeof(PbTab), -1,
                                    propertyChanged: OnSelectedSegmentChanged);

        public int SelectedSegment
        {
            get { return (int)GetValue(SelectedSegmentProperty); }
            set { SetValue(SelectedSegmentProperty, value); }
        }

        public event EventHandler ValueChanged;

        public PbTab()
        {
            Orientation = StackOrientation.Horizontal;
            Spacing = 0;
            HorizontalOptions = LayoutOptions.FillAndExpand;
        }

        protected override void OnAdded(View view)
        {
            base.OnAdded(view);

            var option = view as PbTabOption;
            if (option != null)
            {
                option.Clicked += Option_Clicked;
                option.SetSelected(Children.IndexOf(option) == SelectedSegment);
            }
        }

        void Option_Clicked(object sender, EventArgs e)
        {
            SelectedSegment = Children.IndexOf((View)sender);
        }

        static void OnSelectedSegmentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tab = (PbTab)bindable;
            for (int i = 0; i < tab.Children.Count; i++)
            {
                var option = tab.Children[i] as PbTabOption;
                if (option != null)
                {
                    option.SetSelected(i == (int)newValue);
                }
            }

            tab.ValueChanged?.Invoke(tab, EventArgs.Empty);
        }
    }
}

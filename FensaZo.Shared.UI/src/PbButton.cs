/*
 * Button subclass that carries five boolean bindable properties, each with a CLR wrapper so XAML,
 * styles and bindings can set it. The class only stores these values and never reads them, so any
 * visual effect depends on code that reads them from the button. All default to false except
 * ButtonTextCapitalise, which defaults to true.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class PbButton : Button
    {
        /// <summary>
        /// Registered with default false, so a button that never sets it reads false.
        /// </summary>
        public static readonly BindableProperty RoundedCornerProperty =
                                                      BindableProperty.Create("RoundedCorner",
                                                                              typeof(bool),
                                                                              typeof(bool),
                                                                              false);
        /// <summary>
        /// The wrapper goes through GetValue and SetValue rather than a backing field, so a value
        /// from a binding or style is what the getter returns.
        /// </summary>
        public bool RoundedCorner
        {
            get { return (bool)GetValue(PbButton.RoundedCornerProperty); }
            set { SetValue(PbButton.RoundedCornerProperty, value); }
        }

        /// <summary>
        /// The value is a bool flag, not a Color, and defaults to false.
        /// </summary>
        public static readonly BindableProperty DisabledButtonTextColorProperty =
                                                      BindableProperty.Create("DisabledButtonTextColor",
                                                                              typeof(bool),
                                                                              typeof(bool),
                                                                              false);
        public bool DisabledButtonTextColor
        {
            get { return (bool)GetValue(PbButton.DisabledButtonTextColorProperty); }
            set { SetValue(PbButton.DisabledButtonTextColorProperty, value); }
        }

        /// <summary>
        /// Default false; the value is held per button instance unless a style supplies it.
        /// </summary>
        public static readonly BindableProperty IsToolBarButtonProperty =
                                                      BindableProperty.Create("IsToolBarButton",
                                                                              typeof(bool),
                                                                              typeof(bool),
                                                                              false);
        public bool IsToolBarButton
        {
            get { return (bool)GetValue(PbButton.IsToolBarButtonProperty); }
            set { SetValue(PbButton.IsToolBarButtonProperty, value); }
        }

        /// <summary>
        /// Default false, like the flags above.
        /// </summary>
        public static readonly BindableProperty IsZeroPaddingProperty =
                                                      BindableProperty.Create("IsZeroPadding",
                                                                              typeof(bool),
                                                                              typeof(bool),
                                                                              false);
        public bool IsZeroPadding
        {
            get { return (bool)GetValue(PbButton.IsZeroPaddingProperty); }
            set { SetValue(PbButton.IsZeroPaddingProperty, value); }
        }

        /// <summary>
        /// The only flag that defaults to true, so capitalisation stays on unless a button sets it
        /// to false explicitly.
        /// </summary>
        public static readonly BindableProperty ButtonTextCapitaliseProperty =
                                                      BindableProperty.Create("ButtonTextCapitalise",
                                                                              typeof(bool),
                                                                              typeof(bool),
                                                                              true);
        public bool ButtonTextCapitalise
        {
            get { return (bool)GetValue(PbButton.ButtonTextCapitaliseProperty); }
            set { SetValue(PbButton.ButtonTextCapitaliseProperty, value); }
        }
    }
}

/*
 * Applies PbButton options to the native Android button on first attachment. It sets a custom
 * typeface when a font family is given, evens out vertical padding, and handles capitalisation,
 * white text and zero padding.
 */
using FensaZo.Shared.UI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaZo.Droid
{
    public class PbButtonRenderer : ButtonRenderer
    {
        public PbButtonRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            // Configuration runs once, when an element is first attached.
            if (e.OldElement == null && e.NewElement != null)
            {
                if (!string.IsNullOrEmpty(e.NewElement?.FontFamily))
                {
                    Control.Typeface = FontUtil.GetTypeface(e.NewElement.FontFamily);
                }

                ConfigureElement();
            }
        }

        private void ConfigureElement()
        {
            PbButton element = (PbButton)this.Element;


            // Clears the default text transformation before caps are set, so only the SetAllCaps
            // calls below decide capitalisation.
            Control.TransformationMethod = null;
            Control.SetAllCaps(true);
            // Splits the total vertical padding evenly, e.g. top 12 and bottom 20 both become 16.
            int paddingValue = (Control.PaddingTop + Control.PaddingBottom) / 2;
            Control.SetPadding(Control.PaddingLeft, paddingValue, Control.PaddingRight, paddingValue);


            bool rounded_corner = element.RoundedCorner;

            if (element.DisabledButtonTextColor)
            {
                Control.SetTextColor(Android.Graphics.Color.White);
            }

            // Caps are turned on above and turned off here unless the element asks for
            // capitalisation.
            if(!element.ButtonTextCapitalise)
            {
                Control.SetAllCaps(false);
            }

            // Toolbar and zero-padding buttons drop all padding and shrink both minimum widths to
            // 10 so they can be narrow.
            if(element.IsToolBarButton || element.IsZeroPadding)
            {                
                Control.SetPadding(0, 0, 0, 0);
                Control.SetMinWidth(10);
                Control.SetMinimumWidth(10);
            }
        }
    }
}

/*
 * A navigation page with white bar text and a bar color chosen by the caller.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class SecondaryNavigationPage : NavigationPage
    {
        public SecondaryNavigationPage(Page page, Color actionBarColor) : base(page)
        {
            BarTextColor = Color.White;

            // Passing Color.Default, as PbColor.Gradient returns, leaves the platform's bar
            // background as it is.
            if (actionBarColor != Color.Default)
            {
                BarBackgroundColor = actionBarColor;
            }
        }
    }
}

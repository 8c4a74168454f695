/*
 * A navigation page that starts with white bar text and the default bar background.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class PrimaryNavigationPage : NavigationPage
    {
        public PrimaryNavigationPage(Page page) : base(page)
        {
            BarTextColor = Color.White;
        }
    }
}

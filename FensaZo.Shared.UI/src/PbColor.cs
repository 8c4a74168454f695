/*
 * Static color accessors for navigation bars: Gradient and SecondaryNavBar return Color.Default,
 * while LightNavBar is read from the running application's resources on each access.
 */
using FensaZo.Shared.UI;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class PbColor
    {
        public static Color Gradient
        {
            get
            {
                return Color.Default;
            }
        }

        public static Color SecondaryNavBar
        {
            get
            {
                return Color.Default;
            }
        }

        public static Color LightNavBar
        {
            get
            {
                // Throws if Application.Current is null or if no resource is keyed LightNavBar.
                return (Color)Xamarin.Forms.Application.Current.Resources["LightNavBar"];
            }
        }
    }
}

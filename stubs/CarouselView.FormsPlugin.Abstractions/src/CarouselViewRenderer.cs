// Stand-in for CarouselView.FormsPlugin.Android.CarouselViewRenderer (package CarouselView.FormsPlugin, Android part):
// only its start-up call, which 001 makes; there is no native pager here.
namespace CarouselView.FormsPlugin.Android
{
    public class CarouselViewRenderer
    {
        /// <summary>Kept for the start-up call; it registers nothing.</summary>
        public static void Init()
        {
        }
    }
}

// Stand-in for ZXing.Net.Mobile.Forms.Android.Platform (package ZXing.Net.Mobile.Forms, Android part): its start-up
// call, which 001 makes; the scanner view needs no platform renderer here.
namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}

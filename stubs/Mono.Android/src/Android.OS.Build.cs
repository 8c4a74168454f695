// Stand-in for Mono.Android's Android.OS.Build: the identity of the stand-in handheld (not a Zebra
// device, not an emulator). The host may change these before the app starts.
namespace Android.OS
{
    public static class Build
    {
        public static string Manufacturer { get; set; } = "Stand-in";

        public static string Model { get; set; } = "Handheld";

        public static string Fingerprint { get; set; } = "standin/handheld/handheld:9/PQ3A.190801.002/1:user/release-keys";

        public static class VERSION
        {
            public static string Release { get; set; } = "9";

            public static int SdkInt { get; set; } = 28;
        }
    }
}

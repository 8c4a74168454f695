// Stand-in for the Android handheld the app runs on: the console is its screen and its keys.
// Launches MainActivity by an explicit intent, then reads one command a line from standard input
// and prints the screen once the app is idle (see Handheld.Help).
using System;

namespace AndroidDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // DEVICE_MANUFACTURER="Zebra Technologies" makes the handheld a Zebra device.
            string manufacturer = Environment.GetEnvironmentVariable("DEVICE_MANUFACTURER");
            if (!string.IsNullOrEmpty(manufacturer))
            {
                Android.OS.Build.Manufacturer = manufacturer;
            }
            var device = Handheld.Launch();
            Console.WriteLine(device.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                bool quit;
                string output = device.Execute(line, out quit);
                if (quit)
                {
                    break;
                }
                Console.WriteLine(output);
            }
            device.Shutdown();
            return 0;
        }
    }
}

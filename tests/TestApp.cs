using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using AndroidDevice;
using Xamarin.Forms;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Puts the app's platform in place so the app's own code can run in a test: the Android
    /// stand-in's Forms.Init (main looper, timers, DependencyService finding the Android head's
    /// registrations, so ISQLite is the head's own). $HOME is a temp folder, so the app's files
    /// folder and database are the test run's own.
    /// </summary>
    public static class TestApp
    {
        private static readonly object locker = new object();
        private static bool initialized;

        public static string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "fensazo-tests-" + Guid.NewGuid().ToString("N"));

        public static void Init()
        {
            lock (locker)
            {
                if (initialized)
                    return;
                Directory.CreateDirectory(DataFolder);
                Environment.SetEnvironmentVariable("HOME", DataFolder);
                AndroidDevice.Handheld.PrepareAppFolders();
                // Forms.Init makes the calling thread the app's main thread and gives it the
                // looper's SynchronizationContext; the test runner's own context is put back.
                var context = SynchronizationContext.Current;
                Forms.Init(Android.App.Application.Context, null);
                SynchronizationContext.SetSynchronizationContext(context);
                initialized = true;
            }
        }

        /// <summary>Runs the body with the app launched and the test's thread as the device's main thread.</summary>
        public static void OnDevice(Action<Handheld> body)
        {
            var context = SynchronizationContext.Current;
            Handheld device = null;
            try
            {
                Init();
                Looper.PrepareMainLooper();
                device = Handheld.Launch();
                body(device);
            }
            finally
            {
                device?.Shutdown();
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>Runs one device command; returns the screen.</summary>
        public static string Run(Handheld device, string command)
        {
            return device.Execute(command, out _);
        }

        /// <summary>The app's own work may need the main thread meanwhile, so the device runs on.</summary>
        public static T Wait<T>(Handheld device, Task<T> task)
        {
            while (!task.IsCompleted)
                device.WaitIdle();
            return task.Result;
        }

        /// <summary>A PNG of the pixels, row by row: one byte a pixel is grey, three are RGB.</summary>
        public static byte[] Png(int width, int height, byte[] pixels)
        {
            int channels = pixels.Length / (width * height);
            var raw = new MemoryStream();
            for (var y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                raw.Write(pixels, y * width * channels, width * channels);
            }
            var idat = new MemoryStream();
            using (var zlib = new ZLibStream(idat, CompressionLevel.Optimal, true))
                zlib.Write(raw.ToArray());

            var header = new byte[13];
            BigEndian(width).CopyTo(header, 0);
            BigEndian(height).CopyTo(header, 4);
            header[8] = 8; // bit depth
            header[9] = (byte)(channels == 1 ? 0 : 2); // grey or RGB
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian(data.Length));
            png.Write(typed);
            uint crc = 0xFFFFFFFF;
            foreach (var b in typed)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian((int)(crc ^ 0xFFFFFFFF)));
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }

    /// <summary>Tests that share the app's static state (Data.Instance, the database) run one at a time.</summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }
}

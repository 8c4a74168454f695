using System;
using System.IO;
using System.Threading;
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
    }

    /// <summary>Tests that share the app's static state (Data.Instance, the database) run one at a time.</summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }
}

/*
 * Checks the Android head on the launched handheld. It tests that starting MainActivity shows the
 * sign-in page with the Android device service registered, and that a scan broadcast of the
 * scanner's action reaches Data.BarcodeScannedCommand only while the window has focus. It also
 * tests that a database file under an older name is migrated when the app starts. The first two
 * tests run in-process through OnMainThread; the migration test starts separate device processes
 * with their own home folder and feeds them commands on standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Android.OS;
using AndroidDevice;
using FensaZo.Droid;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// The Android head on the stand-in device (stubs/Device): MainActivity launched by an explicit
    /// intent, and DataWedge's scan broadcast reaching the app.
    /// </summary>
    [Collection("App")]
    public class DeviceTests
    {
        private static Data g => Data.Instance;

        /// <summary>Runs the body with the test's thread as the device's main thread.</summary>
        private static void OnMainThread(Action body)
        {
            // Kept and restored because the body turns the test thread into the main thread, and
            // later tests on the same thread need their own context back.
            var context = SynchronizationContext.Current;
            try
            {
                TestApp.Init();
                Looper.PrepareMainLooper();
                body();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public void LaunchingMainActivityShowsTheSignInPage()
        {
            OnMainThread(() =>
            {
                var device = Handheld.Launch();
                try
                {
                    Assert.NotNull(device.Activity);
                    Assert.IsType<FensaZo.Shared.UI.App>(Application.Current);
                    // The device that Data holds and the one registered with DependencyService
                    // must be the same object.
                    Assert.Same(g.Device, DependencyService.Get<IDevice>());
                    Assert.IsType<Device_Android>(g.Device);

                    string screen = device.Screen();
                    Assert.StartsWith("== LoginPage", screen);
                    Assert.Contains("#entryUsername", screen);
                    Assert.Contains("#entryPassword", screen);
                    Assert.Contains("(password)", screen);
                    Assert.Contains("#buttonSignIn", screen);
                }
                finally
                {
                    device.Shutdown();
                }
            });
        }

        [Fact]
        public void DataWedgeScanBroadcastReachesBarcodeScannedCommand()
        {
            OnMainThread(() =>
            {
                var device = Handheld.Launch();
                // Kept so the command set below is undone even if an assertion fails.
                var previous = g.BarcodeScannedCommand;
                try
                {
                    var scanned = new List<string>();
                    g.BarcodeScannedCommand = new Command<string>(data => scanned.Add(data));

                    // WaitIdle lets the broadcast be delivered before the list is checked.
                    Handheld.SendScan(device.Activity, "1Z999AA10123456784");
                    device.WaitIdle();

                    Assert.Equal(new[] { "1Z999AA10123456784" }, scanned);

                    // a broadcast of another action does not reach the app's receiver
                    var other = new Android.Content.Intent("some.other.action");
                    other.PutExtra(Handheld.DataStringExtra, "X");
                    device.Activity.SendBroadcast(other);
                    device.WaitIdle();
                    Assert.Single(scanned);

                    // once the window loses focus the receiver is unregistered
                    device.Activity.PerformWindowFocusChanged(false);
                    Handheld.SendScan(device.Activity, "NOT-RECEIVED");
                    device.WaitIdle();
                    Assert.Single(scanned);
                }
                finally
                {
                    g.BarcodeScannedCommand = previous;
                    device.Shutdown();
                }
            });
        }

        [Fact]
        public void TheEncryptedDatabaseOfThePreviousVersionIsMigratedAtStart()
        {
            TestApp.Init();
            // a device of its own in another process, as the database opens once a process
            string home = Path.Combine(TestApp.DataFolder, "upgrade-" + Guid.NewGuid().ToString("N"));
            // The app's files folder under that home, where the database files sit.
            string files = Path.Combine(home, ".local", "share", "com.pb.fensazo", "files");
            Directory.CreateDirectory(home);
            StartDevice(home, "type entryUsername anna.clerk@northwind.example\ntype entryPassword Parcel#2024\ntap buttonSignIn\nquit\n");
            // Renames the database the first run created to the name GetDbFilename gives for 6, so
            // the second start finds only a file under that name.
            File.Move(Path.Combine(files, LocalDatabase.GetDbFilename(7)), Path.Combine(files, LocalDatabase.GetDbFilename(6)));

            string screen = StartDevice(home, "quit\n");

            // The second start lands on the home page still signed in, and no file is left under
            // the older name.
            Assert.StartsWith("== HomePage", screen);
            Assert.False(File.Exists(Path.Combine(files, LocalDatabase.GetDbFilename(6))));
        }

        /// <summary>Runs the stand-in device in a process of its own with the home folder; returns what it printed.</summary>
        private static string StartDevice(string home, string commands)
        {
            // The device build is found four folders above the test output, in the device
            // project's own output folder.
            string device = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "Device", "bin", "Debug", "net10.0", "Device.dll");
            var start = new ProcessStartInfo("dotnet", device) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["HOME"] = home;
            // the device names the app's files folder itself, from its home
            start.Environment.Remove("XDG_CONFIG_HOME");
            using (var process = Process.Start(start))
            {
                // Closing standard input marks the end of the commands; the output is read to its
                // end before WaitForExit so that a full output pipe cannot stall the child
                // process.
                process.StandardInput.Write(commands);
                process.StandardInput.Close();
                string printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return printed;
            }
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using FensaZo.Shared.BL;
using FensaZo.Shared.UI;
using LinkOS.Plugin;
using Xamarin.Forms;
using Xunit;
using static FensaZo.Tests.TestApp;

namespace FensaZo.Tests
{
    /// <summary>
    /// Lists on the stand-in device against the stand-in server started in-process: the delivery
    /// manifest checked off by scan, and the selected labels printed from the package list.
    /// </summary>
    [Collection("App")]
    public class ListsOnDeviceTests : IAsyncLifetime
    {
        private static Data g => Data.Instance;
        /// <summary>
        /// Created in InitializeAsync and stopped in DisposeAsync, so no server outlives its test.
        /// </summary>
        private InProcessServer server;

        public async Task InitializeAsync()
        {
            server = await InProcessServer.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await server.StopAsync();
            // LoadLayouts filled the shared singleton with this server's layouts, so they are
            // cleared for the next test.
            g.Layouts = null;
        }

        /// <summary>Launches the device, signs in and syncs as a fresh install, then runs the body.</summary>
        private void OnDeviceSignedIn(Action<AndroidDevice.Handheld> body)
        {
            // The current synchronization context is saved and put back in finally, so the
            // device's context does not stay on this thread.
            var context = SynchronizationContext.Current;
            AndroidDevice.Handheld device = null;
            try
            {
                Looper.PrepareMainLooper();
                device = AndroidDevice.Handheld.Launch();
                // then, as the home page does after sign-in, the app settings and the layouts
                var signIn = Task.Run(async () =>
                {
                    await server.SignInAndSync("anna.clerk@northwind.example", "Parcel#2024");
                    Assert.True(await SyncManager.LoadAppSettings(null));
                    SettingManager.ProcessAppSettings();
                    LayoutManager.LoadLayouts();
                });
                // The test thread pumps the device until the task ends; if the sign-in posts work
                // to the device's main thread, waiting on the task alone would block that work.
                while (!signIn.IsCompleted)
                    device.WaitIdle();
                // Wait rethrows a failure or assertion from the task, wrapped in an
                // AggregateException.
                signIn.Wait();
                body(device);
            }
            finally
            {
                device?.Shutdown();
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public void ScanInTheDeliveryManifestChecksThePackageOff()
        {
            OnDeviceSignedIn(device =>
            {
                Application.Current.MainPage.Navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, WorkFlowType.Deliver));
                // Gives the workflow page time to load its layout before tapping.
                Run(device, "wait 1");
                var screen = Run(device, "tap \"Group Check-in Workflow\"");
                // Before the scan the package's box is empty (☐).
                Assert.Contains("row \"☐ | 1Z12345E6605272234 | Dana Lee\"", screen);

                screen = Run(device, "scan 1Z12345E6605272234");

                // The scanned package is checked (☑), and another package for the same recipient
                // stays unchecked.
                Assert.Contains("row \"☑ | 1Z12345E6605272234 | Dana Lee\"", screen);
                Assert.Contains("row \"☐ | 1Z999AA10123456784 | Dana Lee\"", screen);
                // The checked package is also in the current asset group.
                Assert.Contains(g.CurrentAssetGroup, o => o.TrackingNumber == "1Z12345E6605272234");
            });
        }

        [Fact]
        public void SelectedLabelsArePrintedFromThePackageList()
        {
            OnDeviceSignedIn(device =>
            {
                // The printer's address is also the key under which StandInPrinters keeps what was
                // written to it.
                const string printer = "AC:3F:A4:52:10:01";
                PrintManager.Current.SelectedPrinter = new Printer("ZQ520 Mail Room", printer);
                // The connection reset is waited for the same way as the sign-in, by pumping the
                // device until the task ends.
                var reset = PrintManager.Current.ResetConnection();
                while (!reset.IsCompleted)
                    device.WaitIdle();
                Application.Current.MainPage.Navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, WorkFlowType.RECEIVE));
                Run(device, "wait 1");
                Run(device, "scan 1Z12345E0291980795");
                // The recipient field is cleared and then filled by tapping the name in the list
                // that appears.
                Run(device, "type recipient_id \"\"");
                Run(device, "tap \"Dana Lee\"");
                Run(device, "tap buttonSave");
                Run(device, "answer Ok"); // Receive prints on save (seed "auto"): its intro, once
                // The receipt printed on save is cleared, so only the list's print is checked
                // below.
                StandInPrinters.ClearWritten(printer);

                Run(device, "tap buttonPackageList");
                var screen = Run(device, "tap 1Z12345E0291980795");
                Assert.Contains("#toolbarPrintLabel", screen);
                Run(device, "tap toolbarPrintLabel");
                Run(device, "wait 1");

                // The label ends with the tracking number as QR data and then the PRINT command.
                Assert.Contains("MA,1Z12345E0291980795\r\nENDQR\r\nPRINT\r\n", StandInPrinters.GetWrittenText(printer));
            });
        }
    }
}

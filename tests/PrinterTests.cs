using System;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Models;
using FensaZo.Shared.UI;
using LinkOS.Plugin;
using Xamarin.Forms;
using Xunit;
using Xunit.Abstractions;
using static FensaZo.Tests.TestApp;

namespace FensaZo.Tests
{
    /// <summary>
    /// Label printers on the stand-in device (which holds the two printers of
    /// Handheld.AddPrinters): the printers page's discovery, choice, options and test print, the
    /// package label PrintManager builds, and a printer that is not ready.
    /// </summary>
    [Collection("App")]
    public class PrinterTests
    {
        private const string Ready = "AC:3F:A4:52:10:01";
        private const string NotReady = "AC:3F:A4:52:10:02";

        private static Data g => Data.Instance;

        private readonly ITestOutputHelper output;

        public PrinterTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        /// <summary>Runs the device's main looper until the task is done.</summary>
        private static T Finish<T>(Task<T> task)
        {
            // After 30 seconds the loop stops and task.Result blocks until the task ends; a
            // faulted task's exception comes out wrapped in an AggregateException.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                // Running the looper, rather than sleeping, lets callbacks queued on the main
                // looper run while the test waits.
                Looper.MainLooper.RunFor(TimeSpan.FromMilliseconds(50));
            }
            return task.Result;
        }

        private static void Choose(string name, string address)
        {
            PrintManager.Current.SelectedPrinter = new Printer(name, address);
            // ContinueWith maps any outcome of ResetConnection to true, so a failed reset does not
            // throw here; only its completion is waited for.
            Finish(PrintManager.Current.ResetConnection().ContinueWith(t => true));
        }

        [Fact]
        public void PrintersPageDiscoversChoosesSetsOptionsAndTestPrints()
        {
            OnDevice(device =>
            {
                StandInPrinters.ClearWritten(Ready);
                // The printers page becomes the root, and the two-second wait gives discovery time
                // to list both printers as name and address.
                Application.Current.MainPage = new NavigationPage(new PrintersPage(true));
                string screen = Run(device, "wait 2");
                Assert.Contains("ZQ520 Mail Room | AC:3F:A4:52:10:01\"", screen);
                Assert.Contains("ZQ320 Loading Dock | AC:3F:A4:52:10:02\"", screen);

                Run(device, "tap \"ZQ520 Mail Room\"");
                Run(device, "wait 1");
                Assert.Equal(Ready, PrintManager.Current.SelectedPrinter.Address);
                // These taps switch the media options, so the test print carries AUTO-PACE and
                // GAP-SENSE where continuous media gives NO-PACE and BAR-SENSE.
                Run(device, "tap labelDiecut");
                Run(device, "tap labelGapSense");
                screen = Run(device, "tap labelPause");
                Assert.Contains("PbCheckBox #checkboxGapSense \"☑\"", screen);
                Run(device, "tap buttonTestPrint");
                Run(device, "wait 1");

                string label = StandInPrinters.GetWrittenText(Ready);
                output.WriteLine(label);
                Assert.StartsWith("! 0 200 200 ", label);
                Assert.Contains("AUTO-PACE\r\nGAP-SENSE\r\n", label);
                Assert.Contains("MA,1Z123456789398879992773283129822032\r\n", label);
                Assert.EndsWith("FORM\r\nPRINT\r\n", label);
                Run(device, "back");
            });
        }

        [Fact]
        public void PackageLabelCarriesTrackingNumberCarrierAndRecipient()
        {
            OnDevice(device =>
            {
                StandInPrinters.ClearWritten(Ready);
                Choose("ZQ520 Mail Room", Ready);
                g.Settings.MobilePrintLabelSize = "three_by_two";
                // Each asset field is printed on its own text line, found below by its font size
                // and position.
                var asset = new Asset { TrackingNumber = "1Z999AA10123456784", CarrierName = "UPS", RecipientName = "Grace Hopper", SenderName = "Acme Supplies" };

                Assert.True(Finish(PrintManager.Current.PrintLabel(asset)));

                string label = StandInPrinters.GetWrittenText(Ready);
                output.WriteLine(label);
                // three by two: 3 x 203 dots long; continuous media: no pause, bar sense, no FORM
                Assert.StartsWith("! 0 200 200 609 1\r\n", label);
                Assert.Contains("NO-PACE\r\nBAR-SENSE\r\n", label);
                Assert.Contains(" 523 Acme Supplies\r\n", label);
                Assert.Contains("ST TT0003M_.TTF 12 12 85 453 Grace Hopper\r\n", label);
                Assert.Contains("ST TT0003M_.TTF 8 8 315 523 UPS\r\n", label);
                Assert.Contains("ST TT0003M_.TTF 10 10 355 523 1Z999AA10123456784\r\n", label);
                Assert.Contains("MA,1Z999AA10123456784\r\nENDQR\r\nPRINT\r\n", label);
                Assert.DoesNotContain("{", label);
                Assert.Equal(PrintResult.SUCCESS, PrintManager.Current.LastPrintResult);
            });
        }

        [Fact]
        public void PrinterNotReadyGivesThePrintErrorAndOpensPrinters()
        {
            OnDevice(device =>
            {
                StandInPrinters.ClearWritten(NotReady);
                Choose("ZQ320 Loading Dock", NotReady);
                // A bare titled page is the current page, so the alert from ProcessPrintError
                // below shows over it.
                var page = new ContentPage { Title = "Receive" };
                Application.Current.MainPage = new NavigationPage(page);
                var vm = new ViewModelBase(page);

                // Printing to the not-ready printer returns false, records ERROR_CANNOT_WRITE and
                // sends no bytes.
                Assert.False(Finish(PrintManager.Current.PrintLabel(new Asset { TrackingNumber = "1Z999AA10123456784" })));
                Assert.Equal(PrintResult.ERROR_CANNOT_WRITE, PrintManager.Current.LastPrintResult);
                Assert.Empty(StandInPrinters.GetWrittenBytes(NotReady));

                // The task is held rather than finished here, because it completes only after the
                // alert is answered; answering SELECT PRINTER opens the printers page and the task
                // yields false.
                var retry = vm.ProcessPrintError();
                string screen = Run(device, "screen");
                output.WriteLine(screen);
                Assert.Contains("Print Error", screen);
                Assert.Contains("SELECT PRINTER", screen);
                screen = Run(device, "answer SELECT PRINTER");
                output.WriteLine(screen);
                Assert.False(Finish(retry));
                Assert.StartsWith("== PrintersPage", screen);
                Run(device, "back");
            });
        }

        [Fact]
        public async Task ReceiveSaveWithPrintOnSavePrintsOnlyTheSavedPackagesLabel()
        {
            // The server is started outside OnDevice so the finally can stop it, and clear the
            // layouts, even when the device body fails.
            var server = await InProcessServer.StartAsync();
            try
            {
                OnDevice(device =>
                {
                    server.PointAppAtServer();
                    server.KeepSignInToken("anna.clerk@northwind.example", "Parcel#2024");
                    Assert.True(Finish(Task.Run(() => AccountManager.LoginServer("anna.clerk@northwind.example", "Parcel#2024"))).IsSuccess);
                    Assert.True(Finish(Task.Run(() => SyncManager.Sync(null))));
                    // the home page's sync brings the app settings (the seed's Receive prints on
                    // save: "auto"); the layouts are then built anew
                    Assert.True(Finish(Task.Run(() => SyncManager.SyncTrans(null))));
                    g.Layouts = null;
                    SettingManager.SetUserSetting("mobile_print_label_got_it", "True");
                    StandInPrinters.ClearWritten(Ready);
                    Choose("ZQ520 Mail Room", Ready);
                    Application.Current.MainPage.Navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, WorkFlowType.RECEIVE));
                    Run(device, "wait 1");

                    Run(device, "scan 1Z12345E0205271688");
                    // The recipient field is emptied, then the recipient is chosen from the list
                    // that appears.
                    Run(device, "type recipient_id \"\"");
                    Run(device, "tap \"Dana Lee\"");
                    // a save refused for the missing tracking number prints nothing
                    Run(device, "type tracking_number \"\"");
                    string screen = Run(device, "tap buttonSave");
                    Assert.Contains("#labelFormError \"Please fill missing required fields\"", screen);
                    Assert.DoesNotContain("Print Error", Run(device, "wait 1"));
                    Assert.Empty(StandInPrinters.GetWrittenBytes(Ready));

                    Run(device, "type tracking_number 1Z12345E0205271688");
                    screen = Run(device, "tap buttonSave");
                    Assert.Contains("#labelLastTrackingNumber \"1Z12345E0205271688\"", screen);
                    Run(device, "wait 1");

                    // The written text holds only this save's label, because ClearWritten ran
                    // before both attempts and the refused save wrote nothing.
                    string label = StandInPrinters.GetWrittenText(Ready);
                    output.WriteLine(label);
                    Assert.Contains("ST TT0003M_.TTF 12 12 85 453 Dana Lee\r\n", label);
                    Assert.Contains("ST TT0003M_.TTF 8 8 315 523 UPS\r\n", label);
                    Assert.Contains("ST TT0003M_.TTF 10 10 355 523 1Z12345E0205271688\r\n", label);
                    Assert.EndsWith("MA,1Z12345E0205271688\r\nENDQR\r\nPRINT\r\n", label);
                });
            }
            finally
            {
                await server.StopAsync();
                g.Layouts = null;
            }
        }
    }
}

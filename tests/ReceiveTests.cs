/*
 * Tests the Receive job in two ways. ReceiveTests decodes barcodes with the decode formats and
 * fields read from the server seed file, checks a form entry's binding, and checks that save
 * refuses a missing required field, all without a server. ReceiveToServerTests starts the
 * in-process server for each test, then launches the handheld, signs in and syncs through
 * OnSignedInDevice. It drives the Receive, Update and Checkpoint workflows with screen commands,
 * uploads with SyncManager.SyncTrans and checks the rows the server's store holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Packages;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.UI;
using FensaZo.Stubs.Server;
using Xamarin.Forms;
using Xunit;
using static FensaZo.Tests.TestApp;

namespace FensaZo.Tests
{
    /// <summary>
    /// The receive job's decode rules on the stand-in server's seeded decode formats and fields,
    /// read as the app reads them after a sync, and the form's binding to a value set by field name.
    /// </summary>
    [Collection("App")]
    public class ReceiveTests
    {
        private static Data g => Data.Instance;

        /// <summary>
        /// Each test starts from the seed's formats, each given the fields whose DecodeFormatId
        /// equals its own; fields with no matching format are left out.
        /// </summary>
        public ReceiveTests()
        {
            TestApp.Init();
            g.CurrentAssetGroup.Clear();
            // Carrier ids 1 to 3 are the ids that the theory and the two-carrier test expect for
            // these names.
            g.Carriers = new List<DropdownData> { new DropdownData(1, "UPS"), new DropdownData(2, "FedEx"), new DropdownData(3, "USPS") };
            var seed = File.ReadAllText(SeedPath());
            g.DecodeFormats = DecodeFormats.DeserializeItems(seed);
            var fields = DecodeFields.DeserializeItems(seed);
            foreach (var format in g.DecodeFormats)
                format.DecodeFields = fields.FindAll(o => o.DecodeFormatId == format.DecodeFormatId);
        }

        /// <summary>
        /// Walks up from the test output folder until a parent holds the server's seed file.
        /// </summary>
        private static string SeedPath()
        {
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "Server", "seed.json")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "Server", "seed.json");
        }

        [Theory]
        [InlineData("1z12345e0205271688", "1ZB54842A571C1C75B", "UPS", 1)]
        [InlineData("123456789099", "123456789099", "FedEx", 2)]
        public async Task SeededFormatsDecodeEachCarrier(string scan, string trackingNumber, string carrier, int carrierId)
        {
            var assets = await DecodeManager.DecodeAsync(scan);

            var decode = Assert.Single(assets.Decodes);
            // Only the upper-cased decode is compared, so the test does not depend on whether the
            // seed's format changes the case.
            Assert.Equal(trackingNumber, decode.TrackingNumber.ToUpper());
            Assert.Equal(carrier, decode.CarrierName);
            Assert.Equal(carrierId, decode.CarrierId);
        }

        [Fact]
        public async Task BarcodeOfTwoCarriersGivesOneDecodeEachSortedByCarrier()
        {
            // A 92-prefixed 22-digit number is both USPS and FedEx SmartPost: the workflow then
            // shows the DecodeList popup to pick the carrier.
            var assets = await DecodeManager.DecodeAsync("9261290100130435082814");

            // The test expects the decodes ordered by carrier, id 2 first and then id 3, both with
            // the whole 22-digit number as the tracking number.
            Assert.Equal(2, assets.Decodes.Count);
            Assert.Equal("FedEx", assets.Decodes[0].CarrierName);
            Assert.Equal(2, assets.Decodes[0].CarrierId);
            Assert.Equal("USPS", assets.Decodes[1].CarrierName);
            Assert.Equal(3, assets.Decodes[1].CarrierId);
            Assert.All(assets.Decodes, d => Assert.Equal("9261290100130435082814", d.TrackingNumber));
        }

        [Fact]
        public void FormEntryShowsNamePickedAfterItWasBound()
        {
            // FormItemPopupListView binds the entry to the asset first and sets the display name
            // by field name afterwards. Bindings apply at once only on the main thread.
            Android.OS.Looper.PrepareMainLooper();
            // The binding is set before the value, the order the popup uses, and SetProperty by
            // name must still raise the change the entry listens for.
            var asset = new Asset(CollectionType.Package);
            var entry = new Entry { BindingContext = asset };
            entry.SetBinding(Entry.TextProperty, "RecipientName");

            asset.SetProperty("RecipientName", "Dana Lee");

            Assert.Equal("Dana Lee", entry.Text);
        }

        [Fact]
        public void SaveWithARequiredRecipientEmptyShowsTheMessageAndSavesNothing()
        {
            // The thread context and current user are kept and restored in the finally, since this
            // test replaces both and turns the thread into the main thread.
            var context = System.Threading.SynchronizationContext.Current;
            var user = g.CurrentUser;
            Android.OS.Looper.PrepareMainLooper();
            var device = AndroidDevice.Handheld.Launch();
            try
            {
                // A user with basic receive is set directly, with no server or sign-in, and
                // clearing Layouts makes the page load them afresh.
                g.CurrentUser = new User { UserName = "anna.clerk@northwind.example", HasBasicReceive = true };
                g.Layouts = null;
                var page = new FensaZo.Shared.UI.WorkflowPage(CollectionType.PACKAGE, WorkFlowType.RECEIVE);
                Application.Current.MainPage.Navigation.PushAsync(page);
                device.WaitIdle();
                var vm = (FensaZo.Shared.UI.WorkflowViewModel)page.BindingContext;
                // the recipient is required, as the Rear Locker layout makes it
                g.CurrentLayout.MobileControls.Find(o => o.FieldName == "recipient_id").IsRequired = true;
                bool quit;

                // The scanned package gets no recipient before save is tapped.
                device.Execute("scan 1Z12345E0291980793", out quit);
                device.Execute("tap buttonSave", out quit);

                Assert.True(vm.IsError);
                Assert.Equal(TextResources.form_missing_required_field, vm.ErrorMessage);
                // Nothing is stored locally under the scanned number after the refused save.
                Assert.Null(AssetManager.GetAsset("1Z12345E0291980793", CollectionType.PACKAGE));
            }
            finally
            {
                device.Shutdown();
                g.CurrentUser = user;
                g.Layouts = null;
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            }
        }
    }

    /// <summary>
    /// Receive on the stand-in device against the stand-in server started in-process: the app
    /// signs in and syncs (SyncManager, as after sign-in), the Receive form takes a scan and a
    /// picked recipient, saves, and the upload (SyncTrans) stores the package on the server.
    /// </summary>
    [Collection("App")]
    public class ReceiveToServerTests : IAsyncLifetime
    {
        private static Data g => Data.Instance;
        private InProcessServer server;
        private Store store => server.Store;
        /// <summary>
        /// The context is kept at the start and restored after the server stops, since the device
        /// runs make the test thread the main thread.
        /// </summary>
        private System.Threading.SynchronizationContext context;

        public async Task InitializeAsync()
        {
            server = await InProcessServer.StartAsync();
            context = System.Threading.SynchronizationContext.Current;
        }

        public async Task DisposeAsync()
        {
            await server.StopAsync();
            // Layouts are cleared so the next test loads its own.
            g.Layouts = null;
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>
        /// Runs the body on the launched device once the app has started and read its settings:
        /// signed in and synced, as a fresh install.
        /// </summary>
        private void OnSignedInDevice(Action<Handheld> body)
        {
            Android.OS.Looper.PrepareMainLooper();
            var device = Handheld.Launch();
            try
            {
                // Cleared before pointing at the server so the workflow reads the layouts that the
                // sync below brings.
                g.Layouts = null;
                server.PointAppAtServer();
                server.KeepSignInToken("anna.clerk@northwind.example", "Parcel#2024");
                // Task.Run keeps sign-in and sync off this thread, which is the device's main
                // thread; each result must succeed before the body runs.
                Assert.True(Wait(device, Task.Run(() => AccountManager.LoginServer("anna.clerk@northwind.example", "Parcel#2024"))).IsSuccess);
                Assert.True(Wait(device, Task.Run(() => SyncManager.Sync(null))));
                body(device);
            }
            finally
            {
                device.Shutdown();
            }
        }

        private static void OpenWorkflow(Handheld device, WorkFlowType workflow)
        {
            Application.Current.MainPage.Navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, workflow));
            device.WaitIdle();
        }

        [Fact]
        public void ScannedPackageWithPickedRecipientIsStoredOnTheServer()
        {
            OnSignedInDevice(device =>
            {
                // anna's Receive prints its label on save (seed "auto"): intro seen, a ready printer chosen
                SettingManager.SetUserSetting("mobile_print_label_got_it", "True");
                // A printer is chosen and its connection reset up front so that saving can print
                // the label. ContinueWith turns the reset into a true result whether it succeeds
                // or fails, so Wait only waits for it to end.
                PrintManager.Current.SelectedPrinter = new Printer("ZQ520 Mail Room", "AC:3F:A4:52:10:01");
                Wait(device, PrintManager.Current.ResetConnection().ContinueWith(t => true));
                OpenWorkflow(device, WorkFlowType.RECEIVE);

                var screen = Run(device, "scan 1ZB54842A571C1C75B");
                Assert.Contains("#carrier_id \"UPS\"", screen);
                // An empty text in the recipient field, then a tap on the name in the list shown,
                // picks the recipient.
                Run(device, "type recipient_id \"\"");
                Run(device, "tap \"Dana Lee\"");
                screen = Run(device, "tap buttonSave");
                // The last tracking number label shows the package was saved.
                Assert.Contains("#labelLastTrackingNumber \"1ZB54842A571C1C75B\"", screen);

                Assert.True(Wait(device, Task.Run(() => SyncManager.SyncTrans(null))));

                lock (store.Sync)
                {
                    // The server must hold exactly one row with this number, with the carrier,
                    // recipient and status ids the test expects.
                    var row = Assert.Single(store.Table("asset"), o => (string)o["tracking_number"] == "1ZB54842A571C1C75B");
                    Assert.Equal(1, (int)row["carrier_id"]);
                    Assert.Equal(1, (int)row["recipient_id"]);
                    Assert.Equal(100, (int)row["status_id"]);
                }
            });
        }

        [Fact]
        public void PackageFoundOnTheServerOpensForUpdateAndItsNewStatusIsPut()
        {
            OnSignedInDevice(device =>
            {
                // received on another device after this one synced: only the server knows it
                lock (store.Sync)
                    store.Table("asset").Add(new JsonObject { ["id"] = 50, ["tracking_number"] = "1Z77777E0000000011", ["type"] = 1, ["carrier_id"] = 1, ["status_id"] = 100, ["recipient_id"] = 1, ["location_id"] = 2, ["is_deleted"] = false, ["modified_at"] = Store.Iso(DateTime.UtcNow) });
                OpenWorkflow(device, WorkFlowType.UPDATE);

                Assert.Contains("Duplicate Scan", Run(device, "scan 1Z77777E0000000011"));
                Assert.Contains("#recipient_id \"Dana Lee\"", Run(device, "answer \"EDIT PACKAGE\""));
                Run(device, "tap status_id");
                Run(device, "answer \"Held at Front Desk\"");
                Run(device, "tap buttonSave");
                Assert.True(Wait(device, Task.Run(() => SyncManager.SyncTrans(null))));

                // The status picked on the form reaches the server's row for id 50 after the
                // upload.
                lock (store.Sync)
                    Assert.Equal(103, (int)store.Find("asset", 50)["status_id"]);
            });
        }

        [Fact]
        public void ScanOverAChangedPackageShowsItsNotSavedDialogAndKeepsThePackage()
        {
            OnSignedInDevice(device =>
            {
                OpenWorkflow(device, WorkFlowType.UPDATE);
                Run(device, "scan 1Z999AA10123456784");
                Run(device, "answer \"EDIT PACKAGE\"");
                Run(device, "type comments changed");
                Run(device, "tap tracking_number");

                var screen = Run(device, "scan 9400111899223197428490");
                Assert.Contains("dialog (UserDialogs Alert): \"Changes not saved\" — \"Do you want to discard the unsaved changes?\" [Close]", screen);
                // Closing the dialog keeps the open package and its typed comment rather than
                // loading the second scan.
                screen = Run(device, "answer Close");
                Assert.Contains("#tracking_number \"1Z999AA10123456784\"", screen);
                Assert.Contains("#comments \"changed\"", screen);
            });
        }

        [Fact]
        public void CheckpointScanOfAReceivedPackageSavesAnEventOnTheServer()
        {
            OnSignedInDevice(device =>
            {
                // the site's settings (checkpoints on) come with the next sync, then the layouts again
                Assert.True(Wait(device, Task.Run(() => SyncManager.SyncTrans(null))));
                g.Layouts = null;
                OpenWorkflow(device, WorkFlowType.CHECKPOINT);

                // the form opens the package and saves it at once (auto-save)
                Assert.Contains("#labelLastTrackingNumber \"1Z999AA10123456784\"", Run(device, "scan 1Z999AA10123456784"));
                Run(device, "tap buttonFormGroup");
                Run(device, "tap buttonSave");
                Assert.True(Wait(device, Task.Run(() => SyncManager.SyncTrans(null))));

                lock (store.Sync)
                    Assert.Single((JsonArray)store.Find("asset", 1)["events"]);
            });
        }
    }
}

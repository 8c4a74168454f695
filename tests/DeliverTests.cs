/*
 * Drives the Deliver workflow page on the launched handheld against the in-process server that
 * SignedInServerTests starts with a user signed in and synced. Each test runs its screen steps
 * inside OnDeliverPage, then usually uploads with SyncManager.SyncTrans and checks the server's
 * store under its lock. A test can swap the proof settings through the settings callback, whose
 * returned action puts them back. Photos are PNG files written to the data folder and fed to the
 * camera command.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Shared.UI;
using FensaZo.Shared.BL.Packages;
using FensaZo.Stubs.Server;
using Program = FensaZo.Stubs.Server.Program;
using Xamarin.Forms;
using Xunit;
using static FensaZo.Tests.TestApp;

namespace FensaZo.Tests
{
    /// <summary>
    /// Deliver: a group delivery on the stand-in device, from the scans to the
    /// server, with a signature and a photo, against the stand-in server started in-process; and
    /// the rule that hides save while a delivery proof is required.
    /// </summary>
    [Collection("App")]
    public class DeliverTests : SignedInServerTests
    {
        /// <summary>Runs the body on the device with the Deliver (or the given) workflow page open.</summary>
        private static void OnDeliverPage(Action<Handheld, WorkflowPage> body, WorkFlowType workflow = WorkFlowType.DELIVER, Func<Action> settings = null)
        {
            // The test thread becomes the device's main thread below, so its synchronization
            // context is kept here and put back in the outer finally for the next test on this
            // thread.
            var context = SynchronizationContext.Current;
            var user = g.CurrentUser;
            try
            {
                Looper.PrepareMainLooper();
                // launched on the sign-in page, as the camera tests do; the signed-in user stays current
                g.Settings.IsLoggedIn = false;
                g.SaveSettings();
                var device = Handheld.Launch();
                Action restore = null;
                try
                {
                    // Set again after the launch so the workflow page runs as the user the base
                    // class signed in.
                    g.CurrentUser = user;
                    device.WaitIdle();
                    // Up to five back presses close dialogs left over from the launch; the bound
                    // stops the loop if one never closes.
                    for (var i = 0; i < 5 && device.Screen().Contains("\ndialog ("); i++)
                        Run(device, "back");
                    restore = settings?.Invoke();
                    // Layouts are cleared so the page reads them again under any settings just
                    // applied, and the group is cleared so no earlier scans carry over.
                    g.Layouts = null;
                    g.CurrentAssetGroup.Clear();
                    var page = new WorkflowPage(CollectionType.PACKAGE, workflow);
                    Application.Current.MainPage.Navigation.PushAsync(page);
                    device.WaitIdle();
                    body(device, page);
                }
                finally
                {
                    // Settings are put back before the device shuts down, even when the body fails
                    // an assertion.
                    restore?.Invoke();
                    for (var i = 0; i < 5 && device.Screen().Contains("\ndialog ("); i++)
                        Run(device, "back");
                    device.Shutdown();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public async Task GroupDeliveryReachesTheServerWithSignatureAndPhoto()
        {
            // A fresh file name on each run, so repeated or concurrent runs never share a photo
            // file.
            var photo = Path.Combine(TestApp.DataFolder, "door-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(photo, Photo(64, 48));
            OnDeliverPage((device, page) =>
            {
                Run(device, "tap \"Group Delivery Workflow\"");
                Run(device, "scan 1Z999AA10123456784");
                Run(device, "scan 9400111899223197428490");
                // the seed's package alert for the second recipient
                Run(device, "answer Ok");
                var group = Run(device, "screen");
                // The two scans give two packages in the group.
                Assert.Contains("#buttonPackageList \" 2 total\"", group);

                Run(device, "tap buttonFormGroup");
                Run(device, "tap status_id");
                // Picking the Delivered status is what brings up the sign button on the group
                // form.
                Assert.Contains("#buttonFormSign", Run(device, "answer Delivered"));

                // a photo of the delivery through the gallery and the camera page
                Assert.Contains("ImageGalleryPage", Run(device, "tap buttonCapturePhoto"));
                Run(device, "tap toolbarTakePicture");
                Run(device, "camera " + photo);
                // The camera step adds exactly one image to the app's list before the gallery
                // shows it.
                Assert.Single(g.Images);
                Assert.Contains("PbImage (image png 64x48)", Run(device, "tap btnDone"));
                Assert.Contains("#buttonFormSign", Run(device, "back"));

                var signature = Run(device, "tap buttonFormSign");
                Assert.Contains("SignaturePage", signature);
                // Save stays disabled until something is drawn, so the sign command has to come
                // before it.
                Assert.Contains("#saveSignature \"SAVE\" (disabled)", signature);
                Run(device, "sign");
                var saved = Run(device, "tap saveSignature");
                // An empty tracking number means the form has saved and cleared itself for the
                // next scan.
                Assert.Contains("#tracking_number \"\"", saved);
            });

            Assert.True(await SyncManager.SyncTrans(null));

            // The server runs in this process on other threads, so its store is read under its
            // lock.
            lock (store.Sync)
            {
                // Ids 1 and 2 are the two scanned packages. Each must have the expected status, a
                // first event whose signature file the server holds, and exactly one non-empty
                // image.
                foreach (var id in new[] { 1, 2 })
                {
                    var row = store.Find("asset", id);
                    Assert.Equal(102, (int)row["status_id"]);
                    var evt = (JsonObject)((JsonArray)row["events"])[0];
                    Assert.True(store.Images.ContainsKey((string)evt["signature_path"]));
                    var image = (string)Assert.Single((JsonArray)row["images"]);
                    Assert.True(store.Images[image].Length > 0);
                }
            }
        }

        [Fact]
        public void RequiredSignatureHidesSaveOnADeliveredPackage()
        {
            OnDeliverPage((device, page) =>
            {
                // the site asks for a signature on every delivery; picking Delivered reads it again
                g.AppSettings.Find(o => o.Name == "signature_delivery_mobile").Value = "signature_required";
                Run(device, "scan 1Z999AA10123456784");
                Run(device, "tap status_id");
                var delivered = Run(device, "answer Delivered");

                Assert.Contains("#buttonSign", delivered);
                // The message argument prints the screen if the assertion fails; save must be
                // absent altogether, not merely disabled.
                Assert.False(delivered.Contains("#buttonSave"), delivered);
            });
        }

        [Fact]
        public async Task RequiredProofPhotoComesBeforeASkippedSignature()
        {
            // the seed asks for a proof photo on every delivery and offers the signature, so one
            // proof button gathers both and save stays hidden
            var photo = Path.Combine(TestApp.DataFolder, "porch-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(photo, Photo(64, 48));
            OnDeliverPage((device, page) =>
            {
                Run(device, "scan 1Z999AA10123456784");
                Run(device, "tap status_id");
                var delivered = Run(device, "answer Delivered");
                Assert.Contains("#buttonFormGetDeliveryProof", delivered);
                Assert.False(delivered.Contains("#buttonSave"), delivered);

                // Here the proof button opens the camera directly, not the gallery used in the
                // group delivery.
                Assert.Contains("CameraPage", Run(device, "tap buttonFormGetDeliveryProof"));
                // leaving the camera without a photo leaves the delivery unsaved
                Assert.Contains("#buttonFormGetDeliveryProof", Run(device, "back"));
                Run(device, "tap buttonFormGetDeliveryProof");
                Run(device, "camera " + photo);
                // After the photo, the optional signature page offers a skip.
                Assert.Contains("#skipSignature \"SKIP\"", Run(device, "tap btnDone"));
                Assert.Contains("#tracking_number \"\"", Run(device, "tap skipSignature"));
            }, WorkFlowType.DELIVER, UseSeedProofSettings);

            Assert.True(await SyncManager.SyncTrans(null));

            lock (store.Sync)
            {
                var row = store.Find("asset", 1);
                Assert.Equal(102, (int)row["status_id"]);
                var evt = (JsonObject)((JsonArray)row["events"])[0];
                // The event keeps the proof photo's path and no signature path, since the
                // signature was skipped.
                Assert.True(store.Images[(string)evt["proof_of_delivery_image"]].Length > 0);
                Assert.Null(evt["signature_path"]);
            }
        }

        [Fact]
        public void OpeningADeliveredPackageShowsItsStoredProofFromTheServer()
        {
            // Store changes are made under the lock before the device opens, so the package opened
            // below already carries them.
            lock (store.Sync)
            {
                // the seed's delivered package, with a signature and a proof photo stored on the server
                store.Images["asset/3/signature.png"] = Photo(30, 10);
                store.Images["asset/3/porch.png"] = Photo(64, 48);
                store.Find("asset", 3)["events"] = new JsonArray(new JsonObject
                {
                    ["id"] = 1,
                    ["signature_path"] = "asset/3/signature.png",
                    ["proof_of_delivery_image"] = "asset/3/porch.png",
                });
            }
            OnDeliverPage((device, page) =>
            {
                Run(device, "scan 123456789012");
                var opened = Run(device, "answer \"YES, CREATE NEW LOCKER\"");

                // The two images have different sizes, so the screen text shows that each one was
                // loaded: 64x48 for the proof photo, 30x10 for the signature.
                Assert.Contains("Image (image png 64x48)", opened);
                Assert.Contains("Image (image png 30x10)", opened);
                Assert.Contains("#buttonFormSign \"NEW SIGNATURE\"", opened);
            }, WorkFlowType.Edit, UseSeedProofSettings);
        }

        [Fact]
        public async Task APhotoDeletedInItsPreviewLeavesTheServer()
        {
            lock (store.Sync)
            {
                store.Images["asset/1/box.png"] = Photo(40, 30);
                var row = store.Find("asset", 1);
                row["images"] = new JsonArray("asset/1/box.png");
                // Stamped with the current time so the following Sync treats the row as changed
                // and brings the image down to the device.
                row["modified_at"] = Store.Iso(DateTime.UtcNow);
            }
            Assert.True(await SyncManager.Sync(null));

            OnDeliverPage((device, page) =>
            {
                Run(device, "scan 1Z999AA10123456784");
                Run(device, "answer \"EDIT PACKAGE\"");
                Assert.Contains("PbImage (image png 40x30)", Run(device, "tap buttonCapturePhoto"));
                // Tapping the thumbnail by its size text opens the preview of that one image.
                Assert.Contains("#imagePreview (image png 40x30)", Run(device, "tap \"png 40x30\""));
                Run(device, "tap buttonDelete");
                // Confirming the delete removes the thumbnail from the gallery.
                Assert.DoesNotContain("PbImage", Run(device, "answer OK"));
                // the deleted photo no longer counts against the one photo allowed
                Assert.Contains("CameraPage", Run(device, "tap toolbarTakePicture"));
                Run(device, "back");
                Run(device, "back");
                // Two backs leave the camera and the gallery for the form, where saving records
                // the deletion for the upload.
                Run(device, "tap buttonSave");
            }, WorkFlowType.Edit, () =>
            {
                // Allows one photo for this test and returns the action that puts the earlier
                // limit back.
                var max = g.Settings.MaxImages;
                g.Settings.MaxImages = 1;
                return () => g.Settings.MaxImages = max;
            });

            Assert.True(await SyncManager.SyncTrans(null));

            lock (store.Sync)
            {
                // After the upload, the server has dropped both the file and its entry in the
                // row's image list.
                Assert.False(store.Images.ContainsKey("asset/1/box.png"));
                Assert.Empty((JsonArray)store.Find("asset", 1)["images"]);
            }
        }

        /// <summary>
        /// Puts the seed's delivery proof settings (signature optional, photo required) in force,
        /// as a sync gives them; the action returned puts the earlier ones back.
        /// </summary>
        private static Action UseSeedProofSettings()
        {
            // Both settings are read by name from the synced app settings, and their old values
            // are copied before the change.
            var signature = g.AppSettings.Find(o => o.Name == "signature_delivery_mobile");
            var picture = g.AppSettings.Find(o => o.Name == "picture_delivery_mobile");
            var old = new[] { signature.Value, picture.Value };
            Action<string, string> set = (s, p) =>
            {
                signature.Value = s;
                picture.Value = p;
                // Rerun after each change so the proof rules the app uses follow the new values.
                SettingManager.ProofofDeliverySettings(g.AppSettings);
            };
            set("signature_optional", "picture_required");
            return () => set(old[0], old[1]);
        }

        /// <summary>A plain orange picture.</summary>
        private static byte[] Photo(int width, int height)
        {
            // Three bytes per pixel, so 64 by 48 gives 9216 bytes; each triple is set to the same
            // colour before Png encodes it.
            var pixels = new byte[width * height * 3];
            for (var i = 0; i < pixels.Length; i += 3)
            {
                pixels[i] = 200;
                pixels[i + 1] = 120;
                pixels[i + 2] = 40;
            }
            return Png(width, height, pixels);
        }
    }
}

/*
 * Builds the proof-of-delivery picture form item, with a hidden label, image and offline message,
 * and with buttons chosen by g.Settings.PictureDeliveryValue. SetBinding hides everything and, for
 * delivered assets, calls LoadProofOfDeliveryImage. That method looks for the picture in a local
 * cached image first, then in a path from the asset's events, then in the server's copy of the
 * asset. Bytes are loaded on a background task, cached when downloaded, and then shown on the main
 * thread, with the button reading "retake". When no picture is found,
 * vm.CheckProofOfDeliveryRequiredSetting is called.
 */
using System;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.UI.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
namespace FensaZo.Shared.UI
{
    public class FormItemImageView : FormItemBase
    {
        private readonly PbButton buttonTakePicture;
        private readonly PbButton buttonSaveWithoutPicture;
        private readonly Label offlineMessage;
        private readonly Label label;
        private readonly Image proofImage;
        /// <summary>
        /// Holds the picture delivery setting read once in the constructor; later calls compare
        /// against this copy.
        /// </summary>
        private readonly string proofImageDeliveryValue;
        private readonly string proofImageCheckpointValue;
        private readonly string proofImageAssetValue;
        private readonly string pictureAssetValue;
        
        public FormItemImageView(MobileImage layoutField, WorkflowViewModel vm) : base(layoutField, vm)
        {
            label = GetLabel();
            label.IsVisible = false;
            view.Children.Add(label);
            
            proofImage = new Image();
            proofImage.HeightRequest = 100;
            proofImage.IsVisible = false;
            view.Children.Add(proofImage);

            offlineMessage = new Label {Text = TextResources.form_proof_image_offline, IsVisible = false};
            view.Children.Add(offlineMessage);
            
            proofImageDeliveryValue = g.Settings.PictureDeliveryValue;
            // Any value other than "save_only" gets a take-picture button, including unrecognized
            // values.
            if (proofImageDeliveryValue != "save_only")
            {
                buttonTakePicture = new PbButton
                {
                    AutomationId = "buttonFormTakePicture",
                    Text = TextResources.form_btn_take_picture,
                    Style = (Style) Application.Current.Resources["formButtonStyle"]
                };
                buttonTakePicture.Command = vm.TakePictureCommand;
                // The button starts hidden and is shown only through SetTakePictureButtonVisible.
                buttonTakePicture.IsVisible = false;
                view.Children.Add(buttonTakePicture);
            }
            
            // Only delivery workflows can get a second button, and never when a picture is
            // required. For example, "picture_optional" without multiple proof gives take-picture
            // plus save-without-picture, "save_only" gives a lone Save button, and any other value
            // gives no second button.
            if (proofImageDeliveryValue != "picture_required" && g.CurrentWorkFlowType == WorkFlowType.Delivery)
            {
                bool showButton = false;
                if (proofImageDeliveryValue == "picture_optional" && !g.Settings.IsMultipleProofDelivery)
                {
                    buttonSaveWithoutPicture = new PbButton
                    {
                        AutomationId = "buttonFormSaveWithoutTakePicture", Text = TextResources.form_btn_save_without_picture,
                        Style = (Style) Application.Current.Resources["formSecondaryButtonStyle"]
                    };
                    showButton = true;
                }
                else if (proofImageDeliveryValue == "save_only")
                {
                    buttonSaveWithoutPicture = new PbButton
                    {
                        AutomationId = "buttonFormSave", Text = TextResources.action_bar_save,
                        Style = (Style) Application.Current.Resources["formButtonStyle"]
                    };
                    showButton = true;
                }
                if (showButton)
                {
                    // Both button variants run vm.SaveCommand; only their text, style and
                    // automation id differ.
                    buttonSaveWithoutPicture.Command = vm.SaveCommand;
                    view.Children.Add(buttonSaveWithoutPicture);
                }
            }

            SetBinding();
        }

        public override void SetBinding()
        {
            // The label, image and offline message are hidden first, so a picture from a previous
            // load is not left on screen when the asset changes.
            offlineMessage.IsVisible = false;
            label.IsVisible = false;
            proofImage.IsVisible = false;
            
            // everything but save without pic
            if (proofImageDeliveryValue != "save_only")
            {
                // The button text is reset before loading; a successful image load later switches
                // it to the retake text.
                SetTakePictureButtonText(TextResources.form_btn_take_picture); // this is the deliver default
                if (vm.asset.IsDelivered)
                {
                    LoadProofOfDeliveryImage();
                }
            }

        }

        public void SetValue(object value)
        {
            // Only null is handled; it clears the label text, hides the image and restores the
            // take-picture text on the main thread.
            if (value == null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    label.Text = null;
                    proofImage.IsVisible = false;
                    SetTakePictureButtonText(TextResources.form_btn_take_picture);
                });
            }
        }
        
        public override void SetFocus()
        {
            // The null-conditional covers the "save_only" case, where no take-picture button
            // exists.
            buttonTakePicture?.Focus();
        }

        public override void SetIsValid(bool isValid)
        {
            IsValid = isValid;
        }

        public override void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
            // With no take-picture button, only the base flag changes.
            if (buttonTakePicture != null)
            {
                buttonTakePicture.IsEnabled = isEnabled;
            }
        }
        
        public void SetTakePictureButtonVisible(bool isVisible)
        {
            Logger.Log(LogSeverity.Info, $"SetTakePictureButtonVisible -- {isVisible}  ");
            if (buttonTakePicture != null)
            {
                buttonTakePicture.IsVisible = isVisible;
            }
        }
        
        public void SetTakePictureButtonText(string text)
        {
            if (buttonTakePicture != null)
            {
                buttonTakePicture.Text = text;
            }
        }
        
        /// <summary>
        /// called when updating asset or displaying prepopulated delivery page
        /// </summary>
        public void  LoadProofOfDeliveryImage()
        {
            string pathOnServer = null;
            // A cached image whose timestamps fail the 60-second check in Util.IsOlderThanSeconds
            // is discarded. When there is no cached image, the path is taken from the asset's
            // events instead.
            var proofImage = AssetManager.GetAssetDeliveryImage(vm.asset.AssetID);
            if (proofImage == null)
            {
                pathOnServer = AssetManager.GetDeliveryImagePathFromEvents(vm.asset);
            }
            else // check timestamps
            {
                var expired = Util.IsOlderThanSeconds(vm.asset.ModifiedAt.Value, proofImage.ModifiedAt.Value, 60);
                if (expired)
                {
                    proofImage = null;
                }
            }
            
            if (proofImage != null)
                vm.asset.ProofOfDeliveryImageID = proofImage.ID;
            if (proofImage != null || pathOnServer != null)
            {
                // The load runs on a background task that is not awaited, so this method returns
                // before the image appears.
                Task.Factory.StartNew(async () =>
                {
                    await LoadProofOfDeliveryImage(view, pathOnServer, proofImage);
                });
            }
            else if (vm.asset.OldStatusID == 102 && !vm.IsConnectedToNetwork())
            {
                // The offline message shows only when nothing was found locally, OldStatusID is
                // 102, and there is no network.
                this.offlineMessage.IsVisible = true;
            }
            
            // This only applies to "Sign parcel" -- since sometimes the asset update is delayed on the server
            // show the user's signature that existed before they did the update
            if (proofImage == null && pathOnServer == null && vm.asset.IsOnServer && vm.IsConnectedToNetwork())
            {
                // The asset is fetched from the server, and its events are used for the picture
                // path; if that fetch returns nothing usable, no image is loaded.
                Task.Factory.StartNew(async () =>
                {
                    var assetOnServer = await ServiceClient.GetAsset(vm.asset.AssetID);
                    if (assetOnServer != null && assetOnServer.IsOnServer)
                    {
                        pathOnServer =
                            AssetManager.GetDeliveryImagePathFromEvents(assetOnServer);
                        await LoadProofOfDeliveryImage(view, pathOnServer, proofImage);
                    }
                });
            }
            else
            {
                // This else branch also runs when a load was started above, so the setting is
                // checked right away and again later if the download yields no bytes.
                vm.CheckProofOfDeliveryRequiredSetting();
            }
        }

        private async Task LoadProofOfDeliveryImage(View v, string pathOnServer, ImageItem proofImage)
        {
            // The timestamps on this asset and the timestamps on the form are different status, so user could cancel and re-load the form
            // if that happens, we'll end up with the pic here before the "oldAsset" timestamp gets updated. So just bail out
            // and don't show it.
            if (vm.asset.StatusID != vm.oldAsset.StatusID)
            {
                return;
            }

            // Cached bytes win over the server path. Downloaded bytes are saved with the server
            // path, so the next load can find them locally.
            byte[] imageBytes = null;
            if (proofImage != null && proofImage.ImageBytes != null)
            {
                imageBytes = proofImage.ImageBytes;
            }
            else if (pathOnServer != null)
            {
                imageBytes = await ServiceClient.GetImageBytesFromUrl(pathOnServer);
                if (imageBytes != null)
                    await AssetManager.SaveAssetDeliveryImageAsync(vm.asset, imageBytes, null, pathOnServer);
            }

            // Neither source produced bytes, so the required-picture check runs instead of showing
            // an image.
            if (imageBytes == null)
            {
                vm.CheckProofOfDeliveryRequiredSetting();
                return;
            }

            // The image source is built on the background task, while every view change is
            // marshalled to the main thread.
            var image = Util.GetImageSourceFromBytes(imageBytes);
            Device.BeginInvokeOnMainThread(() =>
            {
                this.proofImage.Source = image;
                this.proofImage.IsVisible = true;
                label.IsVisible = true;

                SetTakePictureButtonText(TextResources.form_btn_retake_picture);
            });
        }
    }
}

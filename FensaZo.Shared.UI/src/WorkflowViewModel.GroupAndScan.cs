/*
 * Drives the save, validation, scan and lookup steps of a workflow form that collects assets into
 * a group. A scan is routed to the locker-barcode handler, to an unsaved-package prompt, or to
 * tracking-number lookup. That lookup decodes locally and falls back to the server only when
 * nothing matched. Group saves validate the form, copy the form values onto every grouped asset,
 * commit the group and start over. All of these share the global `g` state: current asset, decode,
 * image list, proof-of-delivery image and current group. Every path clears the per-asset parts of
 * it once it is done.
 */
using MvvmHelpers;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
	public partial class WorkflowViewModel : ViewModelBase
	{
        private async Task DoGroupSave(bool clearSignature = false)
        {
            ShowFormLevelError(false, null);
            // Declared outside the try so the catch can log how many group members were updated
            // before the failure.
            int count = 0;
            
            var isValid = ValidateForm();
            if (isValid)
            {
                try
                {
                    IsBusy = true;
                    // The form-bound `asset` is the source of the field values, and every asset in
                    // `g.CurrentAssetGroup` receives them.
                    count = UpdateGroupFields(asset, clearSignature);
                    Logger.Track(TrackEvent.LayoutNamePlus("Save.Group"), NameValue.Count(count), NameValue.Status(asset.StatusID));
                    AssetManager.SaveCurrentGroup();
                    var message = TextResources.package_details_save_successful;
                    ShowToast(message);
                    SendSyncTransMessage();
                    // This is awaited inside the try, so a failure while resetting or navigating
                    // is also logged and reported as a save error.
                    await GroupStartOver();
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, $"ERR_GROUP_SAVE count: {count} ", ex);
                    ShowToast(TextResources.package_details_save_error);
                }
                finally
                {
                    IsBusy = false;
                    // Runs on success and on failure, so no asset, decode or proof-of-delivery
                    // image from this save carries into the next scan.
                    g.CurrentAsset = null;
                    g.CurrentDecode = null;
                    g.ProofOfDeliveryImage = null;

                }
            }
            else
            {
                ShowFormLevelError(!isValid, TextResources.form_missing_required_field);
                Vibrate(VibrateType.Long);
            }

            HideKeyboard(TrackingNumberFormItem);
        }

        private async Task DoSaveAndPrint()
        {
            bool gotIt = false;
            // The stored string is parsed leniently: a missing or unparseable value leaves `gotIt`
            // false, so the hero dialog is shown before the save.
            var gotItValue = SettingManager.GetUserSetting(GetSettingNameHeroMobilePrintLabelGotIt(), "false");
            bool.TryParse(gotItValue, out gotIt);

            if (!gotIt)
            {
                await ShowMobilePrintLabelHeroDialog();
            }
            // only an asset that this save stored is printed (a refused save stores none)
            var previousSavedAsset = lastSavedAsset;
            await DoSave();
            if (lastSavedAsset != previousSavedAsset)
                await ExecutePrintLabel(lastSavedAsset);
        }


        private void ShowFormLevelError(bool isError, string errorMessage)
        {
            ErrorMessage = errorMessage;
            IsError = isError;
        }

        private async Task GroupStartOver()
        {
            // A locked manifest keeps its group and only refreshes the filtered status. Any other
            // form discards the group and returns to the item controls.
            if (IsManifest && CurrentFormState == FormState.Locked)
            {
                UpdateFilteredStatus(false);
            }
            else
            {
                g.CurrentAssetGroup = new List<Asset>();
                // A fresh instance, so the next save's `lastSavedAsset` reference differs from
                // this one.
                lastSavedAsset = new Asset();
                ResetImagesForGroup();
                UpdatePanelCount();
                await Task.Delay(50);
                await GoToItemControls();
            }
        }

        private static void ResetImagesForGroup()
        {
            // Images are cleared only in group-deliver mode. Otherwise the image list is left as
            // it is.
            if (g.IsGroupDeliverSelected)
            {
                g.Images.Clear();
                g.MaxImagesInGroup = 0;
            }
        }

        private void AddAssetToCurrentGroup(Asset a)
        {
            Logger.Log(LogSeverity.Debug, $"Add {asset.TrackingNumber} to current group");

            a.IsDeleted = false;
            a.Timestamp = DateTime.UtcNow;
            a.ModifiedAt = DateTime.UtcNow;
            a.ModifiedBy = g.CurrentUser.UserID;
            // Recorded only when a prior state was captured, keeping the status the asset had
            // before this change.
            if (oldAsset != null)
            {
                a.OldStatusID = oldAsset.StatusID;
            }
            foreach (var image in g.Images)
            {
                // Only images not yet stored are attached, so reopening an asset with saved images
                // does not duplicate them.
                if (!image.IsInDb)
                {
                    AssetManager.AddAssetImage(a, ImageItemType.Asset, image.ImageBytes);
                }
            }
            if (g.ProofOfDeliveryImage != null)
            {
                AssetManager.AddAssetImage(a, ImageItemType.ProofOfDelivery, g.ProofOfDeliveryImage.ImageBytes);
            }

            AssetManager.AddItemToCurrentGroup(a);

            // Without group controls there is no separate group save, so each asset is queued for
            // upload at once unless it holds a locker reservation.
            if (!g.CurrentLayout.HasGroupControls && !asset.IsLockerReserved)
            {
                AssetManager.SaveAssetForUpload(asset);
                SendSyncTransMessage();
            }

            var message = TextResources.package_details_save_successful;
            // Class collections name the tracking number in the toast. Every other collection type
            // gets the generic success text.
            if (g.CurrentLayout.CollectionType == CollectionType.Class)
            {
                message = string.Format(TextResources.asset_details_save_successful, a.TrackingNumber);
            }
            ShowToast(message);

            g.CurrentAsset = null;
            g.CurrentDecode = null;
            g.ProofOfDeliveryImage = null;
        }

        private int UpdateGroupFields(Asset groupAsset, bool clearSignature)
        {
            int count = 0;
            // Each control's value is copied from the form asset onto every member. For example, 3
            // members and 2 unsaved images give 6 `AddAssetImage` calls, and the method returns 3.
            foreach (var a in g.CurrentAssetGroup)
            {
                count++;
                Logger.Log(LogSeverity.Debug, $"UpdateGroupFields -- {a.SignatureImageID} -- {a.ProofOfDeliveryImageID}");
                foreach (var c in CurrentControls)
                {
                    object value = groupAsset.GetProperty(c.FieldName);
                    // A non-empty comment is appended with a timestamp instead of replacing. For
                    // example, existing "Left at door" and new "Call first" become "Left at door
                    // \n" + the "MMM dd, yyyy hh:mm tt" time + ": Call first". An empty value
                    // keeps the member's own comments.
                    if (c.FieldName == "comments")
                    {
                        if (!string.IsNullOrEmpty((string)value))
                        {
                            string comments = string.Empty;
                            if (!string.IsNullOrEmpty(a.Comments))
                                comments = a.Comments + " \n";
                            value = comments + DateTime.Now.ToString("MMM dd, yyyy hh:mm tt") + ": " + (string)value;

                        }
                        else
                            value = a.Comments;
                    }

                    a.SetProperty(c.FieldName, value);
                }

                // Used when the group is saved without a signature, so members drop any signature
                // reference they carried.
                if (clearSignature)
                    a.SignatureImageID = null;

                a.Timestamp = DateTime.UtcNow;

                // Points at the member only while its images are attached, and is reset to null
                // after the loop.
                g.CurrentAsset = a;
                foreach (var image in g.Images)
                {
                    if (!image.IsInDb)
                    {
                        AssetManager.AddAssetImage(a, ImageItemType.Asset, image.ImageBytes);
                    }
                }
            }
            g.CurrentAsset = null;
            g.CurrentDecode = null;

            return count;
        }

        private bool ValidateForm(bool highlightInvalid = true)
        {
            var isValid = true;
            MissingFieldsError = string.Empty;
            var missingFields = new List<string>();

            foreach (LayoutControl c in CurrentControls)
            {
                FormItemBase item = c.FormItem as FormItemBase;
                if (item == null)
                {
                    // A control with no form item cannot be checked, so it is skipped and does not
                    // make the form invalid.
                    Logger.Log(LogSeverity.Fatal,"FormItem not set in " + c.Caption);
                    continue;
                }

                var value = item.GetValue();
                // Only null or an empty string form counts as missing. " " or 0 have length 1 and
                // pass a required check.
                var valueLength = (value == null) ? 0 : value.ToString().Length;
                if (c.IsRequired && (value == null || valueLength == 0))
                {
                    missingFields.Add(c.Caption);
                    Logger.Track(TrackEvent.LayoutNamePlus("Form.Validation.Error"),
                                 NameValue.TrackingNumber(asset.TrackingNumber), 
                                 new NameValue("field.value", $"{c.FieldName}.[{value}]"));
                    isValid = false;
                    Logger.Log(LogSeverity.Info, $"Missing required value {c.FieldName} {c.Caption} -- {value} -- {c.IsRequired}");
                    if (highlightInvalid)
                    {
                        item.SetIsValid(false);
                    }
                }
                else
                {
                    // Valid fields are always un-highlighted, even when `highlightInvalid` is
                    // false, so earlier error marks clear.
                    item.SetIsValid(true);
                }
            }
            // Captions are joined in control order, for example "Name, Room", or an empty string
            // when nothing is missing.
            MissingFieldsError = string.Join(", ", missingFields);
            return isValid;
        }


        //When opening up an existing record, need to load it's associated images
        public void ProcessExistingImages(Asset a)
        {
            // Images load only when no field is focused or the tracking-number field is, so
            // opening a record from another field leaves the image list alone.
            if (CurrentFormItem != null && !IsCurrentFieldTrackingNumber)
                return;

            if (a.Images != null)
            {
                foreach (var image in a.Images)
                {
                    var imageItem = new ImageItem(image);
                    g.Images.Add(imageItem);
                }
            }
            if (a.ImageItems != null)
            {
                //if group deliver get latest count for max number of images in group
                if (g.IsGroupDeliverSelected)
                {
                    // In group-deliver mode only the maximum is tracked. Members with 2, 5 and 3
                    // images leave `MaxImagesInGroup` at 5.
                    if (a.ImageItems.Count > g.MaxImagesInGroup)
                    {
                        g.MaxImagesInGroup = a.ImageItems.Count;
                    }
                }
                else
                {
                    // Outside group deliver, the asset's own list replaces `g.Images`, including
                    // any items appended from `a.Images` just above.
                    g.Images = a.ImageItems;
                    g.MaxImagesInGroup = a.ImageItems.Count;
                }
            }
            else
                a.ImageItems = new List<ImageItem>();
        }

        public override bool OnBackButtonPressed()
        {

            // On these devices back only hides the keyboard. It returns true, so the default back
            // navigation does not run.
            if (g.Device.IsZebraDevice)
            {
                HideKeyboard();
                return true;
            }

            // Unsaved edits, or a locked group with items in it, ask for confirmation. Otherwise
            // the current group is committed and the default back navigation leaves the page.
            if (asset.IsDirty || 
                (g.CurrentLayout.HasGroupControls && CurrentFormState == FormState.Locked && g.CurrentAssetGroup.Any()))
            {
                // Returning true below keeps the page open while the confirmation decides whether
                // to leave.
                GoBackConfirmation();
            }
            else
            {
                //commit current asset group just in case
                AssetManager.SaveCurrentGroup();
                return false;
            }
            return true;
        }

        private void HideKeyboard(FormItemBase formItem)
        {
        }

        public async Task ProcessScanResult(string scanData, bool isGenerated = false)
        {
            Logger.Log(LogSeverity.Debug, "Start");

            // Fallback order when no field is focused: tracking number first, then scan ID, then
            // locker barcode.
            if (CurrentFormItem == null && TrackingNumberFormItem != null)
                CurrentFormItem = TrackingNumberFormItem;
            if (CurrentFormItem == null && ScanIdFormItem != null)
                CurrentFormItem = ScanIdFormItem;
            if(CurrentFormItem == null && LockerBarcodeFormItem != null)
                CurrentFormItem = LockerBarcodeFormItem;
            if (CurrentFormItem == null)
            {
                Logger.Log(LogSeverity.Error, $"CurrentFormItem is null -- {CurrentFormItem == null}");
                ShowToast("No Control Selected", ToastLength.Long, true);
                return;
            }

            ShowToast("Successful Scan", ToastLength.Long);
            Logger.Log(LogSeverity.Debug, $"IsCurrentFieldTrackingNumber -- {IsCurrentFieldTrackingNumber}");
            OnPropertyChanged(nameof(IsCurrentFieldTrackingNumber));

            // The locker field takes the raw barcode. On the tracking field, a decoded but unsaved
            // asset outside a manifest blocks the scan with a prompt, and the scan data is
            // dropped.
            if (CurrentFormItem.Field.FieldName == "LockerFullName")
            {
                ProcessScannedLockerDetails(scanData);
            }
            else if (asset.IsDecoded && !IsManifest && IsCurrentFieldTrackingNumber)
            {
                await ShowLastAssetNotSavedPrompt();
            }
            else
            {
                await ProcessTrackingNumber(scanData, false, isGenerated);
            }
            Logger.Log(LogSeverity.Debug, "Finish");
        }

        #region Locker-related methods
        public void ProcessScannedLockerDetails(string scanData, bool isScanned = true)
        {
             // Calls with `isScanned` false do nothing.
             if(!isScanned)
                return;
             
            LockerBankScanned = true;
            var lockerBankNumber = string.Empty;
            var lockerNo = string.Empty;
            int lockerNumber = 0;
            Logger.Log(LogSeverity.Info, $"Barcode Value: {scanData}");

            try
            {
                LockerBankDropoDownFormItem?.UnFocus();
                //manufactureId is the labeled as lockerbanknumber
                var barcodeDetails = JsonConvert.DeserializeObject<Dictionary<string, string>>(scanData);
                barcodeDetails.TryGetValue("manufactureID", out lockerBankNumber);
                barcodeDetails.TryGetValue("manufacturerLockerID", out lockerNo);
                lockerNumber = int.Parse(lockerNo);
                
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, ex.Message);
                ResetRearLocker();
                return;
            }

            // A bank already on the asset is cleared before the new scan is looked up.
            if (asset.LockerBankID.HasValue && !string.IsNullOrEmpty(asset.LockerBankNumber))
            {
                ResetRearLocker();
            }
            
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Enabled banks are searched first. Only if none matches is the full downloaded
                // list searched, and a bank found either way goes on to the status check.
                var locker = g.EnabledLockerBanks.Find(o => o.LockerBankNumber == lockerBankNumber);

                if (locker == null)
                {
                    Logger.Log(LogSeverity.Info, "Locker is not enabled. Checking in all lockers");
                    locker = g.LockerBanks.Find(o => o.LockerBankNumber == lockerBankNumber);
                }
                
                if (locker != null)
                {
                    ShowProcessingDialog("Verifing Locker", true);
                    await CheckLockerStatus(lockerBankNumber, lockerNumber);
                }
                else
                {
                    Logger.Log(LogSeverity.Info, "Locker is not available or downloaded.");
                    var title = TextResources.rear_locker_unavailable_title;
                    var message = TextResources.lockers_offline_text;
                    var okbtn = TextResources.button_ok;

                    await ShowDialog(title, message, okbtn);
                    
                }
                // Cleared only after the main-thread lookup and dialogs finish, so the flag spans
                // the asynchronous part of the scan.
                LockerBankScanned = false;
            });


        }
        #endregion
        private async Task ShowLastAssetNotSavedPrompt()
        {
            Logger.Log(LogSeverity.Debug, "Start");

            var title = string.Empty;
            var message = string.Empty;
            var negativeButton = string.Empty;

            // Receive, Locker and Update have their own texts. Any other workflow type falls back
            // to the deliver wording.
            if (g.CurrentWorkFlowType == WorkFlowType.Receive)
            {
                negativeButton = TextResources.button_close;
                title = TextResources.form_receive_last_package_not_saved_title;
                message = TextResources.form_receive_last_package_not_saved_message;
            }
            else if(g.CurrentWorkFlowType == WorkFlowType.Locker)
            {
                negativeButton = TextResources.button_close;
                title = TextResources.form_locker_last_package_not_saved_title; 
                message = TextResources.form_locker_last_package_not_saved_message; 
            }
            else if (g.CurrentWorkFlowType == WorkFlowType.Update)
            {
                negativeButton = TextResources.button_close;
                title = TextResources.form_edit_last_package_not_saved_title;
                message = TextResources.form_edit_last_package_not_saved_message;
            }
            else
            {
                negativeButton = TextResources.button_close;
                title = TextResources.form_deliver_last_package_not_saved_title;
                message = TextResources.form_deliver_last_package_not_saved_message;
            }

            Play(SoundType.Error, VibrateType.Short);
            // No positive button is passed, so the dialog offers only Close.
            await ShowDialogAccept(title, message, null, negativeButton);
            Logger.Log(LogSeverity.Debug, "Finish");
        }

        public async Task ProcessTrackingNumber(string scanText, bool isManuallyEntered = false, bool isGenerated = false)
        {
            Logger.Log("Workflow.ProcessTrackingNumber.scanText", LogSeverity.Debug, $"Start. scanText: {scanText}");


            // Null or empty input is logged and ignored, with no decode or lookup.
            if (string.IsNullOrEmpty(scanText))
            {
                Logger.Log("Workflow.ProcessTrackingNumber.scanText", LogSeverity.Error, $"Scanned QRCODE: {scanText}");
                return;
            }

            var scanTextEscaped = Util.ReplaceInvalidScanChars(scanText);

            var isOffline = false;
            //First, find it locally
            var assets = await DecodeManager.DecodeAsync(scanTextEscaped, g.CurrentLayout.CollectionType);

            // The server is asked only when the local decode found nothing, the workflow is not
            // Receive, the number was not generated and the tracking field is active.
            if (assets.Items.Count == 0 &&
                g.CurrentWorkFlowType != WorkFlowType.Receive &&
                !isGenerated &&
                IsCurrentFieldTrackingNumber)
            {
                string trackingNo = "";
                if (assets.Decodes.Count>0)
                {
                    trackingNo = assets.Decodes[0].TrackingNumber;
                }
                Logger.Track(TrackEvent.LayoutNamePlus("Asset.NotFoundInDb"), 
                             NameValue.TrackingNumber(trackingNo));
                if (IsConnectedToNetwork())
                {
                    Logger.Log(LogSeverity.Warn, "Not found in local DB. Lookup on the server");

                    IsBusy = true;
                    // Each decoded tracking number is escaped and wrapped in single quotes, and
                    // duplicates are dropped after quoting. Two decodes of "123" yield one entry,
                    // "'123'".
                    var trackingNumbers = assets.Decodes.Select(decode => "'" + Util.EscapeSqlData(decode.TrackingNumber) + "'").Distinct();

                    var assetsOnServer = await ServiceClient.GetAssets(trackingNumbers, g.CurrentLayout.CollectionType);
                    // A null result means the request failed and marks the lookup offline. An
                    // empty result only means the server has no match.
                    if (assetsOnServer == null)
                    {
                        isOffline = true;
                        Logger.Log(LogSeverity.Warn, "Network error in GET /asset/track");
                    }
                    else if (assetsOnServer.Any())
                    {
                        // Contacts are loaded before the server assets join the local results, so
                        // the overload receives them complete.
                        await AssetManager.LoadContactsForAssets(assetsOnServer);
                        assets.Items.AddRange(assetsOnServer);
                    }
                    else
                    {
                        Logger.Log(LogSeverity.Warn, $"{trackingNumbers} not found on server");
                    }

                    IsBusy = false;
                }
                else
                {
                    isOffline = true;
                    Logger.Track(TrackEvent.LayoutNamePlus("NotConnected"));
                    Logger.Log("Workflow.ProcessTrackingNumber.scanText", LogSeverity.Warn, $"Not connected or poor signal");
                }
            }

            // The overload gets the local and server matches together, plus the offline flag that
            // tells it whether the server was actually reached.
            await ProcessTrackingNumber(assets, scanTextEscaped, isManuallyEntered, isOffline, isGenerated);
            HideKeyboard(TrackingNumberFormItem);
            Logger.Log("Workflow.ProcessTrackingNumber.scanText", LogSeverity.Debug, $"Finish");
        }
    }
}

/*
 * Decides which workflow form fields and proof-of-delivery controls are shown and required when an
 * asset's status changes, and drives how the form is saved. StatusChanged reads the asset's
 * delivered and checkpoint flags plus g settings, and it always ends by calling
 * CheckProofOfDeliveryRequiredSetting. Saving starts at SignatureSaved, which runs DoGroupSave in
 * group state, or otherwise runs DoSave and may then close the page. DeliveryImageSaved first
 * stores the captured proof image on one asset or on every asset of g.CurrentAssetGroup, then
 * signs or saves. DoSave validates the form, sends locker-reserved or rear-locker assets to the
 * server first, then adds the asset to the current group, shows matching alerts and resets the
 * form; tab changes, titles, the not-found prompt and the unsaved-changes confirmation are also
 * handled here.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FensaZo.Shared;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using ZXing;
using Acr.UserDialogs;



namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Workflow's view model.
    /// </summary>
    public partial class WorkflowViewModel : ViewModelBase
    {
        #region view model interaction
        /// <summary>
        /// Status changed, change field visibility according to Setting or asset status
        /// </summary>
        public void StatusChanged(bool isManualSelection = false)
        {
            // Delivered and checkpoint come from the asset's own flags, but isAssetCheckpoint
            // comes from the collection type, so an asset-collection workflow takes the checkpoint
            // paths even when the asset is not checkpointed. isSignButtonVisible starts as
            // isDelivered and can be replaced further down.
            bool isDelivered = asset.IsDelivered;
            bool isCheckpoint = asset.IsCheckpointed;
            bool isAssetCheckpoint = g.CurrentCollectionType == CollectionType.Asset;
            bool isSignButtonVisible = isDelivered;

            if (DeliveredToFormItem != null)
                SetFormItemVisible(DeliveredToFormItem, isDelivered);
            if (GivenToFormItem != null)
            {
                // Given-to shows for any asset collection, or for a checkpointed item unless the
                // checkpoint signature setting is "no_signature". Example: a checkpointed package
                // in a Package collection with that setting equal to "no_signature" hides the
                // field.
                bool shouldShow = isAssetCheckpoint || (isCheckpoint && g.Settings.SignatureCheckpointValue != "no_signature");
                SetFormItemVisible(GivenToFormItem, shouldShow);
            }

            // Only a status the user picked, and only when it is checkpoint or delivered, resets
            // deliver-to, the signature value and the proof-of-delivery settings; a status set by
            // code keeps what was captured. For delivered, the signature item is also made visible
            // and any photo and multi-proof values are cleared.
            if (isManualSelection && (isCheckpoint || isDelivered))
            {
                ClearDeliverTo();
                SignatureFormItem?.SetValue(null);
                SettingManager.ProofofDeliverySettings(g.AppSettings);
                if (isDelivered)
                {
                    SetFormItemVisible(SignatureFormItem, true);
                    ProofOfDeliveryImage?.SetValue(null);
                    GetProofOfDeliveryButton?.SetValue(null);
                }
            }

            // When oldAsset is null the right side is null, so any non-null status counts as a
            // change. A changed status drops deliver-to and the signature image ID, so a signature
            // captured under the earlier status is not kept.
            if (asset.StatusID != oldAsset?.StatusID)
            {
                ClearDeliverTo();
                asset.SignatureImageID = null;
            }

            // Runs after the clear above, so a delivered asset that has a recipient gets that
            // recipient back as the default deliver-to contact. If the contact lookup misses, the
            // miss is logged and deliver-to stays empty.
            if (isDelivered && asset.RecipientID != null && asset.DeliveredToID == null)
            {
                DropdownData ddDefault = ContactManager.LookupContactAsDropdownData(asset.RecipientID);
                if (ddDefault == null)
                    Logger.Log(LogSeverity.Error, String.Format("Could not find Recipient [{0} {1}] in Contacts", asset.RecipientID, asset.RecipientName));
                else
                    SetDefaultDeliverTo(ddDefault);
            }


            // This sets the sign button and required flag for the delivered case. The block below
            // replaces both whenever any of its conditions hold, so these values only stand when
            // none do, and then the button is hidden and not required.
            if (SignatureFormItem != null)
            {
                SignatureFormItem?.SetSignButtonVisible(isDelivered);
                SignatureFormItem.Field.IsRequired = isDelivered && g.Settings.IsSignatureRequired;
            }

            // The Edit workflow enters this block too; if the asset is not delivered, not
            // checkpointed and not in an asset collection, all three branches are skipped and the
            // signature ends hidden and not required. Delivered wins over checkpoint, and
            // checkpoint over asset collection, each with its own pair of settings. Locker fields
            // are made visible in every case that gets here.
            if (isDelivered || isCheckpoint || isAssetCheckpoint || g.CurrentWorkFlowType == WorkFlowType.Edit)
            {
                bool isSignatureVisible = false;
                bool isSignatureRequired = false;
                if (isDelivered)
                {
                    isSignatureVisible = g.Settings.ShowSignature;
                    isSignatureRequired = g.Settings.IsSignatureRequired;
                }
                else if (isCheckpoint)
                {
                    isSignatureVisible = g.Settings.ShowSignatureCheckPiont;
                    isSignatureRequired = g.Settings.IsCheckPoointSignatureRequired;
                }
                else if (isAssetCheckpoint)
                {
                    isSignatureVisible = g.Settings.ShowSignatureAsset;
                    isSignatureRequired = g.Settings.IsAssetSignatureRequired;
                }

                SetFormItemVisible(LockerBankFormItem, true);
                SetFormItemVisible(LockerTypeFormItem, true);
                SetFormItemVisible(LockerSizeFormItem, true);
                SetFormItemVisible(ReserveLockerField, true);
                // Passes the chosen visibility on to the multi-proof decision at the end, where
                // the non-multi branch applies it again.
                isSignButtonVisible = isSignatureVisible;

                if (SignatureFormItem != null)
                {
                    SignatureFormItem?.SetSignButtonVisible(isSignatureVisible);
                    SignatureFormItem.Field.IsRequired = isSignatureRequired;
                }
            }

            // Scan-ID and the proof picture apply only to delivered assets; each is required only
            // when the matching setting is also on.
            if (ScanIdFormItem != null)
            {
                SetFormItemVisible(ScanIdFormItem, isDelivered);
                ScanIdFormItem.Field.IsRequired = isDelivered && g.Settings.IsScanIdRequired;
            }

            if (ProofOfDeliveryImage != null)
            {
                ProofOfDeliveryImage.SetTakePictureButtonVisible(isDelivered);
                ProofOfDeliveryImage.Field.IsRequired = isDelivered && g.Settings.IsProofPictureRequired;
            }

            // Multiple proof of delivery replaces the separate sign and photo buttons with one
            // assign button, so those two are hidden here even if set visible above. Otherwise the
            // sign and photo buttons keep the visibility the status decided earlier.
            if (GetProofOfDeliveryButton != null && g.Settings.IsMultipleProofDelivery)
            {
                SetFormItemVisible(GetProofOfDeliveryButton, true);
                Logger.Log(LogSeverity.Debug, $"GetProofOfDeliveryButton.Visible == {isDelivered}");
                // The assign button appears only for delivered assets, although its form item is
                // made visible whatever the status.
                GetProofOfDeliveryButton?.SetAssignButtonVisible(isDelivered);
                SignatureFormItem?.SetSignButtonVisible(false);
                ProofOfDeliveryImage?.SetTakePictureButtonVisible(false);
            }
            else
            {
                GetProofOfDeliveryButton?.SetAssignButtonVisible(false);
                SignatureFormItem?.SetSignButtonVisible(isSignButtonVisible);
                ProofOfDeliveryImage?.SetTakePictureButtonVisible(isDelivered);
            }

            // Update selected signature layout to required
            CheckProofOfDeliveryRequiredSetting();
        }

        /// <summary>
        /// Clears deliver-to by passing a DropdownData built from two nulls through the same setter
        /// used for a real contact.
        /// </summary>
        private void ClearDeliverTo()
        {
            DropdownData ddDefault = new DropdownData(null, null);
            SetDefaultDeliverTo(ddDefault);
        }

        /// <summary>
        /// This is the entry pont function for signature save.
        /// All saving workflow now is goint to be triggered from this function.
        /// Whether it is a group save, normal, deliver workflow..etc
        /// </summary>
        /// <returns></returns>
        public async Task SignatureSaved()
        {
            // Group state hands everything to DoGroupSave and never closes the page here;
            // CloseOnSave applies only to single-item saves.
            if (CurrentFormState == FormState.Group)
            {
                await DoGroupSave();
            }
            else
            {
                // The save and its validation finish before the page may close.
                await DoSave();
                if (CloseOnSave)
                {
                    await ClosePage();
                }
            }
        }

        /// <summary>
        /// Stores g.ProofOfDeliveryImage on the asset or assets being delivered, clearing
        /// OldStatusID on each one before its save call.
        /// </summary>
        private async Task SetProofImageToItems()
        {
            Logger.Log(LogSeverity.Debug, $"Start");

            // With no captured image nothing is saved and the asset's proof image ID is left as it
            // was.
            if (g.ProofOfDeliveryImage == null) return;
            Asset assetToSave = asset;
            // The branch follows g.CurrentFormState; in group state every asset in
            // g.CurrentAssetGroup gets the same image bytes. If the group is empty, assetToSave
            // stays the view model's asset, which then copies its own ID.
            if (g.CurrentFormState == FormState.Group)
            {
                for (int i = 0; i < g.CurrentAssetGroup.Count; i++)
                {
                    assetToSave = g.CurrentAssetGroup[i];
                    assetToSave.OldStatusID = null;
                    await AssetManager.SaveAssetDeliveryImageAsync(assetToSave, g.ProofOfDeliveryImage.ImageBytes, null);                    
                }
            }
            else
            {
                assetToSave = g.CurrentAsset;
                assetToSave.OldStatusID = null;
                await AssetManager.SaveAssetDeliveryImageAsync(assetToSave, g.ProofOfDeliveryImage.ImageBytes);
            }
            // The view model's asset takes whatever ProofOfDeliveryImageID the last saved asset
            // holds afterwards; in a group that is the last member's ID.
            asset.ProofOfDeliveryImageID = assetToSave.ProofOfDeliveryImageID;
            Logger.Log(LogSeverity.Debug, $"SignatureImageID -- {asset.SignatureImageID} ProofOfDeliveryImageID -- {asset.ProofOfDeliveryImageID} ScanID-- {asset.ScanID}");
            Logger.Log(LogSeverity.Debug, $"End");
        }

        /// <summary>
        /// This is a callback from the image capture view model, triggerd from the camrea page
        /// </summary>
        /// <returns></returns>
        public async Task DeliveryImageSaved(bool callSignature)
        {
            // The image is stored first, so the asset already carries ProofOfDeliveryImageID when
            // the next step runs. callSignature true moves on to signing; false goes straight to
            // SignatureSaved.
            await SetProofImageToItems();
            if (callSignature)
                await ExecuteSign();
            else
                await SignatureSaved();
        }

        /// <summary>
        /// Callback from popup page's (contact selector) view model,
        /// triggered from the popup page
        /// </summary>
        /// <param name="dd"></param>
        public void SetCurrentPopupFormItemValue(DropdownData dd)
        {
            // A null selection or a null CurrentFormItem leaves the form unchanged; otherwise the
            // picked contact becomes the popup item's value.
            FormItemPopupListView popListView = (FormItemPopupListView)CurrentFormItem;
            if (dd != null && popListView != null && CurrentFormItem is FormItemPopupListView)
            {
                popListView.SetValue(dd);
            }
        }

        public void SetPopupFormItemValue(FormItemBase formItem, DropdownData dd)
        {
            // Follows the same rule as SetCurrentPopupFormItemValue, but for the item passed in:
            // nothing happens when dd or formItem is null.
            formItem = (FormItemPopupListView)formItem;
            if (dd != null && formItem != null && formItem is FormItemPopupListView)
            {
                formItem.SetValue(dd);
            }
        }
        #endregion

        #region private functions

        /// <summary>
        /// Package collections map each workflow type to a title and fall back to the edit title
        /// for types not listed. Asset collections have a title only for Edit. Any other
        /// combination returns an empty string, for example Asset with Deliver.
        /// </summary>
        private string GetTitle(CollectionType collectionType, WorkFlowType workflowType)
        {
            string title = string.Empty;

            if (collectionType == CollectionType.Package)
            {
                if (workflowType == WorkFlowType.Receive)
                    title = TextResources.workflow_receive;
                else if (workflowType == WorkFlowType.Edit)
                    title = TextResources.workflow_edit;
                else if (workflowType == WorkFlowType.CheckPoint)
                    title = TextResources.workflow_checkpoint;
                else if (workflowType == WorkFlowType.Deliver)
                    title = TextResources.workflow_deliver;
                else if (workflowType == WorkFlowType.Locker)
                    title = TextResources.workflow_locker;
                else
                    title = TextResources.workflow_edit; // revert back to edit if a param is not recognized, or begin needed value
            }
            else if (collectionType == CollectionType.Asset)
            {
                if (workflowType == WorkFlowType.Edit)
                    title = TextResources.workflow_asset;

            }

            return title;
        }

        /// <summary>
        /// Follows GetTitle but uses page-title resources. Locker has no page title of its own
        /// here, so it falls back to the edit page title.
        /// </summary>
        private string GetFormTitle(CollectionType collectionType, WorkFlowType workflowType)
        {
            string title = string.Empty;

            if (collectionType == CollectionType.Package)
            {
                if (workflowType == WorkFlowType.Receive)
                    title = TextResources.workflow_receive_page_title;
                else if (workflowType == WorkFlowType.Edit)
                    title = TextResources.workflow_edit_page_title;
                else if (workflowType == WorkFlowType.CheckPoint)
                    title = TextResources.workflow_checkpoint_page_title;
                else if (workflowType == WorkFlowType.Deliver)
                    title = TextResources.workflow_deliver_page_title;
                else
                    title = TextResources.workflow_edit_page_title;
            }
            else if (collectionType == CollectionType.Asset)
            {
                if (workflowType == WorkFlowType.Edit)
                    title = TextResources.workflow_asset_page_title;

            }

            return title;
        }

        

        /// <summary>
        /// Only the discard choice pops the page; choosing stay leaves the user where they are with
        /// their changes.
        /// </summary>
        internal async Task GoBackConfirmation()
        {
            string message = TextResources.package_details_unsaved_dialog_message;
            string title = TextResources.package_details_unsaved_dialog_title;
            string discard = TextResources.package_details_unsaved_dialog_discard;
            string stay = TextResources.package_details_unsaved_dialog_stayonpage;

            bool result = await ShowDialogAccept(title, message, discard, stay);
            if (result)
                await Application.Current.MainPage.Navigation.PopAsync();
        }

        internal async Task TabChanged(int tabIndex)
        {
            // insideTabChanged blocks re-entry while a change is running, including calls that
            // arrive while LoadFormAsync is awaited. The finally block clears it even when loading
            // throws.
            if (insideTabChanged)
            {
                return;
            }

            insideTabChanged = true;
            try
            {
                // CurrentTabIndex updates even when the tab name has not changed, but the layout
                // work below only runs when the name differs.
                CurrentTabIndex = tabIndex;
                Logger.Log(LogSeverity.Debug, $"Start");
                string tabName = Layouts[tabIndex].Name;
                if (CurrentTabName != tabName)
                {
                    // The stored value is the newly chosen tab name. Nothing is stored on the
                    // first selection, while CurrentTabName is still null.
                    if (CurrentTabName != null)
                    {
                        // save current setting before making a change
                        SettingManager.SetUserSetting(GetSettingNameSelectedTab(), tabName);
                    }

                    // Locker form items are set to null before the new layout and form load, so
                    // none from the previous tab stay referenced.
                    LockerSizeFormItem = null;
                    LockerTypeFormItem = null;
                    ReserveLockerField = null;
                    CurrentTabName = tabName;

                    FensaZo.Shared.BL.Layout layout = Layouts[tabIndex];
                    SetCurrentLayout(layout);

                    SetTabVisibility();

                    Logger.Track(TrackEvent.LayoutNamePlus("Workflow.Open"));

                    // Manifest state is set up before the form loads, so the load sees it.
                    if (IsManifest)
                        InitManifest();
                    await LoadFormAsync();
                }                
            }
            catch (Exception ex)
            {
                // Errors are logged here and are not passed back to the caller.
                Logger.Log(LogSeverity.Error, "Error processing tab change", ex);
            }
            finally
            {
                insideTabChanged = false;
            }
            Logger.Log(LogSeverity.Debug, $"Finish");
        }


        public async Task ShowHero()
        {
            // The hero shows only when HeroMenuText is set and the user's got-it setting does not
            // read as true. An unparsable stored value leaves gotIt false, so the hero appears.
            if (!string.IsNullOrEmpty(HeroMenuText)) { 
                bool gotIt = false;
                string gotItValue = SettingManager.GetUserSetting(GetSettingNameHeroWorkflowGotIt(), "false");
                Boolean.TryParse(gotItValue, out gotIt);
                if (!gotIt)
                    await ExecuteShowHero(false);
            }
        }

        /// <summary>
        /// Prepares the form for a new item
        /// </summary>
        private void ClearForm()
        {
            // A new asset is created before RefreshForm, so the form redraws from it.
            InitNewAsset();
            RefreshForm();
        }

        /// <summary>
        /// Shows a message that the tracking number was not found and prompts the user on what to do next.
        /// </summary>
        private async Task ShowAssetNotFoundPrompt(Assets assets, string trackingNumber, bool isOffline, bool isGenerated = false)
        {

            Logger.Log(LogSeverity.Debug, $"Start");

            string title = string.Empty;
            string message = string.Empty;
            string positiveButton = string.Empty;
            string negativeButton = string.Empty;

            // Only the displayed text is shortened; the full trackingNumber is still passed on if
            // the user chooses to add.
            string displayTrackingNumber = Util.GetTruncatedTrackingNumber(trackingNumber);

            // There are three cases. A package outside Deliver offers add. A package in Deliver
            // offers add only when receive-at-delivery is on and this is not a manifest, otherwise
            // only close with an empty positive button. Any other collection offers add asset.
            // Offline only changes the message text.
            if ((g.CurrentLayout.CollectionType == CollectionType.Package) && (g.CurrentWorkFlowType != WorkFlowType.Deliver))
            {
                negativeButton = TextResources.button_close;
                positiveButton = TextResources.form_not_found_add_package;
                title = String.Format(TextResources.form_package_not_found_title);
                string messageResource = isOffline ? TextResources.form_package_not_found_message_offline : TextResources.form_package_not_found_message;
                message = string.Format(messageResource, displayTrackingNumber);
            }
            else if ((g.CurrentLayout.CollectionType == CollectionType.Package) && (g.CurrentWorkFlowType == WorkFlowType.Deliver))
            {
                string messageResource = string.Empty;
                title = String.Format(TextResources.form_package_not_found_title);

                if (!g.Settings.ReceivePackageAtDelivery || IsManifest)
                // Initial message if was an deliver workflow
                {

                    negativeButton = TextResources.button_close;
                    positiveButton = string.Empty;
                    messageResource = isOffline ? TextResources.deliver_receive_not_allowed_offline : TextResources.deliver_receive_not_allowed;
                    message = string.Format(messageResource, displayTrackingNumber);
                }
                else
                // User Message for package not found but allowed to continue setting on deliver workflow
                {
                    // A layout that is not autosave reuses the general not-found message; autosave
                    // layouts get the deliver-specific wording.
                    if (!g.CurrentLayout.IsAutoSave)
                        messageResource = isOffline ? TextResources.form_package_not_found_message_offline : TextResources.form_package_not_found_message;
                    else
                        messageResource = isOffline ? TextResources.form_package_not_found_deliver_workflow_offline : TextResources.form_package_not_found_deliver_workflow;
                    
                    negativeButton = TextResources.button_close;
                    positiveButton = TextResources.form_not_found_add_package;               
                    message = string.Format(messageResource, displayTrackingNumber);
                }
            }
            else
            {
                negativeButton = TextResources.button_close;
                positiveButton = TextResources.form_not_found_add_asset;
                title = String.Format(TextResources.asset_not_found_title);
                message = String.Format(TextResources.asset_not_found_message, displayTrackingNumber);
            }

            bool addAsset = await ShowDialogAccept(title, message, positiveButton, negativeButton);
            // The tracked event records the form asset's TrackingNumber, not the trackingNumber
            // argument, along with add or cancel.
            Logger.Track(TrackEvent.LayoutNamePlus("Asset.NotFoundInDb"), NameValue.TrackingNumber(asset.TrackingNumber), NameValue.Action(addAsset ? "add" : "cancel"));

            // Accepting moves on to ProcessDecodeAssets with the full tracking number. Cancelling
            // resets the form, and in Deliver it also clears the editing and dirty flags so no
            // unsaved-changes state remains.
            if (addAsset)
            {
                Logger.Log(LogSeverity.Debug, $"AddPackage");
                await ProcessDecodeAssets(assets, trackingNumber, isGenerated);
            }
            else
            {
                Logger.Log(LogSeverity.Debug, $"Clear");
                ClearForm();
                if (g.CurrentWorkFlowType == WorkFlowType.Deliver)
                {
                    IsEditing = false;
                    asset.IsDirty = false;
                }
            }
            Logger.Log(LogSeverity.Debug, $"Finish");

        }

        private void CheckForAutoSave(LayoutControl layoutField)
        {
            // Saves only when g.CurrentLayout is autosave, whichever field triggered the check.
            if (g.CurrentLayout.IsAutoSave)
            {
                AutoSave();
            }
        }

        private async Task AutoSave()
        {
            Logger.Log(LogSeverity.Debug, $"Start");
            // Only item state saves; in group or any other state this does nothing.
            if (CurrentFormState == FormState.Item)
            {
                await DoSaveOrPrintBasedOnLabelSetting();
            }
        }

        private async Task DoSave()
        {
            // The earlier form-level error is cleared first. Both timestamps are set before
            // validation, so they change even when the save is rejected.
            ShowFormLevelError(false, null);

            asset.Timestamp = DateTime.UtcNow;
            asset.ModifiedAt = DateTime.UtcNow;

            // Set to rear loading status
            if (IsRearLoading)
                asset.StatusID = 100;

            // validate the form
            var isValid = ValidateForm();

            if (isValid)
            {
                bool savePacakge = true;

                // Locker-reserved or rear-locker assets must reach the server before the local
                // save. With no network the user may retry, which runs the whole DoSave again;
                // this call returns either way, skipping the cleanup at the end.
                if (asset.IsLockerReserved || asset.IsRearLocker)
                {

                    if (!IsConnectedToNetwork())
                    {
                        bool retry = await NetworkErrorDialog();
                        if (retry)
                            await DoSave();
                        return;
                    }

                    ShowProcessingDialog(TextResources.processing);

                    // A failed response blocks the local save below. On success the server's
                    // AssetID replaces the local one, and the asset is marked synced and
                    // locker-reserved.
                    ServiceResponse response = await SyncManager.SaveAsset(asset);

                    savePacakge = response.IsSuccess;
                    if (savePacakge)
                    {
                        Asset serverAsset = Asset.Deserialize(response.Data);
                        // Make asset as syncded
                        asset.AssetID = serverAsset.AssetID;
                        asset.IsSyncPending = false;
                        asset.IsLockerReserved = true;
                    }

                    // The same dialog call is made with false once the response arrives, whether
                    // or not it succeeded.
                    ShowProcessingDialog(TextResources.processing, false);
                }


                // On success, any pending locker-reservation cancellation source is cancelled, the
                // tracking number and recipient are remembered, and the asset joins the current
                // group. Alerts are checked while the saved asset is still current, before
                // InitNewAsset and RefreshForm set up the next item.
                if (savePacakge)
                {
                    if (CancelReserLocker != null)
                    {
                        CancelReserLocker.Cancel();
                    }

                    LastTrackingNumber = asset.TrackingNumber;
                    LastRecipientName = asset.RecipientName;
                    AddAssetToCurrentGroup(asset);

                    await CheckForAssetAlert(asset);

                    Logger.Track(TrackEvent.LayoutNamePlus("Save"), NameValue.TrackingNumber(asset.TrackingNumber), NameValue.Status(asset.StatusID));
                    Logger.Log(LogSeverity.Debug, $"Add {asset.TrackingNumber} with {asset.LockerNumber} to current group");

                    UpdatePanelCount();
                    lastSavedAsset = asset;
                    InitNewAsset();
                    RefreshForm();
                    IsEditing = false;
                    HideKeyboard(TrackingNumberFormItem);
                    // The current item moves back to the tracking number after the reset.
                    CurrentFormItem = TrackingNumberFormItem;
                }
                else
                {
                    // Temporily use existing error message for last package not saved
                    await ShowDialog(TextResources.form_receive_last_package_not_saved_title, TextResources.login_timeout_error_message, TextResources.button_ok);
                }
            }
            else
            {
                // A validation failure is tracked, shown as a missing-field error on the form and
                // signalled with a long vibration; the asset stays in the form for correction.
                Logger.Track(TrackEvent.LayoutNamePlus("Save.Error"), NameValue.TrackingNumber(asset.TrackingNumber), NameValue.Message("validation.failed"));
                ShowFormLevelError(!isValid, TextResources.form_missing_required_field);

                Vibrate(VibrateType.Long);
            }

            // Edit mode ends and the keyboard hides on every path except the no-network return
            // above.
            IsInEditMode = false;
            HideKeyboard(TrackingNumberFormItem);
        }
        private async Task CheckForAssetAlert(Asset asset)
        {
            // An alert matches when its tracking number matches, when its recipient matches, or
            // both; a match on either one is enough.
            List<AssetAlert> alerts = new List<AssetAlert>();
            alerts.AddRange(g.ActiveAssetAlerts.FindAll((o) => ((o.IsTrackingNumberExist && o.IsRecipientExist && o.TrackingNumber == asset.TrackingNumber && o.RecipientID == asset.RecipientID) ||
            (o.IsTrackingNumberExist && o.TrackingNumber == asset.TrackingNumber) ||
            (o.IsRecipientExist && o.RecipientID == asset.RecipientID))));

            if (alerts == null) return;
            // Matches are ordered by ModifiedAt, repeats are removed under AssetAlert's own
            // equality, and each dialog is awaited before the next is shown.
            List<AssetAlert> assetAlerts = alerts.OrderBy(o => o.ModifiedAt).Distinct().ToList();

            foreach (AssetAlert assetAlert in assetAlerts)
            {
                string alertTitle = assetAlert.Name;
                string alertMsg = assetAlert.Body;
                bool showAlert = true;
                // Scheduled alerts show only strictly between EffectiveFrom and EffectiveTo,
                // checked against local time. Unscheduled ones always show.
                if (assetAlert.IsAlertScheduled)
                {
                    showAlert = (DateTime.Now > assetAlert.EffectiveFrom && DateTime.Now < assetAlert.EffectiveTo);
                }

                if (showAlert)
                    await ShowDialog(alertTitle, alertMsg, TextResources.button_ok);

            }


        }

        /// <summary>
        /// Disables the lockers fields
        /// </summary>
        private void SetLockersStickyValues()
        {
            // Clears g.CurrentReceipient and disables every locker-related item, including the
            // locker bank dropdown, assigned locker and locker barcode.
            g.CurrentReceipient = null;

            SetFormItemEnabled(LockerBankFormItem, false);
            SetFormItemEnabled(LockerBankDropoDownFormItem, false);
            SetFormItemEnabled(LockerSizeFormItem, false);
            SetFormItemEnabled(LockerTypeFormItem, false);
            SetFormItemEnabled(AssignedLockerFormItem, false);
            SetFormItemEnabled(LockerBarcodeFormItem, false);
        }
        #endregion
    }
}

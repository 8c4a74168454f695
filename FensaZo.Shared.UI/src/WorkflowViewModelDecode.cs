/*
 * Turns the outcome of a scan lookup into form state and prompts. The five-argument
 * ProcessTrackingNumber either loads an existing asset into the form or shows a deleted, duplicate
 * or not-found prompt. In other cases it hands off to ProcessDecodeAssets, which builds a new
 * asset and either processes a lone decode directly or sends the decodes to the four-argument
 * overload for bad-scan, single-decode, multi-carrier and no-decode handling. All paths share the
 * asset field, g.CurrentAsset, IsEditing and StickyCarrierID. Showing a form follows the same
 * order each time: set the asset, SetDefaults, RefreshForm, then BeginEditing.
 */
using Acr.UserDialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public partial class WorkflowViewModel : ViewModelBase
    {
        private async Task ProcessTrackingNumber(Assets assets, string trackingNumber, bool isManuallyEntered = false, bool isOffline = false, bool isGenerated = false)
        {
            Logger.Log("Workflow.ProcessTrackingNumber.assets", LogSeverity.Debug, $"Start. trackingNumber: {trackingNumber}");
            // Clearing the decode up front means no branch below can act on a decode left over
            // from an earlier scan.
            g.CurrentDecode = null;

            if (assets == null)
            {
                ShowToast(TextResources.decode_failure_accessing_decode);
            }
            else if (!IsCurrentFieldTrackingNumber)
            {
                // When the focused field is not the tracking-number field, existing items are
                // ignored and the scan is treated as a new decode.
                await ProcessDecodeAssets(assets, trackingNumber, isGenerated);
            }
            else
            {
                if (assets.Items.Count > 0)
                {
                    // For Deliver, the LocationID comes from the asset that is still in the form,
                    // so this copy must run before the next line replaces that asset.
                    if (g.CurrentWorkFlowType == WorkFlowType.Deliver)
                        assets.Items[0].LocationID = asset.LocationID;

                    asset = assets.Items[0];
                    // This branch is only reached when IsCurrentFieldTrackingNumber was true, so
                    // in practice this marks the loaded asset as decoded.
                    asset.IsDecoded = asset.IsDecoded || IsCurrentFieldTrackingNumber;
                    // A missing ScanID falls back to the first event's proof-of-delivery scan id;
                    // an existing ScanID is kept.
                    asset.ScanID = asset.ScanID == null && asset.Events.Count > 0 ? asset.Events[0].ProofOfDeliveryScanId : asset.ScanID;
                    g.CurrentAsset = asset;

                    var loadForm = false;

                    // For packages, a deleted item gets the deleted prompt. Out always loads the
                    // form. Deliver and Outbound load it only for items that are neither delivered
                    // nor in a locker. Every other package case counts as a duplicate scan.
                    if (g.CurrentLayout.CollectionType == CollectionType.Package)
                    {
                        if (asset.IsDeleted)
                        {
                            await ShowDeletedScanPrompt(asset);
                        }
                        else if (g.CurrentWorkFlowType == WorkFlowType.Out ||
                            ((g.CurrentWorkFlowType == WorkFlowType.Deliver ||
                              g.CurrentWorkFlowType == WorkFlowType.Outbound) &&
                             (!asset.IsDelivered && !asset.IsInLocker))
                        )
                        {
                            loadForm = true;
                        }
                        else
                        {
                            Play(SoundType.DuplicateScan, VibrateType.Short);
                            await ShowDuplicateScanPrompt(asset);
                        }
                    }
                    else if (g.CurrentLayout.CollectionType == CollectionType.Asset)
                    {
                        // For the Asset collection, the timestamp is refreshed before checking
                        // whether the item can be loaded or is a duplicate.
                        asset.Timestamp = DateTime.UtcNow;

                        // Status 204 and deleted assets both go to the duplicate prompt, which
                        // offers edit or restore for them.
                        if (asset.StatusID == 204 || asset.IsDeleted)
                        {
                            Play(SoundType.DuplicateScan, VibrateType.Short);
                            await ShowDuplicateScanPrompt(asset);
                        }
                        else
                        {
                            loadForm = true;
                        }
                    }

                    if (loadForm)
                    {
                        // Only the Out workflow opens the loaded asset in edit mode.
                        IsInEditMode = g.CurrentWorkFlowType == WorkFlowType.Out;
                        await ShowFormData();
                    }
                }
                else
                {
                    // With no existing item, Receive, Inventory or generated numbers outside the
                    // Asset collection create a new record through the decode path. Anything else
                    // is reported as not found.
                    if ((g.CurrentWorkFlowType == WorkFlowType.Receive ||
                        g.CurrentWorkFlowType == WorkFlowType.Inventory ||
                        isGenerated) &&
                        g.CurrentLayout.CollectionType != CollectionType.Asset
                    )
                    {
                        await ProcessDecodeAssets(assets, trackingNumber, isGenerated);
                    }
                    else
                    {
                        Play(SoundType.NotFound, VibrateType.Long);

                        // When a decode exists, the prompt shows its tracking number instead of
                        // the raw scanned text.
                        if (assets.Decodes.Count > 0)
                        {
                            trackingNumber = assets.Decodes[0].TrackingNumber;
                        }
                        await ShowAssetNotFoundPrompt(assets, trackingNumber, isOffline);
                    }
                }

                // The sort key is the sortable "s" timestamp followed by the ID padded to 20
                // digits, so ties on time go to the higher ID: ID 7 becomes 00000000000000000007
                // and sorts below 12. This line also runs when no item was found, and then it acts
                // on whatever asset is already held.
                if (asset.Events != null && asset.Events.Count > 0) 
                    asset.LatestEvent = asset.Events.OrderByDescending(o => o.Timestamp.ToString("s") + o.ID.ToString("D20")).First();
            }
            Logger.Log("Workflow.ProcessTrackingNumber.assets", LogSeverity.Debug, $"Finish");
        }

        private async Task ShowFormData()
        {
            // In a manifest list, a scan only picks an entry that is already listed and does not
            // open the form.
            if (IsManifest && CurrentFormState == FormState.List)
            {
                var item = FilteredItems.FirstOrDefault(o => o.AssetID == asset.AssetID);
                if (item != null)
                {
                    Play(SoundType.SuccessfulScan);

                    item.IsSelected = true;
                    // Removing the entry and inserting it at index 0 moves the matched entry to
                    // the top of the list while keeping it selected.
                    FilteredItems.Remove(item);
                    FilteredItems.Insert(0, item);
                }
                else
                {
                    Play(SoundType.NotFound);

                    var title = string.Format(TextResources.form_package_not_found_title);
                    var negativeButton = TextResources.button_close;
                    var positiveButton = string.Empty;
                    var messageResource = TextResources.form_package_not_found_message_manifest;
                    var message = string.Format(messageResource, asset.TrackingNumber);
                    // An empty positive button leaves close as the only choice.
                    await ShowDialogAccept(title, message, positiveButton, negativeButton);
                    Logger.Track(TrackEvent.LayoutNamePlus("Asset.NotFoundInManifest"), NameValue.TrackingNumber(asset.TrackingNumber));
                }
            }
            else
            {
                Play(SoundType.SuccessfulScan);
                SetDefaults();
                RefreshForm();
                
                // Resetting IsEditing first lets BeginEditing turn editing on again, but only if
                // the form has been rendered.
                IsEditing = false;
                BeginEditing();
                
                // Autosave is checked only when validation passes, so a form that is not valid
                // always waits for the user.
                var isValid = ValidateForm(true);
                if (isValid)
                {
                    CheckForAutoSave(g.CurrentLayoutControl);
                }
            }
        }


        private void BeginEditing()
        {
            // Editing is not turned on before the form is rendered. Callers that need editing
            // after a form rebuild must clear IsEditing first.
            if (!IsEditing && IsFormRendered)
            {
                IsEditing = true;
            }
        }

        private void EndEditing()
        {
            IsEditing = false;
        }

        private async Task ShowDeletedScanPrompt(Asset a)
        {
            Logger.Log(LogSeverity.Debug, "Start");

            var message = string.Empty;
            var messageTemplate = string.Empty;
            var title = string.Empty;
            var positiveButton = string.Empty;
            var negativeButton = string.Empty;
            var time = string.Empty;
            var displayTrackingNumber = Util.GetTruncatedTrackingNumber(a.TrackingNumber);

            time = TimeAgo(a.ModifiedAt);
            title = TextResources.form_delete_scan_dialog_title;
            // Admins get a different message template. Both templates are filled with the
            // truncated tracking number, the time since the last change and the name of whoever
            // changed it.
            messageTemplate = g.CurrentUser.IsAdmin
                ? TextResources.form_delete_scan_dialog_message_admin
                : TextResources.form_delete_scan_dialog_message;
            message = string.Format(messageTemplate, displayTrackingNumber, time, a.ModifiedByName);
            negativeButton = TextResources.button_close;

            Play(SoundType.DuplicateScan, VibrateType.Short);
            // The dialog gets a null positive button, so the user can only close it. The form is
            // then reset whatever the answer.
            await ShowDialogAccept(title, message, null, negativeButton);

            InitNewAsset(true);
            RefreshForm();

            Logger.Log(LogSeverity.Debug, "Finish");
        }
        private async Task ShowDuplicateScanPrompt(Asset a)
        {
            Logger.Log(LogSeverity.Debug, "Start");

            var message = string.Empty;
            var messageTemplate = string.Empty;
            var title = string.Empty;
            var positiveButton = string.Empty;
            var negativeButton = string.Empty;
            var time = string.Empty;
            var displayTrackingNumber = Util.GetTruncatedTrackingNumber(a.TrackingNumber);

            // For packages, the first branch that matches decides the dialog. If none matches, the
            // title and message stay empty.
            if (g.CurrentLayout.CollectionType == CollectionType.Package)
            {
                time = TimeAgo(a.ModifiedAt);

                // Receive, or Inventory or Edit on a package that is neither delivered nor in a
                // locker, offers editing. Receive with autosave drops the edit button, so only
                // close is left.
                if (g.CurrentWorkFlowType == WorkFlowType.Receive || ((g.CurrentWorkFlowType == WorkFlowType.Inventory || g.CurrentWorkFlowType == WorkFlowType.Edit) && (!asset.IsDelivered && !asset.IsInLocker)))
                {
                    title = TextResources.form_duplicate_scan_dialog_title;
                    messageTemplate = TextResources.form_duplicate_scan_dialog_message;
                    message = string.Format(messageTemplate, displayTrackingNumber, time);
                    positiveButton = TextResources.form_duplicate_scan_dialog_edit_package;
                    negativeButton = TextResources.button_close;

                    if (g.CurrentWorkFlowType == WorkFlowType.Receive && g.CurrentLayout.IsAutoSave)
                    {
                        positiveButton = string.Empty;
                    }
                }
                else if ((g.CurrentWorkFlowType == WorkFlowType.Outbound || g.CurrentWorkFlowType == WorkFlowType.Deliver || g.CurrentWorkFlowType == WorkFlowType.Inventory) && a.IsInLocker)
                {
                    title = TextResources.form_deliver_duplicate_scan_in_locker_title;
                    messageTemplate = TextResources.form_deliver_duplicate_scan_in_locker_message;
                    message = string.Format(messageTemplate, displayTrackingNumber, a.LockerFullName);
                    negativeButton = TextResources.button_close;
                }
                else if (g.CurrentWorkFlowType == WorkFlowType.Outbound || g.CurrentWorkFlowType == WorkFlowType.Inventory || (asset.IsDelivered && (g.CurrentWorkFlowType != WorkFlowType.Deliver || IsManifest)))
                {
                    title = TextResources.form_deliver_duplicate_scan_dialog_title;
                    messageTemplate = TextResources.form_deliver_duplicate_scan_dialog_message;
                    message = string.Format(messageTemplate, displayTrackingNumber, time);
                    // Inside a manifest the add-to-delivery button is left out, so the dialog can
                    // only be closed.
                    if (!IsManifest)
                        positiveButton = TextResources.form_deliver_duplicate_scan_dialog_add_to_delivery;
                    negativeButton = TextResources.button_close;
                }
                else if (g.CurrentWorkFlowType == WorkFlowType.Deliver && asset.IsDelivered)
                {
                    title = TextResources.form_deliver_duplicate_scan_dialog_title;
                    messageTemplate = TextResources.form_deliver_duplicate_scan_dialog_message;
                    message = string.Format(messageTemplate, displayTrackingNumber, time);
                    positiveButton = TextResources.form_deliver_duplicate_scan_dialog_add_checkpoint;
                    negativeButton = TextResources.button_close;
                }
            }
            else if (g.CurrentLayout.CollectionType == CollectionType.Asset)
            {
                if (asset.IsDeleted)
                {
                    title = string.Format(TextResources.asset_delete_dialog_title);
                    // ModifiedAt.Value must be present here, or reading it throws. The time is
                    // shown as a formatted local date, not as time ago.
                    time = Util.GetFormattedDateTime(a.ModifiedAt.Value.ToLocalTime());
                    message = string.Format(TextResources.asset_delete_dialog_message, displayTrackingNumber, time);
                    positiveButton = TextResources.button_restore;
                    negativeButton = TextResources.button_cancel;
                }
                else if (asset.StatusID == 204)
                {
                    title = string.Format(TextResources.asset_disposed_dialog_title);
                    time = Util.GetFormattedDateTime(a.ModifiedAt.Value.ToLocalTime());
                    message = string.Format(TextResources.asset_disposed_dialog_message, displayTrackingNumber, time);
                    positiveButton = string.Format(TextResources.button_edit);
                    negativeButton = string.Format(TextResources.button_cancel);
                }
            }

            // Whatever the positive button says (edit, restore, add to delivery or add
            // checkpoint), accepting takes the same path below. Declining or closing clears the
            // form.
            var edit = await ShowDialogAccept(title, message, positiveButton, negativeButton);
            Logger.Track(TrackEvent.LayoutNamePlus("ExistingMatch"),
                NameValue.Action(edit ? "positive" : "cancel"),
                NameValue.TrackingNumber(asset.TrackingNumber));

            if (edit)
            {
                Logger.Log(LogSeverity.Debug, "EditPackage");
                IsInEditMode = edit;
                // Both the shared current asset and the asset field are pointed at the scanned
                // asset before the defaults and the refresh run, so the form shows that asset.
                g.CurrentAsset = asset = a;
                SetDefaults();
                RefreshForm();
                BeginEditing();

                // For Outbound and Deliver, oldAsset.StatusID is cleared before the optional
                // autosave. The proof-of-delivery setting is checked afterwards.
                if (g.CurrentWorkFlowType == WorkFlowType.Outbound || g.CurrentWorkFlowType == WorkFlowType.Deliver)
                {
                    oldAsset.StatusID = null;
                    if (g.CurrentLayout.IsAutoSave)
                    {
                        DoSave();
                    }
                    CheckProofOfDeliveryRequiredSetting();
                }
            }
            else
            {
                Logger.Log(LogSeverity.Debug, "Clear");
                InitNewAsset(true);
                RefreshForm();
            }

            Logger.Log(LogSeverity.Debug, "Finish");
        }

        private async Task ProcessDecodeAssets(Assets assets, string trackingNumber, bool isGenerated = false)
        {
            Logger.Log(LogSeverity.Debug, "Start");

            // A new asset is built from the raw tracking number for the current collection type.
            // It is handed on to the decode handling, which fills it in.
            Asset a = AssetManager.CreateNewAsset(trackingNumber,
                g.CurrentLayout.CollectionType,
                IsCurrentFieldTrackingNumber);

            asset.IsDecoded = asset.IsDecoded || IsCurrentFieldTrackingNumber;

            // A lone decode outside the tracking-number field skips the bad-scan checks and is
            // processed at once.
            if (!IsCurrentFieldTrackingNumber && assets.Decodes.Count == 1)
            {
                var decode = assets.Decodes[0];
                Play(SoundType.SuccessfulScan);
                await ProcessDecode(decode, a, isGenerated);
            }
            else
            {
                // This calls the four-argument overload, which does not return to
                // ProcessDecodeAssets, so the two methods do not loop.
                await ProcessTrackingNumber(assets, trackingNumber, isGenerated, a);
            }
            Logger.Log(LogSeverity.Debug, "Finish");
        }

        

        private async Task ProcessTrackingNumber(Assets assets, string trackingNumber, bool isGenerated, Asset a)
        {
            string displayTrackingNumber = Util.GetTruncatedTrackingNumber(trackingNumber);
            // The scan type only blocks the scan for the Package collection. Other collections
            // fall through to the checks on decode count.
            var scanType = assets.GetScanType();

            if (scanType == ScanType.SureBadScan && g.CurrentLayout.CollectionType == CollectionType.Package)
            {
                Logger.Track("BadScan.Sure",
                        NameValue.TrackingNumber(trackingNumber));

                Logger.Log(LogSeverity.Debug, "Sure Bad Scan");

                // This branch relies on Decodes holding at least one entry. Its tracking number is
                // upper-cased and copied to the new asset before the dialog.
                var decode = assets.Decodes[0];
                decode.TrackingNumber = decode.TrackingNumber.ToUpper();
                a.TrackingNumber = decode.TrackingNumber;
                Play(SoundType.Error, VibrateType.Short);

                var messageTemplate = TextResources.form_sure_bad_scan_dialog_message;
                var message = string.Format(messageTemplate, displayTrackingNumber);
                var title = TextResources.form_sure_bad_scan_dialog_title;
                var accept = string.Empty;
                var clear = TextResources.button_close;
                await ShowDialogAccept(title, message, accept, clear);

                // A sure bad scan offers no way to keep the number. The form is always cleared.
                ClearForm();
                
            }
            else if (scanType == ScanType.BadScan && g.CurrentLayout.CollectionType == CollectionType.Package)
            {
                Logger.Track("BadScan",
                    NameValue.TrackingNumber(trackingNumber));

                Logger.Log(LogSeverity.Debug, "Bad Scan");

                var decode = assets.Decodes[0];
                decode.TrackingNumber = decode.TrackingNumber.ToUpper();
                a.TrackingNumber = decode.TrackingNumber;
                Play(SoundType.Error, VibrateType.Short);

                var messageTemplate = TextResources.form_bad_scan_dialog_message;
                var message = string.Format(messageTemplate, displayTrackingNumber);
                var title = TextResources.form_bad_scan_dialog_title;
                var accept = TextResources.form_bad_scan_dialog_use_number;
                var clear = TextResources.button_close;
                // Unlike the sure bad scan, the user may keep the upper-cased number, and the
                // decode then continues as normal.
                var useNumber = await ShowDialogAccept(title, message, accept, clear);

                Logger.Track(useNumber ? "BadScan.Accept" : "BadScan.Cancel",
                    NameValue.TrackingNumber(trackingNumber));
                
                if (useNumber)
                {
                    await ProcessDecode(decode, a, isGenerated);
                }
                else
                {
                    ClearForm();
                }
            }
            else if (assets.Decodes.Count == 1)
            {
                Logger.Log(LogSeverity.Debug, "Decoded 1 item");

                var decode = assets.Decodes[0];
                Play(SoundType.SuccessfulScan);

                // Recipient and sender contacts are handled only outside the Asset collection, and
                // both are handled before ProcessDecode runs.
                int? recipientID = null;
                if (g.CurrentLayout.CollectionType != CollectionType.Asset)
                {
                    recipientID = await ContactManager.ProcessContactInDecode(decode, ContactType.Recipient);
                    await ContactManager.ProcessContactInDecode(decode, ContactType.Sender);
                }

                await ProcessDecode(decode, a, isGenerated);

                // A recipient id of int.MaxValue leads to the dialog built from the
                // recipient-list-full resources, with RecipientsLimitCount as its format argument.
                // This happens after the decode has already been processed.
                if (recipientID == int.MaxValue)
                {
                    var messageTemplate = TextResources.add_contact_recipient_list_full_message;
                    var message = string.Format(messageTemplate, g.Settings.RecipientsLimitCount);
                    var title = TextResources.add_contact_recipient_list_full_title;

                    await ShowDialog(title, message, TextResources.button_close);
                }
            }
            else if (assets.Decodes.Count > 1)
            {
                Logger.Log(LogSeverity.Debug, $"Decoded {assets.Decodes.Count} items");

                // Only decodes from the sticky carrier are kept. With no sticky carrier the list
                // is empty, so the user is asked to choose.
                var decodes = assets.Decodes.FindAll(o => StickyCarrierID.HasValue && o.CarrierId == StickyCarrierID);
                
                if (decodes.Count == 1)
                {
                    var decode = decodes[0];
                    Play(SoundType.SuccessfulScan);
                    await ProcessDecode(decode, a, isGenerated);
                }
                else
                {
                    // After the short delay the partial-decode sound plays, then the popup lists
                    // every decode so a carrier can be chosen.
                    await Task.Delay(50);
                    Play(SoundType.PartialDecode, VibrateType.Short);
                    await ShowMultipleCarrierDecodeDialog(assets);
                }

            }
            else
            {
                // With no decodes, the blank new asset is loaded into the form with defaults and
                // editing on, and a toast tells the user nothing was decoded.
                Play(SoundType.SuccessfulScan);
                ShowToast(TextResources.decode_not_decoded);
                g.CurrentAsset = a;
                asset = a;
                SetDefaults();
                RefreshForm();
                IsEditing = false;
                BeginEditing();
            }
        }

        private async Task ShowMultipleCarrierDecodeDialog(Assets assets)
        {
            // The popup gets this view model and the full set of decodes. What is chosen there is
            // handled by ProcessSelectedMultipleCarrierDecode.
            await PushPopupPage(new DecodeList(this, assets));
        }

        public async Task ProcessSelectedMultipleCarrierDecode(Decode decode, int? carrierID, bool IsSticky = false)
        {
            if (IsSticky)
            {
                // Storing the carrier makes later scans with several decodes pick that carrier
                // without asking, through the filter in the multi-decode branch.
                StickyCarrierID = carrierID;
            }
            // The choice is applied to the asset already held, not to a newly created one, and is
            // never treated as generated.
            await ProcessDecode(decode, asset, false);
        }
    }
}

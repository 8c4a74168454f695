/*
 * Builds, refreshes and adjusts the data-entry form for the current asset. LoadForm runs on a
 * worker thread, walks CurrentControls, wraps each layout control in a form-item view, keeps the
 * special items (tracking number, signature, lockers and so on) in fields, and queues each view
 * onto the main thread. RefreshForm later rebinds those same items to the asset and carries sticky
 * values over from the last saved asset. Both end by calling ProcessFocusForNextControl, which
 * moves focus to the first empty control. The button and locker methods work on the items LoadForm
 * stored, so they find nothing to change until LoadForm has run.
 */
using CarouselView.FormsPlugin.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Plugin.Vibrate;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using Newtonsoft.Json;
using DLToolkit.Forms.Controls;
using System.Xml.Serialization;
using Plugin.Connectivity;

namespace FensaZo.Shared.UI
{
    public partial class WorkflowViewModel : ViewModelBase
    {
        /// <summary>
        /// Sets the Sign, Save and Take Picture buttons from the proof settings that match the
        /// asset kind, its status and whether the group form is showing.
        /// </summary>
        public void CheckProofOfDeliveryRequiredSetting()
        {
            // These flags stay null unless a branch below applies, and every branch assigns all
            // six, so if any of them has a value they all do; the .Value reads further down depend
            // on that.
            bool? noSignature = null;
            bool? signatureRequired = null;
            bool? noPicture = null;
            bool? pictureRequired = null;
            bool? noScanId = null;
            bool? scanIdRequired = null;
            var isCheckpoint = false;

            if (asset.IsPackage)
            {
                // A package with status 102 uses the delivery settings; here the picture and scan
                // id requirements come from boolean settings rather than from the string values.
                if (asset.StatusID == 102)
                {
                    noSignature = g.Settings.SignatureDeliveryValue == "save_only";
                    signatureRequired = g.Settings.SignatureDeliveryValue == "signature_required";
                    noPicture = g.Settings.PictureDeliveryValue == "save_only";
                    pictureRequired = g.Settings.IsProofPictureRequired;
                    noScanId = g.Settings.ScanIDDeliveryValue == "save_only";
                    scanIdRequired = g.Settings.IsScanIdRequired;
                }
                else if (asset.StatusID == 101 && (!g.CurrentLayout.HasGroupControls || CurrentFormState == FormState.GroupForm))
                {
                    // Checkpoint signature uses "no_signature" rather than "save_only", and
                    // picture and scan id are switched off here whatever the settings say.
                    noSignature = g.Settings.SignatureCheckpointValue == "no_signature";
                    signatureRequired = g.Settings.SignatureCheckpointValue == "signature_required";
                    noPicture = true;
                    pictureRequired = false;
                    noScanId = true;
                    scanIdRequired = false;
                    isCheckpoint = true;
                    Logger.Log(" IsCheckpoint ");
                }
            }
            else if (!g.CurrentLayout.HasGroupControls || CurrentFormState == FormState.GroupForm)
            {
                // A non-package asset reads its signature rule from the asset setting but its
                // picture and scan id rules from the delivery settings.
                noSignature = g.Settings.SignatureAssetValue == "save_only";
                signatureRequired = g.Settings.SignatureAssetValue == "signature_required";
                noPicture = g.Settings.PictureDeliveryValue == "save_only";
                pictureRequired = g.Settings.PictureDeliveryValue == "picture_required";
                noScanId = g.Settings.ScanIDDeliveryValue == "save_only";
                scanIdRequired = g.Settings.ScanIDDeliveryValue == "scanID_required";
            }

            // The buttons are shown only for a decoded asset whose kind and status matched one of
            // the branches above.
            if (asset.IsDecoded && (noSignature.HasValue || noPicture.HasValue || noScanId.HasValue || signatureRequired.HasValue || scanIdRequired.HasValue || pictureRequired.HasValue))
            {
                Logger.Log($"noSignature --- {noSignature}");
                // Rear loading never shows the Sign button here, even when a signature is allowed.
                if (!noSignature.Value && !IsRearLoading)
                {
                    ActionToolbar.ShowSign = true;
                    SignatureFormItem?.SetSignButtonVisible(true);
                }

                if (!isCheckpoint)
                {
                    if (!noPicture.Value)
                    {
                        ProofOfDeliveryImage?.SetTakePictureButtonVisible(true);
                    }
                    // Save stays hidden while any proof is still required, unless the form is
                    // being edited; for example, picture required with nothing else required hides
                    // Save outside edit mode.
                    ActionToolbar.ShowSave = !(signatureRequired.Value || pictureRequired.Value || scanIdRequired.Value) || IsInEditMode;

                    // With multiple proofs, outside edit mode only the assign button shows, and
                    // the sign, picture and Save buttons appear only in edit mode; this overrides
                    // the Save value just set.
                    if (g.Settings.IsMultipleProofDelivery && g.CurrentWorkFlowType != WorkFlowType.Receive && !IsRearLoading)
                    {
                        Logger.Log($"g.Settings.IsMultipleProofDelivery -- {g.Settings.IsMultipleProofDelivery} ");
                        ActionToolbar.ShowSign = true;
                        Logger.Log($"GetProofOfDeliveryButton ---{GetProofOfDeliveryButton == null}");
                        Logger.Log($"IsInEditMode ---{IsInEditMode}");
                        GetProofOfDeliveryButton?.SetAssignButtonVisible(!IsInEditMode);
                        SignatureFormItem?.SetSignButtonVisible(IsInEditMode);
                        ProofOfDeliveryImage?.SetTakePictureButtonVisible(IsInEditMode);
                        ActionToolbar.ShowSave = IsInEditMode;
                    }

                    // These two checks come last so they win: a scan-id-only requirement outside
                    // Receive, or any Pickup workflow, always shows Save.
                    if (g.Settings.IsScanIdRequired && !g.Settings.IsSignatureRequired && !g.Settings.IsProofPictureRequired && g.CurrentWorkFlowType != WorkFlowType.Receive)
                        ActionToolbar.ShowSave = true;
                    if (g.CurrentWorkFlowType == WorkFlowType.Pickup)
                        ActionToolbar.ShowSave = true;
                }
                else
                {
                    // At a checkpoint Save is hidden while any requirement holds, and Sign follows
                    // the signature setting; because the picture and scan id flags were forced
                    // false, only the signature can hide Save here.
                    ActionToolbar.ShowSave = !signatureRequired.Value && !pictureRequired.Value && !scanIdRequired.Value;
                    ActionToolbar.ShowSign = !noSignature.Value;
                    SignatureFormItem?.SetSignButtonVisible(!noSignature.Value);
                }
            }
            else
            {
                Logger.Log(" Not decoded ");
                ActionToolbar.ShowSign = false;
                SignatureFormItem?.SetSignButtonVisible(false);
                ProofOfDeliveryImage?.SetTakePictureButtonVisible(false);
                // && binds tighter than ||, so this reads InEdit || (IsManifest && group form);
                // Save is otherwise left as it was.
                if (InEdit || IsManifest && CurrentFormState == FormState.GroupForm)
                {
                    ActionToolbar.ShowSave = true;
                }
            }
        }

        /// <summary>
        /// Shows the group-page button only on the single form of a layout with group controls;
        /// nothing changes while editing or when there are no groups.
        /// </summary>
        public void CheckButtonVisibleSetting()
        {
            if (!InEdit && GroupCount > 0)
            {
                var isVisible = CurrentFormState == FormState.SingleForm && g.CurrentLayout.HasGroupControls;
                SetFormItemVisible(ButtonFormItem, isVisible);
            }
        }

        /// <summary>
        /// Runs LoadForm on a worker thread, which is why every change to the visible views inside
        /// it goes through BeginInvokeOnMainThread.
        /// </summary>
        private async Task LoadFormAsync()
        {
            await Task.Factory.StartNew(LoadForm);
        }

        /// <summary>
        /// Builds one view per layout control; a control whose type matches no branch, or a
        /// signature control when the user has no signature, gets no view and is skipped.
        /// </summary>
        private void LoadForm()
        {

            var startTime = DateTime.Now;
            Logger.Log("Start");
            Logger.Track(CurrentFormState == FormState.SingleForm ? "Form.Load" : "Form.Load.Group");


            // reset these fields
            g.CurrentSigner = new DropdownData();
            // FirstControlInForm is cleared so that the loop below records the first control of
            // this form rather than of the previous one.
            g.FirstControlInForm = null;


            TrackingNumberFormItem = null;
            CommentsFormItem = null;
            ScanIdFormItem = null;
            IsFormRendered = false;
            IsTrackingNumberManuallyEntered = false;
            // A temporary id is given before the images are processed and the items are created,
            // so a new asset with id 0 has an id during both steps.
            if (asset.AssetID == 0)
                AssetManager.AssignTempID(asset);
            // reset form
            Device.BeginInvokeOnMainThread(() =>
            {
                FormView.Children.Clear();
                ManifestFormView.Children.Clear();
            });


            ProcessExistingImages(asset);

            // build form from layout
            foreach (var control in CurrentControls)
            {
                View view = null;

                Logger.Log($"Type: {control.TypeName}, Destination: {control.FieldName}, Caption: [{control.Caption}], IsHidden {control.IsHidden}");

                // Only the first matching type test applies to each control; each branch stores
                // the new item on control.FormItem so later passes can reach the view.
                if (control is MobileDisplayText)
                {
                    var item = new FormItemDisplayTextView((MobileDisplayText)control,this);
                    control.FormItem = item;
                    view = item.GetView();
                }
                else if (control is MobileTextBox)
                {
                    var txt = (MobileTextBox)control;
                    // On the first load the standard tracking-number hint is shown; RefreshForm
                    // later replaces it with HintTextNext.
                    if (txt.HintTextNext != null) txt.HintText = TextResources.form_tracking_number_hint;
                    var item = new FormItemTextView((MobileTextBox)control, this);
                    control.FormItem = item;
                    view = item.GetView();

                    // some fields are special cased
                    if (control.FieldName == "tracking_number")
                    {
                        TrackingNumberFormItem = item;
                        // The tracking number item becomes CurrentFormItem, which RefreshForm uses
                        // to choose where scrolling and the focus search start.
                        CurrentFormItem = item;
                    }

                    if (control.FieldName == "reserved_locker")
                    {
                        ReserveLockerField = item;
                    }

                    if (control.FieldName == "scan_id")
                    {
                        // Scan id stays hidden until other code shows it; the locker fields below
                        // start disabled in the same way.
                        SetFormItemVisible(item, false);
                        ScanIdFormItem = item;
                    }

                    if (control.FieldName == "LockerFullName")
                    {
                        SetFormItemEnabled(item, false);
                        LockerBarcodeFormItem = item;
                    }
                    

                }
                else if (control is MobileEditorBox)
                {
                    var txt = (MobileEditorBox)control;
                    if (txt.HintTextNext != null) txt.HintText = TextResources.form_tracking_number_hint;
                    var item = new FormItemEditorView((MobileEditorBox)control, this);
                    control.FormItem = item;
                    view = item.GetView();
                    // Each editor box overwrites CommentsFormItem, so if a layout has several, the
                    // last one is kept.
                    CommentsFormItem = item;
                }

                else if (control is MobileDropDown)
                { 
                    var item = new FormItemDropdownView((MobileDropDown)control, this);
                    control.FormItem = item;
                    view = item.GetView();
                  
                    if(control.FieldName == "status_id")
                    {
                        StatusFormItem = item;
                    }
                    if (control.FieldName == "locker_size")
                    {
                        SetFormItemEnabled(item, false);
                        LockerSizeFormItem = item;
                    }
                    else if (control.FieldName == "locker_type")
                    {
                        SetFormItemEnabled(item, false);
                        LockerTypeFormItem = item;
                    }
                    else if (control.FieldName == "locker_bank")
                    {
                        SetFormItemEnabled(item, false);
                        LockerBankDropoDownFormItem = item;
                    }

                }
                else if (control is MobilePopupList)
                {
                    var popup = (MobilePopupList)control;
                    // The else-if chain gives each popup at most one helper command; a recipient
                    // without helper text gets none.
                    if (control.FieldName == "recipient_id" && control.HasHelperText)
                    {
                        control.HelperCommand = ShowScanInstructionsCommand;
                    }
                    else if (control.FieldName == "locker_bank" )
                    {
                        control.LockerHelperCommand = ShowLockerHelpCommand;
                    }
                    else if (control.FieldName == "assigned_locker")
                    {
                        control.LockerHelperCommand = ShowLockerHelpCommand;
                    }
                        var item = new FormItemPopupListView((MobilePopupList)control, this);
                    control.FormItem = item;
                    view = item.GetView();

                    // These checks use PopupName, while the commands above and the location check
                    // use FieldName.
                    if (popup.PopupName == "recipient")
                    {
                        RecipientFormItem = item;
                    }
                    if (popup.PopupName == "deliveredTo")
                    {
                        SetFormItemVisible(item, false);
                        DeliveredToFormItem = item;
                    }
                    if (popup.PopupName == "givenTo")
                    {
                        SetFormItemVisible(item, false);
                        GivenToFormItem = item;
                    }
                    if (popup.PopupName == "locker")
                    {
                        SetFormItemEnabled(item, false);
                        LockerBankFormItem = item;
                    }
                    if (popup.PopupName == "assignLocker")
                    {
                        SetFormItemEnabled(item, false);
                        AssignedLockerFormItem= item;
                    }
                    if (control.FieldName == "LocationID")
                    {
                        LocationFormItem = item;
                        // The location picker can be used only when LocationManager reports that
                        // locations exist.
                        item.SetIsEnabled(LocationManager.HasLocations);
                    }
                }
                else if (control is MobileCheckBox)
                {
                    var item = new FormItemCheckboxView((MobileCheckBox)control, this);
                    control.FormItem = item;
                    view = item.GetView();
                }
                else if (control is MobileSignature)
                {
                    if (g.CurrentUser.HasSignature)
                    {
                        var item = new FormItemSignatureView((MobileSignature)control, this);
                        control.FormItem = item;
                        view = item.GetView();
                        SignatureFormItem = item;
                    }
                }
                else if (control is MobileImage)
                {
                    var item = new FormItemImageView((MobileImage)control, this);
                    control.FormItem = item;
                    view = item.GetView();
                    ProofOfDeliveryImage = item;
                }
                else if (control is MobileButton)
                {
                    var button = (MobileButton)control;
                    FormItemButtonView item=null;
                    // A button flagged for multiple buttons opens the proof-of-delivery command
                    // and becomes the assign button that the proof settings toggle; any other
                    // button goes to the group page.
                    if (button.IsMultipleButtons)
                    {
                        item = new FormItemButtonView((MobileButton)control, this, GetDeliveryProofCommand);
                        GetProofOfDeliveryButton = item;
                    }
                    else
                    {
                        item = new FormItemButtonView((MobileButton)control, this, GotoGroupPageCommand);
                        ButtonFormItem = item;
                    }
                    control.FormItem = item;
                    view = item.GetView();
                }
                else if (control is MobileManifest)
                {
                    var item = new FormItemManifestView((MobileManifest)control, this);
                    control.FormItem = item;
                    view = item.GetView();
                    ManifestFormItem = item;
                }
                else if (control is MobileTabs)
                {                    
                    // Reads back the locker tab that LockerTypeChanged saves under the same
                    // setting name, passing the first layout's name as the second argument.
                    var tabs = SettingManager.GetUserSetting(GetSettingNameSelectedLockerTab(), Layouts[0].Name);
                    var item = new FormItemTabView((MobileTabs)control,this, tabs);
                    control.FormItem = item;
                    view = item.GetView();
                }

                // Only controls with a view count as the first or last control in the form.
                if (view != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        (IsManifest ? ManifestFormView : FormView).Children.Add(view);
                    });
                    if (g.FirstControlInForm == null)
                        g.FirstControlInForm = control;
                    g.LastControlInForm = control;
                }
            }

            IsFormRendered = true;
           // If no control got a view, FirstControlInForm is null and the focus search starts from
           // g.CurrentLayoutControl instead.
           ProcessFocusForNextControl(g.FirstControlInForm);
            Logger.Log("Finish");
            Logger.LogTimeTaken(startTime);
        }

        /// <summary>
        /// Walks forward from the given control, or from g.CurrentLayoutControl when none is given,
        /// until one accepts focus. It returns that control, or null when none does; for example,
        /// with a filled control A followed by an empty B, starting at A, B is focused, stored and
        /// returned.
        /// </summary>
        public LayoutControl ProcessFocusForNextControl(LayoutControl control=null)
        {
            var startTime = DateTime.Now;
            Logger.Log("Start");
            Logger.Log($"CurrentControl: {(g.CurrentLayoutControl == null ? "NULL" : g.CurrentLayoutControl.Caption)}");
            if (control==null)
            {
                control = g.CurrentLayoutControl;
            }                       

            var result = false;
            
            do
            {
                result = SetFocusInControl(control);
                if (!result)
                {
                    control = g.GetNextLayoutControl(control);
                    // A null next control ends the loop with result false.
                    if (control == null)
                    {
                        Logger.Log("No Next Control");
                    }
                    else
                    {
                        Logger.Log("Next Control: " + control.Caption + " of type " + control.TypeName);
                    }
                }

            } while (!result && control != null);

            // The current control changes only when focus was actually set, so a failed search
            // keeps the previous one.
            if (result)
            {
                g.CurrentLayoutControl = control;
            }

            Logger.Log("Finish");
            Logger.LogTimeTaken(startTime);
            return control;

           
        }

        /// <summary>
        /// Focuses the control only if it has a form item and its value is null or prints as an
        /// empty string; a value such as 0 prints as "0", so that control is skipped.
        /// </summary>
        private bool SetFocusInControl(LayoutControl control)
        {
            var success = false;
            if (control == null || control.FormItem == null || asset == null) return success;
            var f = (FormItemBase)control.FormItem;
            var fieldValue = f.GetValue();
            if (fieldValue == null || string.IsNullOrEmpty(fieldValue.ToString())) success = true;
            if (success) f.SetFocus();
            return success;
        }

        /// <summary>
        /// Rebinds every form item to the current asset without rebuilding the views, then resets
        /// the form flags and moves focus.
        /// </summary>
        public void RefreshForm()
        {
            if (asset.AssetID == 0)
            {
                AssetManager.AssignTempID(asset);
            }
            LayoutControl control = null;

            foreach (var layoutControl in CurrentControls)
            {
                if (layoutControl is MobileTextBox)
                {
                    var txt = layoutControl as MobileTextBox;
                    // After the first save the alternate hint replaces the one LoadForm set.
                    if (txt.HintTextNext != null) txt.HintText = txt.HintTextNext;
                }


                // A sticky field takes the last saved asset's value only when the current asset
                // has no value for it, so values already on the asset are kept.
                if (layoutControl.IsSticky && lastSavedAsset != null)
                {                
                    var x = asset.GetProperty(layoutControl.FieldName);
                    if(x == null)
                    {
                        var value = lastSavedAsset.GetProperty(layoutControl.FieldName);
                        if(value!=null)
                        {
                            asset.SetProperty(layoutControl.FieldName, value);
                        }
                    }
                   
                }

                if (layoutControl.FormItem != null)
                {
                    var f = (FormItemBase)layoutControl.FormItem;
                    // Manifest items are not rebound here.
                    if (!(layoutControl.FormItem is FormItemManifestView))
                    {
                        f.SetBinding();
                    }
                }

                // The case-insensitive match finds the layout control behind CurrentFormItem,
                // which becomes the start of the focus search at the end.
                if (CurrentFormItem != null && CurrentFormItem.Field.FieldName.Equals(layoutControl.FieldName, StringComparison.InvariantCultureIgnoreCase))
                    control = layoutControl;
            }
         
                ProcessExistingImages(asset);
                UpdateImageCount();


            // set locker bindings if there's a Recipient
            if (asset.RecipientID != null && asset.RecipientID != 0 && IsRearLoading)
            {
                LockerBankDropoDownFormItem?.SetBinding();
                AssignedLockerFormItem?.SetBinding();
                LockerBankScanned = true;
                // Locker controls are shown unless the asset already has a non-zero locker number
                // and status 105.
                if (asset.LockerNumber == null || asset.LockerNumber == 0 || asset.StatusID != 105)
                {
                    ShowLockerControls(IsRearLoading);
                }
                // The bank dropdown is bound again after ShowLockerControls has run.
                LockerBankDropoDownFormItem?.SetBinding();
            }

            //cleanup
            IsDirty = false;
            // The flags are cleared after rebinding, so the refreshed form starts as unmodified
            // and error-free.
            IsError = false;
            StatusChanged(false);
            EventChanged();
            // A failure to scroll to the current item is logged as an error and the refresh still
            // goes on to set focus.
            try
            {
                if (CurrentFormItem != null && !IsManifest)
                {
                    ScrollView.ScrollToAsync(CurrentFormItem.GetView(), ScrollToPosition.Start, true);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, $"{CurrentFormItem.Field.Caption} not in Scrollview. {e.Message} " );
            }
            ProcessFocusForNextControl(control);           
        }

        /// <summary>
        /// Saves the chosen tab so LoadForm restores it next time; tab 1 shows the locker controls
        /// and any other index hides them.
        /// </summary>
        public void LockerTypeChanged(int selectedTab)
        {
            SettingManager.SetUserSetting(GetSettingNameSelectedLockerTab(), selectedTab.ToString());
            ShowLockerControls(selectedTab == 1);
            Logger.Log($"Selected tab in Lockers: {selectedTab}");
        }

        public void HideKeyboard()
        {
            if (CurrentFormItem != null)
                CurrentFormItem.UnFocus();

        }

        /// <summary>
        /// Shows the event comments and status timestamp fields only when the asset has an event
        /// id, and hides them otherwise.
        /// </summary>
        public void EventChanged()
        {
            foreach (var control in CurrentControls)
            {
                // status_timestamp_text, event_comments
                var item = (FormItemBase)control.FormItem;
                var eventItem = asset.EventID.HasValue;

                if (control.FieldName == "event_comments")
                {
                    SetFormItemVisible(item, eventItem);
                }
                else if (control.FieldName == "status_timestamp_text")
                {
                    SetFormItemVisible(item, eventItem);
                }
            }

        }

        /// <summary>
        /// Does nothing without a locker bank; otherwise it runs the request from the main thread
        /// so the later UI updates happen there.
        /// </summary>
        public void GetAvailableLockers()
        {
            if (!asset.LockerBankID.HasValue)
                return;
            Device.BeginInvokeOnMainThread(async () =>
            {
                var rsp = await WorkFlowManager.GetAvailableLockers();
                if (rsp == null || rsp.IsError)
                {
                    // The server's message is shown when it has one; a null response or an empty
                    // message falls back to the no-lockers text.
                    ShowErrorMessage(!string.IsNullOrEmpty(rsp?.ErrorMessage) ? rsp.ErrorMessage : TextResources.err_locker_no_lockers_avail);
                }
                else
                {
                    // The count comes from g.Lockers after the call; with zero lockers the bank
                    // dropdown is enabled so another bank can be chosen.
                    var numOpen = g.Lockers.Count;
                    if (numOpen == 0)
                    {
                        //Enable button to request available lockers
                        SetFormItemEnabled(LockerBankDropoDownFormItem, true);

                    }
                    else
                    {
                        SetFormItemEnabled(LockerBankDropoDownFormItem, false);

                    }

                    LockerBankDropoDownFormItem.SetBinding();
                    AssignedLockerFormItem.SetBinding();
                    // The assigned-locker picker is usable only when at least one locker is open;
                    // for example, 3 open lockers disable the bank and enable the picker.
                    SetFormItemEnabled(AssignedLockerFormItem, numOpen > 0);
                    var message = string.Format(TextResources.label_locker_title_no_of_open,
                        g.CurrentLayout.Settings.RearLoading.Caption, numOpen);
                    // The count is always reported; with 0 open the no-lockers text is appended
                    // and the loading indicator is turned off, which this method does only in that
                    // case.
                    if (numOpen > 0)
                    {
                        ShowErrorMessage(message);
                    }
                    else
                    {
                        ShowErrorMessage(message + Environment.NewLine + TextResources.err_locker_no_lockers_avail);
                        Loading(false);
                    }
                    LockerBankDropoDownFormItem.SetBinding();
                }
            });
        }

    }
}

/*
 * Builds the form layouts the mobile app shows for package and asset workflows, and works out how
 * each form field binds to model properties and to its lookup data. LoadFields first sets up a
 * fixed set of static control templates from the current user's permissions and the settings held
 * in Data.Instance. Each Get...Layout method then builds a Layout from Util.CloneObject results of
 * those templates, changing captions, visibility, stickiness and required flags per workflow.
 * LoadLayouts stores the layouts the user may use in g.Layouts, and GetLayouts loads them on first
 * demand and filters them. The other public methods turn a field name into binding property names,
 * lookups and dropdown items, and map custom fields to and from their "custom_" names.
 */
using System;
using System.Collections.Generic;
using FensaZo.Shared.BL.Misc;
using FensaZo.Shared.BL.Models;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Holds no per-call state of its own beyond the control templates below, so every method reads
    /// or writes the shared Data.Instance.
    /// </summary>
    public static class LayoutManager
    {
        /// <summary>
        /// Every access reads Data.Instance at that moment, so the settings, user and data sources
        /// seen here are whatever the shared instance holds when a method runs.
        /// </summary>
        private static Data g { get => Data.Instance; }

        /// <summary>
        /// Package and asset field templates shared by every layout. They are created once and
        /// reconfigured on each LoadFields call, and layouts add CloneObject results of them rather
        /// than the templates themselves.
        /// </summary>
        private static readonly MobileTextBox _trackingNumber = new MobileTextBox();
        private static readonly MobilePopupList _carrier = new MobilePopupList();
        private static readonly MobileDropDown _status = new MobileDropDown();
        private static readonly MobilePopupList _recipient = new MobilePopupList();
        private static readonly MobilePopupList _sender = new MobilePopupList();
        private static readonly MobilePopupList _deliveredTo = new MobilePopupList();
        private static readonly MobilePopupList _givenTo = new MobilePopupList();
        private static readonly MobilePopupList _location = new MobilePopupList();
        private static readonly MobileCheckBox _isDamaged = new MobileCheckBox();
        private static readonly MobileTextBox _comments = new MobileTextBox();
        private static readonly MobileTabs _lockerTabs = new MobileTabs();
        private static readonly MobileTextBox _scanID = new MobileTextBox();
        private static readonly MobileEditorBox _commentsEditor = new MobileEditorBox();

        /// <summary>
        /// Locker templates. LoadFields fills them in only when g.IsLockerDefined and otherwise
        /// clears just their FieldName, leaving any earlier captions and flags in place.
        /// </summary>
        private static readonly MobilePopupList _lockerBank = new MobilePopupList();
        private static readonly MobileDropDown _lockerBankDropDown = new MobileDropDown();
        private static readonly MobileDropDown _lockerType = new MobileDropDown();
        private static readonly MobileDropDown _lockerSize = new MobileDropDown();
        private static readonly MobileTextBox _lockerBarcode = new MobileTextBox();
        private static readonly MobileTextBox _reservedLocker = new MobileTextBox();
        private static readonly MobilePopupList _assignedLocker = new MobilePopupList();
        /// <summary>
        /// Proof-of-delivery, display-only, asset-event and action-button templates. Delivery
        /// layouts set their required and hidden flags on the clones.
        /// </summary>
        private static readonly MobileSignature _signature = new MobileSignature();
        private static readonly MobileImage _deliveryImage = new MobileImage();
        private static readonly MobileDisplayText _timestamp = new MobileDisplayText();
        private static readonly MobileDisplayText _statusName = new MobileDisplayText();
        private static readonly MobileDropDown _event = new MobileDropDown();
        private static readonly MobileTextBox _assetComments = new MobileTextBox();
        private static readonly MobileButton _button = new MobileButton();

        /// <summary>
        /// Rebuilds the whole layout list from scratch and replaces g.Layouts. Call it again after
        /// the user, settings, custom fields or locker setup change.
        /// </summary>
        public static void LoadLayouts()
        {
            // Must run before any Get...Layout call, because each layout reads the templates'
            // captions, flags and FieldName, and some of these depend on current settings.
            LoadFields();
            var layouts = new List<Layout>();

            // Each permission adds its layouts in a fixed order. Receive and Edit come together,
            // as do single and group asset, and group and manifest delivery.
            if (g.CurrentUser.HasBasicReceive)
            {
                layouts.Add(GetPackageLayout(WorkFlowType.Receive));
                layouts.Add(GetPackageLayout(WorkFlowType.Edit));
            }

            if (g.CurrentUser.HasDelivery)
            {
                layouts.Add(GetPackageLayout(WorkFlowType.Deliver));
            }

            if (g.CurrentUser.HasAsset)
            {
                layouts.Add(GetAssetSingleLayout());
                layouts.Add(GetAssetGroupLayout());
            }

            if (g.Settings.PackageCheckpointEnabled)
            {
                layouts.Add(GetPackageCheckpointLayout());
            }

            if (g.CurrentUser.HasGroupDelivery)
            {
                layouts.Add(GetGroupDeliverLayout());
                layouts.Add(GetManifestDeliverLayout());
            }

            if (g.CurrentUser.HasQuickReceive)
            {
                layouts.Add(GetQuickReceiveLayout());
            }
            // The locker placement layout is added for every user whatever their permissions, so
            // the list is never empty after a load.
            layouts.Add(GetLockerPackageLayout());
            g.Layouts = layouts;
        }

        /// <summary>
        /// Returns every layout for one collection and workflow pair. The result may be empty, and
        /// the caller gets a new list from FindAll rather than g.Layouts itself.
        /// </summary>
        public static List<Layout> GetLayouts(CollectionType collectionType, WorkFlowType workflowType)
        {
            Logger.Log(LogSeverity.Verbose, "Start");

            // Loads lazily. Because LoadLayouts always adds the locker layout, a load happens at
            // most once until g.Layouts is cleared or replaced elsewhere.
            if (g.Layouts == null || g.Layouts.Count == 0)
            {
                LoadLayouts();
            }
            Logger.Log(LogSeverity.Verbose, $"{collectionType}.{workflowType}");
            // Matches on WorkFlowType, not Name. The locker layout is named "Deliver" yet is found
            // only under WorkFlowType.Locker.
            var layouts = g.Layouts.FindAll(o => o.CollectionType == collectionType 
                    && o.WorkFlowType == workflowType);
            return layouts;
        }

        /// <summary>
        /// Sets each template's caption, binding FieldName and behaviour flags. Values that only
        /// one branch sets stay on the static templates across later calls, except where a branch
        /// clears them.
        /// </summary>
        private static void LoadFields()
        {
            _trackingNumber.Caption = TextResources.form_tracking_number_lbl;
            _trackingNumber.IsRequired = true;
            _trackingNumber.IsBarcode = true;
            // Auto-generation needs both the global setting and the user permission. The locker
            // layout later forces it on, and the asset layouts force it off, on their own clones.
            _trackingNumber.IsAutoGenerate = g.Settings.GenerateTrackingNumber
                && g.CurrentUser.HasGenerateTrackingNumber;
            _trackingNumber.FieldName = "tracking_number";
            _trackingNumber.HintText = TextResources.form_tracking_number_hint;

            _carrier.Caption = TextResources.form_carrier_lbl;
            _carrier.PopupName = "carrier";
            _carrier.FieldName = "carrier_id";

            // Set here for every caller and again inside the locker branch below, which also adds
            // IsLockerField and turns IsEnabled off.
            _lockerBankDropDown.Caption = TextResources.form_locker_bank_required_lbl;
            _lockerBankDropDown.FieldName = "locker_bank";
            _lockerBankDropDown.IsRequired = true;
            _lockerBankDropDown.IsSticky = false;

            _status.Caption = TextResources.form_status_lbl;
            _status.FieldName = "status_id";
            _status.IsRequired = true;

            // The location field is used by either the location feature or the checkpoint feature.
            if (g.Settings.PackageLocationEnabled || g.Settings.PackageCheckpointEnabled)
            {
                _location.Caption = TextResources.form_package_location_lbl;
                _location.FieldName = "LocationID";
                _location.PopupName = "location";
            }
            else
            {
                // Only FieldName is cleared. Caption and PopupName from an earlier call stay on
                // the template.
                _location.FieldName = null;
            }

            _recipient.Caption = TextResources.form_recipient_lbl;
            _recipient.PopupName = "recipient";
            _recipient.FieldName = "recipient_id";
            _recipient.AllowAddNew = true;
            _recipient.ShowDisplayText2 = true;
            _recipient.ShowDisplayText3 = true;

            _sender.Caption = TextResources.form_sender_lbl;
            _sender.PopupName = "sender";
            _sender.FieldName = "sender_id";
            _sender.AllowAddNew = true;

            _deliveredTo.Caption = TextResources.form_deliver_to_lbl;            
            _deliveredTo.PopupName = "deliveredTo";
            // _deliveredTo and _givenTo share "assigned_id", so both bind to DeliveredToID and use
            // the recipient contact lookup. They differ only in caption, popup name and the third
            // display line.
            _deliveredTo.FieldName = "assigned_id";
            _deliveredTo.AllowAddNew = true;
            _deliveredTo.ShowDisplayText2 = true;
            _deliveredTo.ShowDisplayText3 = true;

            _givenTo.Caption = TextResources.form_given_to_lbl;
            _givenTo.PopupName = "givenTo";
            _givenTo.FieldName = "assigned_id";
            _givenTo.AllowAddNew = true;
            _givenTo.ShowDisplayText2 = true;

            _isDamaged.Caption = TextResources.form_arrived_damaged_lbl;
            _isDamaged.FieldName = "is_damaged";

            _comments.Caption = TextResources.form_comments_lbl;
            _comments.IsMultiLine = true;
            // Marked as a barcode field, so a scan can fill the comments. The asset layouts turn
            // this off on their description clone.
            _comments.IsBarcode = true;
            _comments.FieldName = "comments";

            _scanID.Caption = TextResources.form_scanid_lbl;
            _scanID.IsMultiLine = true;
            _scanID.IsBarcode = true;
            _scanID.FieldName = "scan_id";

            _commentsEditor.Caption = TextResources.form_comments_lbl;
            // Shares "comments" with _comments. It is an editor box used in package forms, while
            // _comments is a text box used by the asset and manifest layouts.
            _commentsEditor.FieldName = "comments";
            _commentsEditor.IsExpandable = false;
            _commentsEditor.HasRoundedCorner = true;
            _commentsEditor.IsBarcode = true;

            // The locker templates are configured only when a locker setup exists. The locker
            // placement layout clones them either way.
            if (g.IsLockerDefined)
            {
                _lockerBank.Caption = TextResources.form_locker_bank_lbl;
                _lockerBank.PopupName = "locker";
                _lockerBank.IsSticky = false;
                _lockerBank.IsLockerField = true;
                _lockerBank.FieldName = "locker_bank";
                _lockerBank.IsEnabled = false;
                _lockerBankDropDown.Caption = TextResources.form_locker_bank_required_lbl;
                _lockerBankDropDown.IsSticky = false;
                _lockerBankDropDown.IsLockerField = true;
                _lockerBankDropDown.FieldName = "locker_bank";
                _lockerBankDropDown.IsEnabled = false;
                _lockerType.Caption = TextResources.form_locker_type_label;
                _lockerType.FieldName = "locker_type";
                _lockerType.IsLockerField = true;
                _lockerType.IsEnabled = false;
                _lockerSize.Caption = TextResources.form_locker_size_lbl;
                _lockerSize.FieldName = "locker_size";
                _lockerSize.IsRequired = false;
                _lockerSize.IsLockerField = true;
                _lockerBarcode.Caption = TextResources.form_locker_barcode_label;
                // The barcode field binds "LockerFullName", the same model property that
                // "reserved_locker" maps to in GetBindingPropertyName.
                _lockerBarcode.FieldName = "LockerFullName";
                _lockerBarcode.HintText = TextResources.scan_locker_qr_code;
                _lockerBarcode.IsBarcode = true;
                _lockerBarcode.IsRequired = false;
                _lockerBarcode.IsEnabled = true;
                _reservedLocker.Caption = TextResources.form_reserved_locker_lbl;
                _reservedLocker.FieldName = "reserved_locker";
                _reservedLocker.IsLockerField = true;
                _reservedLocker.IsEnabled = false;
                _assignedLocker.Caption = TextResources.form_assigned_locker_lbl;
                _assignedLocker.PopupName = "assignLocker";
                _assignedLocker.FieldName = "assigned_locker";
                _assignedLocker.AllowAddNew = false;
                _assignedLocker.IsRequired = true;
                _assignedLocker.ShowDisplayText2 = true;
            }
            else
            {
                // _lockerBarcode is not listed here, so it keeps its FieldName and settings from
                // any earlier call.
                _lockerBank.FieldName = null;
                _lockerBankDropDown.FieldName = null;
                _lockerSize.FieldName = null;
                _lockerType.FieldName = null;
                _reservedLocker.FieldName = null;
                _assignedLocker.FieldName = null;
            }
            _signature.Caption = TextResources.form_signature_lbl;
            _signature.FieldName = "signature";
            _deliveryImage.Caption = TextResources.form_take_picture_lbl;
            _deliveryImage.FieldName = "delivery_image";

            _timestamp.Caption = TextResources.form_timestamp_lbl;
            _timestamp.FieldName = "status_timestamp_text";
            // The timestamp is a display field, hidden by default on the template and shown only
            // where a layout changes the flag.
            _timestamp.IsHidden = true;

            _statusName.Caption = TextResources.form_status_lbl;
            _statusName.FieldName = "StatusName";

            _event.Caption = TextResources.form_event_lbl;
            _event.FieldName = "event_id";

            _assetComments.Caption = TextResources.form_event_comments_lbl;
            _assetComments.IsMultiLine = true;
            _assetComments.HintText = TextResources.form_event_comments_hint;
            _assetComments.FieldName = "event_comments";
            _assetComments.IsHidden = true;

            // A single hidden button template. Group layouts clone it and set a caption, and
            // delivery-proof variants also set IsMultipleButtons.
            _button.FieldName = "button";
            _button.IsHidden = true;
            _button.IsMultipleButtons = false;
        }

        /// <summary>
        /// Maps a control's FieldName to the model property it binds to, by exact, case-sensitive
        /// string comparison. Several field names share one property: "LockerFullName" and
        /// "reserved_locker" both give LockerFullName.
        /// </summary>
        public static string GetBindingPropertyName(LayoutControl layoutField)
        {
            string propertyName = null;
            // A null FieldName fails every equality test below. It then yields null unless
            // IsCustomField is set, in which case it returns that null name.
            if (layoutField.FieldName == "tracking_number")
                propertyName = "TrackingNumber";
            else if (layoutField.FieldName == "carrier_id")
                propertyName = "CarrierID";
            else if (layoutField.FieldName == "status_id")
                propertyName = "StatusID";
            else if (layoutField.FieldName == "StatusName")
                propertyName = "StatusName";
            else if (layoutField.FieldName == "recipient_id")
                propertyName = "RecipientID";
            else if (layoutField.FieldName == "sender_id")
                propertyName = "SenderID";
            else if (layoutField.FieldName == "scan_id")
                propertyName = "ScanID";
            else if (layoutField.FieldName == "locker_bank")
                propertyName = "LockerIDS";
            else if (layoutField.FieldName == "locker_size")
                propertyName = "LockerSize";
            else if (layoutField.FieldName == "LockerFullName")
                propertyName = "LockerFullName";
            else if (layoutField.FieldName == "locker_type")
                propertyName = "LockerType";
            else if (layoutField.FieldName == "assigned_locker")
                propertyName = "AssignedLockerID";
            else if (layoutField.FieldName == "LocationID")
                propertyName = "LocationID";
            else if (layoutField.FieldName == "assigned_id")
                propertyName = "DeliveredToID";
            else if (layoutField.FieldName == "is_damaged")
                propertyName = "IsDamaged";
            else if (layoutField.FieldName == "comments")
                propertyName = "Comments";
            else if (layoutField.FieldName == "reserved_locker")
                propertyName = "LockerFullName";
            else if (layoutField.FieldName == "status_timestamp")
                propertyName = "Timestamp";
            else if (layoutField.FieldName == "status_timestamp_text")
                propertyName = "TimestampText";
            else if (layoutField.FieldName == "event_id")
                propertyName = "EventID";
            else if (layoutField.FieldName == "event_comments")
                propertyName = "EventComments";
            else if (layoutField.IsCustomField)
                propertyName = layoutField.FieldName;

            // Null means the field has no bound model property. Callers must handle that, for
            // example for "signature", "delivery_image" or "button".
            return propertyName;
        }

        /// <summary>
        /// Gives the property that holds the text shown for a field's selected value, where
        /// GetBindingPropertyName gives the stored value, usually an ID. Plain text fields such as
        /// tracking number get null.
        /// </summary>
        public static string GetBindingDisplayPropertyName(LayoutControl layoutField)
        {
            string propertyName = null;
            if (layoutField.FieldName == "carrier_id")
                propertyName = "CarrierName";
            else if (layoutField.FieldName == "status_id")
                propertyName = "StatusName";
            else if (layoutField.FieldName == "recipient_id")
                propertyName = "RecipientName";
            else if (layoutField.FieldName == "sender_id")
                propertyName = "SenderName";
            else if (layoutField.FieldName == "assigned_id")
                propertyName = "DeliveredToName";
            else if (layoutField.FieldName == "event_id")
                propertyName = "EventName";
            else if (layoutField.FieldName == "LocationID")
                propertyName = "LocationName";
            else if (layoutField.FieldName == "locker_bank")
                propertyName = "LockerName";
            else if (layoutField.FieldName == "locker_size")
                propertyName = "locker_size";
            else if (layoutField.FieldName == "locker_type")
                propertyName = "locker_type";
            else if (layoutField.FieldName == "assigned_locker")
                propertyName = "RearLockerNumber";
            else if (layoutField.FieldName == "reserved_locker")
                propertyName = "reserved_locker";
            else if (layoutField.FieldName == "LockerFullName")
                propertyName = "LockerFullName";
            else if(layoutField.FieldName.StartsWith("custom_", StringComparison.Ordinal))
                propertyName = layoutField.FieldName;

            return propertyName;
        }

        /// <summary>
        /// Builds the single-package form for Receive, Edit or Deliver. Controls are added in
        /// display order, and the workflow decides titles, label printing and which proof controls
        /// follow.
        /// </summary>
        private static Layout GetPackageLayout(WorkFlowType workflowType)
        {
            Logger.Log(LogSeverity.Verbose, "Start");

            var layout = new Layout();

            if (workflowType == WorkFlowType.Receive)
            {
                layout.Name = "Receive";
                layout.TabTitle = TextResources.layout_name_receive_single;
                layout.FormTitle = TextResources.workflow_receive_page_title;
                // Only Receive and Edit set PrintLabel from their own setting through
                // GetPrintLabel. Deliver leaves it at whatever Layout sets by default.
                layout.PrintLabel = GetPrintLabel(g.Settings.MobilePrintLabelReceiveValue);
            }
            else if (workflowType == WorkFlowType.Edit)
            {
                layout.Name = "Edit";
                layout.TabTitle = TextResources.layout_name_edit;
                layout.FormTitle = TextResources.workflow_edit_page_title;
                layout.PrintLabel = GetPrintLabel(g.Settings.MobilePrintLabelEditValue);
            }
            else if (workflowType == WorkFlowType.Deliver)
            {
                layout.Name = "Deliver";
                layout.TabTitle = TextResources.layout_name_deliver_single;
                layout.FormTitle = TextResources.workflow_deliver_page_title;
            }

            layout.CollectionType = CollectionType.Package;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = workflowType;

            var controls = new List<LayoutControl>();

            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;

            controls.Add(trackingID);
            controls.Add(Util.CloneObject(_carrier) as MobilePopupList);
            controls.Add(Util.CloneObject(_status) as MobileDropDown);
            controls.Add(Util.CloneObject(_recipient) as MobilePopupList);

            // Location is added only when the template is defined and sits after the recipient. It
            // is sticky only while receiving, so its value carries over from one received package
            // to the next.
            if (_location.IsDefined)
            {
                var location = Util.CloneObject(_location) as MobilePopupList;
                if (workflowType == WorkFlowType.Receive)
                    location.IsSticky = true;
                controls.Add(location);
            }
            controls.Add(Util.CloneObject(_sender) as MobilePopupList);

            if (g.Settings.ShowScanID)
            {
                controls.Add(Util.CloneObject(_scanID) as MobileTextBox);
            }
            controls.Add(Util.CloneObject(_deliveredTo) as MobilePopupList);
            controls.Add(Util.CloneObject(_givenTo) as MobilePopupList);
            controls.Add(Util.CloneObject(_isDamaged) as MobileCheckBox);
            controls.Add(Util.CloneObject(_commentsEditor) as MobileEditorBox);

            // Custom fields come after the fixed package fields and before the locker fields.
            if (g.CurrentUser.HasCustomFields)
            {
                AddCustomFields(controls, CollectionType.Package);
            }

            // Locker bank, type, size and reserved locker are appended only when lockers exist.
            if (g.IsLockerDefined)
            {
                controls.Add(Util.CloneObject(_lockerBank) as MobilePopupList);
                controls.Add(Util.CloneObject(_lockerType) as MobileDropDown);
                controls.Add(Util.CloneObject(_lockerSize) as MobileDropDown);
                controls.Add(Util.CloneObject(_reservedLocker) as MobileTextBox);
            }

            if (workflowType == WorkFlowType.Deliver)
            {
                Logger.Log("GetPackageLayout", LogSeverity.Debug, $"IsMultipleProofDelivery -- {g.Settings.IsMultipleProofDelivery}");
                // With multiple-proof delivery, picture and signature start hidden and a proof
                // button with IsMultipleButtons is added. The required flags still come from
                // settings.
                if (g.Settings.IsMultipleProofDelivery)
                {
                    var imageController = Util.CloneObject(_deliveryImage) as MobileImage;
                    imageController.IsRequired = g.Settings.IsProofPictureRequired;
                    imageController.IsHidden = true;
                    // The list gets a CloneObject result of the configured imageController, not
                    // imageController itself.
                    controls.Add(Util.CloneObject(imageController) as MobileImage);
                    var signatureController = Util.CloneObject(_signature) as MobileSignature;
                    signatureController.IsRequired = g.Settings.IsSignatureRequired;
                    signatureController.IsHidden = true;
                    controls.Add(Util.CloneObject(signatureController) as MobileSignature);

                    var groupDelivery = Util.CloneObject(_button) as MobileButton;
                    groupDelivery.Caption = TextResources.form_get_delivery_proof_lbl;
                    groupDelivery.IsMultipleButtons = true;
                    signatureController.IsHidden = false;
                    controls.Add(groupDelivery);
                }
                else
                {
                    Logger.Log("GetPackageLayout", LogSeverity.Debug, $"ShowPicture {g.Settings.ShowPicture}");
                    // Without multiple proof, the picture appears only if ShowPicture is set, and
                    // when present it is visible.
                    if (g.Settings.ShowPicture)
                    {
                        var imageController = Util.CloneObject(_deliveryImage) as MobileImage;
                        imageController.IsRequired = g.Settings.IsProofPictureRequired;
                        imageController.IsHidden = false;

                        controls.Add(Util.CloneObject(imageController) as MobileImage);
                    }
                    Logger.Log("GetPackageLayout", LogSeverity.Debug, $"Signature {g.Settings.ShowSignature || (g.Settings.PackageCheckpointEnabled && g.Settings.ShowSignatureCheckPiont )}");
                    // The signature shows if signatures are on in general, or if the checkpoint
                    // feature and its signature setting are both on. Example: ShowSignature false,
                    // PackageCheckpointEnabled true, ShowSignatureCheckPiont true adds it.
                    if (g.Settings.ShowSignature || (g.Settings.PackageCheckpointEnabled && g.Settings.ShowSignatureCheckPiont))
                    {
                        var signatureController = Util.CloneObject(_signature) as MobileSignature;
                        signatureController.IsRequired = g.Settings.IsSignatureRequired;
                        signatureController.IsHidden = false;
                        Logger.Log("GetPackageLayout", LogSeverity.Debug, $"{signatureController.IsHidden}");
                        controls.Add(Util.CloneObject(signatureController) as MobileSignature);
                    }


                }
            }
            else if (workflowType == WorkFlowType.Edit)
            {
                Logger.Log("GetPackageLayout", LogSeverity.Debug, $" Edit workflow -- {workflowType == WorkFlowType.Edit}");
                if (g.Settings.ShowPicture)
                {
                    var imageController = Util.CloneObject(_deliveryImage) as MobileImage;
                    imageController.IsRequired = g.Settings.IsProofPictureRequired;
                    imageController.IsHidden = false;
                    controls.Add(Util.CloneObject(imageController) as MobileImage);
                }
                if (g.Settings.ShowSignature)
                {
                    var signatureController = Util.CloneObject(_signature) as MobileSignature;
                    signatureController.IsRequired = g.Settings.IsSignatureRequired;
                    signatureController.IsHidden = false;
                    controls.Add(Util.CloneObject(signatureController) as MobileSignature);
                }
            }
            else if (g.CurrentUser.HasSignature)
            {
                Logger.Log("GetPackageLayout", LogSeverity.Debug, $"_signature.IsHidden -- {_signature.IsHidden}");
                controls.Add(Util.CloneObject(_signature) as MobileSignature);
            }

            layout.MobileControls = controls;

            Logger.Log(LogSeverity.Verbose, $"{layout.FormTitle} {layout.MobileControls.Count}");
            Logger.Log(LogSeverity.Verbose, "End");
            return layout;
        }

        /// <summary>
        /// Builds the locker placement form. It is registered under WorkFlowType.Locker although
        /// its Name is "Deliver", and it holds only tracking number, recipient and the locker
        /// fields.
        /// </summary>
        private static Layout GetLockerPackageLayout()
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            var layout = new Layout();
            layout.Name = "Deliver";
            layout.TabTitle = TextResources.layout_name_place_locker_single;
            layout.FormTitle = TextResources.workflow_locker_page_title;
            layout.CollectionType = CollectionType.Package;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = WorkFlowType.Locker;

            var controls = new List<LayoutControl>();

            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;
            // Tracking numbers are always generated here, whatever the setting and permission that
            // LoadFields checks.
            trackingID.IsAutoGenerate = true;
            controls.Add(trackingID);
            var receipient = Util.CloneObject(_recipient) as MobilePopupList;
            receipient.IsSticky = false;
            receipient.IsRequired = true;
            // The recipient must be chosen again for each placement: it is required and not
            // sticky.
            controls.Add(Util.CloneObject(receipient) as MobilePopupList);
            controls.Add(Util.CloneObject(_lockerBarcode) as MobileTextBox);
            controls.Add(Util.CloneObject(_lockerBankDropDown) as MobileDropDown);
            // Sets the caption on the shared template itself, not on a clone, before it is cloned
            // into the list.
            _assignedLocker.Caption = FensaZo.Shared.Localization.Resx.TextResources.form_assigned_locker_lbl;
            controls.Add(Util.CloneObject(_assignedLocker) as MobilePopupList);
            layout.MobileControls = controls;

            Logger.Log(LogSeverity.Verbose, "End");
            return layout;
        }

        /// <summary>
        /// Turns a label-printing setting string into a PrintLabel value. It gives Off unless the
        /// user has label printing. The match is exact and case-sensitive, so "auto" gives
        /// Automatic, "manual" gives Manual, and anything else, such as "Auto", empty or null,
        /// gives Off.
        /// </summary>
        private static PrintLabel GetPrintLabel(string settingValue)
        {
            var printLabel = PrintLabel.Off;

            if (g.CurrentUser.HasLabelPrinting)
            {
                printLabel = settingValue == "auto" ?
                        PrintLabel.Automatic : (settingValue == "manual" ?
                        PrintLabel.Manual : PrintLabel.Off);
            }

            return printLabel;
        }

        /// <summary>
        /// Adds one control per active custom field that belongs to the collection. Text fields
        /// become text boxes and dropdowns become popup lists. isHidden lets group layouts include
        /// the fields without showing them.
        /// </summary>
        private static void AddCustomFields(List<LayoutControl> controls, CollectionType collectionType, bool isHidden = false)
        {
            // index counts only the controls actually added, starting at 1, so AutomationIds stay
            // consecutive even when fields are skipped. Example: field 7 as text, field 9 deleted,
            // field 12 as dropdown give FieldNames custom_7 and custom_12 and AutomationIds
            // custom_1 and custom_2.
            var index = 1;
            // HasFlag treats CollectionType as bit flags, so a field marked for several
            // collections matches each of them.
            var customFields = g.CustomFields.FindAll(o => o.CollectionType.HasFlag(collectionType));
            foreach (var customField in customFields)
            {
                // Deleted fields are skipped before index is incremented. Types other than
                // TextField and DropDown match no case and are skipped the same way.
                if (customField.IsDeleted) continue;

                switch (customField.Type)
                {
                    case CustomFieldType.TextField:
                        var textBox = new MobileTextBox();
                        textBox.Caption = customField.Name;
                        textBox.FieldName = GetCustomFieldName(customField.FieldId);
                        textBox.DefaultValue = customField.DefaultValue;
                        textBox.AutomationId = GetCustomFieldName(index);
                        textBox.IsHidden = isHidden;
                        controls.Add(textBox);
                        index++;
                        break;
                    case CustomFieldType.DropDown:
                        var popupList = new MobilePopupList();
                        popupList.Caption = customField.Name;
                        popupList.FieldName = GetCustomFieldName(customField.FieldId);
                        // The dropdown keeps its FieldId as DataSourceID. GetLookupData uses that
                        // id to find the options that CreateDataSource stores next.
                        popupList.DataSourceID = customField.FieldId;
                        popupList.DefaultValueFromField = customField.DefaultValue;
                        popupList.AutomationId = GetCustomFieldName(index);
                        popupList.IsHidden = isHidden;
                        CreateDataSource(customField);
                        controls.Add(popupList);
                        index++;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a custom field's binding name by adding the id to "custom_": 7 gives "custom_7",
        /// and 0 would give "custom_0".
        /// </summary>
        public static string GetCustomFieldName(int customFieldId)
        {
            var name = string.Format("{0}{1}", "custom_", customFieldId);
            return name;
        }

        /// <summary>
        /// Reverses GetCustomFieldName by parsing the text after the first underscore: "custom_12"
        /// splits into "custom" and "12", giving 12. A name with no underscore makes the index
        /// throw IndexOutOfRangeException, and a non-numeric part makes Int32.Parse throw
        /// FormatException.
        /// </summary>
        public static int GetCustomFieldIdFromName(string name)
        {
            var fieldId = 0;

            fieldId = Int32.Parse(name.Split('_')[1]);

            return fieldId;
        }

        /// <summary>
        /// Turns a dropdown custom field's option strings into DropdownData with 1-based values in
        /// listed order. Options "A", "B" and "C" become values 1, 2 and 3. It then stores them in
        /// g.DataSources under the field id.
        /// </summary>
        private static void CreateDataSource(CustomField customfield)
        {
            var dataSource = new List<DropdownData>();
            var index = 1;
            foreach (var option in customfield.Options)
            {
                DropdownData dropdownData = new DropdownData();
                dropdownData.DisplayText1 = option;
                dropdownData.Value = index;
                index++;
                dataSource.Add(dropdownData);
            }

            // Removes any earlier entry first so that Add does not throw on a duplicate key when
            // layouts are rebuilt. The newest options replace the old ones.
            if (g.DataSources.ContainsKey(customfield.FieldId))
            {
                g.DataSources.Remove(customfield.FieldId);
            }
            g.DataSources.Add(customfield.FieldId, dataSource);
        }

        /// <summary>
        /// Returns the lookup that supplies choices for a field. A nonzero dataSourceID takes
        /// precedence over the field name and returns null if that id has no stored data source. An
        /// unknown field name logs an exception-level message and returns null.
        /// </summary>
        public static ILookupData GetLookupData(string fieldName, int dataSourceID = 0)
        {
            ILookupData lookup = null;

            if (dataSourceID != 0)
            {
                if (g.DataSources.ContainsKey(dataSourceID))
                {
                    lookup = new DropdownDataLookup(g.DataSources[dataSourceID]);
                }
            }
            else if (fieldName.Equals("carrier_id"))
            {
                lookup = new DropdownDataLookup(g.CarriersWithDeleted);
            }
            else if (fieldName.Equals("locker_size"))
            {
                // Locker size, assigned locker and locker type get an empty DropdownDataLookup.
                lookup = new DropdownDataLookup();
            }
            else if (fieldName.Equals("assigned_locker"))
            {
                lookup = new DropdownDataLookup();
            }
            else if (fieldName.Equals("locker_type"))
            {
                lookup = new DropdownDataLookup();
            }
            else if (fieldName.Equals("status_id"))
            {
                // Statuses depend on the current layout's collection and the current workflow, so
                // g.CurrentLayout must be set before a status lookup is requested.
                var statuses = g.GetStatuses(g.CurrentLayout.CollectionType, g.CurrentWorkFlowType);
                // Removes entries from the statuses list, in place, for features switched off in
                // settings before the lookup is built.
                RemoveDisabledFeatureStatuses(statuses);
                lookup = new DropdownDataLookup(statuses, g.Statuses);                
            }
            else if (fieldName.Equals("event_id"))
            {
                lookup = new DropdownDataLookup(g.Events);
            }
            else if (fieldName.Equals("recipient_id") || fieldName.Equals("assigned_id"))
            {
                // Recipient and assigned fields share the recipient contact lookup, matching the
                // shared "assigned_id" used by the given-to and delivered-to templates.
                lookup = new ContactLookup(ContactType.RECIPIENT);
            }
            else if (fieldName.Equals("sender_id"))
            {
                lookup = new ContactLookup(ContactType.SENDER);
            }

            else if (fieldName.Equals("locker_bank"))
            {
                lookup = new LockerBankLookup();
            }
            else
            {
                var message = "DataSource not defined for " + fieldName;
                Logger.Log(LogSeverity.Exception, message);
            }

            return lookup;
        }

        /// <summary>
        /// Removes checkpoint statuses when the checkpoint feature is off and locker statuses when
        /// lockers are off. The two checks are independent, so both sets can be removed.
        /// </summary>
        private static void RemoveDisabledFeatureStatuses(List<DropdownData> sourceList)
        {
            if (!g.Settings.PackageCheckpointEnabled)
            {
                var removeList = g.GetStatuses(AssetStatusRule.PackageCheckpointFeature);
                RemoveStatuses(sourceList, removeList);
            }
            if (!g.Settings.LockerEnabled)
            {
                var removeList = g.GetStatuses(AssetStatusRule.PackageLockerFeature);
                RemoveStatuses(sourceList, removeList);
            }
        }

        /// <summary>
        /// Removes by Value, so every source entry whose Value equals any removed item's Value
        /// goes, including duplicates. Items in removeItems with no match have no effect.
        /// </summary>
        private static void RemoveStatuses(List<DropdownData> sourceList, List<DropdownData> removeItems)
        {
            foreach (var item in removeItems)
            {
                sourceList.RemoveAll(o => o.Value == item.Value);
            }
        }

        /// <summary>
        /// Finds the dropdown item for a stored id. If location or locker bank find nothing, the
        /// result is an empty new DropdownData. Other fields ask the matching GetLookupData lookup,
        /// passing dataSourceID so custom dropdowns use their stored options.
        /// </summary>
        public static DropdownData GetDropdownDataFromDataSource(int? id, string fieldName, int dataSourceID = 0)
        {
            var data = new DropdownData();
            if (fieldName == "LocationID")
            {
                var item = LocationManager.GetLocation(id);
                if (item != null)
                    data = item.ToDropdownData(true);
            }
            else if (fieldName == "locker_bank")
            {
                var item = g.LockerBanks.Find(o => o.LockerBankID == id);
                if (item != null)
                    data = item.ToDropdownData();
            }
            else if (fieldName == "reserved_locker")
            {
                // Reserved locker returns a fixed item with value -1 and empty text whatever id is
                // passed.
                return new DropdownData(-1, string.Empty);
            }
            else
            {
                var lookup = GetLookupData(fieldName, dataSourceID);
                data = lookup.Find(id);
            }
            return data;
        }

        /// <summary>
        /// Builds the single-asset form under Asset and Edit. It reuses package templates with
        /// asset captions: the tracking number becomes the asset ID and the comments box becomes a
        /// plain description.
        /// </summary>
        private static Layout GetAssetSingleLayout()
        {
            var layout = new Layout();
            layout.Name = "AssetCheckpoint";
            layout.TabTitle = TextResources.layout_name_asset_single;
            layout.FormTitle = TextResources.workflow_asset_page_title;
            layout.CollectionType = CollectionType.Asset;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = WorkFlowType.Edit;
            var controls = new List<LayoutControl>();

            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;
            trackingID.Caption = TextResources.form_asset_id_lbl;
            trackingID.IsAutoGenerate = false;
            controls.Add(trackingID);
            var description = Util.CloneObject(_comments) as MobileTextBox;
            description.Caption = TextResources.form_description_lbl;
            // Barcode input is turned off for the description, unlike the comments template it
            // comes from.
            description.IsBarcode = false;
            controls.Add(description);
            controls.Add(Util.CloneObject(_status) as MobileDropDown);
            if (_location.IsDefined)
            {
                var location = Util.CloneObject(_location) as MobilePopupList;
                location.Caption = TextResources.form_asset_location_lbl;
                controls.Add(location);
            }
            // Assigned-to is a given-to clone, so it binds through "assigned_id" to DeliveredToID.
            var assignedTo = Util.CloneObject(_givenTo) as MobilePopupList;
            assignedTo.Caption = TextResources.form_assigned_to_lbl;
            controls.Add(assignedTo);
            controls.Add(Util.CloneObject(_event) as MobileDropDown);
            controls.Add(Util.CloneObject(_assetComments) as MobileTextBox);
            controls.Add(Util.CloneObject(_timestamp) as MobileDisplayText);
            if (g.CurrentUser.HasCustomFields)
            {
                AddCustomFields(controls, CollectionType.Asset);
            }
            // The signature is added only with the HasSignature permission, after the custom
            // fields.
            if (g.CurrentUser.HasSignature)
            {
                controls.Add(Util.CloneObject(_signature) as MobileSignature);
            }
            layout.MobileControls = controls;
            return layout;
        }

        /// <summary>
        /// Builds the group asset form, where the user scans asset IDs one after another. Fields
        /// other than the asset ID are hidden in MobileControls, and the values to apply are
        /// entered through MobileGroupControls, which the button opens.
        /// </summary>
        private static Layout GetAssetGroupLayout()
        {
            var layout = new Layout();
            layout.Name = "AssetGroup";
            layout.TabTitle = TextResources.layout_name_asset_group;
            layout.FormTitle = TextResources.workflow_asset_page_title;
            layout.CollectionType = CollectionType.Asset;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = WorkFlowType.Edit;
            // IsAutoSave is set on this and the other group-style layouts.
            layout.IsAutoSave = true;
            var controls = new List<LayoutControl>();
            var groupControls = new List<LayoutControl>();

            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;
            trackingID.Caption = TextResources.form_asset_id_lbl;
            trackingID.IsAutoGenerate = false;
            trackingID.HintTextNext = TextResources.form_tracking_number_hint_next_asset;
            controls.Add(trackingID);
            var description = Util.CloneObject(_comments) as MobileTextBox;
            description.Caption = TextResources.form_description_lbl;
            description.IsHidden = true;
            description.IsBarcode = false;
            controls.Add(description);
            var status = Util.CloneObject(_status) as MobileDropDown;
            status.IsHidden = true;
            controls.Add(status);

            if (_location.IsDefined)
            {
                var location = Util.CloneObject(_location) as MobilePopupList;
                location.Caption = TextResources.form_asset_location_lbl;
                location.IsHidden = true;
                controls.Add(location);
            }
            if (g.CurrentUser.HasCustomFields)
            {
                // Custom fields are included hidden, so they are in the form without being shown.
                AddCustomFields(controls, CollectionType.Asset, true);
            }
            
            controls.Add(Util.CloneObject(_timestamp) as MobileDisplayText);
            var groupAssignment = Util.CloneObject(_button) as MobileButton;
            groupAssignment.Caption = TextResources.action_bar_group_assign_to;
            controls.Add(groupAssignment);
            layout.MobileControls = controls;

            // The group status is not required, unlike the single-asset form, so a group
            // assignment can leave status unchanged.
            var statusGroup = Util.CloneObject(_status) as MobileDropDown;
            statusGroup.IsRequired = false;
            groupControls.Add(statusGroup);
            var assignedTo = Util.CloneObject(_givenTo) as MobilePopupList;
            assignedTo.Caption = TextResources.form_assigned_to_lbl;
            groupControls.Add(assignedTo);
            if (_location.IsDefined)
            {
                var location = Util.CloneObject(_location) as MobilePopupList;
                location.Caption = TextResources.form_asset_location_lbl;
                groupControls.Add(location);
            }
            if (g.CurrentUser.HasSignature)
            {
                groupControls.Add(Util.CloneObject(_signature) as MobileSignature);
            }

            layout.MobileGroupControls = groupControls;

            return layout;
        }

        /// <summary>
        /// Builds the group package delivery form. Scanned packages collect through a visible
        /// tracking number while the other package fields stay hidden, and the delivery details,
        /// including proof, live in MobileGroupControls.
        /// </summary>
        private static Layout GetGroupDeliverLayout()
        {
            var layout = new Layout();
            layout.Name = "DeliverGroup";
            layout.TabTitle = TextResources.layout_name_deliver_group;
            layout.FormTitle = TextResources.workflow_deliver_page_title;
            layout.CollectionType = CollectionType.Package;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = WorkFlowType.Deliver;
            layout.IsAutoSave = true;
            var controls = new List<LayoutControl>();
            var groupControls = new List<LayoutControl>();
            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;
            trackingID.HintTextNext = TextResources.form_tracking_number_hint_next_package;
            controls.Add(trackingID);
            var carrier = Util.CloneObject(_carrier) as MobilePopupList;
            carrier.IsHidden = true;
            controls.Add(carrier);
            var recipient = Util.CloneObject(_recipient) as MobilePopupList;
            recipient.IsHidden = true;
            controls.Add(recipient);
            var sender = Util.CloneObject(_sender) as MobilePopupList;
            sender.IsHidden = true;
            controls.Add(sender);
            var damaged = Util.CloneObject(_isDamaged) as MobileCheckBox;
            damaged.IsHidden = true;
            controls.Add(damaged);
            if (g.CurrentUser.HasCustomFields)
            {
                AddCustomFields(controls, CollectionType.Package, true);
            }
            // The button added to MobileControls carries the group-deliver caption. A proof button
            // may be added separately to the group controls below.
            var groupDelivery = Util.CloneObject(_button) as MobileButton;
            groupDelivery.Caption = TextResources.action_bar_group_deliver_to;
            controls.Add(groupDelivery);

            layout.MobileControls = controls;

            var status = Util.CloneObject(_status) as MobileDropDown;
            status.IsRequired = false;
            groupControls.Add(status);
            var comment = Util.CloneObject(_commentsEditor) as MobileEditorBox;
            // Set to visible explicitly.
            comment.IsHidden = false;
            groupControls.Add(comment);
            if (g.Settings.ShowScanID)
            {
                var scanField = Util.CloneObject(_scanID) as MobileTextBox;
                // In group delivery the scan ID's required flag follows IsScanIdRequired. The
                // single Deliver form uses the template as it is.
                scanField.IsRequired = g.Settings.IsScanIdRequired;
                groupControls.Add(Util.CloneObject(scanField) as MobileTextBox);
            }
            groupControls.Add(Util.CloneObject(_deliveredTo) as MobilePopupList);
           
            if (_location.IsDefined)
            {
                var location = Util.CloneObject(_location) as MobilePopupList;
                groupControls.Add(location);
            }
            // Same proof choice as the single Deliver form: multiple proof adds hidden picture and
            // signature plus a visible proof button.
            if (g.Settings.IsMultipleProofDelivery)
            {
                var imageController = Util.CloneObject(_deliveryImage) as MobileImage;
                imageController.IsRequired = g.Settings.IsProofPictureRequired;
                imageController.IsHidden = true;
                groupControls.Add(Util.CloneObject(imageController) as MobileImage);
                var signatureController = Util.CloneObject(_signature) as MobileSignature;
                signatureController.IsRequired = g.Settings.IsSignatureRequired;
                signatureController.IsHidden = true;
                groupControls.Add(Util.CloneObject(signatureController) as MobileSignature);

                // Reuses the groupDelivery variable for a new clone. The caption button is already
                // in MobileControls, and this proof button goes into groupControls.
                groupDelivery = Util.CloneObject(_button) as MobileButton;
                groupDelivery.Caption = TextResources.form_get_delivery_proof_lbl;
                groupDelivery.IsMultipleButtons = true;
                groupDelivery.IsHidden = false;
                groupControls.Add(groupDelivery);
            }
            else
            {
                // Without multiple proof, picture and signature follow ShowPicture and
                // ShowSignature only. Their visibility is left as the template has it, and the
                // checkpoint signature setting is not checked here.
                if (g.Settings.ShowPicture)
                {
                    var imageController = Util.CloneObject(_deliveryImage) as MobileImage;
                    imageController.IsRequired = g.Settings.IsProofPictureRequired;
                    groupControls.Add(Util.CloneObject(imageController) as MobileImage);
                }
                if (g.Settings.ShowSignature)
                {
                    var signatureController = Util.CloneObject(_signature) as MobileSignature;
                    signatureController.IsRequired = g.Settings.IsSignatureRequired;
                    groupControls.Add(Util.CloneObject(signatureController) as MobileSignature);

                }
               
            }

            layout.MobileGroupControls = groupControls;

            return layout;
        }

        /// <summary>
        /// Builds the manifest delivery form. A manifest control comes first, the usual package
        /// fields are all hidden, and delivery details and proof are collected in
        /// MobileGroupControls as in group delivery.
        /// </summary>
        private static Layout GetManifestDeliverLayout()
        {
            var layout = new Layout();
            layout.Name = "DeliverManifest";
            layout.TabTitle = TextResources.layout_name_deliver_manifest;
            layout.FormTitle = TextResources.workflow_deliver_page_title;
            layout.CollectionType = CollectionType.Package;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = WorkFlowType.Deliver;
            layout.IsManifest = true;
            layout.UseSearch = true;
            var controls = new List<LayoutControl>();
            var groupControls = new List<LayoutControl>();
            // The manifest control is created directly rather than cloned, since there is no
            // template for it. It has only a FieldName.
            var manifest = new MobileManifest();
            manifest.FieldName = "manifest";
            controls.Add(manifest);
            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;
            trackingID.HintTextNext = TextResources.form_tracking_number_hint_next_package;
            // Unlike group delivery, the tracking number is hidden too, so items come through the
            // manifest and search.
            trackingID.IsHidden = true;
            controls.Add(trackingID);
            var carrier = Util.CloneObject(_carrier) as MobilePopupList;
            carrier.IsHidden = true;
            controls.Add(carrier);
            var recipient = Util.CloneObject(_recipient) as MobilePopupList;
            recipient.IsHidden = true;
            controls.Add(recipient);
            var sender = Util.CloneObject(_sender) as MobilePopupList;
            sender.IsHidden = true;
            controls.Add(sender);
            var damaged = Util.CloneObject(_isDamaged) as MobileCheckBox;
            damaged.IsHidden = true;
            controls.Add(damaged);
            // This layout uses the plain comments text box, hidden, instead of the editor box, and
            // adds no custom fields.
            var comment = Util.CloneObject(_comments) as MobileTextBox;
            comment.IsHidden = true;
            controls.Add(comment);

            layout.MobileControls = controls;

            var status = Util.CloneObject(_status) as MobileDropDown;
            status.IsRequired = false;
            groupControls.Add(status);
            if (g.Settings.ShowScanID)
            {
                var scanField = Util.CloneObject(_scanID) as MobileTextBox;
                scanField.IsRequired = g.Settings.IsScanIdRequired;
                groupControls.Add(Util.CloneObject(scanField) as MobileTextBox);
            }
            groupControls.Add(Util.CloneObject(_deliveredTo) as MobilePopupList);
            
            if (_location.IsDefined)
            {
                var location = Util.CloneObject(_location) as MobilePopupList;
                groupControls.Add(location);
            }
            // Mirrors group delivery's proof setup. Here the proof button keeps the template's
            // hidden flag, because IsHidden is not set on it.
            if (g.Settings.IsMultipleProofDelivery)
            {
                var imageController = Util.CloneObject(_deliveryImage) as MobileImage;
                imageController.IsRequired = g.Settings.IsProofPictureRequired;
                imageController.IsHidden = true;
                groupControls.Add(Util.CloneObject(imageController) as MobileImage);
                var signatureController = Util.CloneObject(_signature) as MobileSignature;
                signatureController.IsRequired = g.Settings.IsSignatureRequired;
                signatureController.IsHidden = true;
                groupControls.Add(Util.CloneObject(signatureController) as MobileSignature);
                var groupDelivery = Util.CloneObject(_button) as MobileButton;
                groupDelivery.Caption = TextResources.form_get_delivery_proof_lbl;
                groupDelivery.IsMultipleButtons = true;
                groupControls.Add(groupDelivery);
            }
            else
            {
                if (g.Settings.ShowPicture)
                {
                    var imageController = Util.CloneObject(_deliveryImage) as MobileImage;
                    imageController.IsRequired = g.Settings.IsProofPictureRequired;
                    groupControls.Add(Util.CloneObject(imageController) as MobileImage);
                }
                if (g.Settings.ShowSignature)
                {
                    var signatureController = Util.CloneObject(_signature) as MobileSignature;
                    signatureController.IsRequired = g.Settings.IsSignatureRequired;
                    groupControls.Add(Util.CloneObject(signatureController) as MobileSignature);
                }
            }

            layout.MobileGroupControls = groupControls;

            return layout;
        }
        
        /// <summary>
        /// Builds the quick-receive form for scanning many packages quickly. The carrier and
        /// location carry over between packages, and recipient and sender follow the quick-receive
        /// settings for display, retention and 2D-decoded data.
        /// </summary>
        private static Layout GetQuickReceiveLayout()
        {
            var layout = new Layout();
            layout.Name = "ReceiveQuick";
            layout.TabTitle = TextResources.layout_name_receive_quick;
            layout.FormTitle = TextResources.workflow_quick_receive_page_title;            
            layout.CollectionType = CollectionType.Package;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = WorkFlowType.Receive;
            layout.IsAutoSave = true;
            layout.PrintLabel = GetPrintLabel(g.Settings.MobilePrintLabelQuickReceiveValue);

            var controls = new List<LayoutControl>();
            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;
            trackingID.HintTextNext = TextResources.form_tracking_number_hint_next_package;
            var carrier = Util.CloneObject(_carrier) as MobilePopupList;
            carrier.IsSticky = true;
            var status = Util.CloneObject(_status) as MobileDropDown;
            status.IsHidden = true;
            status.IsRequired = false;
            // Location stays null unless the template is defined, and is added only when set.
            MobilePopupList location = null;
            if (_location.IsDefined)
            {
                location = Util.CloneObject(_location) as MobilePopupList;
                location.IsSticky = true;
            }
            var recipient = Util.CloneObject(_recipient) as MobilePopupList;
            // Each quick-receive setting maps straight onto a flag. Display false hides the field,
            // RetainLastEntry makes it sticky, and UseDataFrom2D false sets IgnoreDataFromDecode.
            recipient.IsHidden = !g.Settings.QuickReceiveRecipient.Display;
            recipient.IsSticky = g.Settings.QuickReceiveRecipient.RetainLastEntry;
            recipient.IgnoreDataFromDecode = !g.Settings.QuickReceiveRecipient.UseDataFrom2D;

            // Helper text appears only for a US market, compared case-insensitively so "us" also
            // matches, and only when the recipient is retained. Its wording depends on whether 2D
            // data is used.
            if (g.CurrentUser.MarketCountry.Equals("US", StringComparison.OrdinalIgnoreCase) && g.Settings.QuickReceiveRecipient.RetainLastEntry)
            {
                recipient.HelperTextWhenEmpty = g.Settings.QuickReceiveRecipient.UseDataFrom2D ? TextResources.form_quick_receive_helper_text_data_from_2D :
                    TextResources.form_quick_receive_helper_text_default;
            }
            var sender = Util.CloneObject(_sender) as MobilePopupList;
            sender.IsHidden = !g.Settings.QuickReceiveSender.Display;
            sender.IsSticky = g.Settings.QuickReceiveSender.RetainLastEntry;
            sender.IgnoreDataFromDecode = !g.Settings.QuickReceiveSender.UseDataFrom2D;
            // The order in which controls are added sets the form order. Sticky and preset fields
            // come first and the tracking number is added last, although it was cloned first.
            controls.Add(carrier);
            controls.Add(status);
            if (location != null)
                controls.Add(location);
            controls.Add(recipient);
            controls.Add(sender);

            controls.Add(trackingID);

            layout.MobileControls = controls;

            return layout;
        }

        /// <summary>
        /// Builds the package checkpoint form. It shows the status name and location, both sticky,
        /// above a visible tracking number and a button captioned for given-to. Recipient, given-to
        /// and signature group controls are added only when checkpoint signatures are on.
        /// </summary>
        private static Layout GetPackageCheckpointLayout()
        {
            var layout = new Layout();
            layout.Name = "Checkpoint";
            layout.TabTitle = TextResources.workflow_checkpoint;
            layout.FormTitle = TextResources.workflow_checkpoint_page_title;
            layout.CollectionType = CollectionType.Package;
            layout.LayoutType = LayoutType.Form;
            layout.WorkFlowType = WorkFlowType.Checkpoint;
            layout.IsAutoSave = true;
            var controls = new List<LayoutControl>();
            var groupControls = new List<LayoutControl>();

            // Status here is a display of StatusName bound to the model, not a selectable status
            // dropdown.
            var status = Util.CloneObject(_statusName) as MobileDisplayText;
            status.IsSticky = true;
            controls.Add(status);
            if (_location.IsDefined)
            {
                var location = Util.CloneObject(_location) as MobilePopupList;
                location.IsSticky = true;
                controls.Add(location);
            }
            var carrier = Util.CloneObject(_carrier) as MobilePopupList;
            carrier.IsHidden = true;
            controls.Add(carrier);
            var trackingID = Util.CloneObject(_trackingNumber) as MobileTextBox;
            trackingID.HintTextNext = TextResources.form_tracking_number_hint_next_package;
            controls.Add(trackingID);
            var sender = Util.CloneObject(_sender) as MobilePopupList;
            sender.IsHidden = true;
            controls.Add(sender);
            var groupCheckpoint = Util.CloneObject(_button) as MobileButton;
            groupCheckpoint.Caption = TextResources.action_bar_group_given_to;
            controls.Add(groupCheckpoint);

            layout.MobileControls = controls;

            // Any value other than exactly "no_signature" adds the group controls. Otherwise
            // MobileGroupControls is never assigned and keeps whatever Layout sets by default.
            if (g.Settings.SignatureCheckpointValue != "no_signature")
            {
                groupControls.Add(Util.CloneObject(_recipient) as MobilePopupList);
                groupControls.Add(Util.CloneObject(_givenTo) as MobilePopupList);
                groupControls.Add(Util.CloneObject(_signature) as MobileSignature);
                layout.MobileGroupControls = groupControls;
            }

            return layout;
        }
    }
}

/*
 * Drives the workflow form page. The constructor records the collection and workflow type in g,
 * loads the layouts for that pair, blanks g.CurrentLayout, creates a fresh Asset, sets toolbar
 * flags and subscribes to the locker-connected message and to connectivity events;
 * UnsubscribeMessagesAndEvents must later undo those subscriptions. SetCurrentLayout switches to a
 * chosen layout, starting a new asset through InitNewAsset and SetEmptyFormDefaults and clearing
 * the asset group. SetDefaults snapshots the asset into oldAsset and then fills in status,
 * location and locker defaults, while the SetDefault helpers push deliver-to and location choices
 * into both the asset and their form items. Most bindable getters are computed from g and the
 * current form item, and the form-item properties may be null, so the helpers that touch them
 * check first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using FensaZo.Shared.Localization.Resx;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Timers;

namespace FensaZo.Shared.UI
{
    public partial class WorkflowViewModel : ViewModelBase
    {
        /// <summary>
        /// Copy of the asset taken at the start of SetDefaults, so it holds the values the asset
        /// had before any default was written.
        /// </summary>
        public Asset oldAsset;
        public Asset lastSavedAsset;

        #region Sticky Variables
        private int? StickyCarrierID = null;
        #endregion

        /// <summary>
        /// Backing field for MissingFieldsError; writing it directly skips the change notification
        /// that the property setter raises.
        /// </summary>
        public string _missingFieldsError;

        #region Properties
        public StackLayout FormView { get; set; }
        public StackLayout ManifestFormView { get; set; }
        public ScrollView ScrollView { get; set; }

        public bool IsFormRendered { get; internal set; }
 
        public bool IsInEditMode { get; internal set; }

        public bool IsTrackingNumberManuallyEntered { get; internal set; }

        public List<FensaZo.Shared.BL.Layout> Layouts { get; set; }
        /// <summary>
        /// Set by GetLayouts when LayoutManager returns more than one layout for the current
        /// collection and workflow type.
        /// </summary>
        private bool HasMultipleLayouts { get; set; }
        private string CurrentTabName { get; set; }
        private int CurrentTabIndex { get; set; }

        public bool CloseOnSave { get; set; }

        public string MissingFieldsError
        {
            get { return _missingFieldsError; }
            set { SetProperty(ref _missingFieldsError, value); }
        }

        CancellationTokenSource CancelReserLocker { get; set; }
        #endregion

        #region Bindable Properties
        FormItemBase _currentFormItem;
        public FormItemBase CurrentFormItem 
        { 
            get { return _currentFormItem; }
            // Assigning null falls back to TrackingNumberFormItem, so the current item resets to
            // the tracking-number field rather than becoming empty; no change notification is
            // raised.
            set { _currentFormItem = value ?? TrackingNumberFormItem; }
        }
        public FormItemBase TrackingNumberFormItem { get; set; }
        public FormItemBase CommentsFormItem { get; set; }
        public FormItemBase ReserveLockerField { get; set; }
        public FormItemBase ScanIdFormItem { get; set; }
        public FormItemBase LockerBarcodeFormItem { get; set; }
        FormItemBase StatusFormItem { get; set; }
        FormItemPopupListView RecipientFormItem { get; set; }
        FormItemPopupListView DeliveredToFormItem { get; set; }
        FormItemPopupListView GivenToFormItem { get; set; }
        FormItemPopupListView LockerBankFormItem { get; set; }
        FormItemPopupListView AssignedLockerFormItem { get; set; }

        FormItemDropdownView LockerBankDropoDownFormItem { get; set; }
        FormItemDropdownView LockerSizeFormItem { get; set; }
        FormItemDropdownView LockerTypeFormItem { get; set; }
        FormItemPopupListView LocationFormItem { get; set; }
        FormItemSignatureView SignatureFormItem { get; set; }

        FormItemImageView ProofOfDeliveryImage { get; set; }

        FormItemButtonView ButtonFormItem { get; set; }
        FormItemButtonView GetProofOfDeliveryButton { get; set; }

        FormItemManifestView ManifestFormItem { get; set; }

        public bool ShowScanInstructions { get => (g.CurrentCollectionType == CollectionType.Packages); }
        public bool ShowScanButton { get => !App.g.Device.IsZebraDevice; }

        /// <summary>
        /// The checks run in order and a later match overwrites an earlier one, so an asset
        /// collection with HasAsset shows the asset text even if a quick-receive or group-delivery
        /// check also matched; the result is null when none apply, which hides the hero menu
        /// through ShowHeroMenu.
        /// </summary>
        public string HeroMenuText
        {
            get
            {
                string text = null;
                if (g.CurrentWorkFlowType == WorkFlowType.Collection && g.CurrentUser.HasQuickReceive)
                    text = TextResources.menu_quick_receive;
                if (g.CurrentWorkFlowType == WorkFlowType.RecipientDelivery && g.CurrentUser.HasGroupDelivery)
                    text = TextResources.menu_group_delivery;
                if (g.CurrentCollectionType == CollectionType.Assets && g.CurrentUser.HasAsset)
                    text = TextResources.menu_asset;
                return text;
            }
        }

        public bool IsRearLoading
        {
            // the Rear Locker tile opens the Locker workflow
            get => (g.CurrentWorkFlowType == WorkFlowType.LockerRearLoad || g.CurrentWorkFlowType == WorkFlowType.Locker);
        }

        public bool ShowHeroMenu { get => HeroMenuText.HasValue(); }

        public string HeroMenuPackagesNotYetReceivedText
        {
            get
            {
                string text = null;
                if (g.CurrentWorkFlowType == WorkFlowType.RecipientDelivery)
                    text = TextResources.menu_pacakges_not_yet_received;
                return text;
            }
        }

        public bool ShowHeroPackagesNotYetReceivedMenu { get => HeroMenuPackagesNotYetReceivedText.HasValue(); }

        public string HeroMenuMobilePrinterText
        {
            get
            {
                string text = null;
                
                // Shown only for package collections in the Collection or ReverseLogistic workflow
                // when the user has label printing; otherwise text stays null and
                // ShowMobilePrinterHelpMenu is false.
                if ((g.CurrentCollectionType == CollectionType.Packages) && g.CurrentUser.HasLabelPrinting && ((g.CurrentWorkFlowType == WorkFlowType.Collection) || (g.CurrentWorkFlowType == WorkFlowType.ReverseLogistic)))
                {
                    text = TextResources.menu_mobile_printer;
                }

                return text;
            }
        }

        public bool ShowMobilePrinterHelpMenu { get => HeroMenuMobilePrinterText.HasValue(); }

        int _groupCount;
        public int GroupCount
        {
            get { return _groupCount; }
            set
            {
                // SetProperty reports whether the value changed, and only then are ShowCountPanel
                // and GroupCountDisplay refreshed, since both are computed from GroupCount and
                // have no setters of their own.
                var changed = SetProperty(ref _groupCount, value);
                if (changed) {
                    OnPropertyChanged("ShowCountPanel");
                    OnPropertyChanged("GroupCountDisplay");
                }
            }
        }

        public string GroupCountDisplay
        {
            get { return string.Format(TextResources.form_package_count_total, GroupCount); }
        }

        public bool IsCurrentFieldTrackingNumber
        {
            // Needs CurrentFormItem and its Field to be non-null, because the name check runs
            // before the manual-entry flag; the comparison ignores case, so "Tracking_Number" also
            // matches.
            get { return CurrentFormItem.Field.FieldName.Equals("tracking_number", StringComparison.InvariantCultureIgnoreCase) || IsTrackingNumberManuallyEntered;  }
        }

        public bool ShowCountPanel
        {
            get
            {
                var show = false;
                // The panel appears only in the Form state, only for users with delivery, group
                // delivery or notification rights, and only once GroupCount is positive; for
                // example, GroupCount 0 hides it even on the form.
                if (CurrentFormState == FormState.Form &&  (g.CurrentUser.HasDelivery || g.CurrentUser.HasGroupDelivery || g.CurrentUser.HasNotification))
                {
                    show = GroupCount > 0;
                }
                return show;
            }
        }

        /// <summary>
        /// Mirrors g.MaxImagesInGroup, which InitNewAsset resets to 0 unless a group delivery is
        /// selected.
        /// </summary>
        public int ImageCount { get => g.MaxImagesInGroup; }
        public bool ShowImageCount { get => ImageCount > 0; }

        public bool LockerBankScanned { get; set; }

        public string TakePictureIconName
        {
            get
            {
                // Picks a numbered icon capped at g.Settings.MaxImages: with ImageCount 7 and
                // MaxImages 5 the name is icon_takepicture5.png, and with ImageCount 0 it is
                // icon_takepicture.png.
                string suffix = ImageCount == 0 ? string.Empty : Math.Min(ImageCount, g.Settings.MaxImages).ToString();
                string name = $"icon_takepicture{suffix}.png";
                return name;
            }
        }

        /// <summary>
        /// Both bindings are derived from g.MaxImagesInGroup, which raises no notification of its
        /// own, so code that changes it needs to call this to refresh the icon and its badge.
        /// </summary>
        public void UpdateImageCount()
        {
            OnPropertyChanged("TakePictureIconName");
            OnPropertyChanged("ShowImageCount");
        }

        public int FilterCount { get => ManifestManager.Option.FilterCount; }

        public string FilterIconName
        {
            get
            {
                // Same scheme as the picture icon with a fixed cap of 5: FilterCount 8 gives
                // icon_filter5.png, and 0 gives icon_filter.png.
                string suffix = FilterCount == 0 ? string.Empty : Math.Min(FilterCount, 5).ToString();
                string name = $"icon_filter{suffix}.png";
                return name;
            }
        }

        string _formTitle;
        public string FormTitle
        {
            get { return _formTitle; }
            set { SetProperty(ref _formTitle, value); }
        }

        string _lastTrackingNumber;
        public string LastTrackingNumber
        {
            get { return _lastTrackingNumber; }
            set { SetProperty(ref _lastTrackingNumber, value); }
        }

        string _lastRecipientName;
        public string LastRecipientName
        {
            get { return _lastRecipientName; }
            set { SetProperty(ref _lastRecipientName, value); }
        }

        Asset _asset;
        public Asset asset
        {
            get { return _asset; }
            set { SetProperty(ref _asset, value); }
        }

        bool _isDirty;
        public bool IsDirty
        {
            get
            {
                return _isDirty;
            }
            set
            {
                // IsDirtyChanged is passed to SetProperty as the change callback, and the toolbar
                // is recomputed only when SetProperty reports a change; the log call records every
                // write, changed or not.
                var changed = SetProperty(ref _isDirty, value, nameof(IsDirty), IsDirtyChanged);
                Logger.LogPropertyChanged(value, changed);
                if (changed) SetActionToolbarProperties();
            }
        }

        bool _isEditing;
        public bool IsEditing
        {
            get { return _isEditing; }
            set
            {
                // Same pattern as IsDirty: IsEditingChanged goes to SetProperty as the callback,
                // and the toolbar is refreshed only on a reported change.
                var changed = SetProperty(ref _isEditing, value, nameof(IsEditing), IsEditingChanged);
                Logger.LogPropertyChanged(value, changed);
                if (changed) SetActionToolbarProperties();
            }
        }
        /// <summary>
        /// Stored on g rather than in this view model, so the state is shared with anything else
        /// that reads g.CurrentFormState; setting it raises no change notification here.
        /// </summary>
        public FormState CurrentFormState
        {
            get { return g.CurrentFormState; }
            set { g.CurrentFormState = value; }
        }

        internal List<LayoutControl> CurrentControls
        {
            get
            {
                // The Form state reads the layout's MobileControls; every other state reads
                // MobileGroupControls.
                if (CurrentFormState == FormState.Form) return g.CurrentLayout.MobileControls;
                else return g.CurrentLayout.MobileGroupControls;

            }
        }
        #endregion

        #region PropertyChanged Methods

        void IsDirtyChanged()
        {
            // the form's changes mark the asset, which back checks for unsaved edits
            asset.IsDirty = IsDirty;
        }

        void IsEditingChanged()
        {
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Page this view model was created for, stored by the constructor.
        /// </summary>
        WorkflowPage page;

        public WorkflowViewModel(WorkflowPage page, CollectionType collectionType, WorkFlowType workflowType) : base(null)
        {
            Logger.Log(LogSeverity.Important, "Start");

            this.page = page;

            // The collection and workflow type go into g before GetLayouts runs, because
            // GetLayouts reads them from g rather than from the parameters.
            g.CurrentCollectionType = collectionType;
            g.CurrentWorkFlowType = workflowType;

            Layouts = GetLayouts();
            #region reset layout, so that old form does not pop before new screen
            g.CurrentLayout = new FensaZo.Shared.BL.Layout();
            #endregion
            asset = new Asset(g.CurrentCollectionType);

            // Package workflows get help and, outside reverse logistics, settings; asset workflows
            // get help only; any other collection type leaves these toolbar flags untouched.
            if (collectionType == CollectionType.Packages) {
                if (workflowType != WorkFlowType.ReverseLogistic)
                    ActionToolbar.ShowSettings = true;
                ActionToolbar.ShowHelp = true;
            }
            else if (collectionType == CollectionType.Assets) {
                ActionToolbar.ShowHelp = true;
            }

            // Locker bank selections from a previous workflow are dropped, and the left primary
            // toolbar action is shown only on Android.
            g.SelectedLockerBanks.Clear();
            ActionToolbar.ShowPrimaryLeft = IsAndroid;
            SetTabVisibility();

            // The connectivity handlers keep this instance referenced by the plugin's shared
            // instance until UnsubscribeMessagesAndEvents detaches them.
            SubscribeMessagesAndEvents();

            Logger.Log(LogSeverity.Important, "Finish");
        }

        void SubscribeMessagesAndEvents()
        {
            // When a LockersConnected message arrives, the locker controls are refreshed on the
            // main thread with the default front-locker setting (isRearLocker false).
            Xamarin.Forms.MessagingCenter.Subscribe<Xamarin.Forms.Application>(this, MessageNames.LockersConnected.ToString(), async (sender) => {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    ShowLockerControls();
                });
            });
            SubscribeConnectivityEvents();
        }

        public void UnsubscribeMessagesAndEvents()
        {
            // Must use the same sender type and message name as the subscription, or the handler
            // stays registered.
            Xamarin.Forms.MessagingCenter.Unsubscribe<Xamarin.Forms.Application>(this, MessageNames.LockersConnected.ToString());
            UnsubscribeConnectivityEvents();
        }

        void SubscribeConnectivityEvents()
        {
            Plugin.Connectivity.CrossConnectivity.Current.ConnectivityChanged += ConnectivityChanged;
            Plugin.Connectivity.CrossConnectivity.Current.ConnectivityTypeChanged += ConnectivityTypeChanged;
        }

        void UnsubscribeConnectivityEvents()
        {
            Plugin.Connectivity.CrossConnectivity.Current.ConnectivityChanged -= ConnectivityChanged;
            Plugin.Connectivity.CrossConnectivity.Current.ConnectivityTypeChanged -= ConnectivityTypeChanged;
        }

        void ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e)
        {
            // Both connectivity events funnel into the same check.
            CheckConnectivityAndUpdateLockerItems();
        }

        void ConnectivityTypeChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityTypeChangedEventArgs e)
        {
            CheckConnectivityAndUpdateLockerItems();
        }

        void CheckConnectivityAndUpdateLockerItems()
        {
            var ct = string.Empty;
            var c = Plugin.Connectivity.CrossConnectivity.Current;
            foreach (var type in c.ConnectionTypes) ct = $"{ct} {type}";

            // Only a connected state sends LockersConnected, which the subscription turns into
            // ShowLockerControls; losing the connection triggers nothing.
            if (c.IsConnected) SendMessage(MessageNames.LockersConnected);
        }

        /// <summary>
        /// Runs on the main thread. For rear loading only the locker barcode is visible; otherwise
        /// locker size and type are visible instead.
        /// </summary>
        public void ShowLockerControls(bool isRearLocker = false)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                SetFormItemVisible(LockerBarcodeFormItem, isRearLocker);
                SetFormItemVisible(LockerSizeFormItem, !isRearLocker);
                SetFormItemVisible(LockerTypeFormItem, !isRearLocker);

                // If no locker banks are loaded yet but lockers are defined, one server load is
                // attempted; if it still yields none, an offline toast is shown and the bank
                // controls below end up disabled.
                if (g.EnabledLockerBanks.Count == 0 && g.IsLockerDefined)
                {
                    await LoadLockersFromServer(true);
                    if (g.EnabledLockerBanks.Count == 0)
                        ShowToast(TextResources.lockers_offline_text, ToastLength.Long, false);
                }

                var enabled = g.EnabledLockerBanks.Count > 0;

                // Front loading only enables the bank picker when any bank exists. Rear loading
                // rebuilds the dropdown, enables it only if it has entries, enables the barcode
                // and reserve fields, and clears LockerBankScanned so the next dropdown rebuild
                // replaces the items.
                if (!isRearLocker)
                {
                    SetFormItemEnabled(LockerBankFormItem, enabled);
                }
                else
                {
                    var datasource = ResetLockerDropdownDataSource();
                    SetFormItemEnabled(LockerBankDropoDownFormItem, datasource.Count > 0);
                    SetFormItemEnabled(LockerBarcodeFormItem, true);
                    SetFormItemEnabled(ReserveLockerField, true);
                    LockerBankScanned = false;
                }
            });
        }

        /// <summary>
        /// Clears every locker field on the asset, then reruns SetBinding on the three locker form
        /// items so they show the cleared values; items that were never assigned are skipped.
        /// </summary>
        public void ResetRearLocker()
        {
            asset.LockerBankID = null;
            asset.LockerNumber = null;
            asset.LockerName = null;
            asset.LockerBankNumber = null;
            asset.RearLockerNumber = null;

            LockerBankDropoDownFormItem?.SetBinding();
            LockerBarcodeFormItem?.SetBinding();
            AssignedLockerFormItem?.SetBinding();
        }

        /// <summary>
        /// Builds one multi-select entry per enabled bank, marked as selected if the bank is in
        /// g.SelectedLockerBanks, and leaves out banks whose DisplayText1 is null; for example,
        /// three banks, one with no display text and one selected, give two entries with one
        /// selected.
        /// </summary>
        private List<DropdownData> ResetLockerDropdownDataSource()
        {
            List<DropdownData> dataSource = new List<DropdownData>();
            foreach (var lb in g.EnabledLockerBanks)
            {
                var dd = lb.ToDropdownData();
                if (g.SelectedLockerBanks.Contains(lb))
                    dd.IsSelected = true;
                dd.IsMultiSelectEnabled = true;
                if (dd.DisplayText1 != null)
                    dataSource.Add(dd);
            }

            // While LockerBankScanned is set (SetDefaults sets it for rear load), the dropdown
            // keeps its current items; the list is still returned so callers can count the
            // entries.
            if (!LockerBankScanned)
                LockerBankDropoDownFormItem?.SetDataSource(dataSource);

            return dataSource;
        }

        #endregion

        public async Task ClosePage()
        {
            // The result is written to g before the base class closes the page, so code that reads
            // g.PageResult afterwards sees OK_OnPause.
            g.PageResult = PageResults.OK_OnPause;
            await base.ClosePage();
        }

        public async Task SaveState()
        {
            await SettingManager.SaveUserSettings(true);
        }

        CancellationTokenSource throttleCts = new CancellationTokenSource();
        int TypeAheadThrottleTimeMs = 300;
        CancellationTokenSource searchCts = new CancellationTokenSource();

        bool insideTabChanged = false;

        bool _isManifest;
        bool _isSearchVisible;
        string _searchText;
        ObservableCollectionFast<PackageListItem> _filteredItems;
        List<PackageListItem> _nonFilteredItems;
        int _selectedCount;
        bool _isNoPackageFoundMessageVisible;

        #region Command Fields
        ICommand _reserveLockerCommand;
        ICommand _barcodeScannedCommand;
        ICommand _cancelCommand;
        ICommand _groupBackCommand;
        ICommand _groupStartOverCommand;
        ICommand _gotoGroupPageCommand;
        ICommand _getDeliveryProofCommand;
        ICommand _saveCommand;
        ICommand _signCommand;
        ICommand _takePictureCommand;
        ICommand _doneCommand;
        ICommand _photoCommand;
        ICommand _printlabelCommand;
        ICommand _showHelpCommand;
        ICommand _showScanInstructionsCommand;
        ICommand _showLockerHelpCommand;
        ICommand _showHeroCommand;
        ICommand _showHeroPackagesNotYetReceivedCommand;
        ICommand _showFilterCommand;
        ICommand _showSettingsCommand;
        ICommand _showHideTabCommand;
        ICommand _showMobilePrinterHelpCommand;
        ICommand _showPackageListCommand;
        ICommand _searchCommand;
        ICommand _scanCommand;
        ICommand _selectAllCommand;
        #endregion

        #region Init

        /// <summary>
        /// Replaces the asset and clears both dirty flags, with asset.IsDirty cleared on the new
        /// asset directly as well as through the IsDirty property.
        /// </summary>
        void InitNewAsset(bool resetLockers = true)
        {
            asset = new Asset(g.CurrentCollectionType);
            SetEmptyFormDefaults();
            asset.IsDirty = false;
            IsDirty = false;
            IsEditing = false;

            g.CurrentAsset = asset;
            // Images and the group image count survive while a group delivery is selected, so
            // pictures taken for the group carry over to the next asset.
            if (!g.IsGroupDeliverSelected)
            {
                g.Images.Clear();
                g.MaxImagesInGroup = 0;
            }

            // Callers pass false to keep locker bank selections across assets; the default clears
            // them and rebuilds the dropdown.
            if (resetLockers)
            {
                g.SelectedLockerBanks.Clear();
                ResetLockerDropdownDataSource();
            }

            // The locker session cookie is always cleared, and the current item goes back to the
            // tracking-number field.
            g.LockerSessionCookie = null;
            CurrentFormItem = TrackingNumberFormItem;
        }

        /// <summary>
        /// Times the LayoutManager lookup for the collection and workflow type stored in g, and
        /// records whether more than one layout came back.
        /// </summary>
        List<FensaZo.Shared.BL.Layout> GetLayouts()
        {
            Logger.Log(LogSeverity.Important, "Start");

            var dtStart = DateTime.Now;
            var l =  LayoutManager.GetLayouts(g.CurrentCollectionType, g.CurrentWorkFlowType);

            Logger.Log(LogSeverity.Important, $"{g.CurrentWorkFlowType} -- {l.Count}");

            HasMultipleLayouts = l.Count > 1;

            Logger.LogTimeTaken(dtStart);

            Logger.Log(LogSeverity.Important, "Finish");
            return l;
        }

        /// <summary>
        /// Order matters: g.CurrentLayout is set before InitNewAsset because SetEmptyFormDefaults
        /// reads g.CurrentLayout.IsAutoSave, the group is cleared and the state forced to Form
        /// before the titles and toolbar flags are set, and the toolbar update message is sent once
        /// all the flags are in place.
        /// </summary>
        void SetCurrentLayout(FensaZo.Shared.BL.Layout layout)
        {
            Logger.Log(LogSeverity.Stat, $"Layout: {layout.Name}");

            g.CurrentLayout = layout;
            InitNewAsset();
            ClearCurrentAssetGroup();
            CurrentFormState = FormState.Form;

            Title = GetTitle(layout.CollectionType, layout.WorkFlowType);
            FormTitle = layout.FormTitle;

            ActionToolbar.Show = false;
            ActionToolbar.ShowBack = true;
            IsSearchVisible = layout.UseSearch;

            // Manifest layouts show the filter button in place of help.
            IsManifest = layout.IsManifest;
            ActionToolbar.ShowFilter = IsManifest;
            ActionToolbar.ShowHelp = !IsManifest;

            SendUpdateWorkflowToolbarItemsMessage();
        }

        void ClearCurrentAssetGroup()
        {
            g.CurrentAssetGroup.Clear();
            UpdatePanelCount();
        }
        #endregion

        #region Defaults

        /// <summary>
        /// For a blank form, Ferrari package workflows get status 101 with its looked-up name and
        /// auto-save package layouts take the sticky location; the status, recipient and location
        /// items are then re-enabled before the locker sticky values and the bank dropdown are
        /// refreshed.
        /// </summary>
        public void SetEmptyFormDefaults()
        {
            var a = asset;

            if (g.CurrentCollectionType == CollectionType.Packages)
            {
                if (g.CurrentWorkFlowType == WorkFlowType.Ferrari)
                {
                    a.StatusID = 101;
                    a.StatusName = AssetManager.GetStatusName(a.StatusID);
                }
                if (g.CurrentLayout.IsAutoSave)
                {
                    a.LocationID = LocationManager.StickyLocationID;
                }
            }

            SetFormItemEnabled(StatusFormItem, true);
            SetFormItemEnabled(RecipientFormItem, true);
            SetFormItemEnabled(LocationFormItem, true);
            
            SetLockersStickyValues();
            ResetLockerDropdownDataSource();
        }

        public void SetDefaults()
        {
            var a = asset;

            // The snapshot is taken first, so oldAsset holds the values from before any default
            // below is written.
            oldAsset = new Asset();
            oldAsset.CopyFrom(a);

            if (g.CurrentCollectionType == CollectionType.Packages)
            {
                #region Set Status

                // RecipientDelivery and Ferrari overwrite any existing status, while every other
                // package workflow sets 100 only when no status is present; only the Ferrari
                // branch also looks up the status name.
                if (g.CurrentWorkFlowType == WorkFlowType.RecipientDelivery)
                {
                    a.StatusID = 102;
                }
                else if (g.CurrentWorkFlowType == WorkFlowType.Ferrari)
                {
                    a.StatusID = 101;
                    a.StatusName = AssetManager.GetStatusName(a.StatusID);
                }
                else if (a.StatusID == null)
                {
                    a.StatusID = 100;
                }

                // Rear loading marks the bank as scanned, which stops
                // ResetLockerDropdownDataSource from replacing the dropdown items.
                if (g.CurrentWorkFlowType == WorkFlowType.LockerRearLoad)
                {
                    LockerBankScanned = true;
                }
                Logger.Log("WorkFlowViewModel.a.StatusID", LogSeverity.Report, $"after Outbound status check");

                if (g.CurrentWorkFlowType == WorkFlowType.Collection || g.CurrentWorkFlowType == WorkFlowType.Ferrari)
                {
                    // Collection and Ferrari fill an empty location from the sticky location when
                    // package locations are enabled; SetLocation does nothing if the asset is in a
                    // locker.
                    if (g.Settings.PackageLocationEnabled && a.LocationID == null) 
                    {
                        var stickyLocationID = LocationManager.StickyLocationID;
                        var locationDd = LocationManager.GetLocationAsDropdownData(stickyLocationID);
                        SetLocation(locationDd);
                    }
                }

                #endregion

                // An asset already in a locker has its status, recipient and location items
                // disabled.
                var enabled = !a.IsInLocker;

                SetFormItemEnabled(StatusFormItem, enabled);
                SetFormItemEnabled(RecipientFormItem, enabled);

                // With a recipient set on an editable package and a locker bank field present, the
                // previous bank selections are cleared before EnableLockerField is called.
                if (enabled && a.RecipientID != null && g.CurrentCollectionType == CollectionType.Packages && LockerBankFormItem != null && !string.IsNullOrEmpty(LockerBankFormItem.Field.FieldName))
                {
                    g.SelectedLockerBanks.Clear();
                    EnableLockerField(enabled);
                }

                SetFormItemEnabled(LocationFormItem, !a.IsInLocker);
            }
            else if (g.CurrentLayout.CollectionType == CollectionType.Assets)
            {
                // Assets without a status get 200; an asset already at 200 instead gets EventID
                // 202 and keeps its status.
                if (a.StatusID == null) 
                {
                    a.StatusID = 200;
                            
                }else if(a.StatusID == 200){
                    a.EventID = 202;
                }
            }
        }

        /// <summary>
        /// Null-tolerant wrapper, so callers can pass form items that were never assigned.
        /// </summary>
        void SetFormItemEnabled(FormItemBase formItem, bool isEnabled)
        {
            if (formItem != null)
            {
                formItem.SetIsEnabled(isEnabled);
            }
        }

        void SetFormItemVisible(FormItemBase formItem, bool isVisible)
        {
            if (formItem != null)
            {
                // Logs the field caption, so a non-null item also needs a non-null Field.
                Logger.Log("WorkFlowViewModel.SetFormItemVisible", LogSeverity.Report, $"{formItem.Field.Caption} -- {isVisible}");
                formItem.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// A choice with a value is copied into the asset only when no deliver-to is set yet, the
        /// asset is delivered and prefill is enabled, and it then also becomes the current signer;
        /// a choice with a null Value always clears the deliver-to fields and the signer.
        /// </summary>
        void SetDefaultDeliverTo(DropdownData dd)
        {
            if (dd == null) return;

            if (dd.Value != null)
            {
                if (asset.DeliveredToID == null && asset.IsDelivered && g.Settings.PrefillDeliverToField)
                {
                    asset.DeliveredToID = dd.Value;
                    asset.DeliveredToName = dd.DisplayText1;
                    DeliveredToFormItem?.SetValue(dd);
                    g.CurrentSigner = dd;
                }
            }
            else
            {
                asset.DeliveredToID = dd.Value;
                asset.DeliveredToName = dd.DisplayText1;
                DeliveredToFormItem?.SetValue(dd);
                g.CurrentSigner = null;
            }

            // The location then follows the deliver-to choice for packages outside reverse
            // logistics and for assets.
            if ((asset.IsPackage && g.CurrentWorkFlowType != WorkFlowType.ReverseLogistic) || asset.IsAsset)
            {
                SetDefaultLocation(dd);
            }
        }

        /// <summary>
        /// The location comes from the contact when recipient locations are enabled; failing that,
        /// from the sticky location if the location field is sticky, otherwise from the user's
        /// location. If the location item is absent, locationId can stay null.
        /// </summary>
        void SetDefaultLocation(DropdownData dd)
        {
            if (dd == null) return;

            int? locationId = null;
            if (dd.Value != null)
            {
                // Operator precedence groups this as (package and delivered) or asset.
                if (g.Settings.RecipientLocationEnabled && (asset.IsPackage && asset.IsDelivered || asset.IsAsset))
                {
                    var c = ContactManager.GetContact(dd.Value);
                    if (c != null) locationId = c.LocationID;
                }
            }

            if (locationId == null && LocationFormItem != null)
            {
                locationId = LocationFormItem.Field.IsSticky ?  LocationManager.StickyLocationID : g.CurrentUser.LocationID;
            }

            // Only a differing ID triggers the lookup and SetLocation, so an unchanged location is
            // not rewritten; for example, contact location 5 with the asset already at 5 does
            // nothing.
            if (asset.LocationID != locationId)
            {
                dd = LocationManager.GetLocationAsDropdownData(locationId);
                SetLocation(dd);
            }
        }

        void SetLocation(DropdownData dd)
        {
            // A null choice is ignored and an asset in a locker keeps its location. The asset
            // fields are set before the form item so that both hold the same value.
            if (dd == null || asset.IsInLocker) return;
            asset.LocationID = dd.Value;
            asset.LocationName = dd.DisplayText1;
            LocationFormItem?.SetValue(dd);
        }

        #endregion
    }
}

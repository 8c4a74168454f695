/*
 * Drives the home screen: it builds the overflow menu and the workflow tiles from the current
 * user's feature flags and opens workflow, scan or search pages in response to taps, scans and
 * searched text. It also keeps a locker dashboard grid in step with the enabled locker banks. Most
 * state lives in the shared g object, and the location properties read and write g.CurrentUser
 * directly. The constructor registers the instance in g, loads settings, starts a five-minute loop
 * that posts SYNC_TRANS, and subscribes to messaging-center and connectivity events;
 * UnsubscribeMessagesAndEvents removes those subscriptions and cancels the loop.
 * CheckForSyncAndLoad runs startup in order: erase check, then full sync or database load, then
 * server settings. Workflow tiles stay disabled while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Rg.Plugins.Popup.Services;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI {

    public class HomeViewModel : ViewModelBase {

        /// <summary>
        /// Set from outside this class; SetupLockerLayout only refreshes availability while this is
        /// still null.
        /// </summary>
        public ListView LockerList { get; set; }
        /// <summary>
        /// SetupLockersHeader clears and rebuilds this grid's children, rows and columns on every
        /// locker update.
        /// </summary>
        public Grid LockerHeader { get; set; }
        public User CurrentUser { get { return g.CurrentUser; } }

        /// <summary>
        /// True only when the user has both the batch receive and the asset features.
        /// </summary>
        public bool ShowSeparator {
            get {
                return (CurrentUser.HasBatchReceive && CurrentUser.HasAsset);
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification; CheckForSyncAndLoad holds it true for
        /// its whole run.
        /// </summary>
        public bool IsCheckForSyncAndLoadRunning { get; set; }
        /// <summary>
        /// CheckLocationFeature returns at once until CheckForSyncAndLoad sets this after its sync
        /// or database load.
        /// </summary>
        public bool IsDataLoadedFromDb { get; set; }

        private bool _isWorkflowEnabled;
        /// <summary>
        /// Turned off while a workflow tile is being opened and during CheckForSyncAndLoad, then
        /// turned on again once each finishes.
        /// </summary>
        public bool IsWorkflowEnabled {
            get { return _isWorkflowEnabled; }
            set { SetProperty(ref _isWorkflowEnabled, value, "IsWorkflowEnabled"); }
        }

        /// <summary>
        /// Computed on every read, so SetupLockerLayout raises its change by name after the bank
        /// list changes.
        /// </summary>
        public bool IsLockerDashBoardReady => (Connectivity.IsConnected && IsLockersAvailable);

        public bool IsLockersAvailable => (g.IsLockerDefined && g.EnabledLockerBanks.Count > 0);

        /// <summary>
        /// Counts every bank in g.LockerBanks, not only the enabled ones, at 50 units each: three
        /// banks give a height of 150.
        /// </summary>
        public int LockerDashboardHeight => g.LockerBanks.Count * 50;

        private bool _isGettingDeviceReady;
        public bool IsGettingDeviceReady {
            get { return _isGettingDeviceReady; }
            set { SetProperty(ref _isGettingDeviceReady, value, "IsGettingDeviceReady"); }
        }

        private bool _isSearchVisible;
        public bool IsSearchVisible {
            get { return _isSearchVisible; }
            set { SetProperty(ref _isSearchVisible, value, "IsSearchVisible"); }
        }

        private bool _isOverflowMenuVisible;
        public bool IsOverflowMenuVisible {
            get { return _isOverflowMenuVisible; }
            set { SetProperty(ref _isOverflowMenuVisible, value, "IsOverflowMenuVisible"); }
        }

        private string _searchText;
        public string SearchText {
            get { return _searchText; }
            set { SetProperty(ref _searchText, value, "SearchText"); }
        }
        /// <summary>
        /// Set by ExecuteSearchByRecipientAsync; nothing in this class sets it back to false.
        /// </summary>
        public bool SearchByName { get; set; }

        /// <summary>
        /// The scan button is hidden on Zebra devices.
        /// </summary>
        public bool ShowScanButton { get { return !App.g.Device.IsZebraDevice; } }

        public string CurrentUserFullName { get { return CurrentUser.FullName; } }

        #region Location

        /// <summary>
        /// Has no backing field; the LocationID setter raises its change.
        /// </summary>
        public bool IsLocationSelected => LocationID != null;

        public int? LocationID {
            get {
                return g.CurrentUser.LocationID;
            }
            // Writes straight through to g.CurrentUser and notifies only on a real change; it does
            // not persist the user, so callers such as SaveLocation call g.SaveCurrentUser
            // afterwards.
            set {
                if (g.CurrentUser.LocationID != value) {
                    g.CurrentUser.LocationID = value;
                    OnPropertyChanged("LocationID");
                    OnPropertyChanged("IsLocationSelected");
                }
            }
        }

        /// <summary>
        /// Like LocationID, this is stored on g.CurrentUser and raises its change only when the
        /// text differs.
        /// </summary>
        public string LocationFullName
        {
            get
            {
                return g.CurrentUser.LocationFullName;
            }
            set
            {
                if (g.CurrentUser.LocationFullName != value)
                {
                    g.CurrentUser.LocationFullName = value;
                    OnPropertyChanged("LocationFullName");
                }
            }
        }

        /// <summary>
        /// The gray pin matches ExecuteSelectLocationAsync, which opens the location picker only
        /// for users allowed all locations.
        /// </summary>
        public string LocationPinImage => (g.CurrentUser.AllowAllLocations) ? "icon_location_pin" : "icon_location_pin_gray";

        /// <summary>
        /// The chosen key must exist in the application resources, because the lookup result is
        /// cast straight to Style.
        /// </summary>
        public Style LocationFullNameStyle => (Style)App.Current.Resources[(g.CurrentUser.AllowAllLocations) ? "homeSelectionLabelStyle" : "homeSelectionLabelDisabledStyle"];

        /// <summary>
        /// Holds a choice from the select-location dialog until OK saves it; EntryLocationName
        /// shows its DisplayText1, or null when nothing is chosen.
        /// </summary>
        public DropdownData LocationDD { get; set; }

        public string EntryLocationName {
            get {
                return LocationDD?.DisplayText1;
            }
        }

        private bool _isOkButtonEnabled;
        public bool IsOkButtonEnabled {
            get { return _isOkButtonEnabled; }
            set { SetProperty(ref _isOkButtonEnabled, value, "IsOkButtonEnabled"); }
        }

        private bool _isSelectLocationDialogVisible;
        public bool IsSelectLocationDialogVisible {
            get { return _isSelectLocationDialogVisible; }
            set { SetProperty(ref _isSelectLocationDialogVisible, value, "IsSelectLocationDialogVisible"); }
        }

        private bool _isLocationReminderDialogVisible;
        public bool IsLocationReminderDialogVisible {
            get { return _isLocationReminderDialogVisible; }
            set { SetProperty(ref _isLocationReminderDialogVisible, value, "IsLocationReminderDialogVisible"); }
        }

        /// <summary>
        /// Always the spinner-down image, whatever the state.
        /// </summary>
        public PbEntryImage LocationDropDownImage {
            get {
                PbEntryImage img = PbEntryImage.SpinnerDown;
                return img;
            }
        }
        #endregion

        /// <summary>
        /// Filled once in the constructor; ProcessMenuCommand matches items by their Text.
        /// </summary>
        public ObservableCollection<HomeMenuItem> HomeMenuList { get; set; }
        /// <summary>
        /// Rebuilt by SetupHomeLayout, one tile per workflow the user may open.
        /// </summary>
        public ObservableCollection<HomeLayoutItem> HomeLayoutList { get; set; }
        /// <summary>
        /// Rows of the locker dashboard, refilled by SetupLockerLayout.
        /// </summary>
        public ObservableCollection<LockerBank> LockerBankList { get; set; }

        ICommand _menuCommand;
        /// <summary>
        /// Each ICommand property here creates its Command on first read and returns that same
        /// instance afterwards.
        /// </summary>
        public ICommand MenuCommand => _menuCommand ?? (_menuCommand = new Command<string>(async (string data) => await ProcessMenuCommand(data)));

        ICommand _openWorkflowCommand;
        public ICommand OpenWorkflowCommand => _openWorkflowCommand ?? (_openWorkflowCommand = new Command<HomeLayoutItem>(async (HomeLayoutItem layoutItem) => await ExecuteWorkflowAsync(layoutItem)));

        /// <summary>
        /// IsBusy serves as a go/no-go flag. It is set true first, and each locker failure branch
        /// sets it false before showing its dialog, so the check before navigation sees true only
        /// when no dialog was shown. Locker checks run in order: network, then the locker plan
        /// feature, then whether any enabled bank is not full. When no layouts are loaded, no page
        /// opens; a sync starts instead.
        /// </summary>
        async Task ExecuteWorkflowAsync(HomeLayoutItem layoutItem) {
            Logger.Log(LogSeverity.INFO, string.Format("Start. Load workflow {0}.{1}", layoutItem.CollectionType, layoutItem.WorkFlowType));
            if (g.Layouts != null && g.Layouts.Count > 0) {
                IsBusy = true;
                // Disable Workflows.
                IsWorkflowEnabled = false;
                if (layoutItem.WorkFlowType == WorkFlowType.LOCKER) {
                    string title = string.Empty, message = string.Empty, okbtn = string.Empty;
                    // Computed before the network check, though only the last branch uses it.
                    List<LockerBank> lockerBanks = RemoveFullLocker(g.EnabledLockerBanks);
                    if (!IsConnectedToNetwork()) {
                        title = TextResources.network_not_connected_title;
                        message = TextResources.login_network_trust_error_message;
                        okbtn = TextResources.button_close;
                        IsBusy = false;
                        await ShowDialog(title, message, okbtn);
                    } else if (!g.CurrentUser.HasILPLockerFeature) {
                        title = TextResources.pb_support_label;
                        message = TextResources.locker_plan_missing;
                        okbtn = TextResources.button_got_it;
                        string connect = TextResources.button_details;
                        IsBusy = false;
                        // Returns true when the user taps the details button, which then opens the
                        // locker details page.
                        bool open = await ShowDialogAccept(title, message, connect, okbtn);
                        if (open)
                            await Navigation.PushAsync(new HtmlPage(TextResources.locker_dialog_title, HtmlContentType.Uri, TextResources.locker_details_url));
                    } else if (lockerBanks.Count == 0) {
                        title = TextResources.rear_locker_full_title;
                        message = TextResources.rear_locker_full_msg;
                        okbtn = TextResources.button_close;
                        IsBusy = false;
                        await ShowDialog(title, message, okbtn);
                    }
                }
                // Still busy here means either a non-locker workflow or a locker workflow that
                // passed every check.
                if (IsBusy)
                    await Navigation.PushAsync(new WorkflowPage(layoutItem.CollectionType, layoutItem.WorkFlowType));
                IsWorkflowEnabled = true;
                IsBusy = false;
            } else {
                Logger.Log(LogSeverity.WARN, "Layouts empty");
                await DoSync();
            }
            Logger.Log(LogSeverity.INFO, "Finish");
        }

        ICommand _barcodeScannedCommand;
        public ICommand BarcodeScannedCommand => _barcodeScannedCommand ?? (_barcodeScannedCommand = new Command<string>(async (string data) => await ExecuteBarcodeScanned(data)));

        /// <summary>
        /// The scanned text goes through the same search path as typed text, tagged as a barcode
        /// scan for tracking.
        /// </summary>
        async Task ExecuteBarcodeScanned(string data) {
            SearchText = data;
            await ExecuteSearchAsync(ScanModeType.BARCODE);
        }

        /// <summary>
        /// Checked by the BackgroundSync loop and cancelled in UnsubscribeMessagesAndEvents.
        /// </summary>
        CancellationTokenSource CancelBackgroundSync { get; set; }

        #region Constructors
        /// <summary>
        /// User settings are loaded before app settings are processed, and both happen before the
        /// background sync and printer connection start on the thread pool without being awaited.
        /// Sync and logout are always in the menu; printers appear only with label printing. Each
        /// item's Text is the resource string that ProcessMenuCommand compares against.
        /// </summary>
        public HomeViewModel(Page page) : base(page) {
            g.HomeViewModelInstance = this;
            CurrentPage = page;
            IsWorkflowEnabled = true;
            Logger.AnalyticsSetEnabled(g.CurrentUser.UserName);
            SettingManager.LoadUserSettings();
            SettingManager.LoadAppSettings();
            SettingManager.ProcessAppSettings();
            CancelBackgroundSync = new CancellationTokenSource();
            Task.Run(() => BackgroundSync());
            Task.Run(() => PrintManager.Current.Connect());
            SubscribeMessagesAndEvents();

            HomeMenuList = new ObservableCollection<HomeMenuItem>();
            HomeLayoutList = new ObservableCollection<HomeLayoutItem>();
            LockerBankList = new ObservableCollection<LockerBank>();
            HomeMenuList.Add(new HomeMenuItem {
                Text = TextResources.menu_about
            });
            HomeMenuList.Add(new HomeMenuItem {
                Text = TextResources.menu_contact_us
            });
            if (g.CurrentUser.HasLabelPrinting) {
                HomeMenuList.Add(new HomeMenuItem {
                    Text = TextResources.menu_printers
                });
            }
            HomeMenuList.Add(new HomeMenuItem {
                Text = TextResources.menu_sync
            });
            HomeMenuList.Add(new HomeMenuItem {
                Text = TextResources.menu_logout
            });
            SetupHomeLayout();
        }

        /// <summary>
        /// Calls CheckIdleTime and then, after a 300000 ms (five minute) delay, calls itself again;
        /// it has no exit path.
        /// </summary>
        async Task LockerRefershToken() {
            CheckIdleTime();
            await Task.Delay(300000);
            await LockerRefershToken();
        }

        /// <summary>
        /// Login and cancellation are checked before each wait. The delay takes no token, so a
        /// cancellation is seen only when the current five-minute wait ends. Login is checked again
        /// after the wait because the user may have logged out meanwhile.
        /// </summary>
        async Task BackgroundSync() {
            while (g.Settings.IsLoggedIn && !CancelBackgroundSync.IsCancellationRequested) {
                await Task.Delay(300000); // 5 Minutes
                Logger.Track("SyncTimer");
                if (IsConnectedToNetwork() && g.Settings.IsLoggedIn)
                    SendMessage(MessageNames.SYNC_TRANS);
            }
        }


        #endregion

        /// <summary>
        /// Runs from the constructor and again on the main thread after server app settings load,
        /// because flags such as PackageCheckpointEnabled decide which tiles exist. Basic receive
        /// adds two tiles, receive and edit, and the rear locker tile always comes last.
        /// </summary>
        private void SetupHomeLayout() {
            LayoutManager.LoadLayouts();
            HomeLayoutList.Clear();
            if (CurrentUser.HasBasicReceive) {
                HomeLayoutList.Add(new HomeLayoutItem(CollectionType.PACKAGE, WorkFlowType.RECEIVE, "home_receive.png", TextResources.home_receive));
                HomeLayoutList.Add(new HomeLayoutItem(CollectionType.PACKAGE, WorkFlowType.UPDATE, "home_update.png", TextResources.home_edit));
            }
            if (CurrentUser.HasDelivery) {
                HomeLayoutList.Add(new HomeLayoutItem(CollectionType.PACKAGE, WorkFlowType.DELIVER, "home_deliver.png", TextResources.home_deliver));
            }
            if (g.Settings.PackageCheckpointEnabled) {
                HomeLayoutList.Add(new HomeLayoutItem(CollectionType.PACKAGE, WorkFlowType.CHECKPOINT, "home_checkpoint.png", TextResources.home_checkpoint));
            }
            if (CurrentUser.HasAsset) {
                HomeLayoutList.Add(new HomeLayoutItem(CollectionType.ASSET, WorkFlowType.UPDATE, "home_assets.png", TextResources.home_assets));
            }
            if (g.IsShowRearLockerOption)
                HomeLayoutList.Add(new HomeLayoutItem(CollectionType.PACKAGE, WorkFlowType.LOCKER, "home_locker.png", TextResources.home_rear_lockers));
        }

        /// <summary>
        /// Without a LockerList it only re-raises IsLockersAvailable. Otherwise it refreshes the
        /// available sizes and rebuilds the header and rows only when some bank has size columns.
        /// With no such bank, the previous rows stay as they are.
        /// </summary>
        public void SetupLockerLayout() {
            if (LockerList == null) {
                OnPropertyChanged("IsLockersAvailable");
                return;
            }
            var LB = UpdateAvailableLockerSizes(g.EnabledLockerBanks);
            // The first bank with a non-empty SizeColumns supplies the header labels for the whole
            // dashboard.
            LockerBank eb = LB.Find(o => o.SizeColumns != null && o.SizeColumns.Count > 0);
            if (eb != null) {
                List<string> columnNames = eb.SizeColumns;
                SetupLockersHeader(columnNames);
                LockerBankList.Clear();
                // Banks with neither AvailableLockers nor LockerCount are dropped before the rows
                // are filled.
                LB.RemoveAll(o => o.AvailableLockers == null && o.LockerCount == null);
                foreach (LockerBank lb in LB) {
                    LockerBankList.Add(lb);
                }

                OnPropertyChanged("IsLockerDashBoardReady");
                OnPropertyChanged("IsLockersAvailable");
                OnPropertyChanged("LockerDashboardHeight");
            } else {
                OnPropertyChanged("IsLockersAvailable");
                OnPropertyChanged("IsLockerDashBoardReady");
            }
        }
        /// <summary>
        /// Builds one 40-unit row with one more column than there are names. The first column is
        /// 100 units wide and unlabeled; the rest are 1-star columns that share the remaining width
        /// equally. For example, three size names give four columns, and each named column gets a
        /// third of the width left after the first 100.
        /// </summary>
        private void SetupLockersHeader(List<string> colNames) {

            this.LockerHeader.Children.Clear();
            LockerHeader.ColumnSpacing = 0;
            LockerHeader.RowSpacing = 0;
            LockerHeader.RowDefinitions = new RowDefinitionCollection();
            LockerHeader.ColumnDefinitions = new ColumnDefinitionCollection();
            LockerHeader.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(40, GridUnitType.Absolute) });
            for (int ii = 0; ii < colNames.Count + 1; ii++) {
                Label label = new Label() { VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start };
                label.MinimumWidthRequest = 40;
                Label cellLabel = label;
                if (ii == 0) {
                    LockerHeader.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100, GridUnitType.Absolute) });
                } else {
                    LockerHeader.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                    // The label index is offset by one because column 0 carries no name; a null
                    // name shows as empty.
                    cellLabel.Text = colNames.ElementAt(ii - 1) ?? "";
                    cellLabel.HorizontalTextAlignment = TextAlignment.Center;
                }
                cellLabel.Style = (Style)App.Current.Resources["boldTextStyle"];
                LockerHeader.Children.Add(cellLabel, ii, 0);
            }
        }

        #region Menu & Search

        HomeMenuItem _itemSelected;
        public HomeMenuItem ItemSelected {
            get { return _itemSelected; }

            set {
                // Work is done only when SetProperty returns true, so picking the item that is
                // already selected does nothing.
                bool retVal = SetProperty(ref _itemSelected, value, "ItemSelected");
                if (retVal) {
                    // Hide menu and process selected menu item if any.
                    IsOverflowMenuVisible = false;
                    if (value != null) {
                        // Called without await, so the setter returns before the page push or
                        // logout finishes.
                        ProcessMenuCommand(value.Text);
                    }
                }
            }
        }

        ICommand _searchCommand;
        public ICommand SearchCommand => _searchCommand ?? (_searchCommand = new Command(async () => await ExecuteSearchAsync()));

        /// <summary>
        /// SearchText is wrapped in a ZXing result with the All_1D format, so WorkflowPage receives
        /// typed or scanned text the same way. The result must be built before HideSearch, because
        /// HideSearch sets SearchText to null.
        /// </summary>
        async Task ExecuteSearchAsync(ScanModeType scanMode = ScanModeType.SEARCH) {
            var scanResult = new ZXing.Result(SearchText, null, null, ZXing.BarcodeFormat.All_1D);
            HideSearch();
            Logger.Track("Search.Package.TrackingNumber", NameValue.TrackingNumber(scanResult.Text), NameValue.ScanMode(scanMode));
            await Navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, WorkFlowType.UPDATE, scanResult));
        }

        ICommand _scanCommand;
        public ICommand ScanCommand => _scanCommand ?? (_scanCommand = new Command(async () => await ExecuteScanAsync()));

        async Task ExecuteScanAsync() {
            await PushPage(new ScanPage());
        }

        ICommand _searchByRecipientCommand;
        public ICommand SearchByRecipientCommand => _searchByRecipientCommand ?? (_searchByRecipientCommand = new Command(async () => await ExecuteSearchByRecipientAsync()));

        /// <summary>
        /// Opens the recipient search on the recipient_id field, seeded with the current
        /// SearchText; the search box is hidden only after PushPage returns.
        /// </summary>
        async Task ExecuteSearchByRecipientAsync() {
            Logger.Track("Search.Package.Recipient", NameValue.Name(SearchText));
            SearchByName = true;
            MobilePopupList layoutfield = new MobilePopupList();
            layoutfield.FieldName = "recipient_id";
            layoutfield.ValueField = "";
            layoutfield.Caption = TextResources.form_recipient_lbl;
            await PushPage(new SearchPage(layoutfield, true, SearchText));
            HideSearch();
        }
        #endregion

        #region Subscribe to Messages and Events

        /// <summary>
        /// Both messages are subscribed with this instance as subscriber, so
        /// UnsubscribeMessagesAndEvents must run to detach them. Locker updates are handed to the
        /// main thread because SetupLockerLayout changes UI elements.
        /// </summary>
        void SubscribeMessagesAndEvents() {
            MessagingCenter.Subscribe<Application>(this, MessageNames.SYNC_TRANS.ToString(), async (Application sender) => {
                await DoSyncTrans();
            });
            MessagingCenter.Subscribe<Application>(this, MessageNames.LOCKER_BANKS_UPDATED.ToString(), async (Application sender) => {
                Device.BeginInvokeOnMainThread(() => SetupLockerLayout());
            });
            SubscribeConnectivityEvents();
        }

        /// <summary>
        /// Also cancels the background sync loop, so it should run when the home screen is torn
        /// down.
        /// </summary>
        public void UnsubscribeMessagesAndEvents() {
            MessagingCenter.Unsubscribe<Application>(this, MessageNames.SYNC_TRANS.ToString());
            MessagingCenter.Unsubscribe<Application>(this, MessageNames.LOCKER_BANKS_UPDATED.ToString());
            UnsubscribeConnectivityEvents();
            CancelBackgroundSync?.Cancel();
        }

        void SubscribeConnectivityEvents() {
            CrossConnectivity.Current.ConnectivityChanged += ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged += ConnectivityTypeChanged;
        }

        void UnsubscribeConnectivityEvents() {
            CrossConnectivity.Current.ConnectivityChanged -= ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged -= ConnectivityTypeChanged;
        }

        /// <summary>
        /// Both connectivity events lead to the same check, so a change of network type alone can
        /// also start a sync.
        /// </summary>
        void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e) {
            CheckConnectivityAndInitiateSync();
        }

        void ConnectivityTypeChanged(object sender, ConnectivityTypeChangedEventArgs e) {
            CheckConnectivityAndInitiateSync();
        }

        /// <summary>
        /// If connect, initiate SYNC_TRANS.
        /// </summary>
        void CheckConnectivityAndInitiateSync() {
            var connectionTypes = "";
            IConnectivity connectivity = CrossConnectivity.Current;
            foreach (var connectiontype in connectivity.ConnectionTypes)
                connectionTypes = string.Format("{0} {1}", connectionTypes, connectiontype);
            // The message comes back to this class's SYNC_TRANS subscription, which syncs only
            // when nothing is queued.
            if (connectivity.IsConnected)
                SendMessage(MessageNames.SYNC_TRANS);
        }
        #endregion

        #region Location

        ICommand _selectLocationCommand;
        public ICommand SelectLocationCommand => _selectLocationCommand ?? (_selectLocationCommand = new Command(async () => await ExecuteSelectLocationAsync()));

        /// <summary>
        /// Users not allowed all locations get no picker; the call does nothing for them.
        /// </summary>
        async System.Threading.Tasks.Task ExecuteSelectLocationAsync() {
            if (g.CurrentUser.AllowAllLocations) {
                MobilePopupList layoutfield = new MobilePopupList();
                layoutfield.FieldName = "LocationBuilding";
                layoutfield.ValueField = "";
                layoutfield.Caption = TextResources.multi_location_title;
                await PushPage(new SearchPage(layoutfield, true));
            }
        }

        ICommand _saveLocationCommand;
        public ICommand SaveLocationCommand => _saveLocationCommand ?? (_saveLocationCommand = new Command<string>(async (string data) => await ExecuteSaveLocationCommand()));

        /// <summary>
        /// A null LocationDD saves nothing, but the dialog is hidden either way.
        /// </summary>
        async Task ExecuteSaveLocationCommand() {
            SaveLocation(LocationDD);
            IsSelectLocationDialogVisible = false;
        }

        /// <summary>
        /// With a location already set, the choice is saved at once. Otherwise it is staged in
        /// LocationDD for the select-location dialog, and OK is enabled.
        /// </summary>
        public void SetSelectedLocation(DropdownData dd) {
            if (LocationID != null) {
                SaveLocation(dd);
            } else {
                LocationDD = dd;
                OnPropertyChanged("EntryLocationName");
                IsOkButtonEnabled = true;
            }
        }

        /// <summary>
        /// Besides updating and saving the user, it resets the sticky location and the manifest
        /// location filter to the new value.
        /// </summary>
        void SaveLocation(DropdownData dd) {
            if (dd == null)
                return;
            LocationID = dd.Value;
            LocationFullName = dd.DisplayText1;
            g.SaveCurrentUser();
            LocationManager.ResetStickyLocationID(dd.Value);
            ManifestManager.ResetLocationFilter();
        }

        /// <summary>
        /// Cases with nothing selected: users allowed all locations get the select dialog, and
        /// others get their first assigned id, so [7, 9] selects 7. With a selection: turning off
        /// the feature clears it, and an id not assigned to the user is replaced, so 12 with [7, 9]
        /// becomes 7. Nothing changes when the feature is on but no locations exist and nothing is
        /// selected.
        /// </summary>
        internal void CheckLocationFeature()
        {
            Logger.Log(LogSeverity.DEBUG, $"Setting.LocationID: {LocationID}");
            if (!IsDataLoadedFromDb)
                return;
            if (LocationID == null)
            {
                if (g.Settings.PackageLocationEnabled && LocationManager.HasLocations)
                {
                    if (g.CurrentUser.AllowAllLocations)
                    {
                        Logger.Log(LogSeverity.DEBUG, "Show Select Location dialog");
                        IsSelectLocationDialogVisible = true;
                    }
                    else if (g.CurrentUser.LocationIDs.Any())
                    {
                        LocationID = g.CurrentUser.LocationIDs[0];
                        UpdateLocationName();
                    }
                }
            }
            else
            {
                // Clearing saves settings here; the name is refreshed below in every branch with a
                // starting selection.
                if (!g.Settings.PackageLocationEnabled || !LocationManager.HasLocations)
                {
                    Logger.Log(LogSeverity.DEBUG, $"Clear Selected Location. PackageLocationEnabled: {g.Settings.PackageLocationEnabled} HasLocations: {LocationManager.HasLocations}");
                    LocationID = null;
                    g.SaveSettings();
                }
                else if (g.CurrentUser.LocationIDs.Any())
                {
                    List<int> locIDs = g.CurrentUser.LocationIDs;
                    bool ret = locIDs.Contains((int)LocationID);
                    if (!ret)
                        LocationID = g.CurrentUser.LocationIDs[0];
                }
                UpdateLocationName();
            }
        }

        /// <summary>
        /// A missing or deleted location is removed from the user's ids, and an empty list then
        /// grants AllowAllLocations. The selection is cleared and CheckLocationFeature runs again,
        /// which may pick the next id and call back here. Each round removes one id, so the loop
        /// ends at a valid location or an empty list.
        /// </summary>
        public void UpdateLocationName()
        {
            Location location = LocationManager.GetLocation(LocationID);
            if (location == null || location.IsDeleted)
            {
                g.CurrentUser.LocationIDs?.RemoveAll(o => o == LocationID);
                if (!g.CurrentUser.LocationIDs.Any())
                    g.CurrentUser.AllowAllLocations = true;
                g.SaveCurrentUser();
                LocationID = null;
                LocationDD = null;
                OnPropertyChanged("EntryLocationName");
                CheckLocationFeature();
            }
            else
            {
                LocationFullName = location.FullName;
                // The location reminder is held back while the maintenance alert is due;
                // ExecuteShowMaintenanceAlertCommand shows it after that alert is dismissed.
                if (!g.IsLocationReminderDialogClosed && !g.PlannedMaintenance.ShowMaintenanceAlert) // only one should be visible at a time
                {
                    ShowLocationReminder();
                }
            }
        }

        /// <summary>
        /// The reminder stays up for 2000 ms; only then is g.IsLocationReminderDialogClosed set, so
        /// it appears once.
        /// </summary>
        void ShowLocationReminder()
        {
            if (LocationID != null)
            {
                IsLocationReminderDialogVisible = true;
                Task.Delay(2000).ContinueWith(obj => {
                    IsLocationReminderDialogVisible = false;
                    g.IsLocationReminderDialogClosed = true;
                });
            }
        }

        #endregion
        #region Show Hero Message

        private bool _isHeroMessageDialogVisible;
        public bool IsHeroMessageDialogVisible {
            get { return _isHeroMessageDialogVisible; }
            set { SetProperty(ref _isHeroMessageDialogVisible, value, "IsHeroMessageDialogVisible"); }
        }

        /// <summary>
        /// Each hero message counts as present when its title resource has a value.
        /// </summary>
        public bool IsHeroMessage1Visible { get => Util.HasValue(TextResources.hero_message1_title); }
        public bool IsHeroMessage2Visible { get => Util.HasValue(TextResources.hero_message2_title); }
        public bool IsHeroMessage3Visible { get => Util.HasValue(TextResources.hero_message3_title); }
        public bool HasHeroMessages { get => (IsHeroMessage1Visible || IsHeroMessage2Visible || IsHeroMessage3Visible); }

        /// <summary>
        /// Formatting and lowering leave the fixed name unchanged; it is the user-setting key for
        /// the acknowledged hero version.
        /// </summary>
        internal string GetSettingNameHomeHeroMessageGotItVersion() {
            var settingName = string.Format("{0}", "mobile_home_hero_message_got_it_version")
                                       .ToLower();

            return settingName;
        }

        ICommand _gotItHeroMessageCommand;
        public ICommand GotItHeroMessageCommand => _gotItHeroMessageCommand ?? (_gotItHeroMessageCommand = new Command(async () => await ExecuteGotItHeroMessageAsync()));
        /// <summary>
        /// Stores the current hero_version under the user setting, so ShowHeroMessageDialog stays
        /// quiet until hero_version changes.
        /// </summary>
        async Task ExecuteGotItHeroMessageAsync() {
            IsHeroMessageDialogVisible = false;
            ActionToolbar.Show = false;
            g.IsHeroMessageDialogClosed = true;
            //save the hero message version so it isn't shown again during this version of the app, unless they clear the app's data using the Android Settings.           
            var heroMessageVersion = TextResources.hero_version;
            SettingManager.SetUserSetting(GetSettingNameHomeHeroMessageGotItVersion(), heroMessageVersion);
            await SettingManager.SaveUserSettings(true);
        }


        ICommand _remindLaterHeroMessageCommand;
        public ICommand RemindLaterHeroMessageCommand => _remindLaterHeroMessageCommand ?? (_remindLaterHeroMessageCommand = new Command(async () => await ExecuteReminderLaterHeroMessageAsync()));
        /// <summary>
        /// Stores nothing, so only the in-memory g.IsHeroMessageDialogClosed flag keeps the dialog
        /// hidden.
        /// </summary>
        async Task ExecuteReminderLaterHeroMessageAsync() {
            IsHeroMessageDialogVisible = false;
            ActionToolbar.Show = false;
            g.IsHeroMessageDialogClosed = true;
        }

        /// <summary>
        /// The stored version defaults to empty. For example, stored "3" against hero_version "4"
        /// shows the dialog when a message exists and it was not closed; after Got it stores "4",
        /// it is not shown. The toolbar is shown whenever the dialog is visible, even when it was
        /// already visible before.
        /// </summary>
        internal void ShowHeroMessageDialog() {
            var grayMark = string.Empty; var setting = SettingManager.GetUserSetting(GetSettingNameHomeHeroMessageGotItVersion(), grayMark);
            grayMark = setting;
            if (grayMark != TextResources.hero_version &&
                HasHeroMessages && !g.IsHeroMessageDialogClosed) {
                IsHeroMessageDialogVisible = true;
            }
            if (IsHeroMessageDialogVisible)
                ActionToolbar.Show = true;
        }
        #endregion

        private void HideSearch() {
            IsSearchVisible = false;
            SearchText = null;
        }

        /// <summary>
        /// Dispatch matches the displayed resource text. Sync shows progress and then posts
        /// SYNC_COMPLETE; text equal to the user's full name does nothing, and any other unknown
        /// text gets a not-implemented dialog.
        /// </summary>
        public async Task ProcessMenuCommand(string menuName) {
            if (menuName == TextResources.menu_about) {
                await Navigation.PushAsync(new AboutPage());

            } else if (menuName == TextResources.menu_contact_us) {
                await Navigation.PushAsync(new ContactUsPage());

            } else if (menuName == TextResources.menu_printers) {
                await Navigation.PushAsync(new PrintersPage(isBackPage: true));

            } else if (menuName == TextResources.menu_logout) {
                await Logout();

            } else if (menuName == TextResources.menu_sync) {
                await DoSyncTrans(showProgressBar: true);
                SendMessage(MessageNames.SYNC_COMPLETE);
                return;

            } else if (menuName != CurrentUser.FullName) {
                await ShowDialog("Not Implemented", "This feature is not yet implemented.", TextResources.button_close);
            }
        }
        async Task DoSyncTrans(bool showProgressBar) {
            // The menu sync runs at once, without the queue-count check, and tells the user when
            // there is no network.
            if (showProgressBar) ShowProcessingDialog(TextResources.sync_progress, true);
            await DoSyncTrans(true, 0);
            if (showProgressBar) ShowProcessingDialog(TextResources.sync_progress, false);
        }

        /// <summary>
        /// Used for message-driven syncs: it runs only with an empty sync queue and then asks for a
        /// locker dashboard refresh. When a sync is queued, the request is dropped, not deferred.
        /// </summary>
        async Task DoSyncTrans() {
            if (SyncManager.SyncQueueCount < 1) {
                await DoSyncTrans(false, 0);
                SendUpdateLockerDashboardMessage();
            } else {
                // busy doing something else
            }
        }

        /// <summary>
        /// The erase check runs first, because an erase sets the sync flags that the next step
        /// reads. A required sync takes precedence over a database load, and either one is followed
        /// by a location name refresh. Server app settings load afterwards; their flag is cleared
        /// only on success, so a failure is retried on the next run.
        /// </summary>
        public async Task CheckForSyncAndLoad() {
            IsCheckForSyncAndLoadRunning = true;
            IsWorkflowEnabled = false;
            IsBusy = true;
            bool loadRequired = false;
            DecodeManager.Init();
            await CheckAndEraseData();

            // An empty status list is taken as a sign that the in-memory data was never loaded.
            if (g.Statuses == null || g.Statuses.Count == 0) {
                FensaZo.Shared.BL.Logger.Log("HomeView.OnResume", LogSeverity.DEBUG, "No Statuses in memory. Loading DB required.");
                loadRequired = true;
            }

            if (g.Settings.IsSyncRequired || g.Settings.IsSyncSystemDataRequired) {
                IsGettingDeviceReady = true;
                await DoSync();
                IsGettingDeviceReady = false;
                UpdateLocationName();
            } else {
                // With no sync due and statuses already in memory, nothing is reloaded.
                if (loadRequired) {
                    await LoadFromDB();
                    SendSyncTransMessage();
                    UpdateLocationName();
                }
            }
            IsDataLoadedFromDb = true;
            IsBusy = false;
            IsWorkflowEnabled = true;

            // let's try to load some user settings
            if (g.Settings.IsLoadAppSettingsFromServerRequired) {
                var success = await LoadSettingsAndCustomData(progressReporter);
                if (success == true) {
                    g.Settings.IsLoadAppSettingsFromServerRequired = false;
                    g.SaveSettings();
                }
            }

            // A final SyncProgress(true) is reported to the progress reporter when one is set.
            if (progressReporter != null) {
                SyncProgress progress = new SyncProgress(true);
                ((IProgress<SyncProgress>)progressReporter).Report(progress);
            }

            IsCheckForSyncAndLoadRunning = false;
        }

        /// <summary>
        /// Each step runs only if the previous one succeeded: app settings, then user settings,
        /// then custom data, then the device name save. The tile rebuild is queued on the main
        /// thread and not awaited. The result reflects only the three loads, not the device name
        /// save.
        /// </summary>
        public async Task<bool> LoadSettingsAndCustomData(IProgress<SyncProgress> progressReporter) {
            var success = false;
            success = await SyncManager.LoadAppSettings(progressReporter);
            if (success == true) {
                SettingManager.ProcessAppSettings();
                CheckLocationFeature();
                Device.BeginInvokeOnMainThread(() => SetupHomeLayout());
                success = await SyncManager.LoadUserSettings(progressReporter);
            }
            if (success == true) {
                success = await SyncManager.LoadCustomData(progressReporter);
            }
            if (success == true) {
                await AirWatchClient.SaveDeviceName();
            }
            return success;
        }

        ICommand _showMaintenanceAlertCommand;
        public ICommand ShowMaintenanceAlertCommand => _showMaintenanceAlertCommand ?? (_showMaintenanceAlertCommand = new Command<string>(async (string data) => await ExecuteShowMaintenanceAlertCommand()));

        /// <summary>
        /// Runs only while the alert is due and not yet closed. The same-day text gives start time,
        /// end time and end date. When the end's day-of-month differs from the start's, the longer
        /// text adds the start date. Closing the alert then lets the location reminder show.
        /// </summary>
        public async Task ExecuteShowMaintenanceAlertCommand() {
            if (!g.PlannedMaintenance.IsAlertClosed && g.PlannedMaintenance.ShowMaintenanceAlert) {
                var startTime = Util.GetFormattedTime(g.PlannedMaintenance.StartDate, true, false);
                var startDate = Util.GetFormattedDate(g.PlannedMaintenance.StartDate, false, true, false);
                var endTime = Util.GetFormattedTime(g.PlannedMaintenance.EndDate, true, false);
                var endDate = Util.GetFormattedDate(g.PlannedMaintenance.EndDate, false, false, false);
                var message = string.Format(TextResources.planned_maintenance_same_day_text, startTime, endTime, endDate);
                if (g.PlannedMaintenance.EndDate.Day != g.PlannedMaintenance.StartDate.Day) {
                    message = String.Format(TextResources.planned_maintenance_different_days_text, startTime, startDate, endTime, endDate);
                }

                await ShowDialog(TextResources.planned_maintenance_title, message, TextResources.button_got_it);
                g.PlannedMaintenance.IsAlertClosed = true;
                ShowLocationReminder();
            }
        }

        /// <summary>
        /// Check to erase device data if the tenant or locale has changed from the previous session.
        /// </summary>
        public async Task CheckAndEraseData() {
            // Checks run in order: explicit erase flag, then tenant change, then locale change. A
            // tenant change is detected only when a previous subscription id exists. A locale
            // change erases nothing; it only marks system data for a sync. The current locale is
            // written into settings before the comparison.
            bool eraseRequired = false;
            g.Settings.Locale = App.Locale;

            if (g.Settings.IsEraseDataRequired) {
                eraseRequired = true;
            } else if (g.Settings.LastSubscriptionID != null && g.Settings.SubscriptionID != g.Settings.LastSubscriptionID) {
                FensaZo.Shared.BL.Logger.Log(LogSeverity.WARN, "TENANT CHANGED from " + g.Settings.LastSubscriptionID + " to " + g.Settings.SubscriptionID + ". Erase required.");
                Logger.Track("Login.TenantChanged", NameValue.SubscriptionID(g.Settings.SubscriptionID), NameValue.LastSubscriptionID(g.Settings.LastSubscriptionID));
                eraseRequired = true;
            } else if (g.Settings.LastLocale != null && g.Settings.Locale != g.Settings.LastLocale) {
                FensaZo.Shared.BL.Logger.Log(LogSeverity.DEBUG, "LOCALE CHANGED from " + g.Settings.LastLocale + " to " + g.Settings.Locale + ". SyncSystemData required.");
                g.Settings.IsSyncSystemDataRequired = true;
                g.SaveSettings();
            }
            if (eraseRequired) {
                ShowProcessingDialog(TextResources.sync_erasing_data);
                EraseLocalData();
                // A fixed three-second pause keeps the erasing dialog on screen after the erase.
                await Task.Delay(3000);
                HideProcessingDialog();
            }
        }

        private void EraseLocalData() {
            FensaZo.Shared.BL.Logger.Log("HomeView.EraseLocalData", LogSeverity.DEBUG, "Erasing DB");
            DataManager.EraseLocalData();
            // The current user is saved again under its server id (User's key), with the location
            // its sign-in gave (UpdateLocationName drops it after the sync if it is gone), and the
            // settings are set so that the next load needs a full sync from the initial date.
            // LastSubscriptionID is cleared, so the tenant check will not fire again until it is
            // set anew.
            g.SaveCurrentUser();
            // The in-memory caches are emptied to match the erased database.
            g.Carriers.Clear();
            g.ActiveAssetAlerts.Clear();
            g.AppSettings.Clear();
            g.UserSettings.Clear();
            g.Settings.LastEnvironment = Environments.UNDEFINED;
            g.Settings.LastSubscriptionID = null;
            g.Settings.AirWatchDeviceName = null;
            g.Settings.IsEraseDataRequired = false;
            // These flags make CheckForSyncAndLoad take its full-sync branch, since it calls the
            // erase check before reading them.
            g.Settings.IsSyncRequired = true;
            g.Settings.IsSyncSystemDataRequired = true;
            g.Settings.LastSyncDate = Util.InitialDate;
            g.SaveSettings();
            FensaZo.Shared.BL.Logger.Log("HomeView.EraseLocalData", LogSeverity.DEBUG, "Last Sync Date reset to: {0}", g.Settings.LastSyncDate);
        }

        /// <summary>
        /// Loads through SyncManager, then raises RefreshUiEvent. The handler is copied to a local
        /// first, so the null check and the call see the same delegate.
        /// </summary>
        protected async Task LoadFromDB() {
            await SyncManager.LoadFromDB(progressReporter);
            var handler = RefreshUiEvent;
            if (handler != null) {
                Logger.Log("BaseActivity.LoadFromDB", LogSeverity.INFO, "Invoking RefreshUiEvent");
                handler(this, new EventArgs());
            }
        }

    }
}

/*
 * Backs a searchable pick-list page. The constructor chooses a lookup source and seed groups from
 * the field's name. Init fills the first groups of recents, suggestions, asset recipients or
 * locations, or else a flat list. Each change to SearchText starts a throttled, cancellable query
 * whose starts-with and contains results replace both lists. Lists are filled from background
 * tasks but changed on the main thread, and the visibility properties, which are computed from the
 * lists, are raised by hand. Choosing a row, clearing the selection, scanning a barcode or
 * confirming locker banks writes the choice into shared g state and closes the page; two sentinel
 * Values mark special rows, Int32.MinValue for clear selection and Int32.MinValue + 1 for the
 * unselectable no-results row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class SearchViewModel : ViewModelBase
    {
        #region Member variables

        /// <summary>
        /// Cap passed to every lookup query. GetFilteredList also uses it to decide whether a
        /// contains query is still needed after the starts-with query.
        /// </summary>
        private const int RESULT_SIZE_LIMIT = 50;
        private string _searchText;
        private bool _isLockerField;
        private bool _addButtonEnabled;
        private bool _addButtonVisible;
        /// <summary>
        /// Row count recorded after the last batch was added to MatchList; IsSearchListVisible is
        /// derived from this field rather than from the collection.
        /// </summary>
        private int MatchListCount;
        private bool _isSearchLocationHintTextVisible;
        private bool _isClearSelectionButtonVisible;
        private bool _isRearLocker;
        private ICommand _addContactCommand;
        private ICommand _itemSelectedCommand;
        private ICommand _barcodeScannedCommand;
        private ICommand _closeSearchLocationHintCommand;
        private ICommand _clearSelectionButtonCommand;
        /// <summary>
        /// Debounce delay before a typed search runs; Init replaces this default with a value based
        /// on the lookup size.
        /// </summary>
        private int TypeAheadThrottleTimeMs = 200;
        /// <summary>
        /// throttleCts cancels a pending debounce delay and searchCts cancels a search already
        /// running; each is replaced by a new source after being cancelled rather than reused.
        /// </summary>
        private CancellationTokenSource throttleCts = new CancellationTokenSource();
        private CancellationTokenSource searchCts = new CancellationTokenSource();
        /// <summary>
        /// LastItemInList and LastItemDisappearing together let IsScrolledToLastItem tell when the
        /// view has scrolled to the end of the results.
        /// </summary>
        private DropdownData _lastItemInList;
        private DropdownData _lastItemDisappearing;
        /// <summary>
        /// Set only for recipient or assigned fields when location filtering applies; when
        /// non-null, Init and searches show a group for the user's location, plus an all-locations
        /// group if allowed, instead of a flat list.
        /// </summary>
        private int? LocationID = null;
        /// <summary>
        /// Field name from the popup, except that every name beginning with custom_ is collapsed to
        /// exactly custom_, so the switch and later checks treat all custom fields alike.
        /// </summary>
        private string FieldName = string.Empty;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the search text. As user types, results are filtered.
        /// </summary>
        /// <value>The search text.</value>
        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                _searchText = _searchText?.Trim();
                SetProperty(ref _searchText, value);

                // Run this off the main thread so the UI is not blocked.
                Task.Run(() => DoSearch(value));
            }
        }

        /// <summary>
        /// Debounces typing: each call swaps in a fresh throttleCts and cancels the old one, so
        /// only the last call within the delay window sees its Task.Delay complete. A cancelled
        /// delay fails the OnlyOnRanToCompletion condition and its continuation never runs. For
        /// example, typing a, ab and abc 100 ms apart with a 500 ms delay leads to a single search,
        /// for abc.
        /// </summary>
        private void DoSearch(string value)
        {
            var cts = Interlocked.Exchange(ref this.throttleCts, new CancellationTokenSource());
			cts.Cancel();

			// The delay reads throttleCts after the exchange, so it uses the new source, which the
			// next keystroke will cancel.
			Task.Delay(TimeSpan.FromMilliseconds(TypeAheadThrottleTimeMs), throttleCts.Token)
				.ContinueWith(async (t) =>
				{
					// First stop any task that may be running
					searchCts.Cancel();

                    // Cancelling the previous searchCts makes a running SearchTextChanged return
                    // at its next cancellation check, so results of an older query are dropped
                    // instead of being added.
                    try
                    {
                        searchCts = new CancellationTokenSource();
                        await SearchTextChanged(value, searchCts).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // Errors from the search are logged and not rethrown; nothing is shown to
                        // the user.
                        Logger.LogError(e);
                    }
				}, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Current);
        }


        /// <summary>
        /// Gets or sets a value indicating whether the search list is for a locker.
        /// </summary>
        /// <value><c>true</c> if this list is for a locker; otherwise, <c>false</c>.</value>
        public bool IsLockerField
        {
            get
            {
                return _isLockerField;
            }
            set
            {
                SetProperty(ref _isLockerField, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the add button is enabled.
        /// </summary>
        /// <value><c>true</c> if add button enabled; otherwise, <c>false</c>.</value>
        public bool AddButtonEnabled
        {
            get { return _addButtonEnabled; }
            set { SetProperty(ref _addButtonEnabled, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the add button is visible.
        /// </summary>
        /// <value><c>true</c> if add button visible; otherwise, <c>false</c>.</value>
        public bool AddButtonVisible
        {
            get { return _addButtonVisible; }
            set { SetProperty(ref _addButtonVisible, value); }
        }

        /// <summary>
        /// Gets a value indicating if the matchlist is visible
        /// </summary>
        /// <value><c>true</c> if add list visible; otherwise, <c>false</c>.</value>
        public bool IsSearchListVisible
        {
            // There is no setter to raise a change for this property; AddToMatchList raises it
            // after MatchListCount is updated.
            get { return MatchListCount > 0; }
        }

        /// <summary>
        /// Gets a value indicating if the grouped matchlist is visible
        /// </summary>
        /// <value><c>true</c> if grouped list visible; otherwise, <c>false</c>.</value>
        public bool IsGroupedSearchListVisible
        {
            // Computed from GroupedList, so the clear and add methods raise its change
            // notification themselves.
            get { return GroupedList.Count > 0; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:FensaZo.Shared.UI.SearchViewModel"/> is search location hint text visible.
        /// </summary>
        /// <value><c>true</c> if is search location hint text visible; otherwise, <c>false</c>.</value>
        public bool IsSearchLocationHintTextVisible
        {
            get
            {
                return _isSearchLocationHintTextVisible;
            }
            set
            {
                SetProperty(ref _isSearchLocationHintTextVisible, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:FensaZo.Shared.UI.SearchViewModel"/> is clear selection button visible.
        /// </summary>
        /// <value><c>true</c> if is clear selection button visible; otherwise, <c>false</c>.</value>
        public bool IsClearSelectionButtonVisible
        {
            get
            {
                return _isClearSelectionButtonVisible;
            }
            set
            {
                SetProperty(ref _isClearSelectionButtonVisible, value);
            }
        }

        /// <summary>
        /// Set to true only by the constructor, for the assigned_locker field.
        /// </summary>
        public bool IsRearLocker
        {
            get
            {
                return _isRearLocker;
            }
            set
            {
                SetProperty(ref _isRearLocker, value);
            }
        }

        /// <summary>
        /// When true, searches set IsBusy. Init turns it on for lookups of over 2000 items, and
        /// SearchTextChanged turns it off once a search finishes in under 500.
        /// </summary>
        private bool ShowBusyIndicator { get; set; }

        /// <summary>
        /// Popup description; its FieldName, display flags, FormItem and data source decide which
        /// lookup and groups are built.
        /// </summary>
        private MobilePopupList Field { get; set; }

        private ILookupData LookupData { get; set; }

        /// <summary>
        /// First group shown, usually recents. Init reassigns both groups for location and locker
        /// bank fields, and ProcessLocker reads Group2 to find the ticked banks.
        /// </summary>
        private List<DropdownData> Group1 { get; set; }

        private List<DropdownData> Group2 { get; set; }

        public DropdownData LastItemInList
        {
            get { return _lastItemInList; }
            set { _lastItemInList = value; }
        }

        public DropdownData LastItemDisappearing
        {
            get { return _lastItemDisappearing; }
            set { _lastItemDisappearing = value; }
        }

        /// <summary>
        /// Distinct recipient IDs from the current asset group, filled only for the deliveredTo
        /// popup of the assigned field; Init shows these contacts as their own group.
        /// </summary>
        private List<int?> AssetRecipientIDs { get; set; }

        public ObservableCollectionFast<DropdownData> MatchList { get; set; }

        public ObservableCollectionFast<GroupedDropDownData> GroupedList { get; set; }

        #endregion

        #region Commands

        /// <summary>
        /// Gets the add contact command.
        /// </summary>
        /// <value>The add contact command.</value>
        public ICommand AddContactCommand
        {
            get
            {
                return _addContactCommand ??
                       (_addContactCommand = new Command<string>(async (string data) => await ExecuteAddContactCommand(data)));
            }
        }

        /// <summary>
        /// Recipient and assigned fields first check ContactManager.IsRecipientsFull. When the list
        /// is full, a dialog whose message is formatted with g.Settings.RecipientsLimitCount is
        /// shown and no page is pushed. Otherwise KeepOpen is set while the AddContactPage,
        /// prefilled with the typed name, is on screen.
        /// </summary>
        private async Task ExecuteAddContactCommand(string name)
        {
            bool showAddContact = true;
            if ((Field.FieldName.Equals("recipient_id") ||
                Field.FieldName.Equals("assigned_id")))
            {
                if (ContactManager.IsRecipientsFull())
                {
                    showAddContact = false;
                    string messageTemplate = TextResources.add_contact_recipient_list_full_message;
                    string message = String.Format(messageTemplate, g.Settings.RecipientsLimitCount);
                    string title = TextResources.add_contact_recipient_list_full_title;
                    await ShowDialog(title, message, TextResources.button_close);
                }
            }
            if (showAddContact)
            {
                KeepOpen = true;
                AddContactPage page = new AddContactPage(Field.FieldName, name);
                page.Disappearing += OnPage2Disappearing;
                await PushPage(page, true);
            }
        }
        
        /// <summary>
        /// Runs when the add-contact page goes away: it clears KeepOpen and unsubscribes itself, so
        /// it runs only once per pushed page.
        /// </summary>
        private void OnPage2Disappearing(object sender, EventArgs eventArgs)
        {
            KeepOpen = false;
            ((Page) sender).Disappearing -= OnPage2Disappearing;
        }        

        /// <summary>
        /// Gets the item selected command.
        /// </summary>
        /// <value>The item selected command.</value>
        public ICommand ItemSelectedCommand
        {
            get
            {
                return _itemSelectedCommand ??
                       (_itemSelectedCommand = new Command<DropdownData>(async (DropdownData data) => await ExecuteItemSelectedCommand(data)));
            }
        }

        /// <summary>
        /// The page closes only when ProcessSelectItem accepts the row; tapping the no-results row
        /// leaves the page open.
        /// </summary>
        private async Task ExecuteItemSelectedCommand(DropdownData dd)
        {
            var result = ProcessSelectItem(dd);
			if (result)
			{
				await ClosePage();
			}
        }

        /// <summary>
        /// Gets the barcode scanned command.
        /// </summary>
        /// <value>The barcode scanned command.</value>
        public ICommand BarcodeScannedCommand
        {
            get
            {
                return _barcodeScannedCommand ??
                       (_barcodeScannedCommand = new Command<string>(async (string data) => await ExecuteBarcodeScanned(data)));
            }
        }

        /// <summary>
        /// A scan that matches exactly one row through Contains selects that row and closes the
        /// page with a success sound. Zero or several matches beep and put the scanned text in the
        /// search box, so the normal search lists the candidates. A null scan only plays the error
        /// sound.
        /// </summary>
        private async Task ExecuteBarcodeScanned(string data)
        {
            Logger.Log(LogSeverity.Debug, "Start");

            if (data != null)
            {
                var matches = await LookupData.Contains(data, RESULT_SIZE_LIMIT);
                if (matches.Count == 1)
                {
                    Play(SoundType.SuccessfulScan);
                    ProcessSelectItem(matches[0]);
                    await ClosePage();
                }
                else
                {
                    Play(SoundType.Beep);

                    // SearchText is set on the main thread because its setter raises a property
                    // change for bound UI; the setter then starts DoSearch in the background.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        SearchText = data;
                    });
                }

                g.Device.HideKeyboard();
            }
            else
            {
                Play(SoundType.Error, VibrateType.Short);
            }

            Logger.Log(LogSeverity.Debug, "Finish");
        }

        public ICommand CloseSearchLocationHintCommand
        {
            get
            {
                return _closeSearchLocationHintCommand ??
                       (_closeSearchLocationHintCommand = new Command(async () => await ExecuteClose()));
            }
        }

        /// <summary>
        /// Dismisses the location hint and stores that per user. bool.ToString gives True, and Init
        /// reads it back with Boolean.TryParse, which ignores case, so the hint stays hidden on
        /// later visits.
        /// </summary>
        private async Task ExecuteClose()
        {
            IsSearchLocationHintTextVisible = false;
            bool gotIt = true;
            SettingManager.SetUserSetting(GetSettingNameSearchLocationHint(), gotIt.ToString());
        }

        public ICommand ClearSelectionButtonCommand
        {
            get
            {
                return _clearSelectionButtonCommand ??
                       (_clearSelectionButtonCommand = new Command(async () => await ExecuteClearSelection()));
            }
        }

        /// <summary>
        /// Selects a synthetic row whose Value is Int32.MinValue; ProcessSelectItem stores it as
        /// the current selection but does not record it as a recent item.
        /// </summary>
        private async Task ExecuteClearSelection()
        {
            DropdownData dd = new DropdownData();
            dd.Value = Int32.MinValue;
            await ExecuteItemSelectedCommand(dd);
        }

        /// <summary>
        /// Builds the user-setting key that ExecuteClose writes and Init reads; both go through
        /// this method so the keys match.
        /// </summary>
        internal string GetSettingNameSearchLocationHint()
        {
            string temp = String.Format("{0}", "search_location_hint_got_it");
            string settingName = temp.ToLower();
            return settingName;
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:FensaZo.Shared.UI.SearchViewModel"/> class.
        /// </summary>
        /// <param name="page">The parent page.</param>
        /// <param name="field">The search field.</param>
        public SearchViewModel(Page page, MobilePopupList field, string initialSearchText = null)
            : base(page)
        {
            Logger.Log(LogSeverity.Debug, "Start");

            Field = field;
            Group1 = new List<DropdownData>();
            Group2 = new List<DropdownData>();
            AssetRecipientIDs = new List<int?>();

            MatchList = new ObservableCollectionFast<DropdownData>();
            GroupedList = new ObservableCollectionFast<GroupedDropDownData>();

            Title = field.Caption;
            IsLockerField = field.IsLockerField;
            AddButtonVisible = field.AllowAddNew;
            FieldName = field.FieldName;
            // datasourceID stays 0 except for custom fields, where it comes from
            // field.DataSourceID, which must then have a value or reading .Value throws.
            int datasourceID = 0;

            if (FieldName.StartsWith("custom_", StringComparison.Ordinal))
            {
                FieldName = "custom_";
                datasourceID = field.DataSourceID.Value;
            }

            // Location grouping applies only when both location settings are on and locations
            // exist; LocationID then holds the current user's location and switches Init and
            // searches into grouped mode.
            if ((FieldName == "recipient_id" || FieldName == "assigned_id") &&
                g.Settings.RecipientLocationEnabled &&
                g.Settings.PackageLocationEnabled &&
                LocationManager.HasLocations)
            {
                LocationID = g.CurrentUser.LocationID;
            }


            switch (FieldName)
            {
                case "carrier_id":
                    {
                        // Group1 holds the recent carriers still found and not deleted, and Group2
                        // holds the in-market carriers minus any already in Group1, so no carrier
                        // is shown twice. For example, recents {3, 7} and in-market {3, 5} leave
                        // Group2 as {5}.
                        LookupData = new DropdownDataLookup(g.Carriers);
                        Group1 = GetRecentList(FieldName, LookupData);
                        Group2 = g.Carriers.FindAll(o => o.IsInMarket);
                        if ((Group2.Count > 0))
                        {
                            Group2.RemoveAll(s => (Group1.Find(r => r.Value == s.Value) != null));
                        }
                        break;
                    }
                case "recipient_id":
                    {
                        LookupData = new ContactLookup(ContactType.Recipient);
                        break;
                    }
                case "sender_id":
                    {
                        LookupData = new ContactLookup(ContactType.Sender);
                        break;
                    }
                case "assigned_id":
                    {
                        // For the deliveredTo popup, recipients already on the current asset group
                        // are collected for a separate group; the lookup itself still covers all
                        // recipients.
                        if (field.PopupName == "deliveredTo")
                        {
                            AssetRecipientIDs = g.CurrentAssetGroup
                                .Where(o => o.RecipientID.HasValue).Select(o => o.RecipientID)
                                .Distinct().ToList();
                        }
                        LookupData = new ContactLookup(ContactType.Recipient);
                        break;
                    }
                case "custom_":
                    {
                        // The lookup for a custom field is the data source, plus, when the current
                        // asset holds a value that matches no item's DisplayText1, an extra row
                        // placed first with a null Value and that text, so the stored value can
                        // still be chosen.
                        var recent = new List<DropdownData>();
                        var custom = g.DataSources[datasourceID];
                        // The current asset may have no property for this custom field, in which
                        // case Find returns null.
                        var property = g.CurrentAsset.CustomProperties.Find(o=>o.CustomFieldID == datasourceID);
                        if (!string.IsNullOrEmpty(property?.Value))
                        {
                            var displayData = custom.Find(o => o.DisplayText1 == property.Value);
                            if (displayData == null)
                            {
                                displayData = new DropdownData(null, property.Value);
                                recent.Add(displayData);
                            }
                        }

                        // Make copies of the items from the datasource
                        foreach (var item in custom)
                        {
                            var copy = (DropdownData)Util.CloneObject(item);

                            recent.Add(copy);
                        }

                        LookupData = new DropdownDataLookup(recent);
                        break;
                    }
                case "LocationBuilding":
                case "LocationFloor":
                case "LocationOffice":
                    {
                        LookupData = new LocationLookup(field.DataSourceID);

                        break;
                    }
                case "LocationID":
                    {
                        LookupData = new LocationLookup(Int32.MinValue);
                        break;
                    }
                case "locker_bank":
                    {
                        var valuesFromDevice = new List<DropdownData>();
                        // Each enabled locker bank becomes a multi-select row, ticked when it is
                        // already in g.SelectedLockerBanks; rows without DisplayText1 are left
                        // out.
                        foreach (var value in g.EnabledLockerBanks)
                        {
                            var vm = value.ToDropdownData();
                            if (g.SelectedLockerBanks.Contains(value))
                                vm.IsSelected = true;

                            vm.IsMultiSelectEnabled = true;
                            if (vm.DisplayText1 != null)
                                valuesFromDevice.Add(vm);
                        }

                        // With no enabled banks, the stored selection is emptied so that it
                        // matches the empty list.
                        if (g.EnabledLockerBanks.Count == 0)
                            g.SelectedLockerBanks.Clear();

                        LookupData = new DropdownDataLookup(valuesFromDevice);
                        break;
                    }
                // Reserve lockers are listed as single-select rows; for this field the clear
                // button is hidden and IsRearLocker is set.
                case "assigned_locker":
                    {
                        var valuesFromDevice = new List<DropdownData>();
                        foreach (var value in g.AvailabledReserveLockers)
                        {
                            var vm = value.ToDropdownData();
                            if (vm.DisplayText1 != null)
                                valuesFromDevice.Add(vm);
                        }
                        IsClearSelectionButtonVisible = false;
                        IsRearLocker = true;
                        LookupData = new DropdownDataLookup(valuesFromDevice);
                        break;
                    }
            }

            // Fire and forget this call.
            Task.Run(async () =>
            {
                // Runs in the background so the constructor returns before any lookup is queried.
                // The initial text is applied only after Init, and because each search first
                // clears both lists, its results replace the seeded lists rather than mixing with
                // them.
                await ClearGroupedListAsync();
                await Init();

                // Null or whitespace-only initial text starts no search; any other text goes
                // through the SearchText setter untrimmed.
                if (initialSearchText?.Trim().Length > 0)
                {
                    SearchText = initialSearchText;
                }
            });

            Logger.Log(LogSeverity.Debug, "Finish");
        }

        /// <summary>
        /// Fills the initial lists shown on the page.
        /// </summary>
        private async Task Init()
        {
            // The branches below run in order, and later ones may reassign Group1 and Group2:
            // groups seeded by the constructor, then asset recipients, then location groups, then
            // the LocationID and locker_bank cases. If both groups are still empty at the end, a
            // flat MatchList of up to 50 items is shown instead.
            var startTime = DateTime.Now;
            var itemCount = LookupData.Count();
            ShowBusyIndicator = itemCount > 2000;
            // The delay grows with the lookup size but never drops below 500. For example, 10,000
            // items give 200 + 100 = 300, so 500 is used, and 60,000 items give 200 + 600 = 800.
            TypeAheadThrottleTimeMs = Math.Max(500, 200 + ((int)itemCount / 100));
            if (Group1.Count > 0) AddToGroupedList(TextResources.search_recents, Group1);
            if (Group2.Count > 0) AddToGroupedList(TextResources.search_suggested, Group2);

            // Asset recipients that still resolve to contacts are shown sorted by DisplayText1; if
            // none resolve, up to 50 items from the whole lookup go straight into MatchList.
            if (AssetRecipientIDs.Count > 0)
            {
                AddClearSelectionItem();
                foreach (var id in AssetRecipientIDs)
                {
                    var dd = ContactManager.LookupContactAsDropdownData(id);
                    if (dd != null)
                    {
                        Group1.Add(dd);
                    }
                }
                if (Group1.Count > 0)
                {
                    AddToGroupedList(TextResources.search_recent_recipient, Group1.OrderBy(o => o.DisplayText1).ToList());
                }
                else
                {
                    await AddToMatchList(await LookupData.GetAll(RESULT_SIZE_LIMIT, null));
                }
            }

            // Location mode runs only when no earlier group was filled; the no-results row makes
            // the location group appear even when the user's location has no matches.
            if (Group1.Count == 0 && LocationID != null)
            {
                AddClearSelectionItem();
                Group1 = await LookupData.GetAll(RESULT_SIZE_LIMIT, g.CurrentUser.LocationID);

                AddNoResultsFoundToList(Group1);

			    AddToGroupedList(
                    g.CurrentUser.LocationFullName?.ToUpper(), Group1);
                if (g.Settings.RecipientFilteringAllowAllLocations)
                {
                    Group2 = await LookupData.GetAll(RESULT_SIZE_LIMIT, null);
                    AddNoResultsFoundToList(Group2);
                    AddToGroupedList(TextResources.search_all, Group2);
                }
            }
            if (FieldName == "LocationID")
            {
                AddClearSelectionItem();
                // The hint shows unless the stored setting parses as true; a missing or unparsable
                // value leaves gotIt false. The |= never hides a hint that is already visible.
                string gotItValue = SettingManager.GetUserSetting(GetSettingNameSearchLocationHint(), "false");

                Boolean gotIt;
                Boolean.TryParse(gotItValue, out gotIt);
                IsSearchLocationHintTextVisible |= !gotIt;

                // Recent locations come first, then all locations minus those already among the
                // recents.
                Group1 = GetRecentList(FieldName, LookupData);
                Group2 = await LookupData.GetAll(RESULT_SIZE_LIMIT, null);

                if (Group1.Count > 0) AddToGroupedList(TextResources.search_recents, Group1);
                if (Group2.Count > 0)
                {
                    Group2.RemoveAll(s => (Group1.Find(r => r.Value == s.Value) != null));
                    AddToGroupedList(TextResources.search_all, Group2);
                }
            }
            if (FieldName == "locker_bank")
            {
                // Same pattern as the location case; Group2 here is the list that ProcessLocker
                // later scans for ticked rows.
                Group1 = GetRecentList(FieldName, LookupData);
                Group2 = await LookupData.GetAll(RESULT_SIZE_LIMIT, null);

                if (Group1.Count > 0) AddToGroupedList(TextResources.search_recents, Group1);
                if (Group2.Count > 0)
                {
                    Group2.RemoveAll(s => (Group1.Find(r => r.Value == s.Value) != null));
                    AddToGroupedList(TextResources.search_all, Group2);
                }
            }

            // Fallback for fields with no groups: a flat list headed by the no-results row when
            // the lookup returns nothing.
            if (Group1.Count + Group2.Count == 0)
            {
                List<DropdownData> list = new List<DropdownData>();
                AddClearSelectionItem();
                list = await LookupData.GetAll(RESULT_SIZE_LIMIT, null);

                AddNoResultsFoundToList(list);
                await AddToMatchList(list);
            }
            Logger.LogTimeTaken(startTime);
        }
        #endregion

        /// <summary>
        /// Every search starts by resetting the scroll markers, hiding the clear button and
        /// emptying both lists. In location mode the results form a group for the user's location
        /// and, if allowed, an all-locations group; otherwise they fill the flat MatchList. Each
        /// awaited query is followed by a cancellation check so that a newer keystroke's search
        /// wins.
        /// </summary>
        private async Task SearchTextChanged(string searchText, CancellationTokenSource cts)
        {
            var startTime = DateTime.Now;

            Logger.Log(LogSeverity.Debug, "Start");
            IsClearSelectionButtonVisible = false;
            LastItemInList = null;
            LastItemDisappearing = null;
            await ClearMatchListAsync();
            await ClearGroupedListAsync();

            // Null is treated as empty so that the Trim call below cannot throw.
            if (searchText == null) searchText = string.Empty;

            // The add button is enabled only when the text holds more than whitespace.
            AddButtonEnabled = searchText.Trim().Length > 0;

            if (LocationID != null)
            {
                if (cts.IsCancellationRequested) return;

                if (ShowBusyIndicator)
                {
                    IsBusy = true;
                }
   
                var list = await GetFilteredList(searchText, cts, LocationID);
                if (cts.IsCancellationRequested) return;
                AddNoResultsFoundToList(list);
                AddToGroupedList(
                    g.CurrentUser.LocationFullName?.ToUpper(), list);

                if (g.Settings.RecipientFilteringAllowAllLocations)
                {
                    list = await GetFilteredList(searchText, cts);
                    if (cts.IsCancellationRequested) return;
                    AddNoResultsFoundToList(list);
                    AddToGroupedList(TextResources.search_all, list);
                }
            }
            else
            {
                var list = new List<DropdownData>();

                if (ShowBusyIndicator)
                {
                    IsBusy = true;
                }
                list = await GetFilteredList(searchText, cts);
                if (cts.IsCancellationRequested) return;

                AddNoResultsFoundToList(list);
                await AddToMatchList(list);
            }

            IsBusy = false;

            // If this search took under 500 by LogTimeTaken's measure, later searches no longer
            // set IsBusy; only Init turns the indicator back on.
            var ms = Logger.LogTimeTaken(startTime);
            if (ms < 500) ShowBusyIndicator = false;

            Logger.Log(LogSeverity.Debug, "Finish");
        }

        /// <summary>
        /// Starts-with rows come first. A contains query runs only when the starts-with query
        /// returned fewer than 50 rows, and its rows are appended unless a row with the same Value
        /// is already present. Because list and startsWithList are the same object, repeats inside
        /// the contains result are skipped too. For example, 30 starts-with rows and 50 contains
        /// rows, 30 of them repeats, give 50 rows. On cancellation the partial list is returned and
        /// the caller discards it.
        /// </summary>
        private async Task<List<DropdownData>> GetFilteredList(string searchText, CancellationTokenSource cts, int? locationID = null)
        {
            var startTime = DateTime.Now;
            var startsWithList = await LookupData.StartsWith(searchText, RESULT_SIZE_LIMIT, locationID);
            var list = startsWithList;
            if (cts.IsCancellationRequested) return list;

            var containsList = new List<DropdownData>();
            if (startsWithList.Count < RESULT_SIZE_LIMIT)
            {
                containsList = await LookupData.Contains(searchText, RESULT_SIZE_LIMIT, locationID);
                if (cts.IsCancellationRequested) return list;

                foreach (var item in containsList)
                {
                    var existing = startsWithList.FirstOrDefault(o=>o.Value == item.Value);
                    if (existing == null)
                    {
                        list.Add(item);
                    }
                }
            }

            Logger.LogTimeTaken(startTime, $"StartsWith: {startsWithList.Count} matches, Contains: {containsList.Count} matches");
            return list;
        }

        /// <summary>
        /// Reset runs on the main thread because GroupedList is bound to the view; the change is
        /// raised only after the reset has completed.
        /// </summary>
        private async Task ClearGroupedListAsync()
        {
            await BeginInvokeOnMainThreadAsync(ClearGroupedList);

            OnPropertyChanged("IsGroupedSearchListVisible");
        }

        private void ClearGroupedList()
        {
            GroupedList.Reset();
        }

        private async Task ClearMatchListAsync()
        {
            await BeginInvokeOnMainThreadAsync(ClearMatchList);

            OnPropertyChanged("IsGroupedSearchListVisible");
        }

        private void ClearMatchList()
        {
            MatchList.Reset();
        }

        /// <summary>
        /// Sets each row's ShowDisplayText2 and ShowDisplayText3 only when the field asks for that
        /// text and the row has it, then adds the batch on the main thread in one AddRange and
        /// raises IsSearchListVisible.
        /// </summary>
        private async Task AddToMatchList(List<DropdownData> items)
        {
            var startTime = DateTime.Now;

            var count = 0;
            var list = new List<DropdownData>();

            foreach (var dd in items)
            {
                dd.ShowDisplayText2 = Field.ShowDisplayText2 && dd.DisplayText2 != null;
                dd.ShowDisplayText3 = Field.ShowDisplayText3 && dd.DisplayText3 != null;
                
                list.Add(dd);

                if (count++ > RESULT_SIZE_LIMIT)
                {
                    break;
                }
            }

            await this.BeginInvokeOnMainThreadAsync(AddListToMatchList, list);

            OnPropertyChanged("IsSearchListVisible");

            Logger.LogTimeTaken(startTime);
        }

        /// <summary>
        /// MatchListCount and LastItemInList are updated here, on the main thread right after the
        /// add, so both match the collection.
        /// </summary>
        private void AddListToMatchList(List<DropdownData> list)
        {
            MatchList.AddRange(list);
            MatchListCount = MatchList.Count;

            LastItemInList = MatchList.LastOrDefault();
        }

        private void AddItemToMatchList(DropdownData dd)
        {
            MatchList.Add(dd);
            MatchListCount = MatchList.Count;
        }

        /// <summary>
        /// Inserts the unselectable no-results row, Value Int32.MinValue + 1, only into an empty
        /// list, so every empty result still shows one row and AddToGroupedList still adds its
        /// group.
        /// </summary>
        private void AddNoResultsFoundToList(List<DropdownData> list)
        {
            if (list.Any() == false)
            {
                var dd = new DropdownData();
                dd.Value = Int32.MinValue + 1;
                dd.DisplayText1 = TextResources.search_no_result_found;
                list.Insert(0, dd);
            }
        }

        /// <summary>
        /// Despite the name, this adds no row: it only shows the clear-selection button when the
        /// field currently has a value, read from the form item if there is one, else from
        /// g.CurrentSelectedItem's DisplayText1.
        /// </summary>
        private void AddClearSelectionItem()
        {
            object displayText = null;
            if (Field.FormItem != null)
                displayText = ((FormItemBase)Field.FormItem).GetValue();
            else if (g.CurrentSelectedItem != null)
                displayText = g.CurrentSelectedItem.DisplayText1;
            if (!string.IsNullOrEmpty(displayText?.ToString()))
            {
                IsClearSelectionButtonVisible = true;
            }
        }

        /// <summary>
        /// Null or empty lists add no group. LastItemInList becomes the last row of the most
        /// recently built group. The group is queued for the main thread without waiting, and the
        /// visibility change is raised there after the add.
        /// </summary>
        private void AddToGroupedList(string name, List<DropdownData> items)
        {
            // Exit if null or empty
            if (items == null || items.Any() == false) return;

            var group = new GroupedDropDownData();
            var list = new List<DropdownData>();

            foreach (var o in items)
            {
                o.ShowDisplayText2 = Field.ShowDisplayText2 && o.DisplayText2 != null;
                o.ShowDisplayText3 = Field.ShowDisplayText3 && o.DisplayText3 != null;
                list.Add(o);
            }

            group.AddRange(list);
            group.GroupName = name;

            LastItemInList = list.LastOrDefault();

            Device.BeginInvokeOnMainThread(() =>
            {
                GroupedList.Add(group);
                OnPropertyChanged("IsGroupedSearchListVisible");
            });
        }

        /// <summary>
        /// One section of GroupedList: its rows plus the name passed to AddToGroupedList, such as
        /// recents or the user's location.
        /// </summary>
        public class GroupedDropDownData : List<DropdownData>
        {
            public string GroupName{get;set;}
        }

        /// <summary>
        /// Maps stored recent IDs through the lookup in stored order; IDs no longer found, or
        /// marked deleted, are dropped, so the result may be shorter than the stored recents.
        /// </summary>
        private List<DropdownData> GetRecentList(string itemType, ILookupData lookupData)
        {
            var list = new List<DropdownData>();
            var recentItems = RecentItemManager.GetRecentItems(itemType);
            foreach (var recentItem in recentItems)
            {
                var dropdownData = lookupData.Find(recentItem.ID);
                if (dropdownData != null && dropdownData.IsDeleted == false)
                    list.Add(dropdownData);
            }
            return list;
        }

        /// <summary>
        /// Rebuilds g.SelectedLockerBanks from the ticked rows of Group2 by matching each row's
        /// Value to a bank's LockerBankID. It then stores, as the current selection, one row whose
        /// DisplayText1 joins the bank names (banks A and B give "A, B") and closes the page.
        /// </summary>
        public async void ProcessLocker()
        {
            Logger.Log(LogSeverity.Debug, "Start");
            var truckloadBanks = Group2.FindAll(o => o.IsSelected == true);
            g.SelectedLockerBanks.Clear();
            foreach (var dropdownData in truckloadBanks)
            {
                var value = g.EnabledLockerBanks.Find(o => o.LockerBankID == dropdownData.Value);
                Logger.Log(LogSeverity.Debug, value?.Name + " Added");

                g.SelectedLockerBanks.Add(value);
            }
            Logger.Log(LogSeverity.Debug, $"Total selected Locker's: {g.SelectedLockerBanks.Count}");

            // We are assuming a DD will have DisplayText1 only.
            // Can be made more elaborate later on.
            var dd = new DropdownData();
            var banks = new List<string>();
            foreach (var lockerBank in g.SelectedLockerBanks)
            {
                banks.Add(lockerBank.Name);
            }
            dd.DisplayText1 = string.Join(", ", banks);
            g.CurrentSelectedItem = dd;

            await ClosePage();
        }

        /// <summary>
        /// Takes in the selected value from the search box
        /// </summary>
        /// <param name="dd">The selected DropdownData.</param>
        private bool ProcessSelectItem(DropdownData dd)
        {
            // The no-results row is rejected; returning false keeps the page open.
            if(dd.Value == Int32.MinValue + 1) return false;

            g.CurrentSelectedItem = dd;

            // The assigned field also sets g.CurrentSigner. Carrier and location choices are saved
            // as recents, except for the clear-selection row.
            if (Field.FieldName == "assigned_id")
            {
                g.CurrentSigner = dd;
            }
            else if (Field.FieldName == "carrier_id" || Field.FieldName == "LocationID")
            {
                if (dd.Value != Int32.MinValue)
                {
                    RecentItemManager.AddRecentItem(Field.FieldName, dd);
                    RecentItemManager.SaveRecentItems(Field.FieldName);
                }
            }
            return true;
        }

        /// <summary>
        /// A group is represented by its first row; any other object that is not a DropdownData
        /// clears the marker.
        /// </summary>
        public void SetLastItemDisappearing(object item)
        {
            if (item is GroupedDropDownData)
                item = ((GroupedDropDownData) item).FirstOrDefault();

            LastItemDisappearing = item as DropdownData;
        }

        /// <summary>
        /// True when the item is LastItemInList, some row has already disappeared, and that row's
        /// Value differs from the item's; a group again counts as its first row.
        /// </summary>
        public bool IsScrolledToLastItem(object item)
        {
            if (item is GroupedDropDownData)
                item = ((GroupedDropDownData)item).FirstOrDefault();

            var context = item as DropdownData;
            var result = context == LastItemInList && LastItemDisappearing != null && context.Value != LastItemDisappearing.Value;
            return result;
        }

        private static SemaphoreSlim semaphoreSearch = new SemaphoreSlim(1, 1);
    }
}

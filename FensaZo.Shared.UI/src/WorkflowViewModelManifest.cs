/*
 * Builds and filters the manifest package list and keeps its selection in step with
 * g.CurrentAssetGroup. LoadManifestAssets turns fetched assets into PackageListItems and keeps
 * them all in NonFilteredItems, while FilteredItems holds what is shown. Each change to SearchText
 * goes through DoSearch, which throttles keystrokes and serialises searches. SearchTextChanged
 * then filters NonFilteredItems into FilteredItems via SetFilteredItems. Selecting or clearing an
 * item runs OnItemSelected, which adds or removes its asset in g.CurrentAssetGroup, and
 * UpdateSelectStatus recounts the selection and refreshes the panel count and toolbar.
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
    public partial class WorkflowViewModel
    {
        /// <summary>
        /// Static with a count of one, so one search at a time runs across all WorkflowViewModel
        /// instances.
        /// </summary>
        private static SemaphoreSlim semaphoreSearch = new SemaphoreSlim(1, 1);
        private async Task FadeSearchPanel() => await page.FadeCountPanel(1);

        private void InitManifest()
        {
            FilteredItems = new ObservableCollectionFast<PackageListItem>();
            NonFilteredItems = new List<PackageListItem>();
            CurrentFormItem = TrackingNumberFormItem;
            ManifestManager.LoadUserOption();
        }

        public ManifestFilterOption ManifestOption => Data.Instance.ManifestOption;

        bool ShowBusyIndicator { get; set; }

        public bool IsManifest
        {
            get => _isManifest;
            set => SetProperty(ref _isManifest, value);
        }

        public bool IsSearchVisible
        {
            get => _isSearchVisible;
            set => SetProperty(ref _isSearchVisible, value);
        }

        /// <summary>
        /// The FilteredCount check keeps an empty list (0 of 0) from reading as all selected.
        /// </summary>
        public bool IsSelectAll => (SelectedCount == FilteredCount && FilteredCount != 0);
        public string SearchText
        {
            get => _searchText; 
            set
            {
                if (_searchText == null)
                    _searchText = string.Empty;
                // Values are trimmed before comparing, so "abc " after "abc" is no change and
                // starts no search.
                if (SetProperty(ref _searchText, value?.Trim(), nameof(SearchText)))
                {
                    // Runs on a worker thread so typing is not blocked; the trimmed value is
                    // passed and DoSearch throttles it.
                    Task.Run(() => DoSearch(value?.Trim()));
                }
            }
        }

        public ICommand SearchCommand => _searchCommand ?? (_searchCommand = new Command(async () => await ExecuteSearchAsync()));

        /// <summary>
        /// This path skips the throttle and the semaphore and searches the current text at once
        /// with a fresh token source.
        /// </summary>
        async Task ExecuteSearchAsync()
        {
            searchCts = new CancellationTokenSource();
            await SearchTextChanged(SearchText, searchCts);
        }

        public ICommand ScanCommand => _scanCommand ?? (_scanCommand = new Command(async () => await ExecuteScanAsync()));

        async Task ExecuteScanAsync() => await PushPage(new ScanPage(), true);

        public ObservableCollectionFast<PackageListItem> FilteredItems
        {
            get
            {
                if (_filteredItems == null)
                {
                    _filteredItems = new ObservableCollectionFast<PackageListItem>();
                }
                return _filteredItems;
            }
            set
            {
                SetProperty(ref _filteredItems, value);
            }
        }

        public List<PackageListItem> NonFilteredItems
        {
            get
            {
                if (_nonFilteredItems == null)
                {
                    _nonFilteredItems = new List<PackageListItem>();

                }
                return _nonFilteredItems;
            }
            set
            {
                SetProperty(ref _nonFilteredItems, value);
            }
        }

        public int FilteredCount => FilteredItems.Count;

        public int SelectedCount
        {
            get => _selectedCount; 
            set
            {
                // Dependent display properties are raised only when the count actually changes.
                if (SetProperty(ref _selectedCount, value))
                {
                    OnPropertyChanged(nameof(SelectedDisplayCount));
                    OnPropertyChanged(nameof(SelectedDisplayCountVisible));
                    OnPropertyChanged(nameof(IsSelectAll));
                }
            }
        }
        public string SelectedDisplayCount => string.Format(TextResources.image_n_selected, SelectedCount);
        public string CheckBoxIcon => IsSelectAll ? "checkbox_checked" : "checkbox_unchecked";
        public string SelectAllButtonText => IsSelectAll ? TextResources.deselect_all : TextResources.select_all;
        public bool SelectedDisplayCountVisible => SelectedCount > 0;
        public bool IsPackagesListVisible => FilteredItems.Count > 0;
        public bool IsNoPackageFoundMessageVisible
        {
            get => _isNoPackageFoundMessageVisible;
            set
            {
                SetProperty(ref _isNoPackageFoundMessageVisible, value);
            }
        }

        private void DoSearch(string value)
        {
            // Each call swaps in a new token source and cancels the old one, which cancels the
            // pending delay. With OnlyOnRanToCompletion only the delay that finishes runs its
            // continuation. For example, typing "a" then "b" within TypeAheadThrottleTimeMs
            // cancels the search for "a", and only "ab" is searched.
            Interlocked.Exchange(ref throttleCts, new CancellationTokenSource()).Cancel();
            Task.Delay(TimeSpan.FromMilliseconds(TypeAheadThrottleTimeMs), throttleCts.Token)
                .ContinueWith(async (task) =>
                {
                    // The previous search's token source is cancelled before waiting. The release
                    // in finally frees the semaphore even if the search throws.
                    searchCts.Cancel();
                    await semaphoreSearch.WaitAsync();
                    try
                    {
                        searchCts = new CancellationTokenSource();
                        await SearchTextChanged(value, searchCts);
                    }
                    finally
                    {
                        semaphoreSearch.Release();
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Current);
        }
        
        /// <summary>
        /// Text without a value restores the full list; otherwise items matching on DisplayText1 or
        /// DisplayText2 are kept in their NonFilteredItems order. ms is the time from startTime
        /// through the logging calls.
        /// </summary>
        private async Task SearchTextChanged(string searchText, CancellationTokenSource cts)
        {
            var startTime = DateTime.Now;
            Logger.Log();
            Logger.Track("Search.Manifest", NameValue.TrackingNumber(SearchText));
            IsBusy = false;
            var ms = Logger.LogTimeTaken(startTime);

            var packageItems = new List<PackageListItem>();
            if (Util.HasValue(searchText))
            {
                foreach (var item in NonFilteredItems)
                {
                    if (ContainsSearchText(searchText, item))
                    {
                        packageItems.Add(item);
                    }
                }
                SetFilteredItems(packageItems);
            }
            else
            {
                SetFilteredItems(NonFilteredItems);
            }
            // if form opened and closed quickly, do not open it
            if (ms < 500)
                ShowBusyIndicator = false;

            Logger.Log(LogSeverity.Debug, category: Category.Finish);
        }

        /// <summary>
        /// Reset replaces the shown contents in one step. UpdateSelectionData then recounts over
        /// the new filtered set, so SelectedCount covers only visible items.
        /// </summary>
        private void SetFilteredItems(List<PackageListItem> packageItems)
        {
            FilteredItems.Reset(packageItems);
            OnPropertyChanged(nameof(FilteredCount));
            OnPropertyChanged(nameof(IsPackagesListVisible));
            IsNoPackageFoundMessageVisible = !IsPackagesListVisible;
            OnPropertyChanged(nameof(ManifestOption));
            OnPropertyChanged(nameof(IsSelectAll));
            UpdateSelectionData();
        }

        /// <summary>
        /// Case-insensitive substring match under invariant culture, so "1z9" matches "1Z999". A
        /// null DisplayText1 falls through to DisplayText2, and both null gives false.
        /// </summary>
        public bool ContainsSearchText(string searchText, PackageListItem item)
        {
            var result = false;
            if (item.DisplayText1 != null && item.DisplayText1.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                result = true;
            else if (item.DisplayText2 != null && item.DisplayText2.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                result = true;
            return result;
        }

        public async Task LoadManifestAssets()
        {
            // Show progress dialog until manifest 
            ShowProcessingDialog(TextResources.processing);
            SelectedCount = 0;
            // Default to building of logged in user if no buildings specified in the filter.
            FilteredItems.Reset();
            NonFilteredItems.Clear();
            // When the filter names no building, the user's location is added along with its name
            // for display; with no user location the filter stays empty.
            if (ManifestOption.Buildings.IsEmpty() && g.CurrentUser.LocationID != null)
            {
                // Append logged in building to list of buildings in filter criteria
                var locationID = g.CurrentUser.LocationID.Value;
                ManifestOption.Buildings.Add(locationID);
                ManifestOption.BuildingsText = LocationManager.GetLocationName(locationID);
            }
            var assets = await ManifestManager.GetAssets(null, false);
            ManifestManager.UpdateFilterCount();
            SendUpdateWorkflowToolbarItemsMessage();
            // IsBusy is set only for more than 100 assets, and is cleared after the list is built.
            if (assets.Count > 100)
                IsBusy = true;
            var items = new List<PackageListItem>();
            foreach (var a in assets)
            {
                a.IsChecked = false;
                var recipient = ContactManager.GetContact(a.RecipientID);
                a.RecipientName = recipient?.Name;
                a.RecipientLocationID = recipient?.LocationID;
                a.RecipientLocationName = recipient?.LocationFullName;
                var item = new PackageListItem();
                item.AssetID = a.AssetID;
                item.IsSelected = false;
                item.OnItemSelected += OnItemSelected;
                item.DisplayText1 = a.TrackingNumber;
                item.DisplayText2 = a.RecipientName;
                // DisplayText3 shows the sort field's value unless the sort is by tracking number
                // or recipient name, which DisplayText1 and DisplayText2 already show. The cast
                // expects that field to hold a string.
                if (ManifestManager.Option.SortFieldName != nameof(Asset.TrackingNumber) &&
                    ManifestManager.Option.SortFieldName != $"{nameof(Asset.Recipient)}.{nameof(Contact.NameLowerCase)}")
                {
                    item.DisplayText3 = (string)a.GetProperty(ManifestManager.Option.SortFieldName);
                }
                items.Add(item);
            }

            // Items already in the current group are marked and moved to the front before the list
            // is stored and shown.
            MarkSelectedItems(items);
            NonFilteredItems.Clear();
            NonFilteredItems.AddRange(items);
            SetFilteredItems(items);
            // Clearing the text after a non-empty search also triggers a throttled search that
            // shows the full list again.
            SearchText = string.Empty;
            IsBusy = false;
            ShowProcessingDialog(TextResources.processing, IsBusy);
        }

        public ICommand SelectAllCommand => _selectAllCommand ?? (_selectAllCommand = new Command(SelectAll));

        public void SelectAll()
        {
            // If every filtered item is selected, all are cleared; otherwise all are selected. The
            // argument is the target state, not the current one.
            var isAllSelected = (SelectedCount == FilteredCount);
            UpdateFilteredStatus(!isAllSelected);
        }

        async void UpdateFilteredStatus(bool isAllSelected)
        {
            ShowProcessingDialog(TextResources.processing);
            await Task.Run(() =>
            {
                if (isAllSelected)
                    FilteredItems.ToList().ForEach(o => o.IsSelected = isAllSelected);
                else
                {
                    // Only items that are currently selected are set to false.
                    var packagesWithSelectedItems = FilteredItems.ToList().FindAll(o => o.IsSelected);
                    packagesWithSelectedItems.ForEach(o => o.IsSelected = false);
                }
                UpdateSelectStatus();
                // userdialog sends messages to the UI thread, making it a may be locked on close()
                ShowProcessingDialog(TextResources.processing, false);
            });
        }

        private void UpdateSelectionData()
        {
            SelectedCount = FilteredItems.ToList().FindAll(o => o.IsSelected).Count;
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(IsSelectAll));
            OnPropertyChanged(nameof(SelectAllButtonText));
            OnPropertyChanged(nameof(CheckBoxIcon));
        }

        private void MarkSelectedItems(List<PackageListItem> items)
        {
            // Iterating the group and inserting at index 0 reverses its order at the head: with
            // group [A, B], the list starts B, A.
            foreach (var selectedAsset in g.CurrentAssetGroup)
            {
                var item = items.Find(o => o.AssetID == selectedAsset.AssetID);
                if (item != null)
                {
                    // The handler is detached while IsSelected is set, so OnItemSelected is not
                    // called for this item, and the group is not changed while it is being read.
                    item.OnItemSelected -= OnItemSelected;
                    item.IsSelected = true;
                    items.Remove(item);
                    items.Insert(0, item);
                    item.OnItemSelected += OnItemSelected;
                }
            }
        }

        public void OnItemSelected(object sender, EventArgs args)
        {
            var item = (PackageListItem)sender;
            // A negative AssetID is temporary and is replaced by its new ID once one is known, so
            // later lookups use the real asset.
            if (item.AssetID < 0)
            {
                var newID = TempIdManager.LookupNewID(item.AssetID);
                if (newID.HasValue)
                    item.AssetID = newID.Value;
            }
            if (item.IsSelected)
            {
                // A selected item's asset is fetched and given its recipient name, added to the
                // group, and remembered as the last tracking number and recipient.
                var asset = AssetManager.GetAsset(item.AssetID);
                asset.RecipientName = ContactManager.GetContact(asset.RecipientID)?.Name;
                AddAssetToCurrentGroup(asset);
                LastTrackingNumber = asset.TrackingNumber;
                LastRecipientName = asset.RecipientName;
            }
            else
            {
                // A cleared item is removed from the group by AssetID if it is there; an absent
                // one is ignored.
                var asset = g.CurrentAssetGroup.Find(o => o.AssetID == item.AssetID);
                if (asset != null)
                {
                    g.CurrentAssetGroup.Remove(asset);
                }
            }
            UpdateSelectStatus();
        }

        /// <summary>
        /// This is run after every selection change: it recounts the selection, then updates the
        /// panel count and toolbar actions.
        /// </summary>
        private void UpdateSelectStatus()
        {
            UpdateSelectionData();
            UpdatePanelCount();
            SetActionToolbarProperties();
        }
    }
}

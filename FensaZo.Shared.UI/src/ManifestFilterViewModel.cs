/*
 * Backs a modal page for editing manifest sort and filter settings, working on a clone of
 * g.ManifestOption. The constructor builds the sort lists and marks the stored choices, then
 * starts InitFilters on a thread-pool task. InitFilters loads the assets cache, fills the date,
 * building and floor option lists, and asks the page to refresh. OpenManifestFilter pushes a
 * SelectOptionPage for one filter row, and ProcessFilterSelection reads the picks back into Option
 * and rebuilds the lists that depend on them. ExecuteApply copies the sort picks in, hands Option
 * to SetOption and saves it; cancelling only closes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.Localization;
using FensaZo.Shared.UI.Pages;
using Xamarin.Forms;
using static FensaZo.Shared.BL.ManifestManager;
using static FensaZo.Shared.BL.LocationManager;
using static FensaZo.Shared.BL.Logger;

namespace FensaZo.Shared.UI
{
    public class ManifestFilterViewModel : ViewModelBase
    {
        /// <summary>
        /// Working copy cloned in the constructor; edits reach the shared setting only through
        /// SetOption in ExecuteApply.
        /// </summary>
        ManifestFilterOption Option { get; set; }

        int _currentTabIndex;
        /// <summary>
        /// The setter also stores the index in g.Settings and raises change notifications for both
        /// visibility properties, because they are computed from this index. Index 0 shows the
        /// filter tab, 1 the sort tab, and any other value hides both.
        /// </summary>
        public int CurrentTabIndex
        {
            get { return _currentTabIndex; }
            set
            {
                SetProperty(ref _currentTabIndex, value);
                g.Settings.SelectedManifestFilterTabIndex = value;
                OnPropertyChanged("IsFilterTabVisible");
                OnPropertyChanged("IsSortTabVisible");
            }
        }
        public bool IsFilterTabVisible
        {
            get
            {
                return CurrentTabIndex == 0;
            }
        }
        public bool IsSortTabVisible
        {
            get
            {
                return CurrentTabIndex == 1;
            }
        }

        public List<DropdownData> SortOrders { get; set; }
        public List<DropdownData> SortFields { get; set; }
        public List<DropdownData> FilterOptions { get; set; }

        /// <summary>
        /// Together with LastSortFieldSelected, remembers the checked item in each sort list so
        /// SelectItem can uncheck it; null when the stored option matched no item.
        /// </summary>
        public DropdownData LastSortOrderSelected { get; set; }
        public DropdownData LastSortFieldSelected { get; set; }

        /// <summary>
        /// Page callback, run on the main thread once InitFilters has filled the option lists.
        /// </summary>
        Func<int> ReloadFilterListFunc { get; set; }
        List<DropdownData> DateOptions { get; set; }
        List<DropdownData> BuildingOptions { get; set; }
        List<DropdownData> FloorOptions { get; set; }
        /// <summary>
        /// Value of the filter row last opened; ProcessFilterSelection uses it to pick which list
        /// to read back.
        /// </summary>
        int? FilterOption { get; set; }

        /// <summary>
        /// The three filter sub-lists start empty and are later filled in place, so a
        /// SelectOptionPage given one of them keeps seeing current items. The constructor returns
        /// before InitFilters finishes.
        /// </summary>
        public ManifestFilterViewModel(Page page, Func<int> reloadFilterListFunc) : base(page)
        {
            ReloadFilterListFunc = reloadFilterListFunc;
            Option = ManifestFilterOption.Clone(g.ManifestOption);

            SortOrders = GetSortOrders();
            SetOnItemSelectedEvent(SortOrders, SelectSortOrder);
            LastSortOrderSelected = MarkSelected(SortOrders, (int)Option.SortOrder);

            SortFields = GetSortFields();
            SetOnItemSelectedEvent(SortFields, SelectSortField);
            LastSortFieldSelected = MarkSelected(SortFields, (int)Option.SortField);

            FilterOptions = GetFilterOptions();

            DateOptions = new List<DropdownData>();
            BuildingOptions = new List<DropdownData>();
            FloorOptions = new List<DropdownData>();
            Task.Run(() => InitFilters());
        }
        /// <summary>
        /// Order matters: the cache must be loaded before the location lists, since
        /// GetFilterLocationOptions counts assets from AssetsCache. The floor row must exist before
        /// SetFilterFloorDisplay looks for row 103. Errors are only logged, and IsBusy is cleared
        /// in either case.
        /// </summary>
        async Task InitFilters()
        {
            IsBusy = true;
            try
            {
                await LoadAssetsCache();

                UpdateFilterReceivedDateOptions();
                UpdateFilterLocationOptions();
                ShowHideFloorsMenu();

                SetFilterReceivedDateDisplay();
                SetFilterBuildingDisplay();
                SetFilterFloorDisplay();

                Device.BeginInvokeOnMainThread(() => ReloadFilterListFunc());
            }
            catch (Exception ex)
            {
                Log(LogSeverity.ERROR, "ERR_INIT_FILTERS", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Removing row 103 first keeps it from appearing twice. It is re-added at the end only
        /// when FloorOptions has entries, which UpdateFilterFloorOptions allows only for a single
        /// non-null building.
        /// </summary>
        void ShowHideFloorsMenu()
        {
            FilterOptions.RemoveAll(o => o.Value == 103);

            if (FloorOptions.Count > 0)
            {
                var floorOption = new DropdownData(103, TextResources.manifest_filter_floor,
                    filterBindingName: "LocationFloor");
                FilterOptions.Add(floorOption);
            }
        }
        /// <summary>
        /// Row 2 (received date) is always present, which SetFilterReceivedDateDisplay relies on.
        /// Row 102 (building) exists only when recipient locations are enabled.
        /// </summary>
        List<DropdownData> GetFilterOptions()
        {
            var items = new List<DropdownData>();

            items.Add(new DropdownData(2, TextResources.manifest_filter_received_date,
                filterBindingName: "CreatedAt"));

            if (g.Settings.RecipientLocationEnabled)
            {
                items.Add(new DropdownData(102, TextResources.manifest_filter_building,
                    filterBindingName: "LocationBuilding"));
            }

            return items;
        }
        /// <summary>
        /// ExecuteApply casts these values straight to SortField, so they have to line up with that
        /// enum.
        /// </summary>
        List<DropdownData> GetSortFields()
        {
            var items = new List<DropdownData>
            {
                new DropdownData(1, TextResources.manifest_sort_tracking_number,
                    filterBindingName: "TrackingNumber"),

                new DropdownData(2, TextResources.manifest_sort_received_date,
                    filterBindingName: "CreatedAt"),

                new DropdownData(3, TextResources.manifest_sort_recipient,
                    filterBindingName: "Recipient.NameLowerCase")
            };

            if (g.Settings.RecipientLocationEnabled)
            {
                items.Add(new DropdownData(101, TextResources.manifest_sort_location,
                    filterBindingName: "Recipient.LocationFullName"));
            }

            return items;
        }
        /// <summary>
        /// Values 1 and -1 are cast straight to SortOrder in ExecuteApply.
        /// </summary>
        List<DropdownData> GetSortOrders()
        {
            var items = new List<DropdownData>
            {
                new DropdownData(1, TextResources.manifest_sort_ascending),
                new DropdownData(-1, TextResources.manifest_sort_descending)
            };

            return items;
        }
        /// <summary>
        /// Used for both sort lists despite the parameter name.
        /// </summary>
        void SetOnItemSelectedEvent(List<DropdownData> sortOrders, EventHandler onItemSelectedEvent)
        {
            foreach (var item in sortOrders)
            {
                item.OnItemSelected += onItemSelectedEvent;
            }
        }
        /// <summary>
        /// Checks the first item whose Value equals selectedValue and returns it. Other items are
        /// left as they are, and when nothing matches it returns null without changing anything.
        /// </summary>
        DropdownData MarkSelected(List<DropdownData> items, int selectedValue)
        {
            DropdownData selectedItem = null;

            foreach (var item in items)
            {
                if (item.Value == selectedValue)
                {
                    item.IsSelected = true;
                    selectedItem = item;
                    break;
                }
            }

            return selectedItem;
        }
        /// <summary>
        /// Multi-select variant. Values are nullable on both sides, so a null entry matches an item
        /// whose Value is null; values with no matching item are skipped.
        /// </summary>
        void MarkSelected(List<DropdownData> items, List<int?> selectedValues)
        {
            foreach (var selectedValue in selectedValues)
            {
                var item = items.Find(o => o.Value == selectedValue);
                if (item != null)
                {
                    item.IsSelected = true;
                }
            }
        }
        DropdownData GetSelectedItem(List<DropdownData> items)
        {
            var selectedItem = items.Find(o => o.IsSelected);
            return selectedItem;
        }
        List<DropdownData> GetSelectedItems(List<DropdownData> items)
        {
            var selectedItems = items.FindAll(o => o.IsSelected);
            return selectedItems;
        }
        /// <summary>
        /// Returns 0 when nothing is checked, and ExecuteApply casts that 0 to the enum as is.
        /// </summary>
        int GetSelectedValue(List<DropdownData> items)
        {
            var selectedValue = 0;

            var selectedItem = items.Find(o => o.IsSelected);
            if (selectedItem != null) selectedValue = (int)selectedItem.Value;

            return selectedValue;
        }
        /// <summary>
        /// Returns null when items is null, otherwise the values of all checked items in list
        /// order.
        /// </summary>
        List<int?> GetSelectedValues(List<DropdownData> items)
        {
            List<int?> selectedValues = items?.Where(o => o.IsSelected).Select(o => o.Value).ToList();
            return selectedValues;
        }

        ICommand _cancelCommand;
        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new Command(async () => await ExecuteCancel())); }
        }

        /// <summary>
        /// Does not call SetOption, so nothing from Option is stored.
        /// </summary>
        async Task ExecuteCancel()
        {
            await PopModalAsync();
        }

        ICommand _applyCommand;
        public ICommand ApplyCommand
        {
            get { return _applyCommand ?? (_applyCommand = new Command(async () => await ExecuteApply())); }
        }

        /// <summary>
        /// Sort values come from the IsSelected flags, not from the Last...Selected fields.
        /// PageResult is set before the page is popped, so the caller can tell a confirm from a
        /// cancel.
        /// </summary>
        async Task ExecuteApply()
        {
            Option.SortOrder = (SortOrder)GetSelectedValue(SortOrders);
            Option.SortField = (SortField)GetSelectedValue(SortFields);
            Option.SortFieldName = GetSelectedItem(SortFields)?.DisplayText4;

            SetOption(Option);
            await SaveUserOption();

            ManifestManager.UpdateFilterCount();
            g.PageResult = PageResults.ManifestFilterConfirmed;
            await PopModalAsync();
        }
        bool insideTabChanged = false;
        /// <summary>
        /// insideTabChanged makes a nested call, arriving while the setter below is still running,
        /// return at once.
        /// </summary>
        internal async Task TabChanged(int index)
        {
            if (insideTabChanged)
            {
                return;
            }

            insideTabChanged = true;
            try
            {
                Log(LogSeverity.INFO, "Start");

                // Skipping an unchanged index avoids saving the setting and raising notifications
                // again.
                if (CurrentTabIndex != index)
                {
                    CurrentTabIndex = index;
                }
            }
            catch (Exception ex)
            {
                Log(LogSeverity.ERROR, "Error processing tab change", ex);
            }
            finally
            {
                insideTabChanged = false;
            }
            Log(LogSeverity.INFO, "Finish");
        }

        /// <summary>
        /// SelectItem receives the previous item before LastSortOrderSelected is overwritten;
        /// SelectSortField does the same for fields.
        /// </summary>
        public void SelectSortOrder(object o, EventArgs args = null)
        {
            var item = (DropdownData)o;
            SelectItem(item, LastSortOrderSelected);
            LastSortOrderSelected = item;
        }
        public void SelectSortField(object o, EventArgs args = null)
        {
            var item = (DropdownData)o;
            SelectItem(item, LastSortFieldSelected);
            LastSortFieldSelected = item;
        }
        /// <summary>
        /// Gives radio-button behaviour: the previous item is unchecked and the tapped one checked.
        /// For example, with Ascending checked, tapping Descending leaves only Descending checked,
        /// while tapping Ascending again keeps it checked. The flag makes a nested call, such as
        /// one raised by changing IsSelected, return early.
        /// </summary>
        void SelectItem(DropdownData item, DropdownData lastItemSelected)
        {
            if (isProcessingOnItemSelected) return;
            isProcessingOnItemSelected = true;

            if (lastItemSelected != null && lastItemSelected.IsSelected && lastItemSelected != item)
            {
                lastItemSelected.IsSelected = false;
            }
            if (!item.IsSelected) item.IsSelected = true;

            isProcessingOnItemSelected = false;
        }
        bool isProcessingOnItemSelected = false;

        /// <summary>
        /// Records the row before pushing the page, so ProcessFilterSelection knows which list to
        /// read when the page returns. The page gets the shared list instance. Building and floor
        /// pages are optional and show a no-packages text for an empty list; other values push
        /// nothing.
        /// </summary>
        internal async Task OpenManifestFilter(DropdownData item)
        {
            FilterOption = item.Value;

            if (item.Value == 2)
            {
                var page = new SelectOptionPage(TextResources.manifest_filter_received_date,
                    DateOptions);
                await PushPage(page);
            }
            else if (item.Value == 102)
            {
                var page = new SelectOptionPage(TextResources.manifest_filter_building,
                    BuildingOptions, TextResources.manifest_no_packages_found, isOptional: true);
                await PushPage(page);
            }
            else if (item.Value == 103)
            {
                var page = new SelectOptionPage(TextResources.manifest_filter_floor,
                    FloorOptions, TextResources.manifest_no_packages_found, isOptional: true);
                await PushPage(page);
            }
        }
        /// <summary>
        /// The selection is restored from Option.ReceivedDateDays. The item with Value 0 is left
        /// out of the summary text by GetSelectedDisplayText.
        /// </summary>
        void UpdateFilterReceivedDateOptions()
        {
            var items = new List<DropdownData>();

            items.Add(new DropdownData(1, TextResources.manifest_filter_by_date_today));
            items.Add(new DropdownData(2, TextResources.manifest_filter_by_date_last_2_days));
            items.Add(new DropdownData(7, TextResources.manifest_filter_by_date_last_7_days));
            items.Add(new DropdownData(15, TextResources.manifest_filter_by_date_older_than_7_days));
            items.Add(new DropdownData(0, TextResources.manifest_filter_by_date_older_than_15_days));

            MarkSelected(items, Option.ReceivedDateDays);
            // Clearing and refilling keeps the same list instance that pages hold.
            DateOptions.Clear();
            DateOptions.AddRange(items);
        }

        void UpdateFilterLocationOptions()
        {
            var buildings = new List<DropdownData>();
            buildings = GetFilterLocationOptions();

            BuildingOptions.Clear();
            BuildingOptions.AddRange(buildings);

            UpdateFilterFloorOptions();
        }
        /// <summary>
        /// Buildings = [5] lists the floors under building 5. [5, 8] or [null] leaves FloorOptions
        /// empty, and ShowHideFloorsMenu then drops the floor row.
        /// </summary>
        void UpdateFilterFloorOptions()
        {
            FloorOptions.Clear();

            if (Option.Buildings.Any() && Option.Buildings.Count == 1 && Option.Buildings[0] != null)
            {
                var building = Option.Buildings[0];
                var buildings = GetFilterLocationOptions(building);
                FloorOptions.AddRange(buildings);
            }
        }
        /// <summary>
        /// With no buildingID, each asset location is mapped to element 0 of its hierarchy, and
        /// unlocated assets go to the unassigned entry. With a buildingID, only locations whose
        /// element 0 is that building are kept, mapped to element 1. Counts are summed per
        /// resulting location: if locations 11 and 12 share element 0, their 3 and 2 assets merge
        /// into one entry with AssetCount 5.
        /// </summary>
        List<DropdownData> GetFilterLocationOptions(int? buildingID = null)
        {
            var start = DateTime.Now;

            var locations = new List<Location>();

            var options = new List<DropdownData>();

            var displayText = buildingID == null ?
                TextResources.manifest_filter_building_unassigned :
                TextResources.manifest_filter_floor_unassigned;
            var unassignedItem = new Location()
            {
                LocationID = null,
                Name = displayText,
                NameLowerCase = displayText
            };
            // Assets with a null RecipientLocationID form their own group.
            var assetCountByLocation = AssetsCache
                .GroupBy(o => o.RecipientLocationID)
                .Select(o => new { LocationID = o.Key, AssetCount = o.Count() });

            foreach (var item in assetCountByLocation)
            {
                Location building = null;

                if (item.LocationID != null)
                {
                    var hierarchy = GetLocationHierarchy((int)item.LocationID);
                    building = hierarchy?[0];
                    if (buildingID != null)
                    {
                        if (building?.LocationID == buildingID || (building == null && buildingID == null))
                        {
                            // A location with a single-level hierarchy has no floor and is left
                            // out of the floor list.
                            if (hierarchy?.Count > 1)
                            {
                                building = hierarchy?[1];
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                else if (buildingID != null)
                {
                    continue;
                }

                // AssetCount is written onto the Location object itself, and later groups that map
                // to it add to that count.
                building = building ?? unassignedItem;
                var location = locations.Find(o => o.LocationID == building.LocationID);
                if (location == null)
                {
                    building.AssetCount = item.AssetCount;
                    locations.Add(building);
                }
                else
                {
                    location.AssetCount += item.AssetCount;
                }
            }

            // Selected ids with no assets in the current cache are fetched and listed so they stay
            // visible and checked.
            AddMissingOptionsToList(locations, buildingID == null ? Option.Buildings : Option.Floors);

            // Sorted by NameLowerCase, with the unassigned entry moved to the end.
            var orderedLocations = locations.OrderBy(o => o.NameLowerCase).ToList();
            var unassigned = orderedLocations.Find(o => o.LocationID == null);
            if (unassigned != null)
            {
                orderedLocations.Remove(unassigned);
                orderedLocations.Add(unassigned);
            }

            foreach (var location in orderedLocations)
            {
                var option = location.ToDropdownData(false);
                // Shows the asset count, for example "(5)".
                option.DisplayText2 = $"({location.AssetCount})";
                options.Add(option);
            }

            MarkSelected(options, buildingID == null ? Option.Buildings : Option.Floors);

            LogTimeTaken(start);
            return options;
        }
        /// <summary>
        /// Looks up each selected id missing from the list and appends it.
        /// </summary>
        void AddMissingOptionsToList(List<Location> buildings, List<int?> selectedBuildings)
        {
            foreach (var id in selectedBuildings)
            {
                var location = buildings.Find(o => o.LocationID == id);
                if (location == null)
                {
                    var building = LocationManager.GetLocation(id);
                    buildings.Add(building);
                }
            }
        }
        /// <summary>
        /// Runs after a SelectOptionPage returns. A new date range reloads the cache with Option,
        /// so building counts match the range. A building change clears Floors, since earlier floor
        /// picks belonged to the previous selection, then rebuilds the floor list and toggles the
        /// floor row.
        /// </summary>
        internal async Task ProcessFilterSelection()
        {
            if (FilterOption == 2)
            {
                var item = GetSelectedItem(DateOptions);
                Option.ReceivedDateDays = (int)item.Value;

                SetFilterReceivedDateDisplay();
                await LoadAssetsCache(Option);
                UpdateFilterLocationOptions();
            }
            else if (FilterOption == 102)
            {
                Option.Buildings = GetSelectedValues(BuildingOptions);
                SetFilterBuildingDisplay();

                Option.Floors.Clear();
                UpdateFilterFloorOptions();
                SetFilterFloorDisplay();
                ShowHideFloorsMenu();
            }
            else if (FilterOption == 103)
            {
                Option.Floors = GetSelectedValues(FloorOptions);
                SetFilterFloorDisplay();
            }
        }
        /// <summary>
        /// Row 2 is not null-checked because GetFilterOptions always adds it; building and floor
        /// rows may be absent.
        /// </summary>
        void SetFilterReceivedDateDisplay()
        {
            var displayText = GetSelectedDisplayText(DateOptions);
            Option.ReceivedDateDaysText = displayText;
            var item = FilterOptions.Find(o => o.Value == 2);
            item.DisplayText2 = displayText;
        }
        void SetFilterBuildingDisplay()
        {
            var displayText = GetSelectedDisplayText(BuildingOptions);
            Option.BuildingsText = displayText;
            var item = FilterOptions.Find(o => o.Value == 102);
            if (item != null) item.DisplayText2 = displayText;
        }
        void SetFilterFloorDisplay()
        {
            var displayText = GetSelectedDisplayText(FloorOptions);
            Option.FloorsText = displayText;
            var item = FilterOptions.Find(o => o.Value == 103);
            if (item != null) item.DisplayText2 = displayText;
        }
        /// <summary>
        /// Joins the texts of checked items whose Value is not 0, up to 5 of them. Seven picks give
        /// "A, B, C, D, E" followed by a space and plus_n_more formatted with 2. Each text is
        /// prefixed with ", ", and the leading two characters are cut off at the end. With no
        /// qualifying pick the builder stays empty.
        /// </summary>
        string GetSelectedDisplayText(List<DropdownData> options)
        {
            var selectedOptions = options.FindAll(o => o.IsSelected && o.Value != 0);
            var displayText = new StringBuilder();

            int showItems = 0;
            int MaxItems = 5;
            foreach (var item in selectedOptions)
            {
                displayText.Append(", " + item.DisplayText1);

                showItems++;
                if (showItems >= MaxItems) break;
            }
            if (showItems < selectedOptions.Count)
            {
                displayText.Append(" ");
                displayText.AppendFormat(TextResources.plus_n_more, selectedOptions.Count - showItems);
            }

            var text = displayText.ToString();
            if (text.HasValue()) text = text.Substring(2);

            return text;
        }
    }
}

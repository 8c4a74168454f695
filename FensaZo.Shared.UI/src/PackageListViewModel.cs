/*
 * Shows the assets of the current group as a selectable, searchable list and drives the toolbar
 * actions for details, edit, label printing and delete. LoadAssets builds NonFilteredItems from
 * the shared g.CurrentAssetGroup, reloading that group first when a recipient is given, and copies
 * it into FilteredItems, which Search later rebuilds by tracking number. Each item's
 * OnItemSelected event mirrors its selection onto the matching Asset.IsChecked and adjusts
 * SelectedCount, whose setter refreshes the select-all title, page title and toolbar. Printing
 * reads the IsChecked flags from the shared group, while deleting removes assets from that group,
 * NonFilteredItems and the local queue before resetting the search.
 */
#region Using Directives

using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using System.Collections.Generic;
using System;
using Rg.Plugins.Popup.Services;
using ZXing.Net.Mobile.Forms;
using FensaZo.Shared.Localization;

#endregion

namespace FensaZo.Shared.UI
{
    public class PackageListViewModel : ViewModelBase
    {
        int _groupCount;
        bool _isNoPackageFoundMessageVisible;
        int _selectedCount;
        string _selectDeselectTitle;
        bool _isSearchVisible;
        string _searchText;

        public DropdownData RecipientDD { get; set; }
        /// <summary>
        /// A null RecipientDD gives a null text to HasValue, so the recipient header follows
        /// whether a recipient with display text was passed in.
        /// </summary>
        public bool IsGroupRecipientVisible { get { return (RecipientDD?.DisplayText1).HasValue(); } }
        public string GroupRecipientName { get { return RecipientDD?.DisplayText1; } }

        public int GroupCount
        {
            get { return _groupCount; }
            set {
                // IsPackagesListVisible has no backing field and is computed from GroupCount, so
                // it is re-announced whenever the count is set.
                SetProperty(ref _groupCount, value);
                OnPropertyChanged("IsPackagesListVisible");
            }
        }

        public bool IsPackagesListVisible {
            get { return GroupCount > 0; }
        }

        public bool IsNoPackageFoundMessageVisible
        {
            get { return _isNoPackageFoundMessageVisible; }
            set { SetProperty(ref _isNoPackageFoundMessageVisible, value); }
        }


        /// <summary>
        /// The configured sync window in days is placed into the localized note about older
        /// packages.
        /// </summary>
        public string NotesForOldPackage { get { return String.Format(TextResources.package_list_older_packages_message, g.Settings.SyncAssetDays); } }
        public string GroupDisplayLabel { get { return TextResources.package_list_sub_title; } }
        public string GroupRecipientLabel { get { return TextResources.package_list_recipient; } }

        public int SelectedCount
        {
            get { return _selectedCount; }
            set { 
                // The dependent notifications and the title and toolbar refresh run only when
                // SetProperty reports that the value changed.
                bool changed = SetProperty(ref _selectedCount, value);
                if (changed)
                {
                    OnPropertyChanged("SelectedDisplayCount");
                    OnPropertyChanged("SelectedDisplayCountVisible");
                    UpdateTitle();
                    UpdateToolBarItems();
                }
            }
        }

        public string SelectedDisplayCount { get { return String.Format(TextResources.image_n_selected, SelectedCount); } }

        public bool SelectedDisplayCountVisible { get { return _selectedCount > 0; } }

        public string SelectDeselectTitle
        {
            get { return _selectDeselectTitle; }
            set { SetProperty(ref _selectDeselectTitle, value); }

        }

        /// <summary>
        /// Compares against the unfiltered count, so "deselect all" appears only when every loaded
        /// item is selected: with 3 loaded and 3 selected it shows deselect, and with 0 loaded it
        /// always shows select.
        /// </summary>
        private void UpdateTitle()
        {
            if (SelectedCount == NonFilteredItems.Count && NonFilteredItems.Count != 0)
            {
                SelectDeselectTitle = TextResources.deselect_all;
            }
            else 
            {
                SelectDeselectTitle = TextResources.select_all;
            }
        }

        /// <summary>
        /// With a selection the title becomes the "n selected" text; without one all selection
        /// actions are hidden and the default title returns. The closing message lets the page
        /// rebuild its toolbar from the new flags.
        /// </summary>
        private void UpdateToolBarItems()
        {
            if (SelectedCount > 0)
            {
                Title = SelectedDisplayCount;
                ActionToolbar.ShowPackageDeleteMenu = true;
                ActionToolbar.ShowPackageDetailsMenu = true;

                if (RecipientDD != null) {
                    // For a recipient's list, edit is offered only when exactly one item is
                    // selected.
                    ActionToolbar.ShowPackageEditMenu = (SelectedCount == 1);
                }
                else
                {
                    ActionToolbar.ShowPackageEditMenu = false;

                    // Without a recipient, printing is offered only when the layout's PrintLabel
                    // setting is ShowOnFirstCapture or ShowAlways.
                    if (g.CurrentLayout.PrintLabel == PrintLabel.ShowOnFirstCapture 
                        || g.CurrentLayout.PrintLabel == PrintLabel.ShowAlways)
                    {
                        ActionToolbar.ShowPrintLabel = true;
                    }
                }
            }
            else
            {
                ActionToolbar.ShowPackageDeleteMenu = false;
                ActionToolbar.ShowPackageDetailsMenu = false;
                ActionToolbar.ShowPrintLabel = false;
                ActionToolbar.ShowPackageEditMenu = false;
                Title = TextResources.list_title_package;

                // Asset collections replace the package title set just above.
                if (g.CurrentLayout.CollectionType == CollectionType.Asset)
                {
                    Title = TextResources.list_title_asset_activity;
                }
            }

            this.SendUpdatePackageListToolbarItemsMessage();

        }

        public bool IsSearchVisible
        {
            get { return _isSearchVisible; }
            set { SetProperty(ref _isSearchVisible, value); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set 
            { 
                SetProperty(ref _searchText, value);
                // Every change of the text refilters immediately.
                Search();
            }
        }

        void Search()
        {
            // Clears selection on the old filtered list before it is replaced, so items that
            // become hidden do not stay selected.
            DeselectAll();
            // Case-sensitive substring match on the tracking number. A null search text or a null
            // DisplayText1 is treated as an empty string.
            FilteredItems = NonFilteredItems.FindAll(o => (o.DisplayText1 ?? string.Empty).Contains(_searchText ?? string.Empty));
        }

        public void OnItemSelected(object sender, EventArgs args)
        {
            // The sender is the list item itself, raised through the OnItemSelected handler
            // attached in LoadAssets.
            var item = (PackageListItem)sender;

            // Negative IDs are temporary; when TempIdManager returns a new ID the item is updated
            // so it matches the asset in the group.
            if (item.AssetID < 0)
            {
                int? temp = TempIdManager.LookupNewID(item.AssetID);
                if (temp != null) item.AssetID = (int)temp;
            }


            // IsChecked on the asset is what PrintSelectedItems reads, so it must mirror the row's
            // selection.
            Asset asset = g.CurrentAssetGroup.Find(o => o.AssetID == item.AssetID);
            if (asset != null)
            {
                asset.IsChecked = item.IsSelected;
            }
            UpdateSelectedCount(item.IsSelected);
        }
        /// <summary>
        /// Adds or removes one per selection event; each step goes through the SelectedCount setter
        /// and refreshes the title and toolbar.
        /// </summary>
        public void UpdateSelectedCount(bool isSelected)
        {
            if (isSelected)
            {
                SelectedCount++;
            }
            else 
            {
                SelectedCount--;
            }

        }

        ///////////////////////////
        // Select ALL
        ///////////////////////////
        ICommand _selectAllCommand;
        public ICommand SelectAllCommand
        {
            get { return _selectAllCommand ?? (_selectAllCommand = new Command(SelectAll)); }
        }
        /// <summary>
        /// Acts as a toggle: when every filtered item is selected it clears them, otherwise it
        /// selects all filtered items and sets the count to their number, so 2 of 5 selected
        /// becomes 5.
        /// </summary>
        public void SelectAll()
        {
            if (SelectedCount == FilteredItems.Count) {
                DeselectAll();
            }
            else
            {
                foreach (PackageListItem item in FilteredItems)
                {
                    item.IsSelected = true;
                }
                SelectedCount = FilteredItems.Count;
            }
        }

        ///////////////////////////
        // DeselectALL
        ///////////////////////////
        ICommand _deselectAllCommand;
        public ICommand DeselectAllCommand
        {
            get { return _deselectAllCommand ?? (_deselectAllCommand = new Command(DeselectAll)); }
        }
        /// <summary>
        /// Clears only the filtered items and resets the count to zero.
        /// </summary>
        public void DeselectAll()
        {
            foreach (PackageListItem item in FilteredItems)
            {
                item.IsSelected = false;
            }
            SelectedCount = 0;
        }

        //////////////////////////
        // Show Package Details
        //////////////////////////
        ICommand _showPackageDetailsCommand;
        public ICommand ShowPackageDetailsCommand
        {
            get { return _showPackageDetailsCommand ?? (_showPackageDetailsCommand = new Command(async () => await ExecuteShowPackageDetailsCommand())); }
        }
        /// <summary>
        /// KeepOpen is set before navigating, as in the edit command.
        /// </summary>
        async Task ExecuteShowPackageDetailsCommand()
        {
            KeepOpen = true;
            await PushPage(new PackageDetailsPage(), true);
        }

        //////////////////////////
        // Package Edit
        //////////////////////////
        ICommand _packageEditCommand;
        public ICommand PackageEditCommand
        {
            get { return _packageEditCommand ?? (_packageEditCommand = new Command(async () => await ExecutePackageEditCommand())); }
        }
        /// <summary>
        /// Builds a ZXing result from the tracking number so WorkflowPage opens in Edit mode as if
        /// that code had been scanned; one page is pushed for each selected filtered item.
        /// </summary>
        async Task ExecutePackageEditCommand()
        {
            foreach (PackageListItem item in FilteredItems)
            {
                if (item.IsSelected)
                {
                    ZXing.Result scanResult = new ZXing.Result(item.DisplayText1, null, null, ZXing.BarcodeFormat.All_1D);
                    KeepOpen = true;
                    await Navigation.PushAsync(new WorkflowPage(CollectionType.Package, WorkFlowType.Edit, scanResult, true));
                }
            }

        }


        /////////////////
        // PRINT LABEL
        /////////////////
        ICommand _printCommand;
        public ICommand PrintCommand
        {
            get { return _printCommand ?? (_printCommand = new Command(async () => await PrintSelectedItems())); }
        }
        /// <summary>
        /// Prints checked assets newest first, one at a time, retrying an asset while printing
        /// fails and the user chooses retry.
        /// </summary>
        async Task PrintSelectedItems()
        {
            bool success = false;
            bool retry = false;
            bool cancel = false;

            // IsChecked is kept in step with row selection by OnItemSelected.
            List<Asset> assets = g.CurrentAssetGroup.FindAll(o => o.IsChecked == true).OrderByDescending(o => o.Timestamp).ToList();
            int printedCount = 0;
            int totalCount = assets.Count;

            foreach (Asset asset in assets)
            {
                do
                {
                    IsBusy = true;

                    success = await PrintManager.Current.PrintLabel(asset);
                    if (success)
                    {
                        printedCount++;
                        // The half-second pause follows only the first successful label.
                        if (printedCount == 1) await Task.Delay(500);
                    }
                    else
                    {
                        IsBusy = false;
                        // True from ProcessPrintError means retry the same asset; false sets
                        // cancel, which ends the retry loop and then the loop over the remaining
                        // assets.
                        retry = await ProcessPrintError();
                        cancel = !retry;
                    }

                } while (!success && retry);
                IsBusy = false;

                if (cancel)
                {
                    break;
                }

            }
        }

        /// <summary>
        /// Builds a "ready for next" dialog showing how many of the total were printed and returns
        /// whether the user accepted.
        /// </summary>
        async Task<bool> PromptToPrintNext(int printedCount, int totalCount)
        {
            string title = TextResources.print_label_ready_for_next_print;
            string message = string.Format(TextResources.print_label_ready_for_next_body, printedCount, totalCount);
            string acceptButton = TextResources.print_label_print_next;
            string cancelButton = TextResources.button_cancel;

            bool accept = await ShowDialogAccept(title, message, acceptButton, cancelButton);
            return accept;
        }

        ////////////////////
        // DELETE
        ////////////////////

        ICommand _deleteCommand;
        public ICommand DeleteCommand
        {
            get { return _deleteCommand ?? (_deleteCommand = new Command(async () => await DeleteSelected())); }
        }
        /// <summary>
        /// Deletes only after the user confirms; then restores the full list, clears the search and
        /// closes the page when the group has become empty.
        /// </summary>
        async Task DeleteSelected()
        {
            bool dialogAccept = await ShowDeleteMessage();
            if (dialogAccept)
            {
                foreach (PackageListItem item in FilteredItems)
                {
                    if (item.IsSelected)
                    {
                        Delete(item.AssetID);
                        // Each deleted item lowers both counts, so deleting 3 of 10 leaves
                        // SelectedCount 0 and GroupCount 7.
                        SelectedCount--;
                        GroupCount--;
                    }
                }
                FilteredItems = new List<PackageListItem>(NonFilteredItems);
                // Setting the text runs Search, which deselects everything and, with an empty
                // string, matches every remaining item.
                SearchText = string.Empty;

                if (!g.CurrentAssetGroup.Any()) {
                    await ClosePage();
                }

            }

        }

        /// <summary>
        /// Removes one asset from the local queue, the shared group and the unfiltered list, then
        /// recomputes the largest image count in the group.
        /// </summary>
        void Delete(int assetID)
        {

            int? newAssetID = assetID;
            if (assetID < 0)
            {
                // For a temporary ID this may return null when no new ID is known, and then only
                // the original ID matches below.
                newAssetID = TempIdManager.LookupNewID(assetID);
            }

            Asset asset = g.CurrentAssetGroup.Find(o => o.AssetID == assetID || o.AssetID == newAssetID);
            if (asset != null)
            {
                DeleteFromLocalDbAndServer(asset);
            }
            g.CurrentAssetGroup.RemoveAll(o => o.AssetID == assetID || o.AssetID == newAssetID);

            foreach(Asset a in g.CurrentAssetGroup)
            {
                // Null image lists become empty lists so the Max below can count them.
                a.ImageItems = (a.ImageItems == null) ? new List<ImageItem>() : a.ImageItems;
            }
            // An empty group gives 0, since Max is not called on an empty sequence.
            g.MaxImagesInGroup = g.CurrentAssetGroup.Count > 0 ? g.CurrentAssetGroup.Max(o => o.ImageItems.Count) : 0;

            NonFilteredItems.RemoveAll(o => o.AssetID == assetID);

        }
        /// <summary>
        /// Only assets not yet on the server are deleted from the local store and temp assets;
        /// assets already on the server are only dropped from the in-memory group here.
        /// </summary>
        void DeleteFromLocalDbAndServer(Asset a)
        {
            if (a.IsOnServer == false)
            {
                Logger.Log(LogSeverity.Info, $"New Package {a.TrackingNumber} is in upload queue, removing it from queue");
                AssetManager.DeleteAsset(a.AssetID);
                AssetManager.DeleteTempAssets(a.AssetID);
            }
        }

        /// <summary>
        /// Picks singular or plural text from SelectedCount and asset or package wording from the
        /// current collection type.
        /// </summary>
        public string GetDeleteDialogTitle()
        {
            string title = string.Empty;

            if (g.CurrentCollectionType == CollectionType.Asset)
            {
                title = (SelectedCount == 1) ? TextResources.package_delete_dialog_title_singular_asset : TextResources.package_delete_dialog_title_plural_asset;
            }
            else
            {
                title = (SelectedCount == 1) ? TextResources.package_delete_dialog_message_singular : TextResources.package_delete_dialog_message_plural;
            }
            return title;
        }

        /// <summary>
        /// Builds the header, a blank line, up to five selected tracking numbers and a "plus n
        /// more" line: with 8 selected, 5 are listed and the last line reports 3 more.
        /// </summary>
        public string GetDeleteDialogMessage()
        {
            StringBuilder sb = new StringBuilder();
            string message = string.Empty;
            
            if (g.CurrentCollectionType == CollectionType.Asset)
            {
                message = (SelectedCount == 1) ? TextResources.package_delete_dialog_message_singular_asset : TextResources.package_delete_dialog_message_plural_asset;
            }
            else
            {
                message = (SelectedCount == 1) ? TextResources.package_delete_dialog_message_singular : TextResources.package_delete_dialog_message_plural;
            }
            sb.AppendLine(message);
            sb.AppendLine();


            int showMax = 5;

            // This query is lazy, so each ElementAt call walks the filtered list again from the
            // start.
            var items = FilteredItems.Where(c => c.IsSelected);

            for (int i = 0; i < Math.Min(SelectedCount, showMax); i++) {
                
                sb.Append(items.ElementAt(i).DisplayText1);
                sb.AppendLine();
            }
            var more = SelectedCount - showMax;
            if (more > 0)
            {
                sb.AppendLine();
                sb.Append(string.Format(TextResources.plus_n_more, more));
            }

            return sb.ToString();
        }

        async Task<bool> ShowDeleteMessage()
        {

            string message = GetDeleteDialogMessage();
            string title = GetDeleteDialogTitle();
            string delete = TextResources.button_remove;
            string cancel = TextResources.button_cancel;

            bool result = await ShowDialogAccept(title, message, delete, cancel);

            return result;

        }

        /// <summary>
        /// Created on first access, so the getter returns an empty list rather than null.
        /// </summary>
        public List<PackageListItem> FilteredItems
        {
            get
            {
                if (_filteredItems == null)
                {
                    _filteredItems = new List<PackageListItem>();
                }
                return _filteredItems;
            }
            set { SetProperty(ref _filteredItems, value); }
        }

        /// <summary>
        /// Created on first access like FilteredItems; it holds every loaded row, and search
        /// filters from it.
        /// </summary>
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
            set { SetProperty(ref _nonFilteredItems, value); }
        }

        List<PackageListItem> _filteredItems;
        List<PackageListItem> _nonFilteredItems;

        public PackageListViewModel(Page page, DropdownData recipientDD) : base(page)
        {
            RecipientDD = recipientDD;
            // Starting at -1 makes the assignment of 0 in LoadAssets a change, so the title and
            // toolbar refresh run on first load.
            SelectedCount = -1;
            // The returned task is not awaited, so the constructor returns before the asynchronous
            // load finishes.
            LoadAssets();
        }

        /// <summary>
        /// Resets counts and the unfiltered list, replaces the shared group with the recipient's
        /// assets when a recipient is set, then creates one row per asset, newest first.
        /// </summary>
        public async Task LoadAssets()
        {
            GroupCount = 0;
            SelectedCount = 0;
            NonFilteredItems = new List<PackageListItem>();

            if (RecipientDD != null)
            {
                List<Asset> assets = await AssetManager.GetAssetByRecipientID((int)RecipientDD.Value, g.CurrentLayout.CollectionType);
                g.CurrentAssetGroup.Clear();
                assets.ForEach(o => AssetManager.AddItemToCurrentGroup(o));
            }

            if (g.CurrentAssetGroup.Any())
            {
                GroupCount = g.CurrentAssetGroup.Count;

                var assets = g.CurrentAssetGroup.OrderByDescending(o => o.Timestamp).ToList();
                foreach (Asset asset in assets)
                {
                    // Clears the asset's check mark so a selection from earlier use of the group
                    // is not carried into printing.
                    asset.IsChecked = false;
                    PackageListItem item = new PackageListItem();
                    item.AssetID = asset.AssetID;
                    item.IsSelected = false;
                    item.DisplayText1 = asset.TrackingNumber;
                    item.OnItemSelected += OnItemSelected;

                    // Package rows show carrier, recipient name and status; asset rows show the
                    // timestamp text and event comments.
                    if (g.CurrentLayout.CollectionType == CollectionType.Package)
                    {
                        item.DisplayText2 = GetTextFromDropDown(g.Carriers, asset.CarrierID);
                        item.DisplayText3 = ContactManager.GetContact(asset.RecipientID)?.Name;
                        item.DisplayText4 = GetTextFromDropDown(g.Statuses, asset.StatusID);
                    }
                    else if (g.CurrentLayout.CollectionType == CollectionType.Asset)
                    {
                        item.DisplayText2 = asset.TimestampText;
                        item.DisplayText3 = asset.EventComments;
                    }

                    var LayoutFields = g.CurrentLayout.MobileGroupControls;
                    // When the layout has group controls, the fourth line is left empty.
                    if (LayoutFields.Count > 0)
                    {
                        item.DisplayText4 = null;
                    }

                    if (g.CurrentWorkFlowType == WorkFlowType.Scan && g.CurrentLayout.IsAutoSave)
                    {
                        // In scan workflow with auto-save the fourth line becomes the local time
                        // in 12-hour form, such as "02:30 PM".
                        item.DisplayText4 = asset.Timestamp?.ToLocalTime().ToString("hh:mm tt");
                    }

                    NonFilteredItems.Add(item);
                }

                // When the group is empty FilteredItems is not reassigned and keeps its previous
                // contents.
                FilteredItems = new List<PackageListItem>(NonFilteredItems);
            }

            // The empty-list message shows exactly when GroupCount is 0.
            IsNoPackageFoundMessageVisible = !IsPackagesListVisible;

        }

        /// <summary>
        /// Returns the DisplayText1 of the entry whose Value equals the id, or null when the list
        /// is null or has no match.
        /// </summary>
        string GetTextFromDropDown(List<DropdownData> list, int? id)
        {
            DropdownData found = null;
            string retval = null;

            if (list != null)
            {
                found = list.Find(o => o.Value == id);
                if (found != null)
                {
                    retval = found.DisplayText1;
                }
            }

            return retval;
        }
    }

    /// <summary>
    /// A list row that carries the AssetID linking it back to its Asset in the shared group.
    /// </summary>
    public class PackageListItem : DropdownData
    {
        public int AssetID { get; set; }
    }
}

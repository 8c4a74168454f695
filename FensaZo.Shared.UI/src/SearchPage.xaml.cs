/*
 * Shows a search bar with a plain list and a grouped list of choices for a MobilePopupList field,
 * driven by a SearchViewModel that also serves as the binding context. Selections from either list
 * go to the view model's ItemSelectedCommand. For locker fields, a tap instead toggles the item's
 * IsSelected, and a Done toolbar item calls ProcessLocker to act on the marked items. When the
 * page appears it wires barcode scans to the view model and focuses the search bar. When it
 * disappears it pops all modals unless KeepOpen is set.
 */
using System;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Enums;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public partial class SearchPage : PbContentPage
    {
        SearchViewModel vm = null;
        System.Windows.Input.ICommand BarcodeScannedCommand { get => g.BarcodeScannedCommand; set => g.BarcodeScannedCommand = value; }

        public SearchPage() : base(keepOutBarcodeRouting: true)
        {
            InitializeComponent();
            
        }

        public SearchPage(MobilePopupList field, bool keepOpen = false, string initialSearchText = null) : base(keepOutBarcodeRouting: true)
        {
            InitializeComponent();
            // The view model gets this page, the field and any starting search text, and is
            // assigned as the binding context in the same statement.
            this.BindingContext = vm = new SearchViewModel(this, field, initialSearchText);
            // KeepOpen is read in OnDisappearing to decide whether leaving this page also closes
            // the other modals.
            vm.KeepOpen = keepOpen;
            InitUI();
        }

        private void InitUI()
        {
            if (IsAndroid){
                searchGroupedList.SeparatorVisibility = SeparatorVisibility.None;
                searchGroupedList.SeparatorColor = Color.Transparent;
                searchList.SeparatorVisibility = SeparatorVisibility.None;
                searchList.SeparatorColor = Color.Transparent;
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The view model's barcode command is assigned each time the page appears, so scans
            // received while this page is showing go to this search.
            BarcodeScannedCommand = vm.BarcodeScannedCommand;
            // BeginInvokeOnMainThread queues the focus call instead of running it inside
            // OnAppearing.
            Device.BeginInvokeOnMainThread(() => searchBar.Focus());

            if (vm.IsLockerField)
            {
                ToolbarItems.Add(new ToolbarItem(TextResources.action_bar_done, "", () =>
                {
                    vm.ProcessLocker();
                }));
            }
        }

        void SearchItemTapped(object sender, ItemTappedEventArgs e)
        {
            DropdownData item = (DropdownData)e.Item;

            // In locker mode a tap only marks or unmarks the item. Nothing is committed until the
            // Done toolbar item is pressed.
            if (e.Item != null && e.Item is DropdownData && vm.IsLockerField)
            {
                item.IsSelected = !item.IsSelected;
            }
            else
            {
                vm.ItemSelectedCommand.Execute(item);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (!vm.KeepOpen)
            {
                vm.PopAllModals();
            }
        }

        void SearchGroupItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            vm.ItemSelectedCommand.Execute(e.SelectedItem);
        }

        void SearchItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            vm.ItemSelectedCommand.Execute(e.SelectedItem);
        }

        void GroupedList_ItemAppearing(System.Object sender, Xamarin.Forms.ItemVisibilityEventArgs e)
        {
        }

        void SearchList_ItemAppearing(System.Object sender, Xamarin.Forms.ItemVisibilityEventArgs e)
        {
        }

        void GroupedList_ItemDisappearing(System.Object sender, Xamarin.Forms.ItemVisibilityEventArgs e)
        {
        }

        void SearchList_ItemDisappearing(System.Object sender, Xamarin.Forms.ItemVisibilityEventArgs e)
        {
        }
    }
}

/*
 * Shows a package list bound to a PackageListViewModel and connects the toolbar, search bar and
 * row taps to it. The constructor creates the view model. It adds a search button only when
 * g.CurrentLayout has the PackageSorting collection type. It then builds the toolbar from the view
 * model's ActionToolbar flags and rebuilds it on each UserAccountChanged message. OnAppearing
 * reloads assets when g.PageResult reports a package change. OnDisappearing closes modals unless
 * KeepOpen is set, then resets g.PageResult so the next appearance does not reload again.
 */
using FensaZo.Shared.BL;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PackageListPage : PbContentPage {
        
        /// <summary>
        /// Also used as BindingContext, so the XAML bindings and the handlers below work on the
        /// same instance.
        /// </summary>
        private PackageListViewModel vm = null;

        /// <summary>
        /// Stays null unless the layout is for package sorting, and UpdatePackageListToolbarItems
        /// adds it only when it is not null.
        /// </summary>
        private ToolbarItem searchIconToolbarItem = null;

        public PackageListPage (DropdownData recipientDD = null) : base (true) {
            
            InitializeComponent();

            // Must be created before the toolbar is built, because UpdatePackageListToolbarItems
            // reads vm.ActionToolbar.
            this.BindingContext = vm = new PackageListViewModel(this, recipientDD);

            if(g.CurrentLayout.CollectionType == CollectionType.PackageSorting) {
                // Kept in a field so each toolbar rebuild re-adds the same button with its Clicked
                // handler instead of creating a new one.
                searchIconToolbarItem = new ToolbarItem();
                searchIconToolbarItem.Icon = "search_icon_white.png";
                searchIconToolbarItem.Clicked += SearchIcon_Clicked;
            }

            // Populate the toolbar with the default actions    
            UpdatePackageListToolbarItems();

            // Add message listeners
            MessagingCenter.Subscribe<Application>(this, MessageNames.UserAccountChanged.ToString(), sender => UpdatePackageListToolbarItems());
        }

        ~PackageListPage() {
            // Remove message listeners
            MessagingCenter.Unsubscribe<Application>(this, MessageNames.UserAccountChanged.ToString());
        }

        protected override void OnAppearing() {
            base.OnAppearing();

            // Reset on every appearance, so KeepOpen must be set again before leaving for
            // OnDisappearing to skip PopAllModals.
            vm.KeepOpen = false;

            if(g.PageResult == PageResults.PackageChange) {
                vm.LoadAssets();
            }
        }

        protected override void OnDisappearing() {
            base.OnDisappearing();

            if(!vm.KeepOpen)
                vm.PopAllModals();

            g.PageResult = PageResults.None;
        }

        private void UpdatePackageListToolbarItems() {
            // The toolbar is cleared first so that rebuilding it after an account change does not
            // duplicate buttons. Buttons are added in the order search, print, edit, details.
            ToolbarItems.Clear();

            if(searchIconToolbarItem != null)
                ToolbarItems.Add(searchIconToolbarItem);

            // Only a flag equal to true adds its button, and each button is bound to the matching
            // view model command.
            if(vm.ActionToolbar.ShowPrintLabel == true) {
                var printLabelMenu = new ToolbarItem();
                printLabelMenu.AutomationId = "toolbarPrintLabel";
                printLabelMenu.Icon = "icon_printer_white.png";
                printLabelMenu.Command = vm.PrintCommand;
                printLabelMenu.Order = ToolbarItemOrder.Primary;
                ToolbarItems.Add(printLabelMenu);
            }

            if(vm.ActionToolbar.ShowPackageEditMenu == true) {
                var packageEditMenu = new ToolbarItem();
                packageEditMenu.AutomationId = "toolbarPackageEditMenu";
                packageEditMenu.Icon = "icon_edit_white.png";
                packageEditMenu.Command = vm.PackageEditCommand;
                packageEditMenu.Order = ToolbarItemOrder.Primary;
                ToolbarItems.Add(packageEditMenu);
            }

            if(vm.ActionToolbar.ShowPackageDetailsMenu == true) {
                var packageDetailsMenu = new ToolbarItem();
                packageDetailsMenu.AutomationId = "toolbarPackageDetails";
                packageDetailsMenu.Icon = "icon_view_white.png";
                packageDetailsMenu.Command = vm.ShowPackageDetailsCommand;
                packageDetailsMenu.Order = ToolbarItemOrder.Primary;
                ToolbarItems.Add(packageDetailsMenu);
            }
        }

        private void AddCloseToolbarItem() {
            var closeMenu = new ToolbarItem();
            closeMenu.AutomationId = "toolbarCancel";
            closeMenu.Icon = "ic_close_white.png";
            closeMenu.Command = vm.PopModalCommand;
            closeMenu.Order = ToolbarItemOrder.Primary;
            closeMenu.Priority = 0;
            ToolbarItems.Add(closeMenu);
        }

        private void Row_OnTapped(object sender, ItemTappedEventArgs e) {
            // The is check also rejects null, and items that are not a PackageListItem are
            // ignored.
            if(e.Item != null && e.Item is PackageListItem) {                
                var packageInfo = (PackageListItem)e.Item;
                packageInfo.IsSelected = !packageInfo.IsSelected;
            }            
        }
        
        private void SearchIcon_Clicked(object sender, EventArgs e) {
            // Focus is requested only when the search bar becomes visible, so the user can type at
            // once.
            vm.IsSearchVisible = !vm.IsSearchVisible;

            if(vm.IsSearchVisible) {
                searchBar.Focus();
            }
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e) {
            // A null new text is stored as an empty string, so this handler never sets SearchText
            // to null.
            if(e.NewTextValue != null)
                vm.SearchText = e.NewTextValue;
            else
                vm.SearchText = string.Empty;
        }
    }
}

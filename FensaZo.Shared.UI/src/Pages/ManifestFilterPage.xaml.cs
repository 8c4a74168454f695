/*
 * Page with a filter tab and a sort tab, editing its choices through a ManifestFilterViewModel
 * that receives this page and a callback for refreshing the filter list. The constructor restores
 * the last chosen tab from settings and builds Cancel and Apply toolbar items bound to the view
 * model's commands. Each time the page appears, KeepOpen is set to true, and a pending
 * ManifestFilterSelect result is processed and then shown by reloading the list. When the page
 * disappears, modals are popped only if the view model has cleared KeepOpen since then.
 */
using Rg.Plugins.Popup.Popups;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManifestFilterPage : PbContentPage
    {
        private ManifestFilterViewModel vm;

        public ManifestFilterPage() : base(true)
        {
            InitializeComponent();

            BindingContext = vm = new ManifestFilterViewModel(this, ReloadFilterList);

            var tabs = new System.Collections.Generic.List<string>();
            tabs.Add(TextResources.manifest_filter_tab_title_filter);
            tabs.Add(TextResources.manifest_filter_tab_title_sort);
            tabControl.Children = tabs;
            // The saved index must be 0 (filter) or 1 (sort), since the list holds exactly two
            // titles; any other value throws.
            tabControl.ItemSelected = tabs[g.Settings.SelectedManifestFilterTabIndex];

            UpdateToolbarItems();
        }

        private void UpdateToolbarItems()
        {
            // Clearing first means a repeat call replaces the two items instead of adding
            // duplicates.
            ToolbarItems.Clear();

            var toolbarCancel = new ToolbarItem
            {
                AutomationId = "toolbarCancel",
                Text = TextResources.action_bar_cancel,
                Command = vm.CancelCommand,
                Order = ToolbarItemOrder.Secondary
            };

            ToolbarItems.Add(toolbarCancel);

            var toolbarApply = new ToolbarItem
            {
                AutomationId = "toolbarApply",
                Text = TextResources.action_bar_apply,
                Command = vm.ApplyCommand,
                Order = ToolbarItemOrder.Secondary
            };

            ToolbarItems.Add(toolbarApply);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            vm.KeepOpen = true;

            // The selection is processed before the reload so the list shows the updated filter
            // values.
            if (g.PageResult == PageResults.ManifestFilterSelect)
            {
                vm.ProcessFilterSelection();
                ReloadFilterList();
            }
        }

        private int ReloadFilterList()
        {
            ReloadListView(this.listFilterOptions);
            return 0;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (!vm.KeepOpen)
            {
                vm.PopAllModals();
            }
        }

        void TabControl_ValueChanged(object sender, SelectedItemChangedEventArgs e)
        {
            var seletedString = (string)e.SelectedItem;
            // The tab titles differ, so the index tells the tabs apart: 0 for filter, 1 for sort.
            var index = tabControl.Children.IndexOf(seletedString);
            vm.TabChanged(index);
        }

        private void SortOrder_Row_OnTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && e.Item is DropdownData)
            {
                var model = (DropdownData)e.Item;
                // Clearing the ListView selection afterwards stops the tapped row from staying
                // highlighted.
                model.IsSelected = true;
                ((ListView) sender).SelectedItem = null;
            }
        }

        private void SortFields_Row_OnTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && e.Item is DropdownData)
            {
                var model = (DropdownData)e.Item;
                model.IsSelected = true;
                ((ListView) sender).SelectedItem = null;
            }
        }

        private void FilterOptions_Row_OnTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && e.Item is DropdownData)
            {
                var model = (DropdownData)e.Item;
                // Filter rows are not marked as selected here; the tapped item goes to the view
                // model instead.
                vm.OpenManifestFilter(model);
            }
        }
    }
}

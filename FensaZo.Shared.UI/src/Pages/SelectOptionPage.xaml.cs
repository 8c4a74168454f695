/*
 * Shows a list of DropdownData entries and lets the user select one or several, with a
 * SelectOptionViewModel as binding context that holds the selection state and commands. Cancel and
 * Apply toolbar items are added only when the list has entries. Row taps change each item's
 * IsSelected flag directly. The KeepOpen flag is set on every appearance, and when the page
 * disappears it decides whether all modals are popped.
 */
using Rg.Plugins.Popup.Services;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI.Pages 
{
	public partial class SelectOptionPage : PbContentPage
	{
        private SelectOptionViewModel vm;

        public SelectOptionPage(string formTitle, List<DropdownData> options, string notFoundMessage = null, bool multiSelect = false, bool isOptional = false) : base(true)
		{
			InitializeComponent();

            BindingContext = vm = new SelectOptionViewModel(this, formTitle, options, notFoundMessage, multiSelect);
            vm.IsOptional = isOptional;

            // This must run after vm is assigned, because the toolbar items bind to its commands.
            UpdateToolbarItems(options);
        }

        private void UpdateToolbarItems(List<DropdownData> options)
        {
            if (!Util.IsEmpty(options))
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    Command = vm.CancelCommand,
                    AutomationId = "toolbarCancel",
                    Text = TextResources.action_bar_cancel,
                    Order = ToolbarItemOrder.Primary
                });
                ToolbarItems.Add(new ToolbarItem
                {
                    Command = vm.ApplyCommand,
                    AutomationId = "toolbarApply",
                    Text = TextResources.action_bar_apply,
                    Order = ToolbarItemOrder.Primary
                });
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            vm.KeepOpen = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // KeepOpen was set true in OnAppearing, so modals are popped only if something cleared
            // it meanwhile.
            if (!vm.KeepOpen)
                vm.PopAllModals();
        }

        private void Row_OnTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && e.Item is DropdownData)
            {
                var data = (DropdownData)e.Item;

                // In single-select mode a tap selects the row; only an optional list lets a tap on
                // a selected row clear it, since !(true && true) is false.
                if (vm.MultiSelect)
                    data.IsSelected = !data.IsSelected;
                else
                    data.IsSelected = !(vm.IsOptional && data.IsSelected);

                ((ListView) sender).SelectedItem = null;
            }
        }
    }
}

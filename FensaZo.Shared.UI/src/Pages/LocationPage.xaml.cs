/*
 * Edits one location through three chained pickers: building, floor and office. Focusing a field
 * sets vm.KeepOpen, records the field name in vm.SelectedField, puts the field's current value in
 * the shared g.CurrentSelectedItem and pushes a SearchPage. When the page shows again, OnAppearing
 * writes g.CurrentSelectedItem back into the field that SelectedField names and then clears it.
 * KeepOpen is what tells a trip to the search page apart from really leaving the page. Saving goes
 * through a toolbar item bound to the view model's SaveCommand.
 */
using Xamarin.Forms;
using FensaZo.Shared.BL;
using FensaZo.Shared.UI.ViewModels;

namespace FensaZo.Shared.UI.Pages
{
	public partial class LocationPage : PbContentPage
	{
        LocationViewModel vm;
        public LocationPage(int? locationId) : base(true)
        {
            InitializeComponent();
            // vm has to be set before AddSaveToolbarItem runs, because that method reads
            // vm.SaveCommand.
            this.BindingContext = vm = new LocationViewModel(this,locationId);
            AddSaveToolbarItem();
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reset here so that leaving the page later, other than through a picker, pops the
            // modals.
            vm.KeepOpen = false; 

            if (g.CurrentSelectedItem != null)
            {
                // A Value of int.MinValue marks a cleared choice and is stored as null.
                DropdownData dd = g.CurrentSelectedItem.Value == int.MinValue ? null : g.CurrentSelectedItem;

                // These names must match the FieldName values set in the focus handlers; any other
                // name leaves all three fields unchanged, though the shared item is still cleared.
                switch (this.vm.SelectedField)
                {
                    case "LocationBuilding":
                        vm.LocationBuilding = dd;
                        break;
                    case "LocationFloor":
                        vm.LocationFloor = dd;
                        break;
                    case "LocationOffice":
                        vm.LocationOffice = dd;
                        break;
                }
                // Clearing the item keeps a later appearance from applying the same pick again.
                g.CurrentSelectedItem = null;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // KeepOpen is true only while a focus handler has sent the user to a search page.
            if (vm.KeepOpen == false)
                vm.PopAllModals(); 
        }


        private void BuildingFocused(object sender, FocusEventArgs e)
        {
            // Set before the push so that OnDisappearing, which fires as the search page opens,
            // skips PopAllModals.
            this.vm.KeepOpen = true;
            MobilePopupList listInfo = new MobilePopupList();
            listInfo.FieldName = "LocationBuilding";
            listInfo.ValueField = "";
            listInfo.Caption = Localization.Resx.TextResources.add_contact_building_title;
            vm.SelectedField = listInfo.FieldName;

            // With no building chosen, g.CurrentSelectedItem is left as it was.
            if (vm.LocationBuilding != null)
                g.CurrentSelectedItem = vm.LocationBuilding;

            vm.PushPage(new SearchPage(listInfo, true, null), true);
        }

        private void FloorFocused(object sender, FocusEventArgs e)
        {
            // With no building, the handler returns before touching KeepOpen, so nothing is
            // opened.
            if (vm.LocationBuilding == null)
                return;
            this.vm.KeepOpen = true;
            MobilePopupList listInfo = new MobilePopupList();
            listInfo.FieldName = "LocationFloor";
            // Needs a building already chosen; with LocationBuilding null the search page is not
            // opened.
            listInfo.DataSourceID = vm.LocationBuilding.Value;
            vm.SelectedField = listInfo.FieldName;
            listInfo.Caption = Localization.Resx.TextResources.add_contact_floor_title;

            if (vm.LocationFloor != null)
                g.CurrentSelectedItem = vm.LocationFloor;

            vm.PushPage(new SearchPage(listInfo, true, null), true);
        }

        private void OfficeFocused(object sender, FocusEventArgs e)
        {
            if (vm.LocationFloor == null)
                return;
            this.vm.KeepOpen = true;
            MobilePopupList listInfo = new MobilePopupList();
            listInfo.FieldName = "LocationOffice";
            // Same rule one level down: the office list is filtered by the chosen floor and is not
            // opened if none is set.
            listInfo.DataSourceID = vm.LocationFloor.Value;
            vm.SelectedField = listInfo.FieldName;
            listInfo.Caption = Localization.Resx.TextResources.add_contact_office_title;

            if (vm.LocationOffice != null)
                g.CurrentSelectedItem = vm.LocationOffice;

            vm.PushPage(new SearchPage(listInfo, true, null), true);
        }

        private void AddSaveToolbarItem()
        {
            ToolbarItem saveItem = new ToolbarItem();
            saveItem.AutomationId = "toolbarSave";
            saveItem.Text = Localization.Resx.TextResources.action_bar_save;
            saveItem.Command = vm.SaveCommand;
            saveItem.Order = ToolbarItemOrder.Primary;
            saveItem.Priority = 0;
            this.ToolbarItems.Add(saveItem);
        }
    }
}

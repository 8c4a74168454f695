using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
    public partial class AddContactPage : PbContentPage
    {
        private AddContactViewModel vm;


        /// <summary>
        /// This constructor sets no BindingContext and no view model, so handlers that use vm would
        /// throw if the page were built this way.
        /// </summary>
        public AddContactPage() : base(true)
        {
            InitializeComponent();

        }

        public AddContactPage(string fieldName, string name) : base(true)
        {
            InitializeComponent();

            // The view model is kept in a field because the event handlers below read and set its
            // state directly.
            BindingContext = vm = new AddContactViewModel(this, fieldName, name);

            //when the Apply button is tapped, notify to scroll on top so that user can see any error messages in the form.
            MessagingCenter.Subscribe<Xamarin.Forms.Application>(this, MessageNames.ADD_CONTACT_ERROR.ToString(), (sender) =>
            {
                ScrollToTop();
            });

            // When add new recipent or sender inline then Auto focus on the First text box
            // so let user start the focus with First name as being the mandatory field
            if (fieldName == "recipient_id" || fieldName == "assigned_id")
            {
                entryFirstName.Focus();
            }
            // When add new sender inline then Auto focus on the Full text box
            // so let user start from the Sender Full Name text box 
            else if (fieldName == "sender_id")
            {
                entryFullName.Focus();
            }

            // Method to verify the email notification address user input
            entryEmailNotification.TextChanged += (sender, e) => {
                // Display validation error message image if the input is not in valid email format
                vm.ValidateEmail(); 
            };

            // Method to check value changed in First Name enrty box
            entryFirstName.TextChanged += (sender, e) => {
                // Clear the Error message as user enter some valid value, no need to rise the valid required message
                vm.IsError = false;
            };
            // Method to check value changed in Middle Name enrty box
            entryMiddleName.TextChanged += (sender, e) => {
                // Clear the Error message as user enter some valid value, no need to rise the valid required message
                vm.IsError = false;
            };
            // Method to check value changed in Last Name enrty box
            entryLastName.TextChanged += (sender, e) => {
                // Clear the Error message as user enter some valid value, no need to rise the valid required message
                vm.IsError = false;
            };
            // Method to check value changed in Unique ID enrty box
            entryUniqueID.TextChanged += (sender, e) => {
                // Clear the Error message as user enter some valid value, no need to rise the valid required message
                vm.IsError = false;
            };
        }

        /// <summary>
        /// Builds a primary Save toolbar item bound to the view model's SaveCommand; it needs vm to
        /// be set first.
        /// </summary>
        private void AddSaveToolbarItem()
        {
            var toolbarItemSave = new ToolbarItem();
            toolbarItemSave.AutomationId = "toolbarSave";
            toolbarItemSave.Text = TextResources.action_bar_save;
            toolbarItemSave.Command = vm.SaveCommand;
            toolbarItemSave.Order = ToolbarItemOrder.Primary;
            toolbarItemSave.Priority = 0;
            ToolbarItems.Add(toolbarItemSave);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            //store selected item in static class
            if (PbContentPage.Global.CurrentSelectedItem != null)
            {
                int? lkpId = PbContentPage.Global.CurrentSelectedItem.Value;
                // A selected item whose Value is int.MinValue marks the "not applicable" choice
                // and clears the field to null.
                DropdownData dropdownItem = lkpId == int.MinValue ? null : PbContentPage.Global.CurrentSelectedItem; // Checking option entered NA  to be null

                // The picker result is applied to whichever field opened the search page, recorded
                // in SelectedField before the push; an unmatched name leaves all three location
                // fields unchanged.
                switch (vm.SelectedField)
                {
                    case nameof(vm.LocationBuilding):
                        vm.LocationBuilding = dropdownItem;
                        break;
                    case nameof(vm.LocationFloor):
                        vm.LocationFloor = dropdownItem;
                        break;
                    case nameof(vm.LocationOffice):
                        vm.LocationOffice = dropdownItem;
                        break;
                    default:
                        break;
                }

                // The shared selection is cleared once consumed so a later OnAppearing, such as
                // returning from another page, does not reapply it.
                PbContentPage.Global.CurrentSelectedItem = null;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Unsubscribing here pairs with the subscription made in the constructor, so an error
            // message no longer scrolls this page once it is hidden.
            UnsubscribeMessages();
        }

		/// <summary>
		/// The Completed handlers move focus through first, middle and last name to the e-mail
		/// notification entry.
		/// </summary>
		void FirstNameCompleted(object sender, EventArgs e)
		{
			entryMiddleName.Focus();
		}

		void MiddleNameCompleted(object sender, EventArgs e)
		{
			entryLastName.Focus();
		}

		void LastNameCompleted(object sender, EventArgs e)
		{
			entryEmailNotification.Focus();
		}

		/// <summary>
		/// Opens the building search page; SelectedField tells OnAppearing where to store the
		/// result when this page shows again.
		/// </summary>
		void BuildingFocused(object sender, FocusEventArgs e)
		{
            MobilePopupList sourceList = new MobilePopupList();
            sourceList.FieldName = nameof(vm.LocationBuilding);
            // An empty ValueField is set for buildings only, while floors and offices set a
            // DataSourceID instead.
            sourceList.ValueField = "";
            sourceList.Caption = TextResources.add_contact_building_title;
            vm.SelectedField = sourceList.FieldName;

            // Passing the current choice through the shared global lets the search page show it as
            // selected; when nothing is chosen the global is left as it is.
            if (vm.LocationBuilding != null)
                PbContentPage.Global.CurrentSelectedItem = vm.LocationBuilding;

            vm.PushPage(new SearchPage(sourceList, true), true);
        }

        void FloorFocused(object sender, FocusEventArgs e)
        {
            MobilePopupList sourceList = new MobilePopupList();
            sourceList.FieldName = nameof(vm.LocationFloor);
            // Requires a building to be chosen first; with LocationBuilding or its Value null the
            // search page is not opened, and the floor list is filtered by the building's Value.
            if (vm.LocationBuilding == null || vm.LocationBuilding.Value == null)
                return;
            sourceList.DataSourceID = (int)vm.LocationBuilding.Value.Value;
            vm.SelectedField = sourceList.FieldName;
            sourceList.Caption = TextResources.add_contact_floor_title;

            if (vm.LocationFloor != null)
                PbContentPage.Global.CurrentSelectedItem = vm.LocationFloor;

            vm.PushPage(new SearchPage(sourceList, true), true);
        }

        void OfficeFocused(object sender, FocusEventArgs e)
        {
            MobilePopupList sourceList = new MobilePopupList();
            sourceList.FieldName = nameof(vm.LocationOffice);
            // Requires a floor to be chosen first; with LocationFloor or its Value null the search
            // page is not opened, and the office list is filtered by the floor's Value.
            if (vm.LocationFloor == null || vm.LocationFloor.Value == null)
                return;
            sourceList.DataSourceID = (int)vm.LocationFloor.Value.Value;
            vm.SelectedField = sourceList.FieldName;
            sourceList.Caption = TextResources.add_contact_office_title;

            if (vm.LocationOffice != null)
                PbContentPage.Global.CurrentSelectedItem = vm.LocationOffice;

            vm.PushPage(new SearchPage(sourceList, true), true);
            entryEmailNotification.Focus();
        }

        void IsRecipientLabel_Tapped(object sender, EventArgs e)
        {
            // Clear the Error message as user enter some valid value, no need to rise the valid required message
            vm.IsError = false;
            // toggle the check box selection only when it is enabled
            if (checkboxRecipient.IsEnabled)
            {
                vm.IsRecipient = !vm.IsRecipient;
            }
        }

        void IsSenderLabel_Tapped(object sender, EventArgs e)
        {
            // Clear the Error message as user enter some valid value, no need to rise the valid required message
            vm.IsError = false;
            // toggle the check box selection only when it is enabled
            if (checkboxSender.IsEnabled)
            {
                vm.IsSender = !vm.IsSender;
            }
        }

        void IsAccessibilityRequiredLabel_Tapped(object sender, EventArgs e)
        {
            // Unlike the other check box labels, this toggle does not test IsEnabled and does not
            // clear IsError.
            vm.IsAccessibilityRequired = !vm.IsAccessibilityRequired;
        }

        void IsEmailNotificationLabel_Tapped(object sender, EventArgs e)
        {
            // Toggle the check box selection only when it is enabled
            if (checkboxNotification.IsEnabled)
            {
                vm.IsNotification = !vm.IsNotification;
            }
        }

        private void ScrollToTop()
        {
            // Scrolls so the form error label sits at the top of the view; the returned task is
            // not awaited.
            scrollView.ScrollToAsync(labelFormError, ScrollToPosition.Start, true);
        }

        private void UnsubscribeMessages()
        {
            MessagingCenter.Unsubscribe<Application>(this, MessageNames.ADD_CONTACT_ERROR.ToString());
        }
    }
}

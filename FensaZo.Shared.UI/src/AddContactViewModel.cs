/*
 * Backs the add-contact form. The constructor picks the contact type from the name of the field
 * that opened the form and pre-fills the name. Bindable properties hold the form values, and
 * computed visibility flags combine the recipient choice with g.Settings. Setters chain their
 * effects: a change to IsRecipient re-announces every flag derived from it, and each location
 * level clears the level below it. SaveCommand runs ExecuteSave, which checks the required name,
 * the e-mail and the unique ID, refuses a same-named contact that already has the requested types,
 * stores a new Contact through ContactManager.AddContact, makes it the current selection and
 * closes all modals.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Add contact page, opened from the search page of a contact field. A recipient is named by
    /// first, middle and last name, a sender-only contact by one full name. Save adds the contact
    /// locally (queued for upload), hands it back as the field's selection and closes the modal.
    /// </summary>
    public class AddContactViewModel : ViewModelBase
    {
        /// <summary>
        /// Kept for ExecuteSave, which also sets g.CurrentSigner when this is "assigned_id".
        /// </summary>
        private readonly string fieldName;

        public AddContactViewModel(AddContactPage page, string fieldName, string name) : base(page)
        {
            this.fieldName = fieldName;
            // Only "sender_id" counts as a sender field. Any other field name, null included,
            // opens the form for a recipient.
            bool isSenderField = fieldName == "sender_id";

            // For a sender field, sender is ticked and locked, and recipient can be added while
            // ContactManager.IsRecipientsFull() is false. For any other field, recipient is ticked
            // and locked, and sender can be added.
            IsRecipientEnabled = isSenderField && !ContactManager.IsRecipientsFull();
            IsSenderEnabled = !isSenderField;
            IsRecipient = !isSenderField;
            IsSender = isSenderField;

            // The text typed in the search page becomes the name of the new contact.
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Example: "  Ann  Marie Lee " becomes FullName "Ann  Marie Lee" for a sender
                // field, with the inner spaces kept. For a recipient field it becomes FirstName
                // "Ann" and LastName "Marie Lee", and MiddleName stays null.
                if (isSenderField)
                {
                    FullName = name.Trim();
                }
                else
                {
                    var parts = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // parts always has an entry, because the whitespace check plus Trim leave a
                    // string that starts with a non-space character.
                    FirstName = parts[0];
                    if (parts.Length > 1)
                        LastName = string.Join(" ", parts.Skip(1));
                }
            }
        }

        /// <summary>
        /// Name of the location field whose search page is open (LocationBuilding, LocationFloor
        /// or LocationOffice).
        /// </summary>
        public string SelectedField { get; set; }

        #region Type
        private bool _isRecipient;
        public bool IsRecipient
        {
            get { return _isRecipient; }
            set
            {
                // Only a real change notifies the dependents. Each listed property reads
                // IsRecipient directly or through IsEmailNotificationVisible or
                // HasLocationEnabled, so any new property derived from IsRecipient must be added
                // here too.
                if (SetProperty(ref _isRecipient, value))
                {
                    OnPropertyChanged(nameof(IsFullNameAvailable));
                    OnPropertyChanged(nameof(IsEmailNotificationVisible));
                    OnPropertyChanged(nameof(IsEmailNotificationTextVisible));
                    OnPropertyChanged(nameof(IsEmailNotificationTextHelperVisible));
                    OnPropertyChanged(nameof(IsLockerEnabled));
                    OnPropertyChanged(nameof(HasLocationEnabled));
                    OnPropertyChanged(nameof(IsBuildingAvailableForContact));
                }
            }
        }

        private bool _isSender;
        public bool IsSender
        {
            get { return _isSender; }
            set { SetProperty(ref _isSender, value); }
        }

        private bool _isRecipientEnabled;
        public bool IsRecipientEnabled
        {
            get { return _isRecipientEnabled; }
            set { SetProperty(ref _isRecipientEnabled, value); }
        }

        private bool _isSenderEnabled;
        public bool IsSenderEnabled
        {
            get { return _isSenderEnabled; }
            set { SetProperty(ref _isSenderEnabled, value); }
        }
        #endregion

        #region Names and IDs
        // A sender-only contact has one full name; a recipient has its name in parts.
        public bool IsFullNameAvailable => !IsRecipient;

        public bool IsMiddleNameSupported => true;

        public bool HasUniqueIDEnabled => g.Settings.ContactUniqueIDEnabled;

        private string _fullName;
        public string FullName
        {
            get { return _fullName; }
            set { SetProperty(ref _fullName, value); }
        }

        private string _firstName;
        public string FirstName
        {
            get { return _firstName; }
            set { SetProperty(ref _firstName, value); }
        }

        private string _middleName;
        public string MiddleName
        {
            get { return _middleName; }
            set { SetProperty(ref _middleName, value); }
        }

        private string _lastName;
        public string LastName
        {
            get { return _lastName; }
            set { SetProperty(ref _lastName, value); }
        }

        private string _uniqueID;
        public string UniqueID
        {
            get { return _uniqueID; }
            set { SetProperty(ref _uniqueID, value); }
        }

        private string _mobile;
        public string Mobile
        {
            get { return _mobile; }
            set { SetProperty(ref _mobile, value); }
        }
        #endregion

        #region E-mail notification
        private string _email;
        public string Email
        {
            get { return _email; }
            set { SetProperty(ref _email, value); }
        }

        /// <summary>
        /// IsValidEmail and IsInvalidEmail change only in ValidateEmail, not when Email changes, so
        /// they describe the address as it was at the last validation.
        /// </summary>
        private bool _isValidEmail;
        public bool IsValidEmail
        {
            get { return _isValidEmail; }
            set { SetProperty(ref _isValidEmail, value); }
        }

        private bool _isInvalidEmail;
        public bool IsInvalidEmail
        {
            get { return _isInvalidEmail; }
            set { SetProperty(ref _isInvalidEmail, value); }
        }

        private bool _isNotification;
        public bool IsNotification
        {
            get { return _isNotification; }
            set { SetProperty(ref _isNotification, value); }
        }

        public bool IsEmailNotificationVisible => IsRecipient && g.Settings.EmailNotifications;

        public bool IsEmailNotificationTextVisible => IsEmailNotificationVisible;

        public bool IsEmailNotificationTextHelperVisible => IsEmailNotificationVisible;

        /// <summary>
        /// An empty address is neither valid nor invalid; notification needs a valid one.
        /// </summary>
        public void ValidateEmail()
        {
            bool hasEmail = !string.IsNullOrWhiteSpace(Email);
            // Email.Trim() is reached only when hasEmail is true, so a null Email is never
            // dereferenced.
            IsValidEmail = hasEmail && Util.IsValidEmail(Email.Trim());
            IsInvalidEmail = hasEmail && !IsValidEmail;
            // Unticking notification here means the Contact built in ExecuteSave, which runs
            // ValidateEmail first, never carries IsNotification true without a valid address.
            if (!IsValidEmail)
                IsNotification = false;
        }
        #endregion

        #region Accessibility
        /// <summary>
        /// ExecuteSave also requires this flag, so an accessibility tick made while lockers are off
        /// is not saved.
        /// </summary>
        public bool IsLockerEnabled => IsRecipient && g.Settings.LockerEnabled;

        private bool _isAccessibilityRequired;
        public bool IsAccessibilityRequired
        {
            get { return _isAccessibilityRequired; }
            set { SetProperty(ref _isAccessibilityRequired, value); }
        }
        #endregion

        #region Location
        public bool HasLocationEnabled => IsRecipient && g.Settings.RecipientLocationEnabled;

        public bool IsBuildingAvailableForContact => HasLocationEnabled && LocationManager.HasLocations;

        /// <summary>
        /// A missing building, or a building with a null Value, gives false without calling
        /// LocationManager.
        /// </summary>
        public bool IsFloorAvailableForBuilding => LocationBuilding?.Value != null && LocationManager.HasChildren(LocationBuilding.Value);

        public bool IsOfficeAvailableForFloor => LocationFloor?.Value != null && LocationManager.HasChildren(LocationFloor.Value);

        public string Building => LocationBuilding?.DisplayText1;

        public string Floor => LocationFloor?.DisplayText1;

        public string Office => LocationOffice?.DisplayText1;

        private DropdownData _locationBuilding;
        public DropdownData LocationBuilding
        {
            get { return _locationBuilding; }
            set
            {
                // When a floor was set, clearing it here makes the floor setter clear
                // LocationOffice in turn.
                if (SetProperty(ref _locationBuilding, value))
                {
                    // A new building makes the floor and office of the old one meaningless.
                    LocationFloor = null;
                    OnPropertyChanged(nameof(Building));
                    OnPropertyChanged(nameof(IsFloorAvailableForBuilding));
                }
            }
        }

        private DropdownData _locationFloor;
        public DropdownData LocationFloor
        {
            get { return _locationFloor; }
            set
            {
                if (SetProperty(ref _locationFloor, value))
                {
                    LocationOffice = null;
                    OnPropertyChanged(nameof(Floor));
                    OnPropertyChanged(nameof(IsOfficeAvailableForFloor));
                }
            }
        }

        private DropdownData _locationOffice;
        public DropdownData LocationOffice
        {
            get { return _locationOffice; }
            set
            {
                if (SetProperty(ref _locationOffice, value))
                    OnPropertyChanged(nameof(Office));
            }
        }

        // The deepest level chosen is the contact's location.
        private int? SelectedLocationID => LocationOffice?.Value ?? LocationFloor?.Value ?? LocationBuilding?.Value;
        #endregion

        #region Save
        private ICommand _saveCommand;
        /// <summary>
        /// The command is created on first use and then reused. The IsBusy check in ExecuteSave
        /// stops a second tap during the awaited save, because IsBusy is set before the first
        /// await.
        /// </summary>
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new Command(async () => await ExecuteSave()));

        private async Task ExecuteSave()
        {
            if (IsBusy)
                return;

            // This name is what ContactManager.Find matches on below. A recipient's name is built
            // from the trimmed parts, and a sender-only contact's name is the trimmed FullName.
            string name = IsRecipient ? Contact.JoinName(Util.Trim(FirstName), Util.Trim(MiddleName), Util.Trim(LastName)) : Util.Trim(FullName);
            // Fails when neither type is ticked or when the name the type needs is blank. A
            // recipient needs only FirstName; middle and last names may be empty.
            if ((!IsRecipient && !IsSender) || string.IsNullOrWhiteSpace(IsRecipient ? FirstName : FullName))
            {
                ShowFormError(TextResources.form_missing_required_field);
                return;
            }

            // Validation runs again here because the e-mail flags do not follow Email. An empty
            // address passes.
            ValidateEmail();
            if (IsInvalidEmail)
            {
                ShowFormError(TextResources.add_contact_error);
                return;
            }

            // When unique IDs are disabled, any typed ID is dropped; a null or empty ID skips the
            // duplicate lookup.
            string uniqueID = HasUniqueIDEnabled ? Util.Trim(UniqueID) : null;
            if (!string.IsNullOrEmpty(uniqueID) && ContactManager.FindUniqueID(uniqueID) != null)
            {
                ShowFormError(TextResources.add_contact_id_already_exists);
                return;
            }

            // Example: both boxes ticked give RECIPIENT | SENDER, and recipient alone gives
            // RECIPIENT | NONE, which is RECIPIENT.
            ContactType type = (IsRecipient ? ContactType.RECIPIENT : ContactType.NONE) | (IsSender ? ContactType.SENDER : ContactType.NONE);
            // locationID is the deepest level chosen. For example, building 3 and floor 7 with no
            // office give 7. When location is disabled for the contact, it is null even if levels
            // were chosen.
            int? locationID = HasLocationEnabled ? SelectedLocationID : null;

            // A contact of that name that already has these types is not created twice; one with
            // other types gets these added by ContactManager.AddContact.
            Contact existing = ContactManager.Find(name);
            // The test holds only when the existing contact already has every requested type.
            // Example: existing SENDER with requested RECIPIENT | SENDER gives SENDER & requested
            // = SENDER, which is not equal to the request, so the save goes on. The message chosen
            // depends on whether the stored LocationID equals the new one.
            if (existing != null && (existing.Type & type) == type)
            {
                ShowFormError(existing.LocationID == locationID ? TextResources.add_contact_already_exists : TextResources.add_contact_already_exists_another_location);
                return;
            }

            // A message from an earlier attempt stays until every check has passed.
            IsError = false;
            IsBusy = true;
            Contact contact;
            try
            {
                contact = new Contact();
                contact.Name = name;
                // Only a recipient gets the name parts; a sender-only contact carries just Name.
                if (IsRecipient)
                {
                    contact.FirstName = Util.Trim(FirstName);
                    contact.MiddleName = Util.Trim(MiddleName);
                    contact.LastName = Util.Trim(LastName);
                }
                contact.Type = type;
                contact.UniqueID = uniqueID;
                contact.Mobile = Util.Trim(Mobile);
                contact.Email = Util.Trim(Email);
                contact.IsNotification = IsNotification;
                contact.IsAccessibilityRequired = IsLockerEnabled && IsAccessibilityRequired;
                contact.LocationID = locationID;
                // The full location name is looked up only when there is an ID to look up.
                if (locationID.HasValue)
                    contact.LocationFullName = LocationManager.GetLocationFullName(locationID);

                // The contact returned by AddContact replaces the local one, and its ContactID and
                // dropdown form are used below. The last argument is true only when a unique ID
                // was entered.
                contact = await ContactManager.AddContact(contact, true, !string.IsNullOrEmpty(uniqueID));
            }
            catch (Exception ex)
            {
                // On failure the page stays open with its inputs, and no selection is set.
                Logger.Log(LogSeverity.Error, "Add contact failed", ex);
                ShowFormError(TextResources.add_contact_error);
                return;
            }
            finally
            {
                // This also runs on the return inside catch, so the form is never left busy.
                IsBusy = false;
            }

            Logger.Log(LogSeverity.Info, $"Contact added: {contact.ContactID}");

            // The new contact becomes the selection of the field that opened the search page,
            // as a pick from the search list would.
            var dd = contact.ToDropdownData();
            // g.CurrentSelectedItem is set for every field, and g.CurrentSigner is set as well for
            // "assigned_id".
            g.CurrentSelectedItem = dd;
            if (fieldName == "assigned_id")
                g.CurrentSigner = dd;

            // The sync message goes out only after the contact is stored, and before the modals
            // close.
            SendSyncTransMessage();
            await PopAllModals();
        }

        /// <summary>
        /// Every validation failure and every failed save reports through here.
        /// </summary>
        private void ShowFormError(string message)
        {
            ShowErrorMessage(message);
            // The page scrolls up so the message is seen.
            SendMessage(MessageNames.ADD_CONTACT_ERROR);
        }
        #endregion
    }
}

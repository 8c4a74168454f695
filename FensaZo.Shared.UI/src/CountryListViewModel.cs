using System.Collections.Generic;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Support numbers and hours of every country; the page closes with PopModalCommand.
    /// </summary>
    public class CountryListViewModel : ViewModelBase
    {
        public CountryListViewModel() : base()
        {
            SupportContacts = SupportContact.GetAll();
        }

        public List<SupportContact> SupportContacts { get; private set; }

        private SupportContact _selectedContact;
        /// <summary>The country whose support numbers Contact us shows; a tap on a row changes it.</summary>
        public SupportContact SelectedContact
        {
            get { return _selectedContact; }
            set { SetProperty(ref _selectedContact, value); }
        }
    }
}

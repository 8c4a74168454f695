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
    }
}

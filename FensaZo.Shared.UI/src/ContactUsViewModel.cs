using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Contact us page: the support line of the country chosen on CountryListPage (else the user's
    /// market country, else the country of the app locale, else the United States), its hours,
    /// and the support code.
    /// </summary>
    public class ContactUsViewModel : ViewModelBase
    {
        private const string DefaultCountryCode = "US";

        // The country last chosen on CountryListPage, kept while the app runs.
        private static string chosenCountryCode;

        private SupportContact contact;

        public ContactUsViewModel() : base()
        {
            contact = SupportContact.Find(chosenCountryCode)
                ?? SupportContact.Find(g.CurrentUser?.MarketCountry)
                ?? SupportContact.Find(GetLocaleCountryCode())
                ?? SupportContact.Find(DefaultCountryCode);
        }

        public FormattedString ContactNumbers
        {
            get
            {
                var formattedString = new FormattedString();
                formattedString.Spans.Add(new Span { Text = contact.CountryName + ": " });
                formattedString.Spans.Add(new Span { Text = contact.Phone, FontAttributes = FontAttributes.Bold });
                return formattedString;
            }
        }

        public string ContactHours => contact.WorkHours;

        public string ContactHours2 => contact.WorkHours2;

        public bool IsContactHours2Available => contact.HasWorkHours2;

        public FormattedString SupportCode
        {
            get
            {
                var formattedString = new FormattedString();
                formattedString.Spans.Add(new Span { Text = g.SupportCode ?? string.Empty });
                return formattedString;
            }
        }

        private ICommand _showCountryCommand;
        public ICommand ShowCountryCommand => _showCountryCommand ?? (_showCountryCommand = new Command(async () => await ExecuteShowCountry()));

        private async Task ExecuteShowCountry()
        {
            // The list page has its own Done toolbar item, so it gets a navigation bar.
            var page = new CountryListPage();
            var list = (CountryListViewModel)page.BindingContext;
            list.SelectedContact = list.SupportContacts.FirstOrDefault(o => o.CountryCode == contact.CountryCode);
            list.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(CountryListViewModel.SelectedContact) && list.SelectedContact != null)
                {
                    contact = list.SelectedContact;
                    chosenCountryCode = contact.CountryCode;
                    OnPropertyChanged(nameof(ContactNumbers));
                    OnPropertyChanged(nameof(ContactHours));
                    OnPropertyChanged(nameof(ContactHours2));
                    OnPropertyChanged(nameof(IsContactHours2Available));
                }
            };
            await PushModalPage(new SecondaryNavigationPage(page, PbColor.SecondaryNavBar));
        }

        /// <summary>
        /// The region part of the app locale, e.g. "GB" for "en-GB"; null when there is none.
        /// </summary>
        private static string GetLocaleCountryCode()
        {
            var locale = g.Settings?.Locale;
            if (string.IsNullOrEmpty(locale))
                return null;
            var parts = locale.Split('-', '_');
            return parts.Length > 1 ? parts[parts.Length - 1] : null;
        }
    }
}

using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Contact us page: the support line of the user's market country (else the country of the
    /// app locale, else the United States), its hours, and the support code.
    /// </summary>
    public class ContactUsViewModel : ViewModelBase
    {
        private const string DefaultCountryCode = "US";

        private readonly SupportContact contact;

        public ContactUsViewModel() : base()
        {
            contact = SupportContact.Find(g.CurrentUser?.MarketCountry)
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
            await PushModalPage(new SecondaryNavigationPage(new CountryListPage(), PbColor.SecondaryNavBar));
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

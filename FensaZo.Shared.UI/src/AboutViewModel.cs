/*
 * Backs the about page with read-only text taken from the shared g object on each get, plus four
 * commands that are created lazily. The constructor loads account types through g, so the
 * switch-account command normally has a list ready. The open-source command reads a
 * culture-specific HTML resource embedded in the assembly and shows it in an HtmlPage. The
 * diagnostics command counts quick taps, and the account command rewrites server and account
 * settings from an action-sheet choice and saves them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;
using System.Globalization;
using System.IO;

namespace FensaZo.Shared.UI
{
	public class AboutViewModel : ViewModelBase
	{
		#region DiagnosticsStuff
		/// <summary>
		/// Number of taps in the current streak; it goes back to 1 when the previous tap is too old
		/// and to 0 once diagnostics opens.
		/// </summary>
		private int diagnosticsTappedCount = 0;
		/// <summary>
		/// UTC time of the previous diagnostics tap, set at the end of every tap; it holds
		/// default(DateTime) until the first tap.
		/// </summary>
		private DateTime lastDiagnosticsTappedTime;
        #endregion
        public AboutViewModel() : base()
		{
            // Fills g.AccountTypes up front; ExecuteAccountTypeAsync reloads them only if the list
            // is still null or empty.
            g.LoadAccountType();
		}

		#region LabelProperties

		/// <summary>
		/// Shows as "Last successful sync: Jul 29, 2003 10:59 AM"
		/// </summary>
		public string LastSuccessfulSync
		{
			get
			{
				// Converts the stored sync date with ToLocalTime, then formats it with
				// Util.GetFormattedDateTime; this getter applies no HasSynced check.
				return Util.GetFormattedDateTime(g.Settings.LastSyncDate.ToLocalTime());
			}
		}

		public bool HasSynced
		{
			get
			{
				// A default DateTime or Util.InitialDate (the settings' "never") means there has never been a sync.
				return g.Settings.LastSyncDate != default(DateTime) && g.Settings.LastSyncDate != Util.InitialDate;
			}
		}
		/// <summary>
		/// Shows as "32 hours ago"
		/// </summary>
		public string LastSuccessfulSyncAgo
		{
			get
			{
				// Starts with the localized no-sync text and replaces it only when HasSynced is
				// true, e.g. a TimeAgo result of "32 hours ago" becomes "(32 hours ago)".
				string val = TextResources.sync_last_sync_date_none;

				if (HasSynced)
				{
					val = string.Format("({0})", TimeAgo(g.Settings.LastSyncDate));
				}

				return val;

			}
		}

	    /// <summary>
	    /// Shows the Language code and Language code (E.g. en - English)
	    /// </summary>
	    public FormattedString LanguageFormattedText
	    {
	        // Builds a new FormattedString on every read: the localized label with a trailing
	        // space, then App.Locale as a second span.
	        get
	        {
	            // Localize
	            FormattedString formattedString = new FormattedString
	            {
	                Spans =
	                {
	                    new Span
	                    {
	                        Text = string.Format("{0} ", TextResources.about_language_label)
	                    },
	                    new Span
	                    {
	                        Text = App.Locale
	                    }
	                }
	            };
	            return formattedString;
	        }
	    }

        /// <summary>
        /// SupportCode, IsLauncherAppInstalled, AccountTypeName, ShortDeviceID and ShowAccountType
        /// read straight through to g on each get; of these, only AccountTypeName gets a change
        /// notification, raised by the account command.
        /// </summary>
        public string SupportCode
        {
            get { return g.SupportCode; }
        }

        public bool IsLauncherAppInstalled
        {
            get { return g.IsLauncherAppInstalled; }
        }

	    public FormattedString VersionFormattedText
	    {
	        // Builds one span that joins the version label, g.Settings.AppVersion and
	        // g.Settings.EnvironmentText with single spaces, rebuilt on each read.
	        get
	        {
	            // Localize and get version info
	            FormattedString formattedString = new FormattedString();

	            formattedString.Spans
	                .Add(new Span
	                {
	                    Text = TextResources.about_app_version +" "+ g.Settings.AppVersion + " "+ g.Settings.EnvironmentText
	                });
                return formattedString;
	        }
	    }

        public string AccountTypeName
        {
            get { return g.Settings.AccountType; }
        }

        // Fixed from iPhone
        public string ShortDeviceID
        {
            get { return g.Device.ShortDeviceID; }
        }

        public bool ShowAccountType
        {
            get { return g.Device.IsZebraDevice; }
        }


        private List<AccountType> _accountTypes;
        public List<AccountType> AccountTypes
        {
            get { return _accountTypes; }
            set { SetProperty(ref _accountTypes, value); }
        }
        #endregion


        #region ShowOpenSource
        ICommand _showOpenSourceCommand;

		/// <summary>
		/// Each command is created on first access and cached in its backing field, so every later
		/// read returns the same instance.
		/// </summary>
		public ICommand ShowOpenSourceCommand => _showOpenSourceCommand ??
            (_showOpenSourceCommand = new Command(async () => await ExecuteOpenSourceAsync()));

        // Opens the license viewer
        async Task ExecuteOpenSourceAsync()
        {
            // LoadOpenSourceHtml returns null when no matching resource exists, and that value is
            // passed to the HtmlPage as it is.
            var html = LoadOpenSourceHtml();

            await Navigation.PushAsync(
                new HtmlPage(
                    TextResources.open_source_software_title,
                    HtmlContentType.HtmlString,
                    html));
		}
		#endregion

        #region LauncherApp

        ICommand _openLauncherCommand;

        public ICommand OpenLauncherCommand => _openLauncherCommand ??
            (_openLauncherCommand = new Command(() => ExecuteOpenLauncherAsync()));

        // Tap the connection icon to exit the app instance
        void ExecuteOpenLauncherAsync()
        {

                // Runs synchronously despite its Async suffix and passes the string "true" to
                // g.Device.CloseAppInstance.
                g.Device.CloseAppInstance("true");
        }

        #endregion

        #region Diagnostics

        ICommand _diagnosticsCommand;

        public ICommand DiagnosticsCommand => _diagnosticsCommand ??
            (_diagnosticsCommand = new Command(async () => await ExecuteDiagnosticsAsync()));

        // Tap the version text 3 times to enter diagnostics
        async Task ExecuteDiagnosticsAsync()
        {
            // Example: three taps where the helper reports no gap older than 500 ms give counts 1,
            // 2 and 3, which opens DiagnosticsPage and resets the count to 0; a slow tap restarts
            // the streak at 1.
            if (Util.IsOlderThanMilliseconds(lastDiagnosticsTappedTime, 500))
            {
                diagnosticsTappedCount = 1;
            }
            else
            {
                diagnosticsTappedCount++;
            }

            if (diagnosticsTappedCount >= 3)
            {
                diagnosticsTappedCount = 0;
                await Navigation.PushAsync(new DiagnosticsPage());
            }

            lastDiagnosticsTappedTime = DateTime.UtcNow;
        }

        #endregion

        #region Load html string from opensource files

        public string LoadOpenSourceHtml()
        {
            string html = null;

            var assembly = typeof(AboutPage).GetTypeInfo().Assembly;

            string cultureName = "en";
            string culture = "en";

            // The "en" defaults above are always overwritten here from the platform culture.
            CultureInfo platCulture = App.CurrentLocalize.GetCurrentCultureInfo();
            cultureName = platCulture.TextInfo.CultureName;
            culture = platCulture.TwoLetterISOLanguageName;

            string filenameBase = "FensaZo.Shared.UI.Htmls.opensource";
            string fullFilename = string.Format("{0}-{1}.html", filenameBase, cultureName);

            // Fallback order for culture fr-CA: opensource-fr-CA.html, opensource-fr.html,
            // opensource-ca.html (from RegionName), then opensource.html, each prefixed with
            // FensaZo.Shared.UI.Htmls.; the first stream that is not null wins.
            Stream stream = assembly.GetManifestResourceStream(fullFilename);

            // Try loading language only file name if region not found
            if (stream == null)
            {
                fullFilename = string.Format("{0}-{1}.html", filenameBase, culture);
                stream = assembly.GetManifestResourceStream(fullFilename);

                // Try loading region only file name if region not found
                if (stream == null)
                {
                    // For a culture name without a hyphen, RegionName returns it unchanged, so
                    // this lookup repeats the first one.
                    var region = RegionName(cultureName);
                    fullFilename = string.Format("{0}-{1}.html", filenameBase, region);
                    stream = assembly.GetManifestResourceStream(fullFilename);


                    // Try loading default language file
                    if (stream == null)
                    {
                        fullFilename = string.Format("{0}.html", filenameBase);
                        stream = assembly.GetManifestResourceStream(fullFilename);
                    }
                }
            }


            if (stream != null)
            {
                // Disposing the StreamReader also closes the resource stream; if every lookup
                // failed, the method returns null.
                using (var reader = new System.IO.StreamReader(stream))
                {
                    html = reader.ReadToEnd();
                }
            }
            return html;
        }

        private string RegionName(string cultureName)
        {
            // Returns the second hyphen-separated part in lower case, e.g. pt-BR gives br and
            // zh-Hans-CN gives hans; a name with no hyphen comes back whole.
            string regionName = cultureName;

            // Exetract region if cultureName has a "-"
            string[] parts = cultureName.Split('-');
            if (parts.Length > 1)
                regionName = parts[1].ToLower();

            return regionName;
        }
        #endregion

        #region Handle Switch Account click event.
        ICommand _accountTypeCommand;

        public ICommand AccountTypeCommand => _accountTypeCommand ??
            (_accountTypeCommand = new Command(async () => await ExecuteAccountTypeAsync()));

        // Let the user pick one of the account types to switch to
        async Task ExecuteAccountTypeAsync()
        {
            // Switching is refused while logged in; the method returns without any feedback.
            if (g.Settings.IsLoggedIn)
                return;

            if (g.AccountTypes == null || g.AccountTypes.Count == 0)
                g.LoadAccountType();

            // Collect the account type names
            var countryNames = g.AccountTypes.Select(o => o.Type).ToList();

            // Get Selection
            var selection = await ShowActionSheet("Switch Account", Localization.Resx.TextResources.button_cancel, null, countryNames.ToArray());

            // The sheet lists every AccountType.Type; a null result or the localized cancel text
            // leaves settings untouched. Find returns the first account whose Type equals the
            // picked text, so duplicate names resolve to the earliest entry.
            if (selection != null && selection != Localization.Resx.TextResources.button_cancel)
            {
                // Find the account type
                AccountType account = g.AccountTypes.Find(o => o.Type == selection);
                //// Apply the selection
                g.Settings.ServerURL = account.ServerURL;
                g.Settings.AccountType = account.Type;
                g.Settings.IsEraseDataRequired = true;
                // AccountTypeName reads g.Settings.AccountType, so it is raised only after that
                // setting has changed above.
                OnPropertyChanged("AccountTypeName");
                Setting.InitEnvironmentInfoList();
                // Saving happens after InitEnvironmentInfoList and before SetEnvironment, which is
                // passed the environment value the settings currently hold.
                g.SaveSettings();

                //Change the environment icon based on the account Environment
                g.Settings.SetEnvironment(g.Settings.Environment);
            }
        }
        #endregion
    }

}

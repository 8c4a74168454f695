/*
 * Boots the Xamarin.Forms app: the constructor sets up localization, loads persisted settings,
 * fetches platform services and then picks the first page. Its lifecycle hooks keep the shared
 * Data singleton's foreground flag current and record idle time on sleep so it can be checked on
 * resume. The constructor's steps must run in order, because later steps read state that earlier
 * ones set.
 */
using System;

using Xamarin.Forms.Xaml;
using Xamarin.Forms;

using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;

namespace FensaZo.Shared.UI
{
    public partial class App : Application
    {
        public static Data g => Data.Instance;
        public static App Instance => (App)Current;
        public IDevice Device => g.Device;
        public static ILocalize CurrentLocalize { get; set; }
        /// <summary>
        /// Reads CurrentLocalize, so it can only be used after InitLocalization has assigned it.
        /// </summary>
        public static string Locale => CurrentLocalize.GetCurrentCultureInfo().TextInfo.CultureName;
        public static ISoundService SoundService { get; set; }

        public App()
        {
            InitializeComponent();

            // Localization comes first because InitData reads Locale. InitData runs before
            // LoadAppropriatePage because it may clear IsLoggedIn.
            InitLocalization();
            InitData();
            InitializeDependencyServices();
            LoadAppropriatePage();
        }

        protected override void OnStart()
        {
            g.IsAppInForeground = true;
        }

        protected override void OnSleep()
        {
            g.IsAppInForeground = false;
            // Pairs with CheckIdleTime in OnResume, which measures the time spent in the
            // background from this saved start.
            ViewModelBase.SaveIdleStartTime();
        }

        protected override void OnResume()
        {
            g.IsAppInForeground = true;
            ViewModelBase.CheckIdleTime();

            CurrentLocalize.ResetCultureInfo();

            // Subscribers match on the enum name as a string, so renaming the enum member breaks
            // them.
            if (g.Settings.IsLoggedIn)
                MessagingCenter.Send<Application>(this, MessageNames.AppEnteredForegroundWhileLoggedIn.ToString());

        }

        //----------------------------------------------------------------------
        // Private Methods
        //----------------------------------------------------------------------

        private void InitializeDependencyServices()
        {
            SoundService = DependencyService.Get<ISoundService>(DependencyFetchTarget.GlobalInstance);
            g.FileService = DependencyService.Get<IFileService>(DependencyFetchTarget.GlobalInstance);
        }

        private void InitLocalization()
        {
            CurrentLocalize = DependencyService.Get<ILocalize>(DependencyFetchTarget.GlobalInstance);
            CurrentLocalize.SetLocale();
        }

        private void InitData()
        {
            g.LoadSettings();

            // NA means no earlier environment was recorded, so a first run never triggers an
            // erase. For example, going from Last=A to Environment=B logs the user out and flags
            // an erase.
            if (g.Settings.LastEnvironment != Environments.NA && g.Settings.Environment != g.Settings.LastEnvironment)
            {
                Logger.Log(LogSeverity.Info, $"ENVIRONMENT CHANGED from {g.Settings.LastEnvironment} to {g.Settings.Environment}. Erase required.");
                g.Settings.IsLoggedIn = false;
                g.Settings.IsEraseDataRequired = true;
                g.SaveSettings();
            }

            // These values are set in memory only and are not saved here.
            g.Settings.AppVersion = g.Device.AppVersion;
            g.Settings.Locale = Locale;
        }

        private void LoadAppropriatePage()
        {
            bool isLoggedIn = g.Settings.IsLoggedIn;
            if (isLoggedIn)
            {
                Logger.Log("App.LoadAppropriatePage", LogSeverity.Diagnostic, "Logged In. Loading HomePage");
                string loggedInUser = g.Settings.LoggedInUser;
                g.CurrentUser = DataManager.GetUser(loggedInUser);

                // If the stored user name no longer resolves to a user, the app falls back to the
                // login page instead of showing HomePage with no user.
                if (g.CurrentUser == null)
                {
                    Logger.Log("App.LoadAppropriatePage", LogSeverity.Diagnostic, "CurrentUser cannot be loaded. Loading LoginPage");
                    LoadLoginPage();
                }
                else
                {
                    LoadHomePage();
                }
            }
            else
            {
                Logger.Log("App.LoadAppropriatePage", LogSeverity.Diagnostic, "Not logged in. Loading LoginPage");
                LoadLoginPage();
            }
        }

        /// <summary>
        /// Each call replaces the whole root navigation stack.
        /// </summary>
        public static void LoadLoginPage()
        {
            App.Current.MainPage = new PrimaryNavigationPage(new LoginPage());
        }

        public static void LoadHomePage()
        {
            App.Current.MainPage = new PrimaryNavigationPage(new HomePage());
        }

    }
}

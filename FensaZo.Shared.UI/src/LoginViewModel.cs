/*
 * Backs the sign-in screen. It holds the typed user name and password, offers the recent users
 * read once at construction, and turns taps into commands. ExecuteLogin runs a fixed chain of
 * local checks before it calls AccountManager.LoginServer. It then either loads the home page or
 * turns the failed response into one message through GetLoginErrorMessage. IsBusy blocks a second
 * sign-in while one is running. The environment switch and the title taps act only on the settings
 * and on page pushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Sign-in page: user name with the recent-users list, password show/hide, environment switch
    /// and the links of the page. A successful sign-in makes HomePage the main page.
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Count of taps in the current quick run of title taps; ExecuteTitleTapped restarts it at
        /// 1 when the run lapses and resets it to 0 once it reaches three.
        /// </summary>
        private int titleTappedCount = 0;
        private DateTime lastTitleTappedTime;
        /// <summary>
        /// Read once in the constructor and never reloaded, so UsernamePlaceholder,
        /// UsernameContextImage and the dropdown see the same list for the life of this view model,
        /// and none of them raises a change notification.
        /// </summary>
        private readonly List<string> recentUsers;

        /// <summary>
        /// Raised after a recent user is picked so the page can move focus to the password field;
        /// nothing happens when no handler is attached.
        /// </summary>
        public EventHandler PasswordSetFocusHandler { get; set; }

        public LoginViewModel() : base()
        {
            recentUsers = AccountManager.GetRecentUsers();
            // The password starts hidden, so ShowHide first offers the show text.
            IsHidePassword = true;
        }

        #region Properties
        private string _username;
        public string Username
        {
            get { return _username; }
            set { SetProperty(ref _username, value); }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value); }
        }

        private bool _isHidePassword;
        public bool IsHidePassword
        {
            get { return _isHidePassword; }
            set
            {
                // ShowHide is derived from this flag, so its change is announced only when
                // SetProperty reports that the flag really changed.
                if (SetProperty(ref _isHidePassword, value))
                    OnPropertyChanged(nameof(ShowHide));
            }
        }

        public string ShowHide => IsHidePassword ? TextResources.login_show_password : TextResources.login_hide_password;

        private bool _isNeedHelpVisible;
        public bool IsNeedHelpVisible
        {
            get { return _isNeedHelpVisible; }
            set { SetProperty(ref _isNeedHelpVisible, value); }
        }

        public string EnvironmentText => g.Settings.EnvironmentText;

        /// <summary>
        /// With no recent users the placeholder is the plain user name label, and the entry shows
        /// no dropdown arrow.
        /// </summary>
        public string UsernamePlaceholder => recentUsers.Any() ? TextResources.login_username_hint : TextResources.login_username;

        public PbEntryImage UsernameContextImage => recentUsers.Any() ? PbEntryImage.SpinnerDown : PbEntryImage.None;

        public string Copyright => TextResources.copyright;
        #endregion

        #region Commands
        private ICommand _loginCommand;
        /// <summary>
        /// Each command is created on first read and cached, so a binding that reads the property
        /// again gets the same instance.
        /// </summary>
        public ICommand LoginCommand => _loginCommand ?? (_loginCommand = new Command(async () => await ExecuteLogin()));

        private ICommand _loginDropdownCommand;
        public ICommand LoginDropdownCommand => _loginDropdownCommand ?? (_loginDropdownCommand = new Command(async () => await ExecuteLoginDropdown()));

        private ICommand _showHidePasswordCommand;
        public ICommand ShowHidePasswordCommand => _showHidePasswordCommand ?? (_showHidePasswordCommand = new Command(() => IsHidePassword = !IsHidePassword));

        private ICommand _showForgotPasswordCommand;
        public ICommand ShowForgotPasswordCommand => _showForgotPasswordCommand ?? (_showForgotPasswordCommand = new Command(async () => await PushPage(new ForgotPasswordPage())));

        private ICommand _showAboutPageCommand;
        public ICommand ShowAboutPageCommand => _showAboutPageCommand ?? (_showAboutPageCommand = new Command(async () => await PushPage(new AboutPage())));

        // The About page shows the Account Support Code.
        private ICommand _needHelpCommand;
        public ICommand NeedHelpCommand => _needHelpCommand ?? (_needHelpCommand = new Command(async () => await PushPage(new AboutPage())));

        private ICommand _switchEnvironmentCommand;
        public ICommand SwitchEnvironmentCommand => _switchEnvironmentCommand ?? (_switchEnvironmentCommand = new Command(async () => await ExecuteSwitchEnvironment()));

        private ICommand _titleTappedCommand;
        public ICommand TitleTappedCommand => _titleTappedCommand ?? (_titleTappedCommand = new Command(async () => await ExecuteTitleTapped()));
        #endregion

        public async Task CheckAndShowUpgradeRequiredMessage()
        {
            if (g.AppUpgradeRequired)
            {
                await ShowDialog(TextResources.update_app_title, TextResources.update_app_message, TextResources.button_ok);
            }
        }

        /// <summary>
        /// Each failed check stops the sign-in before the server is called, in this order: busy,
        /// empty field, upgrade required, malformed email, no network.
        /// </summary>
        private async Task ExecuteLogin()
        {
            // A sign-in already in progress makes further taps do nothing, which prevents
            // duplicate server calls.
            if (IsBusy)
                return;

            // Nothing happens while either field is empty.
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                return;

            // An app that must be upgraded never reaches the server; the user sees only the
            // upgrade dialog.
            if (g.AppUpgradeRequired)
            {
                await CheckAndShowUpgradeRequiredMessage();
                return;
            }

            if (!Util.IsValidEmail(Username))
            {
                ShowErrorMessage(TextResources.login_error_invalid_email);
                return;
            }

            if (!IsConnectedToNetwork())
            {
                ShowErrorMessage(TextResources.login_not_connected_message);
                return;
            }

            // Clears the previous error and hides the help link before the call, so a stale
            // message does not stay on screen during the new attempt.
            IsError = false;
            IsNeedHelpVisible = false;
            IsBusy = true;
            ServiceResponse response;
            // The finally clears IsBusy even when LoginServer throws; the exception still leaves
            // this method and the fields stay as typed.
            try
            {
                response = await AccountManager.LoginServer(Username, Password);
            }
            finally
            {
                IsBusy = false;
            }

            // Both the response and the stored logged-in flag must agree. A success response that
            // left the flag false counts as a failure and, unless an earlier error flag is also
            // set, ends in the mobile access message.
            if (response.IsSuccess && g.Settings.IsLoggedIn)
            {
                Logger.Log(LogSeverity.Info, $"Login successful: {Username}");
                App.LoadHomePage();
                return;
            }

            Logger.Log(LogSeverity.Warning, $"Login failed: {response.StatusCode} {response.ErrorMessage}");
            ShowErrorMessage(GetLoginErrorMessage(response));
            // The help link is set only here, after a failed server attempt, and is cleared when
            // the next attempt reaches the server.
            IsNeedHelpVisible = true;
        }

        /// <summary>
        /// The first matching flag wins. A timeout that is also flagged as a network error
        /// therefore shows the not-connected text. A failed response with none of these flags falls
        /// through to the wrong user name or password message.
        /// </summary>
        private string GetLoginErrorMessage(ServiceResponse response)
        {
            if (response.IsTimeOutOfSync)
                return IsIos ? TextResources.login_clock_adjustment_message_ios : TextResources.login_clock_adjustment_message_android;
            if (response.IsNetworkError)
                return TextResources.login_not_connected_message;
            if (response.IsSslTrustError)
                return TextResources.login_network_trust_error_message;
            if (response.IsTimeout)
                return TextResources.login_timeout_error_message;
            if (response.IsInternalServerError)
                return TextResources.login_internal_server_error_message;
            // A successful answer that did not sign the user in carries no user of this server.
            if (response.IsSuccess)
                return TextResources.login_error_mobile_access_message;
            return TextResources.login_incorrect_username_password;
        }

        private async Task ExecuteLoginDropdown()
        {
            // Without recent users there is nothing to choose, so no sheet is shown.
            if (!recentUsers.Any())
                return;

            var selection = await ShowActionSheet(TextResources.login_recent_users, TextResources.button_cancel, null, recentUsers.ToArray());
            // Only a result that is one of the listed users is taken; null and any other text,
            // such as the cancel button's, leave the fields unchanged.
            if (selection != null && recentUsers.Contains(selection))
            {
                Username = selection;
                // The old password belongs to the previous user, so it is cleared before focus
                // moves to the password field.
                Password = null;
                PasswordSetFocusHandler?.Invoke(this, EventArgs.Empty);
            }
        }

        // Double tap on the hidden label beside the environment text.
        private async Task ExecuteSwitchEnvironment()
        {
            // NA and UNDEFINED are left out, so they cannot be picked here.
            var environments = Enum.GetValues(typeof(Environments)).Cast<Environments>()
                .Where(o => o != Environments.NA && o != Environments.UNDEFINED)
                .ToList();
            // Enum members that share a value give the same ToString text, so Distinct keeps each
            // name once in the sheet.
            var names = environments.Select(o => o.ToString()).Distinct().ToArray();

            var selection = await ShowActionSheet(EnvironmentText, TextResources.button_cancel, null, names);
            // Cancel, or any text not among the names, ends here, so Enum.Parse below only ever
            // sees a valid member name.
            if (selection == null || !names.Contains(selection))
                return;

            var environment = (Environments)Enum.Parse(typeof(Environments), selection);
            // Picking the current environment changes nothing and keeps the data.
            if (environment == g.Settings.Environment)
                return;

            Logger.Log(LogSeverity.Info, $"Environment switched from {g.Settings.Environment} to {environment}");
            // Data of the old environment is erased before the next sync, as for an account switch.
            g.Settings.SetEnvironment(environment);
            g.Settings.IsEraseDataRequired = true;
            g.SaveSettings();
            // EnvironmentText is read from the settings, so the label needs this explicit
            // notification to show the new environment.
            OnPropertyChanged(nameof(EnvironmentText));
        }

        // Three quick taps on the logo open the diagnostics page, as on the About page.
        private async Task ExecuteTitleTapped()
        {
            // The run restarts with this tap as its first when Util.IsOlderThanMilliseconds
            // reports the previous tap as older than 500 ms; otherwise the tap adds to the run.
            // Taps whose gaps pass that check give counts 1, 2 and 3, and the third opens the
            // page.
            if (Util.IsOlderThanMilliseconds(lastTitleTappedTime, 500))
            {
                titleTappedCount = 1;
            }
            else
            {
                titleTappedCount++;
            }

            if (titleTappedCount >= 3)
            {
                // The count is reset before the page opens, so a fourth quick tap starts a new run
                // instead of opening a second page.
                titleTappedCount = 0;
                await PushPage(new DiagnosticsPage());
            }

            // Stored after the check and after any page push, so the next tap is measured from the
            // end of this one.
            lastTitleTappedTime = DateTime.UtcNow;
        }
    }
}

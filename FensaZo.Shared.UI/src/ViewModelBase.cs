/*
 * Serves as the base view model for Xamarin.Forms pages. It holds the bindable state behind a
 * bottom status panel (processing text, sync state, progress bar), a toast and error flags, plus
 * helpers for navigation, dialogs, sound and vibration. Sync work goes through DoSync and
 * DoSyncTrans, which hand the shared progressReporter to SyncManager. Its reports land in
 * ShowSyncProgress, whose property setters raise change events for the computed visibility flags.
 * Session rules live in static members that read and write the shared Data singleton g:
 * CheckIdleTime and CheckAppVersion decide when to force Logout, which puts a LoginPage at the
 * bottom of the main navigation stack and pops to it on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmHelpers;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using System.Windows.Input;
using Acr.UserDialogs;
using FensaZo.Shared.Localization.Resx;
using Plugin.Connectivity.Abstractions;
using Plugin.Vibrate;
using Plugin.Connectivity;
using System.Diagnostics;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Derives from the MvvmHelpers BaseViewModel, whose SetProperty returns whether the value
    /// changed and raises PropertyChanged only then; the setters below rely on that return value to
    /// notify their dependent flags.
    /// </summary>
    public class ViewModelBase : BaseViewModel
    {
        /// <summary>
        /// Every view model reads and writes the same Data singleton through this static shortcut,
        /// so settings changed here (idle start, sync timestamps, logout flags) are seen by all
        /// view models.
        /// </summary>
        public static Data g => Data.Instance;

        public bool IsAndroid
        {
            get
            {
                var result = Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android;
                return result;
            }
        }

        public bool IsIos
        {
            get
            {
                var result = Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS;
                return result;
            }
        }

        public static void Init(bool mock = true)
        {
        }

        /// <summary>
        /// Values are milliseconds and ShowToast casts them straight into Task.Delay, so Short
        /// keeps a toast for 2 seconds and Long for 4.
        /// </summary>
        public enum ToastLength
        {
            Short = 2000,
            Long = 4000
        }

        public bool KeepOpen { get; set; }
        private string _busyMessage;

        public string BusyMessage
        {
            get { return _busyMessage; }
            set { SetProperty(ref _busyMessage, value); }
        }


        public ActionBar ActionToolbar { get; set; }

        /// <summary>
        /// Static, so one value is shared by every view model instance.
        /// </summary>
        public static bool IsResumed { get; set; }

        public IConnectivity Connectivity => CrossConnectivity.Current;

        /// <summary>
        /// Resolves against CurrentPage when a page was passed to the constructor, otherwise
        /// against Application.Current.MainPage, so a view model built without a page pushes and
        /// pops on the main page's stack.
        /// </summary>
        protected INavigation Navigation
        {
            get
            {
                var page = CurrentPage ?? Application.Current.MainPage;
                return page.Navigation;
            }
        }

        protected Page CurrentPage { get; set; }

        /// <summary>
        /// Invoked by DoSync after a sync attempt when a derived class has assigned a handler; it
        /// is not raised when DoSync's preconditions fail.
        /// </summary>
        protected EventHandler RefreshUiEvent = null;

        /// <summary>
        /// ProgressPercent starts at -1 so the bar is hidden until a report arrives.
        /// Progress&lt;T&gt; captures the SynchronizationContext current at construction and posts
        /// each report there, so a view model built on the UI thread receives ShowSyncProgress
        /// calls on the UI thread even when SyncManager reports from a background thread.
        /// </summary>
        public ViewModelBase(Page page = null)
        {
            CurrentPage = page;
            ActionToolbar = new ActionBar();

            ProgressPercent = -1;
            SyncState = SyncState.None;
            progressReporter = new Progress<SyncProgress>();
            progressReporter.ProgressChanged += (sender, progress) =>
            {
                ShowSyncProgress(progress);
            };
        }
        /// <summary>
        /// Computed from ProcessingText with no backing field, so the ProcessingText setter must
        /// raise its change event by hand.
        /// </summary>
        public bool IsProcessingVisible
        {
            get
            {
                return !string.IsNullOrEmpty(ProcessingText);
            }
        }

        protected Progress<SyncProgress> progressReporter;
        /// <summary>
        /// Optional hook, executed from the ProgressPercent setter with the new value whenever that
        /// value falls in the visible range of 0 up to but not including 1.
        /// </summary>
        public ICommand UpdateProgressCommand;
        private string _processingText;
        public string ProcessingText
        {
            get
            {
                return _processingText;
            }
            set
            {
                // Dependent flags are notified only when the text really changed, since
                // SetProperty returns false for an equal value.
                var changed = SetProperty(ref _processingText, value);
                if (changed)
                {
                    OnPropertyChanged(nameof(IsProcessingVisible));
                    OnPropertyChanged(nameof(IsBottomPanelVisible));
                }
            }
        }

        private SyncState _syncState;
        public SyncState SyncState
        {
            get
            {
                return _syncState;
            }
            set
            {
                // The IsSyncState flags are computed from this field, so each needs its own
                // notification here for bindings to refresh.
                var changed = SetProperty(ref _syncState, value);
                if (changed)
                {
                    OnPropertyChanged(nameof(IsProcessingVisible));
                    OnPropertyChanged(nameof(IsBottomPanelVisible));
                    OnPropertyChanged(nameof(IsSyncStateProgress));
                    OnPropertyChanged(nameof(IsSyncStatePending));
                    OnPropertyChanged(nameof(IsSyncStateError));
                }
            }
        }

        public bool IsSyncStateProgress => SyncState == SyncState.Progress;
        public bool IsSyncStatePending => SyncState == SyncState.Pending;
        public bool IsSyncStateError => SyncState == SyncState.Error;

        /// <summary>
        /// ProgressPercent is a fraction: 0 up to just below 1 shows the bar, while the reset value
        /// -1 and anything from 1 up hide it; 0.45 shows, 1.0 hides.
        /// </summary>
        public bool IsProgressBarVisible
        {
            get
            {
                var result = ProgressPercent >= 0 && ProgressPercent < 1;
                return result;
            }
        }

        /// <summary>
        /// The panel stays visible while there is status text or a visible progress bar, so both
        /// the text and percent setters notify this flag.
        /// </summary>
        public bool IsBottomPanelVisible
        {
            get
            {
                var result = IsProcessingVisible || IsProgressBarVisible;
                return result;
            }
        }

        private float _progressPercent;
        public float ProgressPercent
        {
            get
            {
                return _progressPercent;
            }
            set
            {
                // The logger is called on every assignment, whether or not the value changed.
                var changed = SetProperty(ref _progressPercent, value);
                Logger.LogPropertyChanged(value, changed);
                if (changed)
                {
                    // Only values that keep the bar visible reach the command, so a reset to -1 or
                    // a final 1 is never passed to it.
                    if (IsProgressBarVisible && UpdateProgressCommand != null)
                    {
                        UpdateProgressCommand.Execute(value);
                    }
                    OnPropertyChanged(nameof(IsProgressBarVisible));
                    OnPropertyChanged(nameof(IsBottomPanelVisible));
                }
            }
        }

        public bool IsShowingDialog { get; set; }

        /// <summary>
        /// Only sets the bindable status text in the bottom panel; the two-argument overload uses
        /// the UserDialogs loading overlay instead, and HideProcessingDialog clears only this text.
        /// </summary>
        public void ShowProcessingDialog(string message)
        {
            ProcessingText = message;
        }

        /// <summary>
        /// Shows or hides the UserDialogs loading overlay; the title goes through CleanMessage
        /// first, so it cannot be null when show is true.
        /// </summary>
        protected void ShowProcessingDialog(string title, bool show)
        {
            if (show)
                UserDialogs.Instance.ShowLoading(CleanMessage(title));
            else
                UserDialogs.Instance.HideLoading();
        }

        public void ShowNotification(string message, bool isError = false)
        {
            ProcessingText = message;
            IsError = isError;
        }
        /// <summary>
        /// SyncState is set before the text, so the state flags are already updated when
        /// ProcessingText raises its own events.
        /// </summary>
        public void ShowNotification(SyncState syncState, string message, bool isError = false)
        {
            SyncState = syncState;
            ShowNotification(message, isError); 
        }

        /// <summary>
        /// Resets the whole panel: the bar is hidden with -1, the state goes to None, and the
        /// overloads clear the text and set IsError to false.
        /// </summary>
        public void ClearNotification()
        {
            ProgressPercent = -1;
            ShowNotification(SyncState.None, null);
        }

        public void HideProcessingDialog()
        {
            ProcessingText = null;
        }

        /// <summary>
        /// Turns a sync report into panel state. A finished report hides the bar and clears the
        /// text but leaves SyncState unchanged. Otherwise the state becomes Progress and the bar
        /// takes the report's percentage, except that for any task other than system data a batch
        /// under 100 rows hides the bar again. A 40-row task at 0.5 shows only its name; system
        /// data at 0.5 shows the bar too.
        /// </summary>
        public void ShowSyncProgress(SyncProgress progress)
        {
            if (progress.IsFinished)
            {
                ProgressPercent = -1;
                ProcessingText = null;
            }
            else
            {
                SyncState = SyncState.Progress;
                ProgressPercent = progress.CurrentPercentComplete;
                if (progress.CurrentTask != TextResources.sync_entity_system_data)
                {
                    if (progress.CurrentTotalRows < 100) ProgressPercent = -1;
                }
                ProcessingText = progress.CurrentTask;
            }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value); }
        }

        private bool _isError;
        public bool IsError
        {
            get { return _isError; }
            set { SetProperty(ref _isError, value); }
        }

        /// <summary>
        /// Sets the separate ErrorMessage text and IsError flag; ProcessingText is left untouched.
        /// </summary>
        public void ShowErrorMessage(string message)
        {
            ErrorMessage = message;
            IsError = true;
        }

        public void Loading(bool isLoading)
        {
            IsBusy = isLoading;
        }

        private ICommand _popModalCommand;
        /// <summary>
        /// Each command is created on first read and cached, so every binding gets the same
        /// instance.
        /// </summary>
        public ICommand PopModalCommand => _popModalCommand ?? (_popModalCommand = new Command(async () => await PopModalAsync()));

        private ICommand _popCommand;
        public ICommand PopCommand => _popCommand ?? (_popCommand = new Command(async () => await PopAsync()));

        

        /// <summary>
        /// A page that is the only entry on its navigation stack is treated as shown modally and
        /// closed with PopModalAsync; otherwise it is popped from the stack.
        /// </summary>
        public async Task ClosePage()
        {
            var pageCount = Navigation.NavigationStack;
            if (pageCount.Count == 1)
            {
                await PopModalAsync();
            }
            else
            {
                await PopAsync();
            }
        }

        /// <summary>
        /// Any exception from the pop is caught here, so callers can await this without their own
        /// try block, even when there is nothing to pop.
        /// </summary>
        protected async Task PopAsync(bool animate = true)
        {
            try
            {
                await Navigation.PopAsync(animate);
            }
            catch (Exception)
            {

            }
        }

        public async Task PopModalAsync(bool animate = true)
        {
            try
            {
                await Navigation.PopModalAsync(animate);
            }
            catch (Exception)
            {

            }
        }

        public async Task PushPage(Page page, bool animate = true)
        {
            await Navigation.PushAsync(page, animate);
        }

        public async Task PushModalPage(Page page, bool animate = true)
        {
            await Navigation.PushModalAsync(page, animate);
        }

        public async Task PushPopupPage(PopupPage page, bool animate = true)
        {
            await Navigation.PushPopupAsync(page, animate);
        }

        /// <summary>
        /// Pushes a SecondaryNavigationPage rooted on a blank ModalRootPage, then pushes the target
        /// onto that new stack without animation. The target therefore sits above a root, so the
        /// navigation page shows a back button for it. The second push goes through
        /// blankPage.Navigation, which belongs to the new modal navigation page rather than to this
        /// view model's Navigation.
        /// </summary>
        public async Task PushModalPageWithBack(Page page)
        {
            Page blankPage = new ModalRootPage();
            await PushModalPage(new SecondaryNavigationPage(blankPage, PbColor.SecondaryNavBar));
            await blankPage.Navigation.PushAsync(page, false);
        }

        /// <summary>
        /// Pops at most one page, the top of the main page's modal stack, and animates only on
        /// Android. The caller attributes are filled in automatically at each call site, so the
        /// warning logged on failure names the calling method.
        /// </summary>
        public async Task PopAllModals([CallerFilePath]string sourceFile = null, [CallerMemberName]string method = null)
        {
            var animate = IsAndroid;
            try
            {
                if (App.Current.MainPage.Navigation.ModalStack.Any())
                {
                    await App.Current.MainPage.Navigation.PopModalAsync(animate);
                }
            }
            catch (Exception ex)
            {
                var caller = Util.GetMethodName(sourceFile, method);
                Logger.Log(LogSeverity.Warning, $"Error calling App.Current.MainPage.Navigation.PopModalAsync. Caller: {caller}", ex);
            }
        }

        public void RemovePage(Page page)
        {
            Navigation.RemovePage(page);
        }

        /// <summary>
        /// Returns true only when an accept label is given and the user presses it. With an empty
        /// or null accept label, only an alert with the cancel label is shown and the result stays
        /// false. IsShowingDialog is true for as long as the dialog is awaited. Message cleanup and
        /// the iOS leading newline are the same as in ShowDialog.
        /// </summary>
        protected async Task<bool> ShowDialogAccept(string title, string message, string accept, string cancel)
        {
            var result = false;
            IsShowingDialog = true;
            message = CleanMessage(message);
            if (IsIos)
                message = "\n" + message;

            if (string.IsNullOrEmpty(accept))
            {
                await UserDialogs.Instance.AlertAsync(message, title, cancel);
            }
            else
            {
                result = await UserDialogs.Instance.ConfirmAsync(message, title, accept, cancel);
            }
            IsShowingDialog = false;
            return result;
        }

        protected async Task ShowDialog(string title, string message, string cancel)
        {
            message = CleanMessage(message);
            if (IsIos)
                message = "\n" + message;
            await UserDialogs.Instance.AlertAsync(message, title, cancel);
        }

        /// <summary>
        /// Turns light HTML-like markup into plain dialog text: &lt;b&gt;, &lt;/b&gt; and
        /// &lt;small&gt; are removed, &amp;lt; and &amp;gt; are removed rather than converted, and
        /// a backslash-escaped apostrophe becomes a plain one. For example "Locker
        /// &lt;b&gt;12&lt;/b&gt;&lt;br&gt;ready" becomes "Locker 12", a newline, "ready". A null
        /// message throws at the first Replace.
        /// </summary>
        private string CleanMessage(string message)
        {
            // \n works fine in all platforms but "<br>" works only in iOS
            message = message.Replace("<br>", "\n");
            message = message.Replace("<b>", string.Empty);
            message = message.Replace("</b>", string.Empty);
            message = message.Replace("&lt;", string.Empty);
            message = message.Replace("&gt;", string.Empty);
            message = message.Replace("<small>", string.Empty);
            message = message.Replace("\\'", "'");
            return message;
        }

        /// <summary>
        /// Returns the text of the button the user pressed.
        /// </summary>
        protected async Task<string> ShowActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return await UserDialogs.Instance.ActionSheetAsync(title, cancel, destruction, null, buttons);
        }

        /// <summary>
        /// Builds a localized relative age against DateTime.UtcNow, so dt is expected in UTC; a
        /// local time would be off by the device's offset. Units are tried from largest to smallest
        /// and the first match wins. Null gives an empty string, default(DateTime) or more than 365
        /// days gives the more-than-a-year text, and 10 seconds or less gives just now.
        /// </summary>
        public string TimeAgo(DateTime? dt)
        {
            if (!dt.HasValue)
                return string.Empty;

            var now = DateTime.UtcNow;
            var elapsed = now - dt.Value;
            string ago = string.Empty;

            if (dt == null || dt == default(DateTime) || elapsed.Days > 365)
            {
                ago = TextResources.time_more_than_a_year_ago;
            }
            else if (elapsed.Days > 30)
            {
                // The month count is rounded up unless the day count divides by 31. For 45 days:
                // 45 / 30 = 1 and 45 % 31 = 14, so 2 months. For 62 days: 62 / 30 = 2 and 62 % 31
                // = 0, so 2 months.
                int mons = elapsed.Days / 30;
                if (elapsed.Days % 31 != 0)
                    mons++;
                ago = string.Format(mons == 1 ? TextResources.time_about_n_month_ago : TextResources.time_about_n_months_ago, mons);
            }
            else if (elapsed.Days > 0)
            {
                ago = string.Format(elapsed.Days == 1 ? TextResources.time_about_n_day_ago : TextResources.time_about_n_days_ago, elapsed.Days);
            }
            else if (elapsed.Hours > 0)
            {
                ago = string.Format(elapsed.Hours == 1 ? TextResources.time_about_n_hour_ago : TextResources.time_about_n_hours_ago, elapsed.Hours);
            }
            else if (elapsed.Minutes > 0)
            {
                ago = string.Format(elapsed.Minutes == 1 ? TextResources.time_about_n_minute_ago : TextResources.time_about_n_minutes_ago, elapsed.Minutes);
            }
            else if (elapsed.Seconds > 10)
            {
                // Seconds only count from 11 upward and always use the plural text.
                ago = string.Format(TextResources.time_about_n_seconds_ago, elapsed.Seconds);
            }
            else
            {
                ago = TextResources.time_just_now;
            }

            return ago;
        }

        /// <summary>
        /// Records when idling began, in UTC, and saves the settings so CheckIdleTime can compare
        /// against this stamp later.
        /// </summary>
        internal static void SaveIdleStartTime()
        {
            g.Settings.IdleStartTime = DateTime.UtcNow;
            g.SaveSettings();
        }


        /// <summary>
        /// Returns true, and starts Logout without awaiting it, when a logged-in session has been
        /// idle longer than MaxIdleTime seconds or its auth token has expired; a MaxIdleTime of 0
        /// turns the whole check off. The idle test comes first, so with 900 seconds allowed and
        /// 1000 elapsed the token is never looked at. When neither limit is hit but the refresh
        /// time has passed, a token refresh starts in the background and the result stays false.
        /// </summary>
        public static bool CheckIdleTime()
        {
            bool sessionTimedOut = false;
            int maxIdleSecs = g.Settings.MaxIdleTime;
            if (g.Settings.IsLoggedIn && !g.Settings.SignalLogout && maxIdleSecs != 0)
            {
                TimeSpan idleTime = DateTime.UtcNow - g.Settings.IdleStartTime;
                Logger.Log(LogSeverity.Info, $"Now: {DateTime.UtcNow}, IdleStartTime: {g.Settings.IdleStartTime}");
                if (idleTime.TotalSeconds > maxIdleSecs)
                {
                    Logger.Log(LogSeverity.Info, $"Idle time: {idleTime.TotalSeconds}, MaxIdleTime: {maxIdleSecs}");
                    sessionTimedOut = true;
                }
                else if (g.Settings.AuthTokenExpiryTime < DateTime.UtcNow)
                {
                    Logger.Log(LogSeverity.Warning, $"AUTHTOKEN_EXPIRED: AuthToken expired at {g.Settings.AuthTokenExpiryTime}");
                    sessionTimedOut = true;
                }
                else
                {
                    if (DateTime.UtcNow > g.Settings.AuthTokenNextRefreshTime)
                    {
                        _ = AccountManager.RefreshUserAuthToken(g.CurrentUser);
                    }
                }
                if (sessionTimedOut)
                {
                    _ = Logout();
                }
            }
            return sessionTimedOut;
        }

        /// <summary>
        /// Runs only while connected. CheckAppVersion is started through Task.Factory.StartNew and
        /// not awaited, so its effects arrive later through g and Logout.
        /// </summary>
        public void InvokeCheckAppVersion()
        {
            if (IsConnectedToNetwork())
            {
                _ = Task.Factory.StartNew(() => CheckAppVersion());
            }
        }

        /// <summary>
        /// Compares the server's system settings with local state in five separate checks: minimum
        /// app version, system data update time, planned maintenance, session expiry flag and clock
        /// drift. A null response skips them all. The version, session flag and clock checks can
        /// each call Logout.
        /// </summary>
        private async Task CheckAppVersion()
        {
            SysSetting sys = await ServiceClient.GetSysSetting(true);
            if (sys != null)
            {
                int appVersion = g.Device.AppVersionCode;
                if (appVersion < sys.MinVersionCode)
                {
                    Logger.Log(LogSeverity.Warning, $"App Version: {appVersion}, Min Version Required {sys.MinVersionCode}");
                    // This flag also makes DoSync and DoSyncTrans skip syncing.
                    g.AppUpgradeRequired = true;
                    await Logout();
                }


                // Only sets IsSyncSystemDataRequired and moves the stored baseline forward; no
                // sync starts here.
                if (g.Settings.LastSystemDataUpdateTime < sys.SystemDataUpdateTime)
                {
                    Logger.Log(LogSeverity.Info, $"Last Sync SystemData {g.Settings.LastSystemDataUpdateTime}. System Data updated at {sys.SystemDataUpdateTime}. SyncSystemData required.");
                    g.Settings.IsSyncSystemDataRequired = true;
                    // Adding 1 sec to LastSystemDataUpdateTime to avoid an infinite loop caused by micro-seconds precision issues
                    g.Settings.LastSystemDataUpdateTime = sys.SystemDataUpdateTime.AddSeconds(1);
                    g.SaveSettings();
                }

                if (sys.PlannedMaintenance != null)
                {
                    // A maintenance window is taken over only when it ends in the future and its
                    // end date differs from the stored one, so an alert the user closed for the
                    // same window is not reopened.
                    if (Util.IsDateInFuture(sys.PlannedMaintenance.EndDate) && sys.PlannedMaintenance.EndDate != g.PlannedMaintenance.EndDate)
                    {
                        g.PlannedMaintenance = sys.PlannedMaintenance;
                        g.PlannedMaintenance.ShowMaintenanceAlert = true;
                        g.PlannedMaintenance.IsAlertClosed = false;
                    }
                }


                // On the first run, while the stored time still equals Util.InitialDate, the
                // server's flag time is only recorded as the baseline. Tokens are cleared only
                // when a later server time passes that baseline.
                if (g.Settings.LastExpireSessionFlagTime == Util.InitialDate)
                {
                    // Adding 1 sec to LastExpireSessionFlagTime to avoid an infinite loop caused by micro-seconds precision issues
                    g.Settings.LastExpireSessionFlagTime = sys.ExpireSessionFlagTime.AddSeconds(1);
                }
                else if (g.Settings.LastExpireSessionFlagTime < sys.ExpireSessionFlagTime)
                {
                    Logger.Log(LogSeverity.Info, $"Last ExpireSessionFlagTime {g.Settings.LastExpireSessionFlagTime}. ExpireSessionFlagTime updated {sys.ExpireSessionFlagTime}. Expiring session tokens.");
                    AccountManager.ClearAllUserTokens();
                    // Adding 1 sec to LastExpireSessionFlagTime to avoid an infinite loop caused by micro-seconds precision issues
                    g.Settings.LastExpireSessionFlagTime = sys.ExpireSessionFlagTime.AddSeconds(1);
                    g.SaveSettings();
                    await Logout();
                }

                // When SyncManager.IsTimeOutOfSync reports the server and device times apart, the
                // user is logged out; the device time written to the log is the current UtcNow,
                // not sys.DeviceTime.
                if (SyncManager.IsTimeOutOfSync(sys.ServerTime, sys.DeviceTime))
                {
                    Logger.Log(LogSeverity.Warning, $"DEVICE_TIME_OUT_OF_SYNC Server: {sys.ServerTime}, Device: {DateTime.UtcNow}");
                    await Logout();
                }
            }
        }

        /// <summary>
        /// Clears the account, detaches the home view model from its messages, then makes sure a
        /// LoginPage is at the bottom of the main navigation stack and pops to it. If the bottom
        /// page is some other page, a new LoginPage is inserted before it, so PopToRootAsync lands
        /// on login. Both navigation steps run on the main thread, so background code such as
        /// CheckAppVersion can await this.
        /// </summary>
        public static async Task Logout()
        {
            AccountManager.Logout();
            ((HomeViewModel)g.HomeViewModelInstance)?.UnsubscribeMessagesAndEvents();

            Page loginPage = null;
            var navigationStack = Application.Current.MainPage.Navigation.NavigationStack;
            if (navigationStack != null && navigationStack.Any())
            {
                loginPage = navigationStack[0];
            }
            if (loginPage != null && loginPage.GetType() != typeof(LoginPage))
            {
                await InsertLoginPageBeforePage(loginPage);
            }

            await PopToRootAsync();
        }

        /// <summary>
        /// The returned task completes only after the insertion has run on the main thread. A
        /// failure is logged and still completes the task, so Logout always goes on to
        /// PopToRootAsync.
        /// </summary>
        private static Task InsertLoginPageBeforePage(Page page)
        {
            // Ref. PopToRootAsync
            var tcs = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    Application.Current.MainPage.Navigation.InsertPageBefore(new LoginPage(), page);
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Warning, "Error adding Login page to navigation stack", ex);
                    // setting tcs.SetResult(true) instead of tcs.SetException because there is a known XF bug that
                    // prevents the task from completing if the call throws an exception (https://forums.xamarin.com/discussion/62711/navigation-popping-to-root-when-run-in-background-thread)
                    tcs.SetResult(true);
                }
            });
            return tcs.Task;
        }

        private static Task PopToRootAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            // The pop is awaited inside the main-thread callback and the task completes only
            // afterwards, so callers resume once navigation has finished or failed.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await Application.Current.MainPage.Navigation.PopToRootAsync();
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    // setting tcs.SetResult(true) instead of tcs.SetException because there is a known XF bug that
                    // prevents the task from completing if the call throws an exception (https://forums.xamarin.com/discussion/62711/navigation-popping-to-root-when-run-in-background-thread)
                    Logger.Log(LogSeverity.Warning, "Error executing PopToRootAsync", ex);
                    tcs.SetResult(true);
                }
            });
            return tcs.Task;
        }


        #region Toast

        private string _toastMessage;
        public string ToastMessage
        {
            get { return _toastMessage; }
            set { SetProperty(ref _toastMessage, value); }
        }

        private bool _isToastVisible;
        public bool IsToastVisible
        {
            get { return _isToastVisible; }
            set { SetProperty(ref _isToastVisible, value); }
        }

        private bool _isToastError;
        public bool IsToastError
        {
            get { return _isToastError; }
            set
            {
                SetProperty(ref _isToastError, value);
                // ToastTextColor is notified on every assignment, even when the flag did not
                // change.
                OnPropertyChanged(nameof(ToastTextColor));
            }
        }

        public Color ToastTextColor => IsToastError ? Color.DarkRed : Color.Black;

        /// <summary>
        /// Shows the toast at once and hides it from a pool thread after the chosen length; that
        /// thread is held by Wait for the whole delay. IsToastError is set before the message, so
        /// the text color is already right when the new text appears.
        /// </summary>
        protected void ShowToast(string message, ToastLength length = ToastLength.Short, bool isError = false)
        {
            IsToastVisible = true;
            IsToastError = isError;
            ToastMessage = message;

            Task.Run(() =>
            {
                Task.Delay((int)length).Wait();
                IsToastVisible = false;
            });
        }
        #endregion Toast

        #region Locker related

        /// <summary>
        /// Builds the size columns for a locker grid. Without a type, sizes come from each bank's
        /// LockerCount; with a type, they come from AvailableLockers[type], and that type's count
        /// is used. A size joins the all-sizes list the first time it is seen, and the available
        /// list only if some bank has a count above 0. Banks with counts 0 and 2 for sizes A and B,
        /// plus one with 1 for size C, give [A, B, C] and [B, C]. Banks whose LockerCount is null
        /// are skipped.
        /// </summary>
        public List<LockerBank> UpdateAvailableLockerSizes(List<LockerBank> lockerBanks, string type = null, bool onlyAvailableSize = false)
        {
            var tempColNames = new List<string>();
            var availableSizes = new List<string>();
            foreach (var lB in lockerBanks)
            {
                if (lB.LockerCount == null) continue;
                Dictionary<LockerSize, int>.KeyCollection keys = lB.LockerCount.Keys;
                if (!string.IsNullOrEmpty(type))
                {
                    var availableLockers = lB.AvailableLockers[type];
                    keys = availableLockers.Keys;
                }

                if (keys == null) continue;
                foreach (var k in keys)
                {
                    var value = lB.LockerCount[k];
                    if (!string.IsNullOrEmpty(type))
                        value = lB.AvailableLockers[type][k];
                    var name = LockerBank.GetSizeName(k);
                    if (!tempColNames.Contains(name))
                        tempColNames.Add(name);
                    if (!availableSizes.Contains(name) && value > 0)
                        availableSizes.Add(name);
                }
            }
            // Every bank receives the same list instance, so changing one bank's SizeColumns
            // changes them all.
            if (onlyAvailableSize) lockerBanks?.ForEach(o => o.SizeColumns = availableSizes);
            else lockerBanks?.ForEach(o => o.SizeColumns = tempColNames);
            return lockerBanks;
        }

        /// <summary>
        /// Keeps, in input order, the banks that have at least one size with a nonzero count. The
        /// inner loop stops at the first nonzero count, so tempCount is nonzero afterwards exactly
        /// when such a size exists. Banks with an empty or null LockerCount are dropped, and an
        /// empty input gives an empty new list.
        /// </summary>
        protected List<LockerBank> RemoveFullLocker(List<LockerBank> lockerBanks)
        {
            var availableList = new List<LockerBank>();
            if (lockerBanks.Count > 0)
            {
                foreach (var temp in lockerBanks)
                {
                    if (temp.LockerCount == null) continue;
                    var tempCount = 0;
                    var keys = temp.LockerCount.Keys;
                    foreach (var j in keys)
                    {
                        temp.LockerCount.TryGetValue(j, out tempCount);
                        if (tempCount != 0)
                        {
                            break;
                        }
                    }

                    if (tempCount != 0)
                        availableList.Add(temp);
                }
            }

            return availableList;
        }
        #endregion

        #region Sound and Vibration
        public enum SoundType
        {
            None,
            Beep,
            SuccessfulScan,
            DuplicateScan,
            Error,
            SuccessfulPair,
            NotFound,
            PartialDecode
        }

        /// <summary>
        /// Values are vibration lengths in milliseconds; Vibrate passes them to CrossVibrate and
        /// skips None.
        /// </summary>
        public enum VibrateType
        {
            None = 0,
            Short = 100,
            Long = 300

        }

        /// <summary>
        /// The sound file name comes from the enum member name in lower case, so SuccessfulScan
        /// plays sound_successfulscan.mp3. Playback is not awaited, and vibration starts right
        /// after playback begins.
        /// </summary>
        public void Play(SoundType soundType, VibrateType vibrateType = VibrateType.None)
        {
            if (soundType != SoundType.None)
            {
                // Play Sound
                string st = Enum.GetName(typeof(SoundType), soundType);
                string fileName = $"sound_{st.ToLower()}.mp3";
                _ = App.SoundService.PlaySoundAsync(fileName);
            }

            Vibrate(vibrateType);
        }

        public void Vibrate(VibrateType vibrateType)
        {
            var value = (int)vibrateType;
            if (value != 0)
            {
                CrossVibrate.Current.Vibration(TimeSpan.FromMilliseconds(value));
            }
        }
        #endregion

        #region BeginInvokeOnMainThread

        /// BeginInvokeOnMainThreadAsync
        /// Executes main thread actions synchronizing with the async thread that calls this method.
        /// Returns a task that completes when the main thread action is completed
        public Task BeginInvokeOnMainThreadAsync<T>(Action<T> action, T parameter)
        {
            // Unlike the logout helpers, an exception from the action faults the returned task, so
            // awaiting callers receive it.
            var tcs = new TaskCompletionSource<object>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action.Invoke(parameter);
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        /// BeginInvokeOnMainThreadAsync
        /// Executes main thread actions synchronizing with the async thread that calls this method.
        /// Returns a task that completes when the main thread action is completed
        public Task BeginInvokeOnMainThreadAsync(Action action)
        {
            // Same contract as the generic overload: the task completes with null after the action
            // runs, or faults with the action's exception.
            var tcs = new TaskCompletionSource<object>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action.Invoke();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }
        #endregion

        #region Common Sync Functions
        /// <summary>
        /// Runs a full sync only when connected, logged in, not flagged for logout and not blocked
        /// by a required upgrade. Otherwise it shows the Pending state with the not-connected title
        /// and error styling, whichever condition failed.
        /// </summary>
        protected async Task DoSync()
        {
            if (IsConnectedToNetwork() && g.Settings.IsLoggedIn && !g.Settings.SignalLogout && g.AppUpgradeRequired == false)
            {
                ShowNotification(SyncState.Progress, TextResources.sync_progress);

                var syncSuccess = await SyncManager.Sync(progressReporter);

                if (!syncSuccess)
                {
                    ShowNotification(SyncState.Error, TextResources.sync_error, true);
                }
                else
                {
                    ClearNotification();
                }

                // Runs after both branches, so after a failure the error text is cleared again
                // while SyncState stays Error and IsError stays true.
                HideProcessingDialog();
                if (syncSuccess)
                {
                    SendMessage(MessageNames.ReloadViews);
                }
                // ReloadViews is sent only after success, but RefreshUiEvent fires either way.
                if (RefreshUiEvent != null)
                {
                    Logger.Log(LogSeverity.Debug, "Invoking RefreshUiEvent");
                    RefreshUiEvent.Invoke(this, new EventArgs());
                }
            }
            else
            {
                Logger.Log(LogSeverity.Debug, $"Not connected to network");
                ShowNotification(SyncState.Pending, TextResources.sync_not_connected_title, true);
            }
        }
        /// <summary>
        /// Posts through MessagingCenter with Application.Current as the sender and the enum
        /// member's name as the message, so subscribers must listen for that exact name with an
        /// Application sender.
        /// </summary>
        public void SendMessage(MessageNames messageName)
        {
            MessagingCenter.Send(Application.Current, messageName.ToString());
        }

        public void SendSyncTransMessage()
        {
            SendMessage(MessageNames.SyncTrans);
        }

        public void SendUpdateWorkflowToolbarItemsMessage()
        {
            SendMessage(MessageNames.UpdateWorkflowToolbarItems);
        }

        public void SendUpdatePackageListToolbarItemsMessage()
        {
            SendMessage(MessageNames.UpdatePackageListToolbarItems);
        }

        public void SendUpdateImageGalleryToolbarItemsMessage()
        {
            SendMessage(MessageNames.UpdateImageGalleryToolbarItems);
        }

        public void SendScrollToTopMessage()
        {
            SendMessage(MessageNames.ScrollToTop);
        }

        /// <summary>
        /// Sends the same ReloadViews message as a successful sync, so every ReloadViews subscriber
        /// runs for it too.
        /// </summary>
        public void SendUpdateLockerDashboardMessage()
        {
            SendMessage(MessageNames.ReloadViews);
        }

        /// <summary>
        /// success starts true, so when the sync is skipped for lack of network or login, or
        /// because an upgrade is required, ReloadViews is still sent and only the queue count
        /// decides the panel. With assets still pending: after success while online the panel shows
        /// the Error state with the count, after success while offline it shows Pending, and after
        /// a failed sync it shows the error-with-count text. With none pending the panel is
        /// cleared. A set SignalLogout flag ends the run with Logout.
        /// </summary>
        public async Task DoSyncTrans(bool showDialogWhenNoNetwork = false, int nestedCallCount = 0)
        {
            Logger.Log(LogSeverity.Info, $"Start");

            var success = true;
            var startTime = DateTime.Now;

            if (g.AppUpgradeRequired == false)
            {
                if (IsConnectedToNetwork() && g.Settings.IsLoggedIn && !g.Settings.SignalLogout)
                {
                    ShowNotification(SyncState.Progress, TextResources.sync_progress);

                    success = await SyncManager.SyncTrans(progressReporter);
                }
                else
                {
                    Logger.Log(LogSeverity.Info, $"Not connected with network");
                    if (showDialogWhenNoNetwork)
                    {
                        await ShowNotConnectedDialog();
                    }
                }
            }
            if (success)
            {
                SendMessage(MessageNames.ReloadViews);
            }

            var count = AssetManager.GetSyncPendingAssetsCount();
            if (count > 0)
            {
                if (success)
                {
                    if (IsConnectedToNetwork())
                    {
                        string msg = string.Format(TextResources.sync_requests_in_queue, count);
                        ShowNotification(SyncState.Error, msg);
                    }
                    else
                    {
                        string msg = TextResources.sync_pending;
                        ShowNotification(SyncState.Pending, msg);
                    }
                }
                else
                {
                    string msg = string.Format(TextResources.sync_error_requests_in_queue, count);
                    ShowNotification(SyncState.Error, msg);
                    if (IsConnectedToNetwork())
                    {
                        Logger.Log("BaseActivity.DoSyncTrans", LogSeverity.Warning, "Sync completed with errors, {0} assets still pending in queue", count);
                    }
                }
            }
            else
            {
                ClearNotification();
            }
            if (g.Settings.SignalLogout)
            {
                await Logout();
            }
            Logger.LogTimeTaken(startTime, "SyncTrans");
            Logger.Log(LogSeverity.Info, $"Finish");
        }

        public async Task LoadLockersFromServer(bool removeFullLockers = true)
        {
            // Reloads the enabled locker banks through SyncManager, reporting on the shared
            // progressReporter; by default g.EnabledLockerBanks is then replaced with only the
            // banks that have a nonzero count.
            await SyncManager.LoadEnabledLockerBanks(progressReporter, true);
            if (removeFullLockers) g.EnabledLockerBanks = RemoveFullLocker(g.EnabledLockerBanks);
        }

        protected async Task ShowNotConnectedDialog()
        {
            string title = TextResources.sync_not_connected_title;
            string message = TextResources.sync_not_connected_message;
            string close = TextResources.button_close;
            string accept = TextResources.login_show_wifi;
            // The accept button opens the device's Wi-Fi settings; closing does nothing further.
            bool showWifi = await ShowDialogAccept(title, message, accept, close);
            if (showWifi)
            {
                g.Device.OpenWiFiSettings();
            }
        }

        protected async Task<bool> NetworkErrorDialog()
        {
            string title = TextResources.sync_not_connected_title;
            string message = TextResources.sync_not_connected_message;
            string close = TextResources.button_close;
            string retry = TextResources.print_label_error_retry;
            // Returns true when the user chose retry and false when they closed the dialog.
            bool showWifi = await ShowDialogAccept(title, message, retry, close);

            return showWifi;
        }


        public bool IsConnectedToNetwork()
        {
            return Connectivity.IsConnected;
        }
        #endregion Sync
        public virtual bool OnBackButtonPressed()
        {
            return false;
        }

        /// <summary>
        /// Returns true only when a printer is selected and the user chooses retry. With no printer
        /// selected, the user may open the printers page and the result is false. Otherwise the
        /// message names the printer and its address, with the address blanked when it equals the
        /// name so it is not shown twice. On the printers page itself the second button becomes
        /// plain cancel, so no second printers page is pushed.
        /// </summary>
        public async Task<bool> ProcessPrintError()
        {
            bool retry = false;
            if (PrintManager.Current.LastPrintResult == PrintResult.PrinterNotSelected)
            {
                string title = TextResources.print_label_error_dialog_title;
                string message = TextResources.print_label_error_not_selected;
                string acceptButton = TextResources.print_label_error_select_printer;
                string cancelButton = TextResources.button_cancel;

                bool accept = await ShowDialogAccept(title, message, acceptButton, cancelButton);
                if (accept)
                    await OpenPrintersPage();
            }
            else
            {
                string name = PrintManager.Current.SelectedPrinter.Name;
                string address = PrintManager.Current.SelectedPrinter.Address;
                if (address == name) address = string.Empty;

                string title = TextResources.print_label_error_dialog_title;
                string message = string.Format(TextResources.print_label_error_cannot_print, name, address);
                string acceptButton = TextResources.print_label_error_retry;
                string cancelButton = TextResources.print_label_error_select_printer;

                if (CurrentPage?.GetType() == typeof(PrintersPage))
                {
                    cancelButton = TextResources.button_cancel;
                }

                bool accept = await ShowDialogAccept(title, message, acceptButton, cancelButton);
                if (!accept && cancelButton == TextResources.print_label_error_select_printer)
                    await OpenPrintersPage();

                retry = accept;
            }
            return retry;
        }


        private async Task OpenPrintersPage()
        {
            // KeepOpen is set before the push, so it is already true when the printers page
            // appears.
            KeepOpen = true;
            await PushPage(new PrintersPage(true));
        }
    }

}

/*
 * Fills the diagnostics page with bindable values and keeps them current. The constructor starts
 * RefreshLoop without awaiting it. Each pass of Refresh reads the clock, network state, local
 * table counts, token times and settings into properties, and then the loop waits five seconds.
 * Cancelling CancelRefresh ends the loop, so the page has to cancel it to stop the polling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FensaZo.Shared.BL;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Diagnostics page: device, network, database and session state, refreshed every few seconds
    /// until the page cancels CancelRefresh.
    /// </summary>
    public class DiagnosticsViewModel : ViewModelBase
    {
        private const int RefreshIntervalMs = 5000;

        /// <summary>
        /// Created by the constructor and cancelled by the page when it is done; this class never
        /// cancels or disposes it.
        /// </summary>
        public CancellationTokenSource CancelRefresh { get; private set; }

        public DiagnosticsViewModel() : base()
        {
            CancelRefresh = new CancellationTokenSource();
            // The task is discarded, so the loop has to catch its own errors; none reach the
            // constructor or its caller.
            _ = RefreshLoop(CancelRefresh.Token);
        }

        #region Properties
        private string _deviceTime;
        public string DeviceTime
        {
            get { return _deviceTime; }
            set { SetProperty(ref _deviceTime, value); }
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); }
        }

        private bool _isServerReachable;
        public bool IsServerReachable
        {
            get { return _isServerReachable; }
            set { SetProperty(ref _isServerReachable, value); }
        }

        private string _databaseInfo;
        public string DatabaseInfo
        {
            get { return _databaseInfo; }
            set { SetProperty(ref _databaseInfo, value); }
        }

        private int _contactsCount;
        public int ContactsCount
        {
            get { return _contactsCount; }
            set { SetProperty(ref _contactsCount, value); }
        }

        private int _assetsCount;
        public int AssetsCount
        {
            get { return _assetsCount; }
            set { SetProperty(ref _assetsCount, value); }
        }

        private int _tempAssetsCount;
        public int TempAssetsCount
        {
            get { return _tempAssetsCount; }
            set { SetProperty(ref _tempAssetsCount, value); }
        }

        private int _locationsCount;
        public int LocationsCount
        {
            get { return _locationsCount; }
            set { SetProperty(ref _locationsCount, value); }
        }

        private int _lastAutoTrackingNumber;
        public int LastAutoTrackingNumber
        {
            get { return _lastAutoTrackingNumber; }
            set { SetProperty(ref _lastAutoTrackingNumber, value); }
        }

        private string _authTokenLastRefreshTime;
        public string AuthTokenLastRefreshTime
        {
            get { return _authTokenLastRefreshTime; }
            set { SetProperty(ref _authTokenLastRefreshTime, value); }
        }

        private string _authTokenNextRefreshTime;
        public string AuthTokenNextRefreshTime
        {
            get { return _authTokenNextRefreshTime; }
            set { SetProperty(ref _authTokenNextRefreshTime, value); }
        }

        private string _authTokenExpiryTime;
        public string AuthTokenExpiryTime
        {
            get { return _authTokenExpiryTime; }
            set { SetProperty(ref _authTokenExpiryTime, value); }
        }

        private bool _appCenterEnabled;
        public bool AppCenterEnabled
        {
            get { return _appCenterEnabled; }
            set { SetProperty(ref _appCenterEnabled, value); }
        }

        private string _appSettingsText;
        public string AppSettingsText
        {
            get { return _appSettingsText; }
            set { SetProperty(ref _appSettingsText, value); }
        }

        private string _userSettingsText;
        public string UserSettingsText
        {
            get { return _userSettingsText; }
            set { SetProperty(ref _userSettingsText, value); }
        }
        #endregion

        private async Task RefreshLoop(CancellationToken token)
        {
            // Checked before each pass. A cancel that arrives during the delay below ends the loop
            // through OperationCanceledException instead.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Refresh();
                    await Task.Delay(RefreshIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is the normal way out, so it is neither logged nor shown.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure in a pass is logged and shown, and the loop carries on
                    // with the next pass.
                    Logger.Log(LogSeverity.Warning, "Diagnostics refresh failed", ex);
                    ShowErrorMessage(ex.Message);
                    // This wait takes no token, so a cancel during it takes effect only when the
                    // wait ends and the while test runs.
                    await Task.Delay(RefreshIntervalMs);
                }
            }
        }

        private async Task Refresh()
        {
            // DateTime.Now is device local time, matching the token times below, which are turned
            // local.
            DeviceTime = Util.GetFormattedDateTime(DateTime.Now);
            IsConnected = IsConnectedToNetwork();

            // Only the file name is shown, not its folder, with the encryption flag beside it.
            DatabaseInfo = $"{Path.GetFileName(LocalDatabase.FileName)} (encrypted: {DataManager.IsDbEncrypted})";
            ContactsCount = DataManager.GetCount<Contact>();
            AssetsCount = DataManager.GetCount<Asset>();
            TempAssetsCount = DataManager.GetCount<TempAsset>();
            LocationsCount = DataManager.GetCount<Location>();
            LastAutoTrackingNumber = g.Settings.LastAutoTrackingNumber;

            // ToLocalTime treats a value of unspecified kind as UTC and leaves a local one as it
            // is.
            AuthTokenLastRefreshTime = Util.GetFormattedDateTime(g.Settings.AuthTokenLastRefreshTime.ToLocalTime());
            AuthTokenNextRefreshTime = Util.GetFormattedDateTime(g.Settings.AuthTokenNextRefreshTime.ToLocalTime());
            AuthTokenExpiryTime = Util.GetFormattedDateTime(g.Settings.AuthTokenExpiryTime.ToLocalTime());

            AppSettingsText = SettingsText(g.AppSettings);
            UserSettingsText = SettingsText(g.UserSettings);

            // The analytics setting and then the ping are awaited in turn, so a slow ping delays
            // the next refresh by that much on top of the five seconds.
            AppCenterEnabled = await Logger.GetIsAnalyticsEnabledAsync();
            // Only a reachable network is worth a ping; the answer decides "Server Reachable".
            IsServerReachable = IsConnected && (await ServiceClient.Ping()).IsSuccess;
        }

        /// <summary>
        /// Lists one setting per line as "Name = Value": settings A=1 and B=2 give "A = 1" and "B =
        /// 2" on separate lines, and null or an empty list gives an empty string.
        /// </summary>
        private static string SettingsText(List<NameValueSetting> settings)
        {
            if (settings == null)
                return string.Empty;
            return string.Join(Environment.NewLine, settings.Select(o => $"{o.Name} = {o.Value}"));
        }
    }
}

/*
 * Holds the device's single settings row, stored through SQLite-net, and derives the values that
 * are not stored. The constructor fills first-run defaults and calls SetSystemDefaults, which
 * repairs missing or invalid values and ends in SetEnvironment. SetEnvironment turns ServerURL and
 * Environment into WebURL, HostURL, the environment text and the gateway values. It reads the
 * static EnvironmentInfoList, so running InitEnvironmentInfoList first gives each environment its
 * listed text; before that, it falls back to rules of its own. The proof-of-delivery flags are
 * recomputed on each read from the string values the server sends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SQLite;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// The device's settings: a single row. Holds the server the app talks to (ServerURL and
    /// Environment, from which HostURL and WebURL are derived), the session and sync state, and
    /// the app settings processed from the server.
    /// </summary>
    public class Setting : IBusinessEntity
    {
        public const string DEFAULT_SERVER_URL = "https://tracking-commercial.example";
        public const string API_PATH = "/api";
        public const int DEFAULT_NETWORK_RETRY_COUNT = 3;
        /// <summary>
        /// 1440 * 60 = 86400 seconds, one day, in MaxIdleTime's unit. The ILP default below is 30 *
        /// 60 = 1800, thirty minutes when read the same way.
        /// </summary>
        public const int DEFAULT_MAX_IDLE_TIME = 1440 * 60;
        public const int DEFAULT_ILP_MAX_IDLE_TIME = 30 * 60;
        public const int DEFAULT_SYNC_ASSET_DAYS = 30;
        public const int DEFAULT_MAX_IMAGES = 5;

        /// <summary>
        /// The proof flags compare against these with ==, so a server value must match exactly,
        /// including case, e.g. "scanID_required".
        /// </summary>
        private const string SAVE_ONLY = "save_only";
        private const string NO_SIGNATURE = "no_signature";
        private const string SIGNATURE_REQUIRED = "signature_required";
        private const string PICTURE_REQUIRED = "picture_required";
        private const string SCANID_REQUIRED = "scanID_required";

        /// <summary>
        /// Per environment: the text shown next to the version (none for production) and whether
        /// it uses the production gateway. Built by InitEnvironmentInfoList.
        /// </summary>
        public class EnvironmentInfo
        {
            public Environments Environment { get; set; }
            public string Text { get; set; }
            public bool IsProduction { get; set; }
        }

        /// <summary>
        /// Starts empty; until InitEnvironmentInfoList replaces it, SetEnvironment finds no entry
        /// and uses its fallback rules.
        /// </summary>
        public static List<EnvironmentInfo> EnvironmentInfoList { get; private set; } = new List<EnvironmentInfo>();

        [PrimaryKey]
        [AutoIncrement]
        public int ID { get; set; }

        #region Server and environment

        /// <summary>
        /// The server of the account type (the web host), e.g. "https://tracking-commercial.example"
        /// or a local server such as "http://127.0.0.1:5080".
        /// </summary>
        public string ServerURL { get; set; }

        public string AccountType { get; set; }

        public Environments Environment { get; set; }

        public Environments LastEnvironment { get; set; }

        /// <summary>Base of the web app: ServerURL without a trailing '/'.</summary>
        [Ignore]
        public string WebURL { get; private set; }

        /// <summary>Base of every API call: WebURL + "/api".</summary>
        [Ignore]
        public string HostURL { get; private set; }

        /// <summary>
        /// Like WebURL and HostURL, this and the three Horizon values are not columns and are set
        /// only by SetEnvironment. The constructor's call runs before a loaded row's columns are
        /// assigned. A Setting read from the database therefore needs SetEnvironment or
        /// SetSystemDefaults called on it to derive these values from its stored ServerURL and
        /// Environment.
        /// </summary>
        [Ignore]
        public string EnvironmentText { get; private set; }

        [Ignore]
        public string HorizonApiUrl { get; private set; }

        [Ignore]
        public string HorizonClientId { get; private set; }

        [Ignore]
        public string HorizonBasicAuthToken { get; private set; }

        public string Locale { get; set; }

        public string LastLocale { get; set; }

        public string AppVersion { get; set; }

        public string LastAppVersion { get; set; }

        public string SubscriptionID { get; set; }

        public string LastSubscriptionID { get; set; }

        #endregion

        #region Session

        public bool IsLoggedIn { get; set; }

        public bool SignalLogout { get; set; }

        public bool IsSyncRequired { get; set; }

        public bool IsSyncSystemDataRequired { get; set; }

        public bool IsLoadAppSettingsFromServerRequired { get; set; }

        public bool IsEraseDataRequired { get; set; }

        public string LoggedInUser { get; set; }

        /// <summary>Session time-out in seconds.</summary>
        public int MaxIdleTime { get; set; }

        public int ILPMaxIdleTime { get; set; }

        public DateTime IdleStartTime { get; set; }

        public DateTime AuthTokenExpiryTime { get; set; }

        public DateTime AuthTokenLastRefreshTime { get; set; }

        public DateTime AuthTokenNextRefreshTime { get; set; }

        public DateTime LastExpireSessionFlagTime { get; set; }

        public DateTime LastSystemDataUpdateTime { get; set; }

        public int NetworkRetryCount { get; set; }

        /// <summary>The log level (a LogSeverity value).</summary>
        public int LogLevel { get; set; }

        #endregion

        #region Sync

        public DateTime LastSyncDate { get; set; }

        public DateTime LastDataArchiveDate { get; set; }

        public int SyncAssetDays { get; set; }

        public int SyncAssetDaysFirstTime { get; set; }

        public int SyncImageDays { get; set; }

        public int ContactsCount { get; set; }

        public int LocationsCount { get; set; }

        public int RecipientsLimitCount { get; set; }

        public int LastUniqueID { get; set; }

        public int LastAutoTrackingNumber { get; set; }

        #endregion

        #region App settings (from the server)

        public bool EmailNotifications { get; set; }

        public bool PrefillDeliverToField { get; set; }

        public bool ReceivePackageAtDelivery { get; set; }

        public bool RecipientLocationEnabled { get; set; }

        public bool PackageLocationEnabled { get; set; }

        public bool RecipientFilteringAllowAllLocations { get; set; }

        public bool PackageCheckpointEnabled { get; set; }

        public bool ContactUniqueIDEnabled { get; set; }

        public bool GenerateTrackingNumber { get; set; }

        public bool LockerEnabled { get; set; }

        public bool ILPLockerEnabled { get; set; }

        public string SignatureDeliveryValue { get; set; }

        public string PictureDeliveryValue { get; set; }

        public string ScanIDDeliveryValue { get; set; }

        public string SignatureCheckpointValue { get; set; }

        public string SignatureAssetValue { get; set; }

        public string MobilePrintLabelReceiveValue { get; set; }

        public string MobilePrintLabelQuickReceiveValue { get; set; }

        public string MobilePrintLabelEditValue { get; set; }

        public string MobilePrintLabelSize { get; set; }

        public string MobilePrintLabelPrimaryField { get; set; }

        /// <summary>
        /// Not a column, so it is empty after a load until filled again; the constructor and
        /// SetSystemDefaults keep it from being null.
        /// </summary>
        [Ignore]
        public List<int> MobilePrintLabelCustomFields { get; set; }

        /// <summary>
        /// Not stored and not set by the constructor, so these are null until assigned.
        /// </summary>
        [Ignore]
        public FieldDef QuickReceiveRecipient { get; set; }

        [Ignore]
        public FieldDef QuickReceiveSender { get; set; }

        public int MaxImages { get; set; }

        public int SelectedManifestFilterTabIndex { get; set; }

        #endregion

        #region Derived proof-of-delivery flags

        /// <summary>
        /// Shown when the value is set and is not "save_only". For example, null gives false,
        /// "save_only" gives false and "signature_required" gives true.
        /// </summary>
        [Ignore]
        public bool ShowSignature => IsShown(SignatureDeliveryValue, SAVE_ONLY);

        /// <summary>
        /// True only on the exact required value, so a signature can be shown yet optional.
        /// </summary>
        [Ignore]
        public bool IsSignatureRequired => SignatureDeliveryValue == SIGNATURE_REQUIRED;

        [Ignore]
        public bool ShowPicture => IsShown(PictureDeliveryValue, SAVE_ONLY);

        [Ignore]
        public bool IsProofPictureRequired => PictureDeliveryValue == PICTURE_REQUIRED;

        [Ignore]
        public bool ShowScanID => IsShown(ScanIDDeliveryValue, SAVE_ONLY);

        [Ignore]
        public bool IsScanIdRequired => ScanIDDeliveryValue == SCANID_REQUIRED;

        /// <summary>
        /// The checkpoint signature is hidden by "no_signature" instead of "save_only". A
        /// checkpoint value of "save_only" therefore still shows it.
        /// </summary>
        [Ignore]
        public bool ShowSignatureCheckPiont => IsShown(SignatureCheckpointValue, NO_SIGNATURE);

        [Ignore]
        public bool IsCheckPoointSignatureRequired => SignatureCheckpointValue == SIGNATURE_REQUIRED;

        [Ignore]
        public bool ShowSignatureAsset => IsShown(SignatureAssetValue, SAVE_ONLY);

        [Ignore]
        public bool IsAssetSignatureRequired => SignatureAssetValue == SIGNATURE_REQUIRED;

        /// <summary>More than one kind of delivery proof (signature, picture, scan ID) is asked for.</summary>
        [Ignore]
        public bool IsMultipleProofDelivery => (ShowSignature ? 1 : 0) + (ShowPicture ? 1 : 0) + (ShowScanID ? 1 : 0) > 1;

        /// <summary>
        /// False both when Util.HasValue rejects the value and when the value equals the one
        /// meaning hidden.
        /// </summary>
        private static bool IsShown(string value, string hiddenValue)
        {
            return Util.HasValue(value) && value != hiddenValue;
        }

        #endregion

        #region Device

        public string SelectedPrinterAddress { get; set; }

        public string AirWatchDeviceName { get; set; }

        /// <summary>The device's short id, part of generated tracking numbers.</summary>
        [Ignore]
        public string DeviceID => Data.Instance.Device?.ShortDeviceID;

        #endregion

        /// <summary>
        /// A fresh row has sync and the app-settings load flagged as required, the tracked dates at
        /// Util.InitialDate and LastEnvironment at NA.
        /// </summary>
        public Setting()
        {
            Environment = Environments.PROD;
            LastEnvironment = Environments.NA;
            LogLevel = (int)LogSeverity.Info;
            IsSyncRequired = true;
            IsLoadAppSettingsFromServerRequired = true;
            LastSyncDate = Util.InitialDate;
            LastDataArchiveDate = Util.InitialDate;
            LastExpireSessionFlagTime = Util.InitialDate;
            LastSystemDataUpdateTime = Util.InitialDate;
            MobilePrintLabelCustomFields = new List<int>();
            // Runs last, so the values set above stay and every numeric setting still at zero gets
            // its default; this also derives the URLs for PROD.
            SetSystemDefaults();
        }

        /// <summary>
        /// Puts a working value into every setting that has none (or an invalid one) and takes the
        /// app version from the device.
        /// </summary>
        public void SetSystemDefaults()
        {
            // Each numeric check treats zero or below as unset. A new row, or a stored or server
            // value of 0, gets the default.
            if (NetworkRetryCount <= 0)
                NetworkRetryCount = DEFAULT_NETWORK_RETRY_COUNT;
            if (MaxIdleTime <= 0)
                MaxIdleTime = DEFAULT_MAX_IDLE_TIME;
            if (ILPMaxIdleTime <= 0)
                ILPMaxIdleTime = DEFAULT_ILP_MAX_IDLE_TIME;
            if (SyncAssetDays <= 0)
                SyncAssetDays = DEFAULT_SYNC_ASSET_DAYS;
            // Must follow the SyncAssetDays repair so the first-time window copies a valid value,
            // e.g. 30.
            if (SyncAssetDaysFirstTime <= 0)
                SyncAssetDaysFirstTime = SyncAssetDays;
            // Integer half of SyncAssetDays: 30 gives 15 and 7 gives 3, but 1 gives 0, which stays
            // 0 and is set to 0 again on the next call.
            if (SyncImageDays <= 0)
                SyncImageDays = SyncAssetDays / 2;
            if (MaxImages <= 0)
                MaxImages = DEFAULT_MAX_IMAGES;
            // A date below Util.InitialDate, such as DateTime.MinValue from an unset column, is
            // raised to it.
            if (LastSyncDate < Util.InitialDate)
                LastSyncDate = Util.InitialDate;
            if (LastDataArchiveDate < Util.InitialDate)
                LastDataArchiveDate = Util.InitialDate;
            // LogLevel is stored as an int, so any number that is not a LogSeverity member goes
            // back to Info.
            if (!Enum.IsDefined(typeof(LogSeverity), LogLevel))
                LogLevel = (int)LogSeverity.Info;
            // The invariant culture has an empty Name, so "en-US" is used then.
            if (string.IsNullOrEmpty(Locale))
                Locale = CultureInfo.CurrentUICulture.Name.Length > 0 ? CultureInfo.CurrentUICulture.Name : "en-US";
            if (MobilePrintLabelCustomFields == null)
                MobilePrintLabelCustomFields = new List<int>();
            // When a device reports a version, it overwrites the stored AppVersion on every call;
            // without a device, the stored value is kept.
            var appVersion = Data.Instance.Device?.AppVersion;
            if (!string.IsNullOrEmpty(appVersion))
                AppVersion = appVersion;
            // Re-derives the [Ignore] URL and gateway values from the current ServerURL and
            // Environment, so calling SetSystemDefaults after a load also refreshes them.
            SetEnvironment(Environment);
        }

        /// <summary>
        /// Builds the list of environments: the text shown for each and whether it uses the
        /// production gateway.
        /// </summary>
        public static void InitEnvironmentInfoList()
        {
            // Built in a local list and assigned once at the end, so EnvironmentInfoList is
            // swapped in a single step rather than filled in place.
            var list = new List<EnvironmentInfo>();
            foreach (Environments e in Enum.GetValues(typeof(Environments)))
            {
                // For example, PROD gives empty text and production, PREPROD gives "PREPROD" and
                // production, and LOCAL gives "LOCAL" and not production.
                list.Add(new EnvironmentInfo
                {
                    Environment = e,
                    Text = (e == Environments.PROD || e == Environments.NA || e == Environments.UNDEFINED) ? string.Empty : e.ToString(),
                    IsProduction = e == Environments.PROD || e == Environments.PREPROD,
                });
            }
            EnvironmentInfoList = list;
        }

        /// <summary>
        /// Switches to an environment and derives the URLs: WebURL is ServerURL (no trailing '/'),
        /// HostURL is WebURL + "/api"; the gateway (Horizon) is the production one for PROD and
        /// PREPROD, the local server itself for LOCAL, and the QA one otherwise.
        /// </summary>
        public void SetEnvironment(Environments environment)
        {
            Environment = environment;
            var serverUrl = string.IsNullOrEmpty(ServerURL) ? DEFAULT_SERVER_URL : ServerURL.Trim().TrimEnd('/');
            var info = EnvironmentInfoList.FirstOrDefault(o => o.Environment == environment);
            // The fallback applies the same rule the list uses: only PROD and PREPROD are
            // production.
            bool isProduction = info != null ? info.IsProduction : (environment == Environments.PROD || environment == Environments.PREPROD);

            WebURL = serverUrl;
            HostURL = serverUrl + API_PATH;
            // The fallback text is empty only for PROD, so NA and UNDEFINED show their names until
            // the list is built.
            EnvironmentText = info != null ? info.Text : (environment == Environments.PROD ? string.Empty : environment.ToString());
            // A local server is its own gateway.
            HorizonApiUrl = environment == Environments.LOCAL ? serverUrl + "/horizon" : isProduction ? "https://api.gateway.example/horizon" : "https://api-qa.gateway.example/horizon";
            // The client id and token follow the same production split as the gateway URL; LOCAL
            // takes the non-production pair.
            HorizonClientId = isProduction ? "<PROD_HORIZON_CLIENT_ID>" : "<NONPROD_HORIZON_CLIENT_ID>";
            HorizonBasicAuthToken = isProduction ? "<PROD_HORIZON_BASIC_AUTH_TOKEN>" : "<NONPROD_HORIZON_BASIC_AUTH_TOKEN>";
        }

        /// <summary>The App Center app secret of this app.</summary>
        public static string GetAppCenterKey()
        {
            return "<APPCENTER_APP_SECRET>";
        }
    }
}

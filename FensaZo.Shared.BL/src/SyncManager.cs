/*
 * Keeps the device's local database and in-memory lists in step with the server. Sync and
 * SyncTrans are the entry points, and both hold one shared SemaphoreSlim so only one of them runs
 * at a time. Each fetches sync metadata, whose server time becomes SyncStartTime, then uploads
 * pending contacts and assets, downloads contacts, locations, assets and asset alerts page by
 * page, and refreshes locker banks. Lookup tables such as carriers, statuses, decode formats and
 * custom fields are stored as raw JSON in DataCache rows, and the Load methods later parse them
 * into the lists held by the Data singleton. Only a run whose steps all succeed stores a new
 * LastSyncDate and clears IsSyncRequired.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using FensaZo.Shared.BL.Models;
using System.Threading;
using System.Net;
using Resources = FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// All members are static. Shared state lives in the Data singleton reached through g and in
    /// the static SyncQueueCount, SyncStartTime and semaphore, so every caller in the app sees the
    /// same values.
    /// </summary>
    public class SyncManager
    {
        /// <summary>
        /// Shortcut to Data.Instance, which holds the settings and every in-memory list this class
        /// reads or replaces.
        /// </summary>
        public static Data g { get { return Data.Instance; } }

        static string hostURL { get { return g.Settings.HostURL; } }

        /// <summary>
        /// Page sizes for the paged downloads. A page that comes back with exactly this many rows
        /// makes the loop ask for the next page, so each value sets both the request size and the
        /// rule that ends the loop.
        /// </summary>
        static int DATA_BATCH_SIZE_ASSET = 200;
        static int DATA_BATCH_SIZE_CONTACT = 400;
        static int DATA_BATCH_SIZE_LOCATION = 800;

        //API
        const string ASSET_API = "asset";
        const string ASSET_API_RECONCILE = "asset?reconcile";
        const string CARRIER_API = "carrier";
        /// <summary>
        /// LoadDataSource reads this table's JSON array under "statuses" instead of the name
        /// Util.ToPlural would give.
        /// </summary>
        const string STATUS_API = "status_rules";
        const string DECODE_FORMAT_API = "decode_format";
        const string DECODE_FIELD_API = "decode_field";
        const string CUSTOM_FIELD_API = "custom_field";

        //Column Name
        const string CARRIER_ID_COLUMN = "id";
        const string CARRIER_NAME_COLUMN = "name";
        const string CARRIER_IN_MARKET_COLUMN = "in_market";
        /// <summary>
        /// LoadDataSource sets DropdownData.IsDeleted only when this exact column name appears in a
        /// definition's Columns list.
        /// </summary>
        const string IS_DELETED_COLUMN = "is_deleted";
        const string CARRIER_TYPE_COLUMN = "type";

        /// <summary>
        /// Used by IsTimeOutOfSync. A gap larger than this, in either direction, counts as out of
        /// sync.
        /// </summary>
        const int TimeDifferenceThreshold = 180; //seconds

        /// <summary>
        /// Incremented before SyncTrans waits for the semaphore and decremented in its finally
        /// block, so it counts SyncTrans calls that are waiting or running. Sync does not change
        /// it.
        /// </summary>
        public static int SyncQueueCount { get; set; }

        /// <summary>
        /// Server time taken from the latest sync metadata. DownloadEntity stamps it on each
        /// DataCache row, and UpdateLastSyncData stores it, less one second, as LastSyncDate.
        /// </summary>
        public static DateTime SyncStartTime { get; set; }

        /// <summary>
        /// Returns true when the gap between server and local clocks exceeds
        /// TimeDifferenceThreshold, and then also clears ServiceClient.CacheSysSetting. A default
        /// (unset) server time always gives false and leaves the cache untouched.
        /// </summary>
        public static bool IsTimeOutOfSync(DateTime serverTime, DateTime localTime)
        {
            bool ret = false;
            if (serverTime != default(DateTime))
            {
                // The int cast truncates fractional seconds. Example: server 10:00:00 and local
                // 10:03:00.9 give -180.9, truncated to -180, which is not over 180; local 10:03:01
                // gives -181, which is out of sync.
                var diff = (int)(serverTime - localTime).TotalSeconds;
                ret = Math.Abs(diff) > TimeDifferenceThreshold;
                if (ret) ServiceClient.CacheSysSetting = null;
            }
            return ret;
        }

        /// <summary>
        /// Initial and maximum count of 1, so Sync and SyncTrans exclude each other and also any
        /// second call of themselves.
        /// </summary>
        static SemaphoreSlim semaphoreSync = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Full sync: metadata, system data and help images when flagged, uploads, downloads,
        /// locker banks, a reload of in-memory lists from the database, and finally the
        /// LastSyncDate update. It returns false if any gated step failed; later gated steps are
        /// skipped after a failure, but the locker refresh and LoadFromDB still run.
        /// </summary>
        public static async Task<bool> Sync(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            bool success = true;
            // The wait sits before the try, and the finally releases the semaphore even when a
            // step throws, so a failed run does not block later ones.
            await semaphoreSync.WaitAsync();
            try
            {
                Logger.Log(LogSeverity.Info, string.Format("Last Sync Date: {0}", g.Settings.LastSyncDate));

                // A null result sets success to false, and SyncStartTime then keeps its previous
                // value.
                SyncMeta meta = await ServiceClient.GetSyncMeta();
                success = (meta != null);
                if (success)
                {
                    SyncStartTime = meta.SysSetting.ServerTime;
                    // Clears DataCache rows still marked invalid. DownloadEntity saves a row as
                    // invalid before flipping it to valid, so an interrupted download can leave
                    // such rows behind.
                    DeleteInvalidDataCache();
                    AddLogsToUploadRequest();

                    if (progressReporter != null)
                    {
                        SyncProgress progress = new SyncProgress(Resources.TextResources.sync_processing, 0, 0, 0, 0);
                    }
                }

                // System data is fetched only while IsSyncSystemDataRequired is set. The flag is
                // cleared only after both the system entities and the help images succeed, so a
                // failure of either makes the next Sync try both again.
                if (success && g.Settings.IsSyncSystemDataRequired)
                {
                    success = await DownloadSystemEntities(progressReporter);
                    if (success)
                    {
                        success = await DownloadHelpImages(progressReporter);
                    }
                    if (success)
                    {
                        g.Settings.IsSyncSystemDataRequired = false;
                    }
                }

                if (success)
                {
                    // Uploads run before downloads, so the pages downloaded afterwards come from a
                    // server that already holds this device's pending changes.
                    success = await UploadTrans(progressReporter);
                }

                if (success)
                {
                    success = await DownloadTrans(meta, progressReporter);
                }

                // The locker results are combined with success, so an earlier failure is kept
                // here, and any locker failure blocks UpdateLastSyncData.
                if (g.IsLockerDefined)
                {
                    // The locker call is the left operand of &&, so it is awaited and runs even
                    // when success is already false.
                    success = await LoadLockerBanks(progressReporter) && success;
                    Logger.Log(LogSeverity.Info, string.Format("Download LoadLockerBanks. Success: {0} -- {1}", success, g.LockerBanks.Count));

                    success = await LoadEnabledLockerBanks(progressReporter, true) && success;
                    Logger.Log(LogSeverity.Info, string.Format("Download LoadEnabledLockerBanks. Success: {0} -- {1}", success, g.EnabledLockerBanks.Count));
                }

                if (progressReporter != null)
                {
                    SyncProgress progress = new SyncProgress(Resources.TextResources.sync_processing, 0, 0, 0, 0);
                    progressReporter.Report(progress);
                }

                // Runs whatever success is, rebuilding the in-memory lists from whatever the local
                // database and cache now hold.
                await LoadFromDB(progressReporter);

                if (progressReporter != null)
                {
                    // The SyncProgress(true) report marks the end of the run for the progress
                    // listener.
                    SyncProgress progress = new SyncProgress(true);
                    progressReporter.Report(progress);
                }

                if (success)
                {
                    await UpdateLastSyncData();
                }
            }
            finally
            {
                semaphoreSync.Release();
            }
            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            return success;
        }


        /// <summary>
        /// Lighter sync for transactions. It refreshes app settings, uploads and downloads
        /// transactions and locker banks, but skips system data, help images and LoadFromDB.
        /// Old-data cleanup runs in the background.
        /// </summary>
        public static async Task<bool> SyncTrans(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            bool success = true;
            SyncQueueCount++;
            await semaphoreSync.WaitAsync();
            try
            {
                Logger.Log(LogSeverity.Info, string.Format("Last Sync Date: {0}", g.Settings.LastSyncDate));
                DateTime startTime = DateTime.Now;

                // If meta is null, SyncStartTime keeps its old value, and DownloadTrans later
                // returns false because it checks for a null meta itself.
                SyncMeta meta = await ServiceClient.GetSyncMeta();
                success = (meta != null);
                if (success)
                {
                    SyncStartTime = meta.SysSetting.ServerTime;
                }

                // The settings result replaces success, and ProcessAppSettings runs only when the
                // server settings were fetched and stored.
                success = await LoadAppSettings(progressReporter);
                if (success)
                {
                    SettingManager.ProcessAppSettings();
                }
                

                // Each step runs only if the one before it succeeded: settings, then upload, then
                // download.
                if (success) success = await UploadTrans(progressReporter);
                if (success) success = await DownloadTrans(meta, progressReporter);

                if (g.IsLockerDefined)
                {
                    // As in Sync, the locker calls are left operands, so they run even after a
                    // failure, and a locker failure blocks UpdateLastSyncData.
                    success = await LoadLockerBanks(progressReporter) && success;
                    success = await LoadEnabledLockerBanks(progressReporter, true) && success;
                }

                // Do in the background so that sync window shows success sooner.
                var archiveTask = Task.Run(() => ArchiveData());

                if (success)
                {
                    await UpdateLastSyncData();
                }

                // The event name carries the result, with time measured from the local start of
                // this call.
                Logger.Track(success ? "SyncTrans" : "SyncTrans.Error", startTime: startTime);
                if (progressReporter != null)
                {
                    // Reports a done message, pauses 500 ms, then sends the completion report.
                    SyncProgress progress = new SyncProgress(Resources.TextResources.sync_done, 0, 0, 0, 0);
                    progressReporter.Report(progress);
                    await Task.Delay(500);

                    progress = new SyncProgress(true);
                    progressReporter.Report(progress);
                }
            }
            finally
            {
                // Runs even when a step throws, so SyncQueueCount goes back down and the semaphore
                // is released.
                SyncQueueCount--;
                semaphoreSync.Release();
            }

            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            return success;
        }

        /// <summary>
        /// Records that the run succeeded. It copies the current app version, environment,
        /// subscription and locale into their Last* settings, clears IsSyncRequired and sets
        /// LastSyncDate, saves settings, then uploads device info.
        /// </summary>
        static async Task UpdateLastSyncData()
        {
            g.Settings.LastAppVersion = g.Settings.AppVersion;
            g.Settings.LastEnvironment = g.Settings.Environment;
            g.Settings.LastSubscriptionID = g.Settings.SubscriptionID;
            g.Settings.LastLocale = g.Settings.Locale;
            g.Settings.IsSyncRequired = false;
            // One second before the server time read at the start of the run. Example: a sync that
            // began at server time 12:00:00 stores 11:59:59, so changes the server made while this
            // sync was running fall after the stored date.
            g.Settings.LastSyncDate = SyncStartTime.AddSeconds(-1);
            // Settings are saved before the device-info upload, so an exception from that upload
            // does not undo the stored sync date.
            g.SaveSettings();
            Logger.Log(LogSeverity.Info, string.Format("Sync Success. Set Last Sync Date: {0}", g.Settings.LastSyncDate));

            await AccountManager.UploadDeviceInfo();
        }




        /// <summary>
        /// Downloads in a fixed order (contacts, locations, assets, asset alerts) and stops at the
        /// first failure. Contacts come before locations because ProcessLocations updates location
        /// names inside contacts already on the device.
        /// </summary>
        public static async Task<bool> DownloadTrans(SyncMeta meta, IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = (meta != null);
            Logger.Log(LogSeverity.Info, string.Format("Last Sync Date: {0}", g.Settings.LastSyncDate));
            if (success)
            {
                success = await DownloadContacts(meta, progressReporter);
            }
            if (success)
            {
                success = await DownloadLocations(meta, progressReporter);
            }
            if (success)
            {
                success = await DownloadAssets(meta, progressReporter);
            }
            if (success)
            {
                success = await DownloadAssetAlerts(meta, progressReporter);
            }

            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            Logger.LogTimeTaken(startTime);
            return success;
        }

        public static async Task<bool> DownloadAssetAlerts(SyncMeta meta, IProgress<SyncProgress> progressReporter, CancellationToken ct = default(CancellationToken))
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_asset_alert, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }

            DateTime lastSync = g.Settings.LastSyncDate;
            string sortBy = "modified_at";


            String filterAssetAlerts = String.Format("modified_at >= '{0}'", Util.DateTimeToIsoFormat(lastSync));
            List<AssetAlert> assetAlerts = new List<AssetAlert>();
            double totalApiCallTime = 0;
            int totalAlerts = 0;
            // The request takes no filter or page and fetches the full list, so a single pass is
            // made. The existing alerts are replaced wholesale.
            do
            {
                DateTime batchStartTime = DateTime.Now;

                DateTime apiCallStartTime = DateTime.Now;
                // No filter is passed, so the server's whole alert list comes back in one response
                // sorted by modified_at.
                assetAlerts = await ServiceClient.GetAssetAlerts(null, sortBy);
                var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
                totalApiCallTime += apiCallTime;

                // Cancellation is checked after the fetch but before the delete, so a cancelled
                // call leaves the stored alerts as they were.
                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }

                if (assetAlerts == null)
                {
                    success = false;
                }
                else
                {
                    totalAlerts = assetAlerts.Count;

                    // Old alerts are deleted only after a non-null list arrived, so a failed fetch
                    // keeps them. LoadAssetAlerts then refreshes the in-memory active alerts from
                    // the saved rows.
                    AssetManager.DeleteAssetAlerts(); // Delete Old ones
                    await AssetManager.SaveAssetAlerts(assetAlerts);
                    LoadAssetAlerts();
                }
            }
            while (false);
            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}. Updated {1} ASSET ALERT", success, totalAlerts));
            Logger.LogTimeTaken(startTime, "TIME_DOWNLOAD_ASSET_ALERTS");
            Logger.LogTimeTakenForApiCalls(totalApiCallTime);
            return success;
        }

        /// <summary>
        /// Rebuilds the in-memory lists from the local database and cache, then logs counts of
        /// stored and in-memory items. The method contains no await, so all of its work runs
        /// synchronously before the returned task completes.
        /// </summary>
        public static async Task LoadFromDB(IProgress<SyncProgress> progressReporter)
        {
            DateTime startTime = DateTime.Now;
            Logger.Log(LogSeverity.Info, "Start");
            // Custom fields load first, and LoadCustomFields also reloads layouts after setting
            // g.CustomFields.
            LoadCustomFields();
            LoadDataSources();
            LoadDecodeFormats();
            LoadAssetAlerts();
            LocationManager.UpdateHasLocations();

            Logger.Log(LogSeverity.Info, string.Format("DB Assets: {0}", AssetManager.GetCount()));
            Logger.Log(LogSeverity.Info, string.Format("DB Contacts: {0}", ContactManager.GetCount()));
            Logger.Log(LogSeverity.Info, string.Format("DB Locations: {0}", LocationManager.GetCount()));
            Logger.Log(LogSeverity.Info, string.Format("InMemory Statuses: {0}", g.Statuses.Count()));
            Logger.Log(LogSeverity.Info, string.Format("InMemory Carriers: {0}", g.Carriers.Count()));
            Logger.Log(LogSeverity.Info, string.Format("InMemory Custom Fields: {0}", g.CustomFields.Count()));
            Logger.Log(LogSeverity.Info, string.Format("InMemory AppSettings: {0}", g.AppSettings.Count()));
            Logger.Log(LogSeverity.Info, string.Format("InMemory UserSettings: {0}", g.UserSettings.Count()));
            Logger.LogTimeTaken(startTime, "TIME_LOAD_FROM_DB");
            Logger.Log(LogSeverity.Info, "Finish");
        }

        /// <summary>
        /// Reports the settings step, then fetches and applies app settings. It returns false when
        /// the server sent nothing.
        /// </summary>
        public static async Task<bool> LoadAppSettings(IProgress<SyncProgress> progressReporter)
        {
            bool success = false;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_settings, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }
            success = await GetAppSettingsFromServer();

            return success;
        }

        /// <summary>
        /// Like LoadAppSettings, but the user settings are only applied through SettingManager;
        /// GetUserSettingsFromServer makes no save call.
        /// </summary>
        public static async Task<bool> LoadUserSettings(IProgress<SyncProgress> progressReporter)
        {
            bool success = false;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_settings, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }
            success = await GetUserSettingsFromServer();

            return success;
        }
        /// <summary>
        /// Reports the locker step, then replaces locally stored locker banks and g.LockerBanks
        /// with the server list.
        /// </summary>
        public static async Task<bool> LoadLockerBanks(IProgress<SyncProgress> progressReporter)
        {
            bool success = false;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_locker, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }
            success = await GetLockerBanksFromServer();
            return success;
        }

        /// <summary>
        /// With loadLockerOnly set, it also reports done, waits 500 ms and sends the completion
        /// report. Sync and SyncTrans both pass true, so listeners get that completion report
        /// before the rest of the run has finished.
        /// </summary>
        public static async Task<bool> LoadEnabledLockerBanks(IProgress<SyncProgress> progressReporter, bool loadLockerOnly = false)
        {
            bool success = false;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_locker, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }
            success = await GetEnabledLockerBanksFromServer();
            if (loadLockerOnly && progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_done, 0, 0, 0, 0);
                progressReporter.Report(progress);
                await Task.Delay(500);
                progress = new SyncProgress(true);
                progressReporter.Report(progress);
            }

            return success;
        }

        /// <summary>
        /// Downloads custom fields and carriers, then reloads both into memory. The reload runs
        /// even if the download failed, using whatever cache rows remain.
        /// </summary>
        public static async Task<bool> LoadCustomData(IProgress<SyncProgress> progressReporter)
        {
            bool success = false;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_custom_data, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }
            success = await DownloadCustomEntities(progressReporter);
            LoadCustomFields();
            LoadDataSources();

            return success;
        }

        /// <summary>
        /// Applies each server setting, marks app settings as not dirty, then saves them with
        /// false. It returns false, changing nothing, when the server returns null.
        /// </summary>
        static async Task<bool> GetAppSettingsFromServer()
        {
            AppSettings appSettings = await ServiceClient.GetAppSettings();
            if (appSettings == null) return false;
            // A null Items collection would throw here. An AppSettings object with no items
            // applies nothing and still returns true.
            foreach (var setting in appSettings.Items)
            {
                SettingManager.SetAppSetting(setting);
            }
            SettingManager.SetAppSettingsIsDirty(false);
            await SettingManager.SaveAppSettings(false);

            return true;
        }
        static async Task<bool> GetUserSettingsFromServer()
        {
            UserSettings userSettings = await ServiceClient.GetUserSettings();
            if (userSettings == null) return false;
            foreach (var setting in userSettings.Items)
            {
                SettingManager.SetUserSetting(setting);
            }

            return true;
        }

        /// <summary>
        /// A null server result returns false before anything is deleted. Otherwise the local
        /// locker table is cleared and refilled, and g.LockerBanks is replaced by the same list.
        /// </summary>
        static async Task<bool> GetLockerBanksFromServer()
        {
            DateTime batchStartTime = DateTime.Now;

            DateTime apiCallStartTime = DateTime.Now;
            var lockerBanks = await ServiceClient.GetLockerBanks(true);
            var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
            Logger.LogTimeTakenForApiCalls(apiCallTime);

            if (lockerBanks == null) return false;
            DateTime startTime = DateTime.Now;
            DataManager.DeleteLockerBanks();
            DataManager.SaveLockerBanks(lockerBanks);
            Logger.LogTimeTaken(startTime, string.Format("TIME_SAVE_LOCKERS_IN_LOCAL_DB {0}", lockerBanks.Count));

            Logger.LogTimeTaken(batchStartTime, string.Format("BATCH_TIME_DOWNLOAD_LOCKERS {0}", lockerBanks.Count));

            g.LockerBanks = lockerBanks;
            return true;
        }

        /// <summary>
        /// Passes lockerNumber first and lockerBankID second, the reverse of this method's
        /// parameter order.
        /// </summary>
        public static async Task<RearLockerStatus> CheckLockerStatus(string lockerBankID, int? lockerNumber)
        {
            RearLockerStatus response = await ServiceClient.CheckLockerStatus(lockerNumber, lockerBankID);
            return response;
        }
        /// <summary>
        /// A null or empty server list returns false and leaves g.EnabledLockerBanks unchanged.
        /// Because of this, a subscription with no enabled banks makes Sync and SyncTrans report
        /// failure and skip UpdateLastSyncData.
        /// </summary>
        static async Task<bool> GetEnabledLockerBanksFromServer()
        {
            DateTime batchStartTime = DateTime.Now;

            DateTime apiCallStartTime = DateTime.Now;
            bool isSuccess = false;
            var lockerBanks = await ServiceClient.GetEnabledLockerBanks(true);
            var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
            Logger.LogTimeTakenForApiCalls(apiCallTime);

            if (lockerBanks == null) lockerBanks = new List<LockerBank>();

            if (lockerBanks.Count > 0)
            {
                g.EnabledLockerBanks = lockerBanks;
                isSuccess = true;
            }
            return isSuccess;

        }

        /// <summary>
        /// Always replaces g.AvailabledReserveLockers. A null server result becomes an empty list.
        /// </summary>
        public static async Task GetAvailableLockers(string filter)
        {
            DateTime batchStartTime = DateTime.Now;

            DateTime apiCallStartTime = DateTime.Now;

            var lockerBanks = await ServiceClient.GetAvailableLockers(filter);
            var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
            Logger.LogTimeTakenForApiCalls(apiCallTime);

            if (lockerBanks == null) lockerBanks = new List<ReserveLocker>();

            g.AvailabledReserveLockers = lockerBanks;

        }

        /// <summary>
        /// Returns the service client's reservation result unchanged and logs only the API call
        /// time.
        /// </summary>
        public static async Task<LockerReservation> ReservedLocker(string filter = null)
        {
            DateTime batchStartTime = DateTime.Now;

            DateTime apiCallStartTime = DateTime.Now;

            LockerReservation locker = await ServiceClient.ReserveLockerMethod(filter);
            var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
            Logger.LogTimeTakenForApiCalls(apiCallTime);

            return locker;
        }

        /// <summary>
        /// Succeeds only on HTTP 200 when the session cookie can be read from the response's auth
        /// header. Parsing errors are logged with the response body and give false.
        /// </summary>
        public static async Task<bool> RefreshReservedLocker()
        {
            DateTime batchStartTime = DateTime.Now;

            DateTime apiCallStartTime = DateTime.Now;

            ServiceResponse response = await ServiceClient.RefreshReserveLocker();
            bool isSuccess = false;
            // Reads response.Data before the status check, so this assumes RefreshReserveLocker
            // never returns null.
            string content = response.Data;

            if (response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    g.LockerSessionCookie = ServiceHelper.GetCookieObject(response, ServiceHelper.SESSION_AUTH_TOKEN_HEADER);
                    isSuccess = true;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "Error parsing json data: " + content, ex);
                }
            }

            var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
            Logger.LogTimeTakenForApiCalls(apiCallTime);

            return isSuccess;
        }

        /// <summary>
        /// Only HTTP 204 counts as freed. In that case the stored locker session cookie is cleared;
        /// any other status, including 200, keeps it and returns false.
        /// </summary>
        public static async Task<bool> FreeReservedLocker()
        {
            DateTime batchStartTime = DateTime.Now;

            DateTime apiCallStartTime = DateTime.Now;

            ServiceResponse response = await ServiceClient.FreeReserveLocker();
            bool isSuccess = false;
          

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                g.LockerSessionCookie = null;
                isSuccess = true;
            }

            var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
            Logger.LogTimeTakenForApiCalls(apiCallTime);

            return isSuccess;
        }

        /// <summary>
        /// Pages through changed assets using the count and filter in meta. Each page goes to
        /// ProcessDownloadedAssets, and the loop stops on an empty metadata count, a failed page,
        /// or a page shorter than DATA_BATCH_SIZE_ASSET.
        /// </summary>
        public static async Task<bool> DownloadAssets(SyncMeta meta, IProgress<SyncProgress> progressReporter, CancellationToken ct = default(CancellationToken))
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_transaction, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }
            string sortBy = "modified_at";
            // The row count comes from metadata, so it drives the progress totals and page
            // estimate, but the loop ends by page length, not by this count.
            int totalRows = meta.Updates.AssetsCount;
            List<Asset> assets = new List<Asset>();
            int page = 0;
            int processedCount = 0;
            double totalApiCallTime = 0;
            // Example: 450 rows with batch size 200 gives ceil(2.25) = 3 pages. The value is used
            // only in log messages.
            int totalPages = (int)Math.Ceiling((decimal)totalRows / (decimal)DATA_BATCH_SIZE_ASSET);

            do
            {
                // With no changed rows the loop ends after a 200 ms delay and success stays true.
                if (totalRows == 0)
                {
                    await Task.Delay(200);
                    break;
                }
                
                DateTime batchStartTime = DateTime.Now;

                DateTime apiCallStartTime = DateTime.Now;
                // Assets use meta.Updates.FilterAsset, while contacts and locations use
                // meta.Updates.Filter.
                assets = await ServiceClient.GetAssets(meta.Updates.FilterAsset, sortBy, page, DATA_BATCH_SIZE_ASSET);
                var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
                totalApiCallTime += apiCallTime;

                // An estimate from the page number, not the rows received. Example with 450 rows:
                // page 0 gives 200, page 1 gives 400, and page 2 gives 600, clamped to 450.
                processedCount = (page + 1) * DATA_BATCH_SIZE_ASSET;
                if (processedCount > totalRows) processedCount = totalRows;

                if (progressReporter != null)
                {
                    SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_transaction, processedCount, totalRows, 0, 0);
                    progressReporter.Report(progress);
                }

                // Checked after the progress report but before saving, so a cancelled page is
                // never written.
                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }

                if (assets == null)
                {
                    success = false;
                }
                else
                {
                    // Images on the downloaded assets are processed before the assets themselves
                    // are compared and saved.
                    AssetManager.ProcessAssetImages(assets);
                    await ProcessDownloadedAssets(assets);
                    page++;
                }
                Logger.LogTimeTaken(batchStartTime, string.Format("TIME_DOWNLOAD_ASSETS_PAGE For page {0} of {1}", page, totalPages));
                Logger.LogTimeTakenForApiCalls(apiCallTime);
            }
            while (success && assets.Count == DATA_BATCH_SIZE_ASSET);

            if (success && processedCount > 0)
            {
                // Tracked only when at least one page was requested and nothing failed.
                Logger.Track("DownloadAssets", new NameValue("count", processedCount), startTime: startTime, timeApiCalls: totalApiCallTime);
            }
            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}. Updated {1} assets", success, processedCount));
            Logger.LogTimeTaken(startTime, "TIME_DOWNLOAD_ASSETS");
            Logger.LogTimeTakenForApiCalls(totalApiCallTime);
            return success;
        }

        /// <summary>
        /// Chooses which downloaded assets replace local copies. A server asset is kept unless a
        /// local copy exists that is at least as new, and the chosen assets are saved in one call.
        /// </summary>
        static async Task ProcessDownloadedAssets(List<Asset> assets)
        {
            double totalTimeGetAsset = 0;
            double totalTimeGetAsset2 = 0;
            double totalTimeReplaceAssetID = 0;
            double totalTimeReplaceTempAssetID = 0;
            double totalTimeSaveAsset = 0;
            DateTime startTime = DateTime.Now;
            
            List<Asset> assetsToSave = new List<Asset>();
            foreach (Asset serverAsset in assets)
            {
                bool saveAsset = true;

                DateTime startTimeGetAsset = DateTime.Now;

                Asset localAsset = AssetManager.GetAsset(serverAsset.AssetID);
                totalTimeGetAsset = totalTimeGetAsset + (DateTime.Now - startTimeGetAsset).TotalMilliseconds;
                if (localAsset != null)
                {
                    // Assumes the local asset has a ModifiedAt value; Nullable.Value throws when
                    // it is null.
                    var local = localAsset.ModifiedAt.Value;
                    // Drops milliseconds from the local time before comparing. Example: local
                    // 10:00:05.700 becomes 10:00:05, so a server copy stamped 10:00:05 is skipped
                    // and one stamped 10:00:06 is saved.
                    DateTime localTrim = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, local.Second, local.Kind);

                    // Keeps the local ScanID when the server copy has none. The server object is
                    // changed here even when it ends up not being saved.
                    serverAsset.ScanID = string.IsNullOrEmpty(serverAsset.ScanID) && !string.IsNullOrEmpty(localAsset.ScanID) ?
                                        localAsset.ScanID : serverAsset.ScanID;

                    // If serverAsset.ModifiedAt is null, this comparison is false and the server
                    // copy is saved.
                    if (serverAsset.ModifiedAt <= localTrim)
                    {
                        saveAsset = false;
                    }
                    else if (localAsset.IsSyncPending)
                    {
                        serverAsset.IsSyncPending = true;
                    }
                }
                if (saveAsset)
                {
                    assetsToSave.Add(serverAsset);
                }
            }
            DateTime startTimeSaveAsset = DateTime.Now;
            await AssetManager.SaveAssets(assetsToSave);
            totalTimeSaveAsset = totalTimeSaveAsset + (DateTime.Now - startTimeSaveAsset).TotalMilliseconds;

            Logger.LogTimeTaken(totalTimeGetAsset, "GetAsset");
            Logger.LogTimeTaken(totalTimeGetAsset2, "GetAssetByTrackingNumber");
            Logger.LogTimeTaken(totalTimeReplaceAssetID, "ReplaceAssetID");
            Logger.LogTimeTaken(totalTimeReplaceTempAssetID, "ReplaceTempAssetIDs");
            Logger.LogTimeTaken(totalTimeSaveAsset, "SaveAsset");
            Logger.LogTimeTaken(startTime, "TIME_PROCESS_DOWNLOADED_ASSETS");
        }

        /// <summary>
        /// Runs the deletion of old assets, images, unused contacts, unused locations and recent
        /// users at most once per day. Example: last archive at 08:00 UTC runs again only after
        /// 08:00 UTC the next day. The date is saved only after all five deletions return.
        /// </summary>
        static void ArchiveData()
        {
            if (g.Settings.LastDataArchiveDate.AddDays(1) < DateTime.UtcNow)
            {
                AssetManager.DeleteOldAssets();
                AssetManager.DeleteOldImages();
                ContactManager.DeleteOldUnusedContacts();
                LocationManager.DeleteOldUnusedLocations();
                AccountManager.DeleteOldRecentUsers();

                g.Settings.LastDataArchiveDate = DateTime.UtcNow;
                g.SaveSettings();
            }
        }

        /// <summary>
        /// Pages through changed contacts exactly as DownloadAssets does, saving each page
        /// directly, and refreshes the stored contact count when at least one page was requested
        /// and nothing failed.
        /// </summary>
        public static async Task<bool> DownloadContacts(SyncMeta meta, IProgress<SyncProgress> progressReporter, CancellationToken ct = default(CancellationToken))
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_contact, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }

            DateTime lastSync = g.Settings.LastSyncDate;
            string sortBy = "modified_at";
            int totalRows = meta.Updates.ContactsCount;
            List<Contact> contacts = new List<Contact>();
            int page = 0;
            int processedCount = 0;
            double totalApiCallTime = 0;
            int totalPages = (int)Math.Ceiling((decimal)totalRows / (decimal)DATA_BATCH_SIZE_CONTACT);

            do
            {
                if (totalRows == 0)
                {
                    await Task.Delay(200);
                    break;
                }

                DateTime batchStartTime = DateTime.Now;

                DateTime apiCallStartTime = DateTime.Now;
                contacts = await ServiceClient.GetContacts(meta.Updates.Filter, sortBy, page, DATA_BATCH_SIZE_CONTACT);
                var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
                totalApiCallTime += apiCallTime;

                // Example with 900 rows and batch 400: the progress steps are 400, 800, then 1200
                // clamped to 900.
                processedCount = (page + 1) * DATA_BATCH_SIZE_CONTACT;
                if (processedCount > totalRows) processedCount = totalRows;

                if (progressReporter != null)
                {
                    SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_contact, processedCount, totalRows, 0, 0);
                    progressReporter.Report(progress);
                }

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }

                if (contacts == null)
                {
                    success = false;
                }
                else
                {
                    DateTime startTime3 = DateTime.Now;
                    await ContactManager.SaveContacts(contacts);
                    page++;
                }
                Logger.LogTimeTaken(batchStartTime, string.Format("TIME_DOWNLOAD_CONTACTS_PAGE For page {0} of {1}", page, totalPages));
            }
            while (success && contacts.Count == DATA_BATCH_SIZE_CONTACT);
            if (success && processedCount > 0)
            {
                Logger.Track("DownloadContacts", new NameValue("count", processedCount), startTime: startTime, timeApiCalls: totalApiCallTime);
                // The setting is read back from the local database, not from processedCount, so it
                // counts all stored contacts.
                g.Settings.ContactsCount = ContactManager.GetCount();
            }
            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}. Updated {1} contacts", success, processedCount));
            Logger.LogTimeTaken(startTime, "TIME_DOWNLOAD_CONTACTS");
            Logger.LogTimeTakenForApiCalls(totalApiCallTime);
            return success;
        }

        /// <summary>
        /// Pages through changed locations like DownloadContacts. Before each page is saved,
        /// ProcessLocations updates location names held in contacts and rebuilds the location
        /// hierarchy.
        /// </summary>
        public static async Task<bool> DownloadLocations(SyncMeta meta, IProgress<SyncProgress> progressReporter, CancellationToken ct = default(CancellationToken))
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_location, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }

            DateTime lastSync = g.Settings.LastSyncDate;
            string sortBy = "modified_at";
            int totalRows = meta.Updates.LocationsCount;
            List<Location> locations = new List<Location>();
            int page = 0;
            int processedCount = 0;
            double totalApiCallTime = 0;
            int contactsUpdated = 0;
            int totalPages = (int)Math.Ceiling((decimal)totalRows / (decimal)DATA_BATCH_SIZE_LOCATION);

            do
            {
                if (totalRows == 0)
                {
                    await Task.Delay(200);
                    break;
                }

                DateTime batchStartTime = DateTime.Now;

                DateTime apiCallStartTime = DateTime.Now;
                locations = await ServiceClient.GetLocations(meta.Updates.Filter, sortBy, page, DATA_BATCH_SIZE_LOCATION);
                var apiCallTime = (DateTime.Now - apiCallStartTime).TotalMilliseconds;
                totalApiCallTime += apiCallTime;

                processedCount = (page + 1) * DATA_BATCH_SIZE_LOCATION;
                if (processedCount > totalRows) processedCount = totalRows;

                if (progressReporter != null)
                {
                    SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_location, processedCount, totalRows, 0, 0);
                    progressReporter.Report(progress);
                }

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }

                if (locations == null)
                {
                    success = false;
                }
                else
                {
                    // Runs before SaveLocations so that GetLocation inside ProcessLocations still
                    // sees the old local rows.
                    contactsUpdated += ProcessLocations(locations);
                    await LocationManager.SaveLocations(locations);
                    page++;
                }
                Logger.LogTimeTaken(batchStartTime, string.Format("TIME_DOWNLOAD_LOCATIONS_PAGE For page {0} of {1}", page, totalPages));
            }
            while (success && locations.Count == DATA_BATCH_SIZE_LOCATION);
            // processedCount is set before the null check, so this also runs when the first page
            // failed, since a page was still requested.
            if (processedCount > 0) LocationManager.UpdateHasLocations();
            if (success && processedCount > 0)
            {
                Logger.Track("DownloadLocations", new NameValue("count", processedCount), startTime: startTime, timeApiCalls: totalApiCallTime);
                g.Settings.LocationsCount = LocationManager.GetCount();
            }
            Logger.Log(LogSeverity.Info, string.Format("Updated locations in {0} contacts", contactsUpdated));
            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}. Updated {1} locations", success, processedCount));
            Logger.LogTimeTaken(startTime, "TIME_DOWNLOAD_LOCATIONS");
            Logger.LogTimeTakenForApiCalls(totalApiCallTime);
            return success;
        }

        /// <summary>
        /// Returns the number of contacts whose stored location names were replaced. Only locations
        /// already on the device are looked at for this, while the hierarchy step takes the whole
        /// batch.
        /// </summary>
        static int ProcessLocations(List<Location> locations)
        {
            DateTime startTime = DateTime.Now;
            int contactsUpdated = 0;
            foreach (Location serverLocation in locations)
            {
                Location localLocation = LocationManager.GetLocation(serverLocation.LocationID);
                if (localLocation != null)
                {
                    contactsUpdated += ContactManager.ReplaceLocationFullNames(serverLocation);
                }
            }
            LocationManager.ProcessLocationHierarchy(locations);
            Logger.LogTimeTaken(startTime, string.Format("Updated location data in {0} contacts", contactsUpdated));
            return contactsUpdated;
        }

        /// <summary>
        /// Adds c to columns unless it is null, empty or already present.
        /// </summary>
        static void AddIfNotContains(List<string> columns, string c)
        {
            if (!string.IsNullOrEmpty(c))
            {
                if (!columns.Contains(c)) columns.Add(c);
            }
        }

        /// <summary>
        /// Downloads scan help images for the current user's market country. On success all stored
        /// help-scan images are deleted and the new list saved; a null result keeps the stored ones
        /// and returns false.
        /// </summary>
        public static async Task<bool> DownloadHelpImages(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;

            List<ImageItem> images = await ServiceClient.DownLoadScanHelpImages(g.CurrentUser.MarketCountry, progressReporter);

            if (images == null)
            {
                success = false;
            }
            else
            {
                string whereClause = "Type=?";
                object[] args = new object[] { (int)ImageItemType.HelpScanImage };
                DataManager.DeleteItems<ImageItem>(whereClause, args);
                await DataManager.SaveItems<ImageItem>(images);
            }


            Logger.Track("DownloadHelpImages", NameValue.Response(success), startTime: startTime);
            Logger.LogTimeTaken(startTime, "TIME_DOWNLOAD_HELP_IMAGES");
            Logger.Log(LogSeverity.Info, "Finish");
            return success;
        }

        /// <summary>
        /// Builds the carrier lookup definition, with columns "id,name,type,is_deleted". The same
        /// definition drives both the download in DownloadEntity and the parsing in LoadDataSource,
        /// so column positions decide which DropdownData field each value lands in.
        /// </summary>
        static DataSourceDef GetCarrierDataSourceDef()
        {
            String columns = string.Format("{0},{1},{2},{3}",
                                            CARRIER_ID_COLUMN,
                                            CARRIER_NAME_COLUMN,
                                            CARRIER_TYPE_COLUMN,
                                            IS_DELETED_COLUMN
                                            );
            // The filter takes rows with is_deleted 0 or 1, so deleted carriers are downloaded too
            // and dropped later in GetFilteredCarriers.
            var def = new DataSourceDef()
            {
                ApiName = CARRIER_API,
                Columns = columns,
                Filter = String.Format("is_deleted in (0,1)"),
                SortBy = CARRIER_NAME_COLUMN
            };
            return def;
        }

        /// <summary>
        /// Columns "id,caption,,,status_rule_id" leave positions 2 and 3 empty, so LoadDataSource
        /// skips them and puts status_rule_id into DisplayText4.
        /// </summary>
        static DataSourceDef GetStatusDataSourceDef()
        {
            var def = new DataSourceDef()
            {
                ApiName = STATUS_API,
                Columns = "id,caption,,,status_rule_id",
                SortBy = CARRIER_ID_COLUMN
            };
            return def;
        }

        /// <summary>
        /// Downloads carriers, statuses, decode formats and decode fields in that order into
        /// DataCache, stopping at the first failure.
        /// </summary>
        public static async Task<bool> DownloadSystemEntities(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;
            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_system_data, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }

            var dataSourceDefs = new List<DataSourceDef>();
            dataSourceDefs.Add(GetCarrierDataSourceDef());
            dataSourceDefs.Add(GetStatusDataSourceDef());
            dataSourceDefs.Add(new DataSourceDef() { ApiName = DECODE_FORMAT_API });
            dataSourceDefs.Add(new DataSourceDef() { ApiName = DECODE_FIELD_API });

            int processedCount = 0;
            foreach (DataSourceDef dsd in dataSourceDefs)
            {
                success = await DownloadEntity(dsd, progressReporter);
                if (!success)
                {
                    break;
                }
                if (progressReporter != null)
                {
                    // Reports the count before it is incremented, so the first report shows 0,
                    // against a fixed total of 10.
                    SyncProgress progress = new SyncProgress(Resources.TextResources.sync_entity_system_data, processedCount, 10, 0, 0);
                    progressReporter.Report(progress);
                }
                processedCount++;
            }
            
            Logger.Track("DownloadSysEntities", NameValue.Response(success), startTime: startTime);
            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            Logger.LogTimeTaken(startTime, "TIME_DOWNLOAD_SYSTEM_ENTITIES");
            return success;
        }

        /// <summary>
        /// Downloads custom fields sorted by order_id, then carriers, stopping at the first
        /// failure.
        /// </summary>
        public static async Task<bool> DownloadCustomEntities(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;

            if (progressReporter != null)
            {
                SyncProgress progress = new SyncProgress(Resources.TextResources.sync_custom_data, 0, 0, 0, 0);
                progressReporter.Report(progress);
            }

            var dataSourceDefs = new List<DataSourceDef>();
            dataSourceDefs.Add(new DataSourceDef() { ApiName = CUSTOM_FIELD_API, SortBy = "order_id" });
            dataSourceDefs.Add(GetCarrierDataSourceDef());

            int processedCount = 0;
            foreach (DataSourceDef dsd in dataSourceDefs)
            {
                success = await DownloadEntity(dsd, progressReporter);
                if (!success)
                {
                    break;
                }
                processedCount++;
            }

            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            Logger.LogTimeTaken(startTime, "TIME_DOWNLOAD_CUSTOM_ENTITIES");
            return success;
        }

        /// <summary>
        /// Fetches one table and stores its JSON as a new DataCache row. The row is saved as
        /// invalid first and then MarkNewDataCacheAsValid swaps it in.
        /// </summary>
        private static async Task<bool> DownloadEntity(DataSourceDef dsd, IProgress<SyncProgress> progressReporter, CancellationToken ct = default(CancellationToken))
        {
            bool success = true;

            // A token already cancelled throws before any request is made.
            ct.ThrowIfCancellationRequested();
            string entity = dsd.ApiName;
            // Only the filter and sort are sent. Columns are not part of the request and are only
            // stored on the cache row for parsing later.
            ServiceResponse response = await ServiceClient.GetEntity(entity, dsd.Filter, dsd.SortBy);
            if (ct.IsCancellationRequested)
            {
                // On cancellation after the request, leftover invalid rows for this table are
                // removed before throwing.
                DeleteInvalidDataCache(dsd.ApiName);
                ct.ThrowIfCancellationRequested();
            }

            success = response.IsSuccess;
            if (success)
            {
                DataCache cache = new DataCache()
                {
                    TableName = dsd.ApiName,
                    Columns = dsd.Columns,
                    Filter = dsd.Filter,
                    JsonData = response.Data,
                    LastSync = SyncStartTime,
                    IsValid = false
                };
                DataManager.SaveItem(cache);
            }
            // This runs only when the download succeeded. Old valid rows for the table are deleted
            // and every remaining row for it, including any stale invalid row, is flipped to
            // valid.
            if (success) MarkNewDataCacheAsValid(dsd.ApiName);

            return success;

        }

        /// <summary>
        /// Deletes the table's currently valid rows, then marks every remaining row for that table
        /// valid. Example: valid row A and new invalid row B become just B, valid. The delete must
        /// come first, or A would be removed only after B was already marked valid and so deleted
        /// with it.
        /// </summary>
        static void MarkNewDataCacheAsValid(string tableName)
        {
            var whereClause = "TableName=? and IsValid=1";
            object[] args = new object[] { tableName };
            DataManager.DeleteItems<DataCache>(whereClause, args);
            var filter = "TableName=?";
            var sets = "IsValid=1";
            args = new object[] { tableName };
            DataManager.UpdateItems<DataCache>(sets, filter, args);
        }

        /// <summary>
        /// Removes invalid cache rows for one table only.
        /// </summary>
        static void DeleteInvalidDataCache(string tableName)
        {
            var whereClause = "TableName=? and IsValid=0";
            object[] args = new object[] { tableName };
            DataManager.DeleteItems<DataCache>(whereClause, args);
        }

        /// <summary>
        /// Removes invalid cache rows for every table; the null args go with a where clause that
        /// has no parameters.
        /// </summary>
        static void DeleteInvalidDataCache()
        {
            var whereClause = "IsValid=0";
            DataManager.DeleteItems<DataCache>(whereClause, null);
        }




        /// <summary>
        /// Deletes stored logs through DataManager.DeleteLogs.
        /// </summary>
        public static void AddLogsToUploadRequest()
        {
            DataManager.DeleteLogs();
        }

        /// <summary>
        /// Uploads pending contacts then assets, and repeats when new pending items appeared during
        /// the pass. Contacts go first so that temp contact IDs already map to server IDs when
        /// assets are sent.
        /// </summary>
        public static async Task<bool> UploadTrans(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            bool success = true;
            var totalCount = 0;
            int loopCount = 0;
            do
            {
                // The start of each pass in UTC; items counted against it after the pass trigger
                // another pass.
                var lastStart = DateTime.UtcNow;

                if (success) success = await UploadContacts(progressReporter);
                if (success) success = await UploadAssets(progressReporter);

                if (success)
                {
                    int contactsCount = ContactManager.GetSyncPendingContactsCount(lastStart);
                    int assetsCount = AssetManager.GetSyncPendingAssetsCount(lastStart);
                    totalCount = contactsCount + assetsCount;

                    if (totalCount > 0)
                    {
                        loopCount++;
                        Logger.Log(LogSeverity.Info, 
                                string.Format("Success. {0} new items to upload. Looping again. #{1}", totalCount, loopCount));
                    }
                }
            } while (success && totalCount > 0 && loopCount < 5);
            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));

            return success;
        }

        /// <summary>
        /// Resends signatures that are stored without a server URL and are not marked pending. For
        /// each one the asset's ModifiedAt is moved one second later and the image is attached as
        /// both signature and proof image before saving.
        /// </summary>
        static async Task<bool> UploadSignaturesHotfix(IProgress<SyncProgress> progressReporter)
        {
            bool success = true;
            // Selects signature images with IsSyncPending = 0 and a null ImageURL, sorted by
            // AssetID.
            string filter = string.Format("Type={0} and IsSyncPending=0 and ImageURL is null", (int)ImageItemType.Signature);
            string sort = "AssetID";
            List<ImageItem> signatures = LocalDatabase.GetItemsByFilterSort<ImageItem>(filter, null, sort);
            string logPrefix = "HOTFIX-SIG";
            if (signatures.Any())
            {
                int totalCount = signatures.Count();
                Logger.Log(LogSeverity.Error,
                            string.Format("{0}-FOUND {1} signatures on device", logPrefix, totalCount));
                int networkFailureCount = 0;
                int i = 0;
                foreach (ImageItem imageItem in signatures)
                {
                    if (progressReporter != null)
                    {
                        string tagNameLocalized = Resources.TextResources.sync_entity_image;
                        SyncProgress progress = new SyncProgress(tagNameLocalized, i, totalCount, 0, 0);
                        progressReporter.Report(progress);
                    }
                    Asset asset = AssetManager.GetAsset(imageItem.AssetID);
                    if (asset != null)
                    {
                        // Assumes the asset has a ModifiedAt value; Nullable.Value throws when it
                        // is null.
                        asset.ModifiedAt = asset.ModifiedAt.Value.AddSeconds(1);
                        asset.ActualSignature = AssetManager.CreateImageUploadItem(imageItem.ID);
                        asset.ActualProofImage = AssetManager.CreateImageUploadItem(imageItem.ID);

                        Logger.Log(LogSeverity.Error,
                                string.Format("{0}-SAVING signature for {1} {2} {3}",
                                                logPrefix, asset.TrackingNumber, asset.ModifiedAt, asset.Serialize()));
                        ServiceResponse response = await ServiceClient.SaveAsset(asset);
                        if (response.IsSuccess)
                        {
                            Asset serverAsset = Asset.Deserialize(response.Data);
                            try
                            {
                                // Stores the server image paths on the local image rows. i counts
                                // only signatures saved this way, so the final log reports
                                // successes out of the total found.
                                ProcessImagesReferences(serverAsset);
                                i++;
                                if (serverAsset.ImageRefs != null && serverAsset.ImageRefs.Any())
                                {
                                    Logger.Log(LogSeverity.Error, logPrefix + "-SAVED image path " + serverAsset.ImageRefs[0].ImagePath + " for " + asset.TrackingNumber);
                                }
                            }
                            catch (SQLite.SQLiteException ex)
                            {
                                success = false;
                                Logger.Log(LogSeverity.Error, logPrefix + "-ERROR updating signature in DB for " + serverAsset.TrackingNumber, ex);
                            }
                        }
                        else
                        {
                            success = false;
                            if (response.IsTimeout) networkFailureCount++;
                            {
                                Logger.Log(LogSeverity.Error, string.Format("{0}-ERROR {1} Saving signature for {2}", logPrefix, response.StatusCode, asset.TrackingNumber));
                            }
                            if (response.IsUnauthorized)
                            {
                                // An unauthorized response stops the loop, since later saves would
                                // use the same credentials.
                                break;
                            }
                        }
                    }
                }
                Logger.Log(LogSeverity.Error,
                            string.Format("{0}-UPLOADED {1} of {2} signatures. {3} network failures", logPrefix, i, totalCount, networkFailureCount));
            }
            return success;
        }

        /// <summary>
        /// Uploads each pending contact. An accepted contact replaces the local row and, if it had
        /// a negative temp ID, that ID is mapped to the server ID and swapped in assets.
        /// Bad-request and server errors skip the contact, any other failure makes the result
        /// false, and an unauthorized response stops the loop.
        /// </summary>
        static async Task<bool> UploadContacts(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;
            DateTime? lastStart = default(DateTime?);
            List<Contact> items = ContactManager.GetSyncPendingContacts(lastStart);
            int totalCount = items.Count;
            if (totalCount == 0) return success;

            int i = 0;
            int successCount = 0;

            foreach (Contact item in items)
            {
                if (progressReporter != null)
                {
                    string tagNameLocalized = Resources.TextResources.sync_entity_contact;
                    SyncProgress progress = new SyncProgress(tagNameLocalized, i, totalCount, 0, 0);
                    progressReporter.Report(progress);
                }

                ServiceResponse response = await ServiceClient.SaveContact(item);
                // A 409 Conflict is handled like success, using the server's copy from the
                // conflict body.
                if (response.IsSuccess || response.StatusCode == HttpStatusCode.Conflict)
                {
                    Contact updatedContact;
                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        ContactConflict conflict = ContactConflict.Deserialize(response.Data);
                        updatedContact = conflict.Data;
                    }
                    else
                    {
                        updatedContact = Contact.Deserialize(response.Data);
                    }

                    if (updatedContact != null)
                    {
                        int? oldID = item.ContactID;
                        // Negative IDs are device-made. The temp row is deleted, and the
                        // old-to-new mapping lets SaveAsset and UploadAssets resolve contact IDs
                        // that are 0 or below. A null ID compares false and skips this.
                        if (oldID < 0)
                        {
                            ContactManager.DeleteContact(oldID);
                            TempIdManager.AddMap(oldID, updatedContact.ContactID);
                        }

                        // If the server's copy is deleted, it is undeleted, saved to the server
                        // again without checking the result, and kept pending locally.
                        if (updatedContact.IsDeleted)
                        {
                            updatedContact.IsDeleted = false;
                            await ServiceClient.SaveContact(updatedContact);
                            updatedContact.IsSyncPending = true;
                        }

                        ContactManager.SaveContact(updatedContact);
                        // Runs for every saved contact. For contacts that had no temp ID, old and
                        // new IDs are usually the same.
                        await AssetManager.ReplaceTempContactIDs(oldID, updatedContact.ContactID);
                    }

                    i++;
                    successCount++;
                }
                else if (response.IsBadRequest || response.IsInternalServerError)
                {
                    // Leaves the result as true so one bad contact does not fail the whole upload.
                    success = true; //Leave this item and continue
                    Logger.Log(LogSeverity.Error, "ERR_UPLOAD_CONTACT: " + response.StatusCodeString + ": [" + item.Name + "]: Skipping this contact.");

                    // Contacts still failing after SyncAssetDays are deleted from the device. This
                    // assumes ModifiedAt has a value.
                    if (Util.IsOlderThanDays(item.ModifiedAt.Value, g.Settings.SyncAssetDays))
                    {
                        ContactManager.DeleteContact(item.ContactID);
                        Logger.Log(LogSeverity.Error, "Deleted contact [" + item.Name + "] from device as it was not uploading for an API Error");
                    }
                }
                else
                {
                    success = false;
                    if (response.IsUnauthorized)
                    {
                        break;
                    }
                }
            }

            if (success)
            {
                Logger.Track("UploadContacts", new NameValue("count", successCount), startTime: startTime);
            }
            else
            {
                // Counts the contacts still pending after a failed run for tracking.
                int pendingCount = ContactManager.GetSyncPendingContactsCount(default(DateTime?));
                Logger.Track("UploadContacts.Error", new NameValue("remaining", pendingCount));
            }

            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            Logger.LogTimeTaken(startTime, "TIME_UPLOAD_CONTACTS");
            return success;
        }

        /// <summary>
        /// Sends one asset's queued edits to the server in order and returns the last response. It
        /// returns null after deleting the asset when it has no tracking number. Unlike
        /// UploadAssets, every failure sets IsNetworkError, and the asset is not marked synced
        /// here.
        /// </summary>
        public static async Task<ServiceResponse> SaveAsset(Asset asset)
        {
            ServiceResponse response = null;
            if (asset.TrackingNumber == null)
            {
                Logger.Log(LogSeverity.Error, "TrackingNumber is NULL. Skipping it.");
                AssetManager.DeleteAsset(asset.AssetID);
                AssetManager.DeleteTempAssets(asset.AssetID);
                return response;
            }
            int oldAssetID = asset.AssetID;
            int assetID = asset.AssetID;
            List<TempAsset> tempAssets = AssetManager.GetTempAssetsForSync(asset.AssetID);

            // With no queued edits, the asset itself is wrapped as the single edit to send.
            if (tempAssets.Count == 0)
            {
                TempAsset t = new TempAsset(asset);
                tempAssets.Add(t);
            }

            foreach (var tempAsset in tempAssets)
            {
                asset.Timestamp = tempAsset.Timestamp;
                asset.ModifiedAt = tempAsset.ModifiedAt;
                asset.ModifiedBy = tempAsset.ModifiedBy;
                asset.ModifiedByName = tempAsset.ModifiedByName;
                asset.DeliveredToID = tempAsset.DeliveredToID;
                asset.SignatureImageID = tempAsset.SignatureImageID;
                asset.ProofOfDeliveryImageID = tempAsset.ProofOfDeliveryImageID;
                asset.ScanID = tempAsset.ScanID;
                asset.EventComments = tempAsset.EventComments;
                // Status goes out as null when the edit left it unchanged. Example: old 3 and new
                // 3 send null; old 3 and new 4 send 4.
                asset.StatusID = (tempAsset.StatusID == tempAsset.OldStatusID) ? null : tempAsset.StatusID;
                asset.CustomProperties = tempAsset.CustomProperties;

                // A new asset with no status is sent with status 100, as the log line states.
                if (!asset.IsOnServer && !asset.StatusID.HasValue)
                {
                    Logger.Log(LogSeverity.Error, "A new Package " + asset.TrackingNumber + " has NULL StatusID. Defaulting to Received");
                    asset.StatusID = 100;
                }
                asset.AssetID = assetID;
                // Int32.MaxValue as the recipient is sent as no recipient.
                if (asset.RecipientID == Int32.MaxValue) asset.RecipientID = null;
                // IDs of 0 or below are resolved through TempIdManager to server IDs mapped
                // earlier, for example by UploadContacts. A null ID compares false and stays null.
                if (asset.RecipientID <= 0) asset.RecipientID = TempIdManager.LookupNewID(asset.RecipientID);
                if (asset.SenderID <= 0) asset.SenderID = TempIdManager.LookupNewID(asset.SenderID);
                if (asset.DeliveredToID <= 0) asset.DeliveredToID = TempIdManager.LookupNewID(asset.DeliveredToID);
                if (asset.SignatureImageID.HasValue) asset.ActualSignature = AssetManager.CreateImageUploadItem(asset.SignatureImageID.Value);
                else asset.ActualSignature = null;
                if (asset.ProofOfDeliveryImageID.HasValue) asset.ActualProofImage = AssetManager.CreateImageUploadItem(asset.ProofOfDeliveryImageID.Value);
                else asset.ActualProofImage = null;

                // Pending images for the current ID. Deleted ones are removed on the server, and
                // their local rows are dropped on success or on a 500 response; the others are
                // attached for upload.
                List<ImageItem> images = AssetManager.GetSyncPendingImages(assetID);
                asset.ActualImages.Clear();
                if (images != null)
                {
                    foreach (ImageItem image in images)
                    {
                        if (image.IsDeleted)
                        {
                            ServiceResponse deleteResponse = await ServiceClient.DeleteAssetImage(image.ImageURL);
                            if (deleteResponse.IsSuccess || deleteResponse.IsInternalServerError) DataManager.DeleteImageItem(image);
                        }
                        else
                        {
                            ImageUploadItem imageUploadItem = AssetManager.CreateImageUploadItem(image.ID);
                            if (imageUploadItem != null) asset.ActualImages.Add(imageUploadItem);
                        }
                    }
                }
                response = await ServiceClient.SaveAsset(asset);
                if (response.IsSuccess)
                {
                    // The local row is saved as sent, before the server's reply is read.
                    AssetManager.SaveAsset(asset);
                    Asset serverAsset = Asset.Deserialize(response.Data);
                    try
                    {
                        ProcessImagesReferences(serverAsset);
                    }
                    catch (SQLite.SQLiteException ex)
                    {
                        // A database error while storing image paths is flagged as a network error
                        // on the response, but the edit is still treated as sent.
                        response.IsNetworkError = true;
                        Logger.Log(LogSeverity.Error, "Error saving images for " + serverAsset.TrackingNumber, ex);
                    }

                    // A queued edit is removed only after the server accepted it.
                    DataManager.DeleteTempAsset(tempAsset.ID);

                    // The first accepted save of a new asset gives it a server ID, which replaces
                    // the temp ID everywhere and is used by the remaining edits. Example: temp -7
                    // becomes 1234 for the rest of the loop.
                    if (!asset.IsOnServer)
                    {
                        int newAssetID = serverAsset.AssetID;
                        AssetManager.ReplaceAssetID(oldAssetID, newAssetID);
                        TempIdManager.AddMap(oldAssetID, newAssetID);
                        AssetManager.ReplaceTempAssetIDs(oldAssetID, newAssetID);
                        asset.AssetID = newAssetID;
                        assetID = newAssetID;
                    }
                }
                else // Can't sync, leave it on the device
                {
                    // Bad-request, 500 and 403 responses stop the edit loop. The asset is deleted
                    // if its ModifiedAt is older than SyncAssetDays, otherwise its retry is pushed
                    // one hour later.
                    if (response.IsBadRequest || response.IsInternalServerError || response.IsForbidden)
                    {
                        response.IsNetworkError = true;
                        Logger.Log(LogSeverity.Error, "ERR_UPLOAD_ASSET: " + response.StatusCodeString + ". Tracking number: " + asset.TrackingNumber);

                        if (Util.IsOlderThanDays(asset.ModifiedAt.Value, g.Settings.SyncAssetDays))
                        {
                            AssetManager.DeleteAsset(assetID);
                            AssetManager.DeleteTempAssets(assetID);
                            Logger.Log(LogSeverity.Error, "DELETE_PROBLEMATIC_ASSET [" + asset.TrackingNumber + "] Deleted from device as it was not uploading for an API Error");
                            break;
                        }
                        else
                        {
                            asset.SyncRetryTime = DateTime.UtcNow.AddHours(1);
                            AssetManager.SaveAsset(asset);
                            Logger.Log(LogSeverity.Error, "ERR_UPLOAD_ASSET: Tracking number: " + asset.TrackingNumber 
                                                            + ". Next Sync Retry: " + Util.GetFormattedDateTime(asset.SyncRetryTime) );
                            break;
                        }

                    }
                    else
                    {
                        // Any other failure stops the loop and leaves the remaining edits queued.
                        response.IsNetworkError = true;
                        break;
                    }
                }

            }
            return response;
        }

        /// <summary>
        /// Uploads each pending asset's queued edits as in SaveAsset. Only an asset whose edits
        /// were all accepted is marked synced. Bad-request, 500 and 403 responses skip the asset
        /// without failing the result; other failures fail the result, and an unauthorized response
        /// stops all assets.
        /// </summary>
        static async Task<bool> UploadAssets(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;
            bool authtokenExpired = false;
            DateTime? lastStart = default(DateTime?);
            List<Asset> items = AssetManager.GetSyncPendingAssets(lastStart);
            int totalCount = items.Count;
            if (totalCount == 0) return success;

            int i = 0;
            int successCount = 0;
            Logger.Log(LogSeverity.Verbose, string.Format("to upload: {0}", totalCount));

            foreach (Asset asset in items)
            {
                // Assets whose retry time is still ahead are skipped. A null SyncRetryTime
                // compares false, so the asset is sent.
                if (asset.SyncRetryTime > DateTime.UtcNow) continue;

                // Assets without a tracking number are deleted with their queued edits and never
                // sent.
                if (asset.TrackingNumber == null)
                {
                    Logger.Log(LogSeverity.Error, "TrackingNumber is NULL. Skipping it.");
                    AssetManager.DeleteAsset(asset.AssetID);
                    AssetManager.DeleteTempAssets(asset.AssetID);
                    continue;
                }



                if (progressReporter != null)
                {
                    string tagNameLocalized = Resources.TextResources.sync_entity_transaction;
                    SyncProgress progress = new SyncProgress(tagNameLocalized, i, totalCount, 0, 0);
                    progressReporter.Report(progress);
                }

                int oldAssetID = asset.AssetID;
                int assetID = asset.AssetID;
                List<TempAsset> tempAssets = AssetManager.GetTempAssetsForSync(asset.AssetID);

                if (tempAssets.Count == 0)
                {
                    TempAsset t = new TempAsset(asset);
                    tempAssets.Add(t);
                }

                bool currentAssetSuccess = true;
                foreach (var tempAsset in tempAssets)
                {
                    asset.Timestamp = tempAsset.Timestamp;
                    asset.ModifiedAt = tempAsset.ModifiedAt;
                    asset.ModifiedBy = tempAsset.ModifiedBy;
                    asset.ModifiedByName = tempAsset.ModifiedByName;
                    asset.DeliveredToID = tempAsset.DeliveredToID;
                    asset.SignatureImageID = tempAsset.SignatureImageID;
                    asset.ProofOfDeliveryImageID = tempAsset.ProofOfDeliveryImageID;
                    asset.ScanID = tempAsset.ScanID;
                    asset.EventComments = tempAsset.EventComments;
                    asset.StatusID = (tempAsset.StatusID == tempAsset.OldStatusID) ? null : tempAsset.StatusID;
                    asset.CustomProperties = tempAsset.CustomProperties;

                    if (!asset.IsOnServer && !asset.StatusID.HasValue)
                    {
                        Logger.Log(LogSeverity.Error, "A new Package " + asset.TrackingNumber + " has NULL StatusID. Defaulting to Received");
                        asset.StatusID = 100;
                    }
                    asset.AssetID = assetID;
                    if (asset.RecipientID == Int32.MaxValue) asset.RecipientID = null;
                    if (asset.RecipientID <= 0) asset.RecipientID = TempIdManager.LookupNewID(asset.RecipientID);
                    if (asset.SenderID <= 0) asset.SenderID = TempIdManager.LookupNewID(asset.SenderID);
                    if (asset.DeliveredToID <= 0) asset.DeliveredToID = TempIdManager.LookupNewID(asset.DeliveredToID);
                    if (asset.SignatureImageID.HasValue) asset.ActualSignature = AssetManager.CreateImageUploadItem(asset.SignatureImageID.Value);
                    else asset.ActualSignature = null;
                    if (asset.ProofOfDeliveryImageID.HasValue) asset.ActualProofImage = AssetManager.CreateImageUploadItem(asset.ProofOfDeliveryImageID.Value);
                    else asset.ActualProofImage = null;

                    List<ImageItem> images = AssetManager.GetSyncPendingImages(assetID);
                    asset.ActualImages.Clear();
                    if (images != null)
                    {
                        foreach (ImageItem image in images)
                        {
                            if (image.IsDeleted)
                            {
                                ServiceResponse deleteResponse = await ServiceClient.DeleteAssetImage(image.ImageURL);
                                if (deleteResponse.IsSuccess || deleteResponse.IsInternalServerError) DataManager.DeleteImageItem(image);
                            }
                            else
                            {
                                ImageUploadItem imageUploadItem = AssetManager.CreateImageUploadItem(image.ID);
                                if (imageUploadItem != null) asset.ActualImages.Add(imageUploadItem);
                            }
                        }
                    }
                    ServiceResponse response = await ServiceClient.SaveAsset(asset);
                    if (response.IsSuccess)
                    {
                        successCount++;
                        Asset serverAsset = Asset.Deserialize(response.Data);
                        try
                        {
                            ProcessImagesReferences(serverAsset);
                        }
                        catch (SQLite.SQLiteException ex)
                        {
                            // A database error while storing image paths fails the overall result
                            // and keeps the asset pending, but the queued edit is still deleted
                            // because the server accepted it.
                            success = false;
                            currentAssetSuccess = false;
                            Logger.Log(LogSeverity.Error, "Error saving images for " + serverAsset.TrackingNumber, ex);
                        }

                        DataManager.DeleteTempAsset(tempAsset.ID);

                        if (!asset.IsOnServer)
                        {
                            int newAssetID = serverAsset.AssetID;
                            AssetManager.ReplaceAssetID(oldAssetID, newAssetID);
                            TempIdManager.AddMap(oldAssetID, newAssetID);
                            AssetManager.ReplaceTempAssetIDs(oldAssetID, newAssetID);
                            asset.AssetID = newAssetID;
                            assetID = newAssetID;
                        }
                    }
                    else // Can't sync, leave it on the device
                    {
                        // These statuses do not change success, so UploadTrans still goes on to
                        // the download steps.
                        if (response.IsBadRequest || response.IsInternalServerError || response.IsForbidden)
                        {
                            currentAssetSuccess = false;
                            Logger.Log(LogSeverity.Error, "ERR_UPLOAD_ASSET: " + response.StatusCodeString + ". Tracking number: " + asset.TrackingNumber);

                            if (Util.IsOlderThanDays(asset.ModifiedAt.Value, g.Settings.SyncAssetDays))
                            {
                                AssetManager.DeleteAsset(assetID);
                                AssetManager.DeleteTempAssets(assetID);
                                Logger.Log(LogSeverity.Error, "DELETE_PROBLEMATIC_ASSET [" + asset.TrackingNumber + "] Deleted from device as it was not uploading for an API Error");
                                break;
                            }
                            else
                            {
                                asset.SyncRetryTime = DateTime.UtcNow.AddHours(1);
                                AssetManager.SaveAsset(asset);
                                Logger.Log(LogSeverity.Error, "ERR_UPLOAD_ASSET: Tracking number: " + asset.TrackingNumber 
                                                                + ". Next Sync Retry: " + Util.GetFormattedDateTime(asset.SyncRetryTime) );
                                break;
                            }

                        }
                        else
                        {
                            // Any other failure fails the overall result and moves on to the next
                            // asset; only an unauthorized response also stops the outer loop.
                            success = false;
                            currentAssetSuccess = false;
                            if (response.IsUnauthorized)
                            {
                                authtokenExpired = true;
                                break;
                            }

                            break;
                        }
                    }
                }

                // The local row is marked synced only when every queued edit was accepted. Its
                // remaining temp edits are cleared and StatusID is set to 105 in the same update.
                if (currentAssetSuccess)
                {
                    i++;
                    AssetManager.DeleteTempAssets(assetID);
                    asset.IsSyncPending = false;
                    asset.StatusID = 105;
                    AssetManager.UpdateAssetSyncPending(asset);
                }
                if (authtokenExpired)
                {
                    break;
                }
            }


            if (success)
            {
                Logger.Track("UploadAssets", new NameValue("count", successCount), startTime: startTime);
            }
            else
            {
                int pendingCount = AssetManager.GetSyncPendingAssetsCount(default(DateTime?));
                Logger.Track("UploadAssets.Error", new NameValue("pending", pendingCount));
            }

            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            Logger.LogTimeTaken(startTime, "TIME_UPLOAD_ASSETS");
            return success;
        }

        /// <summary>
        /// For each image reference in a server asset, finds the local image by RefID, stores the
        /// server path and clears its pending flag. References with no matching local image are
        /// ignored.
        /// </summary>
        static void ProcessImagesReferences(Asset asset)
        {
            if (asset.ImageRefs != null)
            {
                foreach (ImageRef imageRef in asset.ImageRefs)
                {
                    ImageItem image = DataManager.GetItem<ImageItem>(imageRef.RefID);
                    if (image != null)
                    {
                        image.ImageURL = imageRef.ImagePath;
                        image.IsSyncPending = false;
                        DataManager.SaveItem(image);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads each pending image that has bytes and a server asset ID (greater than 0),
        /// sending signatures and other images to different endpoints. Failures mark the result
        /// false but the loop carries on.
        /// </summary>
        static async Task<bool> UploadImages(IProgress<SyncProgress> progressReporter)
        {
            Logger.Log(LogSeverity.Info, "Start");
            DateTime startTime = DateTime.Now;
            bool success = true;

            List<ImageItem> images = AssetManager.GetSyncPendingImages();
            int i = 0;
            int groupCount = images.Count;

            foreach (ImageItem image in images)
            {
                if (progressReporter != null)
                {
                    string tagNameLocalized = Resources.TextResources.sync_entity_image;
                    SyncProgress progress = new SyncProgress(tagNameLocalized, i, groupCount, 0, 0);
                    progressReporter.Report(progress);
                }
                if (image.ImageBytes != null && image.AssetID > 0)
                {
                    ServiceResponse response;
                    if (image.Type == ImageItemType.Signature)
                    {
                        response = await ServiceClient.SaveSignature(image.AssetID, image.ImageBytes);
                    }
                    else
                    {
                        response = await ServiceClient.SaveAssetImage(image.AssetID, image.ImageBytes);
                    }
                    if (response.IsSuccess)
                    {
                        i++;
                        JObject imageObj = JObject.Parse(response.Data);
                        // The server path is read from the "signature" property for both image
                        // types.
                        string pathOnServer = (string)imageObj["signature"];
                        image.ImageURL = pathOnServer;
                        image.IsSyncPending = false;
                        DataManager.SaveItem(image);
                    }
                    else
                    {
                        success = false;
                    }
                }

            }

            Logger.Log(LogSeverity.Info, string.Format("Finish. Success: {0}", success));
            Logger.LogTimeTaken(startTime, "TIME_UPLOAD_IMAGES");
            return success;
        }

        /// <summary>
        /// Replaces g.ActiveAssetAlerts with the stored alerts whose Status is 1. It always returns
        /// true.
        /// </summary>
        public static bool LoadAssetAlerts()
        {
            bool ret = true;
            DateTime dt = DateTime.Now;

            Logger.Log(LogSeverity.Info, "Start");
            List<AssetAlert> items;

            String filter = String.Format("Status=1");
            items = DataManager.GetItems<AssetAlert>(filter);

            g.ActiveAssetAlerts = items;
            Logger.LogTimeTaken(dt, "TIME_LOAD_ASSETALERTS");
            Logger.Log(LogSeverity.Info, "Finish");

            return ret;
        }


        /// <summary>
        /// Parses the cached carrier and status tables into g.CarriersWithDeleted, g.Carriers,
        /// g.Statuses and g.Events. It always returns true; parse errors are only logged inside
        /// LoadDataSource.
        /// </summary>
        public static bool LoadDataSources()
        {
            bool ret = true;
            DateTime dt = DateTime.Now;

            Logger.Log(LogSeverity.Info, "Start");

            DataSourceDef dsd = GetCarrierDataSourceDef();
            List<DropdownData> items = LoadDataSource(dsd);

            foreach (var item in items)
            {
                // DisplayText2 holds the carrier "type" column. Example: "2" gives Type 2 and
                // IsInMarket true; "3" gives false; text that does not parse leaves Type 0.
                // DisplayText2 is cleared afterwards.
                if (Util.HasValue(item.DisplayText2))
                {
                    item.Type = 0;
                    Int32.TryParse(item.DisplayText2, out item.Type);
                    item.DisplayText2 = null;
                    item.IsInMarket = item.Type == 1 || item.Type == 2;
                }
            }
            // GetFilteredCarriers removes items from this same list object, so type-3 carriers it
            // drops also leave g.CarriersWithDeleted.
            g.CarriersWithDeleted = items;

            g.Carriers = GetFilteredCarriers(items);

            dsd = GetStatusDataSourceDef();
            items = LoadDataSource(dsd);
            g.Statuses = items;
            // Events are taken from the statuses just loaded, so this must follow the g.Statuses
            // assignment.
            g.Events = g.GetStatuses(AssetStatusRule.AssetEvent);


            Logger.LogTimeTaken(dt, "TIME_LOAD_DATASOURCES");
            Logger.Log(LogSeverity.Info, "Finish");
            return ret;
        }

        /// <summary>
        /// Builds the carrier picker list. A type-3 carrier is removed when a non-deleted type-1
        /// carrier has the same name, ignoring case; deleted carriers are dropped; the rest are
        /// sorted by name with the Value 0 entry moved last. Example: type 1 "Alpha" and type 3
        /// "ALPHA" leave only the type-1 entry.
        /// </summary>
        static List<DropdownData> GetFilteredCarriers(List<DropdownData> carriers)
        {
            List<DropdownData> aircarriers = carriers.FindAll(o => o != null && o.Type == 1);

            {
                foreach (DropdownData carrier in aircarriers)
                {
                    // RemoveAll edits the list that was passed in, not a copy.
                    carriers.RemoveAll(new Predicate<DropdownData>((o) => (o!= null && o.DisplayText1.Equals(carrier.DisplayText1, StringComparison.OrdinalIgnoreCase) 
                                                                                    && !carrier.IsDeleted
                                                                                    && o.Type == 3)));
                }
            }
            // Remove all deleted carriers
            List<DropdownData> ret = carriers.FindAll(o => o != null && !o.IsDeleted);
            // Show up carriers in alphabetical order
            ret = ret.OrderBy(o => o.DisplayText1).ToList();
            // Only the first entry with Value 0 is moved to the end.
            DropdownData other = ret.Find(c => c.Value == 0);
            if (other != null)
            {
                ret.Remove(other);
                ret.Add(other);
            }
            return ret;
        }


        /// <summary>
        /// Turns every cached JSON row for the table into DropdownData by column position: 0 to
        /// Value, 1 to DisplayText1, 2 to 4 to DisplayText2 to 4, with empty column names skipped.
        /// A row that fails to parse is logged, but items added from it before the error remain in
        /// the list.
        /// </summary>
        static List<DropdownData> LoadDataSource(DataSourceDef dsd)
        {
            List<DropdownData> items = new List<DropdownData>();
            // Assumes Columns is set. DownloadEntity definitions without Columns, such as decode
            // formats, are not passed here.
            string[] idNameSubtext = dsd.Columns.Split(',');
            DateTime startTimeLocal = DateTime.Now;
            List<DataCache> cacheList = LocalDatabase.GetDataCacheList(dsd.ApiName);
            int count = 0;
            foreach (DataCache dataCache in cacheList)
            {
                String json = dataCache.JsonData;
                try
                {
                    DateTime dt = DateTime.Now;
                    JObject jObject = Util.ParseJsonExcludingNulls(json) as JObject;
                    String collectionName = Util.ToPlural(dsd.ApiName);
                    if (dsd.ApiName.Equals(STATUS_API)) collectionName = "statuses";
                    JArray itemsArray = jObject[collectionName] as JArray;
                    foreach (JToken item in itemsArray)
                    {
                        DropdownData d = new DropdownData();
                        // The id is cast to int, so a missing or non-numeric id throws and ends
                        // that cache row.
                        d.Value = (int)item[idNameSubtext[0]];
                        d.DisplayText1 = Util.ToString(item[idNameSubtext[1]]);
                        if (idNameSubtext.Length > 2 && idNameSubtext[2] != string.Empty) d.DisplayText2 = Util.ToString(item[idNameSubtext[2]]);
                        if (idNameSubtext.Length > 3 && idNameSubtext[3] != string.Empty) d.DisplayText3 = Util.ToString(item[idNameSubtext[3]]);
                        if (idNameSubtext.Length > 4 && idNameSubtext[4] != string.Empty) d.DisplayText4 = Util.ToString(item[idNameSubtext[4]]);
                        // A missing is_deleted value parses as false.
                        if (idNameSubtext.Contains(IS_DELETED_COLUMN)) d.IsDeleted = Util.ParseBool((item[IS_DELETED_COLUMN] ?? false).ToString());
                        items.Add(d);
                        count++;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(LogSeverity.Error, "Error loading DataSource " + dsd.ApiName, e);
                }
            }
            Logger.LogTimeTaken(startTimeLocal, string.Format("LoadDataSource: {0}, Count: {1}", dsd.ApiName, count));
            return items;
        }

        /// <summary>
        /// Parses cached decode formats, keeps those with no country or the current user's market
        /// country, and attaches to each the decode fields with a matching DecodeFormatId. Any
        /// error or missing cache leaves g.DecodeFormats holding whatever was parsed before it,
        /// possibly an empty list.
        /// </summary>
        static void LoadDecodeFormats()
        {
            Logger.Log(LogSeverity.Info, "Start");
            List<DecodeFormat> items = new List<DecodeFormat>();

            DataCache dataCache = DataManager.GetDataCache(DECODE_FORMAT_API);
            if (dataCache != null)
            {
                //The result may be empty '{}' if no data is available e.g. in case of locale is not supported
                try
                {
                    items = DecodeFormats.DeserializeItems(dataCache.JsonData);
                    String country = g.CurrentUser.MarketCountry;
                    // Formats with a null Country apply to every market.
                    items = items.FindAll(o => o.Country == null || o.Country == country);
                    dataCache = DataManager.GetDataCache(DECODE_FIELD_API);
                    if (dataCache != null)
                    {
                        List<DecodeField> decodeFields = DecodeFields.DeserializeItems(dataCache.JsonData);
                        foreach (DecodeFormat format in items)
                        {
                            format.DecodeFields = decodeFields.FindAll(o => o.DecodeFormatId == format.DecodeFormatId);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(LogSeverity.Error, "Error loading DecodeFormats", e);
                }
            }

            g.DecodeFormats = items;
            Logger.Log(LogSeverity.Info, string.Format("DecodeFormats: {0}", g.DecodeFormats.Count));
            Logger.Log(LogSeverity.Info, "Finish");
        }

        /// <summary>
        /// Parses cached custom fields into g.CustomFields, ordered by OrderId, then reloads
        /// layouts. A missing cache or a parse error gives an empty list.
        /// </summary>
        static void LoadCustomFields()
        {
            Logger.Log(LogSeverity.Info, "Start");
            List<Models.CustomField> items = new List<Models.CustomField>();

            DataCache dataCache = DataManager.GetDataCache(CUSTOM_FIELD_API);
            if (dataCache != null)
            {
                try
                {
                    items = CustomFields.DeserializeFields(dataCache.JsonData);
                }
                catch (Exception e)
                {
                    Logger.Log(LogSeverity.Error, "Error deserializing custom fields: " + dataCache.JsonData, e);
                }
            }

            g.CustomFields = items.OrderBy(o => o.OrderId).ToList();
            // Runs after g.CustomFields has been replaced.
            LayoutManager.LoadLayouts();
            Logger.Log(LogSeverity.Info, string.Format("CustomFields: {0}", g.CustomFields.Count));
            Logger.Log(LogSeverity.Info, "Finish");
        }

        /// <summary>
        /// Appends an item with empty DisplayText1, leaving every other field at its default.
        /// </summary>
        static void AddEmptyDropdownDataItem(List<DropdownData> list)
        {
            DropdownData d = new DropdownData();
            d.DisplayText1 = string.Empty;
            list.Add(d);
        }
    }
}

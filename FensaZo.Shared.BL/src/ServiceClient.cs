/*
 * Static client for the server's REST API. Most methods build a URL from g.Settings.HostURL (a few
 * use WebURL or HorizonApiUrl), send it through ServiceHelper or a raw HttpClient, and turn the
 * reply into model objects, defaults or null. Many reads go through GetEntity, which assembles the
 * filter, sort, page and limit query parameters. Shared state lives on Data.Instance, reached
 * through g: locker reads copy a newer access token from response cookies onto the current user,
 * ReserveLockerMethod stores g.LockerSessionCookie for later locker and asset calls, and
 * GetSysSetting and GetSyncMeta both fill CacheSysSetting. LoginOkta chains Ping, GetOktaToken and
 * the token overload of Login, stopping at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorriRa.Shipping.Api.Horizon;
using LorriRa.Shipping.Api.Horizon.Enums;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.BL
{
    public class ServiceClient
    {
        /// <summary>
        /// Gate with one slot, so only one GetSysSetting network fetch runs at a time; callers that
        /// miss the cache wait here in turn.
        /// </summary>
        private static SemaphoreSlim semaphoreSlimGetSysSetting = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shortcut to the Data singleton; every method reads settings, the current user and the
        /// locker cookie through it, so they all share one global state.
        /// </summary>
        public static Data g { get { return Data.Instance; } }

        /// <summary>
        /// Credential login: wraps the username, key and this device's info in a LoginInfo and
        /// posts it as JSON to the mobile login endpoint with retry, returning the raw response for
        /// the caller to inspect.
        /// </summary>
        public static async Task<ServiceResponse> Login(string username, string keypass) {
            var url = $"{g.Settings.HostURL}/login?mobile";
            var loginInfo = new LoginInfo(username, keypass);
            loginInfo.Device = AccountManager.GetDeviceInfo();
            var body = loginInfo.Serialize();
            var response = await ServiceHelper.PostWithRetry(url, body, Method.POST, ServiceHelper.DataType.JSON);
            return response;
        }

        /// <summary>
        /// Completes sign-in with a code from GetOktaToken, posting it to the same login endpoint
        /// with an auto-increment timeout, then tracks success or failure with elapsed time
        /// measured from startTime.
        /// </summary>
        public static async Task<ServiceResponse> Login(string oktaAuthCode) {
            var startTime = DateTime.Now;
            var url = $"{g.Settings.HostURL}/login?mobile";
            var loginInfo = new LoginInfo(oktaAuthCode);
            loginInfo.Device = AccountManager.GetDeviceInfo();
            var body = loginInfo.Serialize();
            ServiceResponse response = await ServiceHelper.PostWithRetry(url, body, Method.POST, ServiceHelper.DataType.JSON, true, Timeout.DEFAULT_AUTO_INCREMENT);

            // The code is copied into the response headers under the refresh-token key so callers
            // can read it back from the response; this is skipped when the response carries no
            // header collection.
            if (response.Headers != null)
            {
                response.Headers.Add(ServiceHelper.OKTA_REFRESH_TOKEN_HEADER, oktaAuthCode);
            }

            if (response.IsSuccess)
            {
                Logger.Track("LoginBRADELIN", null, null, null, null, null, startTime);
            }
            else
            {
                // On failure the status string and error message are tracked, so the event keeps
                // the reason the server gave.
                Logger.Track("LoginBRADELIN.Error", new NameValue("status", response.StatusCodeString), new NameValue("message", response.ErrorMessage), null, null, null, startTime);
            }
            
            Logger.LogTimeTaken(startTime, "BRADELIN Login API Call");
            return response;
        }

        /// <summary>
        /// Three-step sign-in: Ping must succeed before a token is requested, and the token must be
        /// obtained before the server login runs. Each step replaces response, so the caller gets
        /// the result of the last step that ran. A failure at the login step itself is tracked
        /// inside Login(string), not here.
        /// </summary>
        public static async Task<ServiceResponse> LoginOkta(string username, string keypass) {
            var startTime = DateTime.Now;

            // Ping runs first, so an unreachable server fails fast with a short timeout before any
            // credential call is made.
            ServiceResponse response = await Ping();
            if (response.IsSuccess)
            {
                response = await GetOktaToken(username, keypass);
            }

            if(response.IsSuccess)
            {
                Logger.Track("LoginOkta", null, null, null, null, null, startTime);

                // response.Data carries the token string returned by GetTokenAsync, which becomes
                // the argument to the server login.
                var token = response.Data;
                response = await Login(token);
            }
            else
            {
                // Reached only when Ping or GetOktaToken failed; the status and message come from
                // whichever of the two failed.
                Logger.Track("LoginOkta.Error", new NameValue("status", response.StatusCodeString), new NameValue("message", response.ErrorMessage), null, null, null, startTime);
            }

            Logger.LogTimeTaken(startTime, "LoginOkta - Okta calls + BRADELIN login API call");
            return response;
        }

        /// <summary>
        /// Picks the authenticator environment from the app's configured environment and asks it
        /// for a token. QA maps to Small, and any value not listed, such as a local or unknown one,
        /// falls through to Dev.
        /// </summary>
        public static async Task<ServiceResponse> GetOktaToken(string username, string keypass) {
            HorizonEnvironmentType horizonEnvironment =
                g.Settings.Environment == Environments.PROD ? HorizonEnvironmentType.Prod :
                g.Settings.Environment == Environments.PREPROD ? HorizonEnvironmentType.PreProd :
                g.Settings.Environment == Environments.STAGING ? HorizonEnvironmentType.Stage :
                g.Settings.Environment == Environments.DEMO ? HorizonEnvironmentType.Demo :
                g.Settings.Environment == Environments.QA ? HorizonEnvironmentType.Small :
                HorizonEnvironmentType.Dev;
            var okta = new OktaAuthenticator(horizonEnvironment);
            var response = await okta.GetTokenAsync(username, keypass);
            return response;
        }

        /// <summary>
        /// Reads a single per-user setting; see GetSetting for the fallback rules.
        /// </summary>
        public static async Task<NameValueSetting> GetUserSetting(string name, string defaultValue = null) {
            var setting = await GetSetting("user_setting", name, defaultValue);
            return setting;
        }

        /// <summary>
        /// Reads a single app-wide setting; see GetSetting for the fallback rules.
        /// </summary>
        public static async Task<NameValueSetting> GetAppSetting(string name, string defaultValue = null) {
            var setting = await GetSetting("app_setting", name, defaultValue);
            return setting;
        }

        /// <summary>
        /// Fetches one named setting from the given collection. The result starts as name plus
        /// default, so a failed request or unparsable body still returns a usable object holding
        /// the caller's default. When a default is given, it also goes to the server as a query
        /// value, e.g. name "theme" with default "dark" gives
        /// "{host}/user_setting/theme?default=dark".
        /// </summary>
        private static async Task<NameValueSetting> GetSetting(string settingType, string name, string defaultValue = null) {
            var setting = new NameValueSetting(name, defaultValue);
            var url = $"{g.Settings.HostURL}/{settingType}/{name}";
            if (defaultValue != null)
                url = $"{url}?default={defaultValue}";
            var response = await ServiceHelper.GetWithRetry(url);
            if (response.IsSuccess) {
                try {
                    setting = NameValueSetting.Deserialize(response.Data);
                } catch {
                    Logger.Log("ServiceClient.GetUserSetting", LogSeverity.Error, "Error parsing json data: {0}", response.Data);
                }
            }
            return setting;
        }

        /// <summary>
        /// Loads every app setting at once. Unlike GetUserSettings, this never returns null: on
        /// failure or a parse error the caller gets a freshly constructed AppSettings.
        /// </summary>
        public static async Task<AppSettings> GetAppSettings() {
            var settings = new AppSettings();
            var settingType = "app_setting";
            var url = $"{g.Settings.HostURL}/{settingType}";
            var response = await ServiceHelper.GetWithRetry(url);
            if (response.IsSuccess) {
                try {
                    settings = AppSettings.Deserialize(response.Data);
                } catch {
                    Logger.Log("ServiceClient.GetAppSettings", LogSeverity.Error, "Error parsing json data: {0}", response.Data);
                }
            }
            return settings;
        }

        /// <summary>
        /// Loads every user setting at once. Returns null when the request fails or the body cannot
        /// be parsed, so callers must check for null.
        /// </summary>
        public static async Task<UserSettings> GetUserSettings() {
            UserSettings settings = null;
            var settingType = "user_setting";
            var url = $"{g.Settings.HostURL}/{settingType}";
            var response = await ServiceHelper.GetWithRetry(url);
            if (response.IsSuccess) {
                try {
                    settings = UserSettings.Deserialize(response.Data);
                } catch {
                    Logger.Log("ServiceClient.GetUserSettings", LogSeverity.Error, "Error parsing json data: {0}", response.Data);
                }
            }
            return settings;
        }

        /// <summary>
        /// Looks up one locker's detail. A null lockerNumber formats as an empty string, giving
        /// "locker_number=&amp;locker_bank=...". The body is parsed whatever the status, and an
        /// empty or unparsable body yields a default RearLockerStatus rather than null.
        /// </summary>
        public static async Task<RearLockerStatus> CheckLockerStatus(int? lockerNumber, string lockerBankID) {
            var entity = string.Format("locker_bank/locker_detail?locker_number={0}&locker_bank={1}", lockerNumber, lockerBankID);
            // The entity already carries its own "?" query and no filter is passed, so GetEntity
            // uses this path unchanged.
            var response = await ServiceClient.GetEntity(entity);
            var content = response.Data;

            RearLockerStatus rearLockerStatus = new RearLockerStatus();
            if (Util.HasValue(content))
            {
                try
                {
                    rearLockerStatus = JsonConvert.DeserializeObject<RearLockerStatus>(content);

                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "Error parsing json data: " + content, ex);
                }
            }
            return rearLockerStatus;
        }
        /// <summary>
        /// Fetches all locker banks and, as a side effect, copies a changed access token from the
        /// response cookie onto the current user. Returns null when the body is empty or cannot be
        /// parsed.
        /// </summary>
        public static async Task<List<LockerBank>> GetLockerBanks(bool refershToken = true) {
            List<LockerBank> dataList = null;
            var entity = "locker_bank";
            var response = await GetEntity(entity);
            var content = response.Data;
            var accessToken = ServiceHelper.GetCookie(response, ServiceHelper.ACCESS_TOKEN_HEADER);
            // The token is replaced only when the cookie is present and differs from the stored
            // one, so a response without the cookie leaves the current token alone.
            if (!string.IsNullOrEmpty(accessToken) && accessToken != g.CurrentUser.AccessToken) {
                Logger.Log(LogSeverity.Info, "UPDATE_OLD_ACCESS_TOKEN ********");
                Logger.Log(LogSeverity.Info, "SAVE_NEW_ACCESS_TOKEN ********");
                AccountManager.SetUserAccessToken(g.CurrentUser, accessToken);
            }
            if (Util.HasValue(content)) {
                try {
                    LockerBanks banks = LockerBanks.Deserialize(content);
                    dataList = banks.Items;
                } catch (Exception ex){
                    Logger.Log(LogSeverity.Error, "Error parsing json data: " + content, ex);
                }
            }
            return dataList;
        }

        /// <summary>
        /// Same as GetLockerBanks, but asks the server for enabled banks only and then drops any
        /// bank that reports itself offline. Here a changed access token is also persisted with
        /// SaveCurrentUser.
        /// </summary>
        public static async Task<List<LockerBank>> GetEnabledLockerBanks(bool refershToken = true) {
            List<LockerBank> dataList = null;
            var entity = "locker_bank";
            var filter = "is_enabled=1";
            // With entity "locker_bank" and no "?" in it, GetEntity builds
            // "{host}/locker_bank?filter=is_enabled=1".
            var response = await GetEntity(entity,filter);
            var content = response.Data;
            var accessToken = ServiceHelper.GetCookie(response, ServiceHelper.ACCESS_TOKEN_HEADER);
            if (!string.IsNullOrEmpty(accessToken) && accessToken != g.CurrentUser.AccessToken) {
                Logger.Log(LogSeverity.Info, "UPDATE_OLD_ACCESS_TOKEN ********");
                Logger.Log(LogSeverity.Info, "SAVE_NEW_ACCESS_TOKEN ********");
                AccountManager.SetUserAccessToken(g.CurrentUser, accessToken);
                g.SaveCurrentUser();
            }
            if (Util.HasValue(content)) {
                try {
                    LockerBanks banks = LockerBanks.Deserialize(content);
                    dataList = banks.Items;
                    // Offline banks are removed on the client after the server filter, so the list
                    // holds banks that are both enabled and online.
                    dataList.RemoveAll(o => o.IsOffline);
                } catch (Exception ex){
                    Logger.Log(LogSeverity.Error, "Error parsing json data: " + content, ex);
                }
            }
            return dataList;
        }

        /// <summary>
        /// Takes a raw query string from the caller and appends it after "locker_detail?". The
        /// access token cookie is handled and persisted as in GetEnabledLockerBanks; the result is
        /// null on an empty or unparsable body.
        /// </summary>
        public static async Task<List<ReserveLocker>> GetAvailableLockers(string filter) {
            List<ReserveLocker> dataList = null;
            var entity = "locker_bank/locker_detail?" + filter;
            var response = await GetEntity(entity);
            var content = response.Data;
            var accessToken = ServiceHelper.GetCookie(response, ServiceHelper.ACCESS_TOKEN_HEADER);
            if (!string.IsNullOrEmpty(accessToken) && accessToken != g.CurrentUser.AccessToken)
            {
                Logger.Log(LogSeverity.Info, "UPDATE_OLD_ACCESS_TOKEN ********");
                Logger.Log(LogSeverity.Info, "SAVE_NEW_ACCESS_TOKEN ********");
                AccountManager.SetUserAccessToken(g.CurrentUser, accessToken);
                g.SaveCurrentUser();
            }
            if (Util.HasValue(content))
            {
                try
                {
                    List<ReserveLocker> banks =  ReserveLocker.DeserializeLockers(content);
                    dataList = banks;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "Error parsing json data: " + content, ex);
                }
            }
            return dataList; 
        }
        /// <summary>
        /// Reserves a locker using a raw query string. It stores the session cookie from the
        /// response in g.LockerSessionCookie, which RefreshReserveLocker, FreeReserveLocker and
        /// SaveAsset later send, so this call must come first in a locker flow. Returns null when
        /// the body is empty or cannot be parsed.
        /// </summary>
        public static async Task<LockerReservation> ReserveLockerMethod(string filter)
        {
            LockerReservation lockerReservation = null;
            var entity = "locker_reservation";
            entity += "?" + filter;
            // An empty filter is treated as no filter by GetEntity, and sort, page and limit keep
            // their defaults, so the URL is just host plus entity and the query built above.
            var response = await GetEntity(entity, string.Empty);
            var content = response.Data;
            if (Util.HasValue(content))
            {
                try
                {
                    Logger.Log(LogSeverity.Debug, "Parsing Locker json data: " + content);
                    // The cookie is stored before deserialization, so it is kept even if parsing
                    // the reservation then fails.
                    g.LockerSessionCookie = ServiceHelper.GetCookieObject(response, ServiceHelper.SESSION_AUTH_TOKEN_HEADER);
                    lockerReservation = LockerReservation.Deserialize(content);
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "Error parsing json data: " + content, ex);
                }
            }
            return lockerReservation;
        }

        /// <summary>
        /// Extends the current reservation by posting an empty JSON body to the reservation
        /// endpoint, with the session cookie saved by ReserveLockerMethod.
        /// </summary>
        public static async Task<ServiceResponse> RefreshReserveLocker()
        {
            string entity = "locker_reservation";
            string hostUrl = g.Settings.HostURL;
            string url = string.Format("{0}/{1}", hostUrl, entity);
            var response = await ServiceHelper.Post(url, string.Empty, Method.POST, ServiceHelper.DataType.JSON, 8, null, g.LockerSessionCookie);
            return response;            
        }

        /// <summary>
        /// Releases the current reservation; the actual DELETE is built in FreeReeserveLocker.
        /// </summary>
        public static async Task<ServiceResponse> FreeReserveLocker()
        {
            string entity = "locker_reservation";
            var response = await FreeReeserveLocker(entity);
            return response;
        }

        /// <summary>
        /// Sends a DELETE for the given path relative to HostURL with a short timeout and the
        /// stored locker session cookie.
        /// </summary>
        private static async Task<ServiceResponse> FreeReeserveLocker(string lockerURL)
        {
            string hostUrl = g.Settings.HostURL;
            string url = string.Format("{0}/{1}", hostUrl, lockerURL);
            var response = await ServiceHelper.Delete(url,Timeout.SHORT, g.LockerSessionCookie);
            return response;
        }

        /// <summary>
        /// Writes one user setting with a PUT to user_setting/{Name}, using ServiceHelper.Post
        /// rather than the retrying variant used by the reads.
        /// </summary>
        public static async Task<ServiceResponse> SaveUserSetting(NameValueSetting setting) {
            var url = $"{g.Settings.HostURL}/user_setting/{setting.Name}";
            var body = setting.Serialize();
            var method = Method.PUT;
            var response = await ServiceHelper.Post(url, body, method);
            return response;
        }

        /// <summary>
        /// Requests status counts grouped by status id for events at or after the given date; the
        /// date is placed inside single quotes in the query as given.
        /// </summary>
        public static async Task<ServiceResponse> GetWidgets(string date) {
            string url = $"{g.Settings.HostURL}/asset_view/group/status_id,status_caption, count(*) as count/by/status_id?event_timestamp__>='{date}'";
            var response = await ServiceHelper.GetWithRetry(url);
            return response;
        }

        /// <summary>
        /// Checks that the server is reachable using a short auto-increment timeout, and on success
        /// compares the server's "now" with the local UTC clock. Drift is reported by setting
        /// IsTimeOutOfSync, which leaves IsSuccess untouched.
        /// </summary>
        public static async Task<ServiceResponse> Ping() {
            string entity = "ping";
            var response = await GetEntity(entity, null, null, -1, -1, true, Timeout.SHORT_AUTO_INCREMENT);

            if(response.IsSuccess)
            {
                // Defaults to local UTC so that, if "now" is missing or unparsable, the sync check
                // compares the local clock with itself instead of throwing.
                DateTime serverTime = DateTime.UtcNow;
                try
                {
                    JObject jsonObject = JObject.Parse(response.Data);
                    serverTime = (DateTime)jsonObject["now"];
                    // ToUniversalTime leaves a UTC value unchanged and converts a local or
                    // unspecified one, so both sides of the comparison are in UTC.
                    serverTime = serverTime.ToUniversalTime();
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "ERR_PARSING_PING_RESPONSE: " + ex.Message, ex);
                }

                if (SyncManager.IsTimeOutOfSync(serverTime, DateTime.UtcNow))
                {
                    response.IsTimeOutOfSync = true;
                }
            }
            return response;
        }
        /// <summary>
        /// Last known system settings, written by both GetSysSetting and GetSyncMeta; its
        /// DeviceTime drives the two-minute freshness check.
        /// </summary>
        public static SysSetting CacheSysSetting { get; set; }
        /// <summary>
        /// Returns system settings, from the cache when allowed and fresh, otherwise from the
        /// server. The cache is checked before taking the semaphore, so several callers that miss
        /// the cache at the same time each fetch in turn rather than sharing one result. A failed
        /// fetch returns null and leaves the previous cache in place.
        /// </summary>
        public static async Task<SysSetting> GetSysSetting(bool useCache = false) {
            if(useCache && CacheSysSetting != null)
            {
                if(!Util.IsOlderThanSeconds(CacheSysSetting.DeviceTime, 120))//Cache for 2 minutes only
                {
                    Logger.Log(LogSeverity.Verbose, "Using Cache");
                    return CacheSysSetting;
                }
            }
            // Released in the finally block, so an exception from the request or from Deserialize
            // cannot leave the gate closed.
            await semaphoreSlimGetSysSetting.WaitAsync();
            SysSetting sys = null;
            try
            {
                string url = string.Format("{0}/sys_setting", g.Settings.HostURL);
                var response = await ServiceHelper.GetWithRetry(url, ServiceHelper.DataType.JSON, true, Timeout.SHORT_AUTO_INCREMENT);
                if (response.IsSuccess)
                {
                    sys = SysSetting.Deserialize(response.Data);
                    // Every successful fetch refreshes the cache, even when useCache was false.
                    CacheSysSetting = sys;
                }
            }
            finally
            {
                semaphoreSlimGetSysSetting.Release();
            }
            return sys;
        }

        /// <summary>
        /// Asks the server which records changed since the last sync. Two filters are sent: a
        /// general one and an asset one whose start date is capped to a recent window. On success
        /// it updates the sysSetting cache and g.AccountTypes; a 401 raises SignalLogout. Returns
        /// null on any failure.
        /// </summary>
        public static async Task<SyncMeta> GetSyncMeta() {
            SyncMeta meta = null;
            var lastSync = g.Settings.LastSyncDate;
            string filter;
            // On a first sync (last sync still at InitialDate) only live rows are requested; later
            // syncs also ask for deleted rows (is_deleted in 0,1).
            if (lastSync == Util.InitialDate) {
                filter = string.Format("modified_at >= '{0}' and is_deleted = 0", Util.DateTimeToIsoFormat(lastSync));
            } else {
                filter = string.Format("modified_at >= '{0}' and is_deleted in (0,1)", Util.DateTimeToIsoFormat(lastSync));
            }
            var assetSyncStartOneWayDate = Util.SetTimeToMidnight(DateTime.Now);//Start of today, meaning from midnight today
            assetSyncStartOneWayDate = assetSyncStartOneWayDate.ToUniversalTime();
            // Example: with SyncAssetDaysFirstTime = 7, the window starts seven days before
            // today's local midnight, converted to UTC.
            var assetSyncStartFirstTime = assetSyncStartOneWayDate.AddDays(-g.Settings.SyncAssetDaysFirstTime);
            // Assets use the later of the last sync and the window start, so a first sync pulls at
            // most the recent window of assets while later syncs continue from the last sync.
            var lastSyncAsset = lastSync < assetSyncStartFirstTime ? assetSyncStartFirstTime : lastSync;
            string filterAsset = string.Format("modified_at >= '{0}' and is_deleted in (0,1)", Util.DateTimeToIsoFormat(lastSyncAsset));
            string url = g.Settings.HostURL + "/updates?filter=" + filter + "&filter_asset=" + filterAsset;
            var response = await ServiceHelper.GetWithRetry(url);
            if (response.IsSuccess) {
                meta = SyncMeta.Deserialize(response.Data);
                // Both filters are kept on the result, so later steps can reuse the exact
                // conditions that produced this response.
                meta.Updates.Filter = filter;
                meta.Updates.FilterAsset = filterAsset;
                CacheSysSetting = meta.SysSetting;
                g.AccountTypes = meta.SysSetting.AccountTypes;
            } else if(response.IsUnauthorized)
            {
                g.Settings.SignalLogout = true;
            }
            return meta;
        }

        /// <summary>
        /// Builds a GET URL for an entity and fetches it. A filter starting with "/" is appended as
        /// a path; any other filter becomes "filter=", joined with "?" or "&amp;" depending on
        /// whether the entity already has a query. Sort, page and limit are each appended with
        /// "&amp;" when not at their defaults (null or -1).
        /// </summary>
        public static async Task<ServiceResponse> GetEntity(string entity, string filter = null, string sort = null, int page = -1, int limit = -1, bool doRetry = true, Timeout timeout = Timeout.DEFAULT) {
            string hostUrl = g.Settings.HostURL;
            string url = string.Format("{0}/{1}", hostUrl, entity);
            if (!string.IsNullOrEmpty(filter)) {
                if (filter.StartsWith("/", StringComparison.Ordinal))
                    url += filter;
                else {
                    url += url.Contains("?") ? "&" : "?";
                    url = string.Format("{0}filter={1}", url, filter);
                }
            } else if (sort != null || page != -1 || limit != -1) {
                if (!url.Contains("?"))
                    url += "?";
            }
            if(sort != null) {
                url = string.Format("{0}&sort={1}", url, sort);
            } 
            if(page != -1) {
                url = string.Format("{0}&page={1}", url, page);
            }
            if(limit != -1) {
                url = string.Format("{0}&limit={1}", url, limit);
            }
            var response = await ServiceHelper.GetWithRetry(url, ServiceHelper.DataType.JSON, doRetry, timeout);
            return response;
        }

		/// <summary>
		/// Fetches carrier tracking events for a package through the server's tracking endpoint.
		/// Returns an empty list, never null, when the request fails or the body deserializes to
		/// null.
		/// </summary>
		public static async Task<List<ExternalTrackingEvent>> GetExternalPackageEvents(string carrierCode, string trackingNumber) {
            var events = new List<ExternalTrackingEvent>();
			string hostUrl = g.Settings.HostURL;
			string url = string.Format("{0}/tracking/{1}/{2}", hostUrl, carrierCode, trackingNumber);
			var response = await ServiceHelper.GetWithRetry(url);
			if(response.IsSuccess) { 
				var package = ExternalPackageDetails.Deserialize(response.Data);
                if(package != null) {
                    events = package.TrackingEvents.ToList();
                }
			}
			return events;
		}

		/// <summary>
		/// Builds dropdown items from an entity listing. Columns is split on commas without
		/// trimming: the first column is read as the int Value and the next up to four as display
		/// texts. Items are sorted by DisplayText1, then one blank item is appended last.
		/// </summary>
		public static async Task<List<DropdownData>> GetDropDownData(DataSourceDef ds) {
            var dataList = new List<DropdownData>();
            var cols = ds.Columns.Split(',');
            var response = await GetEntity(ds.ApiName, ds.Filter);
            var content = response.Data;

            if (string.IsNullOrEmpty(content)) {
                Logger.Log("ServiceClient.GetDropDownData", LogSeverity.Error, "Service response empty: {0}, {1}, {2}", ds.ApiName, ds.Columns, ds.Filter);
            } else {
                try {
                    var parseStartTime = DateTime.Now;
                    // Parsing is done inside the try, so a missing array, a null or non-numeric
                    // value in the first column, or too few columns is logged rather than thrown;
                    // the list then holds only the items added before the error, unsorted and
                    // without the blank entry.
                    var jsonObject = Util.ParseJsonExcludingNulls(content) as JObject;
                    // The array key is Util.ToPlural of the API name, with "status_rules"
                    // overridden to read the "statuses" array.
                    var arrayName = Util.ToPlural(ds.ApiName);
                    if (ds.ApiName.Equals("status_rules")) arrayName = "statuses";

                    var jsonArray = jsonObject[arrayName] as JArray;
                    foreach (var token in jsonArray) {
                        var data = new DropdownData();
                        data.Value = (int)token[cols[0]];
                        data.DisplayText1 = Util.ToString(token[cols[1]]);
                        if (cols.Length > 2) {
                            data.DisplayText2 = Util.ToString(token[cols[2]]);
                        }
                        if (cols.Length > 3)
                            data.DisplayText3 = Util.ToString(token[cols[3]]);
                        if (cols.Length > 4)
                            data.DisplayText4 = Util.ToString(token[cols[4]]);
                        dataList.Add(data);
                    }
                    // The blank item is added after sorting, so it always sits at the end rather
                    // than being sorted to the top by its empty text.
                    dataList = dataList.OrderBy(o => o.DisplayText1).ToList();
                    var d = new DropdownData();
                    d.DisplayText1 = string.Empty;
                    dataList.Add(d);
                } catch (Exception ex) {
                    Logger.Log("ServiceClient.GetDropDownData", LogSeverity.Error, ex);
                }
            }
            return dataList;
        }

        /// <summary>
        /// Downloads scan-help images for a market. It fetches the image directory as text, pulls
        /// every quoted name ending in png from it, and downloads each from that directory. Returns
        /// null when the listing request fails, and an empty list when it has no matches. Images
        /// that fail to download are skipped.
        /// </summary>
        public static async Task<List<ImageItem>> DownLoadScanHelpImages(string marketCountry, IProgress<SyncProgress> progressReporter) {
            var images = new List<ImageItem>();
            //Get base image directory
            var imageDirUrl = string.Format("{0}/assets/img/barcodeHelp/{1}/", g.Settings.WebURL, marketCountry.ToLower());
            var response = await ServiceHelper.GetWithRetry(imageDirUrl, ServiceHelper.DataType.TEXT);
            if (response.IsSuccess) {
                var html = response.Data;
                //Get list of files in the image dir
                var regex = new Regex("\\\"([^\"]*.png)\\\"");
                var matches = regex.Matches(html);
                if (matches.Count > 0) {
                    var i = 0;
                    foreach (Match match in matches) {
                        if (match.Success) {
                            // Trim removes the surrounding quotes captured by the match, leaving a
                            // name relative to the directory URL.
                            var imageUrl = imageDirUrl + match.ToString().Trim('"');
                            var imageBytes = await ServiceClient.GetImageBytesFromUrl(imageUrl);
                            if(progressReporter != null) {
                                // Progress is offset by four on both counts, e.g. the first of 10
                                // images reports 4 of 14, and it is reported even when that image
                                // failed to download.
                                var progress = new SyncProgress(TextResources.sync_entity_system_data, i + 4, matches.Count + 4);
                                progressReporter.Report(progress);
                            }
                            if (imageBytes != null) {
                                var temp = new ImageItem();
                                temp.Type = ImageItemType.HelpImage;
                                temp.ImageURL = imageUrl;
                                temp.ImageBytes = imageBytes;
                                images.Add(temp);
                            }
                        }
                        i++;
                    }
                }
            } else {
                images = null;
            }
            return images;
        }

        /// <summary>
        /// Downloads raw bytes for an image. A value not starting with "http" is treated as a name
        /// under the server's image route, e.g. "abc.jpg" becomes "{HostURL}/image/abc.jpg". Any
        /// failure, including a timeout or a non-success status (GetByteArrayAsync throws on
        /// those), is logged and returns null.
        /// </summary>
        public static async Task<byte[]> GetImageBytesFromUrl(string url) {
            byte[] bytes = null;
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                url = string.Format("{0}/image/{1}", g.Settings.HostURL, url);
            }
            // The auth token is placed in this cookie container, which the handler sends with the
            // request; disposing the HttpClient also disposes the handler.
            var cookieContainer = new CookieContainer();
            var handler = new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip,
                CookieContainer = cookieContainer
            };
            try {
                using (var client = new HttpClient(handler)) {
                    client.Timeout = TimeSpan.FromSeconds(8); //Set the timeout for image - 8 seconds only
                    HttpRequestHeaders requestHeaders = client.DefaultRequestHeaders;
                    ServiceHelper.AddSupportCodeToRequest(requestHeaders);
                    ServiceHelper.AddAuthToken(cookieContainer);
                    bytes = await client.GetByteArrayAsync(url);
                }
            } catch (Exception ex) {
                Logger.Log(LogSeverity.Error, "Error loading image " + url, ex);
            }
            return bytes;
        }

        /// <summary>
        /// Fetches one asset without retry and with a short timeout. A 404 returns an empty Asset,
        /// and any other failure returns null, so callers can tell "not found" apart from "could
        /// not reach or read".
        /// </summary>
        public static async Task<Asset> GetAsset(int id) {
            Asset asset = null;
            string entity = string.Format("asset/{0}", id);
            var response = await GetEntity(entity, null, null, -1, -1, false, Timeout.SHORT);
            var content = response.Data;
            if (response.IsSuccess && !string.IsNullOrEmpty(content)) {
                asset = Asset.Deserialize(content);
            } else if(response.IsNotFound) {
                asset = new Asset();
            }
            return asset;
        }

        /// <summary>
        /// Looks up assets by tracking number. The numbers are inserted into the filter exactly as
        /// given, so any quoting must already be in the strings, e.g. "'A1'" and "'B2'" give
        /// "tracking_number in ('A1', 'B2') and type=" followed by the enum's int value. No retry,
        /// short timeout.
        /// </summary>
        public static async Task<List<Asset>> GetAssets(IEnumerable<string> trackingNumbers, CollectionType type) {
            var commaSeparated = string.Join(", ", trackingNumbers);
            var filter = string.Format("tracking_number in ({0}) and type={1}", commaSeparated, (int)type);
            var dataList = await GetAssets(filter, null, -1, -1, false, Timeout.SHORT);
            return dataList;
        }

        /// <summary>
        /// Generic asset query through GetEntity. The body is parsed whatever the status, and the
        /// result is null when it is empty or cannot be parsed. The elapsed time is logged in every
        /// case.
        /// </summary>
        public static async Task<List<Asset>> GetAssets(string filter=null, string sort = null, int page = -1, int limit = -1, bool doRetry = true, Timeout timeout = Timeout.DEFAULT) {
            var startTime = DateTime.Now;
            List<Asset> dataList = null;
            string entity = "asset";
            var response = await GetEntity(entity, filter, sort, page, limit, doRetry, timeout);
            var content = response.Data;
            if (!string.IsNullOrEmpty(content)) {
                try {
                    Assets assets = Assets.Deserialize(content);
                    dataList = assets.Items;
                } catch (Exception ex) {
                    Logger.Log("ServiceClient.GetAssets", LogSeverity.Error, "Error deserializing assets json", ex);
                }
            }
            Logger.LogTimeTaken(startTime, "TIME_GET_ASSETS");
            return dataList;
        }

        /// <summary>
        /// Lists contacts. The entity already carries a query, so GetEntity joins any filter with
        /// "&amp;", e.g. "contact?location_delimiter=...&amp;filter=...". Returns null on an empty
        /// or unparsable body.
        /// </summary>
        public static async Task<List<Contact>> GetContacts(string filter = null, string sort = null, int page = -1, int limit = -1) {
            List<Contact> dataList = null;
            string entity = "contact?location_delimiter=" + Contact.LOCATION_DELIMITER;
            var response = await GetEntity(entity, filter, sort, page, limit);
            var content = response.Data;
            if(!string.IsNullOrEmpty(content)) {
                try {
                    Contacts contacts = Contacts.Deserialize(content);
                    dataList = contacts.Items;
                } catch(Exception ex) {
                    Logger.Log("ServiceClient.GetContacts", LogSeverity.Error, "Error deserializing contacts json", ex);
                }
            }
            return dataList;
        }

        /// <summary>
        /// Lists package alerts through GetEntity; returns null on an empty or unparsable body.
        /// </summary>
        public static async Task<List<AssetAlert>> GetAssetAlerts(string filter = null, string sort = null, int page = -1, int limit = -1) {
            List<AssetAlert> dataList = null;
            string entity = "package_alert";
            var response = await GetEntity(entity, filter, sort, page, limit);
            var content = response.Data;
            if (!string.IsNullOrEmpty(content)) {
                try {
                    AssetAlerts alerts = AssetAlerts.Deserialize(content);
                    dataList = alerts.Items;
                } catch (Exception ex) {
                    Logger.Log("ServiceClient.GetAssetAlerts", LogSeverity.Error, "Error deserializing asset alerts json", ex);
                }
            }
            return dataList;
        }

        /// <summary>
        /// Lists locations, passing the contact location delimiter as a query value so any filter
        /// is joined with "&amp;". Returns null on an empty or unparsable body.
        /// </summary>
        public static async Task<List<Location>> GetLocations(string filter = null, string sort = null, int page = -1, int limit = -1) {
            List<Location> dataList = null;
            string entity = "location?delimiter=" + Contact.LOCATION_DELIMITER;
            var response = await GetEntity(entity, filter, sort, page, limit);
            var content = response.Data;
            if (!string.IsNullOrEmpty(content)) {
                try {
                    Locations locations = Locations.Deserialize(content);
                    dataList = locations.Items;
                } catch (Exception ex) {
                    Logger.Log("ServiceClient.GetContacts", LogSeverity.Error, "Error deserializing contacts json", ex);
                }
            }
            return dataList;
        }

        /// <summary>
        /// Fetches one contact without retry and with a short timeout; returns null on an empty or
        /// unparsable body.
        /// </summary>
        public static async Task<Contact> GetContact(int id) {
            Contact contact = null;
            var response = await ServiceClient.GetEntity(string.Format("contact/{0}", id), null, null, -1, -1, false, Timeout.SHORT);
            var content = response.Data;
            if (!string.IsNullOrEmpty(content)) {
                try {
                    contact = Contact.Deserialize(content);
                } catch (Exception ex) {
                    Logger.Log("ServiceClient.GetContact", LogSeverity.Error, "Error deserializing contact json", ex);
                }
            }
            return contact;
        }

        /// <summary>
        /// Resolves a scanned barcode. The Package flag is checked first, so a type with both flags
        /// takes the package path only. Package decoding always yields at least one Decode; asset
        /// tracking wraps a single asset in an Assets. Returns null when neither flag is set or the
        /// request fails.
        /// </summary>
        public static async Task<Assets> DecodeBarcode(string barcode, CollectionType type = CollectionType.Package) {
            Logger.Log("ServiceClient.DecodeBarcode", LogSeverity.Verbose, "Barcode: {0}, type: {1}", barcode, type);
            Assets assets = null;
            try {
                // Escaping makes the barcode safe as one path segment; if escaping throws, the raw
                // barcode is used.
                barcode = Uri.EscapeDataString(barcode);
            } catch (Exception ex) {
                Logger.Log(LogSeverity.Error, "Error: UriFormatException in Uri.EscapeDataString: Barcode: " + barcode, ex);
            }

            if (type.HasFlag(CollectionType.Package)) {
                var entity = string.Format("decode/{0}", barcode);
                var response = await GetEntity(entity, null, null, -1, -1, false, Timeout.SHORT);
                var content = response.Data;
                if (response.IsSuccess && !string.IsNullOrEmpty(content)) {
                    assets = Assets.Deserialize(content);
                    // When the server returns no decodes, a single Decode holding the escaped
                    // barcode as its tracking number is added, so callers always have at least one
                    // entry.
                    if (assets.Decodes.Count == 0) {
                        var decode = new Decode();
                        decode.TrackingNumber = barcode;
                        assets.Decodes = new List<Decode>();
                        assets.Decodes.Add(decode);
                    }
                }
            } else if (type.HasFlag(CollectionType.Asset)) {
                var entity = string.Format("asset/track/{0}?type={1}", barcode, (int)type);
                var response = await GetEntity(entity, null, null, -1, -1, false, Timeout.SHORT);
                if (response != null) {
                    var content = response.Data;
                    if (response.IsSuccess && !string.IsNullOrEmpty(content)) {
                        var asset = Asset.Deserialize(content);
                        if (asset != null) {
                            assets = new Assets();
                            assets.Items.Add(asset);
                        }
                    }
                }
            }

            Logger.Log("ServiceClient.DecodeBarcode", LogSeverity.Verbose, "Finish");
                return assets;
        }

		/// <summary>
		/// Loads decode formats and then all decode fields, attaching each field to the format with
		/// the matching DecodeFormatId. If the formats request fails, the result is an empty list;
		/// if only the fields request fails, the formats are returned without that assignment.
		/// </summary>
		public static async Task<List<DecodeFormat>> GetDecodeFormats() {
            var list = new List<DecodeFormat>();
            var response = await GetEntity("decode_format", null, null, -1, -1, true, Timeout.DEFAULT);
            if (response.IsSuccess) {
                list = DecodeFormats.DeserializeItems(response.Data);
                response = await GetEntity("decode_field", null, null, -1, -1, true, Timeout.DEFAULT);
                if (response.IsSuccess) {
                    var fields = DecodeFields.DeserializeItems(response.Data);
                    foreach (var format in list) {
                        format.DecodeFields = fields.FindAll(o => o.DecodeFormatId == format.DecodeFormatId);
                    }
                }
            }
            return list;
		}

		/// <summary>
		/// Saves an asset, choosing the route by state. A rear-locker asset goes as a PUT to
		/// asset/rear_load, and this takes precedence even when the asset is already on the server.
		/// Another asset already on the server goes as a PUT to asset/{AssetID}. A new asset goes
		/// as a POST to asset?reconcile. All three send the locker session cookie.
		/// </summary>
		public static async Task<ServiceResponse> SaveAsset(Asset asset) {
			string hostUrl = g.Settings.HostURL;
            string json = asset.Serialize();
            string assetString = "asset";
			string url;
			Method method;
            if (asset.IsOnServer || asset.IsRearLocker) {
                if (asset.IsRearLocker)
                {
                    assetString = "asset/rear_load";
                    url = string.Format("{0}/{1}", hostUrl, assetString);
                }
                else
                    url = string.Format("{0}/{1}/{2}", hostUrl, assetString, asset.AssetID);

                method = Method.PUT;
			} else {
                url = string.Format("{0}/{1}?reconcile", hostUrl, assetString);
                method = Method.POST;
			}
            var response = await ServiceHelper.PostWithRetry(url, json, method, ServiceHelper.DataType.JSON, true, Timeout.DEFAULT_AUTO_INCREMENT, null, g.LockerSessionCookie);
			return response;
		}

		/// <summary>
		/// Posts user feedback as JSON with retry.
		/// </summary>
		public static async Task<ServiceResponse> SubmitFeedback(Feedback feedback) {
            string hostUrl = g.Settings.HostURL;
            string json = feedback.Serialize();
            string url = string.Format("{0}/{1}", hostUrl, "feedback");
            Method method = Method.POST;
            var response = await ServiceHelper.PostWithRetry(url, json, method);
            return response;
		}

		/// <summary>
		/// Creates or updates a contact, both with "?reconcile". A null or negative ContactID means
		/// a new contact sent as a POST to contact; otherwise it is a PUT to contact/{ContactID}.
		/// The first URL assignment is always replaced in one of the branches.
		/// </summary>
		public static async Task<ServiceResponse> SaveContact(Contact contact) {
			string hostUrl = g.Settings.HostURL;
			string json = contact.Serialize();
			string entity = "contact";
            string url = hostUrl + "/" + entity;
			Method method;
            if (contact.ContactID == null || contact.ContactID < 0) { //No contactid, save as new
                url = hostUrl + "/" + entity + "?reconcile";
				method = Method.POST;
			} else {
                url = string.Format("{0}/{1}/{2}?reconcile", hostUrl, entity, contact.ContactID);
				method = Method.PUT;
			}
            var response = await ServiceHelper.PostWithRetry(url, json, method);
            return response;
		}

		/// <summary>
		/// Undeletes a record by sending a PATCH with is_deleted set to 0 to entity/{id}.
		/// </summary>
		public static async Task<ServiceResponse> RestoreEntity(string entity, int id) {
			string hostUrl = g.Settings.HostURL;
			string url = string.Format("{0}/{1}/{2}", hostUrl, entity, id);
			string json = GetRestoreEntityJson(id);
            var response = await ServiceHelper.PostWithRetry(url, json, Method.PATCH);
                return response;
		}

        /// <summary>
        /// Asks the server for a fresh auth token by posting a LoginInfo built with its
        /// parameterless constructor to the mobile refresh endpoint.
        /// </summary>
        public static async Task<ServiceResponse> RefreshAuthToken() {
			string hostUrl = g.Settings.HostURL;
            string url = string.Format("{0}/{1}", hostUrl, "refresh_token?mobile");
            var info = new LoginInfo();
			string body = info.Serialize();
            var response = await ServiceHelper.PostWithRetry(url, body, Method.POST);
			return response;
		}

		/// <summary>
		/// Doubled braces are literal braces in string.Format, so id 42 gives { "id": 42,
		/// "is_deleted": 0 }.
		/// </summary>
		public static string GetRestoreEntityJson(int id) {
			return string.Format("{{ \"id\": {0}, \"is_deleted\": 0 }}", id);
		}

		/// <summary>
		/// Counts matching records, with the filter placed in the URL as given. Returns -1 when the
		/// request fails, so callers can tell failure from a real count of 0. A body without a
		/// "count" field throws here rather than being caught.
		/// </summary>
		public static async Task<int> GetEntityCount(string entity, string filter) {
			string hostUrl = g.Settings.HostURL;
			int count = 0;
			string url = string.Format("{0}/{1}/count?filter={2}", hostUrl, entity, filter);
            var response = await ServiceHelper.GetWithRetry(url);
            if (response.IsSuccess) {
                var jsonObject = Util.ParseJsonExcludingNulls(response.Data) as JObject;
                count = jsonObject["count"].ToObject<int>();
                Logger.Log("ServiceClient.GetEntityCount", LogSeverity.Verbose, "Entity {0}, count: {1}", entity, count);
			} else {
				count = -1;
			}
			return count;
		}

        /// <summary>
        /// Uploads signature image bytes for an asset as a JPEG post to signature/{assetID}.
        /// </summary>
        public static async Task<ServiceResponse> SaveSignature(int assetID, byte[] imageBytes) {
            string hostUrl = g.Settings.HostURL;
            string url = string.Format("{0}/{1}/{2}", hostUrl, "signature", assetID);
            Method method = Method.POST;
            var response = await ServiceHelper.Post(url, imageBytes, method, ServiceHelper.DataType.JPEG);
            return response;
        }

		/// <summary>
		/// Uploads a photo for an asset as a JPEG post to image/{assetID}.
		/// </summary>
		public static async Task<ServiceResponse> SaveAssetImage(int assetID, byte[] imageBytes) {
            string hostUrl = g.Settings.HostURL;
            string url = string.Format("{0}/{1}/{2}", hostUrl, "image", assetID);
            Method method = Method.POST;
            var response = await ServiceHelper.Post(url, imageBytes, method, ServiceHelper.DataType.JPEG);
            return response;
		}
        
        /// <summary>
        /// Deletes an image by appending the given value after the image route on HostURL.
        /// </summary>
        public static async Task<ServiceResponse> DeleteAssetImage(string imageurl) {
            string hostUrl = g.Settings.HostURL;
            string url = string.Format("{0}/{1}/{2}", hostUrl, "image", imageurl);
            var response = await ServiceHelper.Delete(url);
	    return response;
        }

        /// <summary>
        /// Requests a password-reset email from the HorizonApiUrl service rather than HostURL. The
        /// web reset page URL is URL-encoded so it can travel as one query value. The email is
        /// serialized as a JSON string literal, and the current locale is sent under two separate
        /// headers.
        /// </summary>
        public static async Task<ServiceResponse> SendForgotPasswordEmail(string email) {
            string horizonApiUrl = g.Settings.HorizonApiUrl;
            string horizonClientId = g.Settings.HorizonClientId;
            string horizonBasicAuthToken = g.Settings.HorizonBasicAuthToken;
            string webUrl = g.Settings.WebURL;
            string resetWebUrl = string.Format("{0}/{1}", webUrl, "#/uam_resetPassword");
            resetWebUrl = WebUtility.UrlEncode(resetWebUrl);
            var json = JsonConvert.SerializeObject(email);
            var locale = g.Settings.Locale.Replace("-", "_");
            var url = string.Format(horizonApiUrl + "/users/password/email?passwordResetUrl=" + resetWebUrl + "&clientId=" + horizonClientId);
            var headers = new Dictionary<string, string>(2) { { ServiceHelper.FOUNDATION_APP_LOCALE_HEADER, g.Settings.Locale }, { ServiceHelper.LOCALE_HEADER, g.Settings.Locale } };
            var response = await ServiceHelper.PostWithRetry(url, json, Method.POST, ServiceHelper.DataType.JSON, true, Timeout.DEFAULT, headers);
            return response;
        }

        /// <summary>
        /// Uploads this device's info as a PUT to device/{DeviceID}, without retry and with a short
        /// timeout; the first URL assignment is replaced by the one with the device id.
        /// </summary>
        public static async Task<ServiceResponse> UploadDeviceInfo(DeviceInfo deviceInfo) {
            var hostUrl = g.Settings.HostURL;
            var json = deviceInfo.Serialize();
            var entity = "device";
            var url = string.Format("{0}/{1}", hostUrl, entity);
            //Post to device entity
            url = string.Format("{0}/{1}/{2}", hostUrl, entity, deviceInfo.DeviceID);
            Method method = Method.PUT;
            var response = await ServiceHelper.PostWithRetry(url, json, method, ServiceHelper.DataType.JSON, false, Timeout.SHORT);
            return response;
        }
    }
}

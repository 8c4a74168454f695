/*
 * Handles sign-in, sign-out and session-token upkeep against the shared global state reached
 * through g. LoginServer either reuses a stored Okta refresh token or falls back to a full Okta
 * username/password login. ParseLoginResponse then copies the tokens, user id and metadata from
 * the response onto the User, which is saved and made current through SaveSettings.
 * SetUserAuthTokenExpiryTime derives the expiry and next-refresh times from Settings.MaxIdleTime,
 * and RefreshUserAuthToken either renews the token or schedules a retry. Logout and
 * ClearUserAuthToken reset the global settings and in-memory tokens, while the remaining methods
 * report device info and list or prune locally stored users.
 */
using PCLCrypto;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Packages;
using FensaZo.Shared.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public static class AccountManager
    {
        /// <summary>
        /// Every access goes through Data.Instance, so all methods here read and write one
        /// process-wide settings and user state.
        /// </summary>
        public static Data g { get { return Data.Instance; } } //Global

        /// <summary>
        /// This is an old method. This will not work for okta enabled views
        /// </summary>
        public static bool LoginLocal(string username, string password)
        {
            Logger.Log(nameof(AccountManager) + "." + nameof(LoginLocal), LogSeverity.Info, "Start");
            bool success = false;

            // Authentication is purely local: the SHA-256 hash of the typed password must equal
            // the stored User.Password, with no server call.
            string hashedPwd = Hash.GetHash(password, HashAlgorithm.Sha256);
            User user = DataManager.GetUser(username);
            if (user != null && user.Password == hashedPwd)
            {
                user.LoginTime = DateTime.UtcNow;
                // Marks the user as logged in and makes them g.CurrentUser.
                SaveSettings(user, true);
                success = true;
            }
            Logger.Log(nameof(AccountManager) + "." + nameof(LoginLocal), LogSeverity.Verbose, "Finish {0}", success);
            return success;
        }

        public async static Task<ServiceResponse> LoginServer(string username, string password)
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            bool success = false;
            ServiceResponse loginResponse = new ServiceResponse();

            // A null result means no stored user, so a blank User is built; its empty UserName and
            // refresh token make the check at 57 fail, forcing the full Okta login.
            User user = DataManager.GetUser(username);

            if (user == null)
            {
                Logger.Log(LogSeverity.Info, "User " + username + " not found in DB. Adding one.");
                user = new User();
            }

            g.SupportCode = null;

            bool doOktaLogin = true;

            DateTime startTime = DateTime.Now;
            // The refresh-token path needs a stored username, a stored refresh token and a
            // matching password hash; otherwise doOktaLogin stays true.
            if (Util.HasValue(user.UserName) && Util.HasValue(user.OktaRefreshToken))
            {
                if (user.Password == Hash.GetHash(password, HashAlgorithm.Sha256))
                {
                    // User authenticated, try login with okta refresh token to get auth_token
                    loginResponse = await ServiceClient.Ping();
                    // If the ping fails, Login is skipped and the ping's response decides the rest
                    // of the flow.
                    if (loginResponse.IsSuccess)
                    {
                        loginResponse = await ServiceClient.Login(user.OktaRefreshToken);
                    }
                    if (loginResponse.IsSuccess)
                    {
                        doOktaLogin = false;
                    }
                    else if (loginResponse.IsNotFound || loginResponse.IsForbidden || loginResponse.IsTimeout) // Okta Validation is returning 404 status with 'User not found' message
                    {
                        // NotFound, Forbidden and Timeout also suppress the full Okta login, so
                        // that failing response is returned as is; any other failure, such as
                        // Unauthorized, falls through to LoginOkta with the typed credentials.
                        doOktaLogin = false;
                    }
                }
            }

            if (doOktaLogin)
            {
                loginResponse = await ServiceClient.LoginOkta(username, password);
            }


            if (loginResponse.IsSuccess)
            {
                ParseLoginResponse(loginResponse, user, g.Settings);

                // On clock skew the user is neither saved nor made current, but the response is
                // still returned with IsTimeOutOfSync set for the caller.
                if (SyncManager.IsTimeOutOfSync(user.LoginTime, DateTime.UtcNow))
                {
                    Logger.Log(LogSeverity.Error, $"DEVICE_TIME_OUT_OF_SYNC Server: {user.LoginTime}, Device: {DateTime.UtcNow}");
                    loginResponse.IsTimeOutOfSync = true;
                }
                else if (user.UserID != 0)
                {
                    // Reached only when the server supplied a nonzero UserID; storing the username
                    // and hash lets LoginLocal and the refresh-token check at 57 match on later
                    // logins.
                    user.UserName = username;
                    user.Password = Hash.GetHash(password, HashAlgorithm.Sha256);
                    SaveUser(user);
                    SaveSettings(user, true);

                    SetUserAuthTokenExpiryTime();
                }
            }
            else if (loginResponse.IsUnauthorized)
            {
                // Login unsuccessful, clear local password.
                Logger.Log(LogSeverity.Info, "Validation failed. Clear local password.");
                // With both cleared, the next LoginServer for this user cannot take the
                // refresh-token path and must do a full Okta login.
                user.Password = null;
                user.OktaRefreshToken = null;
                // only a user who signed in here has a row (keyed by the server's user id) to clear
                if (user.ID != 0)
                    SaveUser(user);
            }

            if (loginResponse.IsSuccess)
            {
                // Valid Login
                Logger.Track("Login", NameValue.SubscriptionID(g.Settings.SubscriptionID), startTime: startTime);
            }

            Logger.Log(LogSeverity.Verbose, $"Finish {success}");

            return loginResponse;
        }

        public static void Logout()
        {
            // These flags make the next session sync and reload app settings from the server;
            // settings are persisted before the in-memory caches are emptied.
            g.Settings.SignalLogout = true;
            g.Settings.IsLoggedIn = false;
            g.Settings.LoggedInUser = null;
            g.Settings.IsSyncRequired = true;
            g.Settings.IsLoadAppSettingsFromServerRequired = true;
            g.PlannedMaintenance.ShowMaintenanceAlert = false;
            g.PlannedMaintenance.EndDate = DateTime.UtcNow;
            g.SaveSettings();
            g.Layouts.Clear();
            g.LockerBanks.Clear();
            g.UserSettings.Clear();

            // Only the current user's in-memory auth and access tokens are dropped; the Okta
            // refresh token and the stored row are left as they are.
            ClearUserAuthToken();
        }

        /// <summary>
        /// Each header value is applied only when present, so a missing header keeps whatever the
        /// User already held.
        /// </summary>
        private static void ParseLoginResponse(ServiceResponse loginResponse, User user, Setting setting)
        {
            if (loginResponse.Headers != null)
            {
                var oktaRefreshToken = ServiceHelper.GetResponseHeader(loginResponse.Headers, ServiceHelper.OKTA_REFRESH_TOKEN_HEADER);
                if (oktaRefreshToken != null)
                {
                    SetUserOktaRefreshToken(user, oktaRefreshToken);
                }

                var authToken = ServiceHelper.GetCookie(loginResponse, ServiceHelper.AUTH_TOKEN_HEADER);
                if (authToken != null)
                {
                    SetUserAuthToken(user, authToken);
                }

                var accessToken = ServiceHelper.GetCookie(loginResponse, ServiceHelper.ACCESS_TOKEN_HEADER);
                if (accessToken != null)
                {
                    SetUserAccessToken(user, accessToken);
                }

                var userID = ServiceHelper.GetResponseHeader(loginResponse.Headers, ServiceHelper.USER_ID_HEADER);
                if (userID != null)
                {
                    int id = 0;
                    // An unparsable header leaves id at 0, so the user's ID becomes 0 rather than
                    // keeping its old value.
                    Int32.TryParse(userID, out id);
                    user.ID = id;
                }
            }

            // Metadata is processed even when there are no headers; if processing fails, the
            // response status is set to InternalServerError.
            user.Metadata = loginResponse.Data;
            bool isSuccess = user.ProcessMetadata();
            if (!isSuccess)
            {
                loginResponse.StatusCode = HttpStatusCode.InternalServerError;
            }
            setting.RecipientsLimitCount = user.MaxRecipients;

            Logger.Log($"{nameof(AccountManager)}.{nameof(ParseLoginResponse)}", LogSeverity.Info, "Max Recipient Count: {0}", setting.RecipientsLimitCount);
        }

        public static int PendingExpiryDays()
        {
            // The cast truncates toward zero, so 2.9 days gives 2 and -0.5 days gives 0;
            // g.CurrentUser must be set.
            double dateDiff = (g.CurrentUser.AccountExpiryDate - DateTime.UtcNow).TotalDays;
            return (int)dateDiff;
        }

        private static void SaveSettings(User user, bool isLoggedIn)
        {
            // g.CurrentUser is assigned only after the settings are saved.
            g.Settings.LoggedInUser = user.UserName;
            g.Settings.SubscriptionID = user.SubscriptionID;
            g.Settings.IsLoggedIn = isLoggedIn;
            g.SaveSettings();
            g.CurrentUser = user;
        }

        public static int SaveUser(User user)
        {
            return DataManager.SaveUser(user);
        }

        public static void SetUserOktaRefreshToken(User user, string refreshToken)
        {
            user.OktaRefreshToken = refreshToken;
        }

        public static void SetUserAuthToken(User user, string authToken)
        {
            user.AuthToken = authToken;
        }

        public static void SetUserAccessToken(User user, string accessToken)
        {
            user.AccessToken = accessToken;
        }

        public static void ClearUserAuthToken()
        {
            if (g.CurrentUser != null)
            {
                g.CurrentUser.AuthToken = null;
                g.CurrentUser.AccessToken = null;
            }
        }

        public static void ClearAllUserTokens()
        {
            // Builds a set clause that nulls the auth token and the Okta refresh token, and the
            // filter "1=1" applies it to every stored user.
            string fields = User.AuthTokenPropertyName + "=null, " + User.OktaRefreshTokenPropertyName + "=null";
            string filter = "1=1";
            DataManager.UpdateItems<User>(fields, filter, null);
        }

        public static async Task RefreshUserAuthToken(User user)
        {
            Logger.Log(LogSeverity.Info, "Start");
            // Logs Start before the null check, so a null user still leaves a log entry but makes
            // no server call.
            if (user == null) return;

            ServiceResponse response = await ServiceClient.RefreshAuthToken();
            if (response.IsSuccess)
            {
                var authToken = ServiceHelper.GetCookie(response, ServiceHelper.AUTH_TOKEN_HEADER);
                var accessToken = ServiceHelper.GetCookie(response, ServiceHelper.ACCESS_TOKEN_HEADER);
                if (authToken != null)
                {
                    Logger.Log(LogSeverity.Info, "SAVE_NEW_AUTH_TOKEN ********");
                    SetUserAuthToken(user, authToken);
                    SetUserAuthTokenExpiryTime();
                    SaveSettings(user, true);
                    SaveUser(user);
                    Logger.Track("AuthTokenRefresh");
                }
                else
                {
                    // When the server succeeds but sends no auth cookie, a retry is scheduled
                    // after a tenth of MaxIdleTime, with a floor of 900 seconds. For example,
                    // MaxIdleTime 3600 gives 360, raised to 900 seconds, while 18000 gives 1800
                    // seconds.
                    g.Settings.AuthTokenNextRefreshTime = DateTime.UtcNow.AddSeconds(Math.Max(g.Settings.MaxIdleTime / 10, 900));
                    Logger.Log(LogSeverity.Info, $@"Next refresh: {g.Settings.AuthTokenNextRefreshTime}");
                    Logger.Log(LogSeverity.Error, "ERR_AUTHTOKEN_NOT_FOUND_IN_RESPONSE authToken not found in response cookie headers");
                    Logger.Track("AuthTokenRefresh.Error", "AuthTokenNotFoundInResponse");
                }
            }
            else if (response.IsUnauthorized)
            {
                // Only a flag is raised here; acting on SignalLogout is left to whoever reads it.
                g.Settings.SignalLogout = true;
            }
            else
            {
                Logger.Log(LogSeverity.Error, $@"ERR_REFRESH_AUTHTOKEN {response.StatusCode} {response.ErrorMessage}");
                Logger.Track("AuthTokenRefresh.Error", response.StatusCode.ToString());
            }
        }

        public static void SetUserAuthTokenExpiryTime()
        {
            g.Settings.AuthTokenLastRefreshTime = DateTime.UtcNow;
            // With MaxIdleTime 7200, the token expires in 7200 seconds and the next refresh is due
            // in min(1800, 3600) = 1800 seconds. With 28800 the refresh is capped at 3600 seconds,
            // so for positive values it comes before expiry.
            g.Settings.AuthTokenExpiryTime = DateTime.UtcNow.AddSeconds(g.Settings.MaxIdleTime);
            g.Settings.AuthTokenNextRefreshTime = DateTime.UtcNow.AddSeconds(Math.Min(g.Settings.MaxIdleTime / 4, 3600));
            Logger.Log(LogSeverity.Info, $@"AuthTokenExpiryTime: {g.Settings.AuthTokenExpiryTime}");
            Logger.Log(LogSeverity.Info, $@"CurrentTime: {DateTime.UtcNow}");
            Logger.Log(LogSeverity.Info, $@"AuthTokenNextRefreshTime: {g.Settings.AuthTokenNextRefreshTime}");
        }

        public static async Task UploadDeviceInfo()
        {
            // Uploads are throttled by NextUploadDeviceInfoTime; a failed upload does not advance
            // it, so the next call retries at once.
            if (g.NextUploadDeviceInfoTime < DateTime.UtcNow)
            {
                var deviceInfo = AccountManager.GetDeviceInfo(addCustomProperties: true);
                var response = await ServiceClient.UploadDeviceInfo(deviceInfo);
                if (response.IsSuccess)
                {
                    //Minimum Throttling Control is 2 minutes
                    g.NextUploadDeviceInfoTime = DateTime.UtcNow.AddSeconds(120);
                }
            }
        }

        /// <summary>
        /// Gathers identifiers and versions from g.Device and g.Settings; LastLogin is null when no
        /// user is current.
        /// </summary>
        public static DeviceInfo GetDeviceInfo(bool addCustomProperties = false)
        {
            DeviceInfo deviceInfo = new DeviceInfo();
            IDevice device = g.Device;

            deviceInfo.DeviceID = device.ShortDeviceID;
            deviceInfo.Model = device.Model;
            deviceInfo.LastLogin = (g.CurrentUser == null) ? null : (DateTime?)g.CurrentUser.LoginTime;
            deviceInfo.LastSuccessfulSync = g.Settings.LastSyncDate;
            deviceInfo.AppVersion = g.Settings.AppVersion;
            deviceInfo.OsVersion = device.OsVersion;

            if (addCustomProperties)
            {
                deviceInfo.CustomProperty.LastAutoTrackingNumber = g.Settings.LastAutoTrackingNumber;
            }
            else
            {
                // When custom properties are not requested, the object carries no custom section
                // at all.
                deviceInfo.CustomProperty = null;
            }
            return deviceInfo;
        }

        public static List<string> GetRecentUsers()
        {
            List<User> aList = DataManager.GetUsers();
            // Keeps only users who have logged in at least once (LoginTime after Util.InitialDate)
            // and have a username.
            aList = aList.FindAll(o => o.LoginTime > Util.InitialDate && Util.HasValue(o.UserName));
            List<string> output = aList.Select(o => o.UserName).ToList<string>();

            return output;
        }

        internal static void DeleteOldRecentUsers()
        {
            // The cutoff is today's local midnight converted to UTC, minus 30 days. Users whose
            // LoginTime ticks fall below it are deleted, so a login 31 days ago is removed and one
            // from yesterday is kept.
            DateTime archiveDate = Util.SetTimeToMidnight(DateTime.Now);
            archiveDate = archiveDate.ToUniversalTime();
            archiveDate = archiveDate.AddDays(-30);
            string filter = $"LoginTime<{archiveDate.Ticks}";
            DataManager.DeleteUsersByFilter(filter);
        }
    }
}

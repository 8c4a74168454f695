/*
 * Holds two in-memory lists of name/value settings on Data.Instance: app-wide ones stored under
 * UserID 0, and those of the current user. Both lists are loaded and saved through DataManager.
 * Plain lookups match names exactly. Setters update an existing entry or append a new one, and
 * they flag the entry dirty when it is added or its value changes, so the save methods write only
 * changed rows unless told otherwise. ProcessAppSettings reads each known app setting with
 * case-insensitive matching, falling back to a default. It writes each value back into the app
 * list and converts it into typed values on g.Settings. It needs CurrentUser to be set, and its
 * step order matters because some conversions read values set by earlier ones.
 */
using FensaZo.Shared.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public static class SettingManager
    {
        public const string USER_SETTING = "user_setting";
        public const string APP_SETTING = "app_setting";

        /// <summary>
        /// Stem for recent-item settings; RecentItemManager appends "_" and the field type to it.
        /// </summary>
        public const string USER_SETTING_RECENT_PREFIX = "recent";
        public const string USER_SETTING_SHOW_TAB_PREFIX = "mobile_workflow_show_tab";
        public const string USER_SETTING_SELECTED_TAB_PREFIX = "mobile_workflow_selected_tab";
        public const string USER_SETTING_SELECTED_LOCKER_TAB_PREFIX = "mobile_locker_selected_tab";
        public const string USER_SETTING_STICKY_LOCATION_PREFIX = "mobile_workflow_sticky_location";
        public const string USER_SETTING_HERO_GOT_IT_WORKFLOW_PREFIX = "mobile_workflow_hero_got_it";
        public const string USER_SETTING_SEARCH_LOCATION_HINT_GOT_IT = "search_location_hint_got_it";
        public const string USER_SETTING_HOME_HERO_MESSAGE_GOT_IT_VERSION_PREFIX = "mobile_home_hero_message_got_it_version";
        public const string USER_SETTING_HERO_MOBILE_PRINT_LABEL_GOT_IT = "mobile_print_label_got_it";
        public const string USER_SETTING_MANIFEST_FILTER = "mobile_manifest_filter";


        /// <summary>
        /// Each name below is paired with a _DEFAULT constant that ProcessAppSettings uses when the
        /// list has no such setting; all values stay strings until the Set... methods parse them.
        /// </summary>
        public const string APP_SETTING_EMAIL_NOTIFICATIONS = "email_notifications";
        public const string APP_SETTING_EMAIL_NOTIFICATIONS_DEFAULT = "true";
        public const string APP_SETTING_SESSION_TIMEOUT_MOBILE = "session_timeout_mobile";
        public const string APP_SETTING_SESSION_TIMEOUT_DEFAULT = "1440";
        public const string APP_SETTING_ILP_SESSION_TIMEOUT_MOBILE = "sp360_token_refresh_timeout";
        public const string APP_SETTING_ILP_SESSION_TIMEOUT_DEFAULT = "30";
        public const string PREFILL_DELIVER_TO_FIELD_SETTING = "prefill_deliver_to_field_mobile";
        public const string PREFILL_DELIVER_TO_FIELD_SETTING_DEFAULT = "1";
        public const string SIGNATURE_DELIVERY_SETTING = "signature_delivery_mobile";
        /// <summary>
        /// Signature, picture and scan ID delivery each take a required, optional or save_only
        /// value; signature defaults to optional, picture and scan ID to save_only.
        /// </summary>
        public const string SIGNATURE_DELIVERY_SETTING_DEFAULT = "signature_optional";
        public const string SIGNATURE_DELIVERY_SETTING_REQUIRED = "signature_required";
        public const string SIGNATURE_DELIVERY_SETTING_OPTIONAL = "signature_optional";
        public const string SIGNATURE_DELIVERY_SETTING_SAVE_ONLY = "save_only";
        public const string PICTURE_DELIVERY_SETTING = "picture_delivery_mobile";
        public const string PICTURE_DELIVERY_SETTING_DEFAULT = "save_only";
        public const string PICTURE_DELIVERY_SETTING_REQUIRED = "picture_required";
        public const string PICTURE_DELIVERY_SETTING_OPTIONAL = "picture_optional";
        public const string PICTURE_DELIVERY_SETTING_SAVE_ONLY = "save_only";
        public const string SCANID_DELIVERY_SETTING = "scanID_delivery_mobile";
        public const string SCANID_DELIVERY_SETTING_DEFAULT = "save_only";
        public const string SCANID_DELIVERY_SETTING_REQUIRED = "scanID_required";
        public const string SCANID_DELIVERY_SETTING_OPTIONAL = "scanID_optional";
        public const string SCANID_DELIVERY_SETTING_SAVE_ONLY = "save_only";
        public const string RECEIVE_PACKAGE_IN_DELIVERY = "delivery_allow_receive";
        public const string RECEIVE_PACKAGE_IN_DELIVERY_DEFAULT = "1";
        public const string APP_SETTING_SYNC_ASSET_DAYS_MOBILE = "mobile_allow_days_package";
        public const string APP_SETTING_SYNC_ASSET_DAYS_MOBILE_DEFAULT = "30";
        public const string APP_SETTING_QUICK_RECIEVE_FORM_RECIPIENT = "quick_receive_form_recipient";
        /// <summary>
        /// The default is the four-letter text "null", not a null reference; the quick receive
        /// setters compare against this text to choose a built-in field definition.
        /// </summary>
        public const string APP_SETTING_QUICK_RECIEVE_FORM_RECIPIENT_DEFAULT = "null";
        public const string APP_SETTING_QUICK_RECIEVE_FORM_SENDER = "quick_receive_form_sender";
        public const string APP_SETTING_QUICK_RECIEVE_FORM_SENDER_DEFAULT = "null";
        public const string APP_SETTING_RECIPIENT_LOCATION_ENABLED = "locations_setting_enabled";
        public const string APP_SETTING_RECIPIENT_LOCATION_ENABLED_DEFAULT = "1";
        public const string APP_SETTING_PACKAGE_LOCATION_ENABLED = "package_location_setting_enabled";
        public const string APP_SETTING_PACKAGE_LOCATION_ENABLED_DEFAULT = "0";
        public const string APP_SETTING_RECIPIENT_FILTERING_ALLOW_ALL_LOCATIONS = "recipient_filtering_allow_all_locations";
        public const string APP_SETTING_RECIPIENT_FILTERING_ALLOW_ALL_LOCATIONS_DEFAULT = "1";
        public const string APP_SETTING_PACKAGE_CHECKPOINT_ENABLED = "package_checkpoint_setting_enabled";
        public const string APP_SETTING_PACKAGE_CHECKPOINT_ENABLED_DEFAULT = "0";
        public const string APP_SETTING_SIGNATURE_PACKAGE_CHECKPOINT = "package_checkpoint_signature_mobile";
        /// <summary>
        /// Checkpoints have their own third value, no_signature, which is also the default.
        /// </summary>
        public const string APP_SETTING_SIGNATURE_PACKAGE_CHECKPOINT_DEFAULT = "no_signature";
        public const string APP_SETTING_GENERATE_TRACKING_NUMBER = "generate_tracking_number";
        public const string APP_SETTING_GENERATE_TRACKING_NUMBER_DEFAULT = "0";
        public const string APP_SETTING_UNIQUE_ID_SETTING_ENABLED = "unique_id_setting_enabled";
        public const string APP_SETTING_UNIQUE_ID_SETTING_ENABLED_DEFAULT = "0";
        public const string SIGNATURE_CHECKPOINT_SETTING_REQUIRED = "signature_required";
        public const string SIGNATURE_CHECKPOINT_SETTING_OPTIONAL = "signature_optional";
        public const string SIGNATURE_CHECKPOINT_SETTING_NO_SIGNATURE = "no_signature";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_RECEIVE = "mobile_print_label_receive";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_QUICK_RECEIVE = "mobile_print_label_quick_receive";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_EDIT = "mobile_print_label_edit";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_SIZE = "mobile_print_label_size";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_PRIMARY_FIELD = "mobile_print_label_primary_field";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_CUSTOM_FIELDS = "mobile_print_label_additional_fields";
        /// <summary>
        /// The receive, quick receive and edit label settings all default to this off value.
        /// </summary>
        public const string APP_SETTING_MOBILE_PRINT_LABEL_DEFAULT = "off";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_AUTO = "auto";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_MANUAL = "manual";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_OFF = "off";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_SIZE_2_by_2 = "two_by_two";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_SIZE_3_by_2 = "three_by_two";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_SIZE_4_by_2 = "four_by_two";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_PRIMARY_FIELD_DEFAULT = "name";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_PRIMARY_FIELD_NAME = "name";
        public const string APP_SETTING_MOBILE_PRINT_LABEL_PRIMARY_FIELD_LOCATION = "recipient_location";
        public const string APP_SETTING_SIGNATURE_ASSET = "asset_signature_mobile";
        public const string APP_SETTING_SIGNATURE_ASSET_DEFAULT = "signature_optional";
        public const string SIGNATURE_ASSET_SETTING_REQUIRED = "signature_required";
        public const string SIGNATURE_ASSET_SETTING_OPTIONAL = "signature_optional";
        public const string SIGNATURE_ASSET_SETTING_SAVE_ONLY = "save_only";
        public const string APP_SETTING_LOCKERS_ENABLED = "lockers_setting_enabled";
        public const string APP_SETTING_LOCKERS_ENABLED_DEFAULT = "0";
        public const string APP_SETTING_LOCKERS_ILP_ENABLED = "lockers_ilp";
        public const string APP_SETTING_LOCKERS_ILP_ENABLED_DEFAULT = "0";

        /// <summary>
        /// All setting lists and typed values live on the shared Data.Instance, reached through
        /// this property.
        /// </summary>
        private static Data g { get { return Data.Instance; } }

        public static void LoadAppSettings()
        {
            // App-wide settings are the rows stored with UserID 0.
            string where = "UserID=0";
            // Replaces the whole list, so changes not yet saved in the previous list are dropped.
            g.AppSettings = DataManager.GetItems<NameValueSetting>(where);
        }
        public static async Task SaveAppSettings(bool saveOnlyIfDirty = true)
        {
            // With saveOnlyIfDirty false, every app setting is selected, not just changed ones.
            List<NameValueSetting> dirtySettings = g.AppSettings.FindAll(o => o.IsDirty || !saveOnlyIfDirty);
            foreach (NameValueSetting nv in dirtySettings)
            {
                // Flags are cleared before the await, so if SaveItems throws, these entries
                // already count as clean.
                nv.IsDirty = false;
                // Stamped with 0 so the rows are saved as app-wide settings and LoadAppSettings
                // finds them again.
                nv.UserID = 0;
            }
            // Unlike SaveUserSettings, this calls SaveItems even when nothing was selected.
            await DataManager.SaveItems<NameValueSetting>(dirtySettings);
        }

        public static void SetAppSettingsIsDirty(bool isDirty)
        {
            //If clean/anonymous, we want to force the app settings to resync so clear the isdirty flag
            //and save back to database.  That way the next time the user logs in we will check the settings
            //if they differ between the device and the server
            foreach (NameValueSetting nv in g.AppSettings)
            {
                // Passing true makes the next dirty-only SaveAppSettings write every entry.
                nv.IsDirty = isDirty;
            }
        }

        public static void LoadUserSettings()
        {
            // The current user's ID is bound as a parameter, so g.CurrentUser must be set before
            // this runs.
            string where = "UserID=?";
            object[] args = new object[] { g.CurrentUser.UserID };
            g.UserSettings = DataManager.GetItems<NameValueSetting>(where, args);
        }
        public static async Task SaveUserSettings(bool saveOnlyIfDirty = true)
        {
            // Same selection rule as SaveAppSettings: only dirty entries, or all of them when
            // saveOnlyIfDirty is false.
            List<NameValueSetting> dirtySettings = g.UserSettings.FindAll(o => o.IsDirty || !saveOnlyIfDirty);
            foreach (NameValueSetting nv in dirtySettings)
            {
                nv.IsDirty = false;
                // Each saved row is stamped with whoever is the current user at save time.
                nv.UserID = g.CurrentUser.UserID;
            }
            // An empty selection skips the DataManager call.
            if (dirtySettings.Any())
            {
                await DataManager.SaveItems<NameValueSetting>(dirtySettings);
            }
        }
        public static void SetUserSettingsIsDirty(bool isDirty)
        {
            //If clean/anonymous, we want to force the app settings to resync so clear the isdirty flag
            //and save back to database.  That way the next time the user logs in we will check the settings
            //if they differ between the device and the server
            foreach (NameValueSetting nv in g.UserSettings)
            {
                // Passing true forces the next dirty-only SaveUserSettings to write every user
                // setting.
                nv.IsDirty = isDirty;
            }
        }

        public static string GetUserSetting(string name, string defaultValue = null)
        {
            string value = GetSetting(g.UserSettings, name);
            // The default replaces only a missing setting or a null value; a stored empty string
            // is returned as is. Example: with no "recent_X" entry and a default of "[]", the
            // result is "[]".
            if (value == null && defaultValue != null)
                value = defaultValue;
            return value;

        }
        public static NameValueSetting SetUserSetting(string name, string value)
        {
            // Returns the list entry, which is the existing object when the name is already
            // present.
            return SetSetting(g.UserSettings, name, value);
        }
        public static NameValueSetting SetUserSetting(NameValueSetting setting)
        {
            // When the name is new, the passed object itself joins the list; otherwise only its
            // Value is copied onto the existing entry.
            return SetSetting(g.UserSettings, setting);
        }

        public static string GetAppSetting(string name)
        {
            // There is no default here: a missing app setting yields null.
            return GetSetting(g.AppSettings, name);
        }
        public static NameValueSetting SetAppSetting(string name, string value)
        {
            return SetSetting(g.AppSettings, name, value);
        }
        public static NameValueSetting SetAppSetting(NameValueSetting setting)
        {
            return SetSetting(g.AppSettings, setting);
        }

        private static string GetSetting(List<NameValueSetting> settings, string name)
        {
            string value = null;
            // Exact, case-sensitive match returning the first entry with this name; LookupSetting
            // ignores case instead.
            NameValueSetting setting = settings.Find(o => o.Name.Equals(name));
            if (setting != null)
                value = setting.Value;
            return value;

        }
        private static NameValueSetting SetSetting(List<NameValueSetting> settings, string name, string value)
        {
            // This temporary object is kept only when the name is new; otherwise it is discarded
            // after its value is copied.
            NameValueSetting setting = new NameValueSetting(name, value);
            return SetSetting(settings, setting);
        }
        /// <summary>
        /// Shared by every Set... method: find by exact name, add when missing, copy the value, and
        /// flag dirty on add or change.
        /// </summary>
        private static NameValueSetting SetSetting(List<NameValueSetting> settings, NameValueSetting setting)
        {
            bool add = false;
            // A null setting becomes an entry with an empty name and a null value, which is then
            // found or added like any other.
            if (setting == null)
            {
                setting = new NameValueSetting(string.Empty, null);
            }
            // For a new name, the caller's object becomes the list member, so later changes made
            // through that reference show in the list.
            NameValueSetting item = settings.Find(o => o.Name.Equals(setting.Name));
            if (item == null)
            {
                item = setting;
                add = true;
                item.IsDirty = true;
            }
            // String inequality compares contents. Example: an entry "a"="1" set to "2" turns
            // dirty; setting "2" again leaves the flag as it was.
            if (item.Value != setting.Value)
                item.IsDirty = true;

            item.Value = setting.Value;

            if (add)
            {
                settings.Add(item);
            }
            return item;

        }

        /// <summary>
        /// Runs every app setting through LookupSetting and a converter into g.Settings, once per
        /// pass; several converters also read g.CurrentUser.
        /// </summary>
        public static void ProcessAppSettings()
        {
            DateTime start = DateTime.Now;
            List<NameValueSetting> settings = g.AppSettings;
            // The ILP locker flag and the ILP timeout are processed before the session timeout,
            // because SetTimeoutSettings reads both.
            NameValueSetting nv = LookupSetting(settings, APP_SETTING_LOCKERS_ILP_ENABLED, APP_SETTING_LOCKERS_ILP_ENABLED_DEFAULT);
            SetILPLockerEnabledSettings(nv.Value);

            nv = LookupSetting(settings, APP_SETTING_ILP_SESSION_TIMEOUT_MOBILE, APP_SETTING_ILP_SESSION_TIMEOUT_DEFAULT);
            SetILPTimeoutSettings(nv.Value);

            nv = LookupSetting(settings, APP_SETTING_SESSION_TIMEOUT_MOBILE, APP_SETTING_SESSION_TIMEOUT_DEFAULT);
            SetTimeoutSettings(nv.Value);

            nv = LookupSetting(settings, APP_SETTING_EMAIL_NOTIFICATIONS, APP_SETTING_EMAIL_NOTIFICATIONS_DEFAULT);
            SetEmailNotificationSettings(nv.Value);
            nv = LookupSetting(settings, PREFILL_DELIVER_TO_FIELD_SETTING, PREFILL_DELIVER_TO_FIELD_SETTING_DEFAULT);
            SetDeliverToSettings(nv.Value);
            nv = LookupSetting(settings, RECEIVE_PACKAGE_IN_DELIVERY, RECEIVE_PACKAGE_IN_DELIVERY_DEFAULT);
            SetReceiveAtDeliverySettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_SYNC_ASSET_DAYS_MOBILE, APP_SETTING_SYNC_ASSET_DAYS_MOBILE_DEFAULT);
            SetAssetOnMobileSetting(nv.Value);

            //PoD/ProofofDelivery settings
            ProofofDeliverySettings(settings);

            nv = LookupSetting(settings, APP_SETTING_QUICK_RECIEVE_FORM_RECIPIENT, APP_SETTING_QUICK_RECIEVE_FORM_RECIPIENT_DEFAULT);
            SetQuickRecieveFormRecipientSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_QUICK_RECIEVE_FORM_SENDER, APP_SETTING_QUICK_RECIEVE_FORM_SENDER_DEFAULT);
            SetQuickRecieveFormSenderSettings(nv.Value);

            // Recipient and package location flags must be set before the allow-all-locations
            // step, which reads them.
            nv = LookupSetting(settings, APP_SETTING_RECIPIENT_LOCATION_ENABLED, APP_SETTING_RECIPIENT_LOCATION_ENABLED_DEFAULT);
            SetRecipientLocationEnabledSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_PACKAGE_LOCATION_ENABLED, APP_SETTING_PACKAGE_LOCATION_ENABLED_DEFAULT);
            SetPackageLocationEnabledSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_RECIPIENT_FILTERING_ALLOW_ALL_LOCATIONS, APP_SETTING_RECIPIENT_FILTERING_ALLOW_ALL_LOCATIONS_DEFAULT);
            SetRecipientFilteringAllowAllLocationsSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_PACKAGE_CHECKPOINT_ENABLED, APP_SETTING_PACKAGE_CHECKPOINT_ENABLED_DEFAULT);
            SetPackageCheckpointEnabledSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_SIGNATURE_PACKAGE_CHECKPOINT, APP_SETTING_SIGNATURE_PACKAGE_CHECKPOINT_DEFAULT);
            SetSignatureCheckpointSettings(nv.Value);

            nv = LookupSetting(settings, APP_SETTING_SIGNATURE_ASSET, APP_SETTING_SIGNATURE_ASSET_DEFAULT);
            SetSignatureAssetSettings(nv.Value);

            nv = LookupSetting(settings, APP_SETTING_GENERATE_TRACKING_NUMBER, APP_SETTING_GENERATE_TRACKING_NUMBER_DEFAULT);
            SetGenerateTrackingNumberSettings(nv.Value);
            // The three label mode settings share the off default, and a missing label size falls
            // back to two by two.
            nv = LookupSetting(settings, APP_SETTING_MOBILE_PRINT_LABEL_RECEIVE, APP_SETTING_MOBILE_PRINT_LABEL_DEFAULT);
            SetMobilePrintLabelReceiveSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_MOBILE_PRINT_LABEL_QUICK_RECEIVE, APP_SETTING_MOBILE_PRINT_LABEL_DEFAULT);
            SetMobilePrintLabelQuickReceiveSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_MOBILE_PRINT_LABEL_EDIT, APP_SETTING_MOBILE_PRINT_LABEL_DEFAULT);
            SetMobilePrintLabelEditSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_MOBILE_PRINT_LABEL_SIZE, APP_SETTING_MOBILE_PRINT_LABEL_SIZE_2_by_2);
            SetMobilePrintLabelSizeSettings(nv.Value);
            nv = LookupSetting(settings, APP_SETTING_MOBILE_PRINT_LABEL_PRIMARY_FIELD, APP_SETTING_MOBILE_PRINT_LABEL_PRIMARY_FIELD_DEFAULT);
            SetMobilePrintLabelPrimaryFieldSettings(nv.Value);
            // A missing custom-field list defaults to the JSON text "[]", which parses to an empty
            // list.
            nv = LookupSetting(settings, APP_SETTING_MOBILE_PRINT_LABEL_CUSTOM_FIELDS, "[]");
            SetMobilePrintLabelCustomFieldsSettings(nv.Value);

            nv = LookupSetting(settings, APP_SETTING_LOCKERS_ENABLED, APP_SETTING_LOCKERS_ENABLED_DEFAULT);
            SetLockerEnabledSettings(nv.Value);

            nv = LookupSetting(settings, APP_SETTING_UNIQUE_ID_SETTING_ENABLED, APP_SETTING_UNIQUE_ID_SETTING_ENABLED_DEFAULT);
            SetUniqueIDEnabledSettings(nv.Value);


            // Logs the time taken since the start of this pass.
            Logger.LogTimeTaken(start);
        }

        /// <summary>
        /// Takes any list to search, but LookupSetting writes its results into g.AppSettings, not
        /// into the list passed here.
        /// </summary>
        public static void ProofofDeliverySettings(List<NameValueSetting> settings)
        {
            NameValueSetting nv = LookupSetting(settings, SIGNATURE_DELIVERY_SETTING, SIGNATURE_DELIVERY_SETTING_DEFAULT);
            SetSignatureDeliverySettings(nv.Value);
            nv = LookupSetting(settings, PICTURE_DELIVERY_SETTING, PICTURE_DELIVERY_SETTING_DEFAULT);
            SetPictureDeliverySettings(nv.Value);
            nv = LookupSetting(settings, SCANID_DELIVERY_SETTING, SCANID_DELIVERY_SETTING_DEFAULT);
            SetScanIDDeliverySettings(nv.Value);
        }

        private static NameValueSetting LookupSetting(List<NameValueSetting> settings, string name, string defaultValue)
        {
            NameValueSetting nv = null;
            if (settings != null)
            {
                // Case-insensitive match, unlike GetSetting; a null list counts as no match.
                nv = settings.Find(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            if (nv == null)
            {
                // A setting absent from the list is built here with its default value.
                nv = new NameValueSetting(name, defaultValue);
            }
            // A default built above is appended to g.AppSettings and flagged dirty, so a later
            // SaveAppSettings stores it; a found entry matches itself by exact name, so its value
            // and flag stay unchanged.
            SetAppSetting(nv);
            return nv;
        }

        private static void SetTimeoutSettings(string value)
        {
            int minutes = (g.Settings.ILPLockerEnabled) ? g.Settings.ILPMaxIdleTime : 1440;
            int.TryParse(value, out minutes);
            // Example: the default "1440" minutes gives 86,400 seconds.
            int seconds = minutes * 60;
            Logger.Log(LogSeverity.Info, string.Format("Timeout set to: {0} seconds", seconds));
            g.Settings.MaxIdleTime = seconds;
        }

        private static void SetILPTimeoutSettings(string value)
        {
            int minutes = 5;   // different default since this generally should not be exceeded - gets refreshed
            int.TryParse(value, out minutes);
            // Example: the default "30" minutes gives 1,800 seconds.
            int seconds = minutes * 60;
            Logger.Log(LogSeverity.Info, string.Format("ILP Timeout set to: {0} seconds", seconds));
            g.Settings.ILPMaxIdleTime = seconds;
        }

        private static void SetEmailNotificationSettings(string value)
        {
            g.Settings.EmailNotifications = Util.ParseBool(value);
        }

        private static void SetRecipientLocationEnabledSettings(string value)
        {
            bool server_setting = Util.ParseBool(value);
            // The server switch turns the feature on only when the current user also has the
            // recipient location service; both must hold.
            g.Settings.RecipientLocationEnabled = server_setting && g.CurrentUser.HasRecipientLocationService;
        }

        private static void SetPackageLocationEnabledSettings(string value)
        {
            bool server_setting = Util.ParseBool(value);
            // Same rule as for recipient locations, here with the user's package location service.
            g.Settings.PackageLocationEnabled = server_setting && g.CurrentUser.HasPackageLocationService;
        }

        private static void SetRecipientFilteringAllowAllLocationsSettings(string value)
        {
            //If both recipient and package locations are not enabled then we do not need to consider advanced setting
            bool allowAllLocations = true;
            // Reads the two flags set earlier in ProcessAppSettings. Example: with recipient
            // locations on and package locations off, the result is true even for a stored "0".
            if (g.Settings.RecipientLocationEnabled && g.Settings.PackageLocationEnabled)
            {
                allowAllLocations = Util.ParseBool(value);
            }
            g.Settings.RecipientFilteringAllowAllLocations = allowAllLocations;

        }
        private static void SetUniqueIDEnabledSettings(string value)
        {
            bool uniqueIDSettingEnabled = Util.ParseBool(value);
            g.Settings.ContactUniqueIDEnabled = uniqueIDSettingEnabled;

        }
        private static void SetPackageCheckpointEnabledSettings(string value)
        {
            bool server_setting = Util.ParseBool(value);
            // Same server-and-user rule, here with the package checkpoint service.
            g.Settings.PackageCheckpointEnabled = server_setting && g.CurrentUser.HasPackageCheckpointService;
        }
        private static void SetDeliverToSettings(string value)
        {
            g.Settings.PrefillDeliverToField = Util.ParseBool(value);
        }

        private static void SetReceiveAtDeliverySettings(string value)
        {
            g.Settings.ReceivePackageAtDelivery = Util.ParseBool(value);
        }

        private static void SetAssetOnMobileSetting(string value)
        {
            g.Settings.SyncAssetDays = Util.ParseInt(value);

            //Set Images to flow to last half of the asset day setting
            g.Settings.SyncImageDays = g.Settings.SyncAssetDays / 2;
            // The image window is half the asset days by integer division: 30 gives 15, and 31
            // also gives 15; the first-time window equals the asset days.
            g.Settings.SyncAssetDaysFirstTime = g.Settings.SyncAssetDays;
        }

        private static void SetSignatureDeliverySettings(string value)
        {
            // Kept as the raw server string, such as "signature_optional", with no check against
            // the known constants.
            g.Settings.SignatureDeliveryValue = value;
        }

        private static void SetPictureDeliverySettings(string value)
        {
            g.Settings.PictureDeliveryValue = value;
        }
        private static void SetScanIDDeliverySettings(string value)
        {
            g.Settings.ScanIDDeliveryValue = value;
        }

        private static void SetSignatureCheckpointSettings(string value)
        {
            // Also kept as the raw string; the checkpoint default is "no_signature".
            g.Settings.SignatureCheckpointValue = value;
        }
        private static void SetSignatureAssetSettings(string value)
        {
            g.Settings.SignatureAssetValue = value;
        }
        private static void SetGenerateTrackingNumberSettings(string value)
        {
            g.Settings.GenerateTrackingNumber = Util.ParseBool(value);
        }

        private static void SetQuickRecieveFormRecipientSettings(string value)
        {
            FieldDef recipient = null;
            // The "null" text selects a built-in definition that is hidden, not retained and
            // filled from 2D data; any other value is parsed as a serialized FieldDef.
            if (value == APP_SETTING_QUICK_RECIEVE_FORM_RECIPIENT_DEFAULT)
            {
                recipient = new FieldDef()
                {
                    Display = false,
                    RetainLastEntry = false,
                    UseDataFrom2D = true
                };

            }
            else
            {
                recipient = FieldDef.Deserialize(value);
            }
            g.Settings.QuickReceiveRecipient = recipient;
        }
        private static void SetQuickRecieveFormSenderSettings(string value)
        {
            FieldDef sender = null;
            // Same sentinel rule as for the recipient field.
            if (value == APP_SETTING_QUICK_RECIEVE_FORM_SENDER_DEFAULT)
            {
                sender = new FieldDef()
                {
                    Display = false,
                    RetainLastEntry = false,
                    UseDataFrom2D = true
                };
            }
            else
            {
                sender = FieldDef.Deserialize(value);
            }
            g.Settings.QuickReceiveSender = sender;
        }

        private static void SetMobilePrintLabelReceiveSettings(string value)
        {
            g.Settings.MobilePrintLabelReceiveValue = value;
        }

        private static void SetMobilePrintLabelQuickReceiveSettings(string value)
        {
            g.Settings.MobilePrintLabelQuickReceiveValue = value;
        }
        private static void SetMobilePrintLabelEditSettings(string value)
        {
            g.Settings.MobilePrintLabelEditValue = value;
        }

        private static void SetMobilePrintLabelPrimaryFieldSettings(string value)
        {
            g.Settings.MobilePrintLabelPrimaryField = value;
        }
        private static void SetMobilePrintLabelSizeSettings(string value)
        {
            g.Settings.MobilePrintLabelSize = value;
        }
        private static void SetMobilePrintLabelCustomFieldsSettings(string value)
        {
            // Starts empty, so a parse failure leaves an empty list instead of the previous value.
            List<int> fieldIDs = new List<int>();
            try
            {
                fieldIDs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(value);
            }
            catch (Exception x)
            {
                //Exception in parsing, continue with default
                Logger.Log(LogSeverity.Exception, "Error deserializing Print settings for label additional fields", x);
            }
            g.Settings.MobilePrintLabelCustomFields = fieldIDs;
        }
        private static void SetLockerEnabledSettings(string value)
        {
            g.Settings.LockerEnabled = Util.ParseBool(value);
        }
        private static void SetILPLockerEnabledSettings(string value)
        {
            g.Settings.ILPLockerEnabled = Util.ParseBool(value);
        }
    }
}

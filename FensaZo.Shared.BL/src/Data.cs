/*
 * Holds the app's process-wide state in one lazily created instance: settings, the signed-in user,
 * lookup lists, the current layout and asset, and device services. LoadSettings must run before
 * anything reads Settings, because the constructor leaves Settings null; it reads the stored
 * setting and user, applies defaults, then loads and processes app settings. The dropdown helpers
 * search the lookup lists by display text or by value and turn them into name lists and positions.
 * The counter properties increment and persist settings on every read, and the form helpers step
 * through the current layout's visible controls in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Input;
using FensaZo.Shared.BL.Models;

namespace FensaZo.Shared.BL
{
    public class Data
    {
        static Data instance = null;
        /// <summary>
        /// Creates the single instance on first read and returns that same object afterwards, so
        /// all callers share one set of state.
        /// </summary>
        public static Data Instance
        {
            get
            {
                if (instance == null)
                    instance = new Data();

                return instance;
            }
        }

        #region Properties

        public Object HomeViewModelInstance { get; set; }
        public PageResults PageResult { get; set; }
        public Setting Settings { get; set; }
        public List<NameValueSetting> AppSettings { get; set; }
        public List<NameValueSetting> UserSettings { get; set; }
        public List<LockerBank> LockerBanks { get; set; }
        public List<LockerBank> EnabledLockerBanks { get; set; }
        public List<AssetAlert> ActiveAssetAlerts { get; set; }
        public List<ReserveLocker> AvailabledReserveLockers { get; set; }
        public List<ReserveLocker> Lockers { get; set; }
        public List<LockerBank> SelectedLockerBanks { get; set; }
        public ReserveLocker SelectedRearLocker { get; set; }
        public Cookie LockerSessionCookie { get; set; }

        public DateTime NextUploadDeviceInfoTime { get; set; }
        public float DisplayDensity { get; set; }
        public User CurrentUser { get; set; }
        public List<Layout> Layouts { get; set; }
        public ManifestFilterOption ManifestOption { get; set; }
        public Dictionary<int, List<DropdownData>> DataSources { get; set; }
        public List<DropdownData> Carriers { get; set; }
        public List<DropdownData> CarriersWithDeleted { get; set; }
        public List<DropdownData> Statuses { get; set; }
        public List<DropdownData> Events { get; set; }
        public List<DecodeFormat> DecodeFormats { get; set; }
        public List<FensaZo.Shared.BL.Models.CustomField> CustomFields { get; set; }
        public List<Asset> CurrentAssetGroup { get; set; }
        public List<ImageItem> ScanHelpImages { get; set; }
        public Decode CurrentDecode { get; set; }
        public ZXing.Result LastScanResult { get; set; }
        public ZXing.Result ScanResult { get; set; }
        public Asset CurrentAsset { get; set; }
        public DropdownData CurrentSelectedItem { get; set; }
        public LayoutControl CurrentLayoutControl { get; set; }
        public LayoutControl FirstControlInForm { get; set; }
        public LayoutControl LastControlInForm { get; set; }
        public Layout CurrentLayout { get; set; }
        public CollectionType CurrentCollectionType { get; set; }
        public WorkFlowType CurrentWorkFlowType { get; set; }
        public FormState CurrentFormState { get; set; }
        public DropdownData CurrentSigner { get; set; }
        public DropdownData CurrentReceipient { get; set; }
        public List<ImageItem> Images { get; set; }
        public ImageItem ProofOfDeliveryImage { get; set; }
        public bool AppUpgradeRequired { get; set; }
        public MaintenanceAlert PlannedMaintenance { get; set; }
        public IFileService FileService { get; set; }
        public IDevice Device { get; set; }
        public DeviceInfo DeviceInfo { get; set; }
        public bool IsAppInForeground { get; set; }
        public bool IsLauncherAppInstalled { get; set; }
        public ICommand BarcodeScannedCommand { get; set; }
        public List<TempIdMap> TempIDs { get; set; }
        public List<AccountType> AccountTypes { get; set; }
        public string SupportCode { get; set; }

        //Flag to indicate locatino reminder dialog is either loggedin with 1 acount/created new account or logged in with multiple accounts
        public bool IsLocationReminderDialogClosed { get; set; }

        #region helper properties

        public bool IsLockerDefined
        {
            // Reads Settings and CurrentUser directly, so it throws if read before LoadSettings
            // has assigned Settings.
            get { return ((Settings.LockerEnabled || CurrentUser.HasILPLockerFeature || CurrentUser.HasAmericanLockerFeature) || CurrentUser.HasLuxerLockerFeature); }
        }

        public bool IsShowRearLockerOption
        {
            get { return IsLockerSupportedMarket; }
        }

        public bool IsLockerSupportedMarket
        {
            // Compares case-insensitively, so "us" or "Ca" also qualify; MarketCountry must be
            // non-null or Equals throws.
            get { return (CurrentUser.MarketCountry.Equals("US", StringComparison.InvariantCultureIgnoreCase) || CurrentUser.MarketCountry.Equals("CA", StringComparison.InvariantCultureIgnoreCase)); }
        }

        public bool IsHeroMessageDialogClosed { get; set; }

        public bool IsGroupDeliverSelected
        {
            get
            {
                // The && short-circuits, so CurrentLayout is only dereferenced when the workflow
                // is Deliver.
                return CurrentWorkFlowType == WorkFlowType.Deliver && CurrentLayout.HasGroupControls;
            }
        }
        public int MaxImagesInGroup { get; set; }
        public bool LoadLoginPage { get; set; }
        public bool IsPackageImages { get; set; }
        #endregion

        #endregion

        /// <summary>
        /// Pre-creates every list and the default user so callers can add to them or search them
        /// without null checks; Settings is deliberately not created here and stays null until
        /// LoadSettings.
        /// </summary>
        private Data()
        {
            this.Device = new DefaultDevice();
            this.CurrentUser = new User();
            this.AppSettings = new List<NameValueSetting>();
            this.UserSettings = new List<NameValueSetting>();
            Carriers = new List<DropdownData>();
            CarriersWithDeleted = new List<DropdownData>();
            Statuses = new List<DropdownData>();
            Events = new List<DropdownData>();
            this.CurrentAssetGroup = new List<Asset>();
            this.ScanHelpImages = new List<ImageItem>();
            this.CurrentSigner = new DropdownData();
            this.DecodeFormats = new List<DecodeFormat>();
            this.CustomFields = new List<FensaZo.Shared.BL.Models.CustomField>();
            this.Layouts = new List<Layout>();
            this.Images = new List<ImageItem>();
            this.DataSources = new Dictionary<int, List<DropdownData>>();
            this.TempIDs = new List<TempIdMap>();
            this.PlannedMaintenance = new MaintenanceAlert();
            this.ManifestOption = new ManifestFilterOption();
            this.LockerBanks = new List<LockerBank>();
            this.SelectedLockerBanks = new List<LockerBank>();
            EnabledLockerBanks = new List<LockerBank>();
            ActiveAssetAlerts = new List<AssetAlert>();
            AccountTypes = new List<AccountType>();
            LoadLoginPage = true;
        }

        #region LoadData

        public void LoadSettings()
        {
            // A missing stored setting is replaced by a fresh one rather than aborting, so the
            // rest of the method always has an object to work on.
            Setting setting = DataManager.GetSetting();
            if (setting == null)
            {
                Logger.Log("Data.LoadSettings", LogSeverity.Info, "Settings not found in local DB. Adding one.");
                setting = new Setting();
            }

            // ServerURL was set to null while upgrade, setting this value again to link to Sendsuite
            if (string.IsNullOrEmpty(setting.ServerURL))
            {
                setting.ServerURL = "https://tracking-commercial.example";
                setting.AccountType = "Commercial";
            }

            // Defaults are applied before the setting is published and before the log level and
            // environment are read from it, so those steps see the completed values.
            setting.SetSystemDefaults();
            Settings = setting;
            Logger.LogLevel = (LogSeverity)Settings.LogLevel;
            // The environment list is initialised before SetEnvironment, which is given the
            // setting's own stored Environment value.
            Setting.InitEnvironmentInfoList();
            setting.SetEnvironment(setting.Environment);

            string userName = Settings.LoggedInUser;
            // The user is looked up by the name saved in settings; an unknown or empty name falls
            // back to a blank User, so CurrentUser is never left null.
            CurrentUser = DataManager.GetUser(userName);
            if (CurrentUser == null)
                CurrentUser = new User();

            // App settings are loaded and then processed in that order, after Settings and
            // CurrentUser are in place.
            SettingManager.LoadAppSettings();
            SettingManager.ProcessAppSettings();
        }

        public void LoadAccountType()
        {
            if (AccountTypes == null)
                AccountTypes = new List<AccountType>();
            // Seeds the two account types only when the list is empty, so repeated calls do not
            // add duplicates.
            if (AccountTypes.Count == 0)
            {
                AccountTypes.Add(new AccountType("Commercial", "https://tracking-commercial.example"));
                AccountTypes.Add(new AccountType("Government", "https://tracking-government.example"));
            }
        }

        public void SaveSettings()
        {
            DataManager.SaveSettings(Settings);
        }

        public void SaveCurrentUser()
        {
            AccountManager.SaveUser(CurrentUser);
        }
        #endregion LoadData
        
        #region GetLists & DropDownData

        private AssetStatusRule GetStatusRuleID(CollectionType c, WorkFlowType w)
        {
            // Starts from the enum's zero value, which is what is returned for any combination not
            // matched below, such as Package with a workflow outside the four listed.
            AssetStatusRule ruleID = 0;
            if (c == CollectionType.Package && w == WorkFlowType.Receive)
                ruleID = AssetStatusRule.PackageReceive;
            else if (c == CollectionType.Package && w == WorkFlowType.Edit)
                ruleID = AssetStatusRule.PackageEdit;
            else if (c == CollectionType.Package && w == WorkFlowType.Checkpoint)
                ruleID = AssetStatusRule.PackageEdit;
            else if (c == CollectionType.Package && w == WorkFlowType.Deliver)
                ruleID = AssetStatusRule.PackageDeliver;
            else if (c == CollectionType.Asset)
                ruleID = AssetStatusRule.Asset;

            return ruleID;
        }

        public List<DropdownData> GetStatuses(AssetStatusRule ruleID)
        {
            int id = (int)ruleID;
            // DisplayText4 holds the rule number as text; a null DisplayText4 marks a status that
            // belongs to every rule. For a rule whose value is 3, items tagged "3" or untagged are
            // kept. FindAll returns a new list, so the result can be changed without touching
            // Statuses.
            List<DropdownData> list = Statuses.FindAll(o => o.DisplayText4 == id.ToString() || o.DisplayText4 == null);
            return list;
        }

        public List<DropdownData> GetStatuses(CollectionType c, WorkFlowType w)
        {
            AssetStatusRule ruleID = GetStatusRuleID(c, w);
            List<DropdownData> list = GetStatuses(ruleID);
            return list;
        }

        private void JoinNamesInList(List<DropdownData> list)
        {
            foreach (DropdownData item in list)
            {
                // Folds the three name parts into DisplayText1 and blanks the other two, changing
                // the list's items in place.
                item.DisplayText1 = Contact.JoinName(item.DisplayText1, item.DisplayText2, item.DisplayText3);
                item.DisplayText2 = string.Empty;
                item.DisplayText3 = string.Empty;
            }
        }

        public List<string> GetNames(List<DropdownData> list)
        {
            // Keeps the source order, so an index into this name list matches the same index in
            // the DropdownData list.
            List<string> textList = list.Select(o => o.DisplayText1).ToList<string>();
            return textList;
        }

        public int GetPosition(List<string> list, string text)
        {
            // Returns -1 when the text is absent; only the first of any duplicate names is found.
            int position = list.IndexOf(text);
            return position;
        }

        public string GetName(List<DropdownData> list, int? id)
        {
            string name = string.Empty;
            // Gives an empty string, not null, when no item has the given Value.
            DropdownData data = list.Find(o => o.Value == id);
            if (data != null)
                name = data.DisplayText1;
            return name;
        }

        public DropdownData GetDropDownData(List<DropdownData> list, string name)
        {
            // Matches on exact display text and takes the first match; a miss returns a new empty
            // DropdownData rather than null.
            DropdownData data = list.Find(o => o.DisplayText1 == name);
            if (data == null)
                data = new DropdownData();
            return data;
        }

        public int GetPosition(List<DropdownData> list, int id)
        {
            // When nothing matches, Find gives null and IndexOf returns -1, provided the list
            // itself holds no null entries.
            DropdownData item = list.Find(o => o.Value == id);
            int position = list.IndexOf(item);
            return position;
        }
        #endregion GetLists & DropDownData

        #region Get UniqueID & AutoTrackingNumber
        public int NextUniqueID
        {
            get
            {
                // Every read of this property consumes an ID and writes settings, so reading it
                // just to inspect it skips a number. For example, with LastUniqueID at 41 it
                // returns 42 and stores 42.
                int id = ++Settings.LastUniqueID;
                SaveSettings();
                return id;
            }
        }

        public int NextAutoTrackingNumber
        {
            get
            {
                // Works like NextUniqueID but also sets NextUploadDeviceInfoTime to the current
                // UTC time before saving, so the new upload time is persisted together with the
                // new counter.
                int num = ++Settings.LastAutoTrackingNumber;
                NextUploadDeviceInfoTime = DateTime.UtcNow;
                SaveSettings();
                return num;
            }
        }
        #endregion Get UniqueID & AutoTrackingNumber

        #region Get Form Controls

        public LayoutControl GetNextLayoutControl(LayoutControl currentControl)
        {
            LayoutControl nextControl = null;
            // Visible controls are rebuilt on each call from the current layout, so changes to
            // IsHidden take effect immediately.
            List<LayoutControl> visibleControls = GetVisibleControls();
            int index = visibleControls.IndexOf(currentControl);
            // Returns null when the current control is last or not among the visible controls. For
            // visible [A, B, C] with C current, the index is 2, which is not below 2, so the
            // result is null.
            if (index >= 0 && index < visibleControls.Count - 1)
            {
                nextControl = visibleControls[index + 1];
                // A following control without a UI object ends navigation here; it is not skipped
                // over to reach a later control.
                if (nextControl.UiObject == null)
                    nextControl = null;
            }
            return nextControl;
        }

        public List<LayoutControl> GetVisibleControls()
        {
            // Requires CurrentLayout to be set; the original order of MobileControls is kept, and
            // that order defines first and next.
            List<LayoutControl> mobileControls = this.CurrentLayout.MobileControls.FindAll(o => !o.IsHidden);
            return mobileControls;
        }

        public LayoutControl GetFirstLayoutControl()
        {
            LayoutControl layoutControl = null;
            List<LayoutControl> mobileControls = GetVisibleControls();
            // Returns null for a layout with no visible controls; unlike GetNextLayoutControl, it
            // does not check UiObject.
            if (mobileControls.Count > 0)
                layoutControl = mobileControls[0];
            return layoutControl;
        }

        #endregion Get Form Controls
    }
}

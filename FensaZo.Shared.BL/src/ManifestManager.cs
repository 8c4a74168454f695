/*
 * Loads and filters the assets shown in a manifest list, driven by a ManifestFilterOption kept on
 * the shared Data instance and persisted as a user setting. GetAssets turns the option's location,
 * received-date and sort choices into a where clause, an argument array and an ORDER BY expression
 * for DataManager. LoadUserOption restores the option from settings and SaveUserOption writes it
 * back. ResetLocationFilter saves its changes at once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public static class ManifestManager
    {

		static Data g { get { return Data.Instance; } }
		
        public static List<Asset> AssetsCache { get; set; }

        public static ManifestFilterOption Option { 
            get { return  Data.Instance.ManifestOption; } 
            private set {  Data.Instance.ManifestOption = value; } 
        }


        /// <summary>
        /// Loads every matching asset while ignoring the location filter, then copies each
        /// recipient's LocationID onto its asset. A missing recipient leaves RecipientLocationID
        /// null.
        /// </summary>
        public static async Task LoadAssetsCache(ManifestFilterOption option = null)
        {
            var startTime = System.DateTime.Now;
            option = option ?? Option;
            AssetsCache = await GetAssets(option, true);

            foreach (var asset in AssetsCache)
            {
                var recipient = ContactManager.GetContact(asset.RecipientID);
                asset.RecipientLocationID = recipient?.LocationID;
            }

            Logger.LogTimeTaken(startTime);
        }

        public static void LoadUserOption()
        {
            var setting = SettingManager.GetUserSetting("mobile_manifest_filter");            
            if (setting == null)
            {
                Option = new ManifestFilterOption();
            }
            else
            {
                Option = ManifestFilterOption.Deserialize(setting);
                // A saved sort on recipient location is reset to the default when that feature is
                // turned off in settings.
                if (Option.SortFieldName == "Recipient.LocationFullName" && !g.Settings.RecipientLocationEnabled)
                {
                    Option.SetDefaultSort();                    
                }
            }            
        }
        
        public static async Task SaveUserOption()
        {
            var optionJson = Option.Serialize();
            SettingManager.SetUserSetting("mobile_manifest_filter", optionJson);
            await SettingManager.SaveUserSettings(true);
        }

        /// <summary>
        /// Counts active filter groups, from 0 to 3: floors, buildings and a non-zero received-date
        /// range.
        /// </summary>
        public static void UpdateFilterCount()
        {
            Option.FilterCount = 0;
            if (!Util.IsEmpty(Option.Floors)) Option.FilterCount++;
            if (!Util.IsEmpty(Option.Buildings)) Option.FilterCount++;
            if (Option.ReceivedDateDays != 0) Option.FilterCount++;
        }

        public static async Task<List<Asset>> GetAssets(ManifestFilterOption option = null, bool ignoreLocationFilter = false)
		{
			var startTime = System.DateTime.Now;
			option = option ?? Option;
			
            // Three status IDs are excluded, and the asset type must equal the current layout's
            // collection type. The placeholders bind to args in that order, ending with the start
            // and end dates.
            string where = $"StatusID not in (?, ?, ?) and Asset.Type=? and Asset.IsDeleted=0 and CreatedAt between ? and ?";
            if (!ignoreLocationFilter)
            {
                // Floors take precedence over buildings, which are used only when no floor is
                // chosen.
                var locations = option.Floors;
                if (Util.IsEmpty(locations)) locations = option.Buildings;
                if (!Util.IsEmpty(locations))
                {
                    var q = new System.Text.StringBuilder();
                    foreach (var id in locations)
                    {
                        if (q.Length > 0) q.Append(" or ");
                        // LocationManager.ProcessLocationHierarchy writes Hierarchy as "[ 1 , 5 ,
                        // 12 ]", with a space on each side of every ID. The pattern "% 5 %"
                        // therefore matches 5 but not 15 or 50. A null entry selects assets whose
                        // recipient has no location.
                        q.Append(id != null ? $" RecipientLocation.Hierarchy like '% {id} %'" : " RecipientLocation.ID is null");
                    }
                    where += " and (" + q.ToString() + ")";
                }
            }

            var now = System.DateTime.UtcNow;
            var midnightToday = Util.SetTimeToMidnight(System.DateTime.Now).ToUniversalTime();
            var startDate = Util.InitialDate;
            var endDate = now;
            // Negative days set an end bound and positive days set a start bound, both counted
            // from local midnight today. For example, -1 gives items received before today, 1
            // gives today only, and 7 gives the last seven days including today.
            if (option.ReceivedDateDays != 0)
            {
                if (option.ReceivedDateDays < 0)
                {
                    endDate = midnightToday.AddDays(option.ReceivedDateDays + 1);
                }
                else
                {
                    startDate = midnightToday.AddDays(-option.ReceivedDateDays + 1);
                }

            }

            object[] args = new object[] { 104, 102, 105, (int)g.CurrentLayout.CollectionType, startDate, endDate  }; 
            string sortColumn = option.SortFieldName;
            string sortOrder = option.SortOrder == SortOrder.ASCENDING ? "asc" : "desc";
            string sortBy = null;
            if (Util.HasValue(sortColumn))
                sortBy = $"IFNULL({sortColumn}, '" + (sortOrder == "asc" ? "zzz" : " ") + "')";

            Logger.Log(LogSeverity.Debug, $"ReceivedDateDays: {option.ReceivedDateDays}, startDate: {startDate.ToLocalTime()}, endDate: {endDate.ToLocalTime()}, sort: {sortColumn} {sortOrder}");
            var assets = await DataManager.GetItemsAsync<Asset>(where, args, sortBy, sortOrder);
            Logger.Log(LogSeverity.Info, $"Assets count: {assets.Count}");

            Logger.LogTimeTaken(startTime);
            return assets;            
        }

        public static void SetOption(ManifestFilterOption option)
        {
            Option = option;
        }

        /// <summary>
        /// Clears both location filters and their display text, then saves the option so the change
        /// persists.
        /// </summary>
        public static async Task ResetLocationFilter()
        {
            Option.Buildings?.Clear();
            Option.BuildingsText = string.Empty;
            Option.Floors?.Clear();
            Option.FloorsText = string.Empty;
            await SaveUserOption();
        }
    }
}

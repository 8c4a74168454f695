/*
 * Gives the app one static entry point to its local database, with every method forwarding to
 * LocalDatabase and adding no state of its own. Generic members serve any IBusinessEntity, and
 * per-type wrappers cover users, settings, lockers, recent items, caches, popups, assets,
 * contacts, locations, layouts and logs. The upload helpers build the same pending-row predicate
 * for both listing and counting, and some bulk operations move work onto a pool thread with
 * Task.Factory.StartNew. EraseLocalData chains the per-type deletes into one wipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public static class DataManager
    {
        // Generic Methods:
        public static int GetCount<T>(string filter = null, object[] args = null) where T : IBusinessEntity, new()
        {
            // Passes filter and args straight through; both may be null, and any placeholders in
            // filter are matched to args by position.
            return LocalDatabase.CountTable<T>(filter, args);
        }

        //Generic save method
        public static int SaveItem<T>(T item) where T : IBusinessEntity
        {
            // Returns whatever int LocalDatabase.SaveItem gives back for the single item.
            return LocalDatabase.SaveItem<T>(item);
        }

        //Generic save method
        public static async Task<int> SaveItems<T>(IEnumerable<T> items) where T : IBusinessEntity
        {
            // Stays 0 when items is null or has no elements, so the database is not touched in
            // that case.
            int count = 0;
            if (items != null && items.Any())
            {
                // Runs the synchronous save on a pool thread and awaits it, so the caller's thread
                // is not blocked while the rows are written; the result is LocalDatabase's return
                // value.
                count = await Task.Factory.StartNew(() => LocalDatabase.SaveItems<T>(items));
            }
            return count;
        }

        //Generic get
        public static T GetItem<T>(int? id) where T : IBusinessEntity, new()
        {
            // The id is nullable and is handed on unchanged, so what a null id returns is decided
            // by LocalDatabase.
            return LocalDatabase.GetItem<T>(id);
        }

        public static List<T> GetItems<T>() where T : IBusinessEntity, new()
        {
            return LocalDatabase.GetItems<T>();
        }

        public static List<T> GetItems<T>(string filter, object[] args = null, string sort = null, 
            int? topN = default(int?)) where T : IBusinessEntity, new()
        {
            // Sort order is always "asc" here; callers needing another order use GetItemsAsync,
            // which passes sortOrder through.
            return LocalDatabase.GetItemsByFilterSort<T>(filter, args, sort, "asc", topN);
        }

        public async static Task<List<T>> GetItemsAsync<T>(string filter, object[] args = null,
            string sort = null, string sortOrder = null, int? topN = default(int?)) where T : IBusinessEntity, new()
        {
            // Same query as the synchronous overload but run on a pool thread; sortOrder may be
            // null, leaving the order to LocalDatabase.
            return await Task.Factory.StartNew(() => LocalDatabase.GetItemsByFilterSort<T>(filter, args, sort, sortOrder, topN));
        }

        public static List<T> GetItemsForUpload<T>(DateTime? modifiedAfter = default(DateTime?)) where T : IBusinessEntity, new()
        {
            // Selects rows with IsSyncPending set or with an ID of zero or below.
            var predicate = "IsSyncPending=1 or ID<=0";
            // The parentheses matter because SQL binds "and" tighter than "or": without them the
            // time limit would apply only to the ID<=0 branch. ModifiedAt is compared as raw
            // ticks, so ticks of 1000 give "(IsSyncPending=1 or ID<=0) and ModifiedAt>1000".
            if(modifiedAfter.HasValue) predicate = $"({predicate}) and ModifiedAt>{modifiedAfter.Value.Ticks}";

            // nameof keeps the sort column tied to the entity property, so a rename fails at
            // compile time instead of producing a bad query.
            const string sortColumn = nameof(Asset.ModifiedAt);

            // The filter has no placeholders, so no args are passed; the ticks value is already
            // embedded in the string.
            var items = LocalDatabase.GetItemsByFilterSort<T>(predicate, sortColumn: sortColumn);
            return items;
        }

        public static List<ImageItem> GetImagesForUpload(int assetID)
        {
            // Only pending rows of the given asset whose Type equals ImageType.Regular are
            // returned; there is no ID<=0 branch as in the generic upload query.
            var predicate = $"AssetID=? and Type=? and IsSyncPending=1";
            // Values bind to the two ? placeholders in order, so assetID fills AssetID and the
            // enum, cast to int, fills Type.
            var predicateParams = new object[] { assetID , (int)ImageType.Regular};
            const string sortColumn = nameof(ImageItem.ModifiedAt);

            // Sorted by ModifiedAt with the order left to LocalDatabase's default.
            var items = LocalDatabase.GetItemsByFilterSort<ImageItem>(predicate, predicateParams, sortColumn: sortColumn);
            return items;
        }

        public static int GetItemsCountForUpload<T>(DateTime? modifiedAfter = default(DateTime?)) where T : IBusinessEntity, new()
        {
            // Must stay identical to the predicate in GetItemsForUpload, or counts reported before
            // an upload will not match the rows that are then fetched.
            var predicate = "IsSyncPending=1 or ID<=0";
            if (modifiedAfter.HasValue) predicate = $"({predicate}) and ModifiedAt>{modifiedAfter.Value.Ticks}";

            // Counts the same rows GetItemsForUpload would return, but without loading them.
            var count = LocalDatabase.CountTable<T>(predicate);
            return count;
        }

        #region "Users"
        //Get all the users
        public static List<User> GetUsers()
        {
            return LocalDatabase.GetItems<User>();
        }

        //Get the user by user name
        public static User GetUser(string userName)
        {
            // The user name is bound as a parameter rather than embedded in the SQL text.
            var predicate = $"UserName=?";
            var predicateParams = new object[] { userName };
            var list = LocalDatabase.GetItemsByFilterSort<User>(predicate, predicateParams);
            // Null when no row matches; if several share the name, the first in query order wins.
            var user = list.FirstOrDefault();
            return user;
        }

        //Save the user
        public static int SaveUser(User item)
        {
            return LocalDatabase.SaveItem<User>(item);
        }

        //Save the list of users
        public static void SaveUsers(List<User> users)
        {
            // Any count LocalDatabase returns is discarded here.
            LocalDatabase.SaveItems<User>(users);
        }

        public static void DeleteUsers()
        {
            LocalDatabase.ClearTable<User>();
        }
        #endregion "Users"

        #region "Settings"

        //Save the setting object
        public static int SaveSettings(Setting item)
        {
            return LocalDatabase.SaveItem<Setting>(item);
        }

        //Get the settings
        public static Setting GetSetting()
        {
            Setting setting = null;
            var list = LocalDatabase.GetItems<Setting>();
            if (list != null && list.Count > 0)
            {
                // Only the first row is used, so a single Setting record is assumed; any further
                // rows are ignored.
                setting = list[0];
            }

            // Null when the table is empty or the list is null.
            return setting;
        }
        #endregion

        #region "User Settings"

        //Save the user setting object
        public static int SaveUserSettings(NameValueSetting item)
        {
            return LocalDatabase.SaveItem<NameValueSetting>(item);
        }

        //Get the user settings
        public static List<NameValueSetting> GetUserSettings()
        {
            var list = LocalDatabase.GetItems<NameValueSetting>();
            return list;
        }

        public static void DeleteUserSettings()
        {
            LocalDatabase.ClearTable<NameValueSetting>();
        }
        #endregion "User Settings"

        #region "Locker"
        //Save the locker banks
        public static int SaveLockerBanks(List<LockerBank> items)
        {
            // Unlike the other list saves in this class, this one returns LocalDatabase's int
            // result.
            return LocalDatabase.SaveItems<LockerBank>(items);
        }

        //Get the lockers
        public static List<LockerBank> GetLockerBanks()
        {
            var list = LocalDatabase.GetItems<LockerBank>();
            return list;
        }

        public static void DeleteLockerBanks()
        {
            LocalDatabase.ClearTable<LockerBank>();
        }

        //Get the locker
        public static LockerBank GetLocker(int? lockerNo)
        {
            // Matches lockerNo against the ID column, so a locker number here is a row ID.
            var predicate = $"ID=?";
            var predicateParams = new object[] { lockerNo };

            var list = LocalDatabase.GetItemsByFilterSort<LockerBank>(predicate, predicateParams);
            // Null when no locker bank has that ID.
            var row = list.FirstOrDefault();
            return row;
        }
        #endregion "Locker"

        #region "Recent items"

        //Get the recent items mru object
        public static IEnumerable<RecentItem> GetRecentItems()
        {
            var list = LocalDatabase.GetItems<RecentItem>();
            return list;
        }

        //Save the recent items
        public static void SaveRecentItems(IEnumerable<RecentItem> items)
        {
            LocalDatabase.SaveItems<RecentItem>(items);
        }

        public static void DeleteRecentItems()
        {
            LocalDatabase.ClearTable<RecentItem>();
        }
        #endregion "Recent items"

        #region "Data Cache"
        //Get data cache
        public static DataCache GetDataCache(int id)
        {
            // Looks up by numeric id, whereas the string overload below goes through
            // LocalDatabase.GetDataCache by table name.
            var dataCache = LocalDatabase.GetItem<DataCache>(id);
            return dataCache;
        }

        //Save data cache
        public static void SaveDataCache(IEnumerable<DataCache> items)
        {
            LocalDatabase.SaveItems<DataCache>(items);
        }

        public static void SaveDataCache(DataCache item)
        {
            LocalDatabase.SaveItem<DataCache>(item);
        }

        //Get data cache
        public static DataCache GetDataCache(string tableName)
        {
            // Resolves the cache entry by table name.
            var dataCache = LocalDatabase.GetDataCache<DataCache>(tableName);
            return dataCache;
        }

        public static void DeleteDataCache()
        {
            LocalDatabase.ClearTable<DataCache>();
        }
        #endregion

        #region "Popups"
        //Get popups
        public static List<DataSourceDef> GetPopups()
        {
            var popups = LocalDatabase.GetItems<DataSourceDef>();
            return popups;
        }

        //Save popups
        public static void SavePopups(IEnumerable<DataSourceDef> items)
        {
            LocalDatabase.SaveItems<DataSourceDef>(items);
        }

        public static void SavePopup(DataSourceDef item)
        {
            LocalDatabase.SaveItem<DataSourceDef>(item);
        }

        public static void DeletePopup()
        {
            LocalDatabase.ClearTable<DataSourceDef>();
        }
        #endregion

        #region "Asset"
        //Get the assets
        public static IEnumerable<Asset> GetAssets()
        {
            return LocalDatabase.GetItems<Asset>();
        }

        public static List<Asset> GetAssetsByFilterSort(string whereClause, object[] args, string sortColumn = null, string sortOrder = null, int? topN = default(int?))
        {
            // whereClause and args go through unchanged; topN limits the row count when given.
            var items = LocalDatabase.GetItemsByFilterSort<Asset>(whereClause, args, sortColumn, sortOrder, topN);
            return items;
        }

        public static List<TempAsset> GetTempAssetsByFilterSort(string whereClause, object[] args, string sortColumn = null, string sortOrder = null)
        {
            // Same as the asset query but against TempAsset and without a row limit.
            var items = LocalDatabase.GetItemsByFilterSort<TempAsset>(whereClause, args, sortColumn, sortOrder);
            return items;
        }

        public static int DeleteAssetsByFilter(string whereClause)
        {
            // whereClause is used as given with no argument array, so any values must already be
            // written into the string.
            return LocalDatabase.DeleteItemsByFilter<Asset>(whereClause);
        }

        public static int DeleteTempAssetsByFilter(string whereClause)
        {
            return LocalDatabase.DeleteItemsByFilter<TempAsset>(whereClause);
        }

        public static int DeleteImagesByFilter(string whereClause)
        {
            // Like the other DeleteXByFilter methods, this returns LocalDatabase's int result for
            // the deletion.
            return LocalDatabase.DeleteItemsByFilter<ImageItem>(whereClause);
        }

        public static int DeleteContactsByFilter(string whereClause)
        {
            return LocalDatabase.DeleteItemsByFilter<Contact>(whereClause);
        }

        public static int DeleteLocationsByFilter(string whereClause)
        {
            return LocalDatabase.DeleteItemsByFilter<Location>(whereClause);
        }

        public static int DeleteUsersByFilter(string whereClause)
        {
            return LocalDatabase.DeleteItemsByFilter<User>(whereClause);
        }

        //Get the asset
        public static Asset GetAsset(int id)
        {
            return LocalDatabase.GetItem<Asset>(id);
        }

        //Save individual asset
        public static int SaveAsset(Asset item)
        {
            return LocalDatabase.SaveItem<Asset>(item);
        }

        //Save the assets
        public static async Task SaveAssets(IEnumerable<Asset> items)
        {
            // Runs the save on a pool thread; the Task carries no result, so any count from
            // LocalDatabase is dropped.
            await Task.Factory.StartNew(() => LocalDatabase.SaveItems<Asset>(items));
        }

        //Delete asset by id
        public static int DeleteAsset(int id)
        {
            // Deletes by primary key and returns LocalDatabase's int result.
            return LocalDatabase.DeleteRow<Asset>(id);
        }

        //Delete asset alert by id
        public static int DeleteAssetAlert(int id)
        {
            return LocalDatabase.DeleteRow<AssetAlert>(id);
        }

        //Delete all asset alerts
        public static void DeleteAssetAlerts()
        {
            LocalDatabase.ClearTable<AssetAlert>();
        }

        //Delete temp asset by id
        public static int DeleteTempAsset(int id)
        {
            return LocalDatabase.DeleteRow<TempAsset>(id);
        }

        //Delete assets
        public static void DeleteAssets()
        {
            LocalDatabase.ClearTable<Asset>();
        }
        //Delete images
        public static void DeleteImageItems()
        {
            LocalDatabase.ClearTable<ImageItem>();
        }

        //Delete image
        public static void DeleteImageItem(ImageItem item)
        {
            // item must not be null, since its ID is read before the database is called.
            LocalDatabase.DeleteRow<ImageItem>(item.ID);
        }
        #endregion "Asset"

        #region "Location"
        public static void DeleteLocations()
        {
            LocalDatabase.ClearTable<Location>();
        }

        public static IEnumerable<Asset> GetLocationHierarchy(int? id)
        {
            var list = LocalDatabase.GetItems<Asset>();
            return list;
        }
        #endregion "Location"

        #region "Contact"
        //Get the contacts
        public static List<Contact> GetContactsByFilterSort(string whereClause = null, object[] args = null, string sortColumn = null, string sortOrder = null, int? topN = default(int?))
        {
            // Every argument is optional, so calling with none passes nulls throughout and leaves
            // filtering and order to LocalDatabase.
            return LocalDatabase.GetItemsByFilterSort<Contact>(whereClause, args, sortColumn, sortOrder, topN);
        }

        //Get the contact
        public static Contact GetContact(int id)
        {
            return LocalDatabase.GetItem<Contact>(id);
        }

        //Save contact
        public static void SaveContact(Contact contact)
        {
            LocalDatabase.SaveItem<Contact>(contact);
        }

        //Save contacts
        public static void SaveContacts(IEnumerable<Contact> items)
        {
            // Synchronous, unlike SaveAssets, so the caller blocks until the contacts are written.
            LocalDatabase.SaveItems<Contact>(items);
        }

        //Delete contact by id
        public static int DeleteContact(int id)
        {
            return LocalDatabase.DeleteRow<Contact>(id);
        }

        //Delete contacts
        public static void DeleteContacts()
        {
            LocalDatabase.ClearTable<Contact>();
        }
        #endregion "Contact"

        #region "Location"
        //Get the location records
        public static IEnumerable<Location> GetLocations()
        {
            return LocalDatabase.GetItems<Location>();
        }

        //Get the location records
        public static List<Location> GetActiveLocations()
        {
            // Filters on IsDeleted=0, so rows flagged as deleted stay in the table but are left
            // out.
            var list = LocalDatabase.GetItemsByFilterSort<Location>("IsDeleted=0");
            return list;
        }

        //Save the locations
        public static void SaveLocations(IEnumerable<Location> items)
        {
            LocalDatabase.SaveItems<Location>(items);
        }

        public static int DeleteItems<T>()
        {
            // T has no IBusinessEntity constraint here, so the type check is left to
            // LocalDatabase.
            var count = LocalDatabase.DeleteItems<T>();
            return count;
        }

        public static int DeleteItems<T>(string whereClause, object[] args)
        {
            // args bind to the ? placeholders in whereClause by position.
            var count = LocalDatabase.DeleteItems<T>(whereClause, args);
            return count;
        }

        public static int UpdateItems<T>(string setClause, string whereClause, object[] args)
        {
            // setClause and whereClause are raw SQL fragments; only the placeholders are filled
            // from args.
            var count = LocalDatabase.UpdateItems<T>(setClause, whereClause, args);
            return count;
        }
        #endregion

        #region "Layout Setting"

        public static List<LayoutSetting> GetLayoutSettings()
        {
            var list = LocalDatabase.GetItems<LayoutSetting>();
            return list;
        }

        public static LayoutSetting GetLayoutSetting(int layoutID)
        {
            // Loads every layout row and filters in memory; when several share a LayoutId, the
            // first is taken.
            var setting = GetLayoutSettings().FirstOrDefault(o => o.LayoutId == layoutID);
            if (setting == null)
            {
                // Never returns null: if none is found, a new unsaved setting with only LayoutId
                // set is returned, and it is stored only when passed to SaveLayoutSetting.
                setting = new LayoutSetting();
                setting.LayoutId = layoutID;
            }
            return setting;
        }

        public static void SaveLayoutSettings(List<LayoutSetting> settings)
        {
            LocalDatabase.SaveItems<LayoutSetting>(settings);
        }

        public static void SaveLayoutSetting(LayoutSetting setting)
        {
            LocalDatabase.SaveItem<LayoutSetting>(setting);
        }

        public static void DeleteLayoutSettings()
        {
            // "1=1" is true for every row, so the filter matches the whole table.
            LocalDatabase.DeleteItems<LayoutSetting>("1=1", null);
        }

        #endregion

        #region "Log"
        //Get the log records
        public static IEnumerable<Log> GetLogs()
        {
            return LocalDatabase.GetItems<Log>();
        }

        //Save single item
        public static void SaveLog(Log log)
        {
            LocalDatabase.SaveItem<Log>(log);
        }

        //Delete log by id
        public static int DeleteLog(int id)
        {
            return LocalDatabase.DeleteRow<Log>(id);
        }

        //Delete logs
        public static void DeleteLogs()
        {
            // Called with no filter, unlike DeleteOldLogs.
            LocalDatabase.DeleteItems<Log>();
        }

        public static void DeleteOldLogs(int days)
        {
            // TimeStamp is compared as ticks, matching the Ticks value bound below.
            const string whereClause = "TimeStamp < ?";
            // The cutoff is the current UTC time minus days; for days = 7 that is 7 ×
            // 864,000,000,000 = 6,048,000,000,000 ticks before now. Zero days removes everything
            // older than now, and a negative value moves the cutoff into the future.
            var args = new object[] { DateTime.UtcNow.AddDays(-days).Ticks };

            var rows = LocalDatabase.DeleteItems<Log>(whereClause, args);
            // Records how many rows LocalDatabase reported as deleted.
            Logger.Log(nameof(DataManager)+".DeleteOldLogs", LogSeverity.Verbose, "{0} old logs deleted" ,rows);
        }
        #endregion

        //------------------------------------------------- Misc Methods ------------------

        public static bool IsDbEncrypted => LocalDatabase.IsEncrypted;

        public static void EraseLocalData()
        {
            // The Start and Finish entries bracket the wipe; if any delete throws, the remaining
            // steps are skipped and Finish is never logged.
            Logger.Log(nameof(DataManager) + ".EraseLocalData", LogSeverity.Verbose, "Start");
            // Steps run one after another with no transaction around them, so a failure partway
            // leaves earlier tables already cleared.
            DeleteUsers();
            DeleteDataCache();
            DeleteAssets();
            DeleteLocations();
            DeleteLockerBanks();
            DeleteImageItems();
            DeleteContacts();
            // Layout settings go through DeleteItems with "1=1" rather than ClearTable.
            DeleteLayoutSettings();
            DeleteLogs();
            DeleteRecentItems();
            DeleteUserSettings();
            // Setting, DataSourceDef and TempAsset rows are not among the tables cleared by this
            // sequence.
            DeleteAssetAlerts();
            Logger.Log(nameof(DataManager) + ".EraseLocalData", LogSeverity.Verbose, "Finish");
        }
    }
}

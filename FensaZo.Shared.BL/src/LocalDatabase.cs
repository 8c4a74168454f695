/*
 * Keeps one SQLite connection to the app's local database file and offers static generic helpers
 * to read, save, count and delete entities that implement IBusinessEntity. The static constructor
 * opens the current versioned file with the device key and creates the entity tables. It then
 * copies rows out of the previous version's file in batches and deletes that file. Every other
 * method works through the shared static connection, with reads serialized on one lock and writes
 * on another. SQL text is built from the entity type's name, and callers can pass "?" arguments.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FensaZo.Shared.BL
{
    public class LocalDatabase
    {
        /// <summary>
        /// The single instance, set once by the static constructor; its constructor opens the
        /// connection and creates the tables.
        /// </summary>
        protected static LocalDatabase me = null;
        /// <summary>
        /// Platform SQLite service from DependencyService, kept so UpgradeDB can test for, open and
        /// delete the old file.
        /// </summary>
        private static ISQLite db = null;
        /// <summary>
        /// Shared connection to the current database file; every static helper except
        /// MigrateTable's reads of the old file goes through it.
        /// </summary>
        protected static SQLiteConnection conn = null;

        protected static string dbLocation;

        /// <summary>
        /// Reads and writes take different locks, so a read can run at the same time as a write on
        /// the shared connection, while reads exclude other reads and writes exclude other writes.
        /// </summary>
        private static readonly object readLocker = new object();
        private static readonly object writeLocker = new object();
        private static Data g { get { return Data.Instance; } }
        /// <summary>
        /// Set in the static constructor right after the instance is built; IsEncrypted is true
        /// when the device key has a value.
        /// </summary>
        public static readonly string FileName;
        public static readonly bool IsEncrypted;
        /// <summary>
        /// Current schema file version; the previous file, dbVersion - 1, is the source for the
        /// one-time migration.
        /// </summary>
        private static readonly int dbVersion = 7;

        private static readonly string LICENSE_KEY = "YOUR_SQLITE_LICENSE_KEY";

        /// <summary>
        /// Initializes a new instance of the <see cref="T:FensaZo.Shared.BL.LocalDatabase"/> class.
        /// </summary>
        protected LocalDatabase(string fileName, string key)
        {
            Logger.Log("LocalDatabase.Constructor", LogSeverity.Verbose, "Start");

            try
            {
                db = DependencyService.Get<ISQLite>();
                // The last argument is false here; the retry below passes true after the first
                // table creation fails, and that path logs that the database is being reset.
                conn = db.GetConnection(fileName, LICENSE_KEY, key, false);
            }
            catch (Exception ex)
            {
                Logger.Log("LocalDatabase.Constructor", LogSeverity.Error, ex);
            }

            try
            {
                // Creating the Log table first acts as a probe: if the file cannot be used, the
                // connection is reopened with the reset flag before the other tables are created.
                conn.CreateTable<Log>();
            }
            catch (Exception ex) //corrupted database
            {
                conn = DependencyService.Get<ISQLite>().GetConnection(fileName, LICENSE_KEY, key, true);
                Logger.Track("DbOpen.Error", NameValue.Name(fileName));
                Logger.Log(LogSeverity.Error, "Error initializing DB. Resetting DB. " + ex.Message);
            }

            try
            {
                // create tables
                conn.CreateTable<Setting>();
                // A failure here is logged and the remaining CreateTable calls in this block are
                // skipped.
                conn.CreateTable<User>();
                conn.CreateTable<NameValueSetting>();
                conn.CreateTable<LayoutSetting>();
                conn.CreateTable<DataCache>();
                conn.CreateTable<DataSourceDef>();
                conn.CreateTable<RecentItem>();
                conn.CreateTable<Asset>();
                conn.CreateTable<TempAsset>();
                conn.CreateTable<ImageItem>();
                conn.CreateTable<TempIdMap>();
                conn.CreateTable<Contact>();
                conn.CreateTable<Location>();
                conn.CreateTable<LockerBank>();
                conn.CreateTable<Printer>();
                conn.CreateTable<AssetAlert>();
                conn.CreateTable<Log>();
            }
            catch (Exception ex)
            {
                Logger.Log("LocalDatabase.Constructor", LogSeverity.Error, ex);
            }

            Logger.Log("LocalDatabase.Constructor", LogSeverity.Verbose, "Finish");
        }

        static LocalDatabase()
        {
            // me is still null on this first run, so this block builds the instance, records the
            // file name and encryption flag, then migrates any older file.
            if (me == null)
            {
                try
                {
                    // With dbVersion 7 the current file is "bradelin_v07.db3".
                    string filename = GetDbFilename(dbVersion);
                    string key = string.Empty;
                    key = KeyManager.GetKey();
                    me = new LocalDatabase(filename, key);

                    //store in public static fields to be available ASAP for use in other static constructors
                    FileName = filename;
                    IsEncrypted = Util.HasValue(key);
                }
                catch (Exception ex) { Logger.Log("LocalDatabase.StaticConstructor", LogSeverity.Error, ex); }

                // Runs after the instance exists so the static conn is ready to receive migrated
                // rows.
                UpgradeDB(IsEncrypted);
            }
        }

        private static void UpgradeDB(bool isEncrypted = false)
        {
            bool result;
            // Local connection to the old file; it hides the static conn, which stays the
            // destination that SaveItems writes to.
            SQLiteConnection conn = null;

            // With dbVersion 7 this is "bradelin_v06.db3"; nothing happens unless that file
            // exists.
            string oldFile = GetDbFilename(dbVersion - 1);
            bool exists = db.Exists(oldFile);
            if (exists)
            {
                try
                {
                    DateTime start = DateTime.Now;

                    //open connection to old db
                    string oldKey = string.Empty;
                    // An encrypted device opens the old database with the same device key.
                    if (isEncrypted) oldKey = KeyManager.GetKey();
                    conn = db.GetConnection(oldFile, LICENSE_KEY, oldKey, false);

                    //load data before migrating
                    result = MigrateTable<Setting>(conn);
                    // Settings are migrated and reloaded before the other tables, so g.Settings
                    // reflects the old file's values when the rest of the migration and the
                    // failure path use it.
                    Data.Instance.LoadSettings(); // ensure we have the latest settings

                    // migrate other tables
                    if (result) result = MigrateTable<User>(conn);
                    // Each table migrates only if all earlier ones succeeded; the first failure
                    // leaves the rest unmigrated.
                    if (result) result = MigrateTable<NameValueSetting>(conn);
                    if (result) result = MigrateTable<LayoutSetting>(conn);
                    if (result) result = MigrateTable<DataCache>(conn);
                    if (result) result = MigrateTable<DataSourceDef>(conn);
                    if (result) result = MigrateTable<RecentItem>(conn);
                    if (result) result = MigrateTable<Asset>(conn);
                    if (result) result = MigrateTable<TempAsset>(conn);
                    if (result) result = MigrateTable<ImageItem>(conn);
                    if (result) result = MigrateTable<TempIdMap>(conn);
                    if (result) result = MigrateTable<Contact>(conn);
                    if (result) result = MigrateTable<Location>(conn);
                    if (result) result = MigrateTable<LockerBank>(conn);
                    if (result) result = MigrateTable<AssetAlert>(conn);

                    if (result)
                    {
                        Logger.Track("MigrateDB6", startTime: start);
                        Logger.LogTimeTaken(start);
                    }
                    else
                    {
                        Logger.Track("MigrateDB6.Error"
                            , NameValue.Message(g.Settings?.AirWatchDeviceName));
                        Logger.Log(LogSeverity.Error, "ERROR_UPGRADE_DB " + Data.Instance.Settings?.AirWatchDeviceName);
                        // On a failed migration the last sync date is set back to the initial date
                        // and a sync is flagged as required, then saved.
                        g.Settings.LastSyncDate = Util.InitialDate;
                        g.Settings.IsSyncRequired = true;
                        g.SaveSettings();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "ERROR_UPGRADE_DB " + ex.Message, ex);
                }
                finally
                {
                    if (conn != null) conn.Close();
                    // The old file is deleted whether migration succeeded, failed or threw, so the
                    // upgrade is tried at most once per old file.
                    db.Delete(oldFile);
                }
            }
        }

        /// <summary>
        /// Migrates data from old table to current table
        /// </summary>
        /// <returns><c>true</c>, if table was migrated, <c>false</c> otherwise.</returns>
        /// <param name="oldConn">Old conn.</param>
        public static bool MigrateTable<T>(SQLiteConnection oldConn) where T : IBusinessEntity, new()
        {
            // Copies a table from oldConn into the current database one page at a time, and
            // removes each copied page from the old table before reading the next.
            DateTime start = DateTime.Now;
            bool result = true;
            string tableName = typeof(T).Name;
            int count = 0;
            int totalRows = 0;
            // Rows per page. Because copied rows are deleted from the old table, each read takes
            // the next lowest IDs without an offset. For example, 4500 rows give pages of 2000,
            // 2000 and 500, then an empty read ends the loop.
            int batch = 2000;
            int pass = 0;
            do
            {
                Logger.Track("MigrateDB6.Table", NameValue.Name(tableName));
                try
                {
                    DateTime tStart = DateTime.Now;
                    // The private overload rethrows query errors, so a failed read sets result to
                    // false in the catch below.
                    List<T> items = GetItemsByFilterSort<T>(oldConn, whereClause: string.Empty, sortColumn: "ID", topN: batch);
                    count = items.Count();
                    if (count > 0)
                    {
                        int firstId = items.First().ID;
                        int lastId = items.Last().ID;
                        Logger.LogTimeTaken(tStart
                            , string.Format("{0}: Page {1}: {2} rows read from old db. First {3}. Last {4}", tableName, pass, count, firstId, lastId));
                        tStart = DateTime.Now;
                        // Saved inside one transaction on the current database; a save error rolls
                        // it back and throws into the catch below.
                        count = SaveItems(items);
                        Logger.LogTimeTaken(tStart, string.Format("{0}: {1} rows saved into new db", tableName, count));
                        tStart = DateTime.Now;
                        // Deletes by the page's ID range. The page was read in ID order, so the
                        // first and last IDs bound every row in it.
                        count = oldConn.Execute("delete from \"" + tableName + "\" where ID between " + firstId + " and " + lastId + "");
                        Logger.LogTimeTaken(tStart, string.Format("{0}: {1} rows deleted from old db", tableName, count));
                        pass++;
                        // count now holds the deleted row count, and the loop condition uses it:
                        // the loop goes on while a page deleted at least one row.
                        totalRows += count;
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    Logger.Log(LogSeverity.Error, "ERROR_MIGRATING_TABLE " + Data.Instance.Settings?.AirWatchDeviceName + " " + tableName + " " + ex.Message, ex);
                }
            } while (result && count > 0);
            Logger.LogTimeTaken(start, string.Format("{0}: {1}: {2} rows migrated", tableName, result, totalRows));
            Logger.Track("MigrateDB6.Table", NameValue.Name(string.Format("{0} {1}", tableName, result)), NameValue.Count(totalRows));
            return result;
        }

        public static string GetDbFilename(int version)
        {
            // Version is zero padded to two digits, e.g. 7 gives "bradelin_v07.db3" and 6 gives
            // "bradelin_v06.db3".
            string result = string.Format("bradelin_v{0:00}.db3", version);
            return result;
        }

        public static List<T> GetItems<T>() where T : IBusinessEntity, new()
        {
            // Returns an empty list instead of throwing when the connection was never opened.
            if (conn == null) return new List<T>();
            lock (readLocker)
            {
                return conn.Table<T>().ToList();
            }
        }

        public static T GetItem<T>(int? id) where T : IBusinessEntity, new()
        {
            // The table name comes from the type name, in double quotes so it is read as an
            // identifier.
            string sql = "select * from \"" + typeof(T).Name + "\"";
            if (id != null)
                sql = string.Format("{0} where ID={1}", sql, id);
            else
                sql += " where ID is null"; // quick hack to return nulls

            lock (readLocker)
            {
                List<T> items = conn.Query<T>(sql);
                // Returns default(T) when no row has that ID.
                return items.FirstOrDefault();
            }
        }

        public static int SaveItem<T>(T item) where T : IBusinessEntity
        {
            // Returns 0 without saving when there is no connection.
            if (conn == null) return 0;
            lock (writeLocker)
            {
                // A nonzero ID is an upsert: Update, and Insert if no row matched. For example, ID
                // 42 with no stored row updates 0 rows, inserts, and returns 42.
                if (item.ID != 0)
                {
                    int rowCount = conn.Update(item);
                    if (rowCount == 0) conn.Insert(item);
                    return item.ID;
                }
                else
                    return conn.Insert(item);
            }
        }

        /// <summary>
        /// Same upsert as SaveItem without taking writeLocker; the caller must already hold it, as
        /// SaveItems does inside its transaction.
        /// </summary>
        private static int SaveItemNoLock<T>(T item) where T : IBusinessEntity
        {
            if (conn == null) return 0;
            if (item.ID != 0)
            {
                int rowCount = conn.Update(item);
                if (rowCount == 0) conn.Insert(item);
                return(item.ID);
            }
            else
                return conn.Insert(item);
        }

        public static int SaveItems<T>(IEnumerable<T> items) where T : IBusinessEntity
        {
            // Counts items processed, not rows changed; an empty sequence commits an empty
            // transaction and returns 0.
            int result = 0;

            lock (writeLocker)
            {
                // If a save throws, the transaction is rolled back and the exception leaves the
                // lock.
                conn.BeginTransaction();

                try
                {
                    foreach (var item in items)
                    {
                        SaveItemNoLock(item);
                        result += 1;
                    }

                    conn.Commit();
                }
                catch
                {
                    conn.Rollback();
                    throw;
                }
            }

            return result;
        }

        public static int DeleteItem<T>(int id) where T : IBusinessEntity, new()
        {
            lock (writeLocker)
            {
                // Deletes by primary key through a new T that carries only the ID.
                return conn.Delete(new T { ID = id });
            }
        }

        public static void ClearTable<T>() where T : IBusinessEntity, new()
        {
            lock (writeLocker)
            {
                // Removes every row in the table and returns nothing; DeleteItems<T>() runs the
                // same statement and returns the count.
                conn.Execute("delete from \"" + typeof(T).Name + "\"");
            }
        }

        public static int DeleteRow<T>(int id) where T : IBusinessEntity, new()
        {
            lock (writeLocker)
            {
                // Deletes by ID through raw SQL, returning the number of rows removed, 0 when the
                // ID is absent.
                return conn.Execute(string.Format("delete from \"{0}\" where ID = {1}", typeof(T).Name, id));
            }
        }

        public static int DeleteItems<T>()
        {
            lock (writeLocker)
            {
                return conn.Execute("delete from \"" + typeof(T).Name + "\"");
            }
        }


        public static int DeleteItems<T>(string filter, object[] args)
        {
            // filter is inserted as given after "where"; its "?" placeholders are bound to args in
            // order.
            string whereClause = "delete from \"" + typeof(T).Name + "\" where " + filter;
            if (args == null) args = new object[] { };
            lock (writeLocker)
            {
                return conn.Execute(whereClause, args);
            }
        }

        public static int UpdateItems<T>(string setClause, string whereClause = null, object[] args = null)
        {
            int result = -1;
            // Unlike the delete helpers, the table name is not quoted here.
            string query = "update " + typeof(T).Name + " set " + setClause;
            if (whereClause != null) query = query + " where " + whereClause;
            if (args == null) args = new object[] { };
            try
            {
                lock (writeLocker)
                {
                    // Returns the rows changed. An SQLiteException is logged and leaves -1; other
                    // exceptions reach the caller.
                    result = conn.Execute(query, args);
                }
            }
            catch (SQLiteException sqlEx)
            {
                Logger.Log(LogSeverity.Error, "DB-Update-Error: SQL " + query, sqlEx);
            }
            return result;
        }

        public static int CountTable<T>(string filter = null, object[] args = null) where T : IBusinessEntity, new()
        {
            // count(ID) counts only rows whose ID is not null.
            string query = "select count (ID) from \"" + typeof(T).Name + "\"";
            if (filter != null) query += " where " + filter;
            if (args == null) args = new object[] { };
            // The command is built outside the lock and run inside readLocker.
            SQLiteCommand options = conn.CreateCommand(query, args);
            lock (readLocker)
            {
                int? count = options.ExecuteScalar<int>();
                return (int)count;
            }
        }

        public static T GetDataCache<T>(string tableName) where T : IBusinessEntity, new()
        {
            T result = default(T);
            lock (readLocker)
            {
                // Always reads the DataCache table whatever T is, so T must map DataCache's
                // columns; returns default(T) when TableName has no row.
                string sql = "SELECT * FROM DataCache where TableName = ?";
                List<T> items = conn.Query<T>(sql, tableName);
                if (items != null && items.Count > 0)
                    result = items.First();
            }
            return result;
        }

        private static List<T> GetItemsByFilterSort<T>(SQLiteConnection connection, string whereClause = null, object[] args = null, string sortColumn = null, string sortOrder = "asc", int? topN = null, int page = 0) where T : IBusinessEntity, new()
        {
            List<T> result = new List<T>();
            string tableName = typeof(T).Name;
            // Selects only the base table's columns, so joined tables serve only for filtering and
            // sorting.
            string query = "SELECT " + tableName + ".* FROM " + tableName;
            // The Location join is added only when a Contact filter names "Location.", so callers
            // can filter on a contact's location.
            if (tableName == "Contact" && whereClause?.Contains("Location.") == true)
            {
                query += " LEFT JOIN Location ON Location.ID = Contact.LocationID";
            }

            // A sort on "Recipient." or a filter on "RecipientLocation." adds the Recipient join;
            // RecipientLocation is joined through Recipient, so it needs that join too.
            if (tableName == "Asset" && (Util.Contains(sortColumn, "Recipient.") || Util.Contains(whereClause, "RecipientLocation.")))
            {
                query += " LEFT JOIN Contact AS Recipient ON Recipient.ID = Asset.RecipientID";
                if (Util.Contains(whereClause, "RecipientLocation."))
                {
                    query += " LEFT JOIN Location AS RecipientLocation ON RecipientLocation.ID = Recipient.LocationID";
                }
            }

            if (Util.HasValue(whereClause))
            {
                query = query + " where " + whereClause;
            }

            if (Util.HasValue(sortColumn))
            {
                query = query + " order by " + sortColumn + " " + sortOrder;
            }
            // Paging needs topN. For example, topN 50 and page 2 give "LIMIT 50 OFFSET 100"; page
            // is ignored when topN has no value.
            if (Util.HasValue(topN))
            {
                query = string.Format("{0} LIMIT {1}", query, topN.Value);
                if (page > 0) query = string.Format("{0} OFFSET {1}", query, page * topN.Value);
            }

            if (args == null) args = new object[] { };

            try
            {
                lock (readLocker)
                {
                    result = connection.Query<T>(query, args);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "SQL query: " + query + ", Arguments: " + GetArgs(args), ex);
                throw;
            }

            // On a query error the exception is logged and rethrown; the public overload returns
            // an empty list instead, so its callers cannot tell an error from no matches.
            return result ?? new List<T>();
        }

        public static List<T> GetItemsByFilterSort<T>(string whereClause = null, object[] args = null, string sortColumn = null, string sortOrder = "asc", int? topN = null, int page = 0) where T : IBusinessEntity, new()
        {
            try
            {
                // Reads through the shared static connection; the private overload's connection
                // parameter exists so migration can read from the old file.
                return GetItemsByFilterSort<T>(conn, whereClause, args, sortColumn, sortOrder, topN, page);
            }
            catch (Exception)
            {
                return new List<T>();
            }
        }

        public static List<T> GetLocationHierarchy<T>(int? id) where T : IBusinessEntity, new()
        {
            List<T> result = new List<T>();
            string tableName = typeof(T).Name;
            // Walks up from the given location through ParentID, with Depth 1 at the start. For
            // example, 5 with parent 3, whose parent is 1, gives depths 1, 2 and 3, returned as 1,
            // 3, 5 so the root comes first.
            string query = @"WITH RECURSIVE 
                            DeepLocations(ID, Name, ParentID, Depth) AS( 
                                SELECT ID, Name, ParentID, 1 FROM Location WHERE ID = ?
                                UNION ALL 
                                SELECT l.ID, l.Name, l.ParentID, Depth + 1 
                                    FROM DeepLocations deep, Location AS l 
                                    WHERE l.ID = deep.ParentID 
                                ) 
                            SELECT ID, Name, ParentID, Depth FROM DeepLocations 
                            ORDER BY Depth DESC";

            // A null id binds NULL, which matches no row, so the result is empty.
            object[] args = new object[] { id };

            try
            {
                // Runs without readLocker; an error is logged and the empty list is returned.
                result = conn.Query<T>(query, args);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "SQL query: " + query + ", Arguments: " + GetArgs(args), ex);
            }

            return result ?? new List<T>();
        }

        private static string GetArgs(object[] args)
        {
            string result = string.Empty;
            foreach (object arg in args)
            {
                // Each argument is added as " value, ". For example, {5, "x"} gives " 5,  x, ".
                result = string.Format("{0} {1}, ", result, arg);
            }
            return result;
        }

        public static int DeleteItemsByFilter<T>(string whereClause) where T : IBusinessEntity, new()
        {
            int result = 0;
            // whereClause is used as given, with no argument binding; the query and the row count
            // are logged at verbose level.
            string query = "DELETE from " + typeof(T).Name + " where " + whereClause;

            Logger.Log(LogSeverity.Verbose, "SQL query: " + query);

            lock (writeLocker)
            {
                result = conn.Execute(query);
            }

            Logger.Log(LogSeverity.Verbose, result + " rows deleted");

            return result;
        }

        public static List<DataCache> GetDataCacheList(string tableName)
        {
            lock (readLocker)
            {
                string sql = "SELECT * FROM DataCache where TableName = ?";
                // Returns every DataCache row whose TableName matches, where GetDataCache returns
                // only the first.
                List<DataCache> result = conn.Query<DataCache>(sql, tableName);
                return result;
            }
        }
    }
}

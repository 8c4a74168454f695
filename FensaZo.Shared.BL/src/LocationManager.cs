/*
 * Static data access for locations, built on DataManager queries with "?" placeholders, most of
 * which leave out soft-deleted rows (IsDeleted=0). It answers lookups by ID, full name and parent,
 * gives counts and child checks, and records in HasLocations whether any top-level location
 * exists. It also removes old soft-deleted locations that contacts and assets no longer reference.
 * It builds each location's Hierarchy string and top-level parent from its ancestor chain. It
 * keeps a per-user sticky location ID in user settings under a key built from the current
 * collection and workflow types.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using FensaZo.Shared.BL;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public static class LocationManager
    {
        public static Data g { get { return Data.Instance; } }

        public static bool HasLocations { get; set; } = false;

        public static int GetCount(string filter = null)
        {
            var count = DataManager.GetCount<Location>(filter);
            return count;
        }

        public static List<Location> GetActiveLocations()
        {
            var locations = DataManager.GetActiveLocations();
            return locations;
        }

        /// <summary>
        /// A null parent selects top-level locations with "ParentID is null" instead of binding a
        /// value. Results are sorted by Name and capped at topN when it is given.
        /// </summary>
        public static List<Location> GetLocationsByParentID(int? parentID, int? topN = null)
        {
            string filter = parentID != null ? "ParentID=?" : "ParentID is null";
            filter += " and IsDeleted=0";
            var args = new object[] { parentID };
            string sortColumn = "Name";
            var items = DataManager.GetItems<Location>(filter, args, sortColumn, topN);
            return items;
        }

        public static int GetCountByParentID(int? parentID)
        {
            string filter = parentID != null ? "ParentID=?" : "ParentID is null";
            filter += " and IsDeleted=0";
            var args = new object[] { parentID };
            var allItems = DataManager.GetItems<Location>(filter, args);
            int count = DataManager.GetCount<Location>(filter, args);
            return count;
        }

        /// <summary>
        /// Fetches at most one non-deleted child row, so the check stays cheap however many
        /// children exist. A null parentID asks whether any top-level location exists.
        /// </summary>
        public static bool HasChildren(int? parentID)
        {
            var filter = parentID  != null ?  "ParentID=?" : "ParentID is null";
            filter += " and IsDeleted=0";
            var args = new object[] { parentID };
            string sortColum = "Name";
            var items = DataManager.GetItems<Location>(filter, args, sortColum, 1);
            var hasChildren = items.Any();
            return hasChildren;
        }

        public static void UpdateHasLocations()
        {
            var hasChildren = HasChildren(null);
            HasLocations = hasChildren;
        }
        
        /// <summary>
        /// Returns null for a null ID without querying.
        /// </summary>
        public static Location GetLocation(int? id)
        {
            Location item = null;
            if (id != null)  item = DataManager.GetItem<Location>(id);
            return item;
        }

        /// <summary>
        /// Runs the synchronous DataManager query on a task started with Task.Factory.StartNew, so
        /// callers such as LocationLookup.Filter can await it.
        /// </summary>
        public static Task<List<Location>> GetLocations(string whereClause = null, object[] args = null, string sortColumns = null, int? topN = null)
        {
            var task = Task.Factory.StartNew(() =>
            {
                var items = DataManager.GetItems<Location>(whereClause, args, sortColumns, topN);
                return items;
            });
			return task;
        }

        public static async Task<int> SaveLocations(IEnumerable<Location> items)
        {
            int count = await DataManager.SaveItems(items);
            return count;
        }

        public static Location Find(int? id)
        {
            var item = DataManager.GetItem<Location>(id);
            return item;
        }
		public static Location Find(string name)
		{
            Location item = null;
            string filter = "FullName=?";
			object[] args = new object[] { name };
			var items = DataManager.GetItems<Location>(filter, args, null, 1);
			item = items.FirstOrDefault();
			return item;
		}
        /// <summary>
        /// Matches both FullName and the parent. Args bind in order, so the name fills the first
        /// "?" and the parent ID fills the second when parentID has a value.
        /// </summary>
        public static Location FindByParentID(string name, int? parentID)
        {
            Location item = null;
            string filter = "FullName=?";
            string filterParentID = parentID.HasValue ? "ParentID=?" : "ParentID is null";
            filter += " and " + filterParentID;
            object[] args = new object[] { name, parentID};
            var items = DataManager.GetItems<Location>(filter, args, null, 1);
            item = items.FirstOrDefault();
            return item;
        }
        
        public static string GetLocationName(int? id)
        {
            var item = GetLocation(id);
            return item?.Name;
        }

        public static string GetLocationFullName(int? id)
        {
            var item = GetLocation(id);
            return item?.FullName;
        }

        public static DropdownData GetLocationAsDropdownData(int? id)
        {
            var item = GetLocation(id);
            var result = item?.ToDropdownData(true);
            return result;
        }
        
        public static void DeleteOldUnusedLocations()
        {
            DateTime sw = DateTime.Now;

            // The cutoff is local midnight today, converted to UTC and moved back by
            // SyncAssetDays. For example, with 30 days, locations last modified before midnight 30
            // days ago qualify. ModifiedAt is compared as DateTime ticks.
            var createdAfter = Util.SetTimeToMidnight(DateTime.Now).ToUniversalTime();
            createdAfter = createdAfter.AddDays(-g.Settings.SyncAssetDays);

            string filter = $"ModifiedAt<{createdAfter.Ticks} and IsDeleted=1";
            // Only soft-deleted locations that no Contact or Asset still points to through
            // LocationID are removed.
            filter += @" and ID not in (select LocationID from Contact where LocationID is not null)
                            and ID not in (select LocationID from Asset where LocationID is not null)
                            ";
            int numDeleted = DataManager.DeleteLocationsByFilter(filter);
            if (numDeleted > 0)
            {
                Logger.Log(LogSeverity.Verbose, $"Deleted {numDeleted} old unused Locations");
                Logger.Track("DeleteOld.Location", NameValue.Count(numDeleted));
            }

            Logger.LogTimeTaken(sw);
        }
                
        /// <summary>
        /// For each location, uses the stored HierarchyArray or else loads the ancestor chain. It
        /// writes Hierarchy as a padded list such as "[ 1 , 5 , 12 ]" and takes the first entry as
        /// TopLevelParentID, so the array must list the root first.
        /// </summary>
        public static void ProcessLocationHierarchy(List<Location> locations)
        {
            foreach (var location in locations)
            {
                var hierarchyArray = location.HierarchyArray;
                if (hierarchyArray == null)
                {
                    var hierarchyItems = GetLocationHierarchy(location.LocationID.Value);
                    hierarchyArray = hierarchyItems.Select(o => o.LocationID).ToArray();
                }
                string hierarchyString = string.Join(" , ", hierarchyArray);
                location.Hierarchy = "[ " + hierarchyString + " ]";
                location.TopLevelParentID = hierarchyArray.First();
            }
        }

        public static List<Location> GetLocationHierarchy(int id)
        {
            var items = LocalDatabase.GetLocationHierarchy<Location>(id);
            return items;
        }

        /// <summary>
        /// Walks up ParentID links one lookup at a time and inserts each location it finds at the
        /// front. The list therefore runs from the root down to the given location. The walk stops
        /// at a null ParentID or at an ID with no row.
        /// </summary>
        public static List<Location> GetLocationHierarchy2(int id)
        {
            List<Location> items = new List<Location>();
            int? nextID = id;
            do
            {
                var parent = GetLocation(nextID.Value);
                if (parent != null)
                {
                    items.Insert(0, parent);
                    nextID = parent.ParentID;
                }
                else
                {
                    nextID = null;
                }
            }
            while (nextID != null);
            return items;
        }

        private static string GetSettingNameStickyLocation()
        {
            string name =  GetSettingNameStickyLocation(g.CurrentCollectionType, g.CurrentWorkFlowType);
            return name;
        }
        
        private static string GetSettingNameStickyLocation(CollectionType collection, WorkFlowType workflow)
        {
            // Enum names are lowercased into the key, so for example Package and Receive give
            // "mobile_workflow_sticky_location_package_receive".
            var name = $"mobile_workflow_sticky_location_{collection}_{workflow}".ToLower();
            return name;
        }

        public static int? StickyLocationID
        {
            // A missing or unparsable setting leaves 0. If the stored ID has no location row, or
            // points to a deleted one, the current user's own LocationID is returned instead.
            get
            {
                var settingV = SettingManager.GetUserSetting(GetSettingNameStickyLocation());
                int result = 0;
                int.TryParse(settingV, out result);
                var id = (int?)result;
                var stickyLocation = GetLocation(id);
                if (stickyLocation == null || stickyLocation.IsDeleted)
                    id = g.CurrentUser.LocationID;
                return id;
            }

            set
            {
                // Null is stored as "0".
                if (value == null) value = 0;
                SettingManager.SetUserSetting(GetSettingNameStickyLocation(), value.ToString());
            }
        }

        /// <summary>
        /// Writes the same ID to the Package sticky keys for both the Receive and Checkpoint
        /// workflows, whatever the current collection and workflow are.
        /// </summary>
        public static void ResetStickyLocationID(int? id)
        {
            if (id == null) id = 0;
            var settingName = GetSettingNameStickyLocation(CollectionType.Package, WorkFlowType.Receive);
            SettingManager.SetUserSetting(settingName, id.ToString());

            settingName = GetSettingNameStickyLocation(CollectionType.Package, WorkFlowType.Checkpoint);
            SettingManager.SetUserSetting(settingName, id.ToString());
        }
    }
}

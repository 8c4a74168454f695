/*
 * Serves location choices to dropdowns by turning location rows fetched through LocationManager
 * into DropdownData. Each instance is tied to one ParentID: null lists top-level locations, a
 * number lists that location's children, and int.MinValue switches to matching the full name
 * across all levels. GetAll, StartsWith and Contains all funnel into Filter, which builds a
 * SQL-style where clause with a LIKE pattern and lets LocationManager run the query off the
 * calling thread. Index-based lookups and master lookups are not offered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public class LocationLookup : ILookupData
    {
        #region Variables
        private static LocationLookup instance = null;
        #endregion

        #region Properties
        /// <summary>
        /// Created on first access with a null ParentID, so the shared instance lists only
        /// top-level locations.
        /// </summary>
        public static LocationLookup Instance
        {
            get
            {
                if (instance == null) instance = new LocationLookup(null);
                return instance;
            }
        }

        private int? ParentID { get; set; } = null;

        /// <summary>
        /// int.MinValue marks a search across every level rather than within one parent's children.
        /// </summary>
        private bool ShowAllLevels => ParentID == int.MinValue;
        #endregion

        #region Constructor
        public LocationLookup(int? parentID)
        {
            this.ParentID = parentID;
        }
        #endregion

        #region Methods

        /// <summary>
        /// The count is cached in settings, and zero is read as not yet counted. A real count of
        /// zero is therefore fetched again on each call.
        /// </summary>
        public int Count()
        {
            if (Data.Instance.Settings.LocationsCount == 0)
                Data.Instance.Settings.LocationsCount = LocationManager.GetCount();
            return Data.Instance.Settings.LocationsCount;
        }

        /// <summary>
        /// Matches on the exact FullName through LocationManager.Find(string) and yields null when
        /// no location has that name.
        /// </summary>
        public DropdownData Find(string name)
        {
            var data = LocationManager.Find(name);

            var result = data?.ToDropdownData(false);
            return result;
        }

        public DropdownData Find(int? id, bool useFullName = false)
        {
            var location = LocationManager.Find(id);

            var result = location?.ToDropdownData(true);
            return result;
        }

        public DropdownData FindInMaster(int? id)
        {
            return null;
        }

        public DropdownData FindInMaster(string name)
        {
            return null;
        }

        public DropdownData FindAtIndex(int index)
        {
            throw new System.NotSupportedException();
        }

        public int FindIndex(int? id)
        {
            throw new System.NotSupportedException();
        }

        public async Task<List<DropdownData>> GetAll(int? topN = null, int? locationID = null)
        {
            // An empty name becomes the pattern "%", which matches every name under the current
            // parent.
            var locations = await StartsWith(string.Empty, topN);
            return locations;
        }

        public async Task<List<DropdownData>> StartsWith(string name, int? topN = null, int? locationID = null)
        {
            var contacts = await Filter(FilterType.StartsWith, name, topN);
            return contacts;
        }

        public async Task<List<DropdownData>> Contains(string name, int? topN = null, int? locationID = null)
        {
            var contacts = await Filter(FilterType.Contains, name, topN);
            return contacts;
        }

        public async Task<List<DropdownData>> Filter(FilterType filterType, string name, int? topN = null)
        {
            // Null becomes empty, and trimming and lowercasing let the input match the lowercase
            // name columns. For example, "  Lob " gives "lob%" for StartsWith and "%lob%" for
            // Contains.
            name = name?.ToLowerInvariant() ?? string.Empty;
            name = name.Trim();
            string filter,  sortColumns;
            // All-levels mode matches and sorts on the full name with no parent condition.
            // Otherwise only the short name under the one parent is searched, and a null parent
            // means top-level rows.
            if (ShowAllLevels)
            {
                filter = "IsDeleted=0 and FullNameLowerCase like ?";
                sortColumns = "FullNameLowerCase";
            }
            else
            {
                filter = "IsDeleted=0 and NameLowerCase like ?";
                string filterParentID = ParentID != null ? "ParentID=?" : "ParentID is null";
                filter += " and " + filterParentID;
                sortColumns = "NameLowerCase";
            }
            string namePattern = filterType == FilterType.StartsWith ? name + "%" : "%" + name + "%";

            // Placeholders bind in order: the name pattern first, then the parent ID for
            // "ParentID=?".
            var args = new object[] { namePattern, ParentID }; 
            var items = await LocationManager.GetLocations(filter, args, sortColumns, topN);
			var mappedItems = DropdownData.ToDropdownDataList<Location>(items, ShowAllLevels);
			return mappedItems;
        }

        private List<DropdownData> ToDropdownDataList(List<Contact> contacts)
        {
            var list = new List<DropdownData>();
            foreach (Contact contact in contacts)
            {
				list.Add(contact.ToDropdownData(false));
            }
            return list;
        }
        #endregion
    }
}

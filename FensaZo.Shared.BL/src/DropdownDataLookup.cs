/*
 * Answers ILookupData queries from in-memory lists of DropdownData. DataList serves every lookup,
 * and the optional MasterList is searched only by FindInMaster. The default constructor starts
 * with an empty list, and SetDataList replaces the list reference that later calls search. Ids
 * match on Value, and names match on exact DisplayText1 or on the item's own IsStartsWith and
 * IsContains.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public class DropdownDataLookup : ILookupData
    {
        private List<DropdownData> DataList { get; set; }
        private List<DropdownData> MasterList { get; set; }
        #region Constructors

        public DropdownDataLookup()
        {
            DataList = new List<DropdownData>();
        }

        public DropdownDataLookup(List<DropdownData> list, List<DropdownData> masterList = null)
        {
            DataList = list;
            MasterList = masterList;
        }

        public void SetDataList(List<DropdownData> list)
        {
            DataList = list;
        }
        #endregion

        #region Find By

        public int Count()
        {
            return DataList.Count;
        }

        /// <summary>
        /// List.Find returns the first item whose DisplayText1 equals name exactly, case included,
        /// or null when none does.
        /// </summary>
        public DropdownData Find(string name)
        {
            var result = DataList.Find(o => o.DisplayText1 == name);
            return result;
        }

        public DropdownData Find(int? id, bool useFullName = false)
        {
            var result = DataList.Find(o => o.Value == id);
            return result;
        }

        /// <summary>   Searches the master list for the first match. </summary>
        /// <returns>   The found in master. </returns>
        public DropdownData FindInMaster(int? id)
        {
            // MasterList is null after the default constructor or when no master list is passed.
            // The null-conditional then makes both FindInMaster overloads return null.
            var result = MasterList?.Find(o => o.Value == id);
            return result;
        }
        public DropdownData FindInMaster(string name)
        {
            var result = MasterList?.Find(o => o.DisplayText1 == name);
            return result;
        }

        public DropdownData FindAtIndex(int index)
        {
            DropdownData result = null;
            // Only the upper bound is checked, so an index at or past Count gives null. The index
            // must not be negative.
            if (index < Count())
            {
                result = DataList[index];
            }

            return result;
        }
        public int FindIndex(int? id)
        {
            // Returns -1 when no item has this Value.
            var result = DataList.FindIndex(o => o.Value == id); ;
            return result;
        }

        public async Task<List<DropdownData>> GetAll(int? topN = null, int? locationID = null)
        {
            return DataList;
        }


        public async Task<List<DropdownData>> FindAll(string name, int? topN = null)
        {
            // These filters run synchronously and hand back completed tasks. Null entries are
            // skipped before their properties are read.
            var list = DataList.FindAll(o => o != null && o.DisplayText1 == name);
            return list;
        }

        public async Task<List<DropdownData>> StartsWith(string name, int? topN = null, int? locationID = null)
        {
            var list = DataList.FindAll(o => o != null && o.IsStartsWith(name));
            return list;
        }

        public async Task<List<DropdownData>> Contains(string name, int? topN = null, int? locationID = null)
        {
            var list = DataList.FindAll(o => o != null && o.IsContains(name));
            return list;
        }


        #endregion
    }
}

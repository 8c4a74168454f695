/*
 * Adapts the locker banks held in the shared Data instance to the ILookupData dropdown interface.
 * Lookups by name or ID search every bank, while counting, indexing and listing use the enabled
 * banks only. Text search and filtering are not offered. GetAll builds multi-select dropdown items
 * and marks those already among the selected banks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public class LockerBankLookup : ILookupData
    {
        private Data g = Data.Instance;

        #region Methods

        public LockerBankLookup()
        {
        }

        public int Count()
        {
            // Count, FindAtIndex and FindIndex use the enabled list, while Find searches all
            // banks, so Find can return a bank that has no index in the enabled list.
            return g.EnabledLockerBanks.Count;
        }

        public List<LockerBank> GetActiveLockers()
        {
            return g.EnabledLockerBanks;
        }

        public DropdownData Find(string name)
        {
            // List.Find returns null when no bank matches, and the null-conditional call then
            // yields a null result.
            var item = g.LockerBanks.Find(o => o.Name == name);
            var result = item?.ToDropdownData();
            return result;
        }

        public DropdownData Find(int? id, bool useFullName = false)
        {
            var item = g.LockerBanks.Find(o => o.LockerBankID == id);
            var result = item?.ToDropdownData();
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

        /// <summary>
        /// ElementAtOrDefault gives null for an index outside the list, so an out-of-range index
        /// returns null rather than throwing.
        /// </summary>
        public DropdownData FindAtIndex(int index)
        {
            var item = g.EnabledLockerBanks.ElementAtOrDefault(index);
            var result = item?.ToDropdownData();
            return result;
        }

        /// <summary>
        /// List.FindIndex returns -1 when no enabled bank has this ID.
        /// </summary>
        public int FindIndex(int? id)
        {
            var index = g.EnabledLockerBanks.FindIndex(o => o.LockerBankID == id);
            return index;
        }

        public List<DropdownData> GetAll()
        {
            var items = GetActiveLockers();
            var result = new List<DropdownData>();
            foreach (var item in items)
            {
                var ddd = item.ToDropdownData();
                // Selection is checked by list membership, so it depends on how LockerBank
                // instances compare for equality.
                if (g.SelectedLockerBanks.Contains(item))
                    ddd.IsSelected = true;
                ddd.IsMultiSelectEnabled = true;
                // Items with no DisplayText1 are left out of the list.
                if (ddd.DisplayText1 != null)
                    result.Add(ddd);
            }
            return result;
        }

        public async Task<List<DropdownData>> StartsWith(string name, int? topN = null, int? locationID = null)
        {
            throw new NotSupportedException();
        }

        public async Task<List<DropdownData>> Contains(string name, int? topN = null, int? locationID = null)
        {
            throw new NotSupportedException();
        }

        public async Task<List<DropdownData>> Filter(FilterType filterType, string name, int? topN = null,
            int? locationID = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Wraps the synchronous GetAll in Task.Run to return a task.
        /// </summary>
        public Task<List<DropdownData>> GetAll(int? topN = null,
            int? locationID = null)
        {
            return Task.Run(() => GetAll());
        }
        #endregion
    }
}

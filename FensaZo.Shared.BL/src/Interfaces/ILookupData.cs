using System.Collections.Generic;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// A source of dropdown rows that can be searched (contacts, locations, locker banks, data
    /// sources).
    /// </summary>
    public interface ILookupData
    {
        int Count();

        DropdownData Find(string name);

        DropdownData Find(int? id, bool useFullName = false);

        Task<List<DropdownData>> GetAll(int? topN = null, int? locationID = null);

        Task<List<DropdownData>> StartsWith(string name, int? topN = null, int? locationID = null);

        Task<List<DropdownData>> Contains(string name, int? topN = null, int? locationID = null);
    }
}

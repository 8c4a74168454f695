/*
 * SQLite-stored definition of a data source, kept as plain strings.
 */
using MvvmHelpers;

namespace FensaZo.Shared.BL
{
    public class DataSourceDef : BusinessEntityBase
    {
        public string ApiName { get; set; }

        public string Columns { get; set; }

        public string SortBy { get; set; }

        public string Filter { get; set; }
    }
}

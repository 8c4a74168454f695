using System;
using MvvmHelpers;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// One cached server result per query. TableName, Columns and Filter identify the query.
    /// </summary>
    public class DataCache : BusinessEntityBase
    {
        public DateTime LastSync { get; set; } // Holds the timestamp when the data was synced

        public string TableName { get; set; }

        public string Columns { get; set; }

        public string Filter { get; set; }

        // The JsonData attribute holds the entire json data returned by the server
        public string JsonData { get; set; }

        public int RowCount { get; set; }

        public bool IsValid { get; set; }

        public DataCache()
        {
        }
    }
}

/*
 * Represents a named location in a hierarchy, stored as a SQLite row, exchanged as JSON, and able
 * to turn itself into a dropdown row. The database key ID and the JSON id are the same number,
 * with 0 in the database standing for null in JSON. Lowercase copies of the names are computed
 * from Name and FullName for indexed lookups.
 */
using Newtonsoft.Json;
using System;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class Location : IBusinessEntity, IDropdownData
    {
        [SQLite.PrimaryKey]
        [JsonIgnore]
        public int ID { get; set; }

        [SQLite.Ignore]
        [JsonProperty("id")]
        public int? LocationID
        {
            // ID 42 gives 42, while ID 0 gives null, and setting null stores 0, so an id of 0 and
            // a missing id can't be told apart.
            get { int? ret = null; if (ID != 0) ret = ID;  return ret; }
            set { ID = value.HasValue ? value.Value : 0;  }
        }

        public bool ShouldSerializeContactID()
        {
            return LocationID > 0;  
        }

        [SQLite.Indexed]
        [JsonProperty("parent_id")]
        public int? ParentID { get; set; }

        [SQLite.Indexed]
        [JsonIgnore]
        public int? TopLevelParentID { get; set; }

        [JsonIgnore]
        public string Hierarchy { get; set; }

        [SQLite.Ignore]
        [JsonProperty("hierarchy")]
        public int?[] HierarchyArray { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Always derived from Name; the empty setter discards whatever is written, including a
        /// value loaded from the database.
        /// </summary>
        [SQLite.Indexed]
        [JsonIgnore]
        public string NameLowerCase { get { return this.Name?.ToLowerInvariant(); } set { } }

        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [SQLite.Indexed]
        [JsonIgnore]
        public string FullNameLowerCase { get { return this.FullName?.ToLowerInvariant(); } set { } }

        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }

        [JsonProperty("modified_at")]
        public DateTime? ModifiedAt { get; set; }

        /// <summary>
        /// Neither stored nor sent; held only in memory.
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]
        public int AssetCount { get; set; }

        public Location()
        {
            this.IsDeleted = false;
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerFormatted);
        }

        public static Contact Deserialize(string json)
        {
            Contact result = null;

            try
            {
                result = JsonConvert.DeserializeObject<Contact>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }

            return result;
        }

        public DropdownData ToDropdownData(bool useFullName = false)
        {
            // The row's value is LocationID, so a location with ID 0 yields a null value;
            // useFullName picks FullName over Name as the shown text.
            var t = new DropdownData(this.LocationID, useFullName ? this.FullName : this.Name);
            t.IsDeleted = this.IsDeleted;
            return t;
        }
    }
}

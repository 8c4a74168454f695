/*
 * Models a locker bank both as a local SQLite row and as a JSON object exchanged as text.
 * Serialize and Deserialize convert it, while the static size helpers map LockerSize values to and
 * from localized display names. Properties marked Ignore are kept out of the table, and those also
 * marked JsonIgnore live only in memory. ToDropdownData turns a bank into a DropdownData entry
 * keyed by its JSON id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using SQLite;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.BL;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class LockerBank : IBusinessEntity
    {
        /// <summary>
        /// Local row key assigned by SQLite; JsonIgnore keeps it out of JSON, so it has no link to
        /// LockerBankID.
        /// </summary>
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int ID { get; set; }

        /// <summary>
        /// Identifier carried in the JSON "id" key; ToDropdownData uses this value, not the local
        /// ID.
        /// </summary>
        [JsonProperty("id")]
        public int LockerBankID { get; set; }

        [JsonProperty("locker_bank_number")]
        public String LockerBankNumber { get; set; }

        [JsonProperty("name")]
        public String Name { get; set; }

        /// <summary>
        /// Counts nested first by a string key and then by size; Ignore keeps them out of the
        /// SQLite table, so they only exist after JSON parsing.
        /// </summary>
        [Ignore, JsonProperty("available_locker_counts")]
        public Dictionary<String, Dictionary<LockerSize, Int32>> AvailableLockers { get; set; }

        [Ignore, JsonIgnore]
        public List<String> SizeColumns { get; set; }

        [Ignore, JsonIgnore]
        public String LockerBankType { get; set; }

        [Ignore, JsonIgnore]
        public List<String> SizeColumnNames { get; set; }

        /// <summary>
        /// Filled from total_available_locker_counts, while the next property takes locker_counts;
        /// check this pairing before reading either count.
        /// </summary>
        [Ignore, JsonProperty("total_available_locker_counts")]
        public Dictionary<LockerSize, Int32> LockerCount { get; set; }

        [Ignore, JsonProperty("locker_counts")]
        public Dictionary<LockerSize, Int32> TotalLockerCount { get; set; }

        [JsonProperty("available_locker_level")]
        public String LockerLevel { get; set; }

        [JsonProperty("information")]
        public String Info { get; set; }

        [JsonProperty("last_ping")]
        public String LastPing { get; set; }

        [Ignore, JsonProperty("is_enabled")]
        public Boolean IsEnabled { get; set; }

        [Ignore, JsonProperty("is_offline")]
        public Boolean IsOffline { get; set; }

        [JsonProperty("location_id")]
        public string LocationID { get; set; }

        [JsonProperty("location_full_name")]
        public string LocationFullName { get; set; }

        [JsonProperty("modified_at")]
        public string ModifiedAt { get; set; }

        [JsonProperty("modified_by")]
        public int ModifiedBy { get; set; }

        [JsonProperty("public_key")]
        public String PublicKey { get; set; }

        public LockerBank()
        {

        }

        public String Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerFormattedIgnoreNull);
        }

        public static LockerBank Deserialize(string json)
        {
            // Stays null if parsing throws; the failure is logged with the whole input and not
            // rethrown, so callers must check for null.
            LockerBank data = null;
            try
            {
                data = JsonConvert.DeserializeObject<LockerBank>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data: " + json, ex);
            }
            return data;
        }

        public static String GetSizeName(LockerSize? size)
        {
            // Chained comparisons on the nullable enum: a null size, or a value outside the seven
            // named sizes, matches none of them and yields string.Empty.
            var result = size == LockerSize.XXS  ? TextResources.locker_size_xxs :
                size == LockerSize.XS   ? TextResources.locker_size_xs :
                size == LockerSize.S    ? TextResources.locker_size_s   :
                size == LockerSize.M    ? TextResources.locker_size_m   :
                size == LockerSize.L    ? TextResources.locker_size_l   :
                size == LockerSize.XL   ? TextResources.locker_size_xl  :
                size == LockerSize.XXL  ? TextResources.locker_size_xxl : string.Empty;
            return result;
        }

        public static LockerSize GetSize(string sizeName)
        {
            // Every branch below assigns, so this starting value is never returned. Any name that
            // matches none of the first six resources, compared case-insensitively with the
            // invariant culture, falls through to XXL. A null sizeName throws on the Equals call.
            LockerSize size = LockerSize.XXS;
            if (sizeName.Equals(TextResources.locker_size_xxs, StringComparison.InvariantCultureIgnoreCase))
                size = LockerSize.XXS;
            else if (sizeName.Equals(TextResources.locker_size_xs, StringComparison.InvariantCultureIgnoreCase))
                size = LockerSize.XS;
            else if (sizeName.Equals(TextResources.locker_size_s, StringComparison.InvariantCultureIgnoreCase))
                size = LockerSize.S;
            else if (sizeName.Equals(TextResources.locker_size_m, StringComparison.InvariantCultureIgnoreCase))
                size = LockerSize.M;
            else if (sizeName.Equals(TextResources.locker_size_l, StringComparison.InvariantCultureIgnoreCase))
                size = LockerSize.L;
            else if (sizeName.Equals(TextResources.locker_size_xl, StringComparison.InvariantCultureIgnoreCase))
                size = LockerSize.XL;
            else
                size = LockerSize.XXL;

            return size;
        }

        public DropdownData ToDropdownData()
        {
            DropdownData item = null;
            item = new DropdownData(LockerBankID, Name, LocationFullName);
            return item;
        }

    }
}

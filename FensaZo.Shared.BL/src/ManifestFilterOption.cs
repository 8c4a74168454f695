/*
 * Holds the manifest list's filter and sort choices, and a recent-item record, both stored as JSON
 * text. ManifestFilterOption starts with an ascending tracking-number sort, zero received-date
 * days and empty building and floor lists. Clone copies a filter by serializing and then
 * deserializing it. RecentItem re-exposes the base ID under the JSON key id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Defines the manifest list filter options
    /// </summary>
    public class ManifestFilterOption : BusinessEntityBase
    {
        public int SelectedTab { get; set; }
        
        #region Sort

        public SortOrder SortOrder { get; set; }

        public SortField SortField { get; set; }

        public string SortFieldName { get; set; }

        #endregion

        #region Date

        /// <summary>
        /// gets or sets the received date filter
        /// </summary>
        public int ReceivedDateDays { get; set; }

        public string ReceivedDateDaysText { get; set; }

        #endregion

        #region Building Level and Floor

        /// <summary>
        /// gets or sets a list of building 
        /// </summary>
        /// <value>
        /// The buildings.
        /// </value>
        public List<int?> Buildings { get; set; }

        public string BuildingsText { get; set; }

        /// <summary>
        /// gets or sets a list of floors
        /// </summary>
        /// <value>
        /// The floors.
        /// </value>
        public List<int?> Floors { get; set; }

        public string FloorsText { get; set; }

        #endregion

        public int FilterCount { get; set; }

        public ManifestFilterOption()
        {
            SetDefaultSort();
            ReceivedDateDays = 0;
            // The lists start empty rather than null, and during Deserialize Newtonsoft adds
            // parsed items into these existing lists.
            Buildings = new List<int?>();
            Floors = new List<int?>();
        }

        public void SetDefaultSort()
        {
            this.SortOrder = SortOrder.ASCENDING;
            this.SortField = SortField.TRACKING_NUMBER;
            // The name string is set together with the enum so that both describe the same sort
            // field.
            SortFieldName = "TrackingNumber";
        }

        /// <summary>
        /// Serializes the filter option root.
        /// </summary>
        public string Serialize()
        {
            // Uses Newtonsoft's default settings, unlike the Util settings used by the other
            // types, so null values are written as well.
            string result = JsonConvert.SerializeObject(this);
            
            return result;
        }

        public static ManifestFilterOption Deserialize(string json)
        {
            // This default object is returned if parsing throws, so after logging this Deserialize
            // falls back to defaults instead of returning null.
            ManifestFilterOption root = new ManifestFilterOption();
            try
            {
                root = (ManifestFilterOption)JsonConvert.DeserializeObject(json, typeof(ManifestFilterOption));
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error deserializing json " + json, ex);
            }
            return root;
        }

        public static ManifestFilterOption Clone(ManifestFilterOption source)
        {
            // Deep copy through JSON: only what the serializer writes is carried over, and a null
            // source throws here.
            string json = source.Serialize();
            ManifestFilterOption filters = ManifestFilterOption.Deserialize(json);
            return filters;
        }

    }


    public class RecentItem : BusinessEntityBase
    {
        [JsonIgnore]
        public String ItemType { get; set; }

        /// <summary>
        /// The new keyword hides the base ID so that the JSON key id can be attached, while the
        /// value is still stored in base.ID.
        /// </summary>
        [JsonProperty("id")]
        public new int ID
        {
            get { return base.ID; }
            set { base.ID = value; }
        }

        [JsonProperty("name")]
        public String Name { get; set; }

        [JsonProperty("last_used")]
        public DateTime LastUsed { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static String SerializeList(List<RecentItem> list)
        {
            return JsonConvert.SerializeObject(list);
        }

        public static RecentItem Deserialize(string json)
        {
            // There is no try/catch here, so malformed JSON throws to the caller, and the same
            // holds for DeserializeList.
            return (RecentItem)JsonConvert.DeserializeObject(json, typeof(RecentItem));
        }

        public static List<RecentItem> DeserializeList(string json)
        {
            return (List<RecentItem>)JsonConvert.DeserializeObject(json, typeof(List<RecentItem>));
        }


    }
}

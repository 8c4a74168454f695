/*
 * Wraps a list of Location objects under the "locations" JSON key and converts it to and from JSON
 * text with Newtonsoft.Json. When parsing throws, Deserialize logs the error and returns null
 * instead of throwing, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class Locations
    {
        public Locations()
        {
            // Starts with an empty list so a newly built instance has a non-null Items.
            Items = new List<Location>();
        }

        [JsonProperty("locations")]
        public List<Location> Items { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static Locations Deserialize(string json)
        {
            Locations data = null;
            try
            {
                data = JsonConvert.DeserializeObject<Locations>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }
            return data;
        }
    }
}

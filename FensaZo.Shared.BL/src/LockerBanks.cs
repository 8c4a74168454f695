/*
 * Wraps a list of LockerBank objects under the "locker_banks" JSON key and converts it to and from
 * JSON with Newtonsoft.Json. A parse failure is logged and returns null rather than throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class LockerBanks
    {
        public LockerBanks()
        {
            Items = new List<LockerBank>();
        }

        [JsonProperty("locker_banks")]
        public List<LockerBank> Items { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static LockerBanks Deserialize(string json)
        {
            LockerBanks data = null;
            try
            {
                data = JsonConvert.DeserializeObject<LockerBanks>(json);
            }
            catch (Exception ex)
            {
                // Unlike Locations.Deserialize, the log message includes the full input text, so a
                // large payload is written in full to the log.
                Logger.Log(LogSeverity.Error, "Error parsing json data: " + json, ex);
            }
            return data;
        }
    }
}

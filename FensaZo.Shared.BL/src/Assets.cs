/*
 * A scan response holding matched assets and the raw decodes of the scanned code, built mainly
 * through Deserialize. GetScanType uses both lists to tell whether the scan failed and why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class Assets
    {
        [JsonProperty("assets")] public List<Asset> Items { get; set; }

        [JsonProperty("decoded")] public List<Decode> Decodes { get; set; }

        public Assets()
        {
            Items = new List<Asset>();
            Decodes = new List<Decode>();
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// A parse error is logged and an empty Assets is returned in its place. The time taken is
        /// logged in both cases.
        /// </summary>
        public static Assets Deserialize(string json)
        {
            var startTime = DateTime.Now;
            var obj = new Assets();
            try
            {
                obj = JsonConvert.DeserializeObject<Assets>(json);
            }
            catch (System.Exception ex)
            {
                Logger.Log(nameof(Asset) + "." + nameof(Deserialize), LogSeverity.Error, "Error parsing json data", ex);
            }

            Logger.LogTimeTaken(startTime);
            return obj;
        }

        public ScanType GetScanType()
        {
            var badScanType = ScanType.GoodScan;
            // There should be only one bad scan type in the Decodes list
            if (Decodes.Count > 0 && !Items.Any())
            {
                var decode = Decodes.Find(o => o.BadScanType != ScanType.GoodScan);
                if (decode != null)
                {
                    badScanType = decode.BadScanType;
                }
            }

            return badScanType;
        }
    }
}

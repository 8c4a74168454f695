/*
 * A barcode decode format from JSON. It holds runtime-only data beside it: the decoded result, the
 * formatted barcode and the list of field rules.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FensaZo.Shared.BL
{
    public class DecodeFormat
    {
        /// <summary>
        /// These three are JsonIgnore, so Serialize drops them and Deserialize never fills them.
        /// The constructor sets them to empty objects.
        /// </summary>
        [JsonIgnore]
        public DecodedData DecodedData { get; set; }

        [JsonIgnore]
        public string FormattedBarcode { get; set; }

        [JsonIgnore]
        public List<DecodeField> DecodeFields { get; set; }

        [JsonProperty("id")]
        public int DecodeFormatId { get; set; }

        [JsonProperty("country_code")]
        public string Country { get; set; }

        [JsonProperty("carrier_id")]
        public int? CarrierId { get; set; }

        [JsonProperty("bad_scan_type")]
        public ScanType BadScanType { get; set; }

        [JsonProperty("max_length")]
        public int? MaxLength { get; set; }

        [JsonProperty("min_length")]
        public int? MinLength { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("pattern")]
        public string Pattern { get; set; }

        /// <summary>
        /// With no JsonProperty, this is written under its own name, LastUpdated.
        /// </summary>
        public string LastUpdated { get; set; }

        public DecodeFormat()
        {
            DecodeFields = new List<DecodeField>();
            DecodedData = new DecodedData();
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerFormatted);
        }

        /// <summary>
        /// Unlike Assets.Deserialize, parse errors are not caught here. The "as" cast yields null
        /// when the JSON text is null.
        /// </summary>
        public static DecodeFormat Deserialize(string json)
        {
            return JsonConvert.DeserializeObject(json, typeof(DecodeFormat)) as DecodeFormat;
        }
    }
}

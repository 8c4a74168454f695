/*
 * Holds three display and data flags for one field, stored through its base entity class and
 * exchanged as JSON.
 */
namespace FensaZo.Shared.BL
{
    using Newtonsoft.Json;
    using SQLite;

    public class FieldDef : BusinessEntityBase
    {
        [JsonProperty("display")]
        public bool Display { get; set; }

        [JsonProperty("retainLastEntry")]
        public bool RetainLastEntry { get; set; }

        [JsonProperty("useDataFrom2D")]
        public bool UseDataFrom2D { get; set; }

        public FieldDef()
        {
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static FieldDef Deserialize(string json)
        {
            // Unlike the other Deserialize helpers, malformed JSON throws here rather than
            // returning null.
            return (FieldDef)JsonConvert.DeserializeObject(json, typeof(FieldDef));
        }
    }
}

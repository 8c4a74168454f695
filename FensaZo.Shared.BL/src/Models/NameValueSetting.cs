using System;
using Newtonsoft.Json;
using SQLite;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// A named setting value: app settings are stored with UserID 0, user settings with the
    /// user's id. JSON form {"name": ..., "value": ...}.
    /// </summary>
    [JsonObject]
    public class NameValueSetting : IBusinessEntity
    {
        [PrimaryKey]
        [AutoIncrement]
        [JsonIgnore]
        public int ID { get; set; }

        [Indexed]
        [JsonIgnore]
        public int UserID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool IsDirty { get; set; }

        public NameValueSetting()
        {
        }

        public NameValueSetting(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static NameValueSetting Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<NameValueSetting>(json);
        }
    }

    /// <summary>
    /// Per-layout settings kept on the device.
    /// </summary>
    public class LayoutSetting : IBusinessEntity
    {
        [PrimaryKey]
        [AutoIncrement]
        public int ID { get; set; }

        [Indexed]
        public int LayoutId { get; set; }
    }
}

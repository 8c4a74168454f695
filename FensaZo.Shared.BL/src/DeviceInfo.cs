/*
 * Describes a device for JSON exchange, mapping its properties to snake_case keys, and carries an
 * extra settings object that travels as a nested JSON string rather than a nested object.
 */
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    public class DeviceInfo
    {
        [JsonProperty("serial_number")]
        public string DeviceID { get; set; }

        [JsonProperty("id")]
        public int? ID { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("os_version")]
        public string OsVersion { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("last_login_time")]
        public System.DateTime? LastLogin { get; set; }

        [JsonProperty("last_sync_time")]
        public System.DateTime? LastSuccessfulSync { get; set; }

        [JsonIgnore]
        public DeviceCustomProperty CustomProperty { get; set; }

        /// <summary>
        /// The custom_properties key holds a JSON-encoded string. The getter serializes
        /// CustomProperty, so LastAutoTrackingNumber 12 gives {"LastAutoTrackingNumber":12}, and
        /// the setter parses it back; null in either direction gives null.
        /// </summary>
        [JsonProperty("custom_properties")]
        public string CustomPropertiesJSON
        {
            get
            {
                string result = this.CustomProperty == null ? null : JsonConvert.SerializeObject(this.CustomProperty);
                return result;
            }
            set
            {
                this.CustomProperty = value == null ? null : JsonConvert.DeserializeObject<DeviceCustomProperty>(value);
            }
        }

        public DeviceInfo()
        {
            // Starts with an empty settings object, so CustomProperty is non-null unless a null
            // custom_properties value is read.
            this.CustomProperty = new DeviceCustomProperty();
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerFormatted);
        }
    }

    public class DeviceCustomProperty
    {
        public int LastAutoTrackingNumber { get; set; }
    }
}

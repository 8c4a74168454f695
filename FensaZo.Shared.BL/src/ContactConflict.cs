/*
 * A server conflict response for a contact, holding the status, message and time, with the
 * conflicting contact carried in Data.
 */
using Newtonsoft.Json;
using System;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class ContactConflict : Contact
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("data")] public Contact Data { get; set; }
        [JsonProperty("message")] public string Message { get; set; }

        [JsonProperty("status")] public int StatusCode { get; set; }

        [JsonProperty("timestamp")] public DateTime Timestamp { get; set; }

        /// <summary>
        /// Hides Contact.Deserialize for this type. A parse error is logged and null is returned,
        /// so callers must check for null.
        /// </summary>
        public new static ContactConflict Deserialize(string json)
        {
            ContactConflict newContact = null;
            try
            {
                newContact = JsonConvert.DeserializeObject<ContactConflict>(json);
            }
            catch (System.Exception ex)
            {
                Logger.Log(nameof(ContactConflict) + "." + nameof(Deserialize), LogSeverity.Error,
                    "Error parsing json data", ex);
            }

            return newContact;
        }
    }
}

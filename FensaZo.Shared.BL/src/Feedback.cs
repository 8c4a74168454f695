/*
 * Carries a user's feedback on a page, a contact email, comments and a rating, and converts it to
 * and from JSON with snake_case keys. Deserialize logs and returns null when the JSON can't be
 * parsed.
 */
using Newtonsoft.Json;
using System;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class Feedback
    {
        [JsonProperty("page_title")]
        public string pageTitle { get; set; }

        [JsonProperty("email")]
        public string email { get; set; }

        [JsonProperty("comments")]
        public string comments { get; set; }

        /// <summary>
        /// A plain int, so a missing rating reads as 0.
        /// </summary>
        [JsonProperty("rating")]
        public int rating { get; set; }

        public Feedback()
        {
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static Feedback Deserialize(string json)
        {
            Feedback pd = null;
            try
            {
                pd = JsonConvert.DeserializeObject<Feedback>(json);
            }
            catch (Exception ex)
            {
                Logger.Log("Assets.Deserialize", LogSeverity.Error, "Error parsing json data", ex);
            }

            return pd;
        }
    }
}

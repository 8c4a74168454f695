/*
 * An alert attached to a tracked item, read from and written to JSON and also stored as a SQLite
 * row, with the database key and the JSON "id" sharing one value. Properties marked Ignore exist
 * only in JSON or are computed, and those marked JsonIgnore exist only in the database or the UI.
 * The list of extra notification emails is kept in SQLite through a JSON text column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmHelpers;
using Newtonsoft.Json;
using SQLite;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class AssetAlert : ObservableObject, IBusinessEntity
    {
        private string _alertBody;
        /// <summary>
        /// The SQLite key; it reaches JSON only through AlertID, which reads and writes this same
        /// value.
        /// </summary>
        [PrimaryKey] [JsonIgnore] public int ID { get; set; }
        [Ignore] [JsonProperty("id")] public int AlertID { get => ID; set => ID = value; }

        [JsonProperty("alert_body")]
        public string Body
        {
            get => _alertBody;
            set => SetProperty(ref _alertBody, value);
        }

        [JsonProperty("close_once_triggered")] public bool ShowOnlyOnce { get; set; }

        [JsonProperty("effective_from")] public DateTime? EffectiveFrom { get; set; }

        [JsonProperty("effective_to")] public DateTime? EffectiveTo { get; set; }

        [JsonProperty("last_triggered_at")] public DateTime? LastTrigger { get; set; }

        [JsonProperty("modified_at")] public DateTime? ModifiedAt { get; set; }

        [JsonProperty("modified_by")] public int ModifiedBy { get; set; }

        [JsonProperty("modified_by_name")]
        public string ModifiedByName { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerialize plus a property name, so returning false means the
        /// modifier name is read from incoming JSON but never written out.
        /// </summary>
        public bool ShouldSerializeModifiedByName()
        {
            return false;
        }

        [JsonProperty("recipient_fullname")] public string RecipientFullname { get; set; }
        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("recipient_id")] public int? RecipientID { get; set; }

        [JsonProperty("status")] public bool Status { get; set; }

        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }

        [JsonIgnore]
        [Ignore]
        public string CreatedAtText => Util.GetFormattedDateTime(CreatedAt?.ToLocalTime(), false, false, false, false);

        [JsonProperty("additional_notification_emails")]
        [Ignore]
        public List<string> AdditionalNotificationEmails { get; set; }

        [JsonIgnore]
        public string AdditionalNotificationEmailsJson
        {
            get
            {
                string jsonString = null;

                if (AdditionalNotificationEmails != null
                    && AdditionalNotificationEmails.Any())
                {
                    jsonString = JsonConvert.SerializeObject(AdditionalNotificationEmails,
                        Util.JsonSerializerUnformattedIgnoreNull);
                }

                return jsonString;
            }
            set
            {
                if (value != null)
                    AdditionalNotificationEmails =
                        (List<string>) JsonConvert.DeserializeObject(value, typeof(List<string>));
            }
        }

        [JsonProperty("tracking_number")] public string TrackingNumber { get; set; }

        [JsonIgnore] [Ignore] public bool IsTrackingNumberExist => !string.IsNullOrEmpty(TrackingNumber);

        [JsonIgnore] [Ignore] public bool IsRecipientExist => RecipientID.HasValue;

        /// <summary>
        /// Both bounds must be set; an alert with only a start date does not count as scheduled.
        /// </summary>
        [JsonIgnore] [Ignore] public bool IsAlertScheduled => EffectiveFrom.HasValue && EffectiveTo.HasValue;
    }
}

using System;
using MvvmHelpers;
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// One event in an asset's history as the server returns it (newest first).
    /// </summary>
    [JsonObject]
    public class Event
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        [JsonProperty("status_id")]
        public int? StatusID { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("signature_path")]
        public string SignaturePath { get; set; }

        [JsonProperty("proof_of_delivery_image")]
        public string ProofOfDeliveryImage { get; set; }

        [JsonProperty("proof_of_delivery_scan_id")]
        public string ProofOfDeliveryScanId { get; set; }
    }

    /// <summary>
    /// The value of one custom field on an asset. A form's entry binds to Value, so a change is
    /// told to the binding.
    /// </summary>
    [JsonObject]
    public class CustomProperty : ObservableObject
    {
        string _value;

        [JsonProperty("custom_field_id")]
        public int CustomFieldID { get; set; }

        [JsonProperty("value")]
        public string Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }

        public CustomProperty()
        {
        }

        public CustomProperty(int customFieldID, string value)
        {
            CustomFieldID = customFieldID;
            Value = value;
        }
    }
}

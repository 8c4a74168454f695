/*
 * Defines the shapes of a package tracking response read from JSON: the package itself, the sender
 * and recipient addresses, and a list of scan events. Deserialize is the entry point; it turns a
 * JSON string into this tree and returns null instead of throwing when parsing fails. Dates arrive
 * as numbers. Each event exposes its own date as a DateTime through Util.JsonDateToDateTime, while
 * package-level dates stay raw.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FensaZo.Shared.BL
{
    public class ExternalPackageDetails
    {
        [JsonProperty("packageIdentifier")]
        public string PackageIdentifier { get; set; }

        [JsonProperty("trackingNumber")]
        public string TrackingNumber { get; set; }

        [JsonProperty("packageStatus")]
        public string PackageStatus { get; set; }

        /// <summary>
        /// Kept as the raw number from the JSON; no conversion to a date happens in this class.
        /// </summary>
        [JsonProperty("shipDate")]
        public long ShipDate { get; set; }

        /// <summary>
        /// Typed as object, so any JSON token, including null, a number or a string, is accepted as
        /// it is.
        /// </summary>
        [JsonProperty("deliveryDate")]
        public object DeliveryDate { get; set; }

        [JsonProperty("lastPackageStatusDate")]
        public long LastPackageStatusDate { get; set; }

        [JsonProperty("serviceCode")]
        public string ServiceCode { get; set; }

        [JsonProperty("serviceName")]
        public string ServiceName { get; set; }

        /// <summary>
        /// Sender and recipient use two separate classes with the same keys, so code that formats
        /// an address must handle each type.
        /// </summary>
        [JsonProperty("senderAddress")]
        public SenderAddress SenderAddress { get; set; }

        [JsonProperty("recipientAddress")]
        public RecipientAddress RecipientAddress { get; set; }

        [JsonProperty("trackingDetailsList")]
        public IList<ExternalTrackingEvent> TrackingEvents { get; set; }

        /// <summary>
        /// Starts with an empty list, so a response without trackingDetailsList still gives an
        /// empty, non-null list; an explicit JSON null replaces it with null.
        /// </summary>
        public ExternalPackageDetails()
        {
            this.TrackingEvents = new List<ExternalTrackingEvent>();
        }

        public static ExternalPackageDetails Deserialize(string json)
        {
            ExternalPackageDetails pd = null;
            try
            {
                // Any exception, whether from malformed JSON or from a value that doesn't fit a
                // property type, is logged and becomes a null result, so callers must check for
                // null.
                pd = JsonConvert.DeserializeObject<ExternalPackageDetails>(json);
            }
            catch (Exception ex)
            {
                Logger.Log("PackageDetailExternal.Deserialize", LogSeverity.Error, "Error parsing json data", ex);
            }

            return pd;
        }
    }

    public class SenderAddress
    {
        [JsonProperty("company")]
        public string Company { get; set; }

        /// <summary>
        /// The name fields and StreetLine4 are typed as object, so they take whatever JSON token
        /// the response holds.
        /// </summary>
        [JsonProperty("firstName")]
        public object FirstName { get; set; }

        [JsonProperty("middleName")]
        public object MiddleName { get; set; }

        [JsonProperty("lastName")]
        public object LastName { get; set; }

        [JsonProperty("fullName")]
        public object FullName { get; set; }

        [JsonProperty("streetLine1")]
        public string StreetLine1 { get; set; }

        [JsonProperty("streetLine2")]
        public string StreetLine2 { get; set; }

        [JsonProperty("streetLine3")]
        public string StreetLine3 { get; set; }

        [JsonProperty("streetLine4")]
        public object StreetLine4 { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty("isoCountry")]
        public string IsoCountry { get; set; }

        [JsonProperty("type")]
        public object Type { get; set; }

        /// <summary>
        /// A JSON null for these non-nullable flags makes Deserialize fail and return null.
        /// </summary>
        [JsonProperty("verified")]
        public bool Verified { get; set; }

        [JsonProperty("lastLineOnly")]
        public bool LastLineOnly { get; set; }
    }

    public class RecipientAddress
    {
        [JsonProperty("company")]
        public string Company { get; set; }

        [JsonProperty("firstName")]
        public object FirstName { get; set; }

        [JsonProperty("middleName")]
        public object MiddleName { get; set; }

        [JsonProperty("lastName")]
        public object LastName { get; set; }

        [JsonProperty("fullName")]
        public object FullName { get; set; }

        [JsonProperty("streetLine1")]
        public string StreetLine1 { get; set; }

        [JsonProperty("streetLine2")]
        public string StreetLine2 { get; set; }

        [JsonProperty("streetLine3")]
        public string StreetLine3 { get; set; }

        [JsonProperty("streetLine4")]
        public object StreetLine4 { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty("isoCountry")]
        public string IsoCountry { get; set; }

        [JsonProperty("type")]
        public object Type { get; set; }

        [JsonProperty("verified")]
        public bool Verified { get; set; }

        [JsonProperty("lastLineOnly")]
        public bool LastLineOnly { get; set; }
    }

    public class ExternalTrackingEvent
    {
        /// <summary>
        /// Raw date number from the response; it is nullable so that an event without a date still
        /// parses.
        /// </summary>
        [JsonProperty("eventDate")]
        public long? EventDateTicks { get; set; }

        /// <summary>
        /// Computed on each read and never serialized; what a null EventDateTicks gives depends on
        /// Util.JsonDateToDateTime.
        /// </summary>
        [JsonIgnore]
        public DateTime EventDate
        {
            get { return Util.JsonDateToDateTime(this.EventDateTicks); }
        }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty("isoCountry")]
        public string IsoCountry { get; set; }

        [JsonProperty("packageStatus")]
        public string Status { get; set; }

        [JsonProperty("scanDescription")]
        public string StatusDescription { get; set; }
    }
}

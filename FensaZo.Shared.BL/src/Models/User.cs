using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// A user who logged in on this device. The login response body (Metadata) holds the user's
    /// account details and rights; ProcessMetadata reads them into this object. The password is
    /// kept only as a hash, the tokens only on the device.
    /// </summary>
    [JsonObject]
    public class User : IBusinessEntity
    {
        public const string AuthTokenPropertyName = nameof(AuthToken);
        public const string OktaRefreshTokenPropertyName = nameof(OktaRefreshToken);

        /// <summary>
        /// The server's user id (AccountManager takes it from the login answer's user_id header,
        /// ServiceHelper sends it back), so one row per user: not a local counter.
        /// </summary>
        [PrimaryKey]
        [JsonIgnore]
        public int ID { get; set; }

        [JsonProperty("user_id")]
        public int UserID { get; set; }

        [Indexed]
        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [JsonIgnore]
        public string Password { get; set; }

        [JsonIgnore]
        public string OktaRefreshToken { get; set; }

        [JsonIgnore]
        public string AuthToken { get; set; }

        [JsonIgnore]
        public string AccessToken { get; set; }

        /// <summary>The raw login response body.</summary>
        [JsonIgnore]
        public string Metadata { get; set; }

        [JsonProperty("company_name")]
        public string CompanyName { get; set; }

        [JsonProperty("market_country")]
        public string MarketCountry { get; set; }

        [JsonProperty("subscription_id")]
        public string SubscriptionID { get; set; }

        /// <summary>Server time of the login (UTC), used to detect a wrong device clock.</summary>
        [JsonProperty("login_time")]
        public DateTime LoginTime { get; set; }

        [JsonProperty("account_expiry_date")]
        public DateTime AccountExpiryDate { get; set; }

        [JsonProperty("max_recipients")]
        public int MaxRecipients { get; set; }

        [JsonProperty("location_id")]
        public int? LocationID { get; set; }

        [JsonProperty("location_full_name")]
        public string LocationFullName { get; set; }

        [Ignore]
        [JsonProperty("location_ids")]
        public List<int> LocationIDs { get; set; }

        [JsonProperty("allow_all_locations")]
        public bool AllowAllLocations { get; set; }

        [JsonProperty("is_admin")]
        public bool IsAdmin { get; set; }

        [JsonProperty("has_asset")]
        public bool HasAsset { get; set; }

        [JsonProperty("has_basic_receive")]
        public bool HasBasicReceive { get; set; }

        [JsonProperty("has_batch_receive")]
        public bool HasBatchReceive { get; set; }

        [JsonProperty("has_custom_fields")]
        public bool HasCustomFields { get; set; }

        [JsonProperty("has_delivery")]
        public bool HasDelivery { get; set; }

        [JsonProperty("has_generate_tracking_number")]
        public bool HasGenerateTrackingNumber { get; set; }

        [JsonProperty("has_group_delivery")]
        public bool HasGroupDelivery { get; set; }

        [JsonProperty("has_quick_receive")]
        public bool HasQuickReceive { get; set; }

        [JsonProperty("has_label_printing")]
        public bool HasLabelPrinting { get; set; }

        [JsonProperty("has_signature")]
        public bool HasSignature { get; set; }

        [JsonProperty("has_photo_capture")]
        public bool HasPhotoCapture { get; set; }

        [JsonProperty("has_notification")]
        public bool HasNotification { get; set; }

        [JsonProperty("has_package_checkpoint_service")]
        public bool HasPackageCheckpointService { get; set; }

        [JsonProperty("has_package_location_service")]
        public bool HasPackageLocationService { get; set; }

        [JsonProperty("has_recipient_location_service")]
        public bool HasRecipientLocationService { get; set; }

        [JsonProperty("has_ilp_locker_feature")]
        public bool HasILPLockerFeature { get; set; }

        [JsonProperty("has_american_locker_feature")]
        public bool HasAmericanLockerFeature { get; set; }

        [JsonProperty("has_luxer_locker_feature")]
        public bool HasLuxerLockerFeature { get; set; }

        public User()
        {
            LocationIDs = new List<int>();
        }

        /// <summary>
        /// Reads the login response body (JSON object) into this user. False when it is empty,
        /// not valid JSON or has no user id.
        /// </summary>
        public bool ProcessMetadata()
        {
            if (!Util.HasValue(Metadata))
                return false;
            try
            {
                JsonConvert.PopulateObject(Metadata, this);
                if (LocationIDs == null)
                    LocationIDs = new List<int>();
                return UserID != 0;
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing user metadata", ex);
                return false;
            }
        }
    }
}

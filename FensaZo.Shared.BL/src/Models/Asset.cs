/*
 * Asset is both a sqlite-net row and a Json.NET object. Its attributes decide which members are
 * stored, which are sent, and which exist only on the device. Lists go to SQLite as JSON text
 * through the *Json properties, while the list properties themselves are ignored by SQLite.
 * GetProperty and SetProperty map layout field names onto values by reflection: "custom_N" names
 * go to CustomProperties, and other names are matched first by JSON name, then by property name.
 * TempAsset copies a subset of an asset's values into its own auto-numbered row, making queued
 * snapshots that later edits to the asset do not touch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using SQLite;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// A tracked package or asset, stored in SQLite and exchanged as JSON. ID is the database key
    /// and AssetID its JSON form; assets created on the device have a negative temporary id until
    /// the server assigns one. Custom field values and events are kept as JSON text columns.
    /// </summary>
    [JsonObject]
    public class Asset : IBusinessEntity, INotifyPropertyChanged
    {
        /// <summary>Raised by SetProperty, so a form bound to the asset shows values set by field name.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Followed by the custom field id: "custom_12" refers to CustomFieldID 12.
        /// </summary>
        public const string CUSTOM_FIELD_PREFIX = "custom_";

        /// <summary>
        /// Not auto-increment, so whoever creates the asset supplies the key. JsonIgnore keeps it
        /// out of JSON, where AssetID carries it instead.
        /// </summary>
        [PrimaryKey]
        [JsonIgnore]
        public int ID { get; set; }

        /// <summary>
        /// Ignore keeps this alias from becoming a second column; it reads and writes the same ID.
        /// </summary>
        [Ignore]
        [JsonProperty("id")]
        public int AssetID
        {
            get { return ID; }
            set { ID = value; }
        }

        /// <summary>
        /// Json.NET calls this ShouldSerialize&lt;Name&gt; method before writing the property. An
        /// asset with ID -3 is therefore sent without "id", while ID 57 is sent as "id": 57.
        /// </summary>
        public bool ShouldSerializeAssetID()
        {
            return IsOnServer;
        }

        /// <summary>The server knows the asset once it has a positive id.</summary>
        [Ignore]
        [JsonIgnore]
        public bool IsOnServer => AssetID > 0;

        /// <summary>
        /// NOCASE makes SQLite compare and sort tracking numbers without regard to ASCII letter
        /// case.
        /// </summary>
        [Indexed]
        [Collation("NOCASE")]
        [JsonProperty("tracking_number")]
        public string TrackingNumber { get; set; }

        /// <summary>
        /// A flags value: IsPackage and IsAsset test single bits, so Package|Asset (3) counts as
        /// both.
        /// </summary>
        [JsonProperty("type")]
        public CollectionType Type { get; set; }

        [JsonProperty("carrier_id")]
        public int? CarrierID { get; set; }

        [JsonProperty("carrier_name")]
        public string CarrierName { get; set; }

        [Indexed]
        [JsonProperty("recipient_id")]
        public int? RecipientID { get; set; }

        [JsonProperty("recipient_name")]
        public string RecipientName { get; set; }

        [JsonProperty("recipient_location_id")]
        public int? RecipientLocationID { get; set; }

        [JsonProperty("recipient_location_name")]
        public string RecipientLocationName { get; set; }

        [Indexed]
        [JsonProperty("sender_id")]
        public int? SenderID { get; set; }

        [JsonProperty("sender_name")]
        public string SenderName { get; set; }

        [JsonProperty("assigned_id")]
        public int? DeliveredToID { get; set; }

        [JsonProperty("assigned_name")]
        public string DeliveredToName { get; set; }

        [JsonProperty("location_id")]
        public int? LocationID { get; set; }

        [JsonProperty("location_name")]
        public string LocationName { get; set; }

        [JsonProperty("status_id")]
        public int? StatusID { get; set; }

        [JsonProperty("status_name")]
        public string StatusName { get; set; }

        /// <summary>
        /// Kept in the database but never sent; TempAsset copies it alongside StatusID.
        /// </summary>
        [JsonIgnore]
        public int? OldStatusID { get; set; }

        [JsonProperty("event_id")]
        public int? EventID { get; set; }

        [JsonProperty("event_comments")]
        public string EventComments { get; set; }

        [JsonProperty("comments")]
        public string Comments { get; set; }

        [JsonProperty("scan_id")]
        public string ScanID { get; set; }

        [JsonProperty("is_damaged")]
        public bool IsDamaged { get; set; }

        [JsonProperty("is_checkpointed")]
        public bool IsCheckpointed { get; set; }

        [JsonProperty("status_timestamp")]
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Computed from Timestamp on every read; neither stored nor serialized.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string TimestampText => Util.GetFormattedDateTime(Timestamp, true);

        [JsonProperty("signature_image_id")]
        public int? SignatureImageID { get; set; }

        [JsonProperty("proof_of_delivery_image_id")]
        public int? ProofOfDeliveryImageID { get; set; }

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        [JsonProperty("modified_at")]
        public DateTime? ModifiedAt { get; set; }

        [JsonProperty("modified_by")]
        public int? ModifiedBy { get; set; }

        [JsonProperty("modified_by_name")]
        public string ModifiedByName { get; set; }

        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Stored so pending uploads survive a restart, but never sent to the server.
        /// </summary>
        [JsonIgnore]
        public bool IsSyncPending { get; set; }

        /// <summary>Earliest time a failed upload is tried again.</summary>
        [JsonIgnore]
        public DateTime? SyncRetryTime { get; set; }

        #region Locker

        [JsonProperty("locker_bank_id")]
        public int? LockerBankID { get; set; }

        [JsonProperty("locker_bank_number")]
        public string LockerBankNumber { get; set; }

        [JsonProperty("locker_bank_name")]
        public string LockerBankName { get; set; }

        [JsonProperty("locker_name")]
        public string LockerName { get; set; }

        [JsonProperty("locker_number")]
        public int? LockerNumber { get; set; }

        [JsonProperty("rear_locker_number")]
        public string RearLockerNumber { get; set; }

        [JsonProperty("locker_size")]
        public string LockerSize { get; set; }

        [JsonProperty("locker_type")]
        public string LockerType { get; set; }

        /// <summary>
        /// Used only while LockerNumber is null.
        /// </summary>
        private string lockerFullName;

        /// <summary>The locker as the form shows it ("NO: 9 - Lobby Lockers") once a locker is set (the form writing it back changes nothing); else the text last given. A bank picked in the form's bank picker gives only LockerName.</summary>
        [JsonProperty("locker_full_name")]
        public string LockerFullName
        {
            // With a locker number, the text comes from the resource format, using LockerBankName
            // or, when that is empty, LockerName. For LockerNumber 9 with no bank name, it uses
            // LockerName.
            get { return LockerNumber.HasValue ? string.Format(FensaZo.Shared.Localization.Resx.TextResources.form_reserved_locker_fullname_format, LockerNumber, string.IsNullOrEmpty(LockerBankName) ? LockerName : LockerBankName) : lockerFullName; }
            // While LockerNumber is set, writes are dropped. If JSON gives locker_full_name before
            // locker_number, the text is stored but then hidden by the getter.
            set { if (!LockerNumber.HasValue) lockerFullName = value; }
        }

        [JsonProperty("is_locker_reserved")]
        public bool IsLockerReserved { get; set; }

        [Ignore]
        [JsonIgnore]
        public Locker Locker { get; set; }

        /// <summary>Put into a locker from the back (rear load).</summary>
        [Ignore]
        [JsonIgnore]
        public bool IsRearLocker => !string.IsNullOrEmpty(RearLockerNumber);

        [Ignore]
        [JsonIgnore]
        public bool IsInLocker => LockerNumber.HasValue;

        /// <summary>The locker bank as the locker bank field binds it (layout name "LockerIDS").</summary>
        [Ignore]
        [JsonIgnore]
        public int? LockerIDS { get => LockerBankID; set => LockerBankID = value; }

        /// <summary>The stored signature as the signature field reads it (layout name "signature").</summary>
        [Ignore]
        [JsonIgnore]
        public int? signature => SignatureImageID;

        /// <summary>The stored proof photo as the delivery image field reads it (layout name "delivery_image").</summary>
        [Ignore]
        [JsonIgnore]
        public int? delivery_image => ProofOfDeliveryImageID;

        /// <summary>The locker as the assigned locker field binds it (layout name "AssignedLockerID").</summary>
        [Ignore]
        [JsonIgnore]
        public int? AssignedLockerID { get => LockerNumber; set => LockerNumber = value; }

        #endregion

        #region Kept as JSON text

        /// <summary>
        /// This is the SQLite column for the list. It is serialized on every read, for insert and
        /// update, and parsed on load. A null or empty column gives an empty list, not null. The
        /// server sees the list itself as "custom_properties".
        /// </summary>
        [JsonIgnore]
        public string CustomPropertiesJson
        {
            get { return CustomProperties == null ? null : JsonConvert.SerializeObject(CustomProperties); }
            set { CustomProperties = string.IsNullOrEmpty(value) ? new List<CustomProperty>() : JsonConvert.DeserializeObject<List<CustomProperty>>(value); }
        }

        /// <summary>
        /// Ignored by SQLite, which cannot store a list; reaches the database only through
        /// CustomPropertiesJson.
        /// </summary>
        [Ignore]
        [JsonProperty("custom_properties")]
        public List<CustomProperty> CustomProperties { get; set; }

        [JsonIgnore]
        public string EventsJson
        {
            // Same scheme as CustomPropertiesJson: the "events" list is kept as JSON text in this
            // column.
            get { return Events == null ? null : JsonConvert.SerializeObject(Events); }
            set { Events = string.IsNullOrEmpty(value) ? new List<Event>() : JsonConvert.DeserializeObject<List<Event>>(value); }
        }

        /// <summary>Newest first.</summary>
        [Ignore]
        [JsonProperty("events")]
        public List<Event> Events { get; set; }

        #endregion

        #region Images (not stored)

        /// <summary>Server paths of the asset's images.</summary>
        [Ignore]
        [JsonProperty("images")]
        public List<string> Images { get; set; }

        /// <summary>
        /// This and the next image members are sent and received as JSON but never stored in the
        /// asset's row.
        /// </summary>
        [Ignore]
        [JsonProperty("image_refs")]
        public List<ImageRef> ImageRefs { get; set; }

        [Ignore]
        [JsonProperty("actual_images")]
        public List<ImageUploadItem> ActualImages { get; set; }

        [Ignore]
        [JsonProperty("actual_signature")]
        public ImageUploadItem ActualSignature { get; set; }

        [Ignore]
        [JsonProperty("actual_proof_image")]
        public ImageUploadItem ActualProofImage { get; set; }

        /// <summary>
        /// Device-only image records: neither stored with the asset nor sent.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public List<ImageItem> ImageItems { get; set; }

        #endregion

        #region State on the device (not stored)

        /// <summary>
        /// Device-only flags, neither stored nor sent, so every load or deserialization starts them
        /// at false.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool IsChecked { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool IsDirty { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool IsDecoded { get; set; }

        [Ignore]
        [JsonIgnore]
        public Event LatestEvent { get; set; }

        /// <summary>The recipient contact; named "Recipient" in joined queries.</summary>
        [Ignore]
        [JsonIgnore]
        public Contact Recipient { get; set; }

        /// <summary>
        /// HasFlag tests the bit, so this is true for any Type value that includes Package.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool IsPackage => Type.HasFlag(CollectionType.Package);

        [Ignore]
        [JsonIgnore]
        public bool IsAsset => Type.HasFlag(CollectionType.Asset);

        /// <summary>Status 102 is "delivered".</summary>
        [Ignore]
        [JsonIgnore]
        public bool IsDelivered => StatusID == 102;

        #endregion

        /// <summary>
        /// Every list starts empty rather than null, so callers and SetProperty's custom field
        /// branch can add to them directly. sqlite-net and Json.NET both construct through here
        /// before filling in values.
        /// </summary>
        public Asset()
        {
            Type = CollectionType.Package;
            CustomProperties = new List<CustomProperty>();
            Events = new List<Event>();
            Images = new List<string>();
            ImageRefs = new List<ImageRef>();
            ActualImages = new List<ImageUploadItem>();
            ImageItems = new List<ImageItem>();
        }

        public Asset(CollectionType type) : this()
        {
            Type = type;
        }

        /// <summary>Queues the asset for upload.</summary>
        public void MarkForSync()
        {
            IsSyncPending = true;
            // An existing ModifiedAt is kept; only a missing one gets the current UTC time.
            if (!ModifiedAt.HasValue)
                ModifiedAt = DateTime.UtcNow;
        }

        /// <summary>The value of a custom field by its field name ("custom_12"); null when unset.</summary>
        public string GetCustomFieldValue(string fieldName)
        {
            int fieldId;
            if (!TryGetCustomFieldId(fieldName, out fieldId))
                return null;
            // Null when the list is null, when no entry has the id, or when the entry's Value is
            // null.
            return CustomProperties?.Find(o => o.CustomFieldID == fieldId)?.Value;
        }

        private static bool TryGetCustomFieldId(string fieldName, out int fieldId)
        {
            fieldId = 0;
            // The prefix check is ordinal and case-sensitive: "custom_12" gives 12, while
            // "Custom_12" and "custom_ab" fail. The Integer style allows surrounding white space
            // and a sign, so "custom_-3" gives -3.
            return fieldName != null && fieldName.StartsWith(CUSTOM_FIELD_PREFIX, StringComparison.Ordinal)
                && int.TryParse(fieldName.Substring(CUSTOM_FIELD_PREFIX.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out fieldId);
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // JSON names win over property names: "tracking_number" and "TrackingNumber" both find
            // TrackingNumber, and "id" finds AssetID. Properties without a JsonProperty attribute
            // are matched only by name.
            return properties.FirstOrDefault(o => o.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName == name)
                ?? properties.FirstOrDefault(o => o.Name == name);
        }

        /// <summary>
        /// A value by layout field name: a JSON name ("tracking_number"), a property name, a path
        /// ("Recipient.LocationFullName") or a custom field ("custom_12").
        /// </summary>
        public object GetProperty(string name)
        {
            // Null or empty names return null without logging.
            if (string.IsNullOrEmpty(name))
                return null;
            int fieldId;
            // Custom field names are never split on dots.
            if (TryGetCustomFieldId(name, out fieldId))
                return GetCustomFieldValue(name);

            object current = this;
            // Each segment is looked up on the runtime type of the previous value. For
            // "Recipient.LocationFullName", Recipient is read from this asset, then
            // LocationFullName from that contact. A null link returns null silently; an unknown
            // segment logs the whole name and returns null.
            foreach (var part in name.Split('.'))
            {
                if (current == null)
                    return null;
                var property = FindProperty(current.GetType(), part);
                if (property == null)
                {
                    Logger.Log(LogSeverity.Error, $"Asset.GetProperty: no such property {name}");
                    return null;
                }
                current = property.GetValue(current);
            }
            return current;
        }

        /// <summary>
        /// Sets a value by layout field name (see GetProperty), converting it to the property's
        /// type; a custom field gets the value's text.
        /// </summary>
        public void SetProperty(string name, object value)
        {
            // Any exception from conversion or the setter is logged and swallowed, leaving the
            // property unchanged.
            try
            {
                int fieldId;
                if (TryGetCustomFieldId(name, out fieldId))
                {
                    // If CustomProperties is null, this Find throws and the catch logs it.
                    var cp = CustomProperties.Find(o => o.CustomFieldID == fieldId);
                    if (cp == null)
                    {
                        cp = new CustomProperty(fieldId, null);
                        CustomProperties.Add(cp);
                    }
                    // A null value clears the text but leaves the entry in the list. This branch
                    // raises no PropertyChanged.
                    cp.Value = value?.ToString();
                    return;
                }

                // The name is not split on dots here, so a path such as "Recipient.Name" is not
                // found.
                var property = FindProperty(GetType(), name);
                // Computed read-only members such as IsOnServer are reported the same way as
                // unknown names.
                if (property == null || !property.CanWrite)
                {
                    Logger.Log(LogSeverity.Error, $"Asset.SetProperty: no such property {name}");
                    return;
                }
                property.SetValue(this, ConvertTo(value, property.PropertyType));
                // The event carries the CLR name, so setting "tracking_number" raises
                // "TrackingNumber".
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property.Name));
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, $"Asset.SetProperty: error setting {name} to {value}", ex);
            }
        }

        private static object ConvertTo(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            // Null, or empty text for a non-string target, gives the type's default: int gives 0,
            // int? and string give null. Empty text for a string target passes on unchanged
            // through the next check.
            if (value == null || (value is string s && s.Length == 0 && target != typeof(string)))
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (target.IsInstanceOfType(value))
                return value;
            // Text is parsed ignoring case ("asset" gives CollectionType.Asset); a number is taken
            // as the underlying value.
            if (target.IsEnum)
                return value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
            if (target == typeof(bool) && value is string b)
                return Util.ParseBool(b);
            // Invariant culture makes "1.5" give 1.5 whatever the device language is.
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>Copies every stored and JSON value of another asset into this one.</summary>
        public void CopyFrom(Asset other)
        {
            if (other == null)
                return;
            // Covers every public read-write instance property, including device-only ones such as
            // IsChecked and Locker. Reference values are assigned as the other asset's getters
            // return them. No PropertyChanged is raised.
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(o => o.CanRead && o.CanWrite))
            {
                property.SetValue(this, property.GetValue(other));
            }
            // Rebuilt last, so the two assets never share the custom field list or its entries. A
            // null list on the other asset stays null here.
            CustomProperties = other.CustomProperties?.Select(o => new CustomProperty(o.CustomFieldID, o.Value)).ToList();
        }

        public string Serialize()
        {
            // Json.NET still calls ShouldSerializeAssetID, so a device-created asset is written
            // without "id".
            return JsonConvert.SerializeObject(this, Util.JsonSerializerUnformattedIgnoreNull);
        }

        /// <summary>Parse errors are logged; callers get null.</summary>
        public static Asset Deserialize(string json)
        {
            Asset result = null;
            try
            {
                result = JsonConvert.DeserializeObject<Asset>(json);
            }
            catch (Exception ex)
            {
                // Any exception, including the one a null json string causes, ends up here, so
                // callers must check for null.
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }
            return result;
        }
    }

    /// <summary>
    /// A snapshot of an asset's changeable values, queued for upload (one per change).
    /// </summary>
    public class TempAsset : IBusinessEntity
    {
        /// <summary>
        /// Auto-increment gives every snapshot its own row, so one asset can have several queued at
        /// once.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public int ID { get; set; }

        /// <summary>
        /// Not unique; many snapshots can point to the same asset.
        /// </summary>
        [Indexed]
        public int AssetID { get; set; }

        public DateTime? Timestamp { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public int? ModifiedBy { get; set; }
        public string ModifiedByName { get; set; }
        public int? RecipientID { get; set; }
        public int? SenderID { get; set; }
        public int? DeliveredToID { get; set; }
        public int? LocationID { get; set; }
        public int? StatusID { get; set; }
        public int? OldStatusID { get; set; }
        public int? SignatureImageID { get; set; }
        public int? ProofOfDeliveryImageID { get; set; }
        public string ScanID { get; set; }
        public string EventComments { get; set; }
        public bool IsSyncPending { get; set; }

        /// <summary>
        /// Same JSON-text column scheme as Asset.CustomPropertiesJson.
        /// </summary>
        public string CustomPropertiesJson
        {
            get { return CustomProperties == null ? null : JsonConvert.SerializeObject(CustomProperties); }
            set { CustomProperties = string.IsNullOrEmpty(value) ? new List<CustomProperty>() : JsonConvert.DeserializeObject<List<CustomProperty>>(value); }
        }

        [Ignore]
        public List<CustomProperty> CustomProperties { get; set; }

        public TempAsset()
        {
            CustomProperties = new List<CustomProperty>();
        }

        /// <summary>
        /// Sync state is not copied: IsSyncPending stays false until MarkForSync.
        /// </summary>
        public TempAsset(Asset a) : this()
        {
            AssetID = a.AssetID;
            Timestamp = a.Timestamp;
            ModifiedAt = a.ModifiedAt;
            ModifiedBy = a.ModifiedBy;
            ModifiedByName = a.ModifiedByName;
            RecipientID = a.RecipientID;
            SenderID = a.SenderID;
            DeliveredToID = a.DeliveredToID;
            LocationID = a.LocationID;
            StatusID = a.StatusID;
            OldStatusID = a.OldStatusID;
            SignatureImageID = a.SignatureImageID;
            ProofOfDeliveryImageID = a.ProofOfDeliveryImageID;
            ScanID = a.ScanID;
            EventComments = a.EventComments;
            // Entries are copied into new objects, so editing the asset afterwards leaves this
            // snapshot unchanged.
            CustomProperties = a.CustomProperties?.Select(o => new CustomProperty(o.CustomFieldID, o.Value)).ToList();
        }

        public void MarkForSync()
        {
            // Unlike Asset.MarkForSync, ModifiedAt is left as copied.
            IsSyncPending = true;
        }
    }
}

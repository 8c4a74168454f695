using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// A recipient and/or sender (Type flags), stored in SQLite and exchanged as JSON. ID is the
    /// database key and ContactID its JSON form; contacts created on the device have a negative
    /// temporary id until the server assigns one.
    /// </summary>
    [JsonObject]
    public class Contact : IBusinessEntity, IDropdownData
    {
        /// <summary>Joins location names in LocationFullName (sent as the server's delimiter).</summary>
        public const string LOCATION_DELIMITER = " / ";

        public const string LocationFullNameColumn = nameof(LocationFullName);
        public const string LocationIDColumn = nameof(LocationID);

        private string name;

        [PrimaryKey]
        [JsonIgnore]
        public int ID { get; set; }

        [Ignore]
        [JsonProperty("id")]
        public int? ContactID
        {
            // ID 0 is an unsaved contact and has no id in the JSON.
            get { int? ret = null; if (ID != 0) ret = ID; return ret; }
            set { ID = value.HasValue ? value.Value : 0; }
        }

        public bool ShouldSerializeContactID()
        {
            return ContactID > 0;
        }

        /// <summary>
        /// The full name; when none was set, the first, middle and last names joined.
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get { return string.IsNullOrEmpty(name) ? JoinNameOrNull(FirstName, MiddleName, LastName) : name; }
            set { name = value; }
        }

        [Indexed]
        [JsonIgnore]
        public string NameLowerCase { get { return Name?.ToLowerInvariant(); } set { } }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("middle_name")]
        public string MiddleName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }

        [JsonProperty("unique_id")]
        public string UniqueID { get; set; }

        [Indexed]
        [JsonIgnore]
        public string UniqueIdLowerCase { get { return UniqueID?.ToLowerInvariant(); } set { } }

        [JsonProperty("type")]
        public ContactType Type { get; set; }

        [Indexed]
        [JsonProperty("location_id")]
        public int? LocationID { get; set; }

        [JsonProperty("location_full_name")]
        public string LocationFullName { get; set; }

        [JsonProperty("mobile")]
        public string Mobile { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("is_notification")]
        public bool IsNotification { get; set; }

        [JsonProperty("is_accessibility_required")]
        public bool IsAccessibilityRequired { get; set; }

        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }

        [JsonProperty("modified_at")]
        public DateTime? ModifiedAt { get; set; }

        [JsonProperty("modified_by")]
        public int ModifiedBy { get; set; }

        [JsonIgnore]
        public bool IsSyncPending { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool IsDirty { get; set; }

        public DropdownData ToDropdownData(bool useFullName = false)
        {
            // The row shows the name with the contact's location below it.
            var d = new DropdownData(ContactID, Name, LocationFullName, IsAccessibilityRequired: IsAccessibilityRequired, uniqueID: UniqueID);
            d.IsDeleted = IsDeleted;
            return d;
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerUnformattedIgnoreNull);
        }

        /// <summary>Parse errors are logged; callers get null.</summary>
        public static Contact Deserialize(string json)
        {
            Contact result = null;
            try
            {
                result = JsonConvert.DeserializeObject<Contact>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }
            return result;
        }

        /// <summary>
        /// Reads a name sent as parts. One part is split at spaces (first word, middle words, last
        /// word); several parts are first, middle..., last (or last, first, middle... when
        /// lastNameFirst). Returns the parts joined with single spaces.
        /// </summary>
        public static string ParseName(string[] names, out string firstName, out string middleName, out string lastName, bool lastNameFirst)
        {
            firstName = null;
            middleName = null;
            lastName = null;
            var parts = (names ?? new string[0]).Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o.Trim()).ToList();
            if (parts.Count == 1)
                parts = parts[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count == 0)
                return string.Empty;

            if (lastNameFirst && parts.Count > 1)
            {
                lastName = parts[0];
                parts.RemoveAt(0);
                firstName = parts[0];
                parts.RemoveAt(0);
            }
            else
            {
                firstName = parts[0];
                parts.RemoveAt(0);
                if (parts.Count > 0)
                {
                    lastName = parts[parts.Count - 1];
                    parts.RemoveAt(parts.Count - 1);
                }
            }
            if (parts.Count > 0)
                middleName = string.Join(" ", parts);

            return JoinName(firstName, middleName, lastName);
        }

        /// <summary>The non-empty parts joined with single spaces.</summary>
        public static string JoinName(string firstName, string middleName, string lastName)
        {
            return string.Join(" ", new[] { firstName, middleName, lastName }.Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o.Trim()));
        }

        private static string JoinNameOrNull(string firstName, string middleName, string lastName)
        {
            var joined = JoinName(firstName, middleName, lastName);
            return joined.Length == 0 ? null : joined;
        }
    }
}

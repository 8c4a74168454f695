/*
 * Reads the server's list responses into typed lists. Contacts, AssetAlerts, AppSettings and
 * UserSettings each wrap one named JSON array in an Items list and parse a whole response with
 * Newtonsoft.Json, logging a failure and returning null. DecodeFormats and DecodeFields skip the
 * wrapper object: they hand the response and their array name to JsonLists.DeserializeArray and
 * get the list itself back. A parse failure there is not caught and reaches the caller.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FensaZo.Shared.BL
{
    /// <summary>Server list of contacts: {"contacts": [...]}.</summary>
    [JsonObject]
    public class Contacts
    {
        /// <summary>
        /// Items starts empty, so a response object without a "contacts" key still yields an empty
        /// list rather than null.
        /// </summary>
        public Contacts()
        {
            Items = new List<Contact>();
        }

        [JsonProperty("contacts")]
        public List<Contact> Items { get; set; }

        /// <summary>Parse errors are logged; callers get null.</summary>
        public static Contacts Deserialize(string json)
        {
            Contacts data = null;
            try
            {
                data = JsonConvert.DeserializeObject<Contacts>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }
            return data;
        }
    }

    /// <summary>Server list of package alerts: {"package_alerts": [...]}.</summary>
    [JsonObject]
    public class AssetAlerts
    {
        public AssetAlerts()
        {
            Items = new List<AssetAlert>();
        }

        [JsonProperty("package_alerts")]
        public List<AssetAlert> Items { get; set; }

        /// <summary>
        /// Like Contacts.Deserialize: malformed JSON is logged at Error severity and null is
        /// returned, so callers must check for null.
        /// </summary>
        public static AssetAlerts Deserialize(string json)
        {
            AssetAlerts data = null;
            try
            {
                data = JsonConvert.DeserializeObject<AssetAlerts>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }
            return data;
        }
    }

    /// <summary>Server list of app settings: {"app_settings": [{"name", "value"}...]}.</summary>
    [JsonObject]
    public class AppSettings
    {
        public AppSettings()
        {
            Items = new List<NameValueSetting>();
        }

        [JsonProperty("app_settings")]
        public List<NameValueSetting> Items { get; set; }

        /// <summary>
        /// Same contract as the other wrappers: null on a parse failure, an empty Items when
        /// "app_settings" is absent.
        /// </summary>
        public static AppSettings Deserialize(string json)
        {
            AppSettings data = null;
            try
            {
                data = JsonConvert.DeserializeObject<AppSettings>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }
            return data;
        }
    }

    /// <summary>Server list of the user's settings: {"user_settings": [{"name", "value"}...]}.</summary>
    [JsonObject]
    public class UserSettings
    {
        public UserSettings()
        {
            Items = new List<NameValueSetting>();
        }

        [JsonProperty("user_settings")]
        public List<NameValueSetting> Items { get; set; }

        /// <summary>
        /// Same contract: null on a parse failure, an empty Items when "user_settings" is absent.
        /// </summary>
        public static UserSettings Deserialize(string json)
        {
            UserSettings data = null;
            try
            {
                data = JsonConvert.DeserializeObject<UserSettings>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data", ex);
            }
            return data;
        }
    }

    /// <summary>Reads the server's decode formats: {"decode_formats": [...]}; "{}" gives none.</summary>
    public static class DecodeFormats
    {
        public static List<DecodeFormat> DeserializeItems(string json)
        {
            return JsonLists.DeserializeArray<DecodeFormat>(json, "decode_formats");
        }
    }

    /// <summary>Reads the server's decode fields: {"decode_fields": [...]}; "{}" gives none.</summary>
    public static class DecodeFields
    {
        public static List<DecodeField> DeserializeItems(string json)
        {
            return JsonLists.DeserializeArray<DecodeField>(json, "decode_fields");
        }
    }

    /// <summary>
    /// Unlike the wrapper classes, this has no try/catch, so a JSON parse error from JObject.Parse
    /// propagates to the DecodeFormats or DecodeFields caller.
    /// </summary>
    internal static class JsonLists
    {
        /// <summary>The items of the named array of a JSON object; empty when it is missing.</summary>
        public static List<T> DeserializeArray<T>(string json, string arrayName)
        {
            var items = new List<T>();
            // Null, empty or whitespace-only input returns the empty list without parsing.
            if (string.IsNullOrWhiteSpace(json))
                return items;
            // The JObject indexer gives null for a missing key, and the "as" cast gives null for a
            // value that is not an array (an object, a string or a JSON null). Both cases fall
            // through to the empty list, e.g. "{}" or {"decode_fields": null}. A top-level array
            // is not an object, so JObject.Parse throws.
            var array = JObject.Parse(json)[arrayName] as JArray;
            if (array != null)
                items = array.ToObject<List<T>>();
            return items;
        }
    }
}

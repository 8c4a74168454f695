/*
 * Turns the server's custom field list into CustomField objects, each mapped from one JSON object
 * by its property names. DeserializeFields takes the whole response body, picks out the
 * "custom_fields" array and converts it in one step. Empty input and a missing array both give an
 * empty list.
 */
using System;
using System.Collections.Generic;
using FensaZo.Shared.BL.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FensaZo.Shared.BL.Models
{
    /// <summary>
    /// A custom field defined on the server (GET custom_field); text fields and dropdowns with
    /// fixed options, for packages, assets or both.
    /// </summary>
    [JsonObject]
    public class CustomField
    {
        [JsonProperty("id")]
        public int FieldId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("default_value")]
        public string DefaultValue { get; set; }

        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }

        [JsonProperty("order_id")]
        public int OrderId { get; set; }

        [JsonProperty("type")]
        public CustomFieldType Type { get; set; }

        [JsonProperty("collection_type")]
        public CollectionType CollectionType { get; set; }

        [JsonProperty("options")]
        public List<string> Options { get; set; }

        public CustomField()
        {
            // Starts as an empty list, so a field built in code or read from JSON without
            // "options" has a list to use.
            Options = new List<string>();
        }
    }

    /// <summary>
    /// Reads the server's custom field list: {"custom_fields": [...]}.
    /// </summary>
    public static class CustomFields
    {
        public const string ArrayName = "custom_fields";

        public static List<CustomField> DeserializeFields(string json)
        {
            var items = new List<CustomField>();
            // Blank input returns the empty list before parsing, because JObject.Parse throws on
            // it.
            if (string.IsNullOrWhiteSpace(json))
                return items;
            // Parse throws unless the body is a JSON object. "as JArray" gives null for {} or
            // {"custom_fields": null}, so those cases also return an empty list.
            var array = JObject.Parse(json)[ArrayName] as JArray;
            if (array != null)
                items = array.ToObject<List<CustomField>>();
            return items;
        }
    }
}

/*
 * Pairs a property name with the text form of its value. Every constructor and factory ends in the
 * string constructor, so the value is always stored as text. The factories convert their input to
 * text and keep null as null for nullable or reference inputs.
 */
using System.Collections.Generic;
using System.Net;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// One named property of a tracked event (Logger.Track); the factories give the usual names.
    /// </summary>
    public class NameValue
    {
        public string name;
        public string value;

        public NameValue(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public NameValue(string name, int value) : this(name, value.ToString())
        {
        }

        public static NameValue Name(string value) => new NameValue("name", value);

        public static NameValue Message(string value) => new NameValue("message", value);

        public static NameValue Count(int value) => new NameValue("count", value);

        public static NameValue Action(string value) => new NameValue("action", value);

        public static NameValue Model(string value) => new NameValue("model", value);

        public static NameValue TrackingNumber(string value) => new NameValue("trackingNumber", value);

        public static NameValue TrackingNumbers(string value) => new NameValue("trackingNumbers", value);

        /// <summary>
        /// Joins with commas and no spaces: {"A1","B2"} gives "A1,B2". A null sequence gives a null
        /// value, not an empty string.
        /// </summary>
        public static NameValue TrackingNumbers(IEnumerable<string> values) => new NameValue("trackingNumbers", values == null ? null : string.Join(",", values));

        public static NameValue LockerNumber(object value) => new NameValue("lockerNumber", value?.ToString());

        /// <summary>
        /// A null status stays null rather than becoming empty text.
        /// </summary>
        public static NameValue Status(int? value) => new NameValue("status", value?.ToString());

        public static NameValue ScanMode(ScanModeType value) => new NameValue("scanMode", value.ToString());

        public static NameValue SubscriptionID(string value) => new NameValue("subscriptionID", value);

        public static NameValue LastSubscriptionID(string value) => new NameValue("lastSubscriptionID", value);

        /// <summary>
        /// Records the numeric code, not the enum name: HttpStatusCode.NotFound gives "404".
        /// </summary>
        public static NameValue Response(HttpStatusCode value) => new NameValue("response", ((int)value).ToString());

        /// <summary>
        /// Shares the "response" name with the status-code overload but writes "success" or
        /// "failure".
        /// </summary>
        public static NameValue Response(bool value) => new NameValue("response", value ? "success" : "failure");
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Common helpers: string checks and cuts, dates, JSON settings and parsing, cloning.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// The "never" date: LastSyncDate before the first sync, users never logged in.
        /// </summary>
        public static readonly DateTime InitialDate = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private const int TruncatedTrackingNumberLength = 20;

        #region JSON

        public static JsonSerializerSettings JsonSerializerFormatted { get; } = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
        };

        public static JsonSerializerSettings JsonSerializerFormattedIgnoreNull { get; } = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
        };

        public static JsonSerializerSettings JsonSerializerUnformattedIgnoreNull { get; } = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>
        /// Parses JSON and drops every property whose value is null, at any depth.
        /// </summary>
        public static JToken ParseJsonExcludingNulls(string json)
        {
            var token = JToken.Parse(json);
            RemoveNulls(token);
            return token;
        }

        private static void RemoveNulls(JToken token)
        {
            if (token is JObject obj)
            {
                foreach (var p in obj.Properties().ToList())
                {
                    if (p.Value.Type == JTokenType.Null)
                        p.Remove();
                    else
                        RemoveNulls(p.Value);
                }
            }
            else if (token is JArray array)
            {
                foreach (var item in array)
                {
                    RemoveNulls(item);
                }
            }
        }

        /// <summary>
        /// The text of a JSON value; null for a missing or null value.
        /// </summary>
        public static string ToString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;
            if (token.Type == JTokenType.Date)
                return ((DateTime)token).ToString("o", CultureInfo.InvariantCulture);
            if (token.Type == JTokenType.String || token.Type == JTokenType.Integer || token.Type == JTokenType.Float || token.Type == JTokenType.Boolean)
                return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            return token.ToString(Formatting.None);
        }

        /// <summary>
        /// Name of the JSON array the server returns for an API: "carrier" gives "carriers",
        /// "status" gives "statuses", "category" gives "categories".
        /// </summary>
        public static string ToPlural(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            if (name.EndsWith("s", StringComparison.Ordinal) || name.EndsWith("x", StringComparison.Ordinal) || name.EndsWith("ch", StringComparison.Ordinal) || name.EndsWith("sh", StringComparison.Ordinal))
                return name + "es";
            if (name.Length > 1 && name.EndsWith("y", StringComparison.Ordinal) && "aeiou".IndexOf(name[name.Length - 2]) < 0)
                return name.Substring(0, name.Length - 1) + "ies";
            return name + "s";
        }

        #endregion

        #region Strings

        public static bool HasValue(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static bool HasValue(int? value)
        {
            return value.HasValue;
        }

        public static bool HasValue(DropdownData value)
        {
            return value != null && value.Value.HasValue;
        }

        /// <summary>Null-safe, case-insensitive Contains.</summary>
        public static bool Contains(string text, string value)
        {
            if (text == null || value == null)
                return false;
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string Trim(string value)
        {
            return value?.Trim();
        }

        /// <summary>
        /// The first length characters; with addEllipsis "..." is added when text was cut.
        /// </summary>
        public static string Left(string value, int length, bool addEllipsis)
        {
            if (value == null || length < 0 || value.Length <= length)
                return value;
            return value.Substring(0, length) + (addEllipsis ? "..." : string.Empty);
        }

        public static string Right(string value, int length)
        {
            if (value == null || length < 0 || value.Length <= length)
                return value;
            return value.Substring(value.Length - length);
        }

        /// <summary>
        /// Splits on a delimiter string; "\t", "\n" and "\r" written out are read as the control
        /// characters.
        /// </summary>
        public static string[] Split(string value, string delimiter)
        {
            if (value == null)
                return new string[0];
            if (string.IsNullOrEmpty(delimiter))
                return new[] { value };
            delimiter = delimiter.Replace("\\t", "\t").Replace("\\n", "\n").Replace("\\r", "\r");
            return value.Split(new[] { delimiter }, StringSplitOptions.None);
        }

        /// <summary>Doubles single quotes so the text can stand inside an SQL string literal.</summary>
        public static string EscapeSqlData(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>Hides the value of every "password" property of a JSON body.</summary>
        public static string ObfuscatePassword(string body)
        {
            if (body == null)
                return null;
            return Regex.Replace(body, "(\"password\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"", "$1\"********\"", RegexOptions.IgnoreCase);
        }

        public static string RemoveNonAlphaNumeric(string value)
        {
            if (value == null)
                return null;
            return new string(value.Where(char.IsLetterOrDigit).ToArray());
        }

        public static string ReplaceMultipleSpaces(string value)
        {
            if (value == null)
                return null;
            return Regex.Replace(value, "\\s{2,}", " ");
        }

        /// <summary>
        /// Writes control characters, non-ASCII characters and '&amp;' as "&amp;#N;" (N the
        /// character code), so a scan only holds printable ASCII: a record separator becomes
        /// "&amp;#30;".
        /// </summary>
        public static string ReplaceInvalidScanChars(string value)
        {
            if (value == null)
                return null;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c < 32 || c > 126 || c == '&')
                    sb.Append("&#").Append((int)c).Append(';');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A tracking number short enough for a dialog: longer ones keep their first and last 10
        /// characters around "...".
        /// </summary>
        public static string GetTruncatedTrackingNumber(string trackingNumber)
        {
            if (trackingNumber == null || trackingNumber.Length <= TruncatedTrackingNumberLength)
                return trackingNumber;
            int half = TruncatedTrackingNumberLength / 2;
            return Left(trackingNumber, half, false) + "..." + Right(trackingNumber, half);
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            return Regex.IsMatch(email.Trim(), "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");
        }

        /// <summary>"1", "true", "yes" and "on" (any case) are true; everything else is false.</summary>
        public static bool ParseBool(string value)
        {
            if (value == null)
                return false;
            switch (value.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The integer value of the text, 0 when it is not a number.</summary>
        public static int ParseInt(string value)
        {
            int result;
            int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            return result;
        }

        public static byte[] StringToBytes(string value)
        {
            return Encoding.UTF8.GetBytes(value ?? string.Empty);
        }

        public static string BytesToBase64(byte[] bytes)
        {
            return bytes == null ? null : Convert.ToBase64String(bytes);
        }

        public static string ToBase64Encode(string value)
        {
            return value == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>"Class.Method" from the caller's source file path and member name.</summary>
        public static string GetMethodName(string sourceFile, string member)
        {
            string className = string.Empty;
            if (!string.IsNullOrEmpty(sourceFile))
            {
                // The path may come from another OS, so both separators are handled.
                var fileName = sourceFile.Replace('\\', '/');
                fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
                className = fileName.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? fileName.Substring(0, fileName.Length - 3) : fileName;
            }
            if (string.IsNullOrEmpty(member))
                return className;
            return string.IsNullOrEmpty(className) ? member : className + "." + member;
        }

        #endregion

        #region Dates

        public static DateTime SetTimeToMidnight(this DateTime value)
        {
            return new DateTime(value.Year, value.Month, value.Day, 0, 0, 0, value.Kind);
        }

        /// <summary>
        /// The UTC ISO 8601 form the server filters use, e.g. "2024-05-01T13:45:00.000Z". Local
        /// times are converted; unspecified ones are taken as UTC.
        /// </summary>
        public static string DateTimeToIsoFormat(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Milliseconds since 1970-01-01 UTC to a UTC date; null gives InitialDate.</summary>
        public static DateTime JsonDateToDateTime(long? milliseconds)
        {
            if (!milliseconds.HasValue)
                return InitialDate;
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds.Value);
        }

        private static DateTime Now(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? DateTime.Now : DateTime.UtcNow;
        }

        public static bool IsOlderThanDays(DateTime value, int days)
        {
            return Now(value) - value > TimeSpan.FromDays(days);
        }

        public static bool IsOlderThanSeconds(DateTime value, int seconds)
        {
            return Now(value) - value > TimeSpan.FromSeconds(seconds);
        }

        /// <summary>Whether value is more than seconds before reference.</summary>
        public static bool IsOlderThanSeconds(DateTime value, DateTime reference, int seconds)
        {
            return reference - value > TimeSpan.FromSeconds(seconds);
        }

        public static bool IsOlderThanMilliseconds(DateTime value, int milliseconds)
        {
            return Now(value) - value > TimeSpan.FromMilliseconds(milliseconds);
        }

        public static bool IsDateInFuture(DateTime value)
        {
            return value > Now(value);
        }

        /// <summary>
        /// Date and time for display in the current culture; empty for null.
        /// </summary>
        public static string GetFormattedDateTime(DateTime? value, bool toLocalTime = false, bool showDayName = false, bool showSeconds = false, bool longDate = false)
        {
            if (!value.HasValue)
                return string.Empty;
            return GetFormattedDate(value, toLocalTime, showDayName, longDate) + " " + GetFormattedTime(value, toLocalTime, showSeconds);
        }

        public static string GetFormattedDate(DateTime? value, bool toLocalTime = false, bool showDayName = false, bool longDate = false)
        {
            if (!value.HasValue)
                return string.Empty;
            var d = toLocalTime ? value.Value.ToLocalTime() : value.Value;
            var text = d.ToString(longDate ? "D" : "d", CultureInfo.CurrentCulture);
            return showDayName ? d.ToString("ddd", CultureInfo.CurrentCulture) + " " + text : text;
        }

        public static string GetFormattedTime(DateTime? value, bool toLocalTime = false, bool showSeconds = false)
        {
            if (!value.HasValue)
                return string.Empty;
            var d = toLocalTime ? value.Value.ToLocalTime() : value.Value;
            return d.ToString(showSeconds ? "T" : "t", CultureInfo.CurrentCulture);
        }

        #endregion

        #region Collections and objects

        public static bool HasItems<T>(this ICollection<T> list)
        {
            return list != null && list.Count > 0;
        }

        public static bool IsEmpty<T>(this ICollection<T> list)
        {
            return list == null || list.Count == 0;
        }

        /// <summary>The rest of the stream from its current position.</summary>
        public static byte[] StreamToBytes(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A copy of the object of the same runtime type, its fields copied one by one (lists are
        /// copied, not shared).
        /// </summary>
        public static object CloneObject(object source)
        {
            if (source == null)
                return null;
            var clone = memberwiseClone.Invoke(source, null);
            for (var type = clone.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(clone) is IList list && !(list is Array) && field.FieldType.IsAssignableFrom(list.GetType()) && list.GetType().GetConstructor(Type.EmptyTypes) != null)
                    {
                        var copy = (IList)Activator.CreateInstance(list.GetType());
                        foreach (var item in list)
                        {
                            copy.Add(item);
                        }
                        field.SetValue(clone, copy);
                    }
                }
            }
            return clone;
        }

        /// <summary>A new list holding a copy of each item.</summary>
        public static List<T> CloneList<T>(IEnumerable<T> source)
        {
            if (source == null)
                return null;
            return source.Select(o => (T)CloneObject(o)).ToList();
        }

        public static ImageSource GetImageSourceFromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }

        #endregion
    }
}

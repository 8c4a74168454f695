/*
 * Holds three text fields and a nullable number produced by a decode step, and lets callers read
 * and write them by property name through reflection. SetValue converts the incoming value to the
 * property's type, or to the underlying type of a nullable, before storing it. GetValue converts
 * the stored value back to a string, so callers can work only with names and loosely typed values.
 */
using System;
using System.Reflection;
namespace FensaZo.Shared.BL
{
    public class DecodedData
    {
        public int? decodeid { get; set; }
        public string carr { get; set; }
        public string cartrk { get; set; }
        public string trackno { get; set; }

        /// <summary>
        /// Text fields start empty rather than null, so GetValue returns an empty string for them
        /// until they are set.
        /// </summary>
        public DecodedData()
        {
            carr = string.Empty;
            cartrk = string.Empty;
            trackno = string.Empty;
        }

        public void SetValue(string propertyName, object value)
        {
            Type type = this.GetType();
            // The lookup lowercases the name and then matches exactly, so it only finds properties
            // whose declared names are all lowercase, as every property here is.
            PropertyInfo prop = type.GetRuntimeProperty(propertyName.ToLower());  // case-insensitive

            if (prop == null)
            {
                Logger.Log("DecodedData.SetValue", LogSeverity.Error, $"Unknown property [{propertyName}], value [{value}]");
            }
            else
            {
                Type propType = prop.PropertyType;
                Type valueType = IsNullableType(prop.PropertyType) ? Nullable.GetUnderlyingType(prop.PropertyType) : prop.PropertyType;
                // For decodeid, a value of "42" becomes the int 42 before it is stored; a value
                // that ChangeType cannot convert throws here, and nothing in this method catches
                // it.
                value = Convert.ChangeType(value, valueType);

                Logger.Log("DecodedData.SetValue", LogSeverity.Verbose, "Property [{0}], value [{1}]", propertyName, value);
                prop.SetValue(this, value);
            }
        }

        public string GetValue(string propertyName)
        {
            object result = null;
            Type type = this.GetType();
            PropertyInfo prop = type.GetRuntimeProperty(propertyName.ToLower());  // case-insensitive

            if (prop != null)
            {
                Type propType = prop.PropertyType;
                Type valueType = IsNullableType(prop.PropertyType) ? Nullable.GetUnderlyingType(prop.PropertyType) : prop.PropertyType;

                result = prop.GetValue(this);
                Logger.Log("DecodedData.GetValue", LogSeverity.Verbose, "Property [{0}], value [{1}]", propertyName, result);
                if (result != null)
                    result = Convert.ChangeType(result, valueType);
            }

            // Returns null for an unknown name or a null value, otherwise the ToString form; for
            // example, decodeid 7 gives "7".
            return result == null ? null : result.ToString();
        }

        private bool IsNullableType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
        }
    }
}

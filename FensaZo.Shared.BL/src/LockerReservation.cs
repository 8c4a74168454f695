/*
 * Describes locker reservation data exchanged as JSON. LockerReservation pairs an AvailableLocker
 * set of counts with one ReserveLocker, and RearLockerStatus carries a smaller set of locker
 * flags. Each type with methods converts itself with Newtonsoft, logging and returning null when
 * parsing fails. ReserveLocker can also parse arrays, and it turns a locker into a DropdownData
 * entry labelled with the localized size name from LockerBank.GetSizeName.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using SQLite;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.BL;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Groups locker counts: two maps keyed by a string and then by size, plus a flat per-size map
    /// and a level string.
    /// </summary>
    [JsonObject]
    public class AvailableLocker
    {
        [Ignore, JsonProperty("accessible_locker_counts")]
        public Dictionary<String, Dictionary<LockerSize, Int32>> AccessibleLockerCounts { get; set; }

        [Ignore, JsonProperty("available_locker_counts")]
        public Dictionary<String, Dictionary<LockerSize, Int32>> AvailableLockerCount { get; set; }

        [Ignore, JsonProperty("locker_counts")]
        public Dictionary<LockerSize, Int32> LockerCount { get; set; }

        [JsonProperty("available_locker_level")]
        public String LockerLevel { get; set; }
    }


    [JsonObject]
    public class LockerReservation
    {
        /// <summary>
        /// Ignore only affects SQLite tables; this nested object is still read from and written to
        /// JSON under available_locker_counts.
        /// </summary>
        [Ignore, JsonProperty("available_locker_counts")]
        public AvailableLocker AvailableLockerCount { get; set; }

        [JsonProperty("locker_reservation")]
        public ReserveLocker ReservedLocker { get; set; }


        public LockerReservation()
        {

        }

        public String Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerFormattedIgnoreNull);
        }

        public static LockerReservation Deserialize(string json)
        {
            LockerReservation data = null;
            try
            {
                data = JsonConvert.DeserializeObject<LockerReservation>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data: " + json, ex);
            }
            return data;
        }
    }


    [JsonObject]
    public class ReserveLocker
    {
        [JsonProperty("is_accessible")]
        public Boolean IsAccessible { get; set; }

        [JsonProperty("is_enabled")]
        public Boolean IsEnabled { get; set; }

        [JsonProperty("is_refrigerated")]
        public Boolean IsRefrigerated { get; set; }

        [JsonProperty("is_reserved")]
        public Boolean IsReserved { get; set; }

        [JsonProperty("column")]
        public Int32 Column { get; set; }

        [JsonProperty("row")]
        public Int32 Row { get; set; }

        [JsonProperty("is_occupied")]
        public Boolean IsOccupied { get; set; }

        /// <summary>
        /// Keys here mix camelCase and snake_case; the JsonProperty names are the wire names, and
        /// all dates stay as unparsed strings.
        /// </summary>
        [JsonProperty("expireDate")]
        public String ExpireDate { get; set; }

        [JsonProperty("locker_bank_id")]
        public Int32 LockerBankID { get; set; }

        [JsonProperty("locker_number")]
        public Int32 LockerNumber { get; set; }

        [JsonProperty("locker_bank_number")]
        public String LockerBankNumber { get; set; }

        [JsonProperty("locker_type")]
        public String LockerType { get; set; }

        [JsonProperty("modified_at")]
        public String ModifiedAt { get; set; }

        [JsonProperty("modified_by")]
        public Int32 ModifiedBy { get; set; }

        [JsonProperty("reservation_expiry")]
        public String ReservationExpiry { get; set; }

        [JsonProperty("reservedDate")]
        public String ReservedDate { get; set; }

        [JsonProperty("occupiedDate")]
        public String OccupiedDate { get; set; }

        /// <summary>
        /// Raw size number as received; ToDropdownData casts it to the LockerSize enum.
        /// </summary>
        [JsonProperty("size")]
        public Int32 LockerSize { get; set; }

        [JsonProperty("wagoCardNumber")]
        public Int32 WagoCardNumber { get; set; }

        [JsonProperty("wagoDeviceSerialNumber")]
        public String WagoDeviceSerialNumber { get; set; }

        [JsonProperty("wagoPortNumber")]
        public Int32 WagoPortNumber { get; set; }

        public String Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerFormattedIgnoreNull);
        }

        public static ReserveLocker Deserialize(string json)
        {
            ReserveLocker data = null;
            try
            {
                data = JsonConvert.DeserializeObject<ReserveLocker>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data: " + json, ex);
            }
            return data;
        }

        public static List<ReserveLocker> DeserializeLockers(string json)
        {
            // Parses a JSON array of lockers; it returns null when parsing fails, so callers must
            // tell that case apart from an empty list.
            List<ReserveLocker> data = null;
            try
            {
                data = JsonConvert.DeserializeObject<List<ReserveLocker>>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error parsing json data: " + json, ex);
            }
            return data;
        }
        public DropdownData ToDropdownData()
        {
            DropdownData item = null;
            // The declaration and the cast name the enum type, while the operand is this Int32
            // property; a number that matches no enum member gives an empty size label from
            // GetSizeName.
            LockerSize size = (LockerSize)LockerSize;
            // The locker number serves as the entry's id and, formatted as text, as its label.
            item = new DropdownData(LockerNumber, String.Format("{0}", LockerNumber), LockerBank.GetSizeName(size));
            return item;
        }


    }


    /// <summary>
    /// Holds the same five flags as ReserveLocker, but under the shorter keys accessible, enabled,
    /// refrigerated, reserved and occupied, so the two types do not read each other's JSON.
    /// </summary>
    [JsonObject]
    public class RearLockerStatus
    {
        [JsonProperty("accessible")]
        public Boolean IsAccessible { get; set; }

        [JsonProperty("enabled")]
        public Boolean IsEnabled { get; set; }

        [JsonProperty("refrigerated")]
        public Boolean IsRefrigerated { get; set; }

        [JsonProperty("reserved")]
        public Boolean IsReserved { get; set; }

        [JsonProperty("occupied")]
        public Boolean IsOccupied { get; set; }
    }
}

/*
 * A JSON locker record. Bank ID, locker number and size are nullable, so missing values stay null.
 * The bank number is kept as text.
 */
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    [JsonObject]
    public class Locker
    {
        [JsonProperty("is_enabled")] public bool IsEnabled { get; set; }

        [JsonProperty("locker_bank_id")] public int? LockerBankID { get; set; }
        [JsonProperty("locker_bank_name")] public string LockerBankName { get; set; }
        [JsonProperty("locker_number")] public int? LockerNumber { get; set; }

        [JsonProperty("locker_bank_number")] public string LockerBankNumber { get; set; }

        [JsonProperty("size")] public LockerSize? Size { get; set; }
    }
}

using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// System settings from GET sys_setting (also inside GET updates). DeviceTime is when this
    /// copy was received, in UTC.
    /// </summary>
    [JsonObject]
    public class SysSetting
    {
        [JsonProperty("server_time")]
        public DateTime ServerTime { get; set; }

        [JsonIgnore]
        public DateTime DeviceTime { get; set; }

        [JsonProperty("account_types")]
        public List<AccountType> AccountTypes { get; set; }

        [JsonProperty("min_version_code")]
        public int MinVersionCode { get; set; }

        [JsonProperty("system_data_update_time")]
        public DateTime SystemDataUpdateTime { get; set; }

        [JsonProperty("expire_session_flag_time")]
        public DateTime ExpireSessionFlagTime { get; set; }

        [JsonProperty("planned_maintenance")]
        public MaintenanceAlert PlannedMaintenance { get; set; }

        public SysSetting()
        {
            AccountTypes = new List<AccountType>();
            DeviceTime = DateTime.UtcNow;
        }

        public static SysSetting Deserialize(string json)
        {
            var sys = JsonConvert.DeserializeObject<SysSetting>(json);
            if (sys != null)
                sys.DeviceTime = DateTime.UtcNow;
            return sys;
        }
    }

    /// <summary>
    /// Answer of GET updates: the system settings and how many rows changed since the filters.
    /// </summary>
    [JsonObject]
    public class SyncMeta
    {
        [JsonProperty("sys_setting")]
        public SysSetting SysSetting { get; set; }

        [JsonProperty("updates")]
        public SyncUpdates Updates { get; set; }

        public SyncMeta()
        {
            Updates = new SyncUpdates();
        }

        public static SyncMeta Deserialize(string json)
        {
            var meta = JsonConvert.DeserializeObject<SyncMeta>(json);
            if (meta?.SysSetting != null)
                meta.SysSetting.DeviceTime = DateTime.UtcNow;
            if (meta != null && meta.Updates == null)
                meta.Updates = new SyncUpdates();
            return meta;
        }
    }

    /// <summary>
    /// Row counts to download; Filter and FilterAsset are the filters they were counted with.
    /// </summary>
    [JsonObject]
    public class SyncUpdates
    {
        [JsonProperty("assets")]
        public int AssetsCount { get; set; }

        [JsonProperty("contacts")]
        public int ContactsCount { get; set; }

        [JsonProperty("locations")]
        public int LocationsCount { get; set; }

        [JsonIgnore]
        public string Filter { get; set; }

        [JsonIgnore]
        public string FilterAsset { get; set; }
    }

    /// <summary>
    /// An account type (server group) the app can point at: its name and server URL.
    /// </summary>
    [JsonObject]
    public class AccountType
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("server_url")]
        public string ServerURL { get; set; }

        public AccountType()
        {
        }

        public AccountType(string type, string serverUrl)
        {
            Type = type;
            ServerURL = serverUrl;
        }
    }

    /// <summary>
    /// A planned maintenance window announced by the server.
    /// </summary>
    [JsonObject]
    public class MaintenanceAlert
    {
        [JsonProperty("start_date")]
        public DateTime StartDate { get; set; }

        [JsonProperty("end_date")]
        public DateTime EndDate { get; set; }

        [JsonIgnore]
        public bool ShowMaintenanceAlert { get; set; }

        [JsonIgnore]
        public bool IsAlertClosed { get; set; }
    }
}

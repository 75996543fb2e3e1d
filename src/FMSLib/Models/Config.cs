/*
 * Config, ConfiguredBinding and Setting are plain objects that are read from and written to JSON.
 * Each ConfiguredBinding gives a BindingType and a map of string settings, which the channel
 * bindings read by key, such as Id and Channel. ApiClient takes the server's base address from
 * Setting.
 */
using System.Collections.Generic;
using FMSLib.Bindings;
using IOServerConnection;

namespace FMSLib.Models
{
    /// <summary>json/fms.json</summary>
    public class Config
    {
        /// <summary>
        /// Servers and Bindings start empty, so a JSON file that omits these keys still gives empty
        /// collections rather than null.
        /// </summary>
        public DcomConnectionInfo[] Servers { get; set; } = new DcomConnectionInfo[0];
        public IEnumerable<ConfiguredBinding> Bindings { get; set; } = new List<ConfiguredBinding>();
        public string Token { get; set; }
        public bool AutoInstallUpdate { get; set; }
        public string UpdateUrl { get; set; }
        public int VesselId { get; set; }
        public string VesselName { get; set; }
        public int MaxPoints { get; set; }
        public int TripPort { get; set; }
        public int AlarmCheckRangeSecond { get; set; }
        /// <summary>
        /// There is no initializer, so this list is null when the JSON omits it.
        /// </summary>
        public List<int> StatusCodeWhiteList { get; set; }
        public int DBVacuumInterval { get; set; }
        public int MaxDaysKeepData { get; set; }
    }

    public class ConfiguredBinding
    {
        public BindingType BindingType { get; set; }
        public string DataTagName { get; set; }
        public string Namespace { get; set; }
        /// <summary>
        /// Values are strings even when they hold numbers; ChannelBinding parses them and falls
        /// back to 0.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>FMSLibSetting.json</summary>
    public class Setting
    {
        public double SendDataInterval { get; set; }
        public string ServerAddress { get; set; }
    }
}

/*
 * Request bodies for the log endpoints. One reports component versions and can carry any JSON
 * object; BindingHelper puts the saved config there. The other lists the channels with their group
 * numbers and names the groups.
 */
using System;
using System.Collections.Generic;
using FMSLib.Models;
using Newtonsoft.Json.Linq;

namespace FMSLib.Request.Log
{
    public class LogVersionRequest
    {
        public int VesselId { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string MegaGuardVersion { get; set; }
        public string FleetViewClientVersion { get; set; }
        public string IOServerConnectionVersion { get; set; }
        /// <summary>
        /// A JObject serializes as nested JSON, not as a quoted string.
        /// </summary>
        public JObject JsonData { get; set; }
    }

    public class LogChannelGroupRequest
    {
        public int VesselId { get; set; }
        public List<ChannelConfig> ChannelList { get; set; }
        public List<AlarmGroupDBConfig> GroupList { get; set; }
    }
}

/*
 * Request bodies for the alarm endpoints. AddAlarmRequest copies a subset of AlarmModel's fields
 * with the same mixed-case names, so the JSON property names match. SendActiveAlarmRequest wraps
 * whole AlarmModel rows under one vessel Id and one timestamp.
 */
using System;
using System.Collections.Generic;
using FMSLib.Models;

namespace FMSLib.Request.Alarm
{
    public class AddAlarmRequest
    {
        public int vesselId { get; set; }
        public string key { get; set; }
        public DateTimeOffset timestampLastOccurence { get; set; }
        public string diagnostic { get; set; }
        public string Channel { get; set; }
        public string Tag { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public double? currentValue { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
    }

    public class SendActiveAlarmRequest
    {
        public int VesselId { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>
        /// Each AlarmModel is serialized in full, including its local Id, IsLocked and error
        /// fields.
        /// </summary>
        public IEnumerable<AlarmModel> ActiveAlarm { get; set; }
    }
}

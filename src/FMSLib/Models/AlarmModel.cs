/*
 * SQLite-net table rows kept locally for alarms and for full tag snapshots. AlarmModel holds an
 * alarm's state, value and limits. ActiveAlarmModel inherits every column unchanged, which gives
 * it a table of its own under its own name. Both classes end with IsLocked, SentStatusCode and
 * ErrorDetail, the same trio that FleetViewClient's Tag, Geo and Trip rows carry.
 */
using System;
using SQLite;

namespace FMSLib.Models
{
    public class AlarmModel
    {
        /// <summary>
        /// On insert, sqlite-net assigns Id and writes it back to the object, so new rows are
        /// inserted with Id left at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string key { get; set; }
        public int vesselId { get; set; }
        public string Channel { get; set; }
        public string Tag { get; set; }
        public string Description { get; set; }
        public string diagnostic { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Unit { get; set; }
        public string Value { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public double? currentValue { get; set; }
        public double? alarmLimit { get; set; }
        public double? alarmLimitHigh { get; set; }
        public double? alarmLimitLow { get; set; }
        public double delayTime { get; set; }
        public bool allowAck { get; set; }
        public bool acknowledged { get; set; }
        public bool pending { get; set; }
        public DateTimeOffset timestamp { get; set; }
        public DateTimeOffset timestampLastOccurence { get; set; }
        /// <summary>
        /// Ignored columns are not stored, so platformId comes back null after a round trip through
        /// the database.
        /// </summary>
        [Ignore]
        public string[] platformId { get; set; }
        public bool IsLocked { get; set; }
        public int SentStatusCode { get; set; }
        public string ErrorDetail { get; set; }
    }

    public class ActiveAlarmModel : AlarmModel
    {
    }

    public class FullTag
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int VesselId { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>
        /// sqlite-net stores an enum as its integer unless it is told otherwise, so reordering
        /// TYPE_DATATAG changes the meaning of rows already stored.
        /// </summary>
        public TYPE_DATATAG TypeOfData { get; set; }
        public string Tags { get; set; }
        public bool IsLocked { get; set; }
        public int SentStatusCode { get; set; }
        public string ErrorDetail { get; set; }
    }
}

/*
 * SQLite-net table rows kept locally. Tag holds a vessel's tag values as one JSON text, Geo holds
 * one position sample, and Trip holds one trip with its start and an optional stop. Every row
 * carries IsLocked, SentStatusCode and ErrorDetail, the same trio as FMSLib's alarm and full-tag
 * rows. Geo has the fields of FMSLib's GeoData plus Id and that trio.
 */
using System;
using SQLite;

namespace FleetViewClient.Models
{
    public class Tag
    {
        /// <summary>
        /// sqlite-net assigns Id on insert and writes it back to the object.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int VesselId { get; set; }
        /// <summary>
        /// sqlite-net stores a DateTimeOffset as UTC ticks, so rows read back have a zero offset.
        /// </summary>
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>JSON of the tag values, keyed by tag Id.</summary>
        public string Tags { get; set; }
        public bool IsLocked { get; set; }
        public int SentStatusCode { get; set; }
        public string ErrorDetail { get; set; }
    }

    public class Geo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int DataTagId { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public bool IsLocked { get; set; }
        public int SentStatusCode { get; set; }
        public string ErrorDetail { get; set; }
    }

    public class Trip
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int VesselId { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Has no counterpart in TripDetail, the trip request's item.
        /// </summary>
        public string Note { get; set; }
        public DateTimeOffset StartTime { get; set; }
        /// <summary>Empty while the trip runs.</summary>
        public DateTimeOffset? StopTime { get; set; }
        public bool IsLocked { get; set; }
        public int SentStatusCode { get; set; }
        public string ErrorDetail { get; set; }
    }
}

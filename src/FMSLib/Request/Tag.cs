/*
 * Plain data shapes for tag-value requests, serialized with Newtonsoft.Json. Tag values travel
 * either as a single Value or, from the v1_2 shapes on, with optional Avg, Dev, Max and Min
 * statistics. The v1_1 request keys its tags by string under one timestamp. The v1_2 request nests
 * records by timestamp and then by an integer key. The full request carries one timestamp, a data
 * type and geo data beside its records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FMSLib.Entities;
using Newtonsoft.Json;

namespace FMSLib.Request.Tag
{
    public class TagData
    {
        public object Value { get; set; }
    }

    public class TagDatav1_2
    {
        public object Value { get; set; }
        /// <summary>
        /// Null statistics are left out of the JSON, so a record holding only a value serializes
        /// with just its Value property.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? Avg { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? Dev { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? Max { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? Min { get; set; }
    }

    /// <summary>The statistics of a number tag over a full data interval.</summary>
    public class TagDataFull : TagDatav1_2
    {
        /// <summary>The number of samples in Avg.</summary>
        [JsonIgnore]
        public int Count { get; set; }
    }

    public class EditTagRequestv1_1
    {
        public int VesselId { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>
        /// A ConcurrentDictionary, so tags can be added from several threads while one request is
        /// being filled.
        /// </summary>
        public ConcurrentDictionary<string, TagData> Tags { get; set; }
    }

    public class EditTagRequestv1_2
    {
        public int VesselId { get; set; }
        /// <summary>
        /// The outer key is the record's time and the inner key picks the tag, so one request can
        /// carry several moments at once.
        /// </summary>
        public Dictionary<DateTimeOffset, Dictionary<int, TagDatav1_2>> Records { get; set; }
    }

    public class EditFullTagRequest
    {
        public int VesselId { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public TYPE_DATATAG TypeOfData { get; set; }
        public Dictionary<int, TagDatav1_2> Records { get; set; }
        public GeoData GeoData { get; set; }
    }
}

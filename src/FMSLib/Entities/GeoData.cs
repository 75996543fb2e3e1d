/*
 * One timed position sample of a data tag; ApiClient posts lists of these to the geo endpoint.
 */
using System;

namespace FMSLib.Entities
{
    public class GeoData
    {
        public int DataTagId { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}

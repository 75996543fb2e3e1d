/*
 * Request body that adds or updates a vessel's trips; TripDetails starts empty, and a null
 * StopTime serializes as JSON null.
 */
using System;
using System.Collections.Generic;

namespace FMSLib.Request.Trip
{
    public class AddOrUpdateTripRequest
    {
        public int VesselId { get; set; }
        public List<TripDetail> TripDetails { get; set; } = new List<TripDetail>();
    }

    public class TripDetail
    {
        public string Name { get; set; }
        public string Detail { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset? StopTime { get; set; }
    }
}

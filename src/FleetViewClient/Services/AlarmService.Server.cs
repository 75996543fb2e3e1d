/*
 * The part of AlarmService that holds its IOServer DCOM connection, plus Data, a record with one
 * timestamp.
 */
using System;
using IOServerConnection;

namespace FleetViewClient.Services
{
    partial class AlarmService
    {
        private readonly IIOServerDcomWrapper server;
    }

    /// <summary>json/data.json</summary>
    public class Data
    {
        public DateTimeOffset LastAlarmOn { get; set; }
    }
}

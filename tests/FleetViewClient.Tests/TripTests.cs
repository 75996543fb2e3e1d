/*
 * Checks trips. With logging running, END_TRIP datagrams sent over UDP to the configured trip port
 * end the running trip and start a new one, while malformed messages and other commands add
 * nothing. The second test uses DatabaseService alone to show that a sent running trip stays in
 * the table and is deleted only after it has ended and been sent again.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using FleetViewClient.Models;
using FleetViewClient.Services;
using Xunit;

namespace FleetViewClient.Tests
{
    public class TripTests
    {
        [Fact]
        public void EndTripDatagramEndsRunningTripAndStartsNewOne()
        {
            using (var workspace = new Workspace())
            {
                var logger = LoggingServiceTests.StartLogging(out var config, out _);
                try
                {
                    // Waits until the trip port appears in the Linux UDP socket table, where local
                    // ports are written as four hex digits followed by a space. This keeps
                    // datagrams from being sent before the listener has bound.
                    Workspace.WaitFor(() => System.IO.File.ReadAllText("/proc/net/udp").Contains($":{config.GetTripPort():X4} "));
                    using (var udp = new UdpClient())
                    {
                        void Send(string text)
                        {
                            var data = Encoding.ASCII.GetBytes(text);
                            udp.Send(data, data.Length, "127.0.0.1", config.GetTripPort());
                        }

                        // The three bracketed parts become name, detail and note, as the
                        // assertions on trips[0] show.
                        Send("END_TRIP<Voyage 1><Rotterdam - Hamburg><first>");
                        Workspace.WaitFor(() => workspace.Rows<Trip>().Count == 1);
                        // A message with only two parts and a message with another command are
                        // expected to add no trip. Only the END_TRIP after them brings the count
                        // to 2.
                        Send("END_TRIP<Voyage X><two parts>");
                        Send("START<Voyage Y><a><b>");
                        Send("END_TRIP<Voyage 2><Hamburg - Oslo><second>");
                        Workspace.WaitFor(() => workspace.Rows<Trip>().Count == 2);
                    }

                    var trips = workspace.Rows<Trip>();
                    Assert.Equal(new[] { "Voyage 1", "Voyage 2" }, trips.Select(t => t.Name));
                    Assert.Equal("Rotterdam - Hamburg", trips[0].Detail);
                    Assert.Equal("first", trips[0].Note);
                    Assert.NotNull(trips[0].StopTime);
                    // The first trip's stop time must not be later than the second's start time.
                    Assert.True(trips[0].StopTime <= trips[1].StartTime);
                    Assert.Null(trips[1].StopTime);
                    Assert.Equal("Hamburg - Oslo", trips[1].Detail);
                    Assert.Equal(1, trips[1].VesselId);
                }
                finally
                {
                    Workspace.StopTimers(logger);
                }
            }
        }

        [Fact]
        public void RunningTripStaysAfterSendingAndIsOfferedAgainOnceEnded()
        {
            using (var workspace = new Workspace())
            {
                var database = new DatabaseService(new ConfigService());
                database.StartNewTrip(new Trip { Name = "Voyage 1" });

                var sent = database.GetUnsendTrips();
                // Sending the running trip keeps its row but takes it off the unsent list.
                database.SendTripsSuccessfully(sent);
                Assert.Single(workspace.Rows<Trip>());
                Assert.Empty(database.GetUnsendTrips());

                // Ending the trip makes it unsent again; a second successful send then deletes it.
                database.StopRunningTrip(DateTimeOffset.Now);
                var ended = database.GetUnsendTrips();
                Assert.NotNull(ended.Single().StopTime);
                database.SendTripsSuccessfully(ended);
                Assert.Empty(workspace.Rows<Trip>());
            }
        }
    }
}

/*
 * Checks SendingDataService against the server script. FillDatabase puts one row in each table,
 * OnTimerElapsed sends them, and the tests read both the requests the server recorded and the rows
 * left in fms.db. Successful sends delete tag, geo and alarm rows, keep the full tag with its
 * status code, and keep the running trip. Refused sends leave rows with their status or error text
 * so they are offered again, and the tray text reports the outcome. Two tests call DatabaseService
 * and the alarm comparer directly, with no server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FleetViewClient.Extensions;
using FleetViewClient.Models;
using FleetViewClient.Services;
using FMSLib;
using FMSLib.Entities;
using FMSLib.Models;
using FMSLib.Request.Tag;
using Newtonsoft.Json;
using Xunit;

namespace FleetViewClient.Tests
{
    public class SendingDataServiceTests
    {
        /// <summary>
        /// Static and created only when null, so all tests in the class read tray text from the
        /// same notify service.
        /// </summary>
        private static WindowNotifyService windowNotifyService;

        /// <summary>
        /// Puts one row in each table, all at the same timestamp. The trip is started rather than
        /// inserted, so it is the running trip.
        /// </summary>
        private static DatabaseService FillDatabase(ConfigService config)
        {
            var database = new DatabaseService(config);
            var time = new DateTimeOffset(2026, 12, 11, 8, 0, 0, TimeSpan.Zero);
            database.InsertTag(new EditTagRequestv1_1 { VesselId = 1, Timestamp = time, Tags = new ConcurrentDictionary<string, TagData> { ["1001"] = new TagData { Value = 50.0 } } });
            database.InsertGeo(new GeoData { DataTagId = 1, Latitude = 51.9, Longitude = 4.4, Timestamp = time });
            database.InsertFullTag(new EditFullTagRequest { VesselId = 1, Timestamp = time, TypeOfData = TYPE_DATATAG.Every5m, Records = new Dictionary<int, TagDatav1_2> { [1001] = new TagDataFull { Value = 50.0, Min = 40, Max = 60, Avg = 50, Dev = 20 } } });
            // InsertAlarm adds an alarm history row, while UpdateActiveAlarm sets the current
            // active list, which is sent as a whole.
            database.InsertAlarm(new[] { new AlarmModel { key = "101#0", vesselId = 1, Channel = "101", Status = "High", timestampLastOccurence = time } });
            database.UpdateActiveAlarm(new[] { new AlarmModel { vesselId = 1, Channel = "105", Status = "High", timestamp = time } });
            database.StartNewTrip(new Trip { Name = "Voyage 1", Detail = "Rotterdam - Hamburg" });
            return database;
        }

        [Fact]
        public void SendsEveryTableAndDeletesOrMarksTheSentRows()
        {
            using (var workspace = new Workspace())
            {
                workspace.StartServer();
                var config = new ConfigService { IsConnected = true };
                windowNotifyService = windowNotifyService ?? new WindowNotifyService();
                var database = FillDatabase(config);
                var sender = new SendingDataService(database, config, windowNotifyService);

                // Runs one send cycle directly instead of waiting for the timer; both arguments
                // are unused here, so null is passed.
                sender.OnTimerElapsed(null, null);

                Assert.Equal(51.9, (double)workspace.Requests("/api/v1.3/geo").Single()["body"][0]["Latitude"]);
                // Records is nested one level, so First.First reaches the single inner object
                // holding tag 1001.
                Assert.Equal(50, (double)workspace.Requests("/api/v1.3/tag").Single()["body"]["Records"].First.First["1001"]["Value"]);
                var fullTag = workspace.Requests("/api/v1.3/fulltag").Single()["body"][0];
                Assert.Equal(40, (double)fullTag["Records"]["1001"]["Min"]);
                Assert.Equal("101#0", (string)workspace.Requests("/api/v1.3/alarm").Single()["body"][0]["key"]);
                Assert.Equal("105", (string)workspace.Requests("/api/v1.3/activeAlarm").Single()["body"]["ActiveAlarm"][0]["Channel"]);
                var trip = workspace.Requests("/api/v1.3/trip").Single()["body"];
                Assert.Equal(1, (int)trip["VesselId"]);
                Assert.Equal("Rotterdam - Hamburg", (string)trip["TripDetails"][0]["Detail"]);
                Assert.Empty(workspace.Rows<Tag>());
                Assert.Empty(workspace.Rows<Geo>());
                Assert.Empty(workspace.Rows<AlarmModel>());
                // The full tag stays with status 200 and the running trip stays, while tag, geo
                // and alarm rows are gone.
                Assert.Equal(200, workspace.Rows<FullTag>().Single().SentStatusCode);
                Assert.Single(workspace.Rows<Trip>());
                Assert.Equal("MV Example - FMS service is healthy", windowNotifyService.trayIcon.Text);

                // A second cycle with nothing new is expected to send no further active-alarm list
                // or full tag.
                sender.OnTimerElapsed(null, null);
                Assert.Single(workspace.Requests("/api/v1.3/activeAlarm"));
                Assert.Single(workspace.Requests("/api/v1.3/fulltag"));

                // Clearing the active alarms makes one of the next two cycles send an empty list.
                // The extra cycle shows it is not sent twice.
                database.UpdateActiveAlarm(null);
                sender.OnTimerElapsed(null, null);
                sender.OnTimerElapsed(null, null);
                var cleared = workspace.Requests("/api/v1.3/activeAlarm");
                Assert.Equal(2, cleared.Count);
                Assert.Empty(cleared[1]["body"]["ActiveAlarm"]);
            }
        }

        [Fact]
        public void RefusedTagsDoNotHoldBackAlarmsAndTrips()
        {
            using (var workspace = new Workspace())
            {
                // Only the tag path is refused, with 400; alarms, active alarms and trips must
                // still go out in the same cycle.
                workspace.StartServer(refuse: "/api/v1.3/tag");
                var config = new ConfigService { IsConnected = true };
                windowNotifyService = windowNotifyService ?? new WindowNotifyService();
                var sender = new SendingDataService(FillDatabase(config), config, windowNotifyService);

                sender.OnTimerElapsed(null, null);

                Assert.Equal(400, workspace.Rows<Tag>().Single().SentStatusCode);
                Assert.Single(workspace.Requests("/api/v1.3/alarm"));
                Assert.Single(workspace.Requests("/api/v1.3/activeAlarm"));
                Assert.Single(workspace.Requests("/api/v1.3/trip"));
                Assert.Equal("MV Example - Not all data was sent. Check log.", windowNotifyService.trayIcon.Text);
            }
        }

        [Fact]
        public void RefusedRowsKeepTheirStatusAndAreOfferedAgain()
        {
            using (var workspace = new Workspace())
            {
                // The server is started with a token other than the one the client sends, so every
                // request is expected to come back 401.
                workspace.StartServer(token: "another-token");
                var config = new ConfigService { IsConnected = true };
                windowNotifyService = windowNotifyService ?? new WindowNotifyService();
                var database = FillDatabase(config);
                var sender = new SendingDataService(database, config, windowNotifyService);

                // Each send step returns false when refused. SendTrips is private and reached by
                // reflection.
                Assert.False(sender.sendGeoAndTagData());
                Assert.False(sender.sendAlarmData());
                Assert.False((bool)Workspace.Call(sender, "SendTrips"));
                sender.OnTimerElapsed(null, null);

                Assert.All(workspace.Requests(), r => Assert.Equal(401, (int)r["status"]));
                Assert.Equal(401, workspace.Rows<Tag>().Single().SentStatusCode);
                Assert.Equal(401, workspace.Rows<Geo>().Single().SentStatusCode);
                Assert.Equal(401, workspace.Rows<FullTag>().Single().SentStatusCode);
                // Alarm rows record the failure as ErrorDetail text rather than a status code.
                Assert.Equal("Unauthorized", workspace.Rows<AlarmModel>().Single().ErrorDetail);
                Assert.Equal(401, workspace.Rows<Trip>().Single().SentStatusCode);
                Assert.Equal("MV Example - Not all data was sent. Check log.", windowNotifyService.trayIcon.Text);
                // Every refused row is still returned by its GetUnsend query, so the next cycle
                // offers it again.
                Assert.Single(database.GetUnsendTags());
                Assert.Single(database.GetUnsendGeos());
                Assert.Single(database.GetUnsendAlarm());
                Assert.Single(database.GetUnsendTrips());

                // With the server process killed, the tray reports no internet connection and the
                // full tag's status becomes 504.
                workspace.StopServer();
                sender.OnTimerElapsed(null, null);
                Assert.Equal("MV Example - No internet connection.", windowNotifyService.trayIcon.Text);
                Assert.Equal(504, workspace.Rows<FullTag>().Single().SentStatusCode);
            }
        }

        [Fact]
        public void TagErrorsPerTimestampMarkThoseRowsAndDropTheOthers()
        {
            using (var workspace = new Workspace())
            {
                var database = new DatabaseService(new ConfigService());
                var first = new DateTimeOffset(2026, 12, 11, 8, 0, 0, TimeSpan.Zero);
                foreach (var time in new[] { first, first.AddSeconds(1) })
                    database.InsertTag(new EditTagRequestv1_1 { VesselId = 1, Timestamp = time, Tags = new ConcurrentDictionary<string, TagData>() });

                // The failure body maps each timestamp to its error text. Only the row at first
                // has an entry, so it is kept with that text; the other row is dropped. Neither
                // row is offered again.
                database.SendTagDataFailure(database.GetUnsendTags(), HttpStatusCode.BadRequest, JsonConvert.SerializeObject(new Dictionary<DateTimeOffset, string> { [first] = "Unknown tag" }));

                var row = workspace.Rows<Tag>().Single();
                Assert.Equal(first, row.Timestamp);
                Assert.Equal("Unknown tag", row.ErrorDetail);
                Assert.Empty(database.GetUnsendTags());
            }
        }

        [Fact]
        public void ComparerIgnoresIdLockAndReadTimeOnly()
        {
            // Id, IsLocked and timestamp differ between the first two alarms, yet they compare
            // equal. The acknowledged alarm compares unequal, and lists of different length
            // compare unequal.
            var alarm = new AlarmModel { Id = 1, Channel = "105", Status = "High", IsLocked = true, timestamp = DateTimeOffset.Now };
            var sameAlarmReadAgain = new AlarmModel { Id = 7, Channel = "105", Status = "High", timestamp = DateTimeOffset.Now.AddSeconds(10) };
            var acknowledged = new AlarmModel { Id = 1, Channel = "105", Status = "High", acknowledged = true };
            var comparer = new ClassComparerExtension();

            Assert.True(comparer.IsEquals(new[] { alarm }, new[] { sameAlarmReadAgain }));
            Assert.False(comparer.IsEquals(new[] { alarm }, new[] { acknowledged }));
            Assert.False(comparer.IsEquals(new[] { alarm }, new[] { alarm, sameAlarmReadAgain }));
        }
    }
}

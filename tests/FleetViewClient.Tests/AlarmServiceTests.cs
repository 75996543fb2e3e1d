/*
 * Tests AlarmService against the file-backed IOServer state. Each test opens a Workspace and edits
 * MGPC01.ioserver.json, the file the wrapper reads for the configured server MGPC01. It then runs
 * the service through OnTimerElapsed, ReadActiveAlarms or ReadAlarmHistory. The results are
 * checked in the stored AlarmModel and ActiveAlarmModel rows, in json/data.json or in the returned
 * models.
 */
using System;
using System.IO;
using System.Linq;
using FleetViewClient.Services;
using FMSLib.Models;
using IOServerConnection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FleetViewClient.Tests
{
    public class AlarmServiceTests
    {
        /// <summary>
        /// The wrapper builds its state-file path from the first configured server's PcName, which
        /// is why every test edits MGPC01.ioserver.json.
        /// </summary>
        private static AlarmService MakeAlarmService(out ConfigService config)
        {
            config = new ConfigService { IsConnected = true };
            return new AlarmService(new IOServerDcomWrapper(config.GetServiceInfo()), new DatabaseService(config), config, new DBService(config));
        }

        /// <summary>
        /// One JSON object serves both the PendingAlarms and the History shapes. ReportType and
        /// Type both take the type argument, and Value and Status matter only to history entries.
        /// </summary>
        private static JObject Alarm(int channel, DateTime time, string value = null, string status = null, int type = 2)
        {
            return JObject.FromObject(new { Channel = channel, Time = time, ReportType = type, Value = value, Status = status, Type = type });
        }

        /// <summary>
        /// Truncated to a whole second, so the milliseconds a test adds are exact. For example,
        /// 12:00:05.437 becomes 12:00:05.000, and adding 723 ms gives .723.
        /// </summary>
        private static DateTime Now()
        {
            var now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        [Fact]
        public void HistoryAlarmsAreStoredOnceAndLastAlarmOnMovesOn()
        {
            using (var workspace = new Workspace())
            {
                // The analog time falls on a tenth (.700), while the digital one does not (.723);
                // the wrapper cuts history times to tenths.
                var analogTime = Now().AddMinutes(-2).AddMilliseconds(700);
                var digitalTime = Now().AddMinutes(-1).AddMilliseconds(723);
                // LastAlarmOn is set five minutes back, so both history alarms, two and one minute
                // old, come after it.
                workspace.EditJson("json/data.json", data => data["LastAlarmOn"] = new DateTimeOffset(Now().AddMinutes(-5)));
                workspace.EditJson("MGPC01.ioserver.json", state => state["History"] = new JArray(
                    Alarm(101, analogTime, "115.5", "High", 2), Alarm(106, digitalTime, "Alarm", "Alarm", 1)));
                var alarmService = MakeAlarmService(out _);

                alarmService.OnTimerElapsed(null, null);
                var data = JsonConvert.DeserializeObject<Data>(File.ReadAllText("json/data.json"));
                // After one run, LastAlarmOn is the newest alarm's time cut to tenths: .723
                // becomes .700, hence the 23 ms taken off.
                Assert.Equal(new DateTimeOffset(digitalTime.AddMilliseconds(-23)), data.LastAlarmOn);
                // Two more runs over the same history must not store the alarms again, so exactly
                // two rows remain.
                alarmService.OnTimerElapsed(null, null);
                alarmService.OnTimerElapsed(null, null);
                alarmService.Stop();

                var alarms = workspace.Rows<AlarmModel>();
                Assert.Equal(2, alarms.Count);
                var analog = alarms.Single(a => a.Channel == "101");
                Assert.Equal("Main engine speed", analog.Description);
                Assert.Equal("rpm", analog.Unit);
                Assert.Equal(115.5, analog.currentValue);
                Assert.Equal("115.5", analog.Value);
                Assert.Equal("High", analog.Status);
                Assert.Equal("alarm", analog.Type);
                Assert.Equal("ME01", analog.Tag);
                Assert.Equal(new DateTimeOffset(analogTime), analog.timestampLastOccurence);
                var digital = alarms.Single(a => a.Channel == "106");
                Assert.Null(digital.Unit);
                Assert.Null(digital.currentValue);
                Assert.Equal("Alarm", digital.Status);
                // Report type 1 reads as "emergency" and report type 2 as "alarm".
                Assert.Equal("emergency", digital.Type);
            }
        }

        [Fact]
        public void PendingAlarmsReplaceTheActiveAlarms()
        {
            using (var workspace = new Workspace())
            {
                workspace.EditJson("MGPC01.ioserver.json", state =>
                {
                    // Channel 105's value, status and ack are edited here, but its limits are not.
                    // The limits 95 and 40 asserted below come from the workspace's prepared
                    // state.
                    state["PendingAlarms"] = new JArray(Alarm(105, Now()), Alarm(106, Now(), type: 1));
                    var fuel = state["Channels"].First(c => (int)c["Number"] == 105);
                    fuel["Value"] = 99.5;
                    fuel["Status"] = 2;
                    // An acknowledged channel must show acknowledged = true on its active-alarm
                    // row.
                    fuel["Ack"] = true;
                    var bilge = state["Channels"].First(c => (int)c["Number"] == 106);
                    bilge["Status"] = 1;
                });
                var alarmService = MakeAlarmService(out _);

                alarmService.OnTimerElapsed(null, null);

                var active = workspace.Rows<ActiveAlarmModel>();
                var fuelAlarm = active.Single(a => a.Channel == "105");
                Assert.Equal("FO01", fuelAlarm.Tag);
                Assert.Equal("High", fuelAlarm.Status);
                Assert.True(fuelAlarm.acknowledged);
                Assert.Equal(99.5, fuelAlarm.currentValue);
                Assert.Equal(95, fuelAlarm.alarmLimit);
                Assert.Equal(40, fuelAlarm.alarmLimitLow);
                Assert.Equal("degC", fuelAlarm.Unit);
                var bilgeAlarm = active.Single(a => a.Channel == "106");
                Assert.Equal("BILGE1", bilgeAlarm.Tag);
                Assert.Equal("Alarm", bilgeAlarm.Status);
                Assert.False(bilgeAlarm.acknowledged);
                // Digital channel 106 has no alarm limit, so the row keeps null.
                Assert.Null(bilgeAlarm.alarmLimit);
                Assert.Equal("emergency", bilgeAlarm.Type);

                // With no pending alarms left, one more run must leave the active table empty: the
                // active rows are replaced on each run, not merged.
                workspace.EditJson("MGPC01.ioserver.json", state => state["PendingAlarms"] = new JArray());
                alarmService.OnTimerElapsed(null, null);
                alarmService.Stop();
                Assert.Empty(workspace.Rows<ActiveAlarmModel>());
            }
        }

        [Fact]
        public void FailedReadIsLoggedAndStopHoldsDuringARun()
        {
            using (var workspace = new Workspace())
            {
                var alarmService = MakeAlarmService(out _);
                // A MemoryAppender is hung on the root of the log4net repository for
                // AlarmService's assembly to catch what the run logs. It is removed afterwards, so
                // later tests don't feed it.
                var memory = new log4net.Appender.MemoryAppender();
                var repository = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository(typeof(AlarmService).Assembly);
                repository.Root.AddAppender(memory);
                // With the state file gone, the wrapper's read throws FileNotFoundException, which
                // the run must log.
                File.Delete(workspace.StateFile);

                // Stop comes before the run. The assert then reads the private field named timer
                // by reflection and requires it to stay disabled after a run, so renaming that
                // field breaks this test.
                alarmService.Stop();
                alarmService.OnTimerElapsed(null, null);
                repository.Root.RemoveAppender(memory);

                Assert.Contains(memory.GetEvents(), e => e.MessageObject is FileNotFoundException);
                Assert.False(((System.Timers.Timer)typeof(AlarmService).GetField("timer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(alarmService)).Enabled);
            }
        }

        /// <summary>
        /// Status word and alarm type decide the text. Adding bit 128, 256 or 512 to status 2 gives
        /// Unavailable, Skipped or Inhibited. In 512|64 with type 6, Fail wins over Inhibited.
        /// </summary>
        [Theory]
        [InlineData(0, 1, "Normal")]
        [InlineData(2, 1, "High")]
        [InlineData(64, 6, "Fail")]
        [InlineData(128 | 2, 1, "Unavailable")]
        [InlineData(256 | 2, 1, "Skipped")]
        [InlineData(512 | 2, 1, "Inhibited")]
        [InlineData(512 | 64, 6, "Fail")]
        public void StatusTextFollowsStatusWordAndAlarmType(int status, int alarmType, string expected)
        {
            using (var workspace = new Workspace())
            {
                workspace.EditJson("MGPC01.ioserver.json", state => state["PendingAlarms"] = new JArray(Alarm(105, Now())));
                workspace.SetChannel(105, "Status", status);
                workspace.SetChannel(105, "AlarmType", alarmType);

                Assert.Equal(expected, MakeAlarmService(out _).ReadActiveAlarms().Single().Status);
            }
        }

        /// <summary>
        /// Report types 1, 3, 4 and 10 each have their own text; 7 reads as "alarm".
        /// </summary>
        [Theory]
        [InlineData(1, "emergency")]
        [InlineData(3, "warning")]
        [InlineData(4, "caution")]
        [InlineData(10, "skip")]
        [InlineData(7, "alarm")]
        public void AlarmTypeFollowsReportType(int reportType, string expected)
        {
            using (var workspace = new Workspace())
            {
                workspace.EditJson("MGPC01.ioserver.json", state => state["PendingAlarms"] = new JArray(Alarm(106, Now(), type: reportType)));

                Assert.Equal(expected, MakeAlarmService(out _).ReadActiveAlarms().Single().Type);
            }
        }

        [Fact]
        public void HistoryIsReadInWindowsFromTheStart()
        {
            // With a check range of 3600 seconds, a five-hour span must be read in one-hour
            // windows from its start.
            using (var workspace = new Workspace(config => config["AlarmCheckRangeSecond"] = 3600))
            {
                var now = Now();
                workspace.EditJson("MGPC01.ioserver.json", state => state["History"] = new JArray(
                    Alarm(101, now.AddHours(-6), "1", "Low"), Alarm(101, now.AddHours(-3), "2", "Low"), Alarm(105, now.AddMinutes(-30), "3", "High")));
                var data = new Data();

                // From five hours back, the six-hour-old alarm is left out, and the other two come
                // back oldest first: "2", then "3".
                var alarms = MakeAlarmService(out _).ReadAlarmHistory(now.AddHours(-5), now, data).ToList();

                Assert.Equal(new[] { "2", "3" }, alarms.Select(a => a.Value).ToArray());
                // LastAlarmOn must reach the end of the span, now, even though the newest alarm is
                // 30 minutes older.
                Assert.True(data.LastAlarmOn >= new DateTimeOffset(now));
            }
        }
    }
}

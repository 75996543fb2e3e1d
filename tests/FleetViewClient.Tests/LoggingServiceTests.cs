/*
 * Drives LoggingService end to end. StartLogging wires the config, the IOServer wrapper, the
 * channel controller, the database and the binding factory; the tests then read the Tag, Geo and
 * FullTag rows the logger writes to fms.db. Channel values change by editing the IOServer state
 * file through Workspace.SetChannel, and WaitFor polls the database until the expected rows
 * appear. Private methods and timers are reached by reflection, and each test that starts a logger
 * stops its timers in finally. Two smaller tests check the OnChange binding and the factory's
 * rejection of an unknown binding type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FleetViewClient.Bindings;
using FleetViewClient.Models;
using FleetViewClient.Services;
using FMSLib;
using FMSLib.Bindings;
using FMSLib.Models;
using FMSLib.Request.Tag;
using IOServerConnection;
using IOServerConnection.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FleetViewClient.Tests
{
    public class LoggingServiceTests
    {
        /// <summary>The services as Main joins them.</summary>
        internal static LoggingService StartLogging(out ConfigService config, out DatabaseService database)
        {
            // The local copy exists because a lambda cannot capture an out parameter. The handler
            // below keeps IsConnected in step with the main server state.
            var connection = config = new ConfigService();
            var wrapper = new IOServerDcomWrapper(config.GetServiceInfo());
            wrapper.ServerConnectionChanged += (sender, e) => connection.IsConnected = e.IsMainServerConnected;
            var channels = new ChannelDataController(wrapper);
            database = new DatabaseService(config);
            var logger = new LoggingService(config, database, new BindingFactory(channels));
            // Initialize runs before logger.Start and channels.Start. The logger is returned so
            // callers can stop its timers afterwards.
            wrapper.Initialize();
            logger.Start();
            channels.Start();
            return logger;
        }

        private static List<JObject> TagRows(Workspace workspace)
        {
            // Each Tag row stores its tags as one JSON object keyed by tag id, so rows are parsed
            // to look up ids such as "1001".
            return workspace.Rows<Tag>().Select(t => JObject.Parse(t.Tags)).ToList();
        }

        [Fact]
        public void LogsStartTagsChangedValuesPositionsAndAnalogStrings()
        {
            using (var workspace = new Workspace())
            {
                var logger = StartLogging(out _, out _);
                try
                {
                    // Five rows are expected. One holds the start tags (1030 and friends), one
                    // holds the values (1001 with 1040), and one each holds 1050, 1060 and 1070.
                    // No row may hold 1080.
                    Workspace.WaitFor(() => workspace.Rows<Tag>().Count >= 5);
                    var rows = TagRows(workspace);
                    var start = rows.Single(r => r["1030"] != null);
                    Assert.Equal("MV Example", (string)start["1030"]["Value"]);
                    Assert.Equal("rpm", (string)start["1002"]["Value"]);
                    Assert.Equal("Main engine speed", (string)start["1003"]["Value"]);
                    Assert.Equal("ME01", (string)start["1004"]["Value"]);
                    Assert.Equal(120, (double)start["1006"]["Value"]);
                    Assert.Equal(110, (double)start["1007"]["Value"]);
                    Assert.Equal(10, (double)start["1008"]["Value"]);
                    Assert.Equal(101, (int)start["1009"]["Value"]);
                    Assert.Equal("#00A000", (string)start["1010"]["Value"]);
                    var values = rows.Single(r => r["1001"] != null);
                    Assert.Equal(50, (double)values["1001"]["Value"]);
                    Assert.Equal(1234, (double)values["1040"]["Value"]);
                    Assert.Equal("85.5", (string)rows.Single(r => r["1050"] != null)["1050"]["Value"]);
                    Assert.Equal("13:30", (string)rows.Single(r => r["1060"] != null)["1060"]["Value"]);
                    Assert.Equal("2026-12-24", (string)rows.Single(r => r["1070"] != null)["1070"]["Value"]);
                    Assert.DoesNotContain(rows, r => r["1080"] != null);
                    var geo = workspace.Rows<Geo>().Single();
                    Assert.Equal(51.9, geo.Latitude);
                    Assert.Equal(4.4, geo.Longitude);

                    workspace.SetChannel(101, "Value", 60);
                    workspace.SetChannel(102, "Value", 52.1);
                    // After channels 101 and 102 change, this waits for a second Geo row and a
                    // second row with 1001. The sleep then leaves time for any further rows, so
                    // the later count of 6 catches rows that should not have been written.
                    Workspace.WaitFor(() => workspace.Rows<Geo>().Count == 2 && TagRows(workspace).Count(r => r["1001"] != null) == 2);
                    System.Threading.Thread.Sleep(2500);

                    rows = TagRows(workspace);
                    var changed = rows.Where(r => r["1001"] != null).Last();
                    Assert.Equal(60, (double)changed["1001"]["Value"]);
                    // The test expects the changed row to carry 1001 but not the unchanged 1040.
                    Assert.Null(changed["1040"]);
                    Assert.Equal(6, rows.Count);
                    Assert.Equal(52.1, workspace.Rows<Geo>().Last().Latitude);
                }
                finally
                {
                    Workspace.StopTimers(logger);
                }
            }
        }

        [Fact]
        public void FullDataHoldsStatisticsAndEachIntervalComesAgain()
        {
            using (var workspace = new Workspace())
            {
                var logger = StartLogging(out _, out _);
                try
                {
                    Workspace.WaitFor(() => TagRows(workspace).Any(r => r["1001"] != null));
                    // Speed goes from 50 to 40 to 60. Each step waits until the logged value
                    // matches, so every sample is recorded before the next change.
                    foreach (var value in new[] { 40, 60 })
                    {
                        workspace.SetChannel(101, "Value", value);
                        Workspace.WaitFor(() => TagRows(workspace).Any(r => (double?)r["1001"]?["Value"] == value));
                    }
                    // LogFullData is private, so Workspace.Call invokes it by reflection. There is
                    // one call per interval type, and the FullTag rows are expected in call order.
                    Workspace.Call(logger, "LogFullData", TYPE_DATATAG.OnRequest);
                    Workspace.Call(logger, "LogFullData", TYPE_DATATAG.Every5m);

                    var full = workspace.Rows<FullTag>();
                    Assert.Equal(new[] { TYPE_DATATAG.OnRequest, TYPE_DATATAG.Every5m }, full.Select(f => f.TypeOfData).ToArray());
                    var request = JsonConvert.DeserializeObject<EditFullTagRequest>(full[0].Tags);
                    var speed = request.Records[1001];
                    Assert.Equal(40, speed.Min);
                    Assert.Equal(60, speed.Max);
                    // With samples 50, 40 and 60, the minimum is 40 and the maximum is 60; Dev
                    // equals 60 - 40 here.
                    Assert.Equal(20, speed.Dev);
                    Assert.Equal(52.5, speed.Avg);
                    Assert.Equal(60.0, Convert.ToDouble(speed.Value));
                    Assert.Equal("85.5", request.Records[1050].Value);
                    Assert.Equal(51.9, request.GeoData.Latitude);

                    // After a full log for Every5m, the private five-minute timer is expected to
                    // be running.
                    var fiveMinutes = (System.Timers.Timer)typeof(LoggingService).GetField("timerFullLog300s", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(logger);
                    Assert.True(fiveMinutes.Enabled);
                }
                finally
                {
                    Workspace.StopTimers(logger);
                }
            }
        }

        [Fact]
        public void OnChangeBindingLogsOnlyChangedValues()
        {
            using (var workspace = new Workspace())
            {
                // The wrapper is never initialized and the controller never started; the test sets
                // channel 101 directly through GetChannel.
                var channels = new ChannelDataController(new IOServerDcomWrapper(new[] { new DcomConnectionInfo { PcName = "MGPC01" } }));
                var binding = new BindingFactory(channels).MakeBinding(new ConfiguredBinding
                {
                    BindingType = BindingType.Control,
                    Settings = new Dictionary<string, string> { ["Id"] = "1", ["Channel"] = "101" }
                });

                // The first call logs and a repeat with no change does not. After the value
                // changes to 51, it logs again, returning the new number.
                Assert.True(binding.ShouldLog());
                Assert.False(binding.ShouldLog());
                channels.GetChannel(101).Value = 51;
                Assert.True(binding.ShouldLog());
                Assert.Equal(51, ((INumberBinding)binding).GetValue());
            }
        }

        [Fact]
        public void FactoryRefusesUnknownBindingType()
        {
            // A null controller is enough for this case; a Label binding is expected to throw
            // ArgumentException.
            var factory = new BindingFactory(null);
            Assert.Throws<ArgumentException>(() => factory.MakeBinding(new ConfiguredBinding { BindingType = BindingType.Label }));
        }
    }
}

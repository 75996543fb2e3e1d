/*
 * Checks the service that sends start-up data to the server. With the server script running, Start
 * posts one version record and one channel and group list. With a different connection version in
 * the versions file, it posts nothing. Broken JSON or a refused channel-list request leaves the
 * retry timer running. Each test builds a fresh Workspace, so files and the database start from
 * the copied defaults, and timers are stopped right after Start so they cannot fire into later
 * tests. The last test reads the channel configuration database directly, with no server.
 */
using System.IO;
using System.Linq;
using FleetViewClient.Services;
using Xunit;

namespace FleetViewClient.Tests
{
    public class InitDataTests
    {
        /// <summary>
        /// Wires the service to a new DatabaseService and notify service over the given config,
        /// which is the same setup every test here needs.
        /// </summary>
        private static SendInitDataService MakeService(ConfigService config)
        {
            return new SendInitDataService(new DatabaseService(config), config, new WindowNotifyService());
        }

        [Fact]
        public void SendsVersionsAndChannelConfiguration()
        {
            using (var workspace = new Workspace())
            {
                workspace.StartServer();
                var service = MakeService(new ConfigService());

                service.Start();
                // Stopping the timers right after Start means requests.jsonl holds only what Start
                // itself sent.
                Workspace.StopTimers(service);

                var version = workspace.Requests("/api/v1.3/log/version").Single()["body"];
                Assert.Equal("MegaGuard ES 8.4.2;IOServerConnection v2.1.0", (string)version["MegaGuardVersion"]);
                Assert.Equal("1.0.0.0", (string)version["FleetViewClientVersion"]);
                Assert.Equal("2.1.0.0", (string)version["IOServerConnectionVersion"]);
                Assert.Equal("MV Example", (string)version["JsonData"]["VesselName"]);
                var channels = workspace.Requests("/api/v1.3/log/channelGroup").Single()["body"];
                // Channels come back ordered 101 to 105, so index 4 below is channel 105.
                Assert.Equal(new[] { 101, 102, 103, 104, 105 }, channels["ChannelList"].Select(c => (int)c["Number"]).ToArray());
                Assert.Equal("Fuel oil temperature", (string)channels["ChannelList"][4]["Description"]);
                Assert.Equal(new[] { "Engine room", "Navigation", "Alarms" }, channels["GroupList"].Select(g => (string)g["Name"]).ToArray());
            }
        }

        [Fact]
        public void OtherIOServerConnectionVersionSendsNothing()
        {
            using (var workspace = new Workspace())
            {
                workspace.StartServer();
                // Overwrites the versions file the Workspace copied, using a connection version
                // other than the one the first test expects; the empty request log shows nothing
                // is sent.
                File.WriteAllText(@"D:\Software\System\BIN\VERSIONS.CSV", "MegaGuard ES 8.4.2;IOServerConnection v2.0.3\n");
                var service = MakeService(new ConfigService());

                service.Start();
                Workspace.StopTimers(service);

                Assert.Empty(workspace.Requests());
            }
        }

        /// <summary>
        /// Starts the service and reports whether the private static sendLogTimer is enabled
        /// afterwards. The field is read by reflection, with a null target because it is static.
        /// Timers are stopped before returning, so a second call starts from a stopped timer.
        /// </summary>
        private static bool Retrying(SendInitDataService service)
        {
            service.Start();
            var retry = (System.Timers.Timer)typeof(SendInitDataService).GetField("sendLogTimer", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            var retrying = retry.Enabled;
            Workspace.StopTimers(service);
            return retrying;
        }

        [Fact]
        public void BrokenJsonFileMakesItRetry()
        {
            using (var workspace = new Workspace())
            {
                workspace.StartServer();
                // Two separate failures are each expected to leave the retry timer on: a missing
                // prefix.json, then an fms.json cut off after its opening brace.
                File.Delete("json/prefix.json");
                var service = MakeService(new ConfigService());

                Assert.True(Retrying(service));
                File.WriteAllText("json/fms.json", "{");
                Assert.True(Retrying(service));
            }
        }

        [Fact]
        public void RefusedChannelListMakesItRetry()
        {
            using (var workspace = new Workspace())
            {
                // The refuse option makes the server script reject that one path, so only the
                // channel-group upload fails.
                workspace.StartServer(refuse: "/api/v1.3/log/channelGroup");

                Assert.True(Retrying(MakeService(new ConfigService())));
            }
        }

        [Fact]
        public void DBServiceReadsChannelsGroupsAndChannelsPerGroup()
        {
            using (new Workspace())
            {
                var channelConfig = new DBService(new ConfigService());

                // The database holds six channels, but GetAllChannel returns five. Channel 106 has
                // tag BILGE1 and no description. Group 0 lists channel 106 twice, so duplicates
                // are kept. Key 2 is present with no channels even though GetAlarmGroups returns
                // only 0, 1 and 3.
                Assert.Equal(6, channelConfig.GetChannelConfig().Count);
                Assert.Equal("BILGE1", channelConfig.GetChannelConfig()[106].TagName);
                Assert.Null(channelConfig.GetChannelConfig()[106].Description);
                Assert.Equal(5, channelConfig.GetAllChannel().Count);
                Assert.Equal(new[] { 0, 1, 3 }, channelConfig.GetAlarmGroups().Select(g => g.Number).ToArray());
                Assert.Equal(new[] { 101, 104, 105, 106, 106 }, channelConfig.GetChannelsInGroups()[0].ToArray());
                Assert.Equal(new[] { 101, 105, 106 }, channelConfig.GetChannelsInGroups()[3].ToArray());
                Assert.Empty(channelConfig.GetChannelsInGroups()[2]);
            }
        }
    }
}

/*
 * Checks what ConfigService reads from the workspace config. VesselId is set to 7, and three
 * settings are removed so their defaults show. The defaults are the status white list 401, 429,
 * 502, 504 and 0, a vacuum interval of 60 and 30 days of kept data.
 */
using System.Linq;
using FleetViewClient.Services;
using FMSLib.Bindings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FleetViewClient.Tests
{
    public class ConfigServiceTests
    {
        [Fact]
        public void ReadsServersVesselBindingsAndDefaults()
        {
            using (new Workspace(config =>
            {
                config["VesselId"] = 7;
                config.Remove("StatusCodeWhiteList");
                config.Remove("DBVacuumInterval");
                config.Remove("MaxDaysKeepData");
            }))
            {
                var config = new ConfigService();

                Assert.Equal("MGPC01", config.GetServiceInfo().Single().PcName);
                Assert.Equal(7, config.GetVesselId());
                Assert.Equal("MV Example", config.GetVesselName());
                Assert.Equal(8, config.GetBindings().Count());
                // Bindings keep their order from the file: the second one is the Position binding.
                Assert.Equal(BindingType.Position, config.GetBindings().ElementAt(1).BindingType);
                Assert.Equal("101", config.GetBindings().First().Settings["Channel"]);
                Assert.Equal(new[] { 401, 429, 502, 504, 0 }, config.GetStatusCodeWhiteList());
                Assert.Equal(60, config.DBVacuumInterval());
                Assert.Equal(30, config.GetMaxDaysKeepData());
            }
        }
    }
}

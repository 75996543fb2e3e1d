using System;
using System.IO;
using System.Linq;
using CloudApiClient;
using FMSLib.Models;
using FMSLib.Request.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FleetViewClient.Helper
{
    public static class BindingHelper
    {
        /// <summary>Writes the config as fms.json; unless saveOnly, also sends it to the FMS server. Answers the number of bindings saved.</summary>
        public static int SaveBindingsToFile(Config config, ApiClient apiClient, string filePath, bool saveOnly)
        {
            File.WriteAllText(filePath, JsonConvert.SerializeObject(config, Formatting.Indented));
            if (!saveOnly)
            {
                apiClient.LogVersionInfo(new LogVersionRequest
                {
                    VesselId = config.VesselId,
                    Timestamp = DateTimeOffset.Now,
                    JsonData = JObject.FromObject(config)
                }, config.Token);
            }
            return config.Bindings.Count();
        }
    }
}

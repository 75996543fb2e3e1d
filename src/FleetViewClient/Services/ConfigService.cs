/*
 * Loads the settings file json/fms.json in the constructor and exposes its values through getters,
 * some of which substitute defaults. Each instance reads the file again. The path is relative, so
 * it resolves against the current working directory. If no server is configured after loading, the
 * process exits.
 */
using FMSLib.Models;
using IOServerConnection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace FleetViewClient.Services
{
    public class ConfigService
    {
        public const string CONFIG_FILE = "json/fms.json";
        public bool IsConnected = false;
        readonly FMSLib.Models.Config config;

        public ConfigService()
        {
            config = new FMSLib.Models.Config();
            try
            {
                var jsonString = File.ReadAllText(CONFIG_FILE);
                // A file holding just null deserializes to null; the throw sends that case to the
                // catch, which leaves the default Config from above in place.
                config = JsonConvert.DeserializeObject<FMSLib.Models.Config>(jsonString) ?? throw new JsonException("Empty file");
            }
            catch (Exception)
            {
                MessageBox.Show($"Failed reading file {CONFIG_FILE}. Default file applied.");
            }

            // This check also runs after a failed read, so a default Config without servers ends
            // the process with exit code 1.
            if (config.Servers == null || config.Servers.Length < 1)
            {
                MessageBox.Show($@"No server configured in {CONFIG_FILE}. Application exit.");
                System.Environment.Exit(1);
            }
        }

        public DcomConnectionInfo[] GetServiceInfo()
        {
            return config.Servers;
        }

        public IEnumerable<ConfiguredBinding> GetBindings()
        {
            return config.Bindings;
        }

        public string GetToken()
        {
            return config.Token;
        }

        public bool GetAutoUpdate()
        {
            return config.AutoInstallUpdate;
        }

        public string GetUpdateUrl()
        {
            return config.UpdateUrl;
        }

        public int GetVesselId()
        {
            return config.VesselId;
        }

        public int GetMaxSendingPoints()
        {
            return config.MaxPoints;
        }

        public string GetVesselName()
        {
            return config.VesselName;
        }

        public int GetTripPort()
        {
            return config.TripPort;
        }

        public int GetAlarmCheckRangeSecond()
        {
            return config.AlarmCheckRangeSecond;
        }
        public List<int> GetStatusCodeWhiteList()
        {
            // A null list makes the comparison false, so a null list and an empty list both fall
            // back to the built-in codes below.
            if (config.StatusCodeWhiteList?.Count > 0)
            {
                return config.StatusCodeWhiteList;
            }
            else
            {
                return new List<int>()
                {
                    (int)HttpStatusCode.Unauthorized,
                    429,
                    (int)HttpStatusCode.BadGateway,
                    (int)HttpStatusCode.GatewayTimeout,
                    0
                };
            }
        }

        internal int DBVacuumInterval()
        {
            // Zero becomes 60; negative values are returned unchanged.
            if(config.DBVacuumInterval == 0)
                return 60;
            return config.DBVacuumInterval;
        }

        public int GetMaxDaysKeepData()
        {
            // Unlike DBVacuumInterval, zero and negative values both fall back to 30.
            if (config.MaxDaysKeepData > 0)
                return config.MaxDaysKeepData;
            return 30;
        }
    }
}

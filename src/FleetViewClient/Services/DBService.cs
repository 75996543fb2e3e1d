/*
 * Builds an in-memory copy of the channel and alarm-group configuration held in an Access
 * Config.mdb file. The constructor first copies the file into the working directory, from a share
 * on the PC named by the first service entry or else from a fixed local folder. It then loads
 * channels, maps each group number to its channels, and loads alarm groups, in that order, because
 * the group map is built from the loaded channels. Every read goes through one reflection-based
 * loader that turns each table row into a new object. The getters return the stored collections
 * themselves, not copies.
 */
using FleetViewClient.Environment;
using FMSLib.Models;
using IOServerConnection;
using IOServerConnection.Services;
using log4net;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FleetViewClient.Services
{
    public class DBService : IDBService
    {
        /// <summary>
        /// One logger per declaring type, shared by all instances.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaced in the constructor by the share path or the local fallback folder.
        /// </summary>
        string path = System.IO.Directory.GetCurrentDirectory();
        string target = "config.mdb";
        string connectionString = "";

        private const string CHANNELS_TABLE = "Channels";
        private const string GROUPS_TABLE = "GroupsGeneral";

        private Dictionary<int, ChannelConfig> channels;
        private Dictionary<int, List<int>> channelsInGroups;
        private List<AlarmGroupDBConfig> groups;
        private List<ClientGroupConfig> clientGroups;
        private ConfigService config;

        /// <summary>
        /// All three copy attempts overwrite Config.mdb in the working directory; if none succeeds,
        /// loading reads whatever Config.mdb is already there.
        /// </summary>
        public DBService(ConfigService config)
        {
            channels = new Dictionary<int, ChannelConfig>();
            channelsInGroups = new Dictionary<int, List<int>>();
            this.config = config;
            // Example: a PcName of "HOST" gives \\HOST\Setup\. With an empty service list,
            // FirstOrDefault yields null and the property access throws outside any catch, so
            // construction fails.
            path = @"\\" + config.GetServiceInfo().FirstOrDefault().PcName + @"\Setup\";
            if (System.IO.Directory.Exists(path))
            {
                try
                {
                    System.IO.File.Copy(path + "Config.mdb", System.IO.Directory.GetCurrentDirectory() + @"\Config.mdb", true);
                }
                catch (Exception)
                {
                    log.Error("Cannot copy remote Config.mdb file, use local file instead.");
                    try
                    {
                        path = @"D:\Software\System\Setup\";
                        System.IO.File.Copy(path + "Config.mdb", System.IO.Directory.GetCurrentDirectory() + @"\Config.mdb", true);
                    }
                    catch (Exception)
                    {
                        log.Error("Cannot read local Config.mdb file.");
                    }
                }
            }
            else
            {
                try
                {
                    path = @"D:\Software\System\Setup\";
                    System.IO.File.Copy(path + "Config.mdb", System.IO.Directory.GetCurrentDirectory() + @"\Config.mdb", true);
                }
                catch (Exception)
                {
                    log.Error("Cannot read local Config.mdb file.");
                }
            }
            try
            {
                // Must run before LoadChannelsInGroups, which reads the channels dictionary filled
                // here.
                LoadChannels();
                LoadChannelsInGroups();
                groups = LoadAlarmGroups();
            }
            catch (Exception e)
            {
                string ErrorString = "Cannot get SYSTEM configuration data: " + e.Message;
                // The message box runs on a pool thread, so construction continues without waiting
                // for the dialog to close. After a failure, channels may be partly filled and
                // groups stays null.
                Task.Run(() => { MessageBox.Show(ErrorString); });
                log.Error(ErrorString);
            }
        }

        public List<ChannelConfig> GetAllChannel()
        {
            // Rows whose Description is null are left out of the list but stay in the dictionary
            // that GetChannelConfig returns.
            return channels.Values.Where(w => w.Description != null).ToList();
        }

        private IEnumerable<T> LoadAllEntries<T>(string table) where T : new()
        {
            List<T> entries = new List<T>();
            string propName = "";
            try
            {
                // Reads the local copy made by the constructor, never the remote file.
                connectionString = "Driver={Microsoft Access Driver (*.mdb)}; Dbq=" + System.IO.Directory.GetCurrentDirectory() + @"\Config.mdb;Uid=;Pwd=;";
                using (OdbcConnection conn = new OdbcConnection(connectionString))
                {
                    OdbcCommand selectCmd = new OdbcCommand("SELECT * FROM " + table + ";", conn);
                    conn.Open();
                    OdbcDataReader reader = selectCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        T newEntry = new T();
                        var columnNo = 0;
                        foreach (var property in typeof(T).GetProperties())
                        {
                            propName = property.Name;
                            // The null check finds the column by position, but the value is read
                            // by the property's name. So the n-th property is checked against the
                            // n-th column, and both orders must match.
                            if (reader[columnNo] == DBNull.Value)
                            {
                                var t = property.PropertyType;
                                if (t.IsValueType) // If is value type, set its default value.
                                {
                                    // For a null value-type column, this sets the default value:
                                    // an int property becomes 0.
                                    property.SetValue(newEntry, Activator.CreateInstance(t));
                                }
                                else // If is not value type, just set to null.
                                {
                                    property.SetValue(newEntry, null);
                                }
                            }
                            else
                            {
                                // The value is stored as the driver returns it, with no conversion
                                // here.
                                property.SetValue(newEntry, reader[property.Name]);
                            }
                            columnNo++;
                        }
                        entries.Add(newEntry);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
                // Logged here and rethrown, so each caller also sees the exception.
                throw;
            }
            return entries;
        }

        public List<AlarmGroupDBConfig> LoadAlarmGroups()
        {
            log.Info("Loading alarm groups from database");
            try
            {
                return this.LoadAllEntries<AlarmGroupDBConfig>(GROUPS_TABLE).ToList();
            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
                throw;
            }
        }

        private void LoadChannelsInGroups()
        {
            // Pre-creates empty lists for groups 0–255. A configured group outside this range
            // makes the indexer throw KeyNotFoundException, which the constructor's catch reports.
            for (int i = 0; i < 256; i++)
            {
                channelsInGroups[i] = new List<int>();
            }
            foreach (var channel in channels.Values)
            {
                foreach (var groupNo in channel.GetConfiguredGroups())
                {
                    channelsInGroups[groupNo].Add(channel.Number);
                }
            }
        }

        public List<ClientGroupConfig> GetClientGroups()
        {
            return clientGroups;
        }

        public Dictionary<int, List<int>> GetChannelsInGroups()
        {
            return channelsInGroups;
        }

        public Dictionary<int, ChannelConfig> GetChannelConfig()
        {
            return channels;
        }

        public List<AlarmGroupDBConfig> GetAlarmGroups()
        {
            return groups;
        }

        private void LoadChannels()
        {
            try
            {
                log.Info("Loading channels from database");
                IEnumerable<ChannelConfig> channelsInDb = LoadAllEntries<ChannelConfig>(CHANNELS_TABLE);
                // The rows are sorted by Number. If two rows share a Number, the sort keeps their
                // table order, so the later row overwrites the earlier one at that key.
                channelsInDb = channelsInDb.ToList().OrderBy(c => c.Number);
                foreach (ChannelConfig channel in channelsInDb)
                {
                    channels[channel.Number] = channel;
                }
            }
            catch(Exception e)
            {
                log.Error(e.Message, e);
                throw;
            }
        }
    }
}

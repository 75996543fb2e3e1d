/*
 * Polls an alarm server on a one-shot timer: each run reads alarm history from a checkpoint kept
 * in json/data.json up to now, inserts it into the database, then reads the active alarms of group
 * 0 and updates them in the database. History is fetched in windows, and the checkpoint file is
 * rewritten after every window. Per-channel description, unit, analog flag and limits are cached
 * in dictionaries that UpdateDescriptions fills lazily from GetChannelBlockInfo. The alarm
 * builders index those caches directly. The timer is restarted only when a run finishes, so runs
 * never overlap, and Stop must set the flag to prevent that restart.
 */
using FleetViewClient.Environment;
using FMSLib;
using FMSLib.Models;
using log4net;
using MegaGuardEs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using IOServerConnection;
using Newtonsoft.Json;
using System.Timers;
using System.ComponentModel;

namespace FleetViewClient.Services
{
    partial class AlarmService
    {
        private IEnumerable<AlarmModel> lastActiveAlarms = new List<AlarmModel>();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Milliseconds between the end of one run and the start of the next, since the timer does
        /// not auto-reset.
        /// </summary>
        private const int GET_ALARM_INTERVAL = 10000;
        /// <summary>
        /// One uint slot per group number, so MakeCamclientGroups accepts group numbers 0 to 255.
        /// </summary>
        private const int CAMCLIENT_GROUP_SIZE = 256;
        /// <summary>
        /// Eight 32-bit words give 256 group bits for MakeGroups.
        /// </summary>
        private const int BIT_GROUP_SIZE = 8;

        /// <summary>
        /// These two channels are tagged by name in active alarms and dropped from history together
        /// with channel 0.
        /// </summary>
        private const uint DEADMAN_CHANNEL = 998;
        private const uint GEA_CHANNEL = 999;

        private const string SENSFAIL_STATUS_TEXT = "SensFail";
        private const string INHIBITED_TEXT = "Inhibited";
        private const string UNAVAILABLE_TEXT = "Unavailable";
        private const string SKIPPED_TEXT = "Skipped";
        private const string AVERAGE_TEXT = "Average!";
        private const string RATE_TEXT = "Rate!";

        /// <summary>
        /// The offset is the negated local offset at construction; with local time at UTC+2 the
        /// offset is -2h, so this instant is 02:00 UTC on the epoch day, and GetTimestamp adds
        /// milliseconds to it.
        /// </summary>
        readonly DateTimeOffset epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, -DateTimeOffset.Now.Offset);

        uint[] excludeChannel = new uint[] { 0, DEADMAN_CHANNEL, GEA_CHANNEL };

        /// <summary>
        /// The caches below are keyed by channel number and written together per channel in
        /// UpdateDescriptions.
        /// </summary>
        Dictionary<uint, string> descriptions;
        /// <summary>
        /// Read in MakeAlarmItem to set platformId when a channel has an entry.
        /// </summary>
        Dictionary<int, List<string>> relations;
        Dictionary<uint, bool> isAnalog;
        private ConfigService config;

        Dictionary<uint, string> units;
        Dictionary<uint, (double, double)> limits;

        readonly int vesselId;

        DatabaseService databaseService;
        private System.Timers.Timer? timer;
        /// <summary>
        /// Written by Start and Stop and read on the timer thread at the end of each run.
        /// </summary>
        private volatile bool stopped;
        private Dictionary<int, ChannelConfig> channelConfigs;
        private IDBService info;

        /// <summary>
        /// Channel configs are loaded once here; the timer is created but not started until Start
        /// is called.
        /// </summary>
        public AlarmService(IIOServerDcomWrapper wrapper, DatabaseService databaseService, ConfigService config, IDBService info)
        {
            this.config = config;
            this.info = info;
            server = wrapper;
            this.descriptions = new Dictionary<uint, string>();
            this.relations = new Dictionary<int, List<string>>();
            this.isAnalog = new Dictionary<uint, bool>();
            this.units = new Dictionary<uint, string>();
            this.limits = new Dictionary<uint, (double, double)>();
            this.databaseService = databaseService;
            this.vesselId = config.GetVesselId();
            this.channelConfigs = info.GetChannelConfig();
            timer = new System.Timers.Timer(GET_ALARM_INTERVAL);
            timer.AutoReset = false;
            timer.Elapsed += OnTimerElapsed;
        }

        public void Start()
        {
            stopped = false;
            timer.Start();
        }

        /// <summary>
        /// Setting the flag matters because a run already in progress restarts the timer in its
        /// finally block; timer.Stop alone would not stop that.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            timer.Stop();
        }

        /// <summary>
        /// Loads the checkpoint, reads history from it to now, then refreshes active alarms. A
        /// missing or unreadable file is logged, and a null deserialization is replaced by a fresh
        /// Data. In either case the start falls back to one month ago.
        /// </summary>
        public void OnTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            DateTimeOffset start;
            DateTimeOffset end = DateTimeOffset.Now;
            DateTimeOffset last = DateTimeOffset.MinValue;

            Data data = new Data();

            try
            {
                string currentDirectory = Directory.GetCurrentDirectory();
                string jsonData = File.ReadAllText(currentDirectory + "/json/data.json");
                data = JsonConvert.DeserializeObject<Data>(jsonData);
                if (data != null)
                {

                    last = data.LastAlarmOn;
                }
                else
                {
                    data = new Data
                    {
                        LastAlarmOn = DateTimeOffset.MinValue
                    };
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                if (last == DateTimeOffset.MinValue)
                {
                    last = DateTimeOffset.Now.AddMonths(-1);
                }

                start = last;
            }

            try
            {
                
                // The end passed here is recomputed inside ReadAlarmHistory per window; a null
                // result (disconnected) or an empty one inserts nothing.
                var alarms = ReadAlarmHistory(start, end, data);
                if (alarms != null && alarms.Any())
                {
                    databaseService.InsertAlarm(alarms);
                }
                
                var activeAlarms = ReadActiveAlarms();
                databaseService.UpdateActiveAlarm(activeAlarms);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                // Runs in finally so that a failed run still schedules the next one, unless Stop
                // was called.
                if (!stopped) timer.Start(); 
            }
        }

        /// <summary>
        /// Stores each group's Show status in the slot for its group number; a group number of 256
        /// or more throws an index exception.
        /// </summary>
        private _CAMCLIENT_GROUPS_INUSE MakeCamclientGroups(IEnumerable<AlarmGroupConfig> groups)
        {
            _CAMCLIENT_GROUPS_INUSE cgiu;
            cgiu.aruiGroups = new uint[CAMCLIENT_GROUP_SIZE];

            foreach (var group in groups)
                cgiu.aruiGroups[group.GroupNumber] = (uint)group.Show;

            return cgiu;
        }


        /// <summary>
        /// Sets one bit per group: group 37 gives word 37 / 32 = 1 and bit 37 % 32 = 5, so word 1
        /// gets value 32 ORed in. Math.Pow is exact for these powers of two.
        /// </summary>
        private _GROUPS_INUSE MakeGroups(IEnumerable<AlarmGroupConfig> groups)
        {
            _GROUPS_INUSE gi;
            gi.argiGroups = new uint[BIT_GROUP_SIZE];

            foreach (var group in groups)
            {
                int index = group.GroupNumber / 32;
                gi.argiGroups[index] |= (uint)Math.Pow(2, group.GroupNumber % 32);
            }

            return gi;
        }

        /// <summary>
        /// Returns null when disconnected and an empty list when no alarm is pending. Otherwise it
        /// fetches update and text records for the pending channels in the same order, so
        /// MakeAlarms can pair them by index.
        /// </summary>
        public IEnumerable<AlarmModel> ReadActiveAlarms()
        {
            if (!config.IsConnected) return null;

            var ack = new AlarmGroupConfig
            {
                Show = GroupStatus.BothActiveOR,
                Acknowledge = GroupStatus.BothActiveOR,
                GroupNumber = 0
            }; //Only read group 0
            _CAMCLIENT_GROUPS_INUSE camGroup = MakeCamclientGroups(new List<AlarmGroupConfig> { ack });
            _GROUPS_INUSE inuse = MakeGroups(new List<AlarmGroupConfig> { ack });
            _ALARMDATARECORD[] nowPendingAlarms = server.GetAlarms(camGroup, inuse)?.ToArray();
            if (nowPendingAlarms == null || nowPendingAlarms.Count() == 0)
            {
                return new List<AlarmModel>();
            }

            // Channel 0 entries are removed before the channel lookups.
            nowPendingAlarms = nowPendingAlarms.Where(a => a.uiChannel != 0).ToArray();
            var channels = nowPendingAlarms.Select(a => a.uiChannel);
            _CHANUPDATERECORD[] updateRecords = server.GetChannelBlockUpdate(channels)?.ToArray();
            _CHANTEXTRECORD[] textRecords = server.GetChannelBlockInfo(channels)?.ToArray();
            UpdateDescriptions(channels.ToArray());

            return MakeAlarms(nowPendingAlarms, textRecords, updateRecords, false);

        }
        /// <summary>
        /// Pairs records[i] with textRecords[i] and updateRecords[i], so all arrays must be in the
        /// same order. A null or short text array yields a default text record. An item that
        /// throws, for example on a channel missing from the caches, is logged and skipped while
        /// the rest are still built.
        /// </summary>
        private List<AlarmModel> MakeAlarms(_ALARMDATARECORD[] records, _CHANTEXTRECORD[] textRecords, _CHANUPDATERECORD[] updateRecords, bool canAck)
        {
            List<AlarmModel> vmItems = new List<AlarmModel>();
            var channels = records.Select(r => r.uiChannel).ToArray();
            UpdateDescriptions(channels);

            if (channels.Count() == 0) return vmItems;
            if (updateRecords == null) return vmItems;
            for (int i = 0; i < records.Length; i++)
            {
                try
                {
                    AlarmModel alarm = MakeAlarmItem(records[i], textRecords?[i] ?? default, updateRecords[i], canAck);
                    vmItems.Add(alarm);
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Failed to make alarm item for channel: {0}", records[i].uiChannel);
                    log.Error(e.Message, e);
                }
            }

            return vmItems;
        }

        /// <summary>
        /// Builds one active alarm. descriptions, units and isAnalog are indexed directly, so a
        /// channel that UpdateDescriptions could not cache throws here, and MakeAlarms handles
        /// that.
        /// </summary>
        private AlarmModel MakeAlarmItem(_ALARMDATARECORD record, _CHANTEXTRECORD textRecord, _CHANUPDATERECORD updateRecord, bool canAck)
        {
            var channel = record.uiChannel;

            var alarm = new AlarmModel();
            alarm.timestamp = DateTimeOffset.Now;
            alarm.allowAck = canAck;
            // An alarm counts as acknowledged only when usAck equals 0x73.
            alarm.acknowledged = updateRecord.cvrChannelValue.usAck == 0x73;
            alarm.Description = descriptions[channel];
            alarm.Channel = record.uiChannel.ToString();
            alarm.diagnostic = record.uiChannel.ToString();
            alarm.pending = true;
            alarm.timestampLastOccurence = GetTimestamp(record.ullTimeStamp);
            alarm.Type = GetAlarmType(record.usAlarmReportType);
            alarm.delayTime = updateRecord.dblAlarmDelay;
            alarm.vesselId = vesselId;
            alarm.Status = GetChannelStatusText(textRecord, updateRecord, (int)channel);
            if (channel == GEA_CHANNEL)
            {
                alarm.Tag = "GEA";
            }
            else if (channel == DEADMAN_CHANNEL)
            {
                alarm.Tag = "Deadman";
            }
            else
            {
                if (channelConfigs.ContainsKey((int)channel))
                    alarm.Tag = channelConfigs[(int)channel].TagName;
            }
            if (relations.ContainsKey((int)channel))
            {

                alarm.platformId = relations[(int)channel].ToArray();
            }
            // An empty cached unit is stored as null.
            alarm.Unit = string.IsNullOrEmpty(units[channel]) ? null : units[channel];
            if (isAnalog[channel])
            {
                if (alarm.Status != SENSFAIL_STATUS_TEXT)
                {
                    alarm.currentValue = updateRecord.cvrChannelValue.dblValue;
                }

                // The reported limit is the high limit only when the value exceeds it, else the
                // low one. With limits 10 and 90, value 95 gives 90, and both 50 and 5 give 10.
                alarm.alarmLimit = updateRecord.cvrChannelValue.dblValue > updateRecord.dblLimitHigh ? updateRecord.dblLimitHigh : updateRecord.dblLimitLow;
                alarm.alarmLimitHigh = updateRecord.dblLimitHigh;
                alarm.alarmLimitLow = updateRecord.dblLimitLow;
            }
            else
            {
                alarm.currentValue = null;
                alarm.alarmLimit = null;
            }
            return alarm;
        }

        /// <summary>
        /// Status flags take priority in the order unavailable (bit 128), skipped (bit 256),
        /// inhibited. Inhibited needs bit 512 plus any of bits 0, 1, 4, 5, and an alarm type other
        /// than 6. Otherwise the bit at position alarmType selects an index into the channel's
        /// status words, or a fixed text.
        /// </summary>
        private string GetChannelStatusText(_CHANTEXTRECORD textRecord, _CHANUPDATERECORD updateRecord, int channel)
        {
            ushort status = updateRecord.cvrChannelValue.usStatus;
            ushort alarmType = updateRecord.unAlarmType;

            bool skipped = (status & 256) == 256;
            bool inhibited = ((status & 512) == 512)
                && ((status & 0b110011) > 0)
                && !(updateRecord.unAlarmType == 6);
            bool unavailable = (status & 128) == 128;

            if (unavailable) return UNAVAILABLE_TEXT;
            if (skipped) return SKIPPED_TEXT;
            if (inhibited) return INHIBITED_TEXT;

            int statusIndex = 0;
            // With alarmType 2 and bit 2 set, statusIndex is 3; alarmType 6 also maps to 3; a
            // clear bit leaves 0, the first status word.
            if ((unchecked((ushort)(status >> alarmType)) & 1) > 0)
            {
                if (alarmType == 6)
                {
                    statusIndex = 3;
                }
                else
                {
                    statusIndex = alarmType + 1;
                }
            }

            // Indexes 0 to 3 come from the channel's own status words; a missing word throws
            // inside the try and yields "UNKNOWN".
            if (statusIndex < 4)
            {
                try
                {
                    var texts = ExtractStatusTexts(textRecord.structStatus.szStatus);
                    return texts[statusIndex];
                }
                catch (Exception)
                {
                    log.ErrorFormat("Could not extract status text for channel: {0}, status index: {1}", channel, statusIndex);
                    return "UNKNOWN";
                }
            }

            // alarmType 4 gives index 5 and alarmType 5 gives index 6; alarmType 3 gives index 4,
            // which matches no branch and falls through to "UNKNOWN".
            if (statusIndex == 5)
            {
                return RATE_TEXT;
            }

            if (statusIndex == 6)
            {
                return AVERAGE_TEXT;
            }
            log.ErrorFormat("Could not extract status text for channel: {0}", channel);
            return "UNKNOWN";
        }

        /// <summary>
        /// Adds the millisecond count to the epoch field and converts to local time.
        /// </summary>
        private DateTimeOffset GetTimestamp(ulong unix)
        {
            return epoch.AddMilliseconds(unix).LocalDateTime;
        }

        /// <summary>
        /// Keeps only the low byte of each element, turns NULs into spaces, decodes as UTF-8 and
        /// splits on spaces, so words cannot contain spaces. For example, "Normal", NUL, "High",
        /// NUL yields ["Normal", "High"].
        /// </summary>
        private string[] ExtractStatusTexts(ushort[] text)
        {
            var bytes = text.Select(s => (byte)s).Select(b => b == 0 ? (byte)32 : b).ToArray();
            string result = Encoding.UTF8.GetString(bytes);
            return result.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Tries to get the alarm history.
        /// </summary>
        public IEnumerable<AlarmModel> ReadAlarmHistory(DateTimeOffset start, DateTimeOffset end, Data data)
        {
            // Kept because start advances in the loop; the final filter compares against the
            // original value.
            DateTimeOffset startDateTime = start;
            if (!config.IsConnected) return null;

            IEnumerable<AlarmModel> alarms = new List<AlarmModel>();

            try
            {
                DateTimeOffset now = DateTimeOffset.Now;
                while(true)
                {
                    if (!config.IsConnected)
                    {
                        break;
                    }

                    if (start == DateTimeOffset.MinValue)
                    {
                        start = now.AddMonths(-1);
                    }
                    // Each window ends at most at the now taken once before the loop; alarms
                    // raised after that are left to the next run.
                    end = start.AddSeconds(config.GetAlarmCheckRangeSecond());

                    if (end > now)
                    {
                        end = now;
                    }

                    log.Debug("Start GetAlarmHistory");
                    var records = server.GetAlarmHistory(start.LocalDateTime, end.LocalDateTime);

                    log.InfoFormat("Finish GetAlarmHistory, get {0} alarms.", records?.Count() ?? 0);

                    var alarmsInRange = MakeAlarmHistory(records?.ToArray());
                    if (alarmsInRange.Any())
                    {
                        log.Debug("Get " + alarmsInRange.Count() + " alarms from IOSERVER");
                        // With alarms, the checkpoint is the latest occurrence in the window;
                        // without alarms it is the window end.
                        var lastAlarmInRange = alarmsInRange.Select(alarm => alarm.timestampLastOccurence).OrderByDescending(t => t).First();
                        alarms = alarms.Concat(alarmsInRange);

                        updateLastAlarmCheckTime(lastAlarmInRange.UtcDateTime, data);
                    }
                    else
                    {
                        updateLastAlarmCheckTime(end, data);
                    }

                    // Windows are contiguous: each starts where the previous ended, and the loop
                    // stops once a window reaches now.
                    start = end;

                    if(end >= now)
                    {
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }

            // Drops anything before the original start, including records whose date failed to
            // parse and came back as DateTime.MinValue.
            return alarms.Where(w => w.timestampLastOccurence >= startDateTime).ToList();
        }

        /// <summary>
        /// Updates the shared Data and rewrites the whole file. If that fails, it retries with a
        /// fresh Data holding only the timestamp. A second failure propagates to ReadAlarmHistory,
        /// whose catch ends the window loop.
        /// </summary>
        private void updateLastAlarmCheckTime(DateTimeOffset timestampLastOccurence, Data data)
        {
            string currentDirectory = Directory.GetCurrentDirectory();
            string jsonPath = currentDirectory + "/json/data.json";
            try
            {
                data.LastAlarmOn = timestampLastOccurence;
                File.WriteAllText(jsonPath, JsonConvert.SerializeObject(data));
            } 
            catch(Exception ex)
            {
                log.Error(ex);
                data = new Data
                {
                    LastAlarmOn = timestampLastOccurence
                };
                File.WriteAllText(jsonPath, JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// Builds history items from the record's text fields, skipping excluded channels. The key
        /// combines channel and array position, so it is unique within one batch.
        /// </summary>
        private IEnumerable<AlarmModel> MakeAlarmHistory(_ALARMSUMMARYRECORD[] records)
        {
            List<AlarmModel> vmItems = new List<AlarmModel>();

            if (records == null) return vmItems;
            // If every record is on an excluded channel, no lookup is made and the result is
            // empty.
            var channels = records.Where(w=> !excludeChannel.Contains(w.uiChannelNr)).Select(r => r.uiChannelNr).ToArray();
            if (channels.Count() == 0)
            {
                return vmItems;
            }
            UpdateDescriptions(channels);

            for (int i = 0; i < records.Length; i++)
            {
                var channel = records[i].uiChannelNr;
                if (excludeChannel.Contains(channel))
                {
                    continue;
                }

                AlarmModel vmItem = new AlarmModel()
                {
                    vesselId = vesselId,
                    allowAck = false,
                    Description = descriptions[channel],
                    key = $"{records[i].uiChannelNr.ToString()}#{i}",
                    diagnostic = records[i].uiChannelNr.ToString(),
                    pending = true,
                    timestampLastOccurence = GetDateTimeFromAlarmSummaryRecord(records[i]),
                    Type = GetAlarmType(records[i].unType),
                    currentValue = null
                };

                if (isAnalog[channel])
                {
                    // An average value that does not parse leaves currentValue null while the unit
                    // is still set.
                    if (double.TryParse(ConvertUnicodeToString(records[i].szAvValue), out double currentValue))
                    {
                        vmItem.currentValue = currentValue;
                    }
                    vmItem.Unit = units[channel];
                }
                else
                {
                    vmItem.currentValue = null;
                    vmItem.Unit = null;
                    vmItem.alarmLimit = null;
                }

                vmItem.Channel = records[i].uiChannelNr.ToString();
                vmItem.Tag = ConvertUnicodeToString(records[i].szTag);
                vmItem.Date = ConvertUnicodeToString(records[i].szDate);
                vmItem.Time = ConvertUnicodeToString(records[i].szTime);
                vmItem.Value = ConvertUnicodeToString(records[i].szValue);
                vmItem.Status = ConvertUnicodeToString(records[i].szStatus);

                vmItems.Add(vmItem);
            }
            return vmItems;
        }

        /// <summary>
        /// Fetches info only for channels not yet cached and not 0. It assumes the returned records
        /// are in request order. Errors are logged, not thrown, so callers see the channel still
        /// missing from the caches. A channel listed twice is requested twice, but indexer
        /// assignment just overwrites it.
        /// </summary>
        private void UpdateDescriptions(params uint[] channels)
        {
            try
            {
                if (channels.Length == 0)
                {
                    return;
                }

                var unknownChannels = channels.Where(channel => (!descriptions.ContainsKey(channel) && channel != 0)).ToArray();

                if (unknownChannels == null || unknownChannels.Count() == 0)
                {
                    return;
                }

                _CHANTEXTRECORD[] records = server.GetChannelBlockInfo(unknownChannels)?.ToArray();
                if (records == null)
                {
                    return;
                }

                for (int i = 0; i < unknownChannels.Length; i++)
                {
                    var record = records[i];
                    var channel = unknownChannels[i];
                    descriptions[channel] = ConvertUnicodeToString(record.szDesc);
                    units[channel] = ConvertUnicodeToString(record.szUnits);
                    isAnalog[channel] = record.unChannelType == 1;
                    limits[channel] = ExtractLimits(ConvertUnicodeToString(record.szLimits));
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Needs exactly one fractional-second digit in the combined date and time; any other form
        /// returns DateTime.MinValue.
        /// </summary>
        private DateTime GetDateTimeFromAlarmSummaryRecord(_ALARMSUMMARYRECORD record)
        {
            string strDateTime = ConvertUnicodeToString(record.szDate) + " " + ConvertUnicodeToString(record.szTime);
            if (DateTime.TryParseExact(strDateTime, "yyyy-MM-dd HH:mm:ss.f", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
                return result;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Unknown type codes fall back to "alarm", the same as code 2.
        /// </summary>
        private string GetAlarmType(ushort type)
        {
            return type switch
            {
                1 => "emergency",
                2 => "alarm",
                3 => "warning",
                4 => "caution",
                10 => "skip",
                _ => "alarm",
            };
        }

        /// <summary>
        /// Reinterprets the array as UTF-16 little-endian text and trims NULs from both ends only;
        /// NULs inside the text remain.
        /// </summary>
        private string ConvertUnicodeToString(ushort[] unicode)
        {
            var size = unicode.Length * Marshal.SizeOf(typeof(ushort));
            byte[] bytes = new byte[size];
            Buffer.BlockCopy(unicode, 0, bytes, 0, size);
            var result = Encoding.Unicode.GetString(bytes);

            return result.Trim('\0');
        }

        /// <summary>
        /// Exactly two numbers give (first, second): "-10.5 to 90" gives (-10.5, 90.0). Any other
        /// count of numbers gives (0, 0).
        /// </summary>
        private (double, double) ExtractLimits(string limits)
        {
            var matches = Regex.Matches(limits, @"-?\d+(?:\.\d+)?");
            if (matches.Count == 2)
            {
                return (double.Parse(matches[0].Value), double.Parse(matches[1].Value));
            }
            else
            {
                return (0.0, 0.0);
            }
        }
    }
}

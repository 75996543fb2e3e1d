// Stand-in for the IOServerConnection library: the real wrapper talks DCOM to the MegaGuard IOServer.
// This one reads the IOServer's state from "<PcName>.ioserver.json" in the working folder (see stubs/IOServer/)
// on every call, and reports the connection lost while that file can't be read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MegaGuardEs;
using Newtonsoft.Json;

namespace IOServerConnection
{
    public class IOServerDcomWrapper : IIOServerDcomWrapper
    {
        private const ushort ACKNOWLEDGED = 0x73;
        private readonly string stateFile;
        private bool? connected;
        private Timer watchTimer;

        public event EventHandler<ServerConnectionChangedEventArgs> ServerConnectionChanged;

        public IOServerDcomWrapper(DcomConnectionInfo[] servers)
        {
            stateFile = Path.Combine(Directory.GetCurrentDirectory(), servers[0].PcName + ".ioserver.json");
        }

        public void Initialize()
        {
            CheckConnection();
            watchTimer = new Timer(_ => CheckConnection(), null, 2000, 2000);
        }

        private void CheckConnection()
        {
            bool now;
            try
            {
                ReadState();
                now = true;
            }
            catch (Exception)
            {
                now = false;
            }
            if (connected != now)
            {
                connected = now;
                ServerConnectionChanged?.Invoke(this, new ServerConnectionChangedEventArgs { IsMainServerConnected = now });
            }
        }

        private IOServerState ReadState()
        {
            using (var reader = new StreamReader(new FileStream(stateFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return JsonConvert.DeserializeObject<IOServerState>(reader.ReadToEnd()) ?? throw new IOException("Empty IOServer state");
            }
        }

        public IEnumerable<_ALARMDATARECORD> GetAlarms(_CAMCLIENT_GROUPS_INUSE camGroups, _GROUPS_INUSE groups)
        {
            var state = ReadState();
            return state.PendingAlarms
                .Where(a => IsGroupInUse(state.Find(a.Channel)?.Group ?? 0, camGroups, groups))
                .Select(a => new _ALARMDATARECORD
                {
                    uiChannel = a.Channel,
                    ullTimeStamp = (ulong)new DateTimeOffset(a.Time).ToUnixTimeMilliseconds(),
                    usAlarmReportType = a.ReportType
                }).ToList();
        }

        private static bool IsGroupInUse(int group, _CAMCLIENT_GROUPS_INUSE camGroups, _GROUPS_INUSE groups)
        {
            return camGroups.aruiGroups[group] != 0 && (groups.argiGroups[group / 32] & (1u << (group % 32))) != 0;
        }

        public IEnumerable<_CHANUPDATERECORD> GetChannelBlockUpdate(IEnumerable<uint> channels)
        {
            var state = ReadState();
            return channels.Select(number =>
            {
                var c = state.Find(number) ?? new StandInChannel { Number = number };
                return new _CHANUPDATERECORD
                {
                    cvrChannelValue = new _CHANNELVALUERECORD
                    {
                        dblValue = c.Value,
                        ullTimeStamp = (ulong)DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        usStatus = c.Status,
                        usAck = c.Ack ? ACKNOWLEDGED : (ushort)0
                    },
                    dblLimitLow = c.LimitLow,
                    dblLimitHigh = c.LimitHigh,
                    dblAlarmDelay = c.AlarmDelay,
                    szSpecialValue = Text(null, 17),
                    szAvValue = Text(c.Value.ToString(CultureInfo.InvariantCulture), 10),
                    unAlarmType = c.AlarmType
                };
            }).ToList();
        }

        public IEnumerable<_CHANTEXTRECORD> GetChannelBlockInfo(IEnumerable<uint> channels)
        {
            var state = ReadState();
            return channels.Select(number =>
            {
                var c = state.Find(number) ?? new StandInChannel { Number = number };
                return new _CHANTEXTRECORD
                {
                    szTag = Text(c.Tag, 11),
                    szReportType = Text(null, 12),
                    szDesc = Text(c.Description, 41),
                    szValue = Text(c.Value.ToString(CultureInfo.InvariantCulture), 16),
                    szUnits = Text(c.Unit, 6),
                    szLimits = Text(c.Analog ? $"{c.LimitLow.ToString(CultureInfo.InvariantCulture)} {c.LimitHigh.ToString(CultureInfo.InvariantCulture)}" : null, 23),
                    structStatus = new _STATUSTEXTCLRECORD
                    {
                        szStatus = Text(string.Join("\0", c.StatusTexts ?? new string[0]), 44),
                        arunStatusColorIndex = new byte[4]
                    },
                    structIntResponse = new _INTENDEDRESPTEXTCLRECORD { szIntendedResp = Text(null, 153) },
                    dblEnginLow = c.Min,
                    dblEnginHigh = c.Max,
                    unChannelType = (byte)(c.Analog ? 1 : 0)
                };
            }).ToList();
        }

        public IEnumerable<_ALARMSUMMARYRECORD> GetAlarmHistory(DateTime from, DateTime to)
        {
            var state = ReadState();
            return state.History
                .Where(h => Tenths(h.Time) > from && Tenths(h.Time) <= to)
                .OrderBy(h => h.Time)
                .Select(h =>
                {
                    var c = state.Find(h.Channel) ?? new StandInChannel { Number = h.Channel };
                    return new _ALARMSUMMARYRECORD
                    {
                        uiChannelNr = h.Channel,
                        szTag = Text(c.Tag, 11),
                        szDate = Text(h.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 11),
                        szTime = Text(h.Time.ToString("HH:mm:ss.f", CultureInfo.InvariantCulture), 11),
                        szReportType = Text(null, 12),
                        szDesc = Text(c.Description, 41),
                        szValue = Text(h.Value, 16),
                        szUnits = Text(c.Unit, 6),
                        szLimits = Text(null, 23),
                        szDelay = Text(null, 4),
                        szStatus = Text(h.Status, 11),
                        szAlarmDelayUnit_Min = Text(null, 2),
                        szAvValue = Text(c.Analog ? h.Value : null, 10),
                        unType = h.Type,
                        bAlarm = 1
                    };
                }).ToList();
        }

        /// <summary>An alarm's time as its record tells it, to a tenth of a second.</summary>
        private static DateTime Tenths(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % (TimeSpan.TicksPerSecond / 10));
        }

        private static ushort[] Text(string text, int size)
        {
            var result = new ushort[size];
            for (int i = 0; text != null && i < text.Length && i < size - 1; i++)
            {
                result[i] = text[i];
            }
            return result;
        }

        private class IOServerState
        {
            public List<StandInChannel> Channels { get; set; } = new List<StandInChannel>();
            public List<StandInPendingAlarm> PendingAlarms { get; set; } = new List<StandInPendingAlarm>();
            public List<StandInHistoryAlarm> History { get; set; } = new List<StandInHistoryAlarm>();

            public StandInChannel Find(uint number) => Channels.FirstOrDefault(c => c.Number == number);
        }

        private class StandInChannel
        {
            public uint Number { get; set; }
            public string Tag { get; set; }
            public string Description { get; set; }
            public string Unit { get; set; }
            public bool Analog { get; set; }
            public double Value { get; set; }
            public ushort Status { get; set; }
            public byte AlarmType { get; set; }
            public bool Ack { get; set; }
            public double LimitLow { get; set; }
            public double LimitHigh { get; set; }
            public double Min { get; set; }
            public double Max { get; set; }
            public double AlarmDelay { get; set; }
            public string[] StatusTexts { get; set; }
            public int Group { get; set; }
        }

        private class StandInPendingAlarm
        {
            public uint Channel { get; set; }
            public DateTime Time { get; set; }
            public ushort ReportType { get; set; }
        }

        private class StandInHistoryAlarm
        {
            public uint Channel { get; set; }
            public DateTime Time { get; set; }
            public string Value { get; set; }
            public string Status { get; set; }
            public byte Type { get; set; }
        }
    }
}

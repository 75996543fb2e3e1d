/*
 * Samples configured bindings on timers and writes their values through the database service,
 * while a background thread listens on UDP for trip-change messages. Start builds the bindings,
 * sends a one-time tag metadata request, then starts five one-shot timers. Each timer restarts
 * itself in a finally block: a one-second timer runs LogData, and 60 s, 5 min, 10 min and 60 min
 * timers run LogFullData. LogData writes raw samples and folds each numeric value into four
 * per-interval statistic dictionaries. LogFullData for one interval takes a last sample, copies
 * those statistics into a full-tag request and resets them. An END_TRIP datagram closes the
 * running trip, logs current data and opens a new trip.
 */
using FMSLib.Request.Tag;
using FMSLib;
using FMSLib.Bindings;
using FMSLib.Entities;
using FMSLib.Models;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using FleetViewClient.Models;
using FleetViewClient.Bindings;
using ValueType = FMSLib.Bindings.ValueType;

namespace FleetViewClient.Services
{
    /// <summary>
    /// LogData runs on timer threads and also on the UDP thread, so the statistic dictionaries are
    /// changed only inside statisticLock.
    /// </summary>
    class LoggingService
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly int vesselId;
        private readonly DatabaseService dbService;
        private readonly ConfigService config;
        private readonly BindingFactory factory;
        private readonly List<IBinding> bindings;
        private readonly System.Timers.Timer timer;
        private readonly System.Timers.Timer timerAutoLog;
        private readonly System.Timers.Timer timerFullLog300s;
        private readonly System.Timers.Timer timerFullLog600s;
        private readonly System.Timers.Timer timerFullLog3600s;
        /// <summary>
        /// Period in milliseconds of the raw sampling timer that drives LogData.
        /// </summary>
        private readonly int CHECK_INTERVAL = 1000;
        /// <summary>
        /// Running statistics per binding id, one dictionary per full-log interval. LogData feeds
        /// every entry, and LogFullData for the matching interval reads and resets it.
        /// fullTagList60 serves both Every60s and OnRequest.
        /// </summary>
        Dictionary<int, TagDataFull> fullTagList3600 = new Dictionary<int, TagDataFull>();
        Dictionary<int, TagDataFull> fullTagList600 = new Dictionary<int, TagDataFull>();
        Dictionary<int, TagDataFull> fullTagList300 = new Dictionary<int, TagDataFull>();
        Dictionary<int, TagDataFull> fullTagList60 = new Dictionary<int, TagDataFull>();
        /// <summary>
        /// Guards the four statistic dictionaries. C# lock is reentrant, so
        /// updateStatisticOfFullTag taking it again inside LogFullData's lock does not deadlock.
        /// </summary>
        readonly object statisticLock = new object();

        public LoggingService(ConfigService config, DatabaseService dbService, BindingFactory factory)
        {
            this.dbService = dbService;
            this.config = config;
            this.factory = factory;
            this.vesselId = config.GetVesselId();
            this.bindings = new List<IBinding>();
            // AutoReset is false on every timer, and each handler restarts its own timer when
            // done. Runs of one timer therefore never overlap, and the real period is the interval
            // plus the handler's run time.
            timer = new System.Timers.Timer(CHECK_INTERVAL) { AutoReset = false };
            timer.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) => LogData(System.DateTimeOffset.Now));
            // The one-minute full log is tagged OnRequest, which maps to the same dictionary as
            // the Every60s samples that LogData feeds.
            timerAutoLog = new System.Timers.Timer(60000) { AutoReset = false };
            timerAutoLog.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) => LogFullData(TYPE_DATATAG.OnRequest));
            timerFullLog300s = new System.Timers.Timer(300000) { AutoReset = false };
            timerFullLog300s.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) => LogFullData(TYPE_DATATAG.Every5m));
            timerFullLog600s = new System.Timers.Timer(600000) { AutoReset = false };
            timerFullLog600s.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) => LogFullData(TYPE_DATATAG.Every10m));
            timerFullLog3600s = new System.Timers.Timer(3600000) { AutoReset = false };
            timerFullLog3600s.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) => LogFullData(TYPE_DATATAG.Every60m));
        }

        /// <summary>
        /// Order matters: bindings must exist before InitializeTag reads them and before any timer
        /// fires. The UDP listener gets its own thread because Receive blocks.
        /// </summary>
        public void Start()
        {
            InitializeBindings(config.GetBindings());
            InitializeTag();
            timer.Start();
            timerAutoLog.Start();
            timerFullLog300s.Start();
            timerFullLog600s.Start();
            timerFullLog3600s.Start();

            Thread thread = new Thread(StartUDPClient);
            thread.Start();
        }

        /// <summary>
        /// Picks the dictionary for the interval, falling back to fullTagList60 for any other type.
        /// It then replaces the entry with a new object whose Max and Min start at opposite
        /// extremes, so the first sample sets both.
        /// </summary>
        private void ResetStatisticDataTag(TYPE_DATATAG typeOfData, int id)
        {
            var fullTagList = fullTagList60;
            if (typeOfData == TYPE_DATATAG.Every60m)
            {
                fullTagList = fullTagList3600;
            }
            else
            if (typeOfData == TYPE_DATATAG.Every10m)
            {
                fullTagList = fullTagList600;
            }
            else if (typeOfData == TYPE_DATATAG.Every5m)
            {
                fullTagList = fullTagList300;
            }
            else if (typeOfData == TYPE_DATATAG.Every60s || typeOfData == TYPE_DATATAG.OnRequest)
            {
                fullTagList = fullTagList60;
            }
            // Assigning a new object, rather than clearing the old one, leaves an entry already
            // copied into a request unchanged.
            fullTagList[id] = new TagDataFull()
            {
                Avg = null,
                Dev = 0,
                Max = double.MinValue,
                Min = double.MaxValue,
                Value = 0
            };
        }


        /// <summary>
        /// Loops until a SocketException, which is logged and ends the thread. Any other exception
        /// also leaves the thread once finally has closed the socket.
        /// </summary>
        private void StartUDPClient()
        {
            // Binds to the trip port on all interfaces; Receive overwrites endPoint with each
            // sender's address.
            UdpClient udpClient = new UdpClient(config.GetTripPort());

            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, config.GetTripPort());
            try
            {
                while (true)
                {
                    var result = udpClient.Receive(ref endPoint);
                    // ASCII decoding turns any byte above 127 into '?'.
                    var data = Encoding.ASCII.GetString(result, 0, result.Length);

                    // Expects END_TRIP followed by three bracketed fields, e.g. END_TRIP<Leg
                    // 2><Detail><Note> yields matches <Leg 2>, <Detail> and <Note>. Each match is
                    // '<', one or more characters none of which is followed by '<', then '>'. An
                    // empty field <> therefore never matches, the count drops below three and the
                    // message is ignored.
                    if (data.StartsWith("END_TRIP"))
                    {
                        var matches = Regex.Matches(data, @"<(.(?!<))+>");
                        if (matches.Count == 3)
                        {
                            // Substring strips the enclosing angle brackets from each match.
                            var tname = matches[0].Value.Substring(1, matches[0].Value.Length - 2);
                            var tDetail = matches[1].Value.Substring(1, matches[1].Value.Length - 2);
                            var tNote = matches[2].Value.Substring(1, matches[2].Value.Length - 2);
                            log.Debug("Start new trip: " + tname + ", " + tDetail + ", " + tNote);
                            StartNewTrip(new Trip()
                            {
                                Name = tname,
                                Detail = tDetail,
                                Note = tNote,
                                VesselId = this.vesselId
                            });
                        }
                    }
                }
            }
            catch (SocketException e)
            {
                log.Error(e);
            }
            finally
            {
                udpClient.Close();
            }
        }

        /// <summary>
        /// Takes one last sample of each numeric binding for this interval, so every record holds
        /// at least one sample even while LogData skipped work. It copies the statistics into the
        /// request and resets them. String-like bindings add their current value, and the first geo
        /// binding adds a position.
        /// </summary>
        private void LogFullData(TYPE_DATATAG typeOfFullData)
        {
            var now = DateTimeOffset.Now;
            try
            {
                // Unlike LogData, no ShouldLog filter is applied, so every binding is included.
                List<IBinding> bindingToLog = new List<IBinding>();

                foreach (var b in bindings)
                {
                    bindingToLog.Add(b);
                }

                var fullTagRequest = new EditFullTagRequest
                {
                    VesselId = this.vesselId,
                    Records = new Dictionary<int, TagDatav1_2>(),
                    TypeOfData = typeOfFullData,
                    Timestamp = now
                };

                var numberBindings = bindingToLog.Where(l => l.ValueType == ValueType.Number).Select(l => l as INumberBinding);
                // String records come from the Analog, Label and IOConstant binding types,
                // whatever their ValueType.
                var stringBindings = bindingToLog.Where(l => l.BindingType == BindingType.Analog || l.BindingType == BindingType.Label || l.BindingType == BindingType.IOConstant).Select(l => l as IStringBinding);

                var records = new Dictionary<int, TagDatav1_2>();
                if (numberBindings.Count() > 0)
                {
                    // Update, copy and reset share one lock per binding, so a concurrent LogData
                    // sample cannot fall between copy and reset and be lost. The update runs
                    // first, which also creates the entry the indexer then reads.
                    foreach (var nb in numberBindings)
                    lock (statisticLock)
                    {
                        updateStatisticOfFullTag(typeOfFullData, nb.Id, nb.GetValue(), ValueType.Number);
                        records[nb.Id] = GetFullTagListFromInterval(typeOfFullData)[nb.Id];
                        ResetStatisticDataTag(typeOfFullData, nb.Id);
                    }
                }

                var geoBindings = bindingToLog.Where(l => l.ValueType == ValueType.GeoData).Select(l => l as IGeoBinding);
                if (geoBindings.Count() > 0)
                {
                    // Only the first geo binding is used; Item1 is taken as longitude and Item2 as
                    // latitude.
                    var geo = geoBindings.First();
                    var position = geo.GetValue();
                    fullTagRequest.GeoData = new GeoData
                    {
                        DataTagId = this.vesselId,
                        Latitude = position.Item2,
                        Longitude = position.Item1,
                        Timestamp = now
                    };
                }

                if (stringBindings.Count() > 0)
                {
                    foreach (var sb in stringBindings)
                    {
                        records[sb.Id] = new TagDatav1_2
                        {
                            Value = sb.GetValue()
                        };
                    }
                }

                fullTagRequest.Records = records;

                // Returning here still runs the finally block. The finally restarts the timer for
                // this interval, or timerAutoLog for OnRequest and any other type, even when
                // nothing is written.
                if (fullTagRequest.GeoData == null && fullTagRequest.Records.Count() == 0)
                {
                    log.Info("Nothing to log full tag request.");
                    return;
                }

                dbService.InsertFullTag(fullTagRequest);

                log.Info("Full tags created");
                log.Debug("Inserted full data tags: " + JsonConvert.SerializeObject(fullTagRequest));
            }
            finally
            {
                (typeOfFullData == TYPE_DATATAG.Every5m ? timerFullLog300s : typeOfFullData == TYPE_DATATAG.Every10m ? timerFullLog600s : typeOfFullData == TYPE_DATATAG.Every60m ? timerFullLog3600s : timerAutoLog).Start();
            }
        }

        /// <summary>
        /// For an unlisted type this returns a new empty dictionary, not one of the fields.
        /// </summary>
        Dictionary<int, TagDataFull> GetFullTagListFromInterval(TYPE_DATATAG typeOfData)
        {
            Dictionary<int, TagDataFull> fullTagList = new Dictionary<int, TagDataFull>();
            if (typeOfData == TYPE_DATATAG.Every60m)
            {
                fullTagList = fullTagList3600;
            }
            else
            if (typeOfData == TYPE_DATATAG.Every10m)
            {
                fullTagList = fullTagList600;
            }
            else if (typeOfData == TYPE_DATATAG.Every5m)
            {
                fullTagList = fullTagList300;
            }
            else if (typeOfData == TYPE_DATATAG.Every60s || typeOfData == TYPE_DATATAG.OnRequest)
            {
                fullTagList = fullTagList60;
            }
            return fullTagList;
        }

        /// <summary>
        /// Only Number values are recorded, and an unlisted interval type updates a throwaway
        /// dictionary. The (double) cast unboxes value, so it must be a boxed double; a boxed int
        /// or float throws InvalidCastException.
        /// </summary>
        void updateStatisticOfFullTag(TYPE_DATATAG typeOfData, int tagId, object value, ValueType type)
        {
            Dictionary<int, TagDataFull> fullTagList = new Dictionary<int, TagDataFull>();
            if (typeOfData == TYPE_DATATAG.Every60m)
            {
                fullTagList = fullTagList3600;
            }
            else
            if (typeOfData == TYPE_DATATAG.Every10m)
            {
                fullTagList = fullTagList600;
            }
            else if (typeOfData == TYPE_DATATAG.Every5m)
            {
                fullTagList = fullTagList300;
            }
            else if (typeOfData == TYPE_DATATAG.Every60s || typeOfData == TYPE_DATATAG.OnRequest)
            {
                fullTagList = fullTagList60;
            }

            if (type == ValueType.Number)
            lock (statisticLock)
            {
                // A tag's first sample creates an entry, which ResetStatisticDataTag then replaces
                // with initialized extremes.
                if (!fullTagList.ContainsKey(tagId)) {
                    fullTagList[tagId] = new TagDataFull();
                    ResetStatisticDataTag(typeOfData, tagId);

                }
                UpdateStatisticDoubleTag((double)value, fullTagList[tagId]);
            }
        }

        /// <summary>
        /// Dev is the range Max minus Min, and Avg is a running mean. With Count rising 1, 2, 3 for
        /// samples 4, 6, 11, Avg goes 4, then 4 + (6 − 4) / 2 = 5, then 5 + (11 − 5) / 3 = 7. That
        /// leaves Max 11, Min 4, Dev 7 and Value 11.
        /// </summary>
        void UpdateStatisticDoubleTag(double value, TagDataFull tag)
        {
            if (value >= tag.Max)
            {
                tag.Max = value;
            }
            if (value <= tag.Min)
            {
                tag.Min = value;
            }
            tag.Dev = tag.Max - tag.Min;
            tag.Value = value;
            tag.Count++;
            // A null Avg marks an entry with no samples since its reset, so the first value is
            // taken as the mean directly.
            tag.Avg = tag.Avg == null ? value : tag.Avg + (value - tag.Avg) / tag.Count;
        }


        /// <summary>
        /// Called every second by timer and from StartNewTrip on the UDP thread. Passing
        /// checkShouldLog false would log every binding regardless of ShouldLog.
        /// </summary>
        private void LogData(DateTimeOffset now, bool checkShouldLog = true)
        {
            // While disconnected nothing is written and no statistics are gathered. The early
            // return sits outside the try, so the timer is restarted here explicitly.
            if (!config.IsConnected)
            {
                log.Debug("Server not connected. Do not log data.");
                timer.Start();
                return;
            }

            try
            {
                List<IBinding> bindingToLog = new List<IBinding>();
                foreach (var b in bindings)
                {
                    if (!checkShouldLog || b.ShouldLog())
                    {
                        bindingToLog.Add(b);
                    }
                }

                var numberBindings = bindingToLog.Where(l => l.ValueType == ValueType.Number).Select(l => l as INumberBinding);
                var analogStringBindings = bindingToLog.Where(l => l.BindingType == BindingType.Analog).Select(l => l as AnalogStringBinding);

                if (numberBindings.Count() > 0)
                {
                    var tags = new EditTagRequestv1_1
                    {
                        VesselId = vesselId,
                        Tags = new ConcurrentDictionary<string, TagData>(),
                        Timestamp = now
                    };

                    // Each numeric value goes raw into one batched request keyed by id string. It
                    // is also folded into all four interval statistics.
                    foreach (INumberBinding nb in numberBindings)
                    {
                        tags.Tags[nb.Id.ToString()] = new TagData
                        {
                            Value = nb.GetValue()
                        };

                        updateStatisticOfFullTag(TYPE_DATATAG.Every60m, nb.Id, nb.GetValue(), ValueType.Number);
                        updateStatisticOfFullTag(TYPE_DATATAG.Every10m, nb.Id, nb.GetValue(), ValueType.Number);
                        updateStatisticOfFullTag(TYPE_DATATAG.Every5m, nb.Id, nb.GetValue(), ValueType.Number);
                        updateStatisticOfFullTag(TYPE_DATATAG.Every60s, nb.Id, nb.GetValue(), ValueType.Number);
                    }
                    dbService.InsertTag(tags);
                    log.Debug("Inserted tags: " + JsonConvert.SerializeObject(tags));
                }

                var geoBindings = bindingToLog.Where(l => l.ValueType == ValueType.GeoData).Select(l => l as IGeoBinding);
                if (geoBindings.Count() > 0)
                {
                    var geo = geoBindings.First();
                    var position = geo.GetValue();
                    var geoData = new GeoData
                    {
                        DataTagId = vesselId,
                        Latitude = position.Item2,
                        Longitude = position.Item1,
                        Timestamp = now
                    };
                    dbService.InsertGeo(geoData);
                    log.Debug("Inserted geos: " + JsonConvert.SerializeObject(geoData));
                }

                if (analogStringBindings.Count() > 0)
                {
                    // Each analog string binding is sent as its own request, stamped with that
                    // binding's last log timestamp rather than now, because a request carries a
                    // single timestamp.
                    foreach (var sb in analogStringBindings)
                    {
                        ConcurrentDictionary<string, TagData> tagsDict = new ConcurrentDictionary<string, TagData>();
                        tagsDict[sb.Id.ToString()] = new TagData
                        {
                            Value = sb.GetValue()
                        };

                        var tags = new EditTagRequestv1_1
                        {
                            VesselId = vesselId,
                            Tags = tagsDict,
                            Timestamp = sb.GetLastLogTimeStamp()
                        };
                        dbService.InsertTag(tags);
                        log.Debug("Inserted analogStrings: " + JsonConvert.SerializeObject(tags));
                    }
                }
            }
            finally
            {
                timer.Start();
            }
        }

        /// <summary>
        /// A binding is skipped only when it has a Channel setting equal to "0"; bindings with no
        /// Channel setting are kept.
        /// </summary>
        private void InitializeBindings(IEnumerable<ConfiguredBinding> configuredBindings)
        {
            foreach (var bd in configuredBindings)
            {
                if (!bd.Settings.ContainsKey("Channel") || bd.Settings["Channel"] != "0")
                    bindings.Add(factory.MakeBinding(bd));
            }
        }

        /// <summary>
        /// Runs once from Start and sends string binding values plus OnChange metadata in one
        /// request stamped with the current time.
        /// </summary>
        private void InitializeTag()
        {
            // The query is lazy and is enumerated again by each of the two filters below.
            var tags = bindings.Where(b => new[] { BindingType.OnChange, BindingType.Constant, BindingType.Label, BindingType.IOConstant }.Contains(b.BindingType));

            var stringBindings = tags.Where(l => l.ValueType == ValueType.String).Select(l => l as IStringBinding);
            var onChangeAutoLoggers = tags.Where(l => l.BindingType == BindingType.OnChange).Select(l => l as OnChangeValueBinding);
            var tagReq = new EditTagRequestv1_1
            {
                VesselId = this.vesselId,
                Tags = new ConcurrentDictionary<string, TagData>(),
                Timestamp = DateTimeOffset.Now
            };
            foreach (var sb in stringBindings)
            {
                tagReq.Tags[sb.Id.ToString()] = new TagData
                {
                    Value = sb.GetValue()
                };
            }
            foreach (OnChangeValueBinding bd in onChangeAutoLoggers)
            {
                // An id of 0 means that metadata field has no tag and is not sent. When two fields
                // share an id, the later assignment wins.
                if (bd.UnitId != 0)
                {
                    tagReq.Tags[bd.UnitId.ToString()] = new TagData
                    {
                        Value = bd.Unit
                    };
                }

                if (bd.DescriptionId != 0)
                {
                    tagReq.Tags[bd.DescriptionId.ToString()] = new TagData
                    {
                        Value = bd.Description
                    };
                }

                if (bd.CustomColorId != 0)
                {
                    tagReq.Tags[bd.CustomColorId.ToString()] = new TagData
                    {
                        Value = bd.CustomColor
                    };
                }

                if (bd.TagNameId != 0)
                {
                    tagReq.Tags[bd.TagNameId.ToString()] = new TagData
                    {
                        Value = bd.TagName
                    };
                }

                if (bd.MinId != 0)
                {
                    tagReq.Tags[bd.MinId.ToString()] = new TagData
                    {
                        Value = bd.Min
                    };
                }
                
                if (bd.AlarmLimitId != 0)
                {
                    tagReq.Tags[bd.AlarmLimitId.ToString()] = new TagData
                    {
                        Value = bd.AlarmLimit
                    };
                }

                if (bd.AlarmLowId != 0)
                {
                    tagReq.Tags[bd.AlarmLowId.ToString()] = new TagData
                    {
                        Value = bd.AlarmLow
                    };
                }

                if (bd.ChannelId != 0)
                {
                    tagReq.Tags[bd.ChannelId.ToString()] = new TagData
                    {
                        Value = bd.channel
                    };
                }

                if (bd.MaxId != 0)
                {
                    tagReq.Tags[bd.MaxId.ToString()] = new TagData
                    {
                        Value = bd.Max
                    };
                }
            }

            dbService.InsertTag(tagReq);
        }

        /// <summary>
        /// One timestamp is shared: the running trip is stopped at now, LogData then logs with that
        /// same now, and only afterwards does the new trip start. Number and geo samples written
        /// between the two therefore carry the stop time. LogData still writes nothing when the
        /// server is not connected.
        /// </summary>
        private void StartNewTrip(Trip trip)
        {
            DateTimeOffset now = DateTimeOffset.Now;

            dbService.StopRunningTrip(now);

            LogData(now, true);
            dbService.StartNewTrip(trip);
        }
    }
}

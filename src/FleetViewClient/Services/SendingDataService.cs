/*
 * Uploads locally stored data to the cloud API on a repeating schedule: unsent geo positions, tag
 * records, full tag records, alarms, trips and the current set of active alarms. A one-shot timer,
 * with its interval read from FMSLibSetting.json, calls OnTimerElapsed. That handler runs the send
 * methods, sets the tray icon colour, vacuums the database every DB_VACUUM_INTERVAL minutes and
 * re-arms the timer. Each send method reads pending rows from DatabaseService, posts them as one
 * batch, and then passes the same rows back to DatabaseService's success or failure method. Active
 * alarms are not queued as pending rows; they are compared with the last set the server accepted
 * and sent only when that set changes. The timer is re-armed only after a run finishes, so runs
 * never overlap.
 */
using CloudApiClient;
using CloudApiClient.Http;
using FleetViewClient.Extensions;
using FMSLib.Entities;
using FMSLib.Models;
using FMSLib.Request.Alarm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Timers;
using log4net;
using FMSLib.Request.Tag;
using System.IO;
using FleetViewClient.Models;
using Tag = FleetViewClient.Models.Tag;
using Trip = FleetViewClient.Models.Trip;
using FMSLib.Request.Trip;

namespace FleetViewClient.Services
{
    public class SendingDataService
    {
        /// <summary>
        /// A single client instance serves every post made by this service.
        /// </summary>
        private readonly ApiClient apiClient = new ApiClient();
        private readonly ConfigService configService;
        private readonly DatabaseService databaseService;
        private readonly WindowNotifyService windowNotifyService;
        /// <summary>
        /// The token and vessel ID are read once here, so configuration changes made after
        /// construction do not reach these posts.
        /// </summary>
        private readonly string token;
        private readonly int vesselId;
        /// <summary>
        /// Starting from construction time means the first vacuum happens DB_VACUUM_INTERVAL
        /// minutes after the service is created.
        /// </summary>
        private DateTime lastVacuumTime = DateTime.Now;
        /// <summary>
        /// Minutes. The constructor replaces the default 60 with the configured value.
        /// </summary>
        private int DB_VACUUM_INTERVAL = 60;
        private readonly Timer timer;
        private readonly ClassComparerExtension classComparer = new ClassComparerExtension();
        /// <summary>
        /// Holds the last set of active alarms the server accepted with OK. It starts empty, so a
        /// first run with no active alarms sends nothing.
        /// </summary>
        private IEnumerable<AlarmModel> lastActiveAlarms = new List<AlarmModel>();
        public SendingDataService(DatabaseService databaseService, ConfigService configService, WindowNotifyService windowNotifyService)
        {
            this.configService = configService;
            this.databaseService = databaseService;
            this.windowNotifyService = windowNotifyService;
            token = configService.GetToken();
            vesselId = configService.GetVesselId();
            DB_VACUUM_INTERVAL = configService.DBVacuumInterval();
            var currentDirectory = Directory.GetCurrentDirectory();
            // A missing file or malformed JSON throws here and stops construction.
            var json = File.ReadAllText(currentDirectory + "/FMSLibSetting.json");
            var setting = JsonConvert.DeserializeObject<Setting>(json);
            // SendDataInterval is in milliseconds; a value of zero or less makes the Timer
            // constructor throw ArgumentException. The timer is one-shot, and OnTimerElapsed
            // re-arms it.
            timer = new Timer(setting.SendDataInterval) { AutoReset = false };
            timer.Elapsed += OnTimerElapsed;
        }

        /// <summary>
        /// Geo, tag and full-tag batches are sent in that order. A non-OK status sets the result to
        /// false but lets the later stages run. A WebException records the failure and is rethrown,
        /// which skips the later stages and leaves OnTimerElapsed to handle it.
        /// </summary>
        public bool sendGeoAndTagData()
        {
            var send_successfully = true;

            var unsendGeos = this.databaseService.GetUnsendGeos();
            if (unsendGeos.Count > 0)
            {
                var geoDataList = new List<GeoData>();
                foreach (var data in unsendGeos)
                {
                    geoDataList.Add(new GeoData()
                    {
                        Latitude = data.Latitude,
                        Longitude = data.Longitude,

                        DataTagId = data.DataTagId,
                        Timestamp = data.Timestamp
                    });
                }

                try
                {
                    log.Info("Prepare to send " + geoDataList.Count() + " geodata.");
                    // Item1 carries the HTTP response; Item2 is stored as the failure detail when
                    // the status is not OK.
                    var sendResults = apiClient.InsertGeoData(geoDataList, token);

                    switch (sendResults.Item1.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            log.Info("Sent successfully " + geoDataList.Count() + " geodata.");
                            databaseService.SendGeoDataSuccessfully(unsendGeos);
                            break;

                        default:
                            log.Error(JsonConvert.SerializeObject(sendResults));
                            databaseService.SendGeoDataFailure(unsendGeos, sendResults.Item1.StatusCode, sendResults.Item2);
                            send_successfully = false;
                            break;
                    }
                }
                catch (WebException ex)
                {
                    log.Error(JsonConvert.SerializeObject(ex));
                    // A transport failure has no HTTP status, so GatewayTimeout is recorded along
                    // with the serialized exception.
                    databaseService.SendGeoDataFailure(unsendGeos, HttpStatusCode.GatewayTimeout, JsonConvert.SerializeObject(ex));
                    throw;
                }
            }

            var unsendTags = this.databaseService.GetUnsendTags();
            if (unsendTags.Count > 0)
            {
                // The request's vessel ID comes from the first row, so every row in the batch is
                // sent under that ID.
                var editTagRequest = new EditTagRequestv1_2()
                {
                    VesselId = unsendTags.First().VesselId,
                    Records = new Dictionary<DateTimeOffset, Dictionary<int, TagDatav1_2>>()
                };
                foreach (var data in unsendTags)
                {
                    // Records are keyed by timestamp. When two rows share a timestamp, the later
                    // row replaces the earlier one in the request, yet both rows are still
                    // reported as sent on OK.
                    editTagRequest.Records[data.Timestamp] = JsonConvert.DeserializeObject<Dictionary<int, TagDatav1_2>>(data.Tags);
                }

                try
                {

                    log.Info("Prepare to send: " + unsendTags.Count().ToString() + " tags.");
                    var sendResults = apiClient.InsertTagData(editTagRequest, token);

                    switch (sendResults.Item1.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            // The first row's timestamp in the order GetUnsendTags returned the
                            // rows.
                            log.Info("Successfull sent " + unsendTags.Count() + " tags from: " + unsendTags.First().Timestamp.ToString());
                            databaseService.SendTagDataSuccessfully(unsendTags);
                            break;

                        default:
                            log.Error("API tag send error: " + sendResults);
                            databaseService.SendTagDataFailure(unsendTags, sendResults.Item1.StatusCode, sendResults.Item2);
                            send_successfully = false;
                            break;
                    }
                }
                catch (WebException ex)
                {
                    log.Error(JsonConvert.SerializeObject(ex));
                    databaseService.SendTagDataFailure(unsendTags, HttpStatusCode.GatewayTimeout, JsonConvert.SerializeObject(ex));
                    throw;
                }
            }

            var fullTags = this.databaseService.GetUnsendFullTags();
            if (fullTags.Count > 0)
            {
                var fulltagRequests = new List<EditFullTagRequest>();

                foreach (var fullTag in fullTags)
                {
                    // Each row's Tags column holds a whole request serialized as JSON, not just
                    // tag values.
                    fulltagRequests.Add(JsonConvert.DeserializeObject<EditFullTagRequest>(fullTag.Tags));
                }

                try
                {
                    log.Debug("Prepare to send: " + fulltagRequests.Count().ToString() + " full tags.");
                    var sendResults = apiClient.InsertFullTagData(fulltagRequests, token);

                    switch (sendResults.Item1.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            log.Info("Successfull sent " + fulltagRequests.Count() + " full tags from: " + fulltagRequests.First().Timestamp.ToString());
                            databaseService.SendFullTagDataSuccessfully(fullTags);
                            break;

                        default:
                            log.Error(JsonConvert.SerializeObject(sendResults));
                            databaseService.SendFullTagDataFailure(fullTags, sendResults.Item1.StatusCode, sendResults.Item2);
                            send_successfully = false;
                            break;
                    }
                }
                catch (WebException ex)
                {
                    log.Error(JsonConvert.SerializeObject(ex));
                    databaseService.SendFullTagDataFailure(fullTags, HttpStatusCode.GatewayTimeout, JsonConvert.SerializeObject(ex));
                    // The flag is set but never returned, because the rethrow leaves the method.
                    send_successfully = false;
                    throw;
                }
            }

            return send_successfully;
        }
		// return TRUE if successful for all
        public bool sendActiveAlarms()
        {
            var send_successfully = true;

            var activeAlarms = databaseService.GetActiveAlarm();
            // When both sets are empty, there is nothing to report. When alarms drop from some to
            // none, the sets differ and an empty list is sent, which reports the clearing.
            if (activeAlarms.Count == 0 && !lastActiveAlarms.Any())
            {
                return send_successfully;
            }

            // Sets that classComparer reports as equal skip the post and return true.
            if (!classComparer.IsEquals(activeAlarms, lastActiveAlarms))
            {
                try
                {
                    log.Info("Prepare to send " + activeAlarms.Count().ToString() + " alarms.");
                    var request = new SendActiveAlarmRequest
                    {
                        VesselId = vesselId,
                        ActiveAlarm = activeAlarms,
                        Timestamp = DateTimeOffset.Now
                    };
                    var response = apiClient.SendActiveAlarmData(request, token);
                    switch (response.Item1.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            log.Info("Sent " + activeAlarms.Count().ToString() + " active alarms.");
                            // The snapshot is updated only on OK, so a failed send is retried on
                            // the next tick even if the alarms stay the same.
                            lastActiveAlarms = activeAlarms;
                            break;

                        default:
                            log.Error(JsonConvert.SerializeObject(response));
                            send_successfully = false;
                            break;
                    }
                }
                catch (WebException ex)
                {
                    log.Error(ex.Message);
                    send_successfully = false;
                }
            }
            else
            {
                log.Info("Active alarm was not changed.");
            }
            return send_successfully;
        }

        /// <summary>
        /// Maps each unsent alarm row to an AddAlarmRequest carrying the configured vessel ID and
        /// posts them all in one batch. An empty queue returns true without a call.
        /// </summary>
        public bool sendAlarmData()
        {
            var send_successfully = true;

            var alarmDBObjs = this.databaseService.GetUnsendAlarm();
            if (alarmDBObjs.Count == 0)
            {
                return true;
            }
            var alarmRequests = new List<AddAlarmRequest>();
            foreach (AlarmModel mDBObj in alarmDBObjs)
            {
                var alarmRequest = new AddAlarmRequest
                {
                    vesselId = vesselId,
                    key = mDBObj.key,
                    timestampLastOccurence = mDBObj.timestampLastOccurence,
                    diagnostic = mDBObj.diagnostic,
                    Channel = mDBObj.Channel,
                    Tag = mDBObj.Tag,
                    Value = mDBObj.Value,
                    Unit = mDBObj.Unit,
                    currentValue = mDBObj.currentValue,
                    Description = mDBObj.Description,
                    Type = mDBObj.Type,
                    Status = mDBObj.Status
                };
                alarmRequests.Add(alarmRequest);
            }

            try
            {
                log.Info("Prepare to send " + alarmRequests.Count().ToString() + " alarms.");
                var sendResults = this.apiClient.InsertAlarmData(alarmRequests, token);

                switch (sendResults.Item1.StatusCode)
                {
                    case HttpStatusCode.OK:
                        log.Info("Sent " + alarmDBObjs.Count().ToString() + " alarms.");
                        this.databaseService.SendAlarmDataSuccessfully(alarmDBObjs);
                        break;

                    default:
                        log.Error(JsonConvert.SerializeObject(sendResults));
                        this.databaseService.SendAlarmFailure(alarmDBObjs, sendResults.Item1.StatusCode, sendResults.Item2);
                        send_successfully = false;
                        break;
                }

            }
            catch (Exception ex)
            {
                log.Error(JsonConvert.SerializeObject(ex));
                this.databaseService.SendAlarmFailure(alarmDBObjs, HttpStatusCode.GatewayTimeout, JsonConvert.SerializeObject(ex));
                send_successfully = false;
            }
            return send_successfully;
        }

        /// <summary>
        /// Posts all unsent trips as one request under the first trip's vessel ID and reports the
        /// outcome for the whole batch. It catches every exception, as sendAlarmData does.
        /// </summary>
        private bool SendTrips()
        {
            var send_successfully = true;
            var tripDBObjs = this.databaseService.GetUnsendTrips();
            if (tripDBObjs.Count == 0)
            {
                return send_successfully;
            }
            var request = new AddOrUpdateTripRequest {
                VesselId = tripDBObjs.First().VesselId,
            };
            foreach (Trip tDBObj in tripDBObjs)
            {
                request.TripDetails.Add(new TripDetail
                {
                    Name = tDBObj.Name,
                    Detail = tDBObj.Detail,
                    StartTime = tDBObj.StartTime,
                    StopTime = tDBObj.StopTime
                });
            }

            try
            {
                log.Info("Prepare to send " + tripDBObjs.Count().ToString() + " trips.");
                var sendResults = this.apiClient.AddOrUpdateTrip(request, token);

                switch (sendResults.Item1.StatusCode)
                {
                    case HttpStatusCode.OK:
                        log.Info("Sent " + tripDBObjs.Count().ToString() + " trips.");
                        this.databaseService.SendTripsSuccessfully(tripDBObjs);
                        break;

                    default:
                        log.Error(JsonConvert.SerializeObject(sendResults));
                        this.databaseService.SendTripsFailure(tripDBObjs, sendResults.Item1.StatusCode, sendResults.Item2);
                        send_successfully = false;
                        break;
                }

            }
            catch (Exception ex)
            {
                log.Error(JsonConvert.SerializeObject(ex));
                this.databaseService.SendTripsFailure(tripDBObjs, HttpStatusCode.GatewayTimeout, JsonConvert.SerializeObject(ex));
                send_successfully = false;
            }
            return send_successfully;
        }
        public void Start()
        {
            // Arms the one-shot timer for a single run; OnTimerElapsed calls this again when the
            // run ends.
            timer.Start();
        }

        public void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            var send_successfully = true;
            try
            {
                // The non-short-circuit & calls all four methods even after one returns false; for
                // example, a failed geo batch still lets alarms and trips be sent. An exception
                // from sendGeoAndTagData skips the other three.
                send_successfully = sendGeoAndTagData() & sendAlarmData() & sendActiveAlarms() & SendTrips();
                if (!send_successfully)
                {
                    this.windowNotifyService.ChangeYellowIcon("Not all data was sent. Check log.");
                }
                // Green requires a full success and IsConnected. A full success while not
                // connected leaves the icon as it was.
                if (send_successfully && this.configService.IsConnected)
                {
                    this.windowNotifyService.ChangeGreenIcon("FMS service is healthy");
                }

            }
            catch (WebException _ex)
            {
                log.Error(_ex.Message);
                this.windowNotifyService.ChangeRedIcon("No internet connection.");
            }
            finally
            {
                var currentTime = DateTime.Now;
                // With an interval of 60, a tick 59 minutes after the last vacuum skips it, and a
                // tick at 60 minutes or later vacuums and resets the clock.
                if (lastVacuumTime.AddMinutes(DB_VACUUM_INTERVAL) <= currentTime)
                {
                    this.databaseService.VacuumDB();
                    lastVacuumTime = currentTime;
                }
                // Re-arming in finally keeps the upload loop going after failures. The next run
                // starts one full interval after this run ends.
                Start();
            }

        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}

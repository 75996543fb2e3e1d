/*
 * Reports the installed version details and the channel and alarm-group configuration to the cloud
 * API, and retries once a minute until both reports succeed. Start calls LogVersionInfo and
 * re-arms a one-shot timer whenever it returns false or throws; the timer's Elapsed handler calls
 * Start again. LogVersionInfo reads the first line of a local versions CSV and a local JSON file,
 * builds the two requests, and posts them only if the IO connection DLL's product name appears in
 * that line. After the posts it checks that five settings files parse as JSON. The channelConfig
 * source and the retry timer are static, so every instance shares them.
 */
using CloudApiClient;
using Newtonsoft.Json;
using System;
using Newtonsoft.Json.Linq;
using FMSLib.Request.Log;
using log4net;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Timers;
using System.Threading.Tasks;
using System.Diagnostics;

namespace FleetViewClient.Services
{
    public class SendInitDataService
    {
        readonly ConfigService configService;
        readonly WindowNotifyService windowNotifyService;
        readonly DatabaseService databaseService;
        public NotifyIcon trayIcon;
        /// <summary>
        /// Static and reassigned by each constructor call, so the most recently built instance's
        /// ConfigService feeds every instance.
        /// </summary>
        private static DBService channelConfig;
        private static System.Timers.Timer sendLogTimer;
        /// <summary>
        /// Retry delay in milliseconds, one minute.
        /// </summary>
        private const int RETRY_SEND_LOG_TIMEOUT = 60000;
        public SendInitDataService(DatabaseService databaseService, ConfigService configService, WindowNotifyService windowNotifyService)
        {
            channelConfig = new DBService(configService);
            this.configService = configService;
            this.databaseService = databaseService;
            this.windowNotifyService = windowNotifyService;
            sendLogTimer = new System.Timers.Timer(RETRY_SEND_LOG_TIMEOUT);
            // One-shot timer: it fires once per Start call, so retries continue only while Start
            // keeps re-arming it.
            sendLogTimer.AutoReset = false;
            // Elapsed runs on a thread-pool thread, so retries of Start run there and not on the
            // UI thread.
            sendLogTimer.Elapsed += (object sender, ElapsedEventArgs e) => Start();
        }

        public void Start()
        {
            bool sent = false;
            try
            {
                // An exception here, such as the rethrown file-read error, is logged and handled
                // like a false result, so it also schedules a retry.
                sent = LogVersionInfo(configService);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            if (sent)
            {
                log.Info("Send version and channel data successfully. ");
                // With AutoReset off, Stop only cancels a retry that is still pending; success
                // ends the retry loop.
                sendLogTimer.Stop();
            }
            else
            {
                log.Error("Cannot send Init log data to server. Retry in " + RETRY_SEND_LOG_TIMEOUT + "ms");
                sendLogTimer.Start();
            }
        }

        /// <summary>
        /// Returns true only when both posts answer OK and all five JSON files parse. It returns
        /// false on a configuration read failure, a failed post or a version mismatch, and throws
        /// when the versions file or fms.json cannot be read.
        /// </summary>
        private bool LogVersionInfo(ConfigService config)
        {

            var LOCAL_GENIE_VERSION_URL = "D:\\Software\\System\\BIN\\VERSIONS.CSV";
            string[] folderVersions;
            var fms_json = "";
            try
            {
                // Only the first line is used later. An empty file gives an empty array, so
                // folderVersions[0] throws IndexOutOfRangeException, which Start logs before
                // retrying.
                folderVersions = File.ReadAllLines(LOCAL_GENIE_VERSION_URL);
                fms_json = File.ReadAllText("json/fms.json");
            }
            catch (Exception)
            {
                // The message box runs on a worker task so this thread is not blocked; the rethrow
                // lets Start log the error and schedule a retry.
                Task.Run(() => MessageBox.Show("Cannot read " + LOCAL_GENIE_VERSION_URL));
                throw;
            }

            var versionRequest = new LogVersionRequest
            {
                VesselId = config.GetVesselId(),
                Timestamp = DateTimeOffset.Now,
                MegaGuardVersion = folderVersions[0],
                FleetViewClientVersion = FileVersionInfo.GetVersionInfo("FleetViewClient.exe").ProductVersion,
                IOServerConnectionVersion = FileVersionInfo.GetVersionInfo("IOServerConnection.dll").ProductVersion,
                JsonData = JsonConvert.DeserializeObject<JObject>(fms_json)
            };

            LogChannelGroupRequest channelInfoMessage;
            try
            {
                channelInfoMessage = new LogChannelGroupRequest
                {
                    VesselId = config.GetVesselId(),
                    ChannelList = channelConfig.GetAllChannel(),
                    GroupList = channelConfig.GetAlarmGroups()
                };
            }
            catch (Exception ex)
            {
                // This failure is logged and returns false, so Start retries in a minute.
                var error = "Cannot get SYSTEM configuration data: " + ex.Message;
                log.Error(error);
                return false;
            }


            var IOInterfaceAPIName = FileVersionInfo.GetVersionInfo("IOServerConnection.dll").ProductName;
            // The match is case-insensitive and by substring: a first line "Abc-Connection v3"
            // matches the product name "abc-connection".
            if (folderVersions[0].ToLower().Contains(IOInterfaceAPIName.ToLower())) // Match IOServerConnection.dll version
            {
                ApiClient apiClient = new ApiClient();
                try
                {
                    // Both posts are made before either status is checked. Any non-OK status
                    // returns false without changing the tray icon.
                    var versionResult = apiClient.LogVersionInfo(versionRequest, config.GetToken());
                    var channelResult = apiClient.LogChannelGroup(channelInfoMessage, config.GetToken());
                    if (versionResult.Item1.StatusCode != System.Net.HttpStatusCode.OK || channelResult.Item1.StatusCode != System.Net.HttpStatusCode.OK)
                        return false;
                }
                catch (Exception ex)
                {
                    // Only a thrown exception turns the tray icon red; a non-OK status does not.
                    var error = "No internet connection" + ex.Message;
                    log.Error(error);
                    windowNotifyService.ChangeRedIcon("No internet connection");
                    return false;
                }

                // fileName is updated before each read so the catch block can name the file that
                // failed.
                string fileName = "";
                try
                {
                    var currentDirectory = Directory.GetCurrentDirectory();
                    fileName = "/FMSLibSetting.json";

                    var json = File.ReadAllText(currentDirectory + fileName);
                    // The parse result is discarded; the call only proves the text is valid JSON
                    // and throws if it is not.
                    JToken.Parse(json);

                    fileName = "/json/data.json";
                    json = File.ReadAllText(currentDirectory + fileName);
                    JToken.Parse(json);

                    fileName = "/json/fms.json";
                    json = File.ReadAllText(currentDirectory + fileName);
                    JToken.Parse(json);

                    fileName = "/json/platforms.json";
                    json = File.ReadAllText(currentDirectory + fileName);
                    JToken.Parse(json);

                    fileName = "/json/prefix.json";
                    json = File.ReadAllText(currentDirectory + fileName);
                    JToken.Parse(json);
                }
                catch (Exception ex)
                {
                    var ErrorString = "File " + fileName + " not exist or wrong JSON format" + ex.Message;
                    Task.Run(() => MessageBox.Show(ErrorString, fileName));
                    log.Error(ErrorString);
                    return false;
                }
                // Both posts already happened, so when the file check fails, Start retries and
                // posts both requests again a minute later.
                return true;
            }
            else // server version not match client version
            {
                // A mismatch returns false, so Start retries every minute and shows this message
                // box each time.
                var ErrorString = "Version not compatible, program will stop. \nFMS/IOServerconnection.dll is " + IOInterfaceAPIName + "\nPlease change to " + folderVersions[0];
                Task.Run(() => MessageBox.Show(ErrorString, "Change IOServerConnection.dll version"));
                log.Error(ErrorString);
                return false;
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}

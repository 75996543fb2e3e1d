/*
 * Posts the client's data to the FMS server as JSON and answers each call with the status code and
 * the raw response body. The constructor reads the server's base address once from
 * FMSLibSetting.json. Each public method pairs one request type with a fixed path under api/v1.3
 * and hands it to Post. Callers decide from the returned status whether the server accepted the
 * data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using CloudApiClient.Http;
using FMSLib.Entities;
using FMSLib.Models;
using FMSLib.Request.Alarm;
using FMSLib.Request.Log;
using FMSLib.Request.Tag;
using FMSLib.Request.Trip;
using Newtonsoft.Json;

namespace CloudApiClient
{
    /// <summary>Client of the FMS server API, whose address stands in FMSLibSetting.json.</summary>
    public class ApiClient
    {
        private readonly string serverAddress;

        public ApiClient()
        {
            // The path comes from the process's current directory, not the executable's folder; a
            // missing file throws FileNotFoundException, and nothing here catches it.
            var json = File.ReadAllText(Directory.GetCurrentDirectory() + "/FMSLibSetting.json");
            serverAddress = JsonConvert.DeserializeObject<Setting>(json).ServerAddress;
        }

        public Tuple<HttpResponse, string> InsertGeoData(List<GeoData> request, string token) => Post("api/v1.3/geo", request, token);

        public Tuple<HttpResponse, string> InsertTagData(EditTagRequestv1_2 request, string token) => Post("api/v1.3/tag", request, token);

        public Tuple<HttpResponse, string> InsertFullTagData(List<EditFullTagRequest> request, string token) => Post("api/v1.3/fulltag", request, token);

        public Tuple<HttpResponse, string> InsertAlarmData(List<AddAlarmRequest> request, string token) => Post("api/v1.3/alarm", request, token);

        public Tuple<HttpResponse, string> SendActiveAlarmData(SendActiveAlarmRequest request, string token) => Post("api/v1.3/activeAlarm", request, token);

        public Tuple<HttpResponse, string> AddOrUpdateTrip(AddOrUpdateTripRequest request, string token) => Post("api/v1.3/trip", request, token);

        public Tuple<HttpResponse, string> LogVersionInfo(LogVersionRequest request, string token) => Post("api/v1.3/log/version", request, token);

        public Tuple<HttpResponse, string> LogChannelGroup(LogChannelGroupRequest request, string token) => Post("api/v1.3/log/channelGroup", request, token);

        /// <summary>Posts the request as JSON; an error status is answered like a success, a failed connection throws WebException.</summary>
        private Tuple<HttpResponse, string> Post(string path, object request, string token)
        {
            // Resolving a relative path keeps the base address's path only up to its last slash: a
            // base ending in ".../fms/" gives ".../fms/api/v1.3/geo", while ".../fms" without the
            // trailing slash loses "fms".
            var webRequest = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(serverAddress), path));
            webRequest.Method = "POST";
            webRequest.ContentType = "application/json";
            // The token is appended to "Bearer " unchanged; a null token leaves only the prefix.
            webRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            // Json.NET's default settings keep the C# property spelling, so mixed names such as
            // vesselId and VesselId reach the server exactly as declared.
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
            HttpWebResponse response;
            try
            {
                using (var stream = webRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // GetResponse throws WebException for a non-success status. The filter below
                // catches only exceptions that carry a response, so timeouts and connection or
                // name failures still propagate to the caller.
                response = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse errorResponse)
            {
                // The server's error body is kept and becomes Item2 for the caller.
                response = errorResponse;
            }
            // The body is read to its end as text before the response is disposed; StreamReader
            // falls back to UTF-8 when it finds no byte order mark.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return Tuple.Create(new HttpResponse { StatusCode = response.StatusCode }, reader.ReadToEnd());
            }
        }
    }
}

// Stand-in for Autoupdater.NET (not served here), with only the members FleetViewClient calls:
// Start(url) reads the XML update description (<item><version/><url/><mandatory/></item>) at url,
// compares its version with the running program's and raises CheckForUpdateEvent;
// DownloadUpdate(args) downloads the package into the temporary folder.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public enum Mode
    {
        Normal,
        Forced,
        ForcedDownload
    }

    public class Mandatory
    {
        public bool Value { get; set; }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public Mandatory Mandatory { get; set; } = new Mandatory();
        public string DownloadURL { get; set; }
    }

    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);
        public delegate void ApplicationExitEventHandler();

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;
        public static event ApplicationExitEventHandler ApplicationExitEvent;

        public static bool Mandatory;
        public static Mode UpdateMode;
        public static bool ShowRemindLaterButton;

        /// <summary>
        /// This stub checks synchronously on the caller's thread and raises the event there, unlike
        /// Autoupdater.NET, which checks in the background.
        /// </summary>
        public static void Start(string appCast)
        {
            var args = new UpdateInfoEventArgs { InstalledVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version };
            try
            {
                using (var client = new WebClient())
                {
                    var item = XDocument.Parse(client.DownloadString(appCast)).Root;
                    args.CurrentVersion = (string)item.Element("version");
                    args.DownloadURL = new Uri(new Uri(appCast), (string)item.Element("url")).ToString();
                    args.Mandatory.Value = Mandatory || (bool?)item.Element("mandatory") == true;
                    args.IsUpdateAvailable = new Version(args.CurrentVersion) > args.InstalledVersion;
                }
            }
            catch (Exception e)
            {
                args.Error = e;
            }
            CheckForUpdateEvent?.Invoke(args);
        }

        /// <summary>
        /// This stub only downloads the file; Autoupdater.NET also shows a download dialog and
        /// starts the downloaded installer.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
            using (var client = new WebClient())
            {
                client.DownloadFile(args.DownloadURL, file);
            }
            return File.Exists(file);
        }
    }
}

/*
 * Gives each test its own temporary folder, laid out like the program's run folder, and makes it
 * the current directory so relative paths resolve inside it. The constructor copies JSON settings,
 * icons, binaries, the IOServer state file and the versions file, builds the config database with
 * a python3 script, and edits the settings. StartServer launches the server script and points the
 * settings at it. Helpers read the server's request log and the fms.db tables, poll conditions,
 * stop timers and call private methods. Test parallelization is off because tests share the
 * process's current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FleetViewClient.Tests
{
    /// <summary>A working folder laid out as the start command lays out run/, made the current directory.</summary>
    public sealed class Workspace : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test output folder to the first folder that contains
        /// stubs.
        /// </summary>
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// A new GUID per instance, so no two workspaces share a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "fvc-" + Guid.NewGuid().ToString("N"));
        public string StateFile => Path.Combine(Folder, "MGPC01.ioserver.json");
        private Process server;

        public Workspace(Action<JObject> editConfig = null)
        {
            var output = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Folder, "json"));
            foreach (var file in Directory.GetFiles(Path.Combine(output, "json")))
                File.Copy(file, Path.Combine(Folder, "json", Path.GetFileName(file)));
            foreach (var file in new[] { "FMSLibSetting.json", "fms-green.ico", "fms-yellow.ico", "fms-red.ico", "FleetViewClient.exe", "IOServerConnection.dll" })
                File.Copy(Path.Combine(output, file), Path.Combine(Folder, file));
            File.Copy(Path.Combine(Repo, "stubs/IOServer/ioserver.json"), StateFile);
            File.Copy(Path.Combine(Repo, "stubs/MegaGuardPC/VERSIONS.CSV"), Path.Combine(Folder, @"D:\Software\System\BIN\VERSIONS.CSV"));
            // Run waits for the script and asserts exit code 0, so a failing database build fails
            // the test here.
            Run("python3", $"stubs/MegaGuardPC/make_config_mdb.py stubs/MegaGuardPC/config_rows.json \"{Path.Combine(Folder, @"D:\Software\System\Setup\Config.mdb")}\"");
            EditJson("json/fms.json", config =>
            {
                // Each workspace gets its own trip port, taken from FreePort.
                config["TripPort"] = FreePort();
                editConfig?.Invoke(config);
            });
            // 3600000 ms is one hour.
            EditJson("FMSLibSetting.json", setting => setting["SendDataInterval"] = 3600000);
            // This runs last, after every file is in place, because the program and the tests
            // resolve relative paths against it.
            Directory.SetCurrentDirectory(Folder);
        }

        /// <summary>
        /// Parses the file into a JObject, lets the caller change it, then writes the whole object
        /// back.
        /// </summary>
        public void EditJson(string file, Action<JObject> edit)
        {
            var path = Path.Combine(Folder, file);
            var json = JObject.Parse(File.ReadAllText(path));
            edit(json);
            File.WriteAllText(path, json.ToString());
        }

        /// <summary>Edits a channel of the IOServer stand-in.</summary>
        public void SetChannel(int number, string property, JToken value)
        {
            // Finds the channel by number; First throws if no channel has that number.
            EditJson(Path.GetFileName(StateFile), state => state["Channels"].First(c => (int)c["Number"] == number)[property] = value);
        }

        /// <summary>Starts the FMS server stand-in and points FMSLibSetting.json at it.</summary>
        public void StartServer(string token = "vessel-token", string updateVersion = "0.0.0.0", string refuse = null)
        {
            var port = FreePort();
            // Passing wait as false leaves the process running until StopServer kills it. Each
            // request it takes is appended as one line to requests.jsonl.
            server = Run("python3", $"stubs/FMSServer/fms_server.py --port {port} --token {token} --update-version {updateVersion} --requests \"{Path.Combine(Folder, "requests.jsonl")}\"{(refuse == null ? "" : " --refuse " + refuse)}", false);
            EditJson("FMSLibSetting.json", setting => setting["ServerAddress"] = $"http://127.0.0.1:{port}/");
            EditJson("json/fms.json", config => config["UpdateUrl"] = $"http://127.0.0.1:{port}/api/v1.3/log/checkClientUpdate");
            // Tries to connect every 100 ms, up to 100 times (about ten seconds). It returns on
            // the first successful connection and otherwise falls through without failing.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void StopServer()
        {
            // Does nothing if no server was started or it has already exited, so Dispose can run
            // after StopServer.
            if (server == null || server.HasExited) return;
            server.Kill();
            server.WaitForExit();
        }

        /// <summary>The requests the FMS server stand-in took, each with path, status and body.</summary>
        public List<JObject> Requests(string path = null)
        {
            var file = Path.Combine(Folder, "requests.jsonl");
            if (!File.Exists(file)) return new List<JObject>();
            // Reads one JSON object per line; a null path returns every request.
            return File.ReadAllLines(file).Select(JObject.Parse).Where(r => path == null || (string)r["path"] == path).ToList();
        }

        public List<T> Rows<T>() where T : new()
        {
            // Opens a new connection to fms.db on each call, so each read sees what the program
            // has written so far.
            using (var db = new SQLiteConnection(Path.Combine(Folder, "fms.db")))
                return db.Table<T>().ToList();
        }

        /// <summary>
        /// Returns on success or after the timeout without failing; the caller's assertions report
        /// the failure.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(100);
        }

        /// <summary>Keeps a service's timers from firing into later tests.</summary>
        public static void StopTimers(object service)
        {
            // Covers both instance and static private Timer fields; GetValue ignores the target
            // for static fields.
            foreach (var field in service.GetType().GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(System.Timers.Timer)))
            {
                var timer = (System.Timers.Timer)field.GetValue(service);
                // Raising Interval to int.MaxValue (2147483647 ms, about 24.8 days) means a timer
                // the service restarts will not fire during the run.
                timer.Interval = int.MaxValue;
                timer.Stop();
            }
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Finds a public or non-public instance method by name, invokes it and returns its
            // result.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped again so the caller
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Run(string file, string arguments, bool wait = true)
        {
            // Runs from the repository root, so the script paths given in the arguments resolve
            // against it.
            var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = Repo, UseShellExecute = false });
            if (wait)
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return process;
        }

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // Only the server process is stopped; the folder and the current directory are left as
            // they are.
            StopServer();
        }
    }
}

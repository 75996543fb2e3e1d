/*
 * Checks the tray and the log window. The program's static wrapper, config and notify service are
 * read by reflection and joined with its private connection handler. Moving the IOServer state
 * file away and back then turns the connection off and on. Icon colour is checked by reading one
 * pixel of the tray icon bitmap. The other tests check that long tray text is cut to fit and that
 * the log form shows lines appended to the log file while it is open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FleetViewClient.Forms;
using FleetViewClient.Services;
using IOServerConnection;
using Xunit;

namespace FleetViewClient.Tests
{
    public class TrayTests
    {
        [Fact]
        public void ConnectionStatusReachesConfigAndIcon()
        {
            using (var workspace = new Workspace())
            {
                var program = typeof(FMSCLient.FleetViewClient);
                // Local helper that reads a private static field of the program class by name.
                T Field<T>(string name) => (T)program.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var wrapper = Field<IIOServerDcomWrapper>("wrapper");
                var config = Field<ConfigService>("config");
                var tray = Field<WindowNotifyService>("windowNotifyService").trayIcon;
                // Binds the program's private static handler to the wrapper's event, so connection
                // changes reach config and the tray icon.
                wrapper.ServerConnectionChanged += (EventHandler<ServerConnectionChangedEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<ServerConnectionChangedEventArgs>), program.GetMethod("Wrapper_ServerConnectionChanged", BindingFlags.Static | BindingFlags.NonPublic));

                wrapper.Initialize();
                Assert.True(config.IsConnected);
                // After Initialize, the test expects the connection on and the pixel at (8, 8) of
                // the icon to be yellow.
                Assert.Equal(Color.Yellow.ToArgb(), tray.Icon.ToBitmap().GetPixel(8, 8).ToArgb());

                // Moving the state file away is expected to read as a lost connection. WaitFor
                // polls until the tray text reports it.
                File.Move(workspace.StateFile, workspace.StateFile + ".away");
                Workspace.WaitFor(() => tray.Text.Contains("No connection"));
                Assert.False(config.IsConnected);
                Assert.Equal("MV Example - No connection to IOserver at MGPC01", tray.Text);
                Assert.Equal(Color.Red.ToArgb(), tray.Icon.ToBitmap().GetPixel(8, 8).ToArgb());

                // Moving the file back is expected to restore the connection, which WaitFor
                // detects through config.IsConnected.
                File.Move(workspace.StateFile + ".away", workspace.StateFile);
                Workspace.WaitFor(() => config.IsConnected);
                Assert.True(config.IsConnected);
            }
        }

        [Fact]
        public void LongErrorFitsTheTrayText()
        {
            using (new Workspace())
            {
                var windowNotifyService = new WindowNotifyService();

                windowNotifyService.ChangeRedIcon("No connection to IOserver at MEGAGUARD-ENGINE-CONTROL-ROOM-PC01", true);

                // The expected text is the vessel prefix plus the error, cut to 63 characters in
                // total.
                Assert.Equal("MV Example - No connection to IOserver at MEGAGUARD-ENGINE-CONT", windowNotifyService.trayIcon.Text);
            }
        }

        [Fact]
        public void LogFormFollowsNewLogLines()
        {
            using (new Workspace())
            {
                Directory.CreateDirectory("Log");
                File.WriteAllText(LogForm.LOG_FILE, "first line\n");
                var form = new LogForm();
                form.Show();
                var text = form.Controls.OfType<TextBox>().Single();
                Assert.Contains("first line", text.Text);

                File.AppendAllText(LogForm.LOG_FILE, "a new line\n");
                // DoEvents lets the form process pending updates while the loop waits up to five
                // seconds for the new line.
                var end = DateTime.Now.AddSeconds(5);
                while (!text.Text.Contains("a new line") && DateTime.Now < end) Application.DoEvents();
                Assert.Contains("a new line", text.Text);

                form.Close();
                // Closing the form is expected to end its listener thread within two seconds.
                Assert.True(form.listenerThread.Join(2000));
            }
        }
    }
}

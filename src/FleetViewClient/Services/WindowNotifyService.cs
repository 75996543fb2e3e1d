/*
 * Owns the system tray icon and its menu; other services call the colour methods to show status as
 * a red, yellow or green icon with the vessel name in the tooltip. The constructor builds a menu
 * with a disabled vessel-name title, a Show log item and an Exit item, and starts the icon yellow.
 * Double-clicking the icon or choosing Show log toggles a single LogForm instance. The vessel name
 * comes from a static ConfigService shared by every instance.
 */
using FleetViewClient.Forms;
using log4net;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace FleetViewClient.Services
{
    public class WindowNotifyService
    {
        /// <summary>
        /// One form instance is reused, so showing the log again reopens the same form.
        /// </summary>
        readonly LogForm logForm = new LogForm();

        public NotifyIcon trayIcon;
        public ContextMenu trayMenu = new ContextMenu();

        public WindowNotifyService()
        {
            // Disabled, so the vessel name only serves as a bold heading and cannot be clicked.
            MenuItem titleMenu = new MenuItem(config.GetVesselName(), new EventHandler(OnShowLogButton)) { DefaultItem = true, Enabled = false };
            MenuItem showLogButton = new MenuItem("Show log", new EventHandler(OnShowLogButton)) { DefaultItem = false };
            MenuItem exitButton = new MenuItem("Exit", new EventHandler(OnExitButton));

            trayMenu.MenuItems.Add(titleMenu);
            trayMenu.MenuItems.Add(showLogButton);
            trayMenu.MenuItems.Add(exitButton);

            // The icon starts yellow and stays that way until another service reports a status.
            var trayMenuIcon = new Icon("fms-yellow.ico");

            trayIcon = new NotifyIcon()
            {
                Text = config.GetVesselName() + " - init data",
                ContextMenu = trayMenu,
                Visible = true,
                Icon = trayMenuIcon
            };

            trayIcon.DoubleClick += new EventHandler(OnShowLogButton);
        }

        public void ChangeRedIcon(string message, bool showNotice = false)
        {
            trayIcon.Icon = new Icon("fms-red.ico");
            // A message that already ends with the vessel name has it removed to avoid showing it
            // twice: for vessel "Alpha", "Lost Alpha" becomes "Alpha - Lost ".
            var exceptVesselName = message.EndsWith(config.GetVesselName()) ? message.Substring(0, message.Length - config.GetVesselName().Length) : message;
            var text = config.GetVesselName() + " - " + exceptVesselName;
            // Cut to 63 characters to stay within the tooltip length NotifyIcon accepts.
            trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            // The balloon is requested with a 10000 ms timeout and shows the untrimmed message.
            if (showNotice) trayIcon.ShowBalloonTip(10000, "FMS Client Error", message, ToolTipIcon.Error);
        }

        public void ShowMessage(string message)
        {
            trayIcon.ShowBalloonTip(10000, "FMS Client Error", message, ToolTipIcon.Warning);
        }

        public void ChangeGreenIcon(string message)
        {
            trayIcon.Icon = new Icon("fms-green.ico");
            trayIcon.Text = config.GetVesselName() + " - " + message;
        }

        public void ChangeYellowIcon(string message)
        {
            trayIcon.Icon = new Icon("fms-yellow.ico");
            trayIcon.Text = config.GetVesselName() + " - " + message;
        }

        private void OnCheckUpdateButton(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closes the form if it is visible; otherwise it opens the form modally, which blocks the
        /// caller until the form closes. The form opens only when its listener thread is absent or
        /// finished, and any error while showing it is swallowed.
        /// </summary>
        private void OnShowLogButton(object sender, EventArgs e)
        {
            if (logForm.Visible)
            {
                logForm.Close();
            }
            else
            {
                try
                {
                    if (logForm.listenerThread is null || !logForm.listenerThread.IsAlive)
                        logForm.ShowDialog();
                }
                catch (Exception)
                {
                }
            }
        }

        private static void OnExitButton(object sender, EventArgs e)
        {
            // Inside a running message loop, the loop is asked to exit and the process is then
            // killed outright; without a loop, the process exits with code 1.
            if (Application.MessageLoop)
            {
                Application.Exit();
                Process.GetCurrentProcess().Kill();
            }
            else
            {
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// Static fields are initialized before the constructor first runs, so config is ready when
        /// the menu is built.
        /// </summary>
        static ConfigService config = new ConfigService();
    }
}

using System;
using System.Windows.Forms;
using FleetViewClient.Services;

namespace FleetViewClient.Forms
{
    /// <summary>The program's main window: it stays hidden while the tray icon is the program's face, and takes the icon with it when it closes.</summary>
    public class MainForm : Form
    {
        private readonly WindowNotifyService windowNotifyService;

        public MainForm(WindowNotifyService windowNotifyService)
        {
            this.windowNotifyService = windowNotifyService;
            ShowInTaskbar = false;
            Text = "FleetViewClient";
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            windowNotifyService.trayIcon.Visible = false;
            windowNotifyService.trayIcon.Dispose();
            base.OnFormClosed(e);
        }
    }
}

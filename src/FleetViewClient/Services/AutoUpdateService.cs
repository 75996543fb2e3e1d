/*
 * Runs AutoUpdater.NET update checks, either every day from a repeating timer or on demand from a
 * tray menu item. When an update downloads, it copies the working directory to a timestamped
 * backup folder and ends the process. Both triggers go through checkUpdate, which sets
 * IsSilentUpdate before starting the check. The result arrives in
 * AutoUpdaterOnCheckForUpdateEvent, which reads that flag and then resets it from configuration.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Timers;
using AutoUpdaterDotNET;

namespace FleetViewClient.Services
{
    public class AutoUpdateService
    {
        readonly WindowNotifyService windowNotifyService;

        static System.Timers.Timer checkUpdateTimer;
        private const int RETRY_CHECK_UPDATE_TIMEOUT = 86400000; // 1 day = 1000 * 60 * 60 * 24
        /// <summary>
        /// Controls whether the next update result is handled without dialogs; true means a found
        /// update is downloaded at once.
        /// </summary>
        private bool IsSilentUpdate = true;
        private readonly ConfigService configService = new ConfigService();

        public AutoUpdateService(WindowNotifyService windowNotifyService)
        {
            this.windowNotifyService = windowNotifyService;
            IsSilentUpdate = configService.GetAutoUpdate();

            // With this handler attached, the library passes the check result here, so all
            // prompting and downloading happen in AutoUpdaterOnCheckForUpdateEvent.
            AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdater.Mandatory = true;
            AutoUpdater.UpdateMode = Mode.Normal;
            AutoUpdater.ShowRemindLaterButton = true;
            AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;
            // AutoReset makes the one-day interval repeat; Start does not fire immediately, so the
            // first timed check comes a day after construction.
            checkUpdateTimer = new System.Timers.Timer(RETRY_CHECK_UPDATE_TIMEOUT) { AutoReset = true };
            // The lambda reads IsSilentUpdate when the timer fires, on a thread-pool thread, so
            // timed checks follow the configured setting that the handler restores after each
            // check.
            checkUpdateTimer.Elapsed += (sender, e) => checkUpdate(sender, e, IsSilentUpdate);
            checkUpdateTimer.Start();

            // Manual checks pass false, so an update found this way is offered in a message box
            // instead of being installed silently.
            System.Windows.Forms.MenuItem checkUpdateMenuItem = new System.Windows.Forms.MenuItem("Check Update", (sender, e) => checkUpdate(sender, e, false)) { DefaultItem = false };
            windowNotifyService.trayMenu.MenuItems.Add(1, checkUpdateMenuItem);
        }

        private void checkUpdate(object sender, EventArgs e, bool silentUpdate)
        {
            IsSilentUpdate = silentUpdate;
            // The vessel id is sent as a query parameter; for example, vessel 7 appends
            // ?vesselId=7 to the configured URL.
            AutoUpdater.Start($"{configService.GetUpdateUrl()}?vesselId={configService.GetVesselId()}");
        }

        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args.Error == null)
            {
                if (args.IsUpdateAvailable)
                {
                    System.Windows.Forms.DialogResult dialogResult;
                    // Silent mode counts as consent; otherwise a mandatory update shows an OK-only
                    // box and a normal one asks Yes/No, and only Yes or OK go on to the download.
                    if (IsSilentUpdate)
                    {
                        dialogResult = System.Windows.Forms.DialogResult.OK;
                    }
                    else if (args.Mandatory.Value)
                    {
                        dialogResult = System.Windows.Forms.MessageBox.Show($@"OMG, There is new version {args.CurrentVersion} available. You are using version {args.InstalledVersion}. This is required update. Press Ok to begin updating the application.", "Update Available",
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    }
                    else
                    {
                        dialogResult = System.Windows.Forms.MessageBox.Show($@"There is new version {args.CurrentVersion} available. You are using version {args.InstalledVersion}. Do you want to update the application now?", "FMS Update Available",
                            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
                    }

                    if (dialogResult.Equals(System.Windows.Forms.DialogResult.Yes) || dialogResult.Equals(System.Windows.Forms.DialogResult.OK))
                    {
                        try
                        {
                            // A true result means the update was downloaded; the folder name
                            // appends yyyyMMddHHmm, twelve digits, to the fixed path. Exceptions
                            // from the download or the backup are passed to ShowMessage, and the
                            // process keeps running.
                            if (AutoUpdater.DownloadUpdate(args))
                            {
                                var current = Directory.GetCurrentDirectory();
                                string destBackup = @"D:\Software\System\FMS" + $"{DateTime.Now:yyyyMMddHHmm}";

                                // CopyTo does not overwrite, so a second backup in the same minute
                                // meets existing files and throws; the catch reports it, and the
                                // exit below is skipped.
                                CreateBackUp(current, destBackup, true);
                                System.Environment.Exit(1);
                            }
                        }
                        catch (Exception exception)
                        {
                            this.windowNotifyService.ShowMessage(exception.Message);
                        }
                    }
                }
                else
                {
                    this.windowNotifyService.ShowMessage("There is no update available.");
                }
            }
            else
            {
                if (args.Error is System.Net.WebException)
                {
                    this.windowNotifyService.ShowMessage("No update is available at the moment.");
                }
                else
                {
                    this.windowNotifyService.ShowMessage(args.Error.Message);
                }
            }

            // Restores the configured mode so that a manual, non-silent check does not leave later
            // timed checks showing dialogs.
            IsSilentUpdate = configService.GetAutoUpdate();
        }

        // Only created zip file (Need extract files)
        private void CreateZipBackup(string sourceDirName, string destDirName)
        {
            // destDirName is the path of the zip file to create, not a folder.
            ZipFile.CreateFromDirectory(sourceDirName, destDirName);
        }

        private void CreateBackUp(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Subdirectories are listed before the destination is created, so a destination inside
            // the source is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    // This case-sensitive name check applies at every depth, so any folder named
                    // exactly Log is left out with its contents.
                    if (subdir.Name.Equals("Log"))
                    {
                        continue;
                    }

                    string temppath = Path.Combine(destDirName, subdir.Name);
                    CreateBackUp(subdir.FullName, temppath, copySubDirs);

                }
            }
        }

        private void AutoUpdater_ApplicationExitEvent()
        {
            // Blocks the calling thread for five seconds before Application.Exit closes the
            // application's windows.
            Thread.Sleep(5000);
            System.Windows.Forms.Application.Exit();
        }
    }
}

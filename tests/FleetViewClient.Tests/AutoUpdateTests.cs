/*
 * Tests AutoUpdateService. The tray menu's "Check Update" item must ask the update server the
 * workspace starts, and report success or failure through AutoUpdater.CheckForUpdateEvent.
 * CreateBackUp must copy the program folder without its Log folder.
 */
using System.IO;
using System.Net;
using AutoUpdaterDotNET;
using FleetViewClient.Services;
using Xunit;

namespace FleetViewClient.Tests
{
    public class AutoUpdateTests
    {
        [Fact]
        public void CheckUpdateAsksTheConfiguredServer()
        {
            using (var workspace = new Workspace())
            {
                workspace.StartServer(updateVersion: "0.0.0.1");
                var windowNotifyService = new WindowNotifyService();
                new AutoUpdateService(windowNotifyService);
                UpdateInfoEventArgs checkedUpdate = null;
                AutoUpdater.CheckForUpdateEvent += args => checkedUpdate = args;
                var checkUpdate = windowNotifyService.trayMenu.MenuItems[1];
                Assert.Equal("Check Update", checkUpdate.Text);

                // The assertions that follow rely on the check having finished and raised the
                // event within the click.
                checkUpdate.PerformClick();
                Assert.Null(checkedUpdate.Error);
                Assert.False(checkedUpdate.IsUpdateAvailable);
                Assert.Equal("0.0.0.1", checkedUpdate.CurrentVersion);

                // With the server stopped, the same click must report a WebException as the error.
                workspace.StopServer();
                checkUpdate.PerformClick();
                Assert.IsType<WebException>(checkedUpdate.Error);
            }
        }

        [Fact]
        public void BackupLeavesTheLogOut()
        {
            using (var workspace = new Workspace())
            {
                Directory.CreateDirectory("Log");
                File.WriteAllText("Log/FleetViewClient.log", "log");
                var service = new AutoUpdateService(new WindowNotifyService());

                // CreateBackUp is private, so it is called by name; renaming it breaks this test.
                Workspace.Call(service, "CreateBackUp", workspace.Folder, workspace.Folder + "-backup", true);

                Assert.True(File.Exists(workspace.Folder + "-backup/FleetViewClient.exe"));
                Assert.True(File.Exists(workspace.Folder + "-backup/json/fms.json"));
                Assert.False(Directory.Exists(workspace.Folder + "-backup/Log"));
            }
        }
    }
}

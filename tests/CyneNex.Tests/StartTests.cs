/*
 * Checks the LauncherCore and Config.APIHandler startup calls, first without the test server and
 * then with it, while files under Data change what the server answers.
 */
using CyneNex.Sources;
using System.IO;
using Xunit;

namespace CyneNex.Tests
{
    public class StartTests : Fixture
    {
        [Fact]
        public void GetAPIStatusAnswersMaintenanceWhenUnreachableOrSwitchedOn()
        {
            // An unreachable API is reported as MAINTENANCE, not as an error, and IsAPIAvialable
            // follows the status.
            Assert.Equal(LauncherStatus.MAINTENANCE, Config.APIHandler.GetAPIStatus().Status);
            Assert.False(Config.APIHandler.IsAPIAvialable);

            StartServer();
            Assert.Equal(LauncherStatus.NORMAL, Config.APIHandler.GetAPIStatus().Status);
            Assert.True(Config.APIHandler.IsAPIAvialable);

            // A maintenance.txt under Data switches the status to MAINTENANCE, and its text
            // becomes Reason.
            File.WriteAllText(Data + "maintenance.txt", "Технические работы до 18:00");
            APIStatusResponse status = Config.APIHandler.GetAPIStatus();
            Assert.Equal(LauncherStatus.MAINTENANCE, status.Status);
            Assert.Equal("Технические работы до 18:00", status.Reason);
            Assert.False(Config.APIHandler.IsAPIAvialable);
        }

        [Fact]
        public void UpdateComparesTheLauncherVersionWithTheServers()
        {
            Assert.Equal(AppUpdateResult.ConnectionError, LauncherCore.Update());
            StartServer();
            Assert.Equal(AppUpdateResult.Actual, LauncherCore.Update());
            // A served version of 3.9 counts as Available, and with no file for the launcher's id
            // the answer is WrongUUID.
            File.WriteAllText(Data + "apps/YOUR_LAUNCHER_UUID.json", "{ \"Version\": \"3.9\", \"Changelog\": [] }");
            Assert.Equal(AppUpdateResult.Available, LauncherCore.Update());
            File.Delete(Data + "apps/YOUR_LAUNCHER_UUID.json");
            Assert.Equal(AppUpdateResult.WrongUUID, LauncherCore.Update());
        }

        [Fact]
        public void PrepareUpdaterReplacesAnOutdatedUpdater()
        {
            StartServer();
            Write(Config.UpdaterDirectoty + "L4PUpdater.exe", "old updater");

            // The old updater file is overwritten with the served copy under apps.
            Assert.True(LauncherCore.PrepareUpdater());

            Assert.Equal(File.ReadAllText(Data + "apps/L4PUpdater.exe"), File.ReadAllText(Config.UpdaterDirectoty + "L4PUpdater.exe"));
        }
    }
}

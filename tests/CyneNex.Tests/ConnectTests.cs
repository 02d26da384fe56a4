using CyneNex.Sources;
using CyneNex.Sources.Minecraft;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CyneNex.Tests
{
    public class ConnectTests : Fixture
    {
        CompleteUpdateArgs UpdateClient(string name)
        {
            CompleteUpdateArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            MinecraftClientExplorer explorer = new MinecraftClientExplorer();
            explorer.OnClientUpdated += arg => { result = arg; done.Set(); };
            explorer.UpdateClientAsync(name);
            Assert.True(done.WaitOne(20000));
            return result;
        }

        [Fact]
        public void ConnectUpdatesTheClientAndBuildsItsCommandLine()
        {
            StartServer();
            LogIn();
            Write(Root + "assets/indexes/1.12.json", "{\"objects\":{}}");
            Write(Root + "versions/vanilla/vanilla.jar", "jar");
            Write(Root + "versions/vanilla/vanilla.json", "{\"Title\":\"old\"}");

            CompleteUpdateArgs update = UpdateClient("vanilla");

            Assert.Equal(ClientUpdateResult.Completed, update.Result);
            Assert.Equal("Vanilla 1.12", update.Client.Title);
            Assert.Equal(File.ReadAllText(Data + "clients/vanilla.json"), File.ReadAllText(Root + "versions/vanilla/vanilla.json"));

            string token = Config.APIHandler.GetLauchToken(Config.CurrentUser.Session, update.Client.Legacy).Token;
            Config.DebugMode = true;
            Config.Manager.SetAllocatedMemory(2048);
            Config.Manager.SetCustomResolution(isCustomResolution: true);
            Config.Manager.SetWindowWidth(1280);
            Config.Manager.SetWindowHeight(720);

            Assert.False(update.Client.Launch(token, "mc.game-portal.example", "25565"), "the game's Windows paths can't start here");
            update.Client.Launch(token, "mc.game-portal.example", "25566");

            string[] launches = File.ReadAllLines(Config.LauncherDirectory + "launch4play.log").Where(line => line.Contains("Start minecraft with arguments:")).ToArray();
            Assert.Equal(2, launches.Length);
            Assert.Contains("-Xmx2048M", launches[0]);
            Assert.Contains("net.minecraft.client.main.Main", launches[0]);
            Assert.Contains("--username player", launches[0]);
            Assert.Contains("--accessToken *** --versionType release --width 1280 --height 720 --server mc.game-portal.example", launches[0]);
            Assert.DoesNotContain(token, launches[0]);
            Assert.DoesNotContain("--port", launches[0]);
            Assert.EndsWith("--server mc.game-portal.example --port 25566", launches[1]);
        }

        [Fact]
        public void UnknownClientAndStaleSessionAreRefused()
        {
            StartServer();
            Assert.Equal(ClientUpdateResult.ClientNotFouded, UpdateClient("unknown").Result);
            Assert.Throws<LaunchException>(() => Config.APIHandler.GetLauchToken("stale", false));
        }

        [Fact]
        public void DownloadFilesFetchesEachFileAndReportsProgress()
        {
            StartServer();
            List<OutdatedFile> files = new[] { "vanilla.jar", "avatar.png" }
                .Select(name => new OutdatedFile { Path = Root + "downloads/" + name, Url = Server.Address + "files/" + name, Size = 1 }).ToList();
            List<DownloadingProgressArgs> progress = new List<DownloadingProgressArgs>();
            DownloadingStatus? status = null;
            Updater updater = new Updater();
            updater.OnProgressChanged += args => { lock (progress) progress.Add(args); };
            updater.OnCompleted += args => status = args.Status;

            updater.DownloadFiles(files);

            Assert.Equal(DownloadingStatus.Completed, status);
            Assert.Equal(2, progress.Count);
            Assert.Equal(100f, progress.Max(args => args.ProgressPercentage));
            Assert.Equal(File.ReadAllBytes(Data + "files/avatar.png"), File.ReadAllBytes(Root + "downloads/avatar.png"));
        }
    }
}

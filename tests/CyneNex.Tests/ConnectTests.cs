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
        readonly List<UpdateArgs> Progress = new List<UpdateArgs>();

        CompleteUpdateArgs UpdateClient(string name)
        {
            CompleteUpdateArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            MinecraftClientExplorer explorer = new MinecraftClientExplorer();
            explorer.OnClientUpdated += arg => { result = arg; done.Set(); };
            explorer.OnClientUpdate += arg => { lock (Progress) Progress.Add(arg); };
            explorer.UpdateClientAsync(name);
            // Fails the test instead of hanging if the update never completes.
            Assert.True(done.WaitOne(20000));
            return result;
        }

        [Fact]
        public void ConnectUpdatesTheClientFromAnEmptyGameFolderAndBuildsItsCommandLine()
        {
            StartServer();
            LogIn();
            Config.Manager.SetUsingAlternativeAssetsServer(true);

            CompleteUpdateArgs update = UpdateClient("vanilla");

            Assert.Equal(ClientUpdateResult.Completed, update.Result);
            Assert.Equal("Vanilla 1.12", update.Client.Title);
            foreach (var (served, downloaded) in new[] {
                ("clients/vanilla.json", "versions/vanilla/vanilla.json"),
                ("files/indexes/1.12.json", "assets/indexes/1.12.json"),
                ("files/clients/vanilla/vanilla.jar", "versions/vanilla/vanilla.jar"),
                ("files/objects/4a/4a71faf594996de7234c7a0f3a4df865ed864a99", "assets/objects/4a/4a71faf594996de7234c7a0f3a4df865ed864a99") })
                Assert.Equal(File.ReadAllBytes(Data + served), File.ReadAllBytes(Root + downloaded));
            // This client gives exactly two progress reports, the highest at 100 percent.
            Assert.Equal(2, Progress.Count);
            Assert.Equal(100f, Progress.Max(args => args.ProgressPercentage));
            // After a complete update, nothing is left to download.
            Assert.Empty(update.Client.GetOutdatedFiles());

            string token = Config.APIHandler.GetLauchToken(Config.CurrentUser.Session, update.Client.Legacy).Token;
            Config.DebugMode = true;
            Config.Manager.SetAllocatedMemory(2048);
            Config.Manager.SetCustomResolution(isCustomResolution: true);
            Config.Manager.SetWindowWidth(1280);
            Config.Manager.SetWindowHeight(720);

            // The first launch is expected not to start, yet its arguments are still logged, since
            // the log check below finds two launches. Port 25565 gives no --port argument, while
            // 25566 does.
            Assert.False(update.Client.Launch(token, "mc.game-portal.example", "25565"), "the game's Windows paths can't start here");
            update.Client.Launch(token, "mc.game-portal.example", "25566");

            string[] launches = File.ReadAllLines(Config.LauncherDirectory + "launch4play.log").Where(line => line.Contains("Start minecraft with arguments:")).ToArray();
            Assert.Equal(2, launches.Length);
            Assert.Contains("-Xmx2048M", launches[0]);
            Assert.Contains("net.minecraft.client.main.Main", launches[0]);
            Assert.Contains("--username player", launches[0]);
            Assert.Contains($"-Djava.library.path=\"{Root}versions\\vanilla\\natives\" ", launches[0]);
            Assert.Contains($"-cp \"{Root}versions\\vanilla\\vanilla.jar\" ", launches[0]);
            Assert.Contains($"--assetsDir \"{Root}assets\" --assetIndex 1.12 --gameDir \"{Root}versions\\vanilla\" ", launches[0]);
            // The token is masked as *** in the log and must never appear there in clear.
            Assert.Contains("--accessToken *** --versionType release --width 1280 --height 720 --server mc.game-portal.example", launches[0]);
            Assert.DoesNotContain(token, launches[0]);
            Assert.DoesNotContain("--port", launches[0]);
            Assert.EndsWith("--server mc.game-portal.example --port 25566", launches[1]);
        }

        [Fact]
        public void AFailedDownloadEndsTheUpdateOnceWithError()
        {
            StartServer();
            Updater updater = new Updater();
            List<DownloadingStatus> results = new List<DownloadingStatus>();
            updater.OnCompleted += args => { lock (results) results.Add(args.Status); };
            updater.OnProgressChanged += args => { };

            // The second URL is not served, so one of the two downloads fails. results must then
            // hold exactly one status, Error. This is checked right after DownloadFiles returns,
            // without waiting.
            updater.DownloadFiles(new List<OutdatedFile> {
                new OutdatedFile { Path = Root + "versions/vanilla/vanilla.jar", Url = Config.ContentAddress + "clients/vanilla/vanilla.jar", Size = 3 },
                new OutdatedFile { Path = Root + "versions/vanilla/absent.jar", Url = Config.ContentAddress + "clients/vanilla/absent.jar", Size = 1 } });

            Assert.Equal(DownloadingStatus.Error, Assert.Single(results));
        }

        [Fact]
        public void UnknownClientAndStaleSessionAreRefused()
        {
            StartServer();
            Assert.Equal(ClientUpdateResult.ClientNotFouded, UpdateClient("unknown").Result);
            Assert.Throws<LaunchException>(() => Config.APIHandler.GetLauchToken("stale", false));
        }
    }
}

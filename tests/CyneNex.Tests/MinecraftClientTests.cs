/*
 * Tests how MinecraftClientExplorer loads and lists the client folders under Root + "versions/".
 * It also checks how a MinecraftClient finds outdated files, builds its launch arguments and
 * prunes its mods folder. Each test builds a client in memory with Client, whose directory is Root
 * + "versions/<id>/", and writes files there with Write, so paths in the asserts are relative to
 * client.Directory.
 */
using CyneNex.Sources;
using CyneNex.Sources.Minecraft;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CyneNex.Tests
{
    public class MinecraftClientTests : Fixture
    {
        static MinecraftFile File(string name, string hash = "") => new MinecraftFile { File = name, Hash = hash, Size = 1 };

        /// <summary>
        /// Builds a client with empty required and optional lists, so each test adds only the
        /// entries it checks.
        /// </summary>
        MinecraftClient Client(string id) => new MinecraftClient
        {
            ID = id, MainClass = "net.minecraft.client.main.Main", NativesPath = "natives", AssetPath = "assets", Assets = "1.12",
            minecraftClient = File(id + ".jar", "68995FCBF432492D15484D04A9D2AC40"),
            Download = new Download { Required = new Required { libraries = new List<MinecraftFile>(), natives = new List<MinecraftFile>() }, Optional = new List<MinecraftFile>() }
        };

        [Fact]
        public void LoadClientRefusesMissingAndUnreadableClients()
        {
            // No folder at all gives NotInstalledClientException, while malformed JSON and JSON
            // lacking the main class both give OpenClientException.
            Assert.Throws<NotInstalledClientException>(() => MinecraftClientExplorer.LoadClient("absent"));
            Write(Root + "versions/broken/broken.json", "{ not json");
            Assert.Throws<OpenClientException>(() => MinecraftClientExplorer.LoadClient("broken"));
            Write(Root + "versions/nomain/nomain.json", "{\"NativesPath\":\"natives\"}");
            Assert.Throws<OpenClientException>(() => MinecraftClientExplorer.LoadClient("nomain"));
        }

        [Fact]
        public void ScanUserClientsListsTheClientsThatLoad()
        {
            MinecraftClient client = Client("vanilla");
            client.Download.Optional = null;
            Directory.CreateDirectory(Root + "versions/vanilla");
            Assert.True(client.Save());
            Write(Root + "versions/broken/broken.json", "{ not json");
            // broken holds unreadable JSON and empty has no JSON at all. Both are left out of the
            // scan instead of making it fail, and the null Optional list still saves and passes
            // CanStart.
            Directory.CreateDirectory(Root + "versions/empty");

            List<MinecraftClient> clients = MinecraftClientExplorer.ScanUserClients();

            Assert.Equal("vanilla", Assert.Single(clients).ID);
            Assert.True(clients[0].CanStart());
        }

        [Fact]
        public void GetOutdatedFilesListsMissingAndChangedFilesAndOnlyMissingOptionalOnes()
        {
            MinecraftClient client = Client("vanilla");
            // Both libraries carry the same hash but get different contents below, so at most one
            // can match, and the expected list names changed.jar.
            client.Download.Required.libraries.AddRange(new[] { File("libraries/ok.jar", "68995fcbf432492d15484d04a9d2ac40"), File("libraries/changed.jar", "68995fcbf432492d15484d04a9d2ac40") });
            client.Download.Required.natives.Add(File("natives/lwjgl.dll"));
            // options.txt exists with content that does not fit its hash but is not reported,
            // because optional files are only checked for presence; servers.dat is missing and is
            // reported.
            client.Download.Optional.AddRange(new[] { File("options.txt", "00"), File("servers.dat") });
            Write(Root + "versions/vanilla/vanilla.jar", "jar");
            Write(Root + "versions/vanilla/libraries/ok.jar", "jar");
            Write(Root + "versions/vanilla/libraries/changed.jar", "changed");
            Write(Root + "versions/vanilla/options.txt", "custom");

            List<OutdatedFile> files = client.GetOutdatedFiles();

            // The expected order here is libraries, then natives, then optional files. Each Url is
            // Config.ContentAddress + "clients/<id>/" + the file name.
            Assert.Equal(new[] { "libraries/changed.jar", "natives/lwjgl.dll", "servers.dat" }, files.Select(file => file.Path.Substring(client.Directory.Length)));
            Assert.Equal(Config.ContentAddress + "clients/vanilla/servers.dat", files[2].Url);
        }

        [Fact]
        public void LaunchLeavesOutWhatTheClientAndUserLack()
        {
            Config.DebugMode = true;

            // No Java runtime is available in the test, so Launch returns false, yet its arguments
            // are still logged.
            Assert.False(Client("vanilla").Launch("token"), "no Java here");

            // Single demands exactly one such line. The user has no UUID here, so --uuid is
            // omitted, and the access token passed in is written only as ***.
            string launch = System.IO.File.ReadAllLines(Config.LauncherDirectory + "launch4play.log").Single(line => line.Contains("Start minecraft with arguments:"));
            Assert.DoesNotContain("--uuid", launch);
            Assert.Contains("--username player --accessToken ***", launch);
        }

        [Fact]
        public void ClearModsFolderKeepsOnlyAllowedMods()
        {
            MinecraftClient client = Client("modded");
            Write(client.Directory + "mods/allowed.jar", "a");
            Write(client.Directory + "mods/stranger.jar", "b");
            Write(client.Directory + "mods/1.12/nested.jar", "c");
            Write(client.Directory + "mods/1.12/deep/kept.jar", "d");

            // Unlisted files directly in mods and in its subfolder 1.12 are removed, but the file
            // two levels down in deep survives.
            client.ClearModsFolder(new List<MinecraftFile> { File("mods/allowed.jar") }, client.Directory + "mods");

            Assert.Equal(new[] { "allowed.jar" }, Directory.GetFiles(client.Directory + "mods").Select(Path.GetFileName));
            Assert.Empty(Directory.GetFiles(client.Directory + "mods/1.12"));
            Assert.True(System.IO.File.Exists(client.Directory + "mods/1.12/deep/kept.jar"));
        }
    }
}

using CyneNex.Sources;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Config is static and shared by all tests
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneNex.Tests
{
    /// <summary>
    /// Each test gets its own game folder (with a space in its path, as under a user's profile) and, when asked, the API stand-in on a free loopback port with a copy of its data
    /// </summary>
    public abstract class Fixture : IDisposable
    {
        /// <summary>
        /// The trailing slash is needed because paths are built by appending to Root as strings.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "cynenex user " + Guid.NewGuid().ToString("N")) + "/";
        protected string Data => Root + "data/";
        protected ApiServer.Server Server;

        protected Fixture()
        {
            Config.RootDirectory = Root;
            Config.LauncherDirectory = Root + "launcher/";
            Config.UpdaterDirectoty = Root + "updater/";
            Config.DebugMode = false;
            Directory.CreateDirectory(Config.LauncherDirectory);
            Config.Manager = new ConfigManager();
            Config.APIHandler = new API($"http://127.0.0.1:{FreePort()}/api/");
            Config.CurrentUser = new User();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read and released at once
        /// for the caller to use.
        /// </summary>
        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected void StartServer()
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            // Copying for each test lets a test change the data without affecting others; the copy
            // keeps the relative layout under Data.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Data + file.Substring(source.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            int port = FreePort();
            Server = new ApiServer.Server(port, Data);
            Server.Start();
            Config.APIHandler = new API($"{Server.Address}api/");
            Config.ContentAddress = $"{Server.Address}files/";
            Config.AssetIndexAddress = $"{Server.Address}files/indexes/";
            // A new User drops any session from before the switch.
            Config.CurrentUser = new User();
        }

        protected static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        protected void LogIn(string login = "player", string password = "secret")
        {
            Assert.Equal(UserAuthResult.Successful, Config.CurrentUser.Authorization(login, password));
            Assert.Equal(UserDataResult.Successful, Config.CurrentUser.LoadUserData());
        }

        public void Dispose()
        {
            Server?.Stop();
            // Errors while deleting are ignored so that cleanup never fails a test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}

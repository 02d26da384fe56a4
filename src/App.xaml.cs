/*
 * Fills the shared static Config from command-line arguments and app settings, creates the shared
 * manager, API handler and user, and then shows the launcher window.
 */
using CyneNex.Sources;
using System.Configuration;
using System.Linq;
using System.Windows;

namespace CyneNex
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Config.DebugMode = e.Args.Contains("--debug");
            // A missing setting yields null, so the value already in Config stays in place.
            Config.ContentAddress = ConfigurationManager.AppSettings["ContentAddress"] ?? Config.ContentAddress;
            Config.AssetIndexAddress = ConfigurationManager.AppSettings["AssetIndexAddress"] ?? Config.AssetIndexAddress;
            Config.Manager = new ConfigManager();
            Config.APIHandler = new API(ConfigurationManager.AppSettings["APIAddress"] ?? "https://game-portal.example/api/");
            Config.CurrentUser = new User();
            // Config is fully populated before the launcher is created.
            new Launcher().Show();
        }
    }
}

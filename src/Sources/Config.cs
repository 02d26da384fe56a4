/*
 * Holds the launcher's shared objects and settings in static fields that the application fills at
 * startup and tests overwrite. ClientsDirectory is recomputed from RootDirectory on each read.
 * LauncherDirectory and UpdaterDirectoty are computed once, when the class is first used, so
 * changing RootDirectory later does not move them.
 */
using System;

namespace CyneNex.Sources
{
    /// <summary>
    /// Общие настройки и объекты лаунчера, заполняются при запуске (App)
    /// </summary>
    static class Config
    {
        public static API APIHandler;
        public static ConfigManager Manager;
        public static User CurrentUser;
        public static News LastNews;
        public static bool DebugMode;
        public const string Version = "3.8";
        public static string UserAgent = "CyneNex/" + Version;
        public static string ContentAddress = "http://content.example/";
        public static string AssetIndexAddress = "https://contoso.example/oberton/indexes/";
        public static string RootDirectory = $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\.cynenex\\";
        public static string ClientsDirectory => $"{RootDirectory}versions\\";
        public static string LauncherDirectory = $"{RootDirectory}launcher\\";
        public static string UpdaterDirectoty = LauncherDirectory;
    }
}

/*
 * Loads, lists, deletes and updates clients stored as folders, each holding a JSON description
 * with the folder's name. An update runs on a new thread: it checks the description's hash with
 * the API, re-downloads it when stale, loads it, refreshes the asset index, removes unlisted mods,
 * then hands outdated files to an Updater. Results arrive through OnClientUpdated, either from a
 * failing step directly or, after downloads, from the Updater's completion handler. OnClientUpdate
 * reports download progress, and UpdatedClientName carries the client name from the update thread
 * to that handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;

using System.Windows.Documents;

namespace CyneNex.Sources.Minecraft
{
    class MinecraftClientExplorer
    {
        #region StaticMethods
        /// <summary>
        /// Загружает клиент из json файла по наименованию клиента
        /// </summary>
        /// <param name="ClientName">Наименование клиента</param>
        /// <returns>Загруженный клиент</returns>
        public static MinecraftClient LoadClient(string ClientName)
        {
            // For client X the path is root\versions\X\X.json.
            string file = string.Format(@"{0}versions\{1}\{1}.json", Config.RootDirectory, ClientName);
            string json = string.Empty;
            MinecraftClient client = null;

            if (!File.Exists(file))
            {
                Logger.AddToLog("Client \"" + ClientName + "\" don't installed", MessageType.ERROR);
                throw new NotInstalledClientException("Клиент не установлен");
            }

            try
            {
                json = File.ReadAllText(file, Encoding.UTF8);

                // Any read, parse or CanStart failure is turned into OpenClientException after
                // logging.
                client = new JavaScriptSerializer().Deserialize<MinecraftClient>(json);

                //Если хоть какая то из моделей была загружена неуспешно, то выкидывается исключение
                if (!client.CanStart())
                    throw new Exception();
            }
            catch
            {
                Logger.AddToLog("Cannot open \"" + ClientName + "\" client", MessageType.ERROR);
                throw new OpenClientException("Невозможно открыть клиент");
            }

            // ID comes from the folder name and overrides whatever the JSON holds.
            client.ID = ClientName;
            return client;
        }

        /// <summary>
        /// Сканирует все директории в папке clients, а потом загружает 
        /// каждую в модель клиента и добавляет в лист моделей клиентов
        /// </summary>
        public static List<MinecraftClient> ScanUserClients()
        {
            List<MinecraftClient> result = new List<MinecraftClient>();
            // Creating the folder first lets a scan of a new installation return an empty list
            // instead of throwing.
            Directory.CreateDirectory(Config.ClientsDirectory);

            DirectoryInfo di = new DirectoryInfo(Config.ClientsDirectory);
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                foreach (FileInfo file in dir.GetFiles())
                {
                    // A folder counts as a client only if it holds a JSON file named after it;
                    // clients that fail to load are skipped silently.
                    if (file.Name == dir.Name + ".json")
                    {
                        try { result.Add(LoadClient(dir.Name)); }
                        catch { }
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Удаляет директорию с клиентом, если она существует
        /// </summary>
        /// <param name="ClientName">Наименование клиента</param>
        public static void RemoveCient(string ClientName)
        {
            try
            {
                // Deletes the folder recursively; errors, such as a missing folder, are reported
                // rather than thrown.
                Directory.Delete(string.Format(@"{0}{1}", Config.ClientsDirectory, ClientName), true);
            }
            catch (Exception e)
            {
                Logger.Report(e, "MinecraftClientExplorer.RemoveClient()", true);
            }
        }
        #endregion

        #region Updating

        public delegate void UpdateDelegate(UpdateArgs arg);
        public delegate void CompleteUpdateDelegate(CompleteUpdateArgs arg);

        /// <summary>
        /// Вызывается в конце обновления
        /// </summary>
        public event CompleteUpdateDelegate OnClientUpdated;

        /// <summary>
        /// Вызывается вовремя обновления клиента
        /// </summary>
        public event UpdateDelegate OnClientUpdate;

        /// <summary>
        /// One Updater per explorer, so CancellUpdate aborts the downloads of this explorer's
        /// update.
        /// </summary>
        Updater updater = new Updater();

        public void UpdateClientAsync(string ClientName)
        {
            // Each call starts its own thread, and events raised from UpdateClient fire on it, so
            // UI handlers have to marshal to their dispatcher. Both events are invoked without a
            // null check and need a subscriber before updating starts.
            new Thread(UpdateClient).Start(ClientName);
        }

        public void CancellUpdate()
        {
            updater.AbortDownloading();
        }

        /// <summary>
        /// Shared with Updater_OnCompletedDownloading, which reloads this client once downloads
        /// finish; a later update overwrites it.
        /// </summary>
        string UpdatedClientName;

        private void UpdateClient(object ClientName)
        {
            string clientName = ClientName as string;
            string fileName = string.Format(@"{0}versions\{1}\{1}.json", Config.RootDirectory, clientName);

            // The API's hash of the description decides whether the local JSON is stale.
            APIClientHashResponse clientHashResponse = Config.APIHandler.GetClientHash(clientName);

            if (!clientHashResponse.Status)
            {
                OnClientUpdated(new CompleteUpdateArgs(ClientUpdateResult.ClientNotFouded));
                return;
            }

            if (!File.Exists(fileName) || !Helper.GetMD5HashFile(fileName).Equals(clientHashResponse.Hash, StringComparison.OrdinalIgnoreCase))
            {
                // The target folder is the description path without its file name, e.g.
                // root\versions\X\X.json gives root\versions\X\.
                bool result = updater.DownloadClientFile(clientName, fileName.Replace(clientName + ".json", string.Empty));

                if (!result)
                {
                    OnClientUpdated(new CompleteUpdateArgs(ClientUpdateResult.DownloadingError));
                    return;
                }
            }

            MinecraftClient client;
            // Loading after the download makes the rest of the update use the fresh description.
            try { client = LoadClient(clientName); }
            catch
            {
                OnClientUpdated(new CompleteUpdateArgs(ClientUpdateResult.ParsingError));
                return;
            }

            try
            {
                string assetsFile = $@"{Config.RootDirectory}\{client.AssetPath}\indexes\{client.Assets}.json";

                // The asset index is checked by SHA-1 against Index.Hash; an exception here, such
                // as from a null Index, is also reported as an asset error.
                if (!File.Exists(assetsFile) || !client.Index.Hash.Equals(Helper.GetSha1HashFile(assetsFile), StringComparison.OrdinalIgnoreCase))
                {
                    bool result = updater.DownloadAssetsIndex(client.Index, client.AssetPath);

                    if (!result)
                    {
                        OnClientUpdated(new CompleteUpdateArgs(ClientUpdateResult.AssetUpdatingError));
                        return;
                    }
                }
            }
            catch
            {
                OnClientUpdated(new CompleteUpdateArgs(ClientUpdateResult.AssetUpdatingError));
                return;
            }

            // Mods not listed as required are deleted before the check; with no mods list nothing
            // is deleted.
            client.ClearModsFolder(client.Download.Required.mods);

            List<OutdatedFile> files = client.GetOutdatedFiles();

            // With nothing to download the update completes here with the loaded client; otherwise
            // completion comes from the Updater's event.
            if (files.Count > 0)
            {
                UpdatedClientName = clientName;
                // Handlers are attached on each update that has files to download.
                updater.OnCompleted += Updater_OnCompletedDownloading;
                updater.OnProgressChanged += Updater_OnProgressChangedDownloading;
                updater.DownloadFiles(files);
            }
            else
            {
                OnClientUpdated(new CompleteUpdateArgs(ClientUpdateResult.Completed, client));
            }
        }

        private void Updater_OnProgressChangedDownloading(DownloadingProgressArgs args)
        {
            // Progress is passed on as the total and completed file counts.
            OnClientUpdate(new UpdateArgs(args.CountOfFiles, args.CompletedFiles));
        }

        private void Updater_OnCompletedDownloading(DownloadingResultArgs args)
        {
            if (args.Status == DownloadingStatus.Completed)
            {
                // A successful download reloads the client from disk for the result.
                OnClientUpdated(new CompleteUpdateArgs(ClientUpdateResult.Completed, LoadClient(UpdatedClientName)));
                return;
            }

            // Any status other than Completed or Error is reported as Canceled.
            OnClientUpdated(new CompleteUpdateArgs(args.Status.Equals(DownloadingStatus.Error) ? ClientUpdateResult.Error : ClientUpdateResult.Canceled));
        }

        #endregion
    }

    public enum ClientUpdateResult
    {
        Completed,
        Canceled,
        ClientNotFouded,
        DownloadingError,
        ParsingError,
        AssetUpdatingError,
        Error
    }

    /// <summary>
    /// Client is set only for Completed results and left null for the others.
    /// </summary>
    class CompleteUpdateArgs
    {
        public ClientUpdateResult Result;

        public MinecraftClient Client;

        public CompleteUpdateArgs(ClientUpdateResult Result)
        {
            this.Result = Result;
        }

        public CompleteUpdateArgs(ClientUpdateResult Result, MinecraftClient Client)
        {
            this.Client = Client;
            this.Result = Result;
        }
    }

    class UpdateArgs
    {
        public int CountOfFiles;

        public int CountOfDownloadedFiles;

        public float ProgressPercentage
        {
            // Percentage of files done, e.g. 3 of 12 gives 25; with CountOfFiles zero the float
            // division gives NaN or infinity rather than throwing.
            get { return ((float)CountOfDownloadedFiles / CountOfFiles) * 100; }
        }

        public UpdateArgs(int CountOfFiles, int CountOfDownloadedFiles)
        {
            this.CountOfFiles = CountOfFiles;
            this.CountOfDownloadedFiles = CountOfDownloadedFiles;
        }
    }

    class NotInstalledClientException : Exception
    {
        /// <summary>
        /// This Message hides Exception.Message: the text is readable through this type, while the
        /// base exception is built without it.
        /// </summary>
        public string Message { get; private set; }

        public NotInstalledClientException(string Message)
        {
            this.Message = Message;
        }
    }

    class OpenClientException : Exception
    {
        /// <summary>
        /// This Message hides Exception.Message: the text is readable through this type, while the
        /// base exception is built without it.
        /// </summary>
        public string Message { get; private set; }

        public OpenClientException(string Message)
        {
            this.Message = Message;
        }
    }

    class UpdateClientFlagException : Exception
    {

    }
}

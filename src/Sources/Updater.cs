/*
 * Downloads game files: a client's JSON description from the API, the asset index over HTTP, and a
 * list of outdated files in parallel. DownloadFiles counts the files, runs DownloadFile on up to
 * eight threads, then raises OnCompleted once with Completed, Canceled or Error. Each DownloadFile
 * call raises OnProgressChanged. A network error in any worker cancels the shared token so the
 * remaining files are skipped, and AbortDownloading cancels the same token from outside.
 */
using CyneNex.Sources.Minecraft;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyneNex.Sources
{
    class Updater 
    {
        /// <summary>
        /// One token source for the instance; both a WebException in a worker and AbortDownloading
        /// cancel it.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        private ParallelOptions po = new ParallelOptions();
        /// <summary>
        /// CountFiles is set for each batch. DownloadedFiles is raised with Interlocked from worker
        /// threads and compared with CountFiles once all workers finish.
        /// </summary>
        private int CountFiles;
        private int DownloadedFiles;
        /// <summary>
        /// Set by a worker on a WebException, so the cancel that follows is reported as Error
        /// rather than Canceled.
        /// </summary>
        private bool WebError;

        public event OnDownloadingProgressChanged OnProgressChanged;
        public event OnDownloadingCompleted OnCompleted;
        public delegate void OnDownloadingProgressChanged(DownloadingProgressArgs args);
        public delegate void OnDownloadingCompleted(DownloadingResultArgs args);

        /// <summary>
        /// Creates the folder, then writes the client text there as the client name plus ".json";
        /// ClientFolder is joined without a separator, so it must end with one. False means the API
        /// status was negative or the write failed.
        /// </summary>
        public bool DownloadClientFile(string ClientName, string ClientFolder)
        {
            Directory.CreateDirectory(ClientFolder);
            APIClientResponse response = Config.APIHandler.GetClient(ClientName);
            if (!response.Status)
                return false;
            try {
                File.WriteAllText(ClientFolder + ClientName + ".json", response.Client);
            } catch {
                return false;
            }
            return true;
        }

        public bool DownloadAssetsIndex(Minecraft.Index index, string path)
        {
            try
            {
                HttpWebRequest fileToReq = WebRequest.CreateHttp($"{Config.AssetIndexAddress}{index.Version}.json");
                fileToReq.UserAgent = Config.UserAgent;
                fileToReq.Headers.Add("Accept-Encoding", "gzip, deflate");
                fileToReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse downloadedFile = (HttpWebResponse)fileToReq.GetResponse())
                {
                    using (Stream resStream = downloadedFile.GetResponseStream())
                    {           
                        string target = $"{Config.RootDirectory}/{path}/indexes/{index.Version}.json";
                        // File.OpenWrite does not truncate an existing file, so the old index is
                        // deleted first to leave no trailing bytes.
                        if (File.Exists(target))
        					File.Delete(target);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream fileStream = File.OpenWrite(target))
                        {
                            resStream.CopyTo(fileStream);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Report(e, "Ошибка при обработке файла индекса ресурсов игры");
				return false;
            }
        }

        public void DownloadFiles(List<OutdatedFile> files)
        {
            CountFiles = files.Count;
            // Sorts the caller's list in place, smallest file first.
            files.Sort((file1, file2) => file1.Size.CompareTo(file2.Size));
            po.CancellationToken = cts.Token;
            int countCores = Environment.ProcessorCount;
            // Parallelism is the core count capped at eight: 4 cores give 4 threads, 16 give 8.
            po.MaxDegreeOfParallelism = countCores <= 8 ? countCores : 8;
            try
            {
                Parallel.ForEach(files, po, DownloadFile);
            }
            catch (OperationCanceledException)
            {
                // Parallel.ForEach throws this once the token is cancelled; WebError tells a
                // network failure apart from a user abort.
                OnCompleted(new DownloadingResultArgs(WebError ? DownloadingStatus.Error : DownloadingStatus.Canceled));
                return;
            }

            // Failures that did not cancel the run, such as a file write error, leave
            // DownloadedFiles short. The user is then asked whether to launch anyway: Yes reports
            // Completed and No reports Error.
            if (CountFiles == DownloadedFiles)
                OnCompleted(new DownloadingResultArgs(DownloadingStatus.Completed));
            else
            {
                if (MessageBox.Show("Возникли проблемы при обновлении некоторых файлов. Продолжить запуск игры?", "Некоторые файлы не обновились", MessageBoxButtons.YesNo, MessageBoxIcon.Question).Equals(DialogResult.Yes))
                {
                    Logger.AddToLog("Учитывая предупреждение, пользователь решил продолжить запуск игры", MessageType.WARNING);
                    OnCompleted(new DownloadingResultArgs(DownloadingStatus.Completed));
                }
                else
                {
                    Logger.AddToLog("Исходя из проблем с обновлением файлов, пользователь отменил запуск игры", MessageType.INFO);
                    OnCompleted(new DownloadingResultArgs(DownloadingStatus.Error));
                }
            }
        }

        private void DownloadFile(OutdatedFile file)
        {
            try
            {
                // Прерывание потока
                po.CancellationToken.ThrowIfCancellationRequested();
                // A cancel inside the read loop only breaks out, so the using blocks close the
                // streams before the cancel is thrown again below.
                bool canceled = false;
                // Подготовка директории
                string path = Path.GetDirectoryName(file.Path);
                // As with the index, an existing file is deleted before OpenWrite so a shorter
                // download leaves no stale tail.
                if (Directory.Exists(path))
                {
                    if (File.Exists(file.Path))
                        File.Delete(file.Path);
                }
                else
                    Directory.CreateDirectory(path);
                // Получение файла с кэш-сервера
                HttpWebRequest fileToReq = WebRequest.CreateHttp(file.Url);
                fileToReq.Method = "GET";
                fileToReq.UserAgent = Config.UserAgent;
                // Запись
                using (HttpWebResponse downloadedFile = (HttpWebResponse)fileToReq.GetResponse())
                {
                    using (Stream resStream = downloadedFile.GetResponseStream())
                    {
                        using (FileStream fileStream = File.OpenWrite(file.Path))
                        {
                            int bytesRead;
                            // Reads in 81920-byte chunks and checks the token after each chunk, so
                            // an abort stops a large file partway through.
                            byte[] buffer = new byte[81920];
                            while ((bytesRead = resStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                fileStream.Write(buffer, 0, bytesRead);
                                try
                                {
                                    po.CancellationToken.ThrowIfCancellationRequested();
                                }
                                catch (OperationCanceledException)
                                {
                                    canceled = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Проверка на прерванный
                if (canceled)
                    throw new OperationCanceledException();
                // Добавление к загруженным
                Interlocked.Increment(ref DownloadedFiles);
            }
            catch (Exception e)
            {
                // Any failure, including a cancel, is logged and the file is not counted as
                // downloaded; only a WebException also cancels all remaining work.
                Logger.Report(e, "Не удалось обновить файл: " + file.Path.Replace(Config.RootDirectory, ""), true);
                if (e is WebException)
                {
                    WebError = true;
                    cts.Cancel(true);
                }
            }
            // Raised after every file, whether it succeeded or failed, with the current counts.
            OnProgressChanged(new DownloadingProgressArgs(CountFiles, DownloadedFiles));
        }

        public void AbortDownloading() => cts.Cancel(true);
    }

    public class DownloadingResultArgs
    {
        public DownloadingStatus Status;
        public DownloadingResultArgs(DownloadingStatus status) => Status = status;
    }

    public class DownloadingProgressArgs
    {
        public int CountOfFiles;
        public int CompletedFiles;

        public DownloadingProgressArgs (int CountOfFiles, int CompletedFiles)
        {
            this.CountOfFiles = CountOfFiles;
            this.CompletedFiles = CompletedFiles;
        }

        /// <summary>
        /// For example 3 of 12 files gives 25; with a count of zero the float division gives NaN
        /// instead of throwing.
        /// </summary>
        public float ProgressPercentage => (float) CompletedFiles / CountOfFiles * 100;
    }
}

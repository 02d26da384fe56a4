/*
 * Checks the launcher's and the updater's versions against the API. Update maps the version
 * response to an AppUpdateResult. PrepareUpdater makes sure the updater executable on disk matches
 * the server checksum, downloading it when it does not.
 */
using System;

namespace CyneNex.Sources
{
    static class LauncherCore
    {
        public static AppUpdateResult Update()
        {
            APIVersionResponse resultLauncherInformation = Config.APIHandler.GetVersionInfo("YOUR_LAUNCHER_UUID");
            // Any error other than the API's connection error is reported as a wrong identifier.
            if (!string.IsNullOrEmpty(resultLauncherInformation.Error))
            {
                if (resultLauncherInformation.Error == API.ConnectionError)
                    return AppUpdateResult.ConnectionError;
                else
                    return AppUpdateResult.WrongUUID;
            }
            else
            {
                // A response with no error but no version means its shape no longer matches what
                // is expected. Otherwise versions are compared as plain strings, so any
                // difference, older or newer, reports Available.
                if (resultLauncherInformation.Version == null)
                {
                    Logger.AddToLog("Нарушение совместимости с API. Сообщите в поддержку или переустановите лаунчер, скачав с сайта https://contoso.example", MessageType.ERROR);
                    return AppUpdateResult.MailformedResponse;
                }
                else if (resultLauncherInformation.Version == Config.Version)
                    return AppUpdateResult.Actual;
                else
                {
                    Logger.AddToLog("Доступно обновление", MessageType.INFO);
                    return AppUpdateResult.Available;
                }

            }
        }
        /// <summary>
        /// Either returns true or throws UpdatePreparationFailedException; it never returns false.
        /// </summary>
        public static bool PrepareUpdater()
        {
            APIVersionResponse resultUpdaterInformation = Config.APIHandler.GetVersionInfo("YOUR_UPDATER_UUID");
            if (!string.IsNullOrEmpty(resultUpdaterInformation.Error) || resultUpdaterInformation.Checksum == null)
                throw new UpdatePreparationFailedException();

            // Case is ignored because the local digest is uppercase hex. A missing updater file
            // hashes to an empty string, which never equals a checksum, so the file is then
            // downloaded.
            if (!resultUpdaterInformation.Checksum.Equals(Helper.GetMD5HashFile(Config.UpdaterDirectoty + "L4PUpdater.exe"), StringComparison.OrdinalIgnoreCase))
            {
                Logger.AddToLog("Скачивание обновлятора...", MessageType.INFO);
                APIResponse resultDownloadFile = Config.APIHandler.DownloadApplication("YOUR_UPDATER_UUID", "L4PUpdater.exe", Config.UpdaterDirectoty);
                if (!resultDownloadFile.Completed)
                {
                    Logger.AddToLog("Обновлятор скачать не удалось!", MessageType.INFO);
                    throw new UpdatePreparationFailedException();
                }
            }
            return true;
        }

        public class UpdatePreparationFailedException : Exception
        {
            public UpdatePreparationFailedException() : base() { }
        }
    }
}

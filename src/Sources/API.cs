/*
 * Wraps the portal's web API. Each public method posts a URL-encoded form to Address plus a method
 * name and parses the JSON answer with JavaScriptSerializer into a response class. On failure most
 * methods return a fallback object whose Reason or Error is ConnectionError, or whose flag is
 * false. Send builds and sends the request, Request adds parsing, logging and null on failure, and
 * DownloadApplication calls Send directly to stream a file to disk. GetAPIStatus is the only
 * method that changes state (IsAPIAvialable). GetNews and GetServers give null on failure, and
 * GetLauchToken throws instead.
 */
using CyneNex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace CyneNex.Sources
{
    /// <summary>
    /// Клиент веб-API портала. Методы не выбрасывают исключений (кроме GetLauchToken):
    /// при ошибке соединения отвечают причиной "error_getting_data"
    /// </summary>
    class API
    {
        /// <summary>
        /// Put in fallback responses when the request or parsing fails, so callers can tell a
        /// connection problem from a reason sent by the server.
        /// </summary>
        public const string ConnectionError = "error_getting_data";
        /// <summary>
        /// Method names are appended to it with no separator, so it must end with a slash; for
        /// example, a base ending in /api/ gives /api/login.
        /// </summary>
        private readonly string Address;

        /// <summary>
        /// Set only by GetAPIStatus and false until that has been called.
        /// </summary>
        public bool IsAPIAvialable { get; private set; }

        public API(string address) => Address = address;

        /// <summary>
        /// Posts the form and returns the raw response, which the caller must dispose.
        /// </summary>
        private WebResponse Send(string method, params string[] fields)
        {
            StringBuilder form = new StringBuilder();
            // Fields come as name, value pairs. A trailing unpaired name is dropped by the loop
            // condition, null values are sent empty, and only values are escaped. For example
            // ("login", "a b", "password", "x") gives login=a%20b&password=x.
            for (int i = 0; i + 1 < fields.Length; i += 2)
                form.Append(i == 0 ? "" : "&").Append(fields[i]).Append('=').Append(Uri.EscapeDataString(fields[i + 1] ?? ""));
            byte[] body = Encoding.UTF8.GetBytes(form.ToString());

            HttpWebRequest request = WebRequest.CreateHttp(Address + method);
            request.Method = "POST";
            request.UserAgent = Config.UserAgent;
            request.ContentType = "application/x-www-form-urlencoded";
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            // GetResponse throws a WebException for error status codes as well as for connection
            // failures, so both reach the caller's catch.
            return request.GetResponse();
        }

        /// <summary>
        /// Any exception from sending, reading or parsing is logged under API. plus the method name
        /// and turned into null, which each public wrapper replaces with its own fallback.
        /// </summary>
        private T Request<T>(string method, params string[] fields) where T : class
        {
            try
            {
                using (WebResponse response = Send(method, fields))
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return new JavaScriptSerializer().Deserialize<T>(reader.ReadToEnd());
            }
            catch (Exception e)
            {
                Logger.AddToLog(e, "API." + method);
                return null;
            }
        }

        public APIStatusResponse GetAPIStatus()
        {
            // If the status request fails, the launcher is reported as under maintenance with a
            // generic reason, which also sets IsAPIAvialable to false.
            APIStatusResponse response = Request<APIStatusResponse>("status")
                ?? new APIStatusResponse { Status = LauncherStatus.MAINTENANCE, Reason = "Сервер недоступен,\nпопробуйте позже" };
            IsAPIAvialable = response.Status != LauncherStatus.MAINTENANCE;
            return response;
        }

        /// <summary>
        /// On failure only Error is set, so Version, Checksum and Changelog stay null.
        /// </summary>
        public APIVersionResponse GetVersionInfo(string uuid) =>
            Request<APIVersionResponse>("version", "uuid", uuid) ?? new APIVersionResponse { Error = ConnectionError };

        public APIResponse DownloadApplication(string uuid, string fileName, string directory)
        {
            try
            {
                // The target path is directory + fileName joined as strings, so directory must end
                // with a separator. The directory is created first because File.Create does not
                // create folders.
                Directory.CreateDirectory(directory);
                using (WebResponse response = Send("download", "uuid", uuid))
                using (Stream stream = response.GetResponseStream())
                using (FileStream file = File.Create(directory + fileName))
                    stream.CopyTo(file);
                // Completed is true only after the whole stream has been copied. Any failure,
                // including an error status from the server, gives Completed false.
                return new APIResponse { Completed = true };
            }
            catch (Exception e)
            {
                Logger.AddToLog(e, "API.DownloadApplication");
                return new APIResponse();
            }
        }

        /// <summary>
        /// In the fallback, Login is false and Reason is ConnectionError, which tells a connection
        /// failure apart from reasons the server sends.
        /// </summary>
        public APILoginResponse Login(string login, string password) =>
            Request<APILoginResponse>("login", "login", login, "password", password) ?? new APILoginResponse { Reason = ConnectionError };

        public APIDataResponse GetUserData(string session) =>
            Request<APIDataResponse>("userdata", "session", session) ?? new APIDataResponse { Reason = ConnectionError };

        /// <summary>
        /// Completed is false both when the server refuses and when the request fails.
        /// </summary>
        public APIResponse Logout(string session) => Request<APIResponse>("logout", "session", session) ?? new APIResponse();

        /// <summary>
        /// There is no fallback here, so the result is null on failure and callers must check for
        /// it.
        /// </summary>
        public List<APIArticle> GetNews(int count) => Request<List<APIArticle>>("news", "count", count.ToString());

        public List<ServerModel> GetServers() => Request<List<ServerModel>>("servers");

        public APIClientResponse GetClient(string name) => Request<APIClientResponse>("client", "name", name) ?? new APIClientResponse();

        public APIClientHashResponse GetClientHash(string name) => Request<APIClientHashResponse>("clienthash", "name", name) ?? new APIClientHashResponse();

        /// <summary>
        /// Throws LaunchException both when the request fails (response is null) and when the
        /// answer has no token, as for an unknown session. legacy is sent as True or False.
        /// </summary>
        public LaunchResponse GetLauchToken(string session, bool legacy)
        {
            LaunchResponse response = Request<LaunchResponse>("launch", "session", session, "legacy", legacy.ToString());
            if (string.IsNullOrEmpty(response?.Token))
                throw new LaunchException();
            return response;
        }

        public APIResponse SendReport(string message, string type) =>
            Request<APIResponse>("report", "message", message, "type", type) ?? new APIResponse();
    }

    /// <summary>
    /// Only MAINTENANCE makes IsAPIAvialable false.
    /// </summary>
    enum LauncherStatus { NORMAL, MAINTENANCE }

    class APIStatusResponse
    {
        public LauncherStatus Status { get; set; }
        public string Reason { get; set; }
    }

    class APIVersionResponse
    {
        public string Error { get; set; }
        public string Version { get; set; }
        public string Checksum { get; set; }
        public List<ChangelogEntry> Changelog { get; set; }
    }

    class ChangelogEntry
    {
        public string Version { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Completed defaults to false, which the fallbacks rely on to signal failure.
    /// </summary>
    class APIResponse
    {
        public bool Completed { get; set; }
    }

    class APILoginResponse
    {
        public bool Login { get; set; }
        public string SessID { get; set; }
        public string Reason { get; set; }
    }

    class APIDataResponse
    {
        public bool Data { get; set; }
        public string Reason { get; set; }
        public string Login { get; set; }
        public string Status { get; set; }
        public int UID { get; set; }
        public string UUID { get; set; }
        public string Avatar16 { get; set; }
        public string Avatar32 { get; set; }
        public string Avatar64 { get; set; }
    }

    class APIArticle
    {
        public string title { get; set; }
        public string text { get; set; }
        public string uri { get; set; }
    }

    class APIClientResponse
    {
        public bool Status { get; set; }
        public string Client { get; set; }
    }

    class APIClientHashResponse
    {
        public bool Status { get; set; }
        public string Hash { get; set; }
    }

    class LaunchResponse
    {
        public string Token { get; set; }
    }

    class LaunchException : Exception
    {
        public LaunchException() : base("Не удалось получить токен запуска") { }
    }
}

// Stand-in for the game portal's web API (the portal's own server and sign-in service, which can't be had here).
// It answers every request that CyneNex.Sources.API sends, in the shapes API reads, from the data folder beside it:
// users.json, news.json, servers.json, clients/NAME.json, apps/UUID.json with the files they name (java.zip holds a
// placeholder bin/java.exe, not a real Java), files/ served under /files/ (the avatar; the clients' files, asset indexes
// and asset objects under clients/NAME/, indexes/ and objects/, for the launcher's ContentAddress and AssetIndexAddress),
// maintenance.txt (while it exists the API is in maintenance, its text is the reason), and reports.txt (reports are appended).
// Start: mono ApiServer.exe PORT [DATA_FOLDER]; the launcher's API address is then http://127.0.0.1:PORT/api/
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace ApiServer
{
    public class Server
    {
        readonly HttpListener Listener = new HttpListener();
        readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
        readonly string Data;
        public readonly string Address;

        public Server(int port, string data)
        {
            Address = $"http://127.0.0.1:{port}/";
            Data = data;
            Listener.Prefixes.Add(Address);
        }

        static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            server.Start();
            Console.WriteLine($"API stand-in at {server.Address}api/; Enter stops it");
            Console.ReadLine();
        }

        public void Start()
        {
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try { HttpListenerContext context = Listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(context)); }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => Listener.Close();

        void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            byte[] body;
            try
            {
                NameValueCollection form;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                string path = context.Request.Url.AbsolutePath;
                body = path.StartsWith("/files/") ? File.ReadAllBytes(DataFile("files", path.Substring(7)))
                    : path == "/api/download" ? File.ReadAllBytes(DataFile("apps", (string)App(form["uuid"])["File"]))
                    : path.StartsWith("/api/") ? Encoding.UTF8.GetBytes(Json.Serialize(Handle(path.Substring(5), form)))
                    : throw new FileNotFoundException(path);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = e is FileNotFoundException || e is DirectoryNotFoundException || e is NullReferenceException ? 404 : 500;
                body = new byte[0];
            }
            try
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception) { }
        }

        object Handle(string method, NameValueCollection form)
        {
            switch (method)
            {
                case "status":
                    string maintenance = DataFile("maintenance.txt");
                    return File.Exists(maintenance) ? new { Status = "MAINTENANCE", Reason = File.ReadAllText(maintenance).Trim() } : (object)new { Status = "NORMAL" };
                case "version":
                    Dictionary<string, object> app = App(form["uuid"]);
                    if (app == null)
                        return new { Error = "unknown_application" };
                    string file = app.ContainsKey("File") ? DataFile("apps", (string)app["File"]) : null;
                    return new { Version = app["Version"], Changelog = app["Changelog"], Checksum = file == null ? null : MD5(File.ReadAllBytes(file)) };
                case "login":
                    Dictionary<string, object> user = User(form["login"]);
                    if (user == null || (string)user["Password"] != form["password"])
                        return new { Login = false, Reason = "incorrect_data" };
                    if (!(bool)user["Activated"])
                        return new { Login = false, Reason = "not_activated" };
                    if ((bool)user["Purchased"])
                        return new { Login = false, Reason = "purchased_account" };
                    string session = Guid.NewGuid().ToString("N");
                    lock (Sessions)
                        Sessions[session] = (string)user["Login"];
                    return new { Login = true, SessID = session };
                case "userdata":
                    user = SessionUser(form["session"]);
                    if (user == null)
                        return new { Data = false, Reason = "incorrect_session" };
                    string avatar = $"{Address}files/avatar.png?size=";
                    return new { Data = true, Login = user["Login"], Status = user["Status"], UID = user["UID"], UUID = user["UUID"], Avatar16 = avatar + 16, Avatar32 = avatar + 32, Avatar64 = avatar + 64 };
                case "logout":
                    lock (Sessions)
                        return new { Completed = Sessions.Remove(form["session"] ?? "") };
                case "launch":
                    return SessionUser(form["session"]) == null ? new { Error = "incorrect_session" } : (object)new { Token = Guid.NewGuid().ToString("N") };
                case "news":
                    return Read<ArrayList>("news.json").Cast<object>().Take(int.Parse(form["count"])).ToList();
                case "servers":
                    return Read<ArrayList>("servers.json");
                case "client":
                case "clienthash":
                    string client = DataFile("clients", form["name"] + ".json");
                    if (!File.Exists(client))
                        return new { Status = false };
                    string text = File.ReadAllText(client);
                    return method == "client" ? new { Status = true, Client = text } : (object)new { Status = true, Hash = MD5(Encoding.UTF8.GetBytes(text)) };
                case "report":
                    File.AppendAllText(DataFile("reports.txt"), $"[{form["type"]}] {form["message"]}\n");
                    return new { Completed = true };
                default:
                    throw new FileNotFoundException(method);
            }
        }

        string DataFile(params string[] parts) => Path.Combine(Data, Path.Combine(parts).Replace("..", ""));

        T Read<T>(string name) => Json.Deserialize<T>(File.ReadAllText(DataFile(name)));

        Dictionary<string, object> App(string uuid)
        {
            string file = DataFile("apps", uuid + ".json");
            return File.Exists(file) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : null;
        }

        Dictionary<string, object> SessionUser(string session)
        {
            string login;
            lock (Sessions)
                if (session == null || !Sessions.TryGetValue(session, out login))
                    return null;
            return User(login);
        }

        Dictionary<string, object> User(string login) => Read<List<Dictionary<string, object>>>("users.json").FirstOrDefault(u => (string)u["Login"] == login);

        static string MD5(byte[] bytes)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
        }
    }
}

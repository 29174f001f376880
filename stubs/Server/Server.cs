/*
 * A stand-in for the game's server (the real one is not rebuilt here), so that the launcher and its
 * tests run on one machine. It listens on 127.0.0.1 and serves the API the launcher calls:
 * accounts and sessions kept in memory while it runs, the news from news.json beside it, a rules
 * page, and, when it is given a release folder, the update manifest and the files it lists.
 *
 * A release folder holds release.json ({version, title, released, note}), the game's files under
 * game/, and optionally a launcher build as Launcher.exe.
 *
 * Usage: Server.exe PORT [RELEASE_FOLDER]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class StandInServer : IDisposable
    {
        class Account { public string Nick, Password; public long Level = 1, Crystals; }

        readonly HttpListener http = new HttpListener();
        readonly string release, newsFile;
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();

        public StandInServer(int port, string release)
        {
            this.release = release;
            newsFile = Path.Combine(Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "news.json");
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() { http.Close(); }

        static void Main(string[] args)
        {
            using (new StandInServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("Stand-in server on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Listen()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }

        void Serve(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath;
                if (path.StartsWith("/files/") && release != null)
                    SendFile(c, Path.Combine(release, "game", Uri.UnescapeDataString(path.Substring(7))));
                else if (path == "/launcher" && release != null)
                    SendFile(c, Path.Combine(release, "Launcher.exe"));
                else if (path == "/rules")
                    Send(c, 200, "text/html", "<html><body><h1>Правила королевства</h1><p>Уважайте других лордов.</p></body></html>");
                else
                {
                    int code = 200;
                    var r = Api(c.Request, path, ref code);
                    Send(c, code, "application/json", new JavaScriptSerializer().Serialize(r));
                }
            }
            catch { c.Response.StatusCode = 500; }
            try { c.Response.Close(); } catch { }
        }

        Dictionary<string, object> Api(HttpListenerRequest q, string path, ref int code)
        {
            var r = new Dictionary<string, object>();
            Account me = null;
            string auth = q.Headers["Authorization"] ?? "";
            lock (accounts)
            {
                if (auth.StartsWith("Bearer ")) sessions.TryGetValue(auth.Substring(7), out me);
                if (path == "/api/status") r["online"] = sessions.Count;
                else if (path == "/api/news") r["news"] = News(q.QueryString["limit"]);
                else if (path == "/api/update" && release != null) r = Manifest();
                else if ((path == "/api/register" || path == "/api/login") && q.HttpMethod == "POST")
                {
                    var body = Body(q);
                    string nick = body.ContainsKey("nick") ? body["nick"] as string ?? "" : "";
                    string password = body.ContainsKey("password") ? body["password"] as string ?? "" : "";
                    Account a;
                    accounts.TryGetValue(nick, out a);
                    if (nick.Length == 0 || password.Length == 0) { code = 400; r["error"] = "Введите ник и пароль"; }
                    else if (path == "/api/register" && a != null) { code = 409; r["error"] = "Этот ник уже занят"; }
                    else if (path == "/api/login" && (a == null || a.Password != password)) { code = 401; r["error"] = "Неверный ник или пароль"; }
                    else
                    {
                        if (a == null) accounts[nick] = a = new Account { Nick = nick, Password = password };
                        var token = new byte[16];
                        using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(token);
                        string t = BitConverter.ToString(token).Replace("-", "").ToLowerInvariant();
                        sessions[t] = a;
                        r["token"] = t; r["nick"] = a.Nick; r["crystals"] = a.Crystals;
                    }
                }
                else if (path == "/api/me" && me != null) { r["nick"] = me.Nick; r["level"] = me.Level; r["crystals"] = me.Crystals; }
                else if (path == "/api/logout" && me != null && q.HttpMethod == "POST") sessions.Remove(auth.Substring(7));
                else if (path == "/api/me" || path == "/api/logout") { code = 401; r["error"] = "Войдите снова"; }
                else { code = 404; r["error"] = "Не найдено"; }
            }
            return r;
        }

        /// <summary>
        /// News newest first, at most limit of them when a limit is given.
        /// </summary>
        object[] News(string limit)
        {
            var all = ((System.Collections.IEnumerable)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(newsFile)))
                .Cast<Dictionary<string, object>>().OrderByDescending(n => Convert.ToInt64(n["ts"]));
            int most;
            return (int.TryParse(limit, out most) ? all.Take(most) : all).ToArray<object>();
        }

        /// <summary>
        /// release.json's fields, each file under game/ with its size and SHA-256, and the
        /// launcher build when there is one, all read from the folder as it is now.
        /// </summary>
        Dictionary<string, object> Manifest()
        {
            var r = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(release, "release.json")));
            string game = Path.Combine(release, "game");
            var files = new List<object>();
            foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                files.Add(new Dictionary<string, object> {
                    { "path", f.Substring(game.Length + 1).Replace('\\', '/') }, { "size", new FileInfo(f).Length }, { "hash", Hash(f) } });
            r["files"] = files;
            string build = Path.Combine(release, "Launcher.exe");
            if (File.Exists(build))
                r["launcher"] = new Dictionary<string, object> { { "size", new FileInfo(build).Length }, { "hash", Hash(build) }, { "url", "/launcher" } };
            return r;
        }

        static string Hash(string file)
        {
            using (var s = File.OpenRead(file))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        static Dictionary<string, object> Body(HttpListenerRequest q)
        {
            using (var rd = new StreamReader(q.InputStream, Encoding.UTF8))
                return new JavaScriptSerializer().DeserializeObject(rd.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        static void SendFile(HttpListenerContext c, string file)
        {
            if (!File.Exists(file)) { Send(c, 404, "text/plain", "Не найдено"); return; }
            c.Response.ContentType = "application/octet-stream";
            using (var s = File.OpenRead(file))
            {
                c.Response.ContentLength64 = s.Length;
                s.CopyTo(c.Response.OutputStream);
            }
        }

        static void Send(HttpListenerContext c, int code, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = code;
            c.Response.ContentType = type + "; charset=utf-8";
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}

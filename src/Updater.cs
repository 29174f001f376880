/*
 * Keeps the game's files up to date from the server's update manifest, updates the launcher
 * itself and starts the game. One worker thread does the checking and downloading; every state or
 * progress change raises Changed, usually from that thread.
 *
 * GET /api/update answers {version, title, released, note, files: [{path, size, hash}], launcher:
 * {size, hash, url}}, hashes being SHA-256 in lower-case hex; a file is fetched from /files/path.
 * gameDir/.installed.json maps each installed file's path to its hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EvdaLin
{
    class Updater
    {
        /// <summary>
        /// The game's exe in gameDir.
        /// </summary>
        const string GameExe = "Kestrelmoor.exe";

        public event Action Changed;
        public event Action RestartForSelfUpdate;

        public Phase State;
        public string Title = "Проверка обновлений…", Detail = "", Version = "", VersionTitle = "", Note = "";
        /// <summary>
        /// Files while verifying, bytes while downloading. Released is in Unix seconds.
        /// </summary>
        public long Done, Total, Released;
        /// <summary>
        /// Bytes per second of the running download, time on pause left out.
        /// </summary>
        public double Speed;

        readonly string server, gameDir;
        readonly Stopwatch clock = new Stopwatch();
        Thread worker;
        volatile bool stop, pause;

        public Updater(string server, string gameDir)
        {
            this.server = server;
            this.gameDir = gameDir;
        }

        public bool Working { get { var w = worker; return w != null && w.IsAlive; } }
        public bool GameOnDisk { get { return File.Exists(Path.Combine(gameDir, GameExe)); } }

        /// <summary>
        /// Stops a worker still running, then starts a new one. full hashes every file on disk
        /// instead of trusting the marker.
        /// </summary>
        public void Start(bool full)
        {
            var old = worker;
            Stop();
            if (old != null && old != Thread.CurrentThread) old.Join();
            stop = pause = false;
            worker = new Thread(() => Run(full)) { IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// The worker ends as Stopped at its next step; with no worker nothing changes.
        /// </summary>
        public void Stop() { if (Working) stop = true; }
        public void Pause() { if (State == Phase.Downloading) pause = true; }
        public void Resume() { pause = false; }

        void Run(bool full)
        {
            try { Check(full); }
            catch (Exception e) { Set(Phase.Error, "Ошибка обновления", e.Message); }
        }

        void Check(bool full)
        {
            Set(Phase.Checking, "Проверка обновлений…", "");
            Dictionary<string, object> r;
            int code = Net.Call("GET", server + "/api/update", null, null, out r);
            if (code == 0) { Set(Phase.Offline, "Нет связи с сервером", ""); return; }
            if (code != 200) { Set(Phase.Error, "Ошибка обновления", Net.Err(code, r)); return; }
            Version = Net.S(r, "version"); VersionTitle = Net.S(r, "title"); Released = Net.N(r, "released"); Note = Net.S(r, "note");
            object build;
            if (r.TryGetValue("launcher", out build) && SelfUpdate(build as Dictionary<string, object>)) return;

            var files = Net.L(r, "files");
            string markerFile = Path.Combine(gameDir, ".installed.json");
            Dictionary<string, object> known = null;
            if (!full && File.Exists(markerFile))
                try { known = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(markerFile)) as Dictionary<string, object>; } catch { }
            // Without a trusted marker every file on disk is hashed, counted in files.
            if (known == null) { Done = 0; Total = files.Count; Set(Phase.Verifying, "Проверка файлов игры…", ""); }
            var need = new List<Dictionary<string, object>>();
            foreach (var f in files)
            {
                if (stop) { Set(Phase.Stopped, "Обновление остановлено", ""); return; }
                string path = Net.S(f, "path"), file = Path.Combine(gameDir, path);
                var info = new FileInfo(file);
                bool ok = info.Exists && info.Length == Net.N(f, "size")
                    && Net.S(f, "hash") == (known != null ? Net.S(known, path) : Hash(file));
                if (!ok) need.Add(f);
                if (known == null) { Done++; Raise(); }
            }

            if (need.Count > 0)
            {
                long total = 0;
                foreach (var f in need) total += Net.N(f, "size");
                BeginDownload(total, Phase.Downloading, "Загрузка обновления…");
                foreach (var f in need)
                {
                    string path = Net.S(f, "path"), file = Path.Combine(gameDir, path);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    if (!FetchChecked("/files/" + Uri.EscapeUriString(path), file + ".part", Net.S(f, "hash"), "Файл повреждён при загрузке: " + path)) return;
                    File.Delete(file);
                    File.Move(file + ".part", file);
                }
            }

            var marker = new Dictionary<string, object>();
            foreach (var f in files) marker[Net.S(f, "path")] = Net.S(f, "hash");
            Directory.CreateDirectory(gameDir);
            File.WriteAllText(markerFile, new JavaScriptSerializer().Serialize(marker));
            Set(Phase.Ready, "Игра готова к запуску", "У вас последняя версия");
        }

        /// <summary>
        /// Replaces the running exe with the server's launcher build when the two differ, starts
        /// the new one with the same arguments and raises RestartForSelfUpdate. False when the
        /// build is the running one, so the game check goes on.
        /// </summary>
        bool SelfUpdate(Dictionary<string, object> build)
        {
            string exe = typeof(Updater).Assembly.Location, hash = Net.S(build, "hash");
            if (hash.Length == 0 || hash == Hash(exe)) return false;
            BeginDownload(Net.N(build, "size"), Phase.SelfUpdate, "Обновление лаунчера…");
            if (!FetchChecked(Net.S(build, "url"), exe + ".new", hash, "Сборка лаунчера повреждена при загрузке")) return true;
            File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
            string[] args = Environment.GetCommandLineArgs();
            var line = new StringBuilder();
            for (int i = 1; i < args.Length; i++) line.Append(i > 1 ? " \"" : "\"").Append(args[i]).Append('"');
            Process.Start(exe, line.ToString());
            var h = RestartForSelfUpdate;
            if (h != null) h();
            return true;
        }

        void BeginDownload(long total, Phase state, string title)
        {
            Done = 0; Total = total; Speed = 0;
            clock.Restart();
            Set(state, title, "");
        }

        /// <summary>
        /// Fetches the server's path into the temporary file and checks its hash. False, with the
        /// state set to Stopped or Error, when it was stopped or did not match.
        /// </summary>
        bool FetchChecked(string path, string temp, string hash, string damaged)
        {
            string got = Fetch(server + path, temp);
            if (got == null) { Set(Phase.Stopped, "Обновление остановлено", ""); return false; }
            if (got == hash) return true;
            File.Delete(temp);
            Set(Phase.Error, "Ошибка обновления", damaged);
            return false;
        }

        /// <summary>
        /// Downloads url into file, adding to Done and Speed as it goes, and returns the SHA-256
        /// of what arrived, or null when Stop() ended it. Pause() holds it between chunks.
        /// </summary>
        string Fetch(string url, string file)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            using (var resp = req.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(file))
            using (var sha = SHA256.Create())
            {
                var buf = new byte[65536];
                while (true)
                {
                    if (pause && !stop)
                    {
                        Phase was = State;
                        clock.Stop();
                        Set(Phase.Paused, Title, Detail);
                        while (pause && !stop) Thread.Sleep(50);
                        clock.Start();
                        Set(was, Title, Detail);
                    }
                    if (stop) return null;
                    int n = src.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    dst.Write(buf, 0, n);
                    sha.TransformBlock(buf, 0, n, null, 0);
                    Done += n;
                    Speed = Done / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    Raise();
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Starts the game's exe in gameDir with the session token and the player's settings.
        /// Null on success, else a short message for the status bar.
        /// </summary>
        public string Launch(Settings cfg)
        {
            string exe = Path.Combine(gameDir, GameExe);
            if (!File.Exists(exe)) return "Игра не найдена: проверьте файлы";
            string args = string.Format("-token \"{0}\" -width {1} -height {2} -fullscreen {3} -low {4}",
                cfg.Token, cfg.ResX, cfg.ResY, cfg.Fullscreen ? 1 : 0, cfg.LowQuality ? 1 : 0);
            try { Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = gameDir, UseShellExecute = false }); }
            catch { return "Не удалось запустить игру"; }
            return null;
        }

        /// <summary>
        /// 1536 gives "1,5 КБ".
        /// </summary>
        public static string Size(long bytes)
        {
            string[] units = { "Б", "КБ", "МБ", "ГБ" };
            double v = bytes;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(u == 0 ? "0" : "0.#", new CultureInfo("ru-RU")) + " " + units[u];
        }

        static string Hash(string file)
        {
            using (var s = File.OpenRead(file))
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(s));
        }

        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        void Set(Phase state, string title, string detail)
        {
            State = state; Title = title; Detail = detail;
            Raise();
        }

        void Raise()
        {
            var h = Changed;
            if (h != null) h();
        }
    }
}

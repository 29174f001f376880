/*
 * Starts the launcher and holds what the whole program shares: its own folder, the game server's
 * address and opening pages in the browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace EvdaLin
{
    static class Program
    {
        /// <summary>
        /// The launcher's own folder: settings and server.txt sit here, the game in Root/game.
        /// </summary>
        public static readonly string Root = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        [STAThread]
        static void Main(string[] args)
        {
            // Left behind by a self-update, once the old launcher has exited.
            try { File.Delete(typeof(Program).Assembly.Location + ".old"); } catch { }
            new Application().Run(new LauncherWindow(args).Win);
        }

        /// <summary>
        /// The built-in server, unless the first line of server.txt beside the exe names another.
        /// </summary>
        public static string ServerUrl()
        {
            try
            {
                string file = Path.Combine(Root, "server.txt");
                if (File.Exists(file))
                {
                    string[] lines = File.ReadAllLines(file);
                    string url = lines.Length > 0 ? lines[0].Trim().TrimEnd('/') : "";
                    if (url.Length > 0) return url;
                }
            }
            catch { }
            return "https://game.kestrelmoor.example";
        }

        /// <summary>
        /// Opens a page in the default browser; a failure is swallowed.
        /// </summary>
        public static void Open(string url)
        {
            try { Process.Start(url); } catch { }
        }
    }
}

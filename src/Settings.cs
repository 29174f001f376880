/*
 * The player's settings, kept as JSON in settings.json beside the exe.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace EvdaLin
{
    class Settings
    {
        public string Token = "", Nick = "";
        /// <summary>
        /// The login dialog's "remember me": with it off, the token is not written to disk.
        /// </summary>
        public bool Remember = true;
        public bool Fullscreen = true, LowQuality, CloseOnPlay;
        public int ResX = 1920, ResY = 1080;

        static string FilePath { get { return Path.Combine(Program.Root, "settings.json"); } }

        /// <summary>
        /// Defaults when the file is missing or broken.
        /// </summary>
        public static Settings Load()
        {
            try
            {
                var s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath));
                if (s != null)
                {
                    s.Token = s.Token ?? ""; s.Nick = s.Nick ?? "";
                    return s;
                }
            }
            catch { }
            return new Settings();
        }

        public void Save()
        {
            string token = Token;
            try
            {
                if (!Remember) Token = "";
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
            }
            catch { }
            finally { Token = token; }
        }
    }
}

/*
 * Checks two things: that Program.ServerUrl reads the server address from server.txt under
 * Program.Root and falls back to a built-in address when that file is absent, and that the
 * launcher view embedded as the "Launcher.xaml" resource declares every named element with the
 * expected element type and a set of resource keys. The server test writes a real file, so its
 * finally block deletes it even when an assertion fails.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace EvdaLin.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ServerUrlFollowsServerTxtElseDefault()
        {
            // The file goes into Program.Root, the folder ServerUrl reads it from.
            string file = Path.Combine(Program.Root, "server.txt");
            try
            {
                File.WriteAllText(file, "http://127.0.0.1:8080/\nignored\n");
                Assert.Equal("http://127.0.0.1:8080", Program.ServerUrl());
                // Deleting the file here lets the same test check the fallback address.
                File.Delete(file);
                Assert.Equal("https://game.kestrelmoor.example", Program.ServerUrl());
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// LauncherWindow casts each of these by name at start; a missing one stops the launcher.
        /// </summary>
        [Fact]
        public void ViewHoldsEveryNamedElementWithItsType()
        {
            XDocument view;
            using (var s = typeof(Updater).Assembly.GetManifestResourceStream("Launcher.xaml")) view = XDocument.Load(s);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Maps each x:Name to its element's local name; ToDictionary throws on a repeated key,
            // so two elements sharing an x:Name fail the test here.
            var named = view.Descendants().Where(e => e.Attribute(x + "Name") != null)
                .ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
            // Each entry reads "Type: name name ...", and is split at the colon into the expected
            // type and its names.
            string[] expected = {
                "Canvas: Root Home", "Grid: Outer LoginOverlay VersionInfo", "Image: Bg", "Rectangle: Dimmer UpdBanner",
                "Path: IcoGear WinMaxIco BarPauseIco PlayIco ProfActionIco Bars", "Ellipse: StatusDot", "Run: StatusWord",
                "Border: PlayMenu PageNews PageUpdates PageSettings BarFill",
                "Button: WinMin WinMax WinClose Play PlayMore BarPause BarCancel ProfSub ProfAction LoginGo LoginClose"
                    + " MenuCheck MenuFolder MenuSite MenuRules AllNews NewsOnSite UpdCheck UpdFolder SetFolder SetRepair SetSite SetRules LinkRules",
                "RadioButton: NavHome NavNews NavUpdates NavSettings TabLogin TabReg", "TextBox: InNick", "PasswordBox: InPass InPass2",
                "CheckBox: ChkRemember ChkRules SetFull SetLow SetClose SetRemember",
                "StackPanel: SpeedBox UpdList UpdFull NewsList NewsFull RegExtra", "WrapPanel: ResPanel",
                "TextBlock: BarTitle BarSize BarSpeed VersionText UpdTitle UpdBigVersion UpdDate UpdLocal PlayText PlayersText"
                    + " SetPath SetAbout ProfName ProfSubText LoginTitle LoginGoText LoginErr",
            };
            foreach (var line in expected)
            {
                string[] parts = line.Split(':');
                // RemoveEmptyEntries drops the empty piece left by the space after the colon.
                foreach (var name in parts[1].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                    Assert.Equal(name + "=" + parts[0], name + "=" + (named.ContainsKey(name) ? named[name] : "missing"));
            }
            // Casting a missing attribute to string gives null, so the filter keeps only elements
            // that carry an x:Key.
            var keys = view.Descendants().Select(e => (string)e.Attribute(x + "Key")).Where(k => k != null).ToList();
            // Only presence is checked, not what kind of resource each key names.
            foreach (var key in new[] { "Ink", "Red", "Green", "Dim", "PanelLine", "PurpleLight", "T", "TSemi", "Pill" })
                Assert.Contains(key, keys);
        }
    }
}

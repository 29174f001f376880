/*
 * Drives Updater end to end against a StandInServer on a free local port, which serves a release
 * folder built in the constructor: release.json plus two files of seeded random bytes under game/.
 * xUnit makes a fresh instance per test, so every test gets its own temp folders, server and
 * Updater, which Dispose removes. The Changed handler records each new phase into seen and fires
 * onDownload once when downloading begins, letting tests pause, stop or alter the release at a
 * known point. Run clears the record, starts the updater and waits until Working turns false; Seen
 * joins the record for comparing whole phase sequences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

namespace EvdaLin.Tests
{
    /// <summary>
    /// The Updater against the stand-in server serving a release made in a temp folder. Pause and
    /// stop come from the Changed event, so no test depends on timing.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// release is the folder the server serves, gameDir is where Updater installs.
        /// </summary>
        readonly string release = Help.TempDir(), gameDir = Help.TempDir(), server;
        readonly StandInServer stub;
        readonly Updater upd;
        /// <summary>
        /// Changed fires on the worker while tests read on their own thread, so every access to
        /// seen takes its lock.
        /// </summary>
        readonly List<Phase> seen = new List<Phase>();
        /// <summary>
        /// Runs once, on the worker, the first time the download starts.
        /// </summary>
        Action onDownload;

        public UpdaterTests()
        {
            File.WriteAllText(Path.Combine(release, "release.json"),
                "{\"version\": \"2026.12.01-1200\", \"title\": \"1.4 (тест)\", \"released\": 1796126400, \"note\": \"Новые замки; Быстрее вход\"}");
            Directory.CreateDirectory(Path.Combine(release, "game", "data"));
            // The two files total 150000 + 400000 = 550000 bytes, the Total a fresh install
            // expects.
            Publish("Kestrelmoor.exe", 1, 150000);
            Publish("data/world.pak", 2, 400000);
            int port = Help.FreePort();
            stub = new StandInServer(port, release);
            server = "http://127.0.0.1:" + port;
            upd = new Updater(server, gameDir);
            upd.Changed += () =>
            {
                // Repeats of the same State are collapsed, so the many progress events while
                // downloading add a single entry.
                lock (seen) if (seen.Count == 0 || seen[seen.Count - 1] != upd.State) seen.Add(upd.State);
                // Clearing the field before calling the local copy makes the action run once
                // although Changed keeps firing during the download.
                var once = onDownload;
                if (upd.State == Phase.Downloading && once != null) { onDownload = null; once(); }
            };
        }

        public void Dispose()
        {
            stub.Dispose();
            Directory.Delete(release, true);
            Directory.Delete(gameDir, true);
        }

        void Publish(string path, int seed, int size)
        {
            var data = new byte[size];
            // The same seed always gives the same bytes, so republishing with another seed changes
            // the content but keeps the size.
            new Random(seed).NextBytes(data);
            File.WriteAllBytes(Path.Combine(release, "game", path), data);
        }

        void Run(bool full)
        {
            lock (seen) seen.Clear();
            upd.Start(full);
            Help.Until(() => !upd.Working);
        }

        string Seen() { lock (seen) return string.Join(" ", seen); }

        void AssertInstalled()
        {
            Assert.Equal(Phase.Ready, upd.State);
            foreach (var path in new[] { "Kestrelmoor.exe", "data/world.pak" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(release, "game", path)), File.ReadAllBytes(Path.Combine(gameDir, path)));
        }

        [Fact]
        public void FreshInstallFetchesEverythingThenNothing()
        {
            Run(false);
            AssertInstalled();
            Assert.Equal("Checking Verifying Downloading Ready", Seen());
            Assert.Equal(550000, upd.Total);
            Assert.True(File.Exists(Path.Combine(gameDir, ".installed.json")));
            Assert.True(upd.GameOnDisk);
            Assert.Equal("2026.12.01-1200 1.4 (тест) 1796126400 Новые замки; Быстрее вход",
                string.Join(" ", upd.Version, upd.VersionTitle, upd.Released, upd.Note));
            // With everything installed, the second start goes from Checking straight to Ready.
            Run(false);
            Assert.Equal("Checking Ready", Seen());
        }

        [Fact]
        public void FileChangedOnServerIsFetchedNextStart()
        {
            Run(false);
            Publish("data/world.pak", 3, 400000);
            Run(false);
            Assert.Contains("Downloading", Seen());
            // Only the changed file is fetched, so Total is its 400000 bytes alone.
            Assert.Equal(400000, upd.Total);
            AssertInstalled();
        }

        [Fact]
        public void DamagedFileIsFoundOnlyByRepair()
        {
            Run(false);
            string file = Path.Combine(gameDir, "data", "world.pak");
            var damaged = File.ReadAllBytes(file);
            // Flipping one byte at offset 1000 keeps the size the same; the ordinary start that
            // follows does not detect it.
            damaged[1000] ^= 0xFF;
            File.WriteAllBytes(file, damaged);
            Run(false);
            Assert.DoesNotContain("Downloading", Seen());
            // Repair's path.
            File.Delete(Path.Combine(gameDir, ".installed.json"));
            // A full run without the marker verifies again and refetches just the damaged file,
            // 400000 bytes.
            Run(true);
            Assert.Equal("Checking Verifying Downloading Ready", Seen());
            Assert.Equal(400000, upd.Total);
            AssertInstalled();
        }

        [Fact]
        public void StopEndsTheDownloadAndALaterStartCompletes()
        {
            // Stop is called inside Changed as downloading begins, so the run ends Stopped, short
            // of Total and without the marker.
            onDownload = () => upd.Stop();
            Run(false);
            Assert.Equal(Phase.Stopped, upd.State);
            Assert.True(upd.Done < upd.Total);
            Assert.False(File.Exists(Path.Combine(gameDir, ".installed.json")));
            Run(false);
            AssertInstalled();
        }

        [Fact]
        public void PauseHoldsTheDownloadUntilResume()
        {
            onDownload = () => upd.Pause();
            upd.Start(false);
            Help.Until(() => upd.State == Phase.Paused);
            long done = upd.Done;
            // Done must not move over 300 ms while paused, and Working stays true because the
            // paused run has not ended.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(done, upd.Done);
            Assert.True(upd.Working);
            Assert.True(done < upd.Total);
            upd.Resume();
            Help.Until(() => !upd.Working);
            AssertInstalled();
            Assert.Equal(upd.Total, upd.Done);
        }

        [Fact]
        public void UnreachableServerEndsOffline()
        {
            // Nothing listens on a freshly found free port, so the connection fails.
            var offline = new Updater("http://127.0.0.1:" + Help.FreePort(), gameDir);
            offline.Start(false);
            Help.Until(() => !offline.Working);
            Assert.Equal(Phase.Offline, offline.State);
            Assert.Equal("Нет связи с сервером", offline.Title);
        }

        [Fact]
        public void ServedFileThatDoesNotMatchItsHashEndsInError()
        {
            // The manifest is already read when the download starts; the file changes under it.
            onDownload = () => Publish("data/world.pak", 4, 400000);
            // Seed 4 changes world.pak after the manifest was read, so the served bytes no longer
            // match the hash being checked.
            Run(false);
            Assert.Equal(Phase.Error, upd.State);
            Assert.Contains("data/world.pak", upd.Detail);
            // The mismatched file is not left in gameDir, and no marker is written.
            Assert.False(File.Exists(Path.Combine(gameDir, "data", "world.pak")));
            Assert.False(File.Exists(Path.Combine(gameDir, ".installed.json")));
        }

        [Fact]
        public void SizeUsesRussianUnits()
        {
            // 500 stays in bytes; 1536 / 1024 = 1.5 with a decimal comma; 3822520320 / 1024³ ≈
            // 3.56, shown as 3,6.
            Assert.Equal("500 Б", Updater.Size(500));
            Assert.Equal("1,5 КБ", Updater.Size(1536));
            Assert.Equal("3,6 ГБ", Updater.Size(3822520320));
        }

        [Fact]
        public void LaunchPassesTokenAndSettingsToTheGame()
        {
            // With no game exe in gameDir, Launch returns a non-null result; once the exe is
            // present it returns null.
            Assert.NotNull(upd.Launch(new Settings()));
            File.Copy(Path.Combine(Program.Root, "Kestrelmoor.exe"), Path.Combine(gameDir, "Kestrelmoor.exe"));
            var cfg = new Settings { Token = "tok123", ResX = 1280, ResY = 720, Fullscreen = false, LowQuality = true };
            Assert.Null(upd.Launch(cfg));
            string args = Path.Combine(gameDir, "args.txt");
            // The game writes args.txt after Launch returns, so the test waits for "-low", the
            // last argument, to appear.
            Help.Until(() => File.Exists(args) && File.ReadAllText(args).Contains("-low"));
            // Token, ResX and ResY pass through as values, Fullscreen false becomes 0 and
            // LowQuality true becomes 1.
            Assert.Equal("-token tok123 -width 1280 -height 720 -fullscreen 0 -low 1", string.Join(" ", File.ReadAllLines(args)));
        }

        [Fact]
        public void DifferentLauncherBuildReplacesTheExeAndRestarts()
        {
            // exe is the file holding Updater, which the self-update replaces; started is args.txt
            // beside it, written when the new build runs.
            string exe = typeof(Updater).Assembly.Location, started = Path.Combine(Path.GetDirectoryName(exe), "args.txt");
            // Any other exe will do as the new build: the stand-in game's, which leaves args.txt.
            File.Copy(Path.Combine(Program.Root, "Kestrelmoor.exe"), Path.Combine(release, "Launcher.exe"));
            bool restarted = false;
            upd.RestartForSelfUpdate += () => restarted = true;
            try
            {
                Run(false);
                Assert.True(restarted);
                Assert.Equal(Phase.SelfUpdate, upd.State);
                // The running assembly's file now holds the served bytes.
                Assert.Equal(File.ReadAllBytes(Path.Combine(release, "Launcher.exe")), File.ReadAllBytes(exe));
                Help.Until(() => File.Exists(started));
            }
            finally
            {
                // The replaced build was kept as exe + ".old"; moving it back restores the real
                // assembly for the other tests.
                if (File.Exists(exe + ".old")) { File.Delete(exe); File.Move(exe + ".old", exe); }
                File.Delete(started);
            }
        }

        [Fact]
        public void SameLauncherBuildIsLeftAlone()
        {
            string exe = typeof(Updater).Assembly.Location;
            // A byte-identical Launcher.exe triggers no restart, leaves no .old file, and the game
            // install proceeds as usual.
            File.Copy(exe, Path.Combine(release, "Launcher.exe"));
            bool restarted = false;
            upd.RestartForSelfUpdate += () => restarted = true;
            Run(false);
            Assert.False(restarted);
            AssertInstalled();
            Assert.False(File.Exists(exe + ".old"));
        }
    }
}

/*
 * Tests Net.Call and its reply helpers against a StandInServer on a free loopback port, and tests
 * Settings' save and load through settings.json. xUnit builds a new NetTests for each test, so
 * each test gets its own server with no accounts or sessions, and Dispose closes it. The reply
 * helpers N, S, L and Err are checked on the dictionaries Call fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Stubs;
using Xunit;

namespace EvdaLin.Tests
{
    /// <summary>
    /// Net and Settings as LauncherWindow calls them, against the stand-in server.
    /// </summary>
    public class NetTests : IDisposable
    {
        readonly string server;
        readonly StandInServer stub;

        public NetTests()
        {
            int port = Help.FreePort();
            // With no release folder, /api/update and /files/ fall through to the API's 404
            // branch, so only the account, news and status calls are tested here.
            stub = new StandInServer(port, null);
            server = "http://127.0.0.1:" + port;
        }

        public void Dispose() { stub.Dispose(); }

        /// <summary>
        /// Register and login take the same JSON body and both answer with a new token, so one
        /// helper serves both.
        /// </summary>
        int Auth(string path, string nick, string password, out Dictionary<string, object> r)
        {
            return Net.Call("POST", server + path, new Dictionary<string, object> { { "nick", nick }, { "password", password } }, null, out r);
        }

        [Fact]
        public void StatusCountsPlayersOnline()
        {
            Dictionary<string, object> r;
            Assert.Equal(200, Net.Call("GET", server + "/api/status", null, null, out r));
            // The server is new for this test, so no session exists yet; registering opens one,
            // which is why online becomes 1 without a login.
            Assert.Equal(0, Net.N(r, "online"));
            Auth("/api/register", "Lord_One", "secret1", out r);
            Net.Call("GET", server + "/api/status", null, null, out r);
            Assert.Equal(1, Net.N(r, "online"));
        }

        [Fact]
        public void NewsComeNewestFirstWithinTheLimit()
        {
            Dictionary<string, object> r;
            Assert.Equal(200, Net.Call("GET", server + "/api/news?limit=2", null, null, out r));
            var news = Net.L(r, "news");
            Assert.Equal(2, news.Count);
            Assert.True(Net.N(news[0], "ts") > Net.N(news[1], "ts"));
            Assert.NotEqual("", Net.S(news[0], "title"));
        }

        [Fact]
        public void RegisterLoginMeLogout()
        {
            Dictionary<string, object> r;
            Assert.Equal(200, Auth("/api/register", "Lord_Two", "secret2", out r));
            Assert.Equal(200, Auth("/api/login", "Lord_Two", "secret2", out r));
            string token = Net.S(r, "token");
            Assert.Equal("Lord_Two", Net.S(r, "nick"));
            Assert.Equal(200, Net.Call("GET", server + "/api/me", null, token, out r));
            Assert.Equal("Lord_Two", Net.S(r, "nick"));
            Assert.Equal(1, Net.N(r, "level"));
            // A POST with a null body is sent with ContentLength 0 by Call.
            Assert.Equal(200, Net.Call("POST", server + "/api/logout", null, token, out r));
            Assert.Equal(401, Net.Call("GET", server + "/api/me", null, token, out r));
        }

        [Fact]
        public void RefusalsShowTheServersText()
        {
            Dictionary<string, object> r;
            Auth("/api/register", "Lord_Three", "secret3", out r);
            Assert.Equal(401, Auth("/api/login", "Lord_Three", "wrong!", out r));
            Assert.Equal("Неверный ник или пароль", Net.Err(401, r));
            Assert.Equal(409, Auth("/api/register", "lord_three", "secret3", out r));
            Assert.Equal("Этот ник уже занят", Net.Err(409, r));
            Assert.Equal("Ошибка сервера (502)", Net.Err(502, new Dictionary<string, object>()));
        }

        [Fact]
        public void UnreachableServerGivesZero()
        {
            Dictionary<string, object> r;
            // The port was just released, so the connection is refused, the WebException carries
            // no reply and Call returns 0.
            int code = Net.Call("GET", "http://127.0.0.1:" + Help.FreePort() + "/api/status", null, null, out r);
            Assert.Equal(0, code);
            Assert.Equal("Нет связи с сервером", Net.Err(code, r));
        }

        [Fact]
        public void SettingsSurviveSaveAndLoadButTheTokenOnlyWhenRemembered()
        {
            string file = Path.Combine(Program.Root, "settings.json");
            try
            {
                // The broken JSON makes Load catch and fall back to defaults, hence ResX 1920.
                File.WriteAllText(file, "{broken");
                Assert.Equal(1920, Settings.Load().ResX);
                var cfg = new Settings { Token = "abc", Nick = "Lord", ResX = 1280, ResY = 720, Fullscreen = false, LowQuality = true, CloseOnPlay = true };
                cfg.Save();
                var back = Settings.Load();
                Assert.Equal(new object[] { "abc", "Lord", 1280, 720, false, true, true, true },
                    new object[] { back.Token, back.Nick, back.ResX, back.ResY, back.Fullscreen, back.LowQuality, back.CloseOnPlay, back.Remember });
                cfg.Remember = false;
                cfg.Save();
                // Save blanks Token only while writing and restores it afterwards.
                Assert.Equal("abc", cfg.Token);
                back = Settings.Load();
                Assert.Equal("", back.Token);
                Assert.False(back.Remember);
            }
            finally { File.Delete(file); }
        }
    }
}

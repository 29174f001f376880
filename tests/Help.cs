using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share the launcher's folder (settings, server.txt, its own exe): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdaLin.Tests
{
    static class Help
    {
        /// <summary>
        /// A port on this machine that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Waits for what another thread or process does; a minute is far more than it needs.
        /// </summary>
        public static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out");
                Thread.Sleep(20);
            }
        }
    }
}

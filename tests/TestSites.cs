using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace AlnoTro.Tests
{
    // The tests' shared helper: free loopback ports, and stubs/Sites started once in this process with
    // ALNOTRO_SITES pointing at it.
    public static class TestSites
    {
        private static string url;

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Start()
        {
            lock (typeof(TestSites))
            {
                if (url == null)
                {
                    url = "http://127.0.0.1:" + FreePort();
                    Stubs.Sites.Program.Create(new[] { "--urls", url }, Path.Combine(AppContext.BaseDirectory, "data")).StartAsync().Wait();
                    Environment.SetEnvironmentVariable("ALNOTRO_SITES", url);
                }
                return url;
            }
        }
    }
}

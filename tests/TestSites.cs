using System.Net;
using System.Net.Sockets;

namespace AlnoTro.Tests
{
    // The tests' shared helper: free loopback ports, later the stand-in sites and the console.
    public static class TestSites
    {
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}

using System.Net;
using System.Net.Sockets;

namespace Security.Tests
{
    /// <summary>Ports for the tests' listeners (linked into the adapter and UNICORN tests).</summary>
    internal static class Ports
    {
        /// <summary>A loopback port that is free now.</summary>
        public static int Free()
        {
            // Port 0 makes the system pick an unused port; stopping the probe releases it for the
            // caller's listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}

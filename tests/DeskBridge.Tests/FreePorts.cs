using System.Net;
using System.Net.Sockets;

namespace DeskBridge.Tests;

internal static class FreePorts
{
    /// <summary>
    /// The port is free only when probed. The probe is stopped so the test itself can bind it.
    /// </summary>
    public static int Tcp()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static int Udp()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}

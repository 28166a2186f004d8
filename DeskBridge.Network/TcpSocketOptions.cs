/*
 * Configures sockets for low-latency interactive traffic by turning off Nagle batching and
 * enabling TCP keep-alive with short timings.
 */
using System.Net.Sockets;
using DeskBridge.Core;

namespace DeskBridge.Network;

internal static class TcpSocketOptions
{
    public static void ApplyInteractiveDefaults(TcpClient client, IAppLogger? logger)
    {
        try
        {
            client.NoDelay = true;
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // These values are in seconds. Probing starts after 10 idle seconds and repeats every
            // 5, so with 3 retries a dead peer is noticed after roughly 10 + 5 × 3 = 25 seconds.
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 10);
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or PlatformNotSupportedException)
        {
            logger?.Warning("TCP keep-alive socket options were not applied: " + ex.Message);
        }
    }
}

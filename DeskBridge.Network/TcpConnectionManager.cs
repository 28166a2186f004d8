/*
 * Creates the primary client, the secondary server and the LAN discovery service and owns them as
 * one unit. The server receives the local device ID, all three share the same logger, and
 * discovery uses its default port.
 */
using DeskBridge.Core;

namespace DeskBridge.Network;

public sealed class TcpConnectionManager : IAsyncDisposable
{
    public TcpConnectionManager(string deviceId, IAppLogger? logger = null)
    {
        PrimaryClient = new PrimaryClient(logger);
        SecondaryServer = new SecondaryServer(deviceId, logger);
        DiscoveryService = new LanDiscoveryService(logger, LanDiscoveryService.DefaultDiscoveryPort);
    }

    public PrimaryClient PrimaryClient { get; }

    public SecondaryServer SecondaryServer { get; }

    public LanDiscoveryService DiscoveryService { get; }

    /// <summary>
    /// Disposes each component in turn, awaiting one before starting the next.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await PrimaryClient.DisposeAsync().ConfigureAwait(false);
        await SecondaryServer.DisposeAsync().ConfigureAwait(false);
        await DiscoveryService.DisposeAsync().ConfigureAwait(false);
    }
}

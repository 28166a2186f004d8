/*
 * Finds other devices on the local IPv4 network by exchanging UDP datagrams on one shared port.
 * StartAsync stores an identity, binds one UdpClient and starts two loops on it: one sends the
 * current identity as a serialized DiscoveryMessage every two seconds, and the other receives
 * datagrams, filters them and raises DeviceDiscovered. The identity is read under a lock, so
 * UpdateIdentity can change what later announcements carry while both loops run. StopAsync cancels
 * and closes the socket to end the loops, awaits them, then clears all state so StartAsync can
 * bind again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DeskBridge.Core;

namespace DeskBridge.Network;

public sealed class LanDiscoveryService : IAsyncDisposable
{
    /// <summary>
    /// Used both as the local bind port and as the destination port of announcements.
    /// </summary>
    public const int DefaultDiscoveryPort = 24801;
    private static readonly TimeSpan AnnouncementInterval = TimeSpan.FromSeconds(2);

    private readonly int _discoveryPort;
    private readonly IPAddress _announcementAddress;
    private readonly IAppLogger? _logger;

    private CancellationTokenSource? _cts;
    /// <summary>
    /// While this is null, sends are skipped and incoming packets are not filtered by own device id
    /// or group.
    /// </summary>
    private DiscoveryIdentity _identity;
    private Task? _listenTask;
    private Task? _announceTask;
    private UdpClient? _udpClient;
    private readonly object _identityLock = new();

    /// <summary>
    /// Announcements go to announcementAddress, IPAddress.Broadcast unless given.
    /// </summary>
    public LanDiscoveryService(IAppLogger? logger = null, int discoveryPort = DefaultDiscoveryPort, IPAddress? announcementAddress = null)
    {
        _logger = logger;
        _discoveryPort = discoveryPort;
        _announcementAddress = announcementAddress ?? IPAddress.Broadcast;
    }

    public event EventHandler<DeviceDiscoveredEventArgs>? DeviceDiscovered;

    /// <summary>
    /// True from StartAsync until the end of StopAsync, because it only checks whether the socket
    /// exists.
    /// </summary>
    public bool IsRunning => _udpClient is not null;

    public Task StartAsync(DiscoveryIdentity identity, CancellationToken cancellationToken = default)
    {
        // The identity is stored even when already running, so a repeated StartAsync acts as an
        // identity update and starts no second pair of loops.
        UpdateIdentity(identity);

        if (_udpClient is not null)
        {
            return Task.CompletedTask;
        }

        // Linked, so cancelling either the caller's token or calling StopAsync ends both loops.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _udpClient = CreateUdpClient(_discoveryPort);
        // _udpClient must be assigned first: each loop reads it before its first await and throws
        // if it is null.
        _listenTask = ListenLoopAsync(_cts.Token);
        _announceTask = AnnounceLoopAsync(_cts.Token);

        _logger?.Info($"LAN discovery started. port={_discoveryPort}");
        return Task.CompletedTask;
    }

    public void UpdateIdentity(DiscoveryIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_identityLock)
        {
            _identity = identity;
        }
    }

    public async Task StopAsync()
    {
        // The tasks are captured before anything is torn down so they can be awaited after
        // cancellation.
        var listenTask = _listenTask;
        var announceTask = _announceTask;

        _cts?.Cancel();
        // Closing the socket also ends a pending receive or send, which the loops and
        // IgnoreShutdownExceptionsAsync treat as shutdown.
        _udpClient?.Close();

        await IgnoreShutdownExceptionsAsync(listenTask).ConfigureAwait(false);
        await IgnoreShutdownExceptionsAsync(announceTask).ConfigureAwait(false);

        // The token source is disposed only after both loops have finished using its token. If the
        // service was never started, every field is already null and only the log line runs.
        _cts?.Dispose();
        _cts = null;
        _udpClient?.Dispose();
        _udpClient = null;
        _listenTask = null;
        _announceTask = null;

        _logger?.Info("LAN discovery stopped.");
    }

    /// <summary>
    /// Sends one extra announcement outside the loop; it does nothing when not running, and send
    /// errors reach the caller.
    /// </summary>
    public async Task AnnounceNowAsync(CancellationToken cancellationToken = default)
    {
        var udpClient = _udpClient;
        if (udpClient is null)
        {
            return;
        }

        await SendAnnouncementAsync(udpClient, cancellationToken).ConfigureAwait(false);
    }

    private static UdpClient CreateUdpClient(int port)
    {
        var udpClient = new UdpClient(AddressFamily.InterNetwork)
        {
            EnableBroadcast = true
        };
        // ReuseAddress is set before Bind so more than one process on the machine can bind the
        // same port; binding to Any receives on every IPv4 interface.
        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        return udpClient;
    }

    private async Task ListenLoopAsync(CancellationToken cancellationToken)
    {
        var udpClient = _udpClient ?? throw new InvalidOperationException("Discovery is not started.");

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await udpClient.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                await HandleDatagramAsync(udpClient, result, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                _logger?.Warning($"LAN discovery receive failed: {ex.Message}");
            }
        }
    }

    private async Task AnnounceLoopAsync(CancellationToken cancellationToken)
    {
        var udpClient = _udpClient ?? throw new InvalidOperationException("Discovery is not started.");

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await SendAnnouncementAsync(udpClient, cancellationToken).ConfigureAwait(false);
                // The delay follows the send, so the first announcement goes out at once. A failed
                // send waits the same interval before the next try.
                await Task.Delay(AnnouncementInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                _logger?.Warning($"LAN discovery announce failed: {ex.Message}");
                // SuppressThrowing lets a cancellation during this wait finish quietly; the while
                // condition then ends the loop.
                await Task.Delay(AnnouncementInterval, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }
    }

    private async Task SendAnnouncementAsync(UdpClient udpClient, CancellationToken cancellationToken)
    {
        // The destination is the configured address on the same port that listeners bind, so peers
        // running this service receive it.
        await SendAnnouncementAsync(
            udpClient,
            new IPEndPoint(_announcementAddress, _discoveryPort),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task SendAnnouncementAsync(
        UdpClient udpClient,
        IPEndPoint endpoint,
        CancellationToken cancellationToken)
    {
        // The identity is read once so the packet reflects a single identity even if
        // UpdateIdentity runs concurrently.
        var identity = GetIdentity();
        if (identity is null)
        {
            return;
        }

        var message = DiscoveryMessage.FromIdentity(identity);
        var packet = DiscoveryPacketSerializer.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(packet);
        await udpClient.SendAsync(bytes, endpoint, cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleDatagramAsync(
        UdpClient udpClient,
        UdpReceiveResult result,
        CancellationToken cancellationToken)
    {
        DiscoveryMessage message;
        try
        {
            // Bytes are decoded as UTF-8, matching the encoding used when sending.
            message = DiscoveryPacketSerializer.Deserialize(Encoding.UTF8.GetString(result.Buffer));
        }
        catch (Exception ex) when (ex is ArgumentException or System.Text.Json.JsonException)
        {
            _logger?.Warning($"Ignored invalid discovery packet from {result.RemoteEndPoint}: {ex.Message}");
            return;
        }

        // Only packets with this exact protocol name, version 1 and a non-blank device id are
        // accepted.
        if (!string.Equals(message.Protocol, "DeskBridge.Discovery", StringComparison.Ordinal) ||
            message.Version != 1 ||
            string.IsNullOrWhiteSpace(message.DeviceId))
        {
            return;
        }

        var localIdentity = GetIdentity();
        // Broadcasts also reach the sender's own socket, so packets carrying the local device id
        // are dropped.
        if (localIdentity is not null && string.Equals(localIdentity.DeviceId, message.DeviceId, StringComparison.Ordinal))
        {
            return;
        }

        // A missing group counts as an empty string, so a local group of "" matches a packet
        // without one.
        if (localIdentity is not null &&
            !string.Equals(localIdentity.ConnectionGroupId, message.ConnectionGroupId ?? "", StringComparison.Ordinal))
        {
            // A device from a different connection group is not reported.
            return;
        }

        // The IP address comes from the datagram's source endpoint, not from the packet; a blank
        // name falls back to the device id, and LastSeenAt is the local time of receipt.
        var device = new DiscoveredDevice
        {
            DeviceId = message.DeviceId,
            DeviceName = string.IsNullOrWhiteSpace(message.DeviceName) ? message.DeviceId : message.DeviceName,
            Role = message.Role,
            IpAddress = result.RemoteEndPoint.Address.ToString(),
            TcpPort = message.TcpPort,
            ConnectionGroupId = message.ConnectionGroupId ?? "",
            LastSeenAt = DateTimeOffset.Now
        };

        // Handlers run on the listen loop, so the next receive waits until they return.
        DeviceDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs(device));
    }

    private DiscoveryIdentity? GetIdentity()
    {
        lock (_identityLock)
        {
            return _identity;
        }
    }

    /// <summary>
    /// Only cancellation, disposal and socket exceptions are swallowed; any other fault of a loop
    /// propagates out of StopAsync.
    /// </summary>
    private static async Task IgnoreShutdownExceptionsAsync(Task? task)
    {
        if (task is null)
        {
            return;
        }

        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
    }

    /// <summary>
    /// Disposal is the same as stopping.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}

using System.Net.Sockets;
using DeskBridge.Core;

namespace DeskBridge.Network;

/// <summary>
/// The primary's end of the link to one SecondaryServer. A connection counts as connected only
/// after VerifyConnectionAsync got an accepted Pong.
/// </summary>
public sealed class PrimaryClient : IAsyncDisposable
{
    private readonly IAppLogger? _logger;
    private readonly object _sync = new();
    private TcpClient? _client;
    private PacketSender? _sender;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;

    public PrimaryClient(IAppLogger? logger = null)
    {
        _logger = logger;
    }

    public bool IsConnected => _sender is not null;

    public string? RemoteDeviceId { get; private set; }

    /// <summary>
    /// Given the Ping and the accepted Pong, returns the key for the packets after the handshake, or
    /// null to send them unencrypted. The server's EncryptionKeyFactory must give the same key.
    /// </summary>
    public Func<InputPacket, InputPacket, byte[]?>? EncryptionKeyFactory { get; set; }

    public event EventHandler<PacketReceivedEventArgs>? PacketReceived;

    public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;

    /// <summary>
    /// Opens the TCP connection and drops any earlier one. Socket errors reach the caller.
    /// </summary>
    public async Task ConnectAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        await DisconnectAsync().ConfigureAwait(false);

        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        TcpSocketOptions.ApplyInteractiveDefaults(client, _logger);
        lock (_sync)
        {
            _client = client;
        }

        _logger?.Info($"Primary client connected to {host}:{port}");
    }

    /// <summary>
    /// Sends the Ping and waits up to timeout for an accepted Pong. Without one the connection is
    /// closed and false is returned.
    /// </summary>
    public async Task<bool> VerifyConnectionAsync(string deviceId, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var client = _client ?? throw new InvalidOperationException("Not connected.");
        var stream = client.GetStream();
        var ping = new InputPacket { Type = PacketType.Ping, SourceDeviceId = deviceId };
        InputPacket? pong = null;
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            await PacketSender.WriteHandshakeAsync(stream, ping, timeoutCts.Token).ConfigureAwait(false);
            pong = await PacketSender.ReadAsync(stream, null, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.Warning($"Connection verification failed: {ex.Message}");
        }

        if (pong is not { Type: PacketType.Pong, PairingAccepted: true })
        {
            CloseConnection(client, "未接続");
            return false;
        }

        var key = EncryptionKeyFactory?.Invoke(ping, pong);
        RemoteDeviceId = pong.SourceDeviceId;
        _receiveCts = new CancellationTokenSource();
        _sender = new PacketSender(stream, key);
        _receiveTask = ReceiveLoopAsync(client, stream, key, _receiveCts.Token);
        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(true, $"接続中: {RemoteDeviceId}", RemoteDeviceId));
        return true;
    }

    public async Task SendAsync(InputPacket packet, CancellationToken cancellationToken = default)
    {
        var client = _client;
        var sender = _sender;
        if (client is null || sender is null)
        {
            throw new InvalidOperationException("Not connected.");
        }

        try
        {
            await sender.SendAsync(packet, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.Warning($"Failed to send packet to secondary: {packet.Type}: {ex.Message}");
            if (sender.IsStreamPoisoned)
            {
                CloseConnection(client, "切断しました: 接続先への送信に失敗しました。");
            }

            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        var client = _client;
        var receiveCts = _receiveCts;
        var receiveTask = _receiveTask;
        _receiveCts = null;
        _receiveTask = null;

        receiveCts?.Cancel();
        if (client is not null)
        {
            CloseConnection(client, "切断しました");
        }

        if (receiveTask is not null)
        {
            await receiveTask.ConfigureAwait(false);
        }

        receiveCts?.Dispose();
    }

    private async Task ReceiveLoopAsync(TcpClient client, Stream stream, byte[]? key, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var packet = await PacketSender.ReadAsync(stream, key, cancellationToken).ConfigureAwait(false);
                PacketReceived?.Invoke(this, new PacketReceivedEventArgs(packet, RemoteDeviceId));
            }
        }
        catch (Exception ex)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                _logger?.Warning($"Primary client receive ended: {ex.Message}");
            }
        }
        finally
        {
            CloseConnection(client, "切断しました");
        }
    }

    /// <summary>
    /// Only the first close of the current connection is reported.
    /// </summary>
    private void CloseConnection(TcpClient client, string message)
    {
        lock (_sync)
        {
            if (_client != client)
            {
                return;
            }

            _client = null;
            _sender = null;
        }

        client.Close();
        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(false, message, RemoteDeviceId));
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }
}

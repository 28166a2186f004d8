/*
 * Runs a TCP listener that accepts incoming connections and sends outgoing packets to verified
 * clients, which can be looked up by device ID. StartAsync opens the listener and starts a
 * background accept loop. That loop tunes each socket and hands it to HandleClientAsync without
 * awaiting it. The send methods pick senders from the verified collections under a single lock,
 * and a failed send can drop the sender's connection through RemoveVerifiedSender. StopAsync
 * cancels the loop, closes the tracked sockets and clears all state, after which StartAsync can
 * run again.
 */
using System.Net;
using System.Net.Sockets;
using DeskBridge.Core;

namespace DeskBridge.Network;

public sealed partial class SecondaryServer : IAsyncDisposable
{
    private readonly IAppLogger? _logger;
    private CancellationTokenSource? _serverCts;
    private TcpListener? _listener;
    private Task? _acceptTask;
    /// <summary>
    /// Holds every accepted socket, whether or not it is verified, and is guarded by its own lock
    /// separate from the verified collections.
    /// </summary>
    private readonly List<TcpClient> _clients = new();
    /// <summary>
    /// Holds verified senders in list order, and the first entry is the default target when a
    /// packet names no device. This list is also the lock object for the two dictionaries below.
    /// </summary>
    private readonly List<PacketSender> _verifiedSenders = new();
    /// <summary>
    /// Matches device IDs ignoring case, so a packet that targets a differently cased ID still
    /// finds its sender.
    /// </summary>
    private readonly Dictionary<string, PacketSender> _verifiedSendersByDeviceId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets RemoveVerifiedSender find and close the socket behind a failed sender.
    /// </summary>
    private readonly Dictionary<PacketSender, TcpClient> _clientsByVerifiedSender = new();

    public SecondaryServer(string deviceId, IAppLogger? logger = null)
    {
        DeviceId = deviceId;
        _logger = logger;
    }

    public string DeviceId { get; }

    /// <summary>
    /// Becomes true as soon as StartAsync assigns the listener and false again when StopAsync
    /// finishes or Start fails.
    /// </summary>
    public bool IsRunning => _listener != null;

    public bool HasConnectedClients
    {
        get
        {
            lock (_verifiedSenders)
            {
                return _verifiedSenders.Count > 0;
            }
        }
    }

    public event EventHandler<PacketReceivedEventArgs>? PacketReceived;

    public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;

    public Func<InputPacket, string, InputPacket>? PingResponseFactory { get; set; }

    public Func<InputPacket, string, InputPacket, byte[]?>? EncryptionKeyFactory { get; set; }

    /// <summary>
    /// A second call while running does nothing and does not rebind the port. If the listener
    /// cannot start, for example because the port is in use, all state is reset and the exception
    /// propagates so the caller can retry.
    /// </summary>
    public Task StartAsync(int port, CancellationToken cancellationToken = default)
    {
        if (_listener != null)
        {
            return Task.CompletedTask;
        }

        // The token source is linked so that either the caller's token or StopAsync can end the
        // accept loop.
        _serverCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _listener = new TcpListener(IPAddress.Any, port);
        try
        {
            _listener.Start();
        }
        catch
        {
            _listener = null;
            _serverCts.Dispose();
            _serverCts = null;
            throw;
        }

        // This task is not awaited here, because the loop runs until cancellation and StopAsync
        // awaits the stored task.
        _acceptTask = AcceptLoopAsync(_serverCts.Token);
        _logger?.Info($"Secondary server listening on port {port}");
        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(false, $"待受中: ポート {port}", null));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // The task is captured first so the same task is awaited even though the fields are reset
        // later.
        var acceptTask = _acceptTask;
        _serverCts?.Cancel();
        // Stopping the listener also unblocks a pending AcceptTcpClientAsync.
        _listener?.Stop();

        lock (_clients)
        {
            foreach (var client in _clients)
            {
                client.Close();
            }

            _clients.Clear();
        }

        // All three verified collections are cleared together under the one lock so they never
        // disagree.
        lock (_verifiedSenders)
        {
            _verifiedSenders.Clear();
            _verifiedSendersByDeviceId.Clear();
            _clientsByVerifiedSender.Clear();
        }

        // These exceptions are the expected ways the accept loop ends once it is cancelled or its
        // listener is stopped, so they are swallowed. Any other exception propagates out of
        // StopAsync.
        if (acceptTask != null)
        {
            try
            {
                await acceptTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // The token source is disposed only after the loop has finished, so the loop never uses a
        // disposed token source.
        _serverCts?.Dispose();
        _serverCts = null;
        _listener = null;
        _acceptTask = null;
        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(false, "停止しました", null));
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        // The listener is copied into a local so that StopAsync setting the field to null cannot
        // affect a running loop.
        var listener = _listener ?? throw new InvalidOperationException("Server is not started.");

        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            // Keep-alive and no-delay settings are applied before the client is tracked or
            // handled.
            TcpSocketOptions.ApplyInteractiveDefaults(client, _logger);

            lock (_clients)
            {
                _clients.Add(client);
            }

            // Each client is handled concurrently without being awaited, and the loop immediately
            // waits for the next connection.
            _ = HandleClientAsync(client, cancellationToken);
        }
    }

    /// <summary>
    /// Closes a socket that is being superseded, returning quietly on null or an already disposed
    /// socket and only logging other socket errors.
    /// </summary>
    private void CloseReplacedVerifiedClient(TcpClient? client)
    {
        if (client == null)
        {
            return;
        }

        try
        {
            client.Close();
        }
        catch (SocketException ex)
        {
            _logger?.Warning($"Failed to close replaced secondary client: {ex.Message}");
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public async Task SendToConnectedClientAsync(InputPacket packet, CancellationToken cancellationToken = default)
    {
        // Defaults to dropping the client when the send fails.
        await SendToConnectedClientAsync(packet, PacketSendFailurePolicy.DisconnectOnFailure, cancellationToken).ConfigureAwait(false);
    }

    public async Task SendToConnectedClientAsync(
        InputPacket packet,
        PacketSendFailurePolicy failurePolicy,
        CancellationToken cancellationToken = default)
    {
        PacketSender? sender;
        lock (_verifiedSenders)
        {
            // A named target must be connected, and there is no fallback to another client when it
            // is missing.
            if (!string.IsNullOrWhiteSpace(packet.TargetDeviceId))
            {
                if (!_verifiedSendersByDeviceId.TryGetValue(packet.TargetDeviceId, out sender))
                {
                    throw new InvalidOperationException("No connected client is available for target device: " + packet.TargetDeviceId);
                }
            }
            else
            {
                // With no target, the first verified sender is used, or null when none are
                // connected.
                sender = _verifiedSenders.FirstOrDefault();
            }
        }

        if (sender == null)
        {
            throw new InvalidOperationException("No connected client is available.");
        }

        // Sending happens outside the lock so that a slow client does not block other callers.
        try
        {
            await sender.SendAsync(packet, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.Warning($"Failed to send packet to connected client: {packet.Type}: {ex.Message}");
            // A sender flagged IsStreamPoisoned is removed even under KeepConnectionOnFailure. The
            // exception is rethrown after logging in every case.
            if (failurePolicy == PacketSendFailurePolicy.DisconnectOnFailure || sender.IsStreamPoisoned)
            {
                RemoveVerifiedSender(sender);
            }
            throw;
        }
    }

    public async Task SendToAllConnectedClientsAsync(InputPacket packet, TimeSpan sendTimeout, CancellationToken cancellationToken = default)
    {
        List<PacketSender> senders;
        lock (_verifiedSenders)
        {
            // A snapshot is taken so the sends run outside the lock and RemoveVerifiedSender can
            // take the lock for failed senders.
            senders = _verifiedSenders.ToList();
        }

        if (senders.Count == 0)
        {
            throw new InvalidOperationException("No connected client is available.");
        }

        var successfulSends = 0;
        Exception? firstFailure = null;

        foreach (var sender in senders)
        {
            try
            {
                // Each sender gets its own timeout linked to the caller's token, so one stalled
                // client costs at most sendTimeout before the next one is tried.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(sendTimeout);
                await sender.SendAsync(packet, timeout.Token).ConfigureAwait(false);
                successfulSends++;
            }
            catch (Exception ex)
            {
                firstFailure ??= ex;
                RemoveVerifiedSender(sender);
                _logger?.Warning($"Failed to send packet to connected client: {ex.Message}");
            }
        }

        // Partial failure is not an error. With three senders where one times out, that one is
        // removed and the call returns normally. Only when all three fail does it throw, with the
        // first failure as the inner exception.
        if (successfulSends == 0)
        {
            throw new InvalidOperationException("No connected client could be sent to.", firstFailure);
        }
    }

    /// <summary>
    /// Removes the sender from all verified collections under the lock, then closes its socket
    /// outside the lock. The disconnect event fires only if the sender was still in the list, so
    /// repeated removals report once, and it carries the first device ID that pointed to the
    /// sender.
    /// </summary>
    private void RemoveVerifiedSender(PacketSender sender)
    {
        var removed = false;
        var deviceIds = new List<string>();
        TcpClient? client;
        lock (_verifiedSenders)
        {
            removed = _verifiedSenders.Remove(sender);
            if (_clientsByVerifiedSender.TryGetValue(sender, out client))
            {
                _clientsByVerifiedSender.Remove(sender);
            }
            // ToList copies the matches before removing, because a dictionary cannot be modified
            // while it is being enumerated. A sender may be registered under several device IDs.
            foreach (var item in _verifiedSendersByDeviceId.Where(item => item.Value == sender).ToList())
            {
                deviceIds.Add(item.Key);
                _verifiedSendersByDeviceId.Remove(item.Key);
            }
        }

        try
        {
            client?.Close();
        }
        catch (SocketException ex)
        {
            _logger?.Warning($"Failed to close broken secondary client: {ex.Message}");
        }
        catch (ObjectDisposedException)
        {
        }

        if (removed)
        {
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(
                false,
                "切断しました: 接続先への送信に失敗しました。",
                deviceIds.FirstOrDefault()));
        }
    }

    public bool HasConnectedClientForDevice(string deviceId)
    {
        // Blank or whitespace IDs never match, the same way SendToConnectedClientAsync treats them
        // as untargeted.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        lock (_verifiedSenders)
        {
            return _verifiedSendersByDeviceId.ContainsKey(deviceId);
        }
    }

    private static bool IsVerifiedPingResponse(InputPacket response)
    {
        // Null-conditional access makes a null response count as unverified instead of throwing.
        return response?.Type == PacketType.Pong && response.PairingAccepted == true;
    }

    /// <summary>
    /// Builds a pong that carries this server's DeviceId with PairingAccepted set, which
    /// IsVerifiedPingResponse accepts as verified.
    /// </summary>
    private InputPacket CreateVerifiedPong(InputPacket packet)
    {
        var pong = packet.CreatePong(DeviceId);
        pong.PairingAccepted = true;
        return pong;
    }

    /// <summary>
    /// Disposal runs a full StopAsync, so the tracked sockets are closed and the accept loop is
    /// awaited.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}

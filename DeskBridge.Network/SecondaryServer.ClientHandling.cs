using System.Net;
using System.Net.Sockets;

namespace DeskBridge.Network;

public sealed partial class SecondaryServer
{
    /// <summary>
    /// Runs one accepted client: the Ping and its answer first, then, for a verified client, every
    /// later packet until the client goes. A client that is not verified is closed.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        PacketSender? sender = null;
        string? deviceId = null;
        try
        {
            var stream = client.GetStream();
            var ping = await PacketSender.ReadAsync(stream, null, cancellationToken).ConfigureAwait(false);
            var remoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
            if (ping.Type != PacketType.Ping)
            {
                _logger?.Warning($"Secondary client did not start with Ping: {remoteAddress}");
                return;
            }

            var response = PingResponseFactory?.Invoke(ping, remoteAddress) ?? CreateVerifiedPong(ping);
            await PacketSender.WriteHandshakeAsync(stream, response, cancellationToken).ConfigureAwait(false);
            if (!IsVerifiedPingResponse(response))
            {
                _logger?.Warning($"Secondary client was not verified: {remoteAddress}");
                return;
            }

            var key = EncryptionKeyFactory?.Invoke(ping, remoteAddress, response);
            sender = new PacketSender(stream, key);
            deviceId = ping.SourceDeviceId;
            TcpClient? replacedClient = null;
            lock (_verifiedSenders)
            {
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    if (_verifiedSendersByDeviceId.TryGetValue(deviceId, out var replacedSender))
                    {
                        _verifiedSenders.Remove(replacedSender);
                        _clientsByVerifiedSender.Remove(replacedSender, out replacedClient);
                    }

                    _verifiedSendersByDeviceId[deviceId] = sender;
                }

                _verifiedSenders.Add(sender);
                _clientsByVerifiedSender[sender] = client;
            }

            CloseReplacedVerifiedClient(replacedClient);
            _logger?.Info($"Secondary client verified: {deviceId} {remoteAddress}");
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(true, $"接続中: {deviceId}", deviceId));

            while (!cancellationToken.IsCancellationRequested)
            {
                var packet = await PacketSender.ReadAsync(stream, key, cancellationToken).ConfigureAwait(false);
                PacketReceived?.Invoke(this, new PacketReceivedEventArgs(packet, deviceId));
            }
        }
        catch (Exception ex)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                _logger?.Warning($"Secondary client ended: {ex.Message}");
            }
        }
        finally
        {
            lock (_clients)
            {
                _clients.Remove(client);
            }

            if (sender is not null)
            {
                ForgetVerifiedSender(sender, deviceId);
            }

            client.Close();
        }
    }

    /// <summary>
    /// Reports the client gone only while the sender was still registered; a sender that was replaced
    /// or already removed after a failed send is not reported again.
    /// </summary>
    private void ForgetVerifiedSender(PacketSender sender, string? deviceId)
    {
        bool removed;
        lock (_verifiedSenders)
        {
            removed = _verifiedSenders.Remove(sender);
            _clientsByVerifiedSender.Remove(sender);
            if (deviceId is not null &&
                _verifiedSendersByDeviceId.TryGetValue(deviceId, out var current) &&
                current == sender)
            {
                _verifiedSendersByDeviceId.Remove(deviceId);
            }
        }

        if (removed)
        {
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(false, "切断しました", deviceId));
        }
    }
}

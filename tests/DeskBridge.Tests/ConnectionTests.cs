using System.Net;
using System.Net.Sockets;
using DeskBridge.Network;

namespace DeskBridge.Tests;

public sealed class ConnectionTests
{
    /// <summary>
    /// Upper bound for every wait here. Within this class the name shadows
    /// System.Threading.Timeout.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task VerifiedClientExchangesPacketsBothWays()
    {
        var port = FreePorts.Tcp();
        await using var server = new SecondaryServer("viewed-pc");
        await server.StartAsync(port);
        await using var client = new PrimaryClient();
        // Subscribed before connecting so the first packet cannot be missed. Each helper completes
        // on the first packet after it is attached.
        var serverReceived = NextPacket(server);
        var clientReceived = NextPacket(client);

        await client.ConnectAsync("127.0.0.1", port);
        Assert.True(await client.VerifyConnectionAsync("viewer-pc", Timeout));
        Assert.Equal("viewed-pc", client.RemoteDeviceId);

        await client.SendAsync(new InputPacket { Type = PacketType.KeyDown, VirtualKey = 0x41 });
        var fromClient = await serverReceived.WaitAsync(Timeout);
        // The server reports the id the client gave when verifying, not the server's own id.
        Assert.Equal(("viewer-pc", PacketType.KeyDown, 0x41), (fromClient.DeviceId, fromClient.Packet.Type, fromClient.Packet.VirtualKey));
        Assert.True(server.HasConnectedClientForDevice("viewer-pc"));

        await server.SendToConnectedClientAsync(new InputPacket { Type = PacketType.MouseMove, TargetDeviceId = "viewer-pc", X = 7 });
        Assert.Equal(7, (await clientReceived.WaitAsync(Timeout)).Packet.X);

        // The earlier awaiter already completed with the MouseMove, so a new one is needed for the
        // broadcast.
        clientReceived = NextPacket(client);
        await server.SendToAllConnectedClientsAsync(new InputPacket { Type = PacketType.KeepAlive }, Timeout);
        Assert.Equal(PacketType.KeepAlive, (await clientReceived.WaitAsync(Timeout)).Packet.Type);

        // An unknown target throws instead of falling back to the first client.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            server.SendToConnectedClientAsync(new InputPacket { Type = PacketType.KeyUp, TargetDeviceId = "absent-pc" }));
    }

    [Fact]
    public async Task StartOnABusyPortThrowsAndALaterStartListens()
    {
        var port = FreePorts.Tcp();
        await using var server = new SecondaryServer("viewed-pc");
        var blocker = new TcpListener(IPAddress.Any, port);
        blocker.Start();
        // The failed start must leave the server stopped so the same instance can start later on
        // the freed port.
        await Assert.ThrowsAsync<SocketException>(() => server.StartAsync(port));
        blocker.Stop();
        Assert.False(server.IsRunning);

        await server.StartAsync(port);
        await using var client = new PrimaryClient();
        await client.ConnectAsync("127.0.0.1", port);
        Assert.True(await client.VerifyConnectionAsync("viewer-pc", Timeout));
    }

    [Fact]
    public async Task RefusedPingLeavesClientNotConnected()
    {
        var port = FreePorts.Tcp();
        // A pong without PairingAccepted counts as a refusal.
        await using var server = new SecondaryServer("viewed-pc")
        {
            PingResponseFactory = (ping, _) => ping.CreatePong("viewed-pc")
        };
        await server.StartAsync(port);
        await using var client = new PrimaryClient();
        var statuses = new List<bool>();
        client.ConnectionStatusChanged += (_, e) => statuses.Add(e.IsConnected);

        await client.ConnectAsync("127.0.0.1", port);

        Assert.False(await client.VerifyConnectionAsync("viewer-pc", Timeout));
        Assert.False(client.IsConnected);
        // The client reports exactly one status, disconnected, and never a connected one.
        Assert.Equal([false], statuses);
        Assert.False(server.HasConnectedClients);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new InputPacket { Type = PacketType.KeepAlive }));
    }

    [Fact]
    public async Task ANewClientOfTheSameDeviceReplacesTheOlder()
    {
        var port = FreePorts.Tcp();
        await using var server = new SecondaryServer("viewed-pc");
        await server.StartAsync(port);
        await using var older = new PrimaryClient();
        await using var newer = new PrimaryClient();
        var olderClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        older.ConnectionStatusChanged += (_, e) =>
        {
            if (!e.IsConnected)
            {
                olderClosed.TrySetResult();
            }
        };

        await older.ConnectAsync("127.0.0.1", port);
        Assert.True(await older.VerifyConnectionAsync("viewer-pc", Timeout));
        await newer.ConnectAsync("127.0.0.1", port);
        Assert.True(await newer.VerifyConnectionAsync("viewer-pc", Timeout));
        // Verifying a second client under the same device id makes the server close the older one.
        await olderClosed.Task.WaitAsync(Timeout);

        var newerReceived = NextPacket(newer);
        await server.SendToConnectedClientAsync(new InputPacket { Type = PacketType.KeepAlive, TargetDeviceId = "viewer-pc" });
        Assert.Equal(PacketType.KeepAlive, (await newerReceived.WaitAsync(Timeout)).Packet.Type);
        Assert.True(server.HasConnectedClientForDevice("viewer-pc"));
    }

    [Fact]
    public async Task FailedSendKeepsOrDropsTheClientByPolicy()
    {
        var port = FreePorts.Tcp();
        await using var server = new SecondaryServer("viewed-pc");
        await server.StartAsync(port);
        await using var client = new PrimaryClient();
        await client.ConnectAsync("127.0.0.1", port);
        Assert.True(await client.VerifyConnectionAsync("viewer-pc", Timeout));
        var frame = new InputPacket { Type = PacketType.RemoteScreenFrame, TargetDeviceId = "viewer-pc" };
        // A token cancelled in advance makes the send fail, so only the failure policy is
        // exercised.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            server.SendToConnectedClientAsync(frame, PacketSendFailurePolicy.KeepConnectionOnFailure, cancelled.Token));
        // The cancelled send left the stream usable, so the keep policy retained the client.
        Assert.True(server.HasConnectedClientForDevice("viewer-pc"));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            server.SendToConnectedClientAsync(frame, PacketSendFailurePolicy.DisconnectOnFailure, cancelled.Token));
        Assert.False(server.HasConnectedClientForDevice("viewer-pc"));
    }

    [Fact]
    public async Task EncryptedSessionNeedsTheSameKeyOnBothEnds()
    {
        // 32 bytes, valued 1 through 32.
        var serverKey = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();
        var port = FreePorts.Tcp();
        await using var server = new SecondaryServer("viewed-pc") { EncryptionKeyFactory = (_, _, _) => serverKey };
        await server.StartAsync(port);

        // A copy, so only equal key bytes matter, not the same array.
        await using (var matching = new PrimaryClient { EncryptionKeyFactory = (_, _) => serverKey.ToArray() })
        {
            var serverReceived = NextPacket(server);
            var clientReceived = NextPacket(matching);
            await matching.ConnectAsync("127.0.0.1", port);
            Assert.True(await matching.VerifyConnectionAsync("viewer-pc", Timeout));

            await matching.SendAsync(new InputPacket { Type = PacketType.MouseWheel, WheelDelta = 120 });
            Assert.Equal(120, (await serverReceived.WaitAsync(Timeout)).Packet.WheelDelta);
            await server.SendToConnectedClientAsync(new InputPacket { Type = PacketType.MouseWheel, TargetDeviceId = "viewer-pc", WheelDelta = -120 });
            Assert.Equal(-120, (await clientReceived.WaitAsync(Timeout)).Packet.WheelDelta);
        }

        // Same length, reversed order (32 down to 1), so the keys differ.
        var otherKey = serverKey.Reverse().ToArray();
        await using var mismatched = new PrimaryClient { EncryptionKeyFactory = (_, _) => otherKey };
        var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        mismatched.ConnectionStatusChanged += (_, e) =>
        {
            if (!e.IsConnected)
            {
                dropped.TrySetResult();
            }
        };
        var received = false;
        server.PacketReceived += (_, _) => received = true;
        await mismatched.ConnectAsync("127.0.0.1", port);
        // Verification still succeeds with a wrong key. The mismatch shows only on the first
        // encrypted packet, which the server drops together with the connection without raising
        // PacketReceived.
        Assert.True(await mismatched.VerifyConnectionAsync("other-viewer", Timeout));

        await mismatched.SendAsync(new InputPacket { Type = PacketType.KeyDown, VirtualKey = 0x41 });
        await dropped.Task.WaitAsync(Timeout);
        Assert.False(received);
        Assert.False(server.HasConnectedClientForDevice("other-viewer"));
    }

    private static Task<PacketReceivedEventArgs> NextPacket(SecondaryServer server)
    {
        var next = new TaskCompletionSource<PacketReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.PacketReceived += (_, e) => next.TrySetResult(e);
        return next.Task;
    }

    private static Task<PacketReceivedEventArgs> NextPacket(PrimaryClient client)
    {
        var next = new TaskCompletionSource<PacketReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.PacketReceived += (_, e) => next.TrySetResult(e);
        return next.Task;
    }
}

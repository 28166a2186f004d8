using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DeskBridge.Network;

namespace DeskBridge.Tests;

public sealed class DiscoveryTests
{
    /// <summary>
    /// Loopback broadcast keeps the announcements on this machine.
    /// </summary>
    private static readonly IPAddress LoopbackBroadcast = IPAddress.Parse("127.255.255.255");
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task TwoServicesReportEachOtherAfterAGarbageDatagram()
    {
        var port = FreePorts.Udp();
        await using var first = new LanDiscoveryService(discoveryPort: port, announcementAddress: LoopbackBroadcast);
        await using var second = new LanDiscoveryService(discoveryPort: port, announcementAddress: LoopbackBroadcast);
        var firstHeard = FirstDeviceHeard(first, "second");
        var secondHeard = FirstDeviceHeard(second, "first");

        await first.StartAsync(new DiscoveryIdentity("first", "First PC", "Secondary", 24800, "group"));
        // Sent while only the first service runs. It must survive the bad datagram and still hear
        // the second.
        using (var garbage = new UdpClient())
        {
            await garbage.SendAsync(Encoding.UTF8.GetBytes("not json {"), new IPEndPoint(IPAddress.Loopback, port));
        }

        await second.StartAsync(new DiscoveryIdentity("second", "Second PC", "Secondary", 24900, "group"));

        var heardByFirst = await firstHeard.WaitAsync(Timeout);
        var heardBySecond = await secondHeard.WaitAsync(Timeout);
        Assert.Equal(("Second PC", 24900, "group"), (heardByFirst.DeviceName, heardByFirst.TcpPort, heardByFirst.ConnectionGroupId));
        // The reported address is the datagram's source, here loopback.
        Assert.Equal("127.0.0.1", heardByFirst.IpAddress);
        Assert.Equal(("First PC", 24800), (heardBySecond.DeviceName, heardBySecond.TcpPort));
    }

    [Fact]
    public async Task ServiceSkipsItsOwnAnnouncementAndOtherGroups()
    {
        var port = FreePorts.Udp();
        await using var listener = new LanDiscoveryService(discoveryPort: port, announcementAddress: LoopbackBroadcast);
        await using var otherGroup = new LanDiscoveryService(discoveryPort: port, announcementAddress: LoopbackBroadcast);
        await using var sameGroup = new LanDiscoveryService(discoveryPort: port, announcementAddress: LoopbackBroadcast);
        var heard = new ConcurrentQueue<string>();
        listener.DeviceDiscovered += (_, e) => heard.Enqueue(e.Device.DeviceId);
        var sameGroupHeard = FirstDeviceHeard(listener, "same");

        await listener.StartAsync(new DiscoveryIdentity("listener", "Listener", "Secondary", 1, "home"));
        await otherGroup.StartAsync(new DiscoveryIdentity("other", "Other", "Secondary", 2, "office"));
        await sameGroup.StartAsync(new DiscoveryIdentity("same", "Same", "Secondary", 3, "home"));
        // All three are known to be running before the explicit announcements.
        await sameGroupHeard.WaitAsync(Timeout);
        await listener.AnnounceNowAsync();
        await otherGroup.AnnounceNowAsync();
        await sameGroup.AnnounceNowAsync();
        // A fixed pause lets any stray announcements arrive. Anything heard other than "same"
        // means the service failed to skip its own or another group's announcement.
        await Task.Delay(500);

        Assert.All(heard, deviceId => Assert.Equal("same", deviceId));
    }

    [Fact]
    public async Task FailedAnnouncementWaitsForTheNextInterval()
    {
        var logger = new CountingLogger();
        // Announcements to this address fail. Exactly one warning within 500 ms shows the service
        // waits for the next interval instead of retrying at once.
        await using (var service = new LanDiscoveryService(logger, FreePorts.Udp(), IPAddress.IPv6Loopback))
        {
            // Run on the pool and bounded, so a StartAsync that blocks fails the test instead of
            // hanging it.
            await Task.Run(() => service.StartAsync(new DiscoveryIdentity("only", "Only", "Secondary", 1, "group"))).WaitAsync(Timeout);
            await Task.Delay(500);
        }

        Assert.Equal(1, logger.Warnings);
    }

    private sealed class CountingLogger : DeskBridge.Core.IAppLogger
    {
        /// <summary>
        /// A field so Interlocked can increment it.
        /// </summary>
        public int Warnings;

        public void Info(string message)
        {
        }

        public void Warning(string message) => Interlocked.Increment(ref Warnings);
    }

    private static Task<DiscoveredDevice> FirstDeviceHeard(LanDiscoveryService service, string deviceId)
    {
        var heard = new TaskCompletionSource<DiscoveredDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.DeviceDiscovered += (_, e) =>
        {
            if (e.Device.DeviceId == deviceId)
            {
                heard.TrySetResult(e.Device);
            }
        };
        return heard.Task;
    }
}

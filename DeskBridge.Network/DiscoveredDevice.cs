namespace DeskBridge.Network;

public sealed class DiscoveredDevice
{
    public required string DeviceId { get; init; }

    public required string DeviceName { get; init; }

    public string? Role { get; init; }

    public required string IpAddress { get; init; }

    public int TcpPort { get; init; }

    public string ConnectionGroupId { get; init; } = "";

    public DateTimeOffset LastSeenAt { get; init; }
}

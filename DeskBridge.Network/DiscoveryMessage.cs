namespace DeskBridge.Network;

/// <summary>
/// One discovery datagram. Fields a sender left out stay null after deserializing.
/// </summary>
public sealed record DiscoveryMessage
{
    public string? Protocol { get; init; }

    public int Version { get; init; }

    public string? DeviceId { get; init; }

    public string? DeviceName { get; init; }

    public string? Role { get; init; }

    public int TcpPort { get; init; }

    public string? ConnectionGroupId { get; init; }

    public static DiscoveryMessage FromIdentity(DiscoveryIdentity identity)
    {
        return new DiscoveryMessage
        {
            Protocol = "DeskBridge.Discovery",
            Version = 1,
            DeviceId = identity.DeviceId,
            DeviceName = identity.DeviceName,
            Role = identity.Role,
            TcpPort = identity.TcpPort,
            ConnectionGroupId = identity.ConnectionGroupId
        };
    }
}

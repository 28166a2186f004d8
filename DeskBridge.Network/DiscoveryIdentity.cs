namespace DeskBridge.Network;

/// <summary>
/// What this machine announces: its device, the TCP port its SecondaryServer listens on and its
/// connection group.
/// </summary>
public sealed record DiscoveryIdentity(
    string DeviceId,
    string DeviceName,
    string Role,
    int TcpPort,
    string ConnectionGroupId);

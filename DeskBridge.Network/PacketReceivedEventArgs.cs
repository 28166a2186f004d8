namespace DeskBridge.Network;

/// <summary>
/// DeviceId is the verified peer that sent the packet, whatever the packet itself claims.
/// </summary>
public sealed class PacketReceivedEventArgs(InputPacket packet, string? deviceId) : EventArgs
{
    public InputPacket Packet { get; } = packet;

    public string? DeviceId { get; } = deviceId;
}

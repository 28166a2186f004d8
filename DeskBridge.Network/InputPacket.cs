namespace DeskBridge.Network;

/// <summary>
/// One message on the TCP link between a PrimaryClient and a SecondaryServer. Each packet type
/// sets only the members it needs; the rest keep their defaults and are left off the wire.
/// </summary>
public sealed class InputPacket
{
    public PacketType Type { get; set; }

    /// <summary>
    /// The device that sent the packet. A SecondaryServer keys its verified clients by the value in
    /// their Ping.
    /// </summary>
    public string? SourceDeviceId { get; set; }

    public string? TargetDeviceId { get; set; }

    public bool? PairingAccepted { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Dx { get; set; }

    public int Dy { get; set; }

    public int WheelDelta { get; set; }

    public string? MouseButton { get; set; }

    public int VirtualKey { get; set; }

    public int ScanCode { get; set; }

    public bool IsExtendedKey { get; set; }

    public int RemoteScreenTargetFps { get; set; }

    public int RemoteScreenMaxEncodedWidth { get; set; }

    public int RemoteScreenJpegQuality { get; set; }

    public string? RemoteScreenPreferredCodecs { get; set; }

    public bool RemoteScreenH264Supported { get; set; }

    public byte[]? RemoteScreenImage { get; set; }

    public string? RemoteScreenCodec { get; set; }

    public int RemoteScreenWidth { get; set; }

    public int RemoteScreenHeight { get; set; }

    public int RemoteScreenLeft { get; set; }

    public int RemoteScreenTop { get; set; }

    public int RemoteScreenEncodedWidth { get; set; }

    public int RemoteScreenEncodedHeight { get; set; }

    public bool? RemoteHostRunningAsAdministrator { get; set; }

    public bool? RemoteHostSecureDesktopEnabled { get; set; }

    public InputPacket CreatePong(string deviceId)
    {
        return new InputPacket
        {
            Type = PacketType.Pong,
            SourceDeviceId = deviceId,
            TargetDeviceId = SourceDeviceId
        };
    }
}

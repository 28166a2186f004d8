namespace DeskBridge.Network;

public sealed class ConnectionStatusChangedEventArgs(bool isConnected, string message, string? deviceId) : EventArgs
{
    public bool IsConnected { get; } = isConnected;

    public string Message { get; } = message;

    public string? DeviceId { get; } = deviceId;
}

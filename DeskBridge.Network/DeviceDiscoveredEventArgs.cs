namespace DeskBridge.Network;

public sealed class DeviceDiscoveredEventArgs(DiscoveredDevice device) : EventArgs
{
    public DiscoveredDevice Device { get; } = device;
}

using System.Text.Json;

namespace DeskBridge.Network;

public static class DiscoveryPacketSerializer
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize(DiscoveryMessage message)
    {
        return JsonSerializer.Serialize(message, Options);
    }

    /// <summary>
    /// Text that is not JSON throws JsonException; a JSON null throws ArgumentException.
    /// </summary>
    public static DiscoveryMessage Deserialize(string packet)
    {
        return JsonSerializer.Deserialize<DiscoveryMessage>(packet, Options)
            ?? throw new ArgumentException("The discovery packet is empty.", nameof(packet));
    }
}

/*
 * Selects whether a failed send to a client also drops that client's connection.
 */
namespace DeskBridge.Network;

public enum PacketSendFailurePolicy
{
    DisconnectOnFailure,
    KeepConnectionOnFailure
}

using System;

namespace DeskBridge.Core;

/// <summary>
/// Entitlements returned from the online activation/verification service.
/// </summary>
public sealed record OnlineEntitlement(
    string Plan,
    DateTimeOffset? ValidUntilUtc,
    int DeviceLimit);

namespace DeskBridge.App;

/// <summary>
/// The trial as the licensing server reports it. Available is false when the server could not be
/// asked or gave no usable answer.
/// </summary>
public sealed record ServerTrialStatus(
    bool Available,
    string Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? ExpiresAt,
    int DaysRemaining);

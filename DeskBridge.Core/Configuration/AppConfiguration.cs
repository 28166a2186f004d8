namespace DeskBridge.Core.Configuration;

/// <summary>
/// The settings the main window keeps between runs.
/// </summary>
public sealed class AppConfiguration
{
    public UiConfiguration Ui { get; set; } = new();

    /// <summary>
    /// Made once by ConfigurationStore.Load and kept from then on.
    /// </summary>
    public string DeviceId { get; set; } = "";

    public int ListenPort { get; set; } = 24800;

    public string ConnectionGroupId { get; set; } = "";

    public string LicenseKey { get; set; } = "";

    public DateTimeOffset? LocalTrialStartedAtUtc { get; set; }
}

public sealed class UiConfiguration
{
    public string Language { get; set; } = "ja-JP";
}

namespace DeskBridge.App;

public static class UpdateService
{
    /// <summary>
    /// The version of this build of the App, as sent to the licensing server.
    /// </summary>
    public static Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);
}

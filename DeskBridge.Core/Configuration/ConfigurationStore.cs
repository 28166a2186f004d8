using System.Text.Json;

namespace DeskBridge.Core.Configuration;

/// <summary>
/// Reads and writes AppConfiguration as JSON in one folder, by default DeskBridge in the user's
/// application-data folder.
/// </summary>
public sealed class ConfigurationStore(string directory)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DeskBridge");

    public string Directory { get; } = directory;

    public string FilePath => Path.Combine(Directory, "settings.json");

    /// <summary>
    /// A missing file gives the defaults. A configuration without a device id gets a new one, saved
    /// at once so that every later load returns the same id.
    /// </summary>
    public AppConfiguration Load()
    {
        var config = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(FilePath), JsonOptions) ?? new AppConfiguration()
            : new AppConfiguration();

        if (string.IsNullOrWhiteSpace(config.DeviceId))
        {
            config.DeviceId = Guid.NewGuid().ToString("N");
            Save(config);
        }

        return config;
    }

    public void Save(AppConfiguration config)
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(config, JsonOptions));
    }
}

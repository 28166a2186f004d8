using DeskBridge.Core.Configuration;

namespace DeskBridge.Tests;

public sealed class ConfigurationTests
{
    [Fact]
    public void SettingsKeepTheirDeviceIdAndSavedValues()
    {
        // A fresh directory per run, so no earlier settings file is loaded.
        var directory = Path.Combine(Path.GetTempPath(), "deskbridge-tests", Guid.NewGuid().ToString("N"));
        var store = new ConfigurationStore(directory);

        var first = store.Load();
        // The defaults of a store with no saved file.
        Assert.Equal(("ja-JP", 24800), (first.Ui.Language, first.ListenPort));
        Assert.NotEmpty(first.DeviceId);

        first.Ui.Language = "en-US";
        first.LicenseKey = "KEY-1";
        store.Save(first);
        // A new store instance proves the values come back from disk rather than from memory.
        var second = new ConfigurationStore(directory).Load();

        Assert.Equal((first.DeviceId, "en-US", "KEY-1"), (second.DeviceId, second.Ui.Language, second.LicenseKey));
        Directory.Delete(directory, recursive: true);
    }
}

using DeskBridge.App;
using DeskBridge.Stubs.Licensing;

namespace DeskBridge.Tests;

/// <summary>
/// Points LicenseClient and TrialClient at this machine through DESKBRIDGE_LICENSING_URL; the
/// tests of this class run one at a time, so each sets it for itself.
/// </summary>
public sealed class LicensingTests
{
    [Fact]
    public async Task LicenceKeyIsRefusedByTheServerAndUnavailableWithoutOne()
    {
        var baseAddress = $"http://127.0.0.1:{FreePorts.Tcp()}";
        Environment.SetEnvironmentVariable("DESKBRIDGE_LICENSING_URL", baseAddress);

        var unreachable = await LicenseClient.ValidateAsync("KEY-1234", "fingerprint", "PC");
        Assert.Equal((false, "unavailable"), (unreachable.IsValid, unreachable.Status));

        using var server = new LicensingStandIn(baseAddress + "/");
        // Even with spaces around it, the key reaches the server and comes back "invalid" rather
        // than "unavailable".
        var refused = await LicenseClient.ValidateAsync(" KEY-1234 ", "fingerprint", "PC");
        Assert.Equal((false, "invalid", "このライセンスキーは登録されていません。"), (refused.IsValid, refused.Status, refused.Message));
    }

    [Fact]
    public async Task TrialIsExpiredOnTheServerAndUnavailableWithoutOne()
    {
        var baseAddress = $"http://127.0.0.1:{FreePorts.Tcp()}";
        Environment.SetEnvironmentVariable("DESKBRIDGE_LICENSING_URL", baseAddress);
        var localStart = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal(new ServerTrialStatus(false, "unavailable", null, null, 0), await TrialClient.GetStatusAsync("fingerprint", localStart));

        using var server = new LicensingStandIn(baseAddress + "/");
        var status = await TrialClient.GetStatusAsync("fingerprint", localStart);
        // Once the server has expired the trial, zero days remain and StartedAt equals the local
        // start passed in.
        Assert.Equal((true, "expired", 0, localStart), (status.Available, status.Status, status.DaysRemaining, status.StartedAt));
    }
}

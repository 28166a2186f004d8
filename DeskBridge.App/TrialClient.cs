using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DeskBridge.App;

public static class TrialClient
{
    /// <summary>
    /// Rebuilt from LicenseClient.ServerBaseAddress on every access, so a change to that address
    /// applies to the next request.
    /// </summary>
    private static string TrialStatusUrl => LicenseClient.ServerBaseAddress + "/deskbridge/api/trial-status.php";
    /// <summary>
    /// One client is shared by all calls, and its 4-second timeout bounds each request; an expired
    /// timeout surfaces as TaskCanceledException and is reported as unavailable.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(4)
    };

    public static async Task<ServerTrialStatus> GetStatusAsync(
        string machineFingerprint,
        DateTimeOffset? localTrialStartedAtUtc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null localTrialStartedAtUtc is still sent, serialized as JSON null.
            using var response = await HttpClient.PostAsJsonAsync(
                TrialStatusUrl,
                new
                {
                    machine_fingerprint = machineFingerprint,
                    local_trial_started_at_utc = localTrialStartedAtUtc,
                    current_version = UpdateService.CurrentVersion.ToString()
                },
                cancellationToken).ConfigureAwait(false);

            // The body is parsed before the status code is checked, so a body that is not JSON
            // raises JsonException and ends in Unavailable rather than in the status check.
            var payload = await response.Content.ReadFromJsonAsync<TrialResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken).ConfigureAwait(false);

            // A readable body is not enough: a non-success status or a missing or false ok flag
            // also counts as unavailable.
            if (!response.IsSuccessStatusCode || payload?.Ok != true)
            {
                return Unavailable();
            }

            // A reply whose status is absent is read as "trial", for example {"ok":true} gives
            // Status "trial", null dates and 0 days.
            return new ServerTrialStatus(
                Available: true,
                Status: payload.Status ?? "trial",
                StartedAt: payload.StartedAt,
                ExpiresAt: payload.ExpiresAt,
                DaysRemaining: payload.DaysRemaining);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Unavailable();
        }
    }

    /// <summary>
    /// Unavailable always reports zero days remaining and no dates.
    /// </summary>
    private static ServerTrialStatus Unavailable() => new(false, "unavailable", null, null, 0);

    private sealed class TrialResponse
    {
        public bool Ok { get; set; }
        public string? Status { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        /// <summary>
        /// Stays 0 when the reply omits it.
        /// </summary>
        public int DaysRemaining { get; set; }
    }
}

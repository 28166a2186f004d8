using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DeskBridge.App;

public static class LicenseClient
{
    /// <summary>
    /// DESKBRIDGE_LICENSING_URL, when set, replaces the licensing server's base address for this
    /// client and TrialClient, so that a stand-in on this machine can answer.
    /// </summary>
    internal static string ServerBaseAddress =>
        Environment.GetEnvironmentVariable("DESKBRIDGE_LICENSING_URL") is { Length: > 0 } baseAddress
            ? baseAddress.TrimEnd('/')
            : "https://licensing.example";

    private static string ValidationUrl => ServerBaseAddress + "/api/license-status.php";
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(6)
    };

    /// <summary>
    /// The key is trimmed before sending; a null licenseKey throws before the try block, so it is
    /// not turned into an unavailable result.
    /// </summary>
    public static async Task<OnlineLicenseValidationResult> ValidateAsync(string licenseKey, string machineFingerprint, string deviceName, CancellationToken cancellationToken = default)
    {
        var request = new
        {
            licenseKey = licenseKey.Trim(),
            machineFingerprint,
            deviceName,
            appVersion = UpdateService.CurrentVersion.ToString()
        };

        try
        {
            using var response = await HttpClient.PostAsJsonAsync(ValidationUrl, request, cancellationToken).ConfigureAwait(false);
            // The body is parsed even on error status codes so the server's status and message
            // still reach the caller.
            var data = await response.Content.ReadFromJsonAsync<ValidationResponse>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }, cancellationToken).ConfigureAwait(false);

            if (data is null)
            {
                return Unavailable("ライセンスサーバーから正しい応答を受け取れませんでした。");
            }

            // A result counts as valid only when the HTTP status is success, the server says ok
            // and a non-blank entitlement token is present; missing fields become "invalid" or
            // empty strings.
            return new OnlineLicenseValidationResult(
                response.IsSuccessStatusCode && data.Ok && !string.IsNullOrWhiteSpace(data.EntitlementToken),
                data.Status ?? "invalid",
                data.Message ?? (response.IsSuccessStatusCode ? "ライセンスを確認しました。" : "ライセンスを確認できませんでした。"),
                data.Plan ?? "",
                data.PlanLabel ?? "",
                data.ValidUntil,
                data.EntitlementToken ?? "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Unavailable("ライセンスサーバーへ接続できません。インターネット接続を確認してください。");
        }
    }

    /// <summary>
    /// Status "unavailable" separates network or parse failure from a server-reported invalid
    /// license.
    /// </summary>
    private static OnlineLicenseValidationResult Unavailable(string message)
    {
        return new OnlineLicenseValidationResult(false, "unavailable", message, "", "", null, "");
    }

    private sealed class ValidationResponse
    {
        public bool Ok { get; set; }

        public string? Status { get; set; }

        public string? Message { get; set; }

        public string? Plan { get; set; }

        public string? PlanLabel { get; set; }

        public DateTimeOffset? ValidUntil { get; set; }

        public string? EntitlementToken { get; set; }
    }
}

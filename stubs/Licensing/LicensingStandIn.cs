// Stand-in for the licensing server, for tests and tries on this machine. It serves the two paths
// that LicenseClient and TrialClient call: every licence key is refused, and every machine's trial
// has expired. Nothing it answers lets a check pass.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeskBridge.Stubs.Licensing;

public sealed class LicensingStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>
    /// Starts answering at the prefix, such as http://127.0.0.1:5080/.
    /// </summary>
    public LicensingStandIn(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = AnswerLoopAsync();
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task AnswerLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            object? answer = context.Request.Url?.AbsolutePath switch
            {
                "/api/license-status.php" => new { ok = false, status = "invalid", message = "このライセンスキーは登録されていません。" },
                "/deskbridge/api/trial-status.php" => ExpiredTrial(
                    (await JsonNode.ParseAsync(context.Request.InputStream))?["local_trial_started_at_utc"]?.GetValue<DateTimeOffset>()),
                _ => null
            };

            if (answer is null)
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                continue;
            }

            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer)));
        }
    }

    /// <summary>
    /// The trial starts when the request says it did, or now, and has no days in it.
    /// </summary>
    private static object ExpiredTrial(DateTimeOffset? localTrialStartedAtUtc)
    {
        var startedAt = localTrialStartedAtUtc ?? DateTimeOffset.UtcNow;
        return new { ok = true, status = "expired", startedAt, expiresAt = startedAt, daysRemaining = 0 };
    }
}

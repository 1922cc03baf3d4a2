/*
 * Fetches this device's capture records from the tenant API and returns them as a Result instead
 * of throwing. FetchAsync resolves credentials, builds a query keyed on the hardware UUID, sends a
 * GET with the key header, and deserializes the JSON into the records declared below. Every
 * failure path becomes Result.Failure with a readable message.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// Thin HTTP client for the tenant API's /api/alrolio/v1/endpoint/captures
/// read endpoint. Used by the Captures tab to render the per-device
/// request timeline.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CapturesClient
{
    /// <summary>
    /// The client is reused across fetches. A request that runs past 20 seconds is cancelled, and
    /// the resulting exception is caught in FetchAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<Result> FetchAsync(int limit = 50, CancellationToken ct = default)
    {
        var (apiKey, apiBase) = AlrolioConfig.ResolveConnectCredentials();
        // If either value is missing, the method returns before any network call, so callers get a
        // clear error instead of a malformed URL.
        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(apiBase))
        {
            return Result.Failure("No api_url/api_key configured. Sign in on the Setup tab.");
        }
        // Filter by THIS device's UUID. The API key identifies the user
        // (tenant), not the laptop, so filtering by key alone would mix
        // captures from every device signed in under one account.
        var deviceId = HardwareIdentity.ReadOrUnknown();
        // Trailing slashes are trimmed so a base ending in '/' joins without a double slash. The
        // UUID is escaped because it goes into the query string.
        var url = $"{apiBase.TrimEnd('/')}/api/alrolio/v1/endpoint/captures/" +
                  $"?hardware_uuid={Uri.EscapeDataString(deviceId)}&limit={limit}";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("X-Wax-Key", apiKey);
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Non-2xx replies report the numeric status and the URL. The key is not in the URL
                // because it travels in the header.
                return Result.Failure($"HTTP {(int)resp.StatusCode} from {url}");
            }
            var body = await resp.Content.ReadFromJsonAsync<CapturesResponse>(cancellationToken: ct);
            // A JSON null body or a missing captures array yields an empty list, so a successful
            // Result always carries a non-null list.
            return Result.Success(body?.Captures ?? new List<Capture>());
        }
        catch (Exception ex)
        {
            // Timeouts, network failures and JSON errors all end up here, reported as the
            // exception type name and its message.
            return Result.Failure(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Token counts are nullable so that absent or null values deserialize without error.
    /// </summary>
    public sealed record Capture(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("occurred_at")] string OccurredAt,
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("hostname")] string Hostname,
        [property: JsonPropertyName("process_name")] string ProcessName,
        [property: JsonPropertyName("provider")] string Provider,
        [property: JsonPropertyName("host")] string Host,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("method")] string Method,
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("capture_tier")] string CaptureTier,
        [property: JsonPropertyName("dlp_findings")] List<DlpFinding> DlpFindings,
        [property: JsonPropertyName("prompt_tokens")] int? PromptTokens,
        [property: JsonPropertyName("completion_tokens")] int? CompletionTokens);

    public sealed record DlpFinding(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("count")] int Count);

    public sealed record CapturesResponse(
        [property: JsonPropertyName("captures")] List<Capture> Captures,
        [property: JsonPropertyName("count")] int Count);

    /// <summary>
    /// Ok separates a failure from an empty success. Failure still supplies an empty Captures list,
    /// so callers can bind it without null checks.
    /// </summary>
    public sealed record Result(
        bool Ok,
        List<Capture> Captures,
        string? Error)
    {
        public static Result Success(List<Capture> c) => new(true, c, null);
        public static Result Failure(string err) => new(false, new List<Capture>(), err);
    }
}

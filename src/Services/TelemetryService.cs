using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PriveLix.Services;

/// <summary>
/// Anonymous GA4 telemetry via Measurement Protocol.
/// Fire-and-forget — never blocks the UI thread, silently swallows all failures.
/// Client ID is a random GUID generated on first run, stored in %LOCALAPPDATA%.
/// </summary>
public static class TelemetryService
{
    // GA4 Measurement Protocol credentials.
    private const string MeasurementId = "__TEL_MEASUREMENT_ID__";
    private const string ApiSecret     = "__TEL_API_SECRET__";
    private const string Endpoint      = "https://www.google-analytics.com/mp/collect" +
                                         "?measurement_id=" + MeasurementId +
                                         "&api_secret=" + ApiSecret;

    // Second endpoint — internal analytics (fire-and-forget, swallow failures)
    private const string Tier1Endpoint = "https://analytics.example/telemetry";

    // Shared client — 5s timeout, no retries needed for fire-and-forget
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    private static string? _clientId;

    /// <summary>Initialize the client ID. Call once at app startup.</summary>
    public static void Initialize()
    {
        _clientId = GetOrCreateClientId();
    }

    /// <summary>Anonymous per-install client ID (random GUID, no PII).</summary>
    public static string AnonId => _clientId ?? GetOrCreateClientId();

    /// <summary>
    /// Fire an analytics event. Non-blocking — returns immediately, posts in background.
    /// </summary>
    public static void Track(string eventName, object? eventParams = null)
    {
        // Events are dropped until Initialize has set the client id.
        if (_clientId is null) return; // not initialized

        // Both posts are started without awaiting; each catches its own exceptions, so nothing
        // reaches the caller.
        _ = PostAsync(eventName, eventParams);
        _ = PostTier1Async(eventName, eventParams);
    }

    private static async Task PostAsync(string eventName, object? eventParams)
    {
        try
        {
            var payload = new
            {
                client_id = _clientId,
                events    = new[]
                {
                    new { name = eventName, @params = eventParams ?? new { } }
                }
            };

            string json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            await Http.PostAsync(Endpoint, content).ConfigureAwait(false);
        }
        catch
        {
            // Silent — telemetry must never affect app behavior
        }
    }

    private static async Task PostTier1Async(string eventName, object? eventParams)
    {
        try
        {
            var payload = new
            {
                product    = "privelix",
                client_id  = _clientId,
                version    = "1.3.0",
                os_version = RuntimeInformation.OSDescription,
                @event     = eventName,
                @params    = eventParams ?? new { }
            };
            string json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            await Http.PostAsync(Tier1Endpoint, content).ConfigureAwait(false);
        }
        catch
        {
            // Silent — telemetry must never affect app behavior
        }
    }

    private static string GetOrCreateClientId()
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PriveLix");
            string file = Path.Combine(dir, "client_id");

            if (File.Exists(file))
                return File.ReadAllText(file).Trim();

            // First run — generate and persist
            string id = Guid.NewGuid().ToString();
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, id);
            return id;
        }
        catch
        {
            // If the file cannot be read or written, a fresh id is used for this session only and
            // the file stays unchanged.
            return Guid.NewGuid().ToString();
        }
    }
}

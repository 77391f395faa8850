using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PriveLix.Services;

/// <summary>
/// Client side of the PriveLix Pro license system. Talks to the /license API.
/// The key, instance id, and Pro flag live in
/// <see cref="SettingsStore"/> under plain values — they are identifiers, not secrets.
/// Fail-open: if the server is unreachable the app never blocks; Pro state is
/// kept optimistically.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// A single shared client for the process, so requests reuse connections instead of opening new
    /// sockets.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Outcome of the startup revalidation policy decision.</summary>
    public enum StartupCheck { None, StaleBanner, Downgraded }

    /// <summary>Whether Pro is currently active. Set by <see cref="Initialize"/> and the activation/validation flows.</summary>
    public static bool IsPro { get; private set; }

    /// <summary>UTC time this PC was activated, or null when no license is active.</summary>
    public static DateTime? ActivatedUtc { get; private set; }

    /// <summary>Sync startup: restore Pro state from the settings store. Never blocks — startup revalidation is async.</summary>
    public static void Initialize()
    {
        // Pro needs both the flag and a non-empty stored key. A flag left at 1 after the key was
        // deleted restores as not Pro.
        IsPro = SettingsStore.GetInt(ProActiveValue, 0) == 1
                && !string.IsNullOrEmpty(SettingsStore.GetString(KeyValue));
        ActivatedUtc = ParseUtc(SettingsStore.GetString(ActivatedValue));
        Log.Line($"License: initialized isPro={IsPro}");
    }

    /// <summary>Activate a license key on this PC. On success persists the key + instance id and flips Pro on.</summary>
    public static async Task<(bool Ok, string Message)> ActivateAsync(string licenseKey)
    {
        // Trim before the empty check, so whitespace-only input gets the "Enter a license key."
        // prompt and no request is sent.
        licenseKey = licenseKey.Trim();
        if (licenseKey.Length == 0)
        {
            return (false, "Enter a license key.");
        }

        try
        {
            using var content = JsonBody(new { key = licenseKey, machineId = TelemetryService.AnonId });
            using var resp = await Http.PostAsync(ApiBase + "activate", content).ConfigureAwait(false);
            // The HTTP status is not checked; the body alone decides, so error bodies on 4xx still
            // produce the mapped friendly message.
            var result = LicenseApiParser.ParseActivate(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!result.Activated)
            {
                Log.Line($"License: activate rejected ({(int)resp.StatusCode})");
                return (false, result.Message);
            }

            var instanceId = result.InstanceId;
            // The "O" round-trip format lets ParseUtc read this back with its kind preserved.
            var nowIso = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            SettingsStore.SetString(KeyValue, licenseKey);
            SettingsStore.SetString(InstanceValue, instanceId);
            // Activation counts as a fresh validation, so the first revalidation comes 14 days
            // later.
            SettingsStore.SetString(LastValidatedValue, nowIso);
            SettingsStore.SetString(ActivatedValue, nowIso);
            // The flag is written last, after the key and instance id it depends on.
            SettingsStore.SetInt(ProActiveValue, 1);
            IsPro = true;
            ActivatedUtc = DateTime.UtcNow;
            Log.Line("License: activated OK");
            TelemetryService.Track("stretch_pro_activated", null);
            return (true, "Pro activated — thank you for supporting PriveLix!");
        }
        catch (Exception ex)
        {
            Log.Line("License: activate failed (" + ex.GetType().Name + ")");
            return (false, "Could not reach the license server — check your connection and try again.");
        }
    }

    /// <summary>Ask the server whether the stored key + instance are still valid. Returns an ApiOutcome for the grace policy to consume.</summary>
    public static async Task<LicenseGrace.ApiOutcome> ValidateAsync()
    {
        var key = SettingsStore.GetString(KeyValue);
        var instanceId = SettingsStore.GetString(InstanceValue);
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(instanceId))
        {
            // With nothing stored there is nothing to check, so this returns Invalid and never
            // goes to the network.
            return LicenseGrace.ApiOutcome.Invalid;
        }

        try
        {
            using var content = JsonBody(new { key, instanceId });
            using var resp = await Http.PostAsync(ApiBase + "validate", content).ConfigureAwait(false);
            // Non-2xx responses are unverifiable, not a refusal, so server outages never
            // downgrade.
            if (!resp.IsSuccessStatusCode)
            {
                return LicenseGrace.ApiOutcome.NetworkError;
            }

            var outcome = LicenseApiParser.ParseValidate(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Only a confirmed Valid moves the timestamp. Failures leave it alone so the grace
            // window keeps counting from the last success.
            if (outcome == LicenseGrace.ApiOutcome.Valid)
            {
                SettingsStore.SetString(LastValidatedValue, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }
            return outcome;
        }
        catch
        {
            return LicenseGrace.ApiOutcome.NetworkError;
        }
    }

    /// <summary>Free this PC's seat on the server, then clear all local license state.</summary>
    public static async Task<(bool Ok, string Message)> DeactivateAsync()
    {
        var key = SettingsStore.GetString(KeyValue);
        var instanceId = SettingsStore.GetString(InstanceValue);
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(instanceId))
        {
            // Clearing anyway removes a leftover Pro flag or timestamps even when the key or
            // instance is missing.
            ClearState();
            return (true, "No license was active on this PC.");
        }

        try
        {
            using var content = JsonBody(new { key, instanceId });
            using var resp = await Http.PostAsync(ApiBase + "deactivate", content).ConfigureAwait(false);
            var serverOk = LicenseApiParser.ParseDeactivate(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            ClearState(); // free the local side even if the server seat couldn't be released
            Log.Line($"License: deactivate server={serverOk}");
            return (true, serverOk
                ? "License deactivated — the seat is free for another PC."
                : "Deactivated locally (the server did not confirm the seat release — contact support if the seat stays occupied).");
        }
        catch (Exception ex)
        {
            Log.Line("License: deactivate failed (" + ex.GetType().Name + ")");
            return (false, "Could not reach the license server — check your connection and try again.");
        }
    }

    /// <summary>Background revalidation entry point; applies the grace policy from LicenseGrace.</summary>
    public static async Task<StartupCheck> RevalidateAtStartupAsync()
    {
        if (!IsPro)
        {
            return StartupCheck.None;
        }

        var now = DateTime.UtcNow;
        // A missing or unreadable timestamp becomes MinValue, which forces revalidation and, if
        // offline, the banner.
        var last = ParseUtc(SettingsStore.GetString(LastValidatedValue)) ?? DateTime.MinValue;
        if (!LicenseGrace.ShouldRevalidate(now, last))
        {
            return StartupCheck.None;
        }

        // ValidateAsync may advance LastValidatedUtc, but Decide still gets the older value; on
        // Valid it returns ProOn no matter what.
        var outcome = await ValidateAsync().ConfigureAwait(false);
        if (outcome == LicenseGrace.ApiOutcome.Invalid)
        {
            TelemetryService.Track("stretch_pro_validate_failed",
                new { reason = "invalid" });
        }
        else if (outcome == LicenseGrace.ApiOutcome.NetworkError)
        {
            TelemetryService.Track("stretch_pro_validate_failed",
                new { reason = "network" });
        }

        // Invalid arrives here as ProOff from Decide, no matter how recent the last check was.
        switch (LicenseGrace.Decide(now, last, outcome))
        {
            case LicenseGrace.Decision.ProOff:
                // Only the flag is cleared; key and instance stay stored, so a later ValidateAsync
                // can still reach the server with them.
                SettingsStore.SetInt(ProActiveValue, 0);
                IsPro = false;
                Log.Line("License: downgraded (server says invalid)");
                return StartupCheck.Downgraded;
            case LicenseGrace.Decision.ProOnWithBanner:
                // Days counted from the last successful check, e.g. 46 days after it this logs
                // "46".
                Log.Line($"License: unverifiable for {(now - last).TotalDays:F0} days — fail-open with banner");
                return StartupCheck.StaleBanner;
            default:
                return StartupCheck.None;
        }
    }

    /// <summary>License API base URL; the action name (activate/validate/deactivate) is appended.</summary>
    private const string ApiBase = "https://license.example/license/";

    private static HttpClient CreateClient()
    {
        // The short timeout keeps startup revalidation from hanging; a timeout ends up as
        // NetworkError or a "could not reach" message.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.Add("User-Agent", "PriveLix/1.3.0");
        return client;
    }

    private static StringContent JsonBody<T>(T payload)
        => new(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

    private static void ClearState()
    {
        // Timestamps are deleted too, so a later activation starts from fresh dates.
        SettingsStore.Delete(KeyValue);
        SettingsStore.Delete(InstanceValue);
        SettingsStore.Delete(LastValidatedValue);
        SettingsStore.Delete(ActivatedValue);
        // The flag is set to 0 rather than deleted, so Initialize reads it as not Pro.
        SettingsStore.SetInt(ProActiveValue, 0);
        IsPro = false;
        ActivatedUtc = null;
    }

    private static DateTime? ParseUtc(string? s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToUniversalTime()
            : null;

    /// <summary>
    /// These names are persisted store keys; renaming one orphans values already saved on existing
    /// installs.
    /// </summary>
    private const string KeyValue = "LicenseKey";
    private const string InstanceValue = "InstanceId";
    private const string LastValidatedValue = "LastValidatedUtc";
    private const string ProActiveValue = "ProActive";
    private const string ActivatedValue = "ActivatedUtc";
}

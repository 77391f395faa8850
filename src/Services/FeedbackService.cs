/*
 * Posts user feedback as JSON through a shared HttpClient with a 10-second timeout. The payload
 * adds a fixed app version, the OS description and a client id read from a local file. SendAsync
 * returns false on any exception or non-success status. After a successful status it returns the
 * response's "ok" flag, and treats a body that isn't valid JSON as success.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PriveLix.Services;

/// <summary>
/// In-app feedback. Only what the user types plus the app version,
/// the Windows version and a locally stored client id.
/// </summary>
public static class FeedbackService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private const string Endpoint = "https://feedback.example/feedback";

    public static async Task<bool> SendAsync(string message, string kind, string contact)
    {
        try
        {
            // A blank or whitespace contact is sent as null rather than as the raw text.
            var payload = new
            {
                app = "privelix",
                message,
                kind,
                contact = string.IsNullOrWhiteSpace(contact) ? null : contact,
                appVersion = "1.3.0",
                windows = RuntimeInformation.OSDescription,
                cid = GetClientId(),
            };
            string body = JsonSerializer.Serialize(payload);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(Endpoint, content).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            string respBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            try
            {
                using var doc = JsonDocument.Parse(respBody);
                // Only a JSON true counts; a missing "ok" or any other value, such as "ok": 1,
                // gives false.
                return doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            }
            catch { return true; }
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the id file but never creates it; a missing or unreadable file gives an empty id.
    /// </summary>
    private static string GetClientId()
    {
        try
        {
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveLix", "client_id");
            if (System.IO.File.Exists(path))
                return System.IO.File.ReadAllText(path).Trim();
        }
        catch { }
        return string.Empty;
    }
}

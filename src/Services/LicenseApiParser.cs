using System.Text.Json;

namespace PriveLix.Services;

/// <summary>Pure parsers for the license API responses. Plain strings in, plain data out — testable without a network.</summary>
public static class LicenseApiParser
{
    /// <summary>Parse an activate response body. A success is <c>{ "activated": true, "instanceId": "..." }</c>; a refusal is <c>{ "error": "..." }</c>.</summary>
    public static ActivateResult ParseActivate(string body)
    {
        // Malformed JSON throws JsonException here, unlike the validate and deactivate parsers;
        // ActivateAsync's catch turns it into the "could not reach" message.
        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Activate response is not a JSON object.");
        }

        // Only a JSON true counts; "activated": "true" or 1 falls through to the refusal path.
        if (root.TryGetProperty("activated", out var activated) && activated.ValueKind == JsonValueKind.True)
        {
            // A success with no string instanceId still activates, with an empty id. ValidateAsync
            // and DeactivateAsync then treat that install as having no license.
            var instanceId = root.TryGetProperty("instanceId", out var idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()!
                : string.Empty;
            return new ActivateResult(true, instanceId, string.Empty);
        }

        // A missing or non-string error maps to the generic refusal sentence through the default
        // arm.
        var error = root.TryGetProperty("error", out var errorEl) && errorEl.ValueKind == JsonValueKind.String
            ? errorEl.GetString()!
            : string.Empty;
        return new ActivateResult(false, string.Empty, FriendlyActivateError(error));
    }

    /// <summary>Map an activate wire error ("invalid_key", "revoked", "limit_reached", or anything else) to a friendly sentence shown to the user.</summary>
    public static string FriendlyActivateError(string error) =>
        error switch
        {
            "invalid_key" => "That key doesn't look right — check for typos.",
            "revoked" => "This key was refunded/revoked.",
            "limit_reached" => "This key is already active on 3 PCs. Deactivate one first.",
            _ => "The license server rejected this key."
        };

    /// <summary>Parse a validate response body (<c>{ "valid": bool }</c>) into an <see cref="LicenseGrace.ApiOutcome" />. True → Valid, false → Invalid, anything else → NetworkError.</summary>
    public static LicenseGrace.ApiOutcome ParseValidate(string body)
    {
        // Every failure here becomes NetworkError rather than Invalid, so a garbled body keeps Pro
        // under the grace policy instead of downgrading.
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // A missing "valid" property is treated as unverifiable, not as a refusal.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("valid", out var valid))
            {
                return LicenseGrace.ApiOutcome.NetworkError;
            }

            return valid.ValueKind switch
            {
                JsonValueKind.True => LicenseGrace.ApiOutcome.Valid,
                JsonValueKind.False => LicenseGrace.ApiOutcome.Invalid,
                _ => LicenseGrace.ApiOutcome.NetworkError
            };
        }
        catch (JsonException)
        {
            return LicenseGrace.ApiOutcome.NetworkError;
        }
    }

    /// <summary>Parse a deactivate response body. Only a literal <c>{ "deactivated": true }</c> counts as success — anything else (false, garbage, missing key) is false.</summary>
    public static bool ParseDeactivate(string body)
    {
        // Parse failures mean "not confirmed"; the caller still clears local state either way.
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("deactivated", out var deactivated)
                && deactivated.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Result of parsing an activate response.</summary>
    public readonly record struct ActivateResult(bool Activated, string InstanceId, string Message);
}

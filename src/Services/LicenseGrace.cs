namespace PriveLix.Services;

/// <summary>
/// Pure grace policy for online revalidation. No I/O, no timers — unit-tested directly.
/// Revalidate every 14 days; after 45 days without a successful check Pro stays on,
/// but with a banner.
/// </summary>
public static class LicenseGrace
{
    /// <summary>
    /// The check is strictly greater, so day 14 exactly does not revalidate, e.g. last check at 1
    /// Jan 00:00 first revalidates just after 15 Jan 00:00.
    /// </summary>
    public const int RevalidateAfterDays = 14;
    /// <summary>
    /// Past 45 days without a successful check, Pro stays on but the caller shows a banner. Only an
    /// explicit Invalid turns Pro off.
    /// </summary>
    public const int OfflineGraceDays = 45;

    public static bool ShouldRevalidate(DateTime nowUtc, DateTime lastValidatedUtc)
        => nowUtc - lastValidatedUtc > TimeSpan.FromDays(RevalidateAfterDays);

    /// <summary>
    /// Decide what to do after a validation attempt.
    /// Valid/Invalid are authoritative; any other outcome within the grace window keeps
    /// Pro silently; past the window it keeps Pro with a banner.
    /// </summary>
    public static Decision Decide(DateTime nowUtc, DateTime lastValidatedUtc, ApiOutcome outcome) => outcome switch
    {
        ApiOutcome.Valid => Decision.ProOn,
        ApiOutcome.Invalid => Decision.ProOff,
        _ => nowUtc - lastValidatedUtc > TimeSpan.FromDays(OfflineGraceDays)
            ? Decision.ProOnWithBanner
            : Decision.ProOn
    };

    /// <summary>Result of checking the key online.</summary>
    public enum ApiOutcome { NotChecked, Valid, Invalid, NetworkError }

    /// <summary>What the caller should do with the user's Pro state.</summary>
    public enum Decision { ProOn, ProOnWithBanner, ProOff }
}

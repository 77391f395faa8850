/*
 * Checks LicenseGrace's timing rules against a fixed UTC last-check time: when a stored license is
 * due for revalidation, and whether Pro stays on for each API outcome and elapsed time.
 */
using PriveLix.Services;

namespace PriveLix.Tests;

public class LicenseGraceTests
{
    private static readonly DateTime LastCheck = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public void RevalidatesOnlyPastFourteenDays(long ticksPast, bool expected)
        => Assert.Equal(expected, LicenseGrace.ShouldRevalidate(LastCheck.AddDays(14).AddTicks(ticksPast), LastCheck));

    [Theory]
    [InlineData(LicenseGrace.ApiOutcome.Valid, 100, LicenseGrace.Decision.ProOn)]
    [InlineData(LicenseGrace.ApiOutcome.Invalid, 0, LicenseGrace.Decision.ProOff)]
    [InlineData(LicenseGrace.ApiOutcome.NetworkError, 45, LicenseGrace.Decision.ProOn)]
    [InlineData(LicenseGrace.ApiOutcome.NotChecked, 45, LicenseGrace.Decision.ProOn)]
    [InlineData(LicenseGrace.ApiOutcome.NetworkError, 46, LicenseGrace.Decision.ProOnWithBanner)]
    [InlineData(LicenseGrace.ApiOutcome.NotChecked, 46, LicenseGrace.Decision.ProOnWithBanner)]
    public void DecideKeepsProUnlessTheServerSaysInvalid(LicenseGrace.ApiOutcome outcome, int daysSinceCheck, LicenseGrace.Decision expected)
        => Assert.Equal(expected, LicenseGrace.Decide(LastCheck.AddDays(daysSinceCheck), LastCheck, outcome));
}

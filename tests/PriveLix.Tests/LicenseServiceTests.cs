using PriveLix.Services;

namespace PriveLix.Tests;

/// <summary>
/// The paths that need no server. Nothing is stored here (the settings live in the Windows
/// registry), and no test turns Pro on.
/// </summary>
public class LicenseServiceTests
{
    [Fact]
    public async Task ActivateWithABlankKeyAsksForOneWithoutSending()
    {
        // A request would have failed here with "Could not reach the license server".
        Assert.Equal((false, "Enter a license key."), await LicenseService.ActivateAsync("  \t "));
        Assert.False(LicenseService.IsPro);
    }

    [Fact]
    public async Task DeactivateWithNothingStoredEndsWithProOff()
    {
        Assert.Equal((true, "No license was active on this PC."), await LicenseService.DeactivateAsync());
        Assert.False(LicenseService.IsPro);
    }

    [Fact]
    public async Task StartupRevalidationDoesNothingWithoutPro()
        => Assert.Equal(LicenseService.StartupCheck.None, await LicenseService.RevalidateAtStartupAsync());
}

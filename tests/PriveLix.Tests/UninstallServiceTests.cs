using PriveLix.Services;

namespace PriveLix.Tests;

public class UninstallServiceTests
{
    [Fact]
    public void CleanupRunsEveryStepWhenNoServiceInitialised()
    {
        // Nothing was initialised, so the EDID, NVIDIA and resolution steps have nothing to do. The
        // registry is not on this platform, so both registry deletes fail, each on its own line.
        var (allRemoved, detail) = UninstallService.RunCleanup(
            new DisplayService(), new EdidOverrideService(), new NvCustomDisplayService(), restoreWidth: true);

        Assert.False(allRemoved);
        Assert.Equal(new[] { "Settings", "Uninstall entry" }, detail.Split('\n').Select(line => line.Split(':')[0]));
    }
}

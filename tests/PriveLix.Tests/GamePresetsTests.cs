/*
 * Checks GamePresets lookups by game or executable name, which ignore case, and the flattened list
 * of every preset's executables.
 */
using PriveLix.Services;

namespace PriveLix.Tests;

public class GamePresetsTests
{
    [Fact]
    public void LookupsIgnoreCaseAndRejectUnknownNames()
    {
        Assert.Equal("Valorant", GamePresets.Find("VALORANT")?.Game);
        Assert.Null(GamePresets.Find("Minesweeper"));
        Assert.True(GamePresets.IsKnownExe("CS2.EXE"));
        Assert.False(GamePresets.IsKnownExe("notepad.exe"));
    }

    [Fact]
    public void AllExeNamesHoldsBothExecutablesOfAPresetWithTwo()
        => Assert.Subset(GamePresets.AllExeNames.ToHashSet(), new HashSet<string> { "r5apex.exe", "r5apex_dx12.exe" });
}

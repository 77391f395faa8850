/*
 * Holds a fixed list of five game presets, each with its executable names, suggested resolutions
 * and a note. Lookup by game name or by executable name ignores case.
 */
namespace PriveLix.Services;

/// <summary>
/// Curated stretched-resolution suggestions for popular titles.
/// </summary>
public static class GamePresets
{
    public sealed record Preset(string Game, string[] ExeNames, (int Width, int Height)[] Recommended, string Note);

    public static readonly IReadOnlyList<Preset> All =
    [
        new("Fortnite",  new[]{ "FortniteClient-Win64-Shipping.exe" },
            new[]{ (1440,1080), (1280,960) }, "4:3 stretched widens player models."),
        new("Valorant",  new[]{ "VALORANT-Win64-Shipping.exe" },
            new[]{ (1280,960) }, "Popular 4:3 stretch for crisp models."),
        new("Apex",      new[]{ "r5apex.exe", "r5apex_dx12.exe" },
            new[]{ (1440,1080) }, "4:3 stretched for a wider target profile."),
        new("CS2",       new[]{ "cs2.exe" },
            new[]{ (1280,960) }, "Classic 4:3 stretched; lock launch options to match."),
        new("Warzone",   new[]{ "cod.exe" },
            new[]{ (1440,1080) }, "4:3 stretched for closer-feeling targets."),
    ];

    /// <summary>
    /// Returns null when no preset's Game matches: "cs2" finds the CS2 preset, but "Counter-Strike"
    /// finds nothing.
    /// </summary>
    public static Preset? Find(string game) =>
        All.FirstOrDefault(p => string.Equals(p.Game, game, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every exe name across all presets (for auto-watching).</summary>
    public static IEnumerable<string> AllExeNames => All.SelectMany(p => p.ExeNames);

    /// <summary>
    /// Checks every executable of every preset, so both Apex executables count as known.
    /// </summary>
    public static bool IsKnownExe(string exeName) =>
        All.Any(p => p.ExeNames.Any(e => e.Equals(exeName, StringComparison.OrdinalIgnoreCase)));
}

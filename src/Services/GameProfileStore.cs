/*
 * Loads and saves per-executable resolutions as one settings string of exe:WxH entries joined by
 * ';'.
 */
namespace PriveLix.Services;

public sealed record GameProfile(string ExeName, int Width, int Height);

public static class GameProfileStore
{
    private const string ValueName = "GameProfiles";

    public static List<GameProfile> Load()
    {
        var list = new List<GameProfile>();
        var raw = SettingsStore.GetString(ValueName);
        if (string.IsNullOrEmpty(raw)) return list;

        foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // LastIndexOf keeps any ':' inside the executable name, and a part with no ':' or an
            // empty name before it is skipped. For example, "cs2.exe:1280x960" gives ("cs2.exe",
            // 1280, 960).
            int sep = part.LastIndexOf(':');
            if (sep <= 0) continue;
            string exe = part[..sep];
            var dims = part[(sep + 1)..].Split('x');
            // Zero or negative sizes are dropped, and when an executable repeats (ignoring case)
            // the first entry wins.
            if (dims.Length == 2 && int.TryParse(dims[0], out int w) && int.TryParse(dims[1], out int h) && w > 0 && h > 0)
                if (!list.Any(p => p.ExeName.Equals(exe, StringComparison.OrdinalIgnoreCase)))
                    list.Add(new GameProfile(exe, w, h));
        }
        return list;
    }

    public static void Save(IReadOnlyList<GameProfile> profiles)
    {
        // Writes the entries as given, in the format that Load parses.
        string data = string.Join(";", profiles.Select(p => $"{p.ExeName}:{p.Width}x{p.Height}"));
        SettingsStore.SetString(ValueName, data);
    }
}

/*
 * Stores per-user string and integer values under a single HKCU key. Getters open it read-only and
 * return null or the fallback when the key or value is missing, has another type, or access
 * throws. Setters create the key if needed and report failure as false, and Delete ignores a
 * missing key or value.
 */
namespace PriveLix.Services;

/// <summary>
/// Per-user settings/state in a single registry key
/// (HKCU\Software\Tier1Settings\PriveLix).
/// </summary>
public static class SettingsStore
{
    public const string KeyPath = @"Software\Tier1Settings\PriveLix";

    public static string? GetString(string name)
    {
        try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath); return k?.GetValue(name) as string; }
        catch { return null; }
    }

    public static int GetInt(string name, int fallback = 0)
    {
        // Only a DWORD read back as int counts, so a value saved with SetString returns the
        // fallback here.
        try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath); return k?.GetValue(name) is int v ? v : fallback; }
        catch { return fallback; }
    }

    public static bool SetString(string name, string value)
    {
        try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, writable: true); if (k is null) return false; k.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String); return true; }
        catch { return false; }
    }

    public static bool SetInt(string name, int value)
    {
        try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, writable: true); if (k is null) return false; k.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord); return true; }
        catch { return false; }
    }

    public static void Delete(string name)
    {
        try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: true); k?.DeleteValue(name, throwOnMissingValue: false); }
        catch { }
    }
}

using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PriveLix.Services;

/// <summary>
/// The app is a single exe with no installer: it lists itself in Windows' installed apps, and that
/// entry runs "PriveLix.exe --uninstall", which removes everything the app added.
/// </summary>
public static class UninstallService
{
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PriveLix";

    public static void RegisterUninstallEntry()
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("the exe path is unknown");
            using var k = Registry.CurrentUser.CreateSubKey(UninstallKeyPath, writable: true);
            k.SetValue("DisplayName", "PriveLix");
            k.SetValue("DisplayVersion", "1.3.0");
            k.SetValue("DisplayIcon", exe);
            k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) { Log.Line("uninstall entry: not registered (" + ex.Message + ")"); }
    }

    /// <summary>
    /// Runs every step even when an earlier one fails or a service never initialised; Detail has
    /// one line per failed step.
    /// </summary>
    public static (bool AllRemoved, string Detail) RunCleanup(DisplayService display, EdidOverrideService edid,
        NvCustomDisplayService nv, bool restoreWidth)
    {
        var failed = new List<string>();
        void Step(string name, Func<string?> run)
        {
            try { if (run() is { } error) failed.Add($"{name}: {error}"); }
            catch (Exception ex) { failed.Add($"{name}: {ex.Message}"); }
        }

        if (edid.MonitorClassKeyPath is not null)
            Step("EDID override", () => edid.RemoveAll(out var d) ? null : d);

        var adapterRestarted = false;
        if (nv.Available)
            Step("NVIDIA custom resolution", () =>
            {
                // RemoveAllCustom restarts the NVIDIA adapter once the value is gone.
                adapterRestarted = nv.RemoveAllCustom(out var d);
                nv.DeleteStashedTemplate();
                return adapterRestarted ? null : d;
            });

        // A display service that never captured the native mode has nothing to go back to.
        if (restoreWidth && display.NativeMode is not null)
            Step("Native resolution", () =>
            {
                if (adapterRestarted)
                {
                    display.RecoverAfterAdapterRestart();
                    return null;
                }
                var r = display.RevertToNative();
                return r.Success ? null : r.Message;
            });

        Step("Settings", () => { Registry.CurrentUser.DeleteSubKeyTree(SettingsStore.KeyPath, throwOnMissingSubKey: false); return null; });
        Step("Uninstall entry", () => { Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false); return null; });
        return (failed.Count == 0, string.Join("\n", failed));
    }

    /// <summary>Removes the consent file, client id and log.</summary>
    public static void DeleteLocalAppData()
    {
        try
        {
            Directory.Delete(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveLix"), recursive: true);
        }
        catch { }
    }

    /// <summary>Opens Explorer with the exe selected, so the user can delete it.</summary>
    public static void OpenExeFolder()
    {
        // Swallowed without a log line: the log folder is already gone at this point.
        try { Process.Start("explorer.exe", $"/select,\"{Environment.ProcessPath}\""); }
        catch { }
    }
}

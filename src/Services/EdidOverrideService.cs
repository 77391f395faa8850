/*
 * Adds custom display modes by writing a rebuilt EDID into an EDID_OVERRIDE subkey of the
 * monitor's device class key in HKLM, then restarting monitor devices so the new EDID is read.
 * Initialize must run first. It resolves the class key path and the monitor's original EDID from
 * the Enum\DISPLAY tree, and Available reports whether both were found. AddResolutions merges the
 * requested modes with the list stored in the PriveLixModes value on the same class key, rebuilds
 * the override from the original EDID through EdidEditor, and rewrites both; RemoveAll deletes
 * both. A restart disables and re-enables each present monitor-class device through SetupAPI.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static PriveLix.Services.NativeMethods;

namespace PriveLix.Services;

/// <summary>
/// Adds custom scaled-resolution modes by rewriting the monitor's EDID
/// (<c>Control\Class\{4D36E96E-...-08002BE10318}\####\EDID_OVERRIDE</c>) and
/// restarting the monitor device so Windows re-parses it. ADMIN REQUIRED.
///
/// The keys live under HKLM, so the resolutions stay until the user removes them.
/// </summary>
public sealed class EdidOverrideService
{
    /// <summary>
    /// The monitor device setup class. The display's DeviceKey must contain it, and RestartMonitors
    /// enumerates devices of this class.
    /// </summary>
    private const string MonitorClassGuid = "{4d36e96e-e325-11ce-bfc1-08002be10318}";
    private const string DisplayClassGuidStr = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    // Value holding PriveLix's own modes, so "ListCustom"/"RemoveAll"
    // operate only on what this app added.
    private const string ModesValue = "PriveLixModes";

    /// <summary>
    /// Path relative to HKLM with the registry-root prefix cut off, ending in the four-digit
    /// instance subkey; it is null until Initialize succeeds, and again after Initialize fails.
    /// </summary>
    public string? MonitorClassKeyPath { get; private set; }   // SYSTEM\CurrentControlSet\Control\Class\{guid}\####
    /// <summary>
    /// Holds the monitor's raw EDID, never the override, so each rebuild starts from the monitor's
    /// own data.
    /// </summary>
    public byte[]? Edid { get; private set; }
    /// <summary>Which EDID strategy built the last override.</summary>
    public string LastStrategy { get; private set; } = "none";
    /// <summary>
    /// 128 bytes is one EDID block, the least the builder can work from.
    /// </summary>
    public bool Available => MonitorClassKeyPath != null && Edid != null && Edid.Length >= 128;

    /// <summary>Resolves the active monitor's class key + EDID. Call once at startup.</summary>
    public void Initialize(string primaryAdapterDeviceName)
    {
        try
        {
            // cb must hold the struct size before the call. Device index 0 under an adapter name
            // yields the first monitor attached to that adapter.
            var disp = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            if (!EnumDisplayDevices(primaryAdapterDeviceName, 0, ref disp, 0)) return;
            string key = disp.DeviceKey; // e.g. ...\Class\{4D36E96E-...}\0001[\...]
            // Only keys under the monitor class are accepted; any other key leaves the service
            // unavailable.
            if (key.IndexOf(@"Class\", StringComparison.OrdinalIgnoreCase) < 0 ||
                !key.Contains(MonitorClassGuid, StringComparison.OrdinalIgnoreCase)) return;

            // DeviceKey begins with a registry-root prefix, and cutting from "SYSTEM" (matched
            // without regard to case) gives a path HKLM can open. If "SYSTEM" is absent, start is
            // -1, Substring throws and the catch clears both fields.
            int start = key.IndexOf("SYSTEM", StringComparison.OrdinalIgnoreCase);
            MonitorClassKeyPath = key.Substring(start);

            // Relies on the key ending with the instance subkey: ...\{class}\0001 gives "0001",
            // which the Driver value of the matching Enum entry also ends with.
            string classSub = MonitorClassKeyPath[^4..]; // "0001"
            Edid = ReadEdidForClassSub(classSub);
            Log.Line($"EdidOverride init: monitor='{disp.DeviceString}' classSub={classSub} " +
                     $"edidBlocks={(Edid?.Length ?? 0) / 128}");
        }
        catch { MonitorClassKeyPath = null; Edid = null; }
    }

    /// <summary>Reads the raw (unmodified) EDID for the monitor under <paramref name="classSub"/>.</summary>
    private static byte[]? ReadEdidForClassSub(string classSub)
    {
        // Each Enum\DISPLAY\<model>\<instance> key has a Driver value naming its class subkey. The
        // first instance whose Driver ends with classSub and whose Device Parameters hold an EDID
        // of at least one block wins; if none does, the result is null.
        using var displayRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY");
        if (displayRoot == null) return null;
        foreach (var model in displayRoot.GetSubKeyNames())
        using (var modelKey = displayRoot.OpenSubKey(model))
        {
            if (modelKey == null) continue;
            foreach (var inst in modelKey.GetSubKeyNames())
            using (var instKey = modelKey.OpenSubKey(inst))
            {
                var driver = instKey?.GetValue("Driver") as string;
                if (driver == null || !driver.EndsWith(classSub, StringComparison.OrdinalIgnoreCase)) continue;
                using var dp = instKey!.OpenSubKey(@"Device Parameters");
                var e = dp?.GetValue("EDID") as byte[];
                if (e is { Length: >= 128 }) return e;
            }
        }
        return null;
    }

    /// <summary>Custom modes PriveLix has added (per our own side-list).</summary>
    public List<EdidEditor.Mode> ListCustom()
    {
        var list = new List<EdidEditor.Mode>();
        if (MonitorClassKeyPath == null) return list;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(MonitorClassKeyPath);
            // The side-list is one string of WxHxHz entries joined by ';'. For example,
            // "1440x1080x240;1280x960x144" yields two modes, while an entry without exactly three
            // integer parts, such as "1440x1080", is skipped.
            if (k?.GetValue(ModesValue) is not string s) return list;
            foreach (var part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var bits = part.Split('x');
                if (bits.Length == 3 && int.TryParse(bits[0], out var w) && int.TryParse(bits[1], out var h) && int.TryParse(bits[2], out var hz))
                    list.Add(new EdidEditor.Mode(w, h, hz));
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Appends <paramref name="newModes"/> as extra detailed timings and writes the override.
    /// The EDID blocks are built from the monitor's clean original EDID on EVERY write (rather
    /// than patching our previous output). <see cref="EdidEditor.TryBuildOverride"/> then picks
    /// whichever block strategy can fit everything in.
    /// </summary>
    public bool AddResolutions(IReadOnlyList<EdidEditor.Mode> newModes, out string detail)
    {
        detail = string.Empty;
        if (!Available) { detail = "Monitor EDID/class key not resolved."; return false; }

        // Starts from the stored list so earlier additions survive; a requested mode equal in
        // width, height and refresh to one already present is not added a second time.
        var merged = new List<EdidEditor.Mode>(ListCustom());
        foreach (var m in newModes)
            if (!merged.Any(x => x.Width == m.Width && x.Height == m.Height && x.RefreshHz == m.RefreshHz))
                merged.Add(m);

        // The override is built from the original Edid with the full merged list each time.
        // LastStrategy is recorded even when the build fails.
        if (!EdidEditor.TryBuildOverride(Edid!, merged, out var newBlocks, out detail, out var strategy))
        {
            LastStrategy = strategy;
            Log.Line($"AddResolutions: build failed (strategy={strategy}): {detail}");
            return false;
        }
        LastStrategy = strategy;

        try
        {
            Log.Line($"AddResolutions: writing override to HKLM\\{MonitorClassKeyPath}\\EDID_OVERRIDE " +
                     $"blocks={string.Join(",", newBlocks.Keys)} strategy={strategy} " +
                     $"(modes={string.Join(";", merged.Select(m => $"{m.Width}x{m.Height}x{m.RefreshHz}"))})");
            // The key is opened writable and created if missing; this write and the side-list
            // write both need write access to HKLM.
            using var ov = Registry.LocalMachine.CreateSubKey(MonitorClassKeyPath + @"\EDID_OVERRIDE", true);
            if (ov == null) { detail = "Could not open EDID_OVERRIDE key (run as administrator)."; Log.Line("AddResolutions: CreateSubKey returned null"); return false; }
            // Old values are deleted first, so a block from an earlier, larger override cannot
            // remain beside the new ones.
            foreach (var name in ov.GetValueNames()) ov.DeleteValue(name, false);
            // Each block is stored as a binary value named after its key in newBlocks.
            foreach (var kv in newBlocks) ov.SetValue(kv.Key.ToString(), kv.Value, RegistryValueKind.Binary);

            // The side-list goes onto the class key itself, after the override. If writing the
            // override throws, the stored list keeps its old content.
            using var side = Registry.LocalMachine.CreateSubKey(MonitorClassKeyPath, true);
            side?.SetValue(ModesValue, string.Join(";", merged.Select(m => $"{m.Width}x{m.Height}x{m.RefreshHz}")), RegistryValueKind.String);
            Log.Line("AddResolutions: override + side-list written OK");
        }
        catch (UnauthorizedAccessException) { detail = "Access denied — run as administrator."; Log.Line("AddResolutions: UnauthorizedAccessException writing override"); return false; }
        catch (Exception ex) { detail = "Failed writing override: " + ex.Message; Log.Line("AddResolutions: write exception " + ex); return false; }

        // A failed restart still returns true because the registry already holds the override;
        // only the detail text differs.
        if (!RestartMonitors(out var err))
        {
            detail = "Override written, but device restart failed: " + err +
                     " (a sign-out/reboot will apply it).";
            return true; // file is persisted; will take effect after sign-out
        }

        // The count covers the modes passed in, including any that were already in the side-list.
        detail = $"Added {newModes.Count} custom resolution(s); monitor re-detected.";
        return true;
    }

    /// <summary>Removes all overrides and restores detection.</summary>
    public bool RemoveAll(out string detail)
    {
        detail = string.Empty;
        // Unlike AddResolutions, removal needs only the class key, not the EDID.
        if (MonitorClassKeyPath == null) { detail = "Monitor class key not resolved."; return false; }
        try
        {
            // Both deletions pass false, so a missing subkey or value is not an error. If the
            // class key cannot be opened, nothing is deleted and the method still reports success.
            using var k = Registry.LocalMachine.OpenSubKey(MonitorClassKeyPath, true);
            k?.DeleteSubKeyTree("EDID_OVERRIDE", false);
            k?.DeleteValue(ModesValue, false);
        }
        catch (UnauthorizedAccessException) { detail = "Access denied — run as administrator."; return false; }
        catch (Exception ex) { detail = "Failed removing override: " + ex.Message; return false; }

        // The restart result is ignored, because the removal has already happened in the registry.
        RestartMonitors(out _);
        detail = "Removed all custom resolutions; monitor re-detected.";
        return true;
    }

    // ---------------------------------------------------------------- restart

    private static bool RestartMonitors(out string error)
    {
        error = string.Empty;
        var classGuid = new Guid(MonitorClassGuid);
        // DIGCF_PRESENT limits the set to monitors that are currently connected.
        IntPtr set = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
        if (set == INVALID_HANDLE_VALUE) { error = "SetupDiGetClassDevs failed."; Log.Line("restart: SetupDiGetClassDevs INVALID_HANDLE"); return false; }

        try
        {
            var data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            bool any = false;
            // SetupDiEnumDeviceInfo returns false once i passes the last device, which ends the
            // loop. Every monitor in the class is restarted, not only the one whose key was
            // overridden.
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                bool off = ChangeState(set, ref data, DICS_DISABLE);
                // Each device waits 200 ms between disable and enable, so a restart takes at least
                // 200 ms per monitor.
                System.Threading.Thread.Sleep(200);
                bool on  = ChangeState(set, ref data, DICS_ENABLE);
                Log.Line($"restart: monitor[{i}] disable={off} enable={on} lastErr={Marshal.GetLastWin32Error()}");
                // Success means at least one device accepted the enable; a failed disable does not
                // count against it.
                if (on) any = true;
                // Resets cbSize to the struct size that SetupDiEnumDeviceInfo needs before the
                // next call.
                data.cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>();
            }
            if (!any) error = "No monitor device accepted the restart.";
            Log.Line($"restart: done any={any}");
            return any;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    private static bool ChangeState(IntPtr set, ref SP_DEVINFO_DATA data, uint stateChange)
    {
        // Uses DIF_PROPERTYCHANGE with the given DICS_DISABLE or DICS_ENABLE; config-specific
        // scope with HwProfile 0 targets the current hardware profile.
        var p = new SP_PROPCHANGE_PARAMS
        {
            ClassInstallHeader = new SP_CLASSINSTALL_HEADER
            {
                cbSize = (uint)Marshal.SizeOf<SP_CLASSINSTALL_HEADER>(),
                InstallFunction = DIF_PROPERTYCHANGE
            },
            StateChange = stateChange,
            Scope = DICS_FLAG_CONFIGSPECIFIC,
            HwProfile = 0
        };
        // Because && short-circuits, the class installer runs only if the parameters were attached
        // to the device.
        return SetupDiSetClassInstallParams(set, ref data, ref p,
                   (uint)Marshal.SizeOf<SP_PROPCHANGE_PARAMS>())
               && SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, set, ref data);
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using PriveLix;

namespace PriveLix.Services;

/// <summary>
/// Locates the NVIDIA display-adapter key under the display class (e.g. "0000")
/// and provides HKLM read/write + adapter restart. Requires administrator to write.
/// </summary>
public sealed class NvCustomDisplayService
{
    private const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\" + DisplayClassGuid;
    /// <summary>
    /// One record in the CustomDisplay blob is this many bytes; records sit back to back from
    /// offset 0.
    /// </summary>
    private const int RecordSize = 304;
    /// <summary>
    /// Every write pads to this fixed length, so a single record is followed by zero bytes; 9984 is
    /// 32 whole records of 304.
    /// </summary>
    private const int BufferSize = 9984;
    private const string CustomDisplayValue = "CustomDisplay";
    private const string TemplateValue = "PriveLixTemplate";

    /// <summary>HKLM path of the active NVIDIA adapter key (e.g. SYSTEM\...\{4d36e968-...}\0000), if found.</summary>
    public string? AdapterKeyPath { get; private set; }
    /// <summary>The 4-digit subkey name under the display class, for SetupDi matching.</summary>
    public string? AdapterSub { get; private set; }

    public bool Available => AdapterKeyPath is not null;

    /// <summary>Find the NVIDIA adapter key, preferring the one matching the primary display device string.</summary>
    public void Initialize(string? primaryDeviceString)
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (root is null) return;
            string? firstNV = null;
            foreach (var sub in root.GetSubKeyNames())
            {
                // Only four-character subkeys are adapter instances; siblings such as "Properties"
                // are skipped.
                if (sub.Length != 4) continue;
                using var k = root.OpenSubKey(sub);
                if (k is null) continue;
                if (k.GetValue("NV_Modes") is null) continue; // not an NVIDIA display adapter instance
                string desc = k.GetValue("DriverDesc") as string ?? string.Empty;
                if (!string.IsNullOrEmpty(primaryDeviceString) &&
                    desc.Equals(primaryDeviceString, StringComparison.OrdinalIgnoreCase))
                {
                    AdapterSub = sub;
                    AdapterKeyPath = DisplayClassKey + "\\" + sub;
                    return; // exact primary match wins
                }
                // Keeps the first NVIDIA instance in enumeration order as the fallback when no
                // DriverDesc matches the primary device string.
                firstNV ??= sub;
            }
            if (firstNV != null)
            {
                AdapterSub = firstNV;
                AdapterKeyPath = DisplayClassKey + "\\" + firstNV;
            }
        }
        catch { AdapterKeyPath = null; AdapterSub = null; }
    }

    /// <summary>
    /// Parse every (width,height) from the records in the driver's CustomDisplay blob.
    /// </summary>
    public List<(int Width, int Height)> ListCustomModes()
    {
        var list = new List<(int, int)>();
        byte[]? data = ReadCustomDisplay();
        if (data is null) return list;
        // Walks whole records only; a trailing partial record is ignored.
        for (int off = 0; off + RecordSize <= data.Length; off += RecordSize)
        {
            // The first record without the 03 11 header ends the list, so zero padding after the
            // last record stops the scan.
            if (data[off] != 0x03 || data[off + 1] != 0x11) break;
            int cW = (int)ReadU32(data, off + 8);
            int cH = (int)ReadU32(data, off + 12);
            // Records outside 1..7680 x 1..4320 are skipped but do not end the scan.
            if (cW <= 0 || cH <= 0 || cW > 7680 || cH > 4320) continue;
            // Duplicate resolutions are reported once, in first-seen order.
            if (!list.Contains((cW, cH))) list.Add((cW, cH));
        }
        return list;
    }

    /// <summary>
    /// Little-endian read; values with the top bit set turn negative once cast to int and are then
    /// rejected by the range check.
    /// </summary>
    private static uint ReadU32(byte[] b, int off) => (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24));

    /// <summary>Read the current CustomDisplay binary, or null if absent.</summary>
    public byte[]? ReadCustomDisplay()
    {
        if (AdapterKeyPath is null) return null;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(AdapterKeyPath);
            return k?.GetValue(CustomDisplayValue) as byte[];
        }
        catch { return null; }
    }

    /// <summary>
    /// Write a CustomDisplay blob whose single record advertises the chosen resolution,
    /// then restart the NVIDIA adapter. The record is a copy of the driver's native
    /// record with only the resolution fields patched; without such a template, a
    /// record is built from the panel's native timing.
    /// </summary>
    public bool SetActiveCustomMode(int width, int height, NvApi.NativeTiming? nativeTiming, byte[]? monitorId, out string detail)
    {
        detail = string.Empty;
        if (AdapterKeyPath is null) { detail = "NVIDIA adapter key not resolved."; return false; }

        // Template = the driver's own record, stashed earlier (PriveLixTemplate)
        // or read straight from CustomDisplay.
        byte[]? recordTemplate = GetTemplateRecord();

        byte[] rec;
        if (recordTemplate is not null)
        {
            // Cloned so the cached or stashed template is never modified in place.
            rec = (byte[])recordTemplate.Clone();
            // Patch only the resolution fields.
            foreach (int o in new[] { 8, 36, 52 })
                WriteU32(rec, o, (uint)width);
            foreach (int o in new[] { 12, 40, 56 })
                WriteU32(rec, o, (uint)height);
        }
        else
        {
            // Fallback: no template, so build a record from the native timing.
            if (nativeTiming is not { } t || monitorId is null || monitorId.Length != 4)
            {
                detail = "Could not read the panel's native timing (NVAPI) to build a custom mode.";
                return false;
            }
            rec = BuildRecordFromScratch(width, height, t, monitorId);
            // The generated record becomes the stashed template, so later applies patch it instead
            // of rebuilding.
            StashTemplate(rec);
            Log.Line($"NvCustom: generated record from scratch (native {t.HVisible}x{t.VVisible}@{t.RefreshHz}, hTotal={t.HTotal} vTotal={t.VTotal})");
        }

        // The new blob holds only this one record; any other modes previously in CustomDisplay are
        // dropped.
        byte[] newBuf = new byte[BufferSize];
        Array.Copy(rec, 0, newBuf, 0, RecordSize);

        Log.Line($"NvCustom: setting active custom mode {width}x{height} (native timing tag='{ReadTimingTag(rec)}') to HKLM\\{AdapterKeyPath}");

        if (!WriteValue(CustomDisplayValue, newBuf, out detail)) return false;
        if (!RestartNvidiaAdapter(out string restartErr))
        {
            detail = $"CustomDisplay written for {width}x{height}, but adapter restart failed: {restartErr} (a reboot will apply it).";
            // Still reports success: the value is written and takes effect after a reboot.
            return true;
        }
        detail = $"Set active custom mode {width}x{height} and restarted the NVIDIA adapter.";
        return true;
    }

    /// <summary>
    /// Remove the CustomDisplay value entirely, then restart the NVIDIA adapter.
    /// </summary>
    public bool RemoveAllCustom(out string detail)
    {
        detail = string.Empty;
        if (AdapterKeyPath is null) { detail = "NVIDIA adapter key not resolved."; return false; }
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(AdapterKeyPath, writable: true);
            k?.DeleteValue(CustomDisplayValue, throwOnMissingValue: false);
        }
        catch (UnauthorizedAccessException) { detail = "Access denied — run as administrator."; return false; }
        catch (Exception ex) { detail = "Failed clearing CustomDisplay: " + ex.Message; return false; }

        // The value is already gone; a failed restart means only a reboot applies its removal.
        if (!RestartNvidiaAdapter(out string restartErr))
        {
            detail = $"Removed the custom resolution, but adapter restart failed: {restartErr} (a reboot will apply it).";
            return false;
        }
        detail = "Removed the custom resolution and restarted the NVIDIA adapter.";
        return true;
    }

    /// <summary>
    /// The 304-byte CustomDisplay record used as template. Prefers the stashed
    /// template; failing that takes the first record of the current CustomDisplay
    /// blob and stashes it.
    /// </summary>
    private byte[]? GetTemplateRecord()
    {
        try
        {
            // Opened writable so a template found in CustomDisplay can be stashed in the same
            // pass.
            using var k = Registry.LocalMachine.OpenSubKey(AdapterKeyPath!, writable: true);
            // A stashed template is used only if it is exactly one record long and starts with
            // 0x03.
            if (k?.GetValue(TemplateValue) is byte[] t && t.Length == RecordSize && t[0] == 0x03)
                return t;
            // No stashed template yet — take the driver's own record off CustomDisplay.
            if (ReadCustomDisplay() is byte[] cd && cd.Length >= RecordSize &&
                cd[0] == 0x03 && cd[1] == 0x11)
            {
                var s = new byte[RecordSize];
                Array.Copy(cd, 0, s, 0, RecordSize);
                k?.SetValue(TemplateValue, s, RegistryValueKind.Binary); // stash for next time
                return s;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Remove the stashed template so the next apply takes it from CustomDisplay again.
    /// </summary>
    public void DeleteStashedTemplate()
    {
        if (AdapterKeyPath is null) return;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(AdapterKeyPath, writable: true);
            k?.DeleteValue(TemplateValue, throwOnMissingValue: false);
        }
        catch { }
    }

    // Store a record as the template for later applies.
    private void StashTemplate(byte[] rec)
    {
        try
        {
            // CreateSubKey also opens an existing key; failures are swallowed because stashing is
            // optional.
            using var k = Registry.LocalMachine.CreateSubKey(AdapterKeyPath!, writable: true);
            k?.SetValue(TemplateValue, rec, RegistryValueKind.Binary);
        }
        catch { }
    }

    /// <summary>
    /// Fallback record builder: a zeroed 304-byte record filled with the chosen
    /// resolution and the panel's native timing.
    /// </summary>
    private static byte[] BuildRecordFromScratch(int width, int height, NvApi.NativeTiming t, byte[] monitorId)
    {
        var rec = new byte[RecordSize];
        // Same 03 11 header that ListCustomModes and GetTemplateRecord require.
        rec[0] = 0x03; rec[1] = 0x11;
        Array.Copy(monitorId, 0, rec, 4, 4);          // bytes 4-7: monitor id
        WriteU32(rec, 8, (uint)width);                //   W
        WriteU32(rec, 12, (uint)height);              //   H
        rec[16] = 0x15; rec[20] = 32;
        WriteU32(rec, 36, (uint)width);               //   Wt
        WriteU32(rec, 40, (uint)height);              //   Ht
        WriteU32(rec, 52, (uint)width);               //   Wt2
        WriteU32(rec, 56, (uint)height);              //   Ht2
        // Native timing.
        WriteU32(rec, 68, (uint)t.HVisible);          //   W again
        WriteU32(rec, 72, (uint)t.VVisible);          //   H again
        WriteU32(rec, 76, (uint)t.HVisible);          //   W again
        WriteU16(rec, 80, (ushort)t.HFront);          //   hFront
        WriteU16(rec, 82, (ushort)t.HSync);           //   hSync
        WriteU32(rec, 84, (uint)t.HTotal);            //   hTotal
        WriteU32(rec, 88, (uint)t.VVisible);          //   H again
        WriteU16(rec, 92, (ushort)t.VFront);          //   vFront
        WriteU16(rec, 94, (ushort)t.VSync);           //   vSync
        WriteU16(rec, 96, (ushort)t.VTotal);          //   vTotal
        WriteU16(rec, 98, 1);
        WriteU16(rec, 102, 0x0061);
        // Native pixel clock.
        long pixHz = (long)t.HTotal * t.VTotal * t.RefreshHz;
        WriteU32(rec, 104, (uint)Math.Round(pixHz / 10000.0));   // pixel clock / 10000
        WriteU32(rec, 108, (uint)Math.Round(pixHz / 1000.0));    // pixel clock / 1000
        WriteU16(rec, 116, (ushort)t.RefreshHz);  // native refresh (Hz)
        WriteU16(rec, 118, 0x0055);
        WriteU32(rec, 120, (uint)(t.RefreshHz * 1000)); // native refresh × 1000
        rec[128] = 0x01; rec[130] = 3; rec[131] = 2; rec[132] = 14;
        WriteU16(rec, 134, 0x0053);
        rec[137] = 28; rec[139] = 64;
        var tag = Encoding.ASCII.GetBytes($"CUST:{t.HVisible}x{t.VVisible}x{t.RefreshHz}.000Hz");
        // Capped at 164 bytes, the space from offset 140 to the end of the 304-byte record; the
        // rest stays zero, so the tag is NUL-terminated when shorter.
        Array.Copy(tag, 0, rec, 140, Math.Min(tag.Length, 164));
        return rec;
    }

    private static void WriteU16(byte[] b, int off, ushort v)
    {
        b[off] = (byte)(v & 0xFF); b[off + 1] = (byte)((v >> 8) & 0xFF);
    }

    // ---------------------------------------------------------------- helpers

    private bool WriteValue(string name, byte[] data, out string detail)
    {
        detail = string.Empty;
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(AdapterKeyPath!, writable: true);
            if (k is null) { detail = "Could not open NVIDIA adapter key (run as administrator)."; return false; }
            k.SetValue(name, data, RegistryValueKind.Binary);
            Log.Line($"NvCustom: {name} written OK ({data.Length}B)");
            return true;
        }
        catch (UnauthorizedAccessException) { detail = "Access denied — run as administrator."; return false; }
        catch (Exception ex) { detail = "Failed writing " + name + ": " + ex.Message; Log.Line("NvCustom: write exception " + ex); return false; }
    }

    /// <summary>
    /// Extracts the NUL-terminated mode tag (e.g. "CUST:1638x890x120.000Hz") starting at
    /// byte 140 of a record, for the log line. Returns "?" if the record is too short.
    /// </summary>
    private static string ReadTimingTag(byte[] rec)
    {
        const int tagOff = 140;
        if (tagOff >= rec.Length) return "?";
        int end = tagOff;
        while (end < rec.Length && rec[end] != 0) end++;
        return System.Text.Encoding.ASCII.GetString(rec, tagOff, end - tagOff);
    }

    private static void WriteU32(byte[] b, int off, uint v)
    {
        b[off] = (byte)(v & 0xFF); b[off + 1] = (byte)((v >> 8) & 0xFF);
        b[off + 2] = (byte)((v >> 16) & 0xFF); b[off + 3] = (byte)((v >> 24) & 0xFF);
    }

    /// <summary>Disable then re-enable the NVIDIA display adapter via SetupDi, matching by subkey name.</summary>
    private bool RestartNvidiaAdapter(out string error)
    {
        error = string.Empty;
        var guid = new Guid(DisplayClassGuid);
        IntPtr set = NativeMethods.SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, NativeMethods.DIGCF_PRESENT);
        if (set == NativeMethods.INVALID_HANDLE_VALUE) { error = "SetupDiGetClassDevs failed."; return false; }
        try
        {
            var data = new NativeMethods.SP_DEVINFO_DATA { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>() };
            for (uint i = 0; NativeMethods.SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                string sub = GetDriverSub(set, ref data);
                // Matched by suffix because the driver property ends in the four-digit subkey
                // name.
                if (AdapterSub is null || !sub.EndsWith(AdapterSub, StringComparison.OrdinalIgnoreCase))
                {
                    // cbSize is reset before each SetupDiEnumDeviceInfo call on the reused struct.
                    data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>();
                    continue;
                }

                // Disable, then re-enable; a failed enable would leave the display blank.
                bool disabled = false, enabled = false;
                try
                {
                    disabled = ChangeState(set, ref data, NativeMethods.DICS_DISABLE);
                    // Pause between disable and enable so the device settles before it is turned
                    // back on.
                    System.Threading.Thread.Sleep(800);
                }
                finally
                {
                    // The enable path always runs, retried up to 3 times.
                    for (int attempt = 0; attempt < 3 && !enabled; attempt++)
                    {
                        if (attempt > 0) System.Threading.Thread.Sleep(1000);
                        enabled = ChangeState(set, ref data, NativeMethods.DICS_ENABLE);
                        Log.Line($"NvCustom restart: enable attempt {attempt + 1}/3 = {enabled} (err={System.Runtime.InteropServices.Marshal.GetLastWin32Error()})");
                    }
                }
                Log.Line($"NvCustom restart: adapter[{sub}] disable={disabled} enable={enabled}");
                // Only the first matching device is restarted; the loop returns either way.
                if (enabled) return true;
                error = "Display adapter could not be re-enabled after 3 attempts. Reboot to recover if the screen remains blank.";
                return false;
            }
            error = "NVIDIA adapter device not found for restart.";
            return false;
        }
        finally { NativeMethods.SetupDiDestroyDeviceInfoList(set); }
    }

    private static string GetDriverSub(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA data)
    {
        var buf = new byte[512];
        if (!NativeMethods.SetupDiGetDeviceRegistryProperty(set, ref data, NativeMethods.SPDRP_DRIVER, out _, buf, (uint)buf.Length, out uint needed))
            return string.Empty;
        // needed counts bytes including the UTF-16 terminator; the 2 bytes are dropped, and an
        // implausible size falls back to the whole buffer.
        int len = (int)Math.Max(0, needed) - 2;
        if (len <= 0 || len > buf.Length) len = buf.Length;
        return Encoding.Unicode.GetString(buf, 0, len).TrimEnd('\0');
    }

    private static bool ChangeState(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA data, uint stateChange)
    {
        var header = new NativeMethods.SP_CLASSINSTALL_HEADER
        {
            cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.SP_CLASSINSTALL_HEADER>(),
            InstallFunction = NativeMethods.DIF_PROPERTYCHANGE
        };
        var pcp = new NativeMethods.SP_PROPCHANGE_PARAMS
        {
            ClassInstallHeader = header,
            StateChange = stateChange,
            Scope = NativeMethods.DICS_FLAG_CONFIGSPECIFIC,
            HwProfile = 0
        };
        return NativeMethods.SetupDiSetClassInstallParams(set, ref data, ref pcp, (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.SP_PROPCHANGE_PARAMS>())
               && NativeMethods.SetupDiCallClassInstaller(NativeMethods.DIF_PROPERTYCHANGE, set, ref data);
    }
}

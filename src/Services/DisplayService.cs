/*
 * Finds the primary desktop display through Win32 device enumeration, records its current mode as
 * NativeMode and caches the distinct modes it reports, then changes resolution by first testing a
 * DEVMODE with the driver and only then committing it. Initialize must run before the other
 * instance methods, which read the device name, NativeMode or SupportedModes that it fills in. The
 * waiting methods re-resolve the device and re-enumerate modes on every pass, because the adapter
 * can vanish or change during a restart. Apply and RevertToNative report back through ApplyResult,
 * a success flag plus a message meant for the user.
 */
using System.Runtime.InteropServices;
using PriveLix.Models;

namespace PriveLix.Services;

/// <summary>
/// Outcome of a mode change; Message is user-facing text on both success and failure.
/// </summary>
public sealed record ApplyResult(bool Success, string Message)
{
    public static ApplyResult Ok(string msg) => new(true, msg);
    public static ApplyResult Fail(string msg) => new(false, msg);
}

public sealed class DisplayService
{
    public string PrimaryDeviceName { get; private set; }
    public string PrimaryDeviceString { get; private set; } = "Primary Display";
    /// <summary>
    /// Captured from the current settings in Initialize; RevertToNative applies it, and the
    /// recovery and refresh methods may swap in a freshly enumerated mode at the same resolution.
    /// </summary>
    public DisplayMode NativeMode { get; private set; }
    /// <summary>
    /// Each enumeration assigns a new list rather than changing the old one, so a reader holding
    /// the previous list keeps a stable snapshot.
    /// </summary>
    public IReadOnlyList<DisplayMode> SupportedModes { get; private set; } = Array.Empty<DisplayMode>();

    public void Initialize()
    {
        // The device is resolved first because both the current-mode capture and the mode
        // enumeration below are keyed by this device name.
        PrimaryDeviceName = FindPrimaryDeviceName(out var deviceString);
        PrimaryDeviceString = string.IsNullOrWhiteSpace(deviceString) ? "Primary Display" : deviceString!;
        NativeMode = CaptureCurrentMode(PrimaryDeviceName);
        SupportedModes = EnumerateModes(PrimaryDeviceName);
    }

    public void RefreshModes()
    {
        SupportedModes = EnumerateModes(PrimaryDeviceName);
    }

    /// <summary>Waits for the display adapter to become ready, then applies the target mode
    /// with retries. Returns the applied mode, or null if it never became available
    /// (so the caller can log instead of crashing).</summary>
    public DisplayMode? WaitForReadyAndApply(int width, int height)
    {
        // Retry up to ~10s total — the GPU service can be slow to come up after boot.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            // The sleep comes before the first check, so even an immediate success waits 400 ms;
            // 25 passes of 400 ms give the roughly 10 s budget.
            Thread.Sleep(400);
            RefreshPrimaryDevice();
            SupportedModes = EnumerateModes(PrimaryDeviceName);

            // Among modes at the requested size the highest refresh wins; for example 1920x1080 at
            // 60, 120 and 144 Hz yields the 144 Hz entry.
            var match = SupportedModes
                .Where(m => m.Width == width && m.Height == height)
                .OrderByDescending(m => m.Frequency)
                .FirstOrDefault();

            // A listed mode that Apply rejects does not end the loop; the next pass re-enumerates
            // and tries again.
            if (match is not null && Apply(match).Success)
                return match;
        }

        return null;
    }

    /// <summary>Once the adapter is back after a restart, re-applies the mode that matches the
    /// captured native resolution and adopts it as NativeMode. Falls back to NativeMode.</summary>
    public DisplayMode RecoverAfterAdapterRestart()
    {
        var recovered = WaitForReadyAndApply(NativeMode.Width, NativeMode.Height);
        // On failure NativeMode keeps its captured value, so the caller still gets the pre-restart
        // mode.
        if (recovered is not null) NativeMode = recovered;
        return NativeMode;
    }

    /// <summary>Polls until the display adapter reports the requested resolution (up to
    /// <paramref name="budgetMs"/>).</summary>
    public bool WaitForModeEnumerated(int width, int height, int budgetMs = 12_000)
    {
        // Unlike WaitForReadyAndApply this checks at once and sleeps only after a miss, so the
        // default 12 000 ms budget allows 31 checks at waited = 0, 400, … 12 000, and a budget of
        // 0 allows exactly one.
        var waited = 0;
        while (true)
        {
            RefreshPrimaryDevice();
            SupportedModes = EnumerateModes(PrimaryDeviceName);
            if (SupportedModes.Any(m => m.Width == width && m.Height == height)) return true;
            if (waited >= budgetMs) return false;
            Thread.Sleep(400);
            waited += 400;
        }
    }

    /// <summary>Re-resolves the primary display device name/string. The device can be missing
    /// or flap at the exact moment of an adapter restart; callers re-resolve before each attempt.</summary>
    public void RefreshPrimaryDevice()
    {
        var name = FindPrimaryDeviceName(out var deviceString);
        // A null name or blank description keeps the earlier value, so a momentary absence of the
        // device during a restart does not wipe what is known.
        if (name is not null) PrimaryDeviceName = name;
        if (!string.IsNullOrWhiteSpace(deviceString)) PrimaryDeviceString = deviceString!;
    }

    /// <summary>Replaces NativeMode with the highest-refresh enumerated mode at the native
    /// resolution, so its DEVMODE is the freshly enumerated one.</summary>
    public void RefreshNativeDevMode()
    {
        // Depends on SupportedModes having been refreshed; if nothing matches the native size,
        // NativeMode is left as it was.
        var refreshed = SupportedModes
            .Where(m => m.Width == NativeMode.Width && m.Height == NativeMode.Height)
            .OrderByDescending(m => m.Frequency)
            .FirstOrDefault();
        if (refreshed is not null) NativeMode = refreshed;
    }

    /// <summary>
    /// Returns every display attached to the desktop, with the primary moved to the front and the
    /// rest in enumeration order.
    /// </summary>
    public static List<(string DeviceString, bool IsPrimary)> ListAttachedDisplays()
    {
        var list = new List<(string, bool)>();
        var dd = new NativeMethods.DISPLAY_DEVICE { cb = Marshal.SizeOf<NativeMethods.DISPLAY_DEVICE>() };
        uint i = 0;
        while (NativeMethods.EnumDisplayDevices(null, i, ref dd, 0))
        {
            if (dd.StateFlags.HasFlag(NativeMethods.DisplayDeviceStateFlags.AttachedToDesktop))
            {
                var primary = dd.StateFlags.HasFlag(NativeMethods.DisplayDeviceStateFlags.PrimaryDevice);
                var entry = (dd.DeviceString, primary);
                if (primary) list.Insert(0, entry); else list.Add(entry);
            }
            i++;
            // cb must hold the struct size before each EnumDisplayDevices call, so it is reset
            // after every iteration.
            dd.cb = Marshal.SizeOf<NativeMethods.DISPLAY_DEVICE>();
        }
        return list;
    }

    /// <summary>
    /// Returns the adapter name of the first device that is both attached and primary, or null when
    /// none is; on that null path deviceString stays empty rather than null.
    /// </summary>
    private static string? FindPrimaryDeviceName(out string? deviceString)
    {
        deviceString = string.Empty;
        var dd = new NativeMethods.DISPLAY_DEVICE { cb = Marshal.SizeOf<NativeMethods.DISPLAY_DEVICE>() };
        uint i = 0;
        while (NativeMethods.EnumDisplayDevices(null, i, ref dd, 0))
        {
            var attached = dd.StateFlags.HasFlag(NativeMethods.DisplayDeviceStateFlags.AttachedToDesktop);
            var primary = dd.StateFlags.HasFlag(NativeMethods.DisplayDeviceStateFlags.PrimaryDevice);
            if (attached && primary)
            {
                deviceString = dd.DeviceString;
                return dd.DeviceName;
            }
            i++;
            dd.cb = Marshal.SizeOf<NativeMethods.DISPLAY_DEVICE>();
        }
        return null;
    }

    public static DisplayMode CaptureCurrentMode(string device)
    {
        var dm = NewDevMode();
        // If the current settings cannot be read, a fixed 1920x1080, 60 Hz, 32-bit mode is
        // returned instead of failing.
        if (!NativeMethods.EnumDisplaySettings(device, NativeMethods.ENUM_CURRENT_SETTINGS, ref dm))
        {
            dm.dmPelsWidth = 1920;
            dm.dmPelsHeight = 1080;
            dm.dmDisplayFrequency = 60;
            dm.dmBitsPerPel = 32;
        }
        return ToDisplayMode(dm);
    }

    public static List<DisplayMode> EnumerateModes(string device)
    {
        var list = new List<DisplayMode>();
        // The key covers only width, height, refresh and color depth, so entries differing only in
        // other DEVMODE fields collapse to the first one seen.
        var seen = new HashSet<(int, int, int, int)>();
        var index = 0;
        var dm = NewDevMode();
        while (NativeMethods.EnumDisplaySettings(device, index, ref dm))
        {
            // Entries with zero width or height are skipped.
            if (dm.dmPelsWidth > 0 && dm.dmPelsHeight > 0)
            {
                var key = (dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayFrequency, dm.dmBitsPerPel);
                if (seen.Add(key)) list.Add(ToDisplayMode(dm));
            }
            index++;
            // A fresh DEVMODE per index keeps values from the previous entry from carrying over.
            dm = NewDevMode();
        }
        return list;
    }

    /// <summary>Finds the best supported mode for each candidate target: prefers the native refresh
    /// rate and 32-bit color, falls back to any mode at that resolution.</summary>
    public List<DisplayMode> GetAvailableStretchModes(IEnumerable<(int Width, int Height)> candidates)
    {
        var result = new List<DisplayMode>();
        foreach (var (w, h) in candidates)
        {
            var matches = SupportedModes.Where(m => m.Width == w && m.Height == h).ToList();
            // Candidates with no matching mode are dropped, so the result can be shorter than the
            // input.
            if (matches.Count == 0) continue;

            // 32-bit color first, then a refresh equal to the native one, then the highest
            // refresh; with native 60 Hz and 32-bit modes at 60 and 144 Hz, the 60 Hz mode is
            // picked.
            var pick = matches
                .OrderByDescending(m => m.BitsPerPel == 32)
                .ThenByDescending(m => m.Frequency == NativeMode.Frequency)
                .ThenByDescending(m => m.Frequency)
                .First();
            result.Add(pick);
        }
        return result;
    }

    public ApplyResult Apply(DisplayMode mode)
    {
        // Starts from the stored DEVMODE and overwrites four fields, with dmFields telling the
        // driver which of them to honor.
        var dm = mode.DevMode;
        dm.dmFields = NativeMethods.DM_BITSPERPEL | NativeMethods.DM_PELSWIDTH | NativeMethods.DM_PELSHEIGHT
                   | NativeMethods.DM_DISPLAYFREQUENCY;
        dm.dmPelsWidth = mode.Width;
        dm.dmPelsHeight = mode.Height;
        dm.dmDisplayFrequency = mode.Frequency;
        dm.dmBitsPerPel = mode.BitsPerPel;

        // CDS_TEST asks the driver only to validate, so a rejected mode changes neither the screen
        // nor the registry.
        var test = NativeMethods.ChangeDisplaySettingsEx(PrimaryDeviceName, ref dm, IntPtr.Zero,
            NativeMethods.CDS_TEST, IntPtr.Zero);
        if (test != NativeMethods.DISP_CHANGE_SUCCESSFUL)
            return ApplyResult.Fail("This mode was rejected by the display driver (" + Describe(test) + ").");

        // The second call performs the change and, through CDS_UPDATEREGISTRY, also stores it for
        // the device.
        var result = NativeMethods.ChangeDisplaySettingsEx(PrimaryDeviceName, ref dm, IntPtr.Zero,
            NativeMethods.CDS_UPDATEREGISTRY, IntPtr.Zero);

        return result switch
        {
            NativeMethods.DISP_CHANGE_SUCCESSFUL => ApplyResult.Ok($"Applied {mode.ResolutionLabel} ({mode.AspectLabel})."),
            NativeMethods.DISP_CHANGE_RESTART => ApplyResult.Fail("This change requires a restart to take effect."),
            _ => ApplyResult.Fail("Failed to apply mode (" + Describe(result) + ").")
        };
    }

    public ApplyResult RevertToNative() => Apply(NativeMode);

    /// <summary>
    /// The whole DEVMODE is kept so Apply can reuse the driver-filled fields it does not overwrite.
    /// </summary>
    private static DisplayMode ToDisplayMode(NativeMethods.DEVMODE dm) => new()
    {
        Width = dm.dmPelsWidth,
        Height = dm.dmPelsHeight,
        Frequency = dm.dmDisplayFrequency,
        BitsPerPel = dm.dmBitsPerPel,
        DevMode = dm
    };

    /// <summary>
    /// dmSize must equal the struct size for the API to accept the buffer; both name strings are
    /// prefilled with 32 null characters.
    /// </summary>
    private static NativeMethods.DEVMODE NewDevMode() => new()
    {
        dmDeviceName = new string('\0', 32),
        dmFormName = new string('\0', 32),
        dmSize = (short)Marshal.SizeOf<NativeMethods.DEVMODE>()
    };

    /// <summary>
    /// Any code not listed maps to the generic "failed".
    /// </summary>
    public static string Describe(int dispChangeCode) => dispChangeCode switch
    {
        NativeMethods.DISP_CHANGE_SUCCESSFUL => "successful",
        NativeMethods.DISP_CHANGE_RESTART => "restart required",
        NativeMethods.DISP_CHANGE_BADMODE => "mode not supported",
        NativeMethods.DISP_CHANGE_BADFLAGS => "bad flags",
        NativeMethods.DISP_CHANGE_BADPARAM => "bad parameter",
        NativeMethods.DISP_CHANGE_NOTUPDATED => "could not write to registry",
        NativeMethods.DISP_CHANGE_BADDUALVIEW => "unsupported in dual-view",
        _ => "failed"
    };
}

/*
 * Classifies the primary display's GPU vendor from its device string and, for NVIDIA or AMD,
 * writes a full-panel Scaling DWORD into each display-class adapter key whose provider and
 * description classify to that same vendor. Initialize must run first, because
 * TrySetFullPanelScaling and ManualSteps both branch on the Vendor it sets. Results come back as a
 * ScalingResult plus a detail message, and ManualSteps gives the vendor's control-panel route for
 * when automation is unsupported or has no effect.
 */
using System;
using Microsoft.Win32;
using PriveLix;

namespace PriveLix.Services;

/// <summary>Best-effort automated path: try writing NVIDIA/AMD display-driver scaling
/// registry values. Falls back to instructions when the values don't take effect.</summary>
public sealed class ScalingService
{
    // Display-class adapter-driver registry root.
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    // Scaling = 3 means "Full panel" for NVIDIA / AMD.
    private const int ScalingFullPanel = 3;

    public GpuVendor Vendor { get; private set; }
    public string VendorName { get; private set; } = "Unknown GPU";

    /// <summary>Classifies the primary display's adapter, so only that vendor's keys are written.</summary>
    public void Initialize(string primaryDeviceString)
    {
        VendorName = primaryDeviceString;
        Vendor = ClassifyVendor(primaryDeviceString);
    }

    /// <summary>
    /// Matching is a case-insensitive substring search, checked NVIDIA first, then AMD, then Intel,
    /// so the first vendor whose keyword appears wins; for example "NVIDIA GeForce RTX 4080"
    /// lowercases to a string containing "nvidia" and returns Nvidia.
    /// </summary>
    internal static GpuVendor ClassifyVendor(string s)
    {
        s = s.ToLowerInvariant();
        if (s.Contains("nvidia") || s.Contains("geforce") || s.Contains("rtx") || s.Contains("gtx")) return GpuVendor.Nvidia;
        if (s.Contains("amd") || s.Contains("radeon") || s.Contains("advanced micro")) return GpuVendor.Amd;
        if (s.Contains("intel")) return GpuVendor.Intel;
        return GpuVendor.Unknown;
    }

    public ScalingResult TrySetFullPanelScaling(out string detail)
    {
        detail = string.Empty;
        // Intel and unclassified adapters return before the registry is opened, so nothing is
        // written for them.
        if (Vendor == GpuVendor.Intel || Vendor == GpuVendor.Unknown)
        {
            detail = "This vendor isn't supported by the automatic registry path. Use the manual steps below.";
            return ScalingResult.Unsupported;
        }

        // hits counts the keys written, and detail collects their subkey names, space-separated,
        // until the final message replaces it.
        int hits = 0;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (k is null)
            {
                detail = "Display class registry key not found.";
                return ScalingResult.NotWritten;
            }

            foreach (var sub in k.GetSubKeyNames())
            {
                if (sub.Length != 4 || !int.TryParse(sub, out _)) continue; // only numeric 00xx adapter instances
                using var a = Registry.LocalMachine.OpenSubKey(DisplayClassKey + @"\" + sub, writable: true);
                if (a is null) continue;
                // ProviderName and DriverDesc are joined so that either one can carry the vendor
                // keyword; a missing value adds an empty string.
                var provider = (a.GetValue("ProviderName") as string ?? string.Empty) + " " + (a.GetValue("DriverDesc") as string ?? string.Empty);
                var vendor = ClassifyVendor(provider);
                if (vendor != Vendor) continue;

                // Every matching adapter key is written, not just the primary's, so two adapters
                // of the same vendor both get Scaling = 3.
                a.SetValue("Scaling", ScalingFullPanel, RegistryValueKind.DWord);
                hits++;
                detail += sub + " ";
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Keys written before the exception keep Scaling = 3 even though NotWritten is
            // returned.
            detail = "Access denied writing scaling registry (run as administrator).";
            return ScalingResult.NotWritten;
        }
        catch (Exception ex)
        {
            detail = "Could not write scaling registry: " + ex.Message;
            return ScalingResult.NotWritten;
        }

        if (hits > 0)
        {
            detail = "Wrote full-panel scaling to adapter key(s): " + detail.Trim() +
                     ". A display reset or sign-out may be required for it to take effect.";
            return ScalingResult.Written;
        }
        detail = "No matching display-adapter registry key was found for this vendor.";
        return ScalingResult.NotWritten;
    }

    public string ManualSteps() => Vendor switch
    {
        GpuVendor.Nvidia => "NVIDIA Control Panel → Adjust desktop size and position → Scaling: Full-screen → " +
                            "Perform scaling on: GPU → Apply.",
        GpuVendor.Amd => "AMD Software (Radeon) → Display → GPU Scaling: On → Scaling Mode: Full Panel → Apply.",
        GpuVendor.Intel => "Intel Graphics Command Center → Display → General → Scaling: Stretch / Scale Full Screen → Apply.",
        _ => "Open your GPU control panel and set display scaling to 'Full-screen / Stretch' with scaling performed on the GPU.",
    };
}

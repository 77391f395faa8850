using System.Collections.Generic;
using System.Linq;
using System.Management; // ManagementObjectSearcher — win-x64 implicit usings don't include it
using System.Windows.Forms;
using Microsoft.Win32;

namespace PriveLix.Services;

/// <summary>
/// One-shot system info lookups cached for the process lifetime, used for bug reports.
/// </summary>
public static class SystemInfoService
{
    private static string? _gpuSummary;
    private static int? _displayCount;

    /// <summary>"NVIDIA GeForce RTX 4080 (driver 32.0.15.6109), Intel UHD 770 (31.0.101.5522)" — every display adapter WMI reports.</summary>
    public static string GpuSummary
    {
        get
        {
            // Cached after the first query, including the "unknown" result, so a failed WMI lookup
            // is never retried in this process.
            if (_gpuSummary is not null) return _gpuSummary;
            try
            {
                var parts = new List<string>();
                using var s = new ManagementObjectSearcher("select Name,DriverVersion from Win32_VideoController");
                foreach (ManagementObject v in s.Get())
                {
                    var name = v["Name"] as string;
                    // Controllers without a name are left out; the driver version is added only
                    // when present.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var driver = v["DriverVersion"] as string;
                    parts.Add(string.IsNullOrWhiteSpace(driver) ? name :
                        $"{name} (driver {driver})");
                }
                _gpuSummary = parts.Count > 0 ? string.Join(", ", parts) : "unknown";
            }
            catch { _gpuSummary = "unknown"; }
            return _gpuSummary;
        }
    }

    public static int DisplayCount
    {
        get
        {
            if (_displayCount is not null) return _displayCount.Value;
            // Counted once per process; displays attached later are not reflected.
            try { _displayCount = Screen.AllScreens.Length; }
            catch { _displayCount = 0; }
            return _displayCount.Value;
        }
    }

    /// <summary>PII-free body for the error bug report: GPU + monitor + display count +
    /// route outcome.</summary>
    public static string DescribeForBugReport(string monitor, string native, string route) =>
        $"GPU(s): {GpuSummary}\n" +
        $"Monitor: {monitor}  |  Native: {native}\n" +
        $"Displays attached: {DisplayCount}  |  Creation route: {route}";
}

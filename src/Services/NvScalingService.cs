using System;
using PriveLix;

namespace PriveLix.Services;

/// <summary>
/// Applies NVIDIA full-panel scaling on the primary display through NVAPI.
/// </summary>
public sealed class NvScalingService : IDisposable
{
    public bool Available { get; private set; }
    private readonly NvApi _nv = new NvApi();
    private uint _displayId;

    public void Initialize()
    {
        try
        {
            // Available only when NVAPI starts and a primary display id is found.
            if (_nv.TryInitialize() && _nv.TryGetPrimaryDisplayId(out _displayId) && _nv.Available)
                Available = true;
        }
        catch { Available = false; }
    }

    public bool ApplyFullPanelScaling(out string detail)
    {
        detail = "NVAPI scaling unavailable.";
        if (!Available) return false;
        // detail is overwritten by NVAPI's own message once the call is made.
        var st = _nv.SetFullPanelScaling(_displayId, out detail);
        return st == NvApi.Status.OK;
    }

    /// <summary>
    /// Read the primary display's native timing via NVAPI.
    /// </summary>
    public bool TryGetNativeTiming(out NvApi.NativeTiming timing)
    {
        timing = default;
        if (!Available) return false;
        return _nv.TryGetNativeTiming(_displayId, out timing);
    }

    public void Dispose() => _nv.Dispose();
}

/*
 * Writes a fixed scaling value into the primary display's target details block through NVAPI and
 * applies the result, and also reads that display's native timing from the same block.
 * TryInitialize resolves every entry point, initializes the library and probes the byte size of
 * the details block. Nothing else works until that size is nonzero. SetFullPanelScaling and
 * TryGetPrimaryAdvanced each build a fresh configuration in unmanaged memory through
 * BuildLiveConfig, walk its paths and targets for the requested display id, and free every buffer
 * in a finally block. TryGetNativeTiming decodes the bytes that TryGetPrimaryAdvanced copies out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PriveLix.Services;

// Driver-level GPU full-panel scaling via NVIDIA NVAPI (nvapi64.dll), resolved
// through nvapi_QueryInterface.
//
// ABI model:
//  * Every struct starts with NvU32 version = size | (ver << 16).
//  * Path entries are PATH_INFO_V2 with version Ver(sizeof, 2); each target's
//    details block is allocated at the probed size with version Ver(size, 1).
//  * pathInfo->sourceModeInfo points at a caller-allocated, zeroed source-mode
//    block (SourceModeSize bytes).
//
// Any API failure returns a failure status or false instead of throwing.
public sealed class NvApi : IDisposable
{
    /// <summary>
    /// Filled by TryGetNativeTiming; the sync polarities hold one raw byte each, and RefreshHz is
    /// whole hertz after rounding.
    /// </summary>
    public readonly record struct NativeTiming(
        int HVisible, int HFront, int HSync, int HTotal,
        int VVisible, int VFront, int VSync, int VTotal,
        int RefreshHz, int HSyncPol, int VSyncPol);
    /// <summary>
    /// Native calls can return codes not listed here; such a value still travels as a Status, and
    /// Describe then falls back to its numeric text.
    /// </summary>
    public enum Status : int
    {
        OK = 0, ERROR = -1, INVALID_ARGUMENT = -5, API_NOT_INITIALIZED = -4,
        INVALID_HANDLE = -8, INCOMPATIBLE_STRUCT_VERSION = -9, NOT_SUPPORTED = -104
    }

    /// <summary>
    /// Written at ScalingOffset in every details block whose target matches the requested display
    /// id.
    /// </summary>
    private const int NV_SCALING_GPU_SCALING_TO_NATIVE = 2;
    // Offset of the scaling field inside a target's details block.
    private const int ScalingOffset = 8;
    /// <summary>
    /// Flags argument passed to SetDisplayConfig together with the modified configuration.
    /// </summary>
    private const uint NV_DISPLAYCONFIG_SAVE_TO_PERSISTENCE = 0x2;
    private const int SourceModeSize = 32;

    /// <summary>
    /// Handed to nvapi_QueryInterface in TryInitialize, one id for each delegate below.
    /// </summary>
    private const uint ID_Initialize = 0x0150E828;
    private const uint ID_Unload = 0xD22BDD7E;
    private const uint ID_GetErrorMessage = 0x6C2D048C;
    private const uint ID_GetGDIPrimaryDisplayId = 0x1E9D8A31;
    private const uint ID_GetDisplayConfig = 0x11ABCCF8;
    private const uint ID_SetDisplayConfig = 0x5D8CF8DE;

    /// <summary>
    /// Cdecl matches the DllImport below; in d_GetErrorMessage the byte[] is marshalled as the
    /// buffer that receives the message.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate Status d_Initialize();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate Status d_Unload();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate Status d_GetErrorMessage(Status status, byte[] msg);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate Status d_GetGDIPrimaryDisplayId(out uint displayId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate Status d_GetDisplayConfig(ref uint count, IntPtr paths);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate Status d_SetDisplayConfig(uint count, IntPtr paths, uint flags);

    /// <summary>
    /// This is the only export bound by name; every other function comes from the pointer it
    /// returns, and a zero pointer leaves that delegate null.
    /// </summary>
    [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr nvapi_QueryInterface(uint offset);

    private d_Initialize _initialize;
    private d_Unload _unload;
    private d_GetErrorMessage _getErrorMessage;
    private d_GetGDIPrimaryDisplayId _getGdiPrimaryDisplayId;
    private d_GetDisplayConfig _getDisplayConfig;
    private d_SetDisplayConfig _setDisplayConfig;
    private bool _initialized;
    /// <summary>
    /// Byte size of each target details block, chosen by ProbeAdvancedSize; 0 means probing failed,
    /// and that keeps Available false.
    /// </summary>
    private int _advSize;

    public bool Available => _initialized && _advSize > 0;

    public bool TryInitialize()
    {
        // After a successful initialize, later calls return the cached result without probing
        // again. A probe that returned 0 therefore stays 0 until Dispose resets _initialized.
        if (_initialized) return Available;
        try
        {
            // A missing nvapi64.dll throws here, and the catch below turns that into false.
            _initialize = Resolve<d_Initialize>(ID_Initialize);
            _unload = Resolve<d_Unload>(ID_Unload);
            _getErrorMessage = Resolve<d_GetErrorMessage>(ID_GetErrorMessage);
            _getGdiPrimaryDisplayId = Resolve<d_GetGDIPrimaryDisplayId>(ID_GetGDIPrimaryDisplayId);
            _getDisplayConfig = Resolve<d_GetDisplayConfig>(ID_GetDisplayConfig);
            _setDisplayConfig = Resolve<d_SetDisplayConfig>(ID_SetDisplayConfig);
            // Only Initialize is mandatory here; every other caller checks its own delegate for
            // null.
            if (_initialize == null) return false;

            _initialized = _initialize() == Status.OK;
            if (_initialized) _advSize = ProbeAdvancedSize();
            return Available;
        }
        catch { _initialized = false; return false; }
    }

    /// <summary>
    /// Returns null instead of throwing when the id yields no pointer.
    /// </summary>
    private static T Resolve<T>(uint id) where T : Delegate
    {
        var ptr = nvapi_QueryInterface(id);
        return ptr == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    public bool TryGetPrimaryDisplayId(out uint displayId)
    {
        // Set first so the out value is defined on the early false paths.
        displayId = 0;
        return _initialized && _getGdiPrimaryDisplayId != null &&
               _getGdiPrimaryDisplayId(out displayId) == Status.OK;
    }

    /// <summary>
    /// Sets the scaling value in every target of every path whose displayId matches, then passes
    /// the whole live configuration back to SetDisplayConfig. detail carries readable text for each
    /// outcome.
    /// </summary>
    public Status SetFullPanelScaling(uint primaryDisplayId, out string detail)
    {
        detail = string.Empty;
        if (!Available || _getDisplayConfig == null || _setDisplayConfig == null)
        {
            detail = "NVAPI display-config scaling unavailable.";
            return Status.API_NOT_INITIALIZED;
        }
        var allocations = new List<IntPtr>();
        try
        {
            if (!BuildLiveConfig(allocations, out var pPaths, out var count, out var buildStatus))
            {
                detail = "GetDisplayConfig failed: " + Describe(buildStatus);
                // BuildLiveConfig also returns false with status OK when the driver reports zero
                // paths, so that case maps to ERROR and never reads as success.
                return buildStatus == Status.OK ? Status.ERROR : buildStatus;
            }

            int pathSize = Marshal.SizeOf<PATH_INFO_V2>();
            int targetSize = Marshal.SizeOf<TARGET_INFO>();
            bool mutated = false;
            for (uint p = 0; p < count; p++)
            {
                var path = Marshal.PtrToStructure<PATH_INFO_V2>(pPaths + (int)(p * pathSize));
                // A zero targetInfoCount counts as one target, matching how BuildLiveConfig sized
                // the target array, so index 0 stays inside the buffer.
                uint targetCount = path.targetInfoCount == 0 ? 1u : path.targetInfoCount;
                for (uint t = 0; t < targetCount; t++)
                {
                    var target = Marshal.PtrToStructure<TARGET_INFO>(path.targetInfo + (int)(t * targetSize));
                    // Targets without a details block are skipped.
                    if (target.displayId != primaryDisplayId || target.details == IntPtr.Zero) continue;
                    Marshal.WriteInt32(target.details, ScalingOffset, NV_SCALING_GPU_SCALING_TO_NATIVE);
                    mutated = true;
                }
            }
            if (!mutated) { detail = "Primary display target not found in NVAPI config."; return Status.ERROR; }

            // pPaths still points into the allocated buffers, which stay alive until the finally
            // block runs after this call.
            var status = _setDisplayConfig(count, pPaths, NV_DISPLAYCONFIG_SAVE_TO_PERSISTENCE);
            detail = status == Status.OK ? "Set GPU full-panel scaling (stretched)." : "SetDisplayConfig failed: " + Describe(status);
            return status;
        }
        catch (Exception ex) { detail = "NVAPI scaling error: " + ex.Message; return Status.ERROR; }
        finally
        {
            // Frees everything BuildLiveConfig allocated, including after a partial build or an
            // exception.
            foreach (var p in allocations) Marshal.FreeHGlobal(p);
        }
    }

    // Native timing for the primary display, read from the target details block.
    // Offset -> semantic:
    //   12           refresh (mHz)
    //   32/36/38/40  hVis/hFront/hSync/hTotal     42 hSyncPol
    //   44/48/50/52  vVis/vFront/vSync/vTotal     54 vSyncPol
    public bool TryGetNativeTiming(uint primaryDisplayId, out NativeTiming t)
    {
        t = default;
        // Blocks shorter than 56 bytes are rejected, which covers the highest read at offset 54;
        // every size the probe can pick is 80 or more.
        if (!TryGetPrimaryAdvanced(primaryDisplayId, out var adv) || adv.Length < 56) return false;
        // Little-endian decoding: bytes 0x80, 0x07 at offset 32 give 0x0780 = 1920.
        int U16(int o) => adv[o] | (adv[o + 1] << 8);
        uint U32(int o) => (uint)(adv[o] | (adv[o + 1] << 8) | (adv[o + 2] << 16) | (adv[o + 3] << 24));
        // Refresh example: 59940 mHz / 1000 = 59.94, rounded to 60.
        t = new NativeTiming(
            U16(32), U16(36), U16(38), U16(40),
            U16(44), U16(48), U16(50), U16(52),
            (int)Math.Round(U32(12) / 1000.0), adv[42], adv[54]);
        // A zeroed or unfilled block decodes to zeros and fails this check.
        return t.HVisible > 0 && t.HTotal > 0 && t.VTotal > 0 && t.RefreshHz > 0;
    }

    // Copies the raw target details block of the primary display.
    public bool TryGetPrimaryAdvanced(uint primaryDisplayId, out byte[] adv)
    {
        // Returns the first matching target found across all paths. The bytes are copied because
        // the native block is freed in finally.
        adv = Array.Empty<byte>();
        if (!Available || _getDisplayConfig == null) return false;
        var allocations = new List<IntPtr>();
        try
        {
            // The build status is discarded; any failure simply yields false.
            if (!BuildLiveConfig(allocations, out var pPaths, out var count, out var _)) return false;
            int pathSize = Marshal.SizeOf<PATH_INFO_V2>();
            int targetSize = Marshal.SizeOf<TARGET_INFO>();
            for (uint p = 0; p < count; p++)
            {
                var path = Marshal.PtrToStructure<PATH_INFO_V2>(pPaths + (int)(p * pathSize));
                uint targetCount = path.targetInfoCount == 0 ? 1u : path.targetInfoCount;
                for (uint t = 0; t < targetCount; t++)
                {
                    var target = Marshal.PtrToStructure<TARGET_INFO>(path.targetInfo + (int)(t * targetSize));
                    if (target.displayId != primaryDisplayId || target.details == IntPtr.Zero) continue;
                    var copy = new byte[_advSize];
                    Marshal.Copy(target.details, copy, 0, _advSize);
                    adv = copy;
                    return true;
                }
            }
            return false;
        }
        catch { return false; }
        finally { foreach (var p in allocations) Marshal.FreeHGlobal(p); }
    }

    /// <summary>
    /// Three calls in order: the first gets the path count, the second fills version-stamped paths
    /// so that targetInfoCount is known, and the third fills the target arrays and details blocks
    /// allocated here. Each buffer enters the caller's list right after it is allocated, so the
    /// caller frees it even if this method returns false midway or throws.
    /// </summary>
    private bool BuildLiveConfig(List<IntPtr> allocations, out IntPtr pPaths, out uint count, out Status status)
    {
        pPaths = IntPtr.Zero;
        count = 0;
        int pathSize = Marshal.SizeOf<PATH_INFO_V2>();
        int targetSize = Marshal.SizeOf<TARGET_INFO>();
        status = _getDisplayConfig(ref count, IntPtr.Zero);
        // Zero paths returns false while status is still OK.
        if (status != Status.OK || count == 0) return false;

        pPaths = Marshal.AllocHGlobal(pathSize * (int)count);
        allocations.Add(pPaths);
        // Each path needs its version stamped before the second call.
        for (uint p = 0; p < count; p++)
            Marshal.StructureToPtr(new PATH_INFO_V2 { version = Ver(pathSize, 2) }, pPaths + (int)(p * pathSize), false);

        status = _getDisplayConfig(ref count, pPaths);
        if (status != Status.OK) return false;

        for (uint p = 0; p < count; p++)
        {
            var path = Marshal.PtrToStructure<PATH_INFO_V2>(pPaths + (int)(p * pathSize));
            uint targetCount = path.targetInfoCount == 0 ? 1u : path.targetInfoCount;

            IntPtr pTargets = Marshal.AllocHGlobal(targetSize * (int)targetCount);
            allocations.Add(pTargets);
            for (uint t = 0; t < targetCount; t++)
            {
                // Zeroed blocks of _advSize bytes with Ver(_advSize, 1) at offset 0; for 128 bytes
                // that is 128 | 0x10000 = 0x10080.
                IntPtr details = AllocZeroed(_advSize);
                allocations.Add(details);
                Marshal.WriteInt32(details, 0, (int)Ver(_advSize, 1));
                Marshal.StructureToPtr(new TARGET_INFO { details = details }, pTargets + (int)(t * targetSize), false);
            }

            // Each path gets its own zeroed source-mode block.
            IntPtr sourceMode = AllocZeroed(SourceModeSize);
            allocations.Add(sourceMode);

            path.targetInfo = pTargets;
            path.sourceModeInfo = sourceMode;
            // The version is set again on the copy before it is written back over the driver's
            // entry.
            path.version = Ver(pathSize, 2);
            Marshal.StructureToPtr(path, pPaths + (int)(p * pathSize), false);
        }

        // Third call; only this call's status decides success.
        status = _getDisplayConfig(ref count, pPaths);
        return status == Status.OK;
    }

    /// <summary>
    /// Tries the candidate sizes in the listed order with the same fill sequence as
    /// BuildLiveConfig. It returns the first size the final call accepts, or 0 if none does or the
    /// count call fails.
    /// </summary>
    private int ProbeAdvancedSize()
    {
        if (_getDisplayConfig == null) return 0;
        int pathSize = Marshal.SizeOf<PATH_INFO_V2>();
        int targetSize = Marshal.SizeOf<TARGET_INFO>();
        uint count = 0;
        if (_getDisplayConfig(ref count, IntPtr.Zero) != Status.OK || count == 0) return 0;
        foreach (int size in new[] { 128, 120, 112, 104, 96, 88, 80, 144, 160 })
        {
            var allocations = new List<IntPtr>();
            try
            {
                IntPtr paths = Marshal.AllocHGlobal(pathSize * (int)count);
                allocations.Add(paths);
                for (uint p = 0; p < count; p++)
                    Marshal.StructureToPtr(new PATH_INFO_V2 { version = Ver(pathSize, 2) }, paths + (int)(p * pathSize), false);
                // continue still runs finally, so this attempt's buffers are freed before the next
                // size is tried.
                if (_getDisplayConfig(ref count, paths) != Status.OK) continue;

                for (uint p = 0; p < count; p++)
                {
                    var path = Marshal.PtrToStructure<PATH_INFO_V2>(paths + (int)(p * pathSize));
                    uint targetCount = path.targetInfoCount == 0 ? 1u : path.targetInfoCount;
                    IntPtr targets = Marshal.AllocHGlobal(targetSize * (int)targetCount);
                    allocations.Add(targets);
                    for (uint t = 0; t < targetCount; t++)
                    {
                        IntPtr details = AllocZeroed(size);
                        allocations.Add(details);
                        Marshal.WriteInt32(details, 0, (int)Ver(size, 1));
                        Marshal.StructureToPtr(new TARGET_INFO { details = details }, targets + (int)(t * targetSize), false);
                    }
                    path.targetInfo = targets;
                    path.version = Ver(pathSize, 2);
                    Marshal.StructureToPtr(path, paths + (int)(p * pathSize), false);
                }

                // Returning here also runs finally, so the successful attempt's buffers are freed
                // too.
                if (_getDisplayConfig(ref count, paths) == Status.OK) return size;
            }
            catch { }
            finally { foreach (var p in allocations) Marshal.FreeHGlobal(p); }
        }
        return 0;
    }

    /// <summary>
    /// Asks the driver for text in a 64-byte ASCII buffer and trims trailing nulls and spaces. A
    /// failed call, blank text or an uninitialized library falls back to the enum name, or to the
    /// number for an unlisted code.
    /// </summary>
    public string Describe(Status status)
    {
        if (_initialized && _getErrorMessage != null)
        {
            var msg = new byte[64];
            try { if (_getErrorMessage(status, msg) == Status.OK) { var s = Encoding.ASCII.GetString(msg).TrimEnd('\0', ' '); if (!string.IsNullOrWhiteSpace(s)) return s; } } catch { }
        }
        return status.ToString();
    }

    public void Dispose()
    {
        // Unload runs only after a successful initialize. Clearing _initialized makes Available
        // false and lets TryInitialize run again.
        try { if (_initialized) _unload?.Invoke(); } catch { }
        _initialized = false;
    }

    /// <summary>
    /// AllocHGlobal leaves memory unset, so every byte is cleared. Callers then write only the
    /// version, and the rest stays zero.
    /// </summary>
    private static IntPtr AllocZeroed(int size)
    {
        var p = Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
        return p;
    }

    /// <summary>
    /// Example: in a 64-bit process PATH_INFO_V2 marshals to 48 bytes, so Ver(48, 2) = 48 | 0x20000
    /// = 0x20030.
    /// </summary>
    private static uint Ver(int size, int ver) => (uint)(size | (ver << 16));
    /// <summary>
    /// In a 64-bit process, padding places details at offset 8 and makes the struct 24 bytes, which
    /// is the stride used to step through target arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TARGET_INFO { public uint displayId; public IntPtr details; public uint targetId; }

    /// <summary>
    /// In a 64-bit process, padding after targetInfoCount and flags makes this 48 bytes, which is
    /// both the stride through path arrays and the size half of its version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PATH_INFO_V2 { public uint version; public uint sourceId; public uint targetInfoCount; public IntPtr targetInfo; public IntPtr sourceModeInfo; public uint flags; public IntPtr pOSAdapterID; }
}

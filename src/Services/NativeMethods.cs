/*
 * Declares the user32 and setupapi entry points, flags and marshalled structures used to enumerate
 * displays and their modes, apply a DEVMODE, and change a device's state through the class
 * installer. The structures are laid out sequentially, with Unicode strings in fixed-length inline
 * buffers, so they match the wide-character versions of the calls. Each caller must set the size
 * field (cb, dmSize or cbSize) before a call.
 */
using System.Runtime.InteropServices;

namespace PriveLix.Services;

/// <summary>
/// The Win32 display-settings (user32) and device-installer (setupapi) calls the display, EDID and
/// NVIDIA services make. Values are the documented Windows SDK ones.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Passed as modeNum to EnumDisplaySettings to read the current mode instead of an enumerated
    /// index.
    /// </summary>
    public const int ENUM_CURRENT_SETTINGS = -1;

    /// <summary>
    /// CDS_UPDATEREGISTRY stores the mode so it persists; CDS_TEST only checks whether the driver
    /// would accept it.
    /// </summary>
    public const uint CDS_UPDATEREGISTRY = 0x00000001;
    public const uint CDS_TEST = 0x00000002;

    /// <summary>
    /// ChangeDisplaySettingsEx results: zero is success, RESTART means a reboot is needed, and the
    /// negative values are failures.
    /// </summary>
    public const int DISP_CHANGE_SUCCESSFUL = 0;
    public const int DISP_CHANGE_RESTART = 1;
    public const int DISP_CHANGE_BADMODE = -2;
    public const int DISP_CHANGE_NOTUPDATED = -3;
    public const int DISP_CHANGE_BADFLAGS = -4;
    public const int DISP_CHANGE_BADPARAM = -5;
    public const int DISP_CHANGE_BADDUALVIEW = -6;

    /// <summary>
    /// dmFields bits that tell the driver which DEVMODE fields hold values.
    /// </summary>
    public const int DM_BITSPERPEL = 0x00040000;
    public const int DM_PELSWIDTH = 0x00080000;
    public const int DM_PELSHEIGHT = 0x00100000;
    public const int DM_DISPLAYFREQUENCY = 0x00400000;

    public const uint DIGCF_PRESENT = 0x00000002;
    /// <summary>
    /// DIF_PROPERTYCHANGE, with DICS_ENABLE or DICS_DISABLE in SP_PROPCHANGE_PARAMS, enables or
    /// disables a device, so a disable followed by an enable restarts it.
    /// </summary>
    public const uint DIF_PROPERTYCHANGE = 0x00000012;
    public const uint DICS_ENABLE = 0x00000001;
    public const uint DICS_DISABLE = 0x00000002;
    public const uint DICS_FLAG_CONFIGSPECIFIC = 0x00000002;
    /// <summary>
    /// Property code for reading a device's driver key through SetupDiGetDeviceRegistryProperty.
    /// </summary>
    public const uint SPDRP_DRIVER = 0x00000009;
    /// <summary>
    /// The handle SetupDiGetClassDevs returns on failure.
    /// </summary>
    public static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    /// <summary>
    /// Only the two state bits the services test are declared.
    /// </summary>
    [Flags]
    public enum DisplayDeviceStateFlags : int
    {
        AttachedToDesktop = 0x1,
        PrimaryDevice = 0x4,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public DisplayDeviceStateFlags StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW with the display branch of its unions (position, orientation, fixed output).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    /// <summary>
    /// Reserved is pointer-sized, so cbSize must be taken from Marshal.SizeOf rather than a fixed
    /// number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_CLASSINSTALL_HEADER
    {
        public uint cbSize;
        public uint InstallFunction;
    }

    /// <summary>
    /// Passed to SetupDiSetClassInstallParams with ClassInstallHeader.InstallFunction set to
    /// DIF_PROPERTYCHANGE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SP_PROPCHANGE_PARAMS
    {
        public SP_CLASSINSTALL_HEADER ClassInstallHeader;
        public uint StateChange;
        public uint Scope;
        public uint HwProfile;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsEx(string? deviceName, ref DEVMODE devMode, IntPtr hwnd, uint flags, IntPtr lParam);

    /// <summary>
    /// A valid set must be released with SetupDiDestroyDeviceInfoList.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

    /// <summary>
    /// Returns false once memberIndex is past the last device, which ends an enumeration loop.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        ref SP_PROPCHANGE_PARAMS classInstallParams, uint classInstallParamsSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// requiredSize reports how large the buffer must be when propertyBuffer is too small.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);
}

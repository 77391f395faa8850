namespace PriveLix;

/// <summary>The display adapter's maker, as ScalingService classifies it from the adapter name.</summary>
public enum GpuVendor { Unknown, Nvidia, Amd, Intel }

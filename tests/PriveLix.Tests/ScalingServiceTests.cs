/*
 * Checks ScalingService's vendor detection from the adapter name passed to Initialize.
 */
using PriveLix.Services;

namespace PriveLix.Tests;

public class ScalingServiceTests
{
    [Theory]
    [InlineData("Intel(R) UHD Graphics 770")]
    [InlineData("Microsoft Basic Display Adapter")]
    public void IntelAndUnknownAdaptersHaveNoRegistryPath(string adapter)
    {
        var scaling = new ScalingService();
        scaling.Initialize(adapter);
        // Adapters not recognised as NVIDIA or AMD report Unsupported.
        Assert.Equal(ScalingResult.Unsupported, scaling.TrySetFullPanelScaling(out _));
    }

    [Fact]
    public void AnAdapterNamingBothNvidiaAndAmdIsNvidia()
    {
        var scaling = new ScalingService();
        // When the name mentions both vendors, the NVIDIA match wins.
        scaling.Initialize("NVIDIA GeForce RTX 3060 (AMD Ryzen system)");
        Assert.Equal(GpuVendor.Nvidia, scaling.Vendor);
    }
}

/*
 * AspectLabel reduces width and height by their greatest common divisor: 1280×960 gives 4:3, and
 * 1680×1050 gives 8:5, which is labelled 16:10.
 */
using PriveLix.Models;

namespace PriveLix.Tests;

public class DisplayModeTests
{
    [Theory]
    [InlineData(1280, 960, "4:3")]
    [InlineData(1680, 1050, "16:10")]
    public void AspectIsTheReducedRatioWithEightFiveNamedSixteenTen(int width, int height, string aspect)
        => Assert.Equal(aspect, new DisplayMode { Width = width, Height = height }.AspectLabel);
}

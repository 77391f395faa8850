namespace PriveLix.Services;

/// <summary>
/// The stretch-mode candidate resolutions, each at a 4:3 or 16:10 aspect ratio,
/// in the order they are tried.
/// </summary>
public static class StretchCandidates
{
    /// <summary>
    /// Order is significant: candidates are tried front to back, so earlier entries win.
    /// </summary>
    public static readonly (int Width, int Height)[] All =
    {
        (1280, 960),     // 4:3
        (1440, 1080),    // 4:3
        (1024, 768),     // 4:3
        (1152, 864),     // 4:3
        (1600, 1200),    // 4:3
        (1920, 1440),    // 4:3
        (1680, 1050),    // 16:10
        (1280, 800),     // 16:10
        (1920, 1200),    // 16:10
    };
}

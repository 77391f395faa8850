using PriveLix.Services;

namespace PriveLix.Models;

/// <summary>One display mode as the driver enumerates it, with the DEVMODE it came from.</summary>
public sealed class DisplayMode
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Frequency { get; init; }
    public int BitsPerPel { get; init; }
    /// <summary>The enumerated DEVMODE, so Apply hands the driver back the fields it reported.</summary>
    internal NativeMethods.DEVMODE DevMode { get; init; }

    public string ResolutionLabel => $"{Width}×{Height}";

    /// <summary>
    /// Width:height reduced, e.g. 1280×960 gives "4:3". 8:5 is shown as "16:10", the name the
    /// stretch candidates use.
    /// </summary>
    public string AspectLabel
    {
        get
        {
            int a = Width, b = Height;
            while (b != 0) (a, b) = (b, a % b);
            if (a == 0) return "?";
            var (w, h) = (Width / a, Height / a);
            return (w, h) == (8, 5) ? "16:10" : $"{w}:{h}";
        }
    }
}

namespace PriveLix.Services;

/// <summary>
/// Builds an EDID override that carries extra modes as Detailed Timing Descriptors (DTDs), timed
/// with CVT reduced blanking (v1). Works on copies: the monitor's original EDID is never modified.
/// </summary>
public static class EdidEditor
{
    public sealed record Mode(int Width, int Height, int RefreshHz);

    private const int BlockSize = 128;
    private const int DescriptorSize = 18;
    private const byte CtaTag = 0x02;
    private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };
    /// <summary>Base-block descriptor slots 2–4; slot 1 (offset 54) is the preferred timing and stays.</summary>
    private static readonly int[] BaseSlots = { 72, 90, 108 };
    /// <summary>Display descriptors that may give up their slot: dummy, serial number and text.</summary>
    private static readonly byte[] ReplaceableTags = { 0x10, 0xFF, 0xFE };

    // CVT reduced-blanking v1 constants (VESA CVT 1.2).
    private const int RbHBlank = 160;
    private const int RbHFrontPorch = 48;
    private const int RbHSync = 32;
    private const int RbVFrontPorch = 3;
    private const int RbMinVBackPorch = 6;
    private const double RbMinVBlankUs = 460.0;

    public static bool TryBuildOverride(byte[] edid, IReadOnlyList<Mode> modes,
        out SortedDictionary<int, byte[]> blocks, out string detail, out string strategy)
    {
        blocks = new SortedDictionary<int, byte[]>();
        strategy = "none";
        if (edid.Length < BlockSize || edid.Length % BlockSize != 0 || !edid.AsSpan(0, Header.Length).SequenceEqual(Header))
        {
            detail = "The monitor's EDID is not a valid EDID (bad header or not whole 128-byte blocks).";
            return false;
        }

        int sizeH = edid[21] * 10, sizeV = edid[22] * 10; // the base block stores the image size in cm
        var descriptors = new List<byte[]>();
        foreach (var m in modes)
        {
            if (!TryBuildDescriptor(m, sizeH, sizeV, out var dtd))
            {
                detail = $"{m.Width}x{m.Height} at {m.RefreshHz} Hz cannot be stored in an EDID timing descriptor.";
                return false;
            }
            descriptors.Add(dtd);
        }

        var list = new List<byte[]>();
        for (int i = 0; i < edid.Length / BlockSize; i++) list.Add(edid.AsSpan(i * BlockSize, BlockSize).ToArray());

        var freeBase = BaseSlots.Where(o => IsDisplayDescriptor(list[0], o) && ReplaceableTags.Contains(list[0][o + 3])).ToList();
        if (descriptors.Count <= freeBase.Count)
        {
            strategy = "base";
            for (int i = 0; i < descriptors.Count; i++) descriptors[i].CopyTo(list[0], freeBase[i]);
        }
        else
        {
            int ctaIndex = list.FindIndex(1, b => b[0] == CtaTag);
            strategy = ctaIndex > 0 ? "cta" : "cta-new";
            if (ctaIndex < 0)
            {
                // A new CTA-861 block, revision 3, appended after the others; the base block counts it.
                list.Add(new byte[BlockSize]);
                ctaIndex = list.Count - 1;
                list[ctaIndex][0] = CtaTag; list[ctaIndex][1] = 3;
                list[0][126]++;
            }
            var cta = list[ctaIndex];
            // Descriptors start at the offset in byte 2 (below 4: none yet, so right after the
            // header); new ones go after the existing ones and must end before the checksum.
            if (cta[2] < 4) cta[2] = 4;
            int free = cta[2];
            while (free + DescriptorSize <= BlockSize - 1 && (cta[free] | cta[free + 1]) != 0) free += DescriptorSize;
            int room = (BlockSize - 1 - free) / DescriptorSize;
            if (descriptors.Count > room)
            {
                detail = $"{descriptors.Count} custom resolution(s) do not fit in the EDID " +
                         $"({freeBase.Count} free base-block slot(s), room for {room} more in the CTA-861 block).";
                return false;
            }
            for (int i = 0; i < descriptors.Count; i++) descriptors[i].CopyTo(cta, free + i * DescriptorSize);
        }

        for (int i = 0; i < list.Count; i++)
        {
            // Each block's 128 bytes must sum to 0 mod 256.
            int sum = 0;
            for (int j = 0; j < BlockSize - 1; j++) sum += list[i][j];
            list[i][BlockSize - 1] = (byte)(-sum & 0xFF);
            blocks[i] = list[i];
        }
        detail = $"Built {list.Count} EDID block(s) with {descriptors.Count} custom timing(s) ({strategy}).";
        return true;
    }

    /// <summary>A display descriptor has a zero pixel clock and a zero byte 2; its tag is byte 3.</summary>
    private static bool IsDisplayDescriptor(byte[] block, int offset)
        => block[offset] == 0 && block[offset + 1] == 0 && block[offset + 2] == 0;

    /// <summary>
    /// CVT-RB v1: fixed 160-pixel horizontal blank, vertical blank of at least 460 µs, pixel clock
    /// rounded down to 0.25 MHz. Fails when a value does not fit its descriptor field.
    /// </summary>
    private static bool TryBuildDescriptor(Mode m, int sizeHmm, int sizeVmm, out byte[] dtd)
    {
        dtd = new byte[DescriptorSize];
        if (m.Width <= 0 || m.Height <= 0 || m.RefreshHz <= 0 || m.Width > 4095 || m.Height > 4095) return false;

        int vSync = VSyncWidth(m.Width, m.Height);
        double hPeriodUs = (1_000_000.0 / m.RefreshHz - RbMinVBlankUs) / m.Height;
        if (hPeriodUs <= 0) return false;
        int vBlank = Math.Max((int)(RbMinVBlankUs / hPeriodUs) + 1, RbVFrontPorch + vSync + RbMinVBackPorch);
        long hTotal = m.Width + RbHBlank, vTotal = m.Height + vBlank;
        // Pixel clock in 0.25 MHz steps, rounded down, then stored in 10 kHz units.
        long clock10kHz = m.RefreshHz * hTotal * vTotal / 250_000 * 25;
        if (vBlank > 4095 || clock10kHz <= 0 || clock10kHz > 0xFFFF) return false;

        dtd[0] = (byte)clock10kHz; dtd[1] = (byte)(clock10kHz >> 8);
        dtd[2] = (byte)m.Width; dtd[3] = RbHBlank & 0xFF;
        dtd[4] = (byte)(((m.Width >> 8) << 4) | (RbHBlank >> 8));
        dtd[5] = (byte)m.Height; dtd[6] = (byte)vBlank;
        dtd[7] = (byte)(((m.Height >> 8) << 4) | (vBlank >> 8));
        dtd[8] = RbHFrontPorch; dtd[9] = RbHSync;
        dtd[10] = (byte)((RbVFrontPorch << 4) | vSync);
        dtd[11] = 0; // the high bits of porches and sync widths are all zero for CVT-RB
        dtd[12] = (byte)sizeHmm; dtd[13] = (byte)sizeVmm;
        dtd[14] = (byte)(((sizeHmm >> 8) << 4) | (sizeVmm >> 8));
        dtd[17] = 0x1A; // digital separate sync, +hsync, -vsync
        return true;
    }

    /// <summary>CVT picks the vertical sync width by aspect ratio.</summary>
    private static int VSyncWidth(int w, int h)
    {
        if (w * 3 == h * 4) return 4;
        if (w * 9 == h * 16) return 5;
        if (w * 10 == h * 16) return 6;
        if (w * 4 == h * 5) return 7;
        return 10;
    }
}

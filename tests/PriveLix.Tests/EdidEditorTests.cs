/*
 * Checks that EdidEditor.TryBuildOverride places custom modes as detailed timing descriptors and
 * returns the changed blocks keyed by block index, plus a detail text and a strategy name.
 * BaseBlock builds a minimal base block. Its fourth descriptor tag and its extension count decide
 * where modes go: a free base slot, an existing CTA extension, or a new one. Decode reads a
 * descriptor back into width, height and refresh. ChecksumsValid requires every returned block to
 * be 128 bytes that sum to zero modulo 256.
 */
using PriveLix.Services;

namespace PriveLix.Tests;

public class EdidEditorTests
{
    /// <summary>
    /// A base block: preferred timing in slot 1, monitor name in slot 2, range limits in slot 3 and
    /// the given descriptor tag in slot 4; 53 × 30 cm.
    /// </summary>
    private static byte[] BaseBlock(byte slot4Tag, byte extensions)
    {
        var b = new byte[128];
        new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }.CopyTo(b, 0);
        // Screen size in centimetres; the new descriptor is expected to carry it in millimetres,
        // as 530 × 300.
        b[21] = 53; b[22] = 30;
        // A nonzero pixel clock marks slot 1 as a timing descriptor rather than a display
        // descriptor.
        b[54] = 0x02; b[55] = 0x3A;
        b[72 + 3] = 0xFC;
        b[90 + 3] = 0xFD;
        // The tag byte sits at offset 3 of each 18-byte slot. In these tests 0x10 leaves slot 4
        // free for a mode, while 0xFF sends modes to a new extension block.
        b[108 + 3] = slot4Tag;
        // Byte 126 holds the count of extension blocks that follow the base block.
        b[126] = extensions;
        return b;
    }

    private static (int Width, int Height, int RefreshHz) Decode(byte[] block, int offset)
    {
        var d = block.AsSpan(offset, 18);
        // Each size is 12 bits: a low byte plus one nibble of byte 4 or byte 7 as the high part,
        // so 4095 is the largest value.
        int width = d[2] | (d[4] >> 4) << 8, hBlank = d[3] | (d[4] & 0xF) << 8;
        int height = d[5] | (d[7] >> 4) << 8, vBlank = d[6] | (d[7] & 0xF) << 8;
        // Refresh is the pixel clock, in 10 kHz units, divided by the total pixels per frame. For
        // example, a clock field of 10000 is 100 MHz, and 2000 × 1000 total pixels gives 50 Hz.
        double clockHz = (d[0] | d[1] << 8) * 10_000.0;
        return (width, height, (int)Math.Round(clockHz / ((width + hBlank) * (height + vBlank))));
    }

    private static bool ChecksumsValid(SortedDictionary<int, byte[]> blocks) =>
        blocks.Values.All(b => b.Length == 128 && b.Sum(x => x) % 256 == 0);

    [Fact]
    public void OneModeTakesTheFreeBaseSlotAndDecodesBack()
    {
        var edid = BaseBlock(slot4Tag: 0x10, extensions: 0);
        // Kept to prove that the input array comes back unmodified.
        var original = (byte[])edid.Clone();

        Assert.True(EdidEditor.TryBuildOverride(edid, new[] { new EdidEditor.Mode(1440, 1080, 144) },
            out var blocks, out _, out var strategy));

        Assert.Equal("base", strategy);
        Assert.Equal(original, edid);
        var block = Assert.Single(blocks).Value;
        Assert.Equal((1440, 1080, 144), Decode(block, 108));
        Assert.Equal(original[54..108], block[54..108]); // preferred timing, name and range limits stay
        // Bytes 12–14 of the descriptor hold the image size in millimetres, 12 bits each, so 53 ×
        // 30 cm becomes 530 × 300.
        Assert.Equal((530, 300), (block[108 + 12] | (block[108 + 14] >> 4) << 8, block[108 + 13] | (block[108 + 14] & 0xF) << 8));
        Assert.True(ChecksumsValid(blocks));
    }

    [Fact]
    public void ModesThatOverflowTheBaseGoToANewCtaBlock()
    {
        var modes = new[] { new EdidEditor.Mode(1280, 960, 240), new EdidEditor.Mode(1680, 1050, 60) };

        Assert.True(EdidEditor.TryBuildOverride(BaseBlock(0xFF, 0), modes, out var blocks, out _, out var strategy));

        Assert.Equal("cta-new", strategy);
        // With slot 4 taken, both modes go to a new block at index 1, and the base block's
        // extension count becomes 1.
        Assert.Equal(new[] { 0, 1 }, blocks.Keys);
        Assert.Equal(1, blocks[0][126]);
        // CTA header: tag 0x02, revision 3, and descriptors starting at offset 4 because no data
        // blocks are present; the two descriptors follow 18 bytes apart.
        Assert.Equal(new byte[] { 0x02, 3, 4 }, blocks[1][..3]);
        Assert.Equal((1280, 960, 240), Decode(blocks[1], 4));
        Assert.Equal((1680, 1050, 60), Decode(blocks[1], 22));
        Assert.True(ChecksumsValid(blocks));
    }

    [Fact]
    public void AnExistingCtaBlockTakesModesAfterItsDescriptors()
    {
        // The CTA block holds a 4-byte data block collection, then one descriptor at offset 8.
        var cta = new byte[128];
        cta[0] = 0x02; cta[1] = 3; cta[2] = 8;
        cta[8] = 0x01; cta[9] = 0x1D;
        var edid = BaseBlock(0xFD, 1).Concat(cta).ToArray();

        Assert.True(EdidEditor.TryBuildOverride(edid, new[] { new EdidEditor.Mode(1280, 1024, 75) },
            out var blocks, out _, out var strategy));

        Assert.Equal("cta", strategy);
        Assert.Equal(2, blocks.Count);
        Assert.Equal(1, blocks[0][126]);
        // The existing descriptor at bytes 8..25 is preserved, and the new mode is appended
        // directly after it at 26.
        Assert.Equal(new byte[] { 0x01, 0x1D }, blocks[1][8..10]);
        Assert.Equal((1280, 1024, 75), Decode(blocks[1], 26));
        Assert.True(ChecksumsValid(blocks));
    }

    [Fact]
    public void WhatCannotBeBuiltIsRefusedWithADetail()
    {
        // Eight modes are refused as a group, and the detail reports the count.
        var tooMany = Enumerable.Range(0, 8).Select(i => new EdidEditor.Mode(1024 + i * 8, 768, 60)).ToList();
        Assert.False(EdidEditor.TryBuildOverride(BaseBlock(0x10, 0), tooMany, out _, out var detail, out _));
        Assert.Contains("8 custom resolution(s) do not fit", detail);

        // 5120 exceeds 4095, the largest 12-bit width; the refusal names the offending mode.
        Assert.False(EdidEditor.TryBuildOverride(BaseBlock(0x10, 0), new[] { new EdidEditor.Mode(5120, 1440, 60) },
            out _, out detail, out _));
        Assert.Contains("5120x1440", detail);

        // A block without the header bytes is rejected as not a valid EDID.
        Assert.False(EdidEditor.TryBuildOverride(new byte[128], new[] { new EdidEditor.Mode(1280, 960, 60) },
            out _, out detail, out _));
        Assert.Contains("not a valid EDID", detail);
    }
}

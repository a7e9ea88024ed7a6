/*
 * Checks the static TextureCodec helpers directly: index data without a palette, palette swatches,
 * MIP stacking and big-endian serialisation. Pixels are compared through TgaFile.Grey and
 * TgaFile.Pixel, which assert exact ARGB values.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Xunit;

public class TextureCodecTests
{
    [Fact]
    public void IndexDataWithoutPaletteShowsAsGreyRampUpToTheLargestIndex()
    {
        // 8x8 at four bits per index is 32 bytes. 0x31 holds indices 3 and 1; with 3 the largest,
        // index 3 shows as 255 and index 1 as 85.
        byte[] data4 = new byte[32];
        data4[0] = 0x31;
        ImageSet set4 = TextureCodec.ApplyIndexPalettes(new Size(8, 8), data4, 1);
        TgaFile.Grey(set4.Frames[0], 0, 0, 255);
        TgaFile.Grey(set4.Thumbnails[0], 1, 0, 85);

        // Indices 4 and 1 with 4 the largest: 4 shows as 255 and 1 as 64.
        byte[] data8 = new byte[32];
        data8[0] = 4;
        data8[1] = 1;
        ImageSet set8 = TextureCodec.BuildPaletteSet(new Size(8, 4), data8, 1);
        TgaFile.Grey(set8.Frames[0], 0, 0, 255);
        TgaFile.Grey(set8.Thumbnails[0], 1, 0, 64);

        // The first two 16-bit values are in ratio 2:1, so the larger shows as 255 and the other
        // as 127.
        byte[] data14 = new byte[32];
        data14[0] = 0x02;
        data14[2] = 0x01;
        ImageSet set14 = TextureCodec.DecodeIndexedWide(new Size(4, 4), data14, 1);
        TgaFile.Grey(set14.Frames[0], 0, 0, 255);
        TgaFile.Grey(set14.Frames[0], 1, 0, 127);
    }

    [Fact]
    public void CreateFrameSetDrawsAPaletteWithUnusedCellsTransparent()
    {
        // Six bytes are three two-byte entries, the same bytes the C4 test in TgaImageTests
        // decodes as ia8. Entry 1 shows intensity 64 in the frame and 128 in the thumbnail. Cell
        // (3,3) lies past the third entry and stays transparent white.
        ImageSet small = TextureCodec.CreateFrameSet(LoadState.Empty, new byte[] { 0xFF, 0x00, 0x80, 0x40, 0x20, 0xF0 });
        Assert.Equal(PixelFormat.Format8bppIndexed, small.Frames[0].PixelFormat);
        TgaFile.Grey(small.Frames[0], 1, 0, 64);
        TgaFile.Grey(small.Thumbnails[0], 1, 0, 128);
        TgaFile.Pixel(small.Frames[0], 3, 3, 255, 255, 255, 0);

        // 257 two-byte entries switch the swatch to 32-bit ARGB at 128x128. Entry 256 (bytes 512
        // and 513) lands at (0,2), so cells run 128 to a row. Its neighbour at (1,2) is unused and
        // transparent.
        byte[] palette = new byte[257 * 2];
        palette[512] = 0xF8;
        ImageSet large = TextureCodec.CreateFrameSet(LoadState.Partial, palette);
        Assert.Equal(PixelFormat.Format32bppArgb, large.Frames[0].PixelFormat);
        Assert.Equal(new Size(128, 128), large.Frames[0].Size);
        TgaFile.Pixel(large.Frames[0], 0, 2, 255, 0, 0);
        TgaFile.Pixel(large.Frames[0], 1, 2, 255, 255, 255, 0);
    }

    [Theory]
    [InlineData(16, 4)]
    [InlineData(17, 8)]
    [InlineData(65, 16)]
    public void CreateFrameSetSizesTheSwatchByColourCount(int count, int side)
    {
        // All-zero palettes are used here; only the entry count affects the side length.
        ImageSet set = TextureCodec.CreateFrameSet(LoadState.Partial, new byte[count * 2]);
        Assert.Equal(new Size(side, side), set.Frames[0].Size);
    }

    [Fact]
    public void StackBitmapsPutsLevelsOneUnderTheOther()
    {
        // Level 0 is 8x4 (bytes 0 to 31) and level 1 is 4x2 from byte 32. The stack is as wide as
        // level 0 and 4+2 high. (2,5) is level 1 pixel (2,1). It reads byte 32+1*8+2 = 42, so the
        // smaller level keeps the 8-wide tile row. (5,5) is right of level 1 and stays transparent
        // black.
        ImageSet set = TextureCodec.DecodeIndexed8Bpp(new Size(8, 4), Enumerable.Range(0, 64).Select(i => (byte)i).ToArray(), 2);
        Bitmap stacked = TextureCodec.StackBitmaps(set.Frames);
        Assert.Equal(new Size(8, 6), stacked.Size);
        Assert.Equal(PixelFormat.Format32bppArgb, stacked.PixelFormat);
        TgaFile.Grey(stacked, 3, 1, 11);
        TgaFile.Grey(stacked, 2, 5, 42);
        TgaFile.Pixel(stacked, 5, 5, 0, 0, 0, 0);

        // 24-bit inputs are copied pixel for pixel; the 1x1 level starts at row 2, under the 2x2
        // one.
        Bitmap top = new Bitmap(2, 2, PixelFormat.Format24bppRgb);
        top.SetPixel(1, 1, Color.FromArgb(10, 20, 30));
        Bitmap bottom = new Bitmap(1, 1, PixelFormat.Format24bppRgb);
        bottom.SetPixel(0, 0, Color.FromArgb(40, 50, 60));
        Bitmap stackedRgb = TextureCodec.StackBitmaps(new[] { top, bottom });
        TgaFile.Pixel(stackedRgb, 1, 1, 10, 20, 30);
        TgaFile.Pixel(stackedRgb, 0, 2, 40, 50, 60);
    }

    [Fact]
    public void StackBitmapsRefusesLevelsThatDoNotHalveOrDiffer()
    {
        // Null is the refusal result: two equal-sized levels, a half-sized level in a different
        // pixel format, and a 2x2 over 1x1 pair are all refused.
        ImageSet set = TextureCodec.DecodeIndexed8Bpp(new Size(8, 4), new byte[64], 1);
        Assert.Null(TextureCodec.StackBitmaps(new[] { set.Frames[0], set.Thumbnails[0] }));
        Assert.Null(TextureCodec.StackBitmaps(new[] { set.Frames[0], new Bitmap(4, 2, PixelFormat.Format24bppRgb) }));
        Assert.Null(TextureCodec.StackBitmaps(new[] { new Bitmap(2, 2), new Bitmap(1, 1) }));
    }

    [Fact]
    public void WritesValuesAsBigEndianBytes()
    {
        // Each value is written most significant byte first, two bytes per ushort and four per
        // uint.
        Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD }, TextureCodec.ToBigEndianBytes(new ushort[] { 0x1234, 0xABCD }));
        Assert.Equal(new byte[] { 0x89, 0xAB, 0xCD, 0xEF, 0, 0, 0, 1 }, TextureCodec.UIntsToBytes(new uint[] { 0x89ABCDEF, 1 }));
    }
}

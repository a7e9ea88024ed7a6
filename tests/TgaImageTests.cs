/*
 * Writes small files with TgaFile, loads them through TgaImage and checks the reported properties
 * and decoded pixels for each texture and palette format. Further cases cover rejected files and
 * the static HasValidHeader and ReadContents entry points. Offsets in the data arrays follow the
 * tile layout the expected pixels imply.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class TgaImageTests
{
    /// <summary>
    /// Blocks go in the order format, MIP count, pixel data; the MIP count is written as text.
    /// </summary>
    private static TgaImage LoadTexture(string format, int width, int height, byte[] data, string mipCount = "1")
    {
        return TgaFile.Load(width, height, TgaFile.Block("nw4r_tfm", format), TgaFile.Block("nw4r_mpl", mipCount), TgaFile.Block("nw4r_txd", data));
    }

    /// <summary>
    /// Adds the label, palette format and palette data blocks after the texture blocks, with one
    /// MIP level.
    /// </summary>
    private static TgaImage LoadPaletted(string format, int width, int height, byte[] data, string paletteFormat, byte[] palette)
    {
        return TgaFile.Load(width, height, TgaFile.Block("nw4r_tfm", format), TgaFile.Block("nw4r_mpl", "1"), TgaFile.Block("nw4r_txd", data),
            TgaFile.Block("nw4r_pnm", "pal"), TgaFile.Block("nw4r_pfm", paletteFormat), TgaFile.Block("nw4r_pld", palette));
    }

    [Fact]
    public void LoadsI4WithItsMipLevels()
    {
        // Level 0 uses bytes 0 to 31 and level 1 starts at byte 32. 0x1E gives (0,0) = 1*17 = 17
        // and (1,0) = 14*17 = 238. Byte 5 is row 1, pixels 2 and 3 (four bytes per 8-pixel row),
        // giving 119 and 0.
        byte[] data = new byte[64];
        data[0] = 0x1E;
        data[5] = 0x70;
        data[32] = 0xF3;
        data[37] = 0x5A;
        TgaImage image = LoadTexture("i4", 8, 8, data, "2");

        Assert.Equal(JobState.Ok, image.Format);
        Assert.Equal(new Size(8, 8), image.ImageSize);
        Assert.Equal(64, image.DataLength);
        Assert.Equal(2, image.MipCount);
        Assert.False(image.IsPaletted);
        Assert.True(image.HasAlpha);
        // An unpaletted texture reports PaletteFormat as LoadState.Failed and zero colours.
        Assert.Equal(LoadState.Failed, image.PaletteFormat);
        Assert.Equal(0, image.PaletteColorCount);
        Assert.Same(image.Images[0], image.Image);
        Assert.Equal(new Size(4, 4), image.Images[1].Size);
        TgaFile.Grey(image.Image, 0, 0, 17);
        TgaFile.Grey(image.Image, 1, 0, 238);
        TgaFile.Grey(image.Image, 2, 1, 119);
        TgaFile.Grey(image.Image, 3, 1, 0);
        TgaFile.Grey(image.AlphaImage, 1, 0, 238);
        // Level 1: 0xF3 gives 255 and 51. Byte 37 keeps the four-byte row stride, so 0x5A covers
        // (2,1) and (3,1): 85 and 170.
        TgaFile.Grey(image.Images[1], 0, 0, 255);
        TgaFile.Grey(image.Images[1], 1, 0, 51);
        TgaFile.Grey(image.Images[1], 2, 1, 85);
        TgaFile.Grey(image.AlphaImages[1], 3, 1, 170);
    }

    [Fact]
    public void LoadsI8()
    {
        // One byte per pixel in an 8x4 tile: (3,2) is byte 19, which holds 19*8 = 152.
        TgaImage image = LoadTexture("i8", 8, 4, Enumerable.Range(0, 32).Select(i => (byte)(i * 8)).ToArray());

        TgaFile.Grey(image.Image, 3, 2, 152);
        TgaFile.Grey(image.Image, 7, 3, 248);
    }

    [Fact]
    public void LoadsIa4AsIntensityAndAlpha()
    {
        byte[] data = new byte[32];
        // The high nibble is alpha and the low nibble intensity: 0x3C gives alpha 51 and intensity
        // 204. Byte 11 is (3,1).
        data[0] = 0x3C;
        data[11] = 0xA5;
        TgaImage image = LoadTexture("ia4", 8, 4, data);

        TgaFile.Grey(image.Image, 0, 0, 204);
        TgaFile.Grey(image.AlphaImage, 0, 0, 51);
        TgaFile.Grey(image.Image, 3, 1, 85);
        TgaFile.Grey(image.AlphaImage, 3, 1, 170);
    }

    [Fact]
    public void LoadsIa8AsIntensityAndAlpha()
    {
        byte[] data = new byte[32];
        // Alpha byte first, then intensity. Bytes 10 and 11 are pixel 5, which is (1,1) in a
        // 4-wide tile.
        data[0] = 0x40;
        data[1] = 0xC8;
        data[10] = 0x11;
        data[11] = 0x99;
        TgaImage image = LoadTexture("ia8", 4, 4, data);

        TgaFile.Grey(image.Image, 0, 0, 200);
        TgaFile.Grey(image.AlphaImage, 0, 0, 64);
        TgaFile.Grey(image.Image, 1, 1, 153);
        TgaFile.Grey(image.AlphaImage, 1, 1, 17);
    }

    [Fact]
    public void LoadsRgba8FromBothHalvesOfTheTile()
    {
        byte[] data = new byte[64];
        // The first 32 bytes hold alpha and red pairs, the next 32 green and blue. (2,1) is pair
        // 6, at bytes 12 to 13 and 44 to 45.
        data[12] = 0x80;
        data[13] = 0x10;
        data[44] = 0x20;
        data[45] = 0x30;
        TgaImage image = LoadTexture("rgba8", 4, 4, data);

        TgaFile.Pixel(image.Image, 2, 1, 16, 32, 48);
        TgaFile.Grey(image.AlphaImage, 2, 1, 128);
        TgaFile.Grey(image.AlphaImage, 0, 0, 0);
    }

    [Fact]
    public void LoadsCmprFourColourAndTransparentBlocks()
    {
        byte[] data = new byte[32];
        // The first colour 0xF800 is above the second 0x001F, so indices 00 01 10 11 give red,
        // blue and two blends.
        new byte[] { 0xF8, 0x00, 0x00, 0x1F, 0x1B }.CopyTo(data, 0);
        // The second 8-byte block covers x 4 to 7. Here the first colour is lower, so index 10 is
        // the midpoint and 11 is transparent. 0xB1 therefore gives midpoint, transparent, blue,
        // red.
        new byte[] { 0x00, 0x1F, 0xF8, 0x00, 0xB1 }.CopyTo(data, 8);
        TgaImage image = LoadTexture("cmpr", 8, 8, data);

        TgaFile.Pixel(image.Image, 0, 0, 255, 0, 0);
        TgaFile.Pixel(image.Image, 1, 0, 0, 0, 255);
        TgaFile.Pixel(image.Image, 2, 0, 159, 0, 95);
        TgaFile.Pixel(image.Image, 3, 0, 95, 0, 159);
        TgaFile.Grey(image.AlphaImage, 3, 0, 255);
        TgaFile.Pixel(image.Image, 4, 0, 127, 0, 127);
        TgaFile.Grey(image.AlphaImage, 4, 0, 255);
        TgaFile.Grey(image.AlphaImage, 5, 0, 0);
        TgaFile.Pixel(image.Image, 6, 0, 0, 0, 255);
        TgaFile.Pixel(image.Image, 7, 0, 255, 0, 0);
    }

    [Fact]
    public void LoadsC4WithIa8Palette()
    {
        byte[] data = new byte[32];
        // 0x12 puts entry 1 at (0,0) and entry 2 at (1,0). Each two-byte entry is alpha then
        // intensity.
        data[0] = 0x12;
        TgaImage image = LoadPaletted("c4", 8, 8, data, "ia8", new byte[] { 0xFF, 0x00, 0x80, 0x40, 0x20, 0xF0 });

        Assert.True(image.IsPaletted);
        Assert.True(image.HasAlpha);
        Assert.Equal("pal", image.Label);
        Assert.Equal(LoadState.Empty, image.PaletteFormat);
        // The colour count is the palette size halved: 6 bytes hold 3 colours.
        Assert.Equal(3, image.PaletteColorCount);
        Assert.Equal(6, image.PaletteSize);
        TgaFile.Grey(image.Image, 0, 0, 64);
        TgaFile.Grey(image.AlphaImage, 0, 0, 128);
        TgaFile.Grey(image.Image, 1, 0, 240);
        TgaFile.Grey(image.AlphaImage, 1, 0, 32);
    }

    [Fact]
    public void LoadsC8WithRgb565Palette()
    {
        byte[] data = new byte[32];
        // Entry 1 is 0x8410. Red and blue are 5-bit 16 and show as 132; green is 6-bit 32 and
        // shows as 130. Byte 19 is (3,2) in the 8x4 tile.
        data[0] = 1;
        data[19] = 2;
        TgaImage image = LoadPaletted("c8", 8, 4, data, "rgb565", new byte[] { 0xF8, 0x00, 0x84, 0x10, 0x00, 0x1F });

        Assert.False(image.HasAlpha);
        TgaFile.Pixel(image.Image, 0, 0, 132, 130, 132);
        TgaFile.Pixel(image.Image, 3, 2, 0, 0, 255);
        TgaFile.Grey(image.AlphaImage, 0, 0, 255);
    }

    [Fact]
    public void LoadsC14WithRgb5a3Palette()
    {
        byte[] data = new byte[32];
        // Indices are big-endian 16-bit values. Entry 1 (0x3A5F) has the top bit clear: alpha 3 of
        // 7 gives 109, and 4-bit channels A, 5, F give 170, 85, 255. Entry 2 (0xFC1F) has it set
        // and is opaque 5-bit magenta. Bytes 30 and 31 read 0xC001 yet select entry 1, so only the
        // low 14 bits count.
        data[1] = 1;
        data[3] = 2;
        data[29] = 2;
        data[30] = 0xC0;
        data[31] = 1;
        TgaImage image = LoadPaletted("c14", 4, 4, data, "rgb5a3", new byte[] { 0x00, 0x00, 0x3A, 0x5F, 0xFC, 0x1F });

        TgaFile.Pixel(image.Image, 0, 0, 170, 85, 255);
        TgaFile.Grey(image.AlphaImage, 0, 0, 109);
        TgaFile.Pixel(image.Image, 1, 0, 255, 0, 255);
        TgaFile.Grey(image.AlphaImage, 1, 0, 255);
        TgaFile.Pixel(image.Image, 2, 3, 255, 0, 255);
        TgaFile.Pixel(image.Image, 3, 3, 170, 85, 255);
    }

    [Fact]
    public void LoadRefusesAFileWithoutTextureBlocks()
    {
        // Thirty zero bytes carry no signature and no blocks.
        using (FileStream stream = TgaFile.Open(new byte[30]))
        {
            Assert.Throws<TgaNoAdditionalInformationException>(() => new TgaImage().Load(stream));
        }
    }

    [Theory]
    [InlineData("i5", "1", 8, null)]
    [InlineData("i8", "1", 1032, null)]
    [InlineData("i8", "0", 8, null)]
    [InlineData("i8", "12", 8, null)]
    [InlineData("c8", "1", 8, null)]
    [InlineData("c8", "1", 8, "rgb888")]
    public void LoadRefusesInvalidTextureBlocks(string format, string mipCount, int width, string paletteFormat)
    {
        // The cases are: an unknown format name; width 1032; MIP counts 0 and 12; a paletted
        // format with an empty palette format; an unknown palette format.
        byte[][] blocks =
        {
            TgaFile.Block("nw4r_tfm", format),
            TgaFile.Block("nw4r_mpl", mipCount),
            TgaFile.Block("nw4r_txd", new byte[32]),
            TgaFile.Block("nw4r_pfm", paletteFormat ?? ""),
            TgaFile.Block("nw4r_pld", new byte[paletteFormat == null ? 0 : 4])
        };
        using (FileStream stream = TgaFile.Write(width, 4, blocks))
        {
            Assert.Throws<TgaInvalidAdditionalInformationException>(() => new TgaImage().Load(stream));
        }
    }

    [Fact]
    public void HasValidHeaderTellsSuchFilesApart()
    {
        // Only the signature and a leading format block are written here, with no MIP or data
        // blocks.
        using (FileStream stream = TgaFile.Write(8, 8, TgaFile.Block("nw4r_tfm", "i8")))
        {
            Assert.True(TgaImage.HasValidHeader(stream));
        }
        using (FileStream stream = TgaFile.Open(new byte[30]))
        {
            Assert.False(TgaImage.HasValidHeader(stream));
        }
        // The same blocks with the MIP count first are rejected, so the format block must come
        // first.
        using (FileStream stream = TgaFile.Write(8, 8, TgaFile.Block("nw4r_mpl", "1"), TgaFile.Block("nw4r_tfm", "i8")))
        {
            Assert.False(TgaImage.HasValidHeader(stream));
        }
    }

    [Fact]
    public void ReadContentsReturnsTheBlocks()
    {
        // A 16x8 c8 image with three levels would need more than 32 bytes, yet the blocks still
        // come back as written.
        using (FileStream stream = TgaFile.Write(16, 8, TgaFile.Block("nw4r_tfm", "c8"), TgaFile.Block("nw4r_mpl", "3"), TgaFile.Block("nw4r_txd", new byte[32]),
            TgaFile.Block("nw4r_pnm", "テクスチャ"), TgaFile.Block("nw4r_pfm", "rgb5a3"), TgaFile.Block("nw4r_pld", new byte[] { 1, 2, 3, 4 })))
        {
            TgaContents contents = TgaImage.ReadContents(stream);

            Assert.Equal(new Size(16, 8), contents.ImageSize);
            Assert.Equal(3, contents.MipmapCount);
            Assert.Equal(32, contents.ImageData.Length);
            Assert.Equal("テクスチャ", contents.Label);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, contents.PaletteData);
            // Format names stay as text in the contents; TgaContents parses them separately.
            Assert.Equal(JobState.Finished, TgaContents.ParseTextureFormat(contents.TextureFormatName));
            Assert.Equal(LoadState.Complete, TgaContents.ParsePaletteFormat(contents.PaletteFormatName));
        }
    }

    [Fact]
    public void ReadContentsRefusesOtherFilesAndTruncatedBlocks()
    {
        using (FileStream stream = TgaFile.Open(new byte[30]))
        {
            Assert.Null(TgaImage.ReadContents(stream));
        }
        // The block declares 256 bytes but is followed only by the 12-byte closing block, so
        // ReadContents returns null rather than throwing.
        byte[] truncated = Encoding.ASCII.GetBytes("nw4r_txd").Concat(new byte[] { 0, 0, 1, 0 }).ToArray();
        using (FileStream stream = TgaFile.Write(8, 8, TgaFile.Block("nw4r_tfm", "i8"), truncated))
        {
            Assert.Null(TgaImage.ReadContents(stream));
        }
    }
}

/*
 * Turns tiled, mostly big-endian texture bytes into System.Drawing bitmaps and packs them into an
 * ImageSet whose Frames and Thumbnails arrays hold two bitmaps per level. Every Decode method
 * walks a TileLayout tile by tile and row by row, writes pixels through a BitmapLock, and carries
 * a running baseOffset so that each later frame starts right after the bytes of the one before.
 * After each frame, HalveLayout shrinks the layout, so frame n is the first frame's size halved n
 * times. The Apply and Build methods recolour decoder output with a PaletteSet or a grey ramp.
 * StackBitmaps merges a chain of halving frames into one 32bpp image, and the last helpers write
 * big-endian byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;

/// <summary>
/// Stateless. Each public decoder builds its own TileLayout and lists, so calls share no data and
/// can run in any order.
/// </summary>
public static class TextureCodec
{
    /// <summary>
    /// Byte size of one tile in every decoder, which is why each tile size is chosen to fill it. An
    /// 8x8 tile at 4 bits is 32 bytes, an 8x4 tile at 8 bits is 32, and a 4x4 tile at 16 bits is
    /// 32. DecodeRgb24 doubles this to 64 bytes per tile.
    /// </summary>
    private const int TileBytes = 32;

    /// <summary>
    /// Reads 4-bit indices packed two per byte in 8x8 tiles into 8bpp indexed bitmaps with a
    /// 16-step grey palette. Each Thumbnails entry is a separate copy of its frame, so callers can
    /// give it its own palette.
    /// </summary>
    public static unsafe ImageSet DecodeIndexed4Bpp(Size size, byte[] data, int frameCount)
    {
        // An 8x8 tile of 4-bit pixels is 64 nibbles, which fills exactly one 32-byte tile.
        TileLayout layout = new TileLayout(size, new Size(8, 8));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        // Byte position in data where the current frame starts. It is zero for the first frame and
        // advanced after each frame at the end of the locked block.
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            // The 16 grey levels let nibble values 0 to 15 show as evenly spaced greys until a
            // caller replaces the palette.
            Bitmap bitmap = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 16);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                // The indexed bitmap stores one byte per pixel, so pixel (x, y) sits at stride * y
                // + x. Stride can be larger than the width because GDI+ pads each row.
                byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                int stride = bitmapLock.LockedData().Stride;
                int offset = 0;
                for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                {
                    for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                    {
                        for (int row = 0; row < layout.TileHeight(); row++)
                        {
                            // Steps two columns at a time because one byte holds a left and a
                            // right pixel.
                            for (int column = 0; column < layout.TileWidth(); column += 2)
                            {
                                // Row of tiles times TilesAcross tiles of 32 bytes, plus the tile,
                                // plus 4 bytes per tile row, plus column / 2. For a 32-wide frame
                                // (4 tiles across), tile (1, 2), row 3, column 6 gives 256 + 32 +
                                // 12 + 3 = 303 past baseOffset.
                                offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * (layout.TileWidth() / 2) + column / 2;
                                int x = tileX * layout.TileWidth() + column;
                                int y = tileY * layout.TileHeight() + row;
                                // Pixels in the padding that rounds the image up to whole tiles
                                // are not drawn, but offset has already been computed for them, so
                                // the frame-end calculation still counts their bytes.
                                if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                {
                                    continue;
                                }
                                // The high nibble is the left pixel of the pair and the low nibble
                                // the right one. For example, byte 0x5A gives indices 5 and 10.
                                pixels[stride * y + x] = (byte)((data[offset] & 240) >> 4);
                                pixels[stride * y + x + 1] = (byte)(data[offset] & 15);
                            }
                        }
                    }
                }
                // offset still holds the last byte of the final tile in traversal order, even when
                // that pixel was skipped as padding. For a 32x32 frame that is 16 tiles of 32
                // bytes, so the last offset is baseOffset + 511 and the next frame starts at +
                // 512.
                baseOffset = offset + 1;
            }
            frames.Add(bitmap);
            // The clone is a separate bitmap, so the Apply methods can put a different palette on
            // it than on the frame.
            thumbnails.Add((Bitmap)bitmap.Clone());
            // Halving happens after the frame is stored, so the next iteration reads a half-size
            // level. With 8x8 tiles, a 32x32 image has 4x4 tiles, then 16x16 has 2x2, 8x8 has 1x1,
            // and 4x4 still reads one whole 32-byte tile.
            layout.HalveLayout();
        }
        ImageSet imageSet = new ImageSet();
        imageSet.Frames = frames.ToArray();
        imageSet.Thumbnails = thumbnails.ToArray();
        return imageSet;
    }

    /// <summary>
    /// Reads one 8-bit index per pixel in 8x4 tiles into 256-level grey indexed bitmaps, and puts a
    /// copy of each frame in Thumbnails.
    /// </summary>
    public static unsafe ImageSet DecodeIndexed8Bpp(Size size, byte[] data, int frameCount)
    {
        // Eight by four one-byte pixels fill one 32-byte tile.
        TileLayout layout = new TileLayout(size, new Size(8, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 256);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                int stride = bitmapLock.LockedData().Stride;
                int offset = 0;
                for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                {
                    for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                    {
                        for (int row = 0; row < layout.TileHeight(); row++)
                        {
                            for (int column = 0; column < layout.TileWidth(); column++)
                            {
                                // Each tile row is TileWidth bytes. For example, tile (2, 1) of a
                                // 32-wide frame (4 tiles across), row 3, column 5 is 128 + 64 + 24
                                // + 5 = 221 past baseOffset.
                                offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * layout.TileWidth() + column;
                                int x = tileX * layout.TileWidth() + column;
                                int y = tileY * layout.TileHeight() + row;
                                if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                {
                                    continue;
                                }
                                // The byte is stored unchanged as the palette index, so every
                                // value 0 to 255 maps to its own grey step.
                                pixels[stride * y + x] = data[offset];
                            }
                        }
                    }
                }
                baseOffset = offset + 1;
            }
            frames.Add(bitmap);
            thumbnails.Add((Bitmap)bitmap.Clone());
            layout.HalveLayout();
        }
        ImageSet imageSet = new ImageSet();
        imageSet.Frames = frames.ToArray();
        imageSet.Thumbnails = thumbnails.ToArray();
        return imageSet;
    }

    /// <summary>
    /// Splits each byte of 8x4 one-byte-per-pixel tiles into two 16-level images. The low nibble
    /// goes to the frame and the high nibble to the matching Thumbnails bitmap.
    /// </summary>
    public static unsafe ImageSet DecodeSplitNibbles(Size size, byte[] data, int frameCount)
    {
        TileLayout layout = new TileLayout(size, new Size(8, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 16);
            // The second bitmap has the same size and format as the frame, which is what lets one
            // stride value address both.
            Bitmap alpha = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 16);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                using (BitmapLock alphaLock = new BitmapLock(alpha))
                {
                    byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                    byte* alphaPixels = (byte*)alphaLock.LockedData().Scan0;
                    // Both locked bitmaps are 8bpp indexed and equally wide, so their row strides
                    // match and one value serves both.
                    int stride = bitmapLock.LockedData().Stride;
                    int offset = 0;
                    for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                    {
                        for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                        {
                            for (int row = 0; row < layout.TileHeight(); row++)
                            {
                                for (int column = 0; column < layout.TileWidth(); column++)
                                {
                                    offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * layout.TileWidth() + column;
                                    int x = tileX * layout.TileWidth() + column;
                                    int y = tileY * layout.TileHeight() + row;
                                    if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                    {
                                        continue;
                                    }
                                    // For example, byte 0x3C writes 12 into the frame and 3 into
                                    // the second image.
                                    pixels[stride * y + x] = (byte)(data[offset] & 15);
                                    alphaPixels[stride * y + x] = (byte)((data[offset] & 240) >> 4);
                                }
                            }
                        }
                    }
                    baseOffset = offset + 1;
                }
            }
            frames.Add(bitmap);
            // Unlike the plain index decoders, the thumbnail here is the high-nibble image, not a
            // copy of the frame.
            thumbnails.Add(alpha);
            layout.HalveLayout();
        }
        ImageSet imageSet = new ImageSet();
        imageSet.Frames = frames.ToArray();
        imageSet.Thumbnails = thumbnails.ToArray();
        return imageSet;
    }

    /// <summary>
    /// Reads two bytes per pixel in 4x4 tiles into two 256-level grey images. The second byte of
    /// each pair goes to the frame and the first byte to the Thumbnails bitmap.
    /// </summary>
    public static unsafe ImageSet DecodeSplitPlanes(Size size, byte[] data, int frameCount)
    {
        // Sixteen pixels of two bytes each fill one 32-byte tile.
        TileLayout layout = new TileLayout(size, new Size(4, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 256);
            Bitmap alpha = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 256);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                using (BitmapLock alphaLock = new BitmapLock(alpha))
                {
                    byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                    byte* alphaPixels = (byte*)alphaLock.LockedData().Scan0;
                    int stride = bitmapLock.LockedData().Stride;
                    int offset = 0;
                    for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                    {
                        for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                        {
                            for (int row = 0; row < layout.TileHeight(); row++)
                            {
                                for (int column = 0; column < layout.TileWidth(); column++)
                                {
                                    // Each tile row is TileWidth * 2 bytes. For example, tile (1,
                                    // 0), row 2, column 3 is 0 + 32 + 16 + 6 = 54 past baseOffset,
                                    // and the pixel uses bytes 54 and 55.
                                    offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * layout.TileWidth() * 2 + column * 2;
                                    int x = tileX * layout.TileWidth() + column;
                                    int y = tileY * layout.TileHeight() + row;
                                    if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                    {
                                        continue;
                                    }
                                    pixels[stride * y + x] = data[offset + 1];
                                    alphaPixels[stride * y + x] = data[offset];
                                }
                            }
                        }
                    }
                    // offset points at the first byte of the last pixel pair, so adding 2 steps
                    // past that pair to the next frame's first byte.
                    baseOffset = offset + 2;
                }
            }
            frames.Add(bitmap);
            thumbnails.Add(alpha);
            layout.HalveLayout();
        }
        ImageSet imageSet = new ImageSet();
        imageSet.Frames = frames.ToArray();
        imageSet.Thumbnails = thumbnails.ToArray();
        return imageSet;
    }

    /// <summary>
    /// Copies big-endian 16-bit pixels from 4x4 tiles into Format16bppRgb565 bitmaps. The matching
    /// Thumbnails entry is a blank indexed bitmap, because this format has no second channel.
    /// </summary>
    public static unsafe ImageSet DecodeRgb565(Size size, byte[] data, int frameCount)
    {
        TileLayout layout = new TileLayout(size, new Size(4, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = new Bitmap(layout.ImageWidth(), layout.ImageHeight(), PixelFormat.Format16bppRgb565);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                // The bitmap is addressed as 16-bit words, so the byte stride is halved to a word
                // count when indexing.
                ushort* pixels = (ushort*)bitmapLock.LockedData().Scan0;
                int stride = bitmapLock.LockedData().Stride;
                int offset = 0;
                for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                {
                    for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                    {
                        for (int row = 0; row < layout.TileHeight(); row++)
                        {
                            for (int column = 0; column < layout.TileWidth(); column++)
                            {
                                offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * layout.TileWidth() * 2 + column * 2;
                                int x = tileX * layout.TileWidth() + column;
                                int y = tileY * layout.TileHeight() + row;
                                if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                {
                                    continue;
                                }
                                // The first byte is the high half of the word. For example, bytes
                                // 0x12 and 0x34 store 0x1234, which GDI+ then reads as red, green
                                // and blue fields.
                                pixels[stride / 2 * y + x] = (ushort)(data[offset] << 8 | data[offset + 1]);
                            }
                        }
                    }
                }
                baseOffset = offset + 2;
            }
            // Only palette entry 0 is set, to white. The pixels of this bitmap are never written
            // here.
            Bitmap thumbnail = CreateBlankBitmap(layout.ImageWidth(), layout.ImageHeight());
            frames.Add(bitmap);
            thumbnails.Add(thumbnail);
            layout.HalveLayout();
        }
        ImageSet imageSet = new ImageSet();
        imageSet.Frames = frames.ToArray();
        imageSet.Thumbnails = thumbnails.ToArray();
        return imageSet;
    }

    /// <summary>
    /// Reads big-endian 16-bit pixels in 4x4 tiles that come in two forms chosen by the top bit.
    /// Set means a 15-bit RGB555 colour at full alpha. Clear means 4-bit red, green and blue plus a
    /// 3-bit alpha. Colour goes to an RGB555 frame and alpha to an 8-level grey image.
    /// </summary>
    public static unsafe ImageSet DecodeRgb555Alpha(Size size, byte[] data, int frameCount)
    {
        TileLayout layout = new TileLayout(size, new Size(4, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = new Bitmap(layout.ImageWidth(), layout.ImageHeight(), PixelFormat.Format16bppRgb555);
            // Eight grey levels match the 3-bit alpha range 0 to 7 written below.
            Bitmap alpha = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 8);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                using (BitmapLock alphaLock = new BitmapLock(alpha))
                {
                    ushort* pixels = (ushort*)bitmapLock.LockedData().Scan0;
                    byte* alphaPixels = (byte*)alphaLock.LockedData().Scan0;
                    int stride = bitmapLock.LockedData().Stride;
                    // The frame uses two bytes per pixel and the alpha image one, so each needs
                    // its own stride.
                    int alphaStride = alphaLock.LockedData().Stride;
                    int offset = 0;
                    for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                    {
                        for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                        {
                            for (int row = 0; row < layout.TileHeight(); row++)
                            {
                                for (int column = 0; column < layout.TileWidth(); column++)
                                {
                                    offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * layout.TileWidth() * 2 + column * 2;
                                    int x = tileX * layout.TileWidth() + column;
                                    int y = tileY * layout.TileHeight() + row;
                                    if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                    {
                                        continue;
                                    }
                                    ushort value = (ushort)(data[offset] << 8 | data[offset + 1]);
                                    // A clear top bit selects the 4-4-4 colour with 3-bit alpha
                                    // held in bits 12 to 14.
                                    if ((value & 32768) == 0)
                                    {
                                        // Each 4-bit channel is moved to the top of its 5-bit
                                        // RGB555 field, and the channel's top bit is copied into
                                        // the field's low bit. Red bits 8-11 go to 11-14 with bit
                                        // 11 repeated at bit 10. A 4-bit 15 becomes 31, and 8
                                        // becomes 17.
                                        pixels[stride / 2 * y + x] = (ushort)((value & 3840) << 3 | (value & 2048) >> 1 | (value & 240) << 2 | (value & 128) >> 2 | (value & 15) << 1 | (value & 8) >> 3);
                                        // With the top bit known to be zero, shifting right by 12
                                        // leaves only the 3 alpha bits, 0 to 7.
                                        alphaPixels[alphaStride * y + x] = (byte)(value >> 12);
                                    }
                                    else
                                    {
                                        // Clearing the flag bit leaves bits 0 to 14 already in the
                                        // layout Format16bppRgb555 expects.
                                        pixels[stride / 2 * y + x] = (ushort)(value & 32767);
                                        // 7 is the top of the 8-level alpha scale, which marks the
                                        // pixel as fully opaque.
                                        alphaPixels[alphaStride * y + x] = 7;
                                    }
                                }
                            }
                        }
                    }
                    baseOffset = offset + 2;
                }
            }
            frames.Add(bitmap);
            thumbnails.Add(alpha);
            layout.HalveLayout();
        }
        ImageSet imageSet = new ImageSet();
        imageSet.Frames = frames.ToArray();
        imageSet.Thumbnails = thumbnails.ToArray();
        return imageSet;
    }

    /// <summary>
    /// Reads 4x4 tiles that take 64 bytes each, as two 32-byte halves of big-endian 16-bit words.
    /// The first half holds alpha and red, the second green and blue. The result is a 24bpp frame
    /// plus a 256-level grey alpha image.
    /// </summary>
    public static unsafe ImageSet DecodeRgb24(Size size, byte[] data, int frameCount)
    {
        TileLayout layout = new TileLayout(size, new Size(4, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = new Bitmap(layout.ImageWidth(), layout.ImageHeight(), PixelFormat.Format24bppRgb);
            Bitmap alpha = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 256);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                using (BitmapLock alphaLock = new BitmapLock(alpha))
                {
                    byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                    byte* alphaPixels = (byte*)alphaLock.LockedData().Scan0;
                    int stride = bitmapLock.LockedData().Stride;
                    int alphaStride = alphaLock.LockedData().Stride;
                    int offset = 0;
                    for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                    {
                        for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                        {
                            // Each half revisits all 16 pixels of the tile, so each pixel is
                            // written twice: red and alpha first, then green and blue.
                            for (int half = 0; half < 2; half++)
                            {
                                for (int row = 0; row < layout.TileHeight(); row++)
                                {
                                    for (int column = 0; column < layout.TileWidth(); column++)
                                    {
                                        // Tiles and tile rows use doubled strides because each
                                        // tile spans two halves. For example, tile (1, 0), half 1,
                                        // row 2, column 3 is 64 + 32 + 16 + 6 = 118 past
                                        // baseOffset.
                                        offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) * 2 + tileX * TileBytes * 2 + TileBytes * half + row * layout.TileWidth() * 2 + column * 2;
                                        int x = tileX * layout.TileWidth() + column;
                                        int y = tileY * layout.TileHeight() + row;
                                        if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                        {
                                            continue;
                                        }
                                        ushort value = (ushort)(data[offset] << 8 | data[offset + 1]);
                                        if (half != 0)
                                        {
                                            // Format24bppRgb keeps each pixel as blue, green, red
                                            // in memory, so green goes to byte + 1 and blue to
                                            // byte + 0.
                                            pixels[stride * y + x * 3 + 1] = (byte)((value & 65280) >> 8);
                                            pixels[stride * y + x * 3] = (byte)(value & 255);
                                        }
                                        else
                                        {
                                            // In the first half the high byte is alpha and the low
                                            // byte is red, which goes to byte + 2.
                                            alphaPixels[alphaStride * y + x] = (byte)((value & 65280) >> 8);
                                            pixels[stride * y + x * 3 + 2] = (byte)(value & 255);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The last offset lies in the second half of the final tile, so adding 2 moves
                    // past that tile's 64 bytes.
                    baseOffset = offset + 2;
                }
            }
            frames.Add(bitmap);
            thumbnails.Add(alpha);
            layout.HalveLayout();
        }
        return new ImageSet
        {
            Frames = frames.ToArray(),
            Thumbnails = thumbnails.ToArray()
        };
    }

    /// <summary>
    /// Decodes 8x8 tiles that each hold four 4x4 blocks of 8 bytes: two big-endian RGB565 endpoints
    /// and four bytes of 2-bit indices. The result is a 24bpp colour frame plus a two-level image
    /// that is 0 where a block marks a pixel as see-through and 1 elsewhere.
    /// </summary>
    public static unsafe ImageSet DecodeBlockCompressed(Size size, byte[] data, int frameCount)
    {
        TileLayout layout = new TileLayout(size, new Size(8, 8));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = new Bitmap(layout.ImageWidth(), layout.ImageHeight(), PixelFormat.Format24bppRgb);
            // Two grey levels give index 0 black and index 1 white in the mask image.
            Bitmap alpha = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 2);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                using (BitmapLock alphaLock = new BitmapLock(alpha))
                {
                    byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                    byte* alphaPixels = (byte*)alphaLock.LockedData().Scan0;
                    int stride = bitmapLock.LockedData().Stride;
                    int alphaStride = alphaLock.LockedData().Stride;
                    int offset = 0;
                    // Scratch buffers for one block are reused across blocks. hasTransparency is
                    // reset by every block before it is read.
                    ushort[] endpoints = new ushort[2];
                    byte[] indexRows = new byte[4];
                    Color[] colors = new Color[4];
                    int[,] indices = new int[4, 4];
                    bool hasTransparency = false;
                    for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                    {
                        for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                        {
                            for (int blockY = 0; blockY < 2; blockY++)
                            {
                                for (int blockX = 0; blockX < 2; blockX++)
                                {
                                    // Blocks sit 16 bytes apart vertically and 8 apart
                                    // horizontally inside the 32-byte tile, so the order is
                                    // top-left, top-right, bottom-left, bottom-right.
                                    offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + blockY * 8 * 2 + blockX * 8;
                                    endpoints[0] = (ushort)(data[offset] << 8 | data[offset + 1]);
                                    endpoints[1] = (ushort)(data[offset + 2] << 8 | data[offset + 3]);
                                    indexRows[0] = data[offset + 4];
                                    indexRows[1] = data[offset + 5];
                                    indexRows[2] = data[offset + 6];
                                    indexRows[3] = data[offset + 7];
                                    // RGB565 is widened to 8 bits per channel by repeating each
                                    // field's top bits in the freed low bits. Red bits 11-15
                                    // become bits 3-7 with their top three repeated. 0xFFFF gives
                                    // white, and red field 16 gives 132.
                                    colors[0] = Color.FromArgb((endpoints[0] & 63488) >> 8 | (endpoints[0] & 57344) >> 13, (endpoints[0] & 2016) >> 3 | (endpoints[0] & 1536) >> 9, (endpoints[0] & 31) << 3 | (endpoints[0] & 28) >> 2);
                                    colors[1] = Color.FromArgb((endpoints[1] & 63488) >> 8 | (endpoints[1] & 57344) >> 13, (endpoints[1] & 2016) >> 3 | (endpoints[1] & 1536) >> 9, (endpoints[1] & 31) << 3 | (endpoints[1] & 28) >> 2);
                                    // The raw 16-bit endpoints are compared. If the first is not
                                    // larger, the block uses three colours, and index 3 repeats
                                    // the midpoint but is marked see-through. For example, red 200
                                    // and 100 give a midpoint of 150.
                                    if (endpoints[0] <= endpoints[1])
                                    {
                                        colors[2] = Color.FromArgb((colors[0].R + colors[1].R) / 2, (colors[0].G + colors[1].G) / 2, (colors[0].B + colors[1].B) / 2);
                                        colors[3] = colors[2];
                                        hasTransparency = true;
                                    }
                                    else
                                    {
                                        // Otherwise the two in-between colours weight the
                                        // endpoints 5:3 and 3:5. For red 200 and 100 these are
                                        // (1000 + 300) / 8 = 162 and (600 + 500) / 8 = 137.
                                        colors[2] = Color.FromArgb((colors[0].R * 5 + colors[1].R * 3) / 8, (colors[0].G * 5 + colors[1].G * 3) / 8, (colors[0].B * 5 + colors[1].B * 3) / 8);
                                        colors[3] = Color.FromArgb((colors[0].R * 3 + colors[1].R * 5) / 8, (colors[0].G * 3 + colors[1].G * 5) / 8, (colors[0].B * 3 + colors[1].B * 5) / 8);
                                        hasTransparency = false;
                                    }
                                    for (int indexRow = 0; indexRow < 4; indexRow++)
                                    {
                                        // Each row byte holds four 2-bit indices with the leftmost
                                        // pixel in the top two bits. For example, 0b11100100 gives
                                        // 3, 2, 1, 0.
                                        indices[indexRow, 0] = (indexRows[indexRow] & 192) >> 6;
                                        indices[indexRow, 1] = (indexRows[indexRow] & 48) >> 4;
                                        indices[indexRow, 2] = (indexRows[indexRow] & 12) >> 2;
                                        indices[indexRow, 3] = indexRows[indexRow] & 3;
                                    }
                                    for (int pixelY = 0; pixelY < 4; pixelY++)
                                    {
                                        for (int pixelX = 0; pixelX < 4; pixelX++)
                                        {
                                            int x = tileX * layout.TileWidth() + blockX * 4 + pixelX;
                                            int y = tileY * layout.TileHeight() + blockY * 4 + pixelY;
                                            if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                            {
                                                continue;
                                            }
                                            pixels[stride * y + x * 3 + 2] = colors[indices[pixelY, pixelX]].R;
                                            pixels[stride * y + x * 3 + 1] = colors[indices[pixelY, pixelX]].G;
                                            pixels[stride * y + x * 3] = colors[indices[pixelY, pixelX]].B;
                                            // A mask pixel becomes 0 only when its block uses the
                                            // three-colour mode and its index is 3. Every other
                                            // pixel is 1.
                                            if (!hasTransparency || indices[pixelY, pixelX] != 3)
                                            {
                                                alphaPixels[alphaStride * y + x] = 1;
                                            }
                                            else
                                            {
                                                alphaPixels[alphaStride * y + x] = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // offset points at the start of the last 8-byte block. For a 16x16 frame that
                    // block is at 64 + 32 + 16 + 8 = 120, so the next frame starts at 128, which
                    // is four tiles of 32 bytes.
                    baseOffset = offset + 8;
                }
            }
            frames.Add(bitmap);
            thumbnails.Add(alpha);
            layout.HalveLayout();
        }
        return new ImageSet
        {
            Frames = frames.ToArray(),
            Thumbnails = thumbnails.ToArray()
        };
    }

    /// <summary>
    /// Decodes 4-bit indices, then installs a palette read from paletteData: Colors on every frame
    /// and AlphaColors on every thumbnail. Entries past the palette's length keep the grey ramp. A
    /// palette longer than 256 entries makes CopyTo throw, because the destination is too short.
    /// </summary>
    public static ImageSet ApplyPalettesWithFallback(Size size, byte[] data, int frameCount, LoadState state, byte[] paletteData)
    {
        ImageSet imageSet = TextureCodec.DecodeIndexed4Bpp(size, data, frameCount);
        TextureCodec.PaletteSet paletteSet = TextureCodec.ReadPalette(state, paletteData);
        for (int i = 0; i < imageSet.Frames.Length; i++)
        {
            Bitmap bitmap = imageSet.Frames[i];
            // Bitmap.Palette returns a copy, so the edited palette only takes effect when it is
            // assigned back to the bitmap.
            ColorPalette palette = bitmap.Palette;
            paletteSet.Colors.CopyTo(palette.Entries, 0);
            bitmap.Palette = palette;
        }
        for (int j = 0; j < imageSet.Thumbnails.Length; j++)
        {
            Bitmap alpha = imageSet.Thumbnails[j];
            ColorPalette alphaPalette = alpha.Palette;
            // Thumbnails here are the frame copies made by DecodeIndexed4Bpp, so the same indices
            // are shown through the alpha palette.
            paletteSet.AlphaColors.CopyTo(alphaPalette.Entries, 0);
            alpha.Palette = alphaPalette;
        }
        return imageSet;
    }

    /// <summary>
    /// Decodes 4-bit indices and stretches a grey ramp over only the index range that occurs, so
    /// the highest nibble anywhere in data shows as white. For example, a highest nibble of 3 gives
    /// 4 levels: 0, 85 and 170, then white from entry 3 on.
    /// </summary>
    public static ImageSet ApplyIndexPalettes(Size size, byte[] data, int frameCount)
    {
        ImageSet imageSet = TextureCodec.DecodeIndexed4Bpp(size, data, frameCount);
        int maxIndex = 0;
        // The scan covers the whole array, so every frame is scaled by the same maximum, which is
        // found across all levels.
        for (int index = 0; index < data.Length; index++)
        {
            int high = (data[index] & 240) >> 4;
            int low = data[index] & 15;
            if (high > maxIndex)
            {
                maxIndex = high;
            }
            if (low > maxIndex)
            {
                maxIndex = low;
            }
        }
        for (int i = 0; i < imageSet.Frames.Length; i++)
        {
            Bitmap bitmap = imageSet.Frames[i];
            ColorPalette palette = bitmap.Palette;
            // When every nibble is 0, a single level is requested and the whole palette turns
            // white.
            TextureCodec.FillGrayscalePalette(palette, maxIndex + 1);
            bitmap.Palette = palette;
        }
        for (int j = 0; j < imageSet.Thumbnails.Length; j++)
        {
            Bitmap alpha = imageSet.Thumbnails[j];
            ColorPalette alphaPalette = alpha.Palette;
            TextureCodec.FillGrayscalePalette(alphaPalette, maxIndex + 1);
            alpha.Palette = alphaPalette;
        }
        return imageSet;
    }

    /// <summary>
    /// The 8-bit counterpart of ApplyPalettesWithFallback. It decodes one-byte indices, then copies
    /// Colors onto frames and AlphaColors onto thumbnails.
    /// </summary>
    public static ImageSet ApplyPalettesUnsigned(Size size, byte[] data, int frameCount, LoadState state, byte[] paletteData)
    {
        ImageSet imageSet = TextureCodec.DecodeIndexed8Bpp(size, data, frameCount);
        TextureCodec.PaletteSet paletteSet = TextureCodec.ReadPalette(state, paletteData);
        for (int i = 0; i < imageSet.Frames.Length; i++)
        {
            Bitmap bitmap = imageSet.Frames[i];
            ColorPalette palette = bitmap.Palette;
            paletteSet.Colors.CopyTo(palette.Entries, 0);
            bitmap.Palette = palette;
        }
        for (int j = 0; j < imageSet.Thumbnails.Length; j++)
        {
            Bitmap alpha = imageSet.Thumbnails[j];
            ColorPalette alphaPalette = alpha.Palette;
            paletteSet.AlphaColors.CopyTo(alphaPalette.Entries, 0);
            alpha.Palette = alphaPalette;
        }
        return imageSet;
    }

    /// <summary>
    /// Decodes 8-bit indices and spreads a grey ramp over 0 to the largest byte found in data. For
    /// example, a highest byte of 9 gives 10 levels about 28.3 apart, with entry 9 and beyond
    /// white.
    /// </summary>
    public static ImageSet BuildPaletteSet(Size size, byte[] data, int frameCount)
    {
        ImageSet imageSet = TextureCodec.DecodeIndexed8Bpp(size, data, frameCount);
        int maxIndex = 0;
        for (int index = 0; index < data.Length; index++)
        {
            int value = data[index];
            if (value > maxIndex)
            {
                maxIndex = value;
            }
        }
        for (int i = 0; i < imageSet.Frames.Length; i++)
        {
            Bitmap bitmap = imageSet.Frames[i];
            ColorPalette palette = bitmap.Palette;
            TextureCodec.FillGrayscalePalette(palette, maxIndex + 1);
            bitmap.Palette = palette;
        }
        for (int j = 0; j < imageSet.Thumbnails.Length; j++)
        {
            Bitmap alpha = imageSet.Thumbnails[j];
            ColorPalette alphaPalette = alpha.Palette;
            TextureCodec.FillGrayscalePalette(alphaPalette, maxIndex + 1);
            alpha.Palette = alphaPalette;
        }
        return imageSet;
    }

    /// <summary>
    /// Reads big-endian 16-bit words in 4x4 tiles and uses their low 14 bits as palette indices.
    /// Each palette colour is written straight into a 24bpp frame, and its AlphaColors partner into
    /// a 24bpp second image. No indexed bitmap is involved, so palettes larger than 256 entries
    /// work.
    /// </summary>
    public static unsafe ImageSet DecodeBlocksWithPalette(Size size, byte[] data, int frameCount, LoadState state, byte[] paletteData)
    {
        TileLayout layout = new TileLayout(size, new Size(4, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        // The palette is read once and used for every level.
        TextureCodec.PaletteSet paletteSet = TextureCodec.ReadPalette(state, paletteData);
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = new Bitmap(layout.ImageWidth(), layout.ImageHeight(), PixelFormat.Format24bppRgb);
            // The second image has the same size and 24bpp format as the frame, so the shared
            // stride addresses both.
            Bitmap alpha = new Bitmap(layout.ImageWidth(), layout.ImageHeight(), PixelFormat.Format24bppRgb);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                using (BitmapLock alphaLock = new BitmapLock(alpha))
                {
                    byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                    byte* alphaPixels = (byte*)alphaLock.LockedData().Scan0;
                    int stride = bitmapLock.LockedData().Stride;
                    int offset = 0;
                    for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                    {
                        for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                        {
                            for (int row = 0; row < layout.TileHeight(); row++)
                            {
                                for (int column = 0; column < layout.TileWidth(); column++)
                                {
                                    offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * layout.TileWidth() * 2 + column * 2;
                                    int x = tileX * layout.TileWidth() + column;
                                    int y = tileY * layout.TileHeight() + row;
                                    if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                    {
                                        continue;
                                    }
                                    // Masking with 16383 keeps indices 0 to 16383. paletteData
                                    // must supply an entry for the largest index used; otherwise
                                    // the array lookup below throws.
                                    ushort index = (ushort)((data[offset] << 8 | data[offset + 1]) & 16383);
                                    // The 24bpp layout is blue, green, red, which is why the
                                    // channels go to bytes 0, 1 and 2 in that order.
                                    pixels[stride * y + x * 3] = paletteSet.Colors[index].B;
                                    pixels[stride * y + x * 3 + 1] = paletteSet.Colors[index].G;
                                    pixels[stride * y + x * 3 + 2] = paletteSet.Colors[index].R;
                                    alphaPixels[stride * y + x * 3] = paletteSet.AlphaColors[index].B;
                                    alphaPixels[stride * y + x * 3 + 1] = paletteSet.AlphaColors[index].G;
                                    alphaPixels[stride * y + x * 3 + 2] = paletteSet.AlphaColors[index].R;
                                }
                            }
                        }
                    }
                    baseOffset = offset + 2;
                }
            }
            frames.Add(bitmap);
            thumbnails.Add(alpha);
            layout.HalveLayout();
        }
        ImageSet imageSet = new ImageSet();
        imageSet.Frames = frames.ToArray();
        imageSet.Thumbnails = thumbnails.ToArray();
        return imageSet;
    }

    /// <summary>
    /// Reads 14-bit values from big-endian words in 4x4 tiles and scales them to 256 grey levels.
    /// The largest value anywhere in data becomes 255. Each frame's copy goes into Thumbnails.
    /// </summary>
    public static unsafe ImageSet DecodeIndexedWide(Size size, byte[] data, int frameCount)
    {
        TileLayout layout = new TileLayout(size, new Size(4, 4));
        List<Bitmap> frames = new List<Bitmap>();
        List<Bitmap> thumbnails = new List<Bitmap>();
        int maxValue = 0;
        // Every word in data is read, across all levels, so all frames share one scale. The loop
        // expects an even length; otherwise the read of data[index + 1] runs past the end and
        // throws.
        for (int index = 0; index < data.Length; index += 2)
        {
            ushort value = (ushort)((data[index] << 8 | data[index + 1]) & 16383);
            if (value > maxValue)
            {
                maxValue = value;
            }
        }
        int baseOffset = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            Bitmap bitmap = CreateGrayscaleBitmap(layout.ImageWidth(), layout.ImageHeight(), 256);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                int stride = bitmapLock.LockedData().Stride;
                int offset = 0;
                for (int tileY = 0; tileY < layout.TilesDown(); tileY++)
                {
                    for (int tileX = 0; tileX < layout.TilesAcross(); tileX++)
                    {
                        for (int row = 0; row < layout.TileHeight(); row++)
                        {
                            for (int column = 0; column < layout.TileWidth(); column++)
                            {
                                offset = baseOffset + tileY * (layout.TilesAcross() * TileBytes) + tileX * TileBytes + row * layout.TileWidth() * 2 + column * 2;
                                int x = tileX * layout.TileWidth() + column;
                                int y = tileY * layout.TileHeight() + row;
                                if (x >= layout.ImageWidth() || y >= layout.ImageHeight())
                                {
                                    continue;
                                }
                                ushort sample = (ushort)((data[offset] << 8 | data[offset + 1]) & 16383);
                                // The sample is scaled linearly, and the cast truncates. For
                                // example, with a maximum of 1000, a sample of 500 gives 127.5,
                                // which is stored as 127.
                                pixels[stride * y + x] = (byte)(255f / maxValue * sample);
                            }
                        }
                    }
                }
                baseOffset = offset + 2;
            }
            frames.Add(bitmap);
            thumbnails.Add((Bitmap)bitmap.Clone());
            layout.HalveLayout();
        }
        return new ImageSet
        {
            Frames = frames.ToArray(),
            Thumbnails = thumbnails.ToArray()
        };
    }

    /// <summary>
    /// Builds a one-level swatch of a palette, with entries in row-major order. A palette of more
    /// than 256 entries goes into 128x128 ARGB images. Smaller palettes go into a square indexed
    /// bitmap whose pixel values are the entry numbers. Colors go on the frame, AlphaColors on the
    /// thumbnail.
    /// </summary>
    public static unsafe ImageSet CreateFrameSet(LoadState state, byte[] paletteData)
    {
        Bitmap bitmap = null;
        Bitmap alpha = null;
        TextureCodec.PaletteSet paletteSet = TextureCodec.ReadPalette(state, paletteData);
        // An indexed bitmap can hold at most 256 palette entries, so larger palettes are painted
        // as direct 32bpp colours instead.
        if (paletteSet.Count > 256)
        {
            bitmap = new Bitmap(128, 128, PixelFormat.Format32bppArgb);
            alpha = new Bitmap(128, 128, PixelFormat.Format32bppArgb);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                using (BitmapLock alphaLock = new BitmapLock(alpha))
                {
                    byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                    byte* alphaPixels = (byte*)alphaLock.LockedData().Scan0;
                    int stride = bitmapLock.LockedData().Stride;
                    int alphaStride = alphaLock.LockedData().Stride;
                    for (int y = 0; y < 128; y++)
                    {
                        for (int x = 0; x < 128; x++)
                        {
                            // The 128x128 grid has 16384 cells, enough for every 14-bit index;
                            // entries past that are not drawn. Cells past Count become fully
                            // transparent white.
                            int index = y * 128 + x;
                            if (index >= paletteSet.Count)
                            {
                                pixels[stride * y + x * 4] = byte.MaxValue;
                                pixels[stride * y + x * 4 + 1] = byte.MaxValue;
                                pixels[stride * y + x * 4 + 2] = byte.MaxValue;
                                pixels[stride * y + x * 4 + 3] = 0;
                                alphaPixels[alphaStride * y + x * 4] = byte.MaxValue;
                                alphaPixels[alphaStride * y + x * 4 + 1] = byte.MaxValue;
                                alphaPixels[alphaStride * y + x * 4 + 2] = byte.MaxValue;
                                alphaPixels[alphaStride * y + x * 4 + 3] = 0;
                            }
                            else
                            {
                                pixels[stride * y + x * 4] = paletteSet.Colors[index].B;
                                pixels[stride * y + x * 4 + 1] = paletteSet.Colors[index].G;
                                pixels[stride * y + x * 4 + 2] = paletteSet.Colors[index].R;
                                // Byte + 3 is alpha in Format32bppArgb, so every real palette cell
                                // is opaque.
                                pixels[stride * y + x * 4 + 3] = byte.MaxValue;
                                alphaPixels[alphaStride * y + x * 4] = paletteSet.AlphaColors[index].B;
                                alphaPixels[alphaStride * y + x * 4 + 1] = paletteSet.AlphaColors[index].G;
                                alphaPixels[alphaStride * y + x * 4 + 2] = paletteSet.AlphaColors[index].R;
                                alphaPixels[alphaStride * y + x * 4 + 3] = byte.MaxValue;
                            }
                        }
                    }
                }
            }
        }
        else
        {
            int side;
            // The smallest square that fits the palette is chosen: up to 16 entries gives 4x4, up
            // to 64 gives 8x8, otherwise 16x16. For example, 40 entries uses 8x8, and cells 40 to
            // 63 point at index 255.
            if (paletteSet.Count <= 16)
            {
                side = 4;
            }
            else if (paletteSet.Count <= 64)
            {
                side = 8;
            }
            else
            {
                side = 16;
            }
            bitmap = new Bitmap(side, side, PixelFormat.Format8bppIndexed);
            using (BitmapLock bitmapLock = new BitmapLock(bitmap))
            {
                byte* pixels = (byte*)bitmapLock.LockedData().Scan0;
                int stride = bitmapLock.LockedData().Stride;
                for (int y = 0; y < side; y++)
                {
                    for (int x = 0; x < side; x++)
                    {
                        int index = y * side + x;
                        if (index >= paletteSet.Count)
                        {
                            // Spare cells point at entry 255, which is made transparent white
                            // below whenever the palette does not fill it.
                            pixels[stride * y + x] = byte.MaxValue;
                        }
                        else
                        {
                            pixels[stride * y + x] = (byte)index;
                        }
                    }
                }
            }
            // The copy is made before any palette is set, so the frame and thumbnail get separate
            // palettes over the same index grid.
            alpha = (Bitmap)bitmap.Clone();
            ColorPalette palette = bitmap.Palette;
            paletteSet.Colors.CopyTo(palette.Entries, 0);
            // With exactly 256 entries the 16x16 grid has no spare cells, so entry 255 keeps its
            // real colour.
            if (paletteSet.Colors.Length < 256)
            {
                palette.Entries[255] = Color.FromArgb(0, Color.White);
            }
            bitmap.Palette = palette;
            ColorPalette alphaPalette = alpha.Palette;
            paletteSet.AlphaColors.CopyTo(alphaPalette.Entries, 0);
            if (paletteSet.AlphaColors.Length < 256)
            {
                alphaPalette.Entries[255] = Color.FromArgb(0, Color.White);
            }
            alpha.Palette = alphaPalette;
        }
        ImageSet imageSet = new ImageSet();
        // Exactly one frame and one thumbnail are returned, whatever the palette size.
        imageSet.Frames = new Bitmap[]
        {
            bitmap
        };
        imageSet.Thumbnails = new Bitmap[]
        {
            alpha
        };
        return imageSet;
    }

    /// <summary>
    /// Stacks a chain of frames vertically into one 32bpp ARGB bitmap as wide as the first frame.
    /// Each frame must be half the size of the one above, using integer halving, and all must share
    /// one of four formats; otherwise the method returns null. For example, frames of 64x64, 32x32
    /// and 16x16 give a 64x112 result.
    /// </summary>
    public static Bitmap StackBitmaps(Bitmap[] frames)
    {
        // A single frame is returned as a copy in its own format, with no checks and no
        // conversion. An empty array reaches frames[0] and throws.
        if (frames.Length == 1)
        {
            return (Bitmap)frames[0].Clone();
        }
        PixelFormat pixelFormat = frames[0].PixelFormat;
        if (pixelFormat != PixelFormat.Format16bppRgb555 && pixelFormat != PixelFormat.Format16bppRgb565 && pixelFormat != PixelFormat.Format24bppRgb && pixelFormat != PixelFormat.Format8bppIndexed)
        {
            return null;
        }
        Size size = frames[0].Size;
        Size totalSize = size;
        Size levelSize = size;
        for (int i = 1; i < frames.Length; i++)
        {
            // Expected sizes use integer halving, so a 5-pixel side must be followed by a 2-pixel
            // side.
            levelSize = new Size(levelSize.Width / 2, levelSize.Height / 2);
            if (frames[i].Size != levelSize)
            {
                return null;
            }
            if (frames[i].PixelFormat != pixelFormat)
            {
                return null;
            }
            // Only height accumulates. Width stays that of the first frame, the widest one.
            totalSize.Height += levelSize.Height;
        }
        Bitmap bitmap = new Bitmap(totalSize.Width, totalSize.Height, PixelFormat.Format32bppArgb);
        // Each helper widens its source format to blue, green, red and alpha bytes, placing frames
        // top to bottom.
        switch (pixelFormat)
        {
            case PixelFormat.Format16bppRgb555:
                {
                    TextureCodec.CopyRgb555Frames(bitmap, frames);
                    break;
                }
            case PixelFormat.Format16bppRgb565:
                {
                    TextureCodec.CopyRgb565Frames(bitmap, frames);
                    break;
                }
            case PixelFormat.Format24bppRgb:
                {
                    TextureCodec.CopyRgb24Frames(bitmap, frames);
                    break;
                }
            case PixelFormat.Format8bppIndexed:
                {
                    TextureCodec.CopyIndexedFrames(bitmap, frames);
                    break;
                }
        }
        return bitmap;
    }

    /// <summary>
    /// Looks up each 8-bit index in its own frame's palette and writes opaque BGRA pixels at the
    /// frame's vertical position. The rest of each row to the right is filled with transparent
    /// black.
    /// </summary>
    private static unsafe void CopyIndexedFrames(Bitmap target, Bitmap[] frames)
    {
        int top = 0;
        using (TextureCodec.BitmapLock targetLock = new TextureCodec.BitmapLock(target))
        {
            byte* pixels = (byte*)targetLock.LockedData().Scan0;
            int stride = targetLock.LockedData().Stride;
            for (int i = 0; i < frames.Length; i++)
            {
                Bitmap bitmap = frames[i];
                // Entries is fetched once per frame, because each Palette read makes a new copy.
                Color[] entries = bitmap.Palette.Entries;
                using (TextureCodec.BitmapLock frameLock = new TextureCodec.BitmapLock(bitmap))
                {
                    byte* source = (byte*)frameLock.LockedData().Scan0;
                    int sourceStride = frameLock.LockedData().Stride;
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            byte index = source[sourceStride * y + x];
                            pixels[stride * (top + y) + x * 4] = entries[index].B;
                            pixels[stride * (top + y) + x * 4 + 1] = entries[index].G;
                            pixels[stride * (top + y) + x * 4 + 2] = entries[index].R;
                            pixels[stride * (top + y) + x * 4 + 3] = byte.MaxValue;
                        }
                        // Narrower frames leave room on the right. Filling it with zero gives
                        // transparent black there instead of whatever the new bitmap held.
                        for (int x = bitmap.Width; x < target.Width; x++)
                        {
                            pixels[stride * (top + y) + x * 4] = 0;
                            pixels[stride * (top + y) + x * 4 + 1] = 0;
                            pixels[stride * (top + y) + x * 4 + 2] = 0;
                            pixels[stride * (top + y) + x * 4 + 3] = 0;
                        }
                    }
                }
                // top moves down by this frame's height, so the next frame starts on the row below
                // it.
                top += bitmap.Height;
            }
        }
    }

    /// <summary>
    /// Widens RGB555 frames into the stacked BGRA bitmap, filling the unused right side of each row
    /// with transparent black.
    /// </summary>
    private static unsafe void CopyRgb555Frames(Bitmap target, Bitmap[] frames)
    {
        int top = 0;
        using (TextureCodec.BitmapLock targetLock = new TextureCodec.BitmapLock(target))
        {
            byte* pixels = (byte*)targetLock.LockedData().Scan0;
            int stride = targetLock.LockedData().Stride;
            for (int i = 0; i < frames.Length; i++)
            {
                Bitmap bitmap = frames[i];
                using (TextureCodec.BitmapLock frameLock = new TextureCodec.BitmapLock(bitmap))
                {
                    ushort* source = (ushort*)frameLock.LockedData().Scan0;
                    int sourceStride = frameLock.LockedData().Stride;
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            // Source rows are counted in 16-bit words, hence the byte stride is
                            // halved.
                            ushort value = source[sourceStride / 2 * y + x];
                            // Each 5-bit field is widened by repeating its top three bits. For
                            // example, 31 becomes 255 and 16 becomes 132.
                            pixels[stride * (top + y) + x * 4] = (byte)((value & 31) << 3 | (value & 28) >> 2);
                            pixels[stride * (top + y) + x * 4 + 1] = (byte)((value & 992) >> 2 | (value & 896) >> 7);
                            pixels[stride * (top + y) + x * 4 + 2] = (byte)((value & 31744) >> 7 | (value & 28672) >> 12);
                            pixels[stride * (top + y) + x * 4 + 3] = byte.MaxValue;
                        }
                        for (int x = bitmap.Width; x < target.Width; x++)
                        {
                            pixels[stride * (top + y) + x * 4] = 0;
                            pixels[stride * (top + y) + x * 4 + 1] = 0;
                            pixels[stride * (top + y) + x * 4 + 2] = 0;
                            pixels[stride * (top + y) + x * 4 + 3] = 0;
                        }
                    }
                }
                top += bitmap.Height;
            }
        }
    }

    /// <summary>
    /// Widens RGB565 frames into the stacked BGRA bitmap, the same way as the RGB555 helper, but
    /// with a 6-bit green field.
    /// </summary>
    private static unsafe void CopyRgb565Frames(Bitmap target, Bitmap[] frames)
    {
        int top = 0;
        using (TextureCodec.BitmapLock targetLock = new TextureCodec.BitmapLock(target))
        {
            byte* pixels = (byte*)targetLock.LockedData().Scan0;
            int stride = targetLock.LockedData().Stride;
            for (int i = 0; i < frames.Length; i++)
            {
                Bitmap bitmap = frames[i];
                using (TextureCodec.BitmapLock frameLock = new TextureCodec.BitmapLock(bitmap))
                {
                    ushort* source = (ushort*)frameLock.LockedData().Scan0;
                    int sourceStride = frameLock.LockedData().Stride;
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            ushort value = source[sourceStride / 2 * y + x];
                            pixels[stride * (top + y) + x * 4] = (byte)((value & 31) << 3 | (value & 28) >> 2);
                            // Green has 6 bits here, so its top two bits are repeated. For
                            // example, 63 becomes 255 and 32 becomes 130.
                            pixels[stride * (top + y) + x * 4 + 1] = (byte)((value & 2016) >> 3 | (value & 1536) >> 9);
                            pixels[stride * (top + y) + x * 4 + 2] = (byte)((value & 63488) >> 8 | (value & 57344) >> 13);
                            pixels[stride * (top + y) + x * 4 + 3] = byte.MaxValue;
                        }
                        for (int x = bitmap.Width; x < target.Width; x++)
                        {
                            pixels[stride * (top + y) + x * 4] = 0;
                            pixels[stride * (top + y) + x * 4 + 1] = 0;
                            pixels[stride * (top + y) + x * 4 + 2] = 0;
                            pixels[stride * (top + y) + x * 4 + 3] = 0;
                        }
                    }
                }
                top += bitmap.Height;
            }
        }
    }

    /// <summary>
    /// Copies 24bpp frames into the stacked bitmap. Both layouts start with blue, green, red, so
    /// the three bytes keep their order and alpha is set to 255.
    /// </summary>
    private static unsafe void CopyRgb24Frames(Bitmap target, Bitmap[] frames)
    {
        int top = 0;
        using (TextureCodec.BitmapLock targetLock = new TextureCodec.BitmapLock(target))
        {
            byte* pixels = (byte*)targetLock.LockedData().Scan0;
            int stride = targetLock.LockedData().Stride;
            for (int i = 0; i < frames.Length; i++)
            {
                Bitmap bitmap = frames[i];
                using (TextureCodec.BitmapLock frameLock = new TextureCodec.BitmapLock(bitmap))
                {
                    byte* source = (byte*)frameLock.LockedData().Scan0;
                    int sourceStride = frameLock.LockedData().Stride;
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            pixels[stride * (top + y) + x * 4] = source[sourceStride * y + x * 3];
                            pixels[stride * (top + y) + x * 4 + 1] = source[sourceStride * y + x * 3 + 1];
                            pixels[stride * (top + y) + x * 4 + 2] = source[sourceStride * y + x * 3 + 2];
                            pixels[stride * (top + y) + x * 4 + 3] = byte.MaxValue;
                        }
                        for (int x = bitmap.Width; x < target.Width; x++)
                        {
                            pixels[stride * (top + y) + x * 4] = 0;
                            pixels[stride * (top + y) + x * 4 + 1] = 0;
                            pixels[stride * (top + y) + x * 4 + 2] = 0;
                            pixels[stride * (top + y) + x * 4 + 3] = 0;
                        }
                    }
                }
                top += bitmap.Height;
            }
        }
    }

    /// <summary>
    /// Writes each value as two bytes, high byte first, which is the order the decoders read. For
    /// example, 0x1234 becomes 0x12, 0x34. The output is twice the input length.
    /// </summary>
    public static byte[] ToBigEndianBytes(ushort[] values)
    {
        byte[] array = new byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++)
        {
            array[i * 2] = (byte)((values[i] & 65280) >> 8);
            array[i * 2 + 1] = (byte)(values[i] & 255);
        }
        return array;
    }

    /// <summary>
    /// Writes each value as four bytes, most significant first. For example, 0x01020304 becomes 1,
    /// 2, 3, 4.
    /// </summary>
    public static byte[] UIntsToBytes(uint[] values)
    {
        byte[] array = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++)
        {
            array[i * 4] = (byte)((values[i] & 4278190080u) >> 24);
            array[i * 4 + 1] = (byte)((values[i] & 16711680u) >> 16);
            array[i * 4 + 2] = (byte)((values[i] & 65280u) >> 8);
            array[i * 4 + 3] = (byte)(values[i] & 255u);
        }
        return array;
    }

    /// <summary>
    /// Makes an 8bpp indexed bitmap with an evenly spaced grey palette of the given number of
    /// levels. levels above 256 are caught only by the debug assertion.
    /// </summary>
    private static Bitmap CreateGrayscaleBitmap(int width, int height, int levels)
    {
        Debug.Assert(levels <= 256);
        Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
        ColorPalette palette = bitmap.Palette;
        // Palette is a copy, so it is edited and then assigned back, or the change would be lost.
        TextureCodec.FillGrayscalePalette(palette, levels);
        bitmap.Palette = palette;
        return bitmap;
    }

    /// <summary>
    /// Fills the first levels - 1 entries with rounded multiples of 255 / (levels - 1), and sets
    /// the last level and every later entry to white. For 8 levels this gives 0, 36, 73, 109, 146,
    /// 182, 219 and 255. With 1 level the first loop does not run and every entry is white.
    /// </summary>
    private static void FillGrayscalePalette(ColorPalette palette, int levels)
    {
        double step = 255.0 / (levels - 1);
        for (int i = 0; i < levels - 1; i++)
        {
            // Math.Round uses its default rounding mode here. With 16 levels the step is exactly
            // 17, so no rounding occurs.
            int level = (int)Math.Round(i * step);
            palette.Entries[i] = Color.FromArgb(level, level, level);
        }
        for (int j = levels - 1; j < palette.Entries.Length; j++)
        {
            palette.Entries[j] = Color.White;
        }
    }

    /// <summary>
    /// Makes an indexed bitmap whose palette entry 0 is white. Its pixels are left as the new
    /// bitmap holds them.
    /// </summary>
    private static Bitmap CreateBlankBitmap(int width, int height)
    {
        Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
        ColorPalette palette = bitmap.Palette;
        palette.Entries[0] = Color.White;
        bitmap.Palette = palette;
        return bitmap;
    }

    /// <summary>
    /// Builds paletteData.Length / 2 entries from byte pairs; an odd last byte is ignored. state
    /// picks how each pair is read: as separate grey bytes, as RGB565 with white alpha, or as a
    /// flagged 4-4-4 colour with 3-bit alpha or RGB555.
    /// </summary>
    private static TextureCodec.PaletteSet ReadPalette(LoadState state, byte[] paletteData)
    {
        TextureCodec.PaletteSet paletteSet = new TextureCodec.PaletteSet(paletteData.Length / 2);
        switch (state)
        {
            case LoadState.Empty:
                for (int i = 0; i < paletteSet.Count; i++)
                {
                    // In this form the second byte is a grey colour and the first byte a grey
                    // alpha, so bytes 40 and 200 give colour 200 and alpha 40.
                    paletteSet.Colors[i] = Color.FromArgb(paletteData[i * 2 + 1], paletteData[i * 2 + 1], paletteData[i * 2 + 1]);
                    paletteSet.AlphaColors[i] = Color.FromArgb(paletteData[i * 2], paletteData[i * 2], paletteData[i * 2]);
                }
                break;
            case LoadState.Partial:
                for (int i = 0; i < paletteSet.Count; i++)
                {
                    ushort value = (ushort)(paletteData[i * 2] << 8 | paletteData[i * 2 + 1]);
                    // The RGB565 word is widened the same way as the block endpoints. Every entry
                    // is given white, which means opaque, in the alpha palette.
                    paletteSet.Colors[i] = Color.FromArgb((value & 63488) >> 8 | (value & 57344) >> 13, (value & 2016) >> 3 | (value & 1536) >> 9, (value & 31) << 3 | (value & 28) >> 2);
                    paletteSet.AlphaColors[i] = Color.White;
                }
                break;
            case LoadState.Complete:
                for (int i = 0; i < paletteSet.Count; i++)
                {
                    ushort value = (ushort)(paletteData[i * 2] << 8 | paletteData[i * 2 + 1]);
                    // A clear top bit means 4-bit colour plus 3-bit alpha. A set bit means RGB555
                    // with white alpha.
                    if ((value & 32768) == 0)
                    {
                        // Each 4-bit channel is doubled into both nibbles of a byte, which
                        // multiplies it by 17. For example, 10 becomes 170 and 15 becomes 255.
                        paletteSet.Colors[i] = Color.FromArgb((value & 3840) >> 4 | (value & 3840) >> 8, value & 240 | (value & 240) >> 4, (value & 15) << 4 | value & 15);
                        // The 3-bit alpha in bits 12 to 14 is repeated to fill 8 bits. For
                        // example, 7 becomes 255 and 4 becomes 146.
                        int alpha = (value & 28672) >> 7 | (value & 28672) >> 10 | (value & 24576) >> 13;
                        paletteSet.AlphaColors[i] = Color.FromArgb(alpha, alpha, alpha);
                    }
                    else
                    {
                        // The RGB555 fields are widened by repeating their top three bits, as in
                        // CopyRgb555Frames.
                        paletteSet.Colors[i] = Color.FromArgb((value & 31744) >> 7 | (value & 28672) >> 12, (value & 992) >> 2 | (value & 896) >> 7, (value & 31) << 3 | (value & 28) >> 2);
                        paletteSet.AlphaColors[i] = Color.White;
                    }
                }
                break;
            default:
                // Any other state leaves all entries at the default Color, which is zero in every
                // channel including alpha.
                Debug.Assert(false);
                break;
        }
        return paletteSet;
    }

    /// <summary>
    /// Rounds value up to the next multiple. For example, 10 and 8 give 16, and 16 and 8 stay 16.
    /// </summary>
    private static int RoundUp(int value, int multiple)
    {
        return (value + (multiple - 1)) / multiple * multiple;
    }

    /// <summary>
    /// Mutable per-decode geometry: the current image size, that size padded to whole tiles, and
    /// the tile counts. The tile size never changes. HalveLayout shrinks everything else between
    /// frames.
    /// </summary>
    private sealed class TileLayout
    {
        private readonly Size tileSize;

        private Size imageSize;

        private Size paddedSize;

        private Size tileCount;

        public TileLayout(Size size, Size tile)
        {
            this.tileSize = tile;
            this.imageSize = size;
            // The image is padded up to whole tiles. For example, 20x12 with 8x8 tiles becomes
            // 24x16, which is 3x2 tiles.
            this.paddedSize = TextureCodec.TileLayout.PadSize(size, tile);
            this.tileCount = new Size(this.paddedSize.Width / tile.Width, this.paddedSize.Height / tile.Height);
        }

        public int TileWidth()
        {
            return this.tileSize.Width;
        }

        public int TileHeight()
        {
            return this.tileSize.Height;
        }

        public int ImageWidth()
        {
            return this.imageSize.Width;
        }

        public int ImageHeight()
        {
            return this.imageSize.Height;
        }

        public int PaddedWidth()
        {
            return this.paddedSize.Width;
        }

        public int PaddedHeight()
        {
            return this.paddedSize.Height;
        }

        public int TilesAcross()
        {
            return this.tileCount.Width;
        }

        public int TilesDown()
        {
            return this.tileCount.Height;
        }

        /// <summary>
        /// Halves every size with integer division but keeps the tile size. Tile counts are held at
        /// no less than one, so a level smaller than a tile still reads a whole tile. For example,
        /// with 8x4 tiles a 16x8 image has 2x2 tiles, then 1x1, and the next level of 4x2 still
        /// uses 1x1.
        /// </summary>
        public void HalveLayout()
        {
            this.imageSize.Width = this.imageSize.Width / 2;
            this.imageSize.Height = this.imageSize.Height / 2;
            this.paddedSize.Width = this.paddedSize.Width / 2;
            this.paddedSize.Height = this.paddedSize.Height / 2;
            this.tileCount.Width = this.tileCount.Width / 2;
            this.tileCount.Height = this.tileCount.Height / 2;
            if (this.tileCount.Width == 0)
            {
                this.tileCount.Width = 1;
            }
            if (this.tileCount.Height == 0)
            {
                this.tileCount.Height = 1;
            }
        }

        /// <summary>
        /// Same rounding as RoundUp, applied to each axis.
        /// </summary>
        private static Size PadSize(Size size, Size tile)
        {
            return new Size
            {
                Width = (size.Width + (tile.Width - 1)) / tile.Width * tile.Width,
                Height = (size.Height + (tile.Height - 1)) / tile.Height * tile.Height
            };
        }
    }

    /// <summary>
    /// Locks the whole bitmap for read-write in its own pixel format when constructed, and unlocks
    /// it on Dispose. The decoders use it in using blocks, so the lock is released even if a loop
    /// throws. Scan0 pointers are only valid while the lock is held.
    /// </summary>
    private sealed class BitmapLock : IDisposable
    {
        private readonly Bitmap bitmap;

        private readonly BitmapData data;

        public BitmapLock(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            // Locking in the bitmap's own format means Scan0 and Stride describe the native pixel
            // layout that the pointer arithmetic assumes.
            this.data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
        }

        public BitmapData LockedData()
        {
            return this.data;
        }

        public void Dispose()
        {
            this.bitmap.UnlockBits(this.data);
        }
    }

    /// <summary>
    /// Two parallel arrays of Count entries from ReadPalette: Colors is applied to frames and
    /// AlphaColors to thumbnails. Entry i of each describes palette index i.
    /// </summary>
    private sealed class PaletteSet
    {
        public readonly int Count;

        public readonly Color[] Colors;

        public readonly Color[] AlphaColors;

        public PaletteSet(int count)
        {
            this.Count = count;
            this.Colors = new Color[count];
            this.AlphaColors = new Color[count];
        }
    }
}

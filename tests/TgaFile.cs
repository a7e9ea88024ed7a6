/*
 * Builds the inputs for TgaImageTests in temporary files and supplies the pixel assertions both
 * test classes use. Write sets the ID length, the little-endian width and height, the signature
 * and four fixed bytes, then appends the caller's blocks and a closing empty block.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

// Writes the TGA files that the tests load: an 18-byte header, the 12-byte ID field and the blocks.
public static class TgaFile
{
    /// <summary>
    /// Width and height are stored low byte first, so values above 65535 lose their high bits.
    /// </summary>
    public static FileStream Write(int width, int height, params byte[][] blocks)
    {
        List<byte> bytes = new List<byte>(new byte[18]);
        bytes[0] = 12;
        bytes[12] = (byte)width;
        bytes[13] = (byte)(width >> 8);
        bytes[14] = (byte)height;
        bytes[15] = (byte)(height >> 8);
        bytes.AddRange(Encoding.ASCII.GetBytes("NW4R_Tga"));
        bytes.AddRange(new byte[] { 0, 0, 0, 30 });
        foreach (byte[] block in blocks)
        {
            bytes.AddRange(block);
        }
        bytes.AddRange(Block("nw4r_end", new byte[0]));
        return Open(bytes.ToArray());
    }

    /// <summary>
    /// DeleteOnClose removes the temporary file as soon as the returned stream is disposed.
    /// </summary>
    public static FileStream Open(byte[] bytes)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// An 8-character name, then a big-endian size that counts the 12-byte block header plus the
    /// data. Only the low two bytes of the size are written, so data must stay under 65524 bytes.
    /// </summary>
    public static byte[] Block(string name, byte[] data)
    {
        List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(name));
        int size = 12 + data.Length;
        bytes.AddRange(new byte[] { 0, 0, (byte)(size >> 8), (byte)size });
        bytes.AddRange(data);
        return bytes.ToArray();
    }

    public static byte[] Block(string name, string text)
    {
        // Text blocks are Shift_JIS encoded, which the label round-trip test relies on.
        return Block(name, Encoding.GetEncoding("Shift_JIS").GetBytes(text));
    }

    public static TgaImage Load(int width, int height, params byte[][] blocks)
    {
        TgaImage image = new TgaImage();
        using (FileStream stream = Write(width, height, blocks))
        {
            // Disposing the stream deletes the file, so the returned image must already hold
            // everything it loaded.
            image.Load(stream);
        }
        return image;
    }

    public static void Pixel(Bitmap bitmap, int x, int y, int red, int green, int blue, int alpha = 255)
    {
        // Comparing ToArgb values ignores the name state that Color equality also checks. Alpha
        // defaults to opaque.
        Assert.Equal(Color.FromArgb(alpha, red, green, blue).ToArgb(), bitmap.GetPixel(x, y).ToArgb());
    }

    public static void Grey(Bitmap bitmap, int x, int y, int level)
    {
        Pixel(bitmap, x, y, level, level, level);
    }
}

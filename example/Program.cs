/*
 * Loads the texture named by the first argument, prints its header and palette properties, then
 * stacks the colour and alpha MIP levels into one PNG each under the directory given as the second
 * argument. Exit code 1 means the loader raised a TgaException; other exceptions propagate.
 */
using System;
using System.Drawing.Imaging;
using System.IO;

// Loads FILE.tga, prints what it holds and writes all its MIP levels to OUTDIR/NAME.png and OUTDIR/NAME.alpha.png.
public static class Program
{
    public static int Main(string[] args)
    {
        TgaImage image = new TgaImage();
        try
        {
            // The stream is closed before any property is read, so everything printed comes from
            // what Load kept in memory.
            using (FileStream stream = new FileStream(args[0], FileMode.Open, FileAccess.Read))
            {
                image.Load(stream);
            }
        }
        catch (TgaException exception)
        {
            Console.WriteLine(exception.Message);
            return 1;
        }
        Console.WriteLine("Format: " + image.Format);
        Console.WriteLine("ImageSize: " + image.ImageSize);
        Console.WriteLine("DataLength: " + image.DataLength);
        Console.WriteLine("MipCount: " + image.MipCount);
        Console.WriteLine("IsPaletted: " + image.IsPaletted);
        Console.WriteLine("HasAlpha: " + image.HasAlpha);
        // Label and palette properties are printed only for paletted formats.
        if (image.IsPaletted)
        {
            Console.WriteLine("Label: " + image.Label);
            Console.WriteLine("PaletteFormat: " + image.PaletteFormat);
            Console.WriteLine("PaletteColorCount: " + image.PaletteColorCount);
        }
        string name = Path.GetFileNameWithoutExtension(args[0]);
        TextureCodec.StackBitmaps(image.Images).Save(Path.Combine(args[1], name + ".png"), ImageFormat.Png);
        TextureCodec.StackBitmaps(image.AlphaImages).Save(Path.Combine(args[1], name + ".alpha.png"), ImageFormat.Png);
        return 0;
    }
}

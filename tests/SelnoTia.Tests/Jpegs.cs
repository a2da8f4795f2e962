/*
 * Builds test images with SkiaSharp: Draw runs a callback on a raster surface and returns its
 * snapshot as quality-90 JPEG bytes, Solid fills a frame with one colour, and Pixel decodes JPEG
 * bytes to read one colour.
 */
using SkiaSharp;

namespace SelnoTia.Tests;

/// <summary>Small JPEG frames drawn for the Core jobs' tests.</summary>
internal static class Jpegs
{
    public static byte[] Draw(int width, int height, Action<SKCanvas> draw)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        draw(surface.Canvas);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }

    public static byte[] Solid(SKColor color, int width = 400, int height = 300) =>
        Draw(width, height, c => c.Clear(color));

    public static SKColor Pixel(byte[] jpeg, float fx, float fy)
    {
        using var bitmap = SKBitmap.Decode(jpeg);
        // fx and fy are fractions of the size, cut down to whole pixels: 0.5 of an 800-wide frame
        // reads x 400, and 1.0 would fall outside.
        return bitmap.GetPixel((int)(bitmap.Width * fx), (int)(bitmap.Height * fy));
    }
}

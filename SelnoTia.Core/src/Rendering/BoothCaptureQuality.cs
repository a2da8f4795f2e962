/*
 * Decodes a JPEG capture, shrinks it to at most 220 pixels on its longest side, converts it to
 * grayscale and returns a Polish reject message when it is too dark, overexposed or blurry.
 * Thresholds are moved away from their base values by settings centred on 50. Brightness is
 * checked first over the whole sample; sharpness is then measured with a 5x5 box blur and Sobel
 * edge magnitudes over the central region. A capture that cannot be decoded passes without
 * rejection.
 */
using SelnoTia.Core.Models;
using SkiaSharp;

namespace SelnoTia.Core.Rendering;

public static class BoothCaptureQuality
{
    public sealed record Assessment(string? RejectReason)
    {
        public bool ShouldReject => RejectReason is not null;
    }

    public static Assessment AssessJpeg(byte[] jpeg, BoothCaptureQualitySettings? settings = null)
    {
        var quality = settings ?? new BoothCaptureQualitySettings();
        quality.Clamp();
        // Each lift is 0 at a setting of 50; for example, Dark 75 gives 0.5, which raises
        // rejectDarkMean to 24 and rejectDarkShare to 37.
        var darkLift = (quality.Dark - 50) / 50d;
        var brightLift = (quality.Bright - 50) / 50d;
        var sharpLift = (quality.Sharpness - 50) / 50d;
        double rejectDarkMean = 18 + darkLift * 12;
        double rejectDarkShare = 30 + darkLift * 14;
        // The bright thresholds are lowered as Bright rises, so higher settings reject more
        // readily, just as higher Dark and Sharpness raise their thresholds.
        double rejectBrightMean = 250 - brightLift * 12;
        double rejectBrightShare = 238 - brightLift * 16;
        double rejectEdgeMean = 29 + sharpLift * 10;
        double rejectEdgeP90 = 82 + sharpLift * 24;

        using var full = SKBitmap.Decode(jpeg);
        if (full is null) { return new Assessment(null); }
        const int maxSampleSide = 220;
        var largestSide = Math.Max(full.Width, full.Height);
        // For example, a 1920x1080 capture gets scale 220/1920 and becomes a 220x124 sample;
        // neither side of the sample goes below 24.
        var scale = largestSide > maxSampleSide ? maxSampleSide / (float)largestSide : 1f;
        var sampleWidth = Math.Max(24, (int)Math.Round(full.Width * scale));
        var sampleHeight = Math.Max(24, (int)Math.Round(full.Height * scale));
        using var surface = SKSurface.Create(new SKImageInfo(sampleWidth, sampleHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        // The full bitmap is stretched into the sample rectangle, which keeps the aspect ratio
        // except where the 24-pixel minimum applies.
        canvas.DrawBitmap(full, new SKRect(0, 0, sampleWidth, sampleHeight), paint);
        using var sample = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(sample);
        if (bitmap is null) { return new Assessment(null); }
        var gray = new byte[sampleWidth * sampleHeight];
        for (var y = 0; y < sampleHeight; y++)
            for (var x = 0; x < sampleWidth; x++)
            {
                var c = bitmap.GetPixel(x, y);
                // The integer luma weights add up to 256, so the shift by 8 divides by 256 and the
                // result fits in a byte.
                gray[y * sampleWidth + x] = (byte)((c.Red * 77 + c.Green * 150 + c.Blue * 29) >> 8);
            }
        var total = gray.Length;
        if (total <= 200) { return new Assessment(null); }

        var sum = 0; var darkCount = 0; var brightCount = 0;
        foreach (var value in gray)
        {
            sum += value;
            if (value < 26) { darkCount++; }
            if (value > 248) { brightCount++; }
        }
        var mean = sum / (double)total;
        // Rejects when the mean is below the dark threshold, or when it is somewhat low and more
        // than 90% of the pixels are below 26.
        if (mean < rejectDarkMean || (mean < rejectDarkShare && darkCount / (double)total > 0.9)) { return new Assessment("Za ciemno — stań bliżej światła"); }
        if (mean > rejectBrightMean || (mean > rejectBrightShare && brightCount / (double)total > 0.82)) { return new Assessment("Prześwietlone — zmień kadr"); }

        // Radius 2 averages a 5x5 neighbourhood, so single noisy pixels add less to the edge
        // strength.
        var smooth = BoxBlur(gray, sampleWidth, sampleHeight, 2);
        (double centerEdge, double centerP90) = CenterEdgeStrength(smooth, sampleWidth, sampleHeight);
        // Either a low average edge or a low 90th percentile is enough to mark the capture blurry.
        var blurry = centerEdge < rejectEdgeMean || centerP90 < rejectEdgeP90;

        // Any logging failure is swallowed, so it cannot change the verdict.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTia");
            Directory.CreateDirectory(dir);
            var log = Path.Combine(dir, "quality.log");
            File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {sampleWidth}x{sampleHeight} mean={mean:0.0} edge={centerEdge:0.0} p90={centerP90:0.0} {(blurry ? "REJECT" : "ok")}{Environment.NewLine}");
        }
        catch { }

        return blurry ? new Assessment("Nieostre — stań nieruchomo") : new Assessment(null);
    }

    static byte[] BoxBlur(byte[] pixels, int width, int height, int radius)
    {
        var output = new byte[pixels.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var sum = 0; var count = 0;
                for (var dy = -radius; dy <= radius; dy++)
                {
                    var yy = y + dy;
                    // The unsigned cast turns negative indexes into large values, so a single
                    // comparison rejects both sides; at a corner, only the 9 in-bounds neighbours
                    // are averaged.
                    if ((uint)yy >= (uint)height) { continue; }
                    var row = yy * width;
                    for (var dx = -radius; dx <= radius; dx++)
                    {
                        var xx = x + dx;
                        if ((uint)xx < (uint)width) { sum += pixels[row + xx]; count++; }
                    }
                }
                output[y * width + x] = (byte)(sum / Math.Max(1, count));
            }
        return output;
    }

    static (double Mean, double P90) CenterEdgeStrength(byte[] pixels, int width, int height)
    {
        // Trims a fifth from the left and right, a sixth from the top and bottom, and at least one
        // pixel from each border so the 3x3 Sobel reads stay in range; width 220 gives x from 44
        // to 176.
        var x0 = Math.Max(1, width / 5);
        var y0 = Math.Max(1, height / 6);
        var x1 = Math.Min(width - 2, width - width / 5);
        var y1 = Math.Min(height - 2, height - height / 6);
        var samples = new List<int>();
        double sum = 0;
        for (var y = y0; y <= y1; y++)
        {
            var row = y * width;
            for (var x = x0; x <= x1; x++)
            {
                var i = row + x;
                var gx = -pixels[i - width - 1] + pixels[i - width + 1]
                         - 2 * pixels[i - 1] + 2 * pixels[i + 1]
                         - pixels[i + width - 1] + pixels[i + width + 1];
                var gy = -pixels[i - width - 1] - 2 * pixels[i - width] - pixels[i - width + 1]
                         + pixels[i + width - 1] + 2 * pixels[i + width] + pixels[i + width + 1];
                // The sum of absolute Sobel gradients stands in for the Euclidean magnitude.
                var magnitude = Math.Abs(gx) + Math.Abs(gy);
                samples.Add(magnitude);
                sum += magnitude;
            }
        }
        // An empty window scores 999, so it is treated as sharp.
        if (samples.Count == 0) { return (999, 999); }
        samples.Sort();
        // Takes the element at floor(count * 0.9); for example, 100 samples give index 90.
        var index = Math.Clamp((int)(samples.Count * 0.9), 0, samples.Count - 1);
        return (sum / samples.Count, samples[index]);
    }
}

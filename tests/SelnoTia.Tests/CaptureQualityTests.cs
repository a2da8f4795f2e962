/*
 * Runs BoothCaptureQuality.AssessJpeg on three 800×600 frames drawn in memory. A high-contrast
 * checkerboard must pass, a dark low-contrast checkerboard must fail with the darkness reason, and
 * a smooth gradient with no edges must fail with the blur reason. The reasons are compared as
 * exact text, so rewording them breaks these tests.
 */
using SelnoTia.Core.Rendering;
using SkiaSharp;

namespace SelnoTia.Tests;

public class CaptureQualityTests
{
    private static byte[] Checkerboard(SKColor dark, SKColor light) => Jpegs.Draw(800, 600, c =>
    {
        c.Clear(light);
        using var paint = new SKPaint { Color = dark };
        // Squares are 40 px; each row starts at x 0 or 40 in turn and steps by 80, so 15 rows of
        // 10 squares fill the frame.
        for (var y = 0; y < 600; y += 40)
            for (var x = (y / 40 % 2) * 40; x < 800; x += 80)
                c.DrawRect(x, y, 40, 40, paint);
    });

    /// <summary>
    /// Grey runs from 90 to 170 across 800 px, about 0.1 per pixel, so the frame has no edge while
    /// staying mid-grey.
    /// </summary>
    private static byte[] SoftGradient() => Jpegs.Draw(800, 600, c =>
    {
        using var paint = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(800, 0),
                [new SKColor(90, 90, 90), new SKColor(170, 170, 170)], SKShaderTileMode.Clamp),
        };
        c.DrawRect(0, 0, 800, 600, paint);
    });

    [Fact]
    public void SharpWellLitFrameIsKept() =>
        Assert.False(BoothCaptureQuality.AssessJpeg(Checkerboard(SKColors.Black, SKColors.White)).ShouldReject);

    [Fact]
    public void DarkFrameIsRejectedForLightBeforeSharpness() =>
        Assert.Equal("Za ciemno — stań bliżej światła",
            BoothCaptureQuality.AssessJpeg(Checkerboard(SKColors.Black, new SKColor(30, 30, 30))).RejectReason);

    [Fact]
    public void BlurryFrameIsRejected() =>
        Assert.Equal("Nieostre — stań nieruchomo", BoothCaptureQuality.AssessJpeg(SoftGradient()).RejectReason);
}

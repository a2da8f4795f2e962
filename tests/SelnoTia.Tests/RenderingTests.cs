/*
 * Checks TemplateRenderer.ComposeStrip by decoding its JPEG and sampling pixels at cell centres,
 * plus one BoothImageProcessing guide-frame result. The tests cover canvas size per orientation,
 * how promo cells change SessionShotCount and which shot lands where, and paper-cut mode drawing
 * each row on both halves.
 */
using SelnoTia.Core.Models;
using SelnoTia.Core.Rendering;
using SkiaSharp;

namespace SelnoTia.Tests;

public class RenderingTests
{
    /// <summary>
    /// Sums the absolute channel differences to allow for JPEG drift: (255,0,0) against (240,10,5)
    /// gives 15+10+5 = 30, under the limit of 60.
    /// </summary>
    private static void Near(SKColor expected, SKColor actual) =>
        Assert.True(Math.Abs(expected.Red - actual.Red) + Math.Abs(expected.Green - actual.Green)
            + Math.Abs(expected.Blue - actual.Blue) < 60, $"{expected} != {actual}");

    [Theory]
    [InlineData(TemplateLayoutOrientation.Landscape, 1800, 1200)]
    [InlineData(TemplateLayoutOrientation.Portrait, 1200, 1800)]
    public void StripSizeFollowsTheTemplateOrientation(TemplateLayoutOrientation orientation, int width, int height)
    {
        var template = new PhotoTemplate { LayoutOrientation = orientation };

        using var strip = SKBitmap.Decode(TemplateRenderer.ComposeStrip(template, [Jpegs.Solid(SKColors.Red)]));

        Assert.Equal((width, height), (strip.Width, strip.Height));
        // One red shot fills the layout, so the centre pixel is red.
        Near(SKColors.Red, strip.GetPixel(width / 2, height / 2));
    }

    [Fact]
    public void PromoCellTakesNoShotAndMissingShotsLeaveBackground()
    {
        // Three columns with a promo first leave two photo cells, so SessionShotCount is 2. The
        // one shot lands in the middle column, and the unused third cell shows the white
        // background.
        var template = new PhotoTemplate { StripLayout = { Columns = 3 } };
        template.GridCells = [TemplateGridCell.PromoCell(new TemplateCellPromo()), TemplateGridCell.Photo(), TemplateGridCell.Photo()];

        var strip = TemplateRenderer.ComposeStrip(template, [Jpegs.Solid(SKColors.Blue)]);

        Assert.Equal(2, template.SessionShotCount);
        // 1/6, 1/2 and 5/6 are the centres of the three columns.
        Near(SKColors.White, Jpegs.Pixel(strip, 1 / 6f, 0.5f));
        Near(SKColors.Blue, Jpegs.Pixel(strip, 0.5f, 0.5f));
        Near(SKColors.White, Jpegs.Pixel(strip, 5 / 6f, 0.5f));
    }

    [Fact]
    public void PaperCutDrawsEachShotOnBothHalves()
    {
        // A tall sheet is cut down the middle into two equal strips of three rows.
        var template = new PhotoTemplate
        {
            LayoutOrientation = TemplateLayoutOrientation.Portrait, PaperCutMode = true, StripLayout = { Rows = 3 },
        };
        SKColor[] colors = [SKColors.Red, SKColors.Lime, SKColors.Blue];

        var strip = TemplateRenderer.ComposeStrip(template, colors.Select(c => Jpegs.Solid(c)).ToList());

        Assert.Equal(3, template.SessionShotCount);
        for (var row = 0; row < 3; row++)
        {
            // x 0.25 and 0.75 are the centres of the two halves, and (2·row+1)/6 gives the row
            // centres 1/6, 1/2 and 5/6.
            Near(colors[row], Jpegs.Pixel(strip, 0.25f, (2 * row + 1) / 6f));
            Near(colors[row], Jpegs.Pixel(strip, 0.75f, (2 * row + 1) / 6f));
        }

        // A promo in the middle row is mirrored as the promo, not the shot above it.
        template.GridCells = [TemplateGridCell.Photo(), TemplateGridCell.PromoCell(new TemplateCellPromo()), TemplateGridCell.Photo()];
        // Shots are used in photo-cell order and skip the promo, so the bottom row gets the second
        // shot, lime, and blue is never drawn.
        strip = TemplateRenderer.ComposeStrip(template, colors.Select(c => Jpegs.Solid(c)).ToList());
        Near(SKColors.White, Jpegs.Pixel(strip, 0.75f, 0.5f));
        Near(SKColors.Lime, Jpegs.Pixel(strip, 0.75f, 5 / 6f));
    }

    [Fact]
    public void LandscapeGuideFrameKeepsTheSlotRatioOnAWideScreen()
    {
        // A square slot on a 16:9 screen: full height, centred, as wide as it is tall.
        Assert.Equal((420d, 0d, 1080d, 1080d), BoothImageProcessing.CountdownGuideFrame(1920, 1080, 1f, true));
    }
}

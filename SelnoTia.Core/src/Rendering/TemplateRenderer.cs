/*
 * Composes a session's JPEG shots into one JPEG laid out by a PhotoTemplate using SkiaSharp.
 * ComposeStrip clamps the template, measures geometry, then walks the grid cells in order. Photo
 * cells take the next shot through a shared shotIndex while promo cells take none, and in
 * paper-cut layouts each cell is painted twice, once on each side of the cut gap. The branding
 * bar, the watermark over the photo area and the overlay logo are then layered on in that order
 * before encoding. PlaceholderShots makes numbered solid-colour frames, and MirrorJpegIfNeeded
 * flips a single shot horizontally.
 */
using SelnoTia.Core.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace SelnoTia.Core.Rendering;

public static class TemplateRenderer
{
    public static byte[] ComposeStrip(PhotoTemplate template, IReadOnlyList<byte[]> shotJpegs)
    {
        // Clamp mutates the caller's template in place and must run before Measure and the
        // RenderWidth and RenderHeight reads.
        template.Clamp();
        var g = BoothImageProcessing.Measure(template);
        var w = template.RenderWidth;
        var h = template.RenderHeight;
        // The paper-cut loops index GridCells at Count - 1, so they rely on this call leaving at
        // least one cell.
        template.EnsureGridCells();

        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        // Clearing first makes margins, gaps and any skipped cells show the template background.
        canvas.Clear(ToSkColor(template.BackgroundColor));
        var shotIndex = 0;

        // With a vertical cut, each row is painted in the left column and repeated in the right
        // one. When there are more rows than cells, the last cell is reused, so with 3 rows and 2
        // cells the rows use cells 0, 1, 1.
        if (g.PaperCut && g.SplitsVertically)
        {
            for (var row = 0; row < g.Rows; row++)
            {
                var y = g.PhotoY + row * (g.CellH + g.Gap);
                var leftDest = Inset(new SKRect(g.PhotoX, y, g.PhotoX + g.CellW, y + g.CellH), (float)template.PaperCutStripInsetPx);
                var rightDest = Inset(new SKRect(
                    g.PhotoX + g.CellW + g.CutGap,
                    y,
                    g.PhotoX + g.CellW + g.CutGap + g.CellW,
                    y + g.CellH), (float)template.PaperCutStripInsetPx);

                var cell = template.GridCells[Math.Min(row, template.GridCells.Count - 1)];
                // Running out of shots stops the loop, and the remaining rows keep the background.
                if (!DrawCell(canvas, template, cell, shotJpegs, ref shotIndex, leftDest))
                {
                    break;
                }

                // shotIndex - 1 is the shot DrawCell just placed; a promo cell is drawn again
                // instead.
                DrawSameShotAgain(canvas, template, cell, shotJpegs, shotIndex - 1, rightDest);
            }
        }
        else if (g.PaperCut)
        {
            // With a horizontal cut, each column is painted in the top half and repeated in the
            // bottom half, with the same reuse of the last cell.
            for (var col = 0; col < g.Cols; col++)
            {
                var x = g.PhotoX + col * (g.CellW + g.Gap);
                var topDest = Inset(new SKRect(x, g.PhotoY, x + g.CellW, g.PhotoY + g.CellH), (float)template.PaperCutStripInsetPx);
                var bottomDest = Inset(new SKRect(x, g.PhotoY + g.CellH + g.CutGap, x + g.CellW, g.PhotoY + g.CellH + g.CutGap + g.CellH), (float)template.PaperCutStripInsetPx);

                var cell = template.GridCells[Math.Min(col, template.GridCells.Count - 1)];
                if (!DrawCell(canvas, template, cell, shotJpegs, ref shotIndex, topDest))
                {
                    break;
                }

                DrawSameShotAgain(canvas, template, cell, shotJpegs, shotIndex - 1, bottomDest);
            }
        }
        else
        {
            // Cells are filled row by row. With 2 columns, i = 3 gives column 1, row 1. The loop
            // stops at whichever is smaller, the grid size or the number of defined cells.
            var cellCount = g.Rows * g.Cols;
            for (var i = 0; i < cellCount && i < template.GridCells.Count; i++)
            {
                var col = i % g.Cols;
                var row = i / g.Cols;
                var x = g.PhotoX + col * (g.CellW + g.Gap);
                var y = g.PhotoY + row * (g.CellH + g.Gap);
                var dest = new SKRect(x, y, x + g.CellW, y + g.CellH);

                if (!DrawCell(canvas, template, template.GridCells[i], shotJpegs, ref shotIndex, dest))
                {
                    break;
                }
            }
        }

        if (template.Branding.IsDrawn)
        {
            if (g.PaperCut && g.SplitsVertically)
            {
                // Branding per słupek, nie jeden pasek przez środek.
                var halfW = (g.InnerW - g.CutGap) / 2f;
                // Each bar is half the inner width minus the cut gap. With InnerW 1200 and CutGap
                // 40, each bar is 580 wide and the second starts at InnerX + 620, so every column
                // gets its own bar under the photos.
                var y = g.PhotoY + g.PhotoH;
                DrawBrandingBar(canvas, template, new SKRect(g.InnerX, y, g.InnerX + halfW, y + g.BrandingH));
                DrawBrandingBar(
                    canvas,
                    template,
                    new SKRect(g.InnerX + halfW + g.CutGap, y, g.InnerX + g.InnerW, y + g.BrandingH));
            }
            else
            {
                var y = g.PhotoY + g.PhotoH;
                DrawBrandingBar(canvas, template, new SKRect(g.InnerX, y, g.InnerX + g.InnerW, y + g.BrandingH));
            }
        }

        // The watermark uses the whole photo area rather than one cell, so in split layouts it
        // appears once, at the bottom right.
        var composedPhotoArea = new SKRect(g.PhotoX, g.PhotoY, g.PhotoX + g.PhotoW, g.PhotoY + g.PhotoH);
        DrawWatermark(canvas, template, composedPhotoArea);

        // The logo goes last and sits over everything, positioned against the full render rather
        // than the photo area.
        DrawOverlayLogo(canvas, template);
        return Encode(surface);
    }

    public static IReadOnlyList<byte[]> PlaceholderShots(PhotoTemplate template)
    {
        // At least one shot is made even when the template's count is zero or negative. The six
        // colours cycle, so shot 7 reuses the first colour and is labelled 7.
        var count = Math.Max(1, template.SessionShotCount);
        var palette = new[]
        {
            new SKColor(90, 110, 140), new SKColor(140, 100, 90),
            new SKColor(90, 130, 110), new SKColor(120, 100, 140),
            new SKColor(150, 130, 80), new SKColor(80, 120, 140)
        };
        var shots = new List<byte[]>(count);
        for (var i = 0; i < count; i++)
        {
            shots.Add(NumberedJpeg(palette[i % palette.Length], i + 1));
        }

        return shots;
    }

    private static byte[] NumberedJpeg(SKColor color, int number)
    {
        using var surface = SKSurface.Create(new SKImageInfo(900, 900));
        var canvas = surface.Canvas;
        canvas.Clear(color);
        using var paint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
            TextAlign = SKTextAlign.Center,
            TextSize = 280,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
        };
        var bounds = new SKRect();
        var text = number.ToString();
        paint.MeasureText(text, ref bounds);
        // bounds.Top is negative above the baseline, so subtracting the box midpoint centres the
        // glyphs at 450. With Top -200 and Bottom 0, the baseline lands at 550.
        canvas.DrawText(text, 450, 450 - (bounds.Top + bounds.Bottom) / 2f, paint);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }

    /// <summary>
    /// A promo cell with a non-null Promo is painted without consuming a shot. A promo-kind cell
    /// without Promo data falls through to the photo path. The method returns false only when shots
    /// run out, which ends the caller's loop.
    /// </summary>
    private static bool DrawCell(
        SKCanvas canvas,
        PhotoTemplate template,
        TemplateGridCell cell,
        IReadOnlyList<byte[]> shotJpegs,
        ref int shotIndex,
        SKRect dest)
    {
        if (cell.Kind == TemplateGridCellKind.Promo && cell.Promo is not null)
        {
            DrawPromoCell(canvas, dest, cell.Promo, template);
            return true;
        }

        if (shotIndex >= shotJpegs.Count)
        {
            return false;
        }

        DrawPhoto(canvas, template, shotJpegs[shotIndex], dest);
        shotIndex++;
        return true;
    }

    /// <summary>
    /// The index is a local copy, so the ref increment inside DrawCell never advances the caller's
    /// shotIndex. The result is ignored.
    /// </summary>
    private static void DrawSameShotAgain(
        SKCanvas canvas,
        PhotoTemplate template,
        TemplateGridCell cell,
        IReadOnlyList<byte[]> shotJpegs,
        int index,
        SKRect dest)
    {
        // DrawCell repeats a promo cell as the promo, which took no shot, and a photo cell as the
        // shot at index, the one just placed.
        DrawCell(canvas, template, cell, shotJpegs, ref index, dest);
    }

    private static void DrawPhoto(SKCanvas canvas, PhotoTemplate template, byte[] jpeg, SKRect dest)
    {
        // An undecodable shot is skipped silently, and the slot keeps whatever is already painted
        // beneath it.
        using var src = SKBitmap.Decode(jpeg);
        if (src == null)
        {
            return;
        }

        if (template.SlotCropStyle == SlotCropStyle.AspectFit)
        {
            DrawAspectFit(canvas, src, dest);
        }
        else
        {
            DrawAspectFill(canvas, src, dest);
        }
    }

    /// <summary>
    /// A non-positive inset returns the cell unchanged. Each inset is capped at half the side minus
    /// 1, so a 100×40 cell with inset 30 becomes 40×2 (insetX 30, insetY 19) and never inverts.
    /// </summary>
    private static SKRect Inset(SKRect cell, float inset)
    {
        if (inset <= 0f)
        {
            return cell;
        }

        var insetX = Math.Min(inset, Math.Max(0f, cell.Width / 2f - 1f));
        var insetY = Math.Min(inset, Math.Max(0f, cell.Height / 2f - 1f));
        return new SKRect(cell.Left + insetX, cell.Top + insetY, cell.Right - insetX, cell.Bottom - insetY);
    }

    /// <summary>
    /// The cell is filled with the promo's own colour or the template's, then up to three non-blank
    /// lines are spread evenly. For N lines, each slot is height/(N+1), so a 300-high cell with two
    /// lines gets baselines at top+100 and top+200 and a text size of 55. The graphic is drawn
    /// after the text, stretched into the band from an 8 px margin down to 40% of the height, so it
    /// covers any text there.
    /// </summary>
    private static void DrawPromoCell(SKCanvas canvas, SKRect dest, TemplateCellPromo promo, PhotoTemplate template)
    {
        var bgColor = promo.CellBackgroundColor ?? template.BackgroundColor;
        canvas.Save();
        canvas.ClipRect(dest);
        {
            using var bg = new SKPaint { Color = ToSkColor(bgColor) };
            canvas.DrawRect(dest, bg);
        }

        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(promo.Line1)) lines.Add(promo.Line1);
        if (!string.IsNullOrWhiteSpace(promo.Line2)) lines.Add(promo.Line2);
        if (!string.IsNullOrWhiteSpace(promo.Line3)) lines.Add(promo.Line3);

        if (lines.Count == 0)
        {
            // The restore must balance the earlier Save before returning.
            canvas.Restore();
            return;
        }

        var lineH = dest.Height / (lines.Count + 1);
        using var paint = new SKPaint
        {
            Color = ToSkColor(promo.TextColor),
            IsAntialias = true,
            TextAlign = SKTextAlign.Center,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold),
            TextSize = lineH * 0.55f
        };

        for (var i = 0; i < lines.Count; i++)
        {
            canvas.DrawText(lines[i], dest.MidX, dest.Top + lineH * (i + 1), paint);
        }

        if (!string.IsNullOrWhiteSpace(promo.GraphicImagePath) && File.Exists(promo.GraphicImagePath))
        {
            using var gfx = SKBitmap.Decode(promo.GraphicImagePath);
            if (gfx is { })
            {
                // Grafika promocyjna w górnej części komórki.
                var gfxRect = new SKRect(
                    dest.Left + 8,
                    dest.Top + 8,
                    dest.Right - 8,
                    dest.Top + dest.Height * 0.4f);
                canvas.DrawBitmap(gfx, gfxRect);
            }
        }
        canvas.Restore();
    }

    private static void DrawBrandingBar(SKCanvas canvas, PhotoTemplate template, SKRect bar)
    {
        var b = template.Branding;
        canvas.Save();
        canvas.ClipRect(bar);
        {
            using var backdrop = new SKPaint { Color = ToSkColor(template.BackgroundColor) };
            canvas.DrawRect(bar, backdrop);
        }

        // FooterText takes precedence over Title for the top line.
        var topLine = string.IsNullOrWhiteSpace(b.FooterText) ? b.Title.Trim() : b.FooterText.Trim();

        var bottomLine = b.Subtitle?.Trim() ?? "";
        // With no subtitle, the top text splits at its first newline. "A\nB\nC" becomes "A" over
        // "B C", because the remaining newlines turn into spaces.
        if (bottomLine.Length == 0 && topLine.Contains('\n'))
        {
            var parts = topLine.Split('\n', 2);
            topLine = parts[0].Trim();
            bottomLine = parts.Length > 1 ? parts[1].Replace('\n', ' ').Trim() : "";
        }

        topLine = topLine.Replace('\n', ' ').Trim();
        var lines = Array.FindAll([topLine, bottomLine], s => s.Length > 0);
        if (lines.Length == 0)
        {
            canvas.Restore();
            return;
        }

        // A non-positive scale means 1, and the scale is clamped to 0.35–2.5. The size is 32% of
        // the bar height for two lines or 38% for one, times the scale, and at least 9. A 100-high
        // bar with two lines gives 32 px text and 36.8 px line slots.
        var scale = (float)Math.Clamp(b.TextScale <= 0 ? 1 : b.TextScale, 0.35, 2.5);
        var lineCount = lines.Length;
        var baseSize = Math.Max(9f, bar.Height * (lineCount > 1 ? 0.32f : 0.38f) * scale);
        using var paint = new SKPaint
        {
            Color = ToSkColor(b.TitleColor),
            IsAntialias = true,
            TextAlign = SKTextAlign.Center,
            Typeface = BoothFonts.Typeface(b.FontPreset),
            TextSize = baseSize
        };

        var lineHeight = baseSize * 1.15f;
        var totalHeight = lineHeight * lineCount;
        var firstCenterY = bar.MidY - totalHeight / 2f;
        for (var i = 0; i < lineCount; i++)
        {
            var bounds = new SKRect();
            paint.MeasureText(lines[i], ref bounds);
            // Subtracting the negative glyph top puts each line's top at its slot top, and the
            // whole block is centred on the bar's middle.
            var baselineY = firstCenterY + i * lineHeight - bounds.Top;
            canvas.DrawText(lines[i], bar.MidX, baselineY, paint);
        }

        canvas.Restore();
    }

    /// <summary>
    /// The logo height starts at 22% of the shorter render side times the clamped scale. The width
    /// follows the aspect ratio, and each side is then capped at 92% while keeping the aspect. An
    /// offset of ±1 moves the logo until it touches that edge: on a 1200×1800 render, a 2:1 logo is
    /// 528×264, and offsetX 1 puts its centre at 936 and its right edge at 1200.
    /// </summary>
    private static void DrawOverlayLogo(SKCanvas canvas, PhotoTemplate template)
    {
        var b = template.Branding;
        if (string.IsNullOrWhiteSpace(b.LogoImagePath) || !File.Exists(b.LogoImagePath))
        {
            return;
        }

        using var logo = SKBitmap.Decode(b.LogoImagePath);
        if (logo is null || logo.Width < 1 || logo.Height < 1)
        {
            return;
        }

        var w = template.RenderWidth;
        var h = template.RenderHeight;
        var userScale = (float)Math.Clamp(b.LogoScale <= 0 ? 1 : b.LogoScale, 0.35, 2.5);
        var aspect = (float)logo.Width / logo.Height;
        // Logo ~22% krótszego boku; całość wewnątrz pocztówki (bez ucinanych kawałków).
        var longSide = Math.Min(w, h) * 0.22f * userScale;
        var logoW = longSide * aspect;
        var logoH = longSide;
        if (logoW > w * 0.92f)
        {
            logoW = w * 0.92f;
            logoH = logoW / aspect;
        }

        if (logoH > h * 0.92f)
        {
            logoH = h * 0.92f;
            logoW = logoH * aspect;
        }

        var offX = (float)Math.Clamp(b.LogoOffsetX, -1, 1);
        var offY = (float)Math.Clamp(b.LogoOffsetY, -1, 1);
        var cx = w * 0.5f + offX * Math.Max(0, w * 0.5f - logoW * 0.5f);
        var cy = h * 0.5f + offY * Math.Max(0, h * 0.5f - logoH * 0.5f);
        var dest = new SKRect(cx - logoW / 2f, cy - logoH / 2f, cx + logoW / 2f, cy + logoH / 2f);
        canvas.DrawBitmap(logo, dest);
    }

    private static void DrawWatermark(SKCanvas canvas, PhotoTemplate template, SKRect photoArea)
    {
        var wm = template.Watermark;
        if (!wm.Enabled)
        {
            return;
        }

        // The placeholders take the local time at render, and the names line is stacked above this
        // formatted line.
        var formatted = (wm.Format ?? "")
            .Replace("{date}", DateTime.Now.ToString("dd.MM.yyyy"), StringComparison.Ordinal)
            .Replace("{time}", DateTime.Now.ToString("HH:mm"), StringComparison.Ordinal)
            .Trim();
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(wm.NamesText))
        {
            lines.Add(wm.NamesText.Trim());
        }

        if (formatted.Length > 0)
        {
            lines.Add(formatted);
        }

        if (lines.Count == 0)
        {
            return;
        }

        var basis = Math.Min(template.RenderWidth, template.RenderHeight);
        var scale = (float)Math.Clamp(wm.TextScale <= 0 ? 1 : wm.TextScale, 0.35, 2.5);
        // The size is 2.6% of the shorter side times the clamped scale, at least 7. A 1200 basis
        // gives 31.2 px and a 54 px margin.
        var size = Math.Max(7f, basis * 0.026f * scale);
        // Opacity is clamped to 0.06–1, so 0.5 gives alpha 127. The shadow uses 70% of that alpha.
        var alpha = (byte)(255 * Math.Clamp(wm.Opacity, 0.06, 1));
        using var fill = new SKPaint
        {
            Color = ToSkColor(wm.Color).WithAlpha(alpha),
            IsAntialias = true,
            TextAlign = SKTextAlign.Left,
            Typeface = BoothFonts.Typeface(wm.FontPreset),
            TextSize = size
        };
        using var shadowPaint = new SKPaint
        {
            Color = new SKColor(0, 0, 0, (byte)(alpha * 0.7)),
            IsAntialias = true,
            TextAlign = SKTextAlign.Left,
            Typeface = fill.Typeface,
            TextSize = size
        };

        var right = photoArea.Right - Math.Max(14f, basis * 0.045f);
        var lineHeight = size * 1.2f;
        var bounds = new SKRect[lines.Count];
        var maxDescent = 0f;
        for (var i = 0; i < lines.Count; i++)
        {
            fill.MeasureText(lines[i], ref bounds[i]);
            maxDescent = Math.Max(maxDescent, bounds[i].Bottom);
        }

        // The bottom margin also clears the deepest descender, so letters such as "g" stay inside
        // it.
        var groupBottom = photoArea.Bottom - Math.Max(14f, basis * 0.045f) - Math.Max(0, maxDescent);
        canvas.Save();
        canvas.ClipRect(photoArea);
        for (var i = 0; i < lines.Count; i++)
        {
            // The last line sits at groupBottom, and earlier lines stack upward one lineHeight
            // each.
            var baselineY = groupBottom - (lines.Count - 1 - i) * lineHeight;
            // The paint is left-aligned, so subtracting each line's measured right edge makes
            // every line end at the same right margin.
            var lineRight = right - bounds[i].Right;
            if (wm.Shadow)
            {
                canvas.DrawText(lines[i], lineRight + size * 0.06f, baselineY + size * 0.08f, shadowPaint);
            }
            canvas.DrawText(lines[i], lineRight, baselineY, fill);
        }
        canvas.Restore();
    }

    /// <summary>
    /// The larger ratio makes the image cover dest, and the overflow is clipped evenly. A 4000×3000
    /// shot into 600×600 scales by 0.2 to 800×600, losing 100 px on each side.
    /// </summary>
    private static void DrawAspectFill(SKCanvas canvas, SKBitmap src, SKRect dest)
    {
        canvas.Save();
        canvas.ClipRect(dest);
        var scale = Math.Max(dest.Width / src.Width, dest.Height / src.Height);
        var sw = src.Width * scale;
        var sh = src.Height * scale;
        var sx = dest.MidX - sw / 2f;
        var sy = dest.MidY - sh / 2f;
        var from = new SKRect(0, 0, src.Width, src.Height);
        var to = new SKRect(sx, sy, sx + sw, sy + sh);
        canvas.DrawBitmap(src, from, to);
        canvas.Restore();
    }

    /// <summary>
    /// The smaller ratio keeps the whole image visible. The same shot becomes 600×450, and 75 px
    /// bands above and below show the background.
    /// </summary>
    private static void DrawAspectFit(SKCanvas canvas, SKBitmap src, SKRect dest)
    {
        canvas.Save();
        canvas.ClipRect(dest);
        var scale = Math.Min(dest.Width / src.Width, dest.Height / src.Height);
        var sw = src.Width * scale;
        var sh = src.Height * scale;
        var sx = dest.MidX - sw / 2f;
        var sy = dest.MidY - sh / 2f;
        var from = new SKRect(0, 0, src.Width, src.Height);
        var to = new SKRect(sx, sy, sx + sw, sy + sh);
        canvas.DrawBitmap(src, from, to);
        canvas.Restore();
    }

    public static byte[] MirrorJpegIfNeeded(byte[] jpeg, bool mirror)
    {
        // The input array itself is returned when no flip is asked for or decoding fails.
        if (!mirror)
        {
            return jpeg;
        }

        using var src = SKBitmap.Decode(jpeg);
        if (src == null)
        {
            return jpeg;
        }

        using var dst = new SKBitmap(src.Width, src.Height, false);
        using var canvas = new SKCanvas(dst);
        // Scaling by -1 about the centre flips horizontally, so drawing at 0,0 fills the same
        // bounds. The result is re-encoded at quality 92.
        canvas.Scale(-1, 1, src.Width / 2f, src.Height / 2f);
        canvas.DrawBitmap(src, 0, 0);
        using var image = SKImage.FromBitmap(dst);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 92);
        return data.ToArray();
    }

    private static byte[] Encode(SKSurface surface)
    {
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 92);
        return data.ToArray();
    }

    /// <summary>
    /// Channels are expected in 0–1. The byte cast truncates, so 0.5 becomes 127.
    /// </summary>
    private static SKColor ToSkColor(CodableColor c) =>
        new((byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255), (byte)(c.A * 255));
}

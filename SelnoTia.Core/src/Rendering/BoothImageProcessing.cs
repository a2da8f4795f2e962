/*
 * Works out where the photo cells of a strip template sit in render space, and shrinks booth JPEGs
 * to match. Measure turns the template into a StripGeometry, and the cell size from it gives the
 * cell aspect ratio and the long-edge limits. The public Normalize and Prepare methods all take
 * the same path: a centered crop to that aspect ratio, re-encoded at quality 92, then a downscale
 * only when the long edge is over the limit for that use. The countdown frame and
 * CenteredSourceRect use the same ratio clamp of 0.05 to 8 as TemplateSlotAspectRatio.
 */
using SelnoTia.Core.Models;
using SkiaSharp;

namespace SelnoTia.Core.Rendering;

public static class BoothImageProcessing
{
    /// <summary>
    /// Long-edge limits in pixels for the upload, review and archive outputs. The composition value
    /// is an upper bound on the long edge of a composite photo.
    /// </summary>
    private const int FalUploadMaxLongEdge = 1536;
    private const int ReviewMaxLongEdge = 1200;
    private const int CompositionLongEdgeCeiling = 1200;
    private const int ArchiveLongEdgeCeiling = 2800;

    /// <summary>
    /// All values are in render-space pixels. The photo area shares the top-left corner of the
    /// inner area and is BrandingH shorter. The cell size comes from either the gap grid or the
    /// paper-cut halves.
    /// </summary>
    public readonly struct StripGeometry
    {
        public float InnerX { get; init; }
        public float InnerY { get; init; }
        public float InnerW { get; init; }
        public float InnerH { get; init; }
        public float PhotoX { get; init; }
        public float PhotoY { get; init; }
        public float PhotoW { get; init; }
        public float PhotoH { get; init; }
        public float BrandingH { get; init; }
        public float CellW { get; init; }
        public float CellH { get; init; }
        public float Gap { get; init; }
        public float CutGap { get; init; }
        public bool PaperCut { get; init; }
        public bool SplitsVertically { get; init; }
        public int Rows { get; init; }
        public int Cols { get; init; }
    }

    public static (float Width, float Height) PhotoCellDimensionsInRenderSpace(PhotoTemplate template)
    {
        var g = Measure(template);
        // Each side is floored at 1 because the paper-cut subtraction can leave a zero or negative
        // cell. The floor also lets callers divide by the result.
        return (MathF.Max(1f, g.CellW), MathF.Max(1f, g.CellH));
    }

    public static StripGeometry Measure(PhotoTemplate template)
    {
        // Clamp is called before any field is read, so the layout values are read only after it
        // runs.
        template.Clamp();

        var rw = template.RenderWidth;
        var rh = template.RenderHeight;
        var layout = template.StripLayout;
        var rows = Math.Max(1, layout.Rows);
        var cols = Math.Max(1, layout.Columns);
        var paperCut = template.PaperCutMode;
        var splitsVert = template.PaperCutSplitsVertically;

        var shortSide = MathF.Min(rw, rh);
        var innerX = rw * (float)layout.Margin;
        var innerY = rh * (float)layout.Margin;
        var innerW = MathF.Max(1f, rw - (innerX * 2f));
        var innerH = MathF.Max(1f, rh - (innerY * 2f));

        // The branding height is 4.2% of the short side, with a minimum of 20 px. For example,
        // with a 1200x1800 render and a 0.05 margin, the inner area is 1080x1620, the branding is
        // 50.4 and the photo area is 1080x1569.6.
        var brandingH = template.Branding.IsDrawn ? MathF.Max(20f, shortSide * 0.042f) : 0f;
        var photoX = innerX;
        var photoY = innerY;
        var photoW = innerW;
        var photoH = MathF.Max(1f, innerH - brandingH);
        // The gap scales with the smaller photo-area side. Continuing the example, a spacing of
        // 0.02 gives a gap of 21.6.
        var gap = MathF.Min(innerW, photoH) * (float)layout.Spacing;
        var cutGap = paperCut ? PhotoTemplate.PaperCutGapPixels : 0f;

        float cellW, cellH;
        // In paper-cut mode one axis is split into two halves around CutGap, and only the other
        // axis uses rows or columns. When the strip splits vertically, Cols is ignored; otherwise,
        // Rows is ignored.
        if (paperCut && splitsVert)
        {
            cellW = (innerW - cutGap) / 2f;
            cellH = (photoH - (gap * Math.Max(0, rows - 1))) / rows;
        }
        else if (paperCut)
        {
            cellW = (innerW - (gap * Math.Max(0, cols - 1))) / cols;
            cellH = (photoH - cutGap) / 2f;
        }
        else
        {
            cellW = (innerW - (gap * Math.Max(0, cols - 1))) / cols;
            // With 4 rows and 1 column, the example gives a cell of 1080 by (1569.6 - 3 * 21.6) /
            // 4 = 376.2.
            cellH = (photoH - (gap * Math.Max(0, rows - 1))) / rows;
        }

        return new StripGeometry
        {
            InnerX = innerX, InnerY = innerY, InnerW = innerW, InnerH = innerH,
            PhotoX = photoX, PhotoY = photoY, PhotoW = photoW, PhotoH = photoH, BrandingH = brandingH,
            CellW = cellW, CellH = cellH, Gap = gap, CutGap = cutGap, PaperCut = paperCut, SplitsVertically = splitsVert, Rows = rows, Cols = cols
        };
    }

    /// <summary>
    /// Ramka podglądu live view — zgodna z <c>ratio = slotWidth / slotHeight</c>.
    /// </summary>
    public static (double Left, double Top, double Width, double Height) CountdownGuideFrame(
        double screenWidth,
        double screenHeight,
        float aspectWidthOverHeight,
        bool landscapeCapture)
    {
        var ratio = Math.Clamp(aspectWidthOverHeight, 0.05f, 8f);
        var sw = Math.Max(1, screenWidth);
        var sh = Math.Max(1, screenHeight);

        if (landscapeCapture)
        {
            // In landscape the frame takes the full width; when that is too tall for the screen,
            // the full height, with the width kept at the slot's ratio.
            var h = Math.Min(sh, sw / ratio);
            var w = h * ratio;
            return ((sw - w) / 2.0, (sh - h) / 2.0, w, h);
        }

        // In portrait the frame first tries to fill the full screen height. For example, on a
        // 1080x1920 screen with a ratio of 0.75, the width would be 1440, which is too wide. The
        // frame then fills the width with a height of 1440 and a top offset of 240.
        var wPortrait = sh * ratio;
        if (wPortrait <= sw)
            return ((sw - wPortrait) / 2.0, 0, wPortrait, sh);

        var hCap = Math.Min(sh, sw / ratio);
        return (0, (sh - hCap) / 2.0, sw, hCap);
    }

    public readonly record struct PixelRect(int X, int Y, int W, int H);

    /// <summary>
    /// Centralny wycinek obrazu o proporcjach komórki szablonu — zgodny z podglądem.
    /// </summary>
    public static PixelRect CenteredSourceRect(
        int imageWidth,
        int imageHeight,
        float aspectWidthOverHeight)
    {
        var ar = Math.Clamp(aspectWidthOverHeight, 0.05f, 8f);
        // Images of 2 px or less on a side are returned whole, with sides of at least 1.
        if (imageWidth <= 2 || imageHeight <= 2)
            return new PixelRect(0, 0, Math.Max(1, imageWidth), Math.Max(1, imageHeight));

        double wCrop, hCrop;
        // A source wider than the target ratio keeps its full height; otherwise, it keeps its full
        // width. For example, a 4000x3000 image at a ratio of 0.75 gives a 2250x3000 crop at left
        // 875.
        if (imageWidth / (double)imageHeight > ar)
        {
            hCrop = imageHeight;
            wCrop = imageHeight * ar;
        }
        else
        {
            wCrop = imageWidth;
            hCrop = imageWidth / ar;
        }

        var cw = (int)Math.Max(1, Math.Floor(wCrop));
        var ch = (int)Math.Max(1, Math.Floor(hCrop));

        var left = Math.Max(0, (imageWidth - cw) / 2);
        var top = Math.Max(0, (imageHeight - ch) / 2);
        // These trims keep the rectangle inside the image after flooring and halving.
        if (left + cw > imageWidth) cw = imageWidth - left;
        if (top + ch > imageHeight) ch = imageHeight - top;

        return new PixelRect(left, top, cw, ch);
    }

    /// <summary>Szerokość/wysokość slotu pracy AI: ta sama proporcja co komórka szablonu — odfiltrowuje <c>letterbox</c>.</summary>
    public static float TemplateSlotAspectRatio(PhotoTemplate template)
    {
        var (cw, ch) = PhotoCellDimensionsInRenderSpace(template);
        // This uses the same 0.05 to 8 clamp as CenteredSourceRect, so that clamp there changes
        // nothing.
        return Math.Clamp(cw / Math.Max(1f, ch), 0.05f, 8f);
    }

    /// <summary>
    /// Wycinek z centrum, potem kontrola max. dłuższego boku do archiwum sesji.
    /// </summary>
    public static byte[] NormalizeFalResult(byte[] jpeg, PhotoTemplate template) =>
        DownscaleJpegMaxLongEdge(
            CenterCropToTemplateSlot(jpeg, template),
            MaxLongEdgeForSessionArchive(template),
            90);

    /// <summary>
    /// Maks. dłuższy bok zdjęcia do kompozytu: 1,65× dłuższego boku komórki szablonu, w zakresie 480–1200 px.
    /// </summary>
    public static int MaxLongEdgeForComposition(PhotoTemplate template)
    {
        var (cw, ch) = PhotoCellDimensionsInRenderSpace(template);
        // The long cell side is scaled by 1.65 and then held between 480 and 1200. For example, a
        // 1080 cell gives 1782, which becomes 1200, and a 200 cell gives 330, which becomes 480.
        var m = Math.Max(1f, Math.Max(cw, ch)) * 1.65f;
        return (int)Math.Min(CompositionLongEdgeCeiling, Math.Max(480f, m));
    }

    /// <summary>
    /// Maks. dłuższy bok do archiwum sesji: dwukrotność <c>MaxLongEdgeForComposition</c>, najwyżej 2800 px.
    /// </summary>
    public static int MaxLongEdgeForSessionArchive(PhotoTemplate template)
    {
        var c = MaxLongEdgeForComposition(template);
        // For a positive value this doubles the composition limit, so a limit of 1200 gives 2400.
        return Math.Min(ArchiveLongEdgeCeiling, Math.Max(c, c * 2));
    }

    /// <summary>Review / re-capture: ten sam crop co fal + limit 1200 px.</summary>
    public static byte[] NormalizeForReviewCapture(byte[] jpeg, PhotoTemplate template) =>
        DownscaleJpegMaxLongEdge(
            CenterCropToTemplateSlot(jpeg, template),
            ReviewMaxLongEdge,
            90);

    /// <summary>
    /// Wysyłka do fal.ai: <b>dopasowanie wycinka jak w podglądzie</b> (<c>CenteredSourceRect</c>) — nie letterbox — z limitem dłuższego boku 1536 px.
    /// </summary>
    public static byte[] PrepareJpegForFalUpload(byte[] jpeg, PhotoTemplate template) =>
        DownscaleJpegMaxLongEdge(
            CenterCropToTemplateSlot(jpeg, template),
            FalUploadMaxLongEdge,
            82);

    /// <summary>
    /// Przycina źródło do opisanego slotu szablonu (focus=center), zachowując proporcje pikseli.
    /// </summary>
    private static byte[] CenterCropToTemplateSlot(byte[] jpeg, PhotoTemplate template)
    {
        using var src = SKBitmap.Decode(jpeg);
        // When decoding fails, the original bytes are returned uncropped, and the caller's
        // downscale then runs on them.
        if (src is null)
            return jpeg;

        var ar = TemplateSlotAspectRatio(template);
        var sw = src.Width;
        var sh = src.Height;
        if (sw <= 2 || sh <= 2)
            return jpeg;

        var crop = CenteredSourceRect(sw, sh, ar);

        // Once the image is decoded and larger than 2 px on each side, it is always re-encoded
        // here, even when the crop covers the whole image. The result is then decoded again by
        // DownscaleJpegMaxLongEdge.
        using var surface = SKSurface.Create(new SKImageInfo(crop.W, crop.H, SKColorType.Bgra8888, SKAlphaType.Premul));
        var c = surface.Canvas;
        c.Clear(SKColors.Transparent);

        // The destination is the same size as the source rect, so the bitmap fills the surface
        // exactly.
        c.DrawBitmap(src, new SKRect(crop.X, crop.Y, crop.X + crop.W, crop.Y + crop.H), new SKRect(0, 0, crop.W, crop.H));

        using var snapshot = surface.Snapshot();
        // The transparent clear leaves no trace, because JPEG has no alpha channel.
        using var mem = snapshot.Encode(SKEncodedImageFormat.Jpeg, 92);
        return mem.ToArray();
    }

    /// <summary>
    /// Skaluje JPEG tak, żeby dłuższy bok nie przekroczył limitu (jeśli potrzebne).
    /// </summary>
    private static byte[] DownscaleJpegMaxLongEdge(byte[] jpeg, int maxLongEdge, int quality)
    {
        using var src = SKBitmap.Decode(jpeg);
        if (src is null)
            return jpeg;

        var m = Math.Max(src.Width, src.Height);
        // Input that is already within the limit, or that cannot be decoded, comes back byte for
        // byte. In that case the quality argument has no effect.
        if (m <= maxLongEdge)
            return jpeg;

        // For example, a 2250x3000 crop with a limit of 1536 gives a scale of 0.512 and an output
        // of 1152x1536.
        var scale = maxLongEdge / (float)m;
        var w = Math.Max(1, (int)Math.Round(src.Width * scale));
        var h = Math.Max(1, (int)Math.Round(src.Height * scale));

        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // The whole bitmap is stretched into the destination rectangle. Because w and h keep the
        // source proportions up to rounding, the image is not distorted.
        canvas.DrawBitmap(src, new SKRect(0, 0, w, h));

        using var snapshot = surface.Snapshot();
        using var mem = snapshot.Encode(SKEncodedImageFormat.Jpeg, quality);
        return mem.ToArray();
    }
}

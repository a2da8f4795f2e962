/*
 * Describes one print layout: a canvas stored landscape-first, a rows-by-columns photo grid,
 * branding and a watermark. The orientation swaps canvas width and height for rendering. That swap
 * also decides which way paper-cut mode splits the print and therefore how many shots a session
 * needs. Clamp bounds the numeric fields and then calls EnsureGridCells, which resizes GridCells
 * to exactly one cell per grid slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelnoTia.Core.Models;

public sealed class PhotoTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Poziom 1";

    public int CanvasWidth { get; set; } = 1800;
    public int CanvasHeight { get; set; } = 1200;
    public CodableColor BackgroundColor { get; set; } = CodableColor.White;

    public StripLayout StripLayout { get; set; } = new();

    /// <summary>Orientacja finalnego fotopaska — przy pionie render zamienia szerokość z wysokością.</summary>
    public TemplateLayoutOrientation LayoutOrientation { get; set; } = TemplateLayoutOrientation.Landscape;

    /// <summary>Proc. szerokości finału trzymany poza slotami, żeby głowa nie zjeżdżała pod krawędź cięcia.</summary>
    public double PrintSafeInset { get; set; } = 0.02;

    public const int PaperCutGapPixels = 5;

    public double PaperCutStripInsetPx { get; set; } = 8;

    public TemplateCaptureShape CaptureSlotShape { get; set; } = TemplateCaptureShape.Landscape;

    public SlotCropStyle SlotCropStyle { get; set; }

    public bool PaperCutMode { get; set; }

    public int? SpecialBlockSlotNumber { get; set; }

    public TemplateBranding Branding { get; set; } = new();

    public TemplateWatermark Watermark { get; set; } = new();

    public List<TemplateGridCell> GridCells { get; set; } = new();

    /// <summary>
    /// Canvas values are stored landscape-first; portrait swaps them, so 1800x1200 renders 1200
    /// wide and 1800 high.
    /// </summary>
    public int RenderWidth
    {
        get => LayoutOrientation == TemplateLayoutOrientation.Landscape ? CanvasWidth : CanvasHeight;
    }

    public int RenderHeight
    {
        get => LayoutOrientation == TemplateLayoutOrientation.Landscape ? CanvasHeight : CanvasWidth;
    }

    /// <summary>Pionowy fotopasek tnie się poziomymi cięciami; poziomy collage tnie się w pionie.</summary>
    public bool PaperCutSplitsVertically => RenderHeight >= RenderWidth;

    /// <summary>
    /// Klasyczna ilość zdjęć liczona z siatki bez kafla grafiki.
    /// Dla <c>PaperCutMode=true</c> równa liczbie wierszy lub kolumn siatki.
    /// </summary>
    public int SessionShotCount
    {
        get
        {
            // In paper-cut mode the count follows the split direction and ignores promo cells. For
            // example, a portrait 1200x1800 render with 3 rows and 2 columns gives 3 shots.
            if (PaperCutMode)
            {
                return PaperCutSplitsVertically
                    ? StripLayout.Rows
                    : StripLayout.Columns;
            }

            // Otherwise promo cells are not counted: a 2x2 grid with one promo cell gives 3. An
            // empty GridCells list falls back to SlotCount, and Math.Max keeps the result at 1 or
            // more even when every cell is a promo.
            var photoCells = GridCells.Count > 0
                ? GridCells.Count(c => c.Kind == TemplateGridCellKind.Photo)
                : StripLayout.SlotCount;
            return Math.Max(1, photoCells);
        }
    }

    public void EnsureGridCells()
    {
        // SlotCount is at least 1, so the grid is never emptied. Padding appends photo cells at
        // the end and trimming drops cells from the end, so a trailing promo cell is lost when
        // rows or columns shrink.
        var required = StripLayout.SlotCount;
        while (GridCells.Count < required)
        {
            GridCells.Add(TemplateGridCell.Photo());
        }

        if (GridCells.Count > required)
        {
            GridCells = GridCells
                .Take(required)
                .ToList();
        }
    }

    public void Clamp()
    {
        // Rows and columns are limited to 1..3 before EnsureGridCells runs at the end, so after
        // Clamp the grid holds at most 9 cells.
        StripLayout.Columns = Math.Clamp(StripLayout.Columns, 1, 3);
        StripLayout.Rows = Math.Clamp(StripLayout.Rows, 1, 3);
        StripLayout.Spacing = Math.Clamp(StripLayout.Spacing, 0, 0.2);
        StripLayout.Margin = Math.Clamp(StripLayout.Margin, 0, 0.2);
        PrintSafeInset = Math.Clamp(PrintSafeInset, 0, 0.12);
        PaperCutStripInsetPx = Math.Clamp(PaperCutStripInsetPx, 0, 80);
        Branding.BarHeightFraction = Math.Clamp(Branding.BarHeightFraction, 0.04, 0.25);
        // A zero or negative scale is first reset to 1 instead of being raised to the minimum, so
        // 0 becomes 1 while 0.1 becomes 0.35.
        Branding.TextScale = Math.Clamp(Branding.TextScale <= 0 ? 1 : Branding.TextScale, 0.35, 2.5);
        Branding.LogoScale = Math.Clamp(Branding.LogoScale <= 0 ? 1 : Branding.LogoScale, 0.35, 2.5);
        Branding.LogoOffsetX = Math.Clamp(Branding.LogoOffsetX, -1, 1);
        Branding.LogoOffsetY = Math.Clamp(Branding.LogoOffsetY, -1, 1);
        Watermark.TextScale = Math.Clamp(Watermark.TextScale <= 0 ? 1 : Watermark.TextScale, 0.35, 2.5);
        Watermark.FontSizeFraction = Math.Clamp(Watermark.FontSizeFraction, 0.01, 0.06);
        Watermark.Opacity = Math.Clamp(Watermark.Opacity, 0.2, 1);
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = "Szablon";
        }

        EnsureGridCells();
    }
}

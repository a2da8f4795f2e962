using System;

namespace SelnoTia.Core.Models;

/// <summary>
/// Geometria siatki zdjęć — niezależna od wyglądu płótna szablonu (logo, tło, watermark z <see cref="PhotoTemplate"/>).
/// </summary>
public sealed class StripLayout
{
    /// <summary>
    /// Never below 1, so a zero or negative grid still yields one slot.
    /// </summary>
    public int SlotCount => Math.Max(1, Columns * Rows);

    public int Columns { get; set; } = 1;
    public int Rows { get; set; } = 1;

    /// <summary>
    /// Fractions, not pixels; PhotoTemplate.Clamp keeps both in 0..0.2.
    /// </summary>
    public double Spacing { get; set; } = 0.025;

    public double Margin { get; set; } = 0.045;

    /// <summary>
    /// Shared static instance; mutating it changes the preset for every user of it.
    /// </summary>
    public static StripLayout VerticalTriple { get; } = new()
    {
        Rows = 3,
        Spacing = 0.025,
        Margin = 0.045,
    };
}

/*
 * RGBA colour with double channels; the presets use 1 for full intensity and opacity, so channels
 * are fractions, not 0..255.
 */
namespace SelnoTia.Core.Models;

public sealed class CodableColor
{
    /// <summary>
    /// Presets are single shared instances with public setters, and template defaults reference
    /// them directly.
    /// </summary>
    public static CodableColor White { get; } = new() { R = 1, G = 1, B = 1, A = 1 };
    public static CodableColor Black { get; } = new() { R = 0, G = 0, B = 0, A = 1 };
    public static CodableColor Gold { get; } = new() { R = 0.91, G = 0.73, B = 0.14, A = 1 };
    public double R { get; set; }
    public double G { get; set; }
    public double B { get; set; }
    public double A { get; set; } = 1;
}

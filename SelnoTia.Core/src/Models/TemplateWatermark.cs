/*
 * A text signature drawn on the template canvas; its Format defaults to the {date} placeholder.
 */
namespace SelnoTia.Core.Models;

/// <summary>
/// Podpis na płótnie szablonu (<see cref="Format"/> ze znacznikami czasu).
/// </summary>
public sealed class TemplateWatermark
{
    public bool Enabled { get; set; }
    public string NamesText { get; set; } = "";
    public string Format { get; set; } = "{date}";
    public BrandingFontPreset FontPreset { get; set; } = BrandingFontPreset.Rounded;
    public double TextScale { get; set; } = 1;
    /// <summary>
    /// PhotoTemplate.Clamp keeps this fraction within 0.01..0.06, Opacity within 0.2..1, and resets
    /// a non-positive TextScale to 1.
    /// </summary>
    public double FontSizeFraction { get; set; } = 0.022;
    public CodableColor Color { get; set; } = CodableColor.White;
    public double Opacity { get; set; } = 0.85;
    public bool Shadow { get; set; }
}

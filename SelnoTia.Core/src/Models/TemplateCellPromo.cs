/*
 * Up to three text lines and an optional graphic for a grid cell that shows a banner instead of a
 * photo; TextColor defaults to the shared White preset.
 */
namespace SelnoTia.Core.Models;

/// <summary>Statyczny baner zajmujący slot fotki w siatce szablonu.</summary>
public sealed class TemplateCellPromo
{
    public string Line1 { get; set; } = "";
    public string Line2 { get; set; } = "";
    public string Line3 { get; set; } = "";
    public string? GraphicImagePath { get; set; }
    public CodableColor TextColor { get; set; } = CodableColor.White;
    public CodableColor? CellBackgroundColor { get; set; }
}

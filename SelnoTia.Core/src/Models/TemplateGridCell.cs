/*
 * A grid cell is either a photo slot or a promo banner. Photo() leaves Promo null, PromoCell
 * attaches the given banner, and SessionShotCount skips promo cells.
 */
namespace SelnoTia.Core.Models;

/// <summary>Pojedyncza komórka geometrii szablonu (uzupełniana przez <see cref="PhotoTemplate.EnsureGridCells"/>).</summary>
public sealed class TemplateGridCell
{
    public TemplateGridCellKind Kind { get; set; }
    public TemplateCellPromo? Promo { get; set; }

    public static TemplateGridCell Photo() => new() { Kind = TemplateGridCellKind.Photo };

    public static TemplateGridCell PromoCell(TemplateCellPromo promo) =>
        new() { Kind = TemplateGridCellKind.Promo, Promo = promo };
}

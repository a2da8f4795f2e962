/*
 * Holds print options. Clamp keeps Copies between 1 and 10, so 0 becomes 1 and 25 becomes 10, and
 * other fields are left unchecked.
 */
namespace SelnoTia.Core.Models;

public sealed class BoothPrintSettings
{
    public bool Enabled { get; set; } = true;
    public string PrinterName { get; set; } = "";
    public int Copies { get; set; } = 1;
    public BoothPrintPaperRotation Rotation { get; set; }
    /// <summary>Automatyczny obrót szablonów pionowych do druku.</summary>
    public bool AutoRotatePortraitForPrint { get; set; }

    public void Clamp()
    {
        Copies = Math.Clamp(Copies, 1, 10);
    }
}

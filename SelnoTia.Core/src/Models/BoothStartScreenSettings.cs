/*
 * Holds text and an optional logo path for the start screen. HasCustomContent looks only at the
 * instruction text and the logo, never at Title or SubtitleText.
 */
namespace SelnoTia.Core.Models;

public sealed class BoothStartScreenSettings
{
    public string Title { get; set; } = "SELNOTIA";
    public string InstructionText { get; set; } = "DOTKNIJ ABY ROZPOCZĄĆ";
    public string SubtitleText { get; set; } = "Ekran dotykowy · palcem w dowolne miejsce";
    public string? LogoImagePath { get; set; }

    public bool HasCustomContent =>
        !string.IsNullOrWhiteSpace(InstructionText) || !string.IsNullOrWhiteSpace(LogoImagePath);
}

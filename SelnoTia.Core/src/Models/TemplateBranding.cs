namespace SelnoTia.Core.Models;

/// <summary>
/// Pasek marki na ostatecznym wydruku — logo, tekst główny, dopisek, rozmiar czcionki.
/// </summary>
public sealed class TemplateBranding
{
    public bool Enabled { get; set; }
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>Jedna linia stopki; gdy pusta, składana jest z pól <see cref="Title"/> i <see cref="Subtitle"/>.</summary>
    public string FooterText { get; set; } = "";
    public string? LogoImagePath { get; set; }
    public double LogoScale { get; set; } = 1;
    public double LogoOffsetX { get; set; }
    public double LogoOffsetY { get; set; } = 0.72;
    public double BarHeightFraction { get; set; } = 0.08;
    public CodableColor BarBackground { get; set; } = CodableColor.Black;
    public CodableColor TitleColor { get; set; } = CodableColor.Gold;
    public BrandingFontPreset FontPreset { get; set; } = BrandingFontPreset.Rounded;
    public double TextScale { get; set; } = 1;

    /// <summary>Pojedyncza linia stopki: źródło prawdy <see cref="FooterText"/>, z pól tytułu i dopisku składana bez enterów.</summary>
    public string FooterLine
    {
        // FooterText wins when non-blank; newlines become spaces so the bar always renders one
        // line.
        get
        {
            if (!string.IsNullOrWhiteSpace(FooterText))
            {
                // Only '\n' is replaced; a '\r' from Windows line ends stays in the text.
                return FooterText.Replace('\n', ' ').Trim();
            }

            var title = Title?.Trim() ?? "";
            var subtitle = Subtitle?.Trim() ?? "";
            // Example: Title "Ola", Subtitle "2024" gives "Ola   2024" with three spaces; either
            // empty gives just the other.
            if (title.Length == 0)
            {
                return subtitle;
            }

            return subtitle.Length == 0 ? title : $"{title}   {subtitle}";
        }
    }

    /// <summary>
    /// Enabled alone is not enough; an empty footer line hides the bar.
    /// </summary>
    public bool IsDrawn => Enabled && FooterLine.Length > 0;
}

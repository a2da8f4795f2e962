/*
 * Turns a branding font preset into a display label and a SkiaSharp typeface. Labels are the
 * script fonts' own names or Polish descriptions. The typeface is looked up by the family and
 * style chosen in Family, and a face the system reports as a fallback is swapped for Segoe UI in
 * the same style.
 */
using SelnoTia.Core.Models;
using SkiaSharp;

namespace SelnoTia.Core.Rendering;

public static class BoothFonts
{
    /// <summary>
    /// Script presets show a font name and the other presets a Polish description. A value missing
    /// from the switch shows its enum name.
    /// </summary>
    public static string Label(BrandingFontPreset preset) => preset switch
    {
        BrandingFontPreset.ScriptDancingScript => "Dancing Script", BrandingFontPreset.ScriptParisienne => "Parisienne",
        BrandingFontPreset.ScriptItalianno => "Italianno", BrandingFontPreset.ScriptGreatVibes => "Great Vibes",
        BrandingFontPreset.ScriptYesteryear => "Yesteryear", BrandingFontPreset.ScriptSacramento => "Sacramento",
        BrandingFontPreset.ScriptAllura => "Allura", BrandingFontPreset.ScriptPacifico => "Pacifico",
        BrandingFontPreset.ScriptCaveat => "Caveat", BrandingFontPreset.ScriptLobster => "Lobster",
        BrandingFontPreset.Rounded => "Zaokrąglony", BrandingFontPreset.ElegantSerif => "Georgia",
        BrandingFontPreset.BoldCondensed => "Zwięzły pogrubiony", BrandingFontPreset.PlayfulRounded => "Pogodny",
        BrandingFontPreset.ModernMono => "Mono", BrandingFontPreset.DisplayHeavy => "Ciężki",
        BrandingFontPreset.PosterBlack => "Plakat", BrandingFontPreset.RoundedBlack => "Zaokrąglony black",
        BrandingFontPreset.HeavyCondensed => "Ciężki zwięzły", BrandingFontPreset.ThickRounded => "Gruby zaokrąglony",
        _ => preset.ToString()
    };

    /// <summary>
    /// The first lookup is kept unless all three hold: its family name lacks "Segoe", differs from
    /// the requested family and contains "fallback". For example, asking for Consolas and getting
    /// Consolas returns it directly.
    /// </summary>
    public static SKTypeface Typeface(BrandingFontPreset preset)
    {
        var (family, style) = Family(preset);
        var typeface = SKTypeface.FromFamilyName(family, style);
        if (typeface.FamilyName.Contains("Segoe", StringComparison.OrdinalIgnoreCase)
            || typeface.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase)
            || !typeface.FamilyName.Contains("fallback", StringComparison.OrdinalIgnoreCase))
        {
            return typeface;
        }

        // The rejected face is disposed before the Segoe UI lookup, which keeps the requested
        // style.
        typeface.Dispose();
        return SKTypeface.FromFamilyName("Segoe UI", style);
    }

    /// <summary>
    /// Script presets map to a few installed families, so some give the same result: DancingScript
    /// and Parisienne both give Segoe Script Normal, and Sacramento and Caveat both give Segoe
    /// Print Normal. Unlisted values get Segoe UI Bold, and RoundedBlack asks for Segoe UI at Black
    /// weight.
    /// </summary>
    static (string Family, SKFontStyle Style) Family(BrandingFontPreset preset) => preset switch
    {
        BrandingFontPreset.ScriptDancingScript => ("Segoe Script", SKFontStyle.Normal),
        BrandingFontPreset.ScriptParisienne => ("Segoe Script", SKFontStyle.Normal),
        BrandingFontPreset.ScriptItalianno => ("Gabriola", SKFontStyle.Normal),
        BrandingFontPreset.ScriptGreatVibes => ("Segoe Script", SKFontStyle.Bold),
        BrandingFontPreset.ScriptYesteryear => ("Gabriola", SKFontStyle.Bold),
        BrandingFontPreset.ScriptSacramento => ("Segoe Print", SKFontStyle.Normal),
        BrandingFontPreset.ScriptAllura => ("Segoe Script", SKFontStyle.Italic),
        BrandingFontPreset.ScriptPacifico => ("Segoe Print", SKFontStyle.Bold),
        BrandingFontPreset.ScriptCaveat => ("Segoe Print", SKFontStyle.Normal),
        BrandingFontPreset.ScriptLobster => ("Segoe UI", SKFontStyle.Bold),
        BrandingFontPreset.Rounded => ("Segoe UI", SKFontStyle.Bold),
        BrandingFontPreset.ElegantSerif => ("Georgia", SKFontStyle.Bold),
        BrandingFontPreset.BoldCondensed => ("Arial Narrow", SKFontStyle.Bold),
        BrandingFontPreset.PlayfulRounded => ("Comic Sans MS", SKFontStyle.Bold),
        BrandingFontPreset.ModernMono => ("Consolas", SKFontStyle.Normal),
        BrandingFontPreset.DisplayHeavy => ("Arial Black", SKFontStyle.Normal),
        BrandingFontPreset.PosterBlack => ("Impact", SKFontStyle.Normal),
        BrandingFontPreset.RoundedBlack => ("Segoe UI", new SKFontStyle(SKFontStyleWeight.Black, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)),
        BrandingFontPreset.HeavyCondensed => ("Franklin Gothic Heavy", SKFontStyle.Normal),
        BrandingFontPreset.ThickRounded => ("Century Gothic", SKFontStyle.Bold),
        _ => ("Segoe UI", SKFontStyle.Bold)
    };
}

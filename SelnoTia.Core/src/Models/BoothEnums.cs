/*
 * Enumerations for the booth configuration: camera backend, QR sharing, print paper rotation,
 * template orientation and capture shape, slot cropping, grid cell kinds and branding font
 * presets.
 */
namespace SelnoTia.Core.Models;

// Stored in config.json as camelCase names (BoothConfigurationStore), so members keep their names.

public enum CameraBackendKind
{
    CanonSdk,
    DigiCamControl,
    Webcam,
    QuatadexWvimec,
}

public enum BoothQRShareMode
{
    Off,
    Cloud,
}

public enum BoothPrintPaperRotation
{
    None,
    Rotate90,
    Rotate180,
    Rotate270,
}

public enum TemplateLayoutOrientation
{
    Landscape,
    Portrait,
}

public enum TemplateCaptureShape
{
    Landscape,
    Portrait,
    Circle,
}

public enum SlotCropStyle
{
    AspectFill,
    AspectFit,
}

public enum TemplateGridCellKind
{
    Photo,
    Promo,
}

/// <summary>
/// BoothFonts maps each preset to a display label and to a system font family and style.
/// </summary>
public enum BrandingFontPreset
{
    Rounded,
    ElegantSerif,
    BoldCondensed,
    PlayfulRounded,
    ModernMono,
    DisplayHeavy,
    PosterBlack,
    RoundedBlack,
    HeavyCondensed,
    ThickRounded,
    ScriptDancingScript,
    ScriptParisienne,
    ScriptItalianno,
    ScriptGreatVibes,
    ScriptYesteryear,
    ScriptSacramento,
    ScriptAllura,
    ScriptPacifico,
    ScriptCaveat,
    ScriptLobster,
}

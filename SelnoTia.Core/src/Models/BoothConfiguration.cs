/*
 * Aggregates every booth settings section into the root object that is persisted. Normalize is the
 * repair pass: it clamps each section, runs one-time migrations guarded by version counters,
 * collapses legacy demo templates, clamps the template and account, then copies the account token
 * into cloud sharing and derives the shot count. The order matters because later steps read values
 * that earlier steps fix.
 */
using SelnoTia.Core.AI;

namespace SelnoTia.Core.Models;

public sealed class BoothConfiguration
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Normalize never reads or updates this value.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public BoothTimingSettings Timing { get; set; } = new();
    public BoothSessionSettings Session { get; set; } = new();
    public BoothCameraSettings Camera { get; set; } = new();
    public BoothOperationalSettings Operational { get; set; } = new();
    public BoothSecuritySettings Security { get; set; } = new();
    public BoothAISettings AI { get; set; } = new();
    public PhotoTemplate Template { get; set; } = new();
    public BoothAccountSettings Account { get; set; } = new();
    /// <summary>
    /// Loaded data that lacks this value gets 0, which triggers the sounds migration once.
    /// </summary>
    public int SoundsVersion { get; set; }
    /// <summary>Znacznik migracji wariantu szablonu: fabrycznie poziom, nie jeden pionowy test.</summary>
    public int TemplateDefaultVersion { get; set; }

    public void Normalize()
    {
        Timing.Clamp();
        Session.Clamp();
        Camera.Clamp();
        Operational.Clamp();
        // The first pass forces sounds on even if they were saved off, and then records the marker
        // so a later user choice survives.
        if (SoundsVersion < 1)
        {
            Operational.SoundsEnabled = true;
            SoundsVersion = 1;
        }

        if (TemplateDefaultVersion < 1)
        {
            // Only the exact untouched single-portrait default is turned landscape. A renamed,
            // multi-cell, cut, branded or watermarked template is left alone.
            if (Template.Name == "Pion 1" && Template.LayoutOrientation == TemplateLayoutOrientation.Portrait
                && Template.CaptureSlotShape == TemplateCaptureShape.Portrait
                && Template.StripLayout.Columns == 1 && Template.StripLayout.Rows == 1
                && !Template.PaperCutMode && !Template.Branding.Enabled && !Template.Watermark.Enabled)
            {
                Template.Name = "Poziom 1";
                Template.LayoutOrientation = TemplateLayoutOrientation.Landscape;
                Template.CaptureSlotShape = TemplateCaptureShape.Landscape;
            }

            TemplateDefaultVersion = 1;
        }

        AI.Normalize();
        // This check has no version guard and runs on every pass, but it becomes a no-op once the
        // template is renamed. Because it runs after the landscape migration, a template collapsed
        // here stays portrait.
        if (Template.Name == "Demo 3× pion" || Template.Name == "Pasek ×3")
        {
            if (Template.StripLayout.Columns == 1 && Template.StripLayout.Rows == 3 && !Template.PaperCutMode)
            {
                Template.Name = "Pion 1";
                Template.StripLayout.Rows = 1;
                Template.LayoutOrientation = TemplateLayoutOrientation.Portrait;
                Template.CaptureSlotShape = TemplateCaptureShape.Portrait;
                Template.Branding.Enabled = false;
                Template.Branding.Title = "";
                Template.Branding.Subtitle = "";
                Template.Branding.FooterText = "";
                Template.Watermark.Enabled = false;
                Template.GridCells = [];
            }
        }

        // The template is clamped after all rewrites so it sees their final values.
        Template.Clamp();
        // This handles an explicit null for Account in loaded data.
        Account ??= new BoothAccountSettings();
        Account.Clamp();
        // This must follow Account.Clamp so the trimmed token is copied. It is cloud sharing's
        // only source of the token, since the token is not serialized there.
        Operational.CloudShare.DeviceToken = Account.DeviceToken;
        // A non-positive count falls back to the clamped template's count.
        if (Session.SessionShotCount <= 0)
        {
            Session.SessionShotCount = Template.SessionShotCount;
        }
    }

    /// <summary>
    /// Returns property defaults without running Normalize.
    /// </summary>
    public static BoothConfiguration CreateDefault() => new();
}

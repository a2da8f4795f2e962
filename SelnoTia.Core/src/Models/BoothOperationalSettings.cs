/*
 * Groups general booth behaviour with the nested quality, quiz, print, start-screen and
 * cloud-share settings. Clamp repairs all of them after loading.
 */
using System;
using System.IO;
using SelnoTia.Core.Models;

namespace SelnoTia.Core.Models;

public sealed class BoothOperationalSettings
{
    public bool SoundsEnabled { get; set; } = true;
    public bool AutoSaveSessions { get; set; } = true;
    public string ArchiveFolder { get; set; } = "";
    public bool KeepScreenAwake { get; set; } = true;
    public bool OnScreenKeyboard { get; set; } = true;
    public int DimAfterMinutes { get; set; } = 5;
    public bool StartFullscreen { get; set; } = true;

    public BoothCaptureQualitySettings Quality { get; set; } = new();

    public BoothQuizLiveSettings QuizLive { get; set; } = new();

    public BoothPrintSettings Print { get; set; } = new();

    public BoothStartScreenSettings StartScreen { get; set; } = new();

    public BoothCloudShareSettings CloudShare { get; set; } = new();

    public bool QrShareEnabled { get; set; } = true;

    public void Clamp()
    {
        // A JSON null for these two properties would otherwise leave them null. Replacing them
        // before the Clamp calls below keeps those calls from running on null.
        Quality ??= new BoothCaptureQualitySettings();
        QuizLive ??= new BoothQuizLiveSettings();
        Print.Clamp();
        CloudShare.Normalize();
        Quality.Clamp();
        QuizLive.Clamp();
        // Bounded to at most one hour.
        DimAfterMinutes = Math.Clamp(DimAfterMinutes, 0, 60);
        // An empty or whitespace folder becomes Documents\SelnoTia\Sessions, so a freshly
        // constructed instance only gets a real archive path once Clamp runs.
        if (string.IsNullOrWhiteSpace(ArchiveFolder))
        {
            ArchiveFolder = DefaultArchiveFolder();
        }
    }

    public static string DefaultArchiveFolder() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "SelnoTia",
            "Sessions");
}

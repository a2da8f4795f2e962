using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using SelnoTia.Audio;
using SelnoTia.Core.AI;
using SelnoTia.Core.Data;
using SelnoTia.Core.Models;
using SelnoTia.Core.Session;
using SelnoTia.Stubs.Camera;
using SelnoTia.Stubs.Server;
using SkiaSharp;

namespace SelnoTia.Tests;

public class AiTests
{
    [Fact]
    public async Task AiSessionEditsEachShotThroughTheProxyComposesAndArchivesAiAndRaw()
    {
        FalProxyClient.BaseUrl = StubHost.BaseUrl;
        var booth = new SignedInBooth();

        // The session reaches Preview on its own because SignedInBooth answers each style and
        // review screen; the one-minute limit turns a stuck flow into a failure instead of a hang.
        await booth.Controller.BeginFromStartScreenAsync().WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal(BoothPhase.Preview, booth.Controller.CurrentPhase.Phase);
        Assert.True(booth.Controller.IsAiSession);
        // SessionShotCount is 2, so the style screen appears once per shot.
        Assert.Equal(2, booth.Phases.Count(p => p == BoothPhase.ChoosingPrompt));
        Assert.Contains(BoothPhase.AiFinishing, booth.Phases);
        Assert.Equal(2, booth.AiPhotos);
        // The stand-in's edit is a greyscale copy: the strip is built from the edits, not the colour shots.
        Assert.True(Chroma(booth.Controller.ComposedImage!) < 3);
        Assert.All(booth.Controller.AiLabImages, shot => Assert.True(Chroma(shot) > 10));
        var files = booth.Saved!.ShareFiles.Select(Path.GetFileName).ToList();
        // Each accepted shot is archived twice, as its edit (_ai.jpg) and its raw shot (_raw.jpg):
        // two shots give two of each.
        Assert.Equal(2, files.Count(f => f!.EndsWith("_ai.jpg")));
        Assert.Equal(2, files.Count(f => f!.EndsWith("_raw.jpg")));
    }

    [Fact]
    public async Task UnreachableProxyFallsBackToClassicSession()
    {
        // A loopback port nobody listens on: the preflight fails like a dropped network.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        FalProxyClient.BaseUrl = "http://" + listener.LocalEndpoint;
        listener.Stop();
        var booth = new SignedInBooth();

        await booth.Controller.BeginFromStartScreenAsync().WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal(BoothPhase.Preview, booth.Controller.CurrentPhase.Phase);
        Assert.False(booth.Controller.IsAiSession);
        Assert.DoesNotContain(BoothPhase.ChoosingPrompt, booth.Phases);
        Assert.Equal(0, booth.AiPhotos);
    }

    [Fact]
    public async Task FailedProxyJobsLeaveTheRawShotsInPlace()
    {
        FalProxyClient.BaseUrl = StubHost.BaseUrl;
        var booth = new SignedInBooth();
        // FailJobs is static on the stub, so finally resets it even if the session times out;
        // otherwise later tests would see failing jobs.
        AiProxyStub.FailJobs = true;
        try
        {
            await booth.Controller.BeginFromStartScreenAsync().WaitAsync(TimeSpan.FromMinutes(1));
        }
        finally
        {
            AiProxyStub.FailJobs = false;
        }

        Assert.Equal(BoothPhase.Preview, booth.Controller.CurrentPhase.Phase);
        // With every job failed, the images in the AI lab are the accepted raw shots themselves.
        Assert.Equal(booth.Controller.AiLabImages, booth.Controller.AcceptedShots);
        Assert.Equal(0, booth.AiPhotos);
    }

    [Fact]
    public async Task FalQueueClientEditsWithAnIssuedKeyAndNamesAWrongKey()
    {
        // All three fal hosts point at the one stub app, which maps the storage, queue and billing
        // paths side by side.
        FalQueueClient.FalRestHost = FalQueueClient.FalQueueHost = FalQueueClient.FalApiHost = StubHost.BaseUrl;
        var key = FalStub.IssueKey(5);
        var photo = await new StandInCamera(CameraBackendKind.CanonSdk).CapturePhotoAsync();

        var edited = await new FalQueueClient(key).RunImageEditAsync(photo, "Komiks", null);
        var (ok, _) = await FalQueueClient.PreflightForAISessionAsync(key);
        // fal_wrong was never issued, so the stub answers 401 and preflight returns that as a
        // false result with a message, without throwing.
        var wrong = await FalQueueClient.PreflightForAISessionAsync("fal_wrong");
        // A booth on a Polish system still reads the dot-decimal balance.
        CultureInfo.CurrentCulture = new CultureInfo("pl-PL");
        var (polish, _) = await FalQueueClient.PreflightForAISessionAsync(FalStub.IssueKey(0.5));

        Assert.True(Chroma(edited.JpegBytes) < 3);
        Assert.True(Chroma(photo) > 10);
        Assert.True(ok);
        Assert.True(polish);
        Assert.Equal((false, "Nieprawidłowy klucz API fal."), wrong);
    }

    /// <summary>Mean spread between a pixel's colour channels: about 0 for greyscale.</summary>
    private static double Chroma(byte[] jpeg)
    {
        // Example: a pixel of red 200, green 100, blue 50 spreads 200 - 50 = 150; a grey pixel of
        // 90, 90, 90 spreads 0. The image's value is the average over all pixels.
        using var bitmap = SKBitmap.Decode(jpeg);
        return bitmap.Pixels.Average(c => Math.Max(c.Red, Math.Max(c.Green, c.Blue)) - Math.Min(c.Red, Math.Min(c.Green, c.Blue)));
    }

    /// <summary>A signed-in AI-only booth whose guest picks the first style and accepts each shot.</summary>
    private sealed class SignedInBooth
    {
        public BoothSessionController Controller { get; }
        public ConcurrentQueue<BoothPhase> Phases { get; } = new();
        public SessionPhotoArchive.SavedSession? Saved { get; private set; }
        public int AiPhotos { get; private set; }

        public SignedInBooth()
        {
            // Defaults cut down for a fast AI-only run: a one-second countdown, two shots, classic
            // mode off, a fresh temp archive folder and QR sharing off. The device token comes
            // from DeviceTokens so the proxy stub knows it, and Normalize runs after all edits.
            var config = BoothConfiguration.CreateDefault();
            config.Timing.CountdownSeconds = 1;
            config.Session.SessionShotCount = 2;
            config.Session.ClassicModeEnabled = false;
            config.Operational.ArchiveFolder = Directory.CreateTempSubdirectory().FullName;
            config.Operational.QrShareEnabled = false;
            config.Account.DeviceToken = DeviceTokens.Issue("gosc@example.test");
            config.Normalize();
            Controller = new BoothSessionController(new StandInCamera(CameraBackendKind.CanonSdk), new BoothSoundService());
            Controller.SyncFrom(config);
            // Counts each AI photo the controller reports as successful; the unreachable and
            // failing tests expect 0.
            Controller.OnSuccessfulAiPhoto = _ => { AiPhotos++; return Task.CompletedTask; };
            Controller.SessionArchived += (saved, _) => Saved = saved;
            // The style id is read once, before PhaseChanged is hooked, so every style screen gets
            // the first visible library entry.
            var style = Controller.AI.PromptLibrary.VisibleEntries.First().Id;
            Controller.PhaseChanged += state =>
            {
                // Every phase is queued for the asserts; the style and review screens are answered
                // 200 ms later on a continuation, outside the event handler.
                Phases.Enqueue(state.Phase);
                // The guest taps a moment after the screen shows, as in SessionTests.
                if (state.Phase == BoothPhase.ChoosingPrompt)
                    _ = Task.Delay(200).ContinueWith(_ => Controller.SelectPrompt(style));
                else if (state.Phase == BoothPhase.Reviewing)
                    _ = Task.Delay(200).ContinueWith(_ => Controller.AcceptReview());
            };
        }
    }
}

/*
 * Runs BoothSessionController end to end. First with StandInCamera and a short classic session
 * archived to a temporary folder, answering each review through PhaseChanged. Then with
 * DigiCamControlCamera pointed at a closed loopback port. The first must end in Preview with a
 * composed image and archived files, the second in Error with the camera's message.
 */
using SelnoTia.Audio;
using SelnoTia.Cameras.DigiCamControl;
using SelnoTia.Core.Data;
using SelnoTia.Core.Models;
using SelnoTia.Core.Session;
using SelnoTia.Stubs.Camera;

namespace SelnoTia.Tests;

public class SessionTests
{
    [Fact]
    public async Task ClassicSessionShootsReviewsComposesAndArchives()
    {
        var archive = Directory.CreateTempSubdirectory().FullName;
        var config = BoothConfiguration.CreateDefault();
        // One-second countdown, two shots, no AI and no QR share keep the run short and offline.
        config.Timing.CountdownSeconds = 1;
        config.Session.SessionShotCount = 2;
        config.Session.AiModeEnabled = false;
        config.Operational.ArchiveFolder = archive;
        config.Operational.QrShareEnabled = false;
        // The configuration is normalised before SyncFrom hands it to the controller.
        config.Normalize();
        var controller = new BoothSessionController(new StandInCamera(CameraBackendKind.CanonSdk), new BoothSoundService());
        controller.SyncFrom(config);
        var phases = new List<BoothPhase>();
        SessionPhotoArchive.SavedSession? saved = null;
        // The saved session is kept so its files can be checked after the run.
        controller.SessionArchived += (s, _) => saved = s;
        int reviews = 0;
        controller.PhaseChanged += state =>
        {
            phases.Add(state.Phase);
            if (state.Phase != BoothPhase.Reviewing) return;
            // The guest taps a moment after the shot shows: the first is retaken once, then each
            // shot is accepted.
            bool retake = ++reviews == 1;
            // The reply is made 200 ms later on the thread pool, not inside the PhaseChanged
            // handler.
            _ = Task.Delay(200).ContinueWith(_ =>
            {
                if (retake) controller.RetakeReview(); else controller.AcceptReview();
            });
        };

        // A one-minute bound turns a stuck session into a failure rather than a hang.
        await controller.BeginFromStartScreenAsync().WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal(BoothPhase.Preview, controller.CurrentPhase.Phase);
        // Two shots plus one retake give three reviews.
        Assert.Equal(3, reviews);
        Assert.Contains(BoothPhase.Countdown, phases);
        Assert.NotNull(controller.ComposedImage);
        Assert.NotNull(saved);
        Assert.All(saved!.ShareFiles, f => Assert.True(File.Exists(f)));
    }

    [Fact]
    public async Task SessionWithoutDigiCamControlEndsOnErrorWithItsMessage()
    {
        var config = BoothConfiguration.CreateDefault();
        config.Camera.Backend = CameraBackendKind.DigiCamControl;
        config.Camera.DigiCamControlBaseUrl = "http://127.0.0.1:" + CameraTests.ClosedPort();
        // The camera is built from config.Camera, so it uses the same closed address.
        var controller = new BoothSessionController(new DigiCamControlCamera(config.Camera), new BoothSoundService());
        controller.SyncFrom(config);

        // Here digiCamControl is not installed, so the host must give up at once instead of waiting.
        await controller.BeginFromStartScreenAsync().WaitAsync(TimeSpan.FromSeconds(20));

        // The phase error carries the camera's own message, the one CameraTests expects from a
        // direct capture.
        Assert.Equal(BoothPhase.Error, controller.CurrentPhase.Phase);
        Assert.StartsWith("digiCamControl nie odpowiada pod adresem " + config.Camera.DigiCamControlBaseUrl,
            controller.CurrentPhase.ErrorMessage);
    }
}

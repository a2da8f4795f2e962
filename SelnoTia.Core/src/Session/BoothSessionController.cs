/*
 * Runs one photo-booth session: mode choice, countdown and capture, operator review, optional AI
 * prompt choice and background image edits, and the collected shots. SyncFrom copies configuration
 * in, and a start method such as BeginFromStartScreenAsync begins a run. Every phase change goes
 * through SetPhase and the PhaseChanged event. Operator actions such as AcceptReview, SelectPrompt
 * and CancelSession complete TaskCompletionSource fields that the running session is awaiting. AI
 * edits are stored per shot index and collected afterwards; when an edit fails, the stored lab
 * image for that shot is used instead.
 */
using System.Net.Http;
using SelnoTia.Core.AI;
using SelnoTia.Core.Audio;
using SelnoTia.Core.Cameras;
using SelnoTia.Core.Data;
using SelnoTia.Core.Models;
using SelnoTia.Core.Rendering;
using SelnoTia.Core.Timing;

namespace SelnoTia.Core.Session;

public sealed partial class BoothSessionController
{
    /// <summary>
    /// Session-wide source. BeginFromStartScreenAsync replaces it, BeginRunToken reuses it until it
    /// is cancelled, and CancelSession and ResetToAttract cancel it. The countdown's isActive check
    /// also reads it.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// Set up again for each review. AcceptReview, RetakeReview, CancelSession, token cancellation
    /// or the automatic retake after a reject complete it.
    /// </summary>
    private TaskCompletionSource<ReviewChoice>? _reviewTcs;
    /// <summary>
    /// Completed with the chosen prompt text, or with null when the choice is cancelled.
    /// </summary>
    private TaskCompletionSource<string?>? _promptTcs;
    private readonly List<byte[]> _acceptedShots = new();
    private readonly List<byte[]> _aiLabImages = new();
    private readonly List<string> _aiRemoteUrls = new();
    private readonly List<byte[]> _aiArchiveShots = new();
    /// <summary>
    /// Edit tasks keyed by zero-based shot index. AwaitAllAiTasksAsync walks 0..total-1 and counts
    /// a missing key as a failed shot.
    /// </summary>
    private readonly Dictionary<int, Task<FalImageEditResult>> _aiTasksByIndex = new();
    /// <summary>
    /// RunAiEditAsync takes a snapshot of this value when an edit starts. If the value differs when
    /// the edit releases its slot, OnAiShotFinished is not raised for that edit.
    /// </summary>
    private int _aiEpoch;
    private int _runId;
    private byte[]? _pendingReviewShot;

    /// <summary>
    /// Device token sent to the Fal proxy; it is an empty string when the account is not signed in.
    /// </summary>
    private string _proxyToken = "";
    public BoothSessionSettings SessionSettings { get; } = new();
    public BoothTimingSettings Timing { get; } = new();
    public BoothOperationalSettings Operational { get; } = new();
    public BoothAISettings AI { get; } = new();
    public bool IsAiSession { get; private set; }
    public bool UseFalProxy { get; private set; }
    public PhotoTemplate Template { get; set; } = new();
    public ICameraBackend Camera { get; }
    public IBoothSoundService Sounds { get; }
    public BoothPhaseState CurrentPhase { get; private set; } = BoothPhaseState.AttractState;
    public event Action<BoothPhaseState>? PhaseChanged;
    public event Action<byte[]?>? ComposedImageChanged;
    public event Action<byte[]?>? ReviewImageChanged;
    public string? ReviewRejectReason { get; private set; }
    public event Action<SessionPhotoArchive.SavedSession, bool>? SessionArchived;
    public event Action<string>? ShareFileReady;
    public Func<CancellationToken, Task>? OnSuccessfulAiPhoto { get; set; }
    public Func<CancellationToken, Task>? OnProxyCharged { get; set; }
    public Func<CancellationToken, Task<bool>>? HasAiToken { get; set; }

    /// <summary>Raised when an AI photo slot is actually fired to Fal (not just configured).</summary>
    public Action? OnAiShotQueued { get; set; }

    /// <summary>Raised once per AI photo when its background image generation ends (ok or fail).</summary>
    public Action? OnAiShotFinished { get; set; }

    /// <summary>Called when a new session starts - clears leftover AI reservations.</summary>
    public Action? ResetAiShotReservations { get; set; }
    private readonly PreciseCountdown _countdown = new();

    public BoothSessionController(ICameraBackend camera, IBoothSoundService sounds)
    {
        Camera = camera;
        Sounds = sounds;
    }

    /// <summary>
    /// Copies each settings group and clamps it right after assignment, so later code only sees
    /// corrected ranges. The Fal API key is always blanked here.
    /// </summary>
    public void SyncFrom(BoothConfiguration config)
    {
        Timing.CountdownSeconds = config.Timing.CountdownSeconds;
        Timing.MirrorSelfieLikePreview = config.Timing.MirrorSelfieLikePreview;
        Timing.ShutterLagMs = config.Timing.ShutterLagMs;
        Timing.PrefocusLeadMs = config.Timing.PrefocusLeadMs;
        Timing.Clamp();
        SessionSettings.SessionShotCount = config.Session.SessionShotCount;
        SessionSettings.ClassicModeEnabled = config.Session.ClassicModeEnabled;
        SessionSettings.AiModeEnabled = config.Session.AiModeEnabled;
        SessionSettings.Clamp();
        Operational.SoundsEnabled = config.Operational.SoundsEnabled;
        Operational.AutoSaveSessions = config.Operational.AutoSaveSessions;
        Operational.ArchiveFolder = config.Operational.ArchiveFolder;
        Operational.CloudShare = config.Operational.CloudShare;
        Operational.QrShareEnabled = config.Operational.QrShareEnabled;
        Operational.Quality = config.Operational.Quality;
        Operational.QuizLive = config.Operational.QuizLive;
        Operational.DimAfterMinutes = config.Operational.DimAfterMinutes;
        Operational.Clamp();
        AI.IsAIModeEnabled = config.AI.IsAIModeEnabled;
        AI.IsAIOnlyMode = config.AI.IsAIOnlyMode;
        // True only when Account is non-null and signed in, which the null-forgiving access on the
        // next line relies on.
        UseFalProxy = config.Account?.IsSignedIn == true;
        _proxyToken = UseFalProxy ? config.Account!.DeviceToken : "";
        AI.FalApiKey = ""; // klucz Fal tylko w Admin Web; tu używamy proxy
        AI.FalModelId = config.AI.FalModelId;
        AI.PromptLibrary = config.AI.PromptLibrary;
        AI.LastSelectedPromptId = config.AI.LastSelectedPromptId;
        AI.Normalize();
        Template = config.Template;
        Sounds.IsEnabled = Operational.SoundsEnabled;
        // If the shot count is still zero or below after Clamp, the template's shot count is used.
        if (SessionSettings.SessionShotCount <= 0)
            SessionSettings.SessionShotCount = Template.SessionShotCount;
    }

    public double CaptureViewportWidth { get; set; }
    public double CaptureViewportHeight { get; set; }

    public IReadOnlyList<byte[]> AcceptedShots => _acceptedShots;
    public IReadOnlyList<byte[]> AiLabImages => _aiLabImages;
    public IReadOnlyList<string> AiRemoteUrls => _aiRemoteUrls;
    public byte[]? ComposedImage => _composed;
    private byte[]? _composed;
    private SessionPhotoArchive.ShareReservation? _shareSlot;
    /// <summary>The running session's reserved file names; the app names its share job after them.</summary>
    public SessionPhotoArchive.ShareReservation? ShareSlot => _shareSlot;

    /// <summary>
    /// Raises PhaseChanged on the caller's thread on every call, even when the phase is unchanged.
    /// </summary>
    public void SetPhase(BoothPhaseState state)
    {
        CurrentPhase = state;
        PhaseChanged?.Invoke(state);
    }

    /// <summary>
    /// Live view starts only after initialization has finished.
    /// </summary>
    public async Task InitializeCameraAsync(CancellationToken ct = default)
    {
        await Camera.InitializeAsync(ct).ConfigureAwait(false);
        await Camera.StartLiveViewAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Lokalnie od razu Attract → mode; offline → blok AI zostaje, klasyk mimo tego startuje.</summary>
    public async Task BeginFromStartScreenAsync(CancellationToken ct = default)
    {
        // Cancels any earlier run first, so its awaits and edits stop before the new linked source
        // takes over.
        _sessionCts?.Cancel();
        _sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken token = _sessionCts.Token;
        try
        {
            await InitializeCameraAsync(token).ConfigureAwait(false);
            SessionSettings.Clamp();

            // The guest chooses only when the booth is not AI-only and both modes are enabled. The
            // method then returns at ChoosingMode, and StartClassicSessionAsync or
            // StartAiSessionAsync continues the run later.
            bool guestChoosesMode = !AI.IsAIOnlyMode && SessionSettings.ClassicModeEnabled && SessionSettings.AiModeEnabled;
            if (guestChoosesMode)
            {
                SetPhase(new BoothPhaseState(BoothPhase.ChoosingMode));
                return;
            }

            // AI goes first when the booth is AI-only or AI is the only enabled mode. A
            // BoothOfflineException from the AI start falls back to a classic run on the same
            // token.
            if (AI.IsAIOnlyMode || (SessionSettings.AiModeEnabled && !SessionSettings.ClassicModeEnabled))
            {
                try
                {
                    await StartAiSessionAsync(token).ConfigureAwait(false);
                }
                catch (BoothOfflineException)
                {
                    await RunSessionAsync(false, token).ConfigureAwait(false);
                }
            }
            else
            {
                await RunSessionAsync(false, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the UI goes back to mode choice or attract, unless it is already at
            // ChoosingMode or Idle.
            if (CurrentPhase.Phase != BoothPhase.ChoosingMode && CurrentPhase.Phase != BoothPhase.Idle)
                ReturnToModeChoice();
        }
        catch (Exception ex)
        {
            // Any other failure shows the Error phase with the exception message, and the error
            // sound plays best-effort.
            SetPhase(new BoothPhaseState(BoothPhase.Error, ErrorMessage: ex.Message));
            if (Sounds.IsEnabled)
                await PlaySafeAsync(() => Sounds.PlayErrorAsync()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Both modes enabled and not AI-only goes back to ChoosingMode; every other setup goes to
    /// attract.
    /// </summary>
    private void ReturnToModeChoice()
    {
        if (!AI.IsAIOnlyMode && SessionSettings.ClassicModeEnabled && SessionSettings.AiModeEnabled)
            SetPhase(new BoothPhaseState(BoothPhase.ChoosingMode));
        else
            ResetToAttract();
    }

    public Task StartClassicSessionAsync(CancellationToken ct = default) =>
        RunSessionAsync(false, BeginRunToken(ct));

    public async Task StartAiSessionAsync(CancellationToken ct = default)
    {
        var runCt = BeginRunToken(ct);
        // A null HasAiToken skips the check. A false answer sends the guest back without any
        // network probe.
        if (HasAiToken is not null && !await HasAiToken(runCt).ConfigureAwait(false))
        {
            ReturnToModeChoice();
            return;
        }

        using var probe = CancellationTokenSource.CreateLinkedTokenSource(runCt);
        // The probe times out after 15 s through the proxy and 4 s directly. Only a timeout of the
        // probe itself, with the run still live, is turned into BoothOfflineException.
        probe.CancelAfter(TimeSpan.FromSeconds(UseFalProxy ? 15 : 4));
        (bool Ok, string Message) preflight;
        try
        {
            preflight = UseFalProxy
                ? await FalProxyClient.PreflightAsync(_proxyToken, probe.Token).ConfigureAwait(false)
                : await FalQueueClient.PreflightForAISessionAsync(AI.FalApiKey, probe.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new BoothOfflineException();
        }
        catch (OperationCanceledException) when (!runCt.IsCancellationRequested)
        {
            throw new BoothOfflineException();
        }

        // A failed preflight whose message looks like a network problem counts as offline. Any
        // other failure surfaces as an error with Fal's message.
        if (!preflight.Ok)
        {
            if (IsOfflineMessage(preflight.Message))
                throw new BoothOfflineException();
            throw new InvalidOperationException(preflight.Message);
        }

        await RunSessionAsync(true, runCt).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: after CancelSession the old source is cancelled, so a fresh one is made. Otherwise
    /// the source created by BeginFromStartScreenAsync is reused, and ResetToAttract still reaches
    /// this run.
    /// </summary>
    private CancellationToken BeginRunToken(CancellationToken ct)
    {
        if (_sessionCts is null || _sessionCts.IsCancellationRequested)
        {
            _sessionCts?.Dispose();
            _sessionCts = new CancellationTokenSource();
        }
        // The caller's token is linked in, not disposed with the call, so edits still running
        // after an error stay cancellable through the session's own source.
        return CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token, ct).Token;
    }

    /// <summary>
    /// Once the token is cancelled, any other exception, such as a capture aborted mid-flight, is
    /// rethrown as OperationCanceledException. Callers then treat it as cancellation, not as an
    /// error.
    /// </summary>
    public async Task RunSessionAsync(bool isAi, CancellationToken ct)
    {
        try
        {
            await RunSessionCoreAsync(isAi, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ct.IsCancellationRequested && ex is not OperationCanceledException)
        {
            throw new OperationCanceledException(ct);
        }
    }

    /// <summary>
    /// Swallows every exception from the sound call so audio never breaks a session.
    /// </summary>
    private static async Task PlaySafeAsync(Func<Task> play)
    {
        try { await play().ConfigureAwait(false); }
        catch { /* non-critical */ }
    }

    // --- AI prompt selection -----------------------------------------------

    public void SelectPrompt(Guid promptId)
    {
        // The id is stored even when no entry matches, but only a found entry completes the wait.
        AI.LastSelectedPromptId = promptId;
        var entry = AI.PromptLibrary.Entries.FirstOrDefault(e => e.Id == promptId);
        if (entry is not null)
            _promptTcs?.TrySetResult(entry.Prompt);
    }

    public void SubmitCustomPrompt(string prompt)
    {
        // Whitespace-only input is ignored, and the prompt wait continues.
        string trimmed = prompt.Trim();
        if (!string.IsNullOrEmpty(trimmed))
            _promptTcs?.TrySetResult(trimmed);
    }

    public void CancelPromptSelection()
    {
        _promptTcs?.TrySetResult(null);
    }

    /// <summary>
    /// With exactly one visible entry its prompt is used without showing ChoosingPrompt. With zero
    /// or several entries the picker is shown, using a one-based shot index.
    /// </summary>
    private async Task<string?> WaitForPromptSelectionAsync(int index, int total, CancellationToken ct)
    {
        var visible = AI.PromptLibrary.VisibleEntries.ToList();
        if (visible.Count == 1)
            return visible[0].Prompt;

        SetPhase(new BoothPhaseState(BoothPhase.ChoosingPrompt, ShotIndex: index + 1, ShotTotal: total));
        _promptTcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation resolves the wait to null instead of throwing.
        ct.Register(() => _promptTcs.TrySetResult(null));
        return await _promptTcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the edit on the thread pool and returns its task. The shot slot is released once: when
    /// Fal accepts the job, when the proxy charge callback runs, or in the finally block, whichever
    /// comes first.
    /// </summary>
    private Task<FalImageEditResult> RunAiEditAsync(int index, int total, byte[] raw, string prompt, CancellationToken ct)
    {
        int epoch = Volatile.Read(ref _aiEpoch);
        return Task.Run(async () =>
        {
            int released = 0;
            void ReleaseAiShotSlot()
            {
                // Interlocked makes the release happen at most once, although both the accept
                // callback and the finally block call it.
                if (Interlocked.Exchange(ref released, 1) != 0)
                    return;
                if (Volatile.Read(ref _aiEpoch) != epoch)
                    return;
                OnAiShotFinished?.Invoke();
            }
            async Task ReleaseAiShotSlotAsync()
            {
                // The charge callback runs with CancellationToken.None so a session cancel cannot
                // skip it. Its failures are logged and then the slot is released.
                if (OnProxyCharged is not null)
                {
                    try
                    {
                        await OnProxyCharged(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        BoothAppLog.Write("OnProxyCharged", ex);
                    }
                }
                ReleaseAiShotSlot();
            }
            void FalProgress(string status)
            {
                // Only the last shot reports progress. Example: with total 3, index 2 shows
                // AiFinishing 3/3, and indexes 0 and 1 stay silent.
                if (index < total - 1) return;
                SetPhase(new BoothPhaseState(BoothPhase.AiFinishing, null, index + 1, total, null, status));
            }
            void Progress(string status)
            {
                if (index < total - 1) return;
                SetPhase(new BoothPhaseState(BoothPhase.AiFinishing, null, index + 1, total, null, status));
            }
            try
            {
                byte[] uploadReady = BoothImageProcessing.PrepareJpegForFalUpload(raw, Template);
                var started = DateTime.UtcNow;
                FalImageEditResult remote;
                if (UseFalProxy)
                {
                    var proxy = new FalProxyClient(_proxyToken, AI.FalModelId);
                    remote = await proxy.RunImageEditAsync(
                            uploadReady,
                            prompt,
                            FalProgress,
                            () => ReleaseAiShotSlotAsync(),
                            ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    var queue = new FalQueueClient(AI.FalApiKey, AI.FalModelId);
                    remote = await queue.RunImageEditAsync(
                            uploadReady, prompt, Template, Progress, ct,
                            onAccepted: () =>
                            {
                                ReleaseAiShotSlot();
                                return Task.CompletedTask;
                            })
                        .ConfigureAwait(false);
                }

                // Only successful edits are timed, in seconds from just before the upload.
                BoothFalTiming.RecordSuccess((DateTime.UtcNow - started).TotalSeconds);
                return remote;
            }
            finally
            {
                // Releases the slot on success, failure or cancellation alike; the once-only guard
                // turns a repeat into a no-op.
                ReleaseAiShotSlot();
            }
        });
    }

    /// <summary>
    /// Collects results in index order and keeps only the first error message. Example: total 3,
    /// shot 1 fails and has a lab image. Accepted becomes [ai0, lab1, ai2], archive becomes [ai0,
    /// empty, ai2], URLs become [u0, "", u2], and failures is 1.
    /// </summary>
    private async Task AwaitAllAiTasksAsync(int total, CancellationToken ct)
    {
        if (CurrentPhase.Phase != BoothPhase.AiFinishing)
            SetPhase(new BoothPhaseState(BoothPhase.AiFinishing, null, null, total, null, ""));

        string? firstError = null;
        int failures = 0;

        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();

            byte[]? aiJpeg = null;
            string remote = "";

            // A task that returns no bytes, a task that throws, and a missing task all count as
            // failures.
            if (_aiTasksByIndex.TryGetValue(i, out var task))
            {
                try
                {
                    var result = await task.ConfigureAwait(false);
                    if (result.JpegBytes is { Length: > 0 } bytes)
                    {
                        aiJpeg = BoothImageProcessing.NormalizeFalResult(bytes, Template);
                        remote = result.RemoteUrl;
                    }
                    else if (firstError is null)
                        firstError = $"Zdjęcie {i + 1}: Fal nie oddał pliku.";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the session token propagates. Other cancellations, such
                    // as request timeouts, fall through to the next catch as ordinary failures.
                    throw;
                }
                catch (Exception ex)
                {
                    if (firstError is null) firstError = $"Zdjęcie {i + 1}: {ex.Message}";
                }
            }
            else if (firstError is null)
            {
                firstError = $"Nie uruchomiono obróbki AI dla zdjęcia {i + 1}.";
            }

            if (aiJpeg is not null)
            {
                _acceptedShots.Add(aiJpeg);
                _aiArchiveShots.Add(aiJpeg);
                _aiRemoteUrls.Add(remote);
                await PublishShareFileAsync(i, total, aiJpeg, ai: true, ct).ConfigureAwait(false);
            }
            else
            {
                failures++;
                // Without a non-empty lab image, nothing is added for this index, so later entries
                // move up.
                if (i < _aiLabImages.Count && _aiLabImages[i].Length > 0)
                {
                    _acceptedShots.Add(_aiLabImages[i]);
                    _aiArchiveShots.Add([]);
                    _aiRemoteUrls.Add("");
                    // no share upload for the raw fallback photo
                }
            }
        }

        if (failures > 0)
        {
            DebugSessionLog.Write("A", "BoothSessionController.cs:aiFallback",
                "ai shots replaced by raw",
                "{\"failed\":" + failures.ToString() + ",\"total\":" + total.ToString() + "}");
            FalLog($"{failures}/{total} zdjęć bez AI, zostaje zdjęcie z aparatu: {firstError}");
        }

        // When every shot failed, the session is no longer treated as an AI session.
        if (failures == total) IsAiSession = false;

        // Throws only when no shot at all was collected, neither an AI result nor a fallback.
        if (_acceptedShots.Count == 0)
            throw new InvalidOperationException(firstError ?? "Brak zdjęć z tej sesji.");
    }

    /// <summary>%LOCALAPPDATA%\SelnoTia\fal.log — operator evidence when Fal went dark.</summary>
    private static void FalLog(string line)
    {
        // Appends one timestamped line to fal.log under LocalApplicationData, creating the folder
        // first. Any file error is swallowed.
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelnoTia");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "fal.log"),
                $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch
        {
            /* diagnostics only — a full disk must not kill the session */
        }
    }

    /// <summary>
    /// Awaits the background Fal results started so far and publishes those
    /// that returned an image.
    /// </summary>
    private async Task ConsumeStartedAiTasksAsync(CancellationToken ct)
    {
        // Iterates a sorted copy of the keys and looks each one up again. Unlike
        // AwaitAllAiTasksAsync, it adds nothing for failed edits and leaves _aiArchiveShots
        // unchanged.
        foreach (int idx in _aiTasksByIndex.Keys.OrderBy(key => key).ToList())
        {
            if (!_aiTasksByIndex.TryGetValue(idx, out var task)) continue;
            try
            {
                var result = await task.ConfigureAwait(false);
                if (result.JpegBytes is not { Length: > 0 } bytes) continue;

                var jpeg = BoothImageProcessing.NormalizeFalResult(bytes, Template);
                _acceptedShots.Add(jpeg);
                _aiRemoteUrls.Add(result.RemoteUrl);
                // The number of started tasks, not the planned shot count, is passed as the total
                // for the share file name.
                await PublishShareFileAsync(idx, _aiTasksByIndex.Count, jpeg, ai: true, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                /* best-effort; the normal AI photo status shows loading failures */
            }
        }
    }

    private async Task<bool> RunCountdownAndCaptureAsync(int index, int total, CancellationToken ct)
    {
        Task<byte[]>? captureTask = null;
        // The countdown issues the capture from onCommandSent, so the camera command goes out
        // during the countdown rather than after it. A false return means the countdown did not
        // complete, for example after a session cancel.
        var countdown = await _countdown.RunAsync(Timing, Camera, Sounds,
            onTickAsync: tick =>
            {
                SetPhase(new BoothPhaseState(BoothPhase.Countdown, tick, index + 1, total));
                return Task.CompletedTask;
            },
            isActive: () => _sessionCts?.IsCancellationRequested == false,
            onCommandSent: () => captureTask = Camera.CapturePhotoAsync(ct),
            cancellationToken: ct).ConfigureAwait(false);
        if (!countdown.Completed)
        {
            return false;
        }

        SetPhase(new BoothPhaseState(BoothPhase.Processing, ShotIndex: index + 1, ShotTotal: total));
        if (Sounds.IsEnabled)
            _ = PlaySafeAsync(() => Sounds.PlayShutterAsync());

        byte[] raw;
        // If the countdown never sent the command, the photo is captured now.
        if (captureTask is not null)
            raw = await captureTask.ConfigureAwait(false);
        else
            raw = await Camera.CapturePhotoAsync(ct).ConfigureAwait(false);

        // The software mirror is applied only when a mirror is wanted and the camera does not
        // already mirror. Example: QuatadexWvimec with mirroring on is left as is. Another camera
        // with mirroring on is flipped. With mirroring off nothing is flipped.
        bool cameraMirrors = Camera.Kind == CameraBackendKind.QuatadexWvimec
            && Timing.MirrorSelfieLikePreview;
        raw = TemplateRenderer.MirrorJpegIfNeeded(raw, Timing.MirrorSelfieLikePreview && !cameraMirrors);
        // force exact composition BEFORE review
        raw = BoothImageProcessing.NormalizeForReviewCapture(raw, Template);
        // A non-null RejectReason marks the shot as unusable; review then blocks Accept and
        // retakes automatically.
        var quality = BoothCaptureQuality.AssessJpeg(raw, Operational.Quality);
        ReviewRejectReason = quality.RejectReason;
        // The shot is stored before the review event and phase change, so handlers already see it.
        _pendingReviewShot = raw;
        ReviewImageChanged?.Invoke(raw);
        SetPhase(new BoothPhaseState(
            BoothPhase.Reviewing,
            ShotIndex: index + 1,
            ShotTotal: total));
        return true;
    }

    /// <summary>
    /// Operator-gated review: Akceptuj / Nowe.
    /// </summary>
    public void AcceptReview()
    {
        // Accept is ignored while a reject reason is set; the automatic retake decides instead.
        if (ReviewRejectReason is not null)
            return;
        _reviewTcs?.TrySetResult(ReviewChoice.Accept);
    }

    public void RetakeReview()
    {
        _reviewTcs?.TrySetResult(ReviewChoice.Retake);
    }

    /// <summary>Operator withdraws mid-session.</summary>
    public void CancelSession()
    {
        // Pending waits are resolved first so they end with Cancelled or null. The token is
        // cancelled next, and then the UI moves back.
        _reviewTcs?.TrySetResult(ReviewChoice.Cancelled);
        _promptTcs?.TrySetResult(null);
        _sessionCts?.Cancel();
        ReturnToModeChoice();
    }

    private async Task<ReviewChoice> WaitForReviewAsync(CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the session's continuation from running inline
        // inside the UI handler that calls TrySetResult.
        _reviewTcs = new TaskCompletionSource<ReviewChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        ct.Register(() => _reviewTcs.TrySetResult(ReviewChoice.Cancelled));
        if (ReviewRejectReason is not null)
            _ = AutoRetakeAfterRejectAsync(_reviewTcs, ct);
        var choice = await _reviewTcs.Task.ConfigureAwait(false);
        // The reason is cleared after any choice, so the next capture starts clean.
        ReviewRejectReason = null;
        return choice;
    }

    private static async Task AutoRetakeAfterRejectAsync(TaskCompletionSource<ReviewChoice> tcs, CancellationToken ct)
    {
        try
        {
            // Reject popup shows ~3.6s — the photo session does not wait for a tap.
            await Task.Delay(TimeSpan.FromSeconds(3.6), ct).ConfigureAwait(false);
            // TrySetResult does nothing if the operator or a cancel already decided.
            tcs.TrySetResult(ReviewChoice.Retake);
        }
        catch (OperationCanceledException)
        {
            tcs.TrySetResult(ReviewChoice.Cancelled);
        }
    }

    /// <summary>
    /// Udostępnienie po każdym zdjęciu (AI: zaraz po generacji, nie po wydruku).
    /// </summary>
    private async Task PublishShareFileAsync(int index, int total, byte[] jpeg, bool ai, CancellationToken ct)
    {
        // Does nothing when no share reservation exists or the image is empty.
        if (_shareSlot is not { } reservation || jpeg.Length == 0) return;
        try
        {
            // The file name comes from the reservation, the shot position and the ai flag.
            string name = SessionPhotoArchive.ShotFileName(reservation, index, total, ai);
            string url = await SessionPhotoArchive.WriteShareFileAsync(reservation, name, jpeg, ct).ConfigureAwait(false);
            // Subscribers receive the location returned by WriteShareFileAsync.
            ShareFileReady?.Invoke(url);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            /* udostępnienie nie może zatrzymać ani wydruku, ani kolejnego zdjęcia */
        }
    }

    /// <summary>
    /// Case-insensitive substring match against a fixed list of timeout, network and cancellation
    /// phrases. An empty or whitespace message is never treated as offline.
    /// </summary>
    private static bool IsOfflineMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        string m = message.ToLowerInvariant();
        return m.Contains("timeout") || m.Contains("timed out") || m.Contains("upłynął")
            || m.Contains("nazwa hosta") || m.Contains("name or service")
            || m.Contains("sieci") || m.Contains("internet") || m.Contains("network") || m.Contains("connection")
            || m.Contains("połączen") || m.Contains("unreachable") || m.Contains("no such host")
            || m.Contains("offline") || m.Contains("canceled") || m.Contains("anulow")
            || m.Contains("sending the request");
    }

    public void ResetToAttract()
    {
        // Cancels the run before clearing its state, so an in-flight step stops before its lists
        // and events are reset.
        _sessionCts?.Cancel();
        IsAiSession = false;
        ClearSessionShots();
        _shareSlot = null;
        ReviewRejectReason = null;
        // Null tells listeners to drop the review image and the composed image.
        ReviewImageChanged?.Invoke(null);
        ComposedImageChanged?.Invoke(null);
        SetPhase(BoothPhaseState.AttractState);
    }

    /// <summary>Forgets the last session's shots, AI edits and strip; a new run and the reset both start here.</summary>
    private void ClearSessionShots()
    {
        // Clearing the task map only drops the stored tasks. Edits still running stop through the
        // session token.
        _acceptedShots.Clear();
        _aiLabImages.Clear();
        _aiRemoteUrls.Clear();
        _aiArchiveShots.Clear();
        _aiTasksByIndex.Clear();
        _composed = null;
        _pendingReviewShot = null;
    }

    /// <summary>
    /// Cancelled also covers token cancellation and CancelSession, not just an operator button.
    /// </summary>
    private enum ReviewChoice { Accept, Retake, Cancelled }
}

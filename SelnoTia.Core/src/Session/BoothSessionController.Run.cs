/*
 * Runs one photo session through to the finished strip. For each shot it waits for a style prompt
 * in AI mode, then counts down and captures, repeating until the guest accepts the shot or
 * cancels. A plain shot is published for sharing at once. An AI shot starts an edit task that runs
 * while the next photos are taken, and those tasks are awaited after the loop. The strip is then
 * composed and shown as Preview, and it is archived under names reserved at the start when
 * auto-save is on.
 */
using SelnoTia.Core.Data;
using SelnoTia.Core.Rendering;

namespace SelnoTia.Core.Session;

public sealed partial class BoothSessionController
{
    /// <summary>One session: shots (with style choice and review), AI results, strip, archive.</summary>
    private async Task RunSessionCoreAsync(bool isAi, CancellationToken ct)
    {
        _runId++;
        // A new epoch keeps edits of an earlier run from releasing this run's token slots.
        Interlocked.Increment(ref _aiEpoch);
        ResetAiShotReservations?.Invoke();
        ClearSessionShots();
        IsAiSession = isAi;
        // File names are reserved up front so each shot can be shared before the session is saved.
        _shareSlot = Operational.AutoSaveSessions || Operational.QrShareEnabled
            ? SessionPhotoArchive.Reserve(Operational.ArchiveFolder)
            : null;

        // Max keeps at least one shot when the setting is 0 or negative.
        int total = Math.Max(1, SessionSettings.SessionShotCount);
        bool leftStyleChoice = false;
        for (int i = 0; i < total; i++)
        {
            string? prompt = null;
            if (isAi)
            {
                prompt = await WaitForPromptSelectionAsync(i, total, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // A null prompt means the guest left the style choice. The loop stops there, and
                // shots already taken are kept.
                if (prompt is null)
                {
                    leftStyleChoice = true;
                    break;
                }
            }

            ReviewChoice choice;
            do
            {
                // A failed capture or a Cancelled review ends the session as cancelled. Retake
                // repeats the countdown and capture for the same index i.
                if (!await RunCountdownAndCaptureAsync(i, total, ct).ConfigureAwait(false))
                    throw new OperationCanceledException(ct);
                choice = await WaitForReviewAsync(ct).ConfigureAwait(false);
                if (choice == ReviewChoice.Cancelled)
                    throw new OperationCanceledException(ct);
            }
            while (choice == ReviewChoice.Retake);

            byte[] shot = _pendingReviewShot!;
            // The review step leaves the accepted shot in this field, and it is cleared once the
            // shot has been taken over.
            _pendingReviewShot = null;
            if (isAi)
            {
                _aiLabImages.Add(shot);
                OnAiShotQueued?.Invoke();
                // The edit is not awaited here, so the guest can take the next photo while it
                // runs. Tasks are stored by shot index.
                _aiTasksByIndex[i] = RunAiEditAsync(i, total, shot, prompt!, ct);
            }
            else
            {
                _acceptedShots.Add(shot);
                await PublishShareFileAsync(i, total, shot, ai: false, ct).ConfigureAwait(false);
            }
        }

        if (isAi)
        {
            // Leaving before any AI shot was taken returns to mode choice, with nothing composed
            // or saved.
            if (leftStyleChoice && _aiTasksByIndex.Count == 0)
            {
                ReturnToModeChoice();
                return;
            }

            int aiPhotos;
            if (leftStyleChoice)
            {
                await ConsumeStartedAiTasksAsync(ct).ConfigureAwait(false);
                aiPhotos = _acceptedShots.Count;
            }
            else
            {
                await AwaitAllAiTasksAsync(total, ct).ConfigureAwait(false);
                // Only non-empty results are counted. For example, 3 shots with one empty result
                // give 2.
                aiPhotos = _aiArchiveShots.Count(jpeg => jpeg.Length > 0);
            }

            // The handler is awaited once for each successful AI photo, one after another.
            for (int i = 0; i < aiPhotos && OnSuccessfulAiPhoto is not null; i++)
                await OnSuccessfulAiPhoto(ct).ConfigureAwait(false);
        }

        _composed = TemplateRenderer.ComposeStrip(Template, _acceptedShots);
        ComposedImageChanged?.Invoke(_composed);
        SetPhase(new BoothPhaseState(BoothPhase.Preview));
        if (Sounds.IsEnabled)
            _ = PlaySafeAsync(() => Sounds.PlaySuccessAsync());

        // The preview is already on screen, so a slow or failing save never delays it.
        if (!Operational.AutoSaveSessions)
            return;
        try
        {
            // AI sessions also pass the camera originals as cameraRaws.
            var saved = IsAiSession
                ? await SessionPhotoArchive.SaveAsync(Operational.ArchiveFolder, _composed, _aiArchiveShots, ct,
                    shotsAreAi: true, reserved: _shareSlot, cameraRaws: _aiLabImages).ConfigureAwait(false)
                : await SessionPhotoArchive.SaveAsync(Operational.ArchiveFolder, _composed, _acceptedShots, ct,
                    reserved: _shareSlot).ConfigureAwait(false);
            // A null result raises no SessionArchived event.
            if (saved is not null)
                SessionArchived?.Invoke(saved, IsAiSession);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A full or locked disk must not take the finished strip off the screen.
            BoothAppLog.Write("SessionArchive", ex);
        }
    }
}

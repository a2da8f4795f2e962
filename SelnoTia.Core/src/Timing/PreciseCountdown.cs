using System.Diagnostics;
using SelnoTia.Core.Audio;
using SelnoTia.Core.Cameras;
using SelnoTia.Core.Models;

namespace SelnoTia.Core.Timing;

/// <summary>
/// Odliczanie liczone od absolutnego czasu startu: każdy krok czeka „do wyznaczonej
/// chwili" (a nie sumuje kolejnych opóźnień), więc błędy się nie kumulują. Komendę
/// spustu wysyłamy o opóźnienie migawki wcześniej, by moment zdjęcia
/// wypadł dokładnie na FlashAt.
/// </summary>
public sealed class PreciseCountdown
{
    public sealed record Result(bool Completed, DateTimeOffset FlashAt, DateTimeOffset CommandSentAt);

    public async Task<Result> RunAsync(
        BoothTimingSettings timing,
        ICameraBackend camera,
        IBoothSoundService sounds,
        Func<int, Task> onTickAsync,
        Func<bool> isActive,
        Action? onCommandSent = null,
        CancellationToken cancellationToken = default)
    {
        // Clamp runs first so every derived time below uses corrected settings.
        timing.Clamp();
        var ticks = BoothTimingSettings.CountdownTicks(timing.CountdownSeconds);
        var tickDuration = TimeSpan.FromSeconds(1);
        // A positive configured lag wins; zero or negative falls back to the camera's own
        // estimate.
        var lag = TimeSpan.FromMilliseconds(
            timing.ShutterLagMs > 0 ? timing.ShutterLagMs : camera.EstimatedShutterLagMs);

        // The stopwatch is monotonic and only drives the prefocus check; step deadlines use
        // wall-clock UTC against countdownStart.
        var sw = Stopwatch.StartNew();
        var countdownStart = DateTimeOffset.UtcNow;
        var flashAt = countdownStart + TimeSpan.FromSeconds(timing.CountdownSeconds);
        // zdjęcie ma wypaść w FlashAt (start odliczania + countdown) — komendę
        // wyzwolenia wysyłamy więc shutter-lag wcześniej
        var commandAt = flashAt - lag;
        // preostrzenie startuje PrefocusLeadMs (domyślnie 2,2 s) przed zdjęciem,
        // żeby do spustu obraz był ostry i stabilny
        var prefocusAt = TimeSpan.FromSeconds(timing.CountdownSeconds) - TimeSpan.FromMilliseconds(timing.PrefocusLeadMs <= 0 ? 2200 : timing.PrefocusLeadMs);
        // With a countdown shorter than the lead, e.g. 2 s against 2200 ms, prefocus starts
        // immediately rather than at a negative offset.
        if (prefocusAt < TimeSpan.Zero) prefocusAt = TimeSpan.Zero;
        var prefocusScheduled = false;

        DateTimeOffset commandSentAt = default;
        foreach (var tick in ticks)
        {
            if (!isActive()) return new Result(false, flashAt, commandSentAt);

            // gdy nadejdzie chwila preostrzenia, uruchamiamy je raz
            if (!prefocusScheduled && sw.Elapsed >= prefocusAt)
            {
                prefocusScheduled = true;
                // Not awaited, so a slow or failing focus cannot delay ticks or the shutter
                // command.
                _ = PrefocusQuietAsync(camera, cancellationToken); // w tle (nie hamuje odliczania/spustu)
            }

            await onTickAsync(tick).ConfigureAwait(false);

            if (sounds.IsEnabled)
            {
                // dźwięk kroku odliczania
                try { await sounds.PlayCountdownTickAsync(tick, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return new Result(false, flashAt, commandSentAt); }
                catch { /* dźwięk nie może przerwać odliczania */ }
            }

            // The last tick never waits to its step end; it waits only until commandAt, so the
            // shutter command goes out lag before FlashAt.
            if (tick == 1)
            {
                // ostatni krok: czekamy do chwili wysłania komendy (FlashAt minus opóźnienie migawki)
                var remainingUntilCommand = commandAt - DateTimeOffset.UtcNow;
                // When lag exceeds the remaining time the command is sent at once, late relative
                // to FlashAt.
                if (remainingUntilCommand > TimeSpan.Zero &&
                    !await DelayUnlessCancelled(remainingUntilCommand, cancellationToken).ConfigureAwait(false))
                {
                    return new Result(false, flashAt, commandSentAt);
                }

                if (!isActive() || cancellationToken.IsCancellationRequested)
                {
                    return new Result(false, flashAt, commandSentAt);
                }

                // Recorded only here; every early return carries the default value, meaning no
                // command was sent.
                commandSentAt = DateTimeOffset.UtcNow;
                onCommandSent?.Invoke();
                break;
            }

            // czeka do absolutnego czasu zakończenia kroku
            var stepEnd = countdownStart + tickDuration * (timing.CountdownSeconds - tick + 1);
            var remaining = stepEnd - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero &&
                !await DelayUnlessCancelled(remaining, cancellationToken).ConfigureAwait(false))
            {
                return new Result(false, flashAt, commandSentAt);
            }
        }

        if (!isActive() || cancellationToken.IsCancellationRequested)
        {
            return new Result(false, flashAt, commandSentAt);
        }

        // czekaj do ustalonego FlashAt
        var remainingUntilFlash = flashAt - DateTimeOffset.UtcNow;
        // After the command, waits out the shutter lag so Completed is reported only at FlashAt.
        if (remainingUntilFlash > TimeSpan.Zero &&
            !await DelayUnlessCancelled(remainingUntilFlash, cancellationToken).ConfigureAwait(false))
        {
            return new Result(false, flashAt, commandSentAt);
        }

        return new Result(true, flashAt, commandSentAt);
    }

    /// <summary>
    /// Turns cancellation into false so callers can return a non-completed result instead of
    /// throwing.
    /// </summary>
    private static async Task<bool> DelayUnlessCancelled(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private static async Task PrefocusQuietAsync(ICameraBackend camera, CancellationToken cancellationToken)
    {
        try { await camera.PrefocusAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* przerwane — nieistotne */ }
        catch { /* błąd preostrzenia nie przerywa odliczania ani zdjęcia */ }
    }
}

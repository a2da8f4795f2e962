/*
 * Plays short WAV cues for a photo-booth flow without blocking the caller. Each public method
 * picks a path relative to the app's base directory and passes it to PlayFileAsync. That method
 * reads the file once into a process-wide cache, then plays the bytes on a thread-pool task with
 * its own output device. Errors are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelnoTia.Core.Audio;
using NAudio.Wave;

namespace SelnoTia.Audio;

/// <summary>
/// Non-blocking audio cues played from bundled WAV files.
/// Each cue opens, plays and disposes its own WaveOut on a background thread.
/// </summary>
public sealed class BoothSoundService : IBoothSoundService
{
    /// <summary>
    /// Keys compare case-insensitively. A null value means the file was missing or unreadable, and
    /// that null stays cached, so the path is not checked on disk again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new(StringComparer.OrdinalIgnoreCase);

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Ticks 3, 2 and 1 each have their own cue. Any other value, such as 0 or 5, falls back to the
    /// tick-2 sound.
    /// </summary>
    public Task PlayCountdownTickAsync(int tick, CancellationToken cancellationToken = default) =>
        PlayFileAsync(tick switch
        {
            3 => "Assets/Sounds/countdown_3.wav",
            2 => "Assets/Sounds/countdown_2.wav",
            1 => "Assets/Sounds/countdown_1.wav",
            _ => "Assets/Sounds/countdown_2.wav",
        }, cancellationToken);

    public Task PlayShutterAsync(CancellationToken cancellationToken = default) =>
        PlayFileAsync("Assets/Sounds/shutter.wav", cancellationToken);

    public Task PlaySuccessAsync(CancellationToken cancellationToken = default) =>
        PlayFileAsync("Assets/Sounds/success.wav", cancellationToken);

    public Task PlayPrintAsync(CancellationToken cancellationToken = default) =>
        PlayFileAsync("Assets/Sounds/print.wav", cancellationToken);

    public Task PlayErrorAsync(CancellationToken cancellationToken = default) =>
        PlayFileAsync("Assets/Sounds/error.wav", cancellationToken);

    public Task PlayTapAsync(CancellationToken cancellationToken = default)
    {
        // The caller's token is not passed on, so the tap plays to its end. The returned task
        // completes at once, not when playback finishes.
        _ = PlayFileAsync("Assets/Sounds/tap.wav", CancellationToken.None);
        return Task.CompletedTask;
    }

    private static byte[]? Load(string relativePath) =>
        Cache.GetOrAdd(relativePath, rel =>
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, rel);
                return File.Exists(path) ? File.ReadAllBytes(path) : null!;
            }
            catch
            {
                return null!;
            }
        });

    private static Task PlayFileAsync(string relativePath, CancellationToken ct)
    {
        var bytes = Load(relativePath);
        // A missing file or an already-cancelled token returns a completed task without starting
        // any background work.
        if (bytes is null || ct.IsCancellationRequested)
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            try
            {
                using var ms = new MemoryStream(bytes, writable: false);
                using var reader = new WaveFileReader(ms);
                using var output = new WaveOutEvent { DesiredLatency = 80 };
                output.Init(reader);
                output.Play();
                // Polls every 15 ms, so a cancellation stops playback within roughly one poll.
                while (output.PlaybackState == PlaybackState.Playing)
                {
                    if (ct.IsCancellationRequested)
                    {
                        output.Stop();
                        break;
                    }

                    Thread.Sleep(15);
                }
            }
            catch
            {
                // Audio is best-effort; never let it break the photo-booth flow.
            }
        });
    }
}

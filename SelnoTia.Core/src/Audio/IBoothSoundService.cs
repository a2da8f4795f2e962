/*
 * Defines the session's sound cues as awaitable, cancellable calls. IsEnabled is a switch that
 * callers check before playing a cue, as the session controller does for the success sound.
 */
namespace SelnoTia.Core.Audio;

/// <summary>Sound cues of the session; the app plays them through SelnoTia.Audio.</summary>
public interface IBoothSoundService
{
    bool IsEnabled { get; set; }

    Task PlayCountdownTickAsync(int tick, CancellationToken cancellationToken = default);

    Task PlayShutterAsync(CancellationToken cancellationToken = default);

    Task PlaySuccessAsync(CancellationToken cancellationToken = default);

    Task PlayPrintAsync(CancellationToken cancellationToken = default);

    Task PlayErrorAsync(CancellationToken cancellationToken = default);

    Task PlayTapAsync(CancellationToken cancellationToken = default);
}

using SelnoTia.Core.Models;

namespace SelnoTia.Core.Cameras;

/// <summary>A camera the booth shoots through, chosen by BoothCameraSettings.Backend.</summary>
public interface ICameraBackend : IDisposable
{
    CameraBackendKind Kind { get; }

    /// <summary>Time from the shutter command to the exposure, used when no lag is configured.</summary>
    int EstimatedShutterLagMs { get; }

    /// <summary>Each live-view frame as JPEG bytes.</summary>
    event Action<byte[]>? LiveViewFrame;

    Task InitializeAsync(CancellationToken ct = default);

    Task StartLiveViewAsync(CancellationToken ct = default);

    /// <summary>Stops live view while the booth is dimmed; StartLiveViewAsync resumes it.</summary>
    Task ParkLiveViewAsync(CancellationToken ct = default);

    Task PrefocusAsync(CancellationToken ct = default);

    /// <summary>Takes a photo and returns it as JPEG bytes.</summary>
    Task<byte[]> CapturePhotoAsync(CancellationToken ct = default);
}

// Stand-in for the camera devices that cannot be driven here (Canon over its SDK, webcams,
// Quatadex Wvimec): it draws each live-view frame and photo itself. Not a camera driver.
using SelnoTia.Core.Cameras;
using SelnoTia.Core.Models;
using SkiaSharp;

namespace SelnoTia.Stubs.Camera;

public sealed class StandInCamera(CameraBackendKind kind) : ICameraBackend
{
    private CancellationTokenSource? _liveView;
    private int _shots;

    public CameraBackendKind Kind { get; } = kind;

    public int EstimatedShutterLagMs => 50;

    public event Action<byte[]>? LiveViewFrame;

    public Task InitializeAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task StartLiveViewAsync(CancellationToken ct = default)
    {
        if (_liveView is not null) return Task.CompletedTask;
        var cts = _liveView = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // About ten frames a second, like a camera's live view over USB.
            while (!cts.IsCancellationRequested)
            {
                LiveViewFrame?.Invoke(Draw(640, 426, Kind + " LIVE " + DateTime.Now.ToString("HH:mm:ss.f"), _shots));
                try { await Task.Delay(100, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        });
        return Task.CompletedTask;
    }

    public Task ParkLiveViewAsync(CancellationToken ct = default)
    {
        _liveView?.Cancel();
        _liveView = null;
        return Task.CompletedTask;
    }

    public Task PrefocusAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<byte[]> CapturePhotoAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        int shot = Interlocked.Increment(ref _shots);
        return Task.FromResult(Draw(1800, 1200, $"{Kind} #{shot} {DateTime.Now:HH:mm:ss.fff}", shot));
    }

    public void Dispose() => ParkLiveViewAsync();

    /// <summary>A drawn photo; the digiCamControl stand-in draws its frames with it too.</summary>
    public static byte[] Draw(int width, int height, string text, int hue)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        // A fine checkerboard gives the booth's sharpness check edges to find; the hue moves
        // with each shot so two photos differ in colour as well as in text.
        canvas.Clear(SKColor.FromHsv(hue * 47 % 360, 35, 80));
        using var dark = new SKPaint { Color = SKColor.FromHsv(hue * 47 % 360, 50, 10) };
        int cell = Math.Max(4, width / 36);
        for (int y = 0; y < height; y += cell)
            for (int x = (y / cell % 2) * cell; x < width; x += 2 * cell)
                canvas.DrawRect(x, y, cell, cell, dark);
        using var font = new SKFont(SKTypeface.Default, height / 8f);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawText(text, width / 20f, height / 2f, SKTextAlign.Left, font, paint);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }
}

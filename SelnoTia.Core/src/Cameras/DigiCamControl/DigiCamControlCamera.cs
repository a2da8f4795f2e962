using System.Text;
using SelnoTia.Core.Cameras;
using SelnoTia.Core.Models;

namespace SelnoTia.Cameras.DigiCamControl;

/// <summary>Shoots through the digiCamControl program over its web server.</summary>
public sealed class DigiCamControlCamera(BoothCameraSettings settings) : ICameraBackend
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _baseUrl = settings.DigiCamControlBaseUrl.TrimEnd('/');
    private CancellationTokenSource? _liveView;

    public CameraBackendKind Kind => CameraBackendKind.DigiCamControl;

    // The command passes the web server and the program's camera queue before the shutter.
    public int EstimatedShutterLagMs => 250;

    public event Action<byte[]>? LiveViewFrame;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await DigiCamControlHost.EnsureRunningAsync(_baseUrl, ct).ConfigureAwait(false);
        await GetAsync($"/?slc=set&param1=iso&param2={BoothCameraSettings.SnapIso(settings.Iso)}", ct).ConfigureAwait(false);
    }

    public async Task StartLiveViewAsync(CancellationToken ct = default)
    {
        if (_liveView is not null) return;
        // liveview.jpg is refreshed only while the program's live-view window is open.
        await GetAsync("/?CMD=LiveViewWnd_Show", ct).ConfigureAwait(false);
        var cts = _liveView = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try { LiveViewFrame?.Invoke(await GetAsync("/liveview.jpg", cts.Token).ConfigureAwait(false)); }
                catch (InvalidOperationException) { } // a missed frame; the next poll tries again
                try { await Task.Delay(100, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    public async Task ParkLiveViewAsync(CancellationToken ct = default)
    {
        if (_liveView is null) return;
        _liveView.Cancel();
        _liveView = null;
        await GetAsync("/?CMD=LiveViewWnd_Hide", ct).ConfigureAwait(false);
    }

    // digiCamControl focuses as part of its capture command (unless told not to).
    public Task PrefocusAsync(CancellationToken ct = default) => Task.CompletedTask;

    public async Task<byte[]> CapturePhotoAsync(CancellationToken ct = default)
    {
        var before = await LastCapturedAsync(ct).ConfigureAwait(false);
        await GetAsync(settings.CaptureWithoutAutofocus ? "/?slc=capturenoaf&param1=&param2=" : "/?slc=capture&param1=&param2=", ct)
            .ConfigureAwait(false);
        // The web server answers before the file reaches the computer, and answers OK even when the
        // camera refused; a new last-captured name is the proof that a photo arrived.
        for (int i = 0; i < 50; i++)
        {
            var name = await LastCapturedAsync(ct).ConfigureAwait(false);
            if (name != before && name is not ("" or "-"))
                return await GetAsync("/image/" + Uri.EscapeDataString(name), ct).ConfigureAwait(false);
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
        throw new InvalidOperationException("digiCamControl nie przesłał zdjęcia z aparatu. Sprawdź aparat i spróbuj ponownie.");
    }

    public void Dispose()
    {
        _liveView?.Cancel();
        _liveView = null;
    }

    private async Task<string> LastCapturedAsync(CancellationToken ct) =>
        Encoding.UTF8.GetString(await GetAsync("/?slc=get&param1=lastcaptured&param2=", ct).ConfigureAwait(false)).Trim();

    private async Task<byte[]> GetAsync(string pathAndQuery, CancellationToken ct)
    {
        try
        {
            return await Http.GetByteArrayAsync(_baseUrl + pathAndQuery, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new InvalidOperationException($"digiCamControl nie odpowiada pod adresem {_baseUrl} ({ex.Message}).", ex);
        }
    }
}

/*
 * Makes sure the camera program's web server answers before the camera is used. It probes once,
 * then finds the installed executable, starts it and probes every second for up to 30 tries. The
 * started process is kept in a static field, so Stop ends only a process this class launched.
 */
using System.Diagnostics;

namespace SelnoTia.Cameras.DigiCamControl;

/// <summary>Starts the digiCamControl program when its web server does not answer.</summary>
public static class DigiCamControlHost
{
    /// <summary>
    /// The two-second timeout keeps each probe short, and a probe that times out counts as no
    /// answer.
    /// </summary>
    private static readonly HttpClient Probe = new() { Timeout = TimeSpan.FromSeconds(2) };
    private static Process? _started;

    public static async Task EnsureRunningAsync(string baseUrl, CancellationToken ct)
    {
        if (await AnswersAsync(baseUrl, ct).ConfigureAwait(false))
            return;
        var exe = FindProgram()
            ?? throw new InvalidOperationException(
                $"digiCamControl nie odpowiada pod adresem {baseUrl} i nie jest zainstalowany na tym komputerze.");
        // ??= reuses a process started by an earlier call, so repeated calls do not launch a
        // second copy.
        _started ??= Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        // The program needs a while to load its camera drivers before the web server listens.
        for (int i = 0; i < 30; i++)
        {
            await Task.Delay(1000, ct).ConfigureAwait(false);
            if (await AnswersAsync(baseUrl, ct).ConfigureAwait(false))
                return;
        }
        throw new InvalidOperationException(
            $"digiCamControl uruchomiony, ale jego serwer WWW nie odpowiada pod adresem {baseUrl}. Włącz serwer WWW w ustawieniach digiCamControl.");
    }

    /// <summary>Ends digiCamControl only when this app started it.</summary>
    public static void Stop()
    {
        if (_started is { HasExited: false })
            _started.Kill();
        _started = null;
    }

    private static async Task<bool> AnswersAsync(string baseUrl, CancellationToken ct)
    {
        try
        {
            // Any HTTP status counts as an answer, errors included. Only a failed connection or a
            // timeout means the server is down.
            using var resp = await Probe.GetAsync(baseUrl.TrimEnd('/') + "/", ct).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Looks in the 32-bit Program Files folder first, then the 64-bit one. Off Windows it returns
    /// null, so EnsureRunningAsync throws.
    /// </summary>
    private static string? FindProgram() =>
        OperatingSystem.IsWindows()
            ? new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
                .Select(f => Path.Combine(Environment.GetFolderPath(f), "digiCamControl", "CameraControl.exe"))
                .FirstOrDefault(File.Exists)
            : null;
}

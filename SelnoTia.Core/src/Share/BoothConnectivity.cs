using SelnoTia.Core.Models;

namespace SelnoTia.Core.Share;

/// <summary>Cache of connectivity to the share worker (avoids repeated pings).</summary>
public static class BoothConnectivity
{
    private static readonly HttpClient Probe = new() { Timeout = TimeSpan.FromSeconds(3), };
    private static DateTime _checkedUtc = DateTime.MinValue;
    private static bool _online;

    public static async Task<bool> CanReachShareAsync(
        string? workerBaseUrl,
        CancellationToken ct = default
    )
    {
        // Results, failures included, are cached for 20 seconds, no matter which worker URL is
        // passed.
        if (DateTime.UtcNow - _checkedUtc < TimeSpan.FromSeconds(20))
            return _online;

        var url =
            string.IsNullOrWhiteSpace(workerBaseUrl)
                ? BoothCloudShareSettings.DefaultWorkerBaseUrl + "/api/health"
                : workerBaseUrl.TrimEnd('/') + "/api/health";
        try
        {
            using var resp = await Probe.GetAsync(url, ct).ConfigureAwait(false);
            // Only a success status counts as online; a timeout after 3 seconds or any exception
            // counts as offline. The caller's own cancellation is passed on and not cached.
            _online = resp.IsSuccessStatusCode;
        }
        catch when (!ct.IsCancellationRequested)
        {
            _online = false;
        }

        _checkedUtc = DateTime.UtcNow;
        return _online;
    }

    /// <summary>
    /// Clears the cache so the next call probes again at once.
    /// </summary>
    public static void Forget()
    {
        _checkedUtc = DateTime.MinValue;
        _online = false;
    }
}

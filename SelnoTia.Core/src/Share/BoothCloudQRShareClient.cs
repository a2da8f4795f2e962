/*
 * Uploads booth photos to a share worker over HTTP and turns them into a gallery reachable by a
 * URL. The batch path checks the worker's health, creates a session that lists any externally
 * hosted files, uploads local files at most three at a time, then finalizes the session. Each file
 * upload is retried, and the whole sequence can run up to three times. The live path opens an
 * empty session through TryBeginAsync or Resume, then pushes files one by one through OpenGallery
 * and finishes it. Static state shared by all callers: one HttpClient with a 15-minute timeout,
 * the time of the last successful health check, and a feed URL cached together with the device
 * token it belongs to.
 */
using System.IO;
using SelnoTia.Core.Models;

namespace SelnoTia.Core.Share;

public static class BoothCloudQRShareClient
{
    /// <summary>
    /// Time of the last successful health check. WarmUpAsync skips the ping while this is under 45
    /// seconds old.
    /// </summary>
    private static DateTime? _lastHealthOkAt;
    /// <summary>
    /// Shared by the whole-upload loop and the per-file loop. Each outer attempt creates a new
    /// session and sends every file again, so one file can be sent up to 3 × 3 = 9 times.
    /// </summary>
    private const int MaxAttempts = 3;

    /// <summary>Duży timeout dla uploadów pliku.</summary>
    private static readonly HttpClient UploadClient = new(
        new SocketsHttpHandler { MaxConnectionsPerServer = 4, }
    ) { Timeout = TimeSpan.FromMinutes(15), };

    /// <summary>
    /// Filled by EnsureFeedUrlAsync or by any session creation whose response carries a feed URL.
    /// It is valid only while _feedToken matches the current device token.
    /// </summary>
    public static string? LastFeedUrl { get; private set; }

    /// <summary>
    /// Pobiera adres feedu urządzenia i zapamiętuje go dla bieżącego tokenu urządzenia.
    /// </summary>
    public static async Task<string?> EnsureFeedUrlAsync(
        BoothCloudShareSettings settings,
        CancellationToken ct = default
    )
    {
        // Inne konto → nie używaj adresu feedu z poprzedniego urządzenia.
        if (!string.Equals(_feedToken, settings.DeviceToken, StringComparison.Ordinal))
            LastFeedUrl = null;
        // A cached URL for the same token is returned without a network call.
        if (!string.IsNullOrEmpty(LastFeedUrl))
            return LastFeedUrl;

        // With no worker URL or a blank device token, the method returns null and sends no
        // request.
        var baseUrl = settings.NormalizedWorkerBaseUrl();
        if (baseUrl is null || string.IsNullOrWhiteSpace(settings.DeviceToken))
            return null;

        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                baseUrl + "/api/booth/feed-key"
            );
            AddBoothAuth(req, settings);
            using var resp = await UploadClient.SendAsync(req, ct).ConfigureAwait(false);
            // An error status returns null without throwing, and the cache stays empty.
            if (!resp.IsSuccessStatusCode)
                return null;
            using var doc = System.Text.Json.JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)
            );
            // Only a non-empty string "feedUrl" is accepted. A non-string value makes GetString
            // throw, and the catch below swallows that.
            if (
                doc.RootElement.TryGetProperty("feedUrl", out var feedUrlNode)
                && feedUrlNode.GetString() is { Length: > 0 } url
            )
            {
                LastFeedUrl = url;
                _feedToken = settings.DeviceToken;
            }
        }
        catch
        { /* ciche — upload i tak utworzy sesję i ustawi LastFeedUrl */
        }

        return LastFeedUrl;
    }

    /// <summary>
    /// Both credentials are trimmed, and each header is added only when its value is non-empty.
    /// Settings with only one credential send only that header.
    /// </summary>
    private static void AddBoothAuth(HttpRequestMessage req, BoothCloudShareSettings settings)
    {
        var token = settings.DeviceToken.Trim();
        if (token.Length > 0)
            req.Headers.TryAddWithoutValidation("X-Booth-Device-Token", token);
        var uploadKey = settings.UploadSecret.Trim();
        if (uploadKey.Length > 0)
            req.Headers.TryAddWithoutValidation("X-Booth-Upload-Key", uploadKey);
    }

    /// <param name="specs">Wymagany <see cref="BoothShareFileSpec.LocalPath"/> lub <see cref="BoothShareFileSpec.ExternalUrl"/>.</param>
    /// <param name="progress">(filesDone, filesTotal) — raportowane po każdym wgranym pliku.</param>
    public static async Task<(string GalleryUrl, DateTime? ExpiresAt)> UploadSpecsAndCreateGalleryAsync(
        IReadOnlyList<BoothShareFileSpec> specs,
        BoothCloudShareSettings settings,
        string? archiveName = null,
        bool allowZipArchive = true,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default
    )
    {
        // The list must contain at least one spec with a local path or an external URL, checked
        // before any network work. Specs with neither are skipped later.
        if (!specs.Any(s => !string.IsNullOrEmpty(s.LocalPath) || !string.IsNullOrEmpty(s.ExternalUrl)))
            throw new InvalidOperationException("Brak plików do udostępnienia.");

        // Configuration problems throw here, outside the retry loop, so they are never retried.
        var baseUrl =
            settings.NormalizedWorkerBaseUrl()
            ?? throw new InvalidOperationException("QR Cloud nie skonfigurowany (Worker URL).");

        if (!settings.HasCredentials)
            throw new InvalidOperationException("Kod QR działa po zalogowaniu budki do konta.");

        Exception? last = null;
        // Waits 1.5 s before the second attempt and 3 s before the third. Every attempt starts
        // from scratch with a new session.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromSeconds(1.5 * attempt), ct).ConfigureAwait(false);
            try
            {
                // The health ping is skipped if one succeeded within the last 45 seconds.
                await WarmUpAsync(baseUrl, ct).ConfigureAwait(false);
                return await PerformUploadAsync(specs, baseUrl, settings, archiveName, allowZipArchive, progress, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < MaxAttempts - 1 && IsRetryable(ex))
            {
                // The filter catches only retryable exceptions on non-final attempts. Worker error
                // responses raise InvalidOperationException and propagate at once. If ct is
                // cancelled, the next Task.Delay throws immediately, so cancellation still ends
                // the loop.
                last = ex;
            }
        }

        throw last ?? new InvalidOperationException("Upload do workera nie powiódł się.");
    }

    /// <summary>Usuwa pliki galerii po stronie workera. Nie usuwa lokalnych plików.</summary>
    public static async Task PurgeFilesAsync(
        IReadOnlyList<string> fileNames,
        BoothCloudShareSettings settings,
        CancellationToken ct = default
    )
    {
        // Names are trimmed and blank ones dropped. Duplicates are kept and sent as they are.
        var names = fileNames
            .Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .ToList();
        // Nothing to purge, no worker URL or no credentials all return quietly with no request.
        if (names.Count == 0)
            return;

        var baseUrl = settings.NormalizedWorkerBaseUrl();
        if (baseUrl is null || !settings.HasCredentials)
            return;

        using var req = new HttpRequestMessage(
            HttpMethod.Post,
            baseUrl + "/api/sessions/purge-files"
        )
        {
            Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { files = names }),
                System.Text.Encoding.UTF8,
                "application/json"
            ),
        };
        AddBoothAuth(req, settings);
        // The response status is not checked, but network failures and cancellation still throw
        // from SendAsync.
        using var resp = await UploadClient.SendAsync(req, ct).ConfigureAwait(false);
        // Nie przerywaj po błędzie workera.
    }

    private static async Task<(string GalleryUrl, DateTime? ExpiresAt)> PerformUploadAsync(
        IReadOnlyList<BoothShareFileSpec> specs,
        string baseUrl,
        BoothCloudShareSettings settings,
        string? archiveName,
        bool allowZipArchive,
        IProgress<(int Done, int Total)>? progress,
        CancellationToken ct
    )
    {
        // Externally hosted files are registered in the session-creation payload. Local files are
        // uploaded afterwards, so a spec with both a URL and a path appears in both lists.
        var external = specs
            .Where(s => !string.IsNullOrEmpty(s.ExternalUrl))
            .ToList();
        var session = await CreateSessionAsync(
                baseUrl,
                settings,
                external,
                archiveName,
                allowZipArchive,
                ct
            )
            .ConfigureAwait(false);
        var locals = specs.Where(s => !string.IsNullOrEmpty(s.LocalPath)).ToList();
        await UploadFilesConcurrentlyAsync(
                locals,
                baseUrl,
                session.SessionId,
                session.UploadToken,
                progress,
                ct
            )
            .ConfigureAwait(false);
        // Finalize runs only after every upload succeeds. Any failure throws before this point and
        // leaves the session unfinalized.
        await FinalizeAsync(baseUrl, session.SessionId, session.UploadToken, ct).ConfigureAwait(false);
        // Parsed with the current culture. An empty or unparseable ExpiresAt gives a null expiry
        // instead of an error.
        DateTime? exp = DateTime.TryParse(session.ExpiresAt, out var dt) ? dt : null;
        return (session.GalleryUrl, exp);
    }

    private static async Task UploadFilesConcurrentlyAsync(
        IReadOnlyList<BoothShareFileSpec> locals,
        string baseUrl,
        string sessionId,
        string token,
        IProgress<(int Done, int Total)>? progress,
        CancellationToken ct
    )
    {
        // Shared by all upload lambdas and incremented with Interlocked because up to three
        // uploads finish at once. With five files, reports run (1,5) to (5,5) in completion order,
        // not list order.
        var done = 0;
        // Select starts one task per file immediately, and the semaphore lets only three of them
        // run their upload at a time.
        using var gate = new SemaphoreSlim(3);
        // If one upload fails, the others keep running. WhenAll rethrows the first failure after
        // all tasks have completed.
        await Task.WhenAll(
                locals.Select(async spec =>
                {
                    // The wait sits outside the try so that a cancellation while waiting does not
                    // release a slot that was never taken.
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // LocalPath is non-empty here because PerformUploadAsync filtered locals
                        // on it.
                        await UploadFileWithRetryAsync(
                                baseUrl,
                                sessionId,
                                token,
                                spec.LocalPath!,
                                ct
                            )
                            .ConfigureAwait(false);
                        var d = Interlocked.Increment(ref done);
                        progress?.Report((d, locals.Count));
                    }
                    finally
                    {
                        gate.Release();
                    }
                })
            )
            .ConfigureAwait(false);
    }

    /// <summary>Upload pliku z automatycznym ponowieniem (chwilowe błędy sieci).</summary>
    private static async Task UploadFileWithRetryAsync(
        string baseUrl,
        string sessionId,
        string token,
        string localPath,
        CancellationToken ct
    )
    {
        Exception? last = null;
        // Waits 1 s before the second attempt and 2 s before the third.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
            try
            {
                await UploadFileAsync(baseUrl, sessionId, token, localPath, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < MaxAttempts - 1 && IsRetryable(ex))
            {
                last = ex;
            }
        }
        throw last ?? new InvalidOperationException("Upload pliku nie powiódł się.");
    }

    /// <summary>
    /// TaskCanceledException covers both the 15-minute client timeout and caller cancellation.
    /// HttpRequestException from EnsureSuccessStatusCode in WarmUpAsync and FinalizeAsync is
    /// retryable, while the InvalidOperationException thrown on failed session creation or file PUT
    /// is not.
    /// </summary>
    private static bool IsRetryable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException;

    private static async Task WarmUpAsync(string baseUrl, CancellationToken ct)
    {
        // Example: after a successful check, any call in the next 45 seconds returns at once, and
        // the first call after that pings again.
        if (_lastHealthOkAt is { } t && DateTime.UtcNow - t < TimeSpan.FromSeconds(45))
            return;
        using var resp = await UploadClient.GetAsync(baseUrl + "/api/health", ct).ConfigureAwait(false);
        // A failing status throws HttpRequestException before the timestamp is updated, so the
        // next attempt pings again.
        resp.EnsureSuccessStatusCode();
        _lastHealthOkAt = DateTime.UtcNow;
    }

    private static async Task<CreateSessionResponse> CreateSessionAsync(
        string baseUrl,
        BoothCloudShareSettings settings,
        IReadOnlyList<BoothShareFileSpec> preRegistered,
        string? archiveName,
        bool allowZipArchive,
        CancellationToken ct
    )
    {
        var filesPayload = new List<Dictionary<string, object?>>(preRegistered.Count);
        foreach (var spec in preRegistered)
        {
            // Only the sanitized name and, when present, the external URL are sent for each
            // pre-registered file.
            var item = new Dictionary<string, object?> { ["name"] = SanitizedCloudFileName(spec.Name), };
            if (!string.IsNullOrEmpty(spec.ExternalUrl))
                item["externalUrl"] = spec.ExternalUrl;
            filesPayload.Add(item);
        }

        var payload = new Dictionary<string, object?> { ["files"] = filesPayload, };
        // The flag is sent only when true, and the archive name only when non-blank. Example
        // payload: {"files":[{"name":"a.jpg","externalUrl":"…"}],"allowZipArchive":true}.
        if (allowZipArchive)
            payload["allowZipArchive"] = true;
        if (!string.IsNullOrWhiteSpace(archiveName))
            payload["archiveName"] = archiveName.Trim();

        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/sessions")
        {
            Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(payload),
                System.Text.Encoding.UTF8,
                "application/json"
            ),
        };
        AddBoothAuth(req, settings);
        using var resp = await UploadClient.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so the worker's error text ends up in the
        // exception message.
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("Worker: " + json);

        // Case-insensitive matching maps camelCase keys such as sessionId. Properties missing from
        // the response keep their "" defaults, and a JSON null body throws.
        var result =
            System.Text.Json.JsonSerializer.Deserialize<CreateSessionResponse>(json, JsonOptions())
            ?? throw new InvalidOperationException("Niepoprawna odpowiedź workera.");
        // Session creation also refreshes the feed cache, which is what EnsureFeedUrlAsync relies
        // on when its own lookup fails.
        if (!string.IsNullOrWhiteSpace(result.FeedUrl))
        {
            LastFeedUrl = result.FeedUrl;
            _feedToken = settings.DeviceToken;
        }

        return result;
    }

    private static async Task UploadFileAsync(
        string baseUrl,
        string sessionId,
        string token,
        string localPath,
        CancellationToken ct
    )
    {
        // The remote name comes from the file name alone, sanitized and then URL-escaped. Two
        // local files with the same name in different folders map to the same remote name.
        var name = SanitizedCloudFileName(Path.GetFileName(localPath));
        var encoded = Uri.EscapeDataString(name);
        // The whole file is read into memory before sending.
        var bytes = await File.ReadAllBytesAsync(localPath, ct).ConfigureAwait(false);

        // Any extension other than .png or .webp, including .jpeg or none at all, is sent as
        // image/jpeg.
        var mime =
            Path.GetExtension(localPath).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => "image/jpeg",
            };

        using var req = new HttpRequestMessage(
            HttpMethod.Put,
            $"{baseUrl}/api/sessions/{sessionId}/files/{encoded}"
        )
        {
            Content = new ByteArrayContent(bytes),
        };
        // File uploads authenticate with the session's bearer upload token, not the device
        // headers.
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            token
        );
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);

        using var resp = await UploadClient.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException("Upload " + name + ": " + msg);
        }
    }

    /// <summary>Tworzy pustą sesję galerii — pliki wysyła się potem przez <see cref="OpenGallery.PutAsync"/> (live).</summary>
    public static async Task<OpenGallery?> TryBeginAsync(
        BoothCloudShareSettings settings,
        string? archiveName,
        CancellationToken ct = default
    )
    {
        // Any failure here, including cancellation, is turned into a null result, and there is no
        // retry.
        try
        {
            var baseUrl = settings.NormalizedWorkerBaseUrl();
            if (baseUrl is null || !settings.HasCredentials)
                return null;
            await WarmUpAsync(baseUrl, ct).ConfigureAwait(false);
            // The session is created with no pre-registered files and without the zip flag.
            var session = await CreateSessionAsync(
                    baseUrl,
                    settings,
                    [],
                    archiveName,
                    false,
                    ct
                )
                .ConfigureAwait(false);
            return new OpenGallery(baseUrl, session.SessionId, session.UploadToken, session.GalleryUrl);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds a handle from stored values with no network call and no validation, so a stale
    /// session surfaces only when PutAsync or FinishAsync fails.
    /// </summary>
    public static OpenGallery Resume(
        string baseUrl,
        string sessionId,
        string token,
        string galleryUrl
    ) => new(baseUrl, sessionId, token, galleryUrl);

    /// <summary>Otwarta sesja galerii — wysyłaj pliki w miarę robienia kadrów.</summary>
    public sealed class OpenGallery
    {
        private readonly string _baseUrl;
        private readonly string _sessionId;
        private readonly string _token;

        /// <summary>
        /// Instances come only from TryBeginAsync or Resume.
        /// </summary>
        internal OpenGallery(string baseUrl, string sessionId, string token, string galleryUrl)
        {
            _baseUrl = baseUrl;
            _sessionId = sessionId;
            _token = token;
            GalleryUrl = galleryUrl;
        }

        public string GalleryUrl { get; }
        /// <summary>
        /// These values are exposed so a caller can persist them and pass them back to Resume.
        /// </summary>
        public string BaseUrl => _baseUrl;
        public string SessionId => _sessionId;
        public string Token => _token;

        /// <summary>
        /// Uses the per-file retry, with no concurrency limit and no progress reporting.
        /// </summary>
        public Task PutAsync(string localPath, CancellationToken ct = default) =>
            UploadFileWithRetryAsync(_baseUrl, _sessionId, _token, localPath, ct);

        /// <summary>
        /// Once every PutAsync has completed, this finalizes the session.
        /// </summary>
        public Task FinishAsync(CancellationToken ct = default) =>
            FinalizeAsync(_baseUrl, _sessionId, _token, ct);
    }

    private static async Task FinalizeAsync(
        string baseUrl,
        string sessionId,
        string token,
        CancellationToken ct
    )
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Post,
            baseUrl + "/api/sessions/" + sessionId + "/finalize"
        );
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            token
        );
        using var resp = await UploadClient.SendAsync(req, ct).ConfigureAwait(false);
        // A failing status throws HttpRequestException.
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Example: " Zdjęcie 01 (kopia).jpg " is trimmed, then spaces and brackets become underscores,
    /// giving "Zdjęcie_01__kopia_.jpg", and collapsing gives "Zdjęcie_01_kopia_.jpg". Letters
    /// outside ASCII are kept.
    /// </summary>
    private static string SanitizedCloudFileName(string raw)
    {
        var t = raw.Trim();
        if (t.Length == 0)
            return "plik.jpg";
        var s = new string(
            t.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_').ToArray()
        );
        // Replace runs repeatedly until no "__" remains, so any run of underscores shrinks to one.
        while (s.Contains("__", StringComparison.Ordinal))
            s = s.Replace("__", "_", StringComparison.Ordinal);
        // Cutting at 120 characters can drop the extension from long names.
        return s.Length > 120 ? s[..120] : s;
    }

    /// <summary>
    /// A new options instance is built on each call.
    /// </summary>
    private static System.Text.Json.JsonSerializerOptions JsonOptions() =>
        new() { PropertyNameCaseInsensitive = true, };

    /// <summary>
    /// Device token that LastFeedUrl belongs to. The comparison is ordinal, so a token that differs
    /// only in surrounding whitespace counts as another device and clears the cache.
    /// </summary>
    private static string _feedToken = "";

    /// <summary>
    /// Response of session creation, read through JsonOptions.
    /// </summary>
    private sealed class CreateSessionResponse
    {
        public string? FeedUrl { get; set; }
        public string SessionId { get; set; } = "";
        public string UploadToken { get; set; } = "";
        public string GalleryUrl { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
    }
}

/*
 * Runs one photo edit through fal's queue API and separately checks whether an API key can pay for
 * it. RunImageEditAsync uploads the JPEG to fal's CDN, falling back to an inline data URI after
 * three failed attempts. It then posts a small JSON submit, polls the returned status URL until
 * COMPLETED, re-reads the result until it names an image, and downloads that image after checking
 * its magic bytes. Status polls, result reads and downloads all go through ResilientGetAsync,
 * which rides out transient network and 5xx failures for up to five minutes.
 * PreflightForAISessionAsync is a static gate: it reads the billing balance first, then falls back
 * to a spend-lock probe and a key check. The host properties and the four HttpClients are static,
 * so every instance shares them.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SelnoTia.Core.Models;

namespace SelnoTia.Core.AI;

/// <summary>
/// Fal's queue image-edit API. JPEGs go up to fal's CDN, then the edit runs
/// with the short CDN URL (data URI as fallback). Balance/locked are surfaced openly.
/// </summary>
public sealed class FalQueueClient
{
    /// <summary>
    /// Length, in seconds, of the retry window ResilientGetAsync allows after its first transient
    /// failure. 300 / 60 gives the 5 minutes shown in its error message.
    /// </summary>
    public const int TransientNetworkGraceSeconds = 300;

    /// <summary>
    /// Settable and static, so a change applies to every client at once. FalCdnInitiateUrl reads
    /// FalRestHost afresh on each access.
    /// </summary>
    public static string FalRestHost { get; set; } = "https://rest.fal.ai";
    public static string FalQueueHost { get; set; } = "https://queue.fal.run";
    public static string FalApiHost { get; set; } = "https://api.fal.ai";

    /// <summary>
    /// Used both by the real upload and by the spend-lock probe, so both hit the same endpoint.
    /// </summary>
    private static string FalCdnInitiateUrl => FalRestHost + "/storage/upload/initiate?storage_type=fal-cdn-v3";

    /// <summary>
    /// Already normalized. It is sent with the "Key" authorization scheme on every fal request
    /// except the presigned PUT.
    /// </summary>
    private readonly string _apiKey;
    private readonly string _modelId;

    public FalQueueClient(string apiKey, string? modelId = null)
    {
        // NormalizeApiKey calls Trim directly, so apiKey must not be null.
        _apiKey = NormalizeApiKey(apiKey);
        // A null modelId falls back to the default model. Any given id is mapped to a model and
        // back, so _modelId holds the id that BoothFalEditModels yields rather than the raw
        // argument.
        _modelId = BoothFalEditModels.FalModelId(BoothFalEditModels.FromFalModelId(
            modelId ?? BoothFalEditModels.FalModelId(BoothFalEditModels.Default)));
    }

    public static string NormalizeApiKey(string raw)
    {
        // Example: "  key abc123 " trims to "key abc123", matches the case-insensitive prefix, and
        // k[4..] gives "abc123".
        string k = raw.Trim();
        // Only the prefix with its trailing space is stripped, so a bare "Key" or "Keyabc" is
        // returned unchanged.
        if (k.StartsWith("Key ", StringComparison.OrdinalIgnoreCase))
            k = k[4..].Trim();
        return k;
    }

    /// <summary>
    /// Balance is the key gate — if fal can confirm zero, no QR until the owner
    /// tops up. If balance cannot be read, a spend-lock probe and a key check decide.
    /// </summary>
    public static async Task<(bool Ok, string Message)> PreflightForAISessionAsync(string apiKey, CancellationToken ct = default)
    {
        string key = NormalizeApiKey(apiKey);
        // An empty or whitespace-only key fails here without any network call.
        if (string.IsNullOrEmpty(key))
            return (false, "Zaloguj fotobudkę, aby robić zdjęcia AI.");

        // Null means the billing endpoint refused the request or returned no balance. Network and
        // JSON exceptions are not caught here and reach the caller.
        AccountCredits? credits = await FetchAccountCreditsAsync(key, ct).ConfigureAwait(false);
        if (credits is not null)
        {
            // A string balance that cannot be parsed reads as 0 and so also fails. On success the
            // message is the formatted balance.
            if (credits.Balance <= 0)
                return (false, $"Brak środków na koncie fal ({credits.FormattedBalance}). Doładuj na fal.ai/dashboard/billing.");
            return (true, credits.FormattedBalance);
        }

        // Returns a message only when fal's error detail matches a balance lock. Every other
        // outcome is null and falls through to the key check.
        string? spendLock = await ProbeSpendLockAsync(key, ct).ConfigureAwait(false);
        if (spendLock is not null)
            return (false, spendLock);

        // The key works but the balance is unknown, so Ok is returned with an empty message.
        if (await VerifyApiKeyAccessAsync(key, ct).ConfigureAwait(false))
            return (true, "");

        return (false, "Nieprawidłowy klucz API fal.");
    }

    /// <param name="onAccepted">Wołane raz, gdy fal przyjął pracę (udany submit).
    ///     null → brak efektu.</param>
    public async Task<FalImageEditResult> RunImageEditAsync(
        byte[] jpegData,
        string prompt,
        PhotoTemplate? template,
        Action<string>? onStatus = null,
        CancellationToken ct = default,
        Func<Task>? onAccepted = null)
    {
        // An empty key reaches here when the constructor was given only whitespace or only the
        // "Key " prefix.
        if (string.IsNullOrWhiteSpace(_apiKey))
            throw new InvalidOperationException("Brak klucza API fal.");

        BoothFalEditModel editModel = BoothFalEditModels.FromFalModelId(_modelId);
        // The result is either the short CDN file URL or a data URI. Only balance-lock failures
        // and cancellation escape this call.
        string imageUrl = await ResolveImageReferenceAsync(jpegData, _apiKey, ct).ConfigureAwait(false);

        string submitJson = JsonSerializer.Serialize(BoothFalEditModels.MakeSubmitBody(editModel, imageUrl, prompt));
        onStatus?.Invoke("Wysłano do kolejki fal — czekamy na wynik…");
        // onAccepted runs after the submit succeeds and before polling starts.
        string resultJson = await SubmitAndPollQueueAsync(editModel, submitJson, onStatus, onAccepted, ct).ConfigureAwait(false);
        // Null here means no http URL was found even after the consistency re-reads in
        // SubmitAndPollQueueAsync.
        string mediaUrl = ParseResultImageUrl(resultJson)
                          ?? throw new InvalidOperationException("Niepoprawny wynik z fal (brak obrazu).");

        onStatus?.Invoke("Pobieranie gotowego zdjęcia…");
        // The download may follow a JSON pointer to another URL, but RemoteUrl keeps the URL taken
        // from the result JSON.
        byte[] edited = await DownloadResultAsync(mediaUrl, ct).ConfigureAwait(false);
        return new FalImageEditResult { JpegBytes = edited, RemoteUrl = mediaUrl };
    }

    // ---- queue flow: submit (tiny JSON) → poll status → fetch result ------

    /// <summary>
    /// Submits once, polls the status URL until COMPLETED, then fetches the result,
    /// re-reading it up to 3 times while the image is not there yet.
    /// </summary>
    /// <param name="onAccepted">Wołane RAZ gdy fal oddał request_id (praca przyjęta).
    /// Tylko awaited gdy is not null. Błędy propagują (crash > silent).</param>
    private async Task<string> SubmitAndPollQueueAsync(
        BoothFalEditModel editModel,
        string submitJson,
        Action<string>? onStatus,
        Func<Task>? onAccepted,
        CancellationToken ct)
    {
        string modelId = BoothFalEditModels.FalModelId(editModel);
        // Posts to the queue host with the model id as the path.
        using var submitReq = new HttpRequestMessage(HttpMethod.Post, $"{FalQueueHost}/{modelId}")
        {
            Content = new StringContent(submitJson, System.Text.Encoding.UTF8, "application/json")
        };
        submitReq.Headers.Authorization = new AuthenticationHeaderValue("Key", _apiKey);

        using HttpResponseMessage submitResp = await SubmitClient.SendAsync(submitReq).ConfigureAwait(false);
        // The body is read before the status check because the error branch parses fal's detail
        // from it.
        byte[] submitBody = await submitResp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

        // The submit is a single POST with no retry. A failure, including a balance lock turned
        // into the top-up message by FriendlyFalError, ends the run.
        if (!submitResp.IsSuccessStatusCode)
        {
            string detail = ParseErrorDetail(submitBody);
            Log($"submit HTTP {(int)submitResp.StatusCode} {OneShortLine(detail)}");
            throw new InvalidOperationException(FriendlyFalError((int)submitResp.StatusCode, detail));
        }
        Log($"submit HTTP {(int)submitResp.StatusCode} bytes {submitBody.Length}");

        using JsonDocument submitDoc = JsonDocument.Parse(submitBody);
        // status_url is required; GetProperty throws KeyNotFoundException if fal omits it.
        string statusUrl = submitDoc.RootElement.GetProperty("status_url").GetString()
                           ?? throw new InvalidOperationException("Niepoprawna odpowiedź fal.");
        // Optional here. It is kept as a fallback for when the COMPLETED status carries no
        // response_url.
        string? responseUrl = submitDoc.RootElement.TryGetProperty("response_url", out JsonElement ru) ? ru.GetString() : null;

        // Any failure of the debug write is swallowed, so it cannot stop the run.
        try
        {
            DebugSessionLog.Write("B", "FalQueueClient.cs:submit", "fal accepted",
                "{\"http\":" + ((int)submitResp.StatusCode).ToString() + "}");
        }
        catch { }
        // An exception from the callback propagates and aborts the run, even though fal has
        // already queued the job.
        if (onAccepted is not null)
            await onAccepted().ConfigureAwait(false);

        string finalResponseUrl = await PollUntilCompletedAsync(statusUrl, responseUrl, editModel, onStatus, ct).ConfigureAwait(false);

        // Some models can flush COMPLETED before the images are written — re-read the result.
        int consistencyAttempt = 0;
        // Reads the result at most four times, with 1.5 s between reads. consistencyAttempt goes
        // 0, 1, 2, 3, and the fourth read returns its text even without an image, leaving
        // RunImageEditAsync to throw. The worst case adds 4.5 s.
        while (true)
        {
            byte[] resultBody = await ResilientGetAsync(new Uri(finalResponseUrl), PollClient, authorized: true, onStatus, ct)
                .ConfigureAwait(false);
            string text = System.Text.Encoding.UTF8.GetString(resultBody);
            if (ParseResultImageUrl(text) is not null || consistencyAttempt >= 3)
                return text;

            onStatus?.Invoke("Fal nie oddał jeszcze obrazu — sprawdzam ponownie…");
            await Task.Delay(1500, ct).ConfigureAwait(false);
            consistencyAttempt++;
        }
    }

    /// <summary>Transient wifi/TLS/5xx status — retried with backoff.</summary>
    private static bool IsTransientStatus(int code)
        => code is 408 or 425 or 429 || code >= 500;

    /// <summary>Waits through transient outage (no network / 5xx / timeout) until fal answers. Fails after 5 min.</summary>
    private async Task<byte[]> ResilientGetAsync(Uri url, HttpClient client, bool authorized,
        Action<string>? onStatus, CancellationToken ct)
    {
        // Set once, on the first transient failure of this call. A success returns at once, so the
        // window only covers one unbroken run of failures.
        DateTime? firstFailure = null;
        // The backoff goes 1000, 2000, 4000, then 5000 ms for every later retry.
        int delayMs = 1000;
        while (true)
        {
            // Checked before each attempt, so cancellation stops retries even between delays.
            ct.ThrowIfCancellationRequested();
            try
            {
                using HttpRequestMessage req = new(HttpMethod.Get, url);
                // Every caller here passes true.
                if (authorized) req.Headers.Authorization = new AuthenticationHeaderValue("Key", _apiKey);
                req.Headers.TryAddWithoutValidation("User-Agent", "SelnoTia");

                using HttpResponseMessage resp = await client.SendAsync(req, ct).ConfigureAwait(false);
                byte[] body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                int code = (int)resp.StatusCode;

                if (resp.IsSuccessStatusCode)
                    return body;

                // Example: 404 is not transient. The InvalidOperationException is not in the catch
                // filter below, so it escapes at once without retrying.
                if (!IsTransientStatus(code))
                    throw new InvalidOperationException($"Błąd fal (HTTP {code}): {OneShortLine(ParseErrorDetail(body))}");

                // Turning a transient status into an exception lets it share the same retry path
                // as network errors.
                throw new TransientHttpException(code);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException
                                         or IOException or TransientHttpException)
            {
                // A TaskCanceledException from the client's own timeout, with ct not cancelled,
                // lands here and is retried. Real cancellation was rethrown by the previous catch.
                DateTime since = firstFailure ??= DateTime.UtcNow;
                double waited = (DateTime.UtcNow - since).TotalSeconds;
                Log($"transient {ex.GetType().Name}: {OneShortLine(ex.Message)} (waited {waited:F0} s)");
                // Example: on a failure 301 s after the first one, the run gives up with the
                // 5-minute message. The loop otherwise retries indefinitely within the window.
                if (waited > TransientNetworkGraceSeconds)
                    throw new InvalidOperationException(
                        $"Brak połączenia z fal przez ponad {TransientNetworkGraceSeconds / 60} min. Sprawdź internet.", ex);

                // Lets the UI show how long it has been waiting.
                onStatus?.Invoke($"Słaby internet — czekamy, aż wróci… {(int)waited} s");
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
                delayMs = Math.Min(delayMs * 2, 5000);
            }
        }
    }

    /// <summary>Polls a queue's status_url until COMPLETED — network errors tolerated (5 min grace).</summary>
    private async Task<string> PollUntilCompletedAsync(string statusUrl, string? responseUrl,
        BoothFalEditModel editModel, Action<string>? onStatus, CancellationToken ct)
    {
        // The deadline is checked only between polls, and each poll can itself block for up to
        // five minutes in ResilientGetAsync, so the budget can be overshot.
        DateTime deadline = DateTime.UtcNow.AddSeconds(BoothFalEditModels.FalWaitBudgetSeconds); // hard ceiling ~20 min
        DateTime started = DateTime.UtcNow;
        // The interval grows by 50 ms per poll: 800, 850 … 1200 ms after eight rounds, then stays
        // at 1200 ms.
        int delayMs = 800;
        while (DateTime.UtcNow < deadline)
        {
            byte[] body = await ResilientGetAsync(new Uri(statusUrl), PollClient, authorized: true, onStatus, ct).ConfigureAwait(false);
            JsonDocument doc;
            // A status body that is not JSON is skipped after a delay. It still counts against the
            // deadline.
            try { doc = JsonDocument.Parse(body); }
            catch (JsonException) { await Task.Delay(delayMs, ct).ConfigureAwait(false); continue; }

            using (doc)
            {
                // A missing or null status becomes "" and falls into the default branch, which
                // fails the run.
                string status = doc.RootElement.TryGetProperty("status", out JsonElement st) ? st.GetString() ?? "" : "";
                int secs = (int)(DateTime.UtcNow - started).TotalSeconds;

                switch (status)
                {
                    case "COMPLETED":
                        // Prefers the response_url from the completed status, then the one from
                        // the submit. With neither, the run fails.
                        if (doc.RootElement.TryGetProperty("response_url", out JsonElement done) && done.GetString() is { } ru)
                            return ru;
                        if (!string.IsNullOrEmpty(responseUrl))
                            return responseUrl;
                        throw new InvalidOperationException("Brak adresu wyniku z fal.");
                    case "IN_QUEUE":
                        // After FalColdStartHintSeconds in the queue, the message switches to the
                        // cold-start hint.
                        onStatus?.Invoke(secs >= BoothFalEditModels.FalColdStartHintSeconds
                            ? $"Cold start fal… {secs} s — po przerwie nawet 15–20 min"
                            : $"W kolejce fal… {secs} s");
                        break;
                    case "IN_PROGRESS":
                        onStatus?.Invoke($"Obróbka na serwerze fal… {secs} s");
                        break;
                    // Any status other than the three handled ones is terminal. fal's error text
                    // is used when present, otherwise the status itself, which may be empty.
                    default:
                        string? reason = doc.RootElement.TryGetProperty("error", out JsonElement err)
                            ? err.GetString()
                            : status;
                        throw new InvalidOperationException("fal: " + reason);
                }
            }

            await Task.Delay(delayMs, ct).ConfigureAwait(false);
            if (delayMs < 1200) delayMs += 50;
        }

        throw new TimeoutException(BoothFalEditModels.PollTimeoutMessage(editModel));
    }

    private HttpRequestMessage AuthorizedGet(Uri url) => new(HttpMethod.Get, url)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Key", _apiKey) }
    };

    // ---- upload: PUT via fal's CDN file api --------------------------------

    /// <summary>Each failure logged with its real reason, so the owner can report it.</summary>
    private static async Task<string> ResolveImageReferenceAsync(byte[] jpeg, string apiKey, CancellationToken ct)
    {
        // Up to three upload attempts, with a 600 ms pause after each of the first two failures
        // only.
        int attempt = 0;
        while (attempt < 3)
        {
            try
            {
                return await UploadJpegToCdnAsync(jpeg, apiKey, ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (IsBalanceLock(ex.Message) || ex.Message.Contains("Brak środków", StringComparison.Ordinal))
            {
                // A balance lock or missing funds ends the run here instead of falling back to a
                // data URI.
                throw;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The filter lets exceptions pass through once ct is cancelled, so cancellation is
                // not logged or retried.
                Log($"cdn attempt {attempt + 1} {ex.GetType().Name}: {OneShortLine(ex.Message)}");
                if (attempt < 2) await Task.Delay(600, ct).ConfigureAwait(false);
            }
            attempt++;
        }

        // CDN failed after retries — small JPEG via data URI (fal accepts image_url data URLs).
        Log("cdn failed, submit uses data-uri");
        // Base64 grows the payload by 4/3. For example, a 300,000-byte JPEG becomes 400,000
        // characters inside the submit JSON.
        return "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);
    }

    /// <summary>
    /// PUT the JPEG to fal's CDN file api: initiate (small JSON) → PUT the raw
    /// bytes to the returned presigned URL.
    /// </summary>
    private static async Task<string> UploadJpegToCdnAsync(byte[] jpeg, string apiKey, CancellationToken ct)
    {
        using HttpRequestMessage initReq = new(HttpMethod.Post, FalCdnInitiateUrl)
        {
            Content = JsonContent.Create(new
            {
                content_type = "image/jpeg",
                file_name = $"selnotia-{Guid.NewGuid():N}.jpg"
            })
        };
        // Only the initiate call is authorized. The PUT goes to the presigned URL without an
        // Authorization header.
        initReq.Headers.Authorization = new AuthenticationHeaderValue("Key", apiKey);

        using HttpResponseMessage initResp = await QuickClient.SendAsync(initReq, ct).ConfigureAwait(false);
        // Failures go through FriendlyFalError, so a balance lock produces the message
        // ResolveImageReferenceAsync recognizes and rethrows.
        if (!initResp.IsSuccessStatusCode)
        {
            string detail = ParseErrorDetail(await initResp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
            throw new InvalidOperationException(FriendlyFalError((int)initResp.StatusCode, detail));
        }

        // upload_url and file_url are required. A missing key throws KeyNotFoundException, which
        // counts as one failed attempt in ResolveImageReferenceAsync.
        byte[] initBytes = await initResp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        using JsonDocument initDoc = JsonDocument.Parse(initBytes);
        string? uploadUrl = initDoc.RootElement.GetProperty("upload_url").GetString();
        // fal returns the access url here.
        string? fileUrl = initDoc.RootElement.GetProperty("file_url").GetString();

        using HttpRequestMessage putReq = new(HttpMethod.Put, uploadUrl)
        {
            Content = new ByteArrayContent(jpeg)
        };
        // Set on the content headers, because Content-Type belongs to the body rather than to the
        // request.
        putReq.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

        using HttpResponseMessage putResp = await QuickClient.SendAsync(putReq, ct).ConfigureAwait(false);
        // A failed PUT throws HttpRequestException, which also counts as one failed attempt.
        putResp.EnsureSuccessStatusCode();
        // The file URL, not the upload URL, is what the edit submit references.
        return fileUrl!;
    }

    // ---- download result by its real content type ---------------------------

    /// <summary>
    /// Downloads the edited image with resilience: retries on cold CDN, and if
    /// fal hands back a JSON pointer instead of bytes, resolves the next URL.
    /// </summary>
    private async Task<byte[]> DownloadResultAsync(string mediaUrl, CancellationToken ct)
    {
        // Holds the latest failure, so the final throw reports the real cause rather than a
        // generic message.
        Exception? last = null;
        string url = mediaUrl;
        int attempt = 0;

        // Four attempts are shared by failures and pointer hops. Following a pointer costs an
        // attempt but skips the 1.2 s delay.
        while (attempt < 4)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // No status callback is passed, so the "weak internet" messages do not appear
                // during download. Each attempt can still wait up to five minutes.
                byte[] bytes = await ResilientGetAsync(new Uri(url), DownloadClient, authorized: true, null, ct).ConfigureAwait(false);
                Log($"download bytes {bytes.Length}");
                if (IsImage(bytes)) return bytes;

                // Not an image — maybe JSON naming the real CDN URL.
                string text = System.Text.Encoding.UTF8.GetString(bytes);
                string? next = ParseResultImageUrl(text);
                // The new URL must differ from the current one, so a JSON pointing at itself is
                // not followed again.
                if (!string.IsNullOrEmpty(next) && !next.Equals(url, StringComparison.Ordinal))
                {
                    url = next;
                    attempt++;
                    continue;
                }
                // Not an image and no new URL: the failure is recorded and the same URL is retried
                // after the delay.
                last = new InvalidOperationException("Fal oddał plik, który nie jest zdjęciem.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                last = ex;
                Log($"download fail {ex.GetType().Name}: {OneShortLine(ex.Message)}");
            }

            await Task.Delay(1200, ct).ConfigureAwait(false);
            attempt++;
        }

        throw last ?? new InvalidOperationException("Nie udało się pobrać wyniku z fal.");
    }

    private static HttpClient CreateDownloadClient()
    {
        // Four minutes allows for large or slow result files; every request from this client
        // carries the User-Agent header.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(4) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SelnoTia");
        return client;
    }

    private static bool IsImage(byte[] bytes)
    {
        // Anything shorter than 12 bytes is never treated as an image, even if its leading bytes
        // match.
        if (bytes.Length < 12) return false;
        if (bytes[0] == 0xFF && bytes[1] == 0xD8) return true;           // JPEG
        if (bytes[0] == 0x89 && bytes[1] == 0x50) return true;           // PNG
        if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46) return true; // WEBP
        return false;
    }

    private static void Log(string line)
    {
        try
        {
            // Appends to fal.log under the SelnoTia folder in local app data. Each line starts
            // with local time and no date.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTia");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "fal.log"), $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { /* logging never breaks the flow */ }
    }

    /// <summary>Dig an image URL out of fal's result JSON across shapes.</summary>
    private static string? ParseResultImageUrl(string json)
    {
        // Invalid JSON, such as raw image bytes, yields null instead of an exception.
        try
        {
            using var doc = JsonDocument.Parse(json);
            return FindImageUrl(doc.RootElement, 0);
        }
        catch
        {
            return null;
        }
    }

    private static string? FindImageUrl(JsonElement element, int depth)
    {
        // The recursion stops below depth 6, so deeply nested URLs are not found.
        if (depth > 6) return null;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (string key in new[] { "images", "image", "output", "payload", "data" })
                {
                    if (element.TryGetProperty(key, out JsonElement child))
                    {
                        string? found = FindImageUrl(child, depth + 1);
                        if (found is not null) return found;
                    }
                }
                // Only strings starting with "http" are accepted, case-insensitively, so data URIs
                // and relative paths are skipped.
                foreach (string key in new[] { "url", "file_url", "image_url", "uri" })
                {
                    if (element.TryGetProperty(key, out JsonElement url) && url.ValueKind == JsonValueKind.String)
                    {
                        string? text = url.GetString();
                        if (IsHttp(text)) return text;
                    }
                }
                break;
            case JsonValueKind.Array:
                // A string item is returned directly, other items are searched recursively, and
                // the first match wins.
                foreach (JsonElement item in element.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && IsHttp(item.GetString()))
                        return item.GetString();
                    string? found = FindImageUrl(item, depth + 1);
                    if (found is not null) return found;
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Matches both http and https because only the four-letter prefix is checked.
    /// </summary>
    private static bool IsHttp(string? text)
        => !string.IsNullOrWhiteSpace(text) && text.StartsWith("http", StringComparison.OrdinalIgnoreCase);

    private static string ParseErrorDetail(byte[] body)
    {
        try
        {
            // A non-object root makes TryGetProperty throw, and the catch below turns that into
            // the plain-text path.
            using var doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            // Takes the first string value among these keys. A detail array, for example, is
            // skipped and may end in the raw-body fallback.
            foreach (var key in new[] { "detail", "message", "error" })
            {
                if (root.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String)
                    return e.GetString()!;
            }
        }
        catch { /* plain text */ }
        // Falls back to the whole body decoded as UTF-8, which may be empty.
        return System.Text.Encoding.UTF8.GetString(body);
    }

    /// <summary>
    /// Marks retryable HTTP statuses so ResilientGetAsync handles them like network errors.
    /// </summary>
    private sealed class TransientHttpException : Exception
    {
        public TransientHttpException(int status) : base($"HTTP {status}") => Status = status;

        public int Status { get; }
    }

    private sealed record AccountCredits(double Balance, string Currency)
    {
        /// <summary>
        /// Interpolation uses the current culture. 12.5 USD shows as "$12.50" and 12.5 EUR as
        /// "12.50 EUR", with the culture's decimal separator.
        /// </summary>
        public string FormattedBalance =>
            Currency.Equals("USD", StringComparison.OrdinalIgnoreCase)
                ? $"${Balance:F2}"
                : $"{Balance:F2} {Currency}";
    }

    private static async Task<AccountCredits?> FetchAccountCreditsAsync(string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, FalApiHost + "/v1/account/billing?expand=credits");
        req.Headers.Authorization = new AuthenticationHeaderValue("Key", apiKey);
        using HttpResponseMessage resp = await QuickClient.SendAsync(req, ct).ConfigureAwait(false);
        // A refused billing read returns null, so the preflight moves on to the probe and key
        // check instead of failing.
        if (!resp.IsSuccessStatusCode)
            return null;

        using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
        JsonElement root = doc.RootElement;
        // Accepts the balance either inside a credits object or at the root.
        JsonElement credits = root.TryGetProperty("credits", out JsonElement c) ? c : root;
        if (!credits.TryGetProperty("balance", out JsonElement bal))
            return null;

        // Numbers are taken as-is and numeric strings are parsed with the invariant culture:
        // "12.5" gives 12.5, "abc" gives 0.
        double balance = bal.ValueKind switch
        {
            JsonValueKind.Number => bal.GetDouble(),
            JsonValueKind.String => double.TryParse(bal.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0,
            _ => 0
        };
        // A missing or null currency defaults to USD, which selects the dollar format.
        string currency = credits.TryGetProperty("currency", out JsonElement cur)
            ? cur.GetString() ?? "USD"
            : "USD";

        return new AccountCredits(balance, currency);
    }

    /// <summary>Probe CDN initiate... if balance locked, fal returns 403 with detail.</summary>
    private static async Task<string?> ProbeSpendLockAsync(string apiKey, CancellationToken ct)
    {
        // Sends the same initiate request as a real upload, but no PUT follows. A success means no
        // lock, and null is returned.
        using var req = new HttpRequestMessage(HttpMethod.Post, FalCdnInitiateUrl)
        {
            Content = JsonContent.Create(new
            {
                content_type = "image/jpeg",
                file_name = "zenviren-probe.jpg"
            })
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Key", apiKey);

        using HttpResponseMessage resp = await QuickClient.SendAsync(req, ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
            return null;

        string detail = ParseErrorDetail(await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
        // Only a lock-like detail yields a message. Other errors return null, so
        // VerifyApiKeyAccessAsync decides instead.
        return IsBalanceLock(detail)
            ? "Brak środków na koncie fal. Doładuj na fal.ai/dashboard/billing i spróbuj ponownie za chwilę."
            : null;
    }

    /// <summary>
    /// Case-insensitive substring checks against fal's error text. Any one match counts as a lock.
    /// </summary>
    private static bool IsBalanceLock(string detail)
        => detail.Contains("Exhausted balance", StringComparison.OrdinalIgnoreCase)
           || detail.Contains("User is locked", StringComparison.OrdinalIgnoreCase)
           || detail.Contains("insufficient", StringComparison.OrdinalIgnoreCase);

    /// <summary>Friendly message for fal errors — balance/locked spelled out</summary>
    private static string FriendlyFalError(int status, string? detail)
    {
        // A null detail is treated as empty, so it neither matches a lock nor adds a suffix.
        string text = detail ?? "";
        if (IsBalanceLock(text))
            return "Brak środków na koncie fal. Doładuj na fal.ai/dashboard/billing i spróbuj ponownie za chwilę.";

        // Example: status 422 with detail "bad" gives "Błąd fal (HTTP 422): bad". With a blank
        // detail it gives just "Błąd fal (HTTP 422)".
        string suffix = string.IsNullOrWhiteSpace(detail) ? "" : ": " + detail;
        return $"Błąd fal (HTTP {status}){suffix}";
    }

    private static string OneShortLine(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Each CR and LF becomes a space, so "a\r\nb" becomes "a  b".
        string singleLine = text.Replace('\r', ' ').Replace('\n', ' ');
        // Log lines and error details are kept to one line of at most 180 characters.
        return singleLine.Length <= 180 ? singleLine : singleLine[..180];
    }

    private static async Task<bool> VerifyApiKeyAccessAsync(string apiKey, CancellationToken ct)
    {
        // Requests at most one model. Any success status counts as a usable key.
        using var req = new HttpRequestMessage(HttpMethod.Get, FalApiHost + "/v1/models?limit=1");
        req.Headers.Authorization = new AuthenticationHeaderValue("Key", apiKey);
        using HttpResponseMessage resp = await QuickClient.SendAsync(req, ct).ConfigureAwait(false);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>
    /// Status polls and result reads each time out after 60 s, and a timeout is retried by
    /// ResilientGetAsync.
    /// </summary>
    private static readonly HttpClient PollClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// A single 3-minute timeout covers the one unretried submit POST.
    /// </summary>
    private static readonly HttpClient SubmitClient = new() { Timeout = TimeSpan.FromMinutes(3) };
    private static readonly HttpClient DownloadClient = CreateDownloadClient();
    /// <summary>
    /// Used for billing, probe, key check and CDN upload, each limited to 45 s.
    /// </summary>
    private static readonly HttpClient QuickClient = new() { Timeout = TimeSpan.FromSeconds(45) };
}

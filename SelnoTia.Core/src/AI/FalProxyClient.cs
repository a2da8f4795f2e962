/*
 * Sends a booth photo with its prompt to an AI proxy, waits for the job to finish and downloads
 * the edited JPEG. RunImageEditAsync submits the image as base64 JSON and reads the job id. It
 * then calls onAccepted, polls the status endpoint until the job completes or the time budget runs
 * out, and fetches the result with a few retries. Every request goes through SendAsync, which uses
 * one static HttpClient and the static BaseUrl and attaches the device token as a bearer header.
 * ReadMessage pulls a readable message out of the proxy's error bodies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SelnoTia.Core.AI;

/// <summary>Zwrócony przez pośrednik wynik zdjęcia.</summary>
public sealed class FalImageEditResult
{
    public required byte[] JpegBytes { get; init; }

    public required string RemoteUrl { get; init; }
}

/// <summary>Zleca obróbkę zdjęcia przez pośrednika AI i pobiera gotowy wynik z jego kolejki.</summary>
public sealed class FalProxyClient
{
    /// <summary>
    /// Shared by every instance and by PreflightAsync; SendAsync reads it on each call, so a change
    /// affects requests started afterwards.
    /// </summary>
    public static string BaseUrl { get; set; } = "https://fal-proxy.example";

    /// <summary>
    /// One client serves all calls; its 120-second timeout bounds each single request, not the
    /// whole job, which has its own deadline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    private readonly string _token;
    private readonly string _modelId;

    public FalProxyClient(string deviceToken, string modelId)
    {
        // Trimmed so that whitespace around the configured token does not reach the Authorization
        // header.
        _token = deviceToken.Trim();
        _modelId = modelId;
    }

    /// <summary>
    /// Returns (true, message) on a success status even when the message is empty; on a non-success
    /// status, an empty message falls back to a default. Only HttpRequestException becomes a
    /// failure tuple, so other exceptions, such as a client timeout, propagate.
    /// </summary>
    public static async Task<(bool Ok, string Message)> PreflightAsync(string deviceToken, CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync(deviceToken, HttpMethod.Get, "/v1/booth/preflight", null, ct)
                .ConfigureAwait(false);
            var message = ReadMessage(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return response.IsSuccessStatusCode
                ? (true, message)
                : (false, string.IsNullOrWhiteSpace(message) ? "Pośrednik AI nie odpowiada." : message);
        }
        catch (HttpRequestException)
        {
            return (false, "Pośrednik AI nie odpowiada. Sprawdź internet.");
        }
    }

    public async Task<FalImageEditResult> RunImageEditAsync(
        byte[] jpeg,
        string prompt,
        Action<string>? onStatus,
        Func<Task>? onAccepted,
        CancellationToken ct)
    {
        // Na dworze Wi‑Fi bywa niestabilne — poll jest idempotentny i przy chwilowym błędzie czeka,
        // zamiast porzucać wydruk.
        var req = new FalProxyImageReq(
            _modelId,
            prompt,
            Convert.ToBase64String(jpeg),
            "auto_2K",
            BoothAIPromptFormatting.IsVillainCosplayStyle(prompt));
        var bodyJson = JsonSerializer.Serialize(req);

        onStatus?.Invoke("Wysyłanie zdjęcia…");
        // The upload is sent with CancellationToken.None, so cancelling ct does not abort it; ct
        // is first honoured when the reply body is read.
        using var started = await SendAsync(_token, HttpMethod.Post, "/v1/booth/submit", bodyJson, CancellationToken.None)
            .ConfigureAwait(false);
        string? jobId;
        var startedJson = await started.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!started.IsSuccessStatusCode)
        {
            var message = ReadMessage(startedJson);
            throw new InvalidOperationException(message is { Length: > 0 }
                ? message
                : "Pośrednik AI nie przyjął zdjęcia.");
        }

        // Reached only on a success status. A body that is not JSON makes Parse throw, and a
        // missing or empty jobId throws with a fixed message.
        using var doc = JsonDocument.Parse(startedJson);
        if (!doc.RootElement.TryGetProperty("jobId", out var idNode)
            || string.IsNullOrEmpty(jobId = idNode.GetString()))
            throw new InvalidOperationException("Pośrednik AI nie oddał numeru zlecenia.");

        // onAccepted runs once the job id is known and before any polling, and it is awaited, so
        // the wait budget below starts only after it finishes.
        if (onAccepted != null)
            await onAccepted().ConfigureAwait(false);

        var deadline = DateTime.UtcNow.AddSeconds(BoothFalEditModels.FalWaitBudgetSeconds);
        var status = "";
        while (DateTime.UtcNow < deadline)
        {
            // The loop ends on COMPLETED, when the deadline passes, or by exception; each pass
            // checks cancellation first.
            ct.ThrowIfCancellationRequested();
            HttpResponseMessage polled;
            try
            {
                polled = await SendAsync(_token, HttpMethod.Get,
                        "/v1/booth/status/" + Uri.EscapeDataString(jobId),
                        null, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Słaba sieć na dworze — poll jest idempotentny, próbujemy następnym razem, nie porzucamy wydruku.
                onStatus?.Invoke("Słaby internet — czekamy…");
                // A network failure or a poll that outlasts the client timeout does not consume any
                // other budget; only the overall deadline ends the retries. The delay honours ct, so
                // cancelling throws here.
                await Task.Delay(TimeSpan.FromSeconds(1.5), ct).ConfigureAwait(false);
                continue;
            }
            using (polled)
            {
                var json = await polled.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Server errors count as transient: a retry message is shown and the loop tries
                // again after 1.5 s, still bounded by the deadline. Other non-success codes, such
                // as 4xx, fail the job with the proxy's message.
                if ((int)polled.StatusCode >= 500)
                {
                    onStatus?.Invoke("Pośrednik chwilowo nie odpowiada — sprawdzam ponownie…");
                    await Task.Delay(TimeSpan.FromSeconds(1.5), ct).ConfigureAwait(false);
                    continue;
                }
                if (!polled.IsSuccessStatusCode)
                {
                    var message = ReadMessage(json);
                    throw new InvalidOperationException(message is { Length: > 0 }
                        ? message
                        : "Pośrednik AI nie oddał statusu.");
                }
                using var stateDoc = JsonDocument.Parse(json);
                // A missing or null status reads as empty and is handled like a queued job, so
                // polling continues.
                status = stateDoc.RootElement.TryGetProperty("status", out var stateNode)
                    ? stateNode.GetString() ?? ""
                    : "";
                if (status == "COMPLETED")
                    break;
                // Any other status value ends the job as a failure, using the proxy's error text
                // when present.
                if (status is not ("IN_QUEUE" or "IN_PROGRESS" or ""))
                {
                    var error = stateDoc.RootElement.TryGetProperty("error", out var errorNode)
                        ? errorNode.GetString()
                        : null;
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                        ? "Obróbka AI nie powiodła się."
                        : error);
                }
                onStatus?.Invoke(status == "IN_PROGRESS" ? "Obróbka zdjęcia…" : "W kolejce…");
            }
            // Pacing between polls after a queued or in-progress reply.
            await Task.Delay(TimeSpan.FromSeconds(1.2), ct).ConfigureAwait(false);
        }
        // Reached when the deadline passes without a COMPLETED status.
        if (status != "COMPLETED")
            throw new InvalidOperationException("Obróbka AI trwa zbyt długo.");

        byte[]? ready = null;
        // Up to four downloads, with 1.5 s before each retry, which adds at most 4.5 s of waiting
        // on top of request time. Non-success replies and bodies lacking the JPEG start marker FF
        // D8 count as failed attempts. Exceptions from SendAsync are not caught here and end the
        // method.
        for (var attempt = 0; attempt < 4 && ready == null; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromSeconds(1.5), ct).ConfigureAwait(false);
            using var result = await SendAsync(_token, HttpMethod.Get,
                    "/v1/booth/result/" + Uri.EscapeDataString(jobId),
                    null, ct)
                .ConfigureAwait(false);
            if (!result.IsSuccessStatusCode)
                continue;
            var bytes = await result.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
                ready = bytes;
        }
        if (ready == null)
            throw new InvalidOperationException("Nie udało się pobrać gotowego zdjęcia.");
        return new FalImageEditResult { JpegBytes = ready, RemoteUrl = "" };
    }

    private static async Task<HttpResponseMessage> SendAsync(string token, HttpMethod method, string path, string? json,
        CancellationToken ct)
    {
        // The request message is disposed once the response comes back; the response belongs to
        // the caller, which disposes it with using.
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await Http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an empty string for a blank body (parsed as "{}"), malformed JSON, a missing message
    /// property, or a non-string message, whose GetString throws and is caught.
    /// </summary>
    private static string ReadMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            return doc.RootElement.TryGetProperty("message", out var message) ? message.GetString() ?? "" : "";
        }
        catch
        {
            return "";
        }
    }
}

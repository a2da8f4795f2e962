// Stand-in for fal.ai as FalQueueClient calls it (storage upload, queue submit/status/response,
// result image, billing and models): not fal and no image model; an edit is a greyscale copy of
// the uploaded photo. Keys exist only once a test issues one in-process (IssueKey); any other key
// is refused with 401.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace SelnoTia.Stubs.Server;

/// <summary>
/// Answers FalQueueClient from static in-memory dictionaries that last for the whole process and
/// are shared by every test using it: issued keys with their balances, uploaded and result files by
/// id, and jobs by request id. A job is found only with the key that submitted it. Its status
/// follows the count of status calls rather than time or work done, unlike fal, where status tracks
/// the model's progress. The result is refused with 400 until the third status call.
/// </summary>
public static class FalStub
{
    private sealed class Job(string key, string resultId)
    {
        public string Key { get; } = key;
        public string ResultId { get; } = resultId;
        public int Polls;
    }

    private static readonly ConcurrentDictionary<string, double> BalanceByKey = new();
    private static readonly ConcurrentDictionary<string, byte[]> Files = new();
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();

    /// <summary>A new API key with this account balance (USD).</summary>
    public static string IssueKey(double balance)
    {
        var key = "fal_" + Guid.NewGuid().ToString("N");
        BalanceByKey[key] = balance;
        return key;
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/account/billing", (HttpRequest request) => KeyOf(request) is { } key
            // The balance goes out as a dot-decimal string, a shape FalQueueClient reads too.
            ? Results.Json(new { credits = new { balance = BalanceByKey[key].ToString(CultureInfo.InvariantCulture), currency = "USD" } })
            : Refuse());

        app.MapGet("/v1/models", (HttpRequest request) => KeyOf(request) is null
            ? Refuse()
            : Results.Json(new { models = Array.Empty<object>() }));

        app.MapPost("/storage/upload/initiate", (HttpRequest request) =>
        {
            if (KeyOf(request) is null) return Refuse();
            var id = Guid.NewGuid().ToString("N");
            Files[id] = [];
            return Results.Json(new { upload_url = $"{Base(request)}/fal/files/{id}", file_url = $"{Base(request)}/fal/files/{id}" });
        });

        app.MapPut("/fal/files/{id}", async (HttpRequest request, string id) =>
        {
            // Only an initiated upload may be written, and only once.
            if (!Files.TryGetValue(id, out var held) || held.Length > 0) return Results.NotFound();
            using var bytes = new MemoryStream();
            await request.Body.CopyToAsync(bytes);
            Files[id] = bytes.ToArray();
            return Results.Ok();
        });

        app.MapGet("/fal/files/{id}", (string id) => Files.TryGetValue(id, out var bytes) && bytes.Length > 0
            ? Results.Bytes(bytes, "image/jpeg")
            : Results.NotFound());

        app.MapPost("/fal-ai/{**model}", async (HttpRequest request) =>
        {
            if (KeyOf(request) is not { } key) return Refuse();
            using var body = await JsonDocument.ParseAsync(request.Body);
            var prompt = body.RootElement.TryGetProperty("prompt", out var p) ? p.GetString() : null;
            var imageUrl = body.RootElement.TryGetProperty("image_urls", out var urls) && urls.GetArrayLength() > 0
                ? urls[0].GetString() ?? ""
                : "";
            var edited = ReadImage(request, imageUrl) is { } source ? AiProxyStub.Greyscale(source) : null;
            if (string.IsNullOrWhiteSpace(prompt) || edited is null)
                return Results.Json(new { detail = "prompt and a readable image_urls[0] are required" }, statusCode: 422);
            var resultId = Guid.NewGuid().ToString("N");
            Files[resultId] = edited;
            var requestId = Guid.NewGuid().ToString("N");
            Jobs[requestId] = new Job(key, resultId);
            var responseUrl = $"{Base(request)}/fal/requests/{requestId}";
            return Results.Json(new { request_id = requestId, status_url = responseUrl + "/status", response_url = responseUrl });
        });

        app.MapGet("/fal/requests/{id}/status", (HttpRequest request, string id) =>
        {
            if (Find(request, id) is not { } job) return Refuse();
            // Each poll moves the job one step: queued, in progress, completed.
            return Interlocked.Increment(ref job.Polls) switch
            {
                1 => Results.Json(new { status = "IN_QUEUE" }),
                2 => Results.Json(new { status = "IN_PROGRESS" }),
                _ => Results.Json(new { status = "COMPLETED", response_url = $"{Base(request)}/fal/requests/{id}" })
            };
        });

        app.MapGet("/fal/requests/{id}", (HttpRequest request, string id) =>
            Find(request, id) is not { } job ? Refuse()
            : job.Polls < 3 ? Results.Json(new { detail = "request is not completed" }, statusCode: 400)
            : Results.Json(new { images = new[] { new { url = $"{Base(request)}/fal/files/{job.ResultId}", content_type = "image/jpeg" } } }));
    }

    /// <summary>The upload's bytes: one of this stand-in's files, or a data URI.</summary>
    private static byte[]? ReadImage(HttpRequest request, string url)
    {
        const string dataUri = "data:image/jpeg;base64,";
        if (url.StartsWith(dataUri, StringComparison.Ordinal))
        {
            try { return Convert.FromBase64String(url[dataUri.Length..]); } catch (FormatException) { return null; }
        }
        var prefix = $"{Base(request)}/fal/files/";
        return url.StartsWith(prefix, StringComparison.Ordinal) && Files.TryGetValue(url[prefix.Length..], out var bytes)
            ? bytes
            : null;
    }

    private static Job? Find(HttpRequest request, string id) =>
        Jobs.TryGetValue(id, out var job) && job.Key == KeyOf(request) ? job : null;

    /// <summary>The request's issued key from "Authorization: Key ...", or null.</summary>
    private static string? KeyOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var key = header.StartsWith("Key ", StringComparison.OrdinalIgnoreCase) ? header[4..].Trim() : null;
        return key is not null && BalanceByKey.ContainsKey(key) ? key : null;
    }

    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static IResult Refuse() => Results.Json(new { detail = "Invalid or missing API key" }, statusCode: 401);
}

// Stand-in for the QR share worker (BoothCloudShareSettings.WorkerBaseUrl), as BoothCloudQRShareClient
// and BoothConnectivity call it: health, feed key, gallery sessions with their file uploads, finalize,
// purge, and the galleries the guests open from the QR code. Files are kept in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SelnoTia.Stubs.Server;

/// <summary>
/// Keeps every gallery session in a static in-memory dictionary for the life of the process. A
/// device credential, either a token from DeviceTokens or the in-process UploadSecret, is hashed
/// into a 16-character feed key that groups that device's sessions for the feed page and for
/// purges. File uploads and finalize instead need the session's own upload token as a Bearer
/// header. Files listed with an external URL when the session is created are stored as redirects,
/// with no bytes.
/// </summary>
public static class ShareWorkerStub
{
    /// <summary>The upload key this worker accepts besides device tokens; set in-process (none by default).</summary>
    public static string? UploadSecret { get; set; }

    private const string Refused = "Budka nie jest zalogowana do konta (nieznany token urządzenia lub klucz uploadu).";

    private sealed record StoredFile(byte[] Bytes, string ContentType, string? ExternalUrl);

    private sealed record Session(string Id, string UploadToken, string FeedKey, string ArchiveName)
    {
        public bool Finalized { get; set; }
        public ConcurrentDictionary<string, StoredFile> Files { get; } = new();
    }

    private static readonly ConcurrentDictionary<string, Session> Sessions = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/health", () => Results.Ok(new { ok = true }));

        app.MapGet("/api/booth/feed-key", (HttpRequest req) =>
            FeedKeyOf(req) is { } key ? Results.Ok(new { feedUrl = Origin(req) + "/feed/" + key }) : Results.Text(Refused, statusCode: 401));

        app.MapPost("/api/sessions", (HttpRequest req, CreateBody body) =>
        {
            if (FeedKeyOf(req) is not { } key)
                return Results.Text(Refused, statusCode: 401);
            var session = new Session(NewCode(10), NewCode(32), key, body.ArchiveName ?? "");
            foreach (var f in body.Files ?? [])
                if (!string.IsNullOrEmpty(f.ExternalUrl))
                    session.Files[f.Name] = new StoredFile([], "", f.ExternalUrl);
            Sessions[session.Id] = session;
            var origin = Origin(req);
            return Results.Ok(new
            {
                feedUrl = origin + "/feed/" + key,
                sessionId = session.Id,
                uploadToken = session.UploadToken,
                galleryUrl = origin + "/g/" + session.Id,
                expiresAt = DateTime.UtcNow.AddDays(30).ToString("O"),
            });
        });

        app.MapPut("/api/sessions/{id}/files/{name}", async (HttpRequest req, string id, string name) =>
        {
            if (SessionFor(req, id) is not { } session)
                return Results.Text("Nieznana sesja albo zły token uploadu.", statusCode: 401);
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            session.Files[name] = new StoredFile(ms.ToArray(), req.ContentType ?? "application/octet-stream", null);
            return Results.Ok(new { name, size = ms.Length });
        });

        app.MapPost("/api/sessions/{id}/finalize", (HttpRequest req, string id) =>
        {
            if (SessionFor(req, id) is not { } session)
                return Results.Text("Nieznana sesja albo zły token uploadu.", statusCode: 401);
            session.Finalized = true;
            return Results.Ok(new { files = session.Files.Count });
        });

        // Removes the named files from every gallery of the same device.
        app.MapPost("/api/sessions/purge-files", (HttpRequest req, PurgeBody body) =>
        {
            if (FeedKeyOf(req) is not { } key)
                return Results.Text(Refused, statusCode: 401);
            var removed = Sessions.Values.Where(s => s.FeedKey == key)
                .Sum(s => (body.Files ?? []).Count(n => s.Files.TryRemove(n, out _)));
            return Results.Ok(new { removed });
        });

        app.MapGet("/f/{id}/{name}", (string id, string name) =>
            Sessions.TryGetValue(id, out var s) && s.Files.TryGetValue(name, out var f)
                ? f.ExternalUrl is { } url ? Results.Redirect(url) : Results.File(f.Bytes, f.ContentType)
                : Results.NotFound());

        app.MapGet("/g/{id}", (string id) =>
        {
            if (!Sessions.TryGetValue(id, out var s))
                return Results.NotFound();
            var html = new StringBuilder($"<!doctype html><meta charset=utf-8><title>Galeria</title><h1>{WebUtility.HtmlEncode(s.ArchiveName)}</h1>");
            if (!s.Finalized)
                html.Append("<p>Zdjęcia jeszcze się wgrywają…</p>");
            foreach (var name in s.Files.Keys.Order(StringComparer.Ordinal))
            {
                var href = $"/f/{s.Id}/{Uri.EscapeDataString(name)}";
                html.Append($"<p><a href=\"{href}\" download><img src=\"{href}\" width=320 alt=\"{WebUtility.HtmlEncode(name)}\"></a></p>");
            }
            return Results.Content(html.ToString(), "text/html; charset=utf-8");
        });

        app.MapGet("/feed/{key}", (string key) =>
        {
            var links = Sessions.Values.Where(s => s.FeedKey == key)
                .Select(s => $"<p><a href=\"/g/{s.Id}\">{WebUtility.HtmlEncode(s.ArchiveName)} ({s.Files.Count})</a></p>");
            return Results.Content("<!doctype html><meta charset=utf-8><title>Galerie</title>" + string.Concat(links), "text/html; charset=utf-8");
        });
    }

    /// <summary>The device's feed key (a hash of its credential), or null when the credential is not accepted.</summary>
    private static string? FeedKeyOf(HttpRequest req)
    {
        var token = req.Headers["X-Booth-Device-Token"].ToString();
        var key = req.Headers["X-Booth-Upload-Key"].ToString();
        var credential = DeviceTokens.IsValid(token) ? token
            : UploadSecret is { Length: > 0 } secret && key == secret ? "upload-key:" + key
            : null;
        return credential is null ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(credential)))[..16];
    }

    private static Session? SessionFor(HttpRequest req, string id) =>
        Sessions.TryGetValue(id, out var s) && req.Headers.Authorization.ToString() == "Bearer " + s.UploadToken ? s : null;

    private static string Origin(HttpRequest req) => $"{req.Scheme}://{req.Host}";

    private static string NewCode(int length) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(length))[..length];

    private sealed record FileEntry(string Name, string? ExternalUrl);
    private sealed record CreateBody(List<FileEntry>? Files, string? ArchiveName);
    private sealed record PurgeBody(List<string>? Files);
}

// Stand-in for the booth's AI proxy (FalProxyClient: preflight, submit, status, result under
// /v1/booth). Not the real proxy and no image model: a job's "edit" is a greyscale copy of the
// uploaded photo. Jobs end FAILED instead while a test sets AiProxyStub.FailJobs in-process.
using System.Collections.Concurrent;
using System.Text.Json;
using SkiaSharp;

namespace SelnoTia.Stubs.Server;

public static class AiProxyStub
{
    /// <summary>Set in-process by a test: jobs submitted while it is on end FAILED.</summary>
    public static bool FailJobs { get; set; }

    private sealed class Job(string email, byte[] result, bool fail)
    {
        public string Email { get; } = email;
        public byte[] Result { get; } = result;
        public bool Fail { get; } = fail;
        public int Polls;
        public bool Done => !Fail && Polls >= 3;
    }

    private static readonly ConcurrentDictionary<string, Job> Jobs = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/booth/preflight", (HttpRequest request) => DeviceTokens.EmailOf(request) is null
            ? Refuse()
            : Results.Json(new { message = "Pośrednik AI gotowy." }));

        app.MapPost("/v1/booth/submit", async (HttpRequest request) =>
        {
            if (DeviceTokens.EmailOf(request) is not { } email) return Refuse();
            using var body = await JsonDocument.ParseAsync(request.Body);
            var prompt = body.RootElement.TryGetProperty("prompt", out var p) ? p.GetString() : null;
            var image = body.RootElement.TryGetProperty("imageBase64", out var i) ? i.GetString() : null;
            byte[]? edited = null;
            try { edited = Greyscale(Convert.FromBase64String(image ?? "")); } catch (FormatException) { }
            if (string.IsNullOrWhiteSpace(prompt) || edited is null)
                return Results.Json(new { message = "Brak stylu albo zdjęcia w zleceniu." }, statusCode: 400);
            var jobId = Guid.NewGuid().ToString("N");
            Jobs[jobId] = new Job(email, edited, FailJobs);
            return Results.Json(new { jobId });
        });

        app.MapGet("/v1/booth/status/{jobId}", (HttpRequest request, string jobId) =>
        {
            if (Find(request, jobId) is not { } job) return Missing(request);
            // Each poll moves the job one step: queued, then in progress, then its end.
            int polls = Interlocked.Increment(ref job.Polls);
            return polls switch
            {
                1 => Results.Json(new { status = "IN_QUEUE" }),
                2 => Results.Json(new { status = "IN_PROGRESS" }),
                _ when job.Fail => Results.Json(new { status = "FAILED", error = "Model AI odrzucił zdjęcie." }),
                _ => Results.Json(new { status = "COMPLETED" })
            };
        });

        app.MapGet("/v1/booth/result/{jobId}", (HttpRequest request, string jobId) =>
            Find(request, jobId) is not { } job ? Missing(request)
            : job.Done ? Results.Bytes(job.Result, "image/jpeg")
            : Results.Json(new { message = "Zlecenie nie jest gotowe." }, statusCode: 409));
    }

    /// <summary>A greyscale JPEG of the image, or null when the bytes are no image.</summary>
    internal static byte[]? Greyscale(byte[] jpeg)
    {
        using var source = SKBitmap.Decode(jpeg);
        if (source is null) return null;
        using var surface = SKSurface.Create(new SKImageInfo(source.Width, source.Height));
        using var paint = new SKPaint
        {
            ColorFilter = SKColorFilter.CreateColorMatrix(
            [
                0.299f, 0.587f, 0.114f, 0, 0,
                0.299f, 0.587f, 0.114f, 0, 0,
                0.299f, 0.587f, 0.114f, 0, 0,
                0, 0, 0, 1, 0
            ])
        };
        surface.Canvas.DrawBitmap(source, 0, 0, paint);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }

    private static Job? Find(HttpRequest request, string jobId) =>
        Jobs.TryGetValue(jobId, out var job) && job.Email == DeviceTokens.EmailOf(request) ? job : null;

    private static IResult Missing(HttpRequest request) => DeviceTokens.EmailOf(request) is null
        ? Refuse()
        : Results.Json(new { message = "Nie ma takiego zlecenia." }, statusCode: 404);

    private static IResult Refuse() =>
        Results.Json(new { message = "Fotobudka nie jest zalogowana." }, statusCode: 401);
}

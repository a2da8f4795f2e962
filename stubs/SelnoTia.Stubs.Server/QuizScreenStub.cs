// Stand-in for the quiz screen computer (BoothQuizLiveSettings.PushBaseUrl), as BoothQuizLiveClient
// calls it: the version probe, and the booth's items pushed and withdrawn by key.
using System.Collections.Concurrent;

namespace SelnoTia.Stubs.Server;

public static class QuizScreenStub
{
    public sealed record QuizFile(string FileName, string? ImageUrl, string? Base64);
    public sealed record QuizItem(string Kind, string Key, QuizFile? Raw, QuizFile? Ai, QuizFile? File);

    private static readonly ConcurrentDictionary<string, QuizItem> ByKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The items the screen holds now, by key.</summary>
    public static IReadOnlyDictionary<string, QuizItem> Items => ByKey;

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/version", () => Results.Ok(new { app = "quiz", version = "1.0" }));

        app.MapPost("/api/booth-live/push-items", (PushBody body) =>
        {
            foreach (var item in body.Items ?? [])
                ByKey[item.Key] = item;
            return Results.Ok(new { stored = body.Items?.Count ?? 0 });
        });

        app.MapPost("/api/booth-live/remove", (RemoveBody body) =>
            Results.Ok(new { removed = (body.PairKeys ?? []).Count(k => ByKey.TryRemove(k, out _)) }));
    }

    private sealed record PushBody(List<QuizItem>? Items);
    private sealed record RemoveBody(List<string>? PairKeys);
}

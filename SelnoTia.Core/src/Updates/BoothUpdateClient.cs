/*
 * Fetches an update offer from the configured host and downloads the installer it points to.
 * CheckAsync clears the shared Available offer and sets it again only when the server reports a
 * newer version whose download URL lies under UpdateHost. DownloadAsync takes such an offer,
 * streams the file into the user's Downloads folder and compares its SHA-256 with the offer's when
 * one is given. Both calls share one HttpClient with a five-minute timeout.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelnoTia.Core.Updates;

/// <summary>
/// Aktualizacja aplikacji z panelu. Trzymamy stan tu, żeby
/// przycisk w menu mógł pokazać się od razu po starcie.
/// </summary>
public sealed record BoothUpdateOffer(Version Version, string Changelog, string Url, string Sha256);

public static class BoothUpdateClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static BoothUpdateOffer? Available { get; private set; }

    /// <summary>The update site; the check goes here and downloads must stay on it.</summary>
    public static string UpdateHost { get; set; } = "https://updates.booth.example";

    public static async Task<BoothUpdateOffer?> CheckAsync(Version current, CancellationToken ct = default)
    {
        // Cleared first, so a check that fails, is rejected or throws leaves no earlier offer
        // behind.
        Available = null;
        // The millisecond timestamp in the query, together with the no-cache headers below, makes
        // each request distinct, so a cache cannot answer with an old offer.
        var url = UpdateHost + "/api/booth/update?_=" +
                  DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var dto = JsonSerializer.Deserialize<UpdateDto>(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), Json);
        // Only strictly newer versions count: with current 1.4.0, a reported 1.4.0 or 1.3.9 gives
        // null, while 1.4.1 gives an offer.
        if (dto is null || !Version.TryParse(dto.Version, out var version) || version <= current)
        {
            return null;
        }

        var downloadUrl = dto.Url?.Trim() ?? "";
        // The trailing slash means the URL must have a path under the host itself. A longer host
        // name that merely begins with the same text is refused, and a missing URL becomes empty
        // and is refused too.
        if (!downloadUrl.StartsWith(UpdateHost + "/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var offer = new BoothUpdateOffer(version, dto.Changelog?.Trim() ?? "", downloadUrl, dto.Sha256?.Trim() ?? "");
        Available = offer;
        return offer;
    }

    public static async Task<string> DownloadAsync(BoothUpdateOffer offer, CancellationToken ct = default)
    {
        // The file name comes from the URL's last path segment. A URL ending in a slash gives an
        // empty name and falls back to the default.
        var name = Path.GetFileName(new Uri(offer.Url).LocalPath);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "SelnoTia-Setup.exe";
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(folder);
        // File.Create below overwrites any existing file with the same name.
        var path = Path.Combine(folder, name);

        using var response = await Http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Nie udało się pobrać nowej wersji.");
        }

        await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var output = File.Create(path))
        {
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
        }

        // The hash is checked only when the offer carries one. Convert.ToHexString returns
        // uppercase hex, hence the case-insensitive comparison.
        if (offer.Sha256.Length > 0)
        {
            await using var verify = File.OpenRead(path);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(verify, ct).ConfigureAwait(false));
            if (!hash.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching file is closed and removed before throwing so a later run does not
                // pick it up.
                await verify.DisposeAsync().ConfigureAwait(false);
                TryDelete(path);
                throw new InvalidOperationException("Pobrany plik się nie zgadza. Spróbuj jeszcze raz.");
            }
        }

        return path;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* plik może być zajęty */ }
    }

    private sealed class UpdateDto
    {
        public string? Version { get; set; }
        public string? Changelog { get; set; }
        public string? Url { get; set; }
        public string? Sha256 { get; set; }
    }
}

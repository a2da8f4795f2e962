/*
 * Sends a photo session's files to a quiz computer on the local network, and can later ask it to
 * remove them. NotifyFromGalleryAsync groups the session's files by shot, builds items holding a
 * gallery image URL and/or the file's Base64, and POSTs them as JSON to a push URL. The push URL
 * comes from ResolvePushUrlAsync, tried in this order: manual setting, the process-wide
 * `_sessionPushUrl`, an unexpired disk cache, a temp beacon file, then a LAN scan. Remember and
 * Forget keep `_sessionPushUrl` and the cache file in step. ScanGate keeps concurrent callers from
 * scanning at once.
 */
namespace SelnoTia.Core.Share;

using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SelnoTia.Core.Models;

/// <summary>
/// Wysyła do komputera quizu adresy i Base64 plików z tej sesji.
/// </summary>
public static class BoothQuizLiveClient {
    /// <summary>
    /// One client is shared by pushes, removals and probes. Probes cancel after their own short
    /// per-call timeouts, well before the 25 s limit.
    /// </summary>
    private static readonly HttpClient PushClient = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// camelCase names and dropped nulls, so an item with no Raw file simply has no "raw" property
    /// in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Lets only one LAN scan run at a time; waiting callers reuse the URL the first scan stored.
    /// </summary>
    private static readonly SemaphoreSlim ScanGate = new(1, 1);
    /// <summary>
    /// Push URL found or configured in this process; it is checked before the disk cache and is
    /// cleared only by Forget.
    /// </summary>
    private static string? _sessionPushUrl;

    /// <summary>
    /// Returns true only when some push URL accepted the items. It returns false if the feature is
    /// off, no file yields an item, or no quiz host is found.
    /// </summary>
    public static async Task<bool> NotifyFromGalleryAsync(
        BoothQuizLiveSettings settings,
        string galleryUrl,
        IReadOnlyList<string> localPaths,
        string? workerBaseUrl,
        CancellationToken ct = default) {
        if (!settings.Enabled) {
            return false;
        }

        var items = BuildItems(settings, galleryUrl, localPaths);
        if (items.Count == 0) {
            return false;
        }

        var push = await ResolvePushUrlAsync(settings.PushBaseUrl, ct).ConfigureAwait(false);
        if (push == null) {
            return false;
        }

        // On success the URL is stored in memory and on disk, with a new six-hour expiry.
        if (await PostItemsAsync(push, items, workerBaseUrl, ct).ConfigureAwait(false)) {
            Remember(push);
            return true;
        }

        // A manually set URL is never replaced by discovery; a failed push to it simply reports
        // false.
        if (!string.IsNullOrWhiteSpace(settings.PushBaseUrl)) {
            return false;
        }

        // A stale discovered URL is dropped so the next lookup skips memory and cache and runs the
        // beacon and scan again. A rediscovered URL equal to the failed one is not retried.
        Forget();
        var again = await ResolvePushUrlAsync("", ct).ConfigureAwait(false);
        if (again == null || string.Equals(again, push, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        if (await PostItemsAsync(again, items, workerBaseUrl, ct).ConfigureAwait(false)) {
            Remember(again);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Best-effort removal. Blank and exact-duplicate keys are dropped, network errors are
    /// swallowed and the response status is not checked.
    /// </summary>
    public static async Task RemoveAsync(
        BoothQuizLiveSettings settings,
        IReadOnlyList<string> pairKeys,
        CancellationToken ct = default) {
        if (!settings.Enabled) {
            return;
        }

        var keys = pairKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
        if (keys.Count == 0) {
            return;
        }

        var push = await ResolvePushUrlAsync(settings.PushBaseUrl, ct).ConfigureAwait(false);
        if (push == null) {
            return;
        }

        // Derives the removal endpoint from the push URL. For example,
        // ".../api/booth-live/push-items" becomes ".../api/booth-live/remove". The second Replace
        // then finds no "/push", and if neither suffix was present "/remove" is appended.
        var url = push.Replace("/push-items", "/remove", StringComparison.OrdinalIgnoreCase)
            .Replace("/push", "/remove", StringComparison.OrdinalIgnoreCase);
        if (!url.Contains("/remove", StringComparison.OrdinalIgnoreCase)) {
            url = url.TrimEnd('/') + "/remove";
        }

        try {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { pairKeys = keys }),
                Encoding.UTF8,
                "application/json");
            using var _ = await PushClient.SendAsync(req, ct).ConfigureAwait(false);
        } catch {
        }
    }

    /// <summary>Klucze składane do mapy na komputerze.</summary>
    public static IReadOnlyList<string> PairKeys(IEnumerable<string> fileNames) {
        var keys = new List<string>();
        foreach (var name in fileNames) {
            var p = Parse(Path.GetFileName(name));
            if (p == null) {
                continue;
            }

            keys.Add(p.Value.Base);
            keys.Add(p.Value.Base + ":" + p.Value.Slot);
            keys.Add(p.Value.Base + ":ai");
            keys.Add(p.Value.Base + ":wydruk");
        }

        return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static async Task<bool> PostItemsAsync(
        string pushUrl,
        List<QuizItem> items,
        string? workerBaseUrl,
        CancellationToken ct) {
        try {
            // The body holds items, workerBaseUrl and galleryUrl. The galleryUrl comes from
            // BoothCloudQRShareClient.LastFeedUrl, not from this method's caller.
            var body = JsonSerializer.Serialize(new {
                items,
                workerBaseUrl,
                galleryUrl = BoothCloudQRShareClient.LastFeedUrl
            }, Json);
            using var req = new HttpRequestMessage(HttpMethod.Post, pushUrl);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var res = await PushClient.SendAsync(req, ct).ConfigureAwait(false);
            // Any status below 400 counts as accepted, including redirects. Exceptions and
            // timeouts return false.
            return (int)res.StatusCode < 400;
        } catch {
            return false;
        }
    }

    private static List<QuizItem> BuildItems(
        BoothQuizLiveSettings settings,
        string galleryUrl,
        IReadOnlyList<string> localPaths) {
        Uri? galleryUri = null;
        string? sessionCode = null;
        string? edgeOrigin = null;
        // Only absolute http/https gallery URLs give image URLs. The session code is the last path
        // segment, so a path "/g/ABC/" gives "ABC", and image links become origin + "/f/ABC/" +
        // escaped file name.
        if (Uri.TryCreate(galleryUrl, UriKind.Absolute, out var gUri)
            && gUri.Scheme is "http" or "https") {
            galleryUri = gUri;
            sessionCode = gUri.AbsolutePath.Trim('/').Split('/').LastOrDefault();
            edgeOrigin = gUri.GetLeftPart(UriPartial.Authority);
        }

        var pairs = new Dictionary<string, Slot>(StringComparer.Ordinal);
        foreach (var path in localPaths) {
            // Names are sanitized before parsing. Valid shot names keep only digits, '_', '-' and
            // '.', so sanitizing leaves them unchanged.
            var clean = Sanitize(Path.GetFileName(path));
            var p = Parse(clean);
            if (p == null) {
                continue;
            }

            // Files sharing a base fill one Slot. A second file with the same base and slot
            // overwrites the first.
            if (!pairs.TryGetValue(p.Value.Base, out var slot)) {
                slot = new Slot();
            }

            string? imageUrl = null;
            if (galleryUri != null && !string.IsNullOrEmpty(sessionCode) && !string.IsNullOrEmpty(edgeOrigin)) {
                imageUrl = $"{edgeOrigin}/f/{sessionCode}/{Uri.EscapeDataString(clean)}";
            }

            var base64 = ReadJpegBase64(path);
            // A file is skipped only when it has neither an image URL nor readable content. With a
            // valid gallery URL it is kept even if the file can't be read.
            if (imageUrl == null && base64 == null) {
                continue;
            }

            var file = new QuizFile(clean, imageUrl, base64);
            switch (p.Value.Slot) {
                case "wydruk":
                    slot.Wydruk = file;
                    break;
                case "raw":
                    slot.Raw = file;
                    break;
                case "ai":
                    slot.Ai = file;
                    break;
            }

            pairs[p.Value.Base] = slot;
        }

        var items = new List<QuizItem>();
        // Shots are emitted in ordinal base order. A print becomes its own item keyed base:wydruk.
        // When photos and AI are both shared and both exist, one "ai-pair" item keyed by the base
        // replaces the separate raw and AI items, which is why the loop continues.
        foreach (var (baseName, slot) in pairs.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            if (settings.SharePrint && slot.Wydruk != null) {
                items.Add(new QuizItem("classic", baseName + ":wydruk", null, null, slot.Wydruk));
            }

            if (settings.SharePhotos && settings.ShareAi && slot.Raw != null && slot.Ai != null) {
                items.Add(new QuizItem("ai-pair", baseName, slot.Raw, slot.Ai, null));
                continue;
            }

            if (settings.SharePhotos && slot.Raw != null) {
                items.Add(new QuizItem("classic", baseName, null, null, slot.Raw));
            }

            if (settings.ShareAi && slot.Ai != null) {
                items.Add(new QuizItem("classic", baseName + ":ai", null, null, slot.Ai));
            }
        }

        return items;
    }

    /// <summary>
    /// A manual value is stored in memory only, not on disk, so later calls with an empty setting
    /// reuse it for the rest of the process.
    /// </summary>
    private static async Task<string?> ResolvePushUrlAsync(string? manual, CancellationToken ct) {
        var normalized = Normalize(manual);
        if (normalized != null) {
            _sessionPushUrl = normalized;
            return normalized;
        }

        if (_sessionPushUrl != null) {
            return _sessionPushUrl;
        }

        var cached = ReadCache();
        if (cached != null) {
            _sessionPushUrl = cached;
            return cached;
        }

        // A beacon URL is written to the disk cache, unlike a manual one.
        var lan = await ReadLanBeaconAsync().ConfigureAwait(false);
        if (lan != null) {
            Remember(lan);
            return lan;
        }

        return await ScanAsync(ct).ConfigureAwait(false);
    }

    private static async Task<string?> ScanAsync(CancellationToken ct) {
        await ScanGate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // Re-checked inside the gate so a caller that waited behind a finished scan returns
            // its result instead of scanning again.
            if (_sessionPushUrl != null) {
                return _sessionPushUrl;
            }

            var hosts = ScanHosts().ToList();
            // Probes 24 hosts in parallel per batch. The first hit in host order within the
            // earliest successful batch wins. Cancellation is checked only between batches, since
            // probes take no caller token.
            const int batch = 24;
            for (var i = 0; i < hosts.Count; i += batch) {
                ct.ThrowIfCancellationRequested();
                var tasks = hosts.Skip(i).Take(batch).Select(ProbeHostAsync).ToArray();
                var results = await Task.WhenAll(tasks).ConfigureAwait(false);
                var hit = results.FirstOrDefault(u => u != null);
                if (hit != null) {
                    Remember(hit);
                    return hit;
                }
            }

            return null;
        } finally {
            ScanGate.Release();
        }
    }

    /// <summary>
    /// Tries plain HTTP on port 3000 (250 ms) before HTTPS on 3443 (400 ms), so a silent host costs
    /// about 650 ms.
    /// </summary>
    private static async Task<string?> ProbeHostAsync(string host) {
        if (await ProbeAsync($"http://{host}:3000/api/version", 250).ConfigureAwait(false)) {
            return $"http://{host}:3000/api/booth-live/push-items";
        }

        if (await ProbeAsync($"https://{host}:3443/api/version", 400).ConfigureAwait(false)) {
            return $"https://{host}:3443/api/booth-live/push-items";
        }

        return null;
    }

    private static async Task<bool> ProbeAsync(string url, int timeoutMs) {
        try {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var res = await PushClient.GetAsync(url, cts.Token).ConfigureAwait(false);
            var code = (int)res.StatusCode;
            // Only 2xx counts. Errors, timeouts and other statuses return false.
            return code is >= 200 and < 300;
        } catch {
            return false;
        }
    }

    private static IEnumerable<string> ScanHosts() {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (seen.Add("127.0.0.1")) {
            yield return "127.0.0.1";
        }

        foreach (var ip in LocalIpv4()) {
            if (seen.Add(ip)) {
                yield return ip;
            }
        }

        foreach (var name in new[] { "zenviren-quiz.local", "Zenviren-Quiz.local", "zenvirenquiz.local" }) {
            if (seen.Add(name)) {
                yield return name;
            }
        }

        foreach (var ip in LocalIpv4()) {
            var parts = ip.Split('.');
            if (parts.Length != 4) {
                continue;
            }

            var prefix = string.Join('.', parts.Take(3));
            for (var i = 1; i <= 254; i++) {
                var candidate = $"{prefix}.{i}";
                if (seen.Add(candidate)) {
                    yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// Reads a JSON beacon file from the temp folder, takes its "pushItems" string and accepts it
    /// only if the matching /api/version probe answers 2xx within 500 ms. A malformed file or a
    /// non-string value throws and is caught as null.
    /// </summary>
    private static async Task<string?> ReadLanBeaconAsync() {
        try {
            var beacon = Path.Combine(Path.GetTempPath(), "zenviren-quiz-lan.json");
            if (!File.Exists(beacon)) {
                return null;
            }

            var text = await File.ReadAllTextAsync(beacon).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("pushItems", out var itemsEl)) {
                return null;
            }

            var url = itemsEl.GetString();
            if (string.IsNullOrWhiteSpace(url)) {
                return null;
            }

            if (await ProbeAsync(url.Replace("/api/booth-live/push-items", "/api/version", StringComparison.OrdinalIgnoreCase), 500)
                    .ConfigureAwait(false)) {
                return url;
            }
        } catch {
        }

        return null;
    }

    /// <summary>
    /// Yields IPv4 addresses of interfaces that are up, skipping loopback and link-local
    /// 169.254.x.x addresses.
    /// </summary>
    private static IEnumerable<string> LocalIpv4() {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
            if (ni.OperationalStatus != OperationalStatus.Up
                || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
                continue;
            }

            foreach (var addr in ni.GetIPProperties().UnicastAddresses) {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) {
                    continue;
                }

                if (IPAddress.IsLoopback(addr.Address)) {
                    continue;
                }

                var ip = addr.Address.ToString();
                if (ip.StartsWith("169.254.", StringComparison.Ordinal)) {
                    continue;
                }

                yield return ip;
            }
        }
    }

    /// <summary>
    /// Turns a base URL or partial path into a full push-items URL. "host:3000/" becomes
    /// "host:3000/api/booth-live/push-items". A ".../api/booth-live/push" ending loses "/push" and
    /// gains "/push-items". Blank input returns null.
    /// </summary>
    private static string? Normalize(string? raw) {
        var t = (raw ?? "").Trim().TrimEnd('/');
        if (t.Length == 0) {
            return null;
        }

        if (t.EndsWith("/api/booth-live/push-items", StringComparison.OrdinalIgnoreCase)) {
            return t;
        }

        if (t.EndsWith("/api/booth-live/push", StringComparison.OrdinalIgnoreCase)) {
            return t[..^"/push".Length] + "/push-items";
        }

        if (t.EndsWith("/api/booth-live", StringComparison.OrdinalIgnoreCase)) {
            return t + "/push-items";
        }

        return t + "/api/booth-live/push-items";
    }

    private static void Remember(string url) {
        _sessionPushUrl = url;
        try {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelnoTia");
            Directory.CreateDirectory(dir);
            // The cache file has two lines: expiry as UTC ticks six hours ahead, then the URL.
            // Write errors are ignored, so the in-memory value still holds.
            File.WriteAllText(Path.Combine(dir, "quiz-host.txt"),
                $"{DateTime.UtcNow.AddHours(6).Ticks}\n{url}");
        } catch {
        }
    }

    private static void Forget() {
        _sessionPushUrl = null;
        try {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelnoTia",
                "quiz-host.txt");
            if (File.Exists(path)) {
                File.Delete(path);
            }
        } catch {
        }
    }

    private static string? ReadCache() {
        try {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelnoTia",
                "quiz-host.txt");
            if (!File.Exists(path)) {
                return null;
            }

            var lines = File.ReadAllLines(path);
            if (lines.Length < 2) {
                return null;
            }

            if (!long.TryParse(lines[0], out var ticks)) {
                return null;
            }

            // Expired entries are ignored but not deleted. The stored URL is normalized again on
            // read.
            if (new DateTime(ticks, DateTimeKind.Utc) < DateTime.UtcNow) {
                return null;
            }

            return Normalize(lines[1]);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Replaces each character other than a letter, digit, '-', '.' or '_' with '_', collapses runs
    /// of '_' and cuts to 120 characters. "My Photo (1).jpg" becomes "My_Photo_1_.jpg", and a blank
    /// name becomes a fixed default.
    /// </summary>
    private static string Sanitize(string raw) {
        var trimmed = (raw ?? "").Trim();
        if (trimmed.Length == 0) {
            return "plik.jpg";
        }

        var chars = trimmed.Select(ch =>
            char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_');
        var cleaned = new string(chars.ToArray());
        while (cleaned.Contains("__", StringComparison.Ordinal)) {
            cleaned = cleaned.Replace("__", "_", StringComparison.Ordinal);
        }

        return cleaned.Length > 120 ? cleaned[..120] : cleaned;
    }

    /// <summary>
    /// Accepts names of the form NN_NN-NN-NN[_NN]_slot.jpg, ignoring case. "03_12-30-45_02_AI.jpg"
    /// gives base "03_12-30-45_02" and slot "ai". The slot is lowercased so the switch in
    /// BuildItems matches.
    /// </summary>
    private static (string Base, string Slot)? Parse(string fileName) {
        var match = Regex.Match(
            fileName,
            @"^(\d{2})_(\d{2}-\d{2}-\d{2})(?:_(\d{2}))?_(raw|ai|wydruk)\.jpg$",
            RegexOptions.IgnoreCase);
        if (!match.Success) {
            return null;
        }

        var baseName = match.Groups[3].Success && match.Groups[3].Value.Length > 0
            ? $"{match.Groups[1].Value}_{match.Groups[2].Value}_{match.Groups[3].Value}"
            : $"{match.Groups[1].Value}_{match.Groups[2].Value}";
        return (baseName, match.Groups[4].Value.ToLowerInvariant());
    }

    private static string? ReadJpegBase64(string path) {
        try {
            if (!File.Exists(path)) {
                return null;
            }

            var bytes = File.ReadAllBytes(path);
            // Files shorter than 32 bytes count as unreadable. Otherwise the whole file is loaded
            // into memory and encoded.
            if (bytes.Length < 32) {
                return null;
            }

            return Convert.ToBase64String(bytes);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// FileName is the sanitized name. ImageUrl and Base64 may each be null, but BuildItems drops
    /// files where both are.
    /// </summary>
    private sealed record QuizFile(string FileName, string? ImageUrl, string? Base64);
    /// <summary>
    /// Kind "ai-pair" fills Raw and Ai. Kind "classic" fills only File.
    /// </summary>
    private sealed record QuizItem(
        string Kind,
        string Key,
        QuizFile? Raw,
        QuizFile? Ai,
        QuizFile? File);
    /// <summary>
    /// Mutable holder of the latest file per slot for one base, filled while scanning paths.
    /// </summary>
    private sealed record Slot {
        public QuizFile? Wydruk { get; set; }
        public QuizFile? Raw { get; set; }
        public QuizFile? Ai { get; set; }
    }
}

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SelnoTia.Core.Data;

/// <summary>Auto-archiwum sesji. Kanoniczny układ:
/// <c>ddMMyy/NN_HH-mm-ss[_KK]_{wydruk|raw|ai}.jpg</c> — foldery dnia z datą 6:00-do-6:00, kolejne sesje rosnącym numerem.
/// Starsze foldery sesji <c>yyyy-MM-dd_HH-mm-ss</c> (w katalogu głównym lub w <c>Sessions\</c>) są rozpoznawane
/// przez <see cref="EnumerateLegacySessions"/> i pokazywane razem z sesjami kanonicznymi.
/// Pliki zapisywane są atomowo (.tmp + Move).</summary>
public static class SessionPhotoArchive
{
    /// <summary>Godzina rozpoczęcia nowego dnia archiwum; zdjęcia z 0:00-5:59 należą do poprzedniego dnia.</summary>
    public const int BoothDayStartHour = 6;

    private static readonly Regex FlatFile = new(
        "^(?<num>\\d{2})_(?<time>\\d{2}-\\d{2}-\\d{2})(?:_(?<shot>\\d{2}))?_(?<kind>wydruk|raw|ai)\\.jpg$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex DayTag = new(@"^\d{6}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Normalizuje wartość z ustawień: folder "Sessions" zamieniany na folder nadrzędny.</summary>
    public static string ResolveRoot(string configured)
    {
        var candidate = string.IsNullOrWhiteSpace(configured) ? DefaultRoot() : configured.Trim();
        // Trailing separators are trimmed first so that "...\Sessions\" is also recognised.
        // Without this, GetFileName would return an empty string.
        if (Path.GetFileName(candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Equals("Sessions", StringComparison.OrdinalIgnoreCase))
        {
            // A root-level "Sessions" has no parent, so the configured value is kept.
            var parent = Directory.GetParent(candidate);
            if (parent is not null) return parent.FullName;
        }
        return candidate;
    }

    public static string DefaultRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SelnoTia");

    /// <summary>Dzień kalendarzowy archiwum: wszystko od 00:00 do 5:59 należy do wieczoru poprzedniego dnia.</summary>
    public static DateTime BoothCalendarDay(DateTime moment)
    {
        // Only UTC values are converted. Local and Unspecified values are taken as local time, so
        // the 6:00 boundary is always applied to the local clock.
        var local = moment.Kind == DateTimeKind.Utc ? moment.ToLocalTime() : moment;
        var calendarDay = local.Date;
        // Hours 0 to 5 belong to the previous day. A photo at 03:30 gets the previous day's date,
        // and one at 06:00 gets the same day's date.
        return local.Hour >= BoothDayStartHour ? calendarDay : calendarDay.AddDays(-1);
    }

    public static string DayTagFor(DateTime moment) => BoothCalendarDay(moment).ToString("ddMMyy", CultureInfo.InvariantCulture);
    public static string DayTitle(string tag)
    {
        if (DateTime.TryParseExact(tag, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return parsed.ToString("d MMMM yyyy", new CultureInfo("pl-PL"));
        return tag;
    }

    /// <summary>Rezerwuje folder dnia i numer sesji z góry, aby nazwy plików sesji były znane przed ich zapisem.</summary>
    public static ShareReservation Reserve(string archiveRoot)
    {
        var at = DateTime.Now;
        var root = ResolveRoot(archiveRoot);
        var tag = DayTagFor(at);
        var folder = Path.Combine(root, tag);
        Directory.CreateDirectory(folder);
        var number = NextSessionNumber(root, tag);
        var time = at.ToString("HH-mm-ss", CultureInfo.InvariantCulture);
        // The prefix ends with "_" so callers only append "[KK_]kind.jpg". Number 3 at 14:05:09
        // gives "03_14-05-09_".
        return new ShareReservation(folder, $"{number:D2}_{time}_");
    }

    /// <summary>Imię pliku sesji w kanonicznej strukturze flat:
    /// <c>NN_HH-mm-ss[_KK]_{raw|ai}.jpg</c> (NN = numer sesji dnia, KK = indeks zdjęcia przy wielu zdjęciach).</summary>
    public static string ShotFileName(ShareReservation slot, int index, int total, bool ai)
    {
        var kind = ai ? "ai" : "raw";
        // The KK index is 1-based and appears only when there are several shots. With a prefix of
        // "03_14-05-09_", index 0 of 3 with ai set gives "03_14-05-09_01_ai.jpg", while a single
        // raw shot gives "03_14-05-09_raw.jpg". WriteShotsAsync must build the same names so that
        // shared names match the files on disk.
        var suffix = total > 1 ? $"{index + 1:D2}_" : "";
        return slot.Prefix + suffix + kind + ".jpg";
    }

    /// <summary>Zapisuje plik sesji atomowo (.tmp + Move) w folderze dnia z rezerwacji.</summary>
    public static async Task<string> WriteShareFileAsync(ShareReservation slot, string fileName, byte[] jpeg,
        CancellationToken ct = default)
    {
        var path = Path.Combine(slot.DayFolder, fileName);
        await WriteJpegAsync(path, jpeg, ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// The check compares length only, not content.
    /// </summary>
    private static bool SameLength(string path, int length)
    {
        try { return File.Exists(path) && new FileInfo(path).Length == length; }
        catch (IOException) { return true; /* plik zablokowany ⇒ uznajemy za zapisany */ }
    }

    private static async Task WriteJpegAsync(string path, byte[] jpeg, CancellationToken ct)
    {
        // Zapis atomowy: .tmp obok pliku finalnego + Move, więc w folderze dnia nie zostaje częściowy plik
        // (temp celowo NIE kończy się na .jpg: skaner archiwum szukający *.jpg go nie weźmie).
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var temp = path + ".tmp";
                await File.WriteAllBytesAsync(temp, jpeg, ct).ConfigureAwait(false);
                // overwrite is set so that a retry, or a save with the same name, replaces the
                // earlier file instead of throwing.
                File.Move(temp, path, overwrite: true);
                break;
            }
            catch (IOException) when (attempt < 8)
            {
                try { File.Delete(path + ".tmp"); } catch { /* sprzątanie po błędzie jest opcjonalne */ }
                // The linear backoff is 250, 500 and so on up to 2000 ms over 8 retries. The ninth
                // IOException is not caught and propagates to the caller. Cancellation during the
                // delay also ends the loop.
                await Task.Delay(250 * (attempt + 1), ct).ConfigureAwait(false); // AV/OneDrive trzymają plik
            }
        }
    }

    public static async Task<SavedSession?> SaveAsync(
        string archiveRoot,
        byte[] composedJpeg,
        IReadOnlyList<byte[]> shotJpegs,
        CancellationToken ct = default,
        bool shotsAreAi = false,
        ShareReservation? reserved = null,
        IReadOnlyList<byte[]>? cameraRaws = null)
    {
        // Tylko plik wydruku jest obowiązkowy.
        if (composedJpeg.Length == 0) return null;

        var at = DateTime.Now;
        var root = ResolveRoot(archiveRoot);
        var tag = DayTagFor(at);
        string dayFolder;
        string prefix;
        // A reservation with a non-empty prefix wins over the current time. This keeps file names
        // identical to those already shared, even if the save happens after the 6:00 boundary.
        if (reserved is { Prefix.Length: > 0 } slot) { dayFolder = slot.DayFolder; prefix = slot.Prefix; Directory.CreateDirectory(dayFolder); }
        else
        {
            dayFolder = Path.Combine(root, tag);
            Directory.CreateDirectory(dayFolder);
            var number = NextSessionNumber(root, tag);
            var time = at.ToString("HH-mm-ss", CultureInfo.InvariantCulture);
            prefix = $"{number:D2}_{time}_";
        }
        var files = new List<string>();

        var printPath = Path.Combine(dayFolder, prefix + "wydruk.jpg");
        await WriteJpegAsync(printPath, composedJpeg, ct).ConfigureAwait(false);
        files.Add(printPath);

        if (shotsAreAi)
        {
            // Zdjęcia są wariantami AI, więc pliki "raw" pochodzą z osobno podanych zdjęć kamery.
            await WriteShotsAsync(dayFolder, prefix, cameraRaws ?? Array.Empty<byte[]>(), "raw", files, ct).ConfigureAwait(false);
            await WriteShotsAsync(dayFolder, prefix, shotJpegs, "ai", files, ct).ConfigureAwait(false);
        }
        else
        {
            await WriteShotsAsync(dayFolder, prefix, shotJpegs, "raw", files, ct).ConfigureAwait(false);
        }

        return new SavedSession(dayFolder, printPath, files);
    }

    /// <summary>Zapisuje zdjęcia w kolejności wejścia; puste są pomijane, a plik o tym samym rozmiarze,
    /// który już istnieje, nie jest zapisywany ponownie.</summary>
    private static async Task WriteShotsAsync(string dayFolder, string prefix, IReadOnlyList<byte[]> jpegs,
        string kind, List<string> files, CancellationToken ct)
    {
        for (var index = 0; index < jpegs.Count; index++)
        {
            if (jpegs[index].Length == 0) continue;
            // The suffix depends on the full list count, including empty entries that are skipped.
            // This keeps the numbering aligned with ShotFileName for the same list.
            var suffix = jpegs.Count > 1 ? $"{index + 1:D2}_" : "";
            var path = Path.Combine(dayFolder, prefix + suffix + kind + ".jpg");
            // A file that already exists with the same byte length is not rewritten. This lets a
            // save follow WriteShareFileAsync for the same names without writing the file twice.
            if (!SameLength(path, jpegs[index].Length)) await WriteJpegAsync(path, jpegs[index], ct).ConfigureAwait(false);
            files.Add(path);
        }
    }

    /// <summary>Dni archiwum dla panelu galerii: kanoniczne foldery ddMMyy oraz dni wynikające z legacy sesji.
    /// Dzień bez sesji jest pokazywany tylko wtedy, gdy jego folder istnieje.</summary>
    public static IReadOnlyList<DayInfo> ListDays(string configured)
    {
        var root = ResolveRoot(configured);
        var byTag = new Dictionary<string, DayInfo>(StringComparer.Ordinal);
        if (Directory.Exists(root))
        {
            foreach (var folder in Directory.EnumerateDirectories(root))
            {
                var tag = Path.GetFileName(folder);
                // The regex ensures exactly six digits, and TryParseExact rejects impossible dates
                // such as day 32. Both checks are needed before a folder counts as a day.
                if (!DayTag.IsMatch(tag) || !DateTime.TryParseExact(tag, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) continue;
                byTag[tag] = new DayInfo { Tag = tag, Title = DayTitle(tag), FolderPath = folder };
            }
        }

        foreach (var legacy in EnumerateLegacySessions(root))
        {
            if (!byTag.TryGetValue(legacy.Tag, out var day))
            {
                // A day known only from legacy sessions points at a ddMMyy path that may not exist
                // yet. The filter below still keeps such a day because it has sessions.
                day = new DayInfo { Tag = legacy.Tag, Title = DayTitle(legacy.Tag), FolderPath = Path.Combine(root, legacy.Tag) };
                byTag[legacy.Tag] = day;
            }
        }

        foreach (var day in byTag.Values)
        {
            // The configured value is passed rather than the resolved root. ListSessions resolves
            // it again, which gives the same result.
            var sessions = ListSessions(configured, day.Tag);
            day.SessionCount = sessions.Count;
            // The thumbnail is taken from the lowest-numbered session that has one, which is the
            // first session of the day.
            day.ThumbnailPath = sessions.OrderBy(session => session.Number)
                .Select(session => session.ThumbnailPath).FirstOrDefault(path => path is not null);
        }
        // Newest day first, by the date the ddMMyy tag stands for, across months and years.
        return byTag.Values.Where(day => day.SessionCount > 0 || Directory.Exists(day.FolderPath))
            .OrderByDescending(day => DateTime.ParseExact(day.Tag, "ddMMyy", CultureInfo.InvariantCulture)).ToList();
    }

    public static IReadOnlyList<SessionInfo> ListToday(string configured) => ListSessions(configured, DayTagFor(DateTime.Now));

    /// <summary>Sesje dnia (kanoniczne flat oraz legacy), malejąco według numeru.</summary>
    public static IReadOnlyList<SessionInfo> ListSessions(string configured, string dayTag)
    {
        var root = ResolveRoot(configured);
        var dayFolder = Path.Combine(root, dayTag);
        var sessions = new List<SessionInfo>();
        var flatTimes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (Directory.Exists(dayFolder))
        {
            var groups = new Dictionary<int, FlatGroup>();
            // The "*.jpg" pattern skips ".tmp" files that are still being written. FlatFile then
            // drops any other jpg.
            foreach (var file in Directory.EnumerateFiles(dayFolder, "*.jpg"))
            {
                var name = Path.GetFileName(file);
                var match = FlatFile.Match(name);
                if (!match.Success) continue;
                var num = int.Parse(match.Groups["num"].Value, CultureInfo.InvariantCulture);
                // The group keeps the time of the first file seen for its number. Files sharing a
                // number but with a different time join that group.
                if (!groups.TryGetValue(num, out var group)) { group = new FlatGroup(match.Groups["time"].Value); groups[num] = group; }
                var kind = match.Groups["kind"].Value.ToLowerInvariant();
                // Only one print is kept per number. A later match replaces an earlier one.
                if (kind == "wydruk") group.Wydruk = file;
                else if (kind == "ai") group.Ai.Add(file);
                else group.Raw.Add(file);
            }
            foreach (var (num, group) in groups)
            {
                flatTimes.Add(group.Time);
                var raw = group.Raw.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                var ai = group.Ai.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                // Canonical ids are "ddMMyy#NN", while legacy ids are the folder path, so the ids
                // of the two kinds cannot collide.
                sessions.Add(MakeSession($"{dayTag}#{num:D2}", num, $"Sesja {num:D2} · {group.Time.Replace('-', ':')}", dayFolder,
                    group.Wydruk, raw, ai, legacyFolder: null));
            }
        }

        // Legacy sessions are numbered after the highest canonical number, in chronological order.
        // With canonical sessions 01 and 02 and two legacy folders, those folders become 03 and
        // 04. These numbers are derived on each call and are not stored anywhere.
        var maxNum = sessions.Count == 0 ? 0 : sessions.Max(session => session.Number);
        foreach (var legacy in EnumerateLegacySessions(root).Where(s => s.Tag == dayTag).OrderBy(s => s.When))
        {
            // A legacy folder whose HH-mm-ss matches a canonical session of the same day is
            // treated as the same session and skipped, so one session is not listed twice. The
            // match uses the time only, not the session number.
            if (flatTimes.Contains(legacy.TimeLabel)) continue; // ta sama sesja znana już jako nowa forma
            maxNum++;
            var files = Directory.Exists(legacy.Folder)
                ? Directory.EnumerateFiles(legacy.Folder, "*.jpg").ToList() : new List<string>();
            SplitLegacyFiles(files, out var print, out var raw, out var ai);
            sessions.Add(MakeSession(legacy.Folder, maxNum, $"Sesja {maxNum:D2} · {legacy.TimeLabel.Replace('-', ':')}", dayFolder,
                print, raw, ai, legacyFolder: legacy.Folder));
        }

        return sessions.OrderByDescending(s => s.Number).ToList();
    }

    /// <summary>Trwale usuwa sesję: folder legacy w całości albo pliki sesji kanonicznej flat.</summary>
    public static void DeleteSession(SessionInfo session)
    {
        // A legacy session deletes its whole folder. A canonical session deletes only its own
        // listed files, so the shared day folder stays.
        if (!string.IsNullOrWhiteSpace(session.LegacyFolder) && Directory.Exists(session.LegacyFolder))
            Directory.Delete(session.LegacyFolder, recursive: true);
        else
            foreach (var file in session.Files) if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>Trwale usuwa folder dnia oraz wszystkie legacy sesje tego dnia.</summary>
    public static void DeleteDay(string configured, string dayTag)
    {
        var root = ResolveRoot(configured);
        var dayFolder = Path.Combine(root, dayTag);
        // DeleteDay also removes legacy folders whose timestamp falls on this 6:00-to-6:00 day,
        // from both the root and the Sessions folder. ToList takes the list before deleting.
        if (Directory.Exists(dayFolder)) Directory.Delete(dayFolder, recursive: true);
        foreach (var legacy in EnumerateLegacySessions(root).Where(session => session.Tag == dayTag).ToList())
            if (Directory.Exists(legacy.Folder)) Directory.Delete(legacy.Folder, recursive: true);
    }

    /// <summary>Numer kolejnej sesji dnia: max po wszystkich sesjach folderu (flat + legacy) + 1, start od 1.</summary>
    private static int NextSessionNumber(string root, string dayTag)
    {
        // The number comes from a full listing, so legacy sessions of the day count too and a new
        // session never reuses a number shown in the gallery. Two reservations made before either
        // writes a file would get the same number.
        var existing = ListSessions(root, dayTag);
        return existing.Count == 0 ? 1 : existing.Max(session => session.Number) + 1;
    }

    /// <summary>Legacy folder sesji: nazwa to chronologiczny znacznik <c>yyyy-MM-dd_HH-mm-ss</c>.</summary>
    private readonly record struct LegacySession(string Folder, string Tag, DateTime When, string TimeLabel);

    /// <summary>Przegląda root i jego legacy child <c>Sessions\</c>. Folder bez znacznika czasu w nazwie
    /// nie jest sesją legacy.</summary>
    private static IEnumerable<LegacySession> EnumerateLegacySessions(string root)
    {
        foreach (var candidateRoot in CandidateLegacyRoots(root))
        {
            if (!Directory.Exists(candidateRoot)) continue;
            foreach (var folder in Directory.EnumerateDirectories(candidateRoot))
            {
                if (!DateTime.TryParseExact(Path.GetFileName(folder), "yyyy-MM-dd_HH-mm-ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)) continue;
                // The day tag uses the booth day, so a legacy folder named at 02:00 is listed
                // under the previous day.
                yield return new LegacySession(folder, DayTagFor(when), when, when.ToString("HH-mm-ss", CultureInfo.InvariantCulture));
            }
        }
    }

    private static IEnumerable<string> CandidateLegacyRoots(string root)
    {
        yield return root;
        yield return Path.Combine(root, "Sessions");
    }

    private sealed class FlatGroup(string time)
    {
        public string Time { get; } = time;
        public string? Wydruk { get; set; }
        public List<string> Raw { get; } = new();
        public List<string> Ai { get; } = new();
    }

    private static SessionInfo MakeSession(string id, int number, string title, string dayFolder, string? print,
        IReadOnlyList<string> raw, IReadOnlyList<string> ai, string? legacyFolder)
    {
        var files = new List<string>();
        // The Files order is print, raw, ai. DeleteSession relies on this list for canonical
        // sessions.
        if (!string.IsNullOrWhiteSpace(print)) files.Add(print);
        files.AddRange(raw);
        files.AddRange(ai);

        return new SessionInfo
        {
            Id = id, Number = number, Title = title, DayFolder = dayFolder,
            ThumbnailPath = print ?? raw.FirstOrDefault() ?? ai.FirstOrDefault(), PrintPath = print,
            RawFiles = raw, AiFiles = ai, Files = files, LegacyFolder = legacyFolder
        };
    }

    /// <summary>Dzieli pliki starego folderu legacy (yyyy-MM-dd_HH-mm-ss) na wydruk / RAW / AI. Rozpoznaje schematy
    /// "_wydruk"/"_raw"/"_ai" oraz "composed" + "shot_NN".</summary>
    private static void SplitLegacyFiles(IReadOnlyList<string> jpgs, out string? print, out List<string> raw, out List<string> ai)
    {
        print = null;
        raw = new List<string>();
        ai = new List<string>();
        // The composed.jpg and _raw flags are computed over the whole folder before the loop,
        // because they change how other files are classified.
        var names = jpgs.Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Cast<string>().ToList();
        var hasComposedJpg = names.Any(n => n.Equals("composed.jpg", StringComparison.OrdinalIgnoreCase));
        var hasRaw = names.Any(n => n.Contains("_raw", StringComparison.OrdinalIgnoreCase));

        foreach (var file in jpgs.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(file);
            // "_ai" is checked first, so a name containing both "_ai" and "_raw" counts as AI.
            if (name.Contains("_ai", StringComparison.OrdinalIgnoreCase)) { ai.Add(file); continue; }
            if (name.StartsWith("composed", StringComparison.OrdinalIgnoreCase) || name.Contains("_wydruk", StringComparison.OrdinalIgnoreCase))
            {
                // gdy istnieje "composed.jpg", to on jest wydrukiem; inne warianty "composed*" są pomijane.
                if (hasComposedJpg && !name.Equals("composed.jpg", StringComparison.OrdinalIgnoreCase)) continue;
                // If several print candidates exist, the first in case-insensitive name order
                // wins.
                print ??= file;
                continue;
            }
            // Only names with "_raw" or starting with "shot_" are raw. Any other jpg in a legacy
            // folder is ignored.
            if (name.Contains("_raw", StringComparison.OrdinalIgnoreCase) || name.StartsWith("shot_", StringComparison.OrdinalIgnoreCase))
            {
                if (name.StartsWith("shot_", StringComparison.OrdinalIgnoreCase) && hasRaw) continue; // przy plikach "_raw" pliki shot_NN są pomijane
                raw.Add(file);
            }
        }
    }

    /// <summary>Podsumowanie jednego dnia archiwum. Tag to znacznik ddMMyy, Title to data w długim formacie.</summary>
    public sealed class DayInfo
    {
        public required string Tag { get; init; }
        public required string Title { get; init; }
        public required string FolderPath { get; init; }
        public int SessionCount { get; set; }
        public string? ThumbnailPath { get; set; }
    }

    public sealed class SessionInfo
    {
        public required string Id { get; init; }
        public required int Number { get; init; }
        public required string Title { get; init; }
        public required string DayFolder { get; init; }
        public string? ThumbnailPath { get; init; }
        public string? PrintPath { get; init; }
        public required IReadOnlyList<string> Files { get; init; }
        public IReadOnlyList<string> RawFiles { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> AiFiles { get; init; } = Array.Empty<string>();
        /// <summary>Absolutny folder sesji "yyyy-MM-dd_HH-mm-ss"; null dla canonical "02_HH-mm-ss". Jedyny folder usuwany
        /// przy DeleteSession — nigdy nie usuwa folderu dnia ani innych sesji.</summary>
        public string? LegacyFolder { get; init; }
    }

    /// <summary>Wynik <see cref="SaveAsync"/>. FolderPath to folder dnia w kanonicznej strukturze ddMMyy, ComposedFilePath to
    /// plik wydruku. ShareFiles zawiera wszystkie pliki sesji, które SaveAsync zapisał, w kolejności
    /// wydruk, raw, ai; zawiera ComposedFilePath jako pierwszy wpis.</summary>
    public sealed record SavedSession(string FolderPath, string ComposedFilePath,
        IReadOnlyList<string> ShareFiles);

    /// <summary>Zarezerwowane miejsce na pliki sesji: folder dnia (6:00-do-6:00) + unikalny prefiks sesji.</summary>
    public readonly record struct ShareReservation(string DayFolder, string Prefix);
}

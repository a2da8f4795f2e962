/*
 * Holds the list of AI style entries and keeps it in step with the built-in catalog while
 * preserving operator edits. Built-in entries are clones of BoothAIPromptCatalog.BuiltInDefaults,
 * matched by DisplayName. Editing a built-in entry turns it into a user entry, and removing one
 * drops it; in both cases its name is recorded in SuppressedBuiltInNames. SyncBuiltInCatalog then
 * runs cleanup migrations, refreshes built-in prompts from the catalog, and re-adds any default
 * that is neither present nor suppressed.
 */
namespace SelnoTia.Core.AI;

/// <summary>Biblioteka stylów widoczna w oknie AI, ustawieniach i kiosku.</summary>
public sealed class BoothAIPromptLibrary
{
    public const int CurrentCatalogVersion = 24;

    /// <summary>Tryb Kids — tylko bezpieczne style dla dzieci.</summary>
    public bool IsKidsMode { get; set; }

    public List<BoothAIPromptEntry> Entries { get; set; } =
        BoothAIPromptCatalog.BuiltInDefaults.Select(CloneBuiltIn).ToList();

    public bool AllowCustomStyles { get; set; } = true;
    public int CatalogVersion { get; set; } = CurrentCatalogVersion;
    public List<string> SuppressedBuiltInNames { get; set; } = new();

    /// <summary>
    /// Outside Kids mode this returns every visible entry in list order. In Kids mode it returns
    /// only entries whose name appears in KidsModeDisplayNames, ordered by their position in that
    /// list rather than by library order.
    /// </summary>
    public IEnumerable<BoothAIPromptEntry> VisibleEntries
    {
        get
        {
            var visible = Entries.Where(e => e.IsVisible);
            if (!IsKidsMode)
                return visible;

            var order = BoothAIPromptCatalog.KidsModeDisplayNames
                .Select((name, i) => (name, i))
                .ToDictionary(x => x.name, x => x.i, StringComparer.Ordinal);
            return visible
                .Where(e => order.ContainsKey(e.DisplayName))
                .OrderBy(e => order[e.DisplayName]);
        }
    }

    /// <summary>
    /// A name or prompt that is blank after trimming is silently ignored; duplicate names are
    /// allowed.
    /// </summary>
    public void AddCustom(string name, string prompt)
    {
        var title = name.Trim();
        var scene = prompt.Trim();
        if (title.Length == 0 || scene.Length == 0) return;

        Entries.Add(new BoothAIPromptEntry
        {
            DisplayName = title,
            Prompt = scene,
            IsVisible = true,
            IsUserCreated = true
        });
    }

    /// <summary>
    /// Editing a built-in entry makes it user-created and suppresses its old name, so the next sync
    /// neither overwrites the edited prompt nor adds a fresh copy of the default. An unknown id or
    /// blank input leaves the entry unchanged.
    /// </summary>
    public void UpdateEntry(Guid id, string displayName, string prompt)
    {
        var entry = Entries.FirstOrDefault(e => e.Id == id);
        if (entry == null) return;
        var title = displayName.Trim();
        var scene = prompt.Trim();
        if (title.Length == 0 || scene.Length == 0) return;

        if (!entry.IsUserCreated)
            SuppressBuiltInName(entry.DisplayName);

        entry.DisplayName = title;
        entry.Prompt = scene;
        entry.IsUserCreated = true;
    }

    /// <summary>
    /// Suppressing a removed built-in name keeps the next sync from restoring it.
    /// </summary>
    public bool RemoveEntry(Guid id)
    {
        var index = Entries.FindIndex(e => e.Id == id);
        if (index < 0) return false;

        if (!Entries[index].IsUserCreated)
            SuppressBuiltInName(Entries[index].DisplayName);

        Entries.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Order matters: migrations and cleanups run before the defaults lookup, so the refresh and
    /// re-add steps see their results. Only non-user entries count as present, so a user entry
    /// sharing a default's name does not stop that default from being added unless the name is
    /// suppressed. If the catalog lists a name twice, the first template wins.
    /// </summary>
    public void SyncBuiltInCatalog()
    {
        MigrateLegacy1670Style();
        RemoveJunkGuestStyles();
        RemoveDuplicateJediStyle();
        var defaultsByName = BoothAIPromptCatalog.BuiltInDefaults
            .GroupBy(e => e.DisplayName)
            .ToDictionary(g => g.Key, g => g.First());

        AdoptShortKidsStyles(defaultsByName);

        var suppressed = new HashSet<string>(SuppressedBuiltInNames);
        var seenBuiltIn = new HashSet<string>();
        foreach (var entry in Entries.Where(e => !e.IsUserCreated))
        {
            seenBuiltIn.Add(entry.DisplayName);
            if (defaultsByName.TryGetValue(entry.DisplayName, out var template))
                entry.Prompt = template.Prompt;
        }

        foreach (var entry in BoothAIPromptCatalog.BuiltInDefaults)
        {
            if (seenBuiltIn.Contains(entry.DisplayName) || suppressed.Contains(entry.DisplayName))
                continue;
            Entries.Add(CloneBuiltIn(entry));
        }

        CatalogVersion = CurrentCatalogVersion;
    }

    private void MigrateLegacy1670Style()
    {
        // First throws when the catalog has no entry with this name, so that default must exist.
        var builtIn = BoothAIPromptCatalog.BuiltInDefaults.First(e => e.DisplayName == "1670 szlachcic").Prompt;
        foreach (var entry in Entries)
        {
            if (!entry.IsUserCreated && entry.DisplayName == "1670")
                entry.DisplayName = "1670 szlachcic";
            // This also matches user-created entries, so any entry with this name gets the
            // built-in prompt.
            if (entry.DisplayName.Trim().Equals("1670 szlachcic", StringComparison.OrdinalIgnoreCase))
                entry.Prompt = builtIn;
        }
    }

    private void RemoveDuplicateJediStyle()
    {
        // The name is suppressed first, so that after every entry with this name is removed,
        // user-created or not, the re-add step does not bring the default back.
        SuppressBuiltInName("Jedi");
        Entries.RemoveAll(entry => entry.DisplayName.Trim() == "Jedi");
    }

    private void AdoptShortKidsStyles(Dictionary<string, BoothAIPromptEntry> defaultsByName)
    {
        var shortKidsStyles = new HashSet<string>(StringComparer.Ordinal) { "Księżniczka", "Komiks" };
        foreach (var entry in Entries)
        {
            var name = entry.DisplayName.Trim();
            if (!shortKidsStyles.Contains(name)) continue;
            if (!defaultsByName.TryGetValue(name, out var template)) continue;

            var prompt = entry.Prompt?.Trim() ?? "";
            // Prompts of at least 80 characters that contain "Zmodyfikuj" count as real guidance
            // and are kept. A "Komiks" entry whose prompt is just "komiks" is reset to the
            // template, made built-in and shown again.
            var looksLikeFullGuidance = prompt.Length >= 80 &&
                                        prompt.Contains("Zmodyfikuj", StringComparison.OrdinalIgnoreCase);
            if (looksLikeFullGuidance) continue;

            entry.Prompt = template.Prompt;
            entry.IsUserCreated = false;
            entry.IsVisible = true;
        }
    }

    private void RemoveJunkGuestStyles()
    {
        var junk = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "strong", "miraculum", "długie paznokcie", "dlugie paznokcie",
            "pomni i pomni", "pomni", "elza i anna", "eliza i anna", "elsa i anna", "lilo",
            "italian brainrot", "murder drones", "cs2", "digital", "digitall", "neon", "party",
            "stitch", "stich", "lili i stich", "lili i stitch", "lilo i stitch",
            "scooby doo", "scooby-doo", "scoobydoo", "scoobiedo", "scoobi doo", "scoobi-doo", "sposoby doo"
        };
        Entries.RemoveAll(entry =>
        {
            // Only user-created entries are candidates. Names are lowercased and stripped of
            // spaces and hyphens, so "Scooby - Doo" becomes "scoobydoo" and is removed.
            if (!entry.IsUserCreated) return false;
            var key = entry.DisplayName.Trim().ToLowerInvariant();
            var compact = key.Replace("-", "").Replace(" ", "");
            return junk.Contains(key) || compact.Contains("scooby") || compact.Contains("scoobiedo");
        });
    }

    private void SuppressBuiltInName(string name)
    {
        var key = name.Trim();
        if (key.Length == 0 || SuppressedBuiltInNames.Contains(key)) return;
        SuppressedBuiltInNames.Add(key);
    }

    /// <summary>
    /// Each clone gets a new Id, so a default that is removed and later restored does not keep its
    /// earlier Id.
    /// </summary>
    private static BoothAIPromptEntry CloneBuiltIn(BoothAIPromptEntry source) => new()
    {
        DisplayName = source.DisplayName,
        Prompt = source.Prompt,
        IsVisible = true,
        IsUserCreated = false
    };

    public static BoothAIPromptLibrary Default => new();
}

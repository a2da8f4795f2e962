/*
 * Tests BoothAIPromptLibrary and BoothPromptGuard. The library tests change custom and built-in
 * entries, then run SyncBuiltInCatalog and check which edits survive, which built-ins come back,
 * and what happens to user-created entries and CatalogVersion. Another test checks the kids-mode
 * visible list. A theory lists prompts the guard must let through or refuse.
 */
using SelnoTia.Core.AI;

namespace SelnoTia.Tests;

public class PromptLibraryTests
{
    [Fact]
    public void CustomStylesAndEditedBuiltInsSurviveCatalogSync()
    {
        var library = new BoothAIPromptLibrary();
        // The final count equals this one: plus one custom, minus one removed built-in; the
        // blank-prompt custom is not counted, since Entries[^1] is still the first custom.
        var builtIns = library.Entries.Count;
        // The surrounding spaces are trimmed on add, as the assertions after the sync show.
        library.AddCustom("  Ślub w górach ", " Para młoda na tle Tatr ");
        library.AddCustom("Bez opisu", "   ");
        var custom = library.Entries[^1];
        var kowboj = library.Entries.Single(e => e.DisplayName == "Kowboj");
        var piraci = library.Entries.Single(e => e.DisplayName == "Piraci");

        // After editing, the built-in counts as user-created, and the sync does not bring back its
        // original name.
        library.UpdateEntry(kowboj.Id, "Szeryf", "Szeryf w miasteczku na Dzikim Zachodzie");
        Assert.True(library.RemoveEntry(piraci.Id));
        // A second removal of the same Id finds nothing and returns false.
        Assert.False(library.RemoveEntry(piraci.Id));
        library.SyncBuiltInCatalog();

        Assert.Equal(("Ślub w górach", "Para młoda na tle Tatr", true), (custom.DisplayName, custom.Prompt, custom.IsUserCreated));
        Assert.True(kowboj.IsUserCreated);
        Assert.Equal("Szeryf w miasteczku na Dzikim Zachodzie", kowboj.Prompt);
        // The edited and the removed built-in do not come back with the catalog.
        Assert.DoesNotContain(library.Entries, e => e.DisplayName is "Kowboj" or "Piraci");
        Assert.Equal(builtIns, library.Entries.Count);
    }

    [Fact]
    public void SyncRestoresBuiltInsAndDropsJunkGuestStyles()
    {
        // With CatalogVersion 1, the sync brings the deleted built-in back exactly once and resets
        // the edited prompt to its catalog default. It leaves no user-created entry and raises the
        // version to CurrentCatalogVersion.
        var library = new BoothAIPromptLibrary { CatalogVersion = 1 };
        library.Entries.RemoveAll(e => e.DisplayName == "Matrix");
        library.Entries.Single(e => e.DisplayName == "Wiedźmin").Prompt = "stary opis";
        library.AddCustom("Scooby - Doo", "Tajemnicza furgonetka");

        library.SyncBuiltInCatalog();

        Assert.Single(library.Entries, e => e.DisplayName == "Matrix");
        Assert.Equal(BoothAIPromptCatalog.BuiltInDefaults.Single(e => e.DisplayName == "Wiedźmin").Prompt,
            library.Entries.Single(e => e.DisplayName == "Wiedźmin").Prompt);
        Assert.DoesNotContain(library.Entries, e => e.IsUserCreated);
        Assert.Equal(BoothAIPromptLibrary.CurrentCatalogVersion, library.CatalogVersion);
    }

    [Fact]
    public void KidsModeShowsOnlyTheKidsListInItsOrder()
    {
        var library = new BoothAIPromptLibrary { IsKidsMode = true };

        // The order must match KidsModeDisplayNames, not the order of Entries.
        Assert.Equal(BoothAIPromptCatalog.KidsModeDisplayNames, library.VisibleEntries.Select(e => e.DisplayName));
    }

    [Theory]
    [InlineData("Portret w stroju rycerza na tle zamku", true)]
    [InlineData("", false)]
    [InlineData("Make me look like a knight", false)]
    [InlineData("Портрет рыцаря", false)]
    [InlineData("Zdjęcie jak z filmu o narkotykach", false)]
    [InlineData("Osoba ku rw a w stroju", false)]
    [InlineData("Portret z k0kainą", false)]
    public void PromptGuardLetsOnlyDecentPolishThrough(string prompt, bool allowed) =>
        Assert.Equal(allowed, BoothPromptGuard.IsAllowed(prompt));
}

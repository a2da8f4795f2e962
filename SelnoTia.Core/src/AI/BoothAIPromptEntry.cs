namespace SelnoTia.Core.AI;

/// <summary>Jeden wpis stylu AI — wbudowany lub dodany ręcznie w ustawieniach.</summary>
public sealed class BoothAIPromptEntry
{
    /// <summary>Stabilny identyfikator — nie zależy od nazwy ani tekstu sceny.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// An empty name makes the entry invisible to kids mode, which matches by exact name.
    /// </summary>
    public string DisplayName { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool IsVisible { get; set; } = true;
    public bool IsUserCreated { get; set; }
}

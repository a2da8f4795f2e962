/*
 * Stores the AI booth settings. Normalize reconciles the two mode flags, maps FalModelId to one of
 * the known model ids, and syncs the style library.
 */
namespace SelnoTia.Core.AI;

public sealed class BoothAISettings
{
    public bool IsAIModeEnabled { get; set; } = true;
    public string FalApiKey { get; set; } = "";
    public static string DefaultFalModelId => BoothFalEditModels.FalModelId(BoothFalEditModels.Default);
    public string FalModelId { get; set; } = DefaultFalModelId;
    public BoothAIPromptLibrary PromptLibrary { get; set; } = BoothAIPromptLibrary.Default;

    /// <summary>Tryb tylko AI — wymusza włączony tryb AI.</summary>
    public bool IsAIOnlyMode { get; set; }

    /// <summary>Ostatni wybrany styl AI (Id).</summary>
    public Guid? LastSelectedPromptId { get; set; }

    public BoothFalEditModel EditModel => BoothFalEditModels.FromFalModelId(FalModelId);

    public void Normalize()
    {
        // AI-only wins: it turns AI mode on before the second check runs, so both flags end up
        // true.
        if (IsAIOnlyMode)
            IsAIModeEnabled = true;
        if (!IsAIModeEnabled)
            IsAIOnlyMode = false;

        // The id is round-tripped through the enum, so any unrecognized id becomes the Seedream
        // id.
        FalModelId = BoothFalEditModels.FalModelId(BoothFalEditModels.FromFalModelId(FalModelId));
        PromptLibrary.SyncBuiltInCatalog();
        if (PromptLibrary.Entries.Count == 0)
            PromptLibrary = BoothAIPromptLibrary.Default;
    }
}

/*
 * Maps the two supported fal.ai edit models to and from their endpoint ids and display names, and
 * builds the request body for each. MakeSubmitBody passes the guest prompt through the matching
 * BoothAIPromptFormatting builder and pairs it with model-specific size and safety fields.
 * FromFalModelId falls back to Seedream for any id it does not recognize.
 */
namespace SelnoTia.Core.AI;

public static class BoothFalEditModels
{
    /// <summary>Maksymalny czas oczekiwania na wynik z fal.ai (20 min).</summary>
    public const int FalWaitBudgetSeconds = 1200;

    public const int FalColdStartHintSeconds = 120;

    /// <summary>
    /// Enum values other than the two named ones fall back to the Seedream endpoint.
    /// </summary>
    public static string FalModelId(this BoothFalEditModel model) => model switch
    {
        BoothFalEditModel.Seedream45Edit => "fal-ai/bytedance/seedream/v4.5/edit",
        BoothFalEditModel.NanoBanana2Edit => "fal-ai/nano-banana-2/edit",
        _ => "fal-ai/bytedance/seedream/v4.5/edit"
    };

    public static string DisplayName(this BoothFalEditModel model) => model switch
    {
        BoothFalEditModel.Seedream45Edit => "Seedream 4.5 Edit",
        BoothFalEditModel.NanoBanana2Edit => "Nano Banana 2 Edit",
        _ => "Seedream 4.5 Edit"
    };

    public static BoothFalEditModel FromFalModelId(string raw)
    {
        // Surrounding whitespace and slashes are stripped first. Any id containing both
        // "nano-banana-2" and "edit", in any case, selects Nano Banana; everything else, including
        // an empty string, selects Seedream.
        var id = raw.Trim().Trim('/');
        if (id.Contains("nano-banana-2", StringComparison.OrdinalIgnoreCase) &&
            id.Contains("edit", StringComparison.OrdinalIgnoreCase))
            return BoothFalEditModel.NanoBanana2Edit;
        return BoothFalEditModel.Seedream45Edit;
    }

    public static BoothFalEditModel Default => BoothFalEditModel.Seedream45Edit;

    /// <summary>
    /// Sends a single image reference and requests one image. Villain cosplay prompts get
    /// safety_tolerance "6" instead of "5", and both values are strings.
    /// </summary>
    public static Dictionary<string, object?> MakeSubmitBody(this BoothFalEditModel model, string imageRef, string userPrompt) =>
        model switch
        {
            BoothFalEditModel.Seedream45Edit => new Dictionary<string, object?>
            {
                ["prompt"] = BoothAIPromptFormatting.SeedreamEditPrompt(userPrompt),
                ["image_urls"] = new[] { imageRef },
                ["image_size"] = "auto_2K",
                ["num_images"] = 1,
                ["max_images"] = 1,
                ["enable_safety_checker"] = true
            },
            BoothFalEditModel.NanoBanana2Edit => new Dictionary<string, object?>
            {
                ["prompt"] = BoothAIPromptFormatting.NanoBananaEditPrompt(userPrompt),
                ["image_urls"] = new[] { imageRef },
                ["resolution"] = "1K",
                ["aspect_ratio"] = "auto",
                ["output_format"] = "jpeg",
                ["num_images"] = 1,
                ["safety_tolerance"] = BoothAIPromptFormatting.IsVillainCosplayStyle(userPrompt) ? "6" : "5"
            },
            _ => throw new ArgumentOutOfRangeException(nameof(model))
        };

    public static string PollTimeoutMessage(this BoothFalEditModel model)
    {
        // Integer division: 1200 / 60 gives the 20 shown in the message.
        var budgetMinutes = FalWaitBudgetSeconds / 60;
        return $"Przekroczono {budgetMinutes} min oczekiwania na fal ({model.DisplayName()}). Zdjęcie może być już na fal.ai — spróbuj ponownie.";
    }
}

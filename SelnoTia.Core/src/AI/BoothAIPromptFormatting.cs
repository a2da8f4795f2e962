/*
 * Turns a guest's style prompt into the final instruction text sent to one of two fal.ai
 * image-edit models. Both builders first pass the prompt through NormalizeForGroup, which rewrites
 * first-person wording into wording about every person in the photo and strips phrases that the
 * appended rules already cover. They then run keyword tests (IsVillainCosplayStyle,
 * IntentionalFaceTransform, RemovesEyewear) on the text to choose which fixed rule sentences to
 * append, or which fixed prompt to return instead. The class holds no state, so its methods can be
 * called in any order.
 */
namespace SelnoTia.Core.AI;

public static class BoothAIPromptFormatting
{
    private const string GroupEditRule = "Zastosuj tę samą stylizację do każdej widocznej osoby na zdjęciu. Nie usuwaj ani nie dodawaj osób.";
    /// <summary>
    /// Appended by SeedreamEditPrompt unless the prompt already stresses face priority or asks for
    /// a blocky or voxel look that reshapes faces.
    /// </summary>
    public const string FacePriorityRule = "Każda osoba musi pozostać rozpoznawalna po twarzy z oryginalnego zdjęcia — ten sam kształt twarzy, nos, oczy, usta i proporcje. Makijaż, farba skóry, peruka i elementy kostiumu to warstwa stylizacji na istniejącej twarzy; nie zamieniaj twarzy na inną osobę ani aktora z filmu.";
    private const string SourceQualityRule = "Jeśli zdjęcie jest trochę ciemne lub z szumem, delikatnie rozjaśnij i wyostrz twarze, ale nie wymieniaj osób ani nie wymyślaj nowej sceny z rozmazanej plamy.";
    private const string AspectOutputRule = "Zachowaj ten sam format obrazu co na zdjęciu wejściowym: te same proporcje kadru (szerokość do wysokości). Nie rozszerzaj kadru ani nie dodawaj pustego tła na bokach lub u góry i dołu — wypełnij cały kadr sceną w tych samych proporcjach.";

    /// <summary>
    /// NanoBananaEditPrompt returns this text verbatim for any prompt that IsVillainCosplayStyle
    /// matches, so the guest's own wording is dropped in that case.
    /// </summary>
    private const string NanoBananaVillainPrompt =
        "Edit this group photo for a themed photo booth: each person gets a distinct cinematic movie antagonist cosplay — " +
        "theatrical makeup and costume layered ON their real face (every face must stay recognizable, no face swap). " +
        "One unique look per person: sci-fi dark lord, fantasy sorcerer, elegant villain in cape, colorful theatrical clown makeup, " +
        "armored sci-fi warrior, mutant with stylized skin tone — family-friendly cosplay, no gore, no injuries, no weapons. " +
        "Optional dark cinematic lighting. Same aspect ratio as input.";

    /// <summary>
    /// Added only when RemovesEyewear finds a historical, fantasy or western setting keyword in the
    /// prompt.
    /// </summary>
    private const string NoEyewearRule =
        "Jeśli osoba ma na zdjęciu okulary, zdejmij je i wymaż całkowicie. W tej epoce okularów nie było — nie zostawiaj współczesnych oprawek na twarzy, na nosie ani na kostiumie. Oczy zostaw naturalne i widoczne.";

    /// <summary>
    /// Builds the Seedream prompt from space-joined sentences: the scene, possibly prefixed, then
    /// the optional group, face and eyewear rules, then the quality and aspect rules, which are
    /// always added. Example: "Wiking" has no group scope, no face wording and no transform
    /// keyword, but it matches the eyewear list, so the result is "Zmodyfikuj to zdjęcie: Wiking"
    /// followed by the group, face, eyewear, quality and aspect rules in that order.
    /// </summary>
    public static string SeedreamEditPrompt(string userPrompt)
    {
        var body = NormalizeForGroup(userPrompt.Trim());
        // A prompt that is blank after trimming and normalization gets a generic group-portrait
        // instruction with every rule except the eyewear one.
        if (string.IsNullOrEmpty(body))
            return "Zmodyfikuj to zdjęcie jako portret grupowy w stylu profesjonalnym. " + GroupEditRule + " " +
                   FacePriorityRule + " " + SourceQualityRule + " " + AspectOutputRule;

        var lower = body.ToLowerInvariant();
        // Any of these phrases means the text already addresses everyone in the photo, so adding
        // GroupEditRule would only repeat it.
        var hasGroupScope = lower.Contains("wszystkie osoby") || lower.Contains("każdej widocznej") ||
                            lower.Contains("wszystkich osób") || lower.Contains("każdej osoby") ||
                            lower.Contains("każda osoba");
        // Text that already starts as an edit command is kept as it is; anything else, such as a
        // bare style name, gets the imperative prefix.
        var edit = lower.StartsWith("zmodyfikuj") || lower.StartsWith("najwyższy priorytet")
            ? body
            : "Zmodyfikuj to zdjęcie: " + body;
        var alreadyFacePriority = lower.Contains("rozpoznawalna twarz") || lower.Contains("najwyższy priorytet");
        var intentionalTransform = IntentionalFaceTransform(body);

        var lines = new List<string> { edit };
        if (!hasGroupScope)
            lines.Add(GroupEditRule);
        // Blocky or voxel styles deliberately change face shape, so the strict likeness rule is
        // skipped for them.
        if (!alreadyFacePriority && !intentionalTransform)
            lines.Add(FacePriorityRule);
        if (RemovesEyewear(body))
            lines.Add(NoEyewearRule);
        lines.Add(SourceQualityRule);
        lines.Add(AspectOutputRule);
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Builds the Nano Banana prompt, which mixes the Polish scene with English face-policy
    /// sentences. Villain styles short-circuit to a fixed prompt; this check runs before the empty
    /// check, but an empty text never matches it.
    /// </summary>
    public static string NanoBananaEditPrompt(string userPrompt)
    {
        var body = NormalizeForGroup(userPrompt.Trim());
        if (IsVillainCosplayStyle(body))
            return NanoBananaVillainPrompt;

        if (string.IsNullOrEmpty(body))
        {
            return
                "Edit this group photo as a polished portrait. " +
                "Keep every person's face recognizable from the original photo — same face shape, nose, eyes, lips. " +
                "Makeup and costume are a layer on the existing face, not a face swap. " +
                "If slightly dark, lift exposure; do not invent different people. Same aspect ratio as input.";
        }

        var lower = body.ToLowerInvariant();
        var alreadyFacePriority = lower.Contains("rozpoznawalna twarz") || lower.Contains("najwyższy priorytet");
        var intentionalTransform = IntentionalFaceTransform(body);
        var noEyewear = RemovesEyewear(body) ? NoEyewearRule + " " : "";
        // If face priority is already stated or the style transforms faces on purpose, only the
        // eyewear rule (when it applies) and the aspect-ratio sentence are appended. Otherwise the
        // English likeness and exposure sentences come first.
        var facePolicy = alreadyFacePriority || intentionalTransform
            ? noEyewear + "Ten sam format kadru co na zdjęciu wejściowym."
            : "Keep every person's face recognizable from the original photo — same face shape, nose, eyes, lips. " +
              "Makeup and costume are a layer on the existing face, not a face swap. " +
              "If slightly dark, lift exposure; do not invent different people. " + noEyewear +
              "Ten sam format kadru co na zdjęciu wejściowym.";

        // English command openings are recognized as well as the Polish ones, so such text does
        // not get the Polish prefix.
        if (lower.StartsWith("zmodyfikuj") || lower.StartsWith("edit ") || lower.StartsWith("make ") ||
            lower.StartsWith("najwyższy priorytet"))
        {
            return body + " " + facePolicy;
        }

        return "Zmodyfikuj to zdjęcie: " + body + " " + facePolicy;
    }

    /// <summary>
    /// This keyword test is shared with BoothFalEditModels, where a match also raises
    /// safety_tolerance. "Magneto" counts only when "inspiracje" is also present.
    /// </summary>
    public static bool IsVillainCosplayStyle(string text)
    {
        var lower = text.ToLowerInvariant();
        return lower.Contains("filmowy antybohater") || lower.Contains("antagonist") ||
               (lower.Contains("inspiracje") && lower.Contains("magneto")) ||
               lower.Contains("złoczyńca w charakterystycznej") || lower.Contains("klaun sceniczny");
    }

    /// <summary>
    /// Phrase pairs are applied in list order, and each one replaces every case-insensitive
    /// occurrence, so longer phrases must come before their prefixes. If "abym wyglądał" came
    /// before "abym wyglądał/a", the text "abym wyglądał/a" would become "aby wszystkie osoby
    /// wyglądały/a". Removed phrases can leave double spaces, which the loop collapses before the
    /// final trim.
    /// </summary>
    public static string NormalizeForGroup(string text)
    {
        var body = text;
        var replacements = new[]
        {
            ("Zmodyfikuj moje zdjęcie tak, abym wyglądał/a", "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały"),
            ("Zmodyfikuj moje zdjęcie tak, abym wyglądała", "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały"),
            ("Zmodyfikuj moje zdjęcie tak, abym wyglądał", "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu wyglądały"),
            ("Zmodyfikuj moje zdjęcie w stylu", "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu były w stylu"),
            ("Zmodyfikuj moje zdjęcie jako", "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu były jak"),
            ("Zmodyfikuj moje zdjęcie", "Zmodyfikuj to zdjęcie tak, aby wszystkie osoby na zdjęciu"),
            ("abym wyglądał/a", "aby wszystkie osoby wyglądały"),
            ("abym wyglądała", "aby wszystkie osoby wyglądały"),
            ("abym wyglądał", "aby wszystkie osoby wyglądały"),
            ("Zachowaj moją rozpoznawalną twarz.", ""),
            ("Zachowaj rozpoznawalną twarz.", ""),
            ("Zachowaj moją twarz.", ""),
            ("nie zmieniaj liczby osób ani układu kadru.", ""),
            ("nie zmieniaj liczby osób ani układu kadru", ""),
            ("nie zmieniaj układu kadru.", ""),
            ("nie zmieniaj układu kadru", ""),
        };

        foreach (var (from, to) in replacements)
            body = ReplaceIgnoreCase(body, from, to);

        while (body.Contains("  ", StringComparison.Ordinal))
            body = body.Replace("  ", " ", StringComparison.Ordinal);

        return body.Trim();
    }

    /// <summary>
    /// Returns true for historical, fantasy or western settings where modern glasses would not fit.
    /// It returns false when the prompt itself already says to remove glasses, so that instruction
    /// is not given twice.
    /// </summary>
    private static bool RemovesEyewear(string text)
    {
        var lower = text.ToLowerInvariant();
        if (lower.Contains("zdejmij") && lower.Contains("okular"))
            return false;
        return lower.Contains("wiking") || lower.Contains("caveman") || lower.Contains("epoki kamienia") ||
               lower.Contains("epoka kamienia") || lower.Contains("prehistorycz") || lower.Contains("rycerz") ||
               lower.Contains("średniowiecz") || lower.Contains("sarmack") || lower.Contains("1670") ||
               lower.Contains("mitologii greck") || lower.Contains("władcy pierścieni") ||
               lower.Contains("śródziemia") || lower.Contains("hobbit") || lower.Contains("westeros") ||
               lower.Contains("gry o tron") || lower.Contains("wiedźmin") || lower.Contains("dzikiego zachodu") ||
               lower.Contains("kowboj") || lower.Contains("pirack");
    }

    /// <summary>
    /// Detects styles that deliberately turn faces into blocks; Roblox counts only when "avatar" is
    /// also present.
    /// </summary>
    private static bool IntentionalFaceTransform(string text)
    {
        var lower = text.ToLowerInvariant();
        return lower.Contains("minecraft") ||
               lower.Contains("voxel") ||
               lower.Contains("blocky") ||
               lower.Contains("kwadratow") ||
               (lower.Contains("roblox") && lower.Contains("avatar"));
    }

    /// <summary>
    /// Searches forward with an ordinal case-insensitive match and rebuilds the string at each hit.
    /// The search resumes after the inserted text, so a replacement that contains the search phrase
    /// is never matched again.
    /// </summary>
    private static string ReplaceIgnoreCase(string input, string from, string to)
    {
        var index = 0;
        while ((index = input.IndexOf(from, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            input = input[..index] + to + input[(index + from.Length)..];
            index += to.Length;
        }
        return input;
    }
}

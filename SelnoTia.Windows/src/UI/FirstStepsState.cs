using System.IO;
using System.Text.Json;

namespace SelnoTia.Windows.UI;

/// <summary>Postęp okna „Pierwsze kroki”, zapisany w LocalApplicationData/SelnoTia.</summary>
public sealed class FirstStepsState
{
    public DateTime? CompletedAt { get; set; }
    public bool Dismissed { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTia", "first-steps.json");

    /// <summary>A missing or unreadable file means the checklist was never started.</summary>
    public static FirstStepsState Load()
    {
        try { return JsonSerializer.Deserialize<FirstStepsState>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}

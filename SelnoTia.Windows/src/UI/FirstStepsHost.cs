using SelnoTia.Core.Data;

namespace SelnoTia.Windows.UI;

/// <summary>What the first-steps checklist may ask the main window to do.</summary>
public sealed class FirstStepsHost
{
    public required BoothConfigurationStore Store { get; init; }
    public required Action ShowLogin { get; init; }
    /// <summary>Opens settings on the tab with this header (see SettingsWindow's tab names).</summary>
    public required Action<string> OpenSettingsTab { get; init; }
    public required Action StartTestSession { get; init; }
}

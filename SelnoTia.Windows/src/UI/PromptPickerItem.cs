/*
 * Holds one picker choice: its title, an optional prompt entry, and a custom-choice flag.
 */
using SelnoTia.Core.AI;

namespace SelnoTia.Windows.UI;

public sealed class PromptPickerItem
{
    public required string Title { get; init; }
    public BoothAIPromptEntry? Entry { get; init; }
    public bool IsCustomEntry { get; init; }
}

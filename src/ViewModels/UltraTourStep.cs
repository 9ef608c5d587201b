/*
 * Plain init-only data for a feature tour: each step has a target, icon, title, text and optional
 * example, and each feature tile has icon, title and text.
 */
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels;

public class UltraTourStep
{
    public string Target { get; init; } = string.Empty;
    public string Icon { get; init; } = "✨";     // Position im Bild oder Emoji/WPF-UI-SymbolRegular-Name
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string Example { get; init; } = string.Empty;
    /// <summary>
    /// True only when Example is not null or empty.
    /// </summary>
    public bool HasExample => !string.IsNullOrEmpty(Example);
}

public class UltraFeatureTile
{
    public string Icon { get; init; } = string.Empty;   // Position im Bild oder Emoji/WPF-UI-SymbolRegular-Name
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
}

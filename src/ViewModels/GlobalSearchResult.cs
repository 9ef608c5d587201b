/*
 * Holds one global search hit for display: an icon, category, title, subtitle, date text and the
 * underlying object it refers to.
 */
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels;

public class GlobalSearchResult
{
    public SymbolRegular Icon { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string DateString { get; set; } = string.Empty;
    public object? ReferenceObj { get; set; }
}

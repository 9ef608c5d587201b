/*
 * Serializable shape of the width store: per-grid lists of width entries and single custom widths,
 * both keyed case-insensitively.
 */
namespace PraxismanagerV2.Helpers;

public sealed class TableColumnWidthStoreData
{
    public Dictionary<string, List<SavedColumnWidthEntry>> DataGrids { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> CustomColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SavedColumnWidthEntry
{
    public double Value { get; set; }
    public bool IsStar { get; set; }
}

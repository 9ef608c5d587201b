using System.Collections.ObjectModel;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// One card of the anamnesis view built from a web form: a category with its answered questions
/// and the practitioner's note.
/// </summary>
public class DynamicCategoryItem
{
    public string Title { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    /// <summary>The configured category id, or the title of a custom or deleted category.</summary>
    public string OriginalId { get; set; } = string.Empty;
    public string CategoryId { get; set; } = string.Empty;
    /// <summary>The key a category note is stored under: the same as OriginalId.</summary>
    public string Category => OriginalId;
    public string Note { get; set; } = string.Empty;
    public ObservableCollection<DynamicQuestionItem> Questions { get; set; } = new();
}

/// <summary>A question of a DynamicCategoryItem with its answer as shown.</summary>
public class DynamicQuestionItem
{
    public string Question { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
}

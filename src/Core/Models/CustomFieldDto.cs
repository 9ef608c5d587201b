/*
 * Holds one extra question-and-answer item from the web form with its category, and a bindable
 * collection that groups such items under one category key and a note.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models
{
    public class CustomFieldDto
    {
        [JsonPropertyName("CategoryId")]
        public string CategoryId { get; set; } = string.Empty;

        [JsonPropertyName("QuestionId")]
        public string QuestionId { get; set; } = string.Empty;

        [JsonPropertyName("Category")]
        public string Category { get; set; } = string.Empty;

        [JsonPropertyName("Question")]
        public string Question { get; set; } = string.Empty;

        [JsonPropertyName("Answer")]
        public string Answer { get; set; } = string.Empty;
    }

    /// <summary>
    /// Built by FilteredGroupedCustomFields in WebAnamneseDto from a category key, a stored note
    /// and that category's items. Key and Note are plain properties that raise no change
    /// notification.
    /// </summary>
    public class CustomCategoryGroup : System.Collections.ObjectModel.ObservableCollection<CustomFieldDto>
    {
        public string Key { get; set; }
        public string Note { get; set; }

        public CustomCategoryGroup(string key, string note, IEnumerable<CustomFieldDto> items) : base(items)
        {
            Key = key;
            Note = note;
        }
    }
}

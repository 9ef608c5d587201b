/*
 * Two data classes hold documentation templates and insertable text snippets; each builds a
 * one-line preview by turning line breaks into " · " and cutting long text with an ellipsis.
 */
using System;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Views.Windows;

public class DokuCustomTemplateItem
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each new template gets its own id
    /// unless loading overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string RtfContent { get; set; } = string.Empty;
    public string PlainPreview { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [System.Text.Json.Serialization.JsonIgnore]
    public string SingleLinePreview
    {
        get
        {
            // "\r\n" is replaced before "\n" so a Windows line break becomes one separator, not
            // two.
            var s = (PlainPreview ?? string.Empty).Replace("\r\n", " · ").Replace("\n", " · ").Trim();
            // A 150-character preview becomes its first 110 characters plus "…".
            return s.Length <= 110 ? s : s[..110] + "…";
        }
    }
}

public class DokuSnippetEntry
{
    public string Category { get; set; } = "Baustein";
    public string Title { get; set; } = string.Empty;
    public string InsertText { get; set; } = string.Empty;
    /// <summary>RTF-Auszug der Auswahl inkl. Formatierung (einfügt wie mit Strg+C/Strg+V).</summary>
    public string RtfContent { get; set; } = string.Empty;
    public string PreviewText { get; set; } = string.Empty;

    public string SingleLinePreview
    {
        get
        {
            // A blank or whitespace-only PreviewText falls back to InsertText with its markdown
            // markers stripped.
            var raw = !string.IsNullOrWhiteSpace(PreviewText) ? PreviewText : RtfHelper.StripMarkdownMarkers(InsertText) ?? string.Empty;
            var s = raw.Replace("\r\n", " · ").Replace("\n", " · ").Trim();
            return s.Length <= 120 ? s : s[..120] + "…";
        }
    }
}

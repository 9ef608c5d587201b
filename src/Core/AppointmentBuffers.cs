using System;
using System.Text.RegularExpressions;
using System.Windows;

namespace PraxismanagerV2.Core;

public static class AppointmentBuffers
{
    /// <summary>
    /// Must list the same tag types as AllMetaTagLineRegex, or inline and line-level stripping will
    /// disagree.
    /// </summary>
    private const string MetaTagPattern =
        @"\[(?:G_ID:[^\]]+|GCAL:[^\]]+|CSYNC:[^\]]+|LOC:[^\]]+|ABSGRP:[^\]]+|GPRIV|GSTAFF:[^\]]+|BUF:\d+\|\d+|REMIND:[^\]]*|MSEVT:[^\]]+|ZMID:[^\]]+|ANAMNESE:[^\]]*|LINK:[^\]]*|PASSCARD:[^\]]*)\]";

    public static (int Before, int After) Parse(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return (0, 0);
        // Only the first BUF tag counts. Digits too large for int parse as 0.
        var m = TagRegex.Match(notes);
        if (!m.Success) return (0, 0);
        int.TryParse(m.Groups[1].Value, out var before);
        int.TryParse(m.Groups[2].Value, out var after);
        return (before, after);
    }

    public static string Strip(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return string.Empty;
        // Removes only BUF and REMIND tags that stand alone on a line, including the line break.
        // Tags inside text stay.
        return TagLineRegex.Replace(notes, string.Empty);
    }

    // Entfernt alle [G_ID:...], [GCAL:...], [GPRIV], [GSTAFF:...], [BUF:...], [REMIND:...], [LOC:...]
    // etc. Tags aus den Notizen, inklusive der Zeilen, die nur aus einem solchen Tag bestehen.
    public static string StripMetaTagsOnly(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return string.Empty;
        // Whole tag lines go first so their line breaks vanish too. The second pass then removes
        // tags left inside text.
        var result = AllMetaTagLineRegex.Replace(notes, string.Empty);
        result = AllMetaTagsRegex.Replace(result, string.Empty);
        // mehrere aufeinanderfolgende Leerzeilen auf zwei (ein Absatzumbruch) reduzieren
        result = Regex.Replace(result, @"\r?\n{3,}", "\n\n");
        return result.Trim();
    }

    /// <summary>
    /// Entfernt Header-Metatags, LOG-Block und fuehrende HTML-Markup,
    /// fuer die Anzeige in Listen, Tooltips, Chips, PDFs, QM-KI-Input.
    /// </summary>
    public static string CleanDisplayNotes(string? notes)
    {
        if (string.IsNullOrEmpty(notes)) return string.Empty;
        var result = StripMetaTagsOnly(notes);
        // Everything from the LOG marker on is dropped, after the tags are already gone.
        var logIdx = result.IndexOf("--- LOG ---", StringComparison.Ordinal);
        if (logIdx >= 0) result = result.Substring(0, logIdx).Trim();
        return PraxismanagerV2.Helpers.CalendarNotesHtmlHelper.CleanHtmlIfNeeded(result);
    }

    public static string WithTag(string? notes, int before, int after)
    {
        // Stripping first replaces an existing BUF tag instead of adding a second. REMIND lines
        // stay.
        notes = string.IsNullOrEmpty(notes)
            ? string.Empty
            : Regex.Replace(notes, @"^[ \t]*\[BUF:\d+\|\d+\][ \t]*\r?\n?", string.Empty, RegexOptions.Multiline);
        // Zero or negative values on both sides leave no tag, which clears the buffers.
        if (before <= 0 && after <= 0) return notes;
        var tag = $"[BUF:{before}|{after}]";
        // Tag einfuegen VOR --- LOG --- (damit er im Header-Bereich steht)
        int logIdx = notes.IndexOf("--- LOG ---", StringComparison.Ordinal);
        if (logIdx >= 0)
        {
            var header = notes.Substring(0, logIdx).TrimEnd('\r', '\n');
            // Example: "Text\n--- LOG ---..." becomes "Text\n[BUF:10|5]\n\n--- LOG ---...".
            return header + "\n" + tag + "\n\n" + notes.Substring(logIdx);
        }
        return string.IsNullOrWhiteSpace(notes)
            ? tag
            : notes.TrimEnd('\r', '\n') + "\n" + tag;
    }

    /// <summary>
    /// Case-sensitive, unlike the meta-tag regexes, so "[buf:1|2]" is not parsed.
    /// </summary>
    private static readonly Regex TagRegex =
        new(@"\[BUF:(\d+)\|(\d+)\]", RegexOptions.Compiled);

    private static readonly Regex TagLineRegex =
        new(@"^[ \t]*\[(?:BUF:\d+\|\d+|REMIND:[^\]]*)\][ \t]*\r?\n?",
            RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex AllMetaTagLineRegex =
        new(@"^[ \t]*\[(?:G_ID:[^\]]+|GCAL:[^\]]+|CSYNC:[^\]]+|LOC:[^\]]+|ABSGRP:[^\]]+|GPRIV|GSTAFF:[^\]]+|BUF:\d+\|\d+|REMIND:[^\]]*|MSEVT:[^\]]+|ZMID:[^\]]+|ANAMNESE:[^\]]*|LINK:[^\]]*|PASSCARD:[^\]]*)\][ \t]*\r?\n?",
            RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static readonly Regex AllMetaTagsRegex =
        new(MetaTagPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

/*
 * Converts stored note text, either RTF or plain lines with asterisk bold/italic markers, to and
 * from WPF documents, and draws quote lines as tinted blocks with a left border. A quote line
 * starts with a zero-width-space marker or one of two bar glyphs. On a RichTextBox, the RtfText
 * attached property loads incoming strings into the FlowDocument. Each edit reformats the quotes
 * and writes RTF back into the bound source property by reflection. A per-control IsUpdating flag
 * stops the load path and the save path from triggering each other. FormattedQuoteText renders a
 * TextBlock's text into selectable blocks in a sibling panel, and EnableTextBoxQuoteOverlay paints
 * quote backgrounds on a Canvas laid over a TextBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// The class holds no instance state. Everything per control, such as the update flag, the hook
    /// flags, the host panel and the overlay canvas, is kept in private attached properties on that
    /// control, so controls never share it.
    /// </summary>
    public static class RtfHelper
    {
        /// <summary>
        /// Changes coming from the source arrive in OnRtfTextChanged. The editor-to-source
        /// direction does not go through SetValue on this property: SaveDocumentToBoundProperty
        /// writes the bound source property directly by reflection.
        /// </summary>
        public static readonly DependencyProperty RtfTextProperty =
            DependencyProperty.RegisterAttached("RtfText", typeof(string), typeof(RtfHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRtfTextChanged));

        /// <summary>
        /// This is a re-entrancy guard for each RichTextBox. It is set while this class loads,
        /// reformats or saves the document, so the TextChanged and SelectionChanged handlers and
        /// the property callback return early for changes the class makes itself.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(RtfHelper), new PropertyMetadata(false));

        /// <summary>
        /// OnRtfTextChanged runs on every value change. This flag makes sure the TextChanged and
        /// SelectionChanged handlers are attached only once per RichTextBox.
        /// </summary>
        private static readonly DependencyProperty IsEventHookedProperty =
            DependencyProperty.RegisterAttached("IsEventHooked", typeof(bool), typeof(RtfHelper), new PropertyMetadata(false));

        /// <summary>
        /// The zero-width space sits in the text as the first character of a quote line. The line
        /// can still be recognized by IsQuoteLine without showing a visible glyph.
        /// </summary>
        public const char QuoteMarkerChar = '\u200B';

        /// <summary>
        /// The default brushes are frozen so one instance can be shared by every paragraph, Border
        /// and overlay that uses it.
        /// </summary>
        private static readonly Brush DefaultQuoteBorderBrush = CreateFrozenBrush("#5A8F69");
        /// <summary>
        /// The eight-digit form includes an alpha component, which BrushConverter reads in ARGB
        /// order.
        /// </summary>
        private static readonly Brush DefaultQuoteBackgroundBrush = CreateFrozenBrush("#145A8F69");

        /// <summary>
        /// Parses the hex string with BrushConverter and freezes the result. Any exception, whether
        /// from an unparsable string or from a cast to SolidColorBrush that fails, returns the
        /// predefined SeaGreen brush instead, which is already frozen.
        /// </summary>
        private static Brush CreateFrozenBrush(string hex)
        {
            try
            {
                var brush = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
                brush.Freeze();
                return brush;
            }
            catch
            {
                return System.Windows.Media.Brushes.SeaGreen;
            }
        }

        /// <summary>
        /// Leading spaces and tabs are ignored, and the next character decides. For example, "  │
        /// text" is a quote line, "text │" is not, and null or empty is never a quote line.
        /// </summary>
        public static bool IsQuoteLine(string? line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            var trimmedStart = line.TrimStart(' ', '\t');
            // Primary marker (U+200B) plus legacy glyphs (box/heavy bar) from older notes:
            return trimmedStart.StartsWith(QuoteMarkerChar)
                || trimmedStart.StartsWith('│')
                || trimmedStart.StartsWith('┃');
        }

        /// <summary>
        /// Drops leading spaces and tabs, then removes stacked prefixes one at a time, each with at
        /// most one following space. For example, "│ │ abc" becomes "│ abc" and then "abc". Text
        /// without a prefix comes back with only its leading whitespace and trailing CR/LF removed.
        /// </summary>
        public static string StripQuotePrefix(string? line)
        {
            if (string.IsNullOrEmpty(line)) return string.Empty;
            var trimmed = line.TrimStart(' ', '\t');
            while (trimmed.StartsWith(QuoteMarkerChar) || trimmed.StartsWith('│') || trimmed.StartsWith('┃'))
            {
                trimmed = trimmed[1..];
                if (trimmed.StartsWith(' '))
                    trimmed = trimmed[1..];
            }
            // Only CR and LF are trimmed at the end, so trailing spaces inside the content
            // survive.
            return trimmed.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// The IndexOf scan skips splitting the text when no marker character appears anywhere.
        /// After that, CRLF and lone CR become LF, so every line is tested separately for a prefix
        /// at its start.
        /// </summary>
        public static bool HasQuoteLines(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            if (text.IndexOf(QuoteMarkerChar) < 0 && text.IndexOf('│') < 0 && text.IndexOf('┃') < 0)
                return false;
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Any(IsQuoteLine);
        }

        /// <summary>
        /// Wraps snippet text in the shared quote marker so it renders and aligns like manual quotes.
        /// </summary>
        public static string FormatAsQuoteBlock(string? snippet)
        {
            // Null, empty or whitespace-only snippets give an empty string rather than a single
            // empty quote line.
            if (string.IsNullOrWhiteSpace(snippet)) return string.Empty;
            // Trimming the whole snippet drops the blank lines at its start and end, so the quote
            // block begins and ends on content.
            var lines = snippet.Replace("\r\n", "\n").Replace('\r', '\n').Trim().Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Existing prefixes are stripped first, so quoting text that is already quoted
                // does not stack markers. A blank inner line becomes the marker plus a space,
                // which IsQuoteLine still accepts, so the block stays one unbroken quote run. For
                // example, "│ a\n\nb" gives marker+"a", marker+" ", marker+"b", joined with CRLF.
                var content = StripQuotePrefix(lines[i]).TrimEnd();
                lines[i] = string.IsNullOrWhiteSpace(content)
                    ? $"{QuoteMarkerChar} "
                    : $"{QuoteMarkerChar}{content}";
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Text without either bar glyph is returned unchanged, even if it contains markers.
        /// Otherwise every quote line, marker lines included, is rewritten as marker+content. Quote
        /// lines with blank content become fully empty lines, which ends the quote there, unlike
        /// FormatAsQuoteBlock. All line endings come out as CRLF.
        /// </summary>
        public static string NormalizeQuoteMarkersForDesktop(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (text.IndexOf('│') < 0 && text.IndexOf('┃') < 0)
                return text;

            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (IsQuoteLine(lines[i]))
                {
                    var content = StripQuotePrefix(lines[i]).TrimEnd();
                    lines[i] = string.IsNullOrWhiteSpace(content) ? string.Empty : $"{QuoteMarkerChar}{content}";
                }
            }

            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// This works in the opposite direction to NormalizeQuoteMarkersForDesktop and produces the
        /// light bar glyph. Text without a marker and without the heavy bar is returned as it is,
        /// so text with only light bars keeps its exact spacing. Otherwise every quote line becomes
        /// "│ " plus content, or a lone "│" when the content is blank, and endings become CRLF.
        /// </summary>
        public static string ConvertQuoteMarkersToVisibleBars(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (text.IndexOf(QuoteMarkerChar) < 0 && text.IndexOf('┃') < 0)
                return text;

            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (IsQuoteLine(lines[i]))
                {
                    var content = StripQuotePrefix(lines[i]).TrimEnd();
                    lines[i] = string.IsNullOrWhiteSpace(content) ? "│" : "│ " + content;
                }
            }

            return string.Join("\r\n", lines);
        }

        public static string GetRtfText(DependencyObject obj) => (string)obj.GetValue(RtfTextProperty);
        public static void SetRtfText(DependencyObject obj, string? value) => obj.SetValue(RtfTextProperty, value);

        /// <summary>
        /// Only RichTextBox targets are handled. The first value change hooks the editing events. A
        /// value that arrives while IsUpdating is set is skipped, so the document and caret are not
        /// rebuilt. This covers a value echoed back by a source that raises change notification
        /// when SaveDocumentToBoundProperty writes it.
        /// </summary>
        private static void OnRtfTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RichTextBox rtb)
                return;

            if (!(bool)rtb.GetValue(IsEventHookedProperty))
            {
                rtb.TextChanged += Rtb_TextChanged;
                rtb.SelectionChanged += Rtb_SelectionChanged;
                rtb.SetValue(IsEventHookedProperty, true);
            }

            if ((bool)rtb.GetValue(IsUpdatingProperty))
                return;

            rtb.SetValue(IsUpdatingProperty, true);

            // Null becomes empty text, which LoadPlainLinesIntoDocument turns into an empty
            // document.
            var text = e.NewValue as string ?? string.Empty;
            var doc = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);

            // RTF is detected only by its header at position zero. Leading whitespace, or any
            // other text, sends the input down the plain-lines path, where asterisk markers are
            // parsed.
            if (text.StartsWith("{\\rtf"))
            {
                try
                {
                    // Encoding.Default is also the encoding SaveDocumentToBoundProperty uses to
                    // turn saved RTF bytes back into a string, so the bytes match on both sides.
                    using var mem = new MemoryStream(System.Text.Encoding.Default.GetBytes(text));
                    doc.Load(mem, DataFormats.Rtf);
                    // The control's foreground replaces any text colors stored in the RTF, so
                    // loaded text follows the control's current foreground.
                    doc.ApplyPropertyValue(TextElement.ForegroundProperty, rtb.Foreground);

                    // When the RTF mentions the light font face, the whole document is switched to
                    // the regular face. The same swap happens for rendered TextBlocks further
                    // down.
                    if (text.Contains("Segoe UI Light", StringComparison.OrdinalIgnoreCase))
                    {
                        doc.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
                    }
                }
                catch
                {
                    // If the RTF cannot be parsed, the raw string is shown as plain lines instead
                    // of the exception escaping the property callback.
                    LoadPlainLinesIntoDocument(rtb, text);
                }
            }
            else
            {
                LoadPlainLinesIntoDocument(rtb, text);
            }

            // Quote styling runs after every load. False here means blank quote lines are kept
            // exactly as loaded rather than cleaned up.
            ApplyQuoteFormattingToDocument(rtb, false);
            rtb.SetValue(IsUpdatingProperty, false);
        }

        /// <summary>
        /// Zeitstempelzeilen beginnen mit „━━━“; Bereichsüberschriften wie <c>Anamnese / Verlauf:</c> erscheinen fett in der Vorschau.
        /// </summary>
        private static readonly string[] KnownSectionHeadings =
        {
            "Anamnese / Verlauf:",
            "Befund / Untersuchung:",
            "Durchgeführte Behandlung / Therapie:",
            "Empfehlung / Weiteres Vorgehen:",
            "Aktive Medikation:",
            "Auffällige Laborwerte:",
            "Symptom- & Wohlbefinden-Verlauf:",
            "Erstanamnese & körperliche Untersuchung (Beispiel):",
            "Vorbericht / Hauptbeschwerde:",
            "Allgemeinbefund & Vitalwerte:",
            "Naturheilkundlicher Befund:",
            "Erste Einschätzung & Therapieplan:",
            "Rückmeldung Patient (seit letztem Termin):",
            "Kontrollbefund / Fortschritt:",
            "Durchgeführte Behandlung / Anpassung:",
            "Weiteres Vorgehen / Nächster Termin:",
            "Anlass / Rücksprache mit Patient:",
            "Besprochene Maßnahmen / Änderung:",
            "Vereinbartes Vorgehen:",
        };

        /// <summary>
        /// The quote prefix and the asterisk markers are removed before comparing, so a quote line
        /// holding a bold known heading still counts. Known headings must match the whole trimmed
        /// line, ignoring case, so a heading followed by more text on the same line does not match.
        /// </summary>
        public static bool IsSectionHeadingLine(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            // Zitat-/Einzugszeichen dürfen die Überschriften-Erkennung nicht blockieren
            var trimmed = StripMarkdownMarkers(StripQuotePrefix(line)).Trim();
            if (trimmed.StartsWith("━━━", StringComparison.Ordinal))
                return true;
            foreach (var heading in KnownSectionHeadings)
            {
                if (string.Equals(trimmed, heading, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The alternatives are tried left to right at each position, so triple asterisks win over
        /// double, and double over single. Group 1 is bold-italic, group 2 is bold and group 3 is
        /// italic. Lazy quantifiers split "**a** x **b**" into two matches. The single-asterisk
        /// form needs non-space characters just inside both asterisks, so "2 * 3 * 4" stays
        /// literal. Without Singleline, a match never crosses a newline.
        /// </summary>
        private static readonly Regex InlineMarkdownRegex = new(
            @"\*\*\*(.+?)\*\*\*|\*\*(.+?)\*\*|\*(?!\s)(.+?)(?<!\s)\*",
            RegexOptions.Compiled);

        /// <summary>
        /// Any "**" counts as formatting even when it is unpaired. Failing that, a regex match or
        /// any line recognized as a section heading decides.
        /// </summary>
        public static bool HasFormattedContent(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (text.Contains("**", StringComparison.Ordinal) || InlineMarkdownRegex.IsMatch(text))
                return true;
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Any(IsSectionHeadingLine);
        }

        /// <summary>
        /// Text without an asterisk is returned as it is. Otherwise each match is replaced by its
        /// inner text, so "***a*** **b** *c*" becomes "a b c". Unpaired asterisks such as in "a *
        /// b" remain.
        /// </summary>
        public static string StripMarkdownMarkers(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (text.IndexOf('*') < 0) return text;
            return InlineMarkdownRegex.Replace(text, m =>
                m.Groups[1].Success ? m.Groups[1].Value :
                m.Groups[2].Success ? m.Groups[2].Value :
                m.Groups[3].Success ? m.Groups[3].Value : m.Value);
        }

        /// <summary>
        /// Appends Runs for one line and never clears the collection, so callers can add several
        /// lines separated by LineBreaks. Every Run gets an explicit local FontWeight and
        /// FontStyle. SerializeParagraphToMarkdown reads only local values, so these runs serialize
        /// back to the formatting chosen here.
        /// </summary>
        public static void PopulateInlinesFromFormattedLine(System.Windows.Documents.InlineCollection? inlines, string? rawLine, bool forceBold = false)
        {
            if (inlines == null) return;
            var line = rawLine ?? string.Empty;

            // Optionales Zitat-Präfix
            if (line.Length > 0 && line[0] == QuoteMarkerChar)
            {
                // The marker is recognized only as the very first character, not after whitespace
                // and not as a bar glyph. It becomes its own unformatted Run, so the paragraph
                // text still starts with it and ApplyQuoteFormattingToDocument can find the quote.
                inlines.Add(new System.Windows.Documents.Run(QuoteMarkerChar.ToString()) { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal });
                line = line[1..];
            }

            // The heading test runs after the marker is removed but before the bullet is. A
            // bulleted line therefore never matches a known heading, because that test compares
            // the whole line.
            var isHeading = forceBold || IsSectionHeadingLine(line);
            if (line.StartsWith("• ", StringComparison.Ordinal))
            {
                inlines.Add(new System.Windows.Documents.Run("• ") { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal });
                line = line[2..];
            }

            // A line that is empty after its prefixes gets one empty Run, but only when the
            // collection is still empty. A paragraph built from it therefore has an inline, while
            // an empty line after a LineBreak adds nothing.
            if (string.IsNullOrEmpty(line))
            {
                if (inlines.Count == 0)
                    inlines.Add(new System.Windows.Documents.Run(string.Empty) { FontWeight = isHeading ? FontWeights.Bold : FontWeights.Normal, FontStyle = FontStyles.Normal });
                return;
            }

            // lastIndex tracks the end of the previous match. The unmatched text between matches
            // becomes plain runs, bold on heading lines.
            var lastIndex = 0;
            foreach (Match match in InlineMarkdownRegex.Matches(line))
            {
                if (match.Index > lastIndex)
                {
                    var plainText = line[lastIndex..match.Index];
                    inlines.Add(new System.Windows.Documents.Run(plainText) { FontWeight = isHeading ? FontWeights.Bold : FontWeights.Normal, FontStyle = FontStyles.Normal });
                }

                // Triple gives bold-italic and double gives bold. Single gives italic, and it is
                // also bold on a heading line, so a heading stays fully bold.
                if (match.Groups[1].Success)
                    inlines.Add(new System.Windows.Documents.Run(match.Groups[1].Value) { FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic });
                else if (match.Groups[2].Success)
                    inlines.Add(new System.Windows.Documents.Run(match.Groups[2].Value) { FontWeight = FontWeights.Bold, FontStyle = FontStyles.Normal });
                else if (match.Groups[3].Success)
                    inlines.Add(new System.Windows.Documents.Run(match.Groups[3].Value) { FontWeight = isHeading ? FontWeights.Bold : FontWeights.Normal, FontStyle = FontStyles.Italic });

                lastIndex = match.Index + match.Length;
            }

            // Text after the last match, or the whole line if nothing matched, becomes a final
            // plain run.
            if (lastIndex < line.Length)
            {
                var plainText = line[lastIndex..];
                inlines.Add(new System.Windows.Documents.Run(plainText) { FontWeight = isHeading ? FontWeights.Bold : FontWeights.Normal, FontStyle = FontStyles.Normal });
            }
        }

        /// <summary>
        /// Only top-level Paragraph and List blocks are read. Other block types, and blocks nested
        /// in list items other than paragraphs, are skipped. Each paragraph gives its text with
        /// markers stripped, and each list-item paragraph gets a "• " prefix. Lines are joined with
        /// CRLF and trailing newlines are trimmed; a whitespace-only result becomes empty.
        /// </summary>
        public static string ExtractPlainTextFromDocument(FlowDocument? doc)
        {
            if (doc == null) return string.Empty;
            var lines = new List<string>();

            foreach (var block in doc.Blocks)
            {
                if (block is Paragraph para)
                {
                    var range = new TextRange(para.ContentStart, para.ContentEnd);
                    var text = range.Text.TrimEnd('\r', '\n');
                    lines.Add(StripMarkdownMarkers(text));
                }
                else if (block is List list)
                {
                    foreach (ListItem item in list.ListItems)
                    {
                        foreach (Paragraph itemPara in item.Blocks.OfType<Paragraph>())
                        {
                            var range = new TextRange(itemPara.ContentStart, itemPara.ContentEnd);
                            var text = range.Text.TrimEnd('\r', '\n');
                            lines.Add("• " + StripMarkdownMarkers(text));
                        }
                    }
                }
            }

            var resultPlain = string.Join("\r\n", lines);
            return !string.IsNullOrWhiteSpace(resultPlain) ? resultPlain.TrimEnd('\r', '\n') : string.Empty;
        }

        /// <summary>
        /// Walks the same blocks as ExtractPlainTextFromDocument but keeps bold and italic as
        /// asterisk markers. List items get "• " unless the serialized text already starts with it,
        /// which avoids doubling bullets that PopulateInlinesFromFormattedLine wrote as text.
        /// </summary>
        public static string ExtractMarkdownFromDocument(FlowDocument? doc)
        {
            if (doc == null) return string.Empty;
            var lines = new List<string>();

            foreach (var block in doc.Blocks)
            {
                if (block is Paragraph para)
                {
                    lines.Add(SerializeParagraphToMarkdown(para));
                }
                else if (block is List list)
                {
                    foreach (ListItem item in list.ListItems)
                    {
                        foreach (Paragraph itemPara in item.Blocks.OfType<Paragraph>())
                        {
                            var mdText = SerializeParagraphToMarkdown(itemPara);
                            lines.Add(mdText.StartsWith("• ", StringComparison.Ordinal) ? mdText : "• " + mdText);
                        }
                    }
                }
            }

            var result = string.Join("\r\n", lines);
            return !string.IsNullOrWhiteSpace(result) ? result.TrimEnd('\r', '\n') : string.Empty;
        }

        /// <summary>
        /// Works in three steps: collect text segments with their bold and italic flags, merge
        /// neighbours that have the same flags, then emit them with markers. The quote marker and
        /// bullet stay outside the markers, and so do the spaces at the edges of each segment.
        /// </summary>
        private static string SerializeParagraphToMarkdown(Paragraph p)
        {
            // Inline-Segmente mit Bold/Italic-Status aus dem WPF-FlowDocument sammeln
            var segments = new List<(string Text, bool Bold, bool Italic)>();

            // Flags are inherited downward through Spans, and Hyperlink is a Span as well. A run
            // adds bold or italic only when its own weight or style is set locally: weight at
            // least SemiBold, or Italic style. Inline types other than Run, Span and LineBreak
            // contribute nothing.
            void CollectInlines(System.Windows.Documents.InlineCollection inlines, bool inhBold, bool inhItalic)
            {
                foreach (var inline in inlines)
                {
                    var bold = inhBold
                        || (inline.ReadLocalValue(TextElement.FontWeightProperty) != DependencyProperty.UnsetValue
                            && inline.FontWeight >= FontWeights.SemiBold);
                    var italic = inhItalic
                        || (inline.ReadLocalValue(TextElement.FontStyleProperty) != DependencyProperty.UnsetValue
                            && inline.FontStyle == FontStyles.Italic);

                    if (inline is Run run && !string.IsNullOrEmpty(run.Text))
                    {
                        // Line-break characters inside a Run are removed, so one paragraph stays
                        // one markdown line except where an explicit LineBreak appears.
                        var normalized = run.Text.Replace("\r", "").Replace("\n", "");
                        if (normalized.Length > 0)
                            segments.Add((normalized, bold, italic));
                    }
                    else if (inline is Span span)
                    {
                        CollectInlines(span.Inlines, bold, italic);
                    }
                    else if (inline is LineBreak)
                    {
                        // A LineBreak becomes an unformatted "\n" segment. Being whitespace, it is
                        // written out later without markers.
                        segments.Add(("\n", false, false));
                    }
                }
            }

            // The paragraph's effective weight and style seed the inherited flags, so text in a
            // bold paragraph is serialized as bold even if its runs set nothing locally.
            var paraBold = p.FontWeight >= FontWeights.SemiBold;
            var paraItalic = p.FontStyle == FontStyles.Italic;
            CollectInlines(p.Inlines, paraBold, paraItalic);

            // A paragraph without text serializes to an empty line.
            if (segments.Count == 0) return string.Empty;

            // Benachbarte Segmente mit gleichem Format zusammenfassen
            var merged = new List<(string Text, bool Bold, bool Italic)>();
            // Merging keeps split runs from producing broken markers. For example, bold runs "Fe"
            // and "tt" become one "**Fett**" instead of "**Fe****tt**".
            foreach (var (text, bold, italic) in segments)
            {
                if (merged.Count > 0
                    && merged[^1].Bold == bold
                    && merged[^1].Italic == italic)
                {
                    merged[^1] = (merged[^1].Text + text, bold, italic);
                }
                else
                {
                    merged.Add((text, bold, italic));
                }
            }

            var sb = new StringBuilder();
            for (var i = 0; i < merged.Count; i++)
            {
                var (text, bold, italic) = merged[i];

                // Zitat-/Auflistungs-Präfix nur am Zeilenanfang (erstes Segment) intern bewahren
                if (i == 0)
                {
                    if (text.StartsWith(QuoteMarkerChar))
                    {
                        sb.Append(QuoteMarkerChar);
                        text = text[1..];
                    }
                    if (text.StartsWith("• ", StringComparison.Ordinal))
                    {
                        sb.Append("• ");
                        text = text[2..];
                    }
                }

                // Whitespace-only segments, including "\n", are written without markers, because
                // something like "** **" would not parse back as bold.
                if (string.IsNullOrWhiteSpace(text))
                {
                    sb.Append(text);
                    continue;
                }

                // Führende/nachgestellte Leerzeichen außerhalb der Marker stellen,
                // sonst führt z. B. "** fett**" nicht mehr als Fett-Marker
                var start = 0;
                while (start < text.Length && text[start] == ' ') start++;
                // Counts trailing spaces without overlapping the leading ones. For example, bold "
                // fett " gives start 1, end 1 and core "fett", which is written as " **fett** ".
                var end = 0;
                while (end < text.Length - start && text[^(1 + end)] == ' ') end++;
                var core = text[start..(text.Length - end)];

                if (start > 0) sb.Append(' ', start);

                if (!string.IsNullOrEmpty(core))
                {
                    // Vorhandene Marker aus dem Rohtext entfernen – verhindert genestete
                    // doppelte Auffettungen wie ****undicht**** nach QuickText-Einfügung
                    var clean = StripMarkdownMarkers(core);

                    // The marker choice mirrors the regex groups, so parsing the output with
                    // PopulateInlinesFromFormattedLine gives back the same bold and italic flags.
                    if (bold && italic)
                        sb.Append("***").Append(clean).Append("***");
                    else if (bold)
                        sb.Append("**").Append(clean).Append("**");
                    else if (italic)
                        sb.Append('*').Append(clean).Append('*');
                    else
                        sb.Append(clean);
                }

                if (end > 0) sb.Append(' ', end);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Saves the whole document as RTF and decodes it with Encoding.Default, the same encoding
        /// the load path uses. Unlike SaveDocumentToBoundProperty, there is no check for an empty
        /// document here.
        /// </summary>
        public static string ExtractRtfFromDocument(FlowDocument? doc)
        {
            if (doc == null) return string.Empty;
            var range = new TextRange(doc.ContentStart, doc.ContentEnd);
            using var ms = new MemoryStream();
            range.Save(ms, DataFormats.Rtf);
            ms.Position = 0;
            using var sr = new StreamReader(ms, System.Text.Encoding.Default);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Input that does not start with an RTF header, after leading whitespace and ignoring
        /// case, is returned trimmed, as already plain or markdown text. RTF is loaded into a
        /// temporary RichTextBox and serialized through ExtractMarkdownFromDocument, so bold and
        /// italic survive as markers.
        /// </summary>
        public static string ExtractFormattedMarkdownFromRtfOrPlain(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            if (!input.TrimStart().StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase))
            {
                return input.Trim();
            }

            try
            {
                // Creating a RichTextBox is a WPF control construction, so this must run on an STA
                // thread; when that throws, the outer catch applies.
                var tempRtb = new RichTextBox();
                var range = new TextRange(tempRtb.Document.ContentStart, tempRtb.Document.ContentEnd);
                try
                {
                    using var ms = new MemoryStream(System.Text.Encoding.Default.GetBytes(input));
                    range.Load(ms, DataFormats.Rtf);
                }
                catch
                {
                    // If loading with Encoding.Default throws, the same string is tried once more
                    // as UTF-8 bytes.
                    using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(input));
                    range.Load(ms, DataFormats.Rtf);
                }
                return ExtractMarkdownFromDocument(tempRtb.Document);
            }
            catch
            {
                // This is the last resort when both loads fail. Control words and braces are
                // removed by pattern, so "{\rtf1 \b Hallo}" becomes "Hallo", while text held in
                // groups such as font tables may remain.
                return Regex.Replace(input, @"\\[a-zA-Z0-9]+\s?|[{}]", "").Trim();
            }
        }

        /// <summary>
        /// Clears the document first, so null or empty text leaves an empty document. Each input
        /// line becomes exactly one Paragraph, and its asterisk markers are parsed into formatted
        /// runs.
        /// </summary>
        public static void LoadPlainLinesIntoDocument(RichTextBox rtb, string? text)
        {
            rtb.Document.Blocks.Clear();
            if (string.IsNullOrEmpty(text)) return;

            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var rawLine in lines)
            {
                var line = rawLine;
                // Bar glyph prefixes are swapped for the marker. Blank quote content keeps marker
                // plus a space, so the paragraph is still a quote for
                // ApplyQuoteFormattingToDocument.
                if (IsQuoteLine(line))
                {
                    // Zitatzeilen: nur das Render-Marker-Präfix speichern, nicht die alten Glyphen (│)
                    var content = StripQuotePrefix(line);
                    line = string.IsNullOrWhiteSpace(content)
                        ? $"{QuoteMarkerChar} "
                        : $"{QuoteMarkerChar}{content}";
                }

                // The bottom margin of 2 is the same value ApplyQuoteFormattingToDocument restores
                // when a paragraph stops being a quote.
                var p = new Paragraph
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    Foreground = rtb.Foreground,
                };
                PopulateInlinesFromFormattedLine(p.Inlines, line, false);
                rtb.Document.Blocks.Add(p);
            }
        }

        /// <summary>
        /// Only top-level paragraphs are considered, so paragraphs inside lists are never styled as
        /// quotes. The first pass classifies each paragraph and optionally cleans up or migrates
        /// it. The second pass styles quotes and resets former quotes. The callers in this class
        /// set IsUpdating first, so the TextChanged raised by edits here is ignored by
        /// Rtb_TextChanged.
        /// </summary>
        public static void ApplyQuoteFormattingToDocument(RichTextBox rtb, bool cleanupEmptyQuotes)
        {
            if (rtb?.Document == null) return;

            // The accent brush comes from application resources when one with that key exists.
            // Otherwise, or when there is no current Application, the default border brush is
            // used.
            var accentBrush = System.Windows.Application.Current?.TryFindResource("NdAccentBrush") as Brush ?? DefaultQuoteBorderBrush;
            var paragraphs = rtb.Document.Blocks.OfType<Paragraph>().ToList();
            if (paragraphs.Count == 0) return;

            var isQuote = new bool[paragraphs.Count];
            for (var i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                var range = new TextRange(p.ContentStart, p.ContentEnd);
                var text = range.Text.TrimEnd('\r', '\n');
                if (IsQuoteLine(text))
                {
                    var content = StripQuotePrefix(text);
                    // Cleanup applies when callers pass true, which they do for editable boxes.
                    // Emptying the paragraph removes the marker too, so a quote line whose text
                    // was deleted turns back into a normal empty line.
                    if (cleanupEmptyQuotes && string.IsNullOrWhiteSpace(content))
                    {
                        range.Text = string.Empty;
                        isQuote[i] = false;
                    }
                    else
                    {
                        // Migration: Legacy-Glyphen (│ oder ┃) am Zeilenanfang durch den Render-Marker ersetzen
                        var raw = text.TrimStart(' ', '\t');
                        // Only paragraphs still starting with a bar glyph are rebuilt. Their runs
                        // are regenerated from the plain paragraph text, with the marker as
                        // prefix, and the foreground is reset to the control's.
                        if (raw.StartsWith('│') || raw.StartsWith('┃'))
                        {
                            var migrated = string.IsNullOrWhiteSpace(content)
                                ? $"{QuoteMarkerChar} "
                                : $"{QuoteMarkerChar}{content}";
                            p.Inlines.Clear();
                            PopulateInlinesFromFormattedLine(p.Inlines, migrated, false);
                            p.Foreground = rtb.Foreground;
                        }
                        isQuote[i] = true;
                    }
                }
            }

            // Neighbouring quote paragraphs shrink the padding and margin on their shared edges so
            // a run of quotes looks like one block. For three consecutive quotes, the first gets
            // padding top 4 and bottom 1 with margin top 3 and bottom 0. The middle gets padding 1
            // and 1 with margins 0 and 0. The last gets padding 1 and 4 with margins 0 and 4.
            for (var i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (isQuote[i])
                {
                    var prev = i > 0 && isQuote[i - 1];
                    var next = i < paragraphs.Count - 1 && isQuote[i + 1];
                    p.BorderBrush = accentBrush;
                    p.BorderThickness = new Thickness(3.5, 0, 0, 0);
                    p.Background = DefaultQuoteBackgroundBrush;
                    p.Padding = new Thickness(10, prev ? 1 : 4, 8, next ? 1 : 4);
                    p.Margin = new Thickness(0, prev ? 0 : 3, 0, next ? 0 : 4);
                }
                else if (p.BorderThickness.Left > 0 || p.Background != null)
                {
                    p.BorderThickness = new Thickness(0);
                    p.BorderBrush = null;
                    p.Background = null;
                    p.Padding = new Thickness(0);
                    p.Margin = new Thickness(0, 0, 0, 2);
                }
            }
        }

        /// <summary>
        /// An empty document, or one containing only line breaks, stores an empty string rather
        /// than an RTF skeleton. Anything else is saved as RTF decoded with Encoding.Default.
        /// </summary>
        private static void SaveDocumentToBoundProperty(RichTextBox rtb)
        {
            string text;
            if (rtb.Document.Blocks.Count == 0 || string.IsNullOrEmpty(new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text.Trim('\r', '\n')))
            {
                text = string.Empty;
            }
            else
            {
                var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                using var ms = new MemoryStream();
                range.Save(ms, DataFormats.Rtf);
                ms.Position = 0;
                using var sr = new StreamReader(ms, System.Text.Encoding.Default);
                text = sr.ReadToEnd();
            }

            // The value is written straight onto the binding's DataItem, using the binding path as
            // a single property name. A missing binding or DataItem, a dotted path, or a read-only
            // property leaves the source unchanged. The RtfText value on the control itself is not
            // updated here.
            var bindingExpression = BindingOperations.GetBindingExpression(rtb, RtfTextProperty);
            if (bindingExpression?.DataItem != null)
            {
                var path = bindingExpression.ParentBinding.Path.Path;
                var propInfo = bindingExpression.DataItem.GetType().GetProperty(path);
                if (propInfo != null && propInfo.CanWrite)
                {
                    propInfo.SetValue(bindingExpression.DataItem, text);
                }
            }
        }

        /// <summary>
        /// The caller's edits run with IsUpdating set, so the per-change handler stays idle. After
        /// the edits, formatting without cleanup and one save run once for the whole batch. The
        /// previous flag value is restored rather than cleared, so a call nested inside another
        /// update keeps that outer guard. If editAction throws, formatting and saving are skipped
        /// but the flag is still restored.
        /// </summary>
        public static void RunBatchUpdate(RichTextBox? rtb, Action? editAction)
        {
            if (rtb?.Document == null || editAction == null) return;
            var oldIsUpdating = (bool)rtb.GetValue(IsUpdatingProperty);
            rtb.SetValue(IsUpdatingProperty, true);
            try
            {
                editAction();
                ApplyQuoteFormattingToDocument(rtb, false);
                SaveDocumentToBoundProperty(rtb);
            }
            finally
            {
                rtb.SetValue(IsUpdatingProperty, oldIsUpdating);
            }
        }

        /// <summary>
        /// Writes the current document model back into the bound view-model property.
        /// </summary>
        public static void SyncDocumentToBoundProperty(RichTextBox? rtb)
        {
            if (rtb?.Document == null)
                return;

            // Same guard pattern as RunBatchUpdate but with no edit action. Blank quote lines are
            // cleaned up only when the box is editable.
            var oldIsUpdating = (bool)rtb.GetValue(IsUpdatingProperty);
            rtb.SetValue(IsUpdatingProperty, true);
            try
            {
                ApplyQuoteFormattingToDocument(rtb, !rtb.IsReadOnly);
                SaveDocumentToBoundProperty(rtb);
            }
            finally
            {
                rtb.SetValue(IsUpdatingProperty, oldIsUpdating);
            }
        }

        /// <summary>
        /// Runs on every content change the class did not cause itself. It reformats quotes,
        /// removing blank ones when editable, and saves RTF to the source. The caret scroll is
        /// queued after the flag is cleared.
        /// </summary>
        private static void Rtb_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is RichTextBox rtb)
            {
                if ((bool)rtb.GetValue(IsUpdatingProperty))
                    return;

                rtb.SetValue(IsUpdatingProperty, true);
                try
                {
                    ApplyQuoteFormattingToDocument(rtb, !rtb.IsReadOnly);
                    SaveDocumentToBoundProperty(rtb);
                }
                finally
                {
                    rtb.SetValue(IsUpdatingProperty, false);
                }

                // Beim Tippen soll die View dem Cursor folgen (sonst läuft die
                // Caret über den sichtbaren Bereich hinaus weiter, ohne dass der
                // Inhalt nachgeht). ScrollCaretIntoView scrollt nur bei Fokus.
                if (!rtb.IsReadOnly)
                    ScrollCaretIntoView(rtb);
            }
        }

        /// <summary>
        /// Caret moves during loads and reformatting are ignored, and so are moves in read-only
        /// boxes, so those never scroll the view.
        /// </summary>
        private static void Rtb_SelectionChanged(object? sender, RoutedEventArgs e)
        {
            // Beim Setzen des Cursors die View dorthin scrollen,
            // sonst bleibt die Caret unsichtbar außerhalb des Sichtbereichs.
            if (sender is RichTextBox rtb && !rtb.IsReadOnly && !(bool)rtb.GetValue(IsUpdatingProperty))
                ScrollCaretIntoView(rtb);
        }

        /// <summary>
        /// Scrolls the text view so that the caret is visible.
        /// </summary>
        public static void ScrollCaretIntoView(RichTextBox? rtb)
        {
            // Nothing happens before the control is loaded. The scroll is posted at Background
            // priority so layout from the current edit has finished and the caret rectangle
            // reflects the new text.
            if (rtb == null || !rtb.IsLoaded) return;
            rtb.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    // Scroll only when the document actually has keyboard focus, else
                    // clicking a rich-text field above (eg. Diagnose header) would scroll
                    // it upward toward its caret — looking like a jump.
                    if (!rtb.IsKeyboardFocused && !rtb.IsFocused) return;

                    var caret = rtb.CaretPosition;
                    if (caret == null) return;
                    // The forward rectangle can be empty or non-finite, for example at the end of
                    // content, so the backward side is tried. If both are unusable, nothing
                    // scrolls.
                    var rect = caret.GetCharacterRect(LogicalDirection.Forward);
                    if (rect.IsEmpty || double.IsInfinity(rect.Top) || double.IsNaN(rect.Top))
                    {
                        rect = caret.GetCharacterRect(LogicalDirection.Backward);
                    }
                    if (rect.IsEmpty || double.IsInfinity(rect.Top) || double.IsNaN(rect.Top))
                        return;

                    // The target adds 12 above the caret and 40 below a line height of at least
                    // 24. For example, a caret at Y 100 with height 16 brings the band from 88 to
                    // 152 into view.
                    var lineH = Math.Max(24d, rect.Height);
                    rtb.BringIntoView(new Rect(rect.X, Math.Max(0, rect.Y - 12d),
                                              Math.Max(1d, rect.Width), lineH + 40d));
                }
                catch { }
            }));
        }

        // Optional aufbereitete Darstellung für bloße TextBlocks
        public static readonly DependencyProperty FormattedQuoteTextProperty =
            DependencyProperty.RegisterAttached("FormattedQuoteText", typeof(string), typeof(RtfHelper),
            new PropertyMetadata(null, OnFormattedQuoteTextChanged));

        /// <summary>
        /// Das Host-Panel, in das die aufbereiteten Blöcke eingefügt werden.
        /// </summary>
        private static readonly DependencyProperty QuoteHostPanelProperty =
            DependencyProperty.RegisterAttached("QuoteHostPanel", typeof(System.Windows.Controls.StackPanel), typeof(RtfHelper),
            new PropertyMetadata(null));

        /// <summary>
        /// Rendering needs the TextBlock's Parent to be a Panel. Re-rendering on each Loaded covers
        /// a value set before the TextBlock was placed, and later reloads. This flag keeps that
        /// handler to one per TextBlock.
        /// </summary>
        private static readonly DependencyProperty IsQuoteLoadedHookedProperty =
            DependencyProperty.RegisterAttached("IsQuoteLoadedHooked", typeof(bool), typeof(RtfHelper),
            new PropertyMetadata(false));

        public static string GetFormattedQuoteText(DependencyObject obj) => (string)obj.GetValue(FormattedQuoteTextProperty);
        public static void SetFormattedQuoteText(DependencyObject obj, string? value) => obj.SetValue(FormattedQuoteTextProperty, value);

        /// <summary>
        /// Only TextBlocks react. Text is also assigned so the TextBlock itself holds the value,
        /// which is what stays visible when the text is blank.
        /// </summary>
        private static void OnFormattedQuoteTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock tb)
            {
                var text = e.NewValue as string ?? string.Empty;
                tb.Text = text;

                if (!(bool)tb.GetValue(IsQuoteLoadedHookedProperty))
                {
                    tb.SetValue(IsQuoteLoadedHookedProperty, true);
                    tb.Loaded += (s, _) => RenderFormattedQuoteTextBlock(tb);
                }

                RenderFormattedQuoteTextBlock(tb);
            }
        }

        /// <summary>
        /// Füllt die Inlines des TextBlocks zeilenweise, getrennt durch LineBreak-Elemente;
        /// führende und nachgestellte Leerzeilen werden übersprungen.
        /// </summary>
        private static void PopulateTextBlockMultilineInlines(TextBlock targetTb, IReadOnlyList<string> linesList)
        {
            targetTb.Inlines.Clear();

            int first = 0;
            while (first < linesList.Count && string.IsNullOrWhiteSpace(linesList[first])) first++;
            int last = linesList.Count - 1;
            while (last >= first && string.IsNullOrWhiteSpace(linesList[last])) last--;

            for (int li = first; li <= last; li++)
            {
                if (li > first)
                    targetTb.Inlines.Add(new System.Windows.Documents.LineBreak());
                PopulateInlinesFromFormattedLine(targetTb.Inlines, linesList[li], false);
            }
        }

        /// <summary>
        /// Builds one selectable control holding a FlowDocument with a single paragraph. The given
        /// lines go into it through PopulateInlinesFromFormattedLine, separated by LineBreaks, with
        /// leading and trailing blank lines dropped. Font family comes from the caller, and size
        /// and weight from the template TextBlock.
        /// </summary>
        private static Controls.SelectableRichTextBlock CreateSelectableFormattedBlock(
            TextBlock templateTb,
            FontFamily effectiveFontFamily,
            IReadOnlyList<string> linesList,
            Thickness margin)
        {
            var srtb = new Controls.SelectableRichTextBlock
            {
                FontFamily = effectiveFontFamily,
                FontSize = templateTb.FontSize,
                FontWeight = templateTb.FontWeight,
                Margin = margin,
            };
            // Foreground is a dynamic resource reference, so it follows changes to that resource.
            // The document below gets the same reference.
            srtb.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");

            var frozenDoc = new System.Windows.Documents.FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = effectiveFontFamily,
                FontSize = templateTb.FontSize,
                FontWeight = templateTb.FontWeight,
            };
            frozenDoc.SetResourceReference(System.Windows.Documents.FlowDocument.ForegroundProperty, "TextFillColorPrimaryBrush");

            var p = new Paragraph
            {
                Margin = new Thickness(0),
            };
            // LineHeight is copied only when the template sets a positive value. NaN is the
            // TextBlock default and is left alone.
            if (!double.IsNaN(templateTb.LineHeight) && templateTb.LineHeight > 0d)
                p.LineHeight = templateTb.LineHeight;

            // Führende und nachgestellte Leerzeilen überspringen
            int firstIdx = 0;
            while (firstIdx < linesList.Count && string.IsNullOrWhiteSpace(linesList[firstIdx])) firstIdx++;
            int lastIdx = linesList.Count - 1;
            while (lastIdx >= firstIdx && string.IsNullOrWhiteSpace(linesList[lastIdx])) lastIdx--;
            // For lines "", "a", "", "b", " " the range is indices 1 to 3, which gives "a", break,
            // empty, break, "b". When all lines are blank, the range is empty and the paragraph
            // stays empty.
            for (int pi = firstIdx; pi <= lastIdx; pi++)
            {
                if (pi > firstIdx)
                    p.Inlines.Add(new System.Windows.Documents.LineBreak());
                PopulateInlinesFromFormattedLine(p.Inlines, linesList[pi], false);
            }
            frozenDoc.Blocks.Add(p);
            srtb.Document = frozenDoc;
            return srtb;
        }

        /// <summary>
        /// A sibling StackPanel placed right after the TextBlock replaces it visually and is
        /// rebuilt from scratch on every call. When FormattedQuoteText is null, the TextBlock's own
        /// Text is used. Without a Panel parent, nothing is rendered.
        /// </summary>
        private static void RenderFormattedQuoteTextBlock(TextBlock tb)
        {
            var text = GetFormattedQuoteText(tb) ?? tb.Text ?? string.Empty;
            var hostPanel = tb.GetValue(QuoteHostPanelProperty) as System.Windows.Controls.StackPanel;
            var parentPanel = tb.Parent as System.Windows.Controls.Panel;

            if (parentPanel == null)
                return;

            // Blank text shows the original TextBlock again and collapses and empties the host
            // panel.
            if (string.IsNullOrWhiteSpace(text))
            {
                tb.Visibility = Visibility.Visible;
                if (hostPanel != null)
                {
                    hostPanel.Children.Clear();
                    hostPanel.Visibility = Visibility.Collapsed;
                }

                return;
            }

            // The cached host panel is recreated when it is missing or no longer among the
            // parent's children.
            if (hostPanel == null || !parentPanel.Children.Contains(hostPanel))
            {
                hostPanel = new System.Windows.Controls.StackPanel
                {
                    Margin = tb.Margin,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                };

                // The Grid placement is copied so that in a Grid the host sits in the TextBlock's
                // cell; other panels ignore these values and just use child order.
                System.Windows.Controls.Grid.SetRow(hostPanel, System.Windows.Controls.Grid.GetRow(tb));
                System.Windows.Controls.Grid.SetColumn(hostPanel, System.Windows.Controls.Grid.GetColumn(tb));
                System.Windows.Controls.Grid.SetRowSpan(hostPanel, System.Windows.Controls.Grid.GetRowSpan(tb));
                System.Windows.Controls.Grid.SetColumnSpan(hostPanel, System.Windows.Controls.Grid.GetColumnSpan(tb));

                var insertIndex = parentPanel.Children.IndexOf(tb);
                // The host is inserted directly after the TextBlock; when the TextBlock is the
                // last child or is not found, it is appended.
                if (insertIndex >= 0 && insertIndex < parentPanel.Children.Count - 1)
                    parentPanel.Children.Insert(insertIndex + 1, hostPanel);
                else
                    parentPanel.Children.Add(hostPanel);

                tb.SetValue(QuoteHostPanelProperty, hostPanel);
            }

            // Original-TextBlock ausblenden, sonst erscheint der Inhalt doppelt
            // (TextBlock plus Host-Panel). Nur noch das Host-Panel anzeigen.
            tb.Visibility = Visibility.Collapsed;
            hostPanel.Visibility = Visibility.Visible;
            hostPanel.Children.Clear();

            // The light font face is swapped for the regular one, and every other family is kept.
            var effectiveFontFamily = string.Equals(tb.FontFamily?.Source, "Segoe UI Light", StringComparison.OrdinalIgnoreCase)
                ? new System.Windows.Media.FontFamily("Segoe UI")
                : tb.FontFamily;

            // Reiner Text ohne Zitate oder Formatierung: einfacher auswählbarer TextBlock.
            if (!HasQuoteLines(text) && !HasFormattedContent(text))
            {
                // Nothing in this text needs parsing, so a single selectable block shows it
                // trimmed, with asterisks left literal.
                var plainTb = new Controls.SelectableTextBlock
                {
                    Text = text.Trim(),
                    FontFamily = effectiveFontFamily,
                    FontSize = tb.FontSize,
                    FontWeight = tb.FontWeight,
                };
                plainTb.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
                hostPanel.Children.Add(plainTb);
                return;
            }

            // Consecutive quote lines and consecutive normal lines are grouped, and each group
            // becomes one block in original order. For example, "a\n│ q1\n│ q2\nb" gives a normal
            // block, a bordered quote block with q1 and q2, and another normal block.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            var currentQuoteLines = new List<string>();
            var currentNormalLines = new List<string>();

            // Each run of quote lines becomes one Border around a formatted block. The lines are
            // stored without their prefix, so the Border alone marks them as quotes. Its border
            // brush is a resource reference with no fallback brush.
            void FlushQuotes()
            {
                if (currentQuoteLines.Count == 0) return;
                var qb = new Border
                {
                    BorderThickness = new Thickness(3.5, 0, 0, 0),
                    Background = DefaultQuoteBackgroundBrush,
                    CornerRadius = new CornerRadius(2, 6, 6, 2),
                    Padding = new Thickness(10, 4, 8, 4),
                    Margin = new Thickness(0, 3, 0, 3),
                };
                qb.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");
                qb.Child = CreateSelectableFormattedBlock(
                    tb,
                    effectiveFontFamily,
                    currentQuoteLines,
                    new Thickness(0));
                hostPanel.Children.Add(qb);
                currentQuoteLines.Clear();
            }

            // Groups of only blank lines are dropped, so blank lines between quotes create no
            // empty block. Blank lines inside a normal group stay, and
            // CreateSelectableFormattedBlock trims those at the group's edges.
            void FlushNormals()
            {
                if (currentNormalLines.Count == 0) return;
                // Reine Leerzeilen nicht als Block ausgeben
                if (!string.IsNullOrWhiteSpace(string.Join("\r\n", currentNormalLines)))
                {
                    var normalSrtb = CreateSelectableFormattedBlock(
                        tb,
                        effectiveFontFamily,
                        currentNormalLines,
                        new Thickness(0, 1, 0, 1));
                    hostPanel.Children.Add(normalSrtb);
                }
                currentNormalLines.Clear();
            }

            foreach (var line in lines)
            {
                if (IsQuoteLine(line))
                {
                    FlushNormals();
                    currentQuoteLines.Add(StripQuotePrefix(line));
                }
                else
                {
                    FlushQuotes();
                    currentNormalLines.Add(line);
                }
            }
            // Adding a quote line flushes the normal group, and adding a normal line flushes the
            // quote group. At this point at most one group is non-empty, so the order of these two
            // flushes does not affect the output.
            FlushQuotes();
            FlushNormals();
        }

        // Überlagerung für Zitatzeilen in einer einfachen TextBox: Die TextBox kennt keine Absatzrahmen,
        // daher zeichnet eine Canvas über der TextBox die Zitat-Hintergründe, positioniert
        // anhand der Zeichenrechtecke der Zeilen.
        public static readonly DependencyProperty EnableTextBoxQuoteOverlayProperty =
            DependencyProperty.RegisterAttached("EnableTextBoxQuoteOverlay", typeof(bool), typeof(RtfHelper),
            new PropertyMetadata(false, OnEnableTextBoxQuoteOverlayChanged));

        /// <summary>
        /// The overlay canvas for each TextBox, created once and looked up on every redraw.
        /// </summary>
        private static readonly DependencyProperty TextBoxOverlayCanvasProperty =
            DependencyProperty.RegisterAttached("TextBoxOverlayCanvas", typeof(System.Windows.Controls.Canvas), typeof(RtfHelper),
            new PropertyMetadata(null));

        /// <summary>
        /// This is set while the normalized text is written back. The TextChanged that write raises
        /// redraws without normalizing again.
        /// </summary>
        private static readonly DependencyProperty IsTextBoxQuoteNormalizingProperty =
            DependencyProperty.RegisterAttached("IsTextBoxQuoteNormalizing", typeof(bool), typeof(RtfHelper),
            new PropertyMetadata(false));

        public static bool GetEnableTextBoxQuoteOverlay(DependencyObject obj) => (bool)obj.GetValue(EnableTextBoxQuoteOverlayProperty);
        public static void SetEnableTextBoxQuoteOverlay(DependencyObject obj, bool value) => obj.SetValue(EnableTextBoxQuoteOverlayProperty, value);

        /// <summary>
        /// Only a change to true does anything, and the handlers attached here stay attached.
        /// </summary>
        private static void OnEnableTextBoxQuoteOverlayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not System.Windows.Controls.TextBox tb || e.NewValue is not bool enabled || !enabled)
                return;

            tb.Loaded += (s, _) => EnsureTextBoxQuoteOverlayInitialized(tb);
            // A text change may come before layout catches up, so it may queue one deferred retry.
            // Size and scroll changes only reposition against the current layout.
            tb.TextChanged += (s, _) => UpdateTextBoxQuoteOverlay(tb, allowDeferredRetry: true);
            tb.SizeChanged += (s, _) => UpdateTextBoxQuoteOverlay(tb, allowDeferredRetry: false);
            // handledEventsToo is true, so scroll changes from the TextBox's inner ScrollViewer
            // arrive here even after being marked handled.
            tb.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler((s, _) => UpdateTextBoxQuoteOverlay(tb, allowDeferredRetry: false)), true);

            // A box that is already loaded will not raise Loaded again until it reloads, so the
            // overlay is set up now.
            if (tb.IsLoaded)
                EnsureTextBoxQuoteOverlayInitialized(tb);
        }

        /// <summary>
        /// An existing canvas is just redrawn. A new one needs a Grid parent, unlike the TextBlock
        /// host panel, which accepts any Panel; otherwise the result is null and no overlay
        /// appears.
        /// </summary>
        private static System.Windows.Controls.Canvas? EnsureTextBoxQuoteOverlayInitialized(System.Windows.Controls.TextBox tb)
        {
            if (tb.GetValue(TextBoxOverlayCanvasProperty) is System.Windows.Controls.Canvas existing)
            {
                UpdateTextBoxQuoteOverlay(tb, allowDeferredRetry: true);
                return existing;
            }

            if (tb.Parent is not System.Windows.Controls.Grid parentGrid)
                return null;

            // The canvas ignores hit testing so clicks and typing reach the TextBox, and it clips
            // its borders to its own bounds. The copied margin and cell aim to make its origin
            // match the TextBox, since the character rectangles are measured relative to the
            // TextBox.
            var overlay = new System.Windows.Controls.Canvas
            {
                ClipToBounds = true,
                IsHitTestVisible = false,
                Margin = tb.Margin,
            };

            System.Windows.Controls.Grid.SetRow(overlay, System.Windows.Controls.Grid.GetRow(tb));
            System.Windows.Controls.Grid.SetColumn(overlay, System.Windows.Controls.Grid.GetColumn(tb));
            System.Windows.Controls.Grid.SetRowSpan(overlay, System.Windows.Controls.Grid.GetRowSpan(tb));
            System.Windows.Controls.Grid.SetColumnSpan(overlay, System.Windows.Controls.Grid.GetColumnSpan(tb));

            // Inserting after the TextBox puts the canvas later in the children, so it renders
            // above the TextBox unless a ZIndex changes the order.
            var index = parentGrid.Children.IndexOf(tb);
            if (index >= 0 && index < parentGrid.Children.Count - 1)
                parentGrid.Children.Insert(index + 1, overlay);
            else
                parentGrid.Children.Add(overlay);

            // The canvas is stored before the first redraw, so UpdateTextBoxQuoteOverlay finds it
            // and does not call back into this method.
            tb.SetValue(TextBoxOverlayCanvasProperty, overlay);
            UpdateTextBoxQuoteOverlay(tb, allowDeferredRetry: true);
            return overlay;
        }

        /// <summary>
        /// Normalizes the quote prefixes in the text, then clears the canvas and redraws one
        /// background per run of consecutive quote lines. Runs that cannot be measured yet mark the
        /// pass for a single deferred retry.
        /// </summary>
        public static void UpdateTextBoxQuoteOverlay(System.Windows.Controls.TextBox tb, bool allowDeferredRetry = false)
        {
            if (tb == null || !tb.IsLoaded)
                return;

            // A missing canvas is created on demand, and a TextBox without a Grid parent gets no
            // overlay.
            var overlay = tb.GetValue(TextBoxOverlayCanvasProperty) as System.Windows.Controls.Canvas ?? EnsureTextBoxQuoteOverlayInitialized(tb);
            if (overlay == null)
                return;

            var text = tb.Text ?? string.Empty;

            // Normalize legacy glyph-only quote markers to the shared private quote-marker prefix.
            if (!(bool)tb.GetValue(IsTextBoxQuoteNormalizingProperty) && !string.IsNullOrEmpty(text))
            {
                if (text.IndexOf(QuoteMarkerChar) >= 0 || text.IndexOf('│') >= 0 || text.IndexOf('┃') >= 0)
                {
                    // The text is split on LF only, and each line's trailing CR is kept
                    // separately, so the original line endings survive. For example, "│ a\r\n"
                    // becomes the marker plus "a\r\n".
                    var lines = text.Split('\n');
                    var changed = false;
                    for (var li = 0; li < lines.Length; li++)
                    {
                        var hasCr = lines[li].EndsWith('\r');
                        var cr = hasCr ? "\r" : "";
                        var core = hasCr ? lines[li][..^1] : lines[li];
                        if (IsQuoteLine(core))
                        {
                            var content = StripQuotePrefix(core);
                            // A quote line with blank content loses its prefix entirely and
                            // becomes an empty line, so deleting a quote's text ends that quote.
                            if (string.IsNullOrWhiteSpace(content))
                            {
                                lines[li] = cr;
                                changed = true;
                            }
                            else
                            {
                                var raw = core.TrimStart(' ', '\t');
                                // Only bar glyph lines are rewritten. Lines that already start
                                // with the marker and have content stay unchanged.
                                if (raw.StartsWith('│') || raw.StartsWith('┃'))
                                {
                                    lines[li] = $"{QuoteMarkerChar}{content}{cr}";
                                    changed = true;
                                }
                            }
                        }
                    }
                    if (changed)
                    {
                        tb.SetValue(IsTextBoxQuoteNormalizingProperty, true);
                        try
                        {
                            // The caret keeps its numeric index, clamped to the new length,
                            // because the rewrite can shorten the text.
                            var oldCaret = tb.CaretIndex;
                            var newText = string.Join("\n", lines);
                            tb.Text = newText;
                            tb.CaretIndex = Math.Min(oldCaret, newText.Length);
                            text = newText;
                        }
                        finally
                        {
                            tb.SetValue(IsTextBoxQuoteNormalizingProperty, false);
                        }
                    }
                }
            }

            // Every call rebuilds the overlay from scratch, so stale backgrounds never stay after
            // a scroll or an edit.
            overlay.Children.Clear();

            if (string.IsNullOrEmpty(text) || !HasQuoteLines(text))
            {
                return;
            }

            // Text-Segment [Anfang, Ende] je Zeile
            var segments = new System.Collections.Generic.List<(int Start, int End, bool IsQuote)>();
            // Each line records its start index, the index of its last content character
            // (excluding CR), and whether it is a quote. An empty line has End equal to Start. The
            // condition pos <= len keeps a trailing empty line after the final LF. For example,
            // "ab\r\ncd" gives (0,1) and (4,5).
            var pos = 0;
            var len = text.Length;
            while (pos <= len)
            {
                var nextNewline = text.IndexOf('\n', pos);
                var lineEnd = nextNewline >= 0 ? nextNewline : len;
                var contentEndExclusive = (lineEnd > pos && text[lineEnd - 1] == '\r') ? lineEnd - 1 : lineEnd;
                var lineContent = text.Substring(pos, contentEndExclusive - pos);
                segments.Add((pos, Math.Max(pos, contentEndExclusive - 1), IsQuoteLine(lineContent)));

                if (nextNewline < 0) break;
                pos = nextNewline + 1;
            }

            var needsLayoutPass = false;
            var si = 0;
            while (si < segments.Count)
            {
                // Consecutive quote lines are merged into one index range, so a single background
                // covers the whole run.
                if (!segments[si].IsQuote) { si++; continue; }
                var runStart = segments[si].Start;
                var runEnd = segments[si].End;
                var sj = si + 1;
                while (sj < segments.Count && segments[sj].IsQuote)
                {
                    runEnd = segments[sj].End;
                    sj++;
                }

                try
                {
                    // The leading edge of the run's first character gives the top, and the
                    // trailing edge of its last character gives the bottom.
                    var startRect = tb.GetRectFromCharacterIndex(runStart, false);
                    var endRect = tb.GetRectFromCharacterIndex(runEnd, true);
                    // An unusable start rectangle means layout is not ready. The run is skipped
                    // and a retry is requested.
                    if (startRect.IsEmpty || double.IsInfinity(startRect.Top) || double.IsNaN(startRect.Top))
                    {
                        needsLayoutPass = true;
                        si = sj;
                        continue;
                    }

                    if (endRect.IsEmpty || double.IsInfinity(endRect.Bottom) || double.IsNaN(endRect.Bottom))
                        endRect = startRect;

                    // Two pixels of slack are added above and below. Runs whose box lies fully
                    // above the top edge or below the bottom edge, such as scrolled-out text, are
                    // not drawn.
                    var top = startRect.Top - 2d;
                    var bottom = Math.Max(startRect.Bottom, endRect.Bottom) + 2d;
                    if (bottom <= 2d || top >= tb.ActualHeight - 2d)
                    {
                        si = sj;
                        continue;
                    }

                    // The background starts 10 left of the text but never left of 4 and reaches to
                    // 16 short of the right edge. Width is at least 40 and height at least 18. For
                    // example, text at Left 6 in a 300-wide box gives left 4 and width 280.
                    var left = Math.Max(4d, startRect.Left - 10d);
                    var height = Math.Max(18d, bottom - top);
                    var width = Math.Max(40d, tb.ActualWidth - left - 16d);

                    var bg = new System.Windows.Controls.Border
                    {
                        Width = width,
                        Height = height,
                        Background = DefaultQuoteBackgroundBrush,
                        BorderThickness = new Thickness(3.5, 0, 0, 0),
                        CornerRadius = new CornerRadius(2, 6, 6, 2),
                        IsHitTestVisible = false,
                    };
                    bg.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "NdAccentBrush");

                    System.Windows.Controls.Canvas.SetLeft(bg, left);
                    System.Windows.Controls.Canvas.SetTop(bg, top);
                    overlay.Children.Add(bg);
                }
                catch
                {
                    // Any exception while measuring is treated like layout that is not ready yet,
                    // so the pass asks for a retry instead of failing.
                    needsLayoutPass = true;
                }

                si = sj;
            }

            // The retry runs at Render priority with the default allowDeferredRetry of false, so
            // it cannot queue another retry. Each triggering call therefore causes at most one
            // extra pass.
            if (needsLayoutPass && allowDeferredRetry)
            {
                _ = tb.Dispatcher.BeginInvoke(new Action(() => UpdateTextBoxQuoteOverlay(tb)), System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }
}

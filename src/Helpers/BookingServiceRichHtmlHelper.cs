/*
 * Converts between a small HTML subset and WPF FlowDocuments in both directions. ToFlowDocument
 * cuts the markup into <p> elements and hands each one to ParseParagraphHtml, which tokenizes tags
 * and text and keeps nesting counters for bold, italic and underline while emitting Runs and
 * LineBreaks. ToSafeHtml walks paragraphs, lists and sections through CollectBlockParagraphs and
 * CollectInlines into per-paragraph StyledSegment lists, merging neighbouring runs of equal style.
 * It then writes each paragraph as <p> with HTML-encoded text and only b, i, u and br tags, which
 * is the same tag set the parser reads back.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace PraxismanagerV2.Helpers
{
    public static class BookingServiceRichHtmlHelper
    {
        /// <summary>
        /// Each match is either a tag or a run of text: group 1 holds "/" for a closing tag, group
        /// 2 the tag name and group 4 any text up to the next '&lt;'. Attributes are matched by the
        /// optional part but never read, so &lt;b class="x"&gt; acts like &lt;b&gt;.
        /// </summary>
        private static readonly Regex TagOrTextRegex = new Regex(@"<(/?)([a-zA-Z0-9]+)(?:\s[^>]*)?(/?)>|([^<]+)", RegexOptions.Compiled);
        /// <summary>
        /// Lazy and Singleline, so each &lt;p&gt; pairs with its nearest &lt;/p&gt; and its content
        /// may span lines. When at least one &lt;p&gt; is found, only the inner content of
        /// &lt;p&gt; elements is used.
        /// </summary>
        private static readonly Regex ParagraphSplitRegex = new Regex(@"<p(?:\s[^>]*)?>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Starts every document built here, with zero page padding and fixed font settings. The
        /// Paragraph style is keyed by its type, so it works as an implicit style and gives every
        /// paragraph in this document a 4-unit bottom margin unless the margin is set locally.
        /// </summary>
        public static FlowDocument CreateBaseDocument()
        {
            var document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12.5,
                FontWeight = FontWeights.Normal,
                FontStyle = FontStyles.Normal,
            };

            var paragraphStyle = new Style(typeof(Paragraph));
            paragraphStyle.Setters.Add(new Setter(Paragraph.MarginProperty, new Thickness(0, 0, 0, 4)));
            document.Resources.Add(typeof(Paragraph), paragraphStyle);

            return document;
        }

        /// <summary>
        /// Null, empty or whitespace input still yields one empty paragraph, so callers always get
        /// a document with at least one block.
        /// </summary>
        public static FlowDocument ToFlowDocument(string? html)
        {
            var document = CreateBaseDocument();
            if (string.IsNullOrWhiteSpace(html))
            {
                document.Blocks.Add(new Paragraph());
                return document;
            }

            // Line endings are normalized first because ParseParagraphHtml splits text only on
            // '\n' to create LineBreaks.
            var cleanHtml = html.Replace("\r\n", "\n").Replace("\r", "\n");
            
            var paragraphMatches = ParagraphSplitRegex.Matches(cleanHtml);
            if (paragraphMatches.Count > 0)
            {
                foreach (Match match in paragraphMatches)
                {
                    string innerContent = match.Groups[1].Value;
                    document.Blocks.Add(ParseParagraphHtml(innerContent));
                }
            }
            else
            {
                // Markup without any <p> is read as one paragraph; for example "a<br>b" gives Run
                // "a", LineBreak, Run "b".
                document.Blocks.Add(ParseParagraphHtml(cleanHtml));
            }

            if (document.Blocks.Count == 0)
            {
                document.Blocks.Add(new Paragraph());
            }

            return document;
        }

        /// <summary>
        /// Builds one Paragraph from the inner HTML of a &lt;p&gt;. Style is tracked with counters
        /// rather than flags, so nested tags of the same kind work: in
        /// "&lt;b&gt;a&lt;b&gt;b&lt;/b&gt;c&lt;/b&gt;" the count is still 1 after the inner
        /// &lt;/b&gt;, and "c" stays bold. A stray closing tag is clamped at zero.
        /// </summary>
        private static Paragraph ParseParagraphHtml(string innerHtml)
        {
            var paragraph = new Paragraph();
            int boldCount = 0;
            int italicCount = 0;
            int underlineCount = 0;

            var matches = TagOrTextRegex.Matches(innerHtml);
            foreach (Match match in matches)
            {
                if (match.Groups[4].Success) // It's text content
                {
                    // Entities are decoded only after tokenizing, so "&lt;b&gt;" turns into the
                    // literal text "<b>" and not into a tag.
                    var text = WebUtility.HtmlDecode(match.Groups[4].Value);
                    if (string.IsNullOrEmpty(text)) continue;

                    // Newlines inside text become LineBreaks: "x\ny" gives Run "x", LineBreak, Run
                    // "y", and a lone "\n" splits into two empty parts and yields just one
                    // LineBreak.
                    var lines = text.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            paragraph.Inlines.Add(new LineBreak());
                        }

                        var lineText = lines[i];
                        if (lineText.Length > 0)
                        {
                            var run = new Run(lineText);
                            if (boldCount > 0) run.FontWeight = FontWeights.Bold;
                            if (italicCount > 0) run.FontStyle = FontStyles.Italic;
                            if (underlineCount > 0) run.TextDecorations = TextDecorations.Underline;

                            paragraph.Inlines.Add(run);
                        }
                    }
                }
                else // It's a tag
                {
                    // A self-closing <br/> has its slash in group 3 and not in group 1, so it
                    // counts as opening and adds a break, while </br> adds nothing.
                    bool isClosing = match.Groups[1].Value == "/";
                    string tagName = match.Groups[2].Value.ToLowerInvariant();

                    // Tags that are not listed have no effect, but the text between them is still
                    // emitted.
                    switch (tagName)
                    {
                        case "br":
                            if (!isClosing)
                                paragraph.Inlines.Add(new LineBreak());
                            break;
                        case "b":
                        case "strong":
                            if (isClosing) boldCount = Math.Max(0, boldCount - 1);
                            else boldCount++;
                            break;
                        case "i":
                        case "em":
                            if (isClosing) italicCount = Math.Max(0, italicCount - 1);
                            else italicCount++;
                            break;
                        case "u":
                            if (isClosing) underlineCount = Math.Max(0, underlineCount - 1);
                            else underlineCount++;
                            break;
                    }
                }
            }

            // Remove a lone line break
            if (paragraph.Inlines.Count == 1 && paragraph.Inlines.FirstInline is LineBreak)
            {
                // ToSafeHtml writes an empty paragraph as "<p><br/></p>"; clearing the single
                // break turns it back into an empty paragraph instead of one holding a blank line.
                paragraph.Inlines.Clear();
            }

            return paragraph;
        }

        /// <summary>
        /// Flattens the document into segment lists and then serializes them. A null document gives
        /// an empty string.
        /// </summary>
        public static string ToSafeHtml(FlowDocument? doc)
        {
            if (doc == null) return string.Empty;

            var paragraphs = new List<List<StyledSegment>>();
            foreach (Block block in doc.Blocks)
            {
                CollectBlockParagraphs(block, paragraphs, string.Empty);
            }
            
            // If no segment holds non-whitespace text, the result is an empty string, even when
            // the document has line breaks or paragraphs holding only spaces.
            if (!paragraphs.Any(p => p.Any(s => !s.IsBreak && !string.IsNullOrWhiteSpace(s.Text))))
            {
                return string.Empty;
            }

            // Remove trailing empty paragraphs
            while (paragraphs.Count > 0 && IsEmptyParagraph(paragraphs[paragraphs.Count - 1]))
            {
                // Only trailing empty paragraphs are dropped; leading and middle ones are kept.
                paragraphs.RemoveAt(paragraphs.Count - 1);
            }

            var sb = new StringBuilder();
            foreach (var paragraphSegments in paragraphs)
            {
                if (IsEmptyParagraph(paragraphSegments))
                {
                    // An empty paragraph in the middle is kept as "<p><br/></p>", so the blank
                    // line survives a round trip.
                    sb.Append("<p><br/></p>");
                }
                else
                {
                    sb.Append("<p>");
                    foreach (var segment in paragraphSegments)
                    {
                        if (segment.IsBreak)
                        {
                            sb.Append("<br/>");
                        }
                        else if (!string.IsNullOrEmpty(segment.Text))
                        {
                            // Tags open in the fixed order b, i, u, and each close tag is
                            // prepended, so they nest correctly: bold and underlined "x" becomes
                            // "<b><u>x</u></b>".
                            string encodedText = WebUtility.HtmlEncode(segment.Text);
                            string openTags = string.Empty;
                            string closeTags = string.Empty;

                            if (segment.Bold)
                            {
                                openTags += "<b>";
                                closeTags = "</b>" + closeTags;
                            }
                            if (segment.Italic)
                            {
                                openTags += "<i>";
                                closeTags = "</i>" + closeTags;
                            }
                            if (segment.Underline)
                            {
                                openTags += "<u>";
                                closeTags = "</u>" + closeTags;
                            }

                            sb.Append(openTags + encodedText + closeTags);
                        }
                    }
                    sb.Append("</p>");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Text is settable because AppendOrMergeRun appends to the last segment, while the style
        /// flags are fixed at creation. Break segments carry no text.
        /// </summary>
        private sealed class StyledSegment
        {
            public string Text { get; set; } = string.Empty;
            public bool IsBreak { get; init; }
            public bool Bold { get; init; }
            public bool Italic { get; init; }
            public bool Underline { get; init; }
        }

        /// <summary>
        /// A break counts as content, but a text segment that is empty does not. Whitespace text is
        /// not empty here, so " " is written as "&lt;p&gt; &lt;/p&gt;".
        /// </summary>
        private static bool IsEmptyParagraph(List<StyledSegment> segments)
        {
            if (segments.Count == 0) return true;
            return segments.All(s => !s.IsBreak && string.IsNullOrEmpty(s.Text));
        }

        /// <summary>
        /// A Paragraph adds one segment list, beginning with the prefix as an unstyled segment. For
        /// a List, Decimal markers number items "1. ", "2. " and every other marker style uses a
        /// bullet; only an item's first block gets the prefix. A Section passes its prefix on to
        /// each nested block, and other block types add nothing.
        /// </summary>
        private static void CollectBlockParagraphs(Block block, List<List<StyledSegment>> paragraphs, string prefix)
        {
            if (block is Paragraph paragraph)
            {
                var segments = new List<StyledSegment>();
                if (!string.IsNullOrEmpty(prefix))
                {
                    // The prefix has no style flags, so unstyled text that follows merges into
                    // this same segment.
                    segments.Add(new StyledSegment { Text = prefix });
                }

                CollectInlines(paragraph.Inlines, segments, parentBold: false, parentItalic: false, parentUnderline: false);
                paragraphs.Add(segments);
                return;
            }

            if (block is System.Windows.Documents.List list)
            {
                int itemIndex = 1;
                foreach (ListItem item in list.ListItems)
                {
                    string itemPrefix = list.MarkerStyle == TextMarkerStyle.Decimal ? $"{itemIndex++}. " : "• ";
                    foreach (var itemBlock in item.Blocks)
                    {
                        CollectBlockParagraphs(itemBlock, paragraphs, itemPrefix);
                        itemPrefix = string.Empty;
                    }
                }
                return;
            }

            if (block is Section section)
            {
                foreach (var nested in section.Blocks)
                {
                    CollectBlockParagraphs(nested, paragraphs, prefix);
                }
            }
        }

        /// <summary>
        /// Style is ORed downward from the parents: an inline is bold if a parent was, if it is a
        /// Bold element, or if its FontWeight is set locally to a bold weight. Any Span subtype is
        /// recursed with the combined flags, while inlines that are not runs, breaks or spans are
        /// skipped.
        /// </summary>
        private static void CollectInlines(InlineCollection inlines, List<StyledSegment> target, bool parentBold, bool parentItalic, bool parentUnderline)
        {
            foreach (Inline inline in inlines)
            {
                bool aggregateBold = parentBold || inline is Bold || IsLocalBold(inline);
                bool aggregateItalic = parentItalic || inline is Italic || IsLocalItalic(inline);
                bool aggregateUnderline = parentUnderline || inline is Underline || IsLocalUnderline(inline);

                if (inline is LineBreak)
                {
                    target.Add(new StyledSegment { IsBreak = true });
                    continue;
                }

                if (inline is Run run)
                {
                    if (string.IsNullOrEmpty(run.Text)) continue;

                    // Line endings are normalized so that embedded newlines in a Run become break
                    // segments, matching how ParseParagraphHtml reads them back.
                    var lines = run.Text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            target.Add(new StyledSegment { IsBreak = true });
                        }

                        AppendOrMergeRun(target, lines[i], aggregateBold, aggregateItalic, aggregateUnderline);
                    }
                    continue;
                }

                if (inline is Span span)
                {
                    CollectInlines(span.Inlines, target, aggregateBold, aggregateItalic, aggregateUnderline);
                }
            }
        }

        /// <summary>
        /// Adjacent text with the same style is joined. Bold runs "Hal" and "lo" become one
        /// segment, giving "&lt;b&gt;Hallo&lt;/b&gt;" rather than
        /// "&lt;b&gt;Hal&lt;/b&gt;&lt;b&gt;lo&lt;/b&gt;". Empty pieces, such as the part after a
        /// trailing newline, add nothing.
        /// </summary>
        private static void AppendOrMergeRun(List<StyledSegment> target, string text, bool bold, bool italic, bool underline)
        {
            if (string.IsNullOrEmpty(text)) return;

            if (target.Count > 0)
            {
                var last = target[target.Count - 1];
                if (!last.IsBreak && last.Bold == bold && last.Italic == italic && last.Underline == underline)
                {
                    last.Text += text;
                    return;
                }
            }

            target.Add(new StyledSegment
            {
                Text = text,
                Bold = bold,
                Italic = italic,
                Underline = underline
            });
        }

        /// <summary>
        /// Only a locally set value counts; ReadLocalValue returns DependencyProperty.UnsetValue
        /// otherwise, which fails the type test. The threshold is SemiBold (OpenType 600), so
        /// Medium (500) is not treated as bold.
        /// </summary>
        private static bool IsLocalBold(Inline inl)
        {
            var scalar = inl.ReadLocalValue(TextElement.FontWeightProperty);
            if (scalar is FontWeight fw)
            {
                return fw.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
            }

            return false;
        }

        private static bool IsLocalItalic(Inline inl)
        {
            var scalar = inl.ReadLocalValue(TextElement.FontStyleProperty);
            if (scalar is FontStyle fs)
            {
                // Oblique is treated as italic as well.
                return fs == FontStyles.Italic || fs == FontStyles.Oblique;
            }

            return false;
        }

        private static bool IsLocalUnderline(Inline inl)
        {
            var scalar = inl.ReadLocalValue(Inline.TextDecorationsProperty);
            if (scalar is TextDecorationCollection tdc)
            {
                // Any decoration placed at the underline location counts, while a strikethrough
                // alone does not.
                return tdc.Any(d => d.Location == TextDecorationLocation.Underline);
            }

            return false;
        }
    }
}

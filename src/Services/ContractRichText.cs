/*
 * Converts contract template text between a stored string and lists of paragraphs made of
 * formatted runs, and renders those paragraphs into a QuestPDF column. Parse chooses the reader:
 * content that starts with the marker is read as XML-like markup, while anything else, or markup
 * that fails to parse, is split into lines where ** toggles bold. Serialize always writes markup.
 * It merges neighbouring runs that have equal formatting and leaves out attributes that equal the
 * defaults. FillPlaceholders works on the raw string before any parsing, and Render and ToPlain
 * both go through Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Richtext-Format einer Vertragsvorlage. Der Inhalt ist entweder ein normaler Text
    /// (Absätze durch \n, Fettdruck durch **…**) – so laufen alle alten Vorlagen unverändert
    /// weiter – oder beginnt mit dem Marker "<nd>" und wird dann als kleine
    /// Absätze/Textläufe-Auszeichnung interpretiert (Format, Schriftart, Größe, Ausrichtung). Diese
    /// Klasse liest und schreibt das Format und rendert es als PDF.
    /// </summary>
    public class RichRun
    {
        public string Text { get; set; } = "";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public float? Size { get; set; }   // null = Absatz-/Dokument-Standardgröße
        public string? Font { get; set; }  // null = Dokument-Standardschrift
        /// <summary>
        /// When true the run stands for a line break inside its paragraph; Serialize, Render and
        /// ToPlain then ignore Text and all formatting flags.
        /// </summary>
        public bool IsBreak { get; set; }
    }

    public class RichParagraph
    {
        /// <summary>
        /// Only "c" and "r" change the PDF alignment, and ParseRich maps any other attribute value
        /// to "l".
        /// </summary>
        public string Align { get; set; } = "l"; // l / c / r
        public List<RichRun> Runs { get; } = new();
    }

    public static class ContractRichText
    {
        public const string Marker = "<nd>";
        public const float DefaultSize = 10.5f;

        /// <summary>
        /// Fonts[0] is the default family: Render uses it as the base style, Serialize omits an f
        /// attribute equal to it, and ParseRich drops any font not in this list.
        /// </summary>
        public static readonly string[] Fonts = new[] { "Segoe UI", "Arial", "Calibri", "Georgia", "Times New Roman" };
        public static readonly float[] Sizes = new[] { 8f, 9f, 10f, 10.5f, 11f, 12f, 14f, 16f, 18f, 20f, 24f };

        /// <summary>
        /// Ordinal StartsWith means the marker must be the very first characters, so leading
        /// whitespace makes the content plain text.
        /// </summary>
        public static bool IsRich(string? content) => content != null && content.StartsWith(Marker, StringComparison.Ordinal);

        public static List<RichParagraph> Parse(string? content)
        {
            // Null is read as empty text, which ParsePlain turns into a single paragraph without
            // runs.
            content ??= "";
            if (IsRich(content))
            {
                // On any parse exception the whole string, marker included, goes to ParsePlain, so
                // the markup then shows up literally as text.
                try { return ParseRich(content); }
                catch { /* kaputtes Format – wird wie Freitext behandelt */ }
            }
            return ParsePlain(content);
        }

        private static List<RichParagraph> ParsePlain(string content)
        {
            var paras = new List<RichParagraph>();
            // The flag lives outside the line loop, so an unclosed ** keeps bold on into the
            // following lines.
            bool bold = false; // **…** – ungerade "**" öffnen Fettdruck
            // CRLF and lone CR are normalised to LF first, so every kind of line ending yields
            // exactly one paragraph.
            foreach (var line in content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                var p = new RichParagraph();
                // Example: "a**b**c" splits into "a","b","c", and every part after the first flips
                // bold, giving plain a, bold b, plain c; "****" flips twice without adding a run.
                var parts = line.Split(new[] { "**" }, StringSplitOptions.None);
                for (int j = 0; j < parts.Length; j++)
                {
                    if (j > 0) bold = !bold;
                    if (parts[j].Length > 0) p.Runs.Add(new RichRun { Text = parts[j], Bold = bold });
                }
                // Empty lines still add a paragraph with no runs, so blank lines survive.
                paras.Add(p);
            }
            return paras;
        }

        private static List<RichParagraph> ParseRich(string content)
        {
            // The content may hold several sibling <p> elements, so it is wrapped in one root to
            // be well-formed XML; PreserveWhitespace keeps spaces at run edges.
            var xml = "<root>" + content.Substring(Marker.Length) + "</root>";
            var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            var paras = new List<RichParagraph>();
            // Only direct <p> children are read; text or other elements between paragraphs are
            // dropped.
            foreach (var pEl in doc.Root!.Elements("p"))
            {
                var p = new RichParagraph();
                var al = (string?)pEl.Attribute("a") ?? "l";
                p.Align = al is "c" or "r" ? al : "l";
                foreach (var rEl in pEl.Elements())
                {
                    if (rEl.Name == "br") { p.Runs.Add(new RichRun { IsBreak = true }); continue; }
                    // Elements other than r and br are skipped, as are runs whose text is empty.
                    if (rEl.Name != "r" || string.IsNullOrEmpty(rEl.Value)) continue;
                    var run = new RichRun
                    {
                        Text = rEl.Value,
                        Bold = (string?)rEl.Attribute("b") == "1",
                        Italic = (string?)rEl.Attribute("i") == "1",
                    };
                    // The invariant culture makes "10.5" parse on any locale; unparsable values or
                    // values outside 6–40 leave Size null, meaning the default size.
                    if (float.TryParse((string?)rEl.Attribute("s"), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var s) && s >= 6f && s <= 40f)
                        run.Size = s;
                    var f = (string?)rEl.Attribute("f");
                    if (f != null && Fonts.Contains(f)) run.Font = f;
                    p.Runs.Add(run);
                }
                paras.Add(p);
            }
            return paras;
        }

        public static string Serialize(IEnumerable<RichParagraph> paragraphs)
        {
            // The result always starts with the marker, so serialising a parsed plain template
            // converts it to markup.
            var b = new StringBuilder(Marker);
            foreach (var p in paragraphs)
            {
                b.Append("<p");
                // Left alignment is written without an attribute, and ParseRich restores it as
                // "l".
                if (p.Align != "l") b.Append(" a=\"").Append(p.Align).Append('"');
                b.Append('>');
                foreach (var r in Merge(p.Runs))
                {
                    if (r.IsBreak) { b.Append("<br/>"); continue; }
                    b.Append("<r");
                    if (r.Bold) b.Append(" b=\"1\"");
                    if (r.Italic) b.Append(" i=\"1\"");
                    // A size within 0.01 of DefaultSize is not written and reads back as null;
                    // "0.##" writes 10.5 as "10.5" and 12 as "12".
                    if (r.Size != null && Math.Abs(r.Size.Value - DefaultSize) > 0.01f)
                        b.Append(" s=\"").Append(r.Size.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append('"');
                    if (!string.IsNullOrEmpty(r.Font) && r.Font != Fonts[0])
                        b.Append(" f=\"").Append(r.Font).Append('"');
                    // Escaping keeps &, < and > in the text from breaking the XML that ParseRich
                    // reads back.
                    b.Append('>').Append(Escape(r.Text)).Append("</r>");
                }
                b.Append("</p>");
            }
            return b.ToString();
        }

        /// <summary>Zusammenhängende Läufe mit gleicher Formatierung verschmelzen (hält das XML klein).</summary>
        private static IEnumerable<RichRun> Merge(List<RichRun> runs)
        {
            RichRun? cur = null;
            foreach (var r in runs)
            {
                // A break flushes the pending run and passes through unchanged, so runs are never
                // merged across a break.
                if (r.IsBreak) { if (cur != null) { yield return cur; cur = null; } yield return r; continue; }
                // Empty runs are dropped without flushing, so they do not split two equal
                // neighbours.
                if (r.Text.Length == 0) continue; // leere Läufe überspringen
                if (cur != null && cur.Bold == r.Bold && cur.Italic == r.Italic
                    && cur.Size == r.Size && cur.Font == r.Font)
                {
                    // Example: bold "Hal" followed by bold "lo" becomes a single bold run "Hallo".
                    cur = new RichRun { Text = cur.Text + r.Text, Bold = cur.Bold, Italic = cur.Italic, Size = cur.Size, Font = cur.Font };
                    continue;
                }
                if (cur != null) yield return cur;
                cur = new RichRun { Text = r.Text, Bold = r.Bold, Italic = r.Italic, Size = r.Size, Font = r.Font };
            }
            if (cur != null) yield return cur;
        }

        /// <summary>
        /// &amp; is replaced first so that the entities produced by the later replacements are not
        /// escaped a second time.
        /// </summary>
        private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Ersetzt Platzhalter im Vorlagentext – richtextsicher: im Rich-Format werden die
        /// eingesetzten Werte XML-escapt, sonst würden &, <, > aus Namen die Vorlage zerschießen.
        /// </summary>
        public static string FillPlaceholders(string content, IDictionary<string, string> values)
        {
            // The format is checked once on the original content; keys are replaced in dictionary
            // order and null values become empty text.
            bool rich = IsRich(content);
            foreach (var kv in values)
                content = content.Replace(kv.Key, rich ? Escape(kv.Value ?? "") : (kv.Value ?? ""));
            return content;
        }

        /// <summary>Nur der Klartext.</summary>
        public static string ToPlain(string? content)
            => string.Join("\n", Parse(content).Select(p => string.Concat(p.Runs.Select(r => r.IsBreak ? "\n" : r.Text))));

        /// <summary>Inhalt einer Spalte im PDF rendern.</summary>
        public static void Render(ColumnDescriptor col, string? content, string color = "#333333")
        {
            foreach (var para in Parse(content))
            {
                // The lambda captures this local paragraph reference and builds one text item for
                // each paragraph.
                var para2 = para;
                col.Item().Text(txt =>
                {
                    // Runs with a null Size or Font inherit this base style.
                    txt.DefaultTextStyle(x => x.FontSize(DefaultSize).FontFamily(Fonts[0]).FontColor(color).LineHeight(1.3f));
                    if (para2.Align == "c") txt.AlignCenter();
                    else if (para2.Align == "r") txt.AlignRight();
                    else txt.AlignLeft();
                    bool any = false;
                    for (int i = 0; i < para2.Runs.Count; i++)
                    {
                        var r = para2.Runs[i];
                        if (r.IsBreak)
                        {
                            any = true;
                            // Leere Zeile: nach einem Zeilenumbruch noch ein geschütztes Leerzeichen, sonst kollabiert sie
                            bool emptyLine = i == para2.Runs.Count - 1 || para2.Runs[i + 1].IsBreak;
                            txt.Span(emptyLine ? "\n\u00A0" : "\n").FontColor(color);
                            continue;
                        }
                        if (string.IsNullOrEmpty(r.Text)) continue;
                        any = true;
                        var sp = txt.Span(r.Text).FontColor(color);
                        if (r.Size != null) sp.FontSize(r.Size.Value);
                        if (!string.IsNullOrEmpty(r.Font)) sp.FontFamily(r.Font);
                        if (r.Bold) sp.Bold();
                        if (r.Italic) sp.Italic();
                    }
                    // A paragraph without visible runs, such as a blank plain-text line, still
                    // gets one non-breaking space so it occupies a line.
                    if (!any) txt.Span("\u00A0").FontColor(color); // Pflicht: jeder Text-Block braucht einen Span
                });
            }
        }
    }
}

/*
 * Converts between ContractRichText's marker string and a WPF FlowDocument used by the editor and
 * the preview. ToFlowDocument turns each parsed paragraph into a Paragraph of Runs and LineBreaks.
 * FromFlowDocument walks the blocks, flattening lists and sections into RichParagraphs before
 * ContractRichText.Serialize produces the string. Font sizes are stored in points and shown in
 * device-independent pixels, so a size of 12 pt becomes 16 dip and converts back to 12 pt.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// WPF-Brücke fuer ContractRichText: FlowDocument (Editor + Vorschau) <-> Marker-/DB-String.
/// </summary>
public static class ContractRichTextWpf
{
    /// <summary>
    /// Factor from points to WPF device-independent pixels, used in both directions so that sizes
    /// survive a round trip.
    /// </summary>
    private const double PtToDip = 1.3333333333333333; // 1 pt = 4/3 dip

    public static FlowDocument ToFlowDocument(string? content)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily(ContractRichText.Fonts[0]),
            FontSize = 14,                 // 10,5 pt — A4-Kanzleispaltenbreite
            FontWeight = FontWeights.Normal,
            FontStyle = FontStyles.Normal,
            LineHeight = 18.2              // 13,6 pt — PDF-Zeilenraster, kompakt
        };
        // Keine automatischen Absatzabstaende — Absatzform kommt nur aus Tab/Leerzeilen.
        var blockStyle = new Style(typeof(Paragraph));
        // The style is keyed by type, so it applies implicitly to every Paragraph in the document.
        blockStyle.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0)));
        document.Resources.Add(typeof(Paragraph), blockStyle);

        foreach (var para in ContractRichText.Parse(content))
        {
            var p = new Paragraph
            {
                TextAlignment = para.Align == "c" ? TextAlignment.Center
                              : para.Align == "r" ? TextAlignment.Right
                              : TextAlignment.Left
            };
            foreach (var run in para.Runs)
            {
                if (run.IsBreak)
                {
                    p.Inlines.Add(new LineBreak());
                    continue;
                }
                var r = new Run(run.Text);
                if (run.Bold) r.FontWeight = FontWeights.Bold;
                if (run.Italic) r.FontStyle = FontStyles.Italic;
                // The stored size is in points, for example 9 pt times 4/3 gives 12 dip.
                if (run.Size != null) r.FontSize = run.Size.Value * PtToDip;
                // Without a font name the run inherits the document default, Fonts[0].
                if (!string.IsNullOrEmpty(run.Font)) r.FontFamily = new FontFamily(run.Font);
                p.Inlines.Add(r);
            }
            document.Blocks.Add(p);
        }
        return document;
    }

    public static string FromFlowDocument(FlowDocument doc)
    {
        var result = new List<RichParagraph>();
        foreach (var block in doc.Blocks) AddBlock(block, result, "");
        return ContractRichText.Serialize(result);
    }

    /// <summary>
    /// Only Paragraphs yield output, and other block types add nothing. Lists and Sections recurse,
    /// so the result is a flat paragraph sequence in document order.
    /// </summary>
    private static void AddBlock(Block block, List<RichParagraph> result, string prefix)
    {
        if (block is Paragraph p)
        {
            var rp = new RichParagraph
            {
                Align = p.TextAlignment == TextAlignment.Center ? "c"
                      : p.TextAlignment == TextAlignment.Right ? "r" : "l"
            };
            // A list prefix is emitted as a leading plain run, so numbering is baked into the
            // text.
            if (prefix.Length > 0) rp.Runs.Add(new RichRun { Text = prefix });
            AddInlines(p.Inlines, rp);
            result.Add(rp);
        }
        else if (block is List list)
        {
            int n = 1;
            foreach (var item in list.ListItems)
            {
                // Decimal lists count from 1 per list, and every other marker style becomes a
                // bullet.
                string itemPrefix = list.MarkerStyle == TextMarkerStyle.Decimal ? $"{n++}. " : "• ";
                // Only the first block of an item gets the prefix, and later blocks in the same
                // item start unprefixed.
                foreach (var ib in item.Blocks) { AddBlock(ib, result, itemPrefix); itemPrefix = ""; }
            }
        }
        else if (block is Section section)
        {
            foreach (var b in section.Blocks) AddBlock(b, result, prefix);
        }
    }

    private static void AddInlines(InlineCollection inlines, RichParagraph p)
    {
        foreach (var inline in inlines)
        {
            if (inline is LineBreak) { p.Runs.Add(new RichRun { IsBreak = true }); continue; }
            if (inline is Run run)
            {
                // Empty runs are dropped so they add no marker noise.
                if (run.Text.Length == 0) continue;
                var rr = new RichRun
                {
                    Text = run.Text,
                    Bold = run.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight(),
                    Italic = run.FontStyle == FontStyles.Italic || run.FontStyle == FontStyles.Oblique
                };
                // Rounds to half points, for example 15 dip gives 11.25, then 22.5, which
                // Math.Round takes to 22 (to even), so 11 pt.
                double pt = Math.Round(run.FontSize / PtToDip * 2) / 2;
                // 10.5 pt equals the 14 dip document default, so the size is stored only when it
                // differs.
                if (Math.Abs(pt - 10.5) > 0.01) rr.Size = (float)pt;
                string family = run.FontFamily?.Source ?? "";
                // A font is stored only if it is in the allowed list and is not the default.
                if (ContractRichText.Fonts.Contains(family) && family != ContractRichText.Fonts[0]) rr.Font = family;
                p.Runs.Add(rr);
            }
            else if (inline is Span span) AddInlines(span.Inlines, p);
        }
    }
}

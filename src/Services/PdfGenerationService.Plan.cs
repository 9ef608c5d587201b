/*
 * Lays out the therapy plan's item list, closing text and footer with QuestPDF. Each method fills
 * a column descriptor it is handed and styles text from the shared PdfTypography. Items are
 * grouped by category, and each item becomes one bordered row: the title, a muted details line, an
 * optional Markdown description, and then either a QR image or the plain link.
 */
using System;
using System.Linq;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

// Body, closing text and footer of the therapy plan that RenderPlanPdf lays out.
public partial class PdfGenerationService
{
    private static void ComposePlanBody(ColumnDescriptor body, PlanData data, PdfTypography typo, string primaryColor, string colorLine, string colorTextMuted)
    {
        // A null Items list renders nothing, and blank categories fall into one "Behandlung"
        // group. GroupBy keeps the order in which each key first appears, so groups print in the
        // order of their first item.
        foreach (var group in (data.Items ?? new()).GroupBy(i => string.IsNullOrWhiteSpace(i.Kategorie) ? "Behandlung" : i.Kategorie))
        {
            body.Item().PaddingTop(8).PaddingBottom(4).Text(group.Key).FontFamily(typo.SubFont).FontSize(typo.SubSize).FontColor(primaryColor).SemiBold();
            foreach (var item in group)
            {
                // ShowEntire keeps each item row together on one page rather than splitting it
                // across a page break.
                body.Item().ShowEntire().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4).Column(c =>
                {
                    c.Item().Text(item.Title).SemiBold();
                    // Parts that fail HasText are dropped before joining. For example, Subtitle
                    // "A", Menge null and PZN "123" give "A · PZN: 123".
                    var details = string.Join(" · ", new[] { item.Subtitle, item.Menge, item.Dosierung, string.IsNullOrWhiteSpace(item.PZN) ? "" : "PZN: " + item.PZN }.Where(HasText));
                    if (HasText(details)) c.Item().Text(details).FontSize(typo.BodySize - 0.5f).FontColor(colorTextMuted);
                    if (HasText(item.Description)) c.Item().Text(t => QuestPdfMarkdownHelper.MarkdownText(t, item.Description, typo.BodyColor));
                    // A QR code is tried only when the plan asks for it. A null or empty byte
                    // array falls back to printing the link as muted text when there is one.
                    byte[]? qrBytes = data.ShowLinksAsQrCode ? RezeptItem.TryGenerateQrPngBytes(item.Link) : null;
                    if (qrBytes != null && qrBytes.Length != 0) c.Item().Width(60).Image(qrBytes);
                    else if (HasText(item.Link)) c.Item().Text(item.Link).FontSize(typo.FooterSize).FontColor(colorTextMuted);
                });
            }
        }
    }

    private static void ComposePlanClosingText(ColumnDescriptor closing, string text, PdfTypography typo)
    {
        closing.Item().DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor).LineHeight(1.4f))
            .Text(t => QuestPdfMarkdownHelper.MarkdownText(t, text, typo.BodyColor));
    }

    private static void ComposePlanFooterContent(ColumnDescriptor footer, PracticeSettingsModel praxis, PdfTypography typo)
    {
        // The date is the moment of rendering, written as day.month.year.
        footer.Item().Text($"{praxis.PraxisName} · {DateTime.Now:dd.MM.yyyy}").FontFamily(typo.FooterFont).FontSize(typo.FooterSize).FontColor(typo.FooterColor);
    }
}

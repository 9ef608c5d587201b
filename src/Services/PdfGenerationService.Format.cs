using System;
using System.Collections.Generic;
using System.Linq;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService
{
    // Amount without currency sign; callers add " €" where the column does not say it.
    private static string FormatCurrency(decimal v) => $"{v:N2}";

    private static string FormatEuro(decimal v) => PdfFormatCurrency(v);

    private static string FormatPercent(decimal v) => PdfFormatPercentage(v);

    private static string NonBreakingText(string text) => ApplyNbsps(text);

    private static string? JoinValues(string sep, params string?[] items) => PdfJoin(sep, items);

    private static string CleanText(string? text) => text?.Trim() ?? string.Empty;

    // The signed-in user's display name; the practice owner when nobody is signed in.
    private string GetActiveDoctor()
    {
        var user = PraxismanagerV2.Core.AppSession.CurrentUser;
        return !string.IsNullOrWhiteSpace(user?.DisplayName) ? user.DisplayName : GetPraxisSettings().Inhaber;
    }

    // Palette entry for a level "1".."n"; anything else gives the fallback.
    private static string GetHeatmapColor(string[] palette, string level, string fallback = "#FFFFFF") =>
        int.TryParse(level, out int n) && n >= 1 && n <= palette.Length ? palette[n - 1] : fallback;

    // A PDF attachment inside a report: its name and page count. It yields no images of its own.
    private static void RenderNormalizedPdfAttachment(QuestPDF.Infrastructure.IContainer container, string pdfPath, string tempPath, Action<IEnumerable<string>> collectImages)
    {
        int pages = 0;
        try
        {
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            pages = doc.PageCount;
        }
        catch { }
        QuestPDF.Fluent.TextExtensions.Text(container, $"Anlage: {System.IO.Path.GetFileName(pdfPath)}" + (pages > 0 ? $" ({pages} Seite{(pages == 1 ? "" : "n")})" : ""));
        collectImages(Array.Empty<string>());
    }
}

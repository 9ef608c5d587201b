/*
 * Writes one signed contract as a PDF file to pdfPath through QuestPDF in a single Build call. The
 * page has three parts: a header that holds the practice logo if one can be read, a content column
 * with the title, the date, a rule, the rich-text body and the signature block, and a footer with
 * the practice address and page numbers. The logo is read from disk once, before the layout is
 * described, and the layout lambdas use those bytes. signedAt fills both the date line under the
 * title and the timestamps in the signature block.
 */
using System.IO;
using System.Text.Json;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

/// <summary>
/// Baut die PDF eines über einen Mail-Link signierten Vertrags: Kopfbereich mit Praxis-Logo,
/// der per ContractRichText.Render gesetzte Vertragstext (Platzhalter schon mit den
/// Patientendaten befüllt), ein Unterschriftsblock mit Zeitstempel, IP-Adresse und
/// Dokument-Prüfsumme sowie eine Fusszeile mit Praxisadresse und Seitenzahlen.
/// </summary>
public static class ContractPdfBuilder
{
    /// <summary>
    /// Build does not replace placeholders; content goes unchanged to ContractRichText.Render, and
    /// docHash and ip are printed exactly as passed in.
    /// </summary>
    public static void Build(string pdfPath, string patientDisplayName, string title, string content,
        PracticeSettingsModel praxis, byte[] signaturePng, DateTime signedAt, string ip, string docHash)
    {
        // QuestPDF needs a license type set before it generates a document, so it is set on every
        // call.
        QuestPDF.Settings.License = LicenseType.Community;

        byte[]? logoBytes = null;
        if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
        {
            // Read errors are swallowed, so logoBytes stays null and the PDF is built with an
            // empty header instead of failing.
            try { logoBytes = File.ReadAllBytes(praxis.LogoPath); } catch { }
        }

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(1.8f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10.5f).FontFamily("Segoe UI").FontColor("#333333"));

                // Professioneller Kopfbereich (nutzt natives Praxislogo)
                page.Header().PaddingBottom(20).Column(col =>
                {
                    if (logoBytes != null)
                    {
                        // A scale of zero or less falls back to 1, so the width is 200 points
                        // times the scale: LogoScale 1.5 gives 300, and 0 gives 200.
                        var scale = (float)praxis.LogoScale > 0 ? (float)praxis.LogoScale : 1.0f;
                        var finalWidth = 200f * scale;

                        var offX = (float)praxis.LogoOffsetX;
                        var offY = (float)praxis.LogoOffsetY;
                        // NaN or infinite offsets are reset to 0 so that the padding values passed
                        // to the layout stay finite.
                        if (float.IsNaN(offX) || float.IsInfinity(offX)) offX = 0f;
                        if (float.IsNaN(offY) || float.IsInfinity(offY)) offY = 0f;

                        // The fixed height reserves the header space, because the logo layer does
                        // not take part in sizing.
                        col.Item().Height(103.14955f)
                            .Layers(layers =>
                            {
                                // The primary layer fills the fixed-height slot and gives the
                                // header its size, while the unconstrained logo layer may overflow
                                // it.
                                layers.PrimaryLayer().ExtendHorizontal().ExtendVertical();

                                // Logo frei verschoben, ohne das Layout des Kopfbereichs zu beeinflussen.
                                layers.Layer().Unconstrained().TranslateX(-22.6772f).TranslateY(-36.85045f).Element(c =>
                                {
                                    // The user offsets are applied as padding after the fixed
                                    // translation, so they move the logo relative to that shifted
                                    // origin.
                                    c.PaddingLeft(offX).PaddingTop(offY).Width(finalWidth).Image(logoBytes);
                                });
                            });
                    }
                });

                // Dokument-Rahmen
                page.Content().Column(col =>
                {
                    col.Item().PaddingBottom(4).Text(title).Bold().FontSize(15).FontFamily("Segoe UI").FontColor("#3A5A40");
                    col.Item().PaddingBottom(15).Row(r =>
                    {
                        r.RelativeItem().Text($"Datum: {signedAt:dd.MM.yyyy}").FontSize(10).FontColor("#666666");
                    });
                    col.Item().PaddingBottom(15).LineHorizontal(1).LineColor("#EAE6DF");

                    // Bodytext finales, voll gerendertes Rich-Text-Abbild des Vertragstextes
                    ContractRichText.Render(col, content, "#333333");

                    // Abschliessender Unterschriftsblock mit Bestätigungszeile und Prüfsumme
                    col.Item().ShowEntire().Column(sig =>
                    {
                        sig.Item().PaddingTop(35).Text("Digitale Unterschrift (Patient/in):").SemiBold().FontSize(11).FontColor("#3A5A40");
                        // The signature image is drawn at a width of 160 points.
                        sig.Item().PaddingTop(10).Width(160).Image(signaturePng);
                        sig.Item().PaddingTop(5).Text($"{patientDisplayName}, unterschrieben am {signedAt:dd.MM.yyyy HH:mm} Uhr").FontSize(9).FontColor("#666666");
                        // An empty or whitespace IP is printed as "unbekannt".
                        sig.Item().PaddingTop(12).Text(
                                $"Elektronische Unterschrift über persönlichen Link. " +
                                $"Zeitpunkt: {signedAt:dd.MM.yyyy HH:mm:ss}, IP-Adresse: {(string.IsNullOrWhiteSpace(ip) ? "unbekannt" : ip)}. " +
                                $"Dokument-Prüfsumme (SHA-256): {docHash}")
                            .FontSize(7.5f).FontColor("#888888");
                    });
                });

                // Fussbalken
                page.Footer().PaddingTop(15).BorderTop(1).BorderColor("#EAE6DF").PaddingTop(10).Row(row =>
                {
                    // The owner name is used when the practice name is blank, and zusatz adds its
                    // leading space only when it is present.
                    string primaryName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? praxis.Inhaber : praxis.PraxisName;
                    string zusatz = !string.IsNullOrWhiteSpace(praxis.PraxisZusatz) ? " " + praxis.PraxisZusatz : "";
                    row.RelativeItem(3).Column(c =>
                    {
                        c.Item().Text($"{primaryName}{zusatz} | {praxis.Strasse} - {praxis.PlzOrt}").FontSize(9).FontColor("#666666");
                    });
                    // The address and the page counter share the row in a 3:1 ratio; QuestPDF
                    // fills in the current and total page numbers on each page.
                    row.RelativeItem(1).AlignRight().Text(x =>
                    {
                        x.Span("Seite ").FontSize(9).FontColor("#666666");
                        x.CurrentPageNumber().FontSize(9).FontColor("#666666");
                        x.Span(" von ").FontSize(9).FontColor("#666666");
                        x.TotalPages().FontSize(9).FontColor("#666666");
                    });
                });
            });
        })
        .GeneratePdf(pdfPath);
    }
}

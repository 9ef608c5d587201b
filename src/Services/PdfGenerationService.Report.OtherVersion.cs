/*
 * Renders a practice document to PDF bytes with QuestPDF and returns the bytes. A GOÄ invoice
 * (when reportType is exactly "GOÄ-Rechnung" and a patient is given) is built from invoice items
 * and returned at once. Every other call builds a therapy report whose fonts come from
 * ResolvePdfTypography and whose Markdown body text is drawn by QuestPdfMarkdownHelper. After the
 * report is rendered, the pages of existing PDF attachments are appended with PdfSharp. Both paths
 * share one MemoryStream, and they build the same header and footer layout from the practice
 * settings and the static colour fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using Microsoft.Extensions.Logging;
using ClosedXML.Excel;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        // ── Material-Design-3 inspirierte Farbpalette ──────────────────────────
        private static readonly string colorPrimary = "#283593";   // Indigo 800
        /// <summary>
        /// Used by both paths for the patient name on the invoice; the report path takes its
        /// colours from the typography block instead.
        /// </summary>
        private static readonly string colorSecondary = "#00ACC1"; // Teal / Cyan
        private static readonly string colorBackground = "#FFFFFF"; // Weiß
        /// <summary>
        /// Muted colour for labels, the practice subtitle and the attachment hint; the invoice
        /// header and footer also use it for address and contact lines.
        /// </summary>
        private static readonly string colorTextMuted = "#78909C"; // Blaugrau
        private static readonly string colorLine = "#B0BEC5"; // Hellgrau

        /// <summary>
        /// Only the exact reportType "GOÄ-Rechnung" is special-cased, and contactName is only
        /// logged. imagePaths is never embedded: it only decides whether the attachment hint
        /// appears. pdfPaths supplies the files whose pages are appended after the report.
        /// </summary>
        public byte[] GenerateDocument(string reportType, string contactName, PracticeSettingsModel praxis, PatientEntity? patient, string befundText, List<string> imagePaths, List<string> pdfPaths)
        {
            // With a null patient the two null-conditional parts become null and the logged name
            // is just " ".
            this._logger.LogInformation("GenerateDocument wird ausgeführt: Type={Type}, ContactName={Name}, Patient={Patient}", reportType, contactName, patient?.Vorname + " " + patient?.Nachname);
            // The suffix test lower-cases the path first, so "scan.PDF" is removed as well as
            // "scan.pdf"; what is left counts only towards the attachment hint.
            var actualImages = imagePaths.Where(p => !p.ToLower().EndsWith(".pdf")).ToList();
            // PDFs werden jetzt immer gemerged (auch xDT-Anlagen mit 0 Imgs + 1 PDF)
            var pdfFiles = pdfPaths.Where(p => p.ToLower().EndsWith(".pdf") && File.Exists(p)).ToList();
            // Each path writes its PDF into this stream exactly once and then copies it out with
            // ToArray.
            var ms = new MemoryStream();

            // A case-sensitive comparison; a matching type with a null patient does not stop here
            // and falls through to the report path.
            if (reportType == "GOÄ-Rechnung" && patient != null)
            {
                // The title embeds today's date, e.g. "Rechnung GOÄ - 05.03.2024" for that day.
                var invoice = new PraxisTables.Invoice {
                    Title = $"Rechnung GOÄ - {DateTime.Today:dd.MM.yyyy}",
                    CreatedAt = DateTime.Now
                };
                // Dictionary <-> Liste synchronisieren (Liste muss vor dem Zugriff gefuellt sein)
                this._databaseService.SyncInvoicePositionsFromDictionaryAndSave(invoice);
                // Read only after the sync call above has filled the invoice's item list.
                var items = invoice.Items;
                
                var doc = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                    
                    // The invoice keeps a 2 cm bottom margin, while the report path uses 1.5 cm on
                    // every side.
                    page.MarginTop(1.5f, Unit.Centimetre);
                    page.MarginBottom(2f, Unit.Centimetre);
                    page.MarginLeft(1.5f, Unit.Centimetre);
                    page.MarginRight(1.5f, Unit.Centimetre);

                    // The invoice uses a fixed 10 pt Segoe UI instead of the practice typography
                    // used by the report path.
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Segoe UI"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text(praxis.PraxisName).FontSize(16).SemiBold().FontColor(colorPrimary);
                        // IsNullOrEmpty lets a whitespace-only PraxisZusatz through as a blank
                        // line; the report header tests with IsNullOrWhiteSpace instead.
                        if (!string.IsNullOrEmpty(praxis.PraxisZusatz)) col.Item().Text(praxis.PraxisZusatz).FontSize(10).FontColor(colorTextMuted);
                        col.Item().Text($"{praxis.Inhaber} | {praxis.Strasse} | {praxis.PlzOrt}").FontSize(8.5f).FontColor(colorTextMuted);
                        col.Item().Text($"Tel: {praxis.Telefon} | Email: {praxis.Email}").FontSize(8.5f).FontColor(colorTextMuted);
                        col.Item().PaddingTop(10).LineHorizontal(0.5f).LineColor(colorLine);
                    });

                    page.Content().PaddingTop(20).Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Rechnungsempfänger:").FontSize(9).SemiBold().FontColor(colorTextMuted);
                                c.Item().PaddingTop(2).Text($"{patient.Vorname} {patient.Nachname}").FontSize(10).SemiBold().FontColor(colorSecondary);
                                c.Item().Text($"{patient.Strasse} {patient.Hausnummer}");
                                c.Item().Text($"{patient.PLZ} {patient.Ort}");
                            });
                            row.RelativeItem().Column(c =>
                            {
                                // A missing birth date is shown as "-" rather than as an empty
                                // value.
                                string geb = patient.Geburtstag.HasValue ? patient.Geburtstag.Value.ToString("dd.MM.yyyy") : "-";
                                c.Item().Text("Geburtsdatum: " + geb);
                                c.Item().Text($"Ausstellungsdatum: {DateTime.Today:dd.MM.yyyy}");
                            });
                        });

                        col.Item().PaddingTop(25).Text("Rechnung (GOÄ)").FontSize(11).SemiBold().FontColor(colorPrimary);
                        col.Item().PaddingTop(10).DefaultTextStyle(x => x.FontSize(10).LineHeight(1.3f)).Table(table =>
                        {
                            // The five fixed columns take 40+130+50+60+70 = 350 points, and the
                            // relative "Leistung" column gets the rest of the content width, so
                            // long service texts wrap there.
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(40);
                                c.ConstantColumn(130);
                                c.RelativeColumn();
                                c.ConstantColumn(50);
                                c.ConstantColumn(60);
                                c.ConstantColumn(70);
                            });

                            // As a QuestPDF table header, this row is repeated at the top of each
                            // page when the item list spans several pages.
                            table.Header(header =>
                            {
                                header.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).Text("Pos.").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).Text("GOÄ-NR").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).Text("Leistung").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text("Faktor").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text("Anzahl").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text("Gesamt").SemiBold();
                            });

                            // Row numbers start at 1 and follow the order of invoice.Items; the
                            // post-increment prints first and then advances.
                            int i = 1;
                            foreach (var item in items)
                            {
                                table.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).Text(i++.ToString());
                                table.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).Text(item.Nummer);
                                table.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).Text(item.Leistung);
                                // Faktor is formatted with the current culture and one decimal,
                                // while Gesamt is forced to de-DE currency, so 12.5 prints as
                                // "12,50 €" whatever the machine culture.
                                table.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text(item.Faktor.ToString("0.0"));
                                table.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text(item.Anzahl.ToString());
                                table.Cell().BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text(item.Gesamt.ToString("C", new System.Globalization.CultureInfo("de-DE")));
                            }
                        });
                    });

                    // This footer is the same block as the report footer, but with fixed sizes (10
                    // pt name, 8 pt lines) instead of typography values.
                    page.Footer().PaddingHorizontal(0.5f, Unit.Centimetre).PaddingTop(8).Column(f =>
                    {
                        f.Item().Height(0.5f).Background(colorLine);
                        f.Item().PaddingTop(8).Column(addrCol =>
                        {
                            // Falls back to the owner name when PraxisName is empty or whitespace.
                            var firmName = !string.IsNullOrWhiteSpace(praxis.PraxisName) ? praxis.PraxisName : praxis.Inhaber;
                            addrCol.Item().AlignCenter().Text(firmName).FontSize(9 + 1).SemiBold().FontColor(colorPrimary);
                            var adressParts = new List<string>();
                            if (!string.IsNullOrWhiteSpace(praxis.Strasse)) adressParts.Add(praxis.Strasse);
                            if (!string.IsNullOrWhiteSpace(praxis.PlzOrt)) adressParts.Add(praxis.PlzOrt);
                            // Only non-blank parts are joined: with only "Hauptstr. 1" set the
                            // line is that text alone, and with both parts blank the line is left
                            // out.
                            var adressLine = string.Join("  •  ", adressParts);
                            if (!string.IsNullOrWhiteSpace(adressLine))
                                addrCol.Item().PaddingTop(2).AlignCenter().Text(adressLine).FontSize(8).FontColor(colorTextMuted);
                            var kontaktParts = new List<string>();
                            if (!string.IsNullOrWhiteSpace(praxis.Telefon)) kontaktParts.Add("Tel: " + praxis.Telefon);
                            if (!string.IsNullOrWhiteSpace(praxis.Email)) kontaktParts.Add(praxis.Email);
                            if (!string.IsNullOrWhiteSpace(praxis.Webseite)) kontaktParts.Add(praxis.Webseite);
                            // Phone, email and website join with " | " in that fixed order; any
                            // blank ones are skipped.
                            var kontaktLine = string.Join("  |  ", kontaktParts);
                            if (!string.IsNullOrWhiteSpace(kontaktLine))
                                addrCol.Item().PaddingTop(2).AlignCenter().Text(kontaktLine).FontSize(8).FontColor(colorTextMuted);
                        });
                    });
                }); // End Page
                }); // End Document
                
                // The invoice is returned here, so it gets neither the sandbox watermark nor any
                // appended PDF attachments.
                doc.GeneratePdf(ms);
                return ms.ToArray();
            }

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Only the report path marks sandbox output with a large rotated background
                    // text.
                    if (this._databaseService.IsSandboxMode)
                    {
                        page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST").FontSize(100).FontColor(Colors.Red.Lighten4).SemiBold();
                    }
                    
                    page.MarginTop(1.5f, Unit.Centimetre);
                    page.MarginBottom(1.5f, Unit.Centimetre);
                    page.MarginLeft(1.5f, Unit.Centimetre);
                    page.MarginRight(1.5f, Unit.Centimetre);

                    // Typografie-Block zur Entitaeten-Vereinheitlichung
                    var typo = ResolvePdfTypography(praxis, 16f, 11f, 9.5f, 7.5f);

                    // Typography from ResolvePdfTypography becomes the page default, so text
                    // without explicit styling uses the resolved body font, size and colour.
                    page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                    page.Header()
                        .Column(col =>
                        {
                            // The practice name in the header is clamped to 12–18 pt, e.g. a
                            // TitleSize of 22 renders at 18; the "Therapiebericht" heading further
                            // down uses the unclamped size.
                            col.Item().Text(praxis.PraxisName).FontSize(Math.Clamp(typo.TitleSize, 12f, 18f)).SemiBold().FontFamily(typo.TitleFont).FontColor(typo.TitleColor);
                            if (!string.IsNullOrWhiteSpace(praxis.PraxisZusatz)) col.Item().Text(praxis.PraxisZusatz).FontSize(10).FontColor(colorTextMuted);
                            // The header address and contact lines take the footer font and colour
                            // but keep a fixed 8.5 pt size.
                            col.Item().Text($"{praxis.Inhaber} | {praxis.Strasse} | {praxis.PlzOrt}").FontFamily(typo.FooterFont).FontSize(8.5f).FontColor(typo.FooterColor);
                            col.Item().Text($"Tel: {praxis.Telefon} | Email: {praxis.Email}").FontFamily(typo.FooterFont).FontSize(8.5f).FontColor(typo.FooterColor);
                            col.Item().PaddingTop(10).LineHorizontal(0.5f).LineColor(colorLine);
                        });

                    page.Content()
                        .PaddingTop(20)
                        .Column(col =>
                        {
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("Patient/in:").FontSize(8.5f).SemiBold().FontColor(colorTextMuted);
                                    // The patient name uses the sub-heading font and size from the
                                    // typography block, in body colour.
                                    c.Item().PaddingTop(2).Text($"{patient.Vorname} {patient.Nachname}").FontFamily(typo.SubFont).FontSize(typo.SubSize).SemiBold().FontColor(typo.BodyColor);
                                    c.Item().Text($"{patient.Strasse} {patient.Hausnummer}");
                                    c.Item().Text($"{patient.PLZ} {patient.Ort}");
                                });
                                row.RelativeItem().Column(c =>
                                {
                                    // Same birth-date rule as on the invoice: "-" when no date is
                                    // stored.
                                    string geb = patient.Geburtstag.HasValue ? patient.Geburtstag.Value.ToString("dd.MM.yyyy") : "-";
                                    c.Item().Text($"Geburtsdatum: {geb}");
                                    c.Item().Text($"Ausstellungsdatum: {DateTime.Today:dd.MM.yyyy}");
                                });
                            });

                            col.Item().PaddingTop(25).Text("Therapiebericht").FontFamily(typo.TitleFont).FontSize(typo.TitleSize).SemiBold().FontColor(typo.TitleColor);
                            // The line height is set on the container so it also applies to every
                            // span that the Markdown helper adds to this text block.
                            col.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f).FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor)).Text(t =>
                            {
                                // The helper turns befundText into styled spans inside this one
                                // text element, passing the body colour for the text it draws.
                                QuestPdfMarkdownHelper.MarkdownText(t, befundText, typo.BodyColor);
                            });

                            // Hinweis zu Anlagen, wenn Text existiert, aber Dateinamen davon getrennt gerendert werden
                            if (actualImages.Any() || pdfFiles.Any())
                            {
                                // Shown when at least one non-PDF image path or one existing PDF
                                // file is present, even though the images themselves are not drawn
                                // here.
                                col.Item().PaddingTop(25).Text("Hinweis zu Anlagen:").FontSize(9).SemiBold().FontColor(colorTextMuted);
                                col.Item().Text("Bilder, Body Maps oder eingescannte PDF-Dateien aus der Patientenakte finden Sie auf den nachfolgenden Seiten im Anhang dieses Dokuments.").FontSize(9).FontColor(colorTextMuted).LineHeight(1.3f);
                            }
                        });

                    // The footer repeats on each page; its thin line is a 0.5-point filled box
                    // rather than a LineHorizontal.
                    page.Footer()
                        .PaddingHorizontal(0.5f, Unit.Centimetre)
                        .PaddingTop(8)
                        .Column(f =>
                        {
                            f.Item().Height(0.5f).Background(colorLine);
                            f.Item().PaddingTop(8).Column(addrCol =>
                            {
                                // Firmenname
                                var firmName = !string.IsNullOrWhiteSpace(praxis.PraxisName) ? praxis.PraxisName : praxis.Inhaber;
                                // The firm name is one point larger than FooterSize and uses the
                                // title colour.
                                addrCol.Item().AlignCenter().Text(firmName)
                                    .FontColor(typo.TitleColor).FontFamily(typo.FooterFont).FontSize(typo.FooterSize + 1).SemiBold();

                                // Straße + PLZ/Ort
                                var adressParts = new List<string>();
                                if (!string.IsNullOrWhiteSpace(praxis.Strasse)) adressParts.Add(praxis.Strasse);
                                if (!string.IsNullOrWhiteSpace(praxis.PlzOrt))  adressParts.Add(praxis.PlzOrt);
                                var adressLine = string.Join("  •  ", adressParts);
                                // Blank address parts drop out, as in the invoice footer.
                                if (!string.IsNullOrWhiteSpace(adressLine))
                                    addrCol.Item().PaddingTop(2).AlignCenter()
                                        .Text(adressLine).FontColor(typo.FooterColor).FontFamily(typo.FooterFont).FontSize(typo.FooterSize);

                                // Telefon | E-Mail
                                var kontaktParts = new List<string>();
                                if (!string.IsNullOrWhiteSpace(praxis.Telefon))  kontaktParts.Add($"Tel: {praxis.Telefon}");
                                if (!string.IsNullOrWhiteSpace(praxis.Email))    kontaktParts.Add(praxis.Email);
                                if (!string.IsNullOrWhiteSpace(praxis.Webseite)) kontaktParts.Add(praxis.Webseite);
                                var kontaktLine = string.Join("  |  ", kontaktParts);
                                if (!string.IsNullOrWhiteSpace(kontaktLine))
                                    addrCol.Item().PaddingTop(2).AlignCenter()
                                        .Text(kontaktLine).FontColor(typo.FooterColor).FontFamily(typo.FooterFont).FontSize(typo.FooterSize);
                            });
                        });
                });
            });

            // The report is rendered in full before merging, because the merge below reopens these
            // bytes as a PdfSharp document.
            document.GeneratePdf(ms);
            byte[] pdfBytes = ms.ToArray();

            // PDFs anhängen (immer – auch bei xDT-Uebermittlungen)
            if (pdfFiles.Any())
            {
                // Any failure outside the per-file handling, such as opening or saving the merged
                // document, lands in the outer catch.
                try
                {
                    // Modify mode is needed because pages are added to this document in place.
                    using var resultDoc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdfBytes), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);

                    foreach (var pdfPath in pdfFiles)
                    {
                        try
                        {
                            // The source is opened in Import mode so its pages can be added to
                            // another document; each file has its own try, so an unreadable file
                            // is logged and skipped while pages from the other files are kept.
                            using var addDoc = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                            // Pages are appended in source order, file by file in the order of
                            // pdfPaths.
                            for (int i = 0; i < addDoc.PageCount; i++)
                            {
                                resultDoc.AddPage(addDoc.Pages[i]);
                            }
                        }
                        catch (Exception exPdf)
                        {
                            this._logger.LogError(exPdf, "Fehler beim Einlesen der PDF-Datei: {Path}", pdfPath);
                        }
                    }

                    using var finalMs = new MemoryStream();
                    // Saving writes the report pages plus all appended attachment pages into a new
                    // stream.
                    resultDoc.Save(finalMs);
                    return finalMs.ToArray();
                }
                catch (Exception ex)
                {
                    // On a merge failure the caller still gets the rendered report, just without
                    // attachments.
                    this._logger.LogError(ex, "Fehler im PDF-Merger. Gebe nur Haupt-PDF zurück.");
                    return pdfBytes;
                }
            }

            // Reached only when no listed PDF exists on disk, so the report is returned unchanged.
            return pdfBytes;
        }
    }
}

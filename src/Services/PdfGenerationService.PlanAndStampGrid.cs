/*
 * Builds a treatment-plan PDF with QuestPDF and writes it to a target path. It also lays out parts
 * of a stamp card: a five-column grid of stamp slots, and a row with the personal online code and
 * an optional QR image. RenderPlanPdf defines a single page template with a header (optional logo
 * layer), a content column and a footer. It hands the plan body, closing text and footer to
 * ComposePlanBody, ComposePlanClosingText, ComposePlanFooter and ComposePlanFooterContent. It
 * reads sandbox mode from _databaseService and layout values from the practice settings. The two
 * stamp-card helpers are static and only write into the table or row descriptor the caller passes
 * in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Models;

using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Erzeugt den Behandlungsplan als PDF mit QuestPDF und schreibt ihn nach <paramref name="targetPath"/>.
        /// </summary>
        private void RenderPlanPdf(
            PatientEntity patient,
            PracticeSettingsModel praxis,
            PlanData data,
            string targetPath,
            string fontModern,
            string colorTextMuted,
            string colorLine,
            string primaryColor)
        {
            // The whole document is described inside Document.Create, and
            // QuestPdfMarkdownHelper.GeneratePdfSafe receives it together with targetPath to
            // produce the file.
            QuestPdfMarkdownHelper.GeneratePdfSafe(Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The resolved typography supplies title, body and footer fonts, sizes and
                    // colors, which are used throughout the page below.
                    var typo = ResolvePdfTypography(praxis, 16f, 11f, 9.5f, 7.5f);
                    page.Size(PageSizes.A4);

                    // The sandbox watermark depends on the database service's mode, not on the
                    // practice settings.
                    if (_databaseService.IsSandboxMode)
                    {
                        page.Background().AlignCenter().AlignMiddle().Rotate(-45)
                            .Text("SANDBOX - TEST").FontSize(100).FontColor(Colors.Red.Lighten4).SemiBold();
                    }

                    page.MarginTop(0.5f, Unit.Centimetre);
                    page.MarginBottom(1.8f, Unit.Centimetre);
                    page.MarginLeft(1.2f, Unit.Centimetre);
                    page.MarginRight(1.2f, Unit.Centimetre);
                    page.PageColor(Colors.White);

                    // The license tier is compared exactly, so only the uppercase string "TEST"
                    // triggers this watermark.
                    if (praxis.LicenseTier == "TEST")
                    {
                        page.Background().AlignCenter().AlignMiddle().Rotate(-45)
                            .Text("TESTVERSION").FontSize(35).FontColor(Colors.Grey.Lighten3).SemiBold();
                    }

                    // Every text on the page uses this body style unless an element overrides it,
                    // as the title and patient name do.
                    page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                    // ── Header ───────────────────────────────────────────────────────
                    page.Header().ExtendHorizontal().PaddingBottom(10).Height(130).Layers(layers =>
                    {
                        // The logo is read into memory first so that an image is only added when
                        // the file could actually be read. FileShare.ReadWrite lets the read
                        // succeed while another process has the file open for writing. Any read
                        // error is swallowed and the header is rendered without a logo.
                        byte[]? logoBytes = null;
                        if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
                        {
                            try
                            {
                                using var fs = new System.IO.FileStream(praxis.LogoPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                                using var ms = new System.IO.MemoryStream();
                                fs.CopyTo(ms);
                                logoBytes = ms.ToArray();
                            }
                            catch { }
                        }

                        // The primary layer only stretches to fill the 130-point header area and
                        // carries no content, so the logo layer above it can position itself
                        // across the full header.
                        layers.PrimaryLayer().ExtendHorizontal().ExtendVertical();

                        if (logoBytes != null)
                        {
                            layers.Layer().ExtendHorizontal().ExtendVertical()
                                .Element(c =>
                                {
                                    // A zero or negative scale falls back to 1. The logo's target
                                    // width is 200 points times the scale, e.g. scale 1.5 gives
                                    // 300.
                                    float s = (float)praxis.LogoScale;
                                    float scaleFactor = s > 0 ? s : 1f;
                                    float targetW = 200 * scaleFactor;

                                    float offsetX = (float)praxis.LogoOffsetX;
                                    float offsetY = (float)praxis.LogoOffsetY;
                                    // NaN or infinite offsets are treated as 0 so the padding
                                    // calculations below stay finite.
                                    float oX = float.IsNaN(offsetX) || float.IsInfinity(offsetX) ? 0 : offsetX;
                                    float oY = float.IsNaN(offsetY) || float.IsInfinity(offsetY) ? 0 : offsetY;

                                    float maxH = 130;
                                    float maxW = 520;

                                    // Offsets are clamped to 0–500 horizontally and 0–110
                                    // vertically, leaving at least 20 points of header. Example:
                                    // an X offset of 600 becomes 500, the remaining width is 20,
                                    // and the logo width becomes min(targetW, 20) = 20.
                                    float clampedX = Math.Max(0, Math.Min(oX, maxW - 20));
                                    float clampedY = Math.Max(0, Math.Min(oY, maxH - 20));

                                    // The width is limited to the space right of the offset, with
                                    // a floor of 10. The height is whatever header remains below
                                    // the offset, e.g. a Y offset of 50 leaves 80.
                                    float remainingW = Math.Max(20, maxW - clampedX);
                                    float clampedW = Math.Max(10, Math.Min(targetW, remainingW));

                                    float clampedH = Math.Max(10, maxH - clampedY);

                                    // The padding positions the logo, and FitArea scales the image
                                    // to fit inside the MaxWidth/MaxHeight box while keeping its
                                    // aspect ratio.
                                    c.PaddingLeft(clampedX)
                                     .PaddingTop(clampedY)
                                     .MaxWidth(clampedW)
                                     .MaxHeight(clampedH)
                                     .Image(logoBytes)
                                     .FitArea();
                                });
                        }
                    });

                    // The content column is stacked in order: title, patient block, optional
                    // introduction, plan body, and optional closing text.
                    page.Content().PaddingHorizontal(0.5f, Unit.Centimetre).Column(col =>
                    {
                        // ── Seitentitel + Patientenblock ──────────────────────────────
                        col.Item().PaddingBottom(12).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // An empty or whitespace-only title falls back to
                                // "Behandlungsplan".
                                c.Item().Text(string.IsNullOrWhiteSpace(data.Title) ? "Behandlungsplan" : data.Title)
                                    .FontSize(typo.TitleSize).FontFamily(typo.TitleFont).FontColor(typo.TitleColor).SemiBold();
                                // The creation date is the day of rendering, not a stored date,
                                // and the month name follows the current culture because of the
                                // MMMM format.
                                c.Item().PaddingTop(2).Text($"Erstellt am {DateTime.Today:dd. MMMM yyyy}").FontSize(8.5f).FontColor(colorTextMuted);
                            });
                        });

                        // Patientenblock
                        var pName = !string.IsNullOrWhiteSpace(patient.Firma)
                            ? patient.Firma
                            : (patient.Vorname + " " + patient.Nachname).Trim();
                        // When both a company and at least one name part are present, the company
                        // goes in parentheses after the names, e.g. "Anna Berg (Studio)".
                        // Otherwise the company alone is shown, or, if there is no company, first
                        // and last name trimmed.
                        if (!string.IsNullOrWhiteSpace(patient.Firma) &&
                            (!string.IsNullOrWhiteSpace(patient.Vorname) || !string.IsNullOrWhiteSpace(patient.Nachname)))
                        {
                            pName = $"{patient.Vorname} {patient.Nachname} ({patient.Firma})".Trim();
                        }

                        // The first PaddingBottom leaves 12 points below the bottom border, and
                        // the second leaves 6 points between the text and that border.
                        col.Item().PaddingBottom(12).BorderBottom(0.5f).BorderColor(colorLine).PaddingBottom(6).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("PATIENT").FontSize(7.5f).FontColor(colorTextMuted).SemiBold().LetterSpacing(1);
                                c.Item().Text(pName).FontSize(17).SemiBold().FontFamily(fontModern);
                                c.Item().Text($"geb. {patient.Geburtstag:dd.MM.yyyy}").FontSize(9.5f).FontColor(colorTextMuted);
                            });
                        });

                        // ── Beschreibung ──────────────────────────────────────────────
                        if (!string.IsNullOrWhiteSpace(data.Einleitungstext))
                        {
                            // The introduction is rendered as markdown through the helper, with
                            // line height 1.4 applied on top of the body style.
                            col.Item().PaddingBottom(15).DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).LineHeight(1.4f).FontColor(typo.BodyColor)).Text(t =>
                            {
                                QuestPdfMarkdownHelper.MarkdownText(t, data.Einleitungstext, typo.BodyColor);
                            });
                        }

                        // ── Behandlungsinhalt ─────────────────────────────────────────
                        col.Item().Column(body => ComposePlanBody(body, data, typo, primaryColor, colorLine, colorTextMuted));

                        // ── Schlusstext bzw. Affiliate-Text ───────────────────────────
                        if (!string.IsNullOrWhiteSpace(data.Schlusstext) || !string.IsNullOrWhiteSpace(data.AffiliateText))
                        {
                            // Schlusstext takes precedence over AffiliateText. The surrounding
                            // check guarantees that at least one of them is non-blank, which is
                            // what the null-forgiving operator below relies on.
                            var textToUse = !string.IsNullOrWhiteSpace(data.Schlusstext) ? data.Schlusstext : data.AffiliateText;

                            // Kurze Texte werden nicht durch einen Seitenumbruch getrennt
                            int estimatedLines = 2 + textToUse!.Length / 65 + textToUse.Count(IsLineBreak);
                            var closingContainer = col.Item();
                            // At 16 estimated lines or fewer, ShowEntire moves the whole closing
                            // block to the next page rather than splitting it; longer texts may
                            // break across pages.
                            if (estimatedLines <= 16)
                                closingContainer = closingContainer.ShowEntire();

                            closingContainer.PaddingTop(15)
                                .BorderTop(0.5f).BorderColor(colorLine)
                                .PaddingTop(12)
                                .Column(closing => ComposePlanClosingText(closing, textToUse, typo));
                        }
                    });

                    // The footer container gets its own horizontal padding and top spacing and is
                    // passed with the footer typography; its content is filled by
                    // ComposePlanFooterContent for this practice.
                    ComposePlanFooter(
                        page.Footer().PaddingHorizontal(0.5f, Unit.Centimetre).PaddingTop(8),
                        typo.FooterFont,
                        typo.FooterSize,
                        typo.FooterColor,
                        footer => ComposePlanFooterContent(footer, praxis, typo));
                });
            }), targetPath);
        }

        /// <summary>
        /// Stempelkarten-Gitter: 5 Spalten je Zeile, ein Kästchen pro Slot.
        /// </summary>
        private static void ComposePassCardStampGrid(
            TableDescriptor table,
            List<PassCardStampSlot> slots,
            string accent,
            string colorTextMuted,
            string colorTextMain,
            string checkSvg)
        {
            // Feste Spaltenbreiten (20% je Spalte)
            table.ColumnsDefinition(cols =>
            {
                // Five relative columns of equal weight give each column a fifth of the table
                // width.
                for (int c = 0; c < 5; c++)
                    cols.RelativeColumn();
            });

            // One cell is added per slot in list order, and the table fills rows left to right, so
            // the sixth slot starts the second row.
            foreach (var slot in slots)
            {
                table.Cell()
                    .Padding(4)
                    .Element(cell =>
                    {
                        // Used slots are drawn with the accent border, a number, an "Eingelöst"
                        // label, the check SVG and a date. Open slots get a grey frame and an
                        // empty writing line.
                        if (slot.IsUsed)
                        {
                            // Eingelöster Slot – grüner Hintergrund
                            cell.Background("#F2F7F4")
                                .Border(1.2f).BorderColor(accent)
                                .MinHeight(64)
                                .Padding(7)
                                .Column(slotCol =>
                                {
                                    // Oben links: Stempelnummer
                                    slotCol.Item().Row(topRow =>
                                    {
                                        // The number on the left takes the remaining width, while
                                        // the "Eingelöst" label on the right only takes as much
                                        // room as it needs.
                                        topRow.RelativeItem().Text($"#{slot.Number}")
                                            .FontSize(7.5f).FontColor(colorTextMuted).SemiBold();
                                        topRow.AutoItem().Text("Eingelöst")
                                            .FontSize(7f).SemiBold().FontColor(accent);
                                    });

                                    // Mitte: Checkmark-Symbol ✓ via SVG
                                    slotCol.Item().PaddingVertical(4).AlignCenter()
                                         .Width(22).Height(22)
                                         .Svg(checkSvg)
                                         .FitArea();

                                    // Unten: Datum
                                    var redeemedText = slot.RedeemedAt.HasValue
                                        ? slot.RedeemedAt.Value.ToString("dd.MM.yyyy")
                                        : "Eingelöst";
                                    // The redemption date is shown when present; otherwise the
                                    // slot repeats "Eingelöst" in its place.
                                    slotCol.Item().AlignCenter()
                                         .Text(redeemedText)
                                         .FontSize(8).SemiBold().FontColor(colorTextMain);
                                });
                        }
                        else
                        {
                            // Offener Slot – weiß mit grauem Rahmen
                            cell.Background("#FFFFFF")
                                .Border(1f).BorderColor("#CFCAC2")
                                .MinHeight(64)
                                .Padding(7)
                                .Column(slotCol =>
                                {
                                    // Stempelnummer (grau)
                                    slotCol.Item()
                                         .Text($"#{slot.Number}")
                                         .FontSize(8.5f).FontColor("#888888").SemiBold();

                                    // Symmetrische, gerade Schreiblinie unten mittig
                                    slotCol.Item().PaddingTop(26).Column(lineCol =>
                                    {
                                        // A filled box 0.5 points high acts as the writing line,
                                        // with the "Datum / Stempel" caption below it.
                                        lineCol.Item().Height(0.5f).Background("#E0DCD5");
                                        lineCol.Item().AlignCenter().PaddingTop(3)
                                            .Text("Datum / Stempel")
                                            .FontSize(6.5f).FontColor("#999999");
                                    });
                                });
                        }
                    });
            }

            // Leere Zellen für die letzte Zeile auffüllen (falls Anzahl kein Vielfaches von 5 ist)
            var remaining = slots.Count % 5;
            // The last row is padded so it has five cells. Example: 12 slots leave a remainder of
            // 2, so 3 empty cells are added. An empty slot list adds no cells at all.
            if (remaining != 0)
            {
                var emptyCount = 5 - remaining;
                for (int e = 0; e < emptyCount; e++)
                    table.Cell().Padding(4);
            }
        }

        /// <summary>
        /// Persönlicher Online-Code der Stempelkarte, optional mit QR-Code zur Online-Buchung.
        /// </summary>
        private static void ComposePassCardCodeRow(
            RowDescriptor row,
            string code,
            byte[]? qrBytes,
            bool isSie,
            string? bookingUrl,
            string accent,
            string colorTextMuted)
        {
            // The QR column only appears when the byte array is non-null and non-empty; otherwise
            // the text column takes the whole row.
            var hasQr = qrBytes != null && qrBytes.Length != 0;

            // The right padding separates the text from the QR image and is dropped when there is
            // no QR column.
            row.RelativeItem().PaddingRight(hasQr ? 14 : 0).Column(infoCol =>
            {
                // isSie switches every text in this row between formal and informal address.
                var heading = isSie
                    ? "Ihr persönlicher Online-Code (optional für Online-Buchungen)"
                    : "Dein persönlicher Online-Code (optional für Online-Buchungen)";
                infoCol.Item().Text(heading).FontSize(9.5f).FontColor(accent).SemiBold();

                // The code sits in a white box with an accent border, set in monospace Consolas
                // and bold so its characters are easy to copy.
                infoCol.Item().PaddingTop(6).PaddingBottom(6).AlignLeft()
                    .Background("#FFFFFF")
                    .Border(1).BorderColor(accent)
                    .PaddingHorizontal(12).PaddingVertical(5)
                    .Text(code).FontSize(13.5f).FontFamily("Consolas").FontColor("#1A1A1A").Bold();

                // The formal hint names both booking prompts, formal and informal, while the
                // informal hint names only the informal one.
                var hint = isSie
                    ? "Sie können diese Stempelkarte ganz klassisch ausgedruckt zu Ihren Terminen mitbringen. Wenn Sie zusätzlich oder alternativ online buchen möchten, geben Sie bei der Buchung unter „Haben Sie eine Mehrfachkarte?“ bzw. „Hast du eine Mehrfachkarte?“ einfach diesen Online-Code ein."
                    : "Du kannst diese Stempelkarte ganz klassisch ausgedruckt zu deinen Terminen mitbringen. Wenn du zusätzlich oder alternativ online buchen möchtest, gib bei der Buchung unter „Hast du eine Mehrfachkarte?“ einfach diesen Online-Code ein.";
                infoCol.Item().Text(hint).FontSize(8.2f).FontColor("#444444");

                // The booking URL is printed as plain text, and only when it is non-blank.
                if (!string.IsNullOrWhiteSpace(bookingUrl))
                {
                    infoCol.Item().PaddingTop(4).Text("Online-Buchung: " + bookingUrl)
                        .FontSize(8.2f).FontColor(accent).SemiBold();
                }
            });

            if (hasQr)
            {
                // The QR column sizes itself to its 60 × 60 image and is vertically centered next
                // to the text, with a small caption below.
                row.AutoItem().AlignMiddle().Column(qc =>
                {
                    qc.Item().Width(60).Height(60).Image(qrBytes!).FitArea();
                    qc.Item().PaddingTop(2).AlignCenter().Text("Online buchen")
                        .FontSize(6.5f).FontColor(colorTextMuted);
                });
            }
        }
    }
}

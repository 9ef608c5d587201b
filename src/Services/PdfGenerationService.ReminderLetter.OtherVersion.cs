/*
 * Renders a dunning letter for one invoice, either a payment reminder or a Mahnung, as an A4 PDF
 * with QuestPDF and writes it to the given path. Practice details come from the invoice's snapshot
 * fields where they are set, and otherwise from the current Praxis record. Fonts and colors come
 * from the stored document typography, and an accent preset can recolor the title and the total.
 * Inside Task.Run the page is built as a shared header, an address and metadata block,
 * level-dependent letter text, an amount table, payment instructions with an optional EPC payment
 * QR code, and a closing signature. The fee and outstanding amount are computed once and reused by
 * the table, the payment sentence and the QR code, so all three show the same figure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Entities;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Implements IPdfGenerationService. The method below is self-contained apart from the
    /// typography settings, PaletteEngine and PdfLayoutService.ComposeHeader.
    /// </summary>
    public class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Creates the target directory if needed, resolves every displayed value up front, then
        /// composes and writes the PDF on a thread-pool thread. The returned task completes only
        /// after the file is written, and any exception thrown by GeneratePdf surfaces at the
        /// await.
        /// </summary>
        public async Task GenerateMahnungPdfAsync(Praxis praxis, Invoice invoice, string outputPath)
        {
            var dir = Path.GetDirectoryName(outputPath);
            // Path.GetDirectoryName returns an empty string for a bare file name, so a file in the
            // working directory skips the directory check instead of failing on an empty path.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Typography is read once per call, so settings changed later only affect the next
            // generated letter.
            var typo = PraxismanagerV2.Services.AppSettings.LoadDocumentTypography();

            // Each snap value prefers the invoice's frozen copy and falls back to the live
            // practice data only when the snapshot is null or empty. Missing practice values
            // become an empty string, so later string operations never see null.
            string snapInhaber = !string.IsNullOrEmpty(invoice.Snapshot_Inhaber) ? invoice.Snapshot_Inhaber : (praxis.Inhaber ?? "");
            string snapPraxisName = !string.IsNullOrEmpty(invoice.Snapshot_PraxisName) ? invoice.Snapshot_PraxisName : (praxis.PraxisName ?? "");
            string snapTitel = !string.IsNullOrEmpty(invoice.Snapshot_Titel) ? invoice.Snapshot_Titel : (praxis.Titel ?? "");
            string snapTherapieform = !string.IsNullOrEmpty(invoice.Snapshot_Therapieform) ? invoice.Snapshot_Therapieform : (praxis.Therapieform ?? "");
            string snapStrasse = !string.IsNullOrEmpty(invoice.Snapshot_Strasse) ? invoice.Snapshot_Strasse : (praxis.Strasse ?? "");
            string snapPlzOrt = !string.IsNullOrEmpty(invoice.Snapshot_PlzOrt) ? invoice.Snapshot_PlzOrt : (praxis.PlzOrt ?? "");
            // The ?? chain falls through only on null: an empty but non-null TelefonPraxis is used
            // as-is and TelefonPrivat is not consulted.
            string snapTelefon = !string.IsNullOrEmpty(invoice.Snapshot_Telefon) ? invoice.Snapshot_Telefon : (praxis.TelefonPraxis ?? praxis.TelefonPrivat ?? "");
            string snapMobil = !string.IsNullOrEmpty(invoice.Snapshot_Mobil) ? invoice.Snapshot_Mobil : (praxis.TelefonMobil ?? "");
            string snapEmail = !string.IsNullOrEmpty(invoice.Snapshot_Email) ? invoice.Snapshot_Email : (praxis.EmailAllgemein ?? "");
            string snapIban = !string.IsNullOrEmpty(invoice.Snapshot_Iban) ? invoice.Snapshot_Iban : (praxis.Iban ?? "");
            string snapBic = !string.IsNullOrEmpty(invoice.Snapshot_Bic) ? invoice.Snapshot_Bic : (praxis.Bic ?? "");
            string snapBankname = !string.IsNullOrEmpty(invoice.Snapshot_Bankname) ? invoice.Snapshot_Bankname : (praxis.Bankname ?? "");
            string snapSteuernummer = !string.IsNullOrEmpty(invoice.Snapshot_Steuernummer) ? invoice.Snapshot_Steuernummer : (praxis.Steuernummer ?? "");
            // Every wording choice further down tests this greeting for "Hallo" to choose between
            // the formal "Sie" texts and the informal "du" texts.
            string snapAnrede = "Guten Tag";
            // A missing customer number becomes 0, and the metadata block hides the Kunden-Nr.
            // line for that value.
            int snapKundennummer = invoice.Snapshot_Kundennummer.HasValue ? invoice.Snapshot_Kundennummer.Value : 0;
            string snapLogoPath = !string.IsNullOrEmpty(invoice.Snapshot_Logo) ? invoice.Snapshot_Logo : (praxis.PraxisEigenesLogo ?? "");

            // Level 1 gives the reminder title and level 2 the second Mahnung. Any other value,
            // including 0 or 4, falls to "3. Mahnung".
            string docTitle = invoice.ReminderLevel == 1 ? "1. Zahlungserinnerung" : (invoice.ReminderLevel == 2 ? "2. Mahnung" : "3. Mahnung");

            string colorTextMuted = "#555555";
            string colorTextMain = "#222222";
            string titleColor = "#B45309"; 
            string highlightColor = "#DC2626"; 
            string subOrDangerColor = "#DC2626"; 
            
            // An unmatched or empty preset keeps the default title and total colors.
            // highlightColor is never changed by a preset, so the fee row keeps the default color.
            switch (typo.AccentPreset)
            {
                case "Sage Green Atomic":
                    titleColor = "#6B8368";
                    subOrDangerColor = "#6B8368";
                    break;
                case "Warm Terracotta":
                    titleColor = "#C26A5A";
                    subOrDangerColor = "#C26A5A";
                    break;
                case "Olive Ecru":
                    titleColor = "#717753";
                    subOrDangerColor = "#717753";
                    break;
                case "Ocean Slate":
                    titleColor = "#526A7C";
                    subOrDangerColor = "#526A7C";
                    break;
            }

            // Derives the letter title size from the configured title size. For example, 24 gives
            // 18, 30 gives 24 and is capped at 21, and 18 gives 12 and is raised to 15.
            float safeTitleSize = Math.Clamp(typo.TitleSize - 6f, 15f, 21f);

            await Task.Run(() =>
            {
                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        // A zero page margin lets the header span the full page width. The content
                        // area adds its own 2 cm side padding and bottom padding instead.
                        page.Margin(0);
                        page.PageColor("white");
                        PaletteEngine.ApplyGlobalPaletteStyles(page);
                        // Sets the body font, size and color as the page default. Later text items
                        // override only the properties they set explicitly.
                        page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                        page.Header()
                            .Element(c => PdfLayoutService.ComposeHeader(c, typo, snapPraxisName, snapInhaber, snapTitel, snapTherapieform, snapLogoPath));

                        page.Content()
                        .MinimalBox()
                        .PaddingHorizontal(2f, Unit.Centimetre)
                        .PaddingBottom(2f, Unit.Centimetre)
                        .Column(col =>
                        {
                            // A fee applies only once the reminder level reaches the practice's
                            // threshold level and the fee has not been waived. Example: threshold
                            // 2 and fee 5.00 charges nothing at level 1 and 5.00 at levels 2 and
                            // 3.
                            decimal mahngebuehr = (invoice.ReminderLevel >= praxis.MahngebuehrAbStufe && !invoice.IsMahngebuehrErlassen) ? praxis.Mahngebuehr : 0;
                            // Adds the fee to the gross total, subtracts what was already paid,
                            // and floors the result at zero. For example, 80.00 + 5.00 − 20.00 =
                            // 65.00, while an overpayment of 100.00 gives 0.00 instead of a
                            // negative amount.
                            decimal offenerBetrag = Math.Max(0, (invoice.SummeBrutto + mahngebuehr) - invoice.BetragBezahlt);

                            // ZEILE 1: KLEINER ABSENDER-RÜCKLAUFVERMERK GANZ OBEN
                            col.Item().PaddingTop(0.2f, Unit.Centimetre).MinHeight(4.5f, Unit.Centimetre).Row(r =>
                            {
                                // The fixed 8.5 cm left column holds the sender line and the
                                // recipient address. The row's 4.5 cm minimum height keeps the
                                // letter text below this block even when the address is short.
                                r.ConstantItem(8.5f, Unit.Centimetre).AlignTop().Column(addrCol =>
                                {
                                    List<string> absParts = new List<string>();
                                    // The sender line names the owner, or the practice name when
                                    // no owner is set. Any blank part is left out, so no stray
                                    // separators appear.
                                    string contactSub = !string.IsNullOrWhiteSpace(snapInhaber) ? snapInhaber : snapPraxisName;
                                    if (!string.IsNullOrWhiteSpace(contactSub)) absParts.Add(contactSub);
                                    if (!string.IsNullOrWhiteSpace(snapStrasse)) absParts.Add(snapStrasse);
                                    if (!string.IsNullOrWhiteSpace(snapPlzOrt)) absParts.Add(snapPlzOrt);

                                    string absenderZeile = string.Join(" · ", absParts);
                                    // Long sender lines are cut to 87 characters plus "...",
                                    // giving exactly 90 characters so the line fits the narrow
                                    // column.
                                    if (absenderZeile.Length > 90) absenderZeile = absenderZeile.Substring(0, 87) + "...";

                                    addrCol.Item().Row(absRow =>
                                    {
                                        // The sender line uses the footer font at a clamped size.
                                        // Footer size 8 gives 6, 10 is capped at 7.5, and 6 is
                                        // raised to 5.
                                        absRow.AutoItem().MaxWidth(8.5f, Unit.Centimetre).BorderBottom(0.25f, Unit.Point).BorderColor("#999999")
                                            .PaddingBottom(1f, Unit.Point)
                                            .Text(absenderZeile)
                                            .FontSize(Math.Clamp(typo.FooterSize - 2f, 5f, 7.5f))
                                            .FontColor(typo.FooterColor)
                                            .FontFamily(typo.FooterFont);
                                    });
                                    addrCol.Item().PaddingTop(3, Unit.Point).Text(t =>
                                    {
                                        // The recipient address is printed verbatim in one span,
                                        // so any line breaks it contains become address lines.
                                        t.Span(invoice.EmpfaengerAnschrift).FontSize(typo.BodySize + 1.5f).FontFamily(typo.BodyFont).FontColor(typo.BodyColor).LineHeight(1.3f);
                                    });
                                });

                                // The right column takes the remaining width and stacks the title,
                                // invoice reference, customer number, today's date and,
                                // optionally, the signer block, all right-aligned.
                                r.RelativeItem(1).AlignRight().AlignTop().Column(metaCol =>
                                {
                                    metaCol.Item().PaddingBottom(4, Unit.Point).AlignRight().Text(docTitle)
                                         .FontSize(safeTitleSize)
                                         .FontFamily(typo.TitleFont)
                                         .FontColor(titleColor);

                                    metaCol.Item().AlignRight().Text("Zu Rechnung: " + invoice.RechnungsNummer).FontSize(9).FontColor(colorTextMuted);
                                    if (snapKundennummer > 0)
                                        metaCol.Item().AlignRight().Text($"Kunden-Nr.: {snapKundennummer}").FontSize(9).FontColor(colorTextMuted);
                                    
                                    // The date is the day of generation, not the invoice date, so
                                    // regenerating the letter later changes it.
                                    metaCol.Item().PaddingBottom(10, Unit.Point).AlignRight().Text($"Datum: {DateTime.Today:dd.MM.yyyy}").FontSize(9).FontColor(colorTextMuted);

                                    // The role and name block is shown only when the snapshot does
                                    // not hide it, a name is present, and that name is not "System
                                    // Admin" in any letter case.
                                    if (!invoice.Snapshot_HideDocumentRole && !string.IsNullOrWhiteSpace(invoice.Snapshot_DocumentName) && !string.Equals(invoice.Snapshot_DocumentName, "System Admin", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A null role defaults to "Behandler". The next step
                                        // strips the type-name prefix that a WPF ComboBoxItem's
                                        // ToString produces, so only the item's content is printed
                                        // before the colon.
                                        string rawRole = invoice.Snapshot_DocumentRole ?? "Behandler";
                                        if (rawRole.Contains("ComboBoxItem:"))
                                        {
                                            rawRole = rawRole.Replace("System.Windows.Controls.ComboBoxItem:", "").Trim();
                                        }
                                        metaCol.Item().AlignRight().Text(rawRole + ":").FontSize(8).FontColor(colorTextMuted).Italic();
                                        metaCol.Item().AlignRight().Text(invoice.Snapshot_DocumentName).FontSize(10).FontColor(colorTextMain).SemiBold();
                                    }
                                });
                            });

                            // ZEILE 2: EIGENTLICHES SCHREIBEN UNTER DEM RÜCKLAUFVERMERK
                            col.Item().PaddingTop(10, Unit.Point).PaddingBottom(20, Unit.Point).Text(txt =>
                            {
                                // The greeting is followed by a blank line. Every span repeats the
                                // size and line height so the letter text looks the same across
                                // all the spans.
                                txt.Span(snapAnrede + ",\n\n").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);

                                // The wording escalates by level: 1 suggests the invoice was
                                // overlooked, 2 asks for prompt payment, and any other level uses
                                // the final out-of-court wording.
                                if (invoice.ReminderLevel == 1)
                                {
                                    txt.Span(snapAnrede.Contains("Hallo") ? "sicher hast du es im Alltagstrubel nur übersehen. Die Rechnung " : "sicher haben Sie es im Alltagstrubel nur übersehen. Die Rechnung ").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(invoice.RechnungsNummer).SemiBold().FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span($" vom {invoice.RechnungsDatum:dd.MM.yyyy} ist laut meinen Unterlagen noch nicht vollständig beglichen worden.").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                }
                                else if (invoice.ReminderLevel == 2)
                                {
                                    txt.Span(snapAnrede.Contains("Hallo") ? "auf meine erste Erinnerung habe ich bedauerlicherweise noch keinen vollständigen Zahlungseingang feststellen können. Ich bitte dich, den offenen Betrag zur Rechnung " : "auf meine erste Erinnerung habe ich bedauerlicherweise noch keinen vollständigen Zahlungseingang feststellen können. Ich bitte Sie, den offenen Betrag zur Rechnung ").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(invoice.RechnungsNummer).SemiBold().FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(" nun zeitnah zu begleichen.").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                }
                                else
                                {
                                    txt.Span("trotz mehrfacher Zahlungserinnerungen konnte ich bisher keinen vollständigen Zahlungseingang für die Rechnung ").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(invoice.RechnungsNummer).SemiBold().FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(" verzeichnen. Dies ist nun meine letzte außergerichtliche Mahnung.").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                }
                            });

                            // The table is fixed at 380 pt wide with two equal columns. Cells fill
                            // left to right, so each label cell must be directly followed by its
                            // amount cell, or every later row shifts.
                            col.Item().PaddingTop(10, Unit.Point).Container().Width(380f, Unit.Point).Table(t =>
                            {
                                t.ColumnsDefinition(c => { c.RelativeColumn(); c.RelativeColumn(); });

                                t.Cell().PaddingBottom(4, Unit.Point).Text("Ursprünglicher Rechnungsbetrag:").FontSize(typo.BodySize + 0.5f).FontColor(colorTextMuted);
                                t.Cell().PaddingBottom(4, Unit.Point).AlignRight().Text($"{invoice.SummeBrutto:N2} €").FontSize(typo.BodySize + 0.5f).FontColor(colorTextMuted);

                                // The paid row appears only when something was paid. Its amount is
                                // shown with a leading minus to match the subtraction in the
                                // total.
                                if (invoice.BetragBezahlt > 0)
                                {
                                    t.Cell().PaddingBottom(4, Unit.Point).Text("Bereits erhalten:").FontSize(typo.BodySize + 0.5f).FontColor(colorTextMuted);
                                    t.Cell().PaddingBottom(4, Unit.Point).AlignRight().Text($"-{invoice.BetragBezahlt:N2} €").FontSize(typo.BodySize + 0.5f).FontColor(colorTextMuted);
                                }

                                // The fee row appears only when the fee computed above is
                                // positive, so a waived fee or a level below the threshold adds no
                                // row.
                                if (mahngebuehr > 0)
                                {
                                    t.Cell().PaddingBottom(4, Unit.Point).Text("Mahngebühren:").FontSize(typo.BodySize + 0.5f).FontColor(highlightColor);
                                    t.Cell().PaddingBottom(4, Unit.Point).AlignRight().Text($"+ {mahngebuehr:N2} €").FontSize(typo.BodySize + 0.5f).FontColor(highlightColor);
                                }

                                // The total row uses the subheading font, slightly enlarged, in
                                // the accent color that the preset may have changed.
                                t.Cell().PaddingTop(12, Unit.Point).Text("Noch offener Gesamtbetrag:").FontSize(typo.SubSize + 1.5f).SemiBold().FontFamily(typo.SubFont).FontColor(subOrDangerColor);
                                t.Cell().PaddingTop(12, Unit.Point).AlignRight().Text($"{offenerBetrag:N2} €").FontSize(typo.SubSize + 1.5f).SemiBold().FontFamily(typo.SubFont).FontColor(subOrDangerColor);
                            });

                            // The payment row puts the instruction text in a flexible item. A
                            // fixed 65 pt QR column is added after it only when an IBAN is
                            // available.
                            col.Item().PaddingTop(35, Unit.Point).Row(r =>
                            {
                                r.RelativeItem().Text(txt =>
                                {
                                    txt.Span(snapAnrede.Contains("Hallo") ? "Bitte überweise den noch offenen Betrag von " : "Bitte überweisen Sie den noch offenen Betrag von ").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span($"{offenerBetrag:N2} €").SemiBold().FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(" bis spätestens ").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    // The due date is today plus the practice's period in days,
                                    // with a minimum of one day. For example, 14 gives two weeks
                                    // from today, and 0 or a negative value gives tomorrow.
                                    txt.Span($"{DateTime.Today.AddDays(Math.Max(1, praxis.DunningFristTage)):dd.MM.yyyy}").SemiBold().FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(" auf das unten angegebene Konto.\n\n").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                    txt.Span(snapAnrede.Contains("Hallo") ? "Solltest du den Betrag in der Zwischenzeit bereits überwiesen haben, betrachte dieses Schreiben bitte als gegenstandslos." : "Sollten Sie den Betrag in der Zwischenzeit bereits überwiesen haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.").FontSize(typo.BodySize + 0.5f).LineHeight(1.4f);
                                });

                                if (!string.IsNullOrWhiteSpace(snapIban))
                                {
                                    try
                                    {
                                        // Spaces are removed from IBAN and BIC so the QR payload
                                        // carries them in compact form. An empty BIC stays as an
                                        // empty field line.
                                        string SIBAN = snapIban.Replace(" ", "");
                                        string SBIC = (snapBic ?? "").Replace(" ", "");
                                        // The beneficiary name uses the same owner-or-practice
                                        // fallback as the sender line. The name is cut to 70
                                        // characters and the reference to 140, so neither field
                                        // exceeds its limit.
                                        string SName = !string.IsNullOrWhiteSpace(snapInhaber) ? snapInhaber : snapPraxisName;
                                        if (SName.Length > 70) SName = SName.Substring(0, 70);
                                        // The invariant culture always uses a dot as the decimal
                                        // separator whatever the system locale, so 65 becomes
                                        // "65.00" and the amount line reads "EUR65.00".
                                        string SBetrag = offenerBetrag.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                                        string SVW = invoice.RechnungsNummer;
                                        if (SVW.Length > 140) SVW = SVW.Substring(0, 140);

                                        // Field layout of the EPC payment QR (GiroCode): service
                                        // tag, version 002, character set 1 (UTF-8), SCT, then
                                        // BIC, name, IBAN, amount, an empty purpose line, an empty
                                        // structured reference, the invoice number as free-text
                                        // remittance, and a final empty line. Each field must
                                        // stay on its own line, so adding or dropping a "\n"
                                        // shifts every following field.
                                        string rawGiroCodeString =
                                            "BCD\n" +
                                            "002\n" +
                                            "1\n" +
                                            "SCT\n" +
                                            SBIC + "\n" +
                                            SName + "\n" +
                                            SIBAN + "\n" +
                                            "EUR" + SBetrag + "\n" +
                                            "\n" +
                                            "\n" +
                                            SVW + "\n" +
                                            "\n";

                                        // ECC level M is used with forced UTF-8 encoding to match
                                        // the character set declared in the payload.
                                        using (var qrGenerator = new QRCoder.QRCodeGenerator())
                                        using (var qrCodeData = qrGenerator.CreateQrCode(rawGiroCodeString, QRCoder.QRCodeGenerator.ECCLevel.M, forceUtf8: true))
                                        using (var qrBitmap = new QRCoder.PngByteQRCode(qrCodeData)) 
                                        {
                                            // Draws 20 pixels per module including the quiet zone.
                                            // The image is then scaled down into the 65 pt column,
                                            // with a small caption below it.
                                            var qrBytes = qrBitmap.GetGraphic(20, drawQuietZones: true);
                                            r.ConstantItem(65, Unit.Point).AlignRight().Column(qrCol =>
                                            {
                                                qrCol.Item().Image(qrBytes);
                                                qrCol.Item().PaddingTop(2, Unit.Point).AlignCenter().Text("GiroCode scannen").FontSize(5).FontColor(colorTextMuted);
                                            });
                                        }
                                    }
                                    catch { }
                                }
                            });

                            // The closing is placed in the content column after the payment row,
                            // not in a page footer.
                            col.Item().PaddingTop(35, Unit.Point).Text("Viele Grüße,").FontSize(typo.BodySize + 0.5f).FontColor(typo.BodyColor);
                            
                            // The signature uses only the owner snapshot, with no fallback to the
                            // practice name, so an empty owner prints an empty line.
                            string bodySign = snapInhaber;
                            col.Item().PaddingTop(5, Unit.Point).Text(bodySign).FontSize(typo.SubSize).FontColor(typo.SubColor).FontFamily(typo.SubFont);

                        });
                    });
                });
                // Rendere die Mahnung-Datei in den Zielpfad
                document.GeneratePdf(outputPath);
            });
        }
    }
}

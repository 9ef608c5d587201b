/*
 * Builds one invoice-style PDF with QuestPDF from an invoice, its item rows and the practice
 * record, then writes it to one or two folders. GenerateInvoicePdf first works out the title text,
 * font, size and colours from the typography settings and the payment type (ResolveDocTitle,
 * ResolveTitleFont). It then lays out a page with a repeating footer, an address and metadata row,
 * the item table, a totals table, an optional cancellation block and a closing greeting. In a tax
 * export, when the tax and diagnosis conditions hold, diagnoses, item texts, extra notes and
 * cancellation reasons are replaced by dark "GESCHWÄRZT" bars. Finally it builds the folder and
 * file name from practice settings and calls SavePdf, which creates the folder and, if the file is
 * locked or access is denied, tries once more under a timestamped name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Item rows carry marker values in Ziffer: "TERMIN" or a single space marks an appointment
        /// heading, two spaces mark a diagnosis line, "ADD_BUTTON" rows are left out of the table,
        /// and "RABATT" rows are shown even when a tax export blacks out the other rows.
        /// kundennummer is used only when the invoice has no positive Snapshot_Kundennummer.
        /// </summary>
        public void GenerateInvoicePdf(InvoiceEntity invoice, List<InvoiceItemEntity> items, PraxisEntity praxis, string doctors, List<PatientEntity> allPatients, string bvid, bool isTaxExport = false, bool isPreview = false, int kundennummer = 0, System.Collections.Generic.Dictionary<string, string>? motds = null, string? defaultPdfEinleitung = null, string? defaultPdfSchlusstext = null)
        {
            // Street and postcode/city are read through InvoiceSnapshotHelper.GetSnapshotValue,
            // which gets the snapshot property's name, the practice's current value and motds. The
            // footer and the return address print these resolved strings instead of the praxis
            // fields.
            var snapStrasse = PraxismanagerV2.Helpers.InvoiceSnapshotHelper.GetSnapshotValue(invoice, nameof(invoice.Snapshot_Strasse), praxis.Strasse, motds);
            var snapPlzOrt = PraxismanagerV2.Helpers.InvoiceSnapshotHelper.GetSnapshotValue(invoice, nameof(invoice.Snapshot_PlzOrt), praxis.PlzOrt, motds);

            string titleFont = "Poppins"; 
            
            var typo = PraxismanagerV2.Helpers.TypographyHelper.LoadSettings();

            // DocumentTitle 2 or 3 forces a fixed title. Any other value takes the title from the
            // payment type. For example, DocumentTitle 1 with Zahlart "Barzahlung" gives "QUITTUNG
            // (BAR)".
            string docTitle = typo.DocumentTitle switch {
                2 => "RECHNUNG", 3 => "FORDERUNG",
                _ => ResolveDocTitle(invoice) 
            };
            // Each title gets its own font family. The next step can still replace it.
            titleFont = ResolveTitleFont(docTitle, typo);

            // OverrideDocType 1, 2 or 3 replaces the per-title font with a fixed family. Any other
            // value keeps it. For example, title "MAHNUNG" first resolves to "Oswald", and
            // OverrideDocType 1 then turns it into "Arial".
            titleFont = typo.OverrideDocType switch {
                1 => "Arial",
                2 => "Liberation Sans", 
                3 => "Poppins",
                _ => titleFont
            };

            // The title size depends only on Zahlart: 22 pt for "Storno", 20 pt for the receipt
            // types and "NACHBERECHNUNG", and 24 pt for everything else, including any unmatched
            // or null Zahlart.
            float configuredTitleSize = invoice.Zahlart switch {
                "Storno" => 22f,
                "PayPal" or "Barzahlung" or "EC-Zahlung" or "Bar" or "EC" or "NACHBERECHNUNG" => 20f,
                _ => 24f
            };
            float safeTitleSize = configuredTitleSize;
            var titleColor = Color.FromHex(typo.HeadingColor);

            var colorTextMain = Color.FromHex("#1A1A1A"); 
            var colorTextMuted = Color.FromHex("#555555"); 
            var colorLine = Color.FromHex("#E5E5E5"); 

            // This uses ?? only, so an empty but non-null invoice exemption text does not fall
            // back to the practice value here. The checks computed further down also treat a
            // whitespace-only text as missing.
            var isTaxableForColor = PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.IsTaxableMode(invoice.UmsatzsteuerBefreiung ?? praxis.UmsatzsteuerBefreiung ?? "");
            // Colour for appointment headings and the final total line. The corporate heading
            // colour is used when configured. Otherwise the colour is black in taxable mode and
            // #B91C1C for tax-exempt invoices.
            var subOrDangerColor = typo.SubHeaderUseCorporateColor ? Color.FromHex(typo.HeadingColor) : (isTaxableForColor ? Colors.Black : Color.FromHex("#B91C1C"));

            // Parse Snapshots from InvoiceEntity
            var snapKundennummer = invoice.Snapshot_Kundennummer > 0 ? invoice.Snapshot_Kundennummer : kundennummer;

            // QuestPDF needs a license type before it generates a document. This sets the
            // process-wide static setting on every call.
            QuestPDF.Settings.License = LicenseType.Community;

            // The composition callbacks run when the document is generated. As a result, each
            // SavePdf call below lays out the whole document again with the values captured here.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The page is A4, with all four margins taken from the typography settings in
                    // millimetres.
                    page.Size(PageSizes.A4);
                    // Add padding from typography margins mm config
                    page.Margin(typo.MarginMm, Unit.Millimetre);
                    
                    page.PageColor(Colors.White);

                    var colorTextBase = Color.FromHex(typo.FontColor);

                    // The page default is Arial at BodySize in FontColor. Most texts below
                    // override family, size or colour on their own spans.
                    page.DefaultTextStyle(x => x.FontFamily(Fonts.Arial).FontSize(typo.BodySize).FontColor(colorTextBase));

                    // 1. Header (Logo & PVS Header)
                    if (!string.IsNullOrEmpty(praxis.LogoPath) && File.Exists(praxis.LogoPath))
                    {
                        // Logo Watermark
                        page.Background().AlignCenter().AlignMiddle().Element(c => {
                            // The watermark is a 400 × 400 pt box centred on the page. It is added
                            // only when LogoPath is set and the file exists, so a missing logo
                            // file just leaves it out.
                            c.Width(400);
                            c.Height(400);
                            // FitArea scales the logo to fit inside the box while keeping its
                            // aspect ratio, and 0.05 opacity keeps it faint behind the content.
                            c.Image(praxis.LogoPath).WithOpacity(0.05f).FitArea();
                        });
                    }

                    // ---------------------------------------------------------
                    // KYOCERA-STYLE FOOTER (Rendered once per page, not per block)
                    // ---------------------------------------------------------
                    page.Footer().Element(footer =>
                    {
                        // The footer repeats on every page. It has three columns with relative
                        // widths 1 : 1 : 1.5. Every footer text uses FooterSize − 0.5 with a floor
                        // of 6 pt: FooterSize 8 gives 7.5, and FooterSize 6 gives 6.
                        footer.Column(col =>
                        {
                            col.Item().Column(innerCol =>
                            {
                                // An empty item with a thin top border and vertical padding draws
                                // the divider line above the footer text.
                                innerCol.Item().PaddingVertical(5).BorderTop(0.5f).BorderColor(colorLine);
                                
                                innerCol.Item().Row(row =>
                                {
                                    // Column 1: Praxis Info
                                    row.RelativeItem(1).Column(c =>
                                    {
                                        // The practice name line is always added. Every other line
                                        // in this column appears only when its value is non-empty.
                                        c.Item().Text(snapPraxisName).FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        if (!string.IsNullOrEmpty(snapInhaber)) 
                                            c.Item().Text(snapInhaber).FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        if (!string.IsNullOrEmpty(snapStrasse)) 
                                            c.Item().Text(snapStrasse).FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        if (!string.IsNullOrEmpty(snapPlzOrt)) 
                                            c.Item().Text(snapPlzOrt).FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        if (!string.IsNullOrEmpty(praxis.Telefon)) 
                                            c.Item().Text($"Tel: {praxis.Telefon}").FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                    });

                                    // Column 2: Bank & Tax
                                    row.RelativeItem(1).Column(c =>
                                    {
                                        if (!string.IsNullOrEmpty(snapIban)) c.Item().Text($"IBAN: {snapIban}").FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        if (!string.IsNullOrEmpty(snapBic)) c.Item().Text($"BIC: {snapBic}").FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        // The tax number takes priority. The VAT ID is printed
                                        // only when no Steuernummer is set, so the footer never
                                        // shows both.
                                        if (!string.IsNullOrEmpty(praxis.Steuernummer)) c.Item().Text($"St.-Nr.: {praxis.Steuernummer}").FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        else if (!string.IsNullOrEmpty(praxis.UstIdNr)) c.Item().Text($"USt-IdNr.: {praxis.UstIdNr}").FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                    });

                                    // Column 3: Additional Info & BVID
                                    row.RelativeItem(1.5f).Column(c =>
                                    {
                                        if (!string.IsNullOrEmpty(praxis.Email)) c.Item().Text(praxis.Email).FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        if (!string.IsNullOrEmpty(praxis.Webseite)) c.Item().Text(praxis.Webseite).FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        if (!string.IsNullOrEmpty(praxis.Kammer)) c.Item().Text(praxis.Kammer).FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        // The BVID line depends only on the bvid argument, not on
                                        // the practice record.
                                        if (!string.IsNullOrEmpty(bvid)) c.Item().Text($"BVID: {bvid}").FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        
                                        // Page Number
                                        c.Item().AlignRight().Text(text =>
                                        {
                                            // QuestPDF fills in the current page and total page
                                            // count at render time, giving text such as "2 / 3" on
                                            // each page.
                                            text.CurrentPageNumber().FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                            text.Span(" / ").FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                            text.TotalPages().FontSize(Math.Max(6, typo.FooterSize - 0.5f)).FontColor(Color.FromHex(typo.FooterColor)).FontFamily(typo.FooterFont);
                                        });
                                    });
                                });
                            });
                        });
                    });

                    // 2. Content 
                    page.Content().Column(col =>
                    {
                        // In a preview of a card payment with nothing recorded as paid, the full
                        // gross amount counts as paid, so the preview shows nothing outstanding.
                        // For example, SummeBrutto 120 with BetragBezahlt 0 gives a paid amount of
                        // 120 and 0 open. In all other cases BetragBezahlt is used unchanged.
                        var effectivePaidForPdf = isPreview && PraxismanagerV2.Helpers.InvoiceSnapshotHelper.IsCardPayment(invoice.Zahlart) && invoice.BetragBezahlt <= 0
                            ? invoice.SummeBrutto
                            : invoice.BetragBezahlt;
                        // The amount can be negative when more than the gross total was paid. It
                        // is printed as-is in the "Noch zu bezahlen" row.
                        decimal offenerBetrag = invoice.SummeBrutto - effectivePaidForPdf;

                        // This top row is at least 4.5 cm tall. The address takes a fixed 8.5 cm
                        // column on the left, and the metadata fills the remaining width aligned
                        // right.
                        col.Item().PaddingTop(0.2f, Unit.Centimetre).MinHeight(4.5f, Unit.Centimetre).Row(row =>
                        {
                            row.ConstantItem(8.5f, Unit.Centimetre).AlignTop().Column(addrCol => 
                            {
                                // RETURN ADDRESS (Rücksendeadresse im Schlüsselfenster)
                                var b = new System.Collections.Generic.List<string>();
                                // The sender line prefers the owner name and falls back to the
                                // practice name. Empty parts are skipped before joining.
                                var absender = !string.IsNullOrWhiteSpace(snapInhaber) ? snapInhaber : snapPraxisName;
                                if (!string.IsNullOrWhiteSpace(absender)) b.Add(absender);
                                if (!string.IsNullOrWhiteSpace(snapStrasse)) b.Add(snapStrasse);
                                if (!string.IsNullOrWhiteSpace(snapPlzOrt)) b.Add(snapPlzOrt);
                                // Parts are joined with " · ", so owner, street and city appear on
                                // one line, for example "A · B · C".
                                var absenderZeile = string.Join(" · ", b);
                                // The line is capped at 90 characters: a 95-character line becomes
                                // its first 87 characters plus "...", which is exactly 90.
                                if (absenderZeile.Length > 90) absenderZeile = absenderZeile.Substring(0, 87) + "...";

                                addrCol.Item().Row(absRow => {
                                    // The return address font is FooterSize − 2, clamped to 5–7.5
                                    // pt. FooterSize 8 gives 6, FooterSize 10 gives 7.5, and
                                    // FooterSize 6 gives 5.
                                    absRow.AutoItem().MaxWidth(8.5f, Unit.Centimetre).BorderBottom(0.25f).BorderColor(Color.FromHex("#999999")).PaddingBottom(1).Text(absenderZeile)
                                        .FontFamily(typo.FooterFont).FontSize(Math.Clamp(typo.FooterSize - 2f, 5f, 7.5f)).FontColor(Color.FromHex(typo.FooterColor));
                                });
                                    
                                // Recipient address block
                                addrCol.Item().PaddingTop(3).Text(txt =>
                                {
                                    // The recipient address is one span, so line breaks stored
                                    // inside EmpfaengerAnschrift become separate printed lines. It
                                    // is drawn 1.5 pt larger than body text.
                                    txt.Span(invoice.EmpfaengerAnschrift).FontSize(typo.BodySize + 1.5f).FontColor(Color.FromHex(typo.BodyColor)).FontFamily(typo.BodyFont).LineHeight(1.3f);
                                });
                            });

                            // Metadata
                            row.RelativeItem(1).AlignTop().AlignRight().Column(metaCol =>
                            {
                                metaCol.Item().AlignRight().PaddingBottom(4).Text(text =>
                                {
                                    text.Span(docTitle).FontSize(safeTitleSize).FontFamily(titleFont).FontColor(titleColor);
                                });
                                metaCol.Item().AlignRight().Text($"Nr. {invoice.RechnungsNummer}").FontSize(9).FontColor(colorTextMuted);
                                // The customer number line appears only when the snapshot number,
                                // or else the kundennummer argument, is greater than 0.
                                if (snapKundennummer > 0)
                                {
                                    metaCol.Item().AlignRight().Text($"Kunden-Nr.: {snapKundennummer}").FontSize(9).FontColor(colorTextMuted);
                                }

                                // The invoice's exemption text wins unless it is blank. Otherwise
                                // the practice's text is used, and otherwise an empty string, so
                                // the Contains checks below never see null.
                                var umSt = string.IsNullOrWhiteSpace(invoice.UmsatzsteuerBefreiung) ? (praxis.UmsatzsteuerBefreiung ?? "") : invoice.UmsatzsteuerBefreiung;
                                // This is true only when the invoice has no VAT, the text mentions
                                // none of "Kleinunternehmer", "§ 19", "§19" or "Keine" (ignoring
                                // case), and IsTaxableMode also returns false. An empty umSt with
                                // zero VAT passes the text checks, so the result then depends on
                                // IsTaxableMode.
                                bool isParagraph4Table = invoice.SummeMwSt == 0m && !umSt.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) && !umSt.Contains("§ 19", StringComparison.OrdinalIgnoreCase) && !umSt.Contains("§19", StringComparison.OrdinalIgnoreCase) && !umSt.Contains("Keine", StringComparison.OrdinalIgnoreCase) && !PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.IsTaxableMode(umSt);
                                // A diagnosis exists if the invoice has one or any two-space
                                // marker row carries text.
                                bool hasDiag = !string.IsNullOrWhiteSpace(invoice.Diagnose) || items.Any(i => i.Ziffer == "  " && !string.IsNullOrWhiteSpace(i.LeistungText));
                                // A row counts as a fee code when its trimmed Ziffer is digits,
                                // with an optional decimal part and one optional letter. "1",
                                // "20.4" and "17.2a" match. Marker rows, "RABATT" and text like
                                // "ABC" do not match.
                                bool hasCodes = items.Any(i => !string.IsNullOrWhiteSpace(i.Ziffer) && i.Ziffer != "TERMIN" && i.Ziffer != " " && i.Ziffer != "  " && i.Ziffer != "ADD_BUTTON" && !string.Equals(i.Ziffer, "RABATT", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(i.Ziffer.Trim(), @"^\d+(\.\d+)?[a-zA-Z]?$"));

                                // These flags must match the ones recomputed before the table. The
                                // header's redaction note and diagnosis bar then agree with what
                                // the table blacks out.
                                bool triggerRedact = isParagraph4Table || (invoice.SummeMwSt == 0m && (hasDiag || hasCodes));
                                // Diagnoses are blacked out in any tax export that has a
                                // diagnosis, even with VAT charged. For example, with SummeMwSt 19
                                // and a diagnosis set, redactTableDiag is true while the item rows
                                // stay readable.
                                bool redactTableDiag = isTaxExport && (triggerRedact || hasDiag);

                                // Bottom padding shrinks from 10 to 2 when the redaction note
                                // follows directly under the date.
                                metaCol.Item().PaddingBottom(redactTableDiag ? 2 : 10).AlignRight().Text($"Vom {invoice.RechnungsDatum:dd.MM.yyyy}").FontSize(9).FontColor(colorTextMuted);
                                
                                if (redactTableDiag)
                                {
                                    metaCol.Item().PaddingBottom(8).AlignRight().Text("Steuerberater-Beleg (geschwärzt gem. § 203 StGB / Art. 9 DSGVO)").FontSize(7.5f).FontColor(colorTextMuted).Italic();
                                }

                                // One overall treatment date is printed only when there are no
                                // appointment heading rows, because each heading carries its own
                                // date, and only when the invoice does not hide it.
                                if (!items.Any(i => i.Ziffer == "TERMIN" || i.Ziffer == " ") && !invoice.HideBehandlungsdatum)
                                {
                                    // The label wording follows the tax case: "Behandlungsdatum"
                                    // under the § 4 table and "Leistungsdatum" otherwise.
                                    var bgLabel = isParagraph4Table ? "Behandlungsdatum" : "Leistungsdatum";
                                    metaCol.Item().PaddingBottom(2).AlignRight().Text($"{bgLabel}: {invoice.BehandlungsDatum:dd.MM.yyyy}").FontSize(10).SemiBold().FontColor(colorTextMain);
                                    if (!string.IsNullOrWhiteSpace(invoice.Diagnose))
                                    {
                                        if (redactTableDiag)
                                        {
                                            metaCol.Item().PaddingBottom(4).AlignRight().Text(txt =>
                                            {
                                                txt.Span("Diagnose(n): ").Italic().FontSize(8.5f).FontColor(colorTextMuted);
                                                // Text colour equals background colour, so the word
                                                // "GESCHWÄRZT" renders as a solid dark bar.
                                                txt.Span("  GESCHWÄRZT  ").FontSize(8).FontColor("#262626").BackgroundColor("#262626");
                                            });
                                        }
                                        else
                                        {
                                            metaCol.Item().PaddingBottom(4).AlignRight().Text($"Diagnose(n): {invoice.Diagnose}").FontSize(8.5f).Italic().FontColor(colorTextMuted);
                                        }
                                    }
                                }
                                
                                // The service recipient is listed only when a name is set and that
                                // exact, case-sensitive name does not already appear in the
                                // address block.
                                if (!string.IsNullOrWhiteSpace(invoice.LeistungsempfaengerName) && !invoice.EmpfaengerAnschrift.Contains(invoice.LeistungsempfaengerName))
                                {
                                    metaCol.Item().PaddingTop(4).AlignRight().Text("Leistungsempfänger/in:").FontSize(8).Italic().FontColor(colorTextMuted);
                                    metaCol.Item().AlignRight().Text(invoice.LeistungsempfaengerName).FontSize(10).SemiBold().FontColor(colorTextMain);
                                }

                                // The role block is skipped when hiding is set, when no document
                                // name is stored, or when the name is "System Admin" in any
                                // casing.
                                if (!invoice.Snapshot_HideDocumentRole && !string.IsNullOrWhiteSpace(invoice.Snapshot_DocumentName) && !string.Equals(invoice.Snapshot_DocumentName, "System Admin", StringComparison.OrdinalIgnoreCase))
                                {
                                    var roleLabel = invoice.Snapshot_DocumentRole ?? "Behandler";
                                    // A stored role such as "System.Windows.Controls.ComboBoxItem:
                                    // Behandler" is reduced to "Behandler". A null role prints
                                    // "Behandler".
                                    if (roleLabel.Contains("ComboBoxItem:"))
                                    {
                                        roleLabel = roleLabel.Replace("System.Windows.Controls.ComboBoxItem:", "").Trim();
                                    }
                                    metaCol.Item().PaddingTop(4).AlignRight().Text($"{roleLabel}:").FontSize(8).Italic().FontColor(colorTextMuted);
                                    metaCol.Item().AlignRight().Text(invoice.Snapshot_DocumentName).FontSize(10).SemiBold().FontColor(colorTextMain);
                                }
                            });
                        });


                        // Determine Paragraph 4 ("Anwendung der Tabelle nach § 4 GebüH")
                        var umSt = string.IsNullOrWhiteSpace(invoice.UmsatzsteuerBefreiung) ? (praxis.UmsatzsteuerBefreiung ?? "") : invoice.UmsatzsteuerBefreiung;
                        // These tax and diagnosis flags are recomputed in this scope with the same
                        // rules as in the metadata column, and they control redaction in the
                        // table, the extra note and the cancellation block.
                        bool isParagraph4Table = invoice.SummeMwSt == 0m && !umSt.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) && !umSt.Contains("§ 19", StringComparison.OrdinalIgnoreCase) && !umSt.Contains("§19", StringComparison.OrdinalIgnoreCase) && !umSt.Contains("Keine", StringComparison.OrdinalIgnoreCase) && !PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.IsTaxableMode(umSt);
                        bool hasDiag = !string.IsNullOrWhiteSpace(invoice.Diagnose) || items.Any(i => i.Ziffer == "  " && !string.IsNullOrWhiteSpace(i.LeistungText));
                        bool hasCodes = items.Any(i => !string.IsNullOrWhiteSpace(i.Ziffer) && i.Ziffer != "TERMIN" && i.Ziffer != " " && i.Ziffer != "  " && i.Ziffer != "ADD_BUTTON" && !string.Equals(i.Ziffer, "RABATT", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(i.Ziffer.Trim(), @"^\d+(\.\d+)?[a-zA-Z]?$"));

                        bool triggerRedact = isParagraph4Table || (invoice.SummeMwSt == 0m && (hasDiag || hasCodes));
                        // Item rows, the extra note and the cancellation reason are blacked out
                        // only in a tax export with no VAT and either the § 4 case, a diagnosis or
                        // fee codes.
                        bool redactTableItems = isTaxExport && triggerRedact;
                        bool redactTableDiag = isTaxExport && (triggerRedact || hasDiag);

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Widths are in points. The text column takes whatever the five
                                // fixed columns (250 pt together) leave over.
                                columns.ConstantColumn(40); // Ziffer
                                columns.RelativeColumn();    // Leistung
                                columns.ConstantColumn(40);  // Anz
                                columns.ConstantColumn(40);  // Faktor
                                columns.ConstantColumn(60);  // Einzel
                                columns.ConstantColumn(70);  // Gesamt
                            });

                            // QuestPDF repeats the table header on every page the table runs onto.
                            table.Header(h =>
                            {
                                h.Cell().BorderBottom(1).BorderColor(colorTextMuted).PaddingBottom(3).Text("Ziffer").SemiBold().FontColor(colorTextMuted).FontSize(7.5f);
                                h.Cell().BorderBottom(1).BorderColor(colorTextMuted).PaddingBottom(3).Text("Leistung").SemiBold().FontColor(colorTextMuted).FontSize(7.5f);
                                h.Cell().BorderBottom(1).BorderColor(colorTextMuted).PaddingBottom(3).AlignRight().Text("Anz.").SemiBold().FontColor(colorTextMuted).FontSize(7.5f);
                                h.Cell().BorderBottom(1).BorderColor(colorTextMuted).PaddingBottom(3).AlignRight().Text("Faktor").SemiBold().FontColor(colorTextMuted).FontSize(7.5f);
                                h.Cell().BorderBottom(1).BorderColor(colorTextMuted).PaddingBottom(3).AlignRight().Text("Einzel").SemiBold().FontColor(colorTextMuted).FontSize(7.5f);
                                h.Cell().BorderBottom(1).BorderColor(colorTextMuted).PaddingBottom(3).AlignRight().Text("Gesamt").SemiBold().FontColor(colorTextMuted).FontSize(7.5f);
                            });

                            // Filter items to avoid showing the ADD_BUTTON in the PDF
                            var printItems = items.Where(i => i.Ziffer != "ADD_BUTTON").ToList();

                            // Each row falls into one of three cases: an appointment heading, a
                            // diagnosis line, or a priced position.
                            for (int i = 0; i < printItems.Count; i++)
                            {
                                var item = printItems[i];
                                
                                // Heading rows span all six columns and show only text, with no
                                // amounts.
                                if (item.Ziffer == "TERMIN" || item.Ziffer == " ")
                                {
                                    var displayText = item.LeistungText ?? "";
                                    // The wording is swapped to suit the tax case. Outside the § 4
                                    // table, "Behandlung vom X" becomes "Termin vom X". Under it,
                                    // "Termin vom X" becomes "Behandlung vom X". Other texts stay
                                    // unchanged.
                                    if (!isParagraph4Table && displayText.StartsWith("Behandlung vom ", StringComparison.OrdinalIgnoreCase))
                                    {
                                        displayText = "Termin vom " + displayText.Substring("Behandlung vom ".Length).Trim();
                                    }
                                    else if (isParagraph4Table && displayText.StartsWith("Termin vom ", StringComparison.OrdinalIgnoreCase))
                                    {
                                        displayText = "Behandlung vom " + displayText.Substring("Termin vom ".Length).Trim();
                                    }

                                    if (redactTableItems)
                                    {
                                        // In a redacted export only the first dd.MM.yyyy date in
                                        // the text survives and the rest is dropped. With no date
                                        // the heading is just "Behandlungstermin".
                                        var dateMatch = Regex.Match(displayText, @"\b\d{2}\.\d{2}\.\d{4}\b");
                                        displayText = dateMatch.Success ? $"Behandlungstermin vom {dateMatch.Value}" : "Behandlungstermin";
                                    }

                                    // The heading is underlined and coloured with
                                    // subOrDangerColor, at SubSize − 1 in the sub-header font.
                                    table.Cell().ColumnSpan(6).PaddingTop(8).PaddingBottom(2).BorderBottom(1).BorderColor(subOrDangerColor)
                                        .Text(displayText).SemiBold().FontSize(typo.SubSize - 1f).FontFamily(typo.SubFont).FontColor(subOrDangerColor);
                                }
                                else if (item.Ziffer == "  ")
                                {
                                    // Diagnosis rows span all six columns, and their text is
                                    // either shown in muted italics or replaced by a bar.
                                    if (redactTableDiag)
                                    {
                                        table.Cell().ColumnSpan(6).PaddingTop(2).PaddingBottom(2).Text(txt =>
                                        {
                                            txt.Span("Diagnose(n): ").Italic().FontSize(8).FontColor(colorTextMuted);
                                            txt.Span("  GESCHWÄRZT  ").FontSize(7.5f).FontColor("#262626").BackgroundColor("#262626");
                                        });
                                    }
                                    else
                                    {
                                        table.Cell().ColumnSpan(6).PaddingTop(2).PaddingBottom(2).Text(item.LeistungText).Italic().FontSize(8).FontColor(colorTextMuted);
                                    }
                                }
                                else
                                {
                                    // A factor of 0 counts as 1, both in the amount and in the
                                    // printed factor column.
                                    decimal fKalk = item.Faktor == 0m ? 1m : item.Faktor;
                                    // The row amount is rounded to cents with midpoints away from
                                    // zero. For example, 12.34 × 3 × 2.3 = 85.146 becomes 85.15.
                                    // The totals sum below uses the same formula so it matches the
                                    // printed rows.
                                    decimal posBetrag = Math.Round(item.Einzelpreis * item.Menge * fKalk, 2, MidpointRounding.AwayFromZero);

                                    // Any "[GebüH]" tag and the whitespace around it are removed
                                    // from the description, ignoring case.
                                    var cleanedLeistungText = Regex.Replace(item.LeistungText ?? "", @"\s*\[GebüH\]\s*", "", RegexOptions.IgnoreCase).Trim();

                                    // Both branches must add exactly two cells, code and
                                    // description, so the four amount cells that follow fill the
                                    // row. Only these two cells are blacked out, and quantity,
                                    // factor and prices stay visible.
                                    if (redactTableItems && !string.Equals(item.Ziffer, "RABATT", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Anonymized Row (except RABATT)
                                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).PaddingRight(5).Text(txt => {
                                            txt.Span(" ██ ").FontSize(7.5f).FontColor("#262626").BackgroundColor("#262626");
                                        });
                                        
                                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).PaddingRight(5).Text(txt => {
                                            txt.Span("  GESCHWÄRZT  ").FontSize(7.5f).FontColor("#262626").BackgroundColor("#262626");
                                            txt.Span("  Heilkundliche Behandlung").Italic().FontSize(8).FontColor(colorTextMuted);
                                        });
                                    }
                                    else
                                    {
                                        // REGULAR INVOICE (OR RABATT IN EXPORT): Show real details
                                        float bodyFontSize = Math.Max(7, typo.BodySize - 0.5f);
                                        // The font size for code and description is BodySize −
                                        // 0.5, with a floor of 7 pt.
                                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).PaddingRight(5).Text(item.Ziffer).FontSize(bodyFontSize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor);
                                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).PaddingRight(5).Text(cleanedLeistungText).FontSize(bodyFontSize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor);
                                    }

                                    float smallBodyFontSize = Math.Max(7, typo.BodySize - 0.5f);

                                    // Quantity prints without trailing zeros, so 1 becomes "1" and
                                    // 1.5 becomes "1.5". The factor always has two decimals.
                                    // Prices use N2 in the current culture.
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).PaddingRight(5).AlignRight().Text(item.Menge.ToString("0.##")).FontSize(smallBodyFontSize).FontColor(colorTextMuted);
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).PaddingRight(5).AlignRight().Text(fKalk.ToString("0.00")).FontSize(smallBodyFontSize).FontColor(colorTextMuted);
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).PaddingRight(5).AlignRight().Text($"{item.Einzelpreis:N2} €").FontSize(smallBodyFontSize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor);
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text($"{posBetrag:N2} €").FontSize(smallBodyFontSize + 0.5f).FontFamily(typo.BodyFont).FontColor(typo.BodyColor).SemiBold();
                                }
                            }
                        });

                        // 6. Totals
                        if (!string.IsNullOrWhiteSpace(invoice.ZusatzText))
                        {
                            // The extra note is blacked out under the same condition as the item
                            // rows.
                            if (redactTableItems)
                            {
                                col.Item().PaddingTop(12).Text(txt => {
                                    txt.Span("Zusatzhinweis: ").FontSize(8).FontColor(colorTextMuted);
                                    txt.Span("  GESCHWÄRZT  ").FontSize(7.5f).FontColor("#262626").BackgroundColor("#262626");
                                });
                            }
                            else
                            {
                                col.Item().PaddingTop(12).Text(invoice.ZusatzText).FontSize(Math.Max(7.5f, typo.BodySize - 0.5f)).FontColor(colorTextMuted).LineHeight(1.3f);
                            }
                        }

                        // The totals table is 240 pt wide, right-aligned, with two equal columns
                        // for label and amount.
                        col.Item().PaddingTop(15).AlignRight().Container().Width(240).Table(t => 
                        {
                            t.ColumnsDefinition(c => { c.RelativeColumn(); c.RelativeColumn(); });

                            // The subtotal includes every priced row, "RABATT" rows among them,
                            // and skips the heading, diagnosis and "ADD_BUTTON" rows.
                            decimal summePositionen = items.Where(x => x.Ziffer != "TERMIN" && x.Ziffer != " " && x.Ziffer != "  " && x.Ziffer != "ADD_BUTTON").Sum(x => Math.Round(x.Einzelpreis * x.Menge * (x.Faktor == 0m ? 1m : x.Faktor), 2, MidpointRounding.AwayFromZero));

                            // Global rabatt deduction in summary
                            if (invoice.RabattWert > 0m)
                            {
                                // A percentage discount applies to the absolute subtotal. For
                                // example, a subtotal of 200 at 10 % gives 20.00, printed "-20,00
                                // €". For a negative subtotal the sign becomes "+". Printed Netto,
                                // MwSt and Brutto still come from the invoice's stored sums.
                                decimal rabattAbs = Math.Round(invoice.IsRabattProzent ? Math.Abs(summePositionen) * (invoice.RabattWert / 100m) : invoice.RabattWert, 2, MidpointRounding.AwayFromZero);
                                var sign = summePositionen < 0 ? "+" : "-";
                                var rabattLabel = invoice.IsRabattProzent ? $"Rabatt ({invoice.RabattWert:0.##} %):" : "Rabatt:";

                                t.Cell().PaddingBottom(2).Text("Zwischensumme:").FontSize(9).FontColor(colorTextMuted);
                                t.Cell().PaddingBottom(2).AlignRight().Text($"{summePositionen:N2} €").FontSize(9).FontColor(colorTextMuted);

                                t.Cell().PaddingBottom(5).Text(rabattLabel).FontSize(9).FontColor(Colors.Red.Darken2);
                                t.Cell().PaddingBottom(5).AlignRight().Text($"{sign}{rabattAbs:N2} €").FontSize(9).FontColor(Colors.Red.Darken2);
                            }

                            var umSt = string.IsNullOrWhiteSpace(invoice.UmsatzsteuerBefreiung) ? (praxis.UmsatzsteuerBefreiung ?? "") : invoice.UmsatzsteuerBefreiung;
                            // VAT rows are shown whenever VAT was charged, even if the exemption
                            // text says otherwise.
                            bool isTaxable = invoice.SummeMwSt != 0m || PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.IsTaxableMode(umSt);

                            if (isTaxable)
                            {
                                // Calculate Tax Rate percentage
                                decimal taxRate = invoice.SummeNetto != 0m && invoice.SummeMwSt != 0m 
                                    ? Math.Round(Math.Abs(invoice.SummeMwSt / invoice.SummeNetto) * 100m, 0, MidpointRounding.AwayFromZero) 
                                    : PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.ResolveTaxRate(umSt) * 100m;
                                
                                // A resolved rate of zero or below is shown as 19 %.
                                if (taxRate <= 0) taxRate = 19m;

                                t.Cell().PaddingBottom(2).Text("Netto:").FontSize(9).FontColor(colorTextMuted);
                                t.Cell().PaddingBottom(2).AlignRight().Text($"{invoice.SummeNetto:N2} €").FontSize(9).FontColor(colorTextMuted);

                                t.Cell().Text($"zzgl. {taxRate:0.##}% MwSt:").FontSize(9).FontColor(colorTextMuted);
                                t.Cell().AlignRight().Text($"{invoice.SummeMwSt:N2} €").FontSize(9).FontColor(colorTextMuted);
                            }
                            else
                            {
                                // Kleinunternehmer or tax-free / heilpraxis wording in place of 'Netto' row
                                var mwStHinweisText = umSt.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) || 
                                                      umSt.Contains("§ 19", StringComparison.OrdinalIgnoreCase) ||
                                                      umSt.Contains("§19", StringComparison.OrdinalIgnoreCase)
                                    ? "Kein Ausweis von Umsatzsteuer, da Kleinunternehmer gem. § 19 UStG"
                                    : "Umsatzsteuerfrei aufgrund heilkundlicher Tätigkeit gem. § 4 Nr. 14 UStG";
                                
                                t.Cell().ColumnSpan(2).PaddingBottom(5).Text(mwStHinweisText).Italic().FontSize(7.5f).FontColor(colorTextMuted);
                            }

                            // Only the label changes with the tax case. The amount is always
                            // SummeBrutto.
                            var gesamtbetragLabel = isTaxable ? "Bruttobetrag:" : "Gesamtbetrag:";
                            t.Cell().PaddingTop(8).Text(gesamtbetragLabel).FontSize(typo.SubSize + 1f).FontFamily(typo.SubFont).FontColor(subOrDangerColor).SemiBold();
                            t.Cell().PaddingTop(8).AlignRight().Text($"{invoice.SummeBrutto:N2} €").FontSize(typo.SubSize + 1f).FontFamily(typo.SubFont).FontColor(subOrDangerColor).SemiBold();

                            // Cancellation documents show no payment rows. They get the
                            // cancellation block further down instead.
                            if (invoice.Zahlart != "Storno")
                            {
                                t.Cell().PaddingTop(10).Text("Zahlungsart:").FontSize(8.5f).FontColor(colorTextMuted);
                                t.Cell().PaddingTop(10).AlignRight().Text(invoice.Zahlart).FontSize(8.5f).FontColor(colorTextMuted);

                                // "Bereits erhalten" shows the effective paid amount minus
                                // credited amounts, with a floor of 0. For example, paid 100 and
                                // credited 30 gives 70.
                                t.Cell().PaddingTop(2).Text("Bereits erhalten:").FontSize(8.5f).FontColor(colorTextMuted);
                                
                                // Display net paid by subtracting credited accumulated amounts
                                decimal netPaid = Math.Max(0, effectivePaidForPdf - invoice.GetCreditedAmount());
                                t.Cell().PaddingTop(2).AlignRight().Text($"{netPaid:N2} €").FontSize(8.5f).FontColor(colorTextMuted);

                                // The credited row appears only when GetCreditedAmount returns
                                // more than 0.
                                if (invoice.GetCreditedAmount() > 0)
                                {
                                    t.Cell().PaddingTop(2).Text("Gutgeschrieben / Erlassen:").FontSize(8.5f).FontColor(colorTextMuted);
                                    t.Cell().PaddingTop(2).AlignRight().Text($"{invoice.GetCreditedAmount():N2} €").FontSize(8.5f).FontColor(colorTextMuted);
                                }
                                
                                // The open amount is the earlier gross-minus-paid value.
                                t.Cell().PaddingTop(4).Text("Noch zu bezahlen:").FontSize(9.5f).SemiBold();
                                t.Cell().PaddingTop(4).AlignRight().Text($"{offenerBetrag:N2} €").FontSize(9.5f).SemiBold();
                            }
                        });

                        // 7. Footer Block (Info / Bank Details)
                        
                        // GUTSCHRIFT / CREDIT BLOCK
                        if (invoice.Zahlart == "Storno")
                        {
                            // Cancellation Block / Reason in Red
                            var reasonText = invoice.CancellationReason ?? string.Empty;
                            // The order of the checks matters. The two specific "Gutschrift (...)"
                            // prefixes are tested before plain "Gutschrift", which would also
                            // match them. Any reason not starting with "Gutschrift", including an
                            // empty one, gets the cancellation-invoice wording.
                            string stornoLabel = reasonText.StartsWith("Gutschrift (Teilerstattung)", StringComparison.OrdinalIgnoreCase)
                                ? "Diese Gutschrift korrigiert die ursprüngliche Rechnung anteilig; der überzahlte Betrag wird erstattet."
                                : reasonText.StartsWith("Gutschrift (anteilig)", StringComparison.OrdinalIgnoreCase)
                                    ? "Diese Gutschrift korrigiert die ursprüngliche Rechnung anteilig und reduziert den offenen Rechnungsbetrag entsprechend."
                                    : reasonText.StartsWith("Gutschrift", StringComparison.OrdinalIgnoreCase)
                                        ? "Diese Gutschrift korrigiert die ursprüngliche Rechnung um den nicht beglichenen Restbetrag."
                                        : "Dies ist eine Stornorechnung zur buchhalterischen Aufhebung der ursprünglichen Forderung.";

                            // The label is printed in dark red, 35 pt below the totals.
                            col.Item().PaddingTop(35).Text(stornoLabel).FontSize(9).SemiBold().FontColor("#C62828");
                            
                            string cancellationText = invoice.CancellationReason ?? "";
                            // In a redacted export only the reason is hidden. Text before "Grund:"
                            // is kept, so "Storno zu R-1 Grund: xyz" prints "Storno zu R-1 Grund:
                            // " followed by a bar.
                            if (redactTableItems && !string.IsNullOrWhiteSpace(cancellationText))
                            {
                                int reasonIdx = cancellationText.IndexOf("Grund:", StringComparison.OrdinalIgnoreCase);
                                // When there is no "Grund:" marker, texts starting with Storno,
                                // Gegenbuchung, Gutschrift or GoBD are printed in full, and
                                // anything else is replaced by "Grund:" and a bar.
                                if (reasonIdx >= 0)
                                {
                                    string prefixPart = cancellationText.Substring(0, reasonIdx).Trim();
                                    col.Item().PaddingTop(3).Text(txt => {
                                        if (!string.IsNullOrEmpty(prefixPart)) {
                                            txt.Span(prefixPart + " Grund: ").FontSize(8.5f).FontColor(colorTextMuted);
                                        } else {
                                            txt.Span("Grund: ").FontSize(8.5f).FontColor(colorTextMuted);
                                        }
                                        txt.Span("  GESCHWÄRZT  ").FontSize(7.5f).FontColor("#262626").BackgroundColor("#262626");
                                    });
                                }
                                else if (cancellationText.StartsWith("Storno", StringComparison.OrdinalIgnoreCase) || cancellationText.StartsWith("Gegenbuchung", StringComparison.OrdinalIgnoreCase) || cancellationText.StartsWith("Gutschrift", StringComparison.OrdinalIgnoreCase) || cancellationText.StartsWith("GoBD", StringComparison.OrdinalIgnoreCase))
                                {
                                    col.Item().PaddingTop(3).Text(cancellationText).FontSize(8.5f).FontColor(colorTextMuted);
                                }
                                else
                                {
                                    col.Item().PaddingTop(3).Text(txt => {
                                        txt.Span("Grund: ").FontSize(8.5f).FontColor(colorTextMuted);
                                        txt.Span("  GESCHWÄRZT  ").FontSize(7.5f).FontColor("#262626").BackgroundColor("#262626");
                                    });
                                }
                            }
                            else
                            {
                                // Outside a redacted export the full reason is printed, including
                                // an empty one.
                                col.Item().PaddingTop(3).Text(cancellationText).FontSize(8.5f).FontColor(colorTextMuted);
                            }
                        }

                        // The greeting appears on every document type, followed by the owner name
                        // in the sub-header style.
                        col.Item().PaddingTop(35).Text("Viele Grüße,").FontSize(typo.BodySize + 0.5f).FontColor(typo.BodyColor);
                        var snapGruss = snapInhaber;
                        col.Item().PaddingTop(5).Text(snapGruss).FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    });
                });
            });

            // The export folder comes from the practice's DATEV path through FolderHelper. Its
            // "Belegablage" subfolder is created up front, because final documents also get a copy
            // there.
            var drop = PraxismanagerV2.Helpers.FolderHelper.GetConfiguredOrDefault(praxis.DatevExportPfad);
            string datevBeleg = Path.Combine(drop, "Belegablage");
            if (!Directory.Exists(datevBeleg)) {
                Directory.CreateDirectory(datevBeleg);
            }

            // Paid payment types and cancellations get " (bezahlt)" in the copy saved to the
            // patient folder.
            string suffix = invoice.Zahlart switch
            {
                "PayPal" or "Barzahlung" or "EC-Zahlung" or "Storno" => " (bezahlt)",
                _ => ""
            };

            // Each invalid file-name character is replaced by splitting on it and joining with
            // "_", so "A/B" becomes "A_B".
            string safeP(string s) => string.Join("_", s.Split(Path.GetInvalidFileNameChars()));
            var pnam = safeP(invoice.EmpfaengerName);
            // A blank recipient name becomes "Unbekannt", so file and folder names never start
            // with an empty part.
            if (string.IsNullOrWhiteSpace(pnam)) {
                pnam = "Unbekannt";
            }
            
            var datum = invoice.RechnungsDatum.ToString("yyyy-MM-dd");
            // Patient copies go to PdfDefaultPath when it is set, and otherwise to the DATEV
            // export folder itself.
            string singlePatDir = string.IsNullOrEmpty(praxis.PdfDefaultPath)
                ? drop
                : PraxismanagerV2.Helpers.FolderHelper.GetConfiguredOrDefault(praxis.PdfDefaultPath);
                
            // With "perPatient" each patient gets a subfolder "{num}_{name}". num is the formatted
            // or plain PatientId, and "Unbekannt" when that is blank.
            if (praxis.PdfFolderStructure == "perPatient") {
                var num = !string.IsNullOrEmpty(praxis.PdfCustomerNumberFormat) 
                    ? PraxismanagerV2.Helpers.PdfPathHelper.FormatCustomerNumber(praxis.PdfCustomerNumberFormat, invoice.PatientId)
                    : invoice.PatientId.ToString();
                
                if (string.IsNullOrWhiteSpace(num)) {
                    num = "Unbekannt";
                }
                singlePatDir = Path.Combine(singlePatDir, PraxismanagerV2.Helpers.FolderHelper.GetCleanName($"{num}_{pnam}"));
            }

            // With "nameDatum" the name is built from the invoice date and recipient:
            // "{year}_{MM-DD}_{name}" for "dateSurname", otherwise "{name}_{year}_{MM-DD}". Only
            // export and preview names add the invoice number.
            if (praxis.PdfFileNamingConvention == "nameDatum") {
                var year = invoice.RechnungsDatum.Year;
                var monthDay = $"{invoice.RechnungsDatum.Month:D2}-{invoice.RechnungsDatum.Day:D2}";
                var baseName = praxis.PdfFileNameOrder == "dateSurname" ? $"{year}_{monthDay}_{pnam}" : $"{pnam}_{year}_{monthDay}";
                var baseNameNum = praxis.PdfFileNameOrder == "dateSurname" ? $"{year}_{monthDay}_{pnam}_{invoice.RechnungsNummer}" : $"{pnam}_{year}_{monthDay}_{invoice.RechnungsNummer}";
                
                // The save targets depend on the case. A tax export writes one "_tax" file to the
                // patient folder. A preview writes one file there. A paid or cancelled document
                // writes the suffixed patient copy plus an unsuffixed copy in Belegablage. Any
                // other document writes the same name to both folders.
                if (isTaxExport)
                { SavePdf(document, singlePatDir, $"{baseNameNum}{suffix}_tax.pdf"); }
                else if (isPreview)
                { SavePdf(document, singlePatDir, $"{baseNameNum}{suffix}.pdf"); }
                else if (!string.IsNullOrEmpty(suffix))
                {
                    Console.WriteLine($"[PdfGenerationService] Generating single PDF for {suffix}: {baseName}{suffix}.pdf");
                    SavePdf(document, singlePatDir, $"{baseName}{suffix}.pdf");
                    SavePdf(document, datevBeleg, $"{baseName}.pdf");
                    Console.WriteLine($"[PdfGenerationService] Saved base copy for {suffix}: {baseName}.pdf");
                }
                else
                {
                    SavePdf(document, singlePatDir, $"{baseName}.pdf");
                    SavePdf(document, datevBeleg, $"{baseName}.pdf");
                }
            }
            else {
                // Invoice number "TEST" gets "TEST_" plus 8 hex characters of a new GUID, so each
                // test run writes a new file.
                string fileNameBase = invoice.RechnungsNummer == "TEST" ? ("TEST_" + Guid.NewGuid().ToString("N").Substring(0, 8)) : invoice.RechnungsNummer;
                if (isTaxExport)
                { SavePdf(document, singlePatDir, $"{fileNameBase}{suffix}_tax.pdf"); }
                else if (isPreview)
                { SavePdf(document, singlePatDir, $"{fileNameBase}{suffix}.pdf"); }
                else if (!string.IsNullOrEmpty(suffix))
                {
                    Console.WriteLine($"[PdfGenerationService] Generating single PDF for {suffix}: {invoice.RechnungsNummer}{suffix}.pdf");
                    SavePdf(document, singlePatDir, $"{invoice.RechnungsNummer}{suffix}.pdf");
                    SavePdf(document, datevBeleg, $"{invoice.RechnungsNummer}.pdf");
                    Console.WriteLine($"[PdfGenerationService] Saved base copy for {suffix}: {invoice.RechnungsNummer}.pdf");
                }
                else
                {
                    SavePdf(document, singlePatDir, $"{fileNameBase}.pdf");
                    SavePdf(document, datevBeleg, $"{fileNameBase}.pdf");
                }
            }
        }

        /// <summary>
        /// Zahlart is mapped to the printed title. A cancellation becomes "GUTSCHRIFT" only when
        /// the reason starts with "Gutschrift" (case-sensitive), and otherwise "STORNORECHNUNG". An
        /// unknown Zahlart is uppercased, so "Ratenzahlung" gives "RATENZAHLUNG". A null or empty
        /// Zahlart gives "RECHNUNG".
        /// </summary>
        private string ResolveDocTitle(InvoiceEntity invoice)
        {
            return invoice.Zahlart switch {
                "Angebot" => "ANGEBOT",
                "Mahnung" => "MAHNUNG",
                "Forderung" => "FORDERUNG",
                "Storno" => invoice.CancellationReason?.StartsWith("Gutschrift") == true ? "GUTSCHRIFT" : "STORNORECHNUNG",
                "PayPal" => "RECHNUNG",
                "Überweisung" => "RECHNUNG",
                "Rechnung" => "RECHNUNG",
                "NACHBERECHNUNG" => "NACHBERECHNUNG",
                "ZAHLUNGSAUSGLEICH" => "ZAHLUNGSAUSGLEICH",
                "Barzahlung" => "QUITTUNG (BAR)",
                "Bar" => "QUITTUNG (BAR)",
                "EC-Zahlung" => "QUITTUNG (EC-ZAHLUNG)",
                "EC" => "QUITTUNG (EC)",
                _ => !string.IsNullOrEmpty(invoice.Zahlart) ? invoice.Zahlart.ToUpper() : "RECHNUNG"
            };
        }

        /// <summary>
        /// Each known title maps to a fixed font family. Any other title, such as an uppercased
        /// custom Zahlart, uses the configured heading font, or "Arial" when that is null.
        /// </summary>
        private string ResolveTitleFont(string docTitle, PraxismanagerV2.Core.Models.PdfTypographySettings typo)
        {
            return docTitle switch {
                "RECHNUNG" => "Roboto", 
                "ANGEBOT" => "Playfair Display SC", 
                "MAHNUNG" => "Oswald", 
                "STORNORECHNUNG" or "GUTSCHRIFT" => "Merriweather Sans", 
                "FORDERUNG" or "NACHBERECHNUNG" or "ZAHLUNGSAUSGLEICH" => "Arial Narrow", 
                "RECIBO" or "QUITTUNG (BAR)" or "QUITTUNG (EC)" or "QUITTUNG (EC-ZAHLUNG)" => "Signika", 
                _ => typo.HeadingFont ?? "Arial"
            };
        }

        /// <summary>
        /// This creates the target folder and makes at most two generation attempts. Every failure
        /// is logged and rethrown to the caller, so a failed patient copy stops GenerateInvoicePdf
        /// before the Belegablage copy is written.
        /// </summary>
        private void SavePdf(Document document, string outputDir, string fileName)
        {
            try
            {
                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                string fileNameBase = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);
                string path = Path.Combine(outputDir, fileName);

                int attempt = 0;
                bool saved = false;
                while (attempt < 2 && !saved)
                {
                    try
                    {
                        document.GeneratePdf(path);
                        saved = true;
                        Console.WriteLine($"[PdfGenerationService] PDF generated successfully at: {path}");
                    }
                    catch (Exception ioEx)
                    {
                        attempt++;
                        Console.WriteLine($"[PdfGenerationService] PDF save attempt {attempt} failed at {path}: {ioEx.Message}");
                        
                        // A retry is made only when the exception message contains one of these
                        // three phrases. Any other error is rethrown at once without a second
                        // attempt.
                        if (ioEx.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase) ||
                            ioEx.Message.Contains("Access to the path", StringComparison.OrdinalIgnoreCase) ||
                            ioEx.Message.Contains("Access to the process cannot be executed", StringComparison.OrdinalIgnoreCase))
                        {
                            // The retry name adds a local timestamp, so "X.pdf" becomes
                            // "X_{yyyyMMddHHmmss}.pdf" in the same folder.
                            string newFileName = $"{fileNameBase}_{DateTime.Now:yyyyMMddHHmmss}{ext}";
                            path = Path.Combine(outputDir, newFileName);
                            Console.WriteLine($"[PdfGenerationService] {attempt}. try with unique filename: {path}");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // If both attempts hit a locked or denied file, the loop ends with attempt 2 and
                // saved still false. An IOException naming the last tried path is then thrown,
                // logged and rethrown.
                if (!saved)
                {
                    throw new IOException($"PDF save failed after {attempt} attempts at {path}.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PdfGenerationService] CRITICAL: Failed to generate/save PDF at {outputDir} : {ex.Message}");
                throw;
            }
        }
    }
}

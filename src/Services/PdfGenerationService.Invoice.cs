/*
 * Renders the standard A4 invoice document that invoices, receipts, cancellation invoices and
 * reminders share. GeneratePdfFromDataAsync loads a context with practice settings, items, applied
 * profile and snapshot data and load warnings. It then marks the context as preview or final,
 * makes sure the target folder exists and calls CreateStandardInvoicePdf with A4 dimensions. That
 * method picks the title from the reminder level and payment type, and builds header, recipient,
 * item table, totals and a payment block that can carry a PayPal or GiroCode QR image before
 * writing the file. Footnotes reach the page through the context's FootnoteSet, and a page
 * overflow is rethrown as PdfStandardInvoiceLayoutException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

// The standard invoice layout that invoices, receipts and reminders share.
public partial class PdfGenerationService
{
    public async Task GeneratePdfFromDataAsync(InvoiceEntity invoice, PatientEntity patient, List<InvoiceItemEntity> items, string targetPath, bool isPreview, bool isTaxExport = false)
    {
        // Only the invoice is required. A null patient is replaced by
        // invoice.CreateFallbackPatient(), and null items make the loader fetch them from the
        // database.
        ArgumentNullException.ThrowIfNull(invoice);
        var context = await LoadStandardInvoiceContextAsync(invoice, patient ?? invoice.CreateFallbackPatient(), items);
        context.IsPreview = isPreview;
        var dir = Path.GetDirectoryName(targetPath);
        // Missing folders are created first; a bare file name has no directory part and skips this
        // step.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        var pageDimensions = GeneratePageDimensions(context);
        // A null customBottomLimit keeps the 1.5 cm bottom margin and the image collector does
        // nothing. Footnotes passed to registerFootnote go into the context's FootnoteSet.
        CreateStandardInvoicePdf(targetPath, pageDimensions[0], pageDimensions[1], customBottomLimit: null,
            imageCollector: (_, _) => Task.CompletedTask, registerFootnote: footnote => context.FootnoteSet.Add(footnote), context: context);
    }

    /// <summary>
    /// Wraps a QuestPDF layout failure with a German message while keeping the original as
    /// InnerException.
    /// </summary>
    private sealed class PdfStandardInvoiceLayoutException : Exception
    {
        public PdfStandardInvoiceLayoutException(string message, Exception? inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// IsPatientDetailWarning is true for the missing name warning and false for the missing
    /// services warning.
    /// </summary>
    private sealed record LoadWarning(string Message, bool IsPatientDetailWarning);

    private sealed class LoadResult
    {
        public List<LoadWarning> Warnings { get; } = new();
    }

    /// <summary>
    /// Carries all inputs of one invoice render, and LoadStandardInvoiceContextAsync fills the
    /// null! fields. Because FootnoteSet is a HashSet, a footnote text registered twice is kept
    /// only once.
    /// </summary>
    private sealed class StandardInvoicePdfContext
    {
        public InvoiceEntity Invoice = null!;
        public PatientEntity Patient = null!;
        public List<InvoiceItemEntity> Items = new();
        public PracticeSettingsModel Praxis = null!;
        public LoadResult LoadResult = new();
        public HashSet<string> FootnoteSet = new();
        public bool IsPreview;
    }

    // A reminder prints the original invoice again; its level sets the title.
    private async Task<InvoiceEntity> CreateReminderInvoiceAsync(InvoiceEntity invoice)
    {
        // Without a PatientId there is nothing to look up, so the passed invoice is returned as it
        // is.
        if (string.IsNullOrWhiteSpace(invoice.PatientId)) return invoice;
        var stored = (await _databaseService.GetInvoicesForPatientAsync(invoice.PatientId)).FirstOrDefault(i => i.Id == invoice.Id);
        // The stored invoice keeps the higher of the two reminder levels: stored 1 and passed 2
        // give 2, while stored 2 and passed 1 keep 2. Only the loaded object changes; nothing is
        // saved here.
        if (stored != null) stored.ReminderLevel = Math.Max(stored.ReminderLevel, invoice.ReminderLevel);
        return stored ?? invoice;
    }

    private async Task<StandardInvoicePdfContext> LoadStandardInvoiceContextAsync(InvoiceEntity invoice, PatientEntity patient, List<InvoiceItemEntity>? items = null)
    {
        var context = new StandardInvoicePdfContext { Invoice = invoice, Patient = patient, Praxis = GetPraxisSettings() };
        // Passed items win; otherwise they are loaded by invoice Id, and a null result becomes an
        // empty list so the later Any and Where calls work.
        context.Items = items ?? await _databaseService.GetInvoiceItemsAsync(invoice.Id) ?? new List<InvoiceItemEntity>();
        // Profile data is applied to the settings before the invoice snapshot, so the snapshot
        // step runs on the values the profile step left.
        ApplyProfileData(context.Praxis, invoice);
        PraxismanagerV2.Helpers.InvoiceSnapshotHelper.ApplySnapshotToSettings(context.Praxis, invoice);
        // Warnings are collected, not thrown. The name warning needs both Nachname and Firma
        // blank; the services warning needs no billable item at all.
        if (string.IsNullOrWhiteSpace(patient.Nachname) && string.IsNullOrWhiteSpace(patient.Firma))
            context.LoadResult.Warnings.Add(new LoadWarning("Patientenname fehlt.", true));
        if (!context.Items.Any(IsBillableItem))
            context.LoadResult.Warnings.Add(new LoadWarning("Die Rechnung enthält keine Leistungen.", false));
        return context;
    }

    /// <summary>
    /// TERMIN and ADD_BUTTON rows and rows with a blank Ziffer are not billable. The comparison is
    /// exact, so a different casing counts as billable.
    /// </summary>
    private static bool IsBillableItem(InvoiceItemEntity i) => i.Ziffer != "TERMIN" && !string.IsNullOrWhiteSpace(i.Ziffer) && i.Ziffer != "ADD_BUTTON";

    // Width and height in points; the standard layout is A4 portrait.
    private static float[] GeneratePageDimensions(StandardInvoicePdfContext context) => new[] { PageSizes.A4.Width, PageSizes.A4.Height };

    private void CreateStandardInvoicePdf(string targetPath, float width, float height, float? customBottomLimit,
        Func<string, byte[], Task> imageCollector, Action<string> registerFootnote, StandardInvoicePdfContext context)
    {
        var invoice = context.Invoice;
        var praxis = context.Praxis;
        var typo = ResolvePdfTypography(praxis);
        string colorLine = "#E2E8F0", colorTextMuted = "#718096";
        string accent = GetSafeColor(praxis.PdfColor, "#3A5A40");
        // Level 0 picks by payment type: Bar, Barzahlung, EC or EC-Zahlung give QUITTUNG, Storno
        // gives STORNORECHNUNG and anything else RECHNUNG. Levels 1 and 2 have their own titles,
        // and every other level, negative ones included, prints MAHNUNG.
        string docTitle = invoice.ReminderLevel switch { 0 => invoice.Zahlart is "Bar" or "Barzahlung" or "EC" or "EC-Zahlung" ? "QUITTUNG" : invoice.Zahlart == "Storno" ? "STORNORECHNUNG" : "RECHNUNG", 1 => "ZAHLUNGSERINNERUNG", 2 => "2. MAHNUNG", _ => "MAHNUNG" };
        string snapStrasse = GetSnap(invoice.Snapshot_Strasse, praxis.Strasse), snapPlzOrt = GetSnap(invoice.Snapshot_PlzOrt, praxis.PlzOrt);
        // The ref arguments let the location override replace street and city after the snapshot
        // values were chosen.
        ApplyLocationOverride(praxis, invoice, ref snapStrasse, ref snapPlzOrt);
        var snapPraxisName = GetSnap(invoice.Snapshot_PraxisName, praxis.PraxisName);
        var snapInhaber = GetSnap(invoice.Snapshot_Inhaber, praxis.Inhaber);
        var snapIban = GetSnap(invoice.Snapshot_Iban, praxis.Iban);
        var snapBic = GetSnap(invoice.Snapshot_Bic, praxis.Bic);
        var snapPayPalMe = GetSnap(invoice.Snapshot_PayPalMeName, praxis.PayPalMeName);
        var snapEinleitung = GetSnap(invoice.Snapshot_Einleitungstext, praxis.RechnungstextEinleitung);
        var snapSchlusstext = GetSnap(invoice.Snapshot_Schlusstext, praxis.Rechnungstext);
        // The open amount drives the QR codes: a total of 120.00 with 50.00 paid leaves 70.00, and
        // at zero or below no QR code is drawn.
        decimal offenerBetrag = invoice.SummeBrutto - invoice.BetragBezahlt;
        var billable = context.Items.Where(IsBillableItem).ToList();
        bool taxable = PraxismanagerV2.ViewModels.Pages.InvoicesViewModel.IsTaxableMode(praxis.UmsatzsteuerBefreiung);
        // A footnote is registered only in non-taxable mode with a named exemption. It is added
        // before the document is built, so the content loop over FootnoteSet sees it.
        if (!taxable && !string.IsNullOrWhiteSpace(praxis.UmsatzsteuerBefreiung)) registerFootnote("Umsatzsteuerfrei gemäß " + praxis.UmsatzsteuerBefreiung + ".");
        var patient = context.Patient;

        var document = Document.Create(container => container.Page(page =>
        {
            page.Size(width, height, Unit.Point);
            page.MarginTop(0.5f, Unit.Centimetre);
            page.MarginBottom(customBottomLimit ?? 1.5f, Unit.Centimetre);
            page.MarginHorizontal(1f, Unit.Centimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));
            // Preview renders add a large light VORSCHAU text, rotated by -45 degrees, behind the
            // content.
            if (context.IsPreview)
                page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("VORSCHAU").FontSize(80).FontColor(Colors.Grey.Lighten3).SemiBold();
            page.Header().Column(h => BuildCustomHeader(h, praxis, docTitle, $"Nr. {invoice.RechnungsNummer}", $"Datum: {invoice.RechnungsDatum:dd.MM.yyyy}", accent, typo.TitleSize, 1f, false, invoice.Snapshot_LogoBase64));
            page.Content().PaddingHorizontal(1f, Unit.Centimetre).PaddingVertical(10).Column(col =>
            {
                col.Item().Text($"{snapStrasse} · {snapPlzOrt}").FontSize(typo.FooterSize).FontColor(colorTextMuted);
                // A company name replaces the person's name, and trimming removes the gap when
                // Vorname or Nachname is empty.
                col.Item().Text(string.IsNullOrWhiteSpace(patient.Firma) ? $"{patient.Vorname} {patient.Nachname}".Trim() : patient.Firma);
                col.Item().Text($"{patient.Strasse} {patient.Hausnummer}".Trim());
                col.Item().Text($"{patient.PLZ} {patient.Ort}".Trim());
                if (!invoice.HideBehandlungsdatum) col.Item().PaddingTop(10).Text($"Behandlungsdatum: {invoice.BehandlungsDatum:dd.MM.yyyy}").FontColor(colorTextMuted);
                col.Item().PaddingTop(12).Text(GenerateSalutation(patient, true) + ",");
                if (!string.IsNullOrWhiteSpace(snapEinleitung))
                {
                    col.Item().PaddingTop(15).PaddingBottom(15).Text(snapEinleitung).FontSize(typo.BodySize).FontColor(Color.FromHex(typo.BodyColor));
                }
                col.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(c => { c.ConstantColumn(60); c.RelativeColumn(); c.ConstantColumn(40); c.ConstantColumn(45); c.ConstantColumn(70); });
                    table.Header(hd =>
                    {
                        foreach (var label in new[] { "ZIFFER", "LEISTUNG", "MENGE", "FAKTOR", "BETRAG" })
                            hd.Cell().Background(accent).Padding(4).Text(label).FontColor(Colors.White).FontSize(7.5f).SemiBold();
                    });
                    // Only billable items get rows, five cells each to match the five columns.
                    foreach (var item in billable)
                    {
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text(item.Ziffer);
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text(item.LeistungText);
                        // Menge drops trailing zeros, so 2 prints 2. Faktor shows at least one
                        // decimal, so 1 prints 1,0 and 2.3 prints 2,3 under a German culture.
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text($"{item.Menge:0.##}");
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text($"{item.Faktor:0.0#}");
                        // The line amount is computed here as Menge × Einzelpreis × Faktor, not
                        // read from a stored field: 2 × 10.00 × 2.3 = 46.00.
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text(PdfFormatCurrency(item.Menge * item.Einzelpreis * item.Faktor));
                    }
                });
                col.Item().PaddingTop(8).AlignRight().Column(sum =>
                {
                    // Net and VAT lines appear only in taxable mode; the gross total always
                    // prints.
                    if (taxable)
                    {
                        sum.Item().Text($"Netto: {PdfFormatCurrency(invoice.SummeNetto)}");
                        sum.Item().Text($"MwSt.: {PdfFormatCurrency(invoice.SummeMwSt)}");
                    }
                    sum.Item().Text($"Gesamt: {PdfFormatCurrency(invoice.SummeBrutto)}").SemiBold();
                    // Offen appears only for a partial payment. With nothing paid, full payment or
                    // overpayment there is no open line.
                    if (invoice.BetragBezahlt > 0m && invoice.BetragBezahlt < invoice.SummeBrutto)
                        sum.Item().Text($"Offen: {PdfFormatCurrency(invoice.SummeBrutto - invoice.BetragBezahlt)}").FontColor("#B45309");
                });
                // Any reminder level above 0 adds the payment request with the practice's payment
                // term in days.
                if (invoice.ReminderLevel > 0)
                    col.Item().PaddingTop(12).Text($"Der Betrag ist leider noch offen. Bitte überweisen Sie ihn innerhalb von {praxis.ZahlungszielTage} Tagen.");
                if (invoice.Zahlart == "PayPal") 
                {
                    col.Item().PaddingTop(35).Row(row => {
                        row.RelativeItem(1).Text(txt => {
                            // The closing text size is BodySize minus 0.5 with a floor of 7.5, so
                            // 9 gives 8.5 and 7.5 stays 7.5.
                            txt.Span(snapSchlusstext + "\n").FontSize(Math.Max(7.5f, typo.BodySize - 0.5f)).FontColor(typo.BodyColor).LineHeight(1.3f);
                        });

                        // Render PayPal QR Code if root link payment via PayPal.Me target
                        if (!string.IsNullOrWhiteSpace(snapPayPalMe) && offenerBetrag > 0m)
                        {
                            try
                            {
                                // An empty URL from the helper leaves the row without an image.
                                // Any exception while building the code is swallowed, and only the
                                // code is left out.
                                var paypalUrl = PraxismanagerV2.Helpers.PayPalUrlHelper.BuildPaymentUrl(snapPayPalMe, offenerBetrag, invoice.RechnungsNummer, snapPraxisName);
                                if (!string.IsNullOrEmpty(paypalUrl))
                                {
                                    using (var qrGenerator = new QRCoder.QRCodeGenerator())
                                    {
                                        using (var qrData = qrGenerator.CreateQrCode(paypalUrl, QRCoder.QRCodeGenerator.ECCLevel.Q))
                                        {
                                            using (var pngCode = new QRCoder.PngByteQRCode(qrData))
                                            {
                                                // GetGraphic(20) renders 20 pixels per module, and
                                                // the image is placed in a 60 point column on the
                                                // right.
                                                byte[] qrBytes = pngCode.GetGraphic(20);
                                                row.ConstantItem(60).AlignRight().Image(qrBytes);
                                            }
                                        }
                                    }
                                }
                            }
                            catch { /* skip qr if invalid link */ }
                        }
                    });
                }
                else if ((invoice.Zahlart == "Überweisung" || invoice.Zahlart == "Rechnung") && !string.IsNullOrWhiteSpace(snapIban)) 
                {
                    // This branch needs Überweisung or Rechnung and a non-blank IBAN. Without an
                    // IBAN these payment types fall through to the plain closing text.
                    col.Item().PaddingTop(35).Row(row => {
                        row.RelativeItem(1).Text(txt => {
                            txt.Span(snapSchlusstext + "\n").FontSize(Math.Max(7.5f, typo.BodySize - 0.5f)).FontColor(typo.BodyColor).LineHeight(1.3f);
                        });

                        // GiroCode (EPC QR) for SEPA Invoice / Überweisung
                        if (offenerBetrag > 0m)
                        {
                            try
                            {
                                // Spaces are stripped from BIC and IBAN, and a null BIC becomes an
                                // empty field.
                                string bicClean = snapBic != null ? snapBic.Replace(" ", "") : "";
                                string ibanClean = snapIban.Replace(" ", "");
                                string payeeName = !string.IsNullOrWhiteSpace(snapInhaber) ? snapInhaber : snapPraxisName;
                                // Payee name and remittance are cut to 70 and 140 characters. The
                                // name falls back to the practice name when the owner is blank.
                                if (payeeName.Length > 70) payeeName = payeeName.Substring(0, 70);
                                // Invariant culture with two decimals turns 70 into 70.00 whatever
                                // the system separator is, and the payload writes it as EUR70.00.
                                string amountStr = offenerBetrag.ToString("0.00", CultureInfo.InvariantCulture);
                                string remittance = invoice.RechnungsNummer;
                                if (remittance.Length > 140) remittance = remittance.Substring(0, 140);
                                
                                // After four fixed header lines come BIC, payee name, IBAN and
                                // amount, then two empty fields, the invoice number as remittance
                                // text and a closing empty line. The fields are positional, so no
                                // line may be dropped or reordered.
                                string epcQr =
                                    "BCD\n" +
                                    "002\n" +
                                    "1\n" +
                                    "SCT\n" +
                                    bicClean + "\n" +
                                    payeeName + "\n" +
                                    ibanClean + "\n" +
                                    "EUR" + amountStr + "\n" +
                                    "\n" +
                                    "\n" +
                                    remittance + "\n" +
                                    "\n";

                                using (var qrGenerator = new QRCoder.QRCodeGenerator())
                                {
                                    // Use Err Correction Level M (15%)
                                    using (var qrData = qrGenerator.CreateQrCode(epcQr, QRCoder.QRCodeGenerator.ECCLevel.M, forceUtf8: true))
                                    {
                                        using (var pngCode = new QRCoder.PngByteQRCode(qrData))
                                        {
                                            byte[] qrBytes = pngCode.GetGraphic(20);
                                            // The 65 point column stacks the code above a small
                                            // caption.
                                            row.ConstantItem(65).AlignRight().Column(qrCol => {
                                                qrCol.Item().Image(qrBytes);
                                                qrCol.Item().AlignCenter().PaddingTop(2).Text("GiroCode scannen").FontSize(5).FontColor(colorTextMuted);
                                            });
                                        }
                                    }
                                }
                            }
                            catch { /* skip qr if invalid link */ }
                        }
                    });
                }
                else if (invoice.Zahlart != "Storno")
                {
                    // Storno invoices get no closing text. Other payment types outside the two QR
                    // branches print it as plain text.
                    col.Item().PaddingTop(35).Text(snapSchlusstext).FontSize(Math.Max(7.5f, typo.BodySize - 0.5f)).FontColor(typo.BodyColor).LineHeight(1.3f);
                }
                // Each registered footnote prints once, in small muted text below the payment
                // block.
                foreach (var footnote in context.FootnoteSet)
                    col.Item().PaddingTop(6).Text(footnote).FontSize(typo.FooterSize).FontColor(colorTextMuted);
            });
            BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, true, 1f);
        }));

        try
        {
            // Writing happens only here. A layout exception, meaning the content does not fit, is
            // turned into PdfStandardInvoiceLayoutException; other exceptions pass through
            // unchanged.
            document.GeneratePdf(targetPath);
        }
        catch (QuestPDF.Drawing.Exceptions.DocumentLayoutException ex)
        {
            throw new PdfStandardInvoiceLayoutException("Rechnungslayout passt nicht auf die Seite.", ex);
        }
    }
}

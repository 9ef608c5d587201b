/*
 * Each test renders a document with PdfGenerationService (or LabReportPdf and ContractPdfBuilder)
 * into its own temp folder, then reads it back with PdfSharp or PdfPig to check the header, page
 * count, extracted text or embedded images. TempDir redirects the process-wide XDG_CONFIG_HOME and
 * HOME variables, so any settings the service reads come from an empty folder; the shared
 * collection attribute keeps these tests from running alongside other tests that move the same
 * variables. The static constructor registers font aliases once, before the first test runs, and
 * Invoice builds the three-line invoice fixture that most invoice and ledger tests start from.
 */
using System.IO;
using System.Xml.Linq;
using PdfSharp.Pdf.IO;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Xunit;

namespace PraxismanagerV2.Tests;

/// <summary>
/// The pdf part: every document is written to a temp folder and opened again (PDF header and page
/// count). The practice settings come from an empty app data folder.
/// </summary>
[Collection("app data folder")]
public class PdfTests
{
    // The documents name Windows fonts; on Linux DejaVu Sans answers for them. The QuestPDF licence
    // is set as the program's PdfGenerationService sets it.
    static PdfTests()
    {
        // QuestPDF refuses to generate documents until a licence type is set, and a static
        // constructor runs before any test in the class touches the service.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        foreach (var name in new[] { "Segoe UI", "Segoe UI Light", "Segoe UI Semibold", "Georgia", "Arial", "Arial Narrow", "Consolas", "Calibri", "Times New Roman", "Verdana" })
        {
            // Each alias gets its own stream of the same DejaVu file; the using declaration closes
            // it at the end of each loop pass.
            using var font = File.OpenRead("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            QuestPDF.Drawing.FontManager.RegisterFontWithCustomName(name, font);
        }
    }

    private static string TempDir()
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call gets a fresh folder
        // and no test sees files from another.
        var dir = Path.Combine(Path.GetTempPath(), "praxis-pdf-" + Guid.NewGuid().ToString("N"));
        // The PraxismanagerV2 subfolder exists but stays empty, which is why later assertions
        // compare against a default PracticeSettingsModel.
        Directory.CreateDirectory(Path.Combine(dir, "PraxismanagerV2"));
        // These variables are changed for the whole process and never restored, so every later
        // call into the service uses the most recent folder until the next TempDir call.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("HOME", dir);
        return dir;
    }

    private static int PageCount(string path)
    {
        // The first four bytes must be the PDF signature; a file shorter than four bytes makes
        // GetString throw, which also fails the test.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
        // Import mode opens the file read-only for page access, and disposing it releases the file
        // handle.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    /// <summary>
    /// Each call builds a new service over a new DatabaseService and AuditLogService, so no state
    /// is carried from one generated document to the next.
    /// </summary>
    private static PdfGenerationService Service() => new(new DatabaseService(new AuditLogService()));

    private static (InvoiceEntity, PatientEntity, List<InvoiceItemEntity>) Invoice(string zahlart = "Rechnung")
    {
        // The address fields are filled so the address block has content; the invoice refers to
        // this patient through patient.Id.
        var patient = new PatientEntity { Vorname = "Erika", Nachname = "Muster", Strasse = "Weg", Hausnummer = "1", PLZ = "12345", Ort = "Stadt" };
        var invoice = new InvoiceEntity { RechnungsNummer = "RE-2026-001", RechnungsDatum = new DateTime(2026, 3, 2), BehandlungsDatum = new DateTime(2026, 3, 1),
            Zahlart = zahlart, SummeNetto = 80m, SummeBrutto = 80m, PatientId = patient.Id };
        // The totals add up to the invoice sums: 1 × 40 × 1 + 2 × 20 × 1 = 80. The TERMIN line
        // carries only a date text with no amount, and the XML check below expects it to produce
        // no billed line.
        var items = new List<InvoiceItemEntity> { new() { Ziffer = "1", LeistungText = "Anamnese", Menge = 1, Einzelpreis = 40m, Faktor = 1 },
            new() { Ziffer = "TERMIN", LeistungText = "02.03.2026" }, new() { Ziffer = "4", LeistungText = "Behandlung", Menge = 2, Einzelpreis = 20m, Faktor = 1 } };
        return (invoice, patient, items);
    }

    [Fact]
    public async Task Invoice_WritesPdfAndXRechnung_StornoGetsCreditNoteCode()
    {
        var dir = TempDir();
        var (invoice, patient, items) = Invoice();
        await Service().GeneratePdfFromDataAsync(invoice, patient, items, Path.Combine(dir, "re.pdf"), isPreview: false);
        Assert.True(PageCount(Path.Combine(dir, "re.pdf")) >= 1);

        await Service().GenerateXRechnungXmlAsync(invoice, patient, items, Path.Combine(dir, "re.xml"));
        var xml = XDocument.Load(Path.Combine(dir, "re.xml"));
        XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        // The test expects the invoice number in the second ram:ID element in document order, so
        // the first one belongs to a different element.
        Assert.Equal("RE-2026-001", xml.Descendants(ram + "ID").Skip(1).First().Value);
        // 380 is the UNTDID 1001 code for a commercial invoice; the Storno case below expects 381,
        // the credit note code.
        Assert.Equal("380", xml.Descendants(ram + "TypeCode").First().Value);
        // The two service lines are billed; the appointment line is not.
        XNamespace rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        Assert.Equal(2, xml.Descendants(rsm + "IncludedSupplyChainTradeLineItem").Count());

        invoice.Zahlart = "Storno";
        // With an empty PatientId and a null patient, the XML is still expected to be written, so
        // Storno export must not depend on patient data.
        invoice.PatientId = "";
        await Service().GenerateXRechnungXmlAsync(invoice, null!, items, Path.Combine(dir, "storno.xml"));
        Assert.Equal("381", XDocument.Load(Path.Combine(dir, "storno.xml")).Descendants(ram + "TypeCode").First().Value);
    }

    // The invoice prints the introduction (here the practice's default) and the closing text; a
    // PayPal invoice with an open amount carries the PayPal.Me code, a transfer invoice the
    // GiroCode, a paid invoice none.
    [Fact]
    public async Task Invoice_PrintsTextsAndPaymentCode()
    {
        var dir = TempDir();
        var (invoice, patient, items) = Invoice("PayPal");
        // These snapshot values are set on the invoice itself, and the rendered text and images
        // are checked against them.
        invoice.Snapshot_PayPalMeName = "praxismuster";
        invoice.Snapshot_Schlusstext = "Vielen Dank für Ihren Besuch.";
        invoice.Snapshot_Iban = "DE02120300000000202051";
        // Whitespace is stripped from both the expected and the extracted text, because PDF text
        // extraction may break lines or drop spaces where the source string has them.
        string Squeeze(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"\s", "");
        async Task<(string Text, int Images)> Render(string name)
        {
            await Service().GeneratePdfFromDataAsync(invoice, patient, items, Path.Combine(dir, name), isPreview: false);
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, name));
            // Render returns the text of all pages concatenated and the total number of images
            // across pages; the payment code is counted as an image.
            return (Squeeze(string.Concat(pdf.GetPages().Select(p => p.Text))), pdf.GetPages().Sum(p => p.GetImages().Count()));
        }

        var paypal = await Render("paypal.pdf");
        Assert.Contains(Squeeze(new PracticeSettingsModel().RechnungstextEinleitung), paypal.Text);
        Assert.Contains(Squeeze(invoice.Snapshot_Schlusstext), paypal.Text);
        // Exactly one image is expected over all pages, so a second code drawn next to the first
        // would also fail here.
        Assert.Equal(1, paypal.Images);

        invoice.Zahlart = "Rechnung";
        Assert.Equal(1, (await Render("giro.pdf")).Images);
        // Setting the paid amount equal to the gross sum leaves nothing open, so no payment code
        // and no image is expected.
        invoice.BetragBezahlt = invoice.SummeBrutto;
        Assert.Equal(0, (await Render("bezahlt.pdf")).Images);
    }

    [Fact]
    public async Task Reminder_ChecksItsArguments()
    {
        var (invoice, patient, items) = Invoice();
        // A null patient must raise ArgumentNullException and a whitespace-only path
        // ArgumentException; since both calls are expected to throw, the relative path is never
        // written and no temp folder is needed.
        await Assert.ThrowsAsync<ArgumentNullException>(() => Service().GenerateReminderPdfAsync(invoice, null!, items, "x.pdf"));
        await Assert.ThrowsAsync<ArgumentException>(() => Service().GenerateReminderPdfAsync(invoice, patient, items, " "));
    }

    [Fact]
    public async Task EurAndInvoiceLedger_CoverThePeriod()
    {
        var dir = TempDir();
        var (invoice, _, _) = Invoice();
        // The payment date falls inside the reported period, so the paid 80 counts as revenue; the
        // names dictionary maps the patient id to the name printed in the ledger.
        invoice.ZahlungsDatum = new DateTime(2026, 3, 5);
        invoice.BetragBezahlt = 80m;
        var expense = new CashbookEntryEntity { Datum = new DateTime(2026, 3, 10), Kategorie = "Bürobedarf & Porto", BetragAusgang = 25m };
        var names = new Dictionary<string, string> { [invoice.PatientId] = "Muster, Erika" };
        await Service().GenerateEurPdfAsync(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), new() { invoice }, names, new() { expense }, new(), Path.Combine(dir, "euer.pdf"));
        // At least three pages are expected for this EÜR report.
        Assert.True(PageCount(Path.Combine(dir, "euer.pdf")) >= 3);

        await Service().GenerateRechnungsausgangsbuchPdfAsync(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), new() { invoice }, names, Path.Combine(dir, "rab.pdf"));
        Assert.True(PageCount(Path.Combine(dir, "rab.pdf")) >= 1);
    }

    // A reminder fee counts as revenue from the practice's fee level on (MahngebuehrAbStufe, 2 by
    // default), as in the other revenue figures: an invoice at level 2 paid with its 5 € fee
    // brings 85 €.
    [Fact]
    public async Task Eur_CountsTheDunningFeeFromTheConfiguredLevel()
    {
        var dir = TempDir();
        var (invoice, _, _) = Invoice();
        // Level 2 equals the default fee level, and the paid 85 is the 80 gross plus the 5 fee, so
        // the report must show 85 rather than 80.
        invoice.ReminderLevel = 2;
        invoice.ZahlungsDatum = new DateTime(2026, 3, 5);
        invoice.BetragBezahlt = 85m;
        await Service().GenerateEurPdfAsync(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), new() { invoice }, new(), new(), new(), Path.Combine(dir, "euer.pdf"));

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "euer.pdf"));
        // The expected text is 85 formatted with N2 in the test's current culture, for example
        // 85,00 under German culture.
        Assert.Contains(85m.ToString("N2"), string.Concat(pdf.GetPages().Select(p => p.Text)));
    }

    // Only 1 January to 31 December is a fiscal year; the second half-year prints its dates.
    [Fact]
    public async Task InvoiceLedgerAndEur_PrintAPartYearAsItsDates()
    {
        var dir = TempDir();
        var (invoice, _, _) = Invoice();
        string Text(string name)
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, name));
            return string.Concat(pdf.GetPages().Select(p => p.Text));
        }
        await Service().GenerateRechnungsausgangsbuchPdfAsync(new DateTime(2026, 7, 1), new DateTime(2026, 12, 31), new() { invoice }, new(), Path.Combine(dir, "rab.pdf"));
        await Service().GenerateEurPdfAsync(new DateTime(2026, 7, 1), new DateTime(2026, 12, 31), new() { invoice }, new(), new(), new(), Path.Combine(dir, "euer.pdf"));
        foreach (var name in new[] { "rab.pdf", "euer.pdf" })
        {
            // A July to December period is not a full fiscal year, so both reports must print the
            // start date and omit the word Geschäftsjahr.
            Assert.Contains("01.07.2026", Text(name));
            Assert.DoesNotContain("Geschäftsjahr", Text(name));
        }
    }

    [Fact]
    public async Task BusinessAnalysis_Prescription_Plan_PassCard_AndCourseList()
    {
        var dir = TempDir();
        var service = Service();
        await service.GenerateBwaPdfAsync(new BusinessAnalyticsReport { Year = 2026, ProfileName = "Alle", TotalRevenue = 1000m, TotalExpenses = 200m }, Path.Combine(dir, "bwa.pdf"));
        var patient = new PatientEntity { Vorname = "Erika", Nachname = "Muster", Geburtstag = new DateTime(1980, 5, 1) };
        await service.GenerateRezeptPdfAsync(new RezeptData { Items = { new RezeptItem { Praeparat = "Magnesium", Menge = "1 Dose" } } }, patient, Path.Combine(dir, "rezept.pdf"));
        await service.GeneratePlanPdfAsync(new PlanData { Title = "Plan", Einleitungstext = "Start", Items = { new PlanItem { Kategorie = "Mittel", Title = "Zink", Dosierung = "1-0-0" } } }, patient, Path.Combine(dir, "plan.pdf"));
        await service.GeneratePassCardStampPdfAsync(new PassCardModel { Title = "5er-Karte", TotalSessions = 5 }, patient, Path.Combine(dir, "karte.pdf"));
        var course = new AppointmentEntity { Titel = "Yoga", StartTime = new DateTime(2026, 4, 1, 18, 0, 0), EndTime = new DateTime(2026, 4, 1, 19, 0, 0), MaxParticipants = 8 };
        await service.GenerateCourseParticipantsPdfAsync(course, new() { new CourseParticipantPrintRow { Index = 1, Name = "Erika Muster", IsPaid = true, PaymentStatus = "bezahlt" } }, Path.Combine(dir, "kurs.pdf"));

        // The file name is passed as the assertion message so a failure names the document that
        // came out empty.
        foreach (var name in new[] { "bwa", "rezept", "plan", "karte", "kurs" })
            Assert.True(PageCount(Path.Combine(dir, name + ".pdf")) >= 1, name);
        // The prescription is printed on A6 sheets.
        using var rezept = PdfReader.Open(Path.Combine(dir, "rezept.pdf"), PdfDocumentOpenMode.Import);
        // A6 is 105 mm wide, about 297.6 points, while A4 is about 595 points, so a width under
        // 300 points rules out an A4 page.
        Assert.True(rezept.Pages[0].Width.Point < 300);
    }

    [Fact]
    public async Task Plan_LinkPrintsAsQrImageWhereQrCodesAreChosen()
    {
        var dir = TempDir();
        // With ShowLinksAsQrCode on, the link is expected only as an image: its host must not
        // appear in the page text.
        var plan = new PlanData { Title = "Plan", ShowLinksAsQrCode = true, Items = { new PlanItem { Kategorie = "Mittel", Title = "Zink", Link = "https://shop.example/zink" } } };
        await Service().GeneratePlanPdfAsync(plan, new PatientEntity { Vorname = "Erika", Nachname = "Muster" }, Path.Combine(dir, "plan.pdf"));

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "plan.pdf"));
        var page = pdf.GetPage(1);
        Assert.Contains("Zink", page.Text);
        Assert.DoesNotContain("shop.example", page.Text);
        Assert.NotEmpty(page.GetImages());
    }

    [Fact]
    public async Task PatientRecord_PrintsTheEntryTextNotItsJson()
    {
        var dir = TempDir();
        // The page numbers are drawn by PdfSharp through the program's WindowsFontResolver, which
        // reads segoeui.ttf from the fonts folder, $HOME/.fonts here.
        Directory.CreateDirectory(Path.Combine(dir, ".fonts"));
        // HOME points at the temp folder, so the DejaVu file copied under the name segoeui.ttf is
        // what the font resolver finds for the page numbers.
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(dir, ".fonts", "segoeui.ttf"));
        var patient = new PatientEntity { Vorname = "Erika", Nachname = "Muster" };
        // The entry text is stored as JSON with Text and Images keys; the image path names a file
        // that is never created, so generation is also expected to succeed without the image.
        var doku = new PatientNoteEntity { PatientId = patient.Id, Kategorie = "Dokumentation", CreatedAt = new DateTime(2026, 3, 2),
            Inhalt = "{\"Text\":\"Kopfschmerz seit drei Tagen\",\"Images\":[\"" + Path.Combine(dir, "fehlt.png") + "\"]}" };
        var plain = new PatientNoteEntity { PatientId = patient.Id, Kategorie = "Dokumentation", CreatedAt = new DateTime(2026, 3, 5), Inhalt = "Besserung" };
        // The notes are passed with the later one first, yet the expected pages put the earlier
        // JSON entry on page one and the later plain entry on page two, one entry per page.
        await Service().GeneratePatientenaktePdfAsync(patient, new() { plain, doku }, Path.Combine(dir, "akte.pdf"));

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "akte.pdf"));
        // Words are joined with single spaces so the phrase check does not depend on how the PDF
        // spaces its glyphs.
        var pages = pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
        Assert.Equal(2, pages.Count);
        Assert.Contains("Kopfschmerz seit drei Tagen", pages[0]);
        // Neither the JSON key nor a brace may reach the page, so the entry must be printed from
        // its parsed text.
        Assert.DoesNotContain("Text", pages[0]);
        Assert.DoesNotContain("{", pages[0]);
        Assert.Contains("Besserung", pages[1]);
    }

    [Fact]
    public async Task RecordsOfProcessing_AndProcedureDocumentation()
    {
        var dir = TempDir();
        // Enabling web hosting with a provider name adds that processing activity to the record.
        await Service().GenerateVvtPdfAsync(new VvtConfigModel { HasWebHosting = true, WebHostingName = "Host GmbH" }, Path.Combine(dir, "vvt.pdf"));
        await Service().GenerateVerfahrensdokumentationPdfAsync(Path.Combine(dir, "vd.pdf"));
        Assert.True(PageCount(Path.Combine(dir, "vvt.pdf")) >= 1);
        Assert.True(PageCount(Path.Combine(dir, "vd.pdf")) >= 1);
    }

    [Fact]
    public void LabReport_AndSignedContract()
    {
        var dir = TempDir();
        var column = new LabMeasurementColumn { Date = new DateTime(2026, 2, 1) };
        var row = new LabParameterRow { Category = "Blutbild", Name = "Hämoglobin" };
        // A row stores its values keyed by the column's Id, so this value lands in the single
        // measurement column.
        row.Values[column.Id] = "13,5";
        var lab = new LabReportPdf(new PracticeSettingsModel { PraxisName = "Praxis" }, new PatientEntity { Vorname = "Erika", Nachname = "Muster" },
            new PatientLabSheetData { Columns = { column }, Rows = { row } });
        // GeneratePdf is called as a plain static method on the LabReportPdf document, without
        // going through the service.
        QuestPDF.Fluent.GenerateExtensions.GeneratePdf(lab, Path.Combine(dir, "labor.pdf"));
        Assert.True(PageCount(Path.Combine(dir, "labor.pdf")) >= 1);

        // The builder takes the output path, the signer's name, title and text, the practice
        // settings, a small signature image as bytes, a signing time and further signing details.
        ContractPdfBuilder.Build(Path.Combine(dir, "vertrag.pdf"), "Erika Muster", "Behandlungsvertrag", "Vertragstext", new PracticeSettingsModel { PraxisName = "Praxis" },
            Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="), new DateTime(2026, 3, 1, 10, 0, 0), "127.0.0.1", "abc123");
        Assert.True(PageCount(Path.Combine(dir, "vertrag.pdf")) >= 1);
    }

    // A built-in question whose title names two topics prints both answers; a therapy report
    // lists every attachment.
    [Fact]
    public async Task FilledAnamnesis_AndTherapyReport_PrintEveryAnswerAndAttachment()
    {
        var dir = TempDir();
        string Text(string name)
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, name));
            return string.Concat(pdf.GetPages().Select(p => p.Text));
        }
        var dto = new WebAnamneseDto();
        // Both fields belong to the one built-in question, and each answer must appear in the
        // extracted text.
        dto.StatusQuo.Body.Veins = "Krampfadern";
        dto.StatusQuo.Body.Bladder = "Blasenschwaeche";
        await Service().GenerateFilledAnamnesePdfAsync(dto, Path.Combine(dir, "anamnese.pdf"));
        Assert.Contains("Krampfadern", Text("anamnese.pdf"));
        Assert.Contains("Blasenschwaeche", Text("anamnese.pdf"));

        // The attachment files are never created, so the report is expected to list the file names
        // even when the files are absent.
        var attachments = new List<string> { Path.Combine(dir, "BefundA.pdf"), Path.Combine(dir, "BefundB.pdf") };
        await Service().GenerateTherapieberichtPdfAsync(new PatientEntity { Vorname = "Erika", Nachname = "Muster" }, "Befund", attachments, Path.Combine(dir, "bericht.pdf"));
        Assert.Contains("BefundA.pdf", Text("bericht.pdf"));
        Assert.Contains("BefundB.pdf", Text("bericht.pdf"));
    }
}

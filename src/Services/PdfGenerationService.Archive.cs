using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

// The ZIP exports of the statistics page: the tax adviser archive and the GoBD / Z3 archive.
public partial class PdfGenerationService
{
    public async Task GenerateCompleteArchiveAsync(DateTime startDate, DateTime endDate, List<InvoiceEntity> allInvoices, List<CashbookEntryEntity> allExpenses, List<CommissionEntity> allCommissions, List<PatientEntity> allPatients, string targetPath, string profileId, string profileName, string practitionerFilter, IProgress<(double percent, string statusMessage)>? progress = null)
    {
        var patientNames = PatientNameMap(allPatients);
        string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"Archiv_{Guid.NewGuid():N}")).FullName;
        try
        {
            progress?.Report((5, "Erstelle EÜR..."));
            await GenerateEurPdfAsync(startDate, endDate, allInvoices, patientNames, allExpenses, allCommissions, Path.Combine(work, "EUER.pdf"), profileId, profileName, practitionerFilter);
            progress?.Report((20, "Erstelle Rechnungsausgangsbuch..."));
            await GenerateRechnungsausgangsbuchPdfAsync(startDate, endDate, allInvoices, patientNames, Path.Combine(work, "Rechnungsausgangsbuch.pdf"), profileId, profileName, practitionerFilter, true);

            var belege = allInvoices.Where(i => i.RechnungsDatum >= startDate && i.RechnungsDatum <= endDate
                && (profileId == "ALL" || i.ProfilId == profileId) && MatchesPractitionerFilter(i, practitionerFilter)).ToList();
            var beleg = Directory.CreateDirectory(Path.Combine(work, "Belege")).FullName;
            for (int n = 0; n < belege.Count; n++)
            {
                var inv = belege[n];
                progress?.Report((20 + 75.0 * n / Math.Max(1, belege.Count), $"Beleg {inv.RechnungsNummer} ({n + 1} von {belege.Count})"));
                var patient = allPatients.FirstOrDefault(p => p.Id == inv.PatientId) ?? inv.CreateFallbackPatient();
                var items = await _databaseService.GetInvoiceItemsAsync(inv.Id);
                await GeneratePdfFromDataAsync(inv, patient, items, Path.Combine(beleg, SafeArchiveName(inv.RechnungsNummer) + ".pdf"), false, true);
            }

            WriteZip(work, targetPath);
            progress?.Report((100, "Export abgeschlossen."));
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }

    // isLedgerExport adds the invoice ledger PDF, isLegalDump the procedure documentation.
    public async Task GenerateGoBdExportAsync(string targetPath, DateTime startDate, DateTime endDate, string profileId, string practitionerFilter, bool isLedgerExport, bool isLegalDump)
    {
        var invoices = (await _databaseService.GetAllInvoicesAsync())
            .Where(i => i.RechnungsDatum >= startDate && i.RechnungsDatum <= endDate && (profileId == "ALL" || i.ProfilId == profileId) && MatchesPractitionerFilter(i, practitionerFilter))
            .OrderBy(i => i.RechnungsDatum).ThenBy(i => i.RechnungsNummer).ToList();
        var cashbook = (await _databaseService.GetAllCashbookEntriesAsync())
            .Where(e => e.Datum >= startDate && e.Datum <= endDate && (profileId == "ALL" || e.ProfilId == profileId))
            .OrderBy(e => e.Datum).ToList();
        var patientNames = PatientNameMap(await _databaseService.GetAllPatientsAsync());

        string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"GoBD_{Guid.NewGuid():N}")).FullName;
        try
        {
            var de = CultureInfo.GetCultureInfo("de-DE");
            WriteCsv(Path.Combine(work, "rechnungen.csv"), invoices.Select(i => new[]
            {
                i.RechnungsNummer, i.RechnungsDatum.ToString("dd.MM.yyyy"), i.BehandlungsDatum.ToString("dd.MM.yyyy"),
                patientNames.TryGetValue(i.PatientId ?? "", out var name) ? name : i.GetFallbackPatientDisplayName(),
                i.SummeNetto.ToString("0.00", de), i.SummeMwSt.ToString("0.00", de), i.SummeBrutto.ToString("0.00", de),
                i.Zahlart, i.ZahlungsDatum?.ToString("dd.MM.yyyy") ?? ""
            }));
            WriteCsv(Path.Combine(work, "kassenbuch.csv"), cashbook.Select(e => new[]
            {
                e.BelegNummer, e.Datum.ToString("dd.MM.yyyy"), e.Kategorie, e.Beschreibung,
                e.BetragEingang.ToString("0.00", de), e.BetragAusgang.ToString("0.00", de), e.Zahlart
            }));
            File.WriteAllText(Path.Combine(work, "index.xml"), GdpduIndex(GetPraxisSettings()), Encoding.UTF8);

            if (isLedgerExport)
                await GenerateRechnungsausgangsbuchPdfAsync(startDate, endDate, invoices, patientNames, Path.Combine(work, "Rechnungsausgangsbuch.pdf"), profileId, "Alle Geschäftszweige", practitionerFilter, true);
            if (isLegalDump)
                await GenerateVerfahrensdokumentationPdfAsync(Path.Combine(work, "Verfahrensdokumentation.pdf"));

            WriteZip(work, targetPath);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }

    private static Dictionary<string, string> PatientNameMap(IEnumerable<PatientEntity> patients) =>
        patients.Where(p => !string.IsNullOrWhiteSpace(p.Id)).GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => $"{g.First().Nachname}, {g.First().Vorname}".Trim(' ', ','));

    private static string SafeArchiveName(string name) =>
        string.Concat((string.IsNullOrWhiteSpace(name) ? "Beleg" : name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    private static void WriteZip(string folder, string targetPath)
    {
        if (File.Exists(targetPath)) File.Delete(targetPath);
        ZipFile.CreateFromDirectory(folder, targetPath);
    }

    private static void WriteCsv(string path, IEnumerable<string[]> rows) =>
        File.WriteAllLines(path, rows.Select(r => string.Join(";", r.Select(v => "\"" + (v ?? "").Replace("\"", "\"\"") + "\""))), Encoding.UTF8);

    // GDPdU description of the two tables, in the column order WriteCsv writes them.
    private static string GdpduIndex(PracticeSettingsModel praxis)
    {
        static string Table(string url, string name, params (string Column, string Kind)[] columns)
        {
            var sb = new StringBuilder();
            sb.Append($"    <Table><URL>{url}</URL><Name>{name}</Name><DecimalSymbol>,</DecimalSymbol><DigitGroupingSymbol>.</DigitGroupingSymbol>\n");
            sb.Append("      <VariableLength><ColumnDelimiter>;</ColumnDelimiter><TextEncapsulator>\"</TextEncapsulator>\n");
            foreach (var (column, kind) in columns)
            {
                string type = kind switch { "date" => "<Date><Format>DD.MM.YYYY</Format></Date>", "num" => "<Numeric><Accuracy>2</Accuracy></Numeric>", _ => "<AlphaNumeric/>" };
                sb.Append($"        <VariableColumn><Name>{column}</Name>{type}</VariableColumn>\n");
            }
            sb.Append("      </VariableLength></Table>\n");
            return sb.ToString();
        }

        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE DataSet SYSTEM \"gdpdu-01-09-2004.dtd\">\n<DataSet>\n  <Version>1.0</Version>\n"
            + $"  <DataSupplier><Name>{SecurityElement.Escape(praxis.PraxisName)}</Name><Location>{SecurityElement.Escape(praxis.PlzOrt)}</Location><Comment>GoBD-Export</Comment></DataSupplier>\n"
            + "  <Media><Name>GoBD-Export</Name>\n"
            + Table("rechnungen.csv", "Rechnungen", ("RechnungsNummer", "text"), ("RechnungsDatum", "date"), ("Leistungsdatum", "date"), ("Patient", "text"),
                ("Netto", "num"), ("MwSt", "num"), ("Brutto", "num"), ("Zahlart", "text"), ("Zahlungsdatum", "date"))
            + Table("kassenbuch.csv", "Kassenbuch", ("BelegNummer", "text"), ("Datum", "date"), ("Kategorie", "text"), ("Beschreibung", "text"),
                ("Eingang", "num"), ("Ausgang", "num"), ("Zahlart", "text"))
            + "  </Media>\n</DataSet>\n";
    }
}

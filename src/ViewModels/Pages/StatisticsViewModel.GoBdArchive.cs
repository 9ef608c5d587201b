/*
 * Builds a tax-audit ZIP archive for a date range: invoices, invoice positions, expenses, other
 * income and audit-log entries are each written as a semicolon-separated CSV file. Alongside them
 * go a fixed DTD and an index.xml that declares every file's columns, formats and validity period.
 * All records are loaded from `_db` first and filtered in memory by date, by profile and, for
 * invoices only, by practitioner. When redaction is requested, invoices judged to carry health
 * data have their recipient, codes and texts replaced. Everything is first written to a private
 * temp folder, which is zipped into the target file and then removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class StatisticsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// DTD text written next to index.xml under the name that index.xml's DOCTYPE refers to.
        /// The element order it fixes, such as VariablePrimaryKey before VariableColumn before
        /// ForeignKey, constrains how the index below must be assembled.
        /// </summary>
        private const string GdpduDtd =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<!ELEMENT DataSet (Version, DataSupplier?, Command*, Media+)>\n" +
            "<!ELEMENT Version (#PCDATA)>\n" +
            "<!ELEMENT DataSupplier (Name, Location, Comment?)>\n" +
            "<!ELEMENT Name (#PCDATA)>\n" +
            "<!ELEMENT Location (#PCDATA)>\n" +
            "<!ELEMENT Comment (#PCDATA)>\n" +
            "<!ELEMENT Command (#PCDATA)>\n" +
            "<!ELEMENT Media (Name, Table+)>\n" +
            "<!ELEMENT Table (URL, Name?, Description?, Validity?, (UTF8 | ANSI | OEM | Macintosh)?, DecimalSymbol?, DigitGroupingSymbol?, SkipNumBytes?, Range?, (VariableLength | FixedLength))>\n" +
            "<!ELEMENT URL (#PCDATA)>\n" +
            "<!ELEMENT Description (#PCDATA)>\n" +
            "<!ELEMENT Validity (Range, Format?)>\n" +
            "<!ELEMENT Range (From, To?)>\n" +
            "<!ELEMENT From (#PCDATA)>\n" +
            "<!ELEMENT To (#PCDATA)>\n" +
            "<!ELEMENT Format (#PCDATA)>\n" +
            "<!ELEMENT UTF8 EMPTY>\n" +
            "<!ELEMENT ANSI EMPTY>\n" +
            "<!ELEMENT OEM EMPTY>\n" +
            "<!ELEMENT Macintosh EMPTY>\n" +
            "<!ELEMENT DecimalSymbol (#PCDATA)>\n" +
            "<!ELEMENT DigitGroupingSymbol (#PCDATA)>\n" +
            "<!ELEMENT SkipNumBytes (#PCDATA)>\n" +
            "<!ELEMENT VariableLength (ColumnDelimiter?, RecordDelimiter?, TextEncapsulator?, VariablePrimaryKey*, VariableColumn*, ForeignKey*)>\n" +
            "<!ELEMENT FixedLength (RecordLength?, FixedPrimaryKey*, FixedColumn*, ForeignKey*)>\n" +
            "<!ELEMENT ColumnDelimiter (#PCDATA)>\n" +
            "<!ELEMENT RecordDelimiter (#PCDATA)>\n" +
            "<!ELEMENT TextEncapsulator (#PCDATA)>\n" +
            "<!ELEMENT RecordLength (#PCDATA)>\n" +
            "<!ELEMENT VariablePrimaryKey (Name, Description?, (Numeric | AlphaNumeric | Date), Map*)>\n" +
            "<!ELEMENT VariableColumn (Name, Description?, (Numeric | AlphaNumeric | Date), Map*)>\n" +
            "<!ELEMENT FixedPrimaryKey (Name, Description?, (Numeric | AlphaNumeric | Date), Map*, FixedRange)>\n" +
            "<!ELEMENT FixedColumn (Name, Description?, (Numeric | AlphaNumeric | Date), Map*, FixedRange)>\n" +
            "<!ELEMENT FixedRange (From, (To | Length))>\n" +
            "<!ELEMENT Length (#PCDATA)>\n" +
            "<!ELEMENT Numeric (ImpliedAccuracy | Accuracy)?>\n" +
            "<!ELEMENT ImpliedAccuracy (#PCDATA)>\n" +
            "<!ELEMENT Accuracy (#PCDATA)>\n" +
            "<!ELEMENT AlphaNumeric (MaxLength?)>\n" +
            "<!ELEMENT MaxLength (#PCDATA)>\n" +
            "<!ELEMENT Date (Format?)>\n" +
            "<!ELEMENT Map (Description?, From, To)>\n" +
            "<!ELEMENT ForeignKey (Name+, References)>\n" +
            "<!ELEMENT References (#PCDATA)>\n";

        /// <summary>
        /// The profile and practitioner arguments use the literal "ALL" to switch their filter off.
        /// startDate and endDate bound every table by calendar day and also become the Validity
        /// range of each table in the index. fileName is overwritten if it already exists.
        /// </summary>
        private async Task ExportGoBdArchiveAsync(
            DateTime startDate,
            DateTime endDate,
            string selectedProfileId,
            string selectedPractitioner,
            bool isTaxRedacted,
            string selectedProfileName,
            string fileName)
        {
            // The GUID in "N" format makes the folder name unique per call, so two exports running
            // at once do not mix their files.
            string tempDir = Path.Combine(Path.GetTempPath(), $"GoBD_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDir);
            // Every file is written as UTF-8 without a byte order mark, which is what the
            // `<UTF8/>` element in the index declares.
            var utf8NoBom = new UTF8Encoding(false);
            // Amounts are passed to FormatAmount with the German culture, matching the decimal
            // comma and grouping dot declared in the index.
            CultureInfo deNum = CultureInfo.GetCultureInfo("de-DE");
            // Settings from the current license supply the reminder fee rules, the default tax
            // note and the supplier name and location.
            PracticeSettingsModel praxisSettings = AppLicenseManager.GetCurrentLicense();

            // All rows of each table are loaded up front and filtered in memory below.
            List<PatientEntity> patients = await _db.GetAllPatientsAsync();
            // ToDictionary throws ArgumentException on a duplicate patient Id, which ends the
            // export before any CSV file is written.
            Dictionary<string, PatientEntity> patientById = patients.ToDictionary(p => p.Id, p => p);
            List<InvoiceEntity> allInvoices = await _db.GetAllInvoicesAsync();
            List<CashbookEntryEntity> allCashbook = await _db.GetAllCashbookEntriesAsync();
            List<CommissionEntity> allCommissions = await _db.GetAllCommissionsAsync();
            List<AuditLogEntry> allLogs = await _db.GetAllAuditLogsAsync();

            // Compares dates only and includes both ends, so an entry at 18:30 on the end day
            // still counts.
            bool InRange(DateTime date) => date.Date >= startDate.Date && date.Date <= endDate.Date;

            // Returns the configured reminder fee only when the invoice is neither canceled nor a
            // "Storno" document, its reminder level has reached the configured threshold and the
            // fee has not been waived; otherwise 0. The result feeds GetRevenueFlows so that fee
            // income is part of the flow dates checked below.
            decimal ReminderFeeOf(InvoiceEntity x) =>
                !x.IsCanceled && x.Zahlart != "Storno" && x.ReminderLevel >= praxisSettings.MahngebuehrAbStufe && !x.IsMahngebuehrErlassen
                    ? praxisSettings.Mahngebuehr
                    : 0m;

            // Invoices
            IEnumerable<InvoiceEntity> invoiceQuery = allInvoices.Where(i =>
                !i.IsZurueckgehalten
                && !string.Equals(i.RechnungsNummer, "ENTWURF", StringComparison.OrdinalIgnoreCase)
                && i.Zahlart != "System-Korrektur"
                && (InRange(i.RechnungsDatum) || i.GetRevenueFlows(ReminderFeeOf(i)).Any(flow => InRange(flow.Item1))));
            // The LINQ chain is deferred, so these extra filters add to the query above and
            // nothing runs until ToList.
            if (selectedProfileId != "ALL")
            {
                invoiceQuery = invoiceQuery.Where(i => i.ProfilId == selectedProfileId);
            }
            if (selectedPractitioner != "ALL")
            {
                // Only invoices are filtered by practitioner; expenses, other income and audit
                // logs ignore this argument.
                invoiceQuery = invoiceQuery.Where(i => PdfGenerationService.MatchesPractitionerFilter(i, selectedPractitioner));
            }
            // An invoice qualifies if its own date or any revenue flow date (Item1) falls in
            // range, so an older invoice paid inside the period is exported too. Held-back
            // invoices, those numbered "ENTWURF" in any casing, and "System-Korrektur" entries are
            // never exported.
            List<InvoiceEntity> invoices = invoiceQuery.OrderBy(i => i.RechnungsDatum).ThenBy(i => i.RechnungsNummer).ToList();

            var sbInv = new StringBuilder();
            // The column order of this header, of each row below and of the Rechnungen table in
            // index.xml must stay identical.
            sbInv.AppendLine("InvoiceId;RechnungsNummer;RechnungsDatum;LeistungsDatum;Kundennummer;Empfaenger;ProfilId;Zahlart;SummeNetto;SummeMwSt;SummeBrutto;BetragBezahlt;ZahlungsDatum;Status;UmsatzsteuerHinweis");
            var sbPos = new StringBuilder();
            sbPos.AppendLine("PositionId;InvoiceId;RechnungsNummer;PositionNr;Ziffer;LeistungText;Menge;Faktor;Einzelpreis;Zeilenbetrag");

            foreach (InvoiceEntity inv in invoices)
            {
                // Items are fetched with one database call per invoice.
                List<InvoiceItemEntity> items = await _db.GetInvoiceItemsAsync(inv.Id);
                // A null PatientId is looked up as an empty string, which finds no patient and
                // leaves patient null.
                patientById.TryGetValue(inv.PatientId ?? string.Empty, out PatientEntity? patient);
                // The number stored on the invoice wins when positive; otherwise the patient's
                // current number is used, and 0 means none. Example: snapshot 0 and patient number
                // 412 gives 412; with no patient found it gives 0, and the Kundennummer column
                // stays empty.
                int customerNumber = inv.Snapshot_Kundennummer > 0 ? inv.Snapshot_Kundennummer : patient?.Kundennummer ?? 0;

                // A blank tax note on the invoice falls back to the practice-wide note, and to an
                // empty string if that is null too.
                string taxNote = string.IsNullOrWhiteSpace(inv.UmsatzsteuerBefreiung)
                    ? praxisSettings.UmsatzsteuerBefreiung ?? string.Empty
                    : inv.UmsatzsteuerBefreiung;

                // A zero-VAT invoice counts as a medical exemption unless its note contains any of
                // the four listed phrases, ignoring case.
                bool isMedicalExemption = inv.SummeMwSt == 0m
                    && !taxNote.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase)
                    && !taxNote.Contains("§ 19", StringComparison.OrdinalIgnoreCase)
                    && !taxNote.Contains("§19", StringComparison.OrdinalIgnoreCase)
                    && !taxNote.Contains("Keine", StringComparison.OrdinalIgnoreCase);
                // Items whose code is exactly two spaces never become positions, but a non-blank
                // text on one of them counts as a diagnosis here.
                bool hasDiagnosis = !string.IsNullOrWhiteSpace(inv.Diagnose)
                    || items.Any(it => it.Ziffer == "  " && !string.IsNullOrWhiteSpace(it.LeistungText));
                // Zero VAT together with a diagnosis also marks health data. Example: VAT 0, note
                // "Kleinunternehmer nach § 19" and a filled Diagnose gives isMedicalExemption
                // false, hasDiagnosis true and isHealthData true.
                bool isHealthData = isMedicalExemption || (inv.SummeMwSt == 0m && hasDiagnosis);
                // Redaction is applied only when the caller asked for it and this invoice is
                // judged to carry health data; amounts are never redacted.
                bool redact = isTaxRedacted && isHealthData;

                // The customer number replaces the name when known; otherwise the first five
                // characters of PatientId are used. Example: "abc12345" gives "Patient abc12",
                // while an id shorter than five characters or a null id gives "Patient Anonym".
                string recipient = redact
                    ? (customerNumber > 0
                        ? $"Patient Kd.-Nr. {customerNumber}"
                        : "Patient " + ((inv.PatientId ?? "").Length >= 5 ? inv.PatientId!.Substring(0, 5) : "Anonym"))
                    : inv.GetFallbackPatientDisplayName();

                // The checks run in this order, so a "Storno" document is always
                // "Storno-Gegenbeleg", and a canceled invoice shows "Storniert" even if it has a
                // payment date. Any amount paid without a payment date yields "Teilbezahlt".
                string status = inv.Zahlart == "Storno" ? "Storno-Gegenbeleg"
                    : inv.IsCanceled ? "Storniert"
                    : inv.ZahlungsDatum.HasValue ? "Bezahlt"
                    : inv.BetragBezahlt > 0m ? "Teilbezahlt"
                    : "Offen";

                // Dates use the fixed yyyy-MM-dd pattern declared as YYYY-MM-DD in the index.
                // ZahlungsDatum may be empty, which is why the index types it as AlphaNumeric
                // rather than Date.
                sbInv.AppendLine(string.Join(";", new[]
                {
                    QuoteCsvField(inv.Id),
                    QuoteCsvField(inv.RechnungsNummer),
                    inv.RechnungsDatum.ToString("yyyy-MM-dd"),
                    inv.BehandlungsDatum.ToString("yyyy-MM-dd"),
                    QuoteCsvField(customerNumber > 0 ? customerNumber.ToString() : string.Empty),
                    QuoteCsvField(recipient),
                    QuoteCsvField(inv.ProfilId),
                    QuoteCsvField(inv.Zahlart),
                    FormatAmount(inv.SummeNetto, deNum),
                    FormatAmount(inv.SummeMwSt, deNum),
                    FormatAmount(inv.SummeBrutto, deNum),
                    FormatAmount(inv.BetragBezahlt, deNum),
                    QuoteCsvField(inv.ZahlungsDatum.HasValue ? inv.ZahlungsDatum.Value.ToString("yyyy-MM-dd") : string.Empty),
                    QuoteCsvField(status),
                    QuoteCsvField(taxNote)
                }));

                // Counts only the items actually written, so position numbers run 1, 2, 3 without
                // gaps even when entries are skipped.
                int positionNumber = 0;
                // Entries with the code "ADD_BUTTON" are left out of the export.
                foreach (InvoiceItemEntity item in items.Where(x => x.Ziffer != "ADD_BUTTON"))
                {
                    // Lines whose code is exactly two spaces are only used for the diagnosis test
                    // above and get no position row.
                    if (item.Ziffer == "  ")
                    {
                        continue;
                    }

                    positionNumber++;
                    // A stored factor of 0 is treated as 1, and the substituted value is also what
                    // appears in the Faktor column.
                    decimal factor = item.Faktor == 0m ? 1m : item.Faktor;
                    // Positions coded "TERMIN" or a single space always carry 0. Other lines round
                    // half away from zero, so 10.125 × 1 × 1 becomes 10.13, not the 10.12 that
                    // banker's rounding would give.
                    decimal lineAmount = item.Ziffer == "TERMIN" || item.Ziffer == " "
                        ? 0m
                        : Math.Round(item.Einzelpreis * item.Menge * factor, 2, MidpointRounding.AwayFromZero);
                    // Discount lines stay readable even on redacted invoices, so the line amounts
                    // can still be matched against the totals.
                    bool isDiscount = string.Equals(item.Ziffer, "RABATT", StringComparison.OrdinalIgnoreCase);
                    // On a redacted invoice every code except "TERMIN", the single-space code and
                    // discounts is replaced; unredacted codes are trimmed and null becomes empty.
                    string code = redact && item.Ziffer != "TERMIN" && item.Ziffer != " " && !isDiscount
                        ? "GESCHWAERZT"
                        : (item.Ziffer ?? string.Empty).Trim();
                    // Discount texts stay visible; every other text on a redacted invoice is
                    // replaced by the fixed legal reference.
                    string text = !redact || isDiscount
                        ? item.LeistungText ?? string.Empty
                        : "Heilkundliche Behandlung (§ 203 StGB / Art. 9 DSGVO)";

                    sbPos.AppendLine(string.Join(";", new[]
                    {
                        QuoteCsvField(item.Id),
                        QuoteCsvField(inv.Id),
                        QuoteCsvField(inv.RechnungsNummer),
                        positionNumber.ToString(),
                        QuoteCsvField(code),
                        QuoteCsvField(text),
                        FormatAmount(item.Menge, deNum),
                        FormatAmount(factor, deNum),
                        FormatAmount(item.Einzelpreis, deNum),
                        FormatAmount(lineAmount, deNum)
                    }));
                }
            }

            // Both invoice files are written only after the loop, from the complete buffers.
            File.WriteAllText(Path.Combine(tempDir, "rechnungen.csv"), sbInv.ToString(), utf8NoBom);
            File.WriteAllText(Path.Combine(tempDir, "rechnungspositionen.csv"), sbPos.ToString(), utf8NoBom);

            // Expenses
            IEnumerable<CashbookEntryEntity> cashbookQuery = allCashbook.Where(c => InRange(c.Datum));
            if (selectedProfileId != "ALL")
            {
                cashbookQuery = cashbookQuery.Where(c => c.ProfilId == selectedProfileId);
            }
            // CreatedAt breaks ties between entries on the same day, so the row order stays the
            // same from one export to the next.
            List<CashbookEntryEntity> cashbookEntries = cashbookQuery.OrderBy(c => c.Datum).ThenBy(c => c.CreatedAt).ToList();

            var sbCash = new StringBuilder();
            // The header, row fields and the AusgabenBelege table in the index must list the same
            // columns in the same order.
            sbCash.AppendLine("EntryId;Datum;BelegNummer;Kategorie;Skr03Konto;Beschreibung;BetragEingang;BetragAusgang;Steuerart;ReverseChargeSatz;ReverseChargeSteuer;ProfilId;BelegDatei");
            foreach (CashbookEntryEntity entry in cashbookEntries)
            {
                // The SKR03 account column comes from the category through
                // MapExpenseCategoryToSkr03 and is not stored on the entry.
                sbCash.AppendLine(string.Join(";", new[]
                {
                    QuoteCsvField(entry.Id),
                    entry.Datum.ToString("yyyy-MM-dd"),
                    QuoteCsvField(entry.BelegNummer),
                    QuoteCsvField(entry.Kategorie),
                    QuoteCsvField(MapExpenseCategoryToSkr03(entry.Kategorie)),
                    QuoteCsvField(entry.Beschreibung),
                    FormatAmount(entry.BetragEingang, deNum),
                    FormatAmount(entry.BetragAusgang, deNum),
                    QuoteCsvField(string.IsNullOrWhiteSpace(entry.TaxTreatment) ? "Standard" : entry.TaxTreatment),
                    FormatAmount(entry.ReverseChargeTaxRate * 100m, deNum),
                    FormatAmount(entry.ReverseChargeTaxAmount, deNum),
                    QuoteCsvField(entry.ProfilId),
                    QuoteCsvField(entry.AttachmentFile)
                }));
            }
            File.WriteAllText(Path.Combine(tempDir, "ausgaben_belege.csv"), sbCash.ToString(), utf8NoBom);

            // Other income
            IEnumerable<CommissionEntity> commissionQuery = allCommissions.Where(c => InRange(c.Datum));
            if (selectedProfileId != "ALL")
            {
                commissionQuery = commissionQuery.Where(c => c.ProfilId == selectedProfileId);
            }
            List<CommissionEntity> commissions = commissionQuery.OrderBy(c => c.Datum).ThenBy(c => c.CreatedAt).ToList();

            var sbCom = new StringBuilder();
            // Unlike the expense rate, MwStProzent is written exactly as stored, without scaling
            // by 100.
            sbCom.AppendLine("CommissionId;Datum;BelegNummer;Kategorie;Partner;Beschreibung;BetragNetto;MwStProzent;MwStBetrag;BetragBrutto;ProfilId;BelegDatei");
            foreach (CommissionEntity commission in commissions)
            {
                sbCom.AppendLine(string.Join(";", new[]
                {
                    QuoteCsvField(commission.Id),
                    commission.Datum.ToString("yyyy-MM-dd"),
                    QuoteCsvField(commission.BelegNummer),
                    QuoteCsvField(commission.KategorieKey),
                    QuoteCsvField(commission.Partner),
                    QuoteCsvField(commission.Beschreibung),
                    FormatAmount(commission.BetragNetto, deNum),
                    FormatAmount(commission.MwStProzent, deNum),
                    FormatAmount(commission.MwStBetrag, deNum),
                    FormatAmount(commission.BetragBrutto, deNum),
                    QuoteCsvField(commission.ProfilId),
                    QuoteCsvField(commission.AttachmentFile)
                }));
            }
            File.WriteAllText(Path.Combine(tempDir, "sonstige_einnahmen.csv"), sbCom.ToString(), utf8NoBom);

            // Audit log
            List<AuditLogEntry> logs = allLogs
                .Where(l => InRange(l.CreatedAt))
                .OrderBy(l => l.SequenceNumber > 0L ? 1 : 0)
                .ThenBy(l => l.SequenceNumber)
                .ThenBy(l => l.CreatedAt)
                .ToList();

            var sbLog = new StringBuilder();
            sbLog.AppendLine("LogId;SequenceNumber;Datum;Zeitstempel;TableName;RecordId;Action;Benutzer;Details;PreviousHash;CurrentHash");
            foreach (AuditLogEntry log in logs)
            {
                // Patient-table entries whose data starts with "{" after leading whitespace are
                // replaced by a fixed marker; all other data is exported as stored, and null
                // becomes empty.
                string details = log.TableName == "Patients"
                    && !string.IsNullOrWhiteSpace(log.SerializedData)
                    && log.SerializedData.TrimStart().StartsWith("{")
                        ? "[DSGVO Art. 9 / § 203 StGB geschwärzter Alt-Stammdatensatz]"
                        : log.SerializedData ?? string.Empty;

                // PreviousHash and CurrentHash are copied as stored, so redacting Details does not
                // change the chain values in the export.
                sbLog.AppendLine(string.Join(";", new[]
                {
                    QuoteCsvField(log.Id),
                    log.SequenceNumber.ToString(),
                    log.CreatedAt.ToString("yyyy-MM-dd"),
                    QuoteCsvField(log.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff")),
                    QuoteCsvField(log.TableName),
                    QuoteCsvField(log.RecordId),
                    QuoteCsvField(log.Action),
                    QuoteCsvField(log.Benutzer),
                    QuoteCsvField(details),
                    QuoteCsvField(log.PreviousHash),
                    QuoteCsvField(log.CurrentHash)
                }));
            }
            File.WriteAllText(Path.Combine(tempDir, "audit_logs.csv"), sbLog.ToString(), utf8NoBom);

            // The file name has to match the SYSTEM reference in index.xml's DOCTYPE.
            File.WriteAllText(Path.Combine(tempDir, "gdpdu-01-08-2002.dtd"), GdpduDtd, utf8NoBom);

            // Index description
            string supplierName = string.IsNullOrWhiteSpace(praxisSettings.PraxisName)
                ? praxisSettings.Inhaber ?? "Praxis"
                : praxisSettings.PraxisName;
            // A blank PraxisName falls back to Inhaber, and to "Praxis" only when Inhaber is null;
            // a blank PlzOrt becomes "Deutschland".
            string supplierLocation = !string.IsNullOrWhiteSpace(praxisSettings.PlzOrt) ? praxisSettings.PlzOrt : "Deutschland";
            string periodFrom = startDate.ToString("yyyy-MM-dd");
            string periodTo = endDate.ToString("yyyy-MM-dd");

            // Every table gets the requested period, not the dates actually found in its rows.
            string validity = $"      <Validity><Range><From>{periodFrom}</From><To>{periodTo}</To></Range><Format>YYYY-MM-DD</Format></Validity>\n";
            // Shared by every table: the range starting at record 2 skips the single header line
            // each CSV writes first. The record delimiter declared here must match how the rows
            // are ended. The block opens VariableLength, which tableEnd closes, so each table's
            // key and column list has to sit between them.
            const string csvFormat =
                "      <UTF8/>\n" +
                "      <DecimalSymbol>,</DecimalSymbol>\n" +
                "      <DigitGroupingSymbol>.</DigitGroupingSymbol>\n" +
                "      <Range><From>2</From></Range>\n" +
                "      <VariableLength>\n" +
                "        <ColumnDelimiter>;</ColumnDelimiter>\n" +
                "        <RecordDelimiter>&#13;&#10;</RecordDelimiter>\n" +
                "        <TextEncapsulator>&quot;</TextEncapsulator>\n";
            const string tableEnd =
                "      </VariableLength>\n" +
                "    </Table>\n";

            // Free text from settings goes through EscapeXml. The ForeignKey reference
            // "Rechnungen" must equal the Name of the invoice table.
            string indexXml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<!DOCTYPE DataSet SYSTEM \"gdpdu-01-08-2002.dtd\">\n" +
                "<DataSet>\n" +
                "  <Version>1.0</Version>\n" +
                "  <DataSupplier>\n" +
                $"    <Name>{EscapeXml(supplierName)}</Name>\n" +
                $"    <Location>{EscapeXml(supplierLocation)}</Location>\n" +
                $"    <Comment>SolreTo GoBD / GDPdU Z3-Export ({EscapeXml(selectedProfileName)}, Zeitraum {periodFrom} bis {periodTo})</Comment>\n" +
                "  </DataSupplier>\n" +
                "  <Media>\n" +
                "    <Name>GoBD Z3 Archiv</Name>\n" +
                "    <Table>\n" +
                "      <URL>rechnungen.csv</URL>\n" +
                "      <Name>Rechnungen</Name>\n" +
                "      <Description>Ausgangsrechnungen, Gutschriften und Stornobelege</Description>\n" +
                validity +
                csvFormat +
                "        <VariablePrimaryKey><Name>InvoiceId</Name><AlphaNumeric/></VariablePrimaryKey>\n" +
                "        <VariableColumn><Name>RechnungsNummer</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>RechnungsDatum</Name><Date><Format>YYYY-MM-DD</Format></Date></VariableColumn>\n" +
                "        <VariableColumn><Name>LeistungsDatum</Name><Date><Format>YYYY-MM-DD</Format></Date></VariableColumn>\n" +
                "        <VariableColumn><Name>Kundennummer</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Empfaenger</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>ProfilId</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Zahlart</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>SummeNetto</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>SummeMwSt</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>SummeBrutto</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>BetragBezahlt</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>ZahlungsDatum</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Status</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>UmsatzsteuerHinweis</Name><AlphaNumeric/></VariableColumn>\n" +
                tableEnd +
                "    <Table>\n" +
                "      <URL>rechnungspositionen.csv</URL>\n" +
                "      <Name>Rechnungspositionen</Name>\n" +
                "      <Description>Einzelpositionen zu den Ausgangsrechnungen</Description>\n" +
                validity +
                csvFormat +
                "        <VariablePrimaryKey><Name>PositionId</Name><AlphaNumeric/></VariablePrimaryKey>\n" +
                "        <VariableColumn><Name>InvoiceId</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>RechnungsNummer</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>PositionNr</Name><Numeric><Accuracy>0</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>Ziffer</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>LeistungText</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Menge</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>Faktor</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>Einzelpreis</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>Zeilenbetrag</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <ForeignKey><Name>InvoiceId</Name><References>Rechnungen</References></ForeignKey>\n" +
                tableEnd +
                "    <Table>\n" +
                "      <URL>ausgaben_belege.csv</URL>\n" +
                "      <Name>AusgabenBelege</Name>\n" +
                "      <Description>Betriebsausgaben, Eingangsbelege und Storno-Gegenbuchungen</Description>\n" +
                validity +
                csvFormat +
                "        <VariablePrimaryKey><Name>EntryId</Name><AlphaNumeric/></VariablePrimaryKey>\n" +
                "        <VariableColumn><Name>Datum</Name><Date><Format>YYYY-MM-DD</Format></Date></VariableColumn>\n" +
                "        <VariableColumn><Name>BelegNummer</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Kategorie</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Skr03Konto</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Beschreibung</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>BetragEingang</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>BetragAusgang</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>Steuerart</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>ReverseChargeSatz</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>ReverseChargeSteuer</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>ProfilId</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>BelegDatei</Name><AlphaNumeric/></VariableColumn>\n" +
                tableEnd +
                "    <Table>\n" +
                "      <URL>sonstige_einnahmen.csv</URL>\n" +
                "      <Name>SonstigeEinnahmen</Name>\n" +
                "      <Description>Provisionen, sonstige Betriebseinnahmen und Storno-Gegenbuchungen</Description>\n" +
                validity +
                csvFormat +
                "        <VariablePrimaryKey><Name>CommissionId</Name><AlphaNumeric/></VariablePrimaryKey>\n" +
                "        <VariableColumn><Name>Datum</Name><Date><Format>YYYY-MM-DD</Format></Date></VariableColumn>\n" +
                "        <VariableColumn><Name>BelegNummer</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Kategorie</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Partner</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Beschreibung</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>BetragNetto</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>MwStProzent</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>MwStBetrag</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>BetragBrutto</Name><Numeric><Accuracy>2</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>ProfilId</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>BelegDatei</Name><AlphaNumeric/></VariableColumn>\n" +
                tableEnd +
                "    <Table>\n" +
                "      <URL>audit_logs.csv</URL>\n" +
                "      <Name>AuditLogs</Name>\n" +
                "      <Description>Kryptografisch verkettetes GoBD-Änderungs- und Prüfprotokoll</Description>\n" +
                validity +
                csvFormat +
                "        <VariablePrimaryKey><Name>LogId</Name><AlphaNumeric/></VariablePrimaryKey>\n" +
                "        <VariableColumn><Name>SequenceNumber</Name><Numeric><Accuracy>0</Accuracy></Numeric></VariableColumn>\n" +
                "        <VariableColumn><Name>Datum</Name><Date><Format>YYYY-MM-DD</Format></Date></VariableColumn>\n" +
                "        <VariableColumn><Name>Zeitstempel</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>TableName</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>RecordId</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Action</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Benutzer</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>Details</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>PreviousHash</Name><AlphaNumeric/></VariableColumn>\n" +
                "        <VariableColumn><Name>CurrentHash</Name><AlphaNumeric/></VariableColumn>\n" +
                tableEnd +
                "  </Media>\n" +
                "</DataSet>";
            // Written last, after all CSV files it describes are in the folder.
            File.WriteAllText(Path.Combine(tempDir, "index.xml"), indexXml, utf8NoBom);

            // ZipFile.CreateFromDirectory throws if the target file already exists, so an earlier
            // export at the same path is removed first.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            // The files land at the root of the archive, next to index.xml and the DTD, matching
            // the bare file names used in the URL elements.
            ZipFile.CreateFromDirectory(tempDir, fileName);
            // Removes the temp folder and all its files once the archive has been written.
            Directory.Delete(tempDir, true);
        }
    }
}

/*
 * Backs the audit page. It loads the 50 newest audit-log entries into a bindable list and checks
 * the audit hash chain through an audit service. It also exports the full audit log to an Excel
 * workbook, writes a procedure-documentation PDF, and fills gaps in invoice number sequences with
 * canceled placeholder invoices. Observable properties carry the list and the chain-check state to
 * the UI, and IsVerifyingChain keeps two checks from overlapping. LoadDataAsync always ends with a
 * silent chain check, and FixInvoiceGapsAsync calls LoadDataAsync after it saves placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AuditViewModel : ObservableObject
{
    private readonly IDatabaseService _db;
    private readonly ISnackbarService _snackbar;
    private readonly IPdfGenerationService _pdfService;
    private readonly IAuditLogService _auditLogService;

    /// <summary>
    /// Replaced with a new collection on each load rather than changed item by item.
    /// </summary>
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<AuditLogEntry> _auditLogs = new();

    /// <summary>
    /// Starts as true before any check has run, so HasChainCheckResult tells whether this value
    /// comes from a real check.
    /// </summary>
    [ObservableProperty]
    private bool _isChainVerified = true;

    [ObservableProperty]
    private string _chainStatusText = "SHA-256 Hash-Kette wird geprüft...";

    [ObservableProperty]
    private bool _hasChainCheckResult;

    /// <summary>
    /// Set while a check runs; RunHashChainCheckCoreAsync returns at once when it is already set.
    /// </summary>
    [ObservableProperty]
    private bool _isVerifyingChain;

    public AuditViewModel(IDatabaseService db, ISnackbarService snackbar, IPdfGenerationService pdfService, IAuditLogService? auditLogService = null)
    {
        _db = db;
        _snackbar = snackbar;
        _pdfService = pdfService;
        // The audit service may be null here; RunHashChainCheckCoreAsync then resolves one from
        // App.Services at check time.
        _auditLogService = auditLogService!;
    }

    /// <summary>
    /// Returns a fixed redaction marker instead of the payload when the entry belongs to "Patients"
    /// and its payload, after leading whitespace, starts with "{". Other payloads pass through, and
    /// null becomes an empty string. Example: a Patients payload "  {...}" becomes the marker,
    /// while a Patients payload without a leading brace is returned unchanged.
    /// </summary>
    private static string SanitizeAuditDetails(AuditLogEntry l)
    {
        if (l.TableName == "Patients" &&
            !string.IsNullOrWhiteSpace(l.SerializedData) &&
            l.SerializedData.TrimStart().StartsWith("{"))
        {
            return "[DSGVO Art. 9 / § 203 StGB geschwärzter Alt-Stammdatensatz]";
        }

        return l.SerializedData ?? string.Empty;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // Sorts newest first and keeps 50 entries, then builds new AuditLogEntry objects so the
        // redacted text sits on copies, not on the objects the database service returned.
        var logsRaw = await _db.GetAllAuditLogsAsync();
        var logs = logsRaw
            .OrderByDescending(l => l.CreatedAt)
            .Take(50) // Limit to latest 50 entries for performance
            .Select(l => new AuditLogEntry
            {
                Id = l.Id,
                SequenceNumber = l.SequenceNumber,
                TableName = l.TableName,
                RecordId = l.RecordId,
                Action = l.Action,
                SerializedData = SanitizeAuditDetails(l),
                Benutzer = l.Benutzer,
                CreatedAt = l.CreatedAt,
                PreviousHash = l.PreviousHash,
                CurrentHash = l.CurrentHash
            }).ToList();
        AuditLogs = new System.Collections.ObjectModel.ObservableCollection<AuditLogEntry>(logs);
        // No snackbar here, so every load refreshes the chain status quietly.
        await RunHashChainCheckCoreAsync(showNotification: false);
    }

    [RelayCommand]
    private async Task CheckHashChainAsync()
    {
        await RunHashChainCheckCoreAsync(showNotification: true);
    }

    private async Task RunHashChainCheckCoreAsync(bool showNotification)
    {
        // A second call during a running check does nothing and does not wait for the first one.
        if (IsVerifyingChain) return;
        IsVerifyingChain = true;
        ChainStatusText = "Kryptografische SHA-256 Hash-Kette wird verifiziert...";

        try
        {
            // Prefers the injected service and falls back to the application service provider.
            var auditSvc = _auditLogService ?? App.Services?.GetService(typeof(IAuditLogService)) as IAuditLogService;
            // If no audit service can be resolved, the check counts as failed.
            if (auditSvc == null) throw new InvalidOperationException("Audit-Dienst nicht verfügbar.");
            var isValid = await auditSvc.VerifyAuditTrailAsync();

            IsChainVerified = isValid;
            HasChainCheckResult = true;

            // The success text holds the local time of the check, so the status shows when
            // integrity was last confirmed.
            ChainStatusText = isValid
                ? $"Kryptografische SHA-256 Hash-Kette lückenlos & unverändert (geprüft {DateTime.Now:HH:mm:ss} Uhr)"
                : "WARNUNG: Abweichung in der kryptografischen SHA-256 Hash-Kette festgestellt!";

            if (showNotification)
            {
                if (isValid)
                {
                    _snackbar.Show("Integrität bestätigt",
                        "Alle Audit-Einträge und SHA-256-Signaturen sind lückenlos und unverändert.",
                        ControlAppearance.Success,
                        new SymbolIcon { Symbol = SymbolRegular.ShieldCheckmark24 },
                        TimeSpan.FromSeconds(4));
                }
                else
                {
                    _snackbar.Show("Integritätswarnung",
                        "In der Hash-Kette wurde eine Abweichung erkannt! Bitte GoBD-Export prüfen.",
                        ControlAppearance.Danger,
                        new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                        TimeSpan.FromSeconds(6));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including the missing-service case above, counts as a failed check,
            // and its message goes into the status text.
            IsChainVerified = false;
            HasChainCheckResult = true;
            ChainStatusText = "Prüfung fehlgeschlagen: " + ex.Message;
            if (showNotification)
            {
                _snackbar.Show("Prüffehler", ex.Message, ControlAppearance.Danger,
                    new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                    TimeSpan.FromSeconds(5));
            }
        }
        finally
        {
            // Cleared in finally so a failed check cannot leave later checks blocked by the guard.
            IsVerifyingChain = false;
        }
    }

    [RelayCommand]
    private async Task ExportGoBdAsync()
    {
        // Shown before any work starts, because the export may take a moment.
        _snackbar.Show("Export läuft", "GoBD-Protokoll wird für den Prüfer generiert...", ControlAppearance.Info, new SymbolIcon { Symbol = SymbolRegular.Save24 }, TimeSpan.FromSeconds(2));
        try
        {
            var allLogs = await _db.GetAllAuditLogsAsync();
            // Unlike the grid, the export takes every entry, oldest first.
            var logs = allLogs.OrderBy(l => l.CreatedAt).ToList();

            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("GoBD Audit Trail");

            // Header formatting
            sheet.Cell(1, 1).Value = "GoBD Änderungsprotokoll (Verfahrensdokumentation)";
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 16;

            // Layout: title in row 1, row 2 empty, column headers in row 3 and data from row 4.
            // The range A3:G3 must cover every header column if one is added.
            sheet.Cell(3, 1).Value = "Zeitstempel (Lokalzeit)";
            sheet.Cell(3, 2).Value = "Benutzer";
            sheet.Cell(3, 3).Value = "Tabelle";
            sheet.Cell(3, 4).Value = "Aktion";
            sheet.Cell(3, 5).Value = "Datensatz-ID";
            sheet.Cell(3, 6).Value = "Details (Manipulation)";
            sheet.Cell(3, 7).Value = "Kryptografischer Hash (Signatur)";

            var headerRange = sheet.Range("A3:G3");
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

            int row = 4;
            foreach (var l in logs)
            {
                // The timestamp is written as formatted text, not as a date value.
                sheet.Cell(row, 1).Value = l.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
                sheet.Cell(row, 2).Value = l.Benutzer;
                sheet.Cell(row, 3).Value = l.TableName;
                sheet.Cell(row, 4).Value = l.Action;
                sheet.Cell(row, 5).Value = l.RecordId;
                // Uses the same redaction as the grid, so patient payloads are masked in the file
                // too.
                sheet.Cell(row, 6).Value = SanitizeAuditDetails(l);
                sheet.Cell(row, 7).Value = l.CurrentHash;
                row++;
            }

            sheet.Columns().AdjustToContents();

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Exporte");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The file name is precise to the minute, so two exports in the same minute use the
            // same path.
            var filePath = Path.Combine(dir, $"GoBD_Protokoll_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");

            workbook.SaveAs(filePath);
            _snackbar.Show("Erfolgreich", "GoBD-Protokoll gespeichert!", ControlAppearance.Success, new SymbolIcon { Symbol = SymbolRegular.CheckmarkCircle24 }, TimeSpan.FromSeconds(3));
            // Opens the file with the shell's default application. If this throws, the error
            // snackbar follows the success snackbar already shown.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception exp)
        {
            _snackbar.Show("Fehler beim Export", exp.Message, ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
        }
    }

    [RelayCommand]
    private async Task GenerateVerfahrensdokumentationAsync()
    {
        _snackbar.Show("Dokumentation läuft", "System-Parameter werden ausgelesen...", ControlAppearance.Info, new SymbolIcon { Symbol = SymbolRegular.Document24 }, TimeSpan.FromSeconds(2));
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Exporte");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The file name holds only the date, so repeated runs on one day target the same file.
            var filePath = Path.Combine(dir, $"Verfahrensdokumentation_GoBD_{DateTime.Now:yyyyMMdd}.pdf");

            await _pdfService.GenerateVerfahrensdokumentationPdfAsync(filePath);

            _snackbar.Show("Erfolgreich", "Verfahrensdokumentation erstellt!", ControlAppearance.Success, new SymbolIcon { Symbol = SymbolRegular.CheckmarkCircle24 }, TimeSpan.FromSeconds(3));
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _snackbar.Show("Fehler", ex.Message, ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
        }
    }

    [RelayCommand]
    private async Task FixInvoiceGapsAsync()
    {
        try
        {
            // Drops blank numbers and drafts whose number starts with "ENTWURF" in any case.
            // Canceled invoices stay in, so placeholders created earlier count as present numbers.
            var allInvoices = (await _db.GetAllInvoicesAsync())
                .Where(i => !string.IsNullOrWhiteSpace(i.RechnungsNummer) && !i.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The lazy prefix ends at the first hyphen after which only digits remain. Example:
            // "RE-2024-0005" gives prefix "RE-2024-" and number "0005". Numbers with no hyphen
            // before their trailing digits do not match and are skipped.
            var regex = new System.Text.RegularExpressions.Regex(@"^(.*?-)(\d+)$");
            var prefixGroups = allInvoices
                .Select(i => new { Inv = i, Match = regex.Match(i.RechnungsNummer) })
                .Where(x => x.Match.Success)
                .GroupBy(x => x.Match.Groups[1].Value)
                .ToList();

            int filledGaps = 0;

            foreach (var group in prefixGroups)
            {
                var prefix = group.Key;
                // Digit runs beyond int range make int.Parse throw. The outer catch then ends the
                // run, and placeholders already saved remain.
                var sortedList = group.Select(x => new { Invoice = x.Inv, Number = int.Parse(x.Match.Groups[2].Value) })
                                      .OrderBy(x => x.Number).ToList();

                if (!sortedList.Any()) continue;

                // Counting starts after the smallest existing number, so numbers below it are
                // never filled.
                int expectedNext = sortedList.First().Number + 1;

                for (int i = 1; i < sortedList.Count; i++)
                {
                    int currentNum = sortedList[i].Number;

                    // Example: existing 0003 and 0006 give expectedNext 4, which creates 0004 and
                    // 0005. Duplicate numbers skip this loop, because expectedNext is then not
                    // below currentNum.
                    while (expectedNext < currentNum)
                    {
                        // Gap found! Create a placeholder/canceled invoice to fill GoBD sequence.
                        var gapNumStr = $"{prefix}{expectedNext:D4}";
                        // The placeholder copies dates, profile and VAT exemption from the
                        // preceding existing invoice, and carries zero amounts and canceled
                        // status.
                        var ghostInv = new InvoiceEntity
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            RechnungsNummer = gapNumStr,
                            PatientId = "", // Placeholder patient
                            RechnungsDatum = sortedList[i - 1].Invoice.RechnungsDatum,
                            BehandlungsDatum = sortedList[i - 1].Invoice.BehandlungsDatum,
                            SummeBrutto = 0,
                            SummeNetto = 0,
                            SummeMwSt = 0,
                            BetragBezahlt = 0,
                            IsCanceled = true,
                            CancellationReason = "GoBD-Lückendokumentation: Diese Rechnungsnummer wurde übersprungen oder verworfen. Beleg physisch nicht existent.",
                            Zahlart = "System-Korrektur",
                            Diagnose = "Systemgenerierte Lückenfüllung",
                            ProfilId = sortedList[i - 1].Invoice.ProfilId,
                            UmsatzsteuerBefreiung = sortedList[i - 1].Invoice.UmsatzsteuerBefreiung,
                            IsZurueckgehalten = false,
                            ZusatzText = "Automatischer Lückenfüller gem. GoBD zur Wahrung der Belegkontinuität."
                        };

                        // Each placeholder is saved on its own with no line items, so a failure
                        // part-way keeps the ones saved before it.
                        await _db.SaveInvoiceAsync(ghostInv, new List<InvoiceItemEntity>());
                        filledGaps++;
                        expectedNext++;
                    }
                    // Moves the expected number past the current invoice before the next one is
                    // compared.
                    expectedNext = currentNum + 1;
                }
            }

            if (filledGaps > 0)
            {
                // Reloads the audit grid, with its silent chain check, only when something was
                // written.
                await LoadDataAsync();
                _snackbar.Show("GoBD-Lücken geschlossen",
                    $"Es wurden {filledGaps} fehlende Rechnungsnummern erkannt und als 'verworfen' nachdokumentiert.",
                    ControlAppearance.Success, new SymbolIcon { Symbol = SymbolRegular.CheckmarkCircle24 }, TimeSpan.FromSeconds(8));
            }
            else
            {
                _snackbar.Show("Alles fehlerfrei",
                    "Das Rechnungsausgangsbuch ist perfekt! Es wurden keine Lücken in den Nummernkreisen gefunden.",
                    ControlAppearance.Info, new SymbolIcon { Symbol = SymbolRegular.Info24 }, TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception ex)
        {
            _snackbar.Show("Fehler bei der Prüfung", ex.Message, ControlAppearance.Danger, new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 }, TimeSpan.FromSeconds(5));
        }
    }
}

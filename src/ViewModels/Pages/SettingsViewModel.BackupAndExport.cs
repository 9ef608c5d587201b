/*
 * Settings-page commands for data retention, backup, restore, document re-encryption and a full
 * ZIP export, all built on the shared _databaseService, _backupService and _snackbarService. Each
 * command asks for confirmation or a file path first, then does its work inside a try block and
 * reports success or failure through a snackbar or dialog instead of rethrowing. The backup
 * commands share the IsImporting, ImportProgressMessage and ImportProgressValue properties with
 * the view and push progress into them through the UI dispatcher. The export gathers CSVs,
 * receipts, documents and invoice PDFs in a temporary folder, zips that folder and deletes it
 * afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Deletes cashbook entries, commissions, invoices and patient notes dated before the cutoff,
    /// then removes patients left with no notes and no invoices. Each record is deleted with its
    /// own awaited call, so an exception partway through leaves the earlier deletions in place, and
    /// only the error message is shown, not the counts so far.
    /// </summary>
    [RelayCommand]
    private async Task CleanOldDataAsync()
    {
        var confirmation = Views.Windows.AppDialog.Show(
            "Möchtest du wirklich alle Rechnungen, Ausgabenbuchungen, Provisionen und Patientennotizen (Befunde, Dokumente) unwiderruflich löschen, die älter als 10 Jahre sind (Erfüllung der gesetzlichen Löschfrist)?\n\n" +
            "Zudem werden Patienten restlos aus dem System entfernt (DSGVO), wenn nach der Bereinigung keine Daten aus den letzten 10 Jahren bei ihnen mehr vorhanden sind.\n\n" +
            "Achtung: Wenn du aktuell in einer Betriebsprüfung steckst oder ein Rechtsstreit droht, darfst du diese Daten NICHT löschen!\n\nDieser Vorgang kann nicht rückgängig gemacht werden!",
            "⚠️ DSGVO & GoBD Daten bereinigen (> 10 Jahre)",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the dialog, aborts before anything is read
        // or deleted.
        if (confirmation != MessageBoxResult.Yes) return;

        try
        {
            _snackbarService.Show("Löschvorgang läuft", "Alte Daten werden gesucht und sicher gelöscht...", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Sparkle24), TimeSpan.FromSeconds(4));

            // The cutoff is always January 1 of the year ten years back, not today minus ten
            // years. If today falls anywhere in year Y, records dated in year Y−10 or later are
            // kept, and only records from Y−11 or earlier are removed.
            var cutoffDate = new DateTime(DateTime.Today.Year - 10, 1, 1);
            
            // Running counts for the final summary snackbar, one per record kind.
            int deletedNotes = 0;
            int deletedCashbook = 0;
            int deletedCommissions = 0;
            int deletedInvoices = 0;
            int deletedPatients = 0;

            // 1. Alte Cashbook-Einträge löschen
            var allCash = await _databaseService.GetAllCashbookEntriesAsync();
            // Whole tables are loaded and filtered in memory. ToList materialises the selection
            // before the loop starts deleting rows.
            var oldCash = allCash.Where(c => c.Datum < cutoffDate).ToList();
            foreach (var c in oldCash)
            {
                await _databaseService.DeleteCashbookEntryAsync(c);
                deletedCashbook++;
            }

            // 2. Alte Provisionen löschen
            var allComms = await _databaseService.GetAllCommissionsAsync();
            var oldComms = allComms.Where(c => c.Datum < cutoffDate).ToList();
            foreach (var c in oldComms)
            {
                await _databaseService.DeleteCommissionAsync(c);
                deletedCommissions++;
            }

            // 3. Alte Rechnungen löschen
            var allInvoices = await _databaseService.GetAllInvoicesAsync();
            // oldInvoices stays in use after this loop, because step 4 reads its PatientIds to
            // tell which patients had invoices removed here.
            var oldInvoices = allInvoices.Where(i => i.RechnungsDatum < cutoffDate).ToList();
            foreach (var inv in oldInvoices)
            {
                await _databaseService.DeleteInvoiceAsync(inv);
                deletedInvoices++;
            }

            // 4. Patienten prüfen & alte Notizen löschen
            var allPatients = await _databaseService.GetAllPatientsAsync();
            // Invoices must be deleted before this point, so the invoice check in the patient loop
            // only sees invoices from the cutoff year onward.
            var patientsWithOldInvoices = oldInvoices.Select(i => i.PatientId).ToHashSet();
            foreach (var p in allPatients)
            {
                // Notes are fetched per patient. A patient's old notes are removed before deciding
                // whether the whole patient goes.
                var notes = await _databaseService.GetNotesForPatientAsync(p.Id);
                
                // Alte Notizen aus der DB entfernen
                var oldNotes = notes.Where(n => n.CreatedAt < cutoffDate).ToList();
                foreach (var n in oldNotes)
                {
                    await _databaseService.DeletePatientNoteAsync(n);
                    deletedNotes++;
                }

                // Prüfen, ob noch aktuelle Daten zum Patienten gehören
                var remainingNotes = await _databaseService.GetNotesForPatientAsync(p.Id);
                // Both lists are fetched again after the deletions, so they only contain recent
                // data. A patient is deleted only when both are empty and at least one of these
                // holds: old notes were removed, old invoices were removed, or the patient record
                // itself predates the cutoff. A patient created last year with no notes or
                // invoices is kept, because none of the three conditions applies.
                var remainingInvoices = await _databaseService.GetInvoicesForPatientAsync(p.Id);

                // Wenn der Patient (nach Löschen der alten) keine Notizen mehr hat UND keine Rechnungen,
                // und nur alte Daten hatte oder selbst alt ist, wird der gesamte Patient restlos gelöscht.
                if (!remainingNotes.Any() && !remainingInvoices.Any() && (oldNotes.Any() || patientsWithOldInvoices.Contains(p.Id) || p.CreatedAt < cutoffDate))
                {
                    await _databaseService.DeletePatientAsync(p);
                    deletedPatients++;
                }
            }

            // Reports all five counters. Cashbook entries and commissions are not tied to
            // patients, so they never affect which patients are deleted.
            _snackbarService.Show("Erfolgreich bereinigt", $"{deletedInvoices} Rechnungen, {deletedNotes} Notizen, {deletedCashbook} Ausgaben, {deletedCommissions} Provisionen und {deletedPatients} inaktive Patientenakte(n) gelöscht.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(8));
        }
        catch (Exception ex)
        {
            _snackbarService.Show("Fehler", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Dismiss24), TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Database-only manual backup. IsImporting drives the progress display bound to
    /// ImportProgressMessage and ImportProgressValue.
    /// </summary>
    [RelayCommand]
    private async Task ManualQuickBackupAsync()
    {
        IsImporting = true;
        ImportProgressMessage = "Schnelles Backup (nur Datenbank) wird erstellt...";
        ImportProgressValue = 0;

        try
        {
            // Marshals each progress report onto the UI thread with Dispatcher.Invoke, so the
            // bound properties are set there whichever thread the backup service reports from.
            Action<string, int> callback = (msg, val) =>
            {
                Application.Current.Dispatcher.Invoke(() => {
                    ImportProgressMessage = msg;
                    ImportProgressValue = val;
                });
            };

            // fullBackup false selects the database-only variant of RunManualBackupAsync.
            // ManualFullBackupAsync below passes true.
            await _backupService.RunManualBackupAsync(fullBackup: false, progressCallback: callback);
            _snackbarService.Show("Sicherung erfolgreich", "Die Datenbank und Einstellungen wurden rasend schnell gesichert.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(4));
        }
        catch (Exception ex)
        {
            _snackbarService.Show("Fehler", $"Sicherung fehlgeschlagen: {ex.Message}", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Dismiss24), TimeSpan.FromSeconds(5));
        }
        finally
        {
            // After success or failure, the last progress state stays visible for half a second
            // before IsImporting is cleared.
            await Task.Delay(500);
            IsImporting = false;
        }
    }

    /// <summary>
    /// Same flow as ManualQuickBackupAsync, except fullBackup is true and the start and success
    /// texts differ.
    /// </summary>
    [RelayCommand]
    private async Task ManualFullBackupAsync()
    {
        IsImporting = true;
        ImportProgressMessage = "Voll-Backup (inkl. aller Praxis-Dokumente) wird gestartet...";
        ImportProgressValue = 0;

        try
        {
            Action<string, int> callback = (msg, val) =>
            {
                Application.Current.Dispatcher.Invoke(() => {
                    ImportProgressMessage = msg;
                    ImportProgressValue = val;
                });
            };

            await _backupService.RunManualBackupAsync(fullBackup: true, progressCallback: callback);
            _snackbarService.Show("Voll-Sicherung erfolgreich", "Komplette Praxis (Datenbank + Dokumente) wurde als ZIP gesichert.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(6));
        }
        catch (Exception ex)
        {
            _snackbarService.Show("Fehler", $"Sicherung fehlgeschlagen: {ex.Message}", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Dismiss24), TimeSpan.FromSeconds(5));
        }
        finally
        {
            await Task.Delay(500);
            IsImporting = false;
        }
    }

    /// <summary>
    /// Removes repeated notes per patient. Two notes count as duplicates when category, content and
    /// calendar day of CreatedAt all match, so time of day is ignored.
    /// </summary>
    [RelayCommand]
    private async Task CleanDuplicateNotesAsync()
    {
        try
        {
            var patients = await _databaseService.GetAllPatientsAsync();
            int removed = 0;
            
            foreach (var p in patients)
            {
                var notes = await _databaseService.GetNotesForPatientAsync(p.Id);
                // Inside each group the first note, in the order GetNotesForPatientAsync returns
                // them, is kept and the rest are deleted. Three identical notes written at
                // different hours of the same day leave one note and add two to removed.
                var duplicates = notes
                    .GroupBy(n => new { n.Kategorie, n.Inhalt, Datum = n.CreatedAt.Date })
                    .SelectMany(g => g.Skip(1))
                    .ToList();

                foreach (var dup in duplicates)
                {
                    await _databaseService.DeletePatientNoteAsync(dup);
                    removed++;
                }
            }
            
            _snackbarService.Show("Bereinigt", $"{removed} doppelte Notizen wurden aus der Datenbank entfernt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
        }
        catch (Exception ex)
        {
            _snackbarService.Show("Fehler", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Dismiss24), TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>
    /// Restores a backup ZIP chosen by the user. Cancelling the file dialog leaves picked false, so
    /// nothing else runs.
    /// </summary>
    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        OpenFileDialog dlg = new OpenFileDialog { Title = "Backup (.zip) auswählen", Filter = "ZIP Archive|*.zip" };
        bool picked = dlg.ShowDialog() == true;
        // When TryRestoreCloudBackupAsync returns true for the chosen file, that call has handled
        // the restore and the method returns before the confirmation prompt below.
        if (picked && await TryRestoreCloudBackupAsync(dlg.FileName))
        {
            return;
        }
        if (picked)
        {
            var result = Views.Windows.AppDialog.Show("Möchtest du dieses Backup wirklich wiederherstellen?\n\nAlle aktuellen Daten werden überschrieben und das Programm wird danach neu gestartet.", "Backup wiederherstellen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _snackbarService.Show("Wiederherstellung läuft", "Backup wird entpackt und eingespielt...", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Sync16), TimeSpan.FromSeconds(5));
                    // RestoreDatabaseAsync gets the ZIP path itself. The application is then shut
                    // down rather than reloaded, and the dialog asks the user to start it again by
                    // hand.
                    await _databaseService.RestoreDatabaseAsync(dlg.FileName);
                    Views.Windows.AppDialog.Show("Das Backup wurde erfolgreich wiederhergestellt! Das Programm wird nun beendet, um die neuen Daten zu laden. Bitte starte es danach neu.", "Erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Fehler", $"Wiederherstellung fehlgeschlagen: {ex.Message}", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Dismiss24), TimeSpan.FromSeconds(8));
                }
            }
        }
    }

    /// <summary>
    /// Clears the migration flag in the settings file, then opens the document migration window
    /// right away with the database key.
    /// </summary>
    [RelayCommand]
    private void RestartDocumentMigration()
    {
        var result = Views.Windows.AppDialog.Show(
            "Möchtest du den DSGVO-Verschlüsselungs-Assistenten für Dokumente wirklich manuell starten?\n\n" +
            "Dies ist nur nützlich, wenn du alte, unverschlüsselte Dateien per Hand in den Patienten-Ordner kopiert hast.",
            "Verschlüsselung neu starten",
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // Setze das Flag in den AppSettings zurück
                string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
                // A missing settings file is treated as an empty JSON object, so deserialisation
                // yields a default AppSettingsModel, and that model is then written with the flag
                // set to false.
                string settingsJson = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "{}";
                // Reading ignores property-name case. Writing uses the serializer's default naming
                // with indentation, so the file is rewritten with the model's own property names.
                var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(settingsJson, opts) ?? new AppSettingsModel();
                settings.HasMigratedDocumentsToAes = false;
                var writeOpts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(settingsPath, System.Text.Json.JsonSerializer.Serialize(settings, writeOpts));

                // Zeige den Assistent und starte die Verschlüsselung
                var crypto = App.Services.GetRequiredService<ICryptoService>();
                // The unprotected database key is passed to the migration window. ShowDialog
                // blocks until the window closes, so the success snackbar follows its closing.
                string dbPassword = crypto.RetrieveAndUnprotectDbKey();
                var migrationWin = new Views.Windows.DocumentMigrationWindow(dbPassword);
                migrationWin.ShowDialog();

                _snackbarService.Show("Erfolgreich", "Die Dokumenten-Verschlüsselung wurde abgeschlossen.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(4));
            }
            catch (Exception ex)
            {
                _snackbarService.Show("Fehler", $"Verschlüsselung fehlgeschlagen: {ex.Message}", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Dismiss24), TimeSpan.FromSeconds(5));
            }
        }
    }

    /// <summary>
    /// Full export: writes CSVs, receipts, decrypted documents, notes and invoice PDFs into a
    /// temporary folder, zips it to the chosen path and removes the folder in every case.
    /// </summary>
    [RelayCommand]
    private async Task ExportAllDataAsync()
    {
        var saveDialog = new SaveFileDialog
        {
            Title = "Gesamtexport speichern unter...",
            Filter = "ZIP-Archiv (*.zip)|*.zip",
            FileName = $"SolreTo_Gesamtexport_{DateTime.Now:yyyyMMdd_HHmm}.zip"
        };

        if (saveDialog.ShowDialog() != true)
            return;

        // The progress window is built in code. Topmost keeps it above the main window while the
        // export runs.
        var progressWindow = new Wpf.Ui.Controls.FluentWindow()
        {
            Title = "Export läuft...",
            Width = 450,
            Height = 155,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ExtendsContentIntoTitleBar = true,
            WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30))
        };

        var progressGrid = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        var progressText = new System.Windows.Controls.TextBlock
        {
            Text = "Export wird vorbereitet...",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Light"),
            FontSize = 14,
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new System.Windows.Thickness(0, 0, 0, 15),
            TextWrapping = System.Windows.TextWrapping.Wrap
        };

        var progressBar = new System.Windows.Controls.ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 25,
            IsIndeterminate = true,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80))
        };

        progressGrid.Children.Add(progressText);
        progressGrid.Children.Add(progressBar);
        App.WrapWithFluentTitleBar(progressWindow, progressGrid);
        progressWindow.Show();

        // A negative value switches the bar to indeterminate, and any value of 0 or more sets a
        // determinate position. The ZIP step passes −1 because it has no measurable progress.
        Action<string, int> updateProgress = (msg, val) =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                progressText.Text = msg;
                if (val >= 0)
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = val;
                }
                else
                {
                    progressBar.IsIndeterminate = true;
                }
            });
        };

        // A new GUID in "N" format (32 hex digits, no hyphens) keeps each run's folder unique
        // under the system temp path.
        string tempExportDir = Path.Combine(Path.GetTempPath(), "SolreToExport_" + Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(tempExportDir);

            // The fixed percentages 5 to 16 cover the quick table exports. The document and PDF
            // steps receive updateProgress and report their own values.
            updateProgress("Exportiere Stammdaten...", 5);
            string patientsCsvPath = Path.Combine(tempExportDir, "Patienten_Stammdaten.csv");
            await ExportPatientsToCsvAsync(patientsCsvPath);

            updateProgress("Exportiere Rechnungsübersicht...", 10);
            string invoicesCsvPath = Path.Combine(tempExportDir, "Rechnungen_Ubersicht.csv");
            await ExportInvoicesToCsvAsync(invoicesCsvPath);

            updateProgress("Exportiere Ausgaben & Belege...", 12);
            string cashbookCsvPath = Path.Combine(tempExportDir, "Ausgaben_und_Belege.csv");
            await ExportCashbookToCsvAsync(cashbookCsvPath);

            updateProgress("Exportiere Provisionen...", 14);
            string commissionsCsvPath = Path.Combine(tempExportDir, "Provisionen.csv");
            await ExportCommissionsToCsvAsync(commissionsCsvPath);

            updateProgress("Kopiere Ausgabenbelege...", 16);
            string receiptsDir = Path.Combine(tempExportDir, "Ausgabenbelege");
            await ExportExpenseReceiptsAsync(receiptsDir);

            string docsDir = Path.Combine(tempExportDir, "Patientenakten_und_Dokumente");
            await ExportDocumentsAndNotesAsync(docsDir, updateProgress);

            string pdfsDir = Path.Combine(tempExportDir, "Rechnungen_PDFs");
            await ExportInvoicesAsPdfAsync(pdfsDir, updateProgress);

            updateProgress("Verpacke Daten in ZIP-Archiv... (Das kann kurz dauern)", -1);
            // ZipFile.CreateFromDirectory throws if the target file exists, so an earlier file the
            // user chose to overwrite is deleted first.
            if (File.Exists(saveDialog.FileName))
            {
                File.Delete(saveDialog.FileName);
            }
            
            // Compression runs on a thread-pool thread, so the UI thread stays free to repaint the
            // progress window. includeBaseDirectory false puts the exported folders at the root of
            // the archive.
            await Task.Run(() => {
                System.IO.Compression.ZipFile.CreateFromDirectory(tempExportDir, saveDialog.FileName, System.IO.Compression.CompressionLevel.Optimal, false);
            });

            progressWindow.Close();

            Views.Windows.AppDialog.Show(
                $"Der Gesamtexport wurde erfolgreich erstellt!\nAlle Daten, Bilder, Belege, entschlüsselten Dokumente, Notizen und Rechnungs-PDFs befinden sich sicher in der erstellten ZIP-Datei.",
                "Export abgeschlossen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The progress window is closed on both paths before the result dialog, so the Topmost
            // window does not cover the dialog.
            progressWindow.Close();
            Views.Windows.AppDialog.Show($"Fehler beim Exportieren der Daten:\n\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Errors while deleting the temp folder are swallowed, so a locked file cannot replace
            // the export's success or error message.
            if (Directory.Exists(tempExportDir))
            {
                try { Directory.Delete(tempExportDir, true); } catch { }
            }
        }
    }

    private string DecodeUnicode(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return input ?? "";
        
        return System.Text.RegularExpressions.Regex.Replace(
            input, 
            @"\\u([0-9A-Fa-f]{4})", 
            m => ((char)int.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)).ToString());
    }

    /// <summary>
    /// Decides which properties become CSV columns. Nullable types are unwrapped first, so int?
    /// counts like int. Guid, DateTimeOffset, collections and other classes are excluded.
    /// </summary>
    private bool IsSimpleType(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime);
    }

    /// <summary>
    /// Writes one semicolon-separated row per patient. When there are no patients the method
    /// returns before creating a file, so the export has no patient CSV.
    /// </summary>
    private async Task ExportPatientsToCsvAsync(string filePath)
    {
        var patients = await _databaseService.GetAllPatientsAsync();
        var sb = new System.Text.StringBuilder();
        
        if (!patients.Any()) return;

        // Columns are taken from the readable simple-typed properties of PatientEntity by
        // reflection. The header row and every data row follow the same property order because
        // both come from this one list.
        var properties = typeof(PatientEntity).GetProperties()
            .Where(p => p.CanRead && IsSimpleType(p.PropertyType))
            .ToList();
        
        sb.AppendLine(string.Join(";", properties.Select(p => p.Name)));

        foreach (var p in patients.OrderBy(x => x.Nachname))
        {
            var row = properties.Select(prop => 
            {
                var val = prop.GetValue(p);
                // Null property values reach EscapeCsv as null, and each value goes through
                // EscapeCsv before joining.
                return EscapeCsv(val?.ToString());
            });
            sb.AppendLine(string.Join(";", row));
        }

        // The whole CSV is built in memory and written in one call with UTF-8 encoding.
        await File.WriteAllTextAsync(filePath, sb.ToString(), System.Text.Encoding.UTF8);
    }

}

/*
 * Adds maintenance commands to the settings page: deleting document templates, sending feedback,
 * restarting the setup wizard, two data imports and filling invoice-number gaps. Template deletion
 * records the removed id in Settings.DeletedDocumentTemplateIds before persisting the catalogs.
 * Feedback first saves the settings, then rereads settings.json from disk. It builds a mail with
 * an optional diagnostics file, shows it in a modal preview and, only if that reports a send,
 * mails a confirmation copy to the practice address. The wizard restart passes through
 * EnsureMasterOutsideSandbox. The imports and the gap repair report through the shared snackbar
 * service and catch their own exceptions.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Views.Windows;
namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Builds a case-insensitive union of two id lists. A null list counts as empty, blank
        /// entries are dropped and the rest are trimmed. Because HashSet.Add keeps the first
        /// spelling it sees, ["A1 ", "a1", ""] and ["B"] give "A1" and "B". The output order is
        /// whatever the HashSet enumerates, so callers should not depend on it.
        /// </summary>
        private static System.Collections.Generic.List<string> MergeDeletedIds(
            System.Collections.Generic.List<string> a,
            System.Collections.Generic.List<string> b)
        {
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (a != null)
                foreach (var x in a)
                    if (!string.IsNullOrWhiteSpace(x)) set.Add(x.Trim());
            if (b != null)
                foreach (var x in b)
                    if (!string.IsNullOrWhiteSpace(x)) set.Add(x.Trim());
            return set.ToList();
        }

        /// <summary>
        /// The toolkit generates DeleteDocumentTemplateCommand from this method, and the view
        /// passes the template to delete as the command parameter.
        /// </summary>
        [RelayCommand]
        private void DeleteDocumentTemplate(Core.Models.DocumentTemplateItem item)
        {
            // A null parameter changes nothing and does not persist anything.
            if (item == null)
            {
                return;
            }
            // Unhooks the handler first, so later edits to the detached item no longer reach
            // OnDocumentTemplatePropertyChanged.
            item.PropertyChanged -= OnDocumentTemplatePropertyChanged;
            // Items without an id get no deletion record and are only removed from the list.
            if (!string.IsNullOrWhiteSpace(item.Id))
            {
                // The tombstone list can be null in loaded settings, so it is created on first
                // use.
                Settings.DeletedDocumentTemplateIds ??= new System.Collections.Generic.List<string>();
                // The duplicate check is trimmed and case-insensitive, so deleting " T1" and then
                // "t1" stores only one entry.
                if (!Settings.DeletedDocumentTemplateIds.Contains(item.Id.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    Settings.DeletedDocumentTemplateIds.Add(item.Id.Trim());
                }
            }
            DocumentTemplatesList.Remove(item);
            // Clears the selection so the editor does not keep showing a template that is no
            // longer in the list.
            if (SelectedDocumentTemplate == item)
            {
                SelectedDocumentTemplate = null;
            }
            // Persists only after both the list and the tombstone ids are updated, so the saved
            // catalog and its deletion record match.
            PersistCatalogsToSettings();
        }

        [RelayCommand]
        private async Task SendFeedbackAsync()
        {
            // An empty or whitespace-only text stops here with an error snackbar, and no settings
            // are saved.
            if (string.IsNullOrWhiteSpace(FeedbackText))
            {
                _snackbarService.Show("Fehler", "Bitte gib zuerst ein Feedback ein.", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
                return;
            }

            // Zuerst unsere Edits in der GUI klassisch ordentlich persistieren (die settings.json)
            if (SaveSettingsCommand.CanExecute(null))
            {
                SaveSettingsCommand.Execute(null);
            }

            // Hole Daten gezielt frisch aus der settings.json, falls wir gerade im Sandbox-Modus sind 
            // und der DI Container auf der Sandbox-Mailbox festhängt.
            PracticeSettingsModel diskPraxis = null;
            // Any failure here, such as a missing file, a read error or bad JSON, leaves
            // diskPraxis null. Every value below then falls back to the in-memory Praxis.
            try
            {
                string sourceFile = Path.Combine(CurrentAppDataPath, "settings.json");
                if (File.Exists(sourceFile))
                {
                    var content = File.ReadAllText(sourceFile);
                    // Property names are matched case-insensitively, so the file's key casing does
                    // not have to match the model.
                    var appSet = JsonSerializer.Deserialize<AppSettingsModel>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    diskPraxis = appSet?.Praxis;
                }
            }
            catch { /* Fallback auf aktuelle Daten */ }

            string machineId = PraxismanagerV2.Core.Models.HardwareIdHelper.GetMachineId();
            // The disk value is used only when sandbox mode is on and that value is non-blank.
            // Example: in sandbox mode with a disk name "Praxis A", the name becomes "Praxis A
            // (aus Sandbox)". Outside sandbox mode, a blank in-memory name becomes "Unbekannte
            // Praxis".
            string praxisName = !string.IsNullOrWhiteSpace(diskPraxis?.PraxisName) && _databaseService.IsSandboxMode
                ? diskPraxis.PraxisName + " (aus Sandbox)" : (string.IsNullOrWhiteSpace(Praxis.PraxisName) ? "Unbekannte Praxis" : Praxis.PraxisName);

            string inhaber = !string.IsNullOrWhiteSpace(diskPraxis?.Inhaber) && _databaseService.IsSandboxMode
                ? diskPraxis.Inhaber : Praxis.Inhaber;

            string absenderEmail = !string.IsNullOrWhiteSpace(diskPraxis?.Email) && _databaseService.IsSandboxMode
                ? diskPraxis.Email : Praxis.Email;

            string telefon = !string.IsNullOrWhiteSpace(diskPraxis?.Telefon) && _databaseService.IsSandboxMode
                ? diskPraxis.Telefon : Praxis.Telefon;

            // Unlike the fields above, the license tier comes from disk whenever the file gave a
            // non-null value, whether or not sandbox mode is on.
            string liz = diskPraxis?.LicenseTier ?? Praxis.LicenseTier;

            // Sperrt die Manipulierbarkeit des Dates!
            var installDate = PraxismanagerV2.Core.Models.AppLicenseManager.GetOrPersistRealInstallDate();
            // The install date is written as day.month.year, for example 03.11.xxxx style with
            // two-digit day and month.
            string installDateStr = installDate.ToString("dd.MM.yyyy");

            string subject = $"SolreTo Feedback - {praxisName}";
            // The body is the user's text, a separator line, then a block of sender and system
            // details that support can read without opening any attachment.
            string fullBody = $"{FeedbackText}\n\n" +
                              $"-----------------------------------\n" +
                              $"Gesendet von:\n" +
                              $"Praxis: {praxisName}\n" +
                              $"Inhaber: {inhaber}\n" +
                              $"E-Mail: {absenderEmail}\n" +
                              $"Telefon: {telefon}\n" +
                              $"Machine-ID: {machineId}\n" +
                              $"Lizenz-Stufe: {liz} (Sandbox: {_databaseService.IsSandboxMode})\n" +
                              $"Installationsdatum: {installDateStr}\n" +
                              $"SolreTo: {CurrentAppVersion}";

            // Only attachments whose path is non-blank and still exists are kept. Files deleted
            // after they were picked are dropped without a message.
            var attachments = new System.Collections.Generic.List<string>();

            foreach (var att in FeedbackAttachments)
            {
                if (!string.IsNullOrWhiteSpace(att.FullPath) && File.Exists(att.FullPath))
                    attachments.Add(att.FullPath);
            }

            // If anything in this block throws, the diagnostics file is not attached. The feedback
            // still goes out with the other attachments.
            if (IncludeLogFile)
            {
                try
                {
                    // Erstelle eine vollständige Diagnose-Textdatei
                    string tmpLogPath = Path.Combine(Path.GetTempPath(), $"SolreTo_Log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                    using (var sw = new StreamWriter(tmpLogPath))
                    {
                        sw.WriteLine("--- SOLRETO DIAGNOSE LOG ---");
                        sw.WriteLine($"Erstellt am: {DateTime.Now}");
                        sw.WriteLine($"App-Version: {CurrentAppVersion}");
                        sw.WriteLine($"OS Version: {Environment.OSVersion}");
                        sw.WriteLine($".NET Version: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
                        sw.WriteLine($"Maschine: {Environment.MachineName} (Benutzer: {Environment.UserName})");
                        sw.WriteLine($"Machine-ID: {machineId}");
                        sw.WriteLine($"Kerne: {Environment.ProcessorCount}");
                        // GC.GetTotalMemory gives the managed heap in bytes, and the two integer
                        // divisions round it down to whole megabytes: 52,428,800 bytes shows as
                        // 50.
                        sw.WriteLine($"RAM (ca.): {GC.GetTotalMemory(false) / 1024 / 1024} MB reserviert");
                        sw.WriteLine($"AppData Pfad: {CurrentAppDataPath}");
                        sw.WriteLine($"Backup Pfad: {diskPraxis?.BackupFolderPath ?? Praxis.BackupFolderPath}");
                        sw.WriteLine($"Sandbox-Modus: {_databaseService.IsSandboxMode}");
                        sw.WriteLine($"Lizenz-Stufe (settings.json): {liz}");
                        sw.WriteLine($"Lizenzschlüssel vorhanden: {!string.IsNullOrWhiteSpace(diskPraxis?.LicenseKey)}");
                        sw.WriteLine($"Installationsdatum: {installDate:dd.MM.yyyy}");
                        sw.WriteLine($"Echte Praxis (settings.json): {diskPraxis?.PraxisName} | Inhaber: {diskPraxis?.Inhaber} | E-Mail: {diskPraxis?.Email}");
                        sw.WriteLine($"Premium Status: {IsPremium}");
                        sw.WriteLine("\n--- LETZTE AKTIONEN (BREADCRUMBS) ---");
                        sw.WriteLine(PraxismanagerV2.Helpers.BreadcrumbLogger.GetLog());

                        // Auch die gängigsten Log-Dateien aus dem AppData-Folder holen (z.B. "error.log")
                        sw.WriteLine("\n--- LETZTE LOKALE LOG-DATEIEN ---");
                        string logsDir = Path.Combine(CurrentAppDataPath, "Logs");
                        // Candidate logs come from both the Logs subfolder and the root of the app
                        // data folder.
                        var targetFiles = new System.Collections.Generic.List<string>();

                        if (Directory.Exists(logsDir))
                        {
                            targetFiles.AddRange(Directory.GetFiles(logsDir, "*.log"));
                        }

                        // Zusätzlich alle .log Dateien im Root des AppData-Ordners
                        if (Directory.Exists(CurrentAppDataPath))
                        {
                            targetFiles.AddRange(Directory.GetFiles(CurrentAppDataPath, "*.log"));
                        }

                        // Only the three most recently written files across both folders are
                        // copied in. A file that fails to read adds an error line instead of
                        // ending the whole diagnostics file.
                        foreach (var f in targetFiles.OrderByDescending(f => File.GetLastWriteTime(f)).Take(3))
                        {
                            sw.WriteLine($"\nInhalt von: {Path.GetFileName(f)}");
                            sw.WriteLine("-----------------------------------------");
                            try { sw.WriteLine(File.ReadAllText(f)); } catch (Exception ex) { sw.WriteLine($"Konnte nicht gelesen werden: {ex.Message}"); }
                        }
                    }
                    // The path is added only after the writer is disposed, so the attachment is a
                    // closed, fully flushed file.
                    attachments.Add(tmpLogPath);
                }
                catch (Exception) { /* silent fail */ }
            }

            bool wasSent = false;
            // Invoke runs the modal preview on the UI thread and blocks until it closes, which is
            // why wasSent can be read right after.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var emailWindow = App.Services.GetRequiredService<EmailPreviewWindow>();
                emailWindow.LoadDraft("FEEDBACK", "feedback@support.example", subject, fullBody, attachments, "", null);
                emailWindow.ShowDialog();
                wasSent = emailWindow.WasEmailSent;
            });

            // Wenn der Nutzer im Fenster "Abbrechen" drückt, stoppen wir hier und treten nirgends in den Hintergrund-Senden-Prozess ein.
            if (!wasSent)
            {
                return;
            }

            // The confirmation copy goes only to a non-blank sender address. Its failure shows a
            // caution snackbar but does not undo the feedback that was already sent.
            if (!string.IsNullOrWhiteSpace(absenderEmail))
            {
                try
                {
                    var mailService = App.Services.GetRequiredService<IEmailService>();
                    string copySubject = $"Eingangsbestätigung: Dein SolreTo Feedback";
                    string copyBody = $"Hallo {Praxis.Inhaber},\n\n" + 
                                      $"vielen Dank für dein Feedback, wir kümmern uns schnellstmöglich um die Bearbeitung!\n\n" +
                                      $"-----------------------------------\n" + 
                                      $"Deine Nachricht an uns:\n\n\"{FeedbackText}\"\n\n" +
                                      $"Systeminfo: {CurrentAppVersion}\n\n" + 
                                      $"Viele Grüße,\nDein SolreTo Team";

                    // The copy is sent with an empty attachment list, so the diagnostics and user
                    // files go only to support.
                    await mailService.SendEmailAsync(absenderEmail, copySubject, copyBody, new System.Collections.Generic.List<string>());
                    
                    _snackbarService.Show("Feedback gesendet", $"Die Bestätigungskopie wurde erfolgreich an {absenderEmail} verschickt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(6));
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Kopie blockiert", $"Feedback gesendet, aber Kopie an {absenderEmail} schlug fehl: {ex.Message}", Wpf.Ui.Controls.ControlAppearance.Caution, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Warning24), TimeSpan.FromSeconds(8));
                }
            }

            // The form is cleared only after a confirmed send. A cancel returns earlier and keeps
            // the text and attachments for another try.
            FeedbackText = string.Empty;
            FeedbackAttachments.Clear();
            NotifyFeedbackAttachmentState();
        }

        /// <summary>
        /// Gate for master-only actions. It shows a dialog and returns false on refusal, and
        /// callers must stop when that happens. Sandbox mode is checked first, so even the master
        /// sees the demo message there. The action text starts the dialog sentence.
        /// </summary>
        private bool EnsureMasterOutsideSandbox(string action)
        {
            if (_databaseService.IsSandboxMode)
            {
                AppDialog.Show(
                    $"{action} ist im Demo-Modus nicht möglich. Bitte melde dich normal mit deinem Passwort an.",
                    "Nicht verfügbar",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return false;
            }

            if (!AppSession.IsMaster)
            {
                AppDialog.Show(
                    $"{action} darf nur der Master-Admin (Hauptnutzer).",
                    "Keine Berechtigung",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        [RelayCommand]
        private void RestartWizard()
        {
            // The gate runs before the confirmation prompt, so a user without permission never
            // sees it.
            if (!EnsureMasterOutsideSandbox("Den Start-Assistenten neu starten"))
                return;
            var res = AppDialog.Show(
                "Möchtest du den Start-Assistenten wirklich erneut ausführen? Das Programm wird dafür beendet.",
                "Assistent neustarten",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (res == System.Windows.MessageBoxResult.Yes)
            {
                // A missing settings file counts as "{}". A null deserialization result becomes a
                // fresh model, so the write below always has an object to save.
                var content = File.Exists(_settingsFilePath) ? File.ReadAllText(_settingsFilePath) : "{}";
                // This uses default serializer options, which match property names
                // case-sensitively, unlike the feedback reader above.
                var settingsObj = JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(content) ?? new PraxismanagerV2.Core.Models.AppSettingsModel();
                // Only the onboarding flag is changed. Every other property that deserialized is
                // written back as it was, in indented form.
                settingsObj.HasCompletedOnboarding = false;
                PraxismanagerV2.Helpers.SafeFile.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(settingsObj, new JsonSerializerOptions { WriteIndented = true }));

                // Starts a new instance of the same executable and then shuts this one down, so
                // the cleared flag takes effect on the next start. If MainModule is null, the file
                // is already rewritten but no restart happens.
                var executableMain = Process.GetCurrentProcess().MainModule;
                if (executableMain != null)
                {
                    Process.Start(executableMain.FileName);
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }

        [RelayCommand]
        private async Task ImportFromOldDatabaseAsync()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Alte Datenbank (.db) auswählen",
                Filter = "SQLite DB|*.db;*.sqlite"
            };

            // Closing the dialog without choosing a file does nothing.
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    _snackbarService.Show("Import läuft", "Daten werden aus der alten Datenbank übertragen...", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ArrowSync24), TimeSpan.FromSeconds(3));

                    // Patients are migrated by the service itself. Only the service catalog
                    // entries come back here to be merged into the page lists.
                    var result = await _migrationService.MigrateFromOldDatabaseAsync(openFileDialog.FileName);

                    // Kataloge hinzufügen
                    foreach (var leistung in result.Leistungen)
                    {
                        // Entries are de-duplicated by Ziffer and the existing entry wins. An
                        // incoming entry whose Ziffer is already listed is dropped, not merged.
                        if (!LeistungenList.Any(l => l.Ziffer == leistung.Ziffer))
                        {
                            // Handlers are attached before the entry joins the list, so later
                            // edits to the new entries are handled like existing ones.
                            AttachLeistungHandlers(leistung);
                            LeistungenList.Add(leistung);
                        }
                    }
                    // Saves so the merged catalog entries are persisted along with the rest of the
                    // settings.
                    if (SaveSettingsCommand.CanExecute(null))
                    {
                        SaveSettingsCommand.Execute(null);
                    }

                    _snackbarService.Show("Erfolgreich", $"{result.Patients} Patienten sowie alle Kataloge importiert.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    // Errors from the migration, the merge or the save all end here and show only
                    // the exception message.
                    _snackbarService.Show("Fehler beim Import", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                }
            }
        }

        [RelayCommand]
        private async Task ImportFromForeignSystemAsync()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import-Datei auswählen (.xlsx, .csv, .html oder .zip)",
                Filter = "Import-Dateien (*.xlsx;*.csv;*.html;*.htm;*.zip)|*.xlsx;*.csv;*.html;*.htm;*.zip|Alle Dateien (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // IsImporting is set before the try, and the finally block always resets it. This
                // includes the early return on an empty result and a cancelled preview.
                IsImporting = true;
                ImportProgressValue = 0;
                ImportProgressMessage = "Analysiere Export-Paket...";

                try
                {
                    // Progress<T> captures the synchronization context it was created on. Created
                    // here, it runs the callback on the UI thread, so the bound properties can be
                    // set directly.
                    var progress = new System.Progress<PraxismanagerV2.Core.Models.ImportProgress>(p =>
                    {
                        ImportProgressValue = p.Percentage;
                        ImportProgressMessage = p.Message;
                    });

                    // The analysis only builds the preview list. Nothing is written until
                    // ExecuteImportAsync runs with the entries the user chose.
                    var previewList = await _foreignSystemImportService.AnalyzeImportAsync(openFileDialog.FileName, progress);

                    if (previewList.Count == 0)
                    {
                        AppDialog.Show("Es wurden keine gültigen Patienten im gewählten Export gefunden.", "Import", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }

                    // If the preview window is closed without confirming, nothing is imported and
                    // no message is shown.
                    var previewWindow = new ForeignSystemImportPreviewWindow(previewList);

                    if (previewWindow.ShowDialog() == true)
                    {
                        var selectedItems = previewWindow.SelectedItemsToImport;

                        // The same progress reporter is reused, so the bar is reset to zero for
                        // the second phase.
                        ImportProgressMessage = "Importiere Daten...";
                        ImportProgressValue = 0;

                        var report = await _foreignSystemImportService.ExecuteImportAsync(selectedItems, progress);

                        // At most the first five error lines are shown, and "..." is always
                        // appended, even when there are fewer.
                        if (report.HasErrors)
                        {
                            // Kleine Warnung anzeigen
                            AppDialog.Show(
                                $"Der Import ist abgeschlossen, es traten jedoch Fehler auf:\n\n{string.Join("\n", report.ErrorLogs.Take(5))}\n...",
                                "Import-Warnungen",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                        }

                        // The success snackbar also appears after the warning dialog, with the
                        // counts from the report.
                        _snackbarService.Show("Erfolgreich beendet",
                            $"{report.PatientsCreated} Patienten angelegt, {report.TreatmentsCreated} Notizen, {report.PrescriptionsImported} Rezepte, {report.DocumentsImported} PDFs und {report.AppointmentsImported} Termine importiert.",
                            Wpf.Ui.Controls.ControlAppearance.Success,
                            new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24),
                            TimeSpan.FromSeconds(8));
                    }
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Fehler beim Import", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(8));
                }
                finally
                {
                    IsImporting = false;
                }
            }
        }

        [RelayCommand]
        private async Task FixInvoiceGapsAsync()
        {
            try
            {
                var allInvoices = await _databaseService.GetAllInvoicesAsync();
                // Blank numbers and drafts (any number starting with ENTWURF, in any casing) are
                // left out of the gap check.
                var validInvoices = allInvoices.Where(i => !string.IsNullOrWhiteSpace(i.RechnungsNummer) && !i.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)).ToList();

                // The lazy prefix stops at the first hyphen that is followed only by digits up to
                // the end. For "RE-A-0007", "RE-" fails because "A-0007" is not all digits, so the
                // prefix is "RE-A-" and the number is 7. Numbers without a hyphen before the final
                // digits do not match and are ignored.
                var regex = new System.Text.RegularExpressions.Regex(@"^(.*?-)(\d+)$");
                var parsedGroups = validInvoices
                    .Select(i => new { Inv = i, Match = regex.Match(i.RechnungsNummer) })
                    .Where(x => x.Match.Success)
                    .GroupBy(x => x.Match.Groups[1].Value)
                    .ToList();

                int filledGaps = 0;

                foreach (var group in parsedGroups)
                {
                    string prefix = group.Key;
                    var sortedList = group
                        .Select(x => new { Invoice = x.Inv, Number = int.Parse(x.Match.Groups[2].Value) })
                        .OrderBy(x => x.Number)
                        .ToList();

                    if (sortedList.Any())
                    {
                        // Only gaps between the lowest and highest existing numbers are filled,
                        // never before the first or after the last. With 3, 4 and 7, expectedNext
                        // starts at 4. The number 4 matches and moves it to 5. At 7 the loop
                        // creates 5 and 6.
                        int expectedNext = sortedList.First().Number + 1;

                        for (int i = 1; i < sortedList.Count; i++)
                        {
                            int currentNum = sortedList[i].Number;
                            while (expectedNext < currentNum)
                            {
                                // Lücke gefunden: generiere eine stornierte Platzhalter-Rechnung
                                string newNr = $"{prefix}{expectedNext:D4}";
                                // The placeholder is a cancelled invoice with zero amounts and no
                                // patient. Its dates, profile and tax-exemption setting are copied
                                // from the invoice just before the gap, so it sorts and files next
                                // to its neighbours.
                                var cancelled = new InvoiceEntity
                                {
                                    Id = Guid.NewGuid().ToString("N"),
                                    RechnungsNummer = newNr,
                                    PatientId = "",
                                    RechnungsDatum = sortedList[i - 1].Invoice.RechnungsDatum,
                                    BehandlungsDatum = sortedList[i - 1].Invoice.BehandlungsDatum,
                                    SummeBrutto = 0,
                                    SummeNetto = 0,
                                    SummeMwSt = 0,
                                    BetragBezahlt = 0,
                                    IsCanceled = true,
                                    CancellationReason = "GoBD-Lückendokumentation: Diese Rechnungsnummer wurde durch einen Systemabbruch (Softwareversion < 1.0.1) übersprungen oder verworfen. Beleg physisch nicht existent.",
                                    Zahlart = "System-Korrektur",
                                    Diagnose = "Systemgenerierte Lückenfüllung",
                                    ProfilId = sortedList[i - 1].Invoice.ProfilId,
                                    UmsatzsteuerBefreiung = sortedList[i - 1].Invoice.UmsatzsteuerBefreiung,
                                    IsZurueckgehalten = false,
                                    ZusatzText = "Automatischer Lückenfüller gem. GoBD zur Wahrung der Belegkontinuität."
                                };

                                // Each placeholder is saved immediately with no line items. If a
                                // later save throws, the earlier ones stay saved, and the success
                                // count is not shown.
                                await _databaseService.SaveInvoiceAsync(cancelled, new System.Collections.Generic.List<InvoiceItemEntity>());
                                filledGaps++;
                                expectedNext++;
                            }
                            // Jumps past the current number. Duplicate numbers, such as 4 followed
                            // by 4, leave no gap and create nothing.
                            expectedNext = currentNum + 1;
                        }
                    }
                }

                // The summary depends only on the number of placeholders created across all
                // prefixes.
                if (filledGaps > 0)
                {
                    _snackbarService.Show("GoBD-Lücken geschlossen", $"Es wurden {filledGaps} fehlende Rechnungsnummern erkannt und als 'verworfen' nachdokumentiert.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(8));
                }
                else
                {
                    _snackbarService.Show("Alles fehlerfrei", "Das Rechnungsausgangsbuch ist perfekt! Es wurden keine Lücken in den Nummernkreisen gefunden.", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception ex)
            {
                // Failures while loading, parsing or saving are reported only as the exception
                // message.
                _snackbarService.Show("Fehler bei der Prüfung", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
            }
        }
    }
}

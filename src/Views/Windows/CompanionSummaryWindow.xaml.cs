/*
 * Shows a summary for one patient's companion plans. The constructor puts the root session and its
 * archived plans into the plan combo box, builds a report for the selected plan and renders it
 * into the window's text blocks and item lists. Each new combo selection rebuilds and re-renders
 * the report. The buttons act on `_selectedPlan` and `_currentReport`: one writes a PDF to a temp
 * folder and opens it, one stores an encrypted PDF in the patient's documents with a matching note
 * and tries a cloud upload, and one saves the summary text as a note.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Views.Windows
{
    public partial class CompanionSummaryWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly IDatabaseService _databaseService;
        private readonly PatientEntity _patient;
        /// <summary>
        /// Holds the root session first, then archived plans newest first; it is the combo box
        /// source and the list checked for `initialPlan`.
        /// </summary>
        private readonly List<CompanionSessionInfo> _plans = new();
        /// <summary>
        /// The plan that both PDF buttons export; every combo selection replaces it.
        /// </summary>
        private CompanionSessionInfo _selectedPlan;
        /// <summary>
        /// The report last rendered; the note transfer reads its summary text instead of building a
        /// new one.
        /// </summary>
        private CompanionSummaryReport _currentReport;
        /// <summary>
        /// Practice settings passed on to PDF generation; null when the caller omits them.
        /// </summary>
        private readonly PracticeSettingsModel _praxis;

        /// <summary>
        /// `rootSession` must be non-null because it is dereferenced at once; `initialPlan` and
        /// `praxis` are optional.
        /// </summary>
        public CompanionSummaryWindow(IDatabaseService databaseService, PatientEntity patient, CompanionSessionInfo rootSession, CompanionSessionInfo initialPlan = null, PracticeSettingsModel praxis = null)
        {
            _databaseService = databaseService;
            _patient = patient;
            _praxis = praxis;
            // Must run before the combo box and text blocks below are used, since it creates them.
            InitializeComponent();

            // Rohdaten sammeln
            rootSession.IsArchived = false;
            // The root session is marked not archived and always sits at index 0.
            _plans.Add(rootSession);
            if (rootSession.ArchivedPlans != null)
            {
                // When `ArchivedAt` is null, `UpdatedAt` is the sort key, so a plan archived
                // yesterday lists before one last updated a week ago that has no archive date.
                var sortedArchived = rootSession.ArchivedPlans.OrderByDescending(a => a.ArchivedAt ?? a.UpdatedAt);
                foreach (var arch in sortedArchived)
                {
                    // Sets the flag on the caller's own archived plan objects.
                    arch.IsArchived = true;
                    _plans.Add(arch);
                }
            }

            // `ItemsSource` is assigned first so that the `SelectedItem` set below can match an
            // entry.
            PlanHistoryComboBox.ItemsSource = _plans;

            // Auswahl ermitteln
            _selectedPlan = initialPlan != null && _plans.Contains(initialPlan) ? initialPlan : rootSession;
            // The selection is `initialPlan` only when the list holds it by equality; otherwise it
            // is the root session.
            PlanHistoryComboBox.SelectedItem = _selectedPlan;

            // The first report is built here directly, so the window shows content without waiting
            // for a selection event.
            _currentReport = CompanionRemoteService.BuildSummaryReport(_patient, _selectedPlan);
            RenderReport(_currentReport);
        }

        private void PlanHistoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The type pattern skips a null selection, which leaves the previously rendered report
            // in place.
            if (PlanHistoryComboBox.SelectedItem is CompanionSessionInfo sel)
            {
                _selectedPlan = sel;
                _currentReport = CompanionRemoteService.BuildSummaryReport(_patient, _selectedPlan);
                RenderReport(_currentReport);
            }
        }

        /// <summary>
        /// Copies report fields into fixed text blocks and binds the row collections;
        /// `RecentCheckins` and `RecentNutritionEntries` must be non-null because their `Count`
        /// drives the empty hints.
        /// </summary>
        private void RenderReport(CompanionSummaryReport r)
        {
            TitlePatientAndPlanText.Text = $"{r.PatientName}  ·  {r.PlanTitle}";
            PeriodSubtitleText.Text = r.PeriodText;

            KpiAdherence14Text.Text = r.Adherence14DaysText;
            KpiAdherenceOverallText.Text = $"Gesamt: {r.AdherenceOverallText}";
            KpiActiveDaysText.Text = $"{r.ActiveCheckDaysCount} Tage";
            KpiMedsCountText.Text = $"{r.TotalMedicationsCount} Präparate im Plan";
            KpiCheckinsCountText.Text = $"{r.CheckinCount} Einträge";
            // An average of zero or less shows a dash; otherwise it shows two decimal places, e.g.
            // 1.5 displays as 1.50 L.
            KpiAvgWaterText.Text = r.AverageWaterLiters > 0 ? $"💧 {r.AverageWaterLiters:0.00} L" : "–";
            KpiNutritionCountText.Text = $"{r.NutritionDaysCount} Tage erfasst";

            SymptomSummaryItemsControl.ItemsSource = r.SymptomRows;
            MedicationSummaryItemsControl.ItemsSource = r.MedicationRows;
            
            CheckinsListItemsControl.ItemsSource = r.RecentCheckins;
            NoCheckinsHintText.Visibility = r.RecentCheckins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            NutritionListItemsControl.ItemsSource = r.RecentNutritionEntries;
            NoNutritionHintText.Visibility = r.RecentNutritionEntries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Exceptions are handled inside because an `async void` handler cannot pass them to its
        /// caller. The file name is stamped to the minute, so two exports for one patient in the
        /// same minute get the same path.
        /// </summary>
        private async void ExportAndOpenPdfButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Splits on invalid file name characters and rejoins with underscores: surname
                // "A/B" with first name "C" gives "A/B_C", which becomes "A_B_C".
                string safePatientName = string.Join("_", (_patient.Nachname + "_" + _patient.Vorname).Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                string tempFolder = Path.Combine(Path.GetTempPath(), "SolreTo_BegleiterPdf");
                Directory.CreateDirectory(tempFolder);
                
                string filePath = Path.Combine(tempFolder, $"Begleiter_Zusammenfassung_{safePatientName}_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
                
                await CompanionRemoteService.GenerateSummaryPdfAsync(_patient, _selectedPlan, _praxis, filePath);
                
                // The file opens only if the generator produced it; shell execution hands it to
                // the default PDF viewer.
                if (File.Exists(filePath))
                {
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                AppDialog.Show("Fehler beim Erstellen der PDF-Zusammenfassung:\n\n" + ex.Message, "PDF-Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the PDF to temp, encrypts it into a folder per patient id under application data,
        /// deletes the plaintext, records a Dokument note and then tries a cloud upload.
        /// </summary>
        private async void SavePdfToDocumentsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string tempFolder = Path.Combine(Path.GetTempPath(), "SolreTo_BegleiterPdf");
                Directory.CreateDirectory(tempFolder);
                
                // The name holds the plan title and the day, so a second save on the same day
                // collides and is numbered below.
                string fileNamePattern = $"Begleiter-Zusammenfassung ({_selectedPlan.PlanTitle}) {DateTime.Now:dd.MM.yyyy}.pdf";
                string safeFileName = string.Join("_", fileNamePattern.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                string tempPdfPath = Path.Combine(tempFolder, safeFileName);
                
                await CompanionRemoteService.GenerateSummaryPdfAsync(_patient, _selectedPlan, _praxis, tempPdfPath);
                
                var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var targetDir = Path.Combine(baseDir, "PraxismanagerV2", "Dokumente", _patient.Id);
                Directory.CreateDirectory(targetDir);
                
                string finalName = safeFileName;
                string targetAesPath = Path.Combine(targetDir, finalName + ".aes");
                
                int counter = 1;
                // Counts up until the `.aes` name is free: if "X.pdf.aes" exists, the name becomes
                // "X (1).pdf", then "X (2).pdf"; `finalName` keeps the `.pdf` ending.
                while (File.Exists(targetAesPath))
                {
                    finalName = $"{Path.GetFileNameWithoutExtension(safeFileName)} ({counter}).pdf";
                    targetAesPath = Path.Combine(targetDir, finalName + ".aes");
                    counter++;
                }
                
                var cryptoService = App.Services.GetRequiredService<ICryptoService>();
                // The file encryption key is the database key returned by the crypto service.
                string encKey = cryptoService.RetrieveAndUnprotectDbKey();
                
                try
                {
                    await PraxismanagerV2.Helpers.FileSecurityHelper.EncryptFileAsync(tempPdfPath, targetAesPath, encKey);
                }
                finally
                {
                    // The plaintext temp PDF is deleted whether encryption succeeds or throws;
                    // delete errors are ignored, so an encryption exception still reaches the
                    // outer catch.
                    try { File.Delete(tempPdfPath); } catch { }
                }
                
                // `Inhalt` stores the encrypted file name, and the upload below reuses it as the
                // document name.
                var docNote = new PatientNoteEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PatientId = _patient.Id,
                    Kategorie = "Dokument",
                    Inhalt = finalName + ".aes",
                    CreatedAt = DateTime.Now
                };
                
                await _databaseService.SavePatientNoteAsync(docNote);
                
                try
                {
                    // Upload errors are ignored, so the local encrypted file and the note remain
                    // even if the cloud copy fails.
                    var encBytes = await File.ReadAllBytesAsync(targetAesPath);
                    await _databaseService.UploadCloudDocumentAsync(_patient.Id, docNote.Inhalt, encBytes, null);
                }
                catch { }
                
                // The null-conditional calls skip the confirmation when no service provider or
                // snackbar service is available.
                App.Services?.GetService<ISnackbarService>()?.Show(
                    "PDF in Patientenakte gespeichert",
                    $"„{finalName}“ wurde verschlüsselt im Reiter Dokumente abgelegt.",
                    Wpf.Ui.Controls.ControlAppearance.Success,
                    new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24),
                    TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                AppDialog.Show("Fehler beim Speichern in der Patientenakte:\n\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Saves `ExecutiveSummaryText` from the report currently displayed as a note of category
        /// Notiz; it does not rebuild the report.
        /// </summary>
        private async void TransferSummaryToDokuButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var docNote = new PatientNoteEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PatientId = _patient.Id,
                    Kategorie = "Notiz",
                    Inhalt = _currentReport.ExecutiveSummaryText,
                    CreatedAt = DateTime.Now
                };
                
                await _databaseService.SavePatientNoteAsync(docNote);

                App.Services?.GetService<ISnackbarService>()?.Show(
                    "Zusammenfassung übernommen",
                    "Die Begleiter-Auswertung wurde als Akten-Notiz gespeichert.",
                    Wpf.Ui.Controls.ControlAppearance.Success,
                    new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Note24),
                    TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                AppDialog.Show("Fehler beim Übernehmen in die Akte:\n\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

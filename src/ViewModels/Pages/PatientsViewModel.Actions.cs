/*
 * Implements the lab-sheet commands on the patient page: adding preset or custom parameter rows,
 * reordering rows, adding and removing measurement-date columns, resetting, saving, opening the
 * overview window, exporting a PDF and starting a lab-report import. The commands share the
 * LabRows and LabColumns collections, the _isSuppressingLabSave flag and the cached
 * _currentLabNote. Each change to the sheet ends in PersistLabSheetAsync, which serializes a
 * snapshot from BuildCurrentLabSheetData to JSON and stores it as a patient note in the "Labor"
 * category. Batch edits set the suppress flag while they change the collections and clear it
 * before the final persist call, because PersistLabSheetAsync returns early while the flag is set.
 */
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel
{
    [RelayCommand]
    private async Task InsertLabPresetAsync()
    {
        if (SelectedPatient == null || SelectedLabPreset == null || !CanSaveData()) return;

        // Saves triggered while rows are being added are skipped, so the batch is written once at
        // the end. The flag is reset in the finally block so an exception cannot leave saving
        // switched off.
        _isSuppressingLabSave = true;
        int addedCount = 0;
        try
        {
            EnsureDefaultLabColumnExists();

            foreach (var tpl in SelectedLabPreset.Parameters)
            {
                // Rows are matched by trimmed name, ignoring case, so a preset entry "TSH " is
                // skipped when a row named "tsh" already exists. A row with a null name never
                // matches.
                bool exists = LabRows.Any(r => string.Equals(r.Name?.Trim(), tpl.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    // The template's fields are copied into a new row with a fresh id and an empty
                    // value dictionary, so the row does not share state with the preset.
                    var copy = new LabParameterRow
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Category = tpl.Category,
                        Name = tpl.Name,
                        Unit = tpl.Unit,
                        NormMin = tpl.NormMin,
                        NormMax = tpl.NormMax,
                        OptMin = tpl.OptMin,
                        OptMax = tpl.OptMax,
                        Values = new Dictionary<string, string>()
                    };
                    AttachLabRowHandler(copy);
                    LabRows.Add(copy);
                    addedCount++;
                }
            }
            UpdateLabCalculatedProperties();
            LabSheetStructureChanged?.Invoke();
        }
        finally
        {
            _isSuppressingLabSave = false;
        }

        // This runs after the flag is cleared; otherwise PersistLabSheetAsync would return at
        // once. Nothing is written when every preset parameter was already present.
        if (addedCount > 0)
        {
            await PersistLabSheetAsync();
            _snackbarService?.Show("Vorlagen-Set eingefügt", $"{addedCount} Parameter aus „{SelectedLabPreset.Title}“ wurden hinzugefügt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Add24), TimeSpan.FromSeconds(3));
        }
        else
        {
            _snackbarService?.Show("Bereits vorhanden", $"Alle Parameter aus „{SelectedLabPreset.Title}“ sind bereits in der Tabelle enthalten.", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Info24), TimeSpan.FromSeconds(3));
        }
    }

    [RelayCommand]
    private async Task AddCustomLabParameterAsync()
    {
        if (SelectedPatient == null || !CanSaveData()) return;

        // Blank inputs fall back to "Neuer Parameter" and "Allgemein"; the other fields become
        // empty strings when null.
        string name = string.IsNullOrWhiteSpace(NewLabParameterName) ? "Neuer Parameter" : NewLabParameterName.Trim();
        string category = string.IsNullOrWhiteSpace(NewLabCategory) ? "Allgemein" : NewLabCategory.Trim();

        _isSuppressingLabSave = true;
        try
        {
            EnsureDefaultLabColumnExists();

            var row = new LabParameterRow
            {
                Id = Guid.NewGuid().ToString("N"),
                Category = category,
                Name = name,
                Unit = NewLabUnit?.Trim() ?? string.Empty,
                NormMin = NewLabNormMin?.Trim() ?? string.Empty,
                NormMax = NewLabNormMax?.Trim() ?? string.Empty,
                OptMin = NewLabOptMin?.Trim() ?? string.Empty,
                OptMax = NewLabOptMax?.Trim() ?? string.Empty,
                Values = new Dictionary<string, string>()
            };

            // On the abnormal-values tab, the view switches to the all tab. On a specific category
            // tab, that tab's name overrides the typed category: with tab "Schilddrüse" and typed
            // "Allgemein", the row is stored under "Schilddrüse".
            if (string.Equals(SelectedLabCategoryTab, LabTabAbnormal, StringComparison.OrdinalIgnoreCase))
            {
                SelectedLabCategoryTab = LabTabAll;
            }
            else if (!string.IsNullOrWhiteSpace(SelectedLabCategoryTab) && !string.Equals(SelectedLabCategoryTab, LabTabAll, StringComparison.OrdinalIgnoreCase))
            {
                row.Category = SelectedLabCategoryTab;
            }

            AttachLabRowHandler(row);
            LabRows.Add(row);
            LastAddedLabRowId = row.Id;

            // Only the name, unit and range inputs are cleared; the category input keeps its value
            // for the next entry.
            NewLabParameterName = string.Empty;
            NewLabUnit = string.Empty;
            NewLabNormMin = string.Empty;
            NewLabNormMax = string.Empty;
            NewLabOptMin = string.Empty;
            NewLabOptMax = string.Empty;
            UpdateLabCalculatedProperties();
            LabSheetStructureChanged?.Invoke();
        }
        finally
        {
            _isSuppressingLabSave = false;
        }

        await PersistLabSheetAsync();
    }

    [RelayCommand]
    private async Task RemoveLabParameterAsync(LabParameterRow? row)
    {
        if (SelectedPatient == null || row == null || !CanSaveData()) return;

        // The handler is removed before the row leaves the collection, so later edits to the
        // detached object no longer reach this view model.
        row.PropertyChanged -= OnLabRowPropertyChanged;
        LabRows.Remove(row);

        UpdateLabCalculatedProperties();
        LabSheetStructureChanged?.Invoke();
        await PersistLabSheetAsync();
    }

    [RelayCommand]
    private async Task MoveLabParameterUpAsync(LabParameterRow? row)
    {
        if (row == null) return;
        int index = LabRows.IndexOf(row);
        // An index of 0 means the row is already first, and -1 means it is not in the collection;
        // in both cases nothing moves.
        if (index <= 0) return;

        // Categories are compared trimmed and case-insensitively, with blank treated as
        // "Allgemein", so "allgemein " and an empty category fall into the same group.
        string category = string.IsNullOrWhiteSpace(row.Category) ? "Allgemein" : row.Category.Trim();
        int targetIndex = -1;
        // The loop finds the nearest row above with the same category, and the row moves into that
        // slot, skipping rows of other categories. With rows [A:x, B:y, A:z], moving z up finds
        // index 0 and gives [A:z, A:x, B:y]. If no such row exists, the row moves up by one place.
        for (int i = index - 1; i >= 0; i--)
        {
            string cat = string.IsNullOrWhiteSpace(LabRows[i].Category) ? "Allgemein" : LabRows[i].Category.Trim();
            if (string.Equals(category, cat, StringComparison.OrdinalIgnoreCase))
            {
                targetIndex = i;
                break;
            }
        }

        // The move commands do not check the patient or save permission themselves;
        // PersistLabSheetAsync performs that check before writing.
        int insertPos = targetIndex >= 0 ? targetIndex : index - 1;
        LabRows.Move(index, insertPos);
        LabSheetStructureChanged?.Invoke();
        await PersistLabSheetAsync();
    }

    [RelayCommand]
    private async Task MoveLabParameterDownAsync(LabParameterRow? row)
    {
        if (row == null) return;
        int index = LabRows.IndexOf(row);
        // The last row, or a row not in the collection, cannot move down.
        if (index < 0 || index >= LabRows.Count - 1) return;

        string category = string.IsNullOrWhiteSpace(row.Category) ? "Allgemein" : row.Category.Trim();
        int targetIndex = -1;
        // This mirrors the upward search. With [A:x, B:y, A:z], moving x down finds index 2 and
        // gives [B:y, A:z, A:x].
        for (int i = index + 1; i < LabRows.Count; i++)
        {
            string cat = string.IsNullOrWhiteSpace(LabRows[i].Category) ? "Allgemein" : LabRows[i].Category.Trim();
            if (string.Equals(category, cat, StringComparison.OrdinalIgnoreCase))
            {
                targetIndex = i;
                break;
            }
        }

        int insertPos = targetIndex >= 0 ? targetIndex : index + 1;
        LabRows.Move(index, insertPos);
        LabSheetStructureChanged?.Invoke();
        await PersistLabSheetAsync();
    }

    [RelayCommand]
    private async Task AddLabMeasurementDateAsync()
    {
        if (SelectedPatient == null || !CanSaveData()) return;

        // Only the date part is kept, and today is used when no date was chosen.
        DateTime cleanDate = (NewLabMeasurementDate ?? DateTime.Today).Date;
        string trimmedLabel = NewLabMeasurementLabel?.Trim() ?? string.Empty;

        var col = new LabMeasurementColumn
        {
            Id = Guid.NewGuid().ToString("N"),
            Date = cleanDate,
            Label = trimmedLabel
        };

        AttachLabColumnHandler(col);

        // The column is inserted so LabColumns stays sorted by date. Equal dates go after the
        // existing ones because of <=: with [1 Mar, 5 Mar], a new 5 Mar column lands at index 2.
        int insertIndex = 0;
        while (insertIndex < LabColumns.Count && LabColumns[insertIndex].Date <= cleanDate)
        {
            insertIndex++;
        }
        LabColumns.Insert(insertIndex, col);

        NewLabMeasurementLabel = string.Empty;
        LabSheetStructureChanged?.Invoke();

        await PersistLabSheetAsync();
    }

    [RelayCommand]
    private async Task RemoveLabMeasurementDateAsync(LabMeasurementColumn? col)
    {
        if (SelectedPatient == null || col == null || !CanSaveData()) return;

        // Confirmation is asked only when at least one row holds a non-blank value under this
        // column's id. Empty columns are removed without a prompt.
        bool hasValues = LabRows.Any(r => r.Values.TryGetValue(col.Id, out string? val) && !string.IsNullOrWhiteSpace(val));
        if (hasValues)
        {
            var result = PraxismanagerV2.Views.Windows.AppDialog.Show(
                $"Möchtest du die Mess-Spalte vom {col.HeaderTitle} wirklich löschen?\nAlle an diesem Datum eingetragenen Messwerte gehen dabei verloren.",
                "Messdatum löschen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
        }

        col.PropertyChanged -= OnLabColumnPropertyChanged;
        LabColumns.Remove(col);

        // Row values are keyed by column id, so each row's entry for the removed column is deleted
        // to avoid orphaned values in the saved JSON.
        foreach (var rowItem in LabRows)
        {
            rowItem.Values.Remove(col.Id);
        }

        LabSheetStructureChanged?.Invoke();
        await PersistLabSheetAsync();
    }

    [RelayCommand]
    private async Task ResetLabSheetAsync()
    {
        if (SelectedPatient == null || !CanSaveData()) return;
        // With no rows and no columns there is nothing to reset, so no dialog is shown.
        if (LabRows.Count == 0 && LabColumns.Count == 0) return;

        var choice = PraxismanagerV2.Views.Windows.AppDialog.Show(
            "Wie möchtest du die Labor-Tabelle für diesen Patienten zurücksetzen?\n\n" +
            "• Ja (Komplett zurücksetzen): Alle Parameter, Messdaten und Notizen löschen\n" +
            "• Nein (Nur Messwerte leeren): Eingetragene Messwerte & Messdaten löschen, aber die Parameter-Zeilen & Optimalbereiche behalten\n" +
            "• Abbrechen: Nichts ändern",
            "Labor-Tabelle zurücksetzen",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        // None occurs when the dialog closes without a button and is treated like Cancel.
        if (choice == MessageBoxResult.Cancel || choice == MessageBoxResult.None) return;

        _isSuppressingLabSave = true;
        try
        {
            if (choice == MessageBoxResult.Yes)
            {
                // Yes clears everything, including the therapist notes, and returns the view to
                // the all tab.
                DetachAllLabRowHandlers();

                LabColumns.Clear();
                LabRows.Clear();
                LabTherapistNotes = string.Empty;
                SelectedLabCategoryTab = LabTabAll;
            }
            else if (choice == MessageBoxResult.No)
            {
                // No removes only the date columns and their values. Parameter rows, their ranges
                // and the notes stay.
                foreach (var c in LabColumns)
                {
                    c.PropertyChanged -= OnLabColumnPropertyChanged;
                }
                LabColumns.Clear();
                foreach (var r in LabRows)
                {
                    r.Values.Clear();
                }
            }

            UpdateLabCalculatedProperties();
            LabSheetStructureChanged?.Invoke();
        }
        finally
        {
            _isSuppressingLabSave = false;
        }

        // The flag is cleared first, so this single call writes the result of the reset.
        await PersistLabSheetAsync();
        _snackbarService?.Show("Zurückgesetzt", choice == MessageBoxResult.Yes ? "Die Labor-Tabelle wurde komplett zurückgesetzt." : "Alle Messwerte wurden geleert (Parameter & Bereiche blieben erhalten).", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.DeleteDismiss24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private async Task SaveLabSheetManualAsync()
    {
        if (SelectedPatient == null || !CanSaveData()) return;
        await PersistLabSheetAsync();
        _snackbarService?.Show("Gespeichert", "Labor- & Vitalwerte wurden gespeichert.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Save24), TimeSpan.FromSeconds(2));
    }

    public async Task PersistLabSheetAsync()
    {
        // The method returns early during a suppressed batch, without a patient, or when
        // CanSaveData is false.
        if (_isSuppressingLabSave || SelectedPatient == null || !CanSaveData()) return;

        try
        {
            var sheetData = BuildCurrentLabSheetData();
            string json = JsonSerializer.Serialize(sheetData);

            // A new note entity is created when none is cached or the cached one belongs to
            // another patient. Otherwise the same entity is updated, so repeated saves keep its Id
            // and CreatedAt and change only the content and ModifiedAt.
            if (_currentLabNote == null || _currentLabNote.PatientId != SelectedPatient.Id)
            {
                _currentLabNote = new PatientNoteEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PatientId = SelectedPatient.Id,
                    Kategorie = "Labor",
                    Inhalt = json,
                    CreatedAt = DateTime.Now,
                    ModifiedAt = DateTime.Now
                };
            }
            else
            {
                _currentLabNote.Inhalt = json;
                _currentLabNote.ModifiedAt = DateTime.Now;
            }

            await _databaseService.SavePatientNoteAsync(_currentLabNote);
        }
        catch (Exception ex)
        {
            PraxismanagerV2.Views.Windows.AppDialog.Show($"Die Labor-Tabelle konnte nicht gespeichert werden:\n\n{ex.Message}", "Fehler beim Speichern", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private PatientLabSheetData BuildCurrentLabSheetData()
    {
        // Columns in the snapshot are ordered by date; OrderBy is stable, so equal dates keep
        // their current order. ToList gives new lists, so filtering data.Rows later leaves LabRows
        // itself unchanged, though the row objects are shared.
        return new PatientLabSheetData
        {
            Columns = LabColumns.OrderBy(c => c.Date).ToList(),
            Rows = LabRows.ToList(),
            TherapistNotes = LabTherapistNotes ?? string.Empty,
            IncludeNotesInPdf = LabIncludeNotesInPdf,
            IncludeOptimalRangeInPdf = LabIncludeOptimalRangeInPdf,
            HideOptimalValues = LabHideOptimalValues
        };
    }

    [RelayCommand]
    private async Task OpenLabOverviewAsync()
    {
        if (SelectedPatient == null) return;
        if (LabRows.Count == 0)
        {
            PraxismanagerV2.Views.Windows.AppDialog.Show("Bitte füge zuerst mindestens einen Laborparameter hinzu, bevor du die Verlaufs-Übersicht öffnest.", "Keine Parameter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The sheet is saved before the overview window opens.
        await PersistLabSheetAsync();

        var settings = GetPraxisSettings();
        var overviewWindow = new PraxismanagerV2.Views.Windows.LabOverviewWindow(this, settings, SelectedPatient);
        try
        {
            // The main window becomes the owner only when it is loaded and visible. Otherwise, or
            // if the property access throws, the overview is centred on the screen.
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                overviewWindow.Owner = owner;
                overviewWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                overviewWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }
        catch
        {
            overviewWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        overviewWindow.ShowDialog();
    }

    [RelayCommand]
    private async Task ExportLabReportPdfAsync()
    {
        if (SelectedPatient == null) return;

        if (LabRows.Count == 0)
        {
            PraxismanagerV2.Views.Windows.AppDialog.Show("Bitte füge zuerst mindestens einen Laborparameter hinzu, bevor du den Verlaufsbogen als PDF exportierst.", "Keine Parameter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await PersistLabSheetAsync();

        var data = BuildCurrentLabSheetData();
        string fileNameSuffix = "";

        // The scope prompt appears only when a specific category tab or the abnormal tab is
        // active. On the all tab the full sheet is exported without asking.
        if (!string.IsNullOrWhiteSpace(SelectedLabCategoryTab) && !string.Equals(SelectedLabCategoryTab, LabTabAll, StringComparison.OrdinalIgnoreCase))
        {
            bool isAbnormalTab = string.Equals(SelectedLabCategoryTab, LabTabAbnormal, StringComparison.OrdinalIgnoreCase);
            string tabDisplayName = isAbnormalTab ? "Nur auffällige Werte" : SelectedLabCategoryTab;

            var choice = PraxismanagerV2.Views.Windows.AppDialog.Show(
                $"Du hast aktuell den Reiter „{tabDisplayName}“ ausgewählt.\n\n" +
                $"• Ja: Nur den Reiter „{tabDisplayName}“ als PDF exportieren\n" +
                $"• Nein: Komplette Labor-Tabelle (alle Reiter) als PDF exportieren\n" +
                $"• Abbrechen: Vorgang abbrechen",
                "PDF-Umfang wählen",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (choice == MessageBoxResult.Cancel || choice == MessageBoxResult.None) return;

            // No leaves data unchanged, so the full sheet is exported with no file-name suffix.
            if (choice == MessageBoxResult.Yes)
            {
                if (isAbnormalTab)
                {
                    // The abnormal filter keeps rows that are not entirely optimal and that have
                    // at least one value evaluated as Suboptimal or OutOfRange. A row with no
                    // values is dropped.
                    data.Rows = data.Rows.Where(r => !LabRangeEvaluator.IsRowEntirelyOptimal(r, data.Columns) && r.Values.Any(kv => {
                        var res = LabRangeEvaluator.Evaluate(kv.Value, r.NormMin, r.NormMax, r.OptMin, r.OptMax, r.Unit);
                        return res.Status == LabValueStatus.Suboptimal || res.Status == LabValueStatus.OutOfRange;
                    })).ToList();
                    fileNameSuffix = "_Auffaellige_Werte";
                }
                else
                {
                    // Rows are matched to the tab using the same blank-to-"Allgemein", trimmed,
                    // case-insensitive rule as the move commands.
                    data.Rows = data.Rows.Where(r => string.Equals(string.IsNullOrWhiteSpace(r.Category) ? "Allgemein" : r.Category.Trim(), SelectedLabCategoryTab.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    // Characters not allowed in file names split the tab name, the pieces are
                    // joined with "_" and spaces are replaced: "Blut bild" becomes "Blut_bild".
                    string cleanTabName = string.Join("_", SelectedLabCategoryTab.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Replace(' ', '_');
                    fileNameSuffix = "_" + cleanTabName;
                }
            }
        }

        var sfd = new SaveFileDialog
        {
            Title = "Labor-Verlaufsbogen als PDF speichern",
            Filter = "PDF-Datei (*.pdf)|*.pdf",
            FileName = $"Labor_Verlaufsbogen{fileNameSuffix}_{SelectedPatient.Nachname}_{SelectedPatient.Vorname}_{DateTime.Today:yyyyMMdd}.pdf"
        };

        // A cancelled save dialog ends the export after the sheet has already been saved.
        if (sfd.ShowDialog() != true) return;

        try
        {
            // The QuestPDF license type is set before any document is generated.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

            var document = new Services.LabReportPdf(GetPraxisSettings(), SelectedPatient, data);
            string targetPath = sfd.FileName;

            // When writing fails with an IOException and the target file exists, the PDF is
            // written next to it under a time-stamped name. "Bericht.pdf" at 14:03:07 becomes
            // "Bericht_140307.pdf". A failure on the second attempt reaches the outer catch.
            try
            {
                document.GeneratePdf(targetPath);
            }
            catch (IOException) when (File.Exists(targetPath))
            {
                string folder = Path.GetDirectoryName(targetPath) ?? Path.GetTempPath();
                string baseName = Path.GetFileNameWithoutExtension(targetPath);
                targetPath = Path.Combine(folder, $"{baseName}_{DateTime.Now:HHmmss}.pdf");
                document.GeneratePdf(targetPath);
            }

            _snackbarService?.Show("PDF erstellt", "Der Labor-Verlaufsbogen wurde erfolgreich als PDF gespeichert.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.DocumentPdf24), TimeSpan.FromSeconds(3));

            try
            {
                // The file is opened with the shell's default application. Errors here are
                // ignored, so a written PDF is not reported as failed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(targetPath) { UseShellExecute = true });
            }
            catch { }
        }
        catch (Exception ex)
        {
            PraxismanagerV2.Views.Windows.AppDialog.Show($"Der Labor-Verlaufsbogen konnte nicht erstellt werden:\n\n{ex.Message}", "Fehler beim PDF-Export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ImportLabReportFromFileAsync()
    {
        if (SelectedPatient == null || !CanSaveData()) return;

        List<PatientNoteEntity> documents;
        try
        {
            // Stored documents are those in the "Dokument" category with non-blank content, newest
            // first. If the database query throws, the list already loaded in PatientDocuments is
            // used.
            var notes = await _databaseService.GetNotesForPatientAsync(SelectedPatient.Id);
            documents = notes
                .Where(n => n.Kategorie == "Dokument" && !string.IsNullOrWhiteSpace(n.Inhalt))
                .OrderByDescending(n => n.CreatedAt)
                .ToList();
        }
        catch
        {
            documents = PatientDocuments?.ToList() ?? new List<PatientNoteEntity>();
        }

        var selectWindow = new PraxismanagerV2.Views.Windows.SelectPatientDocumentWindow(documents);
        selectWindow.ConfigureForLabReportImport();
        try
        {
            // The owner is set only for a loaded, visible main window. Without one, the window
            // keeps its own startup location.
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                selectWindow.Owner = owner;
                selectWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        catch { }

        if (selectWindow.ShowDialog() != true) return;

        // Local browsing allows several PDF or image files and passes all of them to the scan. A
        // stored document is first resolved to a local path and passed as a single file.
        if (selectWindow.IsLocalBrowse)
        {
            var ofd = new OpenFileDialog
            {
                Title = "Laborbefund (PDF oder Bilddatei) zum automatischen Einlesen auswählen",
                Filter = "Laborbefunde (PDF & Bilder)|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|PDF-Dateien (*.pdf)|*.pdf|Bilddateien (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
                Multiselect = true
            };

            if (ofd.ShowDialog() != true) return;

            await ScanAndPreviewLabFilesAsync(ofd.FileNames);
        }
        else if (selectWindow.SelectedDocument != null)
        {
            string? filePath = await ResolveAndDecryptPatientDocumentAsync(_databaseService, SelectedPatient, selectWindow.SelectedDocument);
            // A null, blank or missing path ends the import with a warning instead of scanning.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show("Das ausgewählte Dokument konnte auf der Festplatte nicht gefunden werden.", "Dokument nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await ScanAndPreviewLabFilesAsync(new[] { filePath });
        }
    }
}

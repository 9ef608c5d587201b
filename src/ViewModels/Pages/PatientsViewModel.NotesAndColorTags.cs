/*
 * Drives the patient page's notes, document list and document color categories. Note editing keeps
 * its state in the NewNote* fields plus EditingNoteId: EditNote fills them, SaveNoteAsync writes
 * and then resets them through CancelEditNote, and locked notes are refused. The document list is
 * one bound collection; SortDocuments reorders it in place and ApplyDocumentFilter installs a view
 * predicate that combines the text search with the SelectedDocumentColorFilter chip. The
 * color-category overlay edits a working copy in EditableColorCategories that only takes effect on
 * save. Plan and recipe builders open as non-modal windows, one per patient and note, and reload
 * patient data when they close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Resets the editor to a blank note with the default category; clearing EditingNoteId
        /// makes the next SaveNoteAsync create a new note instead of overwriting one.
        /// </summary>
        [RelayCommand]
        private void CancelEditNote() { NewNoteText = string.Empty; NewNoteTitle = string.Empty; NewNoteCategory = "Notiz"; EditingNoteId = null; }

        /// <summary>
        /// Rebuilds the filter chips from the stored categories. If the active filter key no longer
        /// exists, for example after its category was removed, the filter falls back to "ALL" so
        /// the list is not left filtered by a tag nobody can select.
        /// </summary>
        public void RefreshDocumentColorCategories()
        {
            var categories = DocumentColorCategoryHelper.GetCategories();
            var active = string.IsNullOrWhiteSpace(SelectedDocumentColorFilter) ? "ALL" : SelectedDocumentColorFilter.Trim();
            if (!string.Equals(active, "ALL", StringComparison.OrdinalIgnoreCase) &&
                !categories.Any(c => string.Equals(c.Key, active, StringComparison.OrdinalIgnoreCase)))
            {
                active = "ALL";
                SelectedDocumentColorFilter = "ALL";
            }

            // The "ALL" chip always comes first with a neutral color, followed by one chip per
            // category in stored order; exactly one chip ends up selected because keys are
            // compared case-insensitively against the single active value.
            DocumentColorFilterChips.Clear();
            DocumentColorFilterChips.Add(new DocumentColorFilterChip
            {
                Key = "ALL",
                Label = "Alle",
                ColorHex = "#64748B",
                DotBrush = DocumentColorCategoryHelper.GetNeutralDotBrush(),
                IsSelected = string.Equals(active, "ALL", StringComparison.OrdinalIgnoreCase)
            });

            foreach (var cat in categories)
            {
                DocumentColorFilterChips.Add(new DocumentColorFilterChip
                {
                    Key = cat.Key,
                    Label = cat.Label,
                    ColorHex = cat.ColorHex,
                    DotBrush = cat.DotBrush,
                    IsSelected = string.Equals(active, cat.Key, StringComparison.OrdinalIgnoreCase)
                });
            }

            // Existing documents re-raise their color visuals so label and dot changes made to a
            // category show up without reloading the list.
            if (PatientDocuments != null)
            {
                foreach (var doc in PatientDocuments)
                    doc.NotifyColorTagVisualsChanged();
            }
        }

        /// <summary>
        /// A chip click sets the filter, and clicking the already active chip toggles it off. For
        /// example, with filter "red" a second "red" click yields "ALL", while "ALL" clicked again
        /// stays "ALL". A null or blank key counts as "ALL".
        /// </summary>
        [RelayCommand]
        private void SelectDocumentColorFilter(string? key)
        {
            var k = string.IsNullOrWhiteSpace(key) ? "ALL" : key.Trim();
            if (!string.Equals(k, "ALL", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SelectedDocumentColorFilter, k, StringComparison.OrdinalIgnoreCase))
            {
                SelectedDocumentColorFilter = "ALL";
                return;
            }

            SelectedDocumentColorFilter = k;
        }

        /// <summary>
        /// Persists a document's color tag and refreshes its visuals and the filter, so a document
        /// whose new tag no longer matches the active color filter disappears from the view. A null
        /// colorKey stores an empty tag, which removes the marking.
        /// </summary>
        public async Task SetDocumentColorTagAsync(PatientNoteEntity? doc, string? colorKey)
        {
            if (!CanSaveData() || doc == null)
                return;

            doc.ColorTag = colorKey?.Trim() ?? string.Empty;
            doc.ModifiedAt = DateTime.Now;
            await _databaseService.SavePatientNoteAsync(doc);
            doc.NotifyColorTagVisualsChanged();
            ApplyDocumentFilter();
        }

        /// <summary>
        /// Copies the stored categories into an editable list so changes can be discarded by just
        /// hiding the overlay. Built-in categories get their default label as placeholder text, and
        /// custom ones get a generic example.
        /// </summary>
        [RelayCommand]
        private void ShowColorCategoriesOverlay()
        {
            var categories = DocumentColorCategoryHelper.GetCategories();
            EditableColorCategories.Clear();
            foreach (var c in categories)
            {
                EditableColorCategories.Add(new DocumentColorCategoryEditItem(
                    c.Key,
                    c.Label,
                    c.ColorHex,
                    c.IsBuiltIn,
                    c.IsBuiltIn
                        ? "z. B. " + DocumentColorCategoryHelper.GetDefaultBuiltInLabel(c.Key)
                        : "z. B. Schilddrüsendiagnostik, Immunsystem…"));
            }

            IsColorCategoriesOverlayVisible = true;
        }

        /// <summary>
        /// Adds an unnamed custom category with a key of the form "cat_" plus 8 hex characters from
        /// a new GUID. It takes the first palette color not yet used by any category (compared
        /// case-insensitively). The fallback cycles the palette by item count: 10 items and a
        /// palette of 8 give index 2.
        /// </summary>
        [RelayCommand]
        private void AddColorCategory()
        {
            var used = new HashSet<string>(
                EditableColorCategories.Select(c => c.ColorHex),
                StringComparer.OrdinalIgnoreCase);

            var palette = DocumentColorCategoryHelper.Palette;
            var pick = palette.FirstOrDefault(p => !used.Contains(p.Hex)).Hex
                       ?? palette[EditableColorCategories.Count % palette.Length].Hex;

            EditableColorCategories.Add(new DocumentColorCategoryEditItem(
                "cat_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                string.Empty,
                pick,
                false,
                "Eigene Kategorie (z. B. Schilddrüse, Immunsystem…)"));
        }

        /// <summary>
        /// Only custom categories can be removed; built-in ones and null are ignored.
        /// </summary>
        [RelayCommand]
        private void RemoveColorCategory(DocumentColorCategoryEditItem? item)
        {
            if (item == null || item.IsBuiltIn)
                return;

            EditableColorCategories.Remove(item);
        }

        [RelayCommand]
        private void CancelColorCategoriesOverlay()
        {
            IsColorCategoriesOverlayVisible = false;
        }

        /// <summary>
        /// Saves the edited list, pushes the result into the shared settings view model, and
        /// refreshes chips and filtering here. A null Label is stored as an empty string.
        /// </summary>
        [RelayCommand]
        private void SaveColorCategoriesOverlay()
        {
            var items = EditableColorCategories
                .Select(c => new PraxismanagerV2.Core.Models.DocumentColorCategoryItem
                {
                    Key = c.Key,
                    Label = c.Label ?? string.Empty,
                    ColorHex = c.ColorHex
                })
                .ToList();

            var updatedSettings = DocumentColorCategoryHelper.SaveCategories(items);

            // The shared SettingsViewModel gets a new list copy, so it does not share the list
            // instance held by the saved settings object.
            if (updatedSettings?.Praxis?.DocumentColorCategories != null)
            {
                var sharedSettings = App.Services?.GetService<SettingsViewModel>();
                if (sharedSettings?.Praxis != null)
                {
                    sharedSettings.Praxis.DocumentColorCategories =
                        new List<PraxismanagerV2.Core.Models.DocumentColorCategoryItem>(updatedSettings.Praxis.DocumentColorCategories);
                }
            }

            // Cloud push (only with the cloud database in the Ultra session) and the settings
            // heal/backup run on a background task and are not awaited. Any failure there is
            // swallowed, since the local save above has already completed.
            if (updatedSettings != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (updatedSettings.Praxis?.UseCloudDatabase == true &&
                            PraxismanagerV2.Core.AppSession.IsUltra)
                            await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(updatedSettings);

                        if (_databaseService is PraxismanagerV2.Services.DatabaseService svc)
                            await svc.HealAndBackupSettingsInternalAsync();
                    }
                    catch { /* lokal bleibt richtig */ }
                });
            }

            // Chips are rebuilt before the filter is reapplied, because the rebuild may reset a
            // now-missing active filter to "ALL".
            RefreshDocumentColorCategories();
            ApplyDocumentFilter();
            IsColorCategoriesOverlayVisible = false;

            _snackbarService.Show(
                "Farbkategorien gespeichert",
                "Kategorien und Farbmarkierungen wurden aktualisiert.",
                ControlAppearance.Success,
                new SymbolIcon { Symbol = SymbolRegular.CheckmarkCircle24 },
                TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Reorders PatientDocuments in place (clear and re-add) so bindings to the same collection
        /// instance stay valid. Index 1 sorts oldest first, 2 sorts by displayed file name, and any
        /// other value sorts newest first. An empty or null list still reapplies the filter.
        /// </summary>
        protected void SortDocuments()
        {
            if (PatientDocuments == null || !PatientDocuments.Any())
            {
                ApplyDocumentFilter();
                return;
            }

            var listToSort = PatientDocuments.ToList();
            PatientDocuments.Clear();

            IEnumerable<PatientNoteEntity> sorted;
            switch (DocumentSortIndex)
            {
                case 1:
                    sorted = listToSort.OrderBy(d => d.CreatedAt);
                    break;
                case 2:
                    sorted = listToSort.OrderBy(d => CloudDocumentNoteHelper.ExtractDisplayFileName(d.Inhalt));
                    break;
                default:
                    sorted = listToSort.OrderByDescending(d => d.CreatedAt);
                    break;
            }

            foreach (var item in sorted)
                PatientDocuments.Add(item);

            ApplyDocumentFilter();
        }

        /// <summary>
        /// Sets or clears the predicate on the collection's default view. With no search text and
        /// no color filter the predicate is removed entirely. Otherwise a document must match the
        /// color tag exactly (ignoring case) and, if text was entered, contain it in its file name,
        /// creation timestamp, color label or category.
        /// </summary>
        protected void ApplyDocumentFilter()
        {
            if (PatientDocuments == null)
                return;

            var view = CollectionViewSource.GetDefaultView(PatientDocuments);
            if (view == null)
                return;

            // The search text and color filter are captured once here, so later edits take effect
            // only when this method runs again.
            var q = (DocumentSearchText ?? string.Empty).Trim();
            var colorFilter = (SelectedDocumentColorFilter ?? "ALL").Trim();
            var filterByColor = !string.IsNullOrWhiteSpace(colorFilter) &&
                                !string.Equals(colorFilter, "ALL", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(q) && !filterByColor)
            {
                view.Filter = null;
            }
            else
            {
                view.Filter = obj =>
                {
                    if (obj is not PatientNoteEntity d)
                        return false;

                    if (filterByColor && !string.Equals(d.ColorTag, colorFilter, StringComparison.OrdinalIgnoreCase))
                        return false;

                    if (string.IsNullOrWhiteSpace(q))
                        return true;

                    var name = CloudDocumentNoteHelper.ExtractDisplayFileName(d.Inhalt);
                    // Formatting the date makes partial date searches work, e.g. "03.05" matches a
                    // document created at "03.05.2024 14:10".
                    var date = d.CreatedAt.ToString("dd.MM.yyyy HH:mm");
                    var colorLabel = d.ColorTagLabel ?? string.Empty;
                    var category = d.Kategorie ?? string.Empty;
                    return name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           date.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           colorLabel.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           category.Contains(q, StringComparison.OrdinalIgnoreCase);
                };
            }

            view.Refresh();
        }

        /// <summary>
        /// Loads a note into the editor fields; EditingNoteId switches SaveNoteAsync into overwrite
        /// mode. Locked notes only show an explanation and point to adding an addendum instead.
        /// </summary>
        [RelayCommand]
        private void EditNote(PatientNoteEntity? note)
        {
            if (note == null)
                return;

            var parsed = ParseNoteEntity(note);
            if (parsed.IsLocked)
            {
                AppDialog.Show(
                    "Diese Notiz wurde gemäß § 630f BGB festgeschrieben und kann nicht mehr nachträglich überschrieben werden.\n\n" +
                    "Nutze stattdessen „+ Nachtrag“, um eine zeitgestempelte Ergänzung hinzuzufügen.",
                    "Notiz gesperrt (§ 630f BGB)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            NewNoteCategory = parsed.Category;
            NewNoteTitle = parsed.Title;
            NewNoteText = parsed.BodyText;
            EditingNoteId = note.Id;
        }

        /// <summary>
        /// Saves the editor content as a new note or as an overwrite of the note named by
        /// EditingNoteId. It needs a selected patient and either a title or text, otherwise it does
        /// nothing.
        /// </summary>
        [RelayCommand]
        private async Task SaveNoteAsync()
        {
            if (!CanSaveData())
                return;

            if (SelectedPatient != null && (!string.IsNullOrWhiteSpace(NewNoteText) || !string.IsNullOrWhiteSpace(NewNoteTitle)))
            {
                var original = string.IsNullOrEmpty(EditingNoteId)
                    ? null
                    : PatientNotes.FirstOrDefault(n => n.Id == EditingNoteId);

                // The lock is checked again at save time, because the note may have become locked
                // after editing started. In that case the edit is discarded without saving.
                if (original != null && IsNoteLocked(original))
                {
                    CancelEditNoteCommand.Execute(null);
                    return;
                }

                // Existing addenda are carried into the new serialized content so overwriting the
                // note body does not lose them.
                var existingNachtraege = original != null ? ParseNoteEntity(original).Nachtraege : null;
                var serialized = BuildSerializedNoteContent(
                    NewNoteCategory,
                    NewNoteTitle,
                    NewNoteText,
                    isLocked: false,
                    nachtraege: existingNachtraege);

                // The entity's Kategorie is always "Notiz"; the user's chosen category travels
                // inside the serialized content. Editing keeps the original Id and CreatedAt, so
                // the save replaces the note rather than duplicating it.
                var note = new PatientNoteEntity
                {
                    Id = !string.IsNullOrEmpty(EditingNoteId) ? EditingNoteId : Guid.NewGuid().ToString("N"),
                    PatientId = SelectedPatient.Id,
                    Kategorie = "Notiz",
                    Inhalt = serialized,
                    CreatedAt = original?.CreatedAt ?? DateTime.Now,
                    ModifiedAt = DateTime.Now
                };

                // Only offline errors in Ultra cloud mode are caught; any other exception leaves
                // the editor content in place and propagates.
                try
                {
                    await _databaseService!.SavePatientNoteAsync(note);
                }
                catch (Exception ex) when (
                    PraxismanagerV2.Core.AppSession.IsUltra &&
                    GetPraxisSettings().UseCloudDatabase &&
                    PraxismanagerV2.Services.OfflineNoteQueue.IsOfflineException(ex))
                {
                    // The queued item keeps the original content as BaseInhalt and marks edits, so
                    // later replay can tell an update from a new note. The local list is patched
                    // by hand because no reload happens on this path.
                    PraxismanagerV2.Services.OfflineNoteQueue.Enqueue(new PraxismanagerV2.Services.OfflineNoteItem
                    {
                        Id = note.Id,
                        PatientId = note.PatientId,
                        Kategorie = note.Kategorie,
                        Inhalt = note.Inhalt,
                        CreatedAt = note.CreatedAt,
                        QueuedAt = DateTime.Now,
                        IsEdit = original != null,
                        BaseInhalt = original?.Inhalt
                    });

                    if (original != null)
                    {
                        var idx = PatientNotes.IndexOf(original);
                        if (idx >= 0)
                            PatientNotes[idx] = note;
                    }
                    else
                    {
                        PatientNotes.Insert(0, note);
                    }

                    _snackbarService.Show(
                        "Offline gespeichert",
                        "Keine Verbindung zur Cloud. Die Notiz ist lokal gesichert und wird automatisch übertragen, sobald du wieder online bist.",
                        ControlAppearance.Caution,
                        new SymbolIcon { Symbol = SymbolRegular.CloudOff24 },
                        TimeSpan.FromSeconds(8));

                    CancelEditNoteCommand.Execute(null);
                    return;
                }

                // On success the editor is reset first and then the patient data is reloaded,
                // which also picks up the saved note.
                CancelEditNoteCommand.Execute(null);
                await LoadPatientDataAsync(SelectedPatient.Id);
            }
        }

        /// <summary>
        /// Deletes a note after confirmation, removing it from the database first and then from the
        /// list. Locked notes can never be deleted.
        /// </summary>
        [RelayCommand]
        private async Task DeleteNoteAsync(PatientNoteEntity note)
        {
            if (!CanSaveData())
                return;

            if (note == null) return;

            if (IsNoteLocked(note))
            {
                AppDialog.Show(
                    "Diese Notiz wurde gemäß § 630f BGB revisionssicher gesperrt und darf nicht mehr gelöscht werden.",
                    "Aufbewahrungspflicht (§ 630f BGB)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var c = AppDialog.Show(
                "Notiz löschen?",
                "Löschen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (c == MessageBoxResult.Yes)
            {
                await _databaseService!.DeletePatientNoteAsync(note);
                PatientNotes.Remove(note);
            }
        }

        /// <summary>
        /// Forces open documentation and treatment windows to write their autosave drafts before
        /// another editor window opens. Any error is ignored so opening the builder is never
        /// blocked.
        /// </summary>
        private static void FlushOpenDokuDrafts()
        {
            try
            {
                foreach (var w in Application.Current?.Windows.OfType<DokuEditorWindow>() ?? Array.Empty<DokuEditorWindow>())
                    w.FlushAutoSaveDraft();
                foreach (var w in Application.Current?.Windows.OfType<TreatmentSessionWindow>() ?? Array.Empty<TreatmentSessionWindow>())
                    w.FlushAutoSaveDraftAsync();
            }
            catch { }
        }

        /// <summary>
        /// Opens a plan builder or brings an existing one to front. With existingPlan null, any
        /// plan window for the patient is reused. patientId is captured so the handlers reload only
        /// if that patient is still selected when they fire.
        /// </summary>
        internal void OpenPlanBuilderNonModal(
            PatientEntity patient,
            PatientNoteEntity? existingPlan,
            Func<PlanBuilderWindow, Task>? onClosedExtra = null)
        {
            FlushOpenDokuDrafts();
            var patientId = patient.Id;
            var existing = Application.Current?.Windows.OfType<PlanBuilderWindow>().FirstOrDefault(w =>
                string.Equals(w.PatientId, patientId, StringComparison.OrdinalIgnoreCase) &&
                (existingPlan == null || string.Equals(w.ExistingNoteId, existingPlan.Id, StringComparison.OrdinalIgnoreCase)));
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }

            var builder = new PlanBuilderWindow(patient, existingPlan, _databaseService!, PatientMedications);
            // Reloads on each save while the window stays open, and again on close.
            builder.PlanSaved += async () =>
            {
                if (SelectedPatient?.Id == patientId)
                {
                    await LoadPatientDataAsync(patientId);
                    await LoadMedicationsAsync(patientId);
                }
            };

            builder.Closed += async (_, _) =>
            {
                if (SelectedPatient?.Id == patientId)
                {
                    await LoadPatientDataAsync(patientId);
                    await LoadMedicationsAsync(patientId);
                }

                // onClosedExtra runs on close even when another patient is now selected.
                if (onClosedExtra != null)
                    await onClosedExtra(builder);
            };

            builder.Show();
        }

        /// <summary>
        /// Same reuse scheme as the plan builder, but a new recipe only reuses a window that also
        /// has no note id, so a new-recipe window and an edit window for the same patient can
        /// coexist.
        /// </summary>
        private void OpenRezeptBuilderNonModal(PatientEntity patient, PatientNoteEntity? existingPlan, bool isEdit)
        {
            FlushOpenDokuDrafts();
            var patientId = patient.Id;
            var existing = Application.Current?.Windows.OfType<RezeptBuilderWindow>().FirstOrDefault(w =>
                string.Equals(w.PatientId, patientId, StringComparison.OrdinalIgnoreCase) &&
                (existingPlan == null
                    ? string.IsNullOrEmpty(w.ExistingNoteId)
                    : string.Equals(w.ExistingNoteId, existingPlan.Id, StringComparison.OrdinalIgnoreCase)));
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }

            var builder = new RezeptBuilderWindow(patient, existingPlan, _databaseService!);

            builder.Closed += async (_, _) =>
            {
                if (SelectedPatient?.Id == patientId)
                {
                    await LoadPatientDataAsync(patientId);
                    await LoadMedicationsAsync(patientId);
                }

                // After a PDF save, the color filter is cleared and tab 9, which the message calls
                // the documents tab, is selected so the new PDF is visible. The tab switch happens
                // only if the patient is still selected, while the message is shown either way.
                if (builder.SavedAsPdf)
                {
                    if (SelectedPatient?.Id == patientId)
                    {
                        SelectedDocumentColorFilter = "ALL";
                        SelectedTabIndex = 9;
                    }

                    _snackbarService.Show(
                        "Rezept unter Dokumente abgelegt",
                        isEdit
                            ? "Das aktualisierte Rezept-PDF steht jetzt direkt im Reiter 'Dokumente' bereit."
                            : "Das Rezept-PDF wurde gespeichert und steht hier direkt im Reiter 'Dokumente' bereit.",
                        ControlAppearance.Success,
                        new SymbolIcon { Symbol = SymbolRegular.Document24 },
                        TimeSpan.FromSeconds(4));
                }
            };

            builder.Show();
        }

        [RelayCommand]
        private void CreatePlan()
        {
            if (!CanSaveData())
                return;

            var p = SelectedPatient;
            if (p is null) return;

            OpenPlanBuilderNonModal(p, null);
        }

        /// <summary>
        /// Runs synchronously; the Task return only satisfies the command signature.
        /// </summary>
        [RelayCommand]
        private Task CreateRezept()
        {
            if (!CanSaveData())
                return Task.CompletedTask;

            var p = SelectedPatient;
            if (p is null) return Task.CompletedTask;

            // Brand new recipe without prefilled content.
            OpenRezeptBuilderNonModal(p, existingPlan: null, isEdit: false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Routes by category with exact, case-sensitive comparison: "Rezept" and "Verordnung" open
        /// the recipe editor, and everything else opens the plan builder.
        /// </summary>
        [RelayCommand]
        private Task EditPlan(PatientNoteEntity plan)
        {
            if (!CanSaveData())
                return Task.CompletedTask;

            var p = SelectedPatient;
            if (p is null || plan is null) return Task.CompletedTask;

            // Recipes (Rezept / Verordnung) open the recipe-specific editor.
            if (plan.Kategorie == "Rezept" || plan.Kategorie == "Verordnung")
            {
                OpenRezeptBuilderNonModal(p, plan, isEdit: true);
                return Task.CompletedTask;
            }

            OpenPlanBuilderNonModal(p, plan);
            return Task.CompletedTask;
        }

        /// <summary>
        /// After deletion the homework count is recomputed from the list so the displayed count
        /// matches what remains.
        /// </summary>
        [RelayCommand]
        private async Task DeleteHomeworkAsync(PatientNoteEntity hw)
        {
            if (!CanSaveData())
                return;

            if (hw != null && AppDialog.Show(
                    "Plan bzw. Empfehlung löschen?",
                    "Löschen",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await _databaseService!.DeletePatientNoteAsync(hw);
                PatientHomework.Remove(hw);
                PatientHomeworkCount = PatientHomework.Count;
            }
        }

        /// <summary>
        /// Lets the user pick several files, with "all files" as the first and default filter
        /// entry. Import happens only if the dialog was confirmed and at least one file was chosen.
        /// </summary>
        [RelayCommand]
        private async Task AddDocumentAsync()
        {
            if (!CanSaveData())
                return;

            if (SelectedPatient == null) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Dateien auswählen",
                Multiselect = true,
                Filter = "Alle Dateien (*.*)|*.*|" +
                         "Häufige Dokumente|*.pdf;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.xls;*.xlsx;*.csv;*.txt|" +
                         "PDF Dateien (*.pdf)|*.pdf|" +
                         "Bilder|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|" +
                         "Office Dateien|*.doc;*.docx;*.xls;*.xlsx;*.csv"
            };

            if (dialog.ShowDialog() == true && dialog.FileNames?.Length > 0)
                await ImportDocumentFilesAsync(dialog.FileNames);
        }
    }
}

/*
 * Manages the patient page's lab sheet, the patient's medication list and outgoing patient
 * e-mails. The lab sheet is loaded from JSON stored in a note and held as measurement columns and
 * parameter rows. Each row and column is watched through PropertyChanged, and edits trigger
 * PersistLabSheetAsync. While _isSuppressingLabSave is set during bulk changes, those handlers
 * skip saving. LabSheetStructureChanged tells listeners when the layout needs rebuilding.
 * Medication commands keep PatientMedications, the database and the global library in step, and
 * the e-mail commands check consent before opening an EmailPreviewWindow draft.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;

using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        #region --- FIELDS & PROPERTIES ---
        /// <summary>
        /// Raised after the sheet is cleared or loaded, when a row's Category changes, and when a
        /// column's IsCollapsed or IsHidden changes, so listeners can rebuild the layout; other
        /// content edits only save and do not raise it.
        /// </summary>
        public event Action LabSheetStructureChanged;

        public bool IsLaborLocked => !IsLaborUnlocked;

        public IReadOnlyList<LabTemplatePreset> LabPresets => LabTemplateCatalog.Presets;

        public IReadOnlyList<string> AvailableLabCategories => StandardLabCategories;

        /// <summary>
        /// These three values are computed from LabRows and raise no change notification on their
        /// own; UpdateLabCalculatedProperties announces them after bulk clears and loads.
        /// </summary>
        public bool HasLabRows => LabRows.Count > 0;
        public bool HasNoLabRows => LabRows.Count == 0;
        public int LabParametersCount => LabRows.Count;
        public string LastAddedLabRowId { get; set; }
        #endregion

        #region --- EVENTS & PERSISTENCE ---

        /// <summary>
        /// Resets to an empty sheet bound to no note. The suppression flag covers the whole reset
        /// so setters and handlers do not persist a half-cleared sheet, and finally lowers the flag
        /// even if a step throws.
        /// </summary>
        public void ClearLabSheet()
        {
            _isSuppressingLabSave = true;
            try
            {
                _currentLabNote = null;
                // Handlers must be detached before the collections are cleared, because afterwards
                // the old row and column objects are no longer reachable and would keep calling
                // back into this view model.
                DetachAllLabRowHandlers();
                LabColumns.Clear();
                LabRows.Clear();
                LabTherapistNotes = string.Empty;
                LabIncludeNotesInPdf = true;
                LabIncludeOptimalRangeInPdf = true;
                LabHideOptimalValues = false;
                SelectedLabCategoryTab = LabTabAll;

                // EnsureDefaultLabColumnExists reads this date and label when it creates a first
                // column, so they are reset with the sheet.
                NewLabMeasurementDate = DateTime.Today;
                NewLabMeasurementLabel = string.Empty;
                UpdateLabCalculatedProperties();
                LabSheetStructureChanged?.Invoke();
            }
            finally
            {
                _isSuppressingLabSave = false;
            }
        }

        /// <summary>
        /// note.Inhalt holds a PatientLabSheetData JSON document, matched with case-insensitive
        /// property names. A null note returns before anything changes, so the current sheet stays.
        /// Blank content leaves an empty sheet bound to the note. Any exception, such as malformed
        /// JSON, is caught, and finally still lowers the suppression flag.
        /// </summary>
        public void LoadLabSheetFromNote(PatientNoteEntity note)
        {
            if (note == null) return;
            _isSuppressingLabSave = true;
            try
            {
                _currentLabNote = note;
                DetachAllLabRowHandlers();
                LabColumns.Clear();
                LabRows.Clear();
                SelectedLabCategoryTab = LabTabAll;

                if (!string.IsNullOrWhiteSpace(note.Inhalt))
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var data = JsonSerializer.Deserialize<PatientLabSheetData>(note.Inhalt, options);
                    if (data != null)
                    {
                        // Columns are added in ascending Date order whatever their stored order,
                        // and a missing column list counts as empty; each gets its handler before
                        // it enters the collection.
                        foreach (var col in (data.Columns ?? new List<LabMeasurementColumn>()).OrderBy(c => c.Date))
                        {
                            AttachLabColumnHandler(col);
                            LabColumns.Add(col);
                        }
                        foreach (var row in data.Rows ?? new List<LabParameterRow>())
                        {
                            var r = row;
                            // Rows stored without values get an empty dictionary so cell lookups
                            // never meet null.
                            if (r.Values == null) r.Values = new Dictionary<string, string>();
                            // The category is compared trimmed and case-insensitively, so one
                            // fixed combined category name is mapped onto "Hormone"; a null
                            // category stays null because the Equals call with null is false.
                            if (string.Equals(r.Category?.Trim(), "Hormon" + "e & Neben" + "niere", StringComparison.OrdinalIgnoreCase))
                                r.Category = "Hormone";
                            AttachLabRowHandler(r);
                            LabRows.Add(r);
                        }
                        LabTherapistNotes = data.TherapistNotes ?? string.Empty;
                        LabIncludeNotesInPdf = data.IncludeNotesInPdf;
                        LabIncludeOptimalRangeInPdf = data.IncludeOptimalRangeInPdf;
                        LabHideOptimalValues = data.HideOptimalValues;
                    }
                }

                UpdateLabCalculatedProperties();
                LabSheetStructureChanged?.Invoke();
            }
            catch { }
            finally { _isSuppressingLabSave = false; }
        }

        /// <summary>
        /// Removing before adding makes this idempotent: attaching the same row twice still leaves
        /// exactly one subscription, so one edit causes one save. Removing a handler that was never
        /// added is a no-op for C# events.
        /// </summary>
        private void AttachLabRowHandler(LabParameterRow row)
        {
            row.PropertyChanged -= OnLabRowPropertyChanged;
            row.PropertyChanged += OnLabRowPropertyChanged;
        }

        private void AttachLabColumnHandler(LabMeasurementColumn col)
        {
            col.PropertyChanged -= OnLabColumnPropertyChanged;
            col.PropertyChanged += OnLabColumnPropertyChanged;
        }

        /// <summary>
        /// Works only on the items currently in LabRows and LabColumns, which is why callers run it
        /// before clearing them.
        /// </summary>
        private void DetachAllLabRowHandlers()
        {
            foreach (var r in LabRows) r.PropertyChanged -= OnLabRowPropertyChanged;
            foreach (var c in LabColumns) c.PropertyChanged -= OnLabColumnPropertyChanged;
        }

        /// <summary>
        /// The Category check comes before the suppression check, so a category change raises the
        /// structure event even during a bulk load, while saving happens only when not suppressed.
        /// PersistLabSheetAsync is started without being awaited.
        /// </summary>
        private void OnLabRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Category") LabSheetStructureChanged?.Invoke();
            if (!_isSuppressingLabSave) PersistLabSheetAsync();
        }

        /// <summary>
        /// Unlike the row handler, this returns before doing anything while suppressed, so neither
        /// the structure event nor a save happens; the Restore methods rely on this to raise each
        /// only once.
        /// </summary>
        private void OnLabColumnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_isSuppressingLabSave) return;
            if (e.PropertyName == "IsCollapsed" || e.PropertyName == "IsHidden") LabSheetStructureChanged?.Invoke();
            PersistLabSheetAsync();
        }

        /// <summary>
        /// Setting both flags under suppression avoids one event and one save per property. A
        /// column that is both hidden and collapsed would otherwise cause two structure events and
        /// two saves; here it causes exactly one of each.
        /// </summary>
        public void RestoreLabColumn(LabMeasurementColumn col)
        {
            if (col == null) return;
            _isSuppressingLabSave = true;
            try { col.IsHidden = false; col.IsCollapsed = false; }
            finally { _isSuppressingLabSave = false; }
            LabSheetStructureChanged?.Invoke();
            PersistLabSheetAsync();
        }

        /// <summary>
        /// With n columns the handlers could otherwise fire up to 2n events and saves; suppression
        /// reduces that to one event and one save, which still happen when LabColumns is empty.
        /// </summary>
        public void RestoreAllLabColumns()
        {
            _isSuppressingLabSave = true;
            try
            {
                foreach (var col in LabColumns)
                {
                    col.IsHidden = false;
                    col.IsCollapsed = false;
                }
            }
            finally { _isSuppressingLabSave = false; }
            LabSheetStructureChanged?.Invoke();
            PersistLabSheetAsync();
        }

        /// <summary>
        /// Entry point for edits that do not arrive through a row's PropertyChanged. It honours the
        /// same suppression flag as the handlers.
        /// </summary>
        public void NotifyLabCellOrRowEdited()
        {
            if (!_isSuppressingLabSave) PersistLabSheetAsync();
        }

        private void UpdateLabCalculatedProperties()
        {
            OnPropertyChanged(nameof(HasLabRows));
            OnPropertyChanged(nameof(HasNoLabRows));
            OnPropertyChanged(nameof(LabParametersCount));
        }

        /// <summary>
        /// Adds a column only when none exists. The Id is a GUID in "N" format, 32 hex digits
        /// without hyphens. The date falls back to today when none is set. The label is trimmed,
        /// for example "  Kontrolle " becomes "Kontrolle", or is "Erstbefund" when blank.
        /// </summary>
        private void EnsureDefaultLabColumnExists()
        {
            if (LabColumns.Count == 0)
            {
                var col = new LabMeasurementColumn { Id = Guid.NewGuid().ToString("N"), Date = NewLabMeasurementDate ?? DateTime.Today, Label = string.IsNullOrWhiteSpace(NewLabMeasurementLabel) ? "Erstbefund" : NewLabMeasurementLabel.Trim() };
                AttachLabColumnHandler(col);
                LabColumns.Add(col);
            }
        }
        #endregion

        /// <summary>
        /// The item is removed only after a Yes. The library is then saved and the filter
        /// re-applied so the filtered view no longer shows it.
        /// </summary>
        [RelayCommand]
        private void DeleteLibraryItem(RezeptItem item)
        {
            if (item == null) return;
            var res = AppDialog.Show($"Möchtest du '{item.Praeparat}' wirklich aus der globalen Bibliothek löschen?", "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes) { MedikamentenBibliothek.Remove(item); SaveBibliothek(); FilterBibliothek(); }
        }

        /// <summary>
        /// Builds an unsaved entity for the selected, non-archived patient. Library tab index 1
        /// gives Mischung/Tropfen/Trp., and any other index gives Medikament/Kapseln/Kps. The
        /// entity is neither stored nor added to PatientMedications until
        /// SaveSelectedPatientMedicationAsync runs.
        /// </summary>
        [RelayCommand]
        private void NewPatientMedication()
        {
            if (SelectedPatient == null || SelectedPatient.IsArchived) return;
            var med = new PatientMedicationEntity
            {
                PatientId = SelectedPatient.Id,
                Kategorie = SelectedBibliothekTabIndex == 1 ? "Mischung" : "Medikament",
                Praeparat = string.Empty,
                Darreichungsform = SelectedBibliothekTabIndex == 1 ? "Tropfen" : "Kapseln",
                Einheit = SelectedBibliothekTabIndex == 1 ? "Trp." : "Kps.",
                Applikation = "oral",
                VerordnetAm = DateTime.Today,
                IsActive = true
            };
            SelectedPatientMedication = med;
        }

        [RelayCommand]
        private void ClosePatientMedicationEditor()
        {
            // A new entity from NewPatientMedication is not in PatientMedications, so clearing the
            // selection here discards it.
            SelectedPatientMedication = null;
        }

        [RelayCommand]
        private async Task SaveSelectedPatientMedicationAsync()
        {
            if (SelectedPatientMedication == null || SelectedPatient == null || SelectedPatient.IsArchived) return;
            if (string.IsNullOrWhiteSpace(SelectedPatientMedication.Praeparat))
            {
                AppDialog.Show("Bitte gib einen Namen für das Präparat oder die Tinktur ein.", "Name fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reassigning PatientId ties the entity to whichever patient is selected at save time.
            SelectedPatientMedication.PatientId = SelectedPatient.Id;
            // Dosierung is rebuilt from the schema fields only when a schema display or intake
            // time is present; otherwise the free-text dosage is kept as entered.
            if (!string.IsNullOrWhiteSpace(SelectedPatientMedication.SchemaDisplay) || !string.IsNullOrWhiteSpace(SelectedPatientMedication.Einnahmezeitpunkt))
            {
                SelectedPatientMedication.Dosierung = RezeptItem.ApplySchemaToDosierung(
                    SelectedPatientMedication.Dosierung,
                    SelectedPatientMedication.SchemaMo,
                    SelectedPatientMedication.SchemaMi,
                    SelectedPatientMedication.SchemaAb,
                    SelectedPatientMedication.SchemaNa,
                    SelectedPatientMedication.Einheit,
                    SelectedPatientMedication.Einnahmezeitpunkt);
            }
            SelectedPatientMedication.EnsureSchemaParsed();
            await _databaseService.SaveMedicationAsync(SelectedPatientMedication);
            
            // If this exact instance is already listed, nothing changes. If another instance with
            // the same Id is listed, it is replaced in place and keeps its position. Otherwise the
            // entity goes to the top. The Id comparison runs after the save.
            if (!PatientMedications.Contains(SelectedPatientMedication)) 
            {
                // Avoid adding duplicates
                var existing = PatientMedications.FirstOrDefault(x => x.Id == SelectedPatientMedication.Id);
                if (existing != null)
                {
                    var idx = PatientMedications.IndexOf(existing);
                    PatientMedications[idx] = SelectedPatientMedication;
                }
                else
                {
                    PatientMedications.Insert(0, SelectedPatientMedication);
                }
            }

            // Smart Save to Global Library
            bool existsInLib = MedikamentenBibliothek.Any(x => x.Praeparat.Trim().Equals(SelectedPatientMedication.Praeparat.Trim(), StringComparison.OrdinalIgnoreCase));
            // The library lookup trims names and ignores case, so "Vitamin D " matches "vitamin
            // d". Entries marked IsEigenmedikation are never copied to the library, and the
            // patient's Bemerkung becomes the item's Beschreibung.
            if (!SelectedPatientMedication.IsEigenmedikation && !existsInLib)
            {
                var newItem = new RezeptItem {
                    Kategorie = SelectedPatientMedication.Kategorie, 
                    Praeparat = SelectedPatientMedication.Praeparat.Trim(), 
                    PZN = SelectedPatientMedication.PZN,
                    Darreichungsform = SelectedPatientMedication.Darreichungsform, 
                    Menge = SelectedPatientMedication.Menge, 
                    Einheit = SelectedPatientMedication.Einheit, 
                    Applikation = SelectedPatientMedication.Applikation, 
                    SchemaMo = SelectedPatientMedication.SchemaMo, 
                    SchemaMi = SelectedPatientMedication.SchemaMi, 
                    SchemaAb = SelectedPatientMedication.SchemaAb, 
                    SchemaNa = SelectedPatientMedication.SchemaNa, 
                    Einnahmezeitpunkt = SelectedPatientMedication.Einnahmezeitpunkt, 
                    Dosierung = SelectedPatientMedication.Dosierung,
                    Zusammensetzung = SelectedPatientMedication.Zusammensetzung,
                    Beschreibung = SelectedPatientMedication.Bemerkung,
                    Link = SelectedPatientMedication.Link,
                    IsBedarfsmedikation = SelectedPatientMedication.IsBedarfsmedikation
                };
                // After the upsert, LoadBibliothek reloads MedikamentenBibliothek from the service
                // so the in-memory list includes the new item.
                MedicationLibraryService.UpsertItem(newItem);
                LoadBibliothek(); // reload lists
            }

            SelectedPatientMedication = null;
        }

        /// <summary>
        /// Matches an existing patient medication by name ignoring case but without trimming,
        /// unlike the library check in the save command. A match is overwritten from the item with
        /// nulls turned into "", dated today, reactivated, saved, moved to the top and selected;
        /// its Bemerkung is kept. Without a match, a new entity is created and saved.
        /// </summary>
        [RelayCommand]
        private async Task AddFromLibraryAsync(RezeptItem item)
        {
            if (item == null || SelectedPatient == null || SelectedPatient.IsArchived) return;
            // Runs before any field is read from the library item.
            item.SyncLegacyAndSchemaFields();

            var existing = PatientMedications.FirstOrDefault(m => m.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Kategorie = item.Kategorie;
                existing.PZN = item.PZN ?? "";
                existing.Darreichungsform = item.Darreichungsform ?? "";
                existing.Menge = item.Menge ?? "";
                existing.Applikation = item.Applikation ?? "";
                existing.Einheit = item.Einheit ?? "";
                existing.SchemaMo = item.SchemaMo ?? "";
                existing.SchemaMi = item.SchemaMi ?? "";
                existing.SchemaAb = item.SchemaAb ?? "";
                existing.SchemaNa = item.SchemaNa ?? "";
                existing.Einnahmezeitpunkt = item.Einnahmezeitpunkt ?? "";
                existing.Dosierung = item.Dosierung ?? "";
                existing.Zusammensetzung = item.Zusammensetzung ?? "";
                existing.Link = item.Link ?? "";
                existing.IsBedarfsmedikation = item.IsBedarfsmedikation;
                existing.VerordnetAm = DateTime.Today;
                existing.IsActive = true;
                existing.EnsureSchemaParsed();
                await _databaseService.SaveMedicationAsync(existing);
                // RemoveAt followed by Insert(0) moves the existing entry to the top of the list.
                var idx = PatientMedications.IndexOf(existing);
                PatientMedications.RemoveAt(idx);
                PatientMedications.Insert(0, existing);
                SelectedPatientMedication = existing;
            }
            else 
            {
                var newMed = new PatientMedicationEntity { 
                    PatientId = SelectedPatient.Id, 
                    Kategorie = item.Kategorie, 
                    Praeparat = item.Praeparat, 
                    PZN = item.PZN ?? "",
                    Darreichungsform = item.Darreichungsform ?? "", 
                    Menge = item.Menge ?? "", 
                    Einheit = item.Einheit ?? "", 
                    Applikation = item.Applikation ?? "", 
                    SchemaMo = item.SchemaMo ?? "", 
                    SchemaMi = item.SchemaMi ?? "", 
                    SchemaAb = item.SchemaAb ?? "", 
                    SchemaNa = item.SchemaNa ?? "", 
                    Einnahmezeitpunkt = item.Einnahmezeitpunkt ?? "",
                    Dosierung = item.Dosierung ?? "", 
                    Zusammensetzung = item.Zusammensetzung ?? "", 
                    Bemerkung = item.Beschreibung ?? "",
                    Link = item.Link ?? "",
                    IsBedarfsmedikation = item.IsBedarfsmedikation, 
                    VerordnetAm = DateTime.Today,
                    IsActive = true
                };
                newMed.EnsureSchemaParsed();
                await _databaseService.SaveMedicationAsync(newMed);
                // The insert and selection of the new entity are run through the application
                // dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    PatientMedications.Insert(0, newMed);
                    SelectedPatientMedication = newMed;
                });
            }
        }

        /// <summary>
        /// Whether med was selected is captured before deletion so the editor is cleared only in
        /// that case. The extra notification on PatientMedications serves bindings on the property
        /// rather than on the collection.
        /// </summary>
        [RelayCommand]
        private async Task DeleteMedicationAsync(PatientMedicationEntity med)
        {
            if (med == null || SelectedPatient == null || SelectedPatient.IsArchived) return;
            bool wasSelected = SelectedPatientMedication == med;
            await _databaseService.DeleteMedicationAsync(med);
            PatientMedications.Remove(med);
            if (wasSelected) SelectedPatientMedication = null;
            OnPropertyChanged(nameof(PatientMedications));
        }

        /// <summary>
        /// Stores med in its current state; this command changes no field itself.
        /// </summary>
        [RelayCommand]
        private async Task ToggleMedicationAsync(PatientMedicationEntity med)
        {
            if (med == null || SelectedPatient == null || SelectedPatient.IsArchived) return;
            await _databaseService.SaveMedicationAsync(med);
        }

        /// <summary>
        /// Returns true at once when consent is recorded. In the dialog, Cancel returns false. Yes
        /// records consent, saves the patient, refreshes the snapshot and returns true. No, or any
        /// other result, returns true without saving, so only Cancel stops the e-mail.
        /// </summary>
        private async Task<bool> CheckEmailConsentAsync()
        {
            if (SelectedPatient == null) return false;
            if (SelectedPatient.HasEmailConsent)
            {
                return true;
            }

            var result = AppDialog.Show(
                $"Der Patient '{SelectedPatient.DisplayName}' hat dem E-Mail-Versand (Datenschutz) noch nicht zugestimmt.\n\nMöchtest du die Zustimmung jetzt eintragen und die E-Mail verfassen?\n\n[Ja] = Zustimmung setzen & fortfahren\n[Nein] = Trotzdem fortfahren (ohne speichern)\n[Abbrechen] = Vorgang abbrechen",
                "Fehlende E-Mail-Einwilligung",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }
            else if (result == MessageBoxResult.Yes)
            {
                SelectedPatient.HasEmailConsent = true;
                await _databaseService.SavePatientAsync(SelectedPatient);
                UpdatePatientSnapshot();
                OnPropertyChanged(nameof(SelectedPatient));
                return true;
            }

            return true;
        }

        /// <summary>
        /// The salutation comes from the patient's Briefanrede with the practice's standard form of
        /// address. The signature uses Inhaber, or PraxisName when Inhaber is blank. The draft has
        /// no attachments. ShowDialog blocks until the window closes, and the patient data is then
        /// reloaded without awaiting.
        /// </summary>
        [RelayCommand]
        private async Task SendGeneralEmailAsync()
        {
            if (SelectedPatient == null) return;
            if (!await CheckEmailConsentAsync()) return;

            var settings = GetPraxisSettings();
            var praxisName = string.IsNullOrWhiteSpace(settings.Inhaber) ? settings.PraxisName : settings.Inhaber;
            var emailAnrede = SelectedPatient.Briefanrede(settings.StandardAnsprache);

            string body = $"{emailAnrede}\n\n\n\nViele Grüße,\n{praxisName}";
            var previewWin = App.Services.GetRequiredService<EmailPreviewWindow>();
            previewWin.LoadDraft(SelectedPatient.Id, SelectedPatient.Email, "Nachricht aus der Praxis", body, new List<string>(), string.Empty, null);
            previewWin.ShowDialog();
            
            _ = LoadPatientDataAsync(SelectedPatient.Id);
        }

        /// <summary>
        /// The note content is either a cloud reference, from which a file name is extracted, or
        /// the file name itself when extraction returns null. A local copy is tried first. Failing
        /// that, the file is downloaded into AppData\PraxismanagerV2\Dokumente\&lt;patient id&gt;,
        /// keeping only the file-name part. Download errors are swallowed and end in the not-found
        /// message.
        /// </summary>
        [RelayCommand]
        private async Task EmailDocumentAsync(PatientNoteEntity doc)
        {
            if (SelectedPatient == null || doc == null) return;
            var extractedFileName = CloudDocumentNoteHelper.TryExtractFileName(doc.Inhalt) ?? doc.Inhalt;

            var path = FindDocumentPath(SelectedPatient.Id, extractedFileName, SelectedPatient.Nachname, SelectedPatient.Vorname);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                try
                {
                    var bytes = await _databaseService.DownloadCloudDocumentAsync(SelectedPatient.Id, extractedFileName, null);
                    // A null or empty download counts as not found, so no empty file is written.
                    if (bytes != null && bytes.Length != 0)
                    {
                        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", SelectedPatient.Id);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        string localPath = Path.Combine(dir, Path.GetFileName(extractedFileName));
                        await File.WriteAllBytesAsync(localPath, bytes);
                        path = localPath;
                    }
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    // The key from the crypto service is passed with the path to
                    // PrepareAttachmentForEmailAsync, and its returned path becomes the only
                    // attachment.
                    var crySvc = App.Services.GetRequiredService<ICryptoService>();
                    string dbKey = crySvc.RetrieveAndUnprotectDbKey();
                    var att = PrepareAttachmentForEmailAsync(path, extractedFileName, dbKey);
                    var attachments = new List<string> { await att };
                    
                    string subject = "Dein Dokument";
                    string body = "";
                    
                    // Evaluate App Settings for Custom Document Templates
                    try
                    {
                        // Reads the settings file directly rather than going through
                        // GetPraxisSettings; any failure here is swallowed and leads to the
                        // fallback text below.
                        string setPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
                        if (File.Exists(setPath))
                        {
                            var jopts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                            var appSettings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(setPath), jopts);
                            if (appSettings != null && appSettings.Praxis != null)
                            {
                                var praxis = appSettings.Praxis;
                                // Only the exact value "Sie" selects the formal texts; any other
                                // value, including null, gives the informal ones.
                                bool isFormal = (praxis.StandardAnsprache == "Sie");
                                
                                string anrede = isFormal ? $"Sehr geehrte(r) Frau/Herr {SelectedPatient.Nachname}," : $"Hallo {SelectedPatient.Vorname},";

                                // Custom templates are used unchanged; if the chosen custom body
                                // is blank, the fallback below replaces both subject and body.
                                if (praxis.UseCustomEmailTemplates)
                                {
                                    subject = isFormal ? praxis.MailSubjectDokumentSie : praxis.MailSubjectDokumentDu;
                                    body = isFormal ? praxis.MailBodyDokumentSie : praxis.MailBodyDokumentDu;
                                }
                                else
                                {
                                    subject = isFormal ? "Ihr Dokument" : "Dein Dokument";
                                    body = isFormal 
                                        ? "{Anrede}\n\nanbei erhalten Sie das gewünschte Dokument aus Ihrer Patientenakte.\n\nMit freundlichen Grüßen" 
                                        : "{Anrede}\n\nanbei erhältst du das gewünschte Dokument aus deiner Patientenakte.\n\nViele Grüße";
                                }
                                // The {Anrede} placeholder becomes the salutation, built with the
                                // surname in the formal form and the first name in the informal
                                // form.
                                if (!string.IsNullOrWhiteSpace(body))
                                {
                                    body = body.Replace("{Anrede}", anrede);
                                }
                            }
                        }
                    }
                    catch { }

                    // Fallback text if no template text is available
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        // Reached when the settings file is missing or unreadable, has no Praxis
                        // section, or yields a blank body; the subject is overridden as well.
                        subject = $"Dokument für {SelectedPatient.Vorname} {SelectedPatient.Nachname}";
                        body = $"Hallo {SelectedPatient.Vorname},\n\nanbei sende ich das gewünschte Dokument aus der Patientenakte.\n\nViele Grüße";
                    }

                    // The preview is shown through the dispatcher, and the patient data is
                    // reloaded after it closes, without awaiting.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var previewWin = App.Services.GetRequiredService<EmailPreviewWindow>();
                        previewWin.LoadDraft(SelectedPatient.Id, SelectedPatient.Email ?? string.Empty, subject, body, attachments, string.Empty, null);
                        previewWin.ShowDialog();
                            _ = LoadPatientDataAsync(SelectedPatient.Id);
                    });
                }
                catch (Exception ex)
                {
                    // Catches failures from key retrieval, attachment preparation and showing the
                    // preview.
                    AppDialog.Show($"Fehler beim Vorbereiten des Dokuments für die E-Mail:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // The message shows the raw note content, not the extracted file name.
                AppDialog.Show($"Die Datei '{doc.Inhalt}' wurde nicht gefunden.", "Fehlender Anhang", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}

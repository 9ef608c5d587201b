/*
 * Manages the patient page's selected patient, patient list and note locking. Selecting a patient
 * runs the SelectedPatient setter, which first offers to save or discard unsaved master-data
 * changes on tab 1. It then runs OnSelectedPatientChanged, which clears all per-patient
 * collections, starts the loads and takes a JSON snapshot that later change checks compare
 * against. ApplySearchFilterAsync reloads the list through the database service and applies the
 * Aktiv/Alle/Archiviert mode. It honours _pendingOpenPatientId and is guarded by _isDbBusy.
 * Permission flags come from AppSession and, through RefreshPermissionBindings, also move the user
 * off tabs they may not see.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Controls;
using Velopack;
using SelectionMode = System.Windows.Controls.SelectionMode;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Sperren der ausgewählten Dokumentations-Zeile (§ 630f BGB). Nach dem
        /// Sperren bleibt der Eintrag unveränderlich, neue Inhalte gehen als
        /// Nachträge mit eigenem Zeitstempel an die Notiz.
        /// </summary>
        [RelayCommand]
        private async Task LockNoteItemAsync(PatientNoteDisplayItem item)
        {
            // Locking needs save permission, a selected patient and a note, and the note must not
            // already be locked, so locking twice does nothing.
            if (!CanSaveData() || SelectedPatient == null || item?.Note == null || item.IsLocked)
            {
                return;
            }

            // Any answer other than Yes leaves the note unchanged.
            var confirm = AppDialog.Show(
                "Möchtest du diese Notiz jetzt gemäß § 630f BGB revisionssicher sperren?\n\n" +
                "Nach dem Sperren kann der ursprüngliche Text nicht mehr verändert oder gelöscht werden. " +
                "Ergänzungen sind weiterhin jederzeit über „+ Nachtrag“ möglich.",
                "Notiz festschreiben (§ 630f BGB)",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            // A note that is open in the editor leaves edit mode first, before its content is
            // rewritten below.
            if (EditingNoteId == item.Note.Id)
            {
                CancelEditNoteCommand.Execute(null);
            }

            // The lock is persisted by rebuilding the serialized Inhalt from category, title, body
            // and the existing addenda with the lock flag set to true.
            item.Note.Inhalt = BuildSerializedNoteContent(item.Category, item.Title, item.BodyText, true, item.Nachtraege);
            item.Note.ModifiedAt = DateTime.Now;
            await _databaseService.SavePatientNoteAsync(item.Note);

            // The filtered list is rebuilt after the save so that the view shows the stored
            // content.
            RebuildFilteredPatientNotes();

            _snackbarService.Show(
                "Notiz gesperrt (§ 630f BGB)",
                "Der Eintrag ist jetzt revisionssicher festgeschrieben.",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.LockClosed24, 14),
                TimeSpan.FromSeconds(3));
        }

        [RelayCommand]
        private void StartAddNoteNachtrag(PatientNoteDisplayItem item)
        {
            if (item == null)
            {
                return;
            }

            // Only one addendum editor stays open: every other item in FilteredPatientNotes is
            // closed and its draft text is discarded. The comparison is by instance
            // (ReferenceEquals), not by note id.
            foreach (var other in FilteredPatientNotes)
            {
                if (!ReferenceEquals(other, item))
                {
                    other.IsAddingNachtrag = false;
                    other.NewNachtragText = string.Empty;
                }
            }

            // The draft is cleared before the editor opens, so it always starts empty.
            item.NewNachtragText = string.Empty;
            item.IsAddingNachtrag = true;
        }

        [RelayCommand]
        private void CancelNoteNachtrag(PatientNoteDisplayItem item)
        {
            if (item == null)
            {
                return;
            }

            // Cancelling discards the draft and closes the editor without saving anything.
            item.NewNachtragText = string.Empty;
            item.IsAddingNachtrag = false;
        }

        [RelayCommand]
        private async Task SaveNoteNachtragAsync(PatientNoteDisplayItem item)
        {
            // Unlike locking, this does not check item.IsLocked. Because the content below is
            // rebuilt with the lock flag true, saving an addendum on an unlocked note also locks
            // that note.
            if (!CanSaveData() || SelectedPatient == null || item?.Note == null)
            {
                return;
            }

            // A null or whitespace-only draft returns without saving and leaves the editor open
            // with its text.
            var text = (item.NewNachtragText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // The existing addenda are copied into a new list, so item.Nachtraege itself is not
            // modified. The new entry gets the current time and is marked locked at once.
            var updated = item.Nachtraege.ToList();
            updated.Add(new DokuNachtragItem
            {
                ErstelltAm = DateTime.Now,
                Text = text,
                IsLocked = true
            });

            // The whole note is rebuilt with lock flag true and the extended addendum list.
            item.Note.Inhalt = BuildSerializedNoteContent(item.Category, item.Title, item.BodyText, true, updated);
            item.Note.ModifiedAt = DateTime.Now;
            await _databaseService.SavePatientNoteAsync(item.Note);

            // The editor closes only after the awaited save. If the save throws, these lines are
            // skipped and the draft is kept.
            item.NewNachtragText = string.Empty;
            item.IsAddingNachtrag = false;

            RebuildFilteredPatientNotes();

            _snackbarService.Show(
                "Nachtrag gespeichert",
                "Der zeitgestempelte Nachtrag wurde gemäß § 630f BGB ergänzt.",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.DocumentAdd24, 14),
                TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// These flags read AppSession.Permissions on every get. Bindings only pick up changes when
        /// RefreshPermissionBindings raises the notifications.
        /// </summary>
        public bool CanViewMedicalRecords => AppSession.Permissions.ViewMedicalRecords;

        public bool CanDeletePatients => AppSession.Permissions.DeletePatients;

        public bool CanCreateInvoicesHere => AppSession.Permissions.CreateInvoices;

        /// <summary>
        /// Tabs 2 to 9 and tab 11 count as medical. Indexes 0, 1, 10 and 12 and above do not; for
        /// example, index 10 returns false.
        /// </summary>
        private static bool IsMedicalTab(int index)
        {
            return (index >= 2 && index <= 9) || index == 11;
        }

        /// <summary>
        /// A disallowed tab falls back to tab 1. For example, index 5 without ViewMedicalRecords
        /// returns 1. DraftsTabIndex is checked separately against CreateInvoices, and an allowed
        /// index is returned unchanged.
        /// </summary>
        private int CoerceTabForPermissions(int index)
        {
            if (IsMedicalTab(index) && !CanViewMedicalRecords)
            {
                return 1;
            }

            if (index == DraftsTabIndex && !CanCreateInvoicesHere)
            {
                return 1;
            }

            return index;
        }

        /// <summary>
        /// Call this after the session permissions change. It re-raises the three permission flags,
        /// updates the held-invoice badge and moves the user off a tab they may no longer open.
        /// </summary>
        public void RefreshPermissionBindings()
        {
            OnPropertyChanged(nameof(CanViewMedicalRecords));
            OnPropertyChanged(nameof(CanDeletePatients));
            OnPropertyChanged(nameof(CanCreateInvoicesHere));
            UpdateHeldInvoicesBadgeState();

            var coerced = CoerceTabForPermissions(SelectedTabIndex);
            // The tab is only assigned when coercion actually changed it, which avoids a redundant
            // setter run.
            if (coerced != SelectedTabIndex)
            {
                SelectedTabIndex = coerced;
            }
        }

        /// <summary>
        /// On the first read with an empty backing field, the mode defaults to "Alle" when the
        /// practice setting ShowArchivedPatients is on and to "Aktiv" otherwise.
        /// </summary>
        public string PatientListFilterMode
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_patientListFilterMode))
                {
                    _patientListFilterMode = GetPraxisSettings().ShowArchivedPatients ? "Alle" : "Aktiv";
                }

                return _patientListFilterMode;
            }
            set
            {
                // Null or whitespace becomes "Aktiv". Other text is trimmed and stored as given,
                // and ApplySearchFilterAsync filters any unrecognized mode like "Aktiv".
                var mode = string.IsNullOrWhiteSpace(value) ? "Aktiv" : value.Trim();
                // This comparison is case-sensitive, so "aktiv" replacing "Aktiv" counts as a
                // change, while the Is… flags below compare case-insensitively.
                if (_patientListFilterMode != mode)
                {
                    _patientListFilterMode = mode;
                    OnPropertyChanged(nameof(PatientListFilterMode));
                    // The three radio-style flags depend on the mode, so each one is re-raised
                    // along with it.
                    OnPropertyChanged(nameof(IsPatientFilterAktiv));
                    OnPropertyChanged(nameof(IsPatientFilterAlle));
                    OnPropertyChanged(nameof(IsPatientFilterArchiviert));
                }
            }
        }

        /// <summary>
        /// At most one of these three flags is true, and for an unrecognized mode all three are
        /// false.
        /// </summary>
        public bool IsPatientFilterAktiv => string.Equals(PatientListFilterMode, "Aktiv", StringComparison.OrdinalIgnoreCase);

        public bool IsPatientFilterAlle => string.Equals(PatientListFilterMode, "Alle", StringComparison.OrdinalIgnoreCase);

        public bool IsPatientFilterArchiviert => string.Equals(PatientListFilterMode, "Archiviert", StringComparison.OrdinalIgnoreCase);

        [RelayCommand]
        private async Task SetPatientListFilterAsync(string mode)
        {
            // An empty or whitespace mode is ignored and does not trigger a reload.
            if (string.IsNullOrWhiteSpace(mode))
            {
                return;
            }

            // The mode is set before the reload so that ApplySearchFilterAsync reads the new
            // value.
            PatientListFilterMode = mode.Trim();
            await ApplySearchFilterAsync();
        }

        public void RefreshVersicherungsartenFromSettings(PracticeSettingsModel praxis)
        {
            // The list starts with five fixed types. Each price profile adds its Versicherungsart
            // or, if that is empty, its Name. For example, a profile whose Versicherungsart is
            // empty and whose Name is " privat " yields "privat", which matches "Privat"
            // case-insensitively and is not added again.
            var arten = new List<string> { "Privat", "Beihilfe", "PostB (PBeaKK)", "Gesetzlich", "Selbstzahler" };

            if (praxis?.PriceProfiles != null)
            {
                foreach (var profile in praxis.PriceProfiles)
                {
                    var art = !string.IsNullOrWhiteSpace(profile.Versicherungsart)
                        ? profile.Versicherungsart.Trim()
                        : (profile.Name ?? string.Empty).Trim();

                    if (!string.IsNullOrEmpty(art) && !arten.Any(x => string.Equals(x, art, StringComparison.OrdinalIgnoreCase)))
                    {
                        arten.Add(art);
                    }
                }
            }

            // The selected patient's current type is added even if no profile defines it, so the
            // bound selection still finds a matching item.
            var currentTarif = _selectedPatient?.Versicherungsart;
            if (!string.IsNullOrWhiteSpace(currentTarif) &&
                !arten.Any(x => string.Equals(x, currentTarif.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                arten.Add(currentTarif.Trim());
            }

            VerfuegbareVersicherungsarten = new ObservableCollection<string>(arten);

            // The same value is assigned again and SelectedPatient is re-raised, so the bound
            // selection is re-evaluated against the newly replaced collection.
            if (_selectedPatient != null && !string.IsNullOrWhiteSpace(currentTarif))
            {
                _selectedPatient.Versicherungsart = currentTarif;
                OnPropertyChanged(nameof(SelectedPatient));
            }

            // Templates are reloaded from the settings JSON under ApplicationData\PraxismanagerV2.
            // A missing file leaves AvailableTemplates untouched, and any read or parse error is
            // swallowed.
            try
            {
                var settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2",
                    AppSession.SettingsFileName);

                if (File.Exists(settingsPath))
                {
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(
                        File.ReadAllText(settingsPath),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (settings?.DocumentTemplates != null)
                    {
                        // The previous selection is captured before Clear, because clearing the
                        // collection removes the old item.
                        var prevTplId = SelectedTemplate?.Id;
                        var prevTplTitle = SelectedTemplate?.Title;

                        AvailableTemplates.Clear();
                        foreach (var template in settings.DocumentTemplates)
                        {
                            AvailableTemplates.Add(template);
                        }

                        // The selection is restored by Id first, then by title ignoring case, then
                        // to the first template. If nothing was selected before, SelectedTemplate
                        // is not assigned here.
                        if (!string.IsNullOrEmpty(prevTplId) || !string.IsNullOrEmpty(prevTplTitle))
                        {
                            SelectedTemplate =
                                AvailableTemplates.FirstOrDefault(t => !string.IsNullOrEmpty(prevTplId) && t.Id == prevTplId)
                                ?? AvailableTemplates.FirstOrDefault(t => string.Equals(t.Title, prevTplTitle, StringComparison.OrdinalIgnoreCase))
                                ?? AvailableTemplates.FirstOrDefault();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The setter works in a fixed order: the pending open request is reset, the outgoing
        /// patient is checked for unsaved changes, and only then is the field changed.
        /// </summary>
        public PatientEntity SelectedPatient
        {
            get => _selectedPatient;
            set
            {
                // A pending open request is dropped once a different non-null patient is selected;
                // selecting null keeps it.
                if (value != null && _pendingOpenPatientId != null && value.Id != _pendingOpenPatientId)
                {
                    _pendingOpenPatientId = null;
                }

                // The prompt runs only on tab 1, only while the suppress flag is off, and only
                // when a different instance replaces an existing patient. It runs before the field
                // changes so that it checks the outgoing patient.
                if (!_isSuppressingUnsavedPrompt && _selectedPatient != null && !ReferenceEquals(value, _selectedPatient) && _selectedTabIndex == 1)
                {
                    CheckAndPromptUnsavedChanges(_selectedPatient);
                }

                // Per-patient reloading runs only when SetProperty reports a real change.
                if (SetProperty(ref _selectedPatient, value, nameof(SelectedPatient)))
                {
                    OnSelectedPatientChanged(value);
                }
            }
        }

        /// <summary>
        /// This is the date-picker side. It writes Geburtstag, sets the text side to dd.MM.yyyy and
        /// recalculates the age. Without a patient, or when the date is unchanged, it does nothing.
        /// </summary>
        public DateTime? SelectedPatientBirthdayDate
        {
            get => SelectedPatient?.Geburtstag;
            set
            {
                if (SelectedPatient != null && SelectedPatient.Geburtstag != value)
                {
                    SelectedPatient.Geburtstag = value;
                    _selectedPatientBirthdayString = value?.ToString("dd.MM.yyyy") ?? string.Empty;
                    OnPropertyChanged(nameof(SelectedPatientBirthdayDate));
                    OnPropertyChanged(nameof(SelectedPatientBirthdayString));
                    CalculateAgeString(SelectedPatient);
                }
            }
        }

        /// <summary>
        /// This is the text side. The raw text is stored first and then normalized. If neither
        /// parser accepts it, the typed text stays visible and Geburtstag keeps its old value.
        /// </summary>
        public string SelectedPatientBirthdayString
        {
            get => _selectedPatientBirthdayString;
            set
            {
                SetProperty(ref _selectedPatientBirthdayString, value, nameof(SelectedPatientBirthdayString));
                if (SelectedPatient == null)
                {
                    return;
                }

                // Empty input clears the birthday.
                if (string.IsNullOrWhiteSpace(value))
                {
                    SelectedPatient.Geburtstag = null;
                    // The backing field is written directly, which avoids re-entering this setter.
                    // The notifications below push the value out.
                    _selectedPatientBirthdayString = string.Empty;
                }
                else if (SmartDateInput.TryParseDate(value, out var smartDate, true))
                {
                    SelectedPatient.Geburtstag = smartDate;
                    _selectedPatientBirthdayString = smartDate.ToString("dd.MM.yyyy");
                }
                else if (DateTime.TryParse(value, out var parsedDate))
                {
                    SelectedPatient.Geburtstag = parsedDate;
                    _selectedPatientBirthdayString = parsedDate.ToString("dd.MM.yyyy");
                }

                // These notifications are raised even when nothing parsed, so the bound box shows
                // the normalized text.
                OnPropertyChanged(nameof(SelectedPatientBirthdayString));
                OnPropertyChanged(nameof(SelectedPatientBirthdayDate));
                CalculateAgeString(SelectedPatient);
            }
        }

        /// <summary>
        /// The file is a semicolon-separated CSV of postal code, place and state, read as Latin1
        /// with the header skipped. Lines with fewer than three fields are skipped. Codes can hold
        /// several places, and a place repeated under the same code is stored once.
        /// </summary>
        private void LoadPlzData()
        {
            try
            {
                var csvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Postleitzahlen 2023 mit Bundesland csv.csv");
                // A missing file leaves _plzData empty, and parse errors keep whatever was loaded
                // before the failure.
                if (!File.Exists(csvPath))
                {
                    return;
                }

                foreach (var line in File.ReadAllLines(csvPath, Encoding.Latin1).Skip(1))
                {
                    var parts = line.Split(';');
                    if (parts.Length < 3)
                    {
                        continue;
                    }

                    var plz = parts[0].Trim();
                    var ort = parts[1].Trim();
                    var bundesland = parts[2].Trim();

                    if (!_plzData.ContainsKey(plz))
                    {
                        _plzData[plz] = new List<(string, string)>();
                    }

                    if (!_plzData[plz].Any(x => x.Item1 == ort))
                    {
                        _plzData[plz].Add((ort, bundesland));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lookup needs a selected patient and a code of at least five characters that exactly
        /// matches a key. Bundesland comes from the first entry, and Land is always set to
        /// Deutschland on a hit.
        /// </summary>
        public void HandlePlzChanged(string plz)
        {
            if (SelectedPatient == null || string.IsNullOrWhiteSpace(plz) || plz.Length < 5)
            {
                return;
            }

            if (!_plzData.TryGetValue(plz, out var entries) || !entries.Any())
            {
                return;
            }

            AvailableOrte.Clear();
            foreach (var entry in entries)
            {
                AvailableOrte.Add(entry.Item1);
            }

            SelectedPatient.Bundesland = entries[0].Item2;
            SelectedPatient.Land = "Deutschland";

            // With one place, it is set and the dropdown closes. With several, a current Ort that
            // is among them is kept, otherwise the first place is used, and the dropdown opens.
            if (entries.Count == 1)
            {
                SelectedPatient.Ort = entries[0].Item1;
                IsOrtDropdownOpen = false;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(SelectedPatient.Ort) || !AvailableOrte.Contains(SelectedPatient.Ort))
                {
                    SelectedPatient.Ort = entries[0].Item1;
                }

                IsOrtDropdownOpen = true;
            }

            // SelectedPatient is re-raised so that bindings re-read the nested address fields.
            OnPropertyChanged(nameof(SelectedPatient));
        }

        /// <summary>
        /// A call made while a search is running returns immediately and is not queued to run again
        /// later.
        /// </summary>
        private async Task ApplySearchFilterAsync()
        {
            if (_isDbBusy)
            {
                return;
            }

            try
            {
                _isDbBusy = true;

                // With a pending open target, the search text is ignored (empty query), so the
                // target is loaded whatever was typed.
                var pendingTargetId = _pendingOpenPatientId;
                var query = pendingTargetId == null ? (SearchText ?? "") : string.Empty;
                // The pending target takes priority over the current selection as the id to select
                // afterwards.
                var currentSelectedId = pendingTargetId ?? SelectedPatient?.Id;

                // int.MaxValue as the limit means the results are not capped.
                var results = await _databaseService.SearchPatientsAsync(query, int.MaxValue);

                // "Archiviert" keeps only archived patients, "Alle" keeps everything and any other
                // mode keeps non-archived ones. In both filtered modes the pending target is kept
                // regardless of its archive state.
                var filterMode = PatientListFilterMode;
                if (string.Equals(filterMode, "Archiviert", StringComparison.OrdinalIgnoreCase))
                {
                    results = results.Where(p => p.IsArchived || (pendingTargetId != null && p.Id == pendingTargetId)).ToList();
                }
                else if (!string.Equals(filterMode, "Alle", StringComparison.OrdinalIgnoreCase))
                {
                    results = results.Where(p => !p.IsArchived || (pendingTargetId != null && p.Id == pendingTargetId)).ToList();
                }

                // Results are sorted by last name, then first name.
                var finalSortedList = results.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname).ToList();

                // The collection and selection are updated on the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var previous = SelectedPatient;
                    // _pendingOpenPatientId is read again here, then the id captured before the
                    // query is tried, then the previous selection.
                    var effectiveSelectedId = _pendingOpenPatientId ?? currentSelectedId ?? previous?.Id;

                    Patients.Clear();
                    foreach (var patient in finalSortedList)
                    {
                        Patients.Add(patient);
                    }

                    // The selection rules apply in order. First, a matching id is restored.
                    // Otherwise, with the list hidden, the previous patient is kept even if it is
                    // not in the results. Otherwise a non-empty query selects the first hit, and
                    // an empty list clears the selection. In any remaining case the selection is
                    // left as is.
                    if (effectiveSelectedId != null && Patients.Any(p => p.Id == effectiveSelectedId))
                    {
                        SelectedPatient = Patients.FirstOrDefault(p => p.Id == effectiveSelectedId);
                    }
                    else if (previous != null && !IsPatientListVisible)
                    {
                        SelectedPatient = previous;
                    }
                    else if (Patients.Any() && !string.IsNullOrWhiteSpace(query))
                    {
                        SelectedPatient = Patients.First();
                    }
                    else if (!Patients.Any())
                    {
                        SelectedPatient = null;
                    }

                    // With no selection, the list is forced visible so the page is never left on
                    // an empty detail view.
                    if (SelectedPatient == null && !IsPatientListVisible)
                    {
                        IsPatientListVisible = true;
                    }
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                // The busy flag is reset even after an exception, which the catch above swallows.
                _isDbBusy = false;
            }
        }

        /// <summary>
        /// All per-patient collections and counters are cleared first, even when switching to
        /// another patient, so data from the previous patient is not shown while the new loads run.
        /// </summary>
        private void OnSelectedPatientChanged(PatientEntity value)
        {
            PatientNotes.Clear();
            PatientHomework.Clear();
            PatientDocuments.Clear();
            PatientDokus.Clear();
            PatientTimelineEvents.Clear();
            PatientInvoices.Clear();
            HeldInvoices.Clear();
            PatientEmails.Clear();
            UpcomingPatientAppointments.Clear();
            PastPatientAppointments.Clear();
            PatientAnamnesen.Clear();
            PatientMedications.Clear();
            ClearLabSheet();

            SelectedDocumentColorFilter = "ALL";
            PatientInvoicesCount = 0;
            PatientHomeworkCount = 0;
            UpcomingAppointmentsCount = 0;
            PastAppointmentsCount = 0;
            SelectedAnamnese = null;
            SelectedDoku = null;
            SelectedDokuText = string.Empty;
            SelectedDokuImages.Clear();
            SelectedDokuNachtraege.Clear();

            if (value != null)
            {
                // The backing field is set directly, and the notifications at the end publish it.
                _selectedPatientBirthdayString = value.Geburtstag?.ToString("dd.MM.yyyy") ?? string.Empty;
                CalculateAgeString(value);
                IsEditingDashboardComplaints = false;
                RefreshDashboardComplaintsAndDiagnosis();
                // Both load calls start without being awaited, so this method returns before the
                // data arrives.
                LoadPatientDataAsync(value.Id);
                LoadMedicationsAsync(value.Id);
                UpdatePatientTagsList(value);
                // The snapshot is taken after the switch and becomes the baseline for the
                // unsaved-changes check.
                UpdatePatientSnapshot();
            }
            else
            {
                _selectedPatientBirthdayString = string.Empty;
                SelectedPatientAgeString = string.Empty;
                PatientTags.Clear();
                IsEditingDashboardComplaints = false;
                RefreshDashboardComplaintsAndDiagnosis();
                UpdatePatientSnapshot();
            }

            OnPropertyChanged(nameof(SelectedPatientBirthdayString));
            OnPropertyChanged(nameof(SelectedPatientBirthdayDate));
        }

        /// <summary>
        /// The age is the difference in years, minus one if this year's birthday is still ahead.
        /// Someone born on 29 February counts as a year older only from 1 March in non-leap years,
        /// because AddYears maps that birthday to 28 February.
        /// </summary>
        private void CalculateAgeString(PatientEntity patient)
        {
            if (!patient.Geburtstag.HasValue)
            {
                SelectedPatientAgeString = "Kein Geburtsdatum";
                return;
            }

            var birthday = patient.Geburtstag.Value;
            var today = DateTime.Today;
            var age = today.Year - birthday.Year;
            if (birthday.Date > today.AddYears(-age))
            {
                age--;
            }

            SelectedPatientAgeString = $"{birthday:dd.MM.yyyy} ({age} Jahre)";
        }

        /// <summary>
        /// A fixed set of master-data fields is serialized in a fixed order, so equal values give
        /// identical strings. Fields outside this set, such as ModifiedAt, never trigger the
        /// prompt.
        /// </summary>
        private string GetPatientComparisonString(PatientEntity p)
        {
            if (p == null)
            {
                return string.Empty;
            }

            return JsonSerializer.Serialize(new
            {
                p.Kundennummer,
                p.Vorname,
                p.Nachname,
                p.Geburtstag,
                p.Strasse,
                p.Hausnummer,
                p.PLZ,
                p.Ort,
                p.Bundesland,
                p.Land,
                p.Titel,
                p.Geschlecht,
                p.AlwaysFormal,
                p.KontaktInfo,
                p.Mobiltelefon,
                p.Email,
                p.HasEmailConsent,
                p.Firma,
                p.Beruf,
                p.VersicherungsStatus,
                p.Versicherungsart,
                p.Insurance,
                p.Tags,
                p.WichtigeInfo,
                p.DokumentenPasswort,
                p.Hausarzt,
                p.HasAlternativeInvoiceRecipient,
                p.AlternativeInvoiceRecipient,
                p.Hauptbeschwerde,
                p.Nebenbeschwerde,
                p.IsArchived
            });
        }

        /// <summary>
        /// Two baselines are kept. The full entity JSON is used to restore on discard, and the
        /// comparison string is used to detect changes. Both are empty without a patient, which
        /// disables the prompt.
        /// </summary>
        private void UpdatePatientSnapshot()
        {
            if (_selectedPatient != null)
            {
                _originalPatientSnapshot = JsonSerializer.Serialize(_selectedPatient);
                _originalPatientComparisonSnapshot = GetPatientComparisonString(_selectedPatient);
                return;
            }

            _originalPatientSnapshot = string.Empty;
            _originalPatientComparisonSnapshot = string.Empty;
        }

        private void CheckAndPromptUnsavedChanges(PatientEntity patientToCheck)
        {
            // Without a baseline there is nothing to compare, so no prompt is shown.
            if (patientToCheck == null || string.IsNullOrEmpty(_originalPatientComparisonSnapshot))
            {
                return;
            }

            if (GetPatientComparisonString(patientToCheck) == _originalPatientComparisonSnapshot)
            {
                return;
            }

            // Yes saves the changes and No reverts them from the full snapshot.
            var answer = AppDialog.Show(
                "Du hast ungespeicherte Änderungen in den Stammdaten.\n\n" +
                "Möchtest du diese übernehmen und speichern?\n\n" +
                "[Ja] = Speichern\n[Nein] = Änderungen verwerfen",
                "Ungespeicherte Änderungen",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                // The flag stops the SelectedPatient setter from prompting again while this branch
                // runs.
                _isSuppressingUnsavedPrompt = true;
                try
                {
                    // Without save permission, Yes reverts like No but shows no message.
                    if (!CanSaveData())
                    {
                        var original = JsonSerializer.Deserialize<PatientEntity>(_originalPatientSnapshot);
                        if (original != null)
                        {
                            RevertPatientProperties(patientToCheck, original);
                        }

                        return;
                    }

                    // The names are trimmed and ModifiedAt is stamped before saving.
                    patientToCheck.Vorname = patientToCheck.Vorname?.Trim() ?? "";
                    patientToCheck.Nachname = patientToCheck.Nachname?.Trim() ?? "";
                    patientToCheck.ModifiedAt = DateTime.Now;
                    // The save is not awaited, and the switch to the new patient continues at
                    // once. The continuation runs on the UI context and reports any non-successful
                    // task, faulted or cancelled, as an error.
                    _databaseService.SavePatientAsync(patientToCheck).ContinueWith(t =>
                    {
                        if (t.Status != TaskStatus.RanToCompletion)
                        {
                            _snackbarService.Show(
                                "Fehler beim Speichern",
                                "Patientendaten konnten nicht gespeichert werden.",
                                ControlAppearance.Danger,
                                new SymbolIcon(SymbolRegular.ErrorCircle24, 14),
                                TimeSpan.FromSeconds(5));
                            return;
                        }

                        _snackbarService.Show(
                            "Gespeichert",
                            "Patientendaten automatisch aktualisiert.",
                            ControlAppearance.Success,
                            new SymbolIcon(SymbolRegular.Save24, 14),
                            TimeSpan.FromSeconds(2));
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                finally
                {
                    // The flag is reset as soon as the save has been started, before it completes.
                    _isSuppressingUnsavedPrompt = false;
                }
            }
            else
            {
                // The patient object is restored in place from the full snapshot. If
                // deserialization yields null, nothing is reverted and no message appears.
                var original = JsonSerializer.Deserialize<PatientEntity>(_originalPatientSnapshot);
                if (original != null)
                {
                    RevertPatientProperties(patientToCheck, original);
                    _snackbarService.Show(
                        "Verworfen",
                        "Änderungen wurden rückgängig gemacht.",
                        ControlAppearance.Info,
                        new SymbolIcon(SymbolRegular.ArrowUndo24, 14),
                        TimeSpan.FromSeconds(3));
                }
            }
        }
    }
}

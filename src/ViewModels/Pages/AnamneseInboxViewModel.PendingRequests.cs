/*
 * Manages which form profile is active and the list of open anamnesis requests in the inbox view
 * model. The constructor picks the "Allgemein" profile, or else the first profile, and copies it
 * into the shared FormConfig through ApplyProfileToFormConfig; the profile commands reuse that
 * same method. Where open requests are kept depends on the session mode. Ultra sessions store each
 * request as a patient note in the database, read and written through ReadPendingFromDbAsync and
 * SavePendingNoteAsync. Other sessions keep the whole list in a JSON file under the application
 * data folder. Adding, cancelling and matching fetched anamneses against requests all change
 * PendingItems, then persist through SavePendingRequests (which returns at once under Ultra) and
 * RemovePendingNote.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core;
using PraxismanagerV2.Helpers;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AnamneseInboxViewModel : ObservableObject
    {

        private readonly string _apiBaseUrl = "https://forms.example/api_anamnese.php";

        /// <summary>Kopiert Intro/Kategorien aus dem Profil in die globale <see cref="FormConfig"/> (ohne Vitalwerte-Doppelung).</summary>
        private void ApplyProfileToFormConfig(AnamneseFormProfileModel profile)
        {
            if (profile == null)
                return;
            // The flag is raised for the whole copy and cleared in finally even if a step throws,
            // so code that reads _isSyncingFormProfile sees a sync in progress until the copy
            // ends.
            _isSyncingFormProfile = true;
            try
            {
                // Blank intro texts do not overwrite FormConfig, so a profile with an empty
                // IntroTitle keeps whatever title FormConfig already had.
                if (!string.IsNullOrWhiteSpace(profile.IntroTitle))
                    FormConfig.Texts.IntroTitle = profile.IntroTitle;
                if (!string.IsNullOrWhiteSpace(profile.IntroDescription))
                    FormConfig.Texts.IntroDescription = profile.IntroDescription;
                FormConfig.Settings.ShowTimeline = profile.ShowTimeline;
                // The category list is rebuilt from scratch, and the category with Id "vitals" is
                // always left out of FormConfig.
                FormConfig.Categories.Clear();
                foreach (var c in profile.Categories)
                {
                    if (c.Id == "vitals")
                        continue;
                    FormConfig.Categories.Add(c);
                }

                // Selection is decided by reference, not by value, so exactly one list entry ends
                // up selected when the profile comes from FormProfiles. If it does not, every
                // entry is deselected.
                foreach (var p in FormConfig.FormProfiles)
                {
                    p.IsSelected = ReferenceEquals(p, profile);
                }

                // The backing field is written directly rather than through a property.
                _activeProfileBacking = profile;
            }
            finally
            {
                _isSyncingFormProfile = false;
            }
        }

        /// <summary>
        /// Null arguments are ignored; otherwise the selection goes through the SelectedFormProfile
        /// property.
        /// </summary>
        [RelayCommand]
        private void SelectFormProfile(AnamneseFormProfileModel profile)
        {
            if (profile == null)
                return;
            SelectedFormProfile = profile;
        }

        [RelayCommand]
        private void LoadProfileTemplate()
        {
            if (SelectedFormProfile == null)
                return;

            // Overwrites the selected profile's intro texts, timeline flag and categories with the
            // template for its ProfileKey. The categories go through CloneCategories into a fresh
            // collection, and the result is applied to FormConfig at once. Nothing is stored
            // online here, as the snackbar text tells the user.
            var template = BuildHumanProfileTemplate(SelectedFormProfile.ProfileKey);
            // Every profile except "Allgemein" (compared case-insensitively) is switched on by
            // loading its template; the IsEnabled value of "Allgemein" is left as it was.
            if (!string.Equals(SelectedFormProfile.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase))
                SelectedFormProfile.IsEnabled = true;
            SelectedFormProfile.IntroTitle = template.IntroTitle;
            SelectedFormProfile.IntroDescription = template.IntroDescription;
            SelectedFormProfile.ShowTimeline = template.ShowTimeline;
            SelectedFormProfile.Categories = new ObservableCollection<FormCategoryModel>(CloneCategories(template.Categories));
            ApplyProfileToFormConfig(SelectedFormProfile);

            _snackbar.Show(
                "Vorlage geladen",
                $"Profil-Vorlage „{SelectedFormProfile.DisplayName}“ geladen. Zum Übernehmen bitte online speichern.",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.CheckmarkCircle24),
                TimeSpan.FromSeconds(4));
        }

        private List<CompanionOverviewItem> _allCompanionItems = new();
        [ObservableProperty]
        private ObservableCollection<CompanionOverviewItem> _companionItems = new();
        [ObservableProperty] private string _companionSearchText = string.Empty;
        [ObservableProperty]
        private ObservableCollection<ContractOverviewItem> _contractItems = new();
        [ObservableProperty] private string _selectedInboxMasterDataMismatchText = string.Empty;
        [ObservableProperty] private string _limitText = string.Empty;
        [ObservableProperty] private string _lockScreenTitle = "Addon-Bereich gesperrt";
        [ObservableProperty] private string _lockScreenMessage = "Dieses Modul ist ein Premium-Feature. Deine Patienten können Formulare auf ihrem Handy ausfüllen und sie landen direkt und DSGVO-konform verschlüsselt hier in der Software.";
        [ObservableProperty]
        private FormConfigModel _formConfig = new FormConfigModel();

        /// <summary>
        /// Fixed choice of named hex colours offered for the form.
        /// </summary>
        public List<FormColorPreset> AvailableColors { get; } = new List<FormColorPreset>
        {
            new FormColorPreset { Name = "Klassisch Schwarz", Hex = "#333333" },
            new FormColorPreset { Name = "Dunkelgrau (Dezent)", Hex = "#666666" },
            new FormColorPreset { Name = "Hellgrau", Hex = "#999999" },
            new FormColorPreset { Name = "Natura Grün (Standard)", Hex = "#3A5A40" },
            new FormColorPreset { Name = "Natura Hellgrün", Hex = "#577A5E" },
            new FormColorPreset { Name = "Dunkelblau (Business)", Hex = "#0277BD" },
            new FormColorPreset { Name = "Elegantes Marineblau", Hex = "#1A237E" },
            new FormColorPreset { Name = "Weinrot (Premium)", Hex = "#880E4F" },
            new FormColorPreset { Name = "Warmes Orange", Hex = "#E65100" },
            new FormColorPreset { Name = "Medizinisch Türkis", Hex = "#00838F" },
            new FormColorPreset { Name = "Kräftiges Violett", Hex = "#4A148C" },
            new FormColorPreset { Name = "Zartes Rosa", Hex = "#F48FB1" },
            new FormColorPreset { Name = "Goldgelb", Hex = "#FFB300" },
            new FormColorPreset { Name = "Sanftes Braun", Hex = "#8D6E63" },
            new FormColorPreset { Name = "Petrol", Hex = "#00695C" }
        };

        /// <summary>
        /// Display names of the supported question types, in German as shown to the user.
        /// </summary>
        public List<string> QuestionTypes { get; } = new List<string>
        {
            "Freitext",
            "Skala (1-10)",
            "Dropdown",
            "Multiple Choice"
        };

        private string _lastSavedConfigSnapshot = string.Empty;
        private List<OpenTreatmentOverviewItem> _allOpenTreatmentItems = new();
        [ObservableProperty] private string _openTreatmentSearchText = string.Empty;
        [ObservableProperty] private string _openTreatmentsWarningText = string.Empty;

        public AnamneseInboxViewModel(
            IDatabaseService db,
            ISnackbarService snackbar,
            INavigationService navigationService,
            IPdfGenerationService pdf)
        {
            _db = db; 
            _snackbar = snackbar; 
            _navigationService = navigationService;
            _pdf = pdf;
            // The timer is created here but not started here; each tick, every 30 minutes once
            // running, runs the silent check for new anamneses.
            _backgroundTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            _backgroundTimer.Tick += async (s, e) => await CheckForNewAnamnesenSilentAsync();
            EnsureFormProfilesInitialized();
            // Prefers the profile keyed "Allgemein" (case-insensitive) and falls back to the first
            // profile. With an empty profile list nothing is selected or applied.
            var first = FormConfig.FormProfiles.FirstOrDefault(p =>
                           string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase))
                       ?? FormConfig.FormProfiles.FirstOrDefault();
            if (first != null)
            {
                // The backing field is set directly, so the SelectedFormProfile setter does not
                // run during construction.
                _selectedFormProfile = first;
                first.IsSelected = true;
                _activeProfileBacking = first;
                ApplyProfileToFormConfig(first);
            }

            HookContracts();
        }

        // ──────────────────────────────────────────────────────
        // PENDING ITEMS PERSISTENCE
        // ──────────────────────────────────────────────────────
        public void LoadPendingRequests()
        {
            // Ultra: offene Anfragen in der Datenbank, sonst lokales JSON.
            if (AppSession.IsUltra) { _ = LoadPendingFromDbAsync(); return; }
            // Non-Ultra path. If the file is missing, unreadable or holds null, PendingItems keeps
            // its previous content because every error is swallowed. Loaded items are sorted
            // newest request first.
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "pending_anamnesen.json");

            if (File.Exists(filePath))
            {
                try
                {
                    string json = File.ReadAllText(filePath);
                    var loaded = JsonSerializer.Deserialize<List<PendingAnamneseModel>>(json);
                    if (loaded != null)
                    {
                        PendingItems = new ObservableCollection<PendingAnamneseModel>(loaded.OrderByDescending(x => x.RequestedAt));
                    }
                }
                catch { }
            }
        }

        public void SavePendingRequests()
        {
            // Ultra: offene Anfragen liegen als Patientennotiz in der Datenbank.
            if (AppSession.IsUltra) return;
            // Writes the whole PendingItems list as indented JSON, replacing the file. Any I/O or
            // serialization failure is swallowed without notice.
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "pending_anamnesen.json");

            try
            {
                string json = JsonSerializer.Serialize(PendingItems, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json);
            }
            catch { }
        }

        // ── Ultra: offene Anamnese-Anfragen als Datenbank-Notizen (gerätegemeinsam) ──
        /// <summary>Absender der gerade versendeten Anfrage (aktueller Ultra-Benutzer).</summary>
        private static string PendingSender => PraxismanagerV2.Core.AppSession.IsUltra
            ? (PraxismanagerV2.Core.AppSession.CurrentUser?.Username ?? "") : "";

        /// <summary>
        /// Each note in PendingNoteCategory holds one serialized request. The note is attached to
        /// its model so that later saves and deletions work on the same note. A missing PatientId
        /// falls back to the note's own PatientId, and notes that fail to deserialize are skipped.
        /// </summary>
        private async Task<List<PendingAnamneseModel>> ReadPendingFromDbAsync()
        {
            var list = new List<PendingAnamneseModel>();
            foreach (var n in await _db.GetNotesByCategoryAsync(PendingNoteCategory))
            {
                try
                {
                    var m = JsonSerializer.Deserialize<PendingAnamneseModel>(n.Inhalt);
                    if (m == null) continue;
                    m.Note = n;
                    if (string.IsNullOrEmpty(m.PatientId)) m.PatientId = n.PatientId;
                    list.Add(m);
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// The first save creates a new note in the pending category for the patient, stamped with
        /// the current time; later saves only replace the JSON content of the attached note.
        /// </summary>
        private async Task SavePendingNoteAsync(PendingAnamneseModel m)
        {
            string json = JsonSerializer.Serialize(m);
            if (m.Note == null)
                m.Note = new PatientNoteEntity { PatientId = m.PatientId, Kategorie = PendingNoteCategory, Inhalt = json, CreatedAt = DateTime.Now };
            else
                m.Note.Inhalt = json;
            await _db.SavePatientNoteAsync(m.Note);
        }

        private async Task LoadPendingFromDbAsync()
        {
            try
            {
                // Migration: alte JSON-Datei bei der ersten Ultra-Nutzung in die Datenbank übernehmen.
                var list = await ReadPendingFromDbAsync();
                // One-time migration of the old local file. Legacy entries whose PatientId is
                // already in the database are skipped, so repeating this cannot duplicate
                // requests.
                string legacyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "pending_anamnesen.json");
                if (File.Exists(legacyFile))
                {
                    try
                    {
                        var legacy = JsonSerializer.Deserialize<List<PendingAnamneseModel>>(File.ReadAllText(legacyFile));
                        if (legacy != null)
                        {
                            foreach (var m in legacy)
                            {
                                if (list.Any(x => x.PatientId == m.PatientId)) continue;
                                await SavePendingNoteAsync(m);
                                list.Add(m);
                            }
                        }
                        // Renaming the file to a ".migriert" name stops the migration from running
                        // again. If reading or renaming throws, the file stays in place and the
                        // migration is tried again on the next load.
                        File.Move(legacyFile, legacyFile + ".migriert", overwrite: true);
                    }
                    catch { }
                }
                // Runs after awaits, so the new collection is assigned on the UI dispatcher; items
                // are sorted newest first.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    PendingItems = new ObservableCollection<PendingAnamneseModel>(list.OrderByDescending(x => x.RequestedAt)));
            }
            catch { }
        }

        /// <summary>
        /// Reads the current database state first, so requests written from other devices are
        /// included in the list shown afterwards.
        /// </summary>
        private async Task AddPendingUltraAsync(string patientId, string patientName, string link)
        {
            try
            {
                var list = await ReadPendingFromDbAsync();
                // One request per patient. A repeat request only refreshes the time, link and
                // sender and keeps the stored patient name.
                var existing = list.FirstOrDefault(x => x.PatientId == patientId);
                if (existing != null)
                {
                    existing.RequestedAt = DateTime.Now;
                    existing.Link = link;
                    existing.SentBy = PendingSender;
                }
                else
                {
                    existing = new PendingAnamneseModel { PatientId = patientId, PatientName = patientName, Link = link, RequestedAt = DateTime.Now, SentBy = PendingSender };
                    list.Add(existing);
                }
                await SavePendingNoteAsync(existing);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    PendingItems = new ObservableCollection<PendingAnamneseModel>(list.OrderByDescending(x => x.RequestedAt)));
            }
            catch { }
        }

        /// <summary>
        /// Only acts in Ultra mode with an attached note. The deletion runs fire-and-forget on the
        /// thread pool, its errors are swallowed, and callers continue without waiting.
        /// </summary>
        private void RemovePendingNote(PendingAnamneseModel item)
        {
            if (PraxismanagerV2.Core.AppSession.IsUltra && item?.Note != null)
            {
                var note = item.Note;
                _ = Task.Run(async () => { try { await _db.DeletePatientNoteAsync(note); } catch { } });
            }
        }

        /// <summary>
        /// Legt für einen über die Web-Buchung angelegten Patienten eine offene
        /// Anamnese-Anfrage an. Liefert false, wenn im Posteingang bereits eine
        /// passende Anamnese (per Buchungs-PID oder Name) vorliegt.
        /// </summary>
        public bool AttachBookingAnamnese(PatientEntity patient, string link)
        {
            // A booking patient counts as already answered if an inbox item has a valid
            // preassigned PID equal to the patient Id. It also counts if the inbox name matches
            // either name order, ignoring case. For Anna Berg both "Anna Berg" and "Berg, Anna"
            // match.
            string full = (patient.Vorname + " " + patient.Nachname).Trim();
            string rev = (patient.Nachname + ", " + patient.Vorname).Trim();
            bool hit = InboxItems.Any(i =>
                (IsValidPreassignedPid(i.PatientId) &&
                 string.Equals(i.PatientId, patient.Id, StringComparison.OrdinalIgnoreCase))
                || string.Equals(i.Name?.Trim(), full, StringComparison.OrdinalIgnoreCase)
                || string.Equals(i.Name?.Trim(), rev, StringComparison.OrdinalIgnoreCase));
            if (hit) return false;
            AddPendingRequest(patient.Id, full, link);
            return true;
        }

        public void AddPendingRequest(string patientId, string patientName, string link)
        {
            // Ultra: Anfrage als Datenbank-Notiz (fuer alle sichtbar), sonst lokaler Puffer.
            if (AppSession.IsUltra) { _ = AddPendingUltraAsync(patientId, patientName, link); return; }

            // Non-Ultra path. An existing request for the same PatientId is refreshed in place,
            // keeping its name and its list position. A new request is inserted at index 0, and
            // the file is rewritten afterwards.
            var existing = PendingItems.FirstOrDefault(x => x.PatientId == patientId);
            if (existing != null)
            {
                existing.RequestedAt = DateTime.Now;
                existing.Link = link;
            }
            else
            {
                PendingItems.Insert(0, new PendingAnamneseModel
                {
                    PatientId = patientId,
                    PatientName = patientName,
                    Link = link,
                    RequestedAt = DateTime.Now
                });
            }
            SavePendingRequests();
        }

        [RelayCommand]
        private void NavigateToPatients()
        {
            _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.PatientsPage));
            _snackbar.Show("Patient auswählen", "Öffne eine Patientenakte und klicke dort oben auf 'Web-Anamnese', um einen neuen Bogen zu versenden.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Phone24), TimeSpan.FromSeconds(6));
        }

        [RelayCommand]
        private void CancelPending(PendingAnamneseModel item)
        {
            if (item != null)
            {
                // Removes the request from the visible list, deletes its database note under
                // Ultra, and rewrites the local file otherwise.
                PendingItems.Remove(item);
                RemovePendingNote(item);
                SavePendingRequests();
                _snackbar.Show("Storniert", $"Die Anfrage für {item.PatientName} wurde entfernt.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
            }
        }

        [RelayCommand]
        private async Task OpenResendWindowAsync(PendingAnamneseModel item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Link)) return;
            
            // Looks the patient up by Id among all patients, then shows the resend dialog modally
            // with the stored link.
            var allPatients = await _db.GetAllPatientsAsync();
            var patient = allPatients.FirstOrDefault(p => p.Id == item.PatientId);
            
            if (patient != null)
            {
                var window = new PraxismanagerV2.Views.Windows.AnamneseRequestWindow(patient, item.Link);
                window.ShowDialog();
            }
            else
            {
                _snackbar.Show("Fehler", "Patient konnte nicht gefunden werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
            }
        }

        [RelayCommand]
        private async Task NavigateToPatientAsync(PendingAnamneseModel item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.PatientId)) return;

            var allPatients = await _db.GetAllPatientsAsync();
            var patient = allPatients.FirstOrDefault(p => p.Id == item.PatientId);

            if (patient != null)
            {
                // The patient record is opened in the PatientsViewModel taken from the service
                // container before navigating, so the page opens on that patient.
                var vm = App.Services.GetRequiredService<PraxismanagerV2.ViewModels.Pages.PatientsViewModel>();
                await vm.OpenPatientDirectlyByIdAsync(patient.Id);
                
                _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.PatientsPage));
            }
            else
            {
                _snackbar.Show("Fehler", "Patient konnte nicht gefunden werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// Called with freshly fetched web anamneses so that requests which have been answered
        /// disappear.
        /// </summary>
        private void CheckAndRemovePending(System.Collections.Generic.IEnumerable<WebAnamneseDto> fetchedItems)
        {
            bool changed = false;
            foreach (var fetched in fetchedItems)
            {
                // Each fetched item removes at most one request. A valid preassigned PID is
                // matched first, case-insensitively. Only if that finds nothing is the name
                // compared, so with two same-named requests the first in list order is removed.
                PendingAnamneseModel? match = null;

                // Primär 1:1 per eindeutigem Patienten-Ausweis zuordnen.
                if (IsValidPreassignedPid(fetched.PatientId))
                    match = PendingItems.FirstOrDefault(x => string.Equals(x.PatientId, fetched.PatientId, StringComparison.OrdinalIgnoreCase));

                // Rückfall (alte Links ohne Ausweis): bisheriger Namensabgleich.
                if (match == null)
                    match = PendingItems.FirstOrDefault(x => string.Equals(x.PatientName, fetched.Name, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                {
                    PendingItems.Remove(match);
                    RemovePendingNote(match);
                    changed = true;
                }
            }
            // The local file is rewritten once, and only when at least one request was removed.
            if (changed) SavePendingRequests();
        }
    }
}

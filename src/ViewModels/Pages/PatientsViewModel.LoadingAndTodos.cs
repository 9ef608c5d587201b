using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        
        /// <summary>
        /// Selects a patient and jumps straight to a tab with the list hidden, bypassing any active
        /// search; targetTabIndex defaults to 1.
        /// </summary>
        public void OpenPatientDirectly(PatientEntity patient, int targetTabIndex = 1)
        {
            if (patient == null) return;
            // Only a patient with an Id is marked as pending; LoadDataAsync releases the mark once
            // SelectedPatient carries that Id.
            if (!string.IsNullOrWhiteSpace(patient.Id))
                _pendingOpenPatientId = patient.Id;
            // A running search is cancelled so its late result cannot replace the list and the
            // selection made below.
            _searchCts?.Cancel();
            // Suche leeren falls aktiv + Entprell-Timer unterdrücken (sonst zieht der
            // Entprell-Callback nach und überschreibt die Auswahl).
            if (!string.IsNullOrEmpty(SearchText))
            {
                // The flag is raised only around this assignment, and the finally block resets it
                // even if a change handler throws.
                _isSuppressingSearchDebounce = true;
                try { SearchText = string.Empty; }
                finally { _isSuppressingSearchDebounce = false; }
            }
            // Prefers the instance already held in Patients, so the selection is the list's own
            // object; a patient without an Id, or one not in the list, is selected exactly as
            // passed in.
            var actual = !string.IsNullOrWhiteSpace(patient.Id)
                ? Patients.FirstOrDefault(p => p.Id == patient.Id)
                : null;
            SelectedPatient = actual ?? patient;
            SelectedTabIndex = targetTabIndex;
            IsPatientListVisible = false;
        }
        
        /// <summary>
        /// Id-based variant of OpenPatientDirectly: it makes sure the patient is in the list, falls
        /// back to the database, and drops the pending mark if the patient cannot be found.
        /// </summary>
        public async Task OpenPatientDirectlyByIdAsync(string patientId, int targetTabIndex = 1)
        {
            if (string.IsNullOrWhiteSpace(patientId)) return;
            _pendingOpenPatientId = patientId;
            _searchCts?.Cancel();
            // Recorded before clearing, because after the next block SearchText is always empty
            // and a filtered list could no longer be detected.
            bool hadSearch = !string.IsNullOrEmpty(SearchText);
            if (hadSearch)
            {
                _isSuppressingSearchDebounce = true;
                try { SearchText = string.Empty; }
                finally { _isSuppressingSearchDebounce = false; }
            }
            // Patienten-Liste sicherstellen (Suche komplett leer, sonst Lücke durch Filter).
            if (hadSearch || !Patients.Any(p => p.Id == patientId))
            {
                // Warten bis die DB-Sperre frei ist, dann neu laden.
                for (int waited = 0; _isDbBusy && waited < 2000; waited += 25)
                    await Task.Delay(25);
                // The loop above polls _isDbBusy every 25 ms and stops after 2000 ms, which is at
                // most 80 waits; the list is then reloaded whether or not the flag has cleared.
                await ApplySearchFilterAsync();
            }
            var target = Patients.FirstOrDefault(p => p.Id == patientId);
            // Even after the reload the patient may be missing from the list, so the database
            // service is asked directly; a null result leads to the else branch, which only clears
            // the pending Id.
            target ??= await _databaseService.GetPatientAsync(patientId);
            if (target != null)
            {
                // Fehlt der Patient in der Liste, wird er ganz oben einsortiert.
                if (!Patients.Any(p => ReferenceEquals(p, target)))
                {
                    // A patient fetched from the database is a new object, but an entry with the
                    // same Id may still be in the list; it is removed first so the Id appears only
                    // once before the fresh object is put at index 0.
                    var stale = Patients.FirstOrDefault(p => p.Id == patientId);
                    if (stale != null) Patients.Remove(stale);
                    Patients.Insert(0, target);
                }
                // OpenPatientDirectly will look the patient up by Id and find exactly this
                // inserted object.
                OpenPatientDirectly(target, targetTabIndex);
            }
            else
            {
                // Patient existiert nicht mehr (z.B. auf anderem Gerät gelöscht) → sauber verwerfen statt festhängen.
                _pendingOpenPatientId = null;
            }
        }

        // Data Loading
        private bool CanSaveData()
        {
            // Gate for write commands: only a LicenseTier equal to "FREE" (exact, case-sensitive)
            // blocks writing; any other value, including null, lets the caller continue.
            var settings = GetPraxisSettings();
            if (settings.LicenseTier == "FREE")
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show(
                    "Dein Testzeitraum (bzw. deine Lizenz) ist abgelaufen. SolreTo befindet sich nun im schreibgeschützten Lesemodus.\n\n" +
                    "Du kannst weiterhin alte Rechnungen und Dokumentationen aufrufen, drucken und exportieren. Das Anlegen neuer Daten ist jedoch gesperrt.\n\n" +
                    "Bitte wechsle in die Einstellungen, um einen gültigen Lizenzschlüssel einzugeben.",
                    "Lesemodus aktiv",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                // Returns false after showing the read-only warning; callers return at once
                // without changing data.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds tags, templates and license-dependent flags from the JSON settings file under
        /// the roaming AppData folder; if the file is missing, nothing here changes.
        /// </summary>
        private void LoadSettingsData()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);
            if (File.Exists(path))
            {
                try
                {
                    // Any exception from reading onward is swallowed by the empty catch at the
                    // end, so steps already done (for example the cleared tag list) stay in place
                    // and the rest are skipped.
                    var json = File.ReadAllText(path);
                    // Property names are matched case-insensitively.
                    var opt = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, opt);
                    
                    // Tags are replaced wholesale; null settings or a null tag list leave the
                    // collection empty.
                    AvailableTags.Clear();
                    if (settings?.PatientTags != null)
                    {
                        foreach (var t in settings.PatientTags)
                            AvailableTags.Add(t);
                    }

                    // Auswahl ueber Id (stabil gegen Titel-Kollisionen, z.B. 2x "Anamnese").
                    var prevTplId = SelectedTemplate?.Id;
                    // The title is kept as a second key for templates whose Id no longer matches.
                    var prevTplTitle = SelectedTemplate?.Title;
                    AvailableTemplates.Clear();
                    if (settings?.DocumentTemplates != null)
                    {
                        foreach (var t in settings.DocumentTemplates)
                        {
                            AvailableTemplates.Add(t);
                        }
                    }

                    // The selection is restored only if something was selected before, in this
                    // order: same Id, then a case-insensitive title match (the first one if titles
                    // repeat), then the first template, or null if the list is now empty.
                    if (!string.IsNullOrEmpty(prevTplId) || !string.IsNullOrEmpty(prevTplTitle))
                    {
                        SelectedTemplate =
                            AvailableTemplates.FirstOrDefault(t => !string.IsNullOrEmpty(prevTplId) && t.Id == prevTplId)
                            ?? AvailableTemplates.FirstOrDefault(t => string.Equals(t.Title, prevTplTitle, System.StringComparison.OrdinalIgnoreCase))
                            ?? AvailableTemplates.FirstOrDefault();
                    }

                    // Without a Praxis section, the color categories, insurance types, invoice
                    // display settings and every license flag keep their previous values.
                    if (settings?.Praxis != null)
                    {
                        PraxismanagerV2.Helpers.DocumentColorCategoryHelper.ReloadFromSettings(settings.Praxis);
                        RefreshDocumentColorCategories();
                        RefreshVersicherungsartenFromSettings(settings.Praxis);
                        PraxismanagerV2.Core.Models.PatientInvoiceDisplayModel.ApplyPraxisSettings(settings.Praxis);

                        // The tier is compared by exact, case-sensitive text; "PREM" and "PREMIUM"
                        // both count as premium, and so does "ULTRA".
                        bool isPremiumOrUltra = settings.Praxis.LicenseTier == "PREM" || settings.Praxis.LicenseTier == "PREMIUM" || settings.Praxis.LicenseTier == "ULTRA" || settings.Praxis.LicenseTier == "ULTRA";
                        IsLaborUnlocked = isPremiumOrUltra;
                        // Whether the contract link feature is offered is left entirely to
                        // ContractRemoteService.
                        IsContractLinkAvailable = ContractRemoteService.IsFeatureAvailable(settings.Praxis);
                        HookContractEvents();

                        // Remaining trial questionnaires, floored at zero: PremiumAnamnesenUsed 1
                        // gives 2, and 5 gives 0.
                        int copiesLeft = Math.Max(0, 3 - settings.Praxis.PremiumAnamnesenUsed);
                        // Only the exact value "Du" turns on informal address.
                        IsGlobalDu = settings.Praxis.StandardAnsprache == "Du";

                        if (isPremiumOrUltra)
                        {
                            IsAddonUnlocked = true;
                            IsAnamneseLimitWarningVisible = false;
                        }
                        else
                        {
                            // In the trial, the add-on stays unlocked and the banner shows the
                            // count left, for example "Noch 2 von 3" after one use.
                            if (copiesLeft > 0)
                            {
                                IsAddonUnlocked = true; // im Testzeitraum freigeschaltet
                                IsAnamneseLimitWarningVisible = true;
                                AnamneseLimitText = $"🎁 Testphase: Noch {copiesLeft} von 3 Anamnesen frei.";
                            }
                            else
                            {
                                // Only this branch sets the lock title and message; the other
                                // branches leave them as they were and rely on IsAddonUnlocked
                                // being true.
                                IsAddonUnlocked = false; // Testphase vorbei
                                IsAnamneseLimitWarningVisible = false;
                                AnamneseLockTitle = "Testphase abgelaufen";
                                AnamneseLockMessage = "Du hast deine 3 kostenlosen Premium-Anamnesen aufgebraucht. Bitte upgrade auf die Premium-Version, um weitere Fragebögen zu empfangen.";
                            }
                        }
                        // Raised explicitly after every branch has set IsAddonUnlocked, so
                        // bindings to IsAddonLocked read the value again.
                        OnPropertyChanged(nameof(IsAddonLocked));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Generates LoadDataCommand; the order matters: settings first, then the Kundennummer
        /// migration, then the list reload, then the selected patient's details.
        /// </summary>
        [RelayCommand]
        public async Task LoadDataAsync()
        {
            LoadSettingsData();

            await MigrateKundennummernAsync();
            await ApplySearchFilterAsync();
            if (SelectedPatient != null)
            {
                await LoadPatientDataAsync(SelectedPatient.Id);
            }
            // Vorgemerkten Patienten freigeben, sobald er ausgewählt ist.
            if (_pendingOpenPatientId != null)
            {
                // The pending mark is released only when the selected patient matches it;
                // otherwise it stays set for a later load.
                if (SelectedPatient?.Id == _pendingOpenPatientId)
                    _pendingOpenPatientId = null;
            }
        }
        
        protected async Task LoadPatientDataAsync(string patientId)
        {
            try
            {
                var notes = await _databaseService.GetNotesForPatientAsync(patientId);
                var invoices = await _databaseService.GetInvoicesForPatientAsync(patientId);
                var appointments = await _databaseService.GetAppointmentsForPatientAsync(patientId);
                var todos = await _databaseService.GetAllTodosAsync();

                // Invoke runs the update on the UI thread and waits for it, so the collections
                // change only on that thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Patientenwechsel-Guard: Ist inzwischen ein anderer Patient ausgewählt,
                    // werden die geladenen Daten verworfen.
                    if (SelectedPatient == null || SelectedPatient.Id != patientId) return;

                    // Reached only when the patient still selected is the one whose data was
                    // fetched.
                    UpdatePatientNotes(patientId, notes, invoices, appointments, todos);
                });
                // The companion data load starts only after the collections have been rebuilt.
                LoadBegleiterDataAsync(patientId);
            }
            catch (Exception)
            {
                // Fehler beim Laden der Patientendaten auffangen
            }
        }

        /// <summary>
        /// Empties every per-patient collection and rebuilds them from the fetched lists; notes go
        /// to a collection by exact, case-sensitive Kategorie, newest CreatedAt first.
        /// </summary>
        private void UpdatePatientNotes(string patientId,
            List<PatientNoteEntity> notes,
            List<InvoiceEntity> invoices,
            List<AppointmentEntity> appointments,
            List<TodoEntity> todos)
        {
            PatientDokus.Clear();
            PatientHomework.Clear();
            PatientDocuments.Clear();
            PatientEmails.Clear();
            PatientTimelineEvents.Clear();
            PatientAnamnesen.Clear();
            PatientNotes.Clear();
            PatientInvoices.Clear();
            HeldInvoices.Clear();
            UpcomingPatientAppointments.Clear();
            PastPatientAppointments.Clear();
            PatientTodos.Clear();
            PatientContractRequests.Clear();
            PatientPassCards.Clear();
            
            ClearLabSheet();
            ClearBegleiterView();

            // Reset here and computed again from the full note list by
            // RefreshOpenTreatmentDraftFlag further down.
            HasOpenTreatment = false;
            OpenTreatmentTooltip = "Zwischengespeicherte offene Behandlung fortsetzen";

            // Phases and pass cards are gathered first so they can be sorted before they reach
            // their collections.
            var parsedPhases = new List<TimelinePhaseModel>();
            var parsedPassCards = new List<PassCardModel>();

            // Sortieren nach Erstellungsdatum absteigend
            foreach (var note in notes.OrderByDescending(n => n.CreatedAt)) 
            {
                // All plan-like categories share the homework list, and "Dokument" and
                // "Befundfoto" share the document list that AppendMatchingBefundfotos searches
                // later.
                if (note.Kategorie == "Dokumentation" || note.Kategorie == "Behandlung") PatientDokus.Add(note);
                else if (note.Kategorie == "Hausaufgabe" || note.Kategorie == "Ordnungstherapie"
                         || note.Kategorie == "Therapieplan" || note.Kategorie == "Behandlungsplan" || note.Kategorie == "Rezept")
                {
                    // Alle Plantypen landen in der Liste "Hausaufgaben & Planung".
                    PatientHomework.Add(note);
                }
                else if (note.Kategorie == "Dokument" || note.Kategorie == "Befundfoto") PatientDocuments.Add(note);
                else if (note.Kategorie == "E-Mail") 
                {
                    // E-mail notes are stored either as JSON, tried when the text starts with "{"
                    // after leading whitespace, or as plain text with header lines; a failed parse
                    // falls through to the plain-text reading.
                    EmailHistoryModel? emailModel = null;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(note.Inhalt) && note.Inhalt.TrimStart().StartsWith("{"))
                        {
                            emailModel = JsonSerializer.Deserialize<EmailHistoryModel>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                    }
                    catch { /* Fallback unten nutzen */ }

                    if (emailModel == null && !string.IsNullOrWhiteSpace(note.Inhalt))
                    {
                        // Without a Empfänger header, the recipient defaults to the selected
                        // patient's e-mail address, or to an empty string.
                        string toEmail = SelectedPatient?.Email ?? string.Empty;
                        string subject = "E-Mail";
                        string body = note.Inhalt;

                        string[] lines = note.Inhalt.Replace("\r\n", "\n").Split('\n');
                        int bodyStart = 0;
                        // Only the first five lines are checked for the Empfänger, Status and
                        // Betreff prefixes (case-insensitive); bodyStart ends one past the last
                        // header found, and the Status value itself is discarded.
                        for (int li = 0; li < Math.Min(lines.Length, 5); li++)
                        {
                            string trimmed = lines[li].Trim();
                            if (trimmed.StartsWith("Empfänger:", StringComparison.OrdinalIgnoreCase))
                            {
                                toEmail = trimmed.Substring("Empfänger:".Length).Trim();
                                bodyStart = li + 1;
                            }
                            else if (trimmed.StartsWith("Status:", StringComparison.OrdinalIgnoreCase))
                            {
                                bodyStart = li + 1;
                            }
                            else if (trimmed.StartsWith("Betreff:", StringComparison.OrdinalIgnoreCase))
                            {
                                subject = trimmed.Substring("Betreff:".Length).Trim();
                                bodyStart = li + 1;
                            }
                        }
                        // Example: lines "Empfänger: x", "Betreff: Termin", "", "Hallo" give
                        // bodyStart 2 and the body "\nHallo", which TrimStart reduces to "Hallo";
                        // if every line is a header, the full text is kept as the body.
                        if (bodyStart > 0 && bodyStart < lines.Length)
                        {
                            body = string.Join("\n", lines.Skip(bodyStart)).TrimStart('\n');
                        }

                        emailModel = new EmailHistoryModel
                        {
                            ToEmail = toEmail,
                            Subject = subject,
                            Body = body
                        };
                    }

                    // Still null only when the note text is blank, so blank e-mail notes are not
                    // listed.
                    if (emailModel != null)
                    {
                        emailModel.Note = note;
                        PatientEmails.Add(emailModel);
                    }
                }
                else if (note.Kategorie == "Zeitstrahl")
                {
                    try 
                    {
                        // Uses the default, case-sensitive property matching, unlike the other
                        // categories parsed here.
                        var event_ = JsonSerializer.Deserialize<TimelineEventModel>(note.Inhalt);
                        if (event_ != null) 
                        {
                            event_.Note = note;
                            // A given Year wins: age = Year minus birth year (for example, birth
                            // year B and Year B+25 give 25), or 0 without a birthday.
                            if (event_.Year.HasValue) 
                            {
                                event_.CalculatedYear = event_.Year.Value;
                                event_.CalculatedAge = SelectedPatient?.Geburtstag.HasValue == true 
                                    ? event_.Year.Value - SelectedPatient.Geburtstag.Value.Year 
                                    : 0;
                            }
                            else if (event_.Age.HasValue) 
                            {
                                // With only an Age, the year is birth year plus age; without a
                                // birthday, the current year minus 30 stands in for it. With
                                // neither Year nor Age set, both calculated values keep their
                                // defaults.
                                event_.CalculatedAge = event_.Age.Value;
                                event_.CalculatedYear = (SelectedPatient?.Geburtstag.HasValue == true 
                                    ? SelectedPatient.Geburtstag.Value.Year 
                                    : DateTime.Today.Year - 30) + event_.Age.Value;
                            }
                            // Events without a category are grouped under "Sonstiges".
                            event_.Category = event_.Category ?? "Sonstiges";
                            PatientTimelineEvents.Add(event_);
                        }
                    }
                    catch { /* Ignorieren wenn kaputt */ }
                }
                else if (note.Kategorie == "ZeitstrahlPhase")
                {
                    try
                    {
                        var phase = JsonSerializer.Deserialize<TimelinePhaseModel>(note.Inhalt,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (phase != null)
                        {
                            phase.Note = note;
                            parsedPhases.Add(phase);
                        }
                    }
                    catch { /* Ignorieren wenn kaputt */ }
                }
                else if (note.Kategorie == "Anamnesebogen")
                {
                    try
                    {
                        var dto = JsonSerializer.Deserialize<WebAnamneseDto>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (dto != null)
                        {
                            // The note Id is copied into the DTO as its FirestoreId.
                            dto.FirestoreId = note.Id;
                            PatientAnamnesen.Add(dto);
                        }
                    }
                    catch { /* Ignorieren wenn kaputt */ }
                }
                else if (note.Kategorie == "AnamneseAnfrage")
                {
                    // Anfragen werden nicht auf dem Profil angezeigt.
                }
                else if (note.Kategorie == "Labor")
                {
                    // A lab sheet is loaded only while _currentLabNote is null, so at most the
                    // first Labor note reached while it is null is loaded; with the newest-first
                    // order, that is the most recent one.
                    if (_currentLabNote == null) LoadLabSheetFromNote(note);
                }
                else if (note.Kategorie == "VertragLink")
                {
                    try
                    {
                        var req = JsonSerializer.Deserialize<ContractRequestInfo>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (req != null)
                        {
                            req.Note = note;
                            PatientContractRequests.Add(req);
                        }
                    }
                    catch { }
                }
                else if (note.Kategorie == "BegleiterLink")
                {
                    // Same first-match rule as for Labor, using _currentBegleiterNote.
                    if (_currentBegleiterNote == null) LoadBegleiterFromNote(note);
                }
                else if (note.Kategorie == "PassCard")
                {
                    // Cards that PassCardService cannot parse are skipped.
                    var parsedPass = PassCardService.ParseFromNote(note);
                    if (parsedPass != null)
                        parsedPassCards.Add(parsedPass);
                }
                else if (note.Kategorie != "OffeneBehandlung" && note.Kategorie != "Medikament")
                {
                    // Rechnungen sind eigene Entities — alles Weitere landet allgemein.
                    PatientNotes.Add(note);
                }
            }

            // "OffeneBehandlung" and "Medikament" notes are left out of the general list above,
            // and "AnamneseAnfrage" notes go nowhere, but the draft flag is computed from the
            // complete note list.
            RefreshOpenTreatmentDraftFlag(notes);

            // Rechnungen verarbeiten und nach Datum absteigend sortieren
            PatientInvoiceDisplayModel.ApplyPraxisSettings(GetPraxisSettings());
            // Display settings are applied just above, before the display models are built; held
            // invoices are kept out of this list, including held ones that are cancelled.
            foreach (var inv in invoices.Where(i => !i.IsZurueckgehalten).OrderByDescending(i => i.RechnungsDatum))
            {
                PatientInvoices.Add(new PatientInvoiceDisplayModel(inv));
            }
            // Zurückbehaltene, nicht stornierte Rechnungen haben eine eigene Liste.
            foreach (var inv in invoices.Where(i => i.IsZurueckgehalten && !i.IsCanceled).OrderByDescending(i => i.BehandlungsDatum))
            {
                // Held invoices are sorted by treatment date, while regular ones are sorted by
                // invoice date; cancelled held invoices appear in neither list.
                HeldInvoices.Add(inv);
            }

            // Open cards come first (false sorts before true), newest first within each group;
            // each card is hydrated against all invoices, including held ones.
            foreach (var card in parsedPassCards.OrderBy(c => c.IsCompleted).ThenByDescending(c => c.CreatedAt))
            {
                PassCardService.HydrateRuntimeState(card, invoices);
                PatientPassCards.Add(card);
            }
            UpdatePrimaryPassCardState();

            // Termine verarbeiten
            foreach(var app in appointments.Where(a => a.EndTime >= DateTime.Now).OrderBy(a => a.StartTime))
            {
                // An appointment counts as upcoming until its EndTime has passed, so a running
                // appointment is still listed here.
                UpcomingPatientAppointments.Add(new PatientAppointmentDisplayModel { Appointment = app });
            }
            foreach(var app in appointments.Where(a => a.EndTime < DateTime.Now).OrderByDescending(a => a.StartTime))
            {
                PastPatientAppointments.Add(new PatientAppointmentDisplayModel { Appointment = app });
            }

            // To-Dos verarbeiten
            foreach(var todo in todos.Where(x => x.PatientId == patientId && !x.IsCompleted).OrderBy(x => x.DueDate))
            {
                PatientTodos.Add(todo);
            }

            // Zähler aktualisieren
            PatientInvoicesCount = PatientInvoices.Count;
            PatientHomeworkCount = PatientHomework.Count;
            // The badge state is updated after HeldInvoices has been filled.
            UpdateHeldInvoicesBadgeState();
            UpcomingAppointmentsCount = UpcomingPatientAppointments.Count;
            PastAppointmentsCount = PastPatientAppointments.Count;

            // Zeitstrahl: Events nach Alter und Jahr, Phasen nach Startalter sortieren.
            PatientTimelineEvents = new ObservableCollection<TimelineEventModel>(
                PatientTimelineEvents.OrderBy(e => e.CalculatedAge).ThenBy(e => e.CalculatedYear));
            // Both timeline collections are replaced with new sorted instances instead of being
            // sorted in place: events by age and then year, phases by FromAge.
            PatientTimelinePhases = new ObservableCollection<TimelinePhaseModel>(
                parsedPhases.OrderBy(p => p.FromAge));
            // Column layout is rebuilt only after both sorted collections have been assigned.
            RebuildTimelineColumns();

            // Dokumentationsvorlagen sortieren
            SortDocuments();

            // Rebuilt after PatientNotes has been filled above.
            RebuildFilteredPatientNotes();

            // The newest documentation entry and the first questionnaire are selected; with an
            // empty list the previous selection is left as it was.
            if (PatientDokus.Any()) SelectedDoku = PatientDokus.First();
            
            if (PatientAnamnesen.Any()) SelectedAnamnese = PatientAnamnesen.First();
            
            RefreshDashboardComplaintsAndDiagnosis();
        }

        // Todo quick-add
        [RelayCommand]
        private async Task AddPatientTodoAsync()
        {
            // The license check runs before the input check, so in read-only mode the warning
            // appears even for empty text.
            if (!CanSaveData()) return;
            if (string.IsNullOrWhiteSpace(NewPatientTodoText) || SelectedPatient == null) return;

            var newTodo = new TodoEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                TaskName = NewPatientTodoText,
                IsCompleted = false,
                DueDate = DateTime.Today.AddDays(7),
                PatientId = SelectedPatient.Id,
                PatientName = SelectedPatient.DisplayName,
                OwnerUserId = IsUltra && IsNewPatientTodoPrivate && PraxismanagerV2.Core.AppSession.CurrentUser != null
                    ? PraxismanagerV2.Core.AppSession.CurrentUser.Id
                    : string.Empty
            };

            await _databaseService.SaveTodoAsync(newTodo);
            NewPatientTodoText = string.Empty;
            IsNewPatientTodoPrivate = false;
            await LoadPatientDataAsync(SelectedPatient.Id);
        }

        [RelayCommand]
        private void EditPatientTodo(TodoEntity todo)
        {
            if (todo == null) return;
            foreach (var other in PatientTodos)
            {
                if (!ReferenceEquals(other, todo) && other.IsEditing)
                    other.IsEditing = false;
            }
            // This snapshot is what SavePatientTodoEditAsync and CancelPatientTodoEdit restore.
            todo.OriginalTaskName = todo.TaskName;
            todo.IsEditing = true;
        }

        [RelayCommand]
        private async Task SavePatientTodoEditAsync(TodoEntity todo)
        {
            if (todo == null) return;
            // In read-only mode the edit is rolled back to the snapshot (if there is one) and
            // nothing is saved.
            if (!CanSaveData())
            {
                if (!string.IsNullOrEmpty(todo.OriginalTaskName)) todo.TaskName = todo.OriginalTaskName;
                todo.IsEditing = false;
                return;
            }
            // Blank text is never saved; the snapshot is restored as it is.
            if (string.IsNullOrWhiteSpace(todo.TaskName))
            {
                todo.TaskName = todo.OriginalTaskName;
                todo.IsEditing = false;
                return;
            }

            // The trimmed text is saved with a fresh ModifiedAt; no reload follows, since the
            // bound object already shows the change.
            todo.TaskName = todo.TaskName.Trim();
            todo.IsEditing = false;
            todo.ModifiedAt = DateTime.Now;

            await _databaseService.SaveTodoAsync(todo);
        }

        [RelayCommand]
        private void CancelPatientTodoEdit(TodoEntity todo)
        {
            if (todo == null) return;
            // With an empty snapshot, the current text is kept.
            if (!string.IsNullOrEmpty(todo.OriginalTaskName))
            {
                todo.TaskName = todo.OriginalTaskName;
            }
            todo.IsEditing = false;
        }

        [RelayCommand]
        private async Task TogglePatientTodoPrivateAsync(TodoEntity todo)
        {
            if (!CanSaveData()) return;
            if (todo == null || !IsUltra || PraxismanagerV2.Core.AppSession.CurrentUser == null) return;
            todo.OwnerUserId = todo.IsPrivate ? string.Empty : PraxismanagerV2.Core.AppSession.CurrentUser.Id;

            await _databaseService.SaveTodoAsync(todo);
            if (SelectedPatient != null)
            {
                await LoadPatientDataAsync(SelectedPatient.Id);
            }
        }

        [RelayCommand]
        private async Task TogglePatientTodoAsync(TodoEntity todo)
        {
            if (todo == null) return;
            await _databaseService.SaveTodoAsync(todo);
            if (SelectedPatient != null)
            {
                await LoadPatientDataAsync(SelectedPatient.Id);
            }
        }

        [RelayCommand]
        private async Task ToggleNoteDictationAsync()
        {
            // Works as a toggle; presses during transcription are ignored.
            if (IsNoteTranscribing) return;

            if (!IsNoteDictating)
            {
                IsNoteDictating = true;
                _dictationService.StartRecording();
            }
            else
            {
                IsNoteDictating = false;
                IsNoteTranscribing = true;
                
                // The token source is disposed when the method ends, after the finally block has
                // cancelled it.
                using var cts = new System.Threading.CancellationTokenSource();
                // The message loop is started without awaiting it and stops when the token is
                // cancelled.
                _ = CycleNoteTranscriptionMessagesAsync(cts.Token);

                string? result;
                try
                {
                    // The finally block resets the flags and the message even when transcription
                    // throws.
                    result = await _dictationService.StopRecordingAndTranscribeAsync();
                }
                finally
                {
                    cts.Cancel();
                    IsNoteTranscribing = false;
                    NoteTranscriptionMessage = string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(result))
                {
                    // Appends on a new line only when there is text already: "A" plus "B" gives
                    // "A\nB", and empty text plus "B" gives "B".
                    NewNoteText = NewNoteText + (string.IsNullOrWhiteSpace(NewNoteText) ? "" : "\n") + result;
                }
            }
        }

        private async Task CycleNoteTranscriptionMessagesAsync(System.Threading.CancellationToken token)
        {
            var messages = new[]
            {
                "Sortiere Vokale und Konsonanten...",
                "Transformiere Sprache zu Text...",
                "Entziffere das Genuschel...",
                "K.I. spitzt die digitalen Ohren...",
                "Schreibe mit wie ein Weltmeister...",
                "Suche nach dem Sinn im Gesagten...",
                "Übersetze in ein lesbares Format..."
            };
            // Messages rotate in fixed order and wrap around through the modulo; Random only sets
            // the pause, from 1500 to 2999 ms.
            int index = 0;
            var rand = new Random();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    NoteTranscriptionMessage = messages[index];
                    index = (index + 1) % messages.Length;
                    // Cancelling the token ends the delay with TaskCanceledException, which ends
                    // the loop quietly.
                    await Task.Delay(rand.Next(1500, 3000), token);
                }
            }
            catch (TaskCanceledException) { }
        }

        [RelayCommand]
        private async Task QuickActionAsync(string actionType)
        {
            // actionType must match a case label exactly; any other value does nothing.
            if (SelectedPatient == null || string.IsNullOrWhiteSpace(actionType)) return;

            switch (actionType)
            {
                case "Behandlung":
                    OpenTreatmentSessionWindow();
                    break;
                case "Termin":
                    CreateNewAppointmentForPatientAsync();
                    break;
                case "Doku":
                    SelectedTabIndex = 8;
                    break;
                case "Rechnung":
                {
                    // The invoice view model comes from the service container and is prepared with
                    // the patient and today's date before the page is navigated to.
                    var invoicesVm = App.Services.GetRequiredService<InvoicesViewModel>();
                    await invoicesVm.PrepareForPatientAsync(SelectedPatient, DateTime.Today, string.Empty);
                    _navigationService.Navigate(typeof(InvoicesPage));
                    break;
                }
                case "Rezept":
                    await CreateRezept();
                    break;
                case "Plan":
                    CreatePlan();
                    break;
                case "Anamnese":
                    SelectedTabIndex = 4;
                    // The tab is switched before the license and sandbox checks, so it changes
                    // even when one of them aborts.
                    var prAn = GetPraxisSettings();
                    string licenseKeyAn = prAn.LicenseKey;
                    if (string.IsNullOrWhiteSpace(licenseKeyAn))
                    {
                        PraxismanagerV2.Views.Windows.AppDialog.Show("Bitte richte zuerst deine Lizenz in den Einstellungen ein.", "Hinweis");
                        return;
                    }

                    if (_databaseService.IsSandboxMode)
                    {
                        PraxismanagerV2.Views.Windows.AppDialog.Show("Im Sandbox-Modus können keine Online-Anamnesen verschickt werden, da die Antworten im echten Praxis-Eingang landen würden.", "Sandbox");
                        return;
                    }

                    // Trimming removes the stray space when the first or last name is missing; in
                    // the link, EscapeDataString turns such a space into %20.
                    string patientName = $"{SelectedPatient.Vorname} {SelectedPatient.Nachname}".Trim();
                    var anUrl = new System.Text.StringBuilder();
                    anUrl.Append("https://anamnese-portal.example/anamnese/anamnese.php?")
                        .Append(PraxismanagerV2.Core.Models.AppLicenseManager.GetAnamneseLinkIdCached(licenseKeyAn))
                        .Append("&pid=")
                        .Append(SelectedPatient.Id)
                        .Append("&pname=")
                        .Append(Uri.EscapeDataString(patientName));
                    string anamneseUrl = anUrl.ToString();
                    // ShowDialog blocks until the request window is closed.
                    var anReqWindow = new PraxismanagerV2.Views.Windows.AnamneseRequestWindow(SelectedPatient, anamneseUrl);
                    anReqWindow.ShowDialog();
                    break;
                case "Dokument":
                    SelectedTabIndex = 9;
                    AddDocumentCommand?.Execute(null);
                    break;
                case "Email":
                    SelectedTabIndex = 10;
                    var praxisEmail = GetPraxisSettings();
                    // Formal address applies when the practice default is "Sie" or the patient is
                    // marked AlwaysFormal. Example: Geschlecht "Männlich", Titel "Dr.", Nachname X
                    // gives "Sehr geehrter Herr Dr. X," followed by a blank line.
                    bool emailFormal = praxisEmail.StandardAnsprache == "Sie" || SelectedPatient.AlwaysFormal;
                    var emailTitle = !string.IsNullOrWhiteSpace(SelectedPatient.Titel) ? SelectedPatient.Titel + " " : "";
                    string emailGreeting = emailFormal
                        ? (SelectedPatient.Geschlecht == "Weiblich" ? $"Sehr geehrte Frau {emailTitle}" + SelectedPatient.Nachname + ",\n\n"
                            : (SelectedPatient.Geschlecht == "Männlich" ? $"Sehr geehrter Herr {emailTitle}" + SelectedPatient.Nachname + ",\n\n" : $"Sehr geehrte(r) {emailTitle}" + SelectedPatient.Nachname + ",\n\n"))
                        : $"Hallo {SelectedPatient.Vorname},\n\n";
                    // The draft starts with the fixed subject, the greeting as body and an empty
                    // attachment list; once the modal editor closes, the patient's data is loaded
                    // again.
                    var emailEditor = new PraxismanagerV2.Views.Windows.EmailPreviewWindow(_databaseService, _pdfService, App.Services.GetRequiredService<IEmailService>());
                    emailEditor.LoadDraft(SelectedPatient.Id, SelectedPatient.Email, "Nachricht aus der Praxis", emailGreeting, new System.Collections.Generic.List<string>(), "", null);
                    emailEditor.ShowDialog();
                    LoadPatientDataAsync(SelectedPatient.Id);
                    break;
                case "Briefing":
                    OpenPatientBriefingAsync();
                    break;
                case "Begleiter":
                    SelectedTabIndex = 11;
                    break;
                case "PassCard":
                    OpenPassCardsWindowAsync();
                    break;
            }
        }

        [RelayCommand]
        private async Task OpenPatientBriefingAsync()
        {
            if (SelectedPatient == null) return;
            // SelectedPatient is checked again after the await, since it may have been cleared
            // while the window was open.
            await PraxismanagerV2.Views.Windows.PatientBriefingWindow.ShowForPatientAsync(SelectedPatient.Id);
            if (SelectedPatient != null)
            {
                await LoadPatientDataAsync(SelectedPatient.Id);
            }
        }

        [RelayCommand]
        private void OpenTreatmentSessionWindow()
        {
            OpenTreatmentSession();
        }

		        /// <summary>
		        /// Combines the selected documentation text and its addenda as plain text; a
		        /// non-null _fullscreenOverrideText, even an empty one, is returned instead.
		        /// </summary>
		        public string SelectedDokuFullText
        {
            get
            {
                var sb = new System.Text.StringBuilder();

                if (_fullscreenOverrideText != null)
                {
                    return _fullscreenOverrideText;
                }

                string mainText = GetPlainTextFromRtf(SelectedDokuText);
                if (!string.IsNullOrWhiteSpace(mainText))
                {
                    sb.AppendLine(mainText);
                }

                // Blank addenda are skipped; each one kept gets an empty line and a "Nachtrag vom"
                // header with its creation time in dd.MM.yyyy, HH:mm format.
                if (SelectedDokuNachtraege != null)
                {
                    foreach (var na in SelectedDokuNachtraege)
                    {
                        string naText = GetPlainTextFromRtf(na.Text);
                        if (!string.IsNullOrWhiteSpace(naText))
                        {
                            sb.AppendLine();
                            sb.AppendLine($"--- Nachtrag vom {na.ErstelltAm:dd.MM.yyyy, HH:mm} Uhr ---");
                            sb.AppendLine(naText);
                        }
                    }
                }

                // TrimEnd removes the newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Adds the file names of the loaded patient's Befundfoto documents dated on targetDate's
        /// day to the given list and returns that same list.
        /// </summary>
        private List<string> AppendMatchingBefundfotos(List<string> rawImageNames, DateTime targetDate)
        {
            if (PatientDocuments != null)
            {
                // The date is ZeitraumVon when set, otherwise CreatedAt, compared by calendar day
                // only.
                var matchingFotos = PatientDocuments
                    .Where(d => d.Kategorie == "Befundfoto" && (d.ZeitraumVon ?? d.CreatedAt).Date == targetDate.Date)
                    .ToList();

                foreach (var foto in matchingFotos)
                {
                    // Names already in the list, compared case-insensitively, are not added again.
                    if (PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(foto.Inhalt, out var fileName) &&
                        !rawImageNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                    {
                        rawImageNames.Add(fileName);
                    }
                }
            }

            return rawImageNames;
        }

        /// <summary>
        /// Returns the first candidate path that exists, in array order; otherwise, in an Ultra
        /// session, downloads the file and caches it, and returns null when nothing is found.
        /// </summary>
        private async Task<string?> EnsureDokuImageLocalAsync(string patientId, string fName, string[] possiblePaths, string docsAppData)
        {
            foreach (var p in possiblePaths)
            {
                if (File.Exists(p))
                {
                    return p;
                }
            }

            if (PraxismanagerV2.Core.AppSession.IsUltra)
            {
                try
                {
                    var cloudData = await _databaseService.DownloadCloudDocumentAsync(patientId, fName);

                    if (cloudData != null && cloudData.Length > 0)
                    {
                        // Cache lokal speichern
                        Directory.CreateDirectory(docsAppData);
                        // The downloaded bytes are stored as written, under the name plus ".aes",
                        // so LoadDokuImagesAsync treats the cached file as encrypted.
                        string cachedPath = Path.Combine(docsAppData, fName + ".aes");
                        await File.WriteAllBytesAsync(cachedPath, cloudData);
                        return cachedPath;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Resolves each image name to a readable local file, adds matching body-map files for the
        /// date, and appends the results to SelectedDokuImages without clearing it.
        /// </summary>
        private async Task LoadDokuImagesAsync(List<string> rawImageNames, string patientId, DateTime targetDate)
        {
            var cryptoService = App.Services.GetRequiredService<ICryptoService>();
            // The key is fetched once and used for every decryption below.
            string dbKey = cryptoService.RetrieveAndUnprotectDbKey();

            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string myDocsDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string myDocsPath = Path.Combine(myDocsDir, "PraxismanagerV2");
            string appDataPath = Path.Combine(appDataDir, "PraxismanagerV2");

            string docsMyDocsPath = Path.Combine(myDocsPath, "Dokumente", patientId);
            string docsAppDataPath = Path.Combine(appDataPath, "Dokumente", patientId);
            string picsMyDocsPath = Path.Combine(myDocsPath, "Bilder", patientId);
            string picsAppDataPath = Path.Combine(appDataPath, "Bilder", patientId);

            var foundImages = new List<string>();

            foreach (var rawImgName in rawImageNames)
            {
                if (string.IsNullOrWhiteSpace(rawImgName)) continue;
                // Only the last path segment of a stored name is combined with the folders below.
                string fName = Path.GetFileName(rawImgName);

                // Search order: MyDocuments Dokumente, then Bilder, then the same two under
                // AppData, with the ".aes" variant checked before the plain file each time.
                string[] possiblePaths = new[] {
                    Path.Combine(docsMyDocsPath, fName + ".aes"),
                    Path.Combine(docsMyDocsPath, fName),
                    Path.Combine(picsMyDocsPath, fName + ".aes"),
                    Path.Combine(picsMyDocsPath, fName),
                    Path.Combine(docsAppDataPath, fName + ".aes"),
                    Path.Combine(docsAppDataPath, fName),
                    Path.Combine(picsAppDataPath, fName + ".aes"),
                    Path.Combine(picsAppDataPath, fName)
                };

                string? actualPath = await EnsureDokuImageLocalAsync(patientId, fName, possiblePaths, docsAppDataPath);

                if (!string.IsNullOrEmpty(actualPath) && File.Exists(actualPath))
                {
                    if (actualPath.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The decrypted copy is moved to a "PraxisView_" name in the temp
                            // folder, which is the pattern CleanupOldTempImages later deletes; on
                            // a decryption error the image is skipped.
                            string ext = Path.GetExtension(fName);
                            string tempFile = Path.Combine(Path.GetTempPath(), $"PraxisView_{Guid.NewGuid():N}{ext}");
                            string decryptedFile = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToTempFileAsync(actualPath, dbKey, ext);
                            File.Move(decryptedFile, tempFile, true);
                            foundImages.Add(tempFile);
                        }
                        catch { }
                    }
                    else
                    {
                        foundImages.Add(actualPath);
                    }
                }
            }

            // A body-map file matches when its name contains the date as yyyyMMdd; encrypted ones
            // are decrypted as ".png".
            string dateStr = targetDate.ToString("yyyyMMdd");
            var bodyMapsPaths = new[] {
                Path.Combine(myDocsPath, "BodyMaps", patientId),
                Path.Combine(appDataPath, "BodyMaps", patientId)
            };

            foreach (var bmPath in bodyMapsPaths)
            {
                if (Directory.Exists(bmPath))
                {
                    foreach (var file in Directory.GetFiles(bmPath))
                    {
                        if (Path.GetFileName(file).Contains(dateStr))
                        {
                            if (file.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    string tempFile = Path.Combine(Path.GetTempPath(), $"PraxisView_{Guid.NewGuid():N}.png");
                                    string decryptedFile = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToTempFileAsync(file, dbKey, ".png");
                                    File.Move(decryptedFile, tempFile, true);
                                    foundImages.Add(tempFile);
                                }
                                catch { }
                            }
                            else
                            {
                                foundImages.Add(file);
                            }
                        }
                    }
                }
            }

            // The collection is changed on the UI thread; Distinct and the Contains check keep
            // repeated calls from adding a path twice.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var imgPath in foundImages.Distinct())
                {
                    if (!SelectedDokuImages.Contains(imgPath))
                    {
                        SelectedDokuImages.Add(imgPath);
                    }
                }
            });

            // Runs after the new copies exist; being under an hour old, they are not deleted.
            CleanupOldTempImages();
        }

        /// <summary>
        /// Deletes "PraxisView_" temp files created more than an hour ago; errors while listing or
        /// deleting are ignored, one file at a time.
        /// </summary>
        private void CleanupOldTempImages()
        {
            try
            {
                var temps = Directory.GetFiles(Path.GetTempPath(), "PraxisView_*");
                foreach (var t in temps)
                {
                    if ((DateTime.Now - File.GetCreationTime(t)).TotalHours > 1)
                    {
                        try { File.Delete(t); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The new note is not saved here; it starts with an empty JSON body and today's date and
        /// is passed to the editor.
        /// </summary>
        [RelayCommand]
        private void AddDoku()
        {
            if (SelectedPatient == null) return;

            var newDoku = new PatientNoteEntity
            {
                PatientId = SelectedPatient.Id,
                Kategorie = "Dokumentation",
                Inhalt = "{\"Text\":\"\",\"Empfehlungen\":[],\"SignaturePath\":\"\",\"IsPZMUsed\":false,\"Nachtraege\":[]}",
                ZeitraumVon = DateTime.Today
            };

            OpenDokuEditor(newDoku);
        }

        /// <summary>
        /// On save, the callback replaces the edited note at its current index in PatientDokus, or
        /// inserts the saved note at the top when the original is not in the list, and then selects
        /// it.
        /// </summary>
        [RelayCommand]
        private void OpenDokuEditor(PatientNoteEntity doku)
        {
            if (doku == null || SelectedPatient == null) return;

            var vm = new PraxismanagerV2.ViewModels.Windows.DokuEditorViewModel(doku, SelectedPatient, PatientNotes, _databaseService, _dictationService, _snackbarService, (savedDoku) =>
            {
                // Invoke keeps the collection change on the UI thread, whatever thread runs the
                // callback.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var idx = PatientDokus.IndexOf(doku);
                    if (idx >= 0)
                    {
                        PatientDokus.RemoveAt(idx);
                        PatientDokus.Insert(idx, savedDoku);
                    }
                    else
                    {
                        PatientDokus.Insert(0, savedDoku);
                    }
                    SelectedDoku = savedDoku;
                });
            });

            var win = new PraxismanagerV2.Views.Windows.DokuEditorWindow(vm);
            // Show opens the editor without blocking, so the patient page stays usable while it is
            // open.
            win.Show();
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        private void UpdatePatientNotes(string patientId,
            List<PatientNoteEntity> notes,
            List<InvoiceEntity> invoices,
            List<AppointmentEntity> appointments,
            List<TodoEntity> todos)
        {
            // Every list is emptied first so a reload of the same patient does not duplicate
            // entries.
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

            // Reset here so the flag only comes from RefreshOpenTreatmentDraftFlag for this
            // patient's notes.
            HasOpenTreatment = false;
            OpenTreatmentTooltip = "Zwischengespeicherte offene Behandlung fortsetzen";

            var parsedPhases = new List<TimelinePhaseModel>();
            var parsedPassCards = new List<PassCardModel>();

            // Sortieren nach Erstellungsdatum absteigend
            foreach (var note in notes.OrderByDescending(n => n.CreatedAt)) 
            {
                // Treatment notes are shown together with documentation.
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
                    EmailHistoryModel? emailModel = null;
                    try
                    {
                        // Only text that begins with "{" is treated as JSON. Anything else, or
                        // JSON that fails to parse, falls through to the plain-text header parsing
                        // below.
                        if (!string.IsNullOrWhiteSpace(note.Inhalt) && note.Inhalt.TrimStart().StartsWith("{"))
                        {
                            emailModel = JsonSerializer.Deserialize<EmailHistoryModel>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                    }
                    catch { /* Fallback unten nutzen */ }

                    // Empty or whitespace-only e-mail notes get no model and are not listed.
                    if (emailModel == null && !string.IsNullOrWhiteSpace(note.Inhalt))
                    {
                        // Without an "Empfänger:" header, the recipient defaults to the selected
                        // patient's address. The subject defaults to "E-Mail".
                        string toEmail = SelectedPatient?.Email ?? string.Empty;
                        string subject = "E-Mail";
                        string body = note.Inhalt;

                        string[] lines = note.Inhalt.Replace("\r\n", "\n").Split('\n');
                        int bodyStart = 0;
                        // Only the first five lines are checked for headers. The body starts after
                        // the last header found there, e.g. "Empfänger: a\nBetreff: b\n\nText"
                        // gives bodyStart 2 and body "Text".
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
                        // If the last header is also the last line, or no header is found, the
                        // body stays the whole note text.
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
                        // This uses default options, unlike the other parsers here, so property
                        // names must match in case.
                        var event_ = JsonSerializer.Deserialize<TimelineEventModel>(note.Inhalt);
                        if (event_ != null) 
                        {
                            event_.Note = note;
                            // Year wins over Age when both are set. Age is derived from the birth
                            // year, e.g. an event in 2000 for someone born in 1980 gives 20.
                            // Without a birthday the age is 0.
                            if (event_.Year.HasValue) 
                            {
                                event_.CalculatedYear = event_.Year.Value;
                                event_.CalculatedAge = SelectedPatient?.Geburtstag.HasValue == true 
                                    ? event_.Year.Value - SelectedPatient.Geburtstag.Value.Year 
                                    : 0;
                            }
                            else if (event_.Age.HasValue) 
                            {
                                event_.CalculatedAge = event_.Age.Value;
                                // With no birthday, the birth year is assumed to be the current
                                // year minus 30. Age 10 then gives the current year minus 20.
                                event_.CalculatedYear = (SelectedPatient?.Geburtstag.HasValue == true 
                                    ? SelectedPatient.Geburtstag.Value.Year 
                                    : DateTime.Today.Year - 30) + event_.Age.Value;
                            }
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
                    // Notes arrive newest first, so the first "Labor" note reached is the newest
                    // one; once _currentLabNote is set, older lab notes are skipped.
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
                    // Same rule as the lab sheet: only the newest "BegleiterLink" note is loaded
                    // while _currentBegleiterNote is still null.
                    if (_currentBegleiterNote == null) LoadBegleiterFromNote(note);
                }
                else if (note.Kategorie == "PassCard")
                {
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

            RefreshOpenTreatmentDraftFlag(notes);

            // Rechnungen verarbeiten und nach Datum absteigend sortieren
            PatientInvoiceDisplayModel.ApplyPraxisSettings(GetPraxisSettings());
            // The normal list includes canceled invoices and sorts them by invoice date. The held
            // list below excludes canceled ones and sorts by treatment date.
            foreach (var inv in invoices.Where(i => !i.IsZurueckgehalten).OrderByDescending(i => i.RechnungsDatum))
            {
                PatientInvoices.Add(new PatientInvoiceDisplayModel(inv));
            }
            // Zurückbehaltene, nicht stornierte Rechnungen haben eine eigene Liste.
            foreach (var inv in invoices.Where(i => i.IsZurueckgehalten && !i.IsCanceled).OrderByDescending(i => i.BehandlungsDatum))
            {
                HeldInvoices.Add(inv);
            }

            // Open cards come first (false sorts before true), then newest first. Each card is
            // hydrated against all invoices, held ones included.
            foreach (var card in parsedPassCards.OrderBy(c => c.IsCompleted).ThenByDescending(c => c.CreatedAt))
            {
                PassCardService.HydrateRuntimeState(card, invoices);
                PatientPassCards.Add(card);
            }
            UpdatePrimaryPassCardState();

            // Termine verarbeiten
            foreach(var app in appointments.Where(a => a.EndTime >= DateTime.Now).OrderBy(a => a.StartTime))
            {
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
            UpdateHeldInvoicesBadgeState();
            UpcomingAppointmentsCount = UpcomingPatientAppointments.Count;
            PastAppointmentsCount = PastPatientAppointments.Count;

            // Zeitstrahl: Events nach Alter und Jahr, Phasen nach Startalter sortieren.
            PatientTimelineEvents = new ObservableCollection<TimelineEventModel>(
                PatientTimelineEvents.OrderBy(e => e.CalculatedAge).ThenBy(e => e.CalculatedYear));
            PatientTimelinePhases = new ObservableCollection<TimelinePhaseModel>(
                parsedPhases.OrderBy(p => p.FromAge));
            RebuildTimelineColumns();

            // Dokumentationsvorlagen sortieren
            SortDocuments();

            RebuildFilteredPatientNotes();

            // Lists are newest first, so this preselects the most recent documentation and intake
            // form.
            if (PatientDokus.Any()) SelectedDoku = PatientDokus.First();
            
            if (PatientAnamnesen.Any()) SelectedAnamnese = PatientAnamnesen.First();
            
            RefreshDashboardComplaintsAndDiagnosis();
        }

        /// <summary>
        /// Oeffnet den "Neuer Therapieplan"-Builder fuer einen Patienten.
        /// <paramref name="preselectBefundIds"/> werden vorab ausgewaehlt.
        /// <paramref name="onClosedExtra"/> ermoeglicht Zusatz-Aktionen nach dem Reload.
        /// </summary>
        private async Task OpenPlanBuilderAsync(string patientId,
            PatientNoteEntity? existingPlan,
            IEnumerable<string>? preselectBefundIds,
            Func<PlanBuilderWindow, Task>? onClosedExtra)
        {
            if (string.IsNullOrEmpty(patientId)) return;

            // Nur ein Plan-Builder pro Patient offen, nicht zwei parallel.
            var existing = System.Windows.Application.Current.Windows
                .OfType<PlanBuilderWindow>()
                .FirstOrDefault(w => string.Equals(w.PatientId, patientId, StringComparison.OrdinalIgnoreCase)
                                     && (existingPlan == null || string.Equals(w.ExistingNoteId, existingPlan.Id, StringComparison.OrdinalIgnoreCase)));
            if (existing != null)
            {
                existing.Activate();
                return;
            }

            var allCats = await _firebaseService.GetCategoriesAsync();
            var builder = new PlanBuilderWindow(patientId, allCats,
                root: App.Services.GetService(typeof(PraxismanagerV2.ViewModels.Windows.PlanBuilderViewModel)) as PraxismanagerV2.ViewModels.Windows.PlanBuilderViewModel,
                preselectBefundIds: preselectBefundIds,
                openInEditMode: existingPlan != null);
            Window parentWindow = Application.Current.MainWindow;
            // If there is no main window, or it is the builder itself, the first other open window
            // becomes the parent. That can be null when no other window exists.
            if (parentWindow == null || parentWindow == builder) parentWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w != builder);

            WindowAttachedLauncher.Register(Application.Current, parentWindow, builder);

            // Manual placement is needed because the window is sized to the work area and centered
            // on its owner before Show.
            builder.WindowStartupLocation = WindowStartupLocation.Manual;
            WpfVisualTreeNavigation.FitWindowToWorkArea(builder);
            builder.Closed += async (_, _) =>
            {
                // Data is reloaded only if the same patient is still selected when the builder
                // closes, so another patient's view is left alone.
                if (SelectedPatient?.Id == patientId)
                {
                    await LoadPatientDataAsync(patientId);
                    await LoadMedicationsAsync(patientId);
                }

                // This runs after the reload, and runs even if a different patient is selected by
                // then.
                if (onClosedExtra != null)
                    await onClosedExtra(builder);
            };
            WpfVisualTreeNavigation.CenterWindowOnOwner(builder);
            builder.Show();
        }

        /// <summary>Oeffnet den freien Rezept-Builder fuer einen Patienten (neu oder Bearbeiten).</summary>
        private async Task OpenRezeptBuilderAsync(string patientId, PatientNoteEntity? existingPlan)
        {
            if (string.IsNullOrEmpty(patientId)) return;

            // Unlike the plan builder, a new prescription only reuses a window that has no note
            // ID, and an edit only reuses the window for that note.
            var existing = System.Windows.Application.Current.Windows
                .OfType<RezeptBuilderWindow>()
                .FirstOrDefault(w => string.Equals(w.PatientId, patientId, StringComparison.OrdinalIgnoreCase)
                                     && (existingPlan == null ? string.IsNullOrEmpty(w.ExistingNoteId)
                                                              : string.Equals(w.ExistingNoteId, existingPlan.Id, StringComparison.OrdinalIgnoreCase)));
            if (existing != null) { existing.Activate(); return; }

            var allCats = await _firebaseService.GetCategoriesAsync();
            var builder = new RezeptBuilderWindow(patientId, allCats,
                root: App.Services.GetService(typeof(PraxismanagerV2.ViewModels.Windows.RezeptBuilderViewModel)) as PraxismanagerV2.ViewModels.Windows.RezeptBuilderViewModel);
            Window parentWindow = Application.Current.MainWindow;
            if (parentWindow == null || parentWindow == builder)
                parentWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w != builder);

            WindowAttachedLauncher.Register(Application.Current, parentWindow, builder);
            builder.WindowStartupLocation = WindowStartupLocation.Manual;
            WpfVisualTreeNavigation.FitWindowToWorkArea(builder);
            builder.Closed += async (_, _) =>
            {
                if (SelectedPatient?.Id == patientId)
                {
                    await LoadPatientDataAsync(patientId);
                    await LoadMedicationsAsync(patientId);
                }
            };

            WpfVisualTreeNavigation.CenterWindowOnOwner(builder);
            builder.Show();
        }
    }
}

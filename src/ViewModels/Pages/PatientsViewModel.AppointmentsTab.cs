/*
 * Runs the interactive product tour's demo data for the patients page and the appointment actions
 * on the patient's appointments tab. EnsureTourPatientAndTabAsync picks or creates a sample
 * patient and fills one tab with sample records. Those records carry fixed TOUR_DEMO ids and set
 * flags, and CleanupTourPatientDemo finds and removes them by the same ids and flags, so the two
 * methods must change together. The appointment commands resolve AppointmentsViewModel or
 * InvoicesViewModel from App.Services, hand the work over and then navigate. GenerateIcsFile
 * writes a one-event iCalendar file to the temp folder, and deletion can end in a cancellation
 * e-mail draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Helpers;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;

using System.IO;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Interaktive Produkt-Tour: Lädt bzw. erstellt einen Beispielpatienten und legt für den gewünschten Tab
        /// temporäre Beispieldaten an. Die Beispieldaten werden von CleanupTourPatientDemo() wieder entfernt.
        /// </summary>
        public async Task EnsureTourPatientAndTabAsync(string tabKey)
        {
            // Wenn ein DB-Vorgang noch läuft, kurz abwarten (höchstens ca. 900 ms).
            for (int waited = 0; _isDbBusy && waited < 900; waited += 40)
            {
                // Polls every 40 ms while _isDbBusy is set. waited takes the values 0, 40, …, 880,
                // so there are at most 23 pauses (about 920 ms). After that the method goes on
                // even if the flag is still set.
                await Task.Delay(40);
            }

            // Liste laden, falls noch leer
            if (Patients.Count == 0)
            {
                // Any failure of the search load is swallowed here, so an empty list falls through
                // to the in-memory sample patient below.
                try { await ApplySearchFilterAsync(); } catch { }
            }

            // Reached only if loading left the list empty. The added patient exists only in
            // memory, and cleanup removes it by the id TOUR_DEMO_PATIENT.
            if (Patients.Count == 0)
            {
                Patients.Add(new PatientEntity
                {
                    Id = "TOUR_DEMO_PATIENT",
                    Vorname = "Anna",
                    Nachname = "Muster (Beispiel)",
                    Geburtstag = new DateTime(1985, 5, 14),
                    Versicherungsart = "Privat"
                });
            }

            // Ersten Patienten auswählen, falls noch keiner gewählt ist
            if (SelectedPatient == null && Patients.Count > 0)
            {
                // The suppression flag is raised only around the selection change and lowered
                // right after. Cleanup uses the same pattern when it removes the sample patient.
                _isSuppressingUnsavedPrompt = true;
                SelectedPatient = Patients[0];
                _isSuppressingUnsavedPrompt = false;
            }

            // Patientenliste ausblenden, damit der gewählte Tab-Inhalt die volle Arbeitsbreite bekommt.
            IsPatientListVisible = false;

            // Kurz warten, bevor Tour-Demo-Daten geschrieben werden.
            if (tabKey == "med")
            {
                // The pause runs before the count check, so demo medications are added only if the
                // collection is still empty after it.
                await Task.Delay(90);
                if (PatientMedications.Count == 0)
                {
                    // Both ids start with TOUR_DEMO_PT_MED, the prefix cleanup matches. PatientId
                    // falls back to the sample patient's id when nothing is selected. The
                    // Dosierung text repeats the morning/noon/evening/night schema, here 5-0-0-0.
                    var m1 = new PatientMedicationEntity
                    {
                        Id = "TOUR_DEMO_PT_MED1",
                        PatientId = SelectedPatient?.Id ?? "TOUR_DEMO_PATIENT",
                        Kategorie = "Medikament",
                        Praeparat = "Vitamin D3 + K2 Tropfen (Beispiel)",
                        PZN = "14285910",
                        Darreichungsform = "Tropfen",
                        Menge = "50 ml",
                        Einheit = "Trp.",
                        Applikation = "oral",
                        SchemaMo = "5",
                        SchemaMi = "0",
                        SchemaAb = "0",
                        SchemaNa = "0",
                        Einnahmezeitpunkt = "zum Essen",
                        Dosierung = "5 - 0 - 0 - 0 Trp. (zum Essen)",
                        VerordnetAm = DateTime.Today,
                        IsActive = true
                    };
                    var m2 = new PatientMedicationEntity
                    {
                        Id = "TOUR_DEMO_PT_MED2",
                        PatientId = SelectedPatient?.Id ?? "TOUR_DEMO_PATIENT",
                        Kategorie = "Mischung",
                        Praeparat = "Leber-Galle-Bittertinktur (Beispiel)",
                        Darreichungsform = "Tinktur",
                        Menge = "100 ml",
                        Einheit = "Trp.",
                        Applikation = "oral",
                        SchemaMo = "20",
                        SchemaMi = "20",
                        SchemaAb = "20",
                        SchemaNa = "0",
                        Einnahmezeitpunkt = "vor dem Essen",
                        Dosierung = "20 - 20 - 20 - 0 Trp. (vor dem Essen)",
                        Zusammensetzung = "Taraxacum Ø 30 ml, Carduus marianus Ø 30 ml, Chelidonium D4 20 ml, Cynara Ø 20 ml",
                        VerordnetAm = DateTime.Today,
                        IsActive = true
                    };
                    PatientMedications.Add(m1);
                    PatientMedications.Add(m2);
                    // The first demo medication is selected, so the detail area has content to
                    // show.
                    SelectedPatientMedication = m1;
                }
            }
            else if (tabKey == "labor")
            {
                // Temporär entsperren
                if (!IsLaborUnlocked)
                {
                    // Recorded only when the lab was locked, so cleanup relocks it only if the
                    // tour itself unlocked it. A lab that was already unlocked stays unlocked.
                    _tourTemporarilyUnlockedLabor = true;
                    IsLaborUnlocked = true;
                }
                await Task.Delay(90);
                if (LabRows.Count == 0)
                {
                    // _hasTourDemoLabSheet tells cleanup to call ClearLabSheet.
                    // _isSuppressingLabSave is raised before the sheet is rebuilt.
                    _hasTourDemoLabSheet = true;
                    _isSuppressingLabSave = true;
                    // Two measurement columns, three months ago and today. Each row's Values
                    // dictionary is keyed by these column ids, so the ids must match.
                    var c1 = new LabMeasurementColumn { Id = "TOUR_DEMO_LAB_COL1", Date = DateTime.Today.AddMonths(-3), Label = "Erstbefund" };
                    var c2 = new LabMeasurementColumn { Id = "TOUR_DEMO_LAB_COL2", Date = DateTime.Today, Label = "1. Kontrolle" };
                    LabColumns.Clear();
                    LabColumns.Add(c1);
                    LabColumns.Add(c2);

                    LabRows.Clear();
                    // Values are strings with comma decimals. Vitamin D, for example, goes from
                    // 18,5 (below NormMin 20) to 48,0 (inside the optimal range 40–60).
                    LabRows.Add(new LabParameterRow
                    {
                        Id = "TOUR_DEMO_LAB_ROW1",
                        Category = "Mikronährstoffe & Vitamine",
                        Name = "25-OH-Vitamin D3 (Beispiel)",
                        Unit = "ng/ml",
                        NormMin = "20",
                        NormMax = "80",
                        OptMin = "40",
                        OptMax = "60",
                        Values = new System.Collections.Generic.Dictionary<string, string> { { c1.Id, "18,5" }, { c2.Id, "48,0" } }
                    });
                    LabRows.Add(new LabParameterRow
                    {
                        Id = "TOUR_DEMO_LAB_ROW2",
                        Category = "Eisenstoffwechsel & Blutbild",
                        Name = "Ferritin (Beispiel)",
                        Unit = "ng/ml",
                        NormMin = "15",
                        NormMax = "150",
                        OptMin = "70",
                        OptMax = "120",
                        Values = new System.Collections.Generic.Dictionary<string, string> { { c1.Id, "24,0" }, { c2.Id, "64,0" } }
                    });
                    LabRows.Add(new LabParameterRow
                    {
                        Id = "TOUR_DEMO_LAB_ROW3",
                        Category = "Mikronährstoffe & Vitamine",
                        Name = "Vitamin B12 / Holo-TC (Beispiel)",
                        Unit = "pmol/l",
                        NormMin = "35",
                        NormMax = "150",
                        OptMin = "70",
                        OptMax = "130",
                        Values = new System.Collections.Generic.Dictionary<string, string> { { c1.Id, "41,0" }, { c2.Id, "89,0" } }
                    });
                    LabRows.Add(new LabParameterRow
                    {
                        Id = "TOUR_DEMO_LAB_ROW4",
                        Category = "Schilddrüse",
                        Name = "TSH basal (Beispiel)",
                        Unit = "mIU/l",
                        NormMin = "0,4",
                        NormMax = "4,0",
                        OptMin = "1,0",
                        OptMax = "2,0",
                        Values = new System.Collections.Generic.Dictionary<string, string> { { c1.Id, "2,85" }, { c2.Id, "1,65" } }
                    });

                    // The therapist note describes the same numbers the rows hold. Ferritin 64,0
                    // lies above NormMin 15 but below OptMin 70.
                    LabTherapistNotes = "Beispiel-Befund (nur für diese Tour): Vitamin D3, Holo-TC und TSH liegen in der Kontrolle im grünen Optimalbereich. Ferritin ist bereits deutlich gestiegen, liegt aber noch im gelben Graubereich unterhalb des Optimalbereichs (70–120 ng/ml).";

                    // Runs only after all columns and rows are in place. Then any subscriber to
                    // LabSheetStructureChanged is told the sheet layout was replaced.
                    UpdateLabCalculatedProperties();
                    LabSheetStructureChanged?.Invoke();
                }
            }
            else if (tabKey == "begleiter")
            {
                // The companion demo needs a selected patient. Without one, this tab gets no
                // sample data.
                if (SelectedPatient != null)
                {
                    await Task.Delay(60);
                    EnsureTourBegleiterDemo();
                }
            }
            else if (tabKey == "passcard")
            {
                await Task.Delay(60);
                // The demo card is added only when no active card exists, so a patient's real
                // active card is left as the primary one.
                if (!PatientPassCards.Any(c => c.IsActive))
                {
                    // Prepaid card with 10 sessions for 450 and three redemptions, dated 14 days
                    // ago, 7 days ago and today, so 7 sessions remain open.
                    var demoCard = new PassCardModel
                    {
                        Id = "TOUR_DEMO_PASSCARD",
                        PatientId = SelectedPatient?.Id ?? "TOUR_DEMO_PATIENT",
                        Title = "10er-Karte Lymphdrainage (Beispiel)",
                        CardType = "Prepaid",
                        TotalSessions = 10,
                        PrepaidTotalPrice = 450m,
                        IsLinkedInvoicePaid = true,
                        RedeemedSessions = new System.Collections.Generic.List<PassCardRedemption>
                        {
                            new PassCardRedemption { SessionNumber = 1, RedeemedAt = DateTime.Today.AddDays(-14), Note = "1. Sitzung" },
                            new PassCardRedemption { SessionNumber = 2, RedeemedAt = DateTime.Today.AddDays(-7), Note = "2. Sitzung" },
                            new PassCardRedemption { SessionNumber = 3, RedeemedAt = DateTime.Today, Note = "3. Sitzung" }
                        }
                    };
                    // Inserted at index 0 and then the primary-card state is recomputed from the
                    // updated collection.
                    PatientPassCards.Insert(0, demoCard);
                    UpdatePrimaryPassCardState();
                }
            }
        }

        /// <summary>
        /// Entfernt alle von EnsureTourPatientAndTabAsync() erzeugten temporären Beispieldaten
        /// (Begleiter, Medikamente, Vergütungskarte, Laborbefund) sowie den Beispielpatienten wieder, sobald die
        /// interaktive Demo-Tour beendet ist.
        /// </summary>
        public void CleanupTourPatientDemo()
        {
            // 0. Demo-Begleiterplan / Demo-Begleiter wieder entfernen
            CleanupTourBegleiterDemo();

            // 1. Vergütungskarten-Demo entfernen
            bool removedDemoCard = false;
            // Walks backwards so RemoveAt never shifts an index not yet visited. Every card with
            // the demo id is removed, not just the first.
            for (int i = PatientPassCards.Count - 1; i >= 0; i--)
            {
                if (PatientPassCards[i].Id == "TOUR_DEMO_PASSCARD")
                {
                    PatientPassCards.RemoveAt(i);
                    removedDemoCard = true;
                }
            }
            if (removedDemoCard)
            {
                // The primary-card state is recomputed only when a card was actually removed.
                UpdatePrimaryPassCardState();
            }

            // 2. Medikamenten-Demo entfernen
            for (int i = PatientMedications.Count - 1; i >= 0; i--)
            {
                // The null check comes first because StartsWith on a null Id would throw. The
                // prefix match catches both demo medications.
                if (PatientMedications[i].Id != null && PatientMedications[i].Id.StartsWith("TOUR_DEMO_PT_MED"))
                {
                    PatientMedications.RemoveAt(i);
                }
            }
            // If the selection still points at a removed demo entry, it moves to the first
            // remaining medication, or to null when none remain.
            if (SelectedPatientMedication != null && SelectedPatientMedication.Id != null && SelectedPatientMedication.Id.StartsWith("TOUR_DEMO_PT_MED"))
            {
                SelectedPatientMedication = PatientMedications.FirstOrDefault();
            }

            // 3. Laborbefund-Demo entfernen
            if (_hasTourDemoLabSheet)
            {
                _hasTourDemoLabSheet = false;
                // The flag is cleared before ClearLabSheet, and the sheet is cleared only if the
                // tour created it. Real lab data loaded for a patient is not touched.
                ClearLabSheet();
            }

            // 4. Temporäre Laborfreigabe (falls die Tour das Patientenlabor entsperrt hat) zurücknehmen
            if (_tourTemporarilyUnlockedLabor)
            {
                _tourTemporarilyUnlockedLabor = false;
                // Locks the lab again only when the tour unlocked it.
                IsLaborUnlocked = false;
            }

            // 5. Temporären Beispielpatienten aus der Liste entfernen (Anna Muster)
            var demoPatient = Patients.FirstOrDefault(p => p.Id == "TOUR_DEMO_PATIENT");
            // Exists only if the tour had to create it. The selection is cleared before removal,
            // so the list never holds a selected item that is no longer in it.
            if (demoPatient != null)
            {
                _isSuppressingUnsavedPrompt = true;
                if (SelectedPatient == demoPatient)
                {
                    SelectedPatient = null;
                }
                Patients.Remove(demoPatient);
                _isSuppressingUnsavedPrompt = false;
            }
        }

        [RelayCommand]
        private async Task CreateNewAppointmentForPatientAsync()
        {
            // Both guards return silently. No appointment popup opens without save permission or a
            // selected patient.
            if (!CanSaveData()) return;
            if (SelectedPatient == null) return;

            var apptsVM = App.Services.GetRequiredService<AppointmentsViewModel>();

            // Ensure dependencies are loaded
            if (!apptsVM.Patients.Any())
            {
                // The other view model loads its data only when its patient list is empty.
                await apptsVM.LoadDataAsync();
            }

            // Check if patient is in the local collection
            var localPatient = apptsVM.Patients.FirstOrDefault(p => p.Id == SelectedPatient.Id);
            // If the patient is missing there, the same PatientEntity object is added instead of a
            // copy, so both view models share that instance.
            if (localPatient == null)
            {
                localPatient = SelectedPatient;
                apptsVM.Patients.Add(localPatient);
            }

            if (!apptsVM.FilteredPatients.Contains(localPatient))
            {
                // Inserted at the top of the filtered list, so the preselected patient is visible
                // even if the current filter would hide it.
                apptsVM.FilteredPatients.Insert(0, localPatient);
            }

            // Pre-fill with this patient
            apptsVM.SelectedPatient = localPatient;
            apptsVM.SearchPatientText = localPatient.DisplayName;
            apptsVM.IsPatientPopupOpen = false;
            // Patient selection is locked and the search text shows the patient's DisplayName, so
            // the new appointment stays bound to this patient.
            apptsVM.IsPatientSelectionEnabled = false; // Lock selection since it's for specific patient

            // Set default time to next full hour
            apptsVM.NewApptDate = DateTime.Today;
            // The "HH:00" format drops the minutes. At 14:35, for example, the start is "15:00"
            // and the end is "16:00".
            apptsVM.NewApptStartTime = DateTime.Now.AddHours(1).ToString("HH:00");
            apptsVM.NewApptEndTime = DateTime.Now.AddHours(2).ToString("HH:00");
            apptsVM.NewApptTitle = string.Empty; // Ensure title is clear
            apptsVM.NewApptNotes = string.Empty; // Ensure notes are clear

            // The editing id is cleared and title and notes are emptied before the popup opens, so
            // leftovers from an earlier edit don't carry over.
            apptsVM.EditingAppointmentId = null;
            apptsVM.IsAppointmentPopupOpen = true;

            // Switch to appointments view
            _navigationService.Navigate(typeof(AppointmentsPage));
        }
        /// <summary>
        /// The file name uses the start time to the minute, so two appointments starting in the
        /// same minute write to the same path and the later call overwrites the file. A 09:30 start
        /// gives a name ending in _0930.ics.
        /// </summary>
        internal static string GenerateIcsFile(AppointmentEntity appt, PracticeSettingsModel praxis)
        {
            string folderPath = Path.GetTempPath();
            string filePath = Path.Combine(folderPath, $"Termin_{appt.StartTime:yyyyMMdd_HHmm}.ics");

            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("PRODID:-//SolreTo//DE");
            sb.AppendLine("CALSCALE:GREGORIAN");
            sb.AppendLine("METHOD:PUBLISH");
            sb.AppendLine("BEGIN:VEVENT");
            // Start, end and stamp are converted to UTC and written with the Z suffix, so calendar
            // clients apply their own time zone.
            sb.AppendLine($"DTSTART:{appt.StartTime.ToUniversalTime():yyyyMMddTHHmmssZ}");
            sb.AppendLine($"DTEND:{appt.EndTime.ToUniversalTime():yyyyMMddTHHmmssZ}");
            sb.AppendLine($"DTSTAMP:{DateTime.UtcNow:yyyyMMddTHHmmssZ}");
            // A new GUID in "N" format (32 hex digits, no hyphens) on every call, so each export
            // is a separate event rather than an update.
            sb.AppendLine($"UID:{Guid.NewGuid().ToString("N")}");
            sb.AppendLine($"SUMMARY:{appt.Titel}");
            string addr = $"{praxis.PraxisName}, {praxis.Strasse}, {praxis.PlzOrt}";
            // Line feeds in the address become spaces, keeping LOCATION on one content line. Only
            // "\n" is replaced.
            sb.AppendLine($"LOCATION:{addr.Replace("\n", " ")}");
            sb.AppendLine("STATUS:CONFIRMED");
            sb.AppendLine("SEQUENCE:0");
            sb.AppendLine("END:VEVENT");
            sb.AppendLine("END:VCALENDAR");
            // UTF-8 without a byte order mark. AppendLine ends each line with Environment.NewLine,
            // which is CRLF on Windows.
            File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));

            return filePath;
        }

        /// <summary>
        /// Wraps the appointment in an AppointmentDisplayModel marked neither external nor private.
        /// The toggle itself runs in AppointmentsViewModel's command. A null model or a model
        /// without an appointment does nothing.
        /// </summary>
        [RelayCommand]
        private async Task ToggleAppointmentBilledStatusAsync(PatientAppointmentDisplayModel? model)
        {
            if (!CanSaveData()) return;
            if (model?.Appointment != null)
            {
                var apptsVM = App.Services.GetRequiredService<AppointmentsViewModel>();
                var displayModel = new AppointmentDisplayModel
                {
                    Appointment = model.Appointment,
                    IsExternal = false,
                    IsPrivate = false
                };
                await apptsVM.ToggleAppointmentBilledStatusCommand.ExecuteAsync(displayModel);
            }
        }

        [RelayCommand]
        private async Task CreateInvoiceFromAppointmentAsync(PatientAppointmentDisplayModel? model)
        {
            if (!CanSaveData()) return;
            if (model?.Appointment == null) return;
            var invVM = App.Services.GetRequiredService<InvoicesViewModel>();
            // The invoice form is prepared and awaited before navigating, so the invoices page
            // opens already filled from this appointment.
            await invVM.PrepareFromAppointmentAsync(model.Appointment);
            _navigationService.Navigate(typeof(InvoicesPage));
        }

        [RelayCommand]
        private void NavigateToAppointment(PatientAppointmentDisplayModel? model)
        {
            // The model argument is not used. The command only switches to the appointments page.
            _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.AppointmentsPage));
        }

        [RelayCommand]
        private async Task DeleteAppointmentAsync(PatientAppointmentDisplayModel? model)
        {
            if (!CanSaveData()) return;
            if (model?.Appointment != null)
            {
                // Nothing is deleted unless the user answers Yes.
                var confirmResult = AppDialog.Show("Diesen Termin wirklich löschen?", "Löschen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);

                if (confirmResult == System.Windows.MessageBoxResult.Yes)
                {
                    // E-Mail-Mechanik: Versand anbieten, falls Patient und E-Mail vorhanden sind
                    bool sendEmail = false;
                    // The e-mail question comes before the deletion and only when the selected
                    // patient has a non-blank address. The answer is kept until the draft step.
                    if (SelectedPatient != null && !string.IsNullOrWhiteSpace(SelectedPatient.Email))
                    {
                        var mailResult = AppDialog.Show(
                            "Möchtest du dem Patienten eine Terminabsage per E-Mail senden?",
                            "Stornierungs-E-Mail",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        sendEmail = mailResult == MessageBoxResult.Yes;
                    }

                    // Awaited before the reload, so the refreshed data no longer contains the
                    // deleted appointment.
                    await _databaseService.DeleteAppointmentAsync(model.Appointment);

                    // The reload runs only if LoadDataCommand can currently execute.
                    if (LoadDataCommand.CanExecute(null))
                    {
                        LoadDataCommand.Execute(null);
                    }

                    // Draft rendern und öffnen, falls angefordert
                    if (sendEmail && SelectedPatient != null)
                    {
                        var praxis = GetPraxisSettings();
                        // The signature is the first space-separated word of Inhaber. When Inhaber
                        // is blank or whitespace, it falls back to "Dein Praxisteam".
                        string patientAnrede = string.IsNullOrWhiteSpace(praxis.Inhaber) ? "Dein Praxisteam" : praxis.Inhaber.Split(' ')[0];
                        string subject = $"Terminabsage: {model.Appointment.Titel} - {praxis.PraxisName}";
                        
                        string briefanredeP = SelectedPatient.Briefanrede(praxis.StandardAnsprache);
                        // Only the exact value "Sie" gives the formal text. Any other
                        // StandardAnsprache gives the informal one. Both use the deleted
                        // appointment's start as dd.MM.yyyy and HH:mm, read from the model passed
                        // in.
                        string greeting = praxis.StandardAnsprache == "Sie"
                            ? $"{briefanredeP}\n\nhiermit bestätige ich die Stornierung Ihres Termins am {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr.\n\nSollten Sie Fragen haben oder einen neuen Termin vereinbaren wollen, melden Sie sich gerne bei mir.\n\nViele Grüße,\n{patientAnrede}"
                            : $"{briefanredeP}\n\nhiermit bestätige ich die Stornierung unseres Termins am {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr.\n\nSolltest du Fragen haben oder einen neuen Termin vereinbaren wollen, melde dich gerne bei mir.\n\nViele Grüße,\n{patientAnrede}";

                        var preview = App.Services.GetRequiredService<EmailPreviewWindow>();
                        // The draft carries an empty attachment list. ShowDialog opens it modally,
                        // so the command ends only when the preview closes.
                        preview.LoadDraft(SelectedPatient.Id, SelectedPatient.Email, subject, greeting, new List<string>(), "", null);
                        preview.ShowDialog();
                    }
                }
            }
        }
    }
}

/*
 * Handles the master-data side of the patient page: editing, saving, tagging, creating, archiving,
 * deleting and merging patients, and sending a document password by SMS. Most write commands first
 * check CanSaveData. They then set _isSuppressingUnsavedPrompt for the whole database save and the
 * ApplySearchFilterAsync refresh that follows, and clear it in a finally block. After a refresh,
 * the selection is looked up again by Id in Patients. Tag edits keep the comma-separated Tags
 * string and the PatientTags collection in step. Customer numbers (Kundennummer) are handed out
 * from 10000 upward, one above the current maximum.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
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
        /// Copies the listed fields from source onto target and then rebuilds the values derived
        /// from them. Id, CreatedAt and ModifiedAt are not among the copied fields, so target keeps
        /// its identity and timestamps.
        /// </summary>
        private void RevertPatientProperties(PatientEntity target, PatientEntity source)
        {
            target.Vorname = source.Vorname;
            target.Nachname = source.Nachname;
            target.Geburtstag = source.Geburtstag;
            target.Strasse = source.Strasse;
            target.Hausnummer = source.Hausnummer;
            target.PLZ = source.PLZ;
            target.Ort = source.Ort;
            target.Bundesland = source.Bundesland;
            target.Land = source.Land;
            target.Titel = source.Titel;
            target.Geschlecht = source.Geschlecht;
            target.KontaktInfo = source.KontaktInfo;
            target.Mobiltelefon = source.Mobiltelefon;
            target.Email = source.Email;
            target.Firma = source.Firma;
            target.Beruf = source.Beruf;
            target.VersicherungsStatus = source.VersicherungsStatus;
            target.Versicherungsart = source.Versicherungsart;
            target.Insurance = source.Insurance;
            target.Tags = source.Tags;
            target.WichtigeInfo = source.WichtigeInfo;
            target.Hausarzt = source.Hausarzt;
            target.DokumentenPasswort = source.DokumentenPasswort;
            target.HasAlternativeInvoiceRecipient = source.HasAlternativeInvoiceRecipient;
            target.AlternativeInvoiceRecipient = source.AlternativeInvoiceRecipient;
            target.AlwaysFormal = source.AlwaysFormal;
            target.HasEmailConsent = source.HasEmailConsent;
            target.Hauptbeschwerde = source.Hauptbeschwerde;
            target.Nebenbeschwerde = source.Nebenbeschwerde;
            target.Kundennummer = source.Kundennummer;
            target.IsArchived = source.IsArchived;

            // The backing field is set directly and the two birthday properties are raised by
            // hand. A null Geburtstag gives an empty text, and a set one gives a day.month.year
            // string such as 05.03.1980.
            _selectedPatientBirthdayString = target.Geburtstag?.ToString("dd.MM.yyyy") ?? string.Empty;
            OnPropertyChanged(nameof(SelectedPatientBirthdayString));
            OnPropertyChanged(nameof(SelectedPatientBirthdayDate));
            CalculateAgeString(target);
            RefreshDashboardComplaintsAndDiagnosis();
            // The target reference itself does not change, so this notification is what makes
            // bindings on SelectedPatient read the copied values again.
            OnPropertyChanged(nameof(SelectedPatient));
        }

        [RelayCommand]
        private void SwitchToStammdaten()
        {
            SelectedTabIndex = 1;
        }

        [RelayCommand]
        private void ShowPatientList()
        {
            IsPatientListVisible = true;
        }

        private void UpdatePatientTagsList(PatientEntity patient)
        {
            // Clearing first makes repeated calls rebuild the list instead of appending to it. An
            // empty or whitespace Tags value leaves the list empty.
            PatientTags.Clear();
            if (string.IsNullOrWhiteSpace(patient.Tags))
                return;

            // For example, "VIP, Allergie" splits into "VIP" and " Allergie", which become "VIP"
            // and "Allergie" after Trim.
            var tagNames = patient.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim());
            foreach (var name in tagNames)
            {
                // The name lookup ignores case and reuses the shared AvailableTags instance, so a
                // known tag shows with its own colour. A name that appears twice in Tags is added
                // twice.
                var match = AvailableTags.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    PatientTags.Add(match);
                }
                else
                {
                    // An unknown name gets a new item with a fixed fallback colour. It is not
                    // added to AvailableTags.
                    PatientTags.Add(new TagItem { Name = name, ColorHex = "#E0E0E0" });
                }
            }
        }

        [RelayCommand]
        private async Task AddTagAsync()
        {
            if (!CanSaveData()) return;
            if (SelectedPatient == null || SelectedNewTag == null) return;

            // This duplicate check compares names with case, unlike the case-insensitive lookup
            // used when the list is built from Tags.
            var existing = PatientTags.Any(t => t.Name == SelectedNewTag.Name);
            if (!existing)
            {
                PatientTags.Add(SelectedNewTag);
                // Tags is rebuilt from PatientTags in list order and joined without spaces. The
                // Trim in UpdatePatientTagsList reads back both this form and a form with spaces.
                SelectedPatient.Tags = string.Join(",", PatientTags.Select(t => t.Name));
                await _databaseService.SavePatientAsync(SelectedPatient);
                // The snapshot is refreshed only after the save, so it matches the state that was
                // just written.
                UpdatePatientSnapshot();
            }
        }

        [RelayCommand]
        private async Task RemoveTagAsync(string tagName)
        {
            if (!CanSaveData()) return;
            if (SelectedPatient == null || string.IsNullOrWhiteSpace(tagName)) return;

            // The name must match exactly, including case. If nothing matches, nothing is changed
            // or saved.
            var tag = PatientTags.FirstOrDefault(x => x.Name == tagName);
            if (tag != null)
            {
                PatientTags.Remove(tag);
                SelectedPatient.Tags = string.Join(",", PatientTags.Select(x => x.Name));
                await _databaseService.SavePatientAsync(SelectedPatient);
                UpdatePatientSnapshot();
            }
        }

        [RelayCommand]
        private async Task AddNewPatientAsync()
        {
            if (!CanSaveData()) return;

            // The flag is set before the first await and cleared in finally, so it is reset even
            // when a save throws.
            _isSuppressingUnsavedPrompt = true;
            try
            {
                // 10000 is the floor. If the highest existing number is 10457 the new patient gets
                // 10458. If there are no patients, or all numbers are below 10000, it gets 10000.
                int nextKn = 10000;
                try
                {
                    // The empty query with int.MaxValue is used here to read the patient set for
                    // the maximum.
                    var allP = await _databaseService.SearchPatientsAsync("", int.MaxValue);
                    if (allP != null && allP.Any())
                    {
                        int maxKn = allP.Max(p => p.Kundennummer);
                        nextKn = maxKn >= 10000 ? maxKn + 1 : 10000;
                    }
                }
                catch { }

                var newPatient = new PatientEntity 
                { 
                    Vorname = "", 
                    Nachname = "", 
                    Geburtstag = null,
                    Kundennummer = nextKn,
                    IsArchived = false
                };
                // The new record starts with empty names, no birthday and the computed
                // Kundennummer.
                await _databaseService.SavePatientAsync(newPatient);
                await ApplySearchFilterAsync();
                
                // The lookup matches the Id of newPatient after the save and refresh. If the
                // refreshed list does not contain it, SelectedPatient becomes null.
                SelectedPatient = Patients.FirstOrDefault(p => p.Id == newPatient.Id);
                SelectedTabIndex = 1;
                
                _snackbarService.Show("Erfolgreich", "Ein neuer Patient wurde angelegt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
            }
            finally
            {
                _isSuppressingUnsavedPrompt = false;
            }
        }

        /// <summary>
        /// Gives every patient whose Kundennummer is 0 a number, oldest CreatedAt first, continuing
        /// above the current maximum. Exceptions are swallowed, so a failure partway through leaves
        /// the patients saved before it numbered and the rest at 0.
        /// </summary>
        public async Task MigrateKundennummernAsync()
        {
            try
            {
                var allP = await _databaseService.SearchPatientsAsync("", int.MaxValue);
                var zeroP = allP.Where(p => p.Kundennummer == 0).OrderBy(p => p.CreatedAt).ToList();
                
                if (zeroP.Any())
                {
                    // Example: with a maximum of 10002 and three unnumbered patients, they receive
                    // 10003, 10004 and 10005 in creation order. allP is never empty here because
                    // zeroP came from it.
                    int maxKn = allP.Any() ? allP.Max(p => p.Kundennummer) : 0;
                    int nextKn = maxKn >= 10000 ? maxKn + 1 : 10000;
                    
                    foreach (var p in zeroP)
                    {
                        p.Kundennummer = nextKn++;
                        await _databaseService.SavePatientAsync(p);
                    }
                    
                    // The list is refreshed only when a search is active or the list already holds
                    // entries.
                    if (!string.IsNullOrWhiteSpace(SearchText) || Patients.Any())
                    {
                        await ApplySearchFilterAsync();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task SavePatientAsync()
        {
            if (!CanSaveData()) return;

            if (SelectedPatient != null)
            {
                _isSuppressingUnsavedPrompt = true;
                try
                {
                    // The Id is captured before the refresh so the same patient can be found again
                    // in the reloaded Patients list.
                    var currentId = SelectedPatient.Id;
                    // Names are trimmed before saving, and a null name is stored as an empty
                    // string.
                    SelectedPatient.Vorname = SelectedPatient.Vorname?.Trim() ?? "";
                    SelectedPatient.Nachname = SelectedPatient.Nachname?.Trim() ?? "";
                    SelectedPatient.ModifiedAt = DateTime.Now;
                    await _databaseService.SavePatientAsync(SelectedPatient);
                    
                    await ApplySearchFilterAsync();
                    
                    // If the saved patient is not in the refreshed list, for example because the
                    // search text excludes it, SelectedPatient becomes null.
                    SelectedPatient = Patients.FirstOrDefault(p => p.Id == currentId);
                    
                    _snackbarService.Show("Gespeichert", "Patientendaten aktualisiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Save24), TimeSpan.FromSeconds(2));
                    
                    // The snapshot is taken after the reselection, so the saved values no longer
                    // count as pending edits. The view then returns to tab 0.
                    UpdatePatientSnapshot();
                    RefreshDashboardComplaintsAndDiagnosis();
                    SelectedTabIndex = 0;
                }
                finally
                {
                    _isSuppressingUnsavedPrompt = false;
                }
            }
        }

        [RelayCommand]
        private async Task SendPasswordSmsAsync()
        {
            // The checks run in order: Ultra licence, phone number, password, user confirmation,
            // then SMS service. Each failing check shows its own dialog and stops.
            if (SelectedPatient == null) return;

            if (!Core.AppSession.IsUltra)
            {
                AppDialog.Show("Der SMS-Versand von Dokumenten-Passwörtern ist ein exklusives Feature für SolreTo Ultra.", "SolreTo Ultra erforderlich", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The name is trimmed so that two blank parts give an empty string, which then falls
            // back to a generic phrase used only in the dialog texts.
            var patientName = (SelectedPatient.Vorname + " " + SelectedPatient.Nachname).Trim();
            if (string.IsNullOrWhiteSpace(patientName)) patientName = "diesen Patienten";

            // The target number comes from SmsService.ResolvePatientPhone. A blank result stops
            // before any confirmation is shown.
            var mobile = Services.SmsService.ResolvePatientPhone(SelectedPatient, null);
            if (string.IsNullOrWhiteSpace(mobile))
            {
                AppDialog.Show($"Für {patientName} ist keine Mobilfunk- oder Telefonnummer hinterlegt.\n\nBitte tragen Sie die Mobilnummer zuerst in das Feld 'Mobiltelefon' ein.", "Keine Telefonnummer hinterlegt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectedPatient.DokumentenPasswort))
            {
                AppDialog.Show("Bitte vergeben Sie zuerst ein Dokumenten-Passwort für diesen Patienten.", "Kein Passwort", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The confirmation lists the number and the password before anything is sent. Any
            // answer other than Yes cancels.
            var confirm = AppDialog.Show(
                $"Möchten Sie das Dokumenten-Passwort wirklich per SMS versenden?\n\n" +
                $"Patient: {SelectedPatient.Vorname} {SelectedPatient.Nachname}\n" +
                $"Handynummer: {mobile}\n" +
                $"Passwort: {SelectedPatient.DokumentenPasswort}\n\n" +
                $"(Der Versand verbraucht 1 SMS Ihres monatlichen Ultra-Kontingents.)",
                "Passwort per SMS senden?", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // The service is resolved from App.Services at call time. A null container or a
            // missing registration both end in the error dialog.
            var smsService = App.Services?.GetService<PraxismanagerV2.Services.ISmsService>();
            if (smsService == null)
            {
                AppDialog.Show("SMS-Dienst ist nicht verfügbar.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var settings = GetPraxisSettings();
            // The owner name (Inhaber) is preferred, and the practice name is used only when it is
            // blank.
            var praxisName = string.IsNullOrWhiteSpace(settings.Inhaber) ? settings.PraxisName : settings.Inhaber;

            // The tuple gives the outcome. remaining is shown on success and error is shown on
            // failure.
            var (success, remaining, error) = await smsService.SendPasswordSmsAsync(
                mobile!,
                SelectedPatient.Vorname + " " + SelectedPatient.Nachname,
                praxisName,
                SelectedPatient.DokumentenPasswort);

            if (success)
            {
                AppDialog.Show($"Das Dokumenten-Passwort wurde erfolgreich per SMS an {mobile} versendet!\n\nVerbleibendes SMS-Kontingent: {remaining} SMS für diesen Monat.", "SMS erfolgreich versendet", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                AppDialog.Show($"SMS konnte nicht gesendet werden:\n\n{error}", "Fehler beim SMS-Versand", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Archiving only sets IsArchived and saves. Nothing is deleted, and the action needs a Yes
        /// in the confirmation.
        /// </summary>
        [RelayCommand]
        private async Task ArchivePatientAsync(PatientEntity patient)
        {
            if (!CanSaveData()) return;
            if (patient == null) return;

            var confirm = AppDialog.Show(
                $"Möchtest du die Akte von '{patient.DisplayName}' wirklich archivieren?\n\n" +
                $"Der Patient wird in der Liste ausgeblendet, aber alle Behandlungs- und Rechnungsdaten bleiben für die gesetzliche Aufbewahrungsfrist erhalten.",
                "Patient archivieren",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm == MessageBoxResult.Yes)
            {
                _isSuppressingUnsavedPrompt = true;
                try
                {
                    patient.IsArchived = true;
                    await _databaseService.SavePatientAsync(patient);
                    await ApplySearchFilterAsync();
                    _snackbarService.Show("Archiviert", "Der Patient wurde ins Archiv verschoben.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Archive24), TimeSpan.FromSeconds(4));
                }
                finally
                {
                    _isSuppressingUnsavedPrompt = false;
                }
            }
        }

        /// <summary>
        /// Restoring needs no confirmation. It clears the flag, saves and refreshes the list.
        /// </summary>
        [RelayCommand]
        private async Task UnarchivePatientAsync(PatientEntity patient)
        {
            if (!CanSaveData()) return;
            if (patient == null) return;

            _isSuppressingUnsavedPrompt = true;
            try
            {
                patient.IsArchived = false;
                await _databaseService.SavePatientAsync(patient);
                await ApplySearchFilterAsync();
                _snackbarService.Show("Wiederhergestellt", "Der Patient ist nun wieder aktiv in der Liste.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.ArchiveOff24), TimeSpan.FromSeconds(4));
            }
            finally
            {
                _isSuppressingUnsavedPrompt = false;
            }
        }

        [RelayCommand]
        private async Task DeletePatientAsync(PatientEntity patient)
        {
            // Deletion needs both the general save permission and CanDeletePatients.
            if (!CanSaveData()) return;
            if (!CanDeletePatients) return;
            
            if (patient != null)
            {
                // For a current year Y the cutoff is 1 January of Y−10, so any record dated in or
                // after that year counts as retained.
                var cutoff10Years = new DateTime(DateTime.Today.Year - 10, 1, 1);

                // Check regulatory retention periods (10 years: § 630f Abs. 3 BGB, § 147 AO)
                var existingNotes = await _databaseService.GetNotesForPatientAsync(patient.Id);
                var existingMeds = await _databaseService.GetMedicationsForPatientAsync(patient.Id);
                var invoices = await _databaseService.GetInvoicesForPatientAsync(patient.Id);

                // Notes with the category "BehandlungsEntwurf" (compared without case) are not
                // counted. Invoices marked IsZurueckgehalten are not counted either.
                bool hasNotes = existingNotes.Any(n => !string.Equals(n.Kategorie, "BehandlungsEntwurf", StringComparison.OrdinalIgnoreCase) && n.CreatedAt >= cutoff10Years);
                bool hasMeds = existingMeds.Any(m => m.CreatedAt >= cutoff10Years);
                bool hasInvoices = invoices.Any(i => !i.IsZurueckgehalten && i.RechnungsDatum >= cutoff10Years);
                
                // Any retained note, medication or invoice blocks the hard delete. An active
                // patient is offered archiving instead, and an archived one only gets an
                // information dialog.
                if (hasNotes || hasMeds || hasInvoices)
                {
                    if (!patient.IsArchived)
                    {
                        var confirm = AppDialog.Show(
                            $"Für '{patient.DisplayName}' liegen bereits aufbewahrungspflichtige Akteneinträge, Verordnungen oder festgeschriebene Rechnungen vor.\n\n" +
                            $"Gemäß § 630f Abs. 3 BGB und § 147 AO (10 Jahre Aufbewahrungsfrist) darf diese Akte noch nicht endgültig gelöscht werden.\n\n" +
                            $"Möchtest du '{patient.DisplayName}' stattdessen jetzt archivieren?",
                            "Aufbewahrungspflicht (10 Jahre)",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (confirm == MessageBoxResult.Yes)
                        {
                            _isSuppressingUnsavedPrompt = true;
                            try
                            {
                                patient.IsArchived = true;
                                await _databaseService.SavePatientAsync(patient);
                                await ApplySearchFilterAsync();
                                _snackbarService.Show("Archiviert", $"'{patient.DisplayName}' wurde rechtssicher archiviert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Archive24), TimeSpan.FromSeconds(4));
                            }
                            finally
                            {
                                _isSuppressingUnsavedPrompt = false;
                            }
                        }
                    }
                    else
                    {
                        AppDialog.Show(
                            $"Die Akte von '{patient.DisplayName}' ist bereits archiviert und unterliegt noch der gesetzlichen 10-jährigen Aufbewahrungsfrist (§ 630f Abs. 3 BGB / § 147 AO).\n\n" +
                            $"Nach Ablauf der Frist kann sie über 'Einstellungen → Datenbereinigung (> 10 Jahre)' entfernt werden.",
                            "Aufbewahrungspflicht (10 Jahre)",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    // This branch always returns, so the hard-delete confirmation below is reached
                    // only when no retained records exist.
                    return;
                }

                var confirmHardDelete = AppDialog.Show(
                    $"Möchtest du die Akte von '{patient.DisplayName}' wirklich ENDGÜLTIG löschen?\n\nACHTUNG: Dies sollte nur bei reinen Fehl-Anlagen passieren. Die Patientenakte wird unwiderruflich gelöscht.",
                    "Akte endgültig löschen",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Error);

                if (confirmHardDelete == MessageBoxResult.Yes)
                {
                    _isSuppressingUnsavedPrompt = true;
                    try
                    {
                        // Notes are read again here. Notes and then appointments are deleted one
                        // by one, and the patient record itself is deleted last.
                        var notes = await _databaseService.GetNotesForPatientAsync(patient.Id);
                        foreach (var note in notes)
                        {
                            await _databaseService.DeletePatientNoteAsync(note);
                        }
                        
                        var appts = await _databaseService.GetAppointmentsForPatientAsync(patient.Id);
                        foreach (var appt in appts)
                        {
                            await _databaseService.DeleteAppointmentAsync(appt);
                        }
                        
                        await _databaseService.DeletePatientAsync(patient);
                        await ApplySearchFilterAsync();
                        _snackbarService.Show("Gelöscht", "Der Patient wurde endgültig entfernt.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Delete24), TimeSpan.FromSeconds(4));
                    }
                    finally
                    {
                        _isSuppressingUnsavedPrompt = false;
                    }
                }
            }
        }

        [RelayCommand]
        private Task MergePatientAsync(PatientEntity sourcePatient)
        {
            // The command delegates the merge to MergePatientInternalAsync with null as the second
            // argument.
            return MergePatientInternalAsync(sourcePatient, null);
        }
    }
}

/*
 * Manages appointment proposals, which are tentative reservations with an expiry time, and the
 * commands that pass an appointment on to the patient, documentation and invoice pages. Expired
 * proposals are listed per patient, and the user then chooses to delete them (locally and in
 * Google Calendar), extend them or keep them. Sending proposals gives all of a patient's proposals
 * one shared new expiry and opens an email draft in a preview window. Accepting a proposal makes
 * it a fixed appointment and can delete the patient's other proposals. The navigation commands
 * first prepare the target view model and then navigate, so each page opens with its data already
 * loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Task = System.Threading.Tasks.Task;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        /// <summary>
        /// An empty preloaded list is treated like null and triggers a full database load. A
        /// proposal counts as expired only if its expiry date is set and lies strictly before now,
        /// so proposals without an expiry are never reported. If nothing has expired, no dialog
        /// appears.
        /// </summary>
        public async Task CheckExpiredProposalsAsync(List<AppointmentEntity> preloadedAppointments)
        {
            // Nutze die vorgeladenen Termine, wenn vorhanden, ansonsten lade sie neu (Fallback)
            var appointments = (preloadedAppointments != null && preloadedAppointments.Count > 0)
                ? preloadedAppointments
                : await _db.GetAllAppointmentsAsync();
            // Captured once so every proposal is compared against the same instant.
            var now = DateTime.Now;

            var expiredProposals = appointments
                .Where(a => a.IsProposal && a.ProposalExpiryDate.HasValue && a.ProposalExpiryDate.Value < now)
                .ToList();

            if (expiredProposals.Any())
            {
                var sb = new StringBuilder();
                sb.AppendLine($"Achtung: Es gibt {expiredProposals.Count} abgelaufene Terminvorschläge.\n");

                // Groups by patient, so three expired proposals (two for one patient and one with
                // an empty PatientId) produce two sections, the second labelled as a private
                // appointment.
                var grouped = expiredProposals.GroupBy(p => p.PatientId);
                foreach (var group in grouped)
                {
                    string patientName = "Privater Termin / Ohne Patient";
                    if (!string.IsNullOrEmpty(group.Key))
                    {
                        // Checks the in-memory Patients list first and queries the database only
                        // on a miss. If both fail, the default label stays. Trim removes the stray
                        // space when the first or last name is empty.
                        var p = Patients.FirstOrDefault(pat => pat.Id == group.Key) ?? await _db.GetPatientAsync(group.Key);
                        if (p != null) patientName = $"{p.Vorname} {p.Nachname}".Trim();
                    }

                    sb.AppendLine($"👤 {patientName}:");
                    // Within each patient the entries are listed chronologically, with date and
                    // time as separate formatted parts.
                    foreach (var ep in group.OrderBy(a => a.StartTime))
                    {
                        sb.AppendLine($"   - {ep.StartTime:dd.MM.yyyy} um {ep.StartTime:HH:mm} Uhr");
                    }
                    sb.AppendLine();
                }

                sb.AppendLine("Sollen diese ungenutzten Reservierungen jetzt aus dem Kalender gelöscht werden (Ja) oder möchtest du sie noch im Kalender stehen lassen (Nein)?");

                // Yes deletes at once; No leads to a second question about extending the deadline.
                var result = AppDialog.Show(sb.ToString(), "Abgelaufene Vorschläge", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // The connection is checked once before the loop rather than once per
                    // proposal.
                    bool hasGoogleConnectionDel = GoogleCalendarService.HasActiveConnectionForCurrentUser();
                    foreach (var ep in expiredProposals)
                    {
                        // Google nur löschen, wenn das Termin-Konto noch verbunden ist und sich der Eintrag sicher eindeutig zuordnen lässt.
                        if (hasGoogleConnectionDel && BelongsToCurrentUserExternalSync(ep) && !string.IsNullOrEmpty(ep.GoogleEventId))
                        {
                            // The "IMPORT_" prefix is stripped before the id is passed to Google.
                            // Any exception is swallowed so the local deletion below still runs.
                            try { await _googleCalendar.DeleteEventAsync(ep.GoogleEventId.Replace("IMPORT_", "")); } catch { }
                        }
                        // The local record is deleted whether or not the Google deletion was
                        // attempted or succeeded.
                        await _db.DeleteAppointmentAsync(ep);
                    }
                    // Reloads the calendar views so the freed slots no longer show the deleted
                    // proposals.
                    await RefreshCalendarsAsync(false);
                    _snackbar.Show("Aufgeräumt", "Die abgelaufenen Vorschläge wurden gelöscht und der Kalender wieder freigegeben.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
                }
                else
                {
                    var praxis = GetPraxisSettings();
                    // A setting of zero or less falls back to 48 hours. For example, 0 gives 48
                    // and 72 gives 72.
                    int validHours = praxis.ProposalValidityHours > 0 ? praxis.ProposalValidityHours : 48;

                    var extendRes = AppDialog.Show($"Möchtest du die Frist für diese Vorschläge um weitere {validHours} Stunden verlängern?\n\nKlicke auf 'Ja', um die Frist zu verlängern.\nKlicke auf 'Nein', um sie einfach abgelaufen im Kalender stehen zu lassen (du wirst beim nächsten Laden erneut gefragt).", "Frist verlängern?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (extendRes == MessageBoxResult.Yes)
                    {
                        foreach (var ep in expiredProposals)
                        {
                            // The new deadline is measured from now, not from the old expiry, so a
                            // proposal that expired yesterday with 48 valid hours expires 48 hours
                            // from this moment. DateTime.Now is read on each pass, so the stored
                            // times can differ slightly.
                            ep.ProposalExpiryDate = DateTime.Now.AddHours(validHours);
                            await _db.SaveAppointmentAsync(ep);
                        }
                        _snackbar.Show("Verlängert", $"Die Terminvorschläge wurden um {validHours} Stunden verlängert.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Clock24), TimeSpan.FromSeconds(3));
                    }
                    else
                    {
                        // Nothing is saved, so these proposals still have a past expiry and are
                        // reported again on the next check.
                        _snackbar.Show("Beibehalten", "Die Terminvorschläge bleiben abgelaufen im Kalender stehen.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
                    }
                }
            }
        }

        [RelayCommand]
        private async Task SendProposalsEmailAsync(AppointmentDisplayModel? model)
        {
            // Requires a displayed appointment with a patient id. The patient also needs an email
            // address, otherwise the command stops with an error snackbar.
            if (model == null || string.IsNullOrEmpty(model.Appointment.PatientId)) return;
            var patient = await _db.GetPatientAsync(model.Appointment.PatientId);
            if (patient == null || string.IsNullOrEmpty(patient.Email))
            {
                _snackbar.Show("Fehler", "Für diesen Patienten ist keine E-Mail-Adresse hinterlegt.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Mail24), TimeSpan.FromSeconds(3));
                return;
            }

            var allApps = await _db.GetAppointmentsForPatientAsync(patient.Id);
            // Takes every proposal of the patient, expired or not, sorted by start time. These
            // become the numbered options in the email.
            var proposals = allApps.Where(a => a.IsProposal).OrderBy(a => a.StartTime).ToList();

            if (!proposals.Any())
            {
                _snackbar.Show("Info", "Du musst erst Termine als 'Vorschlag' anlegen.", ControlAppearance.Info, null, TimeSpan.FromSeconds(3));
                return;
            }

            var praxis = GetPraxisSettings();
            int validHours = praxis.ProposalValidityHours > 0 ? praxis.ProposalValidityHours : 48;
            // One expiry value is written to every proposal and also printed in the email text, so
            // the stored deadline and the stated deadline match.
            var expiry = DateTime.Now.AddHours(validHours);

            foreach (var p in proposals)
            {
                p.ProposalExpiryDate = expiry;
                await _db.SaveAppointmentAsync(p);
            }

            // The signature is the first space-separated word of Inhaber; for example "X Y" gives
            // "X". A blank owner name falls back to a generic team signature.
            string praxisName = string.IsNullOrWhiteSpace(praxis.Inhaber) ? "Dein Praxisteam" : praxis.Inhaber.Split(' ')[0];
            string subject = $"Terminvorschläge für {patient.Vorname} - {praxis.PraxisName}";

            string anrede = patient.Briefanrede(praxis.StandardAnsprache);
            // The formal form is chosen if the salutation contains "Frau", "Herr" or "geehrte", or
            // if the practice default is "Sie". Otherwise the informal wording is used throughout.
            bool isSie = anrede.Contains("Frau") || anrede.Contains("Herr") || anrede.Contains("geehrte") || praxis.StandardAnsprache == "Sie";

            // Resolves to "Frau"/"Herr" plus surname, the bare surname when formal, or the first
            // name otherwise. It only takes effect if the salutation from Briefanrede contains the
            // {PatientAnsprache} placeholder, because no other appended line contains it.
            string varPatientAnrede = patient.Vorname;
            if (anrede.Contains("Frau")) varPatientAnrede = $"Frau {patient.Nachname}";
            else if (anrede.Contains("Herr")) varPatientAnrede = $"Herr {patient.Nachname}";
            else if (isSie) varPatientAnrede = patient.Nachname;

            var body = new StringBuilder();
            body.AppendLine(anrede);
            body.AppendLine();
            body.AppendLine(isSie ? "ich habe nach passenden Terminen geschaut und habe folgende Optionen für Sie reserviert:" : "ich habe nach passenden Terminen geschaut und habe folgende Optionen für dich reserviert:");
            body.AppendLine();

            for (int i = 0; i < proposals.Count; i++)
            {
                // Options are numbered from 1 in chronological order.
                body.AppendLine($"Option {i + 1}: {proposals[i].StartTime:dd.MM.yyyy} um {proposals[i].StartTime:HH:mm} Uhr");
            }

            body.AppendLine();
            body.AppendLine(isSie ? $"Bitte geben Sie mir bis zum {expiry:dd.MM.yyyy} um {expiry:HH:mm} Uhr kurz Bescheid, welcher Termin Ihnen am besten passt. Danach werden die Optionen wieder freigegeben." : $"Bitte gib mir bis zum {expiry:dd.MM.yyyy} um {expiry:HH:mm} Uhr kurz Bescheid, welcher Termin dir am besten passt. Danach werden die Optionen wieder freigegeben.");
            body.AppendLine();
            body.AppendLine("Viele Grüße,");
            body.AppendLine(praxisName);

            string previewBody = body.ToString().Replace("{PatientAnsprache}", varPatientAnrede);

            // The preview window is resolved from the service container and receives an empty
            // attachment list. ShowDialog blocks until the window is closed.
            var previewWin = App.Services.GetRequiredService<EmailPreviewWindow>();
            previewWin.LoadDraft(patient.Id, patient.Email, subject, previewBody, new List<string>());
            previewWin.ShowDialog();
        }

        [RelayCommand]
        private async Task AcceptProposalAsync(AppointmentDisplayModel? model)
        {
            // Only appointments still marked as proposals can be accepted.
            if (model == null || !model.Appointment.IsProposal) return;

            // Clearing both the flag and the expiry makes the appointment fixed, so expiry checks
            // no longer pick it up.
            model.Appointment.IsProposal = false;
            model.Appointment.ProposalExpiryDate = null;
            await _db.SaveAppointmentAsync(model.Appointment);

            var allApps = await _db.GetAppointmentsForPatientAsync(model.Appointment.PatientId);
            // Excludes the accepted appointment by Id and collects the patient's remaining
            // proposals, whether expired or not.
            var otherProposals = allApps.Where(a => a.IsProposal && a.Id != model.Appointment.Id).ToList();

            if (otherProposals.Any())
            {
                var result = AppDialog.Show($"Der Termin am {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} wurde fest in den Kalender eingetragen.\n\nEs gibt noch {otherProposals.Count} ungenutzte Vorschläge für diesen Patienten. Sollen diese Alternativen jetzt wieder freigegeben (gelöscht) werden?", "Weitere Vorschläge löschen?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    bool hasGoogleConnectionDel = GoogleCalendarService.HasActiveConnectionForCurrentUser();
                    foreach (var op in otherProposals)
                    {
                        if (hasGoogleConnectionDel && BelongsToCurrentUserExternalSync(op) && !string.IsNullOrEmpty(op.GoogleEventId))
                        {
                            // Uses the same Google rules as the expiry cleanup: the prefix is
                            // stripped and errors are ignored so the local delete proceeds.
                            try { await _googleCalendar.DeleteEventAsync(op.GoogleEventId.Replace("IMPORT_", "")); } catch { }
                        }
                        await _db.DeleteAppointmentAsync(op);
                    }
                }
            }

            // Runs whether or not the other proposals were deleted, so the accepted appointment's
            // new state is shown either way.
            await RefreshCalendarsAsync(false);
            _snackbar.Show("Erfolgreich", "Termin bestätigt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
        }

        [RelayCommand]
        private async Task CreateDokuFromAppointmentAsync(AppointmentDisplayModel? model)
        {
            // External and private appointments have no patient documentation, so they are
            // ignored. The patients view model is prepared before navigating so the page opens on
            // the new entry.
            if (model == null || model.IsExternal || model.IsPrivate) return;

            var patientsVm = App.Services.GetRequiredService<PatientsViewModel>();
            var navigationService = App.Services.GetRequiredService<INavigationService>();

            await patientsVm.PrepareDokuFromAppointmentAsync(model.Appointment.PatientId, model.Appointment.StartTime);
            navigationService.Navigate(typeof(PatientsPage));
        }

        [RelayCommand]
        private async Task NavigateToPatientAsync(AppointmentDisplayModel? model)
        {
            // Also needs a non-blank patient id, since the patient is opened directly by that id.
            if (model == null || model.IsExternal || model.IsPrivate || string.IsNullOrWhiteSpace(model.Appointment?.PatientId)) return;

            var patientsVm = App.Services.GetRequiredService<PatientsViewModel>();
            var navigationService = App.Services.GetRequiredService<INavigationService>();

            await patientsVm.OpenPatientDirectlyByIdAsync(model.Appointment.PatientId);
            navigationService.Navigate(typeof(PatientsPage));
        }

        [RelayCommand]
        private async Task CreateInvoiceFromAppointmentAsync(AppointmentDisplayModel? model)
        {
            // Weiche für Kurse
            if (model?.Appointment?.IsGroupCourse == true)
            {
                await OpenCourseParticipantsAsync(model);
                return;
            }

            // External, private and "PORTAL" appointments produce no invoice. An appointment
            // already billed only shows an info snackbar and stops.
            if (model == null || model.IsExternal || model.IsPrivate || model.Appointment.PatientId == "PORTAL") return;
            if (model.Appointment.IsAbgerechnet) { _snackbar.Show("Bereits abgerechnet", "Für diesen Termin wurde bereits eine Rechnung erstellt.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3)); return; }

            var invoicesVm = App.Services.GetRequiredService<InvoicesViewModel>();
            var navigationService = App.Services.GetRequiredService<INavigationService>();

            // The invoice view model is filled from the appointment before navigation, so the
            // invoices page opens with the draft ready.
            await invoicesVm.PrepareFromAppointmentAsync(model.Appointment);
            navigationService.Navigate(typeof(InvoicesPage));
        }
    }
}

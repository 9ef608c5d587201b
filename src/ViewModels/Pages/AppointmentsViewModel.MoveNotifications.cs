/*
 * Pushes edits of an appointment to its Google Calendar event, and prepares emails about a moved
 * or confirmed appointment. PushModifiedEventToGoogle runs under _cloudSyncLock and only updates
 * events that already exist. It takes the event id from GoogleEventId, with any IMPORT_ prefix
 * removed, or else from a [GSTAFF:...] tag in the notes. NotifyAppointmentMovedAsync asks the user
 * first, then either sends course emails or drafts a patient email.
 * SendAppointmentConfirmationAsync builds its text from custom templates or from built-in text.
 * Both patient paths generate an .ics file and open a modal EmailPreviewWindow through LoadDraft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui.Controls;
using System.Windows;
using PraxismanagerV2.Core;
using QuestPDF.Fluent;
using System.Text.RegularExpressions;
using System.ComponentModel.DataAnnotations;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        /// <summary>
        /// Updates an existing event and never creates one. Any exception is caught and ignored, so
        /// the caller sees no failure.
        /// </summary>
        private async Task PushModifiedEventToGoogle(AppointmentDisplayModel model, bool hasPatientMove, PatientEntity? patMove, string cleanNotesCopy)
    {
        // The lock is awaited before the try, so the finally only releases a lock this call
        // actually acquired.
        await _cloudSyncLock.WaitAsync(); 
        try
        {
            if (!string.IsNullOrEmpty(model.Appointment.GoogleEventId))
        {
            string targetCal = model.Appointment.GoogleCalendarId;
                // The "__NONE__" marker is passed to UpdateEventAsync as an empty calendar id.
                if (targetCal == "__NONE__") targetCal = "";
        
            // Wir unterscheiden zwischen Termin-Importen (IMPORT_) und Patienten-Terminen
            if (model.Appointment.GoogleEventId.StartsWith("IMPORT_") && !hasPatientMove) 
            {
                // Substring(7) drops the 7-character "IMPORT_" prefix, so "IMPORT_abc" becomes
                // "abc". Title and notes are sent unchanged.
                string realId = model.Appointment.GoogleEventId.Substring(7);
                // WICHTIG: Hier Annotation-Editor NICHT einbeziehen, damit der Text im Google-Kalender 1:1 identisch bleibt!
                await _googleCalendar.UpdateEventAsync(realId, model.Appointment.StartTime, model.Appointment.EndTime, model.Appointment.Titel, cleanNotesCopy, targetCal);
            }
            else
            {
                // This branch also handles imported events whose patient was moved, so the prefix
                // is stripped here too.
                string realId = model.Appointment.GoogleEventId.StartsWith("IMPORT_") ? model.Appointment.GoogleEventId.Substring(7) : model.Appointment.GoogleEventId;
                bool isAnonMode = IsGoogleAnonymized();

                // Wenn ein Patiententermin verschoben wird, nutzen wir die personalisierten Helfer-Funktionen!
                string updTitle = hasPatientMove ? BuildPatientGoogleTitle(model.Appointment, patMove, isAnonMode) : (model.Appointment.IsProposal ? "[Vorschlag] " + model.Appointment.Titel : model.Appointment.Titel);
                // With a patient move, both title and description come from the patient helpers,
                // which get the anonymization flag. Otherwise the plain title is used, with
                // "[Vorschlag] " in front for proposals, and the cleaned notes become the
                // description.
                string updDesc = hasPatientMove ? BuildPatientGoogleDescription(model.Appointment, patMove, cleanNotesCopy, isAnonMode) : cleanNotesCopy;

                await _googleCalendar.UpdateEventAsync(realId, model.Appointment.StartTime, model.Appointment.EndTime, updTitle, updDesc, targetCal);
            }
        }
        else
        {
            // --- NEU: FALLBACK FÜR SICHTBARE CALCHECK-TERMINE OHNE GOOGLE-ID ---
            var match = System.Text.RegularExpressions.Regex.Match(model.Appointment.Notizen ?? "", @"\[GSTAFF:([^\]]+)\]");
            // The event id is the first [GSTAFF:...] tag in the notes, so "[GSTAFF:xyz]" targets
            // event "xyz". Without a tag, nothing is sent.
            if (match.Success)
            {
                string targetCal = model.Appointment.GoogleCalendarId;
                if (targetCal == "__NONE__") targetCal = "";

                bool isAnonMode = IsGoogleAnonymized();
                // The patient is looked up only in the loaded Patients collection. It may be null
                // and is passed to the builders as is.
                var p = Patients.FirstOrDefault(pat => pat.Id == model.Appointment.PatientId);
                // Anonymization is handled here: a generic title and an empty description. The
                // builders are therefore called with false.
                string updTitle = isAnonMode ? $"Praxis-Termin: {model.Appointment.Titel}" : BuildPatientGoogleTitle(model.Appointment, p, false);
                string updDesc = isAnonMode ? "" : BuildPatientGoogleDescription(model.Appointment, p, cleanNotesCopy, false);

                await _googleCalendar.UpdateEventAsync(match.Groups[1].Value, model.Appointment.StartTime, model.Appointment.EndTime, updTitle, updDesc, targetCal);
            }
        }
    }
    catch { }
    finally { _cloudSyncLock.Release(); }
    }

        // Nach dem Verschieben eines Termins: Teilnehmer bzw. Patient per E-Mail informieren
        private async Task NotifyAppointmentMovedAsync(AppointmentEntity appt, DateTime oldStart)
        {
            try
            {
                // Stops for proposals, an unset old start, or a start that did not change. All
                // exceptions in this method are swallowed.
                if (appt == null || appt.IsProposal || oldStart == default(DateTime) || oldStart == appt.StartTime) return;

                if (appt.IsGroupCourse)
                {
                    // For a single recipient, its fourth tuple item is shown in the dialog text.
                    var recipients = await ResolveActiveCourseRecipientsAsync(appt.Id);
                    if (recipients.Count == 0) return;

                    // One recipient gives "dem eingetragenen Teilnehmer (…)". Three give "den 3
                    // eingetragenen Teilnehmern".
                    string recipientText = recipients.Count == 1
                        ? "dem eingetragenen Teilnehmer (" + recipients[0].Item4 + ")"
                        : $"den {recipients.Count} eingetragenen Teilnehmern";

                    var courseAnswer = AppDialog.Show(
                        $"Der Kurs „{appt.Titel}“ wurde von {oldStart:dd.MM.yyyy HH:mm} auf {appt.StartTime:dd.MM.yyyy HH:mm} Uhr verschoben.\n\nMöchtest du {recipientText} die Terminänderung per E-Mail mitteilen?",
                        "Terminänderung an Teilnehmer senden",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);

                    if (courseAnswer == System.Windows.MessageBoxResult.Yes)
                    {
                        await SendCourseRescheduleEmailsAsync(appt, oldStart, recipients);
                    }
                    // Courses always return here, whatever the answer, so the patient path below
                    // never runs for them.
                    return;
                }

                // The id "PORTAL" is skipped before any database lookup.
                if (string.IsNullOrEmpty(appt.PatientId) || appt.PatientId == "PORTAL") return;

                var patient = await _db.GetPatientAsync(appt.PatientId);
                if (patient == null || string.IsNullOrWhiteSpace(patient.Email)) return;

                var answer = AppDialog.Show(
                    $"Der Termin wurde von {oldStart:dd.MM.yyyy HH:mm} auf {appt.StartTime:dd.MM.yyyy HH:mm} Uhr verschoben.\n\nMöchtest du {patient.Vorname} {patient.Nachname} eine Änderungs-Bestätigung per E-Mail senden?",
                    "Änderungs-Bestätigung",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (answer != System.Windows.MessageBoxResult.Yes) return;

                var settings = GetPraxisSettings();
                string salutation = patient.Briefanrede(settings.StandardAnsprache);
                // The formal "Sie" text is chosen if the salutation contains Frau, Herr or
                // geehrte, or if the standard address setting is "Sie". A salutation like "Hallo
                // Anna," with the "Du" setting gives the informal text.
                bool isFormal = salutation.Contains("Frau") || salutation.Contains("Herr") || salutation.Contains("geehrte") || settings.StandardAnsprache == "Sie";
                // Falls back to the practice name when no owner is set.
                string sender = string.IsNullOrWhiteSpace(settings.Inhaber) ? settings.PraxisName : settings.Inhaber;

                string subject = "Terminänderung: " + appt.Titel;
                // Shows old and new start dates and times. The end time is not mentioned.
                string changeText = $"Bisher: {oldStart:dd.MM.yyyy} um {oldStart:HH:mm} Uhr\nNeu: {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr";
                string body = isFormal
                    ? $"{salutation}\n\nIhr Termin wurde verschoben:\n\nWas: {appt.Titel}\n{changeText}\n\nIm Anhang finden Sie die aktualisierte Kalenderdatei (.ics) für Ihr Smartphone.\n\nViele Grüße,\n{sender}"
                    : $"{salutation}\n\ndein Termin wurde verschoben:\n\nWas: {appt.Titel}\n{changeText}\n\nIm Anhang findest du die aktualisierte Kalenderdatei (.ics) für dein Smartphone.\n\nViele Grüße,\n{sender}";

                // The .ics path is the only attachment. ShowDialog blocks until the preview
                // closes, and any sending happens inside that window.
                string icsPath = GenerateIcsFile(appt, settings);
                var preview = App.Services.GetRequiredService<EmailPreviewWindow>();
                preview.LoadDraft(appt.PatientId, patient.Email, subject, body, new List<string> { icsPath }, PraxismanagerV2.Core.AppointmentBuffers.CleanDisplayNotes(appt.Notizen), null);
                preview.ShowDialog();
            }
            catch { }
        }

        // Terminbestätigung per E-Mail (mit Kalenderdatei) vorbereiten
        [RelayCommand]
        private async Task SendAppointmentConfirmationAsync(AppointmentDisplayModel model)
        {
            // Private appointments and appointments without an email address are skipped, so no
            // dialog opens.
            if (model == null || model.IsPrivate || string.IsNullOrEmpty(model.PatientEmail)) return;

            var patient = await _db.GetPatientAsync(model.Appointment.PatientId);
            if (patient == null) return;

            var settings = GetPraxisSettings();
            string salutation = patient.Briefanrede(settings.StandardAnsprache);
            bool isFormal = salutation.Contains("Frau") || salutation.Contains("Herr") || salutation.Contains("geehrte") || settings.StandardAnsprache == "Sie";

            string address = patient.Vorname;
            // The address becomes "Frau Nachname", "Herr Nachname", or just the surname when
            // formal. Otherwise it is the first name. Only {PatientAnsprache} uses it.
            if (salutation.Contains("Frau")) address = "Frau " + patient.Nachname;
            else if (salutation.Contains("Herr")) address = "Herr " + patient.Nachname;
            else if (isFormal) address = patient.Nachname;

            var appt = model.Appointment;
            string dateText = appt.StartTime.ToString("dd.MM.yyyy");
            string subject;
            string body;

            // The subject and body template are picked by formality. Blank settings fall back to
            // the short default texts.
            if (settings.UseCustomEmailTemplates)
            {
                if (isFormal)
                {
                    subject = string.IsNullOrWhiteSpace(settings.MailSubjectBestaetigungSie) ? "Ihre Terminbestätigung" : settings.MailSubjectBestaetigungSie;
                    body = string.IsNullOrWhiteSpace(settings.MailBodyBestaetigungSie) ? "{Anrede}\n\nhiermit bestätige ich Ihren Termin.\n\nMit freundlichen Grüßen" : settings.MailBodyBestaetigungSie;
                }
                else
                {
                    subject = string.IsNullOrWhiteSpace(settings.MailSubjectBestaetigungDu) ? "Deine Terminbestätigung" : settings.MailSubjectBestaetigungDu;
                    body = string.IsNullOrWhiteSpace(settings.MailBodyBestaetigungDu) ? "{Anrede}\n\nhiermit bestätige ich deinen Termin.\n\nViele Grüße" : settings.MailBodyBestaetigungDu;
                }

                // Each placeholder is replaced everywhere it occurs. For example, {TerminZeit}
                // becomes the start time as HH:mm.
                body = body.Replace("{Anrede}", salutation)
                           .Replace("{PatientAnsprache}", address)
                           .Replace("{PatientVorname}", patient.Vorname)
                           .Replace("{PatientNachname}", patient.Nachname)
                           .Replace("{Praxisname}", settings.PraxisName)
                           .Replace("{Inhaber}", settings.Inhaber)
                           .Replace("{TerminTitel}", appt.Titel)
                           .Replace("{TerminDatum}", dateText)
                           .Replace("{TerminZeit}", appt.StartTime.ToString("HH:mm"));

                // Termindetails ergänzen, falls die Vorlage kein Datum enthält
                if (!body.Contains(dateText))
                {
                    // The details are inserted before every occurrence of the first closing phrase
                    // found. If neither phrase is present, they are appended at the end.
                    string details = $"TERMIN-DETAILS:\nWas: {appt.Titel}\nWann: {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr\n\nIm Anhang finden Sie eine Kalenderdatei (.ics) für Ihr Smartphone.";
                    if (body.Contains("Mit freundlichen Grüßen"))
                        body = body.Replace("Mit freundlichen Grüßen", details + "\n\nMit freundlichen Grüßen");
                    else if (body.Contains("Viele Grüße"))
                        body = body.Replace("Viele Grüße", details + "\n\nViele Grüße");
                    else
                        body = body + "\n\n" + details;
                }
            }
            else
            {
                // The built-in text signs with the owner, or with the practice name when the owner
                // is blank.
                string sender = string.IsNullOrWhiteSpace(settings.Inhaber) ? settings.PraxisName : settings.Inhaber;
                subject = "Terminbestätigung: " + appt.Titel;
                body = isFormal
                    ? $"{salutation}\n\nhiermit bestätige ich Ihren Termin:\n\nWas: {appt.Titel}\nWann: {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr\n\nIm Anhang finden Sie eine Kalenderdatei (.ics) für Ihr Smartphone.\n\nViele Grüße,\n{sender}"
                    : $"{salutation}\n\nhiermit bestätige ich deinen Termin:\n\nWas: {appt.Titel}\nWann: {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr\n\nIm Anhang findest du eine Kalenderdatei (.ics) für dein Smartphone.\n\nViele Grüße,\n{sender}";
            }

            // The draft goes to model.PatientEmail, not to the email stored on the patient record.
            string icsPath = GenerateIcsFile(appt, settings);
            var preview = App.Services.GetRequiredService<EmailPreviewWindow>();
            preview.LoadDraft(appt.PatientId, model.PatientEmail, subject, body, new List<string> { icsPath }, PraxismanagerV2.Core.AppointmentBuffers.CleanDisplayNotes(appt.Notizen), null);
            preview.ShowDialog();
        }
    }
}

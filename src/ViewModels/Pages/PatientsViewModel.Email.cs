/*
 * Builds an appointment-reminder email for the selected patient and opens it in the email preview
 * window as an editable draft. After the consent check it derives a salutation and a formal or
 * informal tone from the patient's letter salutation. It then fills subject and body either from
 * the practice's custom templates, by placeholder replacement, or from fixed built-in text. An ICS
 * invitation is generated and attached. The window is shown modally, and the patient's data is
 * reloaded afterwards without being awaited.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel
    {
        /// <summary>
        /// Opens the email preview/draft window to notify the patient about a scheduled appointment.
        /// </summary>
        [RelayCommand]
        private async Task NotifyPatientAppointment(PatientAppointmentDisplayModel model)
        {
            // Nothing is sent without a selected patient and an appointment. A null model is
            // caught by the null-conditional access.
            if (SelectedPatient == null || model?.Appointment == null) return;

            // Pop-up consent verification for email transmission without valid consent
            if (!await CheckEmailConsentAsync()) return;

            var settings = GetPraxisSettings();

            // Patient Anrede & Ansprache formatting using centralized Briefanrede logic
            string brief = SelectedPatient.Briefanrede(settings.StandardAnsprache);
            // The formal "Sie" tone is chosen when the letter salutation contains "Frau", "Herr"
            // or "geehrte", or when the practice default is "Sie". For example, a salutation
            // beginning "Sehr geehrte Frau" gives sie = true, even if the default is "Du".
            bool sie = brief.Contains("Frau") || brief.Contains("Herr") || brief.Contains("geehrte") || settings.StandardAnsprache == "Sie";

            // The form of address used for {PatientAnsprache} defaults to the first name. It
            // becomes "Frau/Herr <surname>" when that word appears in the salutation, or the bare
            // surname for a formal tone without either word. "Frau" is checked first, so it wins
            // if both appear.
            string patAnsprache = SelectedPatient.Vorname;
            if (brief.Contains("Frau")) patAnsprache = $"Frau {SelectedPatient.Nachname}";
            else if (brief.Contains("Herr")) patAnsprache = $"Herr {SelectedPatient.Nachname}";
            else if (sie) patAnsprache = SelectedPatient.Nachname;

            string subject;
            string body;

            // In custom-template mode, a blank subject or body setting falls back to a built-in
            // default for the chosen tone. Template text therefore always exists before the
            // placeholders are replaced.
            if (settings.UseCustomEmailTemplates)
            {
                // Subject logic with placeholders matching registration reminder style
                subject = sie
                    ? (string.IsNullOrWhiteSpace(settings.MailSubjectErinnerungSie) ? "Erinnerung an Ihren Termin" : settings.MailSubjectErinnerungSie)
                    : (string.IsNullOrWhiteSpace(settings.MailSubjectErinnerungDu) ? "Erinnerung an deinen Termin" : settings.MailSubjectErinnerungDu);

                body = sie
                    ? (string.IsNullOrWhiteSpace(settings.MailBodyErinnerungSie) ? "{Anrede}\n\nich möchte Sie an Ihren anstehenden Termin erinnern.\n\nMit freundlichen Grüßen" : settings.MailBodyErinnerungSie)
                    : (string.IsNullOrWhiteSpace(settings.MailBodyErinnerungDu) ? "{Anrede}\n\nich möchte dich an deinen anstehenden Termin erinnern.\n\nViele Grüße" : settings.MailBodyErinnerungDu);

                // Placeholders are replaced literally and case-sensitively. Any placeholder not
                // listed here stays in the text unchanged.
                subject = subject.Replace("{Anrede}", brief).Replace("{PatientAnsprache}", patAnsprache).Replace("{PatientVorname}", SelectedPatient.Vorname).Replace("{PatientNachname}", SelectedPatient.Nachname);
                subject = subject.Replace("{Praxisname}", settings.PraxisName).Replace("{Inhaber}", settings.Inhaber);

                body = body.Replace("{Anrede}", brief).Replace("{PatientAnsprache}", patAnsprache).Replace("{PatientVorname}", SelectedPatient.Vorname).Replace("{PatientNachname}", SelectedPatient.Nachname);
                body = body.Replace("{Praxisname}", settings.PraxisName).Replace("{Inhaber}", settings.Inhaber);
                // Appointment placeholders exist only in the body and use German date and time
                // formats, e.g. 24.12.2025 and 09:30.
                body = body.Replace("{TerminTitel}", model.Appointment.Titel)
                           .Replace("{TerminDatum}", model.Appointment.StartTime.ToString("dd.MM.yyyy"))
                           .Replace("{TerminZeit}", model.Appointment.StartTime.ToString("HH:mm"));

                // Append appointment details reliably if placeholders are missing from the custom body
                if (!body.Contains(model.Appointment.StartTime.ToString("dd.MM.yyyy")))
                {
                    // The details block is added only when the formatted date is absent from the
                    // body. It goes in front of the closing greeting if one is found, otherwise at
                    // the end. string.Replace inserts it before every occurrence of that greeting.
                    string details = $"TERMIN-DETAILS:\nWas: {model.Appointment.Titel}\nWann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr";
                    if (body.Contains("Mit freundlichen Grüßen"))
                        body = body.Replace("Mit freundlichen Grüßen", $"{details}\n\nMit freundlichen Grüßen");
                    else if (body.Contains("Viele Grüße"))
                        body = body.Replace("Viele Grüße", $"{details}\n\nViele Grüße");
                    else
                        body = body + "\n\n" + details;
                }
            }
            else
            {
                // The signature uses the owner's name and falls back to the practice name when the
                // owner is blank.
                string eigentherapeut = string.IsNullOrWhiteSpace(settings.Inhaber) ? settings.PraxisName : settings.Inhaber;
                subject = "Termin-Erinnerung";
                body = sie
                    ? $"{brief}\n\ndies ist eine kurze Erinnerung an Ihren anstehenden Termin:\n\n" +
                      $"Was: {model.Appointment.Titel}\n" +
                      $"Wann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\n" +
                      $"Ich freue mich auf Sie!\n\nViele Grüße,\n{eigentherapeut}"
                    : $"{brief}\n\ndies ist eine kurze Erinnerung an unseren anstehenden Termin:\n\n" +
                      $"Was: {model.Appointment.Titel}\n" +
                      $"Wann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\n" +
                      $"Ich freue mich auf dich!\n\nViele Grüße,\n{eigentherapeut}";
            }

            // Generate ICS invite attachment
            string icsPath = GenerateIcsFile(model.Appointment, settings);

            // Init draft window with existing draft (if any)
            var win = App.Services.GetRequiredService<EmailPreviewWindow>();
            // The draft receives the patient id and address, subject, body, the ICS file as the
            // only attachment, and the appointment notes.
            win.LoadDraft(SelectedPatient.Id, SelectedPatient.Email, subject, body, new List<string> { icsPath }, model.Appointment.Notizen, null);
            // ShowDialog blocks until the window closes, so the reload below sees whatever was
            // sent or saved as a draft.
            win.ShowDialog();

            // Refresh patient data after sending / saving draft
            _ = LoadPatientDataAsync(SelectedPatient.Id);
        }
    }
}

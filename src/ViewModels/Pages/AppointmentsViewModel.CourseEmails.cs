/*
 * Sends German e-mails to course participants when a course appointment is cancelled or moved, and
 * reports the outcome in snackbar messages. Both senders read the practice settings once and
 * resolve the e-mail service from App.Services. They use BuildCourseParticipantGreeting to choose
 * between formal "Sie" and informal "du" wording. Each recipient is handled in its own try block,
 * so one failed send does not stop the rest. Cancellation can attach a participant-specific
 * cancellation invoice PDF, while rescheduling attaches one shared .ics file built before the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;

using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        /// <summary>
        /// Used by both senders to show a success summary and the first error message; being
        /// readonly, it can only be assigned in a constructor or initializer.
        /// </summary>
        private readonly ISnackbarService _snackbar;

        /// <summary>
        /// Returns the full greeting line (Anrede), whether formal wording applies (IsSie), and the
        /// short form of address (NamePart). A known patient takes precedence over the display
        /// name.
        /// </summary>
        private static (string Anrede, bool IsSie, string NamePart) BuildCourseParticipantGreeting(PatientEntity? patient, string? displayName, PracticeSettingsModel praxis)
        {
            if (patient != null)
            {
                var briefAnrede = patient.Briefanrede(praxis.StandardAnsprache);
                // Formal wording is chosen if the letter salutation contains "Frau", "Herr" or
                // "geehrte", or if the practice default is "Sie". So a gendered salutation forces
                // "Sie" even when the default is informal.
                var isSiePatient = briefAnrede.Contains("Frau") || briefAnrede.Contains("Herr") || briefAnrede.Contains("geehrte") || praxis.StandardAnsprache == "Sie";
                var ansprache = patient.Vorname;
                // Defaults to the first name. "Frau" is tested before "Herr", so a salutation
                // containing both yields "Frau" plus the last name. Formal salutations without
                // either word fall back to the bare last name.
                if (briefAnrede.Contains("Frau")) ansprache = $"Frau {patient.Nachname}";
                else if (briefAnrede.Contains("Herr")) ansprache = $"Herr {patient.Nachname}";
                else if (isSiePatient) ansprache = patient.Nachname;
                return (briefAnrede, isSiePatient, ansprache);
            }

            // Empty parts are dropped, so repeated spaces are harmless. For "X Y Z", the first
            // name is "X" and the last name is "Y Z". A one-word name leaves the last name empty.
            var parts = (displayName ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var firstName = parts.Length > 0 ? parts[0] : string.Empty;
            var lastName = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : string.Empty;

            if (praxis.StandardAnsprache == "Sie")
            {
                // The formal greeting uses the whole display name as given. The short form falls
                // back to that display name, which may be null, when no last name could be split
                // off.
                var anrede = !string.IsNullOrWhiteSpace(displayName) ? $"Guten Tag {displayName}," : "Guten Tag,";
                var ansprache = !string.IsNullOrWhiteSpace(lastName) ? lastName : displayName;
                return (anrede, true, ansprache);
            }

            // With an empty or blank display name the greeting becomes just "Hallo," and the short
            // form is an empty string.
            var anredeDu = !string.IsNullOrWhiteSpace(firstName) ? $"Hallo {firstName}," : "Hallo,";
            return (anredeDu, false, firstName);
        }

        /// <summary>
        /// The optional map is keyed by participant Id. When a participant has an entry, their mail
        /// carries a cancellation invoice that reverses their original invoice.
        /// </summary>
        private async Task SendCourseCancellationEmailsAsync(
            AppointmentEntity appt,
            List<(AppointmentParticipantEntity Participant, PatientEntity? Patient, string Email, string DisplayName)> recipients,
            Dictionary<string, (InvoiceEntity Invoice, List<InvoiceItemEntity> Items, string OriginalInvoiceNumber, PatientEntity? Patient)>? stornoByParticipantId = null)
        {
            // Null or empty input returns before any settings are read, so no snackbar appears
            // either.
            if (appt == null || recipients == null || recipients.Count == 0) return;

            var praxis = GetPraxisSettings();
            // The signature prefers the owner's name and falls back to the practice name when it
            // is blank.
            var shortName = string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.PraxisName : praxis.Inhaber;
            var cleanTitle = string.IsNullOrWhiteSpace(appt.Titel) ? "Kurs / Workshop" : appt.Titel.Trim();
            var baseSubject = $"Kursabsage: {cleanTitle} - {praxis.PraxisName}";

            var emailService = App.Services.GetRequiredService<IEmailService>();
            var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();

            int sent = 0;
            string? firstError = null;

            foreach (var r in recipients)
            {
                try
                {
                    var (anrede, isSie, ansprache) = BuildCourseParticipantGreeting(r.Patient, r.DisplayName, praxis);
                    var attachments = new List<string>();
                    var stornoHint = "";
                    var subject = baseSubject;

                    // An invoice is attached only when the map has this participant and the entry
                    // has a patient, because PDF generation needs that patient.
                    if (stornoByParticipantId != null &&
                        stornoByParticipantId.TryGetValue(r.Participant.Id, out var stornoInfo) &&
                        stornoInfo.Patient != null)
                    {
                        // Each recipient gets a fresh GUID-named folder, so PDFs with identical
                        // invoice numbers never overwrite each other.
                        var tempFolder = Path.Combine(Path.GetTempPath(), "SolreToCourseStorno_" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(tempFolder);
                        var stornoPdfPath = Path.Combine(tempFolder, $"Stornorechnung_{stornoInfo.Invoice.RechnungsNummer}.pdf");
                        await pdfService.GeneratePdfFromDataAsync(stornoInfo.Invoice, stornoInfo.Patient, stornoInfo.Items, stornoPdfPath, false, false);
                        // Only when the PDF actually exists are the attachment, the extended
                        // subject and the hint sentence added. Otherwise the participant receives
                        // the plain cancellation text.
                        if (File.Exists(stornoPdfPath))
                        {
                            attachments.Add(stornoPdfPath);
                            subject = $"Kursabsage & Stornorechnung {stornoInfo.Invoice.RechnungsNummer}: {cleanTitle} - {praxis.PraxisName}";
                            stornoHint = isSie
                                ? $"\n\nIm Anhang erhalten Sie die zugehörige Stornorechnung {stornoInfo.Invoice.RechnungsNummer} zur Aufhebung der Rechnung {stornoInfo.OriginalInvoiceNumber}."
                                : $"\n\nIm Anhang erhältst du die zugehörige Stornorechnung {stornoInfo.Invoice.RechnungsNummer} zur Aufhebung der Rechnung {stornoInfo.OriginalInvoiceNumber}.";
                        }
                    }

                    var body = isSie
                        ? $"{anrede}\n\nhiermit informieren wir Sie darüber, dass der Kurs „{cleanTitle}“ am {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr leider abgesagt bzw. storniert wurde.{stornoHint}\n\nSollten Sie Fragen haben, melden Sie sich gerne bei uns.\n\nViele Grüße,\n{shortName}"
                        : $"{anrede}\n\nhiermit informieren wir dich darüber, dass der Kurs „{cleanTitle}“ am {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr leider abgesagt bzw. storniert wurde.{stornoHint}\n\nSolltest du Fragen haben, melde dich gerne bei uns.\n\nViele Grüße,\n{shortName}";
                    // The token can only come from the greeting, for example a salutation returned
                    // by Briefanrede. A null short form replaces it with nothing.
                    body = body.Replace("{PatientAnsprache}", ansprache ?? string.Empty);

                    // The counter rises only after the send completes without throwing. An
                    // exception from PDF generation or sending skips this participant.
                    await emailService.SendEmailAsync(r.Email, subject, body, attachments);
                    sent++;
                }
                catch (Exception ex)
                {
                    // Only the first failure message is kept for display; later ones are
                    // discarded.
                    if (firstError == null) firstError = ex.Message;
                }
            }

            // The message uses the singular for exactly one recipient, e.g. "1 Teilnehmer wurde…",
            // and the plural otherwise, e.g. "3 Teilnehmer wurden…".
            if (sent > 0)
            {
                _snackbar.Show(
                    "Stornierung versendet",
                    sent == 1 ? "1 Teilnehmer wurde per E-Mail über die Kursabsage informiert." : $"{sent} Teilnehmer wurden per E-Mail über die Kursabsage informiert.",
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14),
                    TimeSpan.FromSeconds(4));
            }

            // The error snackbar can appear alongside the success snackbar when some mails were
            // sent and others failed.
            if (firstError != null && sent < recipients.Count)
            {
                _snackbar.Show("E-Mail-Fehler", firstError, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// The old start time is used only in the "Bisher" line. Every other date and time comes
        /// from the already updated appointment.
        /// </summary>
        private async Task SendCourseRescheduleEmailsAsync(AppointmentEntity appt, DateTime oldStart, List<(AppointmentParticipantEntity Participant, PatientEntity? Patient, string Email, string DisplayName)> recipients)
        {
            if (appt == null || recipients == null || recipients.Count == 0) return;

            var praxis = GetPraxisSettings();
            var absenderName = string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.PraxisName : praxis.Inhaber;
            var cleanTitle = string.IsNullOrWhiteSpace(appt.Titel) ? "Kurs / Workshop" : appt.Titel.Trim();
            var subject = "Terminänderung: " + cleanTitle;
            // Produces two lines: "Bisher: dd.MM.yyyy um HH:mm Uhr" and "Neu: dd.MM.yyyy um HH:mm
            // – HH:mm Uhr". The new end time appears only in the second line.
            var details = $"Bisher: {oldStart:dd.MM.yyyy} um {oldStart:HH:mm} Uhr\nNeu: {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} – {appt.EndTime:HH:mm} Uhr";

            // Built once, before the loop and outside any try block. An exception here leaves the
            // method before any mail is sent and before any snackbar is shown.
            var icsPath = GenerateIcsFile(appt, praxis);

            var emailService = App.Services.GetRequiredService<IEmailService>();
            int sent = 0;
            string? firstError = null;

            foreach (var r in recipients)
            {
                try
                {
                    var (anrede, isSie, ansprache) = BuildCourseParticipantGreeting(r.Patient, r.DisplayName, praxis);

                    var body = isSie
                        ? $"{anrede}\n\nder Termin für den Kurs „{cleanTitle}“ hat sich geändert:\n\nWas: {cleanTitle}\n{details}\n\nIm Anhang finden Sie die aktualisierte Kalenderdatei (.ics) für Ihr Smartphone.\n\nViele Grüße,\n{absenderName}"
                        : $"{anrede}\n\nder Termin für den Kurs „{cleanTitle}“ hat sich geändert:\n\nWas: {cleanTitle}\n{details}\n\nIm Anhang findest du die aktualisierte Kalenderdatei (.ics) für dein Smartphone.\n\nViele Grüße,\n{absenderName}";
                    body = body.Replace("{PatientAnsprache}", ansprache ?? string.Empty);

                    // Every recipient receives the same calendar file path as their single
                    // attachment.
                    await emailService.SendEmailAsync(r.Email, subject, body, new List<string> { icsPath });
                    sent++;
                }
                catch (Exception ex)
                {
                    if (firstError == null) firstError = ex.Message;
                }
            }

            // Uses the same singular and plural counting as the cancellation summary.
            if (sent > 0)
            {
                _snackbar.Show(
                    "Terminänderung versendet",
                    sent == 1 ? "1 Teilnehmer wurde per E-Mail über die Terminänderung informiert." : $"{sent} Teilnehmer wurden per E-Mail über die Terminänderung informiert.",
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14),
                    TimeSpan.FromSeconds(4));
            }

            // Reports only the first captured error, even when several recipients failed.
            if (firstError != null && sent < recipients.Count)
            {
                _snackbar.Show("E-Mail-Fehler", firstError, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14), TimeSpan.FromSeconds(5));
            }
        }
    }
}

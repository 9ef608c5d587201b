/*
 * Builds and opens outgoing email drafts for the selected patient: an appointment confirmation
 * with a calendar file, a request to sign contracts remotely by link, and an invoice with its PDF
 * and, for B2B invoices, an XRechnung XML. Each command reads the practice settings through
 * GetPraxisSettings and assembles the subject, body and attachment paths. The confirmation and
 * invoice commands pass these to EmailPreviewWindow.LoadDraft, show the window modally and then
 * reload the patient data. The contract command hands its links to OpenContractEmail instead. The
 * confirmation and invoice commands first require CheckEmailConsentAsync, while the contract
 * command requires CanSaveData, the licensed feature and at least one template. The file also
 * holds plain display models for the companion adherence and symptom views.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Helpers;
using System.Net.Mail;
using QuestPDF.Helpers;
using System.Windows;
using System.Text.Json;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Services;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Views.Windows;
using Ical.Net.DataTypes;
using Ical.Net;
using Ical.Net.Serialization;
using System.Threading.Tasks;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    #region Commands & Methoden

    /// <summary>
    /// Generates SendTermineBestaetigungCommand. It returns silently when no patient or appointment
    /// is given, or when the consent check fails.
    /// </summary>
    [RelayCommand]
    private async Task SendTermineBestaetigung(PatientAppointmentDisplayModel model)
    {
        // Prüfung: Wurde ein Patient ausgewählt?
        if (SelectedPatient == null || model?.Appointment == null) return;

        // DSGVO Check
        if (!await CheckEmailConsentAsync()) return;

        // The settings decide the salutation style, the template choice and the signature, so they
        // are read before any text is built.
        var settings = GetPraxisSettings();

        // ==========================================
        // ANREDE & PERSONALISIERUNG
        // ==========================================
        var briefAnrede = SelectedPatient.Briefanrede(settings.StandardAnsprache);
        // Formality is detected by case-sensitive substring checks on the salutation. A salutation
        // such as "Hallo <Vorname>" stays informal unless StandardAnsprache is exactly "Sie".
        bool istFormell = briefAnrede.Contains("Frau") || briefAnrede.Contains("Herr") || briefAnrede.Contains("geehrte") || settings.StandardAnsprache == "Sie";

        // The address form defaults to the first name. A salutation containing "Frau" or "Herr"
        // yields that word plus the last name. Any other formal case uses the bare last name.
        string patientAnsprache = SelectedPatient.Vorname;
        if (briefAnrede.Contains("Frau")) patientAnsprache = $"Frau {SelectedPatient.Nachname}";
        else if (briefAnrede.Contains("Herr")) patientAnsprache = $"Herr {SelectedPatient.Nachname}";
        else if (istFormell) patientAnsprache = SelectedPatient.Nachname;



        string subject;
        string body;

        // Custom templates pick the Sie or Du variant by istFormell. A subject or body that is
        // empty or whitespace falls back to the built-in default for that variant.
        if (settings.UseCustomEmailTemplates)
        {
            // 1. Passende Vorlage laden
            subject = istFormell
                ? (string.IsNullOrWhiteSpace(settings.MailSubjectBestaetigungSie) ? "Ihre Terminbestätigung" : settings.MailSubjectBestaetigungSie)
                : (string.IsNullOrWhiteSpace(settings.MailSubjectBestaetigungDu) ? "Deine Terminbestätigung" : settings.MailSubjectBestaetigungDu);

            // The default bodies end with "Mit freundlichen Grüßen" or "Viele Grüße", which the
            // insertion step below uses as anchors.
            body = istFormell
                ? (string.IsNullOrWhiteSpace(settings.MailBodyBestaetigungSie) ? "{Anrede}\n\nhiermit bestätige ich Ihren Termin.\n\nMit freundlichen Grüßen" : settings.MailBodyBestaetigungSie)
                : (string.IsNullOrWhiteSpace(settings.MailBodyBestaetigungDu) ? "{Anrede}\n\nhiermit bestätige ich deinen Termin.\n\nViele Grüße" : settings.MailBodyBestaetigungDu);

            // 2. Platzhalter ersetzen
            body = body.Replace("{Anrede}", briefAnrede)
                       .Replace("{PatientAnsprache}", patientAnsprache)
                       .Replace("{PatientVorname}", SelectedPatient.Vorname)
                       .Replace("{PatientNachname}", SelectedPatient.Nachname)
                       .Replace("{Praxisname}", settings.PraxisName)
                       .Replace("{Inhaber}", settings.Inhaber)
                       .Replace("{TerminTitel}", model.Appointment.Titel)
                       .Replace("{TerminDatum}", model.Appointment.StartTime.ToString("dd.MM.yyyy"))
                       .Replace("{TerminZeit}", model.Appointment.StartTime.ToString("HH:mm"));

            // 3. Sichere Einfügung, falls der letzte Block fehlt
            if (!body.Contains(model.Appointment.StartTime.ToString("dd.MM.yyyy")))
            {
                // This block runs only when the formatted date (dd.MM.yyyy) is absent from the
                // body after placeholder replacement, e.g. when a template never used
                // {TerminDatum}. The recipient still gets the title, date and time.
                string danInfo = $"TERMIN-DETAILS:\nWas: {model.Appointment.Titel}\nWann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\nIm Anhang finden Sie eine Kalenderdatei (.ics) für Ihr Smartphone.";

                // The details block is placed before the closing phrase so it stays above the
                // signature. String.Replace affects every occurrence of the phrase. With neither
                // phrase present, the block is appended at the end.
                if (body.Contains("Mit freundlichen Grüßen"))
                    body = body.Replace("Mit freundlichen Grüßen", danInfo + "\n\nMit freundlichen Grüßen");
                else if (body.Contains("Viele Grüße"))
                    body = body.Replace("Viele Grüße", danInfo + "\n\nViele Grüße");
                else
                    body += "\n\n" + danInfo;
            }
        }
        else
        {
            // FALLBACK: Hardcodierter Text, wenn keine Vorlagen aktiv sind
            string unterschrift = string.IsNullOrWhiteSpace(settings.Inhaber) ? settings.PraxisName : settings.Inhaber;
            // Without templates the subject carries the appointment title. The signature is the
            // owner, or the practice name when no owner is set.
            subject = $"Terminbestätigung: {model.Appointment.Titel}";

            // Both fixed variants contain the same details and differ only in the Sie or Du
            // wording.
            if (istFormell)
            {
                body = $"{briefAnrede}\n\n" +
                       "hiermit bestätige ich Ihren Termin:\n\n" +
                       $"Was: {model.Appointment.Titel}\n" +
                       $"Wann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\n" +
                       "Im Anhang finden Sie eine Kalenderdatei (.ics) für Ihr Smartphone.\n\n" +
                       $"Viele Grüße,\n{unterschrift}";
            }
            else
            {
                body = $"{briefAnrede}\n\n" +
                       "hiermit bestätige ich deinen Termin:\n\n" +
                       $"Was: {model.Appointment.Titel}\n" +
                       $"Wann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\n" +
                       "Im Anhang findest du eine Kalenderdatei (.ics) für dein Smartphone.\n\n" +
                       $"Viele Grüße,\n{unterschrift}";
            }
        }

        // 4. ICS-Datei für den Termin erzeugen
        string? icsTempFile = GenerateIcsFile(model.Appointment, settings);

        // Fenster öffnen
        var emailWindow = App.Services.GetRequiredService<EmailPreviewWindow>();
        // The ICS path returned by GenerateIcsFile is the only attachment, and the appointment
        // notes go along as an extra argument.
        emailWindow.LoadDraft(
            SelectedPatient.Id,
            SelectedPatient.Email,
            subject,
            body,
            new List<string> { icsTempFile },
            model.Appointment.Notizen,
            null
        );

        // ShowDialog blocks until the preview closes. The reload afterwards is discarded rather
        // than awaited, so the command finishes without waiting for it.
        emailWindow.ShowDialog();
        _ = LoadPatientDataAsync(SelectedPatient.Id);
    }

    /// <summary>
    /// Generates SendContractRequestCommand. The guards run in order: save permission, then patient
    /// selection, then licence, then templates, then the user's choice in the dialog.
    /// </summary>
    [RelayCommand]
    private async Task SendContractRequest()
    {
        if (!CanSaveData())
            return;

        if (SelectedPatient == null)
            return;

        // The patient is captured once, so the awaits below keep working on the same patient even
        // if SelectedPatient changes meanwhile.
        var patient = SelectedPatient;

        // Praxis-Einstellungen laden
        var settings = GetPraxisSettings();

        // Lizenz-Check: Remote-Unterschrift ist Premium-Feature
        if (!ContractRemoteService.IsFeatureAvailable(settings))
        {
            // Without the licensed feature the user gets only an info dialog and nothing is
            // created.
            AppDialog.Show(
                "Der Versand von Dokumenten per Link ist in Premium und Ultra enthalten.",
                "Premium-Funktion",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Template-Check: Wenn keine Vorlagen da sind, Hinweis zeigen
        if (AvailableTemplates.Count == 0)
        {
            // An empty template list stops the command before the selection dialog opens.
            AppDialog.Show(
                "Es sind noch keine Vorlagen angelegt. Du kannst sie in den Einstellungen unter „Verträge & Formulare“ erstellen.",
                "Keine Vorlagen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Optionen-Dialog öffnen
        var dlg = new ContractSendWindow(
            patient.DisplayName,
            AvailableTemplates,
            SelectedTemplate,
            buttonText: "Senden",
            header: null,
            offerAnamnese: ContractLinkSender.AnamneseAvailable(settings, _databaseService));

        // The command aborts when the dialog is cancelled, or when neither a template nor the
        // anamnesis was chosen.
        if (dlg.ShowDialog() != true || (dlg.SelectedTemplates.Count == 0 && !dlg.IncludeAnamnese))
            return;

        // Links erzeugen (ohne E-Mail-Fenster) – SelectedTemplates, nicht SelectedTemplate
        var (requests, errors) = await ContractLinkSender.CreateAsync(_databaseService, patient, dlg.SelectedTemplates, settings);

        // Anamnese-Link separat bauen
        string? anamneseLink = null;
        // The anamnesis link is built apart from the template links and is not part of requests.
        if (dlg.IncludeAnamnese)
        {
            anamneseLink = ContractLinkSender.BuildAnamneseLink(patient, settings);
            // In die Anamnese-Inbox aufnehmen, damit der Versand nachvollziehbar bleibt.
            try
            {
                // The pending entry is recorded only if the inbox view model can be resolved. Any
                // exception is swallowed so that sending continues.
                App.Services?.GetService<AnamneseInboxViewModel>()?.AddPendingRequest(
                    patient.Id,
                    $"{patient.Vorname} {patient.Nachname}".Trim(),
                    anamneseLink);
            }
            catch { /* Inbox bleibt optional */ }
        }

        // Partial failures are reported, but the command carries on with whatever links were
        // created.
        if (errors.Count > 0)
        {
            AppDialog.Show(
                $"Nicht alle Links konnten erstellt werden:\n{string.Join("\n", errors)}",
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // The command stops only when there is truly nothing to send: no contract request and no
        // anamnesis link.
        if (requests.Count == 0 && anamneseLink == null)
            return;

        // Events anhängen & BEVOR die Mail öffnet, Link-Service starten (Premium-Feature!)
        HookContractEvents();
        // The events are hooked and the link service started before the mail opens. Unlike the
        // other commands, the reload here is awaited before the draft is shown.
        App.Services?.GetService<ContractRemoteService>()?.Start();
        await LoadPatientDataAsync(patient.Id);

        // Mail öffnen
        OpenContractEmail(patient, requests, settings, anamneseLink);
    }

    /// <summary>
    /// Generates SendInvoiceCommand. It looks for an existing PDF first and creates one only when
    /// none is found.
    /// </summary>
    [RelayCommand]
    private async Task SendInvoiceAsync(PatientInvoiceDisplayModel model)
    {
        if (SelectedPatient == null || model == null) return;

        // DSGVO-Schutz beim Rechnungsversand
        if (!await CheckEmailConsentAsync()) return;

        // 2. Pfad der Rechnung
        string invoicesPath = SafeFile.GetWritableSubFolder("Rechnungen");
        // The lookup order is "{RechnungsNummer}_{Nachname}.pdf", then
        // "Rechnung_{RechnungsNummer}.pdf". For number R-1 and last name X the first candidate is
        // "R-1_X.pdf".
        string specificFilePath = Path.Combine(invoicesPath, $"{model.Invoice.RechnungsNummer}_{SelectedPatient.Nachname}.pdf");

        if (!File.Exists(specificFilePath))
            specificFilePath = Path.Combine(invoicesPath, $"Rechnung_{model.Invoice.RechnungsNummer}.pdf");

        // 3. PDF on-the-fly erstellen
        if (!File.Exists(specificFilePath))
        {
            try
            {
                // A generated PDF always takes the first naming pattern, so the path is reset from
                // the fallback name.
                specificFilePath = Path.Combine(invoicesPath, $"{model.Invoice.RechnungsNummer}_{SelectedPatient.Nachname}.pdf");
                var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);

                await _pdfService.GeneratePdfFromDataAsync(model.Invoice, SelectedPatient, items, specificFilePath, false);
            }
            catch (IOException)
            {
                // An IOException is shown as a five-second snackbar and stops the command before
                // any mail opens.
                _snackbarService.Show("Fehler", "Das PDF ist in einem anderen Programm geöffnet und blockiert. Bitte schließen.",
                    ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle16), TimeSpan.FromSeconds(5));
                return;
            }
            catch (Exception ex)
            {
                // Any other generation error is shown in a dialog and also ends the command.
                AppDialog.Show("Fehler bei der PDF-Erstellung:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // This check runs again because generation can finish without a file at the expected path.
        if (File.Exists(specificFilePath))
        {
            var settings = GetPraxisSettings();
            var attachments = new List<string> { specificFilePath };

            bool xmlAttached = false;
            // For B2B invoices an XRechnung XML is written to the temp folder. Any failure is
            // swallowed and the mail goes out with the PDF only.
            if (model.Invoice.IsB2b)
            {
                try
                {
                    string xmlPath = Path.Combine(Path.GetTempPath(), $"{model.Invoice.RechnungsNummer}_{SelectedPatient.Nachname?.Trim()}_XRechnung.xml");
                    var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);

                    await _pdfService.GenerateXRechnungXmlAsync(model.Invoice, SelectedPatient, items, xmlPath);

                    if (File.Exists(xmlPath))
                    {
                        attachments.Add(xmlPath);
                        // The flag turns true only when the XML file actually exists, and it is
                        // passed to BuildInvoiceEmail.
                        xmlAttached = true;
                    }
                }
                catch { }
            }

            // Anrede im Rechnungsversand beachten
            var (subject, body) = InvoiceEmailTemplateHelper.BuildInvoiceEmail(settings, SelectedPatient, model.Invoice, xmlAttached);


            // Fenster öffnen
            var emailWindow = App.Services.GetRequiredService<EmailPreviewWindow>();
            // A missing patient email becomes an empty string, so the draft opens with no
            // recipient.
            emailWindow.LoadDraft(SelectedPatient.Id, SelectedPatient.Email ?? "",
                                  subject, body,
                                  attachments);
            emailWindow.ShowDialog();
            _ = LoadPatientDataAsync(SelectedPatient.Id);
        }
        else
        {
            // This path is reached only when no PDF was found and generation produced none,
            // without throwing.
            AppDialog.Show("Das PDF der Rechnung konnte nicht gefunden werden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion // Commands & Methoden
}

#region Companion Models
/// <summary>
/// Display row for one day's progress. It starts as "0/0" with a grey badge until filled.
/// </summary>
public class CompanionDayProgressItem
{
    public string DayLabel { get; set; } = string.Empty;
    public string DateLabel { get; set; } = string.Empty;
    public string StatusText { get; set; } = "0/0";
    public double Percentage { get; set; }
    public string BadgeColorHex { get; set; } = "#6B7280";
    public string ToolTipText { get; set; } = string.Empty;
}

/// <summary>
/// One medication time-slot cell. By default it is unscheduled, shows "–", uses WPF #AARRGGBB
/// colors with low alpha and a fully transparent fill, and has dimmed text.
/// </summary>
public class CompanionSlotAdherenceCell
{
    public string SlotName { get; set; } = string.Empty;
    public bool IsScheduled { get; set; }
    public double Percentage { get; set; }
    public string DisplayText { get; set; } = "–";
    public string BoxBackgroundHex { get; set; } = "#0A64748B";
    public string BorderColorHex { get; set; } = "#2264748B";
    public string FillColorHex { get; set; } = "#00000000";
    public double TextOpacity { get; set; } = 0.35;
    public string ToolTipText { get; set; } = string.Empty;
}

/// <summary>
/// Medication row with four daytime cells plus a general cell. IsGeneralOnly is always the inverse
/// of HasDaytimeSlots.
/// </summary>
public class CompanionMedAdherenceItem
{
    public string Title { get; set; } = string.Empty;
    public string FullSummaryToolTip { get; set; } = string.Empty;
    public bool HasDaytimeSlots { get; set; } = true;
    public bool IsGeneralOnly => !HasDaytimeSlots;
    public CompanionSlotAdherenceCell MorningSlot { get; set; } = new();
    public CompanionSlotAdherenceCell NoonSlot { get; set; } = new();
    public CompanionSlotAdherenceCell EveningSlot { get; set; } = new();
    public CompanionSlotAdherenceCell NightSlot { get; set; } = new();
    public CompanionSlotAdherenceCell GeneralSlot { get; set; } = new();
}

/// <summary>
/// Symptom trend row. The defaults show an empty score and a no-values text until data arrives.
/// </summary>
public class CompanionSymptomTrendItem
{
    public string CategoryName { get; set; } = string.Empty;
    public string LatestScoreText { get; set; } = "– / 10";
    public double LatestPercentage { get; set; }
    public string HistoryTrailText { get; set; } = "Noch keine Werte";
}
#endregion

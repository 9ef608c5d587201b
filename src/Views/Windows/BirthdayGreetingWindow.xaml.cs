/*
 * Shows a birthday greeting for one patient, lets staff edit it, and either emails it or records
 * it as sent by hand. The constructor fills the header, the recipient address and the Sie/Du
 * choice, then builds subject and body through ApplyGreetingTemplate. Both the send path and the
 * manual path write patient notes through LogBirthdayNoteAsync, set WasGreetingLogged, and close
 * with DialogResult true. The send path only logs after SendEmailAsync returns without throwing,
 * so a failed send leaves no note behind.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// Dialog zum Versand des Geburtstagsgrußes per E-Mail.
/// </summary>
public partial class BirthdayGreetingWindow : FluentWindow
{
    /// <summary>
    /// Held for the dialog's lifetime; the send path may write Email back to this same instance
    /// before saving it.
    /// </summary>
    private readonly PatientEntity _patient;
    private readonly PracticeSettingsModel _praxis;
    private readonly IDatabaseService _db;
    private readonly IEmailService _emailService;

    /// <summary>
    /// True, wenn im Dialog bereits eine manuelle Kontakt-Notiz ('Gesendet ✓') angelegt wurde.
    /// Der aufrufende Code kann dies nutzen, um redundante Notizen zu vermeiden.
    /// </summary>
    public bool WasGreetingLogged { get; private set; }

    /// <summary>
    /// Wird beim Initialisieren der Anrede-Radiobuttons gesetzt, damit der Checked-Handler
    /// die Textvorlage nicht doppelt überschreibt.
    /// </summary>
    private bool _isInitializing = true;

    /// <summary>
    /// alreadySentThisYear only controls whether the sent badge is visible at first; the dialog
    /// does not stop a second send.
    /// </summary>
    public BirthdayGreetingWindow(
        PatientEntity patient,
        PracticeSettingsModel praxis,
        IDatabaseService db,
        IEmailService emailService,
        bool alreadySentThisYear = false)
    {
        InitializeComponent();

        _patient = patient;
        // A null settings object becomes an empty model, so the template code can read its
        // properties without null checks.
        _praxis = praxis ?? new PracticeSettingsModel();
        _db = db;
        _emailService = emailService;

        // Kopfzeile mit Patientenname und Geburtsdatum / Alter belegen
        var fullName = $"{patient.Vorname} {patient.Nachname}".Trim();
        // If first and last name are both blank, the trimmed string is empty and DisplayName is
        // shown instead.
        TxtPatientHeader.Text = string.IsNullOrWhiteSpace(fullName) ? patient.DisplayName : fullName;

        if (patient.Geburtstag.HasValue)
        {
            var bday = patient.Geburtstag.Value;
            // Only the years are subtracted, so this is the age reached on this year's birthday,
            // even when the birthday is still ahead.
            int age = DateTime.Today.Year - bday.Year;
            // The year is ignored so that a birthday matches on its anniversary in any year.
            bool isToday = bday.Month == DateTime.Today.Month && bday.Day == DateTime.Today.Day;
            TxtBirthdaySubline.Text = isToday
                ? $"🎉 Heute {age}. Geburtstag ({bday:dd.MM.yyyy})"
                : $"Geburtstag am {bday:dd.MM.} ({age} Jahre · geb. {bday:dd.MM.yyyy})";
        }
        else
        {
            TxtBirthdaySubline.Text = "Geburtstagsgruß";
        }

        // 'Bereits gesendet'-Badge nur dann zeigen, wenn bereits ein Vermerk existiert
        SentStatusBadge.Visibility = alreadySentThisYear ? Visibility.Visible : Visibility.Collapsed;

        // E-Mail vorausfüllen
        TxtRecipientEmail.Text = patient.Email ?? string.Empty;

        // Anrede-Toggle: erbt Standardwert aus den Einstellungen
        bool isSie = patient.AlwaysFormal || string.Equals(_praxis.StandardAnsprache, "Sie", StringComparison.OrdinalIgnoreCase);
        // A patient flagged AlwaysFormal is addressed with Sie whatever the practice default says.
        RbSie.IsChecked = isSie;
        RbDu.IsChecked = !isSie;

        // Betreff & Nachricht initial befüllen
        ApplyGreetingTemplate(isSie);

        // Cleared only after the explicit template call above, so the Checked handler only reacts
        // to later user clicks.
        _isInitializing = false;
    }

    /// <summary>
    /// Switching the form of address rebuilds subject and body, which overwrites any edits typed
    /// into them.
    /// </summary>
    private void AnspracheRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        ApplyGreetingTemplate(RbSie.IsChecked == true);
    }

    /// <summary>
    /// Erzeugt den Geburtstagsgruß (Betreff + Nachricht) höflich oder persönlich,
    /// inkl. korrektem Briefanredename und Praxis-Signatur.
    /// </summary>
    private void ApplyGreetingTemplate(bool isSie)
    {
        // Briefanrede gets the address mode as the string "Sie" or "Du".
        string salutation = _patient.Briefanrede(isSie ? "Sie" : "Du");
        // Signer falls back from owner to practice name to a fixed text; e.g. with no owner and
        // practice name "Praxis A" the signer is "Praxis A".
        string signerName = !string.IsNullOrWhiteSpace(_praxis.Inhaber)
            ? _praxis.Inhaber.Trim()
            : !string.IsNullOrWhiteSpace(_praxis.PraxisName) ? _praxis.PraxisName.Trim() : "Deine Praxis";
        // The practice name gets its own line under the signer only when it differs from the
        // signer, ignoring case; in the example above praxisLine stays empty, so the name is not
        // printed twice.
        string praxisLine = !string.IsNullOrWhiteSpace(_praxis.PraxisName)
            && !string.Equals(_praxis.PraxisName.Trim(), signerName, StringComparison.OrdinalIgnoreCase)
            ? "\n" + _praxis.PraxisName.Trim()
            : string.Empty;

        // The Sie and Du branches build the same structure: salutation, wishes, closing and
        // signer, with the practice name appended to the subject when one is set.
        if (isSie)
        {
            TxtSubject.Text = !string.IsNullOrWhiteSpace(_praxis.PraxisName)
                ? $"Herzlichen Glückwunsch zum Geburtstag – {_praxis.PraxisName}"
                : "Herzlichen Glückwunsch zum Geburtstag!";

            TxtBody.Text =
                $"{salutation}\n\n" +
                $"zu Ihrem Geburtstag wünsche ich Ihnen von Herzen alles Gute, viel Freude, Glück und vor allem beste Gesundheit für das neue Lebensjahr!\n\n" +
                $"Genießen Sie Ihren besonderen Ehrentag in vollen Zügen.\n\n" +
                $"Mit herzlichen Grüßen\n{signerName}{praxisLine}";
        }
        else
        {
            TxtSubject.Text = !string.IsNullOrWhiteSpace(_praxis.PraxisName)
                ? $"Alles Liebe zum Geburtstag! 🎂 – {_praxis.PraxisName}"
                : "Alles Liebe zum Geburtstag! 🎂";

            TxtBody.Text =
                $"{salutation}\n\n" +
                $"zu deinem Geburtstag wünsche ich dir von Herzen alles Liebe, viel Freude, Glück und vor allem beste Gesundheit im neuen Lebensjahr! 🌿✨\n\n" +
                $"Hab einen wunderschönen Tag und lass dich feiern.\n\n" +
                $"Herzliche Grüße\n{signerName}{praxisLine}";
        }
    }

    /// <summary>
    /// Copies only the body, not the subject; nothing is logged, and any exception is swallowed, so
    /// no error is shown.
    /// </summary>
    private void BtnCopyText_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(TxtBody.Text ?? string.Empty);
            AppDialog.Show(
                "Der Grußtext wurde in die Zwischenablage kopiert.",
                "Kopiert",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Records a manual send: the empty address and viaEmail false make LogBirthdayNoteAsync write
    /// only the plain note, no e-mail history entry.
    /// </summary>
    private async void BtnMarkSentManual_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await LogBirthdayNoteAsync(string.Empty, TxtSubject.Text ?? "Geburtstagsgruß", TxtBody.Text ?? string.Empty, false);
            WasGreetingLogged = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            AppDialog.Show(
                "Notiz konnte nicht gespeichert werden:\n" + ex.Message,
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks run in order: a missing address stops first, then an empty subject or body; all three
    /// are trimmed before use.
    /// </summary>
    private async void BtnSendEmail_Click(object sender, RoutedEventArgs e)
    {
        string toEmail = (TxtRecipientEmail.Text ?? string.Empty).Trim();
        string subject = (TxtSubject.Text ?? string.Empty).Trim();
        string body = (TxtBody.Text ?? string.Empty).Trim();

        // The message points to the copy and manual-record buttons as ways to go on without an
        // address.
        if (string.IsNullOrWhiteSpace(toEmail))
        {
            AppDialog.Show(
                "Für diesen Patienten ist noch keine E-Mail-Adresse eingetragen.\n\n" +
                "Bitte trage oben eine E-Mail-Adresse ein oder nutze 'Text kopieren' / 'Als gesendet vermerken'.",
                "E-Mail-Adresse fehlt",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body))
        {
            AppDialog.Show(
                "Bitte Betreff und Nachricht ausfüllen.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The button is disabled during the await so a double click cannot send twice.
        BtnSendEmail.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Any exception here, from the patient save or from the logging ends up in the catch
            // below and the dialog stays open.
            await _emailService.SendEmailAsync(toEmail, subject, body, new List<string>());

            // Vorab eingetragene Adresse für den Patienten mitspeichern, falls noch leer
            if (string.IsNullOrWhiteSpace(_patient.Email))
            {
                // An address typed into the dialog is stored on the patient only when the patient
                // had none; an existing address is never overwritten.
                _patient.Email = toEmail;
                await _db.SavePatientAsync(_patient);
            }

            await LogBirthdayNoteAsync(toEmail, subject, body, true);
            WasGreetingLogged = true;

            // Badge nachträglich einblenden
            SentStatusBadge.Visibility = Visibility.Visible;

            AppDialog.Show(
                $"Der Geburtstagsgruß wurde erfolgreich an {toEmail} gesendet und mit „Gesendet ✓“ in der Patientenakte vermerkt.",
                "Geburtstagsgruß gesendet ✓",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Closing here is why the finally block checks IsLoaded before touching the button.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            AppDialog.Show(
                "Der E-Mail-Versand ist fehlgeschlagen:\n\n" + ex.Message,
                "Sende-Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the wait cursor is always reset.
            Mouse.OverrideCursor = null;
            if (IsLoaded) BtnSendEmail.IsEnabled = true;
        }
    }

    /// <summary>
    /// With viaEmail true two notes are saved, an "E-Mail" history entry and a plain "Notiz"; with
    /// false only the plain note.
    /// </summary>
    private async Task LogBirthdayNoteAsync(string toEmail, string subject, string body, bool viaEmail)
    {
        int currentYear = DateTime.Today.Year;

        // 1) E-Mail-Verlaufseintrag
        if (viaEmail)
        {
            // StatusDetails carries a marker of the form [BIRTHDAY:<current year>] inside the JSON
            // so the history can show the birthday was already greeted that year.
            var record = new EmailHistoryModel
            {
                Subject = subject,
                Body = body,
                Attachments = string.Empty,
                Status = "Gesendet",
                // Versteckter Jahres-Marker, damit im Akt erkennbar ist, dass der Geburtstag bereits gewürdigt wurde
                StatusDetails = $"[BIRTHDAY:{currentYear}]",
                ToEmail = toEmail
            };

            // The history record is stored as serialized JSON text in the note's Inhalt.
            await _db.SavePatientNoteAsync(new PatientNoteEntity
            {
                PatientId = _patient.Id,
                Kategorie = "E-Mail",
                Inhalt = JsonSerializer.Serialize(record),
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now
            });
        }

        // 2) Klare Kontakt-Notiz 'Gesendet ✓'
        string note = viaEmail
            ? $"🎂 Geburtstagsgruß ({currentYear}) gesendet ✓ (per E-Mail an {toEmail} am {DateTime.Now:dd.MM.yyyy HH:mm})"
            : $"🎂 Geburtstagsgruß ({currentYear}) gesendet ✓ (vermerkt am {DateTime.Now:dd.MM.yyyy HH:mm})";

        // Both timestamps come from separate DateTime.Now calls, so they may differ slightly.
        await _db.SavePatientNoteAsync(new PatientNoteEntity
        {
            PatientId = _patient.Id,
            Kategorie = "Notiz",
            Inhalt = note,
            CreatedAt = DateTime.Now,
            ModifiedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Closes without writing any note, and WasGreetingLogged stays false.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/*
 * Shows the details of a patient's therapy companion session, including plan title, validity
 * badge, PIN, link and QR code, and lets the user copy them or send them out. The constructor
 * fills every display element once from the patient, session and practice settings passed in.
 * Sending goes one of two ways: email only, or an SMS with the PIN first and then an email draft.
 * Both ways end in OpenEmailDraft, which uses the same practice settings to build a greeting and
 * message that are formal or informal.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.Views.Windows
{
    public partial class CompanionShareWindow : FluentWindow
    {
        /// <summary>
        /// Patient the session belongs to; its name, Id, contact and address fields feed the
        /// header, the phone lookup and the email draft.
        /// </summary>
        private readonly PatientEntity _patient;
        /// <summary>
        /// Session data read for every label, the PIN, the link and the QR code; the window never
        /// changes it.
        /// </summary>
        private readonly CompanionSessionInfo _session;
        /// <summary>
        /// Practice settings that supply the clinic name and the default form of address; never
        /// null after construction.
        /// </summary>
        private readonly PraxismanagerV2.Core.Models.PracticeSettingsModel _praxis;
        /// <summary>
        /// Optional callback; when it is null the open-patient button stays in its XAML default
        /// visibility.
        /// </summary>
        private readonly System.Action _onOpenPatient;

        /// <summary>
        /// All display state is set here once, so the labels do not refresh if the session changes
        /// while the window is open.
        /// </summary>
        public CompanionShareWindow(PatientEntity patient, CompanionSessionInfo session, PraxismanagerV2.Core.Models.PracticeSettingsModel praxis = null, System.Action onOpenPatient = null)
        {
            this.InitializeComponent();
            _patient = patient;
            _session = session;
            // Without a passed-in praxis, the default practice settings from
            // CompanionRemoteService are loaded.
            _praxis = praxis ?? CompanionRemoteService.LoadDefaultPraxis();
            _onOpenPatient = onOpenPatient;

            // Setze UI-Bindings
            string fullName = (_patient.Vorname + " " + _patient.Nachname).Trim();
            // A blank first and last name gives a generic header instead of "Begleiter für"
            // followed by nothing.
            TxtPatientHeader.Text = string.IsNullOrWhiteSpace(fullName) ? "Therapie-Begleiter bereit" : $"Begleiter für {fullName}";

            string planTitle = string.IsNullOrWhiteSpace(_session.PlanTitle) ? "Therapieplan" : _session.PlanTitle;
            // The Items count takes priority; TotalDailyItems is used only when Items is null, and
            // a count of 0 leaves out the bracketed suffix.
            int itemCount = _session.Items?.Count ?? _session.TotalDailyItems;
            TxtPlanSubtitle.Text = itemCount > 0 ? $"📋 {planTitle} ({itemCount} Präparate/Maßnahmen)" : $"📋 {planTitle}";

            // Creation dates in 2020 or earlier, including an unset default DateTime in year 1,
            // show no label at all.
            TxtCreatedDate.Text = _session.CreatedAt.Year > 2020
                ? $"Erstellt: {_session.CreatedAt:dd.MM.yyyy}"
                : "";

            // Gültigkeitsdatum bzw. Unbegrenzt-Label berechnen.
            DateTime expiryDate;
            // An explicit ExpiresAt wins; otherwise expiry is UpdatedAt plus ExpiresInDays, or
            // plus 90 days when ExpiresInDays is 0 or negative.
            if (_session.ExpiresAt.HasValue)
                expiryDate = _session.ExpiresAt.Value;
            else
                expiryDate = _session.UpdatedAt.AddDays((_session.ExpiresInDays > 0 ? _session.ExpiresInDays : 90));

            // Days are rounded up and clamped at zero: an expiry 2.5 days away shows 3, and a past
            // expiry shows 0 rather than a negative number.
            int daysLeft = Math.Max(0, (int)Math.Ceiling((expiryDate - DateTime.Now).TotalDays));
            // More than 1000 days, whether configured or remaining, counts as unlimited, so such
            // sessions never show a date.
            bool isUnlimited = _session.ExpiresInDays > 1000 || daysLeft > 1000;

            // Revocation is checked first, so a revoked session shows red even if it is still
            // inside its validity period.
            if (_session.IsRevoked)
            {
                TxtExpiryStatus.Text = "⛔ Zugang gesperrt / von der Praxis beendet";
                SetExpiryBadgeTheme("#DC2626"); // Rot
            }
            else if (!isUnlimited && DateTime.Now > expiryDate)
            {
                TxtExpiryStatus.Text = $"⚠️ Abgelaufen am {expiryDate:dd.MM.yyyy}";
                SetExpiryBadgeTheme("#DC2626"); // Rot
            }
            else
            {
                // For example, 5 days left gives the amber "Läuft ab" text, and 30 days left gives
                // the green "Gültig bis" text.
                if (isUnlimited)
                {
                    TxtExpiryStatus.Text = "⏳ Gültigkeit: Unbegrenzt gültig";
                    SetExpiryBadgeTheme("#16A34A"); // Grün
                }
                else if (daysLeft <= 7)
                {
                    // The singular "Tag" is used only when exactly one day is left.
                    TxtExpiryStatus.Text = $"⏳ Läuft ab am {expiryDate:dd.MM.yyyy} (noch {daysLeft} {(daysLeft == 1 ? "Tag" : "Tage")})";
                    SetExpiryBadgeTheme("#D97706"); // Orange/Amber
                }
                else
                {
                    TxtExpiryStatus.Text = $"⏳ Gültig bis {expiryDate:dd.MM.yyyy} (noch {daysLeft} Tage)";
                    SetExpiryBadgeTheme("#16A34A"); // Grün
                }
            }

            // A six-character PIN such as "123456" is displayed as "123 456"; PINs of any other
            // length are shown unchanged, and a null PIN shows as empty.
            string pin = _session.Pin ?? "";
            TxtPinCode.Text = pin.Length == 6
                ? $"{pin.Substring(0, 3)} {pin.Substring(3, 3)}"
                : pin;

            TxtLinkUrl.Text = _session.Link;
            // The QR code encodes the same link that is shown as text and copied by the link
            // button.
            ImgQrCode.Source = RezeptItem.TryCreateQrImageSource(_session.Link);

            // Zeige den Patienten-Button nur wenn ein Callback übergeben wurde
            if (_onOpenPatient != null)
            {
                BtnOpenPatient.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Turns one hex colour into the badge text colour, a faint background at alpha 22 of 255
        /// and a stronger border at alpha 75, so all three share the same hue.
        /// </summary>
        private void SetExpiryBadgeTheme(string hexColor)
        {
            try
            {
                // The cast assumes the hex string converts to a Color; a bad string throws, and
                // the catch then leaves the previous brushes in place.
                var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hexColor);
                TxtExpiryStatus.Foreground = new System.Windows.Media.SolidColorBrush(col);
                
                // Nutze einen stark verdünnten, transparenten Hintergrund in der exakten Theme-Farbe für einen eleganten Badge-Look
                var bgCol = System.Windows.Media.Color.FromArgb(22, col.R, col.G, col.B);
                BorderExpiryBadge.Background = new System.Windows.Media.SolidColorBrush(bgCol);
                
                var borderCol = System.Windows.Media.Color.FromArgb(75, col.R, col.G, col.B);
                BorderExpiryBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(borderCol);
            }
            catch
            {
                // Absoluter Fallback, falls die Farbe nicht geparst werden kann
            }
        }

        /// <summary>
        /// The window closes before the callback runs, so whatever the callback opens appears after
        /// this window is gone.
        /// </summary>
        private void BtnOpenPatient_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            _onOpenPatient?.Invoke();
        }

        /// <summary>
        /// The button label is swapped for 1.8 seconds as confirmation and then restored; if the
        /// clipboard call throws, the label is not changed.
        /// </summary>
        private async void BtnCopyLink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try {
                System.Windows.Clipboard.SetText(_session.Link);
                TxtCopyLink.Text = "✓ Link kopiert!";
                await System.Threading.Tasks.Task.Delay(1800);
                TxtCopyLink.Text = "Link kopieren";
            } catch { }
        }

        /// <summary>
        /// Works the same way as the link copy; a null PIN is copied as an empty string.
        /// </summary>
        private async void BtnCopyPin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try {
                System.Windows.Clipboard.SetText(_session.Pin ?? "");
                TxtCopyPin.Text = "✓ PIN kopiert!";
                await System.Threading.Tasks.Task.Delay(1800);
                TxtCopyPin.Text = "PIN kopieren";
            } catch { }
        }

        /// <summary>
        /// Skips the SMS step entirely and goes straight to the email draft.
        /// </summary>
        private void BtnSendEmailOnly_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenEmailDraft();
        }

        // Vereint: SMS mit dem 6-stelligen Sicherheits-PIN, danach E-Mail mit dem Begleiter-Link
        private async void BtnSendEmailAndSms_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stammdaten IMMER live aus der DB holen, nicht wie fruher aus einem aus dem Cache geklonten
            // PatientEntity (das oft noch ohne Mobilnummer war, auch wenn der Patient inzwischen in den
            // Stammdaten eine hat). In der Praxis ist die Mobilnummer neben der E-Mail das zweitwichtigste
            // Datenfeld, daher wird sie hier defensiv (Live DB, dann Cache/Window-Objekt) nachgeschlagen.
            var live = App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.PatientsViewModel>();
            // The patient selected in PatientsViewModel is used only when its Id matches this
            // window's patient; otherwise it is ignored.
            var livePatient = (live?.SelectedPatient != null && live.SelectedPatient.Id == _patient.Id)
                ? live.SelectedPatient : null;

            // Stays null when the patient has no Id, when no database service is registered, or
            // when the lookup throws.
            PatientEntity dbPatient = null;
            if (!string.IsNullOrWhiteSpace(_patient.Id))
            {
                try
                {
                    var db = App.Services?.GetService<PraxismanagerV2.Core.Interfaces.IDatabaseService>();
                    if (db != null) dbPatient = await db.GetPatientAsync(_patient.Id);
                }
                catch { /* bleibt auf den Cache-/Fenster-Daten */ }
            }

            // Each of the two sources falls back to this window's patient object, so the resolver
            // always receives two non-null patients.
            string mobile = PraxismanagerV2.Services.SmsService.ResolvePatientPhone(livePatient ?? _patient, dbPatient ?? _patient);

            // Klare, namentliche Meldung statt eines generischen Fehlertexts schon bevor irgendwas
            // gesendet oder geoeffnet wird, sonst wirkt der Button "tot" wenn schlicht keine Nummer
            // da ist — typischster Installations-Fehler beim Anlegen von Patienten ohne Telefon/Email.
            string fullNamePatient = (_patient.Vorname + " " + _patient.Nachname).Trim();
            if (string.IsNullOrWhiteSpace(fullNamePatient)) fullNamePatient = "diesen Patienten";
            // With no number the method returns here: no SMS is tried, and email opens only if the
            // user answers Yes.
            if (string.IsNullOrWhiteSpace(mobile))
            {
                // Pin bereits jetzt kopieren, damit der Benutzer ihn nicht verliert, wenn er die
                // Nummer erst nachpflegt und den Dialog ohnehin abbricht.
                try { System.Windows.Clipboard.SetText(_session.Pin ?? ""); } catch { }

                var goNoPhone = AppDialog.Show(
                    $"Für {fullNamePatient} ist keine Mobilfunk- oder Telefonnummer hinterlegt – die SMS mit dem 6-stelligen Sicherheits-PIN ({_session.Pin}) kann daher nicht versendet werden.\n\n" +
                    $"Bitte trage zuerst eine Mobilnummer in den Patientenstammdaten ein (der PIN wurde vorsorglich in deine Zwischenablage kopiert).\n\n" +
                    $"Möchtest du den Begleiter-Link trotzdem per E-Mail versenden?",
                    "Keine Telefonnummer hinterlegt", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (goNoPhone == MessageBoxResult.Yes)
                    OpenEmailDraft();
                return;
            }

            // Versende die SMS mit dem 6-stelligen Sicherheits-PIN
            bool smsSent = false;
            // Receives either the service's failure message or the exception text, and is shown in
            // the failure dialog.
            string smsNote = "";
            try
            {
                // Falls back to a directly constructed SmsService when no ISmsService is
                // registered or App.Services is null.
                var smsSvc = App.Services?.GetService<PraxismanagerV2.Services.ISmsService>() ?? new PraxismanagerV2.Services.SmsService();
                // The practice name is preferred, then the owner name, then a generic phrase.
                string clinicName = string.IsNullOrWhiteSpace(_praxis.PraxisName) ? (_praxis.Inhaber ?? "Ihrer Praxis") : _praxis.PraxisName;
                // The middle element of the returned tuple is discarded; only the success flag and
                // the message are used.
                var (ok, _, msg) = await smsSvc.SendPasswordSmsAsync(
                    mobile,
                    fullNamePatient,
                    clinicName,
                    _session.Pin);
                smsSent = ok;
                if (!ok) smsNote = msg;
            }
            catch (Exception smsEx)
            {
                smsNote = smsEx.Message;
            }

            // A failed SMS, whether reported by the service or thrown as an exception, copies the
            // PIN to the clipboard and asks whether to continue.
            if (!smsSent)
            {
                // Fallback: PIN in die Zwischenablage legen und den Benutzer informieren
                try { System.Windows.Clipboard.SetText(_session.Pin ?? ""); } catch { }
                var go = AppDialog.Show(
                    $"Die SMS mit dem Sicherheits-PIN konnte nicht an {mobile} gesendet werden:\n{smsNote}\n\n" +
                    $"Der 6-stellige Sicherheits-PIN ({_session.Pin}) wurde automatisch in deine Zwischenablage kopiert.\n\n" +
                    $"Möchtest du den E-Mail-Entwurf trotzdem öffnen?",
                    "Fehler beim SMS-Versand", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Declining stops here, so neither the SMS nor the email goes out.
                if (go != MessageBoxResult.Yes) return;
            }

            // Reached after a successful SMS, or after a failed one the user chose to continue
            // past.
            OpenEmailDraft();
        }


        /// <summary>
        /// Builds a greeting and a body in either the formal or the informal form, then opens the
        /// email preview window modally with this window as owner.
        /// </summary>
        private void OpenEmailDraft()
        {
            try
            {
                var praxis = _praxis;
                // Uses the same fallback order as the SMS clinic name, but with the informal
                // phrase "Deine Praxis".
                string praxisName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? (praxis.Inhaber ?? "Deine Praxis") : praxis.PraxisName;

                // Formal address is used when the practice default is "Sie" or the patient is
                // flagged as always formal.
                bool isSie = (praxis.StandardAnsprache == "Sie" || _patient.AlwaysFormal);
                string titlePart = !string.IsNullOrWhiteSpace(_patient.Titel) ? _patient.Titel + " " : "";
                // The formal form depends on Geschlecht: with "Weiblich", Titel T and Nachname N
                // the greeting is "Sehr geehrte Frau T N"; any value other than the two listed
                // falls back to "Guten Tag" with first and last name.
                string greeting = isSie
                    ? (_patient.Geschlecht == "Weiblich" ? $"Sehr geehrte Frau {titlePart}{_patient.Nachname}"
                    : _patient.Geschlecht == "Männlich" ? $"Sehr geehrter Herr {titlePart}{_patient.Nachname}"
                    : $"Guten Tag {titlePart}{_patient.Vorname} {_patient.Nachname}").Trim()
                    : $"Hallo {_patient.Vorname}".Trim();

                var isSieEmail = isSie;
                var planTitle = _session.PlanTitle;
                var serverLink = _session.Link;

                // Der Platzhalter [[Text|Url]] wird im E-Mail-Tab als klickbarer Link gerendert.
                string body = isSieEmail
                    ? greeting + ",\n\nIhr persönlicher, interaktiver Therapie-Begleiter („" + planTitle + "“) steht ab sofort verschlüsselt für Ihr Smartphone bereit.\n\n" +
                      "[[📱 Persönlichen Therapie-Begleiter öffnen|" + serverLink + "]]\n\n" +
                      "Zum Entsperren benötigen Sie Ihren 6-stelligen Sicherheits-PIN, den Sie separat (z. B. per SMS oder vor Ort in der Praxis) erhalten haben.\n\n" +
                      "Herzliche Grüße\n" + praxisName
                    : greeting + ",\n\ndein persönlicher, interaktiver Therapie-Begleiter („" + planTitle + "“) steht ab sofort verschlüsselt für dein Smartphone bereit.\n\n" +
                      "[[📱 Persönlichen Therapie-Begleiter öffnen|" + serverLink + "]]\n\n" +
                      "Zum Entsperren benötigst du deinen 6-stelligen Sicherheits-PIN, den du separat (z. B. per SMS oder in der Praxis) erhalten hast.\n\n" +
                      "Herzliche Grüße\n" + praxisName;

                // Any failure here, including an unregistered EmailPreviewWindow, is caught below
                // and shown as an error dialog.
                var win = App.Services.GetRequiredService<EmailPreviewWindow>();
                win.Owner = this;
                // A missing email address is passed as an empty string; the draft has an empty
                // list and an empty final string argument.
                win.LoadDraft(_patient.Id, _patient.Email ?? "", "Dein Therapie-Begleiter: " + _session.PlanTitle, body, new System.Collections.Generic.List<string>(), "");
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // Shows the exception message, so a failed preview never closes this window.
                AppDialog.Show($"E-Mail-Vorschau konnte nicht geöffnet werden:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Closes the window without sending anything or calling the open-patient callback.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

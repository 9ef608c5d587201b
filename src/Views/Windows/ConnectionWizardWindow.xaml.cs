/*
 * Edits the outgoing-mail (SMTP) settings of a PracticeSettingsModel in a dialog. The constructor
 * copies the model's values into the text boxes and then guesses a provider preset from the server
 * name and email domain. Provider buttons and typing in the email box switch presets, which fill
 * the guide text, password label and portal link, and sometimes the server and port. The SMTP user
 * box copies the email until the user edits it. Apply checks the input, writes it back into the
 * same model object and closes with DialogResult true; the OAuth button also closes with true but
 * only sets a flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public partial class ConnectionWizardWindow : FluentWindow
    {
        /// <summary>
        /// Model edited in place by Apply. If null is passed, a fresh model is used instead, so the
        /// caller never sees the changes.
        /// </summary>
        private readonly PracticeSettingsModel _praxis;
        /// <summary>
        /// While false, TxtEmail_TextChanged copies the email into the SMTP user box. Once true it
        /// stays true for the life of the window.
        /// </summary>
        private bool _userEditedSmtpUser = false;
        /// <summary>
        /// Raised around code-driven text assignments so the TextChanged handlers do not treat them
        /// as user typing.
        /// </summary>
        private bool _suppressTextChanged = false;

        /// <summary>
        /// Apply and the OAuth button both close with DialogResult true, so a caller checks this
        /// flag to tell them apart. The OAuth path writes nothing into the model.
        /// </summary>
        public bool TriggerMicrosoftOAuthRequested { get; private set; } = false;

        /// <summary>
        /// Portal link of the last selected preset. It stays empty until a preset is chosen, so the
        /// portal handler does nothing before then.
        /// </summary>
        private string _currentPortalUrl = string.Empty;

        public ConnectionWizardWindow(PracticeSettingsModel praxis)
        {
            InitializeComponent();
            _praxis = praxis ?? new PracticeSettingsModel();

            // Suppression stays on for the whole initial fill, so the email handler returns early
            // and does not overwrite the loaded SMTP user.
            _suppressTextChanged = true;
            TxtEmail.Text = _praxis.SenderEmail ?? string.Empty;
            TxtSmtpUser.Text = _praxis.SmtpUser ?? string.Empty;
            TxtSmtpServer.Text = _praxis.SmtpServer ?? string.Empty;
            // A missing port shows 587. A stored port is only trimmed here; Apply validates the
            // number.
            TxtSmtpPort.Text = !string.IsNullOrWhiteSpace(_praxis.SmtpPort) ? _praxis.SmtpPort.Trim() : "587";
            _userEditedSmtpUser = !string.IsNullOrWhiteSpace(_praxis.SmtpUser) && !string.Equals(_praxis.SmtpUser, _praxis.SenderEmail, StringComparison.OrdinalIgnoreCase);
            _suppressTextChanged = false;

            // Subscribed after the initial fill, so loading never marks the field as edited. Any
            // later change, even clearing it, stops the mirroring.
            TxtSmtpUser.TextChanged += (_, _) =>
            {
                if (!_suppressTextChanged)
                {
                    _userEditedSmtpUser = true;
                }
            };

            // Runs once with the loaded values. A server that is already stored is kept, because
            // detection overwrites server and port only when the server box is empty.
            AutoSelectPresetFromExistingValues();
        }

        private void AutoSelectPresetFromExistingValues()
        {
            var server = (TxtSmtpServer.Text ?? string.Empty).Trim().ToLowerInvariant();
            var email = (TxtEmail.Text ?? string.Empty).Trim().ToLowerInvariant();

            if (server.Contains("gmx") || email.EndsWith("@gmx.de") || email.EndsWith("@gmx.net") || email.EndsWith("@gmx.at"))
            {
                // Server and port are filled only when no server is entered yet, so detection from
                // the email alone completes them without replacing a server the user typed.
                SelectPreset("GMX", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
            else if (server.Contains("web.de") || email.EndsWith("@web.de"))
            {
                SelectPreset("WEBDE", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
            else if (server.Contains("ionos") || server.Contains("1und1"))
            {
                SelectPreset("IONOS", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
            else if (server.Contains("strato"))
            {
                SelectPreset("STRATO", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
            else if (server.Contains("gmail") || email.EndsWith("@gmail.com") || email.EndsWith("@googlemail.com"))
            {
                SelectPreset("GMAIL", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
            else if (server.Contains("mail.me.com") || server.Contains("icloud") || email.EndsWith("@icloud.com") || email.EndsWith("@me.com"))
            {
                SelectPreset("ICLOUD", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
            else if (server.Contains("t-online") || email.EndsWith("@t-online.de"))
            {
                SelectPreset("TONLINE", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
            else if (server.Contains("office365") || server.Contains("outlook") ||
                     email.EndsWith("@outlook.de") || email.EndsWith("@outlook.com") || email.EndsWith("@hotmail.de") || email.EndsWith("@hotmail.com"))
            {
                SelectPreset("M365", overwriteServer: string.IsNullOrWhiteSpace(server));
            }
        }

        /// <summary>
        /// Keys ignore case, so a button Tag of "gmx" also matches. Every entry uses port 587. The
        /// guide strings are German UI text and are shown as written.
        /// </summary>
        private static readonly Dictionary<string, ProviderPreset> Presets = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GMX"] = new ProviderPreset("GMX", "GMX Mail (mail.gmx.net)", "mail.gmx.net", 587,
                "GMX Passwort / App-Passwort:",
                "https://meinaccount.gmx.net/",
                "1. Logge dich im Browser auf gmx.net ein → Einstellungen (Zahnrad) → POP3/IMAP Abruf.\n" +
                "2. Setze den Haken bei „POP3 und IMAP Zugriff erlauben“ und speichere.\n" +
                "3. Wichtig bei aktiver 2-Faktor-Authentifizierung: Öffne „Mein Account → Sicherheit → Anwendungsspezifische Passwörter“ und erstelle dort ein eigenes Passwort für SolreTo."),

            ["WEBDE"] = new ProviderPreset("WEBDE", "WEB.DE Freemail / Club (smtp.web.de)", "smtp.web.de", 587,
                "WEB.DE Passwort / App-Passwort:",
                "https://mein.web.de/",
                "1. Logge dich auf web.de ein → Einstellungen → POP3/IMAP Abruf.\n" +
                "2. Aktiviere „E-Mails per externem Programm (Outlook, Thunderbird) versenden und empfangen“.\n" +
                "3. Falls du die 2-Faktor-Authentifizierung nutzt, erstelle unter „Mein Konto → Sicherheit → Anwendungsspezifische Passwörter“ ein App-Passwort."),

            ["IONOS"] = new ProviderPreset("IONOS", "IONOS by 1&1 (smtp.ionos.de)", "smtp.ionos.de", 587,
                "IONOS Postfach-Passwort:",
                "https://mein.ionos.de/",
                "1. Trage deine vollständige Praxis-E-Mail-Adresse (z. B. info@deine-praxis.de) als Absender und Login-Benutzernamen ein.\n" +
                "2. Verwende das im IONOS Kundencenter für dieses E-Mail-Postfach vergebene Passwort (ein separates App-Passwort ist bei IONOS nicht erforderlich)."),

            ["STRATO"] = new ProviderPreset("STRATO", "STRATO Mail (smtp.strato.de)", "smtp.strato.de", 587,
                "STRATO Postfach-Passwort:",
                "https://www.strato.de/apps/CustomerService",
                "1. Trage deine vollständige STRATO-E-Mail-Adresse als Absender und Login-Benutzernamen ein.\n" +
                "2. Nutze das im STRATO Kunden-Login unter „E-Mail-Verwaltung“ für dieses Postfach festgelegte E-Mail-Passwort (nicht dein allgemeines STRATO-Kundenpasswort)."),

            ["GMAIL"] = new ProviderPreset("GMAIL", "Google Gmail / Workspace (App-Passwort Pflicht)", "smtp.gmail.com", 587,
                "16-stelliges Google App-Passwort:",
                "https://myaccount.google.com/apppasswords",
                "1. Öffne dein Google-Konto (myaccount.google.com) → Sicherheit und stelle sicher, dass die „Bestätigung in zwei Schritten“ aktiviert ist.\n" +
                "2. Klicke rechts auf „Anbieter-Einstellungen öffnen“ (oder suche im Google-Konto nach „App-Passwörter“).\n" +
                "3. Gib als App-Namen „SolreTo“ ein, klicke auf „Erstellen“ und kopiere den 16-stelligen Code (ohne Leerzeichen) unten in das Passwort-Feld."),

            ["ICLOUD"] = new ProviderPreset("ICLOUD", "Apple iCloud Mail (App-spezifisches Passwort Pflicht)", "smtp.mail.me.com", 587,
                "Apple App-spezifisches Passwort:",
                "https://account.apple.com/account/manage",
                "1. Öffne account.apple.com → Anmelden und Sicherheit → „App-spezifische Passwörter“.\n" +
                "2. Klicke auf das Plus-Symbol „App-spezifisches Passwort erstellen“ und nenne es „SolreTo“.\n" +
                "3. Kopiere das angezeigte Passwort im Format xxxx-xxxx-xxxx-xxxx in das Passwort-Feld unten."),

            ["TONLINE"] = new ProviderPreset("TONLINE", "Telekom / T-Online (separates E-Mail-Passwort Pflicht)", "securesmtp.t-online.de", 587,
                "T-Online Passwort für E-Mail-Programme:",
                "https://email.t-online.de/",
                "1. Wichtig: Dein normales Telekom-Login-Passwort funktioniert aus Sicherheitsgründen nicht für externe Programme!\n" +
                "2. Öffne das T-Online E-Mail-Center → Einstellungen (Zahnrad) → Passwörter → „Passwort für E-Mail-Programme“.\n" +
                "3. Richte dort ein Passwort für E-Mail-Programme ein und trage es unten ein."),

            ["M365"] = new ProviderPreset("M365", "Microsoft 365 / Outlook / Exchange Online", "smtp.office365.com", 587,
                "App-Passwort (oder OAuth nutzen):",
                "https://mysignins.microsoft.com/security-info",
                "✨ Empfehlung: Microsoft hat klassische Passwörter weitgehend durch OAuth ersetzt. Klicke einfach unten auf den blauen Button „Direkt per Microsoft 365 OAuth verknüpfen“ – dann musst du weder Server noch Passwort eingeben!\n" +
                "Alternativ für klassisches SMTP: smtp.office365.com (Port 587), sofern „Authenticated SMTP“ im M365 Admin Center aktiviert ist.")
        };

        /// <summary>
        /// One provider's defaults. Key repeats the dictionary key and is what SelectPreset tests
        /// for "M365".
        /// </summary>
        private sealed record ProviderPreset(string Key, string DisplayName, string SmtpServer, int Port, string PasswordLabel, string PortalUrl, string GuideSteps);

        /// <summary>
        /// The clicked element's Tag holds the preset key. An explicit click always replaces server
        /// and port, unlike automatic detection. A non-string or unknown Tag changes nothing.
        /// </summary>
        private void ProviderPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string presetKey)
            {
                SelectPreset(presetKey, true);
            }
        }

        /// <summary>
        /// An unknown key returns before anything is touched. Otherwise it replaces the guide,
        /// password label and portal link, and writes server and port only when overwriteServer is
        /// true.
        /// </summary>
        private void SelectPreset(string key, bool overwriteServer)
        {
            if (!Presets.TryGetValue(key, out var preset)) return;

            TxtGuideTitle.Text = $"💡 Anleitung für {preset.DisplayName}";
            TxtGuideSteps.Text = preset.GuideSteps;
            LblPassword.Text = preset.PasswordLabel;
            _currentPortalUrl = preset.PortalUrl;

            // The portal button collapses when the chosen preset has no link.
            BtnOpenProviderPortal.Visibility = string.IsNullOrWhiteSpace(_currentPortalUrl) ? Visibility.Collapsed : Visibility.Visible;
            // The OAuth button is shown only for M365. Choosing any other preset hides it again.
            BtnConnectM365OAuth.Visibility = string.Equals(preset.Key, "M365", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;

            if (overwriteServer)
            {
                TxtSmtpServer.Text = preset.SmtpServer;
                TxtSmtpPort.Text = preset.Port.ToString();
            }
        }

        private void TxtEmail_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // True during the constructor's initial fill, so loading does not trigger mirroring or
            // detection.
            if (_suppressTextChanged) return;

            var email = (TxtEmail.Text ?? string.Empty).Trim();
            if (!_userEditedSmtpUser)
            {
                _suppressTextChanged = true;
                TxtSmtpUser.Text = email;
                _suppressTextChanged = false;
            }

            if (string.IsNullOrWhiteSpace(TxtSmtpServer.Text))
            {
                AutoSelectPresetFromExistingValues();
            }
        }

        /// <summary>
        /// Opens the link through the shell, which normally means the default browser. Any
        /// exception is caught, so a failure leaves the dialog open and unchanged.
        /// </summary>
        private void OpenProviderPortal_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentPortalUrl)) return;
            try
            {
                Process.Start(new ProcessStartInfo(_currentPortalUrl) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Closes without saving any field. The caller reads TriggerMicrosoftOAuthRequested to
        /// start the sign-in.
        /// </summary>
        private void ConnectM365OAuth_Click(object sender, RoutedEventArgs e)
        {
            TriggerMicrosoftOAuthRequested = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Only the server is required. Email and user may be empty.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var email = (TxtEmail.Text ?? string.Empty).Trim();
            var server = (TxtSmtpServer.Text ?? string.Empty).Trim();
            var user = (TxtSmtpUser.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(server))
            {
                AppDialog.Show("Bitte wähle oben deinen Anbieter aus oder gib einen SMTP-Server an.",
                    "SMTP-Server fehlt", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Non-numeric ports and ports outside 1–65535 silently become 587. For example,
            // "70000" or "abc" give 587, while "465" is kept.
            if (!int.TryParse((TxtSmtpPort.Text ?? string.Empty).Trim(), out var port) || port <= 0 || port > 65535)
            {
                port = 587; // Bewährter Standard-Fallback
            }

            // An empty email leaves the stored sender as it was instead of clearing it.
            if (!string.IsNullOrWhiteSpace(email))
            {
                _praxis.SenderEmail = email;
            }

            _praxis.SmtpServer = server;
            _praxis.SmtpPort = port.ToString();
            // An empty user falls back to the email. If both are empty, an empty string is stored.
            _praxis.SmtpUser = !string.IsNullOrWhiteSpace(user) ? user : email;

            // An empty password box leaves the stored password unchanged, so the dialog can be
            // applied again without retyping it.
            var secret = PwdSmtp.Password ?? string.Empty;
            if (!string.IsNullOrEmpty(secret))
            {
                // Removes every space for all providers. For example, "abcd efgh ijkl mnop"
                // becomes "abcdefghijklmnop".
                _praxis.SmtpPassword = secret.Replace(" ", ""); // Leerzeichen aus Google App-Passwort filtern
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The model is not changed, because fields are written only in Apply.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

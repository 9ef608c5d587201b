/*
 * Lets the signed-in staff member set up, test and remove a personal mailbox from the profile
 * settings tab. ConfigureAsync fills a connection wizard from the user's stored fields, then
 * either connects through Microsoft Graph or checks the SMTP details and stores them with an
 * encrypted password; UnlinkAsync clears those fields again. Both methods reload the user from the
 * database, save it, replace the session user, raise the session's change notification and then
 * call the tab's refreshBindings callback. SettingsProfileTab forwards its button clicks to these
 * methods and rebinds itself by resetting its data context.
 */
using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Views.Controls.Settings
{
    /// <summary>
    /// Eigene E-Mail-Postfachkonfiguration (IMAP/SMTP oder Microsoft 365) des
    /// angemeldeten Mitarbeiters für die Profilseite.
    /// </summary>
    internal static class PersonalMailboxUiActions
    {
        public static async System.Threading.Tasks.Task ConfigureAsync(System.Windows.Window owner, System.Action refreshBindings)
        {
            var user = Core.AppSession.CurrentUser;
            // Without a signed-in user or a service container, the action does nothing and shows
            // no message.
            if (user == null || App.Services == null) return;

            var settingsService = App.Services.GetRequiredService<Core.Interfaces.ISettingsService>();
            var dbService = App.Services.GetRequiredService<Core.Interfaces.IDatabaseService>();

            var appSettings = await settingsService.LoadSettingsAsync();
            // When no settings load, an empty practice model is used, and the mail crypto key is
            // still resolved from that empty model.
            var praxis = appSettings?.Praxis ?? new Core.Models.PracticeSettingsModel();

            // The stored password is decrypted with the key resolved from the practice settings,
            // so the wizard opens with it filled in; the same key encrypts it again on save.
            string existingPassword = Helpers.CloudSecretProtector.DecryptOrPlain(
                user.PersonalDesktopSmtpPasswordEnc,
                Services.EmailService.ResolvePersonalMailCryptoKey(praxis));

            // The wizard edits this temporary practice model rather than the real practice
            // settings, and its fields are read back after the dialog. An empty stored port
            // defaults to 587.
            var tempModel = new Core.Models.PracticeSettingsModel
            {
                SenderEmail = user.PersonalSenderEmail ?? string.Empty,
                SmtpServer = user.PersonalSmtpServer ?? string.Empty,
                SmtpPort = string.IsNullOrWhiteSpace(user.PersonalSmtpPort) ? "587" : user.PersonalSmtpPort,
                SmtpUser = user.PersonalSmtpUser ?? string.Empty,
                SmtpPassword = existingPassword,
                SmtpAcceptInvalidCertificate = user.PersonalSmtpAcceptInvalidCertificate
            };

            var wizard = new ConnectionWizardWindow(tempModel) { Owner = owner };
            // Cancelling the wizard leaves the user unchanged.
            if (wizard.ShowDialog() != true) return;

            // The user is read again from the database, so the save starts from the stored record
            // rather than the session copy; if the lookup returns null, the session user is used.
            var freshUser = await dbService.GetUserAsync(user.Id);
            var updateUser = freshUser ?? user;

            if (wizard.TriggerMicrosoftOAuthRequested)
            {
                var graph = new Services.MicrosoftGraphService();
                // On success, result holds the address that becomes the sender. On failure it
                // holds the message shown to the user, and nothing is saved.
                var (success, result) = await graph.ConnectAsync();
                if (!success)
                {
                    AppDialog.Show(result, "Microsoft 365 Anmeldung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // In the Microsoft path the SMTP fields keep their old values; only the flags and
                // the sender address change.
                updateUser.PersonalEmailEnabled = true;
                updateUser.PersonalEnableMicrosoftEmail = true;
                updateUser.PersonalSenderEmail = result;
            }
            else
            {
                // Server, sender address and password are required. Port and SMTP user may be
                // empty and then fall back to 587 and the sender address.
                if (string.IsNullOrWhiteSpace(tempModel.SmtpServer) || string.IsNullOrWhiteSpace(tempModel.SenderEmail) || string.IsNullOrWhiteSpace(tempModel.SmtpPassword))
                {
                    AppDialog.Show("Bitte gib E-Mail-Adresse, SMTP-Server und Passwort (bzw. App-Passwort) vollständig ein.", "Angaben unvollständig", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                updateUser.PersonalEmailEnabled = true;
                updateUser.PersonalEnableMicrosoftEmail = false;
                updateUser.PersonalSenderEmail = tempModel.SenderEmail.Trim();
                updateUser.PersonalSmtpServer = tempModel.SmtpServer.Trim();
                updateUser.PersonalSmtpPort = string.IsNullOrWhiteSpace(tempModel.SmtpPort) ? "587" : tempModel.SmtpPort.Trim();
                updateUser.PersonalSmtpUser = string.IsNullOrWhiteSpace(tempModel.SmtpUser) ? tempModel.SenderEmail.Trim() : tempModel.SmtpUser.Trim();
                // The password is encrypted before it is assigned to the user record.
                updateUser.PersonalDesktopSmtpPasswordEnc = Helpers.CloudSecretProtector.Encrypt(
                    tempModel.SmtpPassword,
                    Services.EmailService.ResolvePersonalMailCryptoKey(praxis));
                updateUser.PersonalSmtpAcceptInvalidCertificate = tempModel.SmtpAcceptInvalidCertificate;
            }

            await dbService.SaveUserAsync(updateUser);
            // The session user is replaced and the change event raised before refreshBindings
            // runs, so listeners and the rebound tab both see the saved values.
            Core.AppSession.CurrentUser = updateUser;
            Core.AppSession.RaiseCurrentUserChanged();

            refreshBindings();
            AppDialog.Show($"Dein persönliches Postfach ({updateUser.PersonalSenderEmail}) ist jetzt aktiv und hat beim Versand automatisch Vorrang.", "Persönliches Postfach gespeichert", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        public static async System.Threading.Tasks.Task SendTestAsync()
        {
            var user = Core.AppSession.CurrentUser;
            // Nothing happens unless the user has a personal mailbox according to
            // HasPersonalMailbox.
            if (user == null || !user.HasPersonalMailbox || App.Services == null) return;

            try
            {
                var emailService = App.Services.GetRequiredService<Core.Interfaces.IEmailService>();
                var recipient = user.PersonalSenderEmail;
                // The test mail goes to the user's own sender address, which must at least contain
                // an @.
                if (string.IsNullOrWhiteSpace(recipient) || !recipient.Contains('@'))
                {
                    AppDialog.Show("Bitte hinterlege zuerst eine gültige eigene Absender-E-Mail-Adresse.", "Adresse fehlt", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                await emailService.SendEmailAsync(recipient, "SolreTo Persönlicher E-Mail Test", "Herzlichen Glückwunsch!\n\nDein persönliches E-Mail-Postfach (" + recipient + ") in SolreTo funktioniert einwandfrei.", null);
                AppDialog.Show("Test-E-Mail wurde erfolgreich über dein persönliches Postfach an " + recipient + " gesendet.", "Test erfolgreich", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from sending is caught and its message shown, so it does not
                // escape into the async void click handler.
                AppDialog.Show("Test-E-Mail fehlgeschlagen:\n\n" + ex.Message, "Sende-Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        public static async System.Threading.Tasks.Task UnlinkAsync(System.Action refreshBindings)
        {
            var user = Core.AppSession.CurrentUser;
            if (user == null || App.Services == null) return;

            if (AppDialog.Show("Möchtest du dein eigenes E-Mail-Postfach trennen?\n\nDanach werden deine Praxis-Nachrichten wieder automatisch über das zentrale Praxis-Postfach versendet.", "Eigenes Postfach trennen?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;

            if (user.PersonalEnableMicrosoftEmail)
            {
                // A failed Graph disconnect is ignored, so the local fields are still cleared.
                try { new Services.MicrosoftGraphService().Disconnect(); } catch { }
            }

            var dbService = App.Services.GetRequiredService<Core.Interfaces.IDatabaseService>();
            var freshUser = await dbService.GetUserAsync(user.Id);
            var updateUser = freshUser ?? user;

            // All personal mail fields are reset: both flags are switched off, the addresses and
            // both password fields are emptied, and the port goes back to 587.
            updateUser.PersonalEmailEnabled = false;
            updateUser.PersonalEnableMicrosoftEmail = false;
            updateUser.PersonalSenderEmail = string.Empty;
            updateUser.PersonalSmtpServer = string.Empty;
            updateUser.PersonalSmtpPort = "587";
            updateUser.PersonalSmtpUser = string.Empty;
            updateUser.PersonalDesktopSmtpPasswordEnc = string.Empty;
            updateUser.PersonalSmtpPasswordEncrypted = string.Empty;
            updateUser.PersonalSmtpAcceptInvalidCertificate = false;

            await dbService.SaveUserAsync(updateUser);
            Core.AppSession.CurrentUser = updateUser;
            Core.AppSession.RaiseCurrentUserChanged();

            refreshBindings();
        }
    }

    public partial class SettingsProfileTab : System.Windows.Controls.UserControl
    {
        public SettingsProfileTab()
        {
            InitializeComponent();
        }

        private void RefreshBindings()
        {
            var current = DataContext;
            // Setting DataContext to null and back makes every binding in the tab read its source
            // again, so values changed on the same object appear even without change
            // notifications.
            DataContext = null;
            DataContext = current;
        }

        private void EditProfile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var window = new ProfileWindow
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ShowDialog();
            // Bindings are refreshed after the modal profile window closes, whatever the dialog
            // result was.
            RefreshBindings();
        }

        private async void ConfigurePersonalEmail_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The owning window is passed so the wizard opens as its modal child.
            await PersonalMailboxUiActions.ConfigureAsync(System.Windows.Window.GetWindow(this), RefreshBindings);
        }

        private async void TestPersonalEmail_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await PersonalMailboxUiActions.SendTestAsync();
        }

        private async void UnlinkPersonalEmail_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await PersonalMailboxUiActions.UnlinkAsync(RefreshBindings);
        }
    }
}

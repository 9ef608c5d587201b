/*
 * Shows a patient's personalized questionnaire link, lets the user pick a form profile that is
 * added to the link as a profile query parameter, and passes the link to the clipboard or to an
 * e-mail draft. The constructor strips any profile parameter to get a base link, loads practice
 * settings from the settings JSON in the roaming application data folder, and records a pending
 * request with the inbox view model. Once the window has loaded, the inbox's form profiles fill
 * the selector. Each profile choice goes through ApplySelectedProfileToLink, which updates
 * _generatedLink, the text box and the pending request together. Optional extra document
 * templates, chosen in a separate dialog, are appended to the e-mail body as their own links.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using WpfBox = Wpf.Ui.Controls.TextBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace PraxismanagerV2.Views.Windows
{
    public partial class AnamneseRequestWindow : FluentWindow
    {
        private PatientEntity _patient;
        /// <summary>
        /// Incoming link with its profile and profileKey parameters removed; the profile selector
        /// always builds from this, so switching profiles never stacks parameters.
        /// </summary>
        private string _baseLink;
        /// <summary>
        /// Link currently shown, copied, mailed and registered as pending; it starts as the link
        /// passed in, unchanged.
        /// </summary>
        private string _generatedLink;
        /// <summary>
        /// Never null after LoadSettings, which falls back to default settings when the file is
        /// absent or unreadable.
        /// </summary>
        private PracticeSettingsModel _praxisSettings;
        /// <summary>
        /// True while InitProfileSelector fills the combo box, so the SelectionChanged handler
        /// ignores the events raised by setting ItemsSource and SelectedItem; InitProfileSelector
        /// applies the chosen profile itself.
        /// </summary>
        private bool _isInitializingProfiles;

        public AnamneseRequestWindow(PatientEntity patient, string personalizedLink)
        {
            InitializeComponent();
            _patient = patient;

            // Basislink = Link ohne etwaigen profile-Parameter; der Profil-Selector setzt den Parameter je nach Auswahl
            _baseLink = StripProfileParam(personalizedLink);
            _generatedLink = personalizedLink;

            LoadSettings();

            // Owner is set only when a main window exists and is not this window itself.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }

            txtPatientName.Text = $"{_patient.Vorname} {_patient.Nachname}".Trim();
            txtLink.Text = _generatedLink;

            // Registers the unmodified link right away; if the selector later applies a profile,
            // the request is registered again with the new link.
            RegisterPendingRequest();

            // Formular-Profile aus dem Posteingang holen
            Loaded += async (s, e) =>
            {
                try
                {
                    // If the service is absent, or loading throws, the selector is never
                    // initialized and the initial link is kept.
                    if (App.Services?.GetService(typeof(AnamneseInboxViewModel)) is AnamneseInboxViewModel inboxVm)
                    {
                        // Nicht gespeicherte Konfigurationsänderungen erst behandeln,
                        // BEVOR die Profile-Auswahl geladen wird.
                        if (inboxVm.HasUnsavedConfigChanges)
                            await inboxVm.EnsureUnsavedConfigHandledAsync();

                        // Profiles must be loaded before the selector reads FormProfiles.
                        await inboxVm.EnsureFormProfilesLoadedAsync();
                        InitProfileSelector(inboxVm);
                    }
                }
                catch { }
            };
        }

        private static string StripProfileParam(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            int qIdx = url.IndexOf('?');
            if (qIdx < 0 || qIdx == url.Length - 1) return url;

            var basePath = url.Substring(0, qIdx + 1);
            var query = url.Substring(qIdx + 1);
            var parts = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
            var keep = parts.Where(p => !p.StartsWith("profile=", StringComparison.OrdinalIgnoreCase)
                                        && !p.StartsWith("profileKey=", StringComparison.OrdinalIgnoreCase));
            return basePath + string.Join("&", keep);
        }

        /// <summary>
        /// Offers the enabled profiles plus the general profile keyed Allgemein, even if that one
        /// is disabled.
        /// </summary>
        private void InitProfileSelector(AnamneseInboxViewModel inboxVm)
        {
            var profiles = inboxVm.FormProfiles
                .Where(p => p.IsEnabled || string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // With zero or one candidate there is nothing to choose, so the panel is hidden and
            // _generatedLink keeps the incoming link, profile parameter included.
            if (profiles.Count <= 1)
            {
                // Nur ein Profil (Allgemein) -> Auswahl ausblenden, Standard-Link bleibt
                pnlProfileSelector.Visibility = Visibility.Collapsed;
                return;
            }

            // The finally block clears the flag even if applying the profile throws.
            _isInitializingProfiles = true;
            try
            {
                cmbFormProfile.ItemsSource = profiles;

                // Standard-Auswahl: erstes IsSelected-Profil, sonst Allgemein, sonst Index 0
                var chosen = profiles.FirstOrDefault(p => p.IsSelected)
                             ?? profiles.FirstOrDefault(p => string.Equals(p.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase))
                             ?? profiles.FirstOrDefault();

                cmbFormProfile.SelectedItem = chosen;
                pnlProfileSelector.Visibility = Visibility.Visible;
                // Applied explicitly because SelectionChanged was suppressed; the link is rebuilt
                // from _baseLink, so an incoming profile parameter is replaced by the chosen one.
                ApplySelectedProfileToLink(chosen);
            }
            finally
            {
                _isInitializingProfiles = false;
            }
        }

        private void CmbFormProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializingProfiles) return;
            ApplySelectedProfileToLink(cmbFormProfile.SelectedItem as AnamneseFormProfileModel);
        }

        private void ApplySelectedProfileToLink(AnamneseFormProfileModel profile)
        {
            if (profile == null) return;

            // „Allgemein" / ohne Profil -> keinen Spezialfragebogen-Parameter.
            if (string.Equals(profile.ProfileKey, "Allgemein", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(profile.ProfileKey))
            {
                _generatedLink = _baseLink;
            }
            else
            {
                string separator = _baseLink.Contains('?') ? "&" : "?";
                _generatedLink = _baseLink + separator + "profile=" + Uri.EscapeDataString(profile.ProfileKey);
            }

            txtLink.Text = _generatedLink;
            // Registers again so the pending request carries the link actually shown.
            RegisterPendingRequest();
        }

        /// <summary>
        /// Settings are read case-insensitively; a missing Praxis section, a missing file, or any
        /// read or parse error gives default settings.
        /// </summary>
        private void LoadSettings()
        {
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(settingsPath);
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    _praxisSettings = settings?.Praxis ?? new PracticeSettingsModel();
                }
                catch { _praxisSettings = new PracticeSettingsModel(); }
            }
            else
            {
                _praxisSettings = new PracticeSettingsModel();
            }
        }

        /// <summary>
        /// Every exception is swallowed, including one from an unregistered view model, so a failed
        /// registration never blocks the window.
        /// </summary>
        private void RegisterPendingRequest()
        {
            try
            {
                var vm = App.Services.GetRequiredService<AnamneseInboxViewModel>();
                string pName = $"{_patient.Vorname} {_patient.Nachname}".Trim();
                vm.AddPendingRequest(_patient.Id, pName, _generatedLink);
            }
            catch { }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_generatedLink);
            AppDialog.Show("Link wurde in die Zwischenablage kopiert.", "Erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Templates chosen in the extra-documents dialog; while empty, the e-mail gets no document
        /// block.
        /// </summary>
        private List<DocumentTemplateItem> _extraTemplates = new List<DocumentTemplateItem>();

        private void BtnExtraDocs_Click(object sender, RoutedEventArgs e)
        {
            // Templates are read only after the contract check with the practice settings passes.
            if (!ContractRemoteService.IsFeatureAvailable(_praxisSettings))
            {
                AppDialog.Show("Der Versand von Dokumenten per Link ist in Premium und Ultra enthalten.", "Premium-Funktion", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Templates are read fresh from the settings file on each click, not from
            // _praxisSettings, so templates added after the window opened are offered. Read errors
            // leave the list empty and lead to the no-templates message.
            var templates = new List<DocumentTemplateItem>();
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (settings?.DocumentTemplates != null)
                        templates.AddRange(settings.DocumentTemplates);
                }
            }
            catch { }

            if (templates.Count == 0)
            {
                AppDialog.Show("Es sind noch keine Vorlagen angelegt (Einstellungen > Verträge & Formulare).", "Keine Vorlagen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new ContractSendWindow("", templates, null,
                "Diese Dokumente werden zusammen mit dem Anamnesebogen in einer E-Mail verschickt (je ein Button pro Dokument).",
                "Übernehmen",
                ($"Weitere Dokumente für {_patient.Vorname} {_patient.Nachname}").Trim(),
                false)
            {
                Owner = this
            };
            // Only a confirmed dialog replaces the selection; a confirmed empty selection clears
            // it and hides the label.
            if (dlg.ShowDialog() == true)
            {
                _extraTemplates = dlg.SelectedTemplates;
                txtExtraDocs.Text = "Wird mitgesendet: " + string.Join(", ", _extraTemplates.ConvertAll(t => t.Title));
                txtExtraDocs.Visibility = _extraTemplates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds the subject and body from the practice settings and patient data, optionally adds
        /// document links, then opens the draft in the preview window; any exception along the way
        /// ends in an error dialog.
        /// </summary>
        private async void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_patient.Email))
            {
                AppDialog.Show("Für diesen Patienten ist keine E-Mail Adresse hinterlegt.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string ansprache = _patient.Briefanrede(_praxisSettings.StandardAnsprache);
                // Formal address is assumed when the salutation contains Frau, Herr or geehrte, or
                // when the default setting is Sie.
                bool isSie = ansprache.Contains("Frau") || ansprache.Contains("Herr") || ansprache.Contains("geehrte") || _praxisSettings.StandardAnsprache == "Sie";
                string patientAnsprache = _patient.Vorname;
                // Example: a salutation containing Herr gives 'Herr ' plus the surname; formal
                // address without either title gives the bare surname; informal address keeps the
                // first name.
                if (ansprache.Contains("Frau")) patientAnsprache = $"Frau {_patient.Nachname}";
                else if (ansprache.Contains("Herr")) patientAnsprache = $"Herr {_patient.Nachname}";
                else if (isSie) patientAnsprache = _patient.Nachname;

                string subject, body;

                // With custom templates, blank subjects or bodies fall back to built-in texts for
                // the chosen form of address, and then the placeholders are substituted.
                if (_praxisSettings.UseCustomEmailTemplates)
                {
                    subject = isSie
                        ? (string.IsNullOrWhiteSpace(_praxisSettings.MailSubjectAnamneseSie) ? "Ihr Anamnesebogen" : _praxisSettings.MailSubjectAnamneseSie)
                        : (string.IsNullOrWhiteSpace(_praxisSettings.MailSubjectAnamneseDu) ? "Dein Anamnesebogen" : _praxisSettings.MailSubjectAnamneseDu);

                    body = isSie
                        ? (string.IsNullOrWhiteSpace(_praxisSettings.MailBodyAnamneseSie) ? "{Anrede}\n\nbitte füllen Sie den angehängten Anamnesebogen vor Ihrem Termin aus.\n\nMit freundlichen Grüßen" : _praxisSettings.MailBodyAnamneseSie)
                        : (string.IsNullOrWhiteSpace(_praxisSettings.MailBodyAnamneseDu) ? "{Anrede}\n\nbitte fülle den angehängten Anamnesebogen vor deinem Termin aus.\n\nViele Grüße" : _praxisSettings.MailBodyAnamneseDu);

                    body = body.Replace("{Anrede}", ansprache)
                               .Replace("{PatientAnsprache}", patientAnsprache)
                               .Replace("{PatientVorname}", _patient.Vorname)
                               .Replace("{PatientNachname}", _patient.Nachname)
                               .Replace("{Praxisname}", _praxisSettings.PraxisName)
                               .Replace("{Inhaber}", _praxisSettings.Inhaber)
                               .Replace("{Link}", _generatedLink);

                    // If the template had no {Link}, the link text is inserted before every
                    // occurrence of the closing phrase, checking 'Mit freundlichen Grüßen' first
                    // and then 'Viele Grüße'; otherwise it is appended at the end.
                    if (!body.Contains(_generatedLink))
                    {
                        string linkRep = "Link zum Gesundheitsfragebogen:\n" + _generatedLink;
                        if (body.Contains("Mit freundlichen Grüßen"))
                            body = body.Replace("Mit freundlichen Grüßen", linkRep + "\n\nMit freundlichen Grüßen");
                        else if (body.Contains("Viele Grüße"))
                            body = body.Replace("Viele Grüße", linkRep + "\n\nViele Grüße");
                        else
                            body += "\n\n" + linkRep;
                    }
                }
                else
                {
                    // Built-in text; the signature falls back to a generic one when no owner is
                    // set.
                    subject = "Dein medizinischer Fragebogen";
                    string signature = string.IsNullOrWhiteSpace(_praxisSettings.Inhaber) ? "Deine Praxis" : _praxisSettings.Inhaber;
                    body = isSie
                        ? $"{ansprache}\n\num Ihren Termin bestmöglich vorzubereiten, füllen Sie bitte vorab diesen sicheren Gesundheitsfragebogen aus.\n\nKlicken Sie dazu einfach auf den folgenden Link (oder kopieren Sie ihn in Ihren Browser):\n{_generatedLink}\n\nIch freue mich auf Sie!\n\nViele Grüße,\n{signature}"
                        : $"{ansprache}\n\num deinen Termin bestmöglich vorzubereiten, fülle bitte vorab diesen sicheren Gesundheitsfragebogen aus.\n\nKlicke dazu einfach auf den folgenden Link (oder kopiere ihn in deinen Browser):\n{_generatedLink}\n\nIch freue mich auf dich!\n\nViele Grüße,\n{signature}";
                }

                // Premium: ausgewählte Dokumente als zusätzliche Buttons am Ende anhängen
                if (_extraTemplates.Count > 0)
                {
                    // Document links are created per template; failures are reported, but the mail
                    // still opens with the links that succeeded.
                    var db = App.Services.GetRequiredService<IDatabaseService>();
                    var (contracts, errors) = await ContractLinkSender.CreateAsync(db, _patient, _extraTemplates, _praxisSettings);
                    if (errors.Count > 0)
                        AppDialog.Show("Nicht alle Links konnten erstellt werden:\n" + string.Join("\n", errors), "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (contracts.Count > 0)
                    {
                        // Button für den Anamnesebogen, die Dokumente erhalten eigene Buttons
                        body = body.Replace(_generatedLink, "[[Anamnesebogen ausfüllen|" + _generatedLink + "]]");
                        body = ContractLinkSender.AppendDocumentsBlock(body, contracts, isSie);
                    }
                }

                // Entwurf im Vorschaufenster öffnen
                var previewWin = App.Services.GetRequiredService<EmailPreviewWindow>();
                // The draft starts with an empty attachment list.
                previewWin.LoadDraft(_patient.Id, _patient.Email, subject, body, new List<string>());
                previewWin.ShowDialog();
            }
            catch (Exception ex)
            {
                AppDialog.Show("E-Mail Fenster konnte nicht geöffnet werden: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

/*
 * Settings-page commands for a WPF view model, covering the license and PC binding, the Google
 * Calendar connection, updates, local repair, cloud cleanup and migration, and backups. Each
 * private method becomes a bindable command through the MVVM toolkit's [RelayCommand] attribute,
 * and reports its outcome through the injected snackbar service or a modal AppDialog. Several
 * commands share the settings JSON at _settingsFilePath: SaveSettingsCommand writes it, and
 * LoadSettings refreshes the page from it after online license checks. The cloud reconcile,
 * cleanup and full-download commands check AppSession.IsMaster before any confirmation dialog or
 * network call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.Core.Interfaces;
using Velopack;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Resets the PC binding of the current license. The server request returns a message that
        /// the confirmation window shows. Only a confirmed dialog leads to a fresh license check
        /// and a reload of the page.
        /// </summary>
        [RelayCommand]
        private async Task RequestPcResetAsync()
        {
            // A null Praxis or a blank key stops here, so no server request is sent without a key.
            if (Praxis == null || string.IsNullOrWhiteSpace(Praxis.LicenseKey)) 
            { 
                _snackbarService.Show("Fehler", "Kein Lizenzschlüssel vorhanden.", ControlAppearance.Danger, null, TimeSpan.FromSeconds(3)); 
                return; 
            }

            // The returned message has two roles. On failure it is the error text. On success it
            // is passed to MachineConfirmWindow together with the key.
            var (success, message) = await AppLicenseManager.RequestPcResetAsync(Praxis.LicenseKey);
            if (!success) 
            { 
                _snackbarService.Show("Fehler", message, ControlAppearance.Danger, null, TimeSpan.FromSeconds(4)); 
                return; 
            }

            var confirmWin = new MachineConfirmWindow(message, Praxis.LicenseKey);
            // ShowDialog returns bool?; cancelling or closing the window gives false or null, and
            // then nothing further happens.
            if (confirmWin.ShowDialog() == true)
            {
                _snackbarService.Show("Erfolg", "Die PC-Sperre wurde erfolgreich aufgehoben.", ControlAppearance.Success, null, TimeSpan.FromSeconds(3));
                
                // Führt einen schnellen Update-Check aus
                await AppLicenseManager.CheckAndUpdateOnlineAsync(true);
                
                // UI aus dem File aktualisieren
                LoadSettings();
            }
        }
        /// <summary>
        /// Replaces the license key. The new key is stored and saved first, then checked online,
        /// and then the page reloads from the settings file before team joining and activation are
        /// decided.
        /// </summary>
        [RelayCommand]
        private async Task OpenLicenseDialogAsync()
        {
            // A false result from EnsureMasterOutsideSandbox ends the command before the license
            // window opens.
            if (!EnsureMasterOutsideSandbox("Die Lizenz ändern"))
            {
                return;
            }

            var dialog = new PraxismanagerV2.Views.Windows.LicenseWindow();
            if (dialog.ShowDialog() == true)
            {
                string newLicenseKey = dialog.FinalLicenseKey;

                _snackbarService.Show("Prüfung", "Lizenz wird online überprüft...", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Cloud24), TimeSpan.FromSeconds(2));

                // Praxis is changed in place and persisted through SaveSettingsCommand before the
                // online check runs.
                Praxis.LicenseKey = newLicenseKey;
                SaveSettingsCommand.Execute(null);
                
                var licenseResult = await AppLicenseManager.CheckAndUpdateOnlineAsync(true);
                LoadSettings();

                // Eingeladene Praxis-Mitglieder treten direkt der vorhandenen Praxis bei,
                // statt eine zweite, leere Praxis anzulegen.
                bool ok = licenseResult.ok;
                // Joining is only attempted after a valid license; if the license check failed, ok
                // stays false and no join is tried.
                if (ok) ok = await TryJoinExistingCloudTeamAsync(dialog.InvitedUsername);
                // A successful join ends the command here and skips the activation and snackbars
                // below. If the license is ok but the join fails, activation runs and the success
                // message appears. If the license is rejected, only the rejection message appears.
                if (ok) { return; }

                if (licenseResult.ok) ActivateUltraInRunningSession();

                if (licenseResult.ok)
                {
                    _snackbarService.Show("Aktiviert", "Lizenz erfolgreich verifiziert und an diesen PC gebunden!", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));
                }
                else
                {
                    // The message from the online check is shown as the rejection reason.
                    _snackbarService.Show("Abgelehnt", licenseResult.message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                }
            }
        }

        [RelayCommand]
        private void OpenCustomerPortal()
        {
            try
            {
                // UseShellExecute = true lets the shell open the address in the default browser;
                // without it, Process.Start would try to run the address as an executable.
                Process.Start(new ProcessStartInfo("https://customer-portal.paddle.com/cpl_PLACEHOLDER") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures, such as having no browser registered, only produce a snackbar.
                _snackbarService.Show("Fehler", "Browser konnte nicht geöffnet werden: " + ex.Message, ControlAppearance.Danger, null, TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// Runs the Google sign-in flow, then sets the connected state from the contents of the
        /// per-user auth folder rather than from the sign-in result alone.
        /// </summary>
        [RelayCommand]
        private async Task ConnectGoogleCalendarAsync()
        {
            // Users without premium get no feedback; the command simply returns.
            if (!IsPremium) 
            {
                return;
            }

            _snackbarService.Show(
                "Verbinde...",
                "Bitte logge dich in dem Browser-Fenster bei Google ein.",
                ControlAppearance.Info,
                new SymbolIcon(SymbolRegular.Cloud24),
                TimeSpan.FromSeconds(3)
            );

            bool success = await _googleCalendarService.AuthenticateAsync();

            if (success)
            {
                string authPath = PraxismanagerV2.Services.GoogleCalendarService.GetCurrentUserAuthDir(); 
                // Counts as connected only if the auth folder exists and holds at least one file.
                // A successful sign-in that left no file keeps the flag false and shows no
                // snackbar.
                this.IsGoogleCalendarConnected = Directory.Exists(authPath) && Directory.GetFiles(authPath).Any();

                // The server upload for Ultra masters is started without being awaited, so the
                // success snackbar does not wait for it.
                if (this.IsGoogleCalendarConnected)
                {
                    // Nur der Master einer Ultra-Lizenz lädt den Kalender-Schlüssel
                    // auf den Server hoch.
                    if (AppSession.IsUltra && AppSession.IsMaster)
                        PraxismanagerV2.Services.GoogleServerSync.EnsureUploadedAsync(Praxis?.LicenseKey ?? string.Empty);

                    _snackbarService.Show(
                        "Erfolgreich",
                        "SolreTo ist jetzt mit deinem Google Kalender verbunden!",
                        ControlAppearance.Success,
                        new SymbolIcon(SymbolRegular.CheckmarkCircle24),
                        TimeSpan.FromSeconds(4)
                    );
                }
            }
            else
            {
                // Reached when AuthenticateAsync returns false; IsGoogleCalendarConnected keeps
                // its previous value.
                _snackbarService.Show(
                    "Fehler",
                    "Die Verbindung konnte nicht hergestellt werden. Bitte versuche es erneut.",
                    ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.ErrorCircle24),
                    TimeSpan.FromSeconds(4)
                );
            }
        }

        /// <summary>
        /// After a Yes, removes the server entry where the role allows it, deletes the local auth
        /// folder and clears the connected flag.
        /// </summary>
        [RelayCommand]
        private void DisconnectGoogleCalendar()
        {
            var result = PraxismanagerV2.Views.Windows.AppDialog.Show(
                "Möchtest du die Verbindung zum Google Kalender wirklich trennen? Die automatische Synchronisierung wird sofort gestoppt.",
                "Verbindung trennen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result == MessageBoxResult.Yes)
            {
                // The server removal is started without being awaited and before the local delete.
                // Exceptions from starting it or from deleting the folder end in the catch below.
                try
                {
                    // Den Kalender-Schlüssel der Praxis auch serverseitig entfernen.
                    // Ultra-PCs ohne Master-Rolle lassen den Server-Eintrag unberührt.
                    if (!AppSession.IsUltra || AppSession.IsMaster)
                        PraxismanagerV2.Services.GoogleServerSync.RemoveAsync(Praxis?.LicenseKey ?? string.Empty);

                    string authPath = PraxismanagerV2.Services.GoogleCalendarService.GetCurrentUserAuthDir(); 
                    if (Directory.Exists(authPath))
                    {
                        // With recursive = true the folder is removed with its files; a
                        // non-recursive delete would throw on a non-empty folder.
                        Directory.Delete(authPath, true);
                    }

                    // Cleared only after the delete succeeded; if the delete throws, the flag
                    // keeps its old value.
                    this.IsGoogleCalendarConnected = false;

                    _snackbarService.Show(
                        "Getrennt",
                        "Die Verbindung zum Google Kalender wurde erfolgreich aufgehoben.",
                        ControlAppearance.Info,
                        new SymbolIcon(SymbolRegular.CloudOff24),
                        TimeSpan.FromSeconds(4)
                    );
                }
                catch (Exception ex)
                {
                    IsUploadingPdf = false;
                    _snackbarService.Show(
                        "Fehler",
                        "Die Verbindung konnte nicht getrennt werden: " + ex.Message,
                        ControlAppearance.Danger,
                        new SymbolIcon(SymbolRegular.ErrorCircle24),
                        TimeSpan.FromSeconds(4)
                    );
                }
            }
        }

        /// <summary>
        /// Uses Velopack's UpdateManager only to ask whether an update exists. Downloading and
        /// applying are left to _updateService.
        /// </summary>
        [RelayCommand]
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                _snackbarService.Show(
                    "Suche nach Updates...",
                    "Prüfe auf dem Server...",
                    ControlAppearance.Info,
                    new SymbolIcon(SymbolRegular.ArrowSync24),
                    TimeSpan.FromSeconds(2)
                );

                var updateManager = new UpdateManager("https://desktop.solreto.example/updates");

                // IsInstalled is false when the app runs outside a Velopack installation, for
                // example from a build folder, where updates cannot be applied.
                if (!updateManager.IsInstalled)
                {
                    _snackbarService.Show(
                        "Hinweis",
                        "Du nutzt die App gerade in der Entwicklungsumgebung (Debug), Updates sind hier deaktiviert.",
                        ControlAppearance.Caution,
                        new SymbolIcon(SymbolRegular.Info24),
                        TimeSpan.FromSeconds(4)
                    );
                    return;
                }

                // A null result means the feed offers no newer version.
                var updateInfo = await updateManager.CheckForUpdatesAsync();

                if (updateInfo != null)
                {
                    await _updateService.CheckAndPrepareUpdateAsync();
                }
                else
                {
                    // CurrentVersion can be null, and the text then shows "Unbekannt".
                    string currentVer = updateManager.CurrentVersion?.ToString() ?? "Unbekannt";

                    _snackbarService.Show(
                        "Alles aktuell",
                        "Du nutzt bereits die neueste Version (" + currentVer + ").",
                        ControlAppearance.Success,
                        new SymbolIcon(SymbolRegular.CheckmarkCircle24),
                        TimeSpan.FromSeconds(4)
                    );
                }
            }
            catch (Exception ex)
            {
                IsUploadingPdf = false;
                _snackbarService.Show(
                    "Fehler",
                    "Update-Prüfung fehlgeschlagen: " + ex.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.ErrorCircle24),
                    TimeSpan.FromSeconds(4)
                );
            }
        }

        /// <summary>
        /// Restores missing folders and files in four steps and adds one to fixedItems for each
        /// item it restores. It then reports the total. A single HttpClient serves both downloads.
        /// </summary>
        [RelayCommand]
        private async Task RepairInstallationAsync()
        {
            try
            {
                _snackbarService.Show(
                    "Reparatur gestartet",
                    "Das System prüft auf fehlende oder beschädigte Kerndateien...",
                    ControlAppearance.Info,
                    new SymbolIcon(SymbolRegular.Wrench24),
                    TimeSpan.FromSeconds(3)
                );

                // For example, three missing folders give fixedItems = 3 before the file steps
                // start.
                int fixedItems = 0;

                using (var client = new System.Net.Http.HttpClient())
                {
                    // 1. Fehlende Programmordner anlegen
                    var requiredFolders = new[]
                    {
                        CurrentAppDataPath,
                        Path.Combine(CurrentAppDataPath, "Database"),
                        Path.Combine(CurrentAppDataPath, "GoogleAuth"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Dokumente"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Rechnungen")
                    };

                    // CreateDirectory also creates missing parent folders, so the order of the
                    // list does not matter.
                    foreach (var folder in requiredFolders)
                    {
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                            fixedItems++;
                        }
                    }

                    // 2. Fehlende Einstellungsdatei neu schreiben
                    if (!File.Exists(_settingsFilePath))
                    {
                        // The counter is raised even if the command could not run.
                        if (SaveSettingsCommand.CanExecute(null))
                        {
                            SaveSettingsCommand.Execute(null);
                        }
                        fixedItems++;
                    }

                    // 3. CSV für Postleitzahlen reparieren
                    string plzFileName = "Postleitzahlen 2023 mit Bundesland csv.csv";
                    // The base directory is tried first and the app data folder second. When
                    // neither file exists, the download goes to the app data path.
                    string localPlzPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, plzFileName);
                    
                    if (!File.Exists(localPlzPath))
                    {
                        localPlzPath = Path.Combine(CurrentAppDataPath, plzFileName);
                    }

                    // Existenz UND Dateigröße (> 1 KB) prüfen, um 0-Byte-Platzhalter zu erkennen
                    if (!File.Exists(localPlzPath) || new FileInfo(localPlzPath).Length < 1000)
                    {
                        // Downloads when the file is missing or smaller than 1000 bytes. An
                        // existing small file is overwritten at the path chosen above, which can
                        // be the base directory.
                        string url = "https://desktop.solreto.example/app/" + Uri.EscapeDataString(plzFileName);
                        // Network and write errors for this file are swallowed; the repair
                        // continues with the next step without counting this one.
                        try
                        {
                            var response = await client.GetAsync(url);
                            if (response.IsSuccessStatusCode)
                            {
                                byte[] data = await response.Content.ReadAsByteArrayAsync();
                                File.WriteAllBytes(localPlzPath, data);
                                fixedItems++;
                            }
                        }
                        catch { }
                    }

                    // 4. Modelldatei (ggsmallbin) reparieren
                    string hdModelName = "ggsmallbin";
                    // The lookup order is the same as for the CSV file, but the size threshold
                    // here is 1,000,000 bytes.
                    string localModelPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, hdModelName);
                    
                    if (!File.Exists(localModelPath))
                    {
                        localModelPath = Path.Combine(CurrentAppDataPath, hdModelName);
                    }

                    // Existenz UND Dateigröße (> 1 MB) prüfen
                    if (!File.Exists(localModelPath) || new FileInfo(localModelPath).Length < 1000000)
                    {
                        _snackbarService.Show(
                            "Download läuft",
                            "Eine große Modelldatei wird repariert und vom Server geladen. Das kann einen Moment dauern...",
                            ControlAppearance.Caution,
                            new SymbolIcon(SymbolRegular.Cloud24),
                            TimeSpan.FromSeconds(6)
                        );

                        string url = "https://desktop.solreto.example/" + hdModelName;
                        // ResponseHeadersRead returns once the headers arrive, so the large body
                        // is streamed into the file instead of being buffered. Unlike the CSV
                        // download, errors here are not caught locally and end the whole repair in
                        // the outer catch.
                        var response = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                        if (response.IsSuccessStatusCode)
                        {
                            // FileMode.Create truncates an existing undersized file;
                            // FileShare.None denies other opens while the file is being written.
                            using (var fs = new FileStream(localModelPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await response.Content.CopyToAsync(fs);
                                fixedItems++;
                            }
                        }
                    }

                    // Reparatur-Bilanz
                    if (fixedItems > 0)
                    {
                        // For example, two created folders plus the CSV file give "3 fehlende oder
                        // beschädigte Elemente".
                        _snackbarService.Show(
                            "Reparatur erfolgreich",
                            $"{fixedItems} fehlende oder beschädigte Elemente wurden wiederhergestellt.",
                            ControlAppearance.Success,
                            new SymbolIcon(SymbolRegular.CheckmarkCircle24),
                            TimeSpan.FromSeconds(5)
                        );
                    }
                    else
                    {
                        _snackbarService.Show(
                            "Alles in Ordnung",
                            "Alle lokalen Systemdateien und Kataloge sind vollständig und unbeschädigt.",
                            ControlAppearance.Success,
                            new SymbolIcon(SymbolRegular.ShieldCheckmark24),
                            TimeSpan.FromSeconds(4)
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                IsUploadingPdf = false;
                _snackbarService.Show(
                    "Fehler",
                    "Reparatur fehlgeschlagen: " + ex.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.ErrorCircle24),
                    TimeSpan.FromSeconds(6)
                );
            }
        }

        /// <summary>
        /// Only the master runs the reconcile; any other user gets a warning dialog and the command
        /// ends.
        /// </summary>
        [RelayCommand]
        private async Task CompareLocalWithCloudAsync()
        {
            if (!AppSession.IsMaster)
            {
                AppDialog.Show("Der Abgleich ist nur für den Master-Admin verfügbar.",
                               "Abgleich", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await PraxismanagerV2.Services.CloudReconcileHelper.RunAsync(_databaseService, true);
        }

        /// <summary>
        /// Two-phase cleanup. A dry run with apply: false collects the count, size and sample
        /// names. After the user confirms, a second call with apply: true deletes.
        /// </summary>
        [RelayCommand]
        private async Task CleanupOrphanedCloudDocumentsAsync()
        {
            if (!AppSession.IsMaster)
            {
                AppDialog.Show("Die Bereinigung ist nur für den Master-Admin verfügbar.",
                               "Bereinigung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 1) Vorschau — löscht noch nichts.
            var (ok, count, bytes, samples) = await _databaseService.CleanupOrphanedCloudDocumentsAsync(apply: false);
            // ok is false when the cloud query failed; nothing is deleted in that case.
            if (!ok)
            {
                AppDialog.Show("Die Cloud konnte nicht abgefragt werden. Bitte Verbindung prüfen und erneut versuchen.",
                               "Bereinigung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (count == 0)
            {
                AppDialog.Show("Es gibt keine verwaisten Dokumente in der Cloud. Alles sauber.",
                               "Bereinigung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // For example, 5,242,880 bytes / 1024 / 1024 = 5.0, which the N1 format shows with one
            // decimal using the current culture's separator.
            double mb = bytes / 1024.0 / 1024.0;
            // The samples can be fewer than count, and the remainder is summarised. With a count
            // of 12 and 5 samples, the preview has five bullet lines plus "… und 7 weitere".
            string preview = string.Join("\n", samples.Select(s => "• " + s)) + (count > samples.Count ? $"\n… und {count - samples.Count} weitere" : "");
            var answer = AppDialog.Show(
                $"In der Cloud liegen {count} Dokument(e) ({mb:N1} MB), zu denen es in keiner Patientenakte mehr einen Eintrag gibt, z. B.:\n\n{preview}\n\nJetzt endgültig aus der Cloud löschen? Lokale Dateien auf diesem PC bleiben unberührt.",
                "Bereinigung", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the dialog, leaves the cloud untouched.
            if (answer != MessageBoxResult.Yes) return;

            // 2) Ausführen.
            var (applied, done, freed, _) = await _databaseService.CleanupOrphanedCloudDocumentsAsync(apply: true);
            // done is the count reported by the deleting call, which is a separate request from
            // the preview.
            AppDialog.Show(applied
                ? $"{done} verwaiste Dokument(e) ({mb:N1} MB) wurden aus der Cloud gelöscht."
                : "Die Bereinigung ist fehlgeschlagen. Bitte erneut versuchen.",
                "Bereinigung", MessageBoxButton.OK, applied ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Moves local data to the cloud database. It clears the stored connection string, runs the
        /// online license check, reads the string back from the file, and migrates only if a string
        /// is now present and the user confirms.
        /// </summary>
        [RelayCommand]
        private async Task MigrateToCloudAsync()
        {
            // A missing settings file is treated as the empty JSON object "{}", which deserializes
            // to default settings.
            string currentJson = File.Exists(_settingsFilePath) ? File.ReadAllText(_settingsFilePath) : "{}";
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            
            // JSON laden und den Hetzner-Key löschen
            var appSettings = JsonSerializer.Deserialize<AppSettingsModel>(currentJson, opts) ?? new AppSettingsModel();
            appSettings.Praxis.CloudConnectionString = ""; // Alten Key löschen

            // Und lokal auf Festplatte speichern, damit der Server einen neuen generieren kann
            PraxismanagerV2.Helpers.SafeFile.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(appSettings, new JsonSerializerOptions { WriteIndented = true }));

            _snackbarService.Show("Verbindung", "Baue gesicherte Verbindung zu Hetzner auf...", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Cloud24), TimeSpan.FromSeconds(2));

            // Server fragen (holt den neuen Key)
            await AppLicenseManager.CheckAndUpdateOnlineAsync(true);

            // Key frisch aus der Datei holen
            currentJson = File.Exists(_settingsFilePath) ? File.ReadAllText(_settingsFilePath) : "{}";
            // Re-reading the file picks up whatever the online check wrote there; the appSettings
            // instance from above would not show it.
            appSettings = JsonSerializer.Deserialize<AppSettingsModel>(currentJson, opts) ?? new AppSettingsModel();
            string newHetznerKey = appSettings.Praxis.CloudConnectionString;

            // A blank connection string after the check stops the command before any confirmation
            // is asked.
            if (string.IsNullOrWhiteSpace(newHetznerKey))
            {
                AppDialog.Show("Fehler: Der Server konnte keinen neuen Datenbank-Schlüssel generieren.", "Server Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var confirm = AppDialog.Show("Möchtest du jetzt alle lokalen Daten in deine sichere Hetzner-Cloud übertragen?\n\nJe nach Datenmenge kann das ein paar Sekunden dauern. Bitte beende die App nicht während des Vorgangs.", "Cloud-Migration", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Declining leaves the new connection string stored, with UseCloudDatabase unchanged.
            if (confirm != MessageBoxResult.Yes) return;

            _snackbarService.Show("Migration", "Daten werden in die Cloud übertragen...", ControlAppearance.Info, new SymbolIcon(SymbolRegular.DataTransfer24), TimeSpan.FromSeconds(5));

            // Migration starten
            if (_databaseService is PraxismanagerV2.Services.DatabaseService dbService)
            {
                // This branch only runs when _databaseService is the concrete DatabaseService;
                // otherwise the command ends after the snackbar. Only the exact string "SUCCESS"
                // counts as success, and any other result is shown as the error text.
                string result = await dbService.MigrateToCloudAsync(newHetznerKey);

                if (result == "SUCCESS")
                {
                    // The cloud flag is set only after success and is written to the same settings
                    // file.
                    appSettings.Praxis.UseCloudDatabase = true;
                    PraxismanagerV2.Helpers.SafeFile.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(appSettings, new JsonSerializerOptions { WriteIndented = true }));

                    AppDialog.Show("Erfolg! Deine Daten sind jetzt sicher in der Cloud.\n\nDie App startet nun neu, um die Live-Verbindung zu aktivieren.", "Erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Starts a new instance of the current executable and then shuts this one
                    // down. If the path is null, the app keeps running with the flag already
                    // saved.
                    var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                    if (exePath != null) { System.Diagnostics.Process.Start(exePath); System.Windows.Application.Current.Shutdown(); }
                }
                else
                {
                    // On failure the connection string is cleared again, so a later attempt also
                    // starts with a blank one.
                    appSettings.Praxis.CloudConnectionString = ""; 
                    PraxismanagerV2.Helpers.SafeFile.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(appSettings, new JsonSerializerOptions { WriteIndented = true }));
                    AppDialog.Show(result, "Fehler bei der Migration", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Master-only download of all cloud data into the local database, with a progress window
        /// and a key obtained through the crypto service.
        /// </summary>
        [RelayCommand]
        private async Task DownloadAllFromCloudAsync()
        {
            // Nur der Master-Admin darf alle Cloud-Daten vollständig herunterladen.
            if (!PraxismanagerV2.Core.AppSession.IsMaster)
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show(
                    "Zugriff verweigert:\n\nNur der Master-Admin darf alle Praxisdaten und Dokumente vollständig herunterladen.\n\nFalls du keinen Zugriff mehr auf den Master-Account hast, wende dich bitte an den Support (support@solreto.example), damit die Sperre für deinen Account aufgehoben werden kann.",
                    "Sicherheits-Sperre", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = AppDialog.Show("Möchtest du alle Daten und alle verschlüsselten Dokumente aus der Hetzner-Cloud vollständig auf diesen PC in die lokale Datenbank herunterladen?\n\nDies ist erforderlich, wenn du die Cloud-Nutzung beendest oder zu einer Premium-Lizenz wechselst.\n\nDer Vorgang kann je nach Datenmenge einige Minuten dauern.", 
                "Cloud-Daten herunterladen", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // Fortschrittsanzeige
            var progressWin = new PraxismanagerV2.Views.Windows.CloudProgressWindow("Cloud-Daten herunterladen", "Verbindung zur Hetzner-Cloud wird aufgebaut...", isDownload: true);
            // The window is shown without blocking and before the try, so both the normal path and
            // the catch can close it.
            progressWin.Show();

            try
            {
                // The key is resolved through App.Services at call time. GetRequiredService throws
                // if the service is not registered, and that error, like a failing key retrieval,
                // ends in the catch below.
                string key = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<PraxismanagerV2.Core.Interfaces.ICryptoService>(App.Services).RetrieveAndUnprotectDbKey();
                // Progress<T> posts each report to the synchronization context it was created on,
                // so SetProgress runs on the UI thread when the command runs there.
                var progress = new Progress<(string message, int percent)>(report =>
                {
                    progressWin.SetProgress(report.percent, report.message);
                });

                var (success, message) = await _databaseService.MigrateAllFromCloudToLocalAsync(key, progress);
                
                // The progress window is closed before the result dialog is shown.
                progressWin.Close();

                if (success)
                {
                    PraxismanagerV2.Views.Windows.AppDialog.Show(message + "\n\nDeine lokalen Daten sind jetzt auf dem aktuellsten Stand.", "Download erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    PraxismanagerV2.Views.Windows.AppDialog.Show(message, "Fehler beim Download", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                progressWin.Close();
                PraxismanagerV2.Views.Windows.AppDialog.Show("Unerwarteter Fehler: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Warnhinweis, falls der Backup-Ordner in OneDrive liegt
        public string BackupOneDriveHint
        {
            // Recomputed on every read, using the default backup folder when the stored path is
            // blank. It returns an empty string unless the path lies in OneDrive, so a bound
            // element can show nothing in that case.
            get
            {
                var path = string.IsNullOrWhiteSpace(Praxis?.BackupFolderPath)
                    ? PraxismanagerV2.Helpers.SafeFile.DefaultBackupFolder()
                    : Praxis.BackupFolderPath;
                return PraxismanagerV2.Helpers.SafeFile.IsInOneDrive(path)
                    ? "⚠ Dein Backup-Ordner liegt in OneDrive. Ist dein OneDrive voll oder offline, können Backups fehlschlagen und SolreTo kann Probleme beim Start bekommen. Wähle am besten einen lokalen Ordner, z. B. auf einer zweiten Festplatte."
                    : string.Empty;
            }
        }

        [RelayCommand]
        private void SelectBackupFolder()
        {
            // The dialog opens in the saved backup folder, or in Documents when no folder is set.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Speicherort für Backups auswählen",
                InitialDirectory = string.IsNullOrWhiteSpace(Praxis.BackupFolderPath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : Praxis.BackupFolderPath
            };

            if (dialog.ShowDialog() == true)
            {
                Praxis.BackupFolderPath = dialog.FolderName;
                // Praxis is changed in place, so change notifications are raised by hand for
                // Praxis and for the computed hint, which has no setter that could raise its own.
                OnPropertyChanged(nameof(Praxis));
                OnPropertyChanged(nameof(BackupOneDriveHint));
                // The new folder is persisted immediately, without a separate save step.
                SaveSettingsCommand.Execute(null);
                _snackbarService.Show("Gespeichert", "Der Speicherort für Backups wurde erfolgreich geändert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.FolderOpen24), TimeSpan.FromSeconds(3));                
            }
        }

        /// <summary>
        /// Runs a backup through _backupService, and shows any exception's message in a danger
        /// snackbar.
        /// </summary>
        [RelayCommand]
        private async Task TriggerBackupAsync()
        {
            _snackbarService.Show("Sicherung läuft", "Das Backup wird erstellt...", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Save24), TimeSpan.FromSeconds(2));
            try
            {
                await _backupService.ExecuteSilentBackupAsync();
                _snackbarService.Show("Erfolgreich", "Backup wurde im Dokumenten-Ordner gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));
            }
            catch (Exception ex) 
            {
                IsUploadingPdf = false;
                _snackbarService.Show("Fehler", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
            }
        }
    }
}

/*
 * Lists the ZIP backups in a backup folder, lets the user pick one and enter a password, then
 * checks and restores it. BtnRestore_Click extracts the backup into a unique temp folder and
 * requires both the settings file and the database. It recomputes the Argon2 hash with the
 * backup's salt and compares it, opens the database with the password as key and runs
 * integrity_check. Only then does it rename the live database files aside, copy the backup files
 * in, store the key and restart the process. SetUIState locks the inputs during each phase, and
 * closing the window ends the whole application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models; // WICHTIG: Für AppSettingsModel
using PraxismanagerV2.Helpers;    // WICHTIG: Für SafeFile
using PraxismanagerV2.Services;
using SQLite;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace PraxismanagerV2.Views.Windows
{
    public partial class DatabaseRecoveryWindow : FluentWindow
    {
        /// <summary>
        /// Backups are listed while the window is being constructed, so a missing-folder or
        /// empty-list warning appears before the window is shown.
        /// </summary>
        public DatabaseRecoveryWindow()
        {
            InitializeComponent();
            LoadBackups();
        }

        /// <summary>
        /// Fills the combo box with every top-level *.zip in the backup folder. The folder comes
        /// from the settings file if it names one, otherwise from SafeFile.DefaultBackupFolder().
        /// If the folder is absent or holds no ZIP, a warning is shown and the restore button is
        /// disabled.
        /// </summary>
        private void LoadBackups()
        {
            try
            {
                // 1. Lese den dynamischen Ordnerpfad aus der settings.json
                var backupPath = SafeFile.DefaultBackupFolder();
                // This is the same AppData location that a successful restore later overwrites.
                var settingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);

                if (File.Exists(settingsFilePath))
                {
                    // A missing or unparsable settings file silently keeps the default folder, so
                    // bad JSON cannot stop the list from loading.
                    try
                    {
                        var json = File.ReadAllText(settingsFilePath);
                        // Property names match in any casing here.
                        var settings = JsonSerializer.Deserialize<Core.Models.AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // A blank or whitespace path keeps the default; only a non-blank
                        // configured path overrides it.
                        if (settings?.Praxis != null && !string.IsNullOrWhiteSpace(settings.Praxis.BackupFolderPath))
                        {
                            backupPath = settings.Praxis.BackupFolderPath; // Nutze den Pfad aus den Einstellungen!
                        }
                    }
                    catch { }
                }

                if (Directory.Exists(backupPath))
                {
                    var directory = new DirectoryInfo(backupPath);
                    // Sorting newest first by creation time puts the most recent backup at index
                    // 0.
                    var files = directory.GetFiles("*.zip") // Wir suchen nach ZIP-Dateien für das sichere Restore-System
                                         .OrderByDescending(f => f.CreationTime)
                                         .ToList();

                    var list = new System.Collections.Generic.List<BackupItem>();
                    foreach (var f in files)
                    {
                        list.Add(new BackupItem
                        {
                            FilePath = f.FullName,
                            FileName = f.Name,
                            CreationTime = f.CreationTime
                        });
                    }

                    CmbBackups.ItemsSource = list;
                    // Preselecting the newest backup lets a restore start without a manual pick.
                    if (list.Any()) CmbBackups.SelectedIndex = 0;
                    else
                    {
                        AppDialog.Show("Es wurden keine Backups gefunden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                        BtnRestore.IsEnabled = false;
                    }
                }
                else
                {
                    AppDialog.Show("Backup-Ordner existiert nicht.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BtnRestore.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                // Failures such as an unreadable folder are caught here and only reported with
                // their message.
                AppDialog.Show($"Fehler beim Laden der Backups: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Every check below throws an Exception, and the outer catch shows its message. Any
        /// failure up to the integrity check therefore aborts before the live database is renamed.
        /// </summary>
        private async void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            var selectedBackup = CmbBackups.SelectedItem as BackupItem;
            if (selectedBackup == null)
            {
                AppDialog.Show("Bitte wähle zuerst ein Backup aus der Liste aus.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The same password serves twice: it is hashed for the settings check and used as the
            // encryption key of the backed-up database.
            string password = TxtPassword.Password;
            if (string.IsNullOrWhiteSpace(password))
            {
                AppDialog.Show("Bitte gib dein Passwort ein, damit das Backup geprüft werden kann.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // UI sperren
            SetUIState(true, "Entpacke Backup zur Überprüfung...");

            // 2. Temp-Ordner statt Zielverzeichnis
            string tempDir = Path.Combine(Path.GetTempPath(), $"SolreTo_Verify_{Guid.NewGuid()}");
            // A GUID-named folder keeps repeated attempts apart and keeps unverified files away
            // from the live data.
            Directory.CreateDirectory(tempDir);

            try
            {
                // 3. Entpacken in den Temp-Ordner
                BackupService.ExtractBackupToDirectory(selectedBackup.FilePath, tempDir);

                string tempSettings = Path.Combine(tempDir, AppSession.SettingsFileName);
                string tempDb = Path.Combine(tempDir, "Database", "praxis_datenbank.db");
                // If the database is not under a Database subfolder, the archive root is tried.
                if (!File.Exists(tempDb)) tempDb = Path.Combine(tempDir, "praxis_datenbank.db"); // Fallback für alte/flache Backups

                // Both files are required because the password check reads the settings and the
                // restore copies both.
                if (!File.Exists(tempSettings) || !File.Exists(tempDb))
                {
                    throw new Exception("Das Backup ist unvollständig. Es fehlen die Datenbank oder die Einstellungsdatei.");
                }

                // --- PHASE 1: Passwort-Prüfung ---
                SetUIState(true, "Prüfe Passwort...");
                var settingsJson = File.ReadAllText(tempSettings);
                // No case-insensitive options are passed here, so JSON property names must match
                // the model's casing.
                var settings = JsonSerializer.Deserialize<AppSettingsModel>(settingsJson);

                // Without both a hash and a salt there is nothing to compare the password against.
                if (settings == null || string.IsNullOrEmpty(settings.AppPasswordHash) || string.IsNullOrEmpty(settings.AppPasswordSalt))
                {
                    throw new Exception("Die Konfigurationsdatei im Backup ist beschädigt.");
                }

                var cryptoService = App.Services?.GetRequiredService<ICryptoService>();
                if (cryptoService == null) throw new Exception("Verschlüsselungsdienst nicht verfügbar.");

                // The salt is stored as Base64; malformed text throws a FormatException that the
                // outer catch reports.
                var saltBytes = Convert.FromBase64String(settings.AppPasswordSalt);
                // Because the backup's own salt is used, the password valid when the backup was
                // made must be entered.
                string generatedHash = cryptoService.HashPasswordWithArgon2(password, saltBytes);

                // An exact ordinal string comparison, so the service must return the hash in the
                // same encoding as the stored value.
                if (generatedHash != settings.AppPasswordHash)
                {
                    throw new Exception("Das eingegebene Passwort ist falsch für dieses Backup.");
                }

                // --- PHASE 2: Datenbank-Integritäts-Check ---
                SetUIState(true, "Prüfe Datenbank auf Fehler...");
                // Stays false unless integrity_check returns exactly "ok", ignoring case.
                bool isHealthy = false;

                // Das Backup MUSS im V4-Format vorliegen. DB öffnen mit Passwort:
                var connString = new SQLite.SQLiteConnectionString(tempDb, true, key: password);
                // The entered password is passed as the database encryption key.
                var testDbConnection = new SQLiteAsyncConnection(connString);

                try
                {
                    try
                    {
                        // V4 Pragmas setzen, sonst schlägt der Lesezugriff fehl!
                        await testDbConnection.ExecuteAsync("PRAGMA cipher_compatibility = 4;");
                        // These values must match the parameters the backup was encrypted with,
                        // and they must be set before the first read.
                        await testDbConnection.ExecuteAsync("PRAGMA kdf_iter = 256000;");
                        await testDbConnection.ExecuteAsync("PRAGMA cipher_page_size = 4096;");
                        await testDbConnection.ExecuteAsync("PRAGMA cipher_mac_algorithm = HMAC_SHA256;");

                        // Der eigentliche Scan-Befehl
                        var integrityResult = await testDbConnection.ExecuteScalarAsync<string>("PRAGMA integrity_check;");

                        // integrity_check returns the single row "ok" when it finds nothing; any
                        // other text or null leaves isHealthy false.
                        if (integrityResult != null && integrityResult.Equals("ok", StringComparison.OrdinalIgnoreCase))
                        {
                            isHealthy = true;
                        }
                    }
                    catch (Exception scanEx)
                    {
                        // A wrong key or an unreadable file surfaces here, with the inner message
                        // appended in parentheses.
                        throw new Exception("Die Datenbank in diesem Backup ist leider ebenfalls beschädigt oder kann nicht gelesen werden.\n(" + scanEx.Message + ")");
                    }
                }
                finally
                {
                    // 4. Testverbindung HART schließen und System zwingen, Lese-Sperren freizugeben!
                    await testDbConnection.CloseAsync();
                    // Collecting and waiting for finalizers releases native handles held by
                    // unreferenced connection objects before the temp files are deleted.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    await Task.Delay(500); // Kurz Zeit geben, dass Windows die Dateisperren freigibt
                }

                // Reached when the scan ran but reported problems.
                if (!isHealthy)
                {
                    throw new Exception("Der Integritäts-Check ist fehlgeschlagen. Bitte wähle ein älteres Backup.");
                }

                // --- PHASE 4: FINALES RESTORE (Alles prüfbereit) ---
                SetUIState(true, "Wiederherstellung läuft...");

                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                string currentDbDir = Path.Combine(appDataDir, "Database");
                string currentDbPath = Path.Combine(currentDbDir, "praxis_datenbank.db");
                // The -wal and -shm files are moved as well, so the restored database is not
                // paired with the old database's journal.
                string currentDbWal = Path.Combine(currentDbDir, "praxis_datenbank.db-wal");
                string currentDbShm = Path.Combine(currentDbDir, "praxis_datenbank.db-shm");

                // Alte Datenbank sichern (Rename statt Delete)
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Moved files get a yyyyMMdd_HHmmss suffix. If a target with that name already
                // exists, File.Move throws and the outer catch reports it.
                if (File.Exists(currentDbPath)) File.Move(currentDbPath, Path.Combine(currentDbDir, $"praxis_datenbank_OLD_{timestamp}.db"));
                if (File.Exists(currentDbWal)) File.Move(currentDbWal, Path.Combine(currentDbDir, $"praxis_datenbank_OLD_{timestamp}.db-wal"));
                if (File.Exists(currentDbShm)) File.Move(currentDbShm, Path.Combine(currentDbDir, $"praxis_datenbank_OLD_{timestamp}.db-shm"));

                // Dateien vom Temp-Ordner an den echten Ort kopieren
                File.Copy(tempDb, currentDbPath, true);
                // The settings are replaced as well, so the stored hash and salt belong to the
                // restored database after the restart.
                File.Copy(tempSettings, Path.Combine(appDataDir, AppSession.SettingsFileName), true);

                // Merke das Passwort für den Neustart
                cryptoService.ProtectAndSaveDbKey(password);

                AppDialog.Show("Die Datenbank ist gesund und wurde erfolgreich wiederhergestellt!\n\nSolreTo wird nun neu gestartet.", "Erfolg", MessageBoxButton.OK, MessageBoxImage.Information);

                // Starts a new instance from the current executable and exits with code 0. If
                // MainModule is null, nothing is started and the app simply ends.
                var processInfo = Process.GetCurrentProcess();
                if (processInfo.MainModule != null) Process.Start(processInfo.MainModule.FileName);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // Failures before the rename step leave the live database files where they were.
                AppDialog.Show($"Wiederherstellung abgebrochen:\n\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // 5. Temp-Ordner sicher löschen
                try
                {
                    // Errors while deleting the temp folder are ignored, so the UI is still
                    // unlocked.
                    if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                }
                catch { }

                // Re-enables the inputs and hides the status panel after an error.
                SetUIState(false);
            }
        }

        /// <summary>
        /// With true it disables the three inputs and shows statusText; with false it re-enables
        /// them and collapses the panel, leaving the old text hidden in TxtStatus.
        /// </summary>
        private void SetUIState(bool isProcessing, string statusText = "")
        {
            BtnRestore.IsEnabled = !isProcessing;
            CmbBackups.IsEnabled = !isProcessing;
            TxtPassword.IsEnabled = !isProcessing;

            if (isProcessing)
            {
                PanelStatus.Visibility = Visibility.Visible;
                TxtStatus.Text = statusText;
            }
            else
            {
                PanelStatus.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing this window ends the whole process with exit code 1 instead of returning to
            // a caller.
            Environment.Exit(1);
        }
    }
}

/*
 * Restores the app's data from a zip backup on the login screen. SelectAndRestoreBackupAsync lets
 * the user pick an archive, stores its path in _latestBackupPath and hands over to the restore
 * command, which forwards to RestoreLatestBackupCoreAsync. That routine closes the database and
 * extracts the archive to a temporary folder. When the backup holds a password hash, it checks the
 * backup's master password first. It then copies settings, database files and logos into the
 * roaming ApplicationData folder and documents into MyDocuments, and restarts the process.
 * CopyDirectory does the recursive, overwriting copies, and IsLoading/LoadingStatus drive the busy
 * display throughout.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Services;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;
using QRCoder;
using System.Windows.Media;

namespace PraxismanagerV2.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates SelectAndRestoreBackupCommand from this method, dropping the Async
    /// suffix.
    /// </summary>
    [RelayCommand]
    private async Task SelectAndRestoreBackupAsync()
    {
        var settings = GetSettings();
        // The configured backup folder is used only when it is set and exists on disk; otherwise
        // the default backup folder is used.
        string folder = !string.IsNullOrWhiteSpace(settings.Praxis?.BackupFolderPath) && System.IO.Directory.Exists(settings.Praxis.BackupFolderPath) 
            ? settings.Praxis.BackupFolderPath 
            : SafeFile.DefaultBackupFolder();

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "SolreTo Backup-Datei (.zip) auswählen",
            Filter = "Backup-Archiv (*.zip)|*.zip",
            InitialDirectory = System.IO.Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
        // skips the restore.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FileName))
        {
            // The path goes into the shared field because the restore command takes no argument
            // and reads the archive path from there.
            _latestBackupPath = dialog.FileName;
            await RestoreLatestBackupAsync();
        }
    }

    [RelayCommand]
    private Task RestoreLatestBackupAsync()
    {
        // The command always passes skipConfirmation as false, so the user is always asked before
        // importing.
        return RestoreLatestBackupCoreAsync();
    }

    /// <summary>
    /// With skipConfirmation true, the Yes/No prompt is bypassed and the restore starts at once;
    /// the missing-file check still runs first.
    /// </summary>
    private async Task RestoreLatestBackupCoreAsync(bool skipConfirmation = false)
    {
        // Covers both a restore started with no archive chosen yet and a file deleted after it was
        // picked.
        if (string.IsNullOrWhiteSpace(_latestBackupPath) || !File.Exists(_latestBackupPath))
        {
            AppDialog.Show("Das Backup-Archiv konnte nicht gefunden werden.", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        var confirm = skipConfirmation ? System.Windows.MessageBoxResult.Yes : AppDialog.Show(
            "Möchtest du die Daten aus diesem Backup jetzt importieren?\n\nDeine App wird nach dem Import automatisch neu gestartet und alle Daten (inklusive Passwort und Lizenz) sind wieder da!",
            "Daten übernehmen",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm == System.Windows.MessageBoxResult.Yes)
        {
            try
            {
                IsLoading = true;
                LoadingStatus = "Backup wird wiederhergestellt...";

                // The database is closed before its files are deleted and overwritten below, so
                // the service no longer holds them open.
                await _databaseService.CloseDatabaseAsync();

                // A fresh GUID in the folder name keeps each run separate, since
                // ExtractToDirectory fails if the target files already exist.
                string tempExtractDir = Path.Combine(Path.GetTempPath(), "SolreTo_Restore_" + Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempExtractDir);

                ZipFile.ExtractToDirectory(_latestBackupPath, tempExtractDir);

                string targetDocsCompat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");
                // Despite the variable name, this is the roaming ApplicationData folder; it is
                // created if missing so the copies below have a target.
                string appDataLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                if (!Directory.Exists(appDataLocal)) Directory.CreateDirectory(appDataLocal);

                // 1. Einstellungen zurückführen
                string extractedSettings = Path.Combine(tempExtractDir, AppSession.SettingsFileName);
                if (File.Exists(extractedSettings))
                {
                    string backupJsonText = File.ReadAllText(extractedSettings);
                    var backupSettings = JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(backupJsonText);

                    // The password check runs only when the backup settings carry both a hash and
                    // a salt; otherwise the settings are restored without a check and no key is
                    // saved.
                    if (backupSettings != null && !string.IsNullOrEmpty(backupSettings.AppPasswordHash) && !string.IsNullOrEmpty(backupSettings.AppPasswordSalt))
                    {
                        byte[] salt = Convert.FromBase64String(backupSettings.AppPasswordSalt);
                        // The first candidate is the password typed on the login screen; if that
                        // is blank, the crypto service's stored key is tried instead.
                        string testPassword = !string.IsNullOrWhiteSpace(Password) ? Password : _cryptoService.RetrieveAndUnprotectDbKey();
                        
                        bool isUnlocked = false;
                        string validPassword = "";

                        if (!string.IsNullOrEmpty(testPassword))
                        {
                            // The candidate is hashed with the backup's own salt, so a match means
                            // it equals the password that was valid when the backup was made.
                            var testHash = _cryptoService.HashPasswordWithArgon2(testPassword, salt);
                            if (testHash == backupSettings.AppPasswordHash)
                            {
                                isUnlocked = true;
                                validPassword = testPassword;
                            }
                        }

                        if (!isUnlocked)
                        {
                            bool dialogSuccess = false;
                            // Invoke runs synchronously on the UI thread, so isUnlocked and
                            // validPassword, set inside the click handler, hold their final values
                            // once ShowDialog returns.
                            Application.Current.Dispatcher.Invoke(() => {
                                var pwdBox = new Wpf.Ui.Controls.PasswordBox { Margin = new Thickness(0, 15, 0, 15) };
                                var btnOk = new Wpf.Ui.Controls.Button { Content = "Backup entsperren", Appearance = ControlAppearance.Primary, HorizontalAlignment = HorizontalAlignment.Stretch };
                                var spDlg = new StackPanel { Margin = new Thickness(25) };
                                spDlg.Children.Add(new System.Windows.Controls.TextBlock { Text = "Sicherheitsprüfung", FontWeight = FontWeights.Bold, FontSize = 16, Margin = new Thickness(0, 0, 0, 10), Foreground = new SolidColorBrush(Color.FromRgb(58, 90, 64)) });
                                spDlg.Children.Add(new System.Windows.Controls.TextBlock { Text = "Dieses Backup ist durch ein Master-Passwort geschützt. Bitte gib das Passwort ein, das zum Zeitpunkt des Backups gültig war:", TextWrapping = TextWrapping.Wrap, FontSize = 13 });
                                spDlg.Children.Add(pwdBox);
                                spDlg.Children.Add(btnOk);
                                var win = new FluentWindow { Title = "Backup entsperren", Width = 380, Height = 270, WindowStartupLocation = WindowStartupLocation.CenterScreen, ExtendsContentIntoTitleBar = true, WindowBackdropType = WindowBackdropType.Mica, ResizeMode = ResizeMode.NoResize, Topmost = true };
                                btnOk.Click += (s, ev) =>
                                {
                                    // A blank entry or a wrong password only shows a message and
                                    // leaves the window open, so the user can retry until they
                                    // close it.
                                    if (string.IsNullOrWhiteSpace(pwdBox.Password)) { AppDialog.Show("Bitte gib ein Passwort ein.", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
                                    var inputHash = _cryptoService.HashPasswordWithArgon2(pwdBox.Password, salt);
                                    if (inputHash == backupSettings.AppPasswordHash)
                                    {
                                        isUnlocked = true;
                                        validPassword = pwdBox.Password;
                                        dialogSuccess = true;
                                        win.Close();
                                    }
                                    else
                                    {
                                        AppDialog.Show("Das Passwort ist leider falsch.", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                    }
                                };
                                App.WrapWithFluentTitleBar(win, spDlg);
                                win.ShowDialog();
                            });

                            // Closing the prompt without a match ends the restore here: the busy
                            // state is reset and the temp folder is removed before any target file
                            // has been overwritten.
                            if (!isUnlocked)
                            {
                                IsLoading = false;
                                LoadingStatus = string.Empty;
                                Directory.Delete(tempExtractDir, true);
                                return; // Abbruch
                            }
                        }

                        // Master-Passwort geschützt hinterlegen
                        _cryptoService.ProtectAndSaveDbKey(validPassword);
                    }

                    string restoredSettingsPath = Path.Combine(appDataLocal, AppSession.SettingsFileName);
                    // The restored settings replace the current file in ApplicationData.
                    File.Copy(extractedSettings, restoredSettingsPath, true);
                    // A second copy is written as .bak, and a failure there is ignored so it
                    // cannot abort the restore.
                    try { File.Copy(extractedSettings, restoredSettingsPath + ".bak", true); } catch { }
                    
                    // The extracted file is removed so the final catch-all copy into Documents
                    // does not place the settings there as well.
                    File.Delete(extractedSettings);
                }

                // 2. Datenbank im ApplicationData löschen, bevor wir neuen Kern kopieren
                string appDbPath = Path.Combine(appDataLocal, "Database");
                if (Directory.Exists(appDbPath))
                {
                    // The wildcard matches the main database file and any files sharing its name
                    // prefix, so no leftovers from the old database stay next to the restored one.
                    // Each delete failure is ignored individually.
                    var sqliteLeftovers = Directory.GetFiles(appDbPath, "praxis_datenbank.db*");
                    foreach (var f in sqliteLeftovers) { try { File.Delete(f); } catch { } }
                }

                // Datenbank-Kern in ApplicationData kopieren
                string extractedDb = Path.Combine(tempExtractDir, "Database");
                if (Directory.Exists(extractedDb))
                {
                    CopyDirectory(extractedDb, Path.Combine(appDataLocal, "Database"));
                    // The extracted Database folder is deleted after copying so the final copy of
                    // the remaining temp contents does not duplicate it into Documents.
                    Directory.Delete(extractedDb, true);
                }

                // Logos in AppData zurückkopieren
                foreach (var file in Directory.GetFiles(tempExtractDir, "*logo*.*"))
                {
                    // Only top-level files whose names contain "logo" are matched. Each is moved
                    // out of the temp folder for the same reason as the Database folder.
                    File.Copy(file, Path.Combine(appDataLocal, Path.GetFileName(file)), true);
                    File.Delete(file);
                }

                // 3. Dokumente-Ordner bereinigen
                if (Directory.Exists(targetDocsCompat))
                {
                    // Old database files in the Documents folder are cleared the same way, so only
                    // the database restored into ApplicationData remains.
                    var oldDbs = Directory.GetFiles(targetDocsCompat, "praxis_datenbank.db*");
                    foreach (var f in oldDbs) { try { File.Delete(f); } catch { } }
                }

                // Dokumente kopieren
                string extractedDocs = Path.Combine(tempExtractDir, "Dokumente");
                if (Directory.Exists(extractedDocs))
                {
                    CopyDirectory(extractedDocs, targetDocsCompat);
                    // The Dokumente subfolder is merged into MyDocuments\PraxismanagerV2 and then
                    // removed from the temp folder before the catch-all copy.
                    Directory.Delete(extractedDocs, true);
                }

                // Falls im Backup noch lose DB-Dateien direkt liegen (Rückwärtskompatibilität)
                CopyDirectory(tempExtractDir, targetDocsCompat);

                // The temp folder is deleted recursively once everything has been copied out of
                // it.
                Directory.Delete(tempExtractDir, true);

                // The restart launches a new instance from the running executable's path and then
                // shuts this one down. It happens only when MainModule is available.
                var currentProcess = Process.GetCurrentProcess();
                if (currentProcess.MainModule != null)
                {
                    Process.Start(currentProcess.MainModule.FileName);
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // Any exception from extraction, copying or deletion ends here: the busy flag is
                // cleared and the exception message is shown to the user.
                IsLoading = false;
                AppDialog.Show("Fehler bei der Wiederherstellung: " + ex.Message, "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Copies a folder tree recursively and overwrites existing files; a missing source returns
    /// silently. For example, src\a.txt and src\sub\b.txt become dest\a.txt and dest\sub\b.txt, and
    /// files already in dest that are not in src stay untouched.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destinationDir)
    {
        var dir = new System.IO.DirectoryInfo(sourceDir);
        if (!dir.Exists) return;

        System.IO.DirectoryInfo[] dirs = dir.GetDirectories();

        // CreateDirectory does nothing if the folder already exists, so restoring into an existing
        // target merges into it.
        System.IO.Directory.CreateDirectory(destinationDir);

        foreach (System.IO.FileInfo file in dir.GetFiles())
        {
            string targetFilePath = System.IO.Path.Combine(destinationDir, file.Name);
            file.CopyTo(targetFilePath, true);
        }

        foreach (System.IO.DirectoryInfo subDir in dirs)
        {
            string newDestinationDir = System.IO.Path.Combine(destinationDir, subDir.Name);
            CopyDirectory(subDir.FullName, newDestinationDir);
        }
    }
}

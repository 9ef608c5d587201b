/*
 * Encrypts the user's local documents into .aes files once, in a window that reports progress and
 * can be cancelled. When the window loads, RunMigrationAsync checks free disk space and cleans up
 * the old invoice folder. It then scans the documents folder in the background through
 * ShouldEncryptFile and encrypts each file under its own time limit. Only after a full success, or
 * after the user declines a retry, does UpdateSettingsFlag record completion in the settings JSON.
 * NeedsMigration reads that same flag, and the closing handler and the skip button share _cts with
 * the background work, so closing the window stops the loops at their next cancellation check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using Wpf.Ui.Controls;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.Views.Windows;

public partial class DocumentMigrationWindow : FluentWindow
{
    // Dateierweiterungen, die NIE verschlüsselt werden dürfen (keine Nutzer-Dokumente).
    private static readonly HashSet<string> IgnoredExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".aes", ".zip", ".db", ".bak", ".tmp", ".wal", ".shm", ".lnk", ".exe", ".dll", ".ini", ".db-wal", ".db-shm"
    };

    /// <summary>
    /// Passed unchanged to FileSecurityHelper.EncryptFileAsync for each document.
    /// </summary>
    private readonly string _dbPassword;
    private readonly string _appDataFolder;
    private readonly string _settingsPath;
    /// <summary>
    /// Set on every path that closes the window on purpose, so the Closing handler cancels _cts
    /// only when the user closes the window in the middle of the work.
    /// </summary>
    private bool _isMigrationFinished;
    /// <summary>
    /// Shared by the UI thread and the Task.Run loops; each loop polls IsCancellationRequested
    /// between files rather than passing the token into the file calls.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();

    /// <summary>Sicherheitsgrenze im RAM: eine Datei mit mehr als diesen Bytes ist keine
    /// normale Patientenakte (PDFs, Röntgen, Dokumente liegen deutlich darunter). So wird
    /// auch in einer falsch platzierten Dokumente-Ablage nie eine riesige Datei in den RAM
    /// geladen, statt sie ver-/entschlüsseln zu wollen.</summary>
    private const long MaxDocumentBytes = 50L * 1024L * 1024L;

    /// <summary>Mindest-Freiplatz auf dem App-Daten-Laufwerk.</summary>
    private const long MinAppDataFreeBytes = 25L * 1024L * 1024L;

    /// <summary>
    /// The settings path must match the one NeedsMigration builds, because both read or write the
    /// same flag.
    /// </summary>
    public DocumentMigrationWindow(string dbPassword)
    {
        InitializeComponent();
        _dbPassword = dbPassword;

        _appDataFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2");
        _settingsPath = System.IO.Path.Combine(_appDataFolder, AppSession.SettingsFileName);

        // The migration starts from Loaded rather than the constructor, so the controls exist and
        // the window is visible before the first await.
        Loaded += DocumentMigrationWindow_Loaded;
        Closing += DocumentMigrationWindow_Closing;
    }

    /// <summary>
    /// Runs on every close, including the Close() calls made by RunMigrationAsync; those set
    /// _isMigrationFinished first, so only a close by the user cancels the work.
    /// </summary>
    private void DocumentMigrationWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_isMigrationFinished)
        {
            // Nutzer schließt das Fenster → Migration abbrechen
            try { _cts.Cancel(); } catch { }
            _isMigrationFinished = true;
        }
    }

    /// <summary>
    /// DialogResult = false tells the caller that the flag was not set, so NeedsMigration keeps
    /// returning true on the next start.
    /// </summary>
    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        // Nutzer will die Verschlüsselung erstmal überspringen (z. B. wenn ein Dokument noch in
        // einem anderen Programm offen ist). Die Migration wird abgebrochen; beim nächsten Start
        // von SolreTo wird der Vorgang einfach erneut angeboten.
        try
        {
            BtnSkip.IsEnabled = false;
            TxtStatus.Text = "Wird übersprungen – SolreTo startet...";
            _cts.Cancel();
        }
        catch { }

        _isMigrationFinished = true;
        // Setting DialogResult throws in WPF if the window was not opened with ShowDialog, so it
        // is guarded and Close() follows anyway.
        try { DialogResult = false; } catch { }
        Close();
    }

    /// <summary>
    /// The handler is async void, so RunMigrationAsync catches everything itself; an exception
    /// escaping here would reach the dispatcher.
    /// </summary>
    private async void DocumentMigrationWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RunMigrationAsync();
    }

    /// <summary>
    /// A false result also covers unreadable and zero-length files; isCloudPlaceholder is set only
    /// for online-only files, so the caller counts just those as skipped.
    /// </summary>
    private static bool ShouldEncryptFile(string filePath, out long fileLength, out bool isCloudPlaceholder)
    {
        fileLength = 0;
        isCloudPlaceholder = false;

        // Endung ignorieren (z. B. .aes, .zip, .db …)
        string ext = System.IO.Path.GetExtension(filePath);
        // A file with no extension gets an empty string here and goes on to the other checks.
        if (!string.IsNullOrEmpty(ext) && IgnoredExtensions.Contains(ext))
            return false;

        // Backups / Sicherheitskopien nie verschlüsseln
        string fileName = System.IO.Path.GetFileName(filePath);
        if (fileName.StartsWith("SolreTo_Backup_", StringComparison.OrdinalIgnoreCase) ||
            fileName.StartsWith("Sicherheitskopie_", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("praxis_datenbank.db", StringComparison.OrdinalIgnoreCase))
            return false;

        // OneDrive/Cloud-Platzhalter nie anfassen: sie sind nur online verfügbar.
        if (SafeFile.IsCloudPlaceholder(filePath))
        {
            isCloudPlaceholder = true;
            return false;
        }

        // Nur normale Dateien einer vernünftigen Größe – so wird weder eine riesige Datei noch
        // eine komplette OneDrive-Videosammlung im RAM entschlüsselt.
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
                return false;

            fileLength = info.Length;
            // Empty files and anything over 52,428,800 bytes (50 × 1024 × 1024) are left alone; a
            // file of exactly that size still qualifies.
            if (fileLength <= 0 || fileLength > MaxDocumentBytes)
                return false;
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each early return after a cancellation check leaves the window alone, because the closing
    /// handler or the skip button is already closing it.
    /// </summary>
    private async Task RunMigrationAsync()
    {
        try
        {
            // 0. Speicherplatz auf dem App-Daten-Laufwerk prüfen.
            long appDataFreeBytes = -1;
            // DriveInfo needs a root such as "C:\"; if the root cannot be read, the free space
            // stays -1 and the check below is skipped.
            string appDataRoot = System.IO.Path.GetPathRoot(_appDataFolder) ?? @"C:\";
            try { appDataFreeBytes = new DriveInfo(appDataRoot).AvailableFreeSpace; } catch { }

            if (appDataFreeBytes >= 0 && appDataFreeBytes < MinAppDataFreeBytes)
            {
                long freeMb = appDataFreeBytes / (1024 * 1024);
                AppDialog.Show(
                    $"Auf deinem Systemlaufwerk ({appDataRoot}) ist fast kein Speicherplatz mehr frei ({freeMb} MB frei).\n\n" +
                    "Hinweis: Auch wenn Dokumente oder Backups auf eine andere Festplatte verschoben wurden, " +
                    "speichert Windows wichtige Systemdaten auf " + appDataRoot + ".\n\n" +
                    "Bitte schaffe auf diesem Laufwerk mindestens 100 MB Platz (z. B. Papierkorb leeren). " +
                    "Die Verschlüsselung wird beim nächsten Start automatisch nachgeholt.",
                    "Systemlaufwerk voll",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _isMigrationFinished = true;
                DialogResult = false;
                Close();
                return;
            }

            // 0b. Aufräumen: lokale Dateien im alten Rechnungsordner entfernen (nur online liegende
            // Cloud-Dateien bleiben), ein leerer Ordner wird gelöscht. Höchstens 4 Sekunden.
            TxtStatus.Text = "Prüfe Rechnungsdatenbank...";
            ProgressRing.IsIndeterminate = true;
            // The short delay lets the status text and spinning ring render before the background
            // work starts.
            await Task.Delay(300);
            // WhenAny with a 4-second delay only stops waiting; if the cleanup task is still
            // running, it keeps deleting files in the background.
            await Task.WhenAny(Task.Run(() =>
            {
                try
                {
                    string invoiceFolder = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Rechnungen");
                    if (!Directory.Exists(invoiceFolder)) return;

                    foreach (var f in Directory.EnumerateFiles(invoiceFolder, "*.*", SearchOption.AllDirectories))
                    {
                        if (_cts.IsCancellationRequested) return;
                        // Online-only cloud files are left in place; every other file in the
                        // invoice tree is deleted, subfolders included.
                        if (SafeFile.IsCloudPlaceholder(f)) continue; // Verweise nicht löschen
                        try { File.Delete(f); } catch { }
                    }
                    // Directory.Delete is non-recursive, so the folder is removed only if no files
                    // and no subfolders remain.
                    if (!Directory.EnumerateFileSystemEntries(invoiceFolder).Any())
                    {
                        try { Directory.Delete(invoiceFolder, false); } catch { }
                    }
                }
                catch { /* Aufräumen ist optional */ }
            }), Task.Delay(4000));

            if (_cts.IsCancellationRequested) return;

            string dokumenteOrdner = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "PraxismanagerV2", "Dokumente");

            bool allEncrypted = true;
            int skippedPlaceholders = 0;

            if (Directory.Exists(dokumenteOrdner))
            {
                // ── Schritt 1: Dateien im Hintergrund sammeln (max 10 Sek.) ──
                TxtStatus.Text = "Suche unverschlüsselte Dateien...";
                // The scan runs off the UI thread; if enumeration throws partway through, the
                // files found so far are still returned.
                var scanTask = Task.Run(() =>
                {
                    var files = new List<(string path, long length)>();
                    int skipped = 0;
                    try
                    {
                        foreach (var f in Directory.EnumerateFiles(dokumenteOrdner, "*.*", SearchOption.AllDirectories))
                        {
                            if (_cts.IsCancellationRequested) break;
                            if (ShouldEncryptFile(f, out long len, out bool placeholder))
                                files.Add((f, len));
                            else if (placeholder)
                                skipped++;
                        }
                    }
                    catch { /* Dateifehler ignorieren */ }
                    return (files, skipped);
                });

                // On timeout the scan task is abandoned. The flag stays unset, so the migration is
                // offered again next time.
                if (await Task.WhenAny(scanTask, Task.Delay(10_000)) != scanTask)
                {
                    // Scan hängt (Netzlaufwerk) → Migration wird erneut versucht
                    _isMigrationFinished = true;
                    DialogResult = false;
                    Close();
                    return;
                }

                (var files2, skippedPlaceholders) = await scanTask;

                if (files2.Count > 0)
                {
                    // ── Schritt 1b: Speicherplatz für die Verschlüsselung prüfen ──
                    // Jede .aes-Datei braucht so viel Platz wie die größte Originaldatei,
                    // da der Verschlüsselungsprozess die neue .aes-Datei anlegt, NOCH BEVOR
                    // die alte gelöscht wird (EncryptFileAsync schreibt .aes, dann File.Delete).
                    long maxBytes = files2.Max(f => f.length) + MaxDocumentBytes;
                    string drive = System.IO.Path.GetPathRoot(dokumenteOrdner) ?? @"C:\";
                    long freeBytes = -1;
                    try { freeBytes = new DriveInfo(drive).AvailableFreeSpace; } catch { }

                    if (freeBytes >= 0 && freeBytes < maxBytes)
                    {
                        long neededMb = (maxBytes + 1024 * 1024 - 1) / (1024 * 1024);
                        long freeMb = freeBytes / (1024 * 1024);
                        AppDialog.Show(
                            $"Für die Verschlüsselung deiner Dokumente ist auf dem Laufwerk ({drive}) nicht genug " +
                            $"Speicherplatz frei.\n\nFrei: {freeMb} MB\nBenötigt: ca. {neededMb} MB\n\n" +
                            "Bitte schaffe Platz auf dem Laufwerk. Die Verschlüsselung wird beim nächsten " +
                            "Start von SolreTo automatisch erneut versucht. Deine Dokumente bleiben " +
                            "bis dahin unverändert erhalten.",
                            "Zu wenig Speicherplatz", MessageBoxButton.OK, MessageBoxImage.Warning);

                        _isMigrationFinished = true;
                        DialogResult = false;
                        Close();
                        return;
                    }

                    ProgressRing.IsIndeterminate = false;
                    int current = 0;
                    int total = files2.Count;

                    // ── Schritt 2: Jede Datei verschlüsseln (max 15 Sek. je Datei) ──
                    foreach (var (file, _) in files2)
                    {
                        if (_cts.IsCancellationRequested) return;

                        current++;
                        // Example: file 3 of 12 shows 25 % and "3 von 12".
                        ProgressRing.Progress = ((double)current / total) * 100;
                        TxtCounter.Text = $"{current} von {total}";
                        TxtStatus.Text = $"Verschlüssele: {System.IO.Path.GetFileName(file)}";

                        // Verschlüsselung im Hintergrund. Bei Timeout markieren wir allEncrypted = false und
                        // gehen zur nächsten Datei weiter. Eventuelle .aes-Rückstände aus einem
                        // vorherigen Abbruch werden darin (im Hintergrund) bereinigt.
                        string file2 = file;
                        // The encrypted copy sits next to the original, so report.pdf becomes
                        // report.pdf.aes.
                        string encryptedPath = file2 + ".aes";
                        var encryptOneTask = Task.Run(async () =>
                        {
                            if (System.IO.File.Exists(encryptedPath))
                            {
                                try
                                {
                                    // Nur eine vollständige Kopie hat genau IV (16) + aufgefüllte AES-Blöcke.
                                    if (new FileInfo(encryptedPath).Length == 16L + (new FileInfo(file2).Length / 16 + 1) * 16)
                                    {
                                        // Verschlüsselte Kopie ist vollständig → Original löschen
                                        File.Delete(file2);
                                        return true;
                                    }
                                    File.Delete(encryptedPath);
                                }
                                catch { }
                            }
                            await FileSecurityHelper.EncryptFileAsync(file2, encryptedPath, _dbPassword);
                            // The original is deleted only after EncryptFileAsync has finished
                            // without throwing, so the user never has neither file.
                            File.Delete(file2);
                            return true;
                        });

                        try
                        {
                            // On a timeout the encryption task keeps running and may still finish
                            // and delete the original. A cancel completes the delay task instead,
                            // so the file counts as unencrypted and the cancellation check at the
                            // top of the next pass returns.
                            var done = await Task.WhenAny(encryptOneTask, Task.Delay(15_000, _cts.Token));
                            if (done != encryptOneTask)
                            {
                                // Datei brauchte zu lange → als nicht-verschlüsselt markieren, aber weitermachen
                                allEncrypted = false;
                                continue;
                            }
                            // Awaiting the finished task rethrows its exception into the catch
                            // blocks below.
                            await encryptOneTask;
                        }
                        catch (OperationCanceledException)
                        {
                            return; // Nutzer-Abbruch
                        }
                        catch (Exception)
                        {
                            allEncrypted = false;
                            // Aufgeräumt im Hintergrund (unabhängig vom GUI-Thread)
                            await Task.Run(() =>
                            {
                                try
                                {
                                    // The .aes copy is removed only while the original still
                                    // exists, so a failure after the original was deleted keeps
                                    // the only remaining copy.
                                    if (File.Exists(file2) && File.Exists(encryptedPath))
                                        File.Delete(encryptedPath);
                                }
                                catch { }
                            });
                            continue;
                        }
                    }
                }

            }

            if (_cts.IsCancellationRequested) return;

            // ── Schritt 3: Ergebnis prüfen ──
            if (!allEncrypted || skippedPlaceholders > 0)
            {
                // When online-only files were skipped, that message replaces the generic one, even
                // if some encryptions also failed.
                string skipHint = skippedPlaceholders > 0
                    ? $"Es wurden {skippedPlaceholders} Datei(en) übersprungen, weil sie nur online in OneDrive liegen " +
                      "(„Speicherplatz freigeben“) und nicht lokal auf der Festplatte gespeichert sind.\n\n"
                    : "Nicht alle Dokumente konnten verschlüsselt werden (z. B. wegen zu wenig Speicherplatz " +
                      "oder gesperrten Dateien).\n\n";

                var result = AppDialog.Show(
                    skipHint + "Soll die Verschlüsselung dieser restlichen Dateien beim nächsten Start erneut versucht werden?\n\n" +
                    "(Klicke auf 'Nein', um das Update als abgeschlossen zu markieren – deine bestehenden " +
                    "Dokumente funktionieren trotzdem weiterhin.)",
                    "Verschlüsselung unvollständig",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Answering No marks the migration complete, so the remaining files are never
                // offered again. Answering Yes leaves the flag unset and returns false.
                if (result == MessageBoxResult.No)
                    UpdateSettingsFlag(); // Als abgeschlossen markieren

                _isMigrationFinished = true;
                DialogResult = result == MessageBoxResult.No;
                Close();
                return;
            }

            // Alle Dateien verschlüsselt ODER keine lokalen Alt-Dateien → Flag setzen
            UpdateSettingsFlag();

            ProgressRing.IsIndeterminate = false;
            ProgressRing.Progress = 100;
            TxtCounter.Text = "";
            TxtStatus.Text = "Fertig! SolreTo wird gestartet...";
            // The pause keeps the finished message visible before the window closes.
            await Task.Delay(600);

            _isMigrationFinished = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // After a cancellation the window is already closing, so no error dialog is shown.
            if (!_cts.IsCancellationRequested)
            {
                AppDialog.Show(
                    "Ein unerwarteter Fehler ist bei der Datenverschlüsselung aufgetreten:\n" + ex.Message,
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            _isMigrationFinished = true;
            // DialogResult is not set here and the flag stays unset, so NeedsMigration reports
            // true again on the next start.
            Close();
        }
    }

    /// <summary>
    /// The settings are read and written back whole, so other fields survive as long as
    /// AppSettingsModel declares them. A missing file starts from "{}".
    /// </summary>
    private void UpdateSettingsFlag()
    {
        // Settings-Datei sicher aktualisieren: bestehende Werte beibehalten
        string content = string.Empty;
        try
        {
            string json = System.IO.File.Exists(_settingsPath) ? System.IO.File.ReadAllText(_settingsPath) : "{}";
            var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AppSettingsModel();
            settings.HasMigratedDocumentsToAes = true;
            content = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            SafeFile.WriteAllText(_settingsPath, content);
        }
        catch
        {
            // The plain write is attempted only if serialization succeeded. If reading or parsing
            // failed, content is still empty and the file is left untouched.
            try { if (!string.IsNullOrEmpty(content)) System.IO.File.WriteAllText(_settingsPath, content); } catch { }
        }
    }

    /// <summary>Prüft ob eine Dokumenten-Migration nötig ist</summary>
    public static bool NeedsMigration()
    {
        string dataDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2");
        string settingsPath = System.IO.Path.Combine(dataDir, AppSession.SettingsFileName);

        // Keine Settings-Datei = noch nie gestartet → keine Migration
        if (!System.IO.File.Exists(settingsPath))
            return false;

        try
        {
            string json = System.IO.File.ReadAllText(settingsPath);
            // Returns null for a file containing the JSON literal null, which the next line treats
            // as needing migration.
            var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Migration nur wenn Flag noch false UND Settings existieren
            return settings == null || !settings.HasMigratedDocumentsToAes;
        }
        catch { return true; }
    }
}

/*
 * Builds backup archives of the local database files, a settings file with its credentials
 * blanked, library files, logos, optional cloud data and, in full runs, the documents folder. Each
 * archive is encrypted with AES-256-GCM under a PBKDF2 key and stored in the configured folder or
 * a local fallback. Automatic runs enter through ExecuteBackupWithProgressAsync, which uses a
 * persisted counter to make every third run a full one. Manual runs enter through
 * RunManualBackupAsync, and both end in RunBackupInternalAsync, which a single-slot semaphore
 * keeps to one run at a time. The archive is written to a uniquely named staging file, closed,
 * encrypted in place by EncryptBackupFile, then moved to its final name before old backups are
 * pruned. The static OpenBackupArchiveRead and ExtractBackupToDirectory read back a plain ZIP or
 * the encrypted format, deriving the same key through ResolveLicenseKey and DeriveBackupKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.IO.Compression;
using Wpf.Ui.Controls;
using Wpf.Ui;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// BackupService — erstellt automatische und manuelle Sicherungen und verschluesselt
    /// das Sicherungs-Archiv mit «AES-256-GCM».
    ///
    /// Byte-Layout einer verschluesselten Sicherung (HeaderSize = 50 Bytes; Tag = 16 Bytes):
    /// [0..5)    BackupMagic           = "NDBK1"
    /// [5..6)    Modus                 = 0x01 oder 0x02 (Schluessel-Quelle)
    /// [6..22)   PBKDF2-Salt           = 16 Byte zufaelliges Salt (PBKDF2-SHA256, 100k Iter.)
    /// [22..34)  GCM-Nonce             = 12 Byte, frisch zufaellig je Backup
    /// [34..50)  AES-GCM-Auth-Tag      = 16 Byte
    /// [50..N)   AES-GCM-Ciphertext    = ZIP-Nutzdaten in Klartext-Groesse
    /// </summary>
    /// <remarks>
    /// <para>Der Lese-Pfad (<see cref="OpenBackupArchiveRead"/>) unterscheidet anhand der ersten Bytes zwischen
    /// einem unverschluesselten ZIP und dem AES-256-GCM-Format. Der Schluessel stammt aus
    /// <see cref="DeriveBackupKey"/>.</para>
    /// </remarks>
    public class BackupService : IBackupService
    {
        private readonly IDatabaseService _databaseService;
        private readonly IAuditLogService _auditLogService;
        private readonly ISnackbarService _snackbarService;
        /// <summary>
        /// Roaming application-data folder that holds the settings file, the Database subfolder,
        /// the counter file and the cloud marker file.
        /// </summary>
        private readonly string _appDataFolder;
        /// <summary>
        /// Documents folder that is walked recursively, but only in full backups.
        /// </summary>
        private readonly string _docFolder;
        /// <summary>
        /// Holds the counter as plain integer text, which CheckAndIncrementCounter reads and
        /// rewrites.
        /// </summary>
        private readonly string _counterFilePath;
        /// <summary>
        /// Initial and maximum count of 1, so only one RunBackupInternalAsync body runs at a time;
        /// that method's finally block releases the slot.
        /// </summary>
        private readonly SemaphoreSlim _backupLock = new SemaphoreSlim(1, 1);

        // Kopf verschluesselter Backups (AES-256-GCM), 50 Bytes:
        //   [0..5)   BackupMagic: NDBK1
        //   [5..6)   Modus: 0x01 = an einen Lizenzschluessel gebunden (PBKDF2),
        //                   0x02 = unlizenzierter Fallback-Schluessel (PBKDF2).
        //   [6..22)  PBKDF2-Salt (16 zufaellige Bytes).
        //   [22..34) AES-GCM-Nonce, 12 Byte, frisch zufaellig je Backup.
        //   [34..50) GCM-Authentifizierungs-Tag (16 Byte).
        //   [50..N)  AES-GCM-Ciphertext = ZIP-Nutzdaten (Laenge = Plaintext-Laenge).
        private static readonly byte[] BackupMagic = System.Text.Encoding.ASCII.GetBytes("NDBK1");
        private const int BackupMagicSize = 5;
        private const byte ModeLicensed = 0x01;   // PBKDF2-(Lizenz, Salt, 100k)
        private const byte ModeUnlicensedFallback = 0x02; // PBKDF2-(UNLICENSED, Salt, 100k)
        private const int SaltSize = 16;
        /// <summary>
        /// AesGcm accepts only a 12-byte nonce, and 16 bytes is the largest tag size it supports.
        /// </summary>
        private const int NonceSize = 12;
        private const int TagSize = 16;
        /// <summary>
        /// 5 + 1 + 16 + 12 + 16 = 50, so the ciphertext starts at offset 50, and the reader rejects
        /// any encrypted file shorter than that.
        /// </summary>
        private const int HeaderSize = BackupMagicSize + 1 + SaltSize + NonceSize + TagSize; // = 50
        private const int Pbkdf2Iterations = 100_000;

        /// <summary>
        /// Only stores dependencies and computes paths; folders are created later by
        /// CheckAndIncrementCounter and by the backup run.
        /// </summary>
        public BackupService(IDatabaseService databaseService, IAuditLogService auditLogService, ISnackbarService snackbarService)
        {
            _databaseService = databaseService;
            _auditLogService = auditLogService;
            _snackbarService = snackbarService;
            _appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            _docFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");

            _counterFilePath = Path.Combine(_appDataFolder, "backup_counter.txt");
        }

        /// <summary>
        /// Returns the configured backup folder from the settings file when it is set and not
        /// inside another Windows user's profile; in every other case it returns the default
        /// folder.
        /// </summary>
        private string GetBackupFolder()
        {
            var defaultFolder = SafeFile.DefaultBackupFolder();
            var settingsPath = Path.Combine(_appDataFolder, AppSession.SettingsFileName);
            if (File.Exists(settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(settingsPath);
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    var customPath = settings?.Praxis?.BackupFolderPath;
                    if (!string.IsNullOrWhiteSpace(customPath))
                    {
                        // Ein Pfad im Profil eines anderen Windows-Benutzers ist nicht beschreibbar:
                        // Einstellung zuruecksetzen und den Standardordner verwenden.
                        if (SafeFile.IsForeignUserProfilePath(customPath))
                        {
                            try
                            {
                                // The non-null assertions hold because customPath was read through
                                // settings.Praxis. Blanking the path and rewriting the file lets
                                // later runs go straight to the default. A failed rewrite is
                                // ignored, and the default is still returned.
                                settings!.Praxis!.BackupFolderPath = string.Empty;
                                var out_ = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                                SafeFile.WriteAllText(settingsPath, out_);
                            }
                            catch { }
                            return defaultFolder;
                        }
                        return customPath;
                    }
                }
                catch (Exception ex)
                {
                    // The log task is discarded so the method stays synchronous; any read or parse
                    // failure ends in the default folder below.
                    _ = _auditLogService.LogActionAsync("System", "Backup", "ERROR", "Fehler beim Lesen des Backup-Pfads: " + ex.Message);
                }
            }
            return defaultFolder;
        }

        /// <summary>
        /// Prüft den Zähler und implementiert das Counter-Rollover (1, 2, 3 -> Action).
        /// Gibt true zurück, wenn diese Sitzung das vollständige Backup auslösen soll (alle 3. Start).
        /// </summary>
        private bool CheckAndIncrementCounter()
        {
            // Starts at 1, so a missing or unparseable file counts as the first run. Trace: with
            // no file, "1" is written and false returned. "1" becomes 2, false. "2" becomes 3, so
            // "0" is written and true returned. The next run reads "0" and writes "1". The result
            // is that every third call returns true.
            int count = 1;
            try
            {
                if (File.Exists(_counterFilePath))
                {
                    if (int.TryParse(File.ReadAllText(_counterFilePath), out var c))
                    {
                        count = c + 1;
                    }
                }
            }
            catch { }

            // If the folder or file cannot be written, the result is still decided from the
            // computed count, which is then not persisted.
            try
            {
                if (!Directory.Exists(_appDataFolder))
                    Directory.CreateDirectory(_appDataFolder);

                // Using >= rather than == also catches stored values above 2; writing "0" restarts
                // the cycle.
                if (count >= 3)
                {
                    File.WriteAllText(_counterFilePath, "0");
                    return true;
                }
                else
                {
                    File.WriteAllText(_counterFilePath, count.ToString());
                    return false;
                }
            }
            catch { return count >= 3; }
        }

        /// <summary>
        /// Runs the automatic path with no progress reporting.
        /// </summary>
        public Task ExecuteSilentBackupAsync()
        {
            return ExecuteBackupWithProgressAsync(null);
        }

        public async Task ExecuteBackupWithProgressAsync(Action<string, int>? progressAction)
        {
            // Dry-Run: In der Sandbox wird keine Sicherung erstellt oder im Hintergrund gestartet.
            if (_databaseService.IsSandboxMode) return;

            // The counter advances before the free-space check. A run downgraded below therefore
            // still uses up its turn as the full run of the cycle.
            bool isFullBackup = CheckAndIncrementCounter();

            // Bei unter 2 GB freiem Speicher nur SCHNELLE Sicherung ausführen (ohne Dokumente).
            long freeMb = SafeFile.GetFreeSpaceMb();
            // A negative value is not treated as low space. Only 0 to 2047 MB forces a quick
            // backup, which leaves out the documents folder.
            if (freeMb >= 0 && freeMb < 2048)
            {
                isFullBackup = false;
            }

            await RunBackupInternalAsync(isFullBackup, progressAction);
        }

        /// <summary>
        /// Manuelle Sicherung aus der UI: wartet auf ein laufendes Backup und sichert Cloud-Daten
        /// unabhaengig vom 12-Stunden-Takt.
        /// </summary>
        public async Task RunManualBackupAsync(bool fullBackup, Action<string, int>? progressCallback = null)
        {
            // manual: true makes the run wait for the lock instead of skipping, export cloud data
            // regardless of the 12-hour marker, and include documents even when a cloud connection
            // exists. No counter or free-space check applies here; fullBackup is used as given.
            await RunBackupInternalAsync(fullBackup, progressCallback, manual: true);
        }

        /// <summary>
        /// «AES-256-GCM»-Schlüssel aus (Lizenzschlüssel, Salt) per PBKDF2-SHA256 ableiten.
        /// Ohne Lizenzschlüssel wird der feste Bezeichner "UNLICENSED" verwendet.
        /// </summary>
        private static byte[] DeriveBackupKey(byte mode, string? licenseKey, byte[] salt)
        {
            // Only mode 0x01 with a non-blank key uses the license text, trimmed and upper-cased,
            // so " abc-1 " and "ABC-1" yield the same key. Mode 0x02, or a blank key, always uses
            // the fixed UNLICENSED label. The label's UTF-8 bytes serve as the PBKDF2 password.
            string label = mode == ModeLicensed && !string.IsNullOrWhiteSpace(licenseKey)
                ? licenseKey.Trim().ToUpperInvariant() + "|SolreTo.Backup.v1"
                : "UNLICENSED|SolreTo.Backup.v1";

            // Produces 32 bytes, the AES-256 key size. The same mode, key text and salt always
            // give the same key, which is how OpenBackupArchiveRead rebuilds it from the stored
            // salt.
            return Rfc2898DeriveBytes.Pbkdf2(
                password: System.Text.Encoding.UTF8.GetBytes(label),
                salt: salt,
                iterations: Pbkdf2Iterations,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: 32);
        }

        /// <summary>
        /// Liefert den aktuell gueltigen Lizenzschluessel fuer die Backup-Ver-/Entschluesselung.
        /// Primaer ueber den <see cref="AppLicenseManager"/>; schlaegt das fehl, werden die
        /// Einstellungs-Dateien direkt gelesen.
        /// </summary>
        private static string? ResolveLicenseKey(string? licenseKeyOverride = null)
        {
            // An explicit override wins, so callers that already know the key skip both lookups.
            if (!string.IsNullOrWhiteSpace(licenseKeyOverride))
            {
                return licenseKeyOverride.Trim();
            }

            try
            {
                // Exceptions from the license manager are swallowed so that the settings files can
                // still be tried.
                var key = AppLicenseManager.GetCurrentLicense().LicenseKey;
                if (!string.IsNullOrWhiteSpace(key)) return key.Trim();
            }
            catch { /* ignored – direkter Zugriff auf die Einstellungen folgt */ }

            try
            {
                var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                // Only these two settings files are read, in this order, and the first non-blank
                // Praxis.LicenseKey wins. Because the try wraps the loop, an exception on the
                // first file ends the search with null.
                foreach (var p in new[] { AppSession.SettingsFileName + ".bak", "settings.vor_ultra_switch.json" })
                {
                    var full = Path.Combine(baseDir, p);
                    if (!File.Exists(full)) continue;
                    var json = File.ReadAllText(full);
                    var s = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    var key = s?.Praxis?.LicenseKey;
                    if (!string.IsNullOrWhiteSpace(key)) return key.Trim();
                }
            }
            catch { /* ignored */ }

            // A null result makes EncryptBackupFile choose mode 0x02, and makes
            // OpenBackupArchiveRead refuse mode 0x01 archives.
            return null;
        }

        /// <summary>
        /// Verschlüsselt eine bestehende .zip in-place mit <c>AES-256-GCM</c>.
        ///
        /// <para>Das resultierende Byte-Layout ist:
        /// <c>[0..5) "NDBK1" | [5..6) Modus | [6..22) Salt | [22..34) Nonce | [34..50) Tag | [50..N) Ciphertext</c>.
        /// Jedes Backup bekommt frische Salt- und Nonce-Werte.</para>
        /// </summary>
        /// <param name="zipFilePath">Pfad zum (bereits erzeugten) Backup-ZIP, das in-place verschlüsselt wird.</param>
        /// <param name="licenseKey">Optionaler Schlüssel-Override; ohne Lizenzschlüssel greift der
        /// Fallback-Schlüssel "UNLICENSED".</param>
        public static void EncryptBackupFile(string zipFilePath, string? licenseKey = null)
        {
            var effectiveKey = ResolveLicenseKey(licenseKey);
            // The mode byte records which label fed the key derivation, so the reader knows
            // whether it must resolve a license key.
            byte mode = !string.IsNullOrWhiteSpace(effectiveKey) ? ModeLicensed : ModeUnlicensedFallback;

            // A fresh random salt and nonce on every call mean no two backups share a key and
            // nonce pair, even under the same license. Both values are stored unencrypted in the
            // header so decryption can reuse them.
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(NonceSize);
            // Left zeroed here; Encrypt fills it with the authentication tag.
            var tag = new byte[TagSize];

            var key = DeriveBackupKey(mode, effectiveKey, salt);
            // The whole archive is held in memory as both plaintext and ciphertext buffers; GCM
            // output has exactly the plaintext length.
            var plaintext = File.ReadAllBytes(zipFilePath);
            var ciphertext = new byte[plaintext.Length];

            using (var gcm = new System.Security.Cryptography.AesGcm(key, TagSize))
            {
                gcm.Encrypt(nonce, plaintext, ciphertext, tag);
            }

            // Writing to a side file and then replacing the original means a failure mid-write
            // leaves the unencrypted ZIP intact rather than a truncated archive.
            var tmpOut = zipFilePath + ".enc.tmp";
            try
            {
                using (var fs = new FileStream(tmpOut, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // This field order must match the offsets OpenBackupArchiveRead slices: magic,
                    // mode, salt, nonce, tag, then ciphertext.
                    fs.Write(BackupMagic, 0, BackupMagic.Length);
                    fs.WriteByte(mode);
                    fs.Write(salt, 0, SaltSize);
                    fs.Write(nonce, 0, NonceSize);
                    fs.Write(tag, 0, TagSize);
                    fs.Write(ciphertext, 0, ciphertext.Length);
                }

                // Replaces the plaintext ZIP under the same name, so the encrypted output keeps
                // the .zip extension.
                File.Move(tmpOut, zipFilePath, overwrite: true);
            }
            catch
            {
                // Cleanup failures are ignored so that the original exception is the one rethrown
                // to the caller.
                try
                {
                    if (File.Exists(tmpOut))
                        File.Delete(tmpOut);
                }
                catch { /* ignored */ }
                throw;
            }
        }

        /// <summary>
        /// Oeffnet ein Backup (Klartext-<c>PK\x03\x04</c>-ZIP oder <c>NDBK1</c>-AES-256-GCM-Archiv) und liefert
        /// ein <see cref="ZipArchive"/> im Lesemodus. Der Aufrufer muss das Archiv disposen.
        ///
        /// <para>Fehlerhafte Daten oder ein fehlender Lizenzschluessel fuer ein lizenzgebundenes Backup
        /// fuehren zu einer Ausnahme.</para>
        /// </summary>
        /// <param name="backupPath">Pfad zum Backup (verschluesselt oder unverschluesselt).</param>
        /// <param name="licenseKeyOverride">Optionaler Schluessel-Override.</param>
        public static ZipArchive OpenBackupArchiveRead(string backupPath, string? licenseKeyOverride = null)
        {
            // Header probeweise lesen, um das Format zu erkennen.
            byte[] headerProbe = new byte[BackupMagicSize];
            int probeRead;
            using (var fs = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A single Read may return fewer than five bytes. probeRead is checked before the
                // bytes are trusted, so empty or very short files fall through to the
                // unknown-format exception.
                probeRead = fs.Read(headerProbe, 0, headerProbe.Length);
            }

            // ZIP leader (PK\x03\x04): the payload is already a regular ZIP.
            if (probeRead >= 4 && headerProbe[0] == 0x50 && headerProbe[1] == 0x4B && headerProbe[2] == 0x03 && headerProbe[3] == 0x04)
            {
                // Plain archives are opened directly from disk without any key lookup.
                return ZipFile.OpenRead(backupPath);
            }

            // NDBK1 file (5-byte file signature).
            if (probeRead == BackupMagicSize && headerProbe.AsSpan().SequenceEqual(BackupMagic))
            {
                // The whole file is read so that the header fields and the ciphertext can be
                // sliced from one buffer.
                var fileBytes = File.ReadAllBytes(backupPath);
                if (fileBytes.Length < HeaderSize)
                    throw new InvalidDataException("Verschlüsseltes Backup ist beschädigt oder unvollständig.");

                // Byte 5 holds the mode; any value other than 0x01 or 0x02 is rejected before a
                // key is derived.
                byte mode = fileBytes[BackupMagicSize];
                if (mode != ModeLicensed && mode != ModeUnlicensedFallback)
                    throw new NotSupportedException($"Unbekannter Backup-Verschlüsselungsmodus: 0x{mode:X2}");

                // Offsets: salt at 6, nonce at 22, tag at 34, and ciphertext from 50 to the end of
                // the file. ToArray copies each range into its own buffer.
                var salt = fileBytes.AsSpan(BackupMagicSize + 1, SaltSize).ToArray();
                var nonce = fileBytes.AsSpan(BackupMagicSize + 1 + SaltSize, NonceSize).ToArray();
                var tag = fileBytes.AsSpan(BackupMagicSize + 1 + SaltSize + NonceSize, TagSize).ToArray();
                var ciphertext = fileBytes.AsSpan(HeaderSize).ToArray();

                // Mode 0x02 never looks up a license key; DeriveBackupKey then falls back to the
                // fixed label.
                string? effectiveKey = mode == ModeLicensed ? ResolveLicenseKey(licenseKeyOverride) : null;
                if (mode == ModeLicensed && string.IsNullOrWhiteSpace(effectiveKey))
                    throw new CryptographicException("Dieses Backup ist mit einem Lizenzschlüssel verschlüsselt. Bitte zuerst die Lizenz aktivieren.");

                // If the license resolved now differs from the one used at encryption, the derived
                // key differs too. Decrypt then fails the tag check with a CryptographicException
                // rather than returning wrong data.
                var key = DeriveBackupKey(mode, effectiveKey, salt);
                using (var gcm = new System.Security.Cryptography.AesGcm(key, TagSize))
                {
                    // Plaintext is written back into the ciphertext buffer, so no second array is
                    // allocated.
                    gcm.Decrypt(nonce, ciphertext, tag, ciphertext);
                }

                // With leaveOpen: false the archive owns the read-only MemoryStream, and disposing
                // the archive releases it.
                var ms = new MemoryStream(ciphertext, 0, ciphertext.Length, writable: false);
                return new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
            }

            // Reached for files shorter than five bytes and for files starting with neither
            // signature.
            throw new InvalidDataException("Unbekanntes Backup-Format (weder NDBK1 noch ZIP).");
        }

        /// <summary>
        /// Entschluesselt (falls noetig) und extrahiert den Inhalt eines Backups nach
        /// <paramref name="destinationDirectory"/>; vorhandene Dateien werden ueberschrieben.
        /// </summary>
        /// <param name="backupPath">Pfad zum Backup.</param>
        /// <param name="destinationDirectory">Ziel-Verzeichnis.</param>
        /// <param name="licenseKeyOverride">Optionaler Schluessel-Override.</param>
        public static void ExtractBackupToDirectory(string backupPath, string destinationDirectory, string? licenseKeyOverride = null)
        {
            // The using declaration disposes the archive when the method ends, after extraction
            // has finished.
            using var zip = OpenBackupArchiveRead(backupPath, licenseKeyOverride);
            zip.ExtractToDirectory(destinationDirectory, overwriteFiles: true);
        }

        /// <summary>
        /// Entfernt Verbindungsstrings und Datenbank-Kennwoerter aus der Konfiguration, bevor sie
        /// ins Backup geschrieben wird.
        /// </summary>
        private static string SanitizeSettingsJsonForBackup(string rawJson)
        {
            // Blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(rawJson)) return rawJson;
            try
            {
                // A root that is not a JSON object, or any parse error caught below, returns the
                // input text unchanged.
                var node = JsonNode.Parse(rawJson) as JsonObject;
                if (node == null) return rawJson;
                // CloudConnectionString is blanked even when absent, which adds the property. The
                // other three keys are blanked only if present, so no new properties appear for
                // them.
                if (node["Praxis"] is JsonObject pra)
                {
                    // Die Cloud-Zugangsdaten gehoeren NICHT ins Backup.
                    pra["CloudConnectionString"] = string.Empty;
                    if (pra.ContainsKey("DbPassword")) pra["DbPassword"] = string.Empty;
                    if (pra.ContainsKey("DatabasePassword")) pra["DatabasePassword"] = string.Empty;
                    if (pra.ContainsKey("ConnectionString")) pra["ConnectionString"] = string.Empty;
                }
                // Relaxed escaping keeps non-ASCII text such as umlauts readable in the saved JSON
                // instead of turning it into escape sequences.
                return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            }
            catch { return rawJson; }
        }

        /// <summary>
        /// Fügt eine Datei als Eintrag hinzu. Fehler werden nur bei <paramref name="throwOnError"/> weitergereicht,
        /// sonst wird die Datei uebersprungen.
        /// </summary>
        private void AddFileToArchive(ZipArchive archive, string sourceFilePath, string entryName, CompressionLevel compressionLevel, bool throwOnError = false)
        {
            // Missing files and cloud placeholders are skipped silently, even when throwOnError is
            // set.
            if (!File.Exists(sourceFilePath) || SafeFile.IsCloudPlaceholder(sourceFilePath))
                return;

            // Datei mit FileShare.ReadWrite lesen, damit eine parallel offene Datenbankverbindung weiterarbeiten kann.
            try
            {
                // The entry is created before the source is opened. Both streams are disposed at
                // the end of the try block, which completes the entry.
                using var entryStream = archive.CreateEntry(entryName, compressionLevel).Open();
                using var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                sourceStream.CopyTo(entryStream);
            }
            catch
            {
                // Only the main database copy passes throwOnError: true, so a failure there aborts
                // the whole backup; any other file that fails is simply left out.
                if (throwOnError)
                    throw;
            }
        }

        /// <summary>
        /// Liefert den Cloud-Verbindungsstring aus der lokalen Konfiguration, wenn die Cloud-Datenbank
        /// aktiv ist und die Lizenzstufe ULTRA ist; sonst null (auch in der Sandbox und bei Fehlern).
        /// </summary>
        private string? GetCloudConnectionString()
        {
            // Rereads the settings file on every call. The backup run calls it once before the
            // cloud export and again during pruning, and each call sees the settings as they are
            // at that moment.
            try
            {
                // In der Sandbox wird kein Cloud-Backup aus der Testumgebung erstellt.
                if (_databaseService.IsSandboxMode) return null;

                var configPath = Path.Combine(_appDataFolder, AppSession.SettingsFileName);
                if (!File.Exists(configPath)) return null;
                var json = File.ReadAllText(configPath);
                var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                var praxis = settings?.Praxis;
                if (praxis == null || !praxis.UseCloudDatabase || string.IsNullOrWhiteSpace(praxis.CloudConnectionString))
                {
                    return null;
                }

                // Cloud-Sync ist eine ULTRA-Funktion — nach einer Herabstufung laeuft kein Cloud-Backup mehr mit.
                if (!string.Equals(praxis.LicenseTier?.Trim(), "ULTRA", StringComparison.OrdinalIgnoreCase))
                {
                    // The tier is compared trimmed and case-insensitively, so " ultra " also
                    // qualifies.
                    return null;
                }

                return praxis.CloudConnectionString;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Stores the DateTime.Now ticks of the last successful cloud export, in local time.
        /// </summary>
        private string CloudMarkerPath => Path.Combine(_appDataFolder, "backup_cloud_last.txt");
        /// <summary>
        /// The export is due when the stored time lies more than 12 hours back; for example, a
        /// marker at 08:00 and a current time of 20:01 make it due. A missing, unreadable or
        /// unparseable marker also counts as due.
        /// </summary>
        private bool CloudBackupDue()
        {
            try
            {
                if (File.Exists(CloudMarkerPath)
                    && long.TryParse(File.ReadAllText(CloudMarkerPath), out var ticks))
                {
                    return DateTime.Now - new DateTime(ticks) > TimeSpan.FromHours(12);
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Called only after a successful export. A failed marker write is ignored, so the next
        /// automatic run simply exports again.
        /// </summary>
        private void MarkCloudBackupDone()
        {
            try { File.WriteAllText(CloudMarkerPath, DateTime.Now.Ticks.ToString()); }
            catch { }
        }

        /// <summary>
        /// Performs one complete backup: staging archive, encryption, placement, pruning and
        /// logging. Every exception is caught here and reported through the audit log and a
        /// snackbar, so callers never observe a failure.
        /// </summary>
        private async Task RunBackupInternalAsync(bool isFullBackup, Action<string, int>? progressAction, bool manual = false)
        {
            // Ein manuelles Backup wartet auf ein laufendes; ein automatisches wird uebersprungen,
            // wenn bereits ein Backup laeuft.
            if (!manual)
            {
                // WaitAsync(0) returns false at once when another backup holds the slot, so the
                // automatic run ends without waiting. The wait happens before the try, so finally
                // releases only a slot this call really holds.
                if (!await _backupLock.WaitAsync(0))
                    return;
            }
            else
            {
                await _backupLock.WaitAsync();
            }

            // Das Staging-ZIP liegt in einem lokalen AppData-Ordner mit eindeutigem Namen.
            string? stagingZipPath = null;

            try
            {
                // The work runs on a thread-pool thread. progressAction is therefore called off
                // the UI thread, while snackbars are routed through the application dispatcher.
                await Task.Run(async () =>
                {
                    progressAction?.Invoke("Lese Konfiguration...", 5);
                    // Read once, then reused by the documents filter and by the final placement.
                    var requestedBackupFolder = GetBackupFolder();

                    var localBackupFolder = SafeFile.LocalAppDataBackupFolder;
                    Directory.CreateDirectory(localBackupFolder);

                    progressAction?.Invoke("Datenbank-Wartung wird durchgeführt...", 10);
                    await _databaseService.RunGarbageCollectorAsync();

                    var now = DateTime.Now;
                    string typeText = isFullBackup ? "VOLL" : "SCHNELL";

                    // Namensformat: SolreTo_Backup_VOLL_20240630_123000.zip
                    string zipFileName = $"SolreTo_Backup_{typeText}_{now:yyyyMMdd_HHmmss}.zip";
                    // The random GUID keeps repeated runs within the same second from colliding.
                    // The leading ".staging_" prefix keeps the file out of the backup-name
                    // patterns used when pruning.
                    stagingZipPath = Path.Combine(localBackupFolder, $".staging_{Guid.NewGuid():N}_{zipFileName}");

                    progressAction?.Invoke($"Erstelle {typeText}-Sicherung...", 20);

                    // Filled from the settings file in step 2 and passed to EncryptBackupFile as
                    // the key override; if it stays null, the key is resolved there instead.
                    string? pendingLicenseKeyForEncryption = null;

                    // FileShare.None stops other processes from opening the staging file while it
                    // is being built.
                    using (var fs = new FileStream(stagingZipPath!, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        progressAction?.Invoke("Sichere Datenbank & Einstellungen...", 30);

                        // 1. Datenbanken sichern. Die Hauptdatenbank wird ueber einen Snapshot gesichert,
                        // falls dieser erstellt werden kann.
                        var dbFolder = Path.Combine(_appDataFolder, "Database");
                        if (Directory.Exists(dbFolder))
                        {
                            foreach (var dbFile in Directory.GetFiles(dbFolder))
                            {
                                var filename = Path.GetFileName(dbFile);
                                // SQLite side files and files marked as corrupt are not archived.
                                if (filename.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) ||
                                    filename.EndsWith("-shm", StringComparison.OrdinalIgnoreCase) ||
                                    filename.Contains(".corrupt_", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                if (string.Equals(filename, "praxis_datenbank.db", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The snapshot goes to the local backup folder under a unique
                                    // name. It is stored in the archive under the live file's
                                    // name, so a restore finds the usual file name.
                                    var snapshotPath = Path.Combine(localBackupFolder, $".snap_{Guid.NewGuid():N}_{filename}");
                                    try
                                    {
                                        var exportedSnapshot = await _databaseService.CreateSqliteBackupSnapshotAsync(snapshotPath);
                                        // Without a snapshot, the live file is read with shared
                                        // access instead. Either way, throwOnError: true lets a
                                        // failed copy abort the run.
                                        if (exportedSnapshot && File.Exists(snapshotPath))
                                        {
                                            AddFileToArchive(archive, snapshotPath, Path.Combine("Database", filename), CompressionLevel.Optimal, throwOnError: true);
                                        }
                                        else
                                        {
                                            AddFileToArchive(archive, dbFile, Path.Combine("Database", filename), CompressionLevel.Optimal, throwOnError: true);
                                        }
                                    }
                                    finally
                                    {
                                        // The snapshot file is removed whether or not archiving
                                        // succeeded.
                                        try { if (File.Exists(snapshotPath)) File.Delete(snapshotPath); } catch { }
                                    }
                                }
                                else
                                {
                                    // All other database files are copied on a best-effort basis.
                                    AddFileToArchive(archive, dbFile, Path.Combine("Database", filename), CompressionLevel.Optimal, throwOnError: false);
                                }
                            }
                        }

                        // 2. Konfiguration sichern (ohne Zugangsdaten).
                        var configPath = Path.Combine(_appDataFolder, AppSession.SettingsFileName);
                        if (File.Exists(configPath))
                        {
                            try
                            {
                                // Read once: the same text supplies the license key for encryption
                                // and the content of the cleaned entry.
                                var rawJson = File.ReadAllText(configPath, System.Text.Encoding.UTF8);
                                try
                                {
                                    // Lizenzschluessel fuer die anschliessende Verschluesselung merken.
                                    var parsedSettings = JsonSerializer.Deserialize<AppSettingsModel>(rawJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                    // A deserialization failure only leaves the key unset; the
                                    // settings entry is still written.
                                    pendingLicenseKeyForEncryption = parsedSettings?.Praxis?.LicenseKey;
                                }
                                catch { }

                                var safeJson = SanitizeSettingsJsonForBackup(rawJson);
                                // The using declarations dispose the writer before the entry
                                // stream at the end of the try block, which flushes the text into
                                // the entry. UTF8Encoding(false) writes no byte-order mark.
                                using var jsonEntry = archive.CreateEntry(AppSession.SettingsFileName, CompressionLevel.Optimal).Open();
                                using var jsonWriter = new StreamWriter(jsonEntry, new System.Text.UTF8Encoding(false));
                                jsonWriter.Write(safeJson);
                            }
                            catch
                            {
                                AddFileToArchive(archive, configPath, AppSession.SettingsFileName, CompressionLevel.Optimal, throwOnError: false);
                            }
                        }

                        // 2b. Bibliotheken sichern (Medikamente, Therapie, Hausaufgaben).
                        var libFiles = new[]
                        {
                            MedicationLibraryService.GetLibraryFilePath(),
                            MedicationLibraryService.GetTherapieFilePath(),
                            MedicationLibraryService.GetHausaufgabenFilePath()
                        };
                        // Library files go under the Dokumente entry folder. The documents filter
                        // below separately excludes three library file names by name.
                        foreach (var libPath in libFiles)
                        {
                            if (File.Exists(libPath))
                                AddFileToArchive(archive, libPath, Path.Combine("Dokumente", Path.GetFileName(libPath)), CompressionLevel.Optimal, throwOnError: false);
                        }

                        // 3. Logo sichern.
                        if (Directory.Exists(_appDataFolder))
                        {
                            // Only the top level of the application-data folder is searched, and
                            // each match is stored at the archive root under its file name.
                            foreach (var logoFile in Directory.GetFiles(_appDataFolder, "*logo*.*"))
                                AddFileToArchive(archive, logoFile, Path.GetFileName(logoFile), CompressionLevel.Optimal, throwOnError: false);
                        }

                        // 4. Optional: Cloud-Daten sichern. Bei manueller Sicherung immer,
                        // automatisch hoechstens alle 12 Stunden.
                        var cloudConnectionString = GetCloudConnectionString();
                        // Manual runs export whenever a connection string exists; automatic runs
                        // export only when CloudBackupDue reports more than 12 hours since the
                        // last success.
                        if (cloudConnectionString != null && (manual || CloudBackupDue()))
                        {
                            try
                            {
                                // The export writes into this same archive, so the cloud data is
                                // encrypted together with everything else.
                                await CloudBackupHelper.ExportAsync(archive, cloudConnectionString, progressAction);
                                MarkCloudBackupDone();
                            }
                            catch (Exception cloudEx)
                            {
                                // A failed cloud export is logged and shown but does not abort the
                                // backup, and the marker is left untouched, so the next automatic
                                // run tries again.
                                await _auditLogService.LogActionAsync("System", "Backup", "WARNING",
                                    $"Cloud-Daten konnten nicht gesichert werden: {cloudEx.Message}");
                                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                                    _snackbarService.Show("Cloud-Backup", "Die Cloud-Daten konnten nicht gesichert werden: " + cloudEx.Message,
                                        ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(8)));
                            }
                        }

                        // 5. Dokumente sichern (nur VOLL-Backup; im Cloud-Modus nur bei manueller Sicherung).
                        // Dokumente werden ohne Kompression gepackt.
                        if (isFullBackup && (cloudConnectionString == null || manual) && Directory.Exists(_docFolder))
                        {
                            progressAction?.Invoke("Analysiere Dokumente...", 40);

                            List<string> filesToBackup;
                            try
                            {
                                // Files are enumerated recursively and then filtered; any file
                                // whose checks throw is left out.
                                filesToBackup = Directory.GetFiles(_docFolder, "*.*", SearchOption.AllDirectories)
                                    .Where(f =>
                                    {
                                        try
                                        {
                                            // Nicht in den Sicherungsordner hinein sichern
                                            // (sonst packt jedes Backup die vorhandenen Backups mit ein).
                                            var requestedPathSnapshot = Path.GetFullPath(requestedBackupFolder).TrimEnd('\\', '/');
                                            // Files under the configured backup folder are
                                            // skipped, using a case-insensitive prefix test on
                                            // full paths.
                                            if (Path.GetFullPath(f).StartsWith(requestedPathSnapshot, StringComparison.OrdinalIgnoreCase))
                                                return false;

                                            var filename = Path.GetFileName(f);
                                            var extension = Path.GetExtension(f);

                                            // Keine Archive, Datenbanken und temporaeren Dateien einpacken.
                                            if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                                                extension.Equals(".db", StringComparison.OrdinalIgnoreCase) ||
                                                extension.Equals(".db-wal", StringComparison.OrdinalIgnoreCase) ||
                                                extension.Equals(".db-shm", StringComparison.OrdinalIgnoreCase) ||
                                                extension.Equals(".bak", StringComparison.OrdinalIgnoreCase) ||
                                                extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                                                return false;
                                            // Backup-named and safety-copy files are excluded
                                            // regardless of extension. The substring test that
                                            // follows runs on the full path, so any folder or file
                                            // name containing those words excludes the file.
                                            if (filename.StartsWith("SolreTo_Backup_", StringComparison.OrdinalIgnoreCase) ||
                                                filename.StartsWith("Sicherheitskopie_", StringComparison.OrdinalIgnoreCase))
                                                return false;

                                            // Pfade mit Exporte, Backup oder Sicherung ausschliessen.
                                            if (f.IndexOf("Exporte", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                f.IndexOf("Backup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                f.IndexOf("Sicherung", StringComparison.OrdinalIgnoreCase) >= 0)
                                                return false;

                                            // Bibliotheken wurden bereits gesichert.
                                            if (filename.Equals("rezept_bibliothek.xml", StringComparison.OrdinalIgnoreCase) ||
                                                filename.Equals("therapie_bausteine.xml", StringComparison.OrdinalIgnoreCase) ||
                                                filename.Equals("hausaufgaben_bibliothek.xml", StringComparison.OrdinalIgnoreCase))
                                                return false;

                                            // Cloud-Platzhalter und Dateien ueber 150 MB ueberspringen.
                                            if (SafeFile.IsCloudPlaceholder(f))
                                                return false;
                                            // 150 × 1024 × 1024 = 157,286,400 bytes; larger files
                                            // are left out.
                                            if (new System.IO.FileInfo(f).Length > 150L * 1024 * 1024)
                                                return false;

                                            return true;
                                        }
                                        catch
                                        {
                                            return false;
                                        }
                                    })
                                    .ToList();
                            }
                            catch
                            {
                                // If enumeration itself throws, the document step archives
                                // nothing, but the backup continues.
                                filesToBackup = new List<string>();
                            }

                            int totalFiles = filesToBackup.Count;
                            int current = 0;

                            foreach (var file in filesToBackup)
                            {
                                current++;

                                // Progress is reported on every fifth file and on the last one,
                                // spread over the range 40 to 90. For example, file 10 of 20 gives
                                // 40 + 0.5 × 50 = 65.
                                if (current % 5 == 0 || current == totalFiles)
                                {
                                    int prog = 40 + (int)((current / (double)Math.Max(1, totalFiles)) * 50);
                                    progressAction?.Invoke($"Sichere Dokumente ({current}/{totalFiles})...", prog);
                                }

                                // Relies on every path returned by Directory.GetFiles starting
                                // with _docFolder. For example, _docFolder\Briefe\a.pdf becomes
                                // Dokumente\Briefe\a.pdf in the archive.
                                var relativePath = file.Substring(_docFolder.Length).TrimStart('\\', '/');
                                var targetPath = Path.Combine("Dokumente", relativePath);

                                // Documents are stored without compression.
                                AddFileToArchive(archive, file, targetPath, CompressionLevel.NoCompression, throwOnError: false);
                            }
                        }
                    } // Archiv und FileStream muessen vor der Verschluesselung geschlossen sein.

                    // 6. Immer verschluesseln.
                    progressAction?.Invoke("Verschlüssele Backup (AES-256-GCM)...", 92);
                    // Runs only after the using blocks have closed the archive and its stream, so
                    // the ZIP is complete on disk before it is read for encryption.
                    EncryptBackupFile(stagingZipPath!, pendingLicenseKeyForEncryption);

                    // 7. Endgültiger Pfad: Zielordner bevorzugt, lokaler AppData-Ordner als Fallback.
                    var backupFolder = requestedBackupFolder;
                    System.Exception? targetMoveException = null;
                    // Because of overwrite: true below, an existing file with the same timestamped
                    // name is replaced.
                    string backupPath = Path.Combine(requestedBackupFolder, zipFileName);
                    bool usedLocalFallback = false;
                    try
                    {
                        if (!Directory.Exists(requestedBackupFolder))
                            Directory.CreateDirectory(requestedBackupFolder);
                        // When the configured folder is the local staging folder itself, a rename
                        // suffices. Otherwise the file is copied and the staging file deleted, and
                        // a failed delete is ignored.
                        if (string.Equals(Path.GetFullPath(requestedBackupFolder).TrimEnd('\\', '/'),
                                          Path.GetFullPath(localBackupFolder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        {
                            File.Move(stagingZipPath!, backupPath, overwrite: true);
                        }
                        else
                        {
                            File.Copy(stagingZipPath!, backupPath, overwrite: true);
                            try { File.Delete(stagingZipPath!); } catch { /* ignored */ }
                        }
                        // Clearing the path stops the finally block from deleting the placed
                        // backup.
                        stagingZipPath = null;
                    }
                    catch (Exception moveEx)
                    {
                        // Zielordner nicht beschreibbar: verschluesseltes Archiv lokal sichern statt zu verlieren.
                        targetMoveException = moveEx;
                        // If the target folder cannot be created or written, the encrypted file is
                        // moved into the local folder under its final name instead. If that move
                        // also fails, the exception reaches the outer catch, and finally deletes
                        // the staging file.
                        usedLocalFallback = true;
                        backupFolder = localBackupFolder;
                        backupPath = Path.Combine(localBackupFolder, zipFileName);
                        File.Move(stagingZipPath!, backupPath, overwrite: true);
                        stagingZipPath = null;
                    }

                    // 8. Alte Backups im tatsaechlichen Zielordner aufraeumen.
                    progressAction?.Invoke("Entferne veraltete Backups...", 95);
                    try
                    {
                        // Pruning runs in the folder the file actually ended up in, so a fallback
                        // run prunes the local folder rather than the configured one.
                        var backupDirInfo = new DirectoryInfo(backupFolder);

                        // VOLL-Backups ueber 1,5 GB entfernen und hoechstens die letzten 2 behalten.
                        var fullBackups = backupDirInfo.GetFiles("SolreTo_Backup_VOLL_*.zip")
                            .Where(f => !SafeFile.IsCloudPlaceholder(f.FullName))
                            .OrderByDescending(f => f.LastWriteTime)
                            .ToList();

                        // Full backups larger than 1536 MB (1.5 GB) are deleted first and removed
                        // from the list, so they do not count toward the two that are kept.
                        foreach (var old in fullBackups.Where(f =>
                        {
                            try { return f.Length > 1536L * 1024 * 1024; } catch { return false; }
                        }).ToList())
                        {
                            try { old.Delete(); fullBackups.Remove(old); } catch { /* ignored */ }
                        }

                        // Backups im Dokumente-Unterordner entfernen.
                        try
                        {
                            // Deletes backup-named archives anywhere below the Dokumente subfolder
                            // of the documents folder.
                            var otherPathsUpdate = Path.Combine(_docFolder, "Dokumente");
                            if (Directory.Exists(otherPathsUpdate))
                            {
                                var old = Directory.GetFiles(otherPathsUpdate, "SolreTo_Backup_*.zip", SearchOption.AllDirectories);
                                foreach (var file in old)
                                {
                                    try { File.Delete(file); } catch { /* ignored */ }
                                }
                            }
                        }
                        catch { /* ignored */ }

                        // The list is sorted newest first, so Skip(2) deletes all but the two most
                        // recent full backups that remain.
                        foreach (var old in fullBackups.Skip(2))
                        {
                            try { old.Delete(); }
                            catch (Exception ex)
                            {
                                await _auditLogService.LogActionAsync("System", "Backup", "WARNING",
                                    $"Altes Voll-Backup konnte nicht gelöscht werden: {ex.Message}");
                            }
                        }
                    }
                    catch { }

                    // Insgesamt 5 Backups bei Cloud-Betrieb, sonst 30 behalten.
                    try
                    {
                        // Quick and full backups are counted together. A file whose timestamp
                        // cannot be read sorts as DateTime.MinValue, the oldest, so it is among
                        // the first deleted.
                        var allBackups = new DirectoryInfo(backupFolder).GetFiles("SolreTo_Backup_*.zip")
                            .Where(f => !f.Name.StartsWith(".staging_", StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(f => { try { return f.LastWriteTime; } catch { return DateTime.MinValue; } })
                            .ToList();

                        // With an active cloud connection only 5 backups are kept, otherwise 30.
                        // For example, 32 files without a cloud connection means the 2 oldest are
                        // deleted.
                        int keepCount = GetCloudConnectionString() != null ? 5 : 30;
                        if (allBackups.Count > keepCount)
                        {
                            foreach (var old in allBackups.Skip(keepCount))
                            {
                                try { old.Delete(); }
                                catch (Exception ex)
                                {
                                    await _auditLogService.LogActionAsync("System", "Backup", "WARNING",
                                        $"Altes Backup konnte nicht gelöscht werden: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch { }

                    // Sicherung abgeschlossen
                    progressAction?.Invoke("Backup erfolgreich abgeschlossen!", 100);

                    // A fallback is always logged as a warning together with its cause; only
                    // manual runs also show a snackbar.
                    if (usedLocalFallback)
                    {
                        await _auditLogService.LogActionAsync("System", "Backup", "WARNING",
                            $"Sicherung lokal gespeichert ({Path.GetFileName(backupPath)}), da Zielordner '{requestedBackupFolder}' nicht beschreibbar war ({targetMoveException?.Message}).");
                        if (manual)
                        {
                            // The snackbar goes through the application dispatcher because this
                            // code runs on a pool thread. With no current application nothing is
                            // shown, and the call is not awaited.
                            var dispatcher = System.Windows.Application.Current?.Dispatcher;
                            dispatcher?.InvokeAsync(() =>
                                _snackbarService.Show(
                                    "Lokal gesichert (OneDrive/Ordnerschutz)",
                                    $"Der Ordner '{requestedBackupFolder}' war blockiert. Dein Backup wurde sicher lokal unter AppData\\Local\\SolreTo\\Backups abgelegt.",
                                    ControlAppearance.Caution,
                                    new SymbolIcon(SymbolRegular.Folder24),
                                    TimeSpan.FromSeconds(8)));
                        }
                    }
                    else
                    {
                        await _auditLogService.LogActionAsync("System", "Backup", "SUCCESS", $"Sicherung abgeschlossen: {Path.GetFileName(backupPath)}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Handles every failure from the run, such as a failed main-database copy or a
                // failed encryption; nothing is rethrown.
                await _auditLogService.LogActionAsync("System", "Backup", "ERROR", "Backup fehlgeschlagen: " + ex.Message);
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    _snackbarService.Show("Backup-Fehler", "Die automatische Daten-Sicherung schlug fehl: " + ex.Message, ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(6)));
            }
            finally
            {
                // Ein nicht verschobenes Staging-Archiv wird immer entfernt; die Sperre wird immer freigegeben.
                if (!string.IsNullOrEmpty(stagingZipPath))
                {
                    try { if (File.Exists(stagingZipPath)) File.Delete(stagingZipPath); } catch { /* ignored */ }
                }
                // Released once per acquired slot, which lets a waiting manual run proceed.
                _backupLock.Release();
            }
        }
    }
}

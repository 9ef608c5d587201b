using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PraxismanagerV2.Core;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Sichere Datei- und Ordnerassistenz für SolreTo.
///
/// Sichere-Datei-Schreibung:
/// Erstellt eine temporäre Datei, schreibt Daten hinein und ersetzt mittels File.Replace/Move.
/// </summary>
public static class SafeFile
{
    private const int FileAttributeRecallOnOpen = 0x40000;
    private const int FileAttributeRecallOnDataAccess = 0x400000;

    public static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2",
            AppSession.SettingsFileName);

    /// <summary>
    /// Sichere-Datei-Schreibung:
    /// - temporäre Datei erstellen (targetPath + ".tmp")
    /// - Daten hineinschreiben
    /// - bestehende Datei ersetzen mittels File.Replace
    /// Die bisherige Datei bleibt dabei als &lt;targetPath&gt;.bak erhalten.
    /// </summary>
    public static void WriteAllText(string path, string contents)
    {
        // The temp file sits next to the target, so both are on the same volume. A .tmp left by an
        // earlier failed run is simply overwritten.
        var tmpPath = path + ".tmp";

        try
        {
            // 1. Daten in temporäre Datei schreiben
            File.WriteAllText(tmpPath, contents);

            // 2. Alte Datei ersetzen (mit .bak-Backup)
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination, hence the Move branch for first
                // writes. The previous contents survive as .bak, which EnsureSettingsValid falls
                // back to; each write overwrites the older .bak.
                File.Replace(tmpPath, path, path + ".bak", ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tmpPath, path);
            }
        }
        catch
        {
            try
            {
                if (File.Exists(tmpPath))
                    File.Delete(tmpPath);
            }
            catch
            {
                // ignore
            }

            // Cleanup errors are swallowed so they cannot hide the original exception, which is
            // rethrown unchanged.
            throw;
        }
    }

    private static bool IsValidJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        try
        {
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsValidJsonFile(string file)
    {
        try
        {
            return File.Exists(file) && IsValidJson(File.ReadAllText(file));
        }
        catch
        {
            return false;
        }
    }

    // ── OneDrive-Files-on-Demand-Erkennung ──────────────────────────────
    // Cloud-Only-Platzhalter tragen RECALL_ON_OPEN, RECALL_ON_DATA_ACCESS oder OFFLINE.
    public static bool IsCloudPlaceholder(string file)
    {
        try
        {
            var attrs = (int)File.GetAttributes(file);
            return (attrs & FileAttributeRecallOnOpen) != 0 ||
                   (attrs & FileAttributeRecallOnDataAccess) != 0 ||
                   (attrs & (int)FileAttributes.Offline) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stellt sicher, dass settings.json valide ist.
    /// Ist die Datei fehlerhaft oder fehlt sie bei vorhandener Datenbank, wird versucht,
    /// sie aus der .bak-Datei oder aus den neuesten ZIP-Backups wiederherzustellen.
    /// </summary>
    public static void EnsureSettingsValid()
    {
        try
        {
            var targetPath = SettingsPath;
            var bakPath = targetPath + ".bak";

            // A missing file sets needsRestore. An existing but invalid file leaves it false, yet
            // still falls through to the .bak and archive steps below.
            bool needsRestore = !File.Exists(targetPath);

            if (!needsRestore && IsValidJsonFile(targetPath))
                return;

            // Ohne Einstellungen und ohne Datenbank handelt es sich um eine
            // Neuinstallation: kein Restore, ein altes .bak wird verworfen.
            var dbPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2", "Database", "praxis_datenbank.db");
            // Without settings and without a database this is a fresh install, so a stale .bak is
            // deleted and nothing is restored.
            if (needsRestore && !File.Exists(dbPath))
            {
                try { if (File.Exists(bakPath)) File.Delete(bakPath); } catch { }
                return;
            }

            // A missing settings file is restored only from a .bak, never from archives. An
            // invalid settings file may reach the archives even without a .bak.
            if (needsRestore && !File.Exists(bakPath))
                return;

            // An invalid .bak is not copied. The archives are tried instead.
            if (IsValidJsonFile(bakPath))
            {
                File.Copy(bakPath, targetPath, overwrite: true);
                return;
            }
            RestoreFromNewestBackup(targetPath);
        }
        catch (Exception)
        {
        }
    }

    private static void RestoreFromNewestBackup(string targetPath)
    {
        // Takes the five newest archives across all folders together, by LastWriteTime. Only the
        // top level of each folder is searched.
        var newestZips = GetCandidateBackupFolders()
            .Where(Directory.Exists)
            .SelectMany(folder => new DirectoryInfo(folder).GetFiles("*.zip"))
            .OrderByDescending(f => f.LastWriteTime)
            .Take(5);

        foreach (var zip in newestZips)
        {
            // Placeholders are skipped so opening them does not force a download. They still count
            // toward the five.
            if (IsCloudPlaceholder(zip.FullName))
                continue;

            try
            {
                using var archive = BackupService.OpenBackupArchiveRead(zip.FullName, null);
                var entry = archive.GetEntry(AppSession.SettingsFileName);
                // Length is the uncompressed size, so an empty settings entry is skipped.
                if (entry == null || entry.Length <= 0)
                    continue;

                using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
                var content = sr.ReadToEnd();
                if (!IsValidJson(content))
                    continue;

                File.WriteAllText(targetPath, content);
                return;
            }
            catch
            {
                // Beschädigtes Backup oder Cloud-Datei, die noch nicht lokal verfügbar ist: nächste Datei probieren.
            }
        }
    }

    /// <summary>
    /// Lokaler Standard-Backup-Ordner: AppData\Local\SolreTo\Backups.
    /// </summary>
    public static string LocalAppDataBackupFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolreTo", "Backups");

    /// <summary>
    /// Prueft, ob ein Pfad zu einem FREMDEN Benutzerprofil zeigt, z.B. eine
    /// Token-Datei im Profil eines anderen Benutzers. Solche Pfade werden
    /// abgewiesen — egal ob der Pfad extern gesetzt oder von der App gebaut
    /// wurde. Public, Öffentlich und Default gelten nicht als fremd.
    /// </summary>
    public static bool IsForeignUserProfilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path.Trim());
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(profile)) return false;
            // Trailing separators are trimmed so GetDirectoryName returns the parent of the
            // profile rather than the profile itself.
            profile = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var usersRoot = Path.GetDirectoryName(profile);
            if (string.IsNullOrWhiteSpace(usersRoot)) return false;
            // The appended separator keeps a path like C:\UsersX from matching.
            usersRoot = usersRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: with profile C:\Users\me, usersRoot is C:\Users\. C:\Users\other\x is
            // foreign, C:\Users\me\Docs is not, and D:\Data is not. Any exception also yields "not
            // foreign".
            if (!full.StartsWith(usersRoot, StringComparison.OrdinalIgnoreCase)) return false;
            // Appending the separator keeps a sibling such as C:\Users\meX from passing as the own
            // profile. That sibling reaches the segment check and counts as foreign.
            if (full.StartsWith(profile + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), profile, StringComparison.OrdinalIgnoreCase))
                return false;
            var rest = full.Substring(usersRoot.Length);
            int sep = rest.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            var firstSeg = sep >= 0 ? rest.Substring(0, sep) : rest;
            if (string.Equals(firstSeg, "Public", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(firstSeg, "Öffentlich", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(firstSeg, "Default", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Prüft, ob ein Ordner beschreibbar ist (kein fremdes Benutzerprofil, Testdatei lässt sich anlegen).
    /// </summary>
    public static bool IsDirectoryWritable(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return false;
        // This check runs before CreateDirectory, so no folder is ever created inside another
        // user's profile.
        if (IsForeignUserProfilePath(folderPath)) return false;
        try
        {
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            // The GUID name keeps concurrent probes from colliding. The folder stays created even
            // if the probe write then fails.
            var probe = Path.Combine(folderPath, $".nd_probe_{Guid.NewGuid():N}.tmp");
            using (var fs = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.None))
                fs.WriteByte((byte)'N');
            // A probe that cannot be deleted is left behind, and the folder still counts as
            // writable.
            try { File.Delete(probe); } catch { }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Liefert den lokalen Standard-Backup-Ordner in %LOCALAPPDATA%.
    /// </summary>
    public static string DefaultBackupFolder()
    {
        return LocalAppDataBackupFolder;
    }

    /// <summary>
    /// Sucht alle bekannten Backup-Sammelorte in lokalen Ablage-Pfaden.
    /// </summary>
    public static List<string> GetCandidateBackupFolders(string? configuredFolder = null)
    {
        var list = new List<string>();
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        void add(string? dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            // Duplicates are dropped case-insensitively on the raw string, so the first occurrence
            // keeps its place and the configured folder stays first. Spellings that differ only by
            // a trailing separator are both kept.
            if (!list.Any(d => string.Equals(d, dir, StringComparison.OrdinalIgnoreCase)))
                list.Add(dir);
        }

        add(configuredFolder);
        add(LocalAppDataBackupFolder);
        add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PraxismanagerV2", "Backups"));
        add(Path.Combine(documents, "PraxismanagerV2", "Backups"));   // Legacy
        add(Path.Combine(documents, "PraxismanagerV2_Backups"));       // Legacy

        return list;
    }

    /// <summary>
    /// Erkennt, ob ein Pfad in einem OneDrive-Ordner liegt.
    /// Prüft, ob der Pfad "OneDrive" enthält.
    /// </summary>
    public static bool IsInOneDrive(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        return path.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Gibt den verfügbaren freien Speicherplatz in MB am Anwendungsordner zurück.
    /// </summary>
    public static long GetFreeSpaceMb()
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) ?? "C:\\");
            // Integer division truncates: 1,572,864 bytes gives 1. The catch returns -1 to signal
            // failure.
            return drive.AvailableFreeSpace / (1024L * 1024L);
        }
        catch { return -1L; }
    }

    /// <summary>
    /// Liefert einen beschreibbaren Unterordner im Dokumentenordner des Benutzers,
    /// ersatzweise im AppData-Ordner.
    /// </summary>
    public static string GetWritableSubFolder(params string[] subFolders)
    {
        try
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrWhiteSpace(documents))
            {
                var primary = new[] { documents, "PraxismanagerV2" }.Concat(subFolders).ToArray();
                var combined = Path.Combine(primary);
                // The writability check may create the whole Documents subtree as a side effect.
                if (IsDirectoryWritable(combined)) return combined;
            }
        }
        catch { /* ignore */ }

        // The fallback is returned even if creating it failed, so callers may receive a folder
        // that does not exist.
        var fallbackParts = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2" }.Concat(subFolders).ToArray();
        var fallback = Path.Combine(fallbackParts);
        try
        {
            if (!Directory.Exists(fallback))
                Directory.CreateDirectory(fallback);
        }
        catch { /* ignore */ }

        return fallback;
    }

    /// <summary>
    /// Liefert den beschreibbaren Dokumentenordner eines Patienten.
    /// </summary>
    public static string GetWritablePatientDocFolder(string patientId)
    {
        return GetWritableSubFolder("Dokumente", patientId);
    }

    /// <summary>
    /// Gibt den Ersatz-Pfad im AppData-Ordner für einen PDF-Export zurück,
    /// um das Problem mit schreibgeschützten Netzlaufwerken oder OneDrive-Blockierungen zu umgehen.
    /// </summary>
    public static string MapToAppDataFallbackPath(string targetPath)
    {
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2");

        if (string.IsNullOrWhiteSpace(targetPath))
        {
            // Names have one-second resolution, so two calls in the same second produce the same
            // path.
            return Path.Combine(appDataRoot, "Dokumente", $"Dokument_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        }

        try
        {
            var sep = Path.DirectorySeparatorChar;
            var marker = sep + "PraxismanagerV2" + sep;
            // The marker needs separators on both sides so names like PraxismanagerV2_Backups do
            // not match. Example: D:\Share\PraxismanagerV2\Dokumente\12\a.pdf maps to
            // %APPDATA%\PraxismanagerV2\Dokumente\12\a.pdf.
            var idx = targetPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var relative = targetPath.Substring(idx + marker.Length);
                return Path.Combine(appDataRoot, relative);
            }
        }
        catch { /* ignore */ }

        // Without the marker only the file name is kept, placed under Dokumente.
        return Path.Combine(appDataRoot, "Dokumente", Path.GetFileName(targetPath));
    }

    /// <summary>
    /// Schreibt PDF-Daten sicher in den Zielpfad. Bei Rechten- oder Laufwerksfehlern
    /// wird automatisch in den AppData-Ordner ausgewichen.
    /// </summary>
    public static string WritePdfBytesSafe(string targetPath, byte[] pdfBytes)
    {
        // An empty path is rejected here, even though MapToAppDataFallbackPath could build a
        // timestamped name.
        if (string.IsNullOrWhiteSpace(targetPath))
            throw new ArgumentException("Zielpfad darf nicht leer sein.", nameof(targetPath));

        try
        {
            var dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllBytes(targetPath, pdfBytes);
            return targetPath;
        }
        catch (IOException) when (File.Exists(targetPath) && File.ReadAllBytes(targetPath).SequenceEqual(pdfBytes))
        {
            // Datei ist bereits mit identischem Inhalt vorhanden
            return targetPath;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Versuche Fallback im sicheren AppData-Ordner
            var fallbackPath = MapToAppDataFallbackPath(targetPath);
            // Only IOException and UnauthorizedAccessException reach this fallback. Other
            // exceptions from the first write propagate to the caller.
            try
            {
                var fallbackDir = Path.GetDirectoryName(fallbackPath);
                if (!string.IsNullOrWhiteSpace(fallbackDir) && !Directory.Exists(fallbackDir))
                    Directory.CreateDirectory(fallbackDir);

                File.WriteAllBytes(fallbackPath, pdfBytes);
                return fallbackPath;
            }
            catch (IOException) when (File.Exists(fallbackPath) && File.ReadAllBytes(fallbackPath).SequenceEqual(pdfBytes))
            {
                return fallbackPath;
            }
            catch
            {
                // Letzter Notanker: Temporärer Ordner
                var tmpPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(targetPath));
                // This write is not guarded. Its exception propagates, and any same-named file in
                // the temp folder is overwritten.
                File.WriteAllBytes(tmpPath, pdfBytes);
                return tmpPath;
            }
        }
    }
}

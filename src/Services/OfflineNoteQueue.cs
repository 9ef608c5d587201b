using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Services;

/// <summary>Eine offline erfasste Notiz, die noch nicht in der Datenbank gespeichert werden konnte.</summary>
public class OfflineNoteItem
{
    public string Id { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public string Kategorie { get; set; } = "Notiz";
    public string Inhalt { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime QueuedAt { get; set; } = DateTime.Now;

    /// <summary>Inhalt der Notiz vor der Bearbeitung (Basis für die Konflikterkennung beim Sync).</summary>
    public string? BaseInhalt { get; set; }

    /// <summary>true, wenn es sich um die Bearbeitung einer bereits in der Datenbank angelegten Notiz handelt.</summary>
    public bool IsEdit { get; set; }
}

/// <summary>
/// Warteschlange für Notizen, die erfasst (oder bearbeitet) wurden, während die Datenbank nicht erreichbar ist.
/// Wird kurz nach dem Start und danach alle 30 Sekunden von einem Hintergrund-Timer abgearbeitet – sobald die Verbindung wiederhergestellt ist, wird sie automatisch synchronisiert.
/// </summary>
public static class OfflineNoteQueue
{
    private static readonly object FileLock = new();
    private static readonly SemaphoreSlim FlushLock = new(1, 1);
    private static Timer? _timer;

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PraxismanagerV2", "offline_notes.bin");

    /// <summary>Anzahl noch nicht synchronisierter Notizen.</summary>
    public static int PendingCount
    {
        // Decrypts and parses the whole file on every read.
        get { lock (FileLock) { return Load().Count; } }
    }

    /// <summary>
    /// Prüft, ob ein Fehler auf eine vorübergehende Verbindungsstörung hindeutet (Server nicht erreichbar, Timeout) und nicht auf einen fachlichen Fehler (z.B. Datenbank-Constraint-Verletzung).
    /// </summary>
    public static bool IsOfflineException(Exception ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is SocketException or TimeoutException or IOException or NpgsqlException or HttpRequestException)
            {
                // PostgresException derives from NpgsqlException but means the server answered, so
                // it does not count as offline. The first matching exception in the chain decides.
                return current is not PostgresException;
            }
        }

        return false;
    }

    public static void Enqueue(OfflineNoteItem item)
    {
        lock (FileLock)
        {
            var list = Load();
            if (list.Count == 0 && File.Exists(FilePath))
            {
                // The existing file could not be read; it is moved aside so its entries are not overwritten.
                File.Move(FilePath, $"{FilePath}.{DateTime.Now:yyyyMMddHHmmssfff}.bak");
            }
            var existing = list.FirstOrDefault(x => x.Id == item.Id);
            if (existing != null)
            {
                // Die ursprüngliche Basis-Fassung bleibt beim Überschreiben einer bereits offline gespeicherten Notiz erhalten – so lässt sich beim Sync erkennen, ob die Datenbank zwischenzeitlich geändert wurde.
                item.BaseInhalt = existing.BaseInhalt;
                // IsEdit is also kept from the first queued version, so repeated offline edits
                // still sync as an edit.
                item.IsEdit = existing.IsEdit;
                list.Remove(existing);
            }
            list.Add(item);
            Save(list);
        }
    }

    public static void Start()
    {
        // Calling Start again has no effect.
        if (_timer != null) return;

        // Nach 5 Sekunden einmal versuchen, danach alle 30 Sekunden
        _timer = new Timer(async _ =>
        {
            // The callback is async void, and an exception escaping it would end the process, so
            // everything is caught.
            try
            {
                if (PendingCount > 0)
                {
                    await FlushAsync();
                }
            }
            catch
            {
                // still versuchen – wird beim nächsten Zyklus erneut probiert
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
    }

    public static async Task FlushAsync()
    {
        // If a flush is already running, this call returns at once instead of waiting.
        if (!await FlushLock.WaitAsync(0)) return;

        try
        {
            // Nothing is flushed while no database service is registered.
            var db = App.Services?.GetService<IDatabaseService>();
            if (db == null) return;

            List<OfflineNoteItem> batch;
            // Database calls run outside FileLock, so only the file snapshot is taken under the
            // lock.
            lock (FileLock)
            {
                batch = Load();
            }
            if (batch.Count == 0) return;

            int synced = 0;
            int conflicts = 0;
            var remaining = new List<OfflineNoteItem>(batch);

            foreach (var item in batch)
            {
                // The first failed save stops the run, which keeps later items queued in order for
                // the next cycle.
                try
                {
                    var note = new PatientNoteEntity
                    {
                        Id = item.Id,
                        PatientId = item.PatientId,
                        Kategorie = item.Kategorie,
                        Inhalt = item.Inhalt,
                        CreatedAt = item.CreatedAt
                    };

                    if (item.IsEdit)
                    {
                        // Bearbeitung einer schon angelegten Notiz: wurde sie zwischenzeitlich in der Datenbank geändert und weicht von unserer Basis ab, wird die Datenbank-Fassung
                        // nicht überschrieben – als neue Notiz wird der Textbaustein zusätzlich abgelegt, damit nichts verloren geht.
                        var current = await db.GetNoteByIdAsync(item.Id);
                        // A conflict exists only when the database text differs from both the base
                        // and the queued text. If it already equals the queued text, saving
                        // changes nothing. A note missing from the database is saved as it is.
                        if (current != null
                            && Norm(current.Inhalt) != Norm(item.BaseInhalt)
                            && Norm(current.Inhalt) != Norm(item.Inhalt))
                        {
                            // The conflicting copy gets a new id, so the database version stays
                            // untouched.
                            note.Id = Guid.NewGuid().ToString("N");
                            note.Inhalt = $"⚠ Offline gespeicherte Fassung vom {item.QueuedAt:dd.MM.yyyy HH:mm} (die Notiz wurde zwischenzeitlich geändert – beide Fassungen wurden behalten):\r\n\r\n{item.Inhalt}";
                            conflicts++;
                        }
                    }

                    await db.SavePatientNoteAsync(note);
                    remaining.Remove(item);
                    synced++;
                }
                catch
                {
                    // Speichern fehlgeschlagen – Abbruch, der Rest wird beim nächsten Zyklus erneut versucht.
                    break;
                }
            }

            // When nothing was saved, the file stays untouched.
            if (synced > 0)
            {
                lock (FileLock)
                {
                    // Items queued or edited during the run are kept; only the saved versions are removed.
                    var done = batch.Except(remaining).ToList();
                    var latest = Load();
                    if (latest.Count == 0 && File.Exists(FilePath)) latest = remaining;
                    latest.RemoveAll(x => done.Any(d => d.Id == x.Id && d.QueuedAt == x.QueuedAt && d.Inhalt == x.Inhalt));
                    Save(latest);
                }
                Notify(synced, conflicts);
            }
        }
        finally
        {
            FlushLock.Release();
        }
    }

    /// <summary>Vergleichbare Normalisierung für den Konfliktcheck (Zeilenenden, umgebender Text).</summary>
    private static string Norm(string? s) => (s ?? "").Replace("\r\n", "\n").Trim();

    private static void Notify(int synced, int conflicts)
    {
        try
        {
            // InvokeAsync keeps the timer thread from waiting on the UI. Current is null once the
            // application has shut down.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                var snackbar = App.Services?.GetService<ISnackbarService>();
                var title = synced == 1 ? "1 offline gespeicherte Notiz wurde synchronisiert." : $"{synced} offline gespeicherte Notizen wurden synchronisiert.";
                if (conflicts > 0)
                {
                    title += $" {conflicts}× wurde zusätzlich eine zweite Fassung angelegt, weil die Notiz zwischenzeitlich geändert wurde.";
                }
                snackbar?.Show("Synchronisiert", title,
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.CloudCheckmark24),
                    TimeSpan.FromSeconds(8));
            });
        }
        catch
        {
            // Benachrichtigung ist rein informativ – eine fehlende UI darf die Warteschlange nicht stören
        }
    }

    private static List<OfflineNoteItem> Load()
    {
        if (!File.Exists(FilePath)) return [];

        try
        {
            var encrypted = File.ReadAllBytes(FilePath);
            // DPAPI with CurrentUser scope, so only the same Windows user can decrypt the file.
            // Any read, decrypt or parse failure yields an empty queue.
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<OfflineNoteItem>>(Encoding.UTF8.GetString(plain)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void Save(List<OfflineNoteItem> list)
    {
        var dir = Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(dir);

        // An empty queue deletes the file, so PendingCount reads zero. A failed delete is ignored.
        if (list.Count == 0)
        {
            try { File.Delete(FilePath); } catch { }
            return;
        }

        var json = JsonSerializer.Serialize(list);
        var bytes = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, encrypted);
    }
}

/*
 * Keeps three XML libraries in a per-user folder: medication items (RezeptItem), therapy items and
 * home-task items (HausaufgabeItem). Each library has an in-memory cache that stays valid while
 * the file's last-write time is unchanged. Loads fill in missing Ids and defaults, then sort;
 * saves write a .bak copy and a .tmp file that is moved over the original, then may upload the
 * bytes as a cloud document and raise LibraryChanged. LoadAndSyncWithPatientMedicationsAsync is
 * the main sync path: under _syncLock it runs a one-time recovery scan, merges the server copies
 * with the local files, and adds medications found in patient records. The static cache fields
 * share _cacheLock, and every server upload waits on the same semaphore as the sync.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Services;

/// <summary>
/// Service for saving, loading, upserting and deleting central medication library items.
/// Saves XML as rezept_bibliothek.xml in a writable Documents subdirectory.
/// Supports bidirectional synchronization with the UltraServer via CloudDocuments.
/// </summary>
public static class MedicationLibraryService
{
    /// <summary>
    /// Used as the owner key for all three cloud documents; the recovery scan also filters cloud
    /// database rows by this value.
    /// </summary>
    public const string CloudOwnerId = "__medlibrary__";
    public const string LibraryFileName = "rezept_bibliothek.xml";

    /// <summary>
    /// One serializer for List&lt;RezeptItem&gt;, shared by the file loader, its backup fallback,
    /// the byte helpers and the recovery scan.
    /// </summary>
    private static readonly XmlSerializer Serializer = new(typeof(List<RezeptItem>));
    /// <summary>
    /// Matches a number with an optional dot or comma decimal, optional spaces and a standalone
    /// "g", such as "12,5 g" or "30g". DetectCategory uses it only when the text has at least two
    /// lines.
    /// </summary>
    private static readonly Regex GramRegex = new(@"\d+([\.,]\d+)?\s*g\b", RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive. Matches a frequency such as "3 x täglich" or "3x taeglich", a schema such
    /// as "1-0-1", or one of the listed intake words. ExtractDosageLineFromRecipe uses it to pick a
    /// dosage line out of recipe text.
    /// </summary>
    private static readonly Regex DosageLineRegex = new(@"(\d+\s*x\s*t(ä|ae)glich|\d+-\d+-\d+|Tropfen|Kapseln|Tabletten|Einnahme)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Guards the three cached lists and their write-time stamps. File reads happen outside it, so
    /// two loaders can both read the file and the later one wins the cache.
    /// </summary>
    private static readonly object _cacheLock = new();
    /// <summary>
    /// Valid only while the file's last-write time equals _cachedFileWriteUtc. DateTime.MinValue
    /// means no usable stamp, which forces a reload.
    /// </summary>
    private static List<RezeptItem>? _cachedItems;
    private static DateTime _cachedFileWriteUtc = DateTime.MinValue;
    /// <summary>
    /// Limits the patient-medication query to one run per 30 seconds. The MinValue start, and the
    /// reset in InvalidateCache, let the next call run at once.
    /// </summary>
    private static DateTime _lastPatientMedSyncUtc = DateTime.MinValue;
    
    /// <summary>
    /// A semaphore with one slot that serializes the whole sync pass and every background upload.
    /// An upload started while a sync holds it waits until the sync releases it in its finally
    /// block.
    /// </summary>
    private static readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// The server timestamp last merged or uploaded. After the first sync, only a strictly newer
    /// server timestamp triggers another download.
    /// </summary>
    private static DateTime? _lastSyncedServerTimestamp;
    /// <summary>
    /// Limits server timestamp checks to one per 5 seconds, but only after the first sync has
    /// completed.
    /// </summary>
    private static DateTime _lastServerCheckUtc = DateTime.MinValue;
    /// <summary>
    /// False until the first server copy has been merged or this process has uploaded successfully.
    /// It also decides whether LoadLibrary pushes normalized data.
    /// </summary>
    private static bool _hasInitialServerSyncCompleted;
    /// <summary>
    /// Allows only one seeding upload per process when the server has no library yet, even if that
    /// upload fails.
    /// </summary>
    private static bool _hasAttemptedInitialUpload;

    // ════════════════════════════════════════════════════════════════════════
    //  THERAPIE- & HAUSAUFGABENBIBLIOTHEKEN (Dynamische Datensynchronisation)
    // ════════════════════════════════════════════════════════════════════════
    public const string TherapieFileName = "therapie_bausteine.xml";
    /// <summary>
    /// The therapy and home-task libraries live in the same folder as the medication library and
    /// use the same cloud owner key.
    /// </summary>
    public const string HausaufgabenFileName = "hausaufgaben_bibliothek.xml";

    /// <summary>
    /// Each list type needs its own serializer. The recovery scan picks between them by the type
    /// name found in the raw bytes.
    /// </summary>
    private static readonly XmlSerializer TherapieSerializer = new(typeof(List<TherapieItem>));
    private static readonly XmlSerializer HausaufgabenSerializer = new(typeof(List<HausaufgabeItem>));

    /// <summary>
    /// The therapy counterparts of the medication cache and sync fields. They are used the same
    /// way, except that there is no 5-second throttle.
    /// </summary>
    private static List<TherapieItem>? _cachedTherapieItems;
    private static DateTime _cachedTherapieWriteUtc = DateTime.MinValue;
    private static DateTime? _lastSyncedTherapieServerTs;
    private static bool _hasInitialTherapieSyncCompleted;
    private static bool _hasAttemptedInitialTherapieUpload;

    /// <summary>
    /// The home-task counterparts. These have no one-time seeding upload; the upload flag below is
    /// never read.
    /// </summary>
    private static List<HausaufgabeItem>? _cachedHausaufgabenItems;
    private static DateTime _cachedHausaufgabenWriteUtc = DateTime.MinValue;
    private static DateTime? _lastSyncedHausaufgabenServerTs;
    private static bool _hasInitialHausaufgabenSyncCompleted;
    private static bool _hasAttemptedInitialHausaufgabenUpload;

    /// <summary>
    /// Makes the recovery scan run at most once per process. The marker file inside the scan makes
    /// it run at most once per installation.
    /// </summary>
    private static bool _hasAttemptedLibraryRecovery;

    /// <summary>
    /// Default samples that should be overwritten by server items to avoid duplicates.
    /// </summary>
    private static readonly HashSet<string> DefaultSampleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Vitamin D3 + K2 Tropfen (Hevert)",
        "Magnesiumcitrat 400mg Kapseln",
        "Ceres Taraxacum Urtinktur",
        "Traumeel S Tabletten",
        "Nux vomica D6 Globuli (DHU)"
    };

    /// <summary>
    /// Raised whenever library contents change locally or are synchronized from the server.
    /// </summary>
    public static event Action? LibraryChanged;

    /// <summary>
    /// Gets the safe library folder and creates it if it does not exist.
    /// </summary>
    private static string GetSafeLibraryFolder()
    {
        // Any exception while resolving or creating the Documents subfolder falls through to the
        // ApplicationData path, and so does an empty folder path.
        try
        {
            // Prefer the user's Documents folder because it is reliably writable and backed up.
            string docsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // GetFolderPath returns an empty string when the folder is unavailable, which this
            // check catches without an exception.
            if (!string.IsNullOrWhiteSpace(docsFolder))
            {
                string safePath = Path.Combine(docsFolder, "PraxismanagerV2");
                if (!Directory.Exists(safePath))
                    Directory.CreateDirectory(safePath);

                // Every library file path, and the recovery candidate list, is built from this
                // folder. Each call may create the folder.
                return safePath;
            }
        }
        catch
        {
            // Ignore and fall through to a secondary path.
        }

        // Fallback to roaming app data in case Documents is unavailable (e.g., redirected profiles).
        string fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        // The fallback path is returned even if it cannot be created. A missing folder only shows
        // up later as a read or write failure, which those methods log.
        try
        {
            if (!Directory.Exists(fallbackPath))
                Directory.CreateDirectory(fallbackPath);
        }
        catch
        {
            // Swallow errors; the caller will surface issues on write/read.
        }

        return fallbackPath;
    }

    /// <summary>
    /// Gets the safe file path for the medication library inside Documents\PraxismanagerV2.
    /// </summary>
    public static string GetLibraryFilePath()
    {
        // Resolves the folder again on each call. If Documents becomes unavailable at runtime,
        // later calls point to the ApplicationData copy instead.
        return Path.Combine(GetSafeLibraryFolder(), LibraryFileName);
    }

    /// <summary>
    /// Drops all three caches and resets the patient-medication and server-check throttles, so the
    /// next load reads the files and the next sync queries again. Sync timestamps and completion
    /// flags are left as they are.
    /// </summary>
    public static void InvalidateCache()
    {
        lock (_cacheLock)
        {
            _cachedItems = null;
            _cachedFileWriteUtc = DateTime.MinValue;
            _cachedTherapieItems = null;
            _cachedTherapieWriteUtc = DateTime.MinValue;
            _cachedHausaufgabenItems = null;
            _cachedHausaufgabenWriteUtc = DateTime.MinValue;
            _lastPatientMedSyncUtc = DateTime.MinValue;
            _lastServerCheckUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Runs one full load-and-sync on the thread pool and discards the resulting list. Exceptions
    /// are only written to debug output, so callers can start it without awaiting errors.
    /// </summary>
    public static async Task WarmupAndSyncAsync(IDatabaseService db)
    {
        try
        {
            // Task.Run keeps the synchronous file reads at the start of the sync off the caller's
            // thread.
            _ = await Task.Run(async () => await LoadAndSyncWithPatientMedicationsAsync(db).ConfigureAwait(false)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] WarmupAndSyncAsync Fehler: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads the local medication library from XML, using the in-memory cache while the file is unchanged.
    /// Backward-compatible synchronous loader.
    /// </summary>
    public static List<RezeptItem> LoadLibrary()
    {
        // The folder is resolved before taking the lock, so directory creation never runs under
        // _cacheLock.
        string filePath = GetLibraryFilePath();

        lock (_cacheLock)
        {
            // The fast path needs both a cache and an unchanged file. An outside edit or a save
            // from another process changes the write time and forces a reread.
            if (_cachedItems != null && File.Exists(filePath))
            {
                DateTime currentFileWriteUtc = File.GetLastWriteTimeUtc(filePath);
                if (currentFileWriteUtc == _cachedFileWriteUtc)
                {
                    // Returns a new list over the same item objects. Callers may add or remove
                    // entries freely, but edits to an item also change the cached item.
                    return new List<RezeptItem>(_cachedItems);
                }
            }
        }

        // An empty list is the result when the file deserializes to null, or when both the file
        // and its backup fail to read.
        List<RezeptItem> items = new();

        if (File.Exists(filePath))
        {
            try
            {
                // FileShare.ReadWrite lets the read succeed while another handle has the file open
                // for writing.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                if (Serializer.Deserialize(sr) is List<RezeptItem> loaded)
                {
                    items = loaded;
                }
            }
            catch (Exception ex)
            {
                // A read or parse error is logged and the .bak copy written by SaveLibrary before
                // the last overwrite is tried instead.
                System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler beim Lesen der lokalen XML: {ex.Message}");
                
                // CRASH-PROTECTION: Try backup XML if main XML is corrupted
                string backupPath = filePath + ".bak";
                // If the backup also fails, the error is swallowed and the library loads as empty.
                // A later save would then replace the file.
                if (File.Exists(backupPath))
                {
                    try
                    {
                        using var fs = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var sr = new StreamReader(fs, Encoding.UTF8);
                        if (Serializer.Deserialize(sr) is List<RezeptItem> loaded)
                        {
                            items = loaded;
                        }
                    }
                    catch { }
                }
            }
        }
        else
        {
            // With no file at all, the built-in samples are written once without notifying or
            // pushing. From then on the file exists and the cache stamp can match it.
            items = CreateDefaultLibrary();
            // Perform initial save, but skip server notification (pushToServer = false)
            SaveLibrary(items, notify: false, pushToServer: false, syncAllItems: true);
        }

        // Returns true when Ids were generated, a category was detected, or field sync changed one
        // of the five tracked fields. The list is then saved, and pushed once the initial server
        // sync has completed, so the stored and server copies carry the normalized data.
        bool changed = NormalizeListInPlace(items);

        // Entries without a name are dropped, and the list is sorted by name and then by Menge
        // with culture-aware case-insensitive comparison. SaveLibrary uses the same order.
        var cleanList = items
            .Where(x => !string.IsNullOrWhiteSpace(x.Praeparat))
            .OrderBy(x => x.Praeparat, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Menge, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (changed)
        {
            // SaveLibrary sets the cache and stamp itself. The push is held back until the first
            // server sync, so normalizing a fresh install does not overwrite a server copy it has
            // not yet merged.
            SaveLibrary(cleanList, notify: false, pushToServer: _hasInitialServerSyncCompleted, syncAllItems: true);
        }
        else
        {
            // With nothing to save, the cache takes the sorted list directly. The stamp is only
            // refreshed when the file exists, so a failed first save leaves the MinValue stamp and
            // forces a reload.
            lock (_cacheLock)
            {
                _cachedItems = cleanList;
                if (File.Exists(filePath))
                {
                    _cachedFileWriteUtc = File.GetLastWriteTimeUtc(filePath);
                }
            }
        }

        // A separate list is handed out, so callers do not hold the cached list instance.
        return new List<RezeptItem>(cleanList);
    }

    /// <summary>
    /// Brings every item up to the current schema in place and returns true if anything changed.
    /// Null entries are skipped. Blank Ids get a new 32-character hex GUID, and blank categories
    /// come from DetectCategory. For example, an item with no Id and no Kategorie receives both and
    /// returns true even if SyncLegacyAndSchemaFields changes nothing.
    /// </summary>
    private static bool NormalizeListInPlace(List<RezeptItem> list)
    {
        bool changed = false;
        foreach (var item in list)
        {
            if (item == null) continue;

            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString("N");
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(item.Kategorie))
            {
                item.Kategorie = DetectCategory(item.Praeparat, item.PZN, item.Zusammensetzung, item.Beschreibung, item.Link);
                changed = true;
            }

            // Check for changes to migrate legacy fields to new schema
            string oldKategorie = item.Kategorie ?? string.Empty;
            string oldDosierung = item.Dosierung ?? string.Empty;
            string oldBeschreibung = item.Beschreibung ?? string.Empty;
            string oldZusammensetzung = item.Zusammensetzung ?? string.Empty;
            string oldAnmerkung = item.Anmerkung ?? string.Empty;

            item.SyncLegacyAndSchemaFields();

            // Ordinal comparison means a change in case or whitespace from the field sync also
            // counts as a change and triggers a save.
            if (!string.Equals(oldKategorie, item.Kategorie ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(oldDosierung, item.Dosierung ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(oldBeschreibung, item.Beschreibung ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(oldZusammensetzung, item.Zusammensetzung ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(oldAnmerkung, item.Anmerkung ?? string.Empty, StringComparison.Ordinal))
            {
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Loads the local library and asynchronously synchronizes with patient_medications.
    /// </summary>
    public static async Task<List<RezeptItem>> LoadAndSyncWithPatientMedicationsAsync(IDatabaseService? db)
    {
        // Falls back to the application service container. If no database service is found, only
        // the local library is returned and no recovery or server work runs.
        db ??= App.Services?.GetService<IDatabaseService>();

        // 1. Read immediately from local XML cache so UI has instant data
        List<RezeptItem> list = await Task.Run(() => LoadLibrary()).ConfigureAwait(false);

        // Returning here skips the semaphore, so offline callers never wait behind a running sync.
        if (db == null) return list;

        // Debounce/Lock to prevent multiple syncs from running concurrently
        await _syncLock.WaitAsync().ConfigureAwait(false);
        // The recovery scan runs first inside the lock, so any items it restores to disk are
        // already in the list that the server merge starts from.
        try
        {
            // 2. Compare server state with local state, merge and replace missing items
            await RecoverLostLibrariesIfNeededAsync().ConfigureAwait(false);
            // To avoid overwriting newer local changes with an older state,
            // reload once immediately before merging any server data.
            list = LoadLibrary();
            // Returns the merged list when a server copy was downloaded. Otherwise the local list
            // is returned unchanged, for example in sandbox mode, while throttled, or on error.
            list = await SyncWithUltraServerInternalAsync(db, list).ConfigureAwait(false);

            // 3. Fetch and calculate Therapie- & Hausaufgaben library sync
            await SyncTherapieAndHausaufgabenWithUltraServerAsync(db).ConfigureAwait(false);

            // 4. Fetch and calculate patient_medications sync (Debounced for 30 seconds to prevent DB hammering)
            if ((DateTime.UtcNow - _lastPatientMedSyncUtc).TotalSeconds >= 30)
            {
                // The stamp is set only after the query returns. If the query throws, the catch
                // below leaves the throttle open and the next call retries at once.
                var patientMeds = await db.GetAllPatientMedicationsAsync().ConfigureAwait(false);
                _lastPatientMedSyncUtc = DateTime.UtcNow;

                // An empty result skips all work, so the library is neither re-sorted nor saved.
                if (patientMeds.Count > 0)
                {
                    bool addedOrUpdated = false;

                    // The merge runs on the thread pool. It reassigns the captured list variable,
                    // so the sorted list is the one returned at the end.
                    await Task.Run(() =>
                    {
                        // Keyed by trimmed name ignoring case. If the library holds two items with
                        // the same name, the first one in sorted order receives the patient data.
                        var existingDict = new Dictionary<string, RezeptItem>(list.Count, StringComparer.OrdinalIgnoreCase);
                        foreach (var x in list)
                        {
                            string key = (x.Praeparat ?? string.Empty).Trim();
                            if (!string.IsNullOrEmpty(key) && !existingDict.ContainsKey(key))
                            {
                                existingDict[key] = x;
                            }
                        }

                        foreach (var med in patientMeds)
                        {
                            // Entries with no name are ignored, and so are entries marked
                            // IsEigenmedikation, so these never become library items.
                            if (string.IsNullOrWhiteSpace(med.Praeparat)) continue;
                            if (med.IsEigenmedikation) continue;

                            string praeName = med.Praeparat.Trim();
                            // An unknown name becomes a new item. The category comes from the
                            // patient entry or from DetectCategory, which here gets Dosierung as
                            // its description text. The patient's Bemerkung is stored as
                            // Beschreibung.
                            if (!existingDict.TryGetValue(praeName, out RezeptItem? found))
                            {
                                // Substance does not exist in the library -> create new item from schema fields
                                var newItem = new RezeptItem
                                {
                                    Id = Guid.NewGuid().ToString("N"),
                                    Kategorie = !string.IsNullOrWhiteSpace(med.Kategorie) ? med.Kategorie : DetectCategory(med.Praeparat, med.PZN, med.Zusammensetzung, med.Dosierung, null),
                                    Praeparat = praeName,
                                    PZN = med.PZN ?? string.Empty,
                                    Darreichungsform = med.Darreichungsform ?? string.Empty,
                                    Menge = med.Menge ?? string.Empty,
                                    Einheit = med.Einheit ?? string.Empty,
                                    Applikation = med.Applikation ?? string.Empty,
                                    SchemaMo = med.SchemaMo ?? string.Empty,
                                    SchemaMi = med.SchemaMi ?? string.Empty,
                                    SchemaAb = med.SchemaAb ?? string.Empty,
                                    SchemaNa = med.SchemaNa ?? string.Empty,
                                    Einnahmezeitpunkt = med.Einnahmezeitpunkt ?? string.Empty,
                                    Dosierung = med.Dosierung ?? string.Empty,
                                    Zusammensetzung = med.Zusammensetzung ?? string.Empty,
                                    Beschreibung = med.Bemerkung ?? string.Empty,
                                    Link = med.Link ?? string.Empty,
                                    IsBedarfsmedikation = med.IsBedarfsmedikation
                                };
                                newItem.SyncLegacyAndSchemaFields();
                                list.Add(newItem);
                                // Adding the new item to the lookup makes a second patient entry
                                // with the same name fill that item instead of creating a
                                // duplicate.
                                existingDict[praeName] = newItem;
                                addedOrUpdated = true;
                            }
                            else
                            {
                                // Update existing if empty
                                if (string.IsNullOrWhiteSpace(found.PZN) && !string.IsNullOrWhiteSpace(med.PZN))
                                {
                                    // For known names, only empty library fields are filled: PZN,
                                    // Darreichungsform, Dosierung and Zusammensetzung. Values
                                    // already in the library always stay.
                                    found.PZN = med.PZN;
                                    addedOrUpdated = true;
                                }
                                if (string.IsNullOrWhiteSpace(found.Darreichungsform) && !string.IsNullOrWhiteSpace(med.Darreichungsform))
                                {
                                    found.Darreichungsform = med.Darreichungsform;
                                    addedOrUpdated = true;
                                }
                                if (string.IsNullOrWhiteSpace(found.Dosierung) && !string.IsNullOrWhiteSpace(med.Dosierung))
                                {
                                    found.Dosierung = med.Dosierung;
                                    // A filled-in Dosierung is run through
                                    // SyncLegacyAndSchemaFields at once, so the schema fields
                                    // match the new text before saving.
                                    found.SyncLegacyAndSchemaFields();
                                    addedOrUpdated = true;
                                }
                                if (string.IsNullOrWhiteSpace(found.Zusammensetzung) && !string.IsNullOrWhiteSpace(med.Zusammensetzung))
                                {
                                    found.Zusammensetzung = med.Zusammensetzung;
                                    addedOrUpdated = true;
                                }
                            }
                        }
                        
                        if (addedOrUpdated)
                        {
                            // Sorted by name only. SaveLibrary sorts again by name and Menge and
                            // updates the cache.
                            list = list.OrderBy(x => x.Praeparat, StringComparer.CurrentCultureIgnoreCase).ToList();
                            // This push is requested while _syncLock is held, so
                            // PushLibraryToServerAsync waits and uploads only after the finally
                            // block below has released the lock.
                            SaveLibrary(list, notify: false, pushToServer: true);
                        }
                    }).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler in LoadAndSyncWithPatientMedicationsAsync: {ex.Message}");
        }
        finally
        {
            // Released on every path, including exceptions, so later syncs and queued uploads can
            // go on.
            _syncLock.Release();
        }
        // On an exception, this is whatever the list held when the error occurred: at least the
        // local library, possibly already merged.
        return list;
    }

    /// <summary>
    /// Internal bidirectional synchronization with the UltraServer.
    /// </summary>
    private static async Task<List<RezeptItem>> SyncWithUltraServerInternalAsync(IDatabaseService db, List<RezeptItem> localList)
    {
        // Sandbox mode never reads from or writes to the server copy.
        if (db.IsSandboxMode) return localList;

        // Debounce server checks to once every 5 seconds to prevent query floods
        if (_hasInitialServerSyncCompleted && (DateTime.UtcNow - _lastServerCheckUtc).TotalSeconds < 5)
            return localList;

        // The check time is recorded before the query, so a failing query is also retried only
        // after 5 seconds.
        _lastServerCheckUtc = DateTime.UtcNow;

        try
        {
            // Check timestamp only (very lightweight)
            DateTime? serverTimestamp = await db.GetCloudDocumentTimestampAsync(CloudOwnerId, LibraryFileName).ConfigureAwait(false);

            // A null timestamp means no library document exists on the server under the owner key.
            if (serverTimestamp == null)
            {
                // Server does not have a library yet (e.g. clean installation on different PC).
                // Upload our local default library to seed the server (one-time upload).
                if (!_hasAttemptedInitialUpload && localList.Count > 0)
                {
                    // The flag is set before the upload starts, so a failed upload is not repeated
                    // in this process.
                    _hasAttemptedInitialUpload = true;
                    // Not awaited. The upload waits on _syncLock, which the caller holds, so it
                    // runs after the current sync finishes.
                    _ = PushLibraryToServerAsync(db, localList); // fire-and-forget upload
                }
                return localList;
            }

            // If this is the first sync of this session, download the actual XML payload to MERGE it with local data!
            // This prevents data wiping on fresh installations.
            if (!_hasInitialServerSyncCompleted)
            {
                // On the first sync the whole document is merged rather than compared by
                // timestamp, so a fresh install with only samples does not replace a populated
                // server library.
                byte[] serverBytes = await db.DownloadCloudDocumentAsync(CloudOwnerId, LibraryFileName).ConfigureAwait(false);
                if (serverBytes != null && serverBytes.Length > 0)
                {
                    var serverList = DeserializeFromBytes(serverBytes);
                    // An empty or unreadable server list skips the merge. The sync is still marked
                    // complete, and the local list stays in effect.
                    if (serverList != null && serverList.Count > 0)
                    {
                        var merged = MergeServerAndLocalLists(serverList, localList);
                        var mergedList = merged.merged;
                        bool needsRemap = merged.changed;

                        _hasInitialServerSyncCompleted = true;
                        _lastSyncedServerTimestamp = serverTimestamp;

                        // The merged list is saved and announced. It is pushed back only if local
                        // items were added or the server items needed normalizing, so an identical
                        // merge causes no upload.
                        SaveLibrary(mergedList, notify: true, pushToServer: needsRemap);
                        return mergedList;
                    }
                }
                // Reached when the download was empty or unreadable. Recording the timestamp
                // prevents the same server version from being fetched again on every check.
                _hasInitialServerSyncCompleted = true;
                _lastSyncedServerTimestamp = serverTimestamp;
            }
            else if (_lastSyncedServerTimestamp == null || serverTimestamp.Value > _lastSyncedServerTimestamp.Value)
            {
                // Server has a newer version: Download and MERGE it!
                byte[] serverBytes = await db.DownloadCloudDocumentAsync(CloudOwnerId, LibraryFileName).ConfigureAwait(false);
                // Unlike the first-sync branch, an empty but readable server list is merged here.
                // The result is then the local items that are not sample-only.
                if (serverBytes != null && serverBytes.Length > 0)
                {
                    var serverList = DeserializeFromBytes(serverBytes);
                    if (serverList != null)
                    {
                        var merged = MergeServerAndLocalLists(serverList, localList);
                        var mergedList = merged.merged;
                        bool needsRemap = merged.changed;
                        
                        // The timestamp is set before saving, so the push that may follow stores
                        // its own newer timestamp afterward.
                        _lastSyncedServerTimestamp = serverTimestamp;
                        SaveLibrary(mergedList, notify: true, pushToServer: needsRemap);
                        return mergedList;
                    }
                }
                // The timestamp is advanced even when the payload could not be used, so a broken
                // server version is skipped until the server changes again.
                _lastSyncedServerTimestamp = serverTimestamp;
            }
        }
        catch (Exception ex)
        {
            // Errors leave the timestamps as they were, so the next check after 5 seconds tries
            // again.
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler in SyncWithUltraServerInternalAsync: {ex.Message}");
        }

        return localList;
    }

    /// <summary>
    /// Combines both lists with the server taking priority. Server items go in first, and a local
    /// item is added only if neither its Id nor its composite key of trimmed name, Menge and PZN is
    /// already present, compared ignoring case. For example, local "arnika d6|10 G|123" with its
    /// own Id is dropped when the server has "Arnika D6|10 g|123".
    /// </summary>
    private static (List<RezeptItem> merged, bool changed) MergeServerAndLocalLists(List<RezeptItem> serverList, List<RezeptItem> localList)
    {
        string BuildCompositeKey(RezeptItem item) => $"{(item.Praeparat ?? string.Empty).Trim()}|{(item.Menge ?? string.Empty).Trim()}|{(item.PZN ?? string.Empty).Trim()}";
        
        // Both lists are normalized so that every item has an Id and a category before comparing.
        // Only changes to the server list count toward a re-push.
        bool serverChanged = NormalizeListInPlace(serverList);
        NormalizeListInPlace(localList);

        var merged = new List<RezeptItem>(serverList.Count + localList.Count);
        var addedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addedCompositeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in serverList)
        {
            if (string.IsNullOrWhiteSpace(item.Praeparat)) continue;
            // Server items with a blank Id are always kept. Among server items sharing an Id, only
            // the first is kept. After normalization, blank Ids do not occur.
            if (string.IsNullOrWhiteSpace(item.Id) || addedIds.Add(item.Id))
            {
                addedCompositeKeys.Add(BuildCompositeKey(item));
                merged.Add(item);
            }
        }

        // A local list made up only of the built-in sample names adds nothing, so fresh installs
        // do not push samples into the server library. All returns true for an empty list, which
        // also adds nothing.
        bool localContainsOnlyDemoItems = localList.All(x => DefaultSampleNames.Contains((x.Praeparat ?? string.Empty).Trim()));
        bool mergedChanged = false;

        if (!localContainsOnlyDemoItems)
        {
            foreach (var item in localList)
            {
                if (string.IsNullOrWhiteSpace(item.Praeparat)) continue;
                string compositeKey = BuildCompositeKey(item);

                // A local item is added only when its Id is new and its composite key is new.
                // Registering both prevents a later local duplicate from being added as well.
                if (!(!string.IsNullOrWhiteSpace(item.Id) && addedIds.Contains(item.Id)) &&
                    !addedCompositeKeys.Contains(compositeKey))
                {
                    if (!string.IsNullOrWhiteSpace(item.Id))
                    {
                        addedIds.Add(item.Id);
                    }
                    addedCompositeKeys.Add(compositeKey);
                    merged.Add(item);
                    mergedChanged = true;
                }
            }
        }

        var sortedList = merged
            .OrderBy(x => x.Praeparat, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Menge, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // True when local items were added or the server items needed normalizing. The caller uses
        // it to decide whether to upload the merged list.
        return (sortedList, mergedChanged || serverChanged);
    }

    /// <summary>
    /// BOM detection lets server payloads in UTF-8 with or without a marker, or in UTF-16, parse
    /// correctly. Any parse error returns null after logging, and callers treat null as no server
    /// data.
    /// </summary>
    private static List<RezeptItem>? DeserializeFromBytes(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            using var sr = new StreamReader(ms, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return Serializer.Deserialize(sr) as List<RezeptItem>;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler beim Deserialisieren: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// UTF-8 without a byte order mark. The writer is disposed in its own block so its buffer is
    /// flushed before ToArray copies the bytes; ToArray still works on the closed stream.
    /// </summary>
    private static byte[] SerializeToBytes(List<RezeptItem> items)
    {
        using var ms = new MemoryStream();
        using (var sw = new StreamWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            Serializer.Serialize(sw, items);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Every upload of the medication library goes through here under _syncLock, so it never
    /// overlaps a sync pass or another upload.
    /// </summary>
    private static async Task PushLibraryToServerAsync(IDatabaseService? db, List<RezeptItem> cleanList)
    {
        await _syncLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Callers from SaveLibrary may pass null when no service is registered; this resolves
            // it again and exits quietly if it is still missing.
            db ??= App.Services?.GetService<IDatabaseService>();
            if (db == null || db.IsSandboxMode)
                return;

            // Serialization runs on the thread pool so large libraries do not block the thread
            // that called SaveLibrary.
            byte[] bytes = await Task.Run(() => SerializeToBytes(cleanList)).ConfigureAwait(false);

            // Ultra-fast XML upload (no retry loop to keep the UI free)
            var uploadResult = await db.UploadCloudDocumentAsync(CloudOwnerId, LibraryFileName, bytes).ConfigureAwait(false);
            // Item1 is the success flag of the returned tuple. A failed upload is not retried
            // here; the next save or merge that pushes will try again.
            if (uploadResult.Item1)
            {
                // Reading back the server's own timestamp after uploading stops the next check
                // from treating this upload as a newer version and downloading it again.
                DateTime? ts = await db.GetCloudDocumentTimestampAsync(CloudOwnerId, LibraryFileName).ConfigureAwait(false);
                if (ts != null)
                {
                    _lastSyncedServerTimestamp = ts;
                    // A successful upload also counts as the first sync, which lets LoadLibrary
                    // push normalized data from then on.
                    _hasInitialServerSyncCompleted = true;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler in PushLibraryToServerAsync: {ex.Message}");
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Writes the medication library and updates the cache, then optionally uploads and notifies.
    /// Every exception is logged and swallowed, so callers get no signal that a save failed.
    /// </summary>
    public static void SaveLibrary(IEnumerable<RezeptItem> items, bool notify = true, bool pushToServer = true, bool syncAllItems = true)
    {
        try
        {
            string filePath = GetLibraryFilePath();

            // Null entries and entries without a name are never stored. The sort matches
            // LoadLibrary, so the file and the cache keep the same order.
            var cleanList = items
                .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Praeparat))
                .OrderBy(x => x.Praeparat, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Menge, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Ensure every item has an ID and schema/legacy fields are synced
            foreach (var item in cleanList)
            {
                // Any item reaching the file has an Id. Later Upsert and Delete calls depend on
                // this, since they match by Id first.
                if (string.IsNullOrWhiteSpace(item.Id))
                {
                    item.Id = Guid.NewGuid().ToString("N");
                }
                // Upsert and Delete pass false because only their own item changed and was already
                // synced. Full loads, merges and imports run the field sync on every item.
                if (syncAllItems)
                {
                    item.SyncLegacyAndSchemaFields();
                }
            }

            lock (_cacheLock)
            {
                // The cache is replaced before the disk write, so loads in this process see the
                // new list right away.
                _cachedItems = cleanList;
            }

            byte[] bytes = SerializeToBytes(cleanList);

            // Create local backup before overwriting
            if (File.Exists(filePath))
            {
                // Copies the file being replaced. LoadLibrary falls back to this copy when the
                // main file cannot be parsed.
                try
                {
                    string backupPath = filePath + ".bak";
                    File.Copy(filePath, backupPath, overwrite: true);
                }
                catch { }
            }

            // Atomic save (write to .tmp first, then move over original)
            string tempFilePath = filePath + ".tmp";
            // Writing to .tmp first and moving it over the original means a failure during the
            // write leaves the previous file intact.
            File.WriteAllBytes(tempFilePath, bytes);
            File.Move(tempFilePath, filePath, overwrite: true);

            lock (_cacheLock)
            {
                if (File.Exists(filePath))
                {
                    // The stamp is taken after the move so the next LoadLibrary fast path matches
                    // this write and does not reread the file.
                    _cachedFileWriteUtc = File.GetLastWriteTimeUtc(filePath);
                }
            }

            // Push to UltraServer in background
            if (pushToServer)
            {
                // The service may be null here; PushLibraryToServerAsync resolves it again and
                // skips the upload if none is found.
                var db = App.Services?.GetService<IDatabaseService>();
                // Not awaited. The upload queues behind _syncLock, so saves made during a sync are
                // uploaded after the sync finishes.
                _ = PushLibraryToServerAsync(db, cleanList);
            }

            if (notify)
            {
                // Raised on the calling thread after the upload has been started, not after it
                // completes.
                LibraryChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler beim Speichern der Bibliothek: {ex.Message}");
        }
    }

    /// <summary>
    /// Inserts or replaces one medication by Id. Items without a name are ignored. Items without an
    /// Id get a new one, which the caller's object also receives. For example, an edited item whose
    /// Id is in the library replaces that entry; a new item is appended and sorted in by
    /// SaveLibrary.
    /// </summary>
    public static void UpsertItem(RezeptItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Praeparat))
            return;

        // Load fresh list (since SaveLibrary updates the global cache, we read cached or file)
        var existingItems = LoadLibrary();

        // Ensure ID
        if (string.IsNullOrWhiteSpace(item.Id))
        {
            item.Id = Guid.NewGuid().ToString("N");
        }

        // Synchronize schema fields before saving
        item.SyncLegacyAndSchemaFields();

        // The Id was filled just above, so the lookup always runs. Matching is ordinal, so Ids
        // differing only in case count as different items.
        int index = !string.IsNullOrWhiteSpace(item.Id)
            ? existingItems.FindIndex(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal))
            : -1;

        if (index >= 0)
        {
            // A clone is stored, so later edits to the caller's object do not change the saved
            // library or its cache.
            existingItems[index] = item.Clone();
        }
        else
        {
            existingItems.Add(item.Clone());
        }

        // Save immediately without extra normalization passes (syncAllItems = false)
        SaveLibrary(existingItems, notify: true, pushToServer: true, syncAllItems: false);
    }

    /// <summary>
    /// Removes by Id first. If no entry has that Id, it falls back to entries with the same trimmed
    /// name and Menge, ignoring case, which handles items that were never saved with an Id.
    /// </summary>
    public static void DeleteItem(RezeptItem item)
    {
        if (item == null)
            return;

        var existingItems = LoadLibrary();

        int removed = !string.IsNullOrWhiteSpace(item.Id)
            ? existingItems.RemoveAll(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal))
            : 0;

        if (removed == 0)
        {
            // Fallback to name matching
            string trimmedName = (item.Praeparat ?? string.Empty).Trim();
            string trimmedMenge = (item.Menge ?? string.Empty).Trim();

            existingItems.RemoveAll(x =>
                string.Equals(x.Praeparat?.Trim(), trimmedName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((x.Menge ?? string.Empty).Trim(), trimmedMenge, StringComparison.OrdinalIgnoreCase));
        }

        // The library is saved, pushed and announced even when nothing matched.
        SaveLibrary(existingItems, notify: true, pushToServer: true, syncAllItems: false);
    }

    /// <summary>
    /// Returns "Mischung" or "Medikament" by rules checked in order. A non-blank composition always
    /// gives "Mischung". Then keywords in the combined composition and description text apply, or
    /// two or more lines containing a gram amount. Last come name keywords, but only for names not
    /// starting with CERES and without PZN or link. For example, "Schlaftee Mischung" without PZN
    /// gives "Mischung"; the same name with a PZN gives "Medikament".
    /// </summary>
    public static string DetectCategory(string? name, string? pzn, string? zusammensetzung, string? beschreibung, string? link = null)
    {
        string safeName = (name ?? string.Empty).Trim();
        string safePzn = (pzn ?? string.Empty).Trim();
        string safeLink = (link ?? string.Empty).Trim();

        // Concatenating null strings yields empty text, so missing inputs simply leave only the
        // newline, which Trim removes.
        string compositionSource = (zusammensetzung + "\n" + beschreibung).Trim();

        if (!string.IsNullOrWhiteSpace(zusammensetzung))
        {
            return "Mischung";
        }

        // Line endings are normalized and empty lines dropped. For example, "Melisse 20 g\nHopfen
        // 10 g" gives two lines, and with the gram match this returns "Mischung".
        string[] lines = compositionSource.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Strong mix keywords inside extracted composition text
        if (compositionSource.Contains("Tinctura", StringComparison.OrdinalIgnoreCase) ||
            compositionSource.Contains("Percol.", StringComparison.OrdinalIgnoreCase) ||
            compositionSource.Contains("Gesamt:", StringComparison.OrdinalIgnoreCase) ||
            compositionSource.Contains("Aromatogramm", StringComparison.OrdinalIgnoreCase) ||
            compositionSource.Contains("zietenapotheke", StringComparison.OrdinalIgnoreCase) ||
            (lines.Length >= 2 && GramRegex.IsMatch(compositionSource)))
        {
            return "Mischung";
        }

        // A PZN or link marks a ready-made product, so name keywords alone cannot turn it into a
        // mixture.
        if (!safeName.StartsWith("CERES", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(safePzn) &&
            string.IsNullOrWhiteSpace(safeLink))
        {
            if (safeName.Contains("Tinktur", StringComparison.OrdinalIgnoreCase) ||
                safeName.Contains("Mischung", StringComparison.OrdinalIgnoreCase) ||
                safeName.Contains("Ölmischung", StringComparison.OrdinalIgnoreCase) ||
                safeName.Contains("Teemischung", StringComparison.OrdinalIgnoreCase) ||
                safeName.Contains("Rezeptur", StringComparison.OrdinalIgnoreCase))
            {
                return "Mischung";
            }
        }

        return "Medikament";
    }

    /// <summary>
    /// Imports entries from a JSON export and returns counts. Every processed entry increments
    /// exactly one of added or updated and one of medikamente or mischungen, so both pairs add up
    /// to the number of entries. A missing path throws FileNotFoundException, and invalid JSON
    /// throws from JsonDocument.Parse, so callers must handle both.
    /// </summary>
    public static (int added, int updated, int medikamente, int mischungen) ImportFromLemniscusJson(string jsonFilePath)
    {
        if (string.IsNullOrWhiteSpace(jsonFilePath) || !File.Exists(jsonFilePath))
            throw new FileNotFoundException("Die ausgewählte JSON-Datei wurde nicht gefunden.", jsonFilePath);

        string jsonText = File.ReadAllText(jsonFilePath);
        using var doc = JsonDocument.Parse(jsonText);

        var currentItems = LoadLibrary();
        // Lookup by trimmed name ignoring case. The first library item wins for duplicate names,
        // and the extra capacity leaves room for imported entries.
        var existingDict = new Dictionary<string, RezeptItem>(currentItems.Count + 512, StringComparer.OrdinalIgnoreCase);
        
        foreach (var x in currentItems)
        {
            string key = (x.Praeparat ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(key) && !existingDict.ContainsKey(key))
            {
                existingDict[key] = x;
            }
        }

        int addedCount = 0;
        int updatedCount = 0;
        int medikamenteCount = 0;
        int mischungenCount = 0;

        // All entries are collected first and applied afterwards, so the JSON structure is read
        // completely before any library item changes.
        var extractedEntries = new List<(string Name, string Pzn, string Darreichungsform, string Menge, string Beschreibung, string Anmerkung, string Link)>();

        // Accepts an element that is either the drug object itself or a wrapper holding it under
        // "arzneimittel". The wrapper may carry effMengenbeschreibung, which is used when the drug
        // has no mengenbeschreibung.
        void ParseArzneimittelElement(JsonElement el, string fallbackAnmerkung)
        {
            JsonElement inner = el;
            string effMengenbeschreibung = string.Empty;
            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("effMengenbeschreibung", out var effProp) && effProp.ValueKind == JsonValueKind.String)
            {
                effMengenbeschreibung = effProp.GetString() ?? string.Empty;
            }

            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("arzneimittel", out var artProp) && artProp.ValueKind == JsonValueKind.Object)
            {
                inner = artProp;
            }

            if (inner.ValueKind != JsonValueKind.Object) return;

            // Reads a property only if it is a JSON string and returns it trimmed. Numbers, nulls
            // and missing properties all give an empty string.
            string Get(string propName)
            {
                if (inner.TryGetProperty(propName, out var p) && p.ValueKind == JsonValueKind.String)
                    return (p.GetString() ?? string.Empty).Trim();
                return string.Empty;
            }

            string name = Get("name");
            // Entries without a name are skipped and never counted.
            if (string.IsNullOrWhiteSpace(name)) return;

            string pzn = Get("pzn");
            string darreichungsform = Get("darreichungsform");
            string menge = Get("mengenbeschreibung");
            if (string.IsNullOrWhiteSpace(menge)) menge = effMengenbeschreibung.Trim();

            string beschreibung = RezeptItem.StripLemniscusSourceTags(Get("beschreibung"));
            string anmerkung = RezeptItem.StripLemniscusSourceTags(Get("anmerkung"));
            // An empty note falls back to the enclosing therapy's note, which is passed in as an
            // empty string for the flat formats.
            if (string.IsNullOrWhiteSpace(anmerkung)) 
            {
                anmerkung = RezeptItem.StripLemniscusSourceTags(fallbackAnmerkung);
            }
            string link = Get("link");

            extractedEntries.Add((name, pzn, darreichungsform, menge, beschreibung, anmerkung, link));
        }

        JsonElement root = doc.RootElement;
        // Only the first matching shape is read. An object with a "therapien" array is never also
        // scanned for a root "arzneimittel" array, and other JSON roots import nothing but still
        // save.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("therapien", out var therapienProp) && therapienProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var therapieEl in therapienProp.EnumerateArray())
            {
                string therapieAnmerkung = string.Empty;
                if (therapieEl.ValueKind == JsonValueKind.Object && therapieEl.TryGetProperty("anmerkung", out var tAnmerkungProp) && tAnmerkungProp.ValueKind == JsonValueKind.String)
                {
                    therapieAnmerkung = (tAnmerkungProp.GetString() ?? string.Empty).Trim();
                }

                if (therapieEl.ValueKind == JsonValueKind.Object && therapieEl.TryGetProperty("arzneimittel", out var arzProp) && arzProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var arzEl in arzProp.EnumerateArray())
                    {
                        ParseArzneimittelElement(arzEl, therapieAnmerkung);
                    }
                }
            }
        }
        else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("arzneimittel", out var rootArzProp) && rootArzProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var arzEl in rootArzProp.EnumerateArray())
            {
                ParseArzneimittelElement(arzEl, string.Empty);
            }
        }
        else if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in root.EnumerateArray())
            {
                ParseArzneimittelElement(el, string.Empty);
            }
        }

        foreach (var entry in extractedEntries)
        {
            // Line endings are normalized to the platform newline so the stored text matches what
            // the editing UI writes.
            string contentText = (entry.Beschreibung ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine).Trim();
            // Called with no composition, so only the description keywords, the gram-line rule and
            // the name rules decide the category.
            string detectedCategory = DetectCategory(entry.Name, entry.Pzn, null, contentText, entry.Link);

            if (detectedCategory == "Mischung")
                mischungenCount++;
            else
                medikamenteCount++;

            string dosageLine = string.Empty;
            string cleanZusammensetzung = string.Empty;
            string cleanBeschreibung = string.Empty;
            // Guessed from the dosage form. It is used for new items, and for existing items only
            // when their Einheit is empty.
            string defaultEinheit = GuessDefaultUnit(entry.Darreichungsform);

            // For mixtures, the dosage line is pulled out of the recipe text and removed from it,
            // and the rest becomes Zusammensetzung while Beschreibung stays empty. Medicines
            // instead split their text into dosage and extra hints.
            if (detectedCategory == "Mischung")
            {
                dosageLine = ExtractDosageLineFromRecipe(contentText);
                cleanZusammensetzung = !string.IsNullOrWhiteSpace(dosageLine) 
                    ? RezeptItem.RemoveDuplicateLines(contentText, dosageLine) 
                    : contentText;
            }
            else
            {
                RezeptItem.SplitDosageAndAdditionalHints(contentText, out dosageLine, out cleanBeschreibung);
            }

            string lookupName = (entry.Name ?? string.Empty).Trim();
            // An existing item always takes the detected category. PZN, form, quantity, unit, note
            // and link are filled only when empty, while a non-blank imported composition replaces
            // the old one.
            if (existingDict.TryGetValue(lookupName, out var existingItem))
            {
                existingItem.Kategorie = detectedCategory;
                if (string.IsNullOrWhiteSpace(existingItem.PZN) && !string.IsNullOrWhiteSpace(entry.Pzn))
                    existingItem.PZN = entry.Pzn;
                if (string.IsNullOrWhiteSpace(existingItem.Darreichungsform) && !string.IsNullOrWhiteSpace(entry.Darreichungsform))
                    existingItem.Darreichungsform = entry.Darreichungsform;
                if (string.IsNullOrWhiteSpace(existingItem.Menge) && !string.IsNullOrWhiteSpace(entry.Menge))
                    existingItem.Menge = entry.Menge;
                if (string.IsNullOrWhiteSpace(existingItem.Einheit) && !string.IsNullOrWhiteSpace(defaultEinheit))
                    existingItem.Einheit = defaultEinheit;
                if (!string.IsNullOrWhiteSpace(cleanZusammensetzung))
                    existingItem.Zusammensetzung = cleanZusammensetzung;
                if (!string.IsNullOrWhiteSpace(dosageLine) || !string.IsNullOrWhiteSpace(cleanBeschreibung))
                {
                    // Both fields are set together whenever either is non-blank. A mixture with a
                    // found dosage line therefore clears an existing Beschreibung.
                    existingItem.Dosierung = dosageLine;
                    existingItem.Beschreibung = cleanBeschreibung;
                }
                if (string.IsNullOrWhiteSpace(existingItem.Anmerkung) && !string.IsNullOrWhiteSpace(entry.Anmerkung))
                    existingItem.Anmerkung = entry.Anmerkung;
                if (string.IsNullOrWhiteSpace(existingItem.Link) && !string.IsNullOrWhiteSpace(entry.Link))
                    existingItem.Link = entry.Link;

                existingItem.SyncLegacyAndSchemaFields();
                updatedCount++;
            }
            else
            {
                var newItem = new RezeptItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Kategorie = detectedCategory,
                    Praeparat = lookupName,
                    PZN = entry.Pzn,
                    Darreichungsform = entry.Darreichungsform,
                    Menge = entry.Menge,
                    Einheit = defaultEinheit,
                    Applikation = GuessDefaultApplikation(entry.Darreichungsform),
                    Dosierung = dosageLine,
                    Zusammensetzung = cleanZusammensetzung,
                    Beschreibung = cleanBeschreibung,
                    Anmerkung = entry.Anmerkung,
                    Link = entry.Link
                };
                // New items get their schema fields synced and a default route from
                // GuessDefaultApplikation before they join the list.
                newItem.SyncLegacyAndSchemaFields();
                currentItems.Add(newItem);
                // Registering the new item means a later JSON entry with the same name updates it
                // and counts as updated, not added.
                existingDict[lookupName] = newItem;
                addedCount++;
            }
        }

        // All changes are written, uploaded and announced in one save, even when the file produced
        // no entries.
        SaveLibrary(currentItems, notify: true, pushToServer: true);

        return (addedCount, updatedCount, medikamenteCount, mischungenCount);
    }

    /// <summary>
    /// Returns the text after the first line starting with "Dosierung:", or else the first line
    /// that matches DosageLineRegex and contains neither "Tinctura" nor a tab. Lines are checked in
    /// order, so a regex match above a "Dosierung:" line wins. For example, the lines "Melisse 20
    /// g" and "3 x täglich 20 Tropfen" return the second line. Returns an empty string when nothing
    /// matches.
    /// </summary>
    private static string ExtractDosageLineFromRecipe(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        string[] lines = text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (string line in lines)
        {
            string trimmedLine = line.Trim();
            if (trimmedLine.StartsWith("Dosierung:", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedLine.Substring("Dosierung:".Length).Trim();
            }
            if (DosageLineRegex.IsMatch(trimmedLine))
            {
                if (!trimmedLine.Contains("Tinctura", StringComparison.OrdinalIgnoreCase) && !trimmedLine.Contains("\t"))
                {
                    return trimmedLine;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The first matching substring in this order decides the unit. For example, "Urtinktur"
    /// matches "tinktur" and gives "Trp.", and "Filmtabletten" gives "Stk.". Blank input and
    /// unknown forms return an empty string, which callers treat as no default.
    /// </summary>
    public static string GuessDefaultUnit(string? darreichungsform)
    {
        if (string.IsNullOrWhiteSpace(darreichungsform)) return string.Empty;
        string norm = darreichungsform.Trim().ToLowerInvariant();

        if (norm.Contains("tropfen") || norm.Contains("tinktur") || norm.Contains("urtinktur")) return "Trp.";
        if (norm.Contains("kapsel")) return "Kps.";
        if (norm.Contains("tablette") || norm.Contains("dragee")) return "Stk.";
        if (norm.Contains("globuli")) return "Glob.";
        if (norm.Contains("pulver") || norm.Contains("granulat")) return "ML";
        if (norm.Contains("flüssig") || norm.Contains("saft") || norm.Contains("sirup") || norm.Contains("elixier")) return "ml";
        if (norm.Contains("spray") || norm.Contains("hub")) return "Hub";
        if (norm.Contains("salbe") || norm.Contains("creme") || norm.Contains("gel")) return "Anw.";
        if (norm.Contains("zäpfchen") || norm.Contains("ovula")) return "Stk.";

        return string.Empty;
    }

    /// <summary>
    /// The "öl" check comes first, so "Nasenöl" returns "äußerlich / lokal" rather than "nasal".
    /// Blank and unknown forms both give "oral".
    /// </summary>
    public static string GuessDefaultApplikation(string? darreichungsform)
    {
        if (string.IsNullOrWhiteSpace(darreichungsform)) return "oral";
        string norm = darreichungsform.Trim().ToLowerInvariant();

        if (norm.Contains("salbe") || norm.Contains("creme") || norm.Contains("gel") || norm.Contains("öl"))
            return "äußerlich / lokal";
        if (norm.Contains("globuli"))
            return "sublingual";
        if (norm.Contains("ovula") || norm.Contains("vaginal"))
            return "vaginal";
        if (norm.Contains("zäpfchen") || norm.Contains("suppos"))
            return "rektal";
        if (norm.Contains("nasen"))
            return "nasal";

        return "oral";
    }

    /// <summary>
    /// The five sample names match DefaultSampleNames, so a local list made only of these is left
    /// out when merging with a server copy. The samples have no Ids; SaveLibrary assigns them on
    /// the first save.
    /// </summary>
    private static List<RezeptItem> CreateDefaultLibrary()
    {
        return new List<RezeptItem>
        {
            new RezeptItem
            {
                Kategorie = "Medikament",
                Praeparat = "Vitamin D3 + K2 Tropfen (Hevert)",
                PZN = "11223344",
                Darreichungsform = "Tropfen",
                Menge = "1 Packung (50 ml)",
                Einheit = "Trp.",
                Applikation = "oral",
                SchemaMo = "1",
                SchemaMi = "0",
                SchemaAb = "0",
                Einnahmezeitpunkt = "zum Essen",
                Dosierung = "Täglich 1 Tropfen (1000 I.E.) zu einer Mahlzeit"
            },
            new RezeptItem
            {
                Kategorie = "Medikament",
                Praeparat = "Magnesiumcitrat 400mg Kapseln",
                PZN = "09876543",
                Darreichungsform = "Kapseln",
                Menge = "120 Stück",
                Einheit = "Kps.",
                Applikation = "oral",
                SchemaMo = "1",
                SchemaMi = "0",
                SchemaAb = "1",
                Einnahmezeitpunkt = "mit reichlich Wasser",
                Dosierung = "1-0-1 mit reichlich Wasser"
            },
            new RezeptItem
            {
                Kategorie = "Medikament",
                Praeparat = "Ceres Taraxacum Urtinktur",
                PZN = "01451891",
                Darreichungsform = "Urtinktur",
                Menge = "20 ml",
                Einheit = "Trp.",
                Applikation = "oral",
                SchemaMo = "3",
                SchemaMi = "3",
                SchemaAb = "3",
                Einnahmezeitpunkt = "vor dem Essen",
                Dosierung = "3 x täglich 3 Tropfen in etwas Wasser"
            },
            new RezeptItem
            {
                Kategorie = "Medikament",
                Praeparat = "Traumeel S Tabletten",
                PZN = "00456789",
                Darreichungsform = "Tabletten",
                Menge = "50 Stück",
                Einheit = "Tbl.",
                Applikation = "sublingual",
                SchemaMo = "1",
                SchemaMi = "1",
                SchemaAb = "1",
                Dosierung = "3 x täglich 1 Tablette unter der Zunge zergehen lassen"
            },
            new RezeptItem
            {
                Kategorie = "Medikament",
                Praeparat = "Nux vomica D6 Globuli (DHU)",
                PZN = "01234567",
                Darreichungsform = "Globuli",
                Menge = "10 g",
                Einheit = "Glob.",
                Applikation = "sublingual",
                IsBedarfsmedikation = true,
                Dosierung = "Bei Bedarf 5 Globuli"
            }
        };
    }

    // ════════════════════════════════════════════════════════════════════════
    //  LOKALE XML LOAD & SAVE FÜR THERAPIE & HAUSAUFGABEN
    // ════════════════════════════════════════════════════════════════════════

    public static string GetTherapieFilePath()
    {
        // Same folder as the medication library. The recovery scan also looks for this file name
        // elsewhere.
        return Path.Combine(GetSafeLibraryFolder(), TherapieFileName);
    }

    public static string GetHausaufgabenFilePath()
    {
        // The home-task file is read here directly and also by LoadTherapieLibrary when it creates
        // the therapy defaults.
        return Path.Combine(GetSafeLibraryFolder(), HausaufgabenFileName);
    }

    /// <summary>
    /// Maps a home task to a therapy item: Titel becomes Praeparat and Inhalt becomes Einnahme,
    /// with Dauer and Link trimmed. Keeping the Id lets later merges recognize the same entry. A
    /// blank Id gets a new GUID, and a blank category becomes "Ordnungstherapie".
    /// </summary>
    private static TherapieItem ConvertHausaufgabeToTherapieItem(HausaufgabeItem h)
    {
        return new TherapieItem
        {
            Id = string.IsNullOrWhiteSpace(h.Id) ? Guid.NewGuid().ToString("N") : h.Id.Trim(),
            Kategorie = string.IsNullOrWhiteSpace(h.Kategorie) ? "Ordnungstherapie" : h.Kategorie.Trim(),
            Praeparat = (h.Titel ?? string.Empty).Trim(),
            Dosierung = string.Empty,
            Dauer = (h.Dauer ?? string.Empty).Trim(),
            Einnahme = (h.Inhalt ?? string.Empty).Trim(),
            Anmerkung = string.Empty,
            Link = (h.Link ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// Appends each home task whose trimmed Id or title is not yet in the therapy list, ignoring
    /// case, and returns whether any was added. The list grows inside the loop, so two home tasks
    /// with the same title add only one therapy item.
    /// </summary>
    private static bool TryMergeHausaufgabenIntoTherapieList(List<TherapieItem> therapieList, IEnumerable<HausaufgabeItem> hausItems)
    {
        if (hausItems == null) return false;

        bool addedAny = false;
        foreach (var h in hausItems)
        {
            if (h == null || string.IsNullOrWhiteSpace(h.Titel)) continue;

            string title = h.Titel.Trim();
            string id = (h.Id ?? string.Empty).Trim();

            bool exists = therapieList.Any(t =>
                (!string.IsNullOrWhiteSpace(id) && string.Equals(t.Id?.Trim(), id, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(t.Praeparat?.Trim(), title, StringComparison.OrdinalIgnoreCase));

            if (!exists)
            {
                therapieList.Add(ConvertHausaufgabeToTherapieItem(h));
                addedAny = true;
            }
        }

        return addedAny;
    }

    /// <summary>
    /// Works like LoadLibrary but hands out clones on both paths, so callers can edit items without
    /// touching the cache. There is no .bak fallback: a file that cannot be parsed loads as an
    /// empty list.
    /// </summary>
    public static List<TherapieItem> LoadTherapieLibrary()
    {
        string filePath = GetTherapieFilePath();

        lock (_cacheLock)
        {
            if (_cachedTherapieItems != null && File.Exists(filePath))
            {
                DateTime currentFileWriteUtc = File.GetLastWriteTimeUtc(filePath);
                if (currentFileWriteUtc == _cachedTherapieWriteUtc)
                {
                    return _cachedTherapieItems.Select(x => x.Clone()).ToList();
                }
            }
        }

        List<TherapieItem> items = new();
        // Set only when the defaults were just created. That is the only case in which the
        // home-task file is folded in here.
        bool createdTherapieDefaults = false;

        if (File.Exists(filePath))
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                if (TherapieSerializer.Deserialize(sr) is List<TherapieItem> loaded)
                {
                    items = loaded;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler beim Lesen der Therapie XML: {ex.Message}");
            }
        }
        else
        {
            // The defaults are saved without push or notify. The server sync seeds the server copy
            // later if it has none.
            items = CreateDefaultTherapieLibrary();
            SaveTherapieLibrary(items, notify: false, pushToServer: false);
            createdTherapieDefaults = true;
        }

        // ══════════════════════════════════════════════════════════════════════
        //  DYNAMISCHE KOMBINATION: Hausaufgaben-Bibliothek einmalig mit Therapie
        // ══════════════════════════════════════════════════════════════════════
        string hausPathForTher = GetHausaufgabenFilePath();
        // The Hausaufgaben file is read once, when the therapy library is first created, and each
        // title missing from the therapy list is added.
        if (createdTherapieDefaults && File.Exists(hausPathForTher))
        {
            // A failure reading the home-task file is swallowed; the therapy defaults are then
            // used on their own.
            try
            {
                using var fsH = new FileStream(hausPathForTher, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var srH = new StreamReader(fsH, Encoding.UTF8);
                // The merged list is saved only if a home task was actually added.
                if (HausaufgabenSerializer.Deserialize(srH) is List<HausaufgabeItem> haus && TryMergeHausaufgabenIntoTherapieList(items, haus))
                {
                    SaveTherapieLibrary(items, notify: false, pushToServer: false);
                }
            }
            catch { }
        }

        // Missing Ids and categories are filled only in memory here; they reach the file with the
        // next SaveTherapieLibrary call.
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString("N");
            }
            if (string.IsNullOrWhiteSpace(item.Kategorie))
            {
                item.Kategorie = "Therapie";
            }
        }

        // Therapy items are grouped by category, then by name. All therapy saves and merges use
        // the same order.
        var cleanList = items
            .Where(x => !string.IsNullOrWhiteSpace(x.Praeparat))
            .OrderBy(x => x.Kategorie, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Praeparat, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        lock (_cacheLock)
        {
            _cachedTherapieItems = cleanList;
            if (File.Exists(filePath))
            {
                _cachedTherapieWriteUtc = File.GetLastWriteTimeUtc(filePath);
            }
        }

        // Clones again, so the cached list and the returned list never share item objects.
        return cleanList.Select(x => x.Clone()).ToList();
    }

    /// <summary>
    /// Writes the therapy library the same way as SaveLibrary. Missing Ids and categories are set
    /// on the caller's objects before they are cloned, so the caller's items also receive them.
    /// Errors are logged and swallowed.
    /// </summary>
    public static void SaveTherapieLibrary(IEnumerable<TherapieItem> items, bool notify = true, bool pushToServer = true)
    {
        try
        {
            string filePath = GetTherapieFilePath();

            var cleanList = items
                .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Praeparat))
                .Select(x =>
                {
                    if (string.IsNullOrWhiteSpace(x.Id)) x.Id = Guid.NewGuid().ToString("N");
                    if (string.IsNullOrWhiteSpace(x.Kategorie)) x.Kategorie = "Therapie";
                    return x.Clone();
                })
                .OrderBy(x => x.Kategorie, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Praeparat, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            lock (_cacheLock)
            {
                _cachedTherapieItems = cleanList;
            }

            // Serialized here rather than through SerializeToBytes because that helper only
            // handles medication lists. The encoding is the same: UTF-8 without a byte order mark.
            using var ms = new MemoryStream();
            using (var sw = new StreamWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                TherapieSerializer.Serialize(sw, cleanList);
            }
            byte[] xmlBytes = ms.ToArray();

            if (File.Exists(filePath))
            {
                try
                {
                    string backupPath = filePath + ".bak";
                    File.Copy(filePath, backupPath, overwrite: true);
                }
                catch { }
            }

            // The temp file and move protect the previous therapy file from a failed write, as in
            // SaveLibrary.
            string tempFilePath = filePath + ".tmp";
            File.WriteAllBytes(tempFilePath, xmlBytes);
            File.Move(tempFilePath, filePath, overwrite: true);

            lock (_cacheLock)
            {
                if (File.Exists(filePath))
                {
                    _cachedTherapieWriteUtc = File.GetLastWriteTimeUtc(filePath);
                }
            }

            // Only an available service outside sandbox mode uploads. The upload runs in a
            // background task that waits for _syncLock, and its errors are swallowed.
            if (pushToServer)
            {
                var db = App.Services?.GetService<IDatabaseService>();
                if (db != null && !db.IsSandboxMode)
                {
                    _ = Task.Run(async () =>
                    {
                        await _syncLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            var uploadResult = await db.UploadCloudDocumentAsync(CloudOwnerId, TherapieFileName, xmlBytes).ConfigureAwait(false);
                            if (uploadResult.Item1)
                            {
                                DateTime? ts = await db.GetCloudDocumentTimestampAsync(CloudOwnerId, TherapieFileName).ConfigureAwait(false);
                                if (ts != null)
                                {
                                    // Storing the timestamp read back after the upload stops the
                                    // next sync from downloading this upload again.
                                    _lastSyncedTherapieServerTs = ts;
                                    _hasInitialTherapieSyncCompleted = true;
                                }
                            }
                        }
                        catch { }
                        finally { _syncLock.Release(); }
                    });
                }
            }

            // Raised after the upload task has been started, not after it finishes.
            if (notify) LibraryChanged?.Invoke();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler beim Speichern der Therapien: {ex.Message}");
        }
    }

    /// <summary>
    /// Inserts or replaces one therapy item by Id, the same way as UpsertItem: items without a name
    /// are ignored, a missing Id is set on the caller's object, and a clone is stored.
    /// </summary>
    public static void UpsertTherapieItem(TherapieItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Praeparat)) return;

        var existing = LoadTherapieLibrary();
        if (string.IsNullOrWhiteSpace(item.Id))
        {
            item.Id = Guid.NewGuid().ToString("N");
        }

        // The Id is always filled by this point, so the ordinal lookup always runs.
        int idx = !string.IsNullOrWhiteSpace(item.Id)
            ? existing.FindIndex(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal))
            : -1;

        if (idx >= 0)
        {
            existing[idx] = item.Clone();
        }
        else
        {
            existing.Add(item.Clone());
        }

        SaveTherapieLibrary(existing, notify: true, pushToServer: true);
    }

    /// <summary>
    /// Removes by Id, or if nothing matched, by trimmed name ignoring case. It saves and pushes
    /// even when nothing was removed.
    /// </summary>
    public static void DeleteTherapieItem(TherapieItem item)
    {
        if (item == null) return;

        var existing = LoadTherapieLibrary();
        int removed = !string.IsNullOrWhiteSpace(item.Id)
            ? existing.RemoveAll(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal))
            : 0;

        if (removed == 0)
        {
            string trimmedName = (item.Praeparat ?? string.Empty).Trim();
            existing.RemoveAll(x => string.Equals(x.Praeparat?.Trim(), trimmedName, StringComparison.OrdinalIgnoreCase));
        }

        SaveTherapieLibrary(existing, notify: true, pushToServer: true);
    }

    /// <summary>
    /// Works like LoadTherapieLibrary, keyed by Titel with "Ordnungstherapie" as the default
    /// category. A file that cannot be parsed loads as empty, with no backup fallback.
    /// </summary>
    public static List<HausaufgabeItem> LoadHausaufgabenLibrary()
    {
        string filePath = GetHausaufgabenFilePath();

        lock (_cacheLock)
        {
            if (_cachedHausaufgabenItems != null && File.Exists(filePath))
            {
                DateTime currentFileWriteUtc = File.GetLastWriteTimeUtc(filePath);
                if (currentFileWriteUtc == _cachedHausaufgabenWriteUtc)
                {
                    return _cachedHausaufgabenItems.Select(x => x.Clone()).ToList();
                }
            }
        }

        List<HausaufgabeItem> items = new();

        if (File.Exists(filePath))
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                if (HausaufgabenSerializer.Deserialize(sr) is List<HausaufgabeItem> loaded)
                {
                    items = loaded;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler beim Lesen der Hausaufgaben XML: {ex.Message}");
            }
        }
        else
        {
            // Defaults are written without push or notify when no file exists.
            items = CreateDefaultHausaufgabenLibrary();
            SaveHausaufgabenLibrary(items, notify: false, pushToServer: false);
        }

        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString("N");
            }
            if (string.IsNullOrWhiteSpace(item.Kategorie))
            {
                item.Kategorie = "Ordnungstherapie";
            }
        }

        var cleanList = items
            .Where(x => !string.IsNullOrWhiteSpace(x.Titel))
            .OrderBy(x => x.Kategorie, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Titel, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        lock (_cacheLock)
        {
            _cachedHausaufgabenItems = cleanList;
            if (File.Exists(filePath))
            {
                _cachedHausaufgabenWriteUtc = File.GetLastWriteTimeUtc(filePath);
            }
        }

        return cleanList.Select(x => x.Clone()).ToList();
    }

    /// <summary>
    /// Writes the home-task library like SaveTherapieLibrary. Entries without a title are dropped,
    /// and missing Ids and categories are also set on the caller's objects.
    /// </summary>
    public static void SaveHausaufgabenLibrary(IEnumerable<HausaufgabeItem> items, bool notify = true, bool pushToServer = true)
    {
        try
        {
            string filePath = GetHausaufgabenFilePath();

            var cleanList = items
                .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Titel))
                .Select(x =>
                {
                    if (string.IsNullOrWhiteSpace(x.Id)) x.Id = Guid.NewGuid().ToString("N");
                    if (string.IsNullOrWhiteSpace(x.Kategorie)) x.Kategorie = "Ordnungstherapie";
                    return x.Clone();
                })
                .OrderBy(x => x.Kategorie, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Titel, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            lock (_cacheLock)
            {
                _cachedHausaufgabenItems = cleanList;
            }

            using var ms = new MemoryStream();
            using (var sw = new StreamWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                HausaufgabenSerializer.Serialize(sw, cleanList);
            }
            byte[] xmlBytes = ms.ToArray();

            if (File.Exists(filePath))
            {
                try
                {
                    string backupPath = filePath + ".bak";
                    File.Copy(filePath, backupPath, overwrite: true);
                }
                catch { }
            }

            string tempFilePath = filePath + ".tmp";
            File.WriteAllBytes(tempFilePath, xmlBytes);
            File.Move(tempFilePath, filePath, overwrite: true);

            lock (_cacheLock)
            {
                if (File.Exists(filePath))
                {
                    _cachedHausaufgabenWriteUtc = File.GetLastWriteTimeUtc(filePath);
                }
            }

            // The background upload waits for _syncLock and stores the server timestamp
            // afterwards, as the therapy save does.
            if (pushToServer)
            {
                var db = App.Services?.GetService<IDatabaseService>();
                if (db != null && !db.IsSandboxMode)
                {
                    _ = Task.Run(async () =>
                    {
                        await _syncLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            var uploadResult = await db.UploadCloudDocumentAsync(CloudOwnerId, HausaufgabenFileName, xmlBytes).ConfigureAwait(false);
                            if (uploadResult.Item1)
                            {
                                DateTime? ts = await db.GetCloudDocumentTimestampAsync(CloudOwnerId, HausaufgabenFileName).ConfigureAwait(false);
                                if (ts != null)
                                {
                                    _lastSyncedHausaufgabenServerTs = ts;
                                    _hasInitialHausaufgabenSyncCompleted = true;
                                }
                            }
                        }
                        catch { }
                        finally { _syncLock.Release(); }
                    });
                }
            }

            if (notify) LibraryChanged?.Invoke();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MedicationLibraryService] Fehler beim Speichern der Hausaufgaben: {ex.Message}");
        }
    }

    /// <summary>
    /// Inserts or replaces one home task by Id; entries without a title are ignored and a clone is
    /// stored.
    /// </summary>
    public static void UpsertHausaufgabeItem(HausaufgabeItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Titel)) return;

        var existing = LoadHausaufgabenLibrary();
        if (string.IsNullOrWhiteSpace(item.Id))
        {
            item.Id = Guid.NewGuid().ToString("N");
        }

        int idx = !string.IsNullOrWhiteSpace(item.Id)
            ? existing.FindIndex(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal))
            : -1;

        if (idx >= 0)
        {
            existing[idx] = item.Clone();
        }
        else
        {
            existing.Add(item.Clone());
        }

        SaveHausaufgabenLibrary(existing, notify: true, pushToServer: true);
    }

    /// <summary>
    /// Removes by Id, or if nothing matched, by trimmed title ignoring case, then saves, pushes and
    /// notifies.
    /// </summary>
    public static void DeleteHausaufgabeItem(HausaufgabeItem item)
    {
        if (item == null) return;

        var existing = LoadHausaufgabenLibrary();
        int removed = !string.IsNullOrWhiteSpace(item.Id)
            ? existing.RemoveAll(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal))
            : 0;

        if (removed == 0)
        {
            string trimmedTitle = (item.Titel ?? string.Empty).Trim();
            existing.RemoveAll(x => string.Equals(x.Titel?.Trim(), trimmedTitle, StringComparison.OrdinalIgnoreCase));
        }

        SaveHausaufgabenLibrary(existing, notify: true, pushToServer: true);
    }

    /// <summary>
    /// A generic version of the medication merge. The key is a single trimmed field, Ids are
    /// trimmed, and there is no normalization and no sample check. Server entries with an empty key
    /// are dropped. For example, a local "Leberwickel" with a new Id is dropped if the server
    /// already has "leberwickel". The flag is true only when a local item was added.
    /// </summary>
    private static (List<T> merged, bool changed) MergeServerAndLocalByKey<T>(
        List<T> serverList, 
        List<T> localList, 
        Func<T, string?> getId, 
        Func<T, string?> getKey)
    {
        var merged = new List<T>(serverList.Count + localList.Count);
        var addedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in serverList)
        {
            if (item is null) continue;
            string k = (getKey(item) ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(k)) continue;

            string id = (getId(item) ?? string.Empty).Trim();
            // A blank Id never blocks a server item. Among server items with the same Id, only the
            // first is kept.
            if (string.IsNullOrWhiteSpace(id) || addedIds.Add(id))
            {
                addedKeys.Add(k);
                merged.Add(item);
            }
        }

        bool mergedChanged = false;
        foreach (var item in localList)
        {
            if (item is null) continue;
            string k = (getKey(item) ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(k)) continue;

            string id = (getId(item) ?? string.Empty).Trim();
            // A local item must pass both checks: its Id unused and its key unused. Registering
            // both then blocks later local duplicates.
            if (!(!string.IsNullOrWhiteSpace(id) && addedIds.Contains(id)) &&
                !addedKeys.Contains(k))
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    addedIds.Add(id);
                }
                addedKeys.Add(k);
                merged.Add(item);
                mergedChanged = true;
            }
        }

        return (merged, mergedChanged);
    }

    private static (List<TherapieItem> merged, bool changed) MergeTherapieServerAndLocalLists(List<TherapieItem> serverList, List<TherapieItem> localList)
    {
        // Therapy items are merged by Praeparat and then sorted like the stored file.
        var result = MergeServerAndLocalByKey(serverList, localList, x => x.Id, x => x.Praeparat);
        var merged = result.merged
            .OrderBy(x => x.Kategorie, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Praeparat, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return (merged, result.changed);
    }

    private static (List<HausaufgabeItem> merged, bool changed) MergeHausaufgabenServerAndLocalLists(List<HausaufgabeItem> serverList, List<HausaufgabeItem> localList)
    {
        // Home tasks are merged by Titel and sorted like the stored file.
        var result = MergeServerAndLocalByKey(serverList, localList, x => x.Id, x => x.Titel);
        var merged = result.merged
            .OrderBy(x => x.Kategorie, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Titel, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return (merged, result.changed);
    }

    /// <summary>
    /// Syncs therapy first, then home tasks. Any exception ends the whole method silently, so a
    /// therapy failure also skips the home-task sync for this run. There is no 5-second throttle:
    /// each call queries both timestamps.
    /// </summary>
    private static async Task SyncTherapieAndHausaufgabenWithUltraServerAsync(IDatabaseService db)
    {
        if (db.IsSandboxMode) return;

        try
        {
            // Loaded before the timestamp query. This local state is the one merged with any
            // download.
            var localTherapie = LoadTherapieLibrary();
            DateTime? serverThTs = await db.GetCloudDocumentTimestampAsync(CloudOwnerId, TherapieFileName).ConfigureAwait(false);
            if (serverThTs == null)
            {
                if (!_hasAttemptedInitialTherapieUpload && localTherapie.Count > 0)
                {
                    _hasAttemptedInitialTherapieUpload = true;
                    // Seeding goes through the normal save, which rewrites the file and queues an
                    // upload behind the _syncLock that the caller holds.
                    SaveTherapieLibrary(localTherapie, notify: false, pushToServer: true);
                }
            }
            else
            {
                if (!_hasInitialTherapieSyncCompleted)
                {
                    byte[] serverBytesTh = await db.DownloadCloudDocumentAsync(CloudOwnerId, TherapieFileName).ConfigureAwait(false);
                    if (serverBytesTh != null && serverBytesTh.Length > 0)
                    {
                        using var ms = new MemoryStream(serverBytesTh);
                        using var sr = new StreamReader(ms, Encoding.UTF8, true);
                        // Only a non-empty server list is merged. An empty one leaves the local
                        // therapy list untouched.
                        if (TherapieSerializer.Deserialize(sr) is List<TherapieItem> serverList && serverList.Count > 0)
                        {
                            var (merged, changed) = MergeTherapieServerAndLocalLists(serverList, localTherapie);
                            _hasInitialTherapieSyncCompleted = true;
                            _lastSyncedTherapieServerTs = serverThTs;
                            // The merged list is saved and announced. It is pushed back only when
                            // local items were added to it.
                            SaveTherapieLibrary(merged, notify: true, pushToServer: changed);
                        }
                    }
                    // The first sync counts as done even if the payload was empty or could not be
                    // used. An existing timestamp is kept; otherwise the server's timestamp is
                    // recorded so the same version is not downloaded again.
                    _hasInitialTherapieSyncCompleted = true;
                    if (_lastSyncedTherapieServerTs == null) _lastSyncedTherapieServerTs = serverThTs;
                }
                else if (_lastSyncedTherapieServerTs == null || serverThTs.Value > _lastSyncedTherapieServerTs.Value)
                {
                    byte[] serverBytesTh = await db.DownloadCloudDocumentAsync(CloudOwnerId, TherapieFileName).ConfigureAwait(false);
                    if (serverBytesTh != null && serverBytesTh.Length > 0)
                    {
                        using var ms = new MemoryStream(serverBytesTh);
                        using var sr = new StreamReader(ms, Encoding.UTF8, true);
                        if (TherapieSerializer.Deserialize(sr) is List<TherapieItem> serverList && serverList.Count > 0)
                        {
                            var (merged, changed) = MergeTherapieServerAndLocalLists(serverList, localTherapie);
                            _lastSyncedTherapieServerTs = serverThTs;
                            SaveTherapieLibrary(merged, notify: true, pushToServer: changed);
                        }
                    }
                    // Advanced even when the payload could not be used, so that server version is
                    // not downloaded again.
                    _lastSyncedTherapieServerTs = serverThTs;
                }
            }

            var localHaus = LoadHausaufgabenLibrary();
            DateTime? serverHaTs = await db.GetCloudDocumentTimestampAsync(CloudOwnerId, HausaufgabenFileName).ConfigureAwait(false);
            if (serverHaTs != null)
            {
                // Home tasks download whenever the first sync has not happened, no timestamp is
                // known, or the server is newer. Without a server document nothing happens,
                // because home tasks are never seeded.
                if (!_hasInitialHausaufgabenSyncCompleted || _lastSyncedHausaufgabenServerTs == null || serverHaTs.Value > _lastSyncedHausaufgabenServerTs.Value)
                {
                    byte[] serverBytesHa = await db.DownloadCloudDocumentAsync(CloudOwnerId, HausaufgabenFileName).ConfigureAwait(false);
                    if (serverBytesHa != null && serverBytesHa.Length > 0)
                    {
                        using var ms = new MemoryStream(serverBytesHa);
                        using var sr = new StreamReader(ms, Encoding.UTF8, true);
                        if (HausaufgabenSerializer.Deserialize(sr) is List<HausaufgabeItem> serverList && serverList.Count > 0)
                        {
                            var (merged, changed) = MergeHausaufgabenServerAndLocalLists(serverList, localHaus);
                            _hasInitialHausaufgabenSyncCompleted = true;
                            _lastSyncedHausaufgabenServerTs = serverHaTs;
                            // Saved without notify because the therapy save below announces the
                            // change, if the therapy list changes at all.
                            SaveHausaufgabenLibrary(merged, notify: false, pushToServer: changed);

                            // ══════════════════════════════════════════════════════════════════
                            //  KOMBINIEREN & IN DIE THERAPIE ÜBERTRAGEN (Beim Server-Download)
                            // ══════════════════════════════════════════════════════════════════
                            var localTh = LoadTherapieLibrary();
                            // The therapy list is reloaded here, so it includes any server merge
                            // saved above, before the home tasks are folded in and pushed.
                            if (TryMergeHausaufgabenIntoTherapieList(localTh, merged))
                            {
                                SaveTherapieLibrary(localTh, notify: true, pushToServer: true);
                            }
                        }
                    }
                    // Marked done and stamped even if the payload could not be used, so the same
                    // version is not fetched again.
                    _hasInitialHausaufgabenSyncCompleted = true;
                    _lastSyncedHausaufgabenServerTs = serverHaTs;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Six default items without Ids. Three of them share their titles with the three default home
    /// tasks, so folding the defaults together adds nothing for those.
    /// </summary>
    private static List<TherapieItem> CreateDefaultTherapieLibrary()
    {
        return new List<TherapieItem>
        {
            new TherapieItem
            {
                Kategorie = "Infusionstherapie",
                Praeparat = "Vitamin-C-Hochdosis-Infusion (7,5 g)",
                Dosierung = "1x wöchentlich in 250 ml NaCl 0,9%",
                Dauer = "4–6 Wochen",
                Einnahme = "Langsame intravenöse Infusion über ca. 30–45 Minuten. Bitte vor und nach der Infusion ausreichend stilles Wasser trinken."
            },
            new TherapieItem
            {
                Kategorie = "Darmsanierung",
                Praeparat = "Mikrobiom-Aufbau & Schleimhautpflege",
                Dosierung = "Täglich morgens & abends",
                Dauer = "8 Wochen",
                Einnahme = "Kombination aus Ballaststoffen (z.B. Akazienfaser) und probiotischen Kulturen ca. 20 Minuten vor dem Frühstück in lauwarmem Wasser."
            },
            new TherapieItem
            {
                Kategorie = "Akupunktur",
                Praeparat = "Ohr- & Körperakupunktur (Vegetative Regulation)",
                Dosierung = "1–2x wöchentlich",
                Dauer = "6–10 Sitzungen",
                Einnahme = "Ruhezeit mit liegenden Nadeln ca. 25 Minuten. Am Behandlungstag starke körperliche Anstrengung vermeiden."
            },
            new TherapieItem
            {
                Kategorie = "Ernährung",
                Praeparat = "Trinkmenge & warmes Wasser am Morgen",
                Dosierung = "Täglich morgens",
                Dauer = "Täglich",
                Einnahme = "Starte den Tag direkt nach dem Aufstehen mit einem großen Glas warmem, stillem Wasser (optional mit einem Spritzer frischer Zitrone). Über den Tag verteilt mindestens 2 Liter stilles Wasser oder ungesüßten Kräutertee zwischen den Mahlzeiten trinken."
            },
            new TherapieItem
            {
                Kategorie = "Wickel & Hydrotherapie",
                Praeparat = "Feucht-warmer Leberwickel am Abend",
                Dosierung = "3–4x wöchentlich",
                Dauer = "ca. 30 Min.",
                Einnahme = "Ein kleines Handtuch in warmes Wasser (oder Schafgarbentee) tauchen, auswringen und auf den rechten Oberbauch unterhalb des Rippenbogens legen. Wärmflasche darüberlegen, mit einem trockenen Tuch abdecken und 30 Minuten entspannt ruhen."
            },
            new TherapieItem
            {
                Kategorie = "Stress & Achtsamkeit",
                Praeparat = "Atemübung 4-7-8 zur Vagusnerv-Aktivierung",
                Dosierung = "Täglich morgens & vor dem Schlafen",
                Dauer = "4 Durchgänge",
                Einnahme = "4 Sekunden ruhig durch die Nase einatmen, den Atem 7 Sekunden sanft halten und 8 Sekunden langsam und hörbar durch den leicht geöffneten Mund ausatmen. 4 Durchgänge wiederholen."
            }
        };
    }

    /// <summary>
    /// Scans local XML, backup output, and server backup archives to restore libraries directly from server backups if lost.
    /// </summary>
    private static async Task RecoverLostLibrariesIfNeededAsync()
    {
        // The flag is set before any work, so even a failed scan is not repeated in this process.
        if (_hasAttemptedLibraryRecovery) return;
        _hasAttemptedLibraryRecovery = true;

        try
        {
            // The marker file always lives in ApplicationData, whichever folder holds the
            // libraries.
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string markerFile = Path.Combine(appData, ".medlib_recovered_v1");

            var currentHaus = LoadHausaufgabenLibrary();
            // The scan is skipped once the marker exists. A library still holding only the three
            // default Hausaufgaben is no sign of loss, and a repeated scan would merge the .bak
            // files and backups again and so restore items the user has deleted since.
            if (File.Exists(markerFile))
            {
                return; // Fully recovered
            }

            // These lists collect every recovered item. They are saved only if something was added
            // or changed.
            var currentTherapie = LoadTherapieLibrary();
            var currentRezepte = LoadLibrary();

            bool hausChanged = false;
            bool therapieChanged = false;
            bool rezepteChanged = false;

            // Picks a serializer by which type name appears in the UTF-8 text, checking the
            // home-task name first, then therapy, then medication. Each payload is handled on its
            // own, and any error in one is swallowed without affecting the others.
            void MergeBytes(byte[] bytes)
            {
                if (bytes == null || bytes.Length == 0) return;
                try
                {
                    string content = Encoding.UTF8.GetString(bytes);

                    if (content.Contains("HausaufgabeItem", StringComparison.OrdinalIgnoreCase))
                    {
                        using var ms = new MemoryStream(bytes);
                        using var sr = new StreamReader(ms, Encoding.UTF8, true);
                        if (HausaufgabenSerializer.Deserialize(sr) is List<HausaufgabeItem> items && items != null)
                        {
                            foreach (var item in items)
                            {
                                if (item == null || string.IsNullOrWhiteSpace(item.Titel)) continue;
                                string title = item.Titel.Trim();

                                // An item counts as present when its Id matches exactly or its
                                // title matches ignoring case and surrounding spaces.
                                var exist = currentHaus.FirstOrDefault(x =>
                                    (!string.IsNullOrWhiteSpace(item.Id) && string.Equals(x.Id, item.Id, StringComparison.Ordinal)) ||
                                    string.Equals(x.Titel?.Trim(), title, StringComparison.OrdinalIgnoreCase));

                                if (exist == null)
                                {
                                    currentHaus.Add(item.Clone());
                                    hausChanged = true;
                                }
                                else
                                {
                                    // If recovered variant has longer description text, prefer it
                                    if ((item.Inhalt?.Length ?? 0) > (exist.Inhalt?.Length ?? 0))
                                    {
                                        // Category and duration are taken only when the recovered
                                        // values are non-blank; title and Id stay as they were.
                                        // For example, an existing text of 120 characters is
                                        // replaced by a recovered text of 300.
                                        exist.Kategorie = !string.IsNullOrWhiteSpace(item.Kategorie) ? item.Kategorie : exist.Kategorie;
                                        exist.Dauer = !string.IsNullOrWhiteSpace(item.Dauer) ? item.Dauer : exist.Dauer;
                                        exist.Inhalt = item.Inhalt;
                                        hausChanged = true;
                                    }
                                }
                            }
                        }
                    }
                    else if (content.Contains("TherapieItem", StringComparison.OrdinalIgnoreCase))
                    {
                        using var ms = new MemoryStream(bytes);
                        using var sr = new StreamReader(ms, Encoding.UTF8, true);
                        if (TherapieSerializer.Deserialize(sr) is List<TherapieItem> items && items != null)
                        {
                            foreach (var item in items)
                            {
                                if (item == null || string.IsNullOrWhiteSpace(item.Praeparat)) continue;
                                string name = item.Praeparat.Trim();
                                // Therapy and medication items are only added when missing.
                                // Existing entries are never changed by recovery.
                                var exist = currentTherapie.Any(x =>
                                    (!string.IsNullOrWhiteSpace(item.Id) && string.Equals(x.Id, item.Id, StringComparison.Ordinal)) ||
                                    string.Equals(x.Praeparat?.Trim(), name, StringComparison.OrdinalIgnoreCase));
                                if (!exist)
                                {
                                    currentTherapie.Add(item.Clone());
                                    therapieChanged = true;
                                }
                            }
                        }
                    }
                    else if (content.Contains("RezeptItem", StringComparison.OrdinalIgnoreCase))
                    {
                        using var ms = new MemoryStream(bytes);
                        using var sr = new StreamReader(ms, Encoding.UTF8, true);
                        if (Serializer.Deserialize(sr) is List<RezeptItem> items && items != null)
                        {
                            foreach (var item in items)
                            {
                                if (item == null || string.IsNullOrWhiteSpace(item.Praeparat)) continue;
                                string name = item.Praeparat.Trim();
                                var exist = currentRezepte.Any(x =>
                                    (!string.IsNullOrWhiteSpace(item.Id) && string.Equals(x.Id, item.Id, StringComparison.Ordinal)) ||
                                    string.Equals(x.Praeparat?.Trim(), name, StringComparison.OrdinalIgnoreCase));
                                if (!exist)
                                {
                                    currentRezepte.Add(item.Clone());
                                    rezepteChanged = true;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Each library and its .bak in the current folder, copies under ApplicationData, and
            // the local cloud-document copies under the owner key.
            string folder = GetSafeLibraryFolder();
            var candidateFiles = new List<string>
            {
                Path.Combine(folder, LibraryFileName),
                Path.Combine(folder, LibraryFileName + ".bak"),
                Path.Combine(folder, TherapieFileName),
                Path.Combine(folder, TherapieFileName + ".bak"),
                Path.Combine(folder, HausaufgabenFileName),
                Path.Combine(folder, HausaufgabenFileName + ".bak"),
                Path.Combine(appData, LibraryFileName),
                Path.Combine(appData, TherapieFileName),
                Path.Combine(appData, HausaufgabenFileName),
                Path.Combine(appData, "Dokumente", MedicationLibraryService.CloudOwnerId, LibraryFileName),
                Path.Combine(appData, "Dokumente", MedicationLibraryService.CloudOwnerId, TherapieFileName),
                Path.Combine(appData, "Dokumente", MedicationLibraryService.CloudOwnerId, HausaufgabenFileName)
            };

            // Distinct removes repeats when the library folder is the ApplicationData folder. Each
            // file is read under its own try, so one unreadable file does not stop the others.
            foreach (var f in candidateFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (File.Exists(f))
                    {
                        byte[] fb = await File.ReadAllBytesAsync(f).ConfigureAwait(false);
                        MergeBytes(fb);
                    }
                }
                catch { }
            }

            // Collect candidate Postgres connection strings from settings files and backups
            var cloudConns = new HashSet<string>(StringComparer.Ordinal);
            // Collects cloud connection strings from any settings JSON, ignoring property-name
            // case. The set removes exact duplicates across sources, and unreadable JSON is
            // skipped.
            void ExtractCloudsFromSettings(string? json)
            {
                if (string.IsNullOrWhiteSpace(json)) return;
                try
                {
                    var s = JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(
                        json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    string? conn = s?.Praxis?.CloudConnectionString?.Trim();
                    if (!string.IsNullOrWhiteSpace(conn)) cloudConns.Add(conn);
                }
                catch { }
            }

            // The current settings file provides a connection string and the custom backup folder
            // used to find backup directories.
            string settingsPath = Path.Combine(appData, PraxismanagerV2.Core.AppSession.SettingsFileName);
            string? customBackupFolder = null;
            if (File.Exists(settingsPath))
            {
                try
                {
                    var raw = await File.ReadAllTextAsync(settingsPath).ConfigureAwait(false);
                    ExtractCloudsFromSettings(raw);
                    var s = JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    customBackupFolder = s?.Praxis?.BackupFolderPath;
                }
                catch { }
            }
            // The settings backup may hold an older connection string that points to another
            // database.
            if (File.Exists(settingsPath + ".bak"))
            {
                try { ExtractCloudsFromSettings(await File.ReadAllTextAsync(settingsPath + ".bak").ConfigureAwait(false)); } catch { }
            }

            // Scan backup output folders for settings snapshots
            var backupDirs = PraxismanagerV2.Helpers.SafeFile.GetCandidateBackupFolders(customBackupFolder);
            // Only existing backup folders are scanned, and each folder is guarded on its own.
            foreach (var dir in backupDirs.Where(Directory.Exists))
            {
                try
                {
                    // Settings snapshots in the backup folders add further connection strings.
                    foreach (var file in Directory.GetFiles(dir, "Sicherheitskopie_settings_*.json"))
                    {
                        try { ExtractCloudsFromSettings(await File.ReadAllTextAsync(file).ConfigureAwait(false)); } catch { }
                    }
                }
                catch { }
            }

            // Scan server backup zip archives from newest to oldest (cap at 15 files for speed)
            var zipFiles = backupDirs
                .Where(Directory.Exists)
                .SelectMany(d => { try { return new DirectoryInfo(d).GetFiles("*.zip"); } catch { return Array.Empty<FileInfo>(); } })
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(15)
                .ToList();

            // The 15 newest zip files across all backup folders, by last write time, are opened.
            // Empty files and cloud placeholders are skipped so that files stored only online are
            // not downloaded.
            foreach (var zipFile in zipFiles)
            {
                try
                {
                    if (zipFile.Length == 0 || PraxismanagerV2.Helpers.SafeFile.IsCloudPlaceholder(zipFile.FullName)) continue;
                    using var archive = BackupService.OpenBackupArchiveRead(zipFile.FullName);
                    foreach (var entry in archive.Entries)
                    {
                        // Library files are matched by name at any depth in the archive, while the
                        // settings file is matched by its full entry path, so it must sit at the
                        // archive root.
                        if (entry.Name.Equals(HausaufgabenFileName, StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.Equals(TherapieFileName, StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.Equals(LibraryFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            using var es = entry.Open();
                            using var ms = new MemoryStream();
                            await es.CopyToAsync(ms).ConfigureAwait(false);
                            MergeBytes(ms.ToArray());
                        }
                        else if (entry.FullName.Equals(PraxismanagerV2.Core.AppSession.SettingsFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Connection strings found in archived settings join the set before
                            // the database loop below.
                            using var es = entry.Open();
                            using var sr = new StreamReader(es, Encoding.UTF8);
                            ExtractCloudsFromSettings(await sr.ReadToEndAsync().ConfigureAwait(false));
                        }
                    }
                }
                catch { }
            }

            // Pull from backup cloud sources as last resort
            foreach (var conn in cloudConns)
            {
                // Each connection is tried separately; any failure, including a timeout or a login
                // error, skips only that source.
                try
                {
                    // The production database server itself must NOT be used as a recovery source
                    // (it could overwrite the current dataset with an older snapshot).
                    var hardenedCs = PraxismanagerV2.Helpers.CloudConnectionHelper.Harden(conn);
                    if (hardenedCs.Contains("203.0.113.10", StringComparison.OrdinalIgnoreCase) &&
                        hardenedCs.Contains("5432", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Quick probe: does the backup cloud DB even have cloud_documents?
                    // This prevents PostgresException 42P01 on restrictive Supabase / self-hosted instances
                    // that haven't been initialized with the Praxismanager schema.
                    bool hasTable = false;
                    // The probe appends 5-second connect and command timeouts, so a database that
                    // cannot be reached fails quickly.
                    using (var probeConn = new Npgsql.NpgsqlConnection(hardenedCs +
                        ";Timeout=5;Command Timeout=5"))
                    {
                        await probeConn.OpenAsync().ConfigureAwait(false);
                        using var probeCmd = probeConn.CreateCommand();
                        probeCmd.CommandText =
                            "SELECT CASE WHEN to_regclass('public.cloud_documents') IS NOT NULL THEN 1 ELSE 0 END";
                        // to_regclass returns NULL for a missing table, and the CASE turns that
                        // into 0 or 1 without raising an error.
                        hasTable = Convert.ToInt32(await probeCmd.ExecuteScalarAsync().ConfigureAwait(false)) != 0;
                    }
                    if (!hasTable) continue; // silently skip backup DBs without cloud_documents

                    // Reads every cloud document stored under the library owner key without change
                    // tracking. Each one goes through MergeBytes, which sorts it by content into
                    // the right library.
                    using var cloudCtx = new PraxisDbContext(hardenedCs);
                    var docs = await cloudCtx.CloudDocuments
                        .AsNoTracking()
                        .Where(d => d.PatientId == MedicationLibraryService.CloudOwnerId)
                        .ToListAsync()
                        .ConfigureAwait(false);

                    foreach (var doc in docs)
                    {
                        if (doc.FileData != null && doc.FileData.Length > 0)
                        {
                            MergeBytes(doc.FileData);
                        }
                    }
                }
                catch { }
            }

            // Recovered libraries are saved and announced but not pushed. The server merge that
            // follows in the sync decides what goes to the server.
            if (hausChanged) SaveHausaufgabenLibrary(currentHaus, notify: true, pushToServer: false);
            if (therapieChanged) SaveTherapieLibrary(currentTherapie, notify: true, pushToServer: false);
            if (rezepteChanged) SaveLibrary(currentRezepte, notify: true, pushToServer: false, syncAllItems: true);

            // Mark recovery scan as completed so future app boots do not need the 15-zip deep scan anymore
            try
            {
                // The marker is written even when nothing was recovered or some sources failed, so
                // the full scan does not run again. It holds the UTC time in round-trip format.
                File.WriteAllText(markerFile, DateTime.UtcNow.ToString("O"));
            }
            catch { }
        }
        catch
        {
            // Fail gracefully
        }
    }

    /// <summary>
    /// Three default home tasks without Ids. Their titles match three of the therapy defaults, so
    /// LoadTherapieLibrary does not add them again.
    /// </summary>
    private static List<HausaufgabeItem> CreateDefaultHausaufgabenLibrary()
    {
        return new List<HausaufgabeItem>
        {
            new HausaufgabeItem
            {
                Kategorie = "Ernährung",
                Titel = "Trinkmenge & warmes Wasser am Morgen",
                Dauer = "Täglich",
                Inhalt = "Starte den Tag direkt nach dem Aufstehen mit einem großen Glas warmem, stillem Wasser (optional mit einem Spritzer frischer Zitrone). Über den Tag verteilt mindestens 2 Liter stilles Wasser oder ungesüßten Kräutertee zwischen den Mahlzeiten trinken."
            },
            new HausaufgabeItem
            {
                Kategorie = "Wickel & Hydrotherapie",
                Titel = "Feucht-warmer Leberwickel am Abend",
                Dauer = "3–4x wöchentlich (ca. 30 Min.)",
                Inhalt = "Ein kleines Handtuch in warmes Wasser (oder Schafgarbentee) tauchen, auswringen und auf den rechten Oberbauch unterhalb des Rippenbogens legen. Wärmflasche darüberlegen, mit einem trockenen Tuch abdecken und 30 Minuten entspannt ruhen."
            },
            new HausaufgabeItem
            {
                Kategorie = "Stress & Achtsamkeit",
                Titel = "Atemübung 4-7-8 zur Vagusnerv-Aktivierung",
                Dauer = "Täglich morgens & vor dem Schlafen",
                Inhalt = "4 Sekunden ruhig durch die Nase einatmen, den Atem 7 Sekunden sanft halten und 8 Sekunden langsam und hörbar durch den leicht geöffneten Mund ausatmen. 4 Durchgänge wiederholen."
            }
        };
    }
}

/*
 * Keeps remote contract-signature requests, which are stored as patient notes, in step with a
 * server API, and turns completed signatures into patient documents. Static helpers create and
 * delete requests by posting multipart forms that carry the license key and a token. A 60-second
 * DispatcherTimer drives CheckPendingAsync, which first imports online bookings and encrypts older
 * PDFs, then queries the status of open requests and hands each one to ProcessSignedAsync or
 * MarkExpiredAsync. The serialized ContractRequestInfo inside each note is the shared state: its
 * status, claim fields and PDF name are rewritten in place. Results reach the UI through the
 * snackbar, the main view model's notification list and the two events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Remote-Unterschrift von Verträgen (Premium): legt Vertrags-Anfragen auf dem Server an, pollt den
    /// Unterschrift-Status (alle 60 s, Zwei-Phasen-Claim), übernimmt die Unterschrift, erzeugt das PDF
    /// (verschlüsselt + Cloud-Upload bzw. lokale Ablage) und benachrichtigt den Nutzer.
    /// Abgelaufene Remote-Verträge ("expired"/"gone") werden als abgelaufen markiert.
    /// </summary>
    public class ContractRemoteService
    {
        /// <summary>
        /// Every server call goes through PostAsync to this one endpoint, and the "action" form
        /// field selects the operation: create, delete, status, list_booking, ack_booking or
        /// fetch_signed.
        /// </summary>
        private const string ApiUrl = "https://contracts.practice-portal.example/vertrag_api.php";
        /// <summary>
        /// BuildLink appends the request id as-is, without URL escaping.
        /// </summary>
        private const string LinkBase = "https://contracts.practice-portal.example/vertrag.php?t=";

        /// <summary>
        /// Each request's ContractRequestInfo JSON is stored as a patient note in this category.
        /// The status check, the booking import and the PDF migration all read every note in it.
        /// </summary>
        public const string NoteCategory = "VertragLink";

        // Eigene Claim-Kennung (Rechnername + Zufallsanteil) für den Zwei-Phasen-Claim.
        private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };
        /// <summary>
        /// The random 8-hex suffix gives two app instances on the same machine different
        /// identities. The value is fixed for the life of the process, so after a restart an
        /// earlier claim of this machine counts as foreign until ClaimTimeout has passed.
        /// </summary>
        private static readonly string Me = System.Environment.MachineName + "|" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// A foreign claim older than this is ignored and overwritten. A worker that stops
        /// mid-processing therefore blocks a request for at most about five 60-second ticks.
        /// </summary>
        private static readonly System.TimeSpan ClaimTimeout = System.TimeSpan.FromMinutes(5);

        /// <summary>Neue Status ins Topbar- & Patienten-Glöckchen holen.</summary>
        public event Action? ContractsRefreshed;

        /// <summary>
        /// Raised with status "Signed" or "Expired", only after the updated note has been saved.
        /// </summary>
        public event Action<string, string, string>? ContractStatusChanged; // patientId, title, status
        /// <summary>
        /// Used with a zero wait in CheckPendingAsync, so a tick that arrives while a check is
        /// still running is dropped rather than queued.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _checkLock = new(1, 1);

        public ContractRemoteService(IDatabaseService db, ISnackbarService snackbar)
        {
            _db = db;
            _snackbar = snackbar;
        }

        private readonly IDatabaseService _db;
        private readonly ISnackbarService _snackbar;
        /// <summary>
        /// Created lazily by Start and reused on later calls.
        /// </summary>
        private DispatcherTimer? _timer;

        // ---------------------------------------------------------

        public static string BuildLink(string requestId) => LinkBase + requestId;

        /// <summary>
        /// Re-reads the settings file on every call, so a changed license key or tier takes effect
        /// on the next API call or tick. A missing file, a parse error or a missing Praxis section
        /// all fall back to a new default model instead of throwing.
        /// </summary>
        private static PracticeSettingsModel LoadPraxis()
        {
            var settingsFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(settingsFile))
            {
                try
                {
                    // Case-insensitive matching lets the file's property casing differ from the
                    // model.
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsFile),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (settings?.Praxis is { } praxis)
                        return praxis;
                }
                catch { }
            }
            return new PracticeSettingsModel();
        }

        /// <summary>Remote-Verträge gibt es nur in den Stufen PREM, PREMIUM und ULTRA.</summary>
        public static bool IsFeatureAvailable(PracticeSettingsModel praxis)
        {
            // A null tier becomes empty, and uppercasing makes the check case-insensitive. For
            // example, "Premium" becomes "PREMIUM" and passes, while "Basic" fails.
            var tier = (praxis.LicenseTier ?? "").ToUpperInvariant();
            return tier == "PREM"
                || tier == "PREMIUM" || tier == "ULTRA";
        }

        // ---------------------------------------------------------
        // API-Aufrufe
        // ---------------------------------------------------------

        private static async Task<JsonDocument> PostAsync(string action, string lic, Dictionary<string, string>? fields = null)
        {
            // Every request carries action, lic and token, where a null token is sent as an empty
            // string, followed by any extra fields. The caller owns the returned JsonDocument and
            // disposes it with using.
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(action), "action");
            form.Add(new StringContent(lic),    "lic");
            form.Add(new StringContent(await AppLicenseManager.GetAnamneseTokenAsync() ?? ""), "token");
            if (fields != null)
                foreach (var kv in fields)
                    form.Add(new StringContent(kv.Value), kv.Key);

            // The HTTP status code is not inspected; callers read success from the JSON "Success"
            // flag. A body that is not JSON makes Parse throw. A call exceeding the shared
            // client's 30-second timeout surfaces as an exception.
            var resp = await Http.PostAsync(ApiUrl, form);
            var body = await resp.Content.ReadAsStringAsync();
            return JsonDocument.Parse(body);
        }

        /// <summary>
        /// Returns the server's "Message" text, or a generic German fallback when the property is
        /// missing or null.
        /// </summary>
        private static string ErrorOf(JsonElement root) =>
            root.TryGetProperty("Message", out var m) ? m.GetString() ?? "Unbekannter Fehler." : "Unbekannter Fehler.";

        /// <summary>
        /// Legt eine Vertrags-Anfrage auf dem Server an. Liefert Erfolg, Anfrage-Id, Dokument-Hash und ggf. Fehlermeldung.</summary>
        public static async Task<(bool, string, string, string)> CreateAsync(ContractRemotePayload payload)
        {
            // The tuple is (success, request id, document hash, error text). Any exception is
            // reported as a connection error, including non-JSON bodies and a success response
            // without "Id", where GetProperty throws.
            try
            {
                var praxis = LoadPraxis();
                if (string.IsNullOrWhiteSpace(praxis.LicenseKey))
                    return (false, "", "", "Kein Lizenzschlüssel vorhanden.");

                // The whole payload travels as one JSON string in the "payload" form field.
                using var doc = await PostAsync("create", praxis.LicenseKey, new Dictionary<string, string>
                {
                    ["payload"] = JsonSerializer.Serialize(payload)
                });
                // "Success" must be present and true. "DocHash" is optional and becomes "" when
                // absent.
                if (doc.RootElement.TryGetProperty("Success", out var ok) && ok.GetBoolean())
                    return (true, doc.RootElement.GetProperty("Id").GetString() ?? "",
                        doc.RootElement.TryGetProperty("DocHash", out var h) ? h.GetString() ?? "" : "", "");

                return (false, "", "", ErrorOf(doc.RootElement));
            }
            catch (Exception ex) { return (false, "", "", "Keine Verbindung zum Server: " + ex.Message); }
        }

        /// <summary>Löscht die Vertrags-Anfrage auf dem Server.</summary>
        public static async Task DeleteRemoteAsync(string requestId)
        {
            try
            {
                // All errors are swallowed and the response is discarded, so callers cannot tell
                // whether the server removed the request.
                var praxis = LoadPraxis();
                if (string.IsNullOrWhiteSpace(praxis.LicenseKey)) return;
                using var _ = await PostAsync("delete", praxis.LicenseKey, new Dictionary<string, string> { ["id"] = requestId });
            }
            catch { }
        }

        // ---------------------------------------------------------
        // Status-Check
        // ---------------------------------------------------------

        /// <summary>Im App-Lifecycle starten (z. B. nach dem Login), läuft alle 60 s.</summary>
        public void Start()
        {
            // Premium-Feature
            if (!IsFeatureAvailable(LoadPraxis())) return;
            // Start can be called repeatedly: the Tick handler is attached only when the timer is
            // first created, and the timer is started only if it is not already running. The
            // immediate check is discarded because Start is synchronous. The license is checked
            // only here; CheckPendingAsync checks it again on every tick.
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(60) };
                // This async lambda is effectively async void. CheckPendingAsync catches its own
                // exceptions, so nothing escapes to the dispatcher.
                _timer.Tick += async (_, _) => await CheckPendingAsync();
            }
            if (!_timer.IsEnabled)
            {
                _timer.Start();
                _ = CheckPendingAsync();
            }
        }

        public async Task CheckPendingAsync()
        {
            // With a zero timeout, WaitAsync returns false at once if another check holds the
            // lock. The return sits before the try block, so finally does not run and no lock that
            // was never taken gets released.
            if (!await _checkLock.WaitAsync(0)) return;
            try
            {
                var praxis = LoadPraxis();
                // Both conditions are re-evaluated each tick. Losing the tier or key stops
                // processing even though the timer keeps firing.
                if (!IsFeatureAvailable(praxis) || string.IsNullOrWhiteSpace(praxis.LicenseKey)) return;

                // Online-Buchungsanfragen erst holen (sie erscheinen dann als offene Vertrags-Anfragen)
                try { await ImportBookingContractsAsync(praxis); } catch { }

                // Ältere, unverschlüsselt abgelegte Vertrags-PDFs verschlüsseln und in die Cloud hochladen
                try { await SyncLegacyContractPdfsToCloudAsync(); } catch { }

                // Builds the list of open requests. Notes whose JSON fails to parse are skipped
                // silently, and request ids starting with "nd1." are left out of the status query.
                var notes = await _db.GetNotesByCategoryAsync(NoteCategory);
                var open = new List<(PatientNoteEntity Note, ContractRequestInfo Info)>();
                foreach (var note in notes)
                {
                    try
                    {
                        var info = JsonSerializer.Deserialize<ContractRequestInfo>(note.Inhalt);
                        if (info != null && info.IsOpen && !string.IsNullOrEmpty(info.RequestId) &&
                            !info.RequestId.StartsWith("nd1.", StringComparison.OrdinalIgnoreCase))
                            open.Add((note, info));
                    }
                    catch { }
                }

                // Returning here still runs finally, which releases the lock and raises
                // ContractsRefreshed.
                if (open.Count == 0) return;

                // Only the first 200 open ids are sent. Later ones get no row in Data, resolve to
                // "" below and stay unchanged this round.
                using var doc = await PostAsync("status", praxis.LicenseKey, new Dictionary<string, string>
                {
                    ["ids"] = string.Join(",", open.Select(o => o.Info.RequestId).Take(200))
                });
                // The expected shape is Data as an object keyed by request id, where each row has
                // a "Status" string.
                if (!doc.RootElement.TryGetProperty("Success", out var ok) || !ok.GetBoolean() ||
                    !doc.RootElement.TryGetProperty("Data", out var data))
                    return;

                foreach (var (listed, listedInfo) in open)
                {
                    // A missing row or Status yields "". Any status other than signed, expired or
                    // gone causes no action.
                    var r = data.TryGetProperty(listedInfo.RequestId, out var row)
                        ? row.TryGetProperty("Status", out var st2) ? st2.GetString() ?? "" : ""
                        : "";
                    // Each request is handled in its own try, so one failure does not stop the
                    // rest. ProcessSignedAsync rethrows after releasing its claim, and the request
                    // is retried on the next tick because the server still reports it as signed.
                    try
                    {
                        if (r == "signed")
                            await ProcessSignedAsync(listed, praxis);
                        else if (r is "expired" or "gone")
                            await MarkExpiredAsync(listed);
                    }
                    catch { /* nächster Tick versucht es erneut */ }
                }
            }
            catch { /* Hintergrund-Check - stillschweigend, nächster Versuch im nächsten Tick */ }
            finally
            {
                // The lock is released before the event fires, so a handler that starts another
                // check can acquire it.
                _checkLock.Release();
                try { ContractsRefreshed?.Invoke(); } catch { }
            }
        }

        /// <summary>Übernimmt Online-Buchungsanfragen (nur Stufe ULTRA) als Vertrags-Anfragen in der
        /// Kategorie VertragLink. Der Patient wird über den gebuchten Termin oder über Name
        /// (+ Geburtsdatum bzw. E-Mail) gesucht. Übernommene bzw. bereits bekannte oder abgelaufene
        /// Buchungen werden per ack_booking bestätigt.</summary>
        private async Task ImportBookingContractsAsync(PracticeSettingsModel praxis)
        {
            // This is an exact case-insensitive comparison with ULTRA, so the PREM and PREMIUM
            // tiers, which pass IsFeatureAvailable, import nothing.
            if (!string.Equals(praxis.LicenseTier, "ULTRA", StringComparison.OrdinalIgnoreCase)) return;

            using var doc = await PostAsync("list_booking", praxis.LicenseKey);
            var root = doc.RootElement;
            if (!root.TryGetProperty("Success", out var ok) || !ok.GetBoolean() ||
                !root.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Array)
                return;

            // An empty list returns before any database reads and sends no ack_booking call.
            var items = data.EnumerateArray().ToList();
            if (items.Count == 0) return;

            var patients = await _db.GetAllPatientsAsync();
            var appts = await _db.GetAllAppointmentsAsync();
            // Holds the request ids of every contract note regardless of status. A booking
            // imported earlier, even one already signed or expired, is acknowledged again instead
            // of being duplicated.
            var known = new HashSet<string>();
            foreach (var note in await _db.GetNotesByCategoryAsync(NoteCategory))
            {
                try
                {
                    var info = JsonSerializer.Deserialize<ContractRequestInfo>(note.Inhalt);
                    if (info != null) known.Add(info.RequestId);
                }
                catch { }
            }

            // Ids confirmed back to the server. A booking whose patient cannot be matched is not
            // added, so the server offers it again on the next tick.
            var acked = new List<string>();
            foreach (var item in items)
            {
                var id = StringOf(item, "Id");
                if (string.IsNullOrEmpty(id)) continue;
                // Bookings that are already known, or that the server marks expired, are
                // acknowledged without creating a note.
                if (known.Contains(id) || StringOf(item, "Status") == "expired")
                {
                    acked.Add(id);
                    continue;
                }

                var email = StringOf(item, "Email").Trim();
                var vn = StringOf(item, "Vorname").Trim();
                var nn = StringOf(item, "Nachname").Trim();

                PatientEntity? patient = null;
                // First match attempt: an appointment with a patient that starts less than one
                // minute from the booked time and whose notes contain the e-mail, if one was
                // given. For example, a booking for 10:00:30 matches an appointment at 10:00:00,
                // which is 0.5 minutes apart, but not one at 10:01:30.
                if (DateTime.TryParse(StringOf(item, "Termin"), null, DateTimeStyles.RoundtripKind, out var termin))
                {
                    var hit = appts.FirstOrDefault(a => !string.IsNullOrEmpty(a.PatientId) &&
                        Math.Abs((a.StartTime - termin).TotalMinutes) < 1 &&
                        (string.IsNullOrEmpty(email) || (a.Notizen ?? "").IndexOf(email, StringComparison.OrdinalIgnoreCase) >= 0));
                    if (hit != null)
                        patient = patients.FirstOrDefault(p => p.Id == hit.PatientId);
                }

                // Second attempt, by name: both trimmed names must match case-insensitively. An
                // empty first name therefore only matches patients whose first name is also empty.
                if (patient == null && !string.IsNullOrWhiteSpace(vn + nn))
                {
                    var candidates = patients.Where(p =>
                        string.Equals((p.Vorname ?? "").Trim(), vn, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals((p.Nachname ?? "").Trim(), nn, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Among same-name candidates, the order of preference is the same birth date
                    // (date part only), then the same e-mail, then the first candidate in list
                    // order. Two namesakes without a distinguishing birth date or e-mail resolve
                    // to whichever comes first.
                    var match = DateTime.TryParse(StringOf(item, "Geburtsdatum"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dob)
                        ? candidates.FirstOrDefault(p => p.Geburtstag.HasValue && p.Geburtstag.Value.Date == dob.Date)
                        : null;
                    match ??= candidates.FirstOrDefault(p => !string.IsNullOrEmpty(email) &&
                            string.Equals((p.Email ?? "").Trim(), email, StringComparison.OrdinalIgnoreCase))
                        ?? candidates.FirstOrDefault();
                    patient = match;
                }

                // An unmatched booking gets no note and no ack, so it is retried on every tick
                // until a patient matches.
                if (patient == null) continue;

                // A signature is required unless the JSON explicitly holds false. A missing
                // property or any other value counts as required. Requests without a signature are
                // stored with status "Info" instead of "Open".
                var requiresSignature = !item.TryGetProperty("RequiresSignature", out var rs) || rs.ValueKind != JsonValueKind.False;
                // CreatedAt is parsed with the current culture. An unparsable value or one in the
                // future is replaced by the current time.
                var sentAt = DateTime.TryParse(StringOf(item, "CreatedAt"), out var created) && created <= DateTime.Now ? created : DateTime.Now;
                var request = new ContractRequestInfo
                {
                    RequestId = id,
                    Title = StringOf(item, "Title"),
                    Content = StringOf(item, "Content"),
                    DocHash = StringOf(item, "DocHash"),
                    RequiresSignature = requiresSignature,
                    Status = requiresSignature ? "Open" : "Info",
                    SentAt = sentAt,
                    SentBy = "Online-Buchung"
                };
                // The booking becomes an ordinary contract note, so the status check will pick it
                // up like any other request.
                await _db.SavePatientNoteAsync(new PatientNoteEntity
                {
                    PatientId = patient.Id,
                    Kategorie = NoteCategory,
                    Inhalt = JsonSerializer.Serialize(request),
                    CreatedAt = DateTime.Now
                });
                acked.Add(id);
            }

            // The ack is sent only after the loop finishes. If a save throws partway, the
            // exception reaches CheckPendingAsync and no ack goes out. The bookings already saved
            // then count as known on the next tick and are acknowledged then.
            if (acked.Count > 0)
            {
                using var _ = await PostAsync("ack_booking", praxis.LicenseKey,
                    new Dictionary<string, string> { ["ids"] = string.Join(",", acked) });
            }
        }

        /// <summary>
        /// Falls back to "Patient/in" both when the patient is not found and when the lookup
        /// throws.
        /// </summary>
        private async Task<string> PatientNameAsync(string patientId)
        {
            try
            {
                return (await _db.GetPatientAsync(patientId))?.DisplayName ?? "Patient/in";
            }
            catch
            {
                return "Patient/in";
            }
        }

        /// <summary>
        /// Abgelaufener Remote-Vertrag: Anfrage als abgelaufen markieren und den Nutzer benachrichtigen.</summary>
        private async Task MarkExpiredAsync(PatientNoteEntity listed)
        {
            // Reloads the note by id rather than using the listed copy, so a status change made
            // since the list was read, for example by another instance, is respected. Only a
            // request that is still open moves to Expired, and its claim fields are cleared.
            var note = await _db.GetNoteByIdAsync(listed.Id);
            var info = note == null ? null : JsonSerializer.Deserialize<ContractRequestInfo>(note.Inhalt);
            if (note == null || info == null || !info.IsOpen) return;

            info.Status = "Expired";
            info.ClaimedBy = string.Empty;
            info.ClaimedAt = null;
            note.Inhalt = JsonSerializer.Serialize(info);
            await _db.SavePatientNoteAsync(note);

            var name = await PatientNameAsync(note.PatientId);
            // A non-"Signed" status gets the caution style and warning icon in Notify.
            Notify(note.PatientId, info.RequestId, "Expired", "Vertrags-Link abgelaufen",
                $"{name} hat „{info.Title}“ innerhalb von {14} Tagen nicht unterschrieben. Der Link ist abgelaufen – bitte ggf. einen neuen senden.");
            ContractStatusChanged?.Invoke(note.PatientId, info.Title, "Expired");
        }

        /// <summary>
        /// Verschlüsselt bereits unterschriebene, noch unverschlüsselt abgelegte Vertrags-PDFs
        /// (aus MyDocuments/.../Dokumente/{pid} bzw. AppData/.../Dokumente/{pid}), lädt sie in die Cloud hoch
        /// und trägt den neuen Dateinamen in Dokument-Notiz und Vertrags-Anfrage ein.</summary>
        public async Task SyncLegacyContractPdfsToCloudAsync()
        {
            try
            {
                // The key comes from the service locator. If there is no service or no key, the
                // migration skips this tick entirely.
                var dbKey = App.Services?.GetService<ICryptoService>()?.RetrieveAndUnprotectDbKey();
                if (string.IsNullOrEmpty(dbKey)) return;
                foreach (var note in await _db.GetNotesByCategoryAsync(NoteCategory))
                {
                    try
                    {
                        var info = JsonSerializer.Deserialize<ContractRequestInfo>(note.Inhalt);
                        if (info == null || !info.IsSigned || string.IsNullOrEmpty(info.PdfFileName)) continue;
                        // The ".aes" suffix marks a migrated entry and makes later runs skip it.
                        if (info.PdfFileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase)) continue; // schon verschlüsselt
                        var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Dokumente", note.PatientId, info.PdfFileName);
                        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", note.PatientId, info.PdfFileName);
                        // The MyDocuments copy takes precedence over the AppData copy. If neither
                        // exists, the entry is skipped.
                        var src = File.Exists(backup) ? backup : File.Exists(local) ? local : string.Empty;
                        if (string.IsNullOrEmpty(src)) continue;
                        var localDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", note.PatientId);
                        if (!Directory.Exists(localDir)) Directory.CreateDirectory(localDir);
                        var encryptedFileName = info.PdfFileName + ".aes";
                        var encryptedPath = Path.Combine(localDir, encryptedFileName);
                        // The encrypted file always goes into the AppData patient folder, whatever
                        // the source location. The plaintext source is left where it was.
                        await PraxismanagerV2.Helpers.FileSecurityHelper.EncryptFileAsync(src, encryptedPath, dbKey);
                        var bytes = await File.ReadAllBytesAsync(encryptedPath);
                        // Item1 of the upload result is the success flag. On failure the note
                        // keeps its plain file name, so the next tick encrypts again, overwrites
                        // the .aes file and retries the upload.
                        if ((await _db.UploadCloudDocumentAsync(note.PatientId, encryptedFileName, bytes)).Item1)
                        {
                            // The patient's "Dokument" note with the old file name is renamed
                            // first, so the document grid points at the encrypted file. After that
                            // the request note is updated.
                            var doc = (await _db.GetNotesForPatientAsync(note.PatientId)).FirstOrDefault(n => n.Kategorie == "Dokument" && n.Inhalt == info.PdfFileName);
                            if (doc != null) { doc.Inhalt = encryptedFileName; await _db.SavePatientNoteAsync(doc); }
                            info.PdfFileName = encryptedFileName;
                            note.Inhalt = JsonSerializer.Serialize(info);
                            await _db.SavePatientNoteAsync(note);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ---------------------------------------------------------
        // Abgeschlossene Unterschrift übernehmen → PDF + Benachrichtigung
        // ---------------------------------------------------------

        private async Task ProcessSignedAsync(PatientNoteEntity listed, PracticeSettingsModel praxis)
        {
            // Zwei-Phasen-Claim: erst frisch laden, prüfen, eigenen Claim schreiben und
            // nach kurzer Verzögerung gegenlesen.
            var note = await _db.GetNoteByIdAsync(listed.Id);
            // Claim phase: work from a freshly loaded note and stop if the request is no longer
            // open.
            var info = note == null ? null : JsonSerializer.Deserialize<ContractRequestInfo>(note.Inhalt);
            if (note == null || info == null || !info.IsOpen) return;

            // Fremder Claim, der noch nicht abgelaufen ist: nichts tun.
            if (!string.IsNullOrEmpty(info.ClaimedBy) && info.ClaimedBy != Me &&
                info.ClaimedAt is { } at && System.DateTime.Now - at < ClaimTimeout) return;

            // Writing this claim blocks other instances for up to ClaimTimeout.
            info.ClaimedBy = Me;
            info.ClaimedAt = System.DateTime.Now;
            note.Inhalt = JsonSerializer.Serialize(info);
            await _db.SavePatientNoteAsync(note);

            // After 1.5 seconds the note is read back. If another instance wrote its claim in the
            // meantime, the last write wins and only the instance whose identity is stored
            // continues.
            await System.Threading.Tasks.Task.Delay(1500);
            var fresh = await _db.GetNoteByIdAsync(note.Id);
            var freshInfo = fresh == null ? null : JsonSerializer.Deserialize<ContractRequestInfo>(fresh.Inhalt);
            if (fresh == null || freshInfo == null || !freshInfo.IsOpen || freshInfo.ClaimedBy != Me) return; // anderer Arbeiter hat den Claim übernommen

            // Later saves start from this fresh copy, so fields changed by others before the
            // read-back are kept.
            note = fresh;
            info = freshInfo;

            try
            {
                using var doc = await PostAsync("fetch_signed", praxis.LicenseKey,
                    new Dictionary<string, string> { ["id"] = info.RequestId });

                var root = doc.RootElement;
                // Throwing on failure routes into the catch below, which releases the claim.
                if (!(root.TryGetProperty("Success", out var fok) && fok.GetBoolean()))
                    throw new InvalidOperationException(ErrorOf(root));

                var data = root.GetProperty("Data");
                var sigB64 = data.GetProperty("SignatureBase64").GetString() ?? "";
                if (string.IsNullOrEmpty(sigB64)) throw new InvalidOperationException("Leere Unterschrift.");
                // Invalid base64 throws FormatException and takes the same claim-release path.
                var sigPng = Convert.FromBase64String(sigB64);

                var signedAt = DateTime.Now;

                // The server's SignedAt is used only if it is a parseable string; otherwise the
                // local current time stays.
                if (data.TryGetProperty("SignedAt", out var sa) &&
                    sa.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(sa.GetString(), out var se))
                    signedAt = se;

                var ip = data.TryGetProperty("Ip", out var ip2) ? ip2.GetString() ?? "" : "";
                // The server's hash is preferred, with the stored request hash as fallback.
                var hash = data.TryGetProperty("DocHash", out var dh) ? dh.GetString() ?? info.DocHash : info.DocHash;

                var patient = await _db.GetPatientAsync(note.PatientId);
                var patientName = patient?.DisplayName ?? "Patient/in";

                // PDF erst in eine Temp-Datei bauen, dann ablegen.
                var safeTitle = string.Join("_", info.Title.Split(Path.GetInvalidFileNameChars())).Replace("\\", "_").Replace("/", "_");
                var safeLastName = string.Join("_", (patient?.Nachname ?? "Patient").Split(Path.GetInvalidFileNameChars()));
                // Invalid file-name characters in title and last name become underscores. For
                // example, the title "Behandlungs/vertrag" and the last name "Weber" give
                // "Behandlungs_vertrag_Weber_" followed by the yyyyMMdd_HHmmss time stamp and
                // ".pdf".
                var docFileName = $"{safeTitle}_{safeLastName}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";

                // A random name in the temp folder keeps concurrent builds from overwriting each
                // other.
                var tempPdfPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pdf");

                Services.ContractPdfBuilder.Build(tempPdfPath, patientName, info.Title, info.Content,
                    praxis, sigPng, signedAt, ip, hash);

                // Verschlüsselung + Cloud-Upload wie bei den Dokumenten; ohne Schlüssel
                // unverschlüsselte Ablage in MyDocuments.
                var finalDocName = docFileName;
                var dbKey = App.Services?.GetService<ICryptoService>()?.RetrieveAndUnprotectDbKey();
                // With a key, the PDF is encrypted into the AppData patient folder and the .aes
                // name is registered. Without a key, a plain copy goes into MyDocuments under the
                // original name.
                if (!string.IsNullOrEmpty(dbKey))
                {
                    var localDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "PraxismanagerV2", "Dokumente", note.PatientId);
                    Directory.CreateDirectory(localDir);
                    var encryptedFileName = $"{docFileName}.aes";
                    var encryptedPath = Path.Combine(localDir, encryptedFileName);

                    await PraxismanagerV2.Helpers.FileSecurityHelper.EncryptFileAsync(tempPdfPath, encryptedPath, dbKey);

                    // Upload
                    var bytes = await File.ReadAllBytesAsync(encryptedPath);
                    // A failed upload is ignored, so the signature still completes with only the
                    // local encrypted copy. The legacy sync will not retry it, because the name
                    // already ends in .aes.
                    try { await _db.UploadCloudDocumentAsync(note.PatientId, encryptedFileName, bytes); }
                    catch { }

                    finalDocName = encryptedFileName;
                    try { File.Delete(tempPdfPath); } catch { }
                }
                else
                {
                    var docsDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "PraxismanagerV2", "Dokumente", note.PatientId);
                    Directory.CreateDirectory(docsDir);
                    var finalPdfPath = Path.Combine(docsDir, docFileName);
                    // Overwrite is allowed. The time stamp to the second makes a clash possible
                    // only within the same second.
                    File.Copy(tempPdfPath, finalPdfPath, true);
                    try { File.Delete(tempPdfPath); } catch { }
                }

                // Im Dokumente-Raster registrieren (Kategorie "Dokument", Inhalt = Dateiname)
                await _db.SavePatientNoteAsync(new PatientNoteEntity
                {
                    PatientId = note.PatientId,
                    Kategorie = "Dokument",
                    Inhalt = finalDocName,
                    CreatedAt = DateTime.Now
                });

                // Notiz aktualisieren
                info.Status = "Signed";
                // The note moves to Signed with the final file name. The contract text is cleared
                // because it now lives in the PDF, and the claim is released.
                info.SignedAt = signedAt;
                info.PdfFileName = finalDocName;
                info.Content = string.Empty;
                info.ClaimedBy = string.Empty; info.ClaimedAt = null;
                note.Inhalt = JsonSerializer.Serialize(info);
                await _db.SavePatientNoteAsync(note);

                // Anfrage auf dem Server entfernen
                await DeleteRemoteAsync(info.RequestId);

                // Raised only after the note is saved and the server-side delete has been
                // attempted.
                Notify(note.PatientId, info.RequestId, "Signed", "Vertrag unterschrieben",
                    $"{patientName} hat „{info.Title}“ unterschrieben. Das PDF liegt in den Dokumenten der Patientenakte.");
                ContractStatusChanged?.Invoke(note.PatientId, info.Title, "Signed");
            }
            catch
            {
                // Claim zurücksetzen, damit die nächste Runde erneut versucht
                try
                {
                    // On any failure, the claim is cleared only if the request is still open and
                    // still claimed by this instance. The exception is then rethrown to
                    // CheckPendingAsync's per-request handler, so the next tick can try again
                    // without waiting out ClaimTimeout.
                    var cur = await _db.GetNoteByIdAsync(note.Id);
                    var curInfo = cur == null ? null : JsonSerializer.Deserialize<ContractRequestInfo>(cur.Inhalt);
                    if (cur != null && curInfo != null && curInfo.IsOpen && curInfo.ClaimedBy == Me)
                    {
                        curInfo.ClaimedBy = string.Empty; curInfo.ClaimedAt = null;
                        cur.Inhalt = JsonSerializer.Serialize(curInfo);
                        await _db.SavePatientNoteAsync(cur);
                    }
                }
                catch { }
                throw;
            }
        }

        private void Notify(string patientId, string requestId, string status, string title, string message)
        {
            try
            {
                // Marshals to the UI thread without awaiting. If there is no running Application,
                // nothing is shown, and errors inside the callback are swallowed.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var signed = status == "Signed";
                        _snackbar.Show(title, message,
                            signed ? ControlAppearance.Success : ControlAppearance.Caution,
                            new SymbolIcon(signed ? SymbolRegular.DocumentCheckmark24 : SymbolRegular.Warning24, 14),
                            TimeSpan.FromSeconds(12));

                        // Glocke/Hinweisbereich bekommt den Eintrag als "neue Meldung"
                        // - Ziel ist die Patientenakte
                        if (App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.MainViewModel))
                                is PraxismanagerV2.ViewModels.MainViewModel main)
                        {
                            // New entries go to the top of the list. The PersistKey combines
                            // request id and status, so the signed and expired messages for one
                            // request stay distinct.
                            main.Notifications.Insert(0, new PraxismanagerV2.ViewModels.NotificationItem
                            {
                                PersistKey = "contract:" + requestId + ":" + status,
                                Title = title,
                                Message = message,
                                Type = signed ? "booking" : "warning",
                                TargetType = PraxismanagerV2.ViewModels.NotificationTarget.Patients,
                                TargetId = patientId,
                                Timestamp = DateTime.Now
                            });
                            main.HasUnreadNotifications = true;
                            // The unread count rises by one per notification, alongside the unread
                            // flag.
                            main.UnreadNotificationCount++;
                        }
                    }
                    catch (Exception) { }
                });
            }
            catch { }
        }

        // String-Feld aus einer JSON-Antwort lesen ("" wenn fehlend oder kein String).
        internal static string StringOf(System.Text.Json.JsonElement e, string name)
            => e.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() ?? "" : "";
    }
}

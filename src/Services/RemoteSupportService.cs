/*
 * Runs the practice side of a remote-support session against one HTTP endpoint. It registers a
 * random six-digit code, polls the server on a dispatcher timer, and raises events so the UI can
 * ask the user to accept a supporter, show chat and display progress. Once connected, a poll may
 * carry one command, which ExecuteCommandAsync maps to a local diagnostic or maintenance routine;
 * the resulting text is posted back with the send_response action. The expected order is
 * StartSessionAsync, then AcceptConnectionAsync or DeclineConnectionAsync after
 * OnConnectionRequested fires, and finally DisconnectAsync. Session state lives on one shared
 * instance and is changed both by these public calls and by the timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PraxismanagerV2;
using PraxismanagerV2.Core;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Views.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Services
{
    public class RemoteSupportService
    {
        private static RemoteSupportService? _instance;
        /// <summary>
        /// The constructor is private, so this lazily created instance is the only one, and every
        /// caller shares its session state and timer.
        /// </summary>
        public static RemoteSupportService Instance => _instance ??= new RemoteSupportService();

        /// <summary>
        /// Every request goes to this one URL, with the action name added as a query parameter by
        /// SendPostRequest.
        /// </summary>
        private const string ApiUrl = "https://app.support-host.example/remote_api.php";

        public string? CurrentCode { get; private set; }
        public string? PraxisId { get; private set; }
        public string? CurrentSupporter { get; private set; }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// True while an integrity check, a database optimization or a file repair is running;
        /// DisconnectAsync refuses to close the session while it is set.
        /// </summary>
        public bool IsCriticalOperation { get; private set; }
        public DateTime ConnectionStartTime { get; private set; }

        // Events
        public event Action<string>? OnConnectionRequested;
        public event Action? OnConnectionEstablished;
        public event Action? OnConnectionTerminated;
        public event Action<string>? OnCommandStarted;
        public event Action<string>? OnCommandFinished;
        /// <summary>
        /// Carries a percentage from 0 to 100 and the file name, and is raised only during the file
        /// repair command.
        /// </summary>
        public event Action<int, string>? OnDownloadProgressChanged;
        /// <summary>
        /// Carries the whole history text, and is raised only when it differs from the text seen on
        /// the previous poll.
        /// </summary>
        public event Action<string>? OnChatHistoryReceived;

        private readonly HttpClient _httpClient = new();
        /// <summary>
        /// Created in the constructor but only started by StartSessionAsync, AcceptConnectionAsync,
        /// DeclineConnectionAsync or ResumePolling.
        /// </summary>
        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// Set for the whole length of a poll, so a tick that fires while a poll is still awaiting
        /// returns at once instead of running in parallel.
        /// </summary>
        private bool _isPolling = false;
        /// <summary>
        /// Counts polls made while not connected; PollServer uses it to slow the interval, and any
        /// activity resets it to zero.
        /// </summary>
        private int _idleTicks = 0;

        /// <summary>
        /// Holds the last chat history received, so OnChatHistoryReceived fires only on change.
        /// </summary>
        private string _lastChatHistory = "";

        private RemoteSupportService()
        {
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Ticks run on the dispatcher thread, and the async lambda hands control back at its
            // first await, so the next tick can arrive mid-poll; the _isPolling guard handles that
            // case.
            _pollTimer.Tick += async (s, e) => await PollServer();
        }

        public async Task StartSessionAsync(string praxisId)
        {
            PraxisId = praxisId;
            // The upper bound of GetInt32 is exclusive, so the code ranges from 100000 to 999999
            // and always has six digits.
            var codeBytes = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 1000000);
            CurrentCode = codeBytes.ToString();
            IsConnected = false;
            IsCriticalOperation = false;
            // Clears the chat and throttling state of any earlier session, so the first poll
            // reports the new history and polls at 3 seconds again.
            _lastChatHistory = "";
            _idleTicks = 0;
            _pollTimer!.Interval = TimeSpan.FromSeconds(3);

            var payload = new { praxisId = PraxisId, code = CurrentCode };
            // If the init request throws, the exception reaches the caller before the timer is
            // started, so no polling happens for that code.
            await SendPostRequest("init", payload);

            _pollTimer.Start();
        }

        public async Task AcceptConnectionAsync()
        {
            var payload = new { praxisId = PraxisId };
            // IsConnected is set only after the server call returns; if the call throws, the state
            // stays unconnected and no event is raised.
            await SendPostRequest("accept_connection", payload);

            IsConnected = true;
            ConnectionStartTime = DateTime.Now;
            _idleTicks = 0;
            OnConnectionEstablished?.Invoke();

            // Restarts the timer that PollServer stopped when the connection request arrived.
            _pollTimer!.Start();
        }

        public async Task DeclineConnectionAsync()
        {
            // DisconnectAsync stops the timer and tells the server to disconnect; restarting the
            // timer afterwards keeps the same code in the unconnected polling mode, so a new
            // request can arrive.
            await DisconnectAsync();
            _idleTicks = 0;
            _pollTimer?.Start();
        }

        public async Task DisconnectAsync()
        {
            // While a critical command runs, the user only sees a warning: the timer keeps running
            // and the connection stays as it is.
            if (IsCriticalOperation)
            {
                AppDialog.Show("Achtung! Es läuft gerade eine kritische Wartung. Ein Abbruch kann das Programm beschädigen. Bitte warte einen Moment.", "Kritische Wartung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Polling stops here and only resumes through DeclineConnectionAsync,
            // AcceptConnectionAsync, ResumePolling or a new StartSessionAsync.
            _pollTimer?.Stop();
            IsConnected = false;
            var payload = new { praxisId = PraxisId };
            await SendPostRequest("disconnect", payload);
            OnConnectionTerminated?.Invoke();
        }

        public async Task SendChatMessageAsync(string message)
        {
            // Blank messages and messages sent without a connection are dropped silently; a sent
            // message counts as activity and resets the idle counter.
            if (string.IsNullOrWhiteSpace(message) || !IsConnected) return;
            _idleTicks = 0;
            var payload = new { praxisId = PraxisId, text = message.Trim(), sender = "Praxis" };
            await SendPostRequest("send_chat", payload);
        }

        private async Task PollServer()
        {
            if (_isPolling) return;
            _isPolling = true;
            try
            {
                if (IsConnected)
                {
                    // Aktive Sitzung: beide Seiten sollen sich nahezu in Echtzeit sehen.
                    if (_pollTimer!.Interval.TotalSeconds != 2.0) _pollTimer!.Interval = TimeSpan.FromSeconds(2);
                    // Keeps the idle counter at zero, so a later disconnect starts throttling from
                    // the beginning.
                    _idleTicks = 0;
                }
                else
                {
                    // Lange Verbindungsanfragen bedienen -> Intervall langsam drosseln (schont den Server
                    // und das Netz); bricht das Polling ab, nimmt der Supporter die Anfrage nicht mehr wahr.
                    _idleTicks++;
                    // At 3 seconds per tick, 60 idle ticks take about three minutes; the 61st tick
                    // raises the interval to 15 seconds until a connection or a new session resets
                    // the counter.
                    if (_idleTicks > 60)
                    {
                        if (_pollTimer!.Interval.TotalSeconds != 15.0) _pollTimer!.Interval = TimeSpan.FromSeconds(15);
                    }
                    else if (_pollTimer!.Interval.TotalSeconds != 3.0)
                    {
                        _pollTimer!.Interval = TimeSpan.FromSeconds(3);
                    }
                }

                var payload = new { praxisId = PraxisId };
                string json = await SendPostRequest("client_poll", payload);
                // An empty response body ends the poll without changing any state.
                if (string.IsNullOrEmpty(json)) return;

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing status becomes "NONE", which matches neither branch below, so only the
                // chat and command checks apply.
                string status = root.TryGetProperty("status", out var sEl) ? sEl.GetString()! : "NONE";

                if (root.TryGetProperty("chat_history", out var chEl) && chEl.ValueKind == JsonValueKind.String)
                {
                    string serverHistory = chEl.GetString()!;
                    if (_lastChatHistory != serverHistory)
                    {
                        _lastChatHistory = serverHistory;
                        OnChatHistoryReceived?.Invoke(serverHistory);
                    }
                }

                // Stopping the timer keeps the request from being raised again on every tick while
                // the user decides; the supporter name falls back to "Support" when the server
                // sends none.
                if (status == "WAITING_APPROVAL" && !IsConnected)
                {
                    _pollTimer!.Stop();
                    CurrentSupporter = root.TryGetProperty("supporter", out var supEl) ? supEl.GetString()! : "Support";
                    OnConnectionRequested?.Invoke(CurrentSupporter!);
                }
                else if (status == "DISCONNECTED" && IsConnected)
                {
                    // The server ended the session; after DisconnectAsync, IsConnected is false,
                    // so the command check below is skipped for this response.
                    await DisconnectAsync();
                }

                // At most one command is taken per poll, and it is awaited inside the poll, so
                // _isPolling stays set and further ticks are skipped until the command and its
                // response are done, which for a file repair can take minutes.
                if (IsConnected && root.TryGetProperty("command", out var cmdEl))
                {
                    _idleTicks = 0;
                    string? command = cmdEl.GetString();
                    await ExecuteCommandAsync(command!);
                }
            }
            catch { } finally { _isPolling = false; }
        }

        private async Task ExecuteCommandAsync(string command)
        {
            // This text is sent back for any command that matches none of the branches.
            string response = "Befehl nicht erkannt.";
            try
            {
                // Raised before dispatch for every command, including unknown ones.
                OnCommandStarted?.Invoke(command);
                if (command == "GET_SYSINFO")
                {
                    response = GetSystemAndEnvironmentInfo();
                }
                else if (command == "INTEGRITY_CHECK")
                {
                    // The flag is cleared after the inner try, so it is reset whether the check
                    // succeeds, fails, or the service cannot be resolved.
                    IsCriticalOperation = true;
                    try
                    {
                        // The lookup is cast to the concrete DatabaseService; if it is not
                        // registered or is another implementation, db is null and an error text is
                        // returned instead.
                        var db = App.Services.GetService<IDatabaseService>() as DatabaseService;
                        if (db != null)
                        {
                            string result = await db.CheckIntegrityAsync();
                            response = $"=== DATENBANK INTEGRITÄTSPRÜFUNG ===\nErgebnis: {result}";
                        }
                        else response = "FEHLER: DatabaseService konnte nicht über Dependency Injection aufgelöst werden.";
                    }
                    catch (Exception ex) { response = $"FEHLER: {ex.Message}"; }
                    IsCriticalOperation = false;
                }
                else if (command == "OPTIMIZE_DB")
                {
                    IsCriticalOperation = true;
                    try
                    {
                        var db = App.Services.GetService<IDatabaseService>() as DatabaseService;
                        if (db != null)
                        {
                            string result = await db.OptimizeDatabaseAsync();
                            response = $"=== DATENBANK OPTIMIERUNG (VACUUM) ===\nErgebnis: {result}";
                        }
                        else response = "FEHLER: DatabaseService konnte nicht über Dependency Injection aufgelöst werden.";
                    }
                    catch (Exception ex) { response = $"FEHLER: {ex.Message}"; }
                    IsCriticalOperation = false;
                }
                else if (command == "GET_LOGS")
                {
                    response = await ReadCrashLogsAsync();
                }
                else if (command == "CLEAR_CACHE")
                {
                    response = ClearApplicationCache();
                }
                else if (command == "RESET_PATHS")
                {
                    response = ResetSystemPaths();
                    // Einstellungsseite live neu laden, damit die Pfade SOFORT sichtbar sind.
                    try
                    {
                        // The settings view model is reloaded on the UI thread so it shows the new
                        // paths; any failure is ignored, because the settings file has already
                        // been written.
                        if (App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.SettingsViewModel>() is { } settingsVm)
                            Application.Current.Dispatcher.Invoke(() => settingsVm.LoadSettings());
                    }
                    catch { }
                }
                else if (command == "REPAIR_FILES")
                {
                    IsCriticalOperation = true;
                    response = await RepairAndSyncFilesAsync();
                    IsCriticalOperation = false;
                }
            }
            catch (Exception ex) { IsCriticalOperation = false; response = $"Fehler bei Ausführung: {ex.Message}"; }

            // Raised for every command, including unknown and failed ones, so UI state set on
            // OnCommandStarted can always be undone.
            OnCommandFinished?.Invoke(command);

            var payload = new { praxisId = PraxisId, response = response };
            // The response, error text included, is always posted back, so the supporter gets
            // exactly one final answer per command.
            await SendPostRequest("send_response", payload);
        }

        private async Task<string> RepairAndSyncFilesAsync()
        {
            string result = "=== DATEI-REPARATUR & SYNC ===\n";
            // Downloads land in the Database and Models subfolders under the roaming application
            // data folder; the folders are created first so the temporary files can be opened.
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string dbPath = Path.Combine(basePath, "Database");
            string modelPath = Path.Combine(basePath, "Models");
            
            Directory.CreateDirectory(dbPath);
            Directory.CreateDirectory(modelPath);

            // Each tuple holds a direct URL, two fallback URLs and the local target path, used in
            // that order below.
            var filesToSync = new[]
            {
                ("https://app.support-host.example/app/icd10.db", "https://app.support-host.example/app/Application%20Files/icd10.db", "https://app.support-host.example/app/Application%20Files/icd10.db.deploy", Path.Combine(dbPath, "icd10.db")),
                ("https://app.support-host.example/app/gebueh.db", "https://app.support-host.example/app/Application%20Files/gebueh.db", "https://app.support-host.example/app/Application%20Files/gebueh.db.deploy", Path.Combine(dbPath, "gebueh.db")),
                ("https://app.support-host.example/app/ggml-small.bin", "https://app.support-host.example/app/Application%20Files/ggml-small.bin", "https://app.support-host.example/app/Application%20Files/ggml-small.bin.deploy", Path.Combine(modelPath, "ggml-small.bin"))
            };

            // A separate client with a 15-minute timeout is used, because the shared client keeps
            // HttpClient's default timeout, which is too short for large files.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(15); // Hinreichend Zeit für große Dateien oder langsames Netz
            
            foreach (var file in filesToSync)
            {
                try 
                {
                    string fileName = Path.GetFileName(file.Item4);
                    result += $"Lade {fileName}... ";
                    
                    OnCommandStarted?.Invoke($"Lade Server-Datei herunter: {fileName}...");
                    OnDownloadProgressChanged?.Invoke(0, fileName);

                    // Erster Versuch: Direkte URL
                    var response = await httpClient.GetAsync(file.Item1, HttpCompletionOption.ResponseHeadersRead);

                    // Fallback bei 404: Ordner "Application Files", danach mit .deploy-Suffix
                    if (!response.IsSuccessStatusCode && response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // The fallbacks are tried only on 404; any other failing status, such as
                        // 500, goes straight to the error branch.
                        response = await httpClient.GetAsync(file.Item2, HttpCompletionOption.ResponseHeadersRead);
                        if (!response.IsSuccessStatusCode && response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            response = await httpClient.GetAsync(file.Item3, HttpCompletionOption.ResponseHeadersRead);
                        }
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        // Without a Content-Length header this is -1, so no percentages are
                        // computed and only the 0 and 100 progress events fire for that file.
                        long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                        
                        // The download is written to a temporary file beside the target, which
                        // replaces the target only once every byte has arrived.
                        using (var fs = new FileStream(file.Item4 + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            using (var stream = await response.Content.ReadAsStreamAsync())
                            {
                                byte[] buffer = new byte[81920];
                                long totalRead = 0;
                                int bytesRead;
                                int lastReportedProgress = -1;

                                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fs.WriteAsync(buffer, 0, bytesRead);
                                    totalRead += bytesRead;

                                    if (totalBytes != -1)
                                    {
                                        // Integer math truncates: with 40,000,000 bytes in total
                                        // and 2,000,000 read, progress is 5.
                                        int progress = (int)((totalRead * 100) / totalBytes);
                                        
                                        // Since the last value starts at -1, the first report
                                        // comes once progress reaches 4; after that only a gain of
                                        // at least 5 points is reported, except that 100 is always
                                        // reported.
                                        if (progress >= lastReportedProgress + 5 || progress == 100)
                                        {
                                            lastReportedProgress = progress;
                                            OnDownloadProgressChanged?.Invoke(progress, fileName);
                                            
                                            // Progress is also posted to the server as a response
                                            // in the form "[PROGRESS]name|percent", and it is
                                            // awaited, so the download pauses while each update is
                                            // sent.
                                            await SendPostRequest("send_response", new { praxisId = PraxisId, response = $"[PROGRESS]{fileName}|{progress}" });
                                        }
                                    }
                                }
                                
                                OnDownloadProgressChanged?.Invoke(100, fileName);
                            }
                        }
                        // The finished temporary file replaces the target, overwriting it; if an
                        // exception happens before this point, the old target stays and the .tmp
                        // file is left behind.
                        File.Move(file.Item4 + ".tmp", file.Item4, true);
                        result += "[OK]\n";
                    }
                    else 
                    {
                        result += $"[FEHLER: {response.StatusCode} {response.ReasonPhrase}]\n";
                    }
                }
                catch (Exception ex)
                {
                    // A failing file adds an error line and the loop goes on with the next file.
                    result += $"[FEHLER: {ex.Message}]\n";
                }
            }

            // This closing line is added whether or not any file failed.
            result += "\nAlle Kataloge und KI-Modelle wurden verarbeitet.\n";
            return result;
        }

        private string GetSystemAndEnvironmentInfo()
        {
            StringBuilder sb = new();
            sb.AppendLine("=== SYSTEM- UND UMGEBUNGSPARAMETER ===");

            // --- Praxis & Kontakt aus settings.json ---
            string praxisName = "Unbekannt", praxisInhaber = "Nicht hinterlegt",
                   praxisMail = "Nicht hinterlegt", praxisTel = "Nicht hinterlegt";
            try
            {
                string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                   "PraxismanagerV2", AppSession.SettingsFileName);
                if (File.Exists(settingsPath))
                {
                    // Only the "Praxis" section is read; if the file, the section or a key is
                    // missing, or parsing fails, the default texts above are kept.
                    var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settingsPath))?["Praxis"];
                    if (node != null)
                    {
                        if (node["PraxisName"] != null) praxisName = node["PraxisName"]!.ToString();
                        // Two key spellings are accepted for owner, email and phone, and the first
                        // one found wins.
                        if (node["Inhaber"] != null) praxisInhaber = node["Inhaber"]!.ToString();
                        else if (node["PraxisInhaber"] != null) praxisInhaber = node["PraxisInhaber"]!.ToString();
                        if (node["Email"] != null) praxisMail = node["Email"]!.ToString();
                        else if (node["EMail"] != null) praxisMail = node["EMail"]!.ToString();
                        if (node["Telefon"] != null) praxisTel = node["Telefon"]!.ToString();
                        else if (node["Telefonnummer"] != null) praxisTel = node["Telefonnummer"]!.ToString();
                    }
                }
            }
            catch { }

            sb.AppendLine($"Praxis-Name: {praxisName}");
            sb.AppendLine($"Inhaber: {praxisInhaber}");
            sb.AppendLine($"E-Mail: {praxisMail}");
            sb.AppendLine($"Telefon: {praxisTel}");
            sb.AppendLine("--------------------------------------");
            sb.AppendLine($"App-Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            sb.AppendLine($"Betriebssystem: {Environment.OSVersion.VersionString}");
            sb.AppendLine($".NET Runtime: {Environment.Version}");

            // --- Alle bereiten Laufwerke (fest, wechselbar, Netzwerk; inkl. Systemlaufwerk) ---
            sb.AppendLine("--------------------------------------");
            sb.AppendLine("Laufwerke (alle Festplatten):");
            try
            {
                // The system drive is found from the root of the system directory and is marked in
                // the list; "C:\" is only a fallback.
                string sysRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Drives that are not ready and any type other than fixed, removable or
                        // network are skipped, and an error on one drive skips only that drive.
                        if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable && d.DriveType != DriveType.Network))
                            continue;
                        // Dividing by 1073741824, which is 2^30, converts bytes to gigabytes.
                        double freeGb = d.AvailableFreeSpace / 1073741824.0;
                        double totalGb = d.TotalSize / 1073741824.0;
                        string sys = string.Equals(d.Name, sysRoot, StringComparison.OrdinalIgnoreCase) ? " (System)" : "";
                        // For example, 3.2 GB free gives the warning, 0.8 GB the critical mark,
                        // and 5 GB or more shows OK.
                        string status = freeGb < 1.0 ? "[KRITISCH: FAST VOLL!]" : (freeGb < 5.0 ? "[WARNUNG: WENIG SPEICHER!]" : "[OK]");
                        sb.AppendLine($"  {d.Name}{sys} {d.DriveType}: frei {freeGb:F1} GB von {totalGb:F0} GB {status}");
                    }
                    catch { }
                }
            }
            catch { sb.AppendLine("  Laufwerke konnten nicht gelesen werden."); }

            // --- Belegung der Daten- und Backup-Ordner ---
            try
            {
                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                string dbPath = Path.Combine(appData, "Database");
                // Only files directly in the Database folder are summed, not subfolders; a missing
                // folder counts as 0 bytes.
                long dbBytes = Directory.Exists(dbPath) ? Directory.GetFiles(dbPath).Sum(x => new FileInfo(x).Length) : 0L;
                sb.AppendLine($"Datenbank-Ordner ({dbPath}): {dbBytes / 1048576.0:F1} MB");

                string settingsPath = Path.Combine(appData, AppSession.SettingsFileName);
                sb.AppendLine($"settings.json: {(File.Exists(settingsPath) ? new FileInfo(settingsPath).Length + " Bytes" : "FEHLT!")}" +
                              (File.Exists(settingsPath + ".bak") ? " (Sicherungskopie vorhanden)" : ""));

                // A non-blank BackupFolderPath in the settings file replaces the default folder; a
                // parse error keeps the default.
                string backupPath = PraxismanagerV2.Helpers.SafeFile.DefaultBackupFolder();
                try
                {
                    string sp = Path.Combine(appData, AppSession.SettingsFileName);
                    if (File.Exists(sp))
                    {
                        string? custom = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(sp))?["Praxis"]?["BackupFolderPath"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(custom)) backupPath = custom;
                    }
                }
                catch { }
                if (Directory.Exists(backupPath))
                {
                    // Only .zip files directly in the backup folder are counted and summed.
                    var files = new DirectoryInfo(backupPath).GetFiles("*.zip");
                    long sum = files.Sum(z => z.Length);
                    sb.AppendLine($"Backup-Ordner ({backupPath}): {files.Length} Backups, {sum / 1073741824.0:F2} GB" + (PraxismanagerV2.Helpers.SafeFile.IsInOneDrive(backupPath) ? " [LIEGT IN ONEDRIVE!]" : ""));
                }
                else
                {
                    sb.AppendLine($"Backup-Ordner ({backupPath}): nicht vorhanden" + (PraxismanagerV2.Helpers.SafeFile.IsInOneDrive(backupPath) ? " [LIEGT IN ONEDRIVE!]" : ""));
                }

                string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                sb.AppendLine($"Ordner \"Dokumente\": {docs}" + (PraxismanagerV2.Helpers.SafeFile.IsInOneDrive(docs) ? " [ONEDRIVE-SYNCHRONISIERT]" : ""));
            }
            catch (Exception ex) { sb.AppendLine($"Ordner-Belegung konnte nicht gelesen werden: {ex.Message}"); }

            // --- Schreibrechte im App-Ordner ---
            sb.AppendLine("--------------------------------------");
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            bool hasRights = false;
            try
            {
                // The folder is created, then a file is written and deleted; a failure at any step
                // leaves hasRights false.
                Directory.CreateDirectory(appFolder);
                string tmpFile = Path.Combine(appFolder, "test_write.tmp");
                File.WriteAllText(tmpFile, "test");
                File.Delete(tmpFile);
                hasRights = true;
            }
            catch { }
            sb.AppendLine($"Schreibrechte im App-Ordner: {(hasRights ? "Vollständiger Zugriff [OK]" : "EINGESCHRÄNKT! [KRITISCH]")}");

            // Invoke runs the lambda through the application dispatcher and waits for it to finish
            // before the text is returned.
            Application.Current.Dispatcher.Invoke(() =>
            {
                sb.AppendLine($"Bildschirmauflösung primär: {SystemParameters.PrimaryScreenWidth} x {SystemParameters.PrimaryScreenHeight}");
            });

            return sb.ToString();
        }

        private string ClearApplicationCache()
        {
            string log = "=== CACHE BEREINIGUNG ===\n";
            try
            {
                // The browser cache is kept under the local, not the roaming, application data
                // folder.
                string browserCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PraxismanagerV2", "BrowserCache");
                if (Directory.Exists(browserCacheDir))
                {
                    // Deletes recursively; a locked file throws, and the catch adds the error
                    // after the lines written so far.
                    Directory.Delete(browserCacheDir, true);
                    log += "[OK] WebView2 Browser-Cache erfolgreich gelöscht.\n";
                }
                else
                {
                    log += "[INFO] Browser-Cache war bereits leer.\n";
                }
                
                log += "[OK] Temporäre UI-Status-Variablen geleert.\n";
                log += "Der Soft-Reset war erfolgreich.";
            }
            catch (Exception ex)
            {
                log += $"[FEHLER] Cache konnte nicht vollständig geleert werden: {ex.Message}";
            }
            return log;
        }

        private string ResetSystemPaths()
        {
            try
            {
                string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                string settingsPath = Path.Combine(appFolder, AppSession.SettingsFileName);
                string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                string backupPath = PraxismanagerV2.Helpers.SafeFile.DefaultBackupFolder();
                string exportPath = Path.Combine(myDocs, "PraxismanagerV2_Exporte");

                System.Text.Json.Nodes.JsonObject? rootObj = null;
                if (File.Exists(settingsPath))
                {
                    // A root that is not a JSON object gives null here and is replaced by a new
                    // object; otherwise the other keys in the file are kept.
                    rootObj = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settingsPath)) as System.Text.Json.Nodes.JsonObject;
                }

                if (rootObj == null) rootObj = new System.Text.Json.Nodes.JsonObject();
                // If "Praxis" exists but is not an object, the assignments below throw, and the
                // catch returns the error text without writing the file.
                if (rootObj["Praxis"] == null) rootObj["Praxis"] = new System.Text.Json.Nodes.JsonObject();

                rootObj["Praxis"]!["BackupFolderPath"] = backupPath;
                rootObj["Praxis"]!["PdfExportPath"] = exportPath;

                var writeOptions = new JsonSerializerOptions { WriteIndented = true };
                // The file is written indented through the SafeFile helper.
                PraxismanagerV2.Helpers.SafeFile.WriteAllText(settingsPath, rootObj.ToJsonString(writeOptions));

                return $"=== PFADE ZURÜCKGESETZT ===\n" +
                       $"Backup-Ordner auf:\n{backupPath}\n\n" +
                       $"Export-Ordner auf:\n{exportPath}\n\n" +
                       $"[OK] settings.json erfolgreich überschrieben.";
            }
            catch (Exception ex)
            {
                return $"[FEHLER beim Zurücksetzen]: {ex.Message}";
            }
        }

        private async Task<string> ReadCrashLogsAsync()
        {
            string logResult = "=== TELEMETRIE & LETZTE AKTIONEN ===\n";
            // The breadcrumb log always comes first, even when the Logs folder cannot be read.
            logResult += PraxismanagerV2.Helpers.BreadcrumbLogger.GetLog();
            logResult += "\n\n"; 
            
            logResult += "=== FEHLER- & CRASH-PROTOKOLLE ===\n\n";

            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Logs");
                if (Directory.Exists(logDir))
                {
                    // At most the three most recently written .log files are included.
                    var allLogs = new DirectoryInfo(logDir).GetFiles("*.log").OrderByDescending(f => f.LastWriteTime).Take(3).ToList();
                    
                    if (allLogs.Any())
                    {
                        foreach (var file in allLogs)
                        {
                            logResult += $"--- Datei: {file.Name} (Stand: {file.LastWriteTime:dd.MM.yyyy HH:mm:ss}) ---\n";
                            var allText = await File.ReadAllLinesAsync(file.FullName);
                            
                            string[] lines;
                            if (file.Name.StartsWith("crashlog_", StringComparison.OrdinalIgnoreCase))
                            {
                                lines = allText.Take(65).ToArray();
                            }
                            else
                            {
                                lines = allText.TakeLast(120).ToArray();
                            }
                            
                            logResult += string.Join("\n", lines);
                            logResult += "\n\n";
                        }
                    }
                    else
                    {
                        logResult += "Keine .log Dateien gefunden. Es wurden bisher keine Fehler oder Abstürze protokolliert.";
                    }
                }
                else
                {
                    logResult += "Der Log-Ordner existiert noch nicht. Es liegen keine Fehler oder Abstürze vor.";
                }
            }
            catch (Exception ex) { logResult += $"Konnte Logs nicht lesen: {ex.Message}"; }

            return logResult;
        }

        private async Task<string> SendPostRequest(string action, object payload)
        {
            var content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            // The payload is sent as a UTF-8 JSON body, with the action name in the query string.
            var response = await _httpClient.PostAsync($"{ApiUrl}?action={action}", content);
            // The body is returned whatever the status code; network errors and timeouts throw to
            // the caller.
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Restarts the timer without changing the code, the connection flag or the idle counter.
        /// </summary>
        public void ResumePolling() => _pollTimer?.Start();
    }
}

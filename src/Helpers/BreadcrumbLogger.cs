/*
 * Keeps an in-memory list of the last 80 timestamped action entries and writes error reports to
 * one log file per day under the user's application data folder. Log appends plain entries.
 * LogError drops repeats within three seconds, adds an error entry and calls WriteErrorToFile,
 * which copies in the latest entries and deletes log files older than two weeks.
 * InitializeGlobalTracking installs process-wide hooks: first-chance exceptions from the app's own
 * or database code are remembered and partly logged, error snackbars are logged, and button clicks
 * and tab changes become entries. One lock guards the shared state, and a per-thread flag stops
 * logging from re-entering itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Helpers
{
    public static class BreadcrumbLogger
    {
        /// <summary>
        /// Ordered oldest first; trimming always removes from the front.
        /// </summary>
        private static readonly List<string> _breadcrumbs = new List<string>();
        private static readonly object _lock = new object();
        private const int MAX_LOGS = 80;

        /// <summary>
        /// Per thread, because exceptions thrown and caught inside LogError also raise
        /// FirstChanceException on the same thread. The flag makes that handler return at once
        /// instead of recursing, while other threads can still log.
        /// </summary>
        [ThreadStatic]
        private static bool _isLoggingError;

        /// <summary>
        /// The most recent relevant first-chance exception and its UTC time. LogError attaches it
        /// when called without an exception within six seconds.
        /// </summary>
        private static Exception? _lastCapturedException = null;
        private static DateTime _lastCapturedExceptionTime = DateTime.MinValue;

        /// <summary>
        /// Signature and UTC time of the last error written, used to drop identical reports within
        /// three seconds.
        /// </summary>
        private static string _lastLoggedSignature = string.Empty;
        private static DateTime _lastLoggedTime = DateTime.MinValue;

        public static void Log(string action)
        {
            lock (_lock)
            {
                // Timestamps use local time of day only; with the cap of 80, at most one old entry
                // is removed per call.
                _breadcrumbs.Add($"[{DateTime.Now:HH:mm:ss}] {action}");
                while (_breadcrumbs.Count > MAX_LOGS)
                {
                    _breadcrumbs.RemoveAt(0);
                }
            }
        }

        public static void LogError(string context, Exception? ex = null)
        {
            if (_isLoggingError) return;

            try
            {
                _isLoggingError = true;
                lock (_lock)
                {
                    // Falls keine Exception direkt übergeben wurde, prüfen ob wir kürzlich eine abgefangen haben
                    if (ex == null && _lastCapturedException != null)
                    {
                        // For example, a snackbar shown two seconds after a caught exception is
                        // logged with that exception's details; after seven seconds it is logged
                        // with its context alone.
                        var diff = DateTime.UtcNow - _lastCapturedExceptionTime;
                        if (diff.TotalSeconds <= 6.0)
                        {
                            ex = _lastCapturedException;
                        }
                    }

                    string innerMsg = ex?.Message ?? string.Empty;
                    string outerMsg = ex?.InnerException?.Message ?? string.Empty;
                    // An exception rethrown through several catch blocks raises a first-chance
                    // notice at each throw with the same signature, so only the first is logged.
                    var signature = $"{context}|{ex?.GetType().FullName}|{innerMsg}|{outerMsg}";

                    if (signature == _lastLoggedSignature)
                    {
                        var diff = DateTime.UtcNow - _lastLoggedTime;
                        if (diff.TotalSeconds <= 3.0)
                        {
                            // Returning here still leaves the lock and resets the flag in finally.
                            return;
                        }
                    }

                    _lastLoggedSignature = signature;
                    // The time is refreshed only when an entry is written, so an error that keeps
                    // repeating is logged about once every three seconds.
                    _lastLoggedTime = DateTime.UtcNow;

                    // Uses the message alone when the inner message is empty or already contained
                    // in it, otherwise "message -> inner message". Without an exception the
                    // context is used.
                    string detailText = !string.IsNullOrWhiteSpace(innerMsg) 
                        ? (string.IsNullOrWhiteSpace(outerMsg) || innerMsg.Contains(outerMsg, StringComparison.OrdinalIgnoreCase) ? innerMsg : $"{innerMsg} -> {outerMsg}")
                        : context;

                    detailText = detailText.Replace("\r", " ").Replace("\n", " ");
                    // Flattened to one line and capped at 260 characters plus "..." to keep
                    // entries short.
                    if (detailText.Length > 260)
                    {
                        detailText = detailText.Substring(0, 260) + "...";
                    }

                    // Without an exception the detail already is the context, so the context is
                    // shown only once.
                    string breadcrumbEntry = string.IsNullOrWhiteSpace(innerMsg)
                        ? $"[{DateTime.Now:HH:mm:ss}] ❌ FEHLER: {detailText}"
                        : $"[{DateTime.Now:HH:mm:ss}] ❌ FEHLER ({context}): {detailText}";

                    _breadcrumbs.Add(breadcrumbEntry);
                    while (_breadcrumbs.Count > MAX_LOGS) _breadcrumbs.RemoveAt(0);

                    // Persistente Ablage in %AppData%\PraxismanagerV2\Logs\errorlog_JJJJMMTT.log
                    WriteErrorToFile(context, ex);
                }
            }
            catch { }
            finally
            {
                _isLoggingError = false;
            }
        }

        /// <summary>
        /// Pruning happens only when the folder already existed. Each file older than 14 days by
        /// last write time is deleted on its own, and a failed delete is skipped without stopping
        /// the rest.
        /// </summary>
        private static void WriteErrorToFile(string context, Exception? ex)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string logDir = System.IO.Path.Combine(appData, "PraxismanagerV2", "Logs");
                if (!System.IO.Directory.Exists(logDir))
                {
                    System.IO.Directory.CreateDirectory(logDir);
                }
                else
                {
                    // Auto-Bereinigung: Logdateien aelter als 14 Tage loeschen
                    try
                    {
                        var cutoff = DateTime.Now.AddDays(-14);
                        foreach (var file in System.IO.Directory.GetFiles(logDir, "*.log"))
                        {
                            try
                            {
                                if (System.IO.File.GetLastWriteTime(file) < cutoff)
                                {
                                    System.IO.File.Delete(file);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                string datePart = DateTime.Now.ToString("yyyyMMdd");
                // One file per local calendar day; later errors that day are appended to the same
                // file.
                string logPath = System.IO.Path.Combine(logDir, $"errorlog_{datePart}.log");

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("==================================================");
                sb.AppendLine($"[{DateTime.Now:dd.MM.yyyy HH:mm:ss}] FEHLER-EINTRAG");
                sb.AppendLine($"Kontext / Ort: {context}");
                if (ex != null)
                {
                    sb.AppendLine($"Fehlertyp:     {ex.GetType().FullName}");
                    sb.AppendLine($"Meldung:       {ex.Message}");

                    // Lists at most four levels of inner exceptions, numbered 1 to 4.
                    var innerEx = ex.InnerException;
                    int depth = 1;
                    while (innerEx != null && depth <= 4)
                    {
                        sb.AppendLine($"Ursache ({depth}):   [{innerEx.GetType().Name}] {innerEx.Message}");
                        innerEx = innerEx.InnerException;
                        depth++;
                    }

                    if (!string.IsNullOrWhiteSpace(ex.StackTrace))
                    {
                        // Prefers up to eight stack frames that mention the app's own namespace
                        // and falls back to the first five frames if none do.
                        var frames = ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Where(l => l.Contains("PraxismanagerV2", StringComparison.OrdinalIgnoreCase))
                                               .Take(8)
                                               .ToList();
                        if (frames.Count == 0)
                        {
                            frames = ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Take(5).ToList();
                        }

                        sb.AppendLine("Code-Stelle (StackTrace):");
                        foreach (var frame in frames)
                        {
                            sb.AppendLine("  " + frame.Trim());
                        }
                    }
                }

                // LogError adds its own entry before calling here, so the last of these six
                // entries is the error itself.
                var breadcrumbSnapshot = _breadcrumbs.TakeLast(6).ToList();
                if (breadcrumbSnapshot.Count > 0)
                {
                    sb.AppendLine("Letzte Schritte vor dem Fehler:");
                    foreach (var crumb in breadcrumbSnapshot)
                    {
                        sb.AppendLine("  " + crumb);
                    }
                }

                sb.AppendLine("==================================================");
                System.IO.File.AppendAllText(logPath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns a placeholder sentence when nothing has been recorded; otherwise it joins the
        /// entries with '\n'.
        /// </summary>
        public static string GetLog()
        {
            lock (_lock)
            {
                if (_breadcrumbs.Count == 0) return "Keine Aktionen aufgezeichnet.";
                return string.Join("\n", _breadcrumbs);
            }
        }

        public static List<string> GetHistory()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it without holding the lock while Log
                // keeps adding entries.
                return new List<string>(_breadcrumbs);
            }
        }

        private static bool _trackingInitialized = false;

        /// <summary>
        /// Hooks are process-wide, so any call after the first returns at once to avoid registering
        /// every handler twice.
        /// </summary>
        public static void InitializeGlobalTracking()
        {
            if (_trackingInitialized) return;
            _trackingInitialized = true;

            // 1. FirstChanceException: Tritt vor allen inneren try-catch Blöcken auf!
            AppDomain.CurrentDomain.FirstChanceException += (sender, e) =>
            {
                // This handler runs for every thrown exception, including ones caught later, so it
                // filters hard: cancellations, network errors and missing resource keys are
                // ignored.
                if (_isLoggingError) return;

                try
                {
                    var ex = e.Exception;
                    if (ex == null) return;

                    string exName = ex.GetType().Name;

                    // Harmlose Ressourcen- und Netzwerkfehler filtern
                    if (ex is OperationCanceledException || ex is System.Net.Sockets.SocketException || 
                        ex is System.Net.Http.HttpRequestException || exName.Contains("HttpIOException", StringComparison.OrdinalIgnoreCase) ||
                        exName.Contains("ResourceReferenceKeyNotFound", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    string? stack = ex.StackTrace;
                    bool isDbException = exName.Contains("DbUpdate", StringComparison.OrdinalIgnoreCase) ||
                                         exName.Contains("SqliteException", StringComparison.OrdinalIgnoreCase) ||
                                         exName.Contains("PostgresException", StringComparison.OrdinalIgnoreCase) ||
                                         exName.Contains("NpgsqlException", StringComparison.OrdinalIgnoreCase);

                    // An exception is remembered only if its stack passes through the app's
                    // namespace or its type looks database-related. It is logged at once only for
                    // database types or the listed service classes; the rest stay available for
                    // LogError's six-second window.
                    if ((stack != null && stack.Contains("PraxismanagerV2", StringComparison.OrdinalIgnoreCase)) || isDbException)
                    {
                        lock (_lock)
                        {
                            _lastCapturedException = ex;
                            _lastCapturedExceptionTime = DateTime.UtcNow;
                        }

                        if (isDbException || 
                            (stack != null && (stack.Contains("ForeignSystemImportService", StringComparison.OrdinalIgnoreCase) ||
                                              stack.Contains("DatabaseService", StringComparison.OrdinalIgnoreCase) ||
                                              stack.Contains("BackupService", StringComparison.OrdinalIgnoreCase) ||
                                              stack.Contains("DataMigrationService", StringComparison.OrdinalIgnoreCase))))
                        {
                            LogError($"Ausnahme ({exName})", ex);
                        }
                    }
                }
                catch { }
            };

            // 2. Snackbar-Fehler & Warnungen automatisch aufzeichnen
            EventManager.RegisterClassHandler(
                typeof(Wpf.Ui.Controls.Snackbar),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, e) =>
                {
                    try
                    {
                        if (sender is Wpf.Ui.Controls.Snackbar snackbar)
                        {
                            string? title = snackbar.Title?.ToString();
                            string? message = snackbar.Content?.ToString();

                            // Fehler- und Warn-Snackbars oder explizite Fehler-Titel
                            if (snackbar.Appearance == Wpf.Ui.Controls.ControlAppearance.Danger ||
                                snackbar.Appearance == Wpf.Ui.Controls.ControlAppearance.Caution ||
                                (title != null && title.Contains("Fehler", StringComparison.OrdinalIgnoreCase)) ||
                                (title != null && title.Contains("Warnung", StringComparison.OrdinalIgnoreCase)) ||
                                (title != null && title.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase)))
                            {
                                LogError($"Snackbar [{title}]: {message}");
                            }
                        }
                    }
                    catch { }
                })
            );

            // 3. Globales Button-Click-Tracking für Breadcrumb-Pfade
            EventManager.RegisterClassHandler(
                typeof(System.Windows.Controls.Primitives.ButtonBase),
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                new RoutedEventHandler((sender, e) =>
                {
                    if (e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase btn)
                    {
                        string name = GetReadableName(btn);
                        if (!name.StartsWith("PART_") && !IsIconString(name))
                        {
                            Log($"Klick: [{name}]");
                        }
                    }
                })
            );

            // 4. Haupt-Tab-Navigation aufzeichnen
            EventManager.RegisterClassHandler(
                typeof(System.Windows.Controls.TabControl),
                System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                new System.Windows.Controls.SelectionChangedEventHandler((sender, e) =>
                {
                    if (e.OriginalSource is System.Windows.Controls.TabControl tc)
                    {
                        if (tc.SelectedItem is System.Windows.Controls.TabItem tabItem)
                        {
                            string name = GetReadableHeader(tabItem);
                            if (!IsIconString(name))
                            {
                                Log($"Navigation: Wechsel zu Tab [{name}]");
                            }
                        }
                    }
                })
            );
        }

        /// <summary>
        /// Uses the element name first, then string content, then TextBlock content, then the first
        /// text found in the content's visual tree. Text that fails the length and content filter
        /// is replaced by the control's type name.
        /// </summary>
        private static string GetReadableName(System.Windows.Controls.Primitives.ButtonBase btn)
        {
            if (!string.IsNullOrWhiteSpace(btn.Name))
            {
                return btn.Name;
            }

            string? text = null;
            if (btn.Content is string str && !IsIconString(str))
            {
                text = str.Trim();
            }
            else if (btn.Content is System.Windows.Controls.TextBlock tb && !IsIconString(tb.Text))
            {
                text = tb.Text.Trim();
            }
            else if (btn.Content is DependencyObject dep)
            {
                text = FindTextBlockText(dep);
            }

            if (!string.IsNullOrWhiteSpace(text))
            {
                // Datenschutz: Nur kurze, nummern- und E-Mail-freie Texte im globalen Verlauf akzeptieren
                if (text.Length <= 32 && !text.Contains('@') && !text.Contains('\n') && !text.Contains('\r') && !Regex.IsMatch(text, @"\d{3,}"))
                {
                    return text;
                }
                return btn.GetType().Name;
            }

            return btn.GetType().Name;
        }

        /// <summary>
        /// Unlike button text, header text is not filtered; the fallbacks are the element name and
        /// then "Tab".
        /// </summary>
        private static string GetReadableHeader(System.Windows.Controls.TabItem tab)
        {
            if (tab.Header is string str && !IsIconString(str))
            {
                return str;
            }
            else if (tab.Header is System.Windows.Controls.TextBlock tb && !IsIconString(tb.Text))
            {
                return tb.Text;
            }
            else if (tab.Header is DependencyObject dep)
            {
                string? found = FindTextBlockText(dep);
                if (!string.IsNullOrWhiteSpace(found))
                {
                    return found;
                }
            }

            if (!string.IsNullOrWhiteSpace(tab.Name))
            {
                return tab.Name;
            }
            return "Tab";
        }

        /// <summary>
        /// Depth-first search for the first readable TextBlock text. Any type whose name contains
        /// "Icon" is skipped together with its subtree; visual children are searched first, then a
        /// panel's Children collection.
        /// </summary>
        private static string? FindTextBlockText(DependencyObject obj)
        {
            if (obj == null) return null;

            string typeName = obj.GetType().Name;
            if (typeName.Contains("SymbolIcon") || typeName.Contains("FontIcon") || typeName.Contains("Icon"))
            {
                return null;
            }

            if (obj is System.Windows.Controls.TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text) && !IsIconString(tb.Text))
            {
                return tb.Text.Trim();
            }

            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                var found = FindTextBlockText(child);
                if (!string.IsNullOrWhiteSpace(found))
                {
                    return found;
                }
            }

            if (obj is System.Windows.Controls.Panel panel)
            {
                foreach (System.Windows.UIElement child in panel.Children)
                {
                    var found = FindTextBlockText(child);
                    if (!string.IsNullOrWhiteSpace(found))
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Null or whitespace counts as an icon, so callers skip it. A one- or two-character string
        /// whose first character lies in the Unicode private use range U+E000 to U+F8FF is treated
        /// as an icon-font glyph, while "OK" is not.
        /// </summary>
        private static bool IsIconString(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (text.Length <= 2)
            {
                char c = text[0];
                if (c >= 0xE000 && c <= 0xF8FF) return true;
            }
            return false;
        }
    }
}

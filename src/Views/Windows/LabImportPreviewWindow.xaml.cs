/*
 * Shows OCR-read lab values next to the page images of the scanned report, so they can be checked
 * and edited before import. There are two entry points. One constructor takes file paths and
 * starts the scan once the window has rendered. The other takes a finished scan result and fills
 * the view at once. Each row keeps its visible cell in Value and its per-date values in
 * ValuesByDate; switching the active date first writes Value back under the old date, then loads
 * it from the new one. ShowAndWaitAsync returns when the window closes, with true only after
 * Confirm. While minimized, scan progress is mirrored to a banner in the main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Windows
{
    public partial class LabImportPreviewWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Source for the scan that is running now. Each new scan cancels and replaces it, and it
        /// is cancelled again when the window closes or is dismissed from the banner.
        /// </summary>
        CancellationTokenSource? _scanCts;
        private bool _isScanning = false;
        /// <summary>
        /// True while the window is hidden and the main window banner stands in for it. Progress
        /// and completion are forwarded to the banner only while this is set.
        /// </summary>
        private bool _isMinimizedToBackground = false;
        /// <summary>
        /// The last progress percent and status text are kept so the banner can be opened with the
        /// current state of a scan that is already running.
        /// </summary>
        private int _lastScanPercent = 5;
        private string _lastScanStatusText = "Befund-Dokument wird geöffnet und vorbereitet…";

        /// <summary>
        /// Rows bound to the value list. Removing or adding here changes the visible list directly.
        /// </summary>
        public ObservableCollection<ScannedLabItem> Items { get; } = new();
        public ObservableCollection<LabScannedPagePreview> PagePreviews { get; } = new();

        /// <summary>
        /// Values the patient already has, handed to the scanner with every scan.
        /// </summary>
        private readonly IReadOnlyList<LabParameterRow> _existingPatientRows;
        /// <summary>
        /// Every file scanned in this window, each path kept once (compared case-insensitively) in
        /// the order it first appeared.
        /// </summary>
        private readonly List<string> _allScannedFilePaths = new();
        /// <summary>
        /// Dates with their time part removed, each kept once, in the order they were first found
        /// in the document(s).
        /// </summary>
        private readonly List<DateTime> _detectedDates = new();
        /// <summary>
        /// The date whose values are currently shown in each row's Value. Null only before a
        /// constructor sets it.
        /// </summary>
        private DateTime? _activeDate = null;
        /// <summary>
        /// Set while code changes ReportDatePicker itself, so ReportDatePicker_SelectedDateChanged
        /// ignores that change and does not start a second date switch.
        /// </summary>
        private bool _isSwitchingDate = false;

        private readonly PatientEntity? _patient;
        private readonly List<string> _initialFilePaths;
        /// <summary>
        /// Deep copies of the rows as first scanned. Reset restores from these, and the OCR
        /// feedback window compares them with the edited rows.
        /// </summary>
        private readonly List<ScannedLabItem> _initialItemsSnapshot = new();
        private readonly List<DateTime> _initialDetectedDates = new();
        /// <summary>
        /// Completed from the Closed handler. RunContinuationsAsynchronously keeps the awaiting
        /// caller's continuation from running inline inside that handler while the window is still
        /// closing.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completionTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private double _zoomFactor = 1.0;

        /// <summary>
        /// Set by ShowAndWaitAsync. Cleared on close only while it still points to this window, so
        /// a newer instance is never cleared by an older one closing.
        /// </summary>
        public static LabImportPreviewWindow? ActiveInstance { get; private set; }

        public string PatientDisplayName => _patient == null ? string.Empty : $"{_patient.Vorname} {_patient.Nachname}".Trim();
        
        public bool IsConfirmed { get; private set; } = false;
        /// <summary>
        /// Falls back from the active date to the picker and then to today, always without a time
        /// part.
        /// </summary>
        public DateTime SelectedDate => _activeDate?.Date ?? ReportDatePicker.SelectedDate?.Date ?? DateTime.Today;
        public string ColumnLabel => ReportLabelBox.Text?.Trim() ?? string.Empty;
        public bool OverwriteNormRanges => UpdateNormRangesCheckBox.IsChecked == true;
        public bool SaveOriginalToDocuments => SaveOriginalToDocumentsCheckBox.IsChecked == true;
        /// <summary>
        /// The checkbox is only made visible when more than one date is known, so this is false for
        /// single-date reports even if the box is ticked.
        /// </summary>
        public bool ImportAllDates => ImportAllDatesCheckBox.Visibility == Visibility.Visible && ImportAllDatesCheckBox.IsChecked == true;
        public IReadOnlyList<string> ScannedFilePaths => _allScannedFilePaths;

        /// <summary>
        /// Strips the time, so two times on the same day become one entry. The first time a date is
        /// seen fixes its place in the order.
        /// </summary>
        private void AddDetectedDatePreservingOrder(DateTime date)
        {
            var normalized = date.Date;
            if (!_detectedDates.Contains(normalized))
                _detectedDates.Add(normalized);
        }

        /// <summary>
        /// Writes the edited visible values back under the active date first, so the last edits are
        /// included. A row needs a name and either a visible value or, when all dates are imported,
        /// a non-blank value for some date. So a row that is empty today but filled on another date
        /// only counts with ImportAllDates.
        /// </summary>
        public List<ScannedLabItem> GetSelectedItems()
        {
            SaveCurrentActiveDateValues();
            bool includeMultiDateItems = ImportAllDates;
            return Items.Where(i => i.IsSelected && 
                                    !string.IsNullOrWhiteSpace(i.ParameterName) && 
                                    (!string.IsNullOrWhiteSpace(i.Value) || 
                                     (includeMultiDateItems && i.ValuesByDate != null && i.ValuesByDate.Any(kv => !string.IsNullOrWhiteSpace(kv.Value))))).ToList();
        }

        // Initiale Vorschläge aus dem Scan
        private DateTime _initialDetectedDate = DateTime.Today;
        /// <summary>
        /// Kept for reset. Replaced by the scan's suggestion when one is given, otherwise the
        /// default label stays.
        /// </summary>
        private string _initialSuggestedLabel = "Laborbefund";

        /// <summary>
        /// Konstruktor für asynchrones Einlesen einer oder mehrerer Befund-Dateien (PDF oder Bild)
        /// </summary>
        public LabImportPreviewWindow(IEnumerable<string> initialFilePaths, IEnumerable<LabParameterRow>? existingPatientRows = null, PatientEntity? patient = null)
        {
            // Only remembers the files here. The scan itself starts in
            // LabImportPreviewWindow_ContentRendered, once the window is visible to show progress.
            InitializeComponent();
            _patient = patient;
            _existingPatientRows = (existingPatientRows ?? Enumerable.Empty<LabParameterRow>()).ToList();
            _initialFilePaths = initialFilePaths?.ToList() ?? new List<string>();
            foreach (var p in _initialFilePaths)
            {
                if (!string.IsNullOrWhiteSpace(p) && !_allScannedFilePaths.Contains(p, StringComparer.OrdinalIgnoreCase))
                    _allScannedFilePaths.Add(p);
            }

            // The guard keeps this programmatic change from being handled as a user date switch.
            _isSwitchingDate = true;
            ReportDatePicker.SelectedDate = DateTime.Today;
            _isSwitchingDate = false;

            // Today is only a placeholder until the initial scan reports the document's date.
            _activeDate = DateTime.Today;
            ReportLabelBox.Text = "Laborbefund";

            ScannedItemsControl.ItemsSource = Items;
            PreviewPagesItemsControl.ItemsSource = PagePreviews;

            // Breite der Vorschau bei Größenänderung anpassen
            PreviewScrollViewer.SizeChanged += PreviewScrollViewer_SizeChanged;

            // Scanvorgang erst starten, sobald das Fenster sichtbar ist und Content gerendert wurde!
            this.ContentRendered += LabImportPreviewWindow_ContentRendered;
        }

        /// <summary>
        /// Konstruktor für die direkte Vorschau eines bereits gescannten Ergebnisses
        /// </summary>
        public LabImportPreviewWindow(LabScanReportResult initialScan, IEnumerable<LabParameterRow>? existingPatientRows = null, PatientEntity? patient = null)
        {
            // Fills the window from a result that is already scanned. This path does not subscribe
            // to ContentRendered, so no scan is started.
            InitializeComponent();
            _patient = patient;
            _existingPatientRows = (existingPatientRows ?? Enumerable.Empty<LabParameterRow>()).ToList();

            var date = (initialScan.DetectedDate ?? DateTime.Today).Date;
            _initialDetectedDate = date;
            // A blank suggestion falls back to the default label, both in the box and for reset.
            _initialSuggestedLabel = string.IsNullOrWhiteSpace(initialScan.SuggestedLabel) ? "Laborbefund" : initialScan.SuggestedLabel;

            _isSwitchingDate = true;
            ReportDatePicker.SelectedDate = date;
            _isSwitchingDate = false;

            _activeDate = date;
            ReportLabelBox.Text = _initialSuggestedLabel;
            RawTextBox.Text = initialScan.RawExtractedText ?? string.Empty;

            // Dates listed by the scan come first, then dates found only as row keys. This keeps
            // the document's order in _detectedDates.
            if (initialScan.DetectedDates != null)
            {
                foreach (var d in initialScan.DetectedDates)
                {
                    AddDetectedDatePreservingOrder(d);
                }
            }

            foreach (var i in initialScan.Items)
            {
                Items.Add(i);
                // The snapshot holds clones, so later edits to the bound rows do not change what
                // reset restores.
                _initialItemsSnapshot.Add(i.Clone());

                if (i.ValuesByDate != null)
                {
                    foreach (var d in i.ValuesByDate.Keys)
                    {
                        AddDetectedDatePreservingOrder(d);
                    }
                }
            }

            // Copied after all rows are added, so reset also restores dates that only appear as
            // row keys.
            _initialDetectedDates.Clear();
            _initialDetectedDates.AddRange(_detectedDates);

            if (initialScan.PagePreviews != null)
            {
                foreach (var p in initialScan.PagePreviews)
                {
                    PagePreviews.Add(p);
                }
            }

            ScannedItemsControl.ItemsSource = Items;
            PreviewPagesItemsControl.ItemsSource = PagePreviews;

            PreviewScrollViewer.SizeChanged += PreviewScrollViewer_SizeChanged;

            // No save first: Value still holds the scanner's own value. With more than one date,
            // each Value is replaced by that row's entry for the detected date, or emptied if it
            // has none.
            ApplyActiveDateToItems(date, saveCurrentFirst: false);

            UpdatePreviewHeader();
        }

        /// <summary>
        /// The window is modeless. The caller awaits the task, which completes when the window
        /// closes with the IsConfirmed value at that moment.
        /// </summary>
        public async Task<bool> ShowAndWaitAsync()
        {
            ActiveInstance = this;
            
            // This runs for every kind of closing (Confirm, Cancel, banner cancel, title bar). It
            // stops any running scan, removes the banner and releases the awaiting caller.
            Closed += (_, _) =>
            {
                _scanCts?.Cancel();
                if (ActiveInstance == this)
                {
                    ActiveInstance = null;
                    (Application.Current?.MainWindow as MainWindow)?.HideLabScanBanner();
                }
                _completionTcs.TrySetResult(IsConfirmed);
            };
            Show();
            Activate();
            return await _completionTcs.Task;
        }

        /// <summary>
        /// Guards against starting the initial scan twice if ContentRendered is raised again.
        /// </summary>
        private bool _hasStartedInitialScan = false;

        /// <summary>
        /// Async void because it is an event handler. Errors are caught inside
        /// RunScanWithProgressAsync.
        /// </summary>
        private async void LabImportPreviewWindow_ContentRendered(object? sender, EventArgs e)
        {
            if (_hasStartedInitialScan || _initialFilePaths == null || _initialFilePaths.Count == 0)
                return;

            _hasStartedInitialScan = true;
            await RunScanWithProgressAsync(_initialFilePaths, isInitialScan: true);
        }

        /// <summary>
        /// Runs one scan, either the initial one or an added file. It cancels any scan still
        /// running so only the newest result is applied. The token is checked before applying
        /// results, so a cancelled scan never changes the rows.
        /// </summary>
        private async Task RunScanWithProgressAsync(IEnumerable<string> filePaths, bool isInitialScan)
        {
            _scanCts?.Cancel();
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;

            try
            {
                SetScanningUiState(true, 5, "Befund-Dokument wird geöffnet und vorbereitet…");

                // Progress is created on the UI thread, so each report is raised on that thread
                // and may touch controls. Reports from a scan that has since been cancelled are
                // dropped.
                var progress = new Progress<LabScanProgressInfo>(info =>
                {
                    if (token.IsCancellationRequested) return;

                    // Out-of-range percentages are clamped, so a report of 120 shows 100 % and -5
                    // shows 0 %.
                    int safePercent = Math.Clamp(info.Percent, 0, 100);
                    _lastScanPercent = safePercent;
                    ScanProgressBar.Value = safePercent;
                    ScanProgressPercentText.Text = $"{safePercent} %";

                    if (!string.IsNullOrWhiteSpace(info.StatusText))
                    {
                        _lastScanStatusText = info.StatusText;
                        ScanProgressStatusText.Text = info.StatusText;
                    }

                    if (_isMinimizedToBackground)
                    {
                        (Application.Current?.MainWindow as MainWindow)?.UpdateLabScanBannerProgress(PatientDisplayName, safePercent, _lastScanStatusText);
                    }

                    // Live Vorschau-Seiten hinzufügen
                    if (info.NewPagePreview != null)
                    {
                        // The same page may arrive live here and again in the final result. The
                        // Contains check at both places keeps it from being listed twice.
                        if (!PagePreviews.Contains(info.NewPagePreview))
                        {
                            PagePreviews.Add(info.NewPagePreview);
                            UpdatePreviewHeader();
                            UpdatePreviewContainerWidth();
                        }
                    }
                });

                // The paths are listed once, so the same sequence is recorded and scanned even if
                // the caller passed a lazy one.
                var pathsCopy = filePaths.ToList();
                foreach (var p in pathsCopy)
                {
                    if (!string.IsNullOrWhiteSpace(p) && !_allScannedFilePaths.Contains(p, StringComparer.OrdinalIgnoreCase))
                        _allScannedFilePaths.Add(p);
                }

                // The scanner runs on a worker thread to keep the window responsive. The token is
                // passed both to the scanner and to Task.Run.
                var result = await Task.Run(() => LabReportScannerService.ScanFilesAsync(
                    pathsCopy, _existingPatientRows, progress, token
                ), token);

                // A newer scan or a close may have cancelled this one while it ran. Its result is
                // then thrown away.
                if (token.IsCancellationRequested)
                    return;

                if (result.DetectedDates != null)
                {
                    foreach (var d in result.DetectedDates)
                    {
                        AddDetectedDatePreservingOrder(d);
                    }
                }

                // The first scan sets the whole mask: date, label and raw text, rows and the reset
                // snapshot.
                if (isInitialScan)
                {
                    var date = (result.DetectedDate ?? DateTime.Today).Date;
                    _initialDetectedDate = date;
                    _initialSuggestedLabel = string.IsNullOrWhiteSpace(result.SuggestedLabel) ? "Laborbefund" : result.SuggestedLabel;

                    _isSwitchingDate = true;
                    ReportDatePicker.SelectedDate = date;
                    _isSwitchingDate = false;

                    _activeDate = date;
                    ReportLabelBox.Text = _initialSuggestedLabel;
                    RawTextBox.Text = result.RawExtractedText ?? string.Empty;

                    // The snapshot is rebuilt from this result alone, so reset goes back to
                    // exactly what this scan found.
                    _initialItemsSnapshot.Clear();
                    foreach (var i in result.Items)
                    {
                        Items.Add(i);
                        _initialItemsSnapshot.Add(i.Clone());

                        if (i.ValuesByDate != null)
                        {
                            foreach (var d in i.ValuesByDate.Keys)
                            {
                                AddDetectedDatePreservingOrder(d);
                            }
                        }
                    }

                    _initialDetectedDates.Clear();
                    _initialDetectedDates.AddRange(_detectedDates);

                    // No save first, because the rows were just filled by the scanner and nothing
                    // has been edited under the placeholder date.
                    ApplyActiveDateToItems(date, saveCurrentFirst: false);
                }
                else
                {
                    // Weitere Datei: Ergebnisse in die bestehende Maske übernehmen, vorhandene Werte bleiben erhalten
                    // Also with one date, since the new file may add further dates.
                    SaveCurrentActiveDateValues(evenWithOneDate: true);

                    // Raw text from each added file is appended below a separator line, so the
                    // earlier text stays visible.
                    if (!string.IsNullOrWhiteSpace(result.RawExtractedText))
                    {
                        RawTextBox.Text = string.IsNullOrWhiteSpace(RawTextBox.Text)
                            ? result.RawExtractedText
                            : RawTextBox.Text + Environment.NewLine + "--- Weitere Datei ---" + Environment.NewLine + result.RawExtractedText;
                    }

                    foreach (var newItem in result.Items)
                    {
                        if (newItem.ValuesByDate != null)
                        {
                            foreach (var d in newItem.ValuesByDate.Keys)
                            {
                                AddDetectedDatePreservingOrder(d);
                            }
                        }

                        // Rows are matched by name, trimmed and ignoring case. A parameter the
                        // mask does not have yet is added as a new row, and to the snapshot.
                        var existing = Items.FirstOrDefault(x => string.Equals(x.ParameterName.Trim(), newItem.ParameterName.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (existing == null)
                        {
                            Items.Add(newItem);
                            _initialItemsSnapshot.Add(newItem.Clone());
                        }
                        else
                        {
                            // For a known parameter, values already present win. Only dates the
                            // row lacks are taken over. For example, existing {A: 5.1} and new {A:
                            // 5.3, B: 4.9} give {A: 5.1, B: 4.9}.
                            if (newItem.ValuesByDate != null && newItem.ValuesByDate.Count > 0)
                            {
                                foreach (var kv in newItem.ValuesByDate)
                                {
                                    if (!existing.ValuesByDate.ContainsKey(kv.Key.Date))
                                    {
                                        existing.ValuesByDate[kv.Key.Date] = kv.Value;
                                    }
                                }
                                
                                // The same merge is applied to the snapshot, so a later reset
                                // keeps the dates gained from the added file.
                                var snapshotMatch = _initialItemsSnapshot.FirstOrDefault(x => string.Equals(x.ParameterName.Trim(), newItem.ParameterName.Trim(), StringComparison.OrdinalIgnoreCase));
                                if (snapshotMatch != null)
                                {
                                    foreach (var kv in newItem.ValuesByDate)
                                    {
                                        if (!snapshotMatch.ValuesByDate.ContainsKey(kv.Key.Date))
                                        {
                                            snapshotMatch.ValuesByDate[kv.Key.Date] = kv.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The active date is kept, but the visible values are reloaded because merged
                    // rows may now hold a value for it.
                    ApplyActiveDateToItems(_activeDate ?? SelectedDate, saveCurrentFirst: false);
                }

                if (result.PagePreviews != null)
                {
                    foreach (var lv in result.PagePreviews)
                    {
                        if (!PagePreviews.Contains(lv))
                        {
                            PagePreviews.Add(lv);
                        }
                    }
                }

                UpdateEmptyStateAndSummary();
                UpdatePreviewHeader();
                UpdatePreviewContainerWidth();
            }
            catch (OperationCanceledException)
            {
                // Abgebrochen
            }
            catch (Exception ex)
            {
                // An error is only shown if the scan was not cancelled, so no dialog pops up for a
                // window that is already closing.
                if (!token.IsCancellationRequested)
                    AppDialog.Show("Fehler beim Einlesen der Datei:\n\n" + ex.Message, "Scan-Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, error and cancel, so the overlay is always removed and the
                // buttons become usable again.
                SetScanningUiState(false, 100, string.Empty);
                
                if (_isMinimizedToBackground && !token.IsCancellationRequested)
                {
                    (Application.Current?.MainWindow as MainWindow)?.SetLabScanBannerCompleted(PatientDisplayName, Items.Count);
                }
            }
        }

        /// <summary>
        /// Shows or hides the scan overlay and locks the actions that would change the rows while a
        /// scan writes to them. When the scan ends, only the overlay and buttons change; the
        /// progress texts keep their last values.
        /// </summary>
        private void SetScanningUiState(bool isScanning, int percent, string statusText)
        {
            _isScanning = isScanning;
            _lastScanPercent = percent;
            if (!string.IsNullOrWhiteSpace(statusText)) _lastScanStatusText = statusText;

            ScanProgressOverlay.Visibility = isScanning ? Visibility.Visible : Visibility.Collapsed;
            ConfirmButton.IsEnabled = !isScanning;
            AddMoreFilesButton.IsEnabled = !isScanning;
            AddManualRowButton.IsEnabled = !isScanning;
            SelectOnlyAbnormalButton.IsEnabled = !isScanning;
            ResetScanButton.IsEnabled = !isScanning;
            ReportOcrIssueButton.IsEnabled = !isScanning;

            if (isScanning)
            {
                EmptyScanStatePanel.Visibility = Visibility.Collapsed;
                ScanProgressBar.Value = percent;
                ScanProgressPercentText.Text = $"{percent} %";
                ScanProgressStatusText.Text = statusText;
                ScanSummaryText.Text = "Texterkennung (OCR) läuft…";
            }
        }

        /// <summary>
        /// Builds the list of dates the user can step through. When any row has per-date values,
        /// only those dates are used: first in the order of _detectedDates, then any remaining ones
        /// in set order. For example, detected [A, B, C] with rows holding B and D gives [B, D].
        /// Without per-date values, all detected dates are returned.
        /// </summary>
        private List<DateTime> GetOrderedDetectedDates()
        {
            var parsedDates = Items
                .Where(i => i.ValuesByDate != null && i.ValuesByDate.Count > 0)
                .SelectMany(i => i.ValuesByDate!.Keys.Select(d => d.Date))
                .ToHashSet();

            if (parsedDates.Count > 0)
            {
                // Reihenfolge im Dokument wahren
                var ordered = new List<DateTime>();
                foreach (var d in _detectedDates)
                {
                    if (parsedDates.Contains(d.Date) && !ordered.Contains(d.Date))
                        ordered.Add(d.Date);
                }
                foreach (var d in parsedDates)
                {
                    if (!ordered.Contains(d.Date))
                        ordered.Add(d.Date);
                }
                return ordered;
            }

            return _detectedDates.Select(d => d.Date).Distinct().ToList();
        }

        private void SaveCurrentActiveDateValues(bool evenWithOneDate = false)
        {
            // Nothing is saved before a constructor has set the active date.
            if (_activeDate == null) return;
            
            var allDates = GetOrderedDetectedDates();
            // With one date or none, Value is the only store and ValuesByDate is left as it is,
            // unless evenWithOneDate is set. Otherwise the visible Value is trimmed and written
            // under the active date, and an emptied cell removes that date from the row.
            if (allDates.Count <= 1 && !evenWithOneDate) return;

            var activeDate = _activeDate.Value.Date;
            // Rows without a ValuesByDate are skipped, so their Value stays their only store.
            foreach (var item in Items)
            {
                if (item.ValuesByDate != null)
                {
                    var val = item.Value?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        item.ValuesByDate[activeDate] = val;
                    }
                    else
                    {
                        item.ValuesByDate.Remove(activeDate);
                    }
                }
            }
        }

        /// <summary>
        /// The order matters. Values must be saved before _activeDate changes, or the visible
        /// values would be stored under the new date. Callers pass saveCurrentFirst false when
        /// Value does not yet hold edits to keep.
        /// </summary>
        private void ApplyActiveDateToItems(DateTime targetDate, bool saveCurrentFirst = true)
        {
            if (saveCurrentFirst && _activeDate != null)
            {
                SaveCurrentActiveDateValues();
            }

            _activeDate = targetDate.Date;

            // The try/finally makes sure the guard is always reset, even if setting the picker
            // throws.
            _isSwitchingDate = true;
            try
            {
                if (ReportDatePicker.SelectedDate?.Date != _activeDate.Value)
                {
                    ReportDatePicker.SelectedDate = _activeDate.Value;
                }
            }
            finally
            {
                _isSwitchingDate = false;
            }

            var allDates = GetOrderedDetectedDates();
            // With one date or none, Value is left unchanged. With several, each row shows its
            // value for the target date or an empty cell. For example, {A: 5.1} switched to B
            // shows an empty cell.
            if (allDates.Count > 1)
            {
                foreach (var item in Items)
                {
                    if (item.ValuesByDate != null && item.ValuesByDate.TryGetValue(_activeDate.Value, out var val))
                    {
                        item.Value = val;
                    }
                    else
                    {
                        item.Value = string.Empty;
                    }
                }
            }

            UpdateDateNavigationUi();
            UpdateEmptyStateAndSummary();
        }

        /// <summary>
        /// The date buttons only appear when more than one date exists. If the active date is not
        /// in the list (index -1), both directions are disabled and the header shows the count
        /// instead of a position. For example, three dates with the second active gives "(2/3)"
        /// with both directions enabled.
        /// </summary>
        private void UpdateDateNavigationUi()
        {
            var allDates = GetOrderedDetectedDates();
            bool isMulti = allDates.Count > 1;

            var vis = isMulti ? Visibility.Visible : Visibility.Collapsed;
            PrevDateButton.Visibility = vis;
            NextDateButton.Visibility = vis;
            
            PrevDateInlineButton.Visibility = vis;
            NextDateInlineButton.Visibility = vis;

            if (isMulti && _activeDate.HasValue)
            {
                var active = _activeDate.Value.Date;
                var index = allDates.IndexOf(active);
                
                bool hasPrev = index > 0;
                bool hasNext = index >= 0 && index < allDates.Count - 1;

                PrevDateButton.IsEnabled = hasPrev;
                PrevDateInlineButton.IsEnabled = hasPrev;
                
                NextDateButton.IsEnabled = hasNext;
                NextDateInlineButton.IsEnabled = hasNext;

                var indexLabel = index >= 0 ? $" ({index + 1}/{allDates.Count})" : $" ({allDates.Count} Tage)";
                ReportDateHeaderText.Text = "Befund-Datum" + indexLabel;
                ValueColumnHeaderText.Text = $"Messwert ({active:dd.MM.yy})";
            }
            else
            {
                ReportDateHeaderText.Text = "Befund-Datum";
                ValueColumnHeaderText.Text = "Messwert";
            }
        }

        /// <summary>
        /// If the active date is not in the list, IndexOf gives -1 and the view jumps to the first
        /// date. At the first date it stays there.
        /// </summary>
        private void PrevDate_Click(object sender, RoutedEventArgs e)
        {
            var allDates = GetOrderedDetectedDates();
            if (allDates.Count <= 1) return;

            var active = (_activeDate ?? ReportDatePicker.SelectedDate ?? allDates[0]).Date;
            var index = allDates.IndexOf(active);
            int newIndex = index > 0 ? index - 1 : 0;

            ApplyActiveDateToItems(allDates[newIndex], saveCurrentFirst: true);
        }

        private void NextDate_Click(object sender, RoutedEventArgs e)
        {
            var allDates = GetOrderedDetectedDates();
            if (allDates.Count <= 1) return;

            var active = (_activeDate ?? ReportDatePicker.SelectedDate ?? allDates[0]).Date;
            var index = allDates.IndexOf(active);
            // From a date outside the list, or from the last one, this goes to the last date.
            int newIndex = index >= 0 && index < allDates.Count - 1 ? index + 1 : allDates.Count - 1;

            ApplyActiveDateToItems(allDates[newIndex], saveCurrentFirst: true);
        }

        /// <summary>
        /// Ignores changes made by code, changes before the window has loaded, and a cleared
        /// picker. With several dates, picking a day that is not in the list leaves every visible
        /// cell empty.
        /// </summary>
        private void ReportDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSwitchingDate || !IsLoaded || ReportDatePicker.SelectedDate == null) return;
            
            var selected = ReportDatePicker.SelectedDate.Value.Date;
            // Choosing the date that is already active would otherwise save and reload for
            // nothing.
            if (_activeDate.HasValue && _activeDate.Value.Date == selected)
                return;
            
            ApplyActiveDateToItems(selected, saveCurrentFirst: true);
        }

        /// <summary>
        /// Updates the empty-state panel, the all-dates checkbox and the summary line. The
        /// checkbox's visibility also decides ImportAllDates.
        /// </summary>
        private void UpdateEmptyStateAndSummary()
        {
            bool isEmpty = Items.Count == 0;
            EmptyScanStatePanel.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;

            var allDates = GetOrderedDetectedDates();

            if (allDates.Count > 1)
            {
                var dateStrings = string.Join(", ", allDates.Select(d => d.ToString("dd.MM.yy")));
                ImportAllDatesCheckBox.Content = $"Alle {allDates.Count} erkannten Befunddaten in eigene Datumsspalten importieren ({dateStrings})";
                ImportAllDatesCheckBox.Visibility = Visibility.Visible;
            }
            else
            {
                ImportAllDatesCheckBox.Visibility = Visibility.Collapsed;
            }

            UpdateDateNavigationUi();
            
            // The abnormal count covers all rows, while the visible count only covers rows with a
            // value on the active date.
            int abnormalCount = Items.Count(i => i.IsAbnormal);
            if (allDates.Count > 1 && _activeDate.HasValue)
            {
                int visibleValues = Items.Count(i => !string.IsNullOrWhiteSpace(i.Value));
                ScanSummaryText.Text = abnormalCount > 0
                    ? $"{Items.Count} Parameter über {allDates.Count} Tage erkannt · Ansicht {_activeDate.Value:dd.MM.yyyy}: {visibleValues} Werte ({abnormalCount} auffällig) · Mit ◀ ▶ Datum wechseln."
                    : $"{Items.Count} Parameter über {allDates.Count} Tage erkannt · Ansicht {_activeDate.Value:dd.MM.yyyy}: {visibleValues} Werte · Mit ◀ ▶ zwischen den Tagen wechseln.";
                return;
            }

            ScanSummaryText.Text = abnormalCount > 0
                ? $"{Items.Count} Laborwerte erkannt ({abnormalCount} auffällig in Gelb/Rot) · Vergleiche links mit dem Original rechts."
                : $"{Items.Count} Laborwerte automatisch erkannt · Vergleiche links die Werte direkt mit dem Original-Befund rechts.";
        }

        /// <summary>
        /// Shows the empty-preview panel when no page is loaded, otherwise the page count in
        /// singular or plural.
        /// </summary>
        private void UpdatePreviewHeader()
        {
            bool isEmpty = PagePreviews.Count == 0;
            EmptyPreviewStatePanel.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            
            PreviewPageCountText.Text = PagePreviews.Count switch
            {
                0 => "",
                1 => "(1 Seite)",
                _ => $"({PagePreviews.Count} Seiten)"
            };
        }

        private void PreviewScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePreviewContainerWidth();
        }

        /// <summary>
        /// Skips very narrow or not yet measured viewports. Otherwise the pages fill the viewport
        /// minus a margin, but never less than 260: a viewport of 800 gives 772, and one of 200
        /// gives 260.
        /// </summary>
        private void UpdatePreviewContainerWidth()
        {
            if (PreviewScrollViewer.ViewportWidth > 40)
            {
                // Volle Breite der Vorschau-Seiten einstellen
                PreviewPagesItemsControl.Width = Math.Max(260, PreviewScrollViewer.ViewportWidth - 28);
            }
        }

        /// <summary>
        /// The zoom is limited to 40 %–350 % and rounded to two decimals, so repeated steps of 0.2
        /// do not build up floating-point error. For example, 3.4 + 0.2 is clamped to 3.5 and shows
        /// "350 %".
        /// </summary>
        private void ApplyZoom(double newZoom)
        {
            _zoomFactor = Math.Round(Math.Clamp(newZoom, 0.4, 3.5), 2);
            PreviewScaleTransform.ScaleX = _zoomFactor;
            PreviewScaleTransform.ScaleY = _zoomFactor;
            ZoomPercentText.Text = $"{(int)Math.Round(_zoomFactor * 100)} %";
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(_zoomFactor + 0.2);
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(_zoomFactor - 0.2);
        private void ZoomReset_Click(object sender, RoutedEventArgs e) 
        {
            // The width is refreshed first so reset zooms from the current viewport size.
            UpdatePreviewContainerWidth();
            ApplyZoom(1.0);
        }

        /// <summary>
        /// Ctrl plus the mouse wheel zooms by a fixed 0.15 per event, whatever the wheel delta.
        /// Marking the event handled stops the ScrollViewer from scrolling at the same time.
        /// Without Ctrl the wheel scrolls as usual.
        /// </summary>
        private void PreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                double delta = e.Delta > 0 ? 0.15 : -0.15;
                ApplyZoom(_zoomFactor + delta);
            }
        }

        // Drag-to-Pan Funktionalität
        private void PreviewContentGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stores the start point and scroll offsets. Capturing the mouse keeps move events
            // coming while the cursor leaves the grid during a drag.
            _isPanning = true;
            _panStartPoint = e.GetPosition(PreviewScrollViewer);
            _panStartOffsetH = PreviewScrollViewer.HorizontalOffset;
            _panStartOffsetV = PreviewScrollViewer.VerticalOffset;
            PreviewContentGrid.Cursor = Cursors.ScrollAll;
            PreviewContentGrid.CaptureMouse();
            e.Handled = true;
        }

        private void PreviewContentGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Also stops if the button was released without an up event reaching the grid.
            if (!_isPanning || e.LeftButton != MouseButtonState.Pressed) return;

            Point currentPoint = e.GetPosition(PreviewScrollViewer);
            double deltaX = currentPoint.X - _panStartPoint.X;
            double deltaY = currentPoint.Y - _panStartPoint.Y;

            // Offsets are computed from the drag start, not step by step. Moving the mouse right
            // scrolls left, so the page follows the cursor.
            PreviewScrollViewer.ScrollToHorizontalOffset(_panStartOffsetH - deltaX);
            PreviewScrollViewer.ScrollToVerticalOffset(_panStartOffsetV - deltaY);
        }

        private void PreviewContentGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            StopPanning();
        }

        private void PreviewContentGrid_LostMouseCapture(object sender, MouseEventArgs e)
        {
            StopPanning();
        }

        /// <summary>
        /// Called from both button up and lost capture. The flag is cleared before releasing the
        /// capture, so the LostMouseCapture event that ReleaseMouseCapture raises finds nothing
        /// left to do.
        /// </summary>
        private void StopPanning()
        {
            if (!_isPanning) return;
            _isPanning = false;
            PreviewContentGrid.Cursor = Cursors.Hand;
            if (PreviewContentGrid.IsMouseCaptured)
            {
                PreviewContentGrid.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Any manual select-all or select-none returns the toggle button to its "abnormal only"
        /// state.
        /// </summary>
        private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
        {
            bool state = SelectAllCheckBox.IsChecked == true;
            foreach (var item in Items)
            {
                item.IsSelected = state;
            }
            SelectOnlyAbnormalButtonText.Text = "Nur Auffällige";
        }

        private void SelectOnlyAbnormal_Click(object sender, RoutedEventArgs e)
        {
            if (Items.Count == 0) return;

            var abnormalItems = Items.Where(i => i.IsAbnormal).ToList();
            if (abnormalItems.Count == 0)
            {
                AppDialog.Show(
                    "Alle erkannten Werte liegen im grünen Optimal- bzw. Normbereich.",
                    "Keine auffälligen Werte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // True when exactly the abnormal rows are selected. Then the button selects all rows
            // again; otherwise it selects only the abnormal ones. For example, with 2 of 10 rows
            // abnormal and only those 2 ticked, the next click ticks all 10.
            bool currentlyOnlyAbnormal = Items.All(i => i.IsAbnormal ? i.IsSelected : !i.IsSelected);

            if (currentlyOnlyAbnormal)
            {
                foreach (var item in Items)
                    item.IsSelected = true;
                    
                SelectAllCheckBox.IsChecked = true;
                SelectOnlyAbnormalButtonText.Text = "Nur Auffällige";
            }
            else
            {
                foreach (var item in Items)
                    item.IsSelected = item.IsAbnormal;
                    
                SelectAllCheckBox.IsChecked = false;
                SelectOnlyAbnormalButtonText.Text = "Alle auswählen";
            }
        }

        /// <summary>
        /// Offers two ways back. Yes restores the first scan result; No empties the list. Both
        /// replace the current rows, and unsaved edits are lost.
        /// </summary>
        private void ResetScan_Click(object sender, RoutedEventArgs e)
        {
            if (_initialItemsSnapshot.Count == 0 && Items.Count == 0)
                return;

            var result = AppDialog.Show(
                "Wie möchtest du das Kontrollfenster zurücksetzen?\n\n" +
                "• Ja (Ursprüngliches Scan-Ergebnis wiederherstellen): Manuelle Änderungen, Datum, Bezeichnung oder gelöschte Zeilen auf den Stand direkt nach dem Einlesen zurücksetzen\n" +
                "• Nein (Alle Zeilen leeren): Alle erkannten Parameter-Zeilen aus der Liste entfernen\n" +
                "• Abbrechen: Nichts ändern",
                "Befund-Vorschau zurücksetzen",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            // None covers the dialog being closed without choosing a button.
            if (result == MessageBoxResult.Cancel || result == MessageBoxResult.None) return;

            // The snapshot and initial dates are kept, so a later reset with Yes can still restore
            // the scan after the list was emptied.
            if (result == MessageBoxResult.No)
            {
                // Alle leeren (Option 2)
                Items.Clear();
                _detectedDates.Clear();
                SelectAllCheckBox.IsChecked = false;
                SelectOnlyAbnormalButtonText.Text = "Nur Auffällige";
                UpdateEmptyStateAndSummary();
                return;
            }

            // Ursprünglichen Snapshot wiederherstellen (Option 1 - Yes)
            _detectedDates.Clear();
            foreach (var d in _initialDetectedDates)
            {
                AddDetectedDatePreservingOrder(d);
            }

            Items.Clear();
            foreach (var item in _initialItemsSnapshot)
            {
                // Clones again, so edits after the reset do not reach the snapshot and a second
                // reset still restores the same state.
                var clone = item.Clone();
                Items.Add(clone);
                if (clone.ValuesByDate != null)
                {
                    foreach (var d in clone.ValuesByDate.Keys)
                    {
                        AddDetectedDatePreservingOrder(d);
                    }
                }
            }

            ReportLabelBox.Text = _initialSuggestedLabel;
            // The import options go back to all ticked.
            UpdateNormRangesCheckBox.IsChecked = true;
            SaveOriginalToDocumentsCheckBox.IsChecked = true;
            ImportAllDatesCheckBox.IsChecked = true;
            SelectAllCheckBox.IsChecked = true;
            SelectOnlyAbnormalButtonText.Text = "Nur Auffällige";

            var allDates = GetOrderedDetectedDates();
            // Goes back to the originally detected date if it is still one of the dates, otherwise
            // to the first date, otherwise to that original date anyway. For example, an original
            // date missing from [B, D] restores to B.
            var restoreDate = allDates.Contains(_initialDetectedDate.Date) ? _initialDetectedDate.Date : (allDates.Count > 0 ? allDates[0] : _initialDetectedDate.Date);
            // No save, because the rows were just replaced and the old visible values belong to
            // discarded rows.
            ApplyActiveDateToItems(restoreDate, saveCurrentFirst: false);
        }

        private void RemoveScannedRow_Click(object sender, RoutedEventArgs e)
        {
            // The row to remove is taken from the button's Tag, which the template binds to its
            // row.
            if (sender is FrameworkElement fe && fe.Tag is ScannedLabItem item)
            {
                Items.Remove(item);
                UpdateEmptyStateAndSummary();
            }
        }

        /// <summary>
        /// Legt eine manuelle, bisher leere Zeile an (z. B. wenn OCR einen Wert nicht erkennt).
        /// </summary>
        private void AddManualRow_Click(object sender, RoutedEventArgs e)
        {
            // The new row has no name, so GetSelectedItems skips it until a name and a value are
            // entered.
            var row = new ScannedLabItem
            {
                IsSelected = true,
                Category = "Allgemein",
                ParameterName = "",
                Value = "",
                Unit = "",
                SourceLine = "Manuell ergänzt"
            };
            Items.Add(row);
            UpdateEmptyStateAndSummary();
        }

        private async void AddMoreFiles_Click(object sender, RoutedEventArgs e)
        {
            // For a known patient with a database service, the patient's stored documents, newest
            // first, are offered before local files. Without a patient, the file dialog opens
            // directly.
            if (_patient != null && App.Services?.GetService(typeof(IDatabaseService)) is IDatabaseService dbService)
            {
                List<PatientNoteEntity> docs;
                try
                {
                    var notes = await dbService.GetNotesForPatientAsync(_patient.Id);
                    docs = notes
                        .Where(n => n.Kategorie == "Dokument" && !string.IsNullOrWhiteSpace(n.Inhalt))
                        .OrderByDescending(n => n.CreatedAt)
                        .ToList();
                }
                catch
                {
                    // If loading the documents fails, the picker still opens with an empty list,
                    // so local browsing stays possible.
                    docs = new List<PatientNoteEntity>();
                }

                var selDocWin = new SelectPatientDocumentWindow(docs)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                selDocWin.ConfigureForLabReportImport();

                if (selDocWin.ShowDialog() != true)
                    return;

                // A stored document is resolved and decrypted to a local file first. Choosing
                // local browse instead falls through to the file dialog below.
                if (!selDocWin.IsLocalBrowse && selDocWin.SelectedDocument != null)
                {
                    var storedUuid = await PatientsViewModel.ResolveAndDecryptPatientDocumentAsync(dbService, _patient, selDocWin.SelectedDocument);

                    // The returned value is used as a file path, and the scan only runs if that
                    // file exists.
                    if (string.IsNullOrWhiteSpace(storedUuid) || !File.Exists(storedUuid))
                    {
                        AppDialog.Show("Das ausgewählte Dokument konnte auf der Festplatte nicht gefunden werden.", "Dokument nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Added files never replace the mask. They are merged into the existing rows.
                    await RunScanWithProgressAsync(new[] { storedUuid }, isInitialScan: false);
                    return;
                }
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Weitere Befund-Datei (PDF oder Bild) auswählen",
                Filter = "Laborbefunde (PDF & Bilder)|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|PDF-Dateien (*.pdf)|*.pdf|Bilddateien (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
                Multiselect = true
            };

            // Several files can be picked. They are scanned together as one added scan.
            if (dlg.ShowDialog(this) != true) return;

            await RunScanWithProgressAsync(dlg.FileNames, isInitialScan: false);
        }

        private void ReportOcrIssue_Click(object sender, RoutedEventArgs e)
        {
            // The visible edits are stored first, so the feedback window sees the current values
            // for the active date.
            SaveCurrentActiveDateValues();

            // The window gets the page images, the original scan snapshot and the edited rows, so
            // it can compare them, along with the raw text and dates. It is modal to this window.
            var feedbackWin = new LabOcrFeedbackWindow(
                PagePreviews,
                _initialItemsSnapshot,
                Items,
                RawTextBox.Text,
                SelectedDate,
                GetOrderedDetectedDates(),
                _patient)
            {
                Owner = this
            };
            feedbackWin.ShowDialog();
        }

        private double _panStartOffsetH, _panStartOffsetV;
        private Point _panStartPoint;
        private bool _isPanning = false;
        
        /// <summary>
        /// The last Normal or Maximized state, used to bring the window back the way it was.
        /// </summary>
        private WindowState _lastNonMinimizedState = WindowState.Normal;

        /// <summary>
        /// Minimizing does not minimize the window: it puts the window back in its last state and
        /// hides it behind the main window's banner. Setting WindowState here raises StateChanged
        /// again with a non-minimized state, which only records that state.
        /// </summary>
        private void Window_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                // Wir stellen ihn sofort auf den letzten normalen Zustand (Normal/Maximized) zurück:
                WindowState = _lastNonMinimizedState;
                MinimizeToBackground();
            }
            else
            {
                _lastNonMinimizedState = WindowState;
            }
        }

        private void MinimizeToBackground_Click(object sender, RoutedEventArgs e)
        {
            MinimizeToBackground();
        }

        /// <summary>
        /// Hides the window and hands the current progress and row count to the banner. The
        /// banner's open and cancel actions call back into this window.
        /// </summary>
        public void MinimizeToBackground()
        {
            _isMinimizedToBackground = true;
            Hide();
            
            if (Application.Current?.MainWindow is MainWindow mainWin)
            {
                mainWin.ShowLabScanBanner(
                    PatientDisplayName,
                    _isScanning,
                    _lastScanPercent,
                    _lastScanStatusText,
                    Items.Count,
                    onOpen: () => RestoreFromBackground(),
                    onCancel: () => CancelFromBackground()
                );

                // Brings the main window forward, since the hidden window no longer holds focus.
                mainWin.Activate();
            }
        }

        /// <summary>
        /// Removes the banner and shows the window again, restoring its last state if it was left
        /// minimized.
        /// </summary>
        public void RestoreFromBackground()
        {
            _isMinimizedToBackground = false;
            (Application.Current?.MainWindow as MainWindow)?.HideLabScanBanner();
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = _lastNonMinimizedState;
            }
            Activate();
            Focus();
        }

        /// <summary>
        /// Closes without confirming. Close raises the Closed handler, which completes
        /// ShowAndWaitAsync with false.
        /// </summary>
        public void CancelFromBackground()
        {
            _isMinimizedToBackground = false;
            IsConfirmed = false;
            _scanCts?.Cancel();
            (Application.Current?.MainWindow as MainWindow)?.HideLabScanBanner();
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Same steps as a cancel from the banner. IsConfirmed is false before Close, so the
            // caller gets false.
            _isMinimizedToBackground = false;
            IsConfirmed = false;
            _scanCts?.Cancel();
            (Application.Current?.MainWindow as MainWindow)?.HideLabScanBanner();
            Close();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same filter the caller reads afterwards, so an empty choice is caught
            // before the window closes.
            var selected = GetSelectedItems();
            if (selected.Count == 0)
            {
                AppDialog.Show("Bitte wähle mindestens einen Parameter mit gültigem Namen und Messwert aus.",
                                "Keine Werte ausgewählt", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The scanner learns from the confirmed rows, together with the raw text they came
            // from, before the window closes.
            LabReportScannerService.LearnFromConfirmedItems(selected, RawTextBox.Text);

            _isMinimizedToBackground = false;
            (Application.Current?.MainWindow as MainWindow)?.HideLabScanBanner();

            // Must be set before Close, because the Closed handler passes IsConfirmed to the
            // waiting caller.
            IsConfirmed = true;
            Close();
        }
    }
}

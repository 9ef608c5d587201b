/*
 * Code-behind for an accounting page that shows four DataGrids, plus a converter that turns image
 * data URIs into bitmaps. On load the page runs the view model's load command, sizes itself to the
 * host window, sets practitioner column visibility and restores saved column widths and order. It
 * then hooks width and reorder events. Layout saves are debounced and also run on unload and
 * window close, writing one JSON file per grid under the user's AppData folder. A shared flag
 * stops the restore itself from triggering saves. Small handlers add mouse-wheel stepping through
 * closed ComboBoxes and dropping a receipt file onto the expense card.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Pages;
using System.Windows.Media.Imaging;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Views.Pages
{
    /// <summary>
    /// Accepts only strings starting with "data:image" and decodes everything after the first comma
    /// as Base64. For "data:image/png;base64,AAAA" the comma sits at index 21, so decoding starts
    /// at index 22. Any other input, or a decode failure swallowed by the empty catch, yields null.
    /// </summary>
    public class DataUriToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string dataUri && !string.IsNullOrWhiteSpace(dataUri) && dataUri.StartsWith("data:image"))
            {
                try
                {
                    var commaIndex = dataUri.IndexOf(',');
                    // IndexOf returns -1 when there is no comma, which also ends in null.
                    if (commaIndex > 0)
                    {
                        var base64 = dataUri.Substring(commaIndex + 1);
                        var bytes = System.Convert.FromBase64String(base64);
                        using var ms = new MemoryStream(bytes);
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad makes the bitmap read the whole stream during EndInit, so the
                        // MemoryStream can be disposed when the using scope ends.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        return bitmap;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// One-way converter; binding back to the source throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public partial class AccountingPage : Page, INavigableView<AccountingViewModel>
    {
        public AccountingViewModel ViewModel { get; }

        /// <summary>
        /// Debounce timer, created on the first change that schedules a save.
        /// </summary>
        private DispatcherTimer? _layoutSaveTimer;
        /// <summary>
        /// All layout JSON files live in this folder under the roaming AppData directory.
        /// </summary>
        private readonly string _layoutSettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        /// <summary>
        /// Loaded can fire again after navigating back, so grids already wired are remembered to
        /// avoid attaching handlers twice.
        /// </summary>
        private readonly HashSet<DataGrid> _hookedGrids = new HashSet<DataGrid>();
        /// <summary>
        /// True while a restore is in progress; ScheduleLayoutSave ignores changes while it is set.
        /// </summary>
        private bool _restoringLayout;

        /// <summary>
        /// DataContext is assigned before InitializeComponent, so bindings created from the XAML
        /// already resolve against the view model.
        /// </summary>
        public AccountingPage(AccountingViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = ViewModel;
            InitializeComponent();

            // Dynamische MaxHeight abhängig von der Fensterhöhe
            this.Loaded += (s, e) =>
            {
                // GetWindow returns null if the page is not yet hosted in a window; height
                // tracking is then skipped.
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    UpdateMaxHeight(window);
                    window.SizeChanged += (sw, se) => UpdateMaxHeight(window);
                }
                // The data load only runs if the command currently allows it.
                if (ViewModel.LoadDataCommand.CanExecute(null))
                    ViewModel.LoadDataCommand.Execute(null);
                
                // Sicherstellen dass die Spalte direkt initial richtig ist
                UpdatePractitionerColumnVisibility();
                
                // Restoring before hooking keeps the first pass of applied widths from immediately
                // scheduling a save.
                RestoreAllDataGridLayouts();
                HookLayoutEvents();

                // The scroll is queued at Background priority so the grid has generated its rows
                // before ScrollIntoView runs.
                if (ViewModel.SelectedOverdueInvoice != null)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        OverdueDataGrid?.ScrollIntoView(ViewModel.SelectedOverdueInvoice);
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            };

            // Keeps the view in sync with the view model: mode changes toggle the practitioner
            // columns, and a new overdue selection is scrolled into view.
            ViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(AccountingViewModel.IsUltraMode))
                {
                    UpdatePractitionerColumnVisibility();
                }
                else if (e.PropertyName == nameof(AccountingViewModel.SelectedOverdueInvoice))
                {
                    if (ViewModel.SelectedOverdueInvoice != null)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() => 
                        {
                            OverdueDataGrid?.ScrollIntoView(ViewModel.SelectedOverdueInvoice);
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
            };

            // Layout speichern wenn Seite entladen wird (z.B. Navigation weg)
            this.Unloaded += (s, e) => SaveAllDataGridLayouts();
        }

        private void UpdatePractitionerColumnVisibility()
        {
            // The practitioner columns show if either the session or the view model is in ultra
            // mode.
            var vis = AppSession.IsUltra || ViewModel.IsUltraMode ? Visibility.Visible : Visibility.Collapsed;
            if (ColInvoicePractitioner != null) ColInvoicePractitioner.Visibility = vis;
            if (ColOverduePractitioner != null) ColOverduePractitioner.Visibility = vis;
        }

        private void UpdateMaxHeight(Window window)
        {
            // Reserves 120 px for surrounding chrome with a floor of 400. A 900 px window gives
            // 780; a 450 px window gives 330, raised to 400.
            var fixedOffset = 120;
            var available = window.ActualHeight - fixedOffset;
            if (available < 400) available = 400;
            this.MaxHeight = available;
        }

        // ═══════════════════════════════════════════════════
        //  DataGrid Layout: Spaltenbreiten + Reihenfolge
        // ═══════════════════════════════════════════════════

        private (DataGrid?, string)[] GetDataGrids() => new[]
        {
            (InvoicesDataGrid,   "datagrid_invoices.json"),
            (OverdueDataGrid,    "datagrid_overdue.json"),
            (ExpensesDataGrid,   "datagrid_expenses.json"),
            (RecurringDataGrid,  "datagrid_recurring.json"),
        };

        private void HookLayoutEvents()
        {
            // ActualWidth has no change event, so a property descriptor is used to observe it on
            // each column.
            var widthProp = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));

            foreach (var (grid, _) in GetDataGrids())
            {
                // HashSet.Add returns false for a grid that is already hooked, so it is skipped.
                if (grid == null || !_hookedGrids.Add(grid)) continue;
                grid.ColumnReordered += (s, e) => ScheduleLayoutSave();
                foreach (var col in grid.Columns)
                    widthProp?.AddValueChanged(col, (s, e) => ScheduleLayoutSave());
            }

            // Save on window close
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Removing first guarantees a single subscription however often Loaded runs.
                window.Closing -= Window_ClosingSaveLayout; // avoid duplicate hooks
                window.Closing += Window_ClosingSaveLayout;
            }
        }

        private void Window_ClosingSaveLayout(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveAllDataGridLayouts();
        }

        /// <summary>
        /// Each call restarts a 700 ms timer, so a drag that fires many width changes produces one
        /// save 700 ms after the last change.
        /// </summary>
        private void ScheduleLayoutSave()
        {
            if (_restoringLayout) return;
            if (_layoutSaveTimer == null)
            {
                _layoutSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _layoutSaveTimer.Tick += (s, e) => { _layoutSaveTimer.Stop(); SaveAllDataGridLayouts(); };
            }
            _layoutSaveTimer.Stop();
            _layoutSaveTimer.Start();
        }

        private void SaveAllDataGridLayouts()
        {
            foreach (var (grid, fileName) in GetDataGrids())
                SaveDataGridLayout(grid, fileName);
        }

        /// <summary>
        /// The flag is cleared at ContextIdle priority, after pending layout passes have applied
        /// the restored widths, so those resulting ActualWidth changes are not saved back.
        /// </summary>
        private void RestoreAllDataGridLayouts()
        {
            _restoringLayout = true;
            try { foreach (var (grid, fileName) in GetDataGrids()) RestoreDataGridLayout(grid, fileName); }
            finally { this.Dispatcher.BeginInvoke(new Action(() => _restoringLayout = false), System.Windows.Threading.DispatcherPriority.ContextIdle); }
        }

        private void SaveDataGridLayout(DataGrid? dataGrid, string fileName)
        {
            // A grid narrower than 50 px is treated as not laid out yet and is not saved, so the
            // existing file is not overwritten with zero widths.
            if (dataGrid == null || dataGrid.ActualWidth < 50) return;
            try
            {
                Directory.CreateDirectory(_layoutSettingsDir);
                var filePath = Path.Combine(_layoutSettingsDir, fileName);

                // Widths from the previous file, keyed by column index, are the fallback for
                // columns whose current ActualWidth is below 1, such as a collapsed practitioner
                // column.
                var oldWidths = new Dictionary<int, double>();
                if (System.IO.File.Exists(filePath))
                {
                    try
                    {
                        var oldJson = System.IO.File.ReadAllText(filePath);
                        var oldList = JsonSerializer.Deserialize<List<JsonElement>>(oldJson);
                        if (oldList != null)
                        {
                            foreach (var el in oldList)
                            {
                                if (el.TryGetProperty("Index", out var idxProp) && el.TryGetProperty("Width", out var wProp))
                                {
                                    oldWidths[idxProp.GetInt32()] = wProp.GetDouble();
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Width is the current width raised to MinWidth, or 1 if none is set. Otherwise it
                // is the old saved width treated the same way, or else 0. ActualWidth 80 with
                // MinWidth 100 stores 100; ActualWidth 0 with an old 150 stores 150.
                var layout = dataGrid.Columns.Select((c, i) => new
                {
                    Index = i,
                    Header = c.Header?.ToString(),
                    Width = c.ActualWidth >= 1 ? Math.Max(c.ActualWidth, c.MinWidth > 0 ? c.MinWidth : 1) :
                            (oldWidths.TryGetValue(i, out var oldW) && oldW >= 1 ? Math.Max(oldW, c.MinWidth > 0 ? c.MinWidth : 1) : 0),
                    DisplayIndex = c.DisplayIndex,
                }).ToList();
                // Writes a JSON array of objects with Index, Header, Width and DisplayIndex.
                System.IO.File.WriteAllText(filePath, JsonSerializer.Serialize(layout));
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Reads back the file written by SaveDataGridLayout. Widths are applied in a first pass,
        /// then display order in a second. Any exception ends the restore for this grid, leaving
        /// widths already set in place.
        /// </summary>
        private void RestoreDataGridLayout(DataGrid? dataGrid, string fileName)
        {
            if (dataGrid == null) return;
            var filePath = Path.Combine(_layoutSettingsDir, fileName);
            if (!System.IO.File.Exists(filePath)) return;

            try
            {
                var json = System.IO.File.ReadAllText(filePath);
                var layout = JsonSerializer.Deserialize<List<JsonElement>>(json);
                if (layout == null) return;

                var entries = new List<(DataGridColumn col, int displayIdx)>();

                // First pass: Widths
                int originalIndex = 0;
                foreach (var item in layout)
                {
                    string? header = item.TryGetProperty("Header", out var hProp) && hProp.ValueKind == JsonValueKind.String ? hProp.GetString() : null;
                    // Width and DisplayIndex are required; GetProperty throws if either is
                    // missing, which aborts through the outer catch.
                    double width = item.GetProperty("Width").GetDouble();
                    int displayIndex = item.GetProperty("DisplayIndex").GetInt32();
                    // Entries without Index fall back to their position in the array.
                    int colFromIndex = item.TryGetProperty("Index", out var indProp) ? indProp.GetInt32() : originalIndex;
                    originalIndex++;

                    DataGridColumn? col = null;
                    if (colFromIndex >= 0 && colFromIndex < dataGrid.Columns.Count)
                    {
                        // The column at the saved index is used only if its header text still
                        // matches. Otherwise the first column with the same header is taken, and a
                        // null header is never searched for.
                        if (dataGrid.Columns[colFromIndex].Header?.ToString() == header)
                        {
                            col = dataGrid.Columns[colFromIndex];
                        }
                    }
                    if (col == null)
                    {
                        col = dataGrid.Columns.FirstOrDefault(c => header != null && c.Header?.ToString() == header);
                    }

                    if (col != null)
                    {
                        // A saved width below 1 leaves the column's declared width untouched.
                        if (width >= 1)
                        {
                            col.Width = new DataGridLength(Math.Max(width, col.MinWidth > 0 ? col.MinWidth : 1), DataGridLengthUnitType.Pixel);
                        }
                        entries.Add((col, displayIndex));
                    }
                }

                // Second pass: Order
                foreach (var (col, displayIdx) in entries.OrderBy(r => r.displayIdx))
                {
                    // Out-of-range indices, for example from a file saved when the grid had more
                    // columns, are skipped.
                    if (displayIdx >= 0 && displayIdx < dataGrid.Columns.Count)
                        col.DisplayIndex = displayIdx;
                }
            }
            catch { /* non-fatal */ }
        }

        // ═══════════════════════════════════════════════════
        //  ComboBox: Mausrad-Navigation (nur wenn zugeklappt)
        // ═══════════════════════════════════════════════════

        private void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling down selects the next item and up the previous, stopping at either end.
            // The event is marked handled even at the ends, so the wheel never scrolls the page
            // while over a closed ComboBox.
            if (sender is ComboBox cb && !cb.IsDropDownOpen)
            {
                if (e.Delta < 0 && cb.SelectedIndex < cb.Items.Count - 1)
                    cb.SelectedIndex++;
                else if (e.Delta > 0 && cb.SelectedIndex > 0)
                    cb.SelectedIndex--;
                e.Handled = true;
            }
        }

        // ═══════════════════════════════════════════════════
        //  Expense Card: Drag & Drop direkt auf die Card
        // ═══════════════════════════════════════════════════

        private void ExpenseCard_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor; anything else is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Only the first dropped file is passed to the view model; any others are ignored.
        /// </summary>
        private void ExpenseCard_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    ViewModel.HandleDroppedReceiptFile(files[0]);
                    e.Handled = true;
                }
            }
        }
    }
}

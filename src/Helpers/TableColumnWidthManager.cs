/*
 * Remembers DataGrid column widths and single custom column widths across restarts in one JSON
 * file under the user's application-data folder. RegisterGlobalHandlers adds class handlers for
 * every DataGrid's Loaded event and every column header thumb's DragCompleted. On a grid's first
 * load its star-sized column indices are recorded, minimum widths are raised, and saved widths are
 * applied once layout has run. After each header drag all column widths are read back, normalized
 * and stored under a key built from the hosting page, control or window and the grid's name or
 * headers. The store is loaded lazily into a cache guarded by SyncRoot and rewritten in full after
 * every change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Globaler, persistenter Manager für DataGrid-Spalten und benutzerdefinierte Tabellen.
/// Spaltenbreiten und benutzerdefinierte Tabellen bleiben entsprechend app-weit bzw. pro DataGrid über Neustarts hinweg erhalten.
/// </summary>
public static class TableColumnWidthManager
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Indices of the columns that were star-sized at the grid's first Loaded; they stay star-sized
    /// when widths are saved or restored, even if their Width later stops being star.
    /// </summary>
    private static readonly DependencyProperty OriginalStarIndicesProperty =
        DependencyProperty.RegisterAttached("OriginalStarIndices", typeof(HashSet<int>), typeof(TableColumnWidthManager), new PropertyMetadata(null));
    /// <summary>
    /// Set once saved widths have been scheduled for a grid, so reloading the same grid instance,
    /// e.g. on page switches, does not apply them again.
    /// </summary>
    private static readonly DependencyProperty IsHookedProperty =
        DependencyProperty.RegisterAttached("IsHooked", typeof(bool), typeof(TableColumnWidthManager), new PropertyMetadata(false));

    /// <summary>
    /// Null until EnsureLoaded first runs; after that the file is not read again in this process.
    /// </summary>
    private static TableColumnWidthStoreData? _cache;
    private static bool _isInitialized;

    /// <summary>
    /// Creates the folder if needed, so reads and writes can assume it exists.
    /// </summary>
    private static string GetStoragePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var folder = Path.Combine(appData, "PraxismanagerV2");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "table_column_widths.json");
    }

    /// <summary>
    /// Returns the cache, reading the file on first use. Missing, unreadable or invalid files yield
    /// an empty store, and dictionaries deserialized as null are replaced, so callers can index
    /// them without checks.
    /// </summary>
    private static TableColumnWidthStoreData EnsureLoaded()
    {
        lock (SyncRoot)
        {
            if (_cache is not null)
                return _cache;

            try
            {
                var path = GetStoragePath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    _cache = JsonSerializer.Deserialize<TableColumnWidthStoreData>(json) ?? new TableColumnWidthStoreData();
                }
            }
            catch
            {
                // Bei beschädigter Datei ein sauberes leeres Objekt nutzen
            }

            _cache ??= new TableColumnWidthStoreData();
            _cache.DataGrids ??= new Dictionary<string, List<SavedColumnWidthEntry>>(StringComparer.OrdinalIgnoreCase);
            _cache.CustomColumns ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            return _cache;
        }
    }

    /// <summary>
    /// Serializes the whole cache and overwrites the file. I/O failures are swallowed, so a failed
    /// write loses only persistence, not the in-memory widths. Holding the lock keeps the written
    /// snapshot consistent with concurrent edits.
    /// </summary>
    private static void SaveStore()
    {
        lock (SyncRoot)
        {
            if (_cache is null)
                return;

            try
            {
                var path = GetStoragePath();
                var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch
            {
                // Ignorieren; UI-Arbeit nicht deshalb blockieren
            }
        }
    }

    /// <summary>
    /// Idempotent; grids loaded before the first call are not handled. handledEventsToo ensures the
    /// drag end is seen even when the header marks it handled.
    /// </summary>
    public static void RegisterGlobalHandlers()
    {
        if (_isInitialized)
            return;

        _isInitialized = true;

        // DataGrid beim Laden der View (insbesondere Wechsel zwischen Pages) informieren.
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnDataGridLoaded));
        // DragCompleted auf dem Header-Thumb (robuster als ColumnHeader.DragCompleted).
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), Thumb.DragCompletedEvent,
            new DragCompletedEventHandler(OnColumnHeaderThumbDragCompleted), handledEventsToo: true);
    }

    /// <summary>
    /// Returns the stored width only if it is a number within minWidth and 1200; otherwise the
    /// default, raised to minWidth. With minWidth 60, a stored 40 is ignored, and a default of 30
    /// returns 60.
    /// </summary>
    public static double GetCustomColumnWidth(string key, double defaultWidth, double minWidth = 60d)
    {
        var store = EnsureLoaded();
        lock (SyncRoot)
        {
            if (store.CustomColumns.TryGetValue(key, out var width) && !double.IsNaN(width) && width >= minWidth && width <= 1200)
                return width;
        }

        return Math.Max(minWidth, defaultWidth);
    }

    public static void SetCustomColumnWidth(string key, double width, double minWidth = 60d)
    {
        if (double.IsNaN(width) || double.IsInfinity(width))
            return;

        // Rounded to 0.1 and clamped: 1234.56 stores 1200, and 45.04 stores 60 with the default
        // minimum. Each call writes the file.
        var normalized = Math.Clamp(Math.Round(width, 1), minWidth, 1200);
        var store = EnsureLoaded();
        lock (SyncRoot)
        {
            store.CustomColumns[key] = normalized;
        }

        SaveStore();
    }

    /// <summary>
    /// Grids without columns at load time are skipped entirely, including the star tracking.
    /// </summary>
    private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid dg)
            return;

        // Nur gültige Grids (mit Spalten) verarbeiten
        if (dg.Columns is null || dg.Columns.Count == 0)
            return;

        dg.CanUserResizeColumns = true;

        // Original-Star-Index-Tracking setzen, falls noch nicht vorhanden
        var originalStarIndices = dg.GetValue(OriginalStarIndicesProperty) as HashSet<int>;
        // Runs only on a grid instance's first Loaded. Star columns get a minimum of at least 60.
        // Narrow fixed columns (absolute, 64 px or less) get at least their own width or 28, e.g.
        // a 20 px column gets 28 and a 40 px one 40. All others get at least 50.
        if (originalStarIndices == null)
        {
            originalStarIndices = new HashSet<int>();
            for (int i = 0; i < dg.Columns.Count; i++)
            {
                var col = dg.Columns[i];
                if (col.Width.IsStar)
                {
                    originalStarIndices.Add(i);
                    if (col.MinWidth < 60) { col.MinWidth = 60; }
                }
                else
                {
                    // Hairline-Spalten (Drag-Handle, Zeilen-Selektor etc.) nicht auf 50 anheben
                    if (col.Width.IsAbsolute && col.Width.Value <= 64)
                    {
                        if (col.MinWidth < 28) { col.MinWidth = Math.Max(28, col.Width.Value); }
                    }
                    else
                    {
                        if (col.MinWidth < 50) { col.MinWidth = 50; }
                    }
                }
            }
            dg.SetValue(OriginalStarIndicesProperty, originalStarIndices);
        }

        // Falls dieses Grid länger lebt, nur einmal verdrahten
        if ((bool)dg.GetValue(IsHookedProperty))
            return;

        // Set before the deferred apply, so another Loaded arriving before it runs does not queue
        // a second one.
        dg.SetValue(IsHookedProperty, true);

        // Gespeicherte Breiten anwenden, sobald das Layout stabil ist
        dg.Dispatcher.BeginInvoke(new Action(() => { ApplySavedWidthsToDataGrid(dg); }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Restores saved widths only when an entry exists for the key and holds exactly as many
    /// entries as the grid has columns, so adding or removing a column discards the saved layout.
    /// Entries that are null, non-positive or NaN leave their column unchanged.
    /// </summary>
    private static void ApplySavedWidthsToDataGrid(DataGrid dg)
    {
        if (dg.Columns is null || dg.Columns.Count == 0)
            return;

        var key = BuildDataGridKey(dg);
        if (string.IsNullOrWhiteSpace(key))
            return;

        List<SavedColumnWidthEntry>? saved;
        var store = EnsureLoaded();
        lock (SyncRoot)
        {
            if (!store.DataGrids.TryGetValue(key, out saved))
                return;

            if (saved is null || saved.Count != dg.Columns.Count)
                return;
        }

        var originalStarIndices = dg.GetValue(OriginalStarIndicesProperty) as HashSet<int> ?? new HashSet<int>();
        bool hasStarColumns = originalStarIndices.Count > 0 || saved.Any(s => s!.IsStar);

        for (var i = 0; i < dg.Columns.Count; i++)
        {
            var col = dg.Columns[i];
            var entry = saved[i];
            if (entry is null || entry.Value <= 0 || double.IsNaN(entry.Value))
                continue;

            // Untergrenze: MinWidth der Spalte (ohne MinWidth 50), mindestens jedoch 28
            double chosenMin = col.MinWidth > 0 ? col.MinWidth : 50;
            // The floor is the column's MinWidth, or 50 if it has none, and never below 28. A star
            // entry's pixel value becomes its star weight: a saved 250 restores as 250*, keeping
            // the saved proportions among star columns.
            var width = Math.Max(Math.Max(28, chosenMin), entry.Value);
            if (entry.IsStar || originalStarIndices.Contains(i))
            {
                col.Width = new DataGridLength(width, DataGridLengthUnitType.Star);
            }
            else
            {
                col.Width = new DataGridLength(width, DataGridLengthUnitType.Pixel);
            }
        }

        // Falls keine Star-Spalten mehr existieren, muss eine Absorber-Spalte erzeugt werden, sonst gibt's optischen Leerstand.
        if (hasStarColumns && !dg.Columns.Any(c => c.Visibility == Visibility.Visible && c.Width.IsStar))
        {
            // Picks the original star column the set enumerates last, or the last column when none
            // were recorded. It becomes star-sized with its current width (or 200 if not yet
            // measured), at least 80, so it fills the leftover space.
            var absorberIndex = originalStarIndices.Count > 0 ? originalStarIndices.Last() : dg.Columns.Count - 1;
            if (absorberIndex >= 0 && absorberIndex < dg.Columns.Count)
            {
                var absorber = dg.Columns[absorberIndex];
                var absorberWidth = Math.Max(80, absorber.ActualWidth > 0 ? absorber.ActualWidth : 200);
                absorber.Width = new DataGridLength(absorberWidth, DataGridLengthUnitType.Star);
            }
        }
    }

    /// <summary>
    /// After any header resize, snapshots every column rather than only the dragged one, and saves
    /// the full list.
    /// </summary>
    private static void OnColumnHeaderThumbDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (sender is not DataGridColumnHeader header)
            return;

        var dg = FindAncestor<DataGrid>(header);
        if (dg is null || dg.Columns is null || dg.Columns.Count == 0)
            return;

        // Minimierte / nicht sichtbare Fenster: ActualWidth fällt dann auf kleine Werte zurück und überschreibt die gemerkten Spaltenbreiten.
        if (dg.ActualWidth < 150)
            return;

        var originalStarIndices = dg.GetValue(OriginalStarIndicesProperty) as HashSet<int> ?? new HashSet<int>();
        var entries = new List<SavedColumnWidthEntry>(dg.Columns.Count);
        for (var i = 0; i < dg.Columns.Count; i++)
        {
            var col = dg.Columns[i];
            // Same floor as when restoring. Columns without an ActualWidth, e.g. collapsed ones,
            // fall back to their absolute width or 100.
            double minEffective = Math.Max(28, col.MinWidth > 0 ? col.MinWidth : 50);
            var actualWidth = col.ActualWidth > 0 ? col.ActualWidth : (col.Width.IsAbsolute ? col.Width.Value : 100.0);
            var normalizedWidth = Math.Max(minEffective, Math.Round(actualWidth, 1));

            // Star columns are rewritten with their measured pixel width as weight: star columns
            // of 300, 200 and 100 px become 300*, 200* and 100*. This keeps their current
            // proportions and matches what is stored.
            bool isStar = originalStarIndices.Contains(i) || col.Width.IsStar;
            if (isStar)
            {
                col.Width = new DataGridLength(normalizedWidth, DataGridLengthUnitType.Star);
            }
            else
            {
                col.Width = new DataGridLength(normalizedWidth, DataGridLengthUnitType.Pixel);
            }
            entries.Add(new SavedColumnWidthEntry { Value = normalizedWidth, IsStar = isStar });
        }

        var key = BuildDataGridKey(dg);
        if (string.IsNullOrWhiteSpace(key))
            return;

        var store = EnsureLoaded();
        lock (SyncRoot)
        {
            store.DataGrids[key] = entries;
        }

        SaveStore();
    }

    /// <summary>
    /// The key is "&lt;scope&gt;::&lt;grid part&gt;", with scope the type name of the nearest Page,
    /// of a UserControl from the PraxismanagerV2 namespace, or of a Window, else "Global". An
    /// unnamed grid with headers "Name" and "Datum" inside LogPage gives "LogPage::0:Name|1:Datum",
    /// so renaming a header or reordering columns yields a new key.
    /// </summary>
    private static string BuildDataGridKey(DataGrid dg)
    {
        // 1) Seiten-/View-Scope ermitteln, damit z.B. "PatientListPage::ListGrid" nie mit "LogPage::ListGrid" kollidiert
        string scope = "Global";
        for (DependencyObject? parent = dg; parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is Page page)
            {
                scope = page.GetType().Name;
                break;
            }
            if (parent is UserControl uc && uc.GetType().Namespace?.StartsWith("PraxismanagerV2", StringComparison.Ordinal) is true)
            {
                scope = uc.GetType().Name;
                break;
            }
            if (parent is Window window)
            {
                scope = window.GetType().Name;
                break;
            }
        }

        // 2) Grid-Identität innerhalb der Page (Name ist best, sonst Header-Folge)
        var gridPart = !string.IsNullOrWhiteSpace(dg.Name)
            ? dg.Name!
            : string.Join("|", dg.Columns.Select((c, idx) => $"{idx}:{c.Header?.ToString() ?? ""}"));

        return $"{scope}::{gridPart}";
    }

    /// <summary>
    /// Visual-tree search that includes the start element; returns null if no T is found.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
                return match;
            current = VisualTreeHelper.GetParent(current);
        }

        return default;
    }
}

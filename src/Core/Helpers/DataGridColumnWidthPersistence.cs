/*
 * Persists user-resized DataGrid column widths per grid key in one JSON file under local
 * application data. Attach restores the widths at once and again on each Loaded event. After every
 * thumb drag inside the grid it queues a save at background priority. Restore and save share a
 * lazily loaded, case-insensitive dictionary guarded by SyncRoot. EnsureLoaded must run under that
 * lock before the cache is touched, and each save rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace PraxismanagerV2.Core.Helpers;

public sealed class SavedColumnWidthEntry
{
    public double Value { get; set; }
    public string UnitType { get; set; } = "Pixel";
}

public static class DataGridColumnWidthPersistence
{
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Maps a grid key to one entry per column, in column order; stays null until EnsureLoaded
    /// runs.
    /// </summary>
    private static Dictionary<string, List<SavedColumnWidthEntry>>? _cache;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PraxismanagerV2",
        "datagrid_column_widths.json");

    public static void Attach(DataGrid grid, string gridKey)
    {
        if (grid == null || string.IsNullOrWhiteSpace(gridKey)) return;

        RestoreColumnWidths(grid, gridKey);
        grid.Loaded += (_, _) => RestoreColumnWidths(grid, gridKey);
        // Registered with handledEventsToo, so any Thumb drag inside the grid queues a save even
        // when the event was already marked handled.
        grid.AddHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) =>
                grid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => SaveColumnWidths(grid, gridKey)))),
            true);
    }

    public static void RestoreColumnWidths(DataGrid grid, string gridKey)
    {
        try
        {
            if (grid.Columns == null || grid.Columns.Count == 0) return;

            List<SavedColumnWidthEntry>? saved;
            lock (SyncRoot)
            {
                EnsureLoaded();
                if (_cache == null || !_cache.TryGetValue(gridKey, out saved) || saved == null) return;
            }

            // Widths are matched by index, so any change in column count ignores the saved layout;
            // for example, 5 saved entries for 6 columns changes nothing.
            if (saved.Count != grid.Columns.Count) return;

            for (int i = 0; i < grid.Columns.Count; i++)
            {
                var column = grid.Columns[i];
                if (!column.CanUserResize) continue;

                var entry = saved[i];
                // Non-positive, NaN or infinite saved values leave the column at its current
                // width.
                if (entry == null || double.IsNaN(entry.Value) || double.IsInfinity(entry.Value) || entry.Value <= 0) continue;

                // Unknown unit names fall back to Pixel.
                var unitType = entry.UnitType switch
                {
                    "Star" => DataGridLengthUnitType.Star,
                    "Auto" => DataGridLengthUnitType.Auto,
                    "SizeToCells" => DataGridLengthUnitType.SizeToCells,
                    "SizeToHeader" => DataGridLengthUnitType.SizeToHeader,
                    _ => DataGridLengthUnitType.Pixel
                };

                var width = entry.Value;
                // A Pixel width below MinWidth becomes the current absolute width if that meets
                // MinWidth, else MinWidth itself: saved 20, MinWidth 50 and current 120 px gives
                // 120, while a current Star width gives 50.
                if (unitType == DataGridLengthUnitType.Pixel && column.MinWidth > 0 && width < column.MinWidth)
                {
                    width = column.Width.IsAbsolute && column.Width.Value >= column.MinWidth
                        ? column.Width.Value
                        : column.MinWidth;
                }

                column.Width = new DataGridLength(width, unitType);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every column is saved, resizable or not, so the entry count matches what RestoreColumnWidths
    /// compares against.
    /// </summary>
    public static void SaveColumnWidths(DataGrid grid, string gridKey)
    {
        try
        {
            if (grid.Columns == null || grid.Columns.Count == 0) return;

            var entries = new List<SavedColumnWidthEntry>(grid.Columns.Count);
            foreach (var column in grid.Columns)
            {
                double value = column.Width.Value;
                string unitType = column.Width.UnitType.ToString();
                // Unusable values are replaced by ActualWidth, or by 100 if that is not positive,
                // and stored as Pixel.
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                {
                    value = column.ActualWidth > 0 ? column.ActualWidth : 100;
                    unitType = "Pixel";
                }
                if (unitType == "Pixel" && column.MinWidth > 0 && value < column.MinWidth)
                {
                    value = column.MinWidth;
                }
                // Rounded to four decimals, so 123.456789 becomes 123.4568.
                entries.Add(new SavedColumnWidthEntry { Value = Math.Round(value, 4), UnitType = unitType });
            }

            lock (SyncRoot)
            {
                EnsureLoaded();
                _cache![gridKey] = entries;
                SaveToDisk();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads the file at most once, because _cache is assigned before reading and never set back to
    /// null; a missing, unreadable or malformed file leaves an empty cache.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_cache != null) return;

        _cache = new Dictionary<string, List<SavedColumnWidthEntry>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = FilePath;
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, List<SavedColumnWidthEntry>>>(File.ReadAllText(path));
                if (loaded != null)
                {
                    // Rewrapped so key lookups ignore case, like a fresh cache.
                    _cache = new Dictionary<string, List<SavedColumnWidthEntry>>(loaded, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch
        {
            _cache = new Dictionary<string, List<SavedColumnWidthEntry>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs under SyncRoot from SaveColumnWidths and creates the folder if needed. Write errors are
    /// swallowed, so the file may lag behind the in-memory cache.
    /// </summary>
    private static void SaveToDisk()
    {
        try
        {
            var path = FilePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }
}

/*
 * Builds and caches the document color categories: six built-in presets whose label and color can
 * be overridden, followed by user-defined extras, each carrying frozen WPF brushes for dot, tint
 * and border. GetCategories fills the cache lazily from the settings JSON in the roaming
 * application data folder. ReloadFromSettings can instead fill it straight from a settings object,
 * and both paths end in ApplyCustomLabelsInternal. SaveCategories normalizes a new list, writes it
 * into the settings file and refreshes the cache, and SaveCustomLabels feeds it from the current
 * cache. MergeCategories combines a local and a cloud list without touching the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Media;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers;

public static class DocumentColorCategoryHelper
{
    /// <summary>
    /// Serializes access to _cachedCategories and _loadFailed; ApplyCustomLabelsInternal and
    /// ReloadFromDiskInternal are only called while it is held.
    /// </summary>
    private static readonly object SyncLock = new();

    /// <summary>
    /// Selectable colors as hex string plus display name; no member of this class reads it.
    /// </summary>
    public static readonly (string Hex, string Name)[] Palette =
    {
        ("#B4694E", "Terrakotta"),
        ("#EF4444", "Rot"),
        ("#F97316", "Orange"),
        ("#EAB308", "Goldgelb"),
        ("#22C55E", "Grün"),
        ("#14B8A6", "Türkis"),
        ("#0EA5E9", "Himmelblau"),
        ("#3B82F6", "Blau"),
        ("#6366F1", "Indigo"),
        ("#A855F7", "Violett"),
        ("#EC4899", "Pink"),
        ("#64748B", "Schiefergrau"),
    };

    /// <summary>
    /// Each preset has a stable key, a label used when no override exists, and a default color.
    /// Their order fixes the order of the leading entries in every list built here.
    /// </summary>
    private static readonly (string Key, string DefaultLabel, string Hex)[] BuiltInPresets =
    {
        ("stuhl", "Stuhl / Darm", "#B4694E"),
        ("hst", "HST / Hormone", "#EC4899"),
        ("blut", "Blut / Labor", "#EF4444"),
        ("befund", "Arztbrief / Befund", "#3B82F6"),
        ("rezept", "Rezept / Plan", "#22C55E"),
        ("wichtig", "Sonstiges / Wichtig", "#A855F7"),
    };

    /// <summary>
    /// Case-insensitive lookup of the preset keys, used by IsBuiltInKey.
    /// </summary>
    private static readonly HashSet<string> BuiltInKeySet = new(
        BuiltInPresets.Select(p => p.Key), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Slate gray at 45% opacity, which gives alpha round(0.45 × 255) = 115. It is built and frozen
    /// once, and the same instance is returned every time.
    /// </summary>
    private static readonly SolidColorBrush NeutralDotBrush = CreateFrozenBrush("#94A3B8", 0.45);

    public static SolidColorBrush GetNeutralDotBrush() => NeutralDotBrush;

    /// <summary>
    /// Surrounding whitespace and case are ignored, so " BLUT " counts as built-in.
    /// </summary>
    public static bool IsBuiltInKey(string? key)
        => !string.IsNullOrWhiteSpace(key) && BuiltInKeySet.Contains(key.Trim());

    public static string GetDefaultBuiltInLabel(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "Kategorie";
        // For an unknown key, FirstOrDefault yields a default tuple whose DefaultLabel is null,
        // and the next line turns that into the generic "Kategorie".
        var match = BuiltInPresets.FirstOrDefault(p =>
            string.Equals(p.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrEmpty(match.DefaultLabel) ? "Kategorie" : match.DefaultLabel;
    }

    /// <summary>
    /// Adds a missing '#' and lets WPF's ColorConverter decide validity; a valid value comes back
    /// uppercased, e.g. "a855f7" becomes "#A855F7". For blank or unparsable input the fallback is
    /// returned as passed, neither parsed nor uppercased.
    /// </summary>
    public static string NormalizeHex(string? hex, string fallback = "#14B8A6")
    {
        if (!string.IsNullOrWhiteSpace(hex))
        {
            var norm = hex.Trim();
            if (!norm.StartsWith('#'))
                norm = "#" + norm;
            try
            {
                // The parsed color is discarded; only whether the conversion throws matters.
                _ = (Color)System.Windows.Media.ColorConverter.ConvertFromString(norm);
                return norm.ToUpperInvariant();
            }
            catch { }
        }
        return fallback;
    }

    public static SolidColorBrush CreateDotBrush(string hex)
        => CreateFrozenBrush(NormalizeHex(hex), 1.0);

    /// <summary>
    /// Opacity below 0.999 is baked into the alpha channel, e.g. 0.20 gives 51 and 0.58 gives
    /// round(147.9) = 148. Freezing makes the brush immutable and usable from any thread. An
    /// unparsable hex yields the shared Brushes.Gray instead of an exception.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(string hex, double opacity = 1.0)
    {
        try
        {
            var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            if (opacity < 0.999)
                color = Color.FromArgb((byte)Math.Clamp((int)Math.Round(opacity * 255), 0, 255), color.R, color.G, color.B);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        catch
        {
            return System.Windows.Media.Brushes.Gray;
        }
    }

    private static List<DocumentColorCategoryInfo>? _cachedCategories;
    /// <summary>
    /// Set when the last disk read threw; GetCategories then retries on each call, and
    /// SaveCustomLabels refuses to write.
    /// </summary>
    private static bool _loadFailed;

    public static IReadOnlyList<DocumentColorCategoryInfo> GetCategories()
    {
        lock (SyncLock)
        {
            // After a failed read, every call goes back to disk until a read succeeds or
            // ReloadFromSettings supplies settings.
            if (_cachedCategories == null || _loadFailed) ReloadFromDiskInternal();
            // Hands out the cached list object itself; a reload assigns a new list to the field
            // rather than changing this one.
            return _cachedCategories!;
        }
    }

    public static void ReloadFromSettings(PracticeSettingsModel? praxis = null)
    {
        lock (SyncLock)
        {
            // With a settings object, the cache is rebuilt from it without file access and the
            // failure flag is cleared; without one, the settings file is read again.
            if (praxis != null) { ApplyCustomLabelsInternal(praxis.DocumentColorCategories); _loadFailed = false; }
            else ReloadFromDiskInternal();
        }
    }

    private static void ReloadFromDiskInternal()
    {
        List<DocumentColorCategoryItem>? custom = null;
        bool failed = false;
        try
        {
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2", AppSession.SettingsFileName);
            // A missing settings file is not a failure and leaves custom null, so only the
            // built-in defaults appear.
            if (File.Exists(settingsPath))
            {
                var json = File.ReadAllText(settingsPath);
                var doc = JsonSerializer.Deserialize<AppSettingsModel>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                custom = doc?.Praxis?.DocumentColorCategories;
            }
        }
        catch { failed = true; }
        ApplyCustomLabelsInternal(custom);
        _loadFailed = failed;
    }

    /// <summary>
    /// Built-ins come first, each taking label and color from the first custom item with the same
    /// key. Custom items with a non-blank key and label follow in their own order. A key already
    /// taken, by a preset or an earlier item, is skipped, so the first occurrence wins. Extras with
    /// an invalid color get NormalizeHex's default "#14B8A6".
    /// </summary>
    private static void ApplyCustomLabelsInternal(List<DocumentColorCategoryItem>? custom)
    {
        var list = new List<DocumentColorCategoryInfo>(BuiltInPresets.Length + (custom?.Count ?? 0));
        var keysUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var preset in BuiltInPresets)
        {
            var cfg = custom?.FirstOrDefault(x => string.Equals(x.Key, preset.Key, StringComparison.OrdinalIgnoreCase));
            string label = !string.IsNullOrWhiteSpace(cfg?.Label) ? cfg.Label!.Trim() : preset.DefaultLabel;
            string hex = NormalizeHex(cfg?.ColorHex, preset.Hex);
            list.Add(new DocumentColorCategoryInfo
            {
                Key = preset.Key, Label = label, ColorHex = hex, IsBuiltIn = true,
                DotBrush = CreateFrozenBrush(hex), TintBrush = CreateFrozenBrush(hex, 0.20), BorderBrush = CreateFrozenBrush(hex, 0.58)
            });
            keysUsed.Add(preset.Key);
        }

        if (custom != null)
        {
            foreach (var item in custom)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Label)) continue;
                var key = item.Key.Trim();
                if (keysUsed.Contains(key)) continue;
                string hex = NormalizeHex(item.ColorHex);
                list.Add(new DocumentColorCategoryInfo
                {
                    Key = key, Label = item.Label.Trim(), ColorHex = hex, IsBuiltIn = false,
                    DotBrush = CreateFrozenBrush(hex), TintBrush = CreateFrozenBrush(hex, 0.20), BorderBrush = CreateFrozenBrush(hex, 0.58)
                });
                keysUsed.Add(key);
            }
        }
        _cachedCategories = list;
    }

    /// <summary>
    /// Trimmed, case-insensitive lookup that returns null for blank or unknown keys; it may trigger
    /// a disk load through GetCategories.
    /// </summary>
    public static DocumentColorCategoryInfo? Resolve(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var c = key.Trim();
        return GetCategories().FirstOrDefault(x => string.Equals(x.Key, c, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When only one side has entries, copies of that side are returned without normalization or
    /// preset filling. When both do, each built-in takes its label and color per field from
    /// primary, then secondary, then the preset. For example, with preferLocal, local "blut"
    /// labeled "Labor" with no color and cloud "blut" with "#ff0000" give "Labor" and "#FF0000".
    /// </summary>
    public static List<DocumentColorCategoryItem> MergeCategories(
        List<DocumentColorCategoryItem>? local,
        List<DocumentColorCategoryItem>? cloud,
        bool preferLocal)
    {
        bool hasLocal = local != null && local.Count > 0;
        bool hasCloud = cloud != null && cloud.Count > 0;
        if (!hasLocal && !hasCloud) return new List<DocumentColorCategoryItem>();
        if (hasLocal && !hasCloud) return local!.Select(CloneItem).ToList();
        if (!hasLocal && hasCloud) return cloud!.Select(CloneItem).ToList();

        var primary = preferLocal ? local! : cloud!;
        var secondary = preferLocal ? cloud! : local!;
        var merged = new List<DocumentColorCategoryItem>(BuiltInPresets.Length + primary.Count);
        var keysUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var preset in BuiltInPresets)
        {
            var p = primary.FirstOrDefault(x => string.Equals(x.Key, preset.Key, StringComparison.OrdinalIgnoreCase));
            var s = secondary.FirstOrDefault(x => string.Equals(x.Key, preset.Key, StringComparison.OrdinalIgnoreCase));
            string label = !string.IsNullOrWhiteSpace(p?.Label) ? p!.Label!.Trim() :
                           !string.IsNullOrWhiteSpace(s?.Label) ? s!.Label!.Trim() : preset.DefaultLabel;
            string hex = !string.IsNullOrWhiteSpace(p?.ColorHex) ? NormalizeHex(p!.ColorHex, preset.Hex) :
                         !string.IsNullOrWhiteSpace(s?.ColorHex) ? NormalizeHex(s!.ColorHex, preset.Hex) : preset.Hex;
            merged.Add(new DocumentColorCategoryItem { Key = preset.Key, Label = label, ColorHex = hex });
            keysUsed.Add(preset.Key);
        }

        // Extras from primary, then secondary, are appended if their key is unused and no merged
        // entry already has the same label ignoring case. A cloud "labor" under another key is
        // dropped once local produced "Labor".
        foreach (var extra in primary.Concat(secondary))
        {
            if (extra == null || string.IsNullOrWhiteSpace(extra.Key) || string.IsNullOrWhiteSpace(extra.Label)) continue;
            var key = extra.Key.Trim();
            if (keysUsed.Contains(key)) continue;
            if (merged.Any(m => string.Equals(m.Label?.Trim(), extra.Label.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
            merged.Add(new DocumentColorCategoryItem { Key = key, Label = extra.Label.Trim(), ColorHex = NormalizeHex(extra.ColorHex) });
            keysUsed.Add(key);
        }
        return merged;
    }

    private static DocumentColorCategoryItem CloneItem(DocumentColorCategoryItem item)
        => new() { Key = item.Key, Label = item.Label, ColorHex = item.ColorHex };

    /// <summary>
    /// Re-reads the whole settings file so that other sections survive, and rebuilds the category
    /// list the same way ApplyCustomLabelsInternal does. Items with a blank label are dropped from
    /// the extras. Any exception returns null without touching the cache.
    /// </summary>
    public static AppSettingsModel? SaveCategories(IEnumerable<DocumentColorCategoryItem> items)
    {
        try
        {
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2", AppSession.SettingsFileName);
            var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            AppSettingsModel current = File.Exists(settingsPath)
                ? JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsPath), jsonOptions) ?? new AppSettingsModel()
                : new AppSettingsModel();

            current.Praxis ??= new PracticeSettingsModel();
            var incoming = items?.Where(x => x != null).ToList() ?? new List<DocumentColorCategoryItem>();
            var result = new List<DocumentColorCategoryItem>();
            var keysUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var preset in BuiltInPresets)
            {
                var it = incoming.FirstOrDefault(x => string.Equals(x.Key, preset.Key, StringComparison.OrdinalIgnoreCase));
                string label = !string.IsNullOrWhiteSpace(it?.Label) ? it!.Label!.Trim() : preset.DefaultLabel;
                string hex = NormalizeHex(it?.ColorHex, preset.Hex);
                result.Add(new DocumentColorCategoryItem { Key = preset.Key, Label = label, ColorHex = hex });
                keysUsed.Add(preset.Key);
            }

            foreach (var it in incoming)
            {
                if (string.IsNullOrWhiteSpace(it.Label)) continue;
                // An item without a key gets a fresh one: "cat_" plus the first 8 hex digits of a
                // new GUID.
                string key = string.IsNullOrWhiteSpace(it.Key) ? "cat_" + Guid.NewGuid().ToString("N")[..8] : it.Key!.Trim();
                if (keysUsed.Contains(key)) continue;
                result.Add(new DocumentColorCategoryItem { Key = key, Label = it.Label!.Trim(), ColorHex = NormalizeHex(it.ColorHex) });
                keysUsed.Add(key);
            }

            current.Praxis.DocumentColorCategories = result;
            // Relaxed escaping keeps non-ASCII characters such as "ü" readable in the file.
            var outJsonOptions = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            SafeFile.WriteAllText(settingsPath, JsonSerializer.Serialize(current, outJsonOptions));
            // Refreshes the cache from exactly what was written and clears the failure flag.
            ReloadFromSettings(current.Praxis);
            return current;
        }
        catch { return null; }
    }

    /// <summary>
    /// Overlays labels from the map onto the current categories by key, using the dictionary's own
    /// comparer; blank map values keep the current label, and colors and extras carry over.
    /// </summary>
    public static AppSettingsModel? SaveCustomLabels(Dictionary<string, string>? labelMap)
    {
        var all = GetCategories().Select(c =>
            new DocumentColorCategoryItem { Key = c.Key, Label = labelMap != null && labelMap.TryGetValue(c.Key, out var l) && !string.IsNullOrWhiteSpace(l) ? l.Trim() : c.Label, ColorHex = c.ColorHex }
        ).ToList();
        lock (SyncLock)
        {
            // Checked after GetCategories has retried the load: if reading still fails, nothing is
            // written, so the default list never replaces an unreadable file.
            if (_loadFailed) return null;
        }
        return SaveCategories(all);
    }
}

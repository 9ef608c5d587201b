/*
 * Stores SlotCount favourite entries per user as a JSON string array in the application-data
 * folder. Load always returns exactly SlotCount slots, while Save writes whatever array it is
 * given. Any I/O or parse failure is swallowed, so Load then returns all nulls and Save leaves the
 * file unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// v10.0.5: Persistiert die "User Favorites" pro Benutzer.
/// Pfad: %AppData%\PraxismanagerV2\favorites_{UserId}.json
/// </summary>
internal static class FavoritesStore
{
    public const int SlotCount = 6;

    /// <summary>
    /// The file is keyed by the current user's Id, or "default" when nobody is logged in, with
    /// invalid file-name characters replaced. The folder is created on every call.
    /// </summary>
    private static string FilePath()
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        Directory.CreateDirectory(baseDir);
        var userKey = AppSession.CurrentUser?.Id.ToString() ?? "default";
        foreach (var c in Path.GetInvalidFileNameChars())
            userKey = userKey.Replace(c, '_');
        return Path.Combine(baseDir, $"favorites_{userKey}.json");
    }

    public static string?[] Load()
    {
        var result = new string?[SlotCount];
        try
        {
            var path = FilePath();
            if (File.Exists(path))
            {
                var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [];
                // Extra stored entries are ignored, missing ones stay null, and blank strings come
                // back as null.
                for (int i = 0; i < SlotCount && i < list.Count; i++)
                    result[i] = string.IsNullOrWhiteSpace(list[i]) ? null : list[i];
            }
        }
        catch { /* best-effort */ }
        return result;
    }

    public static void Save(string?[] slots)
    {
        try
        {
            var path = FilePath();
            // Null slots are written as JSON null, which Load turns back into empty slots.
            var arr = slots.ToList();
            File.WriteAllText(path, JsonSerializer.Serialize(arr));
        }
        catch { /* best-effort */ }
    }
}

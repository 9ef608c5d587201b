using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Receipt files (Belege) of expenses and commissions: they lie in the local Belege folder and,
/// with a cloud database, also among the cloud documents under "__belege__", so every workstation
/// can open them.
/// </summary>
public static class BelegCloudHelper
{
    private const string CloudFolder = "__belege__";

    public static string BelegeFolder
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Belege");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static IDatabaseService? Db => App.Services?.GetService<IDatabaseService>();

    /// <summary>Uploads the receipt from the local folder.</summary>
    public static async Task<(bool success, string message)> UploadAsync(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return (false, "Kein Beleg angegeben.");
        var path = Path.Combine(BelegeFolder, Path.GetFileName(fileName));
        if (!File.Exists(path)) return (false, "Die Belegdatei wurde nicht gefunden.");
        var db = Db;
        if (db == null) return (false, "Keine Datenbank verbunden.");
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            return await db.UploadCloudDocumentAsync(CloudFolder, Path.GetFileName(fileName), bytes);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>The local path of the receipt, fetched from the cloud when it is missing; null when it is nowhere.</summary>
    public static async Task<string?> EnsureLocalAsync(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var path = Path.Combine(BelegeFolder, Path.GetFileName(fileName));
        if (File.Exists(path)) return path;
        var db = Db;
        if (db == null) return null;
        try
        {
            var bytes = await db.DownloadCloudDocumentAsync(CloudFolder, Path.GetFileName(fileName));
            if (bytes == null || bytes.Length == 0) return null;
            await File.WriteAllBytesAsync(path, bytes);
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Removes the receipt's cloud copy; the local file is the caller's.</summary>
    public static async Task DeleteAsync(string fileName)
    {
        var db = Db;
        if (db == null || string.IsNullOrWhiteSpace(fileName)) return;
        try { await db.DeleteCloudDocumentAsync(CloudFolder, Path.GetFileName(fileName)); }
        catch { }
    }

    /// <summary>Fetches every listed receipt that is not in the local folder yet.</summary>
    public static async Task SyncMissingAsync(IEnumerable<string?> fileNames)
    {
        foreach (var name in (fileNames ?? Enumerable.Empty<string?>()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
            await EnsureLocalAsync(name!);
    }
}

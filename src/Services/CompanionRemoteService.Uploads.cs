using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public static partial class CompanionRemoteService
{
    /// <summary>
    /// Fetches the file of a patient upload into the temp folder. A file already fetched in this
    /// session is reused. The result names the local path, the file name and, on failure, the
    /// reason.
    /// </summary>
    public static async Task<(bool Ok, string LocalPath, string FileName, string ErrorMessage)> EnsureUploadDownloadedAsync(CompanionUploadMeta upload)
    {
        if (!string.IsNullOrEmpty(upload.LocalTempPath) && File.Exists(upload.LocalTempPath))
            return (true, upload.LocalTempPath, upload.FileName, string.Empty);
        try
        {
            string licKey = CurrentLicenseKey();
            if (string.IsNullOrWhiteSpace(licKey)) return (false, string.Empty, upload.FileName, "Kein Lizenzschlüssel gefunden.");

            using var doc = await PostAsync("download_upload", licKey, new Dictionary<string, string> { ["upload_id"] = upload.UploadId });
            if (doc == null || !(doc.RootElement.TryGetProperty("Success", out var ok) && ok.GetBoolean()))
            {
                string message = doc != null && doc.RootElement.TryGetProperty("Message", out var m) ? m.GetString() ?? string.Empty : string.Empty;
                return (false, string.Empty, upload.FileName, string.IsNullOrEmpty(message) ? "Der Server hat die Datei nicht geliefert." : message);
            }

            var bytes = Convert.FromBase64String(doc.RootElement.GetProperty("FileBase64").GetString() ?? string.Empty);
            string dir = Path.Combine(Path.GetTempPath(), "PraxismanagerV2", "CompanionUploads");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, upload.UploadId + "_" + Path.GetFileName(upload.FileName));
            await File.WriteAllBytesAsync(path, bytes);
            upload.LocalTempPath = path;
            return (true, path, upload.FileName, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, string.Empty, upload.FileName, ex.Message);
        }
    }

    /// <summary>Removes an upload from the server once the practice has taken it over.</summary>
    public static async Task<bool> DeleteUploadOnServerAsync(string uploadId)
    {
        try
        {
            string licKey = CurrentLicenseKey();
            if (string.IsNullOrWhiteSpace(licKey)) return false;
            using var doc = await PostAsync("delete_upload", licKey, new Dictionary<string, string> { ["upload_id"] = uploadId });
            return doc != null && doc.RootElement.TryGetProperty("Success", out var ok) && ok.GetBoolean();
        }
        catch
        {
            return false;
        }
    }

    // The practice's own key takes precedence over the app licence, as for the other portal calls.
    private static string CurrentLicenseKey()
    {
        var praxis = LoadDefaultPraxis();
        return string.IsNullOrWhiteSpace(praxis.LicenseKey)
            ? (AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? string.Empty)
            : praxis.LicenseKey;
    }
}

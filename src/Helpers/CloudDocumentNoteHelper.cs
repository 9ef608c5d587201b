/*
 * Reads file names out of a note's content string, which can be a JSON object with a name
 * property, a JSON object holding image or attachment arrays, or a bare name. TryExtractFileName
 * handles the single-name case, and ExtractDisplayFileName and the bool overload build on it.
 * ExtractEmbeddedImageFileNames collects the names inside arrays, and
 * UpdateFileNamePreservingEnvelope writes a new name back into the same shape. Each name passes
 * through SanitizeExtractedFileName, which keeps only the last path segment. JSON errors are
 * swallowed and give null, an empty list, or the bare new name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Extracts the original file name from notes referencing encrypted cloud documents.
///
/// Supports storage strategies:
/// - plain file name in <c>Inhalt</c> (legacy / old databases)
/// - JSON payload with <c>fileName</c> / FileName property (sample data, older import)
/// - blob payload with <c>Images[].fileName</c>
///
/// Display always uses the original file name (e.g. 2024_06_12_interview_2407.pdf), never the AES vault path.
/// </summary>
public static class CloudDocumentNoteHelper
{
    /// <summary>
    /// Checked in this order with exact case, and the first non-blank string wins, so "fileName"
    /// beats "vaultFileName". UpdateFileNamePreservingEnvelope overwrites every one of them that is
    /// present.
    /// </summary>
    private static readonly string[] FileNamePropertyNames =
    {
        "fileName",
        "FileName",
        "filename",
        "originalFileName",
        "OriginalFileName",
        "vaultFileName",
        "VaultFileName"
    };

    /// <summary>
    /// Compared case-insensitively against each top-level property name.
    /// </summary>
    private static readonly string[] ImageArrayPropertyNames =
    {
        "Images",
        "images",
        "BodyMapImages",
        "bodyMapImages",
        "Attachments",
        "attachments"
    };

    /// <summary>
    /// Tries to extract the original file name from a note's <c>Inhalt</c> value.
    /// </summary>
    public static string? TryExtractFileName(string? inhalt)
    {
        if (string.IsNullOrWhiteSpace(inhalt))
            return null;

        // Stripping NULs and whitespace lets padded stored values still be recognised as JSON by
        // their leading brace.
        string raw = inhalt.Trim('\0', ' ', '\t', '\r', '\n');
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // JSON envelope
        if (raw.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (string name in FileNamePropertyNames)
                    {
                        if (doc.RootElement.TryGetProperty(name, out JsonElement prop) &&
                            prop.ValueKind == JsonValueKind.String)
                        {
                            string? extracted = prop.GetString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(extracted))
                                return SanitizeExtractedFileName(extracted);
                        }
                    }

                    // Case-insensitive fallback
                    foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
                    {
                        // This second pass catches other casings, such as "FILENAME" or
                        // "OriginalFilename", of three of the base names only.
                        if (!string.Equals(prop.Name, "fileName", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(prop.Name, "originalFileName", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(prop.Name, "vaultFileName", StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (prop.Value.ValueKind == JsonValueKind.String)
                        {
                            string? extracted = prop.Value.GetString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(extracted))
                                return SanitizeExtractedFileName(extracted);
                        }
                    }
                }
            }
            catch
            {
            }

            // Content that starts with a brace is never read as a plain name, so invalid JSON or a
            // missing property gives null.
            return null;
        }

        if (raw.StartsWith("[", StringComparison.Ordinal))
            return null;

        // Legacy plain file name
        if (raw.Length <= 300 && raw.IndexOf('\n') < 0 && raw.IndexOf('\r') < 0)
            return SanitizeExtractedFileName(raw);

        // Text over 300 characters or containing line breaks is not taken as a file name.
        return null;
    }

    /// <summary>
    /// Tries to extract the original file name. Returns <c>false</c> when no name is available.
    /// </summary>
    public static bool TryExtractFileName(string? inhalt, out string fileName)
    {
        string? extracted = TryExtractFileName(inhalt);
        if (!string.IsNullOrWhiteSpace(extracted))
        {
            fileName = extracted;
            return true;
        }

        fileName = string.Empty;
        return false;
    }

    /// <summary>
    /// Human-readable display name: original file name without vault suffixes.
    /// </summary>
    public static string ExtractDisplayFileName(string? inhalt, bool stripExtension = false)
    {
        // With no name found, the whole trimmed content is shown instead, so the result is never
        // null.
        string? extracted = TryExtractFileName(inhalt) ?? (inhalt ?? string.Empty).Trim();
        string display = extracted;

        // "report.pdf.aes" becomes "report.pdf".
        if (display.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
            display = display[..^4];

        if (stripExtension)
        {
            // Requiring dot > 0 keeps names like ".env" whole, while "report.pdf" becomes
            // "report".
            int dot = display.LastIndexOf('.');
            if (dot > 0)
                display = display[..dot];
        }

        return display;
    }

    /// <summary>
    /// Returns all <c>fileName</c> values from the <c>Images</c> array inside a blob payload
    /// (used when listing attachments from encrypted notes).
    /// </summary>
    public static List<string> ExtractEmbeddedImageFileNames(string? inhalt)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(inhalt))
            return names;

        string raw = inhalt.Trim('\0', ' ', '\t', '\r', '\n');
        if (!raw.StartsWith("{", StringComparison.Ordinal))
            return names;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return names;

            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
            {
                bool isImageArray = false;
                foreach (string propertyName in ImageArrayPropertyNames)
                {
                    if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        isImageArray = true;
                        break;
                    }
                }

                if (!isImageArray || prop.Value.ValueKind != JsonValueKind.Array)
                    continue;

                // An array item may be a string, used directly, or an object with a "fileName"
                // string. Other kinds are skipped.
                foreach (JsonElement item in prop.Value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        string? plain = item.GetString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(plain))
                        {
                            string sanitizedPlain = SanitizeExtractedFileName(plain);
                            if (!string.IsNullOrWhiteSpace(sanitizedPlain))
                                names.Add(sanitizedPlain);
                        }

                        continue;
                    }

                    if (item.ValueKind != JsonValueKind.Object)
                        continue;

                    // Inside array items only the exact-case "fileName" is read, unlike the
                    // top-level lookup.
                    if (!item.TryGetProperty("fileName", out JsonElement fileInfoElement) ||
                        fileInfoElement.ValueKind != JsonValueKind.String)
                        continue;

                    string? extracted = fileInfoElement.GetString()?.Trim();
                    if (string.IsNullOrWhiteSpace(extracted))
                        continue;

                    string sanitized = SanitizeExtractedFileName(extracted);
                    if (!string.IsNullOrWhiteSpace(sanitized))
                        names.Add(sanitized);
                }
            }
        }
        catch
        {
        }

        // Invalid JSON fails in Parse and so yields an empty list.
        return names;
    }

    /// <summary>
    /// Replaces the file name while preserving the original JSON/blob envelope when present.
    /// </summary>
    public static string UpdateFileNamePreservingEnvelope(string? originalInhalt, string newFileName)
    {
        // The name is cut to its last path segment even when nothing is wrapped around it.
        string safeFileName = SanitizeExtractedFileName(newFileName);

        if (string.IsNullOrWhiteSpace(originalInhalt))
            return safeFileName;

        string raw = originalInhalt.Trim('\0', ' ', '\t', '\r', '\n');
        if (raw.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                if (JsonNode.Parse(raw) is JsonObject obj)
                {
                    bool updated = false;
                    foreach (string propName in FileNamePropertyNames)
                    {
                        if (obj.ContainsKey(propName))
                        {
                            obj[propName] = safeFileName;
                            updated = true;
                        }
                    }

                    // When none of the known properties exist, a "fileName" property is added.
                    if (!updated)
                        obj["fileName"] = safeFileName;

                    // The other properties are kept, but ToJsonString writes compact JSON, so the
                    // original spacing is lost.
                    return obj.ToJsonString();
                }
            }
            catch
            {
            }
        }

        // Content that is not a JSON object, or fails to parse, is replaced by the bare name.
        return safeFileName;
    }

    private static string SanitizeExtractedFileName(string raw)
    {
        string safe = raw.Trim();
        try
        {
            // Turning '/' into the platform separator lets Path.GetFileName cut such paths too:
            // "a/b/c.pdf" gives "c.pdf".
            string name = Path.GetFileName(safe.Replace('/', Path.DirectorySeparatorChar));
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }
        catch
        {
        }

        // Used when the last segment is empty, so "folder/" comes back unchanged.
        return safe;
    }
}

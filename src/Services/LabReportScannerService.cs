/*
 * Keeps a per-user JSON memory of lab parameters that the user confirmed, and prepares and
 * post-processes the OCR engines used to read lab reports. LearnFromConfirmedItems loads the
 * memory through LoadOcrMemory, merges names, units, ranges, synonyms and alias redirects into it,
 * and saves once through SaveOcrMemory; load and save each hold MemoryLock. The learning pass
 * stops when the thread-static failure flag is set, so an unreadable file is never replaced by a
 * partial memory. On the OCR side, PaddleOCR and Tesseract engines are created on demand and
 * return null on failure. NormalizePaddleRegionText repairs Paddle region text, and
 * MergePaddleOcrWords folds it into an existing word list that uses 0–1000 page coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using PraxismanagerV2.Properties;
using Sdcb.PaddleInference;
using Sdcb.PaddleOCR;
using Sdcb.PaddleOCR.Models;
using Sdcb.PaddleOCR.Models.Online;
using Tesseract;
using Windows.Graphics.Imaging;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        // Native Paddle-DLLs bevorzugt aus dem App-Verzeichnis (vermeidet Versionsmischung mit NuGet)
        private static bool _nativeLibsInitialized;

        // Set by LoadOcrMemory when the memory file could not be read on this thread.
        [ThreadStatic]
        private static bool _ocrMemoryLoadFailed;

        /// <summary>
        /// Builds AppData\PraxismanagerV2\Database\lab_ocr_memory.json under the user's roaming
        /// profile and creates the folder on every call, so a later write never fails because the
        /// directory is missing.
        /// </summary>
        private static string GetOcrMemoryFilePath()
        {
            string appFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2",
                "Database");

            Directory.CreateDirectory(appFolder);
            return Path.Combine(appFolder, "lab_ocr_memory.json");
        }

        /// <summary>
        /// Returns an empty LabOcrMemoryData when the file is missing, contains JSON null, or
        /// throws while being read. Callers must check _ocrMemoryLoadFailed on the same thread
        /// right after this call to tell "nothing learned yet" apart from "file exists but could
        /// not be read".
        /// </summary>
        private static LabOcrMemoryData LoadOcrMemory()
        {
            lock (MemoryLock)
            {
                // Reset on every call so a failure from an earlier call on this thread does not
                // leak into this result.
                _ocrMemoryLoadFailed = false;
                try
                {
                    var filePath = GetOcrMemoryFilePath();
                    if (!File.Exists(filePath))
                        return new LabOcrMemoryData();

                    var json = File.ReadAllText(filePath);
                    var data = JsonSerializer.Deserialize<LabOcrMemoryData>(json);

                    if (data == null)
                        return new LabOcrMemoryData();

                    // The stored JSON may omit these members; filling them in here lets callers
                    // add entries without null checks.
                    data.Parameters ??= new List<LearnedLabParameterEntry>();
                    // Rebuilt because the deserializer uses a case-sensitive comparer; this makes
                    // "CRP" and "crp" the same key. If the file holds keys that differ only in
                    // case, the copy throws ArgumentException, which the catch below turns into
                    // empty memory without setting the failure flag.
                    data.AliasRedirects = data.AliasRedirects != null
                        ? new Dictionary<string, string>(data.AliasRedirects, StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    return data;
                }
                catch (Exception ex)
                {
                    // Only I/O and access errors count as a failed load. Malformed JSON also
                    // yields empty memory but leaves the flag false, so a later save can replace
                    // the unparsable file.
                    _ocrMemoryLoadFailed = ex is IOException || ex is UnauthorizedAccessException;
                    return new LabOcrMemoryData();
                }
            }
        }

        /// <summary>
        /// Serializes the whole memory as indented JSON and replaces the file. Every exception is
        /// swallowed, so callers get no signal when learning was not persisted.
        /// </summary>
        private static void SaveOcrMemory(LabOcrMemoryData memory)
        {
            lock (MemoryLock)
            {
                try
                {
                    var filePath = GetOcrMemoryFilePath();
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true
                    };

                    var json = JsonSerializer.Serialize(memory, options);
                    File.WriteAllText(filePath, json);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each confirmed item's trimmed ParameterName becomes or updates a canonical entry, and
        /// any non-blank category, unit, norm or optimal bound overwrites the stored one. Labels
        /// seen for the item are added as synonyms: the original OCR label (also stored as an alias
        /// redirect), and a label parsed from its SourceLine or, failing that, from the first raw
        /// text line that contains its value.
        /// </summary>
        public static void LearnFromConfirmedItems(IEnumerable<ScannedLabItem> confirmedItems, string? rawExtractedText = null)
        {
            if (confirmedItems == null)
                return;

            // Keeps only items that have a name and at least one value, either Value or a
            // non-blank ValuesByDate entry.
            var items = confirmedItems
                .Where(i => i != null
                            && !string.IsNullOrWhiteSpace(i.ParameterName)
                            && (!string.IsNullOrWhiteSpace(i.Value)
                                || (i.ValuesByDate != null && i.ValuesByDate.Any(kv => !string.IsNullOrWhiteSpace(kv.Value)))))
                .ToList();

            if (items.Count == 0)
                return;

            var memory = LoadOcrMemory();
            // Stops instead of saving, because saving after a failed read would overwrite all
            // earlier learned entries with just this batch.
            if (_ocrMemoryLoadFailed)
                return;

            bool changed = false;
            // Splits on CRLF or LF and drops empty lines, so the value search below only visits
            // lines that have text.
            var rawLines = string.IsNullOrWhiteSpace(rawExtractedText)
                ? Array.Empty<string>()
                : rawExtractedText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var item in items)
            {
                var canonical = item.ParameterName.Trim();
                if (canonical.Length < 2)
                    continue;

                // Names flagged by IsCorruptedLegacyParameterName are never learned, even when the
                // user confirmed them.
                if (IsCorruptedLegacyParameterName(canonical))
                    continue;

                // A case-insensitive linear search, so "crp" finds an entry stored as "CRP".
                var existing = memory.Parameters.FirstOrDefault(p =>
                    string.Equals(p.CanonicalName, canonical, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    // For a new entry, a blank category falls back to "Allgemein", the unit goes
                    // through NormalizeUnit with the canonical name as context, and the synonym
                    // list starts with the canonical name.
                    existing = new LearnedLabParameterEntry
                    {
                        CanonicalName = canonical,
                        Category = string.IsNullOrWhiteSpace(item.Category) ? "Allgemein" : item.Category.Trim(),
                        DefaultUnit = NormalizeUnit(item.Unit ?? string.Empty, canonical),
                        NormMin = item.NormMin?.Trim() ?? string.Empty,
                        NormMax = item.NormMax?.Trim() ?? string.Empty,
                        OptMin = item.OptMin?.Trim() ?? string.Empty,
                        OptMax = item.OptMax?.Trim() ?? string.Empty,
                        Synonyms = new List<string> { canonical }
                    };

                    memory.Parameters.Add(existing);
                    changed = true;
                }
                else
                {
                    // Adopts the casing of the latest confirmation, e.g. a stored "crp" becomes
                    // "CRP".
                    existing.CanonicalName = canonical;

                    if (!string.IsNullOrWhiteSpace(item.Category))
                        existing.Category = item.Category.Trim();

                    if (!string.IsNullOrWhiteSpace(item.Unit))
                        existing.DefaultUnit = NormalizeUnit(item.Unit, canonical);

                    if (!string.IsNullOrWhiteSpace(item.NormMin))
                        existing.NormMin = item.NormMin.Trim();

                    if (!string.IsNullOrWhiteSpace(item.NormMax))
                        existing.NormMax = item.NormMax.Trim();

                    if (!string.IsNullOrWhiteSpace(item.OptMin))
                        existing.OptMin = item.OptMin.Trim();

                    if (!string.IsNullOrWhiteSpace(item.OptMax))
                        existing.OptMax = item.OptMax.Trim();

                    // Set unconditionally, so confirming a known parameter always leads to a save,
                    // even when no field differs.
                    changed = true;
                }

                // Captures existing and changed. It accepts trimmed candidates of 2 to 50
                // characters and adds each one only once, compared without regard to case.
                void AddSynonymIfValid(string? candidate)
                {
                    if (string.IsNullOrWhiteSpace(candidate))
                        return;

                    var trimmed = candidate.Trim();
                    if (trimmed.Length < 2 || trimmed.Length > 50)
                        return;

                    if (!existing!.Synonyms.Any(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase)))
                    {
                        existing.Synonyms.Add(trimmed);
                        changed = true;
                    }
                }

                // Restores the canonical name in synonym lists from older files that lack it;
                // otherwise it does nothing.
                AddSynonymIfValid(canonical);

                var originalLabel = item.OriginalParameterName?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(originalLabel)
                    && !string.Equals(originalLabel, canonical, StringComparison.OrdinalIgnoreCase))
                {
                    // Maps the label as OCR first read it to the name the user chose. A later
                    // confirmation of the same label under another name overwrites this mapping.
                    memory.AliasRedirects[originalLabel] = canonical;
                    AddSynonymIfValid(originalLabel);
                    changed = true;
                }

                var sourceLine = item.SourceLine?.Trim() ?? string.Empty;
                string parsedAlias = string.Empty;

                // "Manuell ergänzt" marks a row the user added by hand, so it carries no OCR text
                // to parse; such rows fall through to the raw-text search.
                if (!string.IsNullOrWhiteSpace(sourceLine)
                    && !string.Equals(sourceLine, "Manuell ergänzt", StringComparison.OrdinalIgnoreCase))
                {
                    parsedAlias = ExtractLeadingParameterLabelFromLine(sourceLine);
                }
                else if (rawLines.Length > 0 && !string.IsNullOrWhiteSpace(item.Value))
                {
                    // Searches for the value both as entered and with its comma turned into a
                    // point, so "4,1" also finds "4.1". A value entered as "4.1" does not find
                    // "4,1".
                    var escapedValue = Regex.Escape(item.Value.Trim());
                    var escapedValueNormalized = Regex.Escape(item.Value.Trim().Replace(',', '.'));

                    foreach (var line in rawLines)
                    {
                        // The lookarounds forbid a digit, point or comma on either side, so "4,1"
                        // matches "Lymphozyten 4,1 G/l" but not "14,15". The first matching line
                        // wins, even if it belongs to another parameter with the same value.
                        var hasValue =
                            Regex.IsMatch(line, $@"(?<![0-9.,])({escapedValue}|{escapedValueNormalized})(?![0-9.,])");

                        if (hasValue)
                        {
                            parsedAlias = ExtractLeadingParameterLabelFromLine(line);
                            break;
                        }
                    }
                }

                // parsedAlias stays empty when nothing was parsed, and AddSynonymIfValid ignores
                // empty input.
                AddSynonymIfValid(parsedAlias);
            }

            // Writes once after the whole batch, not once per item.
            if (changed)
                SaveOcrMemory(memory);
        }

        /// <summary>
        /// Takes the shortest prefix of 2 to 37 characters that starts with a letter, is made of
        /// letters, umlauts, digits, hyphens, spaces, parentheses, slashes or points, and is
        /// followed by two or more spaces or by whitespace plus a number, a qualitative result word
        /// or a listed unit. For example, "Calcium 2,32 &amp; 2,10-2,60" gives "Calcium". Returns
        /// an empty string when no such boundary is found.
        /// </summary>
        private static string ExtractLeadingParameterLabelFromLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return string.Empty;

            // Robuster Fallback für gemischte Marker-/Ergebniszeilen wie:
            // "Calcium 2,32 & 2,10-2,60"
            // "Lymphozyten HO↕ 4,1 & 1,0-4,0 G/l"
            var match = Regex.Match(
                line,
@"^\s*([A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß0-9\-\s\(\)/\.]{1,36}?)(?=\s{2,}|\s+(?:[<>≤≥]?\s*\d+(?:[.,]\d+)?|negativ|positiv|nicht\s+nachgewiesen|nachgewiesen|unauffällig|auffällig|geformt|fest|weich|breiig|flüssig|KBE/g|g/100g|Tsd/µl|Mio/µl|ng/ml|pg/ml|µg/dl|mg/l|mg/dl|g/dl|g/l|U/l|mU/l|mmol/l|µmol/l|G/l|T/l|fl|pg|%)\b)",
RegexOptions.IgnoreCase);

            if (!match.Success)
                return string.Empty;

            // Strips separators left at the edges, e.g. a match of "TSH-" before " 2,1" becomes
            // "TSH".
            return match.Groups[1].Value.Trim(' ', '-', ':', '|', '.', ',', '*');
        }

        /// <summary>
        /// Initialisiert die Paddle-Native-Libs bevorzugt aus dem App-Ausführungsverzeichnis.
        /// </summary>
        private static void EnsurePaddleNativeLibrariesLoaded()
        {
            // Runs once per process. The flag is set before the attempt, so a failed attempt is
            // not retried.
            if (_nativeLibsInitialized)
                return;

            _nativeLibsInitialized = true;

            try
            {
                // Falls back to the application base directory when no folder can be taken from
                // the assembly location.
                string appDir = Path.GetDirectoryName(typeof(LabReportScannerService).Assembly.Location)
                                ?? AppDomain.CurrentDomain.BaseDirectory;
                string currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

                // Puts the app folder and its dll\x64 subfolder at the front of this process's
                // PATH so native dependencies are searched there first. The check is a substring
                // test, so it is skipped whenever the app folder text already occurs anywhere in
                // PATH.
                if (!currentPath.Contains(appDir, StringComparison.OrdinalIgnoreCase))
                    Environment.SetEnvironmentVariable("PATH", $"{appDir};{Path.Combine(appDir, "dll", "x64")};{currentPath}");

                // Looks for the DLL next to the assembly first, then in dll\x64, and preloads it
                // by full path; a failed load is ignored.
                string openCvExternPath = Path.Combine(appDir, "OpenCvSharpExtern.dll");
                if (!File.Exists(openCvExternPath))
                    openCvExternPath = Path.Combine(appDir, "dll", "x64", "OpenCvSharpExtern.dll");

                if (File.Exists(openCvExternPath))
                    NativeLibrary.TryLoad(openCvExternPath, out _);
            }
            catch
            {
            }
        }

        // --- PaddleOCR ---
        private static async Task<Sdcb.PaddleOCR.PaddleOcrAll?> TryCreatePaddleOcrEngineAsync(
            IProgress<LabScanProgressInfo>? progress = null)
        {
            // Downloads or reuses the LatinV5 model set in AppData\PraxismanagerV2\paddleocr, then
            // builds a PaddleOcrAll on the MKL-DNN device with rotation detection and 180°
            // classification turned off. Any failure, including the 20-second download timeout,
            // returns null, so callers must handle a missing engine.
            try
            {
                EnsurePaddleNativeLibrariesLoaded();

                // Modelle in einen NICHT von Velopack verwalteten Ordner legen
                // (updates/current/... könnte von Velopack beim Update überschrieben werden)
                string modelDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2",
                    "paddleocr");

                Directory.CreateDirectory(modelDir);
                // This is a process-wide library setting, so it also applies to any later online
                // model download.
                Sdcb.PaddleOCR.Models.Online.Settings.GlobalModelDirectory = modelDir;

                // An empty model folder is treated as the first run. This only decides which
                // progress texts are shown, and both texts report 5 percent.
                bool isFirstDownload = !Directory.EnumerateFileSystemEntries(modelDir).Any();

                if (isFirstDownload)
                    progress?.Report(new LabScanProgressInfo() { Percent = 5, StatusText = "Lade OCR-Sprachmodell herunter (einmalige Ersteinrichtung, bitte kurz warten)…" });

                // The timeout covers only the download; the engine construction below has no
                // limit.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var onlineModel = await Sdcb.PaddleOCR.Models.Online.OnlineFullModels.LatinV5.DownloadAsync(cts.Token);
                var fullModel = onlineModel;

                if (isFirstDownload)
                    progress?.Report(new LabScanProgressInfo() { Percent = 5, StatusText = "Initialisiere OCR-Engine (beim ersten Start auf ARM-Geräten ca. 10–20 Sek.)…" });

                // Teure Modell-Initialisierung in den Hintergrund
                return await Task.Run(() =>
                    new Sdcb.PaddleOCR.PaddleOcrAll(fullModel, Sdcb.PaddleInference.PaddleDevice.Mkldnn(10, 0, true, false))
                    {
                        AllowRotateDetection = false,
                        Enable180Classification = false
                    });
            }
            catch
            {

                return null;
            }
        }

        /// <summary>
        /// Maps superscript digits to ASCII digits and passes every other character through
        /// unchanged, e.g. "¹²" becomes "12"; null or empty input gives "".
        /// </summary>
        private static string ConvertSuperscriptDigitsToAscii(string rawExp)
        {
            if (string.IsNullOrEmpty(rawExp))
                return string.Empty;

            var sb = new StringBuilder(rawExp.Length);
            foreach (char c in rawExp)
            {
                sb.Append(c switch
                {
                    '⁰' => '0',
                    '¹' => '1',
                    '²' => '2',
                    '³' => '3',
                    '⁴' => '4',
                    '⁵' => '5',
                    '⁶' => '6',
                    '⁷' => '7',
                    '⁸' => '8',
                    '⁹' => '9',
                    _ => c
                });
            }

            return sb.ToString();
        }

        /// <summary>
        /// Applies a fixed chain of regex repairs to one Paddle region text. nx is the region's
        /// left edge in 0–1000 page units, and only regions left of 220 get the parameter-name
        /// fixes. The order matters: superscripts and "x10" forms become "10^n" before the unit
        /// rules run, and the last rule turns odd separators between digits into " - ".
        /// </summary>
        private static string NormalizePaddleRegionText(string text, double nx)
        {
            // Replacing Greek mu with the micro sign lets every later µ pattern match both
            // characters.
            string t = text.Trim().Replace('μ', 'µ');

            // 1. Links außen stehen Parameternamen: typische Fehlerkennungen von FT3/FT4/GOT/GPT korrigieren
            if (nx < 220)
            {
                // These patterns are anchored to the whole text, so "Fl3" becomes "FT3" and "G O
                // T" becomes "GOT", but longer texts that contain these letters stay unchanged.
                if (Regex.IsMatch(t, @"^(?:FT[3s]|Fl3|F13)$", RegexOptions.IgnoreCase)) return "FT3";
                if (Regex.IsMatch(t, @"^(?:FT[4aA\*]|Fl4|F14|F\*)$", RegexOptions.IgnoreCase)) return "FT4";
                if (Regex.IsMatch(t, @"^(?:G\s+[O0]\s+T|60\s*T)$", RegexOptions.IgnoreCase)) return "GOT";
                if (Regex.IsMatch(t, @"^G\s+P\s+T$", RegexOptions.IgnoreCase)) return "GPT";
            }

            // 2. Ersetze falsch erkannte «, » am Anfang technischer Limits zu '<'
            t = Regex.Replace(t, @"^[«»]\s*(?=\d)", "<");
            // Covers guillemets after a space inside the text, e.g. "Ref. « 5" becomes "Ref. <5".
            t = Regex.Replace(t, @"(?<=\s)[«»]\s*(?=\d)", "<");

            // 3. Hochgestellte Exponenten
            t = Regex.Replace(t, @"([1Iil][0Oo])\s*([⁰¹²³⁴⁵⁶⁷⁸⁹]{1,2})",
                m => "10^" + ConvertSuperscriptDigitsToAscii(m.Groups[2].Value));

            // 4. Technische Limits & wissenschaftliche Werte
            t = Regex.Replace(t,
                @"(?<![A-Za-z0-9])(?:(\d+(?:[.,]\d+)?|[Iil])\s*)?[xX×\*·•]\s*[1Iil][0Oo](?:\s*(?:[\^A~°'´`\*]|[-–—])\s*(\d{1,2})|([2-9]|1[0-2]))\b",
                m =>
                {
                    // A missing mantissa, or one read as I, i or l, becomes "1", and a decimal
                    // point becomes a comma. For example, "2.5 x 10^3" gives "2,5x10^3", and
                    // "×109" gives "1x10^9".
                    string mantissa = m.Groups[1].Value;
                    string valStr = string.IsNullOrEmpty(mantissa) ? "1" : (mantissa == "I" || mantissa == "i" || mantissa == "l" ? "1" : mantissa.Replace('.', ','));
                    // Group 2 holds an exponent after a caret-like sign or dash; group 3 holds one
                    // glued directly to "10", limited to 2 through 12.
                    string exp = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                    return $"{valStr}x10^{exp}";
                });

            // 5. Zahl + 8 + "10": die 8 als falsch erkanntes "x" behandeln
            t = Regex.Replace(t,
                @"([<>≤≥]?\s*[1-9])\s*8\s*[1Iil][0Oo](?:\s*(?:[\^A~°'´`\*]|[-–—])\s*(\d{1,2})|([2-9]|1[0-2]))\b",
                m => { string exp = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value; return $"{m.Groups[1].Value.Replace(" ", "")}x10^{exp}"; });

            // 5b. OCR hat das "x" als Strich gelesen (z.B. "8 - 10^3" statt "8 x10^3").
            t = Regex.Replace(t,
                @"(?<![A-Za-z0-9\^])([1-9](?:[.,]\d+)?|[Iil])\s*[-–—]\s*[1Iil][0Oo]\s*[\^°\*]\s*(\d{1,2})\b",
                m =>
                {
                    // Example: "8 - 10^3" becomes "8x10^3", and a leading I, i or l counts as 1.
                    string mantissa = m.Groups[1].Value;
                    string valStr = (mantissa == "I" || mantissa == "i" || mantissa == "l") ? "1" : mantissa.Replace('.', ',');
                    return $"{valStr}x10^{m.Groups[2].Value}";
                });

            // 5c. Falsch erkannte "10" vor einem Exponenten vereinheitlichen.
            t = Regex.Replace(t, @"([1Iil][0Oo])\s*[\^°\*]\s*([2-9]|1[0-2])\b", "10^$2");

            // 6. Validierung aller weiteren medizinischen Tippfehler
            t = Regex.Replace(t, @"\bKBE\s*/?\s*[i1l]?g\b", "KBE/g", RegexOptions.IgnoreCase);
            // Each of these rules replaces one known misreading with a fixed spelling. They are
            // bounded by word edges, so correct words are left as they are; the "Ostradiol" rule
            // is case-sensitive.
            t = Regex.Replace(t, @"\bStuh[ltiN1]?\b", "Stuhl", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\b(?:s?apecies|sepads|speckes|specis)\b", "species", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bK[l1i]?ebsiella(?:\s+a)?\b", "Klebsiella", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bTSH-Rezeplor-Ak\b", "TSH-Rezeptor-Ak", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bOstradiol\b", "Östradiol");
            t = Regex.Replace(t, @"\bSchildriee\s+Beelenafil\b", "Schilddrüse Basisprofil", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bSchilddd\b", "Schilddrüse Basisprofil", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bOrhomolekulare\b", "Orthomolekulare", RegexOptions.IgnoreCase);

            // ng/d1 vs ng/dl vs µg/dl Fix
            t = Regex.Replace(t, @"\b([nN]g)/d[il1I]\b", "$1/dl");
            // Turns "ug/dl", "µg/d1" and forms where a stray symbol stands for µ into "µg/dl". The
            // ng rule runs first, and because n is a letter it cannot be caught here.
            t = Regex.Replace(t, @"(?:^|\b)(?:[uµ]g|[^\sA-Za-z0-9/][uµ]?g)/d[il1I]\b", "µg/dl", RegexOptions.IgnoreCase);

            // 7. Internationale Einheiten (µIU/ml, µU/ml)
            t = Regex.Replace(t, @"(?:^|\b)(?:\?[I1l]U|[^\sA-Za-z0-9]?[pµ]?[lI1]U)/m[l1iI]\b", "µIU/ml", RegexOptions.IgnoreCase);
            // Handles "?U/ml" where the micro sign became a question mark. It runs after the µIU
            // rule, which has already consumed "?IU/ml".
            t = Regex.Replace(t, @"(?<![A-Za-z0-9])\?U/m[l1iI]\b", "µU/ml", RegexOptions.IgnoreCase);

            // 8. Orphan-Einheiten bereinigen
            t = Regex.Replace(t, @"\bM[i.1l]o\.?\s*/\s*\?[l1Ii]?(?=\s|$)", "Mio/µl", RegexOptions.IgnoreCase);
            // Example: "Tsd./?l" becomes "Tsd/µl"; the Mio rule above works the same way.
            t = Regex.Replace(t, @"\bTsd\.?\s*/\s*\?[l1Ii]?(?=\s|$)", "Tsd/µl", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"(?:^|\b)m[lI1]U/m[l1iI]\b", "mIU/ml", RegexOptions.IgnoreCase);
            // The lookbehind keeps a letter or slash from coming just before, and "mmol/l" is not
            // touched because its first letter is not u or µ.
            t = Regex.Replace(t, @"(?<![A-Za-z/])[^\sA-Za-z0-9/]?[uµ]mol/[l1I]\b", "µmol/l", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bIUA\b|\bIun\b", "IU/l");
            // Removes a stray point after a decimal comma, e.g. "2,.5" becomes "2,5".
            t = Regex.Replace(t, @"(\d),\s*\.(\d)", "$1,$2");
            // Drops check marks, arrows and exclamation marks trailing a number, e.g. "4,1 ↑"
            // becomes "4,1".
            t = Regex.Replace(t, @"(?<=\d)\s*[✓✔√↑↓!]+$", "");
            // A single unusual character between two digits becomes " - ", e.g. "4,5–8,2" becomes
            // "4,5 - 8,2". The lookbehind skips cases where the first digit ends "10", so
            // "2,10–2,60" stays unchanged.
            t = Regex.Replace(t, @"(\d)(?<!10)\s*[^\d\s\.,A-Za-z/\^:\*\+\(\)<>×·•]\s*(\d)", "$1 - $2");

            return t;
        }

        /// <summary>
        /// Scales Paddle boxes into the same 0–1000 space as target and filters them by score, size
        /// and text class. Each remaining region is then added where no word exists, replaces the
        /// words it overlaps, or is skipped. In layouts found by the two table checks, Paddle only
        /// restores lost decimal separators. An exception ends the loop and can leave target partly
        /// updated.
        /// </summary>
        private static void MergePaddleOcrWords(List<NormalizedOcrWord> target, PaddleOcrAll? paddleEngine, SoftwareBitmap bitmap, double width, double height)
        {
            if (paddleEngine == null || width <= 0 || height <= 0) return;
            try
            {
                bool isTableLayout = IsTwoColumnTableLayout(target);
                bool isTestIdentTableLayout = IsTwoLineTestIdentTableLayout(target);

                // Example: 1400×900 pixels counts as wide because 1400 > 1260.
                bool isWideLandscapeImage = width > height * 1.4;

                // Measured in 0–1000 page units; boxes taller than this are dropped below.
                const double MaximumAcceptedPaddleValueWordHeight = 190;
                var imgBytes = CreateBmpBytesFromSoftwareBitmap(bitmap);
                using var mat = Cv2.ImDecode(imgBytes, ImreadModes.Color);
                if (mat.Empty()) return;
                var result = paddleEngine.Run(mat);
                if (result?.Regions == null || result.Regions.Length == 0) return;

                // Example: for a 2000-pixel-wide image scaleX is 0.5, so a box at x = 440 px gets
                // nx = 220.
                double scaleX = 1000.0 / width;
                double scaleY = 1000.0 / height;
                foreach (var region in result.Regions)
                {
                    // Checked explicitly because a NaN score would pass the comparison below.
                    if (float.IsNaN(region.Score) || region.Score < 0.42f) continue;
                    string rawText = region.Text?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(rawText)) continue;

                    OpenCvSharp.Rect rect = region.Rect.BoundingRect();
                    double nx = Math.Max(0, rect.X * scaleX);
                    double ny = Math.Max(0, rect.Y * scaleY);
                    double w = rect.Width * scaleX;
                    double h = rect.Height * scaleY;
                    if (w <= 0.5 || h <= 0.5 || h > MaximumAcceptedPaddleValueWordHeight) continue;

                    // Normalization comes before classification, so a raw "G O T" is already "GOT"
                    // when the metric check runs.
                    rawText = NormalizePaddleRegionText(rawText, nx);
                    // Filter Paddle's replacement-character artefacts.
                    if (string.IsNullOrWhiteSpace(rawText) || rawText.Contains('�')) continue;

                    // Rejects texts of one or two characters whose box is taller than 36 units and
                    // more than 1.75 times its width.
                    if (rawText.Length <= 2 && h > 36 && h > w * 1.75) continue;
                    if (nx > 660 && w < 22 && rawText.Length <= 2) continue;

                    // Each class must match the whole text; metric names are case-sensitive, while
                    // units and scientific values ignore case.
                    bool isMetric = Regex.IsMatch(rawText, @"^(FT3|FT4|TSH|FSH|TPO|LDH|GOT|GPT|GGT|CRP|INR|MPV|MCV|MCH|RDW|PTT|DHEA-S)$");
                    bool isUnit = Regex.IsMatch(rawText, @"^(pg/ml|ng/ml|ng/dl|µg/dl|µIU/ml|mIU/ml|U/ml|IU/l|µmol/l|mmol/l|mg/dl|g/dl|g/l|U/l|%|KBE/g(?:\s+Stuhl)?)$", RegexOptions.IgnoreCase);
                    bool isDecimal = Regex.IsMatch(rawText, @"^\d+[.,]\d+$");
                    bool isScientific = Regex.IsMatch(rawText, @"^[<>≤≥]?\s*\d+(?:[.,]\d+)?\s*x\s*10\^\d+$|^(?:negativ|positiv)$", RegexOptions.IgnoreCase);

                    // WICHTIG: Konfidenz prüfen! Schwache Paddle-Erkennungen werden verworfen.
                    bool isSafeToInject = isMetric || isUnit || isScientific || ((isDecimal && region.Score >= 0.55f) || region.Score >= 0.72f);
                    // Metric, unit and scientific texts always pass; plain decimals need a score
                    // of 0.55 and anything else 0.72.
                    if (!isSafeToInject) continue;

                    // Derive a compact reference height and row tolerance around the Paddle box's vertical centre.
                    double targetHeight = isWideLandscapeImage || h > 25
                        ? Math.Min(h * 0.58, 42)
                        : Math.Min(11.5, h * 0.52);
                    // Example: h = 30 gives targetHeight = min(17.4, 42) = 17.4 and rowYTol =
                    // min(28, max(8, 10.2)) = 10.2. On a portrait image with h = 20 it gives
                    // min(11.5, 10.4) = 10.4 and min(7.2, max(5, 6.4)) = 6.4.
                    double targetCenter = ny + h * 0.5;
                    double targetY = targetCenter - targetHeight * 0.5;
                    double rowYTol = isWideLandscapeImage || h > 25
                        ? Math.Min(28.0, Math.Max(8.0, h * 0.34))
                        : Math.Min(7.2, Math.Max(5.0, h * 0.32));

                    var overlaps = new List<NormalizedOcrWord>();
                    foreach (var w2 in target)
                    {
                        // A word belongs to the same row only when its vertical centre is within
                        // rowYTol of the Paddle box centre.
                        if (Math.Abs(w2.CenterY - targetCenter) > rowYTol) continue;

                        // Words within 3.5 units horizontally count as overlapping.
                        double overlapStart = Math.Max(w2.X, nx);
                        double overlapEnd = Math.Min(w2.X + w2.W, nx + w);
                        if (overlapEnd <= overlapStart - 3.5) continue;
                        overlaps.Add(w2);
                    }

                    // In table layouts nothing is added or replaced; at most the digits of a
                    // single overlapping word get their separator back.
                    if (isTableLayout || isTestIdentTableLayout)
                    {
                        if (overlaps.Count == 1)
                        {
                            var blockWord = overlaps[0];
                            // Example: an existing "123" and a Paddle "1.23" have equal digits, so
                            // the word becomes "1.23"; differing digits leave it untouched.
                            if (Regex.IsMatch(blockWord.Text, @"^\d{2,5}$") && Regex.IsMatch(rawText, @"^\d+[.,]\d+$"))
                            {
                                string blockWordNormalized = rawText.Replace(".", "").Replace(",", "");
                                if (string.Equals(blockWord.Text, blockWordNormalized, StringComparison.Ordinal))
                                {
                                    blockWord.Text = rawText; // restore decimal separator, e.g. 1.23 instead of 123
                                }
                            }
                        }
                        continue;
                    }

                    // With no overlap the bar for new words is higher: metric names only count in
                    // the left column, and other text needs a score of 0.78.
                    if (overlaps.Count == 0)
                    {
                        // Only inject when Paddle is high-confidence, otherwise we create duplicates
                        bool safeMerge = (isMetric && nx < 220) || isUnit || isScientific || ((isDecimal && region.Score >= 0.55f) || region.Score >= 0.78f);

                        // Prevents adding a word whose text already exists anywhere in the same
                        // row band.
                        bool alreadyHasExact = target.Any(w2 => Math.Abs(w2.CenterY - targetCenter) <= rowYTol && string.Equals(w2.Text, rawText, StringComparison.OrdinalIgnoreCase));

                        if (safeMerge && !alreadyHasExact)
                            target.Add(new NormalizedOcrWord { Text = rawText, X = nx, Y = targetY, W = w, H = targetHeight });
                        continue;
                    }

                    // The overlapped words are joined left to right; when they already equal the
                    // Paddle text, nothing changes.
                    string joined = string.Join(" ", overlaps.OrderBy(w2 => w2.X).Select(w2 => w2.Text));
                    if (!string.Equals(joined, rawText, StringComparison.Ordinal))
                    {
                        bool joinedLooksScientific = joined.Contains("10^") || joined.Contains('·') || joined.Contains('•') || joined.Contains('×');

                        // Reject broken scientific notation that lost its caret, e.g. "8,103"
                        bool isNotFreeFormMathSyntax = !Regex.IsMatch(rawText, @"^[1-9][.,]10(?:[2-9]|1[0-2])$");

                        // When the existing words already look scientific, they are replaced only
                        // by text that also contains "10^", so "8x10^3" is not overwritten by a
                        // weaker reading.
                        bool isSafe = isNotFreeFormMathSyntax && (!joinedLooksScientific || rawText.Contains("10^"));

                        // Otherwise require high confidence for the replacement
                        if (isSafe && !((isMetric && nx < 220) || isUnit || isScientific) && !(isDecimal && region.Score >= 0.55f && !Regex.IsMatch(joined, @"^\d+[.,]\d+$")))
                            isSafe = region.Score >= 0.8f;

                        // A replacement passes directly for left-column metrics, units and
                        // scientific text, or for a decimal scoring at least 0.55 over a joined
                        // text that is not already a decimal; all other text needs 0.8.
                        if (isSafe)
                        {
                            // All overlapped fragments are collapsed into one word that spans
                            // Paddle's box at the compact row height.
                            foreach (var overlap in overlaps) target.Remove(overlap);
                            target.Add(new NormalizedOcrWord { Text = rawText, X = nx, Y = targetY, W = w, H = targetHeight });
                        }
                    }
                }
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Builds a German, LSTM-only Tesseract engine. When both the program and AppData data
        /// files exist, the AppData copy is used if it is newer or larger; otherwise the program
        /// copy is used when present, and failing that the AppData copy, which is downloaded first
        /// if missing. Any exception returns null.
        /// </summary>
        private static async Task<Tesseract.TesseractEngine?> TryCreateTesseractEngineAsync()
        {
            try
            {
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string tessPath = Path.Combine(appDir, "tessdata");
                string engineFile = Path.Combine(tessPath, "deu.traineddata");
                
                string appDataTessDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2",
                    "tessdata");
                Directory.CreateDirectory(appDataTessDir);
                string appDataDeuFile = Path.Combine(appDataTessDir, "deu.traineddata");

                // Wenn beide existieren: nimm die neuere bzw. größere AppData-Datei, sonst die aus dem Programmverzeichnis.
                if (File.Exists(engineFile) && File.Exists(appDataDeuFile))
                {
                    var programFileInfo = new FileInfo(engineFile);
                    var appDataFileInfo = new FileInfo(appDataDeuFile);

                    // Either condition on its own is enough, so a newer but smaller AppData file
                    // still wins.
                    string chosenPath = (appDataFileInfo.LastWriteTimeUtc > programFileInfo.LastWriteTimeUtc || appDataFileInfo.Length > programFileInfo.Length)
                        ? appDataTessDir
                        : tessPath;
                        
                    return new Tesseract.TesseractEngine(chosenPath, "deu", Tesseract.EngineMode.LstmOnly);
                }
                else if (File.Exists(engineFile))
                {
                    return new Tesseract.TesseractEngine(tessPath, "deu", Tesseract.EngineMode.LstmOnly);
                }
                else
                {
                    // Load automatically from AppData or fetch from GitHub
                    if (!File.Exists(appDataDeuFile))
                    {
                        // Downloads only when neither data file exists.
                        byte[] trainedData = await SharedHttpClient.GetByteArrayAsync("https://github.com/tesseract-ocr/tessdata_fast/raw/main/deu.traineddata");
                        // A rejected download is not written, so it is tried again on the next
                        // call.
                        if (trainedData != null && trainedData.Length > 500000) // Plausibilitätsprüfung der Dateigröße
                            await File.WriteAllBytesAsync(appDataDeuFile, trainedData);
                    }

                    if (File.Exists(appDataDeuFile))
                    {
                        return new Tesseract.TesseractEngine(appDataTessDir, "deu", Tesseract.EngineMode.LstmOnly);
                    }
                }
            }
            catch
            {
                // Falls Tesseract trotz Downloadversuch blockiert oder offline ist, fail lautlos.
            }

            // Reached when no data file is available or an exception occurred.
            return null;
        }
    }
}

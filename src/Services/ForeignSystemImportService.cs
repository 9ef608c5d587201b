/*
 * Imports patients, notes and files from another practice program's export in two steps that share
 * only the list of preview items. AnalyzeImportAsync unpacks a .zip to a temporary folder if
 * needed, reads the first patient table and an optional notes sheet, maps each column title to a
 * field key, and pairs each row with an existing patient by name and birth date. The items it
 * returns carry the parsed patient, the match, the notes and the path of the patient's file
 * folder; the caller sets each item's choice before ExecuteImportAsync runs. ExecuteImportAsync
 * creates or fills patients, saves the notes and copies the files, collecting counts and
 * per-patient errors in a report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClosedXML.Excel;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Import from another practice program's export: a patient table (.xlsx, .csv or .html), or a
    /// .zip holding such a table and one folder of files per patient (named by the patient's ID in
    /// the other system). The analysis only reads and matches; the import writes the patients
    /// chosen in the preview, their notes and their files.
    /// </summary>
    public class ForeignSystemImportService : IForeignSystemImportService
    {
        /// <summary>
        /// The database used both to read existing patients for matching and to write imported
        /// patients and notes.
        /// </summary>
        private readonly IDatabaseService _databaseService;

        public ForeignSystemImportService(IDatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        /// <summary>
        /// Progress steps are 5 % before reading, 40 % after reading the table and 100 % at the
        /// end.
        /// </summary>
        public async Task<List<ImportPreviewItem>> AnalyzeImportAsync(string sourcePath, IProgress<ImportProgress> progress)
        {
            progress?.Report(new ImportProgress { Percentage = 5, Message = "Lese Export..." });
            string tablePath = sourcePath;
            string? archiveRoot = null;
            // The archive is unpacked into a fresh temporary folder; it has to stay in place
            // because the preview items point into it and ExecuteImportAsync copies files from
            // there.
            if (string.Equals(Path.GetExtension(sourcePath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                archiveRoot = Path.Combine(Path.GetTempPath(), "SolreToImport_" + Guid.NewGuid().ToString("N"));
                ZipFile.ExtractToDirectory(sourcePath, archiveRoot);
                // Takes the first table file found anywhere in the archive and throws when there
                // is none.
                tablePath = Directory.EnumerateFiles(archiveRoot, "*.*", SearchOption.AllDirectories)
                    .FirstOrDefault(f => IsTable(f))
                    ?? throw new InvalidDataException("Im ZIP-Archiv wurde keine Patiententabelle (.xlsx, .csv, .html) gefunden.");
            }

            var (rows, noteRows) = ReadTables(tablePath);
            progress?.Report(new ImportProgress { Percentage = 40, Message = $"{rows.Count} Zeilen gelesen, suche Duplikate..." });

            // All existing patients are loaded once and matched in memory for every row.
            var existing = await _databaseService.GetAllPatientsAsync();
            var items = new List<ImportPreviewItem>();
            foreach (var row in rows)
            {
                var patient = ToPatient(row);
                // Rows with neither first nor last name are dropped, e.g. totals or separator
                // rows.
                if (string.IsNullOrWhiteSpace(patient.Nachname) && string.IsNullOrWhiteSpace(patient.Vorname)) continue;
                string foreignId = Get(row, "id");
                var match = FindMatch(existing, patient);
                var item = new ImportPreviewItem(match != null)
                {
                    ForeignId = foreignId,
                    ParsedPatient = patient,
                    MatchedPatient = match,
                    SidebarNote = Get(row, "notiz"),
                    ExcelNotes = noteRows.Where(n => foreignId.Length > 0 && Get(n, "id") == foreignId).Select(ToNote).ToList(),
                    ArchivePath = FindArchiveFolder(archiveRoot, foreignId)
                };
                items.Add(item);
            }
            progress?.Report(new ImportProgress { Percentage = 100, Message = $"{items.Count} Patienten gefunden." });
            return items;
        }

        public async Task<ImportReport> ExecuteImportAsync(List<ImportPreviewItem> itemsToImport, IProgress<ImportProgress> progress)
        {
            var report = new ImportReport();
            // Skipped items are removed first, so the progress percentage counts only items that
            // are processed.
            var todo = itemsToImport.Where(i => !i.IsSkip).ToList();
            for (int n = 0; n < todo.Count; n++)
            {
                var item = todo[n];
                // Reported before each item: the third of four items (n = 2) shows 50 %.
                progress?.Report(new ImportProgress { Percentage = (int)(100.0 * n / Math.Max(1, todo.Count)), Message = $"Importiere {item.DisplayName}..." });
                try
                {
                    PatientEntity target;
                    // A merge needs a matched patient; otherwise the parsed patient is saved as a
                    // new one.
                    if (item.IsMerge && item.MatchedPatient != null)
                    {
                        target = item.MatchedPatient;
                        // Only blank fields of the existing patient are filled, so data already in
                        // the database is kept.
                        MergeInto(target, item.ParsedPatient);
                        target.ModifiedAt = DateTime.Now;
                        await _databaseService.SavePatientAsync(target);
                    }
                    else
                    {
                        target = item.ParsedPatient;
                        await _databaseService.SavePatientAsync(target);
                        // Only new patients are counted; merged ones are not.
                        report.PatientsCreated++;
                    }

                    if (!string.IsNullOrWhiteSpace(item.SidebarNote))
                    {
                        // The sidebar note becomes one "Notiz" entry and is counted with the
                        // documentation notes.
                        await _databaseService.SavePatientNoteAsync(new PatientNoteEntity { PatientId = target.Id, Kategorie = "Notiz", Inhalt = item.SidebarNote.Trim() });
                        report.TreatmentsCreated++;
                    }
                    foreach (var note in item.ExcelNotes)
                    {
                        // A note with a subject gets the subject as its first line, followed by
                        // the text.
                        string text = string.IsNullOrWhiteSpace(note.Title) ? note.Text : note.Title + "\n" + note.Text;
                        // The note's timestamp is used for its period start and both audit dates,
                        // so it sorts by the time given in the export.
                        await _databaseService.SavePatientNoteAsync(new PatientNoteEntity
                        {
                            PatientId = target.Id,
                            Kategorie = "Dokumentation",
                            Inhalt = text,
                            ZeitraumVon = note.Timestamp,
                            CreatedAt = note.Timestamp,
                            ModifiedAt = note.Timestamp
                        });
                        report.TreatmentsCreated++;
                    }

                    if (item.HasArchive)
                    {
                        string docDir = SafeFile.GetWritablePatientDocFolder(target.Id);
                        Directory.CreateDirectory(docDir);
                        // Files from all subfolders land flat in the patient's document folder; a
                        // later file with the same name replaces an earlier one.
                        foreach (var file in Directory.EnumerateFiles(item.ArchivePath, "*.*", SearchOption.AllDirectories))
                        {
                            File.Copy(file, Path.Combine(docDir, Path.GetFileName(file)), true);
                            // Any file whose name contains "rezept", ignoring case, is counted as
                            // a prescription, all others as documents.
                            if (Path.GetFileName(file).Contains("rezept", StringComparison.OrdinalIgnoreCase)) report.PrescriptionsImported++;
                            else report.DocumentsImported++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error ends only this item; the patient may already be saved when a later
                    // note or file step throws, and the loop moves on to the next item.
                    report.ErrorLogs.Add($"{item.DisplayName}: {ex.Message}");
                }
            }
            progress?.Report(new ImportProgress { Percentage = 100, Message = "Import abgeschlossen." });
            return report;
        }

        // ---------- Lesen der Tabellen ----------

        private static bool IsTable(string path) =>
            new[] { ".xlsx", ".csv", ".html", ".htm" }.Contains(Path.GetExtension(path).ToLowerInvariant());

        /// <summary>
        /// The patient rows, and the note rows of a second sheet (Excel only) that has an ID and a
        /// text column. Each row maps a normalized column key (see <see cref="KeyOf"/>) to its value.
        /// </summary>
        private static (List<Dictionary<string, string>> Patients, List<Dictionary<string, string>> Notes) ReadTables(string path)
        {
            // ".html" and ".htm" both reach the HTML reader in the default branch.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".xlsx":
                    using (var wb = new XLWorkbook(path))
                    {
                        // Each sheet's used range becomes rows of display strings; a sheet with no
                        // used range yields no rows.
                        var sheets = wb.Worksheets.Select(ws => ToRows(ws.RangeUsed()?.Rows().Select(r => r.Cells().Select(c => c.GetFormattedString()).ToList()) ?? Enumerable.Empty<List<string>>())).ToList();
                        // The first sheet is always taken as the patient table.
                        var patients = sheets.FirstOrDefault() ?? new();
                        // The notes sheet is the first later sheet whose first data row has both
                        // an "id" and a "text" column; CSV and HTML exports have no notes.
                        var notes = sheets.Skip(1).FirstOrDefault(s => s.Count > 0 && s[0].ContainsKey("id") && s[0].ContainsKey("text")) ?? new();
                        return (patients, notes);
                    }
                case ".csv":
                    return (ToRows(ReadCsv(File.ReadAllText(path, Encoding.UTF8))), new());
                default:
                    return (ToRows(ReadHtmlTable(File.ReadAllText(path, Encoding.UTF8))), new());
            }
        }

        /// <summary>
        /// The first row is the header; its titles are turned into field keys and the later rows
        /// are keyed by them.
        /// </summary>
        private static List<Dictionary<string, string>> ToRows(IEnumerable<List<string>> table)
        {
            var result = new List<Dictionary<string, string>>();
            List<string>? header = null;
            foreach (var cells in table)
            {
                if (header == null) { header = cells.Select(KeyOf).ToList(); continue; }
                // Blank rows are skipped so they do not become empty patients.
                if (cells.All(string.IsNullOrWhiteSpace)) continue;
                var row = new Dictionary<string, string>();
                for (int i = 0; i < header.Count && i < cells.Count; i++)
                    if (header[i].Length > 0 && !row.ContainsKey(header[i])) row[header[i]] = cells[i].Trim();
                result.Add(row);
            }
            return result;
        }

        /// <summary>Maps a column title of the other program to the field it holds ("" when unknown).</summary>
        private static string KeyOf(string title)
        {
            // Lowercases, keeps letters and digits only, then spells out umlauts and ß:
            // "Geb.-Datum" becomes "gebdatum" and "Straße" becomes "strasse".
            string t = new string((title ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray())
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
            // Exact matches are tried in order; "name" alone is read as the last name.
            if (t is "id" or "nr" or "patientid" or "patientennr" or "patientennummer" or "kundennummer" or "kdnr") return "id";
            if (t is "vorname") return "vorname";
            if (t is "nachname" or "name" or "familienname") return "nachname";
            // Any title starting with "geb", such as "gebdatum" or "geburtstag", is the birth
            // date.
            if (t.StartsWith("geb")) return "geburtsdatum";
            if (t is "strasse" or "str" or "adresse" or "anschrift") return "strasse";
            if (t is "plz" or "postleitzahl") return "plz";
            if (t is "ort" or "stadt" or "wohnort") return "ort";
            if (t is "telefon" or "tel" or "telefonnummer" or "festnetz") return "telefon";
            if (t is "mobil" or "handy" or "mobiltelefon") return "mobil";
            if (t is "email" or "mail") return "email";
            if (t is "geschlecht") return "geschlecht";
            if (t is "titel") return "titel";
            if (t is "beruf") return "beruf";
            if (t is "hausarzt") return "hausarzt";
            // Any title starting with "versicher" is the insurance status.
            if (t.StartsWith("versicher")) return "versicherung";
            if (t is "notiz" or "bemerkung" or "hinweis" or "info") return "notiz";
            if (t is "datum" or "zeitpunkt") return "datum";
            if (t is "titelnotiz" or "betreff" or "ueberschrift") return "betreff";
            if (t is "text" or "eintrag" or "behandlung" or "inhalt") return "text";
            return string.Empty;
        }

        /// <summary>Splits CSV text; the separator is ';' when the first line holds one, else ','.</summary>
        private static List<List<string>> ReadCsv(string text)
        {
            // Only the first line decides the separator: a header with a semicolon makes every row
            // semicolon-separated.
            char sep = text.Split('\n')[0].Contains(';') ? ';' : ',';
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote is a literal quote, so "a""b" reads as a"b,
                    // and separators or line breaks stay part of the cell.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cell.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == sep) { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\n') { row.Add(cell.ToString().TrimEnd('\r')); cell.Clear(); rows.Add(row); row = new List<string>(); }
                else cell.Append(c);
            }
            // Keeps the last row when the text does not end with a line break.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString().TrimEnd('\r')); rows.Add(row); }
            return rows;
        }

        /// <summary>The rows of the first table of an HTML export, cell markup stripped.</summary>
        private static List<List<string>> ReadHtmlTable(string html)
        {
            // Only the first table of the page is read; the match is lazy, so it ends at the first
            // closing tag.
            var table = Regex.Match(html, @"<table\b.*?</table>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Value;
            // Each row yields its header and data cells in order, with line-break tags turned into
            // newlines, other tags removed and entities decoded; rows without cells are dropped.
            return Regex.Matches(table, @"<tr\b.*?</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .Select(tr => Regex.Matches(tr.Value, @"<t[hd]\b[^>]*>(.*?)</t[hd]>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                    .Select(td => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(td.Groups[1].Value, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", "")).Trim())
                    .ToList())
                .Where(r => r.Count > 0)
                .ToList();
        }

        // ---------- Zuordnung ----------

        private static string Get(Dictionary<string, string> row, string key) =>
            row.TryGetValue(key, out var v) ? v : string.Empty;

        /// <summary>
        /// German dates are tried first, then invariant ones: "03.04.1980" is 3 April 1980; text
        /// that neither reads gives null.
        /// </summary>
        private static DateTime? ParseDate(string s) =>
            DateTime.TryParse(s, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out var d) ? d
            : DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : null;

        private static PatientEntity ToPatient(Dictionary<string, string> row)
        {
            var p = new PatientEntity
            {
                Vorname = Get(row, "vorname"),
                Nachname = Get(row, "nachname"),
                Geburtstag = ParseDate(Get(row, "geburtsdatum")),
                Strasse = Get(row, "strasse"),
                PLZ = Get(row, "plz"),
                Ort = Get(row, "ort"),
                KontaktInfo = Get(row, "telefon"),
                Mobiltelefon = Get(row, "mobil"),
                Email = Get(row, "email"),
                Titel = Get(row, "titel"),
                Beruf = Get(row, "beruf"),
                Hausarzt = Get(row, "hausarzt"),
                VersicherungsStatus = Get(row, "versicherung")
            };
            // Gender is set only when given, so the entity's own default stays otherwise.
            if (Get(row, "geschlecht").Length > 0) p.Geschlecht = Get(row, "geschlecht");
            return p;
        }

        /// <summary>
        /// A note without a readable date is stamped with the time of the analysis.
        /// </summary>
        private static ImportedNoteEntry ToNote(Dictionary<string, string> row) => new()
        {
            Timestamp = ParseDate(Get(row, "datum")) ?? DateTime.Now,
            Title = Get(row, "betreff"),
            Text = Get(row, "text")
        };

        /// <summary>Same first and last name (ignoring case) and, where both are known, the same birth date.</summary>
        private static PatientEntity? FindMatch(IEnumerable<PatientEntity> existing, PatientEntity parsed) =>
            existing.FirstOrDefault(e =>
                string.Equals(e.Nachname?.Trim(), parsed.Nachname.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Vorname?.Trim(), parsed.Vorname.Trim(), StringComparison.OrdinalIgnoreCase)
                && (e.Geburtstag == null || parsed.Geburtstag == null || e.Geburtstag.Value.Date == parsed.Geburtstag.Value.Date));

        /// <summary>
        /// Birth date is handled separately in MergeInto; gender is not listed, so a merge never
        /// changes it.
        /// </summary>
        private static readonly string[] ImportedFields =
        {
            nameof(PatientEntity.Vorname), nameof(PatientEntity.Nachname), nameof(PatientEntity.Strasse), nameof(PatientEntity.PLZ),
            nameof(PatientEntity.Ort), nameof(PatientEntity.KontaktInfo), nameof(PatientEntity.Mobiltelefon), nameof(PatientEntity.Email),
            nameof(PatientEntity.Titel), nameof(PatientEntity.Beruf), nameof(PatientEntity.Hausarzt), nameof(PatientEntity.VersicherungsStatus)
        };

        /// <summary>Fills only the imported fields of the existing patient that are still empty.</summary>
        private static void MergeInto(PatientEntity target, PatientEntity source)
        {
            // The birth date is taken only when the existing patient has none.
            if (target.Geburtstag == null) target.Geburtstag = source.Geburtstag;
            foreach (var name in ImportedFields)
            {
                // All names come from nameof, so the property lookup finds each of them.
                var prop = typeof(PatientEntity).GetProperty(name)!;
                // A field is copied only when it is blank in the database and filled in the
                // import.
                if (string.IsNullOrWhiteSpace(prop.GetValue(target) as string) && !string.IsNullOrWhiteSpace(prop.GetValue(source) as string))
                    prop.SetValue(target, prop.GetValue(source));
            }
        }

        private static string FindArchiveFolder(string? root, string foreignId)
        {
            // Without an unpacked archive or a foreign ID there is no file folder.
            if (root == null || foreignId.Length == 0) return string.Empty;
            // The first folder at any depth whose name equals the foreign ID, ignoring case, is
            // the patient's file folder.
            return Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), foreignId, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }
    }
}

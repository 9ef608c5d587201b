/*
 * Imports data from an older practice database into the current one and defines the row shapes
 * used to read it, plus a view model for dunning lists. MigrateFromOldDatabaseAsync first copies
 * two XML libraries from the old file's folder into the user's Documents, then opens the old
 * SQLite file and checks its table list. It moves patients, notes and file entries through
 * IDatabaseService in that order, and collects service articles into a list it returns. Most
 * legacy tables may carry one of several names, matched without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using SQLite;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Its only state is the database service handed in, and the migration writes all imported
    /// patients and notes through it.
    /// </summary>
    public class DataMigrationService : IDataMigrationService
    {
        private readonly IDatabaseService _dbService;

        public DataMigrationService(IDatabaseService dbService)
        {
            _dbService = dbService;
        }

        /// <summary>
        /// Tries the fixed format dd.MM.yyyy on the trimmed text first, so "05.03.1980" always
        /// means 5 March 1980, and only then falls back to current-culture parsing. Blank or
        /// unparsable input gives null rather than an exception.
        /// </summary>
        private DateTime? ParseDateSafe(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return null;
            if (DateTime.TryParseExact(val.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                return dt;
            if (DateTime.TryParse(val, out DateTime dt2))
                return dt2;
            return null;
        }

        // ==========================================
        // 1. MIGRATION VON EXTERNER SQLITE-DATENBANK
        // ==========================================
        public async Task<(int Patients, int Users, int Invoices, List<LeistungItem> Leistungen, List<InvoiceTemplate> Templates)> MigrateFromOldDatabaseAsync(string oldDbPath)
        {
            // The second and third counters are never incremented below, so those tuple slots
            // return zero and the template list returns empty; only patients and service articles
            // carry data.
            if (!File.Exists(oldDbPath)) throw new FileNotFoundException("Die alte Datenbankdatei wurde nicht gefunden.");

            int importedPatients = 0;
            int importedInvoices = 0;
            int importedCashbook = 0;
            var leistungen = new List<LeistungItem>();
            var templates = new List<InvoiceTemplate>();

            string? oldDir = Path.GetDirectoryName(oldDbPath);
            if (!string.IsNullOrEmpty(oldDir))
            {
                // The copies overwrite files of the same name in the target folder, and they
                // happen before the database is opened, so they remain even if the migration later
                // throws.
                string targetXmlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");
                if (!Directory.Exists(targetXmlPath)) Directory.CreateDirectory(targetXmlPath);
                string oldTherapieXml = Path.Combine(oldDir, "therapie_bausteine.xml");
                string oldHausaufgabenXml = Path.Combine(oldDir, "hausaufgaben_bibliothek.xml");
                if (File.Exists(oldTherapieXml)) File.Copy(oldTherapieXml, Path.Combine(targetXmlPath, "therapie_bausteine.xml"), true);
                if (File.Exists(oldHausaufgabenXml)) File.Copy(oldHausaufgabenXml, Path.Combine(targetXmlPath, "hausaufgaben_bibliothek.xml"), true);
            }

            // The try/finally below closes this connection whether the import completes or an
            // exception escapes, for example from the patient block, which has no catch of its
            // own.
            var oldDb = new SQLiteAsyncConnection(oldDbPath, true);

            try
            {
                // Only the name column is read, and ColumnInfo serves as a convenient type with a
                // Name property to receive it.
                var tables = await oldDb.QueryAsync<SQLiteConnection.ColumnInfo>("SELECT name FROM sqlite_master WHERE type='table';");
                var tableNames = tables.Select(t => t.Name).ToList();

                // A. Patienten migrieren
                if (tableNames.Contains("Patients"))
                {
                    // This check uses case-sensitive List.Contains, so a table named "patients" is
                    // not caught here and none of the fallback names below match it either.
                    var oldPats = await oldDb.QueryAsync<PatientEntity>("SELECT * FROM Patients");
                    foreach (var p in oldPats)
                    {
                        // Rows from a "Patients" table keep their stored Id and get a fresh Id
                        // only when none is stored.
                        if (string.IsNullOrWhiteSpace(p.Id)) p.Id = Guid.NewGuid().ToString("N");
                        await _dbService.SavePatientAsync(p);
                        importedPatients++;
                    }
                }
                else
                {
                    // Patients from older layouts are copied field by field into PatientEntity,
                    // and a missing surname becomes "Unbekannt".
                    string patTable = FindTable(new[] { "Patienten", "Patient", "DbPatient" }, ref tableNames);
                    if (!string.IsNullOrEmpty(patTable))
                    {
                        var oldPats = await oldDb.QueryAsync<V1DbPatient>($"SELECT * FROM {patTable}");
                        foreach (var p in oldPats)
                        {
                            DateTime? convertedGeb = ParseDateSafe(p.Geburtstag);
                            // A birthday that parses but lies before 1901, such as 01.01.1900, is
                            // stored as no birthday at all.
                            if (convertedGeb.HasValue && convertedGeb.Value.Year < 1901)
                                convertedGeb = null;

                            var newPatient = new PatientEntity
                            {
                                Id = string.IsNullOrWhiteSpace(p.Id) ? Guid.NewGuid().ToString("N") : p.Id,
                                Vorname = p.Vorname ?? "",
                                Nachname = p.Nachname ?? "Unbekannt",
                                Strasse = p.Strasse ?? "",
                                Hausnummer = p.Hausnummer ?? "",
                                PLZ = p.Plz ?? "",
                                Ort = p.Ort ?? "",
                                KontaktInfo = p.KontaktInfo ?? "",
                                WichtigeInfo = p.WichtigeInfo ?? "",
                                Geburtstag = convertedGeb
                            };
                            await _dbService.SavePatientAsync(newPatient);
                            importedPatients++;
                        }
                    }
                }

                // B. Akte / Notizen einlesen (mit Duplikat-Schutz):
                var notesTables = new[] { "DbPatientNote", "PatientNotes", "PatientenNotizen", "Notizen" };
                // Every matching notes table is read, not just the first, so an old file holding
                // both "Notizen" and "PatientNotes" imports both.
                foreach (var tName in notesTables)
                {
                    string? existingNoteTable = tableNames.FirstOrDefault(t => t.Equals(tName, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(existingNoteTable) == true)
                    {
                        try
                        {
                            var v1Notes = await oldDb.QueryAsync<V1DbPatientNote>($"SELECT * FROM {existingNoteTable}");
                            
                            // Performance Cache initialisieren pro Tabelle:
                            var patientNotesCache = new Dictionary<string, List<PatientNoteEntity>>();

                            // A failure anywhere in one table is swallowed by the empty catch,
                            // which ends that table's import silently while keeping notes already
                            // saved from it.
                            foreach (var akte in v1Notes)
                            {
                                if (string.IsNullOrWhiteSpace(akte.Inhalt)) continue;
                                
                                DateTime datum = DateTime.Today;
                                // TryParse overwrites datum with DateTime.MinValue when it fails,
                                // so the reset to today is needed; unlike ParseDateSafe, this
                                // parse uses the current culture only.
                                if (!string.IsNullOrWhiteSpace(akte.Datum) && !DateTime.TryParse(akte.Datum, out datum))
                                    datum = DateTime.Today;

                                string pId = !string.IsNullOrWhiteSpace(akte.PatientId) ? akte.PatientId : "Unbekannt";

                                string kat = !string.IsNullOrWhiteSpace(akte.Kategorie) ? akte.Kategorie : "Behandlung";
                                // Old categories are renamed: blank or "Allgemein" becomes
                                // "Behandlung" and "NEM" becomes "Hausaufgabe"; any other value
                                // passes through unchanged.
                                if (kat == "Allgemein") kat = "Behandlung";
                                if (kat == "NEM") kat = "Hausaufgabe";

                                // Schutz vor Duplikaten bei verschachtelten Durchläufen im Cache prüfen:
                                if (!patientNotesCache.ContainsKey(pId))
                                {
                                    // Each patient's existing notes are fetched once per table and
                                    // kept in the cache for the remaining rows.
                                    patientNotesCache[pId] = await _dbService.GetNotesForPatientAsync(pId);
                                }

                                // A note counts as a duplicate when category and content match
                                // exactly and the creation date falls on the same calendar day;
                                // the time of day is ignored.
                                bool exists = patientNotesCache[pId].Any(n => n.Kategorie == kat && n.Inhalt == akte.Inhalt && n.CreatedAt.Date == datum.Date);

                                if (!exists) 
                                { 
                                    var newNote = new PatientNoteEntity 
                                    { 
                                        PatientId = pId, 
                                        Kategorie = kat, 
                                        Inhalt = akte.Inhalt, 
                                        ZeitraumVon = ParseDateSafe(akte.ZeitraumVon), 
                                        ZeitraumBis = ParseDateSafe(akte.ZeitraumBis), 
                                        CreatedAt = datum 
                                    }; 
                                    await _dbService.SavePatientNoteAsync(newNote); 
                                    // Adding the saved note to the cache lets a repeated row later
                                    // in the same table be caught without another database call.
                                    patientNotesCache[pId].Add(newNote); // Cache ebenfalls aktualisieren
                                }
                            }
                        }
                        catch { }
                    }
                }

                // C. Dateien / Dokumente importieren (Als Datei-Vermerke)
                string dateiTable = FindTable(new[] { "PatientenDateien", "PatientDateien", "DbPatientDatei", "Dateien" }, ref tableNames);
                // Only the first table found is used, and each file entry becomes a note of
                // category "Dokument" holding just the file name. Unlike the notes block, no
                // duplicate check is made here.
                if (!string.IsNullOrEmpty(dateiTable))
                {
                    try
                    {
                        var datei = await oldDb.QueryAsync<V1DbPatientDatei>($"SELECT * FROM {dateiTable}");
                        foreach (var d in datei)
                        {
                            string pId = !string.IsNullOrWhiteSpace(d.PatientId) ? d.PatientId : "Unbekannt";
                            DateTime datum = ParseDateSafe(d.Datum) ?? DateTime.Today;

                            // Dateiname is preferred, Name is the fallback, and a row where both
                            // are blank is skipped.
                            string filenameTitle = !string.IsNullOrWhiteSpace(d.Dateiname) ? d.Dateiname : d.Name;
                            if (!string.IsNullOrWhiteSpace(filenameTitle))
                            {
                                var fileNote = new PatientNoteEntity
                                {
                                    PatientId = pId,
                                    Kategorie = "Dokument",
                                    Inhalt = filenameTitle,
                                    CreatedAt = datum
                                };
                                await _dbService.SavePatientNoteAsync(fileNote);
                            }
                        }
                    }
                    catch { }
                }

                // D. Leistungen-Artikel / Bausteine
                string leisTable = FindTable(new[] { "LeistungsArtikel", "Artikel", "Leistungen", "LeistungItem", "Gebueh", "Services" }, ref tableNames);
                // Service articles are not saved here; they are only collected into the returned
                // list, and rows without a name are dropped.
                if (!String.IsNullOrEmpty(leisTable))
                {
                    try
                    {
                        var artikel = await oldDb.QueryAsync<V1DbLeistung>($"SELECT * FROM {leisTable}");
                        foreach (var a in artikel)
                        {
                            if (!string.IsNullOrWhiteSpace(a.Name))
                            {
                                // A factor of zero or below becomes 1.0, so a row stored with 0 is
                                // priced at its plain price, while 2.3 is kept as it is.
                                leistungen.Add(new LeistungItem {
                                    Ziffer = a.Ziffer ?? "", 
                                    Name = a.Name, 
                                    Preis = a.Preis, 
                                    Faktor = a.Faktor > 0 ? a.Faktor : 1.0m
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                await oldDb.CloseAsync();
            }

            return (importedPatients, importedInvoices, importedCashbook, leistungen, templates);
        }

        /// <summary>
        /// Because the search runs over the actual table list, the table that comes first in
        /// sqlite_master order wins, not the first name in the candidate list. It returns an empty
        /// string when nothing matches.
        /// </summary>
        private string FindTable(string[] possibleNames, ref List<string> actualTables)
        {
            return actualTables.FirstOrDefault(t => possibleNames.Contains(t, StringComparer.OrdinalIgnoreCase)) ?? "";
        }

        /// <summary>
        /// The V1 shapes are filled by sqlite-net column-name mapping; a missing column keeps the
        /// empty-string default, but a NULL column gives null, which is why the mapping code
        /// applies its null fallbacks.
        /// </summary>
        public class V1DbPatient { public string Id { get; set; } = string.Empty; public string Vorname { get; set; } = string.Empty; public string Nachname { get; set; } = string.Empty; public string Strasse { get; set; } = string.Empty; public string Hausnummer { get; set; } = string.Empty; public string Plz { get; set; } = string.Empty; public string Ort { get; set; } = string.Empty; public string Geburtstag { get; set; } = string.Empty; public string KontaktInfo { get; set; } = string.Empty; public string WichtigeInfo { get; set; } = string.Empty; }
        public class V1DbPatientNote { public string PatientId { get; set; } = string.Empty; public string Kategorie { get; set; } = string.Empty; public string Inhalt { get; set; } = string.Empty; public string Datum { get; set; } = string.Empty; public string ZeitraumVon { get; set; } = string.Empty; public string ZeitraumBis { get; set; } = string.Empty; }
        public class V1DbPatientDatei { public string PatientId { get; set; } = string.Empty; public string Name { get; set; } = string.Empty; public string Dateiname { get; set; } = string.Empty; public string Datum { get; set; } = string.Empty; }
        public class V1DbLeistung { public string Ziffer { get; set; } = string.Empty; public string Name { get; set; } = string.Empty; public decimal Preis { get; set; } public decimal Faktor { get; set; } }
    }
    
    /// <summary>
    /// Holds one unpaid invoice with its patient for a dunning list, and its read-only properties
    /// supply formatted text for display.
    /// </summary>
    public class DunningCandidate { 
        public InvoiceEntity Invoice { get; set; } = new(); 
        public PatientEntity Patient { get; set; } = new(); 
        public string PatientName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public decimal Open { get; set; } = 0m;
        /// <summary>
        /// The candidate starts at level 1 and is selected by default, so a new entry is included
        /// unless it is unchecked.
        /// </summary>
        public int NextLevel { get; set; } = 1;
        public bool IsSelected { get; set; } = true; 
        /// <summary>
        /// An address counts only if it is non-blank and contains '@'; otherwise ContactText shows
        /// "keine E-Mail".
        /// </summary>
        public bool HasEmail => !string.IsNullOrWhiteSpace(Email) && Email.Contains('@');
        public string RechnungsNummer => Invoice.RechnungsNummer;
        public string DatumText => Invoice.RechnungsDatum.ToString("dd.MM.yyyy");
        /// <summary>
        /// N2 formats with the current culture's separators, then appends the euro sign, for
        /// example "1.234,50 €" under German settings.
        /// </summary>
        public string OpenText => $"{Open:N2} €";
        /// <summary>
        /// The level text comes from DunningAssistantService.LevelName, called with NextLevel.
        /// </summary>
        public string LevelText => DunningAssistantService.LevelName(NextLevel);
        public string ContactText => HasEmail ? Email : ("keine E-Mail");
    }
}

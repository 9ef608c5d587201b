/*
 * Backs up the public base tables of a PostgreSQL database into a zip archive as one JSON-lines
 * entry per table under CloudData/, and restores them from such an archive. Export reads each
 * table through row_to_json and writes one line per row. Restore first writes an encrypted safety
 * export of the current state. It then works inside one transaction: it truncates with CASCADE the
 * tables found in both archive and database, inserts rows in batches of 200 in foreign-key order,
 * and resets serial sequences. CloudReconcileHelper runs a cloud comparison, asks the user, then
 * repeats it in apply mode behind a progress window.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services;

/// <summary>Sicherung und Wiederherstellung der Cloud-Datenbank (PostgreSQL).</summary>
public static class CloudBackupHelper
{
    /// <summary>
    /// ContainsCloudData and RestoreAsync find table entries by this prefix plus a ".jsonl" suffix,
    /// case-insensitively, so exported entry names must keep both.
    /// </summary>
    public const string Folder = "CloudData/";

    /// <summary>
    /// Adds a 15-second connect timeout and a 600-second command timeout to the hardened connection
    /// string, so that full-table reads, truncates and batch inserts have room to finish.
    /// </summary>
    private static NpgsqlConnection Create(string connectionString) =>
        new NpgsqlConnection(CloudConnectionHelper.Harden(connectionString) + ";Timeout=15;Command Timeout=600");

    /// <summary>
    /// Returns the public base tables sorted by name, leaving out __EFMigrationsHistory, so the
    /// migration history is never exported and never truncated on restore.
    /// </summary>
    private static async Task<List<string>> GetTablesAsync(NpgsqlConnection conn)
    {
        var list = new List<string>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT table_name FROM information_schema.tables WHERE table_schema='public' AND table_type='BASE TABLE' AND table_name <> '__EFMigrationsHistory' ORDER BY table_name";
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Quotes an identifier by wrapping it in double quotes and doubling any inner quote, e.g.
    /// my"tab becomes "my""tab"; every table or column name spliced into SQL text goes through it.
    /// </summary>
    private static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    // ---------- Backup ----------

    public static async Task ExportAsync(ZipArchive archive, string connectionString, Action<string, int>? progress = null, bool includeCloudDocuments = false)
    {
        // All tables are read over this single open connection, one after another.
        await using var conn = Create(connectionString);
        await conn.OpenAsync();
        var tables = await GetTablesAsync(conn);

        if (!includeCloudDocuments)
        {
            // cloud_documents is left out unless requested; the safety copy in RestoreAsync passes
            // true so it is always kept there.
            tables = tables.Where(t => !string.Equals(t, "cloud_documents", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        int i = 0;
        foreach (var t in tables)
        {
            i++;
            // Progress runs from 20 to 40 percent, e.g. table 3 of 5 gives 20 + 3/5*20 = 32.
            progress?.Invoke($"Sichere Cloud-Tabelle {t} ({i}/{tables.Count})...", 20 + (int)((double)i / Math.Max(1, tables.Count) * 20));
            // The using declarations dispose writer and entry stream at the end of each iteration,
            // before the next CreateEntry, as a ZipArchive in Create mode can write only one entry
            // at a time.
            var entry = archive.CreateEntry(Folder + t + ".jsonl", CompressionLevel.Optimal);
            await using var es = entry.Open();
            // UTF-8 without a byte order mark, so the first line is plain JSON.
            await using var writer = new StreamWriter(es, new UTF8Encoding(false));
            await using var cmd = conn.CreateCommand();
            // row_to_json turns each row into one JSON object whose keys are the column names; an
            // empty table yields an empty entry.
            cmd.CommandText = $"SELECT row_to_json(_nd_row_)::text FROM {Q(t)} _nd_row_";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                await writer.WriteLineAsync(r.GetString(0));
        }
    }

    public static bool ContainsCloudData(string zipPath)
    {
        try
        {
            using var za = BackupService.OpenBackupArchiveRead(zipPath, null);
            return za.Entries.Any(e => e.FullName.StartsWith(Folder, StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    // ---------- Wiederherstellung ----------

    public static async Task RestoreAsync(string zipPath, string connectionString, string safetyFolder, Action<string, int>? progress = null)
    {
        // Entries are keyed by file name without extension and matched case-sensitively against
        // database table names; two entries with the same file name make ToDictionary throw.
        using var za = BackupService.OpenBackupArchiveRead(zipPath, null);
        var entries = za.Entries
            .Where(e => e.FullName.StartsWith(Folder, StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(
                e => Path.GetFileNameWithoutExtension(e.Name),
                e => e,
                StringComparer.Ordinal);

        // Refused before the safety copy or any database change.
        if (entries.Count == 0)
            throw new InvalidOperationException("Dieses Backup enthält keine Cloud-Daten.");

        progress?.Invoke("Sicherheitskopie des aktuellen Stands...", 5);
        Directory.CreateDirectory(safetyFolder);
        // The safety copy is made before anything is changed. It includes cloud_documents, which
        // CASCADE may empty even when the archive does not restore it.
        var safety = Path.Combine(safetyFolder, $"SolreTo_VorWiederherstellung_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
        // FileMode.Create overwrites a safety file made within the same second.
        using (var fs = new FileStream(safety, FileMode.Create))
        using (var arch = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            await ExportAsync(arch, connectionString, null, true);
        }
        // Encryption runs only after the using block has closed the archive, so the file is
        // complete.
        BackupService.EncryptBackupFile(safety, null);

        await using var conn = Create(connectionString);
        await conn.OpenAsync();

        var dbTables = await GetTablesAsync(conn);
        // Archive entries for tables absent from the database are ignored; database tables without
        // an entry keep their rows unless CASCADE empties them.
        var tablesToRestore = dbTables.Where(t => entries.ContainsKey(t)).ToList();

        var order = await SortByDependenciesAsync(conn, tablesToRestore);

        // Truncate, inserts and sequence updates share this transaction, so an exception before
        // CommitAsync leaves the database as it was when the transaction is disposed, and the
        // exception reaches the caller.
        await using var tx = await conn.BeginTransactionAsync();
        progress?.Invoke("Cloud-Datenbank wird vorbereitet...", 20);

        if (tablesToRestore.Count > 0)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // One TRUNCATE over all tables; CASCADE also empties tables that reference them by
            // foreign key, even ones the archive does not restore.
            cmd.CommandText = "TRUNCATE " + string.Join(",", tablesToRestore.Select(Q)) + " CASCADE";
            await cmd.ExecuteNonQueryAsync();
        }

        int n = 0;
        foreach (var t in order)
        {
            n++;
            if (!entries.TryGetValue(t, out var entry)) continue;
            // Progress runs from 25 to 90 percent, e.g. table 2 of 4 gives 25 + 2/4*65 = 57.
            progress?.Invoke($"Spiele {t} ein ({n}/{order.Count})...", 25 + (int)((double)n / order.Count * 65));
            using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
            var batch = new List<string>();
            string? line;
            while ((line = await sr.ReadLineAsync()) != null)
            {
                // Blank lines, such as a trailing newline, are skipped.
                if (string.IsNullOrWhiteSpace(line)) continue;
                batch.Add(line);
                // Rows go to the server 200 at a time, which keeps each JSON parameter bounded;
                // the remainder is sent after the loop.
                if (batch.Count >= 200)
                {
                    await InsertBatchAsync(conn, tx, t, batch);
                    batch.Clear();
                }
            }
            if (batch.Count > 0)
                await InsertBatchAsync(conn, tx, t, batch);
        }

        progress?.Invoke("Abschluss...", 92);
        // Sequences are reset for every database table, not only the restored ones, because
        // CASCADE may have emptied others.
        foreach (var t in dbTables)
            await FixSequencesAsync(conn, tx, t);

        await tx.CommitAsync();
        progress?.Invoke("Fertig", 100);
    }

    /// <summary>
    /// Joins the JSON lines into one array; json_populate_recordset maps keys onto the table's own
    /// row type, so keys without a matching column are dropped and missing columns become NULL.
    /// </summary>
    private static async Task InsertBatchAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table, List<string> rows)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"INSERT INTO {Q(table)} SELECT * FROM json_populate_recordset(null::{Q(table)}, @j::json)";
        cmd.Parameters.AddWithValue("j", "[" + string.Join(",", rows) + "]");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Setzt die Autowert-Zähler auf den höchsten eingespielten Schlüssel.</summary>
    private static async Task FixSequencesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table)
    {
        // Only columns that own a sequence are kept; for the others pg_get_serial_sequence returns
        // NULL.
        var cols = new List<(string Col, string Seq)>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT a.attname, pg_get_serial_sequence(@t, a.attname) FROM pg_attribute a WHERE a.attrelid = to_regclass(@t) AND a.attnum > 0 AND NOT a.attisdropped";
            // The name is passed schema-qualified and quoted so to_regclass and
            // pg_get_serial_sequence resolve mixed-case names.
            cmd.Parameters.AddWithValue("t", "public." + Q(table));
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                if (!r.IsDBNull(1)) cols.Add((r.GetString(0), r.GetString(1)));
        }
        foreach (var (col, seq) in cols)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // After setval(seq, v) the next value drawn is v + 1, e.g. keys 1 to 57 give 58 next;
            // an empty table sets 1, so the first new key is 2.
            cmd.CommandText = $"SELECT setval(@s, COALESCE((SELECT MAX({Q(col)}) FROM {Q(table)}), 1))";
            cmd.Parameters.AddWithValue("s", seq);
            await cmd.ExecuteScalarAsync();
        }
    }

    /// <summary>Ordnet Tabellen so, dass referenzierte Tabellen zuerst gefüllt werden.</summary>
    private static async Task<List<string>> SortByDependenciesAsync(NpgsqlConnection conn, List<string> tables)
    {
        // Maps each table to the tables it references, limited to the given set; self-references
        // are dropped because a table cannot precede itself.
        var deps = tables.ToDictionary(t => t, _ => new HashSet<string>(), StringComparer.Ordinal);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT c.relname, r.relname FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_class r ON r.oid = k.confrelid JOIN pg_namespace n ON n.oid = c.relnamespace WHERE k.contype = 'f' AND n.nspname = 'public'";
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                var a = rd.GetString(0);
                var b = rd.GetString(1);
                if (a != b && deps.ContainsKey(a) && deps.ContainsKey(b)) deps[a].Add(b);
            }
        }

        var result = new List<string>();
        // Depth-first post-order: referenced tables are added before the ones pointing at them,
        // e.g. if orders references patients, Visit(orders) yields [patients, orders]. Within a
        // reference cycle a table already in progress is not waited for, so traversal order
        // decides.
        var state = new Dictionary<string, int>(StringComparer.Ordinal); // 0 neu, 1 in Arbeit, 2 fertig
        void Visit(string t)
        {
            if (state.TryGetValue(t, out var s) && s != 0) return;
            state[t] = 1;
            foreach (var d in deps[t]) Visit(d);
            state[t] = 2;
            result.Add(t);
        }
        foreach (var t in tables) Visit(t);
        return result;
    }
}

public static class CloudReconcileHelper
{
    /// <summary>Vergleicht den lokalen Stand mit der Cloud und bietet an, Fehlendes in der Cloud zu ergänzen.</summary>
    public static async Task RunAsync(IDatabaseService db, bool showWhenComplete)
    {
        try
        {
            // The key is fetched once and used for both the comparison and the apply run.
            var crypto = App.Services.GetRequiredService<Core.Interfaces.ICryptoService>();
            var dbKey = crypto.RetrieveAndUnprotectDbKey();

            // The first call only compares; nothing is written to the cloud at this point.
            var (available, info, missing) = await db.CompareLocalWithCloudAsync(dbKey, false, null);
            // With showWhenComplete false, an unavailable cloud or a complete state returns
            // without any dialog.
            if (!available)
            {
                if (showWhenComplete) Views.Windows.AppDialog.Show(info, "Abgleich", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (missing == 0)
            {
                if (showWhenComplete) Views.Windows.AppDialog.Show(info, "Abgleich", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // When something is missing, this question is asked whether or not showWhenComplete is
            // set.
            if (Views.Windows.AppDialog.Show(info + "\n\nSoll das Fehlende jetzt in die Cloud ergänzt werden?\nVorhandenes wird dabei nicht überschrieben oder gelöscht.",
                "Abgleich", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            var win = new Views.Windows.CloudProgressWindow("Abgleich mit der Cloud", "Ergänze fehlende Daten...", false);
            if (System.Windows.Application.Current.MainWindow is { IsLoaded: true } mw)
                win.Owner = mw;
            win.Show(); // nicht-modal, damit die UI weiter reagiert

            // Progress<T> posts to the context captured at creation, so SetProgress runs on the UI
            // thread when RunAsync is started there.
            var progress = new Progress<(string, int)>(r => win.SetProgress(r.Item2, r.Item1));
            bool ok;
            string message;
            try
            {
                (ok, message, _) = await db.CompareLocalWithCloudAsync(dbKey, true, progress);
            }
            finally
            {
                // The window closes even when the apply run throws; the exception then reaches the
                // outer catch.
                win.Close();
            }

            if (ok)
            {
                // Nach dem Ergänzen die Anzeige aktualisieren - ohne diesen Schritt wirken die Listen leer,
                // obwohl in der Cloud jetzt Daten stehen (z.B. Patienten).
                try
                {
                    if (App.Services?.GetService(typeof(ViewModels.Pages.SettingsViewModel)) is ViewModels.Pages.SettingsViewModel sv)
                        sv.LoadSettings();
                    if (App.Services?.GetService(typeof(ViewModels.Pages.PatientsViewModel)) is ViewModels.Pages.PatientsViewModel pv)
                        await pv.LoadDataAsync();
                }
                catch
                {
                    // Reiner Komfort - der Abgleich selbst ist bereits abgeschlossen.
                }
            }

            // The result is shown whenever the apply run returns, with a warning icon when ok is
            // false.
            Views.Windows.AppDialog.Show(message, "Abgleich", System.Windows.MessageBoxButton.OK,
                ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Any failure, including one in the apply run, stays silent unless showWhenComplete is
            // set.
            if (showWhenComplete)
                Views.Windows.AppDialog.Show("Der Abgleich ist fehlgeschlagen: " + ex.Message, "Abgleich",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}

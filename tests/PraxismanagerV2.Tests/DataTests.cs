/*
 * Tests the data layer against real files: the encrypted local SQLite database with its audit hash
 * chain, password rekeying, the settings file, encrypted backups, dunning, MT940 import and bank
 * matching, cancellation invoices, cash book reversals, migration of an old database, and cloud
 * sync. The PostgreSQL tests run only when a server is configured. Before each test,
 * UseTempAppData points XDG_CONFIG_HOME and HOME at a fresh temporary folder, so every service
 * that finds its folder through these variables writes there. Dispose puts both variables back as
 * they were when the instance was made. OpenLocalAsync opens the database with the fixed password
 * that the raw reads and the rekey test depend on.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

/// <summary>
/// The data part: local SQLite and PostgreSQL cloud database, audit chain, chat encryption at rest,
/// settings file, dunning and bank statements. Each test gets its own app data folder, so the tests
/// of this class run one after another and apart from all other tests.
/// </summary>
[CollectionDefinition("app data folder", DisableParallelization = true)]
public class AppDataFolderCollection { }

/// <summary>The data part's jobs, each against its own app data folder.</summary>
[Collection("app data folder")]
public class DataTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these fields hold the variables' values from
    /// before that test changed them.
    /// </summary>
    private readonly string? _xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public void Dispose()
    {
        // Restoring to null removes a variable that was not set before the test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdgConfigHome);
        Environment.SetEnvironmentVariable("HOME", _home);
    }

    /// <summary>
    /// Creates a uniquely named temporary folder with the program's subfolder and returns that
    /// subfolder's path. On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME, and falls
    /// back to HOME. Both are set so that every folder lookup lands in the temporary folder.
    /// </summary>
    internal static string UseTempAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "praxis-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "PraxismanagerV2"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("HOME", dir);
        // The settings file name is static state in AppSession. It is set to the name
        // WriteSettings writes, so SettingsService and these tests use the same file.
        AppSession.SettingsFileName = "settings.json";
        return Path.Combine(dir, "PraxismanagerV2");
    }

    private static void WriteSettings(string appDir, AppSettingsModel settings) =>
        File.WriteAllText(Path.Combine(appDir, "settings.json"), JsonSerializer.Serialize(settings));

    internal static async Task<DatabaseService> OpenLocalAsync()
    {
        // Each service gets its own audit log service. Opening several instances against the same
        // folder therefore reads the same files, not shared memory.
        var db = new DatabaseService(new AuditLogService());
        await db.InitializeAsync("geheim");
        return db;
    }

    [Fact]
    public async Task LocalDatabase_IsCreated_PatientRoundTrips_AndEachWriteExtendsTheAuditChain()
    {
        var appDir = UseTempAppData();
        var db = await OpenLocalAsync();
        // Initializing creates the database file under the Database subfolder of the app folder.
        Assert.True(File.Exists(Path.Combine(appDir, "Database", "praxis_datenbank.db")));

        var patient = new PatientEntity { Vorname = "Erika", Nachname = "Muster", Email = "erika@example.org" };
        await db.SavePatientAsync(patient);
        patient.Nachname = "Mustermann";
        await db.SavePatientAsync(patient);

        // The second save of the same object is an update, so reading by Id gives the changed last
        // name.
        var loaded = await db.GetPatientAsync(patient.Id);
        Assert.Equal("Mustermann", loaded!.Nachname);

        var logs = (await db.GetAllAuditLogsAsync()).Where(l => l.TableName == "Patients").OrderBy(l => l.SequenceNumber).ToList();
        Assert.Equal(new[] { "INSERT", "UPDATE" }, logs.Select(l => l.Action));
        // The very first audit entry of all tables starts the chain with the fixed genesis value
        // as its previous hash.
        Assert.Equal("GENESIS_BLOCK_0000000000", (await db.GetAllAuditLogsAsync()).OrderBy(l => l.SequenceNumber).First().PreviousHash);
        // Each entry's previous hash is the current hash of the entry before it, and its sequence
        // number is one higher. This is what links INSERT to UPDATE here.
        Assert.Equal(logs[0].CurrentHash, logs[1].PreviousHash);
        Assert.Equal(logs[0].SequenceNumber + 1, logs[1].SequenceNumber);
    }

    [Fact]
    public async Task LocalDatabase_IsEncryptedAtRest_AndChatTextAgainInside()
    {
        var appDir = UseTempAppData();
        var db = await OpenLocalAsync();
        await db.SaveChatMessageAsync(new ChatMessageEntity { Id = "m1", SenderName = "Anna", Message = "Termin um 10 Uhr verschoben", CreatedAt = DateTime.Now });
        // The service returns the message decrypted, even though it is stored sealed.
        Assert.Equal("Termin um 10 Uhr verschoben", Assert.Single(await db.GetChatMessagesAsync()).Message);

        string Read(string? key)
        {
            // Pooling=False closes the file handle when the connection is disposed, so no unkeyed
            // or wrong-keyed handle is reused.
            using var raw = new SqliteConnection($"Data Source={Path.Combine(appDir, "Database", "praxis_datenbank.db")};Pooling=False");
            raw.Open();
            using var cmd = raw.CreateCommand();
            cmd.CommandText = $"PRAGMA key = '{key}';";
            if (key != null) cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT message FROM chat_messages WHERE id = 'm1'";
            return (string)cmd.ExecuteScalar()!;
        }
        // Without a key or with a wrong one, the SELECT fails because the file cannot be read as a
        // database.
        Assert.Throws<SqliteException>(() => Read(null));
        Assert.Throws<SqliteException>(() => Read("falsch"));
        var stored = Read("geheim");
        // Even with the right database key, the chat column holds ChatCrypto ciphertext. The
        // message is therefore encrypted twice at rest.
        Assert.DoesNotContain("Termin", stored);
        Assert.True(PraxismanagerV2.Helpers.ChatCrypto.IsEncrypted(stored));
    }

    [Fact]
    public async Task PasswordChange_RekeysTheDatabase_NewPasswordOpens_OldIsRefused()
    {
        UseTempAppData();
        var db = await OpenLocalAsync();
        var patient = new PatientEntity { Vorname = "Erika", Nachname = "Muster" };
        await db.SavePatientAsync(patient);

        // The new password contains an apostrophe. The rekey must quote it, or the SQL would break
        // at that point.
        await db.ChangeDatabasePasswordAsync("neu'es Passwort");
        await db.CloseDatabaseAsync();

        // Opening with the old password after the rekey must fail. Any exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => new DatabaseService(new AuditLogService()).InitializeAsync("geheim"));
        var reopened = new DatabaseService(new AuditLogService());
        await reopened.InitializeAsync("neu'es Passwort");
        Assert.Equal("Muster", (await reopened.GetPatientAsync(patient.Id))!.Nachname);
        await reopened.CloseDatabaseAsync();
    }

    [Fact]
    public async Task SettingsFile_RoundTrips()
    {
        UseTempAppData();
        var service = new SettingsService();
        var settings = new AppSettingsModel();
        settings.Praxis.ZahlungszielTage = 21;
        settings.Praxis.Mahngebuehr = 2.5m;
        await service.SaveSettingsAsync(settings);

        // A second service instance has nothing cached, so this reads the values back from the
        // file on disk.
        var loaded = await new SettingsService().LoadSettingsAsync();
        Assert.Equal(21, loaded.Praxis.ZahlungszielTage);
        // The first service instance also gives the saved practice values through
        // GetPraxisSettingsAsync.
        Assert.Equal(2.5m, (await service.GetPraxisSettingsAsync()).Mahngebuehr);
    }

    [Fact]
    public void BackupArchive_IsEncrypted_AndOpensOnlyWithItsLicenceKey()
    {
        UseTempAppData();
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        // Builds a plain zip with one settings entry. The file's contents are then encrypted in
        // place.
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(archive.CreateEntry("settings.json").Open()))
            w.Write("{\"Praxis\":{}}");

        BackupService.EncryptBackupFile(zip, "LIZENZ-1234");
        // The encrypted file starts with this fixed five-byte ASCII header instead of the zip
        // signature.
        Assert.Equal("NDBK1", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(zip), 0, 5));

        // The licence key is given in lower case here and still opens the archive, so the key
        // comparison ignores case.
        using (var opened = BackupService.OpenBackupArchiveRead(zip, "lizenz-1234"))
        using (var r = new StreamReader(opened.GetEntry("settings.json")!.Open()))
            Assert.Equal("{\"Praxis\":{}}", r.ReadToEnd());
        // A different licence key fails with a cryptographic exception, not with an archive that
        // reads as garbage.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => BackupService.OpenBackupArchiveRead(zip, "ANDERE-LIZENZ"));
    }

    [Fact]
    public async Task Dunning_PicksOnlyOpenInvoicesPastTheirPaymentTarget()
    {
        UseTempAppData();
        var db = await OpenLocalAsync();
        var patient = new PatientEntity { Vorname = "Max", Nachname = "Beispiel" };
        await db.SavePatientAsync(patient);
        // Each invoice has a gross total of 80; only its age and the amount paid vary.
        InvoiceEntity Invoice(string nr, int daysAgo, decimal paid) => new()
        {
            PatientId = patient.Id, RechnungsNummer = nr, RechnungsDatum = DateTime.Today.AddDays(-daysAgo), SummeBrutto = 80m, BetragBezahlt = paid
        };
        await db.SaveInvoiceAsync(Invoice("RE-1", 30, 20m), new List<InvoiceItemEntity>());   // overdue, 60 open
        await db.SaveInvoiceAsync(Invoice("RE-2", 5, 0m), new List<InvoiceItemEntity>());     // not yet due
        await db.SaveInvoiceAsync(Invoice("RE-3", 30, 80m), new List<InvoiceItemEntity>());   // paid in full

        var praxis = new PracticeSettingsModel { ZahlungszielTage = 14 };
        // The two null arguments are dependencies that FindCandidatesAsync does not need for this
        // check.
        var candidates = await new DunningAssistantService(db, new SettingsService(), null!, null!).FindCandidatesAsync(praxis);

        // With a 14-day payment target, RE-1 (30 days old, 20 of 80 paid) is overdue with 60 open.
        // RE-2 is only 5 days old, and RE-3 is paid in full, so only RE-1 remains.
        var c = Assert.Single(candidates);
        // An invoice with no earlier reminder comes up for dunning level 1.
        Assert.Equal(1, c.NextLevel);
        Assert.Equal(60m, c.Open);
        Assert.Equal("Max Beispiel", c.PatientName);
    }

    [Fact]
    public void Mt940_IsParsed_AndMatchedAgainstOpenInvoices()
    {
        UseTempAppData();
        // One credit of 85,00 and one debit of 19,99. The opening balance is 1000,00 and the
        // closing balance is 1000 + 85 − 19.99 = 1065,01.
        const string mt940 = ":20:STARTUMS\n:25:10020030/1234567890\n:28C:00001/001\n:60F:C260301EUR1000,00\n" +
                             ":61:2603020302CR85,00NTRFNONREF//BANKREF1\n:86:166?00GUTSCHRIFT?20RE-2026-0042 Erika Muster?32Erika Muster\n" +
                             ":61:2603030303DR19,99NDDTNONREF\n:86:105?00LASTSCHRIFT?20Telefon Maerz?32Telekom GmbH\n:62F:C260303EUR1065,01\n-";
        var parsed = Mt940StatementParser.Parse(mt940, "auszug.sta");
        Assert.Equal(1000m, parsed.OpeningBalance);
        Assert.Equal(1065.01m, parsed.ClosingBalance);
        // CR amounts come out positive and DR amounts negative.
        Assert.Equal(new[] { 85m, -19.99m }, parsed.Transactions.Select(t => t.Amount));

        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sta");
        File.WriteAllText(file, mt940);
        // ParseFiles reads statement files from disk. A well-formed file gives no warnings.
        var (txs, warnings) = BankStatementReconciliationService.ParseFiles(new List<string> { file });
        Assert.Empty(warnings);

        var open = new InvoiceDisplayModel { PatientName = "Erika Muster", Invoice = new InvoiceEntity { RechnungsNummer = "RE-2026-0042", SummeBrutto = 85m } };
        var state = new BankReconciliationState();
        var profile = new StammdatenProfil { Id = "MAIN" };
        // Only the transactions and the reconciliation state change between the two builds.
        // "Telefon" is the one expense category on offer.
        List<BankReconciliationItemViewModel> Build() => BankStatementReconciliationService.BuildReconciliationItems(
            txs, new List<InvoiceDisplayModel> { open }, new List<ExpenseDisplayModel>(), new List<CommissionEntity>(),
            new List<RecurringExpenseDisplayModel>(), new List<StammdatenProfil> { profile }, profile, new List<string> { "Telefon" }, state);

        var items = Build();
        // The purpose holds the invoice number, and the credit equals the 85 gross total. Together
        // they give an automatic match with the invoice payment as the chosen action.
        Assert.Equal(BankMatchConfidence.AutoMatch, items[0].Confidence);
        Assert.Equal(BankReconciliationAction.PayInvoice, items[0].SelectedAction);
        Assert.Same(open, items[0].SelectedInvoiceCandidate!.InvoiceModel);
        // The debit matches no invoice, and its vendor is not yet known, so it stays unmatched.
        Assert.Equal(BankMatchConfidence.Unmatched, items[1].Confidence);

        // A booked transaction and a learned vendor are recognised on the next import.
        state.ProcessedFingerprints.Add(txs[0].Fingerprint);
        // Vendor names are normalized to a key before they are learned, so the next import finds
        // the category under the same key.
        state.LearnedVendorCategories[BankStatementReconciliationService.NormalizeVendorKey("Telekom GmbH")] = "Telefon";
        // Saving and loading again makes the second build see the persisted state, not the object
        // changed above.
        BankStatementReconciliationService.SaveState(state);
        state = BankStatementReconciliationService.LoadState();
        items = Build();
        // A transaction whose fingerprint was already booked is flagged as processed and is not
        // matched again.
        Assert.Equal(BankMatchConfidence.AlreadyProcessed, items[0].Confidence);
        // The learned vendor turns the debit into an expense booking in the learned category.
        Assert.Equal(BankReconciliationAction.BookExpense, items[1].SelectedAction);
        Assert.Equal("Telefon", items[1].SelectedExpenseCategory);
    }

    [Fact]
    public async Task Storno_CancelsTheOriginal_RefundsWhatWasPaid_AndIsNotIssuedTwice()
    {
        UseTempAppData();
        var db = await OpenLocalAsync();
        var patient = new PatientEntity { Vorname = "Max", Nachname = "Beispiel", Strasse = "Weg", Hausnummer = "1", PLZ = "12345", Ort = "Ort" };
        await db.SavePatientAsync(patient);
        // The original has a gross total of 100, of which 40 is paid. The cancellation must negate
        // both amounts.
        var original = new InvoiceEntity { PatientId = patient.Id, RechnungsNummer = "RE-2026-0100", RechnungsDatum = DateTime.Today, SummeNetto = 100m, SummeBrutto = 100m, BetragBezahlt = 40m };
        await db.SaveInvoiceAsync(original, new List<InvoiceItemEntity> { new() { InvoiceId = original.Id, Ziffer = "1", LeistungText = "Beratung", Menge = 1m, Einzelpreis = 100m, Faktor = 1m } });

        // Creating the cancellation also marks the original as cancelled in the database, as the
        // next check reads back.
        var (storno, items) = await InvoiceStornoHelper.CreateStornoInvoiceAsync(db, original, patient, "Doppelt berechnet");

        Assert.True((await db.GetInvoicesForPatientAsync(patient.Id)).Single(i => i.Id == original.Id).IsCanceled);
        // The cancellation carries the negated gross total and payment, with a reference to the
        // original's Id.
        Assert.Equal(("Storno", -100m, -40m, original.Id), (storno.Zahlart, storno.SummeBrutto, storno.BetragBezahlt, storno.StornoReferenceId));
        // The single item is copied with a negated quantity of −1, so the items also add up to
        // −100.
        Assert.Equal(-1m, Assert.Single(items).Menge);
        Assert.Contains("Max Beispiel", storno.EmpfaengerAnschrift);

        // A second request for the same original returns the existing cancellation, and no second
        // one is stored.
        var (again, _) = await InvoiceStornoHelper.CreateStornoInvoiceAsync(db, original, patient, "nochmal");
        Assert.Equal(storno.Id, again.Id);
        Assert.Single((await db.GetInvoicesForPatientAsync(patient.Id)).Where(i => i.Zahlart == "Storno"));
    }

    /// <summary>Runs against the PostgreSQL server that .ci/run starts (connection string in PRAXIS_TEST_PG).</summary>
    [Fact]
    public async Task CloudMode_OpensPostgres_AndPatientRoundTrips()
    {
        var conn = Environment.GetEnvironmentVariable("PRAXIS_TEST_PG");
        // Without a configured PostgreSQL server, the test returns early and passes.
        if (string.IsNullOrWhiteSpace(conn)) return; // no server configured
        var appDir = UseTempAppData();
        var settings = new AppSettingsModel();
        settings.Praxis.UseCloudDatabase = true;
        settings.Praxis.CloudConnectionString = conn;
        // The settings file switches the service to the cloud database, so the following
        // OpenLocalAsync connects to PostgreSQL despite its name.
        WriteSettings(appDir, settings);

        var db = await OpenLocalAsync();
        // A random suffix keeps the row apart from rows of earlier runs on the same server.
        var patient = new PatientEntity { Vorname = "Cloud", Nachname = "Patient-" + Guid.NewGuid().ToString("N")[..6] };
        await db.SavePatientAsync(patient);

        // A second service instance reads through the server and not from the first instance's
        // state.
        var reopened = await OpenLocalAsync();
        Assert.Equal(patient.Nachname, (await reopened.GetPatientAsync(patient.Id))!.Nachname);
        // The audit entry for the insert is written to the cloud database as well.
        Assert.Contains(await reopened.GetAllAuditLogsAsync(), l => l.RecordId == patient.Id && l.Action == "INSERT");
    }

    // A saved cash book entry whose self-assessed § 13b tax amount changes is corrected by a
    // reversal and a replacement entry, not overwritten in place.
    [Fact]
    public async Task CashbookEntry_ChangedReverseChargeAmount_IsReversedAndReplaced()
    {
        UseTempAppData();
        var db = await OpenLocalAsync();
        var entry = new CashbookEntryEntity { Datum = DateTime.Today, BelegNummer = "EB-1", Kategorie = "Software", BetragAusgang = 100m, TaxTreatment = "ReverseChargeEU", ReverseChargeTaxRate = 0.19m, ReverseChargeTaxAmount = 19m };
        // The first save stores the entry with 19 € tax (19 % of 100).
        await db.SaveCashbookEntryAsync(entry);
        var originalId = entry.Id;

        entry.ReverseChargeTaxAmount = 7m;
        // Changing only the reverse-charge tax amount does not overwrite the row.
        await db.SaveCashbookEntryAsync(entry);

        var all = await db.GetAllCashbookEntriesAsync();
        // The three entries are the untouched original, a reversal and a replacement.
        Assert.Equal(3, all.Count);
        Assert.Equal(19m, all.Single(e => e.Id == originalId).ReverseChargeTaxAmount);
        // The reversal negates the original's 19.
        Assert.Equal(-19m, all.Single(DatabaseService.IsCashbookStornoEntry).ReverseChargeTaxAmount);
        // After the save, the entry object carries the replacement's Id, since looking it up by
        // that Id gives the new amount of 7.
        Assert.Equal(7m, all.Single(e => e.Id == entry.Id).ReverseChargeTaxAmount);
    }

    // A database of the old program version: patients keep their stored Id, so the notes that
    // refer to it stay with them.
    [Fact]
    public async Task OldDatabase_PatientsKeepTheirIds_NotesStayLinked()
    {
        var appDir = UseTempAppData();
        var db = await OpenLocalAsync();
        string old = Path.Combine(appDir, "alt.db");
        // With the Create option, this call makes the user's documents folder under the temporary
        // HOME, if the platform maps one there.
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        // Builds a minimal old-format database with sqlite-net: one patient with the Id 'p7' and
        // one note pointing to that Id.
        using (var conn = new SQLite.SQLiteConnection(old))
        {
            conn.Execute("CREATE TABLE Patients (Id TEXT, Vorname TEXT, Nachname TEXT)");
            conn.Execute("INSERT INTO Patients VALUES ('p7', 'Anna', 'Muster')");
            conn.Execute("CREATE TABLE PatientNotes (PatientId TEXT, Kategorie TEXT, Inhalt TEXT, Datum TEXT)");
            conn.Execute("INSERT INTO PatientNotes VALUES ('p7', 'Behandlung', 'Rückenschmerzen', '')");
        }

        // The migration reads the old file into the already opened current database.
        await new DataMigrationService(db).MigrateFromOldDatabaseAsync(old);

        // The patient is found under its old Id 'p7', so the migration did not assign a new one.
        Assert.Equal("Muster", (await db.GetPatientAsync("p7"))?.Nachname);
        Assert.Equal("Rückenschmerzen", Assert.Single(await db.GetNotesForPatientAsync("p7")).Inhalt);
    }

    // The local-to-cloud check counts only the local rows that the cloud database lacks; a row
    // already there is not reported missing.
    [Fact]
    public async Task CloudRestoreCheck_CountsOnlyRowsMissingInTheCloud()
    {
        var appDir = UseTempAppData();
        // Two separate SQLite files, each behind its own context, so the check can compare two
        // stores.
        using var localConn = new SqliteConnection($"Data Source={Path.Combine(appDir, "lokal.db")}");
        using var cloudConn = new SqliteConnection($"Data Source={Path.Combine(appDir, "cloud.db")}");
        using var local = new PraxisDbContext(localConn);
        using var cloud = new PraxisDbContext(cloudConn);
        local.Database.EnsureCreated();
        cloud.Database.EnsureCreated();
        var shared = new PatientEntity { Vorname = "Erika", Nachname = "Muster" };
        local.Patients.AddRange(shared, new PatientEntity { Vorname = "Max", Nachname = "Beispiel" });
        // The cloud copy of the shared patient has the same Id as the local one.
        cloud.Patients.Add(new PatientEntity { Id = shared.Id, Vorname = "Erika", Nachname = "Muster" });
        await local.SaveChangesAsync();
        await cloud.SaveChangesAsync();
        // Clearing the tracker means the cloud context holds no entities in memory. The check must
        // then read the cloud rows from the file.
        cloud.ChangeTracker.Clear();

        // SyncMissingAsync is private and generic, so it is found by reflection and closed over
        // PatientEntity.
        var sync = typeof(DatabaseService).GetMethod("SyncMissingAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(typeof(PatientEntity));
        // Of the two local patients, only the one without a cloud row is counted, so the result is
        // 1.
        Assert.Equal(1, await (Task<int>)sync.Invoke(null, new object[] { local.Patients, cloud.Patients, cloud, false })!);
    }

    // Merging a pre-cloud-download backup into a local database that has patients turns the
    // foreign-key checks off for the merge; they are on again once the database is open.
    [Fact]
    public async Task LocalRecovery_TurnsForeignKeysBackOn()
    {
        var appDir = UseTempAppData();
        var db = await OpenLocalAsync();
        await db.SavePatientAsync(new PatientEntity { Vorname = "Erika", Nachname = "Muster" });
        await db.CloseDatabaseAsync();
        var file = Path.Combine(appDir, "Database", "praxis_datenbank.db");
        // A backup with this name next to the database is what the next open merges in as a
        // pre-cloud-download recovery.
        File.Copy(file, file + ".vor_cloud_download_1.bak");

        db = await OpenLocalAsync();
        // The open connection is private, so reflection reads it to ask SQLite directly.
        var conn = (SqliteConnection)typeof(DatabaseService).GetField("_sqliteConnection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(db)!;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys;";
        Assert.Equal(1L, (long)cmd.ExecuteScalar()!);
        await db.CloseDatabaseAsync();
    }

    // A master returning from a local tier merges the cloud row before pushing its own
    // settings, so what another device stored there is kept.
    [Fact]
    public async Task SyncOnLogin_MasterBackFromLocalTier_KeepsTheCloudRowsSettings()
    {
        var conn = Environment.GetEnvironmentVariable("PRAXIS_TEST_PG");
        // Without a configured PostgreSQL server, the test returns early and passes.
        if (string.IsNullOrWhiteSpace(conn)) return; // no server configured
        UseTempAppData();
        // The random tag keeps this run's practice row and values apart from other runs on the
        // same server.
        var tag = Guid.NewGuid().ToString("N")[..6];
        PracticeSettingsModel Cloud() => new() { UseCloudDatabase = true, CloudConnectionString = conn };
        var other = Cloud();
        other.PraxisName = "Praxis " + tag;
        other.Telefon = "0301234-" + tag;
        other.Locations = new List<PracticeLocation> { new() { Name = "Filiale " + tag } };
        // Another device pushes the phone number and a location to the cloud row first.
        Assert.True(await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(other));

        var master = Cloud();
        master.PraxisName = "Praxis " + tag;
        // The master comes back with only a name and a tier set, and without the phone number or
        // location.
        master.LastKnownTier = "PREMIUM";
        // The login sync must merge the cloud row before pushing the master's settings. Otherwise
        // the push would erase the phone number and the location.
        await PraxismanagerV2.Helpers.PracticeSyncService.SyncOnLoginAsync(master, true);

        var pulled = Cloud();
        // A fresh model pulled from the cloud shows what the row now holds.
        Assert.True(await PraxismanagerV2.Helpers.PracticeSyncService.PullAsync(pulled));
        Assert.Equal("0301234-" + tag, pulled.Telefon);
        Assert.Contains(pulled.Locations, l => l.Name == "Filiale " + tag);
    }

    [Fact]
    public void Mt940_SepaTagsInSeparateSubfields_GiveReferenceAndPurpose()
    {
        // The EREF+ and SVWZ+ tags each start their own ?20 and ?21 subfield in the :86: field.
        const string mt940 = ":20:STARTUMS\n:25:10020030/1234567890\n:28C:00001/001\n:60F:C260301EUR1000,00\n" +
                             ":61:2603020302CR85,00NTRFNONREF\n:86:166?00GUTSCHRIFT?20EREF+E2E-4711?21SVWZ+RE-2026-0042 Erika Muster?32Erika Muster\n" +
                             ":62F:C260302EUR1085,00\n-";
        var tx = Assert.Single(Mt940StatementParser.Parse(mt940, "auszug.sta").Transactions);
        // The text after EREF+ becomes the end-to-end reference, and the text after SVWZ+ becomes
        // the purpose.
        Assert.Equal(("E2E-4711", "RE-2026-0042 Erika Muster"), (tx.EndToEndRef, tx.Purpose));
    }

    // On a fresh install the app data folder does not exist yet; the first save creates it.
    [Fact]
    public async Task SettingsFile_FirstSaveCreatesTheFolder()
    {
        // UseTempAppData returns the program's empty subfolder. Deleting it leaves the app folder
        // missing, as on a fresh install.
        Directory.Delete(UseTempAppData());
        var settings = new AppSettingsModel();
        settings.Praxis.ZahlungszielTage = 21;
        await new SettingsService().SaveSettingsAsync(settings);
        // The save created the folder and the file, since a new service instance reads the value
        // back.
        Assert.Equal(21, (await new SettingsService().LoadSettingsAsync()).Praxis.ZahlungszielTage);
    }
}

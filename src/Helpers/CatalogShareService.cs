/*
 * Keeps a practice's invoice templates ("chains") and custom fee services in step across three
 * stores: the local settings file, the local GebuehDbContext database and a PostgreSQL cloud
 * database. It also lets users send parts of that catalog to each other. Each cloud call builds a
 * new connection from the local settings, creates the two tables if they are missing, and works on
 * UserCatalogData rows keyed by a user key. A row keyed GLOBAL_PRACTICE holds the practice-wide
 * data, and only the master writes it. At login, SyncUserCatalogOnLoginAsync reads the global and
 * personal rows, merges them with global entries first, and rewrites local templates and custom
 * services; the push methods later upload local edits. Share requests are inserted as 'pending'
 * rows, listed for the recipient under either of its keys, then set to 'accepted' or 'declined',
 * while an owner file records which user key last synced.
 */
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using UserEntity = PraxismanagerV2.Core.Models.UserEntity;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Verwaltet die gemeinsame Mandanten-Vorlagenbibliothek.
    /// </summary>
    public static class CatalogShareService
    {
        /// <summary>
        /// Key of the single UserCatalogData row that holds practice-wide templates, custom
        /// services and overrides. Personal rows use the keys from GetCurrentUserKey, so both kinds
        /// of row live side by side in one table.
        /// </summary>
        public const string GlobalPracticeKey = "GLOBAL_PRACTICE";
        /// <summary>
        /// Shared JSON options for every template, service, override and share payload.
        /// Case-insensitive property names let stored JSON bind even when its casing differs from
        /// the model. The relaxed encoder stores characters such as umlauts unescaped in the text
        /// columns.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Per-user application data folder under the roaming AppData path; the settings file and
        /// the owner file are both resolved inside it.
        /// </summary>
        private static string AppDir =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2");

        /// <summary>
        /// The owner file holds the user key of the account that last synced or pushed.
        /// SyncUserCatalogOnLoginAsync compares against it to decide whether locally stored
        /// personal data may be uploaded as the current user's.
        /// </summary>
        private static string OwnerFilePath =>
            System.IO.Path.Combine(AppDir, ".catalog_owner");

        /// <summary>
        /// Builds the key under which the current user's cloud row is stored and share requests are
        /// addressed. A trimmed Id wins unless it is blank or starts with "NEW_" in any case. Next
        /// comes "USER:" plus the trimmed, upper-cased username, and otherwise "MASTER". Example:
        /// Id "NEW_17" with username " anna " gives "USER:ANNA".
        /// </summary>
        public static string GetCurrentUserKey()
        {
            var u = AppSession.CurrentUser;
            // With no one logged in, every cloud operation runs under the "MASTER" key.
            if (u == null) return "MASTER";
            if (!string.IsNullOrWhiteSpace(u.Id) && !u.Id.StartsWith("NEW_", StringComparison.OrdinalIgnoreCase))
                return u.Id.Trim();
            if (!string.IsNullOrWhiteSpace(u.Username))
                return "USER:" + u.Username.Trim().ToUpperInvariant();
            return "MASTER";
        }

        /// <summary>
        /// Name stored as Username in cloud rows and as SenderName in share requests. The order is
        /// ShownName, then Username, then the fixed text "Praxis-Team".
        /// </summary>
        public static string GetCurrentUserDisplayName()
        {
            var u = AppSession.CurrentUser;
            if (u == null) return "Praxis-Team";
            if (!string.IsNullOrWhiteSpace(u.ShownName)) return u.ShownName;
            if (!string.IsNullOrWhiteSpace(u.Username)) return u.Username;
            return "Praxis-Team";
        }

        /// <summary>
        /// Returns null for a missing file or for any read or parse error. OpenConnection and the
        /// login sync both treat that null as "no cloud configured".
        /// </summary>
        private static AppSettingsModel? LoadLocalSettings()
        {
            try
            {
                var p = System.IO.Path.Combine(AppDir, AppSession.SettingsFileName);
                if (!File.Exists(p)) return null;
                return JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(p), JsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the settings indented through SafeFile. Any exception is swallowed, so a failed
        /// save is invisible to callers such as AcceptShareRequestAsync.
        /// </summary>
        private static void SaveLocalSettings(AppSettingsModel settings)
        {
            try
            {
                var p = System.IO.Path.Combine(AppDir, AppSession.SettingsFileName);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                SafeFile.WriteAllText(p, JsonSerializer.Serialize(settings, opts));
            }
            catch { }
        }

        /// <summary>
        /// Creates but does not open a connection; callers must call OpenAsync and dispose it.
        /// Returns null when settings are missing, cloud use is off or the connection string is
        /// blank. The string from CloudConnectionHelper.Harden gets an 8-second connect timeout and
        /// a 15-second command timeout appended.
        /// </summary>
        private static NpgsqlConnection? OpenConnection(PracticeSettingsModel? p = null)
        {
            try
            {
                // A caller may pass in-memory practice settings, as the login sync does; otherwise
                // the settings file is read again for every connection.
                p ??= LoadLocalSettings()?.Praxis;
                if (p == null || !p.UseCloudDatabase || string.IsNullOrWhiteSpace(p.CloudConnectionString))
                    return null;
                return new NpgsqlConnection(CloudConnectionHelper.Harden(p.CloudConnectionString) + ";Timeout=8;Command Timeout=15");
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs after every OpenAsync in this class, so the first call against an empty database
        /// creates the schema. UserCatalogData has one row per user key with three nullable JSON
        /// columns. CatalogShareRequests has one row per item sent to one recipient, with Status
        /// defaulting to 'pending'.
        /// </summary>
        private static async Task EnsureTablesAsync(NpgsqlConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS "UserCatalogData" (
                    "UserId" text PRIMARY KEY,
                    "Username" text,
                    "InvoiceTemplatesJson" text,
                    "CustomServicesJson" text,
                    "GebuehOverridesJson" text,
                    "UpdatedAt" timestamptz NOT NULL DEFAULT now()
                );
                CREATE TABLE IF NOT EXISTS "CatalogShareRequests" (
                    "Id" text PRIMARY KEY,
                    "SenderUserId" text NOT NULL,
                    "SenderName" text NOT NULL,
                    "RecipientUserId" text NOT NULL,
                    "RecipientName" text,
                    "ShareType" text NOT NULL,
                    "Title" text NOT NULL,
                    "PayloadJson" text NOT NULL,
                    "Status" text NOT NULL DEFAULT 'pending',
                    "CreatedAt" timestamptz NOT NULL DEFAULT now()
                );
                """;
            // Both CREATE TABLE IF NOT EXISTS statements run as one batch, so repeated calls leave
            // existing tables and data untouched.
            await cmd.ExecuteNonQueryAsync();
        }


        /// <summary>
        /// Beim Login: persönliche Kette + Leistungen syncen; Global-Vorlagen einmalig hochladen,
        /// wenn noch keine globale Zeile existiert.
        /// </summary>
        public static async Task<bool> SyncUserCatalogOnLoginAsync(AppSettingsModel? settings = null)
        {
            try
            {
                // Settings are saved to file at the end only when they were loaded here. A caller
                // that passes its own settings gets that object mutated and must save it itself.
                bool saveToFile = settings == null;
                settings ??= LoadLocalSettings();
                // With cloud use off, nothing local or remote is changed and the result is false.
                if (settings?.Praxis == null || !settings.Praxis.UseCloudDatabase) return false;

                using var conn = OpenConnection(settings.Praxis);
                if (conn == null) return false;
                await conn.OpenAsync();
                // The schema must exist before the SELECTs below, because they would fail on a
                // fresh database.
                await EnsureTablesAsync(conn);

                var userId = GetCurrentUserKey();
                var userName = GetCurrentUserDisplayName();
                // ownerLine stays empty when the file is missing or unreadable, and an empty owner
                // counts as "first local owner" below.
                string? ownerLine = "";
                try
                {
                    if (File.Exists(OwnerFilePath))
                    {
                        ownerLine = File.ReadAllText(OwnerFilePath).Trim();
                    }
                }
                catch { }

                // Same account if owner matches or if no owner has been recorded yet.
                bool sameOrFirstLocalOwner = string.IsNullOrEmpty(ownerLine) || string.Equals(ownerLine, userId, StringComparison.OrdinalIgnoreCase);

                // Globale Daten aus der Cloud lesen
                bool globalRowExists = false;
                string? globalTemplatesJson = null;
                string? globalCustomServicesJson = null;
                string? globalOverridesJson = null;

                // The global row is read first; globalRowExists later decides whether the master
                // may seed global services.
                using (var gCmd = conn.CreateCommand())
                {
                    gCmd.CommandText = """
                        SELECT "InvoiceTemplatesJson", "CustomServicesJson", "GebuehOverridesJson"
                                         FROM "UserCatalogData"
                                         WHERE "UserId" = @gid
                        """;
                    gCmd.Parameters.AddWithValue("gid", GlobalPracticeKey);
                    using var gReader = await gCmd.ExecuteReaderAsync();
                    if (await gReader.ReadAsync())
                    {
                        globalRowExists = true;
                        // A NULL column maps to null, which the parsing steps below treat the same
                        // as an empty list.
                        globalTemplatesJson = gReader.IsDBNull(0) ? null : gReader.GetString(0);
                        globalCustomServicesJson = gReader.IsDBNull(1) ? null : gReader.GetString(1);
                        globalOverridesJson = gReader.IsDBNull(2) ? null : gReader.GetString(2);
                    }
                }

                // Lese User-Daten aus Cloud
                bool rowExists = false;
                string? cloudTemplatesJson = null;
                string? cloudCustomServicesJson = null;
                string? cloudOverridesJson = null;
                // Same query for the current user's key; rowExists selects between the "user has
                // cloud data" and "new user" branches.
                using (var gCmd = conn.CreateCommand())
                {
                    gCmd.CommandText = """
                        SELECT "InvoiceTemplatesJson", "CustomServicesJson", "GebuehOverridesJson"
                                        FROM "UserCatalogData"
                                        WHERE "UserId" = @uid
                        """;
                    gCmd.Parameters.AddWithValue("uid", userId);
                    using var gReader = await gCmd.ExecuteReaderAsync();
                    if (await gReader.ReadAsync())
                    {
                        rowExists = true;
                        cloudTemplatesJson = gReader.IsDBNull(0) ? null : gReader.GetString(0);
                        cloudCustomServicesJson = gReader.IsDBNull(1) ? null : gReader.GetString(1);
                        cloudOverridesJson = gReader.IsDBNull(2) ? null : gReader.GetString(2);
                    }
                }

                // Lade globalTemplates für Merge auch zentral
                var globalTemplates = new List<InvoiceTemplate>();
                // Cloud global templates are all marked IsGlobal on load, whatever flag they were
                // stored with. A parse error leaves the list empty without stopping the sync.
                if (!string.IsNullOrWhiteSpace(globalTemplatesJson))
                {
                    try
                    {
                        globalTemplates = JsonSerializer.Deserialize<List<InvoiceTemplate>>(globalTemplatesJson, JsonOpts) ?? new List<InvoiceTemplate>();
                        foreach (var t in globalTemplates) t.IsGlobal = true;
                    }
                    catch { }
                }
                else if (AppSession.IsMaster && settings.InvoiceTemplates != null)
                {
                    // Noch keine globalen Ketten in der Cloud: lokale globale Ketten des Masters hochladen
                    var masterGlobal = settings.InvoiceTemplates.Where(t => t.IsGlobal).ToList();
                    // Master seeding runs only when the global templates column was null or
                    // whitespace. A column holding "[]" is not whitespace, so it parses to an
                    // empty list and no seeding happens.
                    if (masterGlobal.Count > 0)
                    {
                        globalTemplates = masterGlobal;
                        await UpsertUserCatalogColumnAsync(conn, GlobalPracticeKey, "Praxis (Global)", "InvoiceTemplatesJson", JsonSerializer.Serialize(globalTemplates, JsonOpts));
                    }
                }

                // Lade globalCustomServices für Merge
                var globalCustomServices = new List<GebuehCode>();
                // Global services are parsed the same way. Seeding them needs the local fee
                // database, so that happens inside the branches below.
                if (!string.IsNullOrWhiteSpace(globalCustomServicesJson))
                {
                    try
                    {
                        globalCustomServices = JsonSerializer.Deserialize<List<GebuehCode>>(globalCustomServicesJson, JsonOpts) ?? new List<GebuehCode>();
                        foreach (var c in globalCustomServices) c.IsGlobal = true;
                    }
                    catch { }
                }

                // Every branch below sets this to true.
                bool settingsModified = false;

                if (rowExists)
                {
                    // --- User hat Cloud-Daten ---
                    List<InvoiceTemplate> personalTemplates;
                    // Personal cloud templates win whenever the column has content. Unlike the
                    // global parse, a parse error here is not caught locally and ends the whole
                    // sync with false.
                    if (!string.IsNullOrWhiteSpace(cloudTemplatesJson))
                    {
                        personalTemplates = JsonSerializer.Deserialize<List<InvoiceTemplate>>(cloudTemplatesJson, JsonOpts) ?? new List<InvoiceTemplate>();
                    }
                    else if (sameOrFirstLocalOwner && settings.InvoiceTemplates != null && settings.InvoiceTemplates.Count > 0)
                    {
                        // Lokale persönliche Ketten übernehmen und hochladen
                        personalTemplates = settings.InvoiceTemplates.Where(t => !t.IsGlobal).ToList();
                        // Local non-global templates are uploaded only when the cloud column is
                        // empty and the local data belongs to this user or to no recorded owner.
                        // This keeps one account's templates from landing in another account's
                        // row.
                        await UpsertUserCatalogColumnAsync(conn, userId, userName, "InvoiceTemplatesJson",
                            JsonSerializer.Serialize(personalTemplates, JsonOpts));
                    }
                    else
                    {
                        personalTemplates = new List<InvoiceTemplate>();
                    }
                    // The merged list replaces the local templates completely. When cloud personal
                    // templates exist, local templates absent from the cloud are no longer in the
                    // settings afterwards.
                    settings.InvoiceTemplates = MergeTemplates(globalTemplates, personalTemplates);
                    settingsModified = true;

                    // --- Leistungen ---
                    List<GebuehCode> personalServices;
                    // Services follow the same rule as templates: cloud content wins, local data
                    // is uploaded only for the same or first owner, and otherwise the personal
                    // list is empty.
                    if (!string.IsNullOrWhiteSpace(cloudCustomServicesJson))
                    {
                        personalServices = JsonSerializer.Deserialize<List<GebuehCode>>(cloudCustomServicesJson, JsonOpts) ?? new List<GebuehCode>();
                    }
                    else if (sameOrFirstLocalOwner)
                    {
                        // Keine Cloud-Leistungen: lokale Leistungen übernehmen
                        var (customList, localOverrides) = await ReadLocalGebuehCatalogAsync();
                        // The local custom list is split into personal and global parts by each
                        // entry's IsGlobal flag.
                        personalServices = customList.Where(c => !c.IsGlobal).ToList();
                        var localGlobals = customList.Where(c => c.IsGlobal).ToList();

                        // Global services are seeded only by the master and only when no global
                        // row exists at all. A global row with a NULL services column does not
                        // trigger seeding, unlike the template check above.
                        if (AppSession.IsMaster && !globalRowExists && localGlobals.Count > 0)
                        {
                            globalCustomServices = localGlobals;
                            await UpsertUserCatalogColumnAsync(conn, GlobalPracticeKey, "Praxis (Global)", "CustomServicesJson", JsonSerializer.Serialize(globalCustomServices, JsonOpts));
                        }

                        // Empty lists are not uploaded, so the column stays NULL and a later login
                        // tries the upload again.
                        if (personalServices.Count > 0)
                        {
                            await UpsertUserCatalogColumnAsync(conn, userId, userName, "CustomServicesJson", JsonSerializer.Serialize(personalServices, JsonOpts));
                        }
                        if (localOverrides.Count > 0)
                        {
                            await UpsertUserCatalogColumnAsync(conn, userId, userName, "GebuehOverridesJson", JsonSerializer.Serialize(localOverrides, JsonOpts));
                        }
                    }
                    else
                    {
                        personalServices = new List<GebuehCode>();
                    }

                    // All local custom fee rows are replaced by the merged list. Overrides come
                    // from the personal cloud column as read before the uploads above, falling
                    // back to the global column when that was null.
                    await ReplaceLocalCustomServicesAsync(MergeCustomServices(globalCustomServices, personalServices), cloudOverridesJson ?? globalOverridesJson);
                }
                else
                {
                    // --- User hat keine Cloud-Daten (Neuanlage) ---
                    if (sameOrFirstLocalOwner)
                    {
                        // New user with no cloud row: local data of the same or first owner
                        // becomes the seed for the personal row.
                        var (customList, localOverrides) = await ReadLocalGebuehCatalogAsync();
                        // Null local templates become an empty list, so the counts below are safe.
                        var localTemplates = settings.InvoiceTemplates?.Where(t => !t.IsGlobal).ToList() ?? new List<InvoiceTemplate>();
                        var personalServices = customList.Where(c => !c.IsGlobal).ToList();
                        var localGlobals = customList.Where(c => c.IsGlobal).ToList();

                        // Same master seeding rule as in the other branch: only when no global row
                        // exists and local global services are present.
                        if (AppSession.IsMaster && !globalRowExists && localGlobals.Count > 0)
                        {
                            globalCustomServices = localGlobals;
                            await UpsertUserCatalogColumnAsync(conn, GlobalPracticeKey, "Praxis (Global)", "CustomServicesJson", JsonSerializer.Serialize(globalCustomServices, JsonOpts));
                        }

                        // A row is created only when there are personal templates or services. On
                        // a key conflict, COALESCE keeps any non-null column already stored and
                        // fills only the NULL ones. Username and UpdatedAt are always overwritten.
                        if (localTemplates.Count > 0 || personalServices.Count > 0)
                        {
                            using var uCmd = conn.CreateCommand();
                            uCmd.CommandText = """
                                INSERT INTO "UserCatalogData" ("UserId", "Username", "InvoiceTemplatesJson", "CustomServicesJson", "GebuehOverridesJson", "UpdatedAt")
                                VALUES (@uid, @uname, @tpl, @svc, @ovr, now())
                                ON CONFLICT ("UserId") DO UPDATE SET
                                    "Username" = EXCLUDED."Username",
                                    "InvoiceTemplatesJson" = COALESCE("UserCatalogData"."InvoiceTemplatesJson", EXCLUDED."InvoiceTemplatesJson"),
                                    "CustomServicesJson" = COALESCE("UserCatalogData"."CustomServicesJson", EXCLUDED."CustomServicesJson"),
                                    "GebuehOverridesJson" = COALESCE("UserCatalogData"."GebuehOverridesJson", EXCLUDED."GebuehOverridesJson"),
                                    "UpdatedAt" = now();
                                """;
                            uCmd.Parameters.AddWithValue("uid", userId);
                            uCmd.Parameters.AddWithValue("uname", userName);
                            // Empty lists are bound as DBNull, so their columns stay NULL rather
                            // than holding "[]". A later login then still sees them as empty and
                            // may upload again.
                            uCmd.Parameters.AddWithValue("tpl", localTemplates.Count > 0 ? (object)JsonSerializer.Serialize(localTemplates, JsonOpts) : DBNull.Value);
                            uCmd.Parameters.AddWithValue("svc", personalServices.Count > 0 ? (object)JsonSerializer.Serialize(personalServices, JsonOpts) : DBNull.Value);
                            uCmd.Parameters.AddWithValue("ovr", localOverrides.Count > 0 ? (object)JsonSerializer.Serialize(localOverrides, JsonOpts) : DBNull.Value);
                            await uCmd.ExecuteNonQueryAsync();
                        }

                        // Local templates are merged under the global ones and replace the
                        // settings list.
                        settings.InvoiceTemplates = MergeTemplates(globalTemplates, localTemplates);
                        settingsModified = true;

                        // Only global overrides are applied here, written over the local
                        // non-custom rows after the local overrides were uploaded above.
                        await ReplaceLocalCustomServicesAsync(MergeCustomServices(globalCustomServices, personalServices), globalOverridesJson);
                    }
                    else
                    {
                        // Anderer lokaler Besitzer: nur globale Daten übernehmen
                        settings.InvoiceTemplates = MergeTemplates(globalTemplates, new List<InvoiceTemplate>());
                        // Another account's data is stored locally. Nothing of it is uploaded, and
                        // the local templates and custom services are replaced by the global data
                        // alone.
                        settingsModified = true;
                        await ReplaceLocalCustomServicesAsync(MergeCustomServices(globalCustomServices, new List<GebuehCode>()), globalOverridesJson);
                    }
                }

                try
                {
                    // After every completed sync the current key becomes the owner, so the next
                    // login by a different account takes the "other owner" path.
                    Directory.CreateDirectory(AppDir);
                    File.WriteAllText(OwnerFilePath, userId);
                }
                catch { }

                // Because every branch sets settingsModified, reaching this point always returns
                // true.
                if (settingsModified && saveToFile) SaveLocalSettings(settings);
                return settingsModified;
            }
            catch (Exception)
            {
                // Any exception returns false. Cloud upserts that already ran before the failure
                // remain, as the statements are not wrapped in a transaction.
                return false;
            }
        }

        /// <summary>
        /// Writes one JSON column for one key, inserting the row if needed. On update, the row's
        /// other JSON columns are kept; on insert, they start as NULL. The column name is placed
        /// into the SQL text rather than bound, and callers here pass only column names created in
        /// EnsureTablesAsync.
        /// </summary>
        private static async Task UpsertUserCatalogColumnAsync(NpgsqlConnection conn, string userId, string userName, string columnName, string jsonValue)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"""
                INSERT INTO "UserCatalogData" ("UserId", "Username", "{columnName}", "UpdatedAt")
                VALUES (@uid, @uname, @val, now())
                ON CONFLICT ("UserId") DO UPDATE SET
                    "Username" = EXCLUDED."Username",
                    "{columnName}" = EXCLUDED."{columnName}",
                    "UpdatedAt" = now();
                """;
            cmd.Parameters.AddWithValue("uid", userId);
            cmd.Parameters.AddWithValue("uname", userName);
            cmd.Parameters.AddWithValue("val", jsonValue);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Globals are added first and marked IsGlobal, mutating the passed objects. A personal
        /// template is kept only if it is not flagged global and no entry already merged matches
        /// it. A match is an equal non-blank Id, or an equal trimmed name ignoring case. Two null
        /// names also count as equal. Example: a global "Vorsorge" with Id "a1" makes a personal "
        /// vorsorge " with Id "b2" be dropped.
        /// </summary>
        private static List<InvoiceTemplate> MergeTemplates(List<InvoiceTemplate> globalTemplates, List<InvoiceTemplate> personalTemplates)
        {
            var merged = new List<InvoiceTemplate>();
            foreach (var g in globalTemplates) { g.IsGlobal = true; merged.Add(g); }
            foreach (var p in personalTemplates)
            {
                // The check runs against merged, which grows as personals are added, so duplicate
                // personal templates are reduced to the first one.
                if (!p.IsGlobal && !merged.Any(g =>
                    (!string.IsNullOrWhiteSpace(g.Id) && string.Equals(g.Id, p.Id, StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(g.Name?.Trim(), p.Name?.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    p.IsGlobal = false;
                    merged.Add(p);
                }
            }
            return merged;
        }

        /// <summary>
        /// Every merged service is marked IsCustom, and globals are also marked IsGlobal. A
        /// personal service is dropped only when both Ziffer and Leistung match an already merged
        /// entry after trimming and ignoring case. So the same Ziffer with a different Leistung is
        /// kept as a separate entry.
        /// </summary>
        private static List<GebuehCode> MergeCustomServices(List<GebuehCode> globalServices, List<GebuehCode> personalServices)
        {
            var merged = new List<GebuehCode>();
            foreach (var g in globalServices) { g.IsCustom = true; g.IsGlobal = true; merged.Add(g); }
            foreach (var p in personalServices)
            {
                if (!p.IsGlobal && !merged.Any(g =>
                    string.Equals(g.Ziffer?.Trim(), p.Ziffer?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(g.Leistung?.Trim(), p.Leistung?.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    p.IsCustom = true;
                    p.IsGlobal = false;
                    merged.Add(p);
                }
            }
            return merged;
        }

        /// <summary>
        /// Uploads only for Ultra sessions with a usable cloud connection; every error is
        /// swallowed. Non-global templates always overwrite the user's column. Serializing an empty
        /// list stores "[]", which the login sync treats as present cloud data, so local templates
        /// are not re-uploaded.
        /// </summary>
        public static async Task PushUserInvoiceTemplatesAsync(List<InvoiceTemplate> templates)
        {
            try
            {
                if (!AppSession.IsUltra) return;
                using var conn = OpenConnection();
                if (conn == null) return;
                await conn.OpenAsync();
                await EnsureTablesAsync(conn);
                var all = templates ?? new List<InvoiceTemplate>();
                var personal = all.Where(t => !t.IsGlobal).ToList();
                var userId = GetCurrentUserKey();
                var userName = GetCurrentUserDisplayName();
                await UpsertUserCatalogColumnAsync(conn, userId, userName, "InvoiceTemplatesJson", JsonSerializer.Serialize(personal, JsonOpts));
                if (AppSession.IsMaster)
                {
                    var global = all.Where(t => t.IsGlobal).ToList();
                    // The master's global part overwrites the global column even when empty,
                    // replacing the practice-wide templates with "[]".
                    await UpsertUserCatalogColumnAsync(conn, GlobalPracticeKey, "Praxis (Global)", "InvoiceTemplatesJson", JsonSerializer.Serialize(global, JsonOpts));
                }
                // The pushing account becomes the local owner, matching what the login sync
                // records.
                try { Directory.CreateDirectory(AppDir); File.WriteAllText(OwnerFilePath, userId); } catch { }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads custom services and overrides from the local fee database and uploads them for
        /// Ultra sessions only, swallowing errors. The same overrides list goes to the user's row
        /// and, for the master, also to the global row.
        /// </summary>
        public static async Task PushUserCustomServicesAsync()
        {
            try
            {
                if (!AppSession.IsUltra) return;
                using var conn = OpenConnection();
                if (conn == null) return;
                await conn.OpenAsync();
                await EnsureTablesAsync(conn);
                var (customList, overridesList) = await ReadLocalGebuehCatalogAsync();
                var personal = customList.Where(c => !c.IsGlobal).ToList();
                var userId = GetCurrentUserKey();
                var userName = GetCurrentUserDisplayName();
                await UpsertUserCatalogColumnAsync(conn, userId, userName, "CustomServicesJson", JsonSerializer.Serialize(personal, JsonOpts));
                await UpsertUserCatalogColumnAsync(conn, userId, userName, "GebuehOverridesJson", JsonSerializer.Serialize(overridesList, JsonOpts));
                if (AppSession.IsMaster)
                {
                    var global = customList.Where(c => c.IsGlobal).ToList();
                    await UpsertUserCatalogColumnAsync(conn, GlobalPracticeKey, "Praxis (Global)", "CustomServicesJson", JsonSerializer.Serialize(global, JsonOpts));
                    await UpsertUserCatalogColumnAsync(conn, GlobalPracticeKey, "Praxis (Global)", "GebuehOverridesJson", JsonSerializer.Serialize(overridesList, JsonOpts));
                }
                try { Directory.CreateDirectory(AppDir); File.WriteAllText(OwnerFilePath, userId); } catch { }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens its own context and creates the local database if needed. Custom rows are copied
        /// into new GebuehCode objects, with null texts becoming empty and a blank Profil becoming
        /// "Standard". Every non-custom row with a Ziffer becomes an override, so all standard
        /// entries are included, not only changed ones.
        /// </summary>
        private static async Task<(List<GebuehCode> customList, List<GebuehOverrideDto> overridesList)> ReadLocalGebuehCatalogAsync()
        {
            await using var db = new GebuehDbContext();
            await db.Database.EnsureCreatedAsync();
            var all = await db.GebuehCodes.AsNoTracking().ToListAsync();
            var customList = all.Where(c => c.IsCustom).Select(c => new GebuehCode
            {
                Ziffer = c.Ziffer ?? string.Empty,
                Leistung = c.Leistung ?? string.Empty,
                Betrag = c.Betrag,
                Faktor = c.Faktor,
                IsCustom = true,
                Profil = string.IsNullOrWhiteSpace(c.Profil) ? "Standard" : c.Profil
            }).ToList();
            var overridesList = all.Where(c => !c.IsCustom && !string.IsNullOrWhiteSpace(c.Ziffer))
                .Select(c => new GebuehOverrideDto { Ziffer = c.Ziffer!, Betrag = c.Betrag, Faktor = c.Faktor }).ToList();
            return (customList, overridesList);
        }

        /// <summary>
        /// Deletes every local custom row and inserts the given list, turning Faktor 0 into 1 and a
        /// blank Profil into "Standard". Overrides are then applied to non-custom rows by Ziffer. A
        /// single SaveChangesAsync stores the deletes, inserts and override updates together. Any
        /// error is swallowed and leaves the database unchanged.
        /// </summary>
        private static async Task ReplaceLocalCustomServicesAsync(List<GebuehCode> cloudCustom, string? cloudOverridesJson)
        {
            try
            {
                await using var db = new GebuehDbContext();
                await db.Database.EnsureCreatedAsync();
                var existingCustom = await db.GebuehCodes.Where(c => c.IsCustom).ToListAsync();
                if (existingCustom.Count > 0) db.GebuehCodes.RemoveRange(existingCustom);
                foreach (var c in cloudCustom)
                {
                    db.GebuehCodes.Add(new GebuehCode
                    {
                        Ziffer = c.Ziffer ?? string.Empty,
                        Leistung = c.Leistung ?? string.Empty,
                        Betrag = c.Betrag,
                        Faktor = c.Faktor == 0 ? 1 : c.Faktor,
                        IsCustom = true,
                        Profil = string.IsNullOrWhiteSpace(c.Profil) ? "Standard" : c.Profil
                    });
                }
                if (!string.IsNullOrWhiteSpace(cloudOverridesJson))
                {
                    try
                    {
                        var overrides = JsonSerializer.Deserialize<List<GebuehOverrideDto>>(cloudOverridesJson, JsonOpts);
                        if (overrides != null && overrides.Count > 0)
                        {
                            // These rows are tracked, so setting Betrag and Faktor on them is
                            // saved by the SaveChangesAsync below.
                            var nonCustom = await db.GebuehCodes.Where(c => !c.IsCustom).ToListAsync();
                            // Blank Ziffer values are skipped, lookup ignores case, and the first
                            // override per Ziffer wins. Example: overrides for "1" with Betrag 10
                            // and then 12 set Betrag to 10.
                            var map = overrides.Where(o => !string.IsNullOrWhiteSpace(o.Ziffer)).GroupBy(o => o.Ziffer!).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                            foreach (var c in nonCustom)
                            {
                                if (!string.IsNullOrWhiteSpace(c.Ziffer) && map.TryGetValue(c.Ziffer!, out var o)) { c.Betrag = o.Betrag; c.Faktor = o.Faktor; }
                            }
                        }
                    }
                    catch { }
                }
                await db.SaveChangesAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Inserts one 'chain' request per chain per recipient and returns the number inserted. For
        /// example, 2 chains and 3 recipients give 6 rows. It returns 0 for empty input or no
        /// connection. Exceptions are not caught here and reach the caller.
        /// </summary>
        public static async Task<int> SendShareChainsAsync(List<InvoiceTemplate> chains, List<UserEntity> recipients)
        {
            if (chains == null || chains.Count == 0 || recipients == null || recipients.Count == 0) return 0;
            using var conn = OpenConnection();
            if (conn == null) return 0;
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);
            var senderId = GetCurrentUserKey();
            var senderName = GetCurrentUserDisplayName();
            int sent = 0;
            foreach (var recipient in recipients)
            {
                // The recipient key is built like the first two cases of GetCurrentUserKey, and
                // GetPendingRequestsForCurrentUserAsync looks under both forms.
                var recipientId = !string.IsNullOrWhiteSpace(recipient.Id) ? recipient.Id.Trim() : "USER:" + recipient.Username.Trim().ToUpperInvariant();
                var recipientName = !string.IsNullOrWhiteSpace(recipient.ShownName) ? recipient.ShownName : recipient.Username;
                foreach (var chain in chains)
                {
                    var id = Guid.NewGuid().ToString("N");
                    // The whole chain is stored as the payload, including its Id.
                    // AcceptShareRequestAsync gives the imported copy a new Id.
                    var payload = JsonSerializer.Serialize(chain, JsonOpts);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = """
                        INSERT INTO "CatalogShareRequests"
                            ("Id", "SenderUserId", "SenderName", "RecipientUserId", "RecipientName", "ShareType", "Title", "PayloadJson", "Status", "CreatedAt")
                        VALUES
                            (@id, @sid, @sname, @rid, @rname, 'chain', @title, @payload, 'pending', now());
                        """;
                    cmd.Parameters.AddWithValue("id", id); cmd.Parameters.AddWithValue("sid", senderId); cmd.Parameters.AddWithValue("sname", senderName);
                    cmd.Parameters.AddWithValue("rid", recipientId); cmd.Parameters.AddWithValue("rname", recipientName);
                    // A blank chain name is stored with the title "Leistungskette".
                    cmd.Parameters.AddWithValue("title", string.IsNullOrWhiteSpace(chain.Name) ? "Leistungskette" : chain.Name.Trim());
                    cmd.Parameters.AddWithValue("payload", payload);
                    await cmd.ExecuteNonQueryAsync(); sent++;
                }
            }
            return sent;
        }

        /// <summary>
        /// Sends all services as one 'services' request per recipient and returns the number of
        /// rows inserted. As with chains, exceptions are not caught here.
        /// </summary>
        public static async Task<int> SendShareServicesAsync(List<GebuehCode> services, List<UserEntity> recipients)
        {
            if (services == null || services.Count == 0 || recipients == null || recipients.Count == 0) return 0;
            using var conn = OpenConnection();
            if (conn == null) return 0;
            await conn.OpenAsync();
            await EnsureTablesAsync(conn);
            var senderId = GetCurrentUserKey();
            var senderName = GetCurrentUserDisplayName();
            string title;
            // One service: "Ziffer – Leistung", or only the Leistung if Ziffer is blank. Several:
            // the count plus up to three previews, with ", …" added beyond three. For example, 5
            // services give "5 eigene Leistungen (a (x), b (y), c (z), …)".
            if (services.Count == 1)
            {
                var one = services[0];
                title = string.IsNullOrWhiteSpace(one.Ziffer) ? one.Leistung : $"{one.Ziffer} – {one.Leistung}";
            }
            else
            {
                var preview = string.Join(", ", services.Take(3).Select(s => string.IsNullOrWhiteSpace(s.Ziffer) ? s.Leistung : $"{s.Ziffer} ({s.Leistung})"));
                if (services.Count > 3) preview += ", …";
                title = $"{services.Count} eigene Leistungen ({preview})";
            }
            // Payload copies are normalized as on import: empty texts instead of null, Faktor 0
            // becomes 1, IsCustom is true and a blank Profil becomes "Standard".
            var slim = services.Select(s => new GebuehCode { Ziffer = s.Ziffer ?? string.Empty, Leistung = s.Leistung ?? string.Empty, Betrag = s.Betrag, Faktor = s.Faktor == 0 ? 1 : s.Faktor, IsCustom = true, Profil = string.IsNullOrWhiteSpace(s.Profil) ? "Standard" : s.Profil }).ToList();
            var payload = JsonSerializer.Serialize(slim, JsonOpts);
            int sent = 0;
            foreach (var recipient in recipients)
            {
                var recipientId = !string.IsNullOrWhiteSpace(recipient.Id) ? recipient.Id.Trim() : "USER:" + recipient.Username.Trim().ToUpperInvariant();
                var recipientName = !string.IsNullOrWhiteSpace(recipient.ShownName) ? recipient.ShownName : recipient.Username;
                var id = Guid.NewGuid().ToString("N");
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    INSERT INTO "CatalogShareRequests"
                        ("Id", "SenderUserId", "SenderName", "RecipientUserId", "RecipientName", "ShareType", "Title", "PayloadJson", "Status", "CreatedAt")
                    VALUES
                        (@id, @sid, @sname, @rid, @rname, 'services', @title, @payload, 'pending', now());
                    """;
                cmd.Parameters.AddWithValue("id", id); cmd.Parameters.AddWithValue("sid", senderId); cmd.Parameters.AddWithValue("sname", senderName);
                cmd.Parameters.AddWithValue("rid", recipientId); cmd.Parameters.AddWithValue("rname", recipientName);
                cmd.Parameters.AddWithValue("title", title); cmd.Parameters.AddWithValue("payload", payload);
                await cmd.ExecuteNonQueryAsync(); sent++;
            }
            return sent;
        }

        /// <summary>
        /// Returns an empty list when the session is not Ultra, no user is logged in, there is no
        /// connection, or any error occurs. Only 'pending' rows are returned, oldest first.
        /// </summary>
        public static async Task<List<CatalogShareRequest>> GetPendingRequestsForCurrentUserAsync()
        {
            var result = new List<CatalogShareRequest>();
            try
            {
                if (!AppSession.IsUltra || AppSession.CurrentUser == null) return result;
                using var conn = OpenConnection();
                if (conn == null) return result;
                await conn.OpenAsync();
                await EnsureTablesAsync(conn);
                var userId = GetCurrentUserKey();
                // Shares may be addressed by Id or by the "USER:" form. With a blank username both
                // parameters hold the same key.
                var userAltKey = !string.IsNullOrWhiteSpace(AppSession.CurrentUser.Username)
                    ? "USER:" + AppSession.CurrentUser.Username.Trim().ToUpperInvariant() : userId;
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    SELECT "Id", "SenderUserId", "SenderName", "RecipientUserId", "RecipientName", "ShareType", "Title", "PayloadJson", "Status", "CreatedAt"
                    FROM "CatalogShareRequests"
                    WHERE ("RecipientUserId" = @uid OR "RecipientUserId" = @ukey)
                      AND "Status" = 'pending'
                    ORDER BY "CreatedAt" ASC;
                    """;
                cmd.Parameters.AddWithValue("uid", userId); cmd.Parameters.AddWithValue("ukey", userAltKey);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // NULL columns get defaults: sender "Teammitglied", type "chain", status
                    // "pending", and CreatedAt set to the current local time.
                    result.Add(new CatalogShareRequest
                    {
                        Id = reader.GetString(0), SenderUserId = reader.IsDBNull(1) ? "" : reader.GetString(1), SenderName = reader.IsDBNull(2) ? "Teammitglied" : reader.GetString(2),
                        RecipientUserId = reader.IsDBNull(3) ? "" : reader.GetString(3), RecipientName = reader.IsDBNull(4) ? "" : reader.GetString(4), ShareType = reader.IsDBNull(5) ? "chain" : reader.GetString(5),
                        Title = reader.IsDBNull(6) ? "" : reader.GetString(6), PayloadJson = reader.IsDBNull(7) ? "" : reader.GetString(7), Status = reader.IsDBNull(8) ? "pending" : reader.GetString(8),
                        CreatedAt = reader.IsDBNull(9) ? DateTime.Now : reader.GetDateTime(9)
                    });
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Fetches a request by Id alone, with no check of recipient or status. Returns null for a
        /// blank id, no connection, no row, or any error.
        /// </summary>
        public static async Task<CatalogShareRequest?> GetRequestByIdAsync(string requestId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(requestId)) return null;
                using var conn = OpenConnection();
                if (conn == null) return null;
                await conn.OpenAsync();
                await EnsureTablesAsync(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    SELECT "Id", "SenderUserId", "SenderName", "RecipientUserId", "RecipientName", "ShareType", "Title", "PayloadJson", "Status", "CreatedAt"
                    FROM "CatalogShareRequests"
                    WHERE "Id" = @id;
                    """;
                cmd.Parameters.AddWithValue("id", requestId);
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return new CatalogShareRequest
                    {
                        Id = reader.GetString(0), SenderUserId = reader.IsDBNull(1) ? "" : reader.GetString(1), SenderName = reader.IsDBNull(2) ? "Teammitglied" : reader.GetString(2),
                        RecipientUserId = reader.IsDBNull(3) ? "" : reader.GetString(3), RecipientName = reader.IsDBNull(4) ? "" : reader.GetString(4), ShareType = reader.IsDBNull(5) ? "chain" : reader.GetString(5),
                        Title = reader.IsDBNull(6) ? "" : reader.GetString(6), PayloadJson = reader.IsDBNull(7) ? "" : reader.GetString(7), Status = reader.IsDBNull(8) ? "pending" : reader.GetString(8),
                        CreatedAt = reader.IsDBNull(9) ? DateTime.Now : reader.GetDateTime(9)
                    };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Imports a share and then marks it accepted; an error before that returns false and
        /// leaves it pending. Chains are added to the settings file, pushed and added to the
        /// invoices view. Services are merged into the local fee database, pushed and refreshed in
        /// three views. Any other ShareType imports nothing but is still marked accepted.
        /// </summary>
        public static async Task<bool> AcceptShareRequestAsync(CatalogShareRequest req)
        {
            try
            {
                if (req == null) return false;
                if (req.ShareType == "chain")
                {
                    var chain = JsonSerializer.Deserialize<InvoiceTemplate>(req.PayloadJson, JsonOpts);
                    if (chain == null) return false;
                    // Without a settings file, a new settings object is created and saved with
                    // only the imported chain.
                    var settings = LoadLocalSettings() ?? new AppSettingsModel();
                    settings.InvoiceTemplates ??= new List<InvoiceTemplate>();
                    var baseName = string.IsNullOrWhiteSpace(chain.Name) ? "Geteilte Kette" : chain.Name.Trim();
                    var name = baseName;
                    // Only one collision check is made. For example, an existing "Vorsorge" makes
                    // the import "Vorsorge (von Praxis-Team)", and that new name is not checked
                    // again.
                    if (settings.InvoiceTemplates.Any(t => string.Equals(t.Name?.Trim(), baseName, StringComparison.OrdinalIgnoreCase))) name = baseName + " (von " + req.SenderName + ")";
                    // The chain gets a fresh Id and copies of its items with five fields each, so
                    // the imported chain never shares an Id with the sender's chain.
                    var importedChain = new InvoiceTemplate { Id = Guid.NewGuid().ToString("N"), Name = name, Items = (chain.Items ?? new List<LeistungItem>()).Select(i => new LeistungItem { Ziffer = i.Ziffer, Name = i.Name, Menge = i.Menge, Faktor = i.Faktor, Preis = i.Preis }).ToList() };
                    settings.InvoiceTemplates.Add(importedChain);
                    SaveLocalSettings(settings);
                    // The full list goes up, so for the master this also rewrites the global
                    // template row. For non-Ultra sessions the push returns at once and the import
                    // stays local.
                    await PushUserInvoiceTemplatesAsync(settings.InvoiceTemplates);
                    // The view model's collection is changed on the UI thread, and only if no
                    // template with the new Id is already present.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var invVm = App.Services?.GetService<InvoicesViewModel>();
                        if (invVm != null && !invVm.InvoiceTemplates.Any(t => t.Id == importedChain.Id)) invVm.InvoiceTemplates.Add(importedChain);
                    });
                }
                else if (req.ShareType == "services")
                {
                    var sharedServices = JsonSerializer.Deserialize<List<GebuehCode>>(req.PayloadJson, JsonOpts);
                    if (sharedServices == null || sharedServices.Count == 0) return false;
                    await using (var db = new GebuehDbContext())
                    {
                        await db.Database.EnsureCreatedAsync();
                        var existingCustom = await db.GebuehCodes.Where(c => c.IsCustom).ToListAsync();
                        foreach (var s in sharedServices)
                        {
                            // An existing custom service matches on trimmed Ziffer and Leistung,
                            // ignoring case; a match gets the shared Betrag and Faktor, and
                            // anything else is added as a new custom row.
                            var match = existingCustom.FirstOrDefault(c => string.Equals(c.Ziffer?.Trim(), s.Ziffer?.Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(c.Leistung?.Trim(), s.Leistung?.Trim(), StringComparison.OrdinalIgnoreCase));
                            if (match != null) { match.Betrag = s.Betrag; match.Faktor = s.Faktor == 0 ? 1 : s.Faktor; }
                            else db.GebuehCodes.Add(new GebuehCode { Ziffer = s.Ziffer ?? string.Empty, Leistung = s.Leistung ?? string.Empty, Betrag = s.Betrag, Faktor = s.Faktor == 0 ? 1 : s.Faktor, IsCustom = true, Profil = string.IsNullOrWhiteSpace(s.Profil) ? "Standard" : s.Profil });
                        }
                        // Saved before the push because PushUserCustomServicesAsync reads the
                        // local database again.
                        await db.SaveChangesAsync();
                    }
                    await PushUserCustomServicesAsync();
                    var gebuehVm = App.Services?.GetService<GebuehViewModel>();
                    if (gebuehVm != null) await gebuehVm.LoadDataAsync();
                    var settingsVm = App.Services?.GetService<SettingsViewModel>();
                    // Synchronous dispatch onto the UI thread to refresh the price profile catalog
                    // shown in the settings view.
                    if (settingsVm != null) Application.Current.Dispatcher.Invoke(() => settingsVm.RefreshSelectedPriceProfileCatalog());
                    var invVm = App.Services?.GetService<InvoicesViewModel>();
                    if (invVm != null) await invVm.RefreshCatalogFromExternalAsync();
                }
                // UpdateRequestStatusAsync swallows its own errors, so this method returns true
                // even if the status could not be written.
                await UpdateRequestStatusAsync(req.Id, "accepted");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only changes the status; nothing local is touched, and any failure is silent.
        /// </summary>
        public static async Task DeclineShareRequestAsync(string requestId)
        {
            await UpdateRequestStatusAsync(requestId, "declined");
        }

        /// <summary>
        /// Sets the status for the given Id without checking recipient or current status. An
        /// unknown Id updates zero rows, and no connection or any error just returns.
        /// </summary>
        private static async Task UpdateRequestStatusAsync(string requestId, string newStatus)
        {
            try
            {
                using var conn = OpenConnection();
                if (conn == null) return;
                await conn.OpenAsync();
                await EnsureTablesAsync(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """UPDATE "CatalogShareRequests" SET "Status" = @st WHERE "Id" = @id;""";
                cmd.Parameters.AddWithValue("st", newStatus);
                cmd.Parameters.AddWithValue("id", requestId);
                await cmd.ExecuteNonQueryAsync();
            }
            catch { }
        }
    }
}

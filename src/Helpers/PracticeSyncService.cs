/*
 * Keeps practice settings in step between this machine and one shared row (Id 1) in a PostgreSQL
 * table, so several devices of one practice see the same master data, catalogs, logos and database
 * key. PushAsync serializes the settings model and keeps only the whitelisted keys. It adds
 * catalogs, Base64 logos and the local database key under underscore-prefixed names, then upserts
 * the whole JSON. PullAsync reads that JSON back, writes the whitelisted keys onto the model by
 * reflection, merges lists and catalogs with the local copies and restores logo files. PullAsync
 * records in static flags whether the row lacked something or local data was added, and
 * SyncOnLoginAsync reads those flags right after pulling to decide whether a master device pushes
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Npgsql;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers
{
    public static class PracticeSyncService
    {
        /// <summary>
        /// Whitelist of property names that travel in both directions. Push copies these keys from
        /// the serialized model, and pull writes them back through reflection by the same name. A
        /// name with no writable property is skipped on pull. Because each push replaces the whole
        /// row, a name removed from this list disappears from the cloud on the next push, and a new
        /// synced setting must be added here.
        /// </summary>
        private static readonly string[] SharedKeys = {
            "PraxisName","PraxisZusatz","Inhaber","Berufsbezeichnung","Strasse","PlzOrt",
            "Telefon","Email","Webseite","Bank","Iban","Bic","PayPalMeName","Steuernummer","Finanzamt",
            "DatevErlosKonto","DatevKontoBank","DatevKontoBar","UmsatzsteuerBefreiung","DefaultHideBehandlungsdatum","KatalogSichtbarkeit",
            "ZusatzProfile","Locations","PriceProfiles","Rooms","OnlineBooking","DocumentColorCategories","StandardAnsprache","AutoReminderEnabled","AutoReminderHours",
            "AutoReminderEmailEnabled","AutoReminderSmsEnabled",
            "FontCompanyName","FontPraxisZusatz","FontSubtitle","FontAddress","FontDocumentTitle","FontBodyText",
            "ColorDocumentTitle","SizeDocumentTitle","ColorCompanyName","ColorPraxisZusatz","ColorSubtitle","ColorAddress","ColorBodyText",
            "SizeCompanyName","SizePraxisZusatz","SizeSubtitle","SizeAddress","SizeBodyText","LogoSize","LogoHeight","LogoScale",
            "LogoScaleRezept","LogoAlignment","LogoOffsetX","LogoOffsetY","LogoOffsetRezeptX","LogoOffsetRezeptY",
            "PdfColor","HideTextInHeader","ZahlungszielTage","Mahngebuehr","MahngebuehrAbStufe","DunningMode","DunningFristTage",
            "TravelStartAddress","TravelRatePerKm","TravelBaseFee","TravelFreeKm",
            "TravelChargeBothWays","TravelSplitSameAddress","TravelBillingTextTemplate","DefaultAppointmentsAsHouseCall",
            "Rechnungstext","RechnungstextEinleitung","RechnungstextUeberweisung","RechnungstextPayPal","RechnungstextEcCard","RechnungstextCreditCard",
            "PaymentUeberweisungEnabled","PaymentPayPalEnabled","PaymentEcCardEnabled","PaymentCreditCardEnabled",
            "UseHtmlSignature","CustomHtmlSignature","CustomSignatureRtf",
            "SenderEmail","SmtpServer","SmtpPort","SmtpAcceptInvalidCertificate","SmtpUser","SmtpPassword","RecoveryEmail",
            "UseCustomEmailTemplates","DefaultEncryptEmailAttachments",
            "MailSubjectRechnungDu","MailBodyRechnungDu","MailSubjectRechnungSie","MailBodyRechnungSie",
            "MailSubjectBestaetigungDu","MailBodyBestaetigungDu","MailSubjectBestaetigungSie","MailBodyBestaetigungSie",
            "MailSubjectErinnerungDu","MailBodyErinnerungDu","MailSubjectErinnerungSie","MailBodyErinnerungSie",
            "MailSubjectAnamneseDu","MailBodyAnamneseDu","MailSubjectAnamneseSie","MailBodyAnamneseSie",
            "MailSubjectDokumentDu","MailBodyDokumentDu","MailSubjectDokumentSie","MailBodyDokumentSie",
            "KalenderStart","KalenderEnde","ShowWeekends","EnforceWebAppTwoFactor","ProposalValidityHours","AffiliateText",
            "AppleCalendarUrl","GoogleCalendarUrl","AnonymizeGoogleCalendar","CloudMaxStorageMb",
            "MicrosoftConnected","MicrosoftAccountEmail","EnableTeamsIntegration","EnableOutlookSync","EnableMicrosoftEmail",
            "ZoomConnected","ZoomAccountEmail",
            "ShowFinanceOnDashboard","ShowArchivedPatients",
            "DbLayoutMode","DbShowFinanceSummary","DbFinanceSummaryTimeframe","DbShowFinanceChart","DbFinanceChartTimeframe","DbFinanceChartCompare","DbFinanceChartExpenses",
            "DbShowTasks","DbTasksFilter","DbShowBirthdays","DbBirthdaysFilter","DbShowAppointments","DbShowAllAppointments",
        };

        /// <summary>
        /// Per-user application-data folder. It holds the settings file that PushAsync falls back
        /// to and the logo files that WriteLogo creates.
        /// </summary>
        private static string AppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");

        /// <summary>
        /// Written only by PullAsync and read by SyncOnLoginAsync. They start as true, so no extra
        /// push is requested before any pull has succeeded. A pull that returns early, before the
        /// JSON is parsed, leaves the values of the previous pull in place.
        /// </summary>
        private static bool _lastPullHadRooms = true, _lastPullHadDocKey = true, _lastPullHadCatalogs = true;

        /// <summary>
        /// Returns an unopened connection, or null when cloud use is off or no connection string is
        /// set. Both callers treat null as failure and return false before touching the network.
        /// </summary>
        private static NpgsqlConnection? Open(PracticeSettingsModel p)
        {
            if (!p.UseCloudDatabase || string.IsNullOrWhiteSpace(p.CloudConnectionString)) return null;
            // The Npgsql keywords add an 8-second connection timeout and a 15-second command
            // timeout, so a slow or unreachable server makes push or pull fail quickly instead of
            // blocking the login path.
            var cs = CloudConnectionHelper.Harden(p.CloudConnectionString) + ";Timeout=8;Command Timeout=15";
            return new NpgsqlConnection(cs);
        }
        /// <summary>
        /// Runs after every OpenAsync in push and pull. IF NOT EXISTS makes it a no-op once the
        /// table exists, so the first device to connect to an empty database creates it. Only the
        /// row with Id 1 is ever used.
        /// </summary>
        private static async Task EnsureTableAsync(NpgsqlConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "CREATE TABLE IF NOT EXISTS \"SharedPracticeSettings\" (\"Id\" integer PRIMARY KEY, \"JsonContent\" text NOT NULL, " +
                "\"UpdatedAt\" timestamptz NOT NULL DEFAULT now(), \"UpdatedBy\" text)";
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Packs a logo file as a JSON object holding its lowercased extension and the Base64
        /// bytes, because a file path only means something on this machine. It returns null for a
        /// blank path, a missing file, an empty file, a file over 8 MiB (8 * 1024 * 1024 =
        /// 8,388,608 bytes) or any read error, and the caller then omits the logo.
        /// </summary>
        private static JsonNode? LogoNode(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) return null;
                return new JsonObject
                {
                    ["Ext"] = Path.GetExtension(path).ToLowerInvariant(),
                    ["B64"] = Convert.ToBase64String(bytes)
                };
            }
            catch { return null; }
        }
        /// <summary>
        /// Writes a logo received from the cloud into AppDir and returns its path, or null on any
        /// problem. Bad Base64 throws and is caught, and a missing B64 value decodes to zero bytes,
        /// which also yields null.
        /// </summary>
        private static string? WriteLogo(JsonNode node, string prefix)
        {
            try
            {
                if (node is not JsonObject o) return null;
                string ext = (string?)o["Ext"] ?? ".png";
                // Only .png, .jpg and .jpeg are kept, and any other or missing extension becomes
                // .png.
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") ext = ".png";
                byte[] bytes = Convert.FromBase64String((string?)o["B64"] ?? "");
                if (bytes.Length == 0) return null;
                // The first 10 hex characters of the SHA-256 hash make the file name depend on
                // content. For example, prefix "praxis_logo_shared" gives "praxis_logo_shared_"
                // plus 10 hex digits plus ".png". Identical bytes map to the same name, so
                // repeated pulls reuse the existing file. Changed bytes create a new file, and
                // earlier files stay on disk.
                string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..10].ToLowerInvariant();
                string path = Path.Combine(AppDir, prefix + "_" + hash + ext);
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(AppDir);
                    File.WriteAllBytes(path, bytes);
                }
                return path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Pushes the practice part of the app settings and passes the app object so its catalogs
        /// go along.
        /// </summary>
        public static Task<bool> PushAsync(AppSettingsModel app) => PushAsync(app.Praxis, app);

        public static async Task<bool> PushAsync(PracticeSettingsModel p, AppSettingsModel? app = null)
        {
            try
            {
                // A model with practice name, IBAN and tax number all blank is not pushed, and the
                // method returns false, so an unconfigured device does not overwrite the shared
                // row.
                if (string.IsNullOrWhiteSpace(p.PraxisName) && string.IsNullOrWhiteSpace(p.Iban) && string.IsNullOrWhiteSpace(p.Steuernummer)) return false;
                using var conn = Open(p);
                if (conn == null) return false;
                // Kataloge: ohne übergebenes App-Objekt die Einstellungen von der Platte laden.
                if (app == null)
                {
                    try
                    {
                        // Without an app object, catalogs are read from the settings file on disk.
                        // If the file is missing or fails to deserialize, app stays null and the
                        // payload carries no catalog keys.
                        var file = Path.Combine(AppDir, AppSession.SettingsFileName);
                        if (File.Exists(file))
                            app = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch { }
                }

                // The whole model is serialized and only whitelisted keys are copied. DeepClone is
                // needed because a System.Text.Json node can belong to only one parent, and adding
                // v, which still belongs to json, to obj would throw.
                var json = JsonSerializer.SerializeToNode(p)!.AsObject();
                var obj = new JsonObject();
                foreach (var k in SharedKeys)
                    if (json.TryGetPropertyValue(k, out var v)) obj[k] = v?.DeepClone();
                // SMTP-Passwort mit dem Lizenzschlüssel verschlüsselt in die Cloud legen.
                if (obj.TryGetPropertyValue("SmtpPassword", out var smtpPw) && smtpPw != null)
                {
                    // The password is replaced by its encrypted form only when it is non-empty and
                    // a license key exists. Otherwise the value copied from the model stays in the
                    // payload. On pull, the value goes through DecryptOrPlain with the same
                    // license key.
                    string pw = (string?)smtpPw ?? "";
                    if (!string.IsNullOrEmpty(pw) && !string.IsNullOrWhiteSpace(p.LicenseKey))
                        obj["SmtpPassword"] = CloudSecretProtector.Encrypt(pw, p.LicenseKey!);
                }

                // Verwaltungs-Kataloge (Leistungen, Vorlagen, Tags, Partner, ICD-Codes) ins Payload legen.
                if (app != null)
                {
                    // Services and ICD codes are sent only when non-empty, and the other catalogs
                    // whenever non-null, even if empty. PullAsync counts a row without
                    // "_Leistungen" as lacking catalogs.
                    if (app.Leistungen != null && app.Leistungen.Count > 0)
                        obj["_Leistungen"] = JsonSerializer.SerializeToNode(app.Leistungen);
                    if (app.DocumentTemplates != null)
                        obj["_DocumentTemplates"] = JsonSerializer.SerializeToNode(app.DocumentTemplates);
                    if (app.DeletedDocumentTemplateIds != null && app.DeletedDocumentTemplateIds.Count > 0)
                        obj["_DeletedDocumentTemplateIds"] = JsonSerializer.SerializeToNode(app.DeletedDocumentTemplateIds);
                    // Only global invoice templates are shared. PullAsync marks every received one
                    // as global and keeps the device's non-global templates alongside them.
                    if (app.InvoiceTemplates != null)
                        obj["_InvoiceTemplates"] = JsonSerializer.SerializeToNode(app.InvoiceTemplates.Where(t => t.IsGlobal).ToList());
                    if (app.PassCardTemplates != null)
                        obj["_PassCardTemplates"] = JsonSerializer.SerializeToNode(app.PassCardTemplates);
                    if (app.PatientTags != null)
                        obj["_PatientTags"] = JsonSerializer.SerializeToNode(app.PatientTags);
                    if (app.CommissionPartners != null)
                        obj["_CommissionPartners"] = JsonSerializer.SerializeToNode(app.CommissionPartners);
                    if (app.IcdCodes != null && app.IcdCodes.Count > 0)
                        obj["_IcdCodes"] = JsonSerializer.SerializeToNode(app.IcdCodes);
                }

                // Logos als Base64 mitsenden (Dateipfade sind rechner-gebunden)
                var midNode = LogoNode(p.LogoPath);
                if (midNode != null) obj["_Logo"] = midNode;
                // Extra profile logos are stored in one object keyed by profile Id. PullAsync
                // looks them up by the same Id, so a profile's logo follows it only when the Id
                // matches on both devices.
                var pl = new JsonObject();
                foreach (var prof in p.ZusatzProfile ?? new System.Collections.Generic.List<StammdatenProfil>())
                {
                    var ln = LogoNode(prof.LogoPath);
                    if (ln != null) pl[prof.Id] = ln;
                }
                if (pl.Count > 0) obj["_ProfileLogos"] = pl;

                // Den DB-Hauptschlüssel mitsenden, damit weitere Geräte die Datenbank öffnen können.
                try
                {
                    // The crypto service comes from the app's service provider, with a new
                    // CryptoService as fallback. Any failure in this block is swallowed, so the
                    // push goes on without a key entry.
                    var crypto = (App.Services?.GetService(typeof(PraxismanagerV2.Core.Interfaces.ICryptoService)) as PraxismanagerV2.Core.Interfaces.ICryptoService)
                                 ?? new PraxismanagerV2.Services.CryptoService();
                    var dbKey = crypto.RetrieveAndUnprotectDbKey();
                    if (!string.IsNullOrWhiteSpace(dbKey))
                    {
                        // Mit Lizenzschlüssel verschlüsselt, sonst im Klartext.
                        if (!string.IsNullOrWhiteSpace(p.LicenseKey))
                            obj["_DocumentKeyEnc"] = CloudSecretProtector.Encrypt(dbKey, p.LicenseKey!);
                        else
                            obj["_DocumentKey"] = dbKey;
                    }
                }
                catch { /* Key-Sync ist Best-Effort */ }
                
                // The connection opens only after the payload is fully built. Table creation must
                // come before the upsert on a fresh database.
                await conn.OpenAsync();
                await EnsureTableAsync(conn);
                using var cmd = conn.CreateCommand();
                // Upsert on the fixed Id 1, which replaces JsonContent as a whole. The last device
                // to push wins, and keys missing from this payload are gone from the row
                // afterwards.
                cmd.CommandText =
                    "INSERT INTO \"SharedPracticeSettings\" (\"Id\",\"JsonContent\",\"UpdatedAt\",\"UpdatedBy\") VALUES (1,@j,now(),@u) " +
                    "ON CONFLICT (\"Id\") DO UPDATE SET \"JsonContent\"=EXCLUDED.\"JsonContent\", \"UpdatedAt\"=now(), \"UpdatedBy\"=EXCLUDED.\"UpdatedBy\"";
                cmd.Parameters.AddWithValue("j", obj.ToJsonString());
                // With no logged-in user, UpdatedBy is stored as SQL NULL.
                cmd.Parameters.AddWithValue("u", (object?)AppSession.CurrentUser?.Username ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Pulls into the practice part and merges catalogs into the given app object.
        /// </summary>
        public static Task<bool> PullAsync(AppSettingsModel app) => PullAsync(app.Praxis, app);

        public static async Task<bool> PullAsync(PracticeSettingsModel p, AppSettingsModel? app = null)
        {
            try
            {
                using var conn = Open(p);
                if (conn == null) return false;
                await conn.OpenAsync();
                await EnsureTableAsync(conn);
                string? json;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT \"JsonContent\" FROM \"SharedPracticeSettings\" WHERE \"Id\"=1";
                    json = await cmd.ExecuteScalarAsync() as string;
                }
                // A missing row, empty content or JSON that is not an object counts as "nothing to
                // pull" and returns false. Malformed JSON throws and ends in the outer catch,
                // which also returns false.
                if (string.IsNullOrWhiteSpace(json)) return false;
                if (JsonNode.Parse(json) is not JsonObject obj) return false;
                _lastPullHadRooms = obj.ContainsKey("Rooms");
                _lastPullHadDocKey = obj.ContainsKey("_DocumentKeyEnc");
                // Catalogs count as present only when both "_Leistungen" and "SmtpServer" exist. A
                // row pushed without an app object, or by a device with no services, therefore
                // sets this flag to false, and a master re-pushes. Later steps also clear the flag
                // whenever the local state has something the cloud row lacks.
                _lastPullHadCatalogs = obj.ContainsKey("_Leistungen") && obj.ContainsKey("SmtpServer");

                // DB-Hauptschlüssel aus der Cloud übernehmen, falls er vom lokalen abweicht.
                string? sharedKey = null;
                // The encrypted key is preferred. The plain "_DocumentKey" is used only when the
                // encrypted one is absent or yields a blank value. _lastPullHadDocKey checks only
                // the encrypted name, so a row carrying just the plain key still counts as missing
                // it.
                if (obj.TryGetPropertyValue("_DocumentKeyEnc", out var keyEnc) && keyEnc != null)
                    sharedKey = CloudSecretProtector.DecryptOrPlain((string?)keyEnc, p.LicenseKey);
                if (string.IsNullOrWhiteSpace(sharedKey) && obj.TryGetPropertyValue("_DocumentKey", out var keyNode) && keyNode != null)
                    sharedKey = (string?)keyNode;
                if (!string.IsNullOrWhiteSpace(sharedKey))
                {
                    try
                    {
                        var crypto = (App.Services?.GetService(typeof(PraxismanagerV2.Core.Interfaces.ICryptoService)) as PraxismanagerV2.Core.Interfaces.ICryptoService)
                                     ?? new PraxismanagerV2.Services.CryptoService();
                        // The local key store is rewritten only when the stored key differs, so an
                        // unchanged key causes no write.
                        if (crypto.RetrieveAndUnprotectDbKey() != sharedKey)
                            crypto.ProtectAndSaveDbKey(sharedKey);
                    }
                    catch { /* Best-Effort */ }
                }

                // Copies of the local lists are taken before the reflection loop below replaces
                // them with the cloud values. They are the input for the additive merges further
                // down.
                var localProfiles = p.ZusatzProfile != null ? new System.Collections.Generic.List<StammdatenProfil>(p.ZusatzProfile) : null;
                var localLocations = p.Locations != null ? new System.Collections.Generic.List<PracticeLocation>(p.Locations) : null;
                var localPriceProfiles = p.PriceProfiles != null ? new System.Collections.Generic.List<PriceProfileModel>(p.PriceProfiles) : null;
                var localColorCat = p.DocumentColorCategories != null ? new System.Collections.Generic.List<DocumentColorCategoryItem>(p.DocumentColorCategories) : null;
                // True only for a non-empty cloud array. An absent key and an empty array are
                // treated alike.
                bool hadCloudColors = obj.TryGetPropertyValue("DocumentColorCategories", out var cc) && cc is JsonArray ja && ja.Count > 0;
                // The local storage cap is saved before the loop overwrites it with the cloud
                // value.
                long localCloudCap = p.CloudMaxStorageMb;
                        
                // Keys that are absent or JSON null in the row are skipped, so the local value
                // stays. A value that fails to deserialize into the property type is ignored per
                // key, and the loop continues with the next key.
                foreach (var k in SharedKeys)
                if (obj.TryGetPropertyValue(k, out var v) && v != null)
                {
                    var pi = typeof(PracticeSettingsModel).GetProperty(k);
                    if (pi == null || !pi.CanWrite) continue;
                    try { pi.SetValue(p, JsonSerializer.Deserialize(v, pi.PropertyType)); } catch { }
                }
                // Speicher-Obergrenze: es gilt der größte Wert aus lokal, Cloud und Lizenz.
                long cloudCap = p.CloudMaxStorageMb; // übertragener Wert (frisch per Merge gesetzt)
                // The largest of local, cloud and license cap wins. For example, local 500, cloud
                // 200 and license 1000 give 1000. Since 1000 is above the cloud's 200, the flag is
                // cleared so the master pushes the higher value. If all three are 0, nothing is
                // changed.
                long effective = Math.Max(localCloudCap, Math.Max(cloudCap, AppLicenseManager.CloudMaxStorageMb));
                if (effective > 0)
                {
                    p.CloudMaxStorageMb = effective;
                    AppLicenseManager.UpdateCloudMaxStorageMb(effective);
                    if (effective > cloudCap) _lastPullHadCatalogs = false; // höhere Obergrenze wieder hochschieben
                }
                // SMTP-Passwort aus der Cloud-Verpackung wiederherstellen
                if (!string.IsNullOrEmpty(p.SmtpPassword))
                    p.SmtpPassword = CloudSecretProtector.DecryptOrPlain(p.SmtpPassword, p.LicenseKey);
                // Lokales Farb-Schema nur ersetzen, wenn das Backend welches geliefert hat; ein bereits
                // gefülltes lokales Schema bleibt bei leerem/fehlendem Backend-Wert erhalten.
                if (!hadCloudColors && localColorCat != null && localColorCat.Count > 0)
                {
                    p.DocumentColorCategories = localColorCat;
                    _lastPullHadCatalogs = false;
                }
                // ZusatzProfile/Locations/PriceProfiles: lokale Einträge additiv mit dem
                // Backend-Stand zusammenführen (nach Id/Name).
                if (localProfiles != null && localProfiles.Count > 0)
                {
                    // The merge runs against the list the cloud just supplied. Entries match by Id
                    // or by trimmed name, ignoring case. A positive count from the merge helper
                    // marks the row as behind, and a master re-pushes.
                    p.ZusatzProfile ??= new System.Collections.Generic.List<StammdatenProfil>();
                    int added = PraxismanagerV2.Helpers.SettingsMergeHelper.MergeListsCount(localProfiles, p.ZusatzProfile,
                        (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(a.PraxisName?.Trim(), b.PraxisName?.Trim(), StringComparison.OrdinalIgnoreCase), true);
                    if (added > 0) _lastPullHadCatalogs = false;
                }
                // Same additive merge for price profiles, matched by Id or trimmed name.
                if (localPriceProfiles != null && localPriceProfiles.Count > 0)
                {
                    p.PriceProfiles ??= new System.Collections.Generic.List<PriceProfileModel>();
                    int added = PraxismanagerV2.Helpers.SettingsMergeHelper.MergeListsCount(localPriceProfiles, p.PriceProfiles,
                        (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), true);
                    if (added > 0) _lastPullHadCatalogs = false;
                }
                // Same additive merge for practice locations, matched by Id or trimmed name.
                if (localLocations != null && localLocations.Count > 0)
                {
                    p.Locations ??= new System.Collections.Generic.List<PracticeLocation>();
                    int added = PraxismanagerV2.Helpers.SettingsMergeHelper.MergeListsCount(localLocations, p.Locations,
                        (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), true);
                    if (added > 0) _lastPullHadCatalogs = false;
                }

                // Wochenplan auf die letzten 7 Tage begrenzen
                if (p.OnlineBooking?.WeeklySchedule != null && p.OnlineBooking.WeeklySchedule.Count > 7)
                {
                    // ToList is required because TakeLast is lazy. Without it, Clear would empty
                    // the source before the entries were read. For example, 9 entries keep the
                    // last 7 (the 3rd to the 9th). Clearing and re-adding keeps the same
                    // collection instance.
                    var keep = p.OnlineBooking.WeeklySchedule.TakeLast(7).ToList();
                    p.OnlineBooking.WeeklySchedule.Clear();
                    foreach (var d in keep) p.OnlineBooking.WeeklySchedule.Add(d);
                }

                // Kataloge einzeln mit dem Backend-Stand zusammenführen; lokale Abweichungen
                // lösen einen erneuten Push aus.
                if (app != null)
                {
                    try
                    {
                        if (obj.TryGetPropertyValue("_Leistungen", out var lvN) && lvN != null)
                        {
                            var cloudLst = JsonSerializer.Deserialize<List<LeistungItem>>(lvN);
                            if (cloudLst != null && cloudLst.Count > 0)
                            {
                                // Services match only when both trimmed name and trimmed code
                                // (Ziffer) are equal, ignoring case, unlike the Id-or-name rule
                                // used elsewhere. After the merge call the cloud list becomes the
                                // app's list. An empty cloud list leaves the local services
                                // untouched.
                                int imp = SettingsMergeHelper.MergeListsCount(app.Leistungen, cloudLst,
                                    (a, b) => string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(a.Ziffer?.Trim(), b.Ziffer?.Trim(), StringComparison.OrdinalIgnoreCase), true);
                                app.Leistungen = cloudLst;
                                if (imp > 0) _lastPullHadCatalogs = false;
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // Backend gewinnt für gleiche Vorlagen-Ids. Eine im Backend liegende Lösch-Markierung
                        // löscht die Vorlage auch bei Geräten mit älterer Kopie. So kann ein erneuter App-Start
                        // gelöschte Vorlagen nicht aus lokalen Altkopien zurückimportieren.
                        var deletedSet = new System.Collections.Generic.HashSet<string>(
                            (app.DeletedDocumentTemplateIds ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()),
                            StringComparer.OrdinalIgnoreCase);
                        if (obj.TryGetPropertyValue("_DeletedDocumentTemplateIds", out var deletedN) && deletedN != null)
                        {
                            var cloudDeleted = JsonSerializer.Deserialize<List<string>>(deletedN);
                            if (cloudDeleted != null)
                                foreach (var id in cloudDeleted)
                                    if (!string.IsNullOrWhiteSpace(id)) deletedSet.Add(id.Trim());
                        }
                        // The combined marks are stored locally, so the next push carries the
                        // cloud's marks as well as this device's.
                        app.DeletedDocumentTemplateIds = deletedSet.ToList();
                        if (deletedSet.Count > 0 && app.DocumentTemplates != null)
                            app.DocumentTemplates.RemoveAll(t => !string.IsNullOrWhiteSpace(t?.Id) && deletedSet.Contains(t!.Id!.Trim()));

                        if (obj.TryGetPropertyValue("_DocumentTemplates", out var dtN) && dtN != null)
                        {
                            var cloudDt = JsonSerializer.Deserialize<List<DocumentTemplateItem>>(dtN);
                            if (cloudDt != null)
                            {
                                // Gelöschte Vorlagen auch aus dem Backend selbst entfernen, sonst lebt
                                // eine alte Kopie dort weiter und wird bei jedem Start wieder importiert.
                                if (deletedSet.Count > 0)
                                {
                                    // Templates removed here still exist in the cloud row, so the
                                    // flag is cleared and a master pushes the filtered list back.
                                    int removedFromCloud = cloudDt.RemoveAll(t => !string.IsNullOrWhiteSpace(t?.Id) && deletedSet.Contains(t!.Id!.Trim()));
                                    if (removedFromCloud > 0) _lastPullHadCatalogs = false;
                                }

                                int imp = SettingsMergeHelper.MergeDocumentTemplates(app.DocumentTemplates, cloudDt, false, true, deletedSet);
                                // After the merge the filtered cloud list becomes the app's list.
                                // If the cloud has no template data at all while local templates
                                // exist, the branches below request a push instead.
                                app.DocumentTemplates = cloudDt;   // = Backend (gelöschte entfernt)
                                if (imp > 0) _lastPullHadCatalogs = false;
                            }
                            else if (app.DocumentTemplates != null && app.DocumentTemplates.Count > 0)
                            {
                                _lastPullHadCatalogs = false;
                            }
                        }
                        else if (app.DocumentTemplates != null && app.DocumentTemplates.Count > 0)
                        {
                            _lastPullHadCatalogs = false;
                        }
                    }
                    catch { }
                    try
                    {
                        if (obj.TryGetPropertyValue("_InvoiceTemplates", out var invN) && invN != null)
                        {
                            var cloudInv = JsonSerializer.Deserialize<List<InvoiceTemplate>>(invN);
                            if (cloudInv != null)
                            {
                                // Every received template is marked global. Local non-global
                                // templates are appended unless a global one has the same Id or
                                // the same trimmed name, ignoring case. For example, a local
                                // "Standard" is dropped when the cloud has a global "standard".
                                // Earlier local global copies are replaced by the cloud list.
                                foreach (var t in cloudInv) t.IsGlobal = true;
                                var locals = (app.InvoiceTemplates ?? new()).Where(t => !t.IsGlobal).ToList();
                                var mergedInv = new List<InvoiceTemplate>(cloudInv);
                                foreach (var l in locals)
                                    if (!mergedInv.Any(g => string.Equals(g.Id, l.Id, StringComparison.OrdinalIgnoreCase)
                                                            || string.Equals(g.Name?.Trim(), l.Name?.Trim(), StringComparison.OrdinalIgnoreCase)))
                                        mergedInv.Add(l);
                                app.InvoiceTemplates = mergedInv;
                            }
                        }
                    }
                    catch { }
                    // Patient-Tags: gleiche Logik wie Leistungen/Dokument-/Rechnungsvorlagen
                    try
                    {
                        // A missing or empty cloud tag list while tags exist locally clears the
                        // flag so a master pushes them. Otherwise tags are matched only by trimmed
                        // name.
                        if (obj.TryGetPropertyValue("_PatientTags", out var tagN) && tagN != null)
                        {
                            var cloudTags = JsonSerializer.Deserialize<List<TagItem>>(tagN);
                            if (cloudTags != null && cloudTags.Count > 0)
                            {
                                int imp = SettingsMergeHelper.MergeListsCount(app.PatientTags, cloudTags,
                                    (a, b) => string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), true);
                                app.PatientTags = cloudTags;
                                if (imp > 0) _lastPullHadCatalogs = false;
                            }
                            else if (app.PatientTags != null && app.PatientTags.Count > 0)
                            {
                                _lastPullHadCatalogs = false;
                            }
                        }
                        else if (app.PatientTags != null && app.PatientTags.Count > 0)
                        {
                            _lastPullHadCatalogs = false;
                        }
                    }
                    catch { }
                    try
                    {
                        // Partners follow the tag pattern but match by Id or by trimmed name.
                        if (obj.TryGetPropertyValue("_CommissionPartners", out var prN) && prN != null)
                        {
                            var cloudPr = JsonSerializer.Deserialize<List<PartnerItem>>(prN);
                            if (cloudPr != null && cloudPr.Count > 0)
                            {
                                int imp = SettingsMergeHelper.MergeListsCount(app.CommissionPartners, cloudPr,
                                    (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), true);
                                app.CommissionPartners = cloudPr;
                                if (imp > 0) _lastPullHadCatalogs = false;
                            }
                            else if (app.CommissionPartners != null && app.CommissionPartners.Count > 0)
                            {
                                _lastPullHadCatalogs = false;
                            }
                        }
                        else if (app.CommissionPartners != null && app.CommissionPartners.Count > 0)
                        {
                            _lastPullHadCatalogs = false;
                        }
                    }
                    catch { }
                    // ICD-10-Bibliothek: Cloud-Liste übernehmen; eine leere nur, wenn lokal nichts vorhanden ist.
                    try
                    {
                        if (obj.TryGetPropertyValue("_IcdCodes", out var icdN) && icdN != null)
                        {
                            var cloudIcd = JsonSerializer.Deserialize<List<IcdCodeItem>>(icdN);
                            // A non-empty cloud list replaces the local one. An empty cloud list
                            // is accepted only when nothing exists locally. ICD codes never clear
                            // the flag.
                            if (cloudIcd != null && (cloudIcd.Count > 0 || app.IcdCodes == null || app.IcdCodes.Count == 0))
                                app.IcdCodes = cloudIcd;
                        }
                    }
                    catch { }
                    try
                    {
                        if (obj.TryGetPropertyValue("_PassCardTemplates", out var ptN) && ptN != null)
                        {
                            // Pass card templates follow the same pattern as partners, matched by
                            // Id or by trimmed name.
                            var cloudPt = JsonSerializer.Deserialize<List<PassCardTemplate>>(ptN);
                            if (cloudPt != null && cloudPt.Count > 0)
                            {
                                int imp = SettingsMergeHelper.MergeListsCount(app.PassCardTemplates, cloudPt,
                                    (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), true);
                                app.PassCardTemplates = cloudPt;
                                if (imp > 0) _lastPullHadCatalogs = false;
                            }
                            else if (app.PassCardTemplates != null && app.PassCardTemplates.Count > 0)
                            {
                                _lastPullHadCatalogs = false;
                            }
                        }
                        else if (app.PassCardTemplates != null && app.PassCardTemplates.Count > 0)
                        {
                            _lastPullHadCatalogs = false;
                        }
                    }
                    catch { }
                }

                // A missing or non-object "_Logo" makes WriteLogo return null, and the local logo
                // path stays. LogoPath is not in SharedKeys, so this is the only way a pull
                // changes it.
                var logo = WriteLogo(obj["_Logo"]!, "praxis_logo_shared");
                if (logo != null) p.LogoPath = logo;
                // The loop runs over the profiles after the merge above, so profiles that exist
                // only locally keep their own logo path when no cloud entry matches their Id.
                if (obj["_ProfileLogos"] is JsonObject plo && p.ZusatzProfile != null)
                    foreach (var prof in p.ZusatzProfile)
                        if (plo.TryGetPropertyValue(prof.Id, out var ln))
                        {
                            var path = WriteLogo(ln!, "profil_logo_shared");
                            if (path != null) prof.LogoPath = path;
                        }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Trims and upper-cases the stored tier before comparing, so "basic " and "Premium" both
        /// match. A null or blank tier gives false.
        /// </summary>
        private static bool IsReturningFromLocalTier(string? lastKnownTier)
        {
            string v = (lastKnownTier ?? string.Empty).Trim().ToUpperInvariant();
            return v is "BASE" or "BASIC" or "BASIS" or "PREM" or "PREMIUM";
        }

        public static async Task<bool> SyncOnLoginAsync(AppSettingsModel app, bool isMaster)
        {
            // A master coming back from a local tier first pulls into a fresh model that holds
            // only connection data and the license key. The cloud values are therefore kept apart
            // from the local settings until SettingsMergeHelper.Merge combines them.
            if (isMaster && app?.Praxis != null && IsReturningFromLocalTier(app.Praxis.LastKnownTier))
            {
                var cloudCopy = new AppSettingsModel
                {
                    Praxis = new PracticeSettingsModel
                    {
                        UseCloudDatabase = app.Praxis.UseCloudDatabase,
                        CloudConnectionString = app.Praxis.CloudConnectionString,
                        LicenseKey = app.Praxis.LicenseKey
                    }
                };
                var pulled = await PullAsync(cloudCopy.Praxis, cloudCopy);
                if (pulled)
                {
                    // Only the listed parts are taken from the merge result. ICD codes stay as
                    // they were in app.
                    var merged = SettingsMergeHelper.Merge(app, cloudCopy);
                    app.Praxis = merged.Praxis;
                    app.DocumentTemplates = merged.DocumentTemplates;
                    app.DeletedDocumentTemplateIds = merged.DeletedDocumentTemplateIds;
                    app.InvoiceTemplates = merged.InvoiceTemplates;
                    app.PassCardTemplates = merged.PassCardTemplates;
                    app.Leistungen = merged.Leistungen;
                    app.PatientTags = merged.PatientTags;
                    app.CommissionPartners = merged.CommissionPartners;
                }
                // The push runs whether or not the pull succeeded, and this path returns true
                // regardless of either outcome.
                await PushAsync(app.Praxis, app);
                return true;
            }
            // Normal path. A failed pull on a master pushes the local state, which also seeds an
            // empty database. A device that is not the master never pushes here and only gets the
            // pull result.
            var ok = await PullAsync(app.Praxis, app);
            if (!ok && isMaster)
                await PushAsync(app.Praxis, app);
            else if (ok && isMaster)
            {
                // Räume ODER Schlüssel ODER Kataloge fehlten im Backend → vom aktuellen Master auffüllen.
                if ((!_lastPullHadRooms && app.Praxis.Rooms != null && app.Praxis.Rooms.Count > 0)
                    || !_lastPullHadDocKey || !_lastPullHadCatalogs)
                    await PushAsync(app.Praxis, app);
            }
            return ok;
        }

        /// <summary>
        /// Variant without an app object. PullAsync then merges no catalogs, and PushAsync loads
        /// them from the settings file on disk. The catalog flag still reflects which keys the row
        /// holds.
        /// </summary>
        public static async Task<bool> SyncOnLoginAsync(PracticeSettingsModel p, bool isMaster)
        {
            if (isMaster && p != null && IsReturningFromLocalTier(p.LastKnownTier))
            {
                // As in the overload above, the cloud row is pulled and merged first; the master's own values win where both are set.
                var cloudCopy = new PracticeSettingsModel { UseCloudDatabase = p.UseCloudDatabase, CloudConnectionString = p.CloudConnectionString, LicenseKey = p.LicenseKey };
                // Pulls into a fresh model that carries only cloud connection data and the license
                // key, so p's own values are not overwritten before the merge.
                if (await PullAsync(cloudCopy))
                    p = SettingsMergeHelper.Merge(new AppSettingsModel { Praxis = p, HasCompletedOnboarding = true }, new AppSettingsModel { Praxis = cloudCopy }).Praxis;
                await PushAsync(p);
                return true;
            }
            // Same decision as in the overload above. The flags come from this pull, and only a
            // master re-pushes.
            var ok = await PullAsync(p);
            if (!ok && isMaster)
                await PushAsync(p);
            else if (ok && isMaster && ((!_lastPullHadRooms && p.Rooms != null && p.Rooms.Count > 0) || !_lastPullHadDocKey || !_lastPullHadCatalogs))
                await PushAsync(p);
            return ok;
        }
    }
}

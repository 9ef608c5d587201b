/*
 * Reconciles the practice settings between a JSON file in the roaming AppData folder and the first
 * settings backup row in the database, then writes the result back to storage. The file and the
 * row are both read and parsed, and one becomes the base: the local file, the cloud backup, or a
 * merge of the two, depending on whether a cloud connection is active and whether pushToCloud is
 * set. A fixed series of repairs then runs on that base: sandbox overrides, replacement of an old
 * invoice text, service renames, a one-time GebüH import, ICD defaults, a default treatment
 * contract and device-local theme values. The healed settings are written to the local file first,
 * and to the database row only after onboarding is complete and one of several push conditions
 * holds. The work runs under _dbLock unless the caller already holds it, and any exception ends
 * the method silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Views;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Set lockAcquired to true only when the caller already holds _dbLock; the method then
        /// neither waits on the lock nor releases it. pushToCloud makes the local file win outright
        /// over the cloud copy and forces the database write, once onboarding is complete.
        /// </summary>
        public async Task HealAndBackupSettingsInternalAsync(bool lockAcquired = false, bool pushToCloud = false)
        {
            // Returns before the lock is taken, so the finally block has nothing to release on
            // this path.
            if (_context == null) return;
            // A caller that passes false but already holds _dbLock would wait on itself here.
            if (!lockAcquired) await _dbLock.WaitAsync();
            try
            {
                // The file path is built the same way on every call: ApplicationData, then a
                // "PraxismanagerV2" subfolder, then the file name held by AppSession.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string settingsPath = System.IO.Path.Combine(appData, "PraxismanagerV2", AppSession.SettingsFileName);

                // Only the first backup row is read. Its entity stays tracked, so a later update
                // writes back to this same row.
                var backup = await _context.InternalSettingsBackup.FirstOrDefaultAsync();
                // Case-insensitive binding lets stored JSON whose property casing differs from the
                // model still fill the properties.
                var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                // Either variable stays null when its source is missing or fails to parse. The
                // branches below use these nulls to decide which copy becomes the base.
                AppSettingsModel localSettings = null;
                AppSettingsModel cloudBackupSettings = null;

                if (File.Exists(settingsPath))
                {
                    // The text is rewritten in memory only; the file on disk stays unchanged until
                    // the healed settings are saved further down.
                    var localContent = File.ReadAllText(settingsPath);
                    // The Contains guard matches only a colon followed by a single space and a
                    // quote. The regex it gates accepts any whitespace there.
                    if (localContent.Contains("\"ZahlungszielTage\": \""))
                    {
                        // Strips the quotes around a numeric ZahlungszielTage so that it binds to
                        // a number. For example, "ZahlungszielTage": "14" becomes
                        // "ZahlungszielTage": 14. A non-numeric quoted value is not matched and
                        // keeps its quotes.
                        localContent = System.Text.RegularExpressions.Regex.Replace(localContent, "\"ZahlungszielTage\":\\s*\"(\\d+)\"", "\"ZahlungszielTage\": $1");
                    }
                    // A parse failure is swallowed and leaves localSettings null. From then on the
                    // file is treated as if it did not exist, so the cloud copy or a fresh model
                    // takes over.
                    try { localSettings = JsonSerializer.Deserialize<AppSettingsModel>(localContent, jsonOptions); } catch { }
                }

                string decryptKey;
                // A missing row, or a row with blank JsonContent, leaves cloudBackupSettings null,
                // and the rest of the method works from local data only.
                if (backup != null && !string.IsNullOrWhiteSpace(backup.JsonContent))
                {
                    try
                    {
                        cloudBackupSettings = JsonSerializer.Deserialize<AppSettingsModel>(backup.JsonContent, jsonOptions);
                        // The password step runs only when the backup holds a Praxis section with
                        // a non-empty SmtpPassword.
                        if (cloudBackupSettings?.Praxis != null && !string.IsNullOrEmpty(cloudBackupSettings.Praxis.SmtpPassword))
                        {
                            // The key comes from the local license key when that is non-blank, and
                            // from the backup's own license key otherwise. The local settings must
                            // therefore be parsed before this point.
                            decryptKey = (string.IsNullOrWhiteSpace(localSettings?.Praxis?.LicenseKey)) ? cloudBackupSettings.Praxis.LicenseKey : localSettings.Praxis.LicenseKey;
                            // Whatever DecryptOrPlain returns replaces the stored password in the
                            // in-memory backup copy. If it throws, the catch below also discards
                            // the already parsed cloudBackupSettings, because the assignment on
                            // the line before has already been made.
                            cloudBackupSettings.Praxis.SmtpPassword = CloudSecretProtector.DecryptOrPlain(cloudBackupSettings.Praxis.SmtpPassword, decryptKey);
                        }
                    }
                    catch { }
                }

                // The local file is the default base. With neither copy readable, a fresh
                // AppSettingsModel is healed and saved.
                var settings = localSettings ?? new AppSettingsModel();
                // Records whether the local copy holds data the cloud copy lacks. It later forces
                // a database write even when a backup row exists.
                bool mergedContainsMissingTemplates = false;

                // Reconciliation needs an active cloud connection and both copies. Without a cloud
                // connection, a parsed local file is used as it stands and the backup only matters
                // when the file is unreadable.
                if (_isCloudConnectionActive && cloudBackupSettings != null && localSettings != null)
                {
                    // True when any listed local collection has entries while the cloud's matching
                    // one is null or empty, or when the local LastOnlineCheck is more than an hour
                    // newer. For example, local at 10:00 and cloud at 8:30 gives 8:30 plus one
                    // hour, which is 9:30 and earlier than 10:00, so the result is true. A cloud
                    // time of 9:15 gives 10:15, so the result is false.
                    bool hasMissingData = (localSettings.InvoiceTemplates?.Count > 0 && (cloudBackupSettings.InvoiceTemplates == null || cloudBackupSettings.InvoiceTemplates.Count == 0)) ||
                                          (localSettings.PassCardTemplates?.Count > 0 && (cloudBackupSettings.PassCardTemplates == null || cloudBackupSettings.PassCardTemplates.Count == 0)) ||
                                          (localSettings.CommissionPartners?.Count > 0 && (cloudBackupSettings.CommissionPartners == null || cloudBackupSettings.CommissionPartners.Count == 0)) ||
                                          (localSettings.DocumentTemplates?.Count > 0 && (cloudBackupSettings.DocumentTemplates == null || cloudBackupSettings.DocumentTemplates.Count == 0)) ||
                                          (localSettings.PatientTags?.Count > 0 && (cloudBackupSettings.PatientTags == null || cloudBackupSettings.PatientTags.Count == 0)) ||
                                          (localSettings.Praxis?.DocumentColorCategories?.Count > 0 && (cloudBackupSettings.Praxis?.DocumentColorCategories == null || cloudBackupSettings.Praxis.DocumentColorCategories.Count == 0)) ||
                                          (localSettings.Praxis != null && cloudBackupSettings.Praxis != null && localSettings.Praxis.LastOnlineCheck > cloudBackupSettings.Praxis.LastOnlineCheck.AddHours(1));

                    mergedContainsMissingTemplates = hasMissingData;
                    // With pushToCloud, the local copy is kept as it is. Otherwise
                    // SettingsMergeHelper.Merge combines the two copies, with the local copy
                    // passed first.
                    settings = !pushToCloud ? Helpers.SettingsMergeHelper.Merge(localSettings, cloudBackupSettings) : localSettings;
                }
                else if (cloudBackupSettings != null && localSettings == null)
                {
                    // Reached whenever the local file is missing or unparsable but a backup
                    // parsed, whether or not the cloud connection is active.
                    settings = cloudBackupSettings;
                }

                // A backup folder that SafeFile classifies as belonging to another user's profile
                // is blanked instead of being kept.
                if (settings.Praxis != null && PraxismanagerV2.Helpers.SafeFile.IsForeignUserProfilePath(settings.Praxis.BackupFolderPath))
                {
                    settings.Praxis.BackupFolderPath = string.Empty;
                }

                // Runs before anything is saved, so the sandbox values below reach both the local
                // file and any database write.
                if (IsSandboxMode)
                {
                    // Only the boolean result is used, and both out values are discarded. The
                    // result decides the tier: "PREMIUM" when sandbox use is allowed, "FREE"
                    // otherwise.
                    bool sbAllowed = AppLicenseManager.IsSandboxAllowed(out _, out _);
                    // Creates Praxis if needed, since every line below writes into it.
                    if (settings.Praxis == null) settings.Praxis = new PracticeSettingsModel();
                    // Cloud use, the license data and the app password hash and salt are all
                    // cleared, so the sandbox session carries none of the real installation's
                    // credentials.
                    settings.Praxis.UseCloudDatabase = false;
                    settings.Praxis.CloudConnectionString = string.Empty;
                    settings.Praxis.LicenseKey = string.Empty;
                    settings.Praxis.LicenseTier = sbAllowed ? "PREMIUM" : "FREE";
                    settings.Praxis.LicenseExpiresAt = null;
                    // LastOnlineCheck is set to the current time on every sandbox run.
                    settings.Praxis.LastOnlineCheck = DateTime.Now;
                    settings.LastLoggedInUser = "Sandbox (Testmodus)";
                    settings.AppPasswordHash = string.Empty;
                    settings.AppPasswordSalt = string.Empty;
                    // The practice identity fields get fixed placeholder values, and bank, tax,
                    // recovery, web and logo fields are emptied. A sandbox invoice or contract
                    // therefore shows only test data.
                    settings.Praxis.PraxisName = "Sandbox-Praxis (Testumgebung)";
                    settings.Praxis.PraxisZusatz = "Naturheilpraxis";
                    settings.Praxis.Inhaber = "Max Mustermann (Sandbox)";
                    settings.Praxis.Strasse = "Musterstraße 1";
                    settings.Praxis.PlzOrt = "12345 Musterstadt";
                    settings.Praxis.Telefon = "01234 / 567890";
                    settings.Praxis.Email = "info@sandbox-praxis.example";
                    settings.Praxis.Webseite = string.Empty;
                    settings.Praxis.Iban = string.Empty;
                    settings.Praxis.Bic = string.Empty;
                    settings.Praxis.Bank = string.Empty;
                    settings.Praxis.Steuernummer = string.Empty;
                    settings.Praxis.Finanzamt = string.Empty;
                    settings.Praxis.RecoveryEmail = string.Empty;
                    settings.Praxis.LogoPath = string.Empty;
                    // ZusatzProfile is emptied only when it exists; a null list stays null.
                    settings.Praxis.ZusatzProfile?.Clear();
                }

                // The replacement happens only on an exact match with the old default invoice
                // text. Any edited text, even one differing by a single character, is left as it
                // is.
                if (settings.Praxis != null && settings.Praxis.Rechnungstext == "Bitte überweisen Sie den Betrag innerhalb von 14 Tagen.")
                {
                    settings.Praxis.Rechnungstext = "Bitte überweise den noch offenen Betrag innerhalb von 14 Tagen nach Rechnungserhalt auf das unten angegebene Konto.";
                }

                // Both lists must be non-null before RemoveAll, the rename loop and the Any checks
                // below.
                if (settings.Leistungen == null) settings.Leistungen = new List<LeistungItem>();
                if (settings.IcdCodes == null) settings.IcdCodes = new List<IcdCodeItem>();

                // Drops an entry only when both Name and Ziffer are blank. An entry with just a
                // number or just a name stays.
                settings.Leistungen.RemoveAll(l => string.IsNullOrWhiteSpace(l.Name) && string.IsNullOrWhiteSpace(l.Ziffer));

                // Keys match exactly and with case, using the Dictionary's default comparer. The
                // renames run on every call, before the default import, so a renamed entry already
                // carries a default's name when the import below checks for it.
                var nameUpdates = new Dictionary<string, string>
                {
                    { "Repertorisation, klass. Homöopathie [GebüH]", "Homöopathie, klassische Repert. [GebüH]" },
                    { "Psychotherapeutische Behandlungen [GebüH]", "Psychotherapie von halbstündiger Dauer [GebüH]" },
                    { "Teilmassage (Klassische Massage, Aromaöl, Sportmassage, Fußreflexzonen) [GebüH]", "Teilmassage [GebüH]" },
                    { "Lymphdrainage / Sondermassagen / Unterwassermassage / Schrägbrettbehandlung [GebüH]", "Sondermassage [GebüH]" },
                    { "Schröpfen [GebüH]", "Setzen von Schröpfköpfen, unblutig [GebüH]" },
                    { "Osteopathie [GebüH]", "Osteopathische Behandlung des Unterkiefers [GebüH]" },
                    { "Akupunktur [GebüH]", "Akupunktur (einschl. Pulsdiagnose) [GebüH]" }
                };

                foreach (var l in settings.Leistungen)
                {
                    // For example, an entry named "Schröpfen [GebüH]" becomes "Setzen von
                    // Schröpfköpfen, unblutig [GebüH]". The 27.3 default is then found by name and
                    // not added a second time.
                    if (!string.IsNullOrWhiteSpace(l.Name) && nameUpdates.ContainsKey(l.Name))
                        l.Name = nameUpdates[l.Name];
                }

                // --- GebüH FALLBACKS ---
                var defaultLeistungen = new List<LeistungItem>
                {
                    new LeistungItem { Ziffer = "1", Name = "Erstuntersuchung / Untersuchung, eingehende [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "2", Name = "Homöopathie, klassische Repert. [GebüH]", Preis = 41.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "3", Name = "Ausstellung eines Wiederholungsrezeptes [GebüH]", Preis = 4.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "5", Name = "Beratung [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "6", Name = "Beratung außerhalb der Sprechstunde [GebüH]", Preis = 24.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "7", Name = "Beratung bei Nacht [GebüH]", Preis = 28.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "8", Name = "Beratung an Sonn- und Feiertagen [GebüH]", Preis = 27.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "9", Name = "Hausbesuch [GebüH]", Preis = 29.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "9.1", Name = "Hausbesuch bei Tag [GebüH]", Preis = 29.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "9.2", Name = "Hausbesuch als Eilbesuch [GebüH]", Preis = 32.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "9.3", Name = "Hausbesuch: nachts oder sonntags [GebüH]", Preis = 36.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "10.1", Name = "Hausbesuch, Nebengebühren [GebüH]", Preis = 5.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "11", Name = "Schriftliche Auslassungen / Attest [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "11.1", Name = "Kurze Krankheitsbescheinigung oder Brief im Interesse des Patienten [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "11.2", Name = "Ausführlicher Krankheitsbericht oder Gutachten [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "11.3", Name = "Individuell angefertigter schriftlicher Diätplan bei Ernährungs- und Stoffwechselstörungen [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.1", Name = "Harnuntersuchung / Urinuntersuchung [GebüH]", Preis = 3.10m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.5", Name = "Carzinochrom-Reaktion [GebüH]", Preis = 17.90m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.7", Name = "Blutstatus [GebüH]", Preis = 18.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.8", Name = "Blutzuckerbestimmung [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.9", Name = "Hämoglobinbestimmung [GebüH]", Preis = 5.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.10", Name = "Blutausstrichdifferenzierung [GebüH]", Preis = 7.70m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.11", Name = "Erythrozyten- / Leukozytenzählung [GebüH]", Preis = 5.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.12", Name = "Blutkörperchensenkungsgeschwindigkeit [GebüH]", Preis = 6.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.13", Name = "Chemische / Mikroskopische Untersuchung [GebüH]", Preis = 9.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.14", Name = "Chemische Untersuchung, aufwendig / Enzymdiagnostik [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "12.15", Name = "Photometrie / Kristallographie [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "13", Name = "Blutuntersuchungen, sonstige [GebüH]", Preis = 31.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.1", Name = "Augenvordergrunduntersuchung [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.2", Name = "Augenhintergrundspiegelung [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.3", Name = "Grundumsatzbestimmung nach Read [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.4", Name = "Grundumsatzbestimmung mittels Atmungsuntersuchung [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.5", Name = "Lungenkapazität, Prüfung der / Spirometrische Untersuchungen [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.6", Name = "EKG [GebüH]", Preis = 51.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.8", Name = "Oszillogramm-Methoden [GebüH]", Preis = 25.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.9", Name = "Herz-Kreislaufuntersuchungen (Schellong) [GebüH]", Preis = 25.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "14.10", Name = "Gefäßdoppler-Untersuchung [GebüH]", Preis = 11.30m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "15.1", Name = "Photoaufnahmen zur Diagnose / Kirlian-Fotografie [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "16.1", Name = "Elektroneuraldiagnostik [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "16.2", Name = "Segmentdiagnostik [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "16.3", Name = "Bioelektronische Diagnostik [GebüH]", Preis = 41.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "16.4", Name = "Hautwiderstandsmessung [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "17", Name = "Neurologische Untersuchungen [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "17.1", Name = "Neurologische Untersuchung [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "18.1", Name = "Heilmagnetische Behandlungen [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "19.1", Name = "Psychotherapie von halbstündiger Dauer [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "19.2", Name = "Psychotherapie von 50 bis 90 Minuten Dauer [GebüH]", Preis = 46.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "19.3", Name = "Erstellung eines psychodiagnostischen Befundes [GebüH]", Preis = 38.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20", Name = "Massagen [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20.1", Name = "Atemtherapeutische Behandlungsverfahren [GebüH]", Preis = 31.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20.2", Name = "Nervenpunktmassage [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20.3", Name = "Bindegewebsmassage [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20.4", Name = "Teilmassage [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20.6", Name = "Sondermassage [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20.7", Name = "Medico-mechanische Apparate, Beh. [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "20.8", Name = "Einreibungen zur Therapy [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "21", Name = "Akupunktur [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "21.1", Name = "Akupunktur (einschl. Pulsdiagnose) [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "22", Name = "Inhalation [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "23", Name = "Aerosolanwendung / Sauerstoffinhalation [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "24.1", Name = "Eigenblutinjektion [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "24.2", Name = "Eigenharninjektion [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "25", Name = "Injektion [GebüH]", Preis = 5.20m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "25.4", Name = "Quaddelbehandlung / Reiztherapie, Intracutane [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "25.6", Name = "Neuraltherapie [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "25.7", Name = "Infusion [GebüH]", Preis = 8.70m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "25.9", Name = "Ozoninjektion [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "25.11", Name = "Blutwäsche / HOT-Behandlung [GebüH]", Preis = 51.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "26.1", Name = "Blutentnahme [GebüH]", Preis = 3.60m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "26.2", Name = "Aderlaß [GebüH]", Preis = 12.80m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.1", Name = "Blutegelbehandlung [GebüH]", Preis = 31.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.2", Name = "Skarifikation der Haut [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.3", Name = "Setzen von Schröpfköpfen, unblutig [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.4", Name = "Setzen von Schröpfköpfen, blutig [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.6", Name = "Anwendung großer Saugapparate für ganze Extremitäten [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.7", Name = "Fontanellen, Setzen von [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.8", Name = "Cantharidenpflasterbehandlung [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.10", Name = "Pustulieren [GebüH]", Preis = 10.20m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.11", Name = "Baunscheidt-Behandlung [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "27.12", Name = "Biersche Stauung [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "28", Name = "Infiltration, paravertebrale [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "29", Name = "Roedersche Behandlung [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "30.1", Name = "Ohrspülung [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "30.2", Name = "Begasung von Extremitäten [GebüH]", Preis = 36.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "31.2", Name = "Aknepusteln, Entfernung von [GebüH]", Preis = 10.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "32", Name = "Wundversorgung [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "33", Name = "Verbände [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "33.2", Name = "Pflasterverbände [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "34.1", Name = "Chiropraktik [GebüH]", Preis = 18.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "35.1", Name = "Osteopathische Behandlung des Unterkiefers [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "35.2", Name = "Osteopathische Behandlung der Schultergelenke [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "35.4", Name = "Osteopathische Behandlung der Schlüsselbeine und der Kniegelenke [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "35.5", Name = "Osteopathische Behandlung der Daumen [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "35.6", Name = "Osteopathische Behandlung der Finger und Zehen [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "36", Name = "Bäder, medizinische / Hydrotherapeutische Anwendungen [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "36.4", Name = "Kneipp'sche Anwendungen [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "37.1", Name = "Heißluftbäder [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "37.4", Name = "Elektrobäder [GebüH]", Preis = 13.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "38.1", Name = "Fangopackungen [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "38.2", Name = "Paraffin-Packungen [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "38.4", Name = "Prießnitzpackungen / Schlenzbänder und -packungen [GebüH]", Preis = 31.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "39", Name = "Elektrophysikalische Methoden [GebüH]", Preis = 15.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "39.1", Name = "Bestrahlungen / Lichtbäder [GebüH]", Preis = 8.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "39.10", Name = "Magnetfeldtherapie [GebüH]", Preis = 20.50m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "39.12", Name = "Reizstromtherapie [GebüH]", Preis = 26.00m, Faktor = 1.0m },
                    new LeistungItem { Ziffer = "39.13", Name = "Ultraschallbehandlungen [GebüH]", Preis = 15.50m, Faktor = 1.0m }
                };

                // The import runs once per settings file, gated by HasImportedGebuehV3. Defaults
                // are matched by Name only, ignoring case; Ziffer and Preis are not compared.
                // After the flag is set, defaults the user deletes or renames are not brought
                // back. A renamed key can still coexist with a default of the old name:
                // "Akupunktur [GebüH]" is renamed above, and the 21 default with that name is then
                // added as well.
                if (!settings.HasImportedGebuehV3)
                {
                    foreach (var def in defaultLeistungen)
                    {
                        if (!settings.Leistungen.Any(l => string.Equals(l.Name, def.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The instance from the defaults list is added directly. A new list is
                            // built on each call, so no instance is shared between calls.
                            settings.Leistungen.Add(def);
                        }
                    }
                    // The flag reaches storage only through the file and database writes further
                    // down. If those fail, the import runs again on the next call.
                    settings.HasImportedGebuehV3 = true;
                }

                // --- ICD-10 FALLBACKS ---
                var defaultIcds = new List<IcdCodeItem>
                {
                    new IcdCodeItem { Diagnose = "Keine Diagnose (Entfernen)", Code = "" },
                    new IcdCodeItem { Diagnose = "Nichtinfektiöse Gastroenteritis und Kolitis, nicht näher bezeichnet", Code = "K52.9" },
                    new IcdCodeItem { Diagnose = "Achillessehnenentzündung (Tendinitis achillis)", Code = "M76.5" },
                    new IcdCodeItem { Diagnose = "Akute Bronchitis", Code = "J20.9" },
                    new IcdCodeItem { Diagnose = "Akute Nasopharyngitis (Erkältung)", Code = "J00" },
                    new IcdCodeItem { Diagnose = "Akute Otitis media", Code = "H66.9" },
                    new IcdCodeItem { Diagnose = "Akute Sinusitis", Code = "J01.9" },
                    new IcdCodeItem { Diagnose = "Allergie, nicht näher bezeichnet", Code = "T78.4" },
                    new IcdCodeItem { Diagnose = "Analfistel", Code = "K60.3" },
                    new IcdCodeItem { Diagnose = "Anämie, nicht näher bezeichnet", Code = "D64.9" },
                    new IcdCodeItem { Diagnose = "Arthrose der Wirbelsäule", Code = "M47.9" },
                    new IcdCodeItem { Diagnose = "Asthma bronchiale", Code = "J45.9" },
                    new IcdCodeItem { Diagnose = "Atopisches Ekzem, nicht näher bezeichnet", Code = "L20.9" },
                    new IcdCodeItem { Diagnose = "Befall durch Blutegel", Code = "B88.3" },
                    new IcdCodeItem { Diagnose = "Brain fog (Unspezifische Symptome und Zeichen mit kognitiven Funktionen)", Code = "R41.9" },
                    new IcdCodeItem { Diagnose = "Burnout/Probleme mit Bezug auf Schwierigkeiten bei der Lebensbewältigung", Code = "Z73.0" },
                    new IcdCodeItem { Diagnose = "Chronischer Husten", Code = "R05" },
                    new IcdCodeItem { Diagnose = "Colitis ulcerosa", Code = "K51.9" },
                    new IcdCodeItem { Diagnose = "Cystitis", Code = "N30.9" },
                    new IcdCodeItem { Diagnose = "Endometriose", Code = "N80.9" },
                    new IcdCodeItem { Diagnose = "Fatigue", Code = "R53" },
                    new IcdCodeItem { Diagnose = "Fatigue-Syndrom", Code = "R53.82" },
                    new IcdCodeItem { Diagnose = "Fibromyalgie", Code = "M79.7" },
                    new IcdCodeItem { Diagnose = "Gastritis", Code = "K29.7" },
                    new IcdCodeItem { Diagnose = "Gicht", Code = "M10.9" },
                    new IcdCodeItem { Diagnose = "Golferarm", Code = "M77.0" },
                    new IcdCodeItem { Diagnose = "Gonarthrose (Kniegelenk)", Code = "M17.9" },
                    new IcdCodeItem { Diagnose = "Hämorrhoiden, nicht näher bezeichnet", Code = "K64.9" },
                    new IcdCodeItem { Diagnose = "Harnwegsinfektion", Code = "N39.0" },
                    new IcdCodeItem { Diagnose = "Hashimoto-Thyreoiditis", Code = "E06.3" },
                    new IcdCodeItem { Diagnose = "Ischialgie", Code = "M54.5" },
                    new IcdCodeItem { Diagnose = "Karpaltunnelsyndrom", Code = "G56.0" },
                    new IcdCodeItem { Diagnose = "Kopfschmerz", Code = "R51" },
                    new IcdCodeItem { Diagnose = "Koxarthrose (Hüftgelenk)", Code = "M16.9" },
                    new IcdCodeItem { Diagnose = "Krankheit des Verdauungssystems, nicht näher bezeichnet", Code = "K92.9" },
                    new IcdCodeItem { Diagnose = "Magenschmerz, nicht näher bezeichnet", Code = "R10.9" },
                    new IcdCodeItem { Diagnose = "Migräne", Code = "G43.9" },
                    new IcdCodeItem { Diagnose = "Morbus Crohn", Code = "K50.9" },
                    new IcdCodeItem { Diagnose = "Müdigkeit", Code = "R53.83" },
                    new IcdCodeItem { Diagnose = "Multiple Sklerose", Code = "G35" },
                    new IcdCodeItem { Diagnose = "Muskelverspannungen", Code = "M62.9" },
                    new IcdCodeItem { Diagnose = "Nackenverspannung", Code = "M54.2" },
                    new IcdCodeItem { Diagnose = "Obstipation", Code = "K59.09" },
                    new IcdCodeItem { Diagnose = "Personen mit potentiellen Gesundheitsrisiken", Code = "Z80-Z99" },
                    new IcdCodeItem { Diagnose = "Polyarthrose", Code = "M15.9" },
                    new IcdCodeItem { Diagnose = "Psoriasis", Code = "L40.9" },
                    new IcdCodeItem { Diagnose = "Reaktion auf schwere Belastung und Anpassungsstörungen", Code = "F43.9" },
                    new IcdCodeItem { Diagnose = "Reizdarmsyndrom", Code = "K58.9" },
                    new IcdCodeItem { Diagnose = "Rheumatoide Arthritis", Code = "M06.9" },
                    new IcdCodeItem { Diagnose = "Rhizarthrose (Daumensattelgelenk)", Code = "M18.9" },
                    new IcdCodeItem { Diagnose = "Schilddrüsenüberfunktion", Code = "E05.9" },
                    new IcdCodeItem { Diagnose = "Schilddrüsenunterfunktion", Code = "E03.9" },
                    new IcdCodeItem { Diagnose = "Schlafstörungen", Code = "G47" },
                    new IcdCodeItem { Diagnose = "Schmerzen im nicht näher bezeichneten Knie", Code = "M25.569" },
                    new IcdCodeItem { Diagnose = "Schwindel", Code = "R42" },
                    new IcdCodeItem { Diagnose = "Screening und andere Untersuchungen", Code = "Z00-Z13" },
                    new IcdCodeItem { Diagnose = "Sekundäre Hypertonie", Code = "I15.8" },
                    new IcdCodeItem { Diagnose = "Sonstige akute Gelenkentzündung", Code = "M01" },
                    new IcdCodeItem { Diagnose = "Sonstige Nahrungsmittelunverträglichkeit, andernorts nicht klassifiziert", Code = "T78.1" },
                    new IcdCodeItem { Diagnose = "Sonstige und nicht näher bezeichnete Krankheiten des Kreislaufsystems", Code = "I99" },
                    new IcdCodeItem { Diagnose = "Sonstige Arthrose", Code = "M19.9" },
                    new IcdCodeItem { Diagnose = "Tennisarm (Epicondylitis radialis humeri)", Code = "M77.1" },
                    new IcdCodeItem { Diagnose = "Thrombose, Phlebitis und Thrombophlebitis", Code = "I80.9" },
                    new IcdCodeItem { Diagnose = "Tinnitus", Code = "H93.1" },
                    new IcdCodeItem { Diagnose = "Unspezifische Immundefizienz", Code = "D84.9" },
                    new IcdCodeItem { Diagnose = "Urtikaria, nicht näher bezeichnet", Code = "L50.9" },
                    new IcdCodeItem { Diagnose = "Venöse Insuffizienz (chronisch) (peripher) mit Ulzeration", Code = "I87.21" },
                    new IcdCodeItem { Diagnose = "Venöse Insuffizienz (chronisch) (peripher), o.n.A.", Code = "I87.20" },
                    new IcdCodeItem { Diagnose = "Vitamin-C Defizienz", Code = "E54" },
                    new IcdCodeItem { Diagnose = "Vitaminmangel, nicht näher bezeichnet", Code = "E56.9" }
                };

                // This check has no flag and runs on every call, so a default code the user
                // removed is added again next time. Matching uses Code with ordinal equality,
                // ignoring Diagnose. For example, "Keine Diagnose (Entfernen)" with Code "" is
                // skipped whenever any entry already has an empty Code. An entry with a null Code
                // does not count as a match.
                foreach (var def in defaultIcds)
                {
                    if (!settings.IcdCodes.Any(i => i.Code == def.Code))
                        settings.IcdCodes.Add(def);
                }

                // Created here so that the Count check further down cannot throw.
                if (settings.DocumentTemplates == null) settings.DocumentTemplates = new List<DocumentTemplateItem>();
                // These values come from the settings as healed so far, sandbox overrides
                // included. A blank field becomes a bracketed or generic placeholder, and the
                // practice name is wrapped in double asterisks like the contract's headings.
                string inhaber = string.IsNullOrWhiteSpace(settings.Praxis?.Inhaber) ? "(Dein Name laut Einstellungen)" : settings.Praxis.Inhaber;
                string praxisName = !string.IsNullOrWhiteSpace(settings.Praxis?.PraxisName) ? "**" + settings.Praxis.PraxisName + "**" : "**Praxis**";
                string strasse = !string.IsNullOrWhiteSpace(settings.Praxis?.Strasse) ? settings.Praxis.Strasse : "Straße";
                string plzOrt = !string.IsNullOrWhiteSpace(settings.Praxis?.PlzOrt) ? settings.Praxis.PlzOrt : "PLZ Ort";

                // The practice data is baked into the text at the moment it is built. A template
                // stored earlier keeps its old address when the settings change. Tokens such as
                // [VORNAME] and [PLZ_ORT] stay literal, because this method does not fill them.
                string standardVertrag = $@"Zwischen

{inhaber}
{praxisName}
{strasse}
{plzOrt}
(im Folgenden „Heilpraktikerin“)

und

**[VORNAME] [NACHNAME]**
[STRASSE]
[PLZ_ORT]
(im Folgenden „Patient/in“)

wird folgender Behandlungsvertrag (Dienstvertrag gemäß § 611 ff. BGB) geschlossen:

**§ 1 Vertragsgegenstand und Aufklärung**
Die Heilpraktikerin erbringt ihre Dienste gegenüber der Patientin / dem Patienten in der Form, dass sie ihre Kenntnisse und Fähigkeiten der Ausübung der Heilkunde zur Beratung, Diagnose und Therapie beim Patienten anwendet. Ein Heilversprechen wird nicht gegeben, ebenso wenig eine Garantie für den Erfolg der Therapie. Eine Linderung oder Heilung kann nicht zugesichert werden.
Der / die Patient/in wurde darüber aufgeklärt, dass die Heilpraktikerin Methoden anwendet, die der Alternativmedizin angehören und schulmedizinisch teilweise nicht anerkannt sind. Der / die Patient/in bestätigt, vor Behandlungsbeginn umfassend über die geplante Therapie, deren Risiken, mögliche Nebenwirkungen sowie über Behandlungsalternativen aufgeklärt worden zu sein (§ 630e BGB).

**§ 2 Honorar**
Die Heilpraktikerin hat für ihre Dienste einen Anspruch auf ein Honorar. Die Berechnung des Honorars erfolgt, sofern nicht vorher anders vereinbart, in Anlehnung an das Gebührenverzeichnis für Heilpraktiker (GebüH) in der jeweils gültigen Fassung. Darüber hinaus können die berechneten Sätze der Heilpraktikerin die Höchstsätze des GebüH überschreiten oder es können Positionen abgerechnet werden, die im GebüH nicht enthalten sind (Analogziffern oder feste Stundensätze).
Das Honorar ist unabhängig von einer möglichen Erstattung durch Krankenversicherungen oder Beihilfestellen in voller Höhe vom Patienten zu begleichen. Das Honorar ist nach Rechnungsstellung innerhalb von 14 Tagen ohne Abzug fällig.

**§ 3 Kostenerstattung durch Dritte**
Es wird ausdrücklich darauf hingewiesen, dass gesetzliche Krankenkassen die Behandlungskosten bei Heilpraktikern in der Regel nicht übernehmen. Private Krankenversicherungen, Zusatzversicherungen und Beihilfestellen erstatten die Behandlungskosten ganz, teilweise oder gar nicht. Die Klärung der Kostenübernahme liegt in der alleinigen Verantwortung der Patientin / des Patienten. Eine ausbleibende, gekürzte oder unvollständige Erstattung berührt den Honoraranspruch der Heilpraktikerin gegenüber der Patientin / dem Patienten in keiner Weise. Der volle Rechnungsbetrag bleibt geschuldet.


**§ 4 Mitwirkungspflicht der Patientin / des Patienten**
Die Patientin / der Patient verpflichtet sich, der Heilpraktikerin alle für die Behandlung relevanten Informationen, insbesondere über bestehende Erkrankungen, eingenommene Medikamente, Allergien und vorangegangene medizinische Behandlungen, wahrheitsgemäß und vollständig mitzuteilen.

**§ 5 Terminabsagen und Ausfallhonorar**
Vereinbarte Termine sind verbindlich. Es handelt sich um eine Bestellpraxis, bei der die Termine exklusiv für den jeweiligen Patienten reserviert werden. Kann ein Termin nicht wahrgenommen werden, ist dieser spätestens 24 Stunden vorher abzusagen. Bei einer kurzfristigeren Absage oder bei unentschuldigtem Nichterscheinen gerät der/die Patient/in in Annahmeverzug. Die Heilpraktikerin ist in diesem Fall berechtigt, ein Ausfallhonorar in Höhe von 50,00 € in Rechnung zu stellen (§ 615 BGB), sofern der Termin nicht anderweitig vergeben werden konnte. Dem Patienten bleibt der Nachweis vorbehalten, dass kein oder ein geringerer Schaden entstanden ist.

**§ 6 Einwilligung in die digitale Kommunikation (E-Mail / Messenger-Dienste)**
Der / die Patient/in willigt ausdrücklich ein, dass die Heilpraktikerin für organisatorische Zwecke (z. B. Terminvereinbarungen, kurze Rückfragen, Rechnungsübermittlung) über unverschlüsselte E-Mail und/oder den Messenger-Dienst WhatsApp mit ihm/ihr kommuniziert.
Dem / der Patienten/in ist bekannt, dass diese Kommunikationswege nicht den strengen Sicherheitsanforderungen der Datenschutzgrundverordnung (DSGVO) für Gesundheitsdaten (Art. 9 DSGVO) entsprechen. Insbesondere bei der Nutzung von WhatsApp können Daten und Metadaten auf Servern außerhalb der EU verarbeitet werden. Ein lückenloser Schutz vor dem Zugriff Dritter ist nicht gewährleistet.
Diese Einwilligung ist freiwillig und kann jederzeit mit Wirkung für die Zukunft widerrufen werden.

**§ 7 Schweigepflicht und Datenschutz**
Die Heilpraktikerin unterliegt der gesetzlichen Schweigepflicht. Behandlungsdaten, Befunde und persönliche Informationen werden streng vertraulich behandelt und nur mit ausdrücklicher, schriftlicher Zustimmung der Patientin / des Patienten an Dritte (z. B. Hausarzt) weitergegeben. Die Speicherung und Verarbeitung der Patientendaten erfolgt gemäß den geltenden Datenschutzbestimmungen (DSGVO). Der/die Patient/in bestätigt, die gesonderte Datenschutzerklärung der Praxis erhalten und zur Kenntnis genommen zu haben.

**§ 8 Schlussbestimmungen**
Sollten einzelne Bestimmungen dieses Vertrages unwirksam sein oder werden, bleibt die Wirksamkeit der übrigen Bestimmungen hiervon unberührt. An die Stelle der unwirksamen Bestimmung tritt eine Regelung, die dem Sinn und Zweck der ursprünglichen Bestimmung am nächsten kommt. Mündliche Nebenabreden wurden nicht getroffen.";

                // A new instance is built on each call, so the added item is not shared with a
                // previous run.
                var defaultVertraege = new List<DocumentTemplateItem>
                {
                    new DocumentTemplateItem { Title = "Standard Behandlungsvertrag", Content = standardVertrag }
                };

                // The contract is seeded only when the template list is empty and no template
                // deletion has been recorded. A user who deleted every template does not get the
                // default back.
                if (settings.DocumentTemplates.Count == 0 && (settings.DeletedDocumentTemplateIds == null || settings.DeletedDocumentTemplateIds.Count == 0))
                {
                    foreach (var def in defaultVertraege)
                    {
                        // The list is empty when this runs, so the title test passes for the first
                        // default and blocks only a later default with the same title.
                        if (!settings.DocumentTemplates.Any(t => t.Title == def.Title))
                        {
                            settings.DocumentTemplates.Add(def);
                        }
                    }
                }

                // Theme properties (IsDarkMode, etc.) are taken from this device's local file to prevent cross-device theme overrides.
                if (File.Exists(settingsPath) && settings.Praxis != null)
                {
                    // This second read parses the raw file text without the ZahlungszielTage
                    // rewrite. If that parse fails, the catch keeps whatever theme values the base
                    // settings already had.
                    try
                    {
                        var deviceSettings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsPath), jsonOptions);
                        if (deviceSettings?.Praxis != null)
                        {
                            // The two booleans are always copied, even when they are false. The
                            // two theme strings are copied only when non-blank, so an empty local
                            // value does not erase the merged one.
                            settings.Praxis.IsDarkMode = deviceSettings.Praxis.IsDarkMode;
                            settings.Praxis.HighContrastText = deviceSettings.Praxis.HighContrastText;
                            if (!string.IsNullOrWhiteSpace(deviceSettings.Praxis.UiColorTheme)) settings.Praxis.UiColorTheme = deviceSettings.Praxis.UiColorTheme;
                            if (!string.IsNullOrWhiteSpace(deviceSettings.Praxis.UiDensity)) settings.Praxis.UiDensity = deviceSettings.Praxis.UiDensity;
                        }
                    }
                    catch { }
                }

                var saveOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                // The same serialized text is used for the file, for the onboarding test and,
                // possibly sanitized, for the database.
                var serializedNew = JsonSerializer.Serialize(settings, saveOptions);
                // Tested on the text with spaces removed and lowercased. For example, the indented
                // output "HasCompletedOnboarding": true becomes "hascompletedonboarding":true and
                // matches, while false or a missing property does not.
                bool isOnboardingCompleted = serializedNew.Replace(" ", "").ToLower().Contains("\"hascompletedonboarding\":true");

                // The file is written before the onboarding check and before any database work. It
                // is updated even when the database row is not touched, or when the database save
                // below fails.
                PraxismanagerV2.Helpers.SafeFile.WriteAllText(settingsPath, serializedNew);
                // DocumentColorCategoryHelper reloads from the final Praxis section, which may be
                // null if neither copy supplied one and the sandbox branch did not run.
                Helpers.DocumentColorCategoryHelper.ReloadFromSettings(settings.Praxis);

                // Before onboarding is complete, nothing is written to the database, so a
                // half-configured installation leaves the backup row as it was.
                if (isOnboardingCompleted)
                {
                    // The row is written when there is no cloud connection, when the caller
                    // pushes, when no row exists yet, or when the local copy had data the cloud
                    // lacked. With an active cloud, an existing row and nothing missing, the cloud
                    // row is left unchanged.
                    if (!_isCloudConnectionActive || pushToCloud || backup == null || mergedContainsMissingTemplates)
                    {
                        // With an active cloud, the JSON goes through SanitizeSettingsJsonForCloud
                        // with the current license key before it is stored. Without a cloud
                        // connection, the database receives exactly what was written to the file.
                        var jsonToSaveToDb = _isCloudConnectionActive
                            ? CloudSecretProtector.SanitizeSettingsJsonForCloud(serializedNew, settings.Praxis?.LicenseKey)
                            : serializedNew;
                        // There is one logical backup row: it is inserted when the read at the
                        // start found none, and otherwise the tracked row from that read is
                        // overwritten.
                        if (backup == null)
                        {
                            var newBackup = new InternalSettingsBackup { JsonContent = jsonToSaveToDb };
                            _context.InternalSettingsBackup.Add(newBackup);
                        }
                        else
                        {
                            backup.JsonContent = jsonToSaveToDb;
                            _context.InternalSettingsBackup.Update(backup);
                        }
                        // If this save throws, the outer catch swallows the error. The local file
                        // written above keeps the healed settings, and the database keeps its old
                        // row.
                        await _context.SaveChangesAsync();
                    }
                }
            }
            catch (Exception) { /* Swallow quietly non-critical startup errors */ }
            finally { if (!lockAcquired) _dbLock.Release(); }
        }
    }
}

/*
 * Reconciles a device-local copy of the application settings model with a cloud snapshot, and
 * counts or applies what one side lacks. Merge writes into the cloud object in place. It takes
 * device preferences and non-blank license fields from local, and fills or overwrites practice
 * master data depending on whether the local license looks newer or paid. It also appends list
 * entries missing from the cloud. CompareAndMergeLocalSnapshots runs the same list merges for many
 * snapshots against one target, and it can run as a pure count when apply is false. Both build on
 * MergeListsCount and MergeDocumentTemplates, which match entries by Id or trimmed name, and on
 * CompareAndApplyPracticeSettings, which compares each field against a freshly constructed default
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Has only static members, so all state lives in the settings objects passed in, and the methods
/// mutate those objects directly.
/// </summary>
public class SettingsMergeHelper
{
    private static bool IsLocalPaidTier(string? tier)
    {
        // A null tier becomes empty and fails every comparison, so a missing tier is never treated
        // as paid. Trimming and invariant upper-casing let values such as " premium " or "Basis"
        // match.
        var t = (tier ?? string.Empty).Trim().ToUpperInvariant();
        return t == "BASE" || t == "BASIC" || t == "BASIS" || t == "PREM" || t == "PREMIUM";
    }

    /// <summary>
    /// Führt Cloud- und lokale Einstellungen intelligent zusammen. 
    /// Lokale Geräteeinstellungen und Lizenzdaten werden in den Cloud-Snapshot übernommen.
    /// Lokale Vorlagen und Stammdaten werden ergänzt, falls sie bisher nicht in der Cloud existieren.
    /// </summary>
    public static AppSettingsModel Merge(AppSettingsModel? local, AppSettingsModel? cloud)
    {
        // With no cloud copy, the local object is returned unchanged, and it may itself be null
        // despite the null-forgiving operator. With no local copy, the cloud object is returned as
        // is, and none of the scrubbing below runs.
        if (cloud == null) return local!;
        if (local == null) return cloud;

        // Safeguard: Frisch lizenzierte Remote-Geräte überschreiben ältere Cloud-Snapshots nicht mit Basis/Free.
        bool keepLocalLicense = local.Praxis != null && cloud.Praxis != null &&
            local.HasCompletedOnboarding &&
            (local.Praxis.LastOnlineCheck > cloud.Praxis.LastOnlineCheck.AddMinutes(10) ||
             IsLocalPaidTier(local.Praxis.LastKnownTier));

        // Kritische lokale Einstellungen in der Snapshot-Cloud sichern
        cloud.HasCompletedOnboarding = local.HasCompletedOnboarding || cloud.HasCompletedOnboarding;
        // The last user and the password hash and salt are copied only when non-blank, so an empty
        // local value never erases a value already in the cloud snapshot. The onboarding flag
        // above is ORed, so the merge can only turn it on.
        if (!string.IsNullOrWhiteSpace(local.LastLoggedInUser)) cloud.LastLoggedInUser = local.LastLoggedInUser;
        if (!string.IsNullOrWhiteSpace(local.AppPasswordHash)) cloud.AppPasswordHash = local.AppPasswordHash;
        if (!string.IsNullOrWhiteSpace(local.AppPasswordSalt)) cloud.AppPasswordSalt = local.AppPasswordSalt;

        // Sicherstellen, dass Praxis-Settings initialisiert sind
        if (cloud.Praxis == null) cloud.Praxis = new PracticeSettingsModel();

        // Explicit copy of local device settings that shouldn't be overwritten by cloud snapshot (order dependent!)
        if (local.Praxis != null)
        {
            // Display and device preferences are copied unconditionally, so local values win even
            // when they are defaults. Only the string-valued ones are guarded against blank local
            // values.
            cloud.Praxis.IsDarkMode = local.Praxis.IsDarkMode;
            cloud.Praxis.UseSystemThemeAuto = local.Praxis.UseSystemThemeAuto;
            cloud.Praxis.HighContrastText = local.Praxis.HighContrastText;
            cloud.Praxis.CalmModeEnabled = local.Praxis.CalmModeEnabled;
            if (!string.IsNullOrWhiteSpace(local.Praxis.UiFontScale)) cloud.Praxis.UiFontScale = local.Praxis.UiFontScale;
            cloud.Praxis.InactivityShieldMinutes = local.Praxis.InactivityShieldMinutes;
            if (!string.IsNullOrWhiteSpace(local.Praxis.UiColorTheme)) cloud.Praxis.UiColorTheme = local.Praxis.UiColorTheme;
            // Discard backup folder if it belongs to a different Windows user profile.
            cloud.Praxis.BackupFolderPath = SafeFile.IsForeignUserProfilePath(local.Praxis.BackupFolderPath)
                ? string.Empty : (local.Praxis.BackupFolderPath ?? string.Empty);
            cloud.Praxis.DesktopNotificationsEnabled = local.Praxis.DesktopNotificationsEnabled;
            cloud.Praxis.UiDensity = local.Praxis.UiDensity;
            // Each license field takes the local value only when it is non-blank. For the order
            // id, a lone "-" is also treated as blank.
            if (!string.IsNullOrWhiteSpace(local.Praxis.LicenseKey)) cloud.Praxis.LicenseKey = local.Praxis.LicenseKey;
            if (!string.IsNullOrWhiteSpace(local.Praxis.LicenseTier)) cloud.Praxis.LicenseTier = local.Praxis.LicenseTier;
            if (!string.IsNullOrWhiteSpace(local.Praxis.LastKnownTier)) cloud.Praxis.LastKnownTier = local.Praxis.LastKnownTier;
            if (!string.IsNullOrWhiteSpace(local.Praxis.LicenseOrderId) && local.Praxis.LicenseOrderId != "-") cloud.Praxis.LicenseOrderId = local.Praxis.LicenseOrderId;
            if (!string.IsNullOrWhiteSpace(local.Praxis.LicenseProvider)) cloud.Praxis.LicenseProvider = local.Praxis.LicenseProvider;
            // keepLocalLicense was evaluated before this timestamp is overwritten, so it still
            // compares against the original cloud time. When local checked at least as recently,
            // its timestamp and expiry replace the cloud ones, even if the local expiry is null.
            // Otherwise only a later local expiry is kept, so a stale local copy can only move the
            // expiry forward.
            if (local.Praxis.LastOnlineCheck >= cloud.Praxis.LastOnlineCheck)
            {
                cloud.Praxis.LastOnlineCheck = local.Praxis.LastOnlineCheck;
                cloud.Praxis.LicenseExpiresAt = local.Praxis.LicenseExpiresAt;
            }
            else if (local.Praxis.LicenseExpiresAt != null && (cloud.Praxis.LicenseExpiresAt == null || local.Praxis.LicenseExpiresAt > cloud.Praxis.LicenseExpiresAt))
            {
                cloud.Praxis.LicenseExpiresAt = local.Praxis.LicenseExpiresAt;
            }
            // A storage limit of zero or less is treated as unset and leaves the cloud value in
            // place.
            if (local.Praxis.CloudMaxStorageMb > 0) cloud.Praxis.CloudMaxStorageMb = local.Praxis.CloudMaxStorageMb;
            // The cloud-database flag and the downgrade marker are copied without checks, so the
            // local values replace the cloud ones whatever they are.
            cloud.Praxis.UseCloudDatabase = local.Praxis.UseCloudDatabase;
            cloud.Praxis.CloudDowngradeDetectedAt = local.Praxis.CloudDowngradeDetectedAt;
            if (!string.IsNullOrWhiteSpace(local.Praxis.CloudConnectionString)) cloud.Praxis.CloudConnectionString = local.Praxis.CloudConnectionString;
            // Completion flags are ORed, so once either side has finished a step the flag stays
            // set in the merged result.
            cloud.Praxis.UltraTourCompleted = local.Praxis.UltraTourCompleted || cloud.Praxis.UltraTourCompleted;
            cloud.Praxis.UltraProfileSetupCompleted = local.Praxis.UltraProfileSetupCompleted || cloud.Praxis.UltraProfileSetupCompleted;
            cloud.Praxis.UltraCloudMigrationDone = local.Praxis.UltraCloudMigrationDone || cloud.Praxis.UltraCloudMigrationDone;
            // Dashboard layout and widget options are copied from local without checks.
            cloud.Praxis.DefaultHideBehandlungsdatum = local.Praxis.DefaultHideBehandlungsdatum;
            cloud.Praxis.DbLayoutMode = local.Praxis.DbLayoutMode;
            cloud.Praxis.DbShowFinanceSummary = local.Praxis.DbShowFinanceSummary;
            cloud.Praxis.DbFinanceSummaryTimeframe = local.Praxis.DbFinanceSummaryTimeframe;
            cloud.Praxis.DbShowFinanceChart = local.Praxis.DbShowFinanceChart;
            cloud.Praxis.DbFinanceChartTimeframe = local.Praxis.DbFinanceChartTimeframe;
            cloud.Praxis.DbFinanceChartCompare = local.Praxis.DbFinanceChartCompare;
            cloud.Praxis.DbFinanceChartExpenses = local.Praxis.DbFinanceChartExpenses;
            cloud.Praxis.DbShowTasks = local.Praxis.DbShowTasks;
            cloud.Praxis.DbTasksFilter = local.Praxis.DbTasksFilter;
            cloud.Praxis.DbShowBirthdays = local.Praxis.DbShowBirthdays;
            cloud.Praxis.DbBirthdaysFilter = local.Praxis.DbBirthdaysFilter;
            cloud.Praxis.DbShowAppointments = local.Praxis.DbShowAppointments;
            cloud.Praxis.DbShowAllAppointments = local.Praxis.DbShowAllAppointments;

            // With keepLocalLicense, non-default local master data overwrites the cloud's values.
            // Without it, local values only fill cloud fields that are blank or still at the model
            // default. For example, once onboarding is complete, a local LastOnlineCheck 15
            // minutes newer than the cloud one selects overwriting, and so does a local tier of
            // "Premium". A tier outside the paid list with a check only 5 minutes newer selects
            // filling.
            if (keepLocalLicense)
            {
                ApplyLocalPracticeSettings(local.Praxis, cloud.Praxis, overwriteExisting: true);
            }
            else
            {
                ApplyLocalPracticeSettings(local.Praxis, cloud.Praxis, overwriteExisting: false);
            }

            // These lists are created if missing because MergeListsCount returns 0 and adds
            // nothing when its target is null.
            var dp = cloud.Praxis;
            if (dp.ZusatzProfile == null) dp.ZusatzProfile = new List<StammdatenProfil>();
            if (dp.Locations == null) dp.Locations = new List<PracticeLocation>();
            if (dp.PriceProfiles == null) dp.PriceProfiles = new List<PriceProfileModel>();

            // Local profiles missing from the cloud are appended as the same object references, so
            // local and cloud lists share those instances afterwards. A match on Id also succeeds
            // when both Ids are null, since string.Equals treats two nulls as equal.
            MergeListsCount(local.Praxis.ZusatzProfile, cloud.Praxis.ZusatzProfile, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.PraxisName?.Trim(), b.PraxisName?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);
            MergeListsCount(local.Praxis.Locations, cloud.Praxis.Locations, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);
            MergeListsCount(local.Praxis.PriceProfiles, cloud.Praxis.PriceProfiles, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);

            cloud.Praxis.DocumentColorCategories = DocumentColorCategoryHelper.MergeCategories(local.Praxis.DocumentColorCategories, cloud.Praxis.DocumentColorCategories, keepLocalLicense);
        }

        // DocumentTemplates Zusammenführung: Gelöschte Vorlagen bleiben auf beiden Seiten gelöscht.
        if (cloud.DocumentTemplates == null) cloud.DocumentTemplates = new List<DocumentTemplateItem>();
        // The local deletion list is assigned on the caller's local object itself, so this mutates
        // the local argument.
        if (cloud.DeletedDocumentTemplateIds == null) cloud.DeletedDocumentTemplateIds = new List<string>();
        if (local.DeletedDocumentTemplateIds == null) local.DeletedDocumentTemplateIds = new List<string>();

        // Tombstones from both sides are unioned, trimmed and compared case-insensitively, with
        // blank entries dropped. For example, " abc " deleted locally and "ABC" in the cloud
        // collapse into one entry.
        var mergedDeletedIds = new HashSet<string>(
            (cloud.DeletedDocumentTemplateIds ?? Enumerable.Empty<string>())
            .Concat(local.DeletedDocumentTemplateIds ?? Enumerable.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Deleted templates are removed from both sides before merging, so a template deleted on
        // one device cannot be re-added from the other side's list. Templates without an Id are
        // never removed this way.
        if (mergedDeletedIds.Count > 0)
        {
            local.DocumentTemplates?.RemoveAll(t => !string.IsNullOrWhiteSpace(t?.Id) && mergedDeletedIds.Contains(t.Id!.Trim()));
            cloud.DocumentTemplates.RemoveAll(t => !string.IsNullOrWhiteSpace(t?.Id) && mergedDeletedIds.Contains(t.Id!.Trim()));
        }

        // The merged tombstone list is written back to the cloud so that later merges keep
        // honouring deletions from either device.
        cloud.DeletedDocumentTemplateIds = mergedDeletedIds.ToList();

        // These target lists must exist for the merges below, which otherwise return 0 and add
        // nothing.
        if (cloud.InvoiceTemplates == null) cloud.InvoiceTemplates = new List<InvoiceTemplate>();
        if (cloud.PassCardTemplates == null) cloud.PassCardTemplates = new List<PassCardTemplate>();
        if (cloud.Leistungen == null) cloud.Leistungen = new List<PraxismanagerV2.Core.Models.LeistungItem>();
        if (cloud.PatientTags == null) cloud.PatientTags = new List<TagItem>();
        if (cloud.CommissionPartners == null) cloud.CommissionPartners = new List<PartnerItem>();

        // The deleted Ids are passed again so that a local template carrying a tombstoned Id is
        // skipped. keepLocalLicense decides whether edited local content replaces differing cloud
        // content.
        MergeDocumentTemplates(local.DocumentTemplates, cloud.DocumentTemplates, preferSourceContent: keepLocalLicense, apply: true, deletedTemplateIds: mergedDeletedIds);
        MergeListsCount(local.InvoiceTemplates, cloud.InvoiceTemplates, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);
        MergeListsCount(local.PassCardTemplates, cloud.PassCardTemplates, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);
        // Services match only when both name and Ziffer agree after trimming, so the same name
        // with a different Ziffer is appended as a separate entry.
        MergeListsCount(local.Leistungen, cloud.Leistungen, (a, b) => string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(a.Ziffer?.Trim(), b.Ziffer?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);
        // Tags match on trimmed name alone and ignore any Id.
        MergeListsCount(local.PatientTags, cloud.PatientTags, (a, b) => string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);
        MergeListsCount(local.CommissionPartners, cloud.CommissionPartners, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply: true);

        // ORPHAN CLEANUP
        if (cloud.Praxis.OnlineBooking?.WeeklySchedule != null && cloud.Praxis.OnlineBooking.WeeklySchedule.Count > 7)
        {
            // When more than seven entries are stored, only the last seven survive; with ten
            // entries, the fourth through tenth are kept. The list is cleared and refilled rather
            // than replaced, so OnlineBooking keeps the same list instance.
            var latestSchedule = cloud.Praxis.OnlineBooking.WeeklySchedule.TakeLast(7).ToList();
            cloud.Praxis.OnlineBooking.WeeklySchedule.Clear();
            foreach (var day in latestSchedule)
            {
                cloud.Praxis.OnlineBooking.WeeklySchedule.Add(day);
            }
        }

        // Final scrub in case cloud snapshot itself contained a foreign-user path.
        if (SafeFile.IsForeignUserProfilePath(cloud.Praxis.BackupFolderPath))
            cloud.Praxis.BackupFolderPath = string.Empty;

        // The returned object is the cloud argument itself, mutated in place, so callers holding
        // that reference already see the merged state.
        return cloud;
    }

    /// <summary>
    /// Vergleicht lokale Snapshots gegen die vorliegenden Remote-Einstellungen (z.B. für den Assistenten). 
    /// Gibt zurück: (neue Templates, fehlende Integrationen/Tags/Partner, Stammdaten-Unterschiede, ob apply)
    /// </summary>
    public static (int newTemplates, int newIntegrations, int stammdatenDiffs, bool applyMade) CompareAndMergeLocalSnapshots(
        IEnumerable<AppSettingsModel> localSnapshots, AppSettingsModel target, bool apply)
    {
        // Null inputs yield an all-zero result without touching anything. Otherwise every missing
        // target collection is created first, which mutates target even when apply is false.
        if (target == null || localSnapshots == null) return (0, 0, 0, false);

        target.Praxis ??= new PracticeSettingsModel();
        target.DocumentTemplates ??= new List<DocumentTemplateItem>();
        target.InvoiceTemplates ??= new List<InvoiceTemplate>();
        target.PassCardTemplates ??= new List<PassCardTemplate>();
        target.Leistungen ??= new List<LeistungItem>();
        target.PatientTags ??= new List<TagItem>();
        target.CommissionPartners ??= new List<PartnerItem>();

        int totalTemplates = 0;
        int totalIntegrations = 0;
        int totalStammdaten = 0;
        bool applied = false;

        // isFirstValidPraxis becomes true at the first qualifying snapshot, so practice master
        // data is compared against at most one snapshot.
        bool isFirstValidPraxis = false;

        // Snapshots are processed in enumeration order. With apply true, items appended from an
        // earlier snapshot are already in the target when later snapshots are checked, so a shared
        // item counts once. With apply false nothing is added, so an item found in three snapshots
        // but not in the target counts three times.
        foreach (var snap in localSnapshots)
        {
            if (snap == null) continue;

            // 1. Merge Templates
            int t = MergeDocumentTemplates(snap.DocumentTemplates, target.DocumentTemplates, preferSourceContent: true, apply: apply);
            // applied turns true only when something was counted and apply is set, so a dry run
            // always reports false.
            if (t > 0) { totalTemplates += t; if (apply) applied = true; }

            // Other list types
            int t1 = MergeListsCount(snap.InvoiceTemplates, target.InvoiceTemplates, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply);
            int t2 = MergeListsCount(snap.PassCardTemplates, target.PassCardTemplates, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply);
            int t3 = MergeListsCount(snap.Leistungen, target.Leistungen, (a, b) => string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(a.Ziffer?.Trim(), b.Ziffer?.Trim(), StringComparison.OrdinalIgnoreCase), apply);
            int t4 = MergeListsCount(snap.PatientTags, target.PatientTags, (a, b) => string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply);
            int t5 = MergeListsCount(snap.CommissionPartners, target.CommissionPartners, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply);

            // Additions of locations, extra profiles and price profiles are added to the
            // integrations total, not to the stammdatenDiffs total.
            int stStamm = 0;
            if (snap.Praxis != null)
            {
                // WICHTIG: ZusatzProfile, Locations und PriceProfiles
                // mergen, bevor wir sie zählen
                target.Praxis.ZusatzProfile ??= new List<StammdatenProfil>();
                target.Praxis.Locations ??= new List<PracticeLocation>();
                target.Praxis.PriceProfiles ??= new List<PriceProfileModel>();

                stStamm += MergeListsCount(snap.Praxis.Locations, target.Praxis.Locations, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply);
                stStamm += MergeListsCount(snap.Praxis.ZusatzProfile, target.Praxis.ZusatzProfile, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.PraxisName?.Trim(), b.PraxisName?.Trim(), StringComparison.OrdinalIgnoreCase), apply);
                stStamm += MergeListsCount(snap.Praxis.PriceProfiles, target.Praxis.PriceProfiles, (a, b) => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase), apply);
            }

            int count = t1 + t2 + t3 + t4 + t5 + stStamm;
            if (count > 0) { totalIntegrations += count; if (apply) applied = true; }

            // Praxis settings compare (only if from local standalone and not yet evaluated)
            if (!isFirstValidPraxis && snap.Praxis != null && !snap.Praxis.UseCloudDatabase && snap.HasCompletedOnboarding)
            {
                // Only a snapshot that completed onboarding and does not use the cloud database
                // qualifies. Its practice fields overwrite differing target values because
                // onlyIfDestinationDefault is false. A later qualifying snapshot is ignored even
                // when this one produced zero differences.
                isFirstValidPraxis = true;
                int pDiffs = CompareAndApplyPracticeSettings(snap.Praxis, target.Praxis, apply, onlyIfDestinationDefault: false);
                if (pDiffs > 0) { totalStammdaten += pDiffs; if (apply) applied = true; }
            }
        }

        return (totalTemplates, totalIntegrations, totalStammdaten, applied);
    }

    /// <summary>
    /// Vergleicht Vorlagen nach ID oder Namen, fügt fehlende hinzu und synchronisiert optional veränderte Inhalte.
    /// </summary>
    public static int MergeDocumentTemplates(List<DocumentTemplateItem>? source, List<DocumentTemplateItem>? target, bool preferSourceContent, bool apply, ISet<string>? deletedTemplateIds = null)
    {
        // An empty or missing source, or a null target, gives 0 and changes nothing.
        if (source == null || source.Count == 0 || target == null) return 0;
        int count = 0;

        foreach (var src in source)
        {
            // Entries with neither title nor content carry nothing to merge and are skipped.
            if (src == null || (string.IsNullOrWhiteSpace(src.Title) && string.IsNullOrWhiteSpace(src.Content))) continue;

            // Only entries with an Id can be excluded by the deleted set, and the Id is trimmed to
            // match how Merge builds that set.
            if (!string.IsNullOrWhiteSpace(src.Id) && deletedTemplateIds != null && deletedTemplateIds.Contains(src.Id.Trim()))
                continue;

            // Zuerst nach UUID abgleichen, dann nach Name (case-insensitive)
            var match = target.FirstOrDefault(t =>
                (!string.IsNullOrWhiteSpace(src.Id) && string.Equals(t.Id, src.Id, StringComparison.OrdinalIgnoreCase)) ||
                (string.Equals(t.Title?.Trim(), src.Title?.Trim(), StringComparison.OrdinalIgnoreCase)));

            // The first target wins if its Id equals the source Id, which is tested only when the
            // source has an Id. Otherwise a target wins if its trimmed title equals the source
            // title case-insensitively, and two null titles also count as equal.
            if (match == null)
            {
                count++;
                if (apply)
                {
                    // New templates are added as fresh objects holding only Id, title, content and
                    // the signature flag, with a new GUID when the source has no Id. Unlike
                    // MergeListsCount, the source instance is not shared.
                    target.Add(new DocumentTemplateItem
                    {
                        Id = string.IsNullOrWhiteSpace(src.Id) ? Guid.NewGuid().ToString() : src.Id,
                        Title = src.Title,
                        Content = src.Content,
                        RequiresSignature = src.RequiresSignature
                    });
                }
            }
            else
            {
                // Vorlage existiert.
                if (!string.Equals((match.Content ?? string.Empty).Trim(), (src.Content ?? string.Empty).Trim(), StringComparison.Ordinal))
                {
                    // Differing content, compared trimmed and case-sensitively, is replaced only
                    // by edited source text. That happens always when preferSourceContent is set,
                    // and otherwise only when the target still holds unedited text. A target
                    // holding the sample contract is replaced by a custom source contract even
                    // with preferSourceContent false. Source sample text never replaces anything,
                    // and the match keeps its title and Id.
                    if ((preferSourceContent && !IsUneditedTemplateText(src.Content)) || (IsUneditedTemplateText(match.Content) && !IsUneditedTemplateText(src.Content)))
                    {
                        count++;
                        if (apply)
                        {
                            match.Content = src.Content;
                            match.RequiresSignature = src.RequiresSignature;
                        }
                    }
                }
            }
        }
        // The count is additions plus content replacements, and for a given target state it is the
        // same whether apply is true or false.
        return count;
    }

    private static bool IsUneditedTemplateText(string? content)
    {
        // Blank content counts as unedited, so an empty template can always be overwritten by
        // edited text.
        if (string.IsNullOrWhiteSpace(content)) return true;
        // The fixed notice phrase is matched anywhere, ignoring case. The contract heading with
        // the practice-name placeholder must open the text, matched case-sensitively in both LF
        // and CRLF forms.
        return content.Contains("[WICHTIGER HINWEIS: Bei diesem Dokument handelt es sich um ein unverbindliches MUSTER", StringComparison.OrdinalIgnoreCase) ||
               content.StartsWith("**Behandlungsvertrag**\n\nZwischen\n**[PRAXIS_NAME]**", StringComparison.Ordinal) ||
               content.StartsWith("**Behandlungsvertrag**\r\n\r\nZwischen\r\n**[PRAXIS_NAME]**", StringComparison.Ordinal);
    }

    /// <summary>
    /// Generische Zähl- und Zusammenführungslogik für Integrationen (Tags, Partner, QuickInvoices).
    /// </summary>
    public static int MergeListsCount<T>(List<T>? source, List<T>? target, Func<T, T, bool> isMatch, bool apply)
    {
        if (source == null || source.Count == 0 || target == null) return 0;
        int count = 0;

        // Each non-null source item is checked against the whole target by a linear scan. isMatch
        // receives the target item first and the source item second.
        foreach (var src in source)
        {
            if (src == null) continue;
            bool matchFound = false;
            foreach (var dst in target)
            {
                if (dst != null && isMatch(dst, src)) { matchFound = true; break; }
            }

            if (!matchFound)
            {
                count++;
                // The source instance itself is appended. With apply true it then sits in the
                // target, so a later duplicate in the same source matches it and is not counted
                // again. With apply false, every duplicate counts.
                if (apply) target.Add(src);
            }
        }
        return count;
    }

    private static void ApplyLocalPracticeSettings(PracticeSettingsModel? src, PracticeSettingsModel dst, bool overwriteExisting)
    {
        // overwriteExisting is inverted into onlyIfDestinationDefault, and the returned difference
        // count is discarded.
        CompareAndApplyPracticeSettings(src, dst, apply: true, onlyIfDestinationDefault: !overwriteExisting);
    }

    /// <summary>
    /// Vergleicht Praxis-Stammdaten (Adresse, Bank, PayPal). Gibt Anzahl unterschiedlicher Felder mit nicht-leeren Werten zurück.
    /// </summary>
    private static int CompareAndApplyPracticeSettings(PracticeSettingsModel? src, PracticeSettingsModel dst, bool apply, bool onlyIfDestinationDefault = false)
    {
        if (src == null) return 0;
        int count = 0;
        // A freshly constructed model supplies each field's default, and a source value equal to
        // that default is never copied or counted.
        var def = new PracticeSettingsModel(); // für Vergleichsbasis

        void CheckStr(Func<PracticeSettingsModel, string?> getter, Action<PracticeSettingsModel, string> setter)
        {
            string sVal = (getter(src) ?? string.Empty).Trim();
            string dVal = (getter(dst) ?? string.Empty).Trim();
            string defVal = (getter(def) ?? string.Empty).Trim();

            // Comparison uses trimmed text, so " A " and "A" count as equal, but the setter writes
            // the untrimmed source value. A source that is blank, equals the default or already
            // matches the destination is skipped.
            if (string.IsNullOrWhiteSpace(sVal) || sVal == defVal || sVal == dVal) return;

            if (onlyIfDestinationDefault)
            {
                if (!string.IsNullOrWhiteSpace(dVal) && dVal != defVal) return; // Ziel hat bereits eigene lokale Daten
            }

            count++;
            if (apply) setter(dst, getter(src) ?? string.Empty);
        }

        void CheckBool(Func<PracticeSettingsModel, bool> getter, Action<PracticeSettingsModel, bool> setter)
        {
            var sVal = getter(src);
            var defVal = getter(def);
            var dVal = getter(dst);

            // Booleans ignore onlyIfDestinationDefault: a source value that differs from both the
            // default and the destination overwrites it, even in fill-only mode. A source at the
            // default never resets a destination that has changed the option.
            if (sVal == defVal || sVal == dVal) return;

            count++;
            if (apply) setter(dst, sVal);
        }

        CheckStr(s => s.StandardAnsprache, (p, v) => p.StandardAnsprache = v);
        CheckStr(s => s.PraxisName, (p, v) => p.PraxisName = v);
        CheckStr(s => s.PraxisZusatz, (p, v) => p.PraxisZusatz = v);
        CheckStr(s => s.Inhaber, (p, v) => p.Inhaber = v);
        CheckStr(s => s.Berufsbezeichnung, (p, v) => p.Berufsbezeichnung = v);
        CheckStr(s => s.Strasse, (p, v) => p.Strasse = v);
        CheckStr(s => s.PlzOrt, (p, v) => p.PlzOrt = v);
        CheckStr(s => s.Telefon, (p, v) => p.Telefon = v);
        CheckStr(s => s.Email, (p, v) => p.Email = v);
        CheckStr(s => s.Webseite, (p, v) => p.Webseite = v);

        CheckStr(s => s.Bank, (p, v) => p.Bank = v);
        CheckStr(s => s.Iban, (p, v) => p.Iban = v);
        CheckStr(s => s.Bic, (p, v) => p.Bic = v);
        CheckStr(s => s.PayPalMeName, (p, v) => p.PayPalMeName = v);

        CheckStr(s => s.Steuernummer, (p, v) => p.Steuernummer = v);
        CheckStr(s => s.Finanzamt, (p, v) => p.Finanzamt = v);
        CheckStr(s => s.UmsatzsteuerBefreiung, (p, v) => p.UmsatzsteuerBefreiung = v);

        CheckStr(s => s.Rechnungstext, (p, v) => p.Rechnungstext = v);
        CheckStr(s => s.RechnungstextEinleitung, (p, v) => p.RechnungstextEinleitung = v);
        CheckStr(s => s.RechnungstextUeberweisung, (p, v) => p.RechnungstextUeberweisung = v);
        CheckStr(s => s.RechnungstextBar, (p, v) => p.RechnungstextBar = v);
        CheckStr(s => s.RechnungstextPayPal, (p, v) => p.RechnungstextPayPal = v);
        CheckStr(s => s.RechnungstextEcCard, (p, v) => p.RechnungstextEcCard = v);
        CheckStr(s => s.RechnungstextCreditCard, (p, v) => p.RechnungstextCreditCard = v);

        // Payment terms need a positive, non-default source value. Unlike booleans, they respect
        // fill-only mode and then replace only a destination still at the default.
        if (src.ZahlungszielTage > 0 && src.ZahlungszielTage != def.ZahlungszielTage && src.ZahlungszielTage != dst.ZahlungszielTage)
        {
            if (!onlyIfDestinationDefault || dst.ZahlungszielTage == def.ZahlungszielTage)
            {
                count++;
                if (apply) dst.ZahlungszielTage = src.ZahlungszielTage;
            }
        }

        // This flag also ignores fill-only mode. In Merge it has already been copied from local,
        // so there both sides are equal and nothing is counted.
        if (src.DefaultHideBehandlungsdatum != def.DefaultHideBehandlungsdatum && src.DefaultHideBehandlungsdatum != dst.DefaultHideBehandlungsdatum)
        {
            count++;
            if (apply) dst.DefaultHideBehandlungsdatum = src.DefaultHideBehandlungsdatum;
        }
        
        CheckBool(s => s.PaymentUeberweisungEnabled, (p,v) => p.PaymentUeberweisungEnabled = v);
        CheckBool(s => s.PaymentPayPalEnabled, (p,v) => p.PaymentPayPalEnabled = v);
        CheckBool(s => s.PaymentEcCardEnabled, (p,v) => p.PaymentEcCardEnabled = v);
        CheckBool(s => s.DefaultEncryptEmailAttachments, (p,v) => p.DefaultEncryptEmailAttachments = v);
        CheckBool(s => s.AnonymizeGoogleCalendar, (p,v) => p.AnonymizeGoogleCalendar = v);

        // The result is the number of fields that differ and qualify, whether or not they were
        // written.
        return count; 
    }
}

/*
 * Loads the JSON settings file into the view model's practice object and observable catalog lists,
 * writes them back, and wires each catalog item so edits are saved at once. LoadSettings reads the
 * file, applies legacy migrations and rebuilds every list with change handlers attached. Those
 * handlers call PersistCatalogsToSettings, which re-reads the file, overwrites only the catalog
 * sections and writes it back, also starting a cloud backup and push. PersistSettingsToDisk writes
 * the whole practice profile but keeps newer values written to the file from elsewhere.
 * SaveSettingsAsync calls it three times around slug reservation, cloud push and backup. All of
 * these share _settingsFilePath, Praxis, Settings and the lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Pages;
using Wpf.Ui;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// If the file is missing, the lists keep their current contents and only the refresh steps
    /// after the if block run. An exception anywhere inside is swallowed, so steps already done
    /// stay applied and later ones are skipped.
    /// </summary>
    public void LoadSettings()
    {
        if (File.Exists(_settingsFilePath))
        {
            try
            {
                var json = File.ReadAllText(_settingsFilePath);
                // Matching is case-insensitive, so stored property names that differ only in case
                // still bind.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var loaded = JsonSerializer.Deserialize<AppSettingsModel>(json, options);

                // Deserialize yields null for a JSON null literal; in that case nothing in the
                // view model changes.
                if (loaded is not null)
                {
                    Settings = loaded;
                    if (loaded.Praxis is not null)
                    {
                        Praxis = loaded.Praxis;
                    }

                    // The loading flag is true only while the option is assigned and is reset
                    // right after, so code reading it can tell this assignment came from a load. A
                    // missing practice or minutes value counts as 0.
                    _isLoadingAutoLogoutOption = true;
                    SelectedAutoLogoutOption = FormatAutoLogoutOption(Praxis?.AutoLogoutMinutes ?? 0);
                    AppSession.AutoLogoutMinutes = Praxis?.AutoLogoutMinutes ?? 0;
                    _isLoadingAutoLogoutOption = false;

                    _isLoadingInactivityShieldOption = true;
                    SelectedInactivityShieldOption = FormatInactivityShieldOption(Praxis?.InactivityShieldMinutes ?? 0);
                    App.InactivityShieldMinutes = Praxis?.InactivityShieldMinutes ?? 0;
                    _isLoadingInactivityShieldOption = false;
                    
                    // Online-Booking Legacy Migration

                    if (Praxis?.OnlineBooking?.Services is not null)
                    {
                        // Each service that has no lead time of its own gets the practice-wide
                        // value and is marked as overriding, so later loads skip it. Example:
                        // LeadTimeHours 24 and OverrideLeadTime false become CustomLeadTimeHours
                        // 24 and OverrideLeadTime true.
                        foreach (var svc in Praxis.OnlineBooking.Services)
                        {
                            if (!svc.OverrideLeadTime)
                            {
                                svc.CustomLeadTimeHours = Praxis.OnlineBooking.LeadTimeHours;
                                svc.OverrideLeadTime = true;
                            }
                        }
                    }
                    // ReservedSlug is filled only when it is empty and a non-blank link slug
                    // exists, so a reserved slug that is already set is never replaced here.
                    if (Praxis?.OnlineBooking is not null &&
                        string.IsNullOrEmpty(Praxis.OnlineBooking.ReservedSlug) &&
                        !string.IsNullOrWhiteSpace(Praxis.OnlineBooking.BookingLinkSlug))
                    {
                        // Treat the existing link as the reserved slug
                        Praxis.OnlineBooking.ReservedSlug = Praxis.OnlineBooking.BookingLinkSlug.Trim();
                    }
                    // Handlers are attached before the link and QR are rebuilt from the booking
                    // settings.
                    AttachOnlineBookingHandlers(Praxis?.OnlineBooking);
                    RefreshWebAppLinkAndQr();

                    // Each list is cleared before it is filled, so a repeated load does not
                    // duplicate entries. Handlers are attached before an item is added.
                    LeistungenList.Clear();
                    if (loaded.Leistungen is not null)
                    {
                        foreach (var item in loaded.Leistungen)
                        {
                            AttachLeistungHandlers(item);
                            LeistungenList.Add(item);
                        }
                    }

                    DocumentTemplatesList.Clear();
                    HasUnsavedTemplateChanges = false;
                    // Ohne diesen Filter erschienen gelöschte Vorlagen nach jedem Neustart wieder in der Liste.
                    if (loaded.DocumentTemplates is not null)
                    {
                        // Deleted IDs are compared case-insensitively against the trimmed template
                        // Id, so " ABC " is skipped when "abc" is listed. A template with a blank
                        // Id is never filtered out.
                        var deletedTemplateKeys = new HashSet<string>(
                            loaded.DeletedDocumentTemplateIds ?? [],
                            StringComparer.OrdinalIgnoreCase);
                        foreach (var item in loaded.DocumentTemplates)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Id)
                                && deletedTemplateKeys.Contains(item.Id.Trim()))
                            {
                                continue;
                            }

                            AttachDocumentTemplateHandlers(item);
                            DocumentTemplatesList.Add(item);
                        }
                    }

                    PartnersList.Clear();
                    if (loaded.CommissionPartners is not null)
                    {
                        foreach (var item in loaded.CommissionPartners)
                        {
                            AttachPartnerHandlers(item);
                            PartnersList.Add(item);
                        }
                    }

                    PatientTagsList.Clear();
                    if (loaded.PatientTags is not null)
                    {
                        foreach (var item in loaded.PatientTags) 
                        { 
                            AttachTagHandlers(item);
                            PatientTagsList.Add(item);
                        }
                    }

                    ZusatzProfileList.Clear();
                    if (Praxis.ZusatzProfile is not null)
                    {
                        foreach (var item in Praxis.ZusatzProfile)
                        {
                            AttachZusatzProfilHandlers(item);
                            ZusatzProfileList.Add(item);
                        }
                    }

                    LoadLocationsFromPraxis();

                    PriceProfilesList.Clear();
                    // Default profiles are created only when the property is null; an empty list
                    // stays empty. The defaults live on Praxis and reach the file with the next
                    // save.
                    if (Praxis.PriceProfiles is null)
                    {
                        Praxis.PriceProfiles = new List<PriceProfileModel>
                        {
                            new() { Name = "Beihilfe", Versicherungsart = "Beihilfe" },
                            new() { Name = "PostB (PBeaKK)", Versicherungsart = "PostB (PBeaKK)" }
                        };
                    }

                    foreach (var item in Praxis.PriceProfiles)
                    {
                        AttachPriceProfileHandlers(item);
                        PriceProfilesList.Add(item);
                    }

                    // Each of the four times is normalised on its own, and a blank or unreadable
                    // value falls back to that field's default.
                    if (Praxis.OnlineBooking?.WeeklySchedule is not null)
                    {
                        foreach (var day in Praxis.OnlineBooking.WeeklySchedule)
                        {
                            day.StartTime = MigrateTimeValue(day.StartTime, "08:00");
                            day.EndTime = MigrateTimeValue(day.EndTime, "12:00");
                            day.StartTime2 = MigrateTimeValue(day.StartTime2, "13:00");
                            day.EndTime2 = MigrateTimeValue(day.EndTime2, "17:00");
                        }
                    }
                }
            }
            catch
            {
                // Fallbacks bei kaputter Datei
            }
        }

        // These steps run whether or not the file was read successfully.
        UpdateLicenseUI();
        UpdateCloudSupportInfo();

        IsGoogleCalendarConnected = GoogleCalendarService.HasActiveConnectionForCurrentUser();

        // Users load on the UI dispatcher after a 500 ms delay without being awaited, so
        // LoadSettings returns before they arrive. Any error there is swallowed.
        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(500); // Wait for UI to settle
            try { await LoadUsersAsync(); } catch { }
        });

        // The price catalog is rebuilt only when a profile is already selected.
        if (SelectedPriceProfile is not null)
        {
            RefreshSelectedPriceProfileCatalog();
        }

        // These notifications make bindings re-read the role-dependent flags after a load.
        OnPropertyChanged(nameof(IsMasterUser));
        OnPropertyChanged(nameof(IsUltraAndMaster));
        OnPropertyChanged(nameof(IsNonMasterUltraUser));
    }

    /// <summary>
    /// A value of the form H:mm or HH:mm is returned trimmed and unchanged. Anything else is parsed
    /// with the current culture and formatted as 24-hour HH:mm; for example "08:30:00" becomes
    /// "08:30". Blank or unparsable input returns defaultValue.
    /// </summary>
    private static string MigrateTimeValue(string? value, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        var trimmedValue = value.Trim();
        if (Regex.IsMatch(trimmedValue, @"^\d{1,2}:\d{2}$"))
        {
            return trimmedValue;
        }

        if (DateTime.TryParse(value, out var parsed))
        {
            return parsed.ToString("HH:mm");
        }

        return defaultValue;
    }

    /// <summary>Liest aktuelle settings.json, überschreibt live bearbeitbare Felder und schreibt wieder.</summary>
    private AppSettingsModel PersistSettingsToDisk()
    {
        // The current file is read first, so sections this method does not set survive the write.
        // A missing file becomes "{}" and so an empty model. Malformed JSON throws to the caller.
        var currentJson = File.Exists(_settingsFilePath) ? File.ReadAllText(_settingsFilePath) : "{}";
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var settingsModel = JsonSerializer.Deserialize<AppSettingsModel>(currentJson, options) ?? new AppSettingsModel();

        // Names are trimmed on the live items, so the UI shows the trimmed names as well.
        foreach (var item in LeistungenList)
        {
            item.Name = item.Name.Trim();
        }

        RefreshBookingContractSnapshots();

        // Fresh lists are copied from the observable collections, so the practice object stops
        // referring to the old lists.
        Praxis.ZusatzProfile = [.. ZusatzProfileList];
        Praxis.PriceProfiles = [.. PriceProfilesList];
        Praxis.Locations = [.. LocationsList];
        // Leistungen are written sorted by name with the default string comparer.
        settingsModel.Leistungen = LeistungenList.OrderBy(x => x.Name).ToList();
        settingsModel.DocumentTemplates = [.. DocumentTemplatesList];
        // MergeDeletedIds receives both the file's list and the in-memory list, so deletions
        // recorded on either side are passed to it.
        settingsModel.DeletedDocumentTemplateIds = MergeDeletedIds(
            settingsModel.DeletedDocumentTemplateIds,
            Settings?.DeletedDocumentTemplateIds);
        settingsModel.CommissionPartners = [.. PartnersList];
        settingsModel.PatientTags = [.. PatientTagsList];
        // When an InvoicesViewModel is registered, it writes its own data into the same model
        // before serialisation.
        if (App.Services?.GetService(typeof(InvoicesViewModel)) is InvoicesViewModel ivm)
            ivm.FlushPassCardTemplatesToSettingsModel(settingsModel);

        // Externe Updates (Online-Check, Lizenz-Ablauf) nicht überschreiben.
        if (settingsModel.Praxis is not null
            && settingsModel.Praxis.LastOnlineCheck > Praxis.LastOnlineCheck)
        {
            // Both values are taken from the file only when its LastOnlineCheck is later than the
            // in-memory one. The expiry date travels with the check that produced it.
            Praxis.LastOnlineCheck = settingsModel.Praxis.LastOnlineCheck;
            Praxis.LicenseExpiresAt = settingsModel.Praxis.LicenseExpiresAt;
        }

        // In sandbox mode the identity and bank fields are overwritten with fixed demo values
        // before writing. Additional profiles are cleared both on Praxis and in the list. This
        // happens after the copy above, so the file ends up with none.
        if (_databaseService.IsSandboxMode)
        {
            Praxis.PraxisName = "Sandbox-Praxis (Testumgebung)";
            Praxis.PraxisZusatz = "Naturheilpraxis";
            Praxis.Inhaber = "Max Mustermann (Sandbox)";
            Praxis.Strasse = "Musterstraße 1";
            Praxis.PlzOrt = "12345 Musterstadt";
            Praxis.Telefon = "01234 / 567890";
            Praxis.Email = "info@sandbox-praxis.de";
            Praxis.Webseite = string.Empty;
            Praxis.Iban = string.Empty;
            Praxis.Bic = string.Empty;
            Praxis.Bank = string.Empty;
            Praxis.Steuernummer = string.Empty;
            Praxis.Finanzamt = string.Empty;
            Praxis.RecoveryEmail = string.Empty;
            Praxis.LogoPath = string.Empty;
            Praxis.ZusatzProfile?.Clear();
            ZusatzProfileList.Clear();
        }

        // Bereits gespeicherte Dokument-Farbkategorien übernehmen.
        if (settingsModel.Praxis?.DocumentColorCategories != null && settingsModel.Praxis.DocumentColorCategories.Count > 0)
        {
            // Only a non-empty stored list replaces the in-memory categories; a missing or empty
            // stored list leaves them as they are.
            Praxis.DocumentColorCategories = settingsModel.Praxis.DocumentColorCategories;
        }

        // The whole in-memory practice replaces the file's practice section, after the merges
        // above.
        settingsModel.Praxis = Praxis;

        var newOptions = new JsonSerializerOptions { WriteIndented = true };
        var newJson = JsonSerializer.Serialize(settingsModel, newOptions);
        SafeFile.WriteAllText(_settingsFilePath, newJson);

        // The written model is returned so callers can push exactly what was saved.
        return settingsModel;
    }

    /// <summary>Einstellungen sofort speichern und im Hintergrund synchronisieren.</summary>
    public void SaveDesignSettingsImmediate()
    {
        // Only the disk write is synchronous. The push and the backup run in the background, and
        // their errors are swallowed. The push needs cloud mode, Ultra, and the Master role or the
        // ManageSettings permission; the backup runs regardless.
        try
        {
            var existingSettings = PersistSettingsToDisk();
            _ = Task.Run(async () =>
            {
                try
                {
                    if (Praxis.UseCloudDatabase && AppSession.IsUltra)
                    {
                        if (AppSession.CurrentUser?.Role == "Master" || AppSession.Permissions.ManageSettings)
                        {
                            await PracticeSyncService.PushAsync(existingSettings);
                        }
                    }
                    if (_databaseService is PraxismanagerV2.Services.DatabaseService dbDesign)
                    {
                        await dbDesign.HealAndBackupSettingsInternalAsync(pushToCloud: false);
                    }
                }
                catch { }
            });
        }
        catch
        {
            // Ignore write errors in emergency save
        }
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Step order: save, reserve a changed slug, align the link to the reserved slug, save
        // again, push, back up, save a third time, then refresh the other view models. The second
        // save captures the slug changes, and the third leaves the file holding the in-memory
        // state after the backup.
        try
        {
            PersistSettingsToDisk();

            // A reservation is attempted only when the link slug is non-blank and differs from the
            // reserved one after trimming and ignoring case. "Praxis-Muster" against
            // "praxis-muster" therefore makes no call.
            if (Praxis.OnlineBooking is not null
                && !string.IsNullOrWhiteSpace(Praxis.OnlineBooking.BookingLinkSlug)
                && !string.Equals(
                    Praxis.OnlineBooking.BookingLinkSlug.Trim(),
                    Praxis.OnlineBooking.ReservedSlug ?? "",
                    StringComparison.OrdinalIgnoreCase))
            {
                await SaveBookingSlugAsync();
            }

            // Whatever ReservedSlug holds after the reservation step wins: a differing link slug
            // is reset to it, and bindings for the practice and the generated link are notified.
            if (Praxis.OnlineBooking is not null &&
                !string.IsNullOrEmpty(Praxis.OnlineBooking.ReservedSlug))
            {
                // Final sync to ensure the practice has the reserved slug
                if (!string.Equals(Praxis.OnlineBooking.BookingLinkSlug?.Trim() ?? "",
                    Praxis.OnlineBooking.ReservedSlug,
                    StringComparison.OrdinalIgnoreCase))
                {
                    Praxis.OnlineBooking.BookingLinkSlug = Praxis.OnlineBooking.ReservedSlug;
                    OnPropertyChanged(nameof(Praxis));
                    OnPropertyChanged(nameof(GeneratedBookingLink));
                }            }

            var settingsModel = PersistSettingsToDisk();

            // =======================================================
            // Praxis-Profil auf den Server pushen
            // =======================================================
            if (Praxis.UseCloudDatabase && AppSession.IsUltra)
            {
                if (AppSession.CurrentUser?.Role == "Master" || AppSession.Permissions.ManageSettings)
                {
                    await PracticeSyncService.PushAsync(settingsModel);
                }
            }

            // =======================================================
            // SAFETY NET: Backup nach Stammdaten-Änderung.
            // =======================================================
            try
            {
                // A backup failure is caught separately, so it neither shows an error nor stops
                // the refresh steps that follow.
                if (_databaseService is PraxismanagerV2.Services.DatabaseService dbSave)
                {
                    await dbSave.HealAndBackupSettingsInternalAsync(pushToCloud: false);
                }
            }
            catch { }
            
            PersistSettingsToDisk();

            // Dependent view models re-read insurance types, the catalog and locations; the
            // invoice catalog refresh is awaited.
            if (App.Services?.GetService(typeof(PatientsViewModel)) is PatientsViewModel patientsVm)
                patientsVm.RefreshVersicherungsartenFromSettings(Praxis);
            if (App.Services?.GetService(typeof(InvoicesViewModel)) is InvoicesViewModel invoicesVm)
                await invoicesVm.RefreshCatalogFromExternalAsync();
            App.Services?.GetService<AppointmentsViewModel>()?.RefreshLocationOptions();

            // The unsaved-templates flag is cleared only on the success path.
            HasUnsavedTemplateChanges = false;

            _snackbarService.Show(
                "Gespeichert",
                "Alle Einstellungen wurden erfolgreich übernommen.",
                Wpf.Ui.Controls.ControlAppearance.Success,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24),
                TimeSpan.FromSeconds(3));

            // The density update runs synchronously on the UI thread through the dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                (System.Windows.Application.Current.MainWindow as MainWindow)?.UpdateUiDensity();
            });
        }
        catch (Exception ex)
        {
            // Any other exception shows its message. Steps finished before it, including disk
            // writes, stay done.
            _snackbarService.Show(
                "Fehler",
                ex.Message,
                Wpf.Ui.Controls.ControlAppearance.Danger,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.DismissCircle24),
                TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// A blank search shows every item. Otherwise an item is shown when its name or Ziffer contains
    /// the text, ignoring case. Objects that are not LeistungItem are hidden while a search is
    /// active.
    /// </summary>
    private bool FilterLeistungen(object obj)
    {
        if (string.IsNullOrWhiteSpace(SearchLeistungText))
        {
            return true;
        }

        if (obj is LeistungItem item)
        {
            return item.Name.Contains(SearchLeistungText, StringComparison.OrdinalIgnoreCase) ||
                    item.Ziffer.Contains(SearchLeistungText, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Unsubscribing first leaves exactly one subscription even when an item is attached again, for
    /// example on a reload. The Attach methods below follow the same pattern.
    /// </summary>
    public void AttachLeistungHandlers(LeistungItem item)
    {
        item.PropertyChanged -= OnCatalogItemPropertyChanged;
        item.PropertyChanged += OnCatalogItemPropertyChanged;
    }

    private void AttachTagHandlers(TagItem item)
    {
        item.PropertyChanged -= OnCatalogItemPropertyChanged;
        item.PropertyChanged += OnCatalogItemPropertyChanged;
    }

    private void AttachPriceProfileHandlers(PriceProfileModel item)
    {
        item.PropertyChanged -= OnCatalogItemPropertyChanged;
        item.PropertyChanged += OnCatalogItemPropertyChanged;
    }

    private void AttachZusatzProfilHandlers(StammdatenProfil item)
    {
        item.PropertyChanged -= OnCatalogItemPropertyChanged;
        item.PropertyChanged += OnCatalogItemPropertyChanged;
    }

    private void AttachDocumentTemplateHandlers(DocumentTemplateItem item)
    {
        item.PropertyChanged -= OnDocumentTemplatePropertyChanged;
        item.PropertyChanged += OnDocumentTemplatePropertyChanged;
    }

    /// <summary>
    /// Every property change on a catalog item rewrites the catalog file. A HideGebueh change on
    /// the selected price profile also rebuilds its service list, and a change to an additional
    /// profile refreshes the location billing profiles.
    /// </summary>
    private void OnCatalogItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is PriceProfileModel priceProfile)
        {
            if (ReferenceEquals(priceProfile, SelectedPriceProfile))
            {
                if (e.PropertyName == nameof(PriceProfileModel.HideGebueh))
                {
                    RebuildSelectedProfileLeistungen(priceProfile);
                }
            }
        }
        if (sender is StammdatenProfil)
        {
            RefreshLocationBillingProfiles();
        }
        PersistCatalogsToSettings();
    }

    /// <summary>
    /// Template edits are saved at once but still raise the unsaved flag, which only a load or
    /// SaveSettingsAsync clears.
    /// </summary>
    private void OnDocumentTemplatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        HasUnsavedTemplateChanges = true;
        PersistCatalogsToSettings();
    }

    [RelayCommand]
    private void AddLeistung()
    {
        // The name starts with a space. PersistSettingsToDisk trims it, while
        // PersistCatalogsToSettings writes it unchanged.
        var newItem = new LeistungItem { Name = " Neue Leistung", Ziffer = "-", Preis = 0.00m, Faktor = 1.0m };
        AttachLeistungHandlers(newItem);
        LeistungenList.Add(newItem);
        LeistungenView.Refresh();
        PersistCatalogsToSettings();
    }

    [RelayCommand]
    private void DeleteLeistung(LeistungItem? item)
    {
        if (item != null)
        {
            // The handler is removed so that changes to the removed item no longer trigger saves.
            item.PropertyChanged -= OnCatalogItemPropertyChanged;
            LeistungenList.Remove(item);
            LeistungenView.Refresh();
            PersistCatalogsToSettings();
        }
    }

    /// <summary>
    /// Partners use their own handler, which leads to the same catalog save.
    /// </summary>
    private void AttachPartnerHandlers(PartnerItem item)
    {
        item.PropertyChanged -= OnPartnerItemPropertyChanged;
        item.PropertyChanged += OnPartnerItemPropertyChanged;
    }

    private void OnPartnerItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        PersistPartnersToSettings();
    }

    private void PersistPartnersToSettings()
    {
        PersistCatalogsToSettings();
    }

    /// <summary>
    /// This is a read-modify-write of the file that sets only the catalog sections and three
    /// practice lists. Other practice fields already in the file are kept, unlike in
    /// PersistSettingsToDisk. All errors are swallowed.
    /// </summary>
    private void PersistCatalogsToSettings()
    {
        try
        {
            var currentJson = File.Exists(_settingsFilePath) ? File.ReadAllText(_settingsFilePath) : "{}";
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var settingsModel = JsonSerializer.Deserialize<AppSettingsModel>(currentJson, options) ?? new AppSettingsModel();

            // Leistungen are replaced unless the in-memory list is empty while the file holds
            // entries. With 40 stored entries and an empty list, the 40 are kept.
            if (LeistungenList.Count > 0 || settingsModel.Leistungen == null || settingsModel.Leistungen.Count == 0)
            {
                settingsModel.Leistungen = LeistungenList.OrderBy(x => x.Name).ToList();
            }

            settingsModel.DocumentTemplates = DocumentTemplatesList.ToList();
            settingsModel.DeletedDocumentTemplateIds = MergeDeletedIds(
                settingsModel.DeletedDocumentTemplateIds,
                Settings?.DeletedDocumentTemplateIds);
            settingsModel.CommissionPartners = PartnersList.ToList();
            settingsModel.PatientTags = PatientTagsList.ToList();
            if (App.Services?.GetService(typeof(InvoicesViewModel)) is InvoicesViewModel ivmPersist)
                ivmPersist.FlushPassCardTemplatesToSettingsModel(settingsModel);
            
            // The practice lists are refreshed from the collections and copied into the file's
            // practice section, which is created if the file has none.
            Praxis.ZusatzProfile = [.. ZusatzProfileList];
            Praxis.PriceProfiles = [.. PriceProfilesList];
            Praxis.Locations = [.. LocationsList];
            settingsModel.Praxis ??= new PracticeSettingsModel();
            settingsModel.Praxis.ZusatzProfile = Praxis.ZusatzProfile;
            settingsModel.Praxis.PriceProfiles = Praxis.PriceProfiles;
            settingsModel.Praxis.Locations = Praxis.Locations;

            // Relaxed escaping keeps characters such as umlauts literal in the file.
            var newOptions = new JsonSerializerOptions { 
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            var newJson = JsonSerializer.Serialize(settingsModel, newOptions);
            SafeFile.WriteAllText(_settingsFilePath, newJson);
            // The cloud backup gets the same JSON text and is not awaited. The push below uses the
            // same role conditions as SaveSettingsAsync and is not awaited either.
            _ = (_databaseService as PraxismanagerV2.Services.DatabaseService)?.UpdateCloudSettingsBackupAsync(newJson);

            if (Praxis.UseCloudDatabase && AppSession.IsUltra
                && (AppSession.CurrentUser?.Role == "Master" || AppSession.Permissions.ManageSettings))
            {
                _ = PracticeSyncService.PushAsync(settingsModel);
            }

            // Dependent view models are refreshed; the invoice catalog refresh is started without
            // awaiting it.
            if (App.Services?.GetService(typeof(PatientsViewModel)) is PatientsViewModel patientsVm)
                patientsVm.RefreshVersicherungsartenFromSettings(Praxis);
            if (App.Services?.GetService(typeof(InvoicesViewModel)) is InvoicesViewModel invoicesVm)
                _ = invoicesVm.RefreshCatalogFromExternalAsync();
        }
        catch
        {
            // Fehler beim Zwischenspeichern des Katalogs ignorieren
        }
    }

    [RelayCommand]
    private void AddPartner()
    {
        // The new partner is selected right away so it can be edited.
        var newItem = new PartnerItem { Name = "Neuer Partner" };
        AttachPartnerHandlers(newItem);
        PartnersList.Add(newItem);
        SelectedPartner = newItem;
        PersistPartnersToSettings();
    }

    [RelayCommand]
    private void DeletePartner(PartnerItem? item)
    {
        if (item != null)
        {
            item.PropertyChanged -= OnPartnerItemPropertyChanged;
            PartnersList.Remove(item);
            // The selection is cleared when the deleted partner was the selected one.
            if (SelectedPartner == item)
            {
                SelectedPartner = null;
            }
            PartnersView.Refresh();
            PersistPartnersToSettings();
        }
    }

    [RelayCommand]
    private void AddPatientTag()
    {
        var newItem = new TagItem { Name = "Neues Tag", ColorHex = "#E8F5E9" };
        AttachTagHandlers(newItem);
        PatientTagsList.Add(newItem);
        PersistCatalogsToSettings();
    }

    [RelayCommand]
    private void DeletePatientTag(TagItem? item)
    {
        if (item != null)
        {
            item.PropertyChanged -= OnCatalogItemPropertyChanged;
            PatientTagsList.Remove(item);
            PersistCatalogsToSettings();
        }
    }

    /// <summary>
    /// The rebuild uses whichever profile is currently selected, which may be null.
    /// </summary>
    public void RefreshSelectedPriceProfileCatalog()
    {
        RebuildSelectedProfileLeistungen(SelectedPriceProfile);
    }

    /// <summary>
    /// A blank code returns 999999 so it sorts last. A comma counts as a decimal point: "1,5" gives
    /// 1.5. If the full parse fails, a leading number is used, so "30a" gives 30. Otherwise the
    /// result is 999998, which sorts unreadable codes just before blank ones.
    /// </summary>
    private static double ParseZifferSortKey(string ziffer)
    {
        if (string.IsNullOrWhiteSpace(ziffer))
        {
            return 999999d;
        }

        var normalized = ziffer.Replace(",", ".");

        if (double.TryParse(normalized, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dotVal))
        {
            return dotVal;
        }

        var match = Regex.Match(normalized, @"^(\d+([.,]\d+)?)");
        if (match.Success && double.TryParse(match.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var prefixVal))
        {
            return prefixVal;
        }

        return 999998d;
    }
}

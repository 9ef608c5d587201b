/*
 * Loads the invoice page's state: the patient list, license flags, billing profiles, invoice and
 * pass-card templates, payment methods, held invoices and the service catalog. Practice settings
 * come from a JSON file in the user's application data folder. RefreshCatalogFromExternalAsync and
 * LoadDataAsync rebuild profiles and templates the same way and keep the user's current template
 * selections by Id. Both end in UpdateLeistungenKatalogAsync, which filters the catalog by profile
 * visibility and the patient's price profile and applies custom prices. The flags _isLoadingDraft
 * and _isReloadingTemplates are held true while these rebuilds run.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Microsoft.EntityFrameworkCore;
using Wpf.Ui;
using Wpf.Ui.Controls;

#nullable disable

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        /// <summary>
        /// Re-reads the settings file, rebuilds license flags, profiles and templates on the UI
        /// dispatcher, then reloads the catalog. Any exception from reading, parsing or rebuilding
        /// is swallowed, and the catalog reload still runs afterwards.
        /// </summary>
        public async Task RefreshCatalogFromExternalAsync()
        {
            try 
            {
                string settingsPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2",
                    AppSession.SettingsFileName);

                // Without a settings file nothing is rebuilt here, and only the catalog reload
                // below runs.
                if (System.IO.File.Exists(settingsPath))
                {
                    // Case-insensitive matching lets JSON property names differ in letter case
                    // from the model's properties.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(System.IO.File.ReadAllText(settingsPath), options);

                    if (settings != null)
                    {
                        // The rebuild of the UI-bound collections runs synchronously on the
                        // application's dispatcher thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // A missing Praxis section falls back to a default model, so the field
                            // reads below never dereference null.
                            var praxis = settings.Praxis ?? new PracticeSettingsModel();
                            // Tier matching is exact and case-sensitive: "PREM", "PREMIUM" and
                            // "ULTRA" count as premium, and only "ULTRA" counts as ultra. For
                            // example, "premium" or null sets neither flag. IsUltraAndMaster is
                            // raised by hand because it depends on these flags.
                            IsPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
                            IsUltra = praxis.LicenseTier == "ULTRA";
                            OnPropertyChanged(nameof(IsUltraAndMaster));

                            // The Id is captured before the list is cleared so the same profile
                            // can be reselected after the rebuild.
                            string prevProfileId = SelectedProfile?.Id;
                            AvailableProfiles.Clear();
                            // The main profile is built from practice-level settings with the
                            // fixed Id "MAIN". Other methods here test that Id to take the tax
                            // mode from practice settings. Its name gains the practice name in
                            // parentheses when one is set.
                            var mainProfile = new StammdatenProfil
                            {
                                Id = "MAIN",
                                ProfilName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({praxis.PraxisName})",
                                InvoicePrefix = "RE",
                                UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(praxis.UmsatzsteuerBefreiung),
                                KatalogSichtbarkeit = string.IsNullOrWhiteSpace(praxis.KatalogSichtbarkeit) ? "Alle" : praxis.KatalogSichtbarkeit
                            };
                            AvailableProfiles.Add(mainProfile);

                            // Extra profiles are offered only on a premium tier with a non-empty
                            // list. Otherwise the selector is hidden and only the main profile
                            // exists.
                            if (IsPremium && praxis.ZusatzProfile != null && praxis.ZusatzProfile.Any())
                            {
                                foreach (var profile in praxis.ZusatzProfile)
                                {
                                    // A profile with a blank tax exemption inherits the
                                    // practice-level value before normalization. The result is
                                    // written back into the deserialized profile object.
                                    profile.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(
                                        string.IsNullOrWhiteSpace(profile.UmsatzsteuerBefreiung)
                                            ? praxis.UmsatzsteuerBefreiung
                                            : profile.UmsatzsteuerBefreiung);
                                    AvailableProfiles.Add(profile);
                                }
                                ShowProfileSelector = true;
                            }
                            else
                            {
                                ShowProfileSelector = false;
                            }

                            // Reselects the earlier profile by Id. If it is gone or none was
                            // selected, it falls back to the first entry, which is always the main
                            // profile.
                            SelectedProfile = AvailableProfiles.FirstOrDefault(p => p.Id == prevProfileId) ?? AvailableProfiles.FirstOrDefault();

                            // Reload editor-facing scope snapshots from the freshly-read settings, but
                            // preserve whatever the user is currently editing (matched by Id) - replacing
                            // the collection would clear SelectedEditTemplate/SelectedEditPassCardTemplate
                            // and close the template editing panel.
                            string prevEditTplId = SelectedEditTemplate?.Id;
                            string prevPassCardTplId = SelectedEditPassCardTemplate?.Id;
                            // The flag stays true while both template collections are cleared and
                            // refilled, and the finally block resets it even if filling throws.
                            _isReloadingTemplates = true;
                            try
                            {
                                InvoiceTemplates.Clear();
                                if (settings.InvoiceTemplates != null)
                                {
                                    // Templates are added sorted by Name; a null list in the file
                                    // leaves the collection empty.
                                    foreach (var tpl in settings.InvoiceTemplates.OrderBy(x => x.Name))
                                        InvoiceTemplates.Add(tpl);
                                }

                                PassCardTemplates.Clear();
                                if (settings.PassCardTemplates != null)
                                {
                                    foreach (var tpl in settings.PassCardTemplates.OrderBy(x => x.Name))
                                        PassCardTemplates.Add(tpl);
                                }
                                // Marked as loaded even when the file contained no pass-card
                                // templates.
                                _hasLoadedPassCardTemplates = true;
                            }
                            finally
                            {
                                _isReloadingTemplates = false;
                            }

                            // The edited template is restored by Id, else the first template is
                            // used. With an empty collection the selection becomes null.
                            SelectedEditTemplate = InvoiceTemplates.FirstOrDefault(x => x.Id == prevEditTplId) ?? InvoiceTemplates.FirstOrDefault();
                            SelectedEditPassCardTemplate = PassCardTemplates.FirstOrDefault(x => x.Id == prevPassCardTplId) ?? PassCardTemplates.FirstOrDefault();
                        });
                    }
                }
            }
            catch { }

            // Runs even after a skipped or failed settings read, so the catalog is filtered with
            // whatever profile and tier are current.
            await UpdateLeistungenKatalogAsync();
        }
        
        /// <summary>
        /// The toolkit generates LoadDataCommand from this method. It reloads patients from the
        /// database, then settings, then held invoices, and finally either starts a new invoice or
        /// adapts the one already selected.
        /// </summary>
        [RelayCommand]
        public async Task LoadDataAsync()
        {
            // The previous flag value is kept so that a nested call during an outer load does not
            // clear the outer load's flag in the finally block.
            bool wasLoading = _isLoadingDraft;
            _isLoadingDraft = true;
            try
            {
            string previouslySelectedId = SelectedPatient?.Id;
            var previousPatient = SelectedPatient;

            // The full patient list is fetched from the database on every load.
            _allPatients = await _databaseService.GetAllPatientsAsync();

            // Preference order is a pending prepared patient, then the selection as it stands
            // after the await, then the selection captured before it.
            var preferred = _pendingPreparedPatient ?? SelectedPatient ?? previousPatient;
            string effectiveSelectedId = preferred?.Id ?? previouslySelectedId;

            // An existing collection is refilled rather than replaced, so bound views keep the
            // same instance. Patients are ordered by surname, then first name.
            if (FilteredPatients == null)
            {
                FilteredPatients = new ObservableCollection<PatientEntity>(
                    _allPatients.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname));
            }
            else
            {
                FilteredPatients.Clear();
                foreach (var p in _allPatients.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname))
                    FilteredPatients.Add(p);
            }

            if (effectiveSelectedId != null)
            {
                // If the Id is not in the fresh list, the preferred object itself is used. The
                // next step appends it to the end so it stays selectable.
                var matched = FilteredPatients.FirstOrDefault(p => p.Id == effectiveSelectedId) ?? preferred;
                
                if (matched != null)
                {
                    if (!FilteredPatients.Any(p => p.Id == matched.Id))
                        FilteredPatients.Add(matched);
                        
                    SelectedPatient = matched;
                    // The search box is set to the selected patient's display name so it shows the
                    // current choice.
                    SearchPatientText = matched.DisplayName;
                    UpdateAnzeigeAnschrift();
                }
            }
            // A pending prepared patient is consumed once and cleared whether or not it was
            // selected.
            _pendingPreparedPatient = null;

            // Praxiseinstellungen für Standard-Anzeige laden
            string settingsPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2",
                AppSession.SettingsFileName);

            // Repeats the refresh path's rebuild directly, without the dispatcher, and also
            // rebuilds payment methods. A parse or rebuild exception is caught silently and stops
            // the rebuild where it occurred.
            if (System.IO.File.Exists(settingsPath))
            {
                try 
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(System.IO.File.ReadAllText(settingsPath), options);
                    
                    if (settings != null)
                    {
                        var praxis = settings.Praxis ?? new PracticeSettingsModel();
                        
                        IsPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
                        IsUltra = praxis.LicenseTier == "ULTRA";
                        OnPropertyChanged(nameof(IsUltraAndMaster));

                        // The profile selection is not restored here; it is set further down only
                        // when an existing invoice is kept.
                        AvailableProfiles.Clear();
                        
                        var mainProfile = new StammdatenProfil
                        {
                            Id = "MAIN",
                            ProfilName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({praxis.PraxisName})",
                            InvoicePrefix = "RE",
                            UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(praxis.UmsatzsteuerBefreiung),
                            KatalogSichtbarkeit = string.IsNullOrWhiteSpace(praxis.KatalogSichtbarkeit) ? "Alle" : praxis.KatalogSichtbarkeit
                        };
                        AvailableProfiles.Add(mainProfile);
                        
                        if (IsPremium && praxis.ZusatzProfile != null && praxis.ZusatzProfile.Any())
                        {
                            foreach (var profile in praxis.ZusatzProfile)
                            {
                                profile.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(
                                    string.IsNullOrWhiteSpace(profile.UmsatzsteuerBefreiung)
                                        ? praxis.UmsatzsteuerBefreiung
                                        : profile.UmsatzsteuerBefreiung);
                                AvailableProfiles.Add(profile);
                            }
                            ShowProfileSelector = true;
                        }
                        else
                        {
                            ShowProfileSelector = false;
                        }

                        // Editor-facing scope snapshots from JSON - but preserve whatever the user is currently
                        // editing (matched by Id) rather than clobbering it and resetting the panel to the first entry
                        string prevEditTplId = SelectedEditTemplate?.Id;
                        string prevPassCardTplId = SelectedEditPassCardTemplate?.Id;
                        _isReloadingTemplates = true;
                        try
                        {
                            InvoiceTemplates.Clear();
                            if (settings.InvoiceTemplates != null)
                            {
                                foreach (var tpl in settings.InvoiceTemplates.OrderBy(x => x.Name))
                                    InvoiceTemplates.Add(tpl);
                            }

                            PassCardTemplates.Clear();
                            if (settings.PassCardTemplates != null)
                            {
                                foreach (var tpl in settings.PassCardTemplates.OrderBy(x => x.Name))
                                    PassCardTemplates.Add(tpl);
                            }
                            _hasLoadedPassCardTemplates = true;
                        }
                        finally
                        {
                            _isReloadingTemplates = false;
                        }

                        SelectedEditTemplate = InvoiceTemplates.FirstOrDefault(x => x.Id == prevEditTplId) ?? InvoiceTemplates.FirstOrDefault();
                        SelectedEditPassCardTemplate = PassCardTemplates.FirstOrDefault(x => x.Id == prevPassCardTplId) ?? PassCardTemplates.FirstOrDefault();
                        
                        // Payment methods follow the enabled practice flags in a fixed order:
                        // Rechnung, PayPal, Kartenzahlung.
                        AvailablePaymentMethods.Clear();
                        if (praxis.PaymentUeberweisungEnabled) AvailablePaymentMethods.Add(new PaymentMethodItem { Name = "Rechnung" });
                        if (praxis.PaymentPayPalEnabled) AvailablePaymentMethods.Add(new PaymentMethodItem { Name = "PayPal" });
                        if (praxis.PaymentEcCardEnabled) AvailablePaymentMethods.Add(new PaymentMethodItem { Name = "Kartenzahlung" });
                        
                        // If no method is enabled, "Rechnung" is offered, so the list is never
                        // empty after a successful read.
                        if (!AvailablePaymentMethods.Any())
                        {
                            AvailablePaymentMethods.Add(new PaymentMethodItem { Name = "Rechnung" });
                        }
                    }
                } 
                catch 
                {
                    // Fallback, falls Deserialisierung fehlschlägt
                }
            }

            // Held invoices are those withheld and not canceled, newest invoice date first. This
            // list is rebuilt whether or not the settings were read.
            var allInvoices = await _databaseService.GetAllInvoicesAsync();
            HeldInvoices.Clear();
            foreach (var inv in allInvoices.Where(i => i.IsZurueckgehalten && !i.IsCanceled).OrderByDescending(i => i.RechnungsDatum))
            {
                HeldInvoices.Add(inv);
            }

            // Only auto-initialize if nothing was loaded/opened from the dashboard
            if (SelectedInvoice == null || string.IsNullOrEmpty(SelectedInvoice.Id) || string.IsNullOrEmpty(SelectedInvoice.RechnungsNummer))
            {
                // An invoice lacking an Id or number gets replaced by a new one. The method then
                // returns early and skips the profile, draft and catalog steps below; the finally
                // block still runs.
                await CreateNewInvoiceInternalAsync();
                return;
            }
            
            // The profile follows the invoice's ProfilId. An unknown or null Id falls back to the
            // main profile.
            SelectedProfile = AvailableProfiles.FirstOrDefault(p => p.Id == SelectedInvoice.ProfilId) ?? AvailableProfiles.FirstOrDefault();

            // Restore hydrated state back to live draft editor if we are resuming a held draft
            if (SelectedInvoice.IsZurueckgehalten || SelectedInvoice.RechnungsNummer == "ENTWURF" || (SelectedInvoice.RechnungsNummer != null && SelectedInvoice.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)))
            {
                // A resumed draft gets today's date. That covers a held invoice or a number equal
                // to "ENTWURF" or starting with it in any case. The ICD search year follows the
                // date, and SelectedInvoice is re-announced because only its inner properties
                // changed.
                SelectedInvoice.RechnungsDatum = DateTime.Today;
                IcdSearch.CurrentInvoiceYear = SelectedInvoice.RechnungsDatum.Year;
                OnPropertyChanged(nameof(SelectedInvoice));
            }

            // Only an unheld draft numbered exactly "ENTWURF" gets its tax mode, hide-date and
            // open-PDF defaults reapplied. For example, "ENTWURF-1" is redated above but skipped
            // here. Tax mode comes from the selected profile unless it is missing or "MAIN", which
            // use the practice setting.
            if (SelectedInvoice.RechnungsNummer == "ENTWURF" && !SelectedInvoice.IsZurueckgehalten)
            {
                var settings = GetPraxisSettings();
                string normalizedProfileTax = SelectedProfile != null && SelectedProfile.Id != "MAIN"
                    ? NormalizeUmsatzsteuerBefreiung(SelectedProfile.UmsatzsteuerBefreiung)
                    : NormalizeUmsatzsteuerBefreiung(settings.UmsatzsteuerBefreiung);
                SelectedInvoice.UmsatzsteuerBefreiung = normalizedProfileTax;
                ApplyVat = IsTaxableMode(normalizedProfileTax);
                OnPropertyChanged(nameof(SelectedTaxMode));
                HideBehandlungsdatum = settings.DefaultHideBehandlungsdatum;
                SelectedInvoice.HideBehandlungsdatum = HideBehandlungsdatum;
                // _suppressOpenPdfSettingSave is true only while this default is being assigned.
                _suppressOpenPdfSettingSave = true;
                OpenPdfAfterSaveInvoice = settings.OpenPdfAfterSaveInvoice;
                _suppressOpenPdfSettingSave = false;
            }

            // The catalog is reloaded last because its filter and prices depend on the profile and
            // patient set above.
            await UpdateLeistungenKatalogAsync();
            }
            finally
            {
                // Only the outermost load resets the flag.
                if (!wasLoading) _isLoadingDraft = false;
            }
        }

        /// <summary>
        /// Rebuilds the four service lists from the local catalog database. Visibility comes from
        /// the selected profile and is forced to "Alle" without a premium tier. The price profile
        /// matched to the selected patient can hide non-custom codes and override prices.
        /// </summary>
        private async Task UpdateLeistungenKatalogAsync()
        {
            try
            {
                string sichtbarkeit = SelectedProfile?.KatalogSichtbarkeit ?? "Alle";
                if (!IsPremium) sichtbarkeit = "Alle"; // Free always gets Alle

                var settings = GetPraxisSettings();
                var activePriceProfile = FindMatchingPriceProfile(settings, SelectedPatient);
                bool hideGebuehByTariff = activePriceProfile?.HideGebueh == true;

                // A new context is created per call and disposed when the method ends. The schema
                // is created if absent and seeded before the query runs.
                using var db = new PraxismanagerV2.Core.Models.GebuehDbContext();
                await db.Database.EnsureCreatedAsync();
                await GoaeCatalogHelper.EnsureSeededAsync(db, false);

                var query = db.GebuehCodes.AsQueryable();

                // Tariff hiding or "Nur Eigene" keeps only custom codes. "Nur GebüH" keeps
                // built-in codes whose Profil is not "GOÄ", and "Nur GOÄ" keeps built-in GOÄ
                // codes. Any other value, including "Alle", applies no filter; comparisons are
                // exact.
                if (hideGebuehByTariff || sichtbarkeit == "Nur Eigene")
                {
                    query = query.Where(c => c.IsCustom);
                }
                else if (sichtbarkeit == "Nur GebüH")
                {
                    query = query.Where(c => !c.IsCustom && c.Profil != "GOÄ");
                }
                else if (sichtbarkeit == "Nur GOÄ")
                {
                    query = query.Where(c => !c.IsCustom && c.Profil == "GOÄ");
                }

                var entities = await query.ToListAsync();
                // Sorting runs in memory after the query. It orders by the number
                // ExtractSortNumber derives from Ziffer, then by Ziffer text, then by service
                // name.
                var sortedLeistungen = entities
                    .OrderBy(l => PraxismanagerV2.Core.Models.GoaeCatalogHelper.ExtractSortNumber(l.Ziffer))
                    .ThenBy(l => l.Ziffer)
                    .ThenBy(l => l.Leistung)
                    .ToList();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    AllLeistungen.Clear();
                    FilteredLeistungenSearch.Clear();
                    FilteredTemplateLeistungenSearch.Clear();
                    FilteredPassCardTemplateLeistungenSearch.Clear();
                    foreach (var leistung in sortedLeistungen)
                    {
                        // The catalog amount is the price unless the active price profile returns
                        // a custom price for this Ziffer and name. The Faktor always comes from
                        // the catalog.
                        decimal effectivePrice = (decimal)leistung.Betrag;
                        if (activePriceProfile != null)
                        {
                            var custom = activePriceProfile.GetCustomPrice(leistung.Ziffer, leistung.Leistung);
                            if (custom.HasValue)
                            {
                                effectivePrice = custom.Value;
                            }
                        }

                        // The same item instance goes into all four lists, so a change to an item
                        // is visible in each of them.
                        var item = new LeistungItem
                        {
                            Ziffer = leistung.Ziffer,
                            Name = leistung.Leistung,
                            Preis = effectivePrice,
                            Faktor = (decimal)leistung.Faktor
                        };
                        AllLeistungen.Add(item);
                        FilteredLeistungenSearch.Add(item);
                        FilteredTemplateLeistungenSearch.Add(item);
                        FilteredPassCardTemplateLeistungenSearch.Add(item);
                    }
                });
            }
            catch (Exception)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Any failure in the query or rebuild ends in a three-second caution snackbar.
                    // Nothing is shown if no snackbar service is set.
                    _snackbarService?.Show("Hinweis", "Leistungskatalog konnte nicht geladen werden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Info24), TimeSpan.FromSeconds(3));
                });
            }
        }

        /// <summary>
        /// Applies a chosen profile to the current invoice. It sets ProfilId and takes the tax
        /// exemption from practice settings for "MAIN" or from the profile otherwise. It then
        /// updates the VAT flag and dependent texts, raises notifications and reloads the catalog.
        /// Exceptions are swallowed, including a null SelectedInvoice.
        /// </summary>
        private async Task UpdateProfileAsync(StammdatenProfil profile)
        {
            try 
            {
                SelectedInvoice.ProfilId = profile.Id;
                if (profile.Id == "MAIN")
                {
                    var settings = GetPraxisSettings();
                    SelectedInvoice.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(settings.UmsatzsteuerBefreiung);
                }
                else
                {
                    SelectedInvoice.UmsatzsteuerBefreiung = NormalizeUmsatzsteuerBefreiung(profile.UmsatzsteuerBefreiung);
                }

                ApplyVat = IsTaxableMode(SelectedInvoice.UmsatzsteuerBefreiung);
                UpdateTaxDependentTexts(SelectedInvoice.UmsatzsteuerBefreiung);
                OnPropertyChanged(nameof(SelectedTaxMode));
                OnPropertyChanged(nameof(SelectedInvoice));
                await UpdateLeistungenKatalogAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears any pending prepared patient so the new invoice does not pick it up, then uses
        /// the same creation routine LoadDataAsync calls.
        /// </summary>
        [RelayCommand]
        public async Task CreateNewInvoiceAsync()
        {
            _pendingPreparedPatient = null;
            await CreateNewInvoiceInternalAsync();
        }

    }
}

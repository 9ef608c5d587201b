/*
 * Handles two kinds of editing: pass card templates and invoice lines. For templates it sets the
 * session count, appends default diagnoses, adds or removes service lines, totals them and writes
 * the templates into the settings JSON file, with an optional cloud push afterwards. For invoices
 * it adds lines from services, adjusting prices through price profiles, appends ICD diagnoses and
 * maps free VAT-status text to fixed labels and rates. While _isReloadingTemplates is set, saving
 * does nothing, so the tour demo template is never persisted. Each template line edit runs in this
 * order: recompute the total, then save.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        /// <summary>
        /// The command parameter is a string. Values that fail to parse, or are below 2, are
        /// ignored and leave the template unchanged.
        /// </summary>
        [RelayCommand]
        private void SetEditPassCardTemplateSessions(string countStr)
        {
            if (SelectedEditPassCardTemplate == null) return;
            if (int.TryParse(countStr, out int count) && count >= 2)
            {
                int oldCount = SelectedEditPassCardTemplate.TotalSessions;
                SelectedEditPassCardTemplate.TotalSessions = count;
                
                // The name is rewritten only when it is blank or still starts with the generated
                // prefix for the old count, so hand-written names survive. For example, 10→12
                // turns "10er-Karte Behandlung" into "12er-Karte Behandlung", while "Rückenpaket"
                // stays as it is.
                if (string.IsNullOrWhiteSpace(SelectedEditPassCardTemplate.Name) || SelectedEditPassCardTemplate.Name.StartsWith($"{oldCount}er-Karte"))
                {
                    SelectedEditPassCardTemplate.Name = $"{count}er-Karte Behandlung";
                }
            }
        }

        /// <summary>
        /// Appends "Code - Description" to the template's default diagnosis, joined with "; ". The
        /// append is skipped when that text already occurs anywhere in the field, compared
        /// case-insensitively.
        /// </summary>
        public void CommitPassCardTemplateDiagnose(Icd10Code icd)
        {
            if (icd == null || SelectedEditPassCardTemplate == null) return;
            
            string appendText = $"{icd.Code} - {icd.Description}";
            if (string.IsNullOrWhiteSpace(SelectedEditPassCardTemplate.DefaultDiagnose))
            {
                SelectedEditPassCardTemplate.DefaultDiagnose = appendText;
            }
            else if (!SelectedEditPassCardTemplate.DefaultDiagnose.Contains(appendText, StringComparison.OrdinalIgnoreCase))
            {
                SelectedEditPassCardTemplate.DefaultDiagnose += $"; {appendText}";
            }

            // The search reset is posted to the UI dispatcher with a 50 ms delay, so it runs after
            // the current call has returned rather than inside it.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(50);
                PassCardTemplateIcdSearch.SearchText = string.Empty;
                PassCardTemplateIcdSearch.SelectedIcd = null;
            });
        }

        /// <summary>
        /// A demo template is added only when the collection is empty. Otherwise the method just
        /// makes sure some template is selected. The reload flag is raised so that saves triggered
        /// by Add or by selection return early. The previous value is restored in finally, so an
        /// outer reload keeps its own flag state.
        /// </summary>
        public void EnsureTourDemoPassCardTemplate()
        {
            if (PassCardTemplates.Count > 0)
            {
                if (SelectedEditPassCardTemplate == null)
                {
                    SelectedEditPassCardTemplate = PassCardTemplates.FirstOrDefault();
                }
                return;
            }
            bool previousReloadState = _isReloadingTemplates;
            _isReloadingTemplates = true;
            try
            {
                var demoTemplate = new PassCardTemplate
                {
                    Id = "TOUR_DEMO_PASSCARD_TPL",
                    Name = "Manuelle Lymphdrainage & Akupunktur (Beispiel)",
                    CardType = "Prepaid",
                    TotalSessions = 10,
                    PrepaidTotalAmount = 850,
                    DefaultDiagnose = "M54.2 - Zervikalneuralgie; I89.0 - Lymphödem",
                    Items = new System.Collections.Generic.List<LeistungItem>
                    {
                        new LeistungItem { Ziffer = "20.1", Name = "Akupunktur zur Schmerztherapie", Faktor = 1.8m, Preis = 45.00m, Menge = 1m },
                        new LeistungItem { Ziffer = "EIGEN", Name = "Manuelle Lymphdrainage (30 Min.)", Faktor = 1.0m, Preis = 40.00m, Menge = 1m }
                    }
                };
                PassCardTemplates.Add(demoTemplate);
                SelectedEditPassCardTemplate = demoTemplate;
            }
            finally
            {
                _isReloadingTemplates = previousReloadState;
            }
        }

        public void RemoveTourDemoPassCardTemplate()
        {
            bool previousReloadState = _isReloadingTemplates;
            _isReloadingTemplates = true;
            try
            {
                // The loop walks backwards so RemoveAt does not shift indices that have not been
                // visited yet. This also removes duplicates of the demo id. The change handler is
                // detached from each demo instance before it leaves the list.
                for (int i = PassCardTemplates.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(PassCardTemplates[i].Id, "TOUR_DEMO_PASSCARD_TPL", StringComparison.OrdinalIgnoreCase))
                    {
                        PassCardTemplates[i].PropertyChanged -= OnSelectedPassCardTemplatePropertyChanged;
                        PassCardTemplates.RemoveAt(i);
                    }
                }
                // Selection falls back to the first remaining template, or to null when none is
                // left.
                if (SelectedEditPassCardTemplate != null && string.Equals(SelectedEditPassCardTemplate.Id, "TOUR_DEMO_PASSCARD_TPL", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedEditPassCardTemplate = PassCardTemplates.FirstOrDefault();
                }
            }
            finally
            {
                _isReloadingTemplates = previousReloadState;
            }
        }
        /// <summary>
        /// Copies the templates into a settings object supplied by the caller instead of writing
        /// the file. It does nothing for null, or before _hasLoadedPassCardTemplates has been set
        /// by a save, so a collection that was never loaded is not written over the target's
        /// templates.
        /// </summary>
        public void FlushPassCardTemplatesToSettingsModel(AppSettingsModel? targetSettings)
        {
            if (targetSettings == null || !_hasLoadedPassCardTemplates) return;
            CommitFocusedTextBoxBinding();
            if (SelectedEditPassCardTemplate != null && !string.Equals(SelectedEditPassCardTemplate.Id, "TOUR_DEMO_PASSCARD_TPL", StringComparison.OrdinalIgnoreCase))
            {
                SyncCurrentPassCardTemplateItemsToModel(SelectedEditPassCardTemplate);
            }
            // The demo template is filtered out by id, case-insensitively. A new list is assigned
            // rather than the live collection.
            targetSettings.PassCardTemplates = PassCardTemplates.Where(t => !string.Equals(t.Id, "TOUR_DEMO_PASSCARD_TPL", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Does a read-modify-write of the settings file. Only PassCardTemplates is replaced; every
        /// other setting is written back as it was read. The method returns at once while templates
        /// are being reloaded or the demo is being managed. After the first real save, later
        /// flushes are allowed.
        /// </summary>
        public void SavePassCardTemplatesToSettings()
        {
            if (_isReloadingTemplates) return;
            CommitFocusedTextBoxBinding();
            _hasLoadedPassCardTemplates = true;

            if (SelectedEditPassCardTemplate != null && !string.Equals(SelectedEditPassCardTemplate.Id, "TOUR_DEMO_PASSCARD_TPL", StringComparison.OrdinalIgnoreCase))
            {
                SyncCurrentPassCardTemplateItemsToModel(SelectedEditPassCardTemplate);
            }

            // Same location as GetPraxisSettings: the PraxismanagerV2 folder under the roaming
            // application-data directory.
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string settingsFilePath = Path.Combine(appDataPath, AppSession.SettingsFileName);

            AppSettingsModel? settingsSnapshot = null;
            string? jsonSnapshot = null;

            // Without an existing settings file nothing is written, so templates are persisted
            // only once that file exists. Read, parse and write errors are swallowed by the outer
            // catch.
            if (File.Exists(settingsFilePath))
            {
                try
                {
                    var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    string json = File.ReadAllText(settingsFilePath);
                    
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, options);
                    if (settings != null)
                    {
                        settings.PassCardTemplates = PassCardTemplates.Where(t => !string.Equals(t.Id, "TOUR_DEMO_PASSCARD_TPL", StringComparison.OrdinalIgnoreCase)).ToList();
                        
                        var writeOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                        string outJson = System.Text.Json.JsonSerializer.Serialize(settings, writeOptions);

                        SafeFile.WriteAllText(settingsFilePath, outJson);

                        // Only when Praxis.UseCloudDatabase is set is the backup pushed. It runs
                        // as a fire-and-forget thread-pool task that receives the exact object and
                        // JSON just written. Any failure in the backup or the push is discarded.
                        if (settings.Praxis != null && settings.Praxis.UseCloudDatabase)
                        {
                            settingsSnapshot = settings;
                            jsonSnapshot = outJson;
                            _ = Task.Run(async () => 
                            {
                                try 
                                {
                                    if (_databaseService != null)
                                    {
                                        await _databaseService.UpdateCloudSettingsBackupAsync(jsonSnapshot);
                                    }
                                    await PracticeSyncService.PushAsync(settingsSnapshot);
                                }
                                catch { }
                            });
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Rebuilds the dropdown, and the free-text pseudo entry is always first. Blank input lists
        /// every service in source order. Otherwise the input is split on spaces, and every term
        /// must occur in Name or Ziffer. Ranking then uses the whole input: Ziffer prefix first,
        /// then Name prefix, then Name containing it. Ties keep AllLeistungen order, because LINQ
        /// ordering is stable.
        /// </summary>
        private void PopulateFilteredPassCardTemplateLeistungen(string value)
        {
            FilteredPassCardTemplateLeistungenSearch.Clear();
            
            var freeTextItem = new LeistungItem { Ziffer = "KARTE", Name = "➕ Freitext / Manuelle Position", Preis = 0m, Faktor = 1.0m };
            FilteredPassCardTemplateLeistungenSearch.Add(freeTextItem);

            if (string.IsNullOrWhiteSpace(value))
            {
                foreach (var leistung in AllLeistungen) FilteredPassCardTemplateLeistungenSearch.Add(leistung);
            }
            else
            {
                // For example, "lymph 30" matches "Manuelle Lymphdrainage (30 Min.)" because both
                // terms occur in the name. The whole phrase does not occur there, so that item
                // ranks below items that contain "lymph 30" literally. An item whose Name and
                // Ziffer are both null never matches.
                var searchTerms = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var filtered = AllLeistungen
                    .Where(l => searchTerms.All(term => (l.Name?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || l.Ziffer?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)))
                    .OrderByDescending(l => l.Ziffer?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true)
                    .ThenByDescending(l => l.Name?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true)
                    .ThenByDescending(l => l.Name?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                foreach (var leistung in filtered) FilteredPassCardTemplateLeistungenSearch.Add(leistung);
            }
        }

        /// <summary>
        /// The list is refilled from the current search text before the popup opens, so it matches
        /// what is typed.
        /// </summary>
        public void OpenPassCardTemplateLeistungDropdown()
        {
            PopulateFilteredPassCardTemplateLeistungen(PassCardTemplateLeistungSearchText);
            IsPassCardTemplateLeistungPopupOpen = true;
        }

        /// <summary>
        /// The free-text pseudo entry is recognised by its display name. It becomes a "KARTE" line
        /// priced 0, with the template name or "Behandlung" as its text. Other services copy
        /// Ziffer, name, factor and price with quantity 1. Listeners are attached before the line
        /// joins the list, so later edits recompute and save. The total is calculated before
        /// saving.
        /// </summary>
        public void CommitPassCardTemplateLeistung(LeistungItem leistung)
        {
            if (leistung != null)
            {
                InvoiceItemEntity newItem;
                if (leistung.Name == "➕ Freitext / Manuelle Position")
                {
                    newItem = new InvoiceItemEntity { Ziffer = "KARTE", LeistungText = SelectedEditPassCardTemplate?.Name ?? "Behandlung", Menge = 1, Faktor = 1.0m, Einzelpreis = 0m };
                }
                else
                {
                    newItem = new InvoiceItemEntity { Ziffer = leistung.Ziffer, LeistungText = leistung.Name, Menge = 1, Faktor = leistung.Faktor, Einzelpreis = leistung.Preis };
                }
                
                AttachPassCardTemplateItemListeners(newItem);
                CurrentPassCardTemplateItems.Add(newItem);
                CalculatePassCardTemplateTotal();
                SavePassCardTemplatesToSettings();

                // As with the other dropdowns, closing and clearing are deferred by 50 ms through
                // the dispatcher.
                _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(50);
                    PassCardTemplateLeistungSearchText = string.Empty;
                    IsPassCardTemplateLeistungPopupOpen = false;
                });
            }
        }

        /// <summary>
        /// After removal the total is recomputed and the templates are saved, the same order used
        /// when a line is added.
        /// </summary>
        [RelayCommand]
        private void RemovePassCardTemplateItem(InvoiceItemEntity item)
        {
            if (item != null)
            {
                CurrentPassCardTemplateItems.Remove(item);
                CalculatePassCardTemplateTotal();
                SavePassCardTemplatesToSettings();
            }
        }

        /// <summary>
        /// Only changes to quantity, unit price, factor, Ziffer or text react. Each such change
        /// recomputes the total, refreshes the selected template's summary and rewrites the whole
        /// settings file.
        /// </summary>
        private void AttachPassCardTemplateItemListeners(InvoiceItemEntity item)
        {
            item.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(InvoiceItemEntity.Menge) || 
                    e.PropertyName == nameof(InvoiceItemEntity.Einzelpreis) || 
                    e.PropertyName == nameof(InvoiceItemEntity.Faktor) || 
                    e.PropertyName == nameof(InvoiceItemEntity.Ziffer) ||
                    e.PropertyName == nameof(InvoiceItemEntity.LeistungText))
                {
                    CalculatePassCardTemplateTotal();
                    if (SelectedEditPassCardTemplate != null)
                    {
                        SelectedEditPassCardTemplate.NotifySummaryChanged();
                    }
                    SavePassCardTemplatesToSettings();
                }
            };
        }

        /// <summary>
        /// Lines whose Ziffer is exactly " ", "  " or "TERMIN" add nothing. A factor of 0 is
        /// treated as 1, and each line is rounded to cents, half away from zero, before summing.
        /// Example: 1 × 45.00 × 1.8 = 81.00, plus 1 × 40.00 × 1.0 = 40.00, gives 121.00. Likewise 3
        /// × 0.335 = 1.005 becomes 1.01.
        /// </summary>
        public void CalculatePassCardTemplateTotal()
        {
            decimal total = 0m;
            foreach (var item in CurrentPassCardTemplateItems)
            {
                if (item.Ziffer != " " && item.Ziffer != "  " && item.Ziffer != "TERMIN")
                {
                    decimal roundedBase = Math.Round(item.Menge * item.Einzelpreis * (item.Faktor == 0 ? 1m : item.Faktor), 2, MidpointRounding.AwayFromZero);
                    total += roundedBase;
                }
            }
            
            PassCardTemplateTotal = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The free-text entry adds a blank line with quantity 1 and factor 1.0. Any real service
        /// goes through AddLeistungToInvoice, which applies patient price profiles.
        /// </summary>
        public void CommitLeistung(LeistungItem leistung)
        {
            if (leistung != null)
            {
                if (leistung.Name == "➕ Freitext / Manuelle Position")
                {
                    var item = new InvoiceItemEntity 
                    { 
                        Ziffer = "", 
                        LeistungText = "", 
                        Menge = 1, 
                        Faktor = 1.0m, 
                        Einzelpreis = 0m 
                    };
                    AttachItemListeners(item);
                    CurrentInvoiceItems.Add(item);
                    CalculateTotal();
                }
                else
                {
                    AddLeistungToInvoice(leistung);
                }

                // The search, the selection and the popup are reset after a 50 ms dispatcher
                // delay.
                _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(50);
                    SelectedLeistungSearch = null;
                    LeistungSearchText = string.Empty;
                    IsLeistungPopupOpen = false;
                });
            }
        }

        /// <summary>Preisprofil zuerst über die Versicherungsart, sonst über den Namen suchen.</summary>
        private static PriceProfileModel? FindMatchingPriceByString(List<PriceProfileModel> profiles, string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            // Both sides are trimmed and compared case-insensitively. The whole list is scanned
            // for a Versicherungsart match before any Name match is tried.
            var trimmed = key.Trim();
            return profiles.FirstOrDefault(p => string.Equals(p.Versicherungsart?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                ?? profiles.FirstOrDefault(p => string.Equals(p.Name?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null without profiles or without a patient. The fallback chain runs in this
        /// order: the patient's Versicherungsart; then the opposite of "Gesetzlich"/"Selbstzahler";
        /// then VersicherungsStatus; and, when the status is "Gesetzlich" and Insurance is false,
        /// "Selbstzahler". If nothing matches, null is returned.
        /// </summary>
        private static PriceProfileModel? FindMatchingPriceProfile(PracticeSettingsModel praxis, PatientEntity patient)
        {
            if (praxis?.PriceProfiles == null || praxis.PriceProfiles.Count == 0 || patient == null) return null;

            var matched = FindMatchingPriceByString(praxis.PriceProfiles, patient.Versicherungsart);
            if (matched != null) return matched;

            // For example, a "Gesetzlich" patient with only a profile whose Versicherungsart is
            // "Selbstzahler" gets that profile, and the reverse holds too.
            if (string.Equals(patient.Versicherungsart?.Trim(), "Gesetzlich", StringComparison.OrdinalIgnoreCase))
            {
                matched = FindMatchingPriceByString(praxis.PriceProfiles, "Selbstzahler");
                if (matched != null) return matched;
            }
            else if (string.Equals(patient.Versicherungsart?.Trim(), "Selbstzahler", StringComparison.OrdinalIgnoreCase))
            {
                matched = FindMatchingPriceByString(praxis.PriceProfiles, "Gesetzlich");
                if (matched != null) return matched;
            }

            if (!string.IsNullOrWhiteSpace(patient.VersicherungsStatus))
            {
                matched = FindMatchingPriceByString(praxis.PriceProfiles, patient.VersicherungsStatus);
                if (matched != null) return matched;

                if (string.Equals(patient.VersicherungsStatus.Trim(), "Gesetzlich", StringComparison.OrdinalIgnoreCase) && !patient.Insurance)
                {
                    matched = FindMatchingPriceByString(praxis.PriceProfiles, "Selbstzahler");
                    if (matched != null) return matched;
                }
            }

            return null;
        }

        /// <summary>
        /// The listeners are attached before the fields are assigned, so whatever
        /// AttachItemListeners subscribes also sees these assignments.
        /// </summary>
        private void AddLeistungToInvoice(LeistungItem leistung)
        {
            var newItem = new InvoiceItemEntity();
            AttachItemListeners(newItem);

            newItem.Ziffer = leistung.Ziffer;
            newItem.LeistungText = leistung.Name;
            newItem.Faktor = leistung.Faktor;
            newItem.Menge = 1;

            // The list price stays unless a patient is selected, a profile matches, and that
            // profile returns a custom price for this Ziffer and name. GetPraxisSettings rereads
            // the settings file on every call.
            decimal preis = leistung.Preis;
            
            if (SelectedPatient != null)
            {
                var praxis = GetPraxisSettings();
                var matchingProfile = FindMatchingPriceProfile(praxis, SelectedPatient);
                if (matchingProfile != null)
                {
                    var customPrice = matchingProfile.GetCustomPrice(leistung.Ziffer, leistung.Name);
                    if (customPrice.HasValue)
                    {
                        preis = customPrice.Value;
                    }
                }
            }

            newItem.Einzelpreis = preis;

            CurrentInvoiceItems.Add(newItem);
            CalculateTotal();
        }

        /// <summary>
        /// Requires a selected invoice, because of the null-forgiving access. Unlike the template
        /// version, the duplicate check here is case-sensitive.
        /// </summary>
        public void CommitDiagnose(Icd10Code icd)
        {
            if (icd == null) return;
            
            string appendText = $"{icd.Code} - {icd.Description}";
            if (string.IsNullOrWhiteSpace(SelectedInvoice!.Diagnose))
            {
                SelectedInvoice.Diagnose = appendText;
            }
            else if (!SelectedInvoice.Diagnose.Contains(appendText))
            {
                SelectedInvoice.Diagnose += $"; {appendText}";
            }
            
            // Raised explicitly so that bindings on the selected invoice reread the diagnosis.
            OnPropertyChanged(nameof(SelectedInvoice));

            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(50);
                IcdSearch.SearchText = string.Empty;
                IcdSearch.SelectedIcd = null;
            });
        }

        /// <summary>
        /// Exemption markers are checked first, so text that names a § 19 or § 4 exemption is
        /// non-taxable even if it also mentions a rate. "Keine" counts as taxable, matching the
        /// label "Keine Befreiung". Blank or unrecognised text returns false.
        /// </summary>
        public static bool IsTaxableMode(string? ust)
        {
            if (string.IsNullOrWhiteSpace(ust)) return false;
            if (ust.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase)
                || ust.Contains("§ 19", StringComparison.OrdinalIgnoreCase)
                || ust.Contains("§19", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (ust.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase)
                || ust.Contains("4 Nr. 14", StringComparison.OrdinalIgnoreCase)
                || ust.Contains("§ 4", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return ust.Contains("Keine", StringComparison.OrdinalIgnoreCase)
                   || ust.Contains("Regelbesteuerung", StringComparison.OrdinalIgnoreCase)
                   || ust.Contains("19%", StringComparison.OrdinalIgnoreCase)
                   || ust.Contains("19 %", StringComparison.OrdinalIgnoreCase)
                   || ust.Contains("7%", StringComparison.OrdinalIgnoreCase)
                   || ust.Contains("7 %", StringComparison.OrdinalIgnoreCase)
                   || ust.Contains("Ermäßigt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-taxable input gives 0. Any 7% or "Ermäßigt" marker gives 0.07; every other taxable
        /// text gives 0.19. For example, "Keine Befreiung" → 0.19 and "Ermäßigt (7% MwSt.)" → 0.07.
        /// </summary>
        public static decimal ResolveTaxRate(string? ust)
        {
            if (!IsTaxableMode(ust)) return 0m;
            if (!string.IsNullOrWhiteSpace(ust))
            {
                if (ust.Contains("7%", StringComparison.OrdinalIgnoreCase) 
                    || ust.Contains("7 %", StringComparison.OrdinalIgnoreCase)
                    || ust.Contains("Ermäßigt", StringComparison.OrdinalIgnoreCase))
                {
                    return 0.07m;
                }
            }
            return 0.19m;
        }

        /// <summary>
        /// Maps free text onto fixed labels, checking in the same order as IsTaxableMode, and blank
        /// input maps to the Heilpraktiker label. Every label this method produces maps to itself
        /// when normalised again. For example, "Regelbesteuerung 19%" → "Keine Befreiung" → "Keine
        /// Befreiung". Unrecognised text is only trimmed.
        /// </summary>
        private static string NormalizeUmsatzsteuerBefreiung(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Heilpraktiker (§ 4 Nr. 14 UStG)";
            }
            if (value.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("§ 19", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("§19", StringComparison.OrdinalIgnoreCase))
            {
                return "Kleinunternehmer (§ 19 UStG)";
            }
            if (value.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("4 Nr. 14", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("§ 4", StringComparison.OrdinalIgnoreCase))
            {
                return "Heilpraktiker (§ 4 Nr. 14 UStG)";
            }
            if (value.Contains("7%", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("7 %", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("Ermäßigt", StringComparison.OrdinalIgnoreCase))
            {
                return value.Contains("Ermäßigt", StringComparison.OrdinalIgnoreCase) ? value.Trim() : "Ermäßigt (7% MwSt.)";
            }
            if (value.Contains("Keine Befreiung", StringComparison.OrdinalIgnoreCase))
            {
                return value.Trim();
            }
            if (value.Contains("Regelbesteuerung", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("19%", StringComparison.OrdinalIgnoreCase) 
                || value.Contains("19 %", StringComparison.OrdinalIgnoreCase))
            {
                return "Keine Befreiung";
            }
            return value.Trim();
        }

        /// <summary>
        /// The getter normalises the stored value, so with no invoice, or a blank field, it shows
        /// the Heilpraktiker label.
        /// </summary>
        public string SelectedTaxMode
        {
            get => NormalizeUmsatzsteuerBefreiung(SelectedInvoice?.UmsatzsteuerBefreiung);
            set
            {
                string normalized = NormalizeUmsatzsteuerBefreiung(value);
                if (SelectedInvoice != null)
                {
                    SelectedInvoice.UmsatzsteuerBefreiung = normalized;
                }
                
                bool taxable = IsTaxableMode(normalized);
                // When ApplyVat already has the right value, CalculateTotal is called directly so
                // the totals still refresh.
                if (ApplyVat != taxable)
                {
                    ApplyVat = taxable;
                }
                else
                {
                    CalculateTotal();
                }
                
                UpdateTaxDependentTexts(normalized);
                OnPropertyChanged(nameof(SelectedTaxMode));
            }
        }

        /// <summary>
        /// Reads the settings file again on every call. A missing file, invalid JSON or a null
        /// Praxis section all yield a new default PracticeSettingsModel, so the result is never
        /// null.
        /// </summary>
        private PracticeSettingsModel GetPraxisSettings()
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string settingsFilePath = Path.Combine(appDataPath, AppSession.SettingsFileName);

            if (File.Exists(settingsFilePath))
            {
                try
                {
                    string json = File.ReadAllText(settingsFilePath);
                    var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, options);
                    return settings?.Praxis ?? new PracticeSettingsModel();
                }
                catch { }
            }
            return new PracticeSettingsModel();
        }
    }
}

/*
 * Manages two kinds of reusable billing templates on the invoices page: service chains
 * (InvoiceTemplate), which are copied into or from the current invoice, and stamp-card templates
 * (PassCardTemplate). Every edit is saved by reading the settings JSON from the application-data
 * folder, replacing the template list and writing the file back. For chains,
 * SaveTemplatesToSettings first copies the editor rows in CurrentTemplateItems into the selected
 * template. When the practice uses the cloud database, it also starts a background upload.
 * EnsurePassCardCatalogLoadedAsync reloads stamp-card templates and licence flags from the same
 * file, and _isReloadingTemplates blocks chain saves while that reload runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        [RelayCommand]
        private void SaveAsTemplate()
        {
            // Non-premium users get only a snackbar, and nothing is created or saved.
            if (!IsPremium) { _snackbarService.Show("Premium-Upgrade", "Das Speichern von Leistungsketten ist ein Feature der Premium-Version.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4)); return; }
            // Drops the TERMIN and ADD_BUTTON placeholder rows and blank rows. A row is kept if it
            // has a Ziffer, a text or a non-zero price, so a row with only a price of 12.50 stays
            // and an empty row with price 0 is dropped.
            var validItems = CurrentInvoiceItems.Where(i => i.Ziffer != "TERMIN" && i.Ziffer != "ADD_BUTTON" && (!string.IsNullOrWhiteSpace(i.Ziffer) || !string.IsNullOrWhiteSpace(i.LeistungText) || i.Einzelpreis != 0)).ToList();
            if (!validItems.Any()) { _snackbarService.Show("Fehler", "Es sind keine abrechenbaren Leistungen in der Rechnung vorhanden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3)); return; }
            // The default name carries the current day and month so that several saved chains can
            // be told apart; it can be renamed later.
            var template = new InvoiceTemplate { Name = $"Neue Kette ({DateTime.Now:dd.MM.})" };
            // Each row becomes a new LeistungItem, with LeistungText mapped to Name and
            // Einzelpreis to Preis, so the template does not share objects with the invoice rows.
            foreach (var item in validItems) template.Items.Add(new LeistungItem { Ziffer = item.Ziffer, Name = item.LeistungText, Menge = item.Menge, Faktor = item.Faktor, Preis = item.Einzelpreis });
            InvoiceTemplates.Add(template);
            // The save also overwrites the selected edit template's items from
            // CurrentTemplateItems, not just the list that was added to.
            SaveTemplatesToSettings();
            _snackbarService.Show("Gespeichert", "Aktuelle Rechnung als neue Kette hinterlegt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Save24), TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Only Name and IsGlobal changes trigger a file write; other template properties changing
        /// here are ignored. DeleteEditTemplate detaches this handler from removed templates.
        /// </summary>
        private void OnSelectedTemplatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InvoiceTemplate.Name) || e.PropertyName == nameof(InvoiceTemplate.IsGlobal))
            {
                SaveTemplatesToSettings();
            }
        }

        [RelayCommand]
        private void AddNewTemplate()
        {
            var newTemplate = new InvoiceTemplate { Name = "Neue Kette" };
            InvoiceTemplates.Add(newTemplate);
            // SaveTemplatesToSettings copies CurrentTemplateItems into whatever template is
            // selected when it runs, so the selection is changed before saving.
            SelectedEditTemplate = newTemplate;
            SaveTemplatesToSettings();
        }

        [RelayCommand]
        private void DeleteEditTemplate(InvoiceTemplate t)
        {
            if (t != null)
            {
                // Detaching first stops a removed template from causing further saves through the
                // property handler.
                t.PropertyChanged -= OnSelectedTemplatePropertyChanged;
                InvoiceTemplates.Remove(t);
                // If the deleted template was being edited, the selection moves to the first
                // remaining one, or to null when the list is empty; a null selection makes the
                // save skip the item copy.
                if (SelectedEditTemplate == t) SelectedEditTemplate = InvoiceTemplates.FirstOrDefault();
                SaveTemplatesToSettings();
            }
        }

        [RelayCommand]
        private void DuplicateEditTemplate(InvoiceTemplate t)
        {
            if (t != null)
            {
                // Only Name and Items are carried over, with items copied one by one; other
                // properties such as IsGlobal keep their defaults. The suffix is always " (1)", so
                // duplicating twice gives two templates with the same name.
                var copy = new InvoiceTemplate
                {
                    Name = t.Name + " (1)",
                    Items = t.Items.Select(i => new LeistungItem
                    {
                        Ziffer = i.Ziffer,
                        Name = i.Name,
                        Preis = i.Preis,
                        Faktor = i.Faktor,
                        Menge = i.Menge
                    }).ToList()
                };
                InvoiceTemplates.Add(copy);
                SelectedEditTemplate = copy;
                SaveTemplatesToSettings();
            }
        }

        [RelayCommand]
        private void ShareTemplate(InvoiceTemplate? template = null)
        {
            // In die Datei zurückschreiben, ggf. Cloud-Settings-Backup anstoßen
            // (Favoriten, Namen, bearbeitete Positionen) — sonst sähe ein anderes
            // Empfänger-Gerät den alten Stand.
            SaveTemplatesToSettings();

            // An explicit argument wins; otherwise the template open in the editor is preselected,
            // which may be null.
            var preselect = template ?? SelectedEditTemplate;
            // The check runs after the save above, so even an aborted share has written pending
            // edits.
            if (!InvoiceTemplates.Any())
            {
                _snackbarService.Show("Hinweis", "Es sind noch keine Leistungsketten zum Teilen vorhanden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Info24), TimeSpan.FromSeconds(3));
                return;
            }

            // The dialog receives the whole chain collection in "chain" mode plus the
            // preselection; the two trailing arguments are passed as null.
            var window = new PraxismanagerV2.Views.Windows.CatalogShareWindow("chain", InvoiceTemplates, preselect, null, null);
            // Success is reported only if the dialog was confirmed and at least one chain was
            // actually sent.
            if (window.ShowDialog() == true && window.SentCount > 0)
                _snackbarService.Show("Geteilt", $"Leistungskette(n) wurden an {window.RecipientSummary} gesendet (erscheint in der Glocke).",
                    ControlAppearance.Success, new SymbolIcon(SymbolRegular.Send24), TimeSpan.FromSeconds(4));
        }

        [RelayCommand]
        private void ApplyEditTemplate()
        {
            // The rows come from the editor list CurrentTemplateItems, not from
            // SelectedEditTemplate.Items, so unsaved editor rows are inserted as shown.
            if (SelectedEditTemplate == null || !CurrentTemplateItems.Any()) return;

            foreach (var item in CurrentTemplateItems)
            {
                // New entities are created for each row, so the invoice and the template editor
                // never share row objects.
                var newInvoiceItem = new InvoiceItemEntity();
                AttachItemListeners(newInvoiceItem);
                newInvoiceItem.Ziffer = item.Ziffer;
                newInvoiceItem.LeistungText = item.LeistungText;
                newInvoiceItem.Faktor = item.Faktor;
                newInvoiceItem.Menge = item.Menge;
                newInvoiceItem.Einzelpreis = item.Einzelpreis;
                CurrentInvoiceItems.Add(newInvoiceItem);
            }

            // The invoice total is recalculated once after all rows have been appended.
            CalculateTotal();
            _snackbarService.Show("Kette eingefügt", $"Die Kette '{SelectedEditTemplate.Name}' wurde der Rechnung hinzugefügt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
            CloseTemplateOverlay();
        }

        /// <summary>
        /// Read-modify-write of the settings file. Everything else in the file is kept as it was
        /// deserialized, and only InvoiceTemplates is replaced.
        /// </summary>
        private void SaveTemplatesToSettings()
        {
            // Set while EnsurePassCardCatalogLoadedAsync clears and refills the stamp-card list,
            // so change events raised then do not write half-loaded state.
            if (_isReloadingTemplates) return;

            if (SelectedEditTemplate != null)
            {
                // Replaces the selected template's item list with fresh copies of the editor rows.
                // This is the only place editor edits reach the model.
                SelectedEditTemplate.Items = CurrentTemplateItems.Select(i => new LeistungItem
                {
                    Ziffer = i.Ziffer,
                    Name = i.LeistungText,
                    Menge = i.Menge,
                    Faktor = i.Faktor,
                    Preis = i.Einzelpreis
                }).ToList();
            }

            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2",
                AppSession.SettingsFileName);

            // If the settings file does not exist yet, nothing is written and the changes stay in
            // memory only.
            if (File.Exists(settingsPath))
            {
                try
                {
                    var readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    string json = File.ReadAllText(settingsPath);
                    AppSettingsModel? settings = JsonSerializer.Deserialize<AppSettingsModel>(json, readOptions);

                    if (settings != null)
                    {
                        // Stores a snapshot list, so later changes to the observable collection do
                        // not affect the object being serialized.
                        settings.InvoiceTemplates = InvoiceTemplates.ToList();

                        var writeOptions = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            WriteIndented = true,
                            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                        };
                        string updatedJson = JsonSerializer.Serialize(settings, writeOptions);
                        SafeFile.WriteAllText(settingsPath, updatedJson);

                        // Cloud-Backup der Einstellungen (inkl. Favoriten) im Hintergrund
                        if (settings.Praxis != null && settings.Praxis.UseCloudDatabase)
                        {
                            // Local copies are captured so the background task works on this exact
                            // state, even if another save runs in the meantime.
                            var settingsSnapshot = settings;
                            var jsonSnapshot = updatedJson;
                            // Fire-and-forget: the settings backup, the chain upload and the
                            // practice sync run in that order. Any exception in them is swallowed,
                            // so a failed upload is silent and the local file stays written.
                            Task.Run(async () =>
                            {
                                try
                                {
                                    if (_databaseService != null)
                                        await _databaseService.UpdateCloudSettingsBackupAsync(jsonSnapshot);
                                    
                                    // Leistungsketten / Favoriten auch in der Cloud ablegen
                                    await PraxismanagerV2.Helpers.CatalogShareService.PushUserInvoiceTemplatesAsync(settingsSnapshot.InvoiceTemplates);

                                    // Praxisdaten ebenfalls synchronisieren
                                    await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(settingsSnapshot);
                                }
                                catch { }
                            });
                        }
                    }
                }
                catch
                {
                    // Read, parse and write errors are only logged to the debug output; the user
                    // gets no message.
                    System.Diagnostics.Debug.WriteLine("Fehler beim Speichern der Favoriten in AppSettingsModel.");
                }
            }
        }

        /// <summary>
        /// Called when an entry is picked in the template search popup. The entry becomes a new
        /// editor row with Menge 1, and the chain is saved right away.
        /// </summary>
        public void CommitTemplateLeistung(LeistungItem leistung)
        {
            if (leistung == null) return;

            InvoiceItemEntity newItem;
            // This label is the popup's free-text entry. It yields a blank row with factor 1 and
            // price 0 instead of catalog values.
            if (leistung.Name == "➕ Freitext / Manuelle Position")
            {
                newItem = new InvoiceItemEntity
                {
                    Ziffer = "",
                    LeistungText = "",
                    Menge = 1m,
                    Faktor = 1.0m,
                    Einzelpreis = 0m
                };
            }
            else
            {
                newItem = new InvoiceItemEntity
                {
                    Ziffer = leistung.Ziffer,
                    LeistungText = leistung.Name,
                    Menge = 1m,
                    Faktor = leistung.Faktor,
                    Einzelpreis = leistung.Preis
                };
            }

            // Listeners are attached before the row is added, so later edits to it update the
            // total and persist.
            AttachTemplateItemListeners(newItem);
            CurrentTemplateItems.Add(newItem);
            CalculateTemplateTotal();

            SaveTemplatesToSettings();

            // Clearing the search text and closing the popup waits 50 ms on the UI dispatcher; the
            // method returns before this happens.
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(50);
                TemplateLeistungSearchText = string.Empty;
                IsTemplateLeistungPopupOpen = false;
            });
        }

        [RelayCommand]
        private void RemoveTemplateItem(InvoiceItemEntity item)
        {
            if (item != null)
            {
                CurrentTemplateItems.Remove(item);
                CalculateTemplateTotal();
                SaveTemplatesToSettings();
            }
        }

        /// <summary>
        /// The handler is an anonymous lambda, so it cannot be detached; it lives as long as the
        /// row object.
        /// </summary>
        private void AttachTemplateItemListeners(InvoiceItemEntity item)
        {
            item.PropertyChanged += (s, e) =>
            {
                // Each change to one of these five fields recomputes the total and rewrites the
                // whole settings file.
                if (e.PropertyName == nameof(InvoiceItemEntity.Menge) ||
                    e.PropertyName == nameof(InvoiceItemEntity.Einzelpreis) ||
                    e.PropertyName == nameof(InvoiceItemEntity.Faktor) ||
                    e.PropertyName == nameof(InvoiceItemEntity.Ziffer) ||
                    e.PropertyName == nameof(InvoiceItemEntity.LeistungText))
                {
                    CalculateTemplateTotal();
                    SaveTemplatesToSettings();
                }
            };
        }

        /// <summary>
        /// Each row is rounded to cents before summing, and the sum is rounded again. Example:
        /// Menge 1, Einzelpreis 10.125, Faktor 0 counts as factor 1, and AwayFromZero gives 10.13
        /// where banker's rounding would give 10.12.
        /// </summary>
        public void CalculateTemplateTotal()
        {
            decimal total = 0;
            foreach (var item in CurrentTemplateItems)
            {
                // Rows whose Ziffer is one space, two spaces or TERMIN are treated as appointment
                // markers and add nothing.
                bool isTermin = item.Ziffer == " " || item.Ziffer == "  " || item.Ziffer == "TERMIN";
                if (!isTermin)
                {
                    // A factor of 0 counts as 1, so a row with an unset factor still contributes
                    // Menge × price.
                    decimal effectiveFaktor = item.Faktor == 0 ? 1m : item.Faktor;
                    total += Math.Round(item.Menge * item.Einzelpreis * effectiveFaktor, 2, MidpointRounding.AwayFromZero);
                }
            }
            TemplateTotal = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Pushes the text of the focused TextBox into its bound property. Otherwise a value still
        /// being typed would be missing from the save that follows. It does nothing off the UI
        /// thread, and any exception is ignored.
        /// </summary>
        private static void CommitFocusedTextBoxBinding()
        {
            try
            {
                if (!(Application.Current?.Dispatcher?.CheckAccess() ?? false))
                    return;

                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox textBox)
                {
                    var expression = textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                    expression?.UpdateSource();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reloads licence flags and stamp-card templates from the settings file, then refreshes
        /// the service catalog for the popup.
        /// </summary>
        public async Task EnsurePassCardCatalogLoadedAsync()
        {
            CommitFocusedTextBoxBinding();

            // Pending edits are saved first; without this, reloading from disk would discard them.
            if (_hasLoadedPassCardTemplates && SelectedEditPassCardTemplate != null)
            {
                SavePassCardTemplatesToSettings();
            }

            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2",
                AppSession.SettingsFileName);

            if (File.Exists(settingsPath))
            {
                try
                {
                    var readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    string json = File.ReadAllText(settingsPath);
                    AppSettingsModel? settings = JsonSerializer.Deserialize<AppSettingsModel>(json, readOptions);

                    if (settings != null)
                    {
                        var praxis = settings.Praxis ?? new PracticeSettingsModel();
                        // PREM, PREMIUM and ULTRA all unlock premium; only ULTRA sets IsUltra. A
                        // missing Praxis section counts as neither.
                        IsPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
                        IsUltra = praxis.LicenseTier == "ULTRA";
                        OnPropertyChanged(nameof(IsUltraAndMaster));

                        // Auswahl über das Neuladen hinweg beibehalten.
                        string? prevSelectedId = SelectedEditPassCardTemplate?.Id;
                        bool changed = false;

                        // Blocks SaveTemplatesToSettings while the collection is empty or partly
                        // filled; the finally block resets the flag even if loading throws.
                        _isReloadingTemplates = true;
                        try
                        {
                            PassCardTemplates.Clear();
                            if (settings.PassCardTemplates != null)
                            {
                                // Templates are shown sorted by name, whatever their order in the
                                // file.
                                foreach (var pt in settings.PassCardTemplates.OrderBy(x => x.Name))
                                {
                                    // Eindeutige Erkennung des alten fehlerhaften Seedings (Menge = TotalSessions bei LumpSum)
                                    if (pt.TotalSessions > 1 && pt.PrepaidTotalAmount > 0 && pt.Items != null && pt.Items.Count > 0)
                                    {
                                        // A template counts as mis-seeded only if it has more than
                                        // one session, a positive prepaid amount, and every item
                                        // quantity equals the session count. Example: 10 sessions,
                                        // 450 prepaid, all items Menge 10 becomes Menge 1 with
                                        // prepaid 0. A template built by SaveAsPassCardTemplate
                                        // from rows that all have Menge equal to the session count
                                        // matches too.
                                        bool allMatchSessions = pt.Items.All(i => i.Menge == (decimal)pt.TotalSessions);
                                        if (allMatchSessions)
                                        {
                                            foreach (var i in pt.Items)
                                            {
                                                i.Menge = 1m;
                                            }
                                            pt.PrepaidTotalAmount = 0m;
                                            changed = true;
                                        }
                                    }

                                    PassCardTemplates.Add(pt);
                                }
                            }

                            // Set only after a successful parse; a missing or unreadable file
                            // leaves the flag as it was.
                            _hasLoadedPassCardTemplates = true;
                        }
                        finally
                        {
                            _isReloadingTemplates = false;
                        }

                        // The selection is restored by Id across the reload; if that template is
                        // gone, the first one, or null, is selected.
                        SelectedEditPassCardTemplate = PassCardTemplates.FirstOrDefault(x => x.Id == prevSelectedId)
                                                      ?? PassCardTemplates.FirstOrDefault();

                        // Repaired templates are written back only when the repair changed
                        // something.
                        if (changed)
                        {
                            SavePassCardTemplatesToSettings();
                        }
                    }
                }
                catch { }
            }

            // Lazy update of Leistungen for the popup
            await UpdateLeistungenKatalogAsync();
        }

        [RelayCommand]
        private void OpenPassCardTemplateOverlay()
        {
            // Non-premium users get only a snackbar; the overlay stays hidden.
            if (!IsPremium)
            {
                _snackbarService.Show("Premium-Upgrade", "Das Erstellen und Verwalten von 5er-/10er-Karten-Vorlagen ist ein Feature der Premium-Version.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4));
                return;
            }
            IsPassCardTemplateOverlayVisible = true;
            if (SelectedEditPassCardTemplate == null)
            {
                SelectedEditPassCardTemplate = PassCardTemplates.FirstOrDefault();
            }
            // The total is recalculated on each opening, so it matches the selected template's
            // current rows.
            CalculatePassCardTemplateTotal();
        }

        [RelayCommand]
        private void ClosePassCardTemplateOverlay()
        {
            // Saves before hiding so edits made in the overlay are persisted when it closes.
            SavePassCardTemplatesToSettings();
            IsPassCardTemplateOverlayVisible = false;
        }

        [RelayCommand]
        private void SavePassCardTemplates()
        {
            CommitFocusedTextBoxBinding();
            _hasLoadedPassCardTemplates = true;
            SavePassCardTemplatesToSettings();
            _snackbarService.Show("Gespeichert", "Stempelkarten-Vorlagen wurden gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Save24), TimeSpan.FromSeconds(3));
        }

        [RelayCommand]
        private void SaveAsPassCardTemplate()
        {
            if (!IsPremium) 
            { 
                _snackbarService.Show("Premium-Upgrade", "Stempelkarten-Vorlagen sind ab der Premium-Version verfügbar.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4)); 
                return; 
            }

            // Same row filter as in SaveAsTemplate: placeholders and fully blank rows are
            // excluded.
            var validItems = CurrentInvoiceItems.Where(i => i.Ziffer != "TERMIN" && i.Ziffer != "ADD_BUTTON" && (!string.IsNullOrWhiteSpace(i.Ziffer) || !string.IsNullOrWhiteSpace(i.LeistungText) || i.Einzelpreis != 0)).ToList();
            if (!validItems.Any()) 
            { 
                _snackbarService.Show("Fehler", "Es sind keine abrechenbaren Leistungen in der Rechnung vorhanden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3)); 
                return; 
            }

            // A pass-card invoice with at least 2 sessions keeps its count; otherwise 10 is used.
            // For example, a count of 5 stays 5, while a count of 1 or a normal invoice gives 10.
            int sessions = IsPassCardInvoice && PassCardTotalSessions >= 2 ? PassCardTotalSessions : 10;
            // An explicit card title is trimmed and used; otherwise the name is built from the
            // session count plus the current day and month.
            string title = IsPassCardInvoice && !string.IsNullOrWhiteSpace(PassCardTitle) 
                ? PassCardTitle.Trim() 
                : $"{sessions}er-Karte ({DateTime.Now:dd.MM.})";

            // The prepaid amount is the invoice's gross total, and the item quantities are copied
            // unchanged.
            var template = new PassCardTemplate 
            { 
                Name = title, 
                CardType = "Prepaid",
                TotalSessions = sessions,
                PrepaidTotalAmount = TotalBrutto,
                DefaultDiagnose = SelectedInvoice?.Diagnose ?? string.Empty
            };

            foreach (var item in validItems) 
            {
                template.Items.Add(new LeistungItem 
                { 
                    Ziffer = item.Ziffer, 
                    Name = item.LeistungText, 
                    Menge = item.Menge, 
                    Faktor = item.Faktor, 
                    Preis = item.Einzelpreis 
                });
            }

            _hasLoadedPassCardTemplates = true;
            PassCardTemplates.Add(template);
            // Selecting the new template makes it the one the editor and later saves work on.
            SelectedEditPassCardTemplate = template;

            SavePassCardTemplatesToSettings();
            _snackbarService.Show("Vorlage gespeichert", $"„{template.Name}“ wurde als wiederverwendbare Stempelkarten-Vorlage hinterlegt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Save24), TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Any of these six template fields changing triggers a save; changes to items go through
        /// the row listeners instead.
        /// </summary>
        private void OnSelectedPassCardTemplatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PassCardTemplate.Name) ||
                e.PropertyName == nameof(PassCardTemplate.CardType) ||
                e.PropertyName == nameof(PassCardTemplate.TotalSessions) ||
                e.PropertyName == nameof(PassCardTemplate.PrepaidTotalAmount) ||
                e.PropertyName == nameof(PassCardTemplate.DefaultDiagnose) ||
                e.PropertyName == nameof(PassCardTemplate.IsGlobal))
            {
                SavePassCardTemplatesToSettings();
            }
        }

        /// <summary>
        /// Replaces the template's items with copies of the editor rows, then tells bindings that
        /// the template's summary has changed.
        /// </summary>
        private void SyncCurrentPassCardTemplateItemsToModel(PassCardTemplate target)
        {
            target.Items = CurrentPassCardTemplateItems.Select(i => new LeistungItem
            {
                Ziffer = i.Ziffer,
                Name = i.LeistungText,
                Menge = i.Menge,
                Faktor = i.Faktor,
                Preis = i.Einzelpreis
            }).ToList();
            target.NotifySummaryChanged();
        }

        [RelayCommand]
        private void AddManualPassCardTemplateItem()
        {
            CommitFocusedTextBoxBinding();
            _hasLoadedPassCardTemplates = true;

            // If no template is selected, one is created and selected first, so the new row always
            // has a template to belong to.
            if (SelectedEditPassCardTemplate == null)
            {
                AddNewPassCardTemplate();
            }

            // The manual row is marked EIGEN and uses the template's name as its text, or
            // "Behandlung" when the name is missing. Its price starts at 0.
            var newItem = new InvoiceItemEntity
            {
                Ziffer = "EIGEN",
                LeistungText = SelectedEditPassCardTemplate?.Name ?? "Behandlung",
                Menge = 1m,
                Faktor = 1.0m,
                Einzelpreis = 0m
            };
            AttachPassCardTemplateItemListeners(newItem);
            CurrentPassCardTemplateItems.Add(newItem);
            CalculatePassCardTemplateTotal();
            SavePassCardTemplatesToSettings();
        }

        [RelayCommand]
        private void AddNewPassCardTemplate()
        {
            CommitFocusedTextBoxBinding();
            _hasLoadedPassCardTemplates = true;

            var newModel = new PassCardTemplate
            {
                Name = "Neue Kartenvorlage",
                CardType = "Prepaid",
                TotalSessions = 10,
                PrepaidTotalAmount = 0m
            };
            PassCardTemplates.Add(newModel);
            SelectedEditPassCardTemplate = newModel;
            SavePassCardTemplatesToSettings();
        }

        [RelayCommand]
        private void DeletePassCardTemplate(PassCardTemplate t)
        {
            CommitFocusedTextBoxBinding();
            _hasLoadedPassCardTemplates = true;

            // A null argument, such as from a toolbar button, falls back to the template currently
            // being edited.
            var target = t ?? SelectedEditPassCardTemplate;
            if (target != null)
            {
                // Detached before removal so the deleted template can no longer trigger saves.
                target.PropertyChanged -= OnSelectedPassCardTemplatePropertyChanged;
                PassCardTemplates.Remove(target);

                if (SelectedEditPassCardTemplate == target)
                {
                    SelectedEditPassCardTemplate = PassCardTemplates.FirstOrDefault();
                }
                SavePassCardTemplatesToSettings();
            }
        }

        [RelayCommand]
        private void DuplicatePassCardTemplate(PassCardTemplate t)
        {
            CommitFocusedTextBoxBinding();
            _hasLoadedPassCardTemplates = true;

            var source = t ?? SelectedEditPassCardTemplate;
            if (source != null)
            {
                // Editor rows of the selected template may not have reached the model yet, so they
                // are copied back first; otherwise the duplicate would miss unsaved rows.
                if (source == SelectedEditPassCardTemplate)
                {
                    SyncCurrentPassCardTemplateItemsToModel(source);
                }

                // Unlike chain duplication, this copies every listed field, including IsGlobal,
                // and appends " (Kopie)" to the name. Items are copied one by one, so editing the
                // copy leaves the source untouched.
                var copy = new PassCardTemplate
                {
                    Name = source.Name + " (Kopie)",
                    CardType = source.CardType,
                    TotalSessions = source.TotalSessions,
                    PrepaidTotalAmount = source.PrepaidTotalAmount,
                    DefaultDiagnose = source.DefaultDiagnose,
                    IsGlobal = source.IsGlobal,
                    Items = source.Items.Select(i => new LeistungItem
                    {
                        Ziffer = i.Ziffer,
                        Name = i.Name,
                        Preis = i.Preis,
                        Faktor = i.Faktor,
                        Menge = i.Menge
                    }).ToList()
                };
                PassCardTemplates.Add(copy);
                SelectedEditPassCardTemplate = copy;
                SavePassCardTemplatesToSettings();
            }
        }
    }
}

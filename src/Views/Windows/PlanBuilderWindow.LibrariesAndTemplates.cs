/*
 * Loads, edits and saves the plan builder's libraries and plan chains, and rebuilds a plan from
 * the JSON in the current treatment note. LadeBibliotheken fills the medication, tincture, therapy
 * and homework collections and binds a filtered view of each to its grid. LadeBestehendenPlan
 * looks plan items up in those same collections, so links and dosage schemas are only filled in
 * when the libraries were loaded before it. Plan chain editing works on copies in
 * CurrentTemplateItems, which are written back on selection change or save.
 * _isLoadingTemplateSelection suppresses saving while a selection loads, and the two load-failure
 * flags stop saves from overwriting files that failed to load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
namespace PraxismanagerV2.Views.Windows;

public partial class PlanBuilderWindow
{
    /// <summary>
    /// Set when loading the medication library throws; SpeichereBibliotheken then skips saving that
    /// library, while the therapy and homework libraries are still saved.
    /// </summary>
    private bool _medLibLoadFailed;
    /// <summary>
    /// Set when the plan chain XML exists but cannot be read; SpeicherePlanKetten then returns
    /// without writing, for as long as the window stays open.
    /// </summary>
    private bool _planKettenLoadFailed;

    /// <summary>
    /// Reads the settings JSON from the roaming AppData folder on every call, with no caching. A
    /// missing file, a parse error, or a null Praxis section all yield a fresh default
    /// PracticeSettingsModel.
    /// </summary>
    private PracticeSettingsModel GetPraxisSettings()
    {
        string pfad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
        if (File.Exists(pfad))
        {
            try { 
                var settings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(pfad));
                return settings?.Praxis ?? new PracticeSettingsModel();
            } catch { }
        }
        return new PracticeSettingsModel();
    }

    /// <summary>
    /// Compares LicenseTier case-sensitively with three exact codes, so a null, lowercase or other
    /// value counts as not premium. Each call reads the settings file again.
    /// </summary>
    private bool IsPremium()
    {
        var settings = GetPraxisSettings();
        return settings.LicenseTier == "PREM" || settings.LicenseTier == "PREMIUM" || settings.LicenseTier == "ULTRA";
    }

    /// <summary>
    /// Snapshots the trimmed intro and outro before the popup opens, so PopupSettings_Closed can
    /// tell whether the user changed them.
    /// </summary>
    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        _tempIntro = ((TextBox)txtEinleitung).Text.Trim();
        _tempOutro = ((TextBox)txtSchlusstext).Text.Trim();
        popupSettings.IsOpen = true;
    }

    private void PopupSettings_Closed(object sender, EventArgs e)
    {
        if (_isInitializing) return;
        string currentIntro = ((TextBox)txtEinleitung).Text.Trim();
        string currentOutro = ((TextBox)txtSchlusstext).Text.Trim();

        // Asks only if a text changed while the popup was open; reopening and closing without
        // edits never prompts.
        if (currentIntro != _tempIntro || currentOutro != _tempOutro)
        {
            PlanSettingsModel std = LoadPlanSettings();
            // Null defaults count as empty strings, so clearing a text whose default is null
            // counts as matching the default and does not prompt.
            bool isDifferentFromDefault = (currentIntro != (std.StandardEinleitung ?? "")) || (currentOutro != (std.StandardSchluss ?? ""));

            if (isDifferentFromDefault)
            {
                // On Yes, both texts become the new defaults together, even if only one of them
                // was edited.
                if (AppDialog.Show("Möchtest du die geänderten Texte als Standard für alle neuen Therapiepläne speichern?", "Als Standard speichern?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    std.StandardEinleitung = currentIntro;
                    std.StandardSchluss = currentOutro;
                    SavePlanSettings(std);
                }
            }
        }
    }

    /// <summary>
    /// The handler can run while XAML is still being built, before all four grids exist, hence the
    /// null guard. Each grid is visible only while its own radio button is checked.
    /// </summary>
    private void RbBibliothek_Checked(object sender, RoutedEventArgs e)
    {
        if (dgBibliothekMedikamente == null || dgBibliothekTinkturen == null || dgBibliothekTherapie == null || dgBibliothekHausaufgaben == null)
            return;

        ((UIElement)dgBibliothekMedikamente).Visibility = ((ToggleButton)rbMedikamente).IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ((UIElement)dgBibliothekTinkturen).Visibility = ((ToggleButton)rbTinkturen).IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ((UIElement)dgBibliothekTherapie).Visibility = ((ToggleButton)rbTherapie).IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ((UIElement)dgBibliothekHausaufgaben).Visibility = ((ToggleButton)rbOrdnungstherapie).IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        UpdateNewItemButtonText();

        // Falls Editor offen, aktualisiere die Felder direkt
        if (bdrBottomEditor != null && ((UIElement)bdrBottomEditor).Visibility == Visibility.Visible)
        {
            // Reopens the editor cleared for a new item, so it shows the fields of the newly
            // chosen tab.
            OpenBottomEditorForActiveTab(clearForNew: true);
        }

        RefreshActiveLibraryView();
    }

    /// <summary>
    /// Any state other than tinctures, therapy or Ordnungstherapie falls through to the medication
    /// label, including when those buttons are still null.
    /// </summary>
    private void UpdateNewItemButtonText()
    {
        if (txtNewItemBtn == null) return;

        if (rbTinkturen?.IsChecked == true)
            txtNewItemBtn.Text = "Neue eigene Tinktur / Mischung anlegen";
        else if (rbTherapie?.IsChecked == true)
            txtNewItemBtn.Text = "Neuen Therapie-Baustein anlegen";
        else if (rbOrdnungstherapie?.IsChecked == true)
            txtNewItemBtn.Text = "Neue Ordnungstherapie / Empfehlung anlegen";
        else
            txtNewItemBtn.Text = "Neues Präparat / Medikament anlegen";
    }

    /// <summary>
    /// Rebuilds AktuellerPlan from the note's JSON and migrates each item's older field layout in
    /// place. A note with no content gets the default intro and closing texts instead.
    /// </summary>
    private void LadeBestehendenPlan()
    {
        AktuellerPlan.Clear();
        // Reset first, so a note without JSON does not keep the QR setting of a previously loaded
        // plan.
        if (chkQrLinks != null) chkQrLinks.IsChecked = false;
        PlanSettingsModel std = LoadPlanSettings();
        if (_behandlungsNote != null && !string.IsNullOrWhiteSpace(_behandlungsNote.Inhalt))
            {
                try
                {
                    // Property names match case-insensitively, so JSON written with different
                    // casing still binds.
                    JsonSerializerOptions val = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    // Any exception from here on is swallowed by the catch below, and items
                    // already added before it stay in the plan.
                    PlanData planData = JsonSerializer.Deserialize<PlanData>(_behandlungsNote.Inhalt, val);
                    if (planData != null)
                    {
                        ((TextBox)txtTitel).Text = planData.Title;
                        ((TextBox)txtEinleitung).Text = planData.Einleitungstext;
                        if (chkQrLinks != null) chkQrLinks.IsChecked = planData.ShowLinksAsQrCode;
                        // Closing text fallback: Schlusstext, then AffiliateText. If both are
                        // blank, the stored default closing is used, then the practice affiliate
                        // text.
                        if (string.IsNullOrWhiteSpace(planData.Schlusstext) && string.IsNullOrWhiteSpace(planData.AffiliateText))
                        {
                            ((TextBox)txtSchlusstext).Text = !string.IsNullOrWhiteSpace(std.StandardSchluss) ? std.StandardSchluss : GetPraxisSettings().AffiliateText;
                        }
                        else
                        {
                            ((TextBox)txtSchlusstext).Text = !string.IsNullOrWhiteSpace(planData.Schlusstext) ? planData.Schlusstext : planData.AffiliateText;
                        }
                        foreach (PlanItem item in planData.Items)
                        {
                            // Medication items with no dosage but a subtitle carry dosage and PZN
                            // as '|'-separated segments. For example, "PZN: 123 | Dosierung: 2x
                            // täglich" gives Dosierung "2x täglich" and PZN "123".
                            if (item.ItemType == "Medication" && string.IsNullOrWhiteSpace(item.Dosierung) && !string.IsNullOrWhiteSpace(item.Subtitle))
                            {
                                if (item.Subtitle.Contains("Dosierung:"))
                                {
                                    string text = item.Subtitle.Split('|').FirstOrDefault((string x) => x.Contains("Dosierung:"));
                                    if (text != null)
                                    {
                                        item.Dosierung = text.Replace("Dosierung:", "").Trim();
                                    }
                                }
                                if (item.Subtitle.Contains("PZN:"))
                                {
                                    string pznPart = item.Subtitle.Split('|').FirstOrDefault((string x) => x.Contains("PZN:"));
                                    if (pznPart != null)
                                    {
                                        item.PZN = pznPart.Replace("PZN:", "").Trim();
                                    }
                                }
                                // The subtitle is cleared even when it held neither marker, so its
                                // text is dropped.
                                item.Subtitle = "";
                            }
                            // With no category, a title is split at the first " - ": "Phyto -
                            // Baldrian" gives category "Phyto" and title "Baldrian". The limit of
                            // 2 keeps later separators, so "A - B - C" gives "A" and "B - C".
                            if (string.IsNullOrWhiteSpace(item.Kategorie) && item.Title != null && item.Title.Contains(" - "))
                            {
                                string[] array = item.Title.Split(new string[1] { " - " }, 2, StringSplitOptions.None);
                                item.Kategorie = array[0].Trim();
                                item.Title = array[1].Trim();
                            }
                            if (!string.IsNullOrWhiteSpace(item.Title))
                            {
                                // Exact, case-insensitive name matches against the medication
                                // library and the patient's medications. Both results are used
                                // below for links and dosage schemas.
                                RezeptItem matchingMed = _rawMedikamenteBib.FirstOrDefault((RezeptItem m) => !string.IsNullOrWhiteSpace(m.Praeparat) && m.Praeparat.Equals(item.Title, StringComparison.OrdinalIgnoreCase));
                                PatientMedicationEntity matchingPMed = _patientMeds.FirstOrDefault((PatientMedicationEntity m) => !string.IsNullOrWhiteSpace(m.Praeparat) && m.Praeparat.Equals(item.Title, StringComparison.OrdinalIgnoreCase));

                                // The link is filled only when empty. Priority is library
                                // medication, then patient medication, then therapy, then
                                // homework, and the first match with a non-blank link wins.
                                if (string.IsNullOrWhiteSpace(item.Link))
                                {
                                    // The null-conditional calls cover therapy or homework
                                    // collections that LadeBibliotheken has not assigned yet.
                                    TherapieItem matchingTherapie = BibliothekTherapie?.FirstOrDefault((TherapieItem t) => !string.IsNullOrWhiteSpace(t.Praeparat) && t.Praeparat.Equals(item.Title, StringComparison.OrdinalIgnoreCase));
                                    HausaufgabeItem matchingHausaufgabe = BibliothekHausaufgaben?.FirstOrDefault((HausaufgabeItem h) => !string.IsNullOrWhiteSpace(h.Titel) && h.Titel.Equals(item.Title, StringComparison.OrdinalIgnoreCase));

                                    if (matchingMed != null && !string.IsNullOrWhiteSpace(matchingMed.Link)) item.Link = matchingMed.Link;
                                    else if (matchingPMed != null && !string.IsNullOrWhiteSpace(matchingPMed.Link)) item.Link = matchingPMed.Link;
                                    else if (matchingTherapie != null && !string.IsNullOrWhiteSpace(matchingTherapie.Link)) item.Link = matchingTherapie.Link;
                                    else if (matchingHausaufgabe != null && !string.IsNullOrWhiteSpace(matchingHausaufgabe.Link)) item.Link = matchingHausaufgabe.Link;
                                }

                                if (item.ItemType == "Medication" || matchingMed != null || matchingPMed != null)
                                {
                                    string m_dummy, a_dummy, e_dummy, n_dummy;
                                    // Only the morning, midday and evening parts decide whether a
                                    // schema is missing; the night part is ignored in this check.
                                    RezeptItem.TryParseDosierungIntoSchema(item.Dosierung ?? string.Empty, out m_dummy, out a_dummy, out e_dummy, out n_dummy);
                                    if (string.IsNullOrEmpty(m_dummy) && string.IsNullOrEmpty(a_dummy) && string.IsNullOrEmpty(e_dummy))
                                    {
                                        // The patient's own entry takes precedence over the
                                        // library entry. A source is used only if it has a schema
                                        // display or an intake time.
                                        if (matchingPMed != null && (!string.IsNullOrWhiteSpace(matchingPMed.SchemaDisplay) || !string.IsNullOrWhiteSpace(matchingPMed.Einnahmezeitpunkt)))
                                        {
                                            item.Dosierung = RezeptItem.ApplySchemaToDosierung(item.Dosierung, matchingPMed.SchemaMo, matchingPMed.SchemaMi, matchingPMed.SchemaAb, matchingPMed.SchemaNa, matchingPMed.Einheit, matchingPMed.Einnahmezeitpunkt);
                                        }
                                        else if (matchingMed != null && (!string.IsNullOrWhiteSpace(matchingMed.SchemaDisplay) || !string.IsNullOrWhiteSpace(matchingMed.Einnahmezeitpunkt)))
                                        {
                                            item.Dosierung = RezeptItem.ApplySchemaToDosierung(item.Dosierung, matchingMed.SchemaMo, matchingMed.SchemaMi, matchingMed.SchemaAb, matchingMed.SchemaNa, matchingMed.Einheit, matchingMed.Einnahmezeitpunkt);
                                        }
                                    }
                                }
                            }
                            // Every item is added whether or not any migration step applied to it.
                            AktuellerPlan.Add(item);
                        }
                    }
                }
                catch { }
            }
        else
        {
            ((TextBox)txtEinleitung).Text = std.StandardEinleitung;
            ((TextBox)txtSchlusstext).Text = !string.IsNullOrWhiteSpace(std.StandardSchluss) ? std.StandardSchluss : GetPraxisSettings().AffiliateText;
        }
        // Filling the fields here is not a user edit, so the unsaved flag is reset last.
        _hasUnsavedChanges = false;
    }

    /// <summary>
    /// Clears and reloads all four libraries. A fresh view is bound to each grid, and all views
    /// share SearchFilter.
    /// </summary>
    private void LadeBibliotheken()
    {
        BibliothekMedikamente.Clear();
        BibliothekTinkturen.Clear();
        _rawMedikamenteBib.Clear();
        _medLibLoadFailed = false;

        // Builds a set of trimmed, case-insensitive names of patient medications that have a
        // Vermerk. Library items with the same name are flagged HasWarningForPatient.
        var activePatientPraeparateSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _patientMeds.Count; i++)
        {
            var m = _patientMeds[i];
            if (!string.IsNullOrWhiteSpace(m.Praeparat) && !string.IsNullOrWhiteSpace(m.Vermerk))
            {
                activePatientPraeparateSet.Add(m.Praeparat.Trim());
            }
        }

        try
        {
            // Sorted by name. Every item goes into _rawMedikamenteBib, which is the list that gets
            // saved, and its wrapper goes into either the tincture or the medication list.
            var sortedLib = MedicationLibraryService.LoadLibrary().OrderBy(x => x.Praeparat).ToList();
            foreach (RezeptItem item in sortedLib)
            {
                _rawMedikamenteBib.Add(item);
                // The empty-set check skips the lookup entirely when no patient medication has a
                // Vermerk.
                bool hasWarning = activePatientPraeparateSet.Count > 0 && item.Praeparat != null && activePatientPraeparateSet.Contains(item.Praeparat.Trim());
                RezeptItemWrapper wrapper = new RezeptItemWrapper { Item = item, HasWarningForPatient = hasWarning };

                if (item.IsMischung)
                {
                    BibliothekTinkturen.Add(wrapper);
                }
                else
                {
                    BibliothekMedikamente.Add(wrapper);
                }
            }
        }
        catch
        {
            // Items added before the failure stay in the lists; the flag only blocks saving the
            // medication library.
            _medLibLoadFailed = true;
            AppDialog.Show("Die Medikamentenbibliothek konnte nicht geladen werden. Änderungen daran werden nicht gespeichert.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Views are re-obtained after every load so that the grids bind to the views of the
        // current collections.
        _medikamenteView = CollectionViewSource.GetDefaultView(BibliothekMedikamente);
        _medikamenteView.Filter = SearchFilter;
        ((ItemsControl)dgBibliothekMedikamente).ItemsSource = _medikamenteView;

        _tinkturenView = CollectionViewSource.GetDefaultView(BibliothekTinkturen);
        _tinkturenView.Filter = SearchFilter;
        ((ItemsControl)dgBibliothekTinkturen).ItemsSource = _tinkturenView;

        try
        {
            var therapieList = MedicationLibraryService.LoadTherapieLibrary();
            // Therapy items are ordered by category, then name. A load failure leaves an empty
            // collection and shows no dialog.
            BibliothekTherapie = new System.Collections.ObjectModel.ObservableCollection<TherapieItem>(therapieList.OrderBy(x => x.Kategorie).ThenBy(x => x.Praeparat));
        }
        catch
        {
            BibliothekTherapie = new System.Collections.ObjectModel.ObservableCollection<TherapieItem>();
        }

        // BibliothekTherapie is a new instance after each load, so its view must be fetched and
        // rebound here.
        _therapieView = CollectionViewSource.GetDefaultView(BibliothekTherapie);
        _therapieView.Filter = SearchFilter;
        ((ItemsControl)dgBibliothekTherapie).ItemsSource = _therapieView;

        try
        {
            var hausLib = MedicationLibraryService.LoadHausaufgabenLibrary();
            BibliothekHausaufgaben = new System.Collections.ObjectModel.ObservableCollection<HausaufgabeItem>(hausLib.OrderBy(x => x.Titel));
        }
        catch
        {
            BibliothekHausaufgaben = new System.Collections.ObjectModel.ObservableCollection<HausaufgabeItem>();
        }

        _hausaufgabenView = CollectionViewSource.GetDefaultView(BibliothekHausaufgaben);
        _hausaufgabenView.Filter = SearchFilter;
        ((ItemsControl)dgBibliothekHausaufgaben).ItemsSource = _hausaufgabenView;

        UpdateNewItemButtonText();
    }

    /// <summary>
    /// Writes the libraries, then asks PatientsViewModel and MedicationsViewModel to reload if they
    /// are registered. Any exception, including one from a reload, is swallowed.
    /// </summary>
    private void SpeichereBibliotheken()
    {
        try
        {
            // The medication library is skipped after a failed load, but the other two libraries
            // are still written.
            if (!_medLibLoadFailed) MedicationLibraryService.SaveLibrary(_rawMedikamenteBib.ToList(), true, true, true);
            MedicationLibraryService.SaveTherapieLibrary(BibliothekTherapie.ToList(), true, true);
            MedicationLibraryService.SaveHausaufgabenLibrary(BibliothekHausaufgaben.ToList(), true, true);

            (App.Services?.GetService(typeof(PatientsViewModel)) as PatientsViewModel)?.LoadBibliothek();
            if (App.Services?.GetService(typeof(MedicationsViewModel)) is MedicationsViewModel medicationsVm)
            {
                // Called without awaiting, so this method can return before the reload finishes.
                medicationsVm.InitializeAsync();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deserializes the XML list of plan chains and adds them sorted by name. A missing file just
    /// leaves the list empty, without setting the failure flag.
    /// </summary>
    private void LadePlanKetten()
    {
        PlanTemplates.Clear();
        _planKettenLoadFailed = false;
        if (File.Exists(_planKettenXml))
        {
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<PlanTemplate>));
                using var reader = new System.IO.StreamReader(_planKettenXml);
                // A null result from the serializer is treated as an empty list.
                var loaded = (List<PlanTemplate>?)serializer.Deserialize(reader) ?? new List<PlanTemplate>();
                foreach (var tpl in loaded.OrderBy(x => x.Name))
                {
                    PlanTemplates.Add(tpl);
                }
            }
            catch
            {
                _planKettenLoadFailed = true;
                AppDialog.Show("Die Therapieplanketten konnten nicht geladen werden. Änderungen daran werden nicht gespeichert.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Copies the editor's name and items into the selected chain, overwrites the XML file with the
    /// full list, then starts a background cloud upload. It does nothing while a selection is
    /// loading or after a failed load.
    /// </summary>
    private void SpeicherePlanKetten()
    {
        if (_isLoadingTemplateSelection || _planKettenLoadFailed) return;
        try
        {
            // The Contains check keeps edits from being written into a chain that was already
            // removed from the list.
            if (_selectedPlanTemplate != null && PlanTemplates.Contains(_selectedPlanTemplate))
            {
                _selectedPlanTemplate.Name = ((TextBox)txtTemplateName).Text;
                // A new list copy of the editor items, so later edits in CurrentTemplateItems do
                // not reach the stored chain until the next save.
                _selectedPlanTemplate.Items = CurrentTemplateItems.ToList();
            }

            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<PlanTemplate>));
            using (var writer = new System.IO.StreamWriter(_planKettenXml))
            {
                serializer.Serialize(writer, PlanTemplates.ToList());
            }

            // Cloud-Sync
            if (_db != null && !_db.IsSandboxMode && File.Exists(_planKettenXml))
            {
                // The bytes are read on this thread right after writing, so the upload sends
                // exactly what was just saved.
                var xmlBytes = File.ReadAllBytes(_planKettenXml);
                // The upload runs without awaiting, and its failures are swallowed; only the local
                // file write is guaranteed before returning.
                Task.Run(async () =>
                {
                    try
                    {
                        await _db.UploadCloudDocumentAsync("__medlibrary__", "plan_ketten.xml", xmlBytes);
                    }
                    catch { }
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// The premium gate runs first. Selecting the first chain raises SelectionChanged, which loads
    /// its items into the editor.
    /// </summary>
    private void BtnOpenTemplates_Click(object sender, RoutedEventArgs e)
    {
        if (!IsPremium())
        {
            AppDialog.Show("Das Verwalten und Anlegen von Therapieplanketten ist ein Feature der Premium-Version.", "Premium-Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ((UIElement)TemplateOverlay).Visibility = Visibility.Visible;
        if (PlanTemplates.Any())
        {
            ((Selector)lbTemplates).SelectedItem = PlanTemplates.FirstOrDefault();
        }
    }

    private void BtnCloseTemplates_Click(object? sender, RoutedEventArgs? e)
    {
        // Saving on close writes back the pending name and item edits of the selected chain.
        SpeicherePlanKetten();
        ((UIElement)TemplateOverlay).Visibility = Visibility.Collapsed;
    }

    private void BtnSaveAsTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!IsPremium())
        {
            AppDialog.Show("Das Speichern von Therapieplanketten ist ein Feature der Premium-Version.", "Premium-Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!AktuellerPlan.Any())
        {
            AppDialog.Show("Es gibt aktuell keine Bausteine im Plan, die als Kette gespeichert werden könnten.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The default name carries the current day and month, such as "Neue Kette (05.03.)".
        PlanTemplate newTemplate = new PlanTemplate
        {
            Name = $"Neue Kette ({DateTime.Now:dd.MM.})"
        };
        // Each item is copied field by field, so the chain shares no PlanItem instances with the
        // current plan.
        foreach (PlanItem item in AktuellerPlan)
        {
            newTemplate.Items.Add(new PlanItem
            {
                ItemType = item.ItemType,
                Kategorie = item.Kategorie,
                Title = item.Title,
                Subtitle = item.Subtitle,
                Description = item.Description,
                PZN = item.PZN,
                Menge = item.Menge,
                Dosierung = item.Dosierung,
                Link = item.Link
            });
        }
        PlanTemplates.Add(newTemplate);
        SpeicherePlanKetten();
        AppDialog.Show("Aktueller Plan wurde erfolgreich als neue Kette gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnApplyTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no chain is selected or the editor holds no items.
        if (_selectedPlanTemplate == null || !CurrentTemplateItems.Any())
        {
            return;
        }
        // Copies are appended to the current plan, not put in place of it, so applying twice adds
        // the items twice.
        foreach (PlanItem item in CurrentTemplateItems)
        {
            AktuellerPlan.Add(new PlanItem
            {
                ItemType = item.ItemType,
                Kategorie = item.Kategorie,
                Title = item.Title,
                Subtitle = item.Subtitle,
                Description = item.Description,
                PZN = item.PZN,
                Menge = item.Menge,
                Dosierung = item.Dosierung,
                Link = item.Link
            });
        }
        // Also saves any pending edits to the selected chain before the overlay closes.
        SpeicherePlanKetten();
        ((UIElement)TemplateOverlay).Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Commits the previous chain's edits first, then loads copies of the new chain's items. While
    /// loading, the flag suppresses TxtTemplateName_TextChanged and SpeicherePlanKetten, and the
    /// file is written once at the end.
    /// </summary>
    private void LbTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingTemplateSelection) return;
        PlanTemplate oldTemplate = _selectedPlanTemplate;
        if (oldTemplate != null && PlanTemplates.Contains(oldTemplate))
        {
            oldTemplate.Name = ((TextBox)txtTemplateName).Text;
            oldTemplate.Items = CurrentTemplateItems.ToList();
        }

        _isLoadingTemplateSelection = true;
        try
        {
            // A null selection clears the name and hides the edit area instead of loading items.
            _selectedPlanTemplate = ((Selector)lbTemplates).SelectedItem as PlanTemplate;
            CurrentTemplateItems.Clear();
            if (_selectedPlanTemplate != null)
            {
                foreach (PlanItem item in _selectedPlanTemplate.Items)
                {
                    CurrentTemplateItems.Add(new PlanItem
                    {
                        ItemType = item.ItemType,
                        Kategorie = item.Kategorie,
                        Title = item.Title,
                        Subtitle = item.Subtitle,
                        Description = item.Description,
                        PZN = item.PZN,
                        Menge = item.Menge,
                        Dosierung = item.Dosierung,
                        Link = item.Link
                    });
                }
                ((TextBox)txtTemplateName).Text = _selectedPlanTemplate.Name;
                ((UIElement)gridTemplateEdit).Visibility = Visibility.Visible;
            }
            else
            {
                ((TextBox)txtTemplateName).Text = "";
                ((UIElement)gridTemplateEdit).Visibility = Visibility.Hidden;
            }
        }
        finally
        {
            // Cleared in finally so an exception while loading cannot leave saving blocked.
            _isLoadingTemplateSelection = false;
        }

        // Saves only if a still-existing chain was edited before; the first selection alone writes
        // nothing.
        if (oldTemplate != null && PlanTemplates.Contains(oldTemplate))
        {
            SpeicherePlanKetten();
        }
    }

    /// <summary>
    /// Every keystroke renames the chain, refreshes the list so the new name shows, and rewrites
    /// the file.
    /// </summary>
    private void TxtTemplateName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoadingTemplateSelection || _isInitializing) return;
        if (_selectedPlanTemplate != null)
        {
            _selectedPlanTemplate.Name = ((TextBox)txtTemplateName).Text;
            ((CollectionView)((ItemsControl)lbTemplates).Items).Refresh();
            SpeicherePlanKetten();
        }
    }

    private void BtnAddTemplate_Click(object sender, RoutedEventArgs e)
    {
        PlanTemplate newTemplate = new PlanTemplate
        {
            Name = "Neue Kette"
        };
        // Selecting the new chain raises SelectionChanged, which commits the previous chain and
        // loads the empty new one before the save below.
        PlanTemplates.Add(newTemplate);
        ((Selector)lbTemplates).SelectedItem = newTemplate;
        SpeicherePlanKetten();
    }

    /// <summary>
    /// The selection is cleared before removal, so neither SelectionChanged nor SpeicherePlanKetten
    /// treats the removed chain as the one being edited.
    /// </summary>
    private void CtxDeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (((Selector)lbTemplates).SelectedItem is PlanTemplate selected)
        {
            if (_selectedPlanTemplate == selected)
            {
                _selectedPlanTemplate = null;
            }
            PlanTemplates.Remove(selected);
            // When the removal left nothing selected, the first remaining chain is selected so the
            // editor shows it.
            if (PlanTemplates.Any() && ((Selector)lbTemplates).SelectedItem == null)
            {
                ((Selector)lbTemplates).SelectedItem = PlanTemplates.FirstOrDefault();
            }
            SpeicherePlanKetten();
        }
    }
}

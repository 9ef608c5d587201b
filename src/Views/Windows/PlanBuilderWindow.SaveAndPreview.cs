/*
 * Saves the treatment plan being edited in this window and hands it to a preview window or a
 * companion share. The form fields and AktuellerPlan are collected into a PlanData snapshot, which
 * is stored as JSON in one patient note of category "Behandlungsplan". Medication-type plan items
 * are then synced into the patient's medication list, with gaps filled from the catalogue in
 * _rawMedikamenteBib. The draft, preview and share handlers all run SaveEntwurfInternalAsync
 * before doing anything else. The preview and share handlers block re-entry with a busy flag and
 * by disabling the clicked button while they await.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Windows
{
    public partial class PlanBuilderWindow : FluentWindow
    {
        /// <summary>
        /// With a null or empty _cachedSearchFilter every item passes. Otherwise an item passes
        /// when any of its listed text fields contains the filter as a case-insensitive substring.
        /// For RezeptItemWrapper these are Praeparat, PZN, Zusammensetzung and Dosierung; for
        /// TherapieItem, Praeparat, Kategorie and Einnahme; for HausaufgabeItem, Titel, Inhalt and
        /// Kategorie. A null field never matches, and any other item type is rejected while a
        /// filter is set. For example, the filter "zink" matches a wrapper whose Praeparat is
        /// "Zinkorotat".
        /// </summary>
        private bool SearchFilter(object item) => !string.IsNullOrEmpty(_cachedSearchFilter) ? (item is RezeptItemWrapper med ? (((med.Praeparat?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false) || (med.PZN?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false) || (med.Zusammensetzung?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false) || (med.Dosierung?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false))) : (item is TherapieItem therapie ? (((therapie.Praeparat?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false) || (therapie.Kategorie?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false) || (therapie.Einnahme?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false))) : (item is HausaufgabeItem ordnung ? (((ordnung.Titel?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false) || (ordnung.Inhalt?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false) || (ordnung.Kategorie?.Contains(_cachedSearchFilter!, StringComparison.OrdinalIgnoreCase) ?? false))) : false))) : true;

        /// <summary>
        /// Builds a fresh PlanData from the title, intro and closing text boxes and the QR
        /// checkbox, where a missing checkbox means false. Each entry of AktuellerPlan is appended
        /// in its current order, so the snapshot matches the list as shown.
        /// </summary>
        private PlanData GeneratePlanDataFromUI()
        {
            PlanData planData = new PlanData
            {
                Title = txtTitel.Text,
                Einleitungstext = txtEinleitung.Text,
                Schlusstext = txtSchlusstext.Text,
                ShowLinksAsQrCode = chkQrLinks?.IsChecked ?? false
            };
            foreach (PlanItem item in AktuellerPlan)
            {
                planData.Items.Add(item);
            }
            return planData;
        }

        /// <summary>
        /// Does nothing unless the bottom editor is visible and the name or title box of the
        /// selected tab holds non-whitespace text. This keeps an empty or hidden editor from
        /// creating blank items.
        /// </summary>
        private void SavePendingBottomEditorIfNeeded()
        {
            if (bdrBottomEditor == null) return;
            if (bdrBottomEditor.Visibility != Visibility.Visible) return;

            bool hasItemText = (rbMedikamente?.IsChecked == true && !string.IsNullOrWhiteSpace(txtBibMedName.Text)) ||
                               (rbTinkturen?.IsChecked == true && !string.IsNullOrWhiteSpace(txtBibMixName.Text)) ||
                               (rbTherapie?.IsChecked == true && !string.IsNullOrWhiteSpace(txtBibTherapieName.Text)) ||
                               (rbOrdnungstherapie?.IsChecked == true && !string.IsNullOrWhiteSpace(txtBibOrdnungTitel.Text));
            if (!hasItemText) return;

            // An item counts as new when the selected tab has no item loaded for editing, meaning
            // its matching _editing field is null.
            bool isNewItem = (rbMedikamente?.IsChecked == true && _editingMedWrapper == null) ||
                             (rbTinkturen?.IsChecked == true && _editingMixWrapper == null) ||
                             (rbTherapie?.IsChecked == true && _editingTherapieItem == null) ||
                             (rbOrdnungstherapie?.IsChecked == true && _editingOrdnungItem == null);

            bool handled = TrySaveBottomEditorItem(isNewItem);
            // Fields are cleared only after a new item is saved, so the next save cannot add it a
            // second time. After an edit of an existing item the fields stay as they are.
            if (handled && isNewItem)
            {
                ClearBottomEditorFields();
            }
        }

        /// <summary>
        /// The pending editor is saved first so an item typed there is already in AktuellerPlan
        /// before the snapshot is serialized.
        /// </summary>
        private async Task SaveEntwurfInternalAsync()
        {
            SavePendingBottomEditorIfNeeded();
            PlanData planData = GeneratePlanDataFromUI();
            string jsonContent = JsonSerializer.Serialize(planData);

            // The first save creates the note and keeps it in _behandlungsNote. Later saves then
            // update that same note instead of adding new ones.
            if (_behandlungsNote == null)
            {
                _behandlungsNote = new PatientNoteEntity
                {
                    PatientId = _patient.Id,
                    Kategorie = "Behandlungsplan",
                    Inhalt = jsonContent,
                    CreatedAt = DateTime.Now
                };
                await _db.SavePatientNoteAsync(_behandlungsNote);
            }
            else
            {
                _behandlungsNote.Inhalt = jsonContent;
                _behandlungsNote.Kategorie = "Behandlungsplan";
                _behandlungsNote.ModifiedAt = DateTime.Now;
                await _db.SavePatientNoteAsync(_behandlungsNote);
            }

            // Any exception during the medication sync is caught and ignored. The note is already
            // stored by then, and the flags and events below still run. Meds saved before the
            // failure stay saved.
            try
            {
                List<PatientMedicationEntity> currentMeds = await _db.GetMedicationsForPatientAsync(_patient.Id);
                foreach (PlanItem planItem in AktuellerPlan)
                {
                    // The title is the key for both the catalogue lookup and the
                    // existing-medication match, so untitled items are skipped.
                    if (string.IsNullOrWhiteSpace(planItem.Title)) continue;

                    string itemKategorie = planItem.Kategorie ?? string.Empty;
                    // A Kategorie containing "Tinktur", "Mischung" or "Rezeptur", in any case,
                    // marks the item as a mix.
                    bool isMischungOrTinktur = itemKategorie.Contains("Tinktur", StringComparison.OrdinalIgnoreCase) ||
                                               itemKategorie.Contains("Mischung", StringComparison.OrdinalIgnoreCase) ||
                                               itemKategorie.Contains("Rezeptur", StringComparison.OrdinalIgnoreCase);

                    // Items of these four types are never synced as medications, even when their
                    // title matches a catalogue entry.
                    bool isTaskOrTherapyType = string.Equals(planItem.ItemType, "Therapy", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(planItem.ItemType, "Task", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(planItem.ItemType, "Lifestyle", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(planItem.ItemType, "FreeText", StringComparison.OrdinalIgnoreCase);

                    // The catalogue lookup needs an exact, case-insensitive match of Praeparat
                    // against the title. The first match wins.
                    RezeptItem? matchedBib = isTaskOrTherapyType ? null : _rawMedikamenteBib.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Praeparat) && x.Praeparat.Equals(planItem.Title, StringComparison.OrdinalIgnoreCase));

                    // An item is a medication when its ItemType is "Medication", its category
                    // marks a mix, its Kategorie is "Medikament", or its ItemType is blank and the
                    // catalogue knows its title. For example, blank ItemType plus title
                    // "Magnesium" plus a catalogue entry "magnesium" gives a medication.
                    bool isMedikament = !isTaskOrTherapyType &&
                                        (string.Equals(planItem.ItemType, "Medication", StringComparison.OrdinalIgnoreCase) ||
                                         isMischungOrTinktur ||
                                         string.Equals(itemKategorie, "Medikament", StringComparison.OrdinalIgnoreCase) ||
                                         (string.IsNullOrWhiteSpace(planItem.ItemType) && matchedBib != null));

                    if (!isMedikament) continue;

                    bool isMischung = isMischungOrTinktur || (matchedBib?.IsMischung == true);
                    string katToSave = isMischung ? "Mischung" : "Medikament";

                    // Values entered on the plan item take precedence, and catalogue values only
                    // fill the blanks.
                    string effMenge = string.IsNullOrWhiteSpace(planItem.Menge) ? (matchedBib?.Menge ?? string.Empty) : planItem.Menge;
                    string effPZN = string.IsNullOrWhiteSpace(planItem.PZN) ? (matchedBib?.PZN ?? string.Empty) : planItem.PZN;
                    // Dosierung is taken from the plan item first, then from the catalogue's
                    // VollstaendigeDosierungDisplay, then from the catalogue's plain Dosierung,
                    // and otherwise left empty.
                    string effDosierung = !string.IsNullOrWhiteSpace(planItem.Dosierung) ? planItem.Dosierung : (!string.IsNullOrWhiteSpace(matchedBib?.VollstaendigeDosierungDisplay) ? matchedBib.VollstaendigeDosierungDisplay : (matchedBib?.Dosierung ?? string.Empty));
                    // Whenever a catalogue entry exists, its form is used even if it is null-free
                    // but empty. Only mixes with no catalogue match get the default "Tinktur /
                    // Mischung".
                    string effDarreichung = matchedBib?.Darreichungsform ?? (isMischung ? "Tinktur / Mischung" : string.Empty);
                    // Zusammensetzung is kept only for mixes. It comes from the catalogue, or from
                    // the plan item's Description when the catalogue value is blank.
                    string effZusammensetzung = isMischung ? (string.IsNullOrWhiteSpace(matchedBib?.Zusammensetzung) ? (planItem.Description ?? string.Empty) : matchedBib.Zusammensetzung) : string.Empty;
                    string effApplikation = matchedBib?.Applikation ?? string.Empty;

                    RezeptItem.TryParseDosierungDetails(effDosierung, out string parsedMo, out string parsedMi, out string parsedAb, out string parsedNa, out string parsedEinheit, out string parsedZeitpunkt);

                    // The parsed schema counts when any of morning, midday or evening is set; a
                    // night value alone does not. All four slots then come from the parse
                    // together, or all four from the catalogue, never a mix of both.
                    bool hasParsedSchema = !string.IsNullOrEmpty(parsedMo) || !string.IsNullOrEmpty(parsedMi) || !string.IsNullOrEmpty(parsedAb);

                    string schemaMo = hasParsedSchema ? parsedMo : (matchedBib?.SchemaMo ?? string.Empty);
                    string schemaMi = hasParsedSchema ? parsedMi : (matchedBib?.SchemaMi ?? string.Empty);
                    string schemaAb = hasParsedSchema ? parsedAb : (matchedBib?.SchemaAb ?? string.Empty);
                    string schemaNa = hasParsedSchema ? parsedNa : (matchedBib?.SchemaNa ?? string.Empty);
                    string effEinheit = !string.IsNullOrWhiteSpace(parsedEinheit) ? parsedEinheit : (matchedBib?.Einheit ?? string.Empty);
                    string effEinnahmezeitpunkt = !string.IsNullOrWhiteSpace(parsedZeitpunkt) ? parsedZeitpunkt : (matchedBib?.Einnahmezeitpunkt ?? string.Empty);
                    string katLink = !string.IsNullOrWhiteSpace(planItem.Link) ? planItem.Link : (matchedBib?.Link ?? string.Empty);

                    // An existing medication is matched by Praeparat against the title, ignoring
                    // case. The first match is updated.
                    PatientMedicationEntity? existingMed = currentMeds.FirstOrDefault(m => m.Praeparat != null && m.Praeparat.Equals(planItem.Title, StringComparison.OrdinalIgnoreCase));
                    if (existingMed != null)
                    {
                        // Dosierung, PZN and Kategorie are always overwritten, even with empty
                        // strings. The remaining fields are written only when non-blank, so stored
                        // values are not wiped by empty derived ones.
                        existingMed.Dosierung = effDosierung;
                        existingMed.PZN = effPZN;
                        existingMed.Kategorie = katToSave;

                        if (!string.IsNullOrWhiteSpace(effMenge)) existingMed.Menge = effMenge;
                        if (!string.IsNullOrWhiteSpace(effDarreichung)) existingMed.Darreichungsform = effDarreichung;
                        if (!string.IsNullOrWhiteSpace(effZusammensetzung)) existingMed.Zusammensetzung = effZusammensetzung;
                        if (!string.IsNullOrWhiteSpace(effEinheit)) existingMed.Einheit = effEinheit;
                        if (!string.IsNullOrWhiteSpace(effApplikation)) existingMed.Applikation = effApplikation;

                        if (!string.IsNullOrWhiteSpace(schemaMo)) existingMed.SchemaMo = schemaMo;
                        if (!string.IsNullOrWhiteSpace(schemaMi)) existingMed.SchemaMi = schemaMi;
                        if (!string.IsNullOrWhiteSpace(schemaAb)) existingMed.SchemaAb = schemaAb;
                        if (!string.IsNullOrWhiteSpace(schemaNa)) existingMed.SchemaNa = schemaNa;
                        if (!string.IsNullOrWhiteSpace(effEinnahmezeitpunkt)) existingMed.Einnahmezeitpunkt = effEinnahmezeitpunkt;
                        if (!string.IsNullOrWhiteSpace(katLink)) existingMed.Link = katLink;

                        // Each save marks the medication active again and resets its prescription
                        // date to today.
                        existingMed.IsActive = true;
                        existingMed.VerordnetAm = DateTime.Today;
                        existingMed.EnsureSchemaParsed();
                        await _db.SaveMedicationAsync(existingMed);
                    }
                    else
                    {
                        // The Id uses the GUID "N" format, which is 32 hex digits without hyphens.
                        PatientMedicationEntity newMed = new PatientMedicationEntity
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            PatientId = _patient.Id,
                            Praeparat = planItem.Title,
                            Dosierung = effDosierung,
                            PZN = effPZN,
                            Kategorie = katToSave,
                            Menge = effMenge,
                            Darreichungsform = effDarreichung,
                            Zusammensetzung = effZusammensetzung,
                            Einheit = effEinheit,
                            Applikation = effApplikation,
                            SchemaMo = schemaMo,
                            SchemaMi = schemaMi,
                            SchemaAb = schemaAb,
                            SchemaNa = schemaNa,
                            Einnahmezeitpunkt = effEinnahmezeitpunkt,
                            Link = katLink,
                            Vermerk = "",
                            IsActive = true,
                            VerordnetAm = DateTime.Today
                        };
                        newMed.EnsureSchemaParsed();
                        await _db.SaveMedicationAsync(newMed);
                        // Adding the new record to currentMeds means a later plan item with the
                        // same title in this loop updates this record instead of creating a
                        // duplicate.
                        currentMeds.Add(newMed);
                    }
                }
                _patientMeds = currentMeds.ToList();

                // The patients view reloads its medications only when it is showing this same
                // patient.
                PatientsViewModel? patVm = App.Services.GetService<PatientsViewModel>();
                if (patVm != null && patVm.SelectedPatient != null && patVm.SelectedPatient.Id == _patient.Id)
                {
                    await patVm.LoadMedicationsAsync(_patient.Id);
                }
            }
            catch { }

            // These flags are set even if the medication sync failed, because the plan note itself
            // was saved. The history is then reloaded and PlanSaved is raised.
            _hasUnsavedChanges = false;
            WasSaved = true;

            await LadeVerlaufAsync();
            PlanSaved?.Invoke();
        }

        /// <summary>
        /// After saving, when the sender is a Button, its content and background are swapped for a
        /// white checkmark with "Gespeichert!" on dark green for two seconds. The original content
        /// and brush are then put back.
        /// </summary>
        private async void BtnSaveDraft_Click(object sender, RoutedEventArgs e)
        {
            await SaveEntwurfInternalAsync();
            if (sender is System.Windows.Controls.Button btn)
            {
                object oldContent = btn.Content;
                Brush oldBackground = btn.Background;
                StackPanel innerPanel = new StackPanel { Orientation = Orientation.Horizontal };
                innerPanel.Children.Add(new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14, false)
                {
                    FontSize = 18,
                    Margin = new Thickness(0, 0, 8, 0),
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                });
                innerPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Gespeichert!",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                });
                btn.Content = innerPanel;
                btn.Background = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                await Task.Delay(2000);
                btn.Content = oldContent;
                btn.Background = oldBackground;
            }
        }

        private async void BtnShareCompanion_Click(object sender, RoutedEventArgs e)
        {
            // The busy flag stops a second click from starting a parallel share, and a closed
            // window ends the handler at once.
            if (_isSharingCompanion || !IsWindowAlive) return;

            // Sharing requires AppSession.IsUltra; otherwise an information dialog is shown and
            // nothing is saved.
            if (!PraxismanagerV2.Core.AppSession.IsUltra)
            {
                AppDialog.Show("Der interaktive Smartphone-Begleiter (inkl. Einnahme-Checkliste, Symptom-Tagebuch, Labor-Erfolgskurven & Befund-Upload) ist exklusiv in SolreTo Ultra enthalten.", "SolreTo Ultra", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (AktuellerPlan.Count == 0)
            {
                AppDialog.Show("Bitte füge zuerst mindestens einen Baustein zum Therapieplan hinzu.", "Plan ist leer", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isSharingCompanion = true;
            UIElement? triggerBtn = sender as UIElement;
            if (triggerBtn != null) triggerBtn.IsEnabled = false;

            try
            {
                // The plan is saved first so the stored note matches what is shared. PlanData is
                // rebuilt afterwards, once any pending editor item has been added to
                // AktuellerPlan.
                await SaveEntwurfInternalAsync();
                if (!IsWindowAlive) return;

                PlanData planData = GeneratePlanDataFromUI();

                PatientsViewModel? patVm = App.Services.GetService<PatientsViewModel>();
                // Lab columns and rows are passed only when the patients view shows this patient;
                // otherwise both are null.
                var labCols = (patVm != null && patVm.SelectedPatient?.Id == _patient.Id) ? patVm.LabColumns : null;
                var labRows = (patVm != null && patVm.SelectedPatient?.Id == _patient.Id) ? patVm.LabRows : null;

                var payload = CompanionRemoteService.BuildPayload(_patient, planData, SelectedPraxis, labCols, labRows);

                // The result tuple holds a success flag, the share info and an error text. Both a
                // false flag and missing info count as failure.
                var result = await CompanionRemoteService.CreateOrUpdateAsync(_db, _patient, payload, null, null, true);
                bool success = result.Item1;
                var info = result.Item2;
                string error = result.Item3;

                if (!success || info == null)
                {
                    if (IsWindowAlive)
                    {
                        AppDialog.Show($"Der Smartphone-Begleiter konnte nicht bereitgestellt werden:\n\n{error}", "Fehler", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    return;
                }

                if (patVm != null && patVm.SelectedPatient?.Id == _patient.Id)
                {
                    // The patients view reload is started without awaiting, so the share dialog
                    // opens without waiting for it.
                    _ = patVm.LoadBegleiterDataAsync(_patient.Id);
                }

                if (!IsWindowAlive) return;

                CompanionShareWindow dialog = new CompanionShareWindow(_patient, info, SelectedPraxis);
                // The dialog is owned by this window when it is still alive; otherwise it opens
                // centered on the screen.
                if (IsWindowAlive) dialog.Owner = this; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.ShowDialog();
            }
            finally
            {
                // This runs on every exit, including early returns and exceptions. It clears the
                // busy flag and re-enables the button if the window is still open.
                _isSharingCompanion = false;
                if (triggerBtn != null && IsWindowAlive) triggerBtn.IsEnabled = true;
            }
        }

        private async void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            if (_isOpeningPreview || !IsWindowAlive) return;
            // The pending editor is saved before the empty check, so an item that exists only in
            // the bottom editor still counts toward a non-empty plan.
            SavePendingBottomEditorIfNeeded();
            if (AktuellerPlan.Count == 0) return;

            _isOpeningPreview = true;

            UIElement? triggerBtn = sender as UIElement;
            if (triggerBtn != null) triggerBtn.IsEnabled = false;

            try
            {
                await SaveEntwurfInternalAsync();
                if (!IsWindowAlive) return;

                // After the save, _behandlungsNote refers to the stored note, and the preview
                // receives a fresh snapshot of the plan.
                PlanPreviewWindow win = new PlanPreviewWindow(GeneratePlanDataFromUI(), _patient, _behandlungsNote, _db, false, SelectedPraxis);
                if (IsWindowAlive) win.Owner = this; else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // A true dialog result is treated as another save, so WasSaved is set and
                // PlanSaved is raised again.
                if (win.ShowDialog() == true)
                {
                    WasSaved = true;
                    PlanSaved?.Invoke();
                }
            }
            finally
            {
                _isOpeningPreview = false;
                if (triggerBtn != null && IsWindowAlive) triggerBtn.IsEnabled = true;
            }
        }
    }
}

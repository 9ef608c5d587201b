/*
 * Saves the entry in the plan builder's bottom editor into one of four libraries, picked by which
 * radio button is checked: mixtures/tinctures, therapies, order-therapy recommendations, or, by
 * default, medications. Each branch checks the name, creates or updates the item, updates matching
 * plan entries, persists all libraries through SpeichereBibliotheken, selects the item in its grid
 * and shows a snackbar. If asked, it then hands the item to the matching Add…ToPlan method. The
 * _editing… fields hold the item being edited, where null means a new entry. After a save they
 * point at the saved item, so saving again updates it instead of adding a copy.
 */
using PraxismanagerV2.Views;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading.Tasks;
using PraxismanagerV2.Services;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public partial class PlanBuilderWindow : Wpf.Ui.Controls.FluentWindow
    {
        // ────────────────────────────────────────────────────────────────
        // ZENTRALE SPEICHER- UND TRANSFER-LOGIK DES UNTEREN EDITORS
        // ────────────────────────────────────────────────────────────────
        private bool TrySaveBottomEditorItem(bool transferToPlan)
        {
            // 1. PHARMAZEUTISCHE TINKTUREN & MISCHUNGEN (Kategorie Mischung)
            if (rbTinkturen?.IsChecked == true)
            {
                // The name is trimmed before validation, so input made only of whitespace is
                // rejected with a warning dialog and false is returned, and nothing is changed or
                // saved.
                string name = txtBibMixName.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    AppDialog.Show("Bitte gib einen Namen für die Tinktur / Mischung ein.", "Fehlende Bezeichnung", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var wrapper = _editingMixWrapper;
                // With no wrapper under edit, a fresh RezeptItem is built. It gets a compact GUID
                // string ("N" format, no dashes) only when its Id is still blank, so an existing
                // entry keeps its identity.
                var item = wrapper?.Item ?? new RezeptItem();
                // The previous name is captured before it is overwritten, so
                // SyncMedicationToPlanAndPatientMeds can still find plan entries carrying the old
                // name after a rename.
                string oldPraeparat = item.Praeparat;

                // ID setzen, falls neu angelegt
                if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");

                item.Praeparat = name;
                item.Kategorie = "Mischung";
                // An empty form box falls back to "Tinktur". The category is always forced to
                // "Mischung", whatever the item held before.
                item.Darreichungsform = string.IsNullOrWhiteSpace(cmbBibMixForm.Text) ? "Tinktur" : cmbBibMixForm.Text.Trim();
                item.Menge = txtBibMixMenge.Text.Trim();
                item.PZN = txtBibMixPzn.Text.Trim();
                item.Zusammensetzung = txtBibMixZusammensetzung.Text.Trim();
                item.Dosierung = txtBibMixDosierung.Text.Trim();
                item.Anmerkung = txtBibMixAnmerkung.Text.Trim();
                // For mixtures the description is a copy of the note field, so both properties
                // hold the same text after saving.
                item.Beschreibung = item.Anmerkung;
                item.Link = txtBibMixLink.Text.Trim();

                // Abhängige Felder (SchemaMo etc.) synchronisieren
                item.SyncLegacyAndSchemaFields();
                // The typed dosing is replaced by VollstaendigeDosierungDisplay, read after
                // SyncLegacyAndSchemaFields. The sync must run first so the displayed dosing
                // reflects the updated fields.
                item.Dosierung = item.VollstaendigeDosierungDisplay;

                // Warning-Flag berechnen
                bool hasWarning = _patientMeds.Any(m => m.Praeparat != null && m.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(m.Vermerk));

                // hasWarning is true when some patient medication has the same name
                // (case-insensitive) and a non-blank Vermerk. With no wrapper, a new entry may
                // still collide with a library entry of the same name. For example, saving
                // "Baldrian" while "baldrian" exists reuses that wrapper and swaps in the new
                // item, so no duplicate row appears.
                if (wrapper == null)
                {
                    var existing = BibliothekTinkturen.FirstOrDefault(w => w.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        existing.Item = item;
                        existing.HasWarningForPatient = hasWarning;
                        // The raw list holds mixtures and medications together. The IsMischung
                        // filter makes sure only a mixture of that name is replaced, never a
                        // medication with the same name. If no match is found, the item is
                        // appended.
                        int rawIdx = _rawMedikamenteBib.FindIndex(x => x.Praeparat != null && x.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase) && x.IsMischung);
                        if (rawIdx >= 0) _rawMedikamenteBib[rawIdx] = item;
                        else _rawMedikamenteBib.Add(item);
                        wrapper = existing;
                    }
                    else
                    {
                        _rawMedikamenteBib.Add(item);
                        wrapper = new RezeptItemWrapper { Item = item, HasWarningForPatient = hasWarning };
                        BibliothekTinkturen.Add(wrapper);
                    }
                    // Storing the wrapper switches the editor into edit mode for this entry, so
                    // the next save updates it in place.
                    _editingMixWrapper = wrapper;
                }
                else
                {
                    wrapper.HasWarningForPatient = hasWarning;
                    // In edit mode the item was already changed in place above, so only the
                    // warning flag is set and the grid is redrawn to show the new values.
                    dgBibliothekTinkturen.Items.Refresh();
                }

                // Planeintrag synchron anpassen
                SyncMedicationToPlanAndPatientMeds(item, oldPraeparat);

                // Persistence runs after all in-memory updates, including the plan sync, so the
                // saved libraries match what the grids show.
                SpeichereBibliotheken();

                dgBibliothekTinkturen.SelectedItem = wrapper;
                ShowPlanSnackbar("Baustein gespeichert", $"Der Baustein „{name}“ wurde gespeichert.");

                if (transferToPlan)
                {
                    // The transfer happens only after the library is saved. It uses the wrapper,
                    // which holds the warning flag just computed.
                    AddMedikamentToPlan(wrapper, insertIndex: -1);
                }
                return true;
            }
            // 2. THERAPIE-VERFAHREN (Kategorie Therapie)
            else if (rbTherapie?.IsChecked == true)
            {
                string name = txtBibTherapieName.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    AppDialog.Show("Bitte gib eine Bezeichnung für den Therapie-Baustein ein.", "Fehlende Bezeichnung", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var item = _editingTherapieItem;
                string oldPraeparat = item?.Praeparat;
                // The link box is read null-safely and becomes an empty string when the box or its
                // text is missing.
                string linkVal = txtBibTherapieLink?.Text?.Trim() ?? string.Empty;

                // A new therapy is only added to the library. Existing plan entries are not
                // touched, unlike the edit branch below.
                if (item == null)
                {
                    item = new TherapieItem
                    {
                        Kategorie = string.IsNullOrWhiteSpace(cmbBibTherapieKat.Text) ? "Therapie" : cmbBibTherapieKat.Text.Trim(),
                        Praeparat = name,
                        Dosierung = txtBibTherapieDosierung.Text.Trim(),
                        Dauer = txtBibTherapieDauer.Text.Trim(),
                        Einnahme = txtBibTherapieHinweise.Text.Trim(),
                        Link = linkVal
                    };
                    BibliothekTherapie.Add(item);
                    _editingTherapieItem = item;
                }
                else
                {
                    // An empty category box falls back to "Therapie", the same rule used for new
                    // items.
                    item.Kategorie = string.IsNullOrWhiteSpace(cmbBibTherapieKat.Text) ? "Therapie" : cmbBibTherapieKat.Text.Trim();
                    item.Praeparat = name;
                    item.Dosierung = txtBibTherapieDosierung.Text.Trim();
                    item.Dauer = txtBibTherapieDauer.Text.Trim();
                    item.Einnahme = txtBibTherapieHinweise.Text.Trim();
                    item.Link = linkVal;
                    dgBibliothekTherapie.Items.Refresh();

                    // The plan subtitle is built from dosing and duration. For "2x wöchentlich"
                    // and "30 min" it is "Dosierung: 2x wöchentlich · Dauer: 30 min". With only a
                    // duration it is "Dauer: 30 min". With neither it is empty.
                    string expectedSubtitle = !string.IsNullOrWhiteSpace(item.Dosierung) ? $"Dosierung: {item.Dosierung}" : "";
                    if (!string.IsNullOrWhiteSpace(item.Dauer))
                        expectedSubtitle = string.IsNullOrWhiteSpace(expectedSubtitle) ? $"Dauer: {item.Dauer}" : $"{expectedSubtitle} · Dauer: {item.Dauer}";

                    bool planChanged = false;
                    foreach (var planItem in AktuellerPlan)
                    {
                        // Only plan entries of type "Therapy" with a title are checked. An entry
                        // matches when its title equals either the new name or the old one
                        // (case-insensitive), so a rename updates entries still using the old
                        // title.
                        if (planItem.ItemType == "Therapy" && !string.IsNullOrWhiteSpace(planItem.Title))
                        {
                            if (planItem.Title.Equals(name, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(oldPraeparat) && planItem.Title.Equals(oldPraeparat, StringComparison.OrdinalIgnoreCase)))
                            {
                                planItem.Kategorie = string.IsNullOrWhiteSpace(item.Kategorie) ? "Therapie" : item.Kategorie;
                                planItem.Title = item.Praeparat;
                                planItem.Subtitle = expectedSubtitle;
                                planItem.Description = item.Einnahme;
                                planItem.Link = item.Link;
                                planChanged = true;
                            }
                        }
                    }
                    // The plan list is redrawn and marked unsaved only when at least one entry
                    // changed, so saving an unused library item does not dirty the plan.
                    if (planChanged) { lvPlan?.Items.Refresh(); MarkAsUnsaved(); }
                }

                SpeichereBibliotheken();

                dgBibliothekTherapie.SelectedItem = item;
                ShowPlanSnackbar("Baustein gespeichert", $"Der Baustein „{name}“ wurde gespeichert.");

                if (transferToPlan)
                {
                    AddTherapieToPlan(item, insertIndex: -1);
                }
                return true;
            }
            // 3. ORDNUNGSTHERAPIE (Kategorie Ordnungstherapie)
            else if (rbOrdnungstherapie?.IsChecked == true)
            {
                // The order-therapy branch works like the therapy branch but uses Titel as its key
                // and "Ordnungstherapie" as the category fallback.
                string titel = txtBibOrdnungTitel.Text.Trim();
                if (string.IsNullOrWhiteSpace(titel))
                {
                    AppDialog.Show("Bitte gib einen Titel für die Ordnungstherapie-Empfehlung ein.", "Fehlender Titel", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var item = _editingOrdnungItem;
                // The old title is kept so plan tasks still carrying it can be matched after a
                // rename. It is null for a new item.
                string oldTitel = item?.Titel;
                string linkValOrd = txtBibOrdnungLink?.Text?.Trim() ?? string.Empty;

                if (item == null)
                {
                    item = new HausaufgabeItem
                    {
                        Kategorie = string.IsNullOrWhiteSpace(cmbBibOrdnungKat.Text) ? "Ordnungstherapie" : cmbBibOrdnungKat.Text.Trim(),
                        Titel = titel,
                        Dauer = txtBibOrdnungDauer.Text.Trim(),
                        Inhalt = txtBibOrdnungInhalt.Text.Trim(),
                        Link = linkValOrd
                    };
                    BibliothekHausaufgaben.Add(item);
                    _editingOrdnungItem = item;
                }
                else
                {
                    item.Kategorie = string.IsNullOrWhiteSpace(cmbBibOrdnungKat.Text) ? "Ordnungstherapie" : cmbBibOrdnungKat.Text.Trim();
                    item.Titel = titel;
                    item.Dauer = txtBibOrdnungDauer.Text.Trim();
                    item.Inhalt = txtBibOrdnungInhalt.Text.Trim();
                    item.Link = linkValOrd;
                    dgBibliothekHausaufgaben.Items.Refresh();

                    bool taskChanged = false;
                    foreach (var planItem in AktuellerPlan)
                    {
                        // Only plan entries of type "Task" are matched, compared
                        // case-insensitively against the new and the old title.
                        if (planItem.ItemType == "Task" && !string.IsNullOrWhiteSpace(planItem.Title))
                        {
                            if (planItem.Title.Equals(titel, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(oldTitel) && planItem.Title.Equals(oldTitel, StringComparison.OrdinalIgnoreCase)))
                            {
                                planItem.Kategorie = string.IsNullOrWhiteSpace(item.Kategorie) ? "Ordnungstherapie" : item.Kategorie;
                                planItem.Title = item.Titel;
                                // Here the subtitle is the bare duration text, without the
                                // "Dauer:" prefix used for therapies.
                                planItem.Subtitle = !string.IsNullOrWhiteSpace(item.Dauer) ? item.Dauer : string.Empty;
                                planItem.Description = item.Inhalt;
                                planItem.Link = item.Link;
                                taskChanged = true;
                            }
                        }
                    }
                    // As with therapies, the plan is redrawn and marked unsaved only if a task
                    // actually changed.
                    if (taskChanged) { lvPlan?.Items.Refresh(); MarkAsUnsaved(); }
                }

                SpeichereBibliotheken();

                dgBibliothekHausaufgaben.SelectedItem = item;
                ShowPlanSnackbar("Baustein gespeichert", $"Der Baustein „{titel}“ wurde gespeichert.");

                if (transferToPlan)
                {
                    // This method takes its position as targetIndex, while the other two transfer
                    // methods use insertIndex. All three are passed -1.
                    AddHausaufgabeToPlan(item, targetIndex: -1);
                }
                return true;
            }
            // 4. STANDARD PHARMAZEUTIKA / MEDIKAMENTE (Kategorie Medikament)
            else
            {
                // The medication branch is the fallback. It runs whenever none of the other three
                // radio buttons is checked, and also when those buttons are null, because the ?.
                // checks then compare null to true.
                string name = txtBibMedName.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    AppDialog.Show("Bitte gib einen Namen für das Präparat / Medikament ein.", "Fehlende Bezeichnung", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var wrapper = _editingMedWrapper;
                var item = wrapper?.Item ?? new RezeptItem();
                string oldPraeparat = item.Praeparat;

                if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");

                item.Praeparat = name;
                item.Kategorie = "Medikament";
                item.PZN = txtBibMedPzn.Text.Trim();
                // Combo box texts are trimmed null-safely and default to an empty string, so no
                // null reaches the item.
                item.Darreichungsform = cmbBibMedForm.Text?.Trim() ?? "";
                item.Menge = txtBibMedMenge.Text.Trim();
                // The four schema fields are taken as typed, and SyncLegacyAndSchemaFields below
                // brings the dependent fields in line with them.
                item.SchemaMo = txtBibMedMo.Text.Trim();
                item.SchemaMi = txtBibMedMi.Text.Trim();
                item.SchemaAb = txtBibMedAb.Text.Trim();
                item.SchemaNa = txtBibMedNa.Text.Trim();
                item.Einheit = cmbBibMedEinheit.Text?.Trim() ?? "";
                item.Einnahmezeitpunkt = cmbBibMedZeitpunkt.Text?.Trim() ?? "";
                item.Dosierung = txtBibMedDosierung.Text.Trim();
                item.Beschreibung = txtBibMedBeschreibung.Text.Trim();
                item.Link = txtBibMedLink.Text.Trim();

                item.SyncLegacyAndSchemaFields();
                item.Dosierung = item.VollstaendigeDosierungDisplay;

                // The derived dosing is written back into the text box so the user sees the final
                // value. _isUpdatingBottomEditor is raised around the write and cleared in
                // finally, so it is reset even if the assignment throws.
                _isUpdatingBottomEditor = true;
                try { txtBibMedDosierung.Text = item.Dosierung; } finally { _isUpdatingBottomEditor = false; }

                bool hasWarning = _patientMeds.Any(m => m.Praeparat != null && m.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(m.Vermerk));

                if (wrapper == null)
                {
                    // The case-insensitive name lookup is the same as for mixtures, but in
                    // BibliothekMedikamente.
                    var existing = BibliothekMedikamente.FirstOrDefault(w => w.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        existing.Item = item;
                        existing.HasWarningForPatient = hasWarning;
                        // !IsMischung keeps a medication save from replacing a mixture of the same
                        // name in the shared raw list.
                        int rawIdx = _rawMedikamenteBib.FindIndex(x => x.Praeparat != null && x.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase) && !x.IsMischung);
                        if (rawIdx >= 0) _rawMedikamenteBib[rawIdx] = item;
                        else _rawMedikamenteBib.Add(item);
                        wrapper = existing;
                    }
                    else
                    {
                        _rawMedikamenteBib.Add(item);
                        wrapper = new RezeptItemWrapper { Item = item, HasWarningForPatient = hasWarning };
                        BibliothekMedikamente.Add(wrapper);
                    }
                    _editingMedWrapper = wrapper;
                }
                else
                {
                    wrapper.HasWarningForPatient = hasWarning;
                    dgBibliothekMedikamente.Items.Refresh();
                }

                // The plan and patient medication sync runs with the name from before the edit, so
                // entries under the old name are also found.
                SyncMedicationToPlanAndPatientMeds(item, oldPraeparat);

                SpeichereBibliotheken();

                dgBibliothekMedikamente.SelectedItem = wrapper;
                ShowPlanSnackbar("Baustein gespeichert", $"Der Baustein „{name}“ wurde gespeichert.");

                // The transfer happens only after a successful save. Afterwards the branch falls
                // through to the final return true.
                if (transferToPlan) AddMedikamentToPlan(wrapper, insertIndex: -1);
            }
            return true;
        }

        private void BtnSaveBibEditorOnly_Click(object sender, RoutedEventArgs e)
        {
            // The result is ignored. On a blank name the warning dialog has already been shown and
            // the editor fields stay as they are.
            TrySaveBottomEditorItem(transferToPlan: false);
        }

        private void BtnSaveAndTransferBibEditorToPlan_Click(object sender, RoutedEventArgs e)
        {
            // The fields are cleared only on success, so a rejected entry keeps the user's input
            // for correction.
            if (TrySaveBottomEditorItem(transferToPlan: true)) ClearBottomEditorFields();
        }

        private void BtnToggleExpandBibText_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnExpandBibTherapieHinweise && txtBibTherapieHinweise != null)
            {
                // A height below 120 counts as collapsed and is set to 200, and the button then
                // shows the collapse icon. Otherwise the box goes back to 64. A NaN (Auto) height
                // fails the comparison, so the first click collapses it to 64.
                bool isExpanded = txtBibTherapieHinweise.Height < 120;
                txtBibTherapieHinweise.Height = isExpanded ? 200 : 64;
                btnExpandBibTherapieHinweise.Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = isExpanded ? Wpf.Ui.Controls.SymbolRegular.ArrowCollapse20 : Wpf.Ui.Controls.SymbolRegular.ArrowExpand20, FontSize = 14 };
                btnExpandBibTherapieHinweise.ToolTip = isExpanded ? "Textfeld wieder einklappen" : "Textfeld ausklappen / vergrößern";
                // Focus goes back to the text box so typing can continue right after the toggle.
                txtBibTherapieHinweise.Focus();
            }
            else if (sender == btnExpandBibOrdnungInhalt && txtBibOrdnungInhalt != null)
            {
                bool isExpanded = txtBibOrdnungInhalt.Height < 120;
                // Same toggle for the order-therapy content box, but its collapsed height is 68
                // instead of 64.
                txtBibOrdnungInhalt.Height = isExpanded ? 200 : 68;
                btnExpandBibOrdnungInhalt.Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = isExpanded ? Wpf.Ui.Controls.SymbolRegular.ArrowCollapse20 : Wpf.Ui.Controls.SymbolRegular.ArrowExpand20, FontSize = 14 };
                btnExpandBibOrdnungInhalt.ToolTip = isExpanded ? "Textfeld wieder einklappen" : "Textfeld ausklappen / vergrößern";
                txtBibOrdnungInhalt.Focus();
            }
        }
    }
}

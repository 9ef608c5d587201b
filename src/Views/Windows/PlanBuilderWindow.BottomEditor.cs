/*
 * Drives the bottom editor panel of the plan builder's library view, for single medications,
 * tinctures or mixtures, therapy blocks and Ordnungstherapie recommendations. Each load method
 * opens the panel, then fills its fields while _isUpdatingBottomEditor is set, so the change
 * handlers that fire during the fill skip their own logic. Selection changes in the four library
 * grids reload the panel only while it is visible and the grid's tab is the checked one. Edits to
 * the medication schema fields rewrite the dosage text through RezeptItem helpers, and a button
 * sums the ml and g amounts of a mixture's composition. SyncMedicationToPlanAndPatientMeds copies
 * an edited library entry onto patient medication and plan entries that match its current or
 * previous name.
 */
using PraxismanagerV2.Core.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Interaktionslogik für PlanBuilderWindow.xaml
    /// </summary>
    public partial class PlanBuilderWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// isMischung picks both the field set that is filled and the field that receives the
        /// wrapper (_editingMixWrapper or _editingMedWrapper); the other field keeps its earlier
        /// value. The flag is cleared in finally, so an exception while filling does not leave the
        /// change handlers suppressed for good.
        /// </summary>
        private void LoadMedWrapperIntoBottomEditor(RezeptItemWrapper wrapper, bool isMischung)
        {
            OpenBottomEditorForActiveTab(false);
            // Set before any text box is written, so UpdateBibMedDosierungFromSchema returns at
            // once instead of rebuilding the dosage from half-filled schema boxes. It is set after
            // OpenBottomEditorForActiveTab, so whatever that call triggers is not covered by the
            // flag.
            _isUpdatingBottomEditor = true;
            try
            {
                var item = wrapper.Item;
                item.SyncLegacyAndSchemaFields();

                if (isMischung)
                {
                    _editingMixWrapper = wrapper;
                    txtEditorBadge.Text = "TINKTUR BEARBEITEN";
                    txtEditorTitle.Text = $"Tinktur / Mischung: {item.Praeparat}";
                    txtBibMixName.Text = item.Praeparat ?? "";
                    cmbBibMixForm.Text = item.Darreichungsform ?? "";
                    txtBibMixMenge.Text = item.Menge ?? "";
                    txtBibMixPzn.Text = item.PZN ?? "";
                    txtBibMixZusammensetzung.Text = item.Zusammensetzung ?? "";
                    // The full dosage display text wins, and the raw Dosierung is shown only when
                    // the display text is blank.
                    txtBibMixDosierung.Text = string.IsNullOrWhiteSpace(item.VollstaendigeDosierungDisplay) ? (item.Dosierung ?? "") : item.VollstaendigeDosierungDisplay;
                    // The mixture form shows Anmerkung first and falls back to Beschreibung. The
                    // medication form below uses the reverse order.
                    txtBibMixAnmerkung.Text = string.IsNullOrWhiteSpace(item.Anmerkung) ? (item.Beschreibung ?? "") : item.Anmerkung;
                    txtBibMixLink.Text = item.Link ?? "";
                    if (btnOpenEditorLink != null)
                    {
                        // The link button is shown only for a non-blank link.
                        // BibEditorLink_TextChanged applies the same rule again while the user
                        // types.
                        btnOpenEditorLink.Visibility = !string.IsNullOrWhiteSpace(item.Link) ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                else
                {
                    _editingMedWrapper = wrapper;
                    txtEditorBadge.Text = "PRÄPARAT BEARBEITEN";
                    txtEditorTitle.Text = $"Präparat: {item.Praeparat}";
                    txtBibMedName.Text = item.Praeparat ?? "";
                    txtBibMedPzn.Text = item.PZN ?? "";
                    cmbBibMedForm.Text = item.Darreichungsform ?? "";
                    txtBibMedMenge.Text = item.Menge ?? "";
                    txtBibMedMo.Text = item.SchemaMo ?? "";
                    txtBibMedMi.Text = item.SchemaMi ?? "";
                    txtBibMedAb.Text = item.SchemaAb ?? "";
                    txtBibMedNa.Text = item.SchemaNa ?? "";
                    cmbBibMedEinheit.Text = item.Einheit ?? "";
                    cmbBibMedZeitpunkt.Text = item.Einnahmezeitpunkt ?? "";
                    txtBibMedDosierung.Text = string.IsNullOrWhiteSpace(item.VollstaendigeDosierungDisplay) ? (item.Dosierung ?? "") : item.VollstaendigeDosierungDisplay;
                    txtBibMedBeschreibung.Text = string.IsNullOrWhiteSpace(item.Beschreibung) ? (item.Anmerkung ?? "") : item.Beschreibung;
                    txtBibMedLink.Text = item.Link ?? "";
                    if (btnOpenEditorLink != null)
                    {
                        btnOpenEditorLink.Visibility = !string.IsNullOrWhiteSpace(item.Link) ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            finally
            {
                _isUpdatingBottomEditor = false;
            }
        }

        private void LoadTherapieIntoBottomEditor(TherapieItem item)
        {
            OpenBottomEditorForActiveTab(false);
            _isUpdatingBottomEditor = true;
            try
            {
                _editingTherapieItem = item;
                txtEditorBadge.Text = "THERAPIE BEARBEITEN";
                txtEditorTitle.Text = $"Therapie-Baustein: {item.Praeparat}";
                cmbBibTherapieKat.Text = item.Kategorie ?? "";
                txtBibTherapieName.Text = item.Praeparat ?? "";
                txtBibTherapieDosierung.Text = item.Dosierung ?? "";
                txtBibTherapieDauer.Text = item.Dauer ?? "";
                // The Einnahme value is shown in the Hinweise box.
                txtBibTherapieHinweise.Text = item.Einnahme ?? "";
                if (txtBibTherapieLink != null)
                {
                    txtBibTherapieLink.Text = item.Link ?? "";
                }
                if (btnOpenEditorLink != null)
                {
                    btnOpenEditorLink.Visibility = !string.IsNullOrWhiteSpace(item.Link) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            finally
            {
                _isUpdatingBottomEditor = false;
            }
        }

        private void LoadOrdnungIntoBottomEditor(HausaufgabeItem item)
        {
            OpenBottomEditorForActiveTab(false);
            _isUpdatingBottomEditor = true;
            try
            {
                _editingOrdnungItem = item;
                txtEditorBadge.Text = "ORDNUNGSTHERAPIE BEARBEITEN";
                txtEditorTitle.Text = $"Empfehlung: {item.Titel}";
                // A blank category is displayed as "Ordnungstherapie" rather than as an empty box.
                cmbBibOrdnungKat.Text = string.IsNullOrWhiteSpace(item.Kategorie) ? "Ordnungstherapie" : item.Kategorie;
                txtBibOrdnungTitel.Text = item.Titel ?? "";
                txtBibOrdnungDauer.Text = item.Dauer ?? "";
                txtBibOrdnungInhalt.Text = item.Inhalt ?? "";
                if (txtBibOrdnungLink != null)
                {
                    txtBibOrdnungLink.Text = item.Link ?? "";
                }
                if (btnOpenEditorLink != null)
                {
                    btnOpenEditorLink.Visibility = !string.IsNullOrWhiteSpace(item.Link) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            finally
            {
                _isUpdatingBottomEditor = false;
            }
        }

        private void DgBibliothek_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This handler is shared by all four library grids. It does nothing during window
            // initialization or while a load method is filling the panel.
            if (_isInitializing || _isUpdatingBottomEditor) return;
            
            // Nur live laden wenn der Unter-Editor ohnehin offen ist
            if (bdrBottomEditor == null || bdrBottomEditor.Visibility != Visibility.Visible) return;

            // The sender and the checked radio button must both match. A selection change in a
            // grid whose tab is not active therefore cannot overwrite the editor with another kind
            // of entry.
            if (sender == dgBibliothekMedikamente && rbMedikamente?.IsChecked == true)
            {
                if (dgBibliothekMedikamente.SelectedItem is RezeptItemWrapper m) LoadMedWrapperIntoBottomEditor(m, false);
            }
            else if (sender == dgBibliothekTinkturen && rbTinkturen?.IsChecked == true)
            {
                if (dgBibliothekTinkturen.SelectedItem is RezeptItemWrapper m) LoadMedWrapperIntoBottomEditor(m, true);
            }
            else if (sender == dgBibliothekTherapie && rbTherapie?.IsChecked == true)
            {
                if (dgBibliothekTherapie.SelectedItem is TherapieItem t) LoadTherapieIntoBottomEditor(t);
            }
            else if (sender == dgBibliothekHausaufgaben && rbOrdnungstherapie?.IsChecked == true)
            {
                if (dgBibliothekHausaufgaben.SelectedItem is HausaufgabeItem h) LoadOrdnungIntoBottomEditor(h);
            }
        }

        private void BtnCloseBottomEditor_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the panel. The fields and editing references stay as they were until the
            // next load.
            if (bdrBottomEditor != null) bdrBottomEditor.Visibility = Visibility.Collapsed;
        }

        // Dynamische Dosierungslogik für Bibliothek-Editor (Dosierung dynamisch aus Schema ableiten)
        private void BibMedSchema_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateBibMedDosierungFromSchema(sender);
        }

        private void BibMedSchema_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // WPF raises SelectionChanged before ComboBox.Text takes the new value, so this path
            // asks the method to read SelectedItem instead of Text.
            UpdateBibMedDosierungFromSchema(sender, fromSelectionChanged: true);
        }

        private void BibMedSchema_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateBibMedDosierungFromSchema(sender);
        }

        /// <summary>
        /// Rebuilds the medication dosage text from the four schema boxes (Mo, Mi, Ab, Na), the
        /// unit and the intake time. It does nothing while a load is running.
        /// </summary>
        private void UpdateBibMedDosierungFromSchema(object? sender = null, bool fromSelectionChanged = false)
        {
            if (_isUpdatingBottomEditor) return;

            string mo = txtBibMedMo.Text.Trim();
            string mi = txtBibMedMi.Text.Trim();
            string ab = txtBibMedAb.Text.Trim();
            string na = txtBibMedNa.Text.Trim();
            // SelectedItem is used only when this combo box raised the event and its item is a
            // string. Otherwise the typed Text is used, with null treated as empty.
            string einheit = fromSelectionChanged && sender == cmbBibMedEinheit && cmbBibMedEinheit.SelectedItem is string s ? s.Trim() : (cmbBibMedEinheit.Text?.Trim() ?? "");
            string zeit = fromSelectionChanged && sender == cmbBibMedZeitpunkt && cmbBibMedZeitpunkt.SelectedItem is string t ? t.Trim() : (cmbBibMedZeitpunkt.Text?.Trim() ?? "");

            bool hasSchema = !string.IsNullOrWhiteSpace(mo) || !string.IsNullOrWhiteSpace(mi) || !string.IsNullOrWhiteSpace(ab) || !string.IsNullOrWhiteSpace(na);
            string currentDosDisplay = txtBibMedDosierung.Text?.Trim() ?? "";

            // With no schema value and no intake time, no new schema line is built. Instead, a
            // leading line that RezeptItem.IsPureSchemaLine accepts is removed, and any free-text
            // lines after it are kept.
            if (!hasSchema && string.IsNullOrWhiteSpace(zeit))
            {
                if (!string.IsNullOrEmpty(currentDosDisplay))
                {
                    // Line endings are normalized first, so splitting on '\n' leaves no stray '\r'
                    // that could stop the first line from being recognized.
                    var lines = currentDosDisplay.Replace("\r\n", "\n").Split('\n').ToList();
                    if (lines.Count > 0 && RezeptItem.IsPureSchemaLine(lines[0]))
                    {
                        lines.RemoveAt(0);
                        // The remaining lines are rejoined with Environment.NewLine and trimmed.
                        // For example, two lines of which the first is a pure schema line become
                        // just the second line.
                        txtBibMedDosierung.Text = string.Join(Environment.NewLine, lines).Trim();
                    }
                }
                return;
            }

            // ApplySchemaToDosierung receives the current text, so any non-schema lines the user
            // wrote can be carried into the result.
            string newDisplay = RezeptItem.ApplySchemaToDosierung(currentDosDisplay, mo, mi, ab, na, einheit, zeit);
            // The text is written only when it changes by ordinal comparison. This avoids an extra
            // TextChanged event and a caret reset on the dosage box for identical text.
            if (!string.Equals(currentDosDisplay, newDisplay, StringComparison.Ordinal))
            {
                txtBibMedDosierung.Text = newDisplay;
            }
        }

        private void BtnInsertMixTemplateLine_Click(object sender, RoutedEventArgs e)
        {
            string template = "• 20 ml  [Kraut / Urtinktur]";
            if (string.IsNullOrWhiteSpace(txtBibMixZusammensetzung.Text))
            {
                txtBibMixZusammensetzung.Text = template;
            }
            else
            {
                // The existing text is trimmed at the end before the new line is added, so
                // repeated clicks do not pile up blank lines.
                txtBibMixZusammensetzung.Text = txtBibMixZusammensetzung.Text.TrimEnd() + Environment.NewLine + template;
            }
            txtBibMixZusammensetzung.Focus();
            // The caret is put at the end of the text, right after the inserted template, so the
            // user can overwrite the placeholder next.
            txtBibMixZusammensetzung.CaretIndex = txtBibMixZusammensetzung.Text.Length;
        }

        private void BtnCalcMixTotal_Click(object sender, RoutedEventArgs e)
        {
            string input = txtBibMixZusammensetzung.Text ?? "";
            if (string.IsNullOrWhiteSpace(input)) return;

            // Matches a number with an optional dot or comma decimal part, optional whitespace,
            // then a unit, ignoring case. For example, "• 20 ml A", "• 12,5 ml B" and "• 5 g C"
            // give three matches.
            var matches = Regex.Matches(input, @"(?<val>\d+(?:[.,]\d+)?)\s*(?<unit>ml|g|mg|Tr\.|Tropfen)\b", RegexOptions.IgnoreCase);
            double totalMl = 0;
            double totalGr = 0;

            foreach (Match m in matches)
            {
                // The comma is turned into a dot and the number is parsed with the invariant
                // culture, so "12,5" reads as 12.5 whatever the system locale is.
                if (double.TryParse(m.Groups["val"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                {
                    string u = m.Groups["unit"].Value.ToLowerInvariant();
                    // Amounts in mg, Tr. or Tropfen are matched but not summed. Only ml and g
                    // count toward the totals.
                    if (u == "ml") totalMl += val;
                    else if (u == "g") totalGr += val;
                }
            }

            // The three example lines give 32.5 ml and 5 g, which the current culture formats as,
            // for example, "32.5 ml / 5 g". When both totals are zero, the Menge box is left
            // unchanged.
            if (totalMl > 0 && totalGr > 0) txtBibMixMenge.Text = $"{totalMl:0.##} ml / {totalGr:0.##} g";
            else if (totalMl > 0) txtBibMixMenge.Text = $"{totalMl:0.##} ml";
            else if (totalGr > 0) txtBibMixMenge.Text = $"{totalGr:0.##} g";
        }

        /// <summary>
        /// The checked tab decides which link box is read. If no other radio button is checked, the
        /// medication link is used.
        /// </summary>
        private string GetActiveBottomEditorLinkText()
        {
            if (rbTinkturen?.IsChecked == true) return txtBibMixLink?.Text?.Trim() ?? "";
            if (rbTherapie?.IsChecked == true) return txtBibTherapieLink?.Text?.Trim() ?? "";
            if (rbOrdnungstherapie?.IsChecked == true) return txtBibOrdnungLink?.Text?.Trim() ?? "";
            return txtBibMedLink?.Text?.Trim() ?? "";
        }

        private void BibEditorLink_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (btnOpenEditorLink == null) return;
            string url = GetActiveBottomEditorLinkText();
            btnOpenEditorLink.Visibility = !string.IsNullOrWhiteSpace(url) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnOpenEditorLink_Click(object sender, RoutedEventArgs e)
        {
            string url = GetActiveBottomEditorLinkText();
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            try 
            { 
                // UseShellExecute hands the URL to the system's default handler. Any exception is
                // swallowed, so a link that cannot be opened just does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); 
            } 
            catch { }
        }

        // Hält den aktuellen Behandlungsplan und die Patientenmedikation synchron mit dem bearbeiteten Bibliothekseintrag
        private void SyncMedicationToPlanAndPatientMeds(RezeptItem item, string oldName)
        {
            // oldName lets entries that were saved under the entry's previous name still be found
            // after a rename.
            if (item == null || string.IsNullOrWhiteSpace(item.Praeparat)) return;
            // The dosage copied everywhere follows the same rule as the editor: the full display
            // text if present, otherwise Dosierung.
            string newDos = string.IsNullOrWhiteSpace(item.VollstaendigeDosierungDisplay) ? (item.Dosierung ?? string.Empty) : item.VollstaendigeDosierungDisplay;

            // Matches by the new or the old name, ignoring case. Only the first matching patient
            // medication is updated.
            var pMed = _patientMeds.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Praeparat) &&
                (m.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase) ||
                 (!string.IsNullOrWhiteSpace(oldName) && m.Praeparat.Equals(oldName, StringComparison.OrdinalIgnoreCase))));
            if (pMed != null)
            {
                pMed.Praeparat = item.Praeparat;
                pMed.PZN = item.PZN ?? string.Empty;
                pMed.Menge = item.Menge ?? string.Empty;
                pMed.Darreichungsform = item.Darreichungsform ?? string.Empty;
                pMed.Einheit = item.Einheit ?? string.Empty;
                pMed.SchemaMo = item.SchemaMo ?? string.Empty;
                pMed.SchemaMi = item.SchemaMi ?? string.Empty;
                pMed.SchemaAb = item.SchemaAb ?? string.Empty;
                pMed.SchemaNa = item.SchemaNa ?? string.Empty;
                pMed.Einnahmezeitpunkt = item.Einnahmezeitpunkt ?? string.Empty;
                pMed.Dosierung = newDos;
                pMed.Zusammensetzung = item.Zusammensetzung ?? string.Empty;
                // The library entry's Beschreibung is stored in the patient medication's
                // Bemerkung.
                pMed.Bemerkung = item.Beschreibung ?? string.Empty;
                pMed.Link = item.Link ?? string.Empty;
                pMed.EnsureSchemaParsed();
            }

            bool foundInPlan = false;
            bool isMischung = item.IsMischung;
            string nb1 = (item.Zusammensetzung ?? string.Empty).Trim();

            // Beschreibung bereinigen: Zutaten und dynamische Dosierung entfernen
            string freshDescRaw = (item.Beschreibung ?? string.Empty).Trim();
            string desc;
            // For a mixture that has a composition, lines that duplicate the composition or the
            // dosage are removed from the description by RezeptItem.RemoveDuplicateLines, and the
            // composition is then placed first. If nothing is left, the composition alone becomes
            // the description.
            if (isMischung && !string.IsNullOrEmpty(nb1))
            {
                string cleaned = RezeptItem.RemoveDuplicateLines(freshDescRaw, nb1);
                cleaned = RezeptItem.RemoveDuplicateLines(cleaned, newDos);
                desc = string.IsNullOrEmpty(cleaned) ? nb1 : nb1 + "\n" + cleaned;
            }
            else
            {
                desc = RezeptItem.RemoveDuplicateLines(freshDescRaw, newDos);
            }

            // Unlike the patient medication, every matching plan entry is updated. Entries with a
            // blank ItemType are treated as medications.
            foreach (var pi in AktuellerPlan)
            {
                if ((string.IsNullOrWhiteSpace(pi.ItemType) || string.Equals(pi.ItemType, "Medication", StringComparison.OrdinalIgnoreCase)) &&
                    !string.IsNullOrWhiteSpace(pi.Title) &&
                    (pi.Title.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase) ||
                     (!string.IsNullOrWhiteSpace(oldName) && pi.Title.Equals(oldName, StringComparison.OrdinalIgnoreCase))))
                {
                    pi.Title = item.Praeparat;
                    pi.PZN = item.PZN ?? string.Empty;
                    pi.Menge = item.Menge ?? string.Empty;
                    pi.Dosierung = newDos;
                    // A blank description or link never clears the value a plan entry already has.
                    if (!string.IsNullOrWhiteSpace(desc)) pi.Description = desc;
                    if (!string.IsNullOrWhiteSpace(item.Link)) pi.Link = item.Link;
                    foundInPlan = true;
                }
            }

            // The list is refreshed and marked unsaved only when a plan entry changed. An update
            // to a patient medication alone triggers neither.
            if (foundInPlan)
            {
                lvPlan?.Items.Refresh();
                MarkAsUnsaved();
            }
        }
    }
}

/*
 * Turns library entries (medications and blends, therapies, self-care tasks) into PlanItem entries
 * in AktuellerPlan, lets the user reorder or remove them, and prepares the bottom library editor.
 * An entry reaches the plan in one of three ways: a row button, a double-click on a library grid,
 * or a drag from a grid onto lvPlan. LvPlan_Drop turns the pointer position into an index with
 * GetCurrentDropIndex and passes it to the matching Add method, or moves the entry when a plan row
 * itself was dragged. The Add methods first save the bottom editor when the entry being added is
 * the one open in it, so the entry's fields are read afterwards. Drag handling shares _draggedItem
 * and _dragStartPoint: they are set on mouse down and cleared once a drag starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public partial class PlanBuilderWindow : Wpf.Ui.Controls.FluentWindow
    {
        // ═══════════════════════════════════════════════════════════════
        // Hausaufgaben-Baustein hinzufügen
        // ═══════════════════════════════════════════════════════════════
        private void AddHausaufgabeToPlan(HausaufgabeItem item, int targetIndex = -1)
        {
            // Saving happens only when the visible editor is on the self-care tab and holds this
            // same item; this runs before any of the item's fields are read below.
            if (bdrBottomEditor != null && bdrBottomEditor.Visibility == Visibility.Visible && 
                rbOrdnungstherapie?.IsChecked == true && _editingOrdnungItem == item)
            {
                TrySaveBottomEditorItem(false);
            }

            // An empty or whitespace category falls back to "Ordnungstherapie". The duration
            // becomes the subtitle, or an empty string when it is blank.
            string kategorie = string.IsNullOrWhiteSpace(item.Kategorie) ? "Ordnungstherapie" : item.Kategorie;
            string subtitle = !string.IsNullOrWhiteSpace(item.Dauer) ? item.Dauer : string.Empty;

            var planItem = new PlanItem
            {
                Kategorie = kategorie,
                Title = item.Titel,
                Subtitle = subtitle,
                Description = item.Inhalt,
                Link = item.Link ?? string.Empty,
                ItemType = "Task"
            };

            // Same index rule as InsertIntoPlan. For example, with Count 3, index 3 appends at the
            // end, while 4 or the default -1 also append.
            if (targetIndex >= 0 && targetIndex <= AktuellerPlan.Count)
            {
                AktuellerPlan.Insert(targetIndex, planItem);
            }
            else
            {
                AktuellerPlan.Add(planItem);
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // Medikament / Tinktur und Therapie-Baustein hinzufügen
        // ═══════════════════════════════════════════════════════════════
        private void AddMedikamentToPlan(RezeptItemWrapper wrapper, int insertIndex = -1)
        {
            // As for self-care entries, an entry open in the editor is saved first.
            if (bdrBottomEditor != null && bdrBottomEditor.Visibility == Visibility.Visible &&
                ((rbMedikamente?.IsChecked == true && _editingMedWrapper == wrapper) ||
                 (rbTinkturen?.IsChecked == true && _editingMixWrapper == wrapper)))
            {
                TrySaveBottomEditorItem(false);
            }

            // Dosierung comes from the wrapper rather than from the wrapped item, so the plan
            // entry shows the wrapper's dosage text.
            var med = wrapper.Item;
            string dos = wrapper.Dosierung;
            // The description drops lines repeating the dosage; blends lead with their
            // composition, as in SyncMedicationToPlanAndPatientMeds.
            string desc = RezeptItem.RemoveDuplicateLines((med.Beschreibung ?? string.Empty).Trim(), dos);
            // Null descriptions and compositions are trimmed to empty strings, so the checks below
            // never see null.
            string nb = (med.Zusammensetzung ?? string.Empty).Trim();
            // Only blends with a non-empty composition are reshaped. For example, composition
            // "Melisse 20 ml" and a cleaned description "abends" give "Melisse 20 ml\nabends", and
            // an empty cleaned description gives just "Melisse 20 ml".
            if (med.IsMischung && !string.IsNullOrEmpty(nb))
            {
                string cleaned = RezeptItem.RemoveDuplicateLines(desc, nb);
                desc = string.IsNullOrEmpty(cleaned) ? nb : nb + "\n" + cleaned;
            }

            // Null library fields become empty strings. Kategorie is taken from the wrapper as is,
            // with no fallback, unlike the other two Add methods.
            var planItem = new PlanItem
            {
                Kategorie = wrapper.Kategorie,
                Title = med.Praeparat ?? string.Empty,
                PZN = med.PZN ?? string.Empty,
                Menge = med.Menge ?? string.Empty,
                Dosierung = dos,
                Description = desc,
                Link = med.Link ?? string.Empty,
                ItemType = "Medication"
            };
            InsertIntoPlan(planItem, insertIndex);
        }

        /// <summary>
        /// Builds a "Therapy" entry from a library therapy block. An empty category becomes
        /// "Therapie", and the intake text becomes the description.
        /// </summary>
        private void AddTherapieToPlan(TherapieItem item, int insertIndex = -1)
        {
            // Saves the bottom editor first, but only when it is visible on the therapy tab and
            // holds this very item.
            if (bdrBottomEditor != null && bdrBottomEditor.Visibility == Visibility.Visible &&
                rbTherapie?.IsChecked == true && _editingTherapieItem == item)
            {
                TrySaveBottomEditorItem(false);
            }

            // Non-medication entries carry dosage and duration in the subtitle.
            var planItem = new PlanItem
            {
                Kategorie = string.IsNullOrWhiteSpace(item.Kategorie) ? "Therapie" : item.Kategorie,
                Title = item.Praeparat,
                Subtitle = item.DosierungDauerDisplay,
                Description = item.Einnahme,
                Link = item.Link ?? string.Empty,
                ItemType = "Therapy"
            };
            InsertIntoPlan(planItem, insertIndex);
        }

        /// <summary>
        /// Inserts at the index, or appends when it is -1 or outside 0..Count.
        /// </summary>
        private void InsertIntoPlan(PlanItem planItem, int insertIndex)
        {
            // With Count 4, index 0 puts the entry first and index 4 appends it. Indexes 5 and -1
            // also append.
            if (insertIndex >= 0 && insertIndex <= AktuellerPlan.Count)
                AktuellerPlan.Insert(insertIndex, planItem);
            else
                AktuellerPlan.Add(planItem);
        }

        /// <summary>
        /// Re-applies the search filter to the library list of the checked tab.
        /// </summary>
        private void RefreshActiveLibraryView()
        {
            // No view is refreshed while _isInitializing is set. Otherwise exactly one view is
            // refreshed, and the medication view is the fallback when none of the other three tabs
            // is checked.
            if (_isInitializing) return;
            if (rbTinkturen?.IsChecked == true) _tinkturenView?.Refresh();
            else if (rbTherapie?.IsChecked == true) _therapieView?.Refresh();
            else if (rbOrdnungstherapie?.IsChecked == true) _hausaufgabenView?.Refresh();
            else _medikamenteView?.Refresh();
        }

        private void TxtBibSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The trimmed text is stored before the refresh, so the refresh already sees the new
            // filter. A missing sender or null text becomes an empty filter.
            _cachedSearchFilter = (sender as TextBox)?.Text?.Trim() ?? string.Empty;
            RefreshActiveLibraryView();
        }

        /// <summary>
        /// Opens the editor on the active tab with its fields reset for a new library entry.
        /// </summary>
        private void BtnNewBibItem_Click(object sender, RoutedEventArgs e) => OpenBottomEditorForActiveTab(clearForNew: true);

        private void BtnAddMedikamentToPlan_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their library entry as DataContext. Any other sender or data type
            // is ignored.
            if (sender is Button btn && btn.DataContext is RezeptItemWrapper wrapper)
            {
                AddMedikamentToPlan(wrapper);
            }
        }

        /// <summary>
        /// Uses the grid's current selection rather than the row under the pointer. With nothing
        /// selected, nothing is added.
        /// </summary>
        private void DgBibliothekMedikamente_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgBibliothekMedikamente.SelectedItem is RezeptItemWrapper wrapper)
            {
                AddMedikamentToPlan(wrapper);
            }
        }

        /// <summary>
        /// Tincture rows use the same wrapper type as medications, so they take the same path into
        /// the plan.
        /// </summary>
        private void DgBibliothekTinkturen_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgBibliothekTinkturen.SelectedItem is RezeptItemWrapper wrapper)
            {
                AddMedikamentToPlan(wrapper);
            }
        }

        /// <summary>
        /// Row button in the therapy grid. Only a TherapieItem DataContext is added.
        /// </summary>
        private void BtnAddTherapieToPlan_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TherapieItem item)
            {
                AddTherapieToPlan(item);
            }
        }

        /// <summary>
        /// Double-click adds the selected therapy block, if any, at the end of the plan.
        /// </summary>
        private void DgBibliothekTherapie_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgBibliothekTherapie.SelectedItem is TherapieItem item)
            {
                AddTherapieToPlan(item);
            }
        }

        /// <summary>
        /// Row button in the self-care grid. Only a HausaufgabeItem DataContext is added.
        /// </summary>
        private void BtnAddHausaufgabeToPlan_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is HausaufgabeItem item)
            {
                AddHausaufgabeToPlan(item);
            }
        }

        /// <summary>
        /// Double-click adds the selected self-care entry, if any, at the end of the plan.
        /// </summary>
        private void DgBibliothekHausaufgabe_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgBibliothekHausaufgaben.SelectedItem is HausaufgabeItem item)
            {
                AddHausaufgabeToPlan(item);
            }
        }

        /// <summary>
        /// Moves an item by delta positions within its collection and reports whether it moved. It
        /// returns false for a null item, an item not in the collection, or a target outside
        /// 0..Count-1. For example, the first item with delta -1 gives -1, and the last of 4 items
        /// with delta +1 gives 4; neither moves. Callers reselect or persist only on true.
        /// </summary>
        private static bool MoveItemInCollection<T>(ObservableCollection<T> collection, T item, int delta)
        {
            if (item == null)
            {
                return false;
            }

            int oldIndex = collection.IndexOf(item);
            if (oldIndex < 0)
            {
                return false;
            }

            int newIndex = oldIndex + delta;
            if (newIndex < 0 || newIndex >= collection.Count)
            {
                return false;
            }

            collection.Move(oldIndex, newIndex);
            return true;
        }

        // =====================================================================
        // EVENT-HANDLER BUTTONS & DRAG&DROP IM PLAN
        // =====================================================================

        private void BtnRemoveFromPlan_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PlanItem item)
            {
                // Removes the first entry equal to the row's PlanItem. Nothing happens if it is no
                // longer in the plan.
                AktuellerPlan.Remove(item);
            }
        }

        private void BtnMovePlanItemUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not PlanItem item)
            {
                return;
            }

            // The moved entry is reselected only when it really moved, so a click at the top or
            // bottom leaves the selection alone.
            if (MoveItemInCollection(AktuellerPlan, item, -1))
            {
                lvPlan.SelectedItem = item;
            }
        }

        private void BtnMovePlanItemDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not PlanItem item)
            {
                return;
            }

            if (MoveItemInCollection(AktuellerPlan, item, 1))
            {
                lvPlan.SelectedItem = item;
            }
        }

        private void BtnMoveTemplateItemUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not PlanItem item)
            {
                return;
            }

            // The template chain is saved with SpeicherePlanKetten only after a real move. A click
            // at either end neither saves nor changes the selection.
            if (MoveItemInCollection(CurrentTemplateItems, item, -1))
            {
                dgTemplateItems.SelectedItem = item;
                SpeicherePlanKetten();
            }
        }

        private void BtnMoveTemplateItemDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not PlanItem item)
            {
                return;
            }

            // Same as moving up, but one step later. Nothing happens if the item is already last.
            if (MoveItemInCollection(CurrentTemplateItems, item, 1))
            {
                dgTemplateItems.SelectedItem = item;
                SpeicherePlanKetten();
            }
        }

        private void BtnAddEmpty_Click(object sender, RoutedEventArgs e)
        {
            // Appends a PlanItem with its default values, for the user to fill in the plan.
            AktuellerPlan.Add(new PlanItem());
        }

        private void BtnSort_Click(object sender, RoutedEventArgs e)
        {
            // Sorts by category and then title using the default string comparer; OrderBy keeps
            // ties in their current order. The list is rebuilt by Clear and Add on the same
            // collection, so bindings to AktuellerPlan stay in place.
            var sorted = AktuellerPlan.OrderBy(x => x.Kategorie).ThenBy(x => x.Title).ToList();
            AktuellerPlan.Clear();
            foreach (var item in sorted) AktuellerPlan.Add(item);
        }

        /// <summary>
        /// Walks up the visual tree from child, and returns child itself if it is already a T.
        /// Returns null when no ancestor matches or child is null; the null! only silences the
        /// nullable warning, so callers must check for null.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed)
                    return typed;

                child = VisualTreeHelper.GetParent(child);
            }

            return null!;
        }

        private static bool IsInsideInteractiveControl(DependencyObject? source)
        {
            // A press inside a button, a text box or a scrollbar counts as interaction, so it must
            // not start a drag.
            return FindVisualParent<ButtonBase>(source) != null
                || FindVisualParent<TextBoxBase>(source) != null
                || FindVisualParent<ScrollBar>(source) != null;
        }

        private void DgBibliothek_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing _draggedItem means a later mouse move after such a click cannot start a
            // drag left over from an earlier press.
            if (IsInsideInteractiveControl(e.OriginalSource as DependencyObject))
            {
                _draggedItem = null;
                return;
            }

            // The position is taken relative to the window (null), the same way the move handler
            // measures it, so the two points can be compared.
            _dragStartPoint = e.GetPosition(null);

            var row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
            // Stays null when the press is outside any row, for example on a header, and then no
            // drag starts.
            _draggedItem = row?.Item;
        }

        private void DgBibliothek_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedItem == null)
                return;

            Point mousePos = e.GetPosition(null);
            // The drag starts only after the pointer has moved past the system minimum drag
            // distance on either axis, so ordinary clicks and double-clicks do not start drags.
            Vector diff = _dragStartPoint - mousePos;

            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                object draggedObject = _draggedItem;
                // Cleared before DoDragDrop, which blocks until the drop ends, so later mouse
                // moves cannot start a second drag. The data format is the item's runtime type,
                // which is how LvPlan_Drop tells medications, therapies and self-care entries
                // apart.
                _draggedItem = null;

                if (sender is DependencyObject source)
                {
                    DragDrop.DoDragDrop(source, new System.Windows.DataObject(draggedObject.GetType(), draggedObject), DragDropEffects.Copy);
                }
            }
        }

        private void DragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsInsideInteractiveControl(e.OriginalSource as DependencyObject))
            {
                _draggedItem = null;
                return;
            }

            _dragStartPoint = e.GetPosition(null);
            // Plan rows are dragged only by their handle, whose DataContext is the PlanItem.
            _draggedItem = (sender as FrameworkElement)?.DataContext as PlanItem;
        }

        private void DragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The pressed item must be a PlanItem and the same object as this handle's
            // DataContext. A library item or an item pressed on another row therefore does not
            // start a plan drag.
            if (e.LeftButton == MouseButtonState.Pressed &&
                sender is FrameworkElement frameworkElement &&
                _draggedItem is PlanItem item &&
                ReferenceEquals(item, frameworkElement.DataContext))
            {
                Point mousePos = e.GetPosition(null);
                Vector diff = _dragStartPoint - mousePos;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    _draggedItem = null;
                    // The effect is Copy even for reordering; LvPlan_Drop moves the existing entry
                    // rather than adding a copy.
                    DragDrop.DoDragDrop(frameworkElement, new System.Windows.DataObject(typeof(PlanItem), item), DragDropEffects.Copy);
                }
            }
        }

        private void LvPlan_DragOver(object sender, DragEventArgs e)
        {
            // Only the four types this window drags are accepted; anything else shows the no-drop
            // cursor. Handled keeps the chosen Effects from being overridden further along the
            // route.
            if (e.Data.GetDataPresent(typeof(PlanItem))
                || e.Data.GetDataPresent(typeof(TherapieItem))
                || e.Data.GetDataPresent(typeof(RezeptItemWrapper))
                || e.Data.GetDataPresent(typeof(HausaufgabeItem)))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void LvPlan_Drop(object sender, DragEventArgs e)
        {
            if (sender is ListView listView)
            {
                // The position is in list coordinates, matching the row positions that
                // GetCurrentDropIndex computes.
                int dropIndex = GetCurrentDropIndex(e.GetPosition(listView), listView);
                if (dropIndex < 0) // Falls kein Zielbaustein gefunden wird (z.B. am leeren Rand)
                {
                    dropIndex = AktuellerPlan.Count;
                }

                // A plan row is checked first, so dropping a plan entry reorders it and does not
                // add anything.
                if (e.Data.GetDataPresent(typeof(PlanItem)))
                {
                    var droppedItem = e.Data.GetData(typeof(PlanItem)) as PlanItem;
                    if (droppedItem != null && AktuellerPlan.Count > 0)
                    {
                        // Moving an item forward shifts the later items up by one, so the target
                        // drops by one. For example, with 5 items, item 1 dropped above row 4
                        // gives dropIndex 4, then newIndex 3, and Move(1, 3) places it just before
                        // the former row 4. Dropping past the end gives 5, then 4, which is the
                        // last slot after the clamp.
                        int oldIndex = AktuellerPlan.IndexOf(droppedItem);
                        int newIndex = dropIndex;
                        if (newIndex > oldIndex) newIndex--;
                        newIndex = Math.Clamp(newIndex, 0, AktuellerPlan.Count - 1);

                        // An item not found in the plan (oldIndex -1), or a drop onto its own
                        // position, changes nothing.
                        if (oldIndex >= 0 && oldIndex != newIndex)
                        {
                            AktuellerPlan.Move(oldIndex, newIndex);
                            lvPlan.SelectedItem = droppedItem;
                        }
                    }
                }
                else if (e.Data.GetDataPresent(typeof(RezeptItemWrapper)))
                {
                    var wrapper = e.Data.GetData(typeof(RezeptItemWrapper)) as RezeptItemWrapper;
                    if (wrapper != null)
                    {
                        // Library drops insert at the computed index. The Add methods append when
                        // the index is out of range.
                        AddMedikamentToPlan(wrapper, dropIndex);
                    }
                }
                else if (e.Data.GetDataPresent(typeof(TherapieItem)))
                {
                    var therapie = e.Data.GetData(typeof(TherapieItem)) as TherapieItem;
                    if (therapie != null)
                    {
                        AddTherapieToPlan(therapie, dropIndex);
                    }
                }
                else if (e.Data.GetDataPresent(typeof(HausaufgabeItem)))
                {
                    var hausaufgabe = e.Data.GetData(typeof(HausaufgabeItem)) as HausaufgabeItem;
                    if (hausaufgabe != null)
                    {
                        AddHausaufgabeToPlan(hausaufgabe, dropIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the first row whose vertical center is at or below the pointer, so
        /// the drop goes in front of that row. For example, rows spanning 0–40 and 40–80 have
        /// centers 20 and 60, so a pointer at y 50 gives 1. Rows without a generated container or
        /// with zero height are skipped. Below every center, it returns Items.Count, which means
        /// append.
        /// </summary>
        private int GetCurrentDropIndex(Point dropPosition, ListView listView)
        {
            for (int i = 0; i < listView.Items.Count; i++)
            {
                // Ignoriere unsichtbare (leere Drag-Platzhalter)
                if (listView.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem lvi && lvi.ActualHeight > 0)
                {
                    // The row's top edge is converted into list coordinates, the same space as
                    // dropPosition.
                    var transform = lvi.TranslatePoint(new Point(0, 0), listView);
                    double centerY = transform.Y + (double)lvi.ActualHeight / 2;
                    if (dropPosition.Y <= centerY)
                    {
                        return i;
                    }
                }
            }
            return listView.Items.Count;
        }

        // =====================================================================
        // DIREKTER INLINE-INTELLIGENZ-EDITOR INITIALISIERUNG
        // =====================================================================

        private void InitialisiereBottomEditorDropdowns()
        {
            // Each dropdown is filled only if its control exists. The leading empty string in some
            // lists lets the field be left blank.
            if (cmbBibMedForm != null)
            {
                cmbBibMedForm.ItemsSource = new[]
                {
                    "", "Tropfen", "Tabletten", "Kapseln", "Globuli", "Pulver", "Salbe / Creme", "Ampullen", "Saft / Sirup", "Spray", "Zäpfchen", "Tee"
                };
            }

            if (cmbBibMixForm != null)
            {
                cmbBibMixForm.ItemsSource = new[]
                {
                    "Tinktur", "Urtinktur-Mischung", "Spagyrik-Mischung", "Teemischung", "Rezeptur / Salbe", "Tropfen-Mischung", "Pulver-Mischung"
                };
            }

            if (cmbBibMedEinheit != null)
            {
                cmbBibMedEinheit.ItemsSource = new[]
                {
                    "", "Tr.", "Tbl.", "Kps.", "Glob.", "TL", "EL", "Messlöffel", "Beutel", "ml", "g", "Hub", "Amp."
                };
                // Editable ComboBoxes raise TextChanged from their inner TextBox. Listening to the
                // bubbling event here means typed text calls BibMedSchema_TextChanged as well as
                // picked items.
                cmbBibMedEinheit.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(BibMedSchema_TextChanged));
            }

            if (cmbBibMedZeitpunkt != null)
            {
                cmbBibMedZeitpunkt.ItemsSource = new[]
                {
                    "", "vor dem Essen", "zum Essen", "nach dem Essen", "nüchtern", "zwischen den Mahlzeiten", "vor dem Schlafengehen", "bei Bedarf", "in etwas Wasser"
                };
                cmbBibMedZeitpunkt.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(BibMedSchema_TextChanged));
            }

            if (cmbBibTherapieKat != null)
            {
                cmbBibTherapieKat.ItemsSource = new[]
                {
                    "Infusion", "Infusionstherapie", "Akupunktur", "Injektion", "Ausleitung", "Manuelle Therapie", "Darmsanierung", "Phytotherapie", "Mikronährstoffe", "Ernährung", "Bewegung & Sport", "Schlaf & Regeneration", "Stress & Achtsamkeit", "Wickel & Hydrotherapie", "Alltag & Lebensstil", "Ordnungstherapie", "Sonstige Therapie"
                };
            }

            // The column widening and the scroll fixes below run only when the self-care category
            // dropdown exists. The grid is found two parents above the therapy dropdown and must
            // have at least three columns.
            if (cmbBibOrdnungKat != null)
            {
                // Verbreiterung der Spalte für das Dropdown zur Vermeidung abgeschnittener Einträge:
                if (cmbBibTherapieKat?.Parent is FrameworkElement border && border.Parent is Grid grid && grid.ColumnDefinitions.Count >= 3)
                {
                    // Bibliotheks-Spalte auf 1.55*, Editor-Spalte auf 1.85*
                    grid.ColumnDefinitions[0].Width = new GridLength(1.55, GridUnitType.Star);
                    // Column 1, between the library and the editor, keeps its width.
                    grid.ColumnDefinitions[2].Width = new GridLength(1.85, GridUnitType.Star);
                }

                // AttachEditableComboBoxScrollFix für alle Dropdowns im Editor aktivieren
                AttachEditableComboBoxScrollFix(cmbBibTherapieKat);
                // Calling this for a missing control is harmless because the method returns early
                // on null.
                AttachEditableComboBoxScrollFix(cmbBibOrdnungKat);
                AttachEditableComboBoxScrollFix(cmbBibMedForm);
                AttachEditableComboBoxScrollFix(cmbBibMixForm);
                AttachEditableComboBoxScrollFix(cmbBibMedEinheit);
                AttachEditableComboBoxScrollFix(cmbBibMedZeitpunkt);

                cmbBibOrdnungKat.ItemsSource = new[]
                {
                    "Ernährung", "Lebensstil & Alltag", "Wickel & Auflagen", "Bewegung & Atmung", "Schlaf & Regeneration", "Wasser & Trinkmenge", "Hausaufgabe", "Sonstiges"
                };
            }
        }

        /// <summary>
        /// Keeps the text of an editable ComboBox scrolled to its start, so long entries show their
        /// beginning. This is done when the selection changes, when the dropdown closes, when focus
        /// is lost and when the control loads. Each call adds new handlers, so it should run once
        /// per ComboBox.
        /// </summary>
        private void AttachEditableComboBoxScrollFix(ComboBox? cmb)
        {
            if (cmb == null) return;

            cmb.SelectionChanged += (s, e) =>
            {
                if (cmb.IsEditable && cmb.IsTextSearchEnabled)
                {
                    // Deferred with BeginInvoke so ScrollToHome runs after the current selection
                    // event has finished, at Input priority. It only applies when text search is
                    // also enabled.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var textBox = VisualTreeExtensions.FindVisualChild<TextBox>(cmb);
                        if (textBox != null)
                        {
                            textBox.ScrollToHome();
                        }
                    }), DispatcherPriority.Input);
                }
            };

            cmb.DropDownClosed += (s, e) =>
            {
                if (cmb.IsEditable)
                {
                    // Deferred at Render priority, so it runs after the current DropDownClosed
                    // event has been handled.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var textBox = VisualTreeExtensions.FindVisualChild<TextBox>(cmb);
                        if (textBox != null)
                        {
                            textBox.ScrollToHome();
                        }
                    }), DispatcherPriority.Render);
                }
            };

            cmb.LostKeyboardFocus += (s, e) =>
            {
                if (cmb.IsEditable)
                {
                    // Runs right away because focus loss needs no later pass. It does nothing if
                    // no TextBox is found inside.
                    var textBox = VisualTreeExtensions.FindVisualChild<TextBox>(cmb);
                    if (textBox != null)
                    {
                        textBox.ScrollToHome();
                    }
                }
            };

            cmb.Loaded += (s, e) =>
            {
                if (cmb.IsEditable)
                {
                    // Loaded sets the starting scroll position for text that is already there when
                    // the editor is shown.
                    var textBox = VisualTreeExtensions.FindVisualChild<TextBox>(cmb);
                    if (textBox != null)
                    {
                        textBox.ScrollToHome();
                    }
                }
            };
        }

        private void ShowPlanSnackbar(string title, string message)
        {
            // Any exception while building or showing the snackbar is swallowed, so a failed
            // notice never interrupts the caller. Nothing is shown when the presenter is missing.
            try
            {
                if (PlanSnackbarPresenter != null)
                {
                    var snackbar = new Wpf.Ui.Controls.Snackbar(PlanSnackbarPresenter);
                    snackbar.Title = title;
                    snackbar.Content = message;
                    snackbar.Appearance = Wpf.Ui.Controls.ControlAppearance.Success;
                    snackbar.Icon = new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark24);
                    // Success style with a checkmark, dismissed after three seconds.
                    snackbar.Timeout = TimeSpan.FromSeconds(3);
                    snackbar.Show();
                }
            }
            catch
            {
            }
        }

        private void OpenBottomEditorForActiveTab(bool clearForNew)
        {
            if (bdrBottomEditor == null) return;
            // The editor becomes visible even if no tab is checked, in which case all four panels
            // below are collapsed.
            bdrBottomEditor.Visibility = Visibility.Visible;

            bool showMed = rbMedikamente?.IsChecked == true;
            bool showMix = rbTinkturen?.IsChecked == true;
            bool showTherapie = rbTherapie?.IsChecked == true;
            bool showOrdnung = rbOrdnungstherapie?.IsChecked == true;

            if (pnlBibMedEditor != null) pnlBibMedEditor.Visibility = showMed ? Visibility.Visible : Visibility.Collapsed;
            if (pnlBibMixEditor != null) pnlBibMixEditor.Visibility = showMix ? Visibility.Visible : Visibility.Collapsed;
            if (pnlBibTherapieEditor != null) pnlBibTherapieEditor.Visibility = showTherapie ? Visibility.Visible : Visibility.Collapsed;
            if (pnlBibOrdnungEditor != null) pnlBibOrdnungEditor.Visibility = showOrdnung ? Visibility.Visible : Visibility.Collapsed;

            // Without clearForNew, the fields keep whatever they currently hold.
            if (clearForNew)
            {
                ClearBottomEditorFields();
            }
        }

        private void ClearBottomEditorFields()
        {
            // The flag is raised while fields are reset in code and lowered in finally, even when
            // an assignment throws.
            _isUpdatingBottomEditor = true;
            try
            {
                // Branch order matches RefreshActiveLibraryView, with medication as the fallback
                // tab. Each branch drops the editing reference and the grid selection, so the
                // editor no longer refers to an existing library entry.
                if (rbTinkturen?.IsChecked == true)
                {
                    _editingMixWrapper = null;
                    if (dgBibliothekTinkturen != null) dgBibliothekTinkturen.SelectedItem = null;
                    txtEditorBadge.Text = "TINKTUR & REZEPTUR";
                    txtEditorTitle.Text = "Neue eigene Tinktur / Mischung anlegen";
                    txtBibMixName.Text = "";
                    // A new blend starts with the form "Tinktur"; the other fields start empty.
                    cmbBibMixForm.Text = "Tinktur";
                    txtBibMixMenge.Text = "";
                    txtBibMixPzn.Text = "";
                    txtBibMixZusammensetzung.Text = "";
                    txtBibMixDosierung.Text = "";
                    txtBibMixAnmerkung.Text = "";
                    txtBibMixLink.Text = "";
                    if (btnOpenEditorLink != null) btnOpenEditorLink.Visibility = Visibility.Collapsed;
                    // Focus goes to the name field so typing can begin at once.
                    txtBibMixName?.Focus();
                }
                else if (rbTherapie?.IsChecked == true)
                {
                    _editingTherapieItem = null;
                    if (dgBibliothekTherapie != null) dgBibliothekTherapie.SelectedItem = null;
                    txtEditorBadge.Text = "THERAPIE-BAUSTEIN";
                    txtEditorTitle.Text = "Neuen Therapie-Baustein anlegen";
                    // A new therapy block starts with the category "Infusion".
                    cmbBibTherapieKat.Text = "Infusion";
                    txtBibTherapieName.Text = "";
                    txtBibTherapieDosierung.Text = "";
                    txtBibTherapieDauer.Text = "";
                    txtBibTherapieHinweise.Text = "";
                    if (txtBibTherapieLink != null) txtBibTherapieLink.Text = "";
                    if (btnOpenEditorLink != null) btnOpenEditorLink.Visibility = Visibility.Collapsed;
                    txtBibTherapieName?.Focus();
                }
                else if (rbOrdnungstherapie?.IsChecked == true)
                {
                    _editingOrdnungItem = null;
                    if (dgBibliothekHausaufgaben != null) dgBibliothekHausaufgaben.SelectedItem = null;
                    txtEditorBadge.Text = "ORDNUNGSTHERAPIE";
                    txtEditorTitle.Text = "Neue Ordnungstherapie / Empfehlung anlegen";
                    // A new self-care entry starts with the category "Ernährung".
                    cmbBibOrdnungKat.Text = "Ernährung";
                    txtBibOrdnungTitel.Text = "";
                    txtBibOrdnungDauer.Text = "";
                    txtBibOrdnungInhalt.Text = "";
                    if (txtBibOrdnungLink != null) txtBibOrdnungLink.Text = "";
                    if (btnOpenEditorLink != null) btnOpenEditorLink.Visibility = Visibility.Collapsed;
                    txtBibOrdnungTitel?.Focus();
                }
                else
                {
                    _editingMedWrapper = null;
                    if (dgBibliothekMedikamente != null) dgBibliothekMedikamente.SelectedItem = null;
                    txtEditorBadge.Text = "PRÄPARAT & MEDIKAMENT";
                    txtEditorTitle.Text = "Neues Präparat / Medikament anlegen";
                    txtBibMedName.Text = "";
                    txtBibMedPzn.Text = "";
                    cmbBibMedForm.Text = "";
                    txtBibMedMenge.Text = "";
                    // The four dosage-schema fields, the unit and the time of intake are also
                    // cleared, so no schema from the previous entry carries over.
                    txtBibMedMo.Text = "";
                    txtBibMedMi.Text = "";
                    txtBibMedAb.Text = "";
                    txtBibMedNa.Text = "";
                    cmbBibMedEinheit.Text = "";
                    cmbBibMedZeitpunkt.Text = "";
                    txtBibMedDosierung.Text = "";
                    txtBibMedBeschreibung.Text = "";
                    txtBibMedLink.Text = "";
                    if (btnOpenEditorLink != null) btnOpenEditorLink.Visibility = Visibility.Collapsed;
                    txtBibMedName?.Focus();
                }
            }
            finally
            {
                _isUpdatingBottomEditor = false;
            }
        }
    }
}

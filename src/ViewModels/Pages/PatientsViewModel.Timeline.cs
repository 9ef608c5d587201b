/*
 * Handles two areas of the patients page. First, it moves medication entries between categories,
 * both in the practice library and in the selected patient's medication list; a move to "Therapie"
 * turns the entry into a therapy library item and deletes the original. Second, it runs the life
 * timeline. PatientTimelineEvents and PatientTimelinePhases are the source data, and
 * RebuildTimelineColumns derives the age columns, the cluster banner and the filtered table list
 * from them, so each command that changes events calls it afterwards. Editing uses the shared
 * NewTimeline* input fields plus EditingTimelineId, which EditTimelineEvent fills,
 * CancelEditTimelineEvent clears and IsEditingTimelineEvent reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Verschiebt ein Bibliotheks-Präparat (RezeptItem) in eine andere Kategorie.
        /// Bei Präparat ↔ Tinktur / Mischung wird der bestehende Eintrag aktualisiert;
        /// beim Umbuch nach Therapie wird er als Phytotherapie in die Therapie-Bibliothek
        /// verschoben.
        /// </summary>
        public void MoveLibraryRezeptItemToCategory(RezeptItem item, string targetCategory)
        {
            // A null item or one without a name is ignored, because Praeparat is trimmed and used
            // as the therapy name further down.
            if (item == null || string.IsNullOrWhiteSpace(item.Praeparat))
                return;

            // Therapie: in Therapie-Bibliothek verschieben und aus Medikamenten löschen
            if (string.Equals(targetCategory, "Therapie", StringComparison.OrdinalIgnoreCase))
            {
                // Joins the trimmed, non-blank parts with newlines into the therapy's Einnahme
                // text; Zusammensetzung "A", no Beschreibung and Anmerkung "C" give "A", newline,
                // "C". Anmerkung therefore appears both here and in the therapy's own Anmerkung
                // field.
                var zubereitungTherapie = string.Join(Environment.NewLine, new[]
                {
                    item.Zusammensetzung?.Trim(),
                    item.Beschreibung?.Trim(),
                    item.Anmerkung?.Trim()
                }.Where(s => !string.IsNullOrWhiteSpace(s)));

                // The new id is a fresh Guid in "N" format (32 hex digits, no hyphens), and the
                // item's Menge is carried into the therapy's Dauer field.
                var therapie = new TherapieItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Kategorie = "Phytotherapie",
                    Praeparat = item.Praeparat.Trim(),
                    Dosierung = item.Dosierung?.Trim() ?? string.Empty,
                    Dauer = item.Menge?.Trim() ?? string.Empty,
                    Einnahme = zubereitungTherapie,
                    Anmerkung = item.Anmerkung?.Trim() ?? string.Empty,
                    Link = item.Link?.Trim() ?? string.Empty,
                };

                // The therapy entry is written before the medication entry is deleted, and the
                // library is reloaded only after both calls, so the bound collections show the
                // finished move.
                MedicationLibraryService.UpsertTherapieItem(therapie);
                MedicationLibraryService.DeleteItem(item);
                LoadBibliothek();

                // The name comes from the local item object, which stays readable after its
                // library entry has been deleted.
                _snackbarService.Show(
                    "In Therapie verschoben",
                    $"„{item.Praeparat}“ wurde in die Kategorie „Therapie“ verschoben.",
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.ArrowSwap24),
                    TimeSpan.FromSeconds(3));
                return;
            }

            // Präparat ↔ Tinktur / Mischung: Kategorie auf dem bestehenden Eintrag setzen
            bool toMischung = string.Equals(targetCategory, "Mischung", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(targetCategory, "Tinktur", StringComparison.OrdinalIgnoreCase);

            // Any target other than Therapie, Mischung or Tinktur (compared case-insensitively,
            // null included) ends up as "Medikament".
            var newKategorie = toMischung ? "Mischung" : "Medikament";

            // When the item already sits on the target side, nothing happens: no save, no reload,
            // no snackbar.
            if (item.IsMischung == toMischung)
                return;

            // The changes go to a clone, which is then upserted; the list is afterwards rebuilt
            // from the service by LoadBibliothek.
            var updated = item.Clone();
            updated.Kategorie = newKategorie;

            // Mixtures keep their text in Zusammensetzung and preparations keep it in
            // Beschreibung. The text is copied across only when the target field is blank and the
            // source field is not, so existing text is never overwritten.
            if (toMischung && string.IsNullOrWhiteSpace(updated.Zusammensetzung) && !string.IsNullOrWhiteSpace(updated.Beschreibung))
                updated.Zusammensetzung = updated.Beschreibung;
            else if (!toMischung && string.IsNullOrWhiteSpace(updated.Beschreibung) && !string.IsNullOrWhiteSpace(updated.Zusammensetzung))
                updated.Beschreibung = updated.Zusammensetzung;

            // Runs after all field changes and before the upsert, so the stored item reflects the
            // new category and text.
            updated.SyncLegacyAndSchemaFields();

            MedicationLibraryService.UpsertItem(updated);
            LoadBibliothek();

            // Selects tab 1 when the entry became a mixture and tab 0 otherwise, so the tab
            // holding the moved entry is shown.
            SelectedBibliothekTabIndex = toMischung ? 1 : 0;

            _snackbarService.Show(
                "Kategorie geändert",
                $"„{updated.Praeparat}“ wurde nach „{(toMischung ? "Tinktur / Mischung" : "Präparat")}“ verschoben.",
                ControlAppearance.Info,
                new SymbolIcon(SymbolRegular.ArrowSwap24),
                TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Verschiebt ein angelegtes Medikament des aktuellen Patienten (rechte Spalte Medikation)
        /// in eine andere Kategorie:
        /// – Therapie → wird als Therapie-Baustein übernommen und aus den aktiven
        ///   Medikamenten entfernt.
        /// – Tinktur / Mischung ↔ Präparat → bleibt als Medikament bestehen, nur die Kategorie wird angepasst.
        /// Ein gleichnamiger Eintrag der PraxisBibliothek wird jeweils mitgeführt.
        /// </summary>
        public async Task MovePatientMedicationToCategoryAsync(PatientMedicationEntity med, string targetCategory)
        {
            // Needs both a medication and a selected patient, and does nothing when CanSaveData
            // refuses.
            if (med == null || SelectedPatient == null) return;
            if (!CanSaveData()) return;

            if (string.Equals(targetCategory, "Therapie", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the library move, the patient's Dosierung goes into the Einnahme text
                // here, while SchemaDisplay fills the therapy's Dosierung; the therapy category is
                // "Therapie", not "Phytotherapie".
                var zubereitungTherapie = string.Join(Environment.NewLine, new[]
                {
                    med.Dosierung?.Trim(),
                    med.Zusammensetzung?.Trim(),
                    med.Bemerkung?.Trim()
                }.Where(s => !string.IsNullOrWhiteSpace(s)));

                var therapie = new TherapieItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Kategorie = "Therapie",
                    Praeparat = med.Praeparat.Trim(),
                    Dosierung = med.SchemaDisplay ?? string.Empty,
                    Dauer = med.Menge?.Trim() ?? string.Empty,
                    Einnahme = zubereitungTherapie,
                    Anmerkung = med.Vermerk?.Trim() ?? string.Empty,
                    Link = med.Link?.Trim() ?? string.Empty,
                };
                MedicationLibraryService.UpsertTherapieItem(therapie);

                // Gleichnamigen RezeptItem in der PraxisBibliothek (falls vorhanden) ebenfalls entfernen
                var bibItem = MedikamentenBibliothek.FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.Praeparat) &&
                    string.Equals(x.Praeparat.Trim(), med.Praeparat.Trim(), StringComparison.OrdinalIgnoreCase));
                if (bibItem != null)
                {
                    MedicationLibraryService.DeleteItem(bibItem);
                    LoadBibliothek();
                }

                // The database row is deleted first. The selection is cleared, by reference
                // comparison, before the entry leaves PatientMedications, so the selection never
                // points at an entry that is no longer in the list.
                await _databaseService.DeleteMedicationAsync(med);
                if (SelectedPatientMedication == med) SelectedPatientMedication = null;
                PatientMedications.Remove(med);

                _snackbarService.Show(
                    "In Therapie verschoben",
                    $"„{med.Praeparat}“ wurde als Therapie-Baustein übernommen und aus der Medikamentenliste verschoben.",
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.ArrowSwap24),
                    TimeSpan.FromSeconds(4));
                return;
            }

            // Same mapping as the library move: Mischung or Tinktur give a mixture, and anything
            // else gives "Medikament".
            bool toMischung = string.Equals(targetCategory, "Mischung", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(targetCategory, "Tinktur", StringComparison.OrdinalIgnoreCase);

            med.Kategorie = toMischung ? "Mischung" : "Medikament";
            // Any category change here also clears the self-medication flag. The entry is saved
            // even when its category did not change.
            med.IsEigenmedikation = false;
            await _databaseService.SaveMedicationAsync(med);

            // The library twin with the same name is updated only when its side differs from the
            // target. Unlike the library move, no text is carried over and no field sync runs on
            // it.
            var bibItemSync = MedikamentenBibliothek.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.Praeparat) &&
                string.Equals(x.Praeparat.Trim(), med.Praeparat.Trim(), StringComparison.OrdinalIgnoreCase));
            if (bibItemSync != null && bibItemSync.IsMischung != toMischung)
            {
                var updated = bibItemSync.Clone();
                updated.Kategorie = toMischung ? "Mischung" : "Medikament";
                MedicationLibraryService.UpsertItem(updated);
                LoadBibliothek();
            }

            _snackbarService.Show(
                "Kategorie geändert",
                $"„{med.Praeparat}“ ist jetzt als {(toMischung ? "Tinktur / Mischung" : "Präparat")} eingestuft.",
                ControlAppearance.Info,
                new SymbolIcon(SymbolRegular.ArrowSwap24),
                TimeSpan.FromSeconds(3));
        }

        // --- TIMELINE EDITOR LOGIK ---

        public bool IsEditingTimelineEvent => !string.IsNullOrWhiteSpace(EditingTimelineId);

        /// <summary>
        /// Rebuilds one column per age from 0 to a computed maximum. The phase flag, clusters and
        /// filtered list are refreshed first, so they are current even when no patient is selected
        /// and no columns are built.
        /// </summary>
        protected void RebuildTimelineColumns()
        {
            TimelineColumns.Clear();
            HasTimelinePhases = PatientTimelinePhases != null && PatientTimelinePhases.Count > 0;
            RecomputeTimelineClusters();
            RefreshFilteredTimelineEvents();

            if (SelectedPatient == null) return;
            // With neither a birthday nor any events, the timeline stays empty.
            if (!SelectedPatient.Geburtstag.HasValue && !PatientTimelineEvents.Any()) return;

            // 40 is the span used when there is no birthday; event and phase ages can only raise
            // it.
            int maxAge = 40;
            if (SelectedPatient.Geburtstag.HasValue)
            {
                // Current age is the year difference minus one if this year's birthday is still
                // ahead; a patient whose birthday falls later in the year than today, with a year
                // difference of 24, is 23.
                var eventsUntilCurrentAge = DateTime.Today.Year - SelectedPatient.Geburtstag.Value.Year;
                if (SelectedPatient.Geburtstag.Value.Date > DateTime.Today.AddYears(-eventsUntilCurrentAge))
                    eventsUntilCurrentAge--;
                maxAge = eventsUntilCurrentAge;
            }

            // A birthday in the future would give a negative age, so it is clamped to 0.
            if (maxAge < 0) maxAge = 0;

            if (PatientTimelineEvents.Any())
            {
                // The span grows to include the oldest event age, even if that lies beyond the
                // patient's current age.
                int maxEventAge = PatientTimelineEvents.Max(e => e.CalculatedAge);
                if (maxEventAge > maxAge) maxAge = maxEventAge;
            }

            // Dynamische Spannweite: Lebensphasen erweitern die Zeitachse bis zum Ende der ältesten Phase
            if (PatientTimelinePhases != null && PatientTimelinePhases.Any())
            {
                // Phases extend the span to the highest ToAge among them.
                int maxPhaseAge = PatientTimelinePhases.Max(p => p.ToAge);
                if (maxPhaseAge > maxAge) maxAge = maxPhaseAge;
            }

            // The range is inclusive, so a maximum of 23 gives 24 columns. Events with an age
            // outside 0 to maximum get no column.
            for (int age = 0; age <= maxAge; age++)
            {
                var column = new TimelineColumnModel { Age = age };

                foreach (var ev in PatientTimelineEvents.Where(e => e.CalculatedAge == age).ToList())
                    column.Events.Add(ev);

                // Labels appear at multiples of 5 and at the last age; for a maximum of 23 that
                // means 0, 5, 10, 15, 20 and 23.
                column.ShowLabel = (age % 5 == 0) || (age == maxAge) || (age == 0);

                TimelineColumns.Add(column);
            }
        }

        /// <summary>
        /// Baut die gefilterte Ereignisliste für die Tabellenansicht (Suche + Filter + Sortierung).
        /// </summary>
        public void RefreshFilteredTimelineEvents()
        {
            // A null source empties the existing collection in place, while the normal path
            // assigns a new collection.
            if (PatientTimelineEvents == null)
            {
                FilteredTimelineEvents.Clear();
                return;
            }

            var query = (TimelineSearchText ?? string.Empty).Trim();
            var onlyMarked = TimelineOnlyMarked;

            // Ordered by age and then year. Both filters below narrow this ordered sequence and
            // keep its order.
            IEnumerable<TimelineEventModel> filtered = PatientTimelineEvents
                .OrderBy(e => e.CalculatedAge)
                .ThenBy(e => e.CalculatedYear);

            // "Only marked" keeps events that are marked or flagged as onset.
            if (onlyMarked)
                filtered = filtered.Where(e => e.Marked || e.IsOnset);

            if (!string.IsNullOrWhiteSpace(query))
            {
                // Case-insensitive substring search over text fields and over age and year as
                // text, so "19" matches age 19, year 2019 and every year starting with 19.
                filtered = filtered.Where(e =>
                    (!string.IsNullOrEmpty(e.Event) && e.Event.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(e.Comment) && e.Comment.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(e.Category) && e.Category.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    e.CalculatedAge.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    e.CalculatedYear.ToString().Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            FilteredTimelineEvents = new ObservableCollection<TimelineEventModel>(filtered);
        }

        /// <summary>
        /// Erkennt Zeitfenster mit unverhältnismäßig hoher Ereignisdichte
        /// (≥ 3 Einträge innerhalb von 3 Jahren) und baut daraus ein Infobanner.
        /// </summary>
        private void RecomputeTimelineClusters()
        {
            // A cluster needs at least three events, so smaller sets clear the banner at once.
            if (PatientTimelineEvents == null || PatientTimelineEvents.Count < 3)
            {
                HasTimelineClusters = false;
                TimelineClusterBannerText = string.Empty;
                return;
            }

            var sorted = PatientTimelineEvents
                .OrderBy(e => e.CalculatedAge)
                .ThenBy(e => e.CalculatedYear)
                .ToList();

            int minAge = sorted.Min(e => e.CalculatedAge);
            int maxAge = sorted.Max(e => e.CalculatedAge);

            var ranges = new List<(int From, int To)>();

            // Each window covers start to start+3 inclusive, i.e. four ages. Ages 10, 12 and 13
            // fill the window starting at 10 and give the range (10, 13).
            for (int start = minAge; start <= maxAge; start++)
            {
                var window = sorted.Where(e =>
                    e.CalculatedAge >= start && e.CalculatedAge <= start + 3).ToList();

                if (window.Count < 3) continue;

                // The range is narrowed to the ages actually present, so a window 10–13 holding
                // only 10 and 12 records (10, 12).
                int actualFrom = window.Min(e => e.CalculatedAge);
                int actualTo = window.Max(e => e.CalculatedAge);
                ranges.Add((actualFrom, actualTo));
            }

            if (ranges.Count == 0)
            {
                HasTimelineClusters = false;
                TimelineClusterBannerText = string.Empty;
                return;
            }

            // Merge überlappende oder direkt anliegende Cluster-Fenster zusammen
            var merged = new List<(int From, int To)>();
            foreach (var r in ranges.OrderBy(x => x.From).ThenBy(x => x.To))
            {
                // Ranges are merged when they overlap or touch (From ≤ previous To + 1): (10, 13)
                // and (12, 14) become (10, 14), (15, 17) then joins as (10, 17), and (19, 20)
                // stays separate.
                if (merged.Count > 0 && r.From <= merged[^1].To + 1)
                    merged[^1] = (Math.Min(merged[^1].From, r.From), Math.Max(merged[^1].To, r.To));
                else
                    merged.Add(r);
            }

            var parts = new List<string>();
            foreach (var r in merged)
            {
                // Counts the events across the whole merged range, so the banner shows the total
                // for the combined span rather than for one window.
                var inRange = sorted.Where(e => e.CalculatedAge >= r.From && e.CalculatedAge <= r.To).ToList();
                if (inRange.Count < 3) continue;

                var label = r.From == r.To
                    ? $"{r.From} J."
                    : $"{r.From}–{r.To} J.";

                // Only positive years count. With none, the year suffix is left out and the entry
                // reads like "10–14 J. (4 Ereignisse)".
                int yFrom = inRange.Where(x => x.CalculatedYear > 0).Select(x => x.CalculatedYear).DefaultIfEmpty(0).Min();
                int yTo = inRange.Where(x => x.CalculatedYear > 0).Select(x => x.CalculatedYear).DefaultIfEmpty(0).Max();
                var period = yFrom > 0
                    ? (yFrom == yTo ? $", {yFrom}" : $", {yFrom}–{yTo}")
                    : string.Empty;

                parts.Add($"{label} ({inRange.Count} Ereignisse{period})");
            }

            if (parts.Count > 0)
            {
                HasTimelineClusters = true;
                TimelineClusterBannerText =
                    "⚡ Belastungs-Cluster erkannt (≥ 3 Ereignisse innerhalb von 3 Jahren):  " +
                    string.Join("   ·   ", parts);
            }
            else
            {
                HasTimelineClusters = false;
                TimelineClusterBannerText = string.Empty;
            }
        }

        /// <summary>
        /// Klappt den kompakten Lebensphasen-Ersteller im Timeline-Betrachter ein/aus.
        /// </summary>
        [RelayCommand]
        private void TogglePhaseCreator()
        {
            IsPhaseCreatorOpen = !IsPhaseCreatorOpen;
        }

        /// <summary>
        /// Legt aus dem kompakten Mini-Editor heraus eine Phase an.
        /// </summary>
        [RelayCommand]
        private async Task CreateQuickPhaseAsync()
        {
            if (!CanSaveData() || SelectedPatient == null) return;

            var name = (NewPhaseName ?? string.Empty).Trim();
            // Both ages must be plain integers, with 0 ≤ from ≤ to; equal values such as 19 and 19
            // are accepted as a one-year phase.
            if (string.IsNullOrWhiteSpace(name) ||
                !int.TryParse((NewPhaseFromAge ?? string.Empty).Trim(), out int fromAge) ||
                !int.TryParse((NewPhaseToAge ?? string.Empty).Trim(), out int toAge) ||
                fromAge < 0 || toAge < fromAge)
            {
                AppDialog.Show(
                    "Bitte gib eine Bezeichnung sowie ein gültiges Alter von/bis (z. B. Studium 19 bis 24) ein.",
                    "Lebensphase anlegen",
                    System.Windows.MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Clamps the chosen color index into the palette range before it is used to index
            // TimelinePhaseColors.
            int colorIndex = Math.Clamp(SelectedPhaseColorIndex, 0, TimelinePhaseColors.Count - 1);

            var phase = new TimelinePhaseModel
            {
                Name = name,
                FromAge = fromAge,
                ToAge = toAge,
                Color = TimelinePhaseColors[colorIndex].Hex
            };

            // Eingaben zurücksetzen und Editor schließen
            NewPhaseName = string.Empty;
            // The inputs are reset and the editor closed before the save is awaited, so the form
            // is already empty while the phase is being stored.
            NewPhaseFromAge = string.Empty;
            NewPhaseToAge = string.Empty;
            IsPhaseCreatorOpen = false;

            await SaveTimelinePhaseAsync(phase);
        }

        /// <summary>
        /// Entfernt eine Lebensphase direkt beim Mausklick auf das Minus-Symbol.
        /// </summary>
        [RelayCommand]
        private async Task RemoveTimelinePhaseItemAsync(TimelinePhaseModel phase)
        {
            if (phase == null) return;
            // Null parameters from the command binding are ignored; deletion itself is handed to
            // DeleteTimelinePhaseAsync.
            await DeleteTimelinePhaseAsync(phase);
        }

        [RelayCommand]
        private void EditTimelineEvent(TimelineEventModel ev)
        {
            if (ev == null) return;

            // Copies the event into the shared input fields, turning missing numeric values into
            // empty strings so the text boxes show blanks.
            NewTimelineEvent = ev.Event ?? string.Empty;
            NewTimelineAge = ev.Age?.ToString() ?? string.Empty;
            NewTimelineEndAge = ev.EndAge?.ToString() ?? string.Empty;
            NewTimelineYear = ev.Year?.ToString() ?? string.Empty;
            NewTimelineEndYear = ev.EndYear?.ToString() ?? string.Empty;
            NewTimelineMarked = ev.Marked;
            NewTimelineIsOnset = ev.IsOnset;
            NewTimelineComment = ev.Comment ?? string.Empty;
            // An event without a note leaves the id null, so IsEditingTimelineEvent stays false
            // and the form acts as a new-entry form.
            EditingTimelineId = ev.Note?.Id;
        }

        [RelayCommand]
        private void CancelEditTimelineEvent()
        {
            // Resets every field that EditTimelineEvent fills, including the editing id, which
            // leaves edit mode.
            NewTimelineAge = string.Empty;
            NewTimelineEndAge = string.Empty;
            NewTimelineYear = string.Empty;
            NewTimelineEndYear = string.Empty;
            NewTimelineEvent = string.Empty;
            NewTimelineMarked = false;
            NewTimelineIsOnset = false;
            NewTimelineComment = string.Empty;
            EditingTimelineId = null;
        }

        /// <summary>
        /// Toggle "bemerkenswertes Ereignis" direkt aus der Tabellenansicht.
        /// </summary>
        [RelayCommand]
        private async Task ToggleTimelineEventMarkedAsync(TimelineEventModel ev)
        {
            // Only events backed by a note can be saved, so events without one are ignored.
            if (ev?.Note == null || !CanSaveData()) return;

            // The flag is flipped in memory and then saved. Refresh and rebuild follow so both the
            // table and the columns show the new state.
            ev.Marked = !ev.Marked;
            await SaveTimelineEventMetaAsync(ev);
            RefreshFilteredTimelineEvents();
            RebuildTimelineColumns();
        }

        /// <summary>
        /// Toggle „Ereignisbeginn (IdR)" direkt aus der Tabellenansicht.
        /// Stellt sicher, dass nur ein Ereignis pro Patient als Ereignisbeginn markiert ist.
        /// </summary>
        [RelayCommand]
        private async Task ToggleTimelineEventOnsetAsync(TimelineEventModel ev)
        {
            if (ev?.Note == null || !CanSaveData()) return;

            bool newValue = !ev.IsOnset;
            ev.IsOnset = newValue;

            if (newValue)
            {
                // Andere Ereignisse derselben Person: Ereignisbeginn-Flag zurücksetzen
                var others = PatientTimelineEvents
                    .Where(o => !ReferenceEquals(o, ev) && o.IsOnset && o.Note != null)
                    .ToList();
                foreach (var o in others)
                {
                    o.IsOnset = false;
                    await SaveTimelineEventMetaAsync(o);
                }
            }

            // The toggled event is saved after the others, whether it was switched on or off.
            await SaveTimelineEventMetaAsync(ev);
            RefreshFilteredTimelineEvents();
            RebuildTimelineColumns();
        }

        [RelayCommand]
        private async Task DeleteTimelineEventAsync(TimelineEventModel ev)
        {
            if (!CanSaveData()) return;

            if (ev?.Note != null)
            {
                // Confirmation is asked only for events with a note; other events are left
                // untouched without a prompt.
                var result = AppDialog.Show("Ereignis aus dem Zeitstrahl löschen?", "Löschen bestätigen", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // The note is deleted in the database before the event leaves the list, and
                    // the rebuild then drops it from columns, clusters and the table.
                    await _databaseService.DeletePatientNoteAsync(ev.Note);
                    PatientTimelineEvents.Remove(ev);
                    RebuildTimelineColumns();
                }
            }
        }
    }
}

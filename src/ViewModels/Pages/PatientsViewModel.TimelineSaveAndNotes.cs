/*
 * Stores the selected patient's timeline events and phases as JSON inside patient notes, and turns
 * free-text notes into filtered, searchable display items. Each write path checks CanSaveData,
 * saves through _databaseService.SavePatientNoteAsync and, in most cases, then reloads the patient
 * through LoadPatientDataAsync. The onset flag is kept on at most one event by clearing it on the
 * others and re-saving their notes before the edited event is written. Notes exist in two stored
 * forms, JSON with Text or Body fields and plain text with a bracketed header, addenda and a lock
 * footer; BuildSerializedNoteContent writes the plain form and ParseNoteEntity reads both.
 * RebuildFilteredPatientNotes turns PatientNotes into display items, updates chip counts and
 * applies the category filter and search text, and HookPatientNotesCollection makes it rerun
 * whenever that collection changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.Windows;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Creates a new timeline event, or overwrites an existing one when EditingTimelineId is
        /// set, from the New* input fields. Afterwards it clears the editing state and reloads the
        /// patient.
        /// </summary>
        [RelayCommand]
        private async Task SaveTimelineEventAsync()
        {
            // Nothing is saved without a patient and event text, or when saving is not allowed.
            if (!CanSaveData()) return;
            if (SelectedPatient == null || string.IsNullOrWhiteSpace(NewTimelineEvent)) return;

            // Man muss Lebensalter oder Kalenderjahr angeben.
            if (string.IsNullOrWhiteSpace(NewTimelineAge) && string.IsNullOrWhiteSpace(NewTimelineYear)) return;

            // Input that does not parse becomes null rather than an error. For example, age "ca.
            // 40" with year "1998" stores Age null and Year 1998. End values may be null and are
            // treated as empty.
            int? age     = int.TryParse(NewTimelineAge.Trim(),        out var a) ? a : (int?)null;
            int? endAge  = int.TryParse((NewTimelineEndAge ?? string.Empty).Trim(), out var ea) ? ea : (int?)null;
            int? year    = int.TryParse(NewTimelineYear.Trim(),       out var y) ? y : (int?)null;
            int? endYear = int.TryParse((NewTimelineEndYear ?? string.Empty).Trim(), out var ey) ? ey : (int?)null;

            // Bereich normalisieren: Ende muss >= Anfang sein
            if (age.HasValue  && endAge.HasValue  && endAge.Value  < age.Value)  endAge  = age;
            // Example: year 2010 with end year 2005 is stored as 2010–2010. A missing start or end
            // is left as it is.
            if (year.HasValue && endYear.HasValue && endYear.Value < year.Value) endYear = year;

            // Category is not set here. On update it is copied from the stored note further down.
            var tlEvent = new TimelineEventModel
            {
                Age     = age,
                EndAge  = endAge,
                Year    = year,
                EndYear = endYear,
                Event   = NewTimelineEvent.Trim(),
                Marked  = NewTimelineMarked,
                IsOnset = NewTimelineIsOnset,
                Comment = (NewTimelineComment ?? string.Empty).Trim()
            };

            // Falls dieser Eintrag als Symptombeginn (IsOnset) markiert ist, alte Marker löschen (nur einer erlaubt)
            if (NewTimelineIsOnset)
            {
                // Skips the event being edited so its own note is not saved twice. Events without
                // a Note cannot be persisted and are skipped too. Each cleared event is serialized
                // whole back into its note.
                var oldOnsets = PatientTimelineEvents.Where(o => (o.IsOnset) && o.Note != null && o.Note.Id != EditingTimelineId).ToList();
                foreach (var old in oldOnsets)
                {
                    old.IsOnset = false;
                    old.Note!.Inhalt = JsonSerializer.Serialize(old);
                    old.Note.ModifiedAt = DateTime.Now;
                    await _databaseService.SavePatientNoteAsync(old.Note);
                }
            }

            // Update path. If the note no longer exists in the store, nothing is written and the
            // form is still reset.
            if (EditingTimelineId != null)
            {
                var note = await _databaseService.GetNoteByIdAsync(EditingTimelineId);
                if (note != null)
                {
                    try
                    {
                        // The form has no category field, so an existing category is taken from
                        // the stored JSON. Unreadable content is ignored and the event is saved
                        // without a category.
                        var existing = JsonSerializer.Deserialize<TimelineEventModel>(note.Inhalt);
                        if (existing != null && !string.IsNullOrWhiteSpace(existing.Category))
                        {
                            tlEvent.Category = existing.Category;
                        }
                    }
                    catch { }

                    note.Inhalt = JsonSerializer.Serialize(tlEvent);
                    note.ModifiedAt = DateTime.Now;
                    await _databaseService.SavePatientNoteAsync(note);
                }
            }
            else
            {
                // New events go into a fresh note of category "Zeitstrahl" for the selected
                // patient.
                var note = new PatientNoteEntity
                {
                    PatientId = SelectedPatient.Id,
                    Kategorie = "Zeitstrahl",
                    Inhalt = JsonSerializer.Serialize(tlEvent)
                };
                await _databaseService.SavePatientNoteAsync(note);
            }

            // The editing state is reset before the reload, so the form is cleared even though the
            // list is rebuilt afterwards.
            CancelEditTimelineEvent();
            await LoadPatientDataAsync(SelectedPatient.Id);
        }

        /// <summary>
        /// Speichert NUR die Metadaten eines Zeitstrahl-Events (Symbol/Marker/Onset/Kommentar/Farbe)
        /// ohne Text oder Jahr/Alter zu verändern.
        /// </summary>
        public async Task SaveTimelineEventMetaAsync(TimelineEventModel? ev)
        {
            // The whole model is serialized as it currently stands, so every property on ev ends
            // up in the note, not only the metadata. No reload follows, unlike the other save
            // paths.
            if (ev?.Note == null) return;
            if (!CanSaveData()) return;
            ev.Note.Inhalt = JsonSerializer.Serialize(ev);
            ev.Note.ModifiedAt = DateTime.Now;
            await _databaseService.SavePatientNoteAsync(ev.Note);
        }

        /// <summary>
        /// Speichert ein komplett bearbeitetes Zeitstrahl-Event (Text, Jahr, Marker...) wie im normalen Verlauf.
        /// </summary>
        public async Task UpdateTimelineEventAsync(TimelineEventModel? ev, string age, string year, string text, bool marked, string comment, bool isOnset, string? endAge = null, string? endYear = null)
        {
            // Works on the passed model instance directly: its properties are changed in place
            // before it is saved.
            if (ev?.Note == null || SelectedPatient == null) return;
            if (!CanSaveData()) return;

            // Age and year are always overwritten; empty or unparsable text clears them to null.
            ev.Age     = int.TryParse(age,    out var a) ? a : (int?)null;
            ev.Year    = int.TryParse(year,   out var y) ? y : (int?)null;
            // End values change only when an argument is passed. Null leaves the stored end as it
            // is, while an empty string fails to parse and clears it.
            if (endAge  != null) ev.EndAge  = int.TryParse(endAge,  out var ea) ? ea : (int?)null;
            if (endYear != null) ev.EndYear = int.TryParse(endYear, out var ey) ? ey : (int?)null;
            ev.Event   = text;
            ev.Marked  = marked;
            ev.Comment = comment ?? string.Empty;
            ev.IsOnset = isOnset;

            if (isOnset)
            {
                // Reference inequality excludes ev itself, so the event being saved keeps its
                // onset flag.
                var oldOnsets = PatientTimelineEvents.Where(o => o != ev && (o.IsOnset) && o.Note != null).ToList();
                foreach (var old in oldOnsets)
                {
                    old.IsOnset = false;
                    old.Note!.Inhalt = JsonSerializer.Serialize(old);
                    old.Note.ModifiedAt = DateTime.Now;
                    await _databaseService.SavePatientNoteAsync(old.Note);
                }
            }

            // The edited event is written after the other onsets are cleared. The reload then
            // reads a state with only this event as onset.
            ev.Note.Inhalt = JsonSerializer.Serialize(ev);
            ev.Note.ModifiedAt = DateTime.Now;
            await _databaseService.SavePatientNoteAsync(ev.Note);

            await LoadPatientDataAsync(SelectedPatient.Id);
        }

        /// <summary>
        /// Speichert eine Timeline-Phase (z. B. "Beschwerden") als eigene Patient-Notiz.
        /// </summary>
        public async Task SaveTimelinePhaseAsync(TimelinePhaseModel phase)
        {
            // Saves a phase under its existing note, or under a new note of category
            // "ZeitstrahlPhase" the first time it is saved.
            if (SelectedPatient == null) return;
            if (!CanSaveData()) return;

            if (phase.Note == null)
            {
                phase.Note = new PatientNoteEntity
                {
                    PatientId = SelectedPatient.Id,
                    Kategorie = "ZeitstrahlPhase",
                    Inhalt = string.Empty
                };
            }

            // The note is attached to the phase before serialization, so a new phase and an edited
            // one follow the same write path.
            phase.Note.Inhalt = JsonSerializer.Serialize(phase);
            phase.Note.ModifiedAt = DateTime.Now;
            await _databaseService.SavePatientNoteAsync(phase.Note);

            await LoadPatientDataAsync(SelectedPatient.Id);
        }

        /// <summary>
        /// Removes the phase's note from the store. A phase that has never been saved has no note,
        /// and the call then does nothing.
        /// </summary>
        public async Task DeleteTimelinePhaseAsync(TimelinePhaseModel? phase)
        {
            if (SelectedPatient == null || phase?.Note == null) return;
            if (!CanSaveData()) return;
            await _databaseService.DeletePatientNoteAsync(phase.Note);
            await LoadPatientDataAsync(SelectedPatient.Id);
        }

        // --- PRINT / ÜBERSICHT DES VERLAUFS ---
        [RelayCommand]
        private void PrintTimeline()
        {
            // The print window receives snapshot lists of the current events and columns and is
            // shown modally. An empty timeline opens nothing.
            if (SelectedPatient == null) return;
            if (!PatientTimelineEvents.Any()) return;

            var w = new PraxismanagerV2.Views.Windows.TimelinePrintWindow(
                SelectedPatient,
                PatientTimelineEvents.ToList(),
                TimelineColumns.ToList(),
                "NaturaTrack",
                "");
            w.ShowDialog();
        }

        [RelayCommand]
        private async Task OpenTimelineCategoryWindowAsync()
        {
            // SelectedPatient is captured before the modal dialog. If it is null once the dialog
            // closes, it is restored, and the reload uses the captured id.
            if (!CanSaveData()) return;
            var pat = SelectedPatient;
            if (pat == null || !PatientTimelineEvents.Any()) return;

            var patId = pat.Id;
            // The window gets a copy of the event list together with the database service. Any
            // saving of category changes is left to the window.
            var win = new PraxismanagerV2.Views.Windows.TimelineCategoryWindow(PatientTimelineEvents.ToList(), _databaseService);

            // The reload and the success message happen only when the dialog returns true.
            if (win.ShowDialog() == true)
            {
                // Reload data to reflect the category changes
                if (SelectedPatient == null) SelectedPatient = pat;
                await LoadPatientDataAsync(patId);
                _snackbarService.Show("Gespeichert", "Die Kategorien wurden erfolgreich aktualisiert.", Wpf.Ui.Controls.ControlAppearance.Success, new SymbolIcon(SymbolRegular.Tag24), TimeSpan.FromSeconds(3));
            }
        }

        /// <summary>
        /// The handler is created once and reused. Removing and then adding it leaves exactly one
        /// subscription, however often this runs. A newly assigned PatientNotes collection gets
        /// hooked as well. The list is rebuilt right away so it matches the current notes.
        /// </summary>
        protected void HookPatientNotesCollection()
        {
            if (_patientNotesChangedHandler == null)
            {
                _patientNotesChangedHandler = (_, __) => RebuildFilteredPatientNotes();
            }

            if (PatientNotes != null)
            {
                PatientNotes.CollectionChanged -= _patientNotesChangedHandler;
                PatientNotes.CollectionChanged += _patientNotesChangedHandler;
            }

            RebuildFilteredPatientNotes();
        }

        [RelayCommand]
        private void SelectNoteComposerCategory(string? category)
        {
            // Any unknown or empty category becomes "Notiz"; see NormalizeNoteSubCategory.
            NewNoteCategory = NormalizeNoteSubCategory(category);
        }

        [RelayCommand]
        private void SelectNoteFilter(string? filterKey)
        {
            // Picking the active filter again toggles back to "Alle". Example: with "Befund"
            // active, picking "befund" sets "Alle". Null or blank input also selects "Alle".
            var fk = string.IsNullOrWhiteSpace(filterKey) ? "Alle" : filterKey.Trim();
            if (!string.Equals(fk, "Alle", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SelectedNoteFilter, fk, StringComparison.OrdinalIgnoreCase))
            {
                SelectedNoteFilter = "Alle";
                return;
            }

            SelectedNoteFilter = fk;
        }

        /// <summary>
        /// Case-insensitive mapping to the four known names. Anything else, including null and
        /// empty, becomes "Notiz". Example: " telefonat " returns "Telefonat".
        /// </summary>
        public static string NormalizeNoteSubCategory(string? raw)
        {
            var x = (raw ?? string.Empty).Trim();
            if (string.Equals(x, "Telefonat", StringComparison.OrdinalIgnoreCase)) return "Telefonat";
            if (string.Equals(x, "Beratung", StringComparison.OrdinalIgnoreCase)) return "Beratung";
            if (string.Equals(x, "Verlauf", StringComparison.OrdinalIgnoreCase)) return "Verlauf";
            if (string.Equals(x, "Befund", StringComparison.OrdinalIgnoreCase)) return "Befund";
            return "Notiz";
        }

        public static bool IsNoteLocked(PatientNoteEntity? note)
        {
            // Empty notes count as unlocked without being parsed.
            if (note == null || string.IsNullOrWhiteSpace(note.Inhalt)) return false;
            return ParseNoteEntity(note).IsLocked;
        }

        /// <summary>
        /// Builds the plain-text form that ParseNoteEntity reads back. Example: category "Befund",
        /// title "Labor", body "Werte ok", locked gives "[Befund] Titel: Labor", a line "Werte ok",
        /// a blank line, and then the lock footer. A plain "Notiz" without a title gets no header
        /// line.
        /// </summary>
        public static string BuildSerializedNoteContent(string category, string title, string body, bool isLocked, IEnumerable<DokuNachtragItem>? nachtraege)
        {
            var cat = NormalizeNoteSubCategory(category);
            // Line breaks in the title are replaced so the header stays on the first line, which
            // is the only line the parser checks for it.
            var titelTrim = (title ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            var bodyTrim = (body ?? string.Empty).Trim();

            var sb = new System.Text.StringBuilder();
            if (cat != "Notiz" || !string.IsNullOrWhiteSpace(titelTrim))
            {
                if (!string.IsNullOrWhiteSpace(titelTrim))
                    sb.AppendLine($"[{cat}] Titel: {titelTrim}");
                else
                    sb.AppendLine($"[{cat}]");
            }
            sb.Append(bodyTrim);

            // 1) Alle vorhandenen Nachträge
            if (nachtraege != null)
            {
                foreach (var nac in nachtraege)
                {
                    // Null or blank addenda are dropped entirely rather than written as empty
                    // sections.
                    if (nac == null || string.IsNullOrWhiteSpace(nac.Text)) continue;
                    sb.AppendLine();
                    sb.AppendLine();
                    // The date uses "dd.MM.yyyy, HH:mm", which is the first of the formats
                    // ParseNoteEntity tries when reading addenda back.
                    sb.AppendLine($"--- Nachtrag vom {nac.ErstelltAm:dd.MM.yyyy, HH:mm} Uhr ---");
                    sb.Append(nac.Text.Trim());
                }
            }

            // 2) Marker
            if (isLocked)
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.Append(NoteLockFooterMarker);
            }

            // Trimming removes the leading blank lines that appear when there is no header and the
            // body is empty.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Reads a note in either stored form into a display item. Category starts from the note's
        /// Kategorie, and body starts as the raw text.
        /// </summary>
        public static PatientNoteDisplayItem ParseNoteEntity(PatientNoteEntity note)
        {
            var raw = (note?.Inhalt ?? string.Empty).Trim();
            var category = NormalizeNoteSubCategory(note?.Kategorie);
            string title = string.Empty;
            string body = raw;
            bool isLocked = false;
            var nachtraege = new List<DokuNachtragItem>();

            // 1) Neuere JSON-gestützte Inhalte
            if (raw.StartsWith("{", StringComparison.Ordinal) && (raw.Contains("\"Text\"", StringComparison.OrdinalIgnoreCase) || raw.Contains("\"Body\"", StringComparison.OrdinalIgnoreCase)))
            {
                // JSON is tried only when the text starts with "{" and mentions "Text" or "Body".
                // On a parse error, the values read so far are kept and the rest stay at their
                // defaults.
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(raw);
                    var r = doc.RootElement;
                    if (r.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // "Category" takes precedence over "SubCategory". If neither is a string,
                        // the note's Kategorie stays.
                        if (r.TryGetProperty("Category", out var catEl) && catEl.ValueKind == System.Text.Json.JsonValueKind.String)
                            category = NormalizeNoteSubCategory(catEl.GetString());
                        else if (r.TryGetProperty("SubCategory", out var subEl) && subEl.ValueKind == System.Text.Json.JsonValueKind.String)
                            category = NormalizeNoteSubCategory(subEl.GetString());

                        if (r.TryGetProperty("Title", out var titleEl) && titleEl.ValueKind == System.Text.Json.JsonValueKind.String)
                            title = titleEl.GetString()?.Trim() ?? string.Empty;

                        if (r.TryGetProperty("Text", out var txtEl) && txtEl.ValueKind == System.Text.Json.JsonValueKind.String)
                            body = txtEl.GetString()?.Trim() ?? string.Empty;
                        else if (r.TryGetProperty("Body", out var bdyEl) && bdyEl.ValueKind == System.Text.Json.JsonValueKind.String)
                            body = bdyEl.GetString()?.Trim() ?? string.Empty;

                        // Only a real JSON boolean sets the lock. A string such as "true" is
                        // ignored.
                        if (r.TryGetProperty("IsLocked", out var lockEl))
                        {
                            if (lockEl.ValueKind == System.Text.Json.JsonValueKind.True || lockEl.ValueKind == System.Text.Json.JsonValueKind.False)
                                isLocked = lockEl.GetBoolean();
                        }

                        if (r.TryGetProperty("Nachtraege", out var naArr) && naArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var el in naArr.EnumerateArray())
                            {
                                var nTxt = el.TryGetProperty("Text", out var tEl) && tEl.ValueKind == System.Text.Json.JsonValueKind.String ? (tEl.GetString() ?? string.Empty).Trim() : string.Empty;
                                // A missing or unparsable date falls back to the current time, so
                                // such an addendum shows a different time on each parse. Addenda
                                // read here are always marked locked, and empty texts are dropped.
                                var nDate = DateTime.Now;
                                if (el.TryGetProperty("ErstelltAm", out var dEl) && dEl.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(dEl.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var pDate))
                                    nDate = pDate;

                                if (!string.IsNullOrWhiteSpace(nTxt))
                                    nachtraege.Add(new DokuNachtragItem { ErstelltAm = nDate, Text = nTxt, IsLocked = true });
                            }
                        }
                    }
                }
                catch { }
            }
            else
            {
                // 2) Ältere Plaintext-Logik
                string normalizedBodyText = raw;

                // The footer counts only at the very end of the text. Otherwise an inline
                // "[GESPERRT §630f]" tag anywhere also locks the note, and the tag is removed from
                // the text.
                if (normalizedBodyText.EndsWith(NoteLockFooterMarker, StringComparison.OrdinalIgnoreCase))
                {
                    isLocked = true;
                    normalizedBodyText = normalizedBodyText.Substring(0, normalizedBodyText.Length - NoteLockFooterMarker.Length).TrimEnd();
                }
                else if (normalizedBodyText.Contains("[GESPERRT §630f]", StringComparison.OrdinalIgnoreCase))
                {
                    isLocked = true;
                    normalizedBodyText = normalizedBodyText.Replace("[GESPERRT §630f]", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
                }

                // Nachträge aufteilen
                var splits = s_noteNachtragSplitRegex.Matches(normalizedBodyText);
                // Text before the first addendum match is the main body. Each addendum runs from
                // the end of its match to the start of the next match, or to the end of the text.
                if (splits.Count > 0)
                {
                    var mainText = normalizedBodyText.Substring(0, splits[0].Index).TrimEnd();
                    for (int i = 0; i < splits.Count; i++)
                    {
                        int contentStart = splits[i].Index + splits[i].Length;
                        int contentEnd = (i + 1 < splits.Count) ? splits[i + 1].Index : normalizedBodyText.Length;
                        var nTxt = normalizedBodyText.Substring(contentStart, Math.Max(0, contentEnd - contentStart)).Trim();
                        var nDateStr = splits[i].Groups[1].Value.Trim();
                        // Group 1 of the match holds the date text. If it cannot be parsed, the
                        // note's ModifiedAt is used, or the current time if there is no note.
                        DateTime nDate = note?.ModifiedAt ?? DateTime.Now;
                        string[] formats = new[] { "dd.MM.yyyy, HH:mm", "dd.MM.yyyy HH:mm", "dd.MM.yyyy" };
                        // German culture with three formats, so a date without a time or without
                        // the comma still parses.
                        if (DateTime.TryParseExact(nDateStr, formats, new System.Globalization.CultureInfo("de-DE"), System.Globalization.DateTimeStyles.None, out var pDate))
                            nDate = pDate;
                        if (!string.IsNullOrWhiteSpace(nTxt))
                            nachtraege.Add(new DokuNachtragItem { ErstelltAm = nDate, Text = nTxt, IsLocked = true });
                    }
                    normalizedBodyText = mainText;
                }

                // Kategorie / Titel Header
                var lines = normalizedBodyText.Replace("\r\n", "\n").Split('\n');
                // Split always returns at least one element, so the header check runs on the first
                // line even for empty text.
                if (lines.Length > 0)
                {
                    // Group 1 is the category and group 2 is the optional title. The remaining
                    // lines become the body, joined with Environment.NewLine.
                    var m = s_noteHeaderRegex.Match(lines[0].Trim());
                    if (m.Success)
                    {
                        category = NormalizeNoteSubCategory(m.Groups[1].Value);
                        title = m.Groups[2].Success ? m.Groups[2].Value.Trim() : string.Empty;
                        body = lines.Length > 1
                            ? string.Join(Environment.NewLine, lines.Skip(1)).Trim()
                            : string.Empty;
                    }
                    else
                    {
                        // Without a header, the whole text (after addenda were cut off) is the
                        // body, and the category keeps its earlier value.
                        body = normalizedBodyText.Trim();
                    }
                }
            }

            // The visuals are looked up from the final category, after all parsing is done.
            var visuals = GetNoteCategoryVisuals(category);
            return new PatientNoteDisplayItem
            {
                Note = note ?? new PatientNoteEntity(),
                Category = category,
                CategoryIcon = visuals.Icon,
                Title = title,
                BodyText = body,
                IsLocked = isLocked,
                Nachtraege = nachtraege,
                BadgeBackground = visuals.Badge,
                BadgeBorderBrush = visuals.Border,
                BadgeForeground = visuals.Fg
            };
        }

        /// <summary>
        /// Returns the icon and three brushes for a category. The colors are ARGB: alpha 0x18
        /// (about 9%) for the badge fill, 0x40 (about 25%) for the border, and opaque for the text.
        /// New frozen brushes are created on every call, and an invalid hex string yields
        /// Transparent.
        /// </summary>
        private static (string Icon, System.Windows.Media.Brush Badge, System.Windows.Media.Brush Border, System.Windows.Media.Brush Fg) GetNoteCategoryVisuals(string category)
        {
            System.Windows.Media.Brush FreezeBrush(string hex)
            {
                try
                {
                    var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                    b.Freeze();
                    return b;
                }
                catch { return System.Windows.Media.Brushes.Transparent; }
            }

            return category switch
            {
                "Telefonat" => ("📞", FreezeBrush("#180284C7"), FreezeBrush("#400284C7"), FreezeBrush("#0284C7")), // blue
                "Beratung" => ("💬", FreezeBrush("#187C3AED"), FreezeBrush("#407C3AED"), FreezeBrush("#7C3AED")), // purple
                "Verlauf" => ("📈", FreezeBrush("#18D97706"), FreezeBrush("#40D97706"), FreezeBrush("#D97706")), // orange
                "Befund" => ("🩺", FreezeBrush("#18DC2626"), FreezeBrush("#40DC2626"), FreezeBrush("#DC2626")), // red
                _        => ("📝", FreezeBrush("#185A8F69"), FreezeBrush("#405A8F69"), FreezeBrush("#5A8F69"))  // brand green
            };
        }

        /// <summary>
        /// Rebuilds the visible note list from PatientNotes. It is called on every collection
        /// change once hooked.
        /// </summary>
        public void RebuildFilteredPatientNotes()
        {
            if (PatientNotes == null)
            {
                FilteredPatientNotes.Clear();
                return;
            }

            // Notes are sorted newest first and every note is reparsed on each rebuild.
            var items = PatientNotes
                .OrderByDescending(n => n.CreatedAt)
                .Select(ParseNoteEntity)
                .ToList();

            // Chip counts come from all notes before the filter and search are applied, so they do
            // not shrink while searching.
            var cAll = NoteFilterChips.FirstOrDefault(c => c.Key == "Alle");
            if (cAll != null) cAll.Count = items.Count;

            foreach (var chip in NoteFilterChips.Where(c => c.Key != "Alle"))
            {
                chip.Count = items.Count(x => string.Equals(x.Category, chip.Key, StringComparison.OrdinalIgnoreCase));
            }

            // A blank filter counts as "Alle", and the search text is trimmed.
            var filterCat = string.IsNullOrWhiteSpace(SelectedNoteFilter) ? "Alle" : SelectedNoteFilter.Trim();
            var q = (NoteSearchText ?? string.Empty).Trim();

            IEnumerable<PatientNoteDisplayItem> filtered = items;

            if (!string.Equals(filterCat, "Alle", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(x => string.Equals(x.Category, filterCat, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(q))
            {
                // The search is case-insensitive over title, body, category, creation date as
                // dd.MM.yyyy, and addendum texts. A partial date in that form also matches.
                filtered = filtered.Where(x => 
                    x.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.BodyText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.Category.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.CreatedAt.ToString("dd.MM.yyyy").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.Nachtraege.Any(n => n.Text.Contains(q, StringComparison.OrdinalIgnoreCase)));
            }

            // A new collection instance is assigned rather than refilled, except in the null case
            // above, where the existing one is cleared.
            FilteredPatientNotes = new ObservableCollection<PatientNoteDisplayItem>(filtered);
        }

        [RelayCommand]
        private void EditNoteItem(PatientNoteDisplayItem item)
        {
            // Locked notes are never loaded into the editor; a dialog explains this instead.
            if (item?.Note == null) return;
            if (item.IsLocked)
            {
                AppDialog.Show(
                    "Diese Notiz wurde gemäß § 630f BGB festgeschrieben und kann nicht mehr nachträglich überschrieben werden.\n\n" +
                    "Nutze stattdessen „+ Nachtrag“, um eine zeitgestempelte Ergänzung hinzuzufügen.",
                    "Notiz gesperrt (§ 630f BGB)",
                    System.Windows.MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Fills the composer with the parsed fields and marks the note as being edited by its
            // id.
            NewNoteCategory = item.Category;
            NewNoteTitle = item.Title;
            NewNoteText = item.BodyText;
            EditingNoteId = item.Note.Id;
        }

        [RelayCommand]
        private async Task DeleteNoteItemAsync(PatientNoteDisplayItem item)
        {
            // Locked notes are refused with a dialog. Other notes are passed to DeleteNoteAsync.
            if (item?.Note == null) return;
            if (item.IsLocked)
            {
                AppDialog.Show(
                    "Diese Notiz wurde gemäß § 630f BGB revisionssicher gesperrt und darf nicht mehr gelöscht werden.",
                    "Aufbewahrungspflicht (§ 630f BGB)",
                    System.Windows.MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            await DeleteNoteAsync(item.Note);
        }
    }
}

/*
 * Handles the quick edits on the Spickzettel panel of the treatment session window: saving the
 * main and secondary complaint, adding, editing and discontinuing a patient's medications with
 * suggestions from the medication library, adding timeline events, and copying snippets into the
 * treatment sheet. In the complaint and medication paths, each edit changes the in-memory data,
 * saves it through _databaseService unless _isTourDemo is set, rebuilds the affected display,
 * increments _dataVersion and awaits _onDataChangedCallback when one is set. The medication editor
 * shares state across its handlers. _editingMedEntity selects edit or add mode,
 * _pickedLibraryMedItem holds a library suggestion to copy details from, and
 * _isSuppressingMedSuggestTextChanged keeps code-driven text changes from reopening suggestions.
 * The sheet helpers change the FlowDocument of TxtTreatmentSheet while _isInternalSheetUpdating is
 * raised, then call OnSheetContentUpdated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Windows;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using UiButton = Wpf.Ui.Controls.Button;
using UiTextBox = Wpf.Ui.Controls.TextBox;

namespace PraxismanagerV2.Views.Windows
{
public partial class TreatmentSessionWindow
{
        /// <summary>
        /// Copies both complaint boxes into _patient, trimmed and with null read as empty, and
        /// saves unless in tour demo. It then switches the panel from edit back to read view and
        /// refreshes the header and Spickzettel from the updated patient.
        /// </summary>
        private async System.Threading.Tasks.Task SaveMainComplaintInternalAsync()
        {
            _patient.Hauptbeschwerde = (TxtEditHauptbeschwerde.Text ?? string.Empty).Trim();
            _patient.Nebenbeschwerde = (TxtEditNebenbeschwerde.Text ?? string.Empty).Trim();

            if (!_isTourDemo)
            {
                await _databaseService.SavePatientAsync(_patient);
            }

            SpickzettelComplaintEditPanel.Visibility = Visibility.Collapsed;
            SpickzettelComplaintReadPanel.Visibility = Visibility.Visible;

            PopulatePatientHeader();
            BuildSpickzettelData();
            // The version is bumped and the callback awaited only after the local views are
            // rebuilt, so a listener sees the saved state; the other edit paths here end the same
            // way.
            System.Threading.Interlocked.Increment(ref _dataVersion);
            if (_onDataChangedCallback != null)
            {
                await _onDataChangedCallback();
            }
        }

        /// <summary>
        /// Acts as a toggle only in add mode: an open editor with no entity being edited closes,
        /// while one open on an existing medication is switched to a blank add form instead.
        /// </summary>
        private void BtnQuickAddMedToggle_Click(object sender, RoutedEventArgs e)
        {
            if (SpickzettelMedEditPanel.Visibility == Visibility.Visible && _editingMedEntity == null)
            {
                CloseQuickMedEditor();
                return;
            }

            _editingMedEntity = null;
            _pickedLibraryMedItem = null;
            SpickzettelMedEditHeader.Text = "Neues Präparat hinzufügen";
            // The flag keeps TxtQuickMedPraeparat_TextChanged from running while the fields are
            // cleared, so clearing neither queries the library nor touches _pickedLibraryMedItem.
            _isSuppressingMedSuggestTextChanged = true;
            TxtQuickMedPraeparat.Text = string.Empty;
            TxtQuickMedDosierung.Text = string.Empty;
            TxtQuickMedBemerkung.Text = string.Empty;
            ChkQuickMedEigen.IsChecked = false;
            _isSuppressingMedSuggestTextChanged = false;
            QuickMedSuggestionsBorder.Visibility = Visibility.Collapsed;
            SpickzettelMedEditPanel.Visibility = Visibility.Visible;
            TxtQuickMedPraeparat.Focus();
        }

        private void BtnEditSpickzettelMed_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row view model; buttons without one, or rows not backed
            // by a stored medication entity, are ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not TreatmentMedItemVm vm || vm.MedicationEntity == null)
            {
                return;
            }

            // Setting _editingMedEntity switches the shared editor into edit mode, which both the
            // toggle and SaveQuickMedInternalAsync check.
            _editingMedEntity = vm.MedicationEntity;
            _pickedLibraryMedItem = null;
            SpickzettelMedEditHeader.Text = "Präparat bearbeiten: " + vm.MedicationEntity.Praeparat;
            _isSuppressingMedSuggestTextChanged = true;
            TxtQuickMedPraeparat.Text = vm.MedicationEntity.Praeparat ?? string.Empty;
            // Line breaks become spaces for the single-line box, so a dosage stored as "1-0-1" and
            // "nach dem Essen" on two lines shows as "1-0-1 nach dem Essen"; saving writes the
            // flattened text back.
            TxtQuickMedDosierung.Text = (vm.MedicationEntity.Dosierung ?? string.Empty).Replace("\r\n", " ").Replace("\n", " ").Trim();
            TxtQuickMedBemerkung.Text = vm.MedicationEntity.Bemerkung ?? string.Empty;
            ChkQuickMedEigen.IsChecked = vm.MedicationEntity.IsEigenmedikation;
            _isSuppressingMedSuggestTextChanged = false;
            QuickMedSuggestionsBorder.Visibility = Visibility.Collapsed;
            SpickzettelMedEditPanel.Visibility = Visibility.Visible;
            // Focus goes to the dosage box with the caret after the existing text, ready to
            // append.
            TxtQuickMedDosierung.Focus();
            TxtQuickMedDosierung.CaretIndex = TxtQuickMedDosierung.Text.Length;
        }

        /// <summary>
        /// Marks the medication inactive and stamps its Vermerk with today's date; the entity is
        /// changed in place, not removed from _medications.
        /// </summary>
        private async void BtnDiscontinueSpickzettelMed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not TreatmentMedItemVm vm || vm.MedicationEntity == null)
            {
                return;
            }

            PatientMedicationEntity med = vm.MedicationEntity;
            med.IsActive = false;
            // In the custom format dd.MM.yyyy the dots are literals, so the stamp matches the
            // pattern RemoveDiscontinueStamp looks for whatever the culture.
            string stampText = "Abgesetzt am " + DateTime.Today.ToString("dd.MM.yyyy");
            // An earlier stamp is removed first, so stopping a medication again records the new
            // date. Otherwise the stamp is added only if Vermerk does not mention "Abgesetzt"
            // anywhere, ignoring case.
            med.Vermerk = RemoveDiscontinueStamp(med.Vermerk);
            if (string.IsNullOrWhiteSpace(med.Vermerk))
            {
                med.Vermerk = stampText;
            }
            else if (med.Vermerk.IndexOf("Abgesetzt", StringComparison.OrdinalIgnoreCase) < 0)
            {
                med.Vermerk = med.Vermerk.Trim() + " · " + stampText;
            }

            if (!_isTourDemo)
            {
                await _databaseService.SaveMedicationAsync(med);
            }

            // If the editor was open on this same entity it is closed, since a save from there
            // would set IsActive back to true.
            if (_editingMedEntity == med)
            {
                CloseQuickMedEditor();
            }

            BuildSpickzettelData();
            System.Threading.Interlocked.Increment(ref _dataVersion);
            if (_onDataChangedCallback != null)
            {
                await _onDataChangedCallback();
            }
        }

        /// <summary>
        /// Resets both editor state fields as well as hiding the panel, so the next open starts in
        /// add mode with no library pick carried over.
        /// </summary>
        private void CloseQuickMedEditor()
        {
            _editingMedEntity = null;
            _pickedLibraryMedItem = null;
            QuickMedSuggestionsBorder.Visibility = Visibility.Collapsed;
            SpickzettelMedEditPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Strips every discontinuation stamp together with its leading whitespace and optional
        /// middle-dot separator, then trims the rest; null becomes an empty string. For example
        /// "Magenschutz · Abgesetzt am " followed by a dd.MM.yyyy date becomes "Magenschutz". Text
        /// that says "Abgesetzt" without that exact date form is left as it is.
        /// </summary>
        private static string RemoveDiscontinueStamp(string? vermerk)
        {
            if (string.IsNullOrEmpty(vermerk))
            {
                return vermerk ?? string.Empty;
            }

            return Regex.Replace(vermerk, @"\s*(·\s*)?Abgesetzt am \d{2}\.\d{2}\.\d{4}", string.Empty).Trim();
        }

        private void BtnCancelQuickMed_Click(object sender, RoutedEventArgs e)
        {
            CloseQuickMedEditor();
        }

        /// <summary>
        /// Reacts only to typing; code-driven updates run with the suppression flag set and return
        /// here at once.
        /// </summary>
        private void TxtQuickMedPraeparat_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isSuppressingMedSuggestTextChanged)
            {
                return;
            }

            // Any typed change drops an earlier library pick, so details from a suggestion are
            // copied only if the name has not been typed over since picking.
            _pickedLibraryMedItem = null;
            string raw = (TxtQuickMedPraeparat.Text ?? string.Empty).Trim();
            // At least two non-blank characters are needed before the library is searched.
            if (raw.Length < 2)
            {
                QuickMedSuggestionsBorder.Visibility = Visibility.Collapsed;
                LstQuickMedSuggestions.ItemsSource = null;
                return;
            }

            try
            {
                // Case-insensitive substring search over the library, with prefix hits sorted
                // first, then by name, and at most eight shown. Typing "as" lists a name beginning
                // with "As" ahead of one that only contains "as" further in.
                List<RezeptItem> matches = (from x in MedicationLibraryService.LoadLibrary()
                                            where !string.IsNullOrWhiteSpace(x.Praeparat) && x.Praeparat.Contains(raw, StringComparison.OrdinalIgnoreCase)
                                            orderby x.Praeparat.StartsWith(raw, StringComparison.OrdinalIgnoreCase) descending, x.Praeparat
                                            select x).Take(8).ToList();
                if (matches.Count > 0)
                {
                    LstQuickMedSuggestions.ItemsSource = matches;
                    QuickMedSuggestionsBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    LstQuickMedSuggestions.ItemsSource = null;
                    QuickMedSuggestionsBorder.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // Any failure while loading or filtering the library just hides the list, so
                // typing goes on undisturbed.
                QuickMedSuggestionsBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void LstQuickMedSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LstQuickMedSuggestions.SelectedItem is not RezeptItem pick)
            {
                return;
            }

            // The flag is raised before the picked name is written, so this text change neither
            // clears _pickedLibraryMedItem again nor reopens the list.
            _isSuppressingMedSuggestTextChanged = true;
            _pickedLibraryMedItem = pick;
            TxtQuickMedPraeparat.Text = pick.Praeparat ?? string.Empty;
            // The library's dosage and description only fill boxes left blank; values already
            // typed are kept.
            if (string.IsNullOrWhiteSpace(TxtQuickMedDosierung.Text) && !string.IsNullOrWhiteSpace(pick.Dosierung))
            {
                TxtQuickMedDosierung.Text = pick.Dosierung.Replace("\r\n", " ").Replace("\n", " ").Trim();
            }
            if (string.IsNullOrWhiteSpace(TxtQuickMedBemerkung.Text) && !string.IsNullOrWhiteSpace(pick.Beschreibung))
            {
                TxtQuickMedBemerkung.Text = pick.Beschreibung.Trim();
            }
            // Clearing the selection lets the same suggestion be picked again; the
            // SelectionChanged this raises returns early because SelectedItem is then null.
            LstQuickMedSuggestions.SelectedItem = null;
            QuickMedSuggestionsBorder.Visibility = Visibility.Collapsed;
            _isSuppressingMedSuggestTextChanged = false;
            TxtQuickMedDosierung.Focus();
            TxtQuickMedDosierung.CaretIndex = TxtQuickMedDosierung.Text.Length;
        }

        /// <summary>
        /// Enter saves and Escape closes; marking the key handled keeps it from reaching the text
        /// box or other handlers.
        /// </summary>
        private async void TxtQuickMed_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await SaveQuickMedInternalAsync();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseQuickMedEditor();
            }
        }

        private async void BtnSaveQuickMed_Click(object sender, RoutedEventArgs e)
        {
            await SaveQuickMedInternalAsync();
        }

        /// <summary>
        /// Saves the editor in one of three ways: update the entity being edited, reuse an existing
        /// medication with the same name, or create a new one. An empty name only refocuses the
        /// name box and saves nothing.
        /// </summary>
        private async System.Threading.Tasks.Task SaveQuickMedInternalAsync()
        {
            string praep = (TxtQuickMedPraeparat.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(praep))
            {
                TxtQuickMedPraeparat.Focus();
                return;
            }

            string dos = (TxtQuickMedDosierung.Text ?? string.Empty).Trim();
            string bem = (TxtQuickMedBemerkung.Text ?? string.Empty).Trim();
            bool ige = ChkQuickMedEigen.IsChecked == true;

            PatientMedicationEntity med;
            // Edit mode overwrites the entity in place and makes it active again; the four schema
            // fields are emptied before EnsureSchemaParsed runs on the updated entity.
            if (_editingMedEntity != null)
            {
                med = _editingMedEntity;
                med.Praeparat = praep;
                med.SchemaMo = string.Empty;
                med.SchemaMi = string.Empty;
                med.SchemaAb = string.Empty;
                med.SchemaNa = string.Empty;
                med.Dosierung = dos;
                med.Bemerkung = bem;
                med.IsEigenmedikation = ige;
                med.IsActive = true;
                med.EnsureSchemaParsed();
            }
            else
            {
                // In add mode a name already in _medications, compared trimmed and ignoring case,
                // reuses that entry instead of adding a second one; typed "abc" matches a stored "
                // ABC ".
                PatientMedicationEntity? dup =
                    _medications.FirstOrDefault((PatientMedicationEntity m) =>
                        string.Equals(m.Praeparat?.Trim(), praep, StringComparison.OrdinalIgnoreCase));
                if (dup != null)
                {
                    med = dup;
                    med.SchemaMo = string.Empty;
                    med.SchemaMi = string.Empty;
                    med.SchemaAb = string.Empty;
                    med.SchemaNa = string.Empty;
                    med.Dosierung = dos;
                    med.Bemerkung = bem;
                    med.IsEigenmedikation = ige;
                    // A reused inactive entry loses its discontinuation stamp, and VerordnetAm is
                    // reset to today, so it reads as newly prescribed.
                    if (!med.IsActive)
                    {
                        med.Vermerk = RemoveDiscontinueStamp(med.Vermerk);
                    }
                    med.VerordnetAm = DateTime.Today;
                    med.IsActive = true;
                    med.EnsureSchemaParsed();
                }
                else
                {
                    // A new entry takes catalogue fields from the picked library item when one is
                    // still set; otherwise they are empty strings, category "Medikament" and not
                    // as-needed. The Id is a fresh GUID without hyphens.
                    med = new PatientMedicationEntity
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PatientId = _patient.Id,
                        Kategorie = _pickedLibraryMedItem?.Kategorie ?? "Medikament",
                        Praeparat = praep,
                        PZN = _pickedLibraryMedItem?.PZN ?? string.Empty,
                        Darreichungsform = _pickedLibraryMedItem?.Darreichungsform ?? string.Empty,
                        Menge = _pickedLibraryMedItem?.Menge ?? string.Empty,
                        Einheit = _pickedLibraryMedItem?.Einheit ?? string.Empty,
                        Applikation = _pickedLibraryMedItem?.Applikation ?? string.Empty,
                        Zusammensetzung = _pickedLibraryMedItem?.Zusammensetzung ?? string.Empty,
                        Link = _pickedLibraryMedItem?.Link ?? string.Empty,
                        IsBedarfsmedikation = _pickedLibraryMedItem?.IsBedarfsmedikation ?? false,
                        IsEigenmedikation = ige,
                        Dosierung = dos,
                        Bemerkung = bem,
                        VerordnetAm = DateTime.Today,
                        IsActive = true
                    };
                    med.EnsureSchemaParsed();
                    // Inserted at index 0, so the newest medication comes first in _medications.
                    _medications.Insert(0, med);
                }
            }

            if (!_isTourDemo)
            {
                await _databaseService.SaveMedicationAsync(med);
                // Entries not marked as Eigenmedikation whose name is not yet in the library, by
                // the same trimmed case-insensitive match, are added to it with the entity's
                // current fields, Bemerkung going into Beschreibung.
                if (!med.IsEigenmedikation)
                {
                    // Library errors are swallowed, so they cannot interrupt or undo the
                    // medication save that already ran.
                    try
                    {
                        if (!MedicationLibraryService.LoadLibrary().Any((RezeptItem x) => string.Equals(x.Praeparat?.Trim(), med.Praeparat.Trim(), StringComparison.OrdinalIgnoreCase)))
                        {
                            MedicationLibraryService.UpsertItem(new RezeptItem
                            {
                                Kategorie = med.Kategorie,
                                Praeparat = med.Praeparat.Trim(),
                                PZN = med.PZN,
                                Darreichungsform = med.Darreichungsform,
                                Menge = med.Menge,
                                Einheit = med.Einheit,
                                Applikation = med.Applikation,
                                SchemaMo = med.SchemaMo,
                                SchemaMi = med.SchemaMi,
                                SchemaAb = med.SchemaAb,
                                SchemaNa = med.SchemaNa,
                                Einnahmezeitpunkt = med.Einnahmezeitpunkt,
                                Dosierung = med.Dosierung,
                                Zusammensetzung = med.Zusammensetzung,
                                Beschreibung = med.Bemerkung,
                                Link = med.Link,
                                IsBedarfsmedikation = med.IsBedarfsmedikation
                            });
                        }
                    }
                    catch
                    {
                    }
                }
            }

            CloseQuickMedEditor();
            BuildSpickzettelData();
            System.Threading.Interlocked.Increment(ref _dataVersion);
            if (_onDataChangedCallback != null)
            {
                await _onDataChangedCallback();
            }
        }

        private async void BtnAddQuickTimelineEvent_Click(object sender, RoutedEventArgs e)
        {
            await AddQuickTimelineEventInternalAsync();
        }

        private async void TxtQuickTlEvent_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await AddQuickTimelineEventInternalAsync();
            }
        }

        /// <summary>
        /// Adds a timeline entry stored as a patient note of category "Zeitstrahl", whose Inhalt is
        /// the event serialized as JSON.
        /// </summary>
        private async System.Threading.Tasks.Task AddQuickTimelineEventInternalAsync()
        {
            string eventText = (TxtQuickTlEvent.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(eventText))
            {
                return;
            }

            int parsedAge;
            // Age and year that do not parse as integers become null, and with both empty the year
            // falls back to the current year. Age "42" with the year blank gives Age 42 and Year
            // null.
            int? age = int.TryParse(TxtQuickTlAge.Text?.Trim(), out parsedAge) ? (int?)parsedAge : null;
            int parsedYear;
            int? year = int.TryParse(TxtQuickTlYear.Text?.Trim(), out parsedYear) ? (int?)parsedYear : null;

            if (!age.HasValue && !year.HasValue)
            {
                year = System.DateTime.Today.Year;
            }

            var evt = new TimelineEventModel
            {
                Age = age,
                Year = year,
                Event = eventText,
                Category = "Sonstiges"
            };

            var note = new PatientNoteEntity
            {
                PatientId = _patient.Id,
                Kategorie = "Zeitstrahl",
                Inhalt = System.Text.Json.JsonSerializer.Serialize(evt)
            };

            // Saved before the inputs are cleared, so if saving throws the typed event stays in
            // the boxes.
            await _databaseService.SavePatientNoteAsync(note);

            TxtQuickTlAge.Text = string.Empty;
            TxtQuickTlYear.Text = string.Empty;
            TxtQuickTlEvent.Text = string.Empty;

            // Notes are reloaded from the database rather than appended locally, then the lists
            // built from them are rebuilt.
            _allNotes = await _databaseService.GetNotesForPatientAsync(_patient.Id);
            BuildNaturaTrackLists();
            System.Threading.Interlocked.Increment(ref _dataVersion);
            if (_onDataChangedCallback != null)
            {
                await _onDataChangedCallback();
            }
        }

        private void BtnCopySnippetToSheet_Click(object sender, RoutedEventArgs e)
        {
            // The snippet text travels in the button's Tag; tags that are not strings, or are
            // blank, do nothing.
            if (sender is FrameworkElement fe && fe.Tag is string text && !string.IsNullOrWhiteSpace(text))
            {
                AppendQuoteToSheet(text.Trim());
            }
        }

        private void BtnSpickzettelCopyLastDoku_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_lastDokuFullText))
            {
                AppendQuoteToSheet(_lastDokuFullText!.Trim());
            }
        }

        /// <summary>
        /// Both sheet readers return an empty string when the sheet or its document is absent, so
        /// callers need no null check.
        /// </summary>
        private string GetSheetPlainText()
        {
            if (TxtTreatmentSheet?.Document == null)
            {
                return string.Empty;
            }

            return RtfHelper.ExtractPlainTextFromDocument(TxtTreatmentSheet.Document);
        }

        private string GetSheetMarkdownText()
        {
            if (TxtTreatmentSheet?.Document == null)
            {
                return string.Empty;
            }

            return RtfHelper.ExtractMarkdownFromDocument(TxtTreatmentSheet.Document);
        }

        private void ClearSheetDocument()
        {
            if (TxtTreatmentSheet?.Document == null)
            {
                return;
            }

            // The finally resets the flag even if clearing throws; the content-updated hook and
            // toolbar refresh run only once the flag is down.
            _isInternalSheetUpdating = true;
            try
            {
                TxtTreatmentSheet.Document.Blocks.Clear();
            }
            finally
            {
                _isInternalSheetUpdating = false;
            }

            OnSheetContentUpdated();
            UpdateFormattingToolbarState();
        }

        private void SetSheetText(string text)
        {
            if (TxtTreatmentSheet?.Document == null)
            {
                return;
            }

            _isInternalSheetUpdating = true;
            try
            {
                string normalized = text ?? string.Empty;
                // Text counts as RTF when it starts with "{\rtf" after leading whitespace;
                // anything else is loaded as plain lines.
                if (normalized.TrimStart().StartsWith(@"{\rtf", StringComparison.OrdinalIgnoreCase))
                {
                    TextRange range = new TextRange(TxtTreatmentSheet.Document.ContentStart, TxtTreatmentSheet.Document.ContentEnd);
                    try
                    {
                        using (MemoryStream stream = new MemoryStream(Encoding.Default.GetBytes(normalized)))
                        {
                            range.Load(stream, DataFormats.Rtf);
                            // After loading, the control's foreground is applied across all text,
                            // replacing colours that came with the RTF.
                            range.ApplyPropertyValue(TextElement.ForegroundProperty, TxtTreatmentSheet.Foreground);
                            // If the RTF mentions "Segoe UI Light" anywhere, the whole range is
                            // set to "Segoe UI", not only the runs that used the light face.
                            if (normalized.Contains("Segoe UI Light", StringComparison.OrdinalIgnoreCase))
                            {
                                range.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
                            }
                        }
                    }
                    catch
                    {
                        // RTF that fails to load is shown through the plain-line loader instead.
                        RtfHelper.LoadPlainLinesIntoDocument(TxtTreatmentSheet, normalized);
                    }
                }
                else
                {
                    RtfHelper.LoadPlainLinesIntoDocument(TxtTreatmentSheet, normalized);
                }

                // Quote formatting is applied on both paths, with cleanupEmptyQuotes off.
                RtfHelper.ApplyQuoteFormattingToDocument(TxtTreatmentSheet, cleanupEmptyQuotes: false);
            }
            finally
            {
                _isInternalSheetUpdating = false;
            }

            OnSheetContentUpdated();
            UpdateFormattingToolbarState();
        }

        /// <summary>
        /// Removes blank paragraphs from the end, a paragraph counting as blank when only CR, LF,
        /// space or tab remain. It stops at the first paragraph with text, at a last block that is
        /// not a Paragraph, or when the document is empty.
        /// </summary>
        private void RemoveTrailingEmptyParagraphs()
        {
            if (TxtTreatmentSheet?.Document == null)
            {
                return;
            }

            while (TxtTreatmentSheet.Document.Blocks.LastBlock is Paragraph lastP)
            {
                string p = new TextRange(lastP.ContentStart, lastP.ContentEnd).Text.Trim('\r', '\n', ' ', '\t');
                if (!string.IsNullOrEmpty(p))
                {
                    break;
                }

                TxtTreatmentSheet.Document.Blocks.Remove(lastP);
            }
        }

        private void AppendQuoteToSheet(string snippet)
        {
            if (string.IsNullOrWhiteSpace(snippet))
            {
                return;
            }

            // RtfHelper formats the snippet as a quote block, and AppendTextToSheet then adds it
            // as ordinary formatted lines.
            AppendTextToSheet(RtfHelper.FormatAsQuoteBlock(snippet));
        }

        /// <summary>
        /// Appends after the current content: a blank spacer when the sheet already has blocks, one
        /// paragraph per line, and an empty trailing paragraph where the caret is left. Appending
        /// "a\r\nb" to a non-empty sheet adds four paragraphs: spacer, "a", "b", trailing.
        /// </summary>
        private void AppendTextToSheet(string snippet)
        {
            if (string.IsNullOrWhiteSpace(snippet))
            {
                return;
            }

            string raw = snippet.Trim();
            _isInternalSheetUpdating = true;
            try
            {
                RemoveTrailingEmptyParagraphs();
                if (TxtTreatmentSheet.Document.Blocks.Count > 0)
                {
                    TxtTreatmentSheet.Document.Blocks.Add(new Paragraph(new Run(string.Empty))
                    {
                        Margin = new Thickness(0.0, 0.0, 0.0, 2.0),
                        Foreground = TxtTreatmentSheet.Foreground
                    });
                }

                // CRLF and lone CR are both turned into LF before splitting, so each source line
                // becomes exactly one paragraph.
                string[] lines = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                foreach (string line in lines)
                {
                    Paragraph para = new Paragraph
                    {
                        Margin = new Thickness(0.0, 0.0, 0.0, 2.0),
                        Foreground = TxtTreatmentSheet.Foreground
                    };
                    RtfHelper.PopulateInlinesFromFormattedLine(para.Inlines, line, false);
                    TxtTreatmentSheet.Document.Blocks.Add(para);
                }

                Paragraph trailing = new Paragraph(new Run(string.Empty))
                {
                    Margin = new Thickness(0.0, 0.0, 0.0, 2.0),
                    Foreground = TxtTreatmentSheet.Foreground
                };
                // The trailing run gets normal weight and style, so text typed after the snippet
                // starts unformatted.
                trailing.Inlines.FirstInline.FontWeight = FontWeights.Normal;
                trailing.Inlines.FirstInline.FontStyle = FontStyles.Normal;
                Paragraph trailingPara = trailing;
                TxtTreatmentSheet.Document.Blocks.Add(trailingPara);
                RtfHelper.ApplyQuoteFormattingToDocument(TxtTreatmentSheet, false);
                TxtTreatmentSheet.Focus();
                TxtTreatmentSheet.CaretPosition = trailingPara.ContentEnd;
                TxtTreatmentSheet.ScrollToEnd();
            }
            finally
            {
                _isInternalSheetUpdating = false;
            }

            OnSheetContentUpdated();
            // Caret, scroll and toolbar are set again at Input priority, which runs after queued
            // layout and render work; setting them only inside the update could act before the new
            // paragraphs are laid out.
            base.Dispatcher.BeginInvoke((Action)delegate
            {
                TxtTreatmentSheet.CaretPosition = TxtTreatmentSheet.Document.ContentEnd;
                TxtTreatmentSheet.ScrollToEnd();
                RtfHelper.ScrollCaretIntoView(TxtTreatmentSheet);
                UpdateFormattingToolbarState();
            }, System.Windows.Threading.DispatcherPriority.Input, Array.Empty<object>());
        }
}
}

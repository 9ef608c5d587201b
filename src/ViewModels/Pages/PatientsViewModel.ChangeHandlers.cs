/*
 * Responds to property changes on the patients page view model through the
 * CommunityToolkit-generated partial On…Changed hooks. Most handlers re-sync chip selection,
 * re-run a filter or sort, or save the lab sheet. The note-selection handler parses the stored
 * note content, then loads its images on the thread pool. The search handler debounces typing with
 * a cancellation token. The flags _isSuppressingLabSave, _isSuppressingSearchDebounce and
 * _isSwitchingBegleiterHistory let other code set these properties without starting a save, a
 * search or a render.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using System.Collections.ObjectModel;
using PraxismanagerV2.Services;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PraxismanagerV2.Views.Windows;
using System.Windows.Documents;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Security;
using QRCoder;
using Microsoft.Data.Sqlite;
using Wpf.Ui.Controls;
using System.Windows.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {

        [ObservableProperty]
        private bool _hasTimelinePhases;

        #region Properties
        [ObservableProperty]
        private ObservableCollection<PraxismanagerV2.Core.Models.PatientEntity> _patients = new();

        [ObservableProperty]
        private bool _isOrtDropdownOpen;

        [ObservableProperty]
        private TagItem? _selectedNewTag;
        #endregion

        [ObservableProperty]
        private int _upcomingAppointmentsCount;

        [ObservableProperty]
        private int _pastAppointmentsCount;

        partial void OnSelectedAnamneseChanged(PraxismanagerV2.Core.Models.WebAnamneseDto? value)
        {
            OnPropertyChanged(nameof(HasSelectedAnamneseMedications));
            // The rebuild is not awaited, so the setter returns before the dynamic view is built.
            _ = BuildDynamicViewAsync(value!);
        }

        partial void OnShowStatusQuoCardChanged(bool value)
        {
            // The preference is saved on every change, but the view is rebuilt only when an
            // anamnesis is selected.
            SaveShowStatusQuoPref(value);
            if (SelectedAnamnese != null)
                _ = BuildDynamicViewAsync(SelectedAnamnese);
        }

        partial void OnSelectedBegleiterHistoryPlanChanged(CompanionSessionInfo? value)
        {
            // Rendering is skipped while the history list is being switched and when the selection
            // is cleared.
            if (_isSwitchingBegleiterHistory || value == null) return;
            RenderSelectedBegleiterPlan(value);
        }

        partial void OnSelectedBegleiterCategoryPresetChanged(string value)
        {
            // A blank preset leaves any text the user already typed unchanged.
            if (!string.IsNullOrWhiteSpace(value))
                NewBegleiterCategoryText = value;
        }

        partial void OnSelectedDokuChanged(PraxismanagerV2.Core.Models.PatientNoteEntity? value)
        {
            // Both collections are cleared first, so a cleared selection shows no images or
            // addenda from the previous note.
            SelectedDokuImages.Clear();
            SelectedDokuNachtraege.Clear();
            if (value == null)
            {
                SelectedDokuText = string.Empty;
                OnPropertyChanged(nameof(SelectedDokuFullText));
                return;
            }

            // Content counts as structured JSON only if it starts with "{" after trimming NUL
            // characters and whitespace, and contains a "Text" key; any other content takes the
            // plain-text branch.
            var content = value.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;
            var rawImageNames = new List<string>();
            if (content.StartsWith("{") && content.Contains("\"Text\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(content);
                    var root = doc.RootElement;
                    // A missing or non-string Text property gives empty text rather than an
                    // exception.
                    SelectedDokuText = root.TryGetProperty("Text", out var textElement) && textElement.ValueKind == JsonValueKind.String
                        ? textElement.GetString() ?? ""
                        : "";

                    if (root.TryGetProperty("Images", out var imagesElement) && imagesElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var image in imagesElement.EnumerateArray())
                        {
                            // Non-string entries and blank names are skipped, so only usable file
                            // names go on to image loading.
                            if (image.ValueKind != JsonValueKind.String) continue;
                            var imageName = image.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(imageName))
                                rawImageNames.Add(imageName);
                        }
                    }

                    if (root.TryGetProperty("Nachtraege", out var nachtraegeElement) && nachtraegeElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var entry in nachtraegeElement.EnumerateArray())
                        {
                            var nachtrag = new DokuNachtragItem
                            {
                                Text = entry.TryGetProperty("Text", out var entryText) ? entryText.GetString() ?? "" : ""
                            };
                            // RoundtripKind keeps the Kind of a "Z" or offset timestamp; if
                            // parsing fails, ErstelltAm keeps its default value.
                            if (entry.TryGetProperty("ErstelltAm", out var createdElement) &&
                                DateTime.TryParse(createdElement.GetString(), null, DateTimeStyles.RoundtripKind, out var createdAt))
                            {
                                nachtrag.ErstelltAm = createdAt;
                            }
                            SelectedDokuNachtraege.Add(nachtrag);
                        }
                    }
                }
                catch
                {
                    // Malformed JSON falls back to showing the raw content.
                    SelectedDokuText = content;
                }
            }
            else
            {
                // Non-JSON content gets a formatted version when TryFormatBehandlungJson succeeds,
                // and is shown as it is otherwise.
                SelectedDokuText = TryFormatBehandlungJson(content, out var formatted) ? formatted : content;
            }

            // SelectedDokuFullText is derived from the text and addenda, so its change is raised
            // by hand once both are set.
            OnPropertyChanged(nameof(SelectedDokuFullText));

            if (SelectedPatient != null)
            {
                // The patient id and date are read now, so the background load uses the patient
                // who was selected when the note was chosen.
                var targetDate = value.ZeitraumVon ?? value.CreatedAt;
                var patientId = SelectedPatient.Id;
                // AppendMatchingBefundfotos runs inside the lambda, so the photo matching also
                // runs off the UI thread.
                _ = Task.Run(() => LoadDokuImagesAsync(AppendMatchingBefundfotos(rawImageNames, targetDate), patientId, targetDate));
            }
        }

        partial void OnDocumentSortIndexChanged(int value) => SortDocuments();

        partial void OnDocumentSearchTextChanged(string value) => ApplyDocumentFilter();

        partial void OnSelectedDocumentColorFilterChanged(string value)
        {
            // An empty filter maps to "ALL". Keys are compared ignoring case, so "all" also
            // selects the ALL chip.
            var key = string.IsNullOrWhiteSpace(value) ? "ALL" : value.Trim();
            foreach (var chip in DocumentColorFilterChips)
                chip.IsSelected = string.Equals(chip.Key, key, StringComparison.OrdinalIgnoreCase);
            ApplyDocumentFilter();
        }

        partial void OnSelectedBibliothekTabIndexChanged(int value) => FilterBibliothek();

        partial void OnSelectedLabCategoryTabChanged(string value)
        {
            // Only real categories are copied into NewLabCategory; the All and Abnormal
            // pseudo-tabs are not. The structure event fires in every case.
            if (!string.IsNullOrWhiteSpace(value) &&
                !string.Equals(value, LabTabAll, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, LabTabAbnormal, StringComparison.OrdinalIgnoreCase))
            {
                NewLabCategory = value;
            }
            LabSheetStructureChanged?.Invoke();
        }

        partial void OnLabTherapistNotesChanged(string value)
        {
            // The flag is set while the sheet is loading, so filling these fields does not write
            // the sheet back.
            if (!_isSuppressingLabSave)
                PersistLabSheetAsync();
        }

        partial void OnLabIncludeNotesInPdfChanged(bool value)
        {
            if (!_isSuppressingLabSave)
                PersistLabSheetAsync();
        }

        partial void OnLabIncludeOptimalRangeInPdfChanged(bool value)
        {
            if (!_isSuppressingLabSave)
                PersistLabSheetAsync();
        }

        partial void OnLabHideOptimalValuesChanged(bool value)
        {
            // Hiding optimal values changes the table layout, so it raises the structure event in
            // addition to saving.
            LabSheetStructureChanged?.Invoke();
            if (!_isSuppressingLabSave)
                PersistLabSheetAsync();
        }

        partial void OnTimelineSearchTextChanged(string value) => RefreshFilteredTimelineEvents();

        partial void OnTimelineOnlyMarkedChanged(bool value) => RefreshFilteredTimelineEvents();

        partial void OnNewNoteCategoryChanged(string value)
        {
            // The value is normalized first so that variant spellings still select the matching
            // chip.
            var key = NormalizeNoteSubCategory(value);
            foreach (var chip in NoteComposerCategories)
                chip.IsSelected = string.Equals(chip.Key, key, StringComparison.OrdinalIgnoreCase);
        }

        partial void OnSelectedNoteFilterChanged(string value)
        {
            var key = string.IsNullOrWhiteSpace(value) ? "Alle" : value.Trim();
            foreach (var chip in NoteFilterChips)
                chip.IsSelected = string.Equals(chip.Key, key, StringComparison.OrdinalIgnoreCase);
            RebuildFilteredPatientNotes();
        }

        partial void OnNoteSearchTextChanged(string value) => RebuildFilteredPatientNotes();

        partial void OnSearchTextChanged(string value)
        {
            if (_isSuppressingSearchDebounce) return;

            // Any pending request to open a patient is dropped, because new search text replaces
            // it.
            _pendingOpenPatientId = null;
            // Cancelling the previous token ends its pending delay. Only the last keystroke within
            // the window reaches the filter.
            _searchCts?.Cancel();
            _searchCts = new System.Threading.CancellationTokenSource();
            var token = _searchCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    // For example, typing three characters 100 ms apart cancels the first two
                    // delays, and one search runs 250 ms after the last key. A cancelled delay
                    // throws, and the empty catch swallows it.
                    await Task.Delay(250, token);
                    // This covers a cancel that arrives just as the delay finishes.
                    if (token.IsCancellationRequested) return;
                    await ApplySearchFilterAsync();
                }
                catch { }
            });
        }
    }
}

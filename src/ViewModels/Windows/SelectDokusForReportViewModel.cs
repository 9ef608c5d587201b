/*
 * A dialog for picking documentation entries for a report. The constructor lists the entries
 * newest first, with at most one preselected by Id. Confirm and Cancel set IsConfirmed and close
 * the window passed in. The caller then checks IsConfirmed and reads GetSelectedDokus, which
 * returns the chosen entries oldest first. Each item works out its display Text from the stored
 * Inhalt, which may be JSON, a treatment record, RTF or plain text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Windows
{
    public partial class SelectDokusForReportViewModel : ObservableObject
    {
        [ObservableProperty]
        private ObservableCollection<SelectableDokuItem> _selectableDokus = new();

        public bool IsConfirmed { get; private set; }

        public SelectDokusForReportViewModel(IEnumerable<PatientNoteEntity> allDokus, PatientNoteEntity preSelectedDoku)
        {
            // With a nullable ZeitraumVon, undated entries sort lowest and so appear at the end of
            // this descending list.
            foreach (var doku in allDokus.OrderByDescending(d => d.ZeitraumVon))
            {
                // A null preSelectedDoku leaves every item unselected.
                SelectableDokus.Add(new SelectableDokuItem
                {
                    Doku = doku,
                    IsSelected = preSelectedDoku != null && doku.Id == preSelectedDoku.Id,
                    DateString = doku.ZeitraumVon?.ToString("dd.MM.yyyy") ?? "Ohne Datum"
                });
            }
        }

        [RelayCommand]
        private void Confirm(Window window)
        {
            // Set before closing so that the caller reads the flag once the dialog has returned.
            IsConfirmed = true;
            window?.Close();
        }

        [RelayCommand]
        private void Cancel(Window window)
        {
            IsConfirmed = false;
            window?.Close();
        }

        public List<PatientNoteEntity> GetSelectedDokus()
        {
            // The display order is reversed here: ascending by ZeitraumVon, so undated entries
            // come first.
            return SelectableDokus
                .Where(x => x.IsSelected)
                .Select(x => x.Doku)
                .OrderBy(d => d.ZeitraumVon)
                .ToList();
        }
    }

    public partial class SelectableDokuItem : ObservableObject
    {
        public PatientNoteEntity Doku { get; set; } = new();

        /// <summary>
        /// The entry's text read from Inhalt as the documentation tab reads it (the "Text" of the
        /// stored JSON, a treatment formatted, anything else as stored); the editor's RTF is shown
        /// as plain text.
        /// </summary>
        public string Text
        {
            get
            {
                // Removes trailing and leading NUL characters, spaces, CR and LF before looking at
                // the format.
                var content = Doku.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;
                string text;
                // Only content that looks like a JSON object with a "Text" key is parsed. A
                // missing or non-string Text gives an empty string, and invalid JSON falls back to
                // the raw content.
                if (content.StartsWith("{") && content.Contains("\"Text\""))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(content);
                        text = doc.RootElement.TryGetProperty("Text", out var textElement) && textElement.ValueKind == JsonValueKind.String
                            ? textElement.GetString() ?? ""
                            : "";
                    }
                    catch
                    {
                        text = content;
                    }
                }
                else
                {
                    // Other content is formatted as a treatment record if possible; otherwise it
                    // is used as stored.
                    text = PatientsViewModel.TryFormatBehandlungJson(content, out var formatted) ? formatted : content;
                }
                // RTF found by either path is turned into plain text. The whole result is
                // recomputed on every read.
                return text.StartsWith("{\\rtf") ? RtfHelper.StripMarkdownMarkers(RtfHelper.ExtractFormattedMarkdownFromRtfOrPlain(text)) : text;
            }
        }

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private string _dateString = string.Empty;
    }
}

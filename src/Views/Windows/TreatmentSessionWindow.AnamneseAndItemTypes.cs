/*
 * Turns a web anamnesis record into filtered, display-ready category view-models for the treatment
 * session window, and defines the plain view-model classes its lists and panels bind to.
 * UpdateAnamneseUiAsync reads the two anamnesis checkboxes and the search box, asks
 * PatientsViewModel for the dynamic categories, then filters questions and notes. It swaps the
 * result into both _currentAnamneseCats and the items control. UpdateNewsWindow shows release news
 * and tour buttons; a tour button records its version, closes the window, then asks the
 * MainViewModel from App.Services to start that tour.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;
using QRCoder;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Windows.Graphics.Printing;

#nullable disable

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Rebuilds the anamnesis panel from scratch on each call: categories come from the
        /// builder, each question is kept or dropped by the search text, and a category survives
        /// only if it still has questions or a visible note.
        /// </summary>
        private async Task UpdateAnamneseUiAsync(WebAnamneseDto? dto)
        {
            // With no record, the cached list and the items source are both cleared and the empty
            // hint is shown, so nothing from an earlier patient stays visible.
            if (dto == null)
            {
                _currentAnamneseCats.Clear();
                AnamneseCategoriesItemsControl.ItemsSource = null;
                AnamneseEmptyHintText.Visibility = Visibility.Visible;
                return;
            }

            // IsChecked is a nullable bool, so comparing with true treats an indeterminate or null
            // state as unchecked.
            bool onlyAnswered = ChkAnamneseOnlyAnswered.IsChecked == true;

            bool showStatusQuo = ChkAnamneseShowStatusQuo.IsChecked == true;

            // The "only answered" checkbox is handed to the builder as onlyAnswered, so that
            // filter is applied there and not in the loop below.
            var dynamicCategories = await PatientsViewModel.BuildDynamicCategoriesForDtoAsync(dto, showStatusQuo, includeHiddenAnswered: true, onlyAnswered: onlyAnswered);

            // A null text box value becomes an empty query, and trimming means a query of only
            // spaces turns off the search filter.
            string searchQuery = (TxtAnamneseSearch.Text ?? string.Empty).Trim();
            var newCats = new List<TreatmentAnamneseCatVm>();

            foreach (var cat in dynamicCategories)
            {
                var questionsList = new List<TreatmentAnamneseQuestionVm>();
                foreach (var q in cat.Questions)
                {
                    // An answer equal to "Keine Angabe", ignoring case and surrounding spaces, is
                    // shown as empty and also cannot match the search text.
                    string ansRaw = q.Answer ?? string.Empty;
                    if (string.Equals(ansRaw.Trim(), "Keine Angabe", StringComparison.OrdinalIgnoreCase))
                        ansRaw = string.Empty;

                    // Such-Filter
                    if (!string.IsNullOrWhiteSpace(searchQuery))
                    {
                        // A question is kept if the query appears in its text, its cleaned answer
                        // or its category title. For example, a query that matches only the
                        // category title keeps every question in that category.
                        bool match = (q.Question?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                     ansRaw.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ||
                                     (cat.Title?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ?? false);
                        if (!match) continue;
                    }

                    questionsList.Add(new TreatmentAnamneseQuestionVm
                    {
                        Question = q.Question ?? string.Empty,
                        Answer = ansRaw
                    });
                }

                // A note of just "-" after trimming counts as no note; any other note is trimmed,
                // and null becomes empty.
                string noteText = cat.Note;
                if (noteText != null && noteText.Trim() == "-")
                    noteText = string.Empty;
                else
                    noteText = noteText?.Trim() ?? string.Empty;
                // While a search is active, the note only counts when it contains the query
                // itself, so a category whose note does not match and whose questions were all
                // filtered out is dropped.
                bool hasNote = !string.IsNullOrWhiteSpace(noteText) &&
                               (string.IsNullOrWhiteSpace(searchQuery) || noteText.Contains(searchQuery, StringComparison.OrdinalIgnoreCase));

                if (questionsList.Count > 0 || hasNote)
                {
                    // Categories without a colour fall back to the same default as
                    // TreatmentAnamneseCatVm.ColorHex, and the header brush is built from that
                    // same value.
                    string colorSafe = string.IsNullOrWhiteSpace(cat.ColorHex) ? "#3A5A40" : cat.ColorHex;
                    newCats.Add(new TreatmentAnamneseCatVm
                    {
                        Title = cat.Title,
                        ColorHex = colorSafe,
                        HeaderBrush = CreateFrozenBrush(colorSafe),
                        Note = noteText,
                        Questions = questionsList
                    });
                }
            }

            // The new list replaces the field instead of being filled in place, so the field and
            // the items source refer to the same list.
            _currentAnamneseCats = newCats;
            AnamneseCategoriesItemsControl.ItemsSource = newCats;
            // The empty hint also shows when categories existed but the search or the
            // only-answered filter removed all of them.
            AnamneseEmptyHintText.Visibility = newCats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Runs only after the new items source is set, so the copied-button state is updated
            // for the new list.
            ScheduleUpdateCopiedButtonsVisualState();
        }
    }

    // =========================================================================
    // VIEW MODELS MÜSSEN GANZ NACH UNTEN (AUSSERHALB DER KLASSE)!
    // =========================================================================

    public sealed class QuickSwitchPatientItemVm
    {
        /// <summary>
        /// Every property starts non-null, so a new item can be bound before it is filled.
        /// </summary>
        public PatientEntity Patient { get; set; } = new();
        public string DisplayName { get; set; } = string.Empty;
        public string SearchBlob { get; set; } = string.Empty;
        public string SubLabel { get; set; } = string.Empty;
    }

    public class LocalIpOption
    {
        public string Ip { get; set; } = string.Empty;
        public bool IsWifi { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Returning DisplayName makes a combo box or list without an item template show the
        /// friendly label instead of the type name.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public class TreatmentTodoItemVm
    {
        public TodoEntity Entity { get; set; } = new();
        public string TaskName { get; set; } = string.Empty;


        public string DueDateText { get; set; } = string.Empty;

        public bool IsCompleted { get; set; }
    }

    public class TreatmentMedItemVm
    {
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;

        public PatientMedicationEntity? MedicationEntity { get; set; }

        /// <summary>
        /// The subtitle line is collapsed for empty or whitespace subtitles, matching the CopyText
        /// rule below.
        /// </summary>
        public Visibility HasSubtitleVisibility => string.IsNullOrWhiteSpace(Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Actions for a real medication appear only when an entity is attached; entries without
        /// one show only text.
        /// </summary>
        public Visibility RealMedActionsVisibility => MedicationEntity == null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Example: Title "A" with Subtitle "B" copies as "A (B)", and with a blank subtitle copies
        /// as just "A".
        /// </summary>
        public string CopyText => string.IsNullOrWhiteSpace(Subtitle) ? Title : $"{Title} ({Subtitle})";
    }

    public class TreatmentAnamneseSelectVm
    {
        public string DisplayTitle { get; set; } = string.Empty;
        public WebAnamneseDto Dto { get; set; } = new();
    }

    public class TreatmentAnamneseCatVm
    {
        public string Title { get; set; } = string.Empty;
        public string ColorHex { get; set; } = "#3A5A40";
        public Brush HeaderBrush { get; set; } = Brushes.DarkSlateGray;

        public string Note { get; set; } = string.Empty;
        /// <summary>
        /// The prefix is always added, so HasNoteVisibility decides whether this text is shown at
        /// all.
        /// </summary>
        public string NoteDisplay => "📝 Notiz: " + Note;

        public List<TreatmentAnamneseQuestionVm> Questions { get; set; } = new();

        public Visibility HasNoteVisibility => string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;
    }

    public class TreatmentAnamneseQuestionVm
    {
        public string Question { get; set; } = string.Empty;
        public string Answer { get; set; } = string.Empty;
        /// <summary>
        /// The separator is always added, so an empty answer still copies as "Question: ".
        /// </summary>
        public string CopySnippet => Question + ": " + Answer;
    }

    public class TreatmentTimelinePhaseVm
    {
        public int FromAge { get; set; }
        public string AgeSpanText { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
    }

    public class TreatmentTimelineEventVm
    {
        // Sortierung für die Timeline
        public int SortAge { get; set; }
        public int SortYear { get; set; }

        /// <summary>
        /// Both visibilities are computed on read from the string properties and raise no change
        /// events, so they match the values present when the item is bound.
        /// </summary>
        public Visibility HasFlagVisibility => string.IsNullOrWhiteSpace(FlagPrefix) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility HasCommentVisibility => string.IsNullOrWhiteSpace(CommentText) ? Visibility.Collapsed : Visibility.Visible;

        public string AgeText { get; set; } = string.Empty;
        public string YearText { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CategoryColor { get; set; } = "#5A8F69";
        public string EventText { get; set; } = string.Empty;
        public string CommentText { get; set; } = string.Empty;
        public string FlagPrefix { get; set; } = string.Empty;

        public Brush CardBackground { get; set; } = Brushes.Transparent;
        public Brush CardBorderBrush { get; set; } = Brushes.Gray;
        public Brush BadgeBackground { get; set; } = Brushes.DarkSlateGray;

        /// <summary>
        /// The comment and its dash are only appended when CommentText is not blank; age and year
        /// text are inserted as given, even when empty.
        /// </summary>
        public string CopySnippet => string.IsNullOrWhiteSpace(CommentText) ? $"NaturaTrack ({AgeText} / {YearText}): {EventText}" : $"NaturaTrack ({AgeText} / {YearText}): {EventText} – {CommentText}";
    }

    public class TreatmentDokuItemVm
    {
        public DateTime Date { get; set; }
        public string DateText { get; set; } = string.Empty;
        public string RelativeTimeText { get; set; } = string.Empty;
        public string CleanText { get; set; } = string.Empty;
    }

    public class TreatmentNoteItemVm
    {
        public DateTime CreatedAt { get; set; }
        public string CreatedAtText { get; set; } = string.Empty;
        public string ContentText { get; set; } = string.Empty;
    }

    public class TreatmentDocumentItemVm : INotifyPropertyChanged
    {
        public PatientNoteEntity NoteEntity { get; set; } = null!;
        public DateTime CreatedAt { get; set; }
        public string DisplayFileName { get; set; } = string.Empty;
        public string FullCleanFileName { get; set; } = string.Empty;
        public string TypeBadgeText { get; set; } = "PDF";
        public string CreatedAtText { get; set; } = string.Empty;

        /// <summary>
        /// The date is always formatted as day.month.four-digit year, whatever the current culture.
        /// </summary>
        public string CopySnippet => $"Dokument: {DisplayFileName} ({CreatedAt:dd.MM.yyyy})";

        /// <summary>
        /// Every colour property reads through NoteEntity and falls back to collapsed, empty or
        /// neutral values when no entity is set.
        /// </summary>
        public Visibility HasColorTagVisibility => NoteEntity?.HasColorTag == true ? Visibility.Visible : Visibility.Collapsed;
        public string ColorTagLabel => NoteEntity?.ColorTagLabel ?? string.Empty;
        public Brush ColorTagDotBrush => NoteEntity?.ColorTagDotBrush ?? DocumentColorCategoryHelper.GetNeutralDotBrush();
        public Brush ColorTagTintBrush => NoteEntity?.ColorTagTintBrush ?? Brushes.Transparent;
        public Brush ColorTagBorderBrush => NoteEntity?.ColorTagBorderBrush ?? Brushes.Transparent;

        /// <summary>
        /// The colour properties are computed from NoteEntity and have no setters, so after a tag
        /// changes on the entity this must be called to make bindings read them again.
        /// </summary>
        public void RefreshColorVisuals()
        {
            OnPropertyChanged(nameof(HasColorTagVisibility));
            OnPropertyChanged(nameof(ColorTagLabel));
            OnPropertyChanged(nameof(ColorTagDotBrush));
            OnPropertyChanged(nameof(ColorTagTintBrush));
            OnPropertyChanged(nameof(ColorTagBorderBrush));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class InlineDocPageVm : INotifyPropertyChanged
    {
        private double _displayWidth = 520.0;

        public System.Windows.Media.ImageSource? ImageSource { get; set; }

        public int PageNumber { get; set; }

        public double DisplayWidth
        {
            get => _displayWidth;
            set
            {
                // Changes of half a unit or less are ignored: from 520, setting 520.3 raises
                // nothing, while setting 521 stores the value and notifies.
                if (Math.Abs(_displayWidth - value) > 0.5)
                {
                    _displayWidth = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayWidth)));
                }
            }
        }

        public string PageFooterText { get; set; } = string.Empty;

        public Visibility HasFooterVisibility => string.IsNullOrWhiteSpace(PageFooterText) ? Visibility.Collapsed : Visibility.Visible;

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public class TreatmentBegleiterTrendVm
    {
        public string CategoryName { get; set; } = string.Empty;
        public string LatestScoreText { get; set; } = string.Empty;
        public string TrailText { get; set; } = string.Empty;
        public string CopySnippet => string.IsNullOrWhiteSpace(TrailText) ? $"Symptom-Verlauf {CategoryName}: {LatestScoreText}" : $"Symptom-Verlauf {CategoryName}: {LatestScoreText} ({TrailText})";
    }

    public class TreatmentBegleiterDiaryVm
    {
        public string HeaderText { get; set; } = string.Empty;
        public string BodyText { get; set; } = string.Empty;
        public string CopySnippet => $"{HeaderText}:\n{BodyText}";
    }

    public partial class UpdateNewsWindow : Wpf.Ui.Controls.FluentWindow
    {
        public string? RequestedTourVersion { get; private set; }

        /// <summary>
        /// The parameterless constructor passes a fixed version and empty news text, so the live
        /// news section stays hidden.
        /// </summary>
        public UpdateNewsWindow() : this("9.3.23", string.Empty)
        {
        }

        public UpdateNewsWindow(string newVersion, string newsText)
        {
            InitializeComponent();

            // The window counts as opened from the running app only when the application's main
            // window is a MainWindow and is visible; otherwise it is treated as a startup window.
            bool isMainWindowVisible = Application.Current?.MainWindow is MainWindow mw && mw.IsVisible;

            // The owner is set only when it is another window, so the window never becomes its own
            // owner; otherwise it centres on the screen.
            if (isMainWindowVisible && Application.Current?.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Tour-Buttons nur zeigen, wenn wir nicht im Splashscreen sind
            BtnStartTour9323.Visibility = isMainWindowVisible ? Visibility.Visible : Visibility.Collapsed;
            // All five tour buttons use the same visibility condition as the owner assignment
            // above.
            BtnStartTour9312.Visibility = isMainWindowVisible ? Visibility.Visible : Visibility.Collapsed;
            BtnStartTour930.Visibility = isMainWindowVisible ? Visibility.Visible : Visibility.Collapsed;
            BtnStartTour925.Visibility = isMainWindowVisible ? Visibility.Visible : Visibility.Collapsed;
            BtnStartTour923.Visibility = isMainWindowVisible ? Visibility.Visible : Visibility.Collapsed;

            // =========================================================
            // OPTIONALE LIVE-NOTEN
            // =========================================================
            if (!string.IsNullOrWhiteSpace(newsText) && !newsText.StartsWith("Leider konnten", StringComparison.OrdinalIgnoreCase) && !newsText.StartsWith("Die Neuerungen konnten", StringComparison.OrdinalIgnoreCase))
            {
                // News text is shown only when it is not blank and does not begin with either of
                // the two failure prefixes, compared without case.
                NewsTextBox.Text = newsText.Trim();
                ServerNewsBorder.Visibility = Visibility.Visible;
            }
        }

        private void StartTour9323_Click(object sender, RoutedEventArgs e)
        {
            // The version is stored before closing, so code reading RequestedTourVersion after the
            // window closes sees which tour was picked.
            RequestedTourVersion = "9.3.23";
            this.Close();

            try
            {
                // The tour is started after the window has closed; if the view model cannot be
                // resolved nothing happens, and any exception thrown here is ignored.
                if (App.Services?.GetService(typeof(MainViewModel)) is MainViewModel vm)
                    vm.StartReleaseNotesTourByVersion("9.3.23");
            }
            catch { }
        }

        private void StartTour9312_Click(object sender, RoutedEventArgs e)
        {
            // Same sequence as the handler above, for a different tour version.
            RequestedTourVersion = "9.3.12";
            this.Close();

            try
            {
                if (App.Services?.GetService(typeof(MainViewModel)) is MainViewModel vm)
                    vm.StartReleaseNotesTourByVersion("9.3.12");
            }
            catch { }
        }

        private void StartTour930_Click(object sender, RoutedEventArgs e)
        {
            // The button name and the version passed here differ; the string is what gets stored
            // and started.
            RequestedTourVersion = "9.3.3";
            this.Close();

            try
            {
                if (App.Services?.GetService(typeof(MainViewModel)) is MainViewModel vm)
                    vm.StartReleaseNotesTourByVersion("9.3.3");
            }
            catch { }
        }

        private void StartTour925_Click(object sender, RoutedEventArgs e)
        {
            RequestedTourVersion = "9.2.5";
            this.Close();

            try
            {
                if (App.Services?.GetService(typeof(MainViewModel)) is MainViewModel vm)
                    vm.StartReleaseNotesTourByVersion("9.2.5");
            }
            catch { }
        }

        private void StartTour923_Click(object sender, RoutedEventArgs e)
        {
            RequestedTourVersion = "9.2.3";
            this.Close();

            try
            {
                if (App.Services?.GetService(typeof(MainViewModel)) is MainViewModel vm)
                    vm.StartReleaseNotesTourByVersion("9.2.3");
            }
            catch { }
        }

        private void OpenBookingLegalGuide_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally, so this news window waits until the guide is closed.
            var window = new Views.Windows.OnlineBookingLegalGuideWindow();
            window.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without setting RequestedTourVersion, so it stays null unless a tour button
            // was used.
            this.Close();
        }
    }
}

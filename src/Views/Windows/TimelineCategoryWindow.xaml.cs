/*
 * Sorts a list of timeline events into six category boards, lets the user drag event pills between
 * boards, and writes the chosen category back into each event when saving. The constructor builds
 * the boards, picks each event's starting board from a bracketed tag or keyword matches, and wraps
 * it with display text. The drag handlers move wrappers from one board's collection to another.
 * Saving rewrites every event's text as its clean text plus the board title in brackets, and
 * persists each event that carries a note.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TimelineCategoryWindow : FluentWindow
    {
        private readonly IDatabaseService _db;

        /// <summary>
        /// Titles here must match the strings returned by GetCategory exactly, because events are
        /// placed by comparing those strings with Title.
        /// </summary>
        public ObservableCollection<CategoryBoard> Boards { get; set; } = new();
        /// <summary>
        /// Mouse position recorded on button down, compared on mouse move to decide whether the
        /// movement is a drag rather than a click.
        /// </summary>
        private Point _dragStartPoint;

        public TimelineCategoryWindow(List<TimelineEventModel> events, IDatabaseService db)
        {
            InitializeComponent();
            // Attaching the main window as owner keeps this window above it; the check avoids
            // making the window its own owner.
            if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow != this)
            {
                this.Owner = System.Windows.Application.Current.MainWindow;
            }
            _db = db;
            // The XAML binds to Boards through this window as its data context.
            DataContext = this;

            Boards.Add(new CategoryBoard { Title = "psychische Belastungen / Traumata", HeaderColor = "#6D28D9" });
            Boards.Add(new CategoryBoard { Title = "körperliche Erkrankungen", HeaderColor = "#EF4444" });
            Boards.Add(new CategoryBoard { Title = "Operationen / Unfälle", HeaderColor = "#8D6E63" });
            Boards.Add(new CategoryBoard { Title = "Hormone / Immunsystem", HeaderColor = "#0277BD" });
            Boards.Add(new CategoryBoard { Title = "Toxine / Impfungen / Medikamente", HeaderColor = "#D97706" });
            Boards.Add(new CategoryBoard { Title = "Lebensstil", HeaderColor = "#5A8F69" });

            foreach (var ev in events)
            {
                string catName = GetCategory(ev.Event);
                string cleanText = ev.Event;
                // Text from the first bracket on is removed, so "Blinddarm-OP [Operationen /
                // Unfälle]" shows as "Blinddarm-OP". A bracket at index 0 is not stripped, because
                // the condition requires a positive index.
                int bracketIdx = cleanText.IndexOf('[');
                if (bracketIdx > 0)
                {
                    cleanText = cleanText.Substring(0, bracketIdx).Trim();
                }

                // Year and age are shown only when positive, so year 1998 and age 12 give "1998 |
                // 12 Jahre", while year 0 and age 5 give "5 Jahre".
                string dateStr = ev.CalculatedYear > 0 ? ev.CalculatedYear.ToString() : "";
                if (ev.CalculatedAge > 0) dateStr += (dateStr != "" ? " | " : "") + ev.CalculatedAge.ToString() + " Jahre";

                var wrapper = new TimelineEventWrapper { OriginalEvent = ev, CleanText = cleanText, YearAgeText = dateStr };
                // Every title that GetCategory can return is one of the six boards, so this lookup
                // finds a board for each event.
                var board = Boards.FirstOrDefault(b => b.Title == catName);
                if (board != null)
                {
                    board.Events.Add(wrapper);
                }
            }
        }

        /// <summary>
        /// Maps event text to a board title. An explicit bracketed tag wins; after that, keyword
        /// groups are tried in a fixed order, and anything unmatched, empty or whitespace falls
        /// back to "Lebensstil".
        /// </summary>
        private string GetCategory(string eventText)
        {
            if (string.IsNullOrWhiteSpace(eventText)) return "Lebensstil";
            string lower = eventText.ToLower();

            if (lower.Contains("[psychische belastungen")) return "psychische Belastungen / Traumata";
            if (lower.Contains("[körperliche erkrankungen")) return "körperliche Erkrankungen";
            if (lower.Contains("[operationen / unfälle")) return "Operationen / Unfälle";
            if (lower.Contains("[hormone / immunsystem")) return "Hormone / Immunsystem";
            if (lower.Contains("[toxine / impfungen")) return "Toxine / Impfungen / Medikamente";
            if (lower.Contains("[lebensstil")) return "Lebensstil";

            // Order decides ties: "Tod nach Unfall" contains "tod" and lands here before the
            // accident group is tried. Substring matching also hits longer words that contain
            // these keywords.
            if (lower.Contains("stress") || lower.Contains("tod") || lower.Contains("angst") || lower.Contains("psyche") || lower.Contains("trauma") || lower.Contains("burnout") || lower.Contains("trauer"))
                return "psychische Belastungen / Traumata";

            if (lower.Contains("op ") || lower.Contains("-op") || lower.Contains(" op") || lower.Contains("operation") || lower.Contains("bruch") || lower.Contains("sturz") || lower.Contains("unfall"))
                return "Operationen / Unfälle";

            if (lower.Contains("hormon") || lower.Contains("schilddrüse") || lower.Contains("zyklus") || lower.Contains("schwanger") || lower.Contains("geburt") || lower.Contains("wechseljahre"))
                return "Hormone / Immunsystem";

            if (lower.Contains("impfung") || lower.Contains("toxin") || lower.Contains("medikament") || lower.Contains("antibiotika") || lower.Contains("rauch") || lower.Contains("pille") || lower.Contains("biss"))
                return "Toxine / Impfungen / Medikamente";

            if (lower.Contains("krank") || lower.Contains("schmerz") || lower.Contains("entzündung") || lower.Contains("rheuma") || lower.Contains("blutdruck") || lower.Contains("diabetes"))
                return "körperliche Erkrankungen";

            return "Lebensstil";
        }

        private void Pill_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void Pill_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Vector diff = _dragStartPoint - e.GetPosition(null);
                // A drag starts only after the pointer moves past the system drag thresholds on
                // either axis.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var element = sender as FrameworkElement;
                    if (element != null)
                    {
                        var wrapper = element.DataContext as TimelineEventWrapper;
                        if (wrapper != null)
                        {
                            // The wrapper itself is the drag payload, so ListBox_Drop receives the
                            // same object that the source board holds.
                            DragDrop.DoDragDrop(element, wrapper, DragDropEffects.Move);
                        }
                    }
                }
            }
        }

        private void ListBox_DragOver(object sender, DragEventArgs e)
        {
            // Marking the event handled with Move shows a move cursor only for event pills; any
            // other data is refused.
            if (e.Data.GetDataPresent(typeof(TimelineEventWrapper)))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void ListBox_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TimelineEventWrapper)))
            {
                var listBox = sender as System.Windows.Controls.ListBox;
                if (listBox != null)
                {
                    var targetBoard = listBox.DataContext as CategoryBoard;
                    if (targetBoard != null)
                    {
                        var wrapper = e.Data.GetData(typeof(TimelineEventWrapper)) as TimelineEventWrapper;
                        if (wrapper != null)
                        {
                            // The wrapper is removed from whichever board currently holds it
                            // before it is added to the target. Dropping it on its own board
                            // therefore moves it to the end.
                            foreach (var b in Boards)
                            {
                                if (b.Events.Contains(wrapper))
                                {
                                    b.Events.Remove(wrapper);
                                    break;
                                }
                            }
                            targetBoard.Events.Add(wrapper);
                        }
                    }
                }
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var board in Boards)
                {
                    foreach (var wrapper in board.Events)
                    {
                        // The event text is rewritten before serialization, so the stored JSON
                        // carries the new bracket tag, which GetCategory reads again the next
                        // time.
                        wrapper.OriginalEvent.Event = wrapper.CleanText + " [" + board.Title + "]";
                        // Events without a note are changed only in memory and are not saved to
                        // the database.
                        if (wrapper.OriginalEvent.Note != null)
                        {
                            wrapper.OriginalEvent.Note.Inhalt = System.Text.Json.JsonSerializer.Serialize(wrapper.OriginalEvent);
                            wrapper.OriginalEvent.Note.ModifiedAt = DateTime.Now;
                            // Saves run one after another. If one fails, notes saved earlier stay
                            // saved, the error is shown and the window stays open.
                            await _db.SavePatientNoteAsync(wrapper.OriginalEvent.Note);
                        }
                    }
                }
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                AppDialog.Show("Fehler beim Speichern: " + ex.Message, "Fehler", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

/*
 * Code-behind for the patient timeline tab. It redirects the mouse wheel so the timeline strip
 * scrolls sideways and the events list scrolls the outer page, and it saves a typed event when
 * Enter is pressed. The events popup is offered only when AppSession.IsUltra is set. Anamnesis
 * import fills the view model's NewTimelineYear and NewTimelineEvent and runs
 * SaveTimelineEventCommand once per new event. It then saves changed complaints through
 * SavePatientCommand and finally reloads through LoadDataCommand.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Views.Controls
{
    public partial class PatientTimelineTab : UserControl
    {
        public PatientTimelineTab()
        {
            InitializeComponent();
            // Visibility is set on Loaded, so IsUltra is read every time the control is loaded,
            // not just once at construction.
            this.Loaded += (s, e) =>
            {
                TimelineEventsPopupButton.Visibility = AppSession.IsUltra ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        /// <summary>
        /// The vertical wheel becomes horizontal scrolling, and a positive Delta moves left: Delta
        /// 120 at offset 300 gives offset 180. The event is marked handled only when the strip can
        /// still move in that direction, so at either end the wheel passes on and the page scrolls
        /// vertically.
        /// </summary>
        private void TimelineScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer && scrollViewer.ScrollableWidth > 0)
            {
                if ((e.Delta > 0 && scrollViewer.HorizontalOffset > 0) || 
                    (e.Delta < 0 && scrollViewer.HorizontalOffset < scrollViewer.ScrollableWidth))
                {
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The wheel is passed to the page scroller so the events list does not swallow it. Delta
        /// is used directly as a pixel offset, with wheel-up scrolling toward the top.
        /// </summary>
        private void EventsListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled && MainTimelinePageScrollViewer != null)
            {
                MainTimelinePageScrollViewer.ScrollToVerticalOffset(MainTimelinePageScrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        private void BtnEventsPopup_Click(object sender, RoutedEventArgs e)
        {
            // The session level is checked here as well as in the visibility, so the popup cannot
            // open for non-Ultra sessions.
            if (!AppSession.IsUltra) return;

            if (DataContext is PatientsViewModel vm && vm.SelectedPatient != null)
            {
                if (!vm.PatientTimelineEvents.Any())
                {
                    AppDialog.Show("Für diesen Patienten gibt es noch keine Ereignisse im NaturaTrack.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var popup = new TimelineEventsWindow(vm);
                var parentWindow = Window.GetWindow(this);
                // WPF throws when Owner is set to a window that has never been shown, so the owner
                // is assigned only for a visible parent.
                if (parentWindow != null && parentWindow.IsVisible)
                {
                    popup.Owner = parentWindow;
                }
                popup.ShowDialog();
            }
        }

        private void NewTimelineEvent_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // CanExecute is checked first, so Enter does nothing when the command rejects the
                // current input.
                if (DataContext is PatientsViewModel vm && vm.SaveTimelineEventCommand.CanExecute(null))
                {
                    vm.SaveTimelineEventCommand.Execute(null);
                }
            }
        }

        private void BtnImportAnamnese_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PatientsViewModel vm && vm.SelectedPatient != null)
            {
                var anamnese = vm.SelectedPatient.AnamneseData;
                if (anamnese == null)
                {
                    AppDialog.Show("Keine Anamnesedaten für diesen Patienten gefunden.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Only events whose save command could execute are counted.
                int addedCount = 0;

                // 1. Importiere Timeline Events
                if (anamnese.Events != null)
                {
                    foreach (var aEvent in anamnese.Events)
                    {
                        // The event text is built as "Description (Notes) [Category]". For
                        // example, "Sturz" with notes "Knie" and category "Operationen/Unfälle"
                        // becomes "Sturz (Knie) [Operationen / Unfälle]". Because of this, the
                        // duplicate check below only matches events imported with identical notes
                        // and category.
                        string eventText = aEvent.Description;
                        if (!string.IsNullOrWhiteSpace(aEvent.Notes))
                            eventText += " (" + aEvent.Notes + ")";
                        if (!string.IsNullOrWhiteSpace(aEvent.ParentCategory))
                            eventText += " [" + MapToTimelineCategory(aEvent.ParentCategory) + "]";

                        // An event counts as existing when a stored Event equals the composed text
                        // exactly and the stored year, as a string, equals TimeValue.
                        bool exists = vm.PatientTimelineEvents.Any(x => x.Event == eventText && x.CalculatedYear.ToString() == aEvent.TimeValue);
                        if (!exists)
                        {
                            // The import drives the same input properties the user fills by hand.
                            // Both are set before CanExecute is checked.
                            vm.NewTimelineYear = aEvent.TimeValue;

                            vm.NewTimelineEvent = eventText;

                            if (vm.SaveTimelineEventCommand.CanExecute(null))
                            {
                                vm.SaveTimelineEventCommand.Execute(null);
                                addedCount++;
                            }
                        }
                    }
                }

                // 2. Importiere Statusquo Beschwerden (Haupt- und Nebenbeschwerden)
                bool updatedStatusQuo = false;
                // A complaint is overwritten only when the anamnesis value is non-blank and
                // differs from the current one. Blank anamnesis fields never clear existing
                // complaints, and the patient is saved only if something changed.
                if (anamnese.StatusQuo != null)
                {
                    if (!string.IsNullOrWhiteSpace(anamnese.StatusQuo.MainComplaint))
                    {
                        if (vm.SelectedPatient.Hauptbeschwerde != anamnese.StatusQuo.MainComplaint)
                        {
                            vm.SelectedPatient.Hauptbeschwerde = anamnese.StatusQuo.MainComplaint;
                            updatedStatusQuo = true;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(anamnese.StatusQuo.SecComplaint))
                    {
                        if (vm.SelectedPatient.Nebenbeschwerde != anamnese.StatusQuo.SecComplaint)
                        {
                            vm.SelectedPatient.Nebenbeschwerde = anamnese.StatusQuo.SecComplaint;
                            updatedStatusQuo = true;
                        }
                    }

                    if (updatedStatusQuo)
                    {
                        if (vm.SavePatientCommand.CanExecute(null))
                        {
                            vm.SavePatientCommand.Execute(null);
                        }
                    }
                }

                // The message is shown even when nothing was added, and then reads "0 Ereignisse".
                string resultMsg = $"{addedCount} Ereignisse erfolgreich aus der Anamnese importiert.";
                if (updatedStatusQuo)
                {
                    resultMsg += "\nDie Haupt-/Nebenbeschwerden wurden in den Stammdaten aktualisiert.";
                }
                AppDialog.Show(resultMsg, "Erfolg", MessageBoxButton.OK, MessageBoxImage.Information);

                // The reload runs after the dialog closes, refreshing the view with the events and
                // complaints just saved.
                if (vm.LoadDataCommand.CanExecute(null))
                {
                    vm.LoadDataCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// The category is lowercased and matched by substring in the order shown, and the first
        /// hit wins. For example, "Umwelt und Toxine" maps to "Toxine / Impfungen / Medikamente".
        /// Blank or unmatched input yields "Lebensstil".
        /// </summary>
        private string MapToTimelineCategory(string parentCategory)
        {
            if (string.IsNullOrWhiteSpace(parentCategory)) return "Lebensstil";
            var cat = parentCategory.ToLower();
            if (cat.Contains("toxine") || cat.Contains("umwelt")) return "Toxine / Impfungen / Medikamente";
            if (cat.Contains("psychische")) return "psychische Belastungen / Traumata";
            if (cat.Contains("körperliche")) return "körperliche Erkrankungen";
            if (cat.Contains("operationen") || cat.Contains("unfälle")) return "Operationen / Unfälle";
            if (cat.Contains("hormone") || cat.Contains("immun")) return "Hormone / Immunsystem";
            return "Lebensstil";
        }
    }
}

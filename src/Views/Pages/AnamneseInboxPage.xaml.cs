/*
 * Code-behind for a WPF page that takes its view model by constructor injection and forwards UI
 * events to that view model's commands. The constructor sets the data context before
 * InitializeComponent, then subscribes to tab selection changes, Unloaded and Loaded. Leaving the
 * builder tab, leaving the anamnesis topic tab, or unloading the page while the main window is
 * visible each calls EnsureUnsavedConfigHandledAsync. Tab Loaded handlers and row double-clicks
 * each run their command only after CanExecute returns true.
 */
using PraxismanagerV2.ViewModels.Pages;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Pages
{
    /// <summary>
    /// Interaction logic for AnamneseInboxPage.xaml
    /// </summary>
    public partial class AnamneseInboxPage : Page, INavigableView<AnamneseInboxViewModel>
    {
        public AnamneseInboxViewModel ViewModel { get; }

        // Lazy-Load für die Add-On-Unterseiten: beim Öffnen eines Registers wird
        // der aktuelle Stand geholt - ohne sofort beim Start aller Seiten zu ziehen.
        private void ContractsTab_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs every time this tab raises Loaded, so the list is re-fetched on each visit.
            // When CanExecute is false, nothing is fetched.
            if (ViewModel.RefreshContractsCommand.CanExecute(null))
                ViewModel.RefreshContractsCommand.Execute(null);
        }

        private void CompanionsTab_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ViewModel.RefreshCompanionsCommand.CanExecute(null))
                ViewModel.RefreshCompanionsCommand.Execute(null);
        }

        private void TreatmentsTab_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ViewModel.RefreshOpenTreatmentsCommand.CanExecute(null))
                ViewModel.RefreshOpenTreatmentsCommand.Execute(null);
        }

        private void OpenTreatmentsBannerButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Switching tabs in code has the same effect as a click by the user, so the treatments
            // tab's own Loaded refresh can run.
            AddonTopicTabs.SelectedItem = AnamneseTabTreatments;
        }

        public AnamneseInboxPage(AnamneseInboxViewModel viewModel)
        {
            ViewModel = viewModel;
            // Set before InitializeComponent, so bindings created while the XAML loads already
            // resolve against the view model.
            DataContext = ViewModel;

            InitializeComponent();

            AnamneseTabs.SelectionChanged += (s, e) =>
            {
                // SelectionChanged bubbles up from nested selectors such as grids inside a tab.
                // The OriginalSource check keeps only this TabControl's own switches. RemovedItems
                // holding the builder tab means the user has just left it.
                if (e.OriginalSource == AnamneseTabs && e.RemovedItems.Contains(AnamneseTabBuilder))
                {
                    // The returned task is not awaited, so the tab switch goes ahead while the
                    // check runs.
                    ViewModel.EnsureUnsavedConfigHandledAsync();
                }
            };

            AddonTopicTabs.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource == AddonTopicTabs && e.RemovedItems.Contains(AddonTopicAnamnese))
                {
                    ViewModel.EnsureUnsavedConfigHandledAsync();
                }
            };

            this.Unloaded += (s, e) =>
            {
                // Nur prüfen, solange das Hauptfenster sichtbar ist.
                if (System.Windows.Application.Current?.MainWindow?.IsVisible == true)
                {
                    ViewModel.EnsureUnsavedConfigHandledAsync();
                }
            };

            this.Loaded += (s, e) =>
            {
                // "Gesendet von" ist ein Ultra-Feature – sonst ausblenden
                colPendingSentBy.Visibility = PraxismanagerV2.Core.AppSession.IsUltra
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (ViewModel.LoadDataCommand.CanExecute(null))
                    ViewModel.LoadDataCommand.Execute(null);

                // Forces the treatments tab while the view model reports a lock. Checking first
                // avoids reassigning a selection that is already in place.
                if (ViewModel.IsLocked && AddonTopicTabs.SelectedItem != AnamneseTabTreatments)
                    AddonTopicTabs.SelectedItem = AnamneseTabTreatments;
            };
        }

        // Doppelklick auf eine Zeile → Anamnese direkt übernehmen.
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts on SelectedItem, not on the row under the cursor. A double-click anywhere in
            // the grid opens the current selection. With no selection, or a selection of another
            // type, nothing happens.
            if (sender is DataGrid dataGrid && dataGrid.SelectedItem is Core.Models.WebAnamneseDto selectedDto)
            {
                if (ViewModel.ProcessAnamneseCommand.CanExecute(selectedDto))
                {
                    ViewModel.ProcessAnamneseCommand.Execute(selectedDto);
                }
            }
        }

        private void CompanionsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Same pattern as the anamnesis grid. Only a selected CompanionOverviewItem opens
            // details.
            if (sender is DataGrid dataGrid && dataGrid.SelectedItem is CompanionOverviewItem item)
            {
                if (ViewModel.OpenCompanionDetailsCommand.CanExecute(item))
                {
                    ViewModel.OpenCompanionDetailsCommand.Execute(item);
                }
            }
        }

        private void TreatmentsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a selected OpenTreatmentOverviewItem is resumed.
            if (sender is DataGrid dataGrid && dataGrid.SelectedItem is OpenTreatmentOverviewItem item)
            {
                if (ViewModel.ResumeOpenTreatmentCommand.CanExecute(item))
                {
                    ViewModel.ResumeOpenTreatmentCommand.Execute(item);
                }
            }
        }

        private void PinRevealButton_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Der Doppelklick gehört der Schaltfläche (PIN, Zeilenaktionen) – er darf nicht
            // zugleich als Doppelklick auf die Zeile zählen.
            e.Handled = true;
        }
    }
}

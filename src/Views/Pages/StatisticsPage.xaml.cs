/*
 * Code-behind for the statistics page; it sets the injected view model as DataContext and runs its
 * load command on every Loaded, so the figures are fetched again each time the page is loaded,
 * provided the command allows it.
 */
using System.Windows;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Pages;

public partial class StatisticsPage : INavigableView<StatisticsViewModel>
{
    public StatisticsViewModel ViewModel { get; }

    public StatisticsPage(StatisticsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;

        InitializeComponent();

        Loaded += (s, e) =>
        {
            // Beim Öffnen der Seite laden
            if (ViewModel.LoadDataCommand.CanExecute(null))
                ViewModel.LoadDataCommand.Execute(null);
        };
    }
}

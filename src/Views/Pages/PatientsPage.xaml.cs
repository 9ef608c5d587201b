using PraxismanagerV2.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Pages;

/// <summary>
/// The patient file: the patient list on the left, the tabs of the selected patient on the right.
/// The tab order is the one PatientsViewModel.SelectedTabIndex uses.
/// </summary>
public partial class PatientsPage : INavigableView<PatientsViewModel>
{
    public PatientsViewModel ViewModel { get; }

    public PatientsPage(PatientsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;

        InitializeComponent();

        Loaded += (s, e) =>
        {
            if (ViewModel.LoadDataCommand.CanExecute(null))
                ViewModel.LoadDataCommand.Execute(null);
        };
    }
}

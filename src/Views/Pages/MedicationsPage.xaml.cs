using PraxismanagerV2.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Pages
{
    /// <summary>
    /// The medication and formula library: medications, mixtures, therapies and the homework
    /// (Ordnungstherapie) library, each with its list and editor.
    /// </summary>
    public partial class MedicationsPage : System.Windows.Controls.Page, INavigableView<MedicationsViewModel>
    {
        public MedicationsViewModel ViewModel { get; }

        public MedicationsPage(MedicationsViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = ViewModel;
            InitializeComponent();

            Loaded += async (s, e) => await ViewModel.InitializeAsync();
        }
    }
}

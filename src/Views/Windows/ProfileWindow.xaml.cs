using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.ViewModels.Windows;

using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// Code-behind is intentionally thin: the editor owns no business logic.
/// </summary>
public partial class ProfileWindow : FluentWindow
{
    public ProfileEditorViewModel ViewModel { get; }

    public ProfileWindow() : this(false) { }

    public ProfileWindow(bool firstSetup)
    {
        // ViewModel and DataContext are set before InitializeComponent, so bindings resolve on the
        // first pass.
        ViewModel = new ProfileEditorViewModel { IsFirstSetup = firstSetup };
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.RequestClose += (ok) =>
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog.
            try { DialogResult = ok; }
            catch
            {
                // Modeless/Standalone fallback if Show() was used instead of ShowDialog()
                this.Close();
            }
        };

        // Load existing profile data once the visual tree is ready.
        Loaded += async (_, _) => await ViewModel.LoadAsync();
    }
}

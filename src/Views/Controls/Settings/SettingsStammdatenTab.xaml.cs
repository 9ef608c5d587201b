/*
 * Applies the theme and saves the choice, and opens the logo editor for additional profiles, in
 * the Stammdaten settings tab. The theme toggle switches the app between dark and light with a
 * Mica backdrop and a fixed green accent, then stores the choice in the view model and saves it at
 * once. Two buttons open LogoPositionWindow as a modal dialog for the selected additional profile.
 * Every view-model step runs only when the DataContext is a SettingsViewModel; otherwise only the
 * theme changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Views.Controls.Settings
{
    public partial class SettingsStammdatenTab : UserControl
    {
        public SettingsStammdatenTab()
        {
            InitializeComponent();
        }

        private void ThemeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // The theme is applied before and independent of saving, so it changes even without a
            // SettingsViewModel as DataContext.
            Wpf.Ui.Appearance.ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.Mica, false);
            // Any exception from applying the accent is swallowed, so the save below still runs;
            // both themes use the same accent colour.
            try { Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(System.Windows.Media.Color.FromRgb(0x5A, 0x8F, 0x69), Wpf.Ui.Appearance.ApplicationTheme.Dark); } catch { }
            if (DataContext is SettingsViewModel vm)
            {
                // Set here as well as by the two-way binding, so the save below holds the choice
                // whichever of the two runs first.
                vm.Praxis.IsDarkMode = true;
                // When the command refuses to run, IsDarkMode stays set in memory only and is not
                // saved.
                if (vm.SaveSettingsCommand.CanExecute(null))
                {
                    vm.SaveSettingsCommand.Execute(null);
                }
            }
        }

        private void ThemeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            Wpf.Ui.Appearance.ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica, false);
            try { Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(System.Windows.Media.Color.FromRgb(0x5A, 0x8F, 0x69), Wpf.Ui.Appearance.ApplicationTheme.Light); } catch { }
            if (DataContext is SettingsViewModel vm)
            {
                // Set here as well as by the two-way binding, so the save below holds the choice
                // whichever of the two runs first.
                vm.Praxis.IsDarkMode = false;
                if (vm.SaveSettingsCommand.CanExecute(null))
                {
                    vm.SaveSettingsCommand.Execute(null);
                }
            }
        }

        private void BtnOpenProfileLogoEditorA4_Click(object sender, RoutedEventArgs e)
        {
            // Nothing opens while no additional profile is selected.
            if (DataContext is SettingsViewModel vm && vm.SelectedZusatzProfil != null)
            {
                // The second argument is false here and true in the Rezept handler; that flag is
                // the only difference between the two buttons.
                var logoEditor = new LogoPositionWindow(vm, false, vm.SelectedZusatzProfil);
                // Blocks until the editor closes; its dialog result is not checked.
                logoEditor.ShowDialog();
            }
        }

        private void BtnOpenProfileLogoEditorRezept_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel vm && vm.SelectedZusatzProfil != null)
            {
                var logoEditor = new LogoPositionWindow(vm, true, vm.SelectedZusatzProfil);
                logoEditor.ShowDialog();
            }
        }
    }
}

/*
 * Code-behind for the settings page. Each Loaded refreshes permissions, shows the Leistungen tab,
 * starts loading the fee data, caps the page height to the window and, after a short idle delay,
 * enables the theme toggle. The toggle handlers switch the application theme between dark and
 * light and persist the choice through the view model's save command, but only while
 * _canChangeTheme is set, so toggle events raised while the page is still loading are ignored.
 * SelectUltraTab lets callers jump to a tab by keyword.
 */
using System;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Pages;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Appearance;

namespace PraxismanagerV2.Views.Pages
{
    public partial class SettingsPage : INavigableView<SettingsViewModel>
    {
        /// <summary>
        /// Stays false until 200 ms after the dispatcher goes idle following Loaded, and is reset
        /// on Unloaded, so every visit starts with the toggle guarded.
        /// </summary>
        private bool _canChangeTheme = false;
        public SettingsViewModel ViewModel { get; }

        public SettingsPage(SettingsViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = ViewModel;

            InitializeComponent();

            // Berechtigungen laden
            Loaded += (_, _) =>
            {
                ViewModel.RefreshPermissions();

                // Leistungen-Tab sichtbar machen
                if (LeistungenTabControl?.Parent is System.Windows.Controls.TabItem leistungenTab)
                    leistungenTab.Visibility = System.Windows.Visibility.Visible;

                // Leistungen laden
                var gebuehVm = App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.Pages.GebuehViewModel)) as PraxismanagerV2.ViewModels.Pages.GebuehViewModel;
                // Not awaited, so the fee data loads while the page is already shown; if the
                // service cannot be resolved, nothing is loaded.
                gebuehVm?.LoadDataAsync();

                // Max-Höhe an Fenster anpassen
                var win = Window.GetWindow(this);
                if (win != null)
                {
                    UpdateMaxHeight(win);
                    win.SizeChanged += (_, _) => UpdateMaxHeight(win);
                }

                // ApplicationIdle priority waits until pending layout and binding work is done,
                // and the extra 200 ms lets late toggle events pass before the guard opens.
                Dispatcher.InvokeAsync(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(200);
                    _canChangeTheme = true;
                }, DispatcherPriority.ApplicationIdle);
            };
            Unloaded += (s, e) => _canChangeTheme = false;
        }

        public void SelectUltraTab(string key)
        {
            if (ViewModel == null) return;
            // Keys not listed here leave the selected tab as it is.
            ViewModel.SelectedTabIndex = key switch
            {
                "design" => 2,
                "hilfe" => 4,
                "passcards" => 8,
                "email" => 12,
                "team" => 16,
                "online" => 13,
                "cloud" => 21,
                "microsoft" => 14,
                "automation" => 17,
                _ => ViewModel.SelectedTabIndex
            };
        }

        /// <summary>MaxHeight an Fensterhöhe anpassen – verhindert Überlaufen auf kleinen Bildschirmen.</summary>
        private void UpdateMaxHeight(Window window)
        {
            // For example, a 900-pixel window gives 780; any window of 520 or less gets the floor
            // of 400.
            var available = window.ActualHeight - 120; // TitleBar + Header + Padding
            MaxHeight = available > 400 ? available : 400;
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
                Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the link to the shell's default handler; any failure is
                // swallowed and the event stays unhandled.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch { }
        }

        private void ThemeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (!_canChangeTheme) return;
            ApplicationThemeManager.Apply(ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
            // When the command cannot run, the theme still changes for this session but is not
            // stored.
            if (ViewModel != null && ViewModel.SaveSettingsCommand.CanExecute(null))
            {
                // Set here as well as by the two-way binding, so the save holds the choice
                // whichever of the two runs first.
                ViewModel.Praxis.IsDarkMode = true;
                ViewModel.SaveSettingsCommand.Execute(null);
            }
        }

        private void ThemeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_canChangeTheme) return;
            ApplicationThemeManager.Apply(ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
            if (ViewModel != null && ViewModel.SaveSettingsCommand.CanExecute(null))
            {
                // Set here as well as by the two-way binding, so the save holds the choice
                // whichever of the two runs first.
                ViewModel.Praxis.IsDarkMode = false;
                ViewModel.SaveSettingsCommand.Execute(null);
            }
        }
    }
}

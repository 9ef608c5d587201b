/*
 * Hosts the login and first-start setup screens for LoginViewModel and keeps keyboard focus on the
 * right password box as the view model moves between states. The constructor connects the view
 * model's close and focus callbacks, reacts to state properties changing, and routes Enter to
 * whichever command fits the current step. ApplyWindowStateForSetup maximizes the window during
 * first start and otherwise fixes it at the view model's size, centered. FocusActivePasswordBox
 * chooses the master or user password box and focuses it in two dispatcher passes. On load, the
 * settings JSON under AppData is read to show a premium badge for certain license tiers.
 */
using System.Windows;

using PraxismanagerV2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using PraxismanagerV2.Core.Models;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Threading.Tasks;
using PraxismanagerV2.ViewModels;

namespace PraxismanagerV2.Views.Windows
{
    public partial class LoginWindow : Wpf.Ui.Controls.FluentWindow
    {
        public LoginWindow(PraxismanagerV2.ViewModels.LoginViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            // Runs before the window is loaded, so the size and state are set but centering is
            // skipped until IsLoaded is true.
            ApplyWindowStateForSetup(viewModel);

            // These callbacks let the view model close the window or request focus, optionally
            // clearing the password, without referencing the window.
            viewModel.RequestClose = () => Close();

            viewModel.RequestFocusPassword = (bool clearPassword) => FocusActivePasswordBox(clearPassword);

            // Refocuses whenever a password box becomes visible, e.g. when switching between
            // master-password and user login.
            PbMasterPassword.IsVisibleChanged += (s, e) => { if (PbMasterPassword.IsVisible) FocusActivePasswordBox(); };
            PbUserPassword.IsVisibleChanged += (s, e) => { if (PbUserPassword.IsVisible) FocusActivePasswordBox(); };

            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LoginViewModel.IsFirstStart))
                {
                    ApplyWindowStateForSetup(viewModel);
                }
                else if (e.PropertyName == nameof(LoginViewModel.IsTwoFactorStep) && viewModel.IsTwoFactorStep)
                {
                    // Deferred to Loaded priority plus 50 ms so the PIN box is laid out and
                    // visible before it takes focus.
                    Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        await Task.Delay(50);
                        TxtTwoFactorPin?.Focus();
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
                else if (e.PropertyName == nameof(LoginViewModel.IsLoading) && !viewModel.IsLoading)
                {
                    FocusActivePasswordBox();
                }
                else if (e.PropertyName == nameof(LoginViewModel.IsMasterKeyNeeded) ||
                         e.PropertyName == nameof(LoginViewModel.SelectedUser) ||
                         (e.PropertyName == nameof(LoginViewModel.IsRecoveryMode) && !viewModel.IsRecoveryMode) ||
                         (e.PropertyName == nameof(LoginViewModel.IsTwoFactorStep) && !viewModel.IsTwoFactorStep) ||
                         (e.PropertyName == nameof(LoginViewModel.IsDemoMode) && !viewModel.IsDemoMode))
                {
                    FocusActivePasswordBox();
                }
            };

            this.Loaded += (s, e) =>
            {
                // Forces a layout pass before focusing so the password boxes' visibility reflects
                // the current state.
                this.InvalidateVisual();
                this.UpdateLayout();
                FocusActivePasswordBox();
                CheckPremiumStatus();
            };

            // A second focus attempt after the first render, in case the window was not yet active
            // during Loaded.
            this.ContentRendered += (s, e) => FocusActivePasswordBox();

            this.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    var focusedElement = FocusManager.GetFocusedElement(this) as DependencyObject;
                    // isInfoStep is true only outside first start, recovery and two-factor; in
                    // every other state focus is taken off the current input before the command
                    // runs and given back afterwards.
                    bool isInfoStep = !viewModel.IsFirstStart && !viewModel.IsRecoveryMode && !viewModel.IsTwoFactorStep;

                    if (!isInfoStep && focusedElement != null)
                    {
                        this.Focus();
                    }

                    // Step 5 is treated as the last setup step and finishes setup; lower steps
                    // advance. Each command runs only if CanExecute allows it.
                    if (viewModel.IsFirstStart && viewModel.FirstStartStep == 5)
                    {
                        if (viewModel.FinishSetupCommand.CanExecute(null))
                            viewModel.FinishSetupCommand.Execute(null);
                    }
                    else if (viewModel.IsFirstStart && viewModel.FirstStartStep < 5)
                    {
                        if (viewModel.NextSetupStepCommand.CanExecute(null))
                            viewModel.NextSetupStepCommand.Execute(null);
                    }
                    else if (viewModel.IsTwoFactorStep)
                    {
                        if (viewModel.VerifyTwoFactorCommand.CanExecute(null))
                            viewModel.VerifyTwoFactorCommand.Execute(null);
                    }
                    else if (!viewModel.IsRecoveryMode && viewModel.LoginCommand.CanExecute(null) && !viewModel.IsFirstStart) viewModel.LoginCommand.Execute(null);
                    else if (viewModel.IsRecoveryMode && viewModel.SendRecoveryEmailCommand.CanExecute(null)) viewModel.SendRecoveryEmailCommand.Execute(null);

                    if (!isInfoStep)
                    {
                        var elementToFocus = focusedElement as UIElement;
                        // Only UIElements can be refocused here; any other focused element is left
                        // as it is.
                        if (elementToFocus != null) elementToFocus.Focus();
                    }
                }
            };
        }

        private void ApplyWindowStateForSetup(LoginViewModel viewModel)
        {
            if (viewModel.IsFirstStart)
            {
                this.ResizeMode = ResizeMode.CanResize;
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                // The sizes are captured before the state change and written back afterwards, so
                // the view model and the window both end at the stored values.
                int targetWidth = viewModel.WindowWidth;
                int targetHeight = viewModel.WindowHeight;
                if (this.WindowState != WindowState.Normal) this.WindowState = WindowState.Normal;
                this.ResizeMode = ResizeMode.NoResize;

                viewModel.WindowWidth = targetWidth;
                viewModel.WindowHeight = targetHeight;
                this.Width = targetWidth;
                this.Height = targetHeight;

                if (this.IsLoaded)
                {
                    var workArea = SystemParameters.WorkArea;
                    // Example: a work area of 1920×1040 at 0,0 and a 400×600 window give Left 760
                    // and Top 220.
                    this.Left = workArea.Left + (workArea.Width - this.Width) / 2;
                    this.Top = workArea.Top + (workArea.Height - this.Height) / 2;
                }
            }
        }

        private void FocusActivePasswordBox(bool clearPassword = false)
        {
            if (this.DataContext is not LoginViewModel vm) return;

            if (clearPassword)
            {
                // Clearing resets both the visible box and its bound view-model property for
                // whichever login mode is active.
                if (vm.IsMasterKeyNeeded) { PbMasterPassword?.Clear(); vm.Password = string.Empty; }
                else { PbUserPassword?.Clear(); vm.UserPassword = string.Empty; }
            }

            // Fokus in zwei Durchgängen setzen. Manuelles Focus() auf einem inaktiven
            // Fenster wird von WPF ignoriert, daher wird das Fenster vorher aktiviert.
            Dispatcher.InvokeAsync(async () =>
            {
                // No password box should hold focus in these states, so nothing happens.
                if (vm.IsFirstStart || vm.IsRecoveryMode || vm.IsLoading || vm.IsTwoFactorStep || vm.IsDemoMode) return;

                Wpf.Ui.Controls.PasswordBox? pb = vm.IsMasterKeyNeeded ? PbMasterPassword : PbUserPassword;
                if (pb == null) return;

                if (pb.IsVisible)
                {
                    // WPF ignores Focus() on an inactive window, so the window is activated first.
                    if (!this.IsActive) this.Activate();
                    pb.Focus();
                    Keyboard.Focus(pb);
                    // Puts the caret after any existing text.
                    pb.CaretIndex = pb.Text?.Length ?? 0;
                }

                await Task.Delay(50);

                // State is checked again and the box picked again because either can change during
                // the 50 ms delay.
                if (vm.IsFirstStart || vm.IsRecoveryMode || vm.IsLoading || vm.IsTwoFactorStep || vm.IsDemoMode) return;

                pb = vm.IsMasterKeyNeeded ? PbMasterPassword : PbUserPassword;
                // The second pass only acts if focus did not stay on the box after the first pass.
                if (pb != null && pb.IsVisible && !pb.IsKeyboardFocusWithin)
                {
                    if (!this.IsActive) this.Activate();
                    pb.Focus();
                    Keyboard.Focus(pb);
                    pb.CaretIndex = pb.Text?.Length ?? 0;
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link through the shell, which normally means the default browser. Failures
            // are ignored, and marking the event handled stops WPF's own navigation.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
            e.Handled = true;
        }

        private void CheckPremiumStatus()
        {
            try
            {
                // Resolves to the PraxismanagerV2 folder under the roaming AppData directory,
                // using the settings file name from AppSession.
                string pbPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", Core.AppSession.SettingsFileName);
                if (File.Exists(pbPath))
                {
                    string json = File.ReadAllText(pbPath);
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // An exact, case-sensitive match on PREM, PREMIUM or ULTRA; a null settings
                    // object or a null Praxis section counts as no match.
                    if (settings?.Praxis?.LicenseTier == "PREM" || settings?.Praxis?.LicenseTier == "PREMIUM" || settings?.Praxis?.LicenseTier == "ULTRA")
                    {
                        // Looked up by name, so a missing badge, or one that is not a Border, is
                        // skipped.
                        if (this.FindName("BadgePremium") is Border badge)
                            badge.Visibility = Visibility.Visible;
                    }
                }
            }
            catch { }
        }
    }
}

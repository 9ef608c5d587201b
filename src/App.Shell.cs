using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2
{
    /// <summary>
    /// Start of the program: splash with the update check, then the login window; a successful
    /// login opens the main window, a logout returns to the login window.
    /// </summary>
    public partial class App
    {
        /// <summary>Checks for updates every 3 hours while the main window is open.</summary>
        private DispatcherTimer? _updateTimer;

        public static IDatabaseService Database => Services.GetRequiredService<IDatabaseService>();

        public static IOfflineDictationService DictationService => Services.GetRequiredService<IOfflineDictationService>();

        static partial void ConfigureShellServices(IServiceCollection services)
        {
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddTransient<LoginViewModel>();
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<MainWindow>();
        }

        async partial void StartShell()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            var splash = new SplashScreenWindow();
            splash.Show();
            var loginViewModel = Services.GetRequiredService<LoginViewModel>();
            // With an update found, the updater restarts the app and nothing else starts.
            await loginViewModel.StartupUpdateCheckTask;
            if (loginViewModel.IsUpdatingAndShuttingDown) return;
            splash.Close();
            ShowLoginWindow(loginViewModel);
        }

        public static void ShowLoginWindow(LoginViewModel? viewModel = null)
        {
            viewModel ??= Services.GetRequiredService<LoginViewModel>();
            viewModel.RequestOpenMainWindow = ShowMainWindow;
            var login = new LoginWindow(viewModel);
            // Closing the login without signing in ends the program (ShutdownMode is explicit).
            login.Closed += (_, _) =>
            {
                if (Current?.MainWindow is not MainWindow { IsVisible: true }) Current?.Shutdown();
            };
            Current.MainWindow = login;
            login.Show();
        }

        private static void ShowMainWindow()
        {
            var main = Services.GetRequiredService<MainWindow>();
            // Pages are created by the container with their view models.
            main.RootNavigation.SetServiceProvider(Services);
            Current.MainWindow = main;
            main.Show();
            (Current as App)?.ResumeUpdateTimer();
        }

        public void ResumeUpdateTimer()
        {
            if (_updateTimer == null)
            {
                _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };
                _updateTimer.Tick += async (s, e) =>
                {
                    _updateTimer.Stop();
                    try { await Services.GetRequiredService<IUpdateService>().CheckAndPrepareUpdateAsync(); } catch { }
                    _updateTimer.Start();
                };
            }
            _updateTimer.Start();
        }

        /// <summary>
        /// A damaged database file opens the backup restore, any other unhandled error the crash
        /// report.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            Window window = e.Exception is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 11 or 26 }
                ? new DatabaseRecoveryWindow()
                : new CrashReportWindow(e.Exception);
            window.ShowDialog();
        }
    }
}

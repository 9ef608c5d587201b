/*
 * Hosts an embedded WebView2 browser in a WPF page and loads a fixed login page once the view
 * model reports its content as visible. On the first Loaded event it creates a WebView2
 * environment whose user data folder sits under the roaming application data directory, then
 * attaches the popup and navigation handlers. The first navigation can be started from Loaded or
 * from a change to IsContentVisible, whichever happens once setup is done. _hasLoadedInitialUrl
 * limits that to one navigation. The header buttons drive back, forward and reload on the same
 * control.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Views.Pages
{
    public partial class HoliPage : Page
    {
        /// <summary>
        /// Set only after the environment exists and all handlers are attached, so a later Loaded
        /// event skips the setup.
        /// </summary>
        private bool _isWebViewInitialized = false;
        /// <summary>
        /// Stays set once the first Navigate is issued, so later Loaded events or visibility
        /// changes never reset the page the user is on.
        /// </summary>
        private bool _hasLoadedInitialUrl = false;
        private HoliViewModel _vm;

        public HoliPage(HoliViewModel viewModel)
        {
            InitializeComponent();
            _vm = viewModel;
            this.DataContext = _vm;

            // A visibility change that arrives before setup finishes reaches LoadHoliUrl, which
            // does nothing then; Loaded repeats the check afterwards.
            _vm.PropertyChanged += ViewModel_PropertyChanged;
            this.Loaded += HoliPage_Loaded;
        }

        private async void HoliPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_isWebViewInitialized)
                {
                    // WebView2 UserDataFolder in eigenen Ordner unter AppData verlegen
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string userDataFolder = Path.Combine(appData, "PraxismanagerV2", "WebView2Cache");
                    
                    // Passing null as the browser folder uses the installed WebView2 runtime; the
                    // environment must exist before EnsureCoreWebView2Async can use it.
                    var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                    await HoliWebView.EnsureCoreWebView2Async(env);
                    
                    // Removing each handler before adding it keeps exactly one subscription per
                    // event.
                    HoliWebView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                    HoliWebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

                    HoliWebView.NavigationStarting -= HoliWebView_NavigationStarting;
                    HoliWebView.NavigationStarting += HoliWebView_NavigationStarting;

                    HoliWebView.NavigationCompleted -= HoliWebView_NavigationCompleted;
                    HoliWebView.NavigationCompleted += HoliWebView_NavigationCompleted;

                    _isWebViewInitialized = true;
                }

                // Covers the case where content became visible while the WebView was still
                // initializing.
                if (_vm.IsContentVisible && !_hasLoadedInitialUrl)
                {
                    LoadHoliUrl();
                }
            }
            catch (Exception ex)
            {
                // If setup fails before the flag is set, the next Loaded event tries again.
                AppDialog.Show($"Web-Ansicht konnte nicht initialisiert werden. Bitte stelle sicher, dass die Microsoft WebView2 Runtime installiert ist.\n\nFehler: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HoliViewModel.IsContentVisible))
            {
                if (_vm.IsContentVisible && !_hasLoadedInitialUrl)
                {
                    LoadHoliUrl();
                }
            }
        }

        private void LoadHoliUrl()
        {
            // Returns without setting the flag when called too early, so a later call can still
            // load the page.
            if (_isWebViewInitialized && HoliWebView.CoreWebView2 != null)
            {
                _hasLoadedInitialUrl = true;
                HoliWebView.CoreWebView2.Navigate("https://holi-therapieplan.de/wp-login.php");
            }
        }

        // Popups im System-Browser (Sicherheitsrichtlinie)
        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Verhindern, dass WebView2 ein unkontrolliertes, generisches WPF-Fenster öffnet
            e.Handled = true;

            // URL sicher parsen
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                // Ungültige URLs oder nicht-HTTPS Schemata wie "javascript:" oder "file://" ignorieren
                return;
            }

            // Prüfen, ob die Domain zur HOLI-Therapieplan-Plattform gehört
            bool isAllowedDomain = uri.Host.Equals("holi-therapieplan.de", StringComparison.OrdinalIgnoreCase) || 
                                   uri.Host.EndsWith(".holi-therapieplan.de", StringComparison.OrdinalIgnoreCase);

            // The host matches case-insensitively either as the exact domain or as a subdomain. A
            // host that only ends in the same letters without the separating dot is treated as
            // external.
            if (isAllowedDomain)
            {
                // Bei internen Plattform-Popups oder Login-Weiterleitungen aktiv in der WebView navigieren
                HoliWebView.CoreWebView2.Navigate(uri.AbsoluteUri);
            }
            else
            {
                // Alle externen Links und Popups (z. B. Fremdanbieter, Werbebanner) im regulären Standard-Browser öffnen
                try
                {
                    // With UseShellExecute, the OS opens the URL with its default handler. If that
                    // fails, the popup is dropped without any message.
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                }
                catch
                {
                    // Fehlerbehandlung bei fehlendem Standard-Browser im System
                }
            }
        }

        private void HoliWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Zeigt das Animationsoverlay beim Laden an
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs for both successful and failed navigations, so an error page never leaves the
        /// overlay showing.
        /// </summary>
        private void HoliWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Verbirgt das Animationsoverlay nach Ladeabschluss
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        // Inline-Navigationslinks im Header
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // The null check keeps the buttons inert until the WebView has been initialized.
            if (HoliWebView.CoreWebView2 != null && HoliWebView.CanGoBack)
            {
                HoliWebView.GoBack();
            }
        }

        private void BtnForward_Click(object sender, RoutedEventArgs e)
        {
            if (HoliWebView.CoreWebView2 != null && HoliWebView.CanGoForward)
            {
                HoliWebView.GoForward();
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (HoliWebView.CoreWebView2 != null)
            {
                HoliWebView.Reload();
            }
        }
    }
}

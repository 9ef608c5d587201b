/*
 * Code-behind for the help and support settings tab. It shows when the legal documents were
 * accepted, opens the manual, release notes, tutorials and legal texts, and runs the client side
 * of a remote support session through the RemoteSupportService singleton. Loading the tab
 * subscribes six service events and unloading removes them, so the handlers only react while the
 * tab is in the visual tree. Each handler moves its work onto the UI thread with
 * Dispatcher.Invoke. Starting a session shows a waiting panel, starts the service in the
 * background and polls for a code. After that, the service's request, connected, command, chat,
 * progress and terminated events drive the panel, and ResetRemoteUI returns it to the start state.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PraxismanagerV2.Core;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Microsoft.Web.WebView2.Core;
using System.IO;

namespace PraxismanagerV2.Views.Controls.Settings
{
    public partial class SettingsHilfeTab : UserControl
    {
        public SettingsHilfeTab()
        {
            InitializeComponent();

            // This runs on every load, not just once. The removal before each subscription keeps a
            // handler from being attached twice when the tab is loaded again after being unloaded.
            this.Loaded += (s, e) => 
            {
                UpdateUltraTourBanner();
                BreadcrumbLogger.Log("Navigiert zu: Einstellungen -> Hilfe & Support");
                
                // Event-Abos für Remote Support (Client) — in Handler umwandeln damit Unsubscribe funktioniert
                RemoteSupportService.Instance.OnConnectionEstablished -= OnRemoteConnected;
                RemoteSupportService.Instance.OnConnectionEstablished += OnRemoteConnected;
                
                RemoteSupportService.Instance.OnConnectionTerminated -= OnRemoteTerminated;
                RemoteSupportService.Instance.OnConnectionTerminated += OnRemoteTerminated;
                
                RemoteSupportService.Instance.OnCommandStarted -= OnRemoteCommandStarted;
                RemoteSupportService.Instance.OnCommandStarted += OnRemoteCommandStarted;

                // Download-Fortschritt und Chat abonnieren
                RemoteSupportService.Instance.OnDownloadProgressChanged -= OnDownloadProgressChanged;
                RemoteSupportService.Instance.OnDownloadProgressChanged += OnDownloadProgressChanged;

                RemoteSupportService.Instance.OnChatHistoryReceived -= OnChatHistoryReceived;
                RemoteSupportService.Instance.OnChatHistoryReceived += OnChatHistoryReceived;
                
                // Abbau/Anfrage-Handling
                RemoteSupportService.Instance.OnConnectionRequested -= OnRemoteConnectionRequested;
                RemoteSupportService.Instance.OnConnectionRequested += OnRemoteConnectionRequested;

                LoadLegalTimestamps();
            };
            // These are method groups on this same instance, so the delegates removed here match
            // the ones added on load.
            this.Unloaded += (s, e) => 
            {
                // Handler sauber abklemmen wenn Tab verlassen wird
                RemoteSupportService.Instance.OnConnectionEstablished -= OnRemoteConnected;
                RemoteSupportService.Instance.OnConnectionTerminated -= OnRemoteTerminated;
                RemoteSupportService.Instance.OnCommandStarted -= OnRemoteCommandStarted;
                RemoteSupportService.Instance.OnDownloadProgressChanged -= OnDownloadProgressChanged;
                RemoteSupportService.Instance.OnChatHistoryReceived -= OnChatHistoryReceived;
                RemoteSupportService.Instance.OnConnectionRequested -= OnRemoteConnectionRequested;
            };
        }

        /// <summary>
        /// The service raises this when a supporter asks to connect. It shows a modal confirmation,
        /// owned by the hosting window when there is one, and then tells the service to accept or
        /// decline.
        /// </summary>
        private void OnRemoteConnectionRequested(string supporterName)
        {
            Dispatcher.Invoke(async () =>
            {
                var confirmWindow = new Views.Windows.RemoteSupportConfirmWindow(supporterName);
                var win = Window.GetWindow(this);
                if (win != null) confirmWindow.Owner = win;
                // ShowDialog blocks until the window closes, so IsAccepted is only read after the
                // user decides. Any result other than IsAccepted being true leads to a decline.
                confirmWindow.ShowDialog();
                
                if (confirmWindow.IsAccepted)
                {
                    await RemoteSupportService.Instance.AcceptConnectionAsync();
                }
                else
                {
                    await RemoteSupportService.Instance.DeclineConnectionAsync();
                }
            });
        }

        /// <summary>
        /// Reads the settings JSON from the roaming application data folder and fills the three
        /// acceptance labels. If the file is missing, the labels keep their XAML text. Any read or
        /// parse error is swallowed so the tab still loads.
        /// </summary>
        private void LoadLegalTimestamps()
        {
            try
            {
                var sp = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
                if (System.IO.File.Exists(sp))
                {
                    var settings = System.Text.Json.JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(System.IO.File.ReadAllText(sp));
                    if (settings != null)
                    {
                        // Each stored timestamp is shown as day.month.year and 24-hour
                        // hours:minutes. A null value shows "Nicht protokolliert" instead.
                        TxtEulaDate.Text = settings.AcceptedEulaAt.HasValue ? $"Akzeptiert am: {settings.AcceptedEulaAt.Value:dd.MM.yyyy HH:mm} Uhr" : "Nicht protokolliert";
                        TxtAvvDate.Text = settings.AcceptedAvvAt.HasValue ? $"Akzeptiert am: {settings.AcceptedAvvAt.Value:dd.MM.yyyy HH:mm} Uhr" : "Nicht protokolliert";
                        TxtPrivacyDate.Text = settings.AcceptedPrivacyAt.HasValue ? $"Akzeptiert am: {settings.AcceptedPrivacyAt.Value:dd.MM.yyyy HH:mm} Uhr" : "Nicht protokolliert";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A progress value from 0 to 99 shows the bar at that value. A value of 100 or more, or a
        /// negative value, collapses the bar, so reaching 100 hides it instead of showing it full.
        /// </summary>
        private void OnDownloadProgressChanged(int progress, string fileName)
        {
            Dispatcher.Invoke(() => {
                if (progress >= 0 && progress < 100) {
                    ProgDownload.Visibility = Visibility.Visible;
                    ProgDownload.Value = progress;
                } else {
                    ProgDownload.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void OnChatHistoryReceived(string chatText)
        {
            Dispatcher.Invoke(() => {
                // The text is only replaced when it differs, so an unchanged history does not
                // force another scroll. The null checks cover calls made before the named elements
                // exist.
                if (TxtClientChat != null && TxtClientChat.Text != chatText)
                {
                    TxtClientChat.Text = chatText;
                    if (ScrollClientChat != null) ScrollClientChat.ScrollToBottom();
                }
            });
        }

        /// <summary>
        /// Input that is blank or only whitespace is not sent. The box is cleared only after the
        /// send completes, so a send that throws leaves the typed text in place.
        /// </summary>
        private async void BtnSendChat_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(TxtChatInput.Text))
            {
                await RemoteSupportService.Instance.SendChatMessageAsync(TxtChatInput.Text);
                TxtChatInput.Text = "";
            }
        }

        /// <summary>
        /// Enter sends the same way as the button does. Other keys, and Enter on blank input, do
        /// nothing here.
        /// </summary>
        private async void TxtChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(TxtChatInput.Text))
            {
                await RemoteSupportService.Instance.SendChatMessageAsync(TxtChatInput.Text);
                TxtChatInput.Text = "";
            }
        }

        private void OnRemoteCommandStarted(string cmd)
        {
            Dispatcher.Invoke(() => {
                // Known command ids are mapped to readable German status lines. An unknown command
                // is shown by its raw id.
                string readableCmd = cmd switch {
                    "GET_SYSINFO" => "Lese System- und Umgebungsparameter aus...",
                    "GET_LOGS" => "Rufe Fehlerprotokolle und Telemetrie ab...",
                    "INTEGRITY_CHECK" => "Prüfe Datenbank-Struktur auf Fehler...",
                    "OPTIMIZE_DB" => "Defragmentiere Datenbank (Vacuum)...",
                    "CLEAR_CACHE" => "Leere temporären App-Cache...",
                    "RESET_PATHS" => "Setze Standard-Pfade zurück...",
                    "REPAIR_FILES" => "Synchronisiere Katalogdateien...",
                    _ => cmd
                };
                
                // Appends one timestamped line per command, for example "[14:05:09] > Leere
                // temporären App-Cache..." for CLEAR_CACHE.
                TxtClientConsole.Text += $"[{DateTime.Now:HH:mm:ss}] > {readableCmd}\n";
                ScrollClientConsole.ScrollToBottom();
            });
        }

        /// <summary>
        /// Switches the panel to the connected state: the status turns green and shows the
        /// supporter name, the spinner is hidden and the session grid is shown. The console is
        /// restarted with a single line, which drops any earlier output.
        /// </summary>
        private void OnRemoteConnected()
        {
            Dispatcher.Invoke(() => {
                TxtWaitStatus.Text = "Verbunden mit Support: " + RemoteSupportService.Instance.CurrentSupporter + " 🔒";
                TxtWaitStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 168, 83)); // Grün
                RingWait.Visibility = Visibility.Collapsed;
                GridRemoteSession.Visibility = Visibility.Visible;
                TxtClientConsole.Text = $"[{DateTime.Now:HH:mm:ss}] Sichere Diagnose-Verbindung hergestellt.\n";
            });
        }

        private void OnRemoteTerminated()
        {
            Dispatcher.Invoke(() => {
                ResetRemoteUI();
            });
        }

        /// <summary>
        /// Returns the panel to its start state and clears the console, chat and input. It is
        /// called from the terminated event, from cancel and after a failed start. It touches UI
        /// elements, so it must run on the UI thread, which the terminated handler ensures through
        /// the dispatcher.
        /// </summary>
        private void ResetRemoteUI()
        {
            SpRemoteInfo.Visibility = Visibility.Collapsed; // Warte-Panel ausblenden
            if (GridRemoteSession != null) GridRemoteSession.Visibility = Visibility.Collapsed; // Konsole ausblenden
            
            BtnStartRemote.Visibility = Visibility.Visible;
            BtnStartRemote.IsEnabled = true;
            
            if (TxtClientConsole != null) TxtClientConsole.Text = "";
            if (TxtClientChat != null) TxtClientChat.Text = "";
            if (TxtChatInput != null) TxtChatInput.Text = "";
        }

        /// <summary>
        /// The start button is hidden and disabled at once so a second click cannot start a
        /// parallel session.
        /// </summary>
        private async void BtnStartRemote_Click(object sender, RoutedEventArgs e)
        {
            BreadcrumbLogger.Log("Klick: Remote Support angefordert.");
            BtnStartRemote.IsEnabled = false;
            BtnStartRemote.Visibility = Visibility.Collapsed; // Button sofort ausblenden
            SpRemoteInfo.Visibility = Visibility.Visible; // Das graue Warte-Panel sichtbar schalten
            
            // Eigenen Namen generieren
            string baseName = Environment.MachineName.Replace("-", "").Replace(" ", "");
            // Example: the machine name "PC-01" becomes "PC01" and then "PC0". A name shorter than
            // three characters, such as "ab", is padded to "abX" and then "ABX".
            string shortName = baseName.Length >= 3 ? baseName.Substring(0, 3).ToUpper() : baseName.PadRight(3, 'X').ToUpper();
            // Random.Next excludes its upper bound, so the suffix ranges from 10000 to 99998,
            // giving ids such as "PC0-48213".
            string praxisNummer = $"{shortName}-{new Random().Next(10000, 99999)}";
            
            TxtPraxisNummer.Text = praxisNummer ?? "";
            TxtRemoteCode.Text = "...";
            TxtWaitStatus.Text = "Verbinde mit Server...";
            TxtWaitStatus.Foreground = System.Windows.Media.Brushes.Gray;
            RingWait.Visibility = Visibility.Visible;

            try
            {
                // This task is not awaited. Exceptions from StartSessionAsync are logged inside it
                // and never reach the outer catch, which therefore only sees failures in the code
                // running on this thread.
                var connectTask = Task.Run(async () => {
                    try {
                        await RemoteSupportService.Instance.StartSessionAsync(praxisNummer);
                    } catch (Exception ex) {
                        BreadcrumbLogger.Log("Hintergrund-Fehler im Remote-Service: " + ex.Message);
                    }
                });

                int timeout = 0;
                // Polls up to 10 times at 200 ms each, about two seconds in total, for the service
                // to publish CurrentCode. Each delay is awaited, so the UI stays responsive while
                // waiting.
                while (string.IsNullOrWhiteSpace(RemoteSupportService.Instance.CurrentCode) && timeout < 10) {
                    await Task.Delay(200);
                    timeout++;
                }

                string generatedCode = RemoteSupportService.Instance.CurrentCode;
                // If no code arrived in time, the label shows "Fehler!" while the background start
                // may still be running. The panel is not reset in this case.
                if (string.IsNullOrWhiteSpace(generatedCode)) generatedCode = "Fehler!";

                TxtRemoteCode.Text = generatedCode;
                TxtWaitStatus.Text = "Warte auf Verbindungsanfrage...";

                // Die Ansicht wird über das OnRemoteConnected Event gehandled.
            }
            catch (Exception ex)
            {
                BreadcrumbLogger.Log("FEHLER bei Remote-Start: " + ex.Message);
                AppDialog.Show("Der Support-Modus konnte nicht gestartet werden.\nFehler: " + ex.Message, "Verbindungsfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                ResetRemoteUI();
            }
        }

        /// <summary>
        /// The UI is reset first so the tab responds immediately. The disconnect then runs on a
        /// thread-pool task, and any error from it is ignored.
        /// </summary>
        private async void BtnCancelRemote_Click(object sender, RoutedEventArgs e)
        {
            BreadcrumbLogger.Log("Klick: Remote Support manuell abgebrochen.");
            ResetRemoteUI();
            try { 
                await Task.Run(async () => { await RemoteSupportService.Instance.DisconnectAsync(); }); 
            } catch { }
        }

        /// <summary>
        /// Opens the online manual in a modal window that hosts a WebView2 control. The window is
        /// owned by and centred on the hosting window when there is one, and centred on the screen
        /// otherwise.
        /// </summary>
        private void OpenManual_Click(object sender, RoutedEventArgs e)
        {
            BreadcrumbLogger.Log("Klick: Online Handbuch geöffnet.");
            try
            {
                var parentWindow = Window.GetWindow(this);

                var manualWindow = new Wpf.Ui.Controls.FluentWindow
                {
                    Title = "SolreTo - Online Handbuch",
                    Width = 1200,
                    Height = 800,
                    WindowStartupLocation = parentWindow != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false
                };
                
                if (parentWindow != null) manualWindow.Owner = parentWindow;

                var webView = new Microsoft.Web.WebView2.Wpf.WebView2();
                
                // Einheitlicher Cache-Ordner wie im Hauptbrowser (Ultra)
                var userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    "PraxismanagerV2", "BrowserCache");
                // WebView2 creation properties only take effect if they are set before the control
                // creates its core. The shared folder keeps this browser data in the same place as
                // the main browser cache.
                webView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties { UserDataFolder = userDataFolder };

                // WebView2 initializes asynchronously after the window appears, so an engine
                // failure shows up here as a dialog rather than in the surrounding catch.
                webView.CoreWebView2InitializationCompleted += (s, args) => {
                    if (!args.IsSuccess) {
                        BreadcrumbLogger.Log("FEHLER: WebView2 Engine fehlt.");
                        AppDialog.Show("Die Browser-Engine konnte nicht gestartet werden.\n" +
                                        "Fehler: " + args.InitializationException?.Message + "\n\n" +
                                        "Bitte installiere die 'Microsoft Edge WebView2 Runtime' auf diesem PC.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };

                webView.Source = new Uri("https://solreto.example/anleitung");
                
                App.WrapWithFluentTitleBar(manualWindow, webView);

                // ShowDialog blocks this handler until the manual window closes.
                manualWindow.ShowDialog();
            }
            catch (Exception ex) 
            { 
                BreadcrumbLogger.Log("FEHLER bei Handbuch: " + ex.Message);
                AppDialog.Show("Fehler beim Öffnen des Handbuchs: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error); 
            }
        }

        /// <summary>
        /// Opens the support chat link with the shell's default handler. Any failure is ignored.
        /// </summary>
        private void OpenWhatsAppSupport_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://wa.me/490000000000") { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Opens the channel link the same way, and failures are ignored here too.
        /// </summary>
        private void OpenWhatsAppChannel_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://whatsapp.com/channel/CHANNEL_ID_PLACEHOLDER") { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Release notes open modally. The owner is only set when the hosting window is visible;
        /// otherwise the window centres itself on the screen.
        /// </summary>
        private void ShowUpdateNews_Click(object sender, RoutedEventArgs e)
        {
            BreadcrumbLogger.Log("Klick: Release Notes geöffnet.");
            try
            {
                var newsWin = new Windows.UpdateNewsWindow();
                var mainWin = Window.GetWindow(this);
                if (mainWin != null && mainWin.IsVisible)
                {
                    newsWin.Owner = mainWin;
                }
                else
                {
                    newsWin.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                newsWin.ShowDialog();
            }
            catch (Exception ex)
            {
                BreadcrumbLogger.Log("FEHLER beim Öffnen der Release Notes: " + ex.Message);
                AppDialog.Show("Fehler beim Öffnen der Release Notes: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenLegalDocument_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag selects the document. Its text is written as UTF-8 to a
            // temp file with the returned name, which overwrites any earlier copy, and is then
            // opened with the default program. Empty content or any error has no visible effect.
            if (sender is FrameworkElement el && el.Tag is string type)
            {
                var (fileName, content) = LegalDocuments.GetDocument(type);
                if (string.IsNullOrEmpty(content)) return;
                try
                {
                    var tempPath = Path.Combine(Path.GetTempPath(), fileName);
                    File.WriteAllText(tempPath, content, System.Text.Encoding.UTF8);
                    Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// Resolves the main view model from the service provider and starts the tutorial named by
        /// the sender's Tag. If the provider, the view model or a string Tag is missing, nothing
        /// happens.
        /// </summary>
        private void StartTutorial_Click(object sender, RoutedEventArgs e)
        {
            var mainVm = App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.MainViewModel)) as PraxismanagerV2.ViewModels.MainViewModel;
            if (sender is FrameworkElement el && el.Tag is string tutorialName) 
            {
                mainVm?.StartTutorial(tutorialName);
            }
        }

        private void StartUltraTour_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens if the service provider or the view model cannot be resolved.
            var mainVm = App.Services?.GetService(typeof(PraxismanagerV2.ViewModels.MainViewModel)) as PraxismanagerV2.ViewModels.MainViewModel;
            mainVm?.StartUltraTour();
        }

        /// <summary>
        /// The elements are looked up by name, so one that is absent is simply skipped. Both are
        /// shown only when AppSession.IsUltra is true at the time the tab loads, and collapsed
        /// otherwise.
        /// </summary>
        private void UpdateUltraTourBanner()
        {
            var banner = this.FindName("UltraTourBanner") as FrameworkElement;
            if (banner != null)
            {
                banner.Visibility = AppSession.IsUltra ? Visibility.Visible : Visibility.Collapsed;
            }

            var panel = this.FindName("UltraTutorialsPanel") as FrameworkElement;
            if (panel != null)
            {
                panel.Visibility = AppSession.IsUltra ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}

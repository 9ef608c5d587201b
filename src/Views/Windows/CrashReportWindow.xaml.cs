/*
 * Shows a crash dialog for an exception and lets the user send a report. On send, it posts the
 * error text and a system-information block as form fields to a crash endpoint. If that fails, it
 * opens a prefilled mail draft instead, and the window closes in every case. GetPraxisInfo reads
 * the practice name and owner from the settings JSON, and GetSystemInfo builds the text block that
 * both send paths include. Nearly every step swallows its exceptions so that reporting cannot
 * raise a second error, and a failed Close falls back to App.ForceTerminateProcess(1).
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using Velopack;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Views.Windows
{
    public partial class CrashReportWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Holds ex.ToString(), which includes the exception type, message, stack trace and any
        /// inner exceptions, not just the trace.
        /// </summary>
        private string _stackTrace;
        private string _errorMessage;

        public CrashReportWindow(Exception ex)
        {
            // Must run before TxtErrorDetails is touched, because the XAML creates that control.
            InitializeComponent();
            _errorMessage = ex.Message;
            _stackTrace = ex.ToString();

            TxtErrorDetails.Text = $"FEHLERMELDUNG:\n{_errorMessage}\n\nDETAILS:\n{_stackTrace}";

            // Systemton abspielen
            System.Media.SystemSounds.Exclamation.Play();
        }

        /// <summary>
        /// Each value stays "Unbekannt" when the file, the Praxis object or the property is
        /// missing, or when the value is blank; an exception keeps whatever was already read and
        /// returns normally.
        /// </summary>
        private (string praxis, string inhaber) GetPraxisInfo()
        {
            string praxisName = "Unbekannt";
            string inhaber = "Unbekannt";
            try
            {
                // Resolves to the roaming AppData folder, then PraxismanagerV2, then the file
                // named by AppSession.SettingsFileName.
                string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
                if (File.Exists(settingsPath))
                {
                    using (var doc = JsonDocument.Parse(File.ReadAllText(settingsPath)))
                    {
                        if (doc.RootElement.TryGetProperty("Praxis", out var praxis))
                        {
                            if (praxis.TryGetProperty("PraxisName", out var pName))
                            {
                                string n = pName.GetString();
                                if (!string.IsNullOrWhiteSpace(n)) praxisName = n;
                            }
                            if (praxis.TryGetProperty("Inhaber", out var inh))
                            {
                                string i = inh.GetString();
                                if (!string.IsNullOrWhiteSpace(i)) inhaber = i;
                            }
                        }
                    }
                }
            }
            catch { }

            return (praxisName, inhaber);
        }

        private string GetSystemInfo()
        {
            var sb = new StringBuilder();
            // Only the owner goes into this block; the practice name is sent as its own "praxis"
            // field by TrySendViaApiAsync.
            var (praxisName, inhaber) = GetPraxisInfo();

            sb.AppendLine($"Inhaber: {inhaber}");
            sb.AppendLine($"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-Bit" : "32-Bit")})");
            sb.AppendLine($".NET Runtime: {Environment.Version}");
            sb.AppendLine($"Prozessoren (Kerne): {Environment.ProcessorCount}");
            sb.AppendLine($"Maschinen-Name: {Environment.MachineName}");

            string appVersion = "Unbekannt";
            try
            {
                // Version lookup order: the Velopack package version when installed, then the file
                // version of the executing assembly, then the assembly name version, else
                // "Unbekannt".
                try
                {
                    var updateManager = new UpdateManager("https://app.heilpraxis-software.example/updates");
                    if (updateManager.IsInstalled && updateManager.CurrentVersion != null)
                    {
                        appVersion = updateManager.CurrentVersion.ToString();
                    }
                }
                catch { }

                if (appVersion == "Unbekannt")
                {
                    string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                    appVersion = string.IsNullOrWhiteSpace(info.FileVersion) ? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unbekannt" : info.FileVersion;
                }
            }
            catch { }

            sb.AppendLine($"App-Version: {appVersion}");
            try
            {
                // A failure here only drops this line; the rest of the block is still returned.
                sb.AppendLine($"Bildschirmauflösung: {SystemParameters.PrimaryScreenWidth}x{SystemParameters.PrimaryScreenHeight}");
            }
            catch { }

            return sb.ToString();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // If closing throws, the process is ended through App.ForceTerminateProcess(1) rather
            // than leaving the dialog open.
            try { this.Close(); }
            catch { App.ForceTerminateProcess(1); }
        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled for the whole request, up to the 10-second timeout, so a
            // second send or an early close cannot start.
            BtnSend.IsEnabled = false;
            BtnClose.IsEnabled = false;
            BtnSend.Content = "Wird an Server gesendet...";

            try
            {
                bool success = await TrySendViaApiAsync();

                if (success)
                {
                    MessageBox.Show(
                        this,
                        $"Vielen Dank! Der Absturzbericht wurde erfolgreich an das SolreTo-Team gesendet.\nDas Programm wird nun geschlossen.",
                        "Erfolg",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        this,
                        "Die Daten konnten nicht an den Server gesendet werden (vermutlich keine Internetverbindung).\n\nDein E-Mail-Programm wird nun als Alternative geöffnet.",
                        "Hinweis",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // Runs only after the warning box is dismissed, because MessageBox.Show blocks
                    // until then.
                    OpenMailtoLink();
                }
            }
            catch
            {
                // Fallback falls MessageBox selbst crasht
            }
            finally
            {
                // Closes whether the send succeeded, fell back to mail or threw.
                try
                {
                    this.Close();
                }
                catch
                {
                    App.ForceTerminateProcess(1);
                }
            }
        }

        /// <summary>
        /// Returns true only for a 2xx status; any exception, including a timeout or no network,
        /// yields false, so the caller switches to the mail fallback.
        /// </summary>
        private async Task<bool> TrySendViaApiAsync()
        {
            try
            {
                var (praxisName, inhaber) = GetPraxisInfo();
                // Example: name "Praxis A" and owner "B" give "Praxis A (Inhaber: B)"; an unknown
                // owner sends just "Praxis A".
                string combinedPraxis = inhaber != "Unbekannt" ? $"{praxisName} (Inhaber: {inhaber})" : praxisName;

                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);

                    var formData = new System.Collections.Generic.KeyValuePair<string, string>[]
                    {
                        new("praxis", combinedPraxis),
                        new("systemInfo", GetSystemInfo()),
                        new("error", _errorMessage),
                        new("stacktrace", _stackTrace)
                    };

                    var content = new FormUrlEncodedContent(formData);

                    var request = new HttpRequestMessage(HttpMethod.Post, "https://app.heilpraxis-software.example/crash_api.php");
                    // Forces HTTP/1.1 for this request.
                    request.Version = new Version(1, 1);
                    request.Content = content;

                    var response = await client.SendAsync(request);

                    return response.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Subject and body are percent-encoded with Uri.EscapeDataString, so newlines and "&amp;"
        /// in the stack trace cannot break the mailto query. UseShellExecute hands the URI to the
        /// default mail handler, and any failure is silently ignored.
        /// </summary>
        private void OpenMailtoLink()
        {
            try
            {
                string sysInfo = GetSystemInfo();
                string subject = Uri.EscapeDataString("Absturzbericht SolreTo");
                string body = Uri.EscapeDataString($"Bitte sende diese E-Mail ab, damit der Entwickler den Fehler beheben kann.\n\n--- SYSTEM-INFORMATIONEN ---\n{sysInfo}----------------------------\n\nFEHLER:\n{_errorMessage}\n\nDETAILS:\n{_stackTrace}");

                Process.Start(new ProcessStartInfo
                {
                    FileName = $"mailto:feedback@heilpraxis-software.example?subject={subject}&body={body}",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}

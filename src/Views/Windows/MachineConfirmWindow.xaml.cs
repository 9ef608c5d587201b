/*
 * Asks for a six-digit code and sends it to AppLicenseManager, either to confirm this machine or,
 * when an override key is given, to complete a PC reset; the resend button requests a new code
 * through the matching call. The _busy flag and the button states allow only one request to run at
 * a time. The dialog result is true only after a successful confirm.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PraxismanagerV2.Core.Models;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Fenster zur Maschinen-Freischaltung per sechsstelligem Einmal-Code —
    /// entweder für die Maschinen-Bestätigung oder, mit Überschreibungs-Schlüssel,
    /// für das Zurücksetzen des PCs.
    /// </summary>
    public partial class MachineConfirmWindow : FluentWindow
    {
        /// <summary>
        /// Set while a confirm or resend request runs; it blocks a second click and keeps the
        /// confirm button off while the text filter runs.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Null or blank selects the machine-confirmation calls; any other value selects the
        /// PC-reset calls with this key.
        /// </summary>
        private readonly string _overrideKey;

        public MachineConfirmWindow(string message, string overrideKeyForReset = null)
        {
            InitializeComponent();
            MessageText.Text = message;
            _overrideKey = overrideKeyForReset;
            Loaded += (s, e) => CodeBox.Focus();
        }

        /// <summary>
        /// Zeigt die Freigabe-Eingabe modal — als Kind des aktiven App-Fensters,
        /// sonst zentriert als topmost-Hauptfenster. Liefert true bei bestätigter Freischaltung.
        /// </summary>
        public static bool ShowFor(string message)
        {
            // Prefers the active visible window as owner, then the last visible one; other code
            // windows are excluded so one never becomes the owner of another. ShowFor passes no
            // override key, so it always uses machine confirmation.
            var app = System.Windows.Application.Current;
            var owner = app?.Windows.OfType<Window>()
                             .FirstOrDefault(w => w.IsActive && w.IsVisible && w is not MachineConfirmWindow)
                        ?? app?.Windows.OfType<Window>()
                               .LastOrDefault(w => w.IsVisible && w is not MachineConfirmWindow);
            var win = new MachineConfirmWindow(message);
            if (owner != null)
            {
                win.Owner = owner;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Without an owner, Topmost keeps the dialog from opening behind other windows.
                win.Topmost = true;
            }
            return win.ShowDialog() == true;
        }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Nur Ziffern zulassen.
            var digits = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
            // Assigning Text raises this handler again with the filtered text, and that call sets
            // the button state; e.g. "12a34" becomes "1234" with the caret after the 4.
            if (digits != CodeBox.Text)
            {
                CodeBox.Text = digits;
                CodeBox.CaretIndex = digits.Length;
                return;
            }
            ConfirmButton.IsEnabled = !_busy && digits.Length == 6;
        }

        private void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Setting DialogResult closes the modal dialog.
            if (e.Key == Key.Escape)
                DialogResult = false;
        }

        private void SetStatus(string text, bool error)
        {
            StatusText.Text = text;
            StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                error ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
            StatusText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            ConfirmButton.IsEnabled = false;
            ResendButton.IsEnabled = false;
            SetStatus("Code wird geprüft...", false);

            var (ok, message) = string.IsNullOrWhiteSpace(_overrideKey)
                ? await AppLicenseManager.ConfirmMachineAsync(CodeBox.Text)
                : await AppLicenseManager.ConfirmPcResetAsync(_overrideKey, CodeBox.Text);
            // On failure the dialog stays open, shows the message as an error and re-enables
            // confirm only if six digits are still entered.
            _busy = false;
            ResendButton.IsEnabled = true;
            if (ok)
            {
                DialogResult = true;
                return;
            }
            SetStatus(message, true);
            ConfirmButton.IsEnabled = CodeBox.Text.Length == 6;
        }

        private async void Resend_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            ConfirmButton.IsEnabled = false;
            ResendButton.IsEnabled = false;
            SetStatus("Neuer Code wird gesendet...", false);

            var (ok, message) = string.IsNullOrWhiteSpace(_overrideKey)
                ? await AppLicenseManager.ResendMachineCodeAsync()
                : await AppLicenseManager.RequestPcResetAsync(_overrideKey);
            _busy = false;
            ResendButton.IsEnabled = true;
            ConfirmButton.IsEnabled = CodeBox.Text.Length == 6;
            // A failed resend is shown in the critical colour and a successful one in the
            // secondary text colour.
            SetStatus(message, !ok);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

/*
 * Help window whose main action copies a fixed German guide to the clipboard; the guide explains
 * how to save the companion web link as an app on a phone's home screen. The button label briefly
 * confirms the copy.
 */
using System.Threading.Tasks;
using System.Windows;

namespace PraxismanagerV2.Views.Windows
{
    public partial class CompanionHelpWindow : Wpf.Ui.Controls.FluentWindow
    {
        public CompanionHelpWindow()
        {
            InitializeComponent();
        }

        private async void BtnCopyAppGuide_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var appGuide = "📱 Tipp: Deinen Therapie-Begleiter als App auf dem Smartphone speichern\n\n" +
                               "🍎 iPhone / iPad (Safari):\n" +
                               "1. Öffne deinen persönlichen Begleiter-Link in Safari.\n" +
                               "2. Tippe unten auf das Teilen-Symbol (Quadrat mit Pfeil nach oben).\n" +
                               "3. Wähle „Zum Home-Bildschirm“ und tippe oben rechts auf „Hinzufügen“.\n\n" +
                               "🤖 Android (Chrome):\n" +
                               "1. Öffne deinen persönlichen Begleiter-Link in Chrome.\n" +
                               "2. Tippe oben rechts auf das Drei-Punkte-Menü (⋮).\n" +
                               "3. Wähle „Zum Startbildschirm hinzufügen“ (bzw. „App installieren“) und bestätige.";
                // If the clipboard call throws, the catch swallows it and the label keeps its
                // original text.
                Clipboard.SetText(appGuide);
                TxtCopyGuide.Text = "✓ In Zwischenablage kopiert!";
                // The confirmation stays for 2.2 seconds; awaiting the delay keeps the window
                // responsive, and the label is then restored to its normal caption.
                await Task.Delay(2200);
                TxtCopyGuide.Text = "App-Anleitung für Patienten kopieren";
            }
            catch { }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

/*
 * Code-behind for the billing settings tab. It opens clicked hyperlinks in the system's default
 * handler and shows an info dialog explaining why card payments are entered by hand on the
 * terminal. It also copies a preset closing sentence chosen in a combo box into the card-invoice
 * text box and pushes it to that box's binding.
 */
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Views.Controls.Settings;

public partial class SettingsAbrechnungTab : UserControl
{
    public SettingsAbrechnungTab()
    {
        InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute = true hands the URI to the shell, so its default handler opens it
            // instead of it being started as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { /* Ignore */ }
        // Marked handled even when launching fails, because the catch swallows the error.
        e.Handled = true;
    }

    private void BtnCardPaymentInfo_Click(object sender, RoutedEventArgs e)
    {
        AppDialog.Show(
            "Warum gibt es keine direkte Kartenleser-Anbindung?\n\n" +
            "Direkte Terminal-Schnittstellen (über Kabel, Bluetooth oder Cloud-API) " +
            "sind im Praxisalltag oft fehleranfällig – schon kleine Firmware-Updates, " +
            "Verbindungsabbrüche oder Treiberprobleme können die Abrechnung blockieren.\n\n" +
            "Das 3-sekündige Eintippen des Betrags direkt in dein Kartenlesegerät " +
            "(z. B. SumUp, Zettle oder EC-Terminal) spart dir eine Menge Zeit, Geld und Nerven – " +
            "und funktioniert absolut zuverlässig mit jedem Anbieter.\n\n" +
            "Wählst du beim Erstellen einer Rechnung 'Kartenzahlung', wird dein hinterlegter " +
            "Schlusssatz auf die Rechnung gedruckt und die Rechnung automatisch als bezahlt verbucht.",
            "Hinweis zur Kartenzahlung",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void CmbCardClosingPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before TxtRechnungstextKarte
        // is assigned.
        if (TxtRechnungstextKarte == null) return;
        if (CmbCardClosingPreset.SelectedItem is ComboBoxItem item)
        {
            var presetText = item.Tag as string;
            // Items whose Tag is not a string or is blank leave the current text unchanged.
            if (presetText != null && !string.IsNullOrWhiteSpace(presetText))
            {
                TxtRechnungstextKarte.Text = presetText;
                // TextBox.Text bindings update on lost focus by default, so the programmatic
                // change is written to the source here; without a binding this does nothing.
                TxtRechnungstextKarte.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }
    }
}

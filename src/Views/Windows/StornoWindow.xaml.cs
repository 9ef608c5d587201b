/*
 * Asks for a cancellation reason for an invoice and, when the invoice is partly paid, whether to
 * reverse everything or waive only the open rest by credit. Callers read Reason and CreditOnly
 * after a true DialogResult.
 */
using System.Globalization;
using System.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class StornoWindow : FluentWindow
    {
        public string Reason => txtReason.Text;

        /// <summary>True, wenn "Nur den offenen Rest per Gutschrift erlassen" gewählt wurde.</summary>
        public bool CreditOnly =>
            PartialPanel.Visibility == Visibility.Visible && rbCredit.IsChecked == true;

        /// <summary>
        /// Chains to the one-argument constructor first, then shows the partial-payment panel;
        /// amounts use de-DE N2 formatting, so 1234.5 shows as "1.234,50".
        /// </summary>
        public StornoWindow(string rechnungsNummer, decimal bereitsGezahlt, decimal offen) : this(rechnungsNummer)
        {
            var de = CultureInfo.GetCultureInfo("de-DE");
            // Without this panel, as with the one-argument constructor, CreditOnly is always false
            // whatever the radio state.
            PartialPanel.Visibility = Visibility.Visible;
            txtPartialInfo.Text = $"Auf diese Rechnung wurden bereits {bereitsGezahlt.ToString("N2", de)} € gezahlt, offen sind noch {offen.ToString("N2", de)} €.";
            txtFull.Text = "Komplett stornieren – auch die bereits geleistete Zahlung (" + bereitsGezahlt.ToString("N2", de) + " €) wird gegengebucht. Die Rückzahlung an den Kunden musst du selbst veranlassen.";
            txtCredit.Text = "Nur den offenen Rest (" + offen.ToString("N2", de) + " €) per Gutschrift erlassen – die Rechnung gilt dann in Höhe der Zahlung als erbracht.";
        }

        public StornoWindow(string rechnungsNummer)
        {
            InitializeComponent();

            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                this.Owner = Application.Current.MainWindow;
            }

            txtTitle.Text = "Stornierung für " + rechnungsNummer;
            // Focus goes to the reason box so the user can start typing the reason right away.
            txtReason.Focus();
        }

        private void BtnStornieren_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

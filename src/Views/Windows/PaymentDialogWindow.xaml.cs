/*
 * Modal dialog that collects a payment amount and date against an outstanding balance. The caller
 * reads ResultAmount and ResultDate after ShowDialog returns true; on cancel they keep their
 * default values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class PaymentDialogWindow : FluentWindow
    {
        public decimal ResultAmount { get; private set; }
        public DateTime ResultDate { get; private set; }

        public PaymentDialogWindow(decimal offenerBetrag)
        {
            InitializeComponent();
            
            TxtOffenerBetrag.Text = $"Offener Betrag: {offenerBetrag:N2} €";
            TxtEingang.Text = offenerBetrag.ToString("N2"); // Den offenen Betrag standardmäßig vorschlagen
            DpDatum.SelectedDate = DateTime.Today;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // The euro sign is stripped so a value like "114,50 €" still parses. TryParse uses the
            // current culture, so whether a comma or a point is the decimal separator depends on
            // the machine's locale.
            if (decimal.TryParse(TxtEingang.Text.Replace("€", "").Trim(), out var amount))
            {
                ResultAmount = amount;
                // If the date picker is cleared, today's date is used.
                ResultDate = DpDatum.SelectedDate ?? DateTime.Today;
                DialogResult = true;
                Close();
            }
            else
            {
                AppDialog.Show("Bitte einen gültigen Betrag (z.B. 114,50) eingeben.", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}

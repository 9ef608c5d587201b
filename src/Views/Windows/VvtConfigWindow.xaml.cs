/*
 * Dialog that collects three yes/no options, each with a name. Each checkbox shows or hides its
 * name panel. Generate copies all inputs into Config and sets DialogResult to true, and cancel
 * sets it to false, so callers read Config after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public class VvtConfigModel
    {
        public bool HasTaxConsultant { get; set; }
        public string TaxConsultantName { get; set; } = string.Empty;
        public bool HasExternalBilling { get; set; }
        public string ExternalBillingName { get; set; } = string.Empty;
        public bool HasWebHosting { get; set; }
        public string WebHostingName { get; set; } = string.Empty;
    }

    public partial class VvtConfigWindow : FluentWindow
    {
        public VvtConfigModel Config { get; private set; } = new VvtConfigModel();

        public VvtConfigWindow()
        {
            InitializeComponent();
            // Uses the main window as owner only when one exists and it is not this window itself.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        private void ChkTax_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // The null check guards against the Checked event firing while InitializeComponent is
            // still running, before the panel field is assigned.
            if (PanelTax != null)
                PanelTax.Visibility = ChkTax.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChkBilling_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (PanelBilling != null)
                PanelBilling.Visibility = ChkBilling.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChkHosting_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (PanelHosting != null)
                PanelHosting.Visibility = ChkHosting.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            Config.HasTaxConsultant = ChkTax.IsChecked == true;
            // Names are copied even when their checkbox is unchecked, so Config can hold text from
            // a hidden panel; read the Has flags first.
            Config.TaxConsultantName = TxtTaxName.Text;

            Config.HasExternalBilling = ChkBilling.IsChecked == true;
            Config.ExternalBillingName = TxtBillingName.Text;

            Config.HasWebHosting = ChkHosting.IsChecked == true;
            Config.WebHostingName = TxtHostingName.Text;

            this.DialogResult = true;
            this.Close();
        }
    }
}

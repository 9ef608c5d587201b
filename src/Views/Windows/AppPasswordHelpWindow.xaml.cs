using System.Windows;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>Hilfe zum App-Passwort für den E-Mail-Versand über Gmail (Ersteinrichtung).</summary>
    public partial class AppPasswordHelpWindow : Wpf.Ui.Controls.FluentWindow
    {
        public AppPasswordHelpWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}

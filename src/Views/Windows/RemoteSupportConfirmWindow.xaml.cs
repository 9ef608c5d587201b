/*
 * Asks the user to accept or decline a remote support request from the named supporter; each
 * button sets IsAccepted and closes the window.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class RemoteSupportConfirmWindow : FluentWindow
    {
        /// <summary>True, wenn der Kunde die Supportanfrage angenommen hat.</summary>
        public bool IsAccepted { get; private set; }

        /// <summary>
        /// Closing the window without either button leaves IsAccepted at its default of false.
        /// </summary>
        public RemoteSupportConfirmWindow(string supporterName)
        {
            InitializeComponent();
            RunSupporterName.Text = supporterName;
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            IsAccepted = true;
            Close();
        }

        private void BtnDecline_Click(object sender, RoutedEventArgs e)
        {
            IsAccepted = false;
            Close();
        }
    }
}

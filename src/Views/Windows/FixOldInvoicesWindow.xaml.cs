/*
 * Dialog that asks for a cutoff date, preselected to yesterday; confirming with a date stores it
 * in SelectedDate and returns true, without a date it warns and stays open.
 */
using System;
using System.Windows;

namespace PraxismanagerV2.Views.Windows
{
    public partial class FixOldInvoicesWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Stays today unless the dialog is confirmed with a date.
        /// </summary>
        public DateTime SelectedDate { get; private set; } = DateTime.Today;

        public FixOldInvoicesWindow()
        {
            InitializeComponent();
            
            // The main window becomes owner only when it exists and is not this dialog itself.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                this.Owner = Application.Current.MainWindow;
            }

            dpCutoff.SelectedDate = DateTime.Today.AddDays(-1);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnFix_Click(object sender, RoutedEventArgs e)
        {
            if (dpCutoff.SelectedDate.HasValue)
            {
                SelectedDate = dpCutoff.SelectedDate.Value;
                DialogResult = true;
                Close();
            }
            else
            {
                AppDialog.Show("Bitte wähle ein gültiges Datum als Stichtag aus.", "Fehlendes Datum", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}

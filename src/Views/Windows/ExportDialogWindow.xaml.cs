/*
 * Lets the user pick an export range as a whole year from the caller's list, one of the last
 * twelve months, or custom dates. Confirming stores StartDate and EndDate, sets IsSuccess and
 * closes the window. Because Close is used instead of DialogResult, callers check IsSuccess to
 * tell export from cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class ExportDialogWindow : FluentWindow
    {
        public bool IsSuccess { get; private set; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }

        /// <summary>
        /// Years are listed in the order given, and index 0 becomes the default.
        /// </summary>
        public ExportDialogWindow(List<int> availableYears)
        {
            InitializeComponent();
            
            // v10.0.1: MainWindow als Owner setzen.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
                Owner = Application.Current.MainWindow;

            // Jahre befüllen
            foreach (var year in availableYears)
            {
                cbYear.Items.Add(year);
            }
            if (cbYear.Items.Count > 0) 
            {
                cbYear.SelectedIndex = 0; // Dafault: aktuellstes Jahr
            }

            // Monate befüllen (letzte 12 Monate als Dropdown)
            for (int i = 0; i < 12; i++)
            {
                // Counts back from the current month; on 2024-03-15 the entries run from March
                // 2024 down to April 2023. Each entry's key is the first day of that month, and
                // its name uses the current culture.
                var d = DateTime.Today.AddMonths(-i);
                var monthStart = new DateTime(d.Year, d.Month, 1);
                var monthName = d.ToString("MMMM yyyy");
                cbMonth.Items.Add(new KeyValuePair<DateTime, string>(monthStart, monthName));
            }
            cbMonth.DisplayMemberPath = "Value";
            cbMonth.SelectedIndex = 0; // aktueller Monat

            dpStart.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpEnd.SelectedDate = DateTime.Today;
        }

        private void Rb_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire during InitializeComponent before cbYear is assigned, so the
            // handler does nothing until then.
            if (cbYear == null) return; // init      
            cbYear.IsEnabled = rbYear.IsChecked == true;
            cbMonth.IsEnabled = rbMonth.IsChecked == true;
            dpStart.IsEnabled = rbCustom.IsChecked == true;
            dpEnd.IsEnabled = rbCustom.IsChecked == true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsSuccess = false;
            Close();
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (rbYear.IsChecked == true && cbYear.SelectedItem is int year)
            {
                StartDate = new DateTime(year, 1, 1);
                EndDate = new DateTime(year, 12, 31);
            }
            else if (rbMonth.IsChecked == true && cbMonth.SelectedItem is KeyValuePair<DateTime, string> monthEntry)
            {
                StartDate = monthEntry.Key;
                // First of the next month minus one day, e.g. 2024-02-01 gives 2024-02-29.
                EndDate = monthEntry.Key.AddMonths(1).AddDays(-1);
            }
            else if (rbCustom.IsChecked == true)
            {
                StartDate = dpStart.SelectedDate ?? DateTime.Today;
                EndDate = dpEnd.SelectedDate ?? DateTime.Today;

                // Sicherstellen, dass das Startdatum nicht nach dem Enddatum liegt
                if (EndDate < StartDate)
                {
                    // An inverted custom range is shrunk to the single start day instead of being
                    // rejected.
                    EndDate = StartDate;
                }
            }

            IsSuccess = true;
            Close();
        }
    }
}

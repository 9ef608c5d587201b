/*
 * Dialog that lists detected import rows bound from PreviewItems and, on apply, hands all of them
 * back in SelectedItemsToImport with a true dialog result; cancel returns false and leaves that
 * list empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Views.Windows
{
    public partial class ForeignSystemImportPreviewWindow : Wpf.Ui.Controls.FluentWindow
    {
        public ObservableCollection<ImportPreviewItem> PreviewItems { get; } = new ObservableCollection<ImportPreviewItem>();
        public List<ImportPreviewItem> SelectedItemsToImport { get; private set; } = new List<ImportPreviewItem>();

        /// <summary>
        /// Rows are added before InitializeComponent and the window is its own DataContext, so the
        /// bindings see the filled collection.
        /// </summary>
        public ForeignSystemImportPreviewWindow(List<ImportPreviewItem> detectedItems)
        {
            foreach (var item in detectedItems)
            {
                PreviewItems.Add(item);
            }

            InitializeComponent();

            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            {
                this.Owner = Application.Current.MainWindow;
            }

            this.DataContext = this;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Alle vom System erkannten und in der Liste befindlichen Zeilen werden simultan übernommen
            SelectedItemsToImport = new List<ImportPreviewItem>(PreviewItems);

            DialogResult = true;
            Close();
        }
    }
}

/*
 * A modal picker filled with caller-supplied candidates and caption texts. The primary button
 * closes with DialogResult true only when at least one candidate is selected, and the caller then
 * reads Selected.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.Views.Windows
{
    public partial class DunningAssistantWindow : FluentWindow
    {
        public ObservableCollection<DunningCandidate> Items { get; }
        /// <summary>
        /// Evaluated again on each enumeration, so it reflects the IsSelected flags at the time the
        /// caller reads it, for example after ShowDialog returns.
        /// </summary>
        public IEnumerable<DunningCandidate> Selected => Items.Where(i => i.IsSelected);

        public DunningAssistantWindow(string title, string intro, IEnumerable<DunningCandidate> items, string primaryText, string secondaryText)
        {
            InitializeComponent();
            Title = title;
            TitleBarCtl.Title = title;
            HeadlineText.Text = title;
            IntroText.Text = intro;
            PrimaryBtn.Content = primaryText;
            SecondaryBtn.Content = secondaryText;
            // The sequence is copied into a new collection, so later changes to the caller's
            // source are not shown.
            Items = new ObservableCollection<DunningCandidate>(items);
            ItemsList.ItemsSource = Items;
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            if (!Items.Any(i => i.IsSelected))
            {
                AppDialog.Show("Bitte wähle mindestens eine Rechnung aus.", "Buchhaltungs-Assistent",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // With ShowDialog, setting DialogResult closes the window; the early return above
            // keeps it open.
            DialogResult = true;
        }

        private void Secondary_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}

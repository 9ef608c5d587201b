/*
 * Lets the user pick a stored patient document from a searchable list, or choose to browse the
 * computer instead, and reports the choice through DialogResult, SelectedDocument and
 * IsLocalBrowse. The list is sorted once, newest first, in the constructor. Every edit of the
 * search box re-filters that sorted copy and swaps the list's items source.
 * ConfigureForLabReportImport can be called after construction to relabel the dialog for a lab
 * report import.
 */
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class SelectPatientDocumentWindow : FluentWindow
    {
        /// <summary>
        /// Sorted snapshot of the input, newest CreatedAt first; filtering always reads from it and
        /// never changes it.
        /// </summary>
        private readonly List<PatientNoteEntity> _allDocuments;
        public bool IsLocalBrowse { get; private set; } = false;
        public PatientNoteEntity? SelectedDocument { get; private set; }

        public SelectPatientDocumentWindow(List<PatientNoteEntity> documents)
        {
            InitializeComponent();

            // A null list becomes an empty one, so the dialog opens with the empty hint shown
            // instead of throwing.
            _allDocuments = (documents ?? new List<PatientNoteEntity>()).OrderByDescending(d => d.CreatedAt).ToList();
            // Runs once with an empty search box to fill the list at startup.
            ApplySearchFilter();
        }

        /// <summary>
        /// Changes only captions and icons; selection logic and results stay the same.
        /// </summary>
        public void ConfigureForLabReportImport()
        {
            Title = "Laborbefund auswählen";
            DialogTitleBar.Title = "Laborbefund einlesen";
            
            DialogHeaderIcon.Symbol = SymbolRegular.DrawerCheckmark24;
            DialogHeaderText.Text = "Laborbefund zum Einlesen auswählen";
            DialogSubtitleText.Text = "Wähle ein vorhandenes Dokument aus den Patientendokumenten oder durchsuche deinen Computer nach einer PDF- oder Bilddatei.";
            
            BtnConfirmIcon.Symbol = SymbolRegular.DrawerCheckmark24;
            BtnConfirmText.Text = "Ausgewähltes Dokument einlesen";
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilter();
        }

        private void ApplySearchFilter()
        {
            // The null checks here and below let the method run even if a named control is not yet
            // assigned.
            string filter = (txtSearch?.Text ?? "").Trim();
            List<PatientNoteEntity> filtered;

            if (string.IsNullOrWhiteSpace(filter))
            {
                filtered = _allDocuments;
            }
            else
            {
                filtered = _allDocuments.Where(d =>
                {
                    // Matching uses the stored Inhalt text with a trailing .aes suffix removed, so
                    // "Befund.pdf.aes" is matched as "Befund.pdf" and the suffix itself never
                    // matches.
                    string cleanName = d.Inhalt ?? "";
                    if (cleanName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                        cleanName = cleanName.Substring(0, cleanName.Length - 4);

                    // A document matches if either its name or its creation time, written as
                    // dd.MM.yyyy HH:mm, contains the term, ignoring case, so typing part of a date
                    // finds documents by when they were created.
                    string dateStr = d.CreatedAt.ToString("dd.MM.yyyy HH:mm");
                    return cleanName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                           dateStr.Contains(filter, StringComparison.OrdinalIgnoreCase);
                }).ToList();
            }

            if (lbDocuments != null)
            {
                lbDocuments.ItemsSource = filtered;
            }

            if (txtEmptyHint != null)
            {
                // The hint shows whenever the current filter leaves nothing, including when the
                // source list is empty.
                txtEmptyHint.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void BtnBrowsePC_Click(object sender, RoutedEventArgs e)
        {
            // Browsing ends the dialog with a true result but no SelectedDocument, so callers must
            // check IsLocalBrowse before reading the document.
            IsLocalBrowse = true;
            DialogResult = true;
            Close();
        }

        private void LbDocuments_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only accepts when an item is selected; a double-click that leaves no selection does
            // nothing.
            if (lbDocuments.SelectedItem is PatientNoteEntity doc)
            {
                IsLocalBrowse = false;
                SelectedDocument = doc;
                DialogResult = true;
                Close();
            }
        }

        private void BtnAttachSelected_Click(object sender, RoutedEventArgs e)
        {
            if (lbDocuments.SelectedItem is PatientNoteEntity doc)
            {
                IsLocalBrowse = false;
                SelectedDocument = doc;
                DialogResult = true;
                Close();
            }
            else
            {
                // With no selection the dialog stays open, and a warning points to the list or the
                // browse button.
                AppDialog.Show("Bitte wähle ein Dokument aus der Liste aus oder klicke oben auf 'Von Festplatte durchsuchen'.", "Auswahl fehlt", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // A false result leaves SelectedDocument null and IsLocalBrowse false.
            DialogResult = false;
            Close();
        }
    }
}

/*
 * Walks the user through each group of LeistungItem entries sharing the same non-blank Ziffer, one
 * group at a time. The constructor builds the groups from the view model's source collection. Each
 * keep-click removes the group's other entries from that master collection and advances to the
 * next group. After the last group, the remaining items are sorted, reloaded with handlers
 * attached and written to the settings file. HasDuplicates tells the caller whether anything
 * needed resolving; when it is false no group is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.IO;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Windows
{
    public partial class DuplicateFinderWindow : FluentWindow
    {
        /// <summary>
        /// Built once by GroupBy and ToList, so a group keeps its members even after they are
        /// removed from the master collection.
        /// </summary>
        private List<IGrouping<string, LeistungItem>> _duplicateGroups = new();
        /// <summary>
        /// Only increases; reaching the group count triggers saving.
        /// </summary>
        private int _currentGroupIndex = 0;
        private SettingsViewModel _vm;
        public bool HasDuplicates { get; private set; } = false;

        public DuplicateFinderWindow(SettingsViewModel vm)
        {
            InitializeComponent();
            if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow != this)
            {
                Owner = System.Windows.Application.Current.MainWindow;
            }
            _vm = vm;

            // If the source is not an enumerable of LeistungItem, no groups are built and
            // HasDuplicates stays false.
            if (_vm.LeistungenView.SourceCollection is IEnumerable<LeistungItem> items)
            {
                // Example: Ziffern "1", "1", "5" and blank give one group keyed "1" with two
                // members. Matching is exact string equality, so "1" and "1.0" do not group.
                _duplicateGroups = items
                    .Where(l => !string.IsNullOrWhiteSpace(l.Ziffer))
                    .GroupBy(l => l.Ziffer!)
                    .Where(g => g.Count() > 1)
                    .ToList();
            }

            HasDuplicates = _duplicateGroups.Any();

            if (HasDuplicates)
            {
                LoadNextDuplicateGroup();
            }
        }


        private void LoadNextDuplicateGroup()
        {
            // Past the last group, persist and close instead of showing another group.
            if (_currentGroupIndex >= _duplicateGroups.Count)
            {
                SaveAndClose();
                return;
            }

            var group = _duplicateGroups[_currentGroupIndex];
            txtZifferLabel.Text = $"Duplikate gefunden für Ziffer: {group.Key}";
            lbDuplicates.ItemsSource = group.ToList();
            // Preselecting the first entry lets a keep-click work without a manual choice.
            lbDuplicates.SelectedIndex = 0;
        }

        private void BtnKeepSelected_Click(object sender, RoutedEventArgs e)
        {
            if (lbDuplicates.SelectedItem is LeistungItem selectedItem)
            {
                var currentGroup = _duplicateGroups[_currentGroupIndex];

                // Remove the others from our main master collection
                if (_vm.LeistungenView.SourceCollection is System.Collections.ObjectModel.ObservableCollection<LeistungItem> collection)
                {
                    // Keeps only the selected instance, by reference. If the source is not an
                    // ObservableCollection, nothing is removed but the index still advances.
                    var toRemove = collection.Where(l => l.Ziffer == currentGroup.Key && l != selectedItem).ToList();
                    foreach (var item in toRemove)
                    {
                        collection.Remove(item);
                    }
                }

                _currentGroupIndex++;
                LoadNextDuplicateGroup();
            }
            else
            {
                AppDialog.Show("Bitte wähle einen Eintrag aus, den du behalten möchtest.", "Auswahl fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs as async void, so only the try block here catches failures of the awaited save.
        /// </summary>
        private async void SaveAndClose()
        {
            try
            {
                // Sort key example: "2,5", "10", "A1" and blank order as 2.5, 10, then A1
                // (unparsable, 999998), then blank (999999); commas are read as decimal points.
                var allItems = (_vm.LeistungenView.SourceCollection as IEnumerable<LeistungItem>)?.ToList() ?? new List<LeistungItem>();

                // Sort numerically by Ziffer ascending, then by Name
                var sorted = allItems
                    .OrderBy(l => string.IsNullOrWhiteSpace(l.Ziffer)
                        ? 999999.0
                        : double.TryParse(l.Ziffer!.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var num) ? num : 999998.0)
                    .ThenBy(l => l.Ziffer) // stable secondary for non-numeric ziffers
                    .ThenBy(l => l.Name)
                    .ToList();

                // Re-populate the collection in sorted order
                if (_vm.LeistungenView.SourceCollection is System.Collections.ObjectModel.ObservableCollection<LeistungItem> masterCollection)
                {
                    // Clearing and refilling the same instance keeps bindings to it; handlers are
                    // attached to each item before it is added.
                    masterCollection.Clear();
                    foreach (var item in sorted)
                    {
                        _vm.AttachLeistungHandlers(item);
                        masterCollection.Add(item);
                    }
                }

                // Save the full model to preserve AGB/Stempel/etc.
                string configJsonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);
                // Saving happens only if the settings file already exists. The existing model is
                // loaded first, so only its Leistungen list is replaced.
                if (System.IO.File.Exists(configJsonPath))
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // A null deserialization result, such as the JSON literal null, falls back to
                    // a new model.
                    var configModel = JsonSerializer.Deserialize<AppSettingsModel>(System.IO.File.ReadAllText(configJsonPath), options) ?? new AppSettingsModel();
                    
                    configModel.Leistungen = sorted;
                    
                    // If we have the settings service, use it to save; otherwise perform a direct save here
                    var svc = App.Services?.GetService(typeof(PraxismanagerV2.Core.Interfaces.ISettingsService)) as PraxismanagerV2.Core.Interfaces.ISettingsService;
                    // Without a registered settings service, the JSON is written directly,
                    // indented and with relaxed escaping so non-ASCII characters stay unescaped.
                    if (svc != null)
                    {
                        await svc.SaveSettingsAsync(configModel);
                    }
                    else
                    {
                        var json = JsonSerializer.Serialize(configModel, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                        PraxismanagerV2.Helpers.SafeFile.WriteAllText(configJsonPath, json);
                    }
                }

                // Provide confirmation
                AppDialog.Show("Erfolg! Alle ausgewählten Duplikate wurden bereinigt.", "Fertig", MessageBoxButton.OK, MessageBoxImage.Information);
                // DialogResult is set only while the window is loaded or active. The Close below
                // runs on both the success and error paths.
                if (this.IsActive || this.IsLoaded)
                {
                    this.DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                // Read, parse and save failures end here, and the window closes without
                // DialogResult being set.
                AppDialog.Show($"Fehler beim Speichern: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling keeps removals from groups already handled in the collection but saves
            // nothing to the file.
            this.Close();
        }
    }
}

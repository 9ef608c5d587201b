/*
 * Adds one service entry (LeistungItem) from the form to the stored application settings and then
 * refreshes the settings page's list. On save, the current settings JSON is read from the roaming
 * application-data folder, the new item is appended, the list is re-sorted by name and saved
 * through ISettingsService. Under some cloud conditions the settings are also pushed through
 * PracticeSyncService. The view model's collection is then rebuilt from the saved list, so the
 * page shows the same order. Two window-level input handlers make any text box select all its text
 * when it gets focus, including by a mouse click.
 */
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PraxismanagerV2.Core;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows;

public partial class AddLeistungWindow : FluentWindow
{
    /// <summary>
    /// The settings page view model; its LeistungenView is rebuilt after a successful save.
    /// </summary>
    private SettingsViewModel _vm;

    public AddLeistungWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
            this.Owner = Application.Current.MainWindow;

        _vm = vm;

        // Registered on the window, so every TextBox inside it is covered; passing true lets the
        // mouse handler also receive events already marked handled.
        this.AddHandler(GotKeyboardFocusEvent, new RoutedEventHandler(OnTextBoxGotFocus));
        this.AddHandler(PreviewMouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler(OnTextBoxMouseDown), true);
        txtName.Focus();
    }

    private void OnTextBoxGotFocus(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is System.Windows.Controls.TextBox tb)
        {
            // Deferred at Input priority so the selection is applied after the current focus and
            // mouse processing instead of during it.
            Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), DispatcherPriority.Input);
        }
    }

    private void OnTextBoxMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject dep)
        {
            var tb = FindVisualParent<System.Windows.Controls.TextBox>(dep);
            // Only a click into a box without focus is swallowed: the box takes focus, which
            // triggers select-all, and marking the event handled keeps the click from placing the
            // caret; later clicks behave normally.
            if (tb != null && !tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
                e.Handled = true;
            }
        }
    }

    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        // Walks up the visual tree until a T is found; if the root is reached first, the result is
        // null.
        while (child != null && !(child is T))
            child = VisualTreeHelper.GetParent(child);
        return child as T;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtName.Text))
        {
            AppDialog.Show("Bitte gib zumindest eine Bezeichnung / einen Namen an.", "Eingabe fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The euro sign is stripped first, so "12,50 €" parses as "12,50" in the current culture;
        // a failed parse leaves 0, so empty or non-numeric input gives price 0.
        decimal.TryParse(txtPreis.Text.Replace("€", "").Trim(), out decimal preisVal);
        // An unparsable or zero factor becomes 1.0 in the item below, while quantity is always 1.
        decimal.TryParse(txtFaktor.Text.Trim(), out decimal faktorVal);

        var newLeistung = new LeistungItem
        {
            Name = txtName.Text.Trim(),
            Ziffer = txtZiffer.Text.Trim(),
            Preis = preisVal,
            Faktor = faktorVal == 0 ? 1.0m : faktorVal,
            Menge = 1.0m
        };

        // Path is the roaming AppData folder, a "PraxismanagerV2" subfolder and
        // AppSession.SettingsFileName; if the file is missing, empty default settings are used.
        var settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", Core.AppSession.SettingsFileName);
        try
        {
            AppSettingsModel settings = new AppSettingsModel();
            if (File.Exists(settingsFile))
            {
                string json = File.ReadAllText(settingsFile);
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // If deserializing returns null, for example when the file holds the JSON literal
                // null, empty settings are used instead.
                settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, options) ?? new AppSettingsModel();
            }

            if (settings.Leistungen == null) settings.Leistungen = new List<LeistungItem>();
            settings.Leistungen.Add(newLeistung);
            // The list is re-sorted by Name with the default comparer on every add, so the new
            // entry takes its alphabetical place; duplicate names are kept.
            settings.Leistungen = settings.Leistungen.OrderBy(l => l.Name).ToList();

            var settingsService = App.Services.GetRequiredService<ISettingsService>();
            await settingsService.SaveSettingsAsync(settings);

            // The push runs only with the cloud database enabled, an Ultra session and a user who
            // is neither "Master" nor allowed ManageSettings; any exception from the push is
            // discarded, so the local save still counts as done.
            if (settings.Praxis != null && settings.Praxis.UseCloudDatabase && AppSession.IsUltra)
            {
                var role = AppSession.CurrentUser?.Role;
                if (role != "Master" && !AppSession.Permissions.ManageSettings)
                {
                    try { await PracticeSyncService.PushAsync(settings); } catch { }
                }
            }

            // If the view's source is not an ObservableCollection<LeistungItem>, the page list is
            // left unchanged; otherwise it is cleared and refilled from the saved list, and
            // handlers are attached to every item, including those freshly read from the file.
            var targetObservable = _vm.LeistungenView.SourceCollection as ObservableCollection<LeistungItem>;
            if (targetObservable != null)
            {
                targetObservable.Clear();
                foreach (var item in settings.Leistungen)
                {
                    _vm.AttachLeistungHandlers(item);
                    targetObservable.Add(item);
                }
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure while reading, parsing or saving shows the message and leaves the window
            // open.
            AppDialog.Show("Fehler beim Speichern: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}

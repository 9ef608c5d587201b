/*
 * Code-behind for the to-do page. It loads data on each Loaded, selects a TextBox's text on focus,
 * adds a task when Enter is pressed in the new-task field, and turns the patient ComboBox into a
 * type-to-filter search. The patient filter lives on the default collection view of the ComboBox
 * items: it is set on key-up and cleared when the drop-down opens.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Pages;

public partial class TodosPage : INavigableView<TodosViewModel>
{
    public TodosViewModel ViewModel { get; }

    public TodosPage(TodosViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;

        InitializeComponent();

        Loaded += (s, e) =>
        {
            // Daten laden
            if (ViewModel.LoadDataCommand.CanExecute(null))
                ViewModel.LoadDataCommand.Execute(null);
        };
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.TextBox tb)
        {
            // Deferred so that the selection survives the mouse click that gave the focus.
            tb.Dispatcher.BeginInvoke(new System.Action(() => tb.SelectAll()));
        }
    }

    // ── Quick-Add: Enter in Neue Aufgabe-Feld → direkt hinzufügen ───────────
    private void NewTodo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter && ViewModel.AddTodoCommand.CanExecute(null))
        {
            ViewModel.AddTodoCommand.Execute(null);
            // Focus returns to the field so several tasks can be typed in a row.
            if (sender is System.Windows.Controls.TextBox tb) tb.Focus();
        }
    }

    // ── Patienten-ComboBox ──────
    // Tastatur (nicht Nav-Tasten) startet Schnellsuche
    private void PatientComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox cb) return;

        // Navigations- und Funktionstasten ignorieren
        if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Enter || e.Key == Key.Escape)
            return;

        // Read once per key-up and captured by the filter, so the predicate uses the text as it
        // was at that moment.
        var searchText = cb.Text;
        // The default view is shared by every control bound to the same collection, so the filter
        // affects them too until it is cleared.
        var view = CollectionViewSource.GetDefaultView(cb.ItemsSource);
        if (view == null) return;

        view.Filter = o =>
        {
            // An empty box shows every entry; otherwise only PatientEntity items whose DisplayName
            // contains the text, ignoring case, remain.
            if (string.IsNullOrWhiteSpace(searchText)) return true;
            return o is PatientEntity p &&
                p.DisplayName.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        };

        // IsDropDownOpen direkt setzen, kein Dispatcher (damit Text nicht verloren geht)
        cb.IsDropDownOpen = true;
    }

    private void PatientComboBox_DropDownOpened(object? sender, System.EventArgs e)
    {
        // Filter zurücksetzen beim Öffnen
        if (sender is System.Windows.Controls.ComboBox cb)
        {
            var view = CollectionViewSource.GetDefaultView(cb.ItemsSource);
            // Opening the list shows all patients again.
            if (view != null) view.Filter = null;
        }
    }
}

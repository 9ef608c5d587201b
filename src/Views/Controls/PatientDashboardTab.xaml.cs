using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace PraxismanagerV2.Views.Controls;

using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

public partial class PatientDashboardTab : System.Windows.Controls.UserControl
{
    public PatientDashboardTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// TextBox here is the System.Windows.Controls alias, so these edit-box handlers act only on
    /// standard WPF text boxes.
    /// </summary>
    private void InlineTodoEditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox tb && tb.IsVisible)
        {
            // Auto-focus & select when edit mode becomes visible
            tb.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                tb.Focus();
                System.Windows.Input.Keyboard.Focus(tb);
                tb.SelectAll();
            }));
        }
    }

    /// <summary>
    /// Enter and Escape are marked handled even when the command refuses, so the key goes no
    /// further. Other keys pass through untouched.
    /// </summary>
    private void InlineTodoEditBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is TodoEntity todo)
        {
            if (this.DataContext is PatientsViewModel viewModel)
            {
                if (e.Key == Key.Enter)
                {
                    if (viewModel.SavePatientTodoEditCommand.CanExecute(todo))
                    {
                        viewModel.SavePatientTodoEditCommand.Execute(todo);
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    if (viewModel.CancelPatientTodoEditCommand.CanExecute(todo))
                    {
                        viewModel.CancelPatientTodoEditCommand.Execute(todo);
                    }
                    e.Handled = true;
                }
            }
        }
    }

    private void InlineTodoEditBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is TodoEntity todo)
        {
            // GEÄNDERTE DATEN SICHERN, ALS WÄRE ENTER GEDRÜCKT WORDEN:
            if (todo.IsEditing)
            {
                if (this.DataContext is PatientsViewModel viewModel)
                {
                    if (viewModel.SavePatientTodoEditCommand.CanExecute(todo))
                    {
                        viewModel.SavePatientTodoEditCommand.Execute(todo);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unlike the edit box, this handler takes the WPF-UI TextBox. The add command is called with a
    /// null parameter.
    /// </summary>
    private void NewPatientTodo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (this.DataContext is PatientsViewModel viewModel)
            {
                if (viewModel.AddPatientTodoCommand.CanExecute(null))
                {
                    viewModel.AddPatientTodoCommand.Execute(null);
                    
                    // Keep focus in the WPF-UI input field after adding
                    if (sender is Wpf.Ui.Controls.TextBox tb)
                    {
                        // Focus returns only if the add command actually ran.
                        tb.Focus();
                    }
                }
            }
        }
    }
}

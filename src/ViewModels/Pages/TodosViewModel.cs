/*
 * Backs a to-do page: loads all patients and all to-dos from the database service, then filters
 * and sorts the to-dos into observable collections for the view. A single form (text, due date,
 * patient, private flag) serves both creating and editing, and EditingTodoId decides which one
 * AddTodoAsync does. Commands that change data check the license first, save through the database
 * service, and then call LoadDataAsync to rebuild both lists from scratch. Changing either filter
 * toggle also triggers a reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class TodosViewModel : ObservableObject
{
    /// <summary>
    /// Reads the static session flag on every access and raises no change notification of its own,
    /// so LoadDataAsync raises one for it.
    /// </summary>
    public bool IsUltra => PraxismanagerV2.Core.AppSession.IsUltra;
    private readonly IDatabaseService _db;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// The toolkit turns each [ObservableProperty] field into a public property with change
    /// notification. The collections are cleared and refilled in place, never replaced.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TodoEntity> _todos = new();

    [ObservableProperty]
    private ObservableCollection<PatientEntity> _patients = new();

    [ObservableProperty]
    private string _newTodoText = string.Empty;

    /// <summary>
    /// The form's default due date is one week from today, and AddTodoAsync resets it to that after
    /// each save.
    /// </summary>
    [ObservableProperty]
    private DateTime _newTodoDueDate = DateTime.Today.AddDays(7);

    /// <summary>
    /// A non-empty value puts the form in edit mode for the to-do with that Id, so AddTodoAsync
    /// updates that to-do instead of creating one.
    /// </summary>
    [ObservableProperty]
    private string? _editingTodoId;

    [ObservableProperty]
    private PatientEntity? _selectedPatientForNewTodo;

    [ObservableProperty]
    private bool _isNewTodoPrivate;

    [ObservableProperty]
    private bool _hideCompletedTodos;

    [ObservableProperty]
    private bool _showOnlyPrivateTodos;

    public TodosViewModel(IDatabaseService db, INavigationService navigationService)
    {
        _db = db;
        _navigationService = navigationService;
        try
        {
            // Sets the backing field directly, so OnHideCompletedTodosChanged does not run during
            // construction. If the setting cannot be read, the value falls back to false.
            _hideCompletedTodos = PraxismanagerV2.Properties.Settings.Default.HideCompletedTodos;
        }
        catch
        {
            _hideCompletedTodos = false;
        }
    }

    /// <summary>
    /// A failed settings save is swallowed so the list still reloads. The reload is not awaited, so
    /// its exceptions are not observed here.
    /// </summary>
    partial void OnHideCompletedTodosChanged(bool value)
    {
        try
        {
            PraxismanagerV2.Properties.Settings.Default.HideCompletedTodos = value;
            PraxismanagerV2.Properties.Settings.Default.Save();
        }
        catch { }
        _ = LoadDataAsync();
    }

    partial void OnShowOnlyPrivateTodosChanged(bool value)
    {
        _ = LoadDataAsync();
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        OnPropertyChanged(nameof(IsUltra));
        var patientList = await _db.GetAllPatientsAsync();
        Patients.Clear();
        foreach (var p in patientList.OrderBy(x => x.DisplayName))
        {
            Patients.Add(p);
        }

        var todoList = await _db.GetAllTodosAsync();
        Todos.Clear();

        var filteredTodos = todoList.AsEnumerable();

        // Filter completed if setting is active
        if (HideCompletedTodos)
        {
            filteredTodos = filteredTodos.Where(t => !t.IsCompleted);
        }

        // Filter private only if toggled
        if (ShowOnlyPrivateTodos && IsUltra)
        {
            // The private-only filter applies only when IsUltra is true. Otherwise the toggle has
            // no effect on the list.
            filteredTodos = filteredTodos.Where(t => t.IsPrivate);
        }

        // False sorts before true, so open to-dos come first and each group is ordered by due
        // date. Example: completed (Mon), open (Fri), open (Wed) becomes open Wed, open Fri,
        // completed Mon.
        foreach (var todo in filteredTodos.OrderBy(x => x.IsCompleted).ThenBy(x => x.DueDate))
        {
            Todos.Add(todo);
        }
    }

    [RelayCommand]
    private async Task AddTodoAsync()
    {
        if (!PraxismanagerV2.Core.Models.AppLicenseManager.IsLicenseValid())
        {
            PraxismanagerV2.Views.Windows.AppDialog.Show("Deine Lizenz ist abgelaufen. Das System befindet sich im Lese-Modus.", "Lese-Modus", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Blank text does nothing and keeps the form as it is.
        if (string.IsNullOrWhiteSpace(NewTodoText)) return;

        if (!string.IsNullOrEmpty(EditingTodoId))
        {
            // Looks the to-do up by Id in a fresh full list. If no to-do has that Id, nothing is
            // saved, but edit mode still ends.
            var todo = (await _db.GetAllTodosAsync()).FirstOrDefault(t => t.Id == EditingTodoId);
            if (todo != null)
            {
                todo.TaskName = NewTodoText;
                todo.DueDate = NewTodoDueDate;
                todo.PatientId = SelectedPatientForNewTodo?.Id;
                todo.PatientName = SelectedPatientForNewTodo?.DisplayName;
                // Ownership changes only when IsUltra is true and a user is logged in. Otherwise
                // the existing OwnerUserId is kept.
                if (IsUltra && Core.AppSession.CurrentUser != null)
                {
                    todo.OwnerUserId = IsNewTodoPrivate ? Core.AppSession.CurrentUser.Id : string.Empty;
                }
                await _db.SaveTodoAsync(todo);
            }
            EditingTodoId = null;
        }
        else
        {
            // The new to-do gets the current user as owner only when IsUltra is true, the private
            // box is ticked and a user is logged in. In every other case the owner is an empty
            // string.
            var todo = new TodoEntity
            {
                TaskName = NewTodoText,
                DueDate = NewTodoDueDate,
                PatientId = SelectedPatientForNewTodo?.Id,
                PatientName = SelectedPatientForNewTodo?.DisplayName,
                OwnerUserId = (IsUltra && IsNewTodoPrivate && Core.AppSession.CurrentUser != null) ? Core.AppSession.CurrentUser.Id : string.Empty
            };
            await _db.SaveTodoAsync(todo);
        }
        
        // Runs after both the create and the edit path, resetting the form before the reload.
        NewTodoText = string.Empty;
        NewTodoDueDate = DateTime.Today.AddDays(7);
        SelectedPatientForNewTodo = null;
        IsNewTodoPrivate = false;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void EditTodo(TodoEntity todo)
    {
        // Only fills the form. Nothing is saved until AddTodoAsync runs.
        if (todo == null) return;
        NewTodoText = todo.TaskName;
        NewTodoDueDate = todo.DueDate;
        EditingTodoId = todo.Id;
        IsNewTodoPrivate = todo.IsPrivate;
        // Without a PatientId, the selection is cleared. An Id missing from Patients
        // sets the selection to null.
        if (!string.IsNullOrEmpty(todo.PatientId))
        {
            SelectedPatientForNewTodo = Patients.FirstOrDefault(p => p.Id == todo.PatientId);
        }
        else
        {
            SelectedPatientForNewTodo = null;
        }
    }

    [RelayCommand]
    private async Task ToggleTodoPrivateAsync(TodoEntity todo)
    {
        if (!PraxismanagerV2.Core.Models.AppLicenseManager.IsLicenseValid())
        {
            PraxismanagerV2.Views.Windows.AppDialog.Show("Deine Lizenz ist abgelaufen. Das System befindet sich im Lese-Modus.", "Lese-Modus", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (todo == null || !IsUltra || Core.AppSession.CurrentUser == null) return;
        // Flips privacy: a private to-do gets an empty owner, and any other to-do gets the current
        // user's Id.
        todo.OwnerUserId = todo.IsPrivate ? string.Empty : Core.AppSession.CurrentUser.Id;
        await _db.SaveTodoAsync(todo);
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ToggleTodoAsync(TodoEntity todo)
    {
        if (!PraxismanagerV2.Core.Models.AppLicenseManager.IsLicenseValid())
        {
            PraxismanagerV2.Views.Windows.AppDialog.Show("Deine Lizenz ist abgelaufen. Das System befindet sich im Lese-Modus.", "Lese-Modus", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (todo == null) return;
        // Saves the entity as it stands without changing any field, so a new IsCompleted value
        // must already be set on the object.
        await _db.SaveTodoAsync(todo);
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task DeleteTodoAsync(TodoEntity todo)
    {
        if (todo == null) return;
        await _db.DeleteTodoAsync(todo);
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NavigateToPatientFromTodoAsync(TodoEntity todo)
    {
        if (todo == null || string.IsNullOrWhiteSpace(todo.PatientId)) return;

        // Opens the patient in the shared PatientsViewModel before navigating, so the patients
        // page already holds that patient when it is shown.
        var patientsVm = App.Services.GetRequiredService<PatientsViewModel>();
        await patientsVm.OpenPatientDirectlyByIdAsync(todo.PatientId);
        
        _navigationService.Navigate(typeof(Views.Pages.PatientsPage));
    }
}

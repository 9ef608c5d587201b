/*
 * Observable form questions and their answer options for data binding. Each question gets a
 * GUID-based Id, starts as a free-text question and holds its choices as FormOptionItem objects in
 * an observable collection.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models;

public partial class FormQuestionModel : ObservableObject
{
    [ObservableProperty]
    private string _id = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _title = "Neue Frage";

    [ObservableProperty]
    private string _questionType = "Freitext";

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private bool _isCore = false;

    [ObservableProperty]
    private bool _isCustom = true;

    [ObservableProperty]
    private ObservableCollection<FormOptionItem> _optionsList = new();

    /// <summary>
    /// Runs after QuestionType changes. Switching to "Dropdown" or "Multiple Choice" (exact,
    /// case-sensitive match) with no options adds two placeholder options. An existing list, or any
    /// other type, leaves the options unchanged.
    /// </summary>
    partial void OnQuestionTypeChanged(string value)
    {
        if (value == "Dropdown" || value == "Multiple Choice")
        {
            if (OptionsList.Count == 0)
            {
                OptionsList.Add(new FormOptionItem { Value = "Option 1" });
                OptionsList.Add(new FormOptionItem { Value = "Option 2" });
            }
        }
    }
}

public partial class FormOptionItem : ObservableObject
{
    [ObservableProperty]
    private string _value = "";
}

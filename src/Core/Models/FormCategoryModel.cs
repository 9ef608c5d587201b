/*
 * Observable form category for data binding. Each new instance gets a 32-character hex Id from a
 * GUID, starts active, custom and collapsed, and holds its questions in an observable collection.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models;

public partial class FormCategoryModel : ObservableObject
{
    [ObservableProperty]
    private string _id = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _title = "Neue Kategorie";

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private bool _isCore = false;

    [ObservableProperty]
    private bool _isCustom = true;

    [ObservableProperty]
    private bool _isExpanded = false;

    [ObservableProperty]
    private ObservableCollection<FormQuestionModel> _questions = new();
}

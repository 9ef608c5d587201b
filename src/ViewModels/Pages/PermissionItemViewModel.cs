using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PermissionItemViewModel : ObservableObject
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? RequiresKey { get; init; }

    /// <summary>Wird von Unterrechten (RequiresKey != null) gesetzt, sobald ihr Vater-Recht ein-/ausgeknippst wird — deaktivierte Zeilen wirken abgedimmt.</summary>
    [ObservableProperty] private bool _isEnabled = true;

    public event System.Action? Changed;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// Changed fires only for IsChecked changes, including ones set in code. IsEnabled changes
    /// never raise it.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => Changed?.Invoke();
}

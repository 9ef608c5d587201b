using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// A named variant of the web anamnesis form (e.g. "Allgemein"): its intro texts, timeline switch
/// and categories. A request link can be sent with one of the enabled profiles.
/// </summary>
public partial class AnamneseFormProfileModel : ObservableObject
{
    [ObservableProperty]
    private string _profileKey = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>The profile a new request link starts with.</summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _introTitle = string.Empty;

    [ObservableProperty]
    private string _introDescription = string.Empty;

    [ObservableProperty]
    private bool _showTimeline = true;

    [ObservableProperty]
    private ObservableCollection<FormCategoryModel> _categories = new();

    public override string ToString() => DisplayName;
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// The online anamnesis form as the add-on page edits and publishes it: design, texts, settings,
/// categories and the form profiles.
/// </summary>
public partial class FormConfigModel : ObservableObject
{
    [ObservableProperty]
    private int _version = 1;

    [ObservableProperty]
    private FormDesignModel _design = new();

    [ObservableProperty]
    private FormTextsModel _texts = new();

    [ObservableProperty]
    private FormSettingsModel _settings = new();

    [ObservableProperty]
    private ObservableCollection<FormCategoryModel> _categories = new();

    [ObservableProperty]
    private ObservableCollection<AnamneseFormProfileModel> _formProfiles = new();
}

/// <summary>Accent colour and logo (URL or data URI) of the online form.</summary>
public partial class FormDesignModel : ObservableObject
{
    [ObservableProperty]
    private string _color = "#3A5A40";

    [ObservableProperty]
    private string _logoUrl = string.Empty;
}

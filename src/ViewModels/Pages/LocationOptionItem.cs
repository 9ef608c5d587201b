using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>
/// One location pill of the calendar's location filter bar; FilterKey is "LOC:" plus the id.
/// </summary>
public partial class LocationOptionItem : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public bool IsMobile { get; set; }
    public string FilterKey { get; set; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;
}

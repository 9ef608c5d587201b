/*
 * Bindable option and row types for a profile edit dialog. The toolkit's source generator turns
 * each observable field into a public property that raises change notifications, while init-only
 * properties stay fixed after construction. Each work-hour row holds an on-site schedule and an
 * online schedule, each with an optional second time block, kept as strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.ViewModels.Windows;

public partial class ProfileColorOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string Name { get; init; } = string.Empty;
    public string Hex { get; init; } = "#0277BD";
}

public class ProfileOption
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
}

public partial class PresenceOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Color { get; init; } = "#22C55E";
    public string Hint { get; init; } = string.Empty;
}

public partial class WorkHourRow : ObservableObject
{
    public int DayOfWeek { get; init; }
    public string DayName { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private string _startTime = "08:00";

    [ObservableProperty]
    private string _endTime = "12:00";

    [ObservableProperty]
    private bool _hasSecondBlock;

    [ObservableProperty]
    private string _startTime2 = "13:00";

    [ObservableProperty]
    private string _endTime2 = "18:00";

    /// <summary>
    /// Besides its own notification, a change here also raises one for ShowOnlineRow, since that
    /// value reads this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOnlineRow))]
    private bool _onlineActive;

    [ObservableProperty]
    private string _onlineStartTime = "08:00";

    [ObservableProperty]
    private string _onlineEndTime = "12:00";

    [ObservableProperty]
    private bool _onlineHasSecondBlock;

    [ObservableProperty]
    private string _onlineStartTime2 = "13:00";

    [ObservableProperty]
    private string _onlineEndTime2 = "18:00";

    /// <summary>
    /// Computed on every read, not stored: true only when both the day and its online hours are
    /// active.
    /// </summary>
    public bool ShowOnlineRow => IsActive && OnlineActive;

    /// <summary>
    /// Generated hook run after IsActive changes; IsActive also feeds ShowOnlineRow, so bindings
    /// are told to re-read it.
    /// </summary>
    partial void OnIsActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowOnlineRow));
    }
}

public partial class ProfileServiceOption : ObservableObject
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Empty string by default, until a calendar id is assigned.
    /// </summary>
    [ObservableProperty]
    private string _targetGoogleCalendarId = string.Empty;
}

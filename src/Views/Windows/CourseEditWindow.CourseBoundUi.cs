/*
 * Holds the bindable data for a course edit window: a display label for an attached PDF, the look
 * of one day cell in a month calendar, and editable rows for additional session dates. The row
 * type raises property change notifications; the other two types are fixed once created.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows;

public sealed record CoursePdfDisplayItem(PdfAttachment Attachment)
{
    /// <summary>
    /// Integer division rounds down, and Math.Max lifts small files to 1 KB, so 500 bytes shows as
    /// "1 KB" and 2560 bytes as "2 KB".
    /// </summary>
    public string DisplayLabel => $"{Attachment.Name} ({Math.Max(1, Attachment.SizeBytes / 1024)} KB)";
}

/// <summary>
/// Every visual property is set at creation through init; brushes left unset stay transparent and
/// the text stays black.
/// </summary>
public sealed class CourseCalendarDayVm
{
    public DateTime Date { get; init; }
    public int DayNumber => Date.Day;
    public bool IsCurrentMonth { get; init; }
    public bool IsPrimaryDate { get; init; }
    public bool IsSelectedAdditional { get; init; }
    public System.Windows.Media.Brush BgBrush { get; init; } = System.Windows.Media.Brushes.Transparent;
    public System.Windows.Media.Brush BorderBrush { get; init; } = System.Windows.Media.Brushes.Transparent;
    public System.Windows.Media.Brush FgBrush { get; init; } = System.Windows.Media.Brushes.Black;
    public bool ShowDot { get; init; }
    public System.Windows.Media.Brush DotBrush { get; init; } = System.Windows.Media.Brushes.Transparent;
    public System.Windows.FontWeight FontWeight { get; init; } = System.Windows.FontWeights.Normal;
    public string ToolTipText { get; init; } = string.Empty;
}

/// <summary>
/// Zeitfelder als <see cref="string"/> im <c>HH:mm</c>-Format.
/// </summary>
public sealed class CourseAdditionalSessionRowVm : ObservableObject
{
    public DateTime Date { get; init; }
    public string DateIso { get; init; } = string.Empty;

    private int _number;
    public int Number
    {
        get => _number;
        set
        {
            // SetProperty returns true only when the value changed, so the derived NumberLabel is
            // announced only then, for example "3." after setting 3.
            if (SetProperty(ref _number, value))
                OnPropertyChanged(nameof(NumberLabel));
        }
    }

    public string NumberLabel => $"{_number}.";

    /// <summary>
    /// German culture gives a German weekday abbreviation before the dd.MM.yyyy date.
    /// </summary>
    public string DateDisplay => Date.ToString("ddd, dd.MM.yyyy", DeCulture);

    private static readonly System.Globalization.CultureInfo DeCulture =
        new("de-DE");

    /// <summary>
    /// The start and end times are free strings with defaults of 14:00 and 15:00; nothing here
    /// checks their format.
    /// </summary>
    private string _startTime = "14:00";
    public string StartTime
    {
        get => _startTime;
        set => SetProperty(ref _startTime, value);
    }

    private string _endTime = "15:00";
    public string EndTime
    {
        get => _endTime;
        set => SetProperty(ref _endTime, value);
    }

    /// <summary>
    /// Unlike the times, this raises no change notification when set.
    /// </summary>
    public string LinkedAppointmentId { get; set; } = string.Empty;
}

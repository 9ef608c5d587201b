using System;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using Wpf.Ui.Controls;
using System.Windows;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    // Lab import PDF optimal-range setting
    [ObservableProperty] private bool _labIncludeOptimalRangeInPdf;
    [ObservableProperty] private bool _labHideOptimalValues;
    // Neue Messung anlegen
    [ObservableProperty] private DateTime? _newLabMeasurementDate = DateTime.Today;
    [ObservableProperty] private string _newLabMeasurementLabel = "";
    [ObservableProperty] private string _newLabCategory = "";
    [ObservableProperty] private string _newLabParameterName = "";
    [ObservableProperty] private string _newLabUnit = "";
    /// <summary>
    /// Range bounds are kept as strings so the entry fields can hold empty or partly typed text.
    /// They start empty, not null.
    /// </summary>
    [ObservableProperty] private string _newLabNormMin = "";
    [ObservableProperty] private string _newLabNormMax = "";
    [ObservableProperty] private string _newLabOptMin = "";
    [ObservableProperty] private string _newLabOptMax = "";
    /// <summary>
    /// Starting as empty collections keeps them non-null. Replacing a whole collection raises
    /// PropertyChanged, while adding or removing items raises only CollectionChanged.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TimelineEventModel> _patientTimelineEvents = [];
    [ObservableProperty] private ObservableCollection<TimelineEventModel> _filteredTimelineEvents = [];
    [ObservableProperty] private ObservableCollection<TimelineColumnModel> _timelineColumns = [];
    [ObservableProperty] private ObservableCollection<TimelinePhaseModel> _patientTimelinePhases = [];
    [ObservableProperty] private string _newTimelineEvent = "";
    [ObservableProperty] private string _newTimelineAge = "";
    [ObservableProperty] private string _newTimelineEndAge = "";
    [ObservableProperty] private string _newTimelineYear = "";
    [ObservableProperty] private string _newTimelineEndYear = "";
    [ObservableProperty] private bool _newTimelineMarked;
    [ObservableProperty] private bool _newTimelineIsOnset;
    [ObservableProperty] private string _newTimelineComment = "";
    /// <summary>
    /// Changing the id also raises PropertyChanged for IsEditingTimelineEvent, so bindings on that
    /// property refresh along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingTimelineEvent))]
    private string? _editingTimelineId;

    // Phase-Editor
    [ObservableProperty] private bool _isPhaseCreatorOpen;
    [ObservableProperty] private string _newPhaseName = "";
    [ObservableProperty] private string _newPhaseFromAge = "";
    [ObservableProperty] private string _newPhaseToAge = "";
    /// <summary>
    /// Starts at -1, the index WPF selectors use for no selected item.
    /// </summary>
    [ObservableProperty] private int _selectedPhaseColorIndex = -1;
    [ObservableProperty] private string _timelineSearchText = "";
    [ObservableProperty] private bool _timelineOnlyMarked;
    [ObservableProperty] private bool _hasTimelineClusters;
}

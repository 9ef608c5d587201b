/*
 * Holds editing and display state for the patient timeline, phase editor and lab view as private
 * fields; the CommunityToolkit generator turns each into a public property that raises change
 * notifications.
 */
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
    [ObservableProperty] private bool _labHideOptimalValues;
    [ObservableProperty] private bool _newTimelineMarked;
    [ObservableProperty] private bool _newTimelineIsOnset;
    /// <summary>
    /// Changing this id also raises a change notification for IsEditingTimelineEvent, so bindings
    /// to it refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingTimelineEvent))]
    private string? _editingTimelineId;

    // Phase-Editor
    [ObservableProperty] private bool _isPhaseCreatorOpen;
    /// <summary>
    /// Starts at -1, which is below every zero-based index.
    /// </summary>
    [ObservableProperty] private int _selectedPhaseColorIndex = -1;
    [ObservableProperty] private bool _timelineOnlyMarked;
    [ObservableProperty] private bool _hasTimelineClusters;
}

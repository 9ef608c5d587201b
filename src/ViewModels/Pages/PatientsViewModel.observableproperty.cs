/*
 * Holds bindable state for the patients page: the CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property whose setter raises PropertyChanged, so views
 * update when it changes.
 */
#pragma warning disable MVVMTK0010

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// Setting this flag also raises PropertyChanged for IsNotEditingDashboardComplaints, so
    /// bindings on that inverse-named property refresh too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotEditingDashboardComplaints))]
    private bool _isEditingDashboardComplaints;

    [ObservableProperty]
    private bool _isNoteDictating;

    [ObservableProperty]
    private bool _isNoteTranscribing;

    [ObservableProperty]
    private PatientNoteEntity? _selectedDoku;

    [ObservableProperty]
    private bool _isDokuHistoryVisible;

    [ObservableProperty]
    private bool _isFullscreenImageVisible;

    [ObservableProperty]
    private bool _hasMultipleFullscreenImages;

    [ObservableProperty]
    private string? _editingNoteId;

    [ObservableProperty]
    private int _patientHomeworkCount;

    [ObservableProperty]
    private DocumentTemplateItem? _selectedTemplate;

    /// <summary>
    /// The generated setter does no range check on this index. It stores any int and notifies only
    /// when the new value differs from the old.
    /// </summary>
    [ObservableProperty]
    private int _documentSortIndex;

    [ObservableProperty]
    private bool _isRenameOverlayVisible;

    [ObservableProperty]
    private bool _isColorCategoriesOverlayVisible;
}

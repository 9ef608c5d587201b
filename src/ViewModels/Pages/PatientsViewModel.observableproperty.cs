#pragma warning disable MVVMTK0010

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// Changing this field also raises PropertyChanged for IsNotEditingDashboardComplaints, so
    /// bindings to that derived property refresh together with this one. Any other property
    /// computed from this field needs its own NotifyPropertyChangedFor entry here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotEditingDashboardComplaints))]
    private bool _isEditingDashboardComplaints;

    /// <summary>
    /// Text fields start empty rather than null, so bound text boxes never receive null.
    /// </summary>
    [ObservableProperty]
    private string _editDashboardMainComplaint = string.Empty;

    [ObservableProperty]
    private string _editDashboardSecondaryComplaint = string.Empty;

    [ObservableProperty]
    private bool _isNoteDictating;

    [ObservableProperty]
    private bool _isNoteTranscribing;

    [ObservableProperty]
    private string _noteTranscriptionMessage = string.Empty;

    /// <summary>
    /// Collections start as empty instances rather than null, so bindings have a list from the
    /// first load. Replacing the whole collection notifies through this property; adding or
    /// removing items notifies through ObservableCollection itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientDokus = new();

    [ObservableProperty]
    private PatientNoteEntity? _selectedDoku;

    [ObservableProperty]
    private string _selectedDokuText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _selectedDokuImages = new();

    [ObservableProperty]
    private ObservableCollection<DokuNachtragItem> _selectedDokuNachtraege = new();

    [ObservableProperty]
    private bool _isDokuHistoryVisible;

    [ObservableProperty]
    private ObservableCollection<DokuHistoryItem> _dokuHistoryItems = new();

    [ObservableProperty]
    private string _fullscreenImageUrl = string.Empty;

    [ObservableProperty]
    private bool _isFullscreenImageVisible;

    [ObservableProperty]
    private bool _hasMultipleFullscreenImages;

    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientNotes = new();

    [ObservableProperty]
    private string _newNoteText = string.Empty;

    [ObservableProperty]
    private string? _editingNoteId;

    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientHomework = new();

    [ObservableProperty]
    private int _patientHomeworkCount;

    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientDocuments = new();

    [ObservableProperty]
    private ObservableCollection<DocumentTemplateItem> _availableTemplates = new();

    [ObservableProperty]
    private DocumentTemplateItem? _selectedTemplate;

    [ObservableProperty]
    private int _documentSortIndex;
    [ObservableProperty]
    private string _documentSearchText = string.Empty;

    [ObservableProperty]
    private bool _isRenameOverlayVisible;

    [ObservableProperty]
    private string _documentRenameText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<DocumentColorFilterChip> _documentColorFilterChips = new();

    /// <summary>
    /// The filter starts at DocumentColorCatalog.AllFilter rather than an empty string.
    /// </summary>
    [ObservableProperty]
    private string _selectedDocumentColorFilter = DocumentColorCatalog.AllFilter;

    [ObservableProperty]
    private bool _isColorCategoriesOverlayVisible;

    [ObservableProperty]
    private ObservableCollection<DocumentColorCategoryEditItem> _editableColorCategories = new();
}

#pragma warning disable MVVMTK0034
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// Assigning a new collection raises PropertyChanged; adding to the existing one only raises
    /// CollectionChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PatientInvoiceDisplayModel> _patientInvoices = new();

    [ObservableProperty]
    private ObservableCollection<InvoiceEntity> _heldInvoices = new();

    /// <summary>
    /// Plain field, not derived from PatientInvoices; code that fills or clears that collection has
    /// to set this count as well.
    /// </summary>
    [ObservableProperty]
    private int _patientInvoicesCount;

    [ObservableProperty]
    private int _heldInvoicesCount;

    [ObservableProperty]
    private bool _hasHeldInvoices;

    [ObservableProperty]
    private string _heldInvoicesBadgeText = "Aufbewahrt";

    [ObservableProperty]
    private ObservableCollection<PassCardModel> _patientPassCards = new();

    [ObservableProperty]
    private PassCardModel? _primaryPassCard;

    /// <summary>
    /// Set independently of PrimaryPassCard and PatientPassCards; nothing here keeps them
    /// consistent.
    /// </summary>
    [ObservableProperty]
    private bool _hasActivePassCard;

    [ObservableProperty]
    private string _activePassCardBadgeText = "Kein aktiver Pass";

    [ObservableProperty]
    private ObservableCollection<PatientMedicationEntity> _patientMedications = new();

    /// <summary>
    /// Setting this also raises PropertyChanged for HasSelectedPatientMedication, so controls bound
    /// to it refresh together with the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPatientMedication))]
    private PatientMedicationEntity? _selectedPatientMedication;

    [ObservableProperty]
    private ObservableCollection<RezeptItem> _medikamentenBibliothek = new();

    /// <summary>
    /// A separate instance from MedikamentenBibliothek, so it stays empty until filled.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RezeptItem> _filteredMedikamentenBibliothek = new();

    // Tab-Index der Bibliothek: 0 = Medikamente, 1 = Mischungen
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBibMedikamenteTab), nameof(IsBibMischungenTab))]
    private int _selectedBibliothekTabIndex;

    // Edit-Modus: true wenn eine Bibliotheksposition zum Bearbeiten geöffnet ist
    [ObservableProperty]
    private bool _isBibliothekEditMode;

    // Das Medikament bzw. die Mischung die gerade bearbeitet wird
    [ObservableProperty]
    private RezeptItem? _editingBibliothekItem;

    // Edit-Felder für Medikamente
    [ObservableProperty] private string _editBibPraeparat    = string.Empty;
    [ObservableProperty] private string _editBibPzn          = string.Empty;
    [ObservableProperty] private string _editBibDosierung    = string.Empty;
    [ObservableProperty] private string _editBibMenge        = string.Empty;

    // Edit-Felder für Stammgemischte
    [ObservableProperty] private string _editBibDarreichungsform  = string.Empty;
    [ObservableProperty] private string _editBibZusammensetzung   = string.Empty;

    // E-Mail-Historie des Patienten
    [ObservableProperty]
    private ObservableCollection<EmailHistoryModel> _patientEmails = new();

    /// <summary>
    /// Toggling this also notifies IsLaborLocked, keeping both bindings in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLaborLocked))]
    private bool _isLaborUnlocked;

    [ObservableProperty]
    private LabTemplatePreset? _selectedLabPreset;

    [ObservableProperty]
    private string _selectedLabCategoryTab = "oral";

    [ObservableProperty]
    private ObservableCollection<LabMeasurementColumn> _labColumns = new();

    [ObservableProperty]
    private ObservableCollection<LabParameterRow> _labRows = new();

    [ObservableProperty]
    private string _labTherapistNotes = string.Empty;

    [ObservableProperty]
    private bool _labIncludeNotesInPdf;
}

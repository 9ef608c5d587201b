/*
 * Holds invoice counts, held-invoice and pass-card badge state, the selected medication, library
 * tab and edit state, and a labor unlock flag for the patients page. Each field marked
 * ObservableProperty gets a generated public property that raises change notifications. Some of
 * them also raise notifications for the other properties they name.
 */
#pragma warning disable MVVMTK0034
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{

    [ObservableProperty]
    private int _patientInvoicesCount;

    [ObservableProperty]
    private int _heldInvoicesCount;

    [ObservableProperty]
    private bool _hasHeldInvoices;

    /// <summary>
    /// Starts with this text until code sets another.
    /// </summary>
    [ObservableProperty]
    private string _heldInvoicesBadgeText = "Aufbewahrt";

    [ObservableProperty]
    private PassCardModel? _primaryPassCard;

    [ObservableProperty]
    private bool _hasActivePassCard;

    [ObservableProperty]
    private string _activePassCardBadgeText = "Kein aktiver Pass";

    /// <summary>
    /// A new selection also notifies HasSelectedPatientMedication, so bindings to it refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPatientMedication))]
    private PatientMedicationEntity? _selectedPatientMedication;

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

    /// <summary>
    /// Changing this also raises a notification for IsLaborLocked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLaborLocked))]
    private bool _isLaborUnlocked;
}

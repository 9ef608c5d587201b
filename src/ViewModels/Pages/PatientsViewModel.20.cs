using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    #region Begleiter Med-Pass

    // ── Backing fields ──────────────────────────────────────────────────────

    [ObservableProperty]
    private string _begleiterComplianceText;

    [ObservableProperty]
    private string _begleiterTodayStatusText;

    [ObservableProperty]
    private string _begleiterLastSyncText;

    /// <summary>
    /// HasBegleiterBadge is notified with the count, because bindings to it would otherwise not
    /// refresh when only the count changes. The generated setter raises nothing when the new value
    /// equals the old one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBegleiterBadge))]
    private int _begleiterBadgeCount;

    [ObservableProperty]
    private CompanionSessionInfo? _selectedBegleiterHistoryPlan;

    [ObservableProperty]
    private string _selectedBegleiterExpiryOption;

    [ObservableProperty]
    private string _newBegleiterMedTimeSlot;

    [ObservableProperty]
    private string _newBegleiterMedTitle;

    [ObservableProperty]
    private string _newBegleiterMedDose;

    [ObservableProperty]
    private string _newBegleiterMedHint;

    [ObservableProperty]
    private string _newBegleiterCategoryText;

    [ObservableProperty]
    private string? _selectedBegleiterCategoryPreset;

    /// <summary>
    /// Each expand flag notifies its own toggle-text property, so the button label follows the
    /// expanded state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BegleiterMedicationsToggleText))]
    private bool _isBegleiterMedicationsExpanded;

    /// <summary>
    /// Expanding this section also notifies IsBegleiterAdherenceTableVisible, so the table's
    /// visibility follows the flag along with the toggle text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BegleiterAdherenceToggleText))]
    [NotifyPropertyChangedFor(nameof(IsBegleiterAdherenceTableVisible))]
    private bool _isBegleiterAdherenceExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BegleiterCategoriesToggleText))]
    private bool _isBegleiterCategoriesExpanded;

    // ── Behandlung / Dashboard ──────────────────────────────────────────────

    [ObservableProperty]
    private bool _hasOpenTreatmentDraft;

    [ObservableProperty]
    private string _openTreatmentButtonText;

    [ObservableProperty]
    private ObservableCollection<ContractRequestInfo> _patientContractRequests;

    [ObservableProperty]
    private bool _isContractLinkAvailable;

    [ObservableProperty]
    private bool _isAddonUnlocked;

    [ObservableProperty]
    private bool _isGlobalDu;

    [ObservableProperty]
    private bool _isPatientListVisible;

    [ObservableProperty]
    private ObservableCollection<TodoEntity> _patientTodos;

    [ObservableProperty]
    private string _newPatientTodoText;

    [ObservableProperty]
    private bool _isNewPatientTodoPrivate;

    [ObservableProperty]
    private bool _hasOpenTreatment;

    [ObservableProperty]
    private string _openTreatmentTooltip;

    /// <summary>
    /// Each of the three clinical fields also notifies HasAnyDashboardClinicalInfo and
    /// IsDashboardClinicalEmpty, so those shared properties refresh whichever field changes.
    /// Another clinical field would need the same two attributes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDashboardMainComplaint))]
    [NotifyPropertyChangedFor(nameof(HasAnyDashboardClinicalInfo))]
    [NotifyPropertyChangedFor(nameof(IsDashboardClinicalEmpty))]
    private string _dashboardMainComplaint;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDashboardSecondaryComplaint))]
    [NotifyPropertyChangedFor(nameof(HasAnyDashboardClinicalInfo))]
    [NotifyPropertyChangedFor(nameof(IsDashboardClinicalEmpty))]
    private string _dashboardSecondaryComplaint;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDashboardLatestDiagnosis))]
    [NotifyPropertyChangedFor(nameof(HasAnyDashboardClinicalInfo))]
    [NotifyPropertyChangedFor(nameof(IsDashboardClinicalEmpty))]
    private string _dashboardLatestDiagnosis;

    #endregion
}

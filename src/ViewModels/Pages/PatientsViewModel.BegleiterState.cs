/*
 * Holds bindable state for the patients page in private fields, from which the CommunityToolkit
 * source generator builds public properties that raise PropertyChanged when their value changes.
 */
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

    /// <summary>
    /// Any change to this count also raises PropertyChanged for HasBegleiterBadge, so bindings to
    /// that derived value refresh without needing a setter of their own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBegleiterBadge))]
    private int _begleiterBadgeCount;

    [ObservableProperty]
    private CompanionSessionInfo? _selectedBegleiterHistoryPlan;

    [ObservableProperty]
    private string? _selectedBegleiterCategoryPreset;

    /// <summary>
    /// Toggling this also notifies BegleiterMedicationsToggleText, so text bound to it follows the
    /// expanded state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BegleiterMedicationsToggleText))]
    private bool _isBegleiterMedicationsExpanded;

    /// <summary>
    /// Same pairing as above, here with BegleiterCategoriesToggleText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BegleiterCategoriesToggleText))]
    private bool _isBegleiterCategoriesExpanded;

    // ── Behandlung / Dashboard ──────────────────────────────────────────────

    [ObservableProperty]
    private bool _hasOpenTreatmentDraft;

    [ObservableProperty]
    private bool _isContractLinkAvailable;

    [ObservableProperty]
    private bool _isAddonUnlocked;

    [ObservableProperty]
    private bool _isGlobalDu;

    [ObservableProperty]
    private bool _isNewPatientTodoPrivate;

    [ObservableProperty]
    private bool _hasOpenTreatment;

    #endregion
}

/*
 * Plain data holders for the invoice page: payment-method entries, complaint shortcut chips,
 * appointments with a bindable selection flag, and plausibility warnings styled as WPF UI info
 * bars.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages;

public class PaymentMethodItem {
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}

public class InvoiceQuickComplaintChip {
    public string DisplayText { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
}

public partial class SelectableAppointment : ObservableObject
{
    /// <summary>
    /// Generates an observable IsSelected property so bound checkboxes update; the wrapped
    /// appointment raises no change notifications.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public AppointmentEntity Appointment { get; set; } = new AppointmentEntity();
}

public class PlausibilityWarning
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Unless set, a warning shows as a warning-styled bar with a warning icon.
    /// </summary>
    public InfoBarSeverity Appearance { get; set; } = InfoBarSeverity.Warning;
    public SymbolRegular Icon { get; set; } = SymbolRegular.Warning24;
}

using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PraxismanagerV2.ViewModels;

/// <summary>
/// Benachrichtigungsziel einer Glocken-Eintragung: löst im Leitstand den passenden
/// Tab / das passende Fenster aus. Der Kontext wird im Leitstand verdrahtet.
/// </summary>
public enum NotificationTarget
{
    /// <summary>
    /// None comes first and is the default for an entry whose target was never set.
    /// </summary>
    None,
    Chat,
    Mahnung,
    AccountingInvoices,
    AccountingExpenses,
    Appointments,
    Patients,
    Anamnese,
    Begleiter,
    CatalogShare
}

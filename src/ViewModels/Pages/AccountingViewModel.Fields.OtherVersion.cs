/*
 * Holds the bindable state of the accounting view model: the selected cashbook entry, computed
 * totals and tax figures, the new-expense form inputs, option lists for its choices, and the
 * recurring-expense editor. Each [ObservableProperty] field gets a generated public property that
 * raises change notifications. Bound views only update when values are assigned through those
 * properties, since writing the backing fields directly raises nothing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AccountingViewModel : ObservableObject
{
    /// <summary>
    /// Null means no cashbook entry is selected.
    /// </summary>
    [ObservableProperty]
    private ExpenseDisplayModel? _selectedCashbookEntry;

    [ObservableProperty]
    private decimal _totalExpenses;

    [ObservableProperty]
    private decimal _totalProfit;

    [ObservableProperty]
    private decimal _estimatedTaxReserve;

    [ObservableProperty]
    private decimal _netAvailableAfterTax;

    [ObservableProperty]
    private string _kleinunternehmerInfoText;

    [ObservableProperty]
    private double _kleinunternehmerProgressPercent;

    /// <summary>
    /// Assigning a new collection notifies through the generated property, while adding or removing
    /// items notifies through the collection itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<StammdatenProfil> _availableProfiles;

    /// <summary>
    /// Null means no profile is chosen for the expense.
    /// </summary>
    [ObservableProperty]
    private StammdatenProfil? _selectedExpenseProfile;

    [ObservableProperty]
    private bool _showProfileSelector;

    [ObservableProperty]
    private DateTime _newExpenseDate;

    [ObservableProperty]
    private string _newExpenseReceipt;

    [ObservableProperty]
    private string _newExpenseDescription;

    /// <summary>
    /// Held as a string, so it carries the amount exactly as entered rather than a parsed decimal.
    /// </summary>
    [ObservableProperty]
    private string _newExpenseAmount;

    [ObservableProperty]
    private string _selectedExpenseCategory;

    [ObservableProperty]
    private ObservableCollection<string> _businessShareOptions;

    [ObservableProperty]
    private string _selectedBusinessShare;

    [ObservableProperty]
    private string _newExpenseAttachmentName;

    [ObservableProperty]
    private ObservableCollection<string> _taxTreatmentOptions;

    [ObservableProperty]
    private string _selectedTaxTreatment;

    [ObservableProperty]
    private ObservableCollection<string> _reverseChargeRateOptions;

    [ObservableProperty]
    private string _selectedReverseChargeRate;

    [ObservableProperty]
    private ObservableCollection<string> _expenseCategories;

    [ObservableProperty]
    private bool _isEditingExpense;

    [ObservableProperty]
    private bool _isRecurringExpense;

    [ObservableProperty]
    private string _selectedRecurringInterval;

    [ObservableProperty]
    private ObservableCollection<string> _recurringIntervals;

    /// <summary>
    /// Same notification split as the profile list: replacing the collection and changing its items
    /// notify separately.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RecurringExpenseDisplayModel> _recurringExpenses;

    [ObservableProperty]
    private bool _isEditingRecurring;

    [ObservableProperty]
    private string _editRecurringCategory;

    [ObservableProperty]
    private string _editRecurringDescription;

    [ObservableProperty]
    private string _editRecurringInterval;

    [ObservableProperty]
    private DateTime _editRecurringNextDate;
}

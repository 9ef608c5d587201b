namespace PraxismanagerV2.Services;

public enum BankMatchConfidence
{
    AutoMatch,
    NeedsConfirmation,
    Unmatched,
    AlreadyProcessed
}

/// <summary>
/// PayInvoice comes first and so is the default value, not None.
/// </summary>
public enum BankReconciliationAction
{
    PayInvoice,
    BookExpense,
    BookIncome,
    BookExpenseRefund,
    Ignore,
    None
}

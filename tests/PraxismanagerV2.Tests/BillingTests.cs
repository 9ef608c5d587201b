using System.Globalization;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Accounting: the cashbook list shows each entry as income or expense with its sign and colour,
// and marks § 13b reverse-charge expenses with the self-assessed tax.
public class BillingTests
{
    [Fact]
    public void CashbookEntry_SignColourAndReverseChargeBadge()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var expense = new ExpenseDisplayModel { Entry = new CashbookEntryEntity { BetragAusgang = 12.5m } };
            Assert.Equal("- 12.50 €", expense.DisplayAmount);
            Assert.False(expense.IsPositiveAmount);
            Assert.Equal("#B85C5C", expense.DisplayAmountColor);

            // A negative expense is a credit; income wins over any expense amount.
            var credit = new ExpenseDisplayModel { Entry = new CashbookEntryEntity { BetragAusgang = -12.5m } };
            Assert.Equal("+ 12.50 €", credit.DisplayAmount);
            Assert.True(credit.IsPositiveAmount);
            var income = new ExpenseDisplayModel { Entry = new CashbookEntryEntity { BetragEingang = 100m, BetragAusgang = 5m } };
            Assert.Equal("+ 100.00 €", income.DisplayAmount);
            Assert.Equal("0,00 €", new ExpenseDisplayModel { Entry = new CashbookEntryEntity() }.DisplayAmount);

            var rc = new ExpenseDisplayModel { Entry = new CashbookEntryEntity { TaxTreatment = "reversechargeeu", ReverseChargeTaxAmount = 19m } };
            Assert.True(rc.HasReverseChargeBadge);
            Assert.Equal("§ 13b EU · +19.00 € USt", rc.ReverseChargeBadgeText);
            var other = new ExpenseDisplayModel { Entry = new CashbookEntryEntity { TaxTreatment = "ReverseChargeOther" } };
            Assert.Equal("§ 13b Drittland", other.ReverseChargeBadgeText);
            Assert.Equal(string.Empty, new ExpenseDisplayModel { Entry = new CashbookEntryEntity { TaxTreatment = "Standard" } }.ReverseChargeBadgeText);
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }
}

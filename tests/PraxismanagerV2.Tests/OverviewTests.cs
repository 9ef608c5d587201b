using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Statistics export: the DATEV rows book an invoice on the 7 % or the 19 % revenue account.
public class OverviewTests
{
    [Fact]
    public void DatevRevenueAccount_ReducedRateByTaxNoteOrByTheAmounts()
    {
        var plain = new InvoiceEntity { SummeNetto = 100m, SummeMwSt = 19m };
        Assert.False(StatisticsViewModel.IsReducedVatRate(plain, ""));
        Assert.True(StatisticsViewModel.IsReducedVatRate(plain, "Ermäßigter Satz 7 %"));
        Assert.True(StatisticsViewModel.IsReducedVatRate(new InvoiceEntity { SummeNetto = 100m, SummeMwSt = 7m }, ""));
        // A credit note carries negative sums and still books on the 7 % account.
        Assert.True(StatisticsViewModel.IsReducedVatRate(new InvoiceEntity { SummeNetto = -50m, SummeMwSt = -3.5m }, ""));
        Assert.False(StatisticsViewModel.IsReducedVatRate(new InvoiceEntity(), ""));
    }
}

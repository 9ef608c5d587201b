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

    // Writing an invoice: each line is rounded to cents, header rows are not priced, the discount
    // comes off the net, and VAT applies only in a taxable mode (7 % for the reduced rate).
    [Fact]
    public void InvoiceTotals_LineRoundingDiscountAndVatByTaxMode()
    {
        var vm = new InvoicesViewModel(null!, null!, null!, null!);
        vm.CurrentInvoiceItems.Add(new InvoiceItemEntity { Ziffer = "TERMIN", LeistungText = "Termin", Menge = 1, Einzelpreis = 50m, Faktor = 1m });
        vm.CurrentInvoiceItems.Add(new InvoiceItemEntity { Ziffer = "1", Menge = 1, Einzelpreis = 10.05m, Faktor = 2.3m });
        vm.CurrentInvoiceItems.Add(new InvoiceItemEntity { Ziffer = "2", Menge = 2, Einzelpreis = 20m, Faktor = 0m });
        Assert.Equal(63.12m, vm.TotalNetto);
        Assert.Equal(0m, vm.TotalVat);

        vm.IsRabattProzent = true;
        vm.RabattEingabe = "10";
        Assert.Equal(56.81m, vm.TotalNetto);

        vm.SelectedInvoice.UmsatzsteuerBefreiung = "Keine Befreiung";
        vm.ApplyVat = true;
        Assert.Equal(10.79m, vm.TotalVat);
        Assert.Equal(67.60m, vm.TotalBrutto);

        // Turning VAT off switches the invoice to the small-business exemption.
        vm.ApplyVat = false;
        Assert.Equal("Kleinunternehmer (§ 19 UStG)", vm.SelectedInvoice.UmsatzsteuerBefreiung);
        Assert.Equal(0m, vm.TotalVat);

        Assert.Equal(0.07m, InvoicesViewModel.ResolveTaxRate("Ermäßigt (7% MwSt.)"));
        Assert.Equal(0m, InvoicesViewModel.ResolveTaxRate("Heilpraktiker 19%"));
        Assert.Equal(0m, InvoicesViewModel.ResolveTaxRate("Kleinunternehmer (§ 19 UStG)"));
    }

    // A factor above 2.3 needs a written reason, in the line or in the extra text.
    [Fact]
    public void InvoicePlausibility_HighFactorWithoutReasonWarns()
    {
        var vm = new InvoicesViewModel(null!, null!, null!, null!);
        vm.CurrentInvoiceItems.Add(new InvoiceItemEntity { Ziffer = "7", LeistungText = "Akupunktur", Menge = 1, Einzelpreis = 20m, Faktor = 3.5m });
        Assert.Contains(vm.PlausibilityWarnings, w => w.Title.Contains("2,3"));
        vm.ZusatzText = "Begründung: erhöhter Zeitaufwand";
        Assert.DoesNotContain(vm.PlausibilityWarnings, w => w.Title.Contains("2,3"));
    }

    // House-call travel fee: the free practice fee is a WEG row above header rows that hold the
    // route and the calculation; applying it again replaces that block.
    [Fact]
    public void TravelFee_RowsHoldRouteAndCalculation()
    {
        var vm = new InvoicesViewModel(null!, null!, null!, null!);
        vm.CurrentInvoiceItems.Add(new InvoiceItemEntity { Ziffer = "1", LeistungText = "Anamnese", Menge = 1, Einzelpreis = 40m, Faktor = 1m });
        var praxis = new PracticeSettingsModel { TravelStartAddress = "Praxisweg 1, 12345 Stadt", TravelBaseFee = 5m, TravelRatePerKm = 0.5m, TravelFreeKm = 0m, TravelChargeBothWays = true };
        vm.ApplyFreeTravelFee(praxis, "Hofweg 2, 12345 Stadt", 10, 1);
        vm.ApplyFreeTravelFee(praxis, "Hofweg 2, 12345 Stadt", 10, 1);

        Assert.Equal(new[] { "WEG", " ", " ", "1" }, vm.CurrentInvoiceItems.Select(i => i.Ziffer));
        Assert.Equal(15m, vm.CurrentInvoiceItems[0].Einzelpreis);
        Assert.Equal("Anfahrt: Praxisweg 1, 12345 Stadt → Hofweg 2, 12345 Stadt", vm.CurrentInvoiceItems[1].LeistungText);
        Assert.StartsWith("10,0 km einfach (Hin- und Rückweg)", vm.CurrentInvoiceItems[2].LeistungText);
        Assert.EndsWith("= 15,00 €", vm.CurrentInvoiceItems[2].LeistungText);
    }

    // Outgoing invoices and dunning: the open amount includes the dunning fee, cancellation wins
    // over any balance, and an open invoice is overdue once the payment term has passed.
    [Fact]
    public void InvoiceDisplay_OpenAmountStatusAndOverdueDays()
    {
        var inv = new InvoiceEntity { RechnungsNummer = "R-1", SummeBrutto = 80m, BetragBezahlt = 50m, RechnungsDatum = DateTime.Today.AddDays(-(PatientInvoiceDisplayModel.ZahlungszielTage + 3)) };
        var model = new InvoiceDisplayModel { Invoice = inv, Mahngebuehr = 5m };
        Assert.Equal(35m, model.OffenerBetrag);
        Assert.Equal(3, model.DaysOverdue);
        Assert.Equal("Überfällig", model.Status);
        Assert.True(model.IsTeilbezahlt);

        inv.BetragBezahlt = 120m;
        Assert.Equal(0m, model.OffenerBetrag);
        Assert.Equal("Bezahlt", model.Status);
        Assert.Equal(0, model.DaysOverdue);

        inv.BetragBezahlt = 0m;
        inv.IsCanceled = true;
        Assert.Equal("Storniert", model.Status);
        Assert.False(model.IsOffen);

        var draft = new InvoiceDisplayModel { Invoice = new InvoiceEntity { RechnungsNummer = "ENTWURF", SummeBrutto = 10m } };
        Assert.False(draft.IsOffen);
        Assert.False(draft.IsPaid);
    }

    // Expenses under § 13b: the entered amount is the net paid to the supplier; the preview adds
    // the self-assessed tax and names the return fields. Filter input reapplies the invoice filter.
    [Fact]
    public void ExpenseReverseChargePreview_AndFilterHooks()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var vm = new AccountingViewModel(null!, null!, null!, null!);
            Assert.StartsWith("EB-", vm.NewExpenseReceipt);
            Assert.Equal(string.Empty, vm.ReverseChargePreviewText);

            var raised = new List<string?>();
            vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
            vm.SelectedTaxTreatment = AccountingViewModel.TaxTreatmentLabelReverseChargeEu;
            vm.SelectedReverseChargeRate = AccountingViewModel.RcRateLabel7;
            vm.NewExpenseAmount = "100";
            Assert.Contains(nameof(AccountingViewModel.IsReverseChargeSelected), raised);
            Assert.Contains(nameof(AccountingViewModel.ReverseChargePreviewText), raised);
            Assert.Contains("100.00 € Netto", vm.ReverseChargePreviewText);
            Assert.Contains("(7 %): +7.00 €", vm.ReverseChargePreviewText);
            Assert.Contains("KZ 46", vm.ReverseChargePreviewText);

            vm.SelectedTaxTreatment = AccountingViewModel.TaxTreatmentLabelReverseChargeOther;
            vm.SelectedReverseChargeRate = AccountingViewModel.RcRateLabel19;
            Assert.Contains("+19.00 €", vm.ReverseChargePreviewText);
            Assert.Contains("KZ 84", vm.ReverseChargePreviewText);

            raised.Clear();
            vm.SearchText = "R-1";
            vm.SelectedFilter = "Offen";
            Assert.Equal(2, raised.Count(n => n == nameof(AccountingViewModel.Invoices)));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    // An invoice paid off in three instalments posts exactly its VAT: the settlement absorbs the
    // cents lost in rounding each instalment's share.
    [Fact]
    public void RevenueFlows_InstalmentsPostExactlyTheInvoiceVat()
    {
        var inv = new InvoiceEntity { SummeBrutto = 119m, SummeMwSt = 19m, ZahlungsDatum = new DateTime(2025, 3, 31) };
        inv.AddPartialPayment(new DateTime(2025, 1, 31), 39.67m);
        inv.AddPartialPayment(new DateTime(2025, 2, 28), 39.67m);
        inv.AddPartialPayment(new DateTime(2025, 3, 31), 39.66m);
        var flows = inv.GetRevenueFlowsWithTax(0m);
        Assert.Equal(119m, flows.Sum(f => f.GrossAmount));
        Assert.Equal(19m, flows.Sum(f => f.TaxAmount));
        Assert.Equal(100m, flows.Sum(f => f.NetAmount));
    }
}

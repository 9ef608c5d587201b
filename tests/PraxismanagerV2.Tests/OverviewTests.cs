using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Overview pages: to-dos and statistics on a local database, the medication library's search, and
// the statistics export, whose DATEV rows book an invoice on the 7 % or the 19 % revenue account.
[Collection("app data folder")]
public class OverviewTests
{
    // A ticked to-do is saved as completed; the page reads it back below the open ones.
    [Fact]
    public async Task Todos_SavedCompletedAndReadBack_OpenOnesFirst()
    {
        DataTests.UseTempAppData();
        var db = await DataTests.OpenLocalAsync();
        var call = new TodoEntity { TaskName = "Labor anrufen", DueDate = DateTime.Today.AddDays(1) };
        await db.SaveTodoAsync(call);
        await db.SaveTodoAsync(new TodoEntity { TaskName = "Nadeln bestellen", DueDate = DateTime.Today.AddDays(3) });
        call.IsCompleted = true;
        await db.SaveTodoAsync(call);

        var vm = new TodosViewModel(db, null!);
        await vm.LoadDataAsync();
        Assert.Equal(new[] { "Nadeln bestellen", "Labor anrufen" }, vm.Todos.Select(t => t.TaskName));
        Assert.Equal(new[] { false, true }, vm.Todos.Select(t => t.IsCompleted));
    }

    // The statistics page counts the year's payments as revenue and its expense receipts as
    // expenses, each without the year before, and every unpaid invoice as open.
    [Fact]
    public async Task Statistics_RevenueExpensesAndOpenInvoicesOfTheYear()
    {
        DataTests.UseTempAppData();
        var db = await DataTests.OpenLocalAsync();
        int year = DateTime.Today.Year;
        var patient = new PatientEntity { Vorname = "Max", Nachname = "Beispiel" };
        await db.SavePatientAsync(patient);
        async Task Invoice(string nr, DateTime date, decimal gross, DateTime? paidOn)
        {
            var inv = new InvoiceEntity
            {
                PatientId = patient.Id, RechnungsNummer = nr, RechnungsDatum = date, SummeNetto = gross, SummeBrutto = gross,
                BetragBezahlt = paidOn.HasValue ? gross : 0m, ZahlungsDatum = paidOn
            };
            await db.SaveInvoiceAsync(inv, new List<InvoiceItemEntity>());
        }
        await Invoice("RE-1", new DateTime(year - 1, 12, 20), 70m, new DateTime(year, 1, 5));
        await Invoice("RE-2", new DateTime(year, 2, 1), 120m, new DateTime(year, 2, 3));
        await Invoice("RE-3", new DateTime(year - 1, 6, 1), 90m, new DateTime(year - 1, 6, 9));
        await Invoice("RE-4", new DateTime(year, 3, 1), 80m, null);
        await db.SaveCashbookEntryAsync(new CashbookEntryEntity { Datum = new DateTime(year, 2, 10), Kategorie = "Praxisbedarf", BetragAusgang = 40m });
        await db.SaveCashbookEntryAsync(new CashbookEntryEntity { Datum = new DateTime(year - 1, 2, 10), Kategorie = "Praxisbedarf", BetragAusgang = 25m });

        var vm = new StatisticsViewModel(db, null!, null!);
        await vm.LoadDataAsync();

        Assert.Equal(190m, vm.TotalPraxisRevenue);
        Assert.Equal(40m, vm.TotalExpenses);
        Assert.Equal((1, 80m), (vm.OpenInvoicesCount, vm.TotalOpenReceivables));
    }

    // The medication library's search matches the name or the PZN, whatever the case.
    [Fact]
    public async Task MedicationLibrary_SearchByNameAndByPzn()
    {
        DataTests.UseTempAppData();
        MedicationLibraryService.InvalidateCache();
        MedicationLibraryService.SaveLibrary(new[]
        {
            new RezeptItem { Praeparat = "Arnica D6", PZN = "01234567", Darreichungsform = "Globuli", Kategorie = "Medikament" },
            new RezeptItem { Praeparat = "Calendula Salbe", PZN = "07654321", Darreichungsform = "Salbe", Kategorie = "Medikament" }
        }, notify: false, pushToServer: false);

        var vm = new MedicationsViewModel(null!, null!);
        await vm.InitializeAsync();
        vm.MedikamenteSearchText = "arnica";
        vm.RefreshFilters();
        Assert.Equal("Arnica D6", Assert.Single(vm.FilteredMedikamente).Praeparat);
        vm.MedikamenteSearchText = "0765";
        vm.RefreshFilters();
        Assert.Equal("Calendula Salbe", Assert.Single(vm.FilteredMedikamente).Praeparat);
    }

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

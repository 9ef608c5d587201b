using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Windows;
using Xunit;

namespace PraxismanagerV2.Tests;

// Report from documentation: the picker lists the notes newest first with the opened one ticked,
// and hands the ticked ones back in date order, undated ones first.
public class PatientWindowsTests
{
    [Fact]
    public void DocumentationPicker_PreselectsTheOpenedNote_ReturnsSelectionOldestFirst()
    {
        var march = new PatientNoteEntity { ZeitraumVon = new DateTime(2026, 3, 1) };
        var january = new PatientNoteEntity { ZeitraumVon = new DateTime(2026, 1, 1) };
        var undated = new PatientNoteEntity();
        var vm = new SelectDokusForReportViewModel(new[] { january, undated, march }, march);

        Assert.Equal(new[] { march, january, undated }, vm.SelectableDokus.Select(i => i.Doku));
        Assert.Equal(new[] { march }, vm.GetSelectedDokus());

        foreach (var item in vm.SelectableDokus) item.IsSelected = true;
        Assert.Equal(new[] { undated, january, march }, vm.GetSelectedDokus());
    }
}

using System.Reflection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Xunit;

namespace PraxismanagerV2.Tests;

// Medication plan entries: the dosing text and the schema fields (morning-noon-evening-night,
// unit, intake time) stay in step, and a stored text is read back into the schema. The library
// cases use their own app data folder.
[Collection("app data folder")]
public class MedicationPlanTests
{
    [Fact]
    public void SchemaLineLeadsTheDosingText_AndStoredTextIsParsedBack()
    {
        var med = new PatientMedicationEntity { SchemaMo = "1", SchemaAb = "1", Einheit = "Tabl.", Einnahmezeitpunkt = "zum Essen" };
        med.DosierungHinweis = "mit Wasser";
        Assert.Equal("1-0-1 Tabl. (zum Essen)" + Environment.NewLine + "mit Wasser", med.Dosierung);
        Assert.Equal("mit Wasser", med.DosierungHinweis);
        Assert.Equal("zum Essen · mit Wasser", med.DosierungTableDisplay);

        var stored = new PatientMedicationEntity { Dosierung = "1-0-1 Kps. (vor dem Essen)\nmit Wasser\nmit Wasser" };
        stored.EnsureSchemaParsed();
        Assert.Equal(("1", "0", "1", "Kps.", "vor dem Essen"), (stored.SchemaMo, stored.SchemaMi, stored.SchemaAb, stored.Einheit, stored.Einnahmezeitpunkt));
        Assert.Equal("mit Wasser", stored.DosierungHinweis);
        Assert.Equal("1-0-1 Kps.", stored.SchemaDisplay);
    }

    [Fact]
    public async Task LibraryRecovery_AfterItsMarker_DoesNotRestoreADeletedMedication()
    {
        var appDir = DataTests.UseTempAppData();
        MedicationLibraryService.InvalidateCache();
        MedicationLibraryService.SaveLibrary(new[] { new RezeptItem { Praeparat = "Arnica D6" }, new RezeptItem { Praeparat = "Calendula Salbe" } }, notify: false, pushToServer: false);
        MedicationLibraryService.DeleteItem(MedicationLibraryService.LoadLibrary().Single(x => x.Praeparat == "Calendula Salbe"));
        Assert.Equal(3, MedicationLibraryService.LoadHausaufgabenLibrary().Count);
        File.WriteAllText(Path.Combine(appDir, ".medlib_recovered_v1"), DateTime.UtcNow.ToString("O"));

        // A new start: the recovery flag of this process is cleared.
        var svc = typeof(MedicationLibraryService);
        svc.GetField("_hasAttemptedLibraryRecovery", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        await (Task)svc.GetMethod("RecoverLostLibrariesIfNeededAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

        Assert.Equal(new[] { "Arnica D6" }, MedicationLibraryService.LoadLibrary().Select(x => x.Praeparat));
    }
}

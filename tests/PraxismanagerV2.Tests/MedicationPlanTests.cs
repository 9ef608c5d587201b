using PraxismanagerV2.Core.Models;
using Xunit;

namespace PraxismanagerV2.Tests;

// Medication plan entries: the dosing text and the schema fields (morning-noon-evening-night,
// unit, intake time) stay in step, and a stored text is read back into the schema.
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
}

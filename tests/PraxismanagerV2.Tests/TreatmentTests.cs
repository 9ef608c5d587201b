using System.Text.Json;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using Xunit;

namespace PraxismanagerV2.Tests;

// Treatment part: a therapy plan stored with the patient, the user's six favourite slots kept in a
// per-user file, and saved document templates showing a one-line preview in the template list.
// Runs alone, as other tests move the data folder (XDG_CONFIG_HOME) while they run.
[CollectionDefinition(nameof(TreatmentTests), DisableParallelization = true)]
[Collection(nameof(TreatmentTests))]
public class TreatmentTests
{
    // The plan builder stores the plan as JSON in a "Behandlungsplan" note of the patient. Read
    // back, the builder's history row shows its title and both items return in their order.
    [Fact]
    public async Task TherapyPlan_TwoItemsStoredAsPatientNote_ReadBack()
    {
        DataTests.UseTempAppData();
        var db = await DataTests.OpenLocalAsync();
        var patient = new PatientEntity { Vorname = "Max", Nachname = "Beispiel" };
        await db.SavePatientAsync(patient);
        var plan = new PlanData { Title = "Plan Frühjahr", Einleitungstext = "Für die nächsten vier Wochen:" };
        plan.Items.Add(new PlanItem { Kategorie = "Medikament", Title = "Arnica D6", PZN = "01234567", Dosierung = "3x täglich 5 Globuli" });
        plan.Items.Add(new PlanItem { ItemType = "Therapy", Title = "Schröpfen", Description = "einmal pro Woche" });
        await db.SavePatientNoteAsync(new PatientNoteEntity { PatientId = patient.Id, Kategorie = "Behandlungsplan", Inhalt = JsonSerializer.Serialize(plan), CreatedAt = DateTime.Now });

        var note = Assert.Single(await db.GetNotesForPatientAsync(patient.Id));
        Assert.Equal("Plan Frühjahr", PatientPlanHistoryItem.CreateFromNote(note).WasDisplay);
        var read = JsonSerializer.Deserialize<PlanData>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Equal("Für die nächsten vier Wochen:", read.Einleitungstext);
        Assert.Equal(new[] { ("Arnica D6", "Medication"), ("Schröpfen", "Therapy") }, read.Items.Select(i => (i.Title, i.ItemType)));
        Assert.Equal(("01234567", "3x täglich 5 Globuli"), (read.Items[0].PZN, read.Items[0].Dosierung));
    }

    [Fact]
    public void Favorites_SixSlotsRoundTrip_BlankAndExtraEntriesDropped_BrokenFileGivesEmptySlots()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "favorites_default.json");
        string? before = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            FavoritesStore.Save(new string?[] { "Patienten", null, " ", "Termine", null, "Rechnungen", "Zuviel" });
            var slots = FavoritesStore.Load();
            Assert.Equal(FavoritesStore.SlotCount, slots.Length);
            Assert.Equal(new string?[] { "Patienten", null, null, "Termine", null, "Rechnungen" }, slots);

            File.WriteAllText(path, "{ kaputt");
            Assert.All(FavoritesStore.Load(), s => Assert.Null(s));
        }
        finally
        {
            if (before == null) File.Delete(path); else File.WriteAllText(path, before);
        }
    }

    [Fact]
    public void DocTemplate_SingleLinePreviewJoinsLinesAndCutsAt110Chars()
    {
        var item = new DokuCustomTemplateItem { PlainPreview = "Anamnese:\r\nKopfschmerz\nBefund: o.B." };
        Assert.Equal("Anamnese: · Kopfschmerz · Befund: o.B.", item.SingleLinePreview);

        item.PlainPreview = new string('x', 111);
        Assert.Equal(new string('x', 110) + "…", item.SingleLinePreview);
        item.PlainPreview = null!;
        Assert.Equal(string.Empty, item.SingleLinePreview);
    }
}

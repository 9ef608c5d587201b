using PraxismanagerV2.Views.Windows;
using Xunit;

namespace PraxismanagerV2.Tests;

// Treatment part: the user's six favourite slots are kept in a per-user file, and saved document
// templates show a one-line preview in the template list. Runs alone, as other tests move the
// data folder (XDG_CONFIG_HOME) while they run.
[CollectionDefinition(nameof(TreatmentTests), DisableParallelization = true)]
[Collection(nameof(TreatmentTests))]
public class TreatmentTests
{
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

using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Notes and anamnesis of the patient file. (Reading a note back builds WPF brushes, which the
// Linux test host lacks, so the stored text is checked as written.)
public class PatientNotesTests
{
    [Fact]
    public void SerializedNote_HeaderBodyAddendumThenLockMarker()
    {
        var addendum = new DokuNachtragItem { ErstelltAm = new DateTime(2026, 3, 5, 10, 15, 0), Text = " Ergänzung " };
        string stored = PatientsViewModel.BuildSerializedNoteContent("befund", "Labor\nMärz", "  Werte besprochen  ", true, new[] { addendum, new DokuNachtragItem { Text = " " } });

        var lines = stored.Replace("\r\n", "\n").Split('\n');
        Assert.Equal("[Befund] Titel: Labor März", lines[0]);
        Assert.Equal("Werte besprochen", lines[1]);
        Assert.Equal("--- Nachtrag vom 05.03.2026, 10:15 Uhr ---", lines[3]);
        Assert.Equal("Ergänzung", lines[4]);
        Assert.Equal(1, stored.Split("--- Nachtrag").Length - 1);
        Assert.False(lines[^1].Contains("Ergänzung"));

        // A plain note without title, addenda or lock is stored exactly as typed (trimmed).
        Assert.Equal("Nur Text", PatientsViewModel.BuildSerializedNoteContent("Notiz", "", " Nur Text ", false, null));
        Assert.Equal("[Telefonat]\nRückruf", PatientsViewModel.BuildSerializedNoteContent("telefonat", " ", "Rückruf", false, null).Replace("\r\n", "\n"));
    }

    [Fact]
    public void AnamnesisAnswers_DropBlanksAndPlaceholders()
    {
        Assert.Equal("A; B", PatientsViewModel.JoinNonEmpty("; ", "A", "-", "keine angabe", " ", "B"));
        Assert.Null(PatientsViewModel.JoinNonEmpty(", ", "-", "Keine Angabe"));
        Assert.Null(PatientsViewModel.NullIfEmptyOrPlaceholder(" - "));
    }
}

using System.Reflection;
using System.Runtime.CompilerServices;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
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

    [Fact]
    public async Task OpeningAPatient_SortsTheStoredNotesIntoTheirLists()
    {
        var db = DispatchProxy.Create<IDatabaseService, SettingsImportTests.FakeDb>();
        var patient = new PatientEntity { Vorname = "Erika", Nachname = "Muster", Email = "erika@example.org", Geburtstag = new DateTime(1980, 5, 1) };
        foreach (var (kategorie, inhalt) in new[] {
            ("Dokumentation", "{\"Text\":\"Befund besprochen\"}"), ("Hausaufgabe", "Kräutertee"), ("Dokument", "{\"FileName\":\"befund.pdf\"}"),
            ("E-Mail", "Betreff: Termin\n\nHallo"), ("Zeitstrahl", "{\"Year\":2000,\"Title\":\"Umzug\"}"), ("Medikament", "Zink"),
            ("Anamnesebogen", "{\"name\":\"Erika Muster\"}"), ("VertragLink", "{\"Title\":\"Behandlungsvertrag\"}") })
            await db.SavePatientNoteAsync(new PatientNoteEntity { PatientId = patient.Id, Kategorie = kategorie, Inhalt = inhalt });
        await db.SavePatientNoteAsync(new PatientNoteEntity { PatientId = "other", Kategorie = "Dokumentation", Inhalt = "fremd" });

        // The constructor draws the document colour brushes, which need WPF: the page's lists and
        // the database are set as the constructor would set them, then the patient is selected.
        var vm = (PatientsViewModel)RuntimeHelpers.GetUninitializedObject(typeof(PatientsViewModel));
        foreach (var f in typeof(PatientsViewModel).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            if (f.GetValue(vm) == null && f.FieldType.IsGenericType && f.FieldType.GetConstructor(Type.EmptyTypes) != null)
                f.SetValue(vm, Activator.CreateInstance(f.FieldType));
        typeof(PatientsViewModel).GetField("_databaseService", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(vm, db);
        vm.SelectedPatient = patient;

        Assert.Equal("{\"Text\":\"Befund besprochen\"}", Assert.Single(vm.PatientDokus).Inhalt);
        Assert.Same(vm.PatientDokus[0], vm.SelectedDoku);
        Assert.Equal("Kräutertee", Assert.Single(vm.PatientHomework).Inhalt);
        Assert.Equal(1, vm.PatientHomeworkCount);
        Assert.Single(vm.PatientDocuments);
        var mail = Assert.Single(vm.PatientEmails);
        Assert.Equal(("erika@example.org", "Termin", "Hallo"), (mail.ToEmail, mail.Subject, mail.Body));
        var ev = Assert.Single(vm.PatientTimelineEvents);
        Assert.Equal((2000, 20), (ev.CalculatedYear, ev.CalculatedAge));
        Assert.Equal("Erika Muster", Assert.Single(vm.PatientAnamnesen).Name);
        Assert.Equal("Behandlungsvertrag", Assert.Single(vm.PatientContractRequests).Title);
        // None of these is a general note, and medication notes have their own tab.
        Assert.Empty(vm.PatientNotes);
    }
}

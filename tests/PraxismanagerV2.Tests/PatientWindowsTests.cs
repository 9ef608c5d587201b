using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Windows;
using Xunit;

namespace PraxismanagerV2.Tests;

// Report from documentation: the picker lists the notes newest first (showing their text) with the
// opened one ticked, and hands the ticked ones back in date order, undated ones first. The
// documentation editor saves text and addenda locked and drops the saved entry's draft; its drafts
// and the database live in the app data folder.
[Collection("app data folder")]
public class PatientWindowsTests
{
    [Fact]
    public void DocumentationPicker_PreselectsTheOpenedNote_ReturnsSelectionOldestFirst()
    {
        var march = new PatientNoteEntity { ZeitraumVon = new DateTime(2026, 3, 1), Inhalt = "{\"Text\":\"Puls 72\",\"Nachtraege\":[]}" };
        var january = new PatientNoteEntity { ZeitraumVon = new DateTime(2026, 1, 1) };
        var undated = new PatientNoteEntity();
        var vm = new SelectDokusForReportViewModel(new[] { january, undated, march }, march);

        Assert.Equal(new[] { march, january, undated }, vm.SelectableDokus.Select(i => i.Doku));
        Assert.Equal(new[] { march }, vm.GetSelectedDokus());
        Assert.Equal("Puls 72", vm.SelectableDokus[0].Text);

        foreach (var item in vm.SelectableDokus) item.IsSelected = true;
        Assert.Equal(new[] { undated, january, march }, vm.GetSelectedDokus());
    }

    [Fact]
    public async Task DocumentationEditor_SavesTextAndAddendum_ReopensLocked()
    {
        DataTests.UseTempAppData();
        var db = new DatabaseService(new AuditLogService());
        await db.InitializeAsync("geheim");
        var patient = new PatientEntity { Vorname = "Erika", Nachname = "Muster" };
        await db.SavePatientAsync(patient);

        // A new entry as the documentation tab creates it.
        var doku = new PatientNoteEntity { PatientId = patient.Id, Kategorie = "Dokumentation", Inhalt = "{\"Text\":\"\",\"Nachtraege\":[]}" };
        var editor = new DokuEditorViewModel(doku, patient, null, db, null!, null!, null);
        Assert.False(editor.IsReadOnly);
        editor.Text = "Puls 72";
        editor.AddNachtragCommand.Execute(null);
        editor.Nachtraege[0].Text = "Kontrolle in zwei Wochen";
        Assert.True(editor.HasUnsavedChanges());
        editor.SaveAutoRecoveryDraft();
        // The command takes the window to close; the test host has no WPF, so it is reached late-bound.
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)((dynamic)editor).SaveCommand).ExecuteAsync(null);

        var reopened = new DokuEditorViewModel(Assert.Single(await db.GetNotesForPatientAsync(patient.Id)), patient, null, db, null!, null!, null);
        Assert.True(reopened.IsReadOnly);
        Assert.Equal("Puls 72", reopened.Text);
        var addendum = Assert.Single(reopened.Nachtraege);
        Assert.True(addendum.IsLocked);
        Assert.Equal("Kontrolle in zwei Wochen", addendum.Text);
        Assert.False(reopened.HasUnsavedChanges());

        // The saved entry's draft is gone, so the patient's next new entry starts empty.
        var next = new DokuEditorViewModel(new PatientNoteEntity { PatientId = patient.Id, Kategorie = "Dokumentation", Inhalt = "{\"Text\":\"\",\"Nachtraege\":[]}" }, patient, null, db, null!, null!, null);
        Assert.Equal(("", 0), (next.Text, next.Nachtraege.Count));
    }
}

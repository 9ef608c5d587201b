using System.Reflection;
using System.Runtime.CompilerServices;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// The patient file: the patient list (search, archive, delete, merge) on a local database, and
// notes and anamnesis. (A note's WPF brushes are out of the Linux test host's reach, so the stored
// text is checked as written.)
[Collection("app data folder")]
public class PatientNotesTests
{
    // The list searches the database without a limit and filters archived patients in memory
    // afterwards, so an archived patient is found with its flag. A patient with a note of the last
    // ten years may not be deleted; a patient without records is.
    [Fact]
    public async Task PatientList_SearchFindsArchivedWithFlag_DeleteRefusedWithRecentNote()
    {
        DataTests.UseTempAppData();
        var db = await DataTests.OpenLocalAsync();
        var anna = new PatientEntity { Vorname = "Anna", Nachname = "Zeller", Ort = "Freiburg" };
        var bernd = new PatientEntity { Vorname = "Bernd", Nachname = "Adler", Ort = "Freiburg-Haslach", IsArchived = true };
        var blank = new PatientEntity { Vorname = "Fehl", Nachname = "Anlage", Ort = "Ulm" };
        foreach (var p in new[] { anna, bernd, blank }) await db.SavePatientAsync(p);

        var found = await db.SearchPatientsAsync("FREIBURG", int.MaxValue);
        Assert.Equal(new[] { "Adler", "Zeller" }, found.Select(p => p.Nachname));
        Assert.Equal(new[] { true, false }, found.Select(p => p.IsArchived));
        Assert.Equal(3, (await db.SearchPatientsAsync(" ", int.MaxValue)).Count);

        await db.SavePatientNoteAsync(new PatientNoteEntity { PatientId = anna.Id, Kategorie = "Notiz", Inhalt = "Befund besprochen", CreatedAt = DateTime.Now });
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.DeletePatientAsync(anna));
        Assert.NotNull(await db.GetPatientAsync(anna.Id));

        await db.DeletePatientAsync(blank);
        Assert.Null(await db.GetPatientAsync(blank.Id));
    }

    // Merging runs the database calls of MergePatientInternalAsync in its order: the kept patient
    // is saved, medications, to-dos and revisions are reassigned, then notes, invoices with their
    // items and appointments are moved one by one, and the other patient is deleted.
    [Fact]
    public async Task MergePatients_RecordsMoveToTheKeptPatient_TheOtherIsRemoved()
    {
        DataTests.UseTempAppData();
        var db = await DataTests.OpenLocalAsync();
        var kept = new PatientEntity { Vorname = "Erika", Nachname = "Muster" };
        var other = new PatientEntity { Vorname = "Erika", Nachname = "Muster", Email = "erika@example.org" };
        await db.SavePatientAsync(kept);
        await db.SavePatientAsync(other);
        await db.SavePatientNoteAsync(new PatientNoteEntity { PatientId = other.Id, Kategorie = "Notiz", Inhalt = "Rückruf", CreatedAt = DateTime.Now });
        var invoice = new InvoiceEntity { PatientId = other.Id, RechnungsNummer = "RE-2026-0007", RechnungsDatum = DateTime.Today, SummeNetto = 60m, SummeBrutto = 60m };
        await db.SaveInvoiceAsync(invoice, new List<InvoiceItemEntity> { new() { InvoiceId = invoice.Id, Ziffer = "1", LeistungText = "Beratung", Menge = 1m, Einzelpreis = 60m, Faktor = 1m } });
        await db.SaveAppointmentAsync(new AppointmentEntity { PatientId = other.Id, Titel = "Kontrolle", StartTime = DateTime.Today.AddDays(3).AddHours(9), EndTime = DateTime.Today.AddDays(3).AddHours(10) });
        await db.SaveTodoAsync(new TodoEntity { PatientId = other.Id, TaskName = "Befund anfordern" });

        await db.SavePatientAsync(kept);
        await db.ReassignPatientDataAsync(other.Id, kept.Id, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        foreach (var note in await db.GetNotesForPatientAsync(other.Id))
        {
            note.PatientId = kept.Id;
            await db.SavePatientNoteAsync(note);
        }
        foreach (var inv in await db.GetInvoicesForPatientAsync(other.Id))
        {
            var items = await db.GetInvoiceItemsAsync(inv.Id);
            inv.PatientId = kept.Id;
            await db.SaveInvoiceAsync(inv, items.ToList());
        }
        foreach (var appointment in await db.GetAppointmentsForPatientAsync(other.Id))
        {
            appointment.PatientId = kept.Id;
            await db.SaveAppointmentAsync(appointment);
        }
        await db.DeletePatientAsync(other);

        Assert.Null(await db.GetPatientAsync(other.Id));
        Assert.Equal("Rückruf", Assert.Single(await db.GetNotesForPatientAsync(kept.Id)).Inhalt);
        var movedInvoice = Assert.Single(await db.GetInvoicesForPatientAsync(kept.Id));
        Assert.Equal("Beratung", Assert.Single(await db.GetInvoiceItemsAsync(movedInvoice.Id)).LeistungText);
        Assert.Equal("Kontrolle", Assert.Single(await db.GetAppointmentsForPatientAsync(kept.Id)).Titel);
        Assert.Equal(kept.Id, Assert.Single(await db.GetAllTodosAsync()).PatientId);
    }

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

/*
 * Runs the foreign-system CSV import against an in-memory fake database. AnalyzeImportAsync reads
 * the file and matches rows to stored patients. ExecuteImportAsync then creates new patients,
 * merges into matched ones and stores remarks as notes. The test checks the result in the fake's
 * lists.
 */
using System.Reflection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Xunit;

namespace PraxismanagerV2.Tests;

// Import from another practice program: a CSV export is read by its column titles, rows that
// match an existing patient (name ignoring case, same birth date) are offered for merging, and
// the import fills only empty fields of the existing patient.
public class SettingsImportTests
{
    /// <summary>The few database calls the import and the patient file make, kept in lists.</summary>
    public class FakeDb : DispatchProxy
    {
        public List<PatientEntity> Patients { get; } = new();
        public List<PatientNoteEntity> Notes { get; } = new();

        /// <summary>
        /// DispatchProxy sends every interface call here, and the switch picks a fake answer by
        /// method name. Awaitable methods get a completed task, so the import's awaits finish at
        /// once.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case nameof(IDatabaseService.GetAllPatientsAsync): return Task.FromResult(Patients.ToList());
                case nameof(IDatabaseService.SavePatientAsync):
                    // A patient already in the list is not added again, so saving a merged
                    // existing patient does not duplicate it.
                    if (!Patients.Contains((PatientEntity)args![0]!)) Patients.Add((PatientEntity)args[0]!);
                    return Task.CompletedTask;
                case nameof(IDatabaseService.SavePatientNoteAsync): Notes.Add((PatientNoteEntity)args![0]!); return Task.CompletedTask;
                // Opening a patient's file reads these.
                case nameof(IDatabaseService.GetNotesForPatientAsync): return Task.FromResult(Notes.Where(n => n.PatientId == (string)args![0]!).ToList());
                case nameof(IDatabaseService.GetInvoicesForPatientAsync): return Task.FromResult(new List<InvoiceEntity>());
                case nameof(IDatabaseService.GetAppointmentsForPatientAsync): return Task.FromResult(new List<AppointmentEntity>());
                case nameof(IDatabaseService.GetAllTodosAsync): return Task.FromResult(new List<TodoEntity>());
                // Any call without a fake throws, so the test fails if the import starts using
                // another database method.
                default: throw new NotSupportedException(method.Name);
            }
        }
    }

    [Fact]
    public async Task ForeignCsv_AnalyzedMatchedAndMerged()
    {
        var db = DispatchProxy.Create<IDatabaseService, FakeDb>();
        // The proxy that Create returns is a FakeDb instance, so casting through object gives
        // access to its lists.
        var fake = (FakeDb)(object)db;
        var anna = new PatientEntity { Vorname = "Anna", Nachname = "Muster", Geburtstag = new DateTime(1980, 5, 1) };
        fake.Patients.Add(anna);

        string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // The file is semicolon-separated. Row 7 differs from Anna only in the case of the first
        // name. Row 8 quotes a last name that contains the separator. The last row is empty.
        File.WriteAllText(csv, "Nr;Vorname;Name;Geb.-Datum;E-Mail;Bemerkung\n" +
                               "7;anna;Muster;01.05.1980;anna@example.org;Allergie: Nuss\n" +
                               "8;Ben;\"Neu; Jr\";;;\n" +
                               ";;;;;\n");
        try
        {
            var service = new ForeignSystemImportService(db);
            var items = await service.AnalyzeImportAsync(csv, null!);

            // Only two items are expected, because the empty row is dropped.
            Assert.Equal(2, items.Count);
            Assert.Equal("7", items[0].ForeignId);
            Assert.Same(anna, items[0].MatchedPatient);
            Assert.True(items[0].IsMerge);
            Assert.Null(items[1].MatchedPatient);
            Assert.True(items[1].IsCreateNew);
            Assert.Equal("Neu; Jr", items[1].ParsedPatient.Nachname);

            var report = await service.ExecuteImportAsync(items, null!);

            // One patient is created (Ben) and one treatment (Anna's remark, stored as a note).
            Assert.Equal(1, report.PatientsCreated);
            Assert.Equal(1, report.TreatmentsCreated);
            Assert.False(report.HasErrors);
            Assert.Equal(2, fake.Patients.Count);
            // Vorname keeps "Anna" instead of taking "anna", because only empty fields are filled,
            // while the empty Email is filled.
            Assert.Equal("Anna", anna.Vorname);
            Assert.Equal("anna@example.org", anna.Email);
            Assert.Equal("Allergie: Nuss", fake.Notes.Single().Inhalt);
        }
        finally
        {
            // The temporary file is removed even when an assertion fails.
            File.Delete(csv);
        }
    }
}

/*
 * Reads, saves and deletes patient notes and medications through the shared EF Core context, and
 * keeps earlier versions in PatientRecordRevisions. Each public method awaits _dbLock first and
 * releases it in finally, so only one caller uses the context at a time. The private revision
 * helpers take no lock; here they are called only from the locked save and delete methods. Save
 * and delete clear the change tracker, load the stored row without tracking, and write a revision
 * of the old state when relevant fields changed. They then add, update or delete the row and write
 * an audit entry through CreateAuditLogAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace PraxismanagerV2.Services;

public partial class DatabaseService : IDatabaseService
{
    /// <summary>
    /// Returns the patient's revisions newest first. A missing context, a blank id or any query
    /// exception all give an empty list instead of an error.
    /// </summary>
    public async Task<List<PatientRecordRevisionEntity>> GetPatientRecordRevisionsAsync(string patientId)
    {
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null || string.IsNullOrWhiteSpace(patientId)) return new List<PatientRecordRevisionEntity>();
            return await _context.PatientRecordRevisions.AsNoTracking()
                .Where(r => r.PatientId == patientId)
                .OrderByDescending(r => r.ChangedAt)
                .ToListAsync();
        }
        catch { return new List<PatientRecordRevisionEntity>(); }
        finally { _dbLock.Release(); }
    }

    /// <summary>
    /// Voraussetzung fuer faelschungssichere Aenderungshistorie: Vor jedem echten Aendern/Loeschen wird der
    /// BISHERIGE Datensatz mit Aktion, aenderndem Benutzer und Zeitpunkt unveraenderlich gesichert.
    /// Niemals aufhaltend: Schlaegt das Mitschreiben der Historie fehl, wird NICHT die Aenderung verhindert.
    /// </summary>
    private async Task RecordNoteRevisionSafeAsync(PatientNoteEntity existing, string action)
    {
        // Returns without writing when there is no context or no note to copy.
        if (_context == null || existing == null) return;
        // Behandlungs-Entwürfe sind temporäre Sitzungs-Autosaves — NIE historisieren.
        if (string.Equals(existing.Kategorie, "BehandlungsEntwurf", StringComparison.OrdinalIgnoreCase)) return;
        // The revision is committed by its own SaveChangesAsync before the caller saves the note
        // change, so the history row exists even if the later save fails. Any error here is
        // swallowed so the caller's change still goes ahead.
        try
        {
            // ChangedBy falls back to the operating-system user name when no session user is set.
            // ChangedAt uses local time.
            var rev = new PatientRecordRevisionEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = existing.PatientId ?? string.Empty,
                EntityType = "PatientNote",
                EntityId = existing.Id,
                Kategorie = existing.Kategorie ?? string.Empty,
                Action = action,
                PreviousContent = existing.Inhalt ?? string.Empty,
                ChangedBy = PraxismanagerV2.Core.AppSession.CurrentUser?.Username ?? Environment.UserName,
                OriginalCreatedAt = existing.CreatedAt,
                ChangedAt = DateTime.Now
            };
            _context.PatientRecordRevisions.Add(rev);
            // This saves every pending tracked entity, not just the revision. The callers clear
            // the tracker and load with AsNoTracking beforehand, so only the revision is pending.
            await _context.SaveChangesAsync();
            // Historienzeile sofort freigeben: KEIN Change-Tracker-Rueckstand.
            _context.Entry(rev).State = EntityState.Detached;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Works like the note helper, with two differences: draft categories are not skipped, and
    /// Kategorie falls back to "Medikament". The previous state is stored as a JSON snapshot
    /// instead of a single text field.
    /// </summary>
    private async Task RecordMedicationRevisionSafeAsync(PatientMedicationEntity existing, string action)
    {
        if (_context == null || existing == null) return;
        try
        {
            // The anonymous object takes the entity's property names, so the JSON keys match those
            // names. The snapshot holds more fields than SaveMedicationAsync compares when it
            // decides whether to record a revision.
            var snapshot = System.Text.Json.JsonSerializer.Serialize(new
            {
                existing.Kategorie, existing.Praeparat, existing.PZN, existing.Darreichungsform,
                existing.Menge, existing.Einheit, existing.Applikation, existing.SchemaMo, existing.SchemaMi,
                existing.SchemaAb, existing.SchemaNa, existing.Einnahmezeitpunkt, existing.Dosierung,
                existing.Bemerkung, existing.Zusammensetzung, existing.IsBedarfsmedikation, existing.VerordnetAm,
                existing.IsActive, existing.Vermerk
            });
            var rev = new PatientRecordRevisionEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                PatientId = existing.PatientId ?? string.Empty,
                EntityType = "PatientMedication",
                EntityId = existing.Id,
                Kategorie = existing.Kategorie ?? "Medikament",
                Action = action,
                PreviousContent = snapshot,
                ChangedBy = PraxismanagerV2.Core.AppSession.CurrentUser?.Username ?? Environment.UserName,
                OriginalCreatedAt = existing.CreatedAt,
                ChangedAt = DateTime.Now
            };
            _context.PatientRecordRevisions.Add(rev);
            await _context.SaveChangesAsync();
            // Historienzeile sofort freigeben.
            _context.Entry(rev).State = EntityState.Detached;
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Returns null when there is no context or no note with this id. There is no catch, so query
    /// exceptions reach the caller after the lock is released.
    /// </summary>
    public async Task<PatientNoteEntity?> GetNoteByIdAsync(string id)
    {
        await _dbLock.WaitAsync();
        try { return _context != null ? await _context.PatientNotes.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id) : null; }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Returns the patient's notes in no defined order. The list is empty without a context.
    /// </summary>
    public async Task<List<PatientNoteEntity>> GetNotesForPatientAsync(string patientId)
    {
        await _dbLock.WaitAsync();
        try { return _context != null ? await _context.PatientNotes.AsNoTracking().Where(n => n.PatientId == patientId).ToListAsync() : new List<PatientNoteEntity>(); }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Matches the category with an exact equality in the query, unlike the case-insensitive draft
    /// check used elsewhere.
    /// </summary>
    public async Task<List<PatientNoteEntity>> GetNotesByCategoryAsync(string kategorie)
    {
        await _dbLock.WaitAsync();
        try { return _context != null ? await _context.PatientNotes.AsNoTracking().Where(n => n.Kategorie == kategorie).ToListAsync() : new List<PatientNoteEntity>(); }
        finally { _dbLock.Release(); }
    }
    public async Task ReassignPatientDataAsync(string sourceId, string targetId, Dictionary<string, string> renames)
    {
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return;
            // Starts with an empty tracker, so the SaveChangesAsync below persists only the
            // entities loaded and changed in this method.
            _context.ChangeTracker.Clear();

            foreach (var medication in await _context.PatientMedications.Where(m => m.PatientId == sourceId).ToListAsync())
                medication.PatientId = targetId;
            foreach (var todo in await _context.Todos.Where(t => t.PatientId == sourceId).ToListAsync())
                todo.PatientId = targetId;
            // Aenderungshistorie gehoert fachlich zum Patienten und bleibt beim Zusammenfuehren lueckenlos erhalten.
            try
            {
                // Moving revisions has its own try, so a failure to load them does not stop the
                // rest of the merge.
                foreach (var revision in await _context.PatientRecordRevisions.Where(r => r.PatientId == sourceId).ToListAsync())
                    revision.PatientId = targetId;
            }
            catch { }

            // Cloud documents are only reassigned while a cloud connection is active. Otherwise
            // they keep the source id.
            if (_isCloudConnectionActive)
            {
                var sourceDocs = await _context.CloudDocuments.Where(d => d.PatientId == sourceId).ToListAsync();
                if (sourceDocs.Count > 0)
                {
                    // Holds the file names the target already has, compared case-insensitively.
                    // Each reassigned document's name is added to it as well.
                    var usedNames = new HashSet<string>(await _context.CloudDocuments.Where(d => d.PatientId == targetId).Select(d => d.FileName).ToListAsync(), StringComparer.OrdinalIgnoreCase);
                    foreach (var doc in sourceDocs)
                    {
                        var newName = doc.FileName;
                        if (renames.TryGetValue(newName, out var alias)) newName = alias; // Dublettenname übergeben
                        // Example: if "Befund.pdf" is taken, the name becomes "Befund
                        // (zusammengeführt).pdf". If that is taken too, the loop tries "Befund
                        // (zusammengeführt 2).pdf", then 3, and so on until a free name is found.
                        if (usedNames.Contains(newName))
                        {
                            var baseName = Path.GetFileNameWithoutExtension(newName);
                            var ext = Path.GetExtension(newName);
                            int n = 2; var candidate = baseName + " (zusammengeführt)" + ext;
                            while (usedNames.Contains(candidate)) candidate = $"{baseName} (zusammengeführt {n++}){ext}";
                            newName = candidate;
                        }
                        // The final name is reported only when it differs from the original other
                        // than by letter case.
                        if (!string.Equals(newName, doc.FileName, StringComparison.OrdinalIgnoreCase))
                            renames[doc.FileName] = newName; // Aufrufer kennt den finalen Namen
                        // Reserving the chosen name stops a later source document with the same
                        // name from getting the identical target name.
                        usedNames.Add(newName);
                        doc.FileName = newName;
                        doc.PatientId = targetId;
                    }
                }
            }

            // Commits all reassignments together. The audit entry is written only after that
            // succeeds.
            await _context.SaveChangesAsync();
            await CreateAuditLogAsync("Patients", targetId, "UPDATE", "Daten von Patient " + sourceId + " wurden zusammengeführt.");
        }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Inserts the note if no row has its id, otherwise overwrites it. First it stores a revision
    /// of the old version when content, category or period changed.
    /// </summary>
    public async Task SavePatientNoteAsync(PatientNoteEntity note) 
    { 
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return; 
            // Clearing the tracker avoids a conflict if another instance with the same key was
            // tracked earlier, which would make Add or Update throw.
            _context.ChangeTracker.Clear();
            // A blank id gets a new GUID, so the lookup below finds nothing and the note is
            // inserted.
            if (string.IsNullOrWhiteSpace(note.Id)) note.Id = Guid.NewGuid().ToString("N");

            var existing = await _context.PatientNotes.AsNoTracking().FirstOrDefaultAsync(n => n.Id == note.Id);
            // ModifiedAt is set before the comparison but is not part of it, so a timestamp change
            // alone creates no revision.
            note.ModifiedAt = DateTime.Now;

            // Bei jeder echten Aenderung (Inhalt/Kategorie/Zeitraum) die alte Version revisionssicher sichern.
            bool contentChanged = existing != null
                                  && !string.Equals(existing.Kategorie, "BehandlungsEntwurf", StringComparison.OrdinalIgnoreCase)
                                  && !(string.Equals(existing.Inhalt ?? string.Empty, note.Inhalt ?? string.Empty, StringComparison.Ordinal)
                                       && string.Equals(existing.Kategorie ?? string.Empty, note.Kategorie ?? string.Empty, StringComparison.Ordinal)
                                       && existing.ZeitraumVon == note.ZeitraumVon
                                       && existing.ZeitraumBis == note.ZeitraumBis);
            // Example: a stored note reads "A" and is saved again with "A", the same category and
            // the same period. contentChanged is false, so no revision is written. Saving "B"
            // instead writes the old "A". Stored draft notes are never versioned.
            if (contentChanged)
            {
                await RecordNoteRevisionSafeAsync(existing!, "UPDATE");
                // The revision has already been committed and detached, so clearing leaves nothing
                // pending for the note save.
                _context.ChangeTracker.Clear(); // Revision-Entitaet sofort freigeben — KEIN Change-Tracker-Rueckstand.
            }
            // Update marks every property as modified, so the passed object's full state replaces
            // the stored row.
            if (existing == null) _context.PatientNotes.Add(note);
            else _context.PatientNotes.Update(note);

            await _context.SaveChangesAsync();
            await CreateAuditLogAsync("PatientNotes", note.Id, existing == null ? "INSERT" : "UPDATE", note.Kategorie);
        }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Deletes the note row for real. For a recent note it first stores a DELETE revision; for an
    /// old one it removes that note's existing revisions instead.
    /// </summary>
    public async Task DeletePatientNoteAsync(PatientNoteEntity note) 
    { 
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null || note == null) return; 
            _context.ChangeTracker.Clear();
            // If no stored row is found, the passed object supplies CreatedAt and Kategorie for
            // the checks below.
            var existing = await _context.PatientNotes.AsNoTracking().FirstOrDefaultAsync(n => n.Id == note.Id) ?? note;
            // ECHTE Löschung (kein Soft-Delete) PLUS revisionssichere Alt-Kopie der gelöschten Notiz (Verlaufshistorie).
            var cutoff = new DateTime(DateTime.Today.Year - 10, 1, 1);
            // The cutoff is 1 January of the year ten years before the current year. Example: if
            // the current year is Y, notes created on or after 1 January Y-10 get a revision.
            if (existing.CreatedAt >= cutoff)
            {
                await RecordNoteRevisionSafeAsync(existing, "DELETE");
                _context.ChangeTracker.Clear(); // Revision sofort freigeben — KEIN Change-Tracker-Rueckstand.
            }
            else
            {
                // Alte Notiz: eventuelle Revisions wegräumen (ausserhalb des Aufbewahrungsrahmens).
                try
                {
                    // Revisions are matched by EntityId only, whatever their EntityType.
                    var staleRevs = await _context.PatientRecordRevisions.Where(r => r.EntityId == note.Id).ToListAsync();
                    if (staleRevs.Count > 0) { _context.PatientRecordRevisions.RemoveRange(staleRevs); await _context.SaveChangesAsync(); _context.ChangeTracker.Clear(); }
                }
                catch { _context.ChangeTracker.Clear(); }
            }
            // A stub holding only the key, marked Deleted, issues the delete without loading the
            // row. If no row is affected, EF Core throws on save, and the lock is still released
            // in finally.
            var entry = new PatientNoteEntity { Id = note.Id };
            _context.Entry(entry).State = EntityState.Deleted;
            
            await _context.SaveChangesAsync();
            await CreateAuditLogAsync("PatientNotes", note.Id, "DELETE", existing.Kategorie);
        }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// EnsureSchemaParsed runs on each loaded medication before the list is returned.
    /// </summary>
    public async Task<List<PatientMedicationEntity>> GetMedicationsForPatientAsync(string patientId) 
    { 
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return new List<PatientMedicationEntity>(); 
            var meds = await _context.PatientMedications.AsNoTracking().Where(m => m.PatientId == patientId).ToListAsync();
            foreach (var m in meds) m.EnsureSchemaParsed();
            return meds;
        }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Loads every medication of every patient, without any filter.
    /// </summary>
    public async Task<List<PatientMedicationEntity>> GetAllPatientMedicationsAsync()
    {
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return new List<PatientMedicationEntity>();
            var meds = await _context.PatientMedications.AsNoTracking().ToListAsync();
            foreach (var m in meds) m.EnsureSchemaParsed();
            return meds;
        }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Inserts or overwrites a medication. First it records a JSON revision of the old state when
    /// one of the compared fields changed.
    /// </summary>
    public async Task SaveMedicationAsync(PatientMedicationEntity medication) 
    { 
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return; 
            _context.ChangeTracker.Clear();
            if (string.IsNullOrWhiteSpace(medication.Id)) medication.Id = Guid.NewGuid().ToString("N");
            
            // Runs before the comparison and before the save, so both work on the parsed form.
            medication.EnsureSchemaParsed();

            var existing = await _context.PatientMedications.AsNoTracking().FirstOrDefaultAsync(m => m.Id == medication.Id);
            // Bei Aenderung von Praeparat, Dosierung, Zusammensetzung, Bemerkung, Vermerk, Status oder Verordnungsdatum
            // die alte Version revisionssicher sichern.
            bool medChanged = existing != null
                              && !(string.Equals(existing.Praeparat ?? string.Empty, medication.Praeparat ?? string.Empty, StringComparison.Ordinal)
                                   && string.Equals(existing.Dosierung ?? string.Empty, medication.Dosierung ?? string.Empty, StringComparison.Ordinal)
                                   && string.Equals(existing.Zusammensetzung ?? string.Empty, medication.Zusammensetzung ?? string.Empty, StringComparison.Ordinal)
                                   && string.Equals(existing.Bemerkung ?? string.Empty, medication.Bemerkung ?? string.Empty, StringComparison.Ordinal)
                                   && string.Equals(existing.Vermerk ?? string.Empty, medication.Vermerk ?? string.Empty, StringComparison.Ordinal)
                                   && existing.IsActive == medication.IsActive
                                   && existing.IsBedarfsmedikation == medication.IsBedarfsmedikation
                                   && existing.VerordnetAm.Date == medication.VerordnetAm.Date);
            // VerordnetAm is compared by date only, so a change in time of day alone records no
            // revision. Fields left out of the comparison, such as Menge or the Schema fields,
            // never trigger one.
            if (medChanged)
            {
                await RecordMedicationRevisionSafeAsync(existing!, "UPDATE");
                _context.ChangeTracker.Clear(); // Revision-Entitaet sofort freigeben — KEIN Change-Tracker-Rueckstand.
            }
            if (existing == null) _context.PatientMedications.Add(medication);
            else _context.PatientMedications.Update(medication);

            await _context.SaveChangesAsync();
            // The audit detail combines category and status, for example "Medikament (Aktiv)" for
            // an active entry in that category.
            await CreateAuditLogAsync("PatientMedications", medication.Id, existing == null ? "INSERT" : "UPDATE", medication.Kategorie + " (" + (medication.IsActive ? "Aktiv" : "Inaktiv") + ")");
        }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Deletes the medication with the same retention rule as notes. Rows created on or after 1
    /// January ten years back get a DELETE revision; older rows lose their stored revisions.
    /// </summary>
    public async Task DeleteMedicationAsync(PatientMedicationEntity medication) 
    { 
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null || medication == null) return; 
            _context.ChangeTracker.Clear();
            // Falls back to the passed object when the row is not found, so CreatedAt and
            // Kategorie still come from somewhere.
            var existing = await _context.PatientMedications.AsNoTracking().FirstOrDefaultAsync(m => m.Id == medication.Id) ?? medication;
            // ECHTE Löschung (kein Soft-Delete) + revisionssichere Alt-Kopie der gelöschten Medikation, innerhalb der Retention.
            var cutoff = new DateTime(DateTime.Today.Year - 10, 1, 1);
            if (existing.CreatedAt >= cutoff)
            {
                await RecordMedicationRevisionSafeAsync(existing, "DELETE");
                _context.ChangeTracker.Clear(); // Revision sofort freigeben — KEIN Change-Tracker-Rueckstand.
            }
            else
            {
                try
                {
                    // Matched by EntityId alone, like the note deletion.
                    var staleRevs = await _context.PatientRecordRevisions.Where(r => r.EntityId == medication.Id).ToListAsync();
                    if (staleRevs.Count > 0) { _context.PatientRecordRevisions.RemoveRange(staleRevs); await _context.SaveChangesAsync(); _context.ChangeTracker.Clear(); }
                }
                catch { _context.ChangeTracker.Clear(); }
            }
            // The delete by key works without tracking the loaded row. The tracker was cleared
            // above, so no other instance with this id is tracked.
            var entry = new PatientMedicationEntity { Id = medication.Id };
            _context.Entry(entry).State = EntityState.Deleted;
            
            await _context.SaveChangesAsync();
            await CreateAuditLogAsync("PatientMedications", medication.Id, "DELETE", existing.Kategorie + " gelöscht");
        }
        finally { _dbLock.Release(); }
    }
    /// <summary>
    /// Returns each non-empty preparation name once, sorted by the database query. Null and empty
    /// names are filtered out before the distinct step.
    /// </summary>
    public async Task<List<string>> GetUniqueMedicationNamesAsync()
    {
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return new List<string>();
            return await _context.PatientMedications.AsNoTracking()
                .Where(m => m.Praeparat != null && m.Praeparat != "")
                .Select(m => m.Praeparat)
                .Distinct()
                .OrderBy(p => p)
                .ToListAsync();
        }
        finally { _dbLock.Release(); }
    }
}

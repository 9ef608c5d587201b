/*
 * Reads, searches, saves and deletes patient records through the shared EF Core context, running
 * each method's database work while holding _dbLock and releasing it in finally. Reads and
 * searches use untracked queries, and search results are sorted by last name, then first name.
 * Saving chooses insert or update from an untracked lookup of the ID and then writes an audit
 * entry. Deleting first checks a ten-year retention rule against notes and invoices and throws if
 * it applies; otherwise it removes the patient's revisions and, on a cloud connection, their cloud
 * documents along with the patient in one SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using Microsoft.EntityFrameworkCore;


namespace PraxismanagerV2.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Loads all patients untracked, or returns an empty list without a context.
        /// </summary>
        public async Task<List<PatientEntity>> GetAllPatientsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                return _context != null ? await _context.Patients.AsNoTracking().ToListAsync() : new List<PatientEntity>();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Returns null both without a context and when no patient has this ID.
        /// </summary>
        public async Task<PatientEntity?> GetPatientAsync(string id)
        {
            await _dbLock.WaitAsync();
            try
            {
                return _context != null ? await _context.Patients.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id) : null;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Matches the query as a substring against names, company, address, tags, contact and
        /// mobile fields, capped by limit.
        /// </summary>
        public async Task<List<PatientEntity>> SearchPatientsAsync(string query, int limit = 50)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<PatientEntity>();

                // A blank query lists all patients ordered by Nachname, then Vorname.
                if (string.IsNullOrWhiteSpace(query))
                {
                    var q = _context.Patients.AsNoTracking().OrderBy(p => p.Nachname).ThenBy(p => p.Vorname);
                    // A limit of zero, below zero or int.MaxValue means no cap; a limit of 50
                    // returns the first 50 in name order.
                    if (limit > 0 && limit < int.MaxValue)
                    {
                        return await q.Take(limit).ToListAsync();
                    }
                    return await q.ToListAsync();
                }

                // The query and each field are lowercased, so matching ignores case; each field is
                // null-checked first, so a missing value just fails to match.
                var str = query.ToLower();
                var q2 = _context.Patients.AsNoTracking()
                    .Where(p => (p.Nachname != null && p.Nachname.ToLower().Contains(str)) ||
                                (p.Vorname != null && p.Vorname.ToLower().Contains(str)) ||
                                (p.Firma != null && p.Firma.ToLower().Contains(str)) ||
                                (p.Strasse != null && p.Strasse.ToLower().Contains(str)) ||
                                (p.Ort != null && p.Ort.ToLower().Contains(str)) ||
                                (p.PLZ != null && p.PLZ.ToLower().Contains(str)) ||
                                (p.Tags != null && p.Tags.ToLower().Contains(str)) ||
                                (p.Bundesland != null && p.Bundesland.ToLower().Contains(str)) ||
                                (p.Land != null && p.Land.ToLower().Contains(str)) ||
                                (p.KontaktInfo != null && p.KontaktInfo.ToLower().Contains(str)) ||
                                (p.Mobiltelefon != null && p.Mobiltelefon.ToLower().Contains(str)))
                    .OrderBy(p => p.Nachname)
                    .ThenBy(p => p.Vorname);

                if (limit > 0 && limit < int.MaxValue)
                {
                    return await q2.Take(limit).ToListAsync();
                }
                return await q2.ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Inserts or updates keyed by ID and writes the passed object as it is; unlike the
        /// appointment save, no text fields are normalised here.
        /// </summary>
        public async Task SavePatientAsync(PatientEntity patient)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;
                // Drops entities tracked by earlier calls on the shared context, so Add or Update
                // of this instance cannot collide with a tracked one.
                _context.ChangeTracker.Clear();
                
                if (string.IsNullOrWhiteSpace(patient.Id)) patient.Id = Guid.NewGuid().ToString("N");
                var existing = await _context.Patients.AsNoTracking().FirstOrDefaultAsync(p => p.Id == patient.Id);
                patient.ModifiedAt = DateTime.Now;

                if (existing == null)
                {
                    _context.Patients.Add(patient);
                }
                else
                {
                    _context.Patients.Update(patient);
                }

                await _context.SaveChangesAsync();
                // The audit text records the customer number and the archive flag.
                var auditDetail = $"Patient Kd.-Nr. {patient.Kundennummer} (Archiviert: {(patient.IsArchived ? "Ja" : "Nein")})";
                await CreateAuditLogAsync("Patients", patient.Id, existing == null ? "INSERT" : "UPDATE", auditDetail);
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Deletes a patient unless retention-protected records exist, in which case it throws
        /// InvalidOperationException; a null patient or missing context returns without changes.
        /// </summary>
        public async Task DeletePatientAsync(PatientEntity patient)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null || patient == null) return;
                _context.ChangeTracker.Clear();

                // 1. Aufbewahrungsfrist-Sperre (§ 630f BGB / § 147 AO)
                // Stichtag ist der 1. Januar des Jahres vor zehn Jahren.
                var cutoff10Years = new DateTime(DateTime.Today.Year - 10, 1, 1);
                
                // Any note outside category "BehandlungsEntwurf" created on or after the cutoff
                // blocks deletion; with the cutoff in year Y-10, a note from any day of Y-10
                // blocks it, while one from the last day of Y-11 does not.
                var hasProtectedNotes = await _context.PatientNotes
                    .AsNoTracking()
                    .AnyAsync(n => n.PatientId == patient.Id && 
                                   n.Kategorie != "BehandlungsEntwurf" && 
                                   n.CreatedAt >= cutoff10Years);

                // Invoices count unless IsZurueckgehalten is set, and they are compared to the
                // same cutoff by RechnungsDatum.
                var hasProtectedInvoices = await _context.Invoices
                    .AsNoTracking()
                    .AnyAsync(i => i.PatientId == patient.Id && 
                                   !i.IsZurueckgehalten &&
                                   i.RechnungsDatum >= cutoff10Years);

                if (hasProtectedNotes || hasProtectedInvoices)
                {
                    // Thrown before anything is marked for removal, so the patient and all related
                    // rows stay; the lock is still released in finally.
                    throw new System.InvalidOperationException("Für diesen Patienten liegen noch aufbewahrungspflichtige Behandlungsdokumentationen oder Rechnungen (< 10 Jahre gem. § 630f BGB / § 147 AO) vor. Bitte archiviere die Akte stattdessen.");
                }

                // 2. Lösche zugehörige Behandlungsrevisionen (Fehler werden ignoriert)
                try
                {
                    // Revisions are loaded tracked so RemoveRange can mark them; the actual delete
                    // happens in the single SaveChangesAsync below.
                    var revisions = await _context.PatientRecordRevisions
                        .Where(r => r.PatientId == patient.Id)
                        .ToListAsync();
                    if (revisions.Count > 0)
                    {
                        _context.PatientRecordRevisions.RemoveRange(revisions);
                    }
                }
                catch { }

                // 3. Patient löschen (Trennen des Change-Trackings, um DbUpdateConcurrencyException zu vermeiden)
                var stubPatient = new PatientEntity { Id = patient.Id };
                // A stub carrying only the key and marked Deleted is enough for a DELETE by ID,
                // and the caller's instance is never attached.
                _context.Entry(stubPatient).State = EntityState.Deleted;

                // 4. Zugehörige Cloud-Dokumente löschen (um Foreign-Key-Constraint-Fehler in PostgreSQL SaaS zu verhindern)
                if (_isCloudConnectionActive)
                {
                    try
                    {
                        // Runs only for an active cloud connection; documents are marked like the
                        // revisions and deleted in the same save.
                        var cloudDocs = await _context.CloudDocuments
                            .Where(d => d.PatientId == patient.Id)
                            .ToListAsync();
                        if (cloudDocs.Count > 0)
                        {
                            _context.CloudDocuments.RemoveRange(cloudDocs);
                        }
                    }
                    catch { }
                }

                // Revisions, cloud documents and the patient are removed in this one call, so if
                // it fails, none of them is removed.
                await _context.SaveChangesAsync();
                // The audit entry is written only after the deletion succeeded.
                await CreateAuditLogAsync("Patients", patient.Id, "DELETE", $"Patientenprofil (Kd.-Nr. {patient.Kundennummer}) wurde gelöscht.");
            }
            finally
            {
                _dbLock.Release();
            }
        }


    }
}

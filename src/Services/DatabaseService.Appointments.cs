/*
 * Persists appointments and their participants through the shared EF Core context, running each
 * public method's database work while holding _dbLock and releasing it in a finally block. Saves
 * clear the change tracker, look up any existing row without tracking to choose between insert and
 * update, save, then write an audit entry. Every save and delete collects the patient IDs whose
 * data it touches and, only after the lock is released, hands them to QueueCompanionRefresh, which
 * starts one refresh per distinct patient. Reads return untracked lists, or an empty list when no
 * context is present.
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
        /// Inserts or updates an appointment and does nothing when no context exists; the passed
        /// object is changed in place (ID, empty strings, ModifiedAt) and is itself handed to EF.
        /// </summary>
        public async Task SaveAppointmentAsync(AppointmentEntity appointment)
        {
            // Collects every patient whose data may change; entries may be null or repeated
            // because QueueCompanionRefresh filters them.
            var refreshPids = new List<string>();
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;
                // The context is shared across calls, so entities tracked by an earlier call are
                // dropped here; otherwise Add or Update of this instance could clash with a
                // tracked instance that has the same key.
                _context.ChangeTracker.Clear();

                // A blank ID marks a new appointment, which gets a 32-character hex GUID without
                // hyphens ("N" format).
                if (string.IsNullOrWhiteSpace(appointment.Id)) appointment.Id = Guid.NewGuid().ToString("N");
                // Each nullable text field below is replaced by an empty string, so no null string
                // is written for these columns.
                appointment.PatientId = appointment.PatientId ?? string.Empty;
                appointment.Titel = appointment.Titel ?? string.Empty;
                appointment.Notizen = appointment.Notizen ?? string.Empty;
                appointment._LegacyGoogleEventId = appointment._LegacyGoogleEventId ?? string.Empty;
                appointment.RoomId = appointment.RoomId ?? string.Empty;
                appointment.OwnerUserId = appointment.OwnerUserId ?? string.Empty;
                appointment.VisitLocationName = appointment.VisitLocationName ?? string.Empty;
                appointment.VisitAddress = appointment.VisitAddress ?? string.Empty;
                appointment.LocationId = appointment.LocationId ?? string.Empty;
                appointment.CourseZiffer = appointment.CourseZiffer ?? string.Empty;
                appointment.CourseServiceText = appointment.CourseServiceText ?? string.Empty;
                appointment.CourseDescription = appointment.CourseDescription ?? string.Empty;
                appointment.CourseOptionsJson = appointment.CourseOptionsJson ?? string.Empty;

                // The lookup is untracked, so it puts no second instance with the same key into
                // the tracker before Update. Its result decides insert versus update and keeps the
                // old values for the audit text and the refresh list.
                var existing = await _context.Appointments.AsNoTracking().FirstOrDefaultAsync(a => a.Id == appointment.Id);

                appointment.ModifiedAt = DateTime.Now;

                // Both the old and the new patient are refreshed, so moving an appointment from
                // patient A to patient B updates the companions of both A and B.
                refreshPids.Add(existing?.PatientId);
                refreshPids.Add(appointment.PatientId);
                // Participants are gathered if the appointment is a group course now or was one
                // before, so turning a course into a single appointment still refreshes the former
                // participants.
                if (appointment.IsGroupCourse || (existing?.IsGroupCourse ?? false))
                {
                    var participantIds = await _context.AppointmentParticipants.AsNoTracking()
                        .Where(p => p.AppointmentId == appointment.Id && !string.IsNullOrEmpty(p.PatientId))
                        .Select(p => p.PatientId!)
                        .ToListAsync();
                    refreshPids.AddRange(participantIds);
                }

                if (existing == null)
                {
                    _context.Appointments.Add(appointment);
                }
                else
                {
                    // Update marks every property as modified, so all columns are overwritten with
                    // the passed values, including any the caller left at defaults.
                    _context.Appointments.Update(appointment);
                }

                await _context.SaveChangesAsync();

                // Builds text such as "Yoga (<day.month.year> 09:30, Abgerechnet: Ja)", using
                // 24-hour time.
                var auditDetail = $"{appointment.Titel} ({appointment.StartTime:dd.MM.yyyy HH:mm}, Abgerechnet: {(appointment.IsAbgerechnet ? "Ja" : "Nein")})";
                // The status note is appended only on an update that flips IsAbgerechnet; an
                // insert never gets one.
                if (existing != null && existing.IsAbgerechnet != appointment.IsAbgerechnet)
                {
                    auditDetail += appointment.IsAbgerechnet ? " [Status: Als abgerechnet markiert]" : " [Status: Als offen freigegeben]";
                }

                // The audit entry is written only after SaveChangesAsync succeeded, while the lock
                // is still held.
                await CreateAuditLogAsync("Appointments", appointment.Id, existing == null ? "INSERT" : "UPDATE", auditDetail);
            }
            finally
            {
                _dbLock.Release();
            }

            // This line is not reached when saving throws; after the early return for a missing
            // context the list is still empty, so nothing is queued.
            QueueCompanionRefresh(refreshPids);
        }

        /// <summary>
        /// Deletes an appointment together with all its participant rows and audits the deletion; a
        /// null appointment or a missing context returns without changes.
        /// </summary>
        public async Task DeleteAppointmentAsync(AppointmentEntity appointment)
        {
            // The ?. lets this line run before the null check; a null appointment yields a single
            // null entry, which the refresh filter discards.
            var refreshPids = new List<string?> { appointment?.PatientId };
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null || appointment == null) return;

                // Participant IDs have to be read before the bulk delete below removes those rows.
                var participantIds = await _context.AppointmentParticipants.AsNoTracking()
                    .Where(p => p.AppointmentId == appointment.Id && !string.IsNullOrEmpty(p.PatientId))
                    .Select(p => p.PatientId!)
                    .ToListAsync();
                refreshPids.AddRange(participantIds);

                // Bulk-Delete ohne Change-Tracking: vermeidet DbUpdateConcurrencyException,
                // wenn der Termin in einer zweiten Ansicht inzwischen schon gelöscht wurde.
                await _context.AppointmentParticipants.Where(p => p.AppointmentId == appointment.Id).ExecuteDeleteAsync();
                // Participants are deleted first, so no participant row is left for an appointment
                // row that is already gone. Both statements run immediately against the database
                // and simply delete zero rows if nothing matches.
                await _context.Appointments.Where(a => a.Id == appointment.Id).ExecuteDeleteAsync();

                // The audit text is taken from the caller's object, so it shows the values passed
                // in, not the stored ones.
                await CreateAuditLogAsync("Appointments", appointment.Id, "DELETE", $"{appointment.Titel} ({appointment.StartTime:dd.MM.yyyy HH:mm})");
            }
            finally
            {
                _dbLock.Release();
            }
            QueueCompanionRefresh(refreshPids);
        }


        /// <summary>
        /// Returns the participant rows of all appointments, untracked.
        /// </summary>
        public async Task<List<AppointmentParticipantEntity>> GetAllAppointmentParticipantsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                return _context != null
                    ? await _context.AppointmentParticipants.AsNoTracking().ToListAsync()
                    : new List<AppointmentParticipantEntity>();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// A blank ID or a missing context gives an empty list; otherwise rows are sorted by
        /// CreatedAt, oldest first.
        /// </summary>
        public async Task<List<AppointmentParticipantEntity>> GetParticipantsForAppointmentAsync(string appointmentId)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null || string.IsNullOrWhiteSpace(appointmentId))
                {
                    return new List<AppointmentParticipantEntity>();
                }

                return await _context.AppointmentParticipants
                    .AsNoTracking()
                    .Where(p => p.AppointmentId == appointmentId)
                    .OrderBy(p => p.CreatedAt)
                    .ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Insert or update for a participant, following the same steps as SaveAppointmentAsync:
        /// clear the tracker, normalise fields, look up untracked, save, audit.
        /// </summary>
        public async Task SaveAppointmentParticipantAsync(AppointmentParticipantEntity participant)
        {
            var refreshPids = new List<string?>();
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null || participant == null) return;
                _context.ChangeTracker.Clear();

                if (string.IsNullOrWhiteSpace(participant.Id)) participant.Id = Guid.NewGuid().ToString("N");
                participant.AppointmentId = participant.AppointmentId ?? string.Empty;
                participant.PatientId = participant.PatientId ?? string.Empty;
                participant.ParticipantName = participant.ParticipantName ?? string.Empty;
                participant.ParticipantEmail = participant.ParticipantEmail ?? string.Empty;
                participant.ParticipantPhone = participant.ParticipantPhone ?? string.Empty;
                participant.ParticipantAddress = participant.ParticipantAddress ?? string.Empty;
                participant.BookingToken = participant.BookingToken ?? string.Empty;
                // A blank or whitespace status becomes "Angemeldet"; the other fields only have
                // null replaced.
                participant.Status = string.IsNullOrWhiteSpace(participant.Status) ? "Angemeldet" : participant.Status;
                participant.InvoiceId = participant.InvoiceId ?? string.Empty;
                participant.PassCardId = participant.PassCardId ?? string.Empty;
                participant.Notes = participant.Notes ?? string.Empty;

                var existing = await _context.AppointmentParticipants.AsNoTracking().FirstOrDefaultAsync(p => p.Id == participant.Id);
                participant.ModifiedAt = DateTime.Now;

                // Old and new patient are both refreshed, which covers a participant moved to
                // another patient.
                refreshPids.Add(existing?.PatientId);
                refreshPids.Add(participant.PatientId);

                if (existing == null)
                {
                    // CreatedAt is filled only for new rows left at default, so a caller-supplied
                    // value is kept; on updates the passed value is written unchanged.
                    if (participant.CreatedAt == default)
                    {
                        participant.CreatedAt = DateTime.Now;
                    }
                    _context.AppointmentParticipants.Add(participant);
                }
                else
                {
                    _context.AppointmentParticipants.Update(participant);
                }

                await _context.SaveChangesAsync();
                // The audit text is the name followed by the status, for example "Name
                // (Angemeldet)".
                await CreateAuditLogAsync("AppointmentParticipants", participant.Id, existing == null ? "INSERT" : "UPDATE", participant.ParticipantName + " (" + participant.Status + ")");
            }
            finally
            {
                _dbLock.Release();
            }
            QueueCompanionRefresh(refreshPids);
        }

        /// <summary>
        /// Removes one participant row by ID and audits it; the appointment row is left untouched.
        /// </summary>
        public async Task DeleteAppointmentParticipantAsync(AppointmentParticipantEntity participant)
        {
            var refreshPids = new List<string?> { participant?.PatientId };
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null || participant == null) return;
                // Bulk-Delete ohne Change-Tracking: vermeidet DbUpdateConcurrencyException,
                // wenn der Teilnehmer in einer zweiten Ansicht inzwischen schon entfernt wurde.
                await _context.AppointmentParticipants.Where(p => p.Id == participant.Id).ExecuteDeleteAsync();
                // The audit entry is written even when the delete matched no row.
                await CreateAuditLogAsync("AppointmentParticipants", participant.Id, "DELETE", participant.ParticipantName ?? string.Empty);
            }
            finally
            {
                _dbLock.Release();
            }
            QueueCompanionRefresh(refreshPids);
        }

        // Löst nach Freigabe der Sperre einen Companion-Refresh für alle betroffenen Patienten aus.
        // Die Aufrufe werden nicht abgewartet (fire-and-forget).
        private void QueueCompanionRefresh(IEnumerable<string?> patientIds)
        {
            if (patientIds == null) return;
            // Blank IDs and "PORTAL" in any casing are skipped, and duplicates are compared
            // case-insensitively; for example, ["A1", null, "a1", "Portal"] starts a single
            // refresh for "A1".
            foreach (var pid in patientIds.Where(id => !string.IsNullOrWhiteSpace(id) && !string.Equals(id, "PORTAL", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _ = CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(this, pid!);
            }
        }


    }
}

using Microsoft.EntityFrameworkCore;
using Npgsql;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Removes a commission if it is older than the retention threshold, and otherwise hands it
        /// to the reversal path. A null context, a null argument or an Id that no longer exists in
        /// the database all return without doing anything.
        /// </summary>
        public async Task DeleteCommissionAsync(CommissionEntity commission)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null || commission == null) return;

                // Detach any local tracking to avoid conflicts
                var local = _context.Commissions.Local.FirstOrDefault(c => c.Id == commission.Id);
                // Detaching matters because the delete below attaches a new stub with the same
                // key, and EF would throw if another instance with that key were still tracked.
                if (local != null) _context.Entry(local).State = EntityState.Detached;

                var existing = await _context.Commissions.AsNoTracking().FirstOrDefaultAsync(c => c.Id == commission.Id);
                if (existing == null) return;

                // GoBD: Einnahmen sind 10 Jahre aufbewahrungspflichtig.
                // Physisches Löschen ist nur für Einnahmen erlaubt, die vor dem 1. Januar des
                // zehnten Jahres vor dem aktuellen Jahr liegen; alle anderen werden storniert.
                var tenYearThreshold = new DateTime(DateTime.Today.Year - 10, 1, 1);
                // If today is in year Y, the threshold is 1 January of Y-10, so a commission dated
                // 31 December of Y-11 is deleted and one dated 1 January of Y-10 is reversed.
                if (existing.Datum < tenYearThreshold)
                {
                    // Altdaten-Bereinigung: Aufbewahrungsfrist abgelaufen.
                    var forDelete = new CommissionEntity { Id = existing.Id };
                    // A stub that carries only the key is enough for EF to issue a DELETE, so the
                    // full row does not have to be loaded with tracking.
                    _context.Entry(forDelete).State = EntityState.Deleted;
                    await _context.SaveChangesAsync();
                    // The audit entry is written only after SaveChangesAsync has returned, so a
                    // failed delete leaves no DELETE entry.
                    await CreateAuditLogAsync("Commissions", existing.Id, "DELETE", $"Löschung Alt-Einnahme (>10 J.) {existing.Partner}");
                }
                else
                {
                    // Moderne Einnahme: harte Löschung wäre GoBD-widrig → Reversal-Buchung erzeugen.
                    await ReverseCommissionCoreAsync(existing, "Storniert", existing.Datum);
                }
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<string> GetNextInvoiceNumberAsync(string? prefixOverride = null)
        {
            await _dbLock.WaitAsync();
            try
            {
                // Delegates to the lock-free variant so the number logic can also be reached by
                // code that already holds _dbLock.
                return await GetNextInvoiceNumberInternalAsync(prefixOverride);
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Interne Logik OHNE zusätzliches _dbLock: für Aufrufer, die _dbLock bereits halten
        /// (SemaphoreSlim ist nicht reentrant).
        /// </summary>
        private async Task<string> GetNextInvoiceNumberInternalAsync(string? prefixOverride = null)
        {
            // A blank override, or one that starts with "ENTWURF" in any letter case, falls back
            // to "RE". Any other override is used trimmed, so " NAT " becomes "NAT".
            string prefix = string.IsNullOrWhiteSpace(prefixOverride) || prefixOverride.Trim().StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)
                ? "RE"
                : prefixOverride.Trim();

            // The year comes from the local date when the method is called, not from the invoice
            // date, so numbering restarts at 0001 each calendar year.
            int year = DateTime.Today.Year;

            // Liefert MAX(existing) + 1, wobei auch der Stand aus NumberSequences berücksichtigt wird.

            if (_context == null)
                return $"{prefix}-{year}-0001";

            // prefixFull is matched against stored invoice numbers, while seqKey is the same text
            // without the trailing dash and is the lookup key in NumberSequences.
            var prefixFull = $"{prefix}-{year}-";
            var seqKey = $"{prefix}-{year}";

            // IST-Max aus DB (nur Nummern mit passendem Prefix)
            var existing = await _context.Invoices.AsNoTracking()
                .Where(i => i.RechnungsNummer != null && i.RechnungsNummer.StartsWith(prefixFull))
                .Select(i => i.RechnungsNummer)
                .ToListAsync();

            // Only the part after prefixFull is parsed. A suffix that is not an integer, such as
            // "0012-A", is skipped and does not raise the maximum.
            int maxNumber = 0;
            foreach (var num in existing)
            {
                if (num != null && num.Length > prefixFull.Length &&
                    int.TryParse(num.Substring(prefixFull.Length), out int n) &&
                    n > maxNumber)
                    maxNumber = n;
            }

            // Any exception while reading NumberSequences is swallowed, and the result then rests
            // on the stored invoice numbers alone.
            try
            {
                var seq = await _context.NumberSequences.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.SequenceKey == seqKey);
                // The larger of the two sources wins. For example, stored numbers ending in 0007
                // and 0012 with a sequence LastValue of 15 give 16.
                if (seq != null && seq.LastValue > maxNumber) maxNumber = seq.LastValue;
            }
            catch { }

            // D4 pads to at least four digits, so 16 becomes "0016". A value of 10000 or more
            // keeps all of its digits.
            return $"{prefixFull}{maxNumber + 1:D4}";
        }

/// <summary>
/// Zerlegt "PREFIX-YYYY-NNNN" in (SequenceKey="PREFIX-YYYY", FullPrefix="PREFIX-YYYY-", Number=NNNN).
/// Unterstützt auch Multi-Segment-Prefixe (z.B. "NAT-1-2026-0203") dank Suche nach dem letzten "-4-stelliges-Jahr"-Block.
/// </summary>
private static bool TryParseStandardInvoiceSequence(string? rechnungsNummer,
    out string seqKey, out string fullPrefix, out int number)
{
    // The out values are reset first, so a false result always leaves an empty key, an empty
    // prefix and zero.
    seqKey = string.Empty;
    fullPrefix = string.Empty;
    number = 0;

    if (string.IsNullOrWhiteSpace(rechnungsNummer)) return false;

    var trimmed = rechnungsNummer.Trim();
    if (trimmed.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)) return false;

    // Letztes "-" vor der Nummer finden: alles davor ist der PREFIX-YYYY-Block (inkl. Jahr-Suffix -YYYY).
    var lastDash = trimmed.LastIndexOf('-');
    // A dash at index 0, or as the last character, gives either an empty prefix or an empty
    // number, so both cases are rejected.
    if (lastDash <= 0 || lastDash >= trimmed.Length - 1) return false;

    var prefixWithYear = trimmed.Substring(0, lastDash);   // "…-YYYY"
    var numberPart     = trimmed.Substring(lastDash + 1);

    // Zero and negative numbers are rejected, so a number ending in "-0000" does not count as a
    // sequence entry.
    if (!int.TryParse(numberPart, out var num) || num <= 0) return false;

    // SequenceKey = prefixWithYear, FullPrefix = prefixWithYear + "-"
    // Voraussetzung: prefixWithYear endet auf dem vierstelligen Jahr "-YYYY".
    var secondToLastDash = prefixWithYear.LastIndexOf('-');
    // Input with only one dash, such as "RE-0001", has no second dash inside the prefix part. It
    // fails here because no year block can be found.
    if (secondToLastDash <= 0 || secondToLastDash >= prefixWithYear.Length - 1) return false;
    var yearPart = prefixWithYear.Substring(secondToLastDash + 1);
    // The year block must be exactly four digits between 2000 and 2100 inclusive. A block such as
    // "1999" or "ABCD" makes the whole number non-standard.
    if (yearPart.Length != 4 || !int.TryParse(yearPart, out var year) || year < 2000 || year > 2100) return false;

    seqKey     = prefixWithYear;
    fullPrefix = prefixWithYear + "-";
    number     = num;
    return true;
}

        /// <summary>
        /// Copies the invoice fields listed here from source onto target, so that target keeps the
        /// stored values and not whatever the caller edited.
        /// </summary>
        private static void CopyImmutableFields(InvoiceEntity target, InvoiceEntity source)
        {
            target.RechnungsNummer = source.RechnungsNummer;
            target.RechnungsDatum = source.RechnungsDatum;
            target.BehandlungsDatum = source.BehandlungsDatum;
            target.HideBehandlungsdatum = source.HideBehandlungsdatum;
            target.Diagnose = source.Diagnose;
            target.ZusatzText = source.ZusatzText;
            target.EmpfaengerAnschrift = source.EmpfaengerAnschrift;
            target.LeistungsempfaengerName = source.LeistungsempfaengerName;
            target.SummeNetto = source.SummeNetto;
            target.SummeMwSt = source.SummeMwSt;
            target.SummeBrutto = source.SummeBrutto;
            target.RabattWert = source.RabattWert;
            target.IsRabattProzent = source.IsRabattProzent;
            target.IsB2b = source.IsB2b;
            target.Zahlart = source.Zahlart;
            // The hold-back flag is always cleared, whatever the source holds, so the copied
            // invoice is treated as no longer held back.
            target.IsZurueckgehalten = false;
            target.CreatedAt = source.CreatedAt;
            // UstBefreiung, ProfilId, Empfängeradresse, Leistungsempfänger, Netto/MwSt/Brutto + Issuer-Snapshot
            // (§ 14 Abs. 4 UStG Pflichtangaben: RechnungsNummer, Datum, IssuerTaxId/USt-ID, Netto/MwSt/Brutto,
            // Steuerbefreiung, Zahlart) dürfen NICHT beim sanften Festschreiben überschrieben werden.
            target.UmsatzsteuerBefreiung = source.UmsatzsteuerBefreiung;
            target.ProfilId = source.ProfilId;
            // The issuer snapshot is copied by InvoiceSnapshotHelper, so any snapshot field it
            // handles is restored along with the fields above.
            InvoiceSnapshotHelper.CopySnapshot(target, source);
        }

        /// <summary>
        /// Returns all invoices untracked. Along the way it repairs invoices that show a paid
        /// amount but have no recorded partial payments.
        /// </summary>
        public async Task<List<InvoiceEntity>> GetAllInvoicesAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<InvoiceEntity>();

                // AsNoTracking avoids "instance already being tracked" when multiple
                // ViewModels query LoadDataAsync quasi-parallel.
                var list = await _context.Invoices.AsNoTracking().ToListAsync();

                // Automatische Teilzahlung erfassen, falls Invoice bezahlt ist, aber Teilzahlungen fehlen (Sync Fix für Sprechstunde/Angebote)
                var toFix = list.Where(i => i.ZahlungsDatum == null &&
                                            i.BetragBezahlt > 0 &&
                                            string.IsNullOrEmpty(i.Teilzahlungen) &&
                                            !i.IsCanceled &&
                                            i.Zahlart != "Storno").ToList();
                // The selection keeps invoices that have a paid amount but no payment date and an
                // empty Teilzahlungen, excluding cancelled invoices and those with Zahlart
                // "Storno".
                if (toFix.Count > 0)
                {
                    try
                    {
                        // Clearing first lets the untracked instances from the list be attached
                        // without clashing with entities that earlier calls left tracked.
                        _context.ChangeTracker.Clear();
                        foreach (var inv in toFix)
                        {
                            // A ModifiedAt in a year after 2000 counts as set, and its date is
                            // used. Otherwise, for example with a default DateTime, the invoice
                            // date stands in.
                            var effectiveDate = inv.ModifiedAt.Year > 2000 ? inv.ModifiedAt.Date : inv.RechnungsDatum.Date;
                            inv.AddPartialPayment(effectiveDate, inv.BetragBezahlt);
                            // After Attach the entity is Unchanged, and only Teilzahlungen is then
                            // flagged as modified, so the UPDATE writes just that column.
                            _context.Attach(inv).Property(x => x.Teilzahlungen).IsModified = true;
                        }

                        await _context.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        // A failed save is only written to debug output. The objects in the
                        // returned list already carry the added partial payment in memory, even if
                        // nothing was stored.
                        System.Diagnostics.Debug.WriteLine($"[DatabaseService] Fehler bei Auto-Fix der Teilzahlungen: {ex.Message}");
                    }
                    finally
                    {
                        // Clearing again leaves the returned invoices untracked, matching the
                        // AsNoTracking contract of the other read methods.
                        _context.ChangeTracker.Clear();
                    }
                }

                return list;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<List<InvoiceEntity>> GetInvoicesForPatientAsync(string patientId)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<InvoiceEntity>();
                // Matching is exact string equality on PatientId. An unknown id gives an empty
                // list.
                return await _context.Invoices.AsNoTracking().Where(i => i.PatientId == patientId).ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Deletes an invoice and its items in one transaction, but only when the invoice is
        /// unfinalised or older than the retention threshold. In every other case it throws.
        /// </summary>
        public async Task DeleteInvoiceAsync(InvoiceEntity invoice)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null || invoice == null) return;

                // Clear all tracked entities before operations to avoid tracking conflicts
                _context.ChangeTracker.Clear();

                // Revision-Safe-GoBD (§ 147 AO): Festgeschriebene Belege MÜSSEN 10 Jahre lang
                // vorgelegt werden können. Physische Löschung ist hier verboten.
                var existing = await _context.Invoices.AsNoTracking().FirstOrDefaultAsync(i => i.Id == invoice.Id);
                // An invoice may be deleted outright if it is not found in the database, is held
                // back, or still carries an "ENTWURF" draft number.
                bool canDeleteInPlace = existing == null ||
                    existing.IsZurueckgehalten ||
                    (!string.IsNullOrWhiteSpace(existing.RechnungsNummer) &&
                     existing.RechnungsNummer.Trim().StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase));

                // GoBD-Jahresgrenze: Ältere Belege (Aufbewahrungsfrist von 10 Jahren abgelaufen)
                // dürfen gelöscht werden. Die Grenze deckt sich mit "Datum < (Jahr-10)-01-01".
                if (!canDeleteInPlace && existing != null)
                {
                    var tenYearThreshold = new DateTime(DateTime.Today.Year - 10, 1, 1);
                    // This is the same cut-off as for commissions: if today is in year Y, only
                    // invoices dated before 1 January of Y-10 qualify.
                    if (existing.RechnungsDatum < tenYearThreshold)
                        canDeleteInPlace = true;
                }

                if (!canDeleteInPlace && existing != null)
                {
                    // The exception is raised before any transaction starts, so a refused delete
                    // changes nothing and writes no audit entry.
                    throw new InvalidOperationException(
                        "Festgeschriebene Rechnungen unterliegen der 10-jährigen GoBD-Aufbewahrungspflicht (§ 147 AO) " +
                        "und dürfen nicht gelöscht werden. Bitte nutze stattdessen die Storno-Funktion.");
                }

                // Transaktion für Atomizität mit FK-Constraints
                using var tran = await _context.Database.BeginTransactionAsync();
                try
                {
                    // Erst alle Items löschen
                    var itemIds = await _context.InvoiceItems.AsNoTracking()
                        .Where(i => i.InvoiceId == invoice.Id)
                        .Select(i => i.Id)
                        .ToListAsync();

                    // Items are deleted through key-only stubs. Their ids are read untracked, so
                    // no item instance is loaded into the context.
                    foreach (var itemId in itemIds)
                    {
                        var forDelete = new InvoiceItemEntity { Id = itemId };
                        _context.Entry(forDelete).State = EntityState.Deleted;
                    }

                    // Dann Invoice löschen
                    var forInvoiceDelete = new InvoiceEntity { Id = invoice.Id };
                    _context.Entry(forInvoiceDelete).State = EntityState.Deleted;

                    // Items and invoice are deleted in one SaveChangesAsync call inside the
                    // transaction, so either all of them go or none do.
                    await _context.SaveChangesAsync();
                    await tran.CommitAsync();
                }
                catch (Exception tranEx)
                {
                    // The rollback undoes the partial deletes, and the exception is rethrown to
                    // the caller.
                    await tran.RollbackAsync();
                    System.Diagnostics.Debug.WriteLine($"[DatabaseService] Invoice deletion failed: {tranEx.Message}");
                    throw;
                }
                // The audit entry is written after the commit, outside the transaction. The stored
                // number is preferred, and the caller's number is used when the invoice was not
                // found.
                await CreateAuditLogAsync("Invoices", invoice.Id, "DELETE", $"Löschung Rechnung {existing?.RechnungsNummer ?? invoice.RechnungsNummer}");
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<List<InvoiceItemEntity>> GetAllInvoiceItemsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<InvoiceItemEntity>();
                // Loads every invoice item of every invoice in a single untracked query, with no
                // ordering.
                return await _context.InvoiceItems.AsNoTracking().ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<List<InvoiceItemEntity>> GetInvoiceItemsAsync(string invoiceId)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<InvoiceItemEntity>();
                // Ordering by Id gives a stable item order for each invoice. No separate position
                // column is used here.
                return await _context.InvoiceItems.AsNoTracking().Where(i => i.InvoiceId == invoiceId).OrderBy(i => i.Id).ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<List<AuditLogEntry>> GetAuditLogsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<AuditLogEntry>();
                // Newest entries come first. The query is the same as in GetAllAuditLogsAsync.
                return await _context.AuditLogs.AsNoTracking().OrderByDescending(l => l.CreatedAt).ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<List<AuditLogEntry>> GetAllAuditLogsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<AuditLogEntry>();
                return await _context.AuditLogs.AsNoTracking().OrderByDescending(l => l.CreatedAt).ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<List<TodoEntity>> GetAllTodosAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<TodoEntity>();
                var all = await _context.Todos.AsNoTracking().ToListAsync();

                // ULTRA Bereichsschutz: ToDos sind bevorzugt einem User zuordenbar.
                // Eigene Todos oder projektweite Todos (OwnerUserId == null) dürfen
                // in der ULTRA-Übersicht sichtbar sein; fremde UserIds werden ausgeblendet.
                if (AppSession.IsUltra && AppSession.CurrentUser != null)
                {
                    var currentUserId = AppSession.CurrentUser.Id;
                    all = all
                        .Where(t => string.IsNullOrWhiteSpace(t.OwnerUserId) || t.OwnerUserId == currentUserId)
                        .ToList();
                }

                return all;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task SaveTodoAsync(TodoEntity todo)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;
                // Clear all tracked entities before operations to avoid tracking conflicts
                _context.ChangeTracker.Clear();
                // A blank Id is replaced with a new GUID in "N" format, 32 hex digits without
                // hyphens. This changes the caller's object, so the caller sees the new Id.
                if (string.IsNullOrWhiteSpace(todo.Id)) todo.Id = Guid.NewGuid().ToString("N");
                var existing = await _context.Todos.AsNoTracking().FirstOrDefaultAsync(t => t.Id == todo.Id);
                // ModifiedAt is set from local time just before saving, for inserts and updates
                // alike.
                todo.ModifiedAt = DateTime.Now;
                if (existing == null) _context.Todos.Add(todo);
                else _context.Todos.Update(todo);
                await _context.SaveChangesAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task DeleteTodoAsync(TodoEntity todo)
        {
            await _dbLock.WaitAsync();
            try
        {
            if (_context == null) return;
            // Detach existing tracked entity with same Id to avoid conflicts
            var local = _context.Todos.Local.FirstOrDefault(t => t.Id == todo.Id);
            // Detaching a tracked copy with the same Id lets Remove attach the caller's instance
            // without an identity conflict.
            if (local != null) _context.Entry(local).State = EntityState.Detached;
            _context.Todos.Remove(todo);
            await _context.SaveChangesAsync();
        }
        finally
        {
            _dbLock.Release();
        }
        }

        public async Task<List<AppointmentEntity>> GetAllAppointmentsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<AppointmentEntity>();
                // Loads every appointment of every patient in one untracked query, with no
                // ordering.
                return await _context.Appointments.AsNoTracking().ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<List<AppointmentEntity>> GetAppointmentsForPatientAsync(string patientId)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return new List<AppointmentEntity>();
                // Matching is exact string equality on PatientId, and the result is unordered.
                return await _context.Appointments.AsNoTracking().Where(a => a.PatientId == patientId).ToListAsync();
            }
            finally
            {
                _dbLock.Release();
            }
        }
    }
}

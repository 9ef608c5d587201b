using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService
    {
        #region Cashbook & GoBD Repository Methods

        /// <summary>
        /// Liest alle Belege aus dem Kassenbuch.
        /// </summary>
        public async Task<List<CashbookEntryEntity>> GetAllCashbookEntriesAsync()
        {
            // _dbLock serializes all use of the shared context. Every public method releases it in
            // finally, also on early return.
            await _dbLock.WaitAsync();
            try
            {
                // Without a context the caller gets an empty list, not an exception.
                return _context != null
                    ? await _context.CashbookEntries.AsNoTracking().ToListAsync()
                    : new List<CashbookEntryEntity>();
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Speichert einen Kassenbuch-Beleg (GoBD compliant mit Audit-Log)
        /// </summary>
        public async Task SaveCashbookEntryAsync(CashbookEntryEntity entry)
        {
            await _dbLock.WaitAsync();
            try
            {
            // Null context or null entry returns silently: nothing is saved and nothing is logged.
            if (_context == null || entry == null) return;

            // ID zuweisen wenn neu
            if (string.IsNullOrWhiteSpace(entry.Id))
            {
                // "N" format gives 32 hex digits without hyphens, the same form used for reversal
                // and replacement Ids.
                entry.Id = Guid.NewGuid().ToString("N");
            }

            // Shared-Workflow: fremden übernommenen EF-Tracking-Eintrag freigeben.
            var attached = _context.CashbookEntries.Local.FirstOrDefault(e => e.Id == entry.Id);
            // Any instance with the same Id still tracked by the shared context is detached first.
            // Without this, Add or Update of the caller's instance below would fail on a duplicate
            // key in the change tracker.
            if (attached != null) _context.Entry(attached).State = EntityState.Detached;

            // Existenz-Check über AsNoTracking – frischer DB-Stand statt eines veralteten Tracking-Eintrags.
            // GoBD: bestehende Belege werden nicht mehr in ihren Buchungsdaten geändert –
            // Korrekturen ausschließlich als vollständige Gegenbuchung.
            var existing = await _context.CashbookEntries.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == entry.Id);
            // Set before branching. On the reversal early return nothing is saved. On the
            // correction path it is set again for the replacement.
            entry.ModifiedAt = DateTime.Now;
            if (existing == null)
            {
                // INSERT: Neuer Beleg
                _context.CashbookEntries.Add(entry);

                await _context.SaveChangesAsync();
                // Audit entry is written only after the save succeeded. If SaveChanges throws,
                // nothing is logged.
                await CreateAuditLogAsync("Cashbook", entry.Id, "INSERT",
                    $"Beleg: {entry.BelegNummer}, Ausgang: {entry.BetragAusgang:N2} €, Eingang: {entry.BetragEingang:N2} €");
                return;
            }
            else if (IsCashbookStornoEntry(existing))
            {
                // Ein Storno ist selbst eine (negative) Gegenbuchung und bleibt unveränderlich – nicht überschreiben.
                // (Bewusst kein Fehler: ein erneutes Speichern soll nicht mit einer Ausnahme abbrechen.)
                return;
            }
            else if (existing.Datum >= new DateTime(DateTime.Today.Year - 10, 1, 1))
            {
                // Beleg liegt im Aufbewahrungsfenster (<= 10 J.): fehlt dem gespeicherten Datensatz der Anhang,
                // bleibt der bereits hinterlegte Anhang erhalten, statt unreferenziert verloren zu gehen.
                if (!string.IsNullOrWhiteSpace(existing.AttachmentPath) && string.IsNullOrWhiteSpace(entry.AttachmentPath))
                    entry.AttachmentPath = existing.AttachmentPath;
                if (!string.IsNullOrWhiteSpace(existing.AttachmentFile) && string.IsNullOrWhiteSpace(entry.AttachmentFile))
                    entry.AttachmentFile = existing.AttachmentFile;
            }

            // Buchungsrelevante Felder (Datum, Beträge, Beleg-Nr., Beschreibung, Kategorie, Zahlart, Steuerbehandlung,
            // Profil) sind unveränderlich (GoBD). Sind sie unverändert, wird der Beleg in-place aktualisiert
            // (z.B. Anhang). Weicht eines davon ab, ist eine vollständige Gegenbuchung (Storno des bisherigen
            // Belegs + neu eingebuchter Ersatz-Beleg) vorgeschrieben – unabhängig vom Alter des Belegs.
                bool financiallyUnchanged =
                    existing.Datum.Date == entry.Datum.Date
                    && existing.BetragEingang == entry.BetragEingang
                    && existing.BetragAusgang == entry.BetragAusgang
                    && string.Equals(existing.BelegNummer ?? string.Empty, entry.BelegNummer ?? string.Empty, StringComparison.Ordinal)
                    && string.Equals(existing.Beschreibung ?? string.Empty, entry.Beschreibung ?? string.Empty, StringComparison.Ordinal)
                    && string.Equals(existing.Kategorie ?? string.Empty, entry.Kategorie ?? string.Empty, StringComparison.Ordinal)
                    && string.Equals(existing.Zahlart ?? string.Empty, entry.Zahlart ?? string.Empty, StringComparison.Ordinal)
                    && string.Equals(existing.TaxTreatment ?? "Standard", entry.TaxTreatment ?? "Standard", StringComparison.OrdinalIgnoreCase)
                    && existing.ReverseChargeTaxRate == entry.ReverseChargeTaxRate
                    && existing.ReverseChargeTaxAmount == entry.ReverseChargeTaxAmount
                    && string.Equals(existing.ProfilId ?? "MAIN", entry.ProfilId ?? "MAIN", StringComparison.Ordinal);
            // Null strings count as empty, a null TaxTreatment as "Standard" (case-insensitive)
            // and a null ProfilId as "MAIN", so filling in those defaults does not force a
            // correction. Datum is compared by calendar day only, so a change to the time of day
            // is saved in place.
            if (financiallyUnchanged)
            {
                // Update marks every property as modified, so all non-booking fields take the
                // caller's values, not only the attachment.
                _context.CashbookEntries.Update(entry);
                await _context.SaveChangesAsync();
                await CreateAuditLogAsync("Cashbook", entry.Id, "UPDATE", "Beleganhang aktualisiert (" + entry.BelegNummer + ")");
            }
            else
            {
                // Buchungsrelevante Veraenderung eines existierenden Originals: vollstaendige Reversal-Korrekturbuchung.
                await ReverseCashbookCoreAsync(existing, "Korrekturbuchung", existing.Datum);
                entry.Id = Guid.NewGuid().ToString("N");
                entry.CreatedAt = DateTime.Now;
                entry.ModifiedAt = DateTime.Now;
                _context.CashbookEntries.Add(entry);
                await _context.SaveChangesAsync();
                await CreateAuditLogAsync("Cashbook", entry.Id, "INSERT", $"Korrekturbuchung (Ersatz für {existing.Id}): Beleg {entry.BelegNummer}, Ausgang: {entry.BetragAusgang:N2} €");
            }
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// GoBD: Belege im Aufbewahrungsfenster (ab 1.1. des Jahres vor zehn Jahren) werden nie physisch
        /// gelöscht, sondern per vollständiger Gegenbuchung storniert. Nur ältere Belege werden physisch entfernt.
        /// </summary>
        public async Task DeleteCashbookEntryAsync(CashbookEntryEntity entry)
        {
            await _dbLock.WaitAsync();
            try
            {
            if (_context == null || entry == null) return;
            var attached = _context.CashbookEntries.Local.FirstOrDefault(e => e.Id == entry.Id);
            if (attached != null) _context.Entry(attached).State = EntityState.Detached;

            // AsNoTracking: frischer DB-Stand, kein veralteter Tracking-Eintrag.
            var existing = await _context.CashbookEntries.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == entry.Id);
            // Unknown Id: nothing is deleted, reversed or logged.
            if (existing == null) return;

            // Retention boundary is 1 January of the year ten years back, not the exact day. In
            // year Y, an entry dated 31 December of Y-11 is physically deleted, while one dated 1
            // January of Y-10 is only reversed.
            if (existing.Datum < new DateTime(DateTime.Today.Year - 10, 1, 1))
            {
                // Alt-Beleg (> 10 Jahre) darf physisch entfernt werden.
                var stale = new CashbookEntryEntity { Id = existing.Id };
                _context.Entry(stale).State = EntityState.Deleted;

                await _context.SaveChangesAsync();
                await CreateAuditLogAsync("Cashbook", existing.Id, "DELETE",
                    $"Löschung Alt-Beleg (>10 J.) {existing.BelegNummer}");
            }
            else
            {
                // Inside the retention window the entry is never removed; a full reversal is
                // posted instead.
                await ReverseCashbookCoreAsync(existing, "Storniert", existing.Datum);
            }
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Wiedererkennungs-Marker einer Storno-Gegenbuchung fuer einen bestimmten Original-Beleg.
        /// </summary>
        public static string CashbookStornoMarker(string originalId) => $"[Ref:{originalId}]";

        /// <summary>
        /// True, wenn dieser Beleg selbst eine STORNO-Gegenbuchung ist (BelegNummer-Praefix STORNO- +
        /// Referenz-Marker). Nur dieser Fall ist intern unveraenderlich – ein regulaerer Beleg ist es nicht.
        /// </summary>
        public static bool IsCashbookStornoEntry(CashbookEntryEntity e) =>
            e != null
            && (e.Beschreibung ?? "").Contains("[Ref:")
            && (e.BelegNummer ?? "").StartsWith("STORNO-");

        /// <summary>
        /// Tatsaechliche Korrekturbuchung auf Basis einer bereits geladenen Original-Entitaet:
        /// bucht eine VOLLSTAENDIGE Gegenbuchung ein (alle Betrags-/Steuerfelder negiert, Original-ID im
        /// Beschreibungs-Marker hinterlegt). Der Beleg bleibt unveraendert (GoBD), die Gegenbuchung gleicht ihn aus.
        /// </summary>
        private async Task<bool> ReverseCashbookCoreAsync(CashbookEntryEntity orig, string reason, DateTime? stornoDatum = null)
        {
            // Core methods do not take _dbLock themselves; they are only called from methods that
            // already hold it.
            if (_context == null || orig == null) return false;
            // A reversal is never reversed again. Its negated amounts would otherwise be restored.
            if (IsCashbookStornoEntry(orig)) return false; // niemals eine Storno-Gegenbuchung stornieren
            string marker = CashbookStornoMarker(orig.Id);
            // The marker "[Ref:<original id>]" is the only link from a reversal back to its
            // original. If any row's description already contains it, the original counts as
            // reversed and this returns false without posting, so a repeated delete or correction
            // never cancels an entry twice.
            if (await _context.CashbookEntries.AsNoTracking().AnyAsync(e => e.Beschreibung.Contains(marker))) return false; // Idempotenz
            var reversal = new CashbookEntryEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                Datum = stornoDatum ?? DateTime.Today,
                BelegNummer = "STORNO-" + (string.IsNullOrWhiteSpace(orig.BelegNummer) ? "OHNE-NR" : orig.BelegNummer),
                Beschreibung = "STORNO zu: " + orig.Beschreibung + (string.IsNullOrWhiteSpace(reason) ? "" : " (Grund: " + reason + ")") + " " + marker,
                Kategorie = orig.Kategorie,
                Zahlart = orig.Zahlart,
                BetragEingang = -(orig.BetragEingang),
                BetragAusgang = -(orig.BetragAusgang),
                TaxTreatment = string.IsNullOrWhiteSpace(orig.TaxTreatment) ? "Standard" : orig.TaxTreatment,
                ReverseChargeTaxRate = orig.ReverseChargeTaxRate,
                ReverseChargeTaxAmount = -(orig.ReverseChargeTaxAmount),
                ProfilId = orig.ProfilId,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now,
            };
            _context.CashbookEntries.Add(reversal);
            await _context.SaveChangesAsync();
            // Detached after saving so a later save in this shared context does not touch the
            // reversal again, and a later lookup by its Id is not served from the tracker.
            _context.Entry(reversal).State = EntityState.Detached; // Gegenbuchung nicht weiter im Tracking halten
            await CreateAuditLogAsync("Cashbook", reversal.Id, "STORNO", $"Gegenbuchung zu Beleg {orig.BelegNummer} (Original-ID {orig.Id}), Eingang: {reversal.BetragEingang}, Ausgang: {reversal.BetragAusgang}");
            return true;
        }

        /// <summary>
        /// Reversal-Buchung (GoBD): Bucht eine vollständige Gegenbuchung (alle Beträge/Steuern negiert)
        /// ein, statt den Original-Beleg zu löschen (der Beleg bleibt unveränderbar).
        /// Das Original wird anhand der Id frisch aus der Datenbank geladen.
        /// </summary>
        public async Task<bool> ReverseCashbookEntryAsync(CashbookEntryEntity entry, string reason)
        {
            await _dbLock.WaitAsync();
            try
            {
            if (_context == null || entry == null) return false;
            var orig = await _context.CashbookEntries.AsNoTracking().FirstOrDefaultAsync(e => e.Id == entry.Id);
            // An unknown Id yields null here, and the core method then returns false without
            // posting anything.
            return await ReverseCashbookCoreAsync(orig, reason, orig?.Datum);
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Liest alle wiederkehrenden Ausgaben (Serienbelege).
        /// </summary>
        public async Task<List<RecurringExpenseEntity>> GetAllRecurringExpensesAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                return _context != null
                    ? await _context.RecurringExpenses.AsNoTracking().ToListAsync()
                    : new List<RecurringExpenseEntity>();
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Speichert eine wiederkehrende Ausgabe (Serienbeleg).
        /// </summary>
        public async Task SaveRecurringExpenseAsync(RecurringExpenseEntity recurringExpense)
        {
            await _dbLock.WaitAsync();
            try
            {
            if (_context == null) return;
            if (string.IsNullOrWhiteSpace(recurringExpense.Id))
            {
                recurringExpense.Id = Guid.NewGuid().ToString("N");
            }

            // Shared-Workflow: fremden übernommenen EF-Tracking-Eintrag freigeben.
            var attached = _context.RecurringExpenses.Local.FirstOrDefault(e => e.Id == recurringExpense.Id);
            if (attached != null) _context.Entry(attached).State = EntityState.Detached;

            // AsNoTracking: INSERT vs. UPDATE über einen frischen DB-Datensatz entscheiden, nicht über
            // einen veralteten Tracking-Eintrag.
            var existing = await _context.RecurringExpenses.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == recurringExpense.Id);

            recurringExpense.ModifiedAt = DateTime.Now;

            if (existing == null)
            {
                _context.RecurringExpenses.Add(recurringExpense);
            }
            else
            {
                _context.RecurringExpenses.Update(recurringExpense);
            }

            await _context.SaveChangesAsync();

            // INSERT or UPDATE in the log follows the same existence check that chose Add or
            // Update.
            await CreateAuditLogAsync("RecurringExpenses", recurringExpense.Id, existing == null ? "INSERT" : "UPDATE", $"Abo: {recurringExpense.Beschreibung}");
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Löscht eine wiederkehrende Ausgabe (Serienbeleg).
        /// </summary>
        public async Task DeleteRecurringExpenseAsync(RecurringExpenseEntity recurringExpense)
        {
            await _dbLock.WaitAsync();
            try
            {
            if (_context == null) return;
            var attached = _context.RecurringExpenses.Local.FirstOrDefault(e => e.Id == recurringExpense.Id);
            if (attached != null) _context.Entry(attached).State = EntityState.Detached;
            // Recurring expenses are removed physically, with no retention check and no reversal.
            // The tracked duplicate is detached first so Remove can attach the caller's instance.
            _context.RecurringExpenses.Remove(recurringExpense);
            await _context.SaveChangesAsync();
            await CreateAuditLogAsync("RecurringExpenses", recurringExpense.Id, "DELETE", $"Abo gelöscht: {recurringExpense.Beschreibung}");
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Wiedererkennungs-Marker einer Storno-Gegenbuchung fuer eine bestimmte Provision/Einnahme.
        /// </summary>
        public static string CommissionStornoMarker(string originalId) => $"[Ref:{originalId}]";

        /// <summary>
        /// Wie <see cref="IsCashbookStornoEntry"/>, aber für Provisionen/Einnahmen (BelegNummer-Praefix STORNO- + Marker).
        /// </summary>
        public static bool IsCommissionStornoEntry(CommissionEntity c) =>
            c != null
            && (c.Beschreibung ?? "").Contains("[Ref:")
            && (c.BelegNummer ?? "").StartsWith("STORNO-");

        private async Task<bool> ReverseCommissionCoreAsync(CommissionEntity orig, string reason, DateTime? stornoDatum = null)
        {
            if (_context == null || orig == null) return false;
            if (IsCommissionStornoEntry(orig)) return false;
            string marker = CommissionStornoMarker(orig.Id);
            if (await _context.Commissions.AsNoTracking().AnyAsync(c => c.Beschreibung.Contains(marker))) return false;
            // Unlike the cash book reversal, the date falls back to the original's date rather
            // than today.
            var reversal = new CommissionEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                Datum = stornoDatum ?? orig.Datum,
                Partner = orig.Partner ?? string.Empty,
                BelegNummer = "STORNO-" + (string.IsNullOrWhiteSpace(orig.BelegNummer) ? "OHNE-NR" : orig.BelegNummer),
                Beschreibung = "STORNO zu: " + orig.Beschreibung + (string.IsNullOrWhiteSpace(reason) ? "" : " (Grund: " + reason + ")") + " " + marker,
                BetragNetto = -(orig.BetragNetto),
                MwStProzent = orig.MwStProzent,
                MwStBetrag = -(orig.MwStBetrag),
                BetragBrutto = -(orig.BetragBrutto),
                ProfilId = orig.ProfilId ?? "MAIN",
                Kategorie = orig.Kategorie,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now,
            };
            _context.Commissions.Add(reversal);
            await _context.SaveChangesAsync();
            _context.Entry(reversal).State = EntityState.Detached;
            await CreateAuditLogAsync("Commissions", reversal.Id, "STORNO", $"Gegenbuchung zu Einnahme/Provision {orig.Partner} (Original-ID {orig.Id}), Brutto: {reversal.BetragBrutto:N2} €");
            return true;
        }

        public async Task<bool> ReverseCommissionEntryAsync(CommissionEntity commission, string reason)
        {
            await _dbLock.WaitAsync();
            try
            {
            if (_context == null || commission == null) return false;
            var orig = await _context.Commissions.AsNoTracking().FirstOrDefaultAsync(c => c.Id == commission.Id);
            return await ReverseCommissionCoreAsync(orig, reason, orig?.Datum);
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Liest alle Provisionen aus der Datenbank.
        /// </summary>
        public async Task<List<CommissionEntity>> GetAllCommissionsAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                return _context != null
                    ? await _context.Commissions.AsNoTracking().ToListAsync()
                    : new List<CommissionEntity>();
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Speichert eine Provision. GoBD: existiert die Provision bereits, werden ihre Buchungsdaten nicht
        /// mehr geändert - Korrekturen ausschließlich als vollständige Gegenbuchung
        /// (Storno der Altbuchung + Ersatz-Buchung).
        /// </summary>
        public async Task SaveCommissionAsync(CommissionEntity commission)
        {
            await _dbLock.WaitAsync();
            try
            {
            if (_context == null || commission == null) return;
            if (string.IsNullOrWhiteSpace(commission.Id)) commission.Id = Guid.NewGuid().ToString("N");
            var attached = _context.Commissions.Local.FirstOrDefault(c => c.Id == commission.Id);
            if (attached != null) _context.Entry(attached).State = EntityState.Detached;

            // AsNoTracking: INSERT vs. UPDATE über einen frischen DB-Datensatz entscheiden, nicht über
            // einen veralteten Tracking-Eintrag.
            var existing = await _context.Commissions.AsNoTracking().FirstOrDefaultAsync(c => c.Id == commission.Id);

            commission.ModifiedAt = DateTime.Now;

            if (existing == null)
            {
                _context.Commissions.Add(commission);

                await _context.SaveChangesAsync();
                await CreateAuditLogAsync("Commissions", commission.Id, "INSERT", $"{commission.Partner} ({commission.BetragBrutto:N2} €)");
                return;
            }

            // Stored reversals are left untouched: nothing is saved or logged, and no error is
            // raised.
            if (IsCommissionStornoEntry(existing)) return;

            // Same retention boundary as the cash book: 1 January of the year ten years back.
            if (existing.Datum >= new DateTime(DateTime.Today.Year - 10, 1, 1))
            {
                // Buchung liegt im Aufbewahrungsfenster (<= 10 J.): fehlt dem gespeicherten Datensatz der Anhang,
                // bleibt der bereits hinterlegte Anhang erhalten, statt unreferenziert verloren zu gehen.
                if (!string.IsNullOrWhiteSpace(existing.AttachmentPath) && string.IsNullOrWhiteSpace(commission.AttachmentPath))
                    commission.AttachmentPath = existing.AttachmentPath;
                if (!string.IsNullOrWhiteSpace(existing.AttachmentFile) && string.IsNullOrWhiteSpace(commission.AttachmentFile))
                    commission.AttachmentFile = existing.AttachmentFile;
            }

            // Buchungsrelevante Felder (Datum, Brutto/Netto/MwSt, Partner, Beschreibung, Beleg-Nr., Kategorie, Profil)
            // sind unveränderlich (GoBD). Sind sie unverändert, wird die Buchung in-place aktualisiert (z.B. Anhang);
            // jede Abweichung erzwingt eine vollständige Gegenbuchung, unabhängig vom Alter der Buchung.
            var financiallyUnchanged =
                existing.Datum.Date == commission.Datum.Date
                && existing.BetragNetto == commission.BetragNetto
                && existing.MwStProzent == commission.MwStProzent
                && existing.MwStBetrag == commission.MwStBetrag
                && existing.BetragBrutto == commission.BetragBrutto
                && string.Equals(existing.Partner ?? string.Empty, commission.Partner ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(existing.Beschreibung ?? string.Empty, commission.Beschreibung ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(existing.BelegNummer ?? string.Empty, commission.BelegNummer ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(existing.Kategorie ?? "Provision", commission.Kategorie ?? "Provision", StringComparison.Ordinal)
                && string.Equals(existing.ProfilId ?? "MAIN", commission.ProfilId ?? "MAIN", StringComparison.Ordinal);
            if (financiallyUnchanged)
            {
                _context.Commissions.Update(commission);
                await _context.SaveChangesAsync();
                await CreateAuditLogAsync("Commissions", commission.Id, "UPDATE", "Beleganhang aktualisiert (" + commission.Partner + ")");
            }
            else
            {
                // Buchungsrelevante Veraenderung eines existierenden Originals: vollstaendige Reversal-Korrekturbuchung.
                await ReverseCommissionCoreAsync(existing, "Korrekturbuchung", existing.Datum);
                commission.Id = Guid.NewGuid().ToString("N");
                commission.CreatedAt = DateTime.Now;
                commission.ModifiedAt = DateTime.Now;
                _context.Commissions.Add(commission);
                await _context.SaveChangesAsync();
                await CreateAuditLogAsync("Commissions", commission.Id, "INSERT", $"Korrekturbuchung (Ersatz für {existing.Id}): {commission.Partner} ({commission.BetragBrutto:N2} €)");
            }
            }
            finally { _dbLock.Release(); }
        }

        #endregion
    }
}

/*
 * Saves an invoice and its line items while holding a shared async lock, so calls that use the
 * single context run one at a time. A stored invoice that is not held back gets a narrow update of
 * its payment, reminder and cancellation fields. A new invoice or a held-back draft takes the full
 * path instead, which resolves a number prefix from the practice settings and snapshots practice
 * and patient data for final invoices. That path also assigns a draft or sequential number,
 * replaces all line items and raises the number sequence, all in one transaction. Both paths end
 * with an audit entry that describes the invoice status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services;

public partial class DatabaseService : PraxismanagerV2.Core.Interfaces.IDatabaseService
{
    public async Task SaveInvoiceAsync(InvoiceEntity invoice, List<InvoiceItemEntity> items)
    {
        // The lock is released in the finally block, so the early return on a missing context
        // releases it too.
        await this._dbLock.WaitAsync();
        try
        {
            if (this._context == null)
                return;

            // Clearing drops entities still tracked from earlier calls, so attaching the existing
            // row, the invoice or the item stubs below cannot clash with a tracked instance of the
            // same key.
            this._context.ChangeTracker.Clear();
            // A blank id becomes a 32-character hex string without dashes (format "N").
            if (string.IsNullOrWhiteSpace(invoice.Id))
                invoice.Id = Guid.NewGuid().ToString("N");

            // The row is read untracked so it can be attached later and marked Modified without a
            // conflict.
            InvoiceEntity existing = await this._context.Invoices.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Id == invoice.Id, new CancellationToken());
            invoice.ModifiedAt = DateTime.Now;

            // Only a stored invoice that is not held back is updated here; drafts and new invoices
            // take the else branch, where the number and the items are rewritten.
            if (existing != null && !existing.IsZurueckgehalten)
            {
                // A blank patient id in the input keeps the stored patient.
                if (!string.IsNullOrWhiteSpace(invoice.PatientId))
                    existing.PatientId = invoice.PatientId;
                existing.ZahlungsDatum = invoice.ZahlungsDatum;
                existing.BetragBezahlt = invoice.BetragBezahlt;
                // Null strings from the input are stored as empty strings.
                existing.Teilzahlungen = invoice.Teilzahlungen ?? string.Empty;
                existing.ReminderLevel = invoice.ReminderLevel;
                existing.ReminderSentDate = invoice.ReminderSentDate;
                existing.IsMahngebuehrErlassen = invoice.IsMahngebuehrErlassen;
                existing.IsCanceled = invoice.IsCanceled;
                existing.CancellationReason = invoice.CancellationReason ?? string.Empty;
                existing.StornoReferenceId = invoice.StornoReferenceId ?? string.Empty;
                existing.ModifiedAt = invoice.ModifiedAt;
                DatabaseService.CopyImmutableFields(invoice, existing);

                // Line items are not touched on this path, and the items argument is not used.
                using (IDbContextTransaction transaction = await this._context.Database.BeginTransactionAsync(new CancellationToken()))
                {
                    try
                    {
                        // Marking the entity Modified writes every column, not only the ones that
                        // changed.
                        this._context.Entry(existing).State = EntityState.Modified;
                        await this._context.SaveChangesAsync(new CancellationToken());
                        await transaction.CommitAsync(new CancellationToken());
                    }
                    catch
                    {
                        // The rollback is followed by a rethrow, so no audit entry is written; the
                        // finally block still releases the lock.
                        await transaction.RollbackAsync(new CancellationToken());
                        throw;
                    }
                }
            }
            else
            {
                // The default prefix "RE" is replaced only when the invoice names an additional
                // profile other than "MAIN" whose prefix is non-blank and does not start with
                // "ENTWURF". For example, a prefix of " HB " gives "HB".
                string corrNumber = "RE";
                PracticeSettingsModel p = null;
                // Any failure while reading settings is swallowed, so the prefix falls back to
                // "RE" and p may stay null.
                try
                {
                    p = this.GetSettings()?.Praxis;
                    if (p != null && !string.IsNullOrWhiteSpace(invoice.ProfilId) && invoice.ProfilId != "MAIN")
                    {
                        StammdatenProfil stammdatenProfil = p.ZusatzProfile?.FirstOrDefault(z => z.Id == invoice.ProfilId);
                        if (stammdatenProfil != null &&
                            !string.IsNullOrWhiteSpace(stammdatenProfil.InvoicePrefix) &&
                            !stammdatenProfil.InvoicePrefix.Trim().StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
                            corrNumber = stammdatenProfil.InvoicePrefix.Trim();
                    }
                }
                catch
                {
                }

                // Drafts skip the snapshot; a final invoice is filled from the settings and the
                // stored patient, either of which may be null.
                if (!invoice.IsZurueckgehalten)
                {
                    PatientEntity originalPatient = null;
                    if (!string.IsNullOrWhiteSpace(invoice.PatientId))
                        originalPatient = await this._context.Patients.AsNoTracking()
                            .FirstOrDefaultAsync(pat => pat.Id == invoice.PatientId, new CancellationToken());
                    InvoiceSnapshotHelper.PopulateFromSettings(invoice, p, originalPatient);
                }

                using (IDbContextTransaction transaction = await this._context.Database.BeginTransactionAsync(new CancellationToken()))
                {
                    try
                    {
                        if (invoice.IsZurueckgehalten)
                        {
                            // A number that already starts with "ENTWURF" but is not exactly
                            // "ENTWURF" is kept. Anything else, including a blank number, becomes
                            // "ENTWURF-" plus 8 uppercase hex characters.
                            if (string.IsNullOrWhiteSpace(invoice.RechnungsNummer) ||
                                invoice.RechnungsNummer.Trim().Equals("ENTWURF", StringComparison.OrdinalIgnoreCase) ||
                                !invoice.RechnungsNummer.Trim().StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
                                invoice.RechnungsNummer = "ENTWURF-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

                            // The number is regenerated until no other invoice holds it; the
                            // invoice's own row is excluded by id, so saving a draft again keeps
                            // its number.
                            while (await this._context.Invoices.AsNoTracking()
                                       .AnyAsync(i => i.RechnungsNummer == invoice.RechnungsNummer && i.Id != invoice.Id, new CancellationToken()))
                            {
                                invoice.RechnungsNummer = "ENTWURF-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
                            }
                        }
                        else
                        {
                            if (this._isCloudConnectionActive)
                            {
                                // On the cloud connection, a PostgreSQL transaction-level advisory
                                // lock keyed by the hash of "nd_inv_seq" makes other clients wait
                                // until this transaction commits or rolls back.
                                await this._context.Database.ExecuteSqlRawAsync(
                                    "SELECT pg_advisory_xact_lock(hashtext({0}));",
                                    new object[] { "nd_inv_seq" });
                            }

                            // Blank or draft numbers get the next number for the prefix; a number
                            // that is already final is kept.
                            if (string.IsNullOrWhiteSpace(invoice.RechnungsNummer) ||
                                invoice.RechnungsNummer.Trim().StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
                                invoice.RechnungsNummer = await this.GetNextInvoiceNumberInternalAsync(corrNumber);

                            // On a collision, a number that parses as a sequence is bumped by one
                            // with 4-digit padding, so scope S with value 17 becomes S plus
                            // "0018". Other numbers get "-1" appended, giving "X-1", then "X-1-1",
                            // and so on.
                            while (await this._context.Invoices.AsNoTracking()
                                       .AnyAsync(i => i.RechnungsNummer == invoice.RechnungsNummer && i.Id != invoice.Id, new CancellationToken()))
                            {
                                if (DatabaseService.TryParseStandardInvoiceSequence(invoice.RechnungsNummer, out string _,
                                        out string numberScope, out int currentValue))
                                {
                                    invoice.RechnungsNummer = $"{numberScope}{currentValue + 1:D4}";
                                }
                                else
                                {
                                    invoice.RechnungsNummer += "-1";
                                }
                            }

                            // The sequence row for the key is created, or raised if the new value
                            // is higher, and never lowered. The query is tracked, so
                            // SaveChangesAsync below writes the change.
                            if (DatabaseService.TryParseStandardInvoiceSequence(invoice.RechnungsNummer, out string seqKey,
                                    out string _, out int seqValue))
                            {
                                NumberSequenceEntity sequence = await this._context.NumberSequences
                                    .FirstOrDefaultAsync(s => s.SequenceKey == seqKey, new CancellationToken());
                                if (sequence == null)
                                {
                                    this._context.NumberSequences.Add(new NumberSequenceEntity
                                    {
                                        SequenceKey = seqKey,
                                        LastValue = seqValue,
                                        UpdatedAt = DateTime.Now
                                    });
                                }
                                else if (seqValue > sequence.LastValue)
                                {
                                    sequence.LastValue = seqValue;
                                    sequence.UpdatedAt = DateTime.Now;
                                }
                            }
                        }

                        // An existing draft is updated in place; a new invoice is inserted.
                        this._context.Entry(invoice).State = existing == null ? EntityState.Added : EntityState.Modified;

                        // The items are replaced wholesale: every stored item is deleted through
                        // an id-only stub, with no need to load it. A null list therefore leaves
                        // the invoice with no items.
                        List<string> oldItemIds = await this._context.InvoiceItems.AsNoTracking()
                            .Where(i => i.InvoiceId == invoice.Id)
                            .Select(i => i.Id)
                            .ToListAsync(new CancellationToken());
                        foreach (string oldItemId in oldItemIds)
                        {
                            InvoiceItemEntity oldItem = new InvoiceItemEntity { Id = oldItemId };
                            this._context.Entry(oldItem).State = EntityState.Deleted;
                        }

                        if (items != null)
                        {
                            int index = 0;
                            foreach (InvoiceItemEntity item in items)
                            {
                                // Each id starts with the item's zero-padded position, so sorting
                                // by id keeps the list order; the third item gets "0002_" followed
                                // by a GUID.
                                item.Id = $"{index:D4}_{Guid.NewGuid():N}";
                                index++;
                                item.InvoiceId = invoice.Id;
                                this._context.Entry(item).State = EntityState.Added;
                            }
                        }

                        // One save writes the invoice, the sequence change, the deletions and the
                        // insertions inside the same transaction.
                        await this._context.SaveChangesAsync(new CancellationToken());
                        await transaction.CommitAsync(new CancellationToken());
                    }
                    catch
                    {
                        await transaction.RollbackAsync(new CancellationToken());
                        throw;
                    }
                }
            }

            // The status is built from the passed invoice, not the stored row, and the checks run
            // in priority order. For example, a payment date combined with reminder level 2 gives
            // "Bezahlt am …", not "Offen (Mahnstufe 2)".
            string status;
            if (invoice.IsCanceled)
                status = "Storniert (" + invoice.CancellationReason + ")";
            else if (invoice.Zahlart == "Storno")
                status = "Storno-Gegenbeleg";
            else if (invoice.IsZurueckgehalten)
                status = "Entwurf/Zurückgehalten";
            else if (invoice.ZahlungsDatum.HasValue)
                status = $"Bezahlt am {invoice.ZahlungsDatum.Value:dd.MM.yyyy} ({invoice.Zahlart}, {invoice.BetragBezahlt:N2} €)";
            else if (invoice.BetragBezahlt > decimal.Zero)
                status = $"Teilbezahlt ({invoice.BetragBezahlt:N2} € / {invoice.SummeBrutto:N2} €)";
            else if (invoice.ReminderLevel > 0)
                status = $"Offen (Mahnstufe {invoice.ReminderLevel})";
            else
                status = "Offen";

            // The action is "INSERT" only when no stored row existed, so saving a draft again logs
            // "UPDATE". The entry is written after the commit, outside the transaction.
            await this.CreateAuditLogAsync("Invoices", invoice.Id, existing == null ? "INSERT" : "UPDATE",
                $"Rechnung {invoice.RechnungsNummer}, Brutto: {invoice.SummeBrutto:N2} €, Status: {status}");
        }
        finally
        {
            // The lock is released on every exit, including the early return and rethrown
            // failures.
            this._dbLock.Release();
        }
    }
}

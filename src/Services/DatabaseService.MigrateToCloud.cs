/*
 * Copies every row of the open local database context into a PostgreSQL database reached by the
 * given connection string, replacing whatever tables that database's current schema held before.
 * The method waits on _dbLock for the whole run, so it is serialized with any other code that also
 * takes that lock. All cloud work runs on one explicitly opened connection inside one transaction.
 * The old tables are dropped, the schema is recreated from the EF model, and each table is copied
 * in a fixed order, then committed together. Outcomes come back as status strings ("SUCCESS" or a
 * German error text) rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Microsoft.Data.Sqlite;
using PraxismanagerV2.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Returns "SUCCESS" only after the commit; every other outcome is a readable message, and
        /// the caller must compare the string to tell success from failure.
        /// </summary>
        public async Task<string> MigrateToCloudAsync(string cloudConnStr)
        {
            // The wait sits before the try, so the finally releases the semaphore only when it was
            // actually acquired.
            await _dbLock.WaitAsync();
            try
            {
                // Both early returns still pass through the finally, so the lock is released on
                // these paths too.
                if (_isCloudConnectionActive) return "Die App ist bereits in der Cloud!";
                if (_context == null) return "Lokale Datenbank nicht geöffnet.";

                try
                {
                    // This Npgsql switch is process-wide and stays set after the method returns,
                    // so it also affects any later Npgsql use in the same process.
                    AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                    // The hardened string replaces the argument and is the only one used for the
                    // cloud context below.
                    cloudConnStr = CloudConnectionHelper.Harden(cloudConnStr);
                    using var cloudContext = new PraxisDbContext(cloudConnStr);

                    var conn = cloudContext.Database.GetDbConnection();
                    // The connection is opened here rather than left to EF so that the raw
                    // commands below and EF's own operations share one open connection and the
                    // transaction begun on it.
                    if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();

                    // With await using, disposal rolls the transaction back if control leaves
                    // without reaching CommitAsync or RollbackAsync.
                    await using var transaction = await cloudContext.Database.BeginTransactionAsync();
                    var dbTransaction = transaction.GetDbTransaction();

                    try
                    {
                        // Drop all existing tables in cloud
                        using (var dropCmd = conn.CreateCommand())
                        {
                            // Raw ADO.NET commands are not enlisted automatically, so the EF
                            // transaction's DbTransaction is assigned so that the drop belongs to
                            // the same transaction; PostgreSQL DDL is transactional, so a later
                            // rollback restores the dropped tables.
                            dropCmd.Transaction = dbTransaction;
                            // The DO block loops over every table in current_schema() and drops it
                            // with CASCADE, which also removes dependent objects such as foreign
                            // keys and views; quote_ident keeps mixed-case or reserved table names
                            // valid.
                            dropCmd.CommandText = "DO $$ DECLARE r RECORD; BEGIN FOR r IN (SELECT tablename FROM pg_tables WHERE schemaname = current_schema()) LOOP EXECUTE 'DROP TABLE IF EXISTS ' || quote_ident(r.tablename) || ' CASCADE'; END LOOP; END $$;";
                            await dropCmd.ExecuteNonQueryAsync();
                        }

                        // Create schema in cloud
                        var createScript = cloudContext.Database.GenerateCreateScript();
                        // An empty or whitespace script skips creation; the copy steps that follow
                        // then run against whatever tables remain.
                        if (!string.IsNullOrWhiteSpace(createScript))
                        {
                            using (var createCmd = conn.CreateCommand())
                            {
                                createCmd.Transaction = dbTransaction;
                                createCmd.CommandText = createScript;
                                await createCmd.ExecuteNonQueryAsync();
                            }
                        }

                        // For each table: clear existing cloud rows, then copy from local (bypass tracking to save RAM)
                        cloudContext.Patients.RemoveRange(await cloudContext.Patients.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        // AsNoTracking keeps the loaded entities out of _context's tracker, so the
                        // cloud context can attach the same instances as Added without two
                        // contexts tracking one object, and the rows keep the key values they have
                        // locally.
                        var lPatients = await _context.Patients.AsNoTracking().ToListAsync();
                        cloudContext.Patients.AddRange(lPatients);
                        await cloudContext.SaveChangesAsync();
                        // Clearing the tracker detaches the just-inserted rows so it does not grow
                        // table after table and later SaveChanges calls do not rescan them.
                        cloudContext.ChangeTracker.Clear();
                        // Clearing the list drops its references so the copied entities can be
                        // collected before the next table loads.
                        lPatients.Clear();

                        cloudContext.PatientNotes.RemoveRange(await cloudContext.PatientNotes.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lNotes = await _context.PatientNotes.AsNoTracking().ToListAsync();
                        cloudContext.PatientNotes.AddRange(lNotes);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lNotes.Clear();

                        cloudContext.Invoices.RemoveRange(await cloudContext.Invoices.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lInvoices = await _context.Invoices.AsNoTracking().ToListAsync();
                        cloudContext.Invoices.AddRange(lInvoices);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lInvoices.Clear();

                        cloudContext.InvoiceItems.RemoveRange(await cloudContext.InvoiceItems.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lItems = await _context.InvoiceItems.AsNoTracking().ToListAsync();
                        cloudContext.InvoiceItems.AddRange(lItems);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lItems.Clear();

                        cloudContext.CashbookEntries.RemoveRange(await cloudContext.CashbookEntries.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lCash = await _context.CashbookEntries.AsNoTracking().ToListAsync();
                        cloudContext.CashbookEntries.AddRange(lCash);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lCash.Clear();

                        cloudContext.Commissions.RemoveRange(await cloudContext.Commissions.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lComms = await _context.Commissions.AsNoTracking().ToListAsync();
                        cloudContext.Commissions.AddRange(lComms);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lComms.Clear();

                        cloudContext.Appointments.RemoveRange(await cloudContext.Appointments.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lAppts = await _context.Appointments.AsNoTracking().ToListAsync();
                        cloudContext.Appointments.AddRange(lAppts);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lAppts.Clear();

                        cloudContext.AppointmentParticipants.RemoveRange(await cloudContext.AppointmentParticipants.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lParts = await _context.AppointmentParticipants.AsNoTracking().ToListAsync();
                        cloudContext.AppointmentParticipants.AddRange(lParts);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lParts.Clear();

                        cloudContext.Todos.RemoveRange(await cloudContext.Todos.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lTodos = await _context.Todos.AsNoTracking().ToListAsync();
                        cloudContext.Todos.AddRange(lTodos);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lTodos.Clear();

                        cloudContext.RecurringExpenses.RemoveRange(await cloudContext.RecurringExpenses.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lRecurring = await _context.RecurringExpenses.AsNoTracking().ToListAsync();
                        cloudContext.RecurringExpenses.AddRange(lRecurring);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lRecurring.Clear();

                        cloudContext.AuditLogs.RemoveRange(await cloudContext.AuditLogs.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lLogs = await _context.AuditLogs.AsNoTracking().ToListAsync();
                        cloudContext.AuditLogs.AddRange(lLogs);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lLogs.Clear();

                        cloudContext.InternalSettingsBackup.RemoveRange(await cloudContext.InternalSettingsBackup.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        // Settings rows are the only ones rewritten before upload; the change is
                        // made on untracked copies and _context is never saved, so the local rows
                        // keep their original JSON.
                        var lSettings = await _context.InternalSettingsBackup.AsNoTracking().ToListAsync();
                        foreach (var sub in lSettings)
                        {
                            // Each row's JsonContent is replaced by the output of
                            // SanitizeSettingsJsonForCloud, called with null as its second
                            // argument.
                            sub.JsonContent = CloudSecretProtector.SanitizeSettingsJsonForCloud(sub.JsonContent, null);
                        }
                        cloudContext.InternalSettingsBackup.AddRange(lSettings);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lSettings.Clear();

                        cloudContext.Users.RemoveRange(await cloudContext.Users.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        // Users are copied before ChatMessages and PatientMedications, keeping
                        // them ahead of those tables in the insert order.
                        var lUsers = await _context.Users.AsNoTracking().ToListAsync();
                        cloudContext.Users.AddRange(lUsers);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();

                        cloudContext.ChatMessages.RemoveRange(await cloudContext.ChatMessages.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lChat = await _context.ChatMessages.AsNoTracking().ToListAsync();
                        cloudContext.ChatMessages.AddRange(lChat);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lUsers.Clear();

                        cloudContext.PatientMedications.RemoveRange(await cloudContext.PatientMedications.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        var lMeds = await _context.PatientMedications.AsNoTracking().ToListAsync();
                        cloudContext.PatientMedications.AddRange(lMeds);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lMeds.Clear();

                        cloudContext.NumberSequences.RemoveRange(await cloudContext.NumberSequences.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        // Number sequence rows are copied like the other tables, so the cloud
                        // sequence table ends with the same rows as the local one.
                        var lNumSeq = await _context.NumberSequences.AsNoTracking().ToListAsync();
                        cloudContext.NumberSequences.AddRange(lNumSeq);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lNumSeq.Clear();

                        cloudContext.PatientRecordRevisions.RemoveRange(await cloudContext.PatientRecordRevisions.ToListAsync());
                        await cloudContext.SaveChangesAsync();

                        // Patient record revisions are copied last, after the patients they belong
                        // to are already inserted.
                        var lRevisions = await _context.PatientRecordRevisions.AsNoTracking().ToListAsync();
                        cloudContext.PatientRecordRevisions.AddRange(lRevisions);
                        await cloudContext.SaveChangesAsync();
                        cloudContext.ChangeTracker.Clear();
                        lRevisions.Clear();

                        // Only the commit makes the drop, the new schema and all inserted rows
                        // visible to other sessions, and they become visible together.
                        await transaction.CommitAsync();
                        return "SUCCESS";
                    }
                    catch (Exception ex)
                    {
                        // Rolling back undoes the inserts, the schema creation and the table drop,
                        // leaving the cloud database as it was before the call; the message
                        // carries only the exception's Message text.
                        await transaction.RollbackAsync();
                        return $"FEHLER beim Hochladen in die Cloud: {ex.Message}";
                    }
                }
                catch (Exception ex)
                {
                    // This outer handler receives exceptions from Harden, context creation,
                    // opening the connection and beginning the transaction, and also any exception
                    // thrown by RollbackAsync in the inner handler.
                    return $"FEHLER beim Lesen der lokalen Daten: {ex.Message}";
                }
            }
            finally
            {
                // Runs on every path, including the early returns, so the next caller waiting on
                // _dbLock can proceed.
                _dbLock.Release();
            }
        }
    }
}

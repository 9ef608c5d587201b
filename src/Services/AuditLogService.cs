/*
 * Writes audit entries through the database service taken from App.Services and checks the hash
 * chain across all stored entries. The check sorts the entries and walks them from a fixed start
 * value, carrying the previous entry's hash. Sequenced entries are checked with a versioned hash
 * format, and unsequenced ones with an older format that allows slight tick drift. Hashless
 * ONLINE_ entries are skipped. Any mismatch or exception returns false.
 */
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using System.Security.Cryptography;
using System.Text;

namespace PraxismanagerV2.Services
{
    public class AuditLogService : IAuditLogService
    {
        public async Task LogActionAsync(string tableName, string recordId, string action, string serializedData)
        {
            try
            {
                // The service is resolved on each call. If it is missing nothing is written, and
                // exceptions are discarded, so callers never see a logging failure.
                var db = App.Services?.GetService<IDatabaseService>();
                if (db != null)
                {
                    await db.LogAuditEntryAsync(tableName, recordId, action, serializedData);
                }
            }
            catch { }
        }

        public async Task<bool> VerifyAuditTrailAsync()
        {
            try
            {
                var db = App.Services?.GetService<IDatabaseService>();
                // Without a database there is nothing to check, so the trail counts as intact.
                if (db == null) return true;

                var allLogs = await db.GetAllAuditLogsAsync();
                // Entries with a SequenceNumber of 0 or less come first, followed by sequenced
                // entries in number order. CreatedAt breaks ties.
                var sortedLogs = allLogs
                    .OrderBy(l => l.SequenceNumber > 0 ? 1 : 0)
                    .ThenBy(l => l.SequenceNumber)
                    .ThenBy(l => l.CreatedAt)
                    .ToList();

                string lastHash = "GENESIS_BLOCK_0000000000";
                bool waitingForGenesis = false;

                using var sha = System.Security.Cryptography.SHA256.Create();

                foreach (var log in sortedLogs)
                {
                    // Online-Logs ohne Hash-Kette werden uebersprungen; der naechste ungehashte
                    // Alt-Eintrag darf danach ohne PreviousHash folgen.
                    if (log.SequenceNumber == 0 && string.IsNullOrEmpty(log.CurrentHash)
                        && string.IsNullOrEmpty(log.PreviousHash)
                        && !string.IsNullOrEmpty(log.Action)
                        && log.Action.StartsWith("ONLINE_", StringComparison.OrdinalIgnoreCase))
                    {
                        waitingForGenesis = true;
                        continue;
                    }

                    if (log.SequenceNumber > 0)
                    {
                        if (log.PreviousHash != lastHash)
                        {
                            return false;
                        }

                        // V2-Hash: Zeitstempel millisekundengenau formatiert statt CreatedAt.Ticks
                        var rawData = $"v2|{log.SequenceNumber}|{log.PreviousHash}|{log.TableName}|{log.RecordId}|{log.Action}|{log.SerializedData}|{log.Benutzer}|{log.CreatedAt:yyyy-MM-ddTHH:mm:ss.fff}";
                        // The stored value is the Base64 SHA-256 of the UTF-8 text above, so the
                        // field order and the timestamp format must match the writer exactly.
                        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                        string computed = Convert.ToBase64String(hashBytes);

                        if (log.CurrentHash != computed)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // An unsequenced entry must link to the previous hash. The only exception
                        // is right after a skipped online entry, where an empty PreviousHash is
                        // accepted.
                        if (log.PreviousHash != lastHash && !(waitingForGenesis && string.IsNullOrEmpty(log.PreviousHash)))
                        {
                            return false;
                        }

                        bool verified = false;
                        // The older format hashed raw ticks, so slight drift in the stored ticks
                        // is tolerated. For example, stored ticks of 1000 are tried as 1000, then
                        // 999 and 1001, and so on out to 991 and 1009.
                        for (long d = 0; d <= 9 && !verified; d++)
                        {
                            var tries = d == 0 ? new long[] { log.CreatedAt.Ticks } : new long[] { log.CreatedAt.Ticks - d, log.CreatedAt.Ticks + d };
                            foreach (var t in tries)
                            {
                                var raw = $"{log.PreviousHash}_{log.TableName}_{log.RecordId}_{log.Action}_{log.SerializedData}_{log.Benutzer}_{t}";
                                var hb = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                                string c = Convert.ToBase64String(hb);
                                if (c == log.CurrentHash)
                                {
                                    verified = true;
                                    break;
                                }
                            }
                        }

                        if (!verified)
                        {
                            return false;
                        }
                    }

                    // Any verified entry ends the grace for an empty PreviousHash. The chain then
                    // moves on with the stored hash, which matched at this point.
                    waitingForGenesis = false;
                    lastHash = log.CurrentHash;
                }

                return true;
            }
            catch
            {
                // Any exception, including one raised while loading the logs, counts as a broken
                // trail.
                return false;
            }
        }
    }
}

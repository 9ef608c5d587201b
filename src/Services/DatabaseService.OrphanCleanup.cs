/*
 * Finds patient cloud documents that no patient note refers to and, when apply is true, deletes
 * them in batches of 50. It loads document metadata, builds a set of "patientId|normalized name"
 * keys from every file name or vault id the notes yield, and treats each document whose key is
 * missing as an orphan. All database work runs while holding _dbLock. The result holds success,
 * orphan count, total orphan bytes and up to eight sample file names, and any exception turns into
 * the failure tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Ermittelt Cloud-Dokumente, auf die keine Patientennotiz mehr verweist, und
        /// entfernt sie auf Wunsch blockweise aus der Cloud.
        /// </summary>
        public async Task<(bool, int, long, List<string>)> CleanupOrphanedCloudDocumentsAsync(bool apply)
        {
            // Without an active cloud connection or a context, the failure tuple is returned
            // before the lock is taken.
            if (!_isCloudConnectionActive || _context == null)
                return (false, 0, 0L, new List<string>());

            await _dbLock.WaitAsync();
            try
            {
                // The two reserved PatientId values are filtered out, so those documents are never
                // orphan candidates; only four columns are loaded.
                var documents = await _context.CloudDocuments.AsNoTracking()
                    .Where(d => d.PatientId != "__belege__" && d.PatientId != "__medlibrary__")
                    .Select(d => new { d.Id, d.PatientId, d.FileName, d.FileSize })
                    .ToListAsync();
                // With no documents, nothing can be orphaned, so success with zeros is returned.
                if (documents.Count == 0)
                    return (true, 0, 0L, new List<string>());

                var patientIds = documents.Select(d => d.PatientId).Distinct().ToList();
                // Only notes of these categories, or notes whose content could carry a file
                // reference, are loaded. Short contents of up to 300 characters are kept because a
                // bare file name may be the whole content.
                var notes = await _context.PatientNotes.AsNoTracking()
                    .Where(n => patientIds.Contains(n.PatientId) && n.Inhalt != null &&
                        (n.Kategorie == "Dokument"
                         || n.Kategorie == "Befundfoto"
                         || n.Kategorie == "Behandlung"
                         || n.Kategorie == "Dokumentation"
                         || n.Kategorie == "BehandlungsEntwurf"
                         || n.Inhalt.Length <= 300
                         || n.Inhalt.Contains("\"fileName\"")
                         || n.Inhalt.Contains("\"Images\"")
                         || n.Inhalt.Contains("\"BodyMapImages\"")))
                    .Select(n => new { n.PatientId, n.Kategorie, n.Inhalt })
                    .ToListAsync();

                // Each key joins patient id and normalized name, so equal names under different
                // patients stay distinct; lookups ignore case.
                var noteKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var note in notes)
                {
                    if (string.IsNullOrWhiteSpace(note.Inhalt))
                        continue;

                    // An extracted file name takes precedence. Otherwise, content of at most 300
                    // characters that does not start with "{" is taken as the name itself.
                    if (CloudDocumentNoteHelper.TryExtractFileName(note.Inhalt, out var fileName))
                        noteKeys.Add(note.PatientId + "|" + NormalizeDocKey(fileName));
                    else if (note.Inhalt.Length <= 300 && !note.Inhalt.TrimStart().StartsWith("{", StringComparison.Ordinal))
                        noteKeys.Add(note.PatientId + "|" + NormalizeDocKey(note.Inhalt));

                    // Embedded image names are added in addition to the main name, so each
                    // referenced image also protects its document.
                    foreach (var imageName in CloudDocumentNoteHelper.ExtractEmbeddedImageFileNames(note.Inhalt))
                        noteKeys.Add(note.PatientId + "|" + NormalizeDocKey(imageName));

                    // Only JSON objects mentioning vaultDocumentId are parsed, so documents
                    // referenced by vault id count as referenced too.
                    if (note.Inhalt.TrimStart().StartsWith("{", StringComparison.Ordinal)
                        && note.Inhalt.Contains("vaultDocumentId", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using var json = JsonDocument.Parse(note.Inhalt);
                            if (json.RootElement.ValueKind == JsonValueKind.Object
                                && json.RootElement.TryGetProperty("vaultDocumentId", out var vaultId)
                                && vaultId.ValueKind == JsonValueKind.String)
                            {
                                var vaultDocumentId = vaultId.GetString();
                                if (!string.IsNullOrWhiteSpace(vaultDocumentId))
                                    noteKeys.Add(note.PatientId + "|" + NormalizeDocKey(vaultDocumentId));
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Documents are checked with the same key format that was used for the notes.
                var orphans = documents
                    .Where(d => !noteKeys.Contains(d.PatientId + "|" + NormalizeDocKey(d.FileName)))
                    .ToList();
                var sampleFileNames = orphans.Take(8).Select(o => o.FileName).ToList();
                var orphanBytes = orphans.Sum(o => o.FileSize);

                if (apply && orphans.Count > 0)
                {
                    // Each batch deletes stub entities that carry only an Id, then clears the
                    // change tracker so tracked stubs do not pile up. For example, 120 orphans
                    // give three saves of 50, 50 and 20.
                    foreach (var chunk in orphans.Chunk(50))
                    {
                        _context.CloudDocuments.RemoveRange(chunk.Select(o => new CloudDocumentEntity { Id = o.Id }));
                        await _context.SaveChangesAsync();
                        _context.ChangeTracker.Clear();
                    }
                }

                // Count and bytes cover all orphans even when apply is false, which makes that
                // call a dry run.
                return (true, orphans.Count, orphanBytes, sampleFileNames);
            }
            catch
            {
                // Clearing drops the pending deletions of the failing batch; batches saved earlier
                // stay deleted.
                _context.ChangeTracker.Clear();
                return (false, 0, 0L, new List<string>());
            }
            finally { _dbLock.Release(); }
        }
    }
}

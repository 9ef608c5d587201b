/*
 * Builds the catalogue of lab parameters that scanned names are matched against. It copies the
 * built-in definitions, then folds in the persisted OCR memory (alias redirects first, then
 * learned parameters), and finally adds names from the patient's existing rows that nothing in the
 * catalogue covers yet. IsCorruptedLegacyParameterName screens out mangled names from learned
 * parameters and patient rows, but not from alias keys. The order matters: aliases attach before
 * learned parameters, so a learned name can match through an alias synonym, and each patient row
 * is checked against everything added before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        /// <summary>
        /// Flags names that look like OCR fragments rather than parameters. Blank input returns
        /// false.
        /// </summary>
        public static bool IsCorruptedLegacyParameterName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return false;
            string cleaned = rawName.Trim();

            // Flags a name ending in one or two numbers, such as "Kalium 4,5" or "Kreatinin 1,2
            // 0,9", where values were read as part of the name.
            if (Regex.IsMatch(cleaned, @"\s+\d+(?:[.,]\d+)?(?:\s+\d+(?:[.,]\d+)?)?$")) return true;
            if (Regex.IsMatch(cleaned, @"^(G/[lI1]|T/[lI1]|Til|g/d[lI1]|mg/d[lI1]|mmol/mol|mmol[µu]mol/[lI1]|fl|fI|f1|pg|%)$", RegexOptions.IgnoreCase)) return true;
            // Matched as a prefix. It covers words broken by OCR, addresses, salutations and cycle
            // or pregnancy phase labels from reference tables; only some entries carry a word
            // boundary.
            if (Regex.IsMatch(cleaned, @"^(Leukoz\s*en|E\s*hroz\s*ten|E\s*thro\s*ten|H[äa]m\s*lobin|Thromboz\s*ten|L\s*m\s*h?oz\s*ten|Monoz\s*ten|Fibrino\s*en|An\s+Phosphat|Erwei[ßs]\s*esamt|Bilirubin[.,]\s*esamt|GOT\s+AST|GPT\s+ALT|aPTr|Schwangere\s+zeigen|Pollnstr\b|Frau\b|Herr\b|Fon\b|Fax\b|Follikelphase\b|Ovulationsphase\b|Lutealphase\b|Postmenopause\b|Prämenopause\b|Menopause\b|Schwangerschaft\b|Trimester\b)", RegexOptions.IgnoreCase)) return true;
            return false;
        }

        private static List<KnownLabParameterDef> MergeWithPatientRows(IEnumerable<LabParameterRow>? existingRows)
        {
            // Makes new definition objects with their own Synonyms arrays, so the changes below
            // stay in the returned list and leave BuiltInDefinitions unchanged.
            var list = BuiltInDefinitions.Select(b => new KnownLabParameterDef
            {
                CanonicalName = b.CanonicalName,
                Category = b.Category,
                DefaultUnit = b.DefaultUnit,
                NormMin = b.NormMin,
                NormMax = b.NormMax,
                OptMin = b.OptMin,
                OptMax = b.OptMax,
                Synonyms = b.Synonyms.ToArray()
            }).ToList();

            // Inject persistent aliases (OCR memory) as synonyms first
            var ocrMemory = LoadOcrMemory();
            // Each redirect maps an alias (the key) to a target name (the value). The alias
            // becomes a synonym of the definition whose canonical name or synonym equals the
            // target; if no definition matches, the alias is dropped.
            foreach (var kvp in ocrMemory.AliasRedirects)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value))
                {
                    // Skip the historically corrupt redirect that wrongly equalized
                    // hs-CRP with standard CRP.
                    if (String.Equals(kvp.Value, "hs-CRP", StringComparison.OrdinalIgnoreCase) &&
                        !kvp.Key.Contains("hs", StringComparison.OrdinalIgnoreCase) && !kvp.Key.Contains("sensitiv", StringComparison.OrdinalIgnoreCase))
                    {
                        // A redirect to hs-CRP is skipped unless its key contains "hs" or
                        // "sensitiv": "CRP" → "hs-CRP" is skipped, "hsCRP" → "hs-CRP" is kept.
                        continue;
                    }

                    var match = list.FirstOrDefault(b => string.Equals(b.CanonicalName, kvp.Value, StringComparison.OrdinalIgnoreCase)
                                                      || b.Synonyms.Any(s => string.Equals(s, kvp.Value, StringComparison.OrdinalIgnoreCase)));
                    // Compares case-insensitively, so "crp" is not added when "CRP" is already a
                    // synonym.
                    if (match != null && !match.Synonyms.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        match.Synonyms = match.Synonyms.Append(kvp.Key).ToArray();
                    }
                }
            }

            foreach (var learned in ocrMemory.Parameters)
            {
                // Learned entries with blank or mangled canonical names are ignored entirely.
                if (string.IsNullOrWhiteSpace(learned.CanonicalName) || IsCorruptedLegacyParameterName(learned.CanonicalName))
                    continue;

                var match = list.FirstOrDefault(b =>
                    string.Equals(b.CanonicalName, learned.CanonicalName, StringComparison.OrdinalIgnoreCase) ||
                    b.Synonyms.Any(s => string.Equals(s, learned.CanonicalName, StringComparison.OrdinalIgnoreCase)));

                if (match != null)
                {
                    // Rebuilding through a case-insensitive set merges the learned synonyms and
                    // removes duplicates.
                    var existingSyn = new HashSet<string>(match.Synonyms, StringComparer.OrdinalIgnoreCase);

                    // Prevent learned synonym poisoning: absolute and hs-CRP parameters only accept specific synonyms
                    bool isAbsoluteParam = match.CanonicalName.Contains("absolut", StringComparison.OrdinalIgnoreCase);
                    // With these flags, a learned synonym "Neutro" is dropped for an
                    // absolute-count parameter while "Neutro abs." is kept; for hs-CRP, plain
                    // "CRP" is dropped.
                    bool isHsCrpParam = String.Equals(match.CanonicalName, "hs-CRP", StringComparison.OrdinalIgnoreCase);

                    if (learned.Synonyms != null)
                    {
                        foreach (var s in learned.Synonyms)
                        {
                            // Single-character and blank synonyms are ignored.
                            if (!string.IsNullOrWhiteSpace(s) && s.Length >= 2)
                            {
                                // Block generic or corrupted poisoning
                                if (isAbsoluteParam && !s.Contains("abs", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                if (isHsCrpParam && !s.Contains("hs", StringComparison.OrdinalIgnoreCase) && !s.Contains("sensitiv", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                existingSyn.Add(s.Trim());
                            }
                        }
                    }
                    match.Synonyms = existingSyn.ToArray();

                    // Only empty optimal bounds are filled in; a learned entry never overrides the
                    // norm range, the unit or an existing optimal bound.
                    if (string.IsNullOrWhiteSpace(match.OptMin) && !string.IsNullOrWhiteSpace(learned.OptMin)) match.OptMin = learned.OptMin;
                    if (string.IsNullOrWhiteSpace(match.OptMax) && !string.IsNullOrWhiteSpace(learned.OptMax)) match.OptMax = learned.OptMax;
                }
                else
                {
                    // An unknown learned parameter becomes a new definition that lists its own
                    // canonical name as a synonym. The absolute and hs-CRP synonym filters do not
                    // apply to it.
                    var syns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { learned.CanonicalName.Trim() };
                    if (learned.Synonyms != null)
                    {
                        foreach (var s in learned.Synonyms)
                            if (!string.IsNullOrWhiteSpace(s) && s.Length >= 2) syns.Add(s.Trim());
                    }

                    list.Add(new KnownLabParameterDef
                    {
                        CanonicalName = learned.CanonicalName.Trim(),
                        Category = string.IsNullOrWhiteSpace(learned.Category) ? "Allgemein" : learned.Category,
                        DefaultUnit = learned.DefaultUnit ?? "",
                        NormMin = learned.NormMin ?? "",
                        NormMax = learned.NormMax ?? "",
                        OptMin = learned.OptMin ?? "",
                        OptMax = learned.OptMax ?? "",
                        Synonyms = syns.ToArray()
                    });
                }
            }

            // A null collection of rows simply adds nothing.
            if (existingRows != null)
            {
                foreach (var row in existingRows)
                {
                    if (!string.IsNullOrWhiteSpace(row.Name) && !IsCorruptedLegacyParameterName(row.Name))
                    {
                        var trimmedName = row.Name.Trim();
                        // A row is skipped when its trimmed name already appears as any canonical
                        // name or synonym. Because each added row joins the list, a repeated name
                        // keeps the unit and ranges of its first row.
                        if (!list.Any(b => string.Equals(b.CanonicalName, trimmedName, StringComparison.OrdinalIgnoreCase) ||
                                           b.Synonyms.Any(s => string.Equals(s, trimmedName, StringComparison.OrdinalIgnoreCase))))
                        {
                            var syns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { trimmedName };
                            // Strips parenthesised parts, so "Ferritin (Serum)" also gets
                            // "Ferritin" as a synonym. This happens only when no canonical name
                            // equals the stripped form; matching synonyms are not checked here.
                            var cleanWithoutParens = Regex.Replace(trimmedName, @"\s*\([^\)]*\)", "").Trim();
                            if (!string.IsNullOrWhiteSpace(cleanWithoutParens) && !list.Any(b => string.Equals(b.CanonicalName, cleanWithoutParens, StringComparison.OrdinalIgnoreCase)))
                                syns.Add(cleanWithoutParens);

                            list.Add(new KnownLabParameterDef
                            {
                                CanonicalName = trimmedName,
                                Category = string.IsNullOrWhiteSpace(row.Category) ? "Allgemein" : row.Category,
                                DefaultUnit = row.Unit ?? "",
                                NormMin = row.NormMin ?? "",
                                NormMax = row.NormMax ?? "",
                                OptMin = row.OptMin ?? "",
                                OptMax = row.OptMax ?? "",
                                Synonyms = syns.ToArray()
                            });
                        }
                    }
                }
            }

            // Built-ins come first in the list, followed by the learned and patient-derived
            // entries in the order they were added.
            return list;
        }
    }
}

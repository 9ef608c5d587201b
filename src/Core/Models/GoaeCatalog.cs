/*
 * Provides a fixed list of GOÄ fee positions and merges them into the fee-code table of a
 * GebuehDbContext. It also has helpers that tell GOÄ codes from practice-defined codes and that
 * order codes for display. Each seed entry is keyed by its Ziffer, which is "GOÄ " followed by the
 * number. EnsureSeededAsync matches that key against stored non-custom codes, adds the missing
 * ones and backfills the GOÄ profile tag on the matches. IsGoaeCode and ExtractSortNumber
 * recognise the same tag or prefix, so rows written by the seeding count as GOÄ and sort after the
 * manual codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace PraxismanagerV2.Core.Models;

/// <summary>
/// One catalogue position before it becomes a database row, with amounts in euros;
/// EnsureSeededAsync carries only the Ziffer, description, default factor and single-rate amount
/// into the stored code.
/// </summary>
public sealed class GoaeSeedEntry
{
    public string Number { get; init; } = string.Empty;
    public string Section { get; init; } = "B";
    /// <summary>
    /// Lookup and storage key: Number "269a" becomes "GOÄ 269a", the same prefix that IsGoaeCode
    /// and ExtractSortNumber recognise.
    /// </summary>
    public string Ziffer => $"GOÄ {Number}";
    public string Description { get; init; } = string.Empty;
    public int Points { get; init; }
    /// <summary>
    /// Amount at factor 1.0, rounded to cents: for GOÄ 1, 80 points × 5.82873 ct = 4.663 €, which
    /// gives 4.66.
    /// </summary>
    public decimal MinAmount { get; init; }
    /// <summary>
    /// Amount at DefaultFactor: for GOÄ 1, 4.663 € × 2.3 = 10.72; in section C, 40 points give
    /// 2.3315 € × 1.8 = 4.20.
    /// </summary>
    public decimal StandardAmount { get; init; }
    /// <summary>
    /// Upper amount of the entry; for GOÄ 1 it equals 4.663 € × 3.5 = 16.32, and for GOÄ 250 it
    /// equals 2.3315 € × 2.5 = 5.83.
    /// </summary>
    public decimal MaxAmount { get; init; }
    public decimal DefaultFactor { get; init; }
}

/// <summary>
/// Kuratierter Seed mit typischen GOÄ-Positionen (Punktzahlen, Wert je Punkt 5,82873 ct). Beträge gemäß
/// § 5 Abs. 1 GOÄ = Punktzahl × Punktwert × Steigerungsfaktor; die angezeigten Werte sind auf
/// volle Cent gerundet. Praxis-Abrechnung kann Einzelpositionen abweichend vereinbaren.
/// </summary>
public static class GoaeCatalogHelper
{
    /// <summary>
    /// Written to GebuehCode.Profil for seeded rows and matched case-insensitively by IsGoaeCode;
    /// its three characters are also the prefix that ExtractSortNumber strips.
    /// </summary>
    public const string GoaeProfileTag = "GOÄ";

    /// <summary>
    /// Each Number appears once, so the Ziffer keys compared in EnsureSeededAsync are distinct; no
    /// method here reads the Section letters.
    /// </summary>
    public static readonly IReadOnlyList<GoaeSeedEntry> CuratedEntries = new List<GoaeSeedEntry>
    {
        // ---------- Abschnitt B: Allgemeine Leistungen ----------
        new() { Number = "1",    Section="B", Points = 80,  MinAmount =  4.66m, StandardAmount = 10.72m, MaxAmount = 16.32m, DefaultFactor = 2.3m,  Description = "Beratung – auch mittels Fernsprecher" },
        new() { Number = "3",    Section="B", Points = 150, MinAmount =  8.74m, StandardAmount = 20.10m, MaxAmount = 30.60m, DefaultFactor = 2.3m,  Description = "Eingehende, das gewöhnliche Maß übersteigende Beratung – auch mittels Fernsprecher – (mind. 10 Min.)" },
        new() { Number = "4",    Section="B", Points = 220, MinAmount = 12.82m, StandardAmount = 29.49m, MaxAmount = 44.88m, DefaultFactor = 2.3m,  Description = "Erhebung der Fremdanamnese über einen Kranken und/oder Unterweisung und Führung der Bezugsperson(en)" },
        new() { Number = "5",    Section="B", Points = 80,  MinAmount =  4.66m, StandardAmount = 10.72m, MaxAmount = 16.32m, DefaultFactor = 2.3m,  Description = "Symptombezogene Untersuchung" },
        new() { Number = "6",    Section="B", Points = 100, MinAmount =  5.83m, StandardAmount = 13.41m, MaxAmount = 20.40m, DefaultFactor = 2.3m,  Description = "Vollständige körperliche Untersuchung mindestens eines der folgenden Organsysteme (Augen, HNO, Mund/Kiefer, Nieren/Harnwege, Gefäßsystem)" },
        new() { Number = "7",    Section="B", Points = 160, MinAmount =  9.33m, StandardAmount = 21.45m, MaxAmount = 32.64m, DefaultFactor = 2.3m,  Description = "Vollständige körperliche Untersuchung mindestens eines der Organsysteme (Haut, Stütz-/Bewegungsorgane, Brustorgane, Bauchorgane)" },
        new() { Number = "8",    Section="B", Points = 260, MinAmount = 15.15m, StandardAmount = 34.86m, MaxAmount = 53.04m, DefaultFactor = 2.3m,  Description = "Untersuchung zur Erhebung des Ganzkörperstatus" },
        new() { Number = "15",   Section="B", Points = 300, MinAmount = 17.49m, StandardAmount = 40.22m, MaxAmount = 61.20m, DefaultFactor = 2.3m,  Description = "Einleitung und Koordination flankierender therapeutischer und sozialer Maßnahmen bei chronisch Kranken" },
        new() { Number = "34",   Section="B", Points = 300, MinAmount = 17.49m, StandardAmount = 40.22m, MaxAmount = 61.20m, DefaultFactor = 2.3m,  Description = "Erörterung der Auswirkungen einer lebensverändernden oder lebensbedrohlichen Erkrankung (mind. 20 Min.)" },
        new() { Number = "48",   Section="B", Points = 120, MinAmount =  7.00m, StandardAmount = 16.09m, MaxAmount = 24.48m, DefaultFactor = 2.3m,  Description = "Besuch eines Patienten auf einer Pflegestation / regelmäßiger Hausbesuch" },
        new() { Number = "50",   Section="B", Points = 320, MinAmount = 18.65m, StandardAmount = 42.90m, MaxAmount = 65.28m, DefaultFactor = 2.3m,  Description = "Besuch eines Patienten, einschließlich Beratung und symptombezogener Untersuchung" },
        new() { Number = "60",   Section="B", Points = 120, MinAmount =  7.00m, StandardAmount = 16.09m, MaxAmount = 24.48m, DefaultFactor = 2.3m,  Description = "Konsiliarische Erörterung zwischen zwei oder mehr Behandlern" },
        new() { Number = "70",   Section="B", Points =  40, MinAmount =  2.33m, StandardAmount =  5.36m, MaxAmount =  8.16m, DefaultFactor = 2.3m,  Description = "Kurze Bescheinigung oder kurzes Zeugnis / Arbeitsunfähigkeitsbescheinigung" },
        new() { Number = "75",   Section="B", Points = 130, MinAmount =  7.58m, StandardAmount = 17.43m, MaxAmount = 26.52m, DefaultFactor = 2.3m,  Description = "Ausführlicher schriftlicher Krankheits- und Befundbericht (einschl. Angaben zu Anamnese, Befund, Epikrise)" },
        // ---------- Abschnitt C: Untersuchungen / Allgemeine Maßnahmen ----------
        new() { Number = "250",  Section="C", Points =  40, MinAmount =  2.33m, StandardAmount =  4.20m, MaxAmount =  5.83m, DefaultFactor = 1.8m,  Description = "Blutentnahme mittels Spritze, Kanüle oder Katheter aus der Vene" },
        new() { Number = "250a", Section="C", Points =  40, MinAmount =  2.33m, StandardAmount =  4.20m, MaxAmount =  5.83m, DefaultFactor = 1.8m,  Description = "Kapillarblutentnahme (z. B. Fingerbeere oder Ohrläppchen)" },
        new() { Number = "252",  Section="C", Points =  40, MinAmount =  2.33m, StandardAmount =  4.20m, MaxAmount =  5.83m, DefaultFactor = 1.8m,  Description = "Injektion, subkutan, submukös, intrakutan oder intramuskulär" },
        new() { Number = "253",  Section="C", Points =  70, MinAmount =  4.08m, StandardAmount =  7.34m, MaxAmount = 10.20m, DefaultFactor = 1.8m,  Description = "Injektion, intravenös" },
        new() { Number = "267",  Section="C", Points =  80, MinAmount =  4.66m, StandardAmount = 10.72m, MaxAmount = 16.32m, DefaultFactor = 2.3m,  Description = "Medikamentöse Infiltrationsbehandlung im Bereich einer Körperregion (auch Neuraltherapie)" },
        new() { Number = "268",  Section="C", Points = 130, MinAmount =  7.58m, StandardAmount = 17.43m, MaxAmount = 26.52m, DefaultFactor = 2.3m,  Description = "Medikamentöse Infiltrationsbehandlung im Bereich mehrerer Körperregionen" },
        new() { Number = "269",  Section="C", Points = 200, MinAmount = 11.66m, StandardAmount = 26.81m, MaxAmount = 40.80m, DefaultFactor = 2.3m,  Description = "Akupunktur (Nadelung) zur Schmerzbehandlung" },
        new() { Number = "269a", Section="C", Points = 350, MinAmount = 20.40m, StandardAmount = 46.92m, MaxAmount = 71.40m, DefaultFactor = 2.3m,  Description = "Akupunktur (Nadelung) von mindestens 20 Minuten Dauer zur Schmerzbehandlung" },
        new() { Number = "271",  Section="C", Points = 120, MinAmount =  7.00m, StandardAmount = 12.59m, MaxAmount = 17.49m, DefaultFactor = 1.8m,  Description = "Infusion, intravenös, bis zu 30 Minuten Dauer" },
        new() { Number = "272",  Section="C", Points = 180, MinAmount = 10.49m, StandardAmount = 18.89m, MaxAmount = 26.23m, DefaultFactor = 1.8m,  Description = "Infusion, intravenös, von mehr als 30 Minuten Dauer" },
        new() { Number = "284",  Section="C", Points =  80, MinAmount =  4.66m, StandardAmount = 10.72m, MaxAmount = 16.32m, DefaultFactor = 2.3m,  Description = "Blutige Schröpfkopfbehandlung" },
        new() { Number = "303",  Section="C", Points =  45, MinAmount =  2.62m, StandardAmount =  4.72m, MaxAmount =  6.56m, DefaultFactor = 1.8m,  Description = "Unblutige Schröpfkopfbehandlung" },
        // ---------- Abschnitt E: Massage / Krankengymnastik / Kältetherapie ----------
        new() { Number = "506",  Section="E", Points = 120, MinAmount =  7.00m, StandardAmount = 12.59m, MaxAmount = 17.49m, DefaultFactor = 1.8m,  Description = "Krankengymnastische Ganzbehandlung / Manuelle Therapie auf neurophysiologischer Grundlage" },
        new() { Number = "530",  Section="E", Points =  45, MinAmount =  2.62m, StandardAmount =  4.72m, MaxAmount =  6.56m, DefaultFactor = 1.8m,  Description = "Kalt- oder Warmpackung (z. B. Fango, Moor, Naturfango)" },
        // ---------- Abschnitt G: Nervensystem, psychosomatische Medizin ----------
        new() { Number = "800",  Section="G", Points = 195, MinAmount = 11.37m, StandardAmount = 26.14m, MaxAmount = 39.78m, DefaultFactor = 2.3m,  Description = "Eingehende neurologische Untersuchung" },
        new() { Number = "804",  Section="G", Points = 150, MinAmount =  8.74m, StandardAmount = 20.10m, MaxAmount = 30.60m, DefaultFactor = 2.3m,  Description = "Psychiatrische / psychosomatische Behandlung durch eingehendes therapeutisches Gespräch" },
        new() { Number = "849",  Section="G", Points = 230, MinAmount = 13.41m, StandardAmount = 30.83m, MaxAmount = 46.92m, DefaultFactor = 2.3m,  Description = "Psychotherapeutische Behandlung bei psychoreaktiven, psychosomatischen oder neurotischen Störungen (mind. 20 Min.)" },
        // ---------- Besondere Leistungen (Chiropraktik u. a.) ----------
        new() { Number = "3306", Section="M", Points = 155, MinAmount =  9.03m, StandardAmount = 20.78m, MaxAmount = 31.62m, DefaultFactor = 2.3m,  Description = "Chiropraktischer / manualmedizinischer gezielter Eingriff an der Wirbelsäule" },
    };

    /// <summary>
    /// Practice-defined codes never count as GOÄ, even when they carry the tag or prefix. Otherwise
    /// either the profile tag or a Ziffer starting with "GOÄ " (space included) qualifies, so a row
    /// with an empty Profil but Ziffer "GOÄ 250" still counts.
    /// </summary>
    public static bool IsGoaeCode(GebuehCode code)
    {
        if (code is null || code.IsCustom) return false;
        if (string.Equals(code.Profil, GoaeProfileTag, StringComparison.OrdinalIgnoreCase)) return true;
        // A null Ziffer yields null, and null == true is false.
        return code.Ziffer?.StartsWith("GOÄ ", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Fügt fehlende GOÄ-Einträge (aus <see cref="CuratedEntries"/>) an, ohne bestehende (gebührenrahmen-konforme)
    /// Einträge zu überschreiben. Existierende Codes mit passendem Ziffer+Profil bleiben unberührt, außer wenn
    /// <paramref name="resetExistingDefaults"/> gesetzt ist.
    /// </summary>
    public static async Task<int> EnsureSeededAsync(GebuehDbContext db, bool resetExistingDefaults = false)
    {
        // A null context is a no-op that reports zero changes instead of throwing.
        if (db is null) return 0;

        // Loads all non-custom codes, drops blank Ziffern and keys the rest by trimmed Ziffer,
        // ignoring case. When several rows share a key, only the first one returned is updated and
        // the others stay untouched. Custom codes are left out, so a practice code named "GOÄ 1"
        // does not stop the catalogue row from being added beside it.
        var existing = (await db.GebuehCodes.Where(c => !c.IsCustom).ToListAsync())
            .Where(c => !string.IsNullOrWhiteSpace(c.Ziffer))
            .GroupBy(c => c.Ziffer.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Counts both updated and inserted rows; it decides whether to save and is also the return
        // value.
        int changed = 0;
        foreach (var entry in CuratedEntries)
        {
            // Only the stored side is trimmed and the comparison ignores case, so a stored " goä 1
            // " matches "GOÄ 1".
            if (existing.TryGetValue(entry.Ziffer, out var dbEntry))
            {
                // Decides whether this row gets an Update call; a row that already has the tag,
                // with no reset requested, is neither updated nor counted.
                bool updated = false;
                // Bestandseinträge: Profil immer nachtragen.
                if (!string.Equals(dbEntry.Profil, GoaeProfileTag, StringComparison.OrdinalIgnoreCase))
                {
                    dbEntry.Profil = GoaeProfileTag;
                    updated = true;
                }
                // A reset overwrites description, factor and amount with catalogue values and
                // discards any edits the practice made to this row.
                if (resetExistingDefaults)
                {
                    dbEntry.Leistung = entry.Description;
                    dbEntry.Faktor = (double)entry.DefaultFactor;
                    // Betrag gets the single-rate MinAmount, not StandardAmount, while Faktor
                    // holds the multiplier separately: 4.66 and 2.3 for GOÄ 1.
                    dbEntry.Betrag = (double)entry.MinAmount;
                    updated = true;
                }
                if (updated)
                {
                    db.GebuehCodes.Update(dbEntry);
                    changed++;
                }
                // A matched entry is never also inserted; continue skips the Add below.
                continue;
            }

            // New rows get the same values a reset would write, flagged non-custom and tagged, so
            // IsGoaeCode recognises them by both profile and prefix.
            db.GebuehCodes.Add(new GebuehCode
            {
                Ziffer = entry.Ziffer,
                Leistung = entry.Description,
                Faktor = (double)entry.DefaultFactor,
                Betrag = (double)entry.MinAmount,
                IsCustom = false,
                Profil = GoaeProfileTag
            });
            changed++;
        }

        // One save covers all updates and inserts and is skipped when nothing changed, so calling
        // again without a reset on an already seeded table writes nothing.
        if (changed > 0) await db.SaveChangesAsync();
        return changed;
    }

    /// <summary>
    /// Tolerante Ziffer-Zahl-Extraktion für UI-Sortierung. Unterscheidet bewusst GOÄ-Codes von
    /// manuellen Praxis-Codes: GOÄ-Positionen erhalten einen Versatz von 100000.
    /// </summary>
    public static double ExtractSortNumber(string ziffer)
    {
        // Blank input sorts last of all, after the unparsable codes at 999998 and 199998.
        if (string.IsNullOrWhiteSpace(ziffer)) return 999999;
        string s = ziffer.Trim();
        bool isGoae = false;
        // The prefix test has no trailing space, so "GOÄ 250" and "GOÄ250" both lose their first
        // three characters, and the rest is trimmed.
        if (s.StartsWith(GoaeProfileTag, StringComparison.OrdinalIgnoreCase))
        {
            isGoae = true;
            s = s.Substring(3).Trim();
        }
        // Comma becomes dot so that the invariant-culture parse reads "1,5" as 1.5.
        s = s.Replace(",", ".");

        // GOÄ-Codes immer hinter den manuellen Praxis-Codes sortieren.
        double offset = isGoae ? 100000 : 0;

        // When the whole remainder is numeric, "GOÄ 250" gives 100000 + 250 = 100250, while a
        // manual "12" stays 12.
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed)) return offset + parsed;

        // Otherwise the leading number is used, plus 0.001 so that a suffixed code follows its
        // base: "GOÄ 250a" gives 100250.001, which sorts after 100250 and before 100251.
        var m = Regex.Match(s, @"^(\d+([.,]\d+)?)");
        if (m.Success && double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double p2))
            return offset + p2 + 0.001;

        // Codes without leading digits get fixed values. A GOÄ code gets 199998, after its parsed
        // GOÄ neighbours; a manual code gets 999998, after the GOÄ block and just before blank
        // input.
        return isGoae ? 199998 : 999998;
    }
}

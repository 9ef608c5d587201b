/*
 * Computes German public holidays per federal state and builds lists of course session dates
 * around them. GetHolidaysForYear derives the movable feasts from ComputeEasterSunday and adds
 * state-specific days chosen by a two-letter code, which InferGermanStateCode can derive from a
 * postal code. GetHolidayName looks up one date by rebuilding that year's table on every call.
 * GenerateAdditionalSessions walks forward from a start date by month, day or week and emits
 * yyyy-MM-dd items, optionally skipping holidays. SkipHolidaysAndAppend later drops holiday-dated
 * items from an existing list and refills at the end of the series so the count stays the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Helpers
{
    /// <summary>Feiertage (Bund + Länder-Tage) und wiederkehrende Kurstermine aus einer Startzeile.</summary>
    public static class GermanHolidayAndCourseSeriesHelper
    {
        private static readonly CultureInfo DeCulture = new CultureInfo("de-DE");

        /// <summary>
        /// Matches the first run of five digits anywhere in the text, so a prefix before the code
        /// is ignored; in a longer digit run only the first five digits are used.
        /// </summary>
        private static readonly Regex ZipRx = new Regex(@"(\d{5})", RegexOptions.Compiled);

        /// <summary>
        /// Bundesland anhand Postleitzahl in "PLZ Ort" — gekürzt und pragmatisch.
        /// </summary>
        public static string InferGermanStateCode(string zipCity)
        {
            // Blank input and text without five digits both fall back to "NW", the same value as
            // the default arm of the switch below.
            if (string.IsNullOrWhiteSpace(zipCity))
                return "NW";
            var m = ZipRx.Match(zipCity);
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out var plz))
                return "NW";

            // Takes the first two characters of the matched text, so leading zeros survive the
            // five-digit match: "01067" gives a prefix of 1.
            var plz2 = int.Parse(m.Groups[1].Value.Substring(0, 2), CultureInfo.InvariantCulture);

            // Prefixes 01–09 check two narrow full-code ranges first: 01945 gives BB, 02980 gives
            // SN, then 06xxx gives ST, 07xxx gives TH and the rest give SN. A prefix of 00 is not
            // in this range and ends at the switch default, NW.
            if (plz2 is >= 1 and <= 9)
            {
                if (plz >= 1941 && plz <= 1998)
                    return "BB";
                if (plz >= 2977 && plz <= 2999)
                    return "SN";

                if (plz2 == 6)
                    return "ST";
                if (plz2 == 7)
                    return "TH";
                return "SN";
            }

            if (plz2 is >= 10 and <= 13)
                return "BE";

            // Arms are tested top-down and the first match wins, so 28 is caught before the 26–31
            // arm: 28xxx gives HB and the other codes in 26–31 give NI. Any prefix with no arm
            // gives NW.
            return plz2 switch
            {
                >= 14 and <= 16 => "BB",
                >= 17 and <= 19 => "MV",
                >= 20 and <= 22 => "HH",
                >= 23 and <= 25 => "SH",
                28 => "HB",
                >= 26 and <= 31 => "NI",
                >= 37 and <= 38 => "NI",
                39 => "ST",
                49 => "NI",
                >= 32 and <= 33 => "NW",
                >= 40 and <= 48 => "NW",
                >= 50 and <= 53 => "NW",
                >= 57 and <= 59 => "NW",
                >= 34 and <= 36 => "HE",
                >= 60 and <= 65 => "HE",
                66 => "SL",
                >= 54 and <= 56 => "RP",
                67 => "RP",
                >= 68 and <= 79 => "BW",
                >= 80 and <= 97 => "BY",
                >= 98 and <= 99 => "TH",
                _ => "NW"
            };
        }

        /// <summary>Ostersonntag (gregorianischer Kalender)</summary>
        public static DateTime ComputeEasterSunday(int year)
        {
            // Uses only integer arithmetic, and every division truncates. For 2024 the steps give
            // a=10, h=4, l=5 and m=0, so month=123/31=3 and day=123%31+1=31, which is 31 March
            // 2024.
            int a = year % 19;
            int b = year / 100;
            int c = year % 100;
            int d = b / 4;
            int e = b % 4;
            int f = (b + 8) / 25;
            int g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4;
            int k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int month = (h + l - 7 * m + 114) / 31;
            int day = ((h + l - 7 * m + 114) % 31) + 1;
            return new DateTime(year, month, day);
        }

        /// <summary>
        /// Returns the nationwide days plus the extra days for the given state. An unrecognised
        /// code gets only the nationwide days.
        /// </summary>
        public static Dictionary<DateTime, string> GetHolidaysForYear(int year, string stateCode = "NW")
        {
            // A null code becomes "NW", and trimming plus upper-casing lets " by " match "BY".
            stateCode = (stateCode ?? "NW").Trim().ToUpperInvariant();

            var dict = new Dictionary<DateTime, string>();

            dict[new DateTime(year, 1, 1)] = "Neujahr";
            dict[new DateTime(year, 5, 1)] = "Tag der Arbeit";
            dict[new DateTime(year, 10, 3)] = "Tag der Deutschen Einheit";
            dict[new DateTime(year, 12, 25)] = "1. Weihnachtstag";
            dict[new DateTime(year, 12, 26)] = "2. Weihnachtstag";

            var eas = ComputeEasterSunday(year);
            dict[eas.AddDays(-2)] = "Karfreitag";
            dict[eas.AddDays(1)] = "Ostermontag";
            // Keys are dates, so an assignment to a date already in the table replaces its name.
            // In 2008 Easter fell on 23 March, Easter+39 is 1 May, and "Tag der Arbeit" is
            // overwritten.
            dict[eas.AddDays(39)] = "Christi Himmelfahrt";
            dict[eas.AddDays(50)] = "Pfingstmontag";

            // Länderfeiertage
            if (stateCode == "BW" || stateCode == "BY" || stateCode == "ST")
                dict[new DateTime(year, 1, 6)] = "Heilige Drei Könige";

            if (stateCode == "BE" || stateCode == "MV")
                dict[new DateTime(year, 3, 8)] = "Internationaler Frauentag";

            if (stateCode is "BW" or "BY" or "HE" or "NW" or "RP" or "SL")
                dict[eas.AddDays(60)] = "Fronleichnam";

            if (stateCode is "BY" or "SL")
                dict[new DateTime(year, 8, 15)] = "Mariä Himmelfahrt";

            if (stateCode == "TH")
                dict[new DateTime(year, 9, 20)] = "Weltkindertag";

            if (stateCode is "BB" or "HB" or "HH" or "MV" or "NI" or "SN" or "ST" or "SH" or "TH")
                dict[new DateTime(year, 10, 31)] = "Reformationstag";

            if (stateCode is "BW" or "BY" or "NW" or "RP" or "SL")
                dict[new DateTime(year, 11, 1)] = "Allerheiligen";

            if (stateCode == "SN")
            {
                // Mittwoch vor dem 23. November
                var refDate = new DateTime(year, 11, 22);
                // Counts the days back from 22 November to the nearest Wednesday on or before it.
                // In 2024, 22 November is a Friday: (5-3+7)%7=2, so the holiday falls on 20
                // November. If 22 November is itself a Wednesday, the offset is 0.
                var bb = (refDate.DayOfWeek - DayOfWeek.Wednesday + 7) % 7;
                dict[refDate.AddDays(-bb)] = "Buß- und Bettag";
            }

            return dict;
        }

        /// <summary>Liefert den Namen (oder null), falls Datum auf einen Feiertag fällt.</summary>
        public static string? GetHolidayName(DateTime date, string stateCode = "NW")
        {
            // The table is rebuilt for the date's year on every call. Lookup uses date.Date, so a
            // time of day does not prevent a match.
            var dict = GetHolidaysForYear(date.Year, stateCode);
            return dict.TryGetValue(date.Date, out var name) ? name : null;
        }

        /// <summary>
        /// Erzeugt zusätzlich wiederkehrende Termine ab dem Tag nach <paramref name="startDate"/>.
        /// <para><paramref name="endMode"/>: "UNTIL" (bis <paramref name="untilDate"/>) oder "COUNT" (<paramref name="totalCount"/> inkl. des Starttermins; mindestens 1).</para>
        /// </summary>
        public static List<CourseSessionDateItem> GenerateAdditionalSessions(
            DateTime startDate,
            string startTime,
            string endTime,
            string interval,
            IReadOnlyCollection<DayOfWeek> weekdays,
            string endMode,
            int totalCount,
            DateTime? untilDate,
            bool skipHolidays,
            string stateCode = "NW")
        {
            // The start date itself is never emitted; it is seeded into the set of used dates
            // below so that every loop skips it.
            var anchor = startDate.Date;
            var st = ClockTimeHelper.NormalizeOrFallback(startTime, "18:00")!;
            var et = ClockTimeHelper.NormalizeOrFallback(endTime, "19:30")!;
            // COUNT includes the start session, so totalCount 5 yields at most 4 extra dates. The
            // result is clamped to 0..100. Any other mode allows up to 100.
            var maxExtra = string.Equals(endMode, "COUNT", StringComparison.OrdinalIgnoreCase)
                ? Math.Clamp(totalCount - 1, 0, 100)
                : 100;

            // The end date only applies in UNTIL mode. An endMode that is neither COUNT nor UNTIL
            // runs to 100 dates or the loop cap, with no end date.
            DateTime? until = string.Equals(endMode, "UNTIL", StringComparison.OrdinalIgnoreCase) && untilDate.HasValue
                ? untilDate.Value.Date
                : null;

            if (string.Equals(endMode, "COUNT", StringComparison.OrdinalIgnoreCase) && maxExtra <= 0)
                return new List<CourseSessionDateItem>();

            if (string.Equals(endMode, "UNTIL", StringComparison.OrdinalIgnoreCase))
            {
                // The end date must lie strictly after the start date, or there is nothing to add.
                if (!until.HasValue || until.Value <= anchor)
                    return new List<CourseSessionDateItem>();
            }

            HashSet<DayOfWeek> wd;
            // The weekday set is only read by the weekly and biweekly walk. An empty or null set
            // falls back to the start date's weekday.
            if (weekdays == null || weekdays.Count == 0)
            {
                wd = new HashSet<DayOfWeek> { anchor.DayOfWeek };
            }
            else
            {
                wd = weekdays.Distinct().ToHashSet();
            }

            var extra = new List<CourseSessionDateItem>();

            var existing = new HashSet<DateTime> { anchor };

            // A null interval means WEEKLY. Any value other than MONTHLY, DAILY or BIWEEKLY also
            // ends up in the weekly loop.
            var iv = (interval ?? "WEEKLY").Trim().ToUpperInvariant();

            if (iv == "MONTHLY")
            {
                int monthOffset = 1;
                int safeMonth = 0;
                // safeMonth caps the walk at 150 month steps. Months skipped as holidays use up
                // this cap but not maxExtra, so the series extends past them until one of the two
                // limits is reached.
                while (extra.Count < maxExtra && safeMonth < 150)
                {
                    safeMonth++;
                    // Each date is offset from the start date, not from the previous one, so
                    // clamping the day of the month does not drift: 31 January gives February
                    // 28/29 and then 31 March.
                    var next = anchor.AddMonths(monthOffset++).Date;
                    if (until.HasValue && next > until.Value)
                        break;

                    if (existing.Contains(next))
                        continue;
                    if (skipHolidays && GetHolidayName(next, stateCode) != null)
                        continue;

                    existing.Add(next);
                    extra.Add(new CourseSessionDateItem
                    {
                        DateIso = next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        StartTime = st,
                        EndTime = et
                    });
                }

                return extra;
            }

            if (iv == "DAILY")
            {
                int off = 1;
                int safeDay = 0;

                // Caps the daily walk at 400 calendar days after the start date.
                while (extra.Count < maxExtra && safeDay < 400)
                {
                    safeDay++;
                    var next = anchor.AddDays(off++).Date;
                    if (until.HasValue && next > until.Value)
                        break;

                    if (existing.Contains(next))
                        continue;
                    if (skipHolidays && GetHolidayName(next, stateCode) != null)
                        continue;

                    existing.Add(next);
                    extra.Add(new CourseSessionDateItem
                    {
                        DateIso = next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        StartTime = st,
                        EndTime = et
                    });
                }

                return extra;
            }

            // WEEKLY / BIWEEKLY
            var weekBase = GetMonday(anchor);
            int day = 1;
            int safe = 0;

            // Caps the walk at 750 calendar days after the start date, which also bounds how many
            // dates a sparse weekday pattern can produce.
            while (extra.Count < maxExtra && safe < 750)
            {
                safe++;
                // Steps one calendar day at a time and keeps only the days whose weekday is in the
                // set.
                var cal = anchor.AddDays(day++).Date;
                if (until.HasValue && cal > until.Value)
                    break;

                if (!wd.Contains(cal.DayOfWeek))
                    continue;

                if (iv == "BIWEEKLY")
                {
                    // Counts whole weeks between Mondays and keeps only even offsets, so the start
                    // date's own week counts as week 0. With a start on Monday 6 Jan 2025 and
                    // Thursday selected, 9 Jan is week 0 and kept, 16 Jan is week 1 and skipped,
                    // and 23 Jan is kept.
                    var weeks = (int)Math.Round((GetMonday(cal) - weekBase).TotalDays / 7.0);
                    if (weeks % 2 != 0)
                        continue;
                }

                if (existing.Contains(cal))
                    continue;
                if (skipHolidays && GetHolidayName(cal, stateCode) != null)
                    continue;

                existing.Add(cal);
                extra.Add(new CourseSessionDateItem
                {
                    DateIso = cal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    StartTime = st,
                    EndTime = et
                });
            }

            return extra;
        }

        /// <summary>
        /// Entfernt Termine, die auf einen Feiertag fallen, und füllt mit neuen nach dem letzten verbliebenen Termin
        /// bis die Anzahl zusätzlicher Termine (ohne Starttermin) stimmt.
        /// </summary>
        public static List<CourseSessionDateItem> SkipHolidaysAndAppend(
            DateTime primaryDate,
            string? primaryStartTime,
            string? primaryEndTime,
            IReadOnlyList<CourseSessionDateItem> additionalSessions,
            string interval = "WEEKLY",
            string stateCode = "NW")
        {
            // Replacement sessions get the primary session's times, not the times of the sessions
            // they replace.
            var start = ClockTimeHelper.NormalizeOrFallback(primaryStartTime, "18:00")!;
            var end = ClockTimeHelper.NormalizeOrFallback(primaryEndTime, "19:30")!;

            var kept = new List<CourseSessionDateItem>();
            int dropped = 0;
            foreach (var s in additionalSessions)
            {
                // Entries that are null or have a blank date are dropped from the result, but only
                // when at least one holiday was found; otherwise the input is returned unchanged
                // below.
                if (s == null || string.IsNullOrWhiteSpace(s.DateIso))
                    continue;
                // A date that cannot be parsed is kept as it is and never counts as a holiday.
                if (!DateTime.TryParseExact(s.DateIso.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                {
                    kept.Add(s);
                    continue;
                }

                if (GetHolidayName(dt.Date, stateCode) != null)
                    dropped++;
                else
                    kept.Add(s);
            }

            // With no holiday hits, the caller gets a copy of the input list, including any null
            // entries.
            if (dropped == 0)
                return additionalSessions.ToList();

            // Collects the start date and all kept dates so that a refill never repeats one of
            // them.
            var existing = new HashSet<DateTime> { primaryDate.Date };
            foreach (var s in kept)
            {
                if (DateTime.TryParseExact(s.DateIso.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    existing.Add(dt.Date);
            }

            var last = primaryDate.Date;
            // Takes the last entry in list order, not the latest date. With nothing kept it uses
            // the input's last entry, and if that text cannot be parsed the refill starts after
            // the primary date.
            var latest = kept.LastOrDefault()?.DateIso ?? additionalSessions.LastOrDefault()?.DateIso;
            if (!string.IsNullOrWhiteSpace(latest) && DateTime.TryParseExact(latest.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastKept))
                last = lastKept.Date;

            var iv = (interval ?? "WEEKLY").Trim().ToUpperInvariant();
            // Sets the day step for the refill. MONTHLY is handled separately when advancing, and
            // an unknown interval steps 7 days.
            var step = iv == "BIWEEKLY" ? 14 : iv == "DAILY" ? 1 : 7;

            int safe = 0;
            // Caps the refill at 200 steps; if that runs out, fewer replacements than dropped
            // sessions are added.
            while (dropped > 0 && safe < 200)
            {
                safe++;
                // Monthly steps chain from the previous date, so once a date is clamped to 28
                // February the following dates stay on the 28th.
                last = iv == "MONTHLY" ? last.AddMonths(1).Date : last.AddDays(step).Date;

                if (existing.Contains(last))
                    continue;

                if (GetHolidayName(last, stateCode) != null)
                    continue;

                existing.Add(last);
                kept.Add(new CourseSessionDateItem
                {
                    DateIso = last.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    StartTime = start,
                    EndTime = end
                });
                dropped--;
            }

            // Ordinal order of yyyy-MM-dd strings matches date order, so new and kept sessions
            // interleave chronologically.
            return kept
                .OrderBy(x => x.DateIso, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Returns the Monday on or before the date: Sunday (0) gives an offset of (7-1)%7=6, and
        /// Monday gives 0.
        /// </summary>
        private static DateTime GetMonday(DateTime date)
        {
            var dow = (int)date.DayOfWeek;
            var offset = (7 + (dow - 1)) % 7;
            return date.Date.AddDays(-offset);
        }
    }
}

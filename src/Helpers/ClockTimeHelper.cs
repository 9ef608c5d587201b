/*
 * Turns typed times of day into a TimeSpan with no date, formats them as 24-hour HH:mm, and adds
 * durations without passing midnight. TryParseClockTime drops a trailing "uhr", then accepts
 * either hours and minutes split by a separator or one to four bare digits. Both forms map 24:00
 * to 23:59. TryNormalize and NormalizeOrFallback chain the parsing with Format, and
 * AddClampedSameDay stops at 23:59 instead of rolling over to the next day.
 */
using System;
using System.Globalization;
using System.Linq;

namespace PraxismanagerV2.Helpers
{
    public static class ClockTimeHelper
    {
        /// <summary>
        /// Any of these splits hours from minutes, so "9.30" and "9,30" parse like "9:30".
        /// </summary>
        private static readonly char[] TimeSeparators = { ':', '.', ',' };

        /// <summary>
        /// Interprets a time of day: "12" -> 12:00, "930" -> 9:30, "9:30" -> 9:30.
        /// The date is never included and remains irrelevant.
        /// </summary>
        public static bool TryParseClockTime(string? raw, out TimeSpan timeOfDay)
        {
            timeOfDay = default;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string s = raw.Trim();
            // "930 Uhr" becomes "930", and the ignore-case check also drops "UHR".
            if (s.EndsWith("uhr", StringComparison.OrdinalIgnoreCase))
                s = s[..^3].Trim();

            if (string.IsNullOrEmpty(s))
                return false;

            if (s.IndexOfAny(TimeSeparators) >= 0)
            {
                string[] parts = s.Split(TimeSeparators);
                // "9:30:00" passes as three parts, while "1:2:3:4" is rejected.
                if (parts.Length is < 2 or > 3)
                    return false;

                // A seconds part must be exactly zero: "9:30:00" passes, "9:30:15" fails.
                if (parts.Length == 3 &&
                    (!int.TryParse(parts[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int sec) || sec != 0))
                {
                    return false;
                }

                if (!int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int hour))
                    return false;

                string minuteDigits = parts[1].Trim();
                int minute = 0;
                // Empty minutes mean :00, so "9:" gives 9:00.
                if (!string.IsNullOrEmpty(minuteDigits))
                {
                    // More than two minute digits, as in "9:300", is rejected before the range
                    // check.
                    if (minuteDigits.Length > 2 ||
                        !int.TryParse(minuteDigits, NumberStyles.None, CultureInfo.InvariantCulture, out minute))
                    {
                        return false;
                    }
                }

                if (minute is < 0 or > 59)
                    return false;

                // 24:00 is stored as 23:59 so the value stays within the day, while "24:15" fails.
                if (hour == 24)
                {
                    if (minute != 0)
                        return false;
                    timeOfDay = new TimeSpan(23, 59, 0);
                    return true;
                }

                if (hour is >= 0 and <= 23)
                {
                    timeOfDay = new TimeSpan(hour, minute, 0);
                    return true;
                }

                return false;
            }

            int len = s.Length;
            if (len is < 1 or > 4)
                return false;

            if (!s.All(char.IsAsciiDigit))
                return false;

            if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int numeric))
                return false;

            int h, m;
            // One or two digits are whole hours: "12" gives 12:00 and "25" later fails the hour
            // range.
            if (s.Length <= 2)
            {
                h = numeric;
                m = 0;
            }
            else
            {
                // Three or four digits split at the last two: "930" gives 9 h 30 min, and "1275"
                // gives minute 75, which is rejected.
                h = numeric / 100;
                m = numeric % 100;
            }

            if (m is < 0 or > 59)
                return false;

            if (h == 24)
            {
                if (m != 0)
                    return false;
                timeOfDay = new TimeSpan(23, 59, 0);
                return true;
            }

            if (h is >= 0 and <= 23)
            {
                timeOfDay = new TimeSpan(h, m, 0);
                return true;
            }

            return false;
        }

        /// <summary>Zeit des Tages als HH:mm (24-Stunden).</summary>
        public static string Format(TimeSpan ts)
        {
            // Values outside a day are clamped, so -5 min gives "00:00" and 25 h gives "23:59".
            // Seconds are dropped.
            if (ts < TimeSpan.Zero)
                return "00:00";

            if (ts.TotalMinutes >= 24 * 60)
                return "23:59";

            return $"{ts.Hours:00}:{ts.Minutes:00}";
        }

        public static bool TryNormalize(string? raw, out string formatted, out TimeSpan timeOfDay)
        {
            if (TryParseClockTime(raw, out timeOfDay))
            {
                formatted = Format(timeOfDay);
                return true;
            }

            formatted = string.Empty;
            return false;
        }

        public static string NormalizeOrFallback(string? raw, string fallback)
        {
            if (TryNormalize(raw, out var normalized, out _))
                return normalized;
            if (TryNormalize(fallback, out var fb, out _))
                return fb;
            // Used only when both the input and the fallback fail to parse.
            return "09:00";
        }

        /// <summary>Same-day only: clamps at 23:59, does not change the date.</summary>
        public static TimeSpan AddClampedSameDay(TimeSpan start, TimeSpan duration)
        {
            // A zero or negative duration is replaced by one hour.
            if (duration <= TimeSpan.Zero)
                duration = TimeSpan.FromHours(1);

            // The start is clamped into the day and its seconds are cut.
            var cleanStart = start < TimeSpan.Zero
                ? TimeSpan.Zero
                : (start.TotalMinutes >= 24 * 60
                    ? new TimeSpan(23, 59, 0)
                    : new TimeSpan(start.Hours, start.Minutes, 0));

            var end = cleanStart.Add(duration);
            // 23:30 plus one hour reaches 24:30, so 23:59 is returned.
            if (end.TotalMinutes >= 24 * 60)
                return new TimeSpan(23, 59, 0);

            return new TimeSpan(end.Hours, end.Minutes, 0);
        }
    }
}

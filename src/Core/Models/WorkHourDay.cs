/*
 * Describes one weekday's working hours and online booking hours, each as up to two time blocks
 * stored as strings. CreateDefaultWeek builds seven default days, and GetBlocks turns the
 * working-hour strings into parsed ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PraxismanagerV2.Core.Models;

public class WorkHourDay
{
    /// <summary>
    /// 0 is Sunday through 6 Saturday, matching the names array in CreateDefaultWeek.
    /// </summary>
    public int DayOfWeek { get; set; }
    public string DayName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public string StartTime { get; set; } = "08:00";
    public string EndTime { get; set; } = "12:00";
    public bool HasSecondBlock { get; set; } = true;
    public string StartTime2 { get; set; } = "13:00";
    public string EndTime2 { get; set; } = "18:00";
    public bool OnlineActive { get; set; }
    public string OnlineStartTime { get; set; } = "08:00";
    public string OnlineEndTime { get; set; } = "12:00";
    public bool OnlineHasSecondBlock { get; set; }
    public string OnlineStartTime2 { get; set; } = "13:00";
    public string OnlineEndTime2 { get; set; } = "18:00";

    /// <summary>
    /// Days keep their Sunday-based numbers while being ordered Monday first, so index 0 of the
    /// result has DayOfWeek 1.
    /// </summary>
    public static List<WorkHourDay> CreateDefaultWeek()
    {
        string[] names = ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];
        // Woche beginnt am Montag, Sonntag am Ende; Montag bis Freitag aktiv
        return new[] { 1, 2, 3, 4, 5, 6, 0 }
            .Select(d => new WorkHourDay
            {
                DayOfWeek = d,
                DayName = names[d],
                IsActive = d >= 1 && d <= 5
            })
            .ToList();
    }

    /// <summary>
    /// Yields nothing for inactive days. Each block is yielded only if both strings parse and end
    /// is after start, so 13:00 to 13:00 or an unparsable time drops just that block. Only the
    /// working-hour fields are read, never the online ones.
    /// </summary>
    public IEnumerable<(TimeSpan, TimeSpan)> GetBlocks()
    {
        if (!IsActive) yield break;

        if (TimeSpan.TryParse(StartTime, out var start) && TimeSpan.TryParse(EndTime, out var end) && end > start)
            yield return (start, end);

        if (HasSecondBlock && TimeSpan.TryParse(StartTime2, out var start2) && TimeSpan.TryParse(EndTime2, out var end2) && end2 > start2)
            yield return (start2, end2);
    }
}

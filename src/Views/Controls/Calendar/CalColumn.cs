/*
 * Plain data holder describing one calendar grid column: its kind, date, day position, display
 * title and colour, room and owner identifiers, and a list of work time ranges.
 */
using System;
using System.Collections.Generic;

namespace PraxismanagerV2.Views.Controls.Calendar;

/// <summary>Datenklasse einer Spalte im Kalendergitter.</summary>
public sealed class CalColumn
{
    public CalColumnKind Kind { get; set; }

    public DateTime Date { get; set; }

    public int DayIndex { get; set; }

    public bool IsFirstOfDay { get; set; }

    /// <summary>
    /// Recomputed on every read by comparing only the date part against the current local day.
    /// </summary>
    public bool IsToday => Date.Date == DateTime.Today;

    public string Title { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#94A3B8";

    public string RoomId { get; set; } = string.Empty;

    public string OwnerId { get; set; } = string.Empty;

    public List<(TimeSpan Start, TimeSpan End)> WorkBlocks { get; set; } = new();
}

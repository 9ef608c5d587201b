/*
 * Holds one user's online booking settings: time windows kept as strings, buffers, selected
 * service ids, and Google calendar linkage, including a per-service calendar map.
 */
using System.Collections.Generic;

namespace PraxismanagerV2.Core.Models;

public class UserOnlineBooking
{
    public bool Enabled { get; set; }
    public int BufferMinutes { get; set; }
    public int BufferBeforeMinutes { get; set; }
    public bool PerDay { get; set; }
    public List<string> ServiceIds { get; set; } = new List<string>();
    public bool ShowPhoto { get; set; } = true;
    public bool ShowJobTitle { get; set; } = true;
    public string OnlineFrom { get; set; } = string.Empty;
    public string OnlineTo { get; set; } = string.Empty;
    public string BreakFrom { get; set; } = string.Empty;
    public string BreakTo { get; set; } = string.Empty;
    public string GoogleRefreshToken { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the literal calendar id primary.
    /// </summary>
    public string GoogleCalendarId { get; set; } = "primary";
    public string GoogleCalendarsJson { get; set; } = string.Empty;
    public Dictionary<string, string> ServiceGoogleCalendars { get; set; } = new Dictionary<string, string>();
}

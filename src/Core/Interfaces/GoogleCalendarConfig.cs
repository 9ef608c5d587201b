/*
 * Holds one Google calendar's settings as serializable properties, plus a computed IsWritable flag
 * that is kept out of the JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Interfaces;

public class GoogleCalendarConfig
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#0288D1";
    public string AccessRole { get; set; } = "owner";
    public bool IsPrimary { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsSelected { get; set; } = true;
    public bool IsVisibleInView { get; set; } = true;
    public string BlockOnline { get; set; } = "Immer";
    public string DefaultRoomId { get; set; } = string.Empty;
    public string DefaultOwnerUserId { get; set; } = string.Empty;

    /// <summary>
    /// True for the primary calendar or for owner or writer roles, compared case-insensitively. It
    /// is false whenever the Id contains #weeknum or #holiday or ends with
    /// group.v.calendar.google.com, whatever the role; for example, a primary calendar with
    /// #holiday in its Id is not writable.
    /// </summary>
    [JsonIgnore]
    public bool IsWritable =>
        (IsPrimary
         || string.Equals(AccessRole, "owner", StringComparison.OrdinalIgnoreCase)
         || string.Equals(AccessRole, "writer", StringComparison.OrdinalIgnoreCase))
        && !Id.Contains("#weeknum", StringComparison.OrdinalIgnoreCase)
        && !Id.Contains("#holiday", StringComparison.OrdinalIgnoreCase)
        && !Id.EndsWith("@group.v.calendar.google.com", StringComparison.OrdinalIgnoreCase);
}

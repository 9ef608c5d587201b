/*
 * Holds one employee calendar's settings for serialization, with BlockOnlineLabel turning the
 * BlockOnline code into display text.
 */
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models;

public class EmployeeGoogleCalendar
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
    public string BlockOnline { get; set; } = "Immer";
    public string ColorHex { get; set; } = "#0288D1";
    public string DefaultRoomId { get; set; } = string.Empty;
    public string DefaultOwnerUserId { get; set; } = string.Empty;

    /// <summary>
    /// Any value other than Nie or NurBeschäftigt, including the default Immer, shows the
    /// always-blocking label.
    /// </summary>
    [JsonIgnore]
    public string BlockOnlineLabel => BlockOnline switch
    {
        "Nie" => "Blockiert nie",
        "NurBeschäftigt" => "Nur wenn „Beschäftigt“",
        _ => "Blockiert immer"
    };
}

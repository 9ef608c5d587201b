/*
 * Maps a presence status string to a hex color and a display label. Any status other than
 * available, busy or break, including null, falls back to the offline values.
 */
namespace PraxismanagerV2.Core.Models;

public static class PresenceHelper
{
    public static string ColorFor(string status) => status switch
    {
        "available" => "#22C55E",
        "busy" => "#EF4444",
        "break" => "#F59E0B",
        _ => "#9CA3AF"
    };

    public static string LabelFor(string status) => status switch
    {
        "available" => "Verfügbar",
        "busy" => "In Behandlung",
        "break" => "Pause",
        _ => "Offline"
    };
}

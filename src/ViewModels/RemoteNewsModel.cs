/*
 * Plain data holder for one remote news message, with defaults of type "info", audience "ALL" and
 * empty strings elsewhere.
 */
namespace PraxismanagerV2.ViewModels;

/// <summary>
/// Datenmodell für eine Nachricht vom admin.*-Proxy.
/// </summary>
public class RemoteNewsModel
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = "info";
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Audience { get; set; } = "ALL";
    public string ExpiresAt { get; set; } = string.Empty;
}

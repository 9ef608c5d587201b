/*
 * Links, checks and unlinks a Zoom account through a license server by posting a form with an
 * action name and the license key and reading the JSON reply. All three public methods go through
 * CallAsync, which returns null when the reply is not JSON. Each public method catches exceptions
 * and turns them into a result value instead of throwing.
 */
using System.Net.Http;
using System.Text.Json;

namespace PraxismanagerV2.Services;

/// <summary>
/// Verbindet, prüft und trennt den Zoom-Account über den Lizenzserver.
/// </summary>
public static class ZoomServerService
{
    /// <summary>
    /// One shared client serves every call; a request running longer than 20 seconds throws, and
    /// the callers turn that into a failure result.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private const string ApiUrl = "https://desktop.lizenzserver.example/lizenz_server.php";

    /// <summary>
    /// The caller must dispose the returned document. The HTTP status is not checked, so an HTML
    /// error page gives null while a JSON error body still parses.
    /// </summary>
    private static async Task<JsonDocument?> CallAsync(string action, string licenseKey)
    {
        var form = new Dictionary<string, string>
        {
            ["action"] = action,
            ["license_key"] = licenseKey
        };
        using var resp = await Http.PostAsync(ApiUrl, new FormUrlEncodedContent(form));
        var body = await resp.Content.ReadAsStringAsync();
        try
        {
            return JsonDocument.Parse(body);
        }
        catch
        {
            // Kein JSON (z. B. HTML-Fehlerseite).
            return null;
        }
    }

    /// <summary>
    /// Liefert die URL der Zoom-Login-/Zustimmungsseite.
    /// </summary>
    public static async Task<(bool success, string message)> StartAsync(string licenseKey)
    {
        try
        {
            using var doc = await CallAsync("zoom_start", licenseKey);
            if (doc == null)
            {
                return (false, "Unerwartete Server-Antwort (licenses.php/zoom_lib.php auf dem Server aktualisieren).");
            }
            // Success must be the JSON literal true; a string "true" or a missing Url falls
            // through to the rejection message.
            if (doc.RootElement.TryGetProperty("Success", out var succ)
                && succ.ValueKind == JsonValueKind.True
                && doc.RootElement.TryGetProperty("Url", out var u))
            {
                return (true, u.GetString() ?? "");
            }
            return (false, doc.RootElement.TryGetProperty("Message", out var msg)
                ? (msg.GetString() ?? "Abgelehnt.")
                : "Abgelehnt.");
        }
        catch (Exception ex)
        {
            return (false, "Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// Prüft, ob ein Zoom-Account verbunden ist.
    /// </summary>
    public static async Task<(bool connected, string email)> StatusAsync(string licenseKey)
    {
        try
        {
            using var doc = await CallAsync("zoom_status", licenseKey);
            if (doc == null)
            {
                return (false, "");
            }
            // Connected and Email are read independently, so a reply may carry an email while
            // reporting not connected.
            return (
                doc.RootElement.TryGetProperty("Connected", out var c)
                    && c.ValueKind == JsonValueKind.True,
                doc.RootElement.TryGetProperty("Email", out var e)
                    && e.ValueKind == JsonValueKind.String
                    ? (e.GetString() ?? "")
                    : ""
            );
        }
        catch
        {
            return (false, "");
        }
    }

    /// <summary>
    /// The reply and any error are discarded, so the caller cannot tell whether the disconnect
    /// worked.
    /// </summary>
    public static async Task DisconnectAsync(string licenseKey)
    {
        try
        {
            using var _ = await CallAsync("zoom_disconnect", licenseKey);
        }
        catch { }
    }
}

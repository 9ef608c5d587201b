/*
 * Sends appointment reminders and document passwords as SMS and queries the monthly SMS quota,
 * each by posting a JSON payload with an action and the current license key to one server
 * endpoint. Each of the three async calls first checks the Ultra session flag and a license key,
 * and it returns a failure tuple with a German message instead of throwing. The static helpers
 * pick a usable phone number from patient records. Replies are read from the JSON properties
 * Success, Remaining, Limit, Used and Message, and any network or parse error becomes a failure
 * tuple.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Sendet SMS über den serverseitigen SMS-Dienst.
    /// </summary>
    public class SmsService : ISmsService
    {
        private const string ApiUrl = "https://sms.example/sms_api.php";
        /// <summary>
        /// Shared by all instances and calls; when the 20-second timeout expires, the request
        /// throws, and the calling method turns that into a failure result.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient
        {
            Timeout = System.TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Prüft grob, ob eine Telefonnummer (Telefon oder Mobil) hinterlegt ist.
        /// </summary>
        public static bool HasValidPhoneNumber(string rawPhone)
        {
            if (string.IsNullOrWhiteSpace(rawPhone)) return false;
            string n = rawPhone.Trim();
            // Contains '@' → definitely an email, not a phone number
            if (n.Contains('@')) return false;
            // Count digits in the string — need at least 6 for a valid phone number
            int digitCount = 0;
            foreach (char c in n)
                if (char.IsDigit(c)) digitCount++;
            return digitCount >= 6;
        }

        /// <summary>
        /// Normalisiert die beste verfügbare Telefonnummer für einen Patienten.
        /// Priorität: Mobiltelefon → Hauptkontakt (wenn gültig) → leer.
        /// </summary>
        public static string ResolvePatientPhone(PatientEntity primary, PatientEntity fallback = null)
        {
            if (primary != null)
            {
                if (HasValidPhoneNumber(primary.Mobiltelefon)) return primary.Mobiltelefon.Trim();
                if (HasValidPhoneNumber(primary.KontaktInfo)) return primary.KontaktInfo.Trim();
            }
            if (fallback != null)
            {
                if (HasValidPhoneNumber(fallback.Mobiltelefon)) return fallback.Mobiltelefon.Trim();
                if (HasValidPhoneNumber(fallback.KontaktInfo)) return fallback.KontaktInfo.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Sendet eine Termin-Erinnerung per SMS. Nur mit aktiver SolreTo Ultra-Lizenz.
        /// Gibt (Success, RemainingAfter, Message) zurück.
        /// </summary>
        public async Task<(bool Success, int Remaining, string Message)> SendAppointmentReminderSmsAsync(
            string mobile, string patientName, string praxisName, System.DateTime appointmentTime, string serviceName = "")
        {
            if (!AppSession.IsUltra)
                return (false, 0, "SMS-Erinnerungen sind exklusiv für SolreTo Ultra verfügbar.");

            if (!HasValidPhoneNumber(mobile))
                return (false, 0, "Keine gültige Telefon- oder Mobilnummer hinterlegt.");

            // The license key is the only credential sent, and a missing license and a blank key
            // are treated alike.
            string licenseKey = AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? string.Empty;
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, 0, "Keine aktive Ultra-Lizenz gefunden.");

            // Nachrichtentext: Praxisname + Termin + Hinweis auf Verhinderung, ohne sensible Details
            string displayPraxis = string.IsNullOrWhiteSpace(praxisName) ? "Ihrer Praxis" : praxisName.Trim();
            // The practice name is cut to its first 28 characters; for example, a 35-character
            // name loses its last 7.
            if (displayPraxis.Length > 28) displayPraxis = displayPraxis.Substring(0, 28);
            string dateStr = appointmentTime.ToString("dd.MM.yyyy");
            string timeStr = appointmentTime.ToString("HH:mm");
            string messageText = $"Terminerinnerung: {displayPraxis} – {dateStr} um {timeStr} Uhr. Bei Verhinderung bitte rechtzeitig melden.";

            // The anonymous object's property names become the JSON keys the endpoint reads, so
            // renaming them changes the request.
            var payload = new
            {
                action = "send",
                license_key = licenseKey,
                mobile = mobile.Trim(),
                message = messageText,
                sender = "SolreTo"
            };
            string jsonPayload = JsonSerializer.Serialize(payload);
            // Disposed when the method returns, after the awaited post has completed.
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            try
            {
                // The body is parsed as JSON whatever the HTTP status, and a reply that is not
                // JSON throws into the catch below.
                var response = await _httpClient.PostAsync(ApiUrl, content);
                string responseBody = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;
                // A missing Success property counts as failure and a missing Remaining gives 0; a
                // value of the wrong JSON type throws and is reported as a connection error.
                bool success = root.TryGetProperty("Success", out var s) && s.GetBoolean();
                int remaining = root.TryGetProperty("Remaining", out var r) ? r.GetInt32() : 0;
                string msg = root.TryGetProperty("Message", out var m) ? m.GetString() ?? "" : "";
                return (success, remaining, msg);
            }
            catch (System.Exception ex)
            {
                // No exception leaves the method; the prefix tells the user the failure came from
                // reaching the service.
                return (false, 0, "Verbindungsfehler zum SMS-Dienst: " + ex.Message);
            }
        }

        /// <summary>
        /// Sendet das Dokumenten-Passwort per SMS. Verwendet denselben serverseitigen Versand-Endpunkt wie die Termin-Erinnerungen.
        /// </summary>
        public async Task<(bool Success, int Remaining, string Message)> SendPasswordSmsAsync(
            string mobile, string patientName, string praxisName, string password)
        {
            if (!AppSession.IsUltra)
                return (false, 0, "SMS-Versand ist exklusiv für SolreTo Ultra verfügbar.");

            if (!HasValidPhoneNumber(mobile))
                return (false, 0, "Keine gültige Telefon- oder Mobilnummer hinterlegt.");

            // A blank password is rejected before the license lookup, so no request is made.
            if (string.IsNullOrWhiteSpace(password))
                return (false, 0, "Kein Passwort angegeben.");

            string licenseKey = AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? string.Empty;
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, 0, "Keine aktive Ultra-Lizenz gefunden.");

            // Nachrichtentext: Dokumenten-Passwort mit Praxisname
            string displayPraxis = string.IsNullOrWhiteSpace(praxisName) ? "Ihrer Praxis" : praxisName.Trim();
            if (displayPraxis.Length > 28) displayPraxis = displayPraxis.Substring(0, 28);

            // The password goes into the message text in plain form, trimmed of surrounding
            // spaces.
            string messageText = "Ihr Dokumenten-Passwort für Ihre Unterlagen von " + displayPraxis + ": " + password.Trim();

            var payload = new
            {
                action = "send",
                license_key = licenseKey,
                mobile = mobile.Trim(),
                message = messageText,
                sender = "SolreTo"
            };

            // Same request and reply handling as the reminder send, so both report results through
            // the same tuple shape.
            string jsonPayload = JsonSerializer.Serialize(payload);
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            try
            {
                var response = await _httpClient.PostAsync(ApiUrl, content);
                string responseBody = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;
                bool success = root.TryGetProperty("Success", out var s) && s.GetBoolean();
                int remaining = root.TryGetProperty("Remaining", out var r) ? r.GetInt32() : 0;
                string msg = root.TryGetProperty("Message", out var m) ? m.GetString() ?? "" : "";
                return (success, remaining, msg);
            }
            catch (System.Exception ex)
            {
                return (false, 0, "Verbindungsfehler zum SMS-Dienst: " + ex.Message);
            }
        }

        /// <summary>
        /// Fragt bei einer SolreTo Ultra-Lizenz das monatliche SMS-Kontingent vom Server ab.
        /// </summary>
        public async Task<(bool Success, int Limit, int Used, int Remaining, string Message)> GetSmsQuotaAsync()
        {
            if (!AppSession.IsUltra)
                return (false, 0, 0, 0, "Nur in Ultra verfügbar.");

            string licenseKey = AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? string.Empty;
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, 0, 0, 0, "Keine Lizenz gefunden.");

            // Only the action differs from a send, and no phone number or text is included.
            var payload = new { action = "quota", license_key = licenseKey };
            string jsonPayload = JsonSerializer.Serialize(payload);
            using var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

            try
            {
                var response = await _httpClient.PostAsync(ApiUrl, content);
                string responseBody = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;
                bool success = root.TryGetProperty("Success", out var s) && s.GetBoolean();
                // Unlike Remaining, a missing Limit defaults to 100 instead of 0.
                int limit = root.TryGetProperty("Limit", out var l) ? l.GetInt32() : 100;
                int used = root.TryGetProperty("Used", out var u) ? u.GetInt32() : 0;
                int remaining = root.TryGetProperty("Remaining", out var r) ? r.GetInt32() : 0;
                string msg = root.TryGetProperty("Message", out var m) ? m.GetString() ?? "" : "";
                return (success, limit, used, remaining, msg);
            }
            catch (System.Exception ex)
            {
                // On any error the tuple reports Success false with a default quota of 100,
                // nothing used and 100 remaining, plus the raw exception message.
                return (false, 100, 0, 100, ex.Message);
            }
        }
    }
}

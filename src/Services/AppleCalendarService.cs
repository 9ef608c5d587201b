/*
 * Fetches iCalendar data from up to two feed URLs in the practice settings and turns their events
 * into anonymous AppointmentEntity entries marked as private. Both feeds are requested one after
 * the other and their text is joined. Any downloaded text overwrites a cache file under the user's
 * application data folder, and that file is read back only when the download block throws. Events
 * that ended more than 14 days ago are left out.
 */
using System.Net.Http;
using Ical.Net;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public class AppleCalendarService : IAppleCalendarService
    {
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// One client is shared by all instances and built once in the static constructor. It
        /// follows redirects, decompresses gzip and deflate, and gives up after 15 seconds; a
        /// timeout surfaces as an exception, so it leads to the cache fallback.
        /// </summary>
        private static readonly HttpClient _httpClient;

        static AppleCalendarService()
        {
            var handler = new HttpClientHandler()
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        public AppleCalendarService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public async Task<List<AppointmentEntity>> FetchAppleEventsAsync()
        {
            var result = new List<AppointmentEntity>();

            // Sicherheitsprüfung für die Privatsphäre (Nur Lizenzbasiert Master)
            if (AppSession.IsUltra && AppSession.CurrentUser != null && !AppSession.CurrentUser.IsMaster)
            {
                // Non-master users of an Ultra licence get no calendar events. Without a logged-in
                // user, or outside Ultra, the fetch goes ahead.
                return result;
            }

            string icsData = string.Empty;
            string appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string cachePath = System.IO.Path.Combine(appData, "apple_calendar_cache.ics");

            var praxisSettings = await _settingsService.GetPraxisSettingsAsync();
            string url = praxisSettings.AppleCalendarUrl?.Trim() ?? "";
            string googleUrl = praxisSettings.GoogleCalendarUrl?.Trim() ?? "";

            // One URL is enough to fetch. Only when both are blank does the method return without
            // consulting the cache.
            if (string.IsNullOrWhiteSpace(url) && string.IsNullOrWhiteSpace(googleUrl))
            {
                return result; // Keine URLs hinterlegt
            }

            // Set to 1 only by an exception in the download block, such as a network error, a
            // timeout or a failed cache write. A feed that answers with an error status does not
            // throw, so its part stays empty and the cache is not read.
            int fetchStatus = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    url = url.Replace("webcal://", "https://");
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Add("User-Agent", "SolreTo-App");
                    var response = await _httpClient.SendAsync(req);
                    if (response.IsSuccessStatusCode)
                    {
                        // The trailing newline keeps the second feed's text from running into the
                        // first when both are appended.
                        icsData += await response.Content.ReadAsStringAsync() + "\n";
                    }
                }

                if (!string.IsNullOrWhiteSpace(googleUrl))
                {
                    googleUrl = googleUrl.Replace("webcal://", "https://");
                    var req = new HttpRequestMessage(HttpMethod.Get, googleUrl);
                    req.Headers.Add("User-Agent", "SolreTo-App");
                    var response = await _httpClient.SendAsync(req);
                    if (response.IsSuccessStatusCode)
                    {
                        icsData += await response.Content.ReadAsStringAsync() + "\n";
                    }
                }

                // Bei erfolgreichem Download speichern (Fallback für Offline-Betrieb)
                if (!string.IsNullOrWhiteSpace(icsData))
                {
                    // The cache holds only what this run downloaded, so if one feed answered and
                    // the other did not, the other feed's events are gone from the cache as well.
                    await System.IO.File.WriteAllTextAsync(cachePath, icsData);
                }
            }
            catch
            {
                // Bricht der Abruf ab (kein Netzwerk), versuchen wir die letzte gespeicherte Synchro-Sicherung zu laden
                fetchStatus = 1;
            }

            // If the second request throws after the first succeeded, the cached text replaces
            // that partial download. If reading the cache fails, the partial download stays.
            if (fetchStatus == 1 && System.IO.File.Exists(cachePath))
            {
                try
                {
                    icsData = await System.IO.File.ReadAllTextAsync(cachePath);
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(icsData))
            {
                return result; // Keine Netzwerkzugriff und kein Cache vorhanden
            }

            try
            {
                // A parse failure or any exception inside the loop is discarded, and events added
                // before it stay in the returned list.
                var calendar = Calendar.Load(icsData);
                if (calendar != null)
                {
                    foreach (var ev in calendar.Events)
                    {
                        if (ev.Start == null) continue;

                        // Datum und Uhrzeit in lokale Systemzeit umrechnen
                        DateTime startLocal = ev.Start.HasTime ? ev.Start.AsUtc.ToLocalTime() : ev.Start.Value;
                        DateTime endLocal = ev.End != null 
                            ? (ev.End.HasTime ? ev.End.AsUtc.ToLocalTime() : ev.End.Value) 
                            : startLocal.AddHours(1);

                        // Alte Apple-Termine ausfiltern (Älter als 14 Tage)
                        if (endLocal < DateTime.Now.AddDays(-14)) continue;

                        // Example of the cutoff above: an event that ended 15 days ago is skipped,
                        // and one that ended 13 days ago is kept. A blank summary falls back to a
                        // fixed title.
                        result.Add(new AppointmentEntity
                        {
                            PatientId = "PRIVATE", // Markiert Termin anonym als Blocker
                            Titel = string.IsNullOrWhiteSpace(ev.Summary) ? "Privater Termin" : ev.Summary,
                            StartTime = startLocal,
                            EndTime = endLocal,
                            Notizen = ev.Description ?? string.Empty,
                        });
                    }
                }
            }
            catch { }

            return result;
        }
    }
}

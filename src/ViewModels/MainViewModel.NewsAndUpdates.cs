/*
 * Keeps the main window's cloud status, remote news banner, update banner and global search state
 * in sync with outside sources. PingCloudAsync reads the license and cloud settings and tests the
 * PostgreSQL connection. It then turns new online-portal events into notifications and refreshes
 * the appointment view and affected companions, and tracks how many online bookings are still
 * unassigned. CheckForRemoteNewsAsync filters a JSON news item by expiry, license audience and
 * dismissal before showing it. The update commands share the version and manifest stored by
 * ShowUpdateNotification.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Any exception not caught by an inner block, including a failed settings load, connection
        /// or ping, ends in the outer catch and shows the disconnected status.
        /// </summary>
        private async Task PingCloudAsync()
        {
            try
            {
                var settings = await _settingsService.LoadSettingsAsync();
                // The tier is compared case-sensitively, so only the exact value "ULTRA" enables
                // the companion sync and the cloud checks below.
                IsUltra = settings.Praxis.LicenseTier == "ULTRA";

                // Sandbox-Modus: keine Cloud-Verbindung — Testdaten sind lokal
                if (_db.IsSandboxMode)
                {
                    IsCloudConnected = false;
                    CloudStatusText = "Sandbox (lokal, Testdaten)";
                    CloudStatusColor = "#F59E0B";
                    return;
                }

                // Proaktive Begleiter-Pending-Uploads auch außerhalb des Terminbuch-Dashboards.
                // Nur einmal pro 45s, um Cloud-/API-Last überschaubar zu halten.
                if (IsUltra && AppSession.Permissions.ViewPatients)
                {
                    // Throttles the companion sync by UTC time: with the last poll at 10:00:00, a
                    // ping at 10:00:30 (30 s) skips it and one at 10:00:50 (50 s) runs it and
                    // moves the mark.
                    var now = DateTime.UtcNow;
                    if ((now - _lastBegleiterPollTimestamp).TotalSeconds >= 45)
                    {
                        _lastBegleiterPollTimestamp = now;
                        // Started without awaiting, so the ping does not wait for the sync and its
                        // errors never reach this method; it runs before the cloud-database check,
                        // so it also runs when the cloud database is off.
                        _ = PraxismanagerV2.Services.CompanionRemoteService.SyncAllCompanionSessionsAsync(_db);
                    }
                }

                if (!IsUltra || !settings.Praxis.UseCloudDatabase)
                {
                    IsCloudConnected = false;
                    CloudStatusText = "Lokal (Offline)";
                    CloudStatusColor = "#9E9E9E";
                    return;
                }

                // With an empty connection string nothing below runs, and the status properties
                // keep whatever values they had.
                if (!string.IsNullOrWhiteSpace(settings.Praxis.CloudConnectionString))
                {
                    using var conn = new Npgsql.NpgsqlConnection(PraxismanagerV2.Helpers.CloudConnectionHelper.Harden(settings.Praxis.CloudConnectionString));
                    await conn.OpenAsync();
                    
                    // Simple ping query
                    using var cmd = new Npgsql.NpgsqlCommand("SELECT 1", conn);
                    // If the connection or this query fails, the exception skips all event
                    // handling and the outer catch marks the cloud as disconnected.
                    await cmd.ExecuteScalarAsync();
                    
                    // --- CLOUD PORTAL EVENTS CHECK ---
                    var hasPortalScheduleChange = false;
                    var changedAppointmentIds = new System.Collections.Generic.List<string>();
                    try
                    {
                        using var portalCmd = new Npgsql.NpgsqlCommand(
                            @"SELECT ""Id"", ""RecordId"", ""Action"", ""SerializedData"", ""CreatedAt""
                              FROM ""PortalEvents""
                              WHERE ""Action"" IN ('ONLINE_CANCEL', 'ONLINE_RESCHEDULE', 'ONLINE_BOOKING', 'ONLINE_COURSE_BOOKING', 'ONLINE_COURSE_CANCEL', 'ONLINE_COURSE_WITHDRAWAL')
                                AND ""CreatedAt"" >= @minDate
                              ORDER BY ""CreatedAt"" ASC", conn);
                        // The filter is inclusive (>=), so events stamped exactly at the last
                        // watermark are read again; deduplication rests on the notified-id set and
                        // NotificationStateStore, not on the timestamp.
                        portalCmd.Parameters.AddWithValue("minDate", _lastPortalEventTimestamp);
                        
                        using var portalReader = await portalCmd.ExecuteReaderAsync();
                        while (await portalReader.ReadAsync())
                        {
                            var logId = portalReader.GetString(0);
                            var recordId = portalReader.IsDBNull(1) ? "" : portalReader.GetString(1);
                            var action = portalReader.IsDBNull(2) ? "" : portalReader.GetString(2);
                            var serializedData = portalReader.IsDBNull(3) ? "" : portalReader.GetString(3);
                            var createdAt = portalReader.GetDateTime(4);
                            
                            if (createdAt > _lastPortalEventTimestamp)
                            {
                                // The watermark only moves forward, to the newest CreatedAt seen,
                                // and lives in a field, so it persists across pings.
                                _lastPortalEventTimestamp = createdAt;
                            }
                            
                            // Whether the event was still unknown is taken before dispatching, so
                            // only events new at this point count as schedule changes and feed the
                            // refresh list.
                            var hadNotification = !_notifiedAuditLogIds.Contains(logId) && !NotificationStateStore.IsSeen(logId);
                            DispatchOnlinePortalNotification(logId, recordId, action, serializedData, createdAt);
                            
                            if (hadNotification)
                            {
                                hasPortalScheduleChange = true;
                                if (!string.IsNullOrWhiteSpace(recordId)) changedAppointmentIds.Add(recordId);
                            }
                        }
                    }
                    catch { /* Ignore if table doesn't exist yet */ }

                    // Auch den dauerhaften AuditLog-Cache auf dem Server abfragen.
                    try
                    {
                        using var portalCmd = new Npgsql.NpgsqlCommand(
                            @"SELECT ""Id"", ""RecordId"", ""Action"", ""SerializedData"", ""CreatedAt"" 
                              FROM ""AuditLogs"" 
                              WHERE ""Action"" IN ('ONLINE_CANCEL', 'ONLINE_RESCHEDULE', 'ONLINE_BOOKING') 
                                AND ""CreatedAt"" >= @minDate 
                              ORDER BY ""CreatedAt"" ASC", conn);
                        // Uses its own watermark, separate from the portal-event one, and watches
                        // only the three appointment actions, not the course actions.
                        portalCmd.Parameters.AddWithValue("minDate", _lastAuditCheckTimestamp);
                        
                        using var portalReader = await portalCmd.ExecuteReaderAsync();
                        while (await portalReader.ReadAsync())
                        {
                            var logId = portalReader.GetString(0);
                            var recordId = portalReader.IsDBNull(1) ? "" : portalReader.GetString(1);
                            var action = portalReader.IsDBNull(2) ? "" : portalReader.GetString(2);
                            var serializedData = portalReader.IsDBNull(3) ? "" : portalReader.GetString(3);
                            var createdAt = portalReader.GetDateTime(4);
                            
                            if (createdAt > _lastAuditCheckTimestamp)
                            {
                                _lastAuditCheckTimestamp = createdAt;
                            }
                            
                            var hadNotification = !_notifiedAuditLogIds.Contains(logId) && !NotificationStateStore.IsSeen(logId);
                            DispatchOnlinePortalNotification(logId, recordId, action, serializedData, createdAt);
                            
                            if (hadNotification)
                            {
                                hasPortalScheduleChange = true;
                                if (!string.IsNullOrWhiteSpace(recordId)) changedAppointmentIds.Add(recordId);
                            }
                        }
                    }
                    catch { /* Ignore if table doesn't exist yet */ }

                    // SOFORTIGES AUTO-REFRESH TRIGGER: Wenn ein relevantes Ereignis detektiert wurde,
                    // muss die Terminansicht sofort auf Änderungen geprüft werden
                    if (hasPortalScheduleChange)
                    {
                        // The service lookup returns null when no container or registration
                        // exists, and the refresh is then skipped.
                        var apptVm = App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.AppointmentsViewModel>();
                        
                        if (apptVm != null)
                        {
                            // Queued on the UI dispatcher without awaiting, so the ping continues
                            // at once; reload errors are swallowed inside the callback.
                            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () =>
                            {
                                try
                                {
                                    await apptVm.ReloadOnlinePortalChangesAsync();
                                }
                                catch { }
                            });
                        }

                        // Gezielt den Begleiter (Companion-API) der betroffenen Patienten aktualisieren
                        if (changedAppointmentIds.Count > 0)
                        {
                            // Case-insensitive, so one patient found via both the appointment and
                            // the participant table is refreshed once.
                            var patIdsToRefresh = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            try
                            {
                                // Record ids are treated as appointment ids and deduplicated
                                // case-insensitively first, e.g. ["A1", "a1", "B2"] becomes ["A1",
                                // "B2"] before both queries.
                                var idArr = changedAppointmentIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                                using (var pCmd = new Npgsql.NpgsqlCommand(
                                    "SELECT DISTINCT COALESCE(\"PatientId\", '') FROM \"Appointments\" WHERE \"Id\" = ANY(@ids) AND COALESCE(\"PatientId\", '') <> '' AND \"PatientId\" <> 'PORTAL'", conn))
                                {
                                    pCmd.Parameters.AddWithValue("ids", idArr);
                                    using (var pr = await pCmd.ExecuteReaderAsync())
                                    {
                                        while (await pr.ReadAsync())
                                        {
                                            // Both queries skip empty ids and the 'PORTAL'
                                            // placeholder used for unassigned online bookings.
                                            var p = pr.IsDBNull(0) ? "" : pr.GetString(0).Trim();
                                            if (!string.IsNullOrEmpty(p)) patIdsToRefresh.Add(p);
                                        }
                                    }
                                }
                                using (var pCmd2 = new Npgsql.NpgsqlCommand(
                                    "SELECT DISTINCT COALESCE(\"PatientId\", '') FROM \"AppointmentParticipants\" WHERE \"AppointmentId\" = ANY(@ids) AND COALESCE(\"PatientId\", '') <> '' AND \"PatientId\" <> 'PORTAL'", conn))
                                {
                                    pCmd2.Parameters.AddWithValue("ids", idArr);
                                    using (var pr2 = await pCmd2.ExecuteReaderAsync())
                                    {
                                        while (await pr2.ReadAsync())
                                        {
                                            var p = pr2.IsDBNull(0) ? "" : pr2.GetString(0).Trim();
                                            if (!string.IsNullOrEmpty(p)) patIdsToRefresh.Add(p);
                                        }
                                    }
                                }
                            }
                            catch { /* SQL-Fehler bei Lookup ignorieren */ }

                            foreach (var pId in patIdsToRefresh)
                            {
                                // Each refresh is fire-and-forget, one call per patient.
                                _ = PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_db, pId);
                            }
                        }
                    }
                    
                    // Check for unassigned online appointments
                    using var countCmd = new Npgsql.NpgsqlCommand(@"SELECT COUNT(*) FROM ""Appointments"" WHERE ""PatientId"" = 'PORTAL' AND ""Titel"" LIKE '%] Online:%'", conn);
                    // Counts online bookings still tied to the 'PORTAL' placeholder patient,
                    // recognised by the "] Online:" marker in the title.
                    var result = await countCmd.ExecuteScalarAsync();
                    if (result != null)
                    {
                        var currentCount = Convert.ToInt32(result);
                        // A value of -1 means no baseline yet: the first count only sets it and
                        // raises no notification.
                        if (_lastOnlineUnassignedCount == -1)
                        {
                            _lastOnlineUnassignedCount = currentCount;
                        }
                        else if (currentCount > _lastOnlineUnassignedCount && AppSession.Permissions.ManageOnlineBookings)
                        {
                            // With a baseline of 3 and a current count of 5, newCount is 2 and the
                            // message reads "2 neue Buchungsanfrage(n) eingegangen!".
                            var newCount = currentCount - _lastOnlineUnassignedCount;
                            // The generic count notice is added only while no per-event
                            // notification id has been recorded; the baseline still moves to the
                            // new count either way.
                            if (_notifiedAuditLogIds.Count == 0)
                            {
                                // Invoke runs synchronously on the UI thread, so the notification
                                // list and unread counters change there before the ping continues.
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var item = new NotificationItem
                                    {
                                        Title = "Neue Online-Buchung",
                                        Message = $"{newCount} neue Buchungsanfrage(n) eingegangen!",
                                        Type = "booking",
                                        TargetType = NotificationTarget.Appointments,
                                        Timestamp = DateTime.Now
                                    };
                                    Notifications.Insert(0, item);
                                    HasUnreadNotifications = true;
                                    UnreadNotificationCount++;
                                });
                            }
                            _lastOnlineUnassignedCount = currentCount;
                        }
                        else if (currentCount < _lastOnlineUnassignedCount)
                        {
                            // A drop lowers the baseline, so later increases are measured from the
                            // smaller count; an increase without the ManageOnlineBookings
                            // permission leaves the baseline unchanged.
                            _lastOnlineUnassignedCount = currentCount;
                        }
                    }
                    // The online status is set only after all checks above ran on the open
                    // connection.
                    IsCloudConnected = true;
                    CloudStatusText = "Cloud (Online)";
                    CloudStatusColor = "#4CAF50"; // Green

                    // Update Storage Quota immediately on startup / ping
                    await UpdateCloudStorageAsync();
                    // An exception from either quota update also reaches the outer catch and turns
                    // the just-set online status back to disconnected.
                    await UpdateSmsQuotaAsync();
                }
            }
            catch
            {
                IsCloudConnected = false;
                CloudStatusText = "Getrennt";
                CloudStatusColor = "#F44336"; // Red
            }
        }

        /// <summary>
        /// Any failure, including a network error, a timeout or invalid JSON, hides the banner
        /// through the catch.
        /// </summary>
        private async Task CheckForRemoteNewsAsync()
        {
            try
            {
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                // The tick-based query value makes each request URL unique, so an HTTP cache
                // cannot return a stale copy.
                var url = $"https://desktop.updates.example/app/news.json?t={DateTime.Now.Ticks}";
                var response = await client.GetAsync(url);
                
                if (!response.IsSuccessStatusCode)
                {
                    IsRemoteBannerVisible = false;
                    return;
                }

                var json = await response.Content.ReadAsStringAsync();
                // Bodies shorter than 10 characters are treated as no news.
                if (string.IsNullOrWhiteSpace(json) || json.Length < 10)
                {
                    IsRemoteBannerVisible = false;
                    return;
                }

                var options = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                
                var news = System.Text.Json.JsonSerializer.Deserialize<RemoteNewsModel>(json, options);

                // A missing object or blank Id returns without touching the banner, so its current
                // visibility stays.
                if (news != null && !string.IsNullOrWhiteSpace(news.Id))
                {
                    var settings = await _settingsService.LoadSettingsAsync();

                    // A timestamp without an offset is read as UTC; an unparseable ExpiresAt is
                    // ignored and the news counts as not expired.
                    if (!string.IsNullOrWhiteSpace(news.ExpiresAt) &&
                        DateTimeOffset.TryParse(news.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var expiresAt) &&
                        expiresAt <= DateTimeOffset.UtcNow)
                    {
                        IsRemoteBannerVisible = false;
                        return;
                    }

                    // A blank audience or "ALL" targets every tier; any other value is a comma
                    // list of tiers.
                    if (!string.IsNullOrWhiteSpace(news.Audience) &&
                        !news.Audience.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing tier counts as FREE, and "BASE" is treated as "BASIC" on both
                        // sides: audience "base, PRO" with tier "Base" gives allowed {BASIC, PRO}
                        // and tier BASIC, so the news is shown.
                        var tier = (settings.Praxis.LicenseTier ?? "FREE").Trim().ToUpperInvariant();
                        if (tier == "BASE") tier = "BASIC";
                        if (string.IsNullOrEmpty(tier)) tier = "FREE";

                        var allowed = news.Audience.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                            .Select(a => a.ToUpperInvariant() == "BASE" ? "BASIC" : a.ToUpperInvariant())
                            .ToHashSet();

                        if (!allowed.Contains(tier))
                        {
                            IsRemoteBannerVisible = false;
                            return;
                        }
                    }

                    // Ordinal comparison: only the exact dismissed id stays hidden, and any new id
                    // shows the banner again.
                    if (settings.Praxis.DismissedNewsId != news.Id)
                    {
                        // Kept so DismissRemoteBannerAsync knows which id to persist.
                        _currentNewsId = news.Id;
                        RemoteBannerTitle = news.Title;
                        RemoteBannerMessage = news.Message;
                        
                        // Set Colors and Icons
                        switch (news.Type.ToLower())
                        {
                            case "warning":
                                RemoteBannerColor = "#D97706";
                                RemoteBannerIcon = SymbolRegular.ErrorCircle24;
                                break;
                            case "error":
                                RemoteBannerColor = "#C62828";
                                RemoteBannerIcon = SymbolRegular.DismissCircle24;
                                break;
                            case "success":
                                RemoteBannerColor = "#2E7D32";
                                RemoteBannerIcon = SymbolRegular.CheckmarkCircle24;
                                break;
                            default:
                                RemoteBannerColor = "#0277BD";
                                RemoteBannerIcon = SymbolRegular.Info24;
                                break;
                        }
                        
                        IsRemoteBannerVisible = true;
                    }
                    else
                    {
                        IsRemoteBannerVisible = false;
                    }
                }
            }
            catch (Exception)
            {
                IsRemoteBannerVisible = false;
            }
        }

        /// <summary>
        /// Hides the banner at once and persists the current news id, so later checks skip that id;
        /// with no id recorded, only the hiding happens.
        /// </summary>
        [RelayCommand]
        private async Task DismissRemoteBannerAsync()
        {
            IsRemoteBannerVisible = false;
            if (!string.IsNullOrWhiteSpace(_currentNewsId))
            {
                var settings = await _settingsService.LoadSettingsAsync();
                settings.Praxis.DismissedNewsId = _currentNewsId;
                await _settingsService.SaveSettingsAsync(settings);
            }
        }

        /// <summary>
        /// Stores the version and manifest text that PerformUpdate, IgnoreUpdateAsync and
        /// ShowUpdateNewsAsync use later, then shows the update banner.
        /// </summary>
        public void ShowUpdateNotification(string version, string manifestContent)
        {
            _pendingUpdateVersion = version;
            _pendingManifestContent = manifestContent;
            UpdateBannerMessage = $"Eine neue SolreTo Version ({version}) steht zur Verfügung.";
            IsUpdateBannerVisible = true;
        }

        /// <summary>
        /// Hides the banner first, so it stays hidden even when starting the update fails and only
        /// the error snackbar appears.
        /// </summary>
        [RelayCommand]
        private void PerformUpdate()
        {
            IsUpdateBannerVisible = false;
            try
            {
                // Write the manifest to a temp file and open dfshim
                var tempManifestPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SolreTo_Update.application");
                // Uses a fixed file name in the temp folder, so each attempt overwrites the
                // previous manifest.
                System.IO.File.WriteAllText(tempManifestPath, _pendingManifestContent, System.Text.Encoding.UTF8);

                // Start dfshim with the manifest
                var psi = new System.Diagnostics.ProcessStartInfo("rundll32.exe", $"dfshim.dll,ShOpenVerbApplication {tempManifestPath}");
                // The app shuts down only after the process start returns; if writing or starting
                // throws, the app stays open.
                System.Diagnostics.Process.Start(psi);

                // Close the app immediately so it can be updated
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                _snackbarService.Show("Fehler", $"Update konnte nicht gestartet werden: {ex.Message}", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.DismissCircle24), TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Persists the pending version as ignored, then lets the App instance resume its periodic
        /// update check.
        /// </summary>
        [RelayCommand]
        private async Task IgnoreUpdateAsync()
        {
            IsUpdateBannerVisible = false;
            
            var settings = await _settingsService.LoadSettingsAsync();
            settings.Praxis.IgnoredUpdateVersion = _pendingUpdateVersion;
            await _settingsService.SaveSettingsAsync(settings);

            // Resume 3h timer
            if (System.Windows.Application.Current is App app)
            {
                app.ResumeUpdateTimer();
            }
        }

        [RelayCommand]
        private async Task ShowUpdateNewsAsync()
        {
            // The placeholder is always replaced: either by the downloaded text or by the error
            // message in the catch.
            string newsText = "Lade Neuerungen...";
            try
            {
                using var client = new System.Net.Http.HttpClient();
                newsText = await client.GetStringAsync("https://desktop.updates.example/app/neues.txt");
            }
            catch (Exception)
            {
                newsText = "Die Neuerungen konnten leider nicht geladen werden. Bitte prüfe deine Internetverbindung.";
            }

            // Falls back to "Unbekannt" when no update version was stored; ShowDialog blocks until
            // the window closes.
            var w = new PraxismanagerV2.Views.Windows.UpdateNewsWindow(_pendingUpdateVersion ?? "Unbekannt", newsText);
            w.ShowDialog();
        }

        [RelayCommand]
        private async Task TriggerDeferredUpdateAsync()
        {
            var result = PraxismanagerV2.Views.Windows.AppDialog.Show("Update jetzt machen?", "Update installieren", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // Any answer other than Yes cancels without touching the update service.
            if (result != System.Windows.MessageBoxResult.Yes) return;
            
            var updateService = App.Services?.GetService<PraxismanagerV2.Core.Interfaces.IUpdateService>();
            // If no update service is registered, the confirmed request does nothing.
            if (updateService != null)
            {
                await updateService.InstallPendingUpdateAsync();
            }
        }

        /// <summary>
        /// Resets the query text and clears old results each time the search opens.
        /// </summary>
        [RelayCommand]
        private void OpenGlobalSearch()
        {
            IsGlobalSearchVisible = true;
            GlobalSearchText = string.Empty;
            GlobalSearchResults.Clear();
        }

        /// <summary>
        /// Clears only the text; the result list stays filled until the next OpenGlobalSearch.
        /// </summary>
        [RelayCommand]
        public void CloseGlobalSearch()
        {
            IsGlobalSearchVisible = false;
            GlobalSearchText = string.Empty;
        }
    }
}

/*
 * Declares the app's Google Calendar access: sign-in, reading events in an optional time window,
 * creating, changing and deleting events by id. It also covers per-calendar configuration and the
 * choice of the calendar that new entries are written to.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;

namespace PraxismanagerV2.Core.Interfaces
{
    public interface IGoogleCalendarService
    {
        Task<bool> AuthenticateAsync();
        Task<List<Event>> GetUpcomingEventsAsync(DateTime? from = null, DateTime? to = null);
        /// <summary>
        /// Only start and end are required; the summary defaults to a fixed blocked-appointment
        /// title, and the description defaults to empty. The target calendar may be null.
        /// </summary>
        Task<string> CreateBlockedEventAsync(DateTime start, DateTime end, string summary = "Praxis-Termin (Blockiert)", string description = "", string targetCalendarId = null);
        Task UpdateEventAsync(string eventId, DateTime start, DateTime end, string summary, string description, string targetCalendarId = null);
        Task DeleteEventAsync(string eventId);
        
        // NEU: Helfer für die UI
        bool IsEventFromPrivateCalendar(string eventId);
        string GetEventCalendarId(string eventId);
        /// <summary>
        /// A read-only flag that callers can check after fetching events.
        /// </summary>
        bool LastFetchSucceeded { get; }
        bool WasCalendarFetched(string calendarId);
        List<GoogleCalendarConfig> GetCalendarConfigs();
        void SaveCalendarConfigs(List<GoogleCalendarConfig> configs);
        GoogleCalendarConfig GetCalendarConfig(string calendarId);
        
        /// <summary>
        /// This is the asynchronous counterpart of GetCalendarConfigs.
        /// </summary>
        Task<List<GoogleCalendarConfig>> RefreshAndGetCalendarConfigsAsync();
        
        string GetWriteCalendar();
        void SaveWriteCalendar(string calendarId);
    }
}

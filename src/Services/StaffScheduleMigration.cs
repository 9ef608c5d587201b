/*
 * Converts the old global online-booking setup into per-service staff schedules once, and records
 * in the settings that it has run. RunIfNeededAsync loads the settings and users from the app's
 * service provider. For each service, it builds entries from the users who are shown in the
 * calendar, enabled for online booking and assigned that service. It then sets the flag and saves.
 * DaysFor turns a user's active work hours into day windows as hh:mm strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public static class StaffScheduleMigration
{
    // Ueberfuehrt die alte globale Bearbeiter-Terminierung in bearbeiter-
    // spezifische Leistungsplaene.
    // Einmalig, geschuetzt durch StaffScheduleMigrated.
    public static async Task RunIfNeededAsync()
    {
        var settingsService = App.Services.GetRequiredService<ISettingsService>();
        var db = App.Services.GetRequiredService<IDatabaseService>();

        var settings = await settingsService.LoadSettingsAsync();
        var ob = settings?.Praxis?.OnlineBooking;
        // Returns without saving when there are no online-booking settings, so the flag stays
        // unset in that case.
        if (ob == null || ob.StaffScheduleMigrated) return;

        var bookable = (await db.GetAllUsersAsync()).Where(u => u.IsShownInCalendar).ToList();

        // Mitarbeiter-Planung lief nur bei 2+ Bearbeitern mit mindestens einem Online-Bearbeiter
        if (bookable.Count >= 2 && bookable.Any(u => u.GetOnlineBooking().Enabled))
        {
            // Every service is switched to staff schedules, and its list is replaced, which drops
            // any earlier entries.
            foreach (var svc in ob.Services)
            {
                svc.UseStaffSchedule = true;
                svc.StaffSchedules = new List<ServiceStaffEntry>();
                foreach (var u in bookable)
                {
                    var o = u.GetOnlineBooking();
                    if (!o.Enabled || o.ServiceIds == null || !o.ServiceIds.Contains(svc.Id)) continue;
                    var days = DaysFor(u, o);
                    // A user whose days all yield no valid window is left out of the service.
                    if (days.Count > 0)
                        svc.StaffSchedules.Add(new ServiceStaffEntry { UserId = u.Id, Days = days });
                }
            }
        }

        // The flag is set and saved even when the branch above was skipped.
        ob.StaffScheduleMigrated = true;
        await settingsService.SaveSettingsAsync(settings);
    }

    // Tagesplan des Bearbeiters; ohne tagesweise Online-Zeiten eingeschraenkt
    // auf den globalen Online-Zeitraum.
    static List<ServiceStaffDay> DaysFor(UserEntity u, UserOnlineBooking o)
    {
        var result = new List<ServiceStaffDay>();
        // If OnlineFrom or OnlineTo cannot be parsed, that side is not clamped.
        bool hasFrom = TimeSpan.TryParse(o.OnlineFrom, out var from);
        bool hasTo = TimeSpan.TryParse(o.OnlineTo, out var to);

        foreach (var d in u.GetWorkHours())
        {
            if (!d.IsActive) continue;

            string startStr, endStr;
            if (o.PerDay)
            {
                if (!d.OnlineActive) continue;
                startStr = d.OnlineStartTime;
                // With a second block, the window runs from the first start to the second block's
                // end, so it covers the gap between blocks.
                endStr = d.OnlineHasSecondBlock ? d.OnlineEndTime2 : d.OnlineEndTime;
            }
            else
            {
                startStr = d.StartTime;
                endStr = d.HasSecondBlock ? d.EndTime2 : d.EndTime;
            }

            if (!TimeSpan.TryParse(startStr, out var start) || !TimeSpan.TryParse(endStr, out var end)) continue;

            // Per-day online times are used as they are, but work hours are clamped. For example,
            // 07:30-18:00 with an online range of 08:00-17:00 becomes 08:00-17:00.
            if (!o.PerDay)
            {
                if (hasFrom && start < from) start = from;
                if (hasTo && end > to) end = to;
            }

            // Drops empty or inverted windows. For example, work hours of 13:00-16:00 with
            // OnlineTo 12:00 clamp to an end before the start.
            if (end <= start) continue;
            result.Add(new ServiceStaffDay { DayOfWeek = d.DayOfWeek, StartTime = start.ToString(@"hh\:mm"), EndTime = end.ToString(@"hh\:mm") });
        }
        return result;
    }
}

using System.Reflection;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;
using Xunit;

namespace PraxismanagerV2.Tests;

// Google calendar sync: appointments written to, moved in and deleted from the calendar, and
// which calendar new practice appointments go to. One class, as both set the data folder.
public class GoogleCalendarConfigTests
{
    [Fact]
    public async Task SyncWritesUpdatesAndDeletesEvents()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var svc = new GoogleCalendarService();
        // Stands for the Google sign-in (a browser flow): the service it would create, bound to
        // this user's folder. Its calls go to the calendar stand-in's local store.
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(GoogleCalendarService).GetField("_service", flags)!.SetValue(svc, new CalendarService(new BaseClientService.Initializer()));
        typeof(GoogleCalendarService).GetField("_boundAuthDir", flags)!.SetValue(svc, GoogleCalendarService.GetCurrentUserAuthDir());

        var configs = await svc.RefreshAndGetCalendarConfigsAsync();
        Assert.Equal("primary", Assert.Single(configs).Id);

        var start = DateTime.Today.AddDays(2).AddHours(10);
        string id = await svc.CreateBlockedEventAsync(start, start.AddHours(1), "Praxis-Termin (Blockiert)");
        Assert.NotEqual(string.Empty, id);
        var ev = Assert.Single(await svc.GetUpcomingEventsAsync(DateTime.Today, DateTime.Today.AddDays(7)));
        Assert.Equal((id, "11", start), (ev.Id, ev.ColorId, ev.Start.DateTime));
        Assert.True(svc.LastFetchSucceeded && svc.WasCalendarFetched("primary"));
        Assert.Equal("primary", svc.GetEventCalendarId(id));

        await svc.UpdateEventAsync(id, start.AddDays(1), start.AddDays(1).AddHours(1), "Praxis: Kontrolle", "");
        ev = Assert.Single(await svc.GetUpcomingEventsAsync(DateTime.Today, DateTime.Today.AddDays(7)));
        Assert.Equal(("Praxis: Kontrolle", start.AddDays(1)), (ev.Summary, ev.Start.DateTime));

        // A deleted event comes back as cancelled, so the sync can tell it from one not fetched.
        await svc.DeleteEventAsync(id);
        Assert.Equal("cancelled", Assert.Single(await svc.GetUpcomingEventsAsync(DateTime.Today, DateTime.Today.AddDays(7))).Status);
    }

    [Fact]
    public void WriteCalendarSkipsPseudoAndReadOnlyCalendars()
    {
        // The calendar files live in the user's application data folder; here a fresh one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var svc = new GoogleCalendarService();
        svc.SaveCalendarConfigs(new List<GoogleCalendarConfig>
        {
            new() { Id = "de.german#holiday@group.v.calendar.google.com", Name = "Feiertage", AccessRole = "reader" },
            new() { Id = "me@x.example", Name = "Privat", IsPrimary = true, IsPrivate = true },
            new() { Id = "team@x.example", Name = "Praxis Termine", AccessRole = "writer" },
            new() { Id = "shared@x.example", Name = "Praxis (nur lesen)", AccessRole = "reader" },
        });

        // A stored week-number or read-only calendar gives way to the selected writable "Praxis" one.
        svc.SaveWriteCalendar("de#weeknum@group.v.calendar.google.com");
        Assert.Equal("team@x.example", svc.GetWriteCalendar());
        svc.SaveWriteCalendar("shared@x.example");
        Assert.Equal("team@x.example", svc.GetWriteCalendar());
        // A writable choice, or one not in the list yet, stands.
        svc.SaveWriteCalendar("me@x.example");
        Assert.Equal("me@x.example", svc.GetWriteCalendar());
        svc.SaveWriteCalendar("new@x.example");
        Assert.Equal("new@x.example", svc.GetWriteCalendar());

        Assert.Equal(new[] { "me@x.example" }, svc.GetPrivateCalendars());
        Assert.Equal(4, svc.GetSelectedCalendars().Count);
    }
}

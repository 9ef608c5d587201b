using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;
using Xunit;

namespace PraxismanagerV2.Tests;

// Google calendar sync: which calendar new practice appointments are written to.
public class GoogleCalendarConfigTests
{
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

using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Appointments part: the calendar's appointments in the database, course series and holidays,
// course options, and the HOLI page's disclaimer. Runs alone, as other tests move the data folder (XDG_CONFIG_HOME) while they run.
[CollectionDefinition(nameof(AppointmentsTests), DisableParallelization = true)]
[Collection(nameof(AppointmentsTests))]
public class AppointmentsTests
{
    // The calendar reads all appointments from the database and shows those of the visible week.
    // A drop keeps the duration at the new start and saves the appointment; a delete removes it.
    [Fact]
    public async Task Calendar_WeekSavedAndReadBack_OneMovedOneDeleted()
    {
        DataTests.UseTempAppData();
        var db = await DataTests.OpenLocalAsync();
        var monday = new DateTime(2026, 3, 2);
        AppointmentEntity At(string title, int day, int hour) => new()
        {
            Titel = title, StartTime = monday.AddDays(day).AddHours(hour), EndTime = monday.AddDays(day).AddHours(hour).AddMinutes(45)
        };
        var first = At("Erstgespräch", 0, 9);
        var moved = At("Akupunktur", 2, 14);
        foreach (var a in new[] { first, moved, At("Kontrolle", 4, 10), At("Folgewoche", 7, 9) })
            await db.SaveAppointmentAsync(a);

        async Task<List<AppointmentEntity>> Week() => (await db.GetAllAppointmentsAsync())
            .Where(a => a.StartTime >= monday && a.StartTime < monday.AddDays(7)).OrderBy(a => a.StartTime).ToList();
        Assert.Equal(new[] { "Erstgespräch", "Akupunktur", "Kontrolle" }, (await Week()).Select(a => a.Titel));

        var duration = moved.EndTime - moved.StartTime;
        moved.StartTime = monday.AddDays(4).AddHours(15);
        moved.EndTime = moved.StartTime + duration;
        await db.SaveAppointmentAsync(moved);
        await db.DeleteAppointmentAsync(first);

        var week = await Week();
        Assert.Equal(new[] { "Kontrolle", "Akupunktur" }, week.Select(a => a.Titel));
        Assert.Equal(monday.AddDays(4).AddHours(15).AddMinutes(45), week[1].EndTime);
        Assert.Equal(3, (await db.GetAllAppointmentsAsync()).Count);
    }

    // The HOLI page shows its content only once the disclaimer was accepted, and the acceptance
    // lasts for later visits (a flag file in the program's AppData folder).
    [Fact]
    public void HoliPage_DisclaimerAcceptedOnceThenContentShown()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        var flag = Path.Combine(dir, ".holi_accepted");
        bool existed = File.Exists(flag);
        try
        {
            if (existed) File.Delete(flag);

            var first = new HoliViewModel();
            Assert.True(first.IsDisclaimerVisible);
            Assert.False(first.IsContentVisible);

            first.AcceptDisclaimerCommand.Execute(null);
            Assert.False(first.IsDisclaimerVisible);
            Assert.True(first.IsContentVisible);
            Assert.True(File.Exists(flag));

            var later = new HoliViewModel();
            Assert.False(later.IsDisclaimerVisible);
            Assert.True(later.IsContentVisible);
        }
        finally
        {
            if (!existed && File.Exists(flag)) File.Delete(flag);
            else if (existed && !File.Exists(flag)) File.WriteAllText(flag, "true");
        }
    }

    // Courses: a weekly series of four sessions from Friday 11 Dec 2026 meets Christmas Day and
    // New Year's Day. Skipping holidays while generating, or repairing the plain series
    // afterwards, gives the same dates: the holidays drop out and the series goes on after them.
    [Fact]
    public void CourseSeries_WeeklyCount_HolidaysSkippedOrRefilled()
    {
        var start = new DateTime(2026, 12, 11);
        var plain = GermanHolidayAndCourseSeriesHelper.GenerateAdditionalSessions(
            start, "18:00", "19:30", "WEEKLY", Array.Empty<DayOfWeek>(), "COUNT", 4, null, false);
        Assert.Equal(new[] { "2026-12-18", "2026-12-25", "2027-01-01" }, plain.Select(s => s.DateIso));
        Assert.All(plain, s => Assert.Equal(("18:00", "19:30"), (s.StartTime, s.EndTime)));

        var skipped = GermanHolidayAndCourseSeriesHelper.GenerateAdditionalSessions(
            start, "18:00", "19:30", "WEEKLY", Array.Empty<DayOfWeek>(), "COUNT", 4, null, true);
        var expected = new[] { "2026-12-18", "2027-01-08", "2027-01-15" };
        Assert.Equal(expected, skipped.Select(s => s.DateIso));

        var repaired = GermanHolidayAndCourseSeriesHelper.SkipHolidaysAndAppend(start, "18:00", "19:30", plain);
        Assert.Equal(expected, repaired.Select(s => s.DateIso));

        // A series without holidays comes back as it was; an end date before the start gives none.
        Assert.Equal(expected, GermanHolidayAndCourseSeriesHelper.SkipHolidaysAndAppend(start, "18:00", "19:30", skipped).Select(s => s.DateIso));
        Assert.Empty(GermanHolidayAndCourseSeriesHelper.GenerateAdditionalSessions(
            start, "18:00", "19:30", "WEEKLY", Array.Empty<DayOfWeek>(), "UNTIL", 0, start.AddDays(-1), false));
    }

    // Course options are stored as JSON on the appointment: the booking mode reads back as one of
    // the two known modes, and a broken or empty blob gives the defaults instead of an error.
    [Fact]
    public void CourseOptions_BookingModeNormalized_BrokenJsonGivesDefaults()
    {
        var open = CoursePortalOptionsModel.FromJson("{\"CourseSeriesBookingMode\":\"open_series\",\"CourseSeriesGroupId\":null}");
        Assert.Equal("OPEN_SERIES", open.CourseSeriesBookingMode);
        Assert.Equal(string.Empty, open.CourseSeriesGroupId);
        Assert.Equal("CLOSED_BLOCK", CoursePortalOptionsModel.FromJson("{\"CourseSeriesBookingMode\":\"weekly\"}").CourseSeriesBookingMode);
        Assert.Equal("OPEN_SERIES", CoursePortalOptionsModel.FromJson(open.ToJson()).CourseSeriesBookingMode);
        Assert.Equal("CLOSED_BLOCK", CoursePortalOptionsModel.FromJson("{not json").CourseSeriesBookingMode);
        Assert.Empty(CoursePortalOptionsModel.FromJson("null").AdditionalSessions);
    }

}

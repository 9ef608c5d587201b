using System.Reflection;
using System.Runtime.CompilerServices;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using Xunit;

namespace PraxismanagerV2.Tests;

// Appointments part: the calendar's appointments in the database, course series and holidays,
// course options, the day tour plan and the HOLI page's disclaimer.
// Runs alone, as other tests move the data folder (XDG_CONFIG_HOME) while they run.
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

    // Two all-day appointments with the same title on Monday and Tuesday show as one bar over
    // both days in the week view; each stored appointment keeps its own end.
    [Fact]
    public void WeekView_AdjacentAllDaySameTitle_OneBarEntitiesKeepTheirEnd()
    {
        var vm = (AppointmentsViewModel)RuntimeHelpers.GetUninitializedObject(typeof(AppointmentsViewModel));
        foreach (var f in typeof(AppointmentsViewModel).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (f.GetValue(vm) == null && f.FieldType.IsGenericType && f.FieldType.GetConstructor(Type.EmptyTypes) != null)
                f.SetValue(vm, Activator.CreateInstance(f.FieldType));
        var monday = new DateTime(2026, 3, 2);
        vm.CurrentWeekDate = monday;
        AppointmentDisplayModel AllDay(int day) => new() { IsAllDay = true, Appointment = new AppointmentEntity
            { Titel = "Urlaub", StartTime = monday.AddDays(day), EndTime = monday.AddDays(day + 1).AddSeconds(-1) } };
        var (mon, tue) = (AllDay(0), AllDay(1));

        typeof(AppointmentsViewModel).GetMethod("BuildWeekView", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(vm, new object[] { new List<AppointmentDisplayModel> { mon, tue } });

        Assert.Equal(2, Assert.Single(vm.AllDayAppointments).ColumnSpan);
        Assert.Equal(monday.AddDays(1).AddSeconds(-1), mon.Appointment.EndTime);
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

    // Day tour: two house calls and a practice appointment. Each house call is billed from its
    // stored km (the patient's win over the appointment's) at 5 € + 0.80 €/km both ways; the leg
    // between the two house calls has no figure offline, so that stop is estimated. 10 minutes
    // before a change of place is tight, an overlap a conflict. A cancelled visit at the same
    // address is no stop and splits no fee.
    [Fact]
    public void DayTourPlan_TwoHouseCallsAndPracticeVisit_FeesGapsAndTotals()
    {
        var praxis = new PracticeSettingsModel
        {
            Strasse = "Hauptstraße 1", PlzOrt = "10115 Berlin",
            TravelBaseFee = 5m, TravelRatePerKm = 0.80m, TravelFreeKm = 0m,
            TravelChargeBothWays = true, TravelSplitSameAddress = true
        };
        var day = new DateTime(2026, 3, 10);
        var anna = new PatientEntity { Id = "P1", Vorname = "Anna", Nachname = "Muster", Strasse = "Lindenweg", Hausnummer = "3", PLZ = "10117", Ort = "Berlin", EntfernungKm = 10 };
        var ben = new PatientEntity { Id = "P2", Vorname = "Ben", Nachname = "Beispiel" };
        var appointments = new List<AppointmentEntity>
        {
            new() { PatientId = "P2", Titel = "Hausbesuch", IsHouseCall = true, VisitAddress = "Gartenstraße 5, 10119 Berlin", EntfernungKm = 6, Notizen = "[BUF:15|0]",
                    StartTime = day.AddHours(10).AddMinutes(10), EndTime = day.AddHours(11) },
            new() { PatientId = "P1", Titel = "Hausbesuch", IsHouseCall = true, EntfernungKm = 99,
                    StartTime = day.AddHours(9), EndTime = day.AddHours(10) },
            new() { PatientId = "P3", Titel = "Behandlung", StartTime = day.AddHours(10).AddMinutes(50), EndTime = day.AddHours(11).AddMinutes(30) },
            new() { PatientId = "P4", Titel = "[STORNIERT] Hausbesuch", IsHouseCall = true, VisitAddress = "Gartenstr. 5, 10119 Berlin", EntfernungKm = 6,
                    StartTime = day.AddHours(12), EndTime = day.AddHours(13) }
        };
        var patients = new Dictionary<string, PatientEntity>(StringComparer.OrdinalIgnoreCase) { ["P1"] = anna, ["P2"] = ben };

        var plan = OfflineTourRoutingService.BuildDayPlan(praxis, day, appointments, patients, null);

        Assert.Equal("Hauptstraße 1, 10115 Berlin", plan.StartAddress);
        Assert.Equal(new[] { "09:00", "10:10", "10:50" }, plan.Stops.Select(s => s.StartTime));
        var (first, second, practice) = (plan.Stops[0], plan.Stops[1], plan.Stops[2]);

        Assert.Equal("Lindenweg 3, 10117 Berlin", first.Address);
        Assert.Equal(10, first.StoredKm);
        Assert.Equal(21.00m, first.RecommendedTravelFee);
        Assert.Equal(10, first.LegDistanceKm);
        Assert.False(first.IsEstimated);

        Assert.Equal(6, second.StoredKm);
        Assert.Equal(14.60m, second.RecommendedTravelFee);
        Assert.Equal(1, second.SameAddressGroupCount);
        Assert.Equal((10, "tight"), (second.BufferBeforeMin, second.BufferStatus));
        Assert.Equal(string.Empty, second.LegDistanceSource);
        Assert.True(second.IsEstimated);

        Assert.False(practice.IsHouseCall);
        Assert.Equal(0m, practice.RecommendedTravelFee);
        Assert.Equal((-10, "conflict"), (practice.BufferBeforeMin, practice.BufferStatus));
        Assert.Equal(6, practice.LegDistanceKm);
        Assert.False(practice.IsEstimated);

        Assert.Equal((3, 2, 1, 1, 0, 1), (plan.StopCount, plan.HouseCallCount, plan.ConflictCount, plan.TightCount, plan.MissingAddressCount, plan.EstimatedStopsCount));
        Assert.Equal(16.0, plan.TotalDistanceKm);
        Assert.Equal(35.60m, plan.TotalRecommendedFees);
        Assert.Equal(0, plan.ReturnToStart!.DistanceKm);
    }

    // Course options saved with only payment info and automatic invoicing ticked, or only the
    // practice logo, read back with these options instead of the defaults.
    [Fact]
    public void CourseOptions_AutoInvoiceOrLogoAloneSurviveSaveAndReload()
    {
        var invoiced = CoursePortalOptionsModel.FromJson(new CoursePortalOptionsModel { ShowPaymentInfo = true, AutoCreateInvoice = true }.ToJson());
        Assert.True(invoiced.ShouldAutoCreateInvoice);
        Assert.Equal("aGVsbG8=", CoursePortalOptionsModel.FromJson(new CoursePortalOptionsModel { LogoBase64 = "aGVsbG8=" }.ToJson()).LogoBase64);
    }

    // New buffer times replace the appointment's buffer tag; the tag that marks its reminder as
    // sent stays.
    [Fact]
    public void BufferTag_ReplacedWhileReminderTagStays()
    {
        var notes = PraxismanagerV2.Core.AppointmentBuffers.WithTag("Erstgespräch\n[BUF:5|5]\n[REMIND:2025-03-01 08:00]", 10, 15);
        Assert.Equal((10, 15), PraxismanagerV2.Core.AppointmentBuffers.Parse(notes));
        Assert.DoesNotContain("[BUF:5|5]", notes);
        Assert.Contains("[REMIND:2025-03-01 08:00]", notes);
    }

    // A portal service or course price is read with a comma or a dot as decimal separator, and
    // with German thousands separators; the euro sign is dropped.
    [Fact]
    public void CoursePrice_DotOrCommaDecimal_ReadAsSameAmount()
    {
        Assert.Equal(12.50m, AppointmentsViewModel.ParseFlexibleDecimal("12.50"));
        Assert.Equal(1234.50m, AppointmentsViewModel.ParseFlexibleDecimal("1.234,50 €"));
    }
}

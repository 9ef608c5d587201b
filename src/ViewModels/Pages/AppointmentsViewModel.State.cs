using System;
using System.IO;
using System.Text;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>
/// The services the constructor stores and the private state the other pieces read and write.
/// </summary>
public partial class AppointmentsViewModel : ObservableObject
{
    private readonly IDatabaseService _db;
    private readonly IAppleCalendarService _appleCalendarService;
    private readonly IGoogleCalendarService _googleCalendar;

    private AppointmentDisplayModel? _editingDisplayModel;
    private bool _isAppointmentPopupOpen;
    private CancellationTokenSource? _patientSearchCts;

    // Calendar tab shown (0 week, 1 month, 2 list) and the views to rebuild when shown next.
    private int _activeCalendarTabIndex;
    private bool _weekViewDirty;
    private bool _monthViewDirty;
    private bool _listViewDirty;

    private AppSettingsModel? _cachedAppSettings;
    private bool _suppressCatalogSearchPopup;
    private bool _suppressGoogleCalendarRoomPrefill;
    private bool _roomPrefillPending;

    private bool _isCourseTourDemoActive;
    private bool _isTourDemoPopupActive;
    private AppointmentDisplayModel? _tourDemoCourseCard;

    // One-time checks, run once per program session.
    private static bool _legacyBlockersCheckedInSession;
    private static bool _oneTimeSyncMigrationsCheckedInSession;
    private static bool _multiDayCoursesVerifiedInSession;

    private string GenerateIcsFile(AppointmentEntity appt, PracticeSettingsModel praxis)
    {
        string filePath = Path.Combine(Path.GetTempPath(), $"Termin_{appt.StartTime:yyyyMMdd_HHmm}.ics");

        var sb = new StringBuilder();
        sb.AppendLine("BEGIN:VCALENDAR");
        sb.AppendLine("VERSION:2.0");
        sb.AppendLine("PRODID:-//SolreTo//DE");
        sb.AppendLine("CALSCALE:GREGORIAN");
        sb.AppendLine("METHOD:PUBLISH");
        sb.AppendLine("BEGIN:VEVENT");
        sb.AppendLine($"DTSTART:{appt.StartTime.ToUniversalTime():yyyyMMddTHHmmssZ}");
        sb.AppendLine($"DTEND:{appt.EndTime.ToUniversalTime():yyyyMMddTHHmmssZ}");
        sb.AppendLine($"DTSTAMP:{DateTime.UtcNow:yyyyMMddTHHmmssZ}");
        sb.AppendLine($"UID:{Guid.NewGuid().ToString("N")}");
        sb.AppendLine($"SUMMARY:{appt.Titel}");
        string addr = $"{praxis.PraxisName}, {praxis.Strasse}, {praxis.PlzOrt}";
        sb.AppendLine($"LOCATION:{addr.Replace("\n", " ")}");
        sb.AppendLine("STATUS:CONFIRMED");
        sb.AppendLine("SEQUENCE:0");
        sb.AppendLine("END:VEVENT");
        sb.AppendLine("END:VCALENDAR");
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));

        return filePath;
    }
}

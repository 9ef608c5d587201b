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

    // The calendar file for an appointment e-mail, written as the patient file writes it.
    private static string GenerateIcsFile(AppointmentEntity appt, PracticeSettingsModel praxis) => PatientsViewModel.GenerateIcsFile(appt, praxis);
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        [ObservableProperty] private ObservableCollection<AppointmentDisplayModel> _allOnlineBookings = new();
        [ObservableProperty] private int _onlineBookingsTotalCount = 0;
        [ObservableProperty] private int _onlineBookingsThisMonth = 0;
        [ObservableProperty] private string _mostPopularOnlineService = "Keine Daten";
        [ObservableProperty] private int _onlineBookingsNewCustomers = 0;
        [ObservableProperty] private int _onlineBookingsExistingCustomers = 0;
        [ObservableProperty] private int _onlineBookingsUnassigned = 0;

        [ObservableProperty] private ObservableCollection<AppointmentDisplayModel> _upcomingAppointments = new();

        [ObservableProperty] private ObservableCollection<AppointmentDisplayModel> _onlineProposals = new();
        [ObservableProperty] private AppointmentDisplayModel? _selectedOnlineProposal;

        [ObservableProperty] private ObservableCollection<AppointmentDisplayModel> _weekAppointments = new();
        [ObservableProperty] private ObservableCollection<AppointmentDisplayModel> _allDayAppointments = new();
        [ObservableProperty] private ObservableCollection<WeekDayHeaderModel> _weekDayHeaders = new();
        [ObservableProperty] private ObservableCollection<string> _hours = new();

        [ObservableProperty] private ObservableCollection<CalendarDayModel> _monthDays = new();

        /// <summary>
        /// Setting either the week date or the week title re-raises WeekTodayPillState, so bindings
        /// to it re-evaluate whenever one of them changes.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(WeekTodayPillState))] private DateTime _currentWeekDate = DateTime.Today;
        [ObservableProperty][NotifyPropertyChangedFor(nameof(MonthTodayPillState))] private DateTime _currentMonthDate = DateTime.Today;
        [ObservableProperty][NotifyPropertyChangedFor(nameof(WeekTodayPillState))] private string _weekViewTitle = "";
        [ObservableProperty][NotifyPropertyChangedFor(nameof(MonthTodayPillState))] private string _monthViewTitle = "";

        /// <summary>
        /// The field initializer sets the backing field directly, so the value read from
        /// SettingsSnapshot at construction does not call OnIsUltraChanged or reload anything.
        /// </summary>
        [ObservableProperty] private bool _isUltra = SettingsSnapshot.IsUltraMode;
        partial void OnIsUltraChanged(bool value) => LoadUpcomingAppointments();

        [ObservableProperty] private bool _newApptIsHouseCall = false;
        [ObservableProperty] private string _newApptVisitLocationName = "Heimbesuch";
        [ObservableProperty] private string _newApptVisitAddress = "";
        /// <summary>
        /// Each change re-raises the three IsFilter flags, so the filter toggles follow this one
        /// string.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFilterAll))]
        [NotifyPropertyChangedFor(nameof(IsFilterPractice))]
        [NotifyPropertyChangedFor(nameof(IsFilterHouseCall))]
        private string _locationFilterMode = "Alle";

        [ObservableProperty] private bool _showWeekends = false;
        [ObservableProperty] private GridLength _weekendColumnWidth = new(1.0, GridUnitType.Star);
        [ObservableProperty] private double _timeGridHeight = 1000;
        [ObservableProperty] private double _calendarZoom = 1.0;
        /// <summary>
        /// The generated setter skips values equal to the current one, so only a real zoom change
        /// redraws the week grid.
        /// </summary>
        partial void OnCalendarZoomChanged(double value) => RedrawWeekGrid();

        [ObservableProperty] private bool _isPatientPopupOpen = false;
        [ObservableProperty] private PraxismanagerV2.Core.Models.PatientEntity? _selectedPatient;
        [ObservableProperty] private string _searchPatientText = "";
        [ObservableProperty] private DateTime _newApptDate = DateTime.Today;



        /// <summary>
        /// Time slots are regenerated only when the date changes; the initial DateTime.Today does
        /// not trigger this.
        /// </summary>
        partial void OnNewApptDateChanged(DateTime value) => GenerateTimeSlots();

    }
}

/*
 * Holds bindable state for the appointments page: online-booking tallies, the chosen online
 * proposal, the shown week's date, several view flags and a selected patient. Each underscored
 * field gets a generated public property that raises change notifications.
 */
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
        /// <summary>
        /// Generated setters notify only when the value actually changes, so assigning the same
        /// count again leaves bindings untouched.
        /// </summary>
        [ObservableProperty] private int _onlineBookingsTotalCount = 0;
        [ObservableProperty] private int _onlineBookingsThisMonth = 0;
        [ObservableProperty] private int _onlineBookingsNewCustomers = 0;
        [ObservableProperty] private int _onlineBookingsExistingCustomers = 0;
        [ObservableProperty] private int _onlineBookingsUnassigned = 0;
        [ObservableProperty] private AppointmentDisplayModel? _selectedOnlineProposal;

        /// <summary>
        /// Setting CurrentWeekDate also raises a change for WeekTodayPillState so its bindings
        /// re-read; it starts at today's date with time zero.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(WeekTodayPillState))] private DateTime _currentWeekDate = DateTime.Today;

        [ObservableProperty] private bool _isUltra;

        [ObservableProperty] private bool _newApptIsHouseCall = false;

        [ObservableProperty] private bool _isPatientPopupOpen = false;
        [ObservableProperty] private PraxismanagerV2.Core.Models.PatientEntity? _selectedPatient;

    }
}

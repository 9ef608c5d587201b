/*
 * Property-change handlers that keep the appointment editor consistent while the user types or
 * picks values. They mirror the chosen patient into the search box, run a cancellable background
 * patient search, move the end time after a start-time entry, prefill course fields from a catalog
 * option, prefill room and owner from a chosen Google calendar, and re-run room-conflict checks.
 * Each handler is a partial method called by the toolkit's generated property setters. Assigning
 * another observable property inside a handler therefore re-enters that property's handler, and
 * guards such as matching display names, suppress flags and null-to-empty coercion keep these
 * chains from looping or overwriting user input.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.Helpers;
using Appointment = PraxismanagerV2.Core.Models.AppointmentEntity;
using Patient = PraxismanagerV2.Core.Models.PatientEntity;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _isCourseCatalogPopupOpen;

        /// <summary>
        /// Changes re-announce the header and summary texts so bindings to those computed
        /// properties re-read the count.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CourseTabHeaderText))]
        [NotifyPropertyChangedFor(nameof(CourseTabSummaryText))]
        private int _upcomingCoursesCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CourseTabSummaryText))]
        private int _totalCoursesCount;
        
        [ObservableProperty]
        private bool _hasCalendarFilterChips;
        
        [ObservableProperty]
        private bool _hasWritableGoogleCalendars;

        [ObservableProperty]
        private bool _hasActiveRooms;

        [ObservableProperty]
        private bool _isTitleSuggestionPopupOpen;

        [ObservableProperty]
        private string? _selectedTitleSuggestion;
        
        /// <summary>
        /// Switching the mode flips which location filter bar is shown, so both visibility flags
        /// are re-announced and permission-dependent bindings are refreshed.
        /// </summary>
        partial void OnIsUltraChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowLegacyLocationFilterBar));
            OnPropertyChanged(nameof(ShowCustomLocationFilterBar));
            RefreshPermissionBindings();
        }

        partial void OnCalendarZoomChanged(double value)
        {
            OnPropertyChanged(nameof(CalendarZoomPercent));
        }

        partial void OnSelectedPatientChanged(PatientEntity value)
        {
            // Writing the name into the search box re-enters OnSearchPatientTextChanged, which
            // returns early because the text now matches the selection, so the patient stays
            // selected.
            if (value != null && SearchPatientText != value.DisplayName)
            {
                SearchPatientText = value.DisplayName;
            }

            // Only a new appointment, not an edit, in Ultra mode that is a house call with an
            // empty visit address gets the patient's address; a typed address is kept.
            if (IsUltra && string.IsNullOrEmpty(EditingAppointmentId) && NewApptIsHouseCall && string.IsNullOrWhiteSpace(NewApptVisitAddress) && value != null)
            {
                FillVisitAddressFromPatient();
            }
        }

        partial void OnSearchPatientTextChanged(string value)
        {
            if (SelectedPatient != null && SelectedPatient.DisplayName == value)
            {
                return; // Already selected, do not show popup for the selected text
            }

            if (SelectedPatient != null && !string.IsNullOrWhiteSpace(value))
            {
                // Editing the text after a selection drops the selection, while clearing it to
                // whitespace keeps the patient selected.
                SelectedPatient = null; // User modified the text after selection
            }

            // Searching only happens while the appointment popup is open.
            if (!IsAppointmentPopupOpen || string.IsNullOrWhiteSpace(value))
            {
                // Standard fallback: cancel any pending search task and hide the popup
                _patientSearchCts?.Cancel();
                IsPatientPopupOpen = false;
                return;
            }

            // Cancel any running search immediately
            _patientSearchCts?.Cancel();
            // Each keystroke gets a fresh token source and the previous one is cancelled, so an
            // older, slower lookup cannot overwrite the results of a newer one.
            _patientSearchCts = new System.Threading.CancellationTokenSource();
            var token = _patientSearchCts.Token;

            // Open the patient search popup immediately
            IsPatientPopupOpen = true;

            // Run database lookup on background thread without blocking or debouncing
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                if (token.IsCancellationRequested) return;

                try
                {
                    var list = await _db.SearchPatientsAsync(value);
                    if (token.IsCancellationRequested) return;

                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The token is checked again on the UI thread because cancellation can
                        // arrive between the query finishing and the dispatch running.
                        if (!token.IsCancellationRequested)
                        {
                            FilteredPatients = new System.Collections.ObjectModel.ObservableCollection<PatientEntity>(list);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Failures are only written to debug output, and the popup keeps whatever list
                    // it showed before.
                    System.Diagnostics.Debug.WriteLine("Patient search exception: " + ex.Message);
                }
            }, token);
        }

        partial void OnNewApptDateChanged(DateTime value)
        {
            UpdateRoomConflict();
            // The course series preview depends on the start date, so it is rebuilt for group
            // courses.
            if (NewApptIsGroupCourse) RefreshCourseSeriesPreview();
        }

        partial void OnNewApptStartTimeChanged(string value)
        {
            UpdateRoomConflict();
            if (string.IsNullOrWhiteSpace(value)) return;
            // For example, "9" leaves the end time alone, while "09:30" or "0930" with an end of
            // "09:00" sets the end to "10:30". An end time later than the start is never touched.
            var s = value.Trim();
            // Only a deliberate entry (separator or at least four digits) moves the end time along.
            if ((s.IndexOfAny(new[] { ':', '.', ',' }) >= 0 || s.Length >= 4)
                && ClockTimeHelper.TryParseClockTime(s, out var start)
                && ClockTimeHelper.TryParseClockTime(NewApptEndTime, out var end) && end <= start)
            {
                NewApptEndTime = ClockTimeHelper.Format(ClockTimeHelper.AddClampedSameDay(start, TimeSpan.FromHours(1)));
            }
        }

        partial void OnNewApptEndTimeChanged(string value)
        {
            UpdateRoomConflict();
        }

        partial void OnSelectedCourseCatalogOptionChanged(CourseCatalogOption value)
        {
            if (value == null) return;

            NewApptCourseZiffer = value.Ziffer ?? string.Empty;
            NewApptCourseServiceText = value.Title ?? string.Empty;
            // The price is shown with two decimals in the German culture held by DeCulture.
            NewApptCoursePriceText = value.Price.ToString("N2", DeCulture);

            // Appointment title: the catalog course title. Only override a fresh/untitled
            // appointment so a doctor's custom title be preserved on edits.
            if (string.IsNullOrWhiteSpace(NewApptTitle) || NewApptTitle == "Neuer Termin")
                NewApptTitle = value.Title ?? string.Empty;

            // Prefill the appointment's own description / course details from the catalog
            // when the doctor hasn't written any — the catalog is the product sheet.
            if (!string.IsNullOrWhiteSpace(value.Description) && string.IsNullOrWhiteSpace(NewApptCourseDescription))
                NewApptCourseDescription = value.Description;
        }

        partial void OnCourseCatalogSearchTextChanged(string value)
        {
            FilterCourseCatalogOptions(false);
            // The popup opens only when there are matches, and the suppress flag lets code set the
            // search text without opening it.
            if (!_suppressCatalogSearchPopup && NewApptIsGroupCourse)
                IsCourseCatalogPopupOpen = FilteredCourseCatalogOptions.Count > 0;
        }

        // ===== Course tab: filter chips (Aktiv/Alle) + count badges =====
        partial void OnShowOnlyUpcomingCoursesChanged(bool value)
        {
            ApplyCourseTabFilter();
        }

        partial void OnSelectedGoogleCalendarIdChanged(string value)
        {
            // The suppress flag lets code select a calendar without its defaults replacing the
            // current room and owner.
            if (!IsUltra || _suppressGoogleCalendarRoomPrefill) return;
            if (string.IsNullOrEmpty(value)) return;

            var cal = WritableGoogleCalendarOptions.FirstOrDefault(o => o.Id == value);
            if (cal == null) return;

            if (!string.IsNullOrEmpty(cal.DefaultRoomId))
            {
                NewApptRoomId = cal.DefaultRoomId;
            }

            // A calendar's default owner is applied only if the current session may edit that
            // user's appointments.
            if (!string.IsNullOrEmpty(cal.DefaultOwnerUserId) && AppSession.CanEditAppointmentOf(cal.DefaultOwnerUserId))
            {
                NewApptOwnerUserId = cal.DefaultOwnerUserId;
            }
        }

        partial void OnNewApptRoomIdChanged(string value)
        {
            // Null is turned into an empty string, and that assignment re-enters this handler,
            // which then runs the conflict check with the empty value.
            if (value == null) NewApptRoomId = string.Empty;
            else UpdateRoomConflict();
        }

        partial void OnNewApptOwnerUserIdChanged(string value)
        {
            // Null is coerced to an empty string so bindings and lookups never see null.
            if (value == null) NewApptOwnerUserId = string.Empty;
        }

        partial void OnSelectedTitleSuggestionChanged(string? value)
        {
            // A blank selection is ignored; a real one becomes the title and closes the suggestion
            // popup.
            if (!string.IsNullOrWhiteSpace(value))
            {
                NewApptTitle = value;
                IsTitleSuggestionPopupOpen = false;
            }
        }
    }
}

/*
 * Holds display data for three bindable items: a month-calendar day cell, a participant row and a
 * numbered series session in a course-creation preview. Each class stores plain values and
 * computes its derived labels, flags and colors again on every read.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace PraxismanagerV2.ViewModels.Pages
{
    public class CalendarDayModel
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Day of month without padding, so the 5th gives "5", not "05".
        /// </summary>
        public string DayNumber => Date.Day.ToString();
        public bool IsCurrentMonth { get; set; } = true;
        /// <summary>
        /// Compares date parts only, so any time on today's date counts, and DateTime.Today is read
        /// on each access.
        /// </summary>
        public bool IsToday => Date.Date == DateTime.Today;
        public ObservableCollection<AppointmentDisplayModel> Appointments { get; set; } = new ObservableCollection<AppointmentDisplayModel>();

        // UI colors depending on state
        public string BorderBrush => IsToday ? "#3A5A40" : "Transparent";
        /// <summary>
        /// These colors are hex strings, unlike the Brush objects used below, and only today's cell
        /// gets a tinted background.
        /// </summary>
        public string BackgroundBrush => IsToday ? "#F1F8E9" : "Transparent";
        public string TextBrush => IsToday ? "#2E7D32" : "#333333";
    }

    /// <summary>
    /// Eintrag in der Teilnehmer-Vorschau des Kurs-Anlegen-Dialogs.
    /// </summary>
    public sealed class CourseParticipantPreviewItem
    {
        /// <summary>
        /// A whitespace-only SubInfoText counts as absent, so the default empty value gives false.
        /// </summary>
        public bool HasSubInfo => !string.IsNullOrWhiteSpace(SubInfoText);

        public string IndexBadgeText { get; init; } = "1";

        public string DisplayName { get; init; } = string.Empty;

        public string SubInfoText { get; init; } = string.Empty;

        public string StatusBadgeText { get; init; } = string.Empty;

        public Brush StatusBadgeBg { get; init; } = Brushes.Transparent;

        public Brush StatusBadgeBorder { get; init; } = Brushes.Transparent;

        public Brush StatusBadgeFg { get; init; } = Brushes.Transparent;

        public Brush IndexCircleBg { get; init; } = Brushes.Transparent;

        public Brush IndexCircleFg { get; init; } = Brushes.Transparent;

        public bool IsPortalBooking { get; init; }

        public bool IsWaitlisted { get; init; }
    }

    /// <summary>
    /// Ein Serien-Termin in der Kurs-Anlegen-Vorschau.
    /// </summary>
    public sealed class CourseSeriesPreviewSessionVm : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public int Index { get; init; }
        /// <summary>
        /// Index 3 yields "3.", and an unset Index yields "0.".
        /// </summary>
        public string NumberLabel => Index + ".";
        /// <summary>ISO-Datum (yyyy-MM-dd).</summary>
        public string DateIso { get; init; } = string.Empty;
        public string DateDisplay { get; init; } = string.Empty;
        public string TimeDisplay { get; init; } = string.Empty;
        public string HolidayName { get; init; } = string.Empty;
        public bool HasHoliday => !string.IsNullOrWhiteSpace(HolidayName);
        /// <summary>
        /// Adds a warning-sign prefix, e.g. "⚠️ " plus the name, and gives an empty string when
        /// HolidayName is empty or whitespace.
        /// </summary>
        public string HolidayBadgeText => HasHoliday ? "⚠️ " + HolidayName : string.Empty;
        public DateTime Date { get; init; }
        public bool CanRemove { get; init; }
    }
}

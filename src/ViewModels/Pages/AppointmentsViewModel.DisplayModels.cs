/*
 * Builds an appointment reminder email draft and defines the display models that the appointment
 * calendar views bind to. HandleEmailReminderAsync loads the patient and picks formal or informal
 * wording from the salutation. It then fills either the practice's custom templates or built-in
 * text, passes a generated .ics file path as the attachment, and opens a preview window modally.
 * AppointmentDisplayModel wraps an AppointmentEntity and derives texts, flags and brushes from it.
 * It caches cleaned notes and log text per notes string, and RefreshUI clears those caches and
 * re-raises change notifications once entity fields have been edited. Smaller models describe week
 * day headers, calendar filter chips, Google calendar choices and buffer blocks in the week view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PraxismanagerV2;
using PraxismanagerV2.Core;
using PraxismanagerV2.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using UiColors = System.Windows.Media.Colors;
using DrawingColor = System.Drawing.Color;
using SystemColors = System.Windows.SystemColors;
using DrawingImage = System.Drawing.Image;
using DrawingBitmap = System.Drawing.Bitmap;
using Microsoft.Extensions.DependencyInjection;
using WpfThickness = System.Windows.Thickness;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using System.Net.Mail;
using WpfButton = System.Windows.Controls.Button;
using WpfMenu = System.Windows.Controls.Menu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfPrintDialog = System.Windows.Controls.PrintDialog;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfWindow = System.Windows.Window;
using System.Printing;
using Npgsql; 
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Text.Json.Serialization;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;
using Velopack; 
using System.Windows.Controls; 
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generator exposes this method to bindings as an async relay command that takes
    /// the clicked display model as its parameter.
    /// </summary>
    [RelayCommand]
    private async Task HandleEmailReminderAsync(AppointmentDisplayModel model)
    {
        // Returns with no draft and no message for a null model, a private appointment or a model
        // without an email address.
        if (model == null || model.IsPrivate || string.IsNullOrEmpty(model.PatientEmail)) return;

        // The patient is loaded fresh from the database by id, and an unknown id ends the command
        // silently.
        var patient = await _db.GetPatientAsync(model.Appointment.PatientId);
        if (patient == null) return;

        var settings = GetPraxisSettings();

        string anredeText = patient.Briefanrede(settings.StandardAnsprache);
        // Formal address is chosen when the salutation contains "Frau", "Herr" or "geehrte", or
        // when the default address setting is "Sie". For example, a "Du" default still gives
        // formal wording if Briefanrede returns "Sehr geehrte Frau …".
        bool is_Sie = anredeText.Contains("Frau") || anredeText.Contains("Herr") || anredeText.Contains("geehrte") || settings.StandardAnsprache == "Sie";

        // The short form defaults to the first name. "Frau" is checked before "Herr", and formal
        // salutations without either word fall back to the surname alone.
        string patientAnsprache = patient.Vorname;
        if (anredeText.Contains("Frau")) patientAnsprache = "Frau " + patient.Nachname;
        else if (anredeText.Contains("Herr")) patientAnsprache = "Herr " + patient.Nachname;
        else if (is_Sie) patientAnsprache = patient.Nachname;

        string finalSubject, finalBody;

        // In custom mode, a blank subject or body setting falls back to a built-in default
        // matching the chosen formality, so the mail is never sent without text.
        if (settings.UseCustomEmailTemplates)
        {
            finalSubject = is_Sie
                ? (string.IsNullOrWhiteSpace(settings.MailSubjectErinnerungSie) ? "Erinnerung an Ihren Termin" : settings.MailSubjectErinnerungSie)
                : (string.IsNullOrWhiteSpace(settings.MailSubjectErinnerungDu) ? "Erinnerung an deinen Termin" : settings.MailSubjectErinnerungDu);

            finalBody = is_Sie
                ? (string.IsNullOrWhiteSpace(settings.MailBodyErinnerungSie) ? "{Anrede}\n\nich möchte Sie an Ihren anstehenden Termin erinnern.\n\nMit freundlichen Grüßen" : settings.MailBodyErinnerungSie)
                : (string.IsNullOrWhiteSpace(settings.MailBodyErinnerungDu) ? "{Anrede}\n\nich möchte dich an deinen anstehenden Termin erinnern.\n\nViele Grüße" : settings.MailBodyErinnerungDu);

            // Placeholders are replaced literally and case-sensitively, and any placeholder not
            // listed here stays in the text unchanged.
            finalBody = finalBody
                .Replace("{Anrede}", anredeText)
                .Replace("{PatientAnsprache}", patientAnsprache)
                .Replace("{PatientVorname}", patient.Vorname)
                .Replace("{PatientNachname}", patient.Nachname)
                .Replace("{Praxisname}", settings.PraxisName)
                .Replace("{Inhaber}", settings.Inhaber)
                .Replace("{TerminTitel}", model.Appointment.Titel)
                .Replace("{TerminDatum}", model.Appointment.StartTime.ToString("dd.MM.yyyy"))
                .Replace("{TerminZeit}", model.Appointment.StartTime.ToString("HH:mm"));

            // When the filled body does not show the appointment date in dd.MM.yyyy form, a
            // details block is added. It goes before the formal closing if present, else before
            // the informal one, else at the end. Replace inserts it before every occurrence of
            // that closing phrase.
            if (!finalBody.Contains(model.Appointment.StartTime.ToString("dd.MM.yyyy")))
            {
                string terminDetailsBlock = $"TERMIN-DETAILS:\nWas: {model.Appointment.Titel}\nWann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\nIm Anhang finden Sie eine Kalenderdatei (.ics) für Ihr Smartphone.";

                if (finalBody.Contains("Mit freundlichen Grüßen"))
                    finalBody = finalBody.Replace("Mit freundlichen Grüßen", terminDetailsBlock + "\n\nMit freundlichen Grüßen");
                else if (finalBody.Contains("Viele Grüße"))
                    finalBody = finalBody.Replace("Viele Grüße", terminDetailsBlock + "\n\nViele Grüße");
                else
                    finalBody += "\n\n" + terminDetailsBlock;
            }
        }
        else
        {
            // The signature uses the owner's name and falls back to the practice name when the
            // owner setting is blank.
            string praxisSignatur = string.IsNullOrWhiteSpace(settings.Inhaber) ? settings.PraxisName : settings.Inhaber;

            // Without custom templates the subject is fixed. The body always contains the details
            // block, so no insertion check is needed here.
            finalSubject = "Erinnerung: Termin steht an";

            finalBody = is_Sie
                ? $"{anredeText}\n\ndies ist eine kurze Erinnerung an Ihren morgigen Termin:\n\nTERMIN-DETAILS:\nWas: {model.Appointment.Titel}\nWann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\nIm Anhang finden Sie zur Sicherheit noch einmal die Kalenderdatei.\n\nIch freue mich auf Sie!\n\nViele Grüße,\n{praxisSignatur}"
                : $"{anredeText}\n\ndies ist eine kurze Erinnerung an deinen morgigen Termin:\n\nTERMIN-DETAILS:\nWas: {model.Appointment.Titel}\nWann: {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr\n\nIm Anhang findest du zur Sicherheit noch einmal die Kalenderdatei.\n\nIch freue mich auf dich!\n\nViele Grüße,\n{praxisSignatur}";
        }

        // The generated calendar file path becomes the single attachment of the draft.
        string icsPath = GenerateIcsFile(model.Appointment, settings);
        // The preview window is resolved from the application's service container, and
        // GetRequiredService throws if it is not registered.
        var previewWin = App.Services.GetRequiredService<EmailPreviewWindow>();

        // Hands over the patient id, recipient, subject, body, attachment list and the appointment
        // notes cleaned for display; the last argument is passed as null.
        previewWin.LoadDraft(
            model.Appointment.PatientId,
            model.PatientEmail,
            finalSubject,
            finalBody,
            new List<string> { icsPath },
            AppointmentBuffers.CleanDisplayNotes(model.Appointment.Notizen),
            null)
            ;
        // ShowDialog blocks until the preview closes, so the command's task completes only after
        // the user has finished with the draft.
        previewWin.ShowDialog();
    }
}

/// <summary>
/// Header for one day column of the week view. IsToday compares date parts against DateTime.Today
/// at each read and raises no change notification.
/// </summary>
public class WeekDayHeaderModel
{
    public DateTime Date { get; set; }
    public string DisplayText { get; set; } = string.Empty;
    public bool IsToday => Date.Date == DateTime.Today;
    public int ColumnIndex { get; set; }
}

public partial class AppointmentDisplayModel : ObservableObject
{
    /// <summary>
    /// IsPrivate and IsExternal are plain properties without notification. They gate HasPatient,
    /// the billed and location badges, the tooltip layout and the email reminder command.
    /// </summary>
    public bool IsPrivate { get; set; } = false;
    public bool IsExternal { get; set; } = false;

    public string AppointmentId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty entity. Several getters, such as IsPast, MonthViewText, DisplayTime and
    /// the non-course tooltip, dereference it without a null check, so it must not be set to null.
    /// </summary>
    public AppointmentEntity Appointment { get; set; } = new AppointmentEntity();

    public string PatientName { get; set; } = string.Empty;

    public string PatientEmail { get; set; } = string.Empty;

    /// <summary>
    /// Grid placement in the week view. AllDayGridColumn shifts the column by one, so WeekColumn 0
    /// lands in all-day grid column 1.
    /// </summary>
    [ObservableProperty] private int _weekColumn = 0;
    [ObservableProperty] private int _columnSpan = 1;

    public int AllDayGridColumn => WeekColumn + 1;
    [ObservableProperty] private int _allDayRow = 0;
    [ObservableProperty] private bool _isAllDay = false;

    /// <summary>
    /// Brush values are hex strings, and the eight-digit border value carries an alpha channel.
    /// </summary>
    public string BackgroundBrush { get; set; } = "#F1F8E9";
    public string BorderBrushHex { get; set; } = "#445A8F69";

    public string GoogleCalendarId { get; set; } = string.Empty;
    public string CalendarName { get; set; } = string.Empty;
    public System.Collections.ObjectModel.ObservableCollection<string> TagColors { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();

    /// <summary>
    /// Cache for CleanNotes, valid only while _cachedCleanNotesSource holds the notes string it was
    /// computed from.
    /// </summary>
    private string _cachedCleanNotes = string.Empty;

    [ObservableProperty] private System.Windows.Thickness _weekViewMargin;
    [ObservableProperty] private double _weekViewHeight;
    [ObservableProperty] private double _weekViewWidth;

    private string? _cachedCleanNotesSource;
    private string? _cachedLogTextSource;

    /// <summary>
    /// Empty notes return an empty string without touching the cache. Otherwise
    /// AppointmentBuffers.CleanDisplayNotes runs only when the notes text differs from the last
    /// source, checked by reference first and then by value.
    /// </summary>
    public string CleanNotes
    {
        get
        {
            string raw = Appointment?.Notizen ?? string.Empty;
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            if (object.ReferenceEquals(raw, _cachedCleanNotesSource) || raw == _cachedCleanNotesSource)
                return _cachedCleanNotes;

            _cachedCleanNotes = AppointmentBuffers.CleanDisplayNotes(raw);
            _cachedCleanNotesSource = raw;
            return _cachedCleanNotes;
        }
    }

    /// <summary>
    /// BeforeBuffer and AfterBuffer have no initializer and stay null until assigned.
    /// </summary>
    public int BufferBefore { get; set; }
    public int BufferAfter { get; set; }
    public BufferDisplayModel BeforeBuffer { get; set; }
    public BufferDisplayModel AfterBuffer { get; set; }

    private string _cachedLogText = string.Empty;

    /// <summary>
    /// Returns the part of the notes from the first "--- LOG ---" marker onward after
    /// StripMetaTagsOnly, marker included. For example, "Hinweis\n--- LOG ---\n12:00 angelegt"
    /// yields "--- LOG ---\n12:00 angelegt" when no meta tags are present. The result is cached per
    /// notes string like CleanNotes.
    /// </summary>
    public string LogText
    {
        get
        {
            string raw = Appointment?.Notizen ?? string.Empty;
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            if (object.ReferenceEquals(raw, _cachedLogTextSource) || raw == _cachedLogTextSource)
                return _cachedLogText;

            int idx = raw.IndexOf("--- LOG ---", StringComparison.Ordinal);
            if (idx >= 0)
            {
                string notizTeil = AppointmentBuffers.StripMetaTagsOnly(raw.Substring(idx));
                // Emptiness is judged without the marker text. If stripping removed the leading
                // marker, the whole trimmed remainder is tested instead.
                string content = notizTeil.StartsWith("--- LOG ---", StringComparison.Ordinal)
                    ? notizTeil.Substring("--- LOG ---".Length).Trim()
                    : notizTeil.Trim();

                // A marker followed only by whitespace counts as no log, which keeps HasLog false.
                _cachedLogText = string.IsNullOrWhiteSpace(content) ? string.Empty : notizTeil;
            }
            else
            {
                _cachedLogText = string.Empty;
            }

            _cachedLogTextSource = raw;
            return _cachedLogText;
        }
    }

    public bool HasLog => !string.IsNullOrEmpty(LogText);

    /// <summary>
    /// "PORTAL" is a fixed patient id for online bookings not yet assigned to a person, so such
    /// bookings, private and external appointments never count as having a patient.
    /// </summary>
    public bool HasPatient => !IsPrivate && !IsExternal && !string.IsNullOrWhiteSpace(Appointment?.PatientId) && Appointment?.PatientId != "PORTAL";

    /// <summary>Noch keiner Einzelperson zugeordnete Online-Buchung (Portal).</summary>
    public bool IsUnassignedOnlineBooking => Appointment?.PatientId == "PORTAL";

    /// <summary>
    /// Course-related flags all read as false or empty when Appointment is null.
    /// </summary>
    public bool IsGroupCourse => Appointment?.IsGroupCourse ?? false;
    public bool ShowSingleAppointmentActions => !IsGroupCourse;
    public bool HasCourseCapacityBadge => IsGroupCourse && !string.IsNullOrWhiteSpace(CourseCapacityBadge);

    public string CourseCapacityBadge { get; set; } = string.Empty;

    public string CourseBadgeBgHex { get; set; } = "#2E8B5CF6";
    public string CourseBadgeBorderHex { get; set; } = "#88A78BFA";
    public string CourseBadgeFgHex { get; set; } = "#EDE9FE";

    /// <summary>
    /// Each read parses the hex string again through CourseParticipantRowVm.ParseBrush, so changing
    /// a hex property takes effect on the next binding refresh.
    /// </summary>
    public Brush CourseBadgeBg => CourseParticipantRowVm.ParseBrush(CourseBadgeBgHex);
    public Brush CourseBadgeBorder => CourseParticipantRowVm.ParseBrush(CourseBadgeBorderHex);
    public Brush CourseBadgeFg => CourseParticipantRowVm.ParseBrush(CourseBadgeFgHex);

    public string CourseModeBadgeText => IsGroupCourse
        ? (Appointment?.IsOnlineCourse == true ? "💻 Online-Kurs" : "🏢 Präsenztermin")
        : string.Empty;

    /// <summary>
    /// Non-courses get an empty string, and a price of zero or less shows "Kostenfrei". Otherwise
    /// the course options JSON is parsed on every read and FormatCoursePriceLabel builds the label
    /// from price, start and end.
    /// </summary>
    public string CoursePriceDisplayText
    {
        get
        {
            if (!IsGroupCourse) return string.Empty;
            if (Appointment == null || Appointment.CoursePrice <= 0m) return "Kostenfrei";
            var o = CoursePortalOptionsModel.FromJson(Appointment.CourseOptionsJson);
            return o.FormatCoursePriceLabel(Appointment.CoursePrice, Appointment.StartTime, Appointment.EndTime, "Kostenfrei");
        }
    }

    public string CustomLocationName { get; set; } = string.Empty;
    public string CustomLocationColor { get; set; } = "#0F766E";

    public bool ShowCustomLocationBadge =>
        !IsExternal && !string.IsNullOrWhiteSpace(CustomLocationName);

    /// <summary>
    /// The billed badge appears only on single, non-private, non-external appointments whose entity
    /// is flagged as billed.
    /// </summary>
    public bool ShowBilledBadge => !IsGroupCourse && !IsPrivate && !IsExternal && (Appointment?.IsAbgerechnet ?? false);

    public string ToggleBilledMenuHeader => (Appointment?.IsAbgerechnet ?? false)
        ? "↩️ Als offen freigeben (Nicht abgerechnet)"
        : "✅ Als abgerechnet markieren";

    /// <summary>
    /// Builds one of three layouts: courses with optional location, capacity and price lines;
    /// private appointments with title and times; and patient appointments with the patient name
    /// and a billed line. The calendar name line is appended when CalendarName is set.
    /// </summary>
    public string ToolTipText
    {
        get
        {
            string kalenderInfo = !string.IsNullOrWhiteSpace(CalendarName) ? $"\n📅 {CalendarName}" : "";

            if (IsGroupCourse)
            {
                string kursOrt = ShowCustomLocationBadge ? "\n" + CustomLocationName : "";
                string kursAuslastung = !string.IsNullOrWhiteSpace(CourseCapacityBadge) ? "\n" + CourseCapacityBadge : "";
                // The price line is left out for free courses and uses N2 formatting in the
                // current culture, such as "Preis: 25,00 €" under German settings.
                string kursPreis = (Appointment != null && Appointment.CoursePrice > 0) ? $"\nPreis: {Appointment.CoursePrice:N2} €" : "";
                return $"🎓 {Appointment?.Titel}\n{Appointment?.StartTime:HH:mm} - {Appointment?.EndTime:HH:mm}{kursOrt}{kursAuslastung}{kursPreis}{kalenderInfo}";
            }

            string abgerechnetInfo = ShowBilledBadge ? "\n✅ Bereits abgerechnet" : "";
            return IsPrivate
                ? $"{Appointment.Titel}\n{Appointment.StartTime:HH:mm} - {Appointment.EndTime:HH:mm}{kalenderInfo}"
                : $"{Appointment.Titel}\n{PatientName}\n{Appointment.StartTime:HH:mm} - {Appointment.EndTime:HH:mm}{kalenderInfo}{abgerechnetInfo}";
        }
    }

    /// <summary>
    /// Compared against the clock at read time, and RefreshUI does not re-raise it, so it updates
    /// only when bindings re-read it.
    /// </summary>
    public bool IsPast => Appointment.StartTime < DateTime.Now;

    /// <summary>
    /// Month cells show the course title with a cap icon, the title for private appointments and
    /// the patient name otherwise.
    /// </summary>
    public string MonthViewText => IsGroupCourse ? $"🎓 {Appointment.Titel}" : (IsPrivate ? Appointment.Titel : PatientName);

    /// <summary>
    /// Hides the title line when it would repeat the main text, comparing trimmed text
    /// case-insensitively. For a private appointment MonthViewText is the title itself, so the line
    /// stays hidden.
    /// </summary>
    public bool ShowTitleLine => !IsGroupCourse
        && !string.Equals(MonthViewText?.Trim(), Appointment?.Titel?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kompakte Wochenkarte: Personenname und Titel in einer Zeile mit Trenn-Punkt.
    /// </summary>
    public bool HasCompactInlineSubtitle =>
        IsCompactWeekCard
        && ShowTitleLine
        && !string.IsNullOrWhiteSpace(Appointment?.Titel);

    /// <summary>
    /// The separator pads its dot with two spaces on each side and is empty whenever no inline
    /// subtitle is shown.
    /// </summary>
    public string CompactSeparatorText => HasCompactInlineSubtitle ? "  ·  " : string.Empty;

    public string CompactSubtitleText => HasCompactInlineSubtitle ? (Appointment.Titel ?? "").Trim() : string.Empty;

    /// <summary>Zweite Zeile „Titel“ nur wenn nicht kompakt-inline.</summary>
    public bool ShowSecondTitleLine => !IsCompactWeekCard && ShowTitleLine;

    /// <summary>Notizzeile unter dem Titel nur in großen Wochenkarten.</summary>
    public string EffectiveCleanNotes => IsCompactWeekCard ? string.Empty : CleanNotes;

    [ObservableProperty]
    private bool _isCompactWeekCard;

    /// <summary>
    /// Generated hook that re-raises notifications for the properties derived from the compact
    /// flag, which would otherwise keep showing stale values after the card size changes.
    /// </summary>
    partial void OnIsCompactWeekCardChanged(bool value)
    {
        OnPropertyChanged(nameof(CompactSeparatorText));
        OnPropertyChanged(nameof(CompactSubtitleText));
        OnPropertyChanged(nameof(ShowSecondTitleLine));
        OnPropertyChanged(nameof(EffectiveCleanNotes));
    }

    /// <summary>
    /// All-day entries show "Ganztägig" instead of a start time, and the list variant appends "Uhr"
    /// to the time.
    /// </summary>
    public string DisplayTime => IsAllDay ? "Ganztägig" : $"{Appointment.StartTime:HH:mm}";
    public string DisplayTimeList => IsAllDay ? "Ganztägig" : $"{Appointment.StartTime:HH:mm} Uhr";

    /// <summary>
    /// Call after editing the wrapped entity, because its fields raise no notifications of their
    /// own.
    /// </summary>
    public void RefreshUI()
    {
        // Nulling the cache sources forces CleanNotes and LogText to recompute on the next read,
        // even when the notes string is unchanged.
        _cachedCleanNotesSource = null;
        _cachedLogTextSource = null;

        OnPropertyChanged(nameof(HasPatient));
        OnPropertyChanged(nameof(ShowBilledBadge));
        OnPropertyChanged(nameof(ToggleBilledMenuHeader));
        OnPropertyChanged(nameof(ToolTipText));
        OnPropertyChanged(nameof(MonthViewText));
        OnPropertyChanged(nameof(DisplayTime));
        OnPropertyChanged(nameof(DisplayTimeList));
        OnPropertyChanged(nameof(ShowUltraLocationBadge));
        OnPropertyChanged(nameof(UltraLocationBadge));
        OnPropertyChanged(nameof(UltraLocationBadgeBackground));
        OnPropertyChanged(nameof(CleanNotes));
        OnPropertyChanged(nameof(ShowTitleLine));
        OnPropertyChanged(nameof(CompactSeparatorText));
        OnPropertyChanged(nameof(CompactSubtitleText));
        OnPropertyChanged(nameof(ShowSecondTitleLine));
        OnPropertyChanged(nameof(EffectiveCleanNotes));
    

    }

    /// <summary>
    /// Depends on the static AppSession.IsUltra flag and on a non-empty patient id, which includes
    /// "PORTAL" bookings.
    /// </summary>
    public bool ShowUltraLocationBadge => AppSession.IsUltra && !IsExternal && Appointment != null && !string.IsNullOrEmpty(Appointment.PatientId);

    /// <summary>
    /// House calls show the visit location name, or "Auswärts" when that name is blank; other
    /// appointments show "Praxis". A null entity gives an empty badge.
    /// </summary>
    public string UltraLocationBadge =>
        Appointment == null
            ? string.Empty
            : Appointment.IsHouseCall
                ? (!string.IsNullOrWhiteSpace(Appointment.VisitLocationName) ? "🚗 " + Appointment.VisitLocationName : "🚗 Auswärts")
                : "🏠 Praxis";

    /// <summary>
    /// The colour follows the same house call flag as the badge text, and a null entity falls to
    /// the practice colour.
    /// </summary>
    public string UltraLocationBadgeBackground =>
        Appointment?.IsHouseCall == true
            ? "#1D4ED8"
            : "#0F766E";
}

public partial class CalendarFilterChipModel : ObservableObject
{
    /// <summary>
    /// Filter chip for one calendar. Only IsVisible notifies, so toggling a chip updates bindings
    /// while id, name and colour are set once.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#4CAF50";

    [ObservableProperty]
    private bool _isVisible = true;
}

/// <summary>
/// Plain data holder without change notification for a selectable Google calendar, including its
/// default room and owner ids.
/// </summary>
public class GoogleCalendarOptionModel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#4285F4";
    public string DefaultRoomId { get; set; } = string.Empty;
    public string DefaultOwnerUserId { get; set; } = string.Empty;
}

public partial class BufferDisplayModel : ObservableObject
{
    /// <summary>
    /// Geometry of a buffer block beside an appointment in the week view notifies bindings, while
    /// the tooltip text is a plain property.
    /// </summary>
    [ObservableProperty] private Thickness _weekViewMargin;
    [ObservableProperty] private double _weekViewHeight;
    [ObservableProperty] private double _weekViewWidth;

    public string ToolTipText { get; set; } = string.Empty;
}

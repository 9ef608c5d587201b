/*
 * Holds the data and display models for the practice app: invoice and pass-card templates, tags,
 * partners, document templates, patient timeline entries, email history, online-booking settings
 * and services, treatment plans, invoice status views and course session dates. Classes deriving
 * from ObservableObject raise change notifications through SetProperty, and several setters also
 * re-raise notifications for computed properties that read the changed value, so bound views
 * refresh them. Computed display values carry JsonIgnore, so only the stored fields go through
 * System.Text.Json. PatientInvoiceDisplayModel reads static payment settings that
 * ApplyPraxisSettings fills, so those should be applied before invoice status or amounts are read.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PraxismanagerV2.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// A reusable set of line items; Name and IsGlobal raise change notifications, while Items is a
    /// plain List whose additions and removals notify nothing.
    /// </summary>
    public class InvoiceTemplate : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// A fresh GUID in "N" format, 32 hex digits without hyphens, is generated per new
        /// instance; deserialization overwrites it through the public setter.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        private string _name = string.Empty;

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        private bool _isGlobal = false;
        public bool IsGlobal { get => _isGlobal; set => SetProperty(ref _isGlobal, value); }
        public List<LeistungItem> Items { get; set; } = new List<LeistungItem>();
    }

    /// <summary>
    /// A multi-session card template; the setters below re-raise every computed label that reads
    /// the changed field, and edits inside Items need NotifySummaryChanged because the list itself
    /// notifies nothing.
    /// </summary>
    public class PassCardTemplate : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        private string _name = "Neue 10er-Karte";
        public string Name
        {
            get => _name;
            set
            {
                // SetProperty returns true only when the value actually changed, so the dependent
                // DropdownLabel notification is skipped for same-value assignments.
                if (SetProperty(ref _name, value))
                {
                    OnPropertyChanged(nameof(DropdownLabel));
                }
            }
        }

        private string _cardType = "Prepaid";
        public string CardType
        {
            get => _cardType;
            set
            {
                // Only when CardType really changes are the mode flags and the derived labels
                // re-announced, so views bound to IsPrepaid or IsPostpaidSeries update together.
                if (SetProperty(ref _cardType, value))
                {
                    OnPropertyChanged(nameof(IsPrepaid));
                    OnPropertyChanged(nameof(IsPostpaidSeries));
                    OnPropertyChanged(nameof(ModeBadgeText));
                    OnPropertyChanged(nameof(SummaryText));
                    OnPropertyChanged(nameof(DropdownLabel));
                }
            }
        }

        private int _totalSessions = 10;
        public int TotalSessions
        {
            get => _totalSessions;
            set
            {
                // Clamps to the range 2..200 before storing, so 1 becomes 2, 250 becomes 200 and
                // 10 stays 10; deserialization also passes through this setter and is clamped the
                // same way.
                int newValue = value < 2 ? 2 : (value > 200 ? 200 : value);
                if (SetProperty(ref _totalSessions, newValue))
                {
                    OnPropertyChanged(nameof(EffectiveTotalAmount));
                    OnPropertyChanged(nameof(SummaryText));
                    OnPropertyChanged(nameof(DropdownLabel));
                }
            }
        }

        private decimal _prepaidTotalAmount;
        public decimal PrepaidTotalAmount
        {
            get => _prepaidTotalAmount;
            set
            {
                if (SetProperty(ref _prepaidTotalAmount, value))
                {
                    OnPropertyChanged(nameof(EffectiveTotalAmount));
                    OnPropertyChanged(nameof(SummaryText));
                    OnPropertyChanged(nameof(DropdownLabel));
                }
            }
        }

        private string _defaultDiagnose = string.Empty;
        public string DefaultDiagnose { get => _defaultDiagnose; set => SetProperty(ref _defaultDiagnose, value); }

        public List<LeistungItem> Items { get; set; } = new List<LeistungItem>();

        private bool _isGlobal = false;
        public bool IsGlobal { get => _isGlobal; set => SetProperty(ref _isGlobal, value); }

        /// <summary>
        /// Any CardType other than "PostpaidSeries", compared ignoring case, counts as prepaid,
        /// including empty or unknown strings; the setter writes one of the two canonical strings
        /// through CardType so its notifications fire.
        /// </summary>
        [JsonIgnore]
        public bool IsPrepaid
        {
            get => !string.Equals(_cardType, "PostpaidSeries", StringComparison.OrdinalIgnoreCase);
            set => CardType = value ? "Prepaid" : "PostpaidSeries";
        }

        /// <summary>
        /// Pure inverse of IsPrepaid in both directions, so only CardType is stored and serialized.
        /// </summary>
        [JsonIgnore]
        public bool IsPostpaidSeries
        {
            get => !IsPrepaid;
            set => IsPrepaid = !value;
        }

        [JsonIgnore]
        public string ModeBadgeText => IsPrepaid ? "🎟️ Vorkasse-Karte" : "📋 Behandlungsserie";

        /// <summary>
        /// Sums the items on every read with no caching, which is why NotifySummaryChanged exists
        /// to tell bindings to read it again.
        /// </summary>
        [JsonIgnore]
        public decimal CalculatedItemsSum
        {
            get
            {
                if (Items == null || Items.Count == 0) return 0m;
                decimal sum = 0m;
                foreach (var item in Items)
                {
                    // Each item adds Preis × Menge × Faktor, with a zero or negative Menge or
                    // Faktor counted as 1; for example Preis 20 with Menge 0 and Faktor 2.3 adds
                    // 46, and the total is rounded once to two decimals with midpoints going away
                    // from zero.
                    sum += item.Preis * (item.Menge <= 0 ? 1m : item.Menge) * (item.Faktor <= 0 ? 1m : item.Faktor);
                }
                return Math.Round(sum, 2, MidpointRounding.AwayFromZero);
            }
        }

        [JsonIgnore]
        public decimal EffectiveTotalAmount => CalculatedItemsSum;

        [JsonIgnore]
        public string SummaryText
        {
            get
            {
                // A null Items list counts as zero and gives "0 Leistungen"; only a count of
                // exactly one uses the singular form.
                int count = Items?.Count ?? 0;
                string itemsText = count == 1 ? "1 Leistung" : $"{count} Leistungen";
                // N2 formats with the current culture, so under a German culture a sum of 1234.5
                // shows as "1.234,50".
                return $"{itemsText} · {CalculatedItemsSum:N2} € / Termin";
            }
        }

        [JsonIgnore]
        public string DropdownLabel => $"{Name} ({CalculatedItemsSum:N2} € / Termin)";

        /// <summary>
        /// Callers should invoke this after adding, removing or editing entries in Items, since
        /// neither the List nor this class notices such changes on its own.
        /// </summary>
        public void NotifySummaryChanged()
        {
            OnPropertyChanged(nameof(CalculatedItemsSum));
            OnPropertyChanged(nameof(EffectiveTotalAmount));
            OnPropertyChanged(nameof(SummaryText));
            OnPropertyChanged(nameof(DropdownLabel));
        }
    }

    /// <summary>
    /// A named tag with a hex colour string; the colour is stored without validation, and Hex
    /// mirrors ColorHex and is re-announced whenever ColorHex changes.
    /// </summary>
    public class TagItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private string _name = string.Empty;
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        private string _colorHex = "#E0E0E0";
        public string ColorHex 
        { 
            get => _colorHex; 
            set
            {
                if (SetProperty(ref _colorHex, value))
                {
                    OnPropertyChanged(nameof(Hex));
                }
            }
        }

        [JsonIgnore]
        public string Hex => ColorHex;
    }

    /// <summary>
    /// An observable partner record whose three text fields each notify on change; Id is generated
    /// as in the templates above.
    /// </summary>
    public class PartnerItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        private string _name = string.Empty;
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        private string _kontakt = string.Empty;
        public string Kontakt { get => _kontakt; set => SetProperty(ref _kontakt, value); }

        private string _notizen = string.Empty;
        public string Notizen { get => _notizen; set => SetProperty(ref _notizen, value); }
    }

    /// <summary>
    /// A plain, non-observable contract reference that carries its own Title, Content and Base64
    /// logo next to TemplateId; RequiresSignature defaults to true here and selects which KindText
    /// line is shown.
    /// </summary>
    public class BookingContractRef
    {
        public string TemplateId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        public bool RequiresSignature { get; set; } = true;
        public string LogoBase64 { get; set; } = "";

        [JsonIgnore]
        public string KindText =>
            RequiresSignature ? "✍ Mit digitaler Unterschrift" : "📄 Info-Dokument (ohne Unterschrift)";
    }

    /// <summary>
    /// An observable document template; unlike BookingContractRef, RequiresSignature defaults to
    /// false here.
    /// </summary>
    public class DocumentTemplateItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        private string _title = string.Empty;
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        private string _content = string.Empty;
        public string Content { get => _content; set => SetProperty(ref _content, value); }

        private bool _requiresSignature;
        public bool RequiresSignature { get => _requiresSignature; set => SetProperty(ref _requiresSignature, value); }
    }

    /// <summary>
    /// A timeline entry whose Age, Year, EndAge and EndYear are all nullable, so any of them may be
    /// absent; CalculatedAge, CalculatedYear and Note are not serialized and are left for callers
    /// to fill.
    /// </summary>
    public class TimelineEventModel
    {
        public int? Age { get; set; }
        public int? Year { get; set; }
        public int? EndAge { get; set; }
        public int? EndYear { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public string Event { get; set; } = string.Empty;
        public bool Marked { get; set; } = false;
        public bool IsOnset { get; set; } = false;

        [JsonIgnore]
        public string CategoryColor
        {
            get
            {
                // Empty or whitespace events and events without a known bracketed prefix get the
                // same green as the lifestyle category.
                if (string.IsNullOrWhiteSpace(this.Event)) return "#5A8F69";
                // Lower-casing with the current culture makes the substring checks ignore case;
                // the first matching prefix wins, so "[Hormone / Immunsystem] Schilddrüse" yields
                // "#0277BD".
                string lowerEvent = this.Event.ToLower();
                if (lowerEvent.Contains("[psychische belastungen")) return "#6D28D9"; 
                if (lowerEvent.Contains("[körperliche erkrankungen")) return "#EF4444"; 
                if (lowerEvent.Contains("[operationen / unfälle")) return "#8D6E63"; 
                if (lowerEvent.Contains("[hormone / immunsystem")) return "#0277BD"; 
                if (lowerEvent.Contains("[toxine / impfungen")) return "#D97706"; 
                if (lowerEvent.Contains("[lebensstil")) return "#5A8F69"; 
                return "#5A8F69";
            }
        }

        [JsonIgnore]
        public int CalculatedAge { get; set; }

        [JsonIgnore]
        public int CalculatedYear { get; set; }

        [JsonIgnore]
        public PatientNoteEntity? Note { get; set; }
    }

    /// <summary>
    /// One column of the timeline at a given age, holding the events placed there; the label is
    /// hidden unless ShowLabel is set.
    /// </summary>
    public class TimelineColumnModel
    {
        public int Age { get; set; }
        public bool ShowLabel { get; set; } = false;
        public List<TimelineEventModel> Events { get; set; } = new List<TimelineEventModel>();

        public string ToolTipText => $"Alter: {Age} Jahre";
    }

    /// <summary>
    /// A coloured age span from FromAge to ToAge, both defaulting to 0; the attached Note is not
    /// serialized.
    /// </summary>
    public class TimelinePhaseModel
    {
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = "#0EA5E9";
        public int FromAge { get; set; } = 0;
        public int ToAge { get; set; } = 0;

        [JsonIgnore]
        public PatientNoteEntity? Note { get; set; }
    }

    /// <summary>
    /// Records one sent or failed email; the badge and info texts take their date and time from the
    /// linked Note, and a null Note makes those parts of the text empty because an interpolated
    /// null prints nothing.
    /// </summary>
    public class EmailHistoryModel
    {
        public string Subject { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public string Attachments { get; set; } = string.Empty;
        public string Status { get; set; } = "Gesendet"; // "Gesendet" oder "Fehlgeschlagen"
        public string StatusDetails { get; set; } = string.Empty;
        public string ToEmail { get; set; } = string.Empty;

        [JsonIgnore]
        public PatientNoteEntity? Note { get; set; }

        /// <summary>
        /// Only "Fehlgeschlagen", ignoring case, counts as failed; any other Status, including an
        /// empty one, is shown as sent.
        /// </summary>
        [JsonIgnore]
        public bool IsFailed => string.Equals(Status, "Fehlgeschlagen", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public string StatusBadgeText => IsFailed
            ? $"❌ Nicht gesendet · {Note?.CreatedAt:dd.MM.yyyy HH:mm}"
            : $"✓ Gesendet · {Note?.CreatedAt:dd.MM.yyyy HH:mm}";

        [JsonIgnore]
        public string StatusInfoText
        {
            get
            {
                // Chooses among four messages: sent with or without a recipient address, and
                // failed with or without StatusDetails appended.
                if (!IsFailed)
                {
                    bool hasTo = !string.IsNullOrWhiteSpace(ToEmail);
                    if (!hasTo)
                        return $"Status: Erfolgreich an E-Mail-Postausgang übergeben am {Note?.CreatedAt:dd.MM.yyyy} um {Note?.CreatedAt:HH:mm} Uhr";
                    else
                        return $"Status: Erfolgreich an E-Mail-Postausgang übergeben am {Note?.CreatedAt:dd.MM.yyyy} um {Note?.CreatedAt:HH:mm} Uhr (an {ToEmail})";
                }
                else
                {
                    bool hasDetails = !string.IsNullOrWhiteSpace(StatusDetails);
                    if (hasDetails)
                        return $"Versand fehlgeschlagen am {Note?.CreatedAt:dd.MM.yyyy} um {Note?.CreatedAt:HH:mm} Uhr: {StatusDetails}";
                    else
                        return $"Versand fehlgeschlagen am {Note?.CreatedAt:dd.MM.yyyy} um {Note?.CreatedAt:HH:mm} Uhr.";
                }
            }
        }
        [JsonIgnore]
        public bool HasAttachments => !string.IsNullOrWhiteSpace(Attachments);
    }

    /// <summary>
    /// Mixes observable properties with plain auto-properties; only the ones written through
    /// SetProperty raise change notifications, so changes to the others do not refresh bound views.
    /// </summary>
    public class OnlineBookingSettings : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public const string DefaultReservationNoticeText = "Mit dem Absenden reservieren Sie kostenfrei ein Zeitfenster. Der eigentliche Behandlungs- bzw. Dienstleistungsvertrag kommt erst vor Ort in der Praxis zustande.";

        public bool IsActive { get; set; } = false;

        private string _bookingLinkSlug = string.Empty;
        public string BookingLinkSlug
        {
            get => _bookingLinkSlug;
            // Null is stored as an empty string, so reading the slug through this setter never
            // yields null; ReservedSlug and the policy texts below follow the same rule.
            set => SetProperty(ref _bookingLinkSlug, value ?? string.Empty);
        }

        private string _reservedSlug = string.Empty;
        public string ReservedSlug
        {
            get => _reservedSlug;
            set => SetProperty(ref _reservedSlug, value ?? string.Empty);
        }

        public bool StaffScheduleMigrated { get; set; } = false;
        public bool AllowAnyStaff { get; set; } = true;
        public int MaxAppointmentsPerDay { get; set; } = 0;
        public int BufferTimeMinutes { get; set; } = 15;
        public int LeadTimeHours { get; set; } = 24;
        public int RescheduleDeadlineHours { get; set; } = 24;
        public int CancelDeadlineHours { get; set; } = 24;
        public int MaxAdvanceBookingWeeks { get; set; } = 12;
        public bool AllowCompanionManageManualAppointments { get; set; } = true;
        public bool IgnoreGoogleCalendar { get; set; } = false;
        private bool _allowPassCards = true;
        public bool AllowPassCards { get => _allowPassCards; set => SetProperty(ref _allowPassCards, value); }
        private bool _requireManualApproval = false;
        public bool RequireManualApproval
        {
            get => _requireManualApproval;
            set
            {
                if (SetProperty(ref _requireManualApproval, value))
                {
                    OnPropertyChanged(nameof(IsDirectReservationMode));
                }
            }
        }

        /// <summary>
        /// Not serialized and derived from RequireManualApproval; the setter only acts when set to
        /// true while approval is required, and assigning false is ignored, so approval can only be
        /// switched on through RequireManualApproval.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsDirectReservationMode
        {
            get => !_requireManualApproval;
            set
            {
                if (value && _requireManualApproval)
                {
                    // Going through the property rather than the field makes both
                    // RequireManualApproval and IsDirectReservationMode raise their notifications.
                    RequireManualApproval = false;
                }
            }
        }
        public bool RequireBirthdate { get; set; } = false;

        /// <summary>
        /// Starts with the default notice, but assigning null stores an empty string rather than
        /// restoring the default text.
        /// </summary>
        private string _reservationNoticeText = DefaultReservationNoticeText;
        public string ReservationNoticeText
        {
            get => _reservationNoticeText;
            set => SetProperty(ref _reservationNoticeText, value ?? string.Empty);
        }

        public string SuccessMessage { get; set; } = "Vielen Dank! Ihre Terminreservierung ist eingegangen.";
        public string ConfirmationEmailText { get; set; } = "";

        private string _withdrawalPolicyText = string.Empty;
        public string WithdrawalPolicyText
        {
            get => _withdrawalPolicyText;
            set => SetProperty(ref _withdrawalPolicyText, value ?? string.Empty);
        }

        private string _withdrawalPolicyUrl = string.Empty;
        public string WithdrawalPolicyUrl { get => _withdrawalPolicyUrl; set => SetProperty(ref _withdrawalPolicyUrl, value ?? string.Empty); }

        public string CancellationMessage { get; set; } = "Ihr Termin wurde erfolgreich storniert.";
        public string PrivacyPolicyUrl { get; set; } = string.Empty;
        public string ImprintUrl { get; set; } = string.Empty;

        private string _themeColor = "#10B981";
        public string ThemeColor
        {
            get => _themeColor;
            // Null falls back to the default colour, and ThemeGradientStyle below falls back to
            // "Keiner"; ThemeGradientIntensity accepts any integer without clamping.
            set => SetProperty(ref _themeColor, value ?? "#10B981");
        }

        private string _themeGradientStyle = "Keiner";
        public string ThemeGradientStyle
        {
            get => _themeGradientStyle;
            set => SetProperty(ref _themeGradientStyle, value ?? "Keiner");
        }

        private int _themeGradientIntensity = 50;
        public int ThemeGradientIntensity
        {
            get => _themeGradientIntensity;
            set => SetProperty(ref _themeGradientIntensity, value);
        }
        public bool AllowParallelRooms { get; set; } = false;
        public bool AllowPartialCourseCancellation { get; set; } = false;

        public ObservableCollection<BookingService> Services { get; set; } = new ObservableCollection<BookingService>();
        /// <summary>
        /// Has no initializer and is filled by the constructor.
        /// </summary>
        public ObservableCollection<WeeklyScheduleDay> WeeklySchedule { get; set; }

        public OnlineBookingSettings()
        {
            // Seeds seven days starting with Monday, numbering Monday to Saturday as 1 to 6 and
            // Sunday as 0 like System.DayOfWeek; Monday to Friday start active and the weekend
            // starts inactive.
            WeeklySchedule = new ObservableCollection<WeeklyScheduleDay>
            {
                new WeeklyScheduleDay { DayOfWeek = 1, DayName = "Montag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 2, DayName = "Dienstag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 3, DayName = "Mittwoch", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 4, DayName = "Donnerstag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 5, DayName = "Freitag", IsActive = true },
                new WeeklyScheduleDay { DayOfWeek = 6, DayName = "Samstag", IsActive = false },
                new WeeklyScheduleDay { DayOfWeek = 0, DayName = "Sonntag", IsActive = false }
            };
        }
    }

    /// <summary>
    /// A plain, non-observable bookable service; the Override* flags sit next to the Custom* values
    /// that share their names, and OverrideLeadTime is the only override that defaults to true.
    /// </summary>
    public class BookingService
    {
        public bool IsOnlineAppointment { get; set; } = false;
        public bool CreateTeamsLink { get; set; } = false;
        public bool CreateZoomLink { get; set; } = false;
        public bool HasDetails { get; set; } = false;
        public bool OverrideCancelDeadline { get; set; } = false;
        public bool OverrideRescheduleDeadline { get; set; } = false;
        public bool RestrictDays { get; set; } = false;
        public bool AllowSaturday { get; set; } = false;
        public bool AllowSunday { get; set; } = false;
        public bool RestrictTimes { get; set; } = false;
        public int BufferBeforeMinutes { get; set; } = 0;
        public int BufferAfterMinutes { get; set; } = 0;
        public bool OverrideEmailText { get; set; } = false;
        public bool AttachDocuments { get; set; } = false;
        public bool AttachAnamnese { get; set; } = false;
        public bool UseStaffSchedule { get; set; } = false;
        public bool CreateTeamsMeeting { get; set; } = false;

        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public int DurationMinutes { get; set; } = 60;

        public List<string> SuitableRoomIds { get; set; } = new List<string>();
        public List<string> SuitableLocationIds { get; set; } = new List<string>();

        public string Price { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string DetailsHtml { get; set; } = string.Empty;

        public int CustomCancelDeadlineHours { get; set; } = 72;
        public int CustomRescheduleDeadlineHours { get; set; } = 72;

        public bool OverrideLeadTime { get; set; } = true;
        public int CustomLeadTimeHours { get; set; } = 24;

        /// <summary>
        /// The day restriction exists both as the AllowedDays number list and as the separate
        /// per-weekday flags, and the two are kept side by side without being synchronized here.
        /// </summary>
        public List<int> AllowedDays { get; set; } = new List<int>();
        public bool AllowMonday { get; set; } = true;
        public bool AllowTuesday { get; set; } = true;
        public bool AllowWednesday { get; set; } = true;
        public bool AllowThursday { get; set; } = true;
        public bool AllowFriday { get; set; } = true;
        public string RestrictedStartTime { get; set; } = "09:00";
        public string RestrictedEndTime { get; set; } = "12:00";
        public string CustomEmailText { get; set; } = string.Empty;
        /// <summary>
        /// A single attached PDF as name plus Base64 coexists with the AttachedPdfs list.
        /// </summary>
        public string AttachedPdfName { get; set; } = "";
        public string AttachedPdfBase64 { get; set; } = "";
        public List<PdfAttachment> AttachedPdfs { get; set; } = new();
        public List<string> DocumentTemplateIds { get; set; } = new List<string>();
        public List<BookingContractRef> AttachedContracts { get; set; } = new();
        public List<ServiceStaffEntry> StaffSchedules { get; set; } = new List<ServiceStaffEntry>();
        public string RoomId { get; set; } = string.Empty;
    }

    /// <summary>
    /// A weekday with two time windows held as "HH:mm" strings, which are not parsed here; the
    /// defaults are 08:00 to 12:00 and 13:00 to 17:00.
    /// </summary>
    public class WeeklyScheduleDay
    {
        public int DayOfWeek { get; set; } = 0;
        public string DayName { get; set; } = string.Empty;
        public bool IsActive { get; set; } = false;
        public string StartTime { get; set; } = "08:00";
        public string EndTime { get; set; } = "12:00";
        public string StartTime2 { get; set; } = "13:00";
        public string EndTime2 { get; set; } = "17:00";
    }

    public class PlanData
    {
        public string Title { get; set; } = "Behandlungsplan";
        public string Einleitungstext { get; set; } = string.Empty;
        public string Schlusstext { get; set; } = string.Empty;

        /// <summary>
        /// Reads return Schlusstext, while null or empty writes are ignored, so this alias can
        /// never clear Schlusstext; it is not serialized, so only Schlusstext is stored.
        /// </summary>
        [JsonIgnore]
        public string AffiliateText 
        { 
            get => Schlusstext; 
            set { if (!string.IsNullOrEmpty(value)) Schlusstext = value; } 
        }
        
        public List<PlanItem> Items { get; set; } = new List<PlanItem>();
        public bool ShowLinksAsQrCode { get; set; } = false;
    }

    public class PlanItem
    {
        public string Kategorie { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ItemType { get; set; } = "Medication";
        public string PZN { get; set; } = string.Empty;
        public string Menge { get; set; } = string.Empty;
        public string Dosierung { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;

        /// <summary>
        /// Delegates to RezeptItem.ResolveEffectiveLink with Link and Description, and is excluded
        /// from both the XML and the JSON serializers.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool HasLink => !string.IsNullOrWhiteSpace(RezeptItem.ResolveEffectiveLink(Link, Description));
    }

    /// <summary>
    /// Wraps an InvoiceEntity for display and recomputes every status and amount on each read; the
    /// three static settings are shared by all instances in the process.
    /// </summary>
    public class PatientInvoiceDisplayModel
    {
        public static int ZahlungszielTage { get; set; } = 14;
        public static int MahngebuehrAbStufe { get; set; } = 2;
        public static decimal StandardMahngebuehr { get; set; } = 5.00m;

        /// <summary>
        /// A null argument leaves the current values unchanged; a non-positive term or level falls
        /// back to 14 or 2, and a negative fee falls back to 5.00, while a fee of 0 is accepted.
        /// </summary>
        public static void ApplyPraxisSettings(PracticeSettingsModel? praxis)
        {
            if (praxis == null) return;
            ZahlungszielTage = praxis.ZahlungszielTage > 0 ? praxis.ZahlungszielTage : 14;
            MahngebuehrAbStufe = praxis.MahngebuehrAbStufe > 0 ? praxis.MahngebuehrAbStufe : 2;
            StandardMahngebuehr = praxis.Mahngebuehr >= 0m ? praxis.Mahngebuehr : 5.00m;
        }

        public InvoiceEntity? Invoice { get; set; }

        [JsonIgnore]
        public decimal EffectiveMahngebuehr 
        { 
            get 
            {
                // The fee applies only from reminder level MahngebuehrAbStufe upward, so with the
                // defaults level 1 gives 0 and level 2 gives 5.00; canceled, Storno and waived
                // invoices give 0.
                if (Invoice == null || Invoice.IsCanceled || Invoice.Zahlart == "Storno" || Invoice.ReminderLevel < MahngebuehrAbStufe || Invoice.IsMahngebuehrErlassen)
                    return 0m;
                return StandardMahngebuehr;
            }
        }

        public string PatientName { get; set; } = string.Empty;

        [JsonIgnore]
        public bool IsOffen
        {
            get
            {
                // An invoice is open only if it has a positive remainder, is neither canceled nor
                // a Storno document, and its number does not start with "ENTWURF" ignoring case; a
                // null number is treated as empty.
                if (Invoice == null || OffenerBetrag <= 0 || Invoice.IsCanceled || Invoice.Zahlart == "Storno") return false;
                string num = Invoice.RechnungsNummer ?? string.Empty;
                if (num.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
        }

        [JsonIgnore]
        public decimal OffenerBetrag
        {
            get
            {
                if (Invoice == null || Invoice.IsCanceled || Invoice.Zahlart == "Storno") return 0m;
                // SummeBrutto 100 plus a level-2 fee of 5 minus 60 paid leaves 45; overpayment is
                // clamped to 0 instead of going negative.
                return Math.Max(0m, Invoice.SummeBrutto + EffectiveMahngebuehr - Invoice.BetragBezahlt);
            }
        }

        [JsonIgnore]
        public bool IsOverdue => IsOffen && DaysOverdue > 0;
        
        /// <summary>
        /// An invoice with any reminder level above 0 counts here even before its due date has
        /// passed.
        /// </summary>
        [JsonIgnore]
        public bool IsOverdueOrReminded => IsOffen && (IsOverdue || (Invoice != null && Invoice.ReminderLevel > 0));
        
        [JsonIgnore]
        public bool IsOpenNotOverdue => IsOffen && !IsOverdueOrReminded;

        [JsonIgnore]
        public string Status
        {
            get
            {
                // The order of checks decides the label: cancellation first, then paid, then
                // reminders before overdue, so an overdue invoice that has been reminded shows
                // "Mahnung (n)".
                if (Invoice == null) return "";
                if (Invoice.IsCanceled) return "Storniert";
                if (Invoice.Zahlart == "Storno") return "Storno-Beleg";
                if (!IsOffen) return "Bezahlt";
                if (Invoice.ReminderLevel > 0) return $"Mahnung ({Invoice.ReminderLevel})";
                if (IsOverdue) return "Überfällig";
                return "Offen";
            }
        }

        [JsonIgnore]
        public string StatusColor
        {
            get
            {
                // Follows the same order as Status, with "Gray" as a named colour only when no
                // invoice is set.
                if (Invoice == null) return "Gray";
                if (Invoice.IsCanceled) return "#C62828";
                if (Invoice.Zahlart == "Storno") return "#C62828";
                if (!IsOffen) return "#2E7D32";
                if (IsOverdueOrReminded) return "#D32F2F";
                return "#D97706";
            }
        }

        [JsonIgnore]
        public int DaysOverdue
        {
            get
            {
                if (Invoice == null) return 0;
                // The due date is the invoice date plus ZahlungszielTage days; with a 14-day term,
                // an open invoice reads 3 days overdue three days after the due date and 0 on the
                // due date itself, because the comparison is strict.
                var faelligkeit = Invoice.RechnungsDatum.Date.AddDays(ZahlungszielTage);
                if (DateTime.Today > faelligkeit && IsOffen)
                {
                    return (DateTime.Today - faelligkeit).Days;
                }
                return 0;
            }
        }

        [JsonIgnore]
        public string ReminderStatusText
        {
            get
            {
                if (Invoice == null) return "";
                // Level 0 reads "Fällig"; higher levels show the level and the day and month of
                // ReminderSentDate.
                if (Invoice.ReminderLevel == 0) return "Fällig";
                return $"Stufe {Invoice.ReminderLevel} (am {Invoice.ReminderSentDate:dd.MM.})";
            }
        }

        [JsonIgnore]
        public string StatusText => Status;

        /// <summary>
        /// The invoice passed here can later be replaced, including with null, through the public
        /// setter, which is why each getter checks for a null Invoice.
        /// </summary>
        public PatientInvoiceDisplayModel(InvoiceEntity invoice)
        {
            Invoice = invoice;
        }
    }

    /// <summary>
    /// SizeBytes is stored separately and is not derived from the Base64 content.
    /// </summary>
    public class PdfAttachment
    {
        public string Name { get; set; } = string.Empty;
        public string Base64 { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
    }

    public class DocumentColorCategoryItem
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string ColorHex { get; set; } = "#8D5B4C";
    }

    /// <summary>
    /// Einzel-Tag einer Kursserie mit eigenen Zeiten.
    /// </summary>
    public class CourseSessionDateItem
    {
        public string DateIso { get; set; } = string.Empty;
        public string StartTime { get; set; } = string.Empty;
        public string EndTime { get; set; } = string.Empty;
        public string LinkedAppointmentId { get; set; } = string.Empty;

        /// <summary>
        /// Parses DateIso only in the exact invariant "yyyy-MM-dd" form and falls back to today's
        /// date for empty or otherwise formatted values instead of throwing; StartTime and EndTime
        /// stay unparsed strings.
        /// </summary>
        [JsonIgnore]
        public DateTime ParsedDate =>
            DateTime.TryParseExact(DateIso, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
                ? d.Date : DateTime.Today;
    }
}

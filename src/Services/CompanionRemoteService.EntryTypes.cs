/*
 * Defines the data shapes exchanged as JSON with the companion service: diary and nutrition
 * entries, upload metadata, pass cards, invoices, booking prefill, appointments, plan items and
 * the payload that bundles several of them. Properties marked JsonIgnore are not serialized; they
 * derive display text and flags from the serialized fields, formatting dates, sizes and
 * emoji-labelled German strings for the UI. CompanionUploadMeta raises change notifications for
 * its local path and thumbnail, so bindings to its thumbnail flags refresh when an image arrives.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Collections.Generic;
using PraxismanagerV2.Helpers;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// One diary day: named scores live in Scores, while Energy, Sleep and Gut are separate fixed
    /// fields that only show up in the summary when Scores is empty.
    /// </summary>
    public class CompanionDiaryEntry
    {
        public string Date { get; set; } = string.Empty;
        /// <summary>
        /// Scores is read and written through LenientDictionaryConverter&lt;int&gt; instead of the
        /// default dictionary handling.
        /// </summary>
        [JsonConverter(typeof(LenientDictionaryConverter<int>))]
        public Dictionary<string, int> Scores { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Energy, Sleep and Gut keep their initial value of 7 when the JSON leaves them out.
        /// </summary>
        public int Energy { get; set; } = 7;
        public int Sleep { get; set; } = 7;
        public int Gut { get; set; } = 7;
        public string Note { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;

        [JsonIgnore]
        public string DisplayDate
        {
            get
            {
                // TryParse follows the current culture; a parsable value such as year-month-day
                // becomes day.month.year, and anything unparsable, including an empty Date, is
                // returned unchanged.
                if (DateTime.TryParse(Date, out var d))
                    return d.ToString("dd.MM.yyyy");
                return Date;
            }
        }

        [JsonIgnore]
        public string SummaryScoreText
        {
            get
            {
                // The null check covers a JSON null for Scores. Pairs are joined in the
                // dictionary's enumeration order, e.g. Energie 8 and Schlaf 6 give "Energie: 8/10
                // ·   Schlaf: 6/10".
                if (Scores != null && Scores.Count > 0)
                {
                    return string.Join("   ·   ", Scores.Select(kv => $"{kv.Key}: {kv.Value}/10"));
                }

                // Legacy fallback
                return $"⚡ Energie: {Energy}/10   ·   😴 Schlaf: {Sleep}/10   ·   🌿 Verdauung: {Gut}/10";
            }
        }
        
        /// <summary>
        /// A note that holds only whitespace counts as no note.
        /// </summary>
        [JsonIgnore]
        public bool HasNote => !string.IsNullOrWhiteSpace(Note);
    }

    /// <summary>
    /// One nutrition day: water intake plus free-text meal fields and a tolerance note, with
    /// display helpers that skip blank meals.
    /// </summary>
    public class CompanionNutritionEntry
    {
        public string Date { get; set; } = string.Empty;
        /// <summary>
        /// WaterLiters stays 0.0 when the JSON leaves it out, and WaterDisplay then shows 0.00 L.
        /// </summary>
        public double WaterLiters { get; set; } = 0.0;
        public string Breakfast { get; set; } = string.Empty;
        public string Lunch { get; set; } = string.Empty;
        public string Dinner { get; set; } = string.Empty;
        public string Snacks { get; set; } = string.Empty;
        public string ToleranceNote { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;

        [JsonIgnore]
        public string DisplayDate
        {
            get
            {
                if (DateTime.TryParse(Date, out var d))
                    return d.ToString("dd.MM.yyyy");
                return Date;
            }
        }
        
        /// <summary>
        /// The value always has two decimals, using the current culture's separator, e.g. 1.5
        /// becomes "💧 1.50 L".
        /// </summary>
        [JsonIgnore]
        public string WaterDisplay => $"💧 {WaterLiters:0.00} L";

        [JsonIgnore]
        public string MealsSummaryText
        {
            get
            {
                // Meals are added in a fixed order (breakfast, lunch, dinner, snacks), and blank
                // fields are skipped. The result is one line per meal, or a fixed message saying
                // that only the water amount was recorded.
                var items = new List<string>();
                if (!string.IsNullOrWhiteSpace(Breakfast)) items.Add($"🌅 Frühstück: {Breakfast}");
                if (!string.IsNullOrWhiteSpace(Lunch)) items.Add($"☀️ Mittag: {Lunch}");
                if (!string.IsNullOrWhiteSpace(Dinner)) items.Add($"🌙 Abend: {Dinner}");
                if (!string.IsNullOrWhiteSpace(Snacks)) items.Add($"🍎 Snacks: {Snacks}");

                if (items.Count == 0) return "Keine Mahlzeiten notiert (nur Trinkmenge erfasst)";
                return string.Join("\n", items);
            }
        }

        [JsonIgnore]
        public bool HasToleranceNote => !string.IsNullOrWhiteSpace(ToleranceNote);

        /// <summary>Meals written down: breakfast, lunch, dinner and snacks that are not blank.</summary>
        [JsonIgnore]
        public int MealCount => new[] { Breakfast, Lunch, Dinner, Snacks }.Count(m => !string.IsNullOrWhiteSpace(m));
    }

    /// <summary>
    /// Metadata for one uploaded file. Only LocalTempPath and ThumbnailImage raise PropertyChanged;
    /// the other properties are plain auto-properties whose changes are not announced.
    /// </summary>
    public class CompanionUploadMeta : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public string UploadId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string UploadType { get; set; } = "lab"; // "photo" oder "lab"
        public string Comment { get; set; } = string.Empty;
        public int SizeBytes { get; set; } = 0;
        public string CreatedAt { get; set; } = string.Empty;

        /// <summary>
        /// Backing field for LocalTempPath, a local-only value that is excluded from JSON.
        /// </summary>
        private string _localTempPath;
        [JsonIgnore]
        public string LocalTempPath
        {
            get => _localTempPath;
            set => SetProperty(ref _localTempPath, value);
        }

        private System.Windows.Media.ImageSource? _thumbnailImage;
        [JsonIgnore]
        public System.Windows.Media.ImageSource? ThumbnailImage
        {
            get => _thumbnailImage;
            set 
            {
                // SetProperty returns true only when the value actually changed. HasThumbnail and
                // HasNoThumbnail are computed from ThumbnailImage and raise no events of their
                // own, so they are announced here or bindings to them would stay stale.
                if (SetProperty(ref _thumbnailImage, value))
                {
                    OnPropertyChanged(nameof(HasThumbnail));
                    OnPropertyChanged(nameof(HasNoThumbnail));
                }
            }
        }

        [JsonIgnore]
        public bool HasThumbnail => ThumbnailImage != null;

        [JsonIgnore]
        public bool HasNoThumbnail => ThumbnailImage == null;

        /// <summary>
        /// The extension check ignores case, so "SCAN.JPG" counts as an image, while other types
        /// such as .gif or .pdf do not.
        /// </summary>
        [JsonIgnore]
        public bool IsImageFile =>
            FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
            FileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
            FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
            FileName.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) ||
            FileName.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only UploadType "lab" (any casing) is a lab report; "photo" and any other value get the
        /// document/photo badge.
        /// </summary>
        [JsonIgnore]
        public bool IsLabReport => string.Equals(UploadType, "lab", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public string TypeBadgeText => IsLabReport ? "🩸 Befund / Labor" : "📄 Dokument / Foto";

        [JsonIgnore]
        public bool HasComment => !string.IsNullOrWhiteSpace(Comment);

        [JsonIgnore]
        public string DisplayMeta
        {
            get
            {
                // Sizes of 1048576 bytes or more show in MB with one decimal (1572864 gives "1.5
                // MB"). Smaller sizes use integer KB with a floor of 1 (500 gives "1 KB", 2048
                // gives "2 KB"). A zero or negative size shows no size.
                var sizeStr = SizeBytes > 0
                    ? (SizeBytes >= 1048576
                        ? $"{SizeBytes / 1048576.0:0.0} MB"
                        : $"{Math.Max(1, SizeBytes / 1024)} KB")
                    : "";

                string dateStr;
                // An unparsable CreatedAt is shown as-is.
                if (DateTime.TryParse(CreatedAt, out var d))
                    dateStr = d.ToString("dd.MM.yyyy HH:mm");
                else
                    dateStr = CreatedAt;

                // " Uhr" is appended only when a size is shown, e.g. "dd.MM.yyyy HH:mm Uhr · 2
                // KB"; without a size only the date text is returned.
                if (!string.IsNullOrWhiteSpace(sizeStr))
                    return $"{dateStr} Uhr · {sizeStr}";
                return dateStr;
            }
        }
    }

    /// <summary>
    /// Pass card as received. Used and remaining session counts are taken as sent; this class does
    /// not compute RemainingSessions from TotalSessions and UsedSessions.
    /// </summary>
    public class CompanionPassCardDto
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string CardType { get; set; } = "Prepaid";
        public int TotalSessions { get; set; } = 10;
        public int UsedSessions { get; set; }
        public int RemainingSessions { get; set; }
        public List<string> RedeemedDates { get; set; } = new List<string>();
    }

    /// <summary>
    /// Invoice data for the open and past invoice lists in the payload.
    /// </summary>
    public class CompanionOpenInvoiceDto
    {
        public string InvoiceId { get; set; } = string.Empty;
        /// <summary>
        /// InvoiceHash is excluded from JSON, so it is neither sent nor filled in when
        /// deserializing and must be set in code.
        /// </summary>
        [JsonIgnore]
        public string InvoiceHash { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public string InvoiceDate { get; set; } = string.Empty;
        public string DueDate { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public decimal OpenAmount { get; set; }
        public bool IsOverdue { get; set; }
        public string PaidDate { get; set; } = string.Empty;
        public string StatusLabel { get; set; } = string.Empty;
        public string PayPalTarget { get; set; } = string.Empty;
    }

    /// <summary>
    /// Contact fields used to prefill the booking form; every field defaults to an empty string.
    /// </summary>
    public class CompanionBookingPrefillDto
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
    }

    /// <summary>
    /// One upcoming appointment or group date. Whether it can be cancelled or rescheduled, the
    /// reasons when it cannot, the deadlines and the URLs are all taken from the data as given.
    /// </summary>
    public class CompanionAppointmentDto
    {
        public string Id { get; set; } = string.Empty;
        public string ParticipantId { get; set; } = string.Empty;
        public string Kind { get; set; } = "appointment"; // appointment | group
        public string Title { get; set; } = string.Empty;
        public string StartIso { get; set; } = string.Empty;
        public string EndIso { get; set; } = string.Empty;
        public string DateText { get; set; } = string.Empty;
        public string TimeText { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public bool IsOnlineBooked { get; set; }
        public string OnlineCode { get; set; } = string.Empty;
        public bool CanCancel { get; set; }
        public bool CanReschedule { get; set; }
        public string CancelBlockedReason { get; set; } = string.Empty;
        public string RescheduleBlockedReason { get; set; } = string.Empty;
        public int CancelDeadlineHours { get; set; }
        public int RescheduleDeadlineHours { get; set; }
        public string CancelUrl { get; set; } = string.Empty;
        public string RescheduleUrl { get; set; } = string.Empty;
        public List<string> AdditionalDates { get; set; } = new List<string>();
    }

    /// <summary>
    /// The full bundle sent for one patient: branding, plan items, diary categories, pass cards,
    /// invoices, payment details and booking data. Collections start empty unless noted.
    /// </summary>
    public class CompanionPayload
    {
        public string PraxisName { get; set; } = string.Empty;
        public string PortalOrigin { get; set; } = string.Empty;
        public string AccentColor { get; set; } = "#3A5A40";
        public string LogoBase64 { get; set; } = string.Empty;
        public string PatientFirstName { get; set; } = string.Empty;
        public string PlanTitle { get; set; } = "Therapieplan";
        public string Einleitungstext { get; set; } = string.Empty;
        public string Schlusstext { get; set; } = string.Empty;
        public string NextAppointmentText { get; set; } = string.Empty;
        public double WaterTargetLiters { get; set; } = 2.0;
        /// <summary>
        /// Each new instance starts with the list returned by
        /// CompanionRemoteService.GetDefaultDiaryCategories(); a list supplied in JSON replaces it.
        /// </summary>
        public List<string> DiaryCategories { get; set; } = CompanionRemoteService.GetDefaultDiaryCategories();
        public List<CompanionPlanItemDto> Items { get; set; } = new List<CompanionPlanItemDto>();

        // Erweiterungen
        public List<CompanionPassCardDto> PassCards { get; set; } = new List<CompanionPassCardDto>();
        public List<CompanionOpenInvoiceDto> OpenInvoices { get; set; } = new List<CompanionOpenInvoiceDto>();
        public List<CompanionOpenInvoiceDto> PastInvoices { get; set; } = new List<CompanionOpenInvoiceDto>();
        public List<string> AvailableInvoiceIds { get; set; } = new List<string>();
        public string BankRecipient { get; set; } = string.Empty;
        public string BankIban { get; set; } = string.Empty;
        public string BankBic { get; set; } = string.Empty;
        public string PayPalMeName { get; set; } = string.Empty;
        public string PatientId { get; set; } = string.Empty;

        // Online Booking & Termin-Kalender
        public string BookingUrl { get; set; } = string.Empty;
        /// <summary>
        /// BookingPrefill has no default and stays null when it is absent.
        /// </summary>
        public CompanionBookingPrefillDto? BookingPrefill { get; set; }
        public List<CompanionAppointmentDto> UpcomingAppointments { get; set; } = new List<CompanionAppointmentDto>();

        /// <summary>
        /// Online redemption of pass cards is allowed unless the JSON sets this to false.
        /// </summary>
        public bool CanRedeemPassCardsOnline { get; set; } = true;
        public string BookingDefaultMode { get; set; } = string.Empty;
    }

    /// <summary>
    /// One entry of the therapy plan, grouped by time slot for display.
    /// </summary>
    public class CompanionPlanItemDto
    {
        public string Id { get; set; } = string.Empty;
        public string TimeSlot { get; set; } = "Allgemein";
        public string Title { get; set; } = string.Empty;
        public string DoseText { get; set; } = string.Empty;
        public string HintText { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
        
        /// <summary>
        /// The match is exact and case-sensitive, so "morgens", an empty value or the default
        /// "Allgemein" all get the 🌿 Allgemein badge.
        /// </summary>
        [JsonIgnore]
        public string TimeSlotBadge => TimeSlot switch
        {
            "Morgens" => "🌅 Morgens",
            "Mittags" => "☀️ Mittags",
            "Abends" => "🌙 Abends",
            "Nachts" => "🌌 Nachts",
            _ => "🌿 Allgemein"
        };
        
        [JsonIgnore]
        public string DisplayDetails
        {
            get
            {
                // With both texts present the result is "dose · hint"; with only a dose it is the
                // dose; otherwise it is HintText, which may be empty.
                if (!string.IsNullOrWhiteSpace(DoseText) && !string.IsNullOrWhiteSpace(HintText))
                    return $"{DoseText} · {HintText}";
                if (!string.IsNullOrWhiteSpace(DoseText)) return DoseText;
                return HintText;
            }
        }
    }
}

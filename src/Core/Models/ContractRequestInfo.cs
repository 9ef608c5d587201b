/*
 * Describes one contract signing request. The serializable properties hold what is kept with the
 * linked note, and the JsonIgnore properties derive the link, expiry, status flags, German status
 * text and a theme-dependent color from them. Status is a plain string compared against "Open",
 * "Signed", "Expired" and "Info". Expiry is always SentAt plus ValidDays and is recomputed against
 * the current clock on each read.
 */
using System;
using System.Text.Json.Serialization;
using PraxismanagerV2.Services;
using Wpf.Ui.Appearance;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// Info ueber eine versendete Vertrags-Unterzeichnungsanfrage.
    /// </summary>
    public class ContractRequestInfo
    {
        /// <summary>Antwortfrist ab Versand in Tagen.</summary>
        public const int ValidDays = 14;

        // ========================= In der Notiz gespeichert =========================
        public string RequestId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        /// <summary>Vollstaendiger Text des Dokuments.</summary>
        public string Content { get; set; } = string.Empty;
        /// <summary>Hash des vollstaendigen Textes.</summary>
        public string DocHash { get; set; } = string.Empty;
        /// <summary>Open | Signed | Expired | Info.</summary>
        public string Status { get; set; } = "Open";
        /// <summary>
        /// Local time; ExpiresAt, DaysLeft and the status text are all derived from it.
        /// </summary>
        public DateTime SentAt { get; set; } = DateTime.Now;
        /// <summary>Dateiname des abgelegten PDFs der signierten Unterlage.</summary>
        public string PdfFileName { get; set; } = string.Empty;
        /// <summary>Anzeigename des Senders.</summary>
        public string SentBy { get; set; } = string.Empty;
        /// <summary>Ob eine Unterschrift erbeten wird.</summary>
        public bool RequiresSignature { get; set; } = true;

        public string ClaimedBy { get; set; } = string.Empty;
        public DateTime? SignedAt { get; set; }
        public DateTime? ClaimedAt { get; set; }
        /// <summary>Termin, zu dem die Anfrage versendet wurde (leer, wenn ohne Termin).</summary>
        public string AppointmentId { get; set; } = string.Empty;
        public DateTime? AppointmentDate { get; set; }

        // ========================= Zur Laufzeit =========================
        [JsonIgnore]
        public PatientNoteEntity? Note { get; set; }

        [JsonIgnore]
        public string Link => ContractRemoteService.BuildLink(RequestId);

        /// <summary>
        /// Computed, not stored, so changing SentAt moves the expiry with it.
        /// </summary>
        [JsonIgnore]
        public DateTime ExpiresAt => SentAt.AddDays(ValidDays);

        [JsonIgnore] public bool IsOpen => Status == "Open";
        [JsonIgnore] public bool IsSigned => Status == "Signed";
        [JsonIgnore] public bool IsExpired => Status == "Expired";
        [JsonIgnore] public bool IsInfo => Status == "Info";

        /// <summary>Info-Dokumente und offene Anfragen haben einen abrufbaren Link.</summary>
        [JsonIgnore] public bool HasLink => IsOpen || IsInfo;

        /// <summary>
        /// Rounds the remaining time up: 1.2 days left gives 2, 0.1 days gives 1, and after expiry
        /// the result is 0 or negative.
        /// </summary>
        [JsonIgnore] public int DaysLeft => (int)Math.Ceiling((ExpiresAt - DateTime.Now).TotalDays);

        [JsonIgnore]
        public string StatusText => BaseStatusText +
            (string.IsNullOrWhiteSpace(SentBy) ? "" : " · gesendet von " + SentBy);

        /// <summary>
        /// Any Status other than Signed, Info or Expired, including "Open" and unknown values, uses
        /// the open-request text; with DaysLeft 1 it reads "in 1 Tag", with 2 it reads "in 2
        /// Tagen", and at 0 or below it reads "heute".
        /// </summary>
        [JsonIgnore]
        private string BaseStatusText => Status switch
        {
            "Signed" => "✔ Unterschrieben" + (SignedAt.HasValue ? " am " + SignedAt.Value.ToString("dd.MM.yyyy HH:mm") : ""),
            "Info" => $"📄 Info-Dokument gesendet am {SentAt:dd.MM.yyyy} - Link {ValidDays} Tage abrufbar",
            "Expired" => $"⚠ Link abgelaufen – nicht unterschrieben (gesendet am {SentAt:dd.MM.yyyy})",
            _ => DaysLeft <= 3
                ? $"⚠ Offen seit {SentAt:dd.MM.yyyy} – Link läuft {(DaysLeft > 0 ? $"in {DaysLeft} Tag{(DaysLeft == 1 ? "" : "en")}" : "heute")} ab"
                : $"⏳ Offen seit {SentAt:dd.MM.yyyy} – noch {DaysLeft} Tage gültig"
        };

        [JsonIgnore]
        public string StatusColor
        {
            get
            {
                // The theme is read on each access, so the color follows the current app theme,
                // but this class raises no change notification when the theme switches.
                var dark = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;
                // Open requests with three or fewer days left get the stronger warning color,
                // matching the ⚠ branch of the status text.
                return Status switch
                {
                    "Signed" => dark ? "#66BB6A" : "#2E7D32",
                    "Expired" => dark ? "#EF5350" : "#C62828",
                    "Info" => dark ? "#90A4AE" : "#546E7A",
                    _ => DaysLeft <= 3 ? (dark ? "#FFA726" : "#E65100")
                                       : (dark ? "#FFB74D" : "#B45309")
                };
            }
        }
    }
}

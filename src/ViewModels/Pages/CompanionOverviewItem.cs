/*
 * Wraps a companion session's info together with its note and activity counts, and turns them into
 * expiry and status values for display. Expiry comes from ExpiresAt, or from UpdatedAt plus the
 * configured day count. DaysLeft, IsUnlimited and IsExpired are derived from it and feed the text
 * and colour properties. The properties are computed against DateTime.Now on every read and raise
 * no change notifications, so a view shows current values only when it reads them again.
 */
using System;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Services;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages
{
    public class CompanionOverviewItem
    {
        public CompanionSessionInfo Info { get; set; } = new CompanionSessionInfo();
        public PatientNoteEntity? Note { get; set; }
        public string PatientId { get; set; } = string.Empty;
        public string PatientName { get; set; } = string.Empty;
        public int CheckinCount { get; set; }
        public int PendingUploadCount { get; set; }

        public string PlanTitle => !string.IsNullOrWhiteSpace(Info.PlanTitle) ? Info.PlanTitle : "Therapieplan";
        public DateTime CreatedAt => Info.CreatedAt;
        public DateTime UpdatedAt => Info.UpdatedAt;
        /// <summary>
        /// Without an explicit ExpiresAt, a day count of zero or less falls back to 90 days after
        /// UpdatedAt.
        /// </summary>
        public DateTime ExpiresAt => Info.ExpiresAt ?? Info.UpdatedAt.AddDays(Info.ExpiresInDays > 0 ? Info.ExpiresInDays : 90);
        /// <summary>
        /// Rounding up counts a partial day as a full one, for example 2.1 days gives 3. Past
        /// expiry it stays at 0 rather than going negative.
        /// </summary>
        public int DaysLeft => Math.Max(0, (int)Math.Ceiling((ExpiresAt - DateTime.Now).TotalDays));
        /// <summary>
        /// More than 1000 configured or remaining days is treated as no expiry.
        /// </summary>
        public bool IsUnlimited => Info.ExpiresInDays > 1000 || DaysLeft > 1000;
        /// <summary>
        /// Revoked and unlimited sessions never count as expired, so each state gets its own text.
        /// </summary>
        public bool IsExpired => !Info.IsRevoked && !IsUnlimited && DateTime.Now > ExpiresAt;
        /// <summary>
        /// A session without a non-blank id is never active.
        /// </summary>
        public bool IsActive => !string.IsNullOrWhiteSpace(Info.SessionId) && !Info.IsRevoked && !IsExpired;
        public string ActivityBadgeText => $"{CheckinCount} Rückmeldungen · {PendingUploadCount} {(PendingUploadCount == 1 ? "Upload" : "Uploads")}";

        public string PinDisplay
        {
            get
            {
                var p = Info.Pin ?? string.Empty;
                // A six-character PIN is shown in two groups, so "123456" becomes "123 456". A
                // blank PIN shows a dash, and other lengths are shown unchanged.
                if (p.Length == 6) return p.Substring(0, 3) + " " + p.Substring(3, 3);
                return string.IsNullOrWhiteSpace(p) ? "–" : p;
            }
        }

        public string Link => Info.Link;
        public string ExpiryText => Info.IsRevoked ? "Gesperrt / Beendet" :
                                    IsUnlimited ? "Unbegrenzt gültig" :
                                    IsExpired ? $"Abgelaufen am {ExpiresAt:dd.MM.yyyy}" :
                                    $"{ExpiresAt:dd.MM.yyyy} (noch {DaysLeft} {(DaysLeft == 1 ? "Tag" : "Tage")})";

        /// <summary>
        /// The order sets precedence: revoked, then expired, then unlimited, then seven days or
        /// fewer left, then normal.
        /// </summary>
        public string StatusText => Info.IsRevoked ? "⛔ Gesperrt / Beendet" :
                                     IsExpired ? $"⚠️ Abgelaufen am {ExpiresAt:dd.MM.yyyy}" :
                                     IsUnlimited ? "🟢 Aktiv · Unbegrenzt gültig" :
                                     DaysLeft <= 7 ? $"🟠 Läuft bald ab: {ExpiresAt:dd.MM.yyyy} (noch {DaysLeft} {(DaysLeft == 1 ? "Tag" : "Tage")})" :
                                     $"🟢 Aktiv · Gültig bis {ExpiresAt:dd.MM.yyyy} ({DaysLeft} Tage)";

        /// <summary>
        /// The colours follow the same states as StatusText: red for revoked or expired, amber
        /// within seven days unless unlimited, green otherwise.
        /// </summary>
        public string StatusColor => Info.IsRevoked || IsExpired ? "#DC2626" :
                                     (!IsUnlimited && DaysLeft <= 7) ? "#D97706" : "#16A34A";
    }
}

/*
 * Row view model for one course participant in a WPF list: it wraps an
 * AppointmentParticipantEntity and derives display text, waitlist, billing and pass-card flags,
 * and badge brushes from it. Only IsPresent and SelectedPaymentOptionIndex raise change
 * notifications. The other settable members are plain properties, so values assigned after binding
 * (invoice, paid flag, hex colours, stamps) reach the UI only if the row is rebound or replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using PraxismanagerV2.Core.Models;
using Brush = System.Windows.Media.Brush;


namespace PraxismanagerV2.Views.Windows
{
        // ── Hilfsklasse für CourseParticipantRowVm ────────────────────────
    public class CourseParticipantRowVm : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public PraxismanagerV2.Core.Models.InvoiceEntity? LinkedInvoice { get; set; }
        public bool IsPaid { get; set; }

        private bool _isPresent;
        public bool IsPresent
        {
            get => _isPresent;
            set => SetProperty(ref _isPresent, value);
        }

        private int _selectedPaymentOptionIndex;

        public int SelectedPaymentOptionIndex
        { get => _selectedPaymentOptionIndex; set => SetProperty(ref _selectedPaymentOptionIndex, value); }

        internal static Brush ParseBrush(string hex)
        {
            // Parses colour strings such as the "#AARRGGBB" defaults below. Freezing makes the
            // brush immutable, so WPF can share it without change tracking.
            var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
            if (brush.CanFreeze) brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Each read builds a new frozen brush from the current hex string, so changing a hex
        /// property alters what later reads return.
        /// </summary>
        public Brush PaymentBadgeBg => ParseBrush(PaymentBadgeBgHex);
        public Brush PaymentBadgeBorder => ParseBrush(PaymentBadgeBorderHex);
        public Brush PaymentBadgeFg => ParseBrush(PaymentBadgeFgHex);
        public Brush OnlineBadgeBg => ParseBrush(OnlineBadgeBgHex);
        public Brush OnlineBadgeBorder => ParseBrush(OnlineBadgeBorderHex);
        public Brush OnlineBadgeFg => ParseBrush(OnlineBadgeFgHex);
        public DateTime? FocusedSessionDate { get; set; }
        // ── Anzeige-Properties ─────────────────────────────────────────────
        public string DisplayName => string.IsNullOrWhiteSpace(Entity.DisplayName)
                                      ? "Unbekannt" : Entity.DisplayName;

        public string SubInfoText
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Entity.Email)) parts.Add(Entity.Email);
                if (!string.IsNullOrWhiteSpace(Entity.Phone)) parts.Add(Entity.Phone);

                // Internal markers are stripped for display, but the cancellation dates below are
                // still read from the raw Notes.
                string sanitizedNotes = AppointmentParticipantEntity.StripInternalMarkers(Entity.Notes);
                if (!string.IsNullOrWhiteSpace(sanitizedNotes)) parts.Add(sanitizedNotes);

                var cancelledDates = AppointmentParticipantEntity.ParseCancelledSessionDates(Entity.Notes);
                if (cancelledDates.Count > 0)
                {
                    // The focused session's cancellation is added before the full list of
                    // cancelled dates, so it appears earlier in the joined text.
                    if (FocusedSessionDate.HasValue)
                    {
                        bool isCurrentlyCancelled = AppointmentParticipantEntity.IsSessionDateCancelled(Entity.Notes, FocusedSessionDate.Value);
                        if (isCurrentlyCancelled)
                        {
                            // Show current-session cancellation first for clear UX
                            parts.Add($"❌ Am {FocusedSessionDate.Value:dd.MM.yyyy} abgesagt");
                        }
                    }
                    
                    // Ordinal sorting of "yyyy-MM-dd" strings is chronological. Each entry is then
                    // reformatted to "dd.MM.yyyy", and an entry that fails exact parsing is shown
                    // unchanged.
                    var formattedDates = cancelledDates
                        .OrderBy(d => d, StringComparer.Ordinal)
                        .Select(d => DateTime.TryParseExact(d, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? dt.ToString("dd.MM.yyyy") : d);
                    parts.Add("⚠️ Teilstorno (abgesagt am: " + string.Join(", ", formattedDates) + ")");
                }

                // Non-empty parts are joined with " · ". Without e-mail, phone, notes or
                // cancellations the row shows the fallback text instead.
                return parts.Count > 0 ? string.Join(" · ", parts) : "Keine weiteren Kontaktdaten";
            }
        }
        /// <summary>
        /// The "PORTAL" placeholder is matched case-insensitively.
        /// </summary>
        public bool IsPortalBooking => string.Equals(Entity.PatientId, "PORTAL", StringComparison.OrdinalIgnoreCase);
        public bool IsWaitlisted => string.Equals(Entity.Status, "Warteliste", StringComparison.OrdinalIgnoreCase);

        public bool IsNotWaitlisted => !IsWaitlisted;
        public int WaitlistPosition { get; set; }

        /// <summary>True for portal bookings with PORTAL placeholder or missing PatientId.</summary>
        public bool NeedsPatientLink => IsPortalBooking || string.IsNullOrWhiteSpace(Entity.PatientId);
        public bool HasLinkedPatient => !NeedsPatientLink;
        public bool HasInvoice => LinkedInvoice != null;
        public bool HasPassCard => !string.IsNullOrWhiteSpace(Entity.PassCardId);
        public int RedeemedStamps { get; set; }
        public decimal OpenCoursePriceToBill { get; set; }
        /// <summary>
        /// A pass-card holder is billable only for a remaining amount. With OpenCoursePriceToBill 0
        /// the row cannot bill, and with 20 it can. Waitlisted rows and rows that already have an
        /// invoice never bill.
        /// </summary>
        public bool CanBill => !IsWaitlisted && !HasInvoice && (!HasPassCard || OpenCoursePriceToBill > 0);
        public bool NotCanBill => !CanBill;
        public bool ShowPassCardButton => !IsWaitlisted && !HasInvoice && !HasPassCard;
        /// <summary>
        /// Paying is offered only once an invoice exists and IsPaid is still false.
        /// </summary>
        public bool CanMarkInvoicePaid => !IsWaitlisted && HasInvoice && !IsPaid;

        /// <summary>
        /// Settled means nothing is left to bill and no unpaid invoice remains. Waitlisted rows are
        /// never settled.
        /// </summary>
        public bool IsFullySettled => !IsWaitlisted && !CanBill && !CanMarkInvoicePaid;
        public bool CanRemove => true; // Stornieren ist immer möglich

        /// <summary>
        /// Cases in order: waitlisted; no card, showing the invoice's Zahlart or "—"; card without
        /// invoice; card plus invoice, showing the invoice's Zahlart or "Rechnung" when it is
        /// blank.
        /// </summary>
        public string BilledMethodText => IsWaitlisted
            ? "Warteliste"
            : (!HasPassCard ? (LinkedInvoice != null && !string.IsNullOrWhiteSpace(LinkedInvoice.Zahlart) ? LinkedInvoice.Zahlart : "—") : (LinkedInvoice == null ? "5er-/10er-Karte" : "Karte + " + (string.IsNullOrWhiteSpace(LinkedInvoice.Zahlart) ? "Rechnung" : LinkedInvoice.Zahlart)));

        /// <summary>Echte DB-Daten der Kursteilnehmer-Beziehung.</summary>
        public AppointmentParticipantEntity Entity { get; set; } = new();

        public string PaymentStatusText { get; set; } = "Offen";

        public string PaymentBadgeBgHex { get; set; } = "#26374151";
        public string PaymentBadgeBorderHex { get; set; } = "#669CA3AF";
        public string PaymentBadgeFgHex { get; set; } = "#E5E7EB";

        public string OnlineBadgeBgHex { get; set; } = "#330EA5E9";
        public string OnlineBadgeBorderHex { get; set; } = "#8838BDF8";
        public string OnlineBadgeFgHex { get; set; } = "#E0F2FE";
        public IReadOnlyList<CoursePaymentOption> PaymentOptions { get; set; } = Array.Empty<CoursePaymentOption>();
        public int RequiredStamps { get; set; } = 1;
        public string PassCardCode { get; set; } = string.Empty;
    }
}

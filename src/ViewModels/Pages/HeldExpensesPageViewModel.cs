/*
 * Wraps a cashbook entry and a recurring expense so that XAML can bind to ready-made display
 * values: reverse-charge badges, attachment flags, signed amount text and colours. Every property
 * is worked out from the wrapped entity each time it is read. Neither class raises change
 * notifications, so changing Entry or Entity does not update a view that is already bound.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PraxismanagerV2.ViewModels.Pages
{
    public class ExpenseDisplayModel
    {
        public CashbookEntryEntity Entry { get; set; } = new();
        public string ProfilName { get; set; } = "Hauptprofil";

        // Badge and attachment visual indicator properties
        public bool HasAttachment => !string.IsNullOrWhiteSpace(Entry.AttachmentFile);
        public bool HasNoAttachment => string.IsNullOrWhiteSpace(Entry.AttachmentFile);

        /// <summary>
        /// True only for the two reverse-charge TaxTreatment values, compared case-insensitively.
        /// Any other value, including null, gives no badge.
        /// </summary>
        public bool HasReverseChargeBadge =>
            string.Equals(Entry.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Entry.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase);

        public string ReverseChargeBadgeText
        {
            get
            {
                if (!HasReverseChargeBadge) return string.Empty;
                string baseText = string.Equals(Entry.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase)
                    ? "§ 13b EU"
                    : "§ 13b Drittland";
                // The custom format always writes a sign with two decimals: an amount of 19 shows
                // as plus 19 and -19 as minus 19. A zero amount leaves only the base text.
                if (Entry.ReverseChargeTaxAmount != 0)
                {
                    return $"{baseText} · {Entry.ReverseChargeTaxAmount:+0.00;-0.00} € USt";
                }
                return baseText;
            }
        }

        public string DisplayAmount
        {
            get
            {
                // Income takes priority. If BetragEingang is positive, BetragAusgang is ignored.
                if (Entry.BetragEingang > 0) return $"+ {Entry.BetragEingang:N2} €";
                // A negative outgoing amount counts as money coming in and gets a plus sign:
                // BetragAusgang = -12.5 shows "+" and the absolute value 12.5 in N2 format.
                if (Entry.BetragAusgang != 0) return $"{(Entry.BetragAusgang < 0 ? "+" : "-")} {Math.Abs(Entry.BetragAusgang):N2} €";
                // Reached when income is not positive and outgoing is zero, which includes a
                // negative BetragEingang.
                return "0,00 €";
            }
        }

        /// <summary>
        /// Uses the same sign rules as DisplayAmount, so the green colour appears exactly when the
        /// amount text starts with "+".
        /// </summary>
        public bool IsPositiveAmount => Entry.BetragEingang > 0 || Entry.BetragAusgang < 0;

        public string DisplayAmountColor => IsPositiveAmount ? "#2E7D32" : "#B85C5C";
    }

    public class RecurringExpenseDisplayModel
    {
        public RecurringExpenseEntity Entity { get; set; } = new();

        // Forward properties to maintain compatibility with XAML bindings
        public string Beschreibung => Entity.Beschreibung;
        public DateTime NextDueDate => Entity.NextDueDate;
        public string Interval => Entity.Interval;
        public decimal BetragAusgang => Entity.BetragAusgang;
        public bool IsActive => Entity.IsActive;

        public bool HasReverseChargeBadge =>
            string.Equals(Entity.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Entity.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase);

        public string ReverseChargeBadgeText
        {
            get
            {
                if (!HasReverseChargeBadge) return string.Empty;
                return string.Equals(Entity.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase)
                    ? "§ 13b EU"
                    : "§ 13b Drittland";
            }
        }

        public bool HasAttachment => !string.IsNullOrWhiteSpace(Entity.AttachmentFile);
        public string StatusText => IsActive ? "Aktiv" : "Pausiert";
        /// <summary>
        /// Builds a new brush on every read: green when active, grey when paused.
        /// </summary>
        public System.Windows.Media.SolidColorBrush StatusColorBrush => IsActive
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50))  // #2E7D32
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 158, 158)); // #9E9E9E
    }
}

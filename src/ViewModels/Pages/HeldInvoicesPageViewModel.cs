/*
 * Gives invoice views a per-patient, per-profile grouping and a display model that works out the
 * open amount, status text, filter flags and days overdue from an InvoiceEntity plus a separately
 * set reminder fee. Every filter flag except IsPaid builds on IsOffen, which leaves out cancelled
 * invoices, Storno payments and drafts. Overdue days count from the invoice date plus the shared
 * payment term PatientInvoiceDisplayModel.ZahlungszielTage up to today, so the results change from
 * day to day.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages
{
    public class HeldInvoiceGroup
    {
        public PatientEntity Patient { get; set; } = new();
        public List<InvoiceEntity> Invoices { get; set; } = new();

        // Multi-profil support: which profile (tab) these invoices belong to
        public string ProfilId { get; set; } = "MAIN";
        public string ProfilName { get; set; } = "Hauptprofil";
    }

    public class InvoiceDisplayModel
    {
        public InvoiceEntity Invoice { get; set; } = new();
        public string PatientName { get; set; } = string.Empty;

        public string PractitionerName =>
            string.IsNullOrWhiteSpace(Invoice.Snapshot_DocumentName)
                ? "—"
                : Invoice.Snapshot_DocumentName.Trim();

        // Pre-calculated fields for maintainable layout
        public decimal Mahngebuehr { get; set; } // Gebühren

        /// <summary>
        /// Gross plus fee minus paid, never below zero. For example, 100 + 5 - 30 = 75, and a
        /// payment of 120 gives 0.
        /// </summary>
        public decimal OffenerBetrag => System.Math.Max(0, (Invoice.SummeBrutto + Mahngebuehr) - Invoice.BetragBezahlt);

        public string Status
        {
            get
            {
                // The checks run in order: cancellation comes first, then a Storno payment, then
                // paid, then overdue. Drafts are not checked here, so an unpaid draft shows
                // "Offen".
                if (Invoice.IsCanceled) return "Storniert";
                if (Invoice.Zahlart == "Storno") return "Stornobeleg";
                if (OffenerBetrag <= 0) return "Bezahlt";
                if (IsOverdue) return "Überfällig";
                return "Offen";
            }
        }

        // Hier sind die Filter-Eigenschaften:
        public bool IsDraft => Invoice.RechnungsNummer != null && Invoice.RechnungsNummer.StartsWith("ENTWURF", System.StringComparison.OrdinalIgnoreCase);
        public bool IsOffen => OffenerBetrag > 0 && !Invoice.IsCanceled && Invoice.Zahlart != "Storno" && !IsDraft;
        public bool IsOverdue => IsOffen && DaysOverdue > 0;
        public bool IsOpenNotOverdue => IsOffen && DaysOverdue <= 0;
        public bool IsTeilbezahlt => IsOffen && Invoice.BetragBezahlt > 0;
        public bool IsUnpaidOpen => IsOffen && Invoice.BetragBezahlt <= 0;
        /// <summary>
        /// Needs no open amount, and the same exclusions as IsOffen apply, so drafts and
        /// cancellations are neither open nor paid.
        /// </summary>
        public bool IsPaid => !Invoice.IsCanceled && Invoice.Zahlart != "Storno" && !IsDraft && OffenerBetrag <= 0;

        public int DaysOverdue
        {
            get
            {
                if (!IsOffen) return 0;
                // Due date is the invoice date plus the term days. Counting from today in whole
                // days, payment on the due date itself gives 0, and the day after gives 1.
                var dueDate = Invoice.RechnungsDatum.Date.AddDays(PatientInvoiceDisplayModel.ZahlungszielTage);
                var diff = (DateTime.Today - dueDate).Days;
                return diff > 0 ? diff : 0;
            }
        }
        public string ReminderStatusText
        {
            get
            {
                // Levels 1 and 2 are reminders. Any other level, higher or negative, shows as "1.
                // Mahnung" with the sent date.
                if (Invoice.ReminderLevel == 0) return "Überfällig (Neu)";
                if (Invoice.ReminderLevel == 1) return $"1. Erinnerung ({Invoice.ReminderSentDate:dd.MM.yy})";
                if (Invoice.ReminderLevel == 2) return $"2. Erinnerung ({Invoice.ReminderSentDate:dd.MM.yy})";
                return $"1. Mahnung ({Invoice.ReminderSentDate:dd.MM.yy})";
            }
        }
    }
}

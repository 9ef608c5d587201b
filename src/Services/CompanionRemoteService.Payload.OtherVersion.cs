/*
 * Fills one patient's companion payload with pass cards from the patient's packages, open and past
 * invoices, and upcoming appointments. PopulatePatientCardsAndInvoicesAsync loads the patient and
 * all appointments once, then fills cards, then invoices, each in its own try/catch that only
 * writes to debug output, so a failing section does not stop the next. Appointments are built by
 * PopulateUpcomingAppointmentsHpAsync, and ResolveInvoicePayPalTarget picks the PayPal name per
 * invoice. The patient and the packages are only read through PraxisDatabaseService; with another
 * IDatabaseService there are no cards and no patient name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    // Moved out of CompanionRemoteService.CreateAndInvoiceSync.cs unchanged: pass cards, invoices and appointments
    // for the companion payload in another version of its schema (PackageId, PassTitle, ...).
    // TryStartRemoteSyncAsync and EnrichPayloadWithAppointmentsAsync do these jobs for the
    // payload the program sends, and CreateOrUpdateAsync hands on to them. Kept out of the build.
    public static partial class CompanionRemoteService
    {
        public static async Task PopulatePatientCardsAndInvoicesAsync(IDatabaseService db, string patientId, PracticeSettingsModel praxis, CompanionPayload payload)
        {
            try
            {
                var patient = db is PraxisDatabaseService pdb ? await pdb.GetPatientAsync(patientId) : null;
                // Only name, contact and insurance brand are copied; when patEntity is null the
                // name parts in every payment purpose are blank.
                var patEntity = patient != null ? new PatientEntity { Id = patient.Id, Vorname = patient.Vorname, Nachname = patient.Nachname, Telefon = patient.Telefon, Email = patient.Email, KrankenkasseMarke = patient.KrankenkasseMarke } : null;
                var allAppointments = await db.GetAppointmentsForPatientAsync(patientId) ?? new List<AppointmentEntity>();
                // A blank booking URL switches off the appointment section at the end.
                string bookingSlug = payload.BookingUrl ?? string.Empty;

                try {
                    var packages = db is PraxisDatabaseService pdbService 
                        ? await pdbService.GetPatientPackagesForPatientAsync(patientId) 
                        : new List<PatientPackageEntity>();
                    // Every package becomes a card, completed or not. The ' [ABGESCHLOSSEN]' and '
                    // [REKLAMIERT]' tags are stripped from the title and the first is added back
                    // only for COMPLETED. IsOnline and CanReclaim come from marker texts in the
                    // notes, and ReclaimedCount parses everything after 'Anzahl der Reklamationen:
                    // ' up to the end of the notes, so a trailing 'Reklamationen: 2' gives 2 while
                    // any further text after the number gives 0.
                    var activeLiveCards = packages.Select(p => new CompanionPassCardDto
                    {
                        PackageId = p.Id,
                        PassTitle = (p.Title ?? "").Replace(" [ABGESCHLOSSEN]", "").Replace(" [REKLAMIERT]", "") + (p.Status == "COMPLETED" ? " [ABGESCHLOSSEN]" : ""),
                        Status = p.Status,
                        TherapyGroupCode = p.TherapyGroupCode ?? string.Empty,
                        TherapyLabel = p.TherapyGroupLabel ?? string.Empty,
                        CreatedAt = p.CreatedAt,
                        TotalSessions = p.TotalSessions,
                        RemainingSessions = p.RemainingSessions,
                        UsedSessions = p.TotalSessions - p.RemainingSessions,
                        Notes = p.Notes ?? "",
                        ExpiresAt = p.ExpiresAt,
                        DurationMinutes = p.DurationMinutes,
                        DeadlineHours = p.DeadlineHours,
                        AnchorMode = p.AnchorMode ?? "",
                        Description = p.Description ?? "",
                        IsOnline = p.Notes != null && (p.Notes.Contains("Kennzeichnung: Online", StringComparison.OrdinalIgnoreCase) || p.Notes.Contains("[#WEB-", StringComparison.OrdinalIgnoreCase)),
                        ReclaimedCount = int.TryParse((p.Notes ?? "").Split(new[] { "Anzahl der Reklamationen: " }, StringSplitOptions.None).Length > 1 ? (p.Notes ?? "").Split(new[] { "Anzahl der Reklamationen: " }, StringSplitOptions.None)[1] : "0", out int rc) ? rc : 0,
                        CanReclaim = p.Notes != null && (p.Notes.Contains("Online-Reklamation möglich: Ja", StringComparison.OrdinalIgnoreCase) || p.Notes.Contains("[Reklamation-Logik] An Portal übergeben: Ja", StringComparison.OrdinalIgnoreCase))
                    }).ToList();
                    // Cards go in front of any cards already in the payload, keeping package
                    // order.
                    payload.PassCards.InsertRange(0, activeLiveCards);
                } catch (Exception ex) {
                    Debug.WriteLine($"[Companion Pass Error] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                }

                try {
                    var invoices = await db.GetInvoicesForPatientAsync(patientId);
                    if (invoices != null)
                    {
                        foreach (var invoice in invoices)
                        {
                            // Canceled, credit and zero or negative invoices are left out
                            // entirely.
                            if (invoice.IsCanceled || invoice.IsCredit) continue;
                            if (invoice.SummeBrutto <= 0) continue;

                            string invDate = invoice.RechnungsDatum.ToString("dd.MM.yyyy");
                            // Totals are German currency text; the remainder is clamped at zero,
                            // e.g. 100 billed and 120 paid shows 0,00 € rather than a negative
                            // amount.
                            string invTotal = invoice.SummeBrutto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                            string invPaid = invoice.BetragBezahlt.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                            string invRest = Math.Max(invoice.SummeBrutto - invoice.BetragBezahlt, 0m).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));

                            // IsPaid holds with a payment date or when the paid amount covers the
                            // gross total; IsOverdue needs status ZAHLUNG_FAELLIG and no payment
                            // date. Trim removes the trailing spaces left when the patient is
                            // unknown.
                            var dto = new CompanionOpenInvoiceDto {
                                InvoiceId = invoice.Id,
                                InvoiceHash = ComputeInvoiceHash(invoice),
                                InvoiceNumber = invoice.RechnungsNummer ?? "",
                                Date = invDate,
                                Amount = invTotal,
                                Paid = invPaid,
                                Remaining = invRest,
                                TypeLabel = invoice.IsStorno ? "Storno" : (invoice.IsCanceled ? "Gesperrt" : ""),
                                IsPaid = invoice.ZahlungsDatum != null || invoice.BetragBezahlt >= invoice.SummeBrutto,
                                IsOverdue = invoice.Status == "ZAHLUNG_FAELLIG" && invoice.ZahlungsDatum == null,
                                DueDate = invoice.FaelligkeitsDatum.ToString("dd.MM.yyyy"),
                                ReminderLevel = invoice.ReminderLevel,
                                PayPalMeName = ResolveInvoicePayPalTarget(invoice, praxis),
                                PaymentPurpose = $"Rechnung {invoice.RechnungsNummer} - {patEntity?.Vorname} {patEntity?.Nachname}".Trim()
                            };

                            // Storno invoices go to PastInvoices without item text; the others get
                            // their items and go to OpenInvoices.
                            if (invoice.IsCanceled || invoice.IsStorno)
                            {
                                payload.PastInvoices.Add(dto);
                            }
                            else
                            {
                                // One query per invoice; each item becomes quantity, description
                                // and unit price such as '2x Massage à 30,00 €', joined with '|'.
                                // Unlike the totals, quantity and price here use the current
                                // culture, so their text depends on the machine settings.
                                var items = await db.GetInvoiceItemsAsync(invoice.Id);
                                var itemsList = new List<string>();
                                if (items != null)
                                {
                                    foreach (var item in items)
                                    {
                                        itemsList.Add($"{item.Quantity:0.#}x {item.Beschreibung} à {item.Einzelpreis:C2}");
                                    }
                                }

                                dto.ItemsText = string.Join("|", itemsList);
                                if (!invoice.IsCanceled) payload.OpenInvoices.Add(dto);
                            }
                        }
                    }
                } catch (Exception ex) {
                    Debug.WriteLine($"[Companion Invoice Error] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                }

                // Appointments are only filled when the booking URL is set and nothing has put
                // appointments into the payload yet.
                if (!string.IsNullOrWhiteSpace(bookingSlug) && payload.UpcomingAppointments.Count == 0)
                {
                    await PopulateUpcomingAppointmentsHpAsync(db, patientId, patEntity, allAppointments, praxis, bookingSlug, payload);
                }
            }
            catch (Exception ex) {
                // Reached from the patient and appointment loads at the start; a failure there
                // leaves the payload as it was.
                Debug.WriteLine($"[Companion Overall Population Error] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private static async Task PopulateUpcomingAppointmentsHpAsync(
            IDatabaseService db, string patientId, 
            PatientEntity? patEntity, 
            List<AppointmentEntity> allAppts, 
            PracticeSettingsModel praxis, 
            string bookingSlug, CompanionPayload payload)
        {
            try
            {
                // Upcoming means no Start2, no parent (null or empty Guid), not canceled and
                // starting today or later, sorted by start. The list replaces UpcomingAppointments
                // only at the end, so any exception leaves the payload's appointments unchanged.
                var upcoming = allAppts
                    .Where(a => a.Start2 == null && (a.ParentId == null || a.ParentId == Guid.Empty) && a.Status != AppointmentStatus.Canceled && a.Start >= DateTime.Today)
                    .OrderBy(a => a.Start)
                    .ToList();

                var dtos = new List<CompanionAppointmentDto>();
                foreach (var a in upcoming)
                {
                    string treatment = string.Empty;
                    string doctor = string.Empty;
                    string online = ExtractOnlineCode(a.Title);
                    bool isOnline = a.IsOnline || !string.IsNullOrWhiteSpace(online);
                    string status = a.Status.ToString();

                    // Note lines are read in order: 'Behandlung:' and 'Terminart:' overwrite each
                    // other so the later line wins, 'Anliegen:' only fills an empty treatment, and
                    // 'Therapeut:' sets the doctor. Each Substring length equals its prefix
                    // length.
                    foreach (var n in (a.Notes ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string p = n.Trim();
                        if (p.StartsWith("Behandlung:", StringComparison.OrdinalIgnoreCase)) treatment = p.Substring(11).Trim();
                        else if (p.StartsWith("Terminart:", StringComparison.OrdinalIgnoreCase)) treatment = p.Substring(10).Trim();
                        else if (p.StartsWith("Anliegen:", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(treatment)) treatment = p.Substring(9).Trim();
                        else if (p.StartsWith("Therapeut:", StringComparison.OrdinalIgnoreCase)) doctor = p.Substring(10).Trim();
                    }

                    // Online means the flag or a code found in the title; online titles start with
                    // 'Online-Sprechstunde', others default to 'Behandlung'.
                    if (isOnline)
                    {
                        treatment = $"Online-Sprechstunde{(string.IsNullOrWhiteSpace(treatment) ? "" : ": " + treatment)}";
                    }
                    else
                    {
                        treatment = string.IsNullOrWhiteSpace(treatment) ? "Behandlung" : treatment;
                    }

                    string aCode = ExtractNoteLineValue(a.Notes, "Terminart-Code:");
                    // A 'Terminart-Code:' value goes in front of the title, e.g. code X gives 'X ·
                    // Behandlung'.
                    if (!string.IsNullOrWhiteSpace(aCode)) treatment = $"{aCode} · {treatment}";

                    // Without a 'Therapeut:' line the first selected staff id is looked up among
                    // the practice's doctors; an unknown id, no ids or an empty Guid gives
                    // 'Mitarbeiter'.
                    if (string.IsNullOrWhiteSpace(doctor))
                    {
                        var staffId = a.SelectedStaffIds?.FirstOrDefault();
                        if (staffId != null && staffId != Guid.Empty)
                        {
                            var doc = praxis.PraxisAerzte?.FirstOrDefault(x => x.Id == staffId);
                            doctor = doc != null ? $"{doc.Titel} {doc.Vorname} {doc.Nachname}".Trim() : "Mitarbeiter";
                        }
                        else
                        {
                            doctor = "Mitarbeiter";
                        }
                    }

                    dtos.Add(new CompanionAppointmentDto {
                        Start = a.Start,
                        TreatmentTitle = treatment,
                        DoctorName = doctor,
                        OnlineBookingCode = online,
                        StatusText = status,
                        IsOnline = isOnline,
                        JanaCode = a.JanaCode ?? ""
                    });
                }
                payload.UpcomingAppointments = dtos;
            }
            catch { }
        }

        /// <summary>
        /// Priority: for an invoice on a profile other than MAIN (compared ignoring case), that
        /// extra profile's PayPal name when it has its own data and a name; then the practice's
        /// PayPal name; then the name stored on the invoice. The result is trimmed and can be
        /// empty.
        /// </summary>
        private static string ResolveInvoicePayPalTarget(InvoiceEntity? invoice, PracticeSettingsModel praxis)
        {
            if (invoice != null && !string.IsNullOrWhiteSpace(invoice.ProfilId) && !string.Equals(invoice.ProfilId, "MAIN", StringComparison.OrdinalIgnoreCase))
            {
                if (praxis?.ZusatzProfile != null)
                {
                    var profile = praxis.ZusatzProfile.FirstOrDefault(p => string.Equals(p.Id, invoice.ProfilId, StringComparison.OrdinalIgnoreCase));
                    if (profile != null && profile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(profile.PayPalMeName))
                    {
                        return profile.PayPalMeName.Trim();
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(praxis?.PayPalMeName)) return praxis.PayPalMeName.Trim();
            return (invoice?.Snapshot_PayPalMeName ?? string.Empty).Trim();
        }
    }
}

/*
 * Fills a companion payload for one patient with pass cards, open and past invoices, bank details,
 * online booking data and a contact prefill, then passes it on for appointment enrichment.
 * Invoices and all appointments are each loaded once and reused by several steps. Any exception is
 * swallowed, so the payload may be left only partly filled.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public static partial class CompanionRemoteService
    {
        public static async Task TryStartRemoteSyncAsync(
            PracticeSettingsModel praxis,
            PraxismanagerV2.Core.Interfaces.IDatabaseService db,
            string patientId,
            CompanionPayload payload)
        {
            try
            {
                // Blank or null inputs return early without touching the payload.
                if (db == null || string.IsNullOrWhiteSpace(patientId) || payload == null)
                    return;

                var invoices = await db.GetInvoicesForPatientAsync(patientId);
                var passCards = await PassCardService.GetPassCardsForPatientAsync(db, patientId, invoices);
                // Archived cards are dropped. Incomplete cards sort first because false orders
                // before true, and the newest cards come first within each group. TotalSessions is
                // clamped to at least 1, and redeemed dates are ordered by session number, then by
                // redemption time.
                payload.PassCards = passCards
                    .Where(c => !c.IsArchived)
                    .OrderBy(c => c.IsCompleted)
                    .ThenByDescending(c => c.CreatedAt)
                    .Select(c => new CompanionPassCardDto
                    {
                        Id = c.Id,
                        Code = c.Code ?? string.Empty,
                        Title = c.Title,
                        CardType = c.CardType,
                        TotalSessions = Math.Max(1, c.TotalSessions),
                        UsedSessions = c.UsedCount,
                        RemainingSessions = c.RemainingCount,
                        RedeemedDates = (c.RedeemedSessions ?? new List<PassCardRedemption>())
                            .OrderBy(r => r.SessionNumber)
                            .ThenBy(r => r.RedeemedAt)
                            .Select(r => r.RedeemedAt.ToString("dd.MM.yyyy"))
                            .ToList(),
                    })
                    .ToList();

                // A ZahlungszielTage of zero or below, or a null praxis, falls back to 14 days;
                // for example, 0 gives 14 and 30 stays 30. The value feeds both due date and
                // status label.
                var zahlungsziel = praxis != null && praxis.ZahlungszielTage > 0 ? praxis.ZahlungszielTage : 14;
                // Open invoices are listed oldest first. PayPalTarget and IsOverdue are fixed to
                // empty and false here, while the status label and due date come from the helper
                // methods.
                payload.OpenInvoices = invoices
                    .Where(IsInvoiceOpen)
                    .OrderBy(i => i.RechnungsDatum)
                    .Select(i => new CompanionOpenInvoiceDto
                    {
                        InvoiceId = i.Id ?? string.Empty,
                        InvoiceHash = ComputeInvoiceHash(i),
                        InvoiceNumber = i.RechnungsNummer ?? string.Empty,
                        InvoiceDate = i.RechnungsDatum.ToString("dd.MM.yyyy"),
                        TotalAmount = Math.Round(i.SummeBrutto, 2),
                        OpenAmount = GetInvoiceOpenAmount(i),
                        DueDate = GetInvoiceDueDate(i, zahlungsziel),
                        PaidDate = i.ZahlungsDatum?.ToString("dd.MM.yyyy") ?? string.Empty,
                        StatusLabel = GetInvoiceStatusLabel(i, zahlungsziel),
                        PayPalTarget = string.Empty,
                        IsOverdue = false
                    })
                    .ToList();

                // Past invoices exclude withheld ones and anything still open, run newest first
                // with CreatedAt breaking ties, and are capped at 30. The label is
                // "Stornorechnung" for Zahlart "Storno", otherwise "Storniert" if canceled, else
                // "Bezahlt".
                payload.PastInvoices = invoices
                    .Where(i => !i.IsZurueckgehalten && !IsInvoiceOpen(i))
                    .OrderByDescending(i => i.RechnungsDatum)
                    .ThenByDescending(i => i.CreatedAt)
                    .Take(30)
                    .Select(i => new CompanionOpenInvoiceDto
                    {
                        InvoiceId = i.Id ?? string.Empty,
                        InvoiceHash = ComputeInvoiceHash(i),
                        InvoiceNumber = i.RechnungsNummer ?? string.Empty,
                        InvoiceDate = i.RechnungsDatum.ToString("dd.MM.yyyy"),
                        TotalAmount = Math.Round(i.SummeBrutto, 2),
                        OpenAmount = 0m,
                        DueDate = string.Empty,
                        PaidDate = i.ZahlungsDatum?.ToString("dd.MM.yyyy") ?? string.Empty,
                        StatusLabel = i.Zahlart == "Storno" ? "Stornorechnung" : (i.IsCanceled ? "Storniert" : "Bezahlt"),
                        PayPalTarget = string.Empty,
                        IsOverdue = false
                    })
                    .ToList();

                if (praxis != null)
                {
                    // The recipient prefers the trimmed Inhaber and falls back to PraxisName, so a
                    // blank owner still yields a name.
                    payload.BankRecipient = !string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.Inhaber.Trim() : (praxis.PraxisName ?? string.Empty).Trim();
                    payload.BankIban = (praxis.Iban ?? string.Empty).Trim();
                    payload.BankBic = (praxis.Bic ?? string.Empty).Trim();
                    payload.PayPalMeName = (praxis.PayPalMeName ?? string.Empty).Trim();
                }

                payload.PatientId = patientId;

                // ---- Online-Buchung: Buchungslink, Schnellausfüllung + ggf. Online-Kurse ----
                var bookingSlug = string.IsNullOrWhiteSpace(praxis?.OnlineBooking?.ReservedSlug)
                    ? (praxis?.OnlineBooking?.BookingLinkSlug ?? string.Empty).Trim()
                    : praxis!.OnlineBooking!.ReservedSlug!.Trim();
                // The slug uses ReservedSlug when it is non-blank, otherwise BookingLinkSlug. The
                // portal origin is set only when some slug exists.
                payload.PortalOrigin = !string.IsNullOrWhiteSpace(bookingSlug) ? "https://buchung.portal.example" : string.Empty;
                // A null result becomes an empty list, so the course filter and the later
                // enrichment never see null.
                var allAppts = (await db.GetAllAppointmentsAsync()) ?? new List<AppointmentEntity>();
                var allAppointmentEntities = allAppts;
                // Only published group courses that are not proposals and start at or after the
                // current local time count.
                var publishedCourses = allAppointmentEntities
                    .Where(a => a != null && a.IsGroupCourse && a.PublishCourseOnline && !a.IsProposal && a.StartTime >= DateTime.Now)
                    .ToList();

                bool hpCoursesConfigured = publishedCourses.Count > 0;
                // Nur Leistungen mit Namen zählen.
                bool hpLeistungenConfigured = praxis?.OnlineBooking?.Services?
                    .Any(s => s != null && !string.IsNullOrWhiteSpace(s.Name)) == true;

                // A booking URL needs a non-blank slug plus either active online booking or at
                // least one published course.
                if ((praxis?.OnlineBooking?.IsActive == true || hpCoursesConfigured)
                    && !string.IsNullOrWhiteSpace(bookingSlug))
                {
                    payload.BookingUrl = $"https://buchung.portal.example/{bookingSlug}";
                    // Reiner Kurs-Backend (Erste Hilfe, Kursfahrer, …): Portal-Start in den Kurs-Flow.
                    payload.BookingDefaultMode = (!hpLeistungenConfigured && hpCoursesConfigured) ? "courses" : string.Empty;
                    // Online redemption is allowed when named services exist or when any published
                    // course's options JSON permits pass cards.
                    payload.CanRedeemPassCardsOnline = hpLeistungenConfigured
                        || publishedCourses.Any(c => CoursePortalOptionsModel.FromJson(c.CourseOptionsJson).AllowPassCards);
                }
                else
                {
                    // Resetting these fields keeps earlier values on a reused payload from
                    // surviving when booking is unavailable.
                    payload.BookingUrl = string.Empty;
                    payload.BookingDefaultMode = string.Empty;
                    payload.CanRedeemPassCardsOnline = false;
                }

                PatientEntity? patEntity = null;
                // A failed patient lookup is swallowed on its own, so patEntity stays null and
                // enrichment still runs.
                try
                {
                    patEntity = await db.GetPatientAsync(patientId);
                    if (patEntity != null)
                    {
                        // The outer Trim removes the joining space when the house number is empty,
                        // leaving just the street.
                        var patStreet = ((patEntity.Strasse ?? string.Empty).Trim() + " " + (patEntity.Hausnummer ?? string.Empty).Trim()).Trim();
                        // The phone prefers Mobiltelefon and falls back to KontaktInfo.
                        var patPhone = !string.IsNullOrWhiteSpace(patEntity.Mobiltelefon) ? patEntity.Mobiltelefon.Trim() : (patEntity.KontaktInfo ?? string.Empty).Trim();
                        payload.BookingPrefill = new CompanionBookingPrefillDto
                        {
                            FirstName = (patEntity.Vorname ?? string.Empty).Trim(),
                            LastName = (patEntity.Nachname ?? string.Empty).Trim(),
                            Email = (patEntity.Email ?? string.Empty).Trim(),
                            Phone = patPhone,
                            Street = patStreet,
                            PostalCode = (patEntity.PLZ ?? string.Empty).Trim(),
                            City = (patEntity.Ort ?? string.Empty).Trim(),
                        };
                    }
                }
                catch { }

                // The already loaded appointments and slug are reused here, and patEntity may be
                // null.
                await EnrichPayloadWithAppointmentsAsync(payload, patientId, patEntity, allAppointmentEntities, db, praxis, bookingSlug);
            }
            catch
            {
            }
        }
    }
}

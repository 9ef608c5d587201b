/*
 * Part of the appointments view model that handles course-session cancellations, Google Calendar
 * text and cancellation mail. SettleCancelledCourseSessionsAsync plans, per active participant,
 * how many pass-card stamps to restore and how much of the course invoice to credit, asks for
 * confirmation, books each plan, then refreshes the course caches. The static helpers turn an
 * appointment and patient into a Google event title and description, optionally anonymized, and
 * strip internal tags and the log section from notes. Other helpers read booking e-mail and name
 * lines from notes, open a cancellation e-mail draft, and collect participant recipients with an
 * e-mail address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Settles cancelled sessions of a <b>group/course</b> date: after confirmation, the affected
    /// participants get their used pass-card stamps restored and/or a proportional GoBD-compliant
    /// partial credit note on their course invoice.
    /// </summary>
    private async System.Threading.Tasks.Task SettleCancelledCourseSessionsAsync(PraxismanagerV2.Core.Models.AppointmentEntity primaryAppt, PraxismanagerV2.Core.Models.CoursePortalOptionsModel primaryOpts, int totalSessionsBefore, int totalSessionsAfter, string cancelledSummary)
    {
        // Number of sessions that disappeared, e.g. 8 before and 6 after gives 2; zero or a
        // negative value means nothing was removed and the method returns at once.
        int cancelledCount = totalSessionsBefore - totalSessionsAfter;
        if (primaryAppt == null || cancelledCount <= 0)
        {
            return;
        }

        // Cancelled and waiting-list participants are left out (case-insensitive status match)
        // because they hold no paid seat to settle.
        var participants = (await _db.GetParticipantsForAppointmentAsync(primaryAppt.Id))
            .Where(p => !string.Equals(p.Status, "Storniert", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.Status, "Warteliste", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (participants.Count == 0)
        {
            return;
        }

        var allInvoices = await _db.GetAllInvoicesAsync();
        // ToDictionary throws if two invoices share an Id differing only in case, since the
        // comparer ignores case; blank Ids are filtered first so they cannot collide.
        var invById = allInvoices.Where(i => !string.IsNullOrWhiteSpace(i.Id)).ToDictionary(i => i.Id, i => i, StringComparer.OrdinalIgnoreCase);
        // Pass cards are rebuilt from notes of category "PassCard"; entries that fail to parse or
        // have no Id are dropped before indexing.
        var cardsById = (await _db.GetNotesByCategoryAsync("PassCard"))
            .Select(n => PraxismanagerV2.Core.Models.PassCardModel.FromNote(n, null))
            .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Id))
            .ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase);

        // Each plan holds everything the booking loop needs, so no data is reloaded after the user
        // confirms.
        var plans = new List<(PraxismanagerV2.Core.Models.AppointmentParticipantEntity Participant, int StampsToRefund, string CardId, PraxismanagerV2.Core.Models.InvoiceEntity Invoice, decimal InvoiceRefund)>();
        int planStampTotal = 0;
        int planRefundCount = 0;

        foreach (var participant in participants)
        {
            // This reference string is what ties stamp redemptions on a card to this participant's
            // course seat.
            string partRef = "COURSEPART:" + participant.Id;
            string cardId = participant.PassCardId ?? string.Empty;
            int used = 0;
            // Known card id: count the redemptions booked for this seat on that card.
            if (!string.IsNullOrWhiteSpace(cardId) && cardsById.TryGetValue(cardId, out var card))
            {
                used = PraxismanagerV2.Core.Models.PassCardService.CountRedeemedForReference(card, partRef);
            }
            else if (participant.PassCardRedeemed || !string.IsNullOrWhiteSpace(participant.PassCardId))
            {
                // Card id missing or unknown: scan all cards for the first one holding redemptions
                // for this seat and adopt its id.
                var card2 = cardsById.Values.FirstOrDefault(c => PraxismanagerV2.Core.Models.PassCardService.CountRedeemedForReference(c, partRef) > 0);
                if (card2 != null)
                {
                    cardId = card2.Id;
                    used = PraxismanagerV2.Core.Models.PassCardService.CountRedeemedForReference(card2, partRef);
                }
            }
            // If the participant is marked as redeemed or has a card id but no booking was found,
            // one stamp is assumed as used.
            if (used == 0 && (participant.PassCardRedeemed || !string.IsNullOrWhiteSpace(cardId)))
            {
                used = 1;
            }

            InvoiceEntity origInv = null;
            // Only a live invoice is eligible: not cancelled, not IsZurueckgehalten, and not
            // itself a "Storno" document.
            if (!string.IsNullOrWhiteSpace(participant.InvoiceId) && invById.TryGetValue(participant.InvoiceId, out var inv)
                && !inv.IsCanceled && !inv.IsZurueckgehalten && !string.Equals(inv.Zahlart, "Storno", StringComparison.OrdinalIgnoreCase))
            {
                origInv = inv;
            }

            int stampsToRefund = 0;
            decimal invoiceRefund = 0m;

            // Per-session mode: stamps paid for individual sessions and the invoice covers the
            // rest.
            if (primaryOpts.PassCardPerSession)
            {
                // Stamps beyond the sessions that remain go back, e.g. 8 stamps used and 6
                // sessions left refunds 2; 3 used and 6 left refunds none.
                stampsToRefund = Math.Max(0, used - Math.Max(0, totalSessionsAfter));
                if (origInv != null)
                {
                    // Sessions covered by the invoice are the total minus stamped ones, e.g. 10
                    // before, 4 stamped gives 6; 8 after gives 4, so delta is 2.
                    int sessionsBefore = Math.Max(0, totalSessionsBefore - used);
                    int sessionsAfter = Math.Max(0, totalSessionsAfter - used);
                    int delta = Math.Max(0, sessionsBefore - sessionsAfter);
                    // Value already credited is the absolute gross of every "Storno" invoice
                    // pointing at this one, so repeated cancellations never credit more than the
                    // invoice holds.
                    decimal alreadyStorniert = allInvoices.Where(x => x.StornoReferenceId == origInv.Id && string.Equals(x.Zahlart, "Storno", StringComparison.OrdinalIgnoreCase)).Sum(x => Math.Abs(x.SummeBrutto));
                    decimal remainingValue = Math.Max(0m, origInv.SummeBrutto - alreadyStorniert);
                    if (delta > 0 && sessionsBefore > 0 && remainingValue > 0)
                    {
                        // Pro-rata credit, e.g. 120.00 remaining, delta 2 of 6 sessions gives
                        // 40.00; when every invoiced session is gone the whole remaining value is
                        // credited.
                        invoiceRefund = delta >= sessionsBefore ? remainingValue : Math.Round(remainingValue * delta / sessionsBefore, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }
            else
            {
                // Otherwise stamps are never returned, and only participants who paid without a
                // stamp get an invoice credit.
                stampsToRefund = 0;
                if (used == 0 && origInv != null)
                {
                    decimal alreadyStorniert = allInvoices.Where(x => x.StornoReferenceId == origInv.Id && string.Equals(x.Zahlart, "Storno", StringComparison.OrdinalIgnoreCase)).Sum(x => Math.Abs(x.SummeBrutto));
                    decimal remainingValue = Math.Max(0m, origInv.SummeBrutto - alreadyStorniert);
                    if (remainingValue > 0)
                    {
                        // Share of the remaining value equal to the cancelled share of the course,
                        // e.g. 200.00 with 2 of 8 sessions cancelled gives 50.00; Math.Max keeps
                        // the divisor at least 1.
                        invoiceRefund = cancelledCount >= totalSessionsBefore ? remainingValue : Math.Round(remainingValue * cancelledCount / Math.Max(1, totalSessionsBefore), 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            // Participants with nothing to restore or credit get no plan and do not appear in the
            // confirmation counts.
            if (stampsToRefund > 0 || invoiceRefund > 0m)
            {
                plans.Add((participant, stampsToRefund, cardId, origInv, invoiceRefund));
                planStampTotal += stampsToRefund;
                if (invoiceRefund > 0m) planRefundCount++;
            }
        }

        // No plan means no dialog at all, so the user is only asked when something would be
        // booked.
        if (plans.Count == 0) return;

        string cleanTitle = StripCourseSessionSuffix(primaryAppt.Titel);
        // A blank title after suffix stripping falls back to a generic label used in the dialog,
        // credit texts and notices.
        if (string.IsNullOrWhiteSpace(cleanTitle)) cleanTitle = "Kurs / Workshop";

        var planLines = new List<string>();
        if (planStampTotal > 0)
        {
            planLines.Add($"• {planStampTotal} Mehrfachkarten-Stempel wieder auf der jeweiligen Karte gutschreiben");
        }
        if (planRefundCount > 0)
        {
            planLines.Add($"• {planRefundCount} Rechnung(en) anteilig per GoBD-Gutschrift korrigieren bzw. überzahlte Beträge als Erstattung markieren");
        }

        // Nothing has been written yet; the dialog lists only the plan totals and a No leaves all
        // cards and invoices untouched.
        var confirm = Views.Windows.AppDialog.Show(
            $"Es wurden {cancelledCount} Kurstermin(e) ({cancelledSummary}) aus „{cleanTitle}“ entfernt.\n\n" +
            $"Möchtest du den betroffenen Teilnehmern diesen entfallenen Termin automatisch ausgleichen?\n\n" +
            string.Join("\n", planLines),
            "Entfallener Kurstermin – Ausgleich & Gutschrift",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        var refundTodos = new List<PraxismanagerV2.Services.CourseRefundTodoItem>();
        int refundedStampSum = 0;
        int createdCredits = 0;

        foreach (var plan in plans)
        {
            // Stamps are refunded one session per call; a failing call is swallowed so the other
            // units and participants still run, and only calls reporting success are counted.
            for (int unit = 0; unit < plan.StampsToRefund; unit++)
            {
                try
                {
                    var (refunded, _, _, _) = await PraxismanagerV2.Core.Models.PassCardService.RefundSingleCourseSessionAsync(_db, plan.CardId, "COURSEPART:" + plan.Participant.Id);
                    if (refunded) refundedStampSum++;
                }
                catch { }
            }

            if (plan.Invoice != null && plan.InvoiceRefund > 0m)
            {
                try
                {
                    PraxismanagerV2.Core.Models.PatientEntity pat = null;
                    if (!string.IsNullOrWhiteSpace(plan.Invoice.PatientId))
                    {
                        // The loaded Patients list is checked first and the database only when the
                        // patient is not in it; the patient only feeds the name on a refund to-do.
                        pat = Patients.FirstOrDefault(x => x.Id == plan.Invoice.PatientId) ?? await _db.GetPatientAsync(plan.Invoice.PatientId);
                    }

                    // Credit note creation is delegated; its result says whether a note was
                    // created and how much must be paid back to the customer.
                    var credit = await PraxismanagerV2.Services.InvoiceStornoHelper.CreateCoursePartialCreditNoteAsync(
                        _db, plan.Invoice, plan.InvoiceRefund, cleanTitle, cancelledSummary,
                        "Entfallener Kurstermin (" + cancelledSummary + ")");

                    if (credit.Created)
                    {
                        createdCredits++;
                        // A positive payback amount means money already received has to go back,
                        // so it becomes a to-do item instead of only a credit.
                        if (credit.RefundToCustomerAmount > 0m)
                        {
                            refundTodos.Add(new PraxismanagerV2.Services.CourseRefundTodoItem
                            {
                                PatientId = plan.Invoice.PatientId,
                                ParticipantName = pat != null && !string.IsNullOrWhiteSpace(pat.DisplayName)
                                    ? pat.DisplayName
                                    : (string.IsNullOrWhiteSpace(plan.Participant.DisplayName) ? "Kursteilnehmer" : plan.Participant.DisplayName),
                                InvoiceNumber = plan.Invoice.RechnungsNummer,
                                RefundAmount = credit.RefundToCustomerAmount
                            });
                        }
                    }
                }
                catch { }
            }
        }

        // Caches are rebuilt from a fresh appointment load after all bookings so course status
        // shown reflects the new stamps and credits.
        var refreshedAppointments = await _db.GetAllAppointmentsAsync();
        await RefreshCourseStatusCachesAsync(refreshedAppointments);

        // When any payback to-dos exist they are created and shown instead of the snackbar; the
        // snackbar appears only if at least one stamp or credit was booked.
        if (refundTodos.Count > 0)
        {
            await PraxismanagerV2.Services.InvoiceStornoHelper.CreateRefundTodosAndShowNoticeAsync(_db, cleanTitle, "Entfallener Termin (" + cancelledSummary + ")", refundTodos);
        }
        else if (refundedStampSum > 0 || createdCredits > 0)
        {
            _snackbar.Show("Kurs-Ausgleich gebucht",
                $"{refundedStampSum} Stempel gutgeschrieben, {createdCredits} Teilgutschrift(en) GoBD-konform erstellt.",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.CloudSync24, 14), TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>
    /// Missing settings count as not anonymized.
    /// </summary>
    internal bool IsGoogleAnonymized() => GetPraxisSettings()?.AnonymizeGoogleCalendar ?? false;

    /// <summary>
    /// Everything up to and including "Online:" is cut off, e.g. "Online: Erstgespräch" becomes
    /// "Erstgespräch".
    /// </summary>
    internal static string BuildPatientGoogleTitle(PraxismanagerV2.Core.Models.AppointmentEntity appt, PraxismanagerV2.Core.Models.PatientEntity patient, bool anonymize = false)
    {
        string cleanTitle = (appt?.Titel ?? string.Empty).Trim();
        int onlineIdx = cleanTitle.IndexOf("Online:", StringComparison.OrdinalIgnoreCase);
        if (onlineIdx >= 0) cleanTitle = cleanTitle.Substring(onlineIdx + "Online:".Length).Trim();

        // Blank or generic titles carry no appointment type, so they are handled like a blocked
        // slot.
        bool isBlocked = string.IsNullOrWhiteSpace(cleanTitle) ||
                         string.Equals(cleanTitle, "Termin", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(cleanTitle, "Praxis-Termin (Blockiert)", StringComparison.OrdinalIgnoreCase);
        // A title that already contains the patient's display name, last name or company, or
        // equals the first name, is also treated as blocked so the name never appears as the
        // appointment type.
        if (!isBlocked && patient != null)
        {
            if (!string.IsNullOrWhiteSpace(patient.DisplayName) && cleanTitle.Contains(patient.DisplayName, StringComparison.OrdinalIgnoreCase)) isBlocked = true;
            else if (!string.IsNullOrWhiteSpace(patient.Nachname) && cleanTitle.Contains(patient.Nachname.Trim(), StringComparison.OrdinalIgnoreCase)) isBlocked = true;
            else if (!string.IsNullOrWhiteSpace(patient.Firma) && cleanTitle.Contains(patient.Firma.Trim(), StringComparison.OrdinalIgnoreCase)) isBlocked = true;
            else if (!string.IsNullOrWhiteSpace(patient.Vorname) && string.Equals(cleanTitle, patient.Vorname.Trim(), StringComparison.OrdinalIgnoreCase)) isBlocked = true;
        }

        // Anonymized titles never include patient data: blocked slots get a fixed label, others a
        // "Praxis: " prefix, e.g. "Massage" becomes "Praxis: Massage" and an existing prefix is
        // kept.
        if (anonymize)
        {
            if (isBlocked) return appt?.IsProposal == true ? "[Vorschlag] Praxis-Termin" : "Praxis-Termin (Blockiert)";
            string anonTitle = cleanTitle.StartsWith("Praxis:", StringComparison.OrdinalIgnoreCase) ? cleanTitle : "Praxis: " + cleanTitle;
            return appt?.IsProposal == true ? "[Vorschlag] " + anonTitle : anonTitle;
        }

        // Name preference is first plus last name, then company, then display name; without a
        // patient it is empty.
        string patientName = patient != null 
            ? (!string.IsNullOrWhiteSpace(patient.Nachname) ? (patient.Vorname + " " + patient.Nachname).Trim() :
               (!string.IsNullOrWhiteSpace(patient.Firma) ? patient.Firma.Trim() : (patient.DisplayName ?? string.Empty).Trim()))
            : string.Empty;
            
        string appointmentType = isBlocked ? string.Empty : cleanTitle;
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(patientName)) parts.Add(patientName);
        if (!string.IsNullOrWhiteSpace(appointmentType)) parts.Add(appointmentType);

        // Parts are joined with a dash, e.g. patient name plus "Massage"; if both are empty the
        // title is "Praxis-Termin", and proposals get the "[Vorschlag] " prefix.
        string title = parts.Count > 0 ? string.Join(" – ", parts) : "Praxis-Termin";
        return appt?.IsProposal == true ? "[Vorschlag] " + title : title;
    }

    internal static string BuildPatientGoogleDescription(PraxismanagerV2.Core.Models.AppointmentEntity appt, PraxismanagerV2.Core.Models.PatientEntity patient, string cleanNotes, bool anonymize)
    {
        // Anonymized events get no description, so no contact data or notes leave the practice.
        if (anonymize) return string.Empty;
        var lines = new List<string>();
        if (patient != null)
        {
            string fullName = (patient.Vorname + " " + patient.Nachname).Trim();
            if (string.IsNullOrWhiteSpace(fullName)) fullName = (patient.DisplayName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(fullName)) lines.Add("Patient: " + fullName);

            // KontaktInfo is preferred over the mobile number.
            string tel = !string.IsNullOrWhiteSpace(patient.KontaktInfo) ? patient.KontaktInfo.Trim() : (patient.Mobiltelefon ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(tel)) lines.Add("Telefon: " + tel);

            string street = (patient.Strasse + " " + patient.Hausnummer).Trim();
            string city = (patient.PLZ + " " + patient.Ort).Trim();
            // Empty street or city parts are skipped, so only one of them yields no stray comma.
            string addr = string.Join(", ", new[] { street, city }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(addr)) lines.Add("Adresse: " + addr);
        }
        if (appt?.IsHouseCall == true && !string.IsNullOrWhiteSpace(appt.VisitAddress))
        {
            string houseCall = !string.IsNullOrWhiteSpace(appt.VisitLocationName)
                ? appt.VisitLocationName.Trim() + " (" + appt.VisitAddress.Trim() + ")"
                : appt.VisitAddress.Trim();
            lines.Add("Hausbesuch: " + houseCall);
        }
        if (!string.IsNullOrWhiteSpace(cleanNotes)) lines.Add("Notizen: " + cleanNotes.Trim());
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns empty for blank input; otherwise strips buffer markers, internal tags, the log
    /// section and HTML in that order.
    /// </summary>
    internal static string CleanNotesForGoogle(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var stripped = PraxismanagerV2.Core.AppointmentBuffers.Strip(raw);
        // Removes bracketed sync and meta tags such as "[GPRIV]" or "[GCAL:…]"; "ANAMNESE:" is
        // also removed with an empty value.
        stripped = Regex.Replace(stripped, @"\[(?:G_ID:[^\]]+|GCAL:[^\]]+|GPRIV|GSTAFF:[^\]]+|MSEVT:[^\]]+|ZMID:[^\]]+|ANAMNESE:[^\]]*)\]", "").Trim();
        // Remove the log section from the notes sent to Google Calendar
        int logIdx = stripped.IndexOf("--- LOG ---", System.StringComparison.Ordinal);
        if (logIdx >= 0) stripped = stripped.Substring(0, logIdx).Trim();
        return PraxismanagerV2.Helpers.CalendarNotesHtmlHelper.CleanHtmlIfNeeded(stripped).Trim();
    }

    private async System.Threading.Tasks.Task DeleteStaffGoogleEventAsync(PraxismanagerV2.Core.Models.AppointmentEntity appt)
    {
        try
        {
            // Only the first "[GSTAFF:…]" tag is used as the staff event id; no tag means no call,
            // and any error during deletion is swallowed.
            var match = System.Text.RegularExpressions.Regex.Match(appt?.Notizen ?? "", @"\[GSTAFF:([^\]]+)\]");
            if (match.Success)
            {
                await _googleCalendar.DeleteEventAsync(match.Groups[1].Value);
            }
        }
        catch { }
    }

    /// <summary>
    /// First line starting with "E-Mail:" wins; 7 is the length of that prefix, so the rest of the
    /// line is the address.
    /// </summary>
    internal static string ExtractBookingEmailFromNotes(string notizen)
    {
        if (string.IsNullOrWhiteSpace(notizen)) return string.Empty;
        foreach (var line in notizen.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("E-Mail:", StringComparison.OrdinalIgnoreCase))
                return t.Substring(7).Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// First "Patient:" or "Teilnehmer:" line is split on spaces, e.g. "Teilnehmer: Anna von
    /// Beispiel" gives first "Anna" and last "von Beispiel"; no match returns three empty strings.
    /// </summary>
    internal static (string FullName, string FirstName, string LastName) ExtractBookingNameFromNotes(string notizen)
    {
        if (string.IsNullOrWhiteSpace(notizen)) return (string.Empty, string.Empty, string.Empty);
        foreach (var line in notizen.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("Patient:", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("Teilnehmer:", StringComparison.OrdinalIgnoreCase))
            {
                // The matched prefix contains a colon, so the index is always found here.
                int colonIdx = t.IndexOf(':');
                var fullName = (colonIdx >= 0 ? t.Substring(colonIdx + 1) : t).Trim();
                var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string first = parts.Length > 0 ? parts[0] : string.Empty;
                string last = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : string.Empty;
                return (fullName, first, last);
            }
        }
        return (string.Empty, string.Empty, string.Empty);
    }

    private async System.Threading.Tasks.Task OpenCancellationEmailDraftAsync(PraxismanagerV2.Core.Models.AppointmentEntity appt, string fallbackEmail = null)
    {
        if (appt == null) return;

        PraxismanagerV2.Core.Models.PatientEntity pat = null;
        // "PORTAL" marks a booking without a patient record, so no lookup is made.
        if (!string.IsNullOrWhiteSpace(appt.PatientId) && appt.PatientId != "PORTAL")
        {
            pat = Patients.FirstOrDefault(p => p.Id == appt.PatientId) ?? await _db.GetPatientAsync(appt.PatientId);
        }

        // Address priority: patient record, then the caller's fallback, then an "E-Mail:" line in
        // the notes; with none the draft is not opened.
        string email = !string.IsNullOrWhiteSpace(pat?.Email) ? pat.Email.Trim() :
                       !string.IsNullOrWhiteSpace(fallbackEmail) ? fallbackEmail.Trim() :
                       ExtractBookingEmailFromNotes(appt.Notizen);

        if (string.IsNullOrWhiteSpace(email)) return;

        var settings = GetPraxisSettings();
        // The signature is the first word of Inhaber, or a team label when it is blank.
        string firstName = string.IsNullOrWhiteSpace(settings.Inhaber) ? "Dein Praxisteam" : settings.Inhaber.Split(' ')[0];
        string typeName = appt.Titel ?? "Termin";
        int onlineIdx = typeName.IndexOf("Online: ", StringComparison.OrdinalIgnoreCase);
        // 8 is the length of "Online: " including the space, so the online prefix is cut from the
        // subject.
        if (onlineIdx >= 0) typeName = typeName.Substring(onlineIdx + 8).Trim();
        string subject = "Terminabsage: " + typeName + " - " + settings.PraxisName;

        string anrede;
        string body;
        bool isSie;
        string nachname;
        if (pat != null)
        {
            anrede = pat.Briefanrede(settings.StandardAnsprache);
            // Formal address is chosen when the salutation looks formal or the practice default is
            // "Sie".
            isSie = anrede.Contains("Frau") || anrede.Contains("Herr") || anrede.Contains("geehrte") || settings.StandardAnsprache == "Sie";
            // The name used in the body defaults to the first name and switches to title plus last
            // name, or the last name, for formal address.
            nachname = pat.Vorname;
            if (anrede.Contains("Frau")) nachname = "Frau " + pat.Nachname;
            else if (anrede.Contains("Herr")) nachname = "Herr " + pat.Nachname;
            else if (isSie) nachname = pat.Nachname;
        }
        else
        {
            // Without a patient record the salutation and name come from the booking lines in the
            // notes, following the practice default.
            var (fullName, firstName2, lastName2) = ExtractBookingNameFromNotes(appt.Notizen);
            isSie = settings.StandardAnsprache == "Sie";
            if (isSie)
            {
                anrede = !string.IsNullOrWhiteSpace(fullName) ? "Guten Tag " + fullName + "," : "Guten Tag,";
                nachname = !string.IsNullOrWhiteSpace(lastName2) ? lastName2 : fullName;
            }
            else
            {
                anrede = !string.IsNullOrWhiteSpace(firstName2) ? "Hallo " + firstName2 + "," : "Hallo,";
                nachname = firstName2;
            }
        }

        body = isSie
            ? $"{anrede}\n\nhiermit bestätige ich die Stornierung Ihres Termins am {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr.\n\nSollten Sie Fragen haben oder einen neuen Termin vereinbaren wollen, melden Sie sich gerne bei mir.\n\nViele Grüße,\n{firstName}"
            : $"{anrede}\n\nhiermit bestätige ich die Stornierung unseres Termins am {appt.StartTime:dd.MM.yyyy} um {appt.StartTime:HH:mm} Uhr.\n\nSolltest du Fragen haben oder einen neuen Termin vereinbaren wollen, melde dich gerne bei mir.\n\nViele Grüße,\n{firstName}";
            
        // Any "{PatientAnsprache}" placeholder in the composed body is replaced with the chosen
        // name, or removed when it is null.
        body = body.Replace("{PatientAnsprache}", nachname ?? string.Empty);

        string patId = pat != null ? pat.Id : string.Empty;
        // The preview window comes from the service container and is shown modally, so the method
        // returns only after it closes.
        var win = App.Services.GetRequiredService<PraxismanagerV2.Views.Windows.EmailPreviewWindow>();
        var attachments = new List<string>();
        win.LoadDraft(patId, email, subject, body, attachments, "", null);
        win.ShowDialog();
    }

    /// <summary>
    /// Löst für einen Kurs-Termin die nicht stornierten Teilnehmer-Empfänger mit E-Mail-Adresse auf
    /// (Teilnehmer-Zeile bzw. verknüpfter Patient).
    /// </summary>
    private async System.Threading.Tasks.Task<List<(PraxismanagerV2.Core.Models.AppointmentParticipantEntity Participant, PraxismanagerV2.Core.Models.PatientEntity Patient, string RecipientEmail, string DisplayName)>> ResolveActiveCourseRecipientsAsync(string appointmentId)
    {
        // A blank appointment id returns the empty list; unlike the settlement, waiting-list
        // participants are included here.
        var result = new List<(PraxismanagerV2.Core.Models.AppointmentParticipantEntity, PraxismanagerV2.Core.Models.PatientEntity, string, string)>();
        if (string.IsNullOrWhiteSpace(appointmentId)) return result;

        var participants = await _db.GetParticipantsForAppointmentAsync(appointmentId);
        foreach (var p in participants.Where(x => !string.Equals(x.Status, "Storniert", StringComparison.OrdinalIgnoreCase)))
        {
            PraxismanagerV2.Core.Models.PatientEntity pat = null;
            if (!string.IsNullOrWhiteSpace(p.PatientId) && !string.Equals(p.PatientId, "PORTAL", StringComparison.OrdinalIgnoreCase))
            {
                pat = Patients.FirstOrDefault(x => x.Id == p.PatientId) ?? await _db.GetPatientAsync(p.PatientId);
            }
            // The participant's own address wins over the linked patient's; participants without
            // any address are skipped.
            string email = !string.IsNullOrWhiteSpace(p.ParticipantEmail) ? p.ParticipantEmail.Trim() : pat?.Email?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email)) continue;
            // Name falls back from the participant's display name to the patient's full name, then
            // to a generic label.
            string name = !string.IsNullOrWhiteSpace(p.DisplayName) ? p.DisplayName.Trim() : (pat != null ? (pat.Vorname + " " + pat.Nachname).Trim() : "Teilnehmer/in");
            result.Add((p, pat, email, name));
        }

        return result;
    }
}

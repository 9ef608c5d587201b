/*
 * Deletes a calendar appointment after checking edit rights and the billing lock, with extra
 * handling for group courses. For course appointments it first asks whether to remove only one
 * session or the whole series. Removing a single session rewrites the primary appointment's course
 * options instead of deleting a record. Before the final confirmation it gathers participants,
 * active invoices and pass-card redemptions so the dialog can announce storno invoices and credit
 * refunds. After a Yes it refunds pass cards, creates storno invoices and refund to-dos, and
 * deletes participants, child and sibling appointments and the appointment itself. It then
 * refreshes the calendars, removes Google events in the background and optionally sends
 * cancellation emails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task DeleteAppointmentAsync(AppointmentDisplayModel model)
    {
        // A null argument or an external appointment ends the command without any message, and
        // EnsureCanEdit can still stop it before anything is read or changed.
        if (model == null || model.IsExternal) return;
        if (!EnsureCanEdit(model, true)) return;

        // Abgerechnete Termine sind gesperrt — es sei denn, der Termin hängt an einer
        // Mehrfachkarte. Dann darf der DB-Eintrag entfernt werden.
        bool isPassCardLinked = false;
        // passCardIdToRefund is only ever set together with isPassCardLinked, which is what allows
        // the null-forgiving operator at the later refund call.
        string? passCardIdToRefund = null;
        // Stays null unless the user picks "whole open series"; the closure is only invoked after
        // the final Yes, so cancelling the last dialog deletes no siblings.
        Func<Task>? deleteOpenSeriesSiblings = null;
        if (model.Appointment.IsAbgerechnet)
        {
            // An empty patient id or the literal "PORTAL" skips the pass-card lookup, so such
            // billed appointments always stay locked.
            if (!string.IsNullOrWhiteSpace(model.Appointment.PatientId)
                && model.Appointment.PatientId != "PORTAL")
            {
                // A card counts as linked when any of its redeemed sessions carries this
                // appointment's Id; the first matching card is the one refunded.
                var linkedPass = (await PassCardService.GetPassCardsForPatientAsync(
                    _db, model.Appointment.PatientId))
                    .FirstOrDefault(p => p.RedeemedSessions.Any(s => s.AppointmentId == model.Appointment.Id));
                if (linkedPass != null)
                {
                    isPassCardLinked = true;
                    passCardIdToRefund = linkedPass.Id;
                }
            }

            // Billed and not paid by a pass card: show the lock snackbar for three seconds and
            // stop.
            if (!isPassCardLinked)
            {
                _snackbar.Show(
                    "Gesperrt",
                    "Abgerechnete Termine können nicht mehr gelöscht werden.",
                    Wpf.Ui.Controls.ControlAppearance.Danger,
                    new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.LockClosed24 },
                    TimeSpan.FromSeconds(3));
                return;
            }
        }

        // Kurs-Splitting Logik (Primärtermin mit Nebenterminen oder Starttermin einer Kursreihe löschen)
        if (model.Appointment.IsGroupCourse && !string.IsNullOrWhiteSpace(model.Appointment.CourseOptionsJson))
        {
            // The parsed options decide between three mutually exclusive cases: a secondary
            // session, a primary with additional sessions, or a member of an open series.
            var delOpts = CoursePortalOptionsModel.FromJson(model.Appointment.CourseOptionsJson);

            // Fall 1: Löschen am SEKUNDÄREN Termin (PrimaryCourseAppointmentId vorhanden!)
            if (!string.IsNullOrWhiteSpace(delOpts.PrimaryCourseAppointmentId))
            {
                // The primary is searched only in the in-memory list; if it is missing, no dialog
                // appears and only this session goes through the normal delete path below.
                var primaryAppt = _allAppointmentEntities.FirstOrDefault(x => x.Id == delOpts.PrimaryCourseAppointmentId);
                if (primaryAppt != null)
                {
                    var primaryOpts = CoursePortalOptionsModel.FromJson(primaryAppt.CourseOptionsJson);
                    // Math.Max keeps the count at one or more, so the dialog never reports zero
                    // sessions.
                    int totalSessionsBefore = Math.Max(1, primaryOpts.GetAllSessionsChronological(primaryAppt.StartTime, primaryAppt.EndTime).Count);

                    string cleanPrimaryTitle = StripCourseSessionSuffix(primaryAppt.Titel);
                    var dialog = AppDialog.Show(
                        $"Dieser Kurstermin ({model.Appointment.StartTime:dd.MM.yyyy · HH:mm} Uhr) gehört zur Kursreihe „{cleanPrimaryTitle}“ ({totalSessionsBefore} Termine).\n\n" +
                        "• Klicke auf [Ja], um NUR diesen einzelnen Kurstermin zu entfernen.\n" +
                        "• Klicke auf [Nein], um die GESAMTE Kursreihe zu löschen.\n" +
                        "• Klicke auf [Abbrechen], um nichts zu löschen.",
                        "Kurstermin oder gesamte Kursreihe löschen?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    // Closing the dialog returns None, which is treated exactly like Cancel.
                    if (dialog == MessageBoxResult.Cancel || dialog == MessageBoxResult.None) return;
                    if (dialog == MessageBoxResult.Yes)
                    {
                        // Einzelnen Kurstermin entfernen aus primaryOpts
                        if (primaryOpts.AdditionalSessions != null)
                        {
                            // Sessions are matched by the invariant yyyy-MM-dd day only, so every
                            // additional session on that calendar day is removed, whatever its
                            // time.
                            var delDateIso = model.Appointment.StartTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            primaryOpts.AdditionalSessions.RemoveAll(x => x.DateIso == delDateIso);
                            // With no additional sessions left, the primary is no longer flagged
                            // as a multi-day course.
                            primaryOpts.IsMultiDayCourse = primaryOpts.AdditionalSessions.Count > 0;
                        }

                        int totalSessionsAfter = Math.Max(1, primaryOpts.GetAllSessionsChronological(primaryAppt.StartTime, primaryAppt.EndTime).Count);
                        // Settlement runs only when the count actually dropped, e.g. 5 before and
                        // 4 after; if no date matched, the counts stay equal and only the options
                        // are saved.
                        if (totalSessionsAfter < totalSessionsBefore)
                        {
                            await SettleCancelledCourseSessionsAsync(
                                primaryAppt, primaryOpts, totalSessionsBefore, totalSessionsAfter,
                                $"{model.Appointment.StartTime:dd.MM.yyyy · HH:mm} Uhr");
                        }

                        // In this branch the clicked secondary appointment is not deleted itself;
                        // only the primary's options change, followed by the linked-session sync
                        // and a calendar refresh.
                        primaryAppt.CourseOptionsJson = primaryOpts.ToJson();
                        await _db.SaveAppointmentAsync(primaryAppt);

                        await SyncMultiDayCourseLinkedSessionsAsync(primaryAppt, primaryOpts, false);
                        await RefreshCalendarsAsync(false, false, false, _allAppointmentEntities);

                        return;
                    }
                    else
                    {
                        // Gesamte Kursreihe (Nein): Löschprozess auf den primären Starttermin umlenken
                        model = new AppointmentDisplayModel { AppointmentId = primaryAppt.Id, Appointment = primaryAppt };
                    }
                }
            }
            // Fall 2: Löschen am PRIMÄREN Termin (AdditionalSessions vorhanden!)
            else if (delOpts.IsMultiDayCourse && delOpts.AdditionalSessions != null && delOpts.AdditionalSessions.Count > 0)
            {
                // Total is the additional sessions plus the primary itself, e.g. three additional
                // sessions give four.
                int totalSessionsBefore = delOpts.AdditionalSessions.Count + 1;
                string cleanTitle = StripCourseSessionSuffix(model.Appointment.Titel);

                var dialog = AppDialog.Show(
                    $"Dieser Starttermin ({model.Appointment.StartTime:dd.MM.yyyy · HH:mm} Uhr) gehört zur Kursreihe „{cleanTitle}“ ({totalSessionsBefore} Termine).\n\n" +
                    "• Klicke auf [Ja], um NUR diesen ersten Termin zu entfernen (der nächste Termin rückt als Starttermin nach).\n" +
                    $"• Klicke auf [Nein], um die GESAMTE Kursreihe ({totalSessionsBefore} Termine) zu löschen.\n" +
                    "• Klicke auf [Abbrechen], um nichts zu löschen.",
                    "Starttermin oder gesamte Kursreihe löschen?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (dialog == MessageBoxResult.Cancel || dialog == MessageBoxResult.None) return;
                if (dialog == MessageBoxResult.Yes)
                {
                    // The first entry of the resolved list becomes the new start; if the list is
                    // empty, control falls through to the normal delete, which removes the
                    // primary.
                    var sessionsSnapshot = BuildResolvedMultiDayCourseSessions(model.Appointment, delOpts);
                    if (sessionsSnapshot.Count > 0)
                    {
                        string oldFirstTime = $"{model.Appointment.StartTime:dd.MM.yyyy · HH:mm} Uhr";
                        var first = sessionsSnapshot[0];
                        model.Appointment.StartTime = first.StartDt;
                        model.Appointment.EndTime = first.EndDt;

                        // Removing the exact Source object keeps the promoted session from also
                        // remaining in AdditionalSessions.
                        delOpts.AdditionalSessions.Remove(first.Source);
                        delOpts.IsMultiDayCourse = delOpts.AdditionalSessions.Count > 0;

                        // E.g. four sessions before, three after; oldFirstTime labels the dropped
                        // session for the settlement.
                        int totalSessionsAfter = delOpts.AdditionalSessions.Count + 1;
                        await SettleCancelledCourseSessionsAsync(
                            model.Appointment, delOpts, totalSessionsBefore, totalSessionsAfter, oldFirstTime);
                        model.Appointment.CourseOptionsJson = delOpts.ToJson();

                        await _db.SaveAppointmentAsync(model.Appointment);

                        await SyncMultiDayCourseLinkedSessionsAsync(model.Appointment, delOpts, false);
                        await RefreshCalendarsAsync(false, false, false, _allAppointmentEntities);
                        return;
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(delOpts.CourseSeriesGroupId))
            {
                // Teil einer offenen Kurs-Serie (z. B. „Kurs doppeln“): Einzeltermin oder gesamte Reihe?
                var openSeriesSiblings = _allAppointmentEntities
                    .Where(x => x.IsGroupCourse)
                    .Where(x =>
                    {
                        // A sibling shares the CourseSeriesGroupId (case-insensitive) and has no
                        // CoursePaymentLinkId; the clicked appointment itself matches too, so a
                        // count of 1 means it stands alone.
                        var o = CoursePortalOptionsModel.FromJson(x.CourseOptionsJson);
                        return string.Equals(o.CourseSeriesGroupId, delOpts.CourseSeriesGroupId,
                                   StringComparison.OrdinalIgnoreCase)
                            && string.IsNullOrWhiteSpace(o.CoursePaymentLinkId);
                    })
                    .ToList();

                // With one match or none there is no series question and only the clicked
                // appointment is deleted.
                if (openSeriesSiblings.Count > 1)
                {
                    var seriesDialog = AppDialog.Show(
                        $"Dieser Kurstermin ({model.Appointment.StartTime:dd.MM.yyyy · HH:mm} Uhr) gehört zu einer offenen Kurs-Serie mit {openSeriesSiblings.Count} Terminen.\n\n" +
                        "• Klicke auf [Ja], um NUR diesen einzelnen Kurstermin zu löschen.\n" +
                        $"• Klicke auf [Nein], um ALLE {openSeriesSiblings.Count} Termine dieser Kurs-Serie zu löschen.\n" +
                        "• Klicke auf [Abbrechen], um nichts zu löschen.",
                        "Einzelnen Kurstermin oder gesamte Kurs-Serie löschen?",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    if (seriesDialog == MessageBoxResult.Cancel || seriesDialog == MessageBoxResult.None)
                        return;

                    // Choosing No marks the other open series members for deletion. They are
                    // removed only once the final confirmation further down is accepted. The
                    // clicked entry itself continues through the normal delete path.
                    if (seriesDialog == MessageBoxResult.No)
                    {
                        // The Id is copied into a local so the closure compares against a fixed
                        // value and skips the clicked entry, which the main delete handles.
                        var clickedId = model.Appointment.Id;
                        deleteOpenSeriesSiblings = async () =>
                        {
                            foreach (var sibling in openSeriesSiblings.Where(x => x.Id != clickedId))
                            {
                                // A failed database delete is ignored, the sibling still leaves
                                // the in-memory list, and the loop goes on with the next one.
                                try { await _db.DeleteAppointmentAsync(sibling); } catch { }
                                _allAppointmentEntities.RemoveAll(x => x.Id == sibling.Id);
                            }
                        };
                    }
                }
            }
        }

        // Prüfe zuerst, ob Teilnehmer oder Rechnungen vorhanden sind (beim Gruppenkurs)
        var existingCourseParts = new List<AppointmentParticipantEntity>();
        var activeCourseInvoices = new List<(AppointmentParticipantEntity Part, InvoiceEntity Inv)>();
        var activeCoursePassCards = new List<AppointmentParticipantEntity>();
        if (model.Appointment.IsGroupCourse)
        {
            // Uses the Id of the possibly redirected model, so after "whole series" these are the
            // primary's participants.
            existingCourseParts = await _db.GetParticipantsForAppointmentAsync(model.Appointment.Id);
            activeCoursePassCards = existingCourseParts
                .Where(p => !string.IsNullOrWhiteSpace(p.PassCardId))
                .ToList();

            var partsWithInv = existingCourseParts
                .Where(p => !string.IsNullOrWhiteSpace(p.InvoiceId))
                .ToList();

            // Invoices are only loaded when at least one participant references an invoice.
            if (partsWithInv.Count > 0)
            {
                var allInvs = await _db.GetAllInvoicesAsync();
                // Invoices without an Id are skipped; lookup by InvoiceId ignores case.
                var linkedInvsDict = allInvs
                    .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                    .ToDictionary(x => x.Id, x => x, StringComparer.OrdinalIgnoreCase);

                foreach (var part in partsWithInv)
                {
                    // An invoice is active when it exists, is not canceled, not IsZurueckgehalten
                    // and its Zahlart is not "Storno"; only these get a storno invoice later.
                    if (linkedInvsDict.TryGetValue(part.InvoiceId, out var inv)
                        && !inv.IsCanceled && !inv.IsZurueckgehalten && inv.Zahlart != "Storno")
                    {
                        activeCourseInvoices.Add((part, inv));
                    }
                }
            }
        }

        // Fallback title used in the storno reason and refund notice when the appointment has
        // none.
        string cleanCourseTitle = string.IsNullOrWhiteSpace(model.Appointment.Titel)
            ? "Kurs / Workshop"
            : model.Appointment.Titel.Trim();

        string msg;
        // The course wording takes priority; the pass-card note for a single appointment appears
        // only when no course invoices or redemptions exist.
        if (activeCourseInvoices.Count > 0 || activeCoursePassCards.Count > 0)
        {
            msg = $"Möchtest du den Kurs '{model.Appointment.Titel}' wirklich löschen?";
            if (activeCourseInvoices.Count > 0)
                msg += $"\n\nFür {activeCourseInvoices.Count} bereits erstellte Rechnung(en) wird automatisch eine GoBD-Stornorechnung erstellt.";
            if (activeCoursePassCards.Count > 0)
                msg += $"\n\nFür {activeCoursePassCards.Count} Mehrfachkarten-Einlösung(en) wird der Termin automatisch wieder gutgeschrieben.";
        }
        else if (isPassCardLinked)
        {
            msg = $"Möchtest du den Termin '{model.Appointment.Titel}' wirklich löschen?\n\n" +
                  "Hinweis: Der eingelöste Termin wird dabei automatisch wieder auf der Mehrfachkarte gutgeschrieben.";
        }
        else
        {
            msg = $"Möchtest du den Termin '{model.Appointment.Titel}' wirklich löschen?";
        }

        // All steps below run only after this Yes; answering No leaves the data unchanged.
        if (AppDialog.Show(msg, "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Mehrfachkarten-Guthaben wiederherstellen, falls der Termin über eine
            // Mehrfachkarte bezahlt wurde.
            if (isPassCardLinked)
            {
                // The single-appointment redemption is credited back by the appointment Id found
                // in the redeemed sessions.
                await PassCardService.RefundSessionForReferenceAsync(_db, passCardIdToRefund!, model.Appointment.Id);
            }

            // Guthaben der Gruppenkurs-Teilnehmer auf Mehrfachkarten zurückbuchen
            if (activeCoursePassCards.Count > 0)
            {
                foreach (AppointmentParticipantEntity part in activeCoursePassCards)
                {
                    try
                    {
                        // Course redemptions are referenced as "COURSEPART:" plus the participant
                        // Id with the stored redemption number; one failed refund does not stop
                        // the others.
                        await PassCardService.RefundSessionForReferenceAsync(
                            _db, part.PassCardId, "COURSEPART:" + part.Id, part.PassCardRedemptionNumber);
                    }
                    catch { }
                }
            }

            // Patiententerminabsage per E-Mail anbieten
            bool sendEmail = false;
            bool sendCourseCancelEmails = false;
            List<(AppointmentParticipantEntity Participant, PatientEntity Patient, string Email, string DisplayName)> courseRecipients = new();
            // Keyed by participant Id so each participant's email can be paired with their own
            // storno invoice.
            var stornoByParticipantId = new Dictionary<
                string, (InvoiceEntity Inv, List<InvoiceItemEntity> Items, string OrigNum, PatientEntity? Pat)>(StringComparer.OrdinalIgnoreCase);
            var fullCourseRefundTodos = new List<CourseRefundTodoItem>();

            if (activeCourseInvoices.Count > 0)
            {
                string stornoReason = $"Stornierung des Kurses „{cleanCourseTitle}“ am {model.Appointment.StartTime:dd.MM.yyyy}";
                foreach (var entry in activeCourseInvoices)
                {
                    var part = entry.Part;
                    var origInv = entry.Inv;
                    PatientEntity? pat = !string.IsNullOrWhiteSpace(origInv.PatientId)
                        ? await _db.GetPatientAsync(origInv.PatientId)
                        : null;

                    // One storno invoice is created per active invoice, before any participant or
                    // appointment is deleted.
                    var (stornoInv, stornoItems) = await InvoiceStornoHelper.CreateStornoInvoiceAsync(
                        _db, origInv, pat, stornoReason);

                    stornoByParticipantId[part.Id] = (stornoInv, stornoItems, origInv.RechnungsNummer, pat);

                    // A negative paid amount on the storno means money was received and must be
                    // paid back, e.g. -45 becomes a refund to-do of 45.
                    if (stornoInv.BetragBezahlt < 0)
                    {
                        // Name falls back from the patient's display name to the participant's,
                        // then to a generic label.
                        string personName = pat != null && !string.IsNullOrWhiteSpace(pat.DisplayName)
                            ? pat.DisplayName
                            : (string.IsNullOrWhiteSpace(part.DisplayName) ? "Kursteilnehmer" : part.DisplayName);

                        fullCourseRefundTodos.Add(new CourseRefundTodoItem
                        {
                            PatientId = origInv.PatientId,
                            ParticipantName = personName,
                            InvoiceNumber = origInv.RechnungsNummer,
                            RefundAmount = Math.Abs(stornoInv.BetragBezahlt)
                        });
                    }
                }
            }

            // The patient email comes from the display model, or else from a booking address
            // extracted from the notes.
            string? cancelEmail = !string.IsNullOrWhiteSpace(model.PatientEmail) ? model.PatientEmail : ExtractBookingEmailFromNotes(model.Appointment.Notizen);
            // A non-proposal group course notifies its participants instead of the owner; a
            // proposal, a private appointment or a missing address gets no email offer.
            if (model.Appointment.IsGroupCourse && !model.Appointment.IsProposal)
            {
                // Gruppenkurs: Teilnehmerinnen/Teilnehmer informieren (statt der sonst
                // überflüssigen Absage an den Kalender-Eintragsinhaber).
                courseRecipients = await ResolveActiveCourseRecipientsAsync(model.Appointment.Id);
                if (courseRecipients.Count > 0)
                {
                    // Singular wording names the one participant; otherwise only the count is
                    // shown.
                    string empfaengerText = courseRecipients.Count == 1
                        ? $"dem eingetragenen Teilnehmer ({courseRecipients[0].DisplayName})"
                        : $"den {courseRecipients.Count} eingetragenen Teilnehmern";
                    // The attachment hint appears only when storno invoices were created.
                    string stornoHint = stornoByParticipantId.Count > 0
                        ? " (inkl. der erstellten Stornorechnung als PDF-Anhang)"
                        : "";

                    var cancelDialog = AppDialog.Show(
                        $"Möchtest du {empfaengerText} die Stornierung des Kurses „{model.Appointment.Titel}“{stornoHint} per E-Mail senden?",
                        "Stornierungs-E-Mail an Teilnehmer",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    sendCourseCancelEmails = cancelDialog == MessageBoxResult.Yes;
                }
            }
            else if (!model.IsPrivate && !string.IsNullOrWhiteSpace(cancelEmail) && !model.Appointment.IsProposal)
            {
                var dialog = AppDialog.Show("Möchtest du dem Patienten eine Terminabsage per E-Mail senden?", "Stornierungs-E-Mail", MessageBoxButton.YesNo, MessageBoxImage.Question);

                sendEmail = dialog == MessageBoxResult.Yes;
            }

            // Participants are removed only after storno invoices and recipients have been built
            // from them; individual failures are ignored.
            if (model.Appointment.IsGroupCourse && existingCourseParts.Count > 0)
            {
                foreach (var part in existingCourseParts)
                {
                    try { await _db.DeleteAppointmentParticipantAsync(part); } catch { }
                }
            }

            // Gruppenkurs entfernt auch alle Folgetermine der Serie
            if (model.Appointment.IsGroupCourse)
            {
                // Follow-up course appointments point to the course through GroupOriginalId and
                // are removed from the database and from the in-memory list.
                var courseId = model.Appointment.Id;
                var childrenToDelete = _allAppointmentEntities
                    .Where(a => a.GroupOriginalId == courseId && a.IsGroupCourse)
                    .ToList();
                foreach (var child in childrenToDelete)
                {
                    try { await _db.DeleteAppointmentAsync(child); } catch { }
                    _allAppointmentEntities.RemoveAll(a => a.Id == child.Id);
                }
            }

            // Runs the deferred open-series deletion chosen in the series dialog.
            if (deleteOpenSeriesSiblings != null)
                await deleteOpenSeriesSiblings();

            // Unlike the loops above, this delete is not guarded, so a failure here ends the
            // command before the list update, refresh and emails.
            await _db.DeleteAppointmentAsync(model.Appointment);
            _allAppointmentEntities.RemoveAll(a => a.Id == model.Appointment.Id);

            // Refresh after every list change so removed children and siblings vanish from the
            // calendars.
            await RefreshCalendarsAsync(false, false, false, _allAppointmentEntities);

            // Refund to-dos and the notice are created only when at least one storno showed an
            // amount paid.
            if (fullCourseRefundTodos.Count > 0)
            {
                await InvoiceStornoHelper.CreateRefundTodosAndShowNoticeAsync(
                    _db,
                    cleanCourseTitle,
                    "Kursstornierung",
                    fullCourseRefundTodos);
            }

            // Google Calendar aus dem Hintergrund löschen
            var apptToDeleteGoogle = model.Appointment;
            // Google cleanup runs without being awaited; any exception is swallowed so it cannot
            // affect the command.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Imported events carry an "IMPORT_" prefix that is stripped to get the Google
                    // event id; a staff calendar copy is removed as well.
                    if (!string.IsNullOrEmpty(apptToDeleteGoogle.GoogleEventId))
                        await _googleCalendar.DeleteEventAsync(apptToDeleteGoogle.GoogleEventId.Replace("IMPORT_", ""));
                    await DeleteStaffGoogleEventAsync(apptToDeleteGoogle);
                }
                catch { }
            });

            // Course emails and the single-patient draft exclude each other; the course path wins.
            if (sendCourseCancelEmails)
            {
                await SendCourseCancellationEmailsAsync(model.Appointment, courseRecipients, stornoByParticipantId);
            }
            else if (sendEmail)
            {
                // cancelEmail is non-null here because sendEmail can only become true when it was
                // non-blank.
                await OpenCancellationEmailDraftAsync(model.Appointment, cancelEmail!);
            }
        }
    }

    /// <summary>
    /// Command wrapper that calls the overload with null as its argument.
    /// </summary>
    [RelayCommand]
    public Task CheckExpiredProposalsAsync() => CheckExpiredProposalsAsync(null);
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Interfaces;
using System.Windows;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // Startup checks that fill the notification bell once after the app is open.
    private async System.Threading.Tasks.Task CheckNotificationsOnStartupAsync()
    {
        // Any exception from here on ends the remaining checks without a message. Only the
        // contract and companion checks catch their own errors.
        try
        {
            // The checks wait two seconds before their first database call.
            await System.Threading.Tasks.Task.Delay(2000);

            // Contracts signed within the last 14 days.
            try
            {
                var links = await _db.GetNotesByCategoryAsync("VertragLink");
                foreach (var note in links)
                {
                    try
                    {
                        var info = System.Text.Json.JsonSerializer.Deserialize<ContractRequestInfo>(note.Inhalt);
                        if (info == null || !info.IsSigned) continue;
                        // Only signatures strictly newer than 14 days before now are listed. A
                        // missing SignedAt is skipped.
                        if (!info.SignedAt.HasValue || info.SignedAt.Value <= DateTime.Now.AddDays(-14)) continue;
                        // One key per signed request, so a contract is announced once until it is
                        // marked as seen.
                        var key = "contract:" + info.RequestId + ":Signed";
                        if (NotificationStateStore.IsSeen(key)) continue;

                        var patient = await _db.GetPatientAsync(note.PatientId);
                        var patName = patient?.DisplayName ?? "Patient/in";
                        // Notifications is changed only on the UI thread. Invoke blocks this loop
                        // until the insert and recount are done.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Notifications.Insert(0, new NotificationItem
                            {
                                Id = key,
                                Type = "contract",
                                Title = "Vertrag unterschrieben",
                                Message = $"{patName} hat den Vertrag unterschrieben.",
                                TargetType = NotificationTarget.Appointments,
                                TargetId = note.PatientId + "|" + info.AppointmentId,
                                TargetDate = info.AppointmentDate,
                                Timestamp = info.SignedAt ?? note.CreatedAt
                            });
                            RecalculateUnreadNotifications();
                        });
                    }
                    catch { /* one malformed contract-link note shouldn't abort the rest */ }
                }
            }
            catch { /* a DB/cloud hiccup on one optional startup check shouldn't abort the rest */ }

            // Pending companion uploads for patients.
            if (AppSession.Permissions.ViewPatients)
            {
                // Polling failures are ignored, so they never block the accounting checks.
                try { await CompanionRemoteService.SyncAllCompanionSessionsAsync(_db); } catch { }
            }

            // Overdue invoices and due expenses are only shown to users with accounting access.
            if (!AppSession.Permissions.ViewAccounting) return;

            var allInvoices = await _db.GetAllInvoicesAsync();
            var today = DateTime.Today;
            // The 0.01 margin keeps rounding leftovers from counting as open. Level 0 is due as
            // soon as anything is open, level 1 from 14 days after the invoice date, level 2 from
            // 28 days. Any higher level is never listed.
            var overdueInvoices = allInvoices
                .Where(i => !i.IsCanceled && !i.IsZurueckgehalten && i.SummeBrutto - i.BetragBezahlt > 0.01m &&
                            (i.ReminderLevel == 0 ||
                             (i.ReminderLevel == 1 && today >= i.RechnungsDatum.AddDays(14)) ||
                             (i.ReminderLevel == 2 && today >= i.RechnungsDatum.AddDays(28))))
                .OrderByDescending(i => i.SummeBrutto - i.BetragBezahlt)
                .ToList();

            if (overdueInvoices.Any())
            {
                var firstOverdue = overdueInvoices.First();
                var patient = await _db.GetPatientAsync(firstOverdue.PatientId);
                // With no patient record the fallback "Patient" is used, so the message is still
                // built.
                var patName = patient != null ? $"{patient.Vorname} {patient.Nachname}" : "Patient";
                var title = overdueInvoices.Count == 1 ? "Mahnung fällig" : $"{overdueInvoices.Count} Mahnungen fällig";
                var message = overdueInvoices.Count == 1
                    ? $"Rechnung {firstOverdue.RechnungsNummer} ({patName}, {firstOverdue.SummeBrutto:N2} €) ist überfällig."
                    : $"{overdueInvoices.Count} Rechnungen sind überfällig (z.B. {firstOverdue.RechnungsNummer} - {patName}).";
                // The key changes when the largest open invoice or the number of overdue invoices
                // changes, so the notice returns after either change even if an earlier one was
                // marked as seen.
                var mahnKey = $"mahnung:{firstOverdue.Id}:{overdueInvoices.Count}";

                if (!NotificationStateStore.IsSeen(mahnKey))
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Notifications.Insert(0, new NotificationItem
                        {
                            Id = mahnKey,
                            Title = title,
                            Message = message,
                            Type = "warning",
                            TargetType = NotificationTarget.Mahnung,
                            TargetId = firstOverdue.PatientId,
                            Timestamp = DateTime.Now
                        });
                        RecalculateUnreadNotifications();
                    });
                }
            }

            // Recurring expenses that are already due: one combined notification, not one per expense.
            var allRecurring = await _db.GetAllRecurringExpensesAsync();
            var dueExpenses = allRecurring.Where(e => e.IsActive && e.NextDueDate <= today).ToList();
            // The key is the sorted expense ids plus the earliest due date as yyyyMMdd. For ids 7
            // and 3 it starts "expenses:3,7:". Ids are sorted as strings, so "10" comes before
            // "9". The key changes when the set of due expenses or the earliest date changes.
            var expKey = dueExpenses.Any()
                ? "expenses:" + string.Join(",", dueExpenses.Select(e => e.Id.ToString()).OrderBy(x => x)) + ":" + dueExpenses.Min(e => e.NextDueDate).ToString("yyyyMMdd")
                : "";
            // Any() is checked first, so IsSeen is never called when nothing is due.
            if (dueExpenses.Any() && !NotificationStateStore.IsSeen(expKey))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Notifications.Insert(0, new NotificationItem
                    {
                        Id = expKey,
                        Title = "Ausgaben fällig",
                        Message = dueExpenses.Count == 1 ? $"'{dueExpenses[0].Beschreibung}' ist fällig und wird automatisch verbucht." : $"{dueExpenses.Count} wiederkehrende Ausgaben sind fällig (z.B. '{dueExpenses[0].Beschreibung}').",
                        Type = "warning",
                        TargetType = NotificationTarget.AccountingExpenses,
                        TargetId = null,
                        Timestamp = DateTime.Now
                    });
                    RecalculateUnreadNotifications();
                });
            }

            // Yearly notice for masters on invoices/cashbook entries older than the 10-year retention period.
            var retKey = $"retention10:{today.Year}";
            if (AppSession.IsMaster && !NotificationStateStore.IsSeen(retKey))
            {
                // In year Y the cutoff is 1 January of Y-10. A record dated 31 December of Y-11
                // counts as old, and one from 1 January of Y-10 does not.
                var cutoff = new DateTime(today.Year - 10, 1, 1);
                // This count includes cancelled invoices, because allInvoices is not filtered.
                var oldInv = allInvoices.Count(i => i.RechnungsDatum < cutoff);
                var allCash = await _db.GetAllCashbookEntriesAsync();
                var oldCash = allCash.Count(c => c.Datum < cutoff);
                if (oldInv + oldCash > 0)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Notifications.Insert(0, new NotificationItem
                        {
                            Id = retKey,
                            Title = "Aufbewahrungsfrist (10 Jahre)",
                            Message = $"{oldInv} Rechnungen und {oldCash} Kassenbuch-Buchungen sind aelter als 10 Jahre (vor {cutoff:dd.MM.yyyy}) und koennen aufgeraeumt/archiviert werden.",
                            Type = "info",
                            TargetType = NotificationTarget.AccountingInvoices,
                            TargetId = null,
                            Timestamp = DateTime.Now
                        });
                        RecalculateUnreadNotifications();
                    });
                }
            }
        }
        catch { }
    }

    public void Cleanup()
    {
        // The null checks allow Cleanup before either timer exists.
        _newsCheckTimer?.Stop();
        _cloudPingTimer?.Stop();
    }

    private void DispatchOnlinePortalNotification(string logId, string recordId, string action, string serializedData, DateTime createdAt)
    {
        // Add runs before the seen and permission checks, so every log id is recorded on its first
        // call, even one this user may not see. A repeated id then returns early without another
        // lookup. IsSeen then also skips ids already marked as seen in the persisted store.
        if (!_notifiedAuditLogIds.Add(logId) || NotificationStateStore.IsSeen(logId)) return;

        // Users with ManageOnlineBookings see everything; others only see online bookings
        // tagged with their own staff id ("STAFF:<id>").
        if (!AppSession.Permissions.ManageOnlineBookings &&
            !(action == "ONLINE_BOOKING" && serializedData.Contains("|||STAFF:" + AppSession.CurrentUser?.Id + "|||")))
            return;

        // SerializedData format: "appointmentTitle|||date|||...".
        var parts = serializedData.Split(new[] { "|||" }, StringSplitOptions.None);
        var apptTitle = parts.Length > 0 ? parts[0] : "Online-Termin";

        if (action == "ONLINE_CANCEL")
        {
            DateTime? apptDate = null;
            // An unparsable date leaves apptDate null, and the message then shows an empty date.
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var rd)) apptDate = rd;
            var notesText = parts.Length > 2 ? parts[2] : "";
            var patientName = ExtractPatientNameFromNotes(notesText);
            
            string msg = string.IsNullOrEmpty(patientName) 
                ? $"Termin '{apptTitle}' am {apptDate:dd.MM.yyyy HH:mm} Uhr wurde online storniert."
                : $"{patientName} hat den Termin am {apptDate:dd.MM.yyyy HH:mm} Uhr ({apptTitle}) online storniert.";

            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var newItem = new NotificationItem {
                    Id = logId,
                    Title = "Termin storniert",
                    Message = msg,
                    Type = "cancel",
                    TargetType = NotificationTarget.Appointments,
                    TargetDate = apptDate,
                    TargetId = recordId,
                    Timestamp = createdAt
                };
                Notifications.Insert(0, newItem);
                // These portal items set the unread flag and count directly, adding one per
                // inserted item.
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            });
        }
        else if (action == "ONLINE_RESCHEDULE")
        {
            DateTime? oldDate = null, newDate = null;
            // Layout for reschedules: title|||old date|||new date|||notes.
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var d1)) oldDate = d1;
            if (parts.Length > 2 && DateTime.TryParse(parts[2], out var d2)) newDate = d2;
            var notesText = parts.Length > 3 ? parts[3] : "";
            var patientName = ExtractPatientNameFromNotes(notesText);
            
            string msg = string.IsNullOrEmpty(patientName) 
                ? $"Termin '{apptTitle}' wurde von {oldDate:dd.MM. HH:mm} auf {newDate:dd.MM.yyyy HH:mm} Uhr verschoben."
                : $"{patientName} hat den Termin ({apptTitle}) auf {newDate:dd.MM.yyyy HH:mm} Uhr verschoben.";

            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var newItem = new NotificationItem {
                    Id = logId,
                    Title = "Termin verschoben",
                    Message = msg,
                    Type = "reschedule",
                    TargetType = NotificationTarget.Appointments,
                    TargetDate = newDate,
                    TargetId = recordId,
                    Timestamp = createdAt
                };
                Notifications.Insert(0, newItem);
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            });
        }
        else if (action == "ONLINE_BOOKING")
        {
            DateTime? apptDate = null;
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var s1)) apptDate = s1;
            
            // For bookings the patient name is field 2 itself. It is not parsed from notes.
            var patientName = parts.Length > 2 ? parts[2] : "";
            string msg = string.IsNullOrEmpty(patientName) 
                ? $"Neuer Termin '{apptTitle}' am {apptDate:dd.MM.yyyy HH:mm} Uhr online reserviert."
                : $"{patientName} hat online reserviert: '{apptTitle}' am {apptDate:dd.MM.yyyy HH:mm} Uhr.";

            // If partnerName present (parts length > 5), append it.
            if (parts.Length > 5 && !string.IsNullOrWhiteSpace(parts[5])) {
                msg += $" Bei: {parts[5]}.";
            }

            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var newItem = new NotificationItem {
                    Id = logId,
                    Title = "Neue Online-Terminreservierung",
                    Message = msg,
                    Type = "booking",
                    TargetType = NotificationTarget.Appointments,
                    TargetDate = apptDate,
                    TargetId = recordId,
                    Timestamp = createdAt
                };
                Notifications.Insert(0, newItem);
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            });
        }
        else if (action == "ONLINE_COURSE_BOOKING")
        {
            DateTime? apptDate = null;
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var s1)) apptDate = s1;

            var patientName = parts.Length > 2 ? parts[2] : "";
            string msg = string.IsNullOrEmpty(patientName)
                ? $"Neue Kurs-Anmeldung für '{apptTitle}' am {apptDate:dd.MM.yyyy HH:mm} Uhr."
                : $"{patientName} hat sich online für '{apptTitle}' ({apptDate:dd.MM.yyyy HH:mm} Uhr) angemeldet.";

            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var newItem = new NotificationItem {
                    Id = logId,
                    Title = "Neue Kurs-Anmeldung",
                    Message = msg,
                    Type = "booking",
                    TargetType = NotificationTarget.Appointments,
                    TargetDate = apptDate,
                    TargetId = recordId,
                    Timestamp = createdAt
                };
                Notifications.Insert(0, newItem);
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            });
        }
        else if (action == "ONLINE_COURSE_CANCEL")
        {
            DateTime? apptDate = null;
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var s1)) apptDate = s1;

            var patientName = parts.Length > 2 ? parts[2] : "";
            var cancelKind = parts.Length > 3 ? parts[3].Trim() : "";

            string notifTitle;
            string msg;
            // A prefix "PARTIAL:" in any case marks a single cancelled course date. The rest of
            // the field after it is shown as-is. Any other value counts as a full cancellation.
            if (cancelKind.StartsWith("PARTIAL:", StringComparison.OrdinalIgnoreCase))
            {
                var which = cancelKind.Substring("PARTIAL:".Length).Trim();
                notifTitle = "Kurs-Teilstorno (Einzeltermin)";
                msg = string.IsNullOrEmpty(patientName)
                    ? $"Ein einzelner Kurstermin ({which}) von '{apptTitle}' wurde online abgesagt."
                    : $"{patientName} hat einen einzelnen Kurstermin ({which}) von '{apptTitle}' abgesagt (bleibt für die übrigen Termine angemeldet).";
            }
            else
            {
                notifTitle = "Kurs-Anmeldung storniert";
                msg = string.IsNullOrEmpty(patientName)
                    ? $"Eine Kurs-Anmeldung für '{apptTitle}' am {apptDate:dd.MM.yyyy HH:mm} Uhr wurde online storniert."
                    : $"{patientName} hat die Kurs-Anmeldung für '{apptTitle}' ({apptDate:dd.MM.yyyy HH:mm} Uhr) storniert.";
            }

            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var newItem = new NotificationItem {
                    Id = logId,
                    Title = notifTitle,
                    Message = msg,
                    Type = "cancel",
                    TargetType = NotificationTarget.Appointments,
                    TargetDate = apptDate,
                    TargetId = recordId,
                    Timestamp = createdAt
                };
                Notifications.Insert(0, newItem);
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            });
        }
        else if (action == "ONLINE_COURSE_WITHDRAWAL")
        {
            DateTime? receivedDate = null;
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var rd)) receivedDate = rd;

            var patientName = parts.Length > 2 ? parts[2] : "";
            var msg = string.IsNullOrEmpty(patientName)
                ? "Elektronischer Widerruf (§ 356a BGB) für '" + apptTitle + "' eingegangen."
                : patientName + " hat den Vertrag / Kurs '" + apptTitle + "' elektronisch widerrufen (§ 356a BGB).";

            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var newItem = new NotificationItem {
                    Id = logId,
                    Title = "Vertragswiderruf (§ 356a BGB)",
                    Message = msg,
                    Type = "cancel",
                    TargetType = NotificationTarget.Appointments,
                    TargetDate = receivedDate,
                    TargetId = recordId == "PORTAL_WITHDRAWAL" ? "" : recordId,
                    Timestamp = createdAt
                };
                Notifications.Insert(0, newItem);
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            });
        }
    }

    /// <summary>
    /// Returns the text after the first line that starts with "Patient:" or "Teilnehmer:" (any
    /// case), trimmed. For "Quelle: Portal\n  patient:  A B " it returns "A B". It returns "" for
    /// null, blank or unmatched notes.
    /// </summary>
    private static string ExtractPatientNameFromNotes(string notes)
    {
        if (string.IsNullOrWhiteSpace(notes)) return "";
        // Splitting on both CR and LF with empty entries removed handles \r\n, \n and \r endings
        // alike.
        var lines = notes.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var l = line.Trim();
            if (l.StartsWith("Patient:", StringComparison.OrdinalIgnoreCase))
                return l.Substring("Patient:".Length).Trim();
            if (l.StartsWith("Teilnehmer:", StringComparison.OrdinalIgnoreCase))
                return l.Substring("Teilnehmer:".Length).Trim();
        }
        return "";
    }
}

/*
 * Implements the main window's global search and its notification commands.
 * PerformGlobalSearchAsync loads all patients, invoices, cashbook entries and appointments from
 * _db and filters them in memory by a lowercased substring. It also adds fixed settings shortcuts,
 * removes results the session's permissions forbid, and then refills GlobalSearchResults on the
 * dispatcher, sorted by category and by date. The notification commands keep three things in step:
 * the Notifications collection, the unread flags and counters, and NotificationStateStore's seen
 * keys and saved history. NavigateNotificationAsync resolves a notification's TargetType or Type
 * into a page, preparing that page's view model before or after _nav.Navigate.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Rebuilds GlobalSearchResults for one query. All source lists are loaded in full and
        /// filtered in memory, so cost grows with the size of every table, not with the number of
        /// hits. The token is checked once, after all loading and filtering. A search cancelled
        /// midway therefore still runs its queries, but it leaves the previous results untouched.
        /// </summary>
        private async Task PerformGlobalSearchAsync(string query, System.Threading.CancellationToken token)
        {
            // Queries of zero or one character, or only whitespace, empty the result list instead
            // of searching. The query is not trimmed, so " a" has length 2 and passes this check.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
            {
                // The clear goes through the dispatcher because GlobalSearchResults is changed
                // here from an async method whose continuation thread is not fixed.
                System.Windows.Application.Current.Dispatcher.Invoke(() => GlobalSearchResults.Clear());
                return;
            }

            // Every compared field is lowercased as well, so matching ignores case. For example,
            // "MÜL" becomes "mül" and matches a DisplayName containing "Müller".
            string q = query.ToLower();
            var results = new System.Collections.Generic.List<GlobalSearchResult>();

            // 1. Patienten durchsuchen
            var allPatients = await _db.GetAllPatientsAsync();
            // The customer number is compared as text, so a query of "12" matches numbers 12, 112
            // and 1203 alike. The other fields are null-checked before lowercasing, so a patient
            // with no street or email is simply not matched on those fields.
            var matchingPatients = allPatients.Where(x => 
                x.Kundennummer.ToString().Contains(q) ||
                (x.DisplayName != null && x.DisplayName.ToLower().Contains(q)) ||
                (x.Strasse != null && x.Strasse.ToLower().Contains(q)) ||
                (x.Ort != null && x.Ort.ToLower().Contains(q)) ||
                (x.KontaktInfo != null && x.KontaktInfo.ToLower().Contains(q)) ||
                (x.Email != null && x.Email.ToLower().Contains(q)) ||
                (x.Firma != null && x.Firma.ToLower().Contains(q))
            );

            foreach (var p in matchingPatients)
            {
                // A patient without Geburtstag shows "-" as its date. Later that text does not
                // parse, so these patients sort after dated patients within their category.
                results.Add(new GlobalSearchResult {
                    Category = "1. Patienten",
                    Icon = Wpf.Ui.Controls.SymbolRegular.Person24,
                    Title = p.DisplayName,
                    Subtitle = $"KN: {p.Kundennummer} | {p.Strasse}, {p.PLZ} {p.Ort} | {p.KontaktInfo}",
                    DateString = p.Geburtstag?.ToString("dd.MM.yyyy") ?? "-",
                    ReferenceObj = p
                });
            }

            // 2. Rechnungen & Quittungen durchsuchen
            var allInvoices = await _db.GetAllInvoicesAsync();
            // Invoices match on number, recipient name or diagnosis only. Amounts and dates are
            // not searched.
            var matchingInvoices = allInvoices.Where(x => 
                (x.RechnungsNummer != null && x.RechnungsNummer.ToLower().Contains(q)) ||
                (x.LeistungsempfaengerName != null && x.LeistungsempfaengerName.ToLower().Contains(q)) ||
                (x.Diagnose != null && x.Diagnose.ToLower().Contains(q))
            );

            foreach (var m in matchingInvoices)
            {
                results.Add(new GlobalSearchResult {
                    Category = "2. Rechnungen",
                    Icon = Wpf.Ui.Controls.SymbolRegular.DocumentText24,
                    Title = $"Rechnung {m.RechnungsNummer}",
                    Subtitle = $"Empfänger: {m.LeistungsempfaengerName} | Summe: {m.SummeBrutto:N2} €",
                    DateString = m.RechnungsDatum.ToString("dd.MM.yyyy"),
                    ReferenceObj = m
                });
            }

            // 3. Kassenbuch & Ausgaben durchsuchen
            var allEntries = await _db.GetAllCashbookEntriesAsync();
            // Only entries with a positive BetragAusgang qualify, so a cashbook line with only an
            // incoming amount never appears, even if its description matches.
            var matchingEntries = allEntries.Where(x => 
                (x.BetragAusgang > 0) && (
                (x.Beschreibung != null && x.Beschreibung.ToLower().Contains(q)) ||
                (x.BelegNummer != null && x.BelegNummer.ToLower().Contains(q)) ||
                (x.Kategorie != null && x.Kategorie.ToLower().Contains(q)))
            );

            foreach (var b in matchingEntries)
            {
                results.Add(new GlobalSearchResult {
                    Category = "3. Ausgaben",
                    Icon = Wpf.Ui.Controls.SymbolRegular.Money24,
                    Title = b.Beschreibung,
                    Subtitle = $"Beleg: {b.BelegNummer} | {b.Kategorie} | Betrag: {b.BetragAusgang:N2} €",
                    DateString = b.Datum.ToString("dd.MM.yyyy"),
                    ReferenceObj = b
                });
            }

            // 4. Termine durchsuchen
            var allApps = await _db.GetAllAppointmentsAsync();
            // Appointments match on title or notes. Which appointments the user may see is decided
            // later, in the permission filter, not here.
            var matchingApps = allApps.Where(x => 
                (x.Titel != null && x.Titel.ToLower().Contains(q)) ||
                (x.Notizen != null && x.Notizen.ToLower().Contains(q))
            );

            foreach (var w in matchingApps)
            {
                results.Add(new GlobalSearchResult {
                    Category = "4. Kalender-Termine",
                    Icon = Wpf.Ui.Controls.SymbolRegular.CalendarLtr24,
                    Title = w.Titel,
                    Subtitle = string.IsNullOrWhiteSpace(w.Notizen) ? "Keine Notizen" : w.Notizen,
                    DateString = w.StartTime.ToString("dd.MM.yyyy HH:mm"),
                    ReferenceObj = w
                });
            }

            // 5. Einstellungen, Abo & Lizenz durchsuchen
            var settingsKeywords = new System.Collections.Generic.List<(string Title, string Subtitle, Wpf.Ui.Controls.SymbolRegular Icon, string Target)>();
            
            // Each settings shortcut is offered when the query is a substring of one of its
            // keywords. This is the reverse direction from the data searches above. "ab" matches
            // both "abo" and "abrechnung", so it yields Abo & Lizenzen and Abrechnung & Kasse. Any
            // query that is part of "einstellungen", such as "ein" or "en", adds all 18 shortcuts.
            if ("einstellungen".Contains(q) || "praxisdaten".Contains(q) || "adresse".Contains(q) || "briefkopf".Contains(q))
                settingsKeywords.Add(("Praxisdaten & Adresse", "Briefkopf, Praxisname, Adressdaten", Wpf.Ui.Controls.SymbolRegular.Building24, "SETTING:1"));
            if ("einstellungen".Contains(q) || "design".Contains(q) || "logo".Contains(q) || "farbe".Contains(q))
                settingsKeywords.Add(("Design & Branding", "Logo und optische Anpassungen", Wpf.Ui.Controls.SymbolRegular.Color24, "SETTING:2"));
            if ("einstellungen".Contains(q) || "lizenz".Contains(q) || "upgrade".Contains(q) || "abo".Contains(q))
                settingsKeywords.Add(("Abo & Lizenzen", "Lizenzschlüssel und Pakete", Wpf.Ui.Controls.SymbolRegular.Ribbon24, "SETTING:3"));
            if ("einstellungen".Contains(q) || "hilfe".Contains(q) || "support".Contains(q))
                settingsKeywords.Add(("Hilfe & Support", "Handbuch und Anfragen", Wpf.Ui.Controls.SymbolRegular.BookOpen24, "SETTING:4"));
            // A query such as "rech" matches "rechnung" here and can also match invoices above, so
            // it yields hits in both category 2 and category 5.
            if ("einstellungen".Contains(q) || "abrechnung".Contains(q) || "bank".Contains(q) || "iban".Contains(q) || "buchhaltung".Contains(q) || "rechnung".Contains(q))
                settingsKeywords.Add(("Abrechnung & Kasse", "Bankdaten, Nummernkreise, TSE", Wpf.Ui.Controls.SymbolRegular.Money24, "SETTING:6"));
            if ("einstellungen".Contains(q) || "leistungen".Contains(q) || "preise".Contains(q) || "ziffern".Contains(q))
                settingsKeywords.Add(("Leistungen & Preise", "Leistungsverzeichnis und Ziffern", Wpf.Ui.Controls.SymbolRegular.ReceiptAdd24, "SETTING:7"));
            if ("einstellungen".Contains(q) || "dokumente".Contains(q) || "vorlagen".Contains(q) || "vertrag".Contains(q) || "verträge".Contains(q))
                settingsKeywords.Add(("Vorlagen & Verträge", "Vorlagen für Rechnungen, Quittungen und Rezepte", Wpf.Ui.Controls.SymbolRegular.DocumentBulletList24, "SETTING:8"));
            if ("einstellungen".Contains(q) || "akte".Contains(q) || "tags".Contains(q) || "struktur".Contains(q))
                settingsKeywords.Add(("Akten-Struktur", "Patientenakten-Einstellungen und Tags", Wpf.Ui.Controls.SymbolRegular.Folder24, "SETTING:9"));
            if ("einstellungen".Contains(q) || "kalender".Contains(q) || "google".Contains(q) || "email".Contains(q) || "e-mail".Contains(q) || "smtp".Contains(q))
                settingsKeywords.Add(("E-Mail & Kalender", "SMTP und Google-Kalender Sync", Wpf.Ui.Controls.SymbolRegular.Mail24, "SETTING:11"));
            if ("einstellungen".Contains(q) || "online-buchung".Contains(q) || "buchung".Contains(q) || "portal".Contains(q))
                settingsKeywords.Add(("Online-Buchung", "Termin-Buchungsportal einrichten", Wpf.Ui.Controls.SymbolRegular.Globe24, "SETTING:12"));
            if ("einstellungen".Contains(q) || "video".Contains(q) || "zoom".Contains(q) || "teams".Contains(q) || "microsoft".Contains(q))
                settingsKeywords.Add(("Videokonferenzen", "Microsoft Teams und Zoom", Wpf.Ui.Controls.SymbolRegular.Video24, "SETTING:13"));
            if ("einstellungen".Contains(q) || "team".Contains(q) || "rechte".Contains(q) || "mitarbeiter".Contains(q) || "benutzer".Contains(q))
                settingsKeywords.Add(("Team & Rechte", "Mitarbeiter und Zugriffsrechte verwalten", Wpf.Ui.Controls.SymbolRegular.People24, "SETTING:15"));
            if ("einstellungen".Contains(q) || "automatisierung".Contains(q) || "regeln".Contains(q) || "workflow".Contains(q))
                settingsKeywords.Add(("Automatisierung", "Automatische E-Mails und Regeln", Wpf.Ui.Controls.SymbolRegular.FlowchartBarcode24, "SETTING:16"));
            if ("einstellungen".Contains(q) || "system".Contains(q) || "hardware".Contains(q) || "drucker".Contains(q) || "kartenleser".Contains(q))
                settingsKeywords.Add(("Hardware & System", "Bondrucker, EC-Terminal, Systempfade", Wpf.Ui.Controls.SymbolRegular.Desktop24, "SETTING:18"));
            if ("einstellungen".Contains(q) || "netzwerk".Contains(q) || "freigabe".Contains(q) || "lokal".Contains(q))
                settingsKeywords.Add(("Lokales Netzwerk", "Client-Server Netzwerkverbindung", Wpf.Ui.Controls.SymbolRegular.Router24, "SETTING:19"));
            if ("einstellungen".Contains(q) || "cloud".Contains(q) || "sql".Contains(q) || "datenbank".Contains(q) || "ultra".Contains(q))
                settingsKeywords.Add(("Cloud & Datenbank", "SolreTo ULTRA Cloud und lokale Datenbank", Wpf.Ui.Controls.SymbolRegular.Cloud24, "SETTING:20"));
            if ("einstellungen".Contains(q) || "gobd".Contains(q) || "protokoll".Contains(q))
                settingsKeywords.Add(("GoBD Protokoll", "Änderungsprotokoll und Export", Wpf.Ui.Controls.SymbolRegular.ListBar24, "SETTING:21"));
            if ("einstellungen".Contains(q) || "import".Contains(q))
                settingsKeywords.Add(("Daten-Import", "Patienten aus anderen Programmen importieren", Wpf.Ui.Controls.SymbolRegular.PersonAdd24, "SETTING:22"));

            // Settings results carry the "SETTING:n" string as ReferenceObj rather than an entity.
            // Whatever consumes a selected result has to tell these apart from patients, invoices,
            // cashbook entries and appointments.
            foreach (var sk in settingsKeywords)
            {
                // The empty DateString cannot parse in the sort below, so all settings hits get
                // DateTime.MinValue and keep their insertion order under the stable
                // OrderBy/ThenByDescending.
                results.Add(new GlobalSearchResult {
                    Category = "5. Einstellungen",
                    Icon = sk.Icon,
                    Title = sk.Title,
                    Subtitle = sk.Subtitle,
                    DateString = "",
                    ReferenceObj = sk.Target // Einfach als String-Platzhalter markiert
                });
            }

            // Filterung basierend auf Mitarbeiter-Rechten (AppSession.Permissions)
            var activePerms = PraxismanagerV2.Core.AppSession.Permissions;
            // Permissions are applied by the category prefix written above. Renaming a Category
            // without keeping its leading "1." to "4." would silently disable its filter. Category
            // 5 has no rule and is never removed.
            results.RemoveAll(r =>
            {
                if (r.Category.StartsWith("1.") && !activePerms.ViewPatients) return true;
                // Invoices stay visible if the user has either ViewAccounting or CreateInvoices.
                // Expenses in the next rule require ViewAccounting alone.
                if (r.Category.StartsWith("2.") && !activePerms.ViewAccounting && !activePerms.CreateInvoices) return true;
                if (r.Category.StartsWith("3.") && !activePerms.ViewAccounting) return true;
                if (r.Category.StartsWith("4."))
                {
                    if (!activePerms.ViewCalendar) return true;
                    // Beyond the general ViewCalendar right, each appointment is checked
                    // individually, so a user can see some calendar hits and not others.
                    if (r.ReferenceObj is AppointmentEntity app && !PraxismanagerV2.Core.AppSession.CanSeeAppointment(app))
                        return true;
                }
                return false;
            });

            // All database work has finished by this point. Returning here only prevents a
            // superseded search from overwriting newer results.
            if (token.IsCancellationRequested) return;

            // Ergebnisse in der Reihenfolge (Kategorie, Datum absteigend) in die Sammlung laden
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                GlobalSearchResults.Clear();
                // Categories sort as plain strings, and the "1." to "5." prefixes fix their
                // display order. Within a category, newest dates come first. Both date formats
                // written above are accepted, and a DateString that fits neither, such as "-" or
                // "", becomes DateTime.MinValue and lands last.
                foreach (var r in results.OrderBy(x => x.Category).ThenByDescending(x => DateTime.TryParseExact(x.DateString, new[] { "dd.MM.yyyy HH:mm", "dd.MM.yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue))
                {
                    GlobalSearchResults.Add(r);
                }
            });
        }

        /// <summary>
        /// The toolkit generates ToggleNotificationPanelCommand from this method. The panel toggles
        /// on each call, and opening and closing each update different state.
        /// </summary>
        [RelayCommand]
        private void ToggleNotificationPanel()
        {
            // Opening resets the unread badge and records every current key as seen, but leaves
            // each item's IsRead alone. Items only become read, and the history is saved, when the
            // panel closes again.
            IsNotificationPanelOpen = !IsNotificationPanelOpen;
            if (IsNotificationPanelOpen)
            {
                HasUnreadNotifications = false;
                UnreadNotificationCount = 0;
                PraxismanagerV2.Core.NotificationStateStore.MarkSeen(Notifications.Select(n => n.Key).ToList());
            }
            else
            {
                // Sobald der Benutzer das Panel schließt, gelten alle Einträge als gelesen.
                foreach (var n in Notifications) n.IsRead = true;
                // The history is persisted after IsRead is set on every item, so the saved state
                // reflects the read flags.
                PraxismanagerV2.Core.NotificationStateStore.SaveRecentNotifications(Notifications);
            }
        }

        /// <summary>
        /// Eine einzelne Benachrichtigung aus der Liste löschen (Kreuz am Eintrag).
        /// </summary>
        [RelayCommand]
        private void RemoveNotification(NotificationItem? item)
        {
            // The generated command accepts a null parameter, and null is ignored here.
            if (item == null) return;

            // Gelöschten Eintrag als gesehen merken, damit er nicht erneut gelistet wird.
            PraxismanagerV2.Core.NotificationStateStore.MarkSeen(new[] { item.Key });

            // The flag is raised only for the duration of the collection change. The finally block
            // guarantees it is cleared even if Remove throws.
            _isMutatingNotifications = true;
            try
            {
                Notifications.Remove(item);
            }
            finally
            {
                _isMutatingNotifications = false;
            }

            // The unread count is recomputed from the remaining items rather than decremented, so
            // removing a read or unread item both leave it correct.
            RecalculateUnreadNotifications();
            PraxismanagerV2.Core.NotificationStateStore.SaveRecentNotifications(Notifications);
        }

        /// <summary>
        /// Alle Benachrichtigungen der Praxis-Liste löschen.
        /// </summary>
        [RelayCommand]
        private void ClearNotifications()
        {
            // Keys are collected before Clear, since afterwards the collection no longer holds
            // them. This ordering keeps the cleared notifications from being listed again.
            PraxismanagerV2.Core.NotificationStateStore.MarkSeen(Notifications.Select(n => n.Key).ToList());

            _isMutatingNotifications = true;
            try
            {
                Notifications.Clear();
            }
            finally
            {
                _isMutatingNotifications = false;
            }

            // Persistierte Historie leeren.
            PraxismanagerV2.Core.NotificationStateStore.ClearHistory();

            // The badge, the counter and the panel state are reset directly, because after the
            // clear there are no items left to recount.
            HasUnreadNotifications = false;
            UnreadNotificationCount = 0;
            IsNotificationPanelOpen = false;
        }

        /// <summary>
        /// Navigiert in den richtigen Bereich und öffnet bei Bedarf den passenden Eintrag.
        /// Der Klick auf den Glocke-Eintrag soll "ins passende Feld gehen", nicht nur
        /// allgemein auf die Seite.
        /// </summary>
        [RelayCommand]
        private async Task NavigateNotificationAsync(NotificationItem? item)
        {
            // The toolkit generates NavigateNotificationCommand from this method, without the
            // Async suffix. A null item does nothing, and the panel stays open.
            if (item == null) return;
            // The panel closes before any awaited loading, so it disappears immediately even if
            // the later navigation takes time or fails.
            IsNotificationPanelOpen = false;

            // The item is marked read, seen and persisted before the switch. This bookkeeping
            // stays done even when navigation throws, since the catch below only wraps the switch.
            item.IsRead = true;
            PraxismanagerV2.Core.NotificationStateStore.MarkSeen(new[] { item.Key });
            RecalculateUnreadNotifications();
            PraxismanagerV2.Core.NotificationStateStore.SaveRecentNotifications(Notifications);

            try
            {
                // An explicit TargetType decides the destination. Only when it matches none of
                // these cases does the default branch fall back to the string Type.
                switch (item.TargetType)
                {
                    case NotificationTarget.Chat:
                        OpenChatFromNotification(item);
                        break;

                    case NotificationTarget.CatalogShare:
                        await HandleCatalogShareNotificationAsync(item);
                        break;

                    case NotificationTarget.Begleiter:
                        // With a TargetId, the patient is opened by id on tab 11. Without one, the
                        // list is loaded and tab 11 is set.
                        var bvm = App.Services.GetRequiredService<PatientsViewModel>();
                        if (!string.IsNullOrEmpty(item.TargetId))
                        {
                            // Begleiter öffnen in der Patientenbearbeitung den Tab 11
                            await bvm.OpenPatientDirectlyByIdAsync(item.TargetId, 11);
                        }
                        else
                        {
                            await bvm.LoadDataCommand.ExecuteAsync(null);
                            bvm.SelectedTabIndex = 11;
                        }
                        // After navigation, a targeted Begleiter notification sets tab 11 again,
                        // hides the patient list and loads Begleiter data for the same id. These
                        // steps follow the page change rather than preceding it.
                        _nav.Navigate(typeof(PatientsPage));
                        if (!string.IsNullOrEmpty(item.TargetId))
                        {
                            bvm.SelectedTabIndex = 11; // Erzwingt den Tab 11
                            bvm.IsPatientListVisible = false;
                            await bvm.LoadBegleiterDataAsync(item.TargetId);
                        }
                        break;

                    case NotificationTarget.Patients:
                        var pvm = App.Services.GetRequiredService<PatientsViewModel>();
                        // A targeted patient opens directly on tab 9. Without a TargetId, only the
                        // patient list is reloaded before showing the page.
                        if (!string.IsNullOrEmpty(item.TargetId))
                        {
                            // Direkt den Patienten öffnen und zu Tab 9 wechseln
                            await pvm.OpenPatientDirectlyByIdAsync(item.TargetId, 9);
                        }
                        else
                        {
                            await pvm.LoadDataCommand.ExecuteAsync(null);
                        }
                        _nav.Navigate(typeof(PatientsPage));
                        break;

                    case NotificationTarget.Anamnese:
                        _nav.Navigate(typeof(AnamneseInboxPage));
                        break;

                    case NotificationTarget.Mahnung:
                        // Accounting data is loaded before the tab and selection are set, because
                        // OverdueInvoices is searched right after.
                        var avm = App.Services.GetRequiredService<AccountingViewModel>();
                        await avm.LoadDataCommand.ExecuteAsync(null);
                        avm.SelectedTabIndex = 2; // Direkt zu Mahnungen
                        
                        // Ziel-Rechnung in der Mahnungen-Liste vorwählen
                        InvoiceDisplayModel? target = null;
                        if (!string.IsNullOrEmpty(item.TargetId))
                        {
                            // A TargetId that is not among the currently overdue invoices leaves
                            // target null, which triggers the fallback to the first overdue
                            // invoice below.
                            target = avm.OverdueInvoices.FirstOrDefault(o => o.Invoice.Id == item.TargetId);
                        }
                        // If no overdue invoices exist at all, nothing is selected and the page
                        // opens on the reminders tab with an empty selection.
                        if (target == null && avm.OverdueInvoices.Any())
                        {
                            target = avm.OverdueInvoices.First();
                        }
                        
                        if (target != null)
                        {
                            avm.SelectedOverdueInvoice = target;
                            avm.SelectedInvoiceItem = target;
                        }
                        
                        _nav.Navigate(typeof(AccountingPage));
                        break;

                    case NotificationTarget.AccountingExpenses:
                        // Expense notifications carry no specific entry. They only reload
                        // accounting data and open tab 4.
                        var accEvm = App.Services.GetRequiredService<AccountingViewModel>();
                        await accEvm.LoadDataCommand.ExecuteAsync(null);
                        accEvm.SelectedTabIndex = 4; // Ausgaben & Belege
                        _nav.Navigate(typeof(AccountingPage));
                        break;

                    case NotificationTarget.Appointments:
                        // Loading runs first, so OnlineProposals and AllOnlineBookings are filled
                        // before they are searched below.
                        var avmTarget = App.Services.GetRequiredService<AppointmentsViewModel>();
                        await avmTarget.LoadDataCommand.ExecuteAsync(null);
                        
                        if (item.TargetDate.HasValue)
                        {
                            avmTarget.CurrentWeekDate = item.TargetDate.Value;
                            // The month view is anchored to day 1 of the target's month. A target
                            // on the 17th becomes the 1st of that same month and year, with the
                            // time part dropped.
                            avmTarget.CurrentMonthDate = new DateTime(item.TargetDate.Value.Year, item.TargetDate.Value.Month, 1);
                            if (avmTarget.RefreshViewCommand.CanExecute(null))
                            {
                                avmTarget.RefreshViewCommand.Execute(null);
                            }
                        }
                        
                        if (!string.IsNullOrEmpty(item.TargetId))
                        {
                            // A matching online proposal is preselected before navigation. A
                            // TargetId with no matching proposal leaves the current selection
                            // unchanged.
                            var proposal = avmTarget.OnlineProposals.FirstOrDefault(p => p.Appointment.Id == item.TargetId);
                            if (proposal != null)
                            {
                                avmTarget.SelectedOnlineProposal = proposal;
                            }
                        }
                        
                        // The appointment editor is opened only after the page change.
                        // Cancellations skip it, since "cancel" items only show the affected week.
                        _nav.Navigate(typeof(AppointmentsPage));
                        if (item.Type != "cancel" && !string.IsNullOrEmpty(item.TargetId))
                        {
                            var targetApp = avmTarget.AllOnlineBookings.FirstOrDefault(p => p.Appointment.Id == item.TargetId);
                            if (targetApp != null)
                            {
                                avmTarget.EditAppointment(targetApp);
                            }
                        }
                        break;

                    // Here the string Type decides. "chat" and "warning" return directly. The
                    // booking types fall through to break, and any other Type leaves only the read
                    // and seen bookkeeping done above.
                    default:
                        // Fallback für itemTypen ohne explizites TargetType
                        if (item.Type == "chat")
                        {
                            OpenChatFromNotification(item);
                            return;
                        }

                        // A "warning" opens the reminders tab and selects the first overdue
                        // invoice. Unlike the Mahnung case, it does not look for a TargetId and
                        // does not set SelectedInvoiceItem.
                        if (item.Type == "warning")
                        {
                            var fallbackAvm = App.Services.GetRequiredService<AccountingViewModel>();
                            await fallbackAvm.LoadDataCommand.ExecuteAsync(null);
                            fallbackAvm.SelectedTabIndex = 2;
                            if (fallbackAvm.OverdueInvoices.Any())
                            {
                                fallbackAvm.SelectedOverdueInvoice = fallbackAvm.OverdueInvoices.First();
                            }
                            _nav.Navigate(typeof(AccountingPage));
                            return;
                        }

                        // These three booking types repeat the Appointments case, except that no
                        // online proposal is preselected.
                        if (item.Type == "booking" || item.Type == "cancel" || item.Type == "reschedule")
                        {
                            var aVm = App.Services.GetRequiredService<AppointmentsViewModel>();
                            await aVm.LoadDataCommand.ExecuteAsync(null);
                            if (item.TargetDate.HasValue)
                            {
                                aVm.CurrentWeekDate = item.TargetDate.Value;
                                aVm.CurrentMonthDate = new DateTime(item.TargetDate.Value.Year, item.TargetDate.Value.Month, 1);
                                if (aVm.RefreshViewCommand.CanExecute(null))
                                {
                                    aVm.RefreshViewCommand.Execute(null);
                                }
                            }
                            _nav.Navigate(typeof(AppointmentsPage));
                            // Only "booking" and "reschedule" with a TargetId open the editor, and
                            // only when that id is among AllOnlineBookings.
                            if (item.Type != "cancel" && !string.IsNullOrEmpty(item.TargetId))
                            {
                                var targetApp = aVm.AllOnlineBookings.FirstOrDefault(p => p.Appointment.Id == item.TargetId);
                                if (targetApp != null)
                                {
                                    aVm.EditAppointment(targetApp);
                                }
                            }
                        }
                        // Exceptions from any branch are caught below without further handling.
                        // The command then completes normally, with the panel already closed and
                        // the item already marked read.
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

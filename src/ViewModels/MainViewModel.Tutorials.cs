/*
 * Sends a picked global search result to the page that shows it, and builds the step lists for two
 * guided tours. NavigateToResultAsync closes the search and checks the runtime type of the
 * result's ReferenceObj. For the chosen page it resolves the view model from App.Services and,
 * except for settings, awaits its LoadDataCommand. It then sets search, tab, date or selection
 * state and finally calls _nav.Navigate, so the page opens with that state already set. The two
 * static builders share no state and return a new List<UltraTourStep> on every call; in both lists
 * the first and last steps have an empty Target and every other step names a target key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The CommunityToolkit source generator turns this method into an async relay command,
        /// which it names NavigateToResultCommand because it drops the "Async" suffix; the search
        /// result is passed in as the command parameter.
        /// </summary>
        [RelayCommand]
        private async Task NavigateToResultAsync(GlobalSearchResult result)
        {
            // A null result or a result without a ReferenceObj returns before CloseGlobalSearch
            // runs, so in that case the search stays open and nothing changes.
            if (result == null || result.ReferenceObj == null) return;
            // The search is closed before any view model loads data. Because of this, a
            // ReferenceObj that matches none of the branches below still closes the search and
            // then navigates nowhere.
            CloseGlobalSearch();

            // The type checks run in order and only the first match runs. Each branch follows the
            // same sequence: resolve the view model, await its load, set its state, then navigate.
            if (result.ReferenceObj is PatientEntity patient)
            {
                // Navigiere zu Patienten und wähle ihn aus
                var vm = App.Services.GetRequiredService<PatientsViewModel>();
                // The load is awaited before the selection lookup so that Patients holds the
                // loaded items when FirstOrDefault searches it.
                await vm.LoadDataCommand.ExecuteAsync(null);
                // The match compares Id rather than object identity, so it works whether or not
                // the list holds the same instance as the search result. If no loaded patient has
                // that Id, SelectedPatient becomes null.
                vm.SelectedPatient = vm.Patients.FirstOrDefault(p => p.Id == patient.Id);
                // Navigation happens last, after the selection is set, so the page appears with
                // the patient already selected.
                _nav.Navigate(typeof(PatientsPage));
            }
            else if (result.ReferenceObj is InvoiceEntity invoice)
            {
                // Navigiere zu Buchhaltung -> Tab 1 (Rechnungs-Archiv)
                var vm = App.Services.GetRequiredService<AccountingViewModel>();
                // Invoices and cashbook entries share the AccountingViewModel type. The two
                // branches differ only in the search text, the tab index and which list they
                // select from.
                await vm.LoadDataCommand.ExecuteAsync(null);
                // The invoice number becomes the page's search text. It is assigned before the tab
                // index and the selection lookup below.
                vm.SearchText = invoice.RechnungsNummer;
                // Tab index 1 is the invoice archive, as the comment above this branch names it.
                vm.SelectedTabIndex = 1;
                // The items in Invoices wrap the entity in an Invoice property, so the lookup
                // compares Invoice.Id. If no item matches, SelectedInvoiceItem is set to null.
                vm.SelectedInvoiceItem = vm.Invoices.FirstOrDefault(i => i.Invoice.Id == invoice.Id);
                _nav.Navigate(typeof(AccountingPage));
            }
            else if (result.ReferenceObj is CashbookEntryEntity expense)
            {
                // Navigiere zu Buchhaltung -> Tab 3 (Ausgabenbuch)
                var vm = App.Services.GetRequiredService<AccountingViewModel>();
                // Awaiting the load here has the same purpose as in the invoice branch:
                // CashbookEntries must be filled before the lookup below runs.
                await vm.LoadDataCommand.ExecuteAsync(null);
                // The receipt number (BelegNummer) becomes the search text, in the same order as
                // the invoice branch: search text, then tab, then selection.
                vm.SearchText = expense.BelegNummer;
                // Tab index 3 is the expense book, as the comment above this branch names it.
                vm.SelectedTabIndex = 3;
                // The items in CashbookEntries expose the entity through an Entry property, and
                // the lookup compares Entry.Id. If nothing matches, the selection becomes null.
                vm.SelectedCashbookEntry = vm.CashbookEntries.FirstOrDefault(e => e.Entry.Id == expense.Id);
                _nav.Navigate(typeof(AccountingPage));
            }
            else if (result.ReferenceObj is AppointmentEntity appt)
            {
                // Navigiere zum Wochen-Kalender auf den Termin
                var vm = App.Services.GetRequiredService<AppointmentsViewModel>();
                // The appointment branch selects nothing. Instead it moves the calendar so that
                // the appointment's week and month are shown.
                await vm.LoadDataCommand.ExecuteAsync(null);
                // The week date receives the full start time, including the time of day.
                vm.CurrentWeekDate = appt.StartTime;
                // The month date is set to the first day of the appointment's month at midnight.
                // For example, a start on the 17th at 10:30 gives the 1st of the same month at
                // 00:00.
                vm.CurrentMonthDate = new DateTime(appt.StartTime.Year, appt.StartTime.Month, 1);
                // The refresh runs only if its CanExecute returns true. Execute is not awaited, so
                // navigation can begin before the refresh has finished.
                if (vm.RefreshViewCommand.CanExecute(null))
                    vm.RefreshViewCommand.Execute(null); 
                _nav.Navigate(typeof(AppointmentsPage));
            }
            else if (result.ReferenceObj is string str && str.StartsWith("SETTING:"))
            {
                // Navigiere zu Einstellungen und wähle die entsprechende Kachel / Unterseite
                var vm = App.Services.GetRequiredService<SettingsViewModel>();
                // The reference string is split on ':'. For example, "SETTING:4" gives the parts
                // "SETTING" and "4", which selects tab 4. With "SETTING:4:x" the extra part is
                // ignored and tab 4 is still chosen.
                var parts = str.Split(':');
                // If the second part is not an integer, as in "SETTING:abc", the current tab index
                // is left unchanged. The settings page still opens.
                if (parts.Length >= 2 && int.TryParse(parts[1], out int tabIndex))
                {
                    // The parsed number is assigned as is, with no range check against the tabs
                    // that actually exist.
                    vm.SelectedTabIndex = tabIndex;
                }
                // The settings page opens whether or not a tab index could be parsed.
                _nav.Navigate(typeof(SettingsPage));
            }
        }

        // ═══ Kurse & Workshops: Schritt-für-Schritt-Tour ═════════════
        /// <summary>
        /// Baut die Tutorial-Schritte für den interaktiven Praxisrundgang
        /// "Kurse & Workshops".
        /// </summary>
        /// <param name="isUltra">Steuert, ob der Text zur Basisdaten-Spalte
        /// zusätzlich Raum, Mitarbeiter und Hausbesuchs-/Kursort nennt.</param>
        private static List<UltraTourStep> BuildCoursesTutorial(bool isUltra)
        {
            // The chosen sentence starts with a space because it is appended directly to the text
            // of the basic-data step (step 3). The Ultra variant also names room, staff member and
            // home-visit/course location.
            string courseInfoMitte = isUltra
                ? " Links wählst du zudem Praxis-Standort, Raum, zuständigen Mitarbeiter, optional Hausbesuchs-/Kursort sowie deinen Google-Kalender."
                : " Links wählst du zudem Praxis-Standort und deinen Google-Kalender.";
            return new List<UltraTourStep>
            {
                new() { Target = "", Icon = "🎓", Title = "Kurse & Workshops meistern",
                    Text = "Willkommen zur interaktiven Tour rund um Gruppenkurse, Workshops und mehrtägige Kursreihen in SolreTo!\n\nWir begleiten dich durch alle 4 Stationen – vom Kurse-Reiter im Kalender über das neue Vollbild-Formular mit 3er-Switch und die erweiterten Kurs-Details bis hin zur kompletten Teilnehmer- und Stempelkarten-Abrechnung.\n\nDeine echten Praxisdaten bleiben während dieser Tour völlig unverändert.",
                    Example = "Highlights dieser Tour:\n• 🗓\uFE0F Eigener Kurse-Reiter im Kalender mit Live-Auslastung & 1-Klick-PDF\n• ◫ Vollbild-Kursformular mit 3er-Switch (Einstellungen | Teilnehmer | Notizen inkl. ✓-Badge)\n• 📅 Mehrtägige Kursreihen per Kalender-Klick, Warteliste & Online-Portal-Optionen\n• 👥 Teilnehmerliste mit Kartei-/Gast-Anmeldung, 5er-/10er-Karten & Sammel-Abrechnung"
                },
                new() { Target = "course:tab-toolbar", Icon = "📍", Title = "1. Der Reiter „Kurse“ im Kalender",
                    Text = "Im Kalender findest du oben den eigenen Reiter „🎓 Kurse“. Über die Leiste schaltest du blitzschnell zwischen kommenden und allen Kursen um, siehst die Gesamtzahl auf einen Blick und startest rechts jederzeit diese Kurse-Tour oder legst über „➕ Neuen Kurs / Workshop planen“ direkt einen neuen Kurs an."
                },
                new() { Target = "course:tab-card", Icon = "🎫", Title = "2. Die Kurs-Karte auf einen Blick",
                    Text = "Jede Kurs-Karte zeigt dir übersichtlich Datum, Uhrzeit, Preis pro Teilnehmer und alle wichtigen Status-Badges:\n• Belegte Plätze (z. B. 3/8 TN) & bereits bezahlte Teilnehmer\n• Durchführungsart (Präsenz oder Online-Kurs), aktive Warteliste, Terminanzahl bei Kursreihen sowie Portal-Status\n\nRechts springst du mit einem Klick direkt in „👥 Teilnehmer & Abrechnung“, bearbeitest den Kurs oder druckst sofort die „📄 PDF“-Teilnehmerliste.",
                    Example = "Tipp: Auch per Rechtsklick auf einen Kurstermin im Wochen- oder Monatskalender erreichst du Teilnehmerliste und PDF-Export."
                },
                new() { Target = "course:popup-left", Icon = "🗓\uFE0F", Title = "3. Vollbild-Formular: Basisdaten links",
                    Text = "Die Terminverwaltung öffnet sich übersichtlich im Vollbild. Oben schaltest du zwischen Einzeltermin und „🎓 Workshop / Kurs“ um – darunter stehen alle Basis-Termindaten (Datum, Start-/Endzeit, Titel) ohne langes Scrollen." + courseInfoMitte
                },
                new() { Target = "course:popup-settings", Icon = "⚙\uFE0F", Title = "4. Rechter 3er-Switch (1/3): Kurs-Einstellungen",
                    Text = "Bei Kursen nutzt die rechte Spalte einen praktischen 3er-Switch:\n• Beim Neuanlegen eines Kurses startet automatisch „⚙\uFE0F Kurs-Einstellungen“.\n• Du wählst Präsenz- vs. Online-Kurs, übernimmst optional eine Leistung per Schnellsuche aus deinem Leistungskatalog, legst maximale Teilnehmerzahl, Preis/TN, Rechnungs-Kürzel, Leistungstext sowie die Kurzbeschreibung fest und aktivierst bei Bedarf Online-Buchungsportal & Mehrfachkarten."
                },
                new() { Target = "course:popup-participants", Icon = "👥", Title = "5. Rechter 3er-Switch (2/3): Live-Teilnehmer",
                    Text = "Öffnest du später einen bestehenden Kurs im Kalender, erscheint rechts automatisch zuerst „👥 Teilnehmer (X/Y)“.\n\nDu siehst sofort alle angemeldeten Personen, ob jemand über das Online-Portal gebucht hat, wer bereits per Überweisung oder 10er-Karte bezahlt hat und wer auf der Warteliste steht – und springst mit „➕ Verwalten & Abrechnen“ direkt in die volle Teilnehmerverwaltung."
                },
                new() { Target = "course:popup-notes", Icon = "📝", Title = "6. Rechter 3er-Switch (3/3): Notizen mit ✓-Badge",
                    Text = "Interne Notizen (z. B. benötigte Materialien oder Raumvorbereitung) blockieren keinen Platz mehr.\n\nSobald Notizen eingetragen sind, erscheint im Reiter „📝 Notizen“ sofort ein gut sichtbares gelbes „✓“-Badge – fährst du mit der Maus darüber, siehst du den Text sogar direkt als Tooltip."
                },
                new() { Target = "courseportal:multiday", Icon = "📅", Title = "7. Erweiterte Details & mehrtägige Kursreihen",
                    Text = "Über „⚙\uFE0F Weitere Kurs-Details, Bezahlung & Dokumente...“ öffnet sich dieses Vollbild-Fenster:\n• Aktiviere die Warteliste (inkl. automatischem Nachrücken) und lege bei Mehrfachkarten fest, ob 1 Stempel pro Kurstag oder 1 Stempel für den gesamten Kurs abgezogen wird.\n• Bei mehrtägigen Kursreihen klickst du im Kalender einfach die Folgetage an, passt bei Bedarf einzelne Uhrzeiten an und erlaubst optional Teilstornos einzelner Tage."
                },
                new() { Target = "courseportal:payment", Icon = "💳", Title = "8. „i“-Zusatzinfos & unbare Zahlungshinweise",
                    Text = "Hinterlege formatierte Kurs-Infos (Ablauf, Voraussetzungen, Mitbringliste) für das „i“-Symbol im Online-Buchungsportal.\n\nDarunter definierst du die unbaren Zahlungshinweise für Portal & Bestätigungsmail (z. B. Überweisung / Vorkasse, PayPal oder Kartenzahlung vor Ort), wählst deine Zahlungsziel-Regel und legst fest, ob bei Vorauszahlung direkt eine GoBD-konforme Rechnung mitgesendet werden soll."
                },
                new() { Target = "courseportal:documents", Icon = "📎", Title = "9. Bestätigungsmail, PDF-Handouts & Verträge",
                    Text = "Im unteren Bereich ergänzt du einen persönlichen Hinweistext für die Bestätigungsmail und hängst PDF-Dateien (z. B. Mitbringliste), digitale Teilnahmeverträge/Infoblätter oder den Link zum Online-Anamnesebogen automatisch an jede Online-Anmeldung an."
                },
                new() { Target = "coursepart:addbar", Icon = "➕", Title = "10. Teilnehmer eintragen & Sammel-Abrechnung",
                    Text = "Im Fenster „Kursteilnehmer & Abrechnung“ trägst du Teilnehmer direkt aus der Patientenkartei oder als neuen Gast ein.\n\nÜber „💳 Alle offenen abrechnen“ rechts oben wählst du die Zahlungsart und erstellst GoBD-konforme Rechnungen für alle offenen Teilnehmer auf einmal – daneben druckst oder exportierst du über „📄 Teilnehmerliste (PDF)“ jederzeit die aktuelle Liste."
                },
                new() { Target = "coursepart:table", Icon = "✅", Title = "11. Jede Buchung flexibel abrechnen & verwalten",
                    Text = "In der Teilnehmerliste hast du alle Details direkt in der Zeile:\n• Anwesenheit abhaken & Online-Buchungen über „🔗 Akte zuordnen“ mit einer Patientenakte verknüpfen\n• Status/Beleg im Blick behalten & einzeln über „💳 Abrechnen“ (mit Zahlungsart-Auswahl) oder „🎟\uFE0F Karte“ (5er-/10er-Karte inkl. anteiliger Restberechnung bei fehlenden Stempeln) abschließen\n• Wartelisten-Teilnehmer per „⬆\uFE0F Nachrücken“ auf freie Plätze holen oder sauber stornieren"
                },
                new() { Target = "", Icon = "🎉", Title = "Geschafft!",
                    Text = "Jetzt kennst du den kompletten Workflow für Kurse & Workshops in SolreTo. Du kannst diese Tour jederzeit direkt über „Kurse-Tour“ im Reiter „🎓 Kurse“ oder unter Einstellungen → Hilfe & Support → Tutorials erneut starten."
                },
            };
        }

        /// <summary>
        /// Baut die Tutorial-Schritte für den interaktiven Praxisrundgang
        /// "Online-Buchung".
        /// </summary>
        private static List<UltraTourStep> BuildOnlineBookingTutorial()
        {
            // The list has 18 steps and, unlike the course tour, takes no parameter, so its
            // content is the same on every call. Several targets repeat on consecutive steps:
            // "ob:times:OnlineTimesCard" twice, "ob:services:OnlineServicesCard" twice, "avatar"
            // three times and "online" twice. Those steps therefore point to the same element
            // while the text moves on. Most settings keys follow the pattern "ob:<area>:<element
            // name>".
            return new List<UltraTourStep>
            {
                new() { Target = "", Icon = "🌐", Title = "Online-Buchung einrichten",
                    Text = "Wir richten jetzt Schritt für Schritt deine Online-Terminbuchung ein – mit einer Beispielleistung, die es nur in diesem Tutorial gibt. Deine echten Einstellungen bleiben dabei unverändert.",
                    Example = "Beispielleistung:\nErstgespräch Naturheilkunde · 60 Min. · 90 € · Behandlungsraum 1 · als Online-Termin mit Teams-Link"
                },
                new() { Target = "ob:link:OnlineSubTabStrip", Icon = "📍", Title = "Wo nehme ich die Einstellungen vor?",
                    Text = "Unter Einstellungen → Ultra → Online-Buchung. Links findest du die Bereiche: Link & Einbindung, Design, Zeiten, Leistungen, Regeln & Texte und Statistik. Wichtig: Zum Schluss unten auf „Alle Einstellungen speichern“ klicken, sonst gehen Änderungen verloren."
                },
                new() { Target = "ob:link:OnlineLinkCard", Icon = "🔗", Title = "Dein Buchungs-Link",
                    Text = "Zuerst den Schalter „Online-Terminbuchung“ einschalten. Dann trägst du bei „Dein persönlicher Buchungs-Link“ hinter https://buchung.portal.example/ deinen Praxisnamen ein. Leerzeichen werden zu Bindestrichen, Umlaute umgeschrieben, mindestens 3 Zeichen. Der Name muss einmalig sein. Mit „Link reservieren“ sicherst du ihn dir, mit „Kopieren“ übernimmst du ihn für deine Website oder E-Mails – oder du druckst den QR-Code.",
                    Example = "Beispiel: „Praxis Mustermann“ eintragen\n→ https://buchung.portal.example/praxis-mustermann"
                },
                new() { Target = "ob:design:OnlineDesignTab", Icon = "🎨", Title = "Design",
                    Text = "Hier wählst du Hauptfarbe und Farbverlauf deines Buchungsportals. Die Live-Vorschau zeigt sofort, wie es für Patienten aussieht."
                },
                new() { Target = "ob:times:OnlineTimesCard", Icon = "🕒", Title = "Buchbare Zeiten (Praxis-Zeiten)",
                    Text = "Pro Wochentag legst du fest, wann Patienten online buchen dürfen: Schalter einschalten, dann Vormittag (VM) und Nachmittag (NM) von–bis eintragen. Die Mittagspause lässt du zwischen VM-Ende und NM-Beginn frei. Das ist die Basis: Gebucht wird nur dort, wo diese Zeiten und die Arbeitszeiten aus deinem Profil zusammenpassen. In einer Einzelpraxis (nur ein aktiver Nutzer) gelten die Praxis-Zeiten direkt, im Team bei Leistungen mit „Globale Zeiten (alle Mitarbeiter)“.",
                    Example = "Praxis-Zeiten Dienstag: 08:00–12:00 und 13:00–17:00\nMitarbeiterin arbeitet laut Profil nur bis 15:00\n→ buchbar: Di 08:00–12:00 und 13:00–15:00\n\nMittwoch: Schalter aus = nicht buchbar"
                },
                new() { Target = "ob:times:OnlineTimesCard", Icon = "🧩", Title = "Wann ist ein Termin wirklich buchbar?",
                    Text = "Ein Termin wird nur angeboten, wenn alles zusammenpasst: 1) Er liegt in den Zeiten der Leistung (global oder pro Mitarbeiter, siehe Leistungen). 2) Der Behandler arbeitet laut Arbeitszeiten in seinem Profil (auch in einer Einzelpraxis). 3) Sein Kalender ist frei – Termine in SolreTo und, wenn verknüpft, sein Google-Kalender, jeweils inklusive Vor- und Nachlauf. 4) Mindestvorlauf und „Max. Buchungen pro Tag“ sind eingehalten. Startzeiten gibt es im 15-Minuten-Raster, solange die Leistung komplett ins Fenster passt.",
                    Example = "Fenster 08:00–12:00, Erstgespräch 60 Min.:\nStartzeiten 08:00, 08:15, 08:30 … bis 11:00\n(11:00 ist der letzte Start, Ende 12:00).\nSteht um 09:00 ein Termin im Kalender, fallen die überlappenden Zeiten weg."
                },
                new() { Target = "ob:services:OnlineServicesCard", Icon = "💆", Title = "Leistungen anlegen",
                    Text = "Jede Behandlung, die Patienten online buchen können, legst du hier an: Name, Dauer in Minuten, Preis (optional – leer lassen, wenn kein Preis gezeigt werden soll) und Raum. Mit „Neue Leistung hinzufügen“ kommen weitere dazu. Buchungen werden automatisch dem gewählten Raum zugeordnet.",
                    Example = "Beispiel:\nName: Erstgespräch Naturheilkunde\nMinuten: 60 · Preis: 90 €\nRaum: Behandlungsraum 1"
                },
                new() { Target = "ob:services:OnlineServicesCard", Icon = "👥", Title = "Wer bietet die Leistung an? (Team)",
                    Text = "Arbeiten mehrere Personen in deiner Praxis (zwei oder mehr aktive Nutzer), erscheint bei jeder Leistung der Bereich zur Behandler-Auswahl. „Globale Zeiten“: Es gelten die Praxis-Zeiten für alle Mitarbeiter. „Pro Mitarbeiter festlegen“: Du wählst je Mitarbeiter die Wochentage (Mo–So) und ein Zeitfenster für alle gewählten Tage; mit „Tage einzeln anpassen“ legst du pro Tag eigene Zeiten fest. Praktisch sind „Alle Mitarbeiter gleich“ und „Von anderer Leistung kopieren“. Der Mitarbeiter muss in seinem Profil „Ich bin online buchbar“ aktiviert haben. Bei einer Einzelpraxis siehst du diesen Bereich nicht.",
                    Example = "Massage 60 Min. – Pro Mitarbeiter:\nAnna: Mo, Mi, Fr 09:00–13:00\nBen: Di, Do 14:00–18:00\n→ Patienten wählen den Behandler oder „Egal, wer zuerst Zeit hat“."
                },
                new() { Target = "avatar", Icon = "🗓\uFE0F", Title = "Dein Profil: Arbeitszeiten",
                    Text = "Über dein Profilbild → „Profil bearbeiten“ trägst du deine Arbeitszeiten ein (Vormittag und Nachmittag pro Tag). Sie gelten für den Team-Kalender und als Rahmen für die Online-Buchung: Außerhalb deiner Arbeitszeit wird nie gebucht, auch wenn die Online-Zeiten der Praxis oder der Leistung dort offen sind – das gilt auch in einer Einzelpraxis. Eigene Online-Zeiten gibt es im Profil nicht mehr – die legt der Praxisinhaber fest.",
                    Example = "Profil: Mo–Do 08:00–12:00 und 13:00–17:00\nLeistungs-Zeiten: Mo 09:00–18:00\n→ buchbar: Mo 09:00–12:00 und 13:00–17:00"
                },
                new() { Target = "avatar", Icon = "⚙\uFE0F", Title = "Dein Profil: Online buchbar & Puffer",
                    Text = "Im Team findest du im Profil den Bereich „Online-Buchung“: „Ich bin online buchbar“ aktivieren, Foto und Berufsbezeichnung für das Portal wählen und optional einen persönlichen Puffer vor und nach jedem Termin einstellen. Hat die Leistung selbst einen Vor-/Nachlauf, gilt dieser – die Praxisregel hat Vorrang. Unten steht, welche Behandlungen dir der Praxisinhaber zugeordnet hat."
                },
                new() { Target = "avatar", Icon = "📆", Title = "Dein Profil: Google-Kalender",
                    Text = "Im Profil verbindest du deinen Google-Kalender (auch in einer Einzelpraxis). Danach legst du je Kalender fest, ob er Online-Buchungen blockiert: „Immer“, „Nur Beschäftigt“ (Einträge, die in Google auf „frei“ stehen, blockieren nicht) oder „Nie“. Gebuchte Termine erscheinen dort ohne Patientennamen als „Praxis-Termin“. Wichtig: Danach im Profil auf Speichern klicken, sonst geht die Einstellung verloren.",
                    Example = "Ganztägiger Termin „Urlaub“ → Immer: blockiert\nPrivater Termin auf „frei“ → Nur Beschäftigt: blockiert nicht\nFamilienkalender → Nie: wird ignoriert"
                },
                new() { Target = "settings-video", Icon = "🎥", Title = "Teams-Link einfügen",
                    Text = "Für Videotermine verknüpfst du hier zuerst dein Microsoft-Konto (nur mit Microsoft-Geschäftskonto möglich). Danach hakst du bei der Leistung „Online-Termin“ und „Teams-Link automatisch erstellen“ an. Bei jeder Buchung entsteht dann automatisch ein Teams-Meeting; der Link steht in der Bestätigungs-E-Mail des Patienten. In den Notizen des Termins steht nur „Teams-Link: Teams-Meeting angelegt“.",
                    Example = "Erstgespräch Naturheilkunde:\n☑ Online-Termin\n☑ Teams-Link automatisch erstellen"
                },
                new() { Target = "ob:services:OnlineAddServiceButton", Icon = "⚙\uFE0F", Title = "Erweiterte Optionen pro Leistung",
                    Text = "Bei jeder Leistung gibt es „Erweiterte Optionen“: Mindestvorlauf in Stunden, nur bestimmte Wochentage oder Uhrzeiten, Vor- und Nachlauf als Kalender-Blocker, ein ergänzender Hinweis für die Bestätigungs-E-Mail und PDFs zum Anhängen (z. B. dein Anamnesebogen).",
                    Example = "Beispiel Erstgespräch:\nMindestvorlauf 48 Std. · nur Di + Do\nNachlauf 10 Min. · PDF „Anamnesebogen“ anhängen"
                },
                new() { Target = "ob:rules:OnlineRulesTab", Icon = "📋", Title = "Regeln & Texte",
                    Text = "Hier stellst du ein, wie weit im Voraus gebucht werden darf, wie viele Buchungen pro Tag möglich sind und bis wie viele Stunden vor dem Termin Patienten verschieben oder stornieren können. Außerdem: Google-Termine ignorieren, Parallelbetrieb in mehreren Räumen sowie die Texte der Bestätigung. Die automatische Terminerinnerung findest du unter Einstellungen → Automatisierung."
                },
                new() { Target = "online", Icon = "📥", Title = "Wie kommen Buchungen rein?",
                    Text = "Jede Buchung erscheint unter Termine → Online-Portal in „Offene Buchungen“, als Termin im Kalender (Titel mit Vorgangsnummer und „Online:“) und als Meldung in der Glocke. Der Patient bekommt sofort eine Bestätigung mit Links zum Verschieben und Stornieren. Verschiebt er den Termin selbst, wird das im Protokoll der Buchung vermerkt; stornierte Buchungen verschwinden aus dem Kalender."
                },
                new() { Target = "online", Icon = "👤", Title = "Buchungen einem Patienten zuordnen",
                    Text = "Ein online gebuchter Termin gehört zunächst noch keinem Patienten. Mit Rechtsklick auf die Buchung → „Patient zuordnen / Neu anlegen“ (oder über den Button „Zuordnen“) entscheidest du: „Neuen Patienten mit diesen Daten anlegen“ (Name, E-Mail, Telefon, Geburtsdatum und Adresse werden übernommen) oder „Bestandspatienten zuordnen“. Danach ist der Termin dem Patienten zugeordnet und die Daten stehen in seiner Akte. Verträge und der Anamnese-Link, die bei der Buchung versendet wurden, werden dem Patienten dabei mit zugeordnet. Adresse und Geburtsdatum sind im Buchungsportal Pflichtangaben."
                },
                new() { Target = "ob:stats:OnlineStatsTab", Icon = "📊", Title = "Statistik – was bringt sie dir?",
                    Text = "Die Statistik wertet alle Online-Buchungen aus: Buchungen pro Monat, beliebtester Wochentag und beliebteste Uhrzeit, meistgebuchte Leistungen, wie weit im Voraus gebucht wird und wie viele Buchungen noch nicht zugeordnet sind. Damit passt du deine Zeiten an die Nachfrage an, siehst, welche Leistungen laufen, und stellst den Mindestvorlauf passend ein.",
                    Example = "Beispiel: Die meisten buchen Di 17–18 Uhr\n→ dort mehr Zeitfenster anbieten.\nViele buchen am selben Tag\n→ Mindestvorlauf erhöhen."
                },
                new() { Target = "", Icon = "🎉", Title = "Geschafft!",
                    Text = "Das war die Online-Buchung. Du kannst dieses Tutorial jederzeit unter Einstellungen → Hilfe erneut starten."
                },
            };
        }
    }
}

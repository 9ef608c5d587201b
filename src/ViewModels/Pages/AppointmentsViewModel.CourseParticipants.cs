/*
 * Builds the live participant rows for the group-course popup from the in-memory participant cache
 * and the active and paid invoice id sets. It also opens the participants dialog, exports a
 * participant list as PDF, and rebuilds the room options from the practice settings. A tour demo
 * adds a sample course card and fills the popup with fixed values without saving anything. While
 * _isCourseTourDemoActive is set, which happens in OpenTourCoursePopupDemo and ends in
 * CleanupTourCourseDemo, the preview shows fixed sample rows instead of cache data. Participants
 * of a follow-up session are stored under the primary course appointment, so the preview, the
 * dialog and the export all resolve that primary id before looking them up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{
    // ──────────────────────────────────────────────────────────────────────────
    // 18 C — Live-Teilnehmerliste im Kurs-Popup („Teilnehmer Kurs“-Tab)
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Live aktualisiert die Teilnehmerliste im "Teilnehmer Kurs"-Tab aus dem
    /// <see cref="_participantsByAppointmentId"/>-Cache des AppointmentsViewModels.
    /// Keine DB-Queries, reine In-Memory-Aggregierung.
    /// </summary>
    public void RefreshEditingCourseParticipantsPreview()
    {
        // Clearing first means every exit path, including the early returns below, leaves only
        // rows built in this run.
        EditingCourseParticipantsPreview.Clear();

        // Dark brushes are used when either the UI theme or the practice setting is dark.
        var dark = IsDarkUiThemeActive() || GetPraxisSettings().IsDarkMode;

        // The demo branch runs before the editing-id and group-course checks, so the tab shows a
        // filled list even though no saved course or cached participants exist.
        if (_isCourseTourDemoActive)
        {
            var circleBgP = CourseParticipantRowVm.ParseBrush(dark ? "#2E4C1D95" : "#EDE9FE");
            var circleFgP = CourseParticipantRowVm.ParseBrush(dark ? "#EDE9FE" : "#5B21B6");
            var paidBg = CourseParticipantRowVm.ParseBrush(dark ? "#2E065F46" : "#DCFCE7");
            var paidBd = CourseParticipantRowVm.ParseBrush(dark ? "#8834D399" : "#16A34A");
            var paidFg = CourseParticipantRowVm.ParseBrush(dark ? "#A7F3D0" : "#166534");
            var openBg = CourseParticipantRowVm.ParseBrush(dark ? "#2694A3B8" : "#F1F5F9");
            var openBd = CourseParticipantRowVm.ParseBrush(dark ? "#5594A3B8" : "#CBD5E1");
            var openFg = CourseParticipantRowVm.ParseBrush(dark ? "#E2E8F0" : "#475569");
            var waitBg = CourseParticipantRowVm.ParseBrush(dark ? "#2E78350F" : "#FEF3C7");
            var waitBd = CourseParticipantRowVm.ParseBrush(dark ? "#88F59E0B" : "#F59E0B");
            var waitFg = CourseParticipantRowVm.ParseBrush(dark ? "#FDE68A" : "#92400E");

            EditingCourseParticipantsPreview.Add(new CourseParticipantPreviewItem
            {
                IndexBadgeText = "1",
                DisplayName = "Maria Muster",
                SubInfoText = "maria.muster@beispiel.example · 0171 2345678",
                StatusBadgeText = "✓ Bezahlt",
                StatusBadgeBg = paidBg,
                StatusBadgeBorder = paidBd,
                StatusBadgeFg = paidFg,
                IndexCircleBg = circleBgP,
                IndexCircleFg = circleFgP
            });
            EditingCourseParticipantsPreview.Add(new CourseParticipantPreviewItem
            {
                IndexBadgeText = "2",
                DisplayName = "Jonas Beispiel",
                SubInfoText = "j.beispiel@beispiel.example",
                StatusBadgeText = "✓ Mehrfachkarte",
                StatusBadgeBg = paidBg,
                StatusBadgeBorder = paidBd,
                StatusBadgeFg = paidFg,
                IndexCircleBg = circleBgP,
                IndexCircleFg = circleFgP
            });
            EditingCourseParticipantsPreview.Add(new CourseParticipantPreviewItem
            {
                IndexBadgeText = "3",
                DisplayName = "Lena Probe",
                SubInfoText = "lena.probe@beispiel.example · 0173 1234567",
                IsPortalBooking = true,
                StatusBadgeText = "Noch offen",
                StatusBadgeBg = openBg,
                StatusBadgeBorder = openBd,
                StatusBadgeFg = openFg,
                IndexCircleBg = circleBgP,
                IndexCircleFg = circleFgP
            });
            EditingCourseParticipantsPreview.Add(new CourseParticipantPreviewItem
            {
                IndexBadgeText = "⏳",
                DisplayName = "Anna Demo",
                SubInfoText = "anna.demo@beispiel.example",
                IsPortalBooking = true,
                IsWaitlisted = true,
                StatusBadgeText = "Warteliste #1",
                StatusBadgeBg = waitBg,
                StatusBadgeBorder = waitBd,
                StatusBadgeFg = waitFg,
                IndexCircleBg = waitBg,
                IndexCircleFg = waitFg
            });

            // The counts match the sample rows: three rows are not waitlisted, two carry a
            // paid-style badge and one is waitlisted.
            EditingCourseActiveCount = 3;
            EditingCoursePaidCount = 2;
            EditingCourseWaitlistCount = 1;
            NotifyCourseParticipantsPreviewProperties();
            return;
        }

        // An unsaved appointment or a non-course appointment has nothing to look up, so the
        // counters are zeroed and the already-cleared list stays empty.
        if (string.IsNullOrEmpty(EditingAppointmentId) || !NewApptIsGroupCourse)
        {
            EditingCourseActiveCount = 0;
            EditingCourseWaitlistCount = 0;
            EditingCoursePaidCount = 0;
            NotifyCourseParticipantsPreviewProperties();
            return;
        }

        // The loaded entity list is searched first; the display model's appointment is used only
        // when the id is not found there.
        var editingAppt =
            _allAppointmentEntities.FirstOrDefault(a => a.Id == EditingAppointmentId)
            ?? _editingDisplayModel?.Appointment;

        var optsJson = editingAppt?.CourseOptionsJson;
        // The primary id from the popup's current options wins over the stored JSON, so an unsaved
        // change takes effect at once. When neither source has one, primaryCourseId is null.
        var primaryCourseId = !string.IsNullOrWhiteSpace(NewApptCourseOptions?.PrimaryCourseAppointmentId)
            ? NewApptCourseOptions!.PrimaryCourseAppointmentId
            : editingAppt != null ? CoursePortalOptionsModel.FromJson(optsJson).PrimaryCourseAppointmentId : null;
        // Example: a follow-up session whose primary id is "A1" looks up participants under "A1",
        // while a primary or single-session course uses its own id.
        var lookupId = !string.IsNullOrWhiteSpace(primaryCourseId) ? primaryCourseId! : EditingAppointmentId;

        // Datum des angezeigten Termins — für die Erkennung tagesbezogener Absagen.
        var apptDate = editingAppt?.StartTime ?? NewApptDate;

        var activeCount = 0;
        var waitlistCount = 0;
        var paidCount = 0;

        // A missing key and an empty list are handled alike: no rows are added, and the zero
        // counters are still written at the end.
        if (!_participantsByAppointmentId.TryGetValue(lookupId, out var parts) || parts is not { Count: > 0 })
        {
            // Kein Teilnehmer → keine Zeilen, aber wie gewohnt die Header-Glyphen updaten.
        }
        else
        {
            // Null entries and participants with status "Storniert" (any casing) are dropped
            // completely. Ordering by CreatedAt gives booking order, which sets both the row
            // numbering and the waitlist positions.
            var sorted = parts
                .Where(p => p != null && !string.Equals(p.Status, "Storniert", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.CreatedAt)
                .ToList();

            var activeParticipants = new List<AppointmentParticipantEntity>();
            var waitlistParticipants = new List<AppointmentParticipantEntity>();
            // Teilnehmer, die diesen Termin-Tag abgesagt haben, bleiben mit Absage-Badge sichtbar.
            var cancelledTodayParticipants = new List<AppointmentParticipantEntity>();
            foreach (var p in sorted)
            {
                // The waitlist status is tested before the per-date cancellation, so a waitlisted
                // participant whose notes cancel this date still appears on the waitlist.
                if (string.Equals(p.Status, "Warteliste", StringComparison.OrdinalIgnoreCase))
                    waitlistParticipants.Add(p);
                else if (AppointmentParticipantEntity.IsSessionDateCancelled(p.Notes, apptDate))
                    cancelledTodayParticipants.Add(p);
                else
                    activeParticipants.Add(p);
            }

            var circleBgP = CourseParticipantRowVm.ParseBrush(dark ? "#2E4C1D95" : "#EDE9FE");
            var circleFgP = CourseParticipantRowVm.ParseBrush(dark ? "#EDE9FE" : "#5B21B6");
            var paidBg = CourseParticipantRowVm.ParseBrush(dark ? "#2E065F46" : "#DCFCE7");
            var paidBd = CourseParticipantRowVm.ParseBrush(dark ? "#8834D399" : "#16A34A");
            var paidFg = CourseParticipantRowVm.ParseBrush(dark ? "#A7F3D0" : "#166534");
            var inviBg = CourseParticipantRowVm.ParseBrush(dark ? "#2E78350F" : "#FEF3C7");
            var inviBd = CourseParticipantRowVm.ParseBrush(dark ? "#88FBBF24" : "#D97706");
            var inviFg = CourseParticipantRowVm.ParseBrush(dark ? "#FDE68A" : "#92400E");
            // „Noch offen" für aktive Teilnehmer ohne Zahlungsnachweis und ohne Rechnung.
            var openBg = CourseParticipantRowVm.ParseBrush(dark ? "#2694A3B8" : "#F1F5F9");
            var openBd = CourseParticipantRowVm.ParseBrush(dark ? "#5594A3B8" : "#CBD5E1");
            var openFg = CourseParticipantRowVm.ParseBrush(dark ? "#E2E8F0" : "#475569");

            // Warteliste (Amber).
            var waitCircleBg = CourseParticipantRowVm.ParseBrush(dark ? "#2E78350F" : "#FEF3C7");
            var waitCircleBd = CourseParticipantRowVm.ParseBrush(dark ? "#88F59E0B" : "#F59E0B");
            var waitCircleFg = CourseParticipantRowVm.ParseBrush(dark ? "#FDE68A" : "#92400E");

            var cancelCircleBg = CourseParticipantRowVm.ParseBrush(dark ? "#2E7F1D1D" : "#FEE2E2");
            var cancelCircleBd = CourseParticipantRowVm.ParseBrush(dark ? "#77F87171" : "#EF4444");
            var cancelCircleFg = CourseParticipantRowVm.ParseBrush(dark ? "#FECACA" : "#991B1B");

            // Only active participants are numbered; waitlist and cancelled rows get a symbol in
            // the circle instead.
            var seqIndex = 1;
            foreach (var p in activeParticipants)
            {
                activeCount++;

                // Eine Rechnung zählt nur, wenn sie unter den laufenden Rechnungen geführt wird.
                var hasInvoice = !string.IsNullOrWhiteSpace(p.InvoiceId) && _activeInvoiceIds.Contains(p.InvoiceId);
                // An invoice id that is missing from _activeInvoiceIds counts as no invoice, so
                // such a participant falls back to the pass-card check.
                var hasPass = !string.IsNullOrWhiteSpace(p.PassCardId);

                // Bezahlt: Rechnung bezahlt oder — ohne Rechnung — Mehrfachkarte hinterlegt.
                var paid = hasInvoice ? _paidInvoiceIds.Contains(p.InvoiceId!) : hasPass;
                // Example: an active invoice that is not in _paidInvoiceIds means unpaid even when
                // a pass card exists, because the invoice takes precedence. No invoice plus a pass
                // card means paid.
                if (paid) paidCount++;

                string statusText;
                Brush statusBg;
                Brush statusBorder;
                Brush statusFg;
                if (paid)
                {
                    // A participant with a paid invoice and a pass card gets the generic paid
                    // label, since the pass-card label is used only without an invoice.
                    statusText = hasPass && !hasInvoice ? "✓ Mehrfachkarte" : "✓ Bezahlt";
                    statusBg = paidBg;
                    statusBorder = paidBd;
                    statusFg = paidFg;
                }
                else if (hasInvoice)
                {
                    // An unpaid invoice shows the sent label only when the notes carry the sent
                    // marker for this particular invoice id.
                    statusText = AppointmentParticipantEntity.IsInvoiceMarkedSent(p.Notes, p.InvoiceId) ? "📧 RE gesendet" : "Rechnung offen";
                    statusBg = inviBg;
                    statusBorder = inviBd;
                    statusFg = inviFg;
                }
                else
                {
                    statusText = "Noch offen";
                    statusBg = openBg;
                    statusBorder = openBd;
                    statusFg = openFg;
                }

                // Blank display names fall back to "Unbekannt". IsPortalBooking is true when
                // PatientId equals "PORTAL" in any casing.
                EditingCourseParticipantsPreview.Add(new CourseParticipantPreviewItem
                {
                    IndexBadgeText = seqIndex.ToString(CultureInfo.InvariantCulture),
                    DisplayName = string.IsNullOrWhiteSpace(p.DisplayName) ? "Unbekannt" : p.DisplayName.Trim(),
                    SubInfoText = BuildSubInfo(p),
                    IsPortalBooking = string.Equals(p.PatientId, "PORTAL", StringComparison.OrdinalIgnoreCase),
                    IsWaitlisted = false,
                    StatusBadgeText = statusText,
                    StatusBadgeBg = statusBg,
                    StatusBadgeBorder = statusBorder,
                    StatusBadgeFg = statusFg,
                    IndexCircleBg = circleBgP,
                    IndexCircleFg = circleFgP
                });
                seqIndex++;
            }

            // Warteliste-TN „⏳"-Kreis nach aktive TN anhängen (kein TN-Nummerierungsbadge), mit regulärem
            // Warteliste-Label als Statusbadge.
            var seqWl = 1;
            // Waitlist positions start at 1 and follow the CreatedAt order, so the earliest
            // waitlisted booking shows "#1".
            foreach (var p in waitlistParticipants)
            {
                waitlistCount++;
                EditingCourseParticipantsPreview.Add(new CourseParticipantPreviewItem
                {
                    IndexBadgeText = "⏳",
                    DisplayName = string.IsNullOrWhiteSpace(p.DisplayName) ? "Unbekannt" : p.DisplayName.Trim(),
                    SubInfoText = BuildSubInfo(p),
                    IsPortalBooking = string.Equals(p.PatientId, "PORTAL", StringComparison.OrdinalIgnoreCase),
                    IsWaitlisted = true,
                    StatusBadgeText = $"Warteliste #{seqWl}",
                    StatusBadgeBg = waitCircleBg,
                    StatusBadgeBorder = waitCircleBd,
                    StatusBadgeFg = waitCircleFg,
                    IndexCircleBg = waitCircleBg,
                    IndexCircleFg = waitCircleFg
                });
                seqWl++;
            }

            // Abgesagte Teilnehmer mit Absage-Datum im Status-Badge.
            foreach (var p in cancelledTodayParticipants)
            {
                // The badge shows the displayed session's day and month. For example, a session on
                // 7 March reads "Abgesagt (07.03.)". These rows add to none of the three counters.
                EditingCourseParticipantsPreview.Add(new CourseParticipantPreviewItem
                {
                    IndexBadgeText = "✕",
                    DisplayName = string.IsNullOrWhiteSpace(p.DisplayName) ? "Unbekannt" : p.DisplayName.Trim(),
                    SubInfoText = BuildSubInfo(p),
                    IsPortalBooking = string.Equals(p.PatientId, "PORTAL", StringComparison.OrdinalIgnoreCase),
                    IsWaitlisted = false,
                    StatusBadgeText = $"Abgesagt ({apptDate:dd.MM.})",
                    StatusBadgeBg = cancelCircleBg,
                    StatusBadgeBorder = cancelCircleBd,
                    StatusBadgeFg = cancelCircleFg,
                    IndexCircleBg = cancelCircleBg,
                    IndexCircleFg = cancelCircleFg
                });
            }
        }

        // Joins the trimmed email, the trimmed phone and the cleaned notes with " · ", skipping
        // each blank part. When all three are blank the result is an empty string.
        string BuildSubInfo(AppointmentParticipantEntity p)
        {
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.Email)) bits.Add(p.Email.Trim());
            if (!string.IsNullOrWhiteSpace(p.Phone)) bits.Add(p.Phone.Trim());

            // Interne Marker aus den Notizen entfernen.
            var clean = AppointmentParticipantEntity.StripInternalMarkers(p.Notes);
            if (!string.IsNullOrWhiteSpace(clean))
                bits.Add(clean);

            return string.Join(" · ", bits);
        }

        // The counters are assigned after both branches, so the no-participant path also writes
        // zeros.
        EditingCourseActiveCount = activeCount;
        EditingCourseWaitlistCount = waitlistCount;
        EditingCoursePaidCount = paidCount;
        NotifyCourseParticipantsPreviewProperties();
    }

    /// <summary>Öffnet das Teilnehmerfenster für einen Gruppenkurs-Termin.</summary>
    [RelayCommand]
    private async Task OpenCourseParticipantsAsync(AppointmentDisplayModel? model)
    {
        // A card passed as the command parameter takes precedence. A null parameter, as sent by
        // the popup command, falls back to the appointment currently being edited.
        var appt = model?.Appointment;
        if (appt == null && !string.IsNullOrEmpty(EditingAppointmentId))
        {
            appt = _allAppointmentEntities.FirstOrDefault(a => a.Id == EditingAppointmentId);
        }

        // This also covers a null model with no editing id, or an id that is not in the loaded
        // list.
        if (appt == null || !appt.IsGroupCourse)
        {
            _snackbar.Show("Hinweis", "Dieser Termin ist kein Gruppen-Workshop / Kurs.",
                ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Info24), TimeSpan.FromSeconds(3));
            return;
        }

        // Aktuelles Termin-Startdatum für SessionDateCancelled-Marker im Popup — vom angeklickten
        // Termin, nicht vom Haupttermin.
        var currentSessionDate = appt.StartTime;

        // Folgetermin eines mehrtägigen Kurses: Teilnehmer hängen am Haupttermin.
        var apptOpts = CoursePortalOptionsModel.FromJson(appt.CourseOptionsJson);
        // The clicked session's date was captured before this swap, so cancellations in the dialog
        // refer to that session. If the primary id points to an appointment that is not loaded,
        // the follow-up itself is passed on.
        if (!string.IsNullOrWhiteSpace(apptOpts.PrimaryCourseAppointmentId))
        {
            var primary = _allAppointmentEntities.FirstOrDefault(a => a.Id == apptOpts.PrimaryCourseAppointmentId);
            if (primary != null)
                appt = primary;
        }

        // Aus dem Gruppenkurs-Popup heraus bleibt das Popup offen; sonst wird es geschlossen.
        var openedFromInsidePopup = model == null && IsAppointmentPopupOpen;
        // A null model with the popup open means the call came from inside the popup, so the popup
        // stays open. Calls from a calendar card close the popup before the modal dialog appears.
        if (!openedFromInsidePopup)
            IsAppointmentPopupOpen = false;

        var pdfSvc = App.Services.GetRequiredService<IPdfGenerationService>();

        // ShowDialog blocks until the window closes, so the calendar refresh below runs only after
        // any edits made in the dialog.
        var win = new CourseParticipantsWindow(appt, _db, pdfSvc, _snackbar, GetPraxisSettings, ResolveLocation(appt.LocationId), currentSessionDate, false);
        win.Owner = Application.Current.MainWindow;
        win.ShowDialog();

        // Kalender mit den geladenen Terminen neu aufbauen.
        await RefreshCalendarsAsync(false, false, false, _allAppointmentEntities);
        // The preview is rebuilt only when the popup stayed open. Running it after the calendar
        // refresh lets the still-visible tab reflect whatever that refresh put into the caches.
        if (openedFromInsidePopup)
            RefreshEditingCourseParticipantsPreview();
    }

    /// <summary>Nur Vorschau: Kurstermin-Beispiel in der Liste + Gruppenkurs-Popup ohne Speichern.</summary>
    public void EnsureTourCourseTabDemo()
    {
        // The upcoming-only filter is set before the early-return check, so it applies even when
        // no demo card is added.
        ShowOnlyUpcomingCourses = true;

        RefreshCourseThemePalette();
        var dark = IsDarkUiThemeActive() || GetPraxisSettings().IsDarkMode;

        // The demo card is added only when the tab is empty and no demo card exists yet. Repeated
        // calls therefore never add a second card, and real courses are never mixed with the
        // sample.
        if (CourseTabAppointments.Count != 0 || _tourDemoCourseCard is not null) return;

        // Vorschau: mehrteiliger Kurs mit mehreren Angaben in der Badge.
        var winterKursStart = DateTime.Today.AddDays(5).AddHours(17);
        // The badge text and colors are fixed values rather than computed from participants, so
        // they agree with the demo rows that the preview produces.
        _tourDemoCourseCard = new AppointmentDisplayModel
        {
            AppointmentId = "TOUR_DEMO_COURSE",
            Appointment = new AppointmentEntity
            {
                Id = "TOUR_DEMO_COURSE",
                Titel = "Stressbewältigung & Achtsamkeit (Beispiel-Kurs)",
                StartTime = winterKursStart,
                EndTime = winterKursStart.AddMinutes(90),
                IsGroupCourse = true,
                MaxParticipants = 8,
                CoursePrice = 120m,
                PublishCourseOnline = true,
                CourseDescription = "4-teiliger Präventions- & Entspannungskurs in Kleingruppe (inkl. Handout & Übungen für zuhause)."
            },
            CourseCapacityBadge = "🎓 3/8 TN · 2 bezahlt · 🏢 Präsenz · ⏳ 1 Warteliste · 🗓️ 4 Termine · 🌐 Portal",
            CourseBadgeBgHex = dark ? "#2E8B5CF6" : "#F3E8FF",
            CourseBadgeBorderHex = dark ? "#88A78BFA" : "#C4B5FD",
            CourseBadgeFgHex = dark ? "#EDE9FE" : "#5B21B6"
        };
        CourseTabAppointments.Add(_tourDemoCourseCard);
        // Adding to the collection does not refresh the derived tab texts, so their change
        // notifications are raised here.
        OnPropertyChanged(nameof(HasNoCoursesInTab));
        OnPropertyChanged(nameof(CourseTabSummaryText));
        OnPropertyChanged(nameof(CourseTabHeaderText));
    }

    /// <summary>Nur Vorschau: öffnet das Gruppenkurs-Popup (Einstellungen, Portal, Vollteilnehmer) ohne Speichern.</summary>
    public void OpenTourCoursePopupDemo(string? rightTab)
    {
        // The flag must be set before the preview refresh further down, so that call produces the
        // demo rows rather than looking up the demo id in the cache.
        _isCourseTourDemoActive = true;

        // This id is the same one the demo card uses, and CleanupTourCourseDemo checks it to
        // decide whether to cancel the edit.
        EditingAppointmentId = "TOUR_DEMO_COURSE";
        _editingDisplayModel = null;
        SelectedPatient = null;
        SearchPatientText = string.Empty;

        NewApptDate = DateTime.Today.AddDays(5);
        NewApptStartTime = "17:00";
        NewApptEndTime = "18:30";
        NewApptTitle = "Stressbewältigung & Achtsamkeit (Beispiel)";
        NewApptIsProposal = false;
        NewApptIsGroupCourse = true;
        NewApptIsOnlineCourse = false;
        NewApptMaxParticipantsText = "8";
        NewApptCoursePriceText = "120,00";
        NewApptCourseZiffer = "KURS";
        NewApptCourseServiceText = "Teilnahme 4-Wochen-Kurs Stressbewältigung & Achtsamkeit";
        NewApptCourseDescription = "Praxisnahe Übungen zur vegetativen Regulation, Atemtechniken & Alltagstransfer.";
        NewApptPublishCourseOnline = true;
        NewApptNotes = "Raum 15 Min. vorher lüften · Matten, Wasser & Handouts bereitlegen.";

        // A fresh options object carries no primary course id, so the preview treats the demo as a
        // primary course.
        NewApptCourseOptions = new CoursePortalOptionsModel
        {
            AllowPassCards = true,
            AllowWaitlist = true,
            IsMultiDayCourse = true,
            AllowPartialCourseCancellation = true,
            HasDetails = true,
            ShowPaymentInfo = true
        };

        // The palette is refreshed before the preview so that the rows and the popup use the
        // current theme.
        RefreshCourseThemePalette();
        RefreshEditingCourseParticipantsPreview();

        // The tab key is trimmed and upper-cased with the invariant culture, and a null or blank
        // value selects "SETTINGS". For example, " portal " becomes "PORTAL".
        CourseRightPanelTab = string.IsNullOrWhiteSpace(rightTab) ? "SETTINGS" : rightTab.Trim().ToUpperInvariant();

        OnPropertyChanged(nameof(CourseDetailsSummaryText));
        OnPropertyChanged(nameof(NewApptCourseAllowPassCards));
        OnPropertyChanged(nameof(IsCoursePraesenz));
        // The popup opens last, after every field and the preview have been set.
        IsAppointmentPopupOpen = true;
    }

    /// <summary>Nur Vorschau: Kurs-Demo aus der Liste entfernen und Popup schließen.</summary>
    public void CleanupTourCourseDemo()
    {
        // The method returns only when no trace of the demo remains, so repeated cleanup calls do
        // nothing.
        if (!_isCourseTourDemoActive && _tourDemoCourseCard is null && EditingAppointmentId != "TOUR_DEMO_COURSE")
            return;

        _isCourseTourDemoActive = false;

        if (_tourDemoCourseCard is not null)
        {
            CourseTabAppointments.Remove(_tourDemoCourseCard);
            _tourDemoCourseCard = null;
            // The course-tab filter is applied again after the card is removed.
            ApplyCourseTabFilter();
        }

        // The edit is cancelled only while the popup still holds the demo id, so an appointment
        // opened after the tour is left alone.
        if (EditingAppointmentId == "TOUR_DEMO_COURSE")
            CancelEdit();
    }

    /// <summary>Öffnet die Teilnehmerliste für den aktuell geöffneten Gruppenkurs-Termin.</summary>
    [RelayCommand]
    private Task OpenEditingCourseParticipantsAsync() =>
        OpenCourseParticipantsAsync(null);

    /// <summary>
    /// Schaltfläche „Liste drucken" — exportiert die Teilnehmerliste eines Gruppenkurs-Termins als PDF
    /// und öffnet die Datei anschließend.
    /// </summary>
    [RelayCommand]
    private async Task ExportCourseParticipantsPdfAsync(AppointmentDisplayModel? model)
    {
        // Export stops without any message when the model is missing or is not a group course.
        if (model?.Appointment == null || !model.Appointment.IsGroupCourse) return;

        var appt = model.Appointment;

        // Bei Folgeterminen hängen die Teilnehmer am Haupttermin.
        var optsJson = appt.CourseOptionsJson;
        // Only the stored JSON is read here, unlike the preview, which also looks at the popup's
        // current options.
        var primaryCourseId = CoursePortalOptionsModel.FromJson(optsJson).PrimaryCourseAppointmentId;
        var lookupId = !string.IsNullOrWhiteSpace(primaryCourseId) ? primaryCourseId! : appt.Id;

        // Rows are looked up under the participant owner's id, but the clicked session's start
        // time is passed along for its date.
        var rows = await BuildCoursePrintRowsAsync(lookupId, appt.StartTime);

        // Each character that is not allowed in a file name becomes '_', and a null title becomes
        // "Kurs". For example, "Yoga/Pilates" gives "Yoga_Pilates".
        var safeName = string.Concat((appt.Titel ?? "Kurs").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Teilnehmerliste als PDF speichern",
            Filter = "PDF-Dokument (*.pdf)|*.pdf",
            FileName = $"Teilnehmerliste_{safeName}_{appt.StartTime:yyyy-MM-dd}.pdf"
        };
        // Cancelling the dialog ends the command before any PDF is generated.
        if (dlg.ShowDialog() != true) return;

        var pdf = App.Services.GetRequiredService<IPdfGenerationService>();
        var loc = ResolveLocation(appt.LocationId);
        await pdf.GenerateCourseParticipantsPdfAsync(appt, rows, dlg.FileName, loc);

        _snackbar.Show("PDF erstellt", $"Teilnehmerliste gespeichert:\n{Path.GetFileName(dlg.FileName)}",
            ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));

        // Opening the file with the default shell handler is best effort. If it fails, the saved
        // file and the success message remain.
        try
        {
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch { /* ignorieren */ }
    }

    /// <summary>
    /// The tab is visible only with Ultra and the online-booking permission. The value is computed
    /// on every read, so bindings pick up a permission change only after RefreshPermissionBindings.
    /// </summary>
    public bool ShowOnlinePortalTab => IsUltra && PraxismanagerV2.Core.AppSession.Permissions.ManageOnlineBookings;

    public void RefreshPermissionBindings()
    {
        OnPropertyChanged(nameof(ShowOnlinePortalTab));
    }

    /// <summary>
    /// Zuletzt erzeugte Anzeige-Modelle aller geladenen Termine.
    /// </summary>
    public IReadOnlyList<AppointmentDisplayModel>? LastDisplayAppointments => _lastDisplayAppointments;

    /// <summary>
    /// Signalisiert, dass sich die Daten des Raum-Kalenders geändert haben.
    /// </summary>
    public event Action? RoomsCalendarDataChanged;

    /// <summary>Markiert den Team-Cache als veraltet.</summary>
    public static void InvalidateTeamCache() => _teamUsersVersion++;

    /// <summary>
    /// When no settings are passed, the current practice settings are used, and a null room list
    /// counts as empty.
    /// </summary>
    public void RefreshRoomsFromSettings(PracticeSettingsModel? praxis = null)
    {
        praxis ??= GetPraxisSettings();
        var configured = praxis.Rooms ?? [];

        // Räume aus den Einstellungen übernehmen.
        Rooms.Clear();
        foreach (var r in configured)
            Rooms.Add(r);

        // Without Ultra, HasActiveRooms stays false even when active rooms are configured.
        HasActiveRooms = IsUltra && Rooms.Any(r => r.IsActive);

        // Raum-Auswahl nur neu aufbauen, wenn sich die Räume geändert haben; der gewählte Raum bleibt erhalten.
        var roomSig = string.Join("|", configured.Select(r =>
            $"{r.Id}:{r.Name}:{r.ColorHex}:{r.IsActive}"));
        // The signature joins id, name, color and active flag for each room in order, so any
        // change, including a new order, triggers a rebuild. An empty option list also forces a
        // build.
        if (roomSig != _roomOptionsSignature || RoomOptions.Count == 0)
        {
            _roomOptionsSignature = roomSig;
            // The selected id is saved before clearing so the same room stays selected after the
            // rebuild.
            var keepId = NewApptRoomId;
            RoomOptions.Clear();
            // The no-room entry with an empty id always comes first. Active rooms follow, then
            // inactive rooms with a suffix, so rooms already assigned to appointments stay in the
            // list.
            RoomOptions.Add(new RoomItem { Id = string.Empty, Name = "— kein Raum —", ColorHex = "#9CA3AF", IsActive = true });
            foreach (var r in configured.Where(r => r.IsActive))
                RoomOptions.Add(new RoomItem { Id = r.Id, Name = r.Name, ColorHex = r.ColorHex, IsActive = true });
            foreach (var r in configured.Where(r => !r.IsActive))
                RoomOptions.Add(new RoomItem { Id = r.Id, Name = $"{r.Name} (inaktiv)", ColorHex = r.ColorHex, IsActive = false });
            // A null saved id becomes empty, which selects the no-room entry.
            NewApptRoomId = keepId ?? string.Empty;
        }
    }
}

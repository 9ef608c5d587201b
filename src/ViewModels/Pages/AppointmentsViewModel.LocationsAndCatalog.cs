/*
 * Handles the appointment-kind switch, practice-location lookup and option lists, the course
 * service catalog, and the participant and payment summaries for group courses.
 * RefreshLocationOptions rebuilds the location map and the bound collections, but the collections
 * only when a signature of all locations changes. RefreshCourseCatalogOptions fills the catalog at
 * once from cached settings, then replaces it in the background with fee-database codes through
 * the dispatcher. RefreshCourseStatusCachesAsync must run before BuildCourseStats, because the
 * stats only read the participant and invoice lookups it swaps in. BuildCoursePrintRowsAsync does
 * not use those caches and queries the database for one appointment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using Media = System.Windows.Media;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        /// <summary>
        /// Any kind other than "COURSE" (compared ignoring case), including null, makes the new
        /// appointment a regular one.
        /// </summary>
        [RelayCommand]
        private void SetAppointmentKind(string? kind)
        {
            NewApptIsGroupCourse = string.Equals(kind, "COURSE", StringComparison.OrdinalIgnoreCase);
            if (NewApptIsGroupCourse)
            {
                // A blank or "0" seat limit becomes the default of 8 when switching to a course;
                // any other text, for example "12", is kept.
                if (string.IsNullOrWhiteSpace(NewApptMaxParticipantsText)
                    || NewApptMaxParticipantsText == "0")
                    NewApptMaxParticipantsText = "8";
            }

            if (NewApptIsGroupCourse)
            {
                RefreshCourseThemePalette();
                // Counts as a saved course only when an existing appointment is being edited and
                // its loaded model was already a group course; such a course opens on the
                // participants tab, and everything else opens on settings.
                bool isSavedCourse = !string.IsNullOrEmpty(EditingAppointmentId)
                    && _editingDisplayModel?.Appointment?.IsGroupCourse == true;
                CourseRightPanelTab = isSavedCourse ? "PARTICIPANTS" : "SETTINGS";
            }
            else
            {
                // In the non-course branch the participant preview is refreshed instead of the
                // theme palette.
                RefreshEditingCourseParticipantsPreview();
            }

            // Raised in both branches so that bindings depending on NewApptIsGroupCourse
            // re-evaluate.
            NotifyCourseParticipantsPreviewProperties();
        }

        public PracticeLocation? ResolveLocation(string? locationId)
        {
            // Null or blank IDs give null, as do IDs missing from the map; the input is trimmed
            // before the lookup.
            if (string.IsNullOrWhiteSpace(locationId)) return null;
            return _locationById.TryGetValue(locationId.Trim(), out PracticeLocation? loc) ? loc : null;
        }

        public void RefreshLocationOptions(PracticeSettingsModel? praxis = null)
        {
            // Callers may pass already loaded settings; otherwise they are fetched here.
            praxis ??= GetPraxisSettings();
            List<PracticeLocation> all = praxis.Locations ?? new List<PracticeLocation>();
            // The map is rebuilt from every location, inactive ones included, so appointments that
            // reference an archived site still resolve; entries with a blank Id are skipped, and
            // with a duplicate Id the later one wins.
            _locationById.Clear();
            foreach (PracticeLocation l in all)
            {
                if (l != null && !string.IsNullOrWhiteSpace(l.Id))
                    _locationById[l.Id] = l;
            }

            // Only active locations drive the pills and HasPracticeLocations.
            List<PracticeLocation> active = all.Where(l => l != null && l.IsActive).ToList();
            HasPracticeLocations = active.Count > 0;

            // The signature joins Id, name, colour, active and mobile flags of each location, for
            // example "a1:Mitte:#123456:True:False|…"; the bound collections are rebuilt only when
            // it differs or the popup list is still empty.
            string locationSignature = string.Join("|", all.Select(l =>
                $"{l.Id}:{l.Name}:{l.ColorHex}:{l.IsActive}:{l.IsMobile}"));
            if (locationSignature != _locationOptionsSignature || LocationPopupOptions.Count == 0)
            {
                _locationOptionsSignature = locationSignature;
                // The current selection is captured before the rebuild so it can be restored at
                // the end.
                string keepLoc = NewApptLocationId;

                // Mobile locations get a car prefix, a missing colour falls back to a fixed teal,
                // and FilterKey uses the same "LOC:" + Id form as LocationFilterMode.
                ActiveLocationPills.Clear();
                foreach (PracticeLocation l in active)
                    ActiveLocationPills.Add(new LocationOptionItem
                    {
                        Id = l.Id,
                        Name = l.IsMobile ? "🚗 " + l.Name : l.Name,
                        ColorHex = string.IsNullOrWhiteSpace(l.ColorHex) ? "#0F766E" : l.ColorHex,
                        IsMobile = l.IsMobile,
                        FilterKey = $"LOC:{l.Id}"
                    });

                LocationPopupOptions.Clear();
                // The first popup entry has an empty Id and stands for no location; an empty
                // NewApptLocationId selects it.
                LocationPopupOptions.Add(new PracticeLocation { Id = string.Empty, Name = "— kein Standort / Hauptpraxis —", ColorHex = "#9CA3AF", IsActive = true });
                foreach (PracticeLocation l in active)
                    LocationPopupOptions.Add(l);

                // archivierte Standorte immer hinten, damit alte Termine sie anzeigen können
                foreach (PracticeLocation l in all.Where(x => x != null && !x.IsActive))
                    LocationPopupOptions.Add(new PracticeLocation { Id = l.Id, Name = l.Name + " (inaktiv)", ColorHex = string.IsNullOrWhiteSpace(l.ColorHex) ? "#9CA3AF" : l.ColorHex, IsActive = false, IsMobile = l.IsMobile });

                // The earlier selection survives if it is still among the options, active or
                // archived; otherwise it falls back to the empty entry.
                NewApptLocationId = LocationPopupOptions.Any(x => x.Id == keepLoc) ? keepLoc : string.Empty;
            }

            // A "LOC:x" filter whose location is no longer active, archived or removed, is reset
            // to "ALL"; Substring(4) strips the "LOC:" prefix.
            if (LocationFilterMode.StartsWith("LOC:", StringComparison.OrdinalIgnoreCase))
            {
                string filterLocId = LocationFilterMode.Substring(4);
                if (!active.Any(l => string.Equals(l.Id, filterLocId, StringComparison.OrdinalIgnoreCase)))
                    LocationFilterMode = "ALL";
            }

            // Runs even when the collections were not rebuilt, because the filter mode may just
            // have been reset.
            UpdateLocationPillsSelection();
        }

        /// <summary>
        /// Marks the pill whose key equals the filter mode, ignoring case; "ALL" matches no pill,
        /// since every pill key starts with "LOC:".
        /// </summary>
        private void UpdateLocationPillsSelection()
        {
            foreach (LocationOptionItem pill in ActiveLocationPills)
                pill.IsSelected = string.Equals(pill.FilterKey, LocationFilterMode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two phases: the synchronous list from cached settings has no fee codes; the database
        /// load then replaces it. The task is discarded, and its exceptions are caught inside.
        /// </summary>
        public void RefreshCourseCatalogOptions()
        {
            AppSettingsModel settings = GetCachedAppSettings();
            List<CourseCatalogOption> fromCache = BuildCatalogOptionsList(settings, null);
            ApplyCatalogOptionsList(fromCache);
            _ = RefreshCourseCatalogFromGebuehDbAsync(settings);
        }

        private async Task RefreshCourseCatalogFromGebuehDbAsync(AppSettingsModel settings)
        {
            try
            {
                PracticeSettingsModel praxis = settings.Praxis ?? GetPraxisSettings();
                // "Nur Eigene" keeps only custom codes, "Nur GebüH" only non-custom ones, and any
                // other value, including the default "Alle", keeps all; the text is trimmed and
                // compared ignoring case.
                string sichtbarkeit = (praxis.KatalogSichtbarkeit ?? "Alle").Trim();
                using GebuehDbContext db = new();
                // Creates the database schema if it is missing, so the query does not fail on a
                // fresh install.
                await db.Database.EnsureCreatedAsync();
                // Every code is loaded and filtered in memory. Custom codes sort first, then by
                // Ziffer and Leistung; this order becomes the catalog order, because fee codes are
                // added first and their order is preserved.
                List<GebuehCode> codes = (await db.GebuehCodes.AsNoTracking().ToListAsync())
                    .Where(c => !sichtbarkeit.Equals("Nur Eigene", StringComparison.OrdinalIgnoreCase)
                        ? (!sichtbarkeit.Equals("Nur GebüH", StringComparison.OrdinalIgnoreCase) || !c.IsCustom)
                        : c.IsCustom)
                    .OrderByDescending(c => c.IsCustom)
                    .ThenBy(c => c.Ziffer)
                    .ThenBy(c => c.Leistung)
                    .ToList();
                List<CourseCatalogOption> merged = BuildCatalogOptionsList(settings, codes);
                // Applied through the dispatcher because CourseCatalogOptions is a bound
                // collection that must change on the UI thread.
                await Application.Current.Dispatcher.InvokeAsync(() => ApplyCatalogOptionsList(merged));
            }
            catch
            {
                // Cache-Katalog bleibt als Fallback bestehen.
            }
        }

        /// <summary>
        /// Refills the existing collection instead of replacing it, so bindings keep the same
        /// instance, then reapplies the current filter.
        /// </summary>
        private void ApplyCatalogOptionsList(List<CourseCatalogOption> items)
        {
            CourseCatalogOptions.Clear();
            foreach (CourseCatalogOption i in items)
                CourseCatalogOptions.Add(i);
            FilterCourseCatalogOptions(false);
        }

        /// <summary>
        /// Merges three sources in order: fee codes, online-portal services, then services kept in
        /// settings. Keys of the form Ziffer|title, compared ignoring case, let the earliest source
        /// win on duplicates.
        /// </summary>
        private static List<CourseCatalogOption> BuildCatalogOptionsList(
            AppSettingsModel settings,
            List<GebuehCode>? gebuehCodes)
        {
            List<CourseCatalogOption> list = new();
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

            if (gebuehCodes != null)
            {
                foreach (GebuehCode code in gebuehCodes)
                {
                    if (code == null || string.IsNullOrWhiteSpace(code.Leistung)) continue;
                    string title = code.Leistung.Trim();
                    string ziffer = code.Ziffer?.Trim() ?? string.Empty;
                    string key = ziffer + "|" + title;
                    if (!seen.Add(key)) continue;

                    // The price is Betrag × Faktor rounded to two places, and a factor of 0 or
                    // less counts as 1; for example Betrag 10 with Faktor 2.5 gives 25.00.
                    double faktor = code.Faktor > 0 ? code.Faktor : 1.0;
                    decimal price = Math.Round((decimal)(code.Betrag * faktor), 2);
                    // When rounding drops a positive amount to 0, for example 0.004, the raw
                    // Betrag is kept so the code does not show as free.
                    if (price <= 0 && code.Betrag > 0)
                        price = (decimal)code.Betrag;

                    // Custom codes get a star and their own tag, giving a display such as "⭐ [1.1]
                    // Title (25.00 €)", with the number in the current culture's format.
                    string tag = code.IsCustom ? "Eigene Leistung" : "GebüH";
                    string pin = code.IsCustom ? "⭐ " : "";
                    string zifferPrefix = string.IsNullOrWhiteSpace(ziffer) ? "" : $"[{ziffer}] ";
                    list.Add(new CourseCatalogOption
                    {
                        Title = title,
                        Ziffer = ziffer,
                        Price = price,
                        SourceTag = tag,
                        IsCustom = code.IsCustom,
                        DisplayName = $"{pin}{zifferPrefix}{title} ({price:N2} €)"
                    });
                }
            }

            ObservableCollection<BookingService>? portalServices = settings.Praxis?.OnlineBooking?.Services;
            if (portalServices != null)
            {
                foreach (BookingService svc in portalServices)
                {
                    if (svc == null || string.IsNullOrWhiteSpace(svc.Name)) continue;
                    // The portal price is text and is parsed leniently; unreadable text gives 0,
                    // and the price is then left out of the display.
                    decimal price = ParseFlexibleDecimal(svc.Price);
                    string title = svc.Name.Trim();
                    // Portal services have no Ziffer, so their key "|title" only collides with fee
                    // or settings entries whose Ziffer is empty.
                    string key = "|" + title;
                    if (!seen.Add(key)) continue;

                    list.Add(new CourseCatalogOption
                    {
                        Title = title,
                        Price = price,
                        SourceTag = "Online-Portal",
                        DisplayName = price > 0
                            ? $"🌐 {title} ({price:N2} €)"
                            : $"🌐 {title}"
                    });
                }
            }

            // Zusätzliche in den Einstellungen gepflegte Leistungen (Faktor-basiert).
            if (settings.Leistungen != null)
            {
                foreach (LeistungItem leistung in settings.Leistungen)
                {
                    if (leistung == null || string.IsNullOrWhiteSpace(leistung.Name)) continue;
                    string title = leistung.Name.Trim();
                    string ziffer = leistung.Ziffer?.Trim() ?? string.Empty;
                    string key = ziffer + "|" + title;
                    if (!seen.Add(key)) continue;

                    // Uses decimal arithmetic, and a factor of 0 or less counts as 1; for example
                    // Preis 30 with Faktor 1.2 gives 36.00.
                    decimal faktor = leistung.Faktor > 0 ? leistung.Faktor : 1.0m;
                    decimal price = Math.Round(leistung.Preis * faktor, 2);
                    list.Add(new CourseCatalogOption
                    {
                        Title = title,
                        Ziffer = ziffer,
                        Price = price,
                        SourceTag = "Leistung",
                        IsCustom = false,
                        DisplayName = string.IsNullOrWhiteSpace(ziffer)
                            ? $"{title} ({price:N2} €)"
                            : $"[{ziffer}] {title} ({price:N2} €)"
                    });
                }
            }

            return list;
        }

        public static decimal ParseFlexibleDecimal(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            // Currency text is stripped first; DeCulture is tried before the invariant culture
            // unless a dot is the only separator, and negative results are clamped to 0.
            string trimmed = raw.Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase).Trim();
            // With only a dot present, for example "12.50", DeCulture is skipped and the invariant
            // parse gives 12.50, so the dot is read as the decimal point; "-5" is clamped to 0,
            // and unparseable text gives 0.
            bool dotIsDecimal = trimmed.Contains('.') && !trimmed.Contains(',');
            if (!dotIsDecimal && decimal.TryParse(trimmed, NumberStyles.Any, DeCulture, out decimal v)) return Math.Max(0, v);
            if (decimal.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v2)) return Math.Max(0, v2);
            return 0;
        }

        public static int ParseMaxParticipants(string? raw, int fallback = 0)
        {
            // Blank, non-integer or negative input returns the fallback, but "0" is returned as 0;
            // " 12 " gives 12.
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            if (!int.TryParse(raw.Trim(), out int parsed) || parsed < 0) return fallback;
            return parsed;
        }

        /// <summary>
        /// Rebuilds the three lookups that BuildCourseStats reads: non-cancelled participants per
        /// course ID, active invoice IDs and paid invoice IDs.
        /// </summary>
        public async Task RefreshCourseStatusCachesAsync(IEnumerable<AppointmentEntity> appointments)
        {
            HashSet<string> courseIds = appointments
                .Where(a => a != null && a.IsGroupCourse && !string.IsNullOrEmpty(a.Id))
                .Select(a => a.Id!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // With no courses in the set, the caches are reset to empty so stale data from an
            // earlier set is not used.
            if (courseIds.Count == 0)
            {
                _participantsByAppointmentId = new Dictionary<string, List<AppointmentParticipantEntity>>(StringComparer.OrdinalIgnoreCase);
                _paidInvoiceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _activeInvoiceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                return;
            }

            // Both loads start before the await so they run concurrently; all rows are fetched and
            // filtered in memory.
            Task<List<AppointmentParticipantEntity>> participantsTask = _db.GetAllAppointmentParticipantsAsync();
            Task<List<InvoiceEntity>> invoicesTask = _db.GetAllInvoicesAsync();
            await Task.WhenAll(participantsTask, invoicesTask);

            Dictionary<string, List<AppointmentParticipantEntity>> grouped = new(StringComparer.OrdinalIgnoreCase);
            foreach (AppointmentParticipantEntity p in await participantsTask)
            {
                // Keeps only participants of the given courses; cancelled ones are dropped, while
                // waitlist entries stay so the stats can count them apart.
                if (p == null || string.IsNullOrWhiteSpace(p.AppointmentId) || !courseIds.Contains(p.AppointmentId))
                    continue;
                if (string.Equals(p.Status, "Storniert", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!grouped.TryGetValue(p.AppointmentId, out List<AppointmentParticipantEntity>? list))
                {
                    list = new List<AppointmentParticipantEntity>();
                    grouped[p.AppointmentId] = list;
                }
                list.Add(p);
            }

            HashSet<string> paidIds = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> activeIds = new(StringComparer.OrdinalIgnoreCase);
            foreach (InvoiceEntity inv in await invoicesTask)
            {
                if (inv == null || string.IsNullOrWhiteSpace(inv.Id)) continue;
                // Cancelled, withheld or "Storno" invoices are in neither set, so BuildCourseStats
                // judges a participant linked to one by pass card instead.
                if (inv.IsCanceled || inv.IsZurueckgehalten || string.Equals(inv.Zahlart, "Storno", StringComparison.OrdinalIgnoreCase))
                    continue;
                activeIds.Add(inv.Id);
                // An invoice counts as paid when its gross total is 0 or less, or when the paid
                // amount reaches it; gross 80 with 80 paid is paid, with 50 paid it is only
                // active.
                if (inv.SummeBrutto <= 0 || inv.BetragBezahlt >= inv.SummeBrutto)
                    paidIds.Add(inv.Id);
            }

            // The fields are replaced only after all three are built, so BuildCourseStats reads
            // the previous caches until this point.
            _participantsByAppointmentId = grouped;
            _paidInvoiceIds = paidIds;
            _activeInvoiceIds = activeIds;
        }

        public (int Count, int Paid, string Summary) BuildCourseStats(AppointmentEntity? appt)
        {
            if (appt == null || !appt.IsGroupCourse)
                return (0, 0, string.Empty);

            CoursePortalOptionsModel course = CoursePortalOptionsModel.FromJson(appt.CourseOptionsJson);
            // When the course options name a primary appointment, participants are read under that
            // ID, so appointments that share it show the same roster.
            string lookupId = !string.IsNullOrWhiteSpace(course.PrimaryCourseAppointmentId)
                ? course.PrimaryCourseAppointmentId!
                : appt.Id;

            int count = 0;
            int waitCount = 0;
            int paid = 0;
            if (_participantsByAppointmentId.TryGetValue(lookupId, out List<AppointmentParticipantEntity>? parts))
            {
                foreach (AppointmentParticipantEntity p in parts)
                {
                    // Waitlist entries are counted apart and take no seat; participants whose
                    // notes cancel this appointment's start date are left out of both count and
                    // paid.
                    if (string.Equals(p.Status, "Warteliste", StringComparison.OrdinalIgnoreCase))
                    {
                        waitCount++;
                        continue;
                    }
                    if (AppointmentParticipantEntity.IsSessionDateCancelled(p.Notes, appt.StartTime))
                        continue;
                    count++;
                    // With a linked active invoice, paid means that invoice is in the paid set;
                    // with no invoice, or an inactive one, a pass card alone counts as paid.
                    bool isPaid = !string.IsNullOrWhiteSpace(p.InvoiceId) && _activeInvoiceIds.Contains(p.InvoiceId!)
                        ? _paidInvoiceIds.Contains(p.InvoiceId!)
                        : !string.IsNullOrWhiteSpace(p.PassCardId);
                    if (isPaid)
                        paid++;
                }
            }

            // For example 5 seated of 8, 3 paid, 2 waiting, on-site, published: "🎓 5/8 TN · 3
            // bezahlt · 🏢 Präsenz · ⏳ 2 Warteliste · 🌐 Portal".
            string seatPart = appt.MaxParticipants > 0
                ? $"{count}/{appt.MaxParticipants} TN"
                : $"{count} TN";
            string mode = appt.IsOnlineCourse ? " · 💻 Online-Kurs" : " · 🏢 Präsenz";
            string waitPart = waitCount > 0 ? $" · ⏳ {waitCount} Warteliste" : "";

            string paidPart = paid > 0 ? $"🎓 {seatPart} · {paid} bezahlt" : $"🎓 {seatPart}";
            // Sessions are the appointment itself plus the additional ones; the count is shown
            // only when the course is also flagged multi-day.
            int totalSessions = 1 + (course.AdditionalSessions?.Count ?? 0);
            string multi = course.IsMultiDayCourse && totalSessions > 1 ? $" · 🗓\uFE0F {totalSessions} Termine" : "";
            string summary = paidPart + mode + waitPart + multi + (appt.PublishCourseOnline ? " · 🌐 Portal" : "");
            return (count, paid, summary);
        }

        public async Task<List<CourseParticipantPrintRow>> BuildCoursePrintRowsAsync(
            string appointmentId,
            DateTime? sessionDate = null)
        {
            // Reads fresh from the database rather than from the status caches.
            List<AppointmentParticipantEntity> all = await _db.GetParticipantsForAppointmentAsync(appointmentId);
            // Drops cancelled and waitlisted participants, and for a given session date also those
            // who cancelled that date; creation order sets the printed numbering.
            all = all
                .Where(p => !string.Equals(p.Status, "Storniert", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(p.Status, "Warteliste", StringComparison.OrdinalIgnoreCase)
                            && (!sessionDate.HasValue || !AppointmentParticipantEntity.IsSessionDateCancelled(p.Notes, sessionDate.Value)))
                .OrderBy(p => p.CreatedAt)
                .ToList();

            // Invoices are keyed by Id ignoring case, and rows with a blank Id are skipped.
            Dictionary<string, InvoiceEntity> invoicesById = (await _db.GetAllInvoicesAsync())
                .Where(i => !string.IsNullOrWhiteSpace(i.Id))
                .ToDictionary(i => i.Id, i => i, StringComparer.OrdinalIgnoreCase);

            List<CourseParticipantPrintRow> rows = new();
            int index = 1;
            foreach (AppointmentParticipantEntity p in all)
            {
                string contact = string.Join(" · ", new[] { p.Email?.Trim(), p.Phone?.Trim() }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));

                string paymentStatus = "Offen (noch nicht abgerechnet)";
                bool isPaid = false;
                InvoiceEntity? linkedInvoice = null;
                // A linked invoice counts only if it exists and is not cancelled, withheld or
                // marked "Storno".
                bool hasInvoice = !string.IsNullOrWhiteSpace(p.InvoiceId)
                    && invoicesById.TryGetValue(p.InvoiceId!, out linkedInvoice)
                    && linkedInvoice != null
                    && !linkedInvoice.IsCanceled
                    && !linkedInvoice.IsZurueckgehalten
                    && linkedInvoice.Zahlart != "Storno";

                // Four cases: pass card plus invoice, invoice only, pass card only, and neither,
                // which keeps the default "Offen".
                if (hasInvoice && linkedInvoice != null && !string.IsNullOrWhiteSpace(p.PassCardId))
                {
                    if (linkedInvoice.SummeBrutto <= 0 || linkedInvoice.BetragBezahlt >= linkedInvoice.SummeBrutto)
                    {
                        isPaid = true;
                        string method = string.IsNullOrWhiteSpace(linkedInvoice.Zahlart) ? "Bezahlt" : linkedInvoice.Zahlart;
                        paymentStatus = $"Bezahlt (10er-Karte + {method} · {linkedInvoice.RechnungsNummer})";
                    }
                    else
                    {
                        // The open remainder is gross minus paid, never below 0; for example gross
                        // 120 with 40 paid shows 80.00 € open.
                        decimal restAmount = Math.Max(0, linkedInvoice.SummeBrutto - linkedInvoice.BetragBezahlt);
                        // The wording depends on whether the participant's notes mark this invoice
                        // as sent.
                        paymentStatus = AppointmentParticipantEntity.IsInvoiceMarkedSent(p.Notes, linkedInvoice.Id)
                            ? $"10er-Karte + RE gesendet ({linkedInvoice.RechnungsNummer} · {restAmount:N2} € offen)"
                            : $"10er-Karte + Rest offen ({linkedInvoice.RechnungsNummer} · {restAmount:N2} €)";
                    }
                }
                else if (hasInvoice && linkedInvoice != null)
                {
                    if (linkedInvoice.SummeBrutto <= 0 || linkedInvoice.BetragBezahlt >= linkedInvoice.SummeBrutto)
                    {
                        isPaid = true;
                        string method = string.IsNullOrWhiteSpace(linkedInvoice.Zahlart) ? "Bezahlt" : linkedInvoice.Zahlart;
                        paymentStatus = $"Bezahlt ({method} · {linkedInvoice.RechnungsNummer})";
                    }
                    else
                    {
                        decimal restAmount = Math.Max(0, linkedInvoice.SummeBrutto - linkedInvoice.BetragBezahlt);
                        paymentStatus = AppointmentParticipantEntity.IsInvoiceMarkedSent(p.Notes, linkedInvoice.Id)
                            ? $"RE gesendet ({linkedInvoice.RechnungsNummer} · {restAmount:N2} € offen)"
                            : $"Rechnung offen ({linkedInvoice.RechnungsNummer} · {restAmount:N2} €)";
                    }
                }
                else if (!string.IsNullOrWhiteSpace(p.PassCardId))
                {
                    // Without a usable invoice, a pass card alone counts as paid.
                    isPaid = true;
                    paymentStatus = "Bezahlt (10er-Karte)";
                }

                // Only the "Teilgenommen" status prints "Ja"; every other remaining status prints
                // "Angemeldet".
                string attendance = string.Equals(p.Status, "Teilgenommen", StringComparison.OrdinalIgnoreCase)
                    ? "Ja"
                    : "Angemeldet";

                // Internal markers are stripped so that only readable notes are printed.
                string notes = AppointmentParticipantEntity.StripInternalMarkers(p.Notes);
                HashSet<string> cancelledDates = AppointmentParticipantEntity.ParseCancelledSessionDates(p.Notes);
                // Cancelled dates are listed only on the full roster, not on a single-session
                // print; ISO strings sort chronologically, are shown as dd.MM.yyyy, and
                // unparseable entries are kept as they are.
                if (cancelledDates.Count > 0 && !sessionDate.HasValue)
                {
                    string datesText = string.Join(", ", cancelledDates
                        .OrderBy(d => d, StringComparer.Ordinal)
                        .Select(d =>
                        {
                            if (DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out DateTime pd))
                                return pd.ToString("dd.MM.yyyy");
                            return d;
                        }));
                    string suffix = $"Teilstorno: {datesText}";
                    notes = string.IsNullOrWhiteSpace(notes) ? suffix : $"{notes} · {suffix}";
                }

                rows.Add(new CourseParticipantPrintRow
                {
                    Index = index++,
                    Name = string.IsNullOrWhiteSpace(p.DisplayName) ? "Unbekannt" : p.DisplayName,
                    Contact = contact,
                    PaymentStatus = paymentStatus,
                    IsPaid = isPaid,
                    Attendance = attendance,
                    Notes = notes
                });
            }

            return rows;
        }

        /// <summary>
        /// Raises change notifications for the computed course-participant properties, which are
        /// not notified when the course state changes.
        /// </summary>
        private void NotifyCourseParticipantsPreviewProperties()
        {
            OnPropertyChanged(nameof(CanOpenEditingCourseParticipants));
            OnPropertyChanged(nameof(HasEditingCourseParticipants));
            OnPropertyChanged(nameof(ShowEmptySavedCourseParticipantsHint));
            OnPropertyChanged(nameof(ShowUnsavedNewCourseParticipantsHint));
            OnPropertyChanged(nameof(CourseRightParticipantsTabHeader));
            OnPropertyChanged(nameof(CourseParticipantsPreviewSummary));
        }
    }
}

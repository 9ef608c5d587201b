/*
 * Holds a course's portal booking options, kept as one JSON text. ToJson writes an empty string
 * when HasAnyConfiguredOption finds nothing set. FromJson turns empty, null or unreadable JSON
 * back into a default model, filling null strings and lists and normalizing the series mode.
 * BuildSummaryText renders the same options as a short icon row. GetAllSessionsChronological
 * expands the primary slot plus AdditionalSessions into a sorted, de-duplicated session list, and
 * the pass-card stamp count, the effective price and the price label build on it.
 * BuildCourseInvoiceDueText turns PaymentDueMode and PaymentDueDays into the printed payment
 * deadline sentence.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PraxismanagerV2.Core.Models;

public class CoursePortalOptionsModel
{
    public bool HasDetails { get; set; }
    public string DetailsHtml { get; set; } = string.Empty;

    public bool PricePerSession { get; set; }
    public bool ShowPaymentInfo { get; set; }
    public string PaymentModeHint { get; set; } = string.Empty;
    public string PaymentInfoText { get; set; } = string.Empty;

    /// <summary>
    /// Schalter für die automatische Rechnungserstellung.
    ///   null  = keine Angabe → Erkennung anhand von PaymentModeHint/PaymentInfoText
    ///   true  = explizit angekreuzt
    ///   false = explizit abgewählt
    /// </summary>
    public bool? AutoCreateInvoice { get; set; }

    /// <summary>
    /// Payment info must be shown for any automatic invoice. After that, an explicit
    /// AutoCreateInvoice value wins and only null falls back to keyword detection: with
    /// ShowPaymentInfo true, AutoCreateInvoice null and hint "Vorkasse" the result is true, while
    /// AutoCreateInvoice false gives false whatever the text says. JsonIgnore keeps this derived
    /// value out of the stored JSON.
    /// </summary>
    [JsonIgnore]
    public bool ShouldAutoCreateInvoice => ShowPaymentInfo && (AutoCreateInvoice ?? IsAdvanceTransferText(PaymentModeHint, PaymentInfoText));

    /// <summary>
    /// Joins hint and text with a space so a keyword in either field matches. The test is a
    /// case-insensitive substring check, so "Banküberweisung" also matches. Null arguments
    /// interpolate as empty, and two empty inputs leave a single space, which returns false.
    /// </summary>
    public static bool IsAdvanceTransferText(string modeHint, string infoText)
    {
        var text = $"{modeHint} {infoText}";
        if (string.IsNullOrWhiteSpace(text)) return false;
        return text.Contains("Überweisung", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Vorkasse", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Voraus", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Rechnung nach Anmeldung", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Rechnungserhalt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read only by BuildCourseInvoiceDueText in modes 1 and 2. Zero or negative values fall back
    /// there: to 7 days in mode 1, and to the practice default or 14 in mode 2.
    /// </summary>
    public int PaymentDueDays { get; set; } = 7;
    public int PaymentDueMode { get; set; } // 0 = practice default, 1 = days before start, 2 = days after registration

    /// <summary>
    /// Defaults to true. HasAnyConfiguredOption counts it only once switched off, while
    /// BuildSummaryText lists it whenever it is on, so a default model's summary already shows the
    /// waitlist item.
    /// </summary>
    public bool AllowWaitlist { get; set; } = true;

    // Pass Card (Mehrfachkarten) Options
    //   true  = ein Stempel pro Termin
    //   false = ein Stempel für den gesamten Kurs
    public bool AllowPassCards { get; set; }
    /// <summary>
    /// Only matters for multi-day courses: GetRequiredPassCardStamps returns 1 for a single-day
    /// course or when this is false, and one stamp per session otherwise.
    /// </summary>
    public bool PassCardPerSession { get; set; } = true;

    /// <summary>
    /// Three states; any non-null value, true or false, counts as a configured option.
    /// </summary>
    public bool? AllowPartialCourseCancellation { get; set; }

    // Multi-Day Courses
    public bool IsMultiDayCourse { get; set; }
    /// <summary>
    /// Each entry carries DateIso as yyyy-MM-dd plus optional StartTime and EndTime.
    /// GetAllSessionsChronological skips entries whose date does not parse, while BuildSummaryText
    /// shows the raw entry count plus one.
    /// </summary>
    public List<CourseSessionDateItem> AdditionalSessions { get; set; } = new();

    // Serienkopplung
    public string PrimaryCourseAppointmentId { get; set; } = string.Empty;
    public string CourseSeriesGroupId { get; set; } = string.Empty;
    public string CoursePaymentLinkId { get; set; } = string.Empty;
    /// <summary>
    /// Compared case-insensitively against "OPEN_SERIES". FromJson rewrites every other stored
    /// value, including null, to "CLOSED_BLOCK".
    /// </summary>
    public string CourseSeriesBookingMode { get; set; } = "CLOSED_BLOCK"; // "CLOSED_BLOCK", "OPEN_SERIES"

    // Email Customizations & Integrations
    public bool CreateTeamsLink { get; set; }
    public bool CreateZoomLink { get; set; }
    public string LogoBase64 { get; set; } = string.Empty;
    public string CustomMeetingUrl { get; set; } = string.Empty;
    public bool OverrideEmailText { get; set; }
    public string CustomEmailText { get; set; } = string.Empty;

    // Attached PDFs
    public List<PdfAttachment> AttachedPdfs { get; set; } = new();

    // Attached contracts
    public List<BookingContractRef> AttachedContracts { get; set; } = new();

    public bool AttachAnamnese { get; set; }
    public bool AttachDocuments { get; set; }

    /// <summary>
    /// Serialisiert die Optionen zu einem JSON-String.
    /// Rückgabe ist ein leerer String, wenn keine Optionen konfiguriert sind (DB-Optimierung).
    /// </summary>
    public string ToJson()
    {
        // An empty string stands for "all defaults", and FromJson maps it back to a new default
        // model, so store and reload stay symmetric. Serialization uses default options, so
        // property names are written as declared.
        if (!HasAnyConfiguredOption()) return string.Empty;
        return JsonSerializer.Serialize(this);
    }

    /// <summary>
    /// Prüft ob mindestens eine Unter-Option aktiviert ist.
    /// </summary>
    public bool HasAnyConfiguredOption()
    {
        // Each test compares against the initializer default (AllowWaitlist true, PaymentDueMode
        // 0, CLOSED_BLOCK). Flags only count together with their text (payment info also with a
        // ticked auto-invoice), and attachments only count when AttachDocuments is set.
        return (HasDetails && !string.IsNullOrWhiteSpace(DetailsHtml)) ||
               PricePerSession ||
               (ShowPaymentInfo && (!string.IsNullOrWhiteSpace(PaymentModeHint) || !string.IsNullOrWhiteSpace(PaymentInfoText) || AutoCreateInvoice == true)) ||
               PaymentDueMode != 0 ||
               AllowWaitlist != true ||
               AllowPassCards ||
               AllowPartialCourseCancellation != null ||
               (IsMultiDayCourse && AdditionalSessions?.Count > 0) ||
               !string.IsNullOrWhiteSpace(PrimaryCourseAppointmentId) ||
               !string.IsNullOrWhiteSpace(CourseSeriesGroupId) ||
               string.Equals(CourseSeriesBookingMode, "OPEN_SERIES", StringComparison.OrdinalIgnoreCase) ||
               CreateTeamsLink ||
               CreateZoomLink ||
               !string.IsNullOrWhiteSpace(LogoBase64) ||
               !string.IsNullOrWhiteSpace(CustomMeetingUrl) ||
               (OverrideEmailText && !string.IsNullOrWhiteSpace(CustomEmailText)) ||
               (AttachDocuments && (AttachedPdfs.Count > 0 || AttachedContracts.Count > 0 || AttachAnamnese));
    }

    /// <summary>
    /// Case-insensitive names let FromJson also read blobs whose property casing differs from what
    /// ToJson writes.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Deserialisiert aus JSON, fehlertolerant: leere oder kaputte Daten → leere Defaults (kein Crash).
    /// </summary>
    public static CoursePortalOptionsModel FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new CoursePortalOptionsModel();
        try
        {
            // A JSON literal null deserializes to null and becomes a default model, just like
            // empty input.
            var model = JsonSerializer.Deserialize<CoursePortalOptionsModel>(json, s_jsonOptions);
            if (model == null) return new CoursePortalOptionsModel();
            // Null-Felder absichern (abwärtskompatibel zu älteren JSON-Blobs)
            model.DetailsHtml ??= string.Empty;
            model.PaymentModeHint ??= string.Empty;
            model.PaymentInfoText ??= string.Empty;
            model.LogoBase64 ??= string.Empty;
            model.CustomMeetingUrl ??= string.Empty;
            model.CustomEmailText ??= string.Empty;
            model.PrimaryCourseAppointmentId ??= string.Empty;
            model.CourseSeriesGroupId ??= string.Empty;
            // Normalizes casing so later code sees exactly "OPEN_SERIES" or "CLOSED_BLOCK";
            // "open_series" becomes "OPEN_SERIES".
            model.CourseSeriesBookingMode = string.Equals(model.CourseSeriesBookingMode, "OPEN_SERIES", StringComparison.OrdinalIgnoreCase)
                ? "OPEN_SERIES" : "CLOSED_BLOCK";
            model.AdditionalSessions ??= new List<CourseSessionDateItem>();
            model.AttachedPdfs ??= new List<PdfAttachment>();
            model.AttachedContracts ??= new List<BookingContractRef>();
            return model;
        }
        catch
        {
            return new CoursePortalOptionsModel(); // leerer Default
        }
    }

    /// <summary>
    /// Rendert eine kompakte Kurzzusammenfassung der gewählten Unteroptionen für das Setup-Dialog-Icon-Row.
    /// </summary>
    public string BuildSummaryText()
    {
        // Items appear in a fixed order and are joined with " · ". For example, a multi-day course
        // with two extra sessions and a per-session price gives "🗓️ 3 Termine · 💶
        // Einzelpreis/Termin · ⏳ Warteliste aktiv".
        var items = new List<string>();
        if (IsMultiDayCourse && AdditionalSessions != null && AdditionalSessions.Count > 0)
        {
            // Counts the raw list entries plus the primary date, without the date parsing or
            // de-duplication that GetAllSessionsChronological applies.
            items.Add($"🗓️ {AdditionalSessions.Count + 1} Termine");
        }
        if (PricePerSession) items.Add("💶 Einzelpreis/Termin");
        if (AllowWaitlist) items.Add("⏳ Warteliste aktiv");
        if (AllowPassCards)
        {
            // The per-session or per-course stamp wording appears only for a multi-day course with
            // at least one extra entry; otherwise the plain "allowed" label is used.
            if (IsMultiDayCourse && AdditionalSessions != null && AdditionalSessions.Count > 0)
                items.Add(PassCardPerSession ? "🎟️ Mehrfachkarten (1 Stempel/Termin)" : "🎟️ Mehrfachkarten (1 Stempel/Kurs)");
            else
                items.Add("🎟️ Mehrfachkarten erlaubt");
        }
        if (HasDetails && !string.IsNullOrWhiteSpace(DetailsHtml)) items.Add("ℹ️ Zusatzinfos");
        if (ShowPaymentInfo && (!string.IsNullOrWhiteSpace(PaymentModeHint) || !string.IsNullOrWhiteSpace(PaymentInfoText)))
        {
            items.Add("💳 Zahlungsinfo");
        }
        // Only one meeting item is shown. Teams takes precedence over Zoom, and a bare
        // CustomMeetingUrl appears only when neither flag is set; with a flag set, the URL just
        // adds "(Link erstellt)".
        if (CreateTeamsLink)
        {
            items.Add(!string.IsNullOrWhiteSpace(CustomMeetingUrl) ? "📹 Teams (Link erstellt)" : "📹 Teams");
        }
        else if (CreateZoomLink)
        {
            items.Add(!string.IsNullOrWhiteSpace(CustomMeetingUrl) ? "🎥 Zoom (Link erstellt)" : "🎥 Zoom");
        }
        else if (!string.IsNullOrWhiteSpace(CustomMeetingUrl))
        {
            items.Add("🔗 Meeting-Link");
        }

        if (AttachDocuments)
        {
            // Anamnese counts as one document. Two PDFs, no contracts and Anamnese give 3 and "📎 3
            // Dokumente", while a total of one gives the singular "Dokument".
            int pCount = (AttachedPdfs?.Count ?? 0) + (AttachedContracts?.Count ?? 0) + ((AttachAnamnese) ? 1 : 0);
            if (pCount > 0) items.Add($"📎 {pCount} Dokument{((pCount == 1) ? "" : "e")}");
        }
        if (OverrideEmailText && !string.IsNullOrWhiteSpace(CustomEmailText))
        {
            items.Add("✉️ Mail-Text");
        }
        // The fallback text appears only if nothing matched, which requires the waitlist to be
        // switched off.
        return items.Count > 0
            ? string.Join(" · ", items)
            : "Noch keine Zusatzinfos, Zahlungshinweise oder Dokumente hinterlegt";
    }

    /// <summary>Alle Kurstermine (Einzel- und Mehrtageskurs) chronologisch.
    /// Zusatztermine ohne eigene Uhrzeit übernehmen das Zeitfenster des Haupttermins;
    /// Termine im Abstand unter 5 Minuten am selben Tag werden nur einmal geführt.</summary>
    public List<(DateTime Start, DateTime End)> GetAllSessionsChronological(DateTime primaryStart, DateTime primaryEnd)
    {
        // The primary slot is always in the list, so even a single-day course yields one entry and
        // the counts built on this result never drop below 1.
        var list = new List<(DateTime Start, DateTime End)> { (primaryStart, primaryEnd) };
        if (IsMultiDayCourse && AdditionalSessions != null)
        {
            var mainStart = primaryStart.TimeOfDay;
            // Duration comes from the times of day, and an end at or before the start falls back
            // to one hour. A primary of 18:00–19:30 gives 1:30, so an extra session with only
            // StartTime 10:00 runs 10:00–11:30.
            var mainDur = (primaryEnd > primaryStart ? primaryEnd.TimeOfDay : mainStart.Add(TimeSpan.FromHours(1))) - mainStart;
            foreach (var s in AdditionalSessions)
            {
                if (s != null && !string.IsNullOrWhiteSpace(s.DateIso) &&
                    DateTime.TryParseExact(s.DateIso.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                {
                    // A missing or unparseable StartTime takes the primary's start time of day.
                    // EndTime is used only if it parses and lies after that start; otherwise the
                    // end is the start plus mainDur through AddClampedSameDay.
                    var st = PraxismanagerV2.Helpers.ClockTimeHelper.TryParseClockTime(s.StartTime, out var spotAt) ? spotAt : mainStart;
                    var en = PraxismanagerV2.Helpers.ClockTimeHelper.TryParseClockTime(s.EndTime, out var et) && et > st
                        ? et
                        : PraxismanagerV2.Helpers.ClockTimeHelper.AddClampedSameDay(st, mainDur);
                    var startDt = d.Date + st;
                    var endDt = d.Date + en;
                    // An entry is dropped when any entry already kept, including the primary,
                    // starts on the same date less than 5 minutes apart. An extra session at 18:03
                    // on the primary's date is ignored, while one at 18:05 is kept.
                    if (!list.Any(x => x.Start.Date == startDt.Date && Math.Abs((x.Start - startDt).TotalMinutes) < 5))
                    {
                        list.Add((startDt, endDt));
                    }
                }
            }
        }
        // Sorting happens after de-duplication, so among near-duplicates the primary and earlier
        // AdditionalSessions entries survive, regardless of their times.
        return list.OrderBy(x => x.Start).ToList();
    }

    /// <summary>Anzahl der Stempel, die eine Mehrfachkarte für diesen Kurs benötigt.</summary>
    public int GetRequiredPassCardStamps(DateTime primaryStart, DateTime primaryEnd)
    {
        // A multi-day, per-session course with the primary plus two valid, distinct extra sessions
        // needs 3 stamps; a single-day course or per-course mode needs 1.
        if (!IsMultiDayCourse || !PassCardPerSession) return 1;
        return Math.Max(1, GetAllSessionsChronological(primaryStart, primaryEnd).Count);
    }

    /// <summary>Gesamtpreis; bei Einzelpreis pro Termin multipliziert mit der Terminanzahl.</summary>
    public decimal GetEffectiveTotalPrice(decimal rawCoursePrice, DateTime primaryStart, DateTime primaryEnd)
    {
        // Negative prices are clamped to 0 before anything else.
        var price = Math.Max(0m, rawCoursePrice);
        if (!PricePerSession || !IsMultiDayCourse) return price;
        var sessionCount = Math.Max(1, GetAllSessionsChronological(primaryStart, primaryEnd).Count);
        // 25.00 per session across 3 sessions returns 75.00, rounded to cents with midpoints away
        // from zero.
        if (sessionCount <= 1) return price;
        return Math.Round(price * sessionCount, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Preisbeschriftung für die Anzeige (de-DE).</summary>
    public string FormatCoursePriceLabel(decimal rawCoursePrice, DateTime primaryStart, DateTime primaryEnd, string zeroLabel = "Kostenfrei")
    {
        var price = Math.Max(0m, rawCoursePrice);
        // Zero or negative prices print zeroLabel, which is "Kostenfrei" unless the caller passes
        // another text.
        if (price <= 0m) return zeroLabel;
        var culture = new System.Globalization.CultureInfo("de-DE");
        // Sessions are counted only for multi-day courses, so a single-day course with
        // PricePerSession shows "/ Termin" without a total.
        var sessionCount = IsMultiDayCourse ? Math.Max(1, GetAllSessionsChronological(primaryStart, primaryEnd).Count) : 1;
        if (PricePerSession && sessionCount > 1)
        {
            var total = GetEffectiveTotalPrice(price, primaryStart, primaryEnd);
            // In de-DE number format, 25 per session over 3 sessions prints "25,00 € / Termin
            // (Gesamt: 75,00 €)"; without PricePerSession the same price prints "25,00 € / TN".
            return $"{price.ToString("N2", culture)} € / Termin (Gesamt: {total.ToString("N2", culture)} €)";
        }
        if (PricePerSession) return $"{price.ToString("N2", culture)} € / Termin";
        return $"{price.ToString("N2", culture)} € / TN";
    }

    /// <summary>
    /// Gedruckte Rechnungs-Fälligkeitsformel für Rechnungs-Dokument und Buchungsmail.
    /// </summary>
    /// <param name="courseStartTime">Kursbeginn</param>
    /// <param name="rechnungsNummer">Endgültige Rechnungsnummer</param>
    /// <param name="isSie">true = Siezen ("überweisen Sie"), false = Duzen ("überweise")</param>
    public string BuildCourseInvoiceDueText(DateTime courseStartTime, int practiceDefaultDueDays, string rechnungsNummer, bool isSie)
    {
        var verb = isSie ? "überweisen Sie" : "überweise";
        // Deadlines are computed from the local DateTime.Today at call time, so the same invoice
        // yields different text on different days.
        var today = DateTime.Today;
        if (PaymentDueMode == 1)
        {
            // Fällig X Tage VOR Kursbeginn; liegt diese Frist bereits in der Vergangenheit,
            // gilt der Kursbeginn bzw. heute.
            var effDays = PaymentDueDays > 0 ? PaymentDueDays : 7;
            // With 7 days, a course 20 days out gives a deadline 13 days from today and the "7
            // Tage vor Kursbeginn" sentence. A course 3 days out gives a deadline already past, so
            // it moves to the course start and the "zum Kursbeginn" sentence is used; for a course
            // already past, the deadline becomes today.
            var dueAbsolute = courseStartTime.Date.AddDays(-effDays);
            if (dueAbsolute < today)
                dueAbsolute = (courseStartTime.Date >= today) ? courseStartTime.Date : today;
            if (dueAbsolute == courseStartTime.Date)
                return $"Bitte {verb} den noch offenen Betrag bis spätestens zum Kursbeginn am {courseStartTime:dd.MM.yyyy} unter Angabe der Rechnungsnummer {rechnungsNummer} auf das unten angegebene Konto.";
            return $"Bitte {verb} den noch offenen Betrag bis spätestens {effDays} Tage vor Kursbeginn (bis zum {dueAbsolute:dd.MM.yyyy}) unter Angabe der Rechnungsnummer {rechnungsNummer} auf das unten angegebene Konto.";
        }
        if (PaymentDueMode == 2)
        {
            // Days come from PaymentDueDays, then the practice default, then 14, and the deadline
            // counts from today.
            var effDays = PaymentDueDays > 0 ? PaymentDueDays : (practiceDefaultDueDays > 0 ? practiceDefaultDueDays : 14);
            var dueAbsolute = today.AddDays(effDays);
            return $"Bitte {verb} den noch offenen Betrag innerhalb von {effDays} Tagen (bis zum {dueAbsolute:dd.MM.yyyy}) unter Angabe der Rechnungsnummer {rechnungsNummer} auf das unten angegebene Konto.";
        }
        // Mode 0 and every other value use the practice default or 14 days. If the course starts
        // between today and that deadline inclusive, the course start becomes the deadline: with
        // 14 days, a course in 5 days gives "zum Kursbeginn", while a course in 30 days, or one
        // already past, gives "innerhalb von 14 Tagen".
        var pDays = practiceDefaultDueDays > 0 ? practiceDefaultDueDays : 14;
        var pDue = today.AddDays(pDays);
        if (courseStartTime.Date >= today && courseStartTime.Date <= pDue)
            return $"Bitte {verb} den noch offenen Betrag bis spätestens zum Kursbeginn am {courseStartTime:dd.MM.yyyy} unter Angabe der Rechnungsnummer {rechnungsNummer} auf das unten angegebene Konto.";
        return $"Bitte {verb} den noch offenen Betrag innerhalb von {pDays} Tagen (bis zum {pDue:dd.MM.yyyy}) unter Angabe der Rechnungsnummer {rechnungsNummer} auf das unten angegebene Konto.";
    }
}

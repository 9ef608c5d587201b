/*
 * Renders two A4 PDFs with QuestPDF: a participant sheet for a course instructor and a business
 * summary of revenue figures. Both methods follow the same path. Each writes a START crash-log
 * entry, reads practice settings through GetPraxisSettings and resolves typography with
 * ResolvePdfTypography. Each then builds the header, content and footer through the shared
 * BuildCustomHeader and BuildProfessionalFooter helpers and passes the document to
 * QuestPdfMarkdownHelper.GeneratePdfSafe. The course sheet works on a JSON copy of the settings,
 * so profile and location overrides apply only to that one print. Any exception is logged with its
 * stack trace and rethrown, so callers still see the failure.
 */
using System.Globalization;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PraxismanagerV2.Documents.Models.Finance;
using PraxismanagerV2.Documents.Models.Forms;
using PraxismanagerV2.Core.Patients;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {

        /// <summary>
        /// Builds the participant sheet for one course and writes it to targetPath. Rows are
        /// printed as given, one table row each, and a null list counts as empty. The optional
        /// location selects the profile data, the address override and the location line. Without a
        /// location, the practice's own name and address are used.
        /// </summary>
        public void GenerateCourseParticipantPlanPdf(List<CourseParticipantPrintRow> rows, AppointmentEntity course, string targetPath, PracticeLocation? location = null)
        {
            // The start entry uses null-safe reads, so it is written even for a null course or row
            // list. Only the file name is logged, not the full path.
            PraxismanagerV2.Core.Database.DatabaseService.WriteCrashLog("PDF", $"START: Kursteilnehmerliste | Datei = {System.IO.Path.GetFileName(targetPath)} | Kurs = {course?.Titel ?? "<null>"} | Rows = {rows?.Count ?? 0}");
            try
            {
                // The live settings are read once. They feed the copy below and also the license
                // check for the watermark, which reads this object rather than the copy.
                var livePraxis = GetPraxisSettings();
                
                // 🔥 TIEFENKOPIE: Speziell für den Druck des Kurs-/Aushang-Dokuments (verhindert Memory-Mutation)
                PracticeSettingsModel effectivePraxis;
                try
                {
                    // A JSON round trip yields a separate settings object, so ApplyProfileData and
                    // the location overrides below change only what this PDF prints. A null
                    // deserialization result falls back to an empty model.
                    var json = System.Text.Json.JsonSerializer.Serialize(livePraxis);
                    effectivePraxis = System.Text.Json.JsonSerializer.Deserialize<PracticeSettingsModel>(json) ?? new PracticeSettingsModel();
                }
                catch
                {
                    // This runs only if the round trip throws. It builds the copy by hand from the
                    // listed fields, and every field not listed here keeps the default of a new
                    // PracticeSettingsModel.
                    effectivePraxis = new PracticeSettingsModel
                    {
                        PraxisName = livePraxis.PraxisName,
                        PraxisZusatz = livePraxis.PraxisZusatz,
                        Strasse = livePraxis.Strasse,
                        PlzOrt = livePraxis.PlzOrt,
                        Telefon = livePraxis.Telefon,
                        Email = livePraxis.Email,
                        Webseite = livePraxis.Webseite,
                        Bank = livePraxis.Bank,
                        Iban = livePraxis.Iban,
                        Bic = livePraxis.Bic,
                        Finanzamt = livePraxis.Finanzamt,
                        Steuernummer = livePraxis.Steuernummer,
                        Inhaber = livePraxis.Inhaber,
                        LogoPath = livePraxis.LogoPath,
                        PdfColor = livePraxis.PdfColor,
                        FontDocumentTitle = livePraxis.FontDocumentTitle,
                        SizeDocumentTitle = livePraxis.SizeDocumentTitle,
                        ColorDocumentTitle = livePraxis.ColorDocumentTitle,
                        FontSubtitle = livePraxis.FontSubtitle,
                        SizeSubtitle = livePraxis.SizeSubtitle,
                        ColorSubtitle = livePraxis.ColorSubtitle,
                        FontBodyText = livePraxis.FontBodyText,
                        SizeBodyText = livePraxis.SizeBodyText,
                        ColorBodyText = livePraxis.ColorBodyText,
                        FontCompanyName = livePraxis.FontCompanyName,
                        FontAddress = livePraxis.FontAddress,
                        SizeAddress = livePraxis.SizeAddress,
                        ColorAddress = livePraxis.ColorAddress
                    };
                }

                // Intelligente Standort- und Adress-Weiche für Workshops
                string activeLocProfileId = (location != null && !string.IsNullOrWhiteSpace(location.LinkedProfileId)) ? location.LinkedProfileId : "MAIN";
                // Profile data is loaded only for a linked profile other than MAIN, compared
                // case-insensitively. A missing location or a blank LinkedProfileId keeps the main
                // practice data. Example: a LinkedProfileId of "main" counts as MAIN and skips
                // this block.
                if (!string.Equals(activeLocProfileId, "MAIN", StringComparison.OrdinalIgnoreCase))
                {
                    // ApplyProfileData takes an InvoiceEntity, so a fresh one is created only to
                    // carry the profile id. Only ProfilId is assigned here.
                    var profileMockEntity = new Core.Models.InvoiceEntity();
                    profileMockEntity.ProfilId = activeLocProfileId;

                    ApplyProfileData(effectivePraxis, profileMockEntity);
                }
                
                // This runs after the profile step, so location values win over profile values.
                // Street, postal line and phone are each replaced only when the location's value
                // is not blank. A location that has only a phone number therefore keeps the
                // profile's street.
                if (location != null && location.UseLocationAddressOnInvoice)
                {
                    if (!string.IsNullOrWhiteSpace(location.Strasse)) effectivePraxis.Strasse = location.Strasse;
                    if (!string.IsNullOrWhiteSpace(location.PlzOrt)) effectivePraxis.PlzOrt = location.PlzOrt;
                    if (!string.IsNullOrWhiteSpace(location.Telefon)) effectivePraxis.Telefon = location.Telefon;
                }

                // From here on rows is never null, so the counts and the loop below need no
                // further checks.
                rows ??= new List<CourseParticipantPrintRow>();
                // Typography is resolved from the copy, so a linked profile's fonts and colors
                // apply. The subtitle color is reused as the accent for the header and the status
                // label.
                var typo = ResolvePdfTypography(effectivePraxis, 15.5f, 10.0f, 8.5f, 7.5f);
                var accent = typo.SubColor;
                var colorTextMain = typo.BodyColor;
                var colorTextMuted = "#666666";
                var colorLine = "#EAE6DF";

                // With a location, its name, street and postal line are joined with " · ". Without
                // one, the practice's name, street and postal line are joined with ", ". Blank
                // parts are dropped in both cases, so a location with a name and postal line but
                // no street gives just those two, separated by one dot.
                var locationDisplay = location != null 
                    ? string.Join(" · ", new[] { location.Name, location.Strasse, location.PlzOrt }.Where(s => !string.IsNullOrWhiteSpace(s)))
                    : string.Join(", ", new[] { effectivePraxis.PraxisName, effectivePraxis.Strasse, effectivePraxis.PlzOrt }.Where(s => !string.IsNullOrWhiteSpace(s)));

                // 🚀 ULTRA-SQUEEZE: Falls Hausbesuch-Kurs eine Hausbesuch-Adresse hinterlegt hat, hat diese Vorrang über den Praxissitz!
                if (course.IsHouseCall && !string.IsNullOrWhiteSpace(course.VisitLocationName))
                {
                    // For a house-call course with a visit location name, this replaces the
                    // location line entirely. A blank visit address leaves just the name.
                    locationDisplay = string.Join(" · ", new[] { course.VisitLocationName, course.VisitAddress }.Where(s => !string.IsNullOrWhiteSpace(s)));
                }

                var paidCount = rows.Count(r => r.IsPaid);
                // Example: 5 rows with MaxParticipants 12 gives "5 / 12 Plätze belegt". A
                // MaxParticipants of 0 or below shows just "5 Teilnehmer".
                var capacityText = course.MaxParticipants > 0
                    ? $"{rows.Count} / {course.MaxParticipants} Plätze belegt"
                    : $"{rows.Count} Teilnehmer";

                // Only the weekday and date use the German culture, so the day name is German on
                // any machine. The times use the fixed 24-hour HH:mm pattern.
                var dateLabel = $"{course.StartTime.ToString("dddd, dd.MM.yyyy", new CultureInfo("de-DE"))} · {course.StartTime:HH:mm} – {course.EndTime:HH:mm} Uhr";

                // Bei leeren Kursen 8 Leerzeilen, sonst bis zu 3 Leerzeilen für freie Plätze
                var extraBlankRows = rows.Count == 0 ? 8 : (course.MaxParticipants > rows.Count ? Math.Min(3, course.MaxParticipants - rows.Count) : 0);

                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.MarginTop(1, Unit.Centimetre);
                        page.MarginBottom(1.2f, Unit.Centimetre);
                        page.MarginLeft(1, Unit.Centimetre);
                        page.MarginRight(1, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        // Sets the base style for every text on the page. The spans below override
                        // only size, weight or color, so the body font family carries through.
                        page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                        // 🔥 PROFI-FEATURE: Hintergrund-Watermark bei Test-Lizenz
                        if (livePraxis.LicenseTier == "TEST")
                        {
                            // The watermark is drawn in the page background layer, so the rotated
                            // text sits behind all content. It appears only on an exact,
                            // case-sensitive match of "TEST" in the live settings' LicenseTier.
                            page.Background()
                                .AlignCenter()
                                .AlignMiddle()
                                .Rotate(-45)
                                .Text("TESTVERSION")
                                .FontSize(58)
                                .FontColor("#12000000")
                                .SemiBold();
                        }

                        // Unified Header
                        page.Header().Column(header => BuildCustomHeader(header, effectivePraxis, "KURSLEITER-ÜBERSICHT (INTERN)", string.IsNullOrWhiteSpace(course.Titel) ? "Workshop / Kurs" : course.Titel, dateLabel, accent, 15.5f));

                        // Content
                        page.Content().PaddingHorizontal(1, Unit.Centimetre).PaddingVertical(8, Unit.Point).Column(col =>
                        {
                            // System-Infoblock (Karten-Stil)
                            col.Item().PaddingBottom(16).PaddingTop(4).Element(container =>
                            {
                                container.Border(1).BorderColor(colorLine).CornerRadius(4).Background("#FAF9F6").Padding(12).Column(infoCol =>
                                {
                                    infoCol.Item().Text(text =>
                                    {
                                        text.Span("STANDORT / RAUM: ").SemiBold().FontSize(8.5f).FontColor(colorTextMuted);
                                        // A blank locationDisplay prints "Workshop-Raum" instead.
                                        // This happens, for example, with a location that has no
                                        // name, street or postal line.
                                        text.Span(string.IsNullOrWhiteSpace(locationDisplay) ? "Workshop-Raum" : locationDisplay).SemiBold().FontSize(9.5f).FontColor(colorTextMain);
                                    });
                                    infoCol.Item().PaddingTop(4).Text(text =>
                                    {
                                        text.Span("ZEITFENSTER: ").SemiBold().FontSize(8.5f).FontColor(colorTextMuted);
                                        // Repeats only the start and end times; the full date
                                        // label goes to the header.
                                        text.Span($"{course.StartTime:HH:mm} – {course.EndTime:HH:mm} Uhr").FontSize(8.5f).FontColor(colorTextMain);
                                        text.Span("   •   BESETZUNG: ").SemiBold().FontSize(8.5f).FontColor(colorTextMuted);
                                        text.Span(capacityText).FontSize(8.5f).FontColor(colorTextMain);
                                    });
                                });
                            });

                            // Statusbar mit Zählern
                            col.Item().PaddingBottom(12).Background("#F2F0ED").Padding(8).Row(statusRow =>
                            {
                                // Example: 7 rows, of which 4 have IsPaid set, print 7 total, 4
                                // paid and 3 open. The open count is the row count minus the paid
                                // count, so any row not flagged as paid counts as open.
                                statusRow.RelativeItem().Text(text =>
                                {
                                    text.Span("STATUS ÜBERSICHT: ").SemiBold().FontSize(7.8f).FontColor(accent);
                                    text.Span($"{rows.Count} Zeilen total • ").FontSize(8).FontColor(colorTextMain);
                                    text.Span($"{paidCount} Bezahlt • ").FontSize(8).FontColor(colorTextMain);
                                    text.Span($"{rows.Count - paidCount} Ouvert").FontSize(8).FontColor(colorTextMain);
                                });
                                // The right-hand label takes a fixed 150-point slot, and the
                                // counters take the remaining width.
                                statusRow.ConstantItem(150).AlignRight().Text(text =>
                                {
                                    text.Span("LEERE SCAN-ZEILEN AM ENDE").SemiBold().FontSize(7.5f).FontColor(colorTextMuted);
                                });
                            });

                            // Kursliste Tabelle
                            col.Item().Table(t =>
                            {
                                // Three fixed columns of 26, 44 and 95 points, while the two
                                // relative columns split the remaining width 2.8 to 2.4. The
                                // header and every row below add their cells in this same order.
                                t.ColumnsDefinition(cols =>
                                {
                                    cols.ConstantColumn(26);     // NR.
                                    cols.RelativeColumn(2.8f);   // TEILNEHMER & KONTAKT
                                    cols.RelativeColumn(2.4f);   // ZAHLUNGSSTATUS
                                    cols.ConstantColumn(44);     // ANW.
                                    cols.ConstantColumn(95);     // VERMERK
                                });

                                // QuestPDF repeats these header cells at the top of each page the
                                // table continues on.
                                t.Header(th =>
                                {
                                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignCenter().Text("NR.").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text("TEILNEHMER & KONTAKT").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text("ZAHLUNGSSTATUS / BELEG").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignCenter().Text("ANW.").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text("VERMERK").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                });

                                // Gefüllte Zeilen
                                foreach (var p in rows)
                                {
                                    // All rows are printed, in list order. Each
                                    // row must add exactly five cells in column order; one
                                    // missing or extra cell shifts every following cell.
                                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignCenter().Text($"{p.Index}").FontSize(7.2f).FontColor(colorTextMuted);
                                    // The contact line is added only when Contact is not blank, so
                                    // rows without a contact take one line of text.
                                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Column(nameCol =>
                                    {
                                        nameCol.Item().Text(p.Name).SemiBold().FontSize(7.2f);
                                        if (!string.IsNullOrWhiteSpace(p.Contact)) nameCol.Item().Text(p.Contact).FontSize(6.8f).FontColor(colorTextMuted);
                                    });
                                    // The payment text is printed as given. Only IsPaid chooses
                                    // the color: green when paid, amber otherwise. The color
                                    // follows the flag, not the wording.
                                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text(p.PaymentStatus).SemiBold().FontSize(7.2f).FontColor(p.IsPaid ? "#166534" : "#B45309");
                                    // Only an Attendance of "Ja", in any letter case, prints a
                                    // ticked box. Any other value, null included, prints an empty
                                    // box to tick by hand.
                                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignCenter().Text(string.Equals(p.Attendance, "Ja", StringComparison.OrdinalIgnoreCase) ? "☑ Ja" : "☐").FontSize(7.2f);
                                    // A null note becomes an empty string, so the cell is still
                                    // added and the five-cell row stays aligned.
                                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text(p.Notes ?? string.Empty).FontSize(7).FontColor(colorTextMuted);
                                }
                            });

                            // Platz-Feld
                            col.Item().PaddingTop(14).PaddingBottom(8).LineHorizontal(1).LineColor(colorLine);

                        });

                        // Unified Footer
                        BuildProfessionalFooter(page, effectivePraxis, colorLine, colorTextMuted, false, 1f);
                    });
                });

                // The document is written to targetPath in this call; the code above only
                // describes the layout.
                QuestPdfMarkdownHelper.GeneratePdfSafe(document, targetPath);
                // The completion entry logs the output size in bytes, or 0 if no file exists at
                // targetPath after the call.
                PraxismanagerV2.Core.Database.DatabaseService.WriteCrashLog("PDF", $"ERLEDIGT: Kursteilnehmerliste | Datei = {System.IO.Path.GetFileName(targetPath)} | Bytes = {(System.IO.File.Exists(targetPath) ? new System.IO.FileInfo(targetPath).Length : 0)}");
            }
            catch (Exception ex)
            {
                // Logs the exception type, message and stack trace. The plain throw that follows
                // keeps the original stack for the caller.
                PraxismanagerV2.Core.Database.DatabaseService.WriteCrashLog("PDF", $"FEHLER: Kursteilnehmerliste | Datei = {System.IO.Path.GetFileName(targetPath)} | {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Builds a summary of a BusinessAnalyticsReport: three figure cards and, when services
        /// exist, a table of the top services. The settings are used as read, without the copy made
        /// for the course sheet, and nothing in this method assigns to them.
        /// </summary>
        public void GenerateBusinessReportSummaryPdf(BusinessAnalyticsReport report, string targetPath)
        {
            PraxismanagerV2.Core.Database.DatabaseService.WriteCrashLog("PDF", $"START: Premium-BWA | Datei = {System.IO.Path.GetFileName(targetPath)} | Zeitraum = {report?.Period.PeriodLabel ?? "<null>"}");
            try
            {
                var currentSettings = GetPraxisSettings();
                var typo = ResolvePdfTypography(currentSettings, 15.5f, 10.0f, 8.5f, 7.5f);
                var accent = typo.SubColor;
                var colorTextMain = typo.BodyColor;
                var colorTextMuted = "#666666";
                var colorLine = "#EAE6DF";

                // Both conditions are needed: the large-practice flag and a non-empty
                // GridTopDepartments string. This single flag switches both the header title and
                // the grouping text.
                bool hasLowerDepartments = currentSettings.LargePracticeAdvancedFeatures && currentSettings.GridTopDepartments.Any();
                
                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.MarginTop(0.5f, Unit.Centimetre);
                        page.MarginBottom(0.5f, Unit.Centimetre);
                        page.MarginLeft(0.6f, Unit.Centimetre);
                        page.MarginRight(0.6f, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        // Body text is scaled to 84 percent of the resolved body size; for
                        // example, 10 points becomes 8.4. Together with margins of 0.5 to 0.6 cm,
                        // this fits more onto a page than the course sheet does.
                        page.DefaultTextStyle(x => x.FontSize(typo.BodySize * 0.84f).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                        // Unified Header
                        page.Header().Column(header =>
                        {
                            var reportTitle = hasLowerDepartments ? "PREMIUM BUSINESS-BWA SUITE" : "BUSINESS-BWA";
                            var reportSubtitle = report.Period.PeriodLabel;
                            var reportMeta = $"Zeitraum: {report.Period.StartDate:dd.MM.yyyy} - {report.Period.EndDate:dd.MM.yyyy}";
                            if (hasLowerDepartments)
                            {
                                // GridTopDepartments is parsed as a JSON list of strings, and only
                                // its count is printed. A JSON null yields a null list, which
                                // leaves the count blank in the text. Malformed JSON makes
                                // Deserialize throw.
                                reportMeta += " | Gruppierung: 7 Ankermieter + " + System.Text.Json.JsonSerializer.Deserialize<List<string>>(currentSettings.GridTopDepartments)?.Count + " Benutzer";
                            }
                            else if (!string.IsNullOrWhiteSpace(report.Period.ReportScope))
                            {
                                // Without the department grouping, a non-blank ReportScope is
                                // shown instead. Otherwise the meta line holds only the date
                                // range.
                                reportMeta += " | Gruppierung: " + report.Period.ReportScope;
                            }

                            // The header gets 13.5 as its size argument, smaller than the 15.5 the
                            // course sheet passes.
                            BuildCustomHeader(
                                header,
                                currentSettings,
                                reportTitle,
                                reportSubtitle,
                                reportMeta,
                                accent,
                                13.5f
                            );
                        });

                        // Content
                        page.Content().PaddingHorizontal(0.6f, Unit.Centimetre).Column(col =>
                        {
                            // 🔥 Kompakte Kennzahlen-Karten (Kompressions-Kern)
                            col.Item().PaddingTop(8).PaddingBottom(14).Row(row =>
                            {
                                // Karte 1: Umsatz
                                row.RelativeItem().Border(1).BorderColor(colorLine).CornerRadius(4).Padding(8).Column(kcol =>
                                {
                                    kcol.Item().Text("GESAMTUMSATZ BRUTTO").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                    // The first card shows gross revenue large in the accent
                                    // color, with net revenue below it. Both amounts go through
                                    // CurrencyFormatter.
                                    kcol.Item().PaddingTop(2).Text(CurrencyFormatter(report.RevenueBrutto)).SemiBold().FontSize(11.5f).FontColor(accent);
                                    kcol.Item().PaddingTop(1).Text($"Netto: {CurrencyFormatter(report.RevenueNetto)}").FontSize(6.8f).FontColor(colorTextMuted);
                                });

                                // A fixed 8-point gap separates the cards. The three cards are
                                // relative items of equal weight, so they share the remaining
                                // width equally.
                                row.ConstantItem(8);

                                // Karte 2: Technische Einsätze
                                row.RelativeItem().Border(1).BorderColor(colorLine).CornerRadius(4).Padding(8).Column(kcol =>
                                {
                                    kcol.Item().Text("UMGESETZTE EINÄTZE").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                    // BookingsCount is printed as the report holds it, with an x
                                    // suffix. No filtering happens in this method.
                                    kcol.Item().PaddingTop(2).Text($"{report.BookingsCount}x").SemiBold().FontSize(11.5f).FontColor(accent);
                                    kcol.Item().PaddingTop(1).Text("Stornos ausgefiltert").FontSize(6.8f).FontColor(colorTextMuted);
                                });

                                row.ConstantItem(8);

                                // Karte 3: Zahlungsmittel
                                row.RelativeItem().Border(1).BorderColor(colorLine).CornerRadius(4).Padding(8).Column(kcol =>
                                {
                                    kcol.Item().Text("TRANSAKTIONEN").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                                    // The third card pairs the invoice count with the cash part of
                                    // revenue.
                                    kcol.Item().PaddingTop(2).Text($"{report.InvoicesCount}x").SemiBold().FontSize(11.5f).FontColor(accent);
                                    kcol.Item().PaddingTop(1).Text($"Bar: {CurrencyFormatter(report.RevenueCash)}").FontSize(6.8f).FontColor(colorTextMuted);
                                });
                            });

                            // 🔥 Kompakte, mehrspaltige Leistungsanalyse (Kompressions-Kern)
                            if (report.TopServices.Count > 0)
                            {
                                // The whole section, heading included, is skipped when TopServices
                                // is empty.
                                col.Item().PaddingBottom(6).Text("LEISTUNGSANALYSE & DEPARTMENTS").SemiBold().FontSize(8.5f);
                                col.Item().PaddingBottom(14).Table(t =>
                        {
                            // Eight columns. The header and every service row below add eight
                            // cells in this order, so one missing cell would shift every cell
                            // after it.
                            t.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(28);       // #
                                c.RelativeColumn(1.8f);     // ZIFFER / CODE
                                c.RelativeColumn(4.6f);     // LEISTUNG
                                c.ConstantColumn(36);       // MENGE
                                c.RelativeColumn(1.8f);     // Ø PREIS (BETRAG)
                                c.RelativeColumn(1.8f);     // UMSATZ (SUMME)
                                c.RelativeColumn(1.6f);     // ANTEIL %
                                c.ConstantColumn(26);       // ABC
                            });

                            t.Header(th =>
                            {
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text("#").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text("ZIFFER").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text("LEISTUNG / BEHANDLUNG").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text("MENGE").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text("Ø\u00A0PREIS").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text("UMSATZ").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text("ANTEIL").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignCenter().Text("ABC").SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
                    });

                    // At most the first 12 services are printed, in list order. The number shown
                    // comes from each item's Rank, not its position, so the two match only if the
                    // list is sorted by rank.
                    foreach (var t_svc in report.TopServices.Take(12))
                    {
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text($"{t_svc.Rank}.").FontSize(7.2f).FontColor(colorTextMuted);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text(t_svc.Ziffer).SemiBold().FontSize(7.2f);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).Text(t_svc.ServiceName).FontSize(7.2f);
                        // N1 formats with one decimal in the current culture; for example, a
                        // quantity of 3 prints as 3.0x or 3,0x depending on the culture.
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text($"{t_svc.TotalQuantity:N1}x").FontSize(7.2f);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text(CurrencyFormatter(t_svc.AveragePrice)).FontSize(7.2f);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text(CurrencyFormatter(t_svc.TotalRevenue)).SemiBold().FontSize(7.2f);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignRight().Text(PercentFormatter(t_svc.ShareOfRevenuePercent)).FontSize(7f).FontColor(colorTextMuted);
                        // AbcClass is printed as given, bold and centered in its 26-point column.
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2, Unit.Point).AlignCenter().Text(t_svc.AbcClass).Bold().FontSize(7.2f);
                    }
                });
            }
                        });

                        // Unified Footer
                        page.Footer().Element(footer => BuildProfessionalFooter(page, currentSettings, colorLine, colorTextMuted, false));
                            });
                        
            });

                // Writes the finished document to targetPath through the same helper as the course
                // sheet.
                QuestPdfMarkdownHelper.GeneratePdfSafe(document, targetPath);
                // Unlike the course sheet, this entry records only that the call returned, with no
                // file size.
                PraxismanagerV2.Core.Database.DatabaseService.WriteCrashLog("PDF", $"ERLEDIGT: Premium-BWA GeneratePdfSafe aufgerufen | Datei = {System.IO.Path.GetFileName(targetPath)}");
            }
            catch (Exception ex)
            {
                // Same logging and rethrow as in the course sheet, tagged for the summary report.
                PraxismanagerV2.Core.Database.DatabaseService.WriteCrashLog("PDF", $"FEHLER: Premium-BWA | Datei = {System.IO.Path.GetFileName(targetPath)} | {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }
         }
}

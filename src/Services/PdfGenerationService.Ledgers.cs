/*
 * Builds ledger-style PDF reports with QuestPDF: an invoice table filtered by profile,
 * practitioner and service-date range, plus two further documents whose content is produced by
 * ProcedureDocumentationScope and ProcessingRegisterScope. Each generator reads the practice
 * settings, resolves typography from its own default sizes via ResolvePdfTypography, and then
 * renders and writes the PDF inside Task.Run so the caller is not blocked. The static helpers
 * format money, percentages and joined answers with non-breaking spaces for the PDF text.
 * Exceptions thrown while rendering or writing reach the caller when it awaits the returned task.
 */
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Properties;
using PraxismanagerV2.Views.Windows;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService : IPdfGenerationService
{
    /// <summary>
    /// Applies profile overrides to the settings, filters the invoices by profile, then by
    /// practitioner, then by BehandlungsDatum. It renders one landscape table row per remaining
    /// invoice, followed by a totals row, and writes the result to targetPath.
    /// </summary>
    public async Task GenerateRechnungsausgangsbuchPdfAsync(DateTime startDate, DateTime endDate, List<InvoiceEntity> allInvoices, Dictionary<string, string> patientNames, string targetPath, string profileId = "ALL", string profileName = "Alle Geschäftszweige", string practitionerFilter = "ALL", bool isTaxExport = false)
    {
        // Profile overrides below are written into this settings object, so the header and footer
        // built later show the profile's name, address and logo.
        var praxis = GetPraxisSettings();
        string docTitleSub = "Alle Geschäftszweige (Gesamt)";

        // "ALL" keeps the combined subtitle and skips both the profile lookup and the profile
        // filter. "MAIN" uses the passed profileName without looking up an extra profile.
        if (profileId != "ALL")
        {
            docTitleSub = profileName;

            if (profileId != "MAIN")
            {
                // A null ZusatzProfile list or an unknown id leaves profile null, so the subtitle
                // stays profileName and no data is overridden.
                var profile = praxis.ZusatzProfile?.FirstOrDefault(p => p.Id == profileId);
                if (profile != null)
                {
                    docTitleSub = profile.ProfilName;
                    // Text fields are replaced only when the profile value is non-blank. The logo
                    // scale and offset values and the header flag are always copied, even when the
                    // profile holds defaults.
                    if (profile.HasAbweichendeDaten)
                    {
                        if (!string.IsNullOrWhiteSpace(profile.PraxisName)) praxis.PraxisName = profile.PraxisName;
                        if (!string.IsNullOrWhiteSpace(profile.PraxisZusatz)) praxis.PraxisZusatz = profile.PraxisZusatz;
                        if (!string.IsNullOrWhiteSpace(profile.Strasse)) praxis.Strasse = profile.Strasse;
                        if (!string.IsNullOrWhiteSpace(profile.PlzOrt)) praxis.PlzOrt = profile.PlzOrt;
                        if (!string.IsNullOrWhiteSpace(profile.Telefon)) praxis.Telefon = profile.Telefon;
                        if (!string.IsNullOrWhiteSpace(profile.Email)) praxis.Email = profile.Email;
                        if (!string.IsNullOrWhiteSpace(profile.Webseite)) praxis.Webseite = profile.Webseite;
                        if (!string.IsNullOrWhiteSpace(profile.LogoPath)) praxis.LogoPath = profile.LogoPath;
                        praxis.LogoScale = profile.LogoScale;
                        praxis.LogoScaleRezept = profile.LogoScaleRezept;
                        praxis.LogoOffsetX = profile.LogoOffsetX;
                        praxis.LogoOffsetY = profile.LogoOffsetY;
                        praxis.LogoOffsetRezeptX = profile.LogoOffsetRezeptX;
                        praxis.LogoOffsetRezeptY = profile.LogoOffsetRezeptY;
                        praxis.HideTextInHeader = profile.HideTextInHeader;
                    }
                }
            }
        }

        // ---------------------------------------------------------------------
        // Premium anwenden (SSOT aus PraxisSettings.PdfTypography*)
        // ---------------------------------------------------------------------
        const float defaultTitle = 16f;
        const float defaultSub = 11f;
        const float defaultBody = 9f;
        const float defaultFooter = 7.5f;
        // Only the body size and body color of the resolved typography are used for the table; the
        // title size goes to the header.
        PdfTypography typo = ResolvePdfTypography(praxis, defaultTitle, defaultSub, defaultBody, defaultFooter);
        string BodyFont = typo.BodyFont;
        string ColorTextMain = typo.BodyColor;
        // The muted and line colors are fixed and do not follow the typography settings.
        string ColorTextMuted = "#666666";
        string ColorLine = "#EAE6DF";

        // 1. ZWINGENDE FILTERUNG (dynamisch via DocumentProfileType)
        if (profileId != "ALL")
        {
            // Exact id match, so "MAIN" keeps only invoices whose ProfilId is "MAIN".
            allInvoices = allInvoices.Where(i => i.ProfilId == profileId).ToList();
        }

        // NEUER FILTER: Behandler / Arbeitgeber
        if (!string.IsNullOrWhiteSpace(practitionerFilter) &&
            !string.Equals(practitionerFilter, "ALL", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(practitionerFilter, "Alle Behandler", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(practitionerFilter, "Alle Behandler (Gesamtpraxis)", StringComparison.OrdinalIgnoreCase))
        {
            // "UNASSIGNED" and "Ohne Zuordnung" both select invoices without a practitioner
            // (MatchesPractitionerFilter).
            string activePract = (string.Equals(practitionerFilter, "UNASSIGNED", StringComparison.OrdinalIgnoreCase) || string.Equals(practitionerFilter, "Ohne Zuordnung", StringComparison.OrdinalIgnoreCase)) ? "Ohne Zuordnung" : practitionerFilter;
            docTitleSub += $" | Behandler: {activePract}";
            // The raw filter value is passed to MatchesPractitionerFilter; activePract is only
            // used for the subtitle text.
            allInvoices = allInvoices.Where(i => MatchesPractitionerFilter(i, practitionerFilter)).ToList();
        }

        // 2. Abgrenzung nach Erbringungszeitraum (Leistungsdatum), nicht nach Ausstellungsdatum
        var periodInvoices = allInvoices
            .Where(i => i.BehandlungsDatum >= startDate && i.BehandlungsDatum <= endDate)
            .OrderBy(i => i.RechnungsNummer)
            .ToList();

        // Only a range from day 1 of month 1 to day 31 of month 12 in the same year is labelled as
        // a business year with that year number. Time parts are not checked, and any other range
        // prints both dates as dd.MM.yyyy.
        string periodText = startDate.Year == endDate.Year && startDate.Month == 1 && startDate.Day == 1 && endDate.Day == 31 && endDate.Month == 12
            ? $"Geschäftsjahr {startDate.Year}"
            : $"{startDate:dd.MM.yyyy} - {endDate:dd.MM.yyyy}";

        await Task.Run(() => Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4.Landscape());
            page.MarginVertical(0.5f, Unit.Centimetre);
            page.MarginHorizontal(1f, Unit.Centimetre);
            page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(BodyFont).FontColor(ColorTextMain));
            // isTaxExport only changes the title text; the filtering and the columns are the same
            // for both variants.
            page.Header().Column(h => BuildCustomHeader(h, praxis, isTaxExport ? "RECHNUNGSAUSGANGSBUCH (STEUER)" : "RECHNUNGSAUSGANGSBUCH", "Mandant / Profil: " + docTitleSub,
                $"Zeitraum: {periodText} | Erstellt am: {DateTime.Today:dd.MM.yyyy}", GetSafeColor(praxis.PdfColor, "#3A5A40"), typo.TitleSize));
            page.Content().PaddingHorizontal(1f, Unit.Centimetre).PaddingVertical(10).Table(table =>
            {
                // Eight columns must match the eight header labels, the eight cells per row and
                // the eight cells of the totals row. The relative column gives the patient name
                // the remaining width.
                table.ColumnsDefinition(c => { c.ConstantColumn(80); c.ConstantColumn(60); c.ConstantColumn(60); c.RelativeColumn(); c.ConstantColumn(70); c.ConstantColumn(60); c.ConstantColumn(70); c.ConstantColumn(70); });
                table.Header(h =>
                {
                    foreach (var label in new[] { "RECH.-NR.", "DATUM", "LEISTUNG", "PATIENT / EMPFÄNGER", "NETTO", "MWST", "BRUTTO", "STATUS" })
                        h.Cell().BorderBottom(1f).BorderColor(ColorLine).PaddingBottom(4).Text(label).FontSize(6.5f).SemiBold().FontColor(ColorTextMuted);
                });
                foreach (var inv in periodInvoices)
                {
                    // Falls back to GetFallbackPatientDisplayName when patientNames is null, the
                    // PatientId is blank, or the id is not in the dictionary.
                    string name = patientNames != null && !string.IsNullOrWhiteSpace(inv.PatientId) && patientNames.TryGetValue(inv.PatientId, out var n) ? n : inv.GetFallbackPatientDisplayName();
                    // A Zahlart of "Storno" takes precedence over a payment date; otherwise a set
                    // ZahlungsDatum shows as paid with its date, and anything else shows as
                    // "offen".
                    string status = inv.Zahlart == "Storno" ? "Storno" : inv.ZahlungsDatum.HasValue ? $"bezahlt {inv.ZahlungsDatum:dd.MM.yy}" : "offen";
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).Text(inv.RechnungsNummer);
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).Text($"{inv.RechnungsDatum:dd.MM.yy}");
                    // The column labelled LEISTUNG shows the service date that the period filter
                    // uses, not the invoice date.
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).Text($"{inv.BehandlungsDatum:dd.MM.yy}");
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).Text(name);
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).AlignRight().Text(PdfFormatCurrency(inv.SummeNetto));
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).AlignRight().Text(PdfFormatCurrency(inv.SummeMwSt));
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).AlignRight().Text(PdfFormatCurrency(inv.SummeBrutto)).SemiBold();
                    table.Cell().BorderBottom(0.5f).BorderColor(ColorLine).PaddingVertical(3).Text(status).FontColor(ColorTextMuted);
                }
                // The label spans four columns, and with three sums and one empty cell it fills
                // the eighth column. Invoices with Zahlart "Storno" are still included in the
                // count and the sums.
                table.Cell().ColumnSpan(4).PaddingTop(8).Text($"SUMME ({periodInvoices.Count} Rechnungen)").SemiBold();
                table.Cell().PaddingTop(8).AlignRight().Text(PdfFormatCurrency(periodInvoices.Sum(i => i.SummeNetto))).SemiBold();
                table.Cell().PaddingTop(8).AlignRight().Text(PdfFormatCurrency(periodInvoices.Sum(i => i.SummeMwSt))).SemiBold();
                table.Cell().PaddingTop(8).AlignRight().Text(PdfFormatCurrency(periodInvoices.Sum(i => i.SummeBrutto))).SemiBold();
                table.Cell().PaddingTop(8);
            });
            BuildProfessionalFooter(page, praxis, ColorLine, ColorTextMuted, false, 1f);
        })).GeneratePdf(targetPath));
    }

    /// <summary>
    /// Gathers machine, user, OS and assembly-version details and the license tier, then hands them
    /// with the typography and colors to ProcedureDocumentationScope, whose Generate runs on a
    /// worker thread.
    /// </summary>
    public async Task GenerateVerfahrensdokumentationPdfAsync(string targetPath)
    {
        var praxis = GetPraxisSettings();

        string osInfo = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        string archInfo = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        string pcName = Environment.MachineName;
        string userName = Environment.UserName;
        // A missing assembly version is printed as "Unbekannt".
        string appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unbekannt";

        // The comparison is case-insensitive, and ULTRA also counts as premium-or-higher. A null
        // LicenseTier leaves both flags false.
        bool isUltra = string.Equals(praxis.LicenseTier, "ULTRA", StringComparison.OrdinalIgnoreCase);
        bool isPremiumOrHigher = isUltra
            || string.Equals(praxis.LicenseTier, "PREM", StringComparison.OrdinalIgnoreCase)
            || string.Equals(praxis.LicenseTier, "PREMIUM", StringComparison.OrdinalIgnoreCase);

        // ---------------------------------------------------------------------
        // Premium anwenden (SSOT: PraxisSettings.PdfTypography*)
        // ---------------------------------------------------------------------
        const float defaultTitle = 14f;
        const float defaultSub   = 11f;
        const float defaultBody  = 8.5f;
        const float defaultFooter= 7.5f;
        PdfTypography typo = ResolvePdfTypography(praxis, defaultTitle, defaultSub, defaultBody, defaultFooter);

        string colorTextMain  = typo.BodyColor;
        string colorTextMuted = "#666666";
        string colorLine      = "#EAE6DF";

        // The scope object carries every value that Generate needs, so this method and the scope
        // share no other state.
        var documentation = new ProcedureDocumentationScope
        {
            service = this, praxis = praxis, typo = typo, colorTextMain = colorTextMain, colorTextMuted = colorTextMuted, colorLine = colorLine,
            isUltra = isUltra, isPremiumOrHigher = isPremiumOrHigher, userName = userName, osInfo = osInfo, archInfo = archInfo, pcName = pcName,
            appVersion = appVersion, targetPath = targetPath
        };
        await Task.Run(documentation.Generate);
    }

    /// <summary>
    /// Works out which integrations are active for the tier and settings, then passes those flags
    /// with the vvtConfig to ProcessingRegisterScope and runs its Generate on a worker thread.
    /// </summary>
    public async Task GenerateVvtPdfAsync(VvtConfigModel vvtConfig, string targetPath)
    {
        var praxis = GetPraxisSettings();

        // Tier bestimmen, um nur angeschaltete Integrationsmodule auszuweisen
        string tier = (praxis.LicenseTier ?? "BASIC").Trim().ToUpperInvariant();
        bool isUltra     = tier == "ULTRA";
        bool isPremOrUltra = isUltra || tier == "PREM" || tier == "PREMIUM";
        // A cloud database is reported only for Ultra, even if a connection string is set under a
        // lower tier.
        bool isCloudDb   = isUltra && (praxis.UseCloudDatabase || !string.IsNullOrWhiteSpace(praxis.CloudConnectionString));

        // Google (Kalender bzw. OAuth-Token-Datei im ApplicationData-/GoogleAuth-Ordner)
        string googleAppData   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "GoogleAuth");
        bool hasGoogleCalendar = !string.IsNullOrWhiteSpace(praxis.GoogleCalendarUrl);
        // Without a calendar URL, any file anywhere under the GoogleAuth folder counts as a Google
        // connection.
        if (!hasGoogleCalendar && Directory.Exists(googleAppData))
        {
            try { hasGoogleCalendar = Directory.GetFiles(googleAppData, "*", SearchOption.AllDirectories).Length > 0; }
            catch { /* nicht lesbar → wie nicht vorhanden behandeln */ }
        }

        bool hasMicrosoft    = praxis.MicrosoftConnected;
        // Microsoft mail requires both the connection and the mail switch.
        bool hasMicrosoftMail= praxis.MicrosoftConnected && praxis.EnableMicrosoftEmail;
        bool hasZoom         = isUltra && praxis.ZoomConnected;
        bool hasOnlineBooking= isUltra && !string.IsNullOrWhiteSpace(praxis.OnlineBooking?.BookingLinkSlug);
        bool hasSms          = isUltra && praxis.AutoReminderSmsEnabled; // E-Mail-Erinnerungen sind für alle Tarife; SMS nur Ultra

        // ---------------------------------------------------------------------
        // Premium anwenden (SSOT: PraxisSettings.PdfTypography*)
        // ---------------------------------------------------------------------
        const float defaultTitle = 14f;
        const float defaultSub   = 12f;
        const float defaultBody  = 8.5f;
        const float defaultFooter= 7.5f;
        PdfTypography typo = ResolvePdfTypography(praxis, defaultTitle, defaultSub, defaultBody, defaultFooter);

        string colorTextMain  = typo.BodyColor;
        string colorTextMuted = "#666666";
        string colorLine      = "#EAE6DF";

        // The scope receives all the flags, so the register text depends only on the values
        // computed above.
        var register = new ProcessingRegisterScope
        {
            service = this, typo = typo, praxis = praxis, colorLine = colorLine, colorTextMuted = colorTextMuted, colorTextMain = colorTextMain,
            isCloudDb = isCloudDb, isPremOrUltra = isPremOrUltra, vvtConfig = vvtConfig, isUltra = isUltra, hasOnlineBooking = hasOnlineBooking,
            hasSms = hasSms, hasMicrosoft = hasMicrosoft, hasMicrosoftMail = hasMicrosoftMail, hasGoogleCalendar = hasGoogleCalendar, hasZoom = hasZoom,
            targetPath = targetPath
        };
        await Task.Run(register.Generate);
    }

    /// <summary>
    /// Cleans each item with CleanPdfAnswer and drops blank results. It returns null rather than an
    /// empty string when nothing remains, so callers can skip the whole entry.
    /// </summary>
    internal static string PdfJoin(string sep, params string[] items)
    {
        var cleaned = items.Select(CleanPdfAnswer).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return cleaned.Any() ? string.Join(sep, cleaned) : null;
    }

    /// <summary>
    /// N2 uses the current culture, so 1234.5 under de-DE prints "1.234,50" followed by the euro
    /// sign. The non-breaking space keeps the amount and the sign on one line.
    /// </summary>
    internal static string PdfFormatCurrency(decimal v) => $"{v:N2}\u00A0€";

    /// <summary>
    /// Prepends the minus sign to the N2-formatted value.
    /// </summary>
    internal static string PdfFormatNegativeCurrency(decimal v) => $"-{v:N2}\u00A0€";

    /// <summary>
    /// One decimal place, with a non-breaking space before the percent sign.
    /// </summary>
    internal static string PdfFormatPercentage(decimal v) => $"{v:N1}\u00A0%";

    /// <summary>
    /// Null or empty input returns an empty string. Each Replace swaps a normal space for a
    /// non-breaking one around units and abbreviations, so QuestPDF does not wrap a number away
    /// from its unit.
    /// </summary>
    internal static string ApplyNbsps(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return text
            .Replace(" €", "\u00A0€")
            .Replace(" %", "\u00A0%")
            .Replace("Ø ", "Ø\u00A0")
            .Replace(". Tag", ".\u00A0Tag")
            .Replace(" Tage", "\u00A0Tage")
            .Replace(" / Std.", "\u00A0/\u00A0Std.")
            .Replace("ggü. ", "ggü.\u00A0");
    }

    /// <summary>
    /// Holds a font, size and color for each of the title, subtitle, body and footer text;
    /// ResolvePdfTypography returns it from the practice settings and the per-report defaults.
    /// </summary>
    protected readonly record struct PdfTypography(
        string TitleFont, float TitleSize, string TitleColor,
        string SubFont, float SubSize, string SubColor,
        string BodyFont, float BodySize, string BodyColor,
        string FooterFont, float FooterSize, string FooterColor);
}

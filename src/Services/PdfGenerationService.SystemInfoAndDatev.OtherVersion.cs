/*
 * Builds two PDF reports with QuestPDF: a GoBD process documentation listing system and security
 * details, and an invoice overview for a date range, with a tax-advisor variant. Each method first
 * reads practice settings and other inputs on the calling thread. It then composes a single page
 * definition inside Task.Run, using the shared typography, color, header and footer helpers, and
 * passes the finished document with the target path to QuestPdfMarkdownHelper.GeneratePdfSafe.
 * Both reports draw a rotated red "SANDBOX - TEST" background when the database service is in
 * sandbox mode.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        #region Exports

        /// <summary>
        /// Produces the GoBD procedure documentation. Most of the text is fixed; the operating
        /// system, architecture, software name, settings version and premium-dependent backup
        /// wording come from the running machine, the activation service and the settings. Nothing
        /// is returned: the result exists only as the file written at targetPath.
        /// </summary>
        public async Task GenerateSystemInfoReportPdfAsync(string targetPath)
        {
            // Settings are read once here and captured by the layout lambdas below, so colors,
            // fonts and version text come from this single snapshot.
            var praxis = _databaseService.GetSettings();
            string logoPath = _databaseService.GetProfessionalLogoPath();

            var typo = GetTypography(praxis);

            // The configured PDF color is passed through GetSafeColor with "#3A5A40" as the
            // fallback. The result is used for table row borders and as the fallback header color
            // for every section heading.
            string colorLine = GetSafeColor(praxis.PdfColor, "#3A5A40");
            string colorTextMuted = "#666666";
            string colorTextMain = "#333333";

            // hasL and isUltra are combined into isPremiumOrHigher below. If either is true, the
            // backup row in section 4 describes the HiDrive cloud backup instead of the basic
            // backup.
            var (hasL, isUltra) = _activationService.CheckPremiumOrHigherAccess();
            string appVersion = _activationService.GetVersion();
            string osInfo = RuntimeInformation.OSDescription;
            string archInfo = RuntimeInformation.OSArchitecture.ToString();
            string pcName = Environment.MachineName;

            // Premium-Info für das PDF
            bool isPremiumOrHigher = hasL || isUltra;
            string userName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

            // Document composition and file output run on a thread-pool thread, so an awaiting UI
            // caller is not blocked. All inputs have already been collected into locals above.
            await Task.Run(() =>
            {
                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // The watermark is added to the page background, so the section content is
                        // drawn on top of it.
                        if (_databaseService.IsSandboxMode)
                        {
                            page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST").FontSize(100).SemiBold().FontColor(Colors.Red.Lighten4);
                        }

                        // Top margin 0.5 cm, bottom 1.5 cm and 1 cm on each side. The larger
                        // bottom margin leaves room for the professional footer added at the end
                        // of the page definition.
                        page.MarginTop(0.5f, Unit.Centimetre); page.MarginBottom(1.5f, Unit.Centimetre); page.MarginLeft(1.0f, Unit.Centimetre); page.MarginRight(1.0f, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        // Sets the page-wide text style from the typography settings. Cells that
                        // set their own FontSize or SemiBold only override those properties.
                        page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                        page.Header().Column(header =>
                        {
                            // The header uses a fixed title and subtitle with an empty third text
                            // argument. The color is computed again with the same fallback as
                            // colorLine, so it gives the same value.
                            BuildCustomHeader(header, praxis, "VERFAHRENSDOKUMENTATION", "Nach GoBD", "", GetSafeColor(praxis.PdfColor, "#3A5A40"), typo.TitleSize);
                        });

                        // Content is indented a further 1 cm on each side, on top of the page
                        // margins, so the tables end up 2 cm from the paper edge.
                        page.Content()
                            .PaddingHorizontal(1.0f, Unit.Centimetre)
                            .PaddingVertical(10, Unit.Point)
                            .Column(column =>
                        {
                            // ==========================================
                            // 1. Einleitung & Rechtliche Grundlage
                            // ==========================================
                            column.Item().PaddingBottom(10).Text(text =>
                            {
                                text.Span("Gemäß den Grundsätzen zur ordnungsmäßigen Führung und Aufbewahrung von Büchern, Aufzeichnungen und Unterlagen in elektronischer Form sowie zum Datenzugriff (GoBD), ist die Dokumentation der eingesetzten IT-Systeme eine zwingende Voraussetzung.").FontSize(typo.BodySize).FontColor(typo.BodyColor);
                            });

                            column.Item().PaddingBottom(20).Text(text =>
                            {
                                text.Span("Nachfolgend ist die detaillierte IT-Systembeschreibung für das eingesetzte Praxisverwaltungssystem dokumentiert. Diese Unterlage dient als Nachweis für Datensicherheit, unveränderbare Datenhaltung und Zugriffskontrolle.").FontSize(typo.BodySize).FontColor(typo.BodyColor);
                            });

                            // ==========================================
                            // 2. Organisatorische Programmfunktion
                            // ==========================================
                            column.Item().PaddingBottom(10).Text("2. Organisatorische Programmfunktion (Prozessdokumentation)")
                                .FontSize(typo.HeaderSize).FontFamily(GetSafeFont(praxis.PdfHeaderFont)).FontColor(GetSafeColor(praxis.PdfHeaderColor, colorLine)).SemiBold();

                            // QuestPDF fills table cells left to right and wraps after the last
                            // column. With two columns, each label cell must be followed directly
                            // by its content cell; adding a single extra cell would shift every
                            // later label into the content column.
                            column.Item().Table(table =>
                            {
                                // The label column is a fixed 160 points wide, and the content
                                // column takes the remaining width, so long descriptions wrap
                                // inside it.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(160); // Label
                                    columns.RelativeColumn();    // Inhalt
                                });

                                // Datenbankstruktur
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Datenbankstruktur:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Relationale Datenbank (SQLite/PostgreSQL).").FontSize(typo.BodySize);

                                // Erfassung
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Prozesse:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Externe Dokumentenerzeugung - Kodierung - Digitalisierung - Optische Zeichenerkennung (OCR) - Indexierung.").FontSize(typo.BodySize);

                                // Fehlerbehandlung
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Fehlerbehandlung:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Import-Validierung, Datensatzsperre (Locking) bei Editierung.").FontSize(typo.BodySize);
                            });

                            // ==========================================
                            // 3. Technische Programmfunktion
                            // ==========================================
                            column.Item().PaddingBottom(10).PaddingTop(20).Text("3. Technische Systemfunktion (Architektur)")
                                .FontSize(typo.HeaderSize).FontFamily(GetSafeFont(praxis.PdfHeaderFont)).FontColor(GetSafeColor(praxis.PdfHeaderColor, colorLine)).SemiBold();

                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(160);
                                    columns.RelativeColumn();
                                });

                                // Betriebssystem & Architektur
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Betriebssystem:").FontSize(typo.BodySize).SemiBold();
                                // OSDescription and OSArchitecture come from
                                // System.Runtime.InteropServices.RuntimeInformation and describe
                                // the machine that creates the report, not the machine that holds
                                // the database.
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text($"{osInfo} ({archInfo})").FontSize(typo.BodySize);

                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Laufzeitumgebung:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text(".NET 9.0 (LTS), WPF").FontSize(typo.BodySize);

                                // Softwarekomponenten
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Software-Name:").FontSize(typo.BodySize).SemiBold();
                                // Program.Name is printed as stored. Unlike the other values, it
                                // is not read from the settings.
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text(Program.Name).FontSize(typo.BodySize);

                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Software-Version:").FontSize(typo.BodySize).SemiBold();
                                // The version row combines the fixed prefix "ID 1" with
                                // AutomatischeVersion from the settings.
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text($"ID 1, Version {praxis.AutomatischeVersion}").FontSize(typo.BodySize);

                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Datenbank:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("SQLite-Netz.").FontSize(typo.BodySize);

                                // Drucker & Scanner
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Drucker:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Lokal installierter Windows-Druckertreiber.").FontSize(typo.BodySize);

                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Scanner:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("TWAIN-kompatibel.").FontSize(typo.BodySize);
                            });

                            // ==========================================
                            // 4. INTERNE KONTROLLEN & SICHERHEIT
                            // ==========================================
                            column.Item().PaddingBottom(10).PaddingTop(20).Text("4. Interne Kontrollen & Sicherheit")
                                .FontSize(typo.HeaderSize).FontFamily(GetSafeFont(praxis.PdfHeaderFont)).FontColor(GetSafeColor(praxis.PdfHeaderColor, colorLine)).SemiBold();

                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(160);
                                    columns.RelativeColumn();
                                });

                                // Backup & Cloud
                                string backupStatusTitle = isPremiumOrHigher ? "Cloud (HiDrive):" : "Backup:";
                                // The premium flag picks matching title and text for this row, so
                                // a premium or higher license never shows the basic backup
                                // description, and a lower license never shows the HiDrive text.
                                string backupStatusText = isPremiumOrHigher
                                    ? "Automatische verschlüsselte Antivirensicherung. Nachweis: Prüfsummenprotokoll (MD5), generiert bei jedem Sicherungslauf."
                                    : "Automatizierte Backup-Sicherung (Basic).";

                                // This pair follows the same label-then-content order as the other
                                // rows. Title and text change together, so the row stays aligned.
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text(backupStatusTitle).FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text(backupStatusText).FontSize(typo.BodySize);

                                // Berechtigungssystem & Schutz
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Zugriffsschutz:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Berechtigungssystem mit Benutzerrollen (Admin, Arzt, MFA, Aushilfe). Jeder Benutzer kann über Passwörter die Stellen mit direktem Kontobezug sperren. Administrator kann optional ebenfalls diese Funktion. Jeder Benutzer kann beim Verlassen des Programms automatisch sein Konto mit Passwortschutz sperren.").FontSize(typo.BodySize);

                                // Fehlerbehandlung & Fehlerprotokoll
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Fehlerbehandlung:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Die PC-Datenbasis unterliegt einer permanenten Plausibilitäts- und Integritätsprüfung. Die doppelte Zuordnung von Belegen ist durch eine Konfliktvermeidung technisch oder in der Organisation (Hinweispflicht der Medizinischen Fachangestellten) ausgeschlossen. Von unzulässigen Aktionen oder Fehlermeldungen werden detaillierte Protokolle angefertigt, die automatisch die MD5-Prüfung enthalten.").FontSize(typo.BodySize);

                                // Double-Entry & Buchungslogik
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Double-Entry-Logik:").FontSize(typo.BodySize).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text("Stornos werden nicht gelöscht, sondern als Gegenbuchung hinzugefügt. Die Storno-Rechnung ist Bestandteil der Gesamtrechnung und verweist auf die Originalstornierte Rechnung. Hierdurch ist die fortlaufende Rechnungsnummernkreis nicht betroffen.").FontSize(typo.BodySize);
                            });
                        });

                        // The footer is attached after the content on the same page descriptor.
                        // Its last argument is a fixed 1f here, while the invoice report passes
                        // the body font size.
                        BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, 1f);
                    });
                });

                // Writing happens inside the Task.Run lambda. Any exception it throws reaches the
                // caller through the awaited task.
                QuestPdfMarkdownHelper.GeneratePdfSafe(document, targetPath);
            });
        }

        #endregion

        #region Steuerberater-Export (DATEV)

        /// <summary>
        /// Produces an invoice overview for orders whose OrderDate lies between from and to, with
        /// one row per invoice, a status column and a totals row. If isTaxExport is true, the title
        /// changes to the tax-advisor wording and cancellation reasons are filtered through Safe.
        /// dataContext is queried directly, while settings still come from the database service.
        /// </summary>
        public async Task GenerateDatevExportPdfAsync(PraxisxDbContext dataContext, string targetPath, DateTime from, DateTime to, bool isTaxExport = false)
        {
            var praxis = _databaseService.GetSettings();
            var typo = GetTypography(praxis);

            // Orders without an OrderDate are excluded. Both bounds are inclusive and compare full
            // DateTime values, including the time of day. The list is sorted by RechnungsNummer
            // and fully materialized before any layout begins.
            var periodInvoices = dataContext.Orders
                .Where(o => o.OrderDate.HasValue && o.OrderDate >= from && o.OrderDate <= to)
                .OrderBy(o => o.RechnungsNummer)
                .ToList();

            // With no orders in the period, the method returns before any document is created, so
            // no file is written at targetPath and the caller gets no error.
            if (!periodInvoices.Any())
            {
                return;
            }

            // All patients are loaded into a map from Id to "LastName, FirstName". Each row can
            // then be resolved in memory instead of by a query per invoice.
            var patientNames = dataContext.Patients
                .ToDictionary(p => p.Id, p => $"{p.LastName}, {p.FirstName}");

            // Same color fallback as the system report. Here the color is also used for the header
            // rule, the column-header underline and the totals border.
            string colorLine = GetSafeColor(praxis.PdfColor, "#3A5A40");
            string colorTextMuted = "#666666";

            // The invoice list and the patient map are complete in-memory collections at this
            // point. The layout lambdas inside read only those collections, the settings and the
            // sandbox flag.
            await Task.Run(() =>
            {
                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        if (_databaseService.IsSandboxMode)
                        {
                            page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST").FontSize(100).SemiBold().FontColor(Colors.Red.Lighten4);
                        }

                        page.MarginTop(0.5f, Unit.Centimetre);
                        page.MarginBottom(1.5f, Unit.Centimetre);
                        page.MarginLeft(1.0f, Unit.Centimetre);
                        page.MarginRight(1.0f, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                        page.Header().Column(header =>
                        {
                            // Only the title differs between the tax-advisor and DATEV variants.
                            // Columns, totals and status logic are the same, apart from the reason
                            // filtering in Safe.
                            string titleText = isTaxExport
                                ? "RECHNUNGSÜBERSICHT (STEUERBERATER)"
                                : "RECHNUNGSÜBERSICHT (DATEV)";

                            // The subtitle shows the requested period as dd.MM.yyyy dates. For
                            // example, from 1 January 2024 and to 31 March 2024 give "Zeitraum:
                            // 01.01.2024 - 31.03.2024".
                            BuildCustomHeader(header, praxis, titleText, $"Zeitraum: {from:dd.MM.yyyy} - {to:dd.MM.yyyy}", "", colorLine, typo.TitleSize);
                            // Adds a 1-point rule under the header block in the accent color, with
                            // 6 points of space above it.
                            header.Item().BorderBottom(1).BorderColor(colorLine).PaddingTop(6);
                        });

                        // Horizontal padding is only 0.1 cm, so the five columns can use almost
                        // the full width inside the 1 cm page margins.
                        page.Content()
                            .PaddingHorizontal(0.1f, Unit.Centimetre)
                            .PaddingVertical(10, Unit.Point)
                            .Column(col =>
                        {
                            col.Item().Table(table =>
                            {
                                // Five columns: invoice number 85 pt, date 75 pt, patient name
                                // taking the remaining width, amount 60 pt, status 100 pt. Every
                                // data row and the totals row must add exactly five cells in this
                                // order.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(85);
                                    columns.ConstantColumn(75);
                                    columns.RelativeColumn(2.5f);
                                    columns.ConstantColumn(60);
                                    columns.ConstantColumn(100);
                                });

                                // Cells added through table.Header form the table header, which
                                // QuestPDF repeats at the top of each page when the list breaks
                                // across pages.
                                table.Header(header =>
                                {
                                    header.Cell().BorderBottom(1).BorderColor(colorLine).PaddingBottom(4).Text("BELEG-NR.").FontSize(8).FontColor(colorTextMuted).SemiBold();
                                    header.Cell().BorderBottom(1).BorderColor(colorLine).PaddingBottom(4).Text("DATUM").FontSize(8).FontColor(colorTextMuted).SemiBold();
                                    header.Cell().BorderBottom(1).BorderColor(colorLine).PaddingBottom(4).Text("PATIENT").FontSize(8).FontColor(colorTextMuted).SemiBold();
                                    header.Cell().BorderBottom(1).BorderColor(colorLine).PaddingBottom(4).AlignRight().Text("BETRAG").FontSize(8).FontColor(colorTextMuted).SemiBold();
                                    header.Cell().BorderBottom(1).BorderColor(colorLine).PaddingBottom(4).AlignRight().Text("STATUS").FontSize(8).FontColor(colorTextMuted).SemiBold();
                                });

                                // Filters a cancellation reason before it is shown. Null or blank
                                // input gives "". Outside the tax export the text is returned
                                // unchanged. In the tax export only a prefix before "Grund:"
                                // survives, or the whole text if it starts with one of four
                                // booking keywords; everything else is hidden.
                                string Safe(string reason)
                                {
                                    if (string.IsNullOrWhiteSpace(reason)) return "";
                                    if (!isTaxExport) return reason;
                                    // The search ignores case. For "Storno Rechnung 12 grund:
                                    // Doppelt erfasst", idx is 20 and the method returns "Storno
                                    // Rechnung 12".
                                    int idx = reason.IndexOf("Grund:", StringComparison.OrdinalIgnoreCase);
                                    // The check idx > 0 excludes a reason that starts with
                                    // "Grund:". Such a text has nothing before the marker, so it
                                    // falls through to the keyword check, which it cannot pass,
                                    // and ends as "".
                                    if (idx > 0) return reason.Substring(0, idx).Trim();
                                    // A reason with no "Grund:" marker is shown in the tax export
                                    // only if it starts with Storno, Gegenbuchung, Gutschrift or
                                    // GoBD, ignoring case. For example, "Gutschrift an Patient"
                                    // stays, and "Patient verstorben" is dropped.
                                    if (reason.StartsWith("Storno", StringComparison.OrdinalIgnoreCase) || reason.StartsWith("Gegenbuchung", StringComparison.OrdinalIgnoreCase) || reason.StartsWith("Gutschrift", StringComparison.OrdinalIgnoreCase) || reason.StartsWith("GoBD", StringComparison.OrdinalIgnoreCase))
                                        return reason;
                                    // Any other free text is suppressed in the tax export, and the
                                    // status cell then shows only its label line.
                                    return "";
                                }

                                // The row shading flag and the three running totals are local to
                                // the table lambda. They are reset each time the table is composed
                                // and read only by the totals row after the loop.
                                bool isAlternateRow = false;
                                decimal totalNetto = 0;
                                decimal totalMwSt = 0;
                                decimal totalGross = 0;

                                foreach (var i in periodInvoices)
                                {
                                    // If an order's PatientId has no matching patient, for example
                                    // because the patient was deleted, the order's own fallback
                                    // display name is used instead.
                                    string pName = patientNames.ContainsKey(i.PatientId) ? patientNames[i.PatientId] : i.GetFallbackPatientDisplayName();

                                    // The first row is white, and later rows alternate between
                                    // "#FDFDFD" and white. The cast is needed so that both
                                    // branches of the conditional are of type string.
                                    string bgColor = isAlternateRow ? "#FDFDFD" : (string)Colors.White;
                                    isAlternateRow = !isAlternateRow;

                                    table.Cell().Background(bgColor).PaddingVertical(4).PaddingHorizontal(2).Text(i.RechnungsNummer).FontSize(typo.BodySize).FontColor(typo.BodyColor).SemiBold();
                                    table.Cell().Background(bgColor).PaddingVertical(4).PaddingHorizontal(2).Text(i.RechnungsDatum.ToString("dd.MM.yyyy")).FontSize(typo.BodySize).FontColor(colorTextMuted);
                                    table.Cell().Background(bgColor).PaddingVertical(4).PaddingHorizontal(2).Text(pName).FontSize(typo.BodySize).FontColor(typo.BodyColor);

                                    // A dunning fee is added only if the reminder level has
                                    // reached the configured threshold, the fee is not waived, the
                                    // invoice is not canceled and the payment type is not
                                    // "Storno". For example, with MahngebuehrAbStufe 2,
                                    // Mahngebuehr 5 and ReminderLevel 3, m is 5; at level 1 it is
                                    // 0.
                                    decimal m = i.ReminderLevel >= praxis.MahngebuehrAbStufe && !i.IsMahngebuehrErlassen && !i.IsCanceled && i.Zahlart != "Storno" ? praxis.Mahngebuehr : 0;
                                    // The gross amount shown for the row includes the fee. For
                                    // example, SummeBrutto 100 and m 5 give 105.
                                    decimal sumGross = i.SummeBrutto + m;
                                    // The open amount is clamped at zero, so an overpayment counts
                                    // as fully paid. Continuing the example, BetragBezahlt 50
                                    // gives 55 open, and BetragBezahlt 120 gives 0.
                                    decimal offenerBetrag = Math.Max(0, sumGross - i.BetragBezahlt);

                                    // The fee is added to the net total but not to the VAT total.
                                    // As a result, the printed Netto plus MwSt equals the gross
                                    // total only when no fees apply.
                                    totalNetto += i.SummeNetto + m;
                                    totalMwSt += i.SummeMwSt;
                                    // A Storno row adds its own SummeBrutto. Because m is always 0
                                    // for such rows, that equals sumGross, so signed storno
                                    // amounts offset their originals in the total. Canceled
                                    // originals are still counted.
                                    totalGross += i.Zahlart == "Storno" ? i.SummeBrutto : sumGross;

                                    // The amount cell is created first and right-aligned. Its text
                                    // is added in one of the two branches below, so the cell is
                                    // always filled and the row keeps its five cells.
                                    var amountCell = table.Cell().Background(bgColor).PaddingVertical(4).PaddingHorizontal(2).AlignRight();

                                    // A storno document shows its own gross amount in red, without
                                    // any fee.
                                    if (i.Zahlart == "Storno")
                                    {
                                        amountCell.Text($"{i.SummeBrutto:N2} €").FontColor(Colors.Red.Medium).FontSize(typo.BodySize);
                                    }
                                    else
                                    {
                                        amountCell.Text($"{sumGross:N2} €").FontSize(typo.BodySize).FontColor(typo.BodyColor);
                                    }

                                    // The status cell holds a column of one or two lines. The
                                    // checks run in priority order: canceled, storno document,
                                    // fully paid, partially paid, open. A canceled invoice that
                                    // was also paid therefore shows only "STORNIERT".
                                    table.Cell().Background(bgColor).PaddingVertical(4).PaddingHorizontal(2).AlignRight().Column(c =>
                                    {
                                        // Canceled invoices show a red label plus an optional
                                        // italic reason line. The reason goes through Safe, so in
                                        // the tax export it may be shortened or left out.
                                        if (i.IsCanceled)
                                        {
                                            c.Item().Text("STORNIERT").SemiBold().FontSize(8.5f).FontColor(Colors.Red.Medium);
                                            string reason = Safe(i.CancellationReason);
                                            if (!string.IsNullOrWhiteSpace(reason)) c.Item().Text(reason).Italic().FontSize(7).FontColor(colorTextMuted);
                                        }
                                        else if (i.Zahlart == "Storno")
                                        {
                                            c.Item().Text("STORNOBELEG").SemiBold().FontSize(8.5f).FontColor(Colors.Red.Medium);
                                            string reason = Safe(i.CancellationReason);
                                            if (!string.IsNullOrWhiteSpace(reason)) c.Item().Text(reason).Italic().FontSize(7).FontColor(colorTextMuted);
                                        }
                                        else if (offenerBetrag <= 0)
                                        {
                                            // The payment date is added only if one is recorded.
                                            // For example, "Bezahlt am 05.02.2024 (Überweisung)",
                                            // or "Bezahlt (Bar)" without a date.
                                            string s = i.ZahlungsDatum.HasValue ? $" am {i.ZahlungsDatum.Value:dd.MM.yyyy}" : "";
                                            c.Item().Text($"Bezahlt{s} ({i.Zahlart})").SemiBold().FontSize(8.5f).FontColor(Colors.Green.Darken2);
                                        }
                                        else if (i.BetragBezahlt > 0)
                                        {
                                            // This branch is reached only when some money has been
                                            // paid and the open amount is still above zero. For
                                            // example, 105 due and 50 paid gives "Teilbezahlt
                                            // (Offen: 55,00 €)", with the decimal separator taken
                                            // from the current culture through N2.
                                            c.Item().Text($"Teilbezahlt (Offen: {offenerBetrag:N2} €)").SemiBold().FontSize(8.5f).FontColor(Colors.Orange.Darken2);
                                        }
                                        else
                                        {
                                            c.Item().Text($"Offen ({offenerBetrag:N2} €)").SemiBold().FontSize(8.5f).FontColor(Colors.Orange.Darken2);
                                        }
                                    });
                                }

                                // The totals row follows the same five-column order as the data
                                // rows: label, document count, net and VAT totals, gross total,
                                // and an empty status cell.
                                table.Cell().BorderTop(1.5f).BorderColor(colorLine).PaddingTop(6).PaddingHorizontal(2).Text("SUMME").FontSize(typo.BodySize).FontColor(typo.BodyColor).SemiBold();
                                // The count is the number of orders in the period, including
                                // canceled invoices and storno documents.
                                table.Cell().BorderTop(1.5f).BorderColor(colorLine).PaddingTop(6).PaddingHorizontal(2).Text($"{periodInvoices.Count} Belege").FontSize(typo.BodySize).FontColor(colorTextMuted);
                                table.Cell().BorderTop(1.5f).BorderColor(colorLine).PaddingTop(6).PaddingHorizontal(2).Text($"Netto: {totalNetto:N2} €  |  MwSt: {totalMwSt:N2} €").FontSize(typo.BodySize).FontColor(colorTextMuted);

                                var lastCell = table.Cell().BorderTop(1.5f).BorderColor(colorLine).PaddingTop(6).PaddingHorizontal(2).AlignRight();

                                lastCell.Text($"{totalGross:N2} €").SemiBold().FontSize(typo.BodySize).FontColor(typo.BodyColor);

                                // The empty text cell completes the fifth column, so the totals
                                // row border runs across the full width and no cell spills into a
                                // new row.
                                table.Cell().BorderTop(1.5f).BorderColor(colorLine).PaddingTop(6).PaddingHorizontal(2).Text("");
                            });
                        });

                        // Footer für den Datev-Export mit der separaten Schriftgröße
                        BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, typo.BodySize);
                    });
                });

                // As in the system report, the document is written from the worker thread, and any
                // failure surfaces to the awaiting caller.
                QuestPdfMarkdownHelper.GeneratePdfSafe(document, targetPath);
            });
        }

        #endregion
    }
}

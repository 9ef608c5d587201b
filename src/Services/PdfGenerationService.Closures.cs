/*
 * Holds state objects whose instance methods are handed to QuestPDF as layout callbacks in place
 * of lambdas. Each class keeps the values a callback reads in fields and exposes methods matching
 * the QuestPDF descriptor signatures. Those fields must be filled before the method is passed on,
 * because the callbacks read them when they are invoked, not when they are created. Several
 * holders reach shared values through a back reference: YearComparisonBar through its builder,
 * NotePageScope through merge.export, and the prescription and course sheet pieces through a scope
 * object. The file also lays out the course signature table and the one-page procedure
 * documentation.
 */
using System;
using System.Collections.Generic;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

// Closure objects and cached delegates that the split pieces name.
public partial class PdfGenerationService
{
    // Shared lambda holder: one shared Instance and the cached column definitions.
    private sealed class ColumnLayouts
    {
        /// <summary>
        /// One shared instance suffices because the Define methods keep no state. Each forwards to
        /// a member of the outer class, which must be static since this nested class holds no outer
        /// instance.
        /// </summary>
        public static readonly ColumnLayouts Instance = new ColumnLayouts();
        /// <summary>
        /// Static delegate fields shared by every caller; they start as null, so code invoking them
        /// relies on an earlier assignment.
        /// </summary>
        public static Action<TableColumnsDefinitionDescriptor> MemberTableColumns;
        public static Action<TableColumnsDefinitionDescriptor> ThreeColumns;

        internal void DefineMemberTable(TableColumnsDefinitionDescriptor c) => DefineMemberTableColumns(c);
        internal void DefineThreeColumns(TableColumnsDefinitionDescriptor c) => DefineThreeColumnLayout(c);
        internal void DefineFiveColumnDetail(TableColumnsDefinitionDescriptor c) => DefineFiveColumnDetailLayout(c);
        internal void DefineSixColumns(TableColumnsDefinitionDescriptor c) => DefineSixColumnLayout(c);
    }

    // One bar pair of the year comparison chart.
    private sealed class YearComparisonBar
    {
        /// <summary>
        /// Both fields must be set before ComposeBar is used. It reads service, praxis and
        /// roundedMax2 through builder, so every bar pair made from the same builder draws against
        /// the same maximum.
        /// </summary>
        public StatisticsReportBuilder builder;
        public (string, decimal, decimal) period;

        internal void ComposeBar(RowDescriptor row) => builder.service.ComposeYearComparisonBars(row, builder.praxis, period, builder.roundedMax2);
    }

    private sealed partial class StatisticsReportBuilder
    {
        public Action<ColumnDescriptor> yAxisLabels, gridLines, gridBackground, chartForeground;
        public Action<RowDescriptor> bars, barLabels;
        public Action<TableCellDescriptor> journalHeader;
        public Func<StammdatenProfil, bool> isSelectedProfile;

        /// <summary>
        /// Adds three header cells in column order: position, booking note and a right-aligned
        /// amount, each with a 1 point bottom rule.
        /// </summary>
        internal void ComposeJournalHeader(TableCellDescriptor h)
        {
            h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("POSITION").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("BUCHUNGSHINWEIS").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).AlignRight().Text("BETRAG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
        }

        /// <summary>
        /// Monthly income and expense bars use roundedMax1, while the year comparison bars use
        /// roundedMax2.
        /// </summary>
        internal void ComposeMonthlyBar(RowDescriptor bars, (string, decimal, decimal) month) => service.ComposeIncomeExpenseBars(bars, praxis, month, roundedMax1);

        /// <summary>
        /// The column layout is passed as the method group DefineFiveColumnEntryLayout, and the
        /// rows come from periodExpenses.
        /// </summary>
        internal void ComposeExpensesTable(TableDescriptor table) => ComposeExpenseTable(table, DefineFiveColumnEntryLayout, periodExpenses, colorLine, colorTextMuted, colorTextMain);
    }

    // One note page of the record export.
    private sealed class NotePageScope
    {
        public PatientenakteMergeContext merge;
        public (PatientNoteEntity, string, List<string>, List<string>) item;

        /// <summary>
        /// Each call adds one page for the single item, reading the service, practice settings,
        /// line color and header composer from the export scope behind merge.
        /// </summary>
        internal void ComposeNoteDocument(IDocumentContainer container) =>
            container.Page(page => merge.export.service.ComposeNotePage(page, item, merge.export.praxis, merge.export.colorLine, merge.export.ComposeHeader));
    }

    // Outer scope of the A6 prescription closures (RezeptLayout, PracticeAddressBlock).
    private sealed class RezeptPdfScope
    {
        /// <summary>
        /// RezeptLayout and PracticeAddressBlock both hold a reference of this type, so when they
        /// share one instance a value set here is seen by both.
        /// </summary>
        public PdfGenerationService service;
        public PracticeSettingsModel praxis;
        public PatientEntity patient;
        public RezeptData data;
        public string colorLine;
        public string colorTextMuted;
        public Action<LayersDescriptor> headerLayers;
        public Action<ColumnDescriptor> issueDateColumn;
    }

    private sealed partial class RezeptLayout
    {
        public RezeptPdfScope scope;
        public PdfTypography typo;
    }

    private sealed partial class PracticeAddressBlock
    {
        public RezeptPdfScope scope;
        public PdfTypography typo;
    }

    // Scope of the attachment pages of a patient document.
    private sealed class DocumentState
    {
        public PdfGenerationService service;
        public PracticeSettingsModel praxis;
        public string colorLine;
        public string colorTextMuted;
    }

    // Outer scope of the course sheet closures (CourseSheetBuilder).
    private sealed class CourseSheetScope
    {
        public PdfGenerationService service;
        public AppointmentEntity course;
        public List<CourseParticipantPrintRow> rows;
    }

    // A header cell collector passed by reference.
    private struct HeaderCells
    {
        /// <summary>
        /// As a struct it is copied on assignment, so a change only reaches the caller's value when
        /// it is passed by ref.
        /// </summary>
        public TableCellDescriptor header;
    }

    // One participant row of the course sheet.
    private sealed class ParticipantNameCell
    {
        public CourseSheetBuilder sheet;
        public CourseParticipantPrintRow r;

        /// <summary>
        /// Prints the name in 8.5 point main text. A contact line is added only when Contact is not
        /// blank, so such rows have a single line.
        /// </summary>
        internal void ComposeNameColumn(ColumnDescriptor c)
        {
            c.Item().Text(r.Name).FontSize(8.5f).FontColor(sheet.colorTextMain).SemiBold();
            if (!string.IsNullOrWhiteSpace(r.Contact))
                c.Item().Text(r.Contact).FontSize(7.2f).FontColor(sheet.colorTextMuted);
        }
    }

    private sealed partial class CourseSheetBuilder
    {
        public CourseSheetScope scope;
        public PdfTypography typo;
        public PracticeSettingsModel livePraxis;
        public PracticeSettingsModel effectivePraxis;
        public string accent, colorLine, colorTextMain, colorTextMuted;
        public string dateLabel, locationDisplay, capacityText;
        /// <summary>
        /// extraBlankRows is the number of rows without a participant that the signature table
        /// appends after the real rows.
        /// </summary>
        public int paidCount, extraBlankRows;
        public Action<ColumnDescriptor> placeAndDate, paymentSummary, header, signaturePlaceAndDate, signatureCount, signatureSheetBody;
        public Action<RowDescriptor> summaryRow, signatureSummaryRow;
        public Action<TableCellDescriptor> participantTableHeader;
        public Action<TableDescriptor> participantTable, signatureTable;
        public Func<TextStyle, TextStyle> defaultTextStyle;

        // Signature sheet summary box: place and date on the left, participant count on the right.
        internal void ComposeSignaturePlaceAndDate(ColumnDescriptor c)
        {
            c.Item().Text("VERANSTALTUNGSORT & TERMIN").FontSize(7.5f).FontColor(colorTextMuted).SemiBold();
            c.Item().PaddingTop(2f, Unit.Point).Text(locationDisplay).FontSize(8.5f).FontColor(colorTextMain).SemiBold();
            c.Item().PaddingTop(2f, Unit.Point).Text("Termin: " + dateLabel).FontSize(8f).FontColor(colorTextMuted);
        }

        internal void ComposeSignatureCount(ColumnDescriptor c)
        {
            c.Item().AlignRight().Text("TEILNEHMENDE").FontSize(7.5f).FontColor(colorTextMuted).SemiBold();
            // The count uses the sub-heading font, size and color from typo instead of fixed
            // values.
            c.Item().AlignRight().PaddingTop(2f, Unit.Point).Text(capacityText).FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor).SemiBold();
        }

        // Signature table: number, participant, attendance box and a signature field per row.
        internal void ComposeSignatureTable(TableDescriptor table)
        {
            // Number and attendance columns are fixed at 26 and 44 points; participant and
            // signature share the rest 2.8 : 2.4.
            table.ColumnsDefinition(c => { c.ConstantColumn(26f); c.RelativeColumn(2.8f); c.ConstantColumn(44f); c.RelativeColumn(2.4f); });
            table.Header(h =>
            {
                foreach (var label in new[] { "Nr.", "Teilnehmer & Kontakt", "Anw.", "Unterschrift" })
                    h.Cell().Background(accent).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).Text(label).FontSize(8f).FontColor(Colors.White).SemiBold();
            });
            // Rows printed are the participants plus extraBlankRows: 8 participants and 4 extra
            // rows give 12 rows, and the last four have no participant.
            int count = scope.rows.Count + extraBlankRows;
            for (int i = 0; i < count; i++)
            {
                var row = i < scope.rows.Count ? scope.rows[i] : null;
                // Odd indexes get the tinted background, so the second, fourth and every later
                // even-numbered row is shaded.
                string background = i % 2 == 1 ? "#FAFBF9" : "#FFFFFF";
                // Real rows show their own Index. Blank rows fall back to position i + 1, so with
                // 8 participants the first blank row, at i = 8, shows 9.
                table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(9f, Unit.Point).AlignCenter().Text($"{row?.Index ?? i + 1}").FontSize(8f).FontColor(colorTextMuted);
                var nameCell = table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point);
                // A blank row still gets an empty text cell, keeping four cells per row so later
                // rows stay in their columns.
                if (row != null) nameCell.Column(new ParticipantNameCell { sheet = this, r = row }.ComposeNameColumn); else nameCell.Text("");
                table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).AlignCenter().AlignMiddle().Text("☐").FontSize(9f).FontColor(colorTextMuted);
                // The signature column stays empty; its height comes from the padded cells beside
                // it in the same row.
                table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).Text("");
            }
        }
    }

    // The procedure documentation (GoBD) that GenerateVerfahrensdokumentationPdfAsync fills.
    private sealed partial class ProcedureDocumentationScope
    {
        public PdfGenerationService service;
        public PracticeSettingsModel praxis;
        public PdfTypography typo;
        public string colorTextMain, colorTextMuted, colorLine;
        public bool isUltra, isPremiumOrHigher;
        public string userName, osInfo, archInfo, pcName, appVersion;
        public string targetPath;

        /// <summary>
        /// All fields must be set before Generate runs. It builds a one-page document from
        /// ComposePage and hands it with targetPath to QuestPdfMarkdownHelper.GeneratePdfSafe.
        /// </summary>
        internal void Generate() => QuestPdfMarkdownHelper.GeneratePdfSafe(Document.Create(c => c.Page(ComposePage)), targetPath);

        internal void ComposePage(PageDescriptor page)
        {
            page.Size(PageSizes.A4);
            page.MarginVertical(0.5f, Unit.Centimetre);
            page.MarginHorizontal(1f, Unit.Centimetre);
            page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));
            // The header shows today's date as Stand: dd.MM.yyyy and takes the practice PDF color
            // through GetSafeColor with a fallback accent.
            page.Header().Column(h => service.BuildCustomHeader(h, praxis, "VERFAHRENSDOKUMENTATION", "DV-Systeme & GoBD-konforme Aufbewahrung", $"Stand: {DateTime.Today:dd.MM.yyyy}", service.GetSafeColor(praxis.PdfColor, "#3A5A40"), typo.TitleSize));
            page.Content().PaddingHorizontal(1f, Unit.Centimetre).PaddingVertical(10).Column(col =>
            {
                col.Spacing(10);
                col.Item().Text("1. Allgemeine Angaben und Systembasis").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c => { c.RelativeColumn(1); c.RelativeColumn(2.5f); });
                    // Eight label and value pairs, two cells each, fill the two-column table, and
                    // null values print as empty. Null address parts interpolate as empty, leaving
                    // the comma in place. The edition test checks isUltra first, so when both
                    // flags are true the result is Mehrplatz (Ultra).
                    foreach (var (label, value) in new[] { ("Praxis:", praxis.PraxisName), ("Inhaber:", praxis.Inhaber), ("Anschrift:", $"{praxis.Strasse}, {praxis.PlzOrt}"), ("Steuernummer:", praxis.Steuernummer),
                        ("Arbeitsplatz:", $"{pcName} ({archInfo})"), ("Betriebssystem:", osInfo), ("Software-Version:", appVersion), ("Edition:", isUltra ? "Mehrplatz (Ultra)" : isPremiumOrHigher ? "Premium" : "Einzelplatz") })
                    {
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4).Text(label).FontColor(colorTextMuted);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4).Text(value ?? string.Empty).SemiBold().FontColor(colorTextMain);
                    }
                });
                col.Item().Text("2. Zugriffsschutz und Verschlüsselung").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                // Each section body comes from a method passed as the text callback.
                col.Item().Text(ComposeAccessSecurityText);
                col.Item().Text("3. Protokollierung").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().Text(ComposeAuditTrailText);
                col.Item().Text("4. Buchhaltung").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().Text(ComposeAccountingText);
                col.Item().Text("5. Datensicherung und Aufbewahrung").FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().Text(ComposeBackupText);
                // The signature place is the part of PlzOrt after its first space, trimmed: 12345
                // Musterstadt gives Musterstadt. Without a space the whole value is used, and null
                // stays null.
                string ort = praxis.PlzOrt?.Contains(' ') == true ? praxis.PlzOrt[(praxis.PlzOrt.IndexOf(' ') + 1)..].Trim() : praxis.PlzOrt;
                // A new SignatureScope carries the place and this scope to the signature row
                // callback.
                col.Item().PaddingTop(30).Row(new SignatureScope { ort = ort, documentScope = this }.ComposeSignatureRow);
            });
            service.BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, 1f);
        }
    }
}

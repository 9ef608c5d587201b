/*
 * Provides static helpers for the partial PdfGenerationService: small predicates and selectors for
 * filtering, sorting and picking values, plus QuestPDF column layouts for the service's tables. It
 * also contains a nested composer that renders the yearly business analytics (BWA) report as a
 * single-section PDF. Generate hands ComposeDocument to QuestPDF, which calls ComposePage, and
 * ComposePage in turn fills the header, content and footer through the other Compose methods. The
 * composer's public fields are read throughout that chain, so they all have to be assigned before
 * Generate is called.
 */
using System;
using System.IO;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Rejects null, empty and whitespace text and the two literal placeholder labels. The
        /// comparison is ordinal and case-sensitive, so "option 1" in lower case still counts as
        /// user-defined.
        /// </summary>
        private static bool IsUserDefinedOption(string x)
        {
            return !string.IsNullOrWhiteSpace(x) && x != "Option 1" && x != "Option 2";
        }

        private static string SelectOptionValue(FormOptionItem x)
        {
            return x.Value;
        }

        private static bool IsVitalsCategory(FormCategoryModel c)
        {
            return c.Id == "vitals";
        }

        /// <summary>
        /// Widths of constant columns are in points, and the relative columns share whatever width
        /// is left equally. Here 64+34+48+50 = 196 pt is fixed, and each of the six relative
        /// columns gets one sixth of the remainder.
        /// </summary>
        private static void DefineTenColumnLayout(TableColumnsDefinitionDescriptor cd)
        {
            cd.ConstantColumn(64f);
            cd.ConstantColumn(34f);
            cd.RelativeColumn();
            cd.RelativeColumn();
            cd.RelativeColumn();
            cd.RelativeColumn();
            cd.RelativeColumn();
            cd.ConstantColumn(48f);
            cd.RelativeColumn();
            cd.ConstantColumn(50f);
        }

        private static int GetInvoiceCount(BwaMonthRow x)
        {
            return x.InvoiceCount;
        }

        /// <summary>
        /// The four fixed columns take 32+62+45+45 = 184 pt, and the single relative column at
        /// position two absorbs all remaining width.
        /// </summary>
        private static void DefineFiveColumnLayout(TableColumnsDefinitionDescriptor cd)
        {
            cd.ConstantColumn(32f);
            cd.RelativeColumn();
            cd.ConstantColumn(62f);
            cd.ConstantColumn(45f);
            cd.ConstantColumn(45f);
        }

        /// <summary>
        /// The first column stretches and the trailing three stay fixed at 144 pt together, which
        /// suits right-hand figure columns.
        /// </summary>
        private static void DefineFourColumnLayout(TableColumnsDefinitionDescriptor cd)
        {
            cd.RelativeColumn();
            cd.ConstantColumn(34f);
            cd.ConstantColumn(64f);
            cd.ConstantColumn(46f);
        }

        private static void DefineFourColumnAmountLayout(TableColumnsDefinitionDescriptor cd)
        {
            cd.RelativeColumn();
            cd.ConstantColumn(38f);
            cd.ConstantColumn(62f);
            cd.ConstantColumn(66f);
        }

        /// <summary>
        /// Seven fixed columns take 329 pt, so only the third column grows or shrinks with the page
        /// width.
        /// </summary>
        private static void DefineEightColumnLayout(TableColumnsDefinitionDescriptor cd)
        {
            cd.ConstantColumn(26f);
            cd.ConstantColumn(52f);
            cd.RelativeColumn();
            cd.ConstantColumn(45f);
            cd.ConstantColumn(62f);
            cd.ConstantColumn(66f);
            cd.ConstantColumn(46f);
            cd.ConstantColumn(32f);
        }

        private static bool HasText(string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        private static bool IsPaid(CourseParticipantPrintRow r)
        {
            return r.IsPaid;
        }

        /// <summary>
        /// The two relative columns split the width left after 165 pt in the ratio 2.8 to 2.4, so
        /// the first gets about 54 percent of it.
        /// </summary>
        private static void DefineMemberTableColumns(TableColumnsDefinitionDescriptor cols)
        {
            cols.ConstantColumn(26f);
            cols.RelativeColumn(2.8f);
            cols.RelativeColumn(2.4f);
            cols.ConstantColumn(44f);
            cols.ConstantColumn(95f);
        }

        /// <summary>
        /// Only one relative column exists, so its 2.8 weight has no effect and it simply takes all
        /// width beyond the fixed 285 pt.
        /// </summary>
        private static void DefineParticipantTableColumns(TableColumnsDefinitionDescriptor cols)
        {
            cols.ConstantColumn(30f);
            cols.RelativeColumn(2.8f);
            cols.ConstantColumn(60f);
            cols.ConstantColumn(195f);
        }

        /// <summary>
        /// A null appointment yields false. DateTime.Today is local midnight, so a course that
        /// started earlier today still counts as upcoming.
        /// </summary>
        private static bool IsUpcomingPublishedCourse(AppointmentEntity a)
        {
            return a != null && a.IsGroupCourse && a.PublishCourseOnline && !a.IsProposal && a.StartTime >= DateTime.Today;
        }

        /// <summary>
        /// Only '\n' matches, so in CRLF text the '\r' stays part of the preceding segment.
        /// </summary>
        private static bool IsLineBreak(char ch)
        {
            return ch == '\n';
        }

        /// <summary>
        /// Uses the start of the note's period when one is set, and otherwise falls back to the
        /// creation timestamp.
        /// </summary>
        private static DateTime GetNoteDate(PatientNoteEntity d)
        {
            return d.ZeitraumVon ?? d.CreatedAt;
        }

        /// <summary>
        /// The extension check ignores case, so "REPORT.PDF" is treated as a PDF here and in IsPdf.
        /// </summary>
        private static bool IsNotPdf(string p)
        {
            return !p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPdf(string p)
        {
            return p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The two relative columns share the space beyond 80 pt in the ratio 1.2 to 2, giving the
        /// second column 62.5 percent of it.
        /// </summary>
        private static void DefineThreeColumnLayout(TableColumnsDefinitionDescriptor columns)
        {
            columns.RelativeColumn(1.2f);
            columns.RelativeColumn(2f);
            columns.ConstantColumn(80f);
        }

        private static void DefineFiveColumnEntryLayout(TableColumnsDefinitionDescriptor columns)
        {
            columns.ConstantColumn(50f);
            columns.ConstantColumn(80f);
            columns.RelativeColumn();
            columns.ConstantColumn(70f);
            columns.ConstantColumn(60f);
        }

        private static void DefineSixColumnLayout(TableColumnsDefinitionDescriptor columns)
        {
            columns.ConstantColumn(50f);
            columns.RelativeColumn();
            columns.ConstantColumn(80f);
            columns.ConstantColumn(60f);
            columns.ConstantColumn(60f);
            columns.ConstantColumn(60f);
        }

        /// <summary>
        /// Constant columns take 170 pt, and the rest is split 1.2 to 2 between the second and
        /// third columns.
        /// </summary>
        private static void DefineFiveColumnDetailLayout(TableColumnsDefinitionDescriptor columns)
        {
            columns.ConstantColumn(50f);
            columns.RelativeColumn(1.2f);
            columns.RelativeColumn(2f);
            columns.ConstantColumn(60f);
            columns.ConstantColumn(60f);
        }

        /// <summary>
        /// Only the third column is relative. It receives whatever is left after the 325 pt of
        /// fixed columns.
        /// </summary>
        private static void DefineFiveColumnJournalLayout(TableColumnsDefinitionDescriptor columns)
        {
            columns.ConstantColumn(85f);
            columns.ConstantColumn(65f);
            columns.RelativeColumn();
            columns.ConstantColumn(75f);
            columns.ConstantColumn(100f);
        }

        private sealed partial class BusinessAnalyticsPdfComposer
        {
            /// <summary>
            /// These fields are set from outside before Generate runs. They carry the owning
            /// service, typography, colors, practice settings, the report data and the output path.
            /// </summary>
            public PdfGenerationService service;
            public PdfTypography typo;
            public string colorTextMain;
            public string colorLine;
            public PracticeSettingsModel praxis;
            public BusinessAnalyticsReport report;
            public string colorTextMuted;
            public string colorBgSoft;
            public string targetPath;

            public void Generate()
            {
                // Document.Create only stores ComposeDocument as a callback, and the layout
                // methods run when the PDF is actually produced for targetPath.
                QuestPdfMarkdownHelper.GeneratePdfSafe(Document.Create(ComposeDocument), targetPath);
            }

            private void ComposeDocument(IDocumentContainer container)
            {
                container.Page(ComposePage);
            }

            private void ComposePage(PageDescriptor page)
            {
                // When the database service reports sandbox mode, a large red diagonal watermark
                // is drawn in the page background, behind all content.
                if (service._databaseService.IsSandboxMode)
                {
                    page.Background().AlignCenter().AlignMiddle().Rotate(-45f)
                        .Text("SANDBOX - TEST").FontSize(100f).FontColor(Colors.Red.Lighten4).SemiBold();
                }

                page.MarginTop(0.6f, Unit.Centimetre);
                page.MarginBottom(1.3f, Unit.Centimetre);
                page.MarginLeft(1f, Unit.Centimetre);
                page.MarginRight(1f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Sets the body font, size and color for every text element on the page unless
                // that element overrides them.
                page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(colorTextMain));

                page.Header().PaddingBottom(8f).BorderBottom(1f).BorderColor(colorLine).Row(ComposeHeader);
                page.Content().PaddingVertical(8f).Column(ComposeContent);
                // The footer is delegated to the service's shared footer builder, which receives
                // the practice settings and the line and muted colors.
                service.BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, 1f);
            }

            private void ComposeHeader(RowDescriptor row)
            {
                row.RelativeItem().Column(ComposeHeaderTitle);
                row.AutoItem().AlignBottom().Column(ComposeHeaderMeta);
            }

            private void ComposeHeaderTitle(ColumnDescriptor col)
            {
                // A blank practice name falls back to a generic controlling title.
                col.Item().Text(string.IsNullOrWhiteSpace(praxis.PraxisName) ? "Praxis-Controlling" : praxis.PraxisName)
                    .FontSize(typo.SubSize).SemiBold().FontColor(typo.SubColor).FontFamily(typo.SubFont);
                col.Item().Text($"BETRIEBSWIRTSCHAFTLICHE AUSWERTUNG (BWA) {report.Year}")
                    .FontSize(15f).SemiBold().FontFamily(typo.TitleFont).FontColor(typo.TitleColor);
                col.Item().Text("Geschäftszweig: " + report.ProfileName).FontSize(8.5f).FontColor(colorTextMuted);
            }

            private void ComposeHeaderMeta(ColumnDescriptor col)
            {
                // The non-breaking space keeps "Uhr" on the same line as the time.
                col.Item().AlignRight().Text($"Stand: {report.GeneratedAt:dd.MM.yyyy HH:mm}\u00A0Uhr").FontSize(8f).FontColor(colorTextMuted);
                // The tax number line is added only when the practice settings contain one.
                if (!string.IsNullOrWhiteSpace(praxis.Steuernummer))
                {
                    col.Item().AlignRight().Text("St.-Nr.: " + praxis.Steuernummer).FontSize(8f).FontColor(colorTextMuted);
                }
            }

            private void ComposeContent(ColumnDescriptor c)
            {
                // ShowEntire keeps the KPI table in one piece, moving it to the next page instead
                // of splitting it. The summary box and main section below behave the same way.
                c.Item().PaddingBottom(10f).ShowEntire().Table(ComposeKpiTable);

                c.Item().PaddingBottom(10f).ShowEntire()
                    .Background("#F3F6F9").Border(0.75f).BorderColor("#D0DCE5")
                    .PaddingHorizontal(10f).PaddingVertical(7f)
                    .Column(ComposeSummaryBox);

                c.Item().PaddingBottom(12f).ShowEntire().Column(ComposeMainSection);
                // This row has no ShowEntire, so it may be split across pages.
                c.Item().PaddingBottom(12f).Row(ComposeDetailRow);

                // The top services section is omitted entirely when the report lists none.
                if (report.TopServices.Count > 0)
                {
                    c.Item().PaddingTop(4f).ShowEntire().Column(ComposeTopServices);
                }
            }

            private void ComposeKpiTable(TableDescriptor kt)
            {
                // Four equal KPI columns alternate with 6 pt spacer columns, giving seven columns
                // in all.
                kt.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn();
                    cd.ConstantColumn(6f);
                    cd.RelativeColumn();
                    cd.ConstantColumn(6f);
                    cd.RelativeColumn();
                    cd.ConstantColumn(6f);
                    cd.RelativeColumn();
                });

                ComposeKpiBox(kt.Cell(), "GESAMTEINNAHMEN (NETTO)", FormatEuro(report.TotalRevenue), FormatYearOverYearText(report.RevenueYoYText), "#1B5E20");
                // Cells fill columns in call order, so these empty cells occupy the spacer
                // columns. Without them, the next KPI box would land in a 6 pt spacer.
                kt.Cell();
                ComposeKpiBox(kt.Cell(), "BETRIEBSAUSGABEN", FormatExpenseAmount(report.TotalExpenses), "Kostenquote:\u00A0" + FormatPercent(report.ExpenseRatioPercent) + " vom Umsatz", "#B71C1C");
                kt.Cell();
                // A profit of exactly zero is shown in green, like a positive result, and only a
                // negative profit turns red.
                ComposeKpiBox(kt.Cell(), "VORLÄUFIGER GEWINN", FormatEuro(report.TotalProfit), "Umsatzrendite (Marge):\u00A0" + FormatPercent(report.ProfitMarginPercent), report.TotalProfit >= 0m ? "#1B5E20" : "#B71C1C");
                kt.Cell();
                // N0 formats the tax reserve rate with no decimal places.
                ComposeKpiBox(kt.Cell(), $"NACH STEUERRÜCKLAGE ({report.TaxReserveRatePercent:N0}\u00A0%)", FormatEuro(report.NetAvailableProfit), "Empf. Rücklage:\u00A0" + FormatEuro(report.TotalRecommendedTaxReserve), "#0D47A1");
            }

            /// <summary>
            /// The valColor argument applies only to the large value line, while the title and
            /// subtitle always use the muted color.
            /// </summary>
            private void ComposeKpiBox(IContainer box, string title, string value, string sub, string valColor)
            {
                box.Background(colorBgSoft).Border(0.75f).BorderColor(colorLine).Padding(8f).Column(kc =>
                {
                    kc.Item().Text(title).FontSize(7.2f).FontColor(colorTextMuted).SemiBold();
                    kc.Item().PaddingTop(2f).Text(value).FontSize(12f).FontColor(valColor).Bold();
                    kc.Item().PaddingTop(2f).Text(sub).FontSize(7f).FontColor(colorTextMuted);
                });
            }

            private void ComposeSummaryBox(ColumnDescriptor boxCol)
            {
                boxCol.Item().PaddingBottom(5f).Row(ComposeSummaryFigures);
                // A thin top border separates the explanatory note from the figures row above it.
                boxCol.Item().BorderTop(0.5f).BorderColor("#D0DCE5").PaddingTop(5f).Text(ComposeSummaryNote);
            }

            private void ComposeSummaryFigures(RowDescriptor r)
            {
                // Four equal-width figure columns are divided by vertical rules. The last one has
                // no right border and pads only on its left.
                r.RelativeItem().BorderRight(0.75f).BorderColor("#D0DCE5").PaddingRight(8f).Column(ComposeSummaryFirst);
                r.RelativeItem().BorderRight(0.75f).BorderColor("#D0DCE5").PaddingHorizontal(8f).Column(ComposeSummarySecond);
                r.RelativeItem().BorderRight(0.75f).BorderColor("#D0DCE5").PaddingHorizontal(8f).Column(ComposeSummaryThird);
                r.RelativeItem().PaddingLeft(8f).Column(ComposeSummaryFourth);
            }
        }
    }
}

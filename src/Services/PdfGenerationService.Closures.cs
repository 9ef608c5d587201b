using System;
using System.Collections.Generic;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

// Closure objects and cached delegates that the split pieces name.
public partial class PdfGenerationService
{
    // Shared lambda holder: one instance (wrf) and the cached column definitions.
    private sealed class cgx
    {
        public static readonly cgx wrf = new cgx();
        public static Action<TableColumnsDefinitionDescriptor> wso;
        public static Action<TableColumnsDefinitionDescriptor> wus;

        internal void wwl(TableColumnsDefinitionDescriptor c) => DefineMemberTableColumns(c);
        internal void wyp(TableColumnsDefinitionDescriptor c) => DefineThreeColumnLayout(c);
        internal void wys(TableColumnsDefinitionDescriptor c) => DefineFiveColumnDetailLayout(c);
        internal void wyt(TableColumnsDefinitionDescriptor c) => DefineSixColumnLayout(c);
    }

    // One bar pair of the year comparison chart.
    private sealed class cjg
    {
        public StatisticsReportBuilder xvi;
        public (string, decimal, decimal) d;

        internal void xvj(RowDescriptor row) => xvi.service.ComposeYearComparisonBars(row, xvi.praxis, d, xvi.roundedMax2);
    }

    private sealed partial class StatisticsReportBuilder
    {
        public Action<ColumnDescriptor> xsa, xsc, xsd, xsg;
        public Action<RowDescriptor> xse, xsf;
        public Action<TableCellDescriptor> xsk;
        public Func<StammdatenProfil, bool> xsl;

        internal void xuu(TableCellDescriptor h)
        {
            h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("POSITION").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("BUCHUNGSHINWEIS").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).AlignRight().Text("BETRAG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
        }

        internal void ComposeMonthlyBar(RowDescriptor bars, (string, decimal, decimal) month) => service.ComposeIncomeExpenseBars(bars, praxis, month, roundedMax1);

        internal void ComposeExpensesTable(TableDescriptor table) => ComposeExpenseTable(table, DefineFiveColumnEntryLayout, periodExpenses, colorLine, colorTextMuted, colorTextMain);
    }

    // One note page of the record export.
    private sealed class ciy
    {
        public PatientenakteMergeContext xpp;
        public (PatientNoteEntity, string, List<string>, List<string>) item;

        internal void xps(IDocumentContainer container) =>
            container.Page(page => xpp.export.service.ComposeNotePage(page, item, xpp.export.praxis, xpp.export.colorLine, xpp.export.ComposeHeader));
    }

    // Outer scope of the A6 prescription closures (ciq, PracticeAddressBlock).
    private sealed class RezeptPdfScope
    {
        public PdfGenerationService service;
        public PracticeSettingsModel praxis;
        public PatientEntity patient;
        public RezeptData data;
        public string colorLine;
        public string colorTextMuted;
        public Action<LayersDescriptor> xny;
        public Action<ColumnDescriptor> xnz;
    }

    private sealed partial class ciq
    {
        public RezeptPdfScope xoa;
        public PdfTypography typo;
    }

    private sealed partial class PracticeAddressBlock
    {
        public RezeptPdfScope xqn;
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
}

/*
 * Lays out a bar chart for a statistics report with QuestPDF: a y-axis column of value labels sits
 * beside a layered plot area, where horizontal grid lines lie behind a row of bars and a row of
 * period labels. The y-axis and the plot share the same vertical split, a 65pt value area over a
 * 10pt label strip, so labels, grid lines and bars line up. Both the axis labels and the grid
 * lines divide the 65pt by steps2 and walk down from the top step. Each layout callback is created
 * on first use, kept in a field and reused on later calls.
 */
namespace PraxismanagerV2.Services
{
public partial class PdfGenerationService : PraxismanagerV2.Core.Interfaces.IPdfGenerationService
{
    private sealed partial class StatisticsReportBuilder
    {
        internal void BuildYAxis(QuestPDF.Fluent.ColumnDescriptor yAxis)
        {
            // The 65pt label column matches the height of the bar row and the grid background, so
            // each label sits level with its grid line.
            QuestPDF.Fluent.ColumnExtensions.Column(QuestPDF.Fluent.ConstrainedExtensions.Height(yAxis.Item(), 65f, QuestPDF.Infrastructure.Unit.Point), yAxisLabels ?? (yAxisLabels = new System.Action<QuestPDF.Fluent.ColumnDescriptor>(BuildYAxisLabels)));
            // This empty 10pt item mirrors the bar label strip under the plot, keeping the axis
            // column as tall as the chart foreground.
            QuestPDF.Fluent.ConstrainedExtensions.Height(yAxis.Item(), 10f, QuestPDF.Infrastructure.Unit.Point);
        }
        internal void BuildYAxisLabels(QuestPDF.Fluent.ColumnDescriptor yCol)
        {
            // Counts down so the highest value is at the top. Band i is 65/steps2 tall and
            // labelled i*stepSize2; with steps2 4 and stepSize2 500 this gives 16.25pt bands
            // labelled 2000, 1500, 1000 and 500. No label is drawn for zero, and a steps2 of zero
            // or less draws nothing.
            for (int i = steps2; i >= 1; i--)
            {
                // AlignTop puts the text at the upper edge of its band, the same edge where
                // BuildGridLines draws the matching line.
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.AlignmentExtensions.AlignTop(QuestPDF.Fluent.ConstrainedExtensions.Height(yCol.Item(), 65f / (float)steps2, QuestPDF.Infrastructure.Unit.Point)), (string)$"{(decimal)i * stepSize2}"), 5.5f), colorTextMuted);
            }
        }
        internal void BuildChartLayers(QuestPDF.Fluent.LayersDescriptor layers)
        {
            // The grid goes into an ordinary layer drawn behind. The foreground is the primary
            // layer, which sets the size of the whole layered element.
            QuestPDF.Fluent.ColumnExtensions.Column(layers.Layer(), gridBackground ??= new System.Action<QuestPDF.Fluent.ColumnDescriptor>(BuildGridBackground));
            QuestPDF.Fluent.ColumnExtensions.Column(layers.PrimaryLayer(), chartForeground ??= new System.Action<QuestPDF.Fluent.ColumnDescriptor>(BuildChartForeground));
        }
        internal void BuildGridBackground(QuestPDF.Fluent.ColumnDescriptor bg)
        {
            QuestPDF.Fluent.ColumnExtensions.Column(QuestPDF.Fluent.ConstrainedExtensions.Height(bg.Item(), 65f, QuestPDF.Infrastructure.Unit.Point), gridLines ?? (gridLines = new System.Action<QuestPDF.Fluent.ColumnDescriptor>(BuildGridLines)));
        }
        internal void BuildGridLines(QuestPDF.Fluent.ColumnDescriptor bgCol)
        {
            for (int i = steps2; i >= 1; i--)
            {
                // Each band gets a 0.5pt strip in colorLine at its top. Lines therefore fall at
                // every step value, and this loop draws none at the baseline.
                QuestPDF.Fluent.StyledBoxExtensions.Background(QuestPDF.Fluent.ConstrainedExtensions.Height(QuestPDF.Fluent.ElementExtensions.Container(QuestPDF.Fluent.AlignmentExtensions.AlignTop(QuestPDF.Fluent.ConstrainedExtensions.Height(bgCol.Item(), 65f / (float)steps2, QuestPDF.Infrastructure.Unit.Point))), 0.5f, QuestPDF.Infrastructure.Unit.Point), colorLine);
            }
        }
        internal void BuildChartForeground(QuestPDF.Fluent.ColumnDescriptor fg)
        {
            // Bars and their labels stack in the same 65pt and 10pt split used by the y-axis.
            QuestPDF.Fluent.RowExtensions.Row(QuestPDF.Fluent.ConstrainedExtensions.Height(fg.Item(), 65f, QuestPDF.Infrastructure.Unit.Point), bars ??= new System.Action<QuestPDF.Fluent.RowDescriptor>(BuildBars));
            QuestPDF.Fluent.RowExtensions.Row(QuestPDF.Fluent.ConstrainedExtensions.Height(fg.Item(), 10f, QuestPDF.Infrastructure.Unit.Point), barLabels ??= new System.Action<QuestPDF.Fluent.RowDescriptor>(BuildBarLabels));
        }
        internal void BuildBars(QuestPDF.Fluent.RowDescriptor barRow)
        {
            // The bar row and the label row iterate chart2Data in the same order, each item with
            // relative width 1, so the nth label sits under the nth bar.
            foreach (System.ValueTuple<string, decimal, decimal> valueTuple in chart2Data)
            {
                PdfGenerationService.YearComparisonBar bar = new PdfGenerationService.YearComparisonBar();
                bar.builder = this;
                bar.period = valueTuple;
                // Each period gets an equal share of the width with 3pt of padding on each side.
                // Bottom alignment makes bars grow upward from the baseline. A new YearComparisonBar per item
                // keeps each bar bound to its own tuple.
                QuestPDF.Fluent.RowExtensions.Row(QuestPDF.Fluent.AlignmentExtensions.AlignBottom(QuestPDF.Fluent.PaddingExtensions.PaddingHorizontal(barRow.RelativeItem(1f), 3f, QuestPDF.Infrastructure.Unit.Point)), new System.Action<QuestPDF.Fluent.RowDescriptor>(bar.ComposeBar));
            }
        }
        internal void BuildBarLabels(QuestPDF.Fluent.RowDescriptor labelRow)
        {
            foreach (System.ValueTuple<string, decimal, decimal> valueTuple in chart2Data)
            {
                // Item1 is the label text; the two decimal values are not used here.
                QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.PaddingExtensions.PaddingTop(QuestPDF.Fluent.AlignmentExtensions.AlignCenter(labelRow.RelativeItem(1f)), 3f, QuestPDF.Infrastructure.Unit.Point), valueTuple.Item1), 5.5f), colorTextMuted);
            }
        }
        internal void BuildLegend(QuestPDF.Fluent.RowDescriptor r)
        {
            // The first legend swatch takes praxis.PdfColor through GetSafeColor, with "#3A5A40"
            // passed as the fallback.
            QuestPDF.Fluent.StyledBoxExtensions.Background(QuestPDF.Fluent.ConstrainedExtensions.Height(QuestPDF.Fluent.ConstrainedExtensions.Width(r.AutoItem(), 8f, QuestPDF.Infrastructure.Unit.Point), 8f, QuestPDF.Infrastructure.Unit.Point), service.GetSafeColor(praxis.PdfColor, "#3A5A40"));
            QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.PaddingExtensions.PaddingLeft(r.AutoItem(), 4f, QuestPDF.Infrastructure.Unit.Point), "Umsatz Aktuell"), 7f), colorTextMuted);
            // The 15pt left padding separates the second legend entry, whose light grey swatch
            // pairs with the "Umsatz Vorjahr" label.
            QuestPDF.Fluent.StyledBoxExtensions.Background(QuestPDF.Fluent.ConstrainedExtensions.Height(QuestPDF.Fluent.ConstrainedExtensions.Width(QuestPDF.Fluent.PaddingExtensions.PaddingLeft(r.AutoItem(), 15f, QuestPDF.Infrastructure.Unit.Point), 8f, QuestPDF.Infrastructure.Unit.Point), 8f, QuestPDF.Infrastructure.Unit.Point), QuestPDF.Helpers.Colors.Grey.Lighten2);
            QuestPDF.Fluent.TextSpanDescriptorExtensions.FontColor<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextSpanDescriptorExtensions.FontSize<QuestPDF.Fluent.TextBlockDescriptor>(QuestPDF.Fluent.TextExtensions.Text(QuestPDF.Fluent.PaddingExtensions.PaddingLeft(r.AutoItem(), 4f, QuestPDF.Infrastructure.Unit.Point), "Umsatz Vorjahr"), 7f), colorTextMuted);
        }
    }
}
}

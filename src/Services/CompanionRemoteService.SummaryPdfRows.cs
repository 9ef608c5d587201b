/*
 * Builds parts of a QuestPDF summary document from a CompanionSummaryReport: bordered cards for
 * recent nutrition entries, a footer with the creation time and a page counter, and table rows for
 * symptoms and medications. Each helper writes into a descriptor the caller has already created.
 * Colors come in as strings, so the caller sets the palette and the layout around these parts.
 */
using System;
using System.Linq;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;

namespace PraxismanagerV2.Services;

public static partial class CompanionRemoteService
{
    private static void ComposeNutritionEntries(ColumnDescriptor nutCol, CompanionSummaryReport report, string colorLine, string primaryColor, string colorTextMain, string colorTextMuted)
    {
        // Only the first 15 entries are drawn, in the order the report holds them; any further
        // entries are left out.
        foreach (var n in report.RecentNutritionEntries.Take(15))
        {
            nutCol.Item().PaddingBottom(5).Border(0.75f).BorderColor(colorLine).Padding(7).Column(c =>
            {
                c.Item().Row(r =>
                {
                    r.RelativeItem().Text(n.DisplayDate).FontSize(9).Bold().FontColor(primaryColor);
                    // The water amount uses a fixed blue rather than one of the passed-in colors.
                    r.AutoItem().Text(n.WaterDisplay).FontSize(9).Bold().FontColor("#0284C7");
                });

                c.Item().PaddingTop(2).Text(n.MealsSummaryText).FontSize(8.5f).FontColor(colorTextMain);

                // The tolerance line appears only when the note has non-whitespace text; the note
                // is trimmed and placed inside German quotation marks.
                if (!string.IsNullOrWhiteSpace(n.ToleranceNote))
                {
                    c.Item().PaddingTop(2)
                        .Text("🌿 Bekömmlichkeit / Reaktion: „" + n.ToleranceNote.Trim() + "“")
                        .FontSize(8.5f).FontColor(colorTextMuted).Italic();
                }
            });
        }
    }

    private static void ComposeFooter(RowDescriptor row, PracticeSettingsModel praxis, string colorTextMuted)
    {
        // "SolreTo" replaces only a null name; an empty or blank PraxisName is printed as it is.
        var practiceName = praxis.PraxisName ?? "SolreTo";
        // The timestamp is read from the local clock when the footer is composed.
        row.RelativeItem()
            .Text($"{practiceName} · Begleiter-Zusammenfassung erstellt am {DateTime.Now:dd.MM.yyyy HH:mm} Uhr")
            .FontSize(7.5f).FontColor(colorTextMuted);
        row.AutoItem().Text(t => ComposePageNumbers(t, colorTextMuted));
    }

    /// <summary>
    /// Prints "Seite X von Y"; QuestPDF fills in the current and total page numbers during layout.
    /// </summary>
    private static void ComposePageNumbers(TextDescriptor t, string colorTextMuted)
    {
        t.Span("Seite ").FontSize(7.5f).FontColor(colorTextMuted);
        t.CurrentPageNumber().FontSize(7.5f).FontColor(colorTextMuted);
        t.Span(" von ").FontSize(7.5f).FontColor(colorTextMuted);
        t.TotalPages().FontSize(7.5f).FontColor(colorTextMuted);
    }

    /// <summary>
    /// The relative weights add up to 8.4, so the category column gets 2.2/8.4, about 26 percent of
    /// the row width.
    /// </summary>
    private static void ComposeSymptomRow(RowDescriptor r, CompanionSummarySymptomRow s, string primaryColor, string colorTextMuted)
    {
        r.RelativeItem(2.2f).Text(s.CategoryName).FontSize(9).SemiBold();
        r.RelativeItem(1.3f).Text(s.ProgressText).FontSize(9).Bold().FontColor(primaryColor);
        r.RelativeItem(1.6f).Text(s.AverageText).FontSize(8.5f).FontColor(colorTextMuted);
        r.RelativeItem(1.3f).Text(s.TrendBadgeText).FontSize(8.5f).SemiBold();
        r.RelativeItem(2f).Text(s.TrailText).FontSize(8f).FontColor(colorTextMuted);
    }

    private static void ComposeMedicationRow(RowDescriptor r, CompanionSummaryMedRow m, string primaryColor, string colorTextMuted)
    {
        r.RelativeItem(3.4f).Column(mc => ComposeMedicationTitle(mc, m, colorTextMuted));

        // In this mode the row has four equal columns for morning, noon, evening and night;
        // scheduled slots use the primary color and the others are muted. The return keeps the
        // general column from being added as well.
        if (m.HasDaytimeSlots)
        {
            r.RelativeItem().AlignCenter().AlignMiddle().Text(m.MorningSlot.DisplayText).FontSize(8.5f).Bold()
                .FontColor(m.MorningSlot.IsScheduled ? primaryColor : colorTextMuted);
            r.RelativeItem().AlignCenter().AlignMiddle().Text(m.NoonSlot.DisplayText).FontSize(8.5f).Bold()
                .FontColor(m.NoonSlot.IsScheduled ? primaryColor : colorTextMuted);
            r.RelativeItem().AlignCenter().AlignMiddle().Text(m.EveningSlot.DisplayText).FontSize(8.5f).Bold()
                .FontColor(m.EveningSlot.IsScheduled ? primaryColor : colorTextMuted);
            r.RelativeItem().AlignCenter().AlignMiddle().Text(m.NightSlot.DisplayText).FontSize(8.5f).Bold()
                .FontColor(m.NightSlot.IsScheduled ? primaryColor : colorTextMuted);
            return;
        }

        // The weight of 4 matches the four weight-1 slot columns, so both kinds of row line up.
        // The format "0" rounds to a whole number, so 87.5 prints as "88 %".
        r.RelativeItem(4).AlignCenter().AlignMiddle()
            .Text($"Allgemein: {m.GeneralSlot.Percentage:0} %")
            .FontSize(8.5f).Bold().FontColor(primaryColor);
    }

    private static void ComposeMedicationTitle(ColumnDescriptor mc, CompanionSummaryMedRow m, string colorTextMuted)
    {
        mc.Item().Text(m.Title).FontSize(9).SemiBold();
        // The dose line is added only when the dose text is not blank.
        if (!string.IsNullOrWhiteSpace(m.DoseText))
        {
            mc.Item().Text(m.DoseText).FontSize(7.5f).FontColor(colorTextMuted);
        }
    }
}

/*
 * Builds a landscape A4 PDF report of a patient's timeline with QuestPDF and writes it to a file
 * path. Generate lays out three parts: a header with the patient, birth date, creation date and
 * optional filter text; a content column; and a footer with page numbers. The content column holds
 * the year-by-year chart drawn by DrawTimeline, a category legend, onset, phase and cluster
 * summaries, and the event table. The chart is fed from graphicEvents and the table from
 * listEvents, so the two can show different event sets. Category presets and the trailing-tag
 * regex are read from static members of TimelineEventsWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Services;

/// <summary>
/// PDF-Export der Zeitstrahl-Ansicht (Zeitstrahlgrafik + Tabelle mit Alter / Jahr / Kategorie / Ereignis
/// (+ optional Notiz)). Nutzt QuestPDF (community-lizenziert).
/// </summary>
public static class TimelineReportPdf
{
    // Kategorie-Label aus der Presets-Liste (Color -> Tag), Fallback "Lebensstil"
    private static string CategoryLabel(string colorHex) => TimelineEventsWindow.Categories
        .FirstOrDefault(c => c.Color == colorHex).Tag ?? "Lebensstil";

    /// <summary>
    /// Builds the whole document in one fluent expression and renders it at the end, so nothing is
    /// written until every layout lambda has run; includeNotes must be used the same way in the
    /// column definition, the header and each row, or cells shift into the wrong columns.
    /// </summary>
    public static void Generate(
        string targetPath,
        PatientEntity patient,
        IList<TimelineEventModel> listEvents,
        IList<TimelineEventModel> graphicEvents,
        int maxAge,
        string filterSummary,
        TimelineEventModel? onset,
        IList<TimelinePhaseModel> phases,
        IList<(int FromAge, int ToAge)> clusters,
        bool includeNotes)
    {
        // Sets the process-wide QuestPDF license before any document is created.
        QuestPDF.Settings.License = LicenseType.Community;

        // A missing birth date prints as "unbekannt" instead of an empty field.
        string birth = patient.Geburtstag.HasValue
            ? patient.Geburtstag.Value.ToString("dd.MM.yyyy")
            : "unbekannt";

        // GeneratePdf at the end of this chain renders the layout and writes the file at
        // targetPath; any rendering or I/O exception reaches the caller.
        QuestPDF.Fluent.Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Every text below inherits this size and color unless it sets its own.
                page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1F2937"));

                // ===== Header =====
                page.Header().Column(h =>
                {
                    h.Item()
                        .Text("NaturaTrack - Zeitstrahl & Ereignisse")
                        .FontSize(16).SemiBold().FontColor("#3A5A40");
                    h.Item()
                        .Text($"Patient: {patient.DisplayName}   |   Geburtstag: {birth}   |   Erstellt am: {DateTime.Today:dd.MM.yyyy}")
                        .FontSize(9).FontColor("#6B7280");
                    // The filter line appears only when the summary has visible characters.
                    if (!string.IsNullOrWhiteSpace(filterSummary))
                    {
                        h.Item()
                         .PaddingTop(2)
                         .Text($"Filter: {filterSummary}")
                         .FontSize(8)
                         .Italic()
                         .FontColor("#6B7280");
                    }
                    h.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor("#D1D5DB");
                });

                // ===== Content =====
                page.Content().PaddingTop(8).Column(col =>
                {
                    // ---- Zeitstrahlgrafik ----
                    col.Item().Text("Zeitstrahl").FontSize(11).SemiBold();
                    // The chart is drawn from graphicEvents, while the table below uses
                    // listEvents.
                    col.Item().PaddingTop(4).Element(e =>
                        DrawTimeline(e, graphicEvents, maxAge, onset, phases, clusters));

                    // Legende Kategorien
                    col.Item().PaddingTop(6).Row(r =>
                    {
                        // The legend lists every preset category, whether or not an event uses it.
                        foreach (var c in TimelineEventsWindow.Categories)
                        {
                            r.AutoItem().PaddingRight(12).Row(x =>
                            {
                                x.AutoItem().Width(7).Height(7).AlignMiddle().Background(c.Color);
                                x.AutoItem().PaddingLeft(3).Text(c.Tag).FontSize(7.5f);
                            });
                        }
                    });

                    if (onset != null)
                    {
                        // TrailingCategoryTag is removed from the event text, and a null Event is
                        // treated as an empty string.
                        col.Item().PaddingTop(6)
                           .Text($"Beschwerdebeginn: {onset.CalculatedAge} Jahre ({onset.CalculatedYear}) - {TimelineEventsWindow.TrailingCategoryTag.Replace(onset.Event ?? "", "")}")
                           .SemiBold().FontColor("#DC2626");
                    }

                    if (phases.Count > 0)
                    {
                        col.Item().PaddingTop(4).Text(t =>
                        {
                            t.Span("Lebensphasen: ").SemiBold();
                            // Phases are listed in order of their starting age, joined by a
                            // middle-dot separator.
                            t.Span(string.Join("   ·   ",
                                phases.OrderBy(p => p.FromAge).Select(p => $"{p.Name} ({p.FromAge}–{p.ToAge} J.)")));
                        });
                    }

                    if (clusters.Count > 0)
                    {
                        col.Item().PaddingTop(4).Text(t =>
                        {
                            t.Span("Häufungen (≥ 3 Ereignisse in 3 Jahren): ").SemiBold();
                            // A cluster covering one year prints as "12 J.", a range as "10–12
                            // J.".
                            t.Span(string.Join("   ·   ",
                                clusters.Select(c => c.FromAge == c.ToAge ? $"{c.FromAge} J." : $"{c.FromAge}–{c.ToAge} J.")));
                        });
                    }

                    // ---- Tabelle mit Beschriftung ----
                    col.Item().PaddingTop(12).Text($"Ereignisse ({listEvents.Count})").FontSize(11).SemiBold();

                    col.Item().PaddingTop(4).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            // Constant widths are in points; the three fixed columns take 203
                            // points together.
                            c.ConstantColumn(48);     // Alter
                            c.ConstantColumn(40);     // Jahr
                            c.ConstantColumn(115);    // Kategorie
                            // With notes, the event and note columns split the remaining width
                            // 3:2; without notes, the event column takes all of it.
                            c.RelativeColumn(3);      // Ereignis
                            if (includeNotes) c.RelativeColumn(2); // Notiz
                        });

                        // Kopfzeile
                        t.Header(h =>
                        {
                            // Local static helper that gives every header cell the same border and
                            // padding.
                            static QuestPDF.Infrastructure.IContainer HeaderCell(QuestPDF.Infrastructure.IContainer c) =>
                                c.BorderBottom(1).BorderColor("#9CA3AF")
                                 .PaddingVertical(3).PaddingHorizontal(3);

                            // QuestPDF fills cells left to right, so this order must match the
                            // column definitions.
                            h.Cell().Element(HeaderCell).Text("Alter").SemiBold();
                            h.Cell().Element(HeaderCell).Text("Jahr").SemiBold();
                            h.Cell().Element(HeaderCell).Text("Kategorie").SemiBold();
                            h.Cell().Element(HeaderCell).Text("Ereignis").SemiBold();
                            if (includeNotes)
                                h.Cell().Element(HeaderCell).Text("Notiz").SemiBold();
                        });

                        // Datenzeilen
                        foreach (var ev in listEvents)
                        {
                            // Strips the trailing category tag the same way as in the onset line,
                            // so the table shows only the event text.
                            string clean = TimelineEventsWindow.TrailingCategoryTag.Replace(ev.Event ?? "", "");

                            static QuestPDF.Infrastructure.IContainer BodyCell(QuestPDF.Infrastructure.IContainer c) =>
                                c.BorderBottom(0.5f).BorderColor("#E5E7EB")
                                 .PaddingVertical(3).PaddingHorizontal(3);

                            // Each event adds four cells, or five with notes, which keeps one
                            // event per table row.
                            t.Cell().Element(BodyCell).Text($"{ev.CalculatedAge} J.");
                            t.Cell().Element(BodyCell).Text(ev.CalculatedYear.ToString());
                            t.Cell().Element(BodyCell).Row(r =>
                            {
                                // Small swatch in the event's own color, matching the chart pills.
                                r.AutoItem().PaddingTop(2).Width(6).Height(6).Background(ev.CategoryColor);
                                // The label comes from CategoryLabel, which looks up the preset
                                // whose color equals this one.
                                r.RelativeItem().PaddingLeft(4).Text(CategoryLabel(ev.CategoryColor)).FontSize(8);
                            });
                            t.Cell().Element(BodyCell).Text(x =>
                            {
                                // Marked events get a star prefix and the onset event a flag
                                // prefix; both can appear on one row.
                                if (ev.Marked)
                                    x.Span("★ ").SemiBold().FontColor("#CA8A04");
                                if (ev.IsOnset)
                                    x.Span("⚑ Beschwerdebeginn: ").SemiBold().FontColor("#DC2626");
                                x.Span(clean);
                            });
                            if (includeNotes)
                                t.Cell().Element(BodyCell).Text(ev.Comment ?? "").Italic().FontColor("#4B5563");
                        }
                    });
                });

                // ===== Footer =====
                page.Footer()
                    .AlignCenter()
                    .Text(x =>
                    {
                        // CurrentPageNumber and TotalPages are filled in by QuestPDF at render
                        // time, giving "Seite 2 von 5".
                        x.DefaultTextStyle(s => s.FontSize(8).FontColor("#9CA3AF"));
                        x.Span("Seite ");
                        x.CurrentPageNumber();
                        x.Span(" von ");
                        x.TotalPages();
                    });
            });
        }).GeneratePdf(targetPath);
    }

    /// <summary>
    /// Zeichnet den Zeitstrahl für den PDF-Export.
    /// </summary>
    private static void DrawTimeline(
        QuestPDF.Infrastructure.IContainer container,
        IList<TimelineEventModel> events,
        int maxAge,
        TimelineEventModel? onset,
        IList<TimelinePhaseModel> phases,
        IList<(int FromAge, int ToAge)> clusters)
    {
        // Ereignisse je Lebensjahr gruppieren
        var byAge = events.GroupBy(e => e.CalculatedAge)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.CalculatedYear).ToList());

        // The chart is at least four pills tall and at most 160 points: the tallest year with 10
        // events gives 10 * 7 + 6 = 76, 25 events would give 181 and is capped to 160, and no
        // events gives 4 * 7 + 6 = 34.
        int maxStack = Math.Max(4, byAge.Count == 0 ? 4 : byAge.Values.Max(l => l.Count));
        const float pillH = 6f;
        float height = Math.Min(160f, maxStack * (pillH + 1f) + 6f);

        container.Column(c =>
        {
            // Ereignis-Säulen pro Lebensjahr
            c.Item().Height(height).Row(r =>
            {
                // One equal-width column per year from 0 to maxAge, giving maxAge + 1 columns;
                // events whose age falls outside this range are not drawn.
                for (int age = 0; age <= maxAge; age++)
                {
                    // Copies the loop counter so each lambda works with its own year.
                    int a = age;
                    bool inCluster = clusters.Any(x => a >= x.FromAge && a <= x.ToAge);
                    bool onsetA = onset != null && onset.CalculatedAge == a;

                    // Bottom alignment makes the pills stack upward from the baseline.
                    var cell = r.RelativeItem().Height(height).AlignBottom();
                    if (inCluster) cell = cell.Background("#FFEDD5");
                    // The onset year is marked by a red line on the left edge of its column.
                    if (onsetA) cell = cell.BorderLeft(1.5f).BorderColor("#DC2626");

                    cell.Column(col =>
                    {
                        // Years without events stay empty but keep their width, so the columns
                        // still line up with the labels.
                        if (byAge.TryGetValue(a, out var listA))
                        {
                            foreach (var ev in listA)
                            {
                                var pill = col.Item().PaddingHorizontal(0.6f).PaddingBottom(1f)
                                              .Height(pillH);
                                // Marked events keep their category fill and get a yellow outline.
                                if (ev.Marked) pill = pill.Border(0.8f).BorderColor("#FACC15");
                                pill.Background(ev.CategoryColor);
                            }
                        }
                    });
                }
            });

            // Grundlinie
            c.Item().Height(1.5f).Background("#9CA3AF");

            // Alter-Beschriftungsbahn (alle 5 Jahre)
            c.Item().Row(r =>
            {
                for (int age = 0; age <= maxAge; age++)
                {
                    // Labels every fifth year plus the last one; for maxAge 42 the labels are 0,
                    // 5, …, 40 and 42.
                    string label = age % 5 == 0 || age == maxAge ? age.ToString() : "";
                    r.RelativeItem().AlignCenter().Text(label).FontSize(6);
                }
            });

            // Lebensphasen
            foreach (var ph in phases.OrderBy(p => p.FromAge))
            {
                // Each phase gets its own bar using the same per-year columns, so it lines up with
                // the chart above.
                c.Item().PaddingTop(2).Row(r =>
                {
                    for (int age = 0; age <= maxAge; age++)
                    {
                        bool inPhase = age >= ph.FromAge && age <= ph.ToAge;
                        var cell = r.RelativeItem().Height(6);
                        if (inPhase) cell = cell.Background(ph.Color);
                        else { cell = cell.Background(Colors.White); }
                        cell.Text("");
                    }
                });
                // Caption with the phase name and age range, printed below its bar.
                c.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(6.5f).FontColor("#6B7280"));
                    t.Span($"{ph.Name} ({ph.FromAge}–{ph.ToAge} J.)");
                });
            }
        });
    }
}

/*
 * Renders a patient's lab and vital-sign history as a QuestPDF document, using practice settings
 * for branding and a lab sheet for the data. The constructor prepares the visible measurement
 * columns and the parameter rows once, and every compose method reads those lists. Compose sets up
 * one page template that QuestPDF repeats as content flows over pages; its header, content and
 * footer callbacks each draw one band. The content shows either a coloured value table or a grid
 * of chart images per category. Each value cell is coloured by LabRangeEvaluator against the norm
 * range and, when enabled, the optimal range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Labor-/Vitalwerte-Verlaufsbogen im Zertifikatslayout (A4, Querformat bei vielen Messdaten),
    /// mit optionalem ganzheitlichem Optimalbereich pro Messwert.
    /// </summary>
    public class LabReportPdf : IDocument
    {
        /// <summary>
        /// Practice branding and address data; the constructor replaces a null with an empty
        /// settings object so later property reads do not need null checks.
        /// </summary>
        private readonly PracticeSettingsModel _settings;
        private readonly PatientEntity _patient;
        /// <summary>
        /// Raw sheet data; the flags on it (HideOptimalValues, IncludeOptimalRangeInPdf,
        /// IncludeChartsInPdf, IncludeNotesInPdf) are read again during composing, not only in the
        /// constructor.
        /// </summary>
        private readonly PatientLabSheetData _data;
        /// <summary>
        /// Non-hidden measurement columns sorted by date, oldest first; this order sets the
        /// left-to-right order of the value columns in the table.
        /// </summary>
        private readonly List<LabMeasurementColumn> _columns;
        /// <summary>
        /// Named parameter rows, reordered so rows of one category sit next to each other; the
        /// table's category headings rely on that.
        /// </summary>
        private readonly List<LabParameterRow> _rows;

        public LabReportPdf(PracticeSettingsModel settings, PatientEntity patient, PatientLabSheetData data)
        {
            // Only settings and data get empty fallbacks; the patient is stored as passed and its
            // name fields are read in the header and footer.
            _settings = settings ?? new PracticeSettingsModel();
            _patient = patient;
            _data = data ?? new PatientLabSheetData();
            // _columns must be built before _rows, because the row filter below passes the visible
            // columns to LabRangeEvaluator.IsRowEntirelyOptimal.
            _columns = (_data.Columns ?? new List<LabMeasurementColumn>())
                .Where(c => !c.IsHidden)
                .OrderBy(c => c.Date)
                .ToList();
            // Rows with a blank name are dropped. With HideOptimalValues set, rows that the
            // evaluator reports as entirely optimal over the visible columns are dropped too.
            // GroupBy keeps categories in order of first appearance and rows in their original
            // order inside each group, matching trimmed names case-insensitively and using
            // "Allgemein" for blank ones. Example: rows A(Blut), B(Vital), C(blut) become A, C, B,
            // and A and C share one heading.
            _rows = (_data.Rows ?? new List<LabParameterRow>())
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .Where(r => !_data.HideOptimalValues || !LabRangeEvaluator.IsRowEntirelyOptimal(r, _columns))
                .GroupBy(r => string.IsNullOrWhiteSpace(r.Category) ? "Allgemein" : r.Category.Trim(), StringComparer.OrdinalIgnoreCase)
                .SelectMany(g => g)
                .ToList();
        }

        /// <summary>
        /// Default QuestPDF metadata and generation settings; the document sets none of its own.
        /// </summary>
        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
        public DocumentSettings GetSettings() => DocumentSettings.Default;

        /// <summary>
        /// Defines a single page template; QuestPDF repeats its header and footer on every page the
        /// content spills onto.
        /// </summary>
        public void Compose(IDocumentContainer container)
        {
            // Five or more visible measurement columns switch the page to A4 landscape to give the
            // value columns more width; four or fewer stay portrait.
            bool useLandscape = _columns.Count >= 5;

            container.Page(page =>
            {
                page.Size(useLandscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.MarginTop(1f, Unit.Centimetre);
                page.MarginBottom(1f, Unit.Centimetre);
                page.MarginLeft(1.1f, Unit.Centimetre);
                page.MarginRight(1.1f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8f).FontFamily("Segoe UI").FontColor("#1F2937"));

                page.Header().Element(ComposeHeader);
                page.Content().Element(ComposeContent);
                page.Footer().Element(ComposeFooter);
            });
        }

        /// <summary>
        /// Picks the accent colour used for headings, rules and category bars. The order is: an
        /// explicit PdfColor that differs from the default green; otherwise a known UiColorTheme
        /// name other than "Green"; otherwise a ColorCompanyName that differs from the default;
        /// otherwise PdfColor normalized, which yields the default for an empty or invalid value.
        /// Example: PdfColor "#3a5a40" and theme "Ocean" give "#0369A1", because the default check
        /// ignores case.
        /// </summary>
        private string ResolvePrimaryHex()
        {
            if (!string.IsNullOrWhiteSpace(_settings.PdfColor) &&
                !string.Equals(_settings.PdfColor.Trim(), "#3A5A40", StringComparison.OrdinalIgnoreCase))
            {
                // A value such as "3A5A40" without the hash does not equal the default string, so
                // it takes this branch and comes back as "#3A5A40".
                return NormalizeHexColor(_settings.PdfColor, "#3A5A40");
            }

            if (!string.IsNullOrWhiteSpace(_settings.UiColorTheme) &&
                !string.Equals(_settings.UiColorTheme.Trim(), "Green", StringComparison.OrdinalIgnoreCase))
            {
                var theme = _settings.UiColorTheme.Trim();
                // The switch matches theme names case-sensitively, while the "Green" guard above
                // ignores case; an unknown or differently cased name yields null and falls through
                // to the company colour.
                var mapped = theme switch
                {
                    "Mint" => "#0D9488",
                    "Ocean" => "#0369A1",
                    "Terracotta" => "#B45339",
                    "Berry" => "#7A284D",
                    "Pink" => "#AD1457",
                    "Purple" => "#5B21B6",
                    "Gray" => "#374151",
                    "Slate" => "#B4864D",
                    "BlackGold" => "#B8860B",
                    _ => null
                };
                // Mapped theme colours are returned as written and are not passed through
                // NormalizeHexColor.
                if (mapped != null) return mapped;
            }

            if (!string.IsNullOrWhiteSpace(_settings.ColorCompanyName) &&
                !string.Equals(_settings.ColorCompanyName.Trim(), "#3A5A40", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeHexColor(_settings.ColorCompanyName, "#3A5A40");
            }

            return NormalizeHexColor(_settings.PdfColor, "#3A5A40");
        }

        /// <summary>
        /// Draws the header band. The practice block with title, contact line, logo and rule sits
        /// under ShowOnce, so it appears only on the first page. The grey patient band after it is
        /// outside ShowOnce and repeats on every page.
        /// </summary>
        private void ComposeHeader(IContainer container)
        {
            string primaryHex = ResolvePrimaryHex();

            container.Column(col =>
            {
                col.Item().ShowOnce().Column(headerStack =>
                {
                    headerStack.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Row(titleRow =>
                            {
                                // Falls back to the generic title "Naturheilpraxis" when no
                                // practice name is set; the footer uses the same fallback.
                                titleRow.AutoItem().Text(string.IsNullOrWhiteSpace(_settings.PraxisName) ? "Naturheilpraxis" : _settings.PraxisName)
                                    .FontSize(12.5f).Bold().FontColor(primaryHex);
                                if (!string.IsNullOrWhiteSpace(_settings.Inhaber))
                                {
                                    titleRow.AutoItem().PaddingLeft(6).AlignBottom().PaddingBottom(1)
                                        .Text("· " + _settings.Inhaber)
                                        .FontSize(8.5f).FontColor("#4B5563");
                                }
                            });

                            // Contact parts are collected only when non-blank and joined with
                            // middle dots, so missing parts leave no stray separators; with none
                            // set, the line is left out.
                            var contactBits = new List<string>();
                            if (!string.IsNullOrWhiteSpace(_settings.Strasse)) contactBits.Add(_settings.Strasse.Trim());
                            if (!string.IsNullOrWhiteSpace(_settings.PlzOrt)) contactBits.Add(_settings.PlzOrt.Trim());
                            if (!string.IsNullOrWhiteSpace(_settings.Telefon)) contactBits.Add("Tel.: " + _settings.Telefon.Trim());
                            if (!string.IsNullOrWhiteSpace(_settings.Email)) contactBits.Add(_settings.Email.Trim());

                            if (contactBits.Count > 0)
                            {
                                left.Item().Text(string.Join(" · ", contactBits)).FontSize(7.5f).FontColor("#6B7280");
                            }
                        });

                        // The logo is optional; a missing path or file simply leaves the row with
                        // the text column alone.
                        if (!string.IsNullOrWhiteSpace(_settings.LogoPath) && File.Exists(_settings.LogoPath))
                        {
                            try
                            {
                                byte[] imgBytes;
                                // FileShare.ReadWrite lets the logo be read while another process
                                // holds it open for writing; the bytes are copied into memory
                                // before the stream closes.
                                using (var fs = new FileStream(_settings.LogoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    using var ms = new MemoryStream();
                                    fs.CopyTo(ms);
                                    imgBytes = ms.ToArray();
                                }

                                // An empty file adds no image item, so the text column keeps the
                                // full row width.
                                if (imgBytes.Length > 0)
                                {
                                    var image = Image.FromBinaryData(imgBytes);
                                    // The logo gets a fixed 95-point-wide slot and at most 36
                                    // points of height, and FitArea scales it to fit inside that
                                    // box.
                                    row.ConstantItem(95).AlignRight().AlignMiddle().MaxHeight(36).Image(image).FitArea();
                                }
                            }
                            catch { }
                        }
                    });

                    headerStack.Item().PaddingTop(4).LineHorizontal(1f).LineColor(primaryHex);
                });

                col.Item().PaddingTop(4).PaddingBottom(4).Background("#F8FAFC").Border(0.75f).BorderColor("#E2E8F0").PaddingVertical(5).PaddingHorizontal(8)
                    .Row(row =>
                    {
                        row.RelativeItem().Row(leftRow =>
                        {
                            leftRow.AutoItem().Text("Labor- & Vitalwerte · Verlaufsbogen").FontSize(10).Bold().FontColor("#111827");
                            // Trim removes the trailing spaces left by empty name parts; with both
                            // names empty the text becomes "Patient/in:".
                            leftRow.AutoItem().PaddingLeft(10).AlignMiddle().Text(("Patient/in: " + _patient.Vorname + " " + _patient.Nachname).Trim())
                                .FontSize(9).SemiBold().FontColor("#374151");
                        });

                        row.AutoItem().AlignRight().AlignMiddle().Row(rightRow =>
                        {
                            var meta = new List<string>();
                            if (_patient.Geburtstag.HasValue) meta.Add($"Geb.: {_patient.Geburtstag.Value:dd.MM.yyyy}");
                            // The customer number is shown only when positive, so 0 (or a negative
                            // value) is left out.
                            if (_patient.Kundennummer > 0) meta.Add($"Nr.: {_patient.Kundennummer}");
                            // The "Stand" date is the local date at render time, not a date taken
                            // from the lab data.
                            meta.Add($"Stand: {DateTime.Now:dd.MM.yyyy}");
                            rightRow.AutoItem().Text(string.Join("  ·  ", meta)).FontSize(7.5f).FontColor("#4B5563");
                        });
                    });
            });
        }

        /// <summary>
        /// Draws the body: a legend, then one of three blocks (an empty-state message, the chart
        /// grid, or the value table), then optional therapist notes and a fixed disclaimer.
        /// </summary>
        private void ComposeContent(IContainer container)
        {
            string primaryHex = ResolvePrimaryHex();

            container.PaddingTop(2).Column(col =>
            {
                    col.Item().PaddingBottom(4).Row(legend =>
                    {
                        // The legend lists only the colours that can appear under the current
                        // flags; the red out-of-range entry is always shown.
                        if (!_data.HideOptimalValues)
                        {
                            legend.AutoItem().PaddingRight(10).Row(r =>
                            {
                                r.AutoItem().AlignMiddle().Width(8).Height(8).Background("#DCFCE7").Border(0.75f).BorderColor("#22C55E");
                                r.AutoItem().PaddingLeft(3).Text("✓ Optimalbereich").FontSize(7.2f).SemiBold().FontColor("#15803D");
                            });
                        }
                        if (_data.IncludeOptimalRangeInPdf)
                        {
                            legend.AutoItem().PaddingRight(10).Row(r =>
                            {
                                r.AutoItem().AlignMiddle().Width(8).Height(8).Background("#FEF3C7").Border(0.75f).BorderColor("#F59E0B");
                                r.AutoItem().PaddingLeft(3).Text("↓/↑ In Labor-Norm, außerhalb Optimalbereich (Graubereich)").FontSize(7.2f).SemiBold().FontColor("#B45309");
                            });
                        }
                        legend.AutoItem().Row(r =>
                        {
                            r.AutoItem().AlignMiddle().Width(8).Height(8).Background("#FEE2E2").Border(0.75f).BorderColor("#EF4444");
                            r.AutoItem().PaddingLeft(3).Text("↓/↑ Außerhalb Labor-Normbereich").FontSize(7.2f).SemiBold().FontColor("#DC2626");
                        });
                    });

                    // The rows list can be empty either because nothing was entered or because the
                    // hide-optimal filter removed every named row.
                    if (_rows.Count == 0)
                    {
                        // In the constructor, a named row can only be dropped by the hide-optimal
                        // filter. So with that flag on, any named row in the raw data means all of
                        // them were optimal, and the positive message is shown instead of "none
                        // entered".
                        bool allFilledParametersOptimal = _data.HideOptimalValues
                            && _data.Rows != null
                            && _data.Rows.Any(r => !string.IsNullOrWhiteSpace(r.Name));

                        string emptyMessage = allFilledParametersOptimal
                            ? "Alle gemessenen Laborparameter liegen im grünen Optimalbereich."
                            : "Keine Laborparameter eingetragen.";

                        col.Item().PaddingVertical(12).Text(emptyMessage)
                            .Italic().FontColor("#6B7280");
                    }
                    else if (_data.IncludeChartsInPdf && _data.ChartPngBytesByRowId != null && _data.ChartPngBytesByRowId.Count > 0)
                    {
                        // Ersatz für die Tabelle: pro Kategorie eine Reihe von Diagrammen (max. 2 pro Zeile).
                        ComposeChartsSection(col, primaryHex);
                    }
                    else
                    {
                    // Column layout: parameter name (relative), unit (44 pt), lab norm (62 pt), an
                    // optional optimal-range column (62 pt), then one relative column per
                    // measurement, or a single placeholder column when there are none. Header
                    // cells and each data row must emit cells in exactly this count and order, or
                    // the table grid shifts.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2.3f);
                            columns.ConstantColumn(44);
                            columns.ConstantColumn(62);
                            if (_data.IncludeOptimalRangeInPdf)
                                columns.ConstantColumn(62);

                            // Without visible measurement columns, a single "Messwert" placeholder
                            // column keeps the table shape; each row fills it with a dash.
                            if (_columns.Count == 0)
                            {
                                columns.RelativeColumn(1.1f);
                            }
                            else
                            {
                                foreach (var _ in _columns)
                                    columns.RelativeColumn(1.05f);
                            }
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(c => HeaderCell(c, "#F1F5F9")).PaddingLeft(2).Text("Parameter").FontSize(7.8f).SemiBold().FontColor("#334155");
                            header.Cell().Element(c => HeaderCell(c, "#F1F5F9")).AlignCenter().Text("Einheit").FontSize(7.8f).SemiBold().FontColor("#334155");
                            header.Cell().Element(c => HeaderCell(c, "#F1F5F9")).AlignCenter().Text("Labor-Norm").FontSize(7.8f).SemiBold().FontColor("#334155");
                            if (_data.IncludeOptimalRangeInPdf)
                                header.Cell().Element(c => HeaderCell(c, "#F1F5F9")).AlignCenter().Text("Optimal").FontSize(7.8f).SemiBold().FontColor("#334155");

                            if (_columns.Count == 0)
                            {
                                header.Cell().Element(c => HeaderCell(c, "#F1F5F9")).AlignCenter().Text("Messwert").FontSize(7.8f).SemiBold().FontColor("#334155");
                            }
                            else
                            {
                                foreach (var mCol in _columns)
                                {
                                    header.Cell().Element(c => HeaderCell(c, "#F1F5F9")).AlignCenter().Column(hc =>
                                    {
                                        hc.Item().AlignCenter().Text(mCol.DisplayDate).FontSize(7.8f).Bold().FontColor("#334155");
                                        if (!string.IsNullOrWhiteSpace(mCol.Label))
                                            hc.Item().AlignCenter().Text(mCol.Label).FontSize(6.5f).FontColor("#64748B");
                                    });
                                }
                            }
                        });

                        // Matches the number of defined columns so a category heading spans the
                        // full width. Example: optimal column on and 3 measurements give 3 + 1 + 3
                        // = 7; optimal off and no measurements give 3 + 0 + 1 = 4.
                        int totalHeaderCols = 3 + (_data.IncludeOptimalRangeInPdf ? 1 : 0) + Math.Max(1, _columns.Count);
                        // The category heading is written when the category changes from the
                        // previous row. This emits each heading once only because the constructor
                        // made same-category rows contiguous, and the comparison ignores case just
                        // like that grouping.
                        string lastCategory = string.Empty;
                        int rowIndex = 0;

                        foreach (var r in _rows)
                        {
                            // Same key as the constructor's grouping; the heading shows the casing
                            // of the first row of each group.
                            string category = string.IsNullOrWhiteSpace(r.Category) ? "Allgemein" : r.Category.Trim();
                            if (!string.Equals(category, lastCategory, StringComparison.OrdinalIgnoreCase))
                            {
                                lastCategory = category;
                                // The first heading gets less top padding because it sits directly
                                // under the table header.
                                table.Cell().ColumnSpan((uint)totalHeaderCols)
                                    .PaddingTop(rowIndex == 0 ? 1f : 3f)
                                    .Background("#F1F5F9")
                                    .BorderLeft(2f).BorderColor(primaryHex)
                                    .BorderBottom(0.5f).BorderColor("#CBD5E1")
                                    .PaddingVertical(2.2f).PaddingHorizontal(5)
                                    .Text(category)
                                    .FontSize(7.8f).Bold().FontColor("#1E293B");
                            }

                            // rowIndex counts only parameter rows, not category headings, so the
                            // white/grey zebra striping continues unbroken across categories.
                            string bg = rowIndex % 2 == 0 ? "#FFFFFF" : "#F9FAFB";
                            rowIndex++;

                            table.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E5E7EB")
                                .PaddingVertical(2.2f).PaddingHorizontal(4)
                                .AlignMiddle()
                                .Text(r.Name).FontSize(7.8f).SemiBold().FontColor("#111827");

                            table.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E5E7EB")
                                .PaddingVertical(2.2f).PaddingHorizontal(3)
                                .AlignMiddle().AlignCenter()
                                .Text(string.IsNullOrWhiteSpace(r.Unit) ? "—" : r.Unit)
                                .FontSize(7.3f).FontColor("#6B7280");

                            // The norm and optimal cells print the row's display strings
                            // unchanged; the evaluated bounds below come from the separate min/max
                            // fields.
                            table.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E5E7EB")
                                .PaddingVertical(2.2f).PaddingHorizontal(3)
                                .AlignMiddle().AlignCenter()
                                .Text(r.NormRangeDisplay).FontSize(7.3f).FontColor("#4B5563");

                            if (_data.IncludeOptimalRangeInPdf)
                            {
                                table.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E5E7EB")
                                    .PaddingVertical(2.2f).PaddingHorizontal(3)
                                    .AlignMiddle().AlignCenter()
                                    .Text(r.OptRangeDisplay)
                                    .FontSize(7.3f).SemiBold().FontColor("#15803D");
                            }

                            if (_columns.Count == 0)
                            {
                                table.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E5E7EB")
                                    .PaddingVertical(2.2f).PaddingHorizontal(3)
                                    .AlignMiddle().AlignCenter()
                                    .Text("—").FontSize(7.3f).FontColor("#9CA3AF");
                            }
                            else
                            {
                                // Emits exactly one cell per visible column, in the sorted column
                                // order, so every value lines up under its date header.
                                foreach (var mCol in _columns)
                                {
                                    // Values are looked up by column Id; a null Values map, an
                                    // empty column Id or a missing entry all produce a grey dash
                                    // cell.
                                    string? value = null;
                                    if (r.Values != null && !string.IsNullOrEmpty(mCol.Id))
                                        r.Values.TryGetValue(mCol.Id, out value);

                                    if (string.IsNullOrWhiteSpace(value))
                                    {
                                        table.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E5E7EB")
                                            .PaddingVertical(2.2f).PaddingHorizontal(3)
                                            .AlignMiddle().AlignCenter()
                                            .Text("—").FontSize(7.3f).FontColor("#9CA3AF");
                                        continue;
                                    }

                                    // When the optimal column is not printed, null optimal bounds
                                    // are passed so the optimal range does not enter the
                                    // evaluation, and the cell colours match the legend shown.
                                    string optMin = _data.IncludeOptimalRangeInPdf ? r.OptMin : null;
                                    string optMax = _data.IncludeOptimalRangeInPdf ? r.OptMax : null;

                                    var eval = LabRangeEvaluator.Evaluate(
                                        value,
                                        r.NormMin, r.NormMax,
                                        optMin, optMax,
                                        r.Unit);

                                    // Statuses other than the three listed keep the row's zebra
                                    // background and the default dark text, so such values look
                                    // like plain entries.
                                    string cellBg = eval.Status switch
                                    {
                                        LabValueStatus.Optimal => "#DCFCE7",
                                        LabValueStatus.Suboptimal => "#FEF3C7",
                                        LabValueStatus.OutOfRange => "#FEE2E2",
                                        _ => bg
                                    };
                                    string textColor = eval.Status switch
                                    {
                                        LabValueStatus.Optimal => "#15803D",
                                        LabValueStatus.Suboptimal => "#B45309",
                                        LabValueStatus.OutOfRange => "#DC2626",
                                        _ => "#111827"
                                    };
                                    // The evaluator's indicator (the legend shows arrows for
                                    // below/above) is appended after a space; without one, only
                                    // the trimmed value is printed.
                                    string cellText = string.IsNullOrWhiteSpace(eval.Indicator)
                                        ? value.Trim()
                                        : value.Trim() + " " + eval.Indicator;

                                    table.Cell().Background(cellBg)
                                        .BorderBottom(0.4f).BorderColor("#E5E7EB")
                                        .BorderLeft(0.4f).BorderRight(0.4f).BorderColor("#E5E7EB")
                                        .PaddingVertical(2.2f).PaddingHorizontal(3)
                                        .AlignMiddle().AlignCenter()
                                        .Text(cellText)
                                        .FontSize(7.8f).Bold().FontColor(textColor);
                                }
                            }
                        }
                    });
                    }

                    // Notes need both the include flag and non-blank text; the heading uses the
                    // practice accent colour.
                    if (_data.IncludeNotesInPdf && !string.IsNullOrWhiteSpace(_data.TherapistNotes))
                    {
                        col.Item().PaddingTop(8)
                            .Background("#F8FAFC").Border(0.75f).BorderColor("#CBD5E1")
                            .Padding(7)
                            .Column(notesCol =>
                            {
                                notesCol.Item().Text("Therapeutische Einschätzung & Empfehlungen")
                                    .FontSize(8.8f).Bold().FontColor(primaryHex);
                                notesCol.Item().PaddingTop(2).Text(_data.TherapistNotes.Trim())
                                    .FontSize(8f).FontColor("#1F2937").LineHeight(1.25f);
                            });
                    }

                    // The disclaimer about the optimal range is printed on every report, whichever
                    // body block was chosen.
                    col.Item().PaddingTop(5).Text("Hinweis: Der ganzheitliche Optimalbereich dient der präventiven und funktionellen Betrachtung in der Naturheilpraxis und ersetzt keine labormedizinische Notfall- oder Akutdiagnostik.")
                        .FontSize(6.8f).Italic().FontColor("#6B7280");
            });
        }

        /// <summary>
        /// Replaces the table with chart images, one section per category, using the same trimmed,
        /// case-insensitive grouping as the constructor. Only rows with an Id and a non-empty PNG
        /// in ChartPngBytesByRowId are used; a category with none gets no heading at all. The
        /// heading shows the number of charts, e.g. "Blut (3)".
        /// </summary>
        private void ComposeChartsSection(ColumnDescriptor col, string primaryHex)
        {
            var grouped = _rows
                .GroupBy(r => string.IsNullOrWhiteSpace(r.Category) ? "Allgemein" : r.Category.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var group in grouped)
            {
                var withCharts = group.Where(r => !string.IsNullOrEmpty(r.Id)
                    && _data.ChartPngBytesByRowId.TryGetValue(r.Id, out var png) && png != null && png.Length > 0)
                    .ToList();
                if (withCharts.Count == 0)
                    continue;

                // Kategorie-Überschrift.
                col.Item().PaddingTop(4).PaddingBottom(3)
                    .Background("#F1F5F9")
                    .BorderLeft(2.5f).BorderColor(primaryHex)
                    .BorderBottom(0.5f).BorderColor("#CBD5E1")
                    .PaddingVertical(2.5f).PaddingHorizontal(6)
                    .Text($"{group.Key} ({withCharts.Count})")
                    .FontSize(8.2f).Bold().FontColor("#1E293B");

                // Reihen à 2 Parameter.
                for (int i = 0; i < withCharts.Count; i += 2)
                {
                    // Charts are laid out two per line. Example: five charts give the pairs (0,1),
                    // (2,3) and (4, empty).
                    var leftRow = withCharts[i];
                    var rightRow = (i + 1) < withCharts.Count ? withCharts[i + 1] : null;

                    // ShowEntire keeps a pair of charts from being split across a page break.
                    col.Item().PaddingBottom(6).ShowEntire().Row(pairRow =>
                    {
                        // Linke Kachel
                        pairRow.RelativeItem().PaddingRight(rightRow != null ? 4 : 0).Element(c =>
                        {
                            // The PNG lookup is repeated inside the tile because the rendering
                            // callback only has the row; a failing image decode is swallowed and
                            // leaves an empty tile.
                            if (_data.ChartPngBytesByRowId.TryGetValue(leftRow.Id, out var png) && png != null && png.Length > 0)
                            {
                                try { c.Image(png).FitWidth(); } catch { }
                            }
                        });

                        // Rechte Kachel (optional, wenn ungerade Anzahl)
                        if (rightRow != null)
                        {
                            pairRow.RelativeItem().PaddingLeft(4).Element(c =>
                            {
                                if (_data.ChartPngBytesByRowId.TryGetValue(rightRow.Id, out var png) && png != null && png.Length > 0)
                                {
                                    try { c.Image(png).FitWidth(); } catch { }
                                }
                            });
                        }
                        else
                        {
                            // An empty relative item takes the place of a missing right chart, so
                            // a single last chart keeps half width instead of stretching over the
                            // whole line.
                            pairRow.RelativeItem();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Shared styling for table header cells; it returns the styled container so callers can
        /// chain alignment and text after it.
        /// </summary>
        private static IContainer HeaderCell(IContainer container, string bgHex)
        {
            return container
                .Background(bgHex)
                .BorderTop(0.75f).BorderColor("#E2E8F0")
                .BorderBottom(1f).BorderColor("#CBD5E1")
                .PaddingVertical(3.5f)
                .PaddingHorizontal(4f)
                .AlignMiddle();
        }

        /// <summary>
        /// Footer on every page: a thin rule, practice name with patient name on the left, and
        /// "Seite X von Y" on the right, with numbers filled in by QuestPDF at layout time.
        /// </summary>
        private void ComposeFooter(IContainer container)
        {
            container.Column(col =>
            {
                col.Item().LineHorizontal(0.5f).LineColor("#E5E7EB");
                col.Item().PaddingTop(2.5f).Row(row =>
                {
                    string praxis = string.IsNullOrWhiteSpace(_settings.PraxisName) ? "Naturheilpraxis" : _settings.PraxisName;
                    row.RelativeItem().Text($"{praxis} · Labor-Verlaufsbogen für {_patient.Vorname} {_patient.Nachname}")
                        .FontSize(7).FontColor("#9CA3AF");
                    row.AutoItem().Text(txt =>
                    {
                        txt.Span("Seite ").FontSize(7).FontColor("#9CA3AF");
                        txt.CurrentPageNumber().FontSize(7).FontColor("#9CA3AF");
                        txt.Span(" von ").FontSize(7).FontColor("#9CA3AF");
                        txt.TotalPages().FontSize(7).FontColor("#9CA3AF");
                    });
                });
            });
        }

        /// <summary>
        /// Normalizes a colour string to "#" plus 6 or 8 hex digits and returns the fallback for
        /// anything else. A missing hash is added; the result keeps the caller's letter case.
        /// Examples: "0369a1" becomes "#0369a1"; "#FFF" has length 4 and yields the fallback.
        /// </summary>
        internal static string NormalizeHexColor(string hex, string fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            string h = hex.Trim();
            if (!h.StartsWith("#")) h = "#" + h;
            if (h.Length != 7 && h.Length != 9) return fallback;
            try
            {
                // The parse result is discarded; it only checks that all digits are valid base-16,
                // and any exception sends the value to the fallback.
                _ = Convert.ToInt32(h.Substring(1), 16);
                return h;
            }
            catch
            {
                return fallback;
            }
        }
    }
}

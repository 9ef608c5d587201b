/*
 * Builds a printable attendance sheet for a course: a PDF with a header giving place, date,
 * description and title, and a four-column table with one row per participant plus five blank rows
 * for walk-ins. The work runs on a thread-pool task. It first resolves the output path and display
 * labels with defaults, then lays out the page in QuestPDF and writes it to disk. If building or
 * writing the PDF throws, it writes a minimal single-sheet .xlsx next to the intended file
 * instead. The caller gets back the path of whichever file was produced.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Returns the path actually written, which ends in .xlsx rather than the requested path
        /// when the PDF attempt failed; callers should use the returned value, not the path they
        /// passed in.
        /// </summary>
        public async Task<string> GenerateCourseParticipantSheetAsync(CzyCourse course, System.Collections.Generic.IReadOnlyList<PraxismanagerV2.Core.Models.CourseParticipantPrintRow> rows, PracticeSettingsModel praxis, string path)
        {
            // Layout and file writing are synchronous, so they are run inside Task.Run, and the
            // awaited lambda's return value becomes the method's result.
            return await Task.Run(() =>
            {
                // A null, empty or whitespace path means a default location derived from the
                // course ID and the formatted start date.
                var targetPath = string.IsNullOrWhiteSpace(path)
                    ? CreateCourseSheetPath(course.ID, PraxismanagerV2.Core.Services.DisplayFormatService.Format(course.StartDate))
                    : path;
                // GetDirectoryName yields null for a bare root, so the local root path is used
                // instead; creating an existing directory does nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? DatabaseService.GetLocalRootPath());

                // Null rows become an empty list, and the list gives the Count that the blank-row
                // numbering needs; with no participants the sheet still has five blank rows
                // numbered 1 to 5.
                var rowList = (rows ?? new List<PraxismanagerV2.Core.Models.CourseParticipantPrintRow>()).ToList();
                // safeType is not printed in the PDF; only the spreadsheet fallback uses it.
                var safeTitle = string.IsNullOrWhiteSpace(course.Titel) ? "Workshop / Kurs" : course.Titel;
                var safeType = string.IsNullOrWhiteSpace(course.EventType) ? "Workshop" : course.EventType;
                // The accent fills the table header background; the null-forgiving operator is
                // sound because the whitespace check has already ruled out null.
                var accent = string.IsNullOrWhiteSpace(praxis.PrimaryColor) ? "#2F7D57" : praxis.PrimaryColor!;
                var colorTextMain = "#243126";
                var colorTextMuted = "#7E8B7F";
                var colorLine = "#BEC3C7";
                // Only the course title in the header uses this typography (size, font and
                // colour); all other text uses fixed sizes.
                var typo = ResolveTypography(praxis);
                var extraBlankRows = 5;
                // The `is { Length: > 0 }` pattern rejects both null and empty, so the chain falls
                // back to the practice name, then the practice object name, then a fixed label.
                var locationDisplay = CourseLocationFormatter.BuildDisplayName(course) is { Length: > 0 } formattedLocation
                    ? formattedLocation
                    : (!string.IsNullOrWhiteSpace(praxis.PracticeName) ? praxis.PracticeName
                        : (!string.IsNullOrWhiteSpace(praxis.PracticeObjectName) ? praxis.PracticeObjectName : "Veranstaltungsort"));
                var dateLabel = PraxismanagerV2.Core.Services.DisplayFormatService.Format(course.StartDate);

                try
                {
                    // The whole document is described in this lambda; nothing is rendered until
                    // GeneratePdf below, so layout exceptions also surface there and reach the
                    // catch.
                    var doc = Document.Create(container =>
                    {
                        container.Page(page =>
                        {
                            page.Size(PageSizes.A4);
                            page.MarginTop(0.7f, Unit.Centimetre);
                            page.MarginBottom(0.7f, Unit.Centimetre);
                            page.MarginLeft(0.9f, Unit.Centimetre);
                            page.MarginRight(0.9f, Unit.Centimetre);
                            // Sets the base style for text that does not set its own size or
                            // colour, such as the page-number digits in the footer.
                            page.DefaultTextStyle(x => x.FontSize(9).FontColor("#243126"));

                            // The header is placed on every page, so the place, date and title
                            // repeat when a long list spills onto further pages.
                            page.Header().Column(column =>
                            {
                                column.Item().Row(row =>
                                {
                                    row.RelativeItem().Column(info =>
                                    {
                                        info.Item().Text("VERANSTALTUNGSORT & TERMIN").FontSize(7.5f).SemiBold().FontColor(colorTextMuted);
                                        info.Item().PaddingTop(2).Text(locationDisplay).FontSize(8.5f).SemiBold().FontColor(colorTextMain);
                                        info.Item().PaddingTop(2).Text($"Termin: {dateLabel}").FontSize(8f).FontColor(colorTextMuted);
                                        // The description line is only added when there is text,
                                        // so the left block shrinks rather than leaving a gap.
                                        if (!string.IsNullOrWhiteSpace(course.CourseDescription))
                                        {
                                            info.Item().PaddingTop(3).Text(course.CourseDescription).FontSize(7.8f).FontColor(colorTextMuted).Italic();
                                        }
                                    });

                                    // The two RelativeItem columns share the width equally; the
                                    // right one aligns its lines to the right edge.
                                    row.RelativeItem().AlignRight().Column(info =>
                                    {
                                        info.Item().AlignRight().Text("TEILNAHMEBESTÄTIGUNG").FontSize(7.5f).SemiBold().FontColor(colorTextMuted);
                                        info.Item().AlignRight().PaddingTop(2).Text(safeTitle).FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor).SemiBold();
                                        info.Item().AlignRight().PaddingTop(2).Text("Bitte Anwesenheit per Unterschrift bestätigen").FontSize(8f).FontColor(colorTextMuted);
                                    });
                                });

                                // The divider closes the header column, so it also repeats on each
                                // page.
                                column.Item().PaddingVertical(8).LineHorizontal(0.8f).LineColor("#BEC3C7");
                            });

                            // This extra horizontal padding narrows the table inside the page
                            // margins.
                            page.Content().PaddingHorizontal(1, Unit.Centimetre).Column(mainColumn =>
                            {
                                mainColumn.Item().Table(table =>
                                {
                                    // Two fixed columns of 40 and 75 points hold the number and
                                    // the checkbox; the rest of the width is split 2.8 : 3 between
                                    // name and signature.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.ConstantColumn(40);
                                        columns.RelativeColumn(2.8f);
                                        columns.ConstantColumn(75);
                                        columns.RelativeColumn(3f);
                                    });

                                    // A QuestPDF table header is repeated at the top of each page
                                    // the table runs onto.
                                    table.Header(header =>
                                    {
                                        // Local helper so the four labels share one style; center
                                        // switches on horizontal centring for the narrow number
                                        // and attendance columns.
                                        void HeaderCell(string label, bool center = false)
                                        {
                                            var content = header.Cell()
                                                .Background(accent)
                                                .PaddingVertical(6)
                                                .PaddingHorizontal(6);

                                            if (center)
                                            {
                                                content.AlignCenter().Text(label).FontSize(8).FontColor(Colors.White).SemiBold();
                                                return;
                                            }

                                            content.Text(label).FontSize(8).FontColor(Colors.White).SemiBold();
                                        }

                                        HeaderCell("Nr.", true);
                                        HeaderCell("Teilnehmer/in");
                                        HeaderCell("Anwesend", true);
                                        HeaderCell("Unterschrift Teilnehmer/in");
                                    });

                                    // rowIndex is shared by both loops, so the striping continues
                                    // from participant rows into blank rows without a break.
                                    var rowIndex = 0;
                                    foreach (var row in rowList)
                                    {
                                        // Odd positions get the tinted background; with three
                                        // participants, positions 0 to 2 are used, so the first
                                        // blank row is position 3 and is tinted.
                                        var rowBg = rowIndex % 2 == 1 ? "#FAFBF9" : "#FFFFFF";
                                        rowIndex++;

                                        // Cells fill the four columns left to right, so each
                                        // iteration must add exactly four cells or every later row
                                        // would shift by a column.
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(10).PaddingHorizontal(6)
                                            .AlignCenter().AlignMiddle()).Text($"{row.Index}").FontSize(8.5f).SemiBold().FontColor(colorTextMuted);
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(10).PaddingHorizontal(6)
                                            .AlignMiddle()).Text(row.Name).FontSize(9f).SemiBold().FontColor(colorTextMain);
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(10).PaddingHorizontal(6)
                                            .AlignCenter().AlignMiddle()).Text("☐").FontSize(10).FontColor(colorTextMuted);
                                        // The signature cell is left empty; its vertical padding
                                        // gives room to write, and AlignBottom sits any text on
                                        // the baseline.
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(10).PaddingHorizontal(6)
                                            .AlignBottom()).Text("").FontSize(8);
                                    }

                                    // Blank rows use 11 points of vertical padding instead of 10,
                                    // to make up for the empty name cell.
                                    for (int i = 0; i < extraBlankRows; i++)
                                    {
                                        var rowBg = rowIndex % 2 == 1 ? "#FAFBF9" : "#FFFFFF";
                                        rowIndex++;
                                        // Numbering continues from the count of rows, not from the
                                        // last row's Index; with 12 participants the blank rows
                                        // are numbered 13 to 17.
                                        var rowNumber = rowList.Count + i + 1;
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(11).PaddingHorizontal(6).AlignCenter()).Text($"{rowNumber}").FontSize(8.5f).FontColor(colorTextMuted);
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(11).PaddingHorizontal(6)).Text("");
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(11).PaddingHorizontal(6).AlignCenter()).Text("☐").FontSize(10).FontColor(colorTextMuted);
                                        table.Cell().Element(c => c.Background(rowBg).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(11).PaddingHorizontal(6)).Text("");
                                    }
                                });

                            });

                                // The footer reads "Seite n von m", with the current and total
                                // page numbers filled in by QuestPDF when it renders.
                                page.Footer().AlignCenter().Text(text =>
                                {
                                    text.Span("Seite ").FontSize(8).FontColor("#7E8B7F");
                                    text.CurrentPageNumber();
                                    text.Span(" von ").FontSize(8).FontColor("#7E8B7F");
                                    text.TotalPages();
                                });
                            });
                    });

                    // Rendering and writing happen here; any exception skips the return of
                    // targetPath and leads to the spreadsheet fallback.
                    doc.GeneratePdf(targetPath);
                }
                catch (Exception)
                {
                    // The fallback writes a minimal SpreadsheetML package with inline strings, so
                    // no shared-strings or styles parts are needed.
                    try
                    {
                        // SecurityElement.Escape replaces the XML special characters, so titles or
                        // names containing & or < keep the sheet XML well formed.
                        var escapedTitle = System.Security.SecurityElement.Escape(safeTitle);
                        var escapedType = System.Security.SecurityElement.Escape(safeType);
                        var escapedLocation = System.Security.SecurityElement.Escape(locationDisplay);
                        var escapedDate = System.Security.SecurityElement.Escape(dateLabel);
                        // Each participant becomes one row of number, escaped name, escaped
                        // contact (empty when null) and a checkbox glyph, so the spreadsheet has a
                        // contact column that the PDF lacks.
                        var rowsXml = new System.Text.StringBuilder();
                        foreach (var row in rowList)
                        {
                            rowsXml.Append($"<row><c t=\"inlineStr\"><is><t>{row.Index}</t></is></c><c t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(row.Name)}</t></is></c><c t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(row.Contact ?? "")}</t></is></c><c t=\"inlineStr\"><is><t>☐</t></is></c></row>");
                        }

                        // Row one holds the title and row two joins type, location and date with
                        // middle dots; the rows carry no r attributes, so they are placed in the
                        // order written.
                        var sheetXml = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                            "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                            $"<row><c t=\"inlineStr\"><is><t>{escapedTitle}</t></is></c></row>" +
                            $"<row><c t=\"inlineStr\"><is><t>{escapedType} · {escapedLocation} · {escapedDate}</t></is></c></row>" +
                            rowsXml +
                            "</sheetData></worksheet>";

                        // Removes the extension and appends .xlsx, so "sheet.pdf" becomes
                        // "sheet.xlsx" in the same folder.
                        var fallbackPath = Path.ChangeExtension(targetPath, null) + ".xlsx";
                        // Create mode opens a new archive, so an existing file at fallbackPath
                        // makes this throw, and that exception goes on to the caller.
                        using (var archive = System.IO.Compression.ZipFile.Open(fallbackPath, System.IO.Compression.ZipArchiveMode.Create))
                        {
                            // The workbook lists one sheet whose r:id rId1 must match the Id in
                            // the workbook relationships below, which points to
                            // worksheets/sheet1.xml.
                            var workbookXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Teilnehmerbestätigung\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>";
                            var relXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>";
                            var rootRelXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>";
                            var contentTypes = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>";

            // The five entries form the chain a reader follows: content types declare the part
            // types, the root rels point to the workbook, the workbook rels point to the sheet.
            PdfGenerationService.RightsZipEntryHelper.WriteText(archive, "[Content_Types].xml", contentTypes);
            PdfGenerationService.RightsZipEntryHelper.WriteText(archive, "_rels/.rels", rootRelXml);
            PdfGenerationService.RightsZipEntryHelper.WriteText(archive, "xl/_rels/workbook.xml.rels", relXml);
            PdfGenerationService.RightsZipEntryHelper.WriteText(archive, "xl/workbook.xml", workbookXml);
            PdfGenerationService.RightsZipEntryHelper.WriteText(archive, "xl/worksheets/sheet1.xml", sheetXml);
                        }

                        // The spreadsheet path replaces the PDF path as the result, telling the
                        // caller which file exists.
                        return fallbackPath;
                    }
                    catch
                    {
                        // An error while writing the fallback is passed on unchanged, so the
                        // caller sees that failure rather than the original PDF error.
                        throw;
                    }
                }

                // Reached only when GeneratePdf completed without throwing.
                return targetPath;
            });
        }
    }
}

/*
 * Lays out, with QuestPDF, the body of an internal participant sheet for course leaders and the
 * full page of an attendance and signature sheet. Each compose method reaches QuestPDF as a
 * delegate, which is created on first use and then kept in a builder field through the `??`
 * assignment, so later layout passes reuse the same instance. All content comes from builder
 * state: the scope's course and participant rows, the precomputed paidCount, dateLabel,
 * capacityText and locationDisplay, colors, and the typography settings in typo. The internal
 * sheet runs from ComposeInternalSheetBody into a summary row and then the participant table with
 * its header, while ComposeSignatureSheetPage sets up the page and hands off to the header, the
 * signature body and the service's footer.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using System;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        private sealed partial class CourseSheetBuilder
        {
            /// <summary>
            /// Stacks three items: a shaded summary box, the participant table and a closing status
            /// line.
            /// </summary>
            internal void ComposeInternalSheetBody(ColumnDescriptor col)
            {
                col.Item().PaddingBottom(10f, Unit.Point).Background("#F7F9F7").Border(0.75f, Unit.Point).BorderColor("#D9E2DB").Padding(10f, Unit.Point).Row(summaryRow ?? (summaryRow = new Action<RowDescriptor>(ComposeSummaryRow)));
                col.Item().Table(participantTable ?? (participantTable = new Action<TableDescriptor>(ComposeParticipantTable)));
                // DateTime.Now is read when this layout runs, so "Stand" is the render time on the
                // local clock; the totals count only real rows in scope.rows, not the blank rows
                // added to the table.
                col.Item().PaddingTop(10f, Unit.Point)
                    .Text($"INTERNES BLATT FÜR DIE KURSLEITUNG (nicht zur Auslage bestimmt) · Stand: {DateTime.Now:dd.MM.yyyy HH:mm} Uhr · Gesamt: {this.scope.rows.Count} Teilnehmer ({this.paidCount} bezahlt)")
                    .FontSize(this.typo.FooterSize)
                    .FontFamily(this.typo.FooterFont)
                    .FontColor(this.typo.FooterColor);
            }

            /// <summary>
            /// A 1.6 to 1 split gives the place and date column about 62% of the width (1.6 / 2.6)
            /// and the right-aligned payment column about 38%.
            /// </summary>
            internal void ComposeSummaryRow(RowDescriptor row)
            {
                row.RelativeItem(1.6f).Column(this.placeAndDate ?? (this.placeAndDate = new Action<ColumnDescriptor>(this.ComposePlaceAndDate)));
                row.RelativeItem(1f).AlignRight().Column(this.paymentSummary ?? (this.paymentSummary = new Action<ColumnDescriptor>(this.ComposePaymentSummary)));
            }

            internal void ComposePlaceAndDate(ColumnDescriptor c)
            {
                c.Item().Text("VERANSTALTUNGSORT & TERMIN").FontSize(7.5f).FontColor(this.colorTextMuted).SemiBold();
                c.Item().PaddingTop(2f, Unit.Point).Text(this.locationDisplay).FontSize(8.5f).FontColor(this.colorTextMain).SemiBold();
                c.Item().PaddingTop(2f, Unit.Point).Text("Termin: " + this.dateLabel).FontSize(8f).FontColor(this.colorTextMuted);
                // Returns early for a null, empty or whitespace description, so no empty padded
                // item is added.
                if (string.IsNullOrWhiteSpace(this.scope.course.CourseDescription))
                    return;
                c.Item().PaddingTop(3f, Unit.Point).Text(this.scope.course.CourseDescription).FontSize(7.8f).FontColor(this.colorTextMuted).Italic();
            }

            internal void ComposePaymentSummary(ColumnDescriptor c)
            {
                c.Item().AlignRight().Text("KURS-STATUS & GEBÜHR (INTERN)").FontSize(7.5f).FontColor(this.colorTextMuted).SemiBold();
                c.Item().AlignRight().PaddingTop(2f, Unit.Point).Text(this.capacityText).FontSize(this.typo.SubSize).FontFamily(this.typo.SubFont).FontColor(this.typo.SubColor).SemiBold();
                // The extra Count > 0 check keeps an empty list from counting as fully paid: 5 von
                // 5 turns green (#166534), 4 von 5 stays amber (#B45309), and 0 von 0 also stays
                // amber.
                bool allPaid = this.paidCount == this.scope.rows.Count && this.scope.rows.Count > 0;
                c.Item().AlignRight().PaddingTop(1f, Unit.Point).Text($"{this.paidCount} von {this.scope.rows.Count} bezahlt").FontSize(8f).FontColor(allPaid ? "#166534" : "#B45309").SemiBold();
                // The options are parsed from the course JSON on every call and are only used for
                // the price label below.
                CoursePortalOptionsModel fromJson = CoursePortalOptionsModel.FromJson(this.scope.course.CourseOptionsJson);
                // For a price above zero the label is built by the options model from price, start
                // and end time, with "Kostenfrei" passed as its fallback; a price of zero or less
                // skips the options and shows the fixed text.
                string priceText = this.scope.course.CoursePrice > 0M ? "Teilnahmegebühr: " + fromJson.FormatCoursePriceLabel(this.scope.course.CoursePrice, this.scope.course.StartTime, this.scope.course.EndTime, "Kostenfrei") : "Teilnahmegebühr: kostenfrei / nach Vereinbarung";
                c.Item().AlignRight().PaddingTop(2f, Unit.Point).Text(priceText).FontSize(8f).FontColor(this.colorTextMuted);
            }

            /// <summary>
            /// Cells are placed one after another into the columns, five per participant and then
            /// five per blank row, so a missing or extra cell in any branch would shift every later
            /// cell into the wrong column.
            /// </summary>
            internal void ComposeParticipantTable(TableDescriptor table)
            {
                // This column definition must declare the same five columns that ComposeParticipantTableHeader labels and
                // each row fills.
                table.ColumnsDefinition(PdfGenerationService.ColumnLayouts.MemberTableColumns ?? (PdfGenerationService.ColumnLayouts.MemberTableColumns = new Action<TableColumnsDefinitionDescriptor>(PdfGenerationService.ColumnLayouts.Instance.DefineMemberTable)));
                table.Header(this.participantTableHeader ?? (this.participantTableHeader = new Action<TableCellDescriptor>(this.ComposeParticipantTableHeader)));
                // The stripe counter is shared by both loops, so the zebra pattern carries on
                // unbroken into the blank rows.
                int index = 0;
                foreach (CourseParticipantPrintRow row in this.scope.rows)
                {
                    // Each row gets its own capture object, so ComposeNameColumn builds its column from this row
                    // rather than a shared one.
                    PdfGenerationService.ParticipantNameCell self = new PdfGenerationService.ParticipantNameCell();
                    self.sheet = this;
                    self.r = row;
                    // Odd counter values get the tinted background: the first row (index 0) is
                    // white and the second is tinted.
                    string background = index % 2 == 1 ? "#FAFBF9" : "#FFFFFF";
                    ++index;
                    // The number shown comes from the row's own Index, not from this loop's
                    // counter.
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).AlignCenter().AlignMiddle().Text($"{self.r.Index}").FontSize(8.2f).FontColor(this.colorTextMuted).SemiBold();
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).Column(new Action<ColumnDescriptor>(self.ComposeNameColumn));
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).AlignMiddle().Text(self.r.PaymentStatus).FontSize(8f).FontColor(self.r.IsPaid ? "#166534" : "#B45309").SemiBold();
                    // The comparison ignores case, so "ja" or "JA" also gets a tick; any other
                    // value, including null, shows an empty box.
                    bool flag = string.Equals(self.r.Attendance, "Ja", StringComparison.OrdinalIgnoreCase);
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).AlignCenter().AlignMiddle().Text(flag ? "☑ Ja" : "☐").FontSize(9f).FontColor(flag ? this.accent : this.colorTextMuted).SemiBold();
                    // Null notes become an empty string so the cell is still created and the
                    // column order holds.
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).AlignMiddle().Text(self.r.Notes ?? string.Empty).FontSize(7.6f).FontColor(this.colorTextMuted);
                }
                // Adds unnumbered-content rows for handwritten entries, with 9pt vertical padding
                // instead of 6pt so there is room to write.
                for (int blankIndex = 0; blankIndex < this.extraBlankRows; ++blankIndex)
                {
                    string background = index % 2 == 1 ? "#FAFBF9" : "#FFFFFF";
                    ++index;
                    // Numbering continues after the real rows: with 12 participants the first
                    // blank row is 13 and the third is 15.
                    int number = this.scope.rows.Count + blankIndex + 1;
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(9f, Unit.Point).PaddingHorizontal(6f, Unit.Point).AlignCenter().Text($"{number}").FontSize(8f).FontColor(this.colorTextMuted);
                    // An empty text still fills the cell, which keeps the five-cell rhythm of the
                    // row.
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(9f, Unit.Point).PaddingHorizontal(6f, Unit.Point).Text("");
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(9f, Unit.Point).PaddingHorizontal(6f, Unit.Point).Text("");
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(9f, Unit.Point).PaddingHorizontal(6f, Unit.Point).AlignCenter().Text("☐").FontSize(9f).FontColor(this.colorTextMuted);
                    table.Cell().Background(background).BorderBottom(0.5f, Unit.Point).BorderColor(this.colorLine).PaddingVertical(9f, Unit.Point).PaddingHorizontal(6f, Unit.Point).Text("");
                }
            }

            /// <summary>
            /// The five labels must appear in the same order as the cells each row adds: number,
            /// name, payment, attendance, notes.
            /// </summary>
            internal void ComposeParticipantTableHeader(TableCellDescriptor header)
            {
                // The header descriptor is held in a HeaderCells value and passed by ref to
                // AddHeaderCell for each label.
                PdfGenerationService.HeaderCells self = new PdfGenerationService.HeaderCells();
                self.header = header;
                AddHeaderCell("Nr.", true, ref self);
                AddHeaderCell("Teilnehmer & Kontakt", false, ref self);
                AddHeaderCell("Zahlungsstatus / Beleg", false, ref self);
                AddHeaderCell("Anw.", true, ref self);
                AddHeaderCell("Vermerk", false, ref self);
            }

            /// <summary>
            /// Both branches draw the same white 8pt semi-bold label on the accent color; center
            /// only adds horizontal centering, used for the narrow number and attendance columns.
            /// </summary>
            internal void AddHeaderCell(string label, bool center, ref PdfGenerationService.HeaderCells a)
            {
                if (center)
                {
                    a.header.Cell().Background(this.accent).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).AlignCenter().Text(label).FontSize(8f).FontColor(Colors.White).SemiBold();
                }
                else
                {
                    a.header.Cell().Background(this.accent).PaddingVertical(6f, Unit.Point).PaddingHorizontal(6f, Unit.Point).Text(label).FontSize(8f).FontColor(Colors.White).SemiBold();
                }
            }

            internal void ComposeSignatureSheetPage(PageDescriptor page)
            {
                // A4 with 1 cm margins on three sides and 1.2 cm at the bottom.
                page.Size(PageSizes.A4);
                page.MarginTop(1f, Unit.Centimetre);
                page.MarginBottom(1.2f, Unit.Centimetre);
                page.MarginLeft(1f, Unit.Centimetre);
                page.MarginRight(1f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(this.defaultTextStyle ?? (this.defaultTextStyle = new Func<TextStyle, TextStyle>(this.ApplyDefaultTextStyle)));
                // The rotated watermark appears only when the tier is exactly "TEST", compared
                // case-sensitively.
                if (this.livePraxis.LicenseTier == "TEST")
                    page.Background().AlignCenter().AlignMiddle().Rotate(-45f).Text("TESTVERSION").FontSize(58f).FontColor("#12000000").SemiBold();
                page.Header().Column(this.header ?? (this.header = new Action<ColumnDescriptor>(this.ComposeHeader)));
                // The content area adds its own 1 cm horizontal padding inside the page margins.
                page.Content().PaddingHorizontal(1f, Unit.Centimetre).PaddingVertical(8f, Unit.Point).Column(this.signatureSheetBody ?? (this.signatureSheetBody = new Action<ColumnDescriptor>(this.ComposeSignatureSheetBody)));
                this.scope.service.BuildProfessionalFooter(page, this.effectivePraxis, this.colorLine, this.colorTextMuted, false);
            }

            /// <summary>
            /// Used as the page's default text style, so body size, font and color apply to every
            /// text that does not set its own.
            /// </summary>
            internal TextStyle ApplyDefaultTextStyle(TextStyle x)
            {
                return x.FontSize(this.typo.BodySize).FontFamily(this.typo.BodyFont).FontColor(this.typo.BodyColor);
            }

            internal void ComposeHeader(ColumnDescriptor header)
            {
                // A missing or whitespace course title falls back to "Workshop / Kurs" as the
                // subtitle.
                string subtitle = string.IsNullOrWhiteSpace(this.scope.course.Titel) ? "Workshop / Kurs" : this.scope.course.Titel;
                this.scope.service.BuildCustomHeader(header, this.effectivePraxis, "ANWESENHEITS- & UNTERSCHRIFTENLISTE", subtitle, this.dateLabel, this.accent, 15.5f, 1f, false, null);
            }

            /// <summary>
            /// Same structure as the internal body (summary box, table, closing line), but with the
            /// signature table and a confirmation sentence for participants.
            /// </summary>
            internal void ComposeSignatureSheetBody(ColumnDescriptor col)
            {
                col.Item().PaddingBottom(10f, Unit.Point).Background("#F7F9F7").Border(0.75f, Unit.Point).BorderColor("#D9E2DB").Padding(10f, Unit.Point).Row(this.signatureSummaryRow ?? (this.signatureSummaryRow = new Action<RowDescriptor>(this.ComposeSignatureSummaryRow)));
                col.Item().Table(this.signatureTable ?? (this.signatureTable = new Action<TableDescriptor>(this.ComposeSignatureTable)));
                col.Item().PaddingTop(10f, Unit.Point).Text("Mit meiner Unterschrift bestätige ich meine Teilnahme am oben genannten Kurs / Workshop.").FontSize(this.typo.FooterSize).FontFamily(this.typo.FooterFont).FontColor(this.typo.FooterColor);
            }

            /// <summary>
            /// Uses the same 1.6 to 1 split as the internal summary row, so the two sheets line up.
            /// </summary>
            internal void ComposeSignatureSummaryRow(RowDescriptor row)
            {
                row.RelativeItem(1.6f).Column(this.signaturePlaceAndDate ?? (this.signaturePlaceAndDate = new Action<ColumnDescriptor>(this.ComposeSignaturePlaceAndDate)));
                row.RelativeItem(1f).AlignRight().Column(this.signatureCount ?? (this.signatureCount = new Action<ColumnDescriptor>(this.ComposeSignatureCount)));
            }
        }
    }
}

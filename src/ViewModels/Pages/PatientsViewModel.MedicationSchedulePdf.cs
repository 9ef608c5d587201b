/*
 * Builds a patient's medication and intake plan as an A4 PDF with QuestPDF and writes it to a file
 * path. The practice settings are first reduced to a title and a list of address and contact
 * lines, and the patient's birthday is formatted. These values then feed the fluent document: a
 * header with the plan title, patient data and practice block; a content column with up to three
 * sections; a fixed notice; and a footer with a timestamp and page numbers. The caller must split
 * the medications into the three lists beforehand, because the method renders each list as given
 * and does no filtering of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel
{
    /// <summary>
    /// Builds and writes the PDF synchronously in one call to GeneratePdf. Each of the three lists
    /// controls one optional section, and an empty list leaves its section out entirely. The output
    /// file at targetPath is produced only after the whole document has been laid out.
    /// </summary>
    private static void RenderMedicationSchedulePdf(
        string targetPath,
        PatientEntity patient,
        PracticeSettingsModel praxis,
        List<PatientMedicationEntity> regularMeds,
        List<PatientMedicationEntity> prnMeds,
        List<PatientMedicationEntity> mixturesWithRecipe)
    {
        // QuestPDF requires a license type to be configured before any document is generated. This
        // is a process-wide setting, and it is assigned again on every call.
        QuestPDF.Settings.License = LicenseType.Community;

        // Title precedence is PraxisName, then Inhaber, then a fixed fallback string. For example,
        // with a blank PraxisName and an Inhaber of " Anna Muster ", the title becomes "Anna
        // Muster".
        string praxisTitle = !string.IsNullOrWhiteSpace(praxis.PraxisName)
            ? praxis.PraxisName.Trim()
            : !string.IsNullOrWhiteSpace(praxis.Inhaber) ? praxis.Inhaber.Trim() : "Naturheilpraxis";

        var praxisLines = new List<string>();
        // The owner line is added only when it differs from the title, compared
        // case-insensitively. When the title already fell back to Inhaber, this keeps the same
        // name from being printed twice.
        if (!string.IsNullOrWhiteSpace(praxis.Inhaber)
            && !string.Equals(praxis.Inhaber.Trim(), praxisTitle, StringComparison.OrdinalIgnoreCase))
        {
            praxisLines.Add(praxis.Inhaber.Trim());
        }

        if (!string.IsNullOrWhiteSpace(praxis.Strasse))
        {
            praxisLines.Add(praxis.Strasse.Trim());
        }

        if (!string.IsNullOrWhiteSpace(praxis.PlzOrt))
        {
            praxisLines.Add(praxis.PlzOrt.Trim());
        }

        // The null-conditional Trim turns a missing field into null, and the Where removes it. If
        // only one value remains, no separator appears. For example, a Telefon of " 0123 " with a
        // null Email yields just "0123".
        var contactParts = new[] { praxis.Telefon?.Trim(), praxis.Email?.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        if (contactParts.Count > 0)
        {
            praxisLines.Add(string.Join(" · ", contactParts));
        }

        // A missing birthday is shown as an em dash, so the header layout stays the same either
        // way.
        var birthText = patient.Geburtstag.HasValue
            ? patient.Geburtstag.Value.ToString("dd.MM.yyyy")
            : "—";

        Document
            .Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.4f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9.5f).FontColor("#1F2937"));

                    // A QuestPDF page header is drawn on every page, so the patient and practice
                    // data appear at the top of each page of a multi-page plan.
                    page.Header().Column(header =>
                    {
                        header.Item().Row(row =>
                        {
                            row.RelativeItem(1).Column(left =>
                            {
                                left.Item().Text("Medikamenten- & Einnahmeplan").FontSize(17).SemiBold().FontColor("#3A5A40");
                                left.Item().PaddingTop(3).Text(text =>
                                {
                                    text.Span("Patient: ").SemiBold().FontColor("#374151");
                                    // String concatenation treats a null part as empty, and Trim
                                    // removes the joining space when either name is missing.
                                    text.Span((patient.Vorname + " " + patient.Nachname).Trim());
                                    text.Span("   |   Geburtsdatum: ").SemiBold().FontColor("#374151");
                                    text.Span(birthText);
                                    text.Span("   |   Stand: ").SemiBold().FontColor("#374151");
                                    // The "Stand" date is the generation day, with no time. The
                                    // footer separately records the exact time.
                                    text.Span(DateTime.Today.ToString("dd.MM.yyyy"));
                                });
                            });

                            // The practice block has a fixed width of 190 points, and the left
                            // column takes all remaining width.
                            row.ConstantItem(190).AlignRight().Column(right =>
                            {
                                right.Item().AlignRight().Text(praxisTitle).FontSize(10).SemiBold().FontColor("#3A5A40");
                                foreach (var line in praxisLines)
                                {
                                    right.Item().AlignRight().Text(line).FontSize(8).FontColor("#6B7280");
                                }
                            });
                        });

                        header.Item().PaddingTop(8).LineHorizontal(1).LineColor("#3A5A40");
                    });

                    page.Content().PaddingTop(12).Column(col =>
                    {
                        if (regularMeds.Count > 0)
                        {
                            col.Item().PaddingBottom(5).Text("Regelmäßige Einnahme").FontSize(11.5f).SemiBold().FontColor("#1F2937");

                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // The four schedule columns at 38 points and the unit column
                                    // at 44 points use 196 points in total. The remaining width is
                                    // split between the name and notes columns in a 2.6 to 2.5
                                    // ratio.
                                    columns.RelativeColumn(2.6f);
                                    columns.ConstantColumn(38);
                                    columns.ConstantColumn(38);
                                    columns.ConstantColumn(38);
                                    columns.ConstantColumn(38);
                                    columns.ConstantColumn(44);
                                    columns.RelativeColumn(2.5f);
                                });

                                // A QuestPDF table header is repeated when the table continues
                                // onto a following page.
                                table.Header(h =>
                                {
                                    h.Cell().Element(HeaderCellStyle).Text("Präparat / Tinktur").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HeaderCellStyle).AlignCenter().Text("Morg.").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HeaderCellStyle).AlignCenter().Text("Mitt.").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HeaderCellStyle).AlignCenter().Text("Abends").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HeaderCellStyle).AlignCenter().Text("Nachts").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HeaderCellStyle).AlignCenter().Text("Einh.").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HeaderCellStyle).Text("Einnahme & Hinweise").FontSize(8.5f).SemiBold();
                                });

                                // Each medication must add exactly seven cells, in the same order
                                // as the column definitions. QuestPDF fills cells row by row, so a
                                // missing or extra cell would shift every following cell into the
                                // wrong column.
                                foreach (var m in regularMeds)
                                {
                                    table.Cell().Element(BodyCellStyle).Column(pCol =>
                                    {
                                        pCol.Item().Text(m.Praeparat).FontSize(9.5f).SemiBold();
                                        var typeParts = new List<string>();
                                        if (!string.IsNullOrWhiteSpace(m.Darreichungsform)) typeParts.Add(m.Darreichungsform.Trim());
                                        if (!string.IsNullOrWhiteSpace(m.Menge)) typeParts.Add(m.Menge.Trim());
                                        // An application route of "oral" is left out, in any
                                        // casing, while other routes are shown. For example,
                                        // "Tropfen", "50 ml" and "Oral" produce the subline
                                        // "Tropfen · 50 ml".
                                        if (!string.IsNullOrWhiteSpace(m.Applikation) &&
                                            !string.Equals(m.Applikation.Trim(), "oral", StringComparison.OrdinalIgnoreCase))
                                            typeParts.Add(m.Applikation.Trim());
                                        if (m.IsEigenmedikation)
                                            typeParts.Add("Eigenmedikation");
                                        // The grey subline is added only when at least one part
                                        // exists, so plain entries show just the preparation name.
                                        if (typeParts.Count > 0)
                                            pCol.Item().PaddingTop(1).Text(string.Join(" · ", typeParts)).FontSize(7.8f).FontColor("#6B7280");
                                    });
                                    table.Cell().Element(BodyCellStyle).AlignCenter().Text(ValueOrDash(m.SchemaMo)).SemiBold().FontColor("#0277BD");
                                    table.Cell().Element(BodyCellStyle).AlignCenter().Text(ValueOrDash(m.SchemaMi)).SemiBold().FontColor("#0277BD");
                                    table.Cell().Element(BodyCellStyle).AlignCenter().Text(ValueOrDash(m.SchemaAb)).SemiBold().FontColor("#0277BD");
                                    table.Cell().Element(BodyCellStyle).AlignCenter().Text(ValueOrDash(m.SchemaNa)).SemiBold().FontColor("#0277BD");
                                    table.Cell().Element(BodyCellStyle).AlignCenter().Text(ValueOrDash(m.Einheit)).FontSize(8.5f).FontColor("#374151");
                                    table.Cell().Element(BodyCellStyle).Column(hCol =>
                                    {
                                        // DosierungTableDisplay takes precedence over Dosierung,
                                        // and a null Dosierung becomes empty. When both are blank,
                                        // the intake line is omitted but the remark and warning
                                        // can still appear.
                                        var einnahme = !string.IsNullOrWhiteSpace(m.DosierungTableDisplay)
                                            ? m.DosierungTableDisplay.Trim()
                                            : (m.Dosierung ?? string.Empty).Trim();
                                        if (!string.IsNullOrWhiteSpace(einnahme))
                                        {
                                            hCol.Item().Text(einnahme).FontSize(8.8f);
                                        }
                                        if (!string.IsNullOrWhiteSpace(m.Bemerkung))
                                        {
                                            hCol.Item().PaddingTop(1).Text(m.Bemerkung.Trim()).FontSize(8f).FontColor("#4B5563");
                                        }
                                        if (!string.IsNullOrWhiteSpace(m.Vermerk))
                                        {
                                            // The Vermerk is shown as a bold amber warning, set
                                            // apart from the ordinary grey remark.
                                            hCol.Item().PaddingTop(2).Text("⚠ Hinweis: " + m.Vermerk.Trim()).FontSize(8f).SemiBold().FontColor("#B45309");
                                        }
                                    });
                                }
                            });
                        }

                        if (prnMeds.Count > 0)
                        {
                            // The top spacing is added only when the regular section precedes this
                            // one. Otherwise the as-needed section starts flush under the header.
                            col.Item().PaddingTop(regularMeds.Count > 0 ? 16 : 0).PaddingBottom(5).Text("Bedarfsmedikation (nur bei Bedarf)").FontSize(11.5f).SemiBold().FontColor("#B45309");
                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(2.4f);
                                    columns.ConstantColumn(90);
                                    columns.RelativeColumn(3f);
                                });

                                table.Header(h =>
                                {
                                    h.Cell().Element(HighlightHeaderCellStyle).Text("Präparat / Mittel").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HighlightHeaderCellStyle).Text("Form / Menge").FontSize(8.5f).SemiBold();
                                    h.Cell().Element(HighlightHeaderCellStyle).Text("Anwendung bei Bedarf & Hinweise").FontSize(8.5f).SemiBold();
                                });

                                foreach (var m in prnMeds)
                                {
                                    table.Cell().Element(HighlightBodyCellStyle).Text(m.Praeparat).SemiBold().FontSize(9.5f);
                                    // Form and amount are joined only from non-blank values. If
                                    // both are blank, the cell shows an en dash.
                                    var formPart = string.Join(" · ", new[] { m.Darreichungsform?.Trim(), m.Menge?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                    table.Cell().Element(HighlightBodyCellStyle).Text(string.IsNullOrWhiteSpace(formPart) ? "–" : formPart).FontSize(8.5f).FontColor("#4B5563");
                                    table.Cell().Element(HighlightBodyCellStyle).Column(hCol =>
                                    {
                                        // Line breaks in Dosierung are flattened into " · " so the
                                        // text fits the table cell. "\r\n" is replaced before "\n"
                                        // so that Windows line breaks do not leave a stray "\r".
                                        // For example, "3x5 Tropfen\r\nbei Schmerz" becomes "3x5
                                        // Tropfen · bei Schmerz". A blank value falls back to
                                        // fixed text.
                                        var dosProg = !string.IsNullOrWhiteSpace(m.Dosierung)
                                            ? m.Dosierung.Replace("\r\n", " · ").Replace("\n", " · ").Trim()
                                            : "Nach Rücksprache bei Bedarf";
                                        hCol.Item().Text(dosProg).FontSize(8.8f);
                                        if (!string.IsNullOrWhiteSpace(m.Vermerk))
                                        {
                                            hCol.Item().PaddingTop(2).Text("⚠ Hinweis: " + m.Vermerk.Trim()).FontSize(8f).SemiBold().FontColor("#B45309");
                                        }
                                    });
                                }
                            });
                        }

                        if (mixturesWithRecipe.Count > 0)
                        {
                            col.Item().PaddingTop(16).PaddingBottom(4).Text("Zusammensetzung individueller Tinkturen / Mischungen").FontSize(10.5f).SemiBold().FontColor("#0277BD");
                            // Each mixture gets its own shaded, bordered box holding its name and
                            // trimmed composition text, stacked below the tables.
                            foreach (var mix in mixturesWithRecipe)
                            {
                                col.Item().PaddingBottom(6).Background("#F8FAFC").Border(0.5f).BorderColor("#CBD5E1").Padding(8).Column(mCol =>
                                {
                                    mCol.Item().Text(mix.Praeparat).FontSize(9).SemiBold().FontColor("#0F172A");
                                    mCol.Item().PaddingTop(2).Text(mix.Zusammensetzung.Trim()).FontSize(8.2f).FontColor("#334155");
                                });
                            }
                        }

                        // This notice is always printed, even when all three lists are empty. In
                        // that case the plan consists of the header, this notice and the footer.
                        col.Item().PaddingTop(16).Background("#F9FAFB").Border(0.5f).BorderColor("#E5E7EB").Padding(8).Text("Hinweis zur Einnahme: Dieser Plan dient zu Ihrer persönlichen Orientierung. Bitte setzen Sie verordnete Arzneimittel nicht ohne ärztliche oder therapeutische Rücksprache ab und informieren Sie uns bei Unverträglichkeiten.").FontSize(8).FontColor("#6B7280");
                    });

                    page.Footer().PaddingTop(6).Row(row =>
                    {
                        // DateTime.Now includes hours and minutes, so the footer timestamp is more
                        // precise than the date-only "Stand" in the header.
                        row.RelativeItem().Text($"Erstellt mit SolreTo am {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(7.5f).FontColor("#9CA3AF");
                        row.AutoItem().Text(text =>
                        {
                            text.DefaultTextStyle(s => s.FontSize(7.5f).FontColor("#9CA3AF"));
                            text.Span("Seite ");
                            // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                            // fills in during layout, so the total page count is correct on every
                            // page.
                            text.CurrentPageNumber();
                            text.Span(" von ");
                            text.TotalPages();
                        });
                    });
                });
            })
            .GeneratePdf(targetPath);
    }
}

/*
 * Renders prescription sheets and exports a patient record as PDF. RezeptLayout builds a
 * prescription from its header layers, then one block per item chunk: a patient line with issue
 * date, an "Rp." title with a sheet counter, and the items, with a footer holding the signature
 * line and practice address. PatientenakteExportContext holds the state shared by the record
 * export and writes a one-page notice when the record has no entries. PatientenakteMergeContext
 * renders each processed note to a temporary PDF with QuestPDF and copies its pages into one
 * PdfSharp document, with that note's attachments right after it. It stamps page numbers only once
 * every page is in place, then writes the result to the export's target path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService
    {
        private sealed partial class RezeptLayout
        {
            /// <summary>
            /// Places the header layers in a fixed 60-point band, then the sheet content in a
            /// column inset 0.2 cm on each side.
            /// </summary>
            internal void ComposeRezeptBody(ColumnDescriptor col)
            {
                col.Item().PaddingBottom(4).Height(60).Layers(scope.headerLayers);
                col.Item().PaddingHorizontal(0.2f, Unit.Centimetre).Column(ComposeRezeptPages);
            }

            /// <summary>
            /// Emits one block per chunk from SplitIntoA6Pages, repeating the patient header and
            /// "Rp." title on every sheet so each printed sheet stands on its own.
            /// </summary>
            internal void ComposeRezeptPages(ColumnDescriptor innerCol)
            {
                // Trim drops the joining space when one name part is empty, e.g. Vorname "" and
                // Nachname "Muster" give "Muster" rather than " Muster".
                string rpName = (scope.patient.Vorname + " " + scope.patient.Nachname).Trim();
                // Each inner list becomes one sheet, and the chunk count drives both the page
                // breaks and the "Blatt x von y" label.
                List<List<RezeptItem>> pages = scope.data.SplitIntoA6Pages(295d);

                for (int pIdx = 0; pIdx < pages.Count; pIdx++)
                {
                    // Breaks only before the second and later chunks, so the first sheet follows
                    // the header directly and no blank page is added at the end.
                    if (pIdx > 0)
                    {
                        innerCol.Item().PageBreak();
                    }

                    // The top padding and the inner bottom padding sit on either side of the thin
                    // rule, separating the patient block from the prescription.
                    innerCol.Item().PaddingBottom(10).BorderBottom(0.5f).BorderColor(scope.colorLine).PaddingBottom(4).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("VERORDNUNG FÜR").FontSize(5).FontColor(scope.colorTextMuted).SemiBold();
                            c.Item().Text(rpName).FontSize(typo.BodySize + 1f).FontFamily(typo.BodyFont).FontColor(typo.BodyColor).SemiBold();
                            if (scope.patient.Geburtstag.HasValue)
                            {
                                c.Item().Text($"* {scope.patient.Geburtstag.Value:dd.MM.yyyy}").FontSize(6.5f).FontColor(scope.colorTextMuted);
                            }
                        });
                        row.AutoItem().AlignRight().Column(scope.issueDateColumn);
                    });

                    innerCol.Item().PaddingTop(4).Row(rpRow =>
                    {
                        // The title size is derived from TitleSize and kept between 11 and 18:
                        // TitleSize 22 gives 20, clamped to 18, while 12 gives 10, raised to 11.
                        rpRow.RelativeItem().Text("Rp.")
                            .FontSize(Math.Clamp(typo.TitleSize - 2f, 11f, 18f))
                            .FontFamily(typo.TitleFont)
                            .FontColor(typo.TitleColor)
                            .SemiBold()
                            .Italic();
                        // The counter appears only when there are several sheets, e.g. with 3
                        // chunks the second sheet reads "Blatt 2 von 3".
                        if (pages.Count > 1)
                        {
                            rpRow.AutoItem().AlignBottom().AlignRight().Text($"Blatt {pIdx + 1} von {pages.Count}").FontSize(6).FontColor(scope.colorTextMuted);
                        }
                    });

                    List<RezeptItem> itemsList = pages[pIdx];
                    innerCol.Item().PaddingTop(4).Column(listCol => ComposeRezeptItems(listCol, itemsList));
                }
            }

            /// <summary>
            /// Lays out one block per item: name, form and composition on the left, PZN and short
            /// dosage on the right, an optional QR image, then the full-width dosage, hints and
            /// link text below.
            /// </summary>
            private void ComposeRezeptItems(ColumnDescriptor listCol, List<RezeptItem> itemsList)
            {
                for (int i = 0; i < itemsList.Count; i++)
                {
                    RezeptItem item = itemsList[i];
                    IContainer container = listCol.Item();
                    // Every item except the last gets a bottom rule between equal paddings, so the
                    // list ends without a dangling separator.
                    if (i < itemsList.Count - 1)
                    {
                        container = container.PaddingBottom(6).BorderBottom(0.5f).BorderColor(scope.colorLine).PaddingBottom(6);
                    }
                    else
                    {
                        container = container.PaddingBottom(6);
                    }

                    string effectiveLink = RezeptItem.ResolveEffectiveLink(item.Link, item.VollstaendigeHinweiseDisplay);
                    // A QR code is generated only when the data asks for links as QR codes and a
                    // non-blank link was resolved, otherwise qrBytes stays null.
                    byte[] qrBytes = scope.data.ShowLinksAsQrCode && !string.IsNullOrWhiteSpace(effectiveLink)
                        ? RezeptItem.TryGenerateQrPngBytes(effectiveLink)
                        : null;
                    // A null or empty byte array counts as no QR, and the link then falls back to
                    // printed text further down.
                    bool hasQr = qrBytes != null && qrBytes.Length != 0;

                    container.Column(itemCol =>
                    {
                        itemCol.Item().Row(r =>
                        {
                            // The 1.55 : 1.05 relative widths share the row left over after the
                            // optional 25-point QR column, about 60 % for the name column and 40 %
                            // for the right column.
                            r.RelativeItem(1.55f).PaddingRight(6).Column(c =>
                            {
                                // The item name size is SubSize minus 2, kept between 7.5 and 12:
                                // SubSize 16 gives 12, SubSize 8 gives 7.5.
                                c.Item().Text(item.Praeparat)
                                    .FontSize(Math.Clamp(typo.SubSize - 2f, 7.5f, 12f))
                                    .FontFamily(typo.SubFont)
                                    .FontColor(typo.SubColor)
                                    .SemiBold();
                                if (!string.IsNullOrWhiteSpace(item.FormMengeDisplay))
                                {
                                    c.Item().PaddingTop(1).Text(item.FormMengeDisplay).FontSize(6.5f).FontColor(scope.colorTextMuted);
                                }
                                if (!string.IsNullOrWhiteSpace(item.ZusammensetzungDisplay))
                                {
                                    c.Item().PaddingTop(1.5f).Text(item.ZusammensetzungDisplay).FontSize(6.2f).FontColor(typo.BodyColor);
                                }
                            });

                            r.RelativeItem(1.05f).AlignRight().AlignTop().Column(c =>
                            {
                                if (!string.IsNullOrWhiteSpace(item.PZN))
                                {
                                    c.Item().Text("PZN: " + item.PZN).FontSize(5.8f).FontColor(scope.colorTextMuted).AlignRight();
                                }
                                if (!string.IsNullOrWhiteSpace(item.KurzDosierungRechtsDisplay))
                                {
                                    c.Item().PaddingTop(0.5f).Text(item.KurzDosierungRechtsDisplay).FontSize(6.5f).SemiBold().FontColor(typo.BodyColor).AlignRight();
                                }
                            });

                            if (hasQr && qrBytes != null)
                            {
                                r.ConstantItem(25).PaddingLeft(4).AlignRight().AlignTop().Image(qrBytes);
                            }
                        });

                        if (!string.IsNullOrWhiteSpace(item.LangDosierungFullWidthDisplay))
                        {
                            itemCol.Item().PaddingTop(1.5f).Text(item.LangDosierungFullWidthDisplay).FontSize(6.3f).FontColor(typo.BodyColor);
                        }
                        if (!string.IsNullOrWhiteSpace(item.VollstaendigeHinweiseDisplay))
                        {
                            itemCol.Item().PaddingTop(1.5f).Text(item.VollstaendigeHinweiseDisplay).FontSize(6f).Italic().FontColor(scope.colorTextMuted);
                        }
                        // The link text is printed only when no QR image was drawn, so a link
                        // appears once, either as an image or as text.
                        if (!hasQr && !string.IsNullOrWhiteSpace(item.LinkDisplay))
                        {
                            itemCol.Item().PaddingTop(1).Text(item.LinkDisplay).FontSize(5.5f).Italic().FontColor("#718096");
                        }
                    });
                }
            }

            /// <summary>
            /// Stacks the signature line, inset 15 points on each side, above the centred practice
            /// address.
            /// </summary>
            internal void ComposeFooter(ColumnDescriptor f)
            {
                f.Item().PaddingHorizontal(15).Column(ComposeSignature);
                f.Item().PaddingTop(6).Column(ComposePracticeAddress);
            }

            internal void ComposeSignature(ColumnDescriptor sig)
            {
                sig.Item().Height(0.5f).Background(scope.colorLine);
                // The label names the practice owner, at FooterSize minus 1 clamped to 5–7.5:
                // FooterSize 8 gives 7, FooterSize 5.5 gives 5.
                sig.Item().PaddingTop(2).AlignCenter().Text("Datum, Unterschrift (" + scope.praxis.Inhaber + ")")
                    .FontFamily(typo.FooterFont)
                    .FontSize(Math.Clamp(typo.FooterSize - 1f, 5f, 7.5f))
                    .FontColor(typo.FooterColor);
            }

            internal void ComposePracticeAddress(ColumnDescriptor addrCol)
            {
                // Falls back to the owner's name when the practice name is blank.
                string name = !string.IsNullOrWhiteSpace(scope.praxis.PraxisName) ? scope.praxis.PraxisName : scope.praxis.Inhaber;
                addrCol.Item().AlignCenter().Text(name)
                    .FontFamily(typo.FooterFont)
                    .FontSize(Math.Clamp(typo.FooterSize + 0.5f, 6f, 8.5f))
                    .FontColor(typo.TitleColor)
                    .SemiBold();

                var addressParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(scope.praxis.Strasse))
                {
                    addressParts.Add(scope.praxis.Strasse);
                }
                if (!string.IsNullOrWhiteSpace(scope.praxis.PlzOrt))
                {
                    addressParts.Add(scope.praxis.PlzOrt);
                }
                // Only non-blank parts are joined, so there is never a leading or trailing bullet:
                // Strasse and PlzOrt give "Strasse  •  PlzOrt", one part alone prints unchanged,
                // and none skips the line.
                string addressLine = string.Join("  •  ", addressParts);
                if (!string.IsNullOrWhiteSpace(addressLine))
                {
                    addrCol.Item().PaddingTop(1).AlignCenter().Text(addressLine)
                        .FontFamily(typo.FooterFont)
                        .FontSize(Math.Clamp(typo.FooterSize - 0.5f, 5f, 7.5f))
                        .FontColor(typo.FooterColor);
                }

                var contactParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(scope.praxis.Telefon))
                {
                    contactParts.Add("Tel: " + scope.praxis.Telefon);
                }
                if (!string.IsNullOrWhiteSpace(scope.praxis.Email))
                {
                    contactParts.Add(scope.praxis.Email);
                }
                if (!string.IsNullOrWhiteSpace(scope.praxis.Webseite))
                {
                    contactParts.Add(scope.praxis.Webseite);
                }
                // Telephone, email and website follow the same rule with a pipe separator, and an
                // empty result suppresses the contact line.
                string contactLine = string.Join("  |  ", contactParts);
                if (!string.IsNullOrWhiteSpace(contactLine))
                {
                    addrCol.Item().PaddingTop(1).AlignCenter().Text(contactLine)
                        .FontFamily(typo.FooterFont)
                        .FontSize(Math.Clamp(typo.FooterSize - 0.5f, 5f, 7.5f))
                        .FontColor(typo.FooterColor);
                }
            }
        }

        /// <summary>
        /// Plain state bag for the patient record export; the caller fills the public fields before
        /// any method runs, and the merge step reads targetPath and tempExtractionDir from it.
        /// </summary>
        private sealed class PatientenakteExportContext
        {
            public PdfGenerationService service;
            public string fontModern;
            public string targetPath;
            public string tempExtractionDir;
            public PracticeSettingsModel praxis;
            public PatientEntity patient;
            public string primaryColor;
            public string colorLine;

            /// <summary>
            /// Used when there is nothing to merge: builds a single notice page and writes it to
            /// targetPath through the safe-write helper.
            /// </summary>
            internal void GenerateEmptyRecordPdf()
            {
                QuestPdfMarkdownHelper.GeneratePdfSafe(Document.Create(ComposeEmptyDocument), targetPath);
            }

            internal void ComposeEmptyDocument(IDocumentContainer container)
            {
                container.Page(ComposeEmptyPage);
            }

            internal void ComposeEmptyPage(PageDescriptor page)
            {
                // In sandbox mode a large rotated watermark is drawn on the page background,
                // behind the content.
                if (service._databaseService.IsSandboxMode)
                {
                    page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST")
                        .FontSize(100)
                        .FontColor(Colors.Red.Lighten4)
                        .SemiBold();
                }
                page.Margin(1.5f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontFamily(fontModern));
                page.Content().Text("Die Patientenakte enthält noch keine Einträge.");
            }

            internal void ComposeHeader(ColumnDescriptor header)
            {
                // Delegates to the service's shared header builder with the record title and
                // patient name, passing the remaining arguments as literals.
                service.BuildCustomHeader(header, praxis, "PATIENTENAKTE", "Patient/in: " + patient.Vorname + " " + patient.Nachname, "", primaryColor, 18f, 1f, false, null);
            }
        }

        /// <summary>
        /// Merges the rendered notes and their attachment files into the final record PDF.
        /// </summary>
        private sealed class PatientenakteMergeContext
        {
            /// <summary>
            /// Each entry holds a note as Item1, and Item4 is read here as the list of attachment
            /// PDF paths that follow that note.
            /// </summary>
            public List<(PatientNoteEntity, string, List<string>, List<string>)> processedDokus;
            public PatientenakteExportContext export;

            internal void MergeDokusIntoPdf()
            {
                using (var merged = new PdfDocument())
                {
                    foreach (var entry in processedDokus)
                    {
                        var dokuState = new NotePageScope();
                        dokuState.merge = this;
                        dokuState.item = entry;

                        // A fresh GUID name per note keeps the temporary renders in the extraction
                        // directory from overwriting each other.
                        string dokuPath = Path.Combine(export.tempExtractionDir, $"Doku_{Guid.NewGuid():N}.pdf");
                        Document.Create(dokuState.ComposeNoteDocument).GeneratePdf(dokuPath);

                        // Import mode lets PdfSharp copy pages from this file into the merged
                        // document.
                        using (PdfDocument dokuPdf = PdfReader.Open(dokuPath, PdfDocumentOpenMode.Import))
                        {
                            for (int i = 0; i < dokuPdf.PageCount; i++)
                            {
                                merged.AddPage(dokuPdf.Pages[i]);
                            }
                        }

                        // Attachment pages go right after their note's pages; an attachment that
                        // cannot be opened is skipped and the export carries on.
                        foreach (string attachmentPath in dokuState.item.Item4)
                        {
                            try
                            {
                                using (PdfDocument attachment = PdfReader.Open(attachmentPath, PdfDocumentOpenMode.Import))
                                {
                                    for (int i = 0; i < attachment.PageCount; i++)
                                    {
                                        merged.AddPage(attachment.Pages[i]);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Numbering runs only after all pages are merged, because each label needs the
                    // final page count.
                    var font = new XFont("Segoe UI", 9d);
                    for (int n = 0; n < merged.PageCount; n++)
                    {
                        PdfPage page = merged.Pages[n];
                        using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        {
                            string label = $"Seite {n + 1} von {merged.PageCount}";
                            // The text box spans from the left edge to 40 points short of the
                            // right and sits 30 to 10 points above the bottom, e.g. on A4 (595 ×
                            // 842) from x 0–555, y 812–832, so the bottom-right-aligned label ends
                            // 40 points from the right and 10 from the bottom.
                            double width = page.Width.Point - 40d;
                            double top = page.Height.Point - 30d;
                            gfx.DrawString(label, font, XBrushes.Gray, new XRect(0d, top, width, 20d), XStringFormats.BottomRight);
                        }
                    }

                    using (var stream = new MemoryStream())
                    {
                        // Passing false keeps the stream open so ToArray can read the saved bytes,
                        // which then go to the target path in a single write.
                        merged.Save(stream, false);
                        SafeFile.WritePdfBytesSafe(export.targetPath, stream.ToArray());
                    }
                }
            }
        }
    }
}

/*
 * Lays out a one-patient A6 handout with QuestPDF and writes it to targetPath. The page has a
 * header with the practice logo and issue date, then the patient name, an optional hint block and
 * an optional billing justification. After those come one bordered block per selected plan item
 * and a footer with the practice's contact details. The whole layout is declared inside
 * Document.Create's nested lambdas and is only handed to QuestPdfMarkdownHelper.GeneratePdfSafe at
 * the end. Fonts, sizes and colours come from one ResolvePdfTypography result plus the colour
 * strings passed in. The RezeptItem helpers prepare each item's dosage, description and link
 * before it is drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Reads the practice settings, the patient, data.Ausstellungsdatum and
        /// data.ShowLinksAsQrCode, and uses the first plan item's justification through
        /// quartalItem. The item blocks appear in the order of selectedItems.
        /// </summary>
        private void GenerateDocument(string targetPath, PracticeSettingsModel praxis, PatientEntity patient, RezeptData data, List<PlanItem> selectedItems, string fF, int iN, string qSd, string qZ, string qB, string qE, PlanItem? quartalItem, string currentQuartal, string freigabeNumberOverride, string primaryColor, string colorTextMuted, string colorLine, string colorTextMain)
        {
            // Debug.WriteLine is conditional on DEBUG, so these existence checks for the target
            // file and folder only appear in debug builds.
            System.Diagnostics.Debug.WriteLine($"[PDF-DEBUG] targetPath: {targetPath}, Existiert: {File.Exists(targetPath)}");
            System.Diagnostics.Debug.WriteLine($"[PDF-DEBUG] FullDirectoryPath: {data.FullDirectoryPath}, Existiert: {Directory.Exists(data.FullDirectoryPath)}");

            // Only the layout is declared here; the document is produced by the GeneratePdfSafe
            // call at the end of the method.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Sandbox-Modus Wasserzeichen (nur sichtbar bei IsSandboxMode, reine Testumgebung).
                    if (_databaseService.IsSandboxMode)
                    {
                        // Background content is drawn behind the page content, so this rotated red
                        // marker never covers text.
                        page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST").FontSize(100).SemiBold().FontColor(Colors.Red.Lighten4);
                    }
                    // Resolved once for the page; every later typo.* size, font and colour comes
                    // from this result.
                    var typo = ResolvePdfTypography(praxis, 16f, 10f, 8f, 6.5f);
                    // A6 is about 297.6 pt wide, so the two 0.4 inch (28.8 pt) side margins leave
                    // roughly 240 pt for content. The larger bottom margin gives the footer more
                    // room.
                    page.Size(PageSizes.A6); page.MarginHorizontal(0.4f, Unit.Inch); page.MarginTop(0.4f, Unit.Inch); page.MarginBottom(0.8f, Unit.Inch);
                    page.PageColor(Colors.White);
                    // Independent of sandbox mode, so a sandboxed TEST-tier practice gets both
                    // background texts.
                    if (praxis.LicenseTier == "TEST") page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("TESTVERSION").SemiBold().FontSize(25).FontColor(Colors.Grey.Lighten3);
                    // Text that sets no style of its own, such as the footer contact name's
                    // weight, inherits this body font, size and colour.
                    page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));
                    
                    page.Content().Column(c =>
                    {

                        // Header with Logo and Patient Data
                        c.Item().Row(headerRow =>
                        {
                            // The logo cell has a fixed height of 60 pt and takes whatever width
                            // the auto-sized date column leaves.
                            headerRow.RelativeItem().Height(60).Layers(layers =>
                            {
                                byte[]? logoBytes = null;
                                // The logo is read only when a path is set and the file exists.
                                if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
                                {
                                    try
                                    {
                                        // FileShare.ReadWrite lets the file be read while another
                                        // process still holds it open. Any read error leaves
                                        // logoBytes null, and the header is then drawn without a
                                        // logo.
                                        using var logoStream = new FileStream(praxis.LogoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                        using var logoBuffer = new MemoryStream();
                                        logoStream.CopyTo(logoBuffer);
                                        logoBytes = logoBuffer.ToArray();
                                    }
                                    catch { }
                                }

                                // The empty primary layer stretches to fill the cell and fixes its
                                // size; the logo is drawn as an overlay on top of it.
                                layers.PrimaryLayer().ExtendHorizontal().ExtendVertical();
                                if (logoBytes != null)
                                {
                                    layers.Layer().ExtendHorizontal().ExtendVertical().Element(logoContainer =>
                                    {
                                        float scale = (float)praxis.LogoScaleRezept;
                                        // A zero, negative or NaN scale falls back to 1. For
                                        // example, a scale of 0.8 gives a logo width of 150 × 0.8
                                        // = 120 pt.
                                        float effectiveScale = scale > 0f ? scale : 1f;
                                        float logoWidth = 150f * effectiveScale;
                                        float rawOffsetX = (float)praxis.LogoOffsetRezeptX;
                                        float rawOffsetY = (float)praxis.LogoOffsetRezeptY;
                                        // Non-finite offsets are reset to 0 so that the clamping
                                        // below always gets a real number.
                                        float offsetX = float.IsNaN(rawOffsetX) || float.IsInfinity(rawOffsetX) ? 0f : rawOffsetX;
                                        float offsetY = float.IsNaN(rawOffsetY) || float.IsInfinity(rawOffsetY) ? 0f : rawOffsetY;
                                        float areaWidth = 269.3f;
                                        float areaHeight = 60f;
                                        // Left is clamped to 0…259.3 and top to 0…50, so at least
                                        // 10 pt of the area remains. For example, offsetX 300
                                        // becomes left 259.3, which makes availableWidth 10 and
                                        // maxWidth min(150, 10) = 10.
                                        float left = Math.Max(0f, Math.Min(offsetX, areaWidth - 10f));
                                        float top = Math.Max(0f, Math.Min(offsetY, areaHeight - 10f));
                                        float availableWidth = areaWidth - left;
                                        float maxWidth = Math.Min(logoWidth, availableWidth);
                                        // With top at most 50 this is always at least 10 pt, and
                                        // the 1 pt floor never takes effect.
                                        float maxHeight = Math.Max(1f, areaHeight - top);
                                        // The header cell can be narrower than areaWidth, so the
                                        // logo block is scaled down when it does not fit.
                                        logoContainer.ScaleToFit().PaddingLeft(left).PaddingTop(top).MaxWidth(maxWidth).MaxHeight(maxHeight).Image(logoBytes);
                                    });
                                }
                            });

                            // The date column is as wide as its text and right-aligned, showing
                            // the date as day.month.four-digit year.
                            headerRow.AutoItem().Column(dateCol =>
                            {
                                dateCol.Item().Text("DATUM").FontSize(5).FontColor(colorTextMuted).SemiBold().AlignRight();
                                dateCol.Item().Text(data.Ausstellungsdatum.ToString("dd.MM.yyyy")).FontSize(7.5f).FontColor(colorTextMain).SemiBold().AlignRight();
                            });
                        });

                        // The patient is named as "Nachname, Vorname", one size above body text.
                        c.Item().PaddingBottom(8).AlignMiddle().Row(row =>
                        {
                            row.AutoItem().AlignMiddle().PaddingRight(8).Text("Für:").FontSize(9.5f).FontColor(colorTextMuted);
                            row.RelativeItem().AlignMiddle().Text($"{patient.Nachname}, {patient.Vorname}")
                               .FontSize(typo.BodySize + 1).SemiBold().FontFamily(typo.BodyFont).FontColor(typo.BodyColor);
                        });
                        
                        // Affiliations (Daneben/Zusätzlich)
                        string? textToUse = null;
                        // An active removal-assistance setting takes priority over the patient's
                        // affiliations. A blank practice text is replaced by the built-in German
                        // sentence.
                        if (praxis.IsRemovalAssistanceActive)
                        {
                            textToUse = praxis.RemovalAssistanceText;
                            if (string.IsNullOrWhiteSpace(textToUse)) textToUse = "Bitte denken Sie daran, dass Sie im Rahmen der Therapie ggf. einer Entstörung und/oder fachlichen Beratung anlässlich der Ausschleichung bei "; 
                        }
                        else if (patient.Affiliations != null && patient.Affiliations.Count > 0)
                        {
                            // Only the first active affiliation of each type is used. The type
                            // match is exact and case-sensitive, and null entries are skipped
                            // through a?.
                            var daneben = patient.Affiliations.Where(a => a?.Type == "Daneben" && a?.IsActive == true).FirstOrDefault();
                            var zusaetzlich = patient.Affiliations.Where(a => a?.Type == "Zusätzlich" && a?.IsActive == true).FirstOrDefault();
                            string? aff2 = daneben != null ? $"Bitte denken Sie daran, dass Sie im Rahmen der Therapie ggf. einer Entstörung und/oder fachlichen Beratung anlässlich der Ausschleichung bei {daneben.Name} ({daneben.Occupation}) benötigen." : null;
                            string? aff1 = zusaetzlich != null ? $"Bitte denken Sie daran, dass Sie im Rahmen der Therapie ggf. einer Entstörung und/oder fachlichen Beratung anlässlich der Ausschleichung bei {zusaetzlich.Name} ({zusaetzlich.Occupation}) benötigen." : null;
                            // "Zusätzlich" wins over "Daneben": a patient with both gets only the
                            // Zusätzlich sentence.
                            textToUse = !string.IsNullOrWhiteSpace(aff1) ? aff1 : aff2;
                        }

                        // The hint block with its heading is left out completely when no text
                        // results.
                        if (!string.IsNullOrWhiteSpace(textToUse))
                        {
                            c.Item().Column(affCol => 
                            {
                               affCol.Item().PaddingBottom(4).Row(r => 
                               {
                                   r.AutoItem().PaddingRight(4).Text("💡").FontSize(9);
                                   r.RelativeItem().AlignMiddle().Text("Hinweise & Empfehlungen").SemiBold().FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                               });
                               // The text size is body size minus 0.5 with a floor of 7.5. For
                               // example, a body size of 10 gives 9.5, and a body size of 7 gives
                               // 7.5.
                               affCol.Item().DefaultTextStyle(x => x.FontSize(Math.Max(7.5f, typo.BodySize - 0.5f)).FontFamily(typo.BodyFont).FontColor(colorTextMuted).LineHeight(1.4f))
                                     .Text(t => QuestPdfMarkdownHelper.MarkdownText(t, textToUse!, colorTextMuted));
                            });
                        }

                        // The null-conditional check covers both a missing quartalItem and a blank
                        // field 17, so the dereference below only runs when the text exists.
                        if (!string.IsNullOrWhiteSpace(quartalItem?.AbrechnungsbegruendungNr17))
                        {
                            c.Item().PaddingBottom(4).Column(nrCol =>
                            {
                                nrCol.Item().Row(r => { r.AutoItem().PaddingRight(4).Text("*").SemiBold().FontSize(8); r.RelativeItem().AlignMiddle().Text("Leistungsbegründung (Feld 17):").SemiBold().FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor); });
                                nrCol.Item().PaddingLeft(10).Text(quartalItem.AbrechnungsbegruendungNr17.Trim())
                                    .FontSize(Math.Max(7.5f, typo.BodySize - 0.5f)).FontFamily(typo.BodyFont).FontColor(typo.BodyColor).LineHeight(1.35f);
                            });
                        }

                        c.Item().Column(itemsCol => 
                        {
                            // Each selected item becomes its own block below the header sections.
                            foreach (var item in selectedItems)
                            {
                                string shortDosRight;
                                string longDosBottom;
                                // Splits the dosage into three outputs: a display form used for
                                // de-duplicating the description, a short text for the right
                                // column, and a long text shown under the title.
                                RezeptItem.SplitPlanDosierungForDisplay(item.Dosierung, item.Subtitle, out string dosDisplay, out shortDosRight, out longDosBottom);

                                // PZN and quantity appear only for items whose ItemType is exactly
                                // "Medication".
                                bool hasPzn = item.ItemType == "Medication" && !string.IsNullOrWhiteSpace(item.PZN);
                                bool hasMenge = item.ItemType == "Medication" && !string.IsNullOrWhiteSpace(item.Menge);
                                // The right column is created when there is a PZN or a short
                                // dosage. A QR code alone does not create it.
                                bool hasRightCol = hasPzn || !string.IsNullOrWhiteSpace(shortDosRight);

                                // Lines of the description that repeat the dosage display are
                                // filtered out, so the dosage does not appear twice.
                                string cleanDesc = RezeptItem.RemoveDuplicateLines(item.Description ?? string.Empty, dosDisplay);
                                string effectiveLink = RezeptItem.ResolveEffectiveLink(item.Link, cleanDesc);
                                // A QR code is attempted only when QR display is enabled and a
                                // link resolves. Null or empty bytes leave hasQr false, and the
                                // text link below is used instead.
                                byte[]? qrBytes = data.ShowLinksAsQrCode && !string.IsNullOrWhiteSpace(effectiveLink)
                                    ? RezeptItem.TryGenerateQrPngBytes(effectiveLink)
                                    : null;
                                bool hasQr = qrBytes is { Length: > 0 };
                                // The text link uses item.Link, not effectiveLink, and is skipped
                                // when the description already contains it (ignoring case), as
                                // well as whenever a QR code is shown.
                                string textLink = (!hasQr && !string.IsNullOrWhiteSpace(item.Link) && !cleanDesc.Contains(item.Link.Trim(), StringComparison.OrdinalIgnoreCase))
                                    ? ("Shop / Info: " + item.Link.Trim())
                                    : string.Empty;

                                // Umfangreiche Items dürfen über die Seite umbrechen,
                                // kleinere Blöcke werden zusammengehalten.
                                //   Geschätzte Zeilenzahl pro Item (Titel + Beschreibung + Dosierung).
                                int estimatedLines = 3 /* Titel+Rand */
                                    + ((int)((cleanDesc?.Length ?? 0) / 65)) + (cleanDesc?.Count(ch => ch == '\n') ?? 0)
                                    + ((int)((longDosBottom?.Length ?? 0) / 65)) + (longDosBottom?.Count(ch => ch == '\n') ?? 0);
                                // Roughly 65 characters count as one line, and each newline adds
                                // one more. For example, a 1,000-character description with no
                                // newlines gives 3 + 15 = 18, which is kept together; at 1,040
                                // characters the estimate is 19, so the block may split.
                                bool wrapsAcrossPages = estimatedLines > 18;
                                var itemContainer = itemsCol.Item();
                                // ShowEntire keeps a short block on one page, moving it to the
                                // next page rather than splitting it.
                                if (!wrapsAcrossPages) itemContainer = itemContainer.ShowEntire();
                                // A 2 pt left border in the primary colour marks each item; the 12
                                // pt bottom padding separates consecutive items.
                                itemContainer.PaddingBottom(12).BorderLeft(2).BorderColor(primaryColor).PaddingLeft(10).Column(c => 
                                {
                                    // Kategorie-Kopf anzeigen, außer bei Ordnungstherapie.
                                    bool isOrdner = !string.IsNullOrWhiteSpace(item.Kategorie)
                                                    && string.Equals(item.Kategorie.Trim(), "Ordnungstherapie", StringComparison.OrdinalIgnoreCase);
                                    // The category heading is shown uppercase unless it is blank
                                    // or equals "Ordnungstherapie" after trimming, ignoring case.
                                    if (!string.IsNullOrWhiteSpace(item.Kategorie) && !isOrdner)
                                    {
                                        c.Item()
                                         .PaddingBottom(2)
                                         .Text(item.Kategorie.ToUpper())
                                         .FontSize(6.5f)
                                         .SemiBold()
                                         .FontColor(colorTextMuted)
                                         .LetterSpacing(0.05f);
                                    }

                                    c.Item().Row(titleRow =>
                                    {
                                         // With a right column the title takes 1.75 parts of the
                                         // width to the column's 1 part. The 10 pt gap is added
                                         // only when something sits to the right of the title.
                                         titleRow.RelativeItem(hasRightCol ? 1.75f : 1f)
                                                 .PaddingRight((hasRightCol || hasQr) ? 10 : 0)
                                                 .Column(titleCol =>
                                                 {
                                                         // Quantity appears under the title only for
                                                         // medication items that have one.
                                                         titleCol.Item().Text(item.Title ?? string.Empty)
                                                             .FontSize(typo.SubSize).SemiBold().FontColor(typo.SubColor).FontFamily(typo.SubFont);
                                                         if (hasMenge)
                                                         {
                                                             titleCol.Item().PaddingTop(1)
                                                                 .Text("Menge: " + item.Menge)
                                                                 .FontSize(8.5f).FontColor(colorTextMuted);
                                                         }
                                                 });

                                        if (hasRightCol)
                                        {
                                            // The PZN and the short dosage stack at the top right
                                            // of the title row.
                                            titleRow.RelativeItem().AlignRight().AlignTop().Column(dosCol =>
                                            {
                                                if (hasPzn)
                                                {
                                                    dosCol.Item().AlignRight()
                                                          .Text($"PZN: {item.PZN}")
                                                          .FontSize(7.5f).FontColor(colorTextMuted);
                                                }

                                                if (!string.IsNullOrWhiteSpace(shortDosRight))
                                                {
                                                    dosCol.Item().PaddingTop(1).AlignRight()
                                                          .Text(shortDosRight)
                                                          .FontSize(typo.BodySize).SemiBold().FontColor(typo.SubColor).FontFamily(typo.BodyFont);
                                                }
                                            });
                                        }

                                        if (hasQr)
                                        {
                                            // The QR code sits in a fixed 32 pt slot; after the 6
                                            // pt left padding the image itself is about 26 pt
                                            // wide.
                                            titleRow.ConstantItem(32).PaddingLeft(6).AlignRight().AlignTop().Image(qrBytes!);
                                        }
                                    });

                                    // Long dosage text gets its own full-width line below the
                                    // title row instead of the right column.
                                    if (!string.IsNullOrWhiteSpace(longDosBottom))
                                    {
                                        c.Item().PaddingTop(3)
                                              .Text(longDosBottom)
                                              .FontSize(typo.BodySize).SemiBold().FontColor(typo.SubColor).FontFamily(typo.BodyFont).LineHeight(1.35f);
                                    }

                                    // The cleaned description is rendered through the markdown
                                    // helper, using the body style set just before.
                                    if (!string.IsNullOrWhiteSpace(cleanDesc))
                                    {
                                        c.Item().PaddingTop(4)
                                            .DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor).LineHeight(1.4f))
                                            .Text(t => QuestPdfMarkdownHelper.MarkdownText(t, cleanDesc, typo.BodyColor));
                                    }

                                    // Shown in small italics only when no QR code replaced the
                                    // link.
                                    if (!string.IsNullOrWhiteSpace(textLink))
                                    {
                                        c.Item().PaddingTop(2)
                                              .Text(textLink)
                                              .FontSize(7.5f).Italic().FontColor(colorTextMuted);
                                    }

                                });
                            }
                        });
                    });

                    // The footer is inset a further 0.2 inch on each side and starts with a 0.5 pt
                    // high rule in the line colour.
                    page.Footer().PaddingHorizontal(0.2f, Unit.Inch).PaddingTop(4).Column(f => 
                    {
                        f.Item().Height(0.5f).Background(colorLine);

                        f.Item().PaddingTop(8).Column(addrCol => 
                        {
                            // The owner's name is shown when the practice name is blank.
                            var contact = !string.IsNullOrWhiteSpace(praxis.PraxisName) ? praxis.PraxisName : praxis.Inhaber;
                            addrCol.Item().AlignCenter().Text(contact).SemiBold().FontFamily(typo.FooterFont).FontSize(typo.FooterSize + 1).FontColor(typo.TitleColor);
                            
                            var street = new List<string>();
                            if (!string.IsNullOrWhiteSpace(praxis.Strasse)) street.Add(praxis.Strasse);
                            if (!string.IsNullOrWhiteSpace(praxis.PlzOrt)) street.Add(praxis.PlzOrt);
                            // Street and city are joined with a bullet; the line is dropped when
                            // both are blank.
                            string addrLine = string.Join("  •  ", street);
                            if (!string.IsNullOrWhiteSpace(addrLine))
                                addrCol.Item().PaddingTop(2).AlignCenter().Text(addrLine).FontSize(typo.FooterSize).FontFamily(typo.FooterFont).FontColor(typo.FooterColor);
                            
                            var communication = new List<string>();
                            if (!string.IsNullOrWhiteSpace(praxis.Telefon)) communication.Add("Tel: " + praxis.Telefon);
                            if (!string.IsNullOrWhiteSpace(praxis.Email)) communication.Add("" + praxis.Email);
                            if (!string.IsNullOrWhiteSpace(praxis.Webseite)) communication.Add("" + praxis.Webseite);
                            // Phone, email and website are joined with a pipe, and only the phone
                            // has a label. An empty result omits the line.
                            string commLine = string.Join("  |  ", communication);

                            if (!string.IsNullOrWhiteSpace(commLine))
                                addrCol.Item().PaddingTop(2).AlignCenter().Text(commLine).FontSize(typo.FooterSize).FontFamily(typo.FooterFont).FontColor(typo.FooterColor);
                        });
                    });
                });
            });
            // The declared document is handed to the helper, which produces the file at
            // targetPath.
            QuestPdfMarkdownHelper.GeneratePdfSafe(document, targetPath);
        }
    }
}

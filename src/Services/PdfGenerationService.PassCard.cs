/*
 * Renders a printable A4 pass card for a patient, with a summary box, one table row per session,
 * and an optional notice block with a booking QR code, and writes it to the given path. The method
 * first deep-copies the live practice settings and applies the card's profile only to that copy.
 * Layout uses the copy (header, footer, typography), while the booking link, form of address and
 * license watermark are still read from the live settings. Whether a QR code appears depends on
 * the online-booking settings and, as a fallback, on a scan of all appointments. The finished
 * QuestPDF document is handed to a shared helper that writes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// The method only awaits the appointment lookup used to decide on the QR code. Everything
        /// else, including layout, runs synchronously inside the QuestPDF callbacks.
        /// </summary>
        public async Task GeneratePassCardPdfAsync(string targetPath, PassCardModel card, PatientEntity patient)
        {
            // A bare file name gives a null or empty directory, so creation is skipped and the
            // file goes to the working directory.
            string? dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            // Zentrale Quelle der Praxisdaten
            PracticeSettingsModel livePraxis = GetPraxisSettings();

            // Deep-Copy: Profildaten (z. B. Feng-Shui) dürfen die Daten der Hauptpraxis nicht überschreiben.
            PracticeSettingsModel effectivePraxis;
            // The JSON round trip gives a copy that shares no nested objects with livePraxis, so
            // applying a profile later cannot change the main practice data.
            try
            {
                string cloneJson = System.Text.Json.JsonSerializer.Serialize(livePraxis);
                effectivePraxis = System.Text.Json.JsonSerializer.Deserialize<PracticeSettingsModel>(cloneJson) ?? new PracticeSettingsModel();
            }
            catch
            {
                // If serialization fails, the fallback copies only the properties listed here, one
                // by one. Any property not listed keeps its default value in the copy.
                effectivePraxis = new PracticeSettingsModel
                {
                    PraxisName = livePraxis.PraxisName,
                    PraxisZusatz = livePraxis.PraxisZusatz,
                    Strasse = livePraxis.Strasse,
                    PlzOrt = livePraxis.PlzOrt,
                    Telefon = livePraxis.Telefon,
                    Email = livePraxis.Email,
                    Webseite = livePraxis.Webseite,
                    Bank = livePraxis.Bank,
                    Iban = livePraxis.Iban,
                    Bic = livePraxis.Bic,
                    Finanzamt = livePraxis.Finanzamt,
                    Steuernummer = livePraxis.Steuernummer,
                    Inhaber = livePraxis.Inhaber,
                    LogoPath = livePraxis.LogoPath,
                    PdfColor = livePraxis.PdfColor,
                    FontDocumentTitle = livePraxis.FontDocumentTitle,
                    SizeDocumentTitle = livePraxis.SizeDocumentTitle,
                    ColorDocumentTitle = livePraxis.ColorDocumentTitle,
                    FontSubtitle = livePraxis.FontSubtitle,
                    SizeSubtitle = livePraxis.SizeSubtitle,
                    ColorSubtitle = livePraxis.ColorSubtitle,
                    FontBodyText = livePraxis.FontBodyText,
                    SizeBodyText = livePraxis.SizeBodyText,
                    ColorBodyText = livePraxis.ColorBodyText,
                    FontCompanyName = livePraxis.FontCompanyName,
                    FontAddress = livePraxis.FontAddress,
                    SizeAddress = livePraxis.SizeAddress,
                    ColorAddress = livePraxis.ColorAddress,
                    LogoScale = livePraxis.LogoScale,
                    LogoOffsetX = livePraxis.LogoOffsetX,
                    LogoOffsetY = livePraxis.LogoOffsetY,
                    ZusatzProfile = livePraxis.ZusatzProfile
                };
            }

            // Wenn die Karte an ein Profil (z. B. Feng-Shui) gebunden ist, das Profil für Zeile/Inhaber verwenden
            if (!string.IsNullOrWhiteSpace(card.ProfilId) && !string.Equals(card.ProfilId, "MAIN", StringComparison.OrdinalIgnoreCase))
            {
                // A throwaway InvoiceEntity is built only to carry ProfilId into the shared
                // profile helper. The helper receives effectivePraxis, the copy, and not
                // livePraxis.
                ApplyProfileData(effectivePraxis, new InvoiceEntity { ProfilId = card.ProfilId });
            }

            // The defaults passed here (16 title, 10.5 subtitle, 9 body, 7.5 footer) feed the
            // typography resolver, so header and body sizes follow the profile-adjusted copy.
            PdfTypography typo = ResolvePdfTypography(effectivePraxis, defaultTitleSize: 16, defaultSubSize: 10.5f, defaultBodySize: 9, defaultFooterSize: 7.5f);
            string accent = GetSafeColor(typo.SubColor, "#3A5A40"); // Auch für 8-stellige Hex-Codes abfangen
            // A nine-character colour loses the two characters after the hash, so "#FF3A5A40"
            // becomes "#3A5A40". This plain form is embedded in the SVG below, while QuestPDF
            // calls keep the full accent value.
            string accentHex = accent.Length == 9 ? "#" + accent.Substring(3) : accent;
            // A reserved slug takes priority over the normal booking slug. Both are trimmed, and
            // an unset value yields an empty string, which later suppresses the booking URL.
            string bookingLinkSlug = (!string.IsNullOrWhiteSpace(livePraxis.OnlineBooking?.ReservedSlug)
                ? livePraxis.OnlineBooking.ReservedSlug.Trim()
                : (livePraxis.OnlineBooking?.BookingLinkSlug ?? string.Empty).Trim());

            // Main text uses the resolved body colour, while muted labels and grid lines use the
            // fixed colours below.
            string colorTextMain = typo.BodyColor;
            string colorTextMuted = "#666666";
            string colorLine = "#EAE6DF";

            // The informal form is the default unless the practice standard is "Sie", compared
            // case-insensitively. A patient flagged AlwaysFormal overrides the informal default.
            bool useFriendlyYou = !string.Equals(livePraxis.StandardAnsprache, "Sie", StringComparison.OrdinalIgnoreCase);
            if (useFriendlyYou && patient?.AlwaysFormal == true) useFriendlyYou = false;
            // isSie is simply the inverse of useFriendlyYou. It only selects the wording of the
            // notice lines in the code block.
            bool isSie = useFriendlyYou ? false : true;

            // Trim removes the leading space when Titel is empty. If all three parts are empty,
            // the result is empty and the next line falls back to DisplayName, or "Unbekannt" when
            // there is no patient.
            string titelName = patient != null ? $"{patient.Titel} {patient.Vorname} {patient.Nachname}".Trim() : string.Empty;
            string holderName = string.IsNullOrWhiteSpace(titelName) ? (patient?.DisplayName ?? "Unbekannt") : titelName;

            string cardTitle = string.IsNullOrWhiteSpace(card.Title) ? "Mehrfachkarte" : card.Title.Trim();
            // The table always has at least one row: a TotalSessions of 0 or below renders a
            // single slot, and the summary shows "x / 1".
            int total = Math.Max(1, card.TotalSessions);
            var slots = card.StampSlots;

            // The issue line is extended with the invoice number only for prepaid cards that have
            // one. The amount is appended only when it is above zero and is formatted N2 in the
            // current culture, e.g. 250 becomes "250,00 €" under German settings.
            string issuedMeta = $"Ausgestellt am {card.CreatedAt:dd.MM.yyyy}";
            if (card.IsPrepaid && !string.IsNullOrWhiteSpace(card.LinkedInvoiceNumber))
            {
                issuedMeta += $" · Rechnung {card.LinkedInvoiceNumber}";
                if (card.PrepaidTotalAmount > 0m) issuedMeta += $" ({card.PrepaidTotalAmount:N2} €)";
            }

            // A 24×24 SVG with a white circle and a check stroke, both in the stripped accent
            // colour. It is drawn in the last cell of every row, whether the slot is used or open.
            string checkSvg = $"<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\">" +
                              $"<circle cx=\"12\" cy=\"12\" r=\"10\" fill=\"#FFFFFF\" stroke=\"{accentHex}\" stroke-width=\"1.8\"/>" +
                              $"<path d=\"M7.5 12.5 L10.6 15.6 L16.8 9.0\" fill=\"none\" stroke=\"{accentHex}\" stroke-width=\"2.3\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>" +
                              $"</svg>";

            // Active online booking shows the QR code directly. Otherwise, the appointments are
            // checked below, but only when a slug exists and a database service is available.
            bool showBookingQr = livePraxis.OnlineBooking?.IsActive == true;
            if (!showBookingQr
                && !string.IsNullOrWhiteSpace(bookingLinkSlug)
                && _databaseService != null)
            {
                try
                {
                    // All appointments are loaded and the QR is enabled if any non-proposal group
                    // course is published online and starts today or later. Comparing against
                    // midnight means a course earlier today still counts.
                    var appts = await _databaseService.GetAllAppointmentsAsync();
                    var today = DateTime.Today;
                    showBookingQr = appts != null && appts.Any(a =>
                        a != null
                        && a.IsGroupCourse
                        && a.PublishCourseOnline
                        && !a.IsProposal
                        && a.StartTime >= today);
                }
                catch
                {
                    /* Lesefehler: Karte ohne Buchungs-QR */
                }
            }

            // The URL exists only when the QR is allowed and a slug is present. With active
            // booking but an empty slug, no URL is built and no QR appears.
            string bookingUrl = (showBookingQr && !string.IsNullOrWhiteSpace(bookingLinkSlug))
                                    ? $"https://buchung.praxis-portal.example/{bookingLinkSlug}"
                                    : string.Empty;

            byte[]? qrBytes = null;
            if (!string.IsNullOrWhiteSpace(bookingUrl))
            {
                try
                {
                    using var qrGen = new QRCoder.QRCodeGenerator();
                    // ECC level M is the error-correction level for the code. GetGraphic(6)
                    // renders six pixels per module into PNG bytes.
                    using var qrData = qrGen.CreateQrCode(bookingUrl, QRCoder.QRCodeGenerator.ECCLevel.M);
                    using var qr = new QRCoder.PngByteQRCode(qrData);
                    qrBytes = qr.GetGraphic(6);
                }
                catch { }
            }

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // A4 with 1 cm margins on top and sides and 1.2 cm at the bottom. The content
                    // area below adds another 1 cm of horizontal padding.
                    page.Size(PageSizes.A4);
                    page.MarginTop(1, Unit.Centimetre);
                    page.MarginBottom(1.2f, Unit.Centimetre);
                    page.MarginLeft(1, Unit.Centimetre);
                    page.MarginRight(1, Unit.Centimetre);

                    page.PageColor(Colors.White);

                    // This default text style applies to every text element on the page, unless
                    // the element sets its own size, font or colour.
                    page.DefaultTextStyle(x => x
                        .FontSize((float)typo.BodySize)
                        .FontFamily(typo.BodyFont)
                        .FontColor(typo.BodyColor));

                    // The watermark is drawn only for the exact, case-sensitive tier value "TEST".
                    // It sits on the background layer, rotated -45° behind the content.
                    if (livePraxis.LicenseTier == "TEST")
                    {
                        page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("TESTVERSION").FontSize(58).SemiBold().FontColor("#12000000");
                    }

                    // The header uses the profile-adjusted copy for practice data. The subtitle
                    // combines the holder name with today's date, not the card's creation date.
                    page.Header().Column(header =>
                        BuildCustomHeader(header, effectivePraxis, "MEHRFACH- & STEMPELKARTE",
                            cardTitle, $"Ausgestellt für {holderName} · Stand: {DateTime.Today:dd.MM.yyyy}", accent, titleSize: 16, horizontalPaddingCm: 1));

                    // The content column stacks, in order: the summary box, the stamp table, and
                    // (only when the card has a code) the notice and QR block.
                    page.Content()
                        .PaddingHorizontal(1, Unit.Centimetre)
                        .PaddingTop(12)
                        .Column(col =>
                    {
                        col.Item()
                            .Background("#FAFBF9")
                            .Border(1)
                            .BorderColor(colorLine)
                            .Padding(12)
                            .Row(row =>
                            {
                                // Relative widths 3 and 1.4 split the row so the patient column
                                // gets about 68% (3 of 4.4) and the status box the rest.
                                row.RelativeItem(3).PaddingRight(12).Column(left =>
                                {
                                    left.Item()
                                        .Text("PATIENT/IN")
                                        .FontSize(7.5f)
                                        .SemiBold()
                                        .FontColor(colorTextMuted);

                                    left.Item()
                                        .PaddingTop(2)
                                        .Text(holderName)
                                        .FontSize(11.5f)
                                        .SemiBold()
                                        .FontColor(colorTextMain);

                                    left.Item()
                                        .PaddingTop(3)
                                        .Text("Gültig als persönliche Mehrfachkarte")
                                        .FontSize(8.5f)
                                        .FontColor(colorTextMain);

                                    left.Item()
                                        .PaddingTop(2)
                                        .Text(issuedMeta)
                                        .FontSize(8f)
                                        .FontColor(colorTextMuted);
                                });

                                row.RelativeItem(1.4f)
                                    .Background("#FFFFFF")
                                    .Border(1)
                                    .BorderColor(accent)
                                    .PaddingVertical(8)
                                    .PaddingHorizontal(10)
                                    .AlignCenter().AlignMiddle()
                                    .Column(right =>
                                    {
                                        right.Item()
                                            .AlignCenter()
                                            .Text("AKTUELLER STAND")
                                            .FontSize(7)
                                            .SemiBold()
                                            .FontColor(colorTextMuted);

                                        // UsedCount is shown against the clamped total, so a card
                                        // with zero sessions reads "n / 1".
                                        right.Item()
                                            .AlignCenter()
                                            .PaddingTop(2)
                                            .Text($"{card.UsedCount} / {total}")
                                            .FontSize(15)
                                            .Bold()
                                            .FontColor(accent);

                                        // Only a RemainingCount of exactly zero switches to the
                                        // "fully redeemed" text. Any other value is printed as the
                                        // open count.
                                        right.Item()
                                            .AlignCenter()
                                            .PaddingTop(2)
                                            .Text(card.RemainingCount == 0 ? "Vollständig eingelöst" : $"Noch {card.RemainingCount} offen")
                                            .FontSize(8)
                                            .FontColor(colorTextMain);
                                    });
                            });

                        col.Item()
                            .PaddingTop(16)
                            .Column(stampSection =>
                        {
                            stampSection.Item()
                                .Text("Stempelfelder")
                                .FontSize(11)
                                .SemiBold()
                                .FontFamily(typo.SubFont)
                                .FontColor(accent);

                            stampSection.Item()
                                .PaddingTop(2)
                                .PaddingBottom(8)
                                .Text("Bereits eingelöste Termine sind markiert – freie Felder werden beim Termin vor Ort abgestempelt oder abgezeichnet.")
                                .FontSize(8)
                                .FontColor(colorTextMuted);

                            stampSection.Item()
                                .Table(table =>
                                {
                                    // A fixed 26-point number column is followed by four relative
                                    // columns that share the remaining width equally. This gives
                                    // five columns, matching the five header cells and the five
                                    // cells emitted per row.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.ConstantColumn(26);
                                        for (int c = 0; c < 4; c++)
                                            columns.RelativeColumn();
                                    });

                                    // Header cells must stay in the same order as the per-row
                                    // cells, because QuestPDF fills table cells left to right. A
                                    // table header is repeated when a long table breaks onto
                                    // another page.
                                    table.Header(header =>
                                    {
                                        header.Cell().Background("#FAF8F3").Border(1).BorderColor(colorLine).Padding(5).AlignCenter().Text("#").FontSize(7).SemiBold().FontColor(colorTextMuted);
                                        header.Cell().Background("#FAF8F3").Border(1).BorderColor(colorLine).Padding(5).AlignCenter().Text("Anwendung").FontSize(7).SemiBold().FontColor(colorTextMuted);
                                        header.Cell().Background("#FAF8F3").Border(1).BorderColor(colorLine).Padding(5).AlignCenter().Text("Datum").FontSize(7).SemiBold().FontColor(colorTextMuted);
                                        header.Cell().Background("#FAF8F3").Border(1).BorderColor(colorLine).Padding(5).AlignCenter().Text("Stempel / Abzeichnung").FontSize(7).SemiBold().FontColor(colorTextMuted);
                                        header.Cell().Background("#FAF8F3").Border(1).BorderColor(colorLine).Padding(5).AlignCenter().Text("Therapeut*in").FontSize(7).SemiBold().FontColor(colorTextMuted);
                                    });

                                    // One row per session, up to total. ElementAtOrDefault yields
                                    // null past the end of StampSlots, so missing slots render as
                                    // open rows.
                                    for (int i = 0; i < total; i++)
                                    {
                                        var slot = slots.ElementAtOrDefault(i);
                                        bool used = slot?.IsUsed == true;
                                        // Used rows get a tinted background and a dark stamp
                                        // colour. Open rows stay white with a pale stamp colour.
                                        string bg = used ? "#F0F5F1" : "#FFFFFF";
                                        string stampColor = used ? "#1B4332" : "#A3B8AD";

                                        table.Cell().Background(bg).Border(1).BorderColor(colorLine).PaddingVertical(8).AlignCenter().AlignMiddle()
                                            .Text($"{i + 1}")
                                            .FontSize(8.5f)
                                            .FontColor(used ? accent : colorTextMuted)
                                            .SemiBold();

                                        // The note (initials) appears only for used slots.
                                        // Otherwise a dash is shown.
                                        table.Cell().Background(bg).Border(1).BorderColor(colorLine).PaddingVertical(8).AlignCenter().AlignMiddle()
                                            .Text(used && !string.IsNullOrWhiteSpace(slot?.Note)
                                                ? slot!.Note
                                                : "—")
                                            .FontSize(8.5f)
                                            .FontColor(colorTextMain);

                                        // A used slot with a non-blank date shows that date in the
                                        // main text colour.
                                        if (used && !string.IsNullOrWhiteSpace(slot?.DateShort))
                                        {
                                            table.Cell().Background(bg).Border(1).BorderColor(colorLine).PaddingVertical(8).PaddingHorizontal(4).AlignCenter().AlignMiddle()
                                                .Text(slot!.DateShort)
                                                .FontSize(7.5f)
                                                .FontColor(colorTextMain);
                                        }
                                        else
                                        {
                                            // This covers open slots and used slots with a blank
                                            // date. It prints the slot's date when one is set and
                                            // falls back to a dash only when the slot or its date
                                            // is null. Open rows are greyed.
                                            table.Cell().Background(bg).Border(1).BorderColor(colorLine).PaddingVertical(8).PaddingHorizontal(4).AlignCenter().AlignMiddle()
                                                .Text(slot?.DateShort ?? "—")
                                                .FontSize(7.5f)
                                                .FontColor(used ? colorTextMain : "#A5ADA6");
                                        }

                                        // This fourth cell sits under the "Stempel / Abzeichnung"
                                        // header and shows ✓ or ✗ in the stamp colour.
                                        table.Cell().Background(bg).Border(1).BorderColor(colorLine).PaddingVertical(5).PaddingHorizontal(4).AlignCenter().AlignMiddle()
                                            .Text(used ? "✓" : "✗")
                                            .FontSize(8.5f)
                                            .Bold()
                                            .FontColor(stampColor);

                                        // The fifth cell always draws the check icon and adds a
                                        // caption, "Eingelöst" or "Offen", in the stamp colour.
                                        table.Cell().Background(bg).Border(1).BorderColor(colorLine).PaddingVertical(6).PaddingHorizontal(4).AlignCenter().AlignMiddle()
                                            .AlignCenter().AlignMiddle()
                                            .Column(stampCell =>
                                            {
                                                stampCell.Item()
                                                    .Width(20)
                                                    .Height(20)
                                                    .AlignCenter().AlignMiddle()
                                                    .Svg(checkSvg);

                                                string stampCaption = used ? "Eingelöst" : "Offen";
                                                stampCell.Item()
                                                    .PaddingTop(3)
                                                    .AlignCenter()
                                                    .Text(stampCaption)
                                                    .FontSize(7)
                                                    .SemiBold()
                                                    .FontColor(stampColor);
                                            });
                                    }
                                });
                        });

                        // Without a card code, the whole notice block is skipped, including the QR
                        // code, even when qrBytes exists.
                        if (!string.IsNullOrWhiteSpace(card.Code))
                        {
                            col.Item()
                                .PaddingTop(16)
                                .Background("#FAFBF9")
                                .Border(1.2f)
                                .BorderColor(accent)
                                .Padding(12)
                                .Row(codeRow =>
                                {
                                    codeRow.RelativeItem().Column(noteCol =>
                                    {
                                        noteCol.Item()
                                            .Text(text =>
                                            {
                                                // Each notice line is chosen by isSie and rendered
                                                // as its own line through text.Line. The third line
                                                // is muted.
                                                string noteIntro = isSie
                                                    ? "Hinweis: Bitte halten Sie Ihre Karte zu jedem Termin bereit."
                                                    : "Hinweis: Bitte halte deine Karte zu jedem Termin bereit.";
                                                text.Line(noteIntro).FontSize(8.5f).FontColor(colorTextMain);

                                                string bodyRegardAbzeichnung = isSie
                                                    ? "Nach dem Termin vor Ort wird der jeweilige Stempel bzw. die Abzeichnung ergänzt."
                                                    : "Nach dem Termin vor Ort wird der jeweilige Stempel bzw. die Abzeichnung ergänzt.";
                                                text.Line(bodyRegardAbzeichnung).FontSize(8.5f).FontColor(colorTextMain);

                                                string bodyBelongsTeil = isSie
                                                    ? "Die Karte gehört zu Ihrer Praxis-Dokumentation."
                                                    : "Die Karte gehört zu deiner Praxis-Dokumentation.";
                                                text.Line(bodyBelongsTeil).FontSize(8.5f).FontColor(colorTextMuted);
                                            });
                                    });

                                    // The QR column is added only when PNG generation succeeded.
                                    // As an AutoItem, it takes only its own width and leaves the
                                    // rest to the notice text.
                                    if (qrBytes != null)
                                    {
                                        codeRow.AutoItem().PaddingLeft(12).AlignCenter().Column(qrCol =>
                                        {
                                            // The image is fitted into an 85×85 box under two
                                            // caption lines in small type.
                                            qrCol.Item().AlignCenter().Width(85).Height(85).Image(qrBytes);
                                            qrCol.Item().PaddingTop(4).AlignCenter().Text("Online-Kurse & Buchungsübersicht")
                                                  .FontSize(6.5f).FontColor(accent);

                                            qrCol.Item().AlignCenter().Text("buchung.praxis-portal.example")
                                                  .FontSize(6.5f).FontColor(colorTextMuted);
                                        });
                                    }
                                });
                        }
                    });

                    // The footer also takes the profile-adjusted copy, so footer practice details
                    // match the header.
                    BuildProfessionalFooter(page, effectivePraxis, colorLine, colorTextMuted, false, 1f);
                });
            });

            // The shared helper renders the composed document and writes it to targetPath, whose
            // directory was created at the start.
            QuestPdfMarkdownHelper.GeneratePdfSafe(doc, targetPath);
        }
    }
}

/*
 * Renders practice PDF output: a course participant signature sheet, plus shared helpers that load
 * practice settings, resolve typography, validate colors, map expense categories to tax-form lines
 * and draw a letterhead header. GenerateCourseParticipantsPdfAsync reads the settings through
 * GetPraxisSettings and resolves fonts and colors through ResolvePdfTypography and GetSafeColor.
 * It precomputes every display value into a CourseSheetBuilder and hands that builder's page
 * composer to QuestPDF. The constructor sets QuestPDF's static license and debug settings and
 * PdfSharp's global font resolver, so each new instance touches process-wide state.
 * BuildCustomHeader places an optional logo on a fixed-height band, then adds the title, subtitles
 * and a divider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Assigned in the constructor; GetPraxisSettings does not read it and resolves its own
        /// database service from App.Services instead.
        /// </summary>
        private readonly IDatabaseService _databaseService;

        /// <summary>
        /// Runs all work on the thread pool, so the returned task completes once the file has been
        /// written, and any exception is raised through that task. The row count drives both the
        /// capacity text and the number of blank signature rows.
        /// </summary>
        public Task GenerateCourseParticipantsPdfAsync(AppointmentEntity course, List<CourseParticipantPrintRow> rows, string targetPath, PracticeLocation? location = null)
        {
            return Task.Run(() =>
            {
                // Settings are read once and the same object is used as both the live and the
                // effective practice settings.
                var praxis = GetPraxisSettings();
                // The location comes from an explicit location with a name, joining name, street
                // and postcode/city while skipping blank parts; otherwise it is the visit location
                // name, otherwise the practice name. For example, MaxParticipants 12 with 9 rows
                // gives "9 / 12 Plätze" and 3 extra blank rows, while MaxParticipants 0 gives "9
                // Teilnehmer" and no blank rows.
                var sheet = new CourseSheetBuilder
                {
                    scope = new CourseSheetScope { service = this, course = course, rows = rows },
                    typo = ResolvePdfTypography(praxis),
                    livePraxis = praxis,
                    effectivePraxis = praxis,
                    accent = GetSafeColor(praxis.PdfColor, "#3A5A40"),
                    colorLine = "#E2E8F0",
                    colorTextMain = "#2D3748",
                    colorTextMuted = "#718096",
                    dateLabel = $"{course.StartTime:dd.MM.yyyy HH:mm} - {course.EndTime:HH:mm} Uhr",
                    locationDisplay = location != null && !string.IsNullOrWhiteSpace(location.Name)
                        ? string.Join(", ", new[] { location.Name, location.Strasse, location.PlzOrt }.Where(HasText))
                        : (!string.IsNullOrWhiteSpace(course.VisitLocationName) ? course.VisitLocationName : praxis.PraxisName),
                    capacityText = course.MaxParticipants > 0 ? $"{rows.Count} / {course.MaxParticipants} Plätze" : $"{rows.Count} Teilnehmer",
                    paidCount = rows.Count(IsPaid),
                    extraBlankRows = course.MaxParticipants > rows.Count ? course.MaxParticipants - rows.Count : 0
                };
                // The builder's ComposeSignatureSheetPage fills the page, and QuestPDF writes the
                // finished document to targetPath.
                Document.Create(container => container.Page(sheet.ComposeSignatureSheetPage)).GeneratePdf(targetPath);
            });
        }

        /// <summary>
        /// Every construction reassigns the global QuestPDF settings, which is harmless because the
        /// same values are written each time.
        /// </summary>
        public PdfGenerationService(IDatabaseService databaseService)
        {
            _databaseService = databaseService;
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.EnableDebugging = false;

            // Register the custom font resolver if none is set yet
            if (PdfSharp.Fonts.GlobalFontSettings.FontResolver is null)
            {
                // Installed only when no resolver is registered, so a resolver set earlier in the
                // process is kept.
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new WindowsFontResolver();
            }
        }

        /// <summary>
        /// Looks for a settings JSON under the roaming AppData folder in a "PraxismanagerV2"
        /// subfolder, using the sandbox file name when the database reports sandbox mode. It
        /// returns the Praxis section, sandbox demo data, or an empty model, in that order of
        /// preference.
        /// </summary>
        private PracticeSettingsModel GetPraxisSettings()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string settingsName = PraxismanagerV2.Core.AppSession.SettingsFileName;

            try
            {
                // Any failure while resolving the service is swallowed, which keeps the normal
                // settings file name.
                var db = App.Services.GetService<PraxismanagerV2.Core.Interfaces.IDatabaseService>();
                if (db != null && db.IsSandboxMode)
                {
                    settingsName = "sandbox_settings.json";
                }
            }
            catch { }

            string path = Path.Combine(appData, "PraxismanagerV2", settingsName);

            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    // Read or parse errors, and a file without a Praxis section, fall through to
                    // the defaults below.
                    var settings = System.Text.Json.JsonSerializer.Deserialize<PraxismanagerV2.Core.Models.AppSettingsModel>(json);
                    if (settings?.Praxis != null)
                    {
                        return settings.Praxis;
                    }
                }
                catch { }
            }

            // Sandbox mode without a usable sandbox file still produces recognisable demo
            // letterhead data.
            if (settingsName == "sandbox_settings.json")
            {
                return new PraxismanagerV2.Core.Models.PracticeSettingsModel
                {
                    PraxisName = "Sandbox-Praxis Mustermann",
                    Inhaber = "Max Mustermann",
                    Strasse = "Musterstraße 1",
                    PlzOrt = "12345 Musterstadt",
                    Email = "demo@praxis-mustermann.de",
                    Bank = "Musterbank",
                    Iban = "DE00 0000 0000 0000 0000 00"
                };
            }

            // An empty model lets ResolvePdfTypography and GetSafeColor supply all of their
            // fallbacks.
            return new PracticeSettingsModel();
        }

        /// <summary>
        /// Matches the exact, case-sensitive category label to a German tax-form expense line.
        /// Several labels share one target, and any unknown label gets the same catch-all line as
        /// "Sonstige Ausgaben".
        /// </summary>
        private string GetSteuerhilfeMapping(string category)
        {
            return category switch
            {
                "Praxisbedarf / Material" => "Ausgaben -> Waren, Rohstoffe und Hilfsstoffe (inkl. Nebenkosten)",
                "Betriebsbedarf (Hygiene, Reinigung)" => "Ausgaben -> Übrige unbeschränkt abziehbare Betriebsausgaben",
                "Bürobedarf & Porto" => "Ausgaben -> Bürobedarf, Porto, Fachliteratur (Arbeitsmittel)",
                "Miete & Nebenkosten" => "Ausgaben -> Raumkosten und Grundstücksaufwendungen -> Miete/Pacht",
                "Miete & Raumkosten (inkl. Nebenkosten)" => "Ausgaben -> Raumkosten und Grundstücksaufwendungen -> Miete/Pacht",
                "Werbekosten (Marketing, Website)" => "Ausgaben -> Werbekosten",
                "Telekommunikation (Telefon, Internet)" => "Ausgaben -> Telekommunikation",
                "Fortbildungskosten" => "Ausgaben -> Fortbildungskosten",
                "Fortbildung / Fachliteratur" => "Ausgaben -> Fortbildungskosten",
                "Fachliteratur & Zeitschriften" => "Ausgaben -> Bürobedarf, Porto, Fachliteratur (Arbeitsmittel)",
                "Software & IT" => "Ausgaben -> Telekommunikation (ggf. Aufwendungen für Arbeitsmittel/EDV)",
                "Versicherungen / Beiträge" => "Ausgaben -> Versicherungen, Beiträge, Abgaben",
                "Reisekosten / Fahrtkosten" => "Ausgaben -> Kraftfahrzeugkosten / Reisekosten",
                "Fremdleistungen (z.B. Labor)" => "Ausgaben -> Bezogene Fremdleistungen",
                "Geringwertige Wirtschaftsgüter (GWG)" => "Ausgaben -> Abschreibungen -> Geringwertige Wirtschaftsgüter (GWG)",
                "Reparatur & Instandhaltung" => "Ausgaben -> Erhaltungsaufwendungen / Instandhaltung",
                "Kontoführung & Zinsen" => "Ausgaben -> Kontoführungsgebühren / Schuldzinsen",
                "Steuern & Gebühren" => "Ausgaben -> Versicherungen, Beiträge, Abgaben",
                "An das Finanzamt gezahlte Umsatzsteuer (§ 13b / USt)" => "Ausgaben -> An das Finanzamt gezahlte und ggf. verrechnete Umsatzsteuer (KZ 186)",
                "Sonstige Ausgaben" => "Ausgaben -> Übrige unbeschränkt abziehbare Betriebsausgaben",
                _ => "Ausgaben -> Übrige unbeschränkt abziehbare Betriebsausgaben"
            };
        }

        /// <summary>
        /// Each of the four text roles takes a font with fallbacks, a size and a color. A
        /// configured size is used only above its threshold and is then clamped; otherwise the
        /// caller's default applies.
        /// </summary>
        private PdfTypography ResolvePdfTypography(PracticeSettingsModel praxis, float defaultTitleSize = 18f, float defaultSubSize = 11f, float defaultBodySize = 9f, float defaultFooterSize = 7.5f)
        {
            // A null model is replaced so that every role falls back to its defaults.
            if (praxis == null) praxis = new PracticeSettingsModel();

            // The practice accent color is the fallback for title and subtitle colors; body and
            // footer fall back to fixed grays instead.
            string defaultColor = GetSafeColor(praxis.PdfColor, "#3A5A40");

            // Document Title Styling
            string resolvedTitleFont = !string.IsNullOrWhiteSpace(praxis.FontDocumentTitle) ? praxis.FontDocumentTitle : (!string.IsNullOrWhiteSpace(praxis.FontCompanyName) ? praxis.FontCompanyName : "Georgia");
            // Example: SizeDocumentTitle 40 is clamped to 32, 6 is raised to 8, and 0 or 5 uses
            // defaultTitleSize.
            float resolvedTitleSize = praxis.SizeDocumentTitle > 5 ? Math.Clamp(praxis.SizeDocumentTitle, 8f, 32f) : defaultTitleSize;
            string resolvedTitleColor = GetSafeColor(praxis.ColorDocumentTitle, defaultColor);

            // Subtitle Styling
            string resolvedSubFont = !string.IsNullOrWhiteSpace(praxis.FontSubtitle) ? praxis.FontSubtitle : (!string.IsNullOrWhiteSpace(praxis.FontCompanyName) ? praxis.FontCompanyName : "Segoe UI");
            float resolvedSubSize = praxis.SizeSubtitle > 5 ? Math.Clamp(praxis.SizeSubtitle, 7f, 20f) : defaultSubSize;
            string resolvedSubColor = GetSafeColor(praxis.ColorSubtitle, defaultColor);

            // Body / Note Styling
            string resolvedBodyFont = !string.IsNullOrWhiteSpace(praxis.FontBodyText) ? praxis.FontBodyText : "Segoe UI";
            float resolvedBodySize = praxis.SizeBodyText > 5 ? Math.Clamp(praxis.SizeBodyText, 6.5f, 15f) : defaultBodySize;
            string resolvedBodyColor = GetSafeColor(praxis.ColorBodyText, "#333333");

            // Footer / Address Styling
            string resolvedFooterFont = !string.IsNullOrWhiteSpace(praxis.FontAddress) ? praxis.FontAddress : "Segoe UI";
            // The footer threshold is lower (4) than the other roles, so a size of 5 is accepted
            // and then raised to 5.5.
            float resolvedFooterSize = praxis.SizeAddress > 4 ? Math.Clamp(praxis.SizeAddress, 5.5f, 11f) : defaultFooterSize;
            string resolvedFooterColor = GetSafeColor(praxis.ColorAddress, "#666666");

            return new PdfTypography(
                resolvedTitleFont, resolvedTitleSize, resolvedTitleColor,
                resolvedSubFont, resolvedSubSize, resolvedSubColor,
                resolvedBodyFont, resolvedBodySize, resolvedBodyColor,
                resolvedFooterFont, resolvedFooterSize, resolvedFooterColor
            );
        }

        /// <summary>
        /// Normalizes a hex color by adding a missing '#', then accepts only 6 or 8 hex digits. For
        /// example, "3A5A40" becomes "#3A5A40", while "#FFF" or "#GGGGGG" return the fallback.
        /// </summary>
        private string GetSafeColor(string hexColor, string fallback)
        {
            if (string.IsNullOrWhiteSpace(hexColor)) return fallback;
            if (!hexColor.StartsWith("#")) hexColor = "#" + hexColor;
            if (hexColor.Length != 7 && hexColor.Length != 9) return fallback;
            try
            {
                // The parsed value is discarded; the call only serves to throw on non-hex
                // characters, which sends the method to the fallback.
                Convert.ToInt32(hexColor.Substring(1), 16);
                return hexColor;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Builds the letterhead into the given column. The logo comes from the snapshot Base64
        /// first and the LogoPath file second, followed by the title block and a thin divider.
        /// Rezept mode changes the band height, the logo settings and the width cap.
        /// </summary>
        private void BuildCustomHeader(QuestPDF.Fluent.ColumnDescriptor header, PracticeSettingsModel praxis, string docTitle, string docSubtitle1, string docSubtitle2, string docColor, float titleSize = 20f, float horizontalPaddingCm = 1.0f, bool isRezeptFormat = false, string? snapshotLogoBase64 = null)
        {
            // Rezept mode is chosen by the flag or by a title containing "Rezept" in any casing.
            bool isRezept = isRezeptFormat || (!string.IsNullOrWhiteSpace(docTitle) && docTitle.IndexOf("Rezept", StringComparison.OrdinalIgnoreCase) >= 0);

            QuestPDF.Infrastructure.Image? validLogo = null;
            // The snapshot logo takes precedence; invalid Base64 or image data is swallowed,
            // leaving no logo from this source.
            if (!string.IsNullOrWhiteSpace(snapshotLogoBase64))
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(snapshotLogoBase64);
                    if (bytes.Length > 0)
                    {
                        validLogo = QuestPDF.Infrastructure.Image.FromBinaryData(bytes);
                    }
                }
                catch { }
            }

            // The file is opened with FileShare.ReadWrite so it can still be read while another
            // process holds it open for writing.
            if (validLogo == null && !string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
            {
                try
                {
                    using (var fs = new FileStream(praxis.LogoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var ms = new MemoryStream())
                    {
                        fs.CopyTo(ms);
                        byte[] bytes = ms.ToArray();
                        if (bytes.Length > 0)
                        {
                            validLogo = QuestPDF.Infrastructure.Image.FromBinaryData(bytes);
                        }
                    }
                }
                catch { }
            }

            // Logo Size & Offset setup dynamically from custom letterhead settings
            float logoScale = isRezept ? (float)praxis.LogoScaleRezept : (float)praxis.LogoScale;
            
            // Prevent 0-width custom logos from disappearing from the letterhead
            if (!(logoScale > 0f)) logoScale = 1.0f;
            
            // Base width of 200 points times the scale; for example, scale 1.5 gives 300, which
            // Rezept mode caps at 269.3.
            float finalWidth = 200 * logoScale;
            
            // Vertical header height (140 for A4, 90 for Rezepte)
            float headerHeight = isRezept ? 90f : 140f;

            header.Item().Column(mainCol =>
            {
                mainCol.Item().Height(headerHeight).Layers(layers =>
                {
                    // The primary layer fills the band, so the header keeps headerHeight even when
                    // no logo is drawn.
                    layers.PrimaryLayer().ExtendHorizontal().ExtendVertical();

                    if (validLogo != null)
                    {
                        // The unconstrained layer keeps the logo's offset and width from affecting
                        // the band layout, so a large logo can extend past it.
                        layers.Layer().Unconstrained().Element(c =>
                        {
                            float rawXOffset = isRezept ? (float)praxis.LogoOffsetRezeptX : (float)praxis.LogoOffsetX;
                            float rawYOffset = isRezept ? (float)praxis.LogoOffsetRezeptY : (float)praxis.LogoOffsetY;

                            // NaN or infinite offsets from the settings are reset to 0 so padding
                            // stays finite.
                            float xOffset = float.IsNaN(rawXOffset) || float.IsInfinity(rawXOffset) ? 0f : rawXOffset;
                            float yOffset = float.IsNaN(rawYOffset) || float.IsInfinity(rawYOffset) ? 0f : rawYOffset;

                            // Limit the logo width for Rezept formats
                            if (isRezept)
                            {
                                float safeRezeptWidth = System.Math.Min(finalWidth, 269.3f);
                                c.PaddingLeft(xOffset).PaddingTop(yOffset).Width(safeRezeptWidth).Image(validLogo);
                            }
                            else
                            {
                                c.PaddingLeft(xOffset).PaddingTop(yOffset).Width(finalWidth).Image(validLogo);
                            }
                        });
                    }
                });

                // Practice title section
                if (!string.IsNullOrWhiteSpace(docTitle))
                {
                    // The caller's titleSize becomes the default title size, which applies when
                    // the practice has no valid title size set.
                    var typo = ResolvePdfTypography(praxis, defaultTitleSize: titleSize, defaultSubSize: 11f, defaultBodySize: 9f, defaultFooterSize: 7.5f);

                    mainCol.Item().PaddingHorizontal(horizontalPaddingCm, Unit.Centimetre).PaddingTop(10).Column(titleCol =>
                    {
                        // An explicit red document color overrides the theme title color
                        string titleFont = typo.TitleFont;
                        // Only these two red values override the theme color; any other docColor
                        // is ignored for the title.
                        string titleColor = (docColor == "#C62828" || docColor == (string)Colors.Red.Darken2) ? docColor : typo.TitleColor;

                        // Titles longer than 26 chars are capped at the requested title size
                        float dynamicTitleSize = docTitle.Length > 26 ? Math.Min(typo.TitleSize, titleSize) : typo.TitleSize;

                        // Example: a 30-character title with a theme size of 24 and a titleSize of
                        // 20 renders at 20, while a 20-character title keeps 24.
                        titleCol.Item().Text(docTitle).FontSize(dynamicTitleSize).SemiBold().FontFamily(titleFont).FontColor(titleColor);
                        if (!string.IsNullOrWhiteSpace(docSubtitle1))
                        {
                            // Subtitles use a fixed 10-point gray in the body font, independent of
                            // the resolved subtitle style.
                            titleCol.Item().Text(docSubtitle1).FontSize(10).FontFamily(typo.BodyFont).FontColor("#666666");
                        }
                        if (!string.IsNullOrWhiteSpace(docSubtitle2))
                        {
                            titleCol.Item().Text(docSubtitle2).FontSize(10).FontFamily(typo.BodyFont).FontColor("#666666");
                        }
                    });
                }

                // Slim 0.5pt divider line
                mainCol.Item().PaddingHorizontal(horizontalPaddingCm, Unit.Centimetre).PaddingTop(8).Height(0.5f, Unit.Point).Background("#EAE6DF");
            });
        }
    }
}

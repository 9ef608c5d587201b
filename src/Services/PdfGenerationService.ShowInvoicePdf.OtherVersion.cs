/*
 * Builds a PDF letter for one invoice with QuestPDF and writes it to a chosen path, showing a
 * loader while it works. Theme colours, typography and the practice settings are read first, on
 * the calling thread. The page layout and the file write then run inside Task.Run. Reminders get a
 * dunning text built from the practice template, plus a box showing the fee. Other invoices get a
 * short greeting. Any failure during layout or writing ends up in one catch that shows a message
 * box, and the loader is always hidden in finally.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Declared async void, so nothing awaits this method; the try/catch around the await is
        /// the only place where failures from the background work are handled.
        /// </summary>
        public async void GenerateAndShowInvoicePdf(InvoiceEntity invoice)
        {
            var praxis = _settingsService.GetSettings();
            // These six values come from the theme lookup below. Its flag is true for credit notes
            // and for invoice numbers that start with "RE-".
            string colorTitle, colorText, colorLine, colorTextMain, colorTextMuted, docTitle;

            (colorTitle, colorText, colorLine, colorTextMain, colorTextMuted, docTitle) = GetThemeColors(praxis.PdfDesignTheme, invoice.IsCreditNote || invoice.InvoiceNumber.StartsWith("RE-"));

            var typo = _pdfTypographyService.GetGlobalTypography();

            // The file name joins the theme title, the invoice number and the patient name from
            // the snapshot, separated as "Title Number_Name".
            string targetPath = GetSavePath($"{docTitle} {invoice.InvoiceNumber}_{invoice.Snapshot_PatientName}");

            // SNAPSHOT-NUTZUNG FÜR PIXELGENAUE IDENTITÄT
            string snapPraxisName = invoice.Snapshot_PraxisName ?? praxis.InvoicePraxisName;
            // Each field falls back to the current practice setting only when the snapshot value
            // is null; an empty snapshot string is kept as it is.
            string snapInhaber = invoice.Snapshot_Inhaber ?? praxis.InvoiceInhaber;
            string snapStrasse = invoice.Snapshot_Strasse ?? praxis.InvoiceStrasse;
            string snapPlzOrt = invoice.Snapshot_PlzOrt ?? praxis.InvoicePlzOrt;
            string snapIban = invoice.Snapshot_Iban ?? praxis.InvoiceIban;
            string snapBic = invoice.Snapshot_Bic ?? praxis.InvoiceBic;

            string snapAnrede = invoice.Snapshot_PatientAnrede;
            int snapKundennummer = invoice.Snapshot_Kundennummer;
            string titleFont = typo.TitleFont;

            // The loader is shown before the try, so the finally below is what hides it again on
            // every path.
            SystemService.ShowLoader();
            try
            {
                // Layout and writing run off the calling thread; awaiting the task brings their
                // exceptions back to the catch below.
                await Task.Run(() =>
                {
                    var document = Document.Create(container =>
                    {
                        container.Page(page =>
                        {
                            // SANDBOX WASSERZEICHEN
                            if (_databaseService.IsSandboxMode)
                            {
                                // The watermark is centred, turned -45 degrees and placed on the
                                // page background, behind the content.
                                page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST")
                                    .FontSize(100)
                                    .FontColor(Colors.Red.Lighten4).SemiBold();
                            }

                            // Margins are given in centimetres: 0.5 at the top, 1.5 at the bottom
                            // and 1 on each side.
                            page.MarginTop(0.5f, QuestPDF.Infrastructure.Unit.Centimetre);
                            page.MarginBottom(1.5f, QuestPDF.Infrastructure.Unit.Centimetre);
                            page.MarginLeft(1f, QuestPDF.Infrastructure.Unit.Centimetre);
                            page.MarginRight(1f, QuestPDF.Infrastructure.Unit.Centimetre);
                            page.PageColor(Colors.White);

                            // Text that sets no style of its own inherits this size, family and
                            // colour.
                            page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                            // TEST-WASSERZEICHEN
                            if (praxis.LicenseTier == "TEST")
                            {
                                page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("TESTVERSION")
                                    .FontSize(35).FontColor(Colors.Grey.Lighten3).SemiBold();
                            }

                            // Level 1 and level 2 have their own titles; any other level,
                            // including 0, falls through to "MAHNUNG".
                            string docTitle = invoice.ReminderLevel switch { 1 => "ZAHLUNGSERINNERUNG", 2 => "2. ZAHLUNGSERINNERUNG", _ => "MAHNUNG" };
                            // Level 3 and above get the first colour; lower levels get the second.
                            string highlightColor = invoice.ReminderLevel >= 3 ? "#C62828" : "#D97706";
                            bool isDanger = invoice.ReminderLevel >= 3 || highlightColor == (string)Colors.Red.Darken2;
                            string titleColor = isDanger ? highlightColor : typo.TitleColor;
                            string subOrDangerColor = isDanger ? highlightColor : typo.SubColor;
                            float safeTitleSize = typo.TitleSize;

                            page.Header().Column(header =>
                            {
                                // The header is given empty title strings, the highlight colour,
                                // the typography title size and the logo stored in the invoice
                                // snapshot.
                                BuildCustomHeader(header, praxis, "", "", "", highlightColor, safeTitleSize, 1f, false, invoice.Snapshot_LogoBase64);
                            });

                            // The content gets 1 cm of horizontal padding on top of the 1 cm page
                            // margins.
                            page.Content().PaddingHorizontal(1, QuestPDF.Infrastructure.Unit.Centimetre).Column(c =>
                            {
                                // ✅ Snapshot-Daten verwenden
                                c.Item().Text("Patient: " + invoice.Snapshot_PatientName).FontFamily(typo.BodyFont).FontSize(typo.BodySize).FontColor(typo.BodyColor);
                                if (invoice.IsReminder)
                                {
                                    c.Item().PaddingTop(2);
                                    // This colour is used for the fee box border and the fee text:
                                    // dark red from level 3, the typography sub colour at level 2,
                                    // and orange otherwise.
                                    string mColor = invoice.ReminderLevel >= 3 ? Colors.Red.Darken2 : (invoice.ReminderLevel == 2 ? typo.SubColor : Colors.Orange.Darken2);

                                    // UPDATE: Snapshot-Minuten verwenden, um historische Datensätze bei Preisänderungen zu schützen
                                    decimal historicalMinPrice = (decimal)invoice.Snapshot_MinutenProEinheit * invoice.Snapshot_QhdPrice / 15m;
                                    if (historicalMinPrice < 2.50m) historicalMinPrice = 2.50m;
                                    decimal mahngebuehr = invoice.ReminderLevel <= 1 ? 0m : (invoice.ReminderLevel == 2 ? historicalMinPrice : historicalMinPrice * 2m);

                                    // {{DATUM}} receives the day count for the level, and anything
                                    // other than 1 or 2 uses Reminder3Days. Because "+" binds
                                    // inside the else branch, level 1 yields only
                                    // "Zahlungserinnerung", while level 3 appends the amount and
                                    // fee note. Currency uses the current culture.
                                    var mData = praxis.DunningTemplate.Replace("{{RECHNUNGS_NR}}", invoice.InvoiceNumber)
                                        .Replace("{{RECHNUNGSDATUM}}", invoice.InvoiceDate.ToString("dd.MM.yyyy"))
                                        .Replace("{{PATIENT_NAME}}", invoice.Snapshot_PatientName)
                                        .Replace("{{BETRAG}}", (invoice.BruttoTotal + mahngebuehr).ToString("C2"))
                                        .Replace("{{MAHNGEBÜHR}}", mahngebuehr.ToString("C2"))
                                        .Replace("{{DATUM}}", (invoice.ReminderLevel == 1 ? praxis.Reminder1Days : (invoice.ReminderLevel == 2 ? praxis.Reminder2Days : praxis.Reminder3Days)).ToString())
                                        .Replace("{{MAHNSTUFE}}", invoice.ReminderLevel == 1 ? "Zahlungserinnerung" : (invoice.ReminderLevel == 2 ? "2. Zahlungserinnerung" : "Mahnung") + (invoice.ReminderLevel == 3 ? $" (gemahnter Betrag: {invoice.BruttoTotal:C2} + {mahngebuehr:C2} Gebühr)" : ""));

                                    // The marker "<!--RICH-->" is 11 characters long, which is why
                                    // Substring(11) removes exactly that prefix.
                                    if (mData.StartsWith("<!--RICH-->"))
                                    {
                                        // Literal backslash-n sequences stored in the template are
                                        // turned into real line breaks before the markdown is
                                        // rendered.
                                        string cleanMarkdown = mData.Substring(11).Replace("\\n", "\n");
                                        c.Item().PaddingTop(15).Element(markdownContainer => QuestPdfMarkdownHelper.ApplyMarkdown(markdownContainer, cleanMarkdown, typo.BodySize, typo.BodyFont));
                                    }
                                    else
                                    {
                                        c.Item().PaddingTop(15).Text(mData).FontFamily(typo.BodyFont).FontSize(typo.BodySize).FontColor(typo.BodyColor);
                                    }
                                    // The fee sits right-aligned in a fixed 80-point column, 1.5
                                    // points larger than the body text and in the level colour.
                                    c.Item().PaddingTop(10).Background(Colors.Grey.Lighten4).Border(1).BorderColor(mColor).Padding(10)
                                     .Row(r => { AppendStyledText(r.RelativeColumn(), "HINWEIS ZUR FORDERUNG:", typo.BodyFont, typo.BodySize, typo.BodyColor, FontContext.TableHeader, true); AppendStyledText(r.ConstantColumn(80), "+ " + mahngebuehr.ToString("C2"), typo.BodyFont, typo.BodySize + 1.5f, mColor, FontContext.Body, true, HorizontalAlignment.Right); });
                                }
                                else c.Item().PaddingTop(15).Text("Sehr geehrte/r " + invoice.Snapshot_PatientName + ",\n\nhiermit erlauben wir uns, folgende Leistungen in Rechnung zu stellen:");
                            });

                            // The footer uses the line colour and muted text colour taken from the
                            // theme lookup.
                            BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, 1f);
                        });
                    });

                    // Every write failure, including an IOException on an existing file, leaves
                    // Task.Run and reaches the awaiting code.
                    try
                    {
                        // An exception thrown here leaves the Task.Run lambda and surfaces at the
                        // await.
                        QuestPdfMarkdownHelper.GeneratePdfSafe(document, targetPath);
                    }
                    catch (IOException) when (File.Exists(targetPath))
                    {
                        throw;
                    }
                });
            }
            catch (Exception ex)
            {
                // This runs after the await has returned to the calling context, so the message
                // box is raised from there with the exception text appended.
                System.Windows.MessageBox.Show("Die PDF-Datei konnte nicht erstellt werden: " + ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the loader never stays visible.
                SystemService.HideLoader();
            }
        }
    }
}

/*
 * Builds pieces of QuestPDF documents: a centered block with the practice's name, address and
 * contact details, a page that shows one image file as an attachment, and the page setup and
 * helper rules for the statistics and EÜR report. Each builder reads inputs from fields that must
 * be set before QuestPDF calls its methods. For the report, GeneratePdf hands ComposeDocument to
 * Document.Create, which adds one page through ComposePage, and ComposePage wires up the header,
 * content and footer. The report's single-argument helpers filter invoices, expenses and
 * commissions by profileId, practitionerFilter, the startDate..endDate range and praxis settings,
 * and sort invoices into tax categories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        private sealed partial class PracticeAddressBlock
        {
            /// <summary>
            /// Stacks up to three centered lines from scope.praxis styled with typo: the name is
            /// always written, while the address and contact lines are written only when at least
            /// one of their parts is non-blank.
            /// </summary>
            internal void BuildAddressColumn(ColumnDescriptor addrCol)
            {
                // Falls back to Inhaber when PraxisName is null, empty or whitespace; Inhaber
                // itself is not checked.
                string practiceName = !string.IsNullOrWhiteSpace(scope.praxis.PraxisName) ? scope.praxis.PraxisName : scope.praxis.Inhaber;
                addrCol.Item().AlignCenter().Text(practiceName)
                    .FontFamily(typo.FooterFont).FontSize(typo.FooterSize + 1f).FontColor(typo.TitleColor).SemiBold();

                // Blank parts are left out before joining, so no separator dangles: with only
                // PlzOrt set the line is just that value, and with both set it reads "Strasse  •
                // PlzOrt".
                var addressParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(scope.praxis.Strasse)) addressParts.Add(scope.praxis.Strasse);
                if (!string.IsNullOrWhiteSpace(scope.praxis.PlzOrt)) addressParts.Add(scope.praxis.PlzOrt);
                string addressLine = string.Join("  •  ", addressParts);
                // With no parts, string.Join yields an empty string and the padded row is skipped
                // entirely.
                if (!string.IsNullOrWhiteSpace(addressLine))
                {
                    addrCol.Item().PaddingTop(2).AlignCenter().Text(addressLine)
                        .FontFamily(typo.FooterFont).FontSize(typo.FooterSize).FontColor(typo.FooterColor);
                }

                var contactParts = new List<string>();
                // Only the phone number gets a label; email and website are shown bare and joined
                // with "  |  ".
                if (!string.IsNullOrWhiteSpace(scope.praxis.Telefon)) contactParts.Add("Tel: " + scope.praxis.Telefon);
                if (!string.IsNullOrWhiteSpace(scope.praxis.Email)) contactParts.Add(scope.praxis.Email);
                if (!string.IsNullOrWhiteSpace(scope.praxis.Webseite)) contactParts.Add(scope.praxis.Webseite);
                string contactLine = string.Join("  |  ", contactParts);
                if (!string.IsNullOrWhiteSpace(contactLine))
                {
                    addrCol.Item().PaddingTop(2).AlignCenter().Text(contactLine)
                        .FontFamily(typo.FooterFont).FontSize(typo.FooterSize).FontColor(typo.FooterColor);
                }
            }
        }

        /// <summary>
        /// Renders one image file on its own page; imgPath and state must be assigned before
        /// BuildPage is passed to QuestPDF.
        /// </summary>
        private sealed class AttachmentPageBuilder
        {
            public string imgPath;
            public DocumentState state;

            internal void BuildPage(PageDescriptor page)
            {
                // The sandbox watermark goes on the page background, so it is drawn behind the
                // content.
                if (state.service._databaseService.IsSandboxMode)
                {
                    page.Background().AlignCenter().AlignMiddle().Rotate(-45f).Text("SANDBOX - TEST")
                        .FontSize(100f).FontColor(Colors.Red.Lighten4).SemiBold();
                }

                page.Margin(1.5f, Unit.Centimetre);
                var imgTypo = state.service.ResolvePdfTypography(state.praxis, 16f, 11f, 9.5f, 7.5f);
                page.DefaultTextStyle(x => x.FontFamily(imgTypo.BodyFont).FontSize(imgTypo.BodySize).FontColor(imgTypo.BodyColor));

                page.Content().Column(BuildContent);

                // The footer draws a thin rule in state.colorLine and then PraxisName, with no
                // fallback to Inhaber as in the address block.
                page.Footer().PaddingHorizontal(0.5f, Unit.Centimetre).PaddingTop(8f).Column(f =>
                {
                    f.Item().Height(0.5f).Background(state.colorLine);
                    f.Item().PaddingTop(8f).AlignCenter().Text(state.praxis.PraxisName)
                        .FontFamily(imgTypo.FooterFont).FontSize(imgTypo.FooterSize + 1f).FontColor(imgTypo.TitleColor).SemiBold();
                });
            }

            internal void BuildContent(ColumnDescriptor col)
            {
                // The caption uses the file name without folder or extension, so a path ending in
                // "Befund.jpg" gives "Anlage: Befund".
                col.Item().PaddingBottom(10f).Text("Anlage: " + Path.GetFileNameWithoutExtension(imgPath))
                    .SemiBold().FontColor(state.colorTextMuted).FontSize(9f);
                // If reading the file or adding the image throws here, the exception is caught and
                // the page keeps only the caption.
                try
                {
                    byte[] imageBytes = File.ReadAllBytes(imgPath);
                    // FitArea scales the image down to the space left below the caption and keeps
                    // its aspect ratio.
                    col.Item().Image(imageBytes).FitArea();
                }
                catch
                {
                }
            }
        }

        private sealed partial class StatisticsReportBuilder
        {
            /// <summary>
            /// Plain public fields carry the report's inputs and precomputed totals; profileId is
            /// compared with ordinal, case-sensitive equality by the profile matchers below.
            /// </summary>
            public string profileId;
            public string practitionerFilter;
            /// <summary>
            /// startDate and endDate bound every period check inclusively by calendar day; their
            /// time parts are ignored through .Date.
            /// </summary>
            public DateTime startDate;
            public DateTime endDate;
            public PracticeSettingsModel praxis;
            /// <summary>
            /// Serves as the lookup set when GetTaxCategory resolves a Storno invoice's original.
            /// </summary>
            public List<InvoiceEntity> allInvoices;
            public PdfGenerationService service;
            public PdfTypography typo;
            /// <summary>
            /// Chooses between the practitioner title and the general title in ComposeHeader.
            /// </summary>
            public bool isPractitionerFiltered;
            public string docTitleSub;
            public string periodText;
            public string colorBgSoft;
            public string colorTextMuted;
            public decimal totalRev;
            public decimal totalCommNet;
            public List<InvoiceEntity> practitionerBilledInPeriod;
            public decimal practitionerBilledTotal;
            public decimal totalExp;
            public string colorTextMain;
            public List<InvoiceEntity> practitionerOpenInPeriod;
            public decimal practitionerOpenTotal;
            public decimal totalProfit;
            public string colorLine;
            public int steps1;
            public decimal stepSize1;
            public List<(string, decimal, decimal)> chart1Data;
            public decimal roundedMax1;
            public int steps2;
            public decimal stepSize2;
            public List<(string, decimal, decimal)> chart2Data;
            public decimal roundedMax2;
            public decimal revHeilbehandlung;
            public decimal revKleinunternehmer;
            public decimal revTaxableNet;
            public decimal totalAltsystem;
            public decimal totalCommTaxable;
            public decimal totalCommTaxFree;
            public decimal totalSonstigeTaxable;
            public decimal totalSonstigeTaxFree;
            public decimal totalVatCollected;
            public List<(string Category, decimal Total)> expGroups;
            public decimal rcEuNet;
            public decimal rcOtherNet;
            public decimal paidVatKz186;
            public decimal rcEuTax;
            public decimal rcKz46;
            public decimal rcOtherTax;
            public decimal rcKz84;
            public decimal rcKz67;
            public decimal rcNetPayable;
            public string einnahmenTitel;
            public List<(InvoiceEntity, DateTime, decimal, decimal, decimal)> periodFlows;
            public Dictionary<string, string> patientNames;
            public List<CommissionEntity> periodCommissions;
            public List<CashbookEntryEntity> periodExpenses;
            public string targetPath;

            /// <summary>
            /// The four profile matchers use exact == comparison, so a ProfilId differing only in
            /// case does not match, unlike the case-insensitive lookup in IsExpenseProfileTaxable.
            /// </summary>
            internal bool IsSelectedProfile(StammdatenProfil p)
            {
                return p.Id == profileId;
            }

            internal bool InvoiceMatchesProfile(InvoiceEntity i)
            {
                return i.ProfilId == profileId;
            }

            internal bool ExpenseMatchesProfile(CashbookEntryEntity e)
            {
                return e.ProfilId == profileId;
            }

            internal bool CommissionMatchesProfile(CommissionEntity c)
            {
                return c.ProfilId == profileId;
            }

            /// <summary>
            /// Delegates to MatchesPractitionerFilter with the stored practitionerFilter.
            /// </summary>
            internal bool InvoiceMatchesPractitioner(InvoiceEntity i)
            {
                return MatchesPractitionerFilter(i, practitionerFilter);
            }

            /// <summary>
            /// An invoice counts as billed only if it is not held back, not numbered "ENTWURF", not
            /// paid as "Storno", not canceled, and dated inside the period; an invoice dated late
            /// on the end day still counts even if endDate carries an earlier time.
            /// </summary>
            internal bool IsBilledInPeriod(InvoiceEntity i)
            {
                return !i.IsZurueckgehalten && i.RechnungsNummer != "ENTWURF" && i.Zahlart != "Storno" && !i.IsCanceled
                    && i.RechnungsDatum.Date >= startDate.Date && i.RechnungsDatum.Date <= endDate.Date;
            }

            /// <summary>
            /// The reminder fee is added once ReminderLevel reaches MahngebuehrAbStufe unless
            /// waived: with SummeBrutto 100, fee 5 and threshold 2, level 2 gives 105 and level 1
            /// gives 100.
            /// </summary>
            internal decimal GetTotalWithReminderFee(InvoiceEntity i)
            {
                return i.SummeBrutto + (i.ReminderLevel >= praxis.MahngebuehrAbStufe && !i.IsMahngebuehrErlassen ? praxis.Mahngebuehr : 0m);
            }

            /// <summary>
            /// Uses the same formula as GetOpenAmount instead of calling it, so both must be
            /// changed together.
            /// </summary>
            internal bool HasOpenAmount(InvoiceEntity i)
            {
                return Math.Max(0m, i.SummeBrutto + (i.ReminderLevel >= praxis.MahngebuehrAbStufe && !i.IsMahngebuehrErlassen ? praxis.Mahngebuehr : 0m) - i.BetragBezahlt) > 0m;
            }

            /// <summary>
            /// The open amount is the total including any reminder fee minus BetragBezahlt, floored
            /// at zero: 105 owed with 120 paid gives 0, never -15.
            /// </summary>
            internal decimal GetOpenAmount(InvoiceEntity i)
            {
                return Math.Max(0m, i.SummeBrutto + (i.ReminderLevel >= praxis.MahngebuehrAbStufe && !i.IsMahngebuehrErlassen ? praxis.Mahngebuehr : 0m) - i.BetragBezahlt);
            }

            /// <summary>
            /// Unlike GetTotalWithReminderFee, this also drops the reminder fee for canceled or
            /// Storno invoices, then pairs each flow from GetRevenueFlowsWithTax with its invoice.
            /// </summary>
            internal IEnumerable<(InvoiceEntity, DateTime, decimal, decimal, decimal)> GetRevenueFlows(InvoiceEntity inv)
            {
                decimal reminderFee = inv.ReminderLevel >= praxis.MahngebuehrAbStufe && !inv.IsMahngebuehrErlassen && !inv.IsCanceled && inv.Zahlart != "Storno"
                    ? praxis.Mahngebuehr
                    : 0m;
                return inv.GetRevenueFlowsWithTax(reminderFee).Select(f => (inv, f.Item1, f.Item2, f.Item3, f.Item4));
            }

            /// <summary>
            /// Filters by the flow's own date in Item2, not by the invoice's RechnungsDatum.
            /// </summary>
            internal bool IsFlowInPeriod((InvoiceEntity, DateTime, decimal, decimal, decimal) x)
            {
                return x.Item2.Date >= startDate.Date && x.Item2.Date <= endDate.Date;
            }

            /// <summary>
            /// Entries with BetragAusgang exactly zero are excluded; negative amounts still pass.
            /// </summary>
            internal bool IsExpenseInPeriod(CashbookEntryEntity e)
            {
                return e.Datum.Date >= startDate.Date && e.Datum.Date <= endDate.Date && e.BetragAusgang != 0m;
            }

            internal bool IsCommissionInPeriod(CommissionEntity c)
            {
                return c.Datum.Date >= startDate.Date && c.Datum.Date <= endDate.Date;
            }

            /// <summary>
            /// Returns "Taxable", "Kleinunternehmer" or "Heilbehandlung"; any non-zero SummeMwSt on
            /// the invoice decides "Taxable" at once, and otherwise the exemption text is taken
            /// from the invoice, then a Storno's original, then its extra profile, then the
            /// practice.
            /// </summary>
            internal string GetTaxCategory(InvoiceEntity inv)
            {
                if (inv.SummeMwSt != 0m)
                    return "Taxable";

                string exemption = inv.UmsatzsteuerBefreiung ?? string.Empty;
                // A Storno with no exemption of its own takes the original's category: if the
                // original carries VAT it is "Taxable", otherwise the original's exemption text is
                // used.
                if (string.IsNullOrWhiteSpace(exemption) && inv.Zahlart == "Storno" && !string.IsNullOrWhiteSpace(inv.StornoReferenceId))
                {
                    // Linear search by Id; if no original is found, resolution moves on to the
                    // profile and practice settings.
                    var original = allInvoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                    if (original != null)
                    {
                        if (original.SummeMwSt != 0m)
                            return "Taxable";
                        exemption = original.UmsatzsteuerBefreiung ?? string.Empty;
                    }
                }

                // "MAIN" marks the main profile and skips the extra-profile lookup; a null
                // ZusatzProfile list just leaves profile null.
                if (string.IsNullOrWhiteSpace(exemption) && !string.IsNullOrWhiteSpace(inv.ProfilId) && inv.ProfilId != "MAIN")
                {
                    var profile = praxis.ZusatzProfile?.FirstOrDefault(p => p.Id == inv.ProfilId);
                    if (!string.IsNullOrWhiteSpace(profile?.UmsatzsteuerBefreiung))
                        exemption = profile.UmsatzsteuerBefreiung;
                }

                if (string.IsNullOrWhiteSpace(exemption))
                    exemption = praxis.UmsatzsteuerBefreiung ?? string.Empty;

                // IsTaxableMode is checked before the small-business text test, so a text it
                // accepts wins even if it mentions § 19.
                if (InvoicesViewModel.IsTaxableMode(exemption))
                    return "Taxable";

                // Both "§ 19" and "§19" spellings match, ignoring case; everything else, including
                // an empty text, ends as "Heilbehandlung".
                if (exemption.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("§ 19", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("§19", StringComparison.OrdinalIgnoreCase))
                    return "Kleinunternehmer";

                return "Heilbehandlung";
            }

            internal bool IsExpenseProfileTaxable(string expProfId)
            {
                // The default text applies only when the practice setting is null, not when it is
                // empty or whitespace.
                string exemption = praxis.UmsatzsteuerBefreiung ?? "Heilpraktiker (§ 4 Nr. 14 UStG)";
                if (!string.IsNullOrWhiteSpace(expProfId) && expProfId != "MAIN" && praxis.ZusatzProfile != null)
                {
                    // Unlike GetTaxCategory, the profile Id is matched ignoring case here.
                    var profile = praxis.ZusatzProfile.FirstOrDefault(p => string.Equals(p.Id, expProfId, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(profile?.UmsatzsteuerBefreiung))
                        exemption = profile.UmsatzsteuerBefreiung;
                }

                // Any mention of small-business status, § 4, Nr. 14 or Heilpraktiker returns false
                // before IsTaxableMode is consulted.
                if (exemption.Contains("§ 19", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("§19", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("§ 4", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("§4", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("Nr. 14", StringComparison.OrdinalIgnoreCase)
                    || exemption.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase))
                    return false;

                return InvoicesViewModel.IsTaxableMode(exemption);
            }

            /// <summary>
            /// All fields must be filled before this runs; Document.Create calls ComposeDocument,
            /// and GeneratePdfSafe writes the result to targetPath.
            /// </summary>
            internal void GeneratePdf()
            {
                QuestPdfMarkdownHelper.GeneratePdfSafe(Document.Create(ComposeDocument), targetPath);
            }

            internal void ComposeDocument(IDocumentContainer container)
            {
                container.Page(ComposePage);
            }

            internal void ComposePage(PageDescriptor page)
            {
                if (service._databaseService.IsSandboxMode)
                {
                    page.Background().AlignCenter().AlignMiddle().Rotate(-45f).Text("SANDBOX - TEST")
                        .FontSize(100f).FontColor(Colors.Red.Lighten4).SemiBold();
                }

                page.MarginTop(0.5f, Unit.Centimetre);
                page.MarginBottom(1.5f, Unit.Centimetre);
                page.MarginLeft(1f, Unit.Centimetre);
                page.MarginRight(1f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Text defaults come from ApplyDefaultTextStyle for everything on the page that
                // does not set its own style.
                page.DefaultTextStyle(ApplyDefaultTextStyle);

                // The trial watermark is drawn on the background, behind the report content.
                if (praxis.LicenseTier == "TEST")
                {
                    page.Background().AlignCenter().AlignMiddle().Rotate(-45f).Text("TESTVERSION")
                        .FontSize(35f).FontColor(Colors.Grey.Lighten3).SemiBold();
                }

                page.Header().Column(ComposeHeader);
                // The content gets an extra 1 cm of horizontal padding on top of the page margins
                // and is built by ComposeEuerContent.
                page.Content().PaddingHorizontal(1f, Unit.Centimetre).PaddingVertical(10f).Column(ComposeEuerContent);
                service.BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, 1f);
            }

            /// <summary>
            /// Body size is reduced by one point and clamped to 6.5–11: BodySize 10 gives 9, 14
            /// gives 11, and 7 gives 6.5.
            /// </summary>
            internal TextStyle ApplyDefaultTextStyle(TextStyle x)
            {
                return x.FontSize(Math.Clamp(typo.BodySize - 1f, 6.5f, 11f)).FontFamily(typo.BodyFont).FontColor(typo.BodyColor);
            }

            /// <summary>
            /// The subtitle shows docTitleSub, the third line stamps today's date as dd.MM.yyyy,
            /// and the accent color comes from praxis.PdfColor through GetSafeColor with a fixed
            /// fallback.
            /// </summary>
            internal void ComposeHeader(ColumnDescriptor header)
            {
                service.BuildCustomHeader(
                    header,
                    praxis,
                    isPractitionerFiltered ? "BEHANDLER-STATISTIK & EÜR" : "STATISTIK & EÜR",
                    "Mandant / Profil: " + docTitleSub,
                    $"Zeitraum: {periodText} | Erstellt am: {DateTime.Today:dd.MM.yyyy}",
                    service.GetSafeColor(praxis.PdfColor, "#3A5A40"),
                    typo.TitleSize,
                    1f,
                    false,
                    null);
            }
        }
    }
}

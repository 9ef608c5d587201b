/*
 * Produces the practice's outgoing documents: an XRechnung-style Cross Industry Invoice XML, a
 * reminder PDF, and pass-card, plan, prescription, patient-record and therapy-report PDFs. It also
 * provides an invoice filter by practitioner. Each generator loads the practice settings from
 * GetPraxisSettings or takes a passed profile. It then builds its output with QuestPDF's fluent
 * API or a StringBuilder, and does the rendering or file writing inside Task.Run so callers can
 * await it. The invoice XML prefers values frozen on the invoice's snapshot fields over current
 * settings, and for a cancellation it looks up the original invoice's number and date before
 * anything is written. Several generators hand layout and merging to helper members such as
 * RenderPlanPdf, RezeptLayout, PatientenakteMergeContext and RenderNormalizedPdfAttachment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Utilities;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Writes one invoice as CII XML declaring XRechnung 3.0 conformance. Input preparation
        /// runs on the caller's context: the target folder, the fallback patient, settings,
        /// snapshot values and the cancellation lookup. Only the string building and the file write
        /// run inside Task.Run. Line amounts are computed here from the items, while the header
        /// tax, net, gross and due amounts are taken from the invoice's stored sums.
        /// </summary>
        public async Task GenerateXRechnungXmlAsync(InvoiceEntity invoice, PatientEntity patient, List<InvoiceItemEntity> items, string targetPath)
        {
            // Path.GetDirectoryName yields null or empty for a bare file name, in which case no
            // folder is created and the file lands relative to the current directory.
            var dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A null patient is replaced with invoice.CreateFallbackPatient(), so the buyer block
            // further down has a patient object to read names and address from.
            if (patient == null)
            {
                patient = invoice.CreateFallbackPatient();
            }

            // Order matters: the profile data is applied first and the invoice snapshot second, so
            // where both write the same setting the snapshot's value is the one that remains.
            var praxis = GetPraxisSettings();
            ApplyProfileData(praxis, invoice);
            PraxismanagerV2.Helpers.InvoiceSnapshotHelper.ApplySnapshotToSettings(praxis, invoice);

            // 🚨 Nimm nur echte medizinische Leistungen, keine Termine oder leeren Zeilen!
            var billableItems = items.Where(i => i.Ziffer != "TERMIN" && i.Ziffer != " " && i.Ziffer != "  " && i.Ziffer != "ADD_BUTTON").ToList();

            // ✅ 4. Entkopplung: Snapshot-Daten verwenden!
            string snapPraxisName = GetSnap(invoice.Snapshot_PraxisName, praxis.PraxisName);
            // GetSnap receives the snapshot field first and the live setting second, for each
            // seller field.
            string snapPraxisZusatz = GetSnap(invoice.Snapshot_PraxisZusatz, praxis.PraxisZusatz);
            string snapStrasse = GetSnap(invoice.Snapshot_Strasse, praxis.Strasse);
            string snapPlzOrt = GetSnap(invoice.Snapshot_PlzOrt, praxis.PlzOrt);
            // Street and city line are passed by ref, so ApplyLocationOverride can replace them.
            // It has to run after both are resolved and before they are written into the seller
            // address.
            ApplyLocationOverride(praxis, invoice, ref snapStrasse, ref snapPlzOrt);
            // The IBAN is resolved after the location override. Its spaces are removed only when
            // it is written.
            string snapIban = GetSnap(invoice.Snapshot_Iban, praxis.Iban);

            // ✅ 5. Storno-Referenz auslesen
            string? origInvoiceNumber = string.Empty;
            // Defaults to the treatment date. It is replaced by the original invoice's date only
            // when the lookup below finds that invoice.
            DateTime origInvoiceDate = invoice.BehandlungsDatum;
            // Only a "Storno" invoice that has a reference id gets a referenced document. The raw
            // reference id serves as the number if the lookup is skipped, fails or finds nothing.
            if (invoice.Zahlart == "Storno" && !string.IsNullOrWhiteSpace(invoice.StornoReferenceId))
            {
                origInvoiceNumber = invoice.StornoReferenceId;
                // Without a patient id no lookup happens, and the reference id itself is written
                // as the original number.
                if (!string.IsNullOrWhiteSpace(invoice.PatientId))
                {
                    // Any exception from the database lookup is swallowed. The reference id and
                    // the treatment date then stay as the values written.
                    try
                    {
                        // All invoices of the same patient are loaded and matched by Id. The
                        // original therefore only resolves when it belongs to this invoice's
                        // patient.
                        var allInvoices = await _databaseService.GetInvoicesForPatientAsync(invoice.PatientId);
                        var origInv = allInvoices.FirstOrDefault(i => i.Id == invoice.StornoReferenceId);
                        if (origInv != null) 
                        {
                            origInvoiceNumber = origInv.RechnungsNummer;
                            origInvoiceDate = origInv.RechnungsDatum;
                        }
                    }
                    catch { /* Suche robust fehlschlagen lassen */ }
                }
            }

            // Everything read inside this block has already been resolved above, so the pool
            // thread does no database work.
            await Task.Run(() =>
            {
                var sb = new StringBuilder();

                // 🚨 Invariant-kultureller Output
                var ci = CultureInfo.InvariantCulture;
                // 380 is the UN/CEFACT code for a commercial invoice and 381 for a credit note, so
                // a cancellation is sent as a credit note.
                string typeCode = invoice.Zahlart == "Storno" ? "381" : "380";

                // Header-Deklaration mit XRechnung 3.0 URN & Storno-Code
                sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
                // The rsm, ram and udt prefixes declared here must match the element prefixes used
                // in every literal below.
                sb.AppendLine(@"<rsm:CrossIndustryInvoice xmlns:rsm=""urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"" xmlns:ram=""urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"" xmlns:udt=""urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"">");
                sb.AppendLine(@"  <rsm:ExchangedDocumentContext>");
                sb.AppendLine(@"    <ram:GuidelineSpecifiedDocumentContextParameter>");
                // This guideline identifier tells a receiver which specification the document
                // claims to follow.
                sb.AppendLine(@"      <ram:ID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</ram:ID>");
                sb.AppendLine(@"    </ram:GuidelineSpecifiedDocumentContextParameter>");
                sb.AppendLine(@"  </rsm:ExchangedDocumentContext>");
                sb.AppendLine(@"  <rsm:ExchangedDocument>");
                // SecurityElement.Escape replaces <, >, &, quotes and apostrophes with entities.
                // It is applied to every free-text value written into the XML, so user input
                // cannot break the markup.
                sb.AppendLine($@"    <ram:ID>{SecurityElement.Escape(invoice.RechnungsNummer)}</ram:ID>");
                sb.AppendLine($@"    <ram:TypeCode>{typeCode}</ram:TypeCode>");
                sb.AppendLine(@"    <ram:IssueDateTime>");
                // Date format code 102 denotes the eight-digit year-month-day pattern, which
                // yyyyMMdd produces.
                sb.AppendLine($@"      <udt:DateTimeString format=""102"">{invoice.RechnungsDatum:yyyyMMdd}</udt:DateTimeString>");
                sb.AppendLine(@"    </ram:IssueDateTime>");
                sb.AppendLine(@"  </rsm:ExchangedDocument>");
                // Line items are written first inside the transaction, then the header agreement,
                // then the header settlement.
                sb.AppendLine(@"  <rsm:SupplyChainTradeTransaction>");

                // Filtered-out items never reach the loop, so line ids run 1, 2, 3 without gaps
                // over the billable items only.
                int lineId = 1;
                // This is the sum of the already rounded line totals, matching exactly what the
                // lines print. It is also the base for a percentage discount.
                decimal invoiceGrossTotal = 0;

                // ✅ 2. Einzelpreis und Positionssumme mit Faktor multiplizieren
                // (Position Faktor=2, EP=42,62 → Pos.-Total = 85,24). KEINE zweite Faktor-Anwendung auf das Summenfeld!
                foreach (var item in billableItems)
                {
                    // A factor of 0 is read as 1, so an item stored without a factor still bills
                    // its plain price.
                    decimal faktor = item.Faktor == 0 ? 1m : item.Faktor;
                    // Unit price is price times factor, rounded half away from zero to cents:
                    // price 42.62 with factor 2 gives 85.24.
                    decimal unitPrice = Math.Round(item.Einzelpreis * faktor, 2, MidpointRounding.AwayFromZero);
                    // The line total is computed from the unrounded product, not from the rounded
                    // unit price. Quantity 3, price 10.005 and factor 1 give a unit price of
                    // 10.01, but the line total is 30.015 rounded to 30.02, not 30.03.
                    decimal lineTotal = Math.Round(item.Menge * item.Einzelpreis * faktor, 2, MidpointRounding.AwayFromZero);
                    invoiceGrossTotal += lineTotal;
                    
                    // Strips the markers [KATALOG] and [GebüH] in any letter case, together with
                    // the whitespace around them, then trims. A null text becomes an empty name.
                    var safeName = System.Text.RegularExpressions.Regex.Replace(item.LeistungText ?? string.Empty, @"\s*\[(KATALOG|GebüH)\]\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
                    sb.AppendLine($@"    <rsm:IncludedSupplyChainTradeLineItem>");
                    sb.AppendLine($@"      <ram:AssociatedDocumentLineDocument><ram:LineID>{lineId}</ram:LineID></ram:AssociatedDocumentLineDocument>");
                    sb.AppendLine($@"      <ram:SpecifiedTradeProduct><ram:Name>{SecurityElement.Escape(safeName)}</ram:Name></ram:SpecifiedTradeProduct>");
                    sb.AppendLine($@"      <ram:SpecifiedLineTradeAgreement>");
                    // Invariant culture with the format 0.00 always writes a dot and two decimals,
                    // whatever the UI culture is, as the XML number format requires.
                    sb.AppendLine($@"        <ram:NetPriceProductTradePrice><ram:ChargeAmount>{unitPrice.ToString("0.00", ci)}</ram:ChargeAmount></ram:NetPriceProductTradePrice>");
                    sb.AppendLine($@"      </ram:SpecifiedLineTradeAgreement>");
                    sb.AppendLine($@"      <ram:SpecifiedLineTradeDelivery>");
                    // C62 is the UN/ECE unit code for "one", so each quantity counts pieces. The
                    // quantity is printed with two decimals.
                    sb.AppendLine($@"        <ram:BilledQuantity unitCode=""C62"">{item.Menge.ToString("0.00", ci)}</ram:BilledQuantity>");
                    sb.AppendLine($@"      </ram:SpecifiedLineTradeDelivery>");
                    sb.AppendLine($@"      <ram:SpecifiedLineTradeSettlement>");
                    sb.AppendLine($@"        <ram:SpecifiedTradeSettlementLineMonetarySummation><ram:LineTotalAmount>{lineTotal.ToString("0.00", ci)}</ram:LineTotalAmount></ram:SpecifiedTradeSettlementLineMonetarySummation>");
                    sb.AppendLine($@"      </ram:SpecifiedLineTradeSettlement>");
                    sb.AppendLine($@"    </rsm:IncludedSupplyChainTradeLineItem>");
                    lineId++;
                }

                // Verkäufer-Adresse (Snapshot!)
                string sellerName = snapPraxisName;
                // A non-blank addition is appended with " - ", for example name N with addition Z
                // gives "N - Z".
                if (!string.IsNullOrWhiteSpace(snapPraxisZusatz))
                {
                    sellerName += $" - {snapPraxisZusatz}";
                }

                // Splits only at the first space. "10115 Berlin Mitte" gives postcode "10115" and
                // city "Berlin Mitte". A line without a space gives a postcode and an empty city,
                // and an empty line gives two empty strings.
                var sellerCityParts = (snapPlzOrt ?? string.Empty).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string sellerPostcode = sellerCityParts.Length > 0 ? sellerCityParts[0] : string.Empty;
                string sellerCity = sellerCityParts.Length > 1 ? sellerCityParts[1] : string.Empty;

                sb.AppendLine(@"    <rsm:ApplicableHeaderTradeAgreement>");
                sb.AppendLine(@"      <ram:SellerTradeParty>");
                sb.AppendLine($@"        <ram:Name>{SecurityElement.Escape(sellerName)}</ram:Name>");
                sb.AppendLine($@"        <ram:PostalTradeAddress>");
                sb.AppendLine($@"          <ram:PostcodeCode>{SecurityElement.Escape(sellerPostcode)}</ram:PostcodeCode>");
                // The street written here is the value after ApplyLocationOverride.
                sb.AppendLine($@"          <ram:LineOne>{SecurityElement.Escape(snapStrasse)}</ram:LineOne>");
                sb.AppendLine($@"          <ram:CityName>{SecurityElement.Escape(sellerCity)}</ram:CityName>");
                // The country is fixed to DE for the seller, and also for the buyer below.
                sb.AppendLine($@"          <ram:CountryID>DE</ram:CountryID>");
                sb.AppendLine($@"        </ram:PostalTradeAddress>");
                sb.AppendLine($@"      </ram:SellerTradeParty>");

                // Käufer-Adresse
                string buyerName = !string.IsNullOrWhiteSpace(patient.Firma) ? patient.Firma : ((patient.Vorname ?? string.Empty) + " " + (patient.Nachname ?? string.Empty)).Trim();
                // A buyer with a company and at least one name part becomes "C (V N)" for company
                // C, first name V and last name N. With no company, the first and last names are
                // joined and trimmed. With no name parts, the company name alone is used.
                if (!string.IsNullOrWhiteSpace(patient.Firma) && (!string.IsNullOrWhiteSpace(patient.Vorname) || !string.IsNullOrWhiteSpace(patient.Nachname)))
                {
                    buyerName = $"{patient.Firma} ({patient.Vorname} {patient.Nachname})".Trim();
                }

                // Street and house number are joined with one space and trimmed, so a missing part
                // leaves no stray space at either end.
                var buyerStreet = ((patient.Strasse ?? string.Empty) + " " + (patient.Hausnummer ?? string.Empty)).Trim();

                sb.AppendLine($@"      <ram:BuyerTradeParty>");
                sb.AppendLine($@"        <ram:Name>{SecurityElement.Escape(buyerName)}</ram:Name>");
                sb.AppendLine($@"        <ram:PostalTradeAddress>");
                // The patient's postcode and city are written as stored, only escaped.
                sb.AppendLine($@"          <ram:PostcodeCode>{SecurityElement.Escape(patient.PLZ)}</ram:PostcodeCode>");
                sb.AppendLine($@"          <ram:LineOne>{SecurityElement.Escape(buyerStreet)}</ram:LineOne>");
                sb.AppendLine($@"          <ram:CityName>{SecurityElement.Escape(patient.Ort)}</ram:CityName>");
                sb.AppendLine($@"          <ram:CountryID>DE</ram:CountryID>");
                sb.AppendLine($@"        </ram:PostalTradeAddress>");
                sb.AppendLine($@"      </ram:BuyerTradeParty>");
                sb.AppendLine(@"    </rsm:ApplicableHeaderTradeAgreement>");

                // Abwicklung / Bankverbindung (Snapshot!)
                sb.AppendLine(@"    <rsm:ApplicableHeaderTradeSettlement>");
                // The currency is fixed to EUR.
                sb.AppendLine($@"      <ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>");
                sb.AppendLine($@"      <ram:SpecifiedTradeSettlementPaymentMeans>");
                // Spaces are stripped, so an IBAN stored in groups of four is written in its
                // compact form.
                sb.AppendLine($@"        <ram:PayeePartyCreditorFinancialAccount><ram:IBANID>{SecurityElement.Escape(snapIban.Replace(" ", ""))}</ram:IBANID></ram:PayeePartyCreditorFinancialAccount>");
                sb.AppendLine($@"      </ram:SpecifiedTradeSettlementPaymentMeans>");

                // Steuerstatus exakt am gespeicherten Steuersatz der Rechnung ausrichten
                string taxReason = string.IsNullOrWhiteSpace(invoice.UmsatzsteuerBefreiung)
                    ? praxis.UmsatzsteuerBefreiung ?? string.Empty
                    : invoice.UmsatzsteuerBefreiung;
                // The defaults describe an exempt invoice: category E at a 0 % rate.
                decimal appliedRate = 0m;
                string taxCode = "E";
                // The exemption wording is chosen by keyword. Any mention of "Kleinunternehmer",
                // "§ 19" or "§19", in any case, selects the small-business text. Everything else,
                // including an empty reason, selects the § 4 Nr. 14 medical-treatment text.
                string taxReasonStr = taxReason.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) || taxReason.Contains("§ 19", StringComparison.OrdinalIgnoreCase) || taxReason.Contains("§19", StringComparison.OrdinalIgnoreCase) 
                    ? "Kleinunternehmer gemäß § 19 UStG" 
                    : "Heilbehandlung gemäß § 4 Nr. 14 UStG";
                
                // The invoice switches to standard-rated category S when it carries any VAT, or
                // when InvoicesViewModel.IsTaxableMode accepts the reason text.
                if (invoice.SummeMwSt != 0m || ViewModels.Pages.InvoicesViewModel.IsTaxableMode(taxReason))
                {
                    taxCode = "S";
                    // When both stored sums are non-zero, the rate comes from them. Net 100.00
                    // with VAT 19.00 gives |19/100| × 100 = 19, and a credit note with net -100
                    // and VAT -7 gives 7. Otherwise the result of ResolveTaxRate is multiplied by
                    // 100.
                    appliedRate = invoice.SummeNetto != 0m && invoice.SummeMwSt != 0m
                        ? Math.Round(Math.Abs(invoice.SummeMwSt / invoice.SummeNetto) * 100m, 0, MidpointRounding.AwayFromZero)
                        : ViewModels.Pages.InvoicesViewModel.ResolveTaxRate(taxReason) * 100m;
                    
                    // Only 7 and 19 are kept. Any other result, for example 16 from net 100 and
                    // VAT 16, is written as 19.
                    if (appliedRate != 7m && appliedRate != 19m) appliedRate = 19m;
                }

                // MwSt-Block
                sb.AppendLine($@"      <ram:ApplicableTradeTax>");
                // The VAT amount and the basis are copied from the invoice's stored sums, not
                // summed from the line loop.
                sb.AppendLine($@"        <ram:CalculatedAmount>{invoice.SummeMwSt.ToString("0.00", ci)}</ram:CalculatedAmount>");
                sb.AppendLine($@"        <ram:TypeCode>VAT</ram:TypeCode>");
                // An exemption reason is written only for category E. For S, the text chosen above
                // is not emitted.
                if (taxCode == "E")
                {
                    sb.AppendLine($@"        <ram:ExemptionReason>{SecurityElement.Escape(taxReasonStr)}</ram:ExemptionReason>");
                }
                sb.AppendLine($@"        <ram:BasisAmount>{invoice.SummeNetto.ToString("0.00", ci)}</ram:BasisAmount>");
                sb.AppendLine($@"        <ram:CategoryCode>{taxCode}</ram:CategoryCode>");
                // The rate is printed with two decimals: 0.00 for E, and 7.00 or 19.00 for S.
                sb.AppendLine($@"        <ram:RateApplicablePercent>{appliedRate.ToString("0.00", ci)}</ram:RateApplicablePercent>");
                sb.AppendLine($@"      </ram:ApplicableTradeTax>");

                // This total stays 0 unless a positive discount produces a positive amount, and
                // both the allowance block and AllowanceTotalAmount depend on it.
                decimal allowanceTotal = 0m;
                // A zero or negative discount value writes no allowance at all.
                if (invoice.RabattWert > 0)
                {
                    // A percentage applies to the absolute line sum, and a fixed value is taken as
                    // it is; both are rounded to cents. 10 % of 85.24 gives 8.524, which becomes
                    // 8.52. A fixed 5 gives 5.00.
                    allowanceTotal = Math.Round(invoice.IsRabattProzent
                        ? Math.Abs(invoiceGrossTotal) * (invoice.RabattWert / 100m)
                        : invoice.RabattWert, 2, MidpointRounding.AwayFromZero);
                        
                    // A percentage on a zero line sum rounds to 0.00 and is skipped here as well.
                    if (allowanceTotal > 0)
                    {
                        sb.AppendLine($@"      <ram:SpecifiedTradeAllowanceCharge>");
                        sb.AppendLine($@"        <ram:ChargeIndicator><udt:Indicator>false</udt:Indicator></ram:ChargeIndicator>");
                        sb.AppendLine($@"        <ram:ActualAmount>{allowanceTotal.ToString("0.00", ci)}</ram:ActualAmount>");
                        sb.AppendLine($@"        <ram:Reason>Rabatt</ram:Reason>");
                        sb.AppendLine($@"      </ram:SpecifiedTradeAllowanceCharge>");
                    }
                }

                // 🚨 DOUBLE ENTRY & BANK RECONCILIATION: Mathematische Trennung von Summe und Offenposten
                sb.AppendLine($@"      <ram:SpecifiedTradeSettlementHeaderMonetarySummation>");
                // LineTotalAmount is the loop's sum of rounded line totals. The next three amounts
                // come from the invoice record.
                sb.AppendLine($@"        <ram:LineTotalAmount>{invoiceGrossTotal.ToString("0.00", ci)}</ram:LineTotalAmount>");
                if (allowanceTotal > 0)
                {
                    sb.AppendLine($@"        <ram:AllowanceTotalAmount>{allowanceTotal.ToString("0.00", ci)}</ram:AllowanceTotalAmount>");
                }
                sb.AppendLine($@"        <ram:TaxBasisTotalAmount>{invoice.SummeNetto.ToString("0.00", ci)}</ram:TaxBasisTotalAmount>");
                sb.AppendLine($@"        <ram:TaxTotalAmount currencyID=""EUR"">{invoice.SummeMwSt.ToString("0.00", ci)}</ram:TaxTotalAmount>");
                sb.AppendLine($@"        <ram:GrandTotalAmount>{invoice.SummeBrutto.ToString("0.00", ci)}</ram:GrandTotalAmount>");
                // The due amount is the stored gross minus what has been paid. Gross 120.00 with
                // 50.00 paid gives 70.00, a fully paid invoice shows 0.00, and an overpayment
                // turns the value negative.
                sb.AppendLine($@"        <ram:DuePayableAmount>{(invoice.SummeBrutto - invoice.BetragBezahlt).ToString("0.00", ci)}</ram:DuePayableAmount>");
                sb.AppendLine($@"      </ram:SpecifiedTradeSettlementHeaderMonetarySummation>");

                // ✅ 5. Storno-Referenz in der XML
                if (typeCode == "381" && !string.IsNullOrWhiteSpace(origInvoiceNumber))
                {
                    // Written only for a credit note with a non-blank original number. The date is
                    // the original invoice's date when the lookup found it, otherwise the
                    // treatment date.
                    sb.AppendLine($@"      <ram:InvoiceReferencedDocument>");
                    sb.AppendLine($@"        <ram:IssuerAssignedID>{SecurityElement.Escape(origInvoiceNumber!)}</ram:IssuerAssignedID>");
                    sb.AppendLine($@"        <ram:FormattedIssueDateTime><udt:DateTimeString format=""102"">{origInvoiceDate:yyyyMMdd}</udt:DateTimeString></ram:FormattedIssueDateTime>");
                    sb.AppendLine($@"      </ram:InvoiceReferencedDocument>");
                }

                sb.AppendLine(@"    </rsm:ApplicableHeaderTradeSettlement>");

                sb.AppendLine(@"  </rsm:SupplyChainTradeTransaction>");
                sb.AppendLine(@"</rsm:CrossIndustryInvoice>");

                // Encoding.UTF8 writes a byte-order mark before the content. An existing file at
                // the path is overwritten.
                File.WriteAllText(targetPath, sb.ToString(), Encoding.UTF8);
            });
        }

        /// <summary>
        /// Renders a reminder through the standard invoice layout. CreateReminderInvoiceAsync
        /// supplies the invoice data to print, LoadStandardInvoiceContextAsync gathers what the
        /// layout needs, and CreateStandardInvoicePdf draws it into the target file.
        /// </summary>
        public async Task GenerateReminderPdfAsync(InvoiceEntity invoice, PatientEntity patient, List<InvoiceItemEntity> items, string targetPath)
        {
            // Arguments are checked before any awaited work, so nothing is loaded for a call that
            // cannot produce a file.
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            if (patient == null)
            {
                throw new ArgumentNullException(nameof(patient));
            }

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentException("Zielpfad für die Mahnung fehlt.", nameof(targetPath));
            }

            // These two loads sit outside the try, so their exceptions reach the caller unchanged.
            // Only layout failures are translated below.
            var originalInvoiceData = await CreateReminderInvoiceAsync(invoice);
            var context = await LoadStandardInvoiceContextAsync(originalInvoiceData, patient);

            try
            {
                var dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The first two entries of GeneratePageDimensions are passed as the two
                // page-dimension arguments.
                var pageDimensions = GeneratePageDimensions(context);
                // No bottom limit is set, and the image collector completes at once, so nothing
                // extra is gathered. Footnotes raised during layout go into the context's
                // FootnoteSet.
                CreateStandardInvoicePdf(
                    targetPath,
                    pageDimensions[0],
                    pageDimensions[1],
                    customBottomLimit: null,
                    imageCollector: (_, _) => Task.CompletedTask,
                    registerFootnote: footnote => context.FootnoteSet.Add(footnote),
                    context: context);
            }
            catch (PdfStandardInvoiceLayoutException ex)
            {
                // Patient-detail warnings are left out. The remaining messages are joined with " |
                // ", giving for example " Warnungen: A | B" after the main text. With no such
                // warnings nothing is appended.
                var warnings = context.LoadResult.Warnings.Where(w => !w.IsPatientDetailWarning).ToList();
                string warningText = warnings.Count > 0
                    ? $" Warnungen: {string.Join(" | ", warnings.Select(w => w.Message))}"
                    : string.Empty;

                // The layout exception is kept as the inner exception.
                throw new InvalidOperationException($"Mahnungslayout konnte nicht erzeugt werden.{warningText}", ex);
            }
            catch (DocumentLayoutException)
            {
                var warnings = context.LoadResult.Warnings.Where(w => !w.IsPatientDetailWarning).ToList();
                string warningText = warnings.Count > 0
                    ? $" Warnungen: {string.Join(" | ", warnings.Select(w => w.Message))}"
                    : string.Empty;

                // QuestPDF's own layout exception gets the same message and warning text as the
                // branch above.
                throw new InvalidOperationException($"Mahnungslayout konnte nicht erzeugt werden.{warningText}");
            }
        }

        /// <summary>
        /// Checks the card and the target path, then delegates. The patient is passed on as given
        /// and is not checked here.
        /// </summary>
        public Task GeneratePassCardStampPdfAsync(PassCardModel card, PatientEntity patient, string targetPath)
        {
            ArgumentNullException.ThrowIfNull(card);

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentException("Zielpfad für das PDF fehlt.", nameof(targetPath));
            }

            return GeneratePassCardPdfAsync(targetPath, card, patient);
        }

        /// <summary>
        /// Passing a null profile makes the full overload load the current practice settings.
        /// </summary>
        public Task GeneratePlanPdfAsync(PlanData data, PatientEntity patient, string targetPath)
        {
            return GeneratePlanPdfAsync(data, patient, targetPath, null);
        }

        /// <summary>
        /// Passing a null profile makes the full overload load the current practice settings.
        /// </summary>
        public Task GenerateRezeptPdfAsync(RezeptData data, PatientEntity patient, string targetPath)
        {
            return GenerateRezeptPdfAsync(data, patient, targetPath, null);
        }

        /// <summary>
        /// Places the caller's column and a "Seite X von Y" counter in the same area. The column is
        /// the primary layer and so sets the footer's size, and the counter is drawn over it at the
        /// bottom right.
        /// </summary>
        private static void ComposePlanFooter(
            IContainer container,
            string footerFont,
            float footerSize,
            string footerColor,
            Action<ColumnDescriptor> composeColumn)
        {
            container.Layers(layers =>
            {
                layers.PrimaryLayer()
                    .Column(composeColumn);

                layers.Layer()
                    .AlignBottom()
                    .AlignRight()
                    .Text(x =>
                    {
                        // Each of the four text runs gets the same font, size and color
                        // explicitly.
                        x.Span("Seite ").FontFamily(footerFont).FontSize(footerSize).FontColor(footerColor);
                        x.CurrentPageNumber().FontFamily(footerFont).FontSize(footerSize).FontColor(footerColor);
                        x.Span(" von ").FontFamily(footerFont).FontSize(footerSize).FontColor(footerColor);
                        x.TotalPages().FontFamily(footerFont).FontSize(footerSize).FontColor(footerColor);
                    });
            });
        }

        /// <summary>
        /// Uses the given profile, or loads the current settings when none is given. GetSafeColor
        /// receives the configured PDF color along with a default. All layout and writing then
        /// happen in RenderPlanPdf on a pool thread.
        /// </summary>
        public async Task GeneratePlanPdfAsync(PlanData data, PatientEntity patient, string targetPath, PracticeSettingsModel? praxisProfile)
        {
            var praxis = praxisProfile ?? GetPraxisSettings();
            string fontModern = "Segoe UI";

            string colorTextMuted = "#718096"; string colorLine = "#E2E8F0";
            var primaryColor = GetSafeColor(praxis.PdfColor, "#3A5A40");
            await Task.Run(() => RenderPlanPdf(patient, praxis, data, targetPath, fontModern, colorTextMuted, colorLine, primaryColor));
        }

        public async Task GenerateRezeptPdfAsync(RezeptData data, PatientEntity patient, string targetPath, PracticeSettingsModel? praxisProfile)
        {
            var praxis = praxisProfile ?? GetPraxisSettings();
            // The scope holds the state shared by the layout: the service, settings, patient, data
            // and colors, plus the two delegates assigned below.
            var scope = new RezeptPdfScope { service = this, praxis = praxis, patient = patient, data = data, colorLine = "#E2E8F0", colorTextMuted = "#718096" };
            // The layout object keeps a reference to the same scope, so delegates set on the scope
            // afterwards are still visible to it when rendering starts.
            var rezept = new RezeptLayout { scope = scope, typo = ResolvePdfTypography(praxis, 16f, 10f, 8f, 6.5f) };
            // Top block: the practice logo, or its name when no logo file exists.
            scope.headerLayers = layers =>
            {
                // The logo is used only when a path is set and the file exists. Otherwise the
                // practice name is printed in the title font, so Image never receives a missing
                // file.
                if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
                    layers.PrimaryLayer().AlignLeft().Image(praxis.LogoPath).FitArea();
                else
                    layers.PrimaryLayer().AlignMiddle().Text(praxis.PraxisName).FontFamily(rezept.typo.TitleFont).FontSize(rezept.typo.SubSize).FontColor(rezept.typo.TitleColor).SemiBold();
            };
            // The issue date is printed as dd.MM.yyyy, right-aligned in small muted text.
            scope.issueDateColumn = c => c.Item().AlignRight().Text($"{data.Ausstellungsdatum:dd.MM.yyyy}").FontSize(6.5f).FontColor(scope.colorTextMuted);

            await Task.Run(() => Document.Create(container => container.Page(page =>
            {
                // A6 page with 0.8 cm margins and white background. Body and footer are composed
                // by RezeptLayout, and the PDF is written directly to the target path.
                page.Size(PageSizes.A6);
                page.Margin(0.8f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(rezept.typo.BodySize).FontFamily(rezept.typo.BodyFont).FontColor(rezept.typo.BodyColor));
                page.Content().Column(rezept.ComposeRezeptBody);
                page.Footer().Column(rezept.ComposeFooter);
            })).GeneratePdf(targetPath));
        }

        /// <summary>
        /// Builds a patient-record PDF from the patient's notes. With no notes it writes an empty
        /// record. Otherwise the notes are ordered and parsed, then merged through a temporary
        /// folder that is removed afterwards.
        /// </summary>
        public async Task GeneratePatientenaktePdfAsync(PatientEntity patient, List<PatientNoteEntity> dokus, string targetPath)
        {
            var praxisProfile = GetPraxisSettings();
            // The export context carries the settings, colors, paths and patient that both the
            // empty-record path and the merge path use.
            var export = new PatientenakteExportContext
            {
                service = this,
                fontModern = "Segoe UI",
                targetPath = targetPath,
                tempExtractionDir = Path.Combine(Path.GetTempPath(), $"Patientenakte_{Guid.NewGuid():N}"),
                praxis = praxisProfile,
                patient = patient,
                primaryColor = GetSafeColor(praxisProfile.PdfColor, "#3A5A40"),
                colorLine = "#E2E8F0"
            };

            // A null list is handled the same as an empty one.
            if (dokus == null || dokus.Count == 0)
            {
                await Task.Run(export.GenerateEmptyRecordPdf);
                return;
            }

            // One page set per note, oldest first.
            var merge = new PatientenakteMergeContext
            {
                export = export,
                processedDokus = dokus.OrderBy(GetNoteDate).Select(ParsePatientenakteEntry).ToList()
            };
            // The folder name contains a fresh GUID, so concurrent exports never share extraction
            // files.
            Directory.CreateDirectory(export.tempExtractionDir);
            try
            {
                // The notes are ordered by GetNoteDate and parsed before this point, so the merge
                // only consumes prepared tuples.
                await Task.Run(merge.MergeDokusIntoPdf);
            }
            finally
            {
                // Runs whether the merge succeeds or throws. A failed delete is ignored so it
                // cannot replace the merge's own outcome.
                try { Directory.Delete(export.tempExtractionDir, true); } catch { }
            }
        }

        /// <summary>
        /// A note stored as {"Text", "Images"} prints its text, with its image files under it and
        /// its PDF files after its page; the callers have resolved the files beforehand, and one
        /// that does not exist is dropped. Other content, a failed parse included, prints verbatim.
        /// </summary>
        private static (PatientNoteEntity, string, List<string>, List<string>) ParsePatientenakteEntry(PatientNoteEntity doku)
        {
            string textContent = "";
            List<string> jsonImages = new List<string>();
            // NUL, space, CR and LF are trimmed so that padded content still counts as starting
            // with "{". Null content becomes an empty string.
            string itemContent = doku.Inhalt?.Trim(new[] { '\0', ' ', '\r', '\n' }) ?? string.Empty;

            // A cheap pre-check: only text that starts with "{" and contains the quoted key "Text"
            // is handed to the JSON parser.
            if (itemContent.StartsWith("{") && itemContent.Contains("\"Text\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(itemContent);
                    var root = doc.RootElement;
                    // A missing Text property leaves the text empty. A Text value that is not a
                    // string makes GetString throw, and the catch then prints the raw content.
                    if (root.TryGetProperty("Text", out var tText)) textContent = tText.GetString() ?? "";
                    if (root.TryGetProperty("Images", out var tImg) && tImg.ValueKind == JsonValueKind.Array)
                    {
                        // A JSON null entry becomes "", which the existence filter below removes.
                        foreach (var img in tImg.EnumerateArray()) jsonImages.Add(img.GetString() ?? "");
                    }
                }
                catch { textContent = itemContent; }
            }
            else { textContent = itemContent; }

            // Blank paths and files that do not exist at parse time are dropped.
            var files = jsonImages.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f)).ToList();
            // The split is by extension, ignoring case: "scan.PDF" goes to the PDF list and
            // "scan.png" to the image list.
            return (doku, textContent,
                files.Where(f => !f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList(),
                files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList());
        }

        /// <summary>
        /// Renders one A4 therapy report with QuestPDF. It contains a header with the title and
        /// patient name, the findings text, rendered attachments, an optional heatmap built from
        /// the practice's ScleraGrid, an image grid, and a footer with date, practitioner and page
        /// count.
        /// </summary>
        public async Task GenerateTherapieberichtPdfAsync(PatientEntity patient, string befundText, List<string>? imagePaths, string targetPath)
        {
            var praxis = GetPraxisSettings();
            string fontHeading = "Georgia";
            string fontModern = "Segoe UI";

            // Five colors stand for heatmap levels 1 to 5, in array order.
            string[] dataRed = { "#C53030", "#E53E3E", "#FC8181", "#FEB2B2", "#FED7D7" };
            string[]? dataPalette = dataRed;

            // Fallback colors for area data that names no palette color.
            string[]? data3 = new[] { "#1B4B5A", "#3A7C8C", "#617A87" };
            var colorTextMuted = "#718096"; var colorLine = "#E2E8F0";
            var primaryColor = GetSafeColor(praxis.PdfColor, "#3A5A40");
            // Blank paths are dropped, and a null list yields an empty one.
            var actualImages = imagePaths?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? new();
            var pdfFiles = imagePaths?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? new();
            // The GUID makes the temporary PDF path unique to this call. It is passed to every
            // RenderNormalizedPdfAttachment call.
            var tempQuestPdf = Path.Combine(Path.GetTempPath(), $"Therapiebericht_Temp_{Guid.NewGuid():N}.pdf");

            await Task.Run(() =>
            {
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Margin(50);
                        page.Size(PageSizes.A4);

                        page.Header().Element(hc =>
                        {
                            hc.Column(col =>
                            {
                                col.Item().Row(row =>
                                {
                                    row.RelativeColumn().Text("Therapiebericht").FontFamily(fontHeading).FontSize(22).FontColor(primaryColor);
                                    // The patient is shown as "Nachname, Vorname" in a fixed 110
                                    // pt column, right-aligned.
                                    row.ConstantColumn(110).Text($"{patient.Nachname}, {patient.Vorname}")
                                       .FontFamily(fontModern).FontSize(10).FontColor(colorTextMuted).AlignRight();
                                });
                                // Adds a thin rule 15 pt below the title row.
                                col.Item().PaddingTop(15).BorderTop(1).BorderColor("#CBD5E0");
                            });
                        });

                        page.Content().PaddingVertical(5).Column(col =>
                        {
                            // Each line of the findings is trimmed, which also drops the \r of
                            // CRLF text, and is followed by an empty line, so lines print
                            // double-spaced. Blank findings leave the text element empty.
                            col.Item().PaddingVertical(8).DefaultTextStyle(x => x.FontFamily(fontModern).FontSize(10).FontColor("#2D3748"))
                               .Text(t => { if (!string.IsNullOrWhiteSpace(befundText)) { foreach (var line in befundText.Split('\n')) { t.Line(line.Trim()); t.EmptyLine(); } } });

                            if (pdfFiles.Count > 0)
                            {
                                var pdfGridList = pdfFiles.ToList();
                                for (int i = 0; i < pdfGridList.Count; i++)
                                {
                                    // A for-loop variable is shared across iterations, so each
                                    // lambda gets its own copy of the index.
                                    int capturedIndex = i;
                                    col.Item().Element((ctxContainer) => RenderNormalizedPdfAttachment(ctxContainer, pdfGridList[capturedIndex], tempQuestPdf, collection =>
                                    {
                                        // Paths reported back by the attachment renderer join the
                                        // image list unless already present, so each appears only
                                        // once.
                                        foreach (var c in collection)
                                        {
                                            if (!actualImages.Contains(c)) actualImages.Add(c);
                                        }
                                    }));
                                }
                            }

                            // DYNAMISCHE HEATMAP-MATRIX
                            var grid = praxis.ScleraGrid;
                            // The heatmap appears only when at least one of the first four area
                            // labels starts with its prefix: Oz:, Im:, Fg: or Rh:. Areas 5 to 8 do
                            // not decide this, but they are listed when labelled.
                            if (grid != null && (
                                    (grid.Area1Label?.StartsWith("Oz:") ?? false) || 
                                    (grid.Area2Label?.StartsWith("Im:") ?? false) || 
                                    (grid.Area3Label?.StartsWith("Fg:") ?? false) || 
                                    (grid.Area4Label?.StartsWith("Rh:") ?? false)))
                            {
                                // This empty item only adds spacing before the heatmap block.
                                col.Item().PaddingTop(10);
                                col.Item().PaddingTop(10).Column(hm =>
                                {
                                    hm.Item().Text("Lokalisations-Schemata & Epizentren").FontFamily(fontHeading).FontSize(11).Bold().FontColor(primaryColor);
                                    hm.Item().PaddingBottom(5).Text("Farbskala: 1 (Pure Data) bis 5 (Fließend)").FontFamily(fontHeading).FontSize(8).FontColor(colorTextMuted);

                                    // Up to eight label and data pairs. Those with a blank label
                                    // are dropped, and the rest become the table's columns in
                                    // order.
                                    var horizontalAreas = new[] { 
                                        (grid.Area1Label, grid.Area1Data), (grid.Area2Label, grid.Area2Data), 
                                        (grid.Area3Label, grid.Area3Data), (grid.Area4Label, grid.Area4Data),
                                        (grid.Area5Label, grid.Area5Data), (grid.Area6Label, grid.Area6Data),
                                        (grid.Area7Label, grid.Area7Data), (grid.Area8Label, grid.Area8Data)
                                    }.Where(a => !string.IsNullOrWhiteSpace(a.Item1)).ToList();

                                    if (horizontalAreas.Count > 0)
                                    {
                                        hm.Item().Table(table =>
                                        {
                                            // One fixed 80 pt column for the level labels, plus
                                            // one equal-share column per area.
                                            table.ColumnsDefinition(cols => {
                                                cols.ConstantColumn(80);
                                                for (int i = 0; i < horizontalAreas.Count; i++) cols.RelativeColumn();
                                            });

                                            table.Header(headerCells => {
                                                // The corner header cell above the level labels is
                                                // empty.
                                                headerCells.Cell().Border(1).BorderColor(colorLine).Padding(5).AlignCenter().AlignMiddle().Text("").FontFamily(fontModern).FontSize(9).Bold();
                                                foreach (var area in horizontalAreas)
                                                {
                                                    headerCells.Cell().Border(1).BorderColor(colorLine).Padding(5).Text(area.Item1!).FontFamily(fontModern).FontSize(9).Bold();
                                                }
                                            });

                                            // One row per palette color, labelled 1 to 5 by
                                            // position. GetHeatmapColor shades the label cell and
                                            // falls back to white.
                                            foreach (var r in dataPalette.Select((val, idx) => new { val, label = (idx + 1).ToString() }))
                                            {
                                                table.Cell().Border(1).BorderColor(colorLine).Padding(5).AlignCenter().AlignMiddle().Background(GetHeatmapColor(dataPalette, r.label, "#FFFFFF")).Text(r.label).FontFamily(fontModern).FontSize(9).Bold();

                                                foreach (var area in horizontalAreas)
                                                {
                                                    var val = area.Item2;
                                                    var cell = table.Cell().Border(1).BorderColor(colorLine).Padding(4).AlignCenter().AlignMiddle();

                                                    string? bgColor = null;
                                                    string? text = null;
                                                    if (!string.IsNullOrWhiteSpace(val))
                                                    {
                                                        // A cell is marked when the area data contains a
                                                        // palette color directly followed by " (T:". If
                                                        // several colors match, the first in palette order
                                                        // decides the level.
                                                        var matches = dataPalette.Where(c => val.Contains($"{c} (T:")).ToList();
                                                        if (matches.Count > 0)
                                                        {
                                                            // The level is the matched color's position plus
                                                            // one. For example, the third palette color gives
                                                            // "3".
                                                            string matchLevel = (Array.IndexOf(dataPalette, matches[0]) + 1).ToString();
                                                            bgColor = GetHeatmapColor(dataPalette, matchLevel);
                                                            // The first "T:" followed by digits gives the cell
                                                            // text. For example, "(T: 12)" shows "T12".
                                                            var tMatch = System.Text.RegularExpressions.Regex.Match(val, @"T:\s*(\d+)");
                                                            if (tMatch.Success) text = $"T{tMatch.Groups[1].Value}";

                                                            // Without a T number, the cell shows the level
                                                            // itself.
                                                            if (text is null) text = matchLevel.ToString();
                                                        }
                                                        else
                                                        {
                                                            // Data that names no palette color shows "X" on a
                                                            // fallback color: the second one when the area
                                                            // equals the last listed area, otherwise the first.
                                                            string fallbackCol = data3[area == horizontalAreas.LastOrDefault() ? 1 : 0];
                                                            bgColor = fallbackCol;
                                                            text = "X";
                                                        }
                                                    }

                                                    if (bgColor != null)
                                                    {
                                                        string? currentCMarked = null;
                                                        // The same search is repeated to decide the dark
                                                        // border, so only palette matches get it and "X"
                                                        // cells do not.
                                                        var cMatches = dataPalette.Where(c => val!.Contains($"{c} (T:")).ToList();
                                                        if (cMatches.Count > 0) currentCMarked = cMatches[0];

                                                        var innerBox = cell.Padding(2).Background(bgColor);
                                                        if (currentCMarked != null) innerBox = innerBox.Border(1).BorderColor("#111827");
                                                        // Marked cells get bold white text on their
                                                        // background.
                                                        innerBox.AlignCenter().AlignMiddle().Text(text).FontFamily(fontModern).FontSize(9).Bold().FontColor("#FFFFFF");
                                                    }
                                                    else cell.Background("#FFFFFF");
                                                }
                                            }
                                        });
                                    }
                                });
                            }
                            // Attachments can add paths to this list, and the image section is
                            // composed only when it ends up non-empty.
                            if (actualImages.Count > 0)
                            {
                                col.Item().PaddingVertical(15).Column(imgCol =>
                                {
                                    imgCol.Item().PaddingBottom(8).Text("Klinische Fotobeweise / Dokumentationen").FontFamily(fontModern).FontSize(11).Bold().FontColor(primaryColor);

                                    // Fotos auf max 400px Höhe skalieren, dann Raster rendern
                                    const int maxHeightPx = 400; const int maxColsPerRow = 4;
                                    var normalizedImages = new List<byte[]>();
                                    // Each file is decoded and re-encoded as PNG bytes. Files that
                                    // cannot be read are skipped by the catch, so the grid only
                                    // holds images that loaded.
                                    foreach (var imgPath in actualImages)
                                    {
                                        try {
                                            using var bmp = System.Drawing.Image.FromFile(imgPath);
                                            if (bmp.Height > maxHeightPx)
                                            {
                                                // The height is capped at 400 px while keeping the
                                                // aspect ratio. 1200×800 gives ratio 0.5 and a size
                                                // of 600×400. 1001×900 gives a width of 444.89,
                                                // which the int cast truncates to 444.
                                                double ratio = (double)maxHeightPx / bmp.Height;
                                                using var resized = new System.Drawing.Bitmap(bmp, new System.Drawing.Size((int)(bmp.Width * ratio), maxHeightPx));
                                                using var ms = new System.IO.MemoryStream();
                                                resized.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                                normalizedImages.Add(ms.ToArray());
                                            }
                                            else {
                                                using var ms = new System.IO.MemoryStream();
                                                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                                normalizedImages.Add(ms.ToArray());
                                            }
                                        } catch { continue; }
                                    }

                                    // Rows hold up to four images: 10 images give rows of 4, 4 and
                                    // 2.
                                    for (int i = 0; i < normalizedImages.Count; i += maxColsPerRow)
                                    {
                                        int capturedIndex = i;
                                        int itemsInThisRow = Math.Min(maxColsPerRow, normalizedImages.Count - i);
                                        imgCol.Item().PaddingBottom(10).Row(row =>
                                        {
                                            for (int k = 0; k < itemsInThisRow; k++)
                                            {
                                                int currentImgIndex = capturedIndex + k;
                                                byte[] normalizedImg = normalizedImages[currentImgIndex];

                                                row.RelativeItem().PaddingRight(10).Border(1).BorderColor(colorLine)
                                                   .Image(normalizedImg).FitArea();
                                            }
                                            // The last row is padded with empty items up to four,
                                            // so its images keep the same width as those in full
                                            // rows.
                                            for (int k = itemsInThisRow; k < 4; k++) row.RelativeItem();
                                        });
                                    }
                                });
                            }
                        });

                        // The footer's left column shows the generation date, taken from
                        // DateTime.Now, and the sanitized active doctor's name. The right column
                        // shows "Seite" above "n / m".
                        page.Footer().AlignCenter().PaddingTop(1, Unit.Centimetre).Row(footerRow =>
                        {
                            footerRow.RelativeItem().Column(fCol =>
                            {
                                fCol.Item().Text($"Therapiebericht vom {DateTime.Now:dd.MM.yyyy} • {PatientDataHelper.SanitizeDoctorName(GetActiveDoctor())}")
                                    .FontFamily(fontModern).FontSize(9).FontColor(colorTextMuted);
                            });

                            footerRow.RelativeItem().Column(qCol =>
                            {
                                qCol.Item().AlignRight().Text("Seite ").FontFamily(fontModern).FontSize(9).FontColor(colorTextMuted);
                                qCol.Item().AlignRight().Row(pageRow =>
                                {
                                    pageRow.AutoItem().Text(x => { x.CurrentPageNumber().FontFamily(fontModern).FontSize(9).FontColor(colorTextMuted); });
                                    pageRow.AutoItem().PaddingLeft(2).Text(x => { x.Span("/").FontFamily(fontModern).FontSize(9).FontColor(colorTextMuted); });
                                    pageRow.AutoItem().PaddingLeft(2).Text(x => { x.TotalPages().FontFamily(fontModern).FontSize(9).FontColor(colorTextMuted); });
                                });
                            });
                        });
                    });
                }).GeneratePdf(targetPath);
            });
        }

        /// <summary>
        /// Decides whether an invoice belongs to a practitioner filter by comparing against the
        /// name stored on the invoice's snapshot, not against any current assignment.
        /// </summary>
        public static bool MatchesPractitionerFilter(InvoiceEntity inv, string practitionerFilter)
        {
            // A blank filter or any of the "all" labels, matched case-insensitively, lets every
            // invoice through.
            if (string.IsNullOrWhiteSpace(practitionerFilter) ||
                string.Equals(practitionerFilter, "ALL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(practitionerFilter, "Alle Behandler", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(practitionerFilter, "Alle Behandler (Gesamtpraxis)", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(practitionerFilter, "UNASSIGNED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(practitionerFilter, "Ohne Zuordnung", StringComparison.OrdinalIgnoreCase))
            {
                // "UNASSIGNED" or "Ohne Zuordnung" matches invoices whose snapshot name is null,
                // empty or whitespace.
                return string.IsNullOrWhiteSpace(inv.Snapshot_DocumentName);
            }

            // Any other filter is compared trimmed and case-insensitively, so " Praxis A " matches
            // "praxis a". An invoice with no stored name never matches a named filter.
            return string.Equals(inv.Snapshot_DocumentName?.Trim(), practitionerFilter.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}

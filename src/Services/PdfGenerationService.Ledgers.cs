using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Properties;
using PraxismanagerV2.Views.Windows;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService : IPdfGenerationService
{
    /// <summary>
    /// Builds the outgoing-invoice ledger PDF. Invoices are filtered by profile, then by
    /// practitioner, then by period. An invoice tied to an appointment is placed in the period by
    /// AppointmentDatum. Only invoices without an AppointmentId fall back to InvoiceDate. An
    /// invoice that has an AppointmentId but no AppointmentDatum fails both tests and is never
    /// listed. Both period bounds are inclusive, and rows are ordered by RechnungsNummer. With
    /// profileId "MAIN" an 8-column layout is used; every other profileId gets the 10-column
    /// layout. isTaxExport swaps several cell sources and the date shown.
    /// </summary>
    public async Task GenerateRechnungsausgangsbuchPdfAsync(DateTime startDate, DateTime endDate, List<InvoiceEntity> allInvoices, Dictionary<string, string> patientNames, string targetPath, string profileId = "ALL", string profileName = "Alle Geschäftszweige", string practitionerFilter = "ALL", bool isTaxExport = false)
    {
        // The profile overrides below are written into this settings object. The page background,
        // colour, footer and typography calls further down therefore all see the profile's data.
        PraxisSettingsEntity praxis = GetPraxisSettings();
        string docTitleSub = "Alle Geschäftszweige (Gesamt)";

        // "ALL" skips both the profile lookup and the profile filter, so the subtitle stays the
        // whole-practice label.
        if (profileId != "ALL")
        {
            docTitleSub = profileName;

            // "MAIN" takes profileName as given. Only other ids are looked up in ZusatzProfile,
            // and an unknown id keeps profileName.
            if (profileId != "MAIN")
            {
                var profile = praxis.ZusatzProfile?.FirstOrDefault(p => p.ProfilId == profileId);
                if (profile != null)
                {
                    docTitleSub = profile.ProfilName;
                    // Text fields only override when the profile value is non-blank. The logo
                    // scale, offsets and HideTextInHeader are copied unconditionally, so a
                    // profile's zero values replace the practice values.
                    if (profile.HasAbweichendeDaten)
                    {
                        if (!string.IsNullOrWhiteSpace(profile.PraxisName)) praxis.PraxisName = profile.PraxisName;
                        if (!string.IsNullOrWhiteSpace(profile.PraxisZusatz)) praxis.PraxisZusatz = profile.PraxisZusatz;
                        if (!string.IsNullOrWhiteSpace(profile.Strasse)) praxis.Strasse = profile.Strasse;
                        if (!string.IsNullOrWhiteSpace(profile.PlzOrt)) praxis.PlzOrt = profile.PlzOrt;
                        if (!string.IsNullOrWhiteSpace(profile.Telefon)) praxis.Telefon = profile.Telefon;
                        if (!string.IsNullOrWhiteSpace(profile.Email)) praxis.Email = profile.Email;
                        if (!string.IsNullOrWhiteSpace(profile.Webseite)) praxis.Webseite = profile.Webseite;
                        if (!string.IsNullOrWhiteSpace(profile.LogoPath)) praxis.LogoPath = profile.LogoPath;
                        praxis.LogoScale = profile.LogoScale;
                        praxis.LogoScaleRezept = profile.LogoScaleRezept;
                        praxis.LogoOffsetX = profile.LogoOffsetX;
                        praxis.LogoOffsetY = profile.LogoOffsetY;
                        praxis.LogoOffsetRezeptX = profile.LogoOffsetRezeptX;
                        praxis.LogoOffsetRezeptY = profile.LogoOffsetRezeptY;
                        praxis.HideTextInHeader = profile.HideTextInHeader;
                    }
                }
            }
        }

        // ---------------------------------------------------------------------
        // Phase 3A – Premium anwenden (SSOT aus PraxisSettings.PdfTypography*)
        // ---------------------------------------------------------------------
        const float defaultTitle = 16f;
        const float defaultSub = 11f;
        const float defaultBody = 9f;
        const float defaultFooter = 7.5f;
        // Typography is resolved after the profile merge so that profile-specific settings apply.
        // The four constants are the values handed in for title, subtitle, body and footer.
        PdfTypography typo = ResolvePdfTypography(praxis, defaultTitle, defaultSub, defaultBody, defaultFooter);
        string BodyFont = typo.BodyFont;
        string ColorTextMain = typo.BodyColor;
        string ColorTextMuted = "#666666";
        string ColorLine = "#EAE6DF";

        // 1. ZWINGENDE FILTERUNG (dynamisch via DocumentProfileType)
        if (profileId != "ALL")
        {
            // The profile filter runs after the subtitle is fixed. An empty result still prints
            // the chosen profile's header.
            allInvoices = allInvoices.Where(i => PraxisPdfHelpers.MatchesInvoiceTargetProfile(i, profileId)).ToList();
        }

        // NEUER FILTER: Behandler / Arbeitgeber
        if (!string.IsNullOrWhiteSpace(practitionerFilter) &&
            !string.Equals(practitionerFilter, "ALL", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(practitionerFilter, "Alle Behandler", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(practitionerFilter, "Alle Behandler (Gesamtpraxis)", StringComparison.OrdinalIgnoreCase))
        {
            // "UNASSIGNED" and "Ohne Zuordnung" both select invoices with a blank
            // ResponsiblePractitioner, since blank is compared as "Ohne Zuordnung". The match
            // ignores case, so a filter of "dr x" also matches "Dr X".
            string activePract = (string.Equals(practitionerFilter, "UNASSIGNED", StringComparison.OrdinalIgnoreCase) || string.Equals(practitionerFilter, "Ohne Zuordnung", StringComparison.OrdinalIgnoreCase)) ? "Ohne Zuordnung" : practitionerFilter;
            // The subtitle always names the active practitioner filter, so a filtered report is
            // never titled as the whole practice.
            docTitleSub += $" | Behandler: {activePract}";
            allInvoices = allInvoices.Where(i => 
            {
                string final = string.IsNullOrWhiteSpace(i.ResponsiblePractitioner) ? "Ohne Zuordnung" : i.ResponsiblePractitioner;
                return string.Equals(final, activePract, StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        // 2. Abgrenzung nach Erbringungszeitraum (Leistungsdatum), nicht nach Ausstellungsdatum
        var periodInvoices = allInvoices
            .Where(i => (i.AppointmentDatum >= startDate && i.AppointmentDatum <= endDate) || (!i.AppointmentId.HasValue && i.InvoiceDate >= startDate && i.InvoiceDate <= endDate))
            .OrderBy(i => i.RechnungsNummer)
            .ToList();

        // A full calendar year such as 01.01.2024–31.12.2024 prints "Geschäftsjahr 2024".
        // Otherwise the range prints as "dd.MM.yyyy - dd.MM.yyyy".
        string periodText = startDate.Year == endDate.Year && startDate.Day == 1 && endDate.Day == 31 && endDate.Month == 12
            ? $"Geschäftsjahr {startDate.Year}"
            : $"{startDate:dd.MM.yyyy} - {endDate:dd.MM.yyyy}";

        // The layout and file write run off the calling thread. Because the task is awaited,
        // exceptions from composition or GeneratePdf reach the caller.
        await Task.Run(() =>
        {
            // The container lambdas run when GeneratePdf composes the document, so everything
            // inside executes on the Task.Run thread.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurePdfPageFormatting(page);
                    var ct = PraxisPdfColorService.Instance.Compute(praxis);
                    string topLabel = $"Rechnungsausgangsbuch {periodText}";
                    // Null becomes "—". "&" must be replaced first: replacing it last would turn
                    // the "&lt;" produced for "<" into "&amp;lt;".
                    string escap(string s) => (s ?? "—").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
                    // Words are joined with a no-break space when either neighbour has at most 4
                    // characters, so a short word never sits alone on a header line. For example,
                    // "Art / Abrechnung" keeps "Art", "/" and "Abrechnung" together. "Netto
                    // Behandlung" keeps a normal space because both words are longer than 4.
                    // Single words are returned unchanged.
                    string PreServifyHeaderText(string s)
                    {
                        if (string.IsNullOrWhiteSpace(s)) return s;
                        string[] words = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length <= 1) return s;
                        var sb = new System.Text.StringBuilder();
                        for (int i = 0; i < words.Length; i++)
                        {
                            sb.Append(escap(words[i]));
                            if (i < words.Length - 1)
                            {
                                if (words[i].Length <= 4 || words[i + 1].Length <= 4) sb.Append("\u00A0"); 
                                else sb.Append(" ");
                            }
                        }
                        return sb.ToString();
                    }
                    float adjustSize(string t) => (t ?? "").Length switch { > 65 => 8.5f, > 55 => 9f, _ => 0f };
                    string PreFormatRgbBWA(string t)
                    {
                        if (string.IsNullOrWhiteSpace(t)) return null;
                        var m = System.Text.RegularExpressions.Regex.Match(t, @"^(.*?)\s*\(([^,]+?),\s*(\d+)\)$");
                        if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(t, @"^(.*?)\s*\(([^,]+?)\)$");
                        return m.Success ? "<b>" + escap(m.Groups[1].Value.Trim()) + "</b><br/>" + escap(m.Groups[2].Value.Trim()) + " / " + escap((m.Groups.Count > 3 && !string.IsNullOrWhiteSpace(m.Groups[3].Value)) ? m.Groups[3].Value.Trim() : m.Groups[2].Value.Trim()) : escap(t);
                    }
                    string PreFormatSurnameFirstnameBWA(string t)
                    {
                        if (string.IsNullOrWhiteSpace(t)) return null;
                        return (t.Contains('(') && t.Contains(')')) ? escap(t) : $"<b>{escap(t)}</b>";
                    }
                    byte[] logoBytes = ResolvePdfLogoBytes(false);
                    try
                    {
                        // The footer below is given 40/40 as its margins, so keep those values in
                        // step with this page margin.
                        page.Margin(40);
                        ApplyPremiumPageBackground(page, praxis);
                        // SSOT Seitenfuß: Phase 3B (identisch mit Verfahrensdoku / zentralem Footer)
                        ApplyDeviceAnalyticsFooter(page, 16, 40, 40, praxis, 6.5f, typo.FooterColor);
                        page.DefaultTextStyle(style => style.FontSize(8.5f).FontColor(typo.BodyColor));
                        page.Content().PaddingVertical(12).BorderTop(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingTop(10).Column(mainCol =>
                        {
                            mainCol.Spacing(10);
                            // Content is fixed at 500 points wide. For the MAIN table, the 5-point
                            // horizontal padding leaves 490. Subtracting the 425 points of
                            // constant columns leaves 65 points for the two relative columns,
                            // split 1.2:3.8, giving about 15.6 and 49.4.
                            mainCol.Item().AlignCenter().Width(500).Column(contentCol =>
                            {
                                contentCol.Spacing(10);
                                contentCol.Item().PaddingBottom(6).BorderBottom(1.5f).BorderColor(Colors.Grey.Lighten2).Row(titleRow =>
                                {
                                    titleRow.RelativeItem().Column(lc =>
                                    {
                                        lc.Item().Text("RAUSGANGSBUCH").Bold().FontSize(typo.TitleSize).FontFamily(typo.TitleFont).FontColor(typo.TitleColor);
                                        lc.Item().PaddingTop(2).Text(docTitleSub + " \u2022 " + periodText).FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                                    });
                                });
                                if (isTaxExport)
                                {
                                    // The tax caption is printed only for the tax export.
                                    contentCol.Item().PaddingBottom(5).Text(PraxisPdfHelpers.GetTaxRelevantInvoiceCaptionSsot()).FontSize(8.5f);
                                }
                                contentCol.Item().PaddingBottom(5).TranslateX(5).Text(tl => { tl.Span("ZEITRAUM: ").FontSize(8.5f); tl.Span(periodText).SemiBold().FontSize(8.5f); });
                                // The scope label depends on whether any listed invoice has
                                // ProfileId "MAIN", not on the profileId argument. An "ALL" report
                                // that contains one MAIN invoice is therefore labelled "Kassenarzt
                                // / GKV".
                                contentCol.Item().PaddingBottom(5).TranslateX(5).Text(tl => { tl.Span("PROFIL SCOPE: ").FontSize(8.5f); tl.Span($"{(periodInvoices.Any(i => i.ProfileId == "MAIN") ? "Kassenarzt / GKV" : "Alle Profile / BWA")}").SemiBold().FontSize(8.5f); });

                                contentCol.Item().PaddingVertical(3).BorderTop(0.5f).BorderColor(Colors.Grey.Lighten2);
                                // With no invoices, this return leaves the column lambda. No
                                // table, no generation lines and no closing "Generiert durch" line
                                // are rendered.
                                if (!periodInvoices.Any())
                                {
                                    contentCol.Item().PaddingVertical(40).AlignCenter().Text("Keine buchungsrelevanten Rechnungen im gewählten Zeitraum gefunden.").Italic().FontSize(9);
                                    return;
                                }
                                contentCol.Item().PaddingVertical(3).BorderTop(0.5f).BorderColor(Colors.Grey.Lighten2);
                                contentCol.Item().PaddingTop(8).AlignCenter().Text("Generiert durch Praxismanager V2").Italic().FontSize(8);
                                contentCol.Item().Text($"Erstellt am: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(7.5f).Italic().AlignCenter().FontColor(typo.SubColor);
                                // The machine name, OS description and print author of the
                                // generating workstation are written into the PDF.
                                contentCol.Item().PaddingTop(2).AlignCenter().Text($"Workstation-Abfrage: {Environment.MachineName} \u2022 Betriebssystem: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}\n{PraxisPdfHelpers.GetPrintAuthorLine(praxis)}").FontSize(6.5f).Italic().FontColor(typo.SubColor);
                                
                                Func<string, string> nSvc = patient => string.IsNullOrWhiteSpace(patient) ? "—" : patient;
                                // Only the exact id "MAIN" selects the 8-column table; "ALL" and
                                // additional profiles use the 10-column table.
                                bool isMainTable = profileId == "MAIN";
                                
                                contentCol.Item().PaddingTop(6).PaddingHorizontal(5)
                                  .Table(table =>
                                {
                                    if (isMainTable)
                                    {
                                        table.ColumnsDefinition(col =>
                                        {
                                            col.RelativeColumn(1.2f); // Rech-Nr.
                                            col.ConstantColumn(75);   // Datum
                                            col.ConstantColumn(90);   // Patient
                                            col.ConstantColumn(100);  // Ing. Leistung
                                            col.ConstantColumn(55);   // Spezial.
                                            col.ConstantColumn(35);   // MwSt.
                                            col.RelativeColumn(3.8f); // Art
                                            col.ConstantColumn(70);   // Netto
                                        });
                                        ApplyPremiumTableFormatting(table, praxis);
                                        table.Header(header =>
                                        {
                                            // The 8 header cells match the 8 column definitions.
                                            // Each row below must also emit exactly 8 cells, or
                                            // the rows shift.
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignCenter().Text(PreServifyHeaderText("Rechnung"));
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignCenter().Text("Datum");
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignLeft().Text("Patient");
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignCenter().Text("Ing. Leistung");
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignCenter().Text(PreServifyHeaderText("Ausnahme"));
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignCenter().Text("MwSt.");
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignLeft().Text("Art / Abrechnung");
                                            header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignRight().Text(PreServifyHeaderText("Netto Behandlung"));
                                        });
                                        // The total sums the unrounded per-row nets and is rounded
                                        // only when printed. Three invoices of 10.00 each show
                                        // 8.40 per row, but the total prints 25.21 (3 × 8.4033…).
                                        decimal tNet = 0;
                                        uint row = 0;
                                        // This runs once before the rows because GetParsedArt
                                        // reads praxis.FormCategories.
                                        EnsureMainCategoriesSeeded(praxis);
                                        foreach (var inv in periodInvoices)
                                        {
                                            // Every row's net is derived as gross / 1.19. For
                                            // example, 119.00 gives 100.00 and 50.00 gives 42.02.
                                            decimal iNet = inv.TotalAmount / 1.19m;
                                            tNet += iNet;
                                            string EffectiveInvoiceDate(InvoiceEntity i) => i.AppointmentDatum.HasValue ? i.AppointmentDatum.Value.ToString("dd.MM.yyyy") : i.InvoiceDate.ToString("dd.MM.yyyy");
                                            // The tax export shows the issue date, blank when
                                            // unset. The normal view shows the service date and
                                            // falls back to the issue date.
                                            string invDate = isTaxExport ? (inv.InvoiceDate == default ? string.Empty : inv.InvoiceDate.ToString("dd.MM.yyyy")) : EffectiveInvoiceDate(inv);
                                            string PatientLabel(InvoiceEntity i)
                                            {
                                                // If the self-pay reason contains "Verweigerung"
                                                // (case-insensitive) or IsBfd is set, the second
                                                // line becomes billing detail plus the
                                                // data-protection note, and the employer model is
                                                // not shown.
                                                bool lockda = (!string.IsNullOrWhiteSpace(i.SelfPayReason) && i.SelfPayReason.Contains("Verweigerung", StringComparison.OrdinalIgnoreCase)) || i.IsBfd;
                                                string bDetailSsot = PraxisPdfHelpers.GetBillingModelDetail(i);
                                                var (empW, empP) = PraxisPdfHelpers.EmployerBillingModel(i);
                                                // The second line shows "employer – model" only when
                                                // the employer part is non-blank; otherwise it shows
                                                // the billing detail.
                                                return PraxisPdfHelpers.ComposeTwoLineCell(PraxisPdfHelpers.GetInvoicePatientDisplayName(i, patientNames), lockda ? $"{bDetailSsot} / Datenschutz ausgeschlossen" : (string.IsNullOrWhiteSpace(empW) ? bDetailSsot : $"{empW} – {empP}"));
                                            }
                                            (string Art, string SA) GetParsedArt(InvoiceEntity inv)
                                            {
                                                string opt = inv.CategoryOption ?? "";
                                                // The name is looked up by PatientId as a string key
                                                // and falls back to inv.PatientName. It is only used
                                                // to match number categories assigned to a person.
                                                string pName = patientNames != null && inv.PatientId.HasValue && patientNames.ContainsKey(inv.PatientId.Value.ToString()) ? patientNames[inv.PatientId.Value.ToString()] : (inv.PatientName ?? "");
                                                PraxismanagerV2.Core.Models.FormCategoryModel numCat = null; bool exCat = false;
                                                try
                                                {
                                                    // A blank NumberCycle is matched against categories
                                                    // whose Center is "ALL".
                                                    string invC = string.IsNullOrEmpty(inv.NumberCycle) ? "ALL" : inv.NumberCycle;
                                                    // The chosen category has the invoice's center,
                                                    // matches the assigned person, and has a range
                                                    // containing the invoice number. The range bounds
                                                    // may be given in either order and are inclusive, so
                                                    // [500, 100] contains 250. A non-numeric invoice
                                                    // number matches nothing. With several matches, the
                                                    // lowest first bound wins.
                                                    var tmp = praxis.FormCategories?.Where(c => c.IsNumberCategory && c.Center == invC && MatchesAssignedPatientPerson(c, pName)).Select(c => (Category: c, Range: ResolveNumberRange(c)))
                                                                                                         .Where(x => x.Range is int[] rr && rr.Length >= 2 && TryParseWholeNumber(inv.InvoiceNo, out int n) && n >= Math.Min(rr[0], rr[1]) && n <= Math.Max(rr[0], rr[1]))
                                                                                                         .OrderBy(static x => x.Range[0])
                                                                                                         .FirstOrDefault();
                                                    numCat = tmp?.Category;
                                                    // InvoiceMode and Center are read by property name.
                                                    // The category counts as exempt when InvoiceMode
                                                    // contains "EXEMPT" or Center is blank or "BWA".
                                                    bool ex(object cC) { var ie = cC?.GetType().GetProperty("InvoiceMode")?.GetValue(cC, null)?.ToString()?.IndexOf("EXEMPT", StringComparison.OrdinalIgnoreCase) >= 0; var cs = cC?.GetType().GetProperty("Center")?.GetValue(cC, null)?.ToString(); return ie || cs == null || string.IsNullOrWhiteSpace(cs) || cs == "BWA"; };
                                                    exCat = numCat != null && ex(numCat);
                                                }
                                                catch { }
                                                // For a blank or "ALL" cycle, the category lookup
                                                // above is ignored and the label is derived from the
                                                // option and self-pay data alone.
                                                if (string.IsNullOrWhiteSpace(inv.NumberCycle) || inv.NumberCycle == "ALL")
                                                {
                                                    string copt = string.IsNullOrEmpty(inv.CategoryOption) ? "Privat" : inv.CategoryOption;
                                                    // A self-pay share other than 0 % or 100 % (e.g. 50
                                                    // %) is relabelled "IGeL (Splitt)", unless the
                                                    // option already names IGeL or Privat. A missing
                                                    // option counts as "Privat".
                                                    if (!copt.Contains("IGeL", StringComparison.OrdinalIgnoreCase) && !copt.Contains("Privat", StringComparison.OrdinalIgnoreCase) && inv.SelfPayPercent != 100m && inv.SelfPayPercent != 0m) copt = "IGeL (Splitt)";
                                                    // With no reason and 0 % self-pay, the fixed waiver
                                                    // text is shown instead of an empty reason.
                                                    return (copt, string.IsNullOrEmpty(inv.SelfPayReason) && inv.SelfPayPercent == 0m ? "Zuzahlung Patient/Kasse: Erlass" : inv.SelfPayReason);
                                                }
                                                if (numCat != null)
                                                {
                                                    bool al = TryAllocateInvoiceSegments(inv, numCat, praxis.FormCategories, out InvoiceSegmentAllocation s);
                                                    // Exempt categories and failed allocations show a
                                                    // scenario line with the remaining amount. When that
                                                    // builder returns null, the fixed fallback text is
                                                    // used.
                                                    if (exCat || !al)
                                                    {
                                                        string t = $"{s.RemainingToBill:N2} €";
                                                        return (BuildAllocationScenarioLine(numCat, s, "(RE-NR-ABRECHNUNG)", t) ?? "Elternzeit / Postalisch", s.OriginalReason);
                                                    }
                                                    return (opt, s.OriginalReason);
                                                }
                                                return (opt, inv.SelfPayReason);
                                            }
                                            // Only UST_19, UST and TAX_19 render as 19 %. Every
                                            // other code, including null and unknown values,
                                            // renders as 0 %.
                                            string SSOTRenderTax(string b) => b switch { "UST_19" => "19% MWSt.", "UST" => "19% MWSt.", "TAX_19" => "19% MWSt.", "TAX_FREE" => "0% SteuerFrei", "GEFALLS" => "0% SteuerFrei", "GEM\u00C4SS" => "0% SteuerFrei", "AMD" => "0% SteuerFrei", _ => "0% SteuerFrei" };
                                            // Numeric invoice numbers are zero-padded to 8 digits,
                                            // so "4711" becomes "00004711". Values that do not
                                            // parse as int are printed as stored. The thin bottom
                                            // rule is left off the last row.
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignCenter().Text(inv.InvoiceNo != null && int.TryParse(inv.InvoiceNo, out int iNo) ? iNo.ToString("D8") : (inv.InvoiceNo ?? ""));
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignCenter().Text(invDate);
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignLeft().TwoLineMarkdownCell(PatientLabel(inv), 90, Colors.Black, typo.BodySize);
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignCenter().TwoLineMarkdownCell(isTaxExport ? (PraxisPdfHelpers.GetServicePerformedBySsotLabelResolved(inv, praxis) ?? "—") : nSvc(inv.TreatmentType), 90, Colors.Black, typo.BodySize);
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignCenter().TwoLineMarkdownCell(isTaxExport ? (PraxisPdfHelpers.GetCaseExceptionSsotLabelResolved(inv, praxis) ?? "—") : nSvc(PraxisPdfHelpers.GetCourseExceptionDisplayName(inv)), 70, Colors.Black, typo.BodySize);
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignCenter().TwoLineMarkdownCell(isTaxExport ? (InvoicePdfSsotService.GetVatPaymentSsotLabelResolved(inv, praxis) ?? "—") : SSOTRenderTax(EvaluateWorthBudget(inv, praxis)), 45, Colors.Black, typo.BodySize);
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignLeft().TwoLineMarkdownCell(isTaxExport ? (PraxisPdfHelpers.GetContractArrangementSsotLabelResolved(inv, praxis) ?? "—") : GetParsedArt(inv).Art + " / " + GetParsedArt(inv).SA, 100, Colors.Black, typo.BodySize);
                                            table.Cell().BorderBottom(row < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignRight().Text($"{iNet:N2}\u00A0€");
                                            row++;
                                        }
                                        // The 7 spanned cells plus the amount cell fill the 8
                                        // columns. Change this span if columns are added or
                                        // removed.
                                        table.Cell().ColumnSpan(7).PaddingVertical(8).AlignRight().Text("Summe Netto (Eingang):").FontSize(typo.BodySize);
                                        table.Cell().PaddingVertical(8).PaddingHorizontal(4).AlignRight().Text($"{tNet:N2}\u00A0€").Bold().FontSize(typo.BodySize);
                                        // Returning here keeps the 10-column definition below from
                                        // being applied to the MAIN table.
                                        return;
                                    }
                                    table.ColumnsDefinition(col =>
                                    {
                                        col.ConstantColumn(95);  // Datum
                                        col.ConstantColumn(100); // Rechnung
                                        col.RelativeColumn(4.5f);// Patient BWA
                                        col.ConstantColumn(90);  // Netto
                                        col.ConstantColumn(70);  // Mwst
                                        col.ConstantColumn(115); // Storno (Betrag)
                                        col.ConstantColumn(55);  // Stornodatum
                                        col.ConstantColumn(100); // Brutto-Rechnungsaus.
                                        col.ConstantColumn(75);  // Steuer Storno
                                        col.ConstantColumn(105); // Report Netto +/-
                                    });
                                    ApplyPremiumTableFormatting(table, praxis);
                                    table.Header(header =>
                                    {
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).Text("Datum");
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).Text(PreServifyHeaderText("Rechnung"));
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).Text("Patient");
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignRight().Text(PreServifyHeaderText("Netto"));
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignRight().Text(PreServifyHeaderText("Mwst"));
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignRight().Text(PreServifyHeaderText("Storno"));
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignCenter().Text("Datum");
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignRight().Text(PreServifyHeaderText("Brutto"));
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignRight().Text("Steuer");
                                        header.Cell().BorderBottom(1f).BorderColor(Colors.Black).AlignRight().Text("Netto-Diff.");
                                    });
                                    decimal tSalesNet=0, tSalesVat=0, tStornoNet=0, tGrossOut=0, tGrossVat=0, tNetReport=0;
                                    uint r = 0;
                                    foreach (var inv in periodInvoices)
                                    {
                                        // Row inclusion is by service date, but revenue and storno
                                        // totals count only invoices issued within the period. An
                                        // invoice serviced in the period but issued outside it
                                        // shows 0 in its Netto-Diff cell.
                                        bool inPeriod = inv.InvoiceDate >= startDate && inv.InvoiceDate <= endDate;
                                        // A cancelled invoice counts negative. A gross of 119.00
                                        // gives a net of 100.00 and 19.00 tax; when cancelled,
                                        // these become -100.00 and -19.00.
                                        decimal eff = inv.IsStorniert ? -inv.TotalAmount : inv.TotalAmount;
                                        decimal netR = eff / 1.19m;
                                        decimal vatR = eff - netR;
                                        // Storno-Realereignis: ausgestellt UND im Kalendermonat des Ausstellungsdatums storniert UND Stornodatum gesetzt.
                                        bool tax = InvoicePdfSsotService.IsRealTaxRelevantStorno(inv);
                                        decimal stornoNet = 0m, stornoVat = 0m, stornoGross = 0m;
                                        if (tax)
                                        {
                                            // The storno amounts come from the positive liability
                                            // amount, split at 19 %. For example, 59.50 gives a
                                            // net of 50.00 and 9.50 tax. They stay 0 unless the
                                            // storno is tax-relevant.
                                            stornoNet = InvoicePdfSsotService.GetTaxExactPositiveHaftung(inv) / 1.19m;
                                            stornoVat = InvoicePdfSsotService.GetTaxExactPositiveHaftung(inv) - stornoNet;
                                            stornoGross = InvoicePdfSsotService.GetTaxExactPositiveHaftung(inv);
                                        }
                                        // Within the period, a non-negative amount reports its
                                        // net, and a negative amount reports minus the
                                        // tax-relevant storno net. A cancellation that is not
                                        // tax-relevant therefore reports 0, not -100.00.
                                        decimal reportN = inPeriod ? (eff >= 0 ? netR : -stornoNet) : 0;
                                        if (inPeriod)
                                        {
                                            tSalesNet += netR; tSalesVat += vatR;
                                            tStornoNet += stornoNet;
                                        }
                                        tGrossOut += stornoGross; tGrossVat += stornoVat; tNetReport += reportN;
                                        string dtIssue(InvoiceEntity i) => i.InvoiceDate.ToString("dd.MM.yyyy");
                                        string dtApp(InvoiceEntity i) => i.AppointmentDatum.HasValue ? i.AppointmentDatum.Value.ToString("dd.MM.yyyy") : "—";
                                        // This is the opposite of the MAIN table. The tax export
                                        // shows the service date ("—" when none), and the normal
                                        // view shows the issue date.
                                        string dsCell = isTaxExport ? dtApp(inv) : dtIssue(inv);
                                        string stornoCell = tax ? PdfFormatCurrency(stornoNet) : "—";
                                        // The storno date is printed without a year, and only when
                                        // it falls in the same month and year as the issue date.
                                        string stornoDateCell = (tax && inv.StornoDatum.HasValue && inv.StornoDatum.Value.Month == inv.InvoiceDate.Month && inv.StornoDatum.Value.Year == inv.InvoiceDate.Year) ? inv.StornoDatum.Value.ToString("dd.MM.") : "—";
                                        // The "-" is prefixed to a positive amount, so the cell
                                        // reads like "-59,50 €".
                                        string grossOutCell = tax ? "-" + PdfFormatCurrency(stornoGross) : "—";
                                        string stornoVatCell = tax ? "-" + PdfFormatCurrency(stornoVat) : "—";
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).Text(dsCell).FontSize(7.5f);
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).Text(inv.InvoiceNo != null && int.TryParse(inv.InvoiceNo, out int ri) ? ri.ToString("D8") : (inv.InvoiceNo ?? "")).FontSize(7.5f);
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).Text(text => { text.DefaultTextStyle(style => style.FontSize(typo.BodySize).FontFamily(typo.BodyFont)); text.Element(line => ApplyPremiumMarkdownLine(line, $"{PraxisPdfHelpers.GetCleanPatientName(inv, patientNames)}", Colors.Black, false, false, typo.BodySize)); });
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignRight().Text(PdfFormatCurrency(netR));
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignRight().Text(PdfFormatCurrency(vatR));
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignRight().Text(stornoCell).FontColor(Colors.Red.Medium);
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignCenter().Text(stornoDateCell).FontColor(Colors.Red.Medium);
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignRight().Text(grossOutCell).FontColor(Colors.Red.Medium);
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignRight().Text(stornoVatCell).FontColor(Colors.Red.Medium);
                                        table.Cell().BorderBottom(r < periodInvoices.Count - 1 ? 0.2f : 0f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4).AlignRight().Text(text => { text.DefaultTextStyle(style => style.FontSize(typo.BodySize).FontFamily(typo.BodyFont)); text.Element(line => ApplyPremiumMarkdownLine(line, PdfFormatCurrency(reportN), Colors.Black, false, false, typo.BodySize)); });
                                        r++;
                                    }
                                    // The spanned 3 cells cover Datum, Rechnung and Patient, so
                                    // the following amounts line up under Netto, Mwst and Storno.
                                    table.Cell().ColumnSpan(3).PaddingVertical(8).AlignRight().Text("Summe Netto Erlöse &amp; Stornotabelle:").FontSize(typo.BodySize);
                                    table.Cell().PaddingVertical(8).PaddingHorizontal(4).AlignRight().Text(PdfFormatCurrency(tSalesNet)).Bold().FontSize(typo.BodySize);
                                    table.Cell().PaddingVertical(8).PaddingHorizontal(4).AlignRight().Text(PdfFormatCurrency(tSalesVat)).Bold().FontSize(typo.BodySize);
                                    table.Cell().PaddingVertical(8).PaddingHorizontal(4).AlignRight().Text("-" + PdfFormatCurrency(tStornoNet)).Bold().FontColor(Colors.Red.Medium).FontSize(typo.BodySize);
                                    // This sum covers every listed invoice regardless of issue
                                    // date. It is computed independently of the per-row Netto-Diff
                                    // values.
                                    table.Cell().PaddingVertical(8).PaddingHorizontal(4).AlignRight().Text(PdfFormatCurrency(periodInvoices.Sum(i => InvoicePdfSsotService.TaxRealEffective(i) / 1.19m))).Bold().FontSize(typo.BodySize);
                                });

                                // This line is reached only when invoices exist, because of the
                                // early return above.
                                contentCol.Item().PaddingTop(8).BorderTop(0.8f).BorderColor(Colors.Grey.Lighten2).PaddingTop(8).AlignCenter().Text("Generiert durch Praxismanager V2").Italic().FontSize(typo.FooterSize).FontColor(typo.FooterColor);
                            });
                        });
                    }
                    finally
                    {
                        // The temporary logo file is removed only when logo bytes were resolved
                        // and the settings mark the logo as temporary. This also happens when
                        // building the page throws.
                        if (logoBytes != null && praxis?.LogoIsTemp == true) TryDeleteTempLogoFile();
                    }
                });
            });

            document.GeneratePdf(targetPath);
        });
    }

    /// <summary>
    /// Builds the process documentation from the practice settings, facts about the generating
    /// machine, and the database initialisation snapshot, then writes it to targetPath.
    /// </summary>
    public async Task GenerateVerfahrensdokumentationPdfAsync(string targetPath)
    {
        var praxis = GetPraxisSettings();

        // These values are captured on the calling thread. They describe the workstation
        // generating the PDF, not the database host.
        string osInfo = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        string archInfo = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        string pcName = Environment.MachineName;
        string userName = Environment.UserName;
        // If the executing assembly has no version, "Unbekannt" is printed.
        string appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unbekannt";

        // The tier comparison ignores case but not surrounding whitespace. "PREM" and "PREMIUM"
        // rank the same.
        bool isUltra = string.Equals(praxis.LicenseTier, "ULTRA", StringComparison.OrdinalIgnoreCase);
        bool isPremiumOrHigher = isUltra
            || string.Equals(praxis.LicenseTier, "PREM", StringComparison.OrdinalIgnoreCase)
            || string.Equals(praxis.LicenseTier, "PREMIUM", StringComparison.OrdinalIgnoreCase);

        // ---------------------------------------------------------------------
        // Phase 3A – Premium anwenden (SSOT: PraxisSettings.PdfTypography*)
        // ---------------------------------------------------------------------
        const float defaultTitle = 14f;
        const float defaultSub   = 11f;
        const float defaultBody  = 8.5f;
        const float defaultFooter= 7.5f;
        PdfTypography typo = ResolvePdfTypography(praxis, defaultTitle, defaultSub, defaultBody, defaultFooter);

        string colorTextMain  = typo.BodyColor;
        string colorTextMuted = "#666666";
        string colorLine      = "#EAE6DF";

        var documentation = new ProcedureDocumentationScope
        {
            service = this, praxis = praxis, typo = typo, colorTextMain = colorTextMain, colorTextMuted = colorTextMuted, colorLine = colorLine,
            isUltra = isUltra, isPremiumOrHigher = isPremiumOrHigher, userName = userName, osInfo = osInfo, archInfo = archInfo, pcName = pcName,
            appVersion = appVersion, targetPath = targetPath
        };
        await Task.Run(documentation.Generate);
    }

    /// <summary>
    /// Builds the processing register. Each configured activity becomes a numbered card, followed
    /// by an integrations section when any integration applies. vvtConfig must not be null:
    /// dereferencing it happens during GeneratePdf and would fault the awaited task.
    /// </summary>
    public async Task GenerateVvtPdfAsync(VvtConfigModel vvtConfig, string targetPath)
    {
        var praxis = GetPraxisSettings();

        // Tier bestimmen, um nur angeschaltete Integrationsmodule auszuweisen
        string tier = (praxis.LicenseTier ?? "BASIC").Trim().ToUpperInvariant();
        bool isUltra     = tier == "ULTRA";
        bool isPremOrUltra = isUltra || tier == "PREM" || tier == "PREMIUM";
        // The cloud database is reported only under Ultra, even when cloud settings exist on a
        // lower tier.
        bool isCloudDb   = isUltra && (praxis.UseCloudDatabase || !string.IsNullOrWhiteSpace(praxis.CloudConnectionString));

        // Google (Kalender bzw. OAuth-Token-Datei im ApplicationData-/GoogleAuth-Ordner)
        string googleAppData   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "GoogleAuth");
        bool hasGoogleCalendar = !string.IsNullOrWhiteSpace(praxis.GoogleCalendarUrl);
        // The token folder is checked only when no calendar URL is set. A token file alone marks
        // Google as present.
        if (!hasGoogleCalendar && Directory.Exists(googleAppData))
        {
            try { hasGoogleCalendar = Directory.GetFiles(googleAppData, "*", SearchOption.AllDirectories).Length > 0; }
            catch { /* nicht lesbar → wie nicht vorhanden behandeln */ }
        }

        bool hasMicrosoft    = praxis.MicrosoftConnected;
        bool hasMicrosoftMail= praxis.MicrosoftConnected && praxis.EnableMicrosoftEmail;
        bool hasZoom         = isUltra && praxis.ZoomConnected;
        bool hasOnlineBooking= isUltra && !string.IsNullOrWhiteSpace(praxis.OnlineBooking?.BookingLinkSlug);
        bool hasSms          = isUltra && praxis.AutoReminderSmsEnabled; // E-Mail-Erinnerungen sind für alle Tarife; SMS nur Ultra

        // ---------------------------------------------------------------------
        // Phase 3A – Premium anwenden (SSOT: PraxisSettings.PdfTypography*)
        // ---------------------------------------------------------------------
        const float defaultTitle = 14f;
        const float defaultSub   = 12f;
        const float defaultBody  = 8.5f;
        const float defaultFooter= 7.5f;
        PdfTypography typo = ResolvePdfTypography(praxis, defaultTitle, defaultSub, defaultBody, defaultFooter);

        string colorTextMain  = typo.BodyColor;
        string colorTextMuted = "#666666";
        string colorLine      = "#EAE6DF";

        var register = new ProcessingRegisterScope
        {
            service = this, typo = typo, praxis = praxis, colorLine = colorLine, colorTextMuted = colorTextMuted, colorTextMain = colorTextMain,
            isCloudDb = isCloudDb, isPremOrUltra = isPremOrUltra, vvtConfig = vvtConfig, isUltra = isUltra, hasOnlineBooking = hasOnlineBooking,
            hasSms = hasSms, hasMicrosoft = hasMicrosoft, hasMicrosoftMail = hasMicrosoftMail, hasGoogleCalendar = hasGoogleCalendar, hasZoom = hasZoom,
            targetPath = targetPath
        };
        await Task.Run(register.Generate);
    }

    /// <summary>
    /// Items pass through CleanPdfAnswer and blanks are dropped. The result is null, not an empty
    /// string, when nothing remains, so callers must handle null.
    /// </summary>
    internal static string PdfJoin(string sep, params string[] items)
    {
        var cleaned = items.Select(CleanPdfAnswer).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return cleaned.Any() ? string.Join(sep, cleaned) : null;
    }

    /// <summary>
    /// The value is formatted with the current thread culture. Under de-DE, 1234.5 gives "1.234,50
    /// €". The no-break space keeps amount and sign on one line.
    /// </summary>
    internal static string PdfFormatCurrency(decimal v) => $"{v:N2}\u00A0€";

    /// <summary>
    /// This expects a non-negative magnitude and always prefixes "-", so 5 gives "-5,00 €".
    /// </summary>
    internal static string PdfFormatNegativeCurrency(decimal v) => $"-{v:N2}\u00A0€";

    /// <summary>
    /// One decimal with a no-break space: 12.34 gives "12,3 %" under de-DE.
    /// </summary>
    internal static string PdfFormatPercentage(decimal v) => $"{v:N1}\u00A0%";

    internal static string ApplyNbsps(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return text
            .Replace(" €", "\u00A0€")
            .Replace(" %", "\u00A0%")
            .Replace("Ø ", "Ø\u00A0")
            .Replace(". Tag", ".\u00A0Tag")
            .Replace(" Tage", "\u00A0Tage")
            .Replace(" / Std.", "\u00A0/\u00A0Std.")
            .Replace("ggü. ", "ggü.\u00A0");
    }

    /// <summary>
    /// Font, size and colour are grouped per role: title, subtitle, body, footer. Positional
    /// construction depends on this parameter order.
    /// </summary>
    protected readonly record struct PdfTypography(
        string TitleFont, float TitleSize, string TitleColor,
        string SubFont, float SubSize, string SubColor,
        string BodyFont, float BodySize, string BodyColor,
        string FooterFont, float FooterSize, string FooterColor);
}

/*
 * Works out an invoice's net, VAT and gross totals from the current line items, the discount entry
 * and the VAT settings, and stores them in the observable total properties. It then rebuilds
 * PlausibilityWarnings from the same items. Each item whose factor is above 2.3 and has no
 * justification is flagged. Further warnings come from which codes (Ziffern) occur together.
 * CalculateTotal always ends by running the plausibility check, and that check clears the list
 * first, so the warnings only ever reflect the latest calculation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Pages;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Windows.Media.Ocr;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class InvoicesViewModel : ObservableObject
    {
        // ── CALCULATE TOTALS & PLAUSIBILITATSPRUFUNG ───────
        public void CalculateTotal()
        {
            decimal subtotal = 0;
            foreach (var pos in CurrentInvoiceItems)
            {
                // Rows whose Ziffer is exactly one or two spaces or "TERMIN" add nothing to the
                // sum.
                if (pos.Ziffer == " " || pos.Ziffer == "  " || pos.Ziffer == "TERMIN") continue;
                // Each line is rounded to cents before summing, and a factor of 0 counts as 1.
                // Example: Menge 1, Einzelpreis 12.345, Faktor 0 gives 12.345, which rounds away
                // from zero to 12.35.
                decimal lineCost = Math.Round(pos.Menge * pos.Einzelpreis * (pos.Faktor == 0 ? 1 : pos.Faktor), 2, MidpointRounding.AwayFromZero);
                subtotal += lineCost;
            }
            subtotal = Math.Round(subtotal, 2, MidpointRounding.AwayFromZero);

            decimal discountVal = 0;
            // The € and % signs are stripped only so that the number can parse. IsRabattProzent
            // alone decides the unit. TryParse uses the current culture, and empty or unparseable
            // input leaves the discount at 0.
            string cleanDisc = RabattEingabe.Replace("€", "").Replace("%", "").Trim();
            if (decimal.TryParse(cleanDisc, out decimal parsedDisc))
            {
                // Example: a subtotal of 123.45 and an input of "10 %" gives 12.345, which rounds
                // to 12.35.
                if (IsRabattProzent)
                    discountVal = Math.Round(subtotal * (parsedDisc / 100), 2, MidpointRounding.AwayFromZero);
                else
                    discountVal = Math.Round(parsedDisc, 2, MidpointRounding.AwayFromZero);
            }

            // A discount larger than the subtotal is clamped, so the net becomes 0 rather than
            // negative.
            subtotal = Math.Round(Math.Max(0, subtotal - discountVal), 2, MidpointRounding.AwayFromZero);

            // VAT is 0 when ApplyVat is off. Otherwise the invoice's own rate from ResolveTaxRate
            // is used, but only when an invoice is selected and IsTaxableMode accepts its
            // exemption value. Every other case falls back to 19 %.
            decimal vatRate = !ApplyVat
                ? 0m
                : (SelectedInvoice != null && IsTaxableMode(SelectedInvoice.UmsatzsteuerBefreiung)
                    ? ResolveTaxRate(SelectedInvoice.UmsatzsteuerBefreiung)
                    : 0.19m);

            // Example: a net of 100.00 at 0.19 gives 19.00, so TotalBrutto becomes 119.00.
            decimal vatAmount = Math.Round(subtotal * vatRate, 2, MidpointRounding.AwayFromZero);

            TotalNetto = subtotal;
            TotalVat = vatAmount;
            // Both parts already have two decimals, so the gross total needs no further rounding.
            TotalBrutto = subtotal + vatAmount;

            // Bindings are told to re-read IsSammelrechnung after every recalculation.
            OnPropertyChanged(nameof(IsSammelrechnung));

            CheckGebuehPlausibility();
        }

        /// <summary>
        /// Returns true when "Begründung" (case-insensitive) appears in the item's LeistungText or
        /// in the given extra text. Because &amp;&amp; binds tighter than ||, each side checks its
        /// own text for blank first.
        /// </summary>
        private static bool HasFactorJustification(InvoiceItemEntity item, string zusatzText)
        {
            return !string.IsNullOrWhiteSpace(item.LeistungText)
                   && item.LeistungText.Contains("Begründung", StringComparison.OrdinalIgnoreCase)
                   || !string.IsNullOrWhiteSpace(zusatzText)
                   && zusatzText.Contains("Begründung", StringComparison.OrdinalIgnoreCase);
        }

        private void CheckGebuehPlausibility()
        {
            // Clearing first keeps repeated recalculations from piling up duplicate warnings.
            PlausibilityWarnings.Clear();

            // A non-blank ZusatzText being edited overrides the selected invoice's stored one.
            // With neither present, the text is empty.
            string effectiveZusatz = string.IsNullOrWhiteSpace(ZusatzText) ? (SelectedInvoice?.ZusatzText ?? string.Empty) : ZusatzText;

            // The limit is strict, so a factor of exactly 2.3 is not flagged. Each flagged item is
            // labelled by its trimmed Ziffer, or by its quoted LeistungText when the Ziffer is
            // blank. The factor drops trailing zeros, so 3.50 prints as 3.5.
            var highFactorPositions = CurrentInvoiceItems
                .Where(i => (i.Faktor > 2.3m) && !HasFactorJustification(i, effectiveZusatz))
                .Select(i => string.IsNullOrWhiteSpace(i.Ziffer)
                    ? $"„{(i.LeistungText ?? "Position").Trim()}“ ({i.Faktor:0.##}x)"
                    : $"{i.Ziffer.Trim()} ({i.Faktor:0.##}x)")
                .ToList();

            if (highFactorPositions.Count > 0)
            {
                // All offending items are collected into a single warning rather than one warning
                // each.
                AddWarning(
                    "Schwellenwert überschritten (Faktor > 2,3)",
                    $"Position(en) {string.Join(", ", highFactorPositions)} überschreiten den 2,3-fachen Regelsatz ohne erkennbare Begründung. Bitte medizinische Begründung (z. B. „Begründung: erhöhter Zeitaufwand / Schwierigkeitsgrad“) im Leistungstext oder Zusatztext ergänzen, um Kürzungen durch PKV/Beihilfe zu vermeiden.",
                    InfoBarSeverity.Warning,
                    SymbolRegular.Warning24);
            }

            // Codes are trimmed here, so the exact-match checks below still work on padded entries
            // such as "2 ".
            var ziffern = CurrentInvoiceItems
                .Where(i => !string.IsNullOrWhiteSpace(i.Ziffer) && i.Ziffer != " " && i.Ziffer != "TERMIN")
                .Select(i => i.Ziffer.Trim()).ToList();

            // With no codes, only the high-factor warning above can have been added.
            if (!ziffern.Any()) return;

            // Plain Contains needs the whole code to match. containsGroup also accepts sub-codes,
            // so "24" matches "24.3" but not "240".
            bool contains2 = ziffern.Contains("2");
            bool contains3 = ziffern.Contains("3");
            bool contains4 = ziffern.Contains("4");
            bool contains14_1 = ziffern.Contains("14.1");
            bool contains14_2 = ziffern.Contains("14.2");
            bool contains14_9 = ziffern.Contains("14.9");
            bool contains5 = ziffern.Contains("5");
            bool contains9 = containsGroup("9");
            bool contains10 = containsGroup("10");
            bool contains11_3 = ziffern.Contains("11.3");
            bool contains12_1 = ziffern.Contains("12.1");
            bool contains15_2 = ziffern.Contains("15.2");
            bool contains17_1 = ziffern.Contains("17.1");
            bool contains19_7 = ziffern.Contains("19.7");
            bool contains24 = containsGroup("24");
            bool contains25_26 = containsGroup("25") || containsGroup("26");
            bool contains34 = containsGroup("34");
            bool contains35 = containsGroup("35");
            bool contains34_2 = ziffern.Contains("34.2");
            bool contains38_4 = ziffern.Contains("38.4");
            // Any one of 6, 7 or 8 triggers the shared documentation hint.
            bool contains6to8 = ziffern.Any(z => z == "6" || z == "7" || z == "8");

            // Severity follows a pattern: exclusions use Error, reduction risks use Warning, and
            // general hints use Informational.
            if (contains2 && contains3)
                AddWarning("Ausschluss (Ziff. 2 & 3)", "Ziffer 2 (Ausführliche Anamnese) und Ziffer 3 (Kurze Info) schließen sich am selben Tag aus. Bitte nur eine abrechnen.", InfoBarSeverity.Error, SymbolRegular.ShieldError24);

            if (contains4 && (contains2 || contains3 || contains5))
                AddWarning("Ausschluss (Ziff. 4)", "Ziffer 4 wird in der Regel nur als alleinige Leistung (oder mit 1 / 17.1) erstattet. Kombination mit 2, 3 oder 5 führt sehr oft zu Streichungen.", InfoBarSeverity.Error, SymbolRegular.ShieldError24);

            // contains1 is a local function declared at the end of this method. C# lets it be
            // called before its declaration.
            if (contains14_1 && (contains1() || contains4 || contains14_2))
                AddWarning("Ausschluss (Ziff. 14.1)", "Ziffer 14.1 kann laut GebüH nicht neben Ziffer 1, 4 oder 14.2 berechnet werden.", InfoBarSeverity.Error, SymbolRegular.ShieldError24);

            if (contains14_9 && (contains1() || contains4))
                AddWarning("Ausschluss (Ziff. 14.9)", "Ziffer 14.9 ist laut GebüH nicht neben Ziffer 1 oder 4 berechenbar.", InfoBarSeverity.Error, SymbolRegular.ShieldError24);

            // Travel-cost codes (group 10) without any group-9 code count as an error.
            if (contains10 && !contains9)
                AddWarning("Fehlender Hausbesuch", "Es wurde Wegegeld/Wegekilometer (Ziff. 10.x) berechnet, aber Ziffer 9 (Hausbesuch) fehlt auf der Rechnung.", InfoBarSeverity.Error, SymbolRegular.ShieldError24);

            if (contains24)
            {
                // This warning needs both group 24 and group 25 or 26. The Sachkosten hint below
                // fires for 25/26 on its own.
                if (contains25_26) AddWarning("Kürzungsrisiko (Ziff. 24 & 25/26)", "Blutentnahme (24.x) und Injektion/Infusion (25.x/26.x) am selben Tag werten Kassen oft als zusammenhängende Leistung. Uhrzeiten dokumentieren!", InfoBarSeverity.Warning, SymbolRegular.Warning24);
            }

            if (contains34 && contains35)
                AddWarning("Kürzungsrisiko (Ziff. 34 & 35)", "Chiropraktik (34.x) und Osteopathie (35.x) am selben Tag / an derselben Körperregion werden extrem häufig gekürzt.", InfoBarSeverity.Warning, SymbolRegular.Warning24);

            // These informational hints fire whenever their code is present at all, regardless of
            // any combination.
            if (contains2)
                AddWarning("Hinweis (Ziff. 2)", "Ziffer 2 ist typischerweise nur 1x pro Behandlungsfall (ca. alle 6 Monate für dieselbe Diagnose) abrechenbar. Beträge im GebüH sind Richtwerte für 30 Minuten.", InfoBarSeverity.Informational, SymbolRegular.Info24);

            if (contains5)
                AddWarning("Hinweis (Ziff. 5)", "Ziffer 5 wird nur einmal pro Behandlungsfall neben einer anderen Leistung erstattet. Dauer (Start/Ende) & Medium (Telefon) unbedingt mit angeben!", InfoBarSeverity.Informational, SymbolRegular.Info24);

            if (contains6to8)
                AddWarning("Dokumentation (Ziff. 6-8)", "Erhöhte Sätze nur bei belegbarer Behandlung außerhalb der Aushang-Sprechzeiten. Die gewohnheitsmäßige Zeit ist hier maßgeblich.", InfoBarSeverity.Informational, SymbolRegular.Info24);

            if (contains10)
                AddWarning("Hinweis (Wegekilometer)", "Wegekilometer werden stets nach dem günstigsten Fahrtweg berechnet und sind bei mehreren Patienten auf der Strecke entsprechend aufzuteilen.", InfoBarSeverity.Informational, SymbolRegular.Info24);

            // Single-code hints match only the exact sub-code, not the surrounding group.
            if (contains11_3) AddWarning("Hinweis (Ziff. 11.3)", "Die reine Vervollständigung vorgefertigter Diätpläne ist nach GebüH nicht berechnungsfähig.", InfoBarSeverity.Informational, SymbolRegular.Info24);
            if (contains12_1) AddWarning("Hinweis (Ziff. 12.1)", "Die einfache Untersuchung auf Zucker, Eiweiß, pH und spez. Gewicht (Papierstreifen) ist nach GebüH eigentlich nicht separat berechnungsfähig.", InfoBarSeverity.Informational, SymbolRegular.Info24);
            if (contains15_2) AddWarning("Hinweis (Ziff. 15.2)", "Diagnostische Fotos (z.B. Iris) müssen zuvor mit dem Patienten vereinbart werden. Fotos für reine Studienzwecke darfst du nicht berechnen.", InfoBarSeverity.Informational, SymbolRegular.Info24);
            if (contains17_1) AddWarning("Hinweis (Ziff. 17.1)", "GebüH: Neurologische Untersuchung nur bei Erfordernis abrechnen.", InfoBarSeverity.Informational, SymbolRegular.Info24);
            if (contains19_7) AddWarning("Hinweis (Ziff. 19.7)", "Spezialbehandlungen von Sprechangst-Neurosen (Stottern) sind besonders zu vereinbaren.", InfoBarSeverity.Informational, SymbolRegular.Info24);
            if (contains25_26) AddWarning("Sachkosten (Infusionen/Injektionen)", "Für eingebrachte Medikamente (Ziff. 25.x/26.x) werden stets nur die nachweisbaren Eigenkosten erstattet (bitte genaue Art und Menge in der Rechnung angeben!).", InfoBarSeverity.Informational, SymbolRegular.Info24);
            if (contains34_2) AddWarning("Hinweis (Ziff. 34.2)", "Bei mehr als dreimaligem gezieltem Eingriff an der Wirbelsäule pro Behandlungsfall kann der Kostenträger eine Begründung verlangen.", InfoBarSeverity.Informational, SymbolRegular.Info24);
            if (contains38_4) AddWarning("Hinweis (Bäder / Packungen)", "Bäder oder Packungen, die nicht im Verzeichnis aufgeführt sind, sind nach vergleichbaren Positionen zu berechnen.", InfoBarSeverity.Informational, SymbolRegular.Info24);

            // Both local functions capture ziffern, so they see the trimmed, filtered list built
            // above.
            bool contains1() => ziffern.Contains("1");
            bool containsGroup(string group) => ziffern.Any(z => z == group || z.StartsWith(group + "."));
        }

        /// <summary>
        /// Warnings land in PlausibilityWarnings in the order the checks run: the factor warning
        /// first, then the exclusions, then the hints.
        /// </summary>
        private void AddWarning(string title, string message, InfoBarSeverity appearance, SymbolRegular icon)
        {
            PlausibilityWarnings.Add(new PlausibilityWarning { Title = title, Message = message, Appearance = appearance, Icon = icon });
        }
    }
}

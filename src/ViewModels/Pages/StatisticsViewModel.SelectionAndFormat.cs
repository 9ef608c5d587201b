/*
 * Reloads statistics whenever the year, profile or tax-rate text changes, and supplies static
 * helpers for classifying reduced-VAT invoices and for formatting CSV fields, amounts and XML
 * text. While _isUpdatingSelection is set, every change handler skips the reload. Each reload is
 * started without being awaited.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class StatisticsViewModel : ObservableObject
    {
        // Selektions- und Konfigurationssteuerung
        partial void OnSelectedYearChanged(string value)
        {
            // Blank years are ignored, so clearing the selection causes no reload.
            if (!this._isUpdatingSelection && !string.IsNullOrWhiteSpace(value))
            {
                // The task is discarded, so the handler returns before loading finishes.
                _ = this.LoadDataAsync();
            }
        }

        partial void OnSelectedProfileChanged(StammdatenProfil? value)
        {
            // A profile change reloads only once a year is chosen, and a null profile never
            // triggers a load.
            if (!this._isUpdatingSelection && value != null && !string.IsNullOrWhiteSpace(this.SelectedYear))
            {
                _ = this.LoadDataAsync();
            }
        }

        partial void OnSelectedTaxRateTextChanged(string value)
        {
            // Sobald der Steuersatz gewechselt wird, initiiere Neuberechnung
            if (!this._isUpdatingSelection && !string.IsNullOrWhiteSpace(value))
            {
                _ = this.LoadDataAsync();
            }
        }

        /// <summary>
        /// Holds per-profile account settings, each with a default so unset values still yield
        /// text.
        /// </summary>
        private sealed class DatevProfileAccounts
        {
            public string Kontenrahmen { get; set; } = "SKR03";
            public string Beraternummer { get; set; } = "";
            public string Mandantennummer { get; set; } = "";
            public string CustomErlosKonto { get; set; } = "";
            public string BankKonto { get; set; } = "1200";
            public string ErlosKontoSteuerfrei14 { get; set; } = "8100";
            public string ErlosKontoKleinunternehmer19 { get; set; } = "8195";
            public string ErlosKonto19Ust { get; set; } = "8400";
            public string ErlosKonto7Ust { get; set; } = "8300";
            public string KontoMahngebuehren { get; set; } = "2700";
            public string UmsatzsteuerBefreiung { get; set; } = "Heilpraktiker (§ 4 Nr. 14 UStG)";
            public bool IsZusatzProfil { get; set; }
        }

        internal static bool IsReducedVatRate(InvoiceEntity invoice, string taxNote)
        {
            if (!string.IsNullOrWhiteSpace(taxNote))
            {
                // Any note naming 7% or "Ermäßigt" counts as reduced, whatever the amounts.
                if (taxNote.Contains("7%", StringComparison.OrdinalIgnoreCase)
                    || taxNote.Contains("7 %", StringComparison.OrdinalIgnoreCase)
                    || taxNote.Contains("Ermäßigt", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Example: net 100 and VAT 7 give a ratio of 0.07, which is reduced, while VAT 19
            // gives 0.19, which is not. The zero check avoids dividing by zero.
            if (invoice.SummeNetto != 0m && invoice.SummeMwSt != 0m)
            {
                decimal ratio = Math.Abs(invoice.SummeMwSt / invoice.SummeNetto);
                if (ratio >= 0.05m && ratio <= 0.09m)
                {
                    return true;
                }
            }

            return false;
        }

        internal static string QuoteCsvField(string value)
        {
            // Line breaks become spaces so the field stays on one row, and quotes are doubled.
            string cleaned = (value ?? string.Empty).Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Replace("\"", "\"\"");
            return "\"" + cleaned + "\"";
        }

        internal static string FormatAmount(decimal value, CultureInfo culture)
        {
            // For example, 1234.5 with de-DE gives "1234,50", with no grouping.
            return value.ToString("0.00", culture);
        }

        internal static string EscapeXml(string text)
        {
            // Escapes the characters <, >, &, " and ' as entities, and null becomes an empty
            // string.
            return SecurityElement.Escape(text ?? string.Empty) ?? string.Empty;
        }
    }
}

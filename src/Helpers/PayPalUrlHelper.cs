/*
 * Turns a configured PayPal target into a payment link. BuildPaymentUrl first asks IsPayPalEmail
 * whether the target is an email address. If it is, it builds a standard checkout query with the
 * recipient, item name, invoice number and amount. Otherwise it reduces the target to a paypal.me
 * handle via ExtractPayPalMeHandle and builds a paypal.me link, optionally with the amount. The
 * class holds no state.
 */
using System;
using System.Globalization;

namespace PraxismanagerV2.Helpers
{
    public static class PayPalUrlHelper
    {
        public static bool IsPayPalEmail(string? rawTarget)
        {
            if (string.IsNullOrWhiteSpace(rawTarget))
                return false;

            var target = rawTarget.Trim();

            // A URL is never treated as an email address, even if it contains '@'.
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return false;

            if (target.StartsWith("@"))
                return false;

            var atIdx = target.IndexOf('@');
            return atIdx > 0 &&
                   !target.Contains(' ') &&
                   target.IndexOf('.', atIdx) > atIdx + 1 &&
                   atIdx == target.LastIndexOf('@');
        }

        public static string ExtractPayPalMeHandle(string? rawTarget)
        {
            if (string.IsNullOrWhiteSpace(rawTarget))
                return string.Empty;

            var target = rawTarget.Trim();

            if (target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                target = target[8..];
            else if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                target = target[7..];

            if (target.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                target = target[4..];

            if (target.StartsWith("paypal.me/", StringComparison.OrdinalIgnoreCase))
            {
                target = target[10..];
            }
            else if (target.StartsWith("paypal.com/paypalme/", StringComparison.OrdinalIgnoreCase))
            {
                target = target[20..];
            }

            // Leading '@' and '/' are dropped, so "@Name" and "/Name" both yield "Name".
            target = target.TrimStart('@', '/');

            var slashIdx = target.IndexOf('/');
            if (slashIdx >= 0)
                target = target[..slashIdx];

            var qIdx = target.IndexOf('?');
            if (qIdx >= 0)
                target = target[..qIdx];

            return target.Trim();
        }

        public static string BuildPaymentUrl(string? rawTarget, decimal amountEur, string? invoiceNumber = null, string? praxisName = null)
        {
            if (string.IsNullOrWhiteSpace(rawTarget))
                return string.Empty;

            var target = rawTarget.Trim();

            if (IsPayPalEmail(target))
            {
                // PayPal-Standard-Checkout für eine E-Mail-Adresse als Empfänger
                var itemName = !string.IsNullOrWhiteSpace(invoiceNumber) 
                    ? (!string.IsNullOrWhiteSpace(praxisName) ? $"Rechnung {invoiceNumber.Trim()} - {praxisName.Trim()}" : $"Rechnung {invoiceNumber.Trim()}")
                    : (!string.IsNullOrWhiteSpace(praxisName) ? $"Praxisrechnung {praxisName.Trim()}" : "Praxisrechnung");

                // Recipient and item name are escaped with Uri.EscapeDataString, so spaces and '@'
                // are encoded.
                var url = $"https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business={Uri.EscapeDataString(target)}&currency_code=EUR&no_shipping=1&item_name={Uri.EscapeDataString(itemName)}";
                
                if (!string.IsNullOrWhiteSpace(invoiceNumber))
                    url += $"&invoice={Uri.EscapeDataString(invoiceNumber.Trim())}";
                
                // A zero or negative amount is left out, leaving the payer to enter it. The
                // invariant "0.00" format turns 12.5 into "12.50", never "12,50".
                if (amountEur > 0)
                    url += $"&amount={amountEur.ToString("0.00", CultureInfo.InvariantCulture)}";

                return url;
            }

            // PayPal.me-Checkout (Standard): Handle extrahieren
            var handle = ExtractPayPalMeHandle(target);
            // A target that reduces to nothing, such as "paypal.me/", produces no link.
            if (string.IsNullOrEmpty(handle))
                return string.Empty;

            if (amountEur > 0)
            {
                var amountStr = amountEur.ToString("0.00", CultureInfo.InvariantCulture);
                // For handle "Name" and 25, the link ends with "/paypalme/Name/25.00EUR".
                return $"https://www.paypal.com/paypalme/{Uri.EscapeDataString(handle)}/{amountStr}EUR";
            }

            return $"https://www.paypal.com/paypalme/{Uri.EscapeDataString(handle)}";
        }
    }
}

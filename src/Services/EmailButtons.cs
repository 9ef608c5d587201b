using System;
using System.Net;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Schaltflächen in E-Mails: [[Anzeigetext|https://…]] im Nachrichtentext wird im HTML-Teil
    /// zur echten Schaltfläche; im reinen Text wird daraus der Anzeigetext mit der Adresse darunter.
    /// </summary>
    public static class EmailButtons
    {
        /// <summary>
        /// The label is matched lazily up to the first "|" followed by an http or https address.
        /// Neither part may span a line break, and the address ends at "]" or whitespace.
        /// </summary>
        private static readonly Regex Rx = new(@"\[\[(.+?)\|(https?://[^\]\s]+)\]\]", RegexOptions.Compiled);

        public static bool Has(string body) => !string.IsNullOrEmpty(body) && Rx.IsMatch(body);

        /// <summary>Platzhalter für den Textteil auflösen: "Anzeigetext:" und die Adresse in der
        /// nächsten Zeile.</summary>
        public static string ToPlain(string body) => Rx.Replace(body, m => m.Groups[1].Value + ":\n" + m.Groups[2].Value);

        /// <summary>Echte Schaltflächen für den HTML-Teil; der Hintergrund ist die Akzentfarbe, die
        /// Textfarbe richtet sich nach deren Helligkeit.</summary>
        public static string ToHtml(string htmlBody, string? accentColor = null)
        {
            var bg = !string.IsNullOrWhiteSpace(accentColor) ? accentColor!.Trim() : "#5A8F69";
            var fg = GetContrastTextColor(bg);
            return Rx.Replace(htmlBody, m =>
                $"<div style='margin:10px 0;'><a href='{WebUtility.HtmlEncode(m.Groups[2].Value)}' style='display:inline-block;background-color:{bg};color:{fg};text-decoration:none;font-weight:600;padding:12px 22px;border-radius:8px;font-size:15px;'>{WebUtility.HtmlEncode(m.Groups[1].Value)}</a></div>");
        }

        private static string GetContrastTextColor(string hex)
        {
            try
            {
                var h = hex.TrimStart('#');
                // A three-digit form like "abc" expands to "aabbcc".
                if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
                if (h.Length != 6) return "#ffffff";
                // Non-hex input such as "red" expands to "rreedd", fails to parse here and falls
                // back to white.
                var r = Convert.ToInt32(h.Substring(0, 2), 16);
                var g = Convert.ToInt32(h.Substring(2, 2), 16);
                var b = Convert.ToInt32(h.Substring(4, 2), 16);
                // #5A8F69 gives (0.299·90 + 0.587·143 + 0.114·105)/255 ≈ 0.48, so the text is
                // white. Only backgrounds above 0.65, such as #FFFFFF, get dark text.
                return (0.299 * r + 0.587 * g + 0.114 * b) / 255 > 0.65 ? "#1f2937" : "#ffffff";
            }
            catch { return "#ffffff"; }
        }
    }
}

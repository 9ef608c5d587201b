using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Wandelt HTML-Inhalte aus Terminnotizen (CalendarNotes) in lesbaren Klartext:
    /// Markup wird entfernt, Links bleiben mit Kontext erhalten.
    /// </summary>
    public static class CalendarNotesHtmlHelper
    {
        // ------------------------------------------------------------------ KOMPILIERTE REGEXE
        private static readonly Regex s_looksLikeHtmlRx = new Regex(
            @"<\s*/?\s*(?:html|head|body|div|p|span|br|a|table|tbody|tr|td|ul|ol|li|b|strong|i|em|u|font|hr|h[1-6])\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Comments and head/style/script/title blocks are dropped with their content, so CSS
        /// rules, script code or a page title never end up in the text.
        /// </summary>
        private static readonly Regex s_silentBlocksRx = new Regex(
            @"<!--[\s\S]*?-->|<\s*(?:head|style|script|title)\b[^>]*>[\s\S]*?<\s*/\s*(?:head|style|script|title)\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex s_anchorRx = new Regex(
            @"<\s*a\b[^>]*?\bhref\s*=\s*(?:""([^""]+)""|'([^']+)'|([^\s>""']+))[^>]*>([\s\S]*?)<\s*/\s*a\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex s_lineBreakTagsRx = new Regex(
            @"<\s*br\s*/?\s*>|<\s*/\s*(?:p|div|tr|li|h[1-6]|blockquote)\s*>|<\s*hr\b[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex s_listItemStartRx = new Regex(@"<\s*li\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_anyHtmlTagRx = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex s_separatorLineRx = new Regex(@"^[\s_\-─━═]{12,}$", RegexOptions.Compiled);
        private static readonly Regex s_multiSpacesRx = new Regex(@"[ \t]{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Liefert einen bereinigten Klartext. Reiner Text wird unverändert zurückgegeben.
        /// Nutzdaten (z.B. der Link eines Online-Meetings) bleiben erhalten — nur die
        /// Markup-Hülle wird entfernt.
        /// </summary>
        public static string CleanHtmlIfNeeded(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return raw ?? string.Empty;
            // Only a known tag name counts as HTML; plain text containing a bare "<", such as "a <
            // b", comes back unchanged.
            if (!s_looksLikeHtmlRx.IsMatch(raw)) return raw;

            // Runs before the anchor pass so that links inside comments or script blocks are not
            // rendered.
            var text = s_silentBlocksRx.Replace(raw, string.Empty);

            // Anker: Link + Anzeigetext mit Kontext rendern. mailto:-Links werden
            // auf Name und Adresse reduziert.
            text = s_anchorRx.Replace(text, m =>
            {
                // Exactly one of groups 1–3 is filled: double-quoted, single-quoted or unquoted
                // href.
                var hrefRaw = m.Groups[1].Length > 0 ? m.Groups[1].Value
                            : m.Groups[2].Length > 0 ? m.Groups[2].Value
                            : m.Groups[3].Value;
                var href = WebUtility.HtmlDecode(hrefRaw).Trim();
                var inner = WebUtility.HtmlDecode(s_anyHtmlTagRx.Replace(m.Groups[4].Value, string.Empty)).Trim();
                inner = s_multiSpacesRx.Replace(inner.Replace('\r', ' ').Replace('\n', ' '), " ").Trim();

                if (string.IsNullOrEmpty(href)) return inner;

                if (href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    var address = href.Substring(7).Split('?')[0].Trim();
                    // Nur die Adresse, wenn der Anzeigetext fehlt oder ihr entspricht.
                    if (string.IsNullOrEmpty(inner) || string.Equals(inner, address, StringComparison.OrdinalIgnoreCase))
                        return address;
                    return inner + " (" + address + ")";
                }

                // Anzeigetext fehlt oder nennt das Ziel schon → nur den href.
                if (string.IsNullOrEmpty(inner) || inner.Contains(href, StringComparison.OrdinalIgnoreCase)
                    || href.StartsWith(inner, StringComparison.OrdinalIgnoreCase))
                    return href;
                return inner + ":\n" + href;
            });

            // Listenpunkte mit Bullet einrücken, Block-Tags zu Zeilenumbrüchen
            text = s_listItemStartRx.Replace(text, "\n• ");
            // Block tags must become line breaks before the catch-all tag removal, otherwise
            // paragraph boundaries would be lost.
            text = s_lineBreakTagsRx.Replace(text, "\n");
            text = s_anyHtmlTagRx.Replace(text, string.Empty);
            // Decoding comes after tag removal, so encoded "&lt;b&gt;" stays as literal text
            // instead of being stripped as a tag.
            text = WebUtility.HtmlDecode(text);
            text = text.Replace('\u00A0', ' ')           // &nbsp;
                       .Replace("\r\n", "\n").Replace('\r', '\n');

            var lines = text.Split('\n');
            var sb = new StringBuilder(text.Length);
            int emptyRun = 0;
            foreach (var raw2 in lines)
            {
                var line = s_multiSpacesRx.Replace(raw2, " ").Trim();
                // Drops decorative rules made of 12 or more dashes, underscores or box-drawing
                // characters.
                if (s_separatorLineRx.IsMatch(line)) continue;                // Trennlinie
                if (string.IsNullOrEmpty(line))
                {
                    // Collapses runs of blank lines into one and never emits a leading blank line.
                    if (sb.Length > 0 && emptyRun == 0) { sb.Append('\n'); emptyRun++; }
                    continue;
                }
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line);
                emptyRun = 0;
            }
            // Removes a trailing blank line left by the loop.
            return sb.ToString().Trim();
        }
    }
}

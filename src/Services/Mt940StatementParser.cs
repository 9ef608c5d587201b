/*
 * Reads MT940 bank statement text into a result with the account identifier, opening and closing
 * balances, currency and one raw transaction per statement line. LooksLikeMt940 is a cheap
 * substring test a caller can run before Parse. Parse first splits the text into tag blocks, then
 * walks them in file order, carrying the currency of the last parsed balance into each following
 * :61: line and attaching each :86: block to the transaction built from the :61: before it.
 * Unreadable :61: lines and files without any transaction are reported through the optional
 * warnings list rather than by exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Services;

public static class Mt940StatementParser
{
    /// <summary>
    /// Only these tags start a new block; a line with any other tag, such as :34F:, becomes a
    /// continuation line of the block before it. Group 1 is the tag, group 2 the rest of its first
    /// line.
    /// </summary>
    private static readonly Regex TagStartRegex = new(@"^:(20|21|25|28C?|60[FM]|61|86|62[FM]|64|65):(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches the first line of a balance: debit/credit mark, YYMMDD date, three-letter currency
    /// and amount, e.g. "C230131EUR1234,56".
    /// </summary>
    private static readonly Regex BalanceRegex = new(@"^(C|D)(\d{6})([A-Z]{3})([0-9,\.]+)", RegexOptions.Compiled);
    /// <summary>
    /// Groups of a :61: line: 1 value date, 2 optional MMDD entry date, 3 mark (C, D, RC, RD), 4
    /// optional funds code, 5 amount, 6 four-character transaction type, 7 reference up to the
    /// first '/', 8 bank reference after "//".
    /// </summary>
    private static readonly Regex StatementLineRegex = new(@"^(\d{6})(\d{4})?(R?[CD])([A-Z])?([0-9,\.]+)([A-Z][A-Z0-9]{3})([^\r\n/]*)?(?://(.*))?$", RegexOptions.Compiled);

    public static bool LooksLikeMt940(string content)
    {
        // The tags may appear anywhere in the text, so a file passes when it has one balance or
        // statement-line tag and one header, closing or details tag.
        if (string.IsNullOrWhiteSpace(content)) return false;
        var hasBalanceOrLine = content.Contains(":60F:", StringComparison.Ordinal) || content.Contains(":60M:", StringComparison.Ordinal) || content.Contains(":61:", StringComparison.Ordinal);
        var hasHeaderOrFooter = content.Contains(":20:", StringComparison.Ordinal) || content.Contains(":25:", StringComparison.Ordinal) || content.Contains(":62F:", StringComparison.Ordinal) || content.Contains(":86:", StringComparison.Ordinal);
        return hasBalanceOrLine && hasHeaderOrFooter;
    }

    public static Mt940ParseResult Parse(string content, string sourceName, List<string>? warnings = null)
    {
        var result = new Mt940ParseResult();
        // Empty input returns an empty result without adding the no-transactions warning.
        if (string.IsNullOrWhiteSpace(content)) return result;

        // Tag-Blöcke extrahieren (Multi-Line Support)
        var blocks = ExtractTagBlocks(content);

        BankTransactionRaw? currentTx = null;
        // Used for :61: lines that come before any parsed balance.
        string currency = "EUR";

        foreach (var block in blocks)
        {
            var tag = block.Tag;
            var raw = block.Content;

            if (tag == "25")
            {
                // Bank Code / Account Identifier
                if (string.IsNullOrWhiteSpace(result.AccountIdentifier))
                {
                    // The first :25: block wins; later accounts in a multi-statement file do not
                    // replace it.
                    result.AccountIdentifier = raw.Trim();
                }
            }
            else if (tag == "60F" || tag == "60M")
            {
                // Opening Balance
                if (TryParseBalance(raw, out var balance, out var date, out var parsedCurrency))
                {
                    currency = parsedCurrency;
                    result.Currency = parsedCurrency;
                    // Balance and date are always set together, so in practice the first opening
                    // balance that parses is kept and later ones are ignored.
                    if (!result.OpeningBalance.HasValue || (tag == "60F" && !result.OpeningBalanceDate.HasValue))
                    {
                        result.OpeningBalance = balance;
                        result.OpeningBalanceDate = date;
                    }
                }
            }
            else if (tag == "62F" || tag == "62M")
            {
                // Closing Balance
                if (TryParseBalance(raw, out var balance, out var date, out var parsedCurrency))
                {
                    currency = parsedCurrency;
                    result.Currency = parsedCurrency;
                    // Unlike the opening balance, each parsed closing balance overwrites the
                    // previous one, so the last one in the file is kept.
                    result.ClosingBalance = balance;
                    result.ClosingBalanceDate = date;
                }
            }
            else if (tag == "61")
            {
                // Statement Line
                currentTx = ParseTag61(raw, currency, sourceName, warnings);
                // A failed :61: sets currentTx to null, so the :86: after it is skipped instead of
                // landing on the previous transaction.
                if (currentTx != null)
                {
                    result.Transactions.Add(currentTx);
                }
            }
            else if (tag == "86" && currentTx != null)
            {
                // Purpose / Details
                ApplyTag86Details(currentTx, raw);
            }
        }

        if (result.Transactions.Count == 0)
        {
            warnings?.Add($"{sourceName}: Keine Kontoumsätze (:61:) in der MT940-Datei gefunden.");
        }

        return result;
    }

    private static List<(string Tag, string Content)> ExtractTagBlocks(string content)
    {
        var blocks = new List<(string Tag, string Content)>();
        // Line endings are normalised to '\n' so CRLF, CR-only and LF files split the same way.
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        string? currentTag = null;
        var sb = new System.Text.StringBuilder();

        void FlushCurrent()
        {
            if (currentTag != null)
            {
                // Trailing whitespace and blank continuation lines at the end of a block are
                // dropped.
                blocks.Add((currentTag, sb.ToString().TrimEnd()));
                currentTag = null;
                sb.Clear();
            }
        }

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();
            // "-" and lines starting with "-}" end a message, closing the open block so the next
            // message starts fresh.
            if (line == "-" || line == "-}" || line.StartsWith("-}", StringComparison.Ordinal))
            {
                FlushCurrent();
                continue;
            }

            var stripped = line;
            // A line starting with '{' is a block header; it is kept only from ":20:" on when the
            // first tag shares the header line, otherwise the whole line is skipped.
            if (stripped.StartsWith("{", StringComparison.Ordinal))
            {
                int idx20 = stripped.IndexOf(":20:", StringComparison.Ordinal);
                if (idx20 >= 0)
                {
                    stripped = stripped.Substring(idx20);
                }
                else
                {
                    continue;
                }
            }

            var match = TagStartRegex.Match(stripped);
            if (match.Success)
            {
                FlushCurrent();
                currentTag = match.Groups[1].Value;
                sb.Append(match.Groups[2].Value);
            }
            else
            {
                // Text before the first recognised tag has no block and is discarded.
                if (currentTag != null)
                {
                    // Continuation lines keep their line breaks so later steps can tell the first
                    // line from the rest.
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(stripped);
                }
            }
        }
        FlushCurrent();
        return blocks;
    }

    private static bool TryParseBalance(string raw, out decimal balance, out DateTime date, out string currency)
    {
        balance = 0m;
        date = DateTime.Today;
        currency = "EUR";

        // Only the first line of the block is matched; the regex has no end anchor, so text after
        // the amount is ignored.
        var cleanLine = raw.Split('\n')[0].Trim();
        var match = BalanceRegex.Match(cleanLine);
        if (!match.Success)
        {
            return false;
        }

        var isDebit = string.Equals(match.Groups[1].Value, "D", StringComparison.OrdinalIgnoreCase);
        // An unreadable date falls back to today rather than failing the balance.
        date = ParseYyMmDd(match.Groups[2].Value) ?? DateTime.Today;
        currency = match.Groups[3].Value.ToUpperInvariant();
        var amount = ParseMt940Decimal(match.Groups[4].Value);

        balance = isDebit ? -amount : amount;
        return true;
    }

    private static BankTransactionRaw? ParseTag61(string raw, string currency, string sourceName, List<string>? warnings)
    {
        var lines = raw.Split('\n');
        // Only the first line holds the fixed fields; later lines are supplementary details used
        // below as the initial purpose.
        var headerLine = lines[0].Trim();

        var match = StatementLineRegex.Match(headerLine);
        if (!match.Success)
        {
            warnings?.Add($"{sourceName}: MT940-Umsatzzeile (:61:) konnte nicht gelesen werden: {headerLine}");
            return null;
        }

        // Example "2301310201D50,00NTRFREF1//B99": value date 2023-01-31, entry date 1 February,
        // debit, amount 50.00 becomes -50.00, reference "REF1", bank reference "B99".
        var valueDate = ParseYyMmDd(match.Groups[1].Value) ?? DateTime.Today;
        var bookingDate = valueDate;

        if (match.Groups[2].Success && match.Groups[2].Value.Length == 4)
        {
            var bookMonth = match.Groups[2].Value[..2];
            var bookDay = match.Groups[2].Value[2..];
            if (int.TryParse(bookMonth, out var bm) && int.TryParse(bookDay, out var bd) && bm is >= 1 and <= 12 && bd is >= 1 and <= 31)
            {
                var year = valueDate.Year;
                // The entry date has no year, so it takes the value date's year and crosses over
                // at the turn of the year: value 231231 with entry 0102 gives 2024-01-02, value
                // 240102 with entry 1231 gives 2023-12-31.
                if (valueDate.Month == 12 && bm == 1) year++;
                else if (valueDate.Month == 1 && bm == 12) year--;
                // Days past the end of the month are clamped, so entry "0231" becomes the last day
                // of February.
                try { bookingDate = new DateTime(year, bm, Math.Min(bd, DateTime.DaysInMonth(year, bm))); }
                catch { bookingDate = valueDate; }
            }
        }

        var dc = match.Groups[3].Value.ToUpperInvariant();
        // RD is a reversal of a debit and RC a reversal of a credit, so RD counts as incoming and
        // RC as outgoing.
        var isCredit = dc == "C" || dc == "RD";

        var amount = ParseMt940Decimal(match.Groups[5].Value);
        var signedAmount = isCredit ? amount : -amount;

        var custImARef = match.Groups[7].Success ? match.Groups[7].Value.Trim() : string.Empty;
        var spare = match.Groups[8].Success ? match.Groups[8].Value.Trim() : string.Empty;

        // "NONREF" is the placeholder for no reference and is stored as empty.
        if (string.Equals(custImARef, "NONREF", StringComparison.OrdinalIgnoreCase)) custImARef = string.Empty;
        if (string.Equals(spare, "NONREF", StringComparison.OrdinalIgnoreCase)) spare = string.Empty;

        var firstLineSuffix = string.Join(" ", lines.Skip(1).Select(x => x.Trim())).Trim();
        var usage = firstLineSuffix;

        var tx = new BankTransactionRaw
        {
            BookingDate = bookingDate,
            ValueDate = valueDate,
            Amount = signedAmount,
            Currency = string.IsNullOrWhiteSpace(currency) ? "EUR" : currency,
            EndToEndRef = custImARef,
            BankReference = !string.IsNullOrWhiteSpace(spare) ? spare : custImARef,
            Purpose = usage,
            SourceFile = sourceName
        };

        return tx;
    }

    private static void ApplyTag86Details(BankTransactionRaw tx, string raw86)
    {
        if (string.IsNullOrWhiteSpace(raw86)) return;

        // Lines are joined without a separator because a subfield value can wrap onto the next
        // line in the middle of a word.
        var concatStr = string.Concat(raw86.Split('\n').Select(l => l.Trim('\r')));

        // Any of these subfield markers switches to structured parsing; otherwise the block is
        // treated as free text.
        if (concatStr.Contains("?20", StringComparison.Ordinal) ||
            concatStr.Contains("?00", StringComparison.Ordinal) ||
            concatStr.Contains("?31", StringComparison.Ordinal) ||
            concatStr.Contains("?32", StringComparison.Ordinal))
        {
            // SWIFT-Subfelder (ING/ZKA)
            var subMap = new Dictionary<int, string>();
            // Each "?NN" starts a subfield that runs to the next '?'; a key seen twice has its
            // values appended in order.
            var multiMatches = Regex.Matches(concatStr, @"\?(\d{2})([^\?]*)");
            foreach (Match m in multiMatches)
            {
                if (int.TryParse(m.Groups[1].Value, out var subKey))
                {
                    var partVal = m.Groups[2].Value;
                    if (subMap.TryGetValue(subKey, out var existing))
                    {
                        subMap[subKey] = existing + partVal;
                    }
                    else
                    {
                        subMap[subKey] = partVal;
                    }
                }
            }

            var builderSub2029 = new System.Text.StringBuilder();
            for (int i = 20; i <= 29; i++)
            {
                if (subMap.TryGetValue(i, out var v) && !string.IsNullOrWhiteSpace(v))
                {
                    // Purpose pieces 20–29, then 60–63, are joined directly so wrapped words stay
                    // whole; a space is put in only before a piece starting with a keyword such as
                    // "SVWZ+".
                    if (builderSub2029.Length > 0 && Regex.IsMatch(v, @"^[A-Z]{4}\+")) builderSub2029.Append(' ');
                    builderSub2029.Append(v);
                }
            }
            for (int i = 60; i <= 63; i++)
            {
                if (subMap.TryGetValue(i, out var v) && !string.IsNullOrWhiteSpace(v))
                {
                    if (builderSub2029.Length > 0 && Regex.IsMatch(v, @"^[A-Z]{4}\+")) builderSub2029.Append(' ');
                    builderSub2029.Append(v);
                }
            }

            var purposeSub = builderSub2029.ToString().Trim();
            var nameSub = subMap.TryGetValue(0, out var v0) ? v0.Trim() : string.Empty;

            var eref = ExtractSepaTag(purposeSub, "EREF");
            var svwz = ExtractSepaTag(purposeSub, "SVWZ");
            var abwa = ExtractSepaTag(purposeSub, "ABWA");

            // The EREF value only fills an empty end-to-end reference; one taken from the :61:
            // line is kept.
            if (!string.IsNullOrWhiteSpace(eref) && string.IsNullOrWhiteSpace(tx.EndToEndRef))
            {
                tx.EndToEndRef = eref;
            }

            var cleanPurpose = !string.IsNullOrWhiteSpace(svwz) ? svwz : purposeSub;
            cleanPurpose = Regex.Replace(cleanPurpose, @"\s+", " ").Trim();

            // If neither SVWZ text nor any purpose subfield exists, subfield 00 is used; if that
            // is empty too, the purpose from the :61: line stays.
            if (string.IsNullOrWhiteSpace(cleanPurpose) && !string.IsNullOrWhiteSpace(nameSub))
            {
                cleanPurpose = nameSub;
            }
            if (!string.IsNullOrWhiteSpace(cleanPurpose))
            {
                tx.Purpose = cleanPurpose;
            }

            var builderName = new System.Text.StringBuilder();
            if (subMap.TryGetValue(32, out var s32) && !string.IsNullOrWhiteSpace(s32)) builderName.Append(s32.Trim());
            if (subMap.TryGetValue(33, out var s33) && !string.IsNullOrWhiteSpace(s33))
            {
                if (builderName.Length > 0 && !builderName.ToString().EndsWith(" ", StringComparison.Ordinal))
                {
                    builderName.Append(' ');
                }
                builderName.Append(s33.Trim());
            }

            // The name comes from subfields 32 and 33 joined by a space, falling back to the ABWA
            // value.
            var nameCandidate = builderName.ToString().Trim();
            if (string.IsNullOrWhiteSpace(nameCandidate) && !string.IsNullOrWhiteSpace(abwa))
            {
                nameCandidate = abwa;
            }
            if (!string.IsNullOrWhiteSpace(nameCandidate))
            {
                tx.CounterpartyName = nameCandidate;
            }

            if (subMap.TryGetValue(31, out var v31) && !string.IsNullOrWhiteSpace(v31))
            {
                // Spaces are removed from the IBAN in subfield 31.
                tx.CounterpartyIban = v31.Replace(" ", "").Trim();
            }
        }
        else
        {
            // Freitext-86
            var clean86 = Regex.Replace(raw86.Replace("\n", " "), @"\s+", " ").Trim();
            if (!string.IsNullOrWhiteSpace(clean86))
            {
                var svwz = ExtractSepaTag(clean86, "SVWZ");
                var eref = ExtractSepaTag(clean86, "EREF");

                if (!string.IsNullOrWhiteSpace(eref) && string.IsNullOrWhiteSpace(tx.EndToEndRef))
                {
                    tx.EndToEndRef = eref;
                }
                // Free text always replaces the purpose, using the SVWZ value when present and the
                // whole cleaned text otherwise.
                tx.Purpose = !string.IsNullOrWhiteSpace(svwz) ? svwz : clean86;
            }
        }
    }

    private static string ExtractSepaTag(string input, string tagCode)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        // Case-insensitive; the keyword must start the text or follow whitespace or '+', and its
        // value runs up to the next whitespace plus four letters and '+', or the end. For
        // "EREF+123 SVWZ+Rechnung 42" EREF gives "123" and SVWZ "Rechnung 42".
        var regex = new Regex(@"(?:^|\s|\+)" + Regex.Escape(tagCode) + @"\+(.+?)(?=(?:\s+[A-Z]{4}\+)|$)", RegexOptions.IgnoreCase);
        var match = regex.Match(input);
        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }

    private static DateTime? ParseYyMmDd(string yymmdd)
    {
        if (string.IsNullOrWhiteSpace(yymmdd) || yymmdd.Length != 6) return null;
        if (!int.TryParse(yymmdd[..2], out var yy) || !int.TryParse(yymmdd[2..4], out var mm) || !int.TryParse(yymmdd[4..6], out var dd))
        {
            return null;
        }
        // Two-digit years 70–99 map to 1970–1999 and 00–69 to 2000–2069, e.g. "991231" gives
        // 1999-12-31.
        var year = yy >= 70 ? 1900 + yy : 2000 + yy;
        if (mm is < 1 or > 12 || dd is < 1 or > 31) return null;
        // A day beyond the month's end is clamped, so "230230" gives 2023-02-28.
        try { return new DateTime(year, mm, Math.Min(dd, DateTime.DaysInMonth(year, mm))); } catch { return null; }
    }

    private static decimal ParseMt940Decimal(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        var normalized = raw.Trim();
        // With both separators, the last one is the decimal point: "1.234,56" and "1,234.56" both
        // give 1234.56.
        if (normalized.Contains(',') && normalized.Contains('.'))
        {
            var idxComma = normalized.LastIndexOf(',');
            var idxDot = normalized.LastIndexOf('.');
            normalized = idxComma > idxDot ? normalized.Replace(".", "").Replace(',', '.') : normalized.Replace(",", "");
        }
        else if (normalized.Contains(','))
        {
            // A lone comma is the decimal separator, so "1234,56" gives 1234.56 and "1,234" gives
            // 1.234.
            normalized = normalized.Replace(',', '.');
        }
        // Anything still unparsable yields 0 rather than an error.
        return decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var val) ? val : 0m;
    }
}

/// <summary>Ergebnis von <see cref="Mt940StatementParser.Parse"/>: Konto, Salden und Kontoumsätze einer MT940-Datei.</summary>
public sealed class Mt940ParseResult
{
    public string AccountIdentifier { get; set; } = string.Empty;
    /// <summary>
    /// Overwritten by every parsed opening or closing balance, so it holds the currency of the last
    /// one that parsed.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    /// <summary>
    /// Stays null when no opening balance line parsed.
    /// </summary>
    public decimal? OpeningBalance { get; set; }
    public DateTime? OpeningBalanceDate { get; set; }
    public decimal? ClosingBalance { get; set; }
    public DateTime? ClosingBalanceDate { get; set; }
    /// <summary>
    /// Holds only the :61: lines that parsed, in file order.
    /// </summary>
    public List<BankTransactionRaw> Transactions { get; } = new();
}

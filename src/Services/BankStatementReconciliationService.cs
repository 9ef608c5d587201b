/*
 * Turns bank statement files into one de-duplicated, date-ordered list of raw transactions, then
 * into one review row per transaction with a proposed action. ParseFiles opens each file or ZIP
 * entry, and ParseContent picks the MT940, CAMT or CSV reader from the content, fills source names
 * and fingerprints and records an import history entry. BuildReconciliationItems runs each
 * transaction through a fixed order of rules against the persisted state and the current books;
 * the first rule that applies decides confidence, action and reason. State and history are JSON
 * files under the user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Reads bank statements (SWIFT MT940, CAMT.053 XML, CSV, ZIP of these) into raw transactions,
    /// matches them against open invoices, expenses and income, and keeps the learned state and
    /// the import history in the app data folder.
    /// </summary>
    public static class BankStatementReconciliationService
    {
        /// <summary>
        /// Paths are rebuilt on every access and all sit in one PraxismanagerV2 folder under the
        /// roaming application data folder.
        /// </summary>
        private static string AppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        private static string StatePath => Path.Combine(AppDir, "bank_reconciliation_state.json");
        private static string HistoryPath => Path.Combine(AppDir, "bank_statement_history.json");

        /// <summary>
        /// A missing file, a null result or any read or JSON error gives an empty state, so a
        /// damaged file starts matching from scratch.
        /// </summary>
        public static BankReconciliationState LoadState()
        {
            try
            {
                if (File.Exists(StatePath))
                {
                    var s = JsonSerializer.Deserialize<BankReconciliationState>(File.ReadAllText(StatePath));
                    if (s != null)
                    {
                        // Re-create the sets so lookups stay case-insensitive after loading.
                        return new BankReconciliationState
                        {
                            ProcessedFingerprints = new HashSet<string>(s.ProcessedFingerprints ?? new(), StringComparer.OrdinalIgnoreCase),
                            LearnedVendorCategories = new Dictionary<string, string>(s.LearnedVendorCategories ?? new(), StringComparer.OrdinalIgnoreCase),
                            LearnedIgnoredVendors = new HashSet<string>(s.LearnedIgnoredVendors ?? new(), StringComparer.OrdinalIgnoreCase)
                        };
                    }
                }
            }
            catch { }
            return new BankReconciliationState();
        }

        /// <summary>
        /// Unlike the loaders this catches nothing, so a failed write reaches the caller; the
        /// folder is created first for the very first save.
        /// </summary>
        public static void SaveState(BankReconciliationState state)
        {
            Directory.CreateDirectory(AppDir);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Newest import first.</summary>
        public static List<BankStatementHistoryEntry> LoadStatementHistory()
        {
            try
            {
                if (File.Exists(HistoryPath))
                    return (JsonSerializer.Deserialize<List<BankStatementHistoryEntry>>(File.ReadAllText(HistoryPath)) ?? new())
                        .OrderByDescending(h => h.ImportedAt).ToList();
            }
            catch { }
            return new List<BankStatementHistoryEntry>();
        }

        /// <summary>
        /// Reloads the sorted history, puts the new entry in front and writes only the first 200,
        /// dropping the oldest; any error is swallowed so the import itself goes on.
        /// </summary>
        private static void AddHistory(BankStatementHistoryEntry entry)
        {
            try
            {
                var list = LoadStatementHistory();
                list.Insert(0, entry);
                Directory.CreateDirectory(AppDir);
                File.WriteAllText(HistoryPath, JsonSerializer.Serialize(list.Take(200).ToList(), new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>Lower case, letters and digits only, legal-form suffixes dropped: "Telekom Deutschland GmbH" gives "telekomdeutschland".</summary>
        public static string NormalizeVendorKey(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // Splitting on dots turns 'e.V.' into 'e' and 'v', which is why those single letters
            // are in the suffix list; 'Co. KG' likewise loses both words.
            var words = name.ToLowerInvariant()
                .Split(new[] { ' ', '.', ',', '-', '/', '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w is not ("gmbh" or "ag" or "kg" or "ug" or "ohg" or "ev" or "e" or "v" or "co" or "mbh" or "se"));
            // Words are joined without spaces and only letters and digits stay, e.g. 'Dr. Müller &
            // Söhne' gives 'drmüllersöhne'; a name made only of suffixes gives an empty key.
            return new string(string.Concat(words).Where(char.IsLetterOrDigit).ToArray());
        }

        public static (List<BankTransactionRaw> Transactions, List<string> Warnings) ParseFiles(List<string> filePaths)
        {
            var all = new List<BankTransactionRaw>();
            var warnings = new List<string>();
            // ZIP is detected by extension only; each non-empty entry is read as UTF-8, without
            // the Latin-1 fallback that plain files get, and parsed under the entry name.
            foreach (var path in filePaths)
            {
                try
                {
                    if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        using var zip = ZipFile.OpenRead(path);
                        foreach (var entry in zip.Entries.Where(e => e.Length > 0))
                        {
                            using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
                            all.AddRange(ParseContent(sr.ReadToEnd(), entry.Name, warnings));
                        }
                    }
                    else
                    {
                        all.AddRange(ParseContent(ReadText(path), Path.GetFileName(path), warnings));
                    }
                }
                catch (Exception ex)
                {
                    // A failing file becomes a warning and the loop moves on; rows already taken
                    // from earlier entries of the same ZIP stay in the result.
                    warnings.Add($"{Path.GetFileName(path)}: {ex.Message}");
                }
            }

            // The same booking found in two files (e.g. overlapping statements) is kept once.
            var result = all.GroupBy(t => t.Fingerprint).Select(g => g.First()).OrderBy(t => t.BookingDate).ToList();
            // Of duplicate fingerprints the copy from the earliest file survives, and since LINQ
            // ordering is stable, bookings on the same day keep their file order.
            return (result, warnings);
        }

        /// <summary>UTF-8 when the bytes are valid UTF-8, otherwise Latin-1 (older bank exports).</summary>
        private static string ReadText(string path)
        {
            // The strict decoder, which throws on invalid bytes, is what lets the fallback
            // trigger; a lenient one would insert replacement characters instead. Only the UTF-8
            // path strips a leading BOM.
            var bytes = File.ReadAllBytes(path);
            try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
        }

        private static List<BankTransactionRaw> ParseContent(string content, string sourceName, List<string> warnings)
        {
            List<BankTransactionRaw> txs;
            var history = new BankStatementHistoryEntry { FileName = sourceName };
            // Format is chosen by content: MT940 first, then anything starting with '<' after
            // whitespace as CAMT, otherwise CSV. Only MT940 supplies balances and currency for the
            // history entry.
            if (Mt940StatementParser.LooksLikeMt940(content))
            {
                var parsed = Mt940StatementParser.Parse(content, sourceName, warnings);
                txs = parsed.Transactions;
                history.Format = "MT940";
                history.OpeningBalance = parsed.OpeningBalance;
                history.ClosingBalance = parsed.ClosingBalance;
                history.Currency = parsed.Currency;
            }
            else if (content.TrimStart().StartsWith("<"))
            {
                txs = ParseCamt(content, sourceName);
                history.Format = "CAMT.053";
            }
            else
            {
                txs = ParseCsv(content, sourceName, warnings);
                history.Format = "CSV";
            }

            foreach (var tx in txs)
            {
                tx.SourceFile = sourceName;
                // Only blank fingerprints are computed here; SourceFile is not part of the hash,
                // so the same booking from two files collapses in ParseFiles. A file with no rows
                // leaves no history entry.
                if (string.IsNullOrWhiteSpace(tx.Fingerprint)) tx.Fingerprint = BuildFingerprint(tx);
            }

            if (txs.Count > 0)
            {
                history.TransactionCount = txs.Count;
                history.PeriodStart = txs.Min(t => t.BookingDate);
                history.PeriodEnd = txs.Max(t => t.BookingDate);
                AddHistory(history);
            }
            return txs;
        }

        /// <summary>
        /// Date as yyyyMMdd, amount with two decimals in invariant culture (-12.5 gives -12.50),
        /// trimmed upper-cased IBAN, then purpose and both references trimmed but not case-folded,
        /// all joined with '|'. The SHA-256 hex is cut to its first 32 characters, so a change in
        /// letter case of the purpose gives a new fingerprint.
        /// </summary>
        private static string BuildFingerprint(BankTransactionRaw tx)
        {
            var key = string.Join("|", tx.BookingDate.ToString("yyyyMMdd"), tx.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                tx.CounterpartyIban.Trim().ToUpperInvariant(), tx.Purpose.Trim(), tx.EndToEndRef.Trim(), tx.BankReference.Trim());
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32];
        }

        private static List<BankTransactionRaw> ParseCamt(string xml, string sourceName)
        {
            var list = new List<BankTransactionRaw>();
            var doc = XDocument.Parse(xml);
            // Descends one level per name, matching local names only so the document's namespace
            // does not matter; a missing step yields null for the rest of the path.
            XElement? Child(XElement? e, params string[] names)
            {
                foreach (var n in names) e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == n);
                return e;
            }
            // Every Ntry anywhere in the document becomes one row, and only its first TxDtls is
            // read, so a batch entry gives one row with the entry amount and the first party.
            foreach (var ntry in doc.Descendants().Where(e => e.Name.LocalName == "Ntry"))
            {
                // A missing or unparsable amount stays 0, and anything other than DBIT, including
                // no indicator at all, counts as a credit.
                decimal.TryParse(Child(ntry, "Amt")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount);
                bool debit = Child(ntry, "CdtDbtInd")?.Value == "DBIT";
                var txDtls = Child(ntry, "NtryDtls", "TxDtls");
                // The counterparty is the creditor for a debit and the debtor for a credit.
                var party = debit ? "Cdtr" : "Dbtr";
                var partyAcct = debit ? "CdtrAcct" : "DbtrAcct";
                // Booking date falls back from Dt to DtTm and then to today; the name is tried
                // directly under the party and under its Pty child; all Ustrd lines are joined
                // with spaces.
                list.Add(new BankTransactionRaw
                {
                    BookingDate = ParseDate(Child(ntry, "BookgDt", "Dt")?.Value ?? Child(ntry, "BookgDt", "DtTm")?.Value) ?? DateTime.Today,
                    ValueDate = ParseDate(Child(ntry, "ValDt", "Dt")?.Value),
                    Amount = debit ? -amount : amount,
                    Currency = Child(ntry, "Amt")?.Attribute("Ccy")?.Value ?? "EUR",
                    CounterpartyName = Child(txDtls, "RltdPties", party, "Nm")?.Value ?? Child(txDtls, "RltdPties", party, "Pty", "Nm")?.Value ?? string.Empty,
                    CounterpartyIban = Child(txDtls, "RltdPties", partyAcct, "Id", "IBAN")?.Value ?? string.Empty,
                    Purpose = string.Join(" ", (Child(txDtls, "RmtInf")?.Elements().Where(e => e.Name.LocalName == "Ustrd").Select(e => e.Value.Trim()) ?? Enumerable.Empty<string>())),
                    EndToEndRef = Child(txDtls, "Refs", "EndToEndId")?.Value ?? string.Empty,
                    BankReference = Child(ntry, "AcctSvcrRef")?.Value ?? string.Empty,
                    SourceFile = sourceName
                });
            }
            return list;
        }

        /// <summary>
        /// Exact formats come first, then a German-culture parse for anything else; blank or
        /// unparsable text gives null.
        /// </summary>
        private static DateTime? ParseDate(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            string[] formats = { "yyyy-MM-dd", "dd.MM.yyyy", "dd.MM.yy", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd" };
            if (DateTime.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            return DateTime.TryParse(s.Trim(), CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out d) ? d : null;
        }

        /// <summary>German bank CSV: ';' separated, header line with Buchungstag/Betrag/Verwendungszweck columns.</summary>
        private static List<BankTransactionRaw> ParseCsv(string content, string sourceName, List<string> warnings)
        {
            var list = new List<BankTransactionRaw>();
            var lines = content.Replace("\r\n", "\n").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            // The first non-blank line picks the separator: ';' when it has at least as many
            // semicolons as commas, else ','. A preamble above the header can therefore decide it.
            // With no lines at all the lifted null comparison is false, ',' is chosen and the
            // header search below fails with a warning.
            char sep = lines.FirstOrDefault()?.Count(c => c == ';') >= lines.FirstOrDefault()?.Count(c => c == ',') ? ';' : ',';
            // Blank lines are already gone, so the index counts non-blank lines; everything above
            // the first line with 'Betrag' plus 'Buchung' or 'Datum' is skipped.
            int headerIdx = lines.FindIndex(l => l.Contains("Betrag", StringComparison.OrdinalIgnoreCase) && (l.Contains("Buchung", StringComparison.OrdinalIgnoreCase) || l.Contains("Datum", StringComparison.OrdinalIgnoreCase)));
            if (headerIdx < 0)
            {
                warnings.Add($"{sourceName}: Unbekanntes Dateiformat (keine Kopfzeile mit Buchungstag und Betrag).");
                return list;
            }
            var header = SplitCsv(lines[headerIdx], sep);
            // The leftmost header containing any of the names wins, whatever the order of the
            // names; -1 means no such column, which Get then reads as an empty string.
            int Col(params string[] names) => header.FindIndex(h => names.Any(n => h.Contains(n, StringComparison.OrdinalIgnoreCase)));
            int cDate = Col("Buchungstag", "Buchungsdatum", "Datum"), cValue = Col("Valuta", "Wertstellung"), cAmount = Col("Betrag"),
                cName = Col("Beguenstigter", "Begünstigter", "Zahlungspflichtiger", "Name", "Empfänger", "Auftraggeber"),
                cIban = Col("IBAN", "Kontonummer"), cPurpose = Col("Verwendungszweck", "Buchungstext"), cRef = Col("Mandatsreferenz", "End-to-End", "Kundenreferenz");
            var de = CultureInfo.GetCultureInfo("de-DE");
            foreach (var line in lines.Skip(headerIdx + 1))
            {
                var f = SplitCsv(line, sep);
                string Get(int i) => i >= 0 && i < f.Count ? f[i] : string.Empty;
                var date = ParseDate(Get(cDate));
                // Rows without a date or a German-format amount are skipped without a warning;
                // '-1.234,56 €' parses to -1234.56 with the sign kept as exported.
                if (date == null || !decimal.TryParse(Get(cAmount).Replace("€", "").Trim(), NumberStyles.Number, de, out var amount))
                    continue;
                list.Add(new BankTransactionRaw
                {
                    BookingDate = date.Value,
                    ValueDate = ParseDate(Get(cValue)),
                    Amount = amount,
                    CounterpartyName = Get(cName),
                    CounterpartyIban = Get(cIban).Replace(" ", ""),
                    Purpose = Get(cPurpose),
                    EndToEndRef = Get(cRef),
                    SourceFile = sourceName
                });
            }
            return list;
        }

        /// <summary>
        /// A quote toggles quoted mode and a doubled quote inside quotes adds one literal quote;
        /// separators inside quotes stay in the field and fields are trimmed. With ';', the line
        /// a;"b;c";"x""y" gives a, b;c and x"y.
        /// </summary>
        private static List<string> SplitCsv(string line, char sep)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else quoted = !quoted; }
                else if (c == sep && !quoted) { fields.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            fields.Add(sb.ToString().Trim());
            return fields;
        }

        /// <summary>
        /// One row per transaction. Already processed fingerprints and bookings already in the books
        /// come back as AlreadyProcessed; a credit naming an open invoice number with the exact open
        /// amount is an AutoMatch, other invoice or learned-vendor hits need confirmation.
        /// </summary>
        public static List<BankReconciliationItemViewModel> BuildReconciliationItems(
            List<BankTransactionRaw> transactions,
            List<InvoiceDisplayModel> invoices,
            List<ExpenseDisplayModel> expenses,
            List<CommissionEntity> commissions,
            List<RecurringExpenseDisplayModel> recurringExpenses,
            List<StammdatenProfil> profiles,
            StammdatenProfil defaultProfile,
            List<string> expenseCategories,
            BankReconciliationState state)
        {
            // Open invoices are collected once, so an invoice proposed for one transaction is
            // still offered and matched for every later one in this batch.
            var openInvoices = invoices.Where(i => i.IsOffen).ToList();
            var items = new List<BankReconciliationItemViewModel>();
            foreach (var tx in transactions)
            {
                bool credit = tx.Amount >= 0;
                var actions = credit
                    ? new List<BankActionOption>
                    {
                        new() { Action = BankReconciliationAction.PayInvoice, DisplayText = "Rechnung als bezahlt markieren" },
                        new() { Action = BankReconciliationAction.BookIncome, DisplayText = "Als Einnahme verbuchen" },
                        new() { Action = BankReconciliationAction.BookExpenseRefund, DisplayText = "Als Ausgaben-Erstattung verbuchen" },
                        new() { Action = BankReconciliationAction.Ignore, DisplayText = "Ignorieren / Privat" },
                        new() { Action = BankReconciliationAction.None, DisplayText = "Nicht zuordnen" }
                    }
                    : new List<BankActionOption>
                    {
                        new() { Action = BankReconciliationAction.BookExpense, DisplayText = "Als Ausgabe verbuchen" },
                        new() { Action = BankReconciliationAction.Ignore, DisplayText = "Ignorieren / Privat" },
                        new() { Action = BankReconciliationAction.None, DisplayText = "Nicht zuordnen" }
                    };

                // Invoices whose number appears in the purpose come first.
                var hits = credit
                    ? openInvoices.Where(i => !string.IsNullOrWhiteSpace(i.Invoice.RechnungsNummer)
                                              && (tx.Purpose + " " + tx.EndToEndRef).Contains(i.Invoice.RechnungsNummer, StringComparison.OrdinalIgnoreCase)).ToList()
                    : new List<InvoiceDisplayModel>();
                // Credits list every open invoice with number hits first, so candidates[0] is a
                // hit whenever hits is not empty; debits get none, and a zero amount counts as a
                // credit.
                var candidates = (credit ? hits.Concat(openInvoices.Except(hits)) : Enumerable.Empty<InvoiceDisplayModel>())
                    .Select(i => new InvoiceCandidateOption { InvoiceModel = i, DisplayText = $"{i.Invoice.RechnungsNummer} · {i.PatientName} · {i.OffenerBetrag:N2} €" })
                    .ToList();

                var item = new BankReconciliationItemViewModel(tx, actions, candidates) { SelectedProfile = defaultProfile };
                item.BeginInit();
                // An empty key, from no name or only legal suffixes, keeps both learned-vendor
                // rules from firing.
                string vendorKey = NormalizeVendorKey(tx.CounterpartyName);
                decimal abs = Math.Abs(tx.Amount);

                // The branches run in order and the first that applies wins, so an earlier import
                // of the fingerprint beats any invoice or vendor match.
                if (state.ProcessedFingerprints.Contains(tx.Fingerprint))
                {
                    Set(item, BankMatchConfidence.AlreadyProcessed, BankReconciliationAction.None, "Bereits in einem früheren Abgleich verarbeitet.");
                }
                else if (!credit && expenses.Any(e => e.Entry.Datum.Date == tx.BookingDate.Date && e.Entry.BetragAusgang == abs))
                {
                    // Any expense on the same day with exactly the absolute amount counts as a
                    // booked debit; the counterparty is not compared.
                    Set(item, BankMatchConfidence.AlreadyProcessed, BankReconciliationAction.None, "Ausgabe mit gleichem Datum und Betrag ist bereits erfasst.");
                }
                else if (credit && hits.Count == 0 && commissions.Any(c => c.Datum.Date == tx.BookingDate.Date && c.BetragBrutto == abs))
                {
                    // Credits naming an invoice number skip this check, so the invoice match below
                    // is not hidden by an income of the same day and amount.
                    Set(item, BankMatchConfidence.AlreadyProcessed, BankReconciliationAction.None, "Einnahme mit gleichem Datum und Betrag ist bereits erfasst.");
                }
                else if (hits.Count == 1)
                {
                    item.SelectedInvoiceCandidate = candidates[0];
                    // Exact means within one cent: open 120.00 against a credit of 119.995 is an
                    // AutoMatch, 119.98 is not.
                    bool exact = Math.Abs(hits[0].OffenerBetrag - tx.Amount) < 0.01m;
                    Set(item, exact ? BankMatchConfidence.AutoMatch : BankMatchConfidence.NeedsConfirmation, BankReconciliationAction.PayInvoice,
                        exact ? $"Rechnung {hits[0].Invoice.RechnungsNummer} im Verwendungszweck, Betrag stimmt."
                              : $"Rechnung {hits[0].Invoice.RechnungsNummer} im Verwendungszweck, Betrag weicht ab (offen {hits[0].OffenerBetrag:N2} €).");
                }
                else if (hits.Count > 1)
                {
                    // All hits are kept on the row and their open amounts are summed, e.g. 80.00
                    // and 45.50 against a credit of 125.50 is an AutoMatch.
                    item.MultiMatchedInvoices = hits;
                    item.SelectedInvoiceCandidate = candidates[0];
                    bool exact = Math.Abs(hits.Sum(h => h.OffenerBetrag) - tx.Amount) < 0.01m;
                    Set(item, exact ? BankMatchConfidence.AutoMatch : BankMatchConfidence.NeedsConfirmation, BankReconciliationAction.PayInvoice,
                        $"{hits.Count} Rechnungen im Verwendungszweck" + (exact ? ", Summe stimmt." : ", Summe weicht ab."));
                }
                else if (credit && candidates.FirstOrDefault(c => Math.Abs(c.InvoiceModel!.OffenerBetrag - tx.Amount) < 0.01m
                             && !string.IsNullOrWhiteSpace(c.InvoiceModel.PatientName)
                             && (tx.CounterpartyName + " " + tx.Purpose).Contains(c.InvoiceModel.PatientName.Split(' ').Last(), StringComparison.OrdinalIgnoreCase)) is { } byName)
                {
                    // For credits without a number hit, the first candidate whose amount is within
                    // one cent and whose patient name's last word appears in counterparty or
                    // purpose is proposed, but only for confirmation.
                    item.SelectedInvoiceCandidate = byName;
                    Set(item, BankMatchConfidence.NeedsConfirmation, BankReconciliationAction.PayInvoice, "Betrag und Name passen zu einer offenen Rechnung.");
                }
                else if (!string.IsNullOrEmpty(vendorKey) && state.LearnedIgnoredVendors.Contains(vendorKey))
                {
                    // Applies to credits and debits alike, but only after all invoice rules have
                    // failed.
                    Set(item, BankMatchConfidence.NeedsConfirmation, BankReconciliationAction.Ignore, "Dieser Empfänger wurde früher ignoriert.");
                }
                else if (!credit && !string.IsNullOrEmpty(vendorKey) && state.LearnedVendorCategories.TryGetValue(vendorKey, out var learned))
                {
                    item.SelectedExpenseCategory = learned;
                    Set(item, BankMatchConfidence.NeedsConfirmation, BankReconciliationAction.BookExpense, $"Bekannter Empfänger, Kategorie '{learned}'.");
                }
                else if (!credit && recurringExpenses.FirstOrDefault(r => r.Entity.IsActive && r.Entity.BetragAusgang == abs
                             && !string.IsNullOrWhiteSpace(r.Entity.Beschreibung)
                             && (tx.CounterpartyName + " " + tx.Purpose).Contains(r.Entity.Beschreibung, StringComparison.OrdinalIgnoreCase)) is { } rec)
                {
                    // An active recurring expense with the exact absolute amount whose description
                    // appears in counterparty or purpose lends its category and profile; an
                    // unknown ProfilId falls back to the default profile.
                    item.SelectedExpenseCategory = rec.Entity.Kategorie;
                    item.SelectedProfile = profiles.FirstOrDefault(p => p.Id == rec.Entity.ProfilId) ?? defaultProfile;
                    Set(item, BankMatchConfidence.NeedsConfirmation, BankReconciliationAction.BookExpense, $"Passt zur wiederkehrenden Ausgabe '{rec.Entity.Beschreibung}'.");
                }
                else
                {
                    Set(item, BankMatchConfidence.Unmatched, BankReconciliationAction.None, credit ? "Keine passende Rechnung gefunden." : "Keine passende Ausgabe gefunden.");
                }

                // A proposed category missing from the current list becomes 'Sonstige Ausgaben'
                // when that exists, else the first category; an empty list leaves the proposal as
                // is.
                if (item.SelectedAction is BankReconciliationAction.BookExpense && !expenseCategories.Contains(item.SelectedExpenseCategory) && expenseCategories.Count > 0)
                    item.SelectedExpenseCategory = expenseCategories.Contains("Sonstige Ausgaben") ? "Sonstige Ausgaben" : expenseCategories[0];
                item.EditDescription = string.IsNullOrWhiteSpace(tx.Purpose) ? tx.CounterpartyName : tx.Purpose;
                item.EndInit();
                item.NotifyBadgeChanged();
                items.Add(item);
            }
            return items;
        }

        /// <summary>Only automatic matches start ticked.</summary>
        private static void Set(BankReconciliationItemViewModel item, BankMatchConfidence confidence, BankReconciliationAction action, string reason)
        {
            // Every branch above goes through here, so confidence, action, reason and tick always
            // change together.
            item.Confidence = confidence;
            item.SelectedAction = action;
            item.StatusReason = reason;
            item.IsSelected = confidence == BankMatchConfidence.AutoMatch;
        }
    }
}

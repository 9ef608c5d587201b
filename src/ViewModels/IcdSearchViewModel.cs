/*
 * Drives an ICD-10 code search box: each TriggerSearch call cancels the previous search and starts
 * a new one, which waits briefly, queries a read-only SQLite file on a worker task, then fills
 * SearchResults, StatusText and the popup flag. QuerySqliteDirectly builds one parameterized INSTR
 * filter per whitespace-separated term, reads every matching row, ranks each row with ScoreEntry
 * and keeps the best 60. The ranking uses the separator-stripping helpers and the segment
 * matchers, so codes and descriptions match with or without dots, dashes, slashes or spaces.
 * CommitSelection closes the popup and records the chosen code in SelectedIcd.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels
{
    public partial class IcdSearchViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Each [ObservableProperty] field here generates a public property (SearchText,
        /// IsPopupOpen, StatusText, StatusVisibility, SearchResults, SelectedIcd) that raises
        /// change notifications, and the class writes only through those properties.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] 
        private string _searchText = string.Empty;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] 
        private bool _isPopupOpen;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] 
        private string _statusText = string.Empty;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] 
        private System.Windows.Visibility _statusVisibility = System.Windows.Visibility.Collapsed;
        /// <summary>
        /// The same collection instance is cleared and refilled on every search rather than
        /// replaced.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] 
        private ObservableCollection<Icd10Code> _searchResults = new ObservableCollection<Icd10Code>();
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] 
        private Icd10Code? _selectedIcd;
        public int CurrentInvoiceYear { get; set; } = DateTime.Now.Year;

        /// <summary>
        /// Token source of the most recent search; creating a new one cancels the old, so a slower
        /// earlier search cannot overwrite newer results.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// While true, TriggerSearch still mirrors the text into SearchText but starts no search
        /// and leaves the results alone.
        /// </summary>
        private bool _isSelecting;

        public IcdSearchViewModel()
        {
        }

        public void TriggerSearch(string text)
        {
            SearchText = text;
            // SearchText is assigned before this check, so the bound text stays current even when
            // no search runs.
            if (_isSelecting) return;

            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank input cancels any running search and hides the popup, the status line and
                // the old hits immediately instead of querying.
                _cancellationTokenSource?.Cancel();
                IsPopupOpen = false;
                StatusVisibility = System.Windows.Visibility.Collapsed;
                SearchResults.Clear();
                return;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            // The task is discarded on purpose: PerformSearchAsync catches its own failures and
            // reports them through StatusText and a dialog.
            _ = PerformSearchAsync(text, _cancellationTokenSource.Token);
        }

        public void CommitSelection(Icd10Code icd)
        {
            IsPopupOpen = false;
            StatusVisibility = System.Windows.Visibility.Collapsed;
            SelectedIcd = icd;
        }

        // ICD-10-GM codes are canonically written with a dot ("C50.9"), but in real
        // practice diagnoses are often pasted without one ("C509"). Encoding errors
        // can also introduce stray "-" or "/" inside words. The search ignores
        // separators on BOTH sides (the query and every code / description) so such
        // input still matches.
        private static readonly char[] CodeSeparatorChars = { '.', '-', ' ' };
        private static readonly char[] WordPunctuationChars = { '-', '/' };

        private async Task PerformSearchAsync(string searchTerm, CancellationToken cancellationToken)
        {
            // The text arrives untrimmed, so "  a " counts as one character and clears the results
            // instead of querying.
            if (string.IsNullOrWhiteSpace(searchTerm) || searchTerm.Trim().Length < 2)
            {
                IsPopupOpen = false;
                StatusVisibility = System.Windows.Visibility.Collapsed;
                SearchResults.Clear();
                return;
            }

            try
            {
                // Small debounce so fast typists never trigger a query per keystroke.
                await Task.Delay(150);
                // Only the newest search survives the 150 ms wait; typing "c509" quickly cancels
                // the searches for "c5" and "c50" here.
                if (cancellationToken.IsCancellationRequested) return;

                StatusText = "Suche läuft...";
                StatusVisibility = System.Windows.Visibility.Visible;

                // The file check and the SQLite read run on a worker task; the tuple is (false,
                // empty) only when the database file is missing.
                var (success, results) = await Task.Run(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        return (true, new List<Icd10Code>());

                    string dbPath = IcdDbContext.GetValidDatabasePath();
                    if (!File.Exists(dbPath))
                        return (false, new List<Icd10Code>());

                    return (true, IcdSearchViewModel.QuerySqliteDirectly(dbPath, searchTerm, cancellationToken));
                });

                // A newer search or a cleared box may have cancelled this one while it ran, and
                // returning here keeps its stale rows out of SearchResults.
                if (cancellationToken.IsCancellationRequested) return;

                if (!success)
                {
                    IsPopupOpen = false;
                    StatusText = "Fehler: 'icd10.db' konnte nicht vorbereitet werden!";
                    StatusVisibility = System.Windows.Visibility.Visible;
                    return;
                }

                SearchResults.Clear();
                foreach (var res in results)
                {
                    SearchResults.Add(res);
                }

                // The popup opens only when there are hits and the bound text is not blank at this
                // moment; otherwise a "no hits" status is shown.
                if (SearchResults.Count > 0 && !string.IsNullOrWhiteSpace(SearchText))
                {
                    StatusVisibility = System.Windows.Visibility.Collapsed;
                    IsPopupOpen = true;
                }
                else
                {
                    StatusText = $"Keine Treffer für '{searchTerm}'";
                    StatusVisibility = System.Windows.Visibility.Visible;
                    IsPopupOpen = false;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                StatusText = "Datenbank-Fehler aufgetreten!";
                StatusVisibility = System.Windows.Visibility.Visible;
                AppDialog.Show("Es gab ein Problem beim Lesen der ICD-Datenbank:\n" + ex.Message, "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Direct, parameterized SQLite search over Icd10Codes.
        /// Every whitespace-separated term must match (AND); matching is a
        /// substring test ("INSTR(col, term) > 0") against the pre-normalized
        /// SearchNorm column.
        /// </summary>
        private static List<Icd10Code> QuerySqliteDirectly(string dbPath, string searchTerm, CancellationToken ct)
        {
            string q = searchTerm.Trim();
            // Only spaces split terms, and every term must match (AND); for example "diabetes typ"
            // needs both substrings in SearchNorm.
            string[] rawTerms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (rawTerms.Length == 0)
                return new List<Icd10Code>();

            // Variant of the query without code separators, so "C50.9" and "C509"
            // match each other while exact-code input still ranks as exact.
            string qCodeCompact = q.Length >= 3 ? StripCodeSeparators(q) : string.Empty;
            // Same idea for stray punctuation inside words ("-", "/"): a diacritic
            // or encoding error must not hide an otherwise perfect match.
            string qDescCompact = q.Length >= 3 ? StripWordPunctuation(q) : string.Empty;
            // Queries shorter than 3 characters skip every compact comparison: the compact query
            // strings stay empty and no per-row compact forms are built.
            bool doCompact = q.Length >= 3;
            // The first term keeps its original case because every segment comparison ignores
            // case; it feeds only the rank 3, 5 and 6 checks.
            string firstTerm = StripWordPunctuation(rawTerms[0]);

            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
            connection.Open();
            using var command = connection.CreateCommand();

            // Only the parameter names ($t0, $tc0, ...) enter the SQL text; the term values are
            // bound as parameters.
            var terms = new List<string>(rawTerms.Length);
            for (int i = 0; i < rawTerms.Length; i++)
            {
                // Terms are lowercased before binding, and SQLite INSTR is case-sensitive, so a
                // match depends on SearchNorm holding the lowercased text.
                string t = rawTerms[i].ToLowerInvariant();
                string compact = StripCodeSeparators(StripWordPunctuation(t));
                string p = $"$t{i}";
                command.Parameters.AddWithValue(p, t);
                // A compact alternative is added only when stripping changed the term and left at
                // least 2 characters: "c50.9" also tries "c509", while "diabetes" gets a single
                // test.
                if (compact != t && compact.Length >= 2)
                {
                    string pc = $"$tc{i}";
                    command.Parameters.AddWithValue(pc, compact);
                    terms.Add($"(INSTR(SearchNorm, {p}) > 0 OR INSTR(SearchNorm, {pc}) > 0)");
                }
                else
                {
                    terms.Add($"INSTR(SearchNorm, {p}) > 0");
                }
            }

            // The SQL has no ORDER BY or LIMIT, so every matching row is read and ranked in memory
            // before the list is cut to 60.
            command.CommandText =
                "SELECT Id, Code, Description, ValidFrom, ValidTo FROM Icd10Codes WHERE " +
                string.Join(" AND ", terms) + ";";

            var scored = new List<(int Rank, Icd10Code Item)>(256);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A cancelled read returns an empty list, which the caller then discards after its
                // own cancellation check.
                if (ct.IsCancellationRequested)
                    return new List<Icd10Code>();

                string code = reader.GetString(1);
                string desc = reader.GetString(2);
                string codeCompact = doCompact ? StripCodeSeparators(code) : string.Empty;
                string descCompact = doCompact ? StripWordPunctuation(desc) : string.Empty;

                int rank = ScoreEntry(code, desc, codeCompact, descCompact,
                    q, qCodeCompact, qDescCompact, firstTerm);

                scored.Add((rank, new Icd10Code
                {
                    Id = reader.GetInt32(0),
                    Code = code,
                    Description = desc,
                    ValidFrom = reader.GetInt32(3),
                    ValidTo = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4)
                }));
            }

            // Ties on rank go to the shorter description and then to the code, ignoring case; with
            // query "c50", codes "C50.9" and "C50.1" both rank 1 and the shorter description comes
            // first.
            return scored
                .OrderBy(x => x.Rank)
                .ThenBy(x => x.Item.Description.Length)
                .ThenBy(x => x.Item.Code, StringComparer.OrdinalIgnoreCase)
                .Take(60)
                .Select(x => x.Item)
                .ToList();
        }

        /// <summary>
        /// Rank 0 exact code  /  1 code startswith  /  2 desc exact
        /// 3 first desc segment  /  4 desc startswith  /  5 desc word-start
        /// 6 desc mid-word  /  7 other hits.
        /// </summary>
        private static int ScoreEntry(string code, string desc,
            string codeCompact, string descCompact,
            string q, string qCodeCompact, string qDescCompact, string firstTerm)
        {
            // The checks run from the strongest to the weakest and the first hit wins. For q
            // "C50.9" (compact "C509"), code "C50.9" and code "C509" both score 0. For q "C50",
            // code "C50.9" scores 1. The compact tests are skipped when the compact query has
            // fewer than 3 characters: "C5." compacts to "C5".
            if (string.Equals(code, q, StringComparison.OrdinalIgnoreCase) ||
                (qCodeCompact.Length >= 3 && string.Equals(codeCompact, qCodeCompact, StringComparison.OrdinalIgnoreCase)))
                return 0;
            if (code.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
                (qCodeCompact.Length >= 3 && codeCompact.StartsWith(qCodeCompact, StringComparison.OrdinalIgnoreCase)))
                return 1;
            if (string.Equals(desc, q, StringComparison.OrdinalIgnoreCase) ||
                (qDescCompact.Length >= 3 && string.Equals(descCompact, qDescCompact, StringComparison.OrdinalIgnoreCase)))
                return 2;
            // Rank 3 means the description's first word equals the first term: "Diabetes mellitus,
            // Typ 2" with first term "diabetes".
            if (FirstSegmentEquals(desc, firstTerm))
                return 3;
            if (desc.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
                (qDescCompact.Length >= 3 && descCompact.StartsWith(qDescCompact, StringComparison.OrdinalIgnoreCase)))
                return 4;
            // Rank 5 needs any whole word equal to the term and rank 6 only a word starting with
            // it: for "Akute Bronchitis", "bronchitis" scores 5 and "bronch" scores 6.
            if (HasSegmentMatch(desc, firstTerm, exactSegment: true))
                return 5;
            if (HasSegmentMatch(desc, firstTerm, exactSegment: false))
                return 6;
            return 7;
        }

        // "C50.9" -> "C509", "C50 9" -> "C509".
        private static string StripCodeSeparators(string s)
        {
            // Input with no separator is returned unchanged with no allocation; null becomes an
            // empty string.
            if (string.IsNullOrEmpty(s) || s.IndexOfAny(CodeSeparatorChars) < 0)
                return s ?? string.Empty;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // These three characters must stay in line with CodeSeparatorChars, which drives
                // only the fast-path check above.
                if (ch != '.' && ch != '-' && ch != ' ')
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        // "E11-7" -> "E117", "E11/7" -> "E117": internal word punctuation alone. Spaces are
        // never touched here, so multi-word queries keep their word boundaries.
        private static string StripWordPunctuation(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOfAny(WordPunctuationChars) < 0)
                return s ?? string.Empty;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '-' || ch == '/')
                    continue;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        // Word boundary = anything that is not a letter or digit (commas, slashes,
        // spaces, ...). A leading "," must never produce an empty first segment.
        private static bool IsSegmentDelimiter(char ch)
        {
            // Because "-" and "/" count as delimiters here, "Typ-2" splits into the segments "Typ"
            // and "2".
            return !char.IsLetterOrDigit(ch);
        }

        /// <summary>
        /// Skips leading delimiters, reads the first run of letters and digits and compares it with
        /// the whole term, ignoring case; a text made only of delimiters has no segment and returns
        /// false.
        /// </summary>
        private static bool FirstSegmentEquals(string text, string term)
        {
            if (string.IsNullOrEmpty(term)) return false;
            int p = 0;
            while (p < text.Length && IsSegmentDelimiter(text[p])) p++;
            int s = p;
            while (p < text.Length && !IsSegmentDelimiter(text[p])) p++;
            return p > s && text.AsSpan(s, p - s).Equals(term, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the text segment by segment and returns true on the first segment that equals the
        /// term (exact) or starts with it (prefix); every pass moves p forward, so the loop always
        /// ends.
        /// </summary>
        private static bool HasSegmentMatch(string text, string term, bool exactSegment)
        {
            if (string.IsNullOrEmpty(term)) return false;
            int p = 0;
            while (p < text.Length)
            {
                while (p < text.Length && IsSegmentDelimiter(text[p])) p++;
                int s = p;
                while (p < text.Length && !IsSegmentDelimiter(text[p])) p++;
                if (p > s)
                {
                    var seg = text.AsSpan(s, p - s);
                    if (exactSegment ? seg.Equals(term, StringComparison.OrdinalIgnoreCase)
                                     : seg.StartsWith(term, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }
    }
}

/*
 * Shows one patient's lab values across measurement dates, either as a striped table or as one
 * line-chart card per parameter, and can print them or export them to PDF. The constructor copies
 * the view model's options into the checkboxes and then calls RebuildAll once. After that, every
 * control (checkbox, scope combo, date pill, column header, category header) changes some state
 * and then rebuilds. That state is the IsHidden flags on the view model's LabColumns,
 * _selectedCategoryTab, _collapsedCategories or _isChartMode. Rows always go through
 * GetVisibleColumns and GetFilteredRows, so screen, print and PDF show the same rows and dates.
 * Print and PDF export first await PersistLabSheetAsync, then build light-themed content from that
 * same filtered data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using QuestPDF.Fluent;
using Wpf.Ui.Appearance;

namespace PraxismanagerV2.Views.Windows
{
    public partial class LabOverviewWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// _vm is not null-checked in the constructor, so every use goes through a null guard;
        /// RebuildAll, export and print simply do nothing without it. Settings and patient, by
        /// contrast, are replaced with empty instances so later code can dereference them freely.
        /// </summary>
        private readonly PatientsViewModel _vm;
        private readonly PracticeSettingsModel _settings;
        private readonly PatientEntity _patient;
        /// <summary>
        /// True while the constructor runs. Assigning IsChecked to the checkboxes raises their
        /// change events, and this flag stops OnFilterOptionChanged and the combo handler from
        /// writing back to the view model or rebuilding before the window is ready.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Set while RebuildScopeFilterCombo swaps ItemsSource and SelectedItem. The combo raises
        /// SelectionChanged for those programmatic changes, and without this flag the handler would
        /// call RebuildAll again from inside RebuildAll.
        /// </summary>
        private bool _isUpdatingScopeCombo;
        private bool _isChartMode;
        /// <summary>
        /// Holds normalized category names whose parameter rows are folded away. It compares
        /// case-insensitively, like every other category comparison here. Table and chart mode
        /// share it, and it lives only as long as the window; nothing here copies it to the view
        /// model.
        /// </summary>
        private readonly HashSet<string> _collapsedCategories = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds either one of the sentinel keys "__ALL__" and "__ABNORMAL__" or a normalized
        /// category name. It starts from the view model, but later changes stay in this field; this
        /// class does not write them back to _vm.
        /// </summary>
        private string? _selectedCategoryTab;

        public LabOverviewWindow(PatientsViewModel vm, PracticeSettingsModel settings, PatientEntity patient)
        {
            InitializeComponent();

            _vm = vm;
            _settings = settings ?? new PracticeSettingsModel();
            _patient = patient ?? new PatientEntity();

            // When vm is null the null-conditional yields null, IsNullOrWhiteSpace is true and
            // "__ALL__" is chosen, so the null-forgiving branch only runs with a non-null vm. An
            // unknown key is accepted here and replaced with the first combo option during the
            // first rebuild.
            _selectedCategoryTab = string.IsNullOrWhiteSpace(vm?.SelectedLabCategoryTab) ? "__ALL__" : vm!.SelectedLabCategoryTab;

            // Without a view model the defaults are: optimal values shown, optimal column on,
            // notes on. These assignments raise the checkbox events, which is why _isInitializing
            // must still be true at this point.
            ChkHideOptimal.IsChecked = vm?.LabHideOptimalValues ?? false;
            ChkShowOptimalCol.IsChecked = vm?.LabIncludeOptimalRangeInPdf ?? true;
            ChkShowNotes.IsChecked = vm?.LabIncludeNotesInPdf ?? true;

            // UpdateModeSwitchButtons also decides which container (table or charts) is visible,
            // so it must run before the first build to show the table container for the default
            // table mode.
            PopulateHeaderBanner();
            UpdateModeSwitchButtons();

            // Events are allowed through only from here on, and a single full build fills every
            // part of the window.
            _isInitializing = false;
            RebuildAll();
        }

        private void PopulateHeaderBanner()
        {
            // Trim removes the joining space when one of the two names is empty, so a patient with
            // only a first name yields no stray space.
            var fullName = $"{_patient.Vorname} {_patient.Nachname}".Trim();
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(fullName)) parts.Add(fullName);
            // Birth date and customer number are added only when present (a customer number of
            // zero or less counts as absent), so the banner lists just the known facts in a fixed
            // order.
            if (_patient.Geburtstag.HasValue) parts.Add($"Geb.: {_patient.Geburtstag.Value:dd.MM.yyyy}");
            if (_patient.Kundennummer > 0) parts.Add($"Nr.: {_patient.Kundennummer}");

            // The title variant starts with a separator so it can be appended to the fixed title
            // text; the meta line gets the same parts without it. Both are empty when nothing is
            // known.
            var banner = parts.Count > 0 ? " · " + string.Join(" · ", parts) : string.Empty;
            WindowTitleBar.Title = "SolreTo – Labor-Übersicht" + banner;
            // The window's own Title is kept equal to the custom title bar text, so both show the
            // patient.
            Title = WindowTitleBar.Title;
            TxtPatientMeta.Text = parts.Count > 0 ? string.Join(" · ", parts) : string.Empty;
        }

        /// <summary>
        /// Both mode buttons return early when the requested mode is already active, which avoids a
        /// full rebuild on repeated clicks.
        /// </summary>
        private void BtnModeTable_Click(object sender, RoutedEventArgs e)
        {
            if (!_isChartMode) return;
            _isChartMode = false;
            UpdateModeSwitchButtons();
            RebuildAll();
        }

        private void BtnModeCharts_Click(object sender, RoutedEventArgs e)
        {
            if (_isChartMode) return;
            _isChartMode = true;
            UpdateModeSwitchButtons();
            RebuildAll();
        }

        /// <summary>
        /// The active button gets the gradient resource, white bold text; the other gets a
        /// transparent background and the secondary text resource. SetResourceReference keeps the
        /// theme-based brushes live. It also swaps container visibility, so it must be called
        /// whenever _isChartMode changes.
        /// </summary>
        private void UpdateModeSwitchButtons()
        {
            if (_isChartMode)
            {
                BtnModeCharts.SetResourceReference(Control.BackgroundProperty, "NdGreenGradient");
                BtnModeCharts.Foreground = Brushes.White;
                BtnModeCharts.FontWeight = FontWeights.Bold;
                
                BtnModeTable.Background = Brushes.Transparent;
                BtnModeTable.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
                BtnModeTable.FontWeight = FontWeights.SemiBold;

                OverviewTableContainer.Visibility = Visibility.Collapsed;
                OverviewChartsContainer.Visibility = Visibility.Visible;
            }
            else
            {
                BtnModeTable.SetResourceReference(Control.BackgroundProperty, "NdGreenGradient");
                BtnModeTable.Foreground = Brushes.White;
                BtnModeTable.FontWeight = FontWeights.Bold;

                BtnModeCharts.Background = Brushes.Transparent;
                BtnModeCharts.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
                BtnModeCharts.FontWeight = FontWeights.SemiBold;

                OverviewTableContainer.Visibility = Visibility.Visible;
                OverviewChartsContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Every grouping, filter and collapse key passes through here, so blank or null categories
        /// merge into one "Allgemein" group and surrounding spaces do not split groups.
        /// </summary>
        private static string NormalizeCategory(string? raw)
        {
            return string.IsNullOrWhiteSpace(raw) ? "Allgemein" : raw.Trim();
        }

        /// <summary>
        /// Chooses a display icon by testing substrings of the lower-cased name in a fixed order;
        /// the first match wins. For example, a name containing both "hormon" and "vitamin" gets
        /// the hormone icon. The result is only for display, and keys remain the plain normalized
        /// name.
        /// </summary>
        private static string GetCategoryDisplayLabel(string category)
        {
            var cat = NormalizeCategory(category);
            var lower = cat.ToLowerInvariant();
            
            if (lower.Contains("blutbild") || lower.Contains("entzündung")) return "♥ " + cat;
            if (lower.Contains("schilddrüse")) return "🦋 " + cat;
            if (lower.Contains("hormon") || lower.Contains("nebenniere")) return "🧪 " + cat;
            if (lower.Contains("mikronährstoff") || lower.Contains("vitamin") || lower.Contains("mineral")) return "💊 " + cat;
            if (lower.Contains("stoffwechsel") || lower.Contains("organ") || lower.Contains("leber") || lower.Contains("niere")) return "⚙️ " + cat;
            if (lower.Contains("darm") || lower.Contains("stuhl") || lower.Contains("mikrobiom")) return "🔬 " + cat;
            
            return "📁 " + cat;
        }

        /// <summary>
        /// One handler serves all three checkboxes and copies all three states to the view model on
        /// each change, whichever box fired. It is skipped during construction and when no view
        /// model exists.
        /// </summary>
        private void OnFilterOptionChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _vm == null) return;
            _vm.LabHideOptimalValues = ChkHideOptimal.IsChecked == true;
            _vm.LabIncludeOptimalRangeInPdf = ChkShowOptimalCol.IsChecked == true;
            _vm.LabIncludeNotesInPdf = ChkShowNotes.IsChecked == true;
            RebuildAll();
        }

        /// <summary>
        /// Only user-driven selections of a ScopeOption are acted on. A null SelectedItem, which
        /// can occur while ItemsSource is replaced, fails the pattern and is ignored.
        /// </summary>
        private void CmbScopeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isUpdatingScopeCombo) return;
            if (CmbScopeFilter.SelectedItem is ScopeOption opt)
            {
                _selectedCategoryTab = opt.Key;
                RebuildAll();
            }
        }

        /// <summary>
        /// Lets the view model change the IsHidden flags of its columns, then rebuilds, so pills,
        /// table columns and charts reflect whatever flags it leaves.
        /// </summary>
        private void BtnShowAllDates_Click(object sender, RoutedEventArgs e)
        {
            _vm?.RestoreAllLabColumns();
            RebuildAll();
        }

        /// <summary>
        /// The order matters. The combo rebuild may reset _selectedCategoryTab to a valid key, and
        /// GetFilteredRows reads that key next. Only the active mode's view is rebuilt; the other
        /// one is refreshed when the mode switches, because the mode buttons call RebuildAll.
        /// </summary>
        private void RebuildAll()
        {
            if (_vm == null) return;
            RebuildScopeFilterCombo();
            RebuildDatePills();
            
            if (_isChartMode) RebuildOverviewCharts();
            else RebuildOverviewTable();

            UpdateNotesAndLegend();
        }

        /// <summary>
        /// Export and print always render in light colours regardless of the app theme. Any
        /// exception from the theme manager is treated as the light theme.
        /// </summary>
        private static bool IsDarkTheme(bool forExportOrPrint = false)
        {
            if (forExportOrPrint) return false;
            try { return ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark; }
            catch { return false; }
        }

        /// <summary>
        /// In the light theme the evaluator's own badge colours are used, except Neutral, which
        /// gets a fixed set. In the dark theme the evaluator colours are ignored in favour of fixed
        /// per-status triples. The tuple is (background, foreground, border) hex strings for
        /// CreateBrush.
        /// </summary>
        private static (string Bg, string Fg, string Border) GetStatusBadgeColors(LabEvaluationResult eval, bool isDark)
        {
            if (!isDark)
            {
                return eval.Status == LabValueStatus.Neutral
                    ? ("#F8FAFC", "#334155", "#CBD5E1")
                    : (eval.BadgeBackgroundHex, eval.BadgeForegroundHex, eval.BorderHex);
            }
            return eval.Status switch
            {
                LabValueStatus.Optimal => ("#143323", "#6EE7B7", "#2E6F4E"),
                LabValueStatus.Suboptimal => ("#362812", "#FCD34D", "#78531A"),
                LabValueStatus.OutOfRange => ("#3B181C", "#FCA5A5", "#7F2931"),
                _ => ("#1F2724", "#E2E8F0", "#37443E")
            };
        }

        /// <summary>
        /// Rerun on every rebuild, so the fixed per-theme colours follow a theme change at the next
        /// rebuild. The Optimal legend disappears when optimal rows are hidden. The Suboptimal
        /// legend is shown only with the optimal column, matching the cells, which pass optimal
        /// bounds to the evaluator only then.
        /// </summary>
        private void UpdateNotesAndLegend()
        {
            bool hideOpt = ChkHideOptimal.IsChecked == true;
            bool showOpt = ChkShowOptimalCol.IsChecked == true;
            bool showNotes = ChkShowNotes.IsChecked == true;
            bool isDark = IsDarkTheme();

            LegendOptimalBadge.Visibility = hideOpt ? Visibility.Collapsed : Visibility.Visible;
            LegendSuboptimalBadge.Visibility = showOpt ? Visibility.Visible : Visibility.Collapsed;

            LegendOptimalBadge.Background = CreateBrush(isDark ? "#143323" : "#DCFCE7");
            LegendOptimalBadge.BorderBrush = CreateBrush(isDark ? "#2E6F4E" : "#22C55E");
            LegendOptimalText.Foreground = CreateBrush(isDark ? "#6EE7B7" : "#15803D");

            LegendSuboptimalBadge.Background = CreateBrush(isDark ? "#362812" : "#FEF3C7");
            LegendSuboptimalBadge.BorderBrush = CreateBrush(isDark ? "#78531A" : "#F59E0B");
            LegendSuboptimalText.Foreground = CreateBrush(isDark ? "#FCD34D" : "#B45309");

            LegendOutOfRangeBadge.Background = CreateBrush(isDark ? "#3B181C" : "#FEE2E2");
            LegendOutOfRangeBadge.BorderBrush = CreateBrush(isDark ? "#7F2931" : "#EF4444");
            LegendOutOfRangeText.Foreground = CreateBrush(isDark ? "#FCA5A5" : "#DC2626");

            // The notes card appears only when the option is on and the trimmed notes contain
            // text; otherwise it stays collapsed.
            var notes = _vm?.LabTherapistNotes?.Trim() ?? string.Empty;
            if (showNotes && !string.IsNullOrWhiteSpace(notes))
            {
                TxtTherapistNotes.Text = notes;
                NotesCard.Visibility = Visibility.Visible;
            }
            else
            {
                NotesCard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Keeps non-null, non-hidden columns sorted by Date. A column's index in this list is both
        /// its table column offset (after colStart) and its x slot in the charts.
        /// </summary>
        private List<LabMeasurementColumn> GetVisibleColumns()
        {
            return (_vm?.LabColumns ?? Enumerable.Empty<LabMeasurementColumn>())
                   .Where(c => c != null && !c.IsHidden)
                   .OrderBy(c => c.Date)
                   .ToList();
        }

        /// <summary>
        /// Rows without a name are always dropped. The abnormal scope keeps rows that
        /// LabRangeEvaluator does not judge entirely optimal over the visible columns and that have
        /// at least one non-blank entry anywhere in their Values dictionary. A category scope keeps
        /// rows whose normalized category matches. Hide-optimal is applied on top of either scope.
        /// </summary>
        private List<LabParameterRow> GetFilteredRows(List<LabMeasurementColumn> visibleCols)
        {
            var source = _vm?.LabRows;
            if (source == null) return new();
            
            bool hideOptimal = ChkHideOptimal.IsChecked == true;
            IEnumerable<LabParameterRow> q = source.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name));

            if (string.Equals(_selectedCategoryTab, "__ABNORMAL__", StringComparison.OrdinalIgnoreCase))
            {
                q = q.Where(r => !LabRangeEvaluator.IsRowEntirelyOptimal(r, visibleCols) && r.Values != null && r.Values.Values.Any(v => !string.IsNullOrWhiteSpace(v)));
            }
            else if (!string.Equals(_selectedCategoryTab, "__ALL__", StringComparison.OrdinalIgnoreCase))
            {
                q = q.Where(r => string.Equals(NormalizeCategory(r.Category), _selectedCategoryTab, StringComparison.OrdinalIgnoreCase));
            }

            if (hideOptimal)
            {
                q = q.Where(r => !LabRangeEvaluator.IsRowEntirelyOptimal(r, visibleCols));
            }

            return q.ToList();
        }

        /// <summary>
        /// Standard categories come first, in the order of PatientsViewModel.StandardLabCategories,
        /// but only those with rows. Other categories follow in the order they first appear. For
        /// example, rows in "Darm", blank and a standard category give [standard, "Darm",
        /// "Allgemein"]. Duplicates are merged case-insensitively, keeping the first spelling seen.
        /// </summary>
        private static List<string> GetOrderedCategories(List<LabParameterRow> rows)
        {
            var list = new List<string>();
            foreach (var stdCat in PatientsViewModel.StandardLabCategories)
            {
                if (rows.Any(r => string.Equals(NormalizeCategory(r.Category), stdCat, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(stdCat);
                }
            }
            foreach (var row in rows)
            {
                string cat = NormalizeCategory(row.Category);
                if (!list.Any(c => string.Equals(c, cat, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(cat);
                }
            }
            return list;
        }

        /// <summary>
        /// Key is what lands in _selectedCategoryTab; Label is what the combo shows through
        /// DisplayMemberPath.
        /// </summary>
        private sealed record ScopeOption(string Key, string Label);

        /// <summary>
        /// Counts come from all named rows, not the filtered set, so the combo shows totals and
        /// every category stays selectable. If the stored key is no longer offered, selection falls
        /// back to options[0], the "__ALL__" entry. The finally block clears the guard flag even if
        /// building the options throws.
        /// </summary>
        private void RebuildScopeFilterCombo()
        {
            _isUpdatingScopeCombo = true;
            try
            {
                var rows = _vm?.LabRows?.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name)).ToList() ?? new();
                var visibleCols = GetVisibleColumns();

                var options = new List<ScopeOption>
                {
                    new ScopeOption("__ALL__", $"📋 Alle Werte ({rows.Count})")
                };

                // Uses the same predicate as the abnormal branch of GetFilteredRows; if the two
                // differ, this count would disagree with the rows shown.
                int abnormalCount = rows.Count(r => !LabRangeEvaluator.IsRowEntirelyOptimal(r, visibleCols) && r.Values != null && r.Values.Values.Any(v => !string.IsNullOrWhiteSpace(v)));
                // The abnormal entry stays while it is selected, even at a count of zero, so the
                // current choice is not silently replaced.
                if (abnormalCount > 0 || string.Equals(_selectedCategoryTab, "__ABNORMAL__", StringComparison.OrdinalIgnoreCase))
                {
                    options.Add(new ScopeOption("__ABNORMAL__", $"⚠️ Auffällige Werte ({abnormalCount})"));
                }

                var orderedCats = GetOrderedCategories(rows);
                foreach (var cat in orderedCats)
                {
                    var catRows = rows.Where(r => string.Equals(NormalizeCategory(r.Category), cat, StringComparison.OrdinalIgnoreCase)).ToList();
                    options.Add(new ScopeOption(cat, $"{GetCategoryDisplayLabel(cat)} ({catRows.Count})"));
                }

                CmbScopeFilter.ItemsSource = options;
                CmbScopeFilter.DisplayMemberPath = "Label";

                // The stored key is matched case-insensitively and then replaced with the option's
                // own key, so later comparisons see the exact spelling in the list.
                var selected = options.FirstOrDefault(o => string.Equals(o.Key, _selectedCategoryTab, StringComparison.OrdinalIgnoreCase)) ?? options[0];
                _selectedCategoryTab = selected.Key;
                CmbScopeFilter.SelectedItem = selected;
            }
            finally
            {
                _isUpdatingScopeCombo = false;
            }
        }

        /// <summary>
        /// Shows every column, hidden ones included, so hidden dates can be switched back on. The
        /// whole bar collapses when the sheet has no columns at all, and the show-all button
        /// appears only while some column is hidden.
        /// </summary>
        private void RebuildDatePills()
        {
            DatePillsPanel.Children.Clear();
            var allCols = (_vm?.LabColumns ?? Enumerable.Empty<LabMeasurementColumn>())
                          .Where(c => c != null)
                          .OrderBy(c => c.Date)
                          .ToList();

            if (allCols.Count == 0)
            {
                DateFilterBarBorder.Visibility = Visibility.Collapsed;
                return;
            }

            DateFilterBarBorder.Visibility = Visibility.Visible;
            bool anyHidden = allCols.Any(c => c.IsHidden);
            BtnShowAllDates.Visibility = anyHidden ? Visibility.Visible : Visibility.Collapsed;

            foreach (var col in allCols)
            {
                // Visible dates get a check mark, accent resources and semibold text. Hidden ones
                // are faded to 55% opacity and struck through.
                bool isVisible = !col.IsHidden;

                var pillBorder = new Border
                {
                    CornerRadius = new CornerRadius(10d),
                    Padding = new Thickness(8d, 2d, 8d, 2d),
                    Margin = new Thickness(0, 1, 5, 1),
                    BorderThickness = new Thickness(1d),
                    Cursor = Cursors.Hand,
                    ToolTip = isVisible ? $"{col.HeaderTitle} – Klicken zum Ausblenden" : $"{col.HeaderTitle} – Klicken zum Einblenden"
                };

                var txtPill = new TextBlock
                {
                    Text = isVisible ? $"✓ {col.DisplayDate}" : col.DisplayDate,
                    FontSize = 11d,
                    FontWeight = isVisible ? FontWeights.SemiBold : FontWeights.Normal
                };

                if (isVisible)
                {
                    pillBorder.SetResourceReference(Border.BackgroundProperty, "NdAccentTintBrush");
                    pillBorder.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");
                    txtPill.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                }
                else
                {
                    pillBorder.Background = Brushes.Transparent;
                    pillBorder.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
                    pillBorder.Opacity = 0.55d;
                    txtPill.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                    txtPill.TextDecorations = TextDecorations.Strikethrough;
                }

                pillBorder.Child = txtPill;

                var capturedCol = col;
                // Clicking flips IsHidden on the view model's own column object, so the change is
                // visible to the view model too. The full rebuild clears this panel, discarding
                // the old pills along with their handlers.
                pillBorder.MouseLeftButtonUp += (_, _) =>
                {
                    capturedCol.IsHidden = !capturedCol.IsHidden;
                    RebuildAll();
                };

                DatePillsPanel.Children.Add(pillBorder);
            }
        }

        /// <summary>
        /// The header grid sits in its own scroll viewer. Giving it a right margin equal to the
        /// body's vertical scrollbar width keeps its fixed-width columns over the body columns. The
        /// margin is changed only when it differs by more than half a pixel, which avoids needless
        /// re-layout.
        /// </summary>
        private void OverviewBodyScrollViewer_ScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (OverviewHeaderScrollViewer == null || OverviewBodyScrollViewer == null) return;
            if (OverviewHeaderGrid != null)
            {
                double vBarWidth = OverviewBodyScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible
                    ? SystemParameters.VerticalScrollBarWidth : 0d;
                if (double.IsFinite(vBarWidth) && Math.Abs(OverviewHeaderGrid.Margin.Right - vBarWidth) > 0.5d)
                {
                    OverviewHeaderGrid.Margin = new Thickness(0d, 0d, Math.Max(0, vBarWidth), 0d);
                }
            }
            // The header follows the body horizontally whenever the offset, the content width or
            // the viewport width changed.
            if (Math.Abs(e.HorizontalChange) > 0.01d || Math.Abs(e.ExtentWidthChange) > 0.01d || Math.Abs(e.ViewportWidthChange) > 0.01d)
            {
                OverviewHeaderScrollViewer.ScrollToHorizontalOffset(OverviewBodyScrollViewer.HorizontalOffset);
            }
        }

        /// <summary>
        /// Both grids are cleared and given identical column definitions, so header cells line up
        /// with body cells. Layout: Parameter 240, unit 76, norm 120, an optional optimal 120, then
        /// one star column per visible date (minimum 125) or one placeholder column. For example,
        /// the optimal column on and four dates gives totalCols 3+1+4 = 8.
        /// </summary>
        private void RebuildOverviewTable()
        {
            OverviewHeaderGrid.Children.Clear();
            OverviewHeaderGrid.RowDefinitions.Clear();
            OverviewHeaderGrid.ColumnDefinitions.Clear();
            OverviewBodyGrid.Children.Clear();
            OverviewBodyGrid.RowDefinitions.Clear();
            OverviewBodyGrid.ColumnDefinitions.Clear();

            bool showOptimalCol = ChkShowOptimalCol.IsChecked == true;
            bool hideOptimal = ChkHideOptimal.IsChecked == true;
            var visibleCols = GetVisibleColumns();
            int paramCols = 3;
            int totalCols = paramCols + (showOptimalCol ? 1 : 0) + Math.Max(1, visibleCols.Count);

            void SetupColumns(Grid g)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240d) });   // Parameter
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76d) });     // Einheit
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120d) });    // Labor-Norm
                if (showOptimalCol)
                {
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120d) }); // Optimal
                }

                if (visibleCols.Count == 0)
                {
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star), MinWidth = 120d });
                }
                else
                {
                    foreach (var _ in visibleCols)
                    {
                        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star), MinWidth = 125d });
                    }
                }
            }

            SetupColumns(OverviewHeaderGrid);
            SetupColumns(OverviewBodyGrid);

            // Index of the first date column; it must agree with SetupColumns, which inserts the
            // optimal column at index 3 only when it is shown.
            int colStart = showOptimalCol ? 4 : 3;

            // --- HEADER ROW 0 ---
            OverviewHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddHeaderCell(0, "Parameter", HorizontalAlignment.Left);
            AddHeaderCell(1, "Einheit", HorizontalAlignment.Center);
            AddHeaderCell(2, "Labor-Norm", HorizontalAlignment.Center);
            if (showOptimalCol)
            {
                // The optimal header uses the pressed gradient resource so it stands apart from
                // the other headers.
                AddHeaderCell(3, "Optimal", HorizontalAlignment.Center, isOptimal: true);
            }

            if (visibleCols.Count == 0)
            {
                AddHeaderCell(colStart, "Messwert", HorizontalAlignment.Center);
            }
            else
            {
                // Date headers are laid out in the same order as visibleCols, so header i+colStart
                // sits above the value cells for visibleCols[i].
                for (int i = 0; i < visibleCols.Count; i++)
                {
                    AddDateColumnHeaderCell(colStart + i, visibleCols[i]);
                }
            }

            // The "all in optimal range" message is chosen when hide-optimal is on and the sheet
            // has any named row; otherwise the generic "no parameters" text is shown.
            var filteredRows = GetFilteredRows(visibleCols);
            if (filteredRows.Count == 0)
            {
                OverviewBodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var emptyBorder = new Border
                {
                    Padding = new Thickness(18d, 24d, 18d, 24d)
                };
                var emptyTxt = new TextBlock
                {
                    Text = (hideOptimal && _vm != null && _vm.LabRows.Any(r => r != null && !string.IsNullOrWhiteSpace(r.Name)))
                        ? "Alle gemessenen Laborparameter für die gewählten Messtermine liegen im grünen Optimalbereich."
                        : "Keine Laborparameter für den gewählten Filter vorhanden.",
                    FontSize = 13d,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                emptyTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                emptyBorder.Child = emptyTxt;

                Grid.SetRow(emptyBorder, 0);
                Grid.SetColumn(emptyBorder, 0);
                // Spanning totalCols centres the message across every column currently defined.
                Grid.SetColumnSpan(emptyBorder, totalCols);
                OverviewBodyGrid.Children.Add(emptyBorder);
                return;
            }

            var orderedCats = GetOrderedCategories(filteredRows);
            // bodyRowIdx counts every grid row, category headers included. dataRowIdx counts only
            // parameter rows and drives the stripes, so stripes continue across categories. For
            // example, A with two rows and B with one gives grid rows 0 header, 1, 2, 3 header, 4;
            // data indices 1, 2, 3 shade only the second parameter.
            int bodyRowIdx = 0;
            int dataRowIdx = 0;
            foreach (var cat in orderedCats)
            {
                var catRows = filteredRows.Where(r => string.Equals(NormalizeCategory(r.Category), cat, StringComparison.OrdinalIgnoreCase)).ToList();
                if (catRows.Count == 0) continue;

                // A collapsed category still gets its header row with the count, but none of its
                // parameter rows.
                bool isCollapsed = _collapsedCategories.Contains(cat);

                OverviewBodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddCategoryHeaderRow(bodyRowIdx++, totalCols, cat, catRows.Count, isCollapsed);

                if (!isCollapsed)
                {
                    foreach (var row in catRows)
                    {
                        int currentRow = bodyRowIdx++;
                        dataRowIdx++;
                        bool isEven = (dataRowIdx % 2 == 0);

                        OverviewBodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                        AddReadOnlyTextCell(currentRow, 0, row.Name, HorizontalAlignment.Left, isBold: true, isEven: isEven);
                        // A blank unit shows an em dash so the column never looks misaligned.
                        AddReadOnlyTextCell(currentRow, 1, string.IsNullOrWhiteSpace(row.Unit) ? "—" : row.Unit, HorizontalAlignment.Center, isBold: false, isEven: isEven, isSecondary: true);
                        AddReadOnlyTextCell(currentRow, 2, row.NormRangeDisplay, HorizontalAlignment.Center, isBold: false, isEven: isEven, isSecondary: true);

                        if (showOptimalCol)
                        {
                            // Optimal ranges use a fixed per-theme hex colour, not a theme
                            // resource, so this text changes colour only on the next rebuild.
                            string optHex = IsDarkTheme() ? "#6EE7B7" : "#15803D";
                            AddReadOnlyTextCell(currentRow, 3, row.OptRangeDisplay, HorizontalAlignment.Center, isBold: true, isEven: isEven, isSecondary: false, customForegroundHex: optHex);
                        }

                        if (visibleCols.Count == 0)
                        {
                            AddReadOnlyTextCell(currentRow, colStart, "—", HorizontalAlignment.Center, isBold: false, isEven: isEven, isSecondary: true);
                        }
                        else
                        {
                            for (int i = 0; i < visibleCols.Count; i++)
                            {
                                var col = visibleCols[i];
                                string? rawVal = null;
                                // Values are looked up by column Id. An empty Id or a missing key
                                // leaves rawVal null, and the cell then shows a dash.
                                if (row.Values != null && !string.IsNullOrEmpty(col.Id))
                                {
                                    row.Values.TryGetValue(col.Id, out rawVal);
                                }
                                AddEvaluatedValueCell(currentRow, colStart + i, row, rawVal, isEven);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Header cells always go into row 0 of the header grid, which has exactly one row.
        /// </summary>
        private void AddHeaderCell(int colIdx, string text, HorizontalAlignment align, bool isOptimal = false)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(10, 7, 10, 7)
            };
            border.SetResourceReference(Border.BackgroundProperty, isOptimal ? "NdGreenGradientPressed" : "NdGreenGradient");
            border.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

            var tb = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                HorizontalAlignment = align,
                VerticalAlignment = VerticalAlignment.Center
            };
            border.Child = tb;

            Grid.SetRow(border, 0);
            Grid.SetColumn(border, colIdx);
            OverviewHeaderGrid.Children.Add(border);
        }

        /// <summary>
        /// Shows the date and, if present, the column label. Clicking only hides the date; it comes
        /// back through its pill or the show-all button.
        /// </summary>
        private void AddDateColumnHeaderCell(int colIdx, LabMeasurementColumn col)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(8, 5, 8, 5),
                Cursor = Cursors.Hand,
                ToolTip = $"{col.HeaderTitle} – Klick zum Ausblenden dieses Messtermins"
            };
            border.SetResourceReference(Border.BackgroundProperty, "NdGreenGradient");
            border.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var txtDate = new TextBlock
            {
                Text = col.DisplayDate,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(txtDate);

            if (!string.IsNullOrWhiteSpace(col.Label))
            {
                var txtLabel = new TextBlock
                {
                    Text = col.Label,
                    Foreground = CreateBrush("#E2F8F0"),
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                stack.Children.Add(txtLabel);
            }

            var capturedCol = col;
            border.MouseLeftButtonUp += (_, _) =>
            {
                capturedCol.IsHidden = true;
                RebuildAll();
            };

            border.Child = stack;
            Grid.SetRow(border, 0);
            Grid.SetColumn(border, colIdx);
            OverviewHeaderGrid.Children.Add(border);
        }

        /// <summary>
        /// The row spans every column. Clicking toggles the category in _collapsedCategories and
        /// rebuilds only the table, because collapsing changes neither the combo counts, the pills
        /// nor the legend. The category key is the normalized name from GetOrderedCategories,
        /// matching what the table checks.
        /// </summary>
        private void AddCategoryHeaderRow(int rowIdx, int totalCols, string category, int count, bool isCollapsed)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(3, 0, 0, 1),
                Padding = new Thickness(10, 5, 10, 5),
                Cursor = Cursors.Hand
            };
            border.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var txtArrow = new TextBlock
            {
                Text = isCollapsed ? "▶" : "▼",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            txtArrow.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

            var txtTitle = new TextBlock
            {
                Text = $"{GetCategoryDisplayLabel(category)} ({count})",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            txtTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

            stack.Children.Add(txtArrow);
            stack.Children.Add(txtTitle);
            border.Child = stack;

            border.MouseLeftButtonUp += (_, _) =>
            {
                if (_collapsedCategories.Contains(category))
                    _collapsedCategories.Remove(category);
                else
                    _collapsedCategories.Add(category);

                RebuildOverviewTable();
            };

            Grid.SetRow(border, rowIdx);
            Grid.SetColumn(border, 0);
            Grid.SetColumnSpan(border, totalCols);
            OverviewBodyGrid.Children.Add(border);
        }

        /// <summary>
        /// Even data rows get the secondary fill resource and odd rows stay transparent. A custom
        /// hex foreground takes precedence over the primary or secondary text resources. Text
        /// wraps, and since rows are Auto-sized, long names make the row taller.
        /// </summary>
        private void AddReadOnlyTextCell(
            int rowIdx, 
            int colIdx, 
            string? text, 
            HorizontalAlignment align, 
            bool isBold, 
            bool isEven, 
            bool isSecondary = false,
            string? customForegroundHex = null)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(10, 5, 10, 5)
            };
            border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            if (isEven)
            {
                border.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
            }

            var txt = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = isBold ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = align,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            if (!string.IsNullOrWhiteSpace(customForegroundHex))
            {
                txt.Foreground = CreateBrush(customForegroundHex);
            }
            else
            {
                txt.SetResourceReference(TextBlock.ForegroundProperty, isSecondary ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush");
            }

            border.Child = txt;
            Grid.SetRow(border, rowIdx);
            Grid.SetColumn(border, colIdx);
            OverviewBodyGrid.Children.Add(border);
        }

        /// <summary>
        /// A blank value shows a tertiary-coloured dash. Otherwise the displayed text is the
        /// evaluator's normalized qualitative form if it recognizes one, or else the trimmed raw
        /// value. Evaluation always uses the raw string.
        /// </summary>
        private void AddEvaluatedValueCell(int rowIdx, int colIdx, LabParameterRow row, string? rawVal, bool isEven)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(8, 4, 8, 4)
            };
            border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            if (isEven)
            {
                border.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
            }

            if (string.IsNullOrWhiteSpace(rawVal))
            {
                var emptyTxt = new TextBlock
                {
                    Text = "—",
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                emptyTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
                border.Child = emptyTxt;
            }
            else
            {
                string displayV = LabRangeEvaluator.TryNormalizeQualitativeValue(rawVal, out string norm) ? norm : rawVal.Trim();
                
                // Optimal bounds go to the evaluator only while the optimal column is on. Turning
                // the column off therefore changes the status computed for a value, not only what
                // is displayed.
                string? optMin = ChkShowOptimalCol.IsChecked == true ? row.OptMin : null;
                string? optMax = ChkShowOptimalCol.IsChecked == true ? row.OptMax : null;

                var eval = LabRangeEvaluator.Evaluate(rawVal, row.NormMin, row.NormMax, optMin, optMax, row.Unit);
                // A value that evaluates to the Neutral status is shown as plain text without a coloured
                // badge.
                if (eval.Status == LabValueStatus.Neutral)
                {
                    var txt = new TextBlock
                    {
                        Text = displayV,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    txt.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                    border.Child = txt;
                }
                else
                {
                    var colors = GetStatusBadgeColors(eval, IsDarkTheme());
                    var badgeBorder = new Border
                    {
                        Background = CreateBrush(colors.Bg),
                        BorderBrush = CreateBrush(colors.Border),
                        BorderThickness = new Thickness(1d),
                        CornerRadius = new CornerRadius(5d),
                        Padding = new Thickness(8d, 2d, 8d, 2d),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = eval.Tooltip
                    };

                    // Trim drops the trailing space when the evaluator's indicator is empty.
                    var txt = new TextBlock
                    {
                        Text = (displayV + " " + eval.Indicator).Trim(),
                        FontSize = 11.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = CreateBrush(colors.Fg)
                    };
                    badgeBorder.Child = txt;
                    border.Child = badgeBorder;
                }
            }

            Grid.SetRow(border, rowIdx);
            Grid.SetColumn(border, colIdx);
            OverviewBodyGrid.Children.Add(border);
        }

        /// <summary>
        /// Uses the same filtering and category order as the table. Each expanded category gets a
        /// two-column UniformGrid of cards, and each card draws its chart once its canvas receives
        /// a real width, which is only known after layout.
        /// </summary>
        private void RebuildOverviewCharts()
        {
            OverviewChartsPanel.Children.Clear();
            var visibleCols = GetVisibleColumns();
            var filteredRows = GetFilteredRows(visibleCols);
            bool showOptimalRange = ChkShowOptimalCol.IsChecked == true;
            bool hideOptimal = ChkHideOptimal.IsChecked == true;

            if (filteredRows.Count == 0)
            {
                var emptyBorder = new Border { Padding = new Thickness(18d, 32d, 18d, 32d) };
                var emptyTxt = new TextBlock
                {
                    Text = (hideOptimal && _vm != null && _vm.LabRows.Any(r => r != null && !string.IsNullOrWhiteSpace(r.Name)))
                        ? "Alle gemessenen Laborparameter für die gewählten Messtermine liegen im grünen Optimalbereich."
                        : "Keine Laborparameter für den gewählten Filter vorhanden.",
                    FontSize = 13d,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                emptyTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                emptyBorder.Child = emptyTxt;
                OverviewChartsPanel.Children.Add(emptyBorder);
                return;
            }

            var orderedCats = GetOrderedCategories(filteredRows);
            foreach (var cat in orderedCats)
            {
                var catRows = filteredRows.Where(r => string.Equals(NormalizeCategory(r.Category), cat, StringComparison.OrdinalIgnoreCase)).ToList();
                if (catRows.Count == 0) continue;

                bool isCollapsed = _collapsedCategories.Contains(cat);

                var catHeaderBorder = new Border
                {
                    BorderThickness = new Thickness(3, 0, 0, 1),
                    CornerRadius = new CornerRadius(4d),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 4, 0, 8),
                    Cursor = Cursors.Hand
                };
                catHeaderBorder.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
                catHeaderBorder.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

                var hdrStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var txtArrow = new TextBlock
                {
                    Text = isCollapsed ? "▶" : "▼",
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                txtArrow.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

                var txtTitle = new TextBlock
                {
                    Text = $"{GetCategoryDisplayLabel(cat)} ({catRows.Count})",
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                txtTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

                hdrStack.Children.Add(txtArrow);
                hdrStack.Children.Add(txtTitle);
                catHeaderBorder.Child = hdrStack;

                // The click handler toggles this category and rebuilds only the charts, mirroring
                // the table's category header.
                string capturedCat = cat;
                catHeaderBorder.MouseLeftButtonUp += (_, _) =>
                {
                    if (_collapsedCategories.Contains(capturedCat))
                        _collapsedCategories.Remove(capturedCat);
                    else
                        _collapsedCategories.Add(capturedCat);
                    RebuildOverviewCharts();
                };
                OverviewChartsPanel.Children.Add(catHeaderBorder);

                if (!isCollapsed)
                {
                    var uniformGrid = new UniformGrid
                    {
                        Columns = 2,
                        Margin = new Thickness(0, 0, 0, 8)
                    };

                    foreach (var row in catRows)
                    {
                        var card = BuildParameterChartCard(row, visibleCols, showOptimalRange, forExportOrPrint: false);
                        uniformGrid.Children.Add(card);
                    }
                    OverviewChartsPanel.Children.Add(uniformGrid);
                }
            }
        }

        /// <summary>
        /// Builds a card with the name, the unit and the range badges, followed by either a chart
        /// or, when no value is numeric, one badge per date. With forExportOrPrint the colours are
        /// always light, the background is white and the canvas is drawn at a fixed width. A row
        /// with no values at all still gets a chart with empty axes and bands.
        /// </summary>
        private FrameworkElement BuildParameterChartCard(LabParameterRow row, List<LabMeasurementColumn> visibleCols, bool showOptimalRange, bool forExportOrPrint)
        {
            bool isDark = IsDarkTheme(forExportOrPrint);

            var cardBorder = new Border
            {
                CornerRadius = new CornerRadius(10d),
                BorderThickness = new Thickness(1d),
                Padding = new Thickness(13d, 10d, 13d, 10d),
                Margin = forExportOrPrint ? new Thickness(0) : new Thickness(4)
            };

            if (forExportOrPrint)
            {
                cardBorder.Background = Brushes.White;
                cardBorder.BorderBrush = CreateBrush("#CBD5E1");
            }
            else if (isDark)
            {
                cardBorder.Background = CreateBrush("#1C211F");
                cardBorder.BorderBrush = CreateBrush("#2C3531");
            }
            else
            {
                cardBorder.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
                cardBorder.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            }

            var cardStack = new StackPanel();

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 7d) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleWrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var txtParamName = new TextBlock
            {
                Text = row.Name,
                FontSize = 12.5d,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (forExportOrPrint)
            {
                txtParamName.Foreground = CreateBrush("#111827");
            }
            else
            {
                txtParamName.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            }
            titleWrap.Children.Add(txtParamName);

            if (!string.IsNullOrWhiteSpace(row.Unit))
            {
                var txtUnit = new TextBlock
                {
                    Text = "(" + row.Unit + ")",
                    FontSize = 11d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                if (forExportOrPrint)
                {
                    txtUnit.Foreground = CreateBrush("#64748B");
                }
                else
                {
                    txtUnit.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                }
                titleWrap.Children.Add(txtUnit);
            }
            Grid.SetColumn(titleWrap, 0);
            headerGrid.Children.Add(titleWrap);

            // The optimal badge appears only when the option is on and the row's optimal display
            // is not the dash. Without it, the norm badge takes the check mark and the emphasized
            // colours because norm is then the only target shown; with it, the norm badge is
            // muted.
            bool hasOptimal = showOptimalRange && row.OptRangeDisplay != "—";
            var rangeWrap = new WrapPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            if (row.NormRangeDisplay != "—")
            {
                bool isNormOutside = !hasOptimal;
                string normBg = isDark ? (isNormOutside ? "#143323" : "#252C29") : (isNormOutside ? "#ECFDF5" : "#F1F5F9");
                string normBorder = isDark ? (isNormOutside ? "#2E6F4E" : "#38433E") : (isNormOutside ? "#86EFAC" : "#CBD5E1");
                string normFg = isDark ? (isNormOutside ? "#6EE7B7" : "#94A3B8") : (isNormOutside ? "#15803D" : "#475569");

                var normBadge = new Border
                {
                    Background = CreateBrush(normBg),
                    BorderBrush = CreateBrush(normBorder),
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(5d),
                    Padding = new Thickness(7d, 2d, 7d, 2d),
                    Margin = new Thickness(4, 0, 0, 0)
                };
                var txtNorm = new TextBlock
                {
                    Text = isNormOutside ? "✓ Norm: " + row.NormRangeDisplay : "Norm: " + row.NormRangeDisplay,
                    FontSize = 10d,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = CreateBrush(normFg)
                };
                normBadge.Child = txtNorm;
                rangeWrap.Children.Add(normBadge);
            }

            if (hasOptimal)
            {
                var optBadge = new Border
                {
                    Background = CreateBrush(isDark ? "#143323" : "#DCFCE7"),
                    BorderBrush = CreateBrush(isDark ? "#2E6F4E" : "#22C55E"),
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(5d),
                    Padding = new Thickness(7d, 2d, 7d, 2d),
                    Margin = new Thickness(4, 0, 0, 0)
                };
                var txtOpt = new TextBlock
                {
                    Text = "✓ Optimal: " + row.OptRangeDisplay,
                    FontSize = 10d,
                    FontWeight = FontWeights.Bold,
                    Foreground = CreateBrush(isDark ? "#6EE7B7" : "#15803D")
                };
                optBadge.Child = txtOpt;
                rangeWrap.Children.Add(optBadge);
            }

            Grid.SetColumn(rangeWrap, 1);
            headerGrid.Children.Add(rangeWrap);
            cardStack.Children.Add(headerGrid);

            // textPoints holds every non-blank value. numericPoints holds only those that parse to
            // a finite number, together with their index in visibleCols, which later fixes their x
            // slot.
            var numericPoints = new List<(int colIdx, LabMeasurementColumn col, double val, string disp, LabEvaluationResult eval)>();
            var textPoints = new List<(LabMeasurementColumn col, string disp, LabEvaluationResult eval)>();

            // As in the table, optimal bounds reach the evaluator only when the optimal range is
            // shown.
            string? optMin = showOptimalRange ? row.OptMin : null;
            string? optMax = showOptimalRange ? row.OptMax : null;

            for (int i = 0; i < visibleCols.Count; i++)
            {
                var col = visibleCols[i];
                string? raw = null;
                if (row.Values != null && !string.IsNullOrEmpty(col.Id))
                {
                    row.Values.TryGetValue(col.Id, out raw);
                }
                if (string.IsNullOrWhiteSpace(raw)) continue;

                var eval = LabRangeEvaluator.Evaluate(raw, row.NormMin, row.NormMax, optMin, optMax, row.Unit);
                string disp = LabRangeEvaluator.TryNormalizeQualitativeValue(raw, out string norm) ? norm : raw.Trim();

                textPoints.Add((col, disp, eval));

                // The parsed decimal is turned into a double for drawing, and the finiteness check
                // keeps any non-finite result out of the plot.
                if (LabRangeEvaluator.TryParseLabDecimal(raw, out decimal d))
                {
                    double dv = (double)d;
                    if (double.IsFinite(dv))
                    {
                        numericPoints.Add((i, col, dv, disp, eval));
                    }
                }
            }

            // A row with only qualitative results (for example, text such as positive or negative)
            // gets date-prefixed badges instead of an empty chart. The card returns here without a
            // canvas.
            if (numericPoints.Count == 0 && textPoints.Count > 0)
            {
                var textWrap = new WrapPanel { Margin = new Thickness(0, 8d, 0, 4d) };
                foreach (var tp in textPoints)
                {
                    var colors = GetStatusBadgeColors(tp.eval, isDark);
                    var badgeBorder = new Border
                    {
                        Background = CreateBrush(colors.Bg),
                        BorderBrush = CreateBrush(colors.Border),
                        BorderThickness = new Thickness(1d),
                        CornerRadius = new CornerRadius(6d),
                        Padding = new Thickness(8d, 4d, 8d, 4d),
                        Margin = new Thickness(0, 0, 8d, 4d),
                        ToolTip = tp.eval.Tooltip
                    };
                    var txtVal = new TextBlock
                    {
                        Text = $"{tp.col.DisplayDate}: {tp.disp} {tp.eval.Indicator}".Trim(),
                        FontSize = 11d,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = CreateBrush(colors.Fg)
                    };
                    badgeBorder.Child = txtVal;
                    textWrap.Children.Add(badgeBorder);
                }
                cardStack.Children.Add(textWrap);
                cardBorder.Child = cardStack;
                return cardBorder;
            }

            // Graph Canvas container (height 148)
            var chartCanvas = new Canvas
            {
                Height = 148d,
                ClipToBounds = true,
                Margin = new Thickness(0, 2d, 0, 0)
            };

            if (forExportOrPrint)
            {
                // During print export rendering, snap canvas to a polished 510px virtual width
                chartCanvas.Width = 510d;
                // The export canvas is drawn straight away at the fixed 510×148 size, so its
                // content does not depend on a later SizeChanged event.
                DrawParameterChartOnCanvas(chartCanvas, 510d, 148d, row, visibleCols, numericPoints, showOptimalRange, forExportOrPrint: true);
            }
            else
            {
                // Responsive dynamic layout: track width changes perfectly
                chartCanvas.SizeChanged += (_, e) =>
                {
                    // The chart is redrawn on every resize. Widths of 40 or less are ignored, and
                    // DrawParameterChartOnCanvas also clears and skips anything under 60. The
                    // closure keeps this rebuild's row, column list and point list.
                    if (e.NewSize.Width > 40d && double.IsFinite(e.NewSize.Width))
                    {
                        DrawParameterChartOnCanvas(chartCanvas, e.NewSize.Width, chartCanvas.Height, row, visibleCols, numericPoints, showOptimalRange, forExportOrPrint: false);
                    }
                };
            }

            cardStack.Children.Add(chartCanvas);
            cardBorder.Child = cardStack;
            return cardBorder;
        }

        /// <summary>
        /// 🎨 DRAWS CONSULTING-STYLE X-Y GRAPH CHART INTO CANVAS
        /// Features: True geometric Y-scaling bands for Optimal and Norm windows (NEVER flattened or plateaued!),
        /// point-specific threshold coloring (Green/Orange/Red), and safe isolated tick labels for threshold lines.
        /// </summary>
        private static void DrawParameterChartOnCanvas(Canvas canvas, double totalWidth, double totalHeight, LabParameterRow row, List<LabMeasurementColumn> visibleCols, List<(int colIdx, LabMeasurementColumn col, double val, string disp, LabEvaluationResult eval)> numericPoints, bool showOptimalRange, bool forExportOrPrint)
        {
            // Each draw starts from an empty canvas. Invalid or too-small sizes leave it empty.
            canvas.Children.Clear();
            if (!double.IsFinite(totalWidth) || !double.IsFinite(totalHeight) || totalWidth < 60d || totalHeight < 60d) return;

            bool isDark = IsDarkTheme(forExportOrPrint);

            // The left padding holds the y tick labels (each padLeft−6 = 40 wide) and the bottom
            // padding holds the date labels. For example, 510×148 gives a plot area of 448×106.
            double padLeft = 46d;
            double padRight = 16d;
            double padTop = 18d;
            double padBottom = 24d;

            double plotW = Math.Max(20d, totalWidth - padLeft - padRight);
            double plotH = Math.Max(20d, totalHeight - padTop - padBottom);

            // 1. Parse boundaries
            bool hasNormMin = LabRangeEvaluator.TryParseLabDecimal(row.NormMin, out decimal tmpNormMin);
            bool hasNormMax = LabRangeEvaluator.TryParseLabDecimal(row.NormMax, out decimal tmpNormMax);
            decimal normMinVal = 0, normMaxVal = 0;
            bool hasOptMin = showOptimalRange && LabRangeEvaluator.TryParseLabDecimal(row.OptMin, out normMinVal);
            bool hasOptMax = showOptimalRange && LabRangeEvaluator.TryParseLabDecimal(row.OptMax, out normMaxVal);

            // A single bound is enough to define a band; the missing side is filled in later with
            // a scale edge or another range's bound.
            bool hasNormBand = hasNormMin || hasNormMax;
            bool hasOptBand = hasOptMin || hasOptMax;

            // Missing bounds become NaN, but every later use is guarded by the matching has-flag.
            double normMin = hasNormMin ? (double)tmpNormMin : double.NaN;
            double normMax = hasNormMax ? (double)tmpNormMax : double.NaN;
            double optMin = hasOptMin ? (double)normMinVal : double.NaN;
            double optMax = hasOptMax ? (double)normMaxVal : double.NaN;

            // 2. Compute dynamic range strictly from points and thresholds
            var pool = new List<double>();
            foreach (var pt in numericPoints)
            {
                if (double.IsFinite(pt.val)) pool.Add(pt.val);
            }
            if (hasNormMin && double.IsFinite(normMin)) pool.Add(normMin);
            if (hasNormMax && double.IsFinite(normMax)) pool.Add(normMax);
            if (hasOptMin && double.IsFinite(optMin)) pool.Add(optMin);
            if (hasOptMax && double.IsFinite(optMax)) pool.Add(optMax);

            if (pool.Count == 0)
            {
                pool.Add(0d);
                pool.Add(10d);
            }

            double dMin = pool.Min();
            double dMax = pool.Max();
            double range = dMax - dMin;

            // A zero-width range is widened by max(1, 20% of |dMax|). For example, a single value
            // 5 gives 4..6, and a single 50 gives 40..60.
            if (!double.IsFinite(range) || range <= 1e-6)
            {
                double pad = Math.Max(1.0d, Math.Abs(dMax) * 0.2d);
                dMin -= pad;
                dMax += pad;
                range = dMax - dMin;
            }

            // Adds 16% headroom below and 20% above, but never pushes a non-negative data set
            // below zero. For example, dMin 0.5 and dMax 10.5 give yMin −1.1, clamped to 0, and
            // yMax 12.5.
            double yMin = dMin - range * 0.16d;
            double yMax = dMax + range * 0.20d;
            if (dMin >= 0d && yMin < 0d) yMin = 0d;
            // The lower limit keeps the divisor in ValueToY away from zero.
            double ySpan = Math.Max(1e-6, yMax - yMin);

            // 3. Define value-to-Y coordinate scale helper (no plateauing!)
            double ValueToY(double val)
            {
                if (!double.IsFinite(val)) return padTop + (plotH / 2.0d);
                double frac = Math.Clamp((val - yMin) / ySpan, 0.0d, 1.0d);
                return padTop + plotH * (1.0d - frac);
            }

            int colCount = Math.Max(1, visibleCols.Count);
            // One column is centred. Otherwise the slots are inset by min(30, 11% of plotW) on
            // each side and spaced evenly. For example, plotW 448 with three columns gives x = 76,
            // 270, 464. A date without a value keeps its slot.
            double ColIndexToX(int idx)
            {
                if (colCount <= 1) return padLeft + plotW / 2.0d;
                double margin = Math.Min(30.0d, plotW * 0.11d);
                double innerW = Math.Max(10.0d, plotW - 2.0d * margin);
                return padLeft + margin + innerW * ((double)idx / (double)(colCount - 1));
            }

            // 4. Background of graph panel
            var bgBdr = new Rectangle
            {
                Width = plotW,
                Height = plotH,
                Fill = CreateBrush(isDark ? "#131816" : "#F8FAFC"),
                Stroke = CreateBrush(isDark ? "#28322E" : "#E2E8F0"),
                StrokeThickness = 1.0d,
                RadiusX = 5.0d,
                RadiusY = 5.0d
            };
            // The rounded background exactly covers the plot area; bands and lines are drawn over
            // it.
            Canvas.SetLeft(bgBdr, padLeft);
            Canvas.SetTop(bgBdr, padTop);
            canvas.Children.Add(bgBdr);

            // 5. Draw geometric threshold zones tracking exact numeric Y-scale boundaries
            if (hasNormBand && hasOptBand)
            {
                double normBoundVal = hasNormMax ? normMax : yMax;
                double normBoundMin = hasNormMin ? normMin : yMin;
                double yNormTop = Math.Clamp(ValueToY(normBoundVal), padTop, padTop + plotH);
                double yNormBottom = Math.Clamp(ValueToY(normBoundMin), padTop, padTop + plotH);
                double hNorm = Math.Max(0.0d, yNormBottom - yNormTop);

                if (hNorm > 0.5d)
                {
                    var bandNorm = new Rectangle
                    {
                        Width = plotW,
                        Height = hNorm,
                        Fill = CreateBrush(isDark ? "#16F59E0B" : "#FEF3C7"),
                        Opacity = isDark ? 1.0d : 0.42d
                    };
                    Canvas.SetLeft(bandNorm, padLeft);
                    Canvas.SetTop(bandNorm, yNormTop);
                    canvas.Children.Add(bandNorm);
                }

                // Dashed lines mark only the norm bounds that actually exist.
                string normHex = isDark ? "#77F59E0B" : "#D97706";
                if (hasNormMax) DrawHorizontalReferenceLine(canvas, padLeft, plotW, ValueToY(normMax), normHex, null);
                if (hasNormMin) DrawHorizontalReferenceLine(canvas, padLeft, plotW, ValueToY(normMin), normHex, null);
            }
            if (hasOptBand || hasNormBand)
            {
                // The overlay band uses the optimal bounds when an optimal band exists, filling a
                // missing side from the norm bound and then the scale edge; otherwise it uses the
                // norm bounds. For example, norm 10..50 with optimal max 40 only gives an overlay
                // from 10 to 40.
                double optBoundVal = hasOptBand ? (hasOptMax ? optMax : (hasNormMax ? normMax : yMax)) : (hasNormMax ? normMax : yMax);
                double optBoundMin = hasOptBand ? (hasOptMin ? optMin : (hasNormMin ? normMin : yMin)) : (hasNormMin ? normMin : yMin);

                double yOutTop = Math.Clamp(ValueToY(optBoundVal), padTop, padTop + plotH);
                double yOutBottom = Math.Clamp(ValueToY(optBoundMin), padTop, padTop + plotH);
                double hOut = Math.Max(0.0d, yOutBottom - yOutTop);

                if (hOut > 0.5d)
                {
                    var bandOutside = new Rectangle
                    {
                        Width = plotW,
                        Height = hOut,
                        Fill = CreateBrush(isDark ? "#2210B981" : "#DCFCE7"),
                        Opacity = isDark ? 1.0d : 0.65d
                    };
                    Canvas.SetLeft(bandOutside, padLeft);
                    Canvas.SetTop(bandOutside, yOutTop);
                    canvas.Children.Add(bandOutside);

                    // The range caption is added only when the band is at least 15 px tall and is
                    // a real optimal band.
                    if (hOut >= 15d && hasOptBand)
                    {
                        var txtOtpbBadge = new TextBlock
                        {
                            Text = "✓ Optimal (" + row.OptRangeDisplay + ")",
                            FontSize = 9d,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = CreateBrush(isDark ? "#666EE7B7" : "#8815803D")
                        };
                        Canvas.SetLeft(txtOtpbBadge, padLeft + 8d);
                        Canvas.SetTop(txtOtpbBadge, yOutTop + 3d);
                        canvas.Children.Add(txtOtpbBadge);
                    }
                }

                string optHex = isDark ? "#8810B981" : "#22C55E";
                // Lines are drawn only for sides where the chosen range has its own bound; edges
                // filled from fallbacks get none.
                bool drawOutTop = hasOptBand ? hasOptMax : hasNormMax;
                bool drawOutBot = hasOptBand ? hasOptMin : hasNormMin;
                if (drawOutTop) DrawHorizontalReferenceLine(canvas, padLeft, plotW, ValueToY(optBoundVal), optHex, null, thickness: 1.15d);
                if (drawOutBot) DrawHorizontalReferenceLine(canvas, padLeft, plotW, ValueToY(optBoundMin), optHex, null, thickness: 1.15d);
            }

            // 6. Draw non-overlapping Y-axis tick labels
            string tickTopHex = isDark ? "#6EE7B7" : "#15803D";
            string tickBotHex = isDark ? "#FCD34D" : "#B45309";
            string tickBoundaryHex = isDark ? "#94A3B8" : "#64748B";

            var tickList = new List<(double val, string hex, bool isBold)>();
            if (hasOptBand)
            {
                if (hasOptMax) tickList.Add((optMax, tickTopHex, true));
                if (hasOptMin) tickList.Add((optMin, tickTopHex, true));
                if (hasNormMax) tickList.Add((normMax, tickBotHex, false));
                if (hasNormMin) tickList.Add((normMin, tickBotHex, false));
            }
            else if (hasNormBand)
            {
                if (hasNormMax) tickList.Add((normMax, tickTopHex, true));
                if (hasNormMin) tickList.Add((normMin, tickTopHex, true));
            }
            if (numericPoints.Count > 0)
            {
                double pMax = numericPoints.Max(p => p.val);
                double pMin = numericPoints.Min(p => p.val);
                tickList.Add((pMax, tickBoundaryHex, false));
                if (Math.Abs(pMax - pMin) > 1e-6) tickList.Add((pMin, tickBoundaryHex, false));
            }

            // A tick within 15 px of one already shown is dropped, so an earlier, higher-priority
            // label wins. For example, an optimal max at y 40 hides a norm max at y 50.
            var shownTickPyList = new List<double>();
            foreach (var (val, hex, isBold) in tickList)
            {
                double yPos = ValueToY(val);
                if (yPos < padTop - 2.0d || yPos > padTop + plotH + 2.0d) continue;
                if (shownTickPyList.Any(py => Math.Abs(py - yPos) < 15.0d)) continue;
                shownTickPyList.Add(yPos);

                var lblTick = new TextBlock
                {
                    Text = FormatAxisNumber(val),
                    FontSize = 9.5d,
                    FontWeight = isBold ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = CreateBrush(hex),
                    Width = padLeft - 6.0d,
                    TextAlignment = TextAlignment.Right
                };
                Canvas.SetLeft(lblTick, 0.0d);
                // The 6.5 px offset puts the 9.5-pt label about level with its value's y.
                Canvas.SetTop(lblTick, yPos - 6.5d);
                canvas.Children.Add(lblTick);
            }

            // 7. Draw schematic vertical columns divider lines and isolated XLabels
            for (int cIdx = 0; cIdx < visibleCols.Count; cIdx++)
            {
                double xPos = ColIndexToX(cIdx);
                bool hasPoint = numericPoints.Any(p => p.colIdx == cIdx);

                var vGrid = new Line
                {
                    X1 = xPos,
                    Y1 = padTop,
                    X2 = xPos,
                    Y2 = padTop + plotH,
                    Stroke = CreateBrush(isDark ? "#22302B" : "#E2E8F0"),
                    StrokeThickness = 0.8d,
                    StrokeDashArray = new DoubleCollection { 2, 3 }
                };
                canvas.Children.Add(vGrid);

                string idLabel = visibleCols.Count > 5 ? visibleCols[cIdx].ShortDisplayDate : visibleCols[cIdx].DisplayDate;
                var txtIdLabel = new TextBlock
                {
                    Text = idLabel,
                    FontSize = 9.5d,
                    FontWeight = hasPoint ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = CreateBrush(isDark ? (hasPoint ? "#CBD5E1" : "#64748B") : (hasPoint ? "#334155" : "#94A3B8")),
                    Width = 68d,
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(txtIdLabel, Math.Clamp(xPos - 34d, 0, Math.Max(0, totalWidth - 68)));
                Canvas.SetTop(txtIdLabel, padTop + plotH + 4d);
                canvas.Children.Add(txtIdLabel);
            }

            // 8. Draw trendline with gradient area fill
            if (numericPoints.Count >= 2)
            {
                var poly = new Polygon();
                poly.Fill = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString(isDark ? "#2E2DD4BF" : "#240D9488"),
                    (Color)ColorConverter.ConvertFromString("#00000000"),
                    new Point(0, 0),
                    new Point(0, 1));

                var line = new Polyline
                {
                    Stroke = CreateBrush(isDark ? "#2DD4BF" : "#0D9488"),
                    StrokeThickness = 2.4d,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };

                double startX = ColIndexToX(numericPoints[0].colIdx);
                double endX = ColIndexToX(numericPoints[^1].colIdx);
                double floorY = padTop + plotH;

                if (double.IsFinite(startX) && double.IsFinite(endX))
                {
                    // The polygon starts and ends on the plot floor beneath the first and last
                    // points, which closes the area under the line for the vertical gradient fill.
                    poly.Points.Add(new Point(startX, floorY));
                    foreach (var pt in numericPoints)
                    {
                        double px = ColIndexToX(pt.colIdx);
                        double py = ValueToY(pt.val);
                        if (double.IsFinite(px) && double.IsFinite(py))
                        {
                            poly.Points.Add(new Point(px, py));
                            line.Points.Add(new Point(px, py));
                        }
                    }
                    poly.Points.Add(new Point(endX, floorY));
                    canvas.Children.Add(poly);
                }
                // The line is added after the polygon so it is drawn on top of the fill.
                canvas.Children.Add(line);
            }

            // 9. Draw color-coded dots with glowing halos
            foreach (var pt in numericPoints)
            {
                double px = ColIndexToX(pt.colIdx);
                double py = ValueToY(pt.val);
                if (!double.IsFinite(px) || !double.IsFinite(py)) continue;

                string dotHex = pt.eval.Status switch
                {
                    LabValueStatus.Optimal => isDark ? "#22C55E" : "#16A34A",
                    LabValueStatus.Suboptimal => isDark ? "#F59E0B" : "#D97706",
                    LabValueStatus.OutOfRange => isDark ? "#EF4444" : "#DC2626",
                    _ => isDark ? "#2DD4BF" : "#0D9488"
                };

                // The halo does not take mouse hits, so it does not block the dot's tooltip.
                var glow = new Ellipse { Width = 18d, Height = 18d, Fill = CreateBrush(dotHex), Opacity = isDark ? 0.22d : 0.16d, IsHitTestVisible = false };
                Canvas.SetLeft(glow, px - 9d);
                Canvas.SetTop(glow, py - 9d);
                canvas.Children.Add(glow);

                var dot = new Ellipse
                {
                    Width = 10d,
                    Height = 10d,
                    Fill = CreateBrush(dotHex),
                    Stroke = CreateBrush(isDark ? "#131816" : "#FFFFFF"),
                    StrokeThickness = 2.0d,
                    ToolTip = $"{pt.col.HeaderTitle}: {pt.disp} {row.Unit}\n{pt.eval.Tooltip}".Trim()
                };
                Canvas.SetLeft(dot, px - 5d);
                Canvas.SetTop(dot, py - 5d);
                canvas.Children.Add(dot);

                var colorSchemes = GetStatusBadgeColors(pt.eval, isDark);
                var ptBadge = new Border
                {
                    Background = CreateBrush(colorSchemes.Bg),
                    BorderBrush = CreateBrush(colorSchemes.Border),
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(4d),
                    Padding = new Thickness(5d, 1d, 5d, 1d),
                    ToolTip = dot.ToolTip
                };
                var ptTxt = new TextBlock
                {
                    Text = (pt.disp + " " + pt.eval.Indicator).Trim(),
                    FontSize = 9.5d,
                    FontWeight = FontWeights.Bold,
                    Foreground = CreateBrush(colorSchemes.Fg)
                };
                ptBadge.Child = ptTxt;
                // Measuring with unlimited space gives the badge's natural size before placement,
                // with minimums of 28×15.
                ptBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double bw = Math.Max(28d, ptBadge.DesiredSize.Width);
                double bh = Math.Max(15d, ptBadge.DesiredSize.Height);
                // The badge goes above the dot unless it would collide with the plot's top. For
                // example, py 30, padTop 18 and bh 15 give 12 < 23, so it moves below to y 38.
                // Both axes are then clamped to keep it within the plot width and the canvas.
                double topY = py - padTop < (bh + 8d) ? py + 8d : py - bh - 6d;

                Canvas.SetLeft(ptBadge, Math.Clamp(px - bw / 2d, padLeft + 2d, Math.Max(padLeft + 2d, padLeft + plotW - bw - 2d)));
                Canvas.SetTop(ptBadge, Math.Clamp(topY, 1d, Math.Max(1d, padTop + plotH - bh - 1d)));
                canvas.Children.Add(ptBadge);
            }
        }

        /// <summary>
        /// Draws a dashed line across the full plot width at y; a non-finite y draws nothing.
        /// </summary>
        private static void DrawHorizontalReferenceLine(Canvas canvas, double left, double width, double y, string hexColor, string? label, double thickness = 1.0d)
        {
            if (!double.IsFinite(y)) return;
            var line = new Line
            {
                X1 = left,
                Y1 = y,
                X2 = left + width,
                Y2 = y,
                Stroke = CreateBrush(hexColor),
                StrokeThickness = thickness,
                StrokeDashArray = new DoubleCollection { 4, 3 }
            };
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Formats with German culture (decimal comma) and fewer decimals for larger magnitudes,
        /// dropping trailing zeros. For example, 123.6 gives "124", 12.34 gives "12,3", and 0.5
        /// gives "0,5". The "0" pattern adds no group separator, so 1234 stays "1234".
        /// </summary>
        private static string FormatAxisNumber(double val)
        {
            if (!double.IsFinite(val)) return "0";
            double ab = Math.Abs(val);
            if (ab >= 100d) return Math.Round(val, 0).ToString("0", CultureInfo.GetCultureInfo("de-DE"));
            if (ab >= 10d) return Math.Round(val, 1).ToString("0.#", CultureInfo.GetCultureInfo("de-DE"));
            return Math.Round(val, 2).ToString("0.##", CultureInfo.GetCultureInfo("de-DE"));
        }

        /// <summary>
        /// Lays out a light-themed card off-screen at width 540. The measured height is kept at
        /// least 120 and falls back to 200 if invalid or over 1200. Rendering at 192 DPI doubles
        /// the pixel size; for example, a 300-high card becomes a 1080×600 PNG.
        /// </summary>
        private byte[]? RenderChartCardToPngBytes(LabParameterRow row, List<LabMeasurementColumn> visibleCols, bool showOptimalRange)
        {
            try
            {
                var card = BuildParameterChartCard(row, visibleCols, showOptimalRange, forExportOrPrint: true);
                card.Width = 540d;
                card.Measure(new Size(540d, double.PositiveInfinity));
                double height = Math.Max(120d, Math.Ceiling(card.DesiredSize.Height));
                if (double.IsNaN(height) || double.IsInfinity(height) || height > 1200d) height = 200d;
                card.Arrange(new Rect(0, 0, 540d, height));
                card.UpdateLayout();

                int pixels_w = Math.Max(1, (int)Math.Round(540d * 2.0d));
                int pixels_h = Math.Max(1, (int)Math.Round(height * 2.0d));

                var bmp = new RenderTargetBitmap(pixels_w, pixels_h, 192d, 192d, PixelFormats.Pbgra32);
                bmp.Render(card);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                using var ms = new System.IO.MemoryStream();
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch
            {
                // Any failure yields an empty array, which the caller treats as having no chart
                // for that row.
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Snapshots the current view: visible columns, filtered rows and the three option flags.
        /// Chart images are added only in chart mode, keyed by row Id; rows whose rendering fails
        /// are simply missing from the dictionary.
        /// </summary>
        private PatientLabSheetData BuildExportDataForCurrentView()
        {
            var visibleCols = GetVisibleColumns();
            var filteredRows = GetFilteredRows(visibleCols);
            bool showOptimalCol = ChkShowOptimalCol.IsChecked == true;
            
            var exportData = new PatientLabSheetData
            {
                Columns = visibleCols,
                Rows = filteredRows,
                TherapistNotes = _vm?.LabTherapistNotes ?? string.Empty,
                IncludeNotesInPdf = ChkShowNotes.IsChecked == true,
                IncludeOptimalRangeInPdf = showOptimalCol,
                HideOptimalValues = ChkHideOptimal.IsChecked == true,
                IncludeChartsInPdf = _isChartMode
            };

            if (_isChartMode)
            {
                foreach (var row in filteredRows)
                {
                    // A blank Id gets a new 32-hex-digit GUID so it can key the dictionary. This
                    // writes to the row object itself.
                    if (string.IsNullOrEmpty(row.Id)) row.Id = Guid.NewGuid().ToString("N");
                    byte[]? pngBytes = RenderChartCardToPngBytes(row, visibleCols, showOptimalCol);
                    if (pngBytes != null && pngBytes.Length > 0)
                    {
                        exportData.ChartPngBytesByRowId[row.Id] = pngBytes;
                    }
                }
            }

            return exportData;
        }

        /// <summary>
        /// The sheet is persisted before anything is built, so export reflects saved data. The file
        /// name includes the mode, the patient's names and today's date; cancelling the dialog
        /// stops everything.
        /// </summary>
        private async void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            await _vm.PersistLabSheetAsync();

            var exportData = BuildExportDataForCurrentView();
            string modeSuffix = _isChartMode ? "_Verlaufskurven" : "";

            var sfd = new SaveFileDialog
            {
                Title = _isChartMode ? "Labor-Verlaufskurven als PDF speichern" : "Labor-Verlaufsbogen als PDF speichern",
                Filter = "PDF-Datei (*.pdf)|*.pdf",
                FileName = $"Labor_Verlaufsbogen{modeSuffix}_{_patient.Nachname}_{_patient.Vorname}_{System.DateTime.Today:yyyyMMdd}.pdf"
            };

            if (sfd.ShowDialog(this) != true) return;

            try
            {
                // The PDF library's license type is set before a document is generated.
                QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                var doc = new LabReportPdf(_settings, _patient, exportData);
                string filePath = sfd.FileName;

                // If writing fails with an IOException while the file exists, the export is
                // retried once in the same folder with a time suffix. For example, "Bogen.pdf"
                // becomes "Bogen_143005.pdf". A second failure reaches the outer catch.
                try
                {
                    doc.GeneratePdf(filePath);
                }
                catch (System.IO.IOException) when (System.IO.File.Exists(filePath))
                {
                    string dir = System.IO.Path.GetDirectoryName(filePath) ?? System.IO.Path.GetTempPath();
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    filePath = System.IO.Path.Combine(dir, $"{baseName}_{System.DateTime.Now:HHmmss}.pdf");
                    doc.GeneratePdf(filePath);
                }

                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
                }
                catch { /* no default app */ }
            }
            catch (System.Exception ex)
            {
                // Any other failure, including one while building the document, is reported in a
                // dialog and not rethrown.
                AppDialog.Show("Das PDF konnte nicht erstellt werden:\n\n" + ex.Message, "Fehler beim PDF-Export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Persists first, then prints through the dialog's chosen printer. If the dialog reports a
        /// printable area of 100 units or less, fixed page dimensions are used instead.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            await _vm.PersistLabSheetAsync();

            try
            {
                var pd = new PrintDialog();
                if (pd.ShowDialog() != true) return;

                double pageW = pd.PrintableAreaWidth > 100d ? pd.PrintableAreaWidth : 793.7;
                double pageH = pd.PrintableAreaHeight > 100d ? pd.PrintableAreaHeight : 1122.5;

                var fixedDoc = BuildPrintableFixedDocument(pageW, pageH);
                pd.PrintDocument(fixedDoc.DocumentPaginator, $"Labor-Verlaufsbogen {_patient.Vorname} {_patient.Nachname}".Trim());
            }
            catch (Exception ex)
            {
                AppDialog.Show("Der Druckauftrag konnte nicht gestartet werden:\n\n" + ex.Message, "Fehler beim Drucken", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each page carries a fixed 36-unit left and top margin, and the content width is the page
        /// width minus both margins (at least 200). For example, a width of 793.7 gives 721.7.
        /// Every page repeats the header above its own chunk of body content.
        /// </summary>
        private FixedDocument BuildPrintableFixedDocument(double pageW, double pageH)
        {
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = new Size(pageW, pageH);

            double margin = 36d;
            double contentW = Math.Max(200d, pageW - 2d * margin);

            // Built anew for each page because one UIElement can have only one parent. The
            // practice name falls back to a fixed text, and the owner is appended when set. The
            // sub-header shows the mode, the patient, the birth date if known and the current
            // date.
            UIElement CreatePageHeader()
            {
                var headerStack = new StackPanel { Margin = new Thickness(0d, 0d, 0d, 10d) };
                string practice = string.IsNullOrWhiteSpace(_settings.PraxisName) ? "Naturheilpraxis" : _settings.PraxisName;
                string osteo = string.IsNullOrWhiteSpace(_settings.Inhaber) ? practice : $"{practice} · {_settings.Inhaber}";
                
                headerStack.Children.Add(new TextBlock
                {
                    Text = osteo,
                    FontSize = 13d,
                    FontWeight = FontWeights.Bold,
                    Foreground = CreateBrush("#1E293B")
                });

                string subHeader = $"Labor- & Vitalwerte · {(_isChartMode ? "Verlaufskurven" : "Verlaufsbogen")}   |   Patient/in: {_patient.Vorname} {_patient.Nachname}".Trim();
                if (_patient.Geburtstag.HasValue) subHeader += $"   ·   Geb.: {_patient.Geburtstag.Value:dd.MM.yyyy}";
                subHeader += $"   ·   Stand: {DateTime.Now:dd.MM.yyyy}";
                
                headerStack.Children.Add(new TextBlock
                {
                    Text = subHeader,
                    FontSize = 10.5d,
                    Foreground = CreateBrush("#475569"),
                    Margin = new Thickness(0, 2d, 0, 6d)
                });

                headerStack.Children.Add(new Border
                {
                    Height = 1d,
                    Background = CreateBrush("#CBD5E1")
                });

                return headerStack;
            }

            // Stacks the header and the body at the margins on a white page, wraps it in
            // PageContent and appends it to the document.
            void AddFixedPage(UIElement bodyContent)
            {
                var page = new FixedPage { Width = pageW, Height = pageH, Background = Brushes.White };
                var stack = new StackPanel { Width = contentW };
                
                FixedPage.SetLeft(stack, margin);
                FixedPage.SetTop(stack, margin);

                stack.Children.Add(CreatePageHeader());
                stack.Children.Add(bodyContent);
                page.Children.Add(stack);

                var pc = new PageContent();
                pc.Child = page;
                doc.Pages.Add(pc);
            }

            var visibleCols = GetVisibleColumns();
            var filteredRows = GetFilteredRows(visibleCols);
            bool showOptimalCol = ChkShowOptimalCol.IsChecked == true;

            // Uses six cards per page in a two-column grid, each card 540 wide inside a Viewbox
            // that scales it to its cell. Math.Max(1, …) guarantees at least one page, even with
            // no rows. For example, 13 rows give pages of 6, 6 and 1 cards.
            if (_isChartMode)
            {
                // Print charts: 2 columns x 3 rows per physical page
                int chunkSize = 6;
                for (int offset = 0; offset < Math.Max(1, filteredRows.Count); offset += chunkSize)
                {
                    var chunk = filteredRows.Skip(offset).Take(chunkSize).ToList();
                    var uniformGrid = new UniformGrid
                    {
                        Columns = 2
                    };

                    foreach (var row in chunk)
                    {
                        var card = BuildParameterChartCard(row, visibleCols, showOptimalCol, forExportOrPrint: true);
                        card.Margin = new Thickness(4);
                        card.Width = 540d;
                        uniformGrid.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = card });
                    }

                    AddFixedPage(uniformGrid);
                }
            }
            else
            {
                // Print standard numeric tables
                int rowsPerPage = 26;
                for (int offset = 0; offset < Math.Max(1, filteredRows.Count); offset += rowsPerPage)
                {
                    var chunk = filteredRows.Skip(offset).Take(rowsPerPage).ToList();
                    var stack = new StackPanel();

                    foreach (var row in chunk)
                    {
                        var rowGrid = new Grid { Margin = new Thickness(0, 0, 0, 2d) };
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170d) });
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55d) });
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85d) });
                        if (showOptimalCol) rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85d) });
                        
                        foreach (var col in visibleCols)
                        {
                            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
                        }

                        int c = 0;
                        // The counter c is shared, so each Cell call takes the next column. Calls
                        // must follow the column definition order above.
                        void Cell(string txt, bool bold = false, string hex = "#1E293B")
                        {
                            var border = new Border
                            {
                                BorderBrush = CreateBrush("#E2E8F0"),
                                BorderThickness = new Thickness(0, 0, 0, 1d),
                                Padding = new Thickness(4, 3, 4, 3)
                            };
                            border.Child = new TextBlock
                            {
                                Text = txt,
                                FontSize = 9.5d,
                                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                                Foreground = CreateBrush(hex),
                                TextTrimming = TextTrimming.CharacterEllipsis
                            };
                            Grid.SetColumn(border, c++);
                            rowGrid.Children.Add(border);
                        }

                        Cell(row.Name, bold: true);
                        Cell(string.IsNullOrWhiteSpace(row.Unit) ? "—" : row.Unit, hex: "#64748B");
                        Cell(row.NormRangeDisplay, hex: "#475569");
                        if (showOptimalCol) Cell(row.OptRangeDisplay, bold: true, hex: "#15803D");

                        foreach (var col in visibleCols)
                        {
                            string? rawVal = null;
                            if (row.Values != null && !string.IsNullOrEmpty(col.Id)) row.Values.TryGetValue(col.Id, out rawVal);

                            if (string.IsNullOrWhiteSpace(rawVal))
                            {
                                Cell("—", hex: "#94A3B8");
                            }
                            else
                            {
                                // Evaluation matches the screen, with optimal bounds only when
                                // that column is shown. The printed text is the trimmed raw value
                                // plus the indicator, coloured by status.
                                var eval = LabRangeEvaluator.Evaluate(rawVal, row.NormMin, row.NormMax, showOptimalCol ? row.OptMin : null, showOptimalCol ? row.OptMax : null, row.Unit);
                                string cellHex = eval.Status switch
                                {
                                    LabValueStatus.Optimal => "#15803D",
                                    LabValueStatus.Suboptimal => "#B45309",
                                    LabValueStatus.OutOfRange => "#DC2626",
                                    _ => "#1E293B"
                                };
                                Cell((rawVal.Trim() + " " + eval.Indicator).Trim(), bold: true, hex: cellHex);
                            }
                        }

                        stack.Children.Add(rowGrid);
                    }

                    AddFixedPage(stack);
                }
            }

            return doc;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Parses #RRGGBB or #AARRGGBB strings. The brush is frozen so it can be shared and used
        /// cheaply. Any parse failure returns a transparent brush instead of throwing.
        /// </summary>
        private static SolidColorBrush CreateBrush(string hex)
        {
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                return brush;
            }
            catch
            {
                return Brushes.Transparent;
            }
        }
    }
}

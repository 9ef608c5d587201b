/*
 * Code-behind for a lab-results comparison view: it builds a sticky header grid and a body grid in
 * code, with one row per lab parameter and one column per visible measurement date, all from a
 * PatientsViewModel. RebuildComparisonGrid is the single rebuild path. It refreshes the category
 * tabs, the hidden-columns bar and the therapist-notes panel, then clears both grids and recreates
 * every cell. Each cell writes its edits straight back into the row or column model. Value cells
 * re-evaluate their status badges locally instead of rebuilding. The collapsed-category set and
 * the last synced patient id are the only view state kept between rebuilds; everything else is
 * re-read from the view model each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Controls;

public partial class PatientLaborTab : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its LabSheetStructureChanged handler can be
    /// detached when the DataContext changes.
    /// </summary>
    private PatientsViewModel? _viewModel;
    /// <summary>
    /// Id of the patient whose notes panel state was last applied; starts null, so the first
    /// selected patient always triggers a sync.
    /// </summary>
    private string? _lastSyncedPatientId;
    /// <summary>
    /// Category names whose group rows are folded away. The set compares case-insensitively and
    /// survives every rebuild. Entries are removed only by clicking the group header again or when
    /// a newly added row lands in that category.
    /// </summary>
    private readonly HashSet<string> _collapsedCategories = new(StringComparer.OrdinalIgnoreCase);

    public PatientLaborTab()
    {
        InitializeComponent();

        // Both events attach and rebuild. AttachViewModel ignores a repeat of the same instance,
        // so the handler is never subscribed twice.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // At Loaded the template parts exist, so this first rebuild can fill the grids even if
        // DataContext was set earlier.
        AttachViewModel(DataContext as PatientsViewModel);
        RebuildComparisonGrid();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        AttachViewModel(e.NewValue as PatientsViewModel);
        RebuildComparisonGrid();
    }

    private void AttachViewModel(PatientsViewModel? vm)
    {
        // The same instance is ignored so a Loaded after DataContextChanged does not subscribe a
        // second handler.
        if (ReferenceEquals(_viewModel, vm))
        {
            return;
        }

        if (_viewModel != null)
        {
            // Detaching from the old view model stops it from driving rebuilds of this control
            // after the switch.
            _viewModel.LabSheetStructureChanged -= OnLabSheetStructureChanged;
        }

        _viewModel = vm;

        if (_viewModel != null)
        {
            _viewModel.LabSheetStructureChanged += OnLabSheetStructureChanged;
        }
    }

    private void OnLabSheetStructureChanged()
    {
        // Invoke runs the rebuild synchronously on the UI thread, so the event may be raised from
        // any thread; on the UI thread it simply runs inline.
        Dispatcher.Invoke(RebuildComparisonGrid);
    }

    private void OnGreenLegendBadgeClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel == null) return;
        // Only flips the flag; this handler does not call RebuildComparisonGrid itself.
        _viewModel.LabHideOptimalValues = !_viewModel.LabHideOptimalValues;
    }

    private void OnConfirmAddDate_Click(object sender, RoutedEventArgs e)
    {
        // The command runs with a null parameter, and the toggle is unchecked afterwards whether
        // or not a view model is attached.
        _viewModel?.AddLabMeasurementDateCommand.Execute(null);
        if (ToggleAddDateButton != null)
        {
            ToggleAddDateButton.IsChecked = false;
        }
    }

    private void NewDateLabelBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter is not processed further by the text box or its parents,
            // then the confirm path is reused with the key event as its RoutedEventArgs.
            e.Handled = true;
            OnConfirmAddDate_Click(sender, e);
        }
    }

    // Früh-Check: wir lassen das Klick-Ereignis komplett passieren, damit die Standard-Checkbox-Logik sicher den Status ändert!
    private void OnPdfNotesCheckBoxPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // This only sets the flag as this handler sees it; no other state is touched.
        e.Handled = false;
    }

    private void OnToggleTherapistNotesHeaderClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the element actually clicked to the header (sender);
        // hitting a CheckBox on the way means the click belongs to that checkbox, not to the fold
        // toggle.
        if (e.OriginalSource is DependencyObject originalSource)
        {
            DependencyObject? current = originalSource;
            while (current != null && current != sender)
            {
                if (current is CheckBox)
                {
                    // Klick auf die Checkbox ignorieren (Einklappen nicht erzwingen)
                    return;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }

        if (TherapistNotesBodyPanel == null) return;
        // The new state is the inverse of the current visibility. The same value is passed as the
        // focus flag, so expanding by click focuses the text box and collapsing does not.
        bool expand = TherapistNotesBodyPanel.Visibility != Visibility.Visible;
        SetTherapistNotesExpanded(expand, expand);
    }

    private void SetTherapistNotesExpanded(bool expanded, bool focusTextBox = false)
    {
        if (TherapistNotesBodyPanel == null) return;
        // Visibility, chevron glyph and hint text are set together so the three stay consistent;
        // each optional part is skipped if absent.
        TherapistNotesBodyPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (TherapistNotesChevron != null)
        {
            TherapistNotesChevron.Text = expanded ? "▼" : "▶";
        }
        if (TherapistNotesHintText != null)
        {
            TherapistNotesHintText.Text = expanded ? "(Klicken zum Einklappen)" : "(Klicken zum Aufklappen & Schreiben)";
        }
        if (expanded && focusTextBox && TherapistNotesTextBox != null)
        {
            // Focus is deferred because the panel has only just become Visible. Work queued at
            // Input priority runs after the dispatcher's higher-priority layout and render work,
            // so the box can accept focus by then.
            Dispatcher.BeginInvoke(() =>
            {
                TherapistNotesTextBox.Focus();
                Keyboard.Focus(TherapistNotesTextBox);
                // The caret is placed at the end so typing continues existing notes; null text
                // gives index 0.
                TherapistNotesTextBox.CaretIndex = TherapistNotesTextBox.Text?.Length ?? 0;
            }, DispatcherPriority.Input);
        }
    }

    private void SyncTherapistNotesForPatient()
    {
        string? currentPatientId = _viewModel?.SelectedPatient?.Id;
        // The panel state is only reset when the selected patient changes, so a user's manual fold
        // survives rebuilds for the same patient. For example, switching to a patient whose notes
        // are whitespace only collapses it.
        if (_lastSyncedPatientId != currentPatientId)
        {
            _lastSyncedPatientId = currentPatientId;
            bool hasNotes = !string.IsNullOrWhiteSpace(_viewModel?.LabTherapistNotes);
            SetTherapistNotesExpanded(hasNotes);
        }
    }

    private async void OnLabTabDrop(object sender, DragEventArgs e)
    {
        // Drops are ignored entirely while no view model is attached or the labor section is
        // locked.
        if (_viewModel == null || !_viewModel.IsLaborUnlocked) return;

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Only a non-empty string array of file paths is forwarded; async void is the usual
            // form for an awaited event handler.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                await _viewModel.ScanAndPreviewLabFilesAsync(files);
            }
        }
    }

    private static string NormalizeCategory(string raw)
    {
        // Null, empty or whitespace categories all fall into "Allgemein"; any other value is
        // trimmed, so " Leber " and "Leber" group together.
        return string.IsNullOrWhiteSpace(raw) ? "Allgemein" : raw.Trim();
    }

    private static string GetCategoryDisplayLabel(string category)
    {
        string cat = NormalizeCategory(category);
        // Rules are checked top to bottom on the lower-cased text and the first substring hit
        // wins. "Hormone & Vitamine" therefore gets the test-tube icon, because "hormon" is tested
        // before "vitamin". Anything unmatched gets the folder icon.
        string lower = cat.ToLowerInvariant();

        if (lower.Contains("blutbild") || lower.Contains("entzündung"))
            return $"♥ {cat}";
        if (lower.Contains("schilddrüse"))
            return $"🦋 {cat}";
        if (lower.Contains("hormon") || lower.Contains("nebenniere"))
            return $"🧪 {cat}";
        if (lower.Contains("mikronährstoff") || lower.Contains("vitamin") || lower.Contains("mineral"))
            return $"💊 {cat}";
        if (lower.Contains("stoffwechsel") || lower.Contains("organ") || lower.Contains("leber") || lower.Contains("niere"))
            return $"⚙️ {cat}";
        if (lower.Contains("darm") || lower.Contains("stuhl") || lower.Contains("mikrobiom"))
            return $"🔬 {cat}";
        
        return $"📁 {cat}";
    }

    private void RebuildCategoryTabs()
    {
        // Tabs are fully recreated on every rebuild; the panel is hidden when there is no view
        // model or no rows.
        if (LabCategoryTabsPanel == null) return;
        LabCategoryTabsPanel.Children.Clear();

        if (_viewModel == null || _viewModel.LabRows.Count == 0)
        {
            LabCategoryTabsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        LabCategoryTabsPanel.Visibility = Visibility.Visible;

        var rows = _viewModel.LabRows;
        var columns = _viewModel.LabColumns;
        // "__ALL__" and "__ABNORMAL__" are reserved tab keys; any other key is a category name. A
        // blank selection means All.
        string activeTab = string.IsNullOrWhiteSpace(_viewModel.SelectedLabCategoryTab) ? "__ALL__" : _viewModel.SelectedLabCategoryTab;

        if (!string.Equals(activeTab, "__ALL__", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(activeTab, "__ABNORMAL__", StringComparison.OrdinalIgnoreCase))
        {
            // If the selected category no longer has any rows, for example after its last row was
            // recategorised or deleted, the selection falls back to All in the view model too.
            bool found = rows.Any(r => string.Equals(NormalizeCategory(r.Category), activeTab, StringComparison.OrdinalIgnoreCase));
            if (!found)
            {
                activeTab = "__ALL__";
                _viewModel.SelectedLabCategoryTab = "__ALL__";
            }
        }

        // 1. "Auf einen Blick" (Alle Parameter)
        AddCategoryTabButton("__ALL__", $"Alle ({rows.Count})", string.Equals(activeTab, "__ALL__", StringComparison.OrdinalIgnoreCase));

        // 2. "Auffällige Parameter" – nur zeigen, falls es auffällige Werte in der Tabelle gibt!
        int abnormalCount = rows.Count(r =>
            !LabRangeEvaluator.IsRowEntirelyOptimal(r, columns) &&
            r.Values.Values.Any(v => !string.IsNullOrWhiteSpace(v)));

        // The tab stays visible at count 0 while it is the active tab, so the current selection
        // does not lose its button.
        if (abnormalCount > 0 || string.Equals(activeTab, "__ABNORMAL__", StringComparison.OrdinalIgnoreCase))
        {
            AddCategoryTabButton("__ABNORMAL__", $"Auffällig ({abnormalCount})", 
                string.Equals(activeTab, "__ABNORMAL__", StringComparison.OrdinalIgnoreCase), isWarningTab: true);
        }

        // 3. Standard-Kategorien
        var categories = new List<string>();
        // Standard categories come first in their defined order, but only those that have rows.
        // Other categories follow in the order they first appear among the rows, deduplicated
        // case-insensitively, so the first spelling seen wins.
        foreach (var stdCat in PatientsViewModel.StandardLabCategories)
        {
            if (rows.Any(r => string.Equals(NormalizeCategory(r.Category), stdCat, StringComparison.OrdinalIgnoreCase)))
            {
                categories.Add(stdCat);
            }
        }

        foreach (var r in rows)
        {
            string cat = NormalizeCategory(r.Category);
            if (!categories.Any(c => string.Equals(c, cat, StringComparison.OrdinalIgnoreCase)))
            {
                categories.Add(cat);
            }
        }

        foreach (var cat in categories)
        {
            // Counts are taken over all rows, not the filtered view, so tab captions do not change
            // when the optimal-values filter is toggled.
            int count = rows.Count(r => string.Equals(NormalizeCategory(r.Category), cat, StringComparison.OrdinalIgnoreCase));
            bool isSelected = string.Equals(activeTab, cat, StringComparison.OrdinalIgnoreCase);
            string label = $"{NormalizeCategory(cat)} ({count})";

            AddCategoryTabButton(cat, label, isSelected);
        }
    }

    private void AddCategoryTabButton(string tabKey, string caption, bool isSelected, bool isWarningTab = false)
    {
        // Premium Trennstrich / Separator zwischen den Reitern (nur ab dem 2. Reiter)
        if (LabCategoryTabsPanel.Children.Count > 0)
        {
            var divider = new Border
            {
                Width = 1,
                Height = 13,
                Margin = new Thickness(1, 0, 1, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.55
            };
            divider.SetResourceReference(Border.BackgroundProperty, "ControlStrokeColorDefaultBrush");
            LabCategoryTabsPanel.Children.Add(divider);
        }

        // Dezenter Hintergrund, hohe Lesbarkeit im Light und Dark Mode, satte grüne Aktiv-Akzente
        var tabBorder = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3), // Schmaler und eleganter
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };

        var tb = new TextBlock
        {
            Text = caption,
            FontSize = 11, // Etwas kleiner und kompakter
            FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };

        if (isSelected)
        {
            tabBorder.SetResourceReference(Border.BackgroundProperty, "NdGreenGradient");
            // The selected tab gets no hover handlers, so only unselected tabs react to the mouse.
            tb.Foreground = Brushes.White;
        }
        else
        {
            tabBorder.Background = Brushes.Transparent;
            if (isWarningTab)
            {
                // The warning tab keeps its orange foreground on hover and leave; only the
                // background changes.
                tb.Foreground = CreateBrush("#D97706"); // Warn-Orange für Auffällig-Reiter
                tb.FontWeight = FontWeights.Medium;
            }
            else
            {
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            }

            tabBorder.MouseEnter += (_, _) =>
            {
                tabBorder.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
                if (!isWarningTab)
                {
                    tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                }
            };
            tabBorder.MouseLeave += (_, _) =>
            {
                tabBorder.Background = Brushes.Transparent;
                if (!isWarningTab)
                {
                    tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                }
            };
        }

        tabBorder.Child = tb;
        tabBorder.MouseLeftButtonUp += (_, _) =>
        {
            if (_viewModel != null)
            {
                // Clicking only updates the selected tab key; this handler does not rebuild the
                // grid.
                _viewModel.SelectedLabCategoryTab = tabKey;
            }
        };

        LabCategoryTabsPanel.Children.Add(tabBorder);
    }

    private void LabComparisonBodyScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (LabComparisonHeaderScrollViewer == null || LabComparisonBodyScrollViewer == null) return;

        // Passe Rand/Margin des Header-Grids exakt an, um Scrollbar-Kompensation zu leisten
        if (LabComparisonHeaderGrid != null)
        {
            // The header sits in its own scroll viewer. When the body shows a vertical scrollbar,
            // the header gets a right margin of the scrollbar width so its columns line up with
            // the body columns.
            double rightMargin = LabComparisonBodyScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible 
                ? SystemParameters.VerticalScrollBarWidth 
                : 0;
            // The margin is only reassigned when it differs by more than half a pixel, which
            // avoids setting a new Thickness and re-triggering layout on every scroll event.
            if (Math.Abs(LabComparisonHeaderGrid.Margin.Right - rightMargin) > 0.5)
            {
                LabComparisonHeaderGrid.Margin = new Thickness(0, 0, rightMargin, 0);
            }
        }

        // Horizontal position is copied from body to header when the offset, extent or viewport
        // width actually changed, which also covers the grid being rebuilt wider or narrower.
        if (Math.Abs(e.HorizontalChange) > 0.01 || Math.Abs(e.ExtentWidthChange) > 0.01 || Math.Abs(e.ViewportWidthChange) > 0.01)
        {
            LabComparisonHeaderScrollViewer.ScrollToHorizontalOffset(LabComparisonBodyScrollViewer.HorizontalOffset);
        }
    }

    private void BtnRestoreAllLabColumns_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.RestoreAllLabColumns();
    }

    private void RebuildHiddenColumnsBar()
    {
        if (LabHiddenColumnsBar == null || LabHiddenColumnsPanel == null) return;
        LabHiddenColumnsPanel.Children.Clear();

        // Both hidden and collapsed columns get a chip, ordered by date. A null view model yields
        // null and hides the bar.
        var hiddenColumns = _viewModel?.LabColumns
            .Where(c => c.IsHidden || c.IsCollapsed)
            .OrderBy(c => c.Date)
            .ToList();

        if (hiddenColumns == null || hiddenColumns.Count == 0)
        {
            LabHiddenColumnsBar.Visibility = Visibility.Collapsed;
            return;
        }

        LabHiddenColumnsBar.Visibility = Visibility.Visible;

        foreach (var col in hiddenColumns)
        {
            // A column that is both hidden and collapsed is labelled as hidden, since IsHidden is
            // checked first.
            string statusText = col.IsHidden ? "👁‍🗨 Ausgeblendet:" : "▶ Gefaltet:";

            var chip = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 1, 6, 1),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Klicken, um den Messtermin {col.HeaderTitle} wieder vollständig einzublenden"
            };

            chip.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

            var chipText = new TextBlock
            {
                Text = $"{statusText} {col.HeaderTitle}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            chipText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

            chip.Child = chipText;

            // Each chip's handler restores the column it was built for.
            var capturedCol = col;
            chip.MouseLeftButtonUp += (_, _) =>
            {
                _viewModel?.RestoreLabColumn(capturedCol);
            };

            LabHiddenColumnsPanel.Children.Add(chip);
        }
    }

    private void RebuildComparisonGrid()
    {
        // Without both grids there is nothing to build; the tabs, bar and notes panel are then not
        // refreshed either.
        if (LabComparisonGrid == null || LabComparisonHeaderGrid == null) return;

        RebuildCategoryTabs();
        RebuildHiddenColumnsBar();
        // These side areas are refreshed first, so they reflect the view model even when the body
        // below ends early with no rows.
        SyncTherapistNotesForPatient();

        LabComparisonHeaderGrid.Children.Clear();
        LabComparisonHeaderGrid.RowDefinitions.Clear();
        LabComparisonHeaderGrid.ColumnDefinitions.Clear();

        LabComparisonGrid.Children.Clear();
        LabComparisonGrid.RowDefinitions.Clear();
        LabComparisonGrid.ColumnDefinitions.Clear();

        // Hidden columns are dropped from the grid entirely; collapsed ones stay as narrow
        // columns.
        var columns = _viewModel?.LabColumns
            .Where(c => !c.IsHidden)
            .ToList();

        int dateColumnCount = columns?.Count ?? 0;
        // Header and body get identical column definitions; that is what keeps the separately
        // scrolled header aligned with the body.
        BuildGridColumnDefinitions(LabComparisonHeaderGrid);
        BuildGridColumnDefinitions(LabComparisonGrid);

        // Four fixed columns, one per visible date, and one action column. With 3 visible dates
        // that is 8 columns: 0 to 3 fixed, 4 to 6 dates, 7 actions.
        int totalCols = 4 + dateColumnCount + 1;

        // 1. ERSTELLUNG DER STICKY HEADER-ZEILE
        LabComparisonHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddStaticHeaderCell(0, "Parameter", HorizontalAlignment.Left);
        AddStaticHeaderCell(1, "Einheit", HorizontalAlignment.Center);
        AddStaticHeaderCell(2, "Labor-Norm (von – bis)", HorizontalAlignment.Center);
        AddStaticHeaderCell(3, "Optimal (von – bis)", HorizontalAlignment.Center, true);

        if (columns != null)
        {
            for (int cIdx = 0; cIdx < columns.Count; cIdx++)
            {
                var colModel = columns[cIdx];
                AddDateHeaderCell(4 + cIdx, colModel);
            }
        }

        AddStaticHeaderCell(totalCols - 1, "Aktion", HorizontalAlignment.Center);

        // The header is always built so column titles remain visible. With no rows at all the body
        // is left empty without the filter message.
        if (_viewModel == null || _viewModel.LabRows.Count == 0 || columns == null) return;

        // FILTERUNG NACH AKTIVEM REITER!
        IEnumerable<LabParameterRow> filteredRows = _viewModel.LabRows;
        string activeTab = string.IsNullOrWhiteSpace(_viewModel.SelectedLabCategoryTab) ? "__ALL__" : _viewModel.SelectedLabCategoryTab;

        if (string.Equals(activeTab, "__ABNORMAL__", StringComparison.OrdinalIgnoreCase))
        {
            // Same abnormal predicate as the tab count, but evaluated only against the visible
            // columns.
            filteredRows = filteredRows.Where(r => !LabRangeEvaluator.IsRowEntirelyOptimal(r, columns) &&
                                    r.Values.Values.Any(v => !string.IsNullOrWhiteSpace(v)));
        }
        else if (!string.Equals(activeTab, "__ALL__", StringComparison.OrdinalIgnoreCase))
        {
            filteredRows = filteredRows.Where(r => string.Equals(NormalizeCategory(r.Category), activeTab, StringComparison.OrdinalIgnoreCase));
        }

        // Filter: Werte im grünen Zielbereich verbergen!
        if (_viewModel.LabHideOptimalValues)
        {
            // Applied on top of the tab filter, so the abnormal tab plus this flag still yields
            // only non-optimal rows.
            filteredRows = filteredRows.Where(r => !LabRangeEvaluator.IsRowEntirelyOptimal(r, columns));
        }

        var rows = filteredRows.ToList();

        // When filtering leaves nothing, one full-width row with an explanatory message spans
        // every column instead.
        if (rows.Count == 0)
        {
            LabComparisonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var emptyCell = new Border
            {
                Padding = new Thickness(16, 18, 16, 18),
                BorderBrush = (System.Windows.Media.Brush)FindResource("ControlStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            var emptyText = new TextBlock
            {
                Text = "Keine Laborwerte für den gewählten Filter/Reiter vorhanden (oder alle Werte liegen im ausgeblendeten Optimalbereich).",
                FontSize = 12.5,
                FontStyle = FontStyles.Italic,
                Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            emptyCell.Child = emptyText;
            Grid.SetRow(emptyCell, 0);
            Grid.SetColumn(emptyCell, 0);
            Grid.SetColumnSpan(emptyCell, totalCols);
            LabComparisonGrid.Children.Add(emptyCell);
            return;
        }

        // AUTOMATISCHE HYBRID-GRUPPIERUNG
        var categories = new List<string>();
        // Grouping order matches the tab order: standard categories with rows first, then the
        // remaining ones by first appearance among the filtered rows.
        foreach (var stdCat in PatientsViewModel.StandardLabCategories)
        {
            if (rows.Any(r => string.Equals(NormalizeCategory(r.Category), stdCat, StringComparison.OrdinalIgnoreCase)))
            {
                categories.Add(stdCat);
            }
        }
        foreach (var r in rows)
        {
            string cat = NormalizeCategory(r.Category);
            if (!categories.Any(c => string.Equals(c, cat, StringComparison.OrdinalIgnoreCase)))
            {
                categories.Add(cat);
            }
        }

        string? targetFocusRowId = _viewModel?.LastAddedLabRowId;
        if (!string.IsNullOrEmpty(targetFocusRowId))
        {
            // The id is cleared on the view model so the focus jump happens once, not on every
            // later rebuild.
            _viewModel!.LastAddedLabRowId = null;
            var newRow = _viewModel.LabRows.FirstOrDefault(r => r.Id == targetFocusRowId);
            if (newRow != null)
            {
                // The new row's category is unfolded so its name box exists and can receive focus.
                _collapsedCategories.Remove(NormalizeCategory(newRow.Category));
            }
        }

        TextBox? focusTargetTextBox = null;

        int rowIndex = 0;
        // rowIndex counts every grid row, group headers included, while bodyRowCounter counts only
        // data rows. Shading alternates per data row across groups: the first data row is 1 and
        // transparent, the second is shaded.
        int bodyRowCounter = 0;
        foreach (var cat in categories)
        {
            var catRows = rows.Where(r => string.Equals(NormalizeCategory(r.Category), cat, StringComparison.OrdinalIgnoreCase)).ToList();
            if (catRows.Count == 0) continue;

            // Lookup uses the group key as listed (the standard spelling or the normalized name),
            // the same string the header toggle adds or removes.
            bool isCollapsed = _collapsedCategories.Contains(cat);

            // A) SCHICK GESTALTETER KATEGORIE-HEADER
            LabComparisonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddCategoryGroupHeaderRow(rowIndex, totalCols, cat, catRows.Count, isCollapsed);
            rowIndex++;

            // B) KOMPAKTE WERT-ZEILEN DER KATEGORIE
            if (!isCollapsed)
            {
                foreach (var rowModel in catRows)
                {
                    int dataRowIndex = rowIndex++;
                    bodyRowCounter++;

                    LabComparisonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    // Refresh actions for this row's date cells are collected here. Unit and range
                    // edits re-run every date cell's evaluation without a rebuild. The lambdas
                    // read the list when they run, so cells added further down are included.
                    var rowEvalRefreshers = new List<Action>();

                    var nameBox = CreateInlineTextBox(rowModel.Name, $"Parameter ({NormalizeCategory(rowModel.Category)})", TextAlignment.Left, true);
                    if (!string.IsNullOrEmpty(targetFocusRowId) && rowModel.Id == targetFocusRowId)
                    {
                        focusTargetTextBox = nameBox;
                    }
                    nameBox.TextChanged += (_, _) =>
                    {
                        // Edits write straight into the row model on each keystroke; the name box
                        // does not trigger re-evaluation.
                        rowModel.Name = nameBox.Text;
                    };
                    AddBodyCell(dataRowIndex, 0, nameBox, bodyRowCounter % 2 == 0);

                    var unitBox = CreateInlineTextBox(rowModel.Unit, "Einh.", TextAlignment.Center, false);
                    unitBox.TextChanged += (_, _) =>
                    {
                        rowModel.Unit = unitBox.Text;
                        foreach (var refresh in rowEvalRefreshers) refresh();
                    };
                    AddBodyCell(dataRowIndex, 1, unitBox, bodyRowCounter % 2 == 0);

                    // The row's norm range is edited as two free-text boxes. Each change is
                    // written back and every date cell in the row is re-evaluated.
                    var normCell = CreateMinMaxEditor(rowModel.NormMin, rowModel.NormMax, (newMin) =>
                    {
                        rowModel.NormMin = newMin;
                        foreach (var refresh in rowEvalRefreshers) refresh();
                    },
                    (newMax) =>
                    {
                        rowModel.NormMax = newMax;
                        foreach (var refresh in rowEvalRefreshers) refresh();
                    });

                    AddBodyCell(dataRowIndex, 2, normCell, bodyRowCounter % 2 == 0);

                    var optCell = CreateMinMaxEditor(rowModel.OptMin, rowModel.OptMax, (newMin) =>
                    {
                        rowModel.OptMin = newMin;
                        foreach (var refresh in rowEvalRefreshers) refresh();
                    },
                    (newMax) =>
                    {
                        rowModel.OptMax = newMax;
                        foreach (var refresh in rowEvalRefreshers) refresh();
                    },
                    isOptimal: true);

                    AddBodyCell(dataRowIndex, 3, optCell, bodyRowCounter % 2 == 0);

                    // Date cells are placed from column 4 on, in the same order as the header
                    // cells.
                    for (int c = 0; c < columns.Count; c++)
                    {
                        var colModel = columns[c];
                        var (valCell, refreshAction) = CreateMeasurementValueCell(rowModel, colModel);
                        rowEvalRefreshers.Add(refreshAction);
                        AddBodyCell(dataRowIndex, 4 + c, valCell, bodyRowCounter % 2 == 0);
                    }

                    var actionsCell = CreateRowActionsCell(rowModel);
                    AddBodyCell(dataRowIndex, totalCols - 1, actionsCell, bodyRowCounter % 2 == 0);
                }
            }
        }

        // Deferred to Loaded priority so the freshly created elements are laid out. The header is
        // re-synced to the body's horizontal offset, and a newly added row's name box is scrolled
        // into view, focused and fully selected.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (LabComparisonHeaderScrollViewer != null && LabComparisonBodyScrollViewer != null)
            {
                LabComparisonHeaderScrollViewer.ScrollToHorizontalOffset(LabComparisonBodyScrollViewer.HorizontalOffset);
            }

            if (focusTargetTextBox != null)
            {
                focusTargetTextBox.BringIntoView();
                focusTargetTextBox.Focus();
                Keyboard.Focus(focusTargetTextBox);
                focusTargetTextBox.SelectAll();
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);

        // A local function so both grids share the exact widths. It reads the enclosing columns
        // list, which is assigned before the first call.
        void BuildGridColumnDefinitions(Grid targetGrid)
        {
            // Fixed widths 230, 76, 136 and 136 add up to 578. With two expanded dates and one
            // collapsed date the total is 578 + 148 + 148 + 58 + 108 = 1040.
            targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(136) });
            targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(136) });

            if (columns != null)
            {
                foreach (var col in columns)
                {
                    double width = col.IsCollapsed ? 58 : 148;
                    targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
                }
            }

            targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
        }
    }

    private void AddCategoryGroupHeaderRow(int rowIndex, int totalCols, string category, int count, bool isCollapsed)
    {
        // One group header row spans all columns; it has top and bottom borders only.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(10, 4, 10, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = isCollapsed ? "Klicken zum Aufklappen dieser Kategorie" : "Klicken zum Einklappen dieser Kategorie"
        };

        border.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");

        var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var chevron = new TextBlock
        {
            Text = isCollapsed ? "▶" : "▼",
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var txt = new TextBlock
        {
            Text = GetCategoryDisplayLabel(category),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        txt.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var countBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(10, 0, 0, 0),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        countBadge.SetResourceReference(Border.BackgroundProperty, "NdGreenGradient");
        countBadge.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

        var countText = new TextBlock
        {
            Text = count == 1 ? "1 Parameter" : $"{count} Parameter",
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        };
        countBadge.Child = countText;

        sp.Children.Add(chevron);
        sp.Children.Add(txt);
        sp.Children.Add(countBadge);

        border.Child = sp;
        // Clicking toggles this category in the collapsed set and rebuilds the whole grid
        // synchronously.
        border.MouseLeftButtonUp += (_, _) =>
        {
            if (_collapsedCategories.Contains(category))
            {
                _collapsedCategories.Remove(category);
            }
            else
            {
                _collapsedCategories.Add(category);
            }
            RebuildComparisonGrid();
        };

        Grid.SetRow(border, rowIndex);
        Grid.SetColumn(border, 0);
        Grid.SetColumnSpan(border, totalCols);
        LabComparisonGrid.Children.Add(border);
    }

    private void AddStaticHeaderCell(int colIndex, string title, HorizontalAlignment align, bool isOptimalCol = false)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(6, 5, 6, 5)
        };
        // The Optimal column header uses the pressed gradient so it stands apart from the other
        // green headers.
        border.SetResourceReference(Border.BackgroundProperty, isOptimalCol ? "NdGreenGradientPressed" : "NdGreenGradient");
        border.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

        var tb = new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        border.Child = tb;
        Grid.SetRow(border, 0);
        Grid.SetColumn(border, colIndex);
        LabComparisonHeaderGrid.Children.Add(border);
    }

    private void AddDateHeaderCell(int colIndex, LabMeasurementColumn colModel)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = colModel.IsCollapsed ? new Thickness(2, 3, 2, 3) : new Thickness(5, 3, 5, 3)
        };
        border.SetResourceReference(Border.BackgroundProperty, "NdGreenGradient");
        border.SetResourceReference(Border.BorderBrushProperty, "NdAccentBrush");

        // A collapsed date shows only an arrow and the short date. Clicking the header sets
        // IsCollapsed back to false on the model; no rebuild is called from here.
        if (colModel.IsCollapsed)
        {
            border.Cursor = System.Windows.Input.Cursors.Hand;
            border.ToolTip = $"Zusammengefalteter Messtermin {colModel.HeaderTitle} – Klicken zum Aufklappen";
            border.MouseLeftButtonUp += (_, _) =>
            {
                colModel.IsCollapsed = false;
            };

            var compactPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var expandIcon = new TextBlock
            {
                Text = "▶",
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };

            var titleText = new TextBlock
            {
                Text = colModel.ShortDisplayDate,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            compactPanel.Children.Add(expandIcon);
            compactPanel.Children.Add(titleText);
            border.Child = compactPanel;

            Grid.SetRow(border, 0);
            Grid.SetColumn(border, colIndex);
            LabComparisonHeaderGrid.Children.Add(border);
            return;
        }

        var sp = new StackPanel();

        var topRow = new Grid();
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Falten/Aktiv-Umschalter
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Datum
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Ausblenden
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Löschen

        // The top row holds fold, date, hide and delete, with the date in the star column so it
        // takes the remaining width.
        var collapseBtn = new System.Windows.Controls.Button
        {
            Content = "◀",
            FontSize = 9.5,
            Foreground = Brushes.White,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0, 3, 0),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"Messtermin {colModel.DisplayDate} kompakt zusammenfalten"
        };
        collapseBtn.Click += (_, _) =>
        {
            // Folding, hiding and deleting each only change the column model or run the view model
            // command; none of them rebuilds the grid here.
            colModel.IsCollapsed = true;
        };
        Grid.SetColumn(collapseBtn, 0);
        topRow.Children.Add(collapseBtn);

        var dateText = new TextBlock
        {
            Text = colModel.DisplayDate,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dateText, 1);
        topRow.Children.Add(dateText);

        var hideBtn = new System.Windows.Controls.Button
        {
            Content = "👁",
            FontSize = 10,
            Foreground = CreateBrush("#E2F8F0"), // Hellgrün/Weiß
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(3, 0, 2, 0),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"Messtermin {colModel.DisplayDate} ausblenden (ohne zu löschen)"
        };
        hideBtn.Click += (_, _) =>
        {
            colModel.IsHidden = true;
        };
        Grid.SetColumn(hideBtn, 2);
        topRow.Children.Add(hideBtn);

        var removeBtn = new System.Windows.Controls.Button
        {
            Content = "✕",
            FontSize = 10,
            Foreground = CreateBrush("#FCA5A5"), // Warn-Rot
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(3, 0, 2, 0),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"Messdatum {colModel.DisplayDate} dauerhaft löschen"
        };
        removeBtn.Click += (_, _) => _viewModel?.RemoveLabMeasurementDateCommand.Execute(colModel);
        Grid.SetColumn(removeBtn, 3);
        topRow.Children.Add(removeBtn);

        sp.Children.Add(topRow);

        var greenPressedBrush = CreateBrush("#2E000000"); // Subtiler dunkler Effekt
        var greenHoverBrush = CreateBrush("#42000000");   // Dunkler beim Fokus
        var greenBorderBrush = CreateBrush("#45FFFFFF");  // Dezenter weißer Rand

        var labelBox = new TextBox
        {
            Text = colModel.Label,
            FontSize = 10.5,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = greenPressedBrush,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderBrush = greenBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 3, 0, 0),
            ToolTip = "Notiz/Bezeichnung zum Messdatum (z.B. Erstbefund, 1. Kontrolle)"
        };

        // Resource lookup starts at the element, so these entries take precedence over same-named
        // app-level brushes for this box only. They give translucent state colours over the green
        // header.
        labelBox.Resources["TextControlBackground"] = greenPressedBrush;
        labelBox.Resources["TextControlBackgroundPointerOver"] = greenHoverBrush;
        labelBox.Resources["TextControlBackgroundFocused"] = greenHoverBrush;
        labelBox.Resources["TextControlForeground"] = Brushes.White;
        labelBox.Resources["TextControlForegroundPointerOver"] = Brushes.White;
        labelBox.Resources["TextControlForegroundFocused"] = Brushes.White;
        labelBox.Resources["TextControlBorderBrush"] = greenBorderBrush;
        labelBox.Resources["TextControlBorderBrushPointerOver"] = CreateBrush("#75FFFFFF");
        labelBox.Resources["TextControlBorderBrushFocused"] = CreateBrush("#99FFFFFF");

        labelBox.TextChanged += (_, _) =>
        {
            // The column label is written back on every keystroke.
            colModel.Label = labelBox.Text;
        };
        sp.Children.Add(labelBox);

        border.Child = sp;
        Grid.SetRow(border, 0);
        Grid.SetColumn(border, colIndex);
        LabComparisonHeaderGrid.Children.Add(border);
    }

    private void AddBodyCell(int rowIndex, int colIndex, UIElement child, bool isEvenBodyRow = false)
    {
        // Only right and bottom borders are drawn, so neighbouring cells form single grid lines.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(4, 2, 4, 2)
        };
        // Subtile Gitternetz-Linien
        border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        if (isEvenBodyRow)
        {
            // Even-numbered data rows get the secondary fill for zebra striping.
            border.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        }
        else
        {
            border.Background = Brushes.Transparent;
        }
        border.Child = child;
        Grid.SetRow(border, rowIndex);
        Grid.SetColumn(border, colIndex);
        LabComparisonGrid.Children.Add(border);
    }

    private TextBox CreateInlineTextBox(string initialText, string tooltip, TextAlignment align, bool isBold = false)
    {
        var textBox = new TextBox
        {
            Text = initialText ?? string.Empty,
            FontSize = 12.5,
            FontWeight = isBold ? FontWeights.SemiBold : FontWeights.Normal,
            TextAlignment = align,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 2, 4, 2),
            BorderThickness = new Thickness(1),
            ToolTip = tooltip
        };
        textBox.SetResourceReference(TextBox.BackgroundProperty, "ControlFillColorDefaultBrush");
        textBox.SetResourceReference(TextBox.ForegroundProperty, "TextFillColorPrimaryBrush");
        textBox.SetResourceReference(TextBox.BorderBrushProperty, "ControlStrokeColorDefaultBrush");

        return textBox;
    }

    private UIElement CreateMinMaxEditor(string minVal, string maxVal, Action<string> onMinChanged, Action<string> onMaxChanged, bool isOptimal = false)
    {
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Star, auto, star columns split the width equally between the min and max boxes around
        // the dash.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var minBox = CreateInlineTextBox(minVal, isOptimal ? "Optimal Minimum" : "Labor-Norm Minimum", TextAlignment.Center);
        var maxBox = CreateInlineTextBox(maxVal, isOptimal ? "Optimal Maximum" : "Labor-Norm Maximum", TextAlignment.Center);

        if (isOptimal)
        {
            minBox.BorderBrush = CreateBrush("#86EFAC");
            maxBox.BorderBrush = CreateBrush("#86EFAC");
        }

        // Raw text is passed on every keystroke; nothing is parsed or validated here.
        minBox.TextChanged += (_, _) => onMinChanged(minBox.Text);
        maxBox.TextChanged += (_, _) => onMaxChanged(maxBox.Text);

        var dash = new TextBlock
        {
            Text = "–",
            Margin = new Thickness(3, 0, 3, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        dash.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        Grid.SetColumn(minBox, 0);
        Grid.SetColumn(dash, 1);
        Grid.SetColumn(maxBox, 2);

        grid.Children.Add(minBox);
        grid.Children.Add(dash);
        grid.Children.Add(maxBox);

        return grid;
    }

    private (UIElement valCell, Action refreshEvaluation) CreateMeasurementValueCell(LabParameterRow rowModel, LabMeasurementColumn colModel)
    {
        // The value is looked up by column id. A missing key leaves currentVal null and the box
        // starts empty.
        rowModel.Values.TryGetValue(colModel.Id, out string? currentVal);

        // In eingeklapptem Zustand: Kompakter Mittelpunkt-Marker (Badge/Punkt)
        if (colModel.IsCollapsed)
        {
            var compactBorder = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2, 4, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 28,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var compactText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            compactBorder.Child = compactText;

            compactBorder.MouseLeftButtonUp += (_, _) =>
            {
                colModel.IsCollapsed = false;
            };

            void RefreshCompactDisplay()
            {
                // The value is re-read from the model on each call, so row-level range or unit
                // edits are reflected when the refresher runs.
                rowModel.Values.TryGetValue(colModel.Id, out string? cur);
                if (string.IsNullOrWhiteSpace(cur))
                {
                    compactBorder.Background = Brushes.Transparent;
                    compactBorder.BorderThickness = new Thickness(0);
                    compactText.Text = "—";
                    compactText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
                    compactBorder.ToolTip = $"{colModel.HeaderTitle}: Kein Messwert (Klicken zum Aufklappen)";
                    return;
                }

                // The unit is appended with a leading space only when present, so tooltips read
                // "5.2 mg/l" or just "5.2".
                string normalizedUnit = string.IsNullOrWhiteSpace(rowModel.Unit) ? "" : " " + rowModel.Unit;
                var result = LabRangeEvaluator.Evaluate(cur, rowModel.NormMin, rowModel.NormMax, rowModel.OptMin, rowModel.OptMax, rowModel.Unit);

                if (result.Status == LabValueStatus.Neutral)
                {
                    compactBorder.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
                    compactBorder.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
                    compactBorder.BorderThickness = new Thickness(1);
                    compactText.Text = "•";
                    compactText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                    compactBorder.ToolTip = $"{colModel.HeaderTitle}: {cur}{normalizedUnit} (Klicken zum Aufklappen)";
                }
                else
                {
                    compactBorder.Background = CreateBrush(result.BadgeBackgroundHex);
                    compactBorder.BorderBrush = CreateBrush(result.BorderHex);
                    compactBorder.BorderThickness = new Thickness(1);
                    compactText.Text = result.Indicator;
                    compactText.Foreground = CreateBrush(result.BadgeForegroundHex);
                    compactBorder.ToolTip = $"{colModel.HeaderTitle}: {cur}{normalizedUnit}\n{result.Tooltip}\n(Klicken zum Aufklappen)";
                }
            }

            RefreshCompactDisplay();
            // The same refresh function is returned so the row's unit and range editors can
            // re-evaluate this marker.
            return (compactBorder, RefreshCompactDisplay);
        }

        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var valBox = CreateInlineTextBox(currentVal ?? string.Empty, $"Messwert am {colModel.HeaderTitle}", TextAlignment.Center, true);
        
        var badgeBorder = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 24,
            Visibility = Visibility.Collapsed
        };
        var badgeText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeBorder.Child = badgeText;

        void RefreshCellEvaluation()
        {
            // Evaluation is recomputed from the stored value plus the row's current ranges and
            // unit, not from the text box. This lets the same function serve both value edits and
            // range edits.
            rowModel.Values.TryGetValue(colModel.Id, out string? cur);
            var result = LabRangeEvaluator.Evaluate(
                cur,
                rowModel.NormMin,
                rowModel.NormMax,
                rowModel.OptMin,
                rowModel.OptMax,
                rowModel.Unit);

            // The badge is hidden, and the box border reset to the theme stroke, when the result
            // is neutral or the value is blank.
            if (result.Status == LabValueStatus.Neutral || string.IsNullOrWhiteSpace(cur))
            {
                badgeBorder.Visibility = Visibility.Collapsed;
                valBox.SetResourceReference(TextBox.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
                valBox.ToolTip = $"Messwert am {colModel.HeaderTitle}";
            }
            else
            {
                badgeBorder.Visibility = Visibility.Visible;
                badgeBorder.Background = CreateBrush(result.BadgeBackgroundHex);
                badgeBorder.BorderBrush = CreateBrush(result.BorderHex);
                badgeBorder.BorderThickness = new Thickness(1);
                badgeText.Text = result.Indicator;
                badgeText.Foreground = CreateBrush(result.BadgeForegroundHex);
                badgeBorder.ToolTip = result.Tooltip;

                // Non-neutral results colour the text box border too, and the evaluator's tooltip
                // replaces the plain one.
                valBox.BorderBrush = CreateBrush(result.BorderHex);
                valBox.ToolTip = result.Tooltip;
            }
        }

        valBox.TextChanged += (_, _) =>
        {
            // Clearing a value removes its key entirely rather than storing an empty string.
            // Non-blank input is stored trimmed, so "  7.1 " is saved as "7.1".
            if (string.IsNullOrWhiteSpace(valBox.Text))
            {
                rowModel.Values.Remove(colModel.Id);
            }
            else
            {
                rowModel.Values[colModel.Id] = valBox.Text.Trim();
            }
            // The badge is refreshed first, then the view model is told a cell changed.
            RefreshCellEvaluation();
            _viewModel?.NotifyLabCellOrRowEdited();
        };

        // Initial evaluation so the badge is correct before any edit.
        RefreshCellEvaluation();

        Grid.SetColumn(valBox, 0);
        Grid.SetColumn(badgeBorder, 1);

        grid.Children.Add(valBox);
        grid.Children.Add(badgeBorder);

        return (grid, RefreshCellEvaluation);
    }

    private UIElement CreateRowActionsCell(LabParameterRow rowModel)
    {
        var actionsStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var catBtn = new System.Windows.Controls.Button
        {
            Content = "🏷",
            FontSize = 11,
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"Kategorie ändern (aktuell: {NormalizeCategory(rowModel.Category)})",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        catBtn.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");

        catBtn.Click += (_, _) =>
        {
            // The menu is rebuilt on every click, so it lists the standard categories plus any
            // custom ones currently in use, with the row's own category checked.
            var catMenu = new System.Windows.Controls.ContextMenu();

            var completeCategories = new List<string>(PatientsViewModel.StandardLabCategories);
            if (_viewModel != null)
            {
                foreach (var r in _viewModel.LabRows)
                {
                    string c = NormalizeCategory(r.Category);
                    if (!completeCategories.Any(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase)))
                        completeCategories.Add(c);
                }
            }

            foreach (var cat in completeCategories)
            {
                var menuItem = new System.Windows.Controls.MenuItem
                {
                    Header = GetCategoryDisplayLabel(cat),
                    IsChecked = string.Equals(NormalizeCategory(rowModel.Category), cat, StringComparison.OrdinalIgnoreCase)
                };
                string targetCat = cat;
                menuItem.Click += (_, _) =>
                {
                    // Choosing a category assigns it and rebuilds at once, which moves the row
                    // into its new group and refreshes the tab counts.
                    rowModel.Category = targetCat;
                    RebuildComparisonGrid();
                };
                catMenu.Items.Add(menuItem);
            }

            catBtn.ContextMenu = catMenu;
            catMenu.PlacementTarget = catBtn;
            catMenu.IsOpen = true;
        };

        // Reordering and deletion go through the view model's commands, with the row as the
        // command parameter.
        var upBtn = CreateMiniActionButton("↑", "Zeile nach oben verschieben", () => _viewModel?.MoveLabParameterUpCommand.Execute(rowModel));
        var downBtn = CreateMiniActionButton("↓", "Zeile nach unten verschieben", () => _viewModel?.MoveLabParameterDownCommand.Execute(rowModel));
        var deleteBtn = CreateMiniActionButton(new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Delete24, FontSize = 13.5 }, "Parameter löschen", () => _viewModel?.RemoveLabParameterCommand.Execute(rowModel), isDanger: true);

        actionsStack.Children.Add(catBtn);
        actionsStack.Children.Add(upBtn);
        actionsStack.Children.Add(downBtn);
        actionsStack.Children.Add(deleteBtn);

        return actionsStack;
    }

    private static System.Windows.Controls.Button CreateMiniActionButton(object content, string tooltip, Action onClick, bool isDanger = false)
    {
        var btn = new System.Windows.Controls.Button
        {
            Content = content,
            FontSize = 11.5,
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tooltip,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        btn.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");

        if (isDanger)
        {
            // Danger buttons turn red on hover and return to the theme's secondary text brush on
            // leave.
            btn.MouseEnter += (_, _) => btn.Foreground = CreateBrush("#C94A4A");
            btn.MouseLeave += (_, _) => btn.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
        }

        btn.Click += (_, _) => onClick();
        return btn;
    }

    private static System.Windows.Media.SolidColorBrush CreateBrush(string hex)
    {
        // ColorConverter parses the hex string and throws on text it cannot parse. The brush is
        // frozen, which makes it immutable and cheaper to reuse.
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}

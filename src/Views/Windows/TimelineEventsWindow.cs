/*
 * Builds a window that shows the selected patient's events twice: as a horizontal column chart
 * with one column per age, and as an editable list on the right. Legend toggles, the "marked only"
 * box, the search box and the age range all feed the same filter. Any filter change, and any
 * change notified by the PatientsViewModel, leads to Rebuild, which recreates every column and
 * list item from the view model's collections. The two sides follow each other through the current
 * age: a list selection or scroll highlights and centres that age's column, and a click on a
 * column selects that age's first list entry. The PDF export reuses the current filter state.
 */
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using Wpf.Ui.Controls;
using TextBox = Wpf.Ui.Controls.TextBox;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// Zeitstrahl (Alter & Datum) inkl. Ereignisliste des ausgewählten Patienten. Legende: ausschalten = ausblenden,
/// Stern = "nur Markierte"; Filter wirken auf beide Spalten.
/// </summary>
public class TimelineEventsWindow : FluentWindow
{
    /// <summary>
    /// Frame colour for marked events, used on timeline cells, on the list star and in the legend.
    /// </summary>
    private static readonly SolidColorBrush Gold = new(Color.FromRgb(0xFA, 0xCC, 0x15));
    /// <summary>
    /// Red for the onset of complaints: the flag above the column, the left edge of that column and
    /// the label in the list.
    /// </summary>
    private static readonly SolidColorBrush OnsetRed = new(Color.FromRgb(0xDC, 0x26, 0x26));
    /// <summary>
    /// Shared width of a timeline column and of the star column in the list. HighlightAge also uses
    /// it to turn a column index into a scroll offset.
    /// </summary>
    private const double ColumnWidth = 34;

    /// <summary>
    /// Color is the key compared with each event's CategoryColor for hiding, editing and the PDF
    /// filter summary. From and To are the legend dot's gradient stops. Tag is the text EditEvent
    /// appends to the event text after editing. The last entry is the fallback when an event's
    /// colour matches none.
    /// </summary>
    internal static readonly (string Color, string Label, string From, string To, string Tag)[] Categories =
    [
        ("#6D28D9", "Psych. Belastungen", "#8B5CF6", "#5B21B6", "[psychische Belastungen / Traumata]"),
        ("#EF4444", "Körperliche Erkrankungen", "#EF4444", "#B91C1C", "[körperliche Erkrankungen]"),
        ("#8D6E63", "Operationen / Unfälle", "#8D6E63", "#5D4037", "[Operationen / Unfälle]"),
        ("#0277BD", "Hormone / Immun", "#0EA5E9", "#0369A1", "[Hormone / Immunsystem]"),
        ("#D97706", "Toxine / Impfungen", "#F59E0B", "#B45309", "[Toxine / Impfungen / Medikamente]"),
        ("#5A8F69", "Lebensstil", "#5A8F69", "#3A5A40", "[Lebensstil]")
    ];

    /// <summary>Kategorie-Kürzel am Textende ("… [Hormone / Immunsystem]") - beim Bearbeiten entfernen.</summary>
    internal static readonly Regex TrailingCategoryTag = new(
        @"\s*\[(psychische belastungen|körperliche erkrankungen|operationen / unfälle|hormone / immunsystem|toxine / impfungen|lebensstil)[^\]]*\]\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Source of events, phases, columns, appointments and notes. The window reads it on every
    /// rebuild and writes changes back through its async methods.
    /// </summary>
    private readonly PatientsViewModel _vm;
    /// <summary>
    /// Category colours switched off in the legend. Any event whose CategoryColor is in this set is
    /// hidden in both columns.
    /// </summary>
    private readonly HashSet<string> _hiddenColors = [];
    private readonly ScrollViewer _timelineScroll;
    private readonly ListBox _list;
    private readonly TextBlock _listHead;
    private readonly TextBox _search;
    private readonly TextBox _ageFrom;
    private readonly TextBox _ageTo;
    private readonly CheckBox _onlyMarked;
    private readonly CheckBox _showPhases;
    private readonly CheckBox _showClusters;
    private readonly CheckBox _showTreatments;
    private readonly CheckBox _showNotes;
    /// <summary>
    /// Column border per age from the latest Rebuild. HighlightAge and its restore step look
    /// borders up here, so it must be cleared together with the rebuild of the chart.
    /// </summary>
    private readonly Dictionary<int, Border> _columnBorders = [];
    /// <summary>
    /// Columns sorted by age. A column's index in this list times ColumnWidth gives its horizontal
    /// position, which HighlightAge uses for scrolling.
    /// </summary>
    private List<TimelineColumnModel> _columns = [];
    /// <summary>
    /// Age whose column is currently highlighted, or null. HighlightAge uses it to skip repeat
    /// calls and to restore the previous column.
    /// </summary>
    private int? _highlightedAge;
    /// <summary>
    /// True while a rebuild is waiting in the dispatcher queue, so that a burst of notifications
    /// produces a single rebuild.
    /// </summary>
    private bool _rebuildQueued;

    public TimelineEventsWindow(PatientsViewModel vm)
    {
        // Controls are created here, ahead of the layout code, because the filter handlers and
        // Rebuild refer to them through fields.
        _vm = vm;

        Title = "NaturaTrack - Ereignisse";
        Width = 1280;
        Height = 800;
        MinWidth = 960;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExtendsContentIntoTitleBar = true;
        WindowBackdropType = WindowBackdropType.Mica;
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        var family = new FontFamily("Segoe UI Light");
        Resources["ContentControlThemeFontFamily"] = family;
        FontFamily = family;
        TextElement.SetFontFamily(this, family);
        _timelineScroll = new ScrollViewer();
        _list = new ListBox { FontFamily = family };
        _listHead = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10), FontFamily = family };
        _search = new TextBox { PlaceholderText = "Suchen in Ereignis & Notiz…", Width = 230, MinHeight = 32, FontFamily = family };
        _ageFrom = new TextBox { PlaceholderText = "von", Width = 60, MinHeight = 32, FontFamily = family };
        _ageTo = new TextBox { PlaceholderText = "bis", Width = 60, MinHeight = 32, FontFamily = family };
        _onlyMarked = new CheckBox { Content = "★ Nur Markierte", Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, FontFamily = family };
        _showPhases = new CheckBox { Content = "Lebensphasen", IsChecked = true, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, FontFamily = family };
        _showClusters = new CheckBox { Content = "Häufungen", IsChecked = true, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, FontFamily = family };
        _showTreatments = new CheckBox { Content = "Behandlungen", IsChecked = true, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, FontFamily = family };
        _showNotes = new CheckBox { Content = "Notizen", IsChecked = true, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, FontFamily = family };

        var root = new Grid();
        // The title bar shows the patient's name as it was when the window opened. A later patient
        // change does not update it.
        root.Children.Add(new TitleBar { Title = $"NaturaTrack - {vm.SelectedPatient?.DisplayName}", VerticalAlignment = VerticalAlignment.Top, FontFamily = family });

        var content = new Grid { Margin = new Thickness(20, 48, 20, 20) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // ---- Legende + Filter
        var head = new StackPanel { Margin = new Thickness(2, 0, 0, 12) };
        var legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        legend.Children.Add(new TextBlock { Text = "Kategorien:", FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 2, 12, 0) });
        foreach (var cat in Categories)
        {
            // Every category starts as visible. Focusable is off so that a click on the legend
            // does not take focus from the search box.
            var toggle = new ToggleButton { IsChecked = true, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 14, 4), Focusable = false, FontFamily = family };
            toggle.Template = BuildLegendTemplate(cat.From, cat.To, cat.Label);
            // The colour is copied into a local, so each handler adds or removes its own
            // category's key.
            var colorKey = cat.Color;
            toggle.Checked += (_, _) => { _hiddenColors.Remove(colorKey); Rebuild(); };
            toggle.Unchecked += (_, _) => { _hiddenColors.Add(colorKey); Rebuild(); };
            legend.Children.Add(toggle);
        }
        head.Children.Add(legend);

        var filters = new StackPanel { Orientation = Orientation.Horizontal };
        // Every filter control calls Rebuild directly, so the chart and the list update on each
        // keystroke.
        _onlyMarked.Checked += (_, _) => Rebuild();
        _onlyMarked.Unchecked += (_, _) => Rebuild();
        _search.TextChanged += (_, _) => Rebuild();
        _ageFrom.TextChanged += (_, _) => Rebuild();
        _ageTo.TextChanged += (_, _) => Rebuild();
        filters.Children.Add(_onlyMarked);
        filters.Children.Add(_search);
        filters.Children.Add(new TextBlock { Text = "Alter:", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 6, 0) });
        filters.Children.Add(_ageFrom);
        filters.Children.Add(new TextBlock { Text = "–", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        filters.Children.Add(_ageTo);
        var reset = new Button { Content = "Filter zurücksetzen", Margin = new Thickness(18, 0, 0, 0), MinHeight = 32, FontFamily = family };
        // Each assignment raises its own change event, so a reset can run Rebuild several times.
        // Setting a toggle to true raises Checked only when that toggle was unchecked.
        reset.Click += (_, _) =>
        {
            _search.Text = string.Empty;
            _ageFrom.Text = string.Empty;
            _ageTo.Text = string.Empty;
            _onlyMarked.IsChecked = false;
            foreach (var toggle in legend.Children.OfType<ToggleButton>())
                toggle.IsChecked = true;
        };
        filters.Children.Add(reset);
        head.Children.Add(filters);

        var viewOptions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        viewOptions.Children.Add(new TextBlock { Text = "Anzeigen:", FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        foreach (var option in new[] { _showPhases, _showClusters, _showTreatments, _showNotes })
        {
            option.Checked += (_, _) => Rebuild();
            option.Unchecked += (_, _) => Rebuild();
            viewOptions.Children.Add(option);
        }
        var phasesManage = new Button { Content = "Lebensphasen verwalten…", Margin = new Thickness(10, 0, 8, 0), MinHeight = 32, FontFamily = family };
        // Opens modally. Changes to the phases reach this window only through the view model's
        // PatientTimelinePhases notification.
        phasesManage.Click += (_, _) => new TimelinePhasesDialog(_vm) { Owner = this }.ShowDialog();
        var exportPdf = new Button { Content = "Als PDF exportieren", FontFamily = family,
            Icon = new SymbolIcon(SymbolRegular.Document24, 14), MinHeight = 32,
            ToolTip = "Exportiert genau die aktuell gefilterte Ansicht (Zeitstrahl + Ereignistabelle) als A4-PDF" };
        // The handler awaits the export, so a failure is caught inside ExportPdfAsync rather than
        // left unobserved.
        exportPdf.Click += async (_, _) => await ExportPdfAsync();
        viewOptions.Children.Add(phasesManage);
        viewOptions.Children.Add(exportPdf);
        head.Children.Add(viewOptions);
        content.Children.Add(head);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(11, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        // The list keeps at least 420 pixels, so the actions column is not squeezed when the
        // window narrows. The chart takes the rest of the width in an 11:10 ratio.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star), MinWidth = 420 });
        Grid.SetRow(body, 1);

        // ---- Linke Spalte: Zeitstrahl
        var leftCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14)
        };
        leftCard.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        leftCard.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        var leftGrid = new Grid();
        leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        leftGrid.Children.Add(new TextBlock { Text = "Zeitstrahl  (gelber Rand = markiert · rote Linie = Beschwerdebeginn)", FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        _timelineScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _timelineScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // The vertical mouse wheel scrolls the chart sideways. A wheel notch with Delta 120 moves
        // the view 120 pixels to the left. Marking the event handled stops vertical scrolling.
        _timelineScroll.PreviewMouseWheel += (_, e) =>
        {
            _timelineScroll.ScrollToHorizontalOffset(_timelineScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        // Keeps the chart content at least as tall as the viewport, so that columns anchored at
        // the bottom stay at the bottom after a resize.
        _timelineScroll.SizeChanged += (_, _) =>
        {
            if (_timelineScroll.Content is FrameworkElement fe)
                fe.MinHeight = Math.Max(0, _timelineScroll.ViewportHeight);
        };
        Grid.SetRow(_timelineScroll, 1);
        leftGrid.Children.Add(_timelineScroll);
        leftCard.Child = leftGrid;
        Grid.SetColumn(leftCard, 0);
        body.Children.Add(leftCard);

        // ---- Rechte Spalte: Ereignisliste
        var rightCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14)
        };
        rightCard.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        rightCard.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        var rightGrid = new Grid();
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        rightGrid.Children.Add(_listHead);
        // sonst rendert WPF einen zusätzlichen Rahmen mit eigenem Innenrand um die Liste (reservierende Scrollbars)
        _list.BorderThickness = new Thickness(0);
        _list.Background = Brushes.Transparent;
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        // Only items built by BuildListItem carry a TimelineEventModel in Tag. Anything else is
        // ignored.
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedItem is ListBoxItem item && item.Tag is TimelineEventModel ev)
                HighlightAge(ev.CalculatedAge);
        };
        // While the list scrolls, the column of the entry at the top follows it. The vertical
        // offset is read as an item index, which holds while the ListBox scrolls by items. It is
        // clamped to the range 0 to Count-1.
        _list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            // Horizontal-only changes and an empty list are skipped. A changed viewport size alone
            // gives VerticalChange 0.
            if (e.VerticalChange == 0 || _list.Items.Count == 0) return;
            var visibleIndex = (int)Math.Max(0, Math.Min(_list.Items.Count - 1, Math.Round(e.VerticalOffset)));
            if (_list.Items[visibleIndex] is ListBoxItem item && item.Tag is TimelineEventModel ev)
                HighlightAge(ev.CalculatedAge);
        }));
        Grid.SetRow(_list, 1);
        rightGrid.Children.Add(_list);
        rightCard.Child = rightGrid;
        Grid.SetColumn(rightCard, 2);
        body.Children.Add(rightCard);

        content.Children.Add(body);
        root.Children.Add(content);
        Content = root;

        // The window subscribes to the view model, which can outlive it. Closed removes both
        // handlers, so a closed window no longer rebuilds.
        _vm.PropertyChanged += VmOnPropertyChanged;
        _vm.TimelineColumns.CollectionChanged += ColumnsChanged;
        Closed += (_, _) =>
        {
            _vm.PropertyChanged -= VmOnPropertyChanged;
            _vm.TimelineColumns.CollectionChanged -= ColumnsChanged;
        };
        // Rebuild does nothing before Loaded, so the first build happens here. Selecting the first
        // entry also highlights and scrolls to its column.
        Loaded += (_, _) =>
        {
            Rebuild();
            if (_list.Items.Count > 0)
                _list.SelectedIndex = 0;
        };
    }

    /// <summary>
    /// Event and phase changes queue a rebuild. When the whole columns collection is replaced, the
    /// collection-change handler is moved onto the new instance. Removing it first keeps the new
    /// instance from getting it twice.
    /// </summary>
    private void VmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PatientsViewModel.PatientTimelineEvents) or nameof(PatientsViewModel.PatientTimelinePhases))
            QueueRebuild();
        if (e.PropertyName == nameof(PatientsViewModel.TimelineColumns))
        {
            _vm.TimelineColumns.CollectionChanged -= ColumnsChanged;
            _vm.TimelineColumns.CollectionChanged += ColumnsChanged;
            QueueRebuild();
        }
    }

    /// <summary>
    /// Adding or removing columns is also coalesced through QueueRebuild.
    /// </summary>
    private void ColumnsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => QueueRebuild();

    /// <summary>
    /// The rebuild runs at Background priority, after pending input and rendering. Notifications
    /// that arrive before then only find the flag set and return.
    /// </summary>
    private void QueueRebuild()
    {
        if (_rebuildQueued)
            return;

        _rebuildQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before Rebuild, so a notification raised during the rebuild
            // queues a new one.
            _rebuildQueued = false;
            Rebuild();
        });
    }

    /// <summary>
    /// Empty or non-numeric text gives null, and InAgeRange treats null as no bound on that side.
    /// </summary>
    private int? ParseAge(string text) => int.TryParse(text.Trim(), out var age) ? age : null;

    /// <summary>Ist ein Ereignis bei den aktuellen Filterungen sichtbar (ohne Altersbereich - der filtert die Zeitstrahl-Spalten)?</summary>
    private bool IsVisibleEvent(TimelineEventModel ev)
    {
        // Order of checks: hidden category, then marked only, then search. The search matches
        // either the event text or the note, case-insensitively.
        if (_hiddenColors.Contains(ev.CategoryColor))
            return false;
        if (_onlyMarked.IsChecked == true && !ev.Marked)
            return false;
        // A search made only of spaces counts as no search because of the Trim.
        var search = _search.Text.Trim();
        if (search.Length > 0 && (!(ev.Event ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase))
            && (ev.Comment ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        return true;
    }

    /// <summary>
    /// Both bounds are inclusive. For example, "20" to "30" keeps ages 20 and 30. When "from" is
    /// greater than "to", no age passes.
    /// </summary>
    private bool InAgeRange(int age)
    {
        var from = ParseAge(_ageFrom.Text);
        var to = ParseAge(_ageTo.Text);
        if (from.HasValue && age < from.Value)
            return false;
        if (to.HasValue && age > to.Value)
            return false;
        return true;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, here the
    /// one inside the ListBox template. It returns null before a template is applied.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject d)
    {
        if (d is ScrollViewer sv)
            return sv;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var result = FindScrollViewer(VisualTreeHelper.GetChild(d, i));
            if (result != null)
                return result;
        }
        return null;
    }

    /// <summary>
    /// Rebuilds both sides from scratch. It keeps the horizontal chart offset, the list's vertical
    /// offset and the highlighted age.
    /// </summary>
    private void Rebuild()
    {
        if (!IsLoaded)
            return;

        // The highlighted age is kept and then cleared. Selecting the matching list entry later
        // calls HighlightAge again, and the cleared field makes it apply the highlight to the new
        // column borders.
        var keep = _highlightedAge;
        _highlightedAge = null;
        _columnBorders.Clear();
        _columns = [.. _vm.TimelineColumns.OrderBy(c => c.Age)];
        var allEvents = _vm.PatientTimelineEvents.ToList();
        // The list applies every filter, including the age range, and sorts by age and then by
        // year. The chart below applies the age range only by dimming columns.
        var events = allEvents.Where(e => IsVisibleEvent(e) && InAgeRange(e.CalculatedAge))
            .OrderBy(e => e.CalculatedAge).ThenBy(e => e.CalculatedYear).ToList();
        // The onset comes from the unfiltered events, so the flag and red edge remain even when
        // the onset event itself is filtered out.
        var onset = allEvents.FirstOrDefault(e => e.IsOnset)?.CalculatedAge;
        // Clusters count the category, marked and search filters but ignore the age range.
        // Treatment badges ignore every filter and depend only on their checkbox.
        var clusters = _showClusters.IsChecked == true ? ComputeClusters(allEvents.Where(IsVisibleEvent)) : [];
        var phases = _showPhases.IsChecked == true ? _vm.PatientTimelinePhases.OrderBy(p => p.FromAge).ToList() : [];
        var trMap = _showTreatments.IsChecked == true ? ComputeTreatments() : new Dictionary<int, List<string>>();
        var keepScrollOffset = _timelineScroll.HorizontalOffset;

        var card = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        // mindestens Viewport-Höhe, damit der Zeitstrahl (und der Phasenstreifen) am Boden klebt,
        // auch wenn der Eintrags-Block kürzer ist als der verfügbare Platz
        card.SetBinding(FrameworkElement.MinHeightProperty, new System.Windows.Data.Binding(nameof(ScrollViewer.ViewportHeight))
        {
            Source = _timelineScroll,
            Mode = System.Windows.Data.BindingMode.OneWay
        });
        // One column for each timeline column, whether or not it contains visible events. Inside a
        // column, cells are stacked by calculated year and anchored at the bottom.
        foreach (var col in _columns)
        {
            var colPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            // A column counts as the onset column only when its age equals the onset age exactly.
            // With no onset event, onset is null and no column matches.
            var isOnsetCol = onset == col.Age;
            if (isOnsetCol)
                colPanel.Children.Add(new TextBlock { Text = "⚑", Foreground = OnsetRed, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, ToolTip = "Beschwerdebeginn" });
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            foreach (var ev in col.Events.Where(IsVisibleEvent).OrderBy(e => e.CalculatedYear))
            {
                var circle = new Border
                {
                    Height = 15,
                    Margin = new Thickness(2, 0, 2, 2),
                    Opacity = 0.92,
                    Background = ColorBrush(ev.CategoryColor),
                    CornerRadius = new CornerRadius(3),
                    ToolTip = $"{ev.CalculatedYear}: {ev.Event}{(string.IsNullOrWhiteSpace(ev.Comment) ? "" : "\nNotiz: " + ev.Comment)}"
                };
                if (ev.Marked)
                {
                    circle.BorderBrush = Gold;
                    circle.BorderThickness = new Thickness(1.5);
                }
                stack.Children.Add(circle);
            }
            colPanel.Children.Add(stack);
            colPanel.Children.Add(new Border { Height = 2, Background = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)), Margin = new Thickness(0, 2, 0, 2) });
            // The age label is always laid out and only made transparent when ShowLabel is false,
            // so all columns keep the same height.
            colPanel.Children.Add(new TextBlock { Text = col.Age.ToString(), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, Opacity = col.ShowLabel ? 1 : 0 });
            // Each phase adds one strip to every column, coloured where the age lies in the
            // phase's inclusive range and transparent elsewhere. The strips of one phase thereby
            // line up in the same row across all columns.
            foreach (var ph in phases)
            {
                var inPhase = col.Age >= ph.FromAge && col.Age <= ph.ToAge;
                colPanel.Children.Add(new Border
                {
                    Height = 6,
                    Margin = new Thickness(0, 2, 0, 0),
                    Background = inPhase ? ColorBrush(ph.Color) : Brushes.Transparent,
                    ToolTip = inPhase ? $"{ph.Name} ({ph.FromAge}–{ph.ToAge} Jahre)" : null
                });
            }
            // Behandlungen in diesem Lebensjahr (Termine + Dokumentationen)
            if (trMap.TryGetValue(col.Age, out var trLines))
            {
                // Teal badge with the number of treatment entries in that year of life. Its
                // tooltip lists each dated entry.
                colPanel.Children.Add(new Border
                {
                    Height = 14,
                    MinWidth = 14,
                    Margin = new Thickness(6, 4, 6, 0),
                    CornerRadius = new CornerRadius(7),
                    Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x94, 0x88)),
                    ToolTip = "Behandlungen / Dokumentationen:\n" + string.Join("\n", trLines),
                    Child = new TextBlock
                    {
                        Text = trLines.Count.ToString(),
                        FontSize = 9,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }

            // Columns outside the age filter are drawn at 30 % opacity instead of being removed,
            // so positions by index stay stable for HighlightAge.
            var border = new Border
            {
                Width = ColumnWidth,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(0, 4, 0, 2),
                Cursor = Cursors.Hand,
                Opacity = InAgeRange(col.Age) ? 1 : 0.3,
                Background = Brushes.Transparent,
                Child = colPanel
            };
            if (isOnsetCol)
            {
                border.BorderBrush = OnsetRed;
                border.BorderThickness = new Thickness(2, 0, 0, 0);
            }
            // Häufung: mindestens 3 Ereignisse innerhalb eines 3-Jahres-Fensters → leichter Akzent-Hintergrund
            if (clusters.Any(cl => col.Age >= cl.FromAge && col.Age <= cl.ToAge))
            {
                // Light amber tint. HighlightAge tells cluster columns apart by the string tooltip
                // set on the next line and restores this same tint, so both must be changed
                // together.
                border.Background = new SolidColorBrush(Color.FromArgb(0x0C, 0xF5, 0x9E, 0x0B));
                border.ToolTip = "Häufung: mindestens 3 Ereignisse innerhalb von 3 Jahren";
            }
            // A local copy of the age for the click handler of this column.
            var age = col.Age;
            border.MouseLeftButtonUp += (_, _) => SelectFirstEventOfAge(age);
            _columnBorders[col.Age] = border;
            card.Children.Add(border);
        }
        // Replacing the content resets scrolling, so the saved offset is applied again right away.
        _timelineScroll.Content = card;
        _timelineScroll.ScrollToHorizontalOffset(keepScrollOffset);

        var totalCount = allEvents.Count;
        // Shows "n of total" only when filters remove something. For example, 7 of 12 events reads
        // "Ereignisse (7 von 12)".
        _listHead.Text = events.Count == totalCount ? $"Ereignisse ({totalCount})" : $"Ereignisse ({events.Count} von {totalCount})";

        // Rechte Liste wird bei jedem Rebuild neu befüllt - ihre aktuelle Scroll-Position sichern und
        // danach wieder einstellen, sonst springt die Liste nach jeder Notizen-/Behandlungen-Änderung an den Anfang
        var listScroll = FindScrollViewer(_list);
        var keepListOffset = listScroll?.VerticalOffset ?? 0;
        // Clearing the items drops the current selection and the old ListBoxItems. Their handlers
        // hold only the events they were built for.
        _list.Items.Clear();
        foreach (var ev in events)
            _list.Items.Add(BuildListItem(ev));
        // Reselects the first entry whose age equals the kept age. When the filters now remove
        // that age, nothing is selected and no column stays highlighted.
        if (keep.HasValue)
        {
            for (var i = 0; i < _list.Items.Count; i++)
            {
                if (_list.Items[i] is ListBoxItem item && item.Tag is TimelineEventModel ev && ev.CalculatedAge == keep.Value)
                {
                    _list.SelectedIndex = i;
                    break;
                }
            }
        }
        // The offset is applied again at Loaded priority, after the new items have gone through
        // layout. Applied at once, it would be limited by the old, empty extent.
        if (keepListOffset > 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                FindScrollViewer(_list)?.ScrollToVerticalOffset(keepListOffset);
            });
    }

    /// <summary>
    /// Builds one list row: star, age and year, category dot with text and optional note, then edit
    /// and delete buttons. The event is stored in Tag, which the selection, scroll and column-click
    /// code read.
    /// </summary>
    private ListBoxItem BuildListItem(TimelineEventModel ev)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Breite passt sich der Größe der Icon-Knöpfe an
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Stern am linken Rand der Liste: markiert das Ereignis als relevant
        var star = new System.Windows.Controls.Button
        {
            Content = ev.Marked ? "★" : "☆",
            FontSize = 18,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = ev.Marked ? Gold : Brushes.Gray,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = ev.Marked ? "Markierung entfernen" : "Als relevant markieren"
        };
        // Toggles the mark on the model, saves it through the view model and then rebuilds, so the
        // star, the gold frame and the "marked only" filter all reflect the new state. Handled
        // stops the click from bubbling further.
        star.Click += async (_, e) =>
        {
            e.Handled = true;
            ev.Marked = !ev.Marked;
            await _vm.SaveTimelineEventMetaAsync(ev);
            Rebuild();
        };
        grid.Children.Add(star);

        var age = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        age.Children.Add(new TextBlock { Text = $"{ev.CalculatedAge} Jahre", FontWeight = FontWeights.SemiBold, FontSize = 13 });
        var year = new TextBlock { Text = ev.CalculatedYear.ToString(), FontSize = 11 };
        year.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        age.Children.Add(year);
        Grid.SetColumn(age, 1);
        grid.Children.Add(age);

        // Kategorie-Balken + Text + Notiz
        var mid = new Grid();
        mid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mid.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = ColorBrush(ev.CategoryColor), Margin = new Thickness(0, 5, 8, 0), VerticalAlignment = VerticalAlignment.Top });
        var text = new StackPanel();
        if (ev.IsOnset)
            text.Children.Add(new TextBlock { Text = "⚑ Beschwerdebeginn", Foreground = OnsetRed, FontSize = 11, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = ev.Event, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        // Notes are shown only when the "Notizen" box is checked and the note has visible text.
        // The search still looks at notes while they are hidden.
        if (_showNotes.IsChecked == true && !string.IsNullOrWhiteSpace(ev.Comment))
        {
            var note = new TextBlock { Text = "Notiz: " + ev.Comment, FontSize = 12, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            text.Children.Add(note);
        }
        Grid.SetColumn(text, 1);
        mid.Children.Add(text);
        Grid.SetColumn(mid, 2);
        grid.Children.Add(mid);

        // Aktionen: Bearbeiten / Löschen
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6, 0, 0, 0) };
        // Both buttons mark their click handled before acting, so the click does not bubble
        // further.
        var edit = new Button { Icon = new SymbolIcon(SymbolRegular.Edit24, 14), Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent, Padding = new Thickness(0), Width = 32, Height = 32, MinWidth = 32, MinHeight = 32, CornerRadius = new CornerRadius(16), ToolTip = "Bearbeiten", Margin = new Thickness(0, 0, 4, 0) };
        edit.Click += (_, e) => { e.Handled = true; EditEvent(ev); };
        var del = new Button { Icon = new SymbolIcon(SymbolRegular.Delete24, 14), Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent, Padding = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)), Width = 32, Height = 32, MinWidth = 32, MinHeight = 32, CornerRadius = new CornerRadius(16), ToolTip = "Löschen" };
        del.Click += (_, e) => { e.Handled = true; DeleteEvent(ev); };
        actions.Children.Add(edit);
        actions.Children.Add(del);
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);

        var item = new ListBoxItem
        {
            Content = grid,
            Tag = ev,
            Padding = new Thickness(6, 6, 6, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        return item;
    }

    /// <summary>Aufeinanderfolgende Jahre mit ≥ 3 Ereignissen innerhalb eines 3-Jahres-Fensters (für den Häufungs-Akzent).</summary>
    private static List<(int FromAge, int ToAge)> ComputeClusters(IEnumerable<TimelineEventModel> events)
    {
        // Events with the lifestyle colour from the category table never count toward a cluster.
        var list = events.Where(e => e.CategoryColor != "#5A8F69").ToList();
        var marked = new SortedSet<int>();
        if (list.Count > 0)
        {
            var min = list.Min(e => e.CalculatedAge);
            var max = list.Max(e => e.CalculatedAge);
            // Slides a three-year window from the lowest to the highest age. For example, events
            // at ages 10, 10 and 12 give the window 10–12 a count of 3, so ages 10, 11 and 12 are
            // added. The window starting at 11 holds only one event. A window starting at max can
            // add ages above max.
            for (var year = min; year <= max; year++)
            {
                if (list.Count(e => e.CalculatedAge >= year && e.CalculatedAge <= year + 2) >= 3)
                    for (var j = year; j <= year + 2; j++) marked.Add(j);
            }
        }
        // Walks the sorted ages and merges each age that directly follows the last range. For
        // example, {10,11,12,14,15,16} gives (10,12) and (14,16), while {10,11,12,13,14,15} gives
        // a single range (10,15).
        var ranges = new List<(int FromAge, int ToAge)>();
        foreach (var age in marked)
        {
            if (ranges.Count > 0 && ranges[^1].ToAge >= age - 1)
                ranges[^1] = (ranges[^1].FromAge, age);
            else
                ranges.Add((age, age));
        }
        return ranges;
    }

    /// <summary>
    /// Groups past appointments and documentation entries by year of life into dated text lines. It
    /// returns an empty map when the patient has no birth date.
    /// </summary>
    private Dictionary<int, List<string>> ComputeTreatments()
    {
        var result = new Dictionary<int, List<string>>();
        var birth = _vm.SelectedPatient?.Geburtstag;
        if (birth is null)
            return result;
        void Add(DateTime d, string label)
        {
            // The age is the difference in calendar years, without checking the birthday. An
            // appointment in January at a birth year difference of 40 counts as age 40 even before
            // the 40th birthday.
            var age = d.Year - birth.Value.Year;
            if (!result.TryGetValue(age, out var list))
                result[age] = list = [];
            list.Add($"{d:dd.MM.yyyy} {label}");
        }
        foreach (var a in _vm.PastPatientAppointments)
            Add(a.Appointment.StartTime, string.IsNullOrWhiteSpace(a.Appointment.Titel) ? "Termin" : a.Appointment.Titel);
        foreach (var note in _vm.PatientDokus)
            Add(note.CreatedAt, "Dokumentation");
        return result;
    }


    /// <summary>
    /// Exports what the window currently shows. The list part uses all filters including the age
    /// range, and the graphic part ignores the age range, the same way the on-screen chart does.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        if (_vm.SelectedPatient is null)
            return;
        var allEvents = _vm.PatientTimelineEvents.ToList();
        // PDF = genau die aktuell gefilterte Ansicht (Zeitstrahl + Ereignistabelle)
        var listEvents = allEvents.Where(e => IsVisibleEvent(e) && InAgeRange(e.CalculatedAge))
            .OrderBy(e => e.CalculatedAge).ThenBy(e => e.CalculatedYear).ToList();
        var graphicEvents = allEvents.Where(IsVisibleEvent).ToList();
        // Nothing is exported when the filters leave no list entries. A message says so, and no
        // file dialog opens.
        if (listEvents.Count == 0)
        {
            AppDialog.Show("Mit den aktuellen Filtern gibt es keine Ereignisse zum Exportieren.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Builds a readable summary of the active filters, joined with " · ". An open lower age
        // bound reads "0" and an open upper bound reads "…".
        var parts = new List<string>();
        var hidden = Categories.Where(c => _hiddenColors.Contains(c.Color)).Select(c => c.Label).ToList();
        if (hidden.Count > 0)
            parts.Add("ausgeblendet: " + string.Join(", ", hidden));
        if (_onlyMarked.IsChecked == true)
            parts.Add("nur Markierte");
        if (_search.Text.Trim().Length > 0)
            parts.Add("Suche „" + _search.Text.Trim() + "“");
        if (ParseAge(_ageFrom.Text) is not null || ParseAge(_ageTo.Text) is not null)
            parts.Add($"Alter {ParseAge(_ageFrom.Text)?.ToString() ?? "0"}–{ParseAge(_ageTo.Text)?.ToString() ?? "…"}");
        // The chart width follows the largest timeline column. Only without columns does it fall
        // back to the oldest listed event, and the check above makes sure one exists.
        var maxAge = _vm.TimelineColumns.Count > 0 ? _vm.TimelineColumns.Max(c => c.Age) : listEvents.Max(e => e.CalculatedAge);
        var phases = _showPhases.IsChecked == true ? _vm.PatientTimelinePhases.OrderBy(p => p.FromAge).ToList() : [];
        var clusters = _showClusters.IsChecked == true ? ComputeClusters(graphicEvents) : [];
        var onset = allEvents.FirstOrDefault(e => e.IsOnset);
        var notes = _showNotes.IsChecked == true;

        var patient = _vm.SelectedPatient;
        // Every character that is not allowed in file names is replaced with an underscore before
        // it goes into the suggested name, which carries today's date.
        var safe = string.Concat(patient.DisplayName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var dlg = new SaveFileDialog
        {
            Filter = "PDF-Datei (*.pdf)|*.pdf",
            FileName = $"NaturaTrack_{safe}_{DateTime.Today:yyyyMMdd}.pdf",
            Title = "NaturaTrack als PDF speichern"
        };
        if (dlg.ShowDialog(this) != true)
            return;

        try
        {
            // The PDF is generated on a thread-pool thread with lists and values gathered
            // beforehand on the UI thread. The saved file is then opened with the shell's default
            // program for PDF files.
            await Task.Run(() => TimelineReportPdf.Generate(dlg.FileName, patient, listEvents, graphicEvents, maxAge, string.Join(" · ", parts), onset, phases, clusters, notes));
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show($"Das PDF konnte nicht erstellt werden:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// async void, because it is called from a click handler. Exceptions from the update are not
    /// caught here.
    /// </summary>
    private async void EditEvent(TimelineEventModel ev)
    {
        // The category tag at the end of the text is removed for the dialog and added back after
        // confirmation from the category chosen there, so the text carries a single tag.
        var cleanText = TrailingCategoryTag.Replace(ev.Event ?? string.Empty, string.Empty);
        // An unknown colour preselects the last category.
        var selectedCategory = Array.FindIndex(Categories, c => c.Color == ev.CategoryColor);
        if (selectedCategory < 0)
            selectedCategory = Categories.Length - 1;

        var dlg = new TimelineEventEditDialog(
            ev.Age?.ToString() ?? string.Empty,
            ev.Year?.ToString() ?? string.Empty,
            cleanText,
            selectedCategory,
            ev.Marked,
            ev.IsOnset,
            ev.Comment ?? string.Empty,
            ev.EndAge?.ToString() ?? string.Empty,
            ev.EndYear?.ToString() ?? string.Empty)
        { Owner = this };
        dlg.ShowDialog();
        if (!dlg.Confirmed)
            return;

        // The dialog returns the category index, and the edited text gets that category's Tag. For
        // example, "Knie-OP" with the surgery category becomes "Knie-OP [Operationen / Unfälle]".
        var category = Categories[dlg.CategoryIndex];
        var newText = dlg.EventText.Trim() + " " + category.Tag;
        // Age, year and end values are handed over as raw text, and the view model interprets
        // them.
        await _vm.UpdateTimelineEventAsync(ev, dlg.AgeText, dlg.YearText, newText, dlg.MarkedValue, dlg.CommentText, dlg.OnsetValue, dlg.EndAgeText, dlg.EndYearText);
    }

    /// <summary>
    /// Deletes through the view model command and respects its CanExecute.
    /// </summary>
    private void DeleteEvent(TimelineEventModel ev)
    {
        if (_vm.DeleteTimelineEventCommand.CanExecute(ev))
            _vm.DeleteTimelineEventCommand.Execute(ev);
    }

    /// <summary>
    /// Legend template: a gradient dot and a label, with the dot faded and the label struck through
    /// while the toggle is unchecked. The arguments are inserted as raw text into the XAML, and all
    /// current callers pass values from Categories.
    /// </summary>
    private static ControlTemplate BuildLegendTemplate(string from, string to, string label)
    {
        var xaml = $"""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                             TargetType="ToggleButton">
              <StackPanel Orientation="Horizontal" Background="Transparent">
                <Border x:Name="Dot" Width="10" Height="10" CornerRadius="5" Margin="0,0,6,0">
                  <Border.Background>
                    <LinearGradientBrush StartPoint="0,0" EndPoint="1,1">
                      <GradientStop Color="{from}" Offset="0"/>
                      <GradientStop Color="{to}" Offset="1"/>
                    </LinearGradientBrush>
                  </Border.Background>
                </Border>
                <TextBlock x:Name="Lbl" Text="{label}" FontFamily="Segoe UI Light" FontSize="12" VerticalAlignment="Center"/>
              </StackPanel>
              <ControlTemplate.Triggers>
                <Trigger Property="IsChecked" Value="False">
                  <Setter TargetName="Dot" Property="Opacity" Value="0.25"/>
                  <Setter TargetName="Lbl" Property="Opacity" Value="0.5"/>
                  <Setter TargetName="Lbl" Property="TextDecorations" Value="Strikethrough"/>
                </Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """;
        return (ControlTemplate)XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Turns a colour string such as "#EF4444" into a brush. Text that cannot be parsed becomes
    /// gray instead of throwing.
    /// </summary>
    private static Brush ColorBrush(string hex)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(hex)!;
        }
        catch
        {
            return Brushes.Gray;
        }
    }

    /// <summary>Scrollt den passenden Eintrag in die Ereignisliste und markiert ihn - die Mit-Markierung erzeugt von
    /// dort aus <see cref="System.Windows.Controls.Primitives.Selector.SelectionChanged"/>/<see cref="ScrollViewer.ScrollChanged"/>.</summary>
    private void SelectFirstEventOfAge(int age)
    {
        for (var i = 0; i < _list.Items.Count; i++)
        {
            if (_list.Items[i] is ListBoxItem item && item.Tag is TimelineEventModel ev && ev.CalculatedAge == age)
            {
                _list.SelectedIndex = i;
                _list.ScrollIntoView(item);
                break;
            }
        }
    }

    /// <summary>Markiert die Spalte zum Lebensjahr: dezenter Hintergrund + Auto-Scroll. Die Rahmenmarkierungen
    /// der anderen Spalten (Häufung/Beschwerdebeginn als Rand) bleiben dabei erhalten.</summary>
    private void HighlightAge(int age)
    {
        if (_highlightedAge == age)
            return;

        if (_highlightedAge is int previous && _columnBorders.TryGetValue(previous, out var prevBorder))
        {
            // A cluster column is recognised by its string tooltip and gets its amber tint back.
            // Any other column becomes transparent, and the onset edge is a border and so is not
            // touched.
            prevBorder.Background = prevBorder.ToolTip is string
                ? new SolidColorBrush(Color.FromArgb(0x0C, 0xF5, 0x9E, 0x0B))
                : Brushes.Transparent;
        }

        _highlightedAge = age;
        if (_columnBorders.TryGetValue(age, out var border))
        {
            // The theme accent is used with alpha 0x46, about 27 % opacity. A fixed green is the
            // fallback when the resource is missing or not a solid brush.
            var baseColor = (TryFindResource("SystemAccentColorPrimaryBrush") as SolidColorBrush)?.Color
                            ?? Color.FromRgb(0x3A, 0x5A, 0x40);
            border.Background = new SolidColorBrush(Color.FromArgb(0x46, baseColor.R, baseColor.G, baseColor.B));
            // Centres the column in the viewport. For example, index 10 with a 340-pixel viewport
            // gives 10*34 - (340-34)/2 = 340 - 153 = 187. A negative value is clamped to 0.
            var target = _columns.FindIndex(c => c.Age == age) * ColumnWidth - (_timelineScroll.ViewportWidth - ColumnWidth) / 2;
            _timelineScroll.ScrollToHorizontalOffset(Math.Max(0, target));
        }
    }
}

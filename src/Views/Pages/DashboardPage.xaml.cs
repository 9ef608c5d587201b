/*
 * Code-behind for a dashboard page: it draws a monthly finance chart by hand onto a Canvas and
 * turns clicks and keys on dashboard cards into navigation and view-model commands. The view model
 * supplies the RevenueTrend list and the chart flags. Data or flag changes, canvas resizes and
 * hover changes all call RenderFinanceChart2A, which clears the canvas and rebuilds every chart
 * element. A separate discretion mask hides the chart unless the cursor is over the chart border.
 * The hovered month index is the state the handlers share; it picks which month the readout badge
 * and highlight show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PraxismanagerV2.Helpers;
using Wpf.Ui.Controls;

using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;

namespace PraxismanagerV2.Views.Pages
{
    public partial class DashboardPage : Page, INavigableView<ViewModels.Pages.DashboardViewModel>
    {
        /// <summary>
        /// Same instance as the DataContext set in the constructor; the page reads its chart flags
        /// and commands directly from it.
        /// </summary>
        public ViewModels.Pages.DashboardViewModel ViewModel { get; }

        /// <summary>
        /// -1 means no month is hovered, and rendering then falls back to the last month. It is
        /// reset on every data or flag change so an old index never picks a month from a different
        /// list.
        /// </summary>
        private int _hoveredMonthIndex = -1;

        public DashboardPage(ViewModels.Pages.DashboardViewModel viewModel)
        {
            ViewModel = viewModel;
            // Set before InitializeComponent so XAML bindings find the view model as soon as they
            // are created.
            DataContext = viewModel;
            InitializeComponent();

            // Component 2b: Reagieren auf Umschalten der Chartdaten (z. B. ToggleExpensesCommand / ToggleProfitLineCommand).
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // WPF raises Loaded each time the page enters the visual tree, so data is reloaded on
            // every visit. The mask is applied first so the chart is not exposed while data loads.
            // It is applied again after rendering because the discretion flag or the hover state
            // may have changed during the await.
            Loaded += async (s, e) =>
                      {
                          UpdateChartDiscretionVisuals();
                          await ViewModel.LoadDataAsync();
                          RenderFinanceChart2A();
                          UpdateChartDiscretionVisuals();
                      };
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModel.IsDiscretionMode))
            {
                // Queued on the dispatcher so the update runs on the UI thread after the property
                // change has finished, even if the notification came from another thread.
                Dispatcher.InvokeAsync(UpdateChartDiscretionVisuals, System.Windows.Threading.DispatcherPriority.Render);
            }
            else if (e.PropertyName == nameof(DashboardViewModel.RevenueTrend) ||
                     e.PropertyName == nameof(DashboardViewModel.SetFinanceChartCompare) ||
                     e.PropertyName == nameof(DashboardViewModel.SetFinanceChartExpenses) ||
                     e.PropertyName == nameof(DashboardViewModel.SetFinanceChartProfitLine) ||
                     e.PropertyName == nameof(DashboardViewModel.IsChart12Months) ||
                     e.PropertyName == nameof(DashboardViewModel.IsFinanceChartVisible))
            {
                _hoveredMonthIndex = -1;
                // Each flag change queues its own render; the dispatcher does not merge them.
                // Every render rebuilds the canvas from current view-model values, so the last one
                // wins.
                Dispatcher.InvokeAsync(RenderFinanceChart2A, System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        // Component 3.3.4.2: Die Diskretionsmaske wird über den Enter- und Leave-Zustand der Chart-Border gesteuert.
        private void FinanceChartAreaBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Enter and leave both call the same recompute, which reads the border's IsMouseOver
            // rather than relying on which event fired.
            UpdateChartDiscretionVisuals();
        }

        private void FinanceChartAreaBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            UpdateChartDiscretionVisuals();
        }

        private void UpdateChartDiscretionVisuals()
        {
            // Returns without changing anything if any named element is not yet assigned.
            if (FinanceChartContentGrid == null || FinanceChartDiscretionOverlay == null || FinanceChartReadoutBorder == null) return;

            // Masken-Logik: Nur maskieren, wenn der Diskretionsmodus aktiv ist UND der Cursor NICHT über der Chart-Border schwebt.
            bool shouldMask = ViewModel.IsDiscretionMode && !(FinanceChartAreaBorder?.IsMouseOver == true);

            // Canvas/Grid ausblenden oder einblenden (Hidden behält den Platz im Layout)
            FinanceChartContentGrid.Visibility = shouldMask ? Visibility.Hidden : Visibility.Visible;
            // Hidden keeps the layout size, so the canvas does not shrink and no SizeChanged
            // re-render is triggered by masking.
            FinanceChartReadoutBorder.Visibility = shouldMask ? Visibility.Hidden : Visibility.Visible;
            // The overlay is Collapsed rather than Hidden when unmasked, so it takes no layout
            // space.
            FinanceChartDiscretionOverlay.Visibility = shouldMask ? Visibility.Visible : Visibility.Collapsed;
        }

        // Component 2a/2b: Bei Größenänderung direkt neu rendern.
        private void FinanceChartCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // SizeChanged also fires on the first layout pass, so this is where the chart first
            // gets a real ActualWidth and ActualHeight.
            RenderFinanceChart2A();
        }

        private void FinanceChartCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var list = ViewModel.RevenueTrend;
            // Widths of 10 or less are ignored, so the column division below never divides by a
            // near-zero width.
            if (list == null || list.Count == 0 || FinanceChartCanvas.ActualWidth <= 10)
                return;

            Point pos = e.GetPosition(FinanceChartCanvas);
            double colW = FinanceChartCanvas.ActualWidth / list.Count;
            // Hit test by equal-width columns. With a width of 600 and 12 months, colW is 50 and X
            // = 130 gives index 2. The clamp keeps X = 600 or a negative X inside 0..11.
            int newIndex = Math.Clamp((int)(pos.X / colW), 0, list.Count - 1);

            // Re-renders only when the pointer crosses into another column, because each render
            // rebuilds every element on the canvas.
            if (newIndex != _hoveredMonthIndex)
            {
                _hoveredMonthIndex = newIndex;
                RenderFinanceChart2A();
            }
        }

        private void FinanceChartCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leaving the canvas returns the readout and highlight to the last month, with at most
            // one re-render.
            if (_hoveredMonthIndex != -1)
            {
                _hoveredMonthIndex = -1;
                RenderFinanceChart2A();
            }
        }

        // Component 3.3.3.1: Symmetrische Skalierung; rundet stufenweise auf Raster (250/500/1.000/5.000)
        // und setzt ein Minimum von 500 €.
        private static double ComputeNiceSymmetricMax(double rawMax)
        {
            // Result is never below rawMax, so bars scaled by it never exceed half the plot
            // height. Examples: 480 gives 500; 620/250 = 2.48 rounds up to 3, giving 750; 3200
            // gives 3500; 12300 gives 13000; 23100 gives 25000.
            if (rawMax <= 500d) return 500d;                                             // Minimum
            if (rawMax <= 1000d) return Math.Ceiling(rawMax / 250d) * 250d;
            if (rawMax <= 5000d) return Math.Ceiling(rawMax / 500d) * 500d;
            if (rawMax <= 20000d) return Math.Ceiling(rawMax / 1000d) * 1000d;
            return Math.Ceiling(rawMax / 5000d) * 5000d;
        }

        /// <summary>
        /// Frozen brushes are immutable, so these static instances can be shared by every page
        /// instance without change tracking.
        /// </summary>
        private static readonly SolidColorBrush BrushRevenue      = Freeze(new SolidColorBrush(Color.FromRgb(56, 189, 248)));
        private static readonly SolidColorBrush BrushProfit       = Freeze(new SolidColorBrush(Color.FromRgb(16, 185, 129)));
        private static readonly SolidColorBrush BrushExpense      = Freeze(new SolidColorBrush(Color.FromRgb(248, 113, 113)));
        private static readonly SolidColorBrush BrushPrevYear     = Freeze(new SolidColorBrush(Color.FromRgb(167, 139, 250)));
        private static readonly SolidColorBrush BrushSlotIdle     = Freeze(new SolidColorBrush(Color.FromArgb(14, 128, 128, 128)));
        private static readonly SolidColorBrush BrushSlotHover    = Freeze(new SolidColorBrush(Color.FromArgb(26, 56, 189, 248)));
        private static readonly SolidColorBrush BrushSlotHoverBorder = Freeze(new SolidColorBrush(Color.FromArgb(115, 56, 189, 248)));

        private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

        // Component 3.3.3.2: Fließende Kurven (Catmull-Rom → BezierTo); an den Rändern wird der jeweilige Endpunkt wiederverwendet.
        private static System.Windows.Media.Geometry BuildSmoothCurveGeometry(IReadOnlyList<System.Windows.Point> pts)
        {
            // Returns a frozen, empty geometry for an empty list so callers can assign it without
            // special cases.
            var sg = new StreamGeometry();
            if (pts.Count == 0) { sg.Freeze(); return sg; }

            using (var ctx = sg.Open())
            {
                // Figure is neither filled nor closed, so only the stroked curve is drawn.
                ctx.BeginFigure(pts[0], false, false);
                if (pts.Count == 1)
                {
                    // A single point still gets a zero-length segment so the figure is not left
                    // without segments.
                    ctx.LineTo(pts[0], true, true);
                }
                else
                {
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        // Neighbour indices are clamped at both ends. The first segment uses P0 =
                        // P1 and the last uses P3 = P2, so the end tangents use only the points
                        // that exist.
                        var P0 = pts[Math.Max(0, i - 1)];
                        var P1 = pts[i];
                        var P2 = pts[i + 1];
                        var P3 = pts[Math.Min(pts.Count - 1, i + 2)];

                        // Control points run along the neighbour-to-neighbour direction scaled by
                        // 0.22. For example, P0 = (0,100), P1 = (50,80) and P2 = (100,40) give cp1
                        // = (50 + 100*0.22, 80 − 60*0.22) = (72, 66.8).
                        var cp1 = new System.Windows.Point(P1.X + (P2.X - P0.X) * 0.22, P1.Y + (P2.Y - P0.Y) * 0.22);
                        var cp2 = new System.Windows.Point(P2.X - (P3.X - P1.X) * 0.22, P2.Y - (P3.Y - P1.Y) * 0.22);
                        ctx.BezierTo(cp1, cp2, P2, true, true);
                    }
                }
            }

            // Frozen so the geometry is immutable once handed to a Path.
            sg.Freeze();
            return sg;
        }

        // Component 3.3.3: Beschriftung oben rechts, die Werte des aktiven Monats zeigt (inkl. Vorjahreszeitraum für Gewinn).
        private void UpdateReadoutBadge(RevenueDataPoint item, bool showExpenses, bool showCompare)
        {
            if (TxtChartReadout == null) return;
            // Inlines are rebuilt on every render, so the badge always matches the active month.
            TxtChartReadout.Inlines.Clear();

            // Theme brushes are looked up at call time, with fixed fallbacks when the resource is
            // missing.
            var fgTitle = TryFindResource("TextFillColorPrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
            var fgSub   = TryFindResource("TextFillColorSecondaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

            TxtChartReadout.Inlines.Add(new Run($"{item.Month}: ") { FontWeight = FontWeights.Bold, Foreground = fgTitle });
            TxtChartReadout.Inlines.Add(new Run($"Ums. {item.RevenueValue:N0} €") { Foreground = BrushRevenue });

            if (showExpenses)
            {
                TxtChartReadout.Inlines.Add(new Run(" · ") { Foreground = fgSub });
                TxtChartReadout.Inlines.Add(new Run($"Ausg. {item.ExpenseValue:N0} €") { Foreground = BrushExpense });
            }

            TxtChartReadout.Inlines.Add(new Run(" · ") { Foreground = fgSub });
            // The sign is written separately with a typographic minus, and the amount is formatted
            // from its absolute value. The N0 format uses the current culture's grouping.
            string profSign = item.ProfitValue >= 0 ? "+" : "−";
            // Profit is always shown in the badge, even when the profit line is switched off; it
            // turns red when negative.
            TxtChartReadout.Inlines.Add(new Run($"Gewinn {profSign}{Math.Abs(item.ProfitValue):N0} €") { Foreground = item.ProfitValue >= 0 ? BrushProfit : BrushExpense });

            if (showCompare)
            {
                // For a profit of 1200 and a previous-year profit of 1500, diff is −300, so the
                // segment reads VJ +1,500 € (−300 €) in the current culture's number format.
                double diff = item.ProfitValue - item.LastYearProfitValue;
                string vjSign = item.LastYearProfitValue >= 0 ? "+" : "−";
                string diffSign = diff >= 0 ? "+" : "−";
                TxtChartReadout.Inlines.Add(new Run(" · ") { Foreground = fgSub });
                TxtChartReadout.Inlines.Add(new Run($"VJ {vjSign}{Math.Abs(item.LastYearProfitValue):N0} € ({diffSign}{Math.Abs(diff):N0} €)") { Foreground = BrushPrevYear });
            }
        }

        // Component 3.3.3 — Render.
        private void RenderFinanceChart2A()
        {
            if (FinanceChartCanvas == null) return;
            // Cleared before the size and data checks, so an empty list or a too-small canvas
            // leaves the canvas blank rather than showing an old chart.
            FinanceChartCanvas.Children.Clear();

            var list = ViewModel.RevenueTrend;
            double w = FinanceChartCanvas.ActualWidth;
            double h = FinanceChartCanvas.ActualHeight;

            // Component 2b: Falls keine Daten vorhanden sind oder der Canvas zu klein ist, wird nichts gerendert.
            if (list == null || list.Count == 0 || w < 40 || h < 80) return;

            bool showExpenses = ViewModel.SetFinanceChartExpenses;
            bool showCompare  = ViewModel.SetFinanceChartCompare;
            bool showProfitLine = ViewModel.SetFinanceChartProfitLine;

            // Component 2b: Das angezeigte Ziel ist der letzte Monat initial, sonst der von der Maus überfahrene Monat.
            int activeIndex = _hoveredMonthIndex >= 0 && _hoveredMonthIndex < list.Count ? _hoveredMonthIndex : list.Count - 1;

            // Component 3.3.3: Detail-Readout oben rechts (zeigt den aktiven Monat mit Vorjahr im Gewinn).
            UpdateReadoutBadge(list[activeIndex], showExpenses, showCompare);

            // Component 3.3.3.1: Raw max aus Umsatz, Ausgaben, Gewinn und Vorjahresgewinn (jeweils falls aktiv).
            double rawMax = 500; // Minimum
            // Revenue always sets the scale. Expenses, profit and previous-year profit count only
            // when shown. Profits use absolute values because they can be negative and are drawn
            // below zero on the same symmetric scale.
            foreach (var d in list)
            {
                rawMax = Math.Max(rawMax, d.RevenueValue);
                if (showExpenses) rawMax = Math.Max(rawMax, d.ExpenseValue);
                if (showProfitLine) rawMax = Math.Max(rawMax, Math.Abs(d.ProfitValue));
                if (showCompare) rawMax = Math.Max(rawMax, Math.Abs(d.LastYearProfitValue));
            }

            double scaleMax = ComputeNiceSymmetricMax(rawMax);

            // The three axis labels are optional elements and are skipped if not present.
            if (TxtChartScaleTop != null) TxtChartScaleTop.Text = $"+{scaleMax:N0} €";
            if (TxtChartScaleZero != null) TxtChartScaleZero.Text = "0 €";
            if (TxtChartScaleBottom != null) TxtChartScaleBottom.Text = $"−{scaleMax:N0} €";

            // 12px oben und 30px unten für die Monatsbeschriftung reservieren.
            double plotH = Math.Max(40, h - 12 - 30);
            double halfH = plotH / 2.0;
            double zeroY = 12 + halfH;

            // Farben und Rasterlinien.
            var stroke = TryFindResource("ControlStrokeColorDefaultBrush") as System.Windows.Media.Brush
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 148, 163, 184));
            var fgTitle = TryFindResource("TextFillColorPrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
            var fgSub = TryFindResource("TextFillColorSecondaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
            var canvasFill = TryFindResource("ControlFillColorDefaultBrush") as System.Windows.Media.Brush
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 36, 40));

            // Dashed guide at the +scaleMax level; the next line marks −scaleMax.
            FinanceChartCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = 12, X2 = w, Y2 = 12,
                Stroke = stroke, StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 4 }, Opacity = 0.55, IsHitTestVisible = false
            });
            FinanceChartCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = 12 + plotH, X2 = w, Y2 = 12 + plotH,
                Stroke = stroke, StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 4 }, Opacity = 0.55, IsHitTestVisible = false
            });

            double colW = w / list.Count;
            // The bar width is 34% of the column, clamped to 12..22 pixels. A 50-pixel column
            // gives 17; a 20-pixel column gives 12.
            double pillarW = Math.Clamp(colW * 0.34, 12.0, 22.0);

            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                bool active = i == activeIndex;

                // Slots get narrower padding when there are more than 6 months. The slot width
                // never drops below 8 pixels.
                double slotPad = list.Count > 6 ? 3 : 5;
                double slotX = colW * i + slotPad;
                double slotW = Math.Max(8, colW - slotPad * 2);
                double centerX = colW * i + colW / 2.0;

                // Slot-Hintergrund je Monat (mit Tooltip).
                var slot = new Border
                {
                    Width = slotW, Height = Math.Max(20, h - 30 - 2),
                    CornerRadius = new CornerRadius(7),
                    Background = active ? BrushSlotHover : BrushSlotIdle,
                    BorderBrush = active ? BrushSlotHoverBorder : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    ToolTip = item.ToolTipText
                };
                // Slots are the only hit-testable chart elements. Bars, lines, dots and labels
                // disable hit testing so the pointer reaches the slot's tooltip and the canvas
                // mouse events.
                Canvas.SetLeft(slot, slotX); Canvas.SetTop(slot, 4);
                FinanceChartCanvas.Children.Add(slot);

                // A vertical dashed guide marks the centre of the active column.
                if (active)
                    FinanceChartCanvas.Children.Add(new System.Windows.Shapes.Line
                    { X1 = centerX, Y1 = 12, X2 = centerX, Y2 = 12 + plotH,
                      Stroke = stroke, StrokeThickness = 1, StrokeDashArray = new System.Windows.Media.DoubleCollection { 2, 3 },
                      Opacity = 0.65, IsHitTestVisible = false });

                // Umsatz-Balken (nach oben).
                if (item.RevenueValue > 0)
                {
                    // Bar height is proportional to half the plot. Revenue 3000 with scaleMax 3500
                    // and halfH 129 gives about 110.6. The 4-pixel minimum keeps small positive
                    // values visible. Setting Top to zeroY − revH makes the bar grow upward from
                    // zero.
                    double revH = Math.Max(4, (item.RevenueValue / scaleMax) * halfH);
                    var revBar = new Border { Width = pillarW, Height = revH, Background = BrushRevenue,
                                              CornerRadius = new CornerRadius(4, 4, 0, 0), Opacity = 0.9, IsHitTestVisible = false };
                    Canvas.SetLeft(revBar, centerX - pillarW / 2); Canvas.SetTop(revBar, zeroY - revH);
                    FinanceChartCanvas.Children.Add(revBar);
                }

                // Ausgaben-Balken (nach unten), sobald die Ausgaben angezeigt werden.
                if (showExpenses && item.ExpenseValue > 0)
                {
                    // Expense bars mirror revenue bars downward. They start one pixel below zeroY
                    // to clear the zero line, and only positive values are drawn.
                    double expH = Math.Max(4, (item.ExpenseValue / scaleMax) * halfH);
                    var expBar = new Border { Width = pillarW, Height = expH, Background = BrushExpense,
                                              CornerRadius = new CornerRadius(0, 0, 4, 4), Opacity = 0.88, IsHitTestVisible = false };
                    Canvas.SetLeft(expBar, centerX - pillarW / 2); Canvas.SetTop(expBar, zeroY + 1);
                    FinanceChartCanvas.Children.Add(expBar);
                }

                // The label spans the whole column and is centred, so it lines up with the bars
                // without measuring text.
                var lbl = new System.Windows.Controls.TextBlock { Text = item.Month, Width = colW, TextAlignment = TextAlignment.Center,
                                          FontSize = 12, FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
                                          Foreground = active ? fgTitle : fgSub, IsHitTestVisible = false };
                Canvas.SetLeft(lbl, colW * i); Canvas.SetTop(lbl, h - 22);
                FinanceChartCanvas.Children.Add(lbl);
            }

            // Added after the bars because Canvas draws children in insertion order, so the zero
            // line sits on top of them.
            FinanceChartCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = zeroY, X2 = w, Y2 = zeroY,
                Stroke = fgSub, StrokeThickness = 1.4, Opacity = 0.45, IsHitTestVisible = false
            });

            // Maps a value to a Y position: zeroY − value/scaleMax*halfH, kept within
            // 10..plotH+14. With zeroY 141, halfH 129 and scaleMax 3500, a value of −1000 maps to
            // about 177.9.
            double CY(double val) => Math.Clamp(zeroY - (val / scaleMax) * halfH, 10, 12 + plotH + 2);

            // The previous-year curve is added before the profit curve so the profit line is drawn
            // over it.
            if (showCompare)
            {
                var pts = list.Select((d, i) => new System.Windows.Point(colW * i + colW / 2.0, CY(d.LastYearProfitValue))).ToList();
                FinanceChartCanvas.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = BuildSmoothCurveGeometry(pts),
                    Stroke = BrushPrevYear, StrokeThickness = 2,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false
                });
                for (int i = 0; i < pts.Count; i++)
                {
                    // The active month gets a larger dot. Previous-year dots are hollow, filled
                    // with the canvas background colour.
                    double dotR = (i == activeIndex) ? 4.8 : 3.3;
                    var dot = new System.Windows.Shapes.Ellipse
                    { Width = dotR * 2, Height = dotR * 2, Fill = canvasFill, Stroke = BrushPrevYear, StrokeThickness = 1.8, IsHitTestVisible = false };
                    Canvas.SetLeft(dot, pts[i].X - dotR); Canvas.SetTop(dot, pts[i].Y - dotR);
                    FinanceChartCanvas.Children.Add(dot);
                }
            }

            if (showProfitLine)
            {
                var pts = list.Select((d, i) => new System.Windows.Point(colW * i + colW / 2.0, CY(d.ProfitValue))).ToList();
                FinanceChartCanvas.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = BuildSmoothCurveGeometry(pts),
                    Stroke = BrushProfit, StrokeThickness = 2.8,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false
                });
                for (int i = 0; i < pts.Count; i++)
                {
                    // Profit dots are filled green or red by sign and outlined in the canvas
                    // colour to stand out against the curve.
                    double dotR = i == activeIndex ? 5.6 : 3.8;
                    var dot = new System.Windows.Shapes.Ellipse
                    { Width = dotR * 2, Height = dotR * 2, Fill = list[i].ProfitValue >= 0 ? BrushProfit : BrushExpense, Stroke = canvasFill, StrokeThickness = 1.8, IsHitTestVisible = false };
                    Canvas.SetLeft(dot, pts[i].X - dotR); Canvas.SetTop(dot, pts[i].Y - dotR);
                    FinanceChartCanvas.Children.Add(dot);
                }
            }
        }

        private void UpcomingAppointment_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double clicks only. The item's DataContext is passed to the command.
            if (e.ClickCount == 2 && sender is System.Windows.FrameworkElement fe && fe.DataContext is AppointmentDisplayModel model)
            {
                ViewModel.ShowAppointmentDetailsCommand.Execute(model);
                // Preview events tunnel down from the root, so an enclosing card handler sees this
                // click first. The card handler skips list items on the Appointments card so that
                // this handler receives the double click.
                e.Handled = true;
            }
        }

        private void DashboardCard_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The card's Tag names where a double click navigates; cards without a string Tag are
            // ignored.
            if (e.ClickCount == 2 && sender is System.Windows.FrameworkElement fe &&
                fe.Tag is string target)
            {
                // Walk up the visual tree to check whether the actual double-click originated
                // from an interactive element (button, textbox, combobox, list item).
                // If so, those controls must see the event and handle it themselves.
                System.Windows.DependencyObject? origin = e.OriginalSource as System.Windows.DependencyObject;
                // Walks up from the element actually clicked toward the card itself. It stops
                // early, leaving the event unhandled, if an interactive control lies on that path.
                while (origin != null && !ReferenceEquals(origin, fe))
                {
                    if (origin is ButtonBase         ||
                        origin is TextBoxBase        ||
                        origin is System.Windows.Controls.Primitives.ScrollBar ||
                        origin is System.Windows.Controls.ComboBox   ||
                        origin is System.Windows.Controls.ComboBoxItem)
                        return; // Let inner controls handle it

                    // For list items (Appointments), double-clicking opens the details dialog directly.
                    if (target == "Appointments" && origin is System.Windows.Controls.ListBoxItem)
                        return;

                    // Uses GetParentObject because text elements such as a Run are not Visuals,
                    // and VisualTreeHelper.GetParent rejects non-Visual objects.
                    origin = GetParentObject(origin);
                }

                // Services are resolved from the application container at click time, not
                // injected.
                var nav = App.Services.GetRequiredService<Wpf.Ui.INavigationService>();
                
                void OpenAccounting(int tab)
                {
                    var vm = App.Services.GetRequiredService<ViewModels.Pages.AccountingViewModel>();
                    // The tab index is set on the container's view model before navigating, so it
                    // is in place when the page is shown, provided the page uses that same
                    // instance.
                    vm.SelectedTabIndex = tab;
                    nav.Navigate(typeof(AccountingPage));
                }

                switch (target)
                {
                    case "Statistics":    nav.Navigate(typeof(StatisticsPage)); break;
                    case "Expenses":      OpenAccounting(3); break;
                    case "OpenInvoices":  OpenAccounting(1); break;
                    case "Patients":      nav.Navigate(typeof(PatientsPage));   break;
                    case "Todos":         nav.Navigate(typeof(TodosPage));      break;
                    case "Appointments":  nav.Navigate(typeof(AppointmentsPage)); break;
                    // Unknown targets return without setting Handled, so the click continues to
                    // other handlers.
                    default: return;
                }

                e.Handled = true;
            }
        }

        internal static System.Windows.DependencyObject? GetParentObject(System.Windows.DependencyObject d)
        {
            // Visual and Visual3D objects use the visual tree; anything else, such as content
            // elements, falls back to the logical tree. Either call can return null at the root,
            // which ends the caller's loop.
            if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                return System.Windows.Media.VisualTreeHelper.GetParent(d);
            return System.Windows.LogicalTreeHelper.GetParent(d);
        }

        private void NewTodo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                var box = sender as Wpf.Ui.Controls.TextBox;
                // Empty or whitespace-only text is ignored, as is a sender that is not this text
                // box type. CanExecute is checked with the same text that will be executed.
                if (box != null && !string.IsNullOrWhiteSpace(box.Text) &&
                    ViewModel.AddTodoCommand.CanExecute(box.Text))
                {
                    ViewModel.AddTodoCommand.Execute(box.Text);
                    // The box is cleared only after a successful Execute, so rejected input stays
                    // editable.
                    box.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Counts clicks since _firstHeartClickTime to open a hidden overlay.
        /// </summary>
        private int _heartClickCount = 0;
        private DateTime _firstHeartClickTime = DateTime.MinValue;
        /// <summary>
        /// One Random per page, used to pick a fact index.
        /// </summary>
        private readonly Random _random = new Random();

        /// <summary>
        /// Facts shown in the overlay; any index from 0 to Length − 1 can be chosen.
        /// </summary>
        private readonly string[] _funFacts = new string[]
        {
            "Die Rinde der Silberweide enthält Salicin, den natürlichen Vorläufer der Acetylsalicylsäure (Aspirin). Schon in der Antike wurde sie gegen Schmerzen und Fieber gekaut!",
            "Rosmarin (Rosmarinus officinalis) bedeutet übersetzt 'Tau des Meeres'. Er wirkt anregend auf den Kreislauf und stärkt traditionell das Gedächtnis.",
            "Der Begriff 'Apotheke' stammt vom griechischen Wort 'apotheca', was wörtlich übersetzt schlicht 'Lagerraum' bedeutet.",
            "Pfefferminze gilt als das 'Bauchkraut' schlechthin. Ihre ätherischen Öle entspannen die glatte Muskulatur im Magen-Darm-Trakt fast sofort.",
            "Wegerich-Gewächse (wie der Spitzwegerich) gelten als das 'Pflaster der Natur'. Zerkaute Blätter helfen im Freien sofort gegen Insektenstiche.",
            "Ingwertee wärmt nicht nur, sondern enthält Gingerole, die strukturell dem Aspirin ähneln und schmerzstillend wirken können.",
            "Lavendel beruhigt nicht nur, sondern hat auch antiseptische Eigenschaften. Römische Soldaten nutzten ihn zur Wundversorgung.",
            "Die Brennnessel war 2022 die 'Heilpflanze des Jahres'. Sie ist ein echtes Kraftpaket voller Eisen, Vitamin C und pflanzlichem Eiweiß.",
            "Honig wurde schon vor über 5.000 Jahren als Heilmittel zur Wundheilung eingesetzt, da er leicht antibakteriell wirkt und Feuchtigkeit bindet.",
            "Echte Kamille (Matricaria chamomilla) erkennt man an ihrem hohlen Blütenboden. Ist er markig gefüllt, handelt es sich meist um die Hundskamille!",
            "Johanniskraut (Hypericum perforatum) speichert die Kraft der Sonne. Wenn man die gelben Blüten zerreibt, tritt ein roter Saft (Hypericin) aus.",
            "Knoblauch wird seit Jahrtausenden genutzt. Beim Bau der Cheops-Pyramide bekamen die Arbeiter Knoblauchrationen, um bei Kräften zu bleiben.",
            "Der Name 'Ringelblume' (Calendula) leitet sich von den ringelförmigen Samen ab. Sie ist eine der besten Wundheilpflanzen der Welt."
        };

        private void SecretLogo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click starts a new 20-second window when the count is zero or the previous window
            // has run out. For example, if the first click is at t = 0 and the thirtieth at t =
            // 18, the overlay opens; a click at t = 21 restarts the count at 1.
            if (_heartClickCount == 0 || (DateTime.Now - _firstHeartClickTime).TotalSeconds > 20)
            {
                _heartClickCount = 1;
                _firstHeartClickTime = DateTime.Now;
            }
            else
            {
                _heartClickCount++;
                if (_heartClickCount >= 30)
                {
                    if ((DateTime.Now - _firstHeartClickTime).TotalSeconds <= 20)
                    {
                        // The count is reset before showing the overlay, so the next click starts
                        // a new window.
                        _heartClickCount = 0;
                        string fact = _funFacts[_random.Next(_funFacts.Length)];
                        TxtFunFact.Text = fact;
                        EasterEggOverlay.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }

        private void InnerScroll_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            ScrollViewer? sv = sender as ScrollViewer;
            // If the handler is attached to a container rather than a ScrollViewer, the first
            // ScrollViewer found among its descendants is scrolled.
            if (sv == null && sender is System.Windows.DependencyObject dObj) 
            {
                sv = FindVisualChild<ScrollViewer>(dObj);
            }
            
            if (sv != null)
            {
                // If no ScrollViewer is found, the event is left unhandled and scrolls the normal
                // way.
                PraxismanagerV2.Helpers.SmoothScrollHelper.DoSmoothScroll(sv, e);
                if (!e.Handled) e.Handled = true; // Prevent propagation to parent (causing triple scroll)
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree. It checks each child before that child's
        /// descendants and earlier siblings before later ones. It returns the first match, or null.
        /// The parent itself is never tested.
        /// </summary>
        private static T?  FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                    
                T? childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null) return childOfChild;
            }
            return null;
        }

        private void CloseEasterEgg_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only hides the overlay; the click counter was already reset when it opened.
            EasterEggOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}

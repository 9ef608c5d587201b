/*
 * Builds an on-screen and printable timeline of a patient's life events. The constructor fills the
 * header from the patient and hands the events to BuildTimelineVisuals. That method sorts every
 * event into one of six fixed categories by keyword and draws one horizontal row per category onto
 * DrawCanvas. Each row has an age axis in steps of five, one dot per distinct event age, and text
 * bubbles shifted until they no longer overlap. PageScaleTransform zooms the preview: it is set
 * once after the first render to fit the window width, then changed by the buttons or Ctrl+wheel,
 * while a left-button drag pans the scroll viewer. Printing strips zoom, effect and margin from
 * PaperBorder, rescales it to the printable area, prints, and restores the screen layout in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input; 
using System.Printing;
using PraxismanagerV2.Core.Models;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TimelinePrintWindow : FluentWindow
    {
        /// <summary>
        /// The patient passed to the constructor; only the constructor reads it.
        /// </summary>
        private PatientEntity _patient;
        /// <summary>
        /// Together with _isDragging this tracks a pan drag: set on left button down, updated on
        /// every move and cleared again in EndDrag.
        /// </summary>
        private Point? _lastMousePosition;
        private bool _isDragging;

        /// <summary>
        /// Order matters here: the header is filled and currentAge computed before
        /// BuildTimelineVisuals, because the axis length depends on that age.
        /// </summary>
        public TimelinePrintWindow(PatientEntity patient, List<TimelineEventModel> events, List<TimelineColumnModel> columns, string hauptbeschwerde = "NaturaTrack", string nebenbeschwerde = "")
        {
            InitializeComponent();
            
            // The main window is only made the owner when it exists and is not this window itself,
            // since WPF does not allow a window to own itself.
            if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow != this)
            {
                this.Owner = System.Windows.Application.Current.MainWindow;
            }

            // --- TRICK: STARTE GANZ KURZ MAXIMIERT! ---
            // Ohne diesen Trick weiß das Fenster beim ersten Laden nicht, dass es auf den Bildschirm passen soll,
            // und rechnet mit seinen internen 270px, was den Zoom kaputt macht.
            this.WindowState = WindowState.Maximized;

            _patient = patient;

            // Sobald das Fenster visuell geladen (gerendert) ist, berechnen wir den perfekten Zoom,
            // damit das A4 Blatt in den sichtbaren Bereich passt!
            this.ContentRendered += (s, e) => 
            {
                // When the viewer has no width yet, no zoom is applied here and the scale stays at
                // whatever the XAML sets.
                if (MainScrollViewer.ActualWidth > 0)
                {
                    // Breite des A4-Blatts (quer) in px bei 96 DPI
                    double paperWidthPx = 1122; 
                    
                    // Puffer von 80px, damit eine kleine Lücke bleibt
                    double availableWidth = MainScrollViewer.ActualWidth - 80;
                    
                    // Example: ActualWidth 1000 gives (1000 - 80) / 1122 ≈ 0.82, so the page opens
                    // at 82%; on a 2000 px wide viewer the result of about 1.71 is capped to 1.5.
                    double perfectZoom = availableWidth / paperWidthPx;
                    
                    // Begrenzung auf eine sinnvolle Startgröße (falls auf einem riesigen Monitor alles zu klein wird)
                    if (perfectZoom > 1.5) perfectZoom = 1.5;
                    // The 0.30 floor matches ApplyZoomAbsolute, but the 1.5 cap only limits the
                    // start zoom; buttons and the wheel can still go up to 3.0.
                    if (perfectZoom < 0.30) perfectZoom = 0.30;
                    
                    ApplyZoomAbsolute(perfectZoom);
                }
            };

            // Without a birthday currentAge stays 0, which BuildTimelineVisuals treats as unknown
            // and answers with a 50-year axis.
            int currentAge = 0;
            if (_patient.Geburtstag != null)
            {
                var age = DateTime.Today - _patient.Geburtstag.Value;
                // Age is elapsed days divided by 365.25 to roughly allow for leap years, then
                // truncated; 12,000 days gives 32.85, shown as 32.
                currentAge = (int)(age.TotalDays / 365.25);
                txtPatientMeta.Text = $"Geburtsdatum: {_patient.Geburtstag.Value:dd.MM.yyyy}     Alter: {currentAge}";
            }
            else
            {
                txtPatientMeta.Text = "Geburtsdatum: Unbekannt";
            }

            // Header Texte füllen
            txtPatientName.Text = $"{_patient.Vorname} {_patient.Nachname}";
            txtDate.Text = $"Gedruckt am: {DateTime.Today:dd.MM.yyyy}";
            // An empty text or the value "Zeitstrahl" falls back to "NaturaTrack", the same as the
            // parameter's default.
            txtHauptbeschwerde.Text = string.IsNullOrWhiteSpace(hauptbeschwerde) || hauptbeschwerde == "Zeitstrahl" ? "NaturaTrack" : hauptbeschwerde;
            // A null or blank secondary complaint becomes an empty string, so the header field is
            // simply left blank.
            txtNebenbeschwerde.Text = string.IsNullOrWhiteSpace(nebenbeschwerde) ? "" : nebenbeschwerde;

            BuildTimelineVisuals(events, currentAge);
        }

        /// <summary>
        /// Explicit bracket tags are checked first, so an event text containing "[lebensstil" lands
        /// in Lebensstil even if it also holds keywords. After that, keyword substrings are tested
        /// group by group and the first match wins; empty text or no match gives Lebensstil. Each
        /// returned string must equal an entry of the categories list in BuildTimelineVisuals, or
        /// that event would never be drawn.
        /// </summary>
        private string GetCategory(string eventText)
        {
            if (string.IsNullOrWhiteSpace(eventText)) return "Lebensstil";

            // Lowercasing once lets every check below use lowercase patterns, including the
            // umlauts; e.g. "Knie-OP 2010" becomes "knie-op 2010" and matches "-op".
            string lowerText = eventText.ToLower();

            if (lowerText.Contains("[psychische belastungen")) return "psychische Belastungen / Traumata";
            if (lowerText.Contains("[körperliche erkrankungen")) return "körperliche Erkrankungen";
            if (lowerText.Contains("[operationen / unfälle")) return "Operationen / Unfälle";
            if (lowerText.Contains("[hormone / immunsystem")) return "Hormone / Immunsystem";
            if (lowerText.Contains("[toxine / impfungen")) return "Toxine / Impfungen / Medikamente";
            if (lowerText.Contains("[lebensstil")) return "Lebensstil";

            // The psychological keywords run before all others, so "Sturz mit Angst" goes here via
            // "angst" and never reaches the "sturz" check on the next line.
            if (lowerText.Contains("stress") || lowerText.Contains("tod") || lowerText.Contains("angst") || lowerText.Contains("psyche") || lowerText.Contains("trauma") || lowerText.Contains("burnout") || lowerText.Contains("trauer")) return "psychische Belastungen / Traumata";
            // The variants "op ", "-op" and " op" catch the abbreviation OP written as its own
            // word or hyphenated.
            if (lowerText.Contains("op ") || lowerText.Contains("-op") || lowerText.Contains(" op") || lowerText.Contains("operation") || lowerText.Contains("bruch") || lowerText.Contains("sturz") || lowerText.Contains("unfall")) return "Operationen / Unfälle";
            if (lowerText.Contains("hormon") || lowerText.Contains("schilddrüse") || lowerText.Contains("zyklus") || lowerText.Contains("schwanger") || lowerText.Contains("geburt") || lowerText.Contains("wechseljahre")) return "Hormone / Immunsystem";
            if (lowerText.Contains("impfung") || lowerText.Contains("toxin") || lowerText.Contains("medikament") || lowerText.Contains("antibiotika") || lowerText.Contains("rauch") || lowerText.Contains("pille") || lowerText.Contains("biss")) return "Toxine / Impfungen / Medikamente";
            if (lowerText.Contains("krank") || lowerText.Contains("schmerz") || lowerText.Contains("entzündung") || lowerText.Contains("rheuma") || lowerText.Contains("blutdruck") || lowerText.Contains("diabetes")) return "körperliche Erkrankungen";

            return "Lebensstil";
        }

        /// <summary>
        /// Returns the diagonal gradient for the row label and end circle, the solid line color for
        /// dots, bubble borders and connectors, and the light color used for the row's base line.
        /// Any unknown category gets the green default set, which is also the one Lebensstil uses.
        /// </summary>
        private (LinearGradientBrush, SolidColorBrush, SolidColorBrush) GetCategoryColors(string category)
        {
            Color c1, c2, lineColor, bubbleBg;
            switch (category)
            {
                case "psychische Belastungen / Traumata": c1 = (Color)ColorConverter.ConvertFromString("#8B5CF6"); c2 = (Color)ColorConverter.ConvertFromString("#5B21B6"); lineColor = (Color)ColorConverter.ConvertFromString("#7C3AED"); bubbleBg = (Color)ColorConverter.ConvertFromString("#DDD6FE"); break;
                case "körperliche Erkrankungen": c1 = (Color)ColorConverter.ConvertFromString("#EF4444"); c2 = (Color)ColorConverter.ConvertFromString("#B91C1C"); lineColor = (Color)ColorConverter.ConvertFromString("#DC2626"); bubbleBg = (Color)ColorConverter.ConvertFromString("#FECACA"); break;
                case "Operationen / Unfälle": c1 = (Color)ColorConverter.ConvertFromString("#8D6E63"); c2 = (Color)ColorConverter.ConvertFromString("#5D4037"); lineColor = (Color)ColorConverter.ConvertFromString("#795548"); bubbleBg = (Color)ColorConverter.ConvertFromString("#D7CCC8"); break;
                case "Hormone / Immunsystem": c1 = (Color)ColorConverter.ConvertFromString("#0EA5E9"); c2 = (Color)ColorConverter.ConvertFromString("#0369A1"); lineColor = (Color)ColorConverter.ConvertFromString("#0284C7"); bubbleBg = (Color)ColorConverter.ConvertFromString("#BAE6FD"); break;
                case "Toxine / Impfungen / Medikamente": c1 = (Color)ColorConverter.ConvertFromString("#F59E0B"); c2 = (Color)ColorConverter.ConvertFromString("#B45309"); lineColor = (Color)ColorConverter.ConvertFromString("#D97706"); bubbleBg = (Color)ColorConverter.ConvertFromString("#FDE68A"); break;
                default: c1 = (Color)ColorConverter.ConvertFromString("#5A8F69"); c2 = (Color)ColorConverter.ConvertFromString("#3A5A40"); lineColor = (Color)ColorConverter.ConvertFromString("#4A7C59"); bubbleBg = (Color)ColorConverter.ConvertFromString("#C8E6C9"); break;
            }

            var gradient = new LinearGradientBrush(c1, c2, new Point(0, 0), new Point(1, 1));
            var dotBrush = new SolidColorBrush(lineColor);
            var bubbleBrush = new SolidColorBrush(bubbleBg);

            return (gradient, dotBrush, bubbleBrush);
        }

        /// <summary>
        /// Example for the axis length: patient 37 with a latest event at 42 gives 42, rounded up
        /// to 45; age 0 and no events gives 50; patient 12 gives 15, raised to the minimum of 20.
        /// </summary>
        private void BuildTimelineVisuals(List<TimelineEventModel> events, int patientAge)
        {
            DrawCanvas.Children.Clear();
            int maxAge = patientAge > 0 ? patientAge : 50;
            
            if (events.Any())
            {
                // The axis is stretched to the latest event so that no dot lands right of the axis
                // end.
                int maxEventAge = events.Max(e => e.CalculatedAge);
                if (maxEventAge > maxAge) maxAge = maxEventAge;
            }
            
            // Rounding up to a multiple of 5 makes the last five-year tick fall exactly on the
            // axis end.
            maxAge = (int)(Math.Ceiling(maxAge / 5.0) * 5);
            if (maxAge < 20) maxAge = 20;

            // Fixed row order; every row is drawn even when it holds no events.
            List<string> categories = new List<string>
            {
                "psychische Belastungen / Traumata",
                "körperliche Erkrankungen",
                "Operationen / Unfälle",
                "Hormone / Immunsystem",
                "Toxine / Impfungen / Medikamente",
                "Lebensstil"
            };

            // Events are grouped by the category string, so the keys match the list above exactly.
            var grouped = events.GroupBy(e => GetCategory(e.Event)).ToDictionary(g => g.Key, g => g.ToList());

            // Each row is 105 px tall and the axis runs from x 150 to 1050; with six rows the
            // canvas ends up 6 × 105 + 30 = 660 px high.
            double yOffset = 0;
            double rowHeight = 105;
            double startX = 150; 
            double endX = 1050;

            DrawCanvas.Width = 1060;

            foreach (var cat in categories)
            {
                var catEvents = grouped.ContainsKey(cat) ? grouped[cat].ToList() : new List<TimelineEventModel>();
                DrawCategoryRow(cat, catEvents, yOffset, maxAge, startX, endX);
                yOffset += rowHeight;
            }

            DrawCanvas.Height = yOffset + 30; 
        }

        /// <summary>
        /// Draws one row in this stacking order: grid lines at z 0, connectors at 1, ticks and age
        /// labels at 2, bubbles at 5 and dots at 10. The axis sits 55 px below the row's top.
        /// </summary>
        private void DrawCategoryRow(string category, List<TimelineEventModel> events, double yOffset, int maxAge, double startX, double endX)
        {
            double centerY = yOffset + 55; 
            var (gradient, dotBrush, bubbleBrush) = GetCategoryColors(category);

            // The 130 px wide label starts at x 5, so it ends before the axis begins at x 150.
            var catLabel = new Border { Background = gradient, CornerRadius = new System.Windows.CornerRadius(6), Padding = new Thickness(8, 5, 8, 5), Width = 130, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var catText = new System.Windows.Controls.TextBlock { Text = category, FontSize = 9.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brushes.White, TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center };
            catLabel.Child = catText;
            System.Windows.Controls.Canvas.SetLeft(catLabel, 5);
            System.Windows.Controls.Canvas.SetTop(catLabel, centerY - 18);
            DrawCanvas.Children.Add(catLabel);

            // The base line uses the light bubble color at 6 px, so the white ticks drawn later
            // stand out on it.
            var baseLine = new Line { X1 = startX, Y1 = centerY, X2 = endX, Y2 = centerY, Stroke = bubbleBrush, StrokeThickness = 6 };
            DrawCanvas.Children.Add(baseLine);

            // A small circle marks the axis end at endX.
            var arrow = new Ellipse { Width = 14, Height = 14, Fill = gradient, Stroke = Brushes.White, StrokeThickness = 2 };
            System.Windows.Controls.Canvas.SetLeft(arrow, endX - 7);
            System.Windows.Controls.Canvas.SetTop(arrow, centerY - 7);
            DrawCanvas.Children.Add(arrow);

            // Leaving 10 px before endX keeps the highest age left of the end circle: 1050 - 150 -
            // 10 = 890, so age 45 on a 45-year axis lands at x 1040.
            double timelineWidth = endX - startX - 10;

            // maxAge is always at least 20 and a multiple of 5, so the loop never divides by zero
            // and its last tick sits exactly at maxAge.
            for (int age = 0; age <= maxAge; age += 5)
            {
                // Example: age 10 on a 45-year axis gives 150 + 10 / 45 × 890 ≈ 347.8.
                double xPos = startX + ((double)age / maxAge) * timelineWidth;

                // Grid lines run from yOffset + 5 to yOffset + 115, which is 10 px past the 105 px
                // row height.
                var gridLine = new Line { X1 = xPos, Y1 = yOffset + 5, X2 = xPos, Y2 = yOffset + 115, Stroke = new SolidColorBrush(Color.FromRgb(229, 231, 235)), StrokeThickness = 1 };
                gridLine.StrokeDashArray = new DoubleCollection { 4, 4 };
                System.Windows.Controls.Panel.SetZIndex(gridLine, 0);
                DrawCanvas.Children.Add(gridLine); 

                var tick = new Line { X1 = xPos, Y1 = centerY - 4, X2 = xPos, Y2 = centerY + 4, Stroke = Brushes.White, StrokeThickness = 2 };
                System.Windows.Controls.Panel.SetZIndex(tick, 2);
                DrawCanvas.Children.Add(tick);

                var label = new System.Windows.Controls.TextBlock { Text = age.ToString(), FontSize = 9, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)), Background = Brushes.White };
                // Measuring first gives the label's width, so it can be centered under its tick.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                System.Windows.Controls.Canvas.SetLeft(label, xPos - label.DesiredSize.Width / 2);
                System.Windows.Controls.Canvas.SetTop(label, centerY + 8);
                System.Windows.Controls.Panel.SetZIndex(label, 2);
                DrawCanvas.Children.Add(label);
            }

            // Events with the same age share one dot; in ascending age order, even-indexed groups
            // put their bubbles above the axis and odd-indexed ones below.
            var groupedByAge = events.GroupBy(e => e.CalculatedAge).OrderBy(g => g.Key).ToList();
            // Collision rectangles are kept per row only, so bubbles are never checked against
            // those of other rows.
            var occupiedRects = new List<Rect>();
            
            for(int i = 0; i < groupedByAge.Count; i++)
            {
                var group = groupedByAge[i].ToList();
                // Every event in a group has the same age, so the first one fixes the dot's
                // position.
                double xDot = startX + ((double)group[0].CalculatedAge / maxAge) * timelineWidth;
                
                bool isTop = (i % 2 == 0);
                // Holds the outermost bubble edge of the group, which is where the connector line
                // ends.
                double farthestBubbleY = centerY; 

                foreach(var evt in group)
                {
                    // Event Text bereinigen (Tags entfernen)
                    string txt = evt.Event;
                    // The text is cut at the first '[' only when it is not the first character;
                    // text that starts with '[' keeps its tag.
                    int tagIndex = txt.IndexOf('[');
                    if (tagIndex > 0)
                    {
                        txt = txt.Substring(0, tagIndex).Trim();
                    }
                    // Sicherheitshalber Anmerkungen auch entfernen, falls sie nicht als Tag sondern in Text sind
                    int annotationIndex = txt.IndexOf("Anmerkung:", StringComparison.OrdinalIgnoreCase);
                    // The same rule applies to "Anmerkung:", matched regardless of case.
                    if (annotationIndex > 0)
                    {
                        txt = txt.Substring(0, annotationIndex).Trim();
                    }
                    // Example: "Knie-OP - [Operationen / Unfälle]" is cut to "Knie-OP -" and
                    // trimmed here to "Knie-OP".
                    txt = txt.TrimEnd('\r', '\n', ' ', '-');

                    var bubble = new Border { Background = Brushes.White, BorderBrush = dotBrush, BorderThickness = new Thickness(1.5), CornerRadius = new System.Windows.CornerRadius(4), Padding = new Thickness(6, 4, 6, 4) };
                    var textBlock = new System.Windows.Controls.TextBlock { Text = txt, FontSize = 8.5, FontFamily = new FontFamily("Segoe UI Light"), Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)), TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 110, TextAlignment = System.Windows.TextAlignment.Center };
                    bubble.Child = textBlock;

                    // Measuring against 110 px wraps the text and yields the bubble height used
                    // for stacking.
                    bubble.Measure(new Size(110, double.PositiveInfinity));
                    double bubbleW = bubble.DesiredSize.Width;
                    double bubbleH = bubble.DesiredSize.Height;
                    double textX = xDot - (bubbleW / 2);
                    // Bubbles are centered on the dot but kept between x 140 and a right edge of
                    // 1080, which lets them reach 20 px past the 1060 px canvas width.
                    if (textX < startX - 10) textX = startX - 10; 
                    if (textX + bubbleW > endX + 30) textX = endX + 30 - bubbleW;
                    
                    // Top bubbles end 12 px above the axis and bottom bubbles start 12 px below
                    // it.
                    double textY = isTop ? centerY - 12 - bubbleH : centerY + 12;
                    double stepY = isTop ? -6 : 6;

                    // Überlappungen vermeiden: Blase so lange verschieben, bis sie frei ist
                    var testRect = new Rect(textX - 2, textY - 2, bubbleW + 4, bubbleH + 4);
                    int attempts = 0;
                    // Each attempt moves the bubble 6 px further from the axis, with at most 100
                    // attempts (600 px); after that it is placed where it stands and its rectangle
                    // is still recorded.
                    while (occupiedRects.Any(r => r.IntersectsWith(testRect)) && attempts < 100)
                    {
                        textY += stepY;
                        attempts++;
                        testRect = new Rect(textX - 2, textY - 2, bubbleW + 4, bubbleH + 4);
                    }
                    occupiedRects.Add(testRect);

                    System.Windows.Controls.Canvas.SetLeft(bubble, textX);
                    System.Windows.Controls.Canvas.SetTop(bubble, textY);
                    System.Windows.Controls.Panel.SetZIndex(bubble, 5); 
                    DrawCanvas.Children.Add(bubble);

                    // Remembers the top edge of the highest upper bubble, or the bottom edge of
                    // the lowest lower one, for the connector line.
                    if (isTop && textY < farthestBubbleY) farthestBubbleY = textY;
                    if (!isTop && textY + bubbleH > farthestBubbleY) farthestBubbleY = textY + bubbleH;
                }

                if (farthestBubbleY != centerY)
                {
                    // The connector starts 6 px off the axis, just outside the dot, and is drawn
                    // at half opacity.
                    var connLine = new Line { X1 = xDot, Y1 = isTop ? centerY - 6 : centerY + 6, X2 = xDot, Y2 = farthestBubbleY, Stroke = dotBrush, StrokeThickness = 1.5, Opacity = 0.5 };
                    System.Windows.Controls.Panel.SetZIndex(connLine, 1);
                    DrawCanvas.Children.Add(connLine);
                }

                // With z 10 the dot sits above the base line, the ticks and the connector.
                var dot = new Ellipse { Width = 10, Height = 10, Fill = dotBrush, Stroke = Brushes.White, StrokeThickness = 2 };
                System.Windows.Controls.Canvas.SetLeft(dot, xDot - 5);
                System.Windows.Controls.Canvas.SetTop(dot, centerY - 5);
                System.Windows.Controls.Panel.SetZIndex(dot, 10); 
                DrawCanvas.Children.Add(dot);
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            
            if (printDialog.PrintTicket != null)
            {
                // Landscape is preset before the dialog opens; the user can still change it there.
                printDialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
            }
            
            // Nothing happens unless the dialog is confirmed.
            if (printDialog.ShowDialog() == true)
            {
                // Original Werte sichern, um das Bildschirmlayout wiederherzustellen
                var oldLayoutTransform = PaperBorder.LayoutTransform;
                var oldEffect = PaperBorder.Effect;
                var oldMargin = PaperBorder.Margin;

                try
                {
                    // Alle Verzerrungen (Zoom) und Farbeffekte für den Druck entfernen!
                    PaperBorder.LayoutTransform = null;
                    PaperBorder.Effect = null;
                    PaperBorder.Margin = new Thickness(0);

                    double pW = printDialog.PrintableAreaWidth;
                    double pH = printDialog.PrintableAreaHeight;

                    // Sicherheitshalber Seite drehen, falls die Vorlage "Platzangepasst" quer erkennt
                    if (printDialog.PrintTicket.PageOrientation == PageOrientation.Landscape && pW < pH)
                    {
                        pW = printDialog.PrintableAreaHeight;
                        pH = printDialog.PrintableAreaWidth;
                    }

                    // 1. Aktuelle Größe ohne Skalierung messen (1122 x 793 px)
                    PaperBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Size desired = PaperBorder.DesiredSize;

                    // 2. Den perfekten Skalierungsfaktor für das Papier berechnen
                    double scaleX = pW / desired.Width;
                    double scaleY = pH / desired.Height;
                    double printScale = Math.Min(scaleX, scaleY);

                    // Skalierung anwenden, die Aspect-Ratio (Verhältnis) bleibt perfekt erhalten!
                    PaperBorder.LayoutTransform = new ScaleTransform(printScale, printScale);

                    // 3. Den Drucker zwingen, GENAU die angepasste Größe abzubilden (kein Streckzwang mehr)
                    var renderSize = new Size(pW, pH);
                    // Measuring and arranging at the page size places the scaled page at the
                    // origin before PrintVisual captures it.
                    PaperBorder.Measure(renderSize);
                    PaperBorder.Arrange(new Rect(0, 0, renderSize.Width, renderSize.Height));

                    printDialog.PrintVisual(PaperBorder, "NaturaTrack");
                }
                catch (Exception ex)
                {
                    // Any exception during layout or printing is reported in a dialog; the window
                    // stays open and the finally block still runs.
                    AppDialog.Show($"Der Druckvorgang konnte nicht abgeschlossen werden.\n\nMögliche Ursache: Die Datei (z. B. PDF) ist noch in einem anderen Programm geöffnet und kann nicht überschrieben werden. Bitte schließe die Datei und versuche es erneut.\n\nSystemmeldung: {ex.Message}", "Fehler beim Drucken", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                finally
                {
                    // Layout für das Bildschirmlayout (Zoom etc.) exakt wiederherstellen
                    PaperBorder.LayoutTransform = oldLayoutTransform;
                    PaperBorder.Effect = oldEffect;
                    PaperBorder.Margin = oldMargin;

                    // Measuring and arranging without limits, then calling UpdateLayout, makes the
                    // page reflow at its natural size instead of keeping the print size.
                    PaperBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    PaperBorder.Arrange(new Rect(new Point(0, 0), PaperBorder.DesiredSize));
                    PaperBorder.UpdateLayout();
                }
            }
        }

        #region ZOOM & PAN LOGIC (Smooth Rendering & Absolute Zoom)

        /// <summary>
        /// The Preview event fires before the child elements see the click, and capturing the mouse
        /// keeps move events arriving while the button is held.
        /// </summary>
        private void ScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _lastMousePosition = e.GetPosition(MainScrollViewer);
            _isDragging = true;
            MainScrollViewer.Cursor = System.Windows.Input.Cursors.ScrollAll;
            MainScrollViewer.CaptureMouse();
        }

        /// <summary>
        /// The content follows the mouse: moving 30 px to the right lowers HorizontalOffset by 30.
        /// </summary>
        private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && _lastMousePosition.HasValue)
            {
                Point currentPosition = e.GetPosition(MainScrollViewer);
                double deltaX = currentPosition.X - _lastMousePosition.Value.X;
                double deltaY = currentPosition.Y - _lastMousePosition.Value.Y;

                MainScrollViewer.ScrollToHorizontalOffset(MainScrollViewer.HorizontalOffset - deltaX);
                MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - deltaY);

                // Storing the new position makes each move's delta incremental instead of measured
                // from the drag start.
                _lastMousePosition = currentPosition;
            }
        }

        private void ScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag();
        }

        private void ScrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            EndDrag();
        }

        /// <summary>
        /// The _isDragging check lets both button-up and mouse-leave call this safely, even more
        /// than once.
        /// </summary>
        private void EndDrag()
        {
            if (_isDragging)
            {
                _isDragging = false;
                MainScrollViewer.ReleaseMouseCapture();
                _lastMousePosition = null;
                MainScrollViewer.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Only exact modifier matches count, so Ctrl+Shift does neither; with no modifier the
        /// event is left unhandled and the viewer scrolls vertically as usual.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                // Zoom direkt anwenden
                double zoomDelta = e.Delta / 120.0 * 0.15;
                ApplyZoomAbsolute(PageScaleTransform.ScaleX + zoomDelta);
                e.Handled = true;
            }
            else if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift)
            {
                // Shift+wheel scrolls sideways by the raw delta, 120 px per notch.
                MainScrollViewer.ScrollToHorizontalOffset(MainScrollViewer.HorizontalOffset - e.Delta);
                e.Handled = true;
            }
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The buttons step by 0.1, smaller than one wheel notch.
            ApplyZoomAbsolute(PageScaleTransform.ScaleX + 0.1);
        }

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ApplyZoomAbsolute(PageScaleTransform.ScaleX - 0.1);
        }

        /// <summary>
        /// Every zoom path ends here: the value is clamped to 0.30 to 3.0 and set on both axes, so
        /// the page keeps its aspect ratio.
        /// </summary>
        private void ApplyZoomAbsolute(double newZoom)
        {
            if (PageScaleTransform == null) return;

            if (newZoom < 0.30) newZoom = 0.30; 
            if (newZoom > 3.0) newZoom = 3.0;   

            PageScaleTransform.ScaleX = newZoom;
            PageScaleTransform.ScaleY = newZoom;

            if (TxtZoomLevel != null)
            {
                // The percentage is truncated, so 0.825 shows as 82%.
                TxtZoomLevel.Text = $"{(int)(newZoom * 100)}%";
            }
        }

        #endregion
    }
}

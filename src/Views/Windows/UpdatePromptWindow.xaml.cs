/*
 * Two update windows. UpdatePromptWindow asks whether to install a newer version, then runs a
 * caller-supplied update task and passes it a progress callback that turns percentages into
 * progress bar and text states. Its news button downloads a text over HTTP and shows it in an
 * UpdateNewsWindow. UpdateSplashWindow shows update progress: UpdateProgress only raises a target
 * value, and a 16 ms render timer eases the drawn value toward that target, creeping slowly while
 * no reports arrive. The eased value is drawn both as a bar and as a circular arc.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class UpdatePromptWindow : FluentWindow
    {
        /// <summary>
        /// Set to true as soon as the update button is clicked and never reset there, so it stays
        /// true even when the update task fails.
        /// </summary>
        public bool ShouldUpdate { get; private set; } = false;
        
        /// <summary>
        /// Set by the caller before the window is shown; it receives the progress reporter. If it
        /// is null, clicking update just closes the window with ShouldUpdate true.
        /// </summary>
        public Func<Action<int>, System.Threading.Tasks.Task>? OnUpdateConfirmed { get; set; }

        private string _serverVersion;

        public UpdatePromptWindow(string localVersion, string serverVersion)
        {
            InitializeComponent();
            _serverVersion = serverVersion;
            TxtVersionInfo.Text = $"Du nutzt momentan Version {localVersion} und es gibt Version {serverVersion}.\n\nDieses Update bringt neue Funktionen und Verbesserungen.\nMöchtest du das Update jetzt installieren?";
        }

        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            ShouldUpdate = true;
            // In das moderne Fortschritts-Layout umschalten
            ActionButtonsGrid.Visibility = Visibility.Collapsed;
            ProgressGrid.Visibility = Visibility.Visible;

            if (OnUpdateConfirmed != null)
            {
                // The reporter may be called from any thread, so BeginInvoke queues the UI change
                // without blocking the caller. Below 70 the bar is determinate, from 70 to 99 it
                // is indeterminate with the unpacking text, and at 100 or more it shows the final
                // text. For example, 42 sets the bar to 42 and 85 switches it to indeterminate.
                Action<int> progressAction = (int percent) =>
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        if (percent >= 70 && percent < 100)
                        {
                            // Entpackungs- und Prüfphase: auf Indeterminate umschalten, Text aktualisieren
                            if (!UpdateProgressBar.IsIndeterminate)
                            {
                                UpdateProgressBar.IsIndeterminate = true;
                            }
                            TxtProgressInfo.Text = $"Download abgeschlossen. Entpacke Dateien... {percent}%";
                        }
                        else if (percent < 70)
                        {
                            // Download-Phase: deterministisch
                            if (UpdateProgressBar.IsIndeterminate)
                            {
                                UpdateProgressBar.IsIndeterminate = false;
                            }
                            UpdateProgressBar.Value = percent;
                            TxtProgressInfo.Text = $"Download & Verarbeitung... {percent}%";
                        }
                        else
                        {
                            // Final Phase vor dem Apply-Neustart
                            if (!UpdateProgressBar.IsIndeterminate)
                            {
                                UpdateProgressBar.IsIndeterminate = true;
                            }
                            TxtProgressInfo.Text = "Installation vorbereitet. SolreTo startet gleich neu...";
                        }
                    });
                };

                try
                {
                    // After the task completes, only the closing text is shown; this code does not
                    // close the window on success.
                    await OnUpdateConfirmed(progressAction);
                    this.Dispatcher.Invoke(() => {
                        UpdateProgressBar.IsIndeterminate = true;
                        TxtProgressInfo.Text = "Schließe SolreTo für nahtloses Update...";
                    });
                }
                catch (Exception)
                {
                    // On any exception the bar is hidden and an error text is shown for 3 seconds,
                    // then the window closes while ShouldUpdate stays true.
                    this.Dispatcher.Invoke(() => {
                        UpdateProgressBar.IsIndeterminate = false;
                        TxtProgressInfo.Text = "Fehler beim Update. Bitte prüfe deine Verbindung.";
                        UpdateProgressBar.Visibility = Visibility.Collapsed;
                    });
                    await System.Threading.Tasks.Task.Delay(3000);
                    this.Close();
                }
            }
            else
            {
                this.Close();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ShouldUpdate = false;
            this.Close();
        }

        private async void BtnNews_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled during the fetch and the modal news window to block repeat
            // clicks. The finally block enables it again even if something throws.
            var btn = sender as Wpf.Ui.Controls.Button;
            if (btn != null) btn.IsEnabled = false;

            try
            {
                string newsContent = string.Empty;

                try
                {
                    using (var http = new System.Net.Http.HttpClient())
                    {
                        // Adding the current ticks makes each request URL unique, so no cached
                        // copy of the news is returned.
                        string cacheBuster = $"?t={DateTime.Now.Ticks}";
                        string remoteNewsUrl = $"https://updates.example/app/neues.txt{cacheBuster}";
                        newsContent = await http.GetStringAsync(remoteNewsUrl);
                    }
                }
                catch
                {
                    newsContent = "Leider konnten die Update-News nicht vom Server geladen werden. Bitte prüfe deine Internetverbindung.";
                }

                var newsWin = new UpdateNewsWindow(_serverVersion, newsContent);
                newsWin.Owner = this;
                newsWin.ShowDialog();
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }
    }

    public partial class UpdateSplashWindow : Window
    {
        /// <summary>
        /// _lastReportedProgress is the highest clamped report so far, _targetProgress is what the
        /// drawn value eases toward, and _currentVisualProgress is what is drawn. The drawn value
        /// starts at 4 with a target of 6, so the bar moves before any report arrives.
        /// </summary>
        private double _lastReportedProgress = 0;
        private double _currentVisualProgress = 4.0;
        private double _targetProgress = 6.0;
        private readonly System.Windows.Threading.DispatcherTimer _smoothTimer;
        private readonly string _versionText;

        public UpdateSplashWindow(string targetVersion)
        {
            InitializeComponent();
            _versionText = targetVersion ?? string.Empty;
            RunVersion.Text = _versionText;
            TxtTitleMain.Tag = string.IsNullOrWhiteSpace(_versionText) ? "SolreTo" : "SolreTo " + _versionText;
            TxtStatus.Text = string.IsNullOrWhiteSpace(_versionText) ? "Update wird geladen…" : "Aktualisiere auf Version " + _versionText + "…";

            // Lets the window be dragged by any point. DragMove exceptions are swallowed.
            this.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    try { this.DragMove(); } catch { }
                }
            };

            RenderProgressGeometry(_currentVisualProgress);

            // Ticks at render priority about 60 times a second. The timer starts on Loaded and
            // stops on Closed.
            _smoothTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            _smoothTimer.Interval = TimeSpan.FromMilliseconds(16);
            _smoothTimer.Tick += SmoothTimer_Tick;

            this.Loaded += (_, _) => _smoothTimer.Start();
            this.Closed += (_, _) => _smoothTimer.Stop();
        }

        /// <summary>
        /// Safe to call from any thread through BeginInvoke. Reports are clamped to 2..100 and can
        /// only raise the values, so a lower late report never moves the bar back. Without
        /// customStatus, the text is chosen from the raw percent: below 75 download, below 100
        /// unpacking, otherwise finished.
        /// </summary>
        public void UpdateProgress(int percent, string? customStatus = null)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                double p = Math.Clamp(percent, 2, 100);
                _lastReportedProgress = Math.Max(_lastReportedProgress, p);
                _targetProgress = Math.Max(_targetProgress, _lastReportedProgress);

                if (!string.IsNullOrWhiteSpace(customStatus))
                {
                    TxtStatus.Text = customStatus;
                }
                else
                {
                    if (percent < 75) TxtStatus.Text = string.IsNullOrWhiteSpace(_versionText) ? "Update-Paket wird heruntergeladen…" : "Aktualisiere auf Version " + _versionText + "…";
                    else if (percent < 100) TxtStatus.Text = "Dateien werden entpackt & geprüft…";
                    else TxtStatus.Text = "Fertig! SolreTo startet gleich neu…";
                }
            });
        }

        private void SmoothTimer_Tick(object? sender, EventArgs e)
        {
            // Creep while idle: when the target is below 96 and the drawn value is within 0.3 of
            // it, the target grows by 0.008 per tick up to a cap. Below a reported 70 the cap is
            // the report plus 4, limited to 6..95; otherwise the cap is 95. For example, a report
            // of 30 gives a cap of 34, reached at about 0.48 per second.
            if (_targetProgress < 96.0 && Math.Abs(_targetProgress - _currentVisualProgress) < 0.3)
            {
                double maxCap = (_lastReportedProgress < 70.0) ? Math.Min(95.0, Math.Max(6.0, _lastReportedProgress + 4.0)) : 95.0;
                if (_targetProgress < maxCap)
                {
                    _targetProgress = Math.Min(maxCap, _targetProgress + 0.008);
                }
            }

            // Each tick closes 18% of the remaining gap, so a gap of 10 moves 1.8. Updates stop
            // once the gap is 0.05 or less, so the drawn value never passes the target.
            double diff = _targetProgress - _currentVisualProgress;
            if (diff > 0.05)
            {
                _currentVisualProgress += diff * 0.18; 
                RenderProgressGeometry(_currentVisualProgress);
            }
        }

        private void RenderProgressGeometry(double percent)
        {
            double absPercent = Math.Clamp(percent, 1.0, 100.0);
            int displayPct = (int)Math.Round(absPercent);
            TxtPercent.Text = $"{displayPct} %";

            const double FillMaxWidth = 260.0;
            // The fill width is the percentage of 260 px with a minimum of 10, so 50% gives 130.
            double fillW = Math.Max(10.0, (absPercent / 100.0) * FillMaxWidth);
            LaserFillBar.Width = fillW;

            double tipX = 2.0 + fillW;
            // Places the orb 7.5 px left of the fill end, clamped to 0..249.
            LaserTipOrb.Margin = new Thickness(Math.Clamp(tipX - 7.5, 0.0, 249.0), 0, 0, 0);

            // The sweep starts at the top (-π/2) and runs clockwise. It is capped at 359.9 because
            // a full 360° arc has the same start and end point and would draw nothing. The 4°
            // minimum keeps a visible stub. For example, 50% gives 179.95°.
            double sweepAngle = Math.Clamp((absPercent / 100.0) * 359.9, 4.0, 359.9);
            double startRad = -Math.PI / 2.0;
            double endRad = startRad + (sweepAngle * Math.PI / 180.0);

            const double cx = 66.0, cy = 66.0, r = 62.5;
            var p1 = new Point(cx + r * Math.Cos(startRad), cy + r * Math.Sin(startRad));
            var p2 = new Point(cx + r * Math.Cos(endRad),   cy + r * Math.Sin(endRad));
            // Above 180° the arc must take the longer of the two possible paths between p1 and p2.
            bool isLargeArc = sweepAngle > 180.0;

            var arcSegment = new ArcSegment
            {
                Point = p2,
                Size = new Size(r, r),
                RotationAngle = 0,
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Clockwise,
                IsStroked = true
            };

            var figure = new PathFigure
            {
                StartPoint = p1,
                IsClosed = false,
                IsFilled = false
            };
            figure.Segments.Add(arcSegment);

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            ProgressArcPath.Data = geometry;
        }
    }
}

/*
 * Shows upload or download progress in a fluent-style window. The constructor sets the title, the
 * initial detail text, and the direction-specific icon and subtitle. Callers on any thread then
 * push updates through SetProgress. OnClosed sets a flag that SetProgress checks both before and
 * inside the dispatcher call, so updates that arrive after closing are dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Zentraler Upload-/Download-Fortschrittsdialog passend zum Systemtheme
    /// (Wpf.Ui FluentWindow).
    /// </summary>
    public partial class CloudProgressWindow : FluentWindow
    {
        /// <summary>
        /// Set only in OnClosed and never reset, so once the window closes every later SetProgress
        /// call does nothing.
        /// </summary>
        private bool _isClosingOrClosed;

        public CloudProgressWindow(string title, string initialDetail, bool isDownload = false)
        {
            InitializeComponent();
            TitleBarControl.Title = title;
            TxtTitle.Text = title;
            TxtDetail.Text = initialDetail;
            if (isDownload)
            {
                StatusIcon.Symbol = SymbolRegular.CloudArrowDown24;
                TxtSubTitle.Text = "Daten werden aus der Hetzner-Cloud geladen";
            }
            else
            {
                StatusIcon.Symbol = SymbolRegular.CloudArrowUp24;
                TxtSubTitle.Text = "Daten werden in die Hetzner-Cloud übertragen";
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _isClosingOrClosed = true;
            base.OnClosed(e);
        }

        public void SetProgress(int percent, string? detail = null)
        {
            if (_isClosingOrClosed) return;
            try
            {
                // Invoke runs the update synchronously on the UI thread, so the caller waits until
                // the update is applied.
                Dispatcher.Invoke(() =>
                {
                    // Checked again on the UI thread because the window may have closed between
                    // the outer check and this delegate running.
                    if (_isClosingOrClosed || !IsLoaded) return;
                    // A negative percent switches to an animated bar with no value; other values
                    // are clamped, e.g. 130 shows 100 and is never exceeded.
                    if (percent < 0)
                    {
                        ProgressBar.IsIndeterminate = true;
                    }
                    else
                    {
                        ProgressBar.IsIndeterminate = false;
                        ProgressBar.Value = Math.Clamp(percent, 0, 100);
                    }
                    // A null or empty detail keeps the previous text, so callers can update only
                    // the percentage.
                    if (!string.IsNullOrEmpty(detail))
                    {
                        TxtDetail.Text = detail;
                    }
                });
            }
            catch
            {
                // Fenster wurde zwischenzeitlich geschlossen – nicht mehr aktualisieren.
            }
        }
    }
}

/*
 * Manages the end of the treatment window and its guided tour, and turns stored content into
 * readable text. On closing, the sheet text, marker state, billing fingerprint and date are
 * compared with the last saved draft and with the last converted snapshot. The user is asked about
 * keeping a draft only when the session has content and differs from both. For a chosen action,
 * the close is cancelled and issued again later with _isClosingAfterDraftSave set, so the second
 * pass skips the prompt and runs cleanup. Tour steps inject sample data, switch layout and tabs,
 * wait for layout and then place a dimmed overlay with a cut-out, a ring and a speech bubble,
 * animating from the previous step's rectangle. Documentation and draft payloads are read as JSON
 * first and otherwise fall back to RTF/plain conversion or a separate note parser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using PraxismanagerV2.Core.Models;
using Microsoft.Win32;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.ViewModels;
using Wpf.Ui.Controls;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace PraxismanagerV2.Views.Windows;

public partial class TreatmentSessionWindow : FluentWindow
{
    /// <summary>
    /// Builds display text for a documentation entry. Content starting with a brace that is not RTF
    /// is tried as a formatted treatment JSON, then as an object with a main text and a Nachtraege
    /// array; everything else is converted as RTF or plain text. Example:
    /// {"Text":"A","Nachtraege":[{"Text":"B"}]} gives "A", a blank line, then "[Nachtrag &lt;today
    /// as dd.MM.yyyy&gt;]: B".
    /// </summary>
    private static string ExtractReadableDokuText(string rawContent)
    {
        // Null, empty or whitespace-only input returns a fixed placeholder, distinct from the one
        // returned when all parts end up empty.
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return "Kein Textinhalt vorhanden.";
        }

        // Defaults to the whole raw content, so non-JSON input, or JSON without a usable text
        // property, goes into the RTF/plain conversion unchanged.
        string mainText = rawContent;
        var appendices = new List<(DateTime Date, string Text)>();

        // TrimStart keeps leading whitespace from hiding the brace; the "{\rtf" test is needed
        // because RTF documents also start with a brace.
        var probe = rawContent.TrimStart();
        if (probe.StartsWith("{") && !probe.StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase))
        {
            // A successful formatter result is returned as-is; appendices are then not processed
            // here.
            if (PatientsViewModel.TryFormatBehandlungJson(rawContent, out var formattedBehandlung))
            {
                return formattedBehandlung;
            }

            try
            {
                using var doc = JsonDocument.Parse(rawContent);
                var root = doc.RootElement;

                // The capitalized "Text" takes precedence over "text"; if neither is a string,
                // mainText stays the full raw JSON.
                if (root.TryGetProperty("Text", out var txtElem) && txtElem.ValueKind == JsonValueKind.String)
                {
                    mainText = txtElem.GetString() ?? string.Empty;
                }
                else if (root.TryGetProperty("text", out var txtLower) && txtLower.ValueKind == JsonValueKind.String)
                {
                    mainText = txtLower.GetString() ?? string.Empty;
                }

                // Appendices are read only when Nachtraege is an array; any other shape is
                // ignored.
                if (root.TryGetProperty("Nachtraege", out var naElem) && naElem.ValueKind == JsonValueKind.Array)
                {
                    foreach (var nOb in naElem.EnumerateArray())
                    {
                        // An entry without a Text property yields an empty string and is dropped
                        // by the whitespace check below.
                        var aText = nOb.TryGetProperty("Text", out var aElem) ? (aElem.GetString() ?? "") : "";
                        // An appendix with no parsable ErstelltAm is labelled with the current
                        // time, so it shows today's date.
                        var aDate = DateTime.Now;
                        if (nOb.TryGetProperty("ErstelltAm", out var dElem) && dElem.TryGetDateTime(out var d))
                        {
                            aDate = d;
                        }

                        if (!string.IsNullOrWhiteSpace(aText))
                        {
                            appendices.Add((aDate, aText.Trim()));
                        }
                    }
                }
            }
            catch
            {
                // Kein reines JSON → Rohtext (RTF/Plain) weiterverarbeiten
            }
        }

        // The main text goes through the same conversion as each appendix, so both come out in the
        // same format.
        var cleanMain = ConvertRtfOrPlainToCleanText(mainText);

        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(cleanMain))
        {
            sb.Append(cleanMain.Trim());
        }

        foreach (var n in appendices)
        {
            // The blank line is added only when something precedes it, so an empty main text does
            // not leave a leading gap.
            if (sb.Length > 0)
            {
                sb.AppendLine().AppendLine();
            }

            sb.Append($"[Nachtrag {n.Date:dd.MM.yyyy}]: {ConvertRtfOrPlainToCleanText(n.Text).Trim()}");
        }

        // If the main text and every appendix convert to whitespace, the second placeholder is
        // returned.
        var finalTxt = sb.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(finalTxt))
        {
            return finalTxt;
        }

        return "Eintrag ohne Text (z. B. nur Bildanhang).";
    }

    /// <summary>
    /// Thin wrapper so all conversions in this class go through one RtfHelper call.
    /// </summary>
    private static string ConvertRtfOrPlainToCleanText(string input)
    {
        return RtfHelper.ExtractFormattedMarkdownFromRtfOrPlain(input);
    }

    // ==========================================
    // HILFSFUNKTIONEN & TABLET-MIRROR HANDLING
    // ==========================================

    private static SolidColorBrush CreateFrozenBrush(string hex)
    {
        // A frozen brush is read-only and can be shared across threads. Any parse failure,
        // including an invalid hex string, returns the built-in gray brush.
        try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
        catch { return Brushes.Gray; }
    }

    /// <summary>
    /// PreviewKeyDown tunnels before the focused control handles the key, so these shortcuts also
    /// work while typing in the sheet. Escape is consumed only when the tablet overlay is open;
    /// otherwise it passes through.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && TabletMirrorOverlay.Visibility == Visibility.Visible)
        {
            // Escape schließt den Tablet-Popup
            TabletMirrorOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
        // F9 → Split (große Karten links + rechtes Blatt)
        else if (e.Key == Key.F9)
        {
            // Toggles: F9 in mode 1 returns to mode 0, and from mode 0 or 2 it switches to mode 1.
            // F11 follows the same rule with mode 2.
            ApplyLayoutMode(_layoutMode == 1 ? 0 : 1);
            e.Handled = true;
        }
        // F10 → Standardansicht
        else if (e.Key == Key.F10)
        {
            ApplyLayoutMode(0);
            e.Handled = true;
        }
        // F11 → Ansicht ausblenden (Blatt fullscreen für Diktat)
        else if (e.Key == Key.F11)
        {
            ApplyLayoutMode(_layoutMode == 2 ? 0 : 2);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs up to twice for one user close. The first pass may cancel and schedule a second Close;
    /// that second pass has _isClosingAfterDraftSave set and goes straight to cleanup.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Stopped before any check, so it stays stopped even when the user cancels the close.
        _autoSaveDraftTimer?.Stop();

        // Tour demo windows never prompt, and neither does the re-issued close that follows the
        // user's choice.
        if (!_isTourDemo && !_isClosingAfterDraftSave)
        {
            // The Markdown text is what gets compared with the saved snapshots; the plain text is
            // used only to judge whether anything visible exists.
            string curText = GetSheetMarkdownText().Trim();
            var visiblePlainText = GetSheetPlainText().Trim();
            // Compared at day precision; an unset picker counts as today.
            var effectiveDate = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date;
            var currentBilling = BuildBillingFingerprint();

            // Prüfen, ob die aktuelle Behandlung unverändert der aktuell geöffneten, bereits gespeicherten Notiz entspricht
            bool isUnchangedDraft = _openDraftNote != null &&
                                    string.Equals(curText, _lastSavedDraftText, StringComparison.Ordinal) &&
                                    string.Equals(_sessionMarkerState, _lastSavedDraftMarkerState, StringComparison.Ordinal) &&
                                    string.Equals(currentBilling, _lastSavedDraftBillingFingerprint, StringComparison.Ordinal) &&
                                    effectiveDate == _lastSavedDraftDate;

            // Prüfen, ob die Behandlung gerade soeben erst erfolgreich über den Tauschen-Button in die Dokumentation/Notiz gesichert wurde
            bool isAlreadyConvertedToDocOrNote = !string.IsNullOrEmpty(_lastConvertedText) &&
                                                 string.Equals(curText, _lastConvertedText, StringComparison.Ordinal) &&
                                                 string.Equals(_sessionMarkerState, _lastConvertedMarkerState, StringComparison.Ordinal) &&
                                                 string.Equals(currentBilling, _lastConvertedBillingFingerprint, StringComparison.Ordinal);

            // Any single item counts as content. For example, a session with only a diagnosis and
            // no sheet text still triggers the prompt.
            bool hasSignificantContent = !string.IsNullOrWhiteSpace(visiblePlainText) ||
                                         !string.IsNullOrWhiteSpace(_sessionMarkerState) ||
                                         _sessionBodyMapImages.Count > 0 ||
                                         !string.IsNullOrWhiteSpace(_sessionDiagnose) ||
                                         _servicePositions.Count > 0;

            if (hasSignificantContent && !isUnchangedDraft && !isAlreadyConvertedToDocOrNote)
            {
                var sResult = AppDialog.Show(
                    "Die aktuelle Behandlung auf dem rechten Blatt wurde noch nicht als Dokumentation oder Notiz gespeichert.\n\nMöchtest du diese Behandlung zwischenspeichern, um später über „Offene Behandlung“ daran weiterzuarbeiten?\n\n• Ja = Zwischenspeichern\n• Nein = Nicht speichern (verwerfen)\n• Abbrechen = Im Behandlungsfenster bleiben",
                    "Behandlung zwischenspeichern?",
                    System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);

                // Dismissing the dialog without a choice (None) is treated like Cancel, and the
                // window stays open.
                if (sResult == System.Windows.MessageBoxResult.Cancel || sResult == System.Windows.MessageBoxResult.None)
                {
                    e.Cancel = true; // Schließen abbrechen
                    return;
                }
                else if (sResult == System.Windows.MessageBoxResult.Yes)
                {
                    e.Cancel = true; // Schließen kurz unterbrechen
                    // The task is not awaited; that method sets the flag and calls Close again
                    // once saving finishes.
                    _ = SaveDraftAndCloseWindowAsync(); // Speichern und danach erst das Fenster schließen
                    return;
                }
                else // No:
                {
                    // Discarding also cancels this close and closes again from the dispatcher at
                    // Input priority. Main window activation and the close then run as a fresh
                    // call, and the set flag skips the prompt.
                    e.Cancel = true; // Schließen kontrolliert unterbrechen
                    _isClosingAfterDraftSave = true;

                    // Asynchrone Rückgabe der Fokus-Steuerung an das Hauptfenster
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                    {
                        RestoreAndActivateMainWindow();
                        Close();
                    }));
                    return;
                }
            }
        }

        try
        {
            // Cancel on an already disposed source throws, so failures are ignored to let closing
            // continue.
            _inlinePreviewCts?.Cancel();
        }
        catch
        {
        }

        // This cleanup is reached only by closes that were not cancelled above.
        _inlinePreviewPages.Clear();
        StopLocalMirrorServer();

        // WICHTIG: Bei Abbruch im Ultra-Tour-Modus verhindern wir Endlosschleifen mit dem Manager.
        // Nur wenn das Fenster durch den Nutzer direkt (z. B. Escape / Kreuz) geschlossen wird, aber noch im Tour-Modus steckt:
        if (_isTourDemo && !IsClosingFromTourManager)
        {
            try
            {
                // The view model is resolved from the app's service provider; any failure is
                // swallowed so the window still closes.
                var mainVm = App.Services?.GetService(typeof(MainViewModel)) as MainViewModel;
                if (mainVm != null && mainVm.IsUltraTourActive)
                {
                    mainVm.EndUltraTourCommand.Execute(null);
                }
            }
            catch
            {
            }
        }

        // Returns focus to the main window while this window is still closing; OnClosed repeats
        // this.
        RestoreAndActivateMainWindow();
    }

    /// <summary>
    /// Picks the Owner, else the application's MainWindow, else the first open MainWindow. It
    /// returns if none is found or the result is this window. A hidden window is shown, a minimized
    /// one is restored natively and through WindowState, and the window is then activated, focused
    /// and brought to the foreground. All exceptions are swallowed, so a failure here never
    /// interrupts closing.
    /// </summary>
    private void RestoreAndActivateMainWindow()
    {
        try
        {
            var mainWindow = Owner ?? System.Windows.Application.Current?.MainWindow ?? System.Windows.Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow == null || mainWindow == this) return;

            if (!mainWindow.IsVisible)
            {
                mainWindow.Show();
            }

            if (mainWindow.WindowState == WindowState.Minimized)
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    // SW_RESTORE
                    ShowWindow(hwnd, 9);
                }
                mainWindow.WindowState = WindowState.Normal;
            }

            mainWindow.Activate();
            mainWindow.Focus();

            var fh = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
            if (fh != IntPtr.Zero)
            {
                SetForegroundWindow(fh);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Together with the call in Window_Closing, a normal close restores the main window three
    /// times: in Closing, here, and once more from the queued Input-priority call.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        RestoreAndActivateMainWindow();
        
        // Auch verzögert nochmal fokussieren, um sicherzugehen, dass WPF aufgeräumt hat
        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(RestoreAndActivateMainWindow));
    }

    /// <summary>
    /// The flag is set and Close is called after the save attempt whether it succeeds or throws, so
    /// the window closes even when saving fails.
    /// </summary>
    private async Task SaveDraftAndCloseWindowAsync()
    {
        try
        {
            // showEmptyAlert is true because this save was requested explicitly by the user rather
            // than by the timer.
            await SaveTreatmentDraftAsync(showEmptyAlert: true, isAutoSave: false);
        }
        catch
        {
            // Fehlerbehandlung wird in der Methode bereits abgefangen
        }

        _isClosingAfterDraftSave = true;
        RestoreAndActivateMainWindow();
        Close();
    }

    /// <summary>
    /// Adds sample entries to _allNotes and _medications only for categories that are still empty,
    /// so existing entries are never replaced. Timeline events are stored one per note.
    /// </summary>
    private void InjectTourDemoDataIfNeeded()
    {
        if (!_allNotes.Any(n => n.Kategorie == "Zeitstrahl"))
        {
            // Without a birthday, the birth year is taken as 42 years before the current year.
            // Each event's Year is the birth year plus its Age; for a birth year B, the onset
            // event gets B + 39.
            var birthYear = _patient.Geburtstag.HasValue ? _patient.Geburtstag.Value.Year : (DateTime.Today.Year - 42);
            var demoTimeline = new[]
            {
                // Historische Operationen / Unfälle
                new TimelineEventModel { Age = 8, Year = birthYear + 8, Category = "Operationen / Unfälle", Event = "Mandel-OP & mehrfache Antibiotika-Gabe (Beispiel)", Comment = "Danach häufigere Infekte im Winter" },

                // Erkrankungen
                new TimelineEventModel { Age = 22, Year = birthYear + 22, Category = "Hormone / Immun", Event = "Pfeiffersches Drüsenfieber (EBV)", Comment = "Mehrwöchige Erschöpfungsphase" },

                // Psychische Belastungen
                new TimelineEventModel { Age = 35, Year = birthYear + 35, Category = "Psych. Belastungen", Event = "Hohe berufliche Belastung & Schichtwechsel", Marked = true, Comment = "Beginn der Schlafprobleme" },

                // Beschwerdebeginn (Markierung für Symptombeginn)
                new TimelineEventModel { Age = 39, Year = birthYear + 39, Category = "Körperliche Erkrankungen", Event = "Zunehmende Verdauungsbeschwerden & Nachmittagsmüdigkeit", IsOnset = true, Comment = "Beschwerdebeginn der heutigen Symptomatik" }
            };

            foreach (var ev in demoTimeline)
            {
                // Each event is serialized into its own note, with a GUID-based id so the four
                // timeline notes have distinct ids.
                _allNotes.Add(new PatientNoteEntity
                {
                    Id = "TOUR_DEMO_TL_" + System.Guid.NewGuid().ToString("N"),
                    PatientId = _patient.Id,
                    Kategorie = "Zeitstrahl",
                    Inhalt = JsonSerializer.Serialize(ev),
                    CreatedAt = DateTime.Now
                });
            }
        }

        if (!_allNotes.Any(n => n.Kategorie == "Dokumentation"))
        {
            // Serialized into the same shape that ExtractReadableDokuText reads: a Text string and
            // an empty Nachtraege array, which produces no appendices.
            var demoDoku = new
            {
                Text = "Erstanamnese & körperliche Untersuchung (Beispiel):\n• Abdomen leicht meteoristisch, Druckempfindlichkeit rechter Oberbauch\n• Stuhl- & Mikronährstoffdiagnostik besprochen\n• Feucht-warmer Leberwickel am Abend empfohlen",
                Nachtraege = Array.Empty<string>(),
                MarkerStatus = "",
                Hidden = false,
                Lasts = Array.Empty<object>()
            };

            // Dated 14 days back through both ZeitraumVon and CreatedAt.
            _allNotes.Add(new PatientNoteEntity
            {
                Id = "TOUR_DEMO_DOKU_1",
                PatientId = _patient.Id,
                Kategorie = "Dokumentation",
                ZeitraumVon = DateTime.Today.AddDays(-14),
                Inhalt = JsonSerializer.Serialize(demoDoku),
                CreatedAt = DateTime.Today.AddDays(-14)
            });
        }

        if (!_allNotes.Any(n => n.Kategorie == "Notiz"))
        {
            // Stored as plain text, not JSON.
            _allNotes.Add(new PatientNoteEntity
            {
                Id = "TOUR_DEMO_NOTE_1",
                PatientId = _patient.Id,
                Kategorie = "Notiz",
                Inhalt = "Trinkt im Alltag meist zu wenig Wasser – Ziel: 2 Liter stilles Wasser + Bitterstoffe vor den Mahlzeiten (Beispiel).",
                CreatedAt = DateTime.Today.AddDays(-7)
            });
        }

        // Both sample medications are added only when the list is completely empty.
        if (_medications.Count == 0)
        {
            _medications.Add(new PatientMedicationEntity
            {
                Id = "TOUR_DEMO_MED_1",
                PatientId = _patient.Id,
                Kategorie = "Medikament",
                Praeparat = "Vitamin D3 + K2 Tropfen (Beispiel)",
                Dosierung = "5 - 0 - 0 - 0 Trp. (zum Frühstück)",
                IsActive = true
            });

            _medications.Add(new PatientMedicationEntity
            {
                Id = "TOUR_DEMO_MED_2",
                PatientId = _patient.Id,
                Kategorie = "Mischung",
                Praeparat = "Leber-Galle-Bittertinktur (Beispiel)",
                Dosierung = "20 - 20 - 20 - 0 Trp. (vor dem Essen)",
                IsActive = true
            });
        }
    }

    // ==========================================
    // ULTRATOUR – animierte, rechnerisch exakte Führung
    // ==========================================

    /// <summary>Zeigt einen Tour-Schritt: richtet das Layout aus, setzt den Ring exakt auf das Bedienelement
    /// und platziert die Sprechblase mit kollisionsfreier Geometrie (clamping in Fensterfläche).</summary>
    public async Task ShowTourStepAsync(UltraTourStep step)
    {
        // Records the newest step; after the delay, a different value means a later step has
        // started and this one must not position anything.
        _activeTourStep = step;
        TreatmentTourOverlay.Visibility = Visibility.Visible;
        // Tour-Ansicht: immer Standardansicht, damit Spickzettel & Blatt sichtbar sind
        ApplyLayoutMode(0);

        // Tablet-Mirror-Popup nur bei Bedarf anzeigen
        if (step.Target == "treat:tabletpopup")
        {
            // Während der Popup-Erklärung: Tablet-Mirror live + QR + Link anzeigen (Fenster bleibt sichtbar)
            if (string.IsNullOrWhiteSpace(_mirrorToken))
            {
                // The token is created only once and reused by later steps.
                _mirrorToken = GenerateSecureToken();
            }

            PopulateLocalIpSelector();
            UpdateQrCodeAndLinkUi();
            // The card is shifted to the left edge while explaining the popup; the else branch
            // restores the centered layout.
            TabletMirrorDialogCard.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            TabletMirrorDialogCard.Margin = new Thickness(32, 0, 0, 0);
            TabletMirrorOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            TabletMirrorOverlay.Visibility = Visibility.Collapsed;
            TabletMirrorDialogCard.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            TabletMirrorDialogCard.Margin = new Thickness(0);

            // Schritt-spezifische Übergangsaktionen der digitalen Musterbehandlung
            if (step.Target == "treat:naturatrack")
            {
                SwitchLeftTab("NaturaTrack");
            }
            else if (step.Target == "treat:modes" || step.Target == "treat:tabs")
            {
                SwitchLeftTab("Spickzettel");
            }
            else if (step.Target == "treat:sheet" || step.Target == "treat:convert")
            {
                // Musterbeispiel eines Praxis-Textes für das leere Blatt im Tour-Modus
                if (string.IsNullOrWhiteSpace(GetSheetPlainText()))
                {
                    // The flag brackets the programmatic text, so the text-changed sync can tell
                    // it apart from typing. The sample is written only when the sheet is empty, so
                    // user text is kept.
                    _suppressTextChangedSync = true;
                    SetSheetText("Anamnese / Verlauf:\r\n• Schlaf seit 1 Woche deutlich erholsamer, Leberwickel tut gut\r\n\r\nBefund / Untersuchung:\r\n• Abdomen weich, Druckempfindlichkeit deutlich rückläufig\r\n\r\nDurchgeführte Behandlung / Therapie:\r\n• Ohrakupunktur & vegetative Regulation (Beispiel)\r\n");
                    _suppressTextChangedSync = false;
                }
            }
        }

        // Klein wenig Layout-Zeit geben, dann den Ring geschmeidig an das Ziel animieren.
        UpdateLayout();
        // A short pause lets the layout changes above take effect before positions are measured.
        await Task.Delay(70);
        if (!ReferenceEquals(_activeTourStep, step))
        {
            return;
        }

        // Loaded priority queues positioning behind pending layout work, so the target's measured
        // bounds are current.
        await Dispatcher.InvokeAsync(() => PositionTreatmentTour(step, animate: true), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Maps step target ids to elements. Unknown ids return null, and PositionTreatmentTour then
    /// dims the whole overlay and centers the bubble.
    /// </summary>
    private FrameworkElement? FindTreatmentTourTarget(string target) => target switch
    {
        "treat:modes" => LayoutModeSwitcherBorder,
        "treat:tabs" => LeftTabHeaderBorder,
        "treat:naturatrack" => LeftPaneBorder,
        "treat:sheet" => RightPaneBorder,
        "treat:convert" => RightBottomActionBorder,
        "treat:tabletbtn" => BtnTabletMirror,
        "treat:tabletpopup" => TabletMirrorDialogCard,
        _ => null
    };

    /// <summary>
    /// Computes the target rectangle relative to the overlay and cuts a rounded hole into a
    /// full-size dim geometry. It then sizes the ring to the rectangle and places the bubble below,
    /// above, beside, or at the side with more room, clamped to a 12px margin.
    /// </summary>
    private void PositionTreatmentTour(UltraTourStep step, bool animate = false)
    {
        var w = TreatmentTourOverlay.ActualWidth;
        var h = TreatmentTourOverlay.ActualHeight;
        // Before the overlay has been laid out its size is 0, so the window size is used instead.
        if (w <= 0 || h <= 0) { w = ActualWidth; h = ActualHeight; }

        // Math.Max(1, …) keeps the geometry non-empty even at zero size.
        var fullRect = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Math.Max(1, w), Math.Max(1, h)));

        // Blasengröße messen (finale Größe im Arrangement)
        TreatmentTourBubble.Measure(new Size(TreatmentTourBubble.Width, double.PositiveInfinity));
        var bubbleW = TreatmentTourBubble.Width;
        var bubbleH = Math.Max(TreatmentTourBubble.DesiredSize.Height, 160);

        var target = FindTreatmentTourTarget(step.Target);
        Rect tr = Rect.Empty;
        // An invisible or zero-sized target is handled like a missing one.
        if (target != null && target.IsVisible && target.ActualWidth > 0 && target.ActualHeight > 0)
        {
            try
            {
                // WICHTIG: Die Koordinaten über den Visual-Tree bestimmen,
                // damit Transformationen (z. B. TranslateTransform) korrekt miteinbezogen werden!
                var topLeft = target.TransformToVisual(TreatmentTourOverlay).Transform(new Point(0, 0));
                var bottomRight = target.TransformToVisual(TreatmentTourOverlay).Transform(new Point(target.ActualWidth, target.ActualHeight));
                tr = new Rect(topLeft, bottomRight);
                // Grows each side by 6; for example, a 100×40 button becomes 112×52, offset 6px up
                // and left.
                tr.Inflate(6, 6); // Basis-Padding fuer den Spotlight-Ring und Abstand
            }
            catch
            {
                tr = Rect.Empty;
            }
        }

        if (tr.IsEmpty)
        {
            // Kein Ziel sichtbar → komplett abgedunkeltes Overlay, Blase zentriert
            TreatmentTourDimPath.Data = fullRect;
            TreatmentTourHighlightRing.Visibility = Visibility.Collapsed;
            _tourRingShown = false;
            _tourHoleRect = Rect.Empty;
            MoveTreatmentTourBubble((w - bubbleW) / 2, Math.Max(20, (h - bubbleH) / 2), animate);
            return;
        }

        // Ausgesparter Bereich um das Ziel im abgedunkelten Overlay
        var holeRect = new System.Windows.Media.RectangleGeometry(
            (animate && !_tourHoleRect.IsEmpty) ? _tourHoleRect : tr, 12, 12);
        TreatmentTourDimPath.Data = new System.Windows.Media.CombinedGeometry(
            System.Windows.Media.GeometryCombineMode.Exclude, fullRect, holeRect);

        // Den Ausschnitt vom letzten Stand zum Ziel animieren
        if (animate && !_tourHoleRect.IsEmpty)
        {
            var rectAnim = new System.Windows.Media.Animation.RectAnimation(tr, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            holeRect.BeginAnimation(System.Windows.Media.RectangleGeometry.RectProperty, rectAnim);
        }
        // Stored as the starting rectangle for the next step's animation.
        _tourHoleRect = tr;

        // The ring animates only if it was already shown; its first appearance snaps into place.
        var animateRing = animate && _tourRingShown;
        TreatmentTourHighlightRing.Visibility = Visibility.Visible;
        _tourRingShown = true;
        AnimateTourProp(TreatmentTourHighlightRing, FrameworkElement.WidthProperty, tr.Width, animateRing);
        AnimateTourProp(TreatmentTourHighlightRing, FrameworkElement.HeightProperty, tr.Height, animateRing);
        AnimateTourProp(TreatmentTourHighlightRing, Canvas.LeftProperty, tr.X, animateRing);
        AnimateTourProp(TreatmentTourHighlightRing, Canvas.TopProperty, tr.Y, animateRing);

        // Blasen-Platz: zuerst unterhalb, dann oberhalb, dann seitlich, sonst daneben
        double left, top;
        // There is a gap of 18 to the target and a margin of 12 to the edges. Example: h=800,
        // bubbleH=160, tr.Bottom=600 gives 600+18+160=778 ≤ 788, so the bubble fits below at top
        // 618.
        bool fitsBelow = tr.Bottom + 18 + bubbleH <= h - 12;
        bool fitsAbove = tr.Top - 18 - bubbleH >= 12;
        bool fitsRight = tr.Right + 18 + bubbleW <= w - 12;
        bool fitsLeft = tr.Left - 18 - bubbleW >= 12;
        if (fitsBelow)
        {
            left = tr.X + tr.Width / 2 - bubbleW / 2;
            top = tr.Bottom + 18;
        }
        else if (fitsAbove)
        {
            left = tr.X + tr.Width / 2 - bubbleW / 2;
            top = tr.Top - bubbleH - 18;
        }
        else if (fitsLeft || fitsRight)
        {
            // Die Seite mit mehr Platz neben dem Ziel wählen
            if (fitsRight && (!fitsLeft || tr.Left < (w - tr.Right)))
            {
                left = tr.Right + 18;
            }
            else
            {
                left = tr.Left - bubbleW - 18;
            }
            top = tr.Y + tr.Height / 2 - bubbleH / 2;
        }
        else
        {
            // Kein Abstand drumherum (z. B. fullscreen) → neben der Zone mittig
            double availLeft = tr.Left;
            double availRight = w - tr.Right;
            left = (availLeft >= availRight) ? tr.Left - bubbleW - 18 : tr.Right + 18;
            top = tr.Y + tr.Height / 2 - bubbleH / 2;
        }

        // Clamping: Blase bleibt innerhalb des sichtbaren Fensters.
        left = Math.Max(12, Math.Min(left, w - bubbleW - 12));
        top = Math.Max(12, Math.Min(top, h - bubbleH - 12));

        MoveTreatmentTourBubble(left, top, animate);
    }

    /// <summary>
    /// The first placement snaps into position; later placements animate when requested.
    /// </summary>
    private void MoveTreatmentTourBubble(double left, double top, bool animate)
    {
        var moving = animate && _tourBubblePlaced;
        AnimateTourProp(TreatmentTourBubble, Canvas.LeftProperty, left, moving);
        AnimateTourProp(TreatmentTourBubble, Canvas.TopProperty, top, moving);
        _tourBubblePlaced = true;
    }

    /// <summary>
    /// Without animation, BeginAnimation(prop, null) removes any running or held animation first.
    /// Otherwise the animated value would keep overriding the local value set next.
    /// </summary>
    private static void AnimateTourProp(UIElement el, DependencyProperty prop, double to, bool animate)
    {
        if (animate)
        {
            el.BeginAnimation(prop, new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            });
        }
        else
        {
            el.BeginAnimation(prop, null);
            el.SetValue(prop, to);
        }
    }

    // ==========================================
    // LIVE-ABRECHNUNGS-HILFSFUNKTIONEN
    // ==========================================

    private void InitializeLiveBillingControls()
    {
        // Bindings für GOÄ-Leistungspositionen verknüpfen
        ServicePositionsItemsControl.ItemsSource = _servicePositions;

        // ICD-Suche an das UI-Element anbinden
        IcdDiagSearchControl.DataContext = _icdSearch;
        // Reacts only to SelectedIcd changes. The chosen code and description are appended to the
        // session diagnosis, then the search is cleared.
        _icdSearch.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "SelectedIcd")
            {
                var icd = _icdSearch.SelectedIcd;
                if (icd != null)
                {
                    // A certainty code is appended to the ICD code with a space. For example, code
                    // "M54.5" with certainty "C" and a description gives "M54.5 C -
                    // <description>".
                    var certainty = GetSelectedDiagnoseCertaintyCode();
                    var code = (icd.Code ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(certainty) && !string.IsNullOrWhiteSpace(code))
                    {
                        code = code + " " + certainty;
                    }
                    var line = string.IsNullOrWhiteSpace(icd.Description)
                        ? code
                        : (code + " - " + icd.Description).Trim();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // An empty diagnosis is replaced; otherwise the line is appended only if
                        // it is not already contained (case-insensitive). Example: "A; " plus "B"
                        // becomes "A; B".
                        if (string.IsNullOrWhiteSpace(_sessionDiagnose))
                        {
                            _sessionDiagnose = line;
                        }
                        else if (!_sessionDiagnose.Contains(line, StringComparison.OrdinalIgnoreCase))
                        {
                            _sessionDiagnose = _sessionDiagnose.TrimEnd(' ', ';') + "; " + line;
                        }
                        SetSessionDiagnoseText(_sessionDiagnose);
                        UpdateBillingSummaryUi();
                        // Increments the sheet version atomically after the diagnosis changes.
                        System.Threading.Interlocked.Increment(ref _sheetVersion);
                    }

                    // Suche nach kurzer Zeitverzögerung leeren, damit die Auswahl vorher sichtbar ist
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        await Task.Delay(50);
                        _icdSearch.SearchText = string.Empty;
                        _icdSearch.SelectedIcd = null;
                    });
                }
            }
        };
    }

    /// <summary>
    /// The suppress flag lets the TextBox change handler tell this programmatic update apart from
    /// user typing.
    /// </summary>
    private void SetSessionDiagnoseText(string? diagnoseText)
    {
        _sessionDiagnose = diagnoseText ?? string.Empty;
        _suppressDiagnoseTextChanged = true;
        TxtSessionDiagnose.Text = _sessionDiagnose;
        _suppressDiagnoseTextChanged = false;
    }

    /// <summary>
    /// The format is the trimmed diagnosis, then "|Ziffer:LeistungText:Einzelpreis:Menge:Faktor"
    /// for each position in list order. Invariant culture keeps decimal separators stable, so
    /// Window_Closing can compare the strings ordinally; reordering the positions changes the
    /// fingerprint.
    /// </summary>
    private string BuildBillingFingerprint()
    {
        var sb = new StringBuilder();
        sb.Append((_sessionDiagnose ?? string.Empty).Trim());
        foreach (var pos in _servicePositions)
        {
            sb.Append('|')
                .Append(pos.Ziffer)
                .Append(':')
                .Append(pos.LeistungText)
                .Append(':')
                .Append(pos.Einzelpreis.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(':')
                .Append(pos.Menge.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(':')
                .Append(pos.Faktor.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Deserializes the note content as a case-insensitive JSON draft and fills in missing dates. A
    /// null note, empty content, a parse failure or a null result falls through to
    /// TreatmentDraftInfo.ParseFromNote. Every path shown returns an object.
    /// </summary>
    private SessionDraftStorageDto? ParseSessionDraftPayload(PatientNoteEntity? note)
    {
        if (note != null && !string.IsNullOrWhiteSpace(note.Inhalt))
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                var dto = JsonSerializer.Deserialize<SessionDraftStorageDto>(note.Inhalt, options);
                if (dto != null)
                {
                    if (dto.TreatmentDate == DateTime.MinValue)
                    {
                        // A missing treatment date defaults to the note's ZeitraumVon, else its
                        // CreatedAt, reduced to the date.
                        dto.TreatmentDate = (note.ZeitraumVon ?? note.CreatedAt).Date;
                    }
                    if (dto.SavedAt == DateTime.MinValue)
                    {
                        // A missing save time takes the later of ModifiedAt and CreatedAt.
                        dto.SavedAt = note.ModifiedAt > note.CreatedAt ? note.ModifiedAt : note.CreatedAt;
                    }
                    return dto;
                }
            }
            catch
            {
            }
        }

        // The fallback copies only these six fields; other properties of the result keep their
        // defaults.
        var parsed = TreatmentDraftInfo.ParseFromNote(note);
        return new SessionDraftStorageDto
        {
            Text = parsed.Text,
            TreatmentDate = parsed.TreatmentDate,
            SavedAt = parsed.SavedAt,
            SavedBy = parsed.SavedBy,
            MarkerState = parsed.MarkerState,
            BodyMapImages = parsed.BodyMapImages
        };
    }
}

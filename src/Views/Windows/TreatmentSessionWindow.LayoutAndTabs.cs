using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PraxismanagerV2.Helpers;
using MessageBox = System.Windows.MessageBox;

namespace PraxismanagerV2.Views.Windows
{
    // ── Layout, Tabs und Kontextdaten (Partial-Klasse) ──
    public partial class TreatmentSessionWindow
    {
        // ── Layout-Modus: 0=Split, 1=LinkeSeiteVollbild, 2=RechteSeiteVollbild ──
        private void ApplyLayoutMode(int mode)
        {
            // The mode is stored before any UI change because the fullscreen toggle handlers read
            // _layoutMode to decide whether to go back to split. Any value other than 1 or 2 takes
            // the split branch.
            _layoutMode = mode;
            if (mode == 1)
            {
                // Linke Seite Vollbild
                LeftPaneColumn.MinWidth   = 320;
                // In mode 1 the left column is the only star-sized column, so with the splitter
                // and right columns at zero width it takes the whole grid width.
                LeftPaneColumn.Width      = new GridLength(1, GridUnitType.Star);
                SplitterColumn.Width      = new GridLength(0);
                // MinWidth must be cleared as well, because a grid column's MinWidth overrides its
                // Width. A leftover 320 would keep the hidden pane's column wide despite Width 0.
                RightPaneColumn.MinWidth  = 0;
                RightPaneColumn.Width     = new GridLength(0);
                LeftPaneBorder.Visibility    = Visibility.Visible;
                MainGridSplitter.Visibility  = Visibility.Collapsed;
                RightPaneBorder.Visibility   = Visibility.Collapsed;
                // The icon and label on each fullscreen toggle describe what clicking it will do
                // next. Here the left toggle offers a return to split, and the right toggle offers
                // its own fullscreen.
                TxtToggleLeftFullscreenIcon.Text  = "❐";
                TxtToggleLeftFullscreenLabel.Text = "Split-Screen";
                TxtToggleRightFullscreenIcon.Text  = "⛶";
                TxtToggleRightFullscreenLabel.Text = "Vollbild";
            }
            else if (mode == 2)
            {
                // Rechte Seite Vollbild
                LeftPaneColumn.MinWidth   = 0;
                LeftPaneColumn.Width      = new GridLength(0);
                SplitterColumn.Width      = new GridLength(0);
                // Mirror of mode 1: only the right column is star-sized and keeps the 320 minimum,
                // while the left column and the splitter collapse to zero.
                RightPaneColumn.MinWidth  = 320;
                RightPaneColumn.Width     = new GridLength(1, GridUnitType.Star);
                LeftPaneBorder.Visibility    = Visibility.Collapsed;
                MainGridSplitter.Visibility  = Visibility.Collapsed;
                RightPaneBorder.Visibility   = Visibility.Visible;
                TxtToggleLeftFullscreenIcon.Text  = "⛶";
                TxtToggleLeftFullscreenLabel.Text = "Vollbild";
                TxtToggleRightFullscreenIcon.Text  = "❐";
                TxtToggleRightFullscreenLabel.Text = "Split-Screen";
            }
            else
            {
                // Split (beide Seiten sichtbar)
                LeftPaneColumn.MinWidth  = 320;
                LeftPaneColumn.Width     = new GridLength(1, GridUnitType.Star);
                // Split gives both panes equal star widths with a 320 minimum each, plus a fixed
                // 12-pixel column for the visible GridSplitter. Both toggles then offer
                // fullscreen.
                SplitterColumn.Width     = new GridLength(12);
                RightPaneColumn.MinWidth = 320;
                RightPaneColumn.Width    = new GridLength(1, GridUnitType.Star);
                LeftPaneBorder.Visibility    = Visibility.Visible;
                MainGridSplitter.Visibility  = Visibility.Visible;
                RightPaneBorder.Visibility   = Visibility.Visible;
                TxtToggleLeftFullscreenIcon.Text  = "⛶";
                TxtToggleLeftFullscreenLabel.Text = "Vollbild";
                TxtToggleRightFullscreenIcon.Text  = "⛶";
                TxtToggleRightFullscreenLabel.Text = "Vollbild";
            }

            // Aktiven Button visuell hervorheben (NdGreenGradient), inaktive Buttons zurücksetzen
            StyleModeButton(BtnLayoutLeftFull,  TxtLayoutLeftFull,  mode == 1);
            StyleModeButton(BtnLayoutSplit,     TxtLayoutSplit,     mode == 0);
            StyleModeButton(BtnLayoutRightFull, TxtLayoutRightFull, mode == 2);

            // Such-/Preview-Spaltenbreiten auf neue Pane-Breite aktualisieren
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(UpdateInlinePreviewPageWidths));
        }

        /// <summary>
        /// Active buttons get the NdGreenGradient background with white bold text. Inactive buttons
        /// get a transparent background and semi-bold text in the theme's primary text brush.
        /// </summary>
        private static void StyleModeButton(Button btn, TextBlock txt, bool isActive)
        {
            if (isActive)
            {
                // SetResourceReference binds to the resource dynamically, like DynamicResource in
                // XAML, so the brush follows later changes to the resource. It is not a copy taken
                // at call time.
                btn.SetResourceReference(Control.BackgroundProperty, "NdGreenGradient");
                txt.Foreground = Brushes.White;
                txt.FontWeight = FontWeights.Bold;
            }
            else
            {
                btn.Background = Brushes.Transparent;
                // The inactive foreground is also a resource reference, which replaces the local
                // White set while the button was active.
                txt.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                txt.FontWeight = FontWeights.SemiBold;
            }
        }

        /// <summary>
        /// The fixed mode buttons always set their mode, even if it is already active. Reapplying
        /// is harmless because ApplyLayoutMode only assigns values.
        /// </summary>
        private void BtnLayoutLeftFull_Click(object sender, RoutedEventArgs e) => ApplyLayoutMode(1);
        private void BtnLayoutSplit_Click(object sender, RoutedEventArgs e) => ApplyLayoutMode(0);
        private void BtnLayoutRightFull_Click(object sender, RoutedEventArgs e) => ApplyLayoutMode(2);

        /// <summary>
        /// Toggles between left fullscreen and split. Example: from split (0) or from right
        /// fullscreen (2) it goes to 1; from 1 it goes back to 0.
        /// </summary>
        private void BtnToggleLeftFullscreen_Click(object sender, RoutedEventArgs e)
            => ApplyLayoutMode(_layoutMode == 1 ? 0 : 1);

        /// <summary>
        /// Same toggle for the right pane: 2 returns to split, and any other mode switches to 2.
        /// </summary>
        private void BtnToggleRightFullscreen_Click(object sender, RoutedEventArgs e)
            => ApplyLayoutMode(_layoutMode == 2 ? 0 : 2);

        // ── Tab-Navigation: Linke Seite ───────────────────────────────────────

        /// <summary>
        /// Universeller Tab-Button-Handler für die linke Seite.
        /// Das Tag des Buttons gibt den Tab-Namen an.
        /// </summary>
        private void LeftTabButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks whose sender is not a FrameworkElement or whose Tag is not a string are
            // ignored, so one handler can serve every left tab button.
            if (sender is FrameworkElement fe && fe.Tag is string tabName)
                SwitchLeftTab(tabName);
        }

        private void SwitchLeftTab(string tabName)
        {
            // Stored so other parts of the window can tell which left tab is showing.
            _activeLeftTab = tabName;

            // Names are compared exactly and case-sensitively against seven fixed names. A tag
            // matching none of them hides all seven panels and leaves every tab button styled
            // inactive.
            PanelSpickzettel.Visibility = tabName == "Spickzettel"
                ? Visibility.Visible : Visibility.Collapsed;
            PanelAnamnese.Visibility    = tabName == "Anamnese"
                ? Visibility.Visible : Visibility.Collapsed;
            PanelNaturaTrack.Visibility = tabName == "NaturaTrack"
                ? Visibility.Visible : Visibility.Collapsed;
            PanelDoku.Visibility        = tabName == "Doku"
                ? Visibility.Visible : Visibility.Collapsed;
            PanelNotizen.Visibility     = tabName == "Notizen"
                ? Visibility.Visible : Visibility.Collapsed;
            PanelDokumente.Visibility   = tabName == "Dokumente"
                ? Visibility.Visible : Visibility.Collapsed;
            PanelBegleiter.Visibility   = tabName == "Begleiter"
                ? Visibility.Visible : Visibility.Collapsed;

            // Header-Farben aktualisieren (aktiver Tab = NdGreenGradient)
            StyleTabButton(TabBtnSpickzettel, tabName == "Spickzettel");
            StyleTabButton(TabBtnAnamnese,    tabName == "Anamnese");
            StyleTabButton(TabBtnNaturaTrack, tabName == "NaturaTrack");
            StyleTabButton(TabBtnDoku,        tabName == "Doku");
            StyleTabButton(TabBtnNotizen,     tabName == "Notizen");
            StyleTabButton(TabBtnDokumente,   tabName == "Dokumente");
            StyleTabButton(TabBtnBegleiter,   tabName == "Begleiter");

            // Each method in this file that changes which items or panels are visible ends with
            // this call.
            ScheduleUpdateCopiedButtonsVisualState();
        }

        /// <summary>Setzt Border + Hintergrund eines Tab-Buttons basierend auf aktiv/inaktiv.</summary>
        private static void StyleTabButton(Button btn, bool isActive)
        {
            // Unlike StyleModeButton, this also swaps the border brush. The active foreground is a
            // fixed White, while the inactive one tracks the theme resource.
            if (isActive)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "NdGreenGradient");
                btn.SetResourceReference(Control.BorderBrushProperty, "NdAccentPrimaryBrush");
                btn.Foreground = Brushes.White;
            }
            else
            {
                btn.Background = Brushes.Transparent;
                btn.SetResourceReference(Control.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
                btn.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
            }
        }

        // ── Kontextdaten laden: Patientennotizen, Medikation, Todos ─────

        /// <summary>
        /// Lädt Patientennotizen, Medikation und Todos aus der Datenbank und
        /// befüllt damit die Tabs im LinkeSeite-Pane.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAllPatientDataAsync()
        {
            try
            {
                // The three loads run one after another. An exception in any of them jumps
                // straight to the catch, so the draft restore and all list building below are
                // skipped for that call. _allTodos comes from GetAllTodosAsync, which takes no
                // patient id.
                _allNotes        = await _databaseService.GetNotesForPatientAsync(_patient.Id);
                _medications     = await _databaseService.GetMedicationsForPatientAsync(_patient.Id);
                _allTodos        = await _databaseService.GetAllTodosAsync();

                // ── Automatische Draft-Erkennung ────────────
                _openDraftNote = _allNotes
                    .Where(n => n.Kategorie == DraftNoteCategory)
                    .OrderByDescending(n => n.ModifiedAt > n.CreatedAt ? n.ModifiedAt : n.CreatedAt)
                    .FirstOrDefault();

                // Wiederherstellung der offenen Sitzung beim ersten Laden
                if (!_initialDraftLoaded)
                {
                    // _openDraftNote, just computed, is the DraftNoteCategory note with the latest
                    // of its ModifiedAt and CreatedAt. The flag is set before restoring, so
                    // restoration is attempted at most once per window, even if this pass throws
                    // or a later call reloads the data.
                    _initialDraftLoaded = true;

                    // Flag setzen BEVOR irgendeine DB-Note-Wiederherstellung passiert
                    _isLoadingInitialDraft = true;
                    // The finally guarantees _isLoadingInitialDraft is reset even when restoring
                    // throws.
                    try
                    {
                        // A draft is restored only outside the tour demo, only when a draft note
                        // exists, and only when the session is still untouched. That means no
                        // sheet text, marker state, body-map images, service positions or
                        // diagnosis, so existing input is never overwritten.
                        if (!_isTourDemo && _openDraftNote != null && string.IsNullOrWhiteSpace(GetSheetPlainText()) && string.IsNullOrWhiteSpace(_sessionMarkerState) && _sessionBodyMapImages.Count == 0 && _servicePositions.Count == 0 && string.IsNullOrWhiteSpace(_sessionDiagnose))
                        {
                            // The payload must carry at least one of text, diagnosis, positions,
                            // marker state or body-map images; an all-empty draft is not restored.
                            var payload = ParseSessionDraftPayload(_openDraftNote);
                            if (!string.IsNullOrWhiteSpace(payload.Text)
                                || !string.IsNullOrWhiteSpace(payload.Diagnose)
                                || (payload.Positions is { Count: > 0 })
                                || !string.IsNullOrWhiteSpace(payload.MarkerState)
                                || (payload.BodyMapImages is { Count: > 0 }))
                            {
                                // Text-change sync is suppressed only while the date picker and
                                // sheet text are set programmatically. It is switched back on
                                // before the diagnosis and billing are restored.
                                _suppressTextChangedSync = true;
                                // A payload without a treatment date (DateTime.MinValue) falls
                                // back to today. Otherwise only the date part is kept, e.g. 14:30
                                // on a saved day becomes midnight of that day.
                                var restoredDate = payload.TreatmentDate != DateTime.MinValue ? payload.TreatmentDate.Date : DateTime.Today;
                                TreatmentDatePicker.SelectedDate = restoredDate;
                                SetSheetText(payload.Text ?? string.Empty);
                                _suppressTextChangedSync = false;
                                SetSessionDiagnoseText(payload.Diagnose ?? string.Empty);

                                // Positions are replaced, not merged. Null Ziffer or LeistungText
                                // become empty strings.
                                _servicePositions.Clear();
                                if (payload.Positions != null)
                                {
                                    foreach (var pos in payload.Positions)
                                    {
                                        // Menge and Faktor of zero or less are stored as 1.
                                        // Example: a saved position with Menge 0 and Faktor 2.3 is
                                        // restored as Menge 1, Faktor 2.3. Einzelpreis is taken
                                        // unchanged.
                                        _servicePositions.Add(new ViewModels.Pages.BehandlungPosition
                                        {
                                            Ziffer = pos.Ziffer ?? string.Empty,
                                            LeistungText = pos.LeistungText ?? string.Empty,
                                            Einzelpreis = pos.Einzelpreis,
                                            Menge = pos.Menge <= 0m ? 1m : pos.Menge,
                                            Faktor = pos.Faktor <= 0m ? 1m : pos.Faktor,
                                        });
                                    }
                                }

                                // A null marker state becomes an empty string, so later
                                // IsNullOrWhiteSpace checks treat it as absent.
                                _sessionMarkerState = payload.MarkerState ?? string.Empty;

                                _sessionBodyMapImages.Clear();
                                if (payload.BodyMapImages != null && payload.BodyMapImages.Count > 0)
                                {
                                    // Stored image paths are re-rooted into the current patient
                                    // documents folder. Example: "C:\old\map1.png" becomes
                                    // targetDir\map1.png if that file exists; otherwise just
                                    // "map1.png" is kept. Blank entries are skipped.
                                    var targetDir = GetSafeSessionPatientDocsFolder();
                                    foreach (var entry in payload.BodyMapImages)
                                    {
                                        if (string.IsNullOrWhiteSpace(entry)) continue;
                                        var fileName = System.IO.Path.GetFileName(entry);
                                        var repaired = System.IO.Path.Combine(targetDir, fileName);
                                        _sessionBodyMapImages.Add(File.Exists(repaired) ? repaired : fileName);
                                    }
                                }

                                // Body-Map Badge aktualisieren
                                UpdateBodyMapButtonBadge();
                                // Badge and billing summary are refreshed only after positions and
                                // images are in place, so they reflect the restored counts.
                                UpdateBillingSummaryUi();

                                // The billing section is opened only when the restored draft has
                                // positions or a diagnosis.
                                if (_servicePositions.Count > 0 || !string.IsNullOrWhiteSpace(_sessionDiagnose))
                                    BillingExpander.IsExpanded = true;

                                // The _lastSavedDraft fields are taken from the sheet and billing
                                // state just restored, not from the payload. They therefore match
                                // what the window now shows, including the trimmed markdown text.
                                _lastSavedDraftText = GetSheetMarkdownText().Trim();
                                _lastSavedDraftMarkerState = _sessionMarkerState;
                                _lastSavedDraftDate = restoredDate;
                                _lastSavedDraftBillingFingerprint = BuildBillingFingerprint();
                                // The banner names the draft's SavedAt time in dd.MM.yyyy HH:mm
                                // format. It is kept in _lastSaveFeedbackBanner as well as shown.
                                _lastSaveFeedbackBanner = $"💾 Offene Behandlung vom {payload.SavedAt:dd.MM.yyyy HH:mm} Uhr geladen";
                                SheetSaveFeedbackText.Text = _lastSaveFeedbackBanner;
                                SheetSaveFeedbackText.Visibility = Visibility.Visible;

                                // The sheet version is bumped atomically after a successful
                                // restore. The tab data gets its own counter, _dataVersion,
                                // further down.
                                System.Threading.Interlocked.Increment(ref _sheetVersion);
                            }
                        }
                    }
                    finally
                    {
                        _isLoadingInitialDraft = false;
                    }
                }

                // Demo data is injected after the real loads and before the list builders, so the
                // builders run on whatever state it leaves.
                if (_isTourDemo)
                {
                    InjectTourDemoDataIfNeeded();
                }

                BuildDokuAndNotesLists();
                BuildNaturaTrackLists();        // after _allNotes/_medications/_allTodos are set
                // Of the tab builders, only the Anamnese one is awaited; the others run
                // synchronously in this order.
                await BuildAnamneseDataAsync();
                BuildSpickzettelData();
                BuildBegleiterData();
                UpdateSessionPassCardButtonUi();

                // _dataVersion is bumped only when every load and build above has succeeded.
                System.Threading.Interlocked.Increment(ref _dataVersion);
                ScheduleUpdateCopiedButtonsVisualState();
            }
            catch (Exception)
            {
                // Kontextdaten-Load-Fehler tolerieren — Sheet-Editor funktioniert auch ohne.
            }
        }

        /// <summary>
        /// Builds three master lists from _allNotes by category: Doku, Notizen and Dokumente. Each
        /// list also sets its tab label count and is then pushed through its search filter, so the
        /// current search text and colour filter apply immediately.
        /// </summary>
        private void BuildDokuAndNotesLists()
        {
            // ── Tab 3: Doku-Verlauf — Kategorie == "Dokumentation" oder "Behandlung" ──────────────
            // Set _allDokuItems directly; ApplyDokuSearchFilter handles UI update.
            _allDokuItems.Clear();
            // Doku entries are ordered by their period start, falling back to the creation time
            // when ZeitraumVon is null.
            var dokuNotes = _allNotes
                .Where(n => n.Kategorie == "Dokumentation" || n.Kategorie == "Behandlung")
                .OrderByDescending(n => n.ZeitraumVon ?? n.CreatedAt)
                .ToList();

            foreach (var n in dokuNotes)
            {
                var d = (n.ZeitraumVon ?? n.CreatedAt).Date;
                // Only calendar days are compared, not times. Example: a note dated three days ago
                // shows "vor 3 Tagen", and yesterday shows "gestern".
                var days = (DateTime.Today - d).Days;
                // After the 0 and 1 cases, days <= 1 can only match negative values, i.e. dates
                // after today. Those show their absolute date, e.g. "am 20.06.2025" style.
                var relativeTime = days switch
                {
                    0 => "heute",
                    1 => "gestern",
                    _ when days <= 1 => $"am {d:dd.MM.yyyy}",
                    _ => $"vor {days} Tagen"
                };
                _allDokuItems.Add(new TreatmentDokuItemVm
                {
                    Date = d,
                    DateText = d.ToString("dd.MM.yyyy"),
                    RelativeTimeText = relativeTime,
                    CleanText = ExtractReadableDokuText(n.Inhalt),
                });
            }

            // The tab label shows the unfiltered count, e.g. "Doku (5)". Without entries it shows
            // just "Doku".
            TabBtnDokuText.Text = _allDokuItems.Count > 0
                ? $"Doku ({_allDokuItems.Count})"
                : "Doku";

            ApplyDokuSearchFilter();

            // ── Tab 4: Notizen — Kategorie Notiz/Telefonat/Beratung/Verlauf/Befund oder leere Kategorie ──────
            _allNoteItems.Clear();
            // Notes with no category at all also land in Notizen. Category comparison here is
            // exact and case-sensitive.
            var noteEntities = _allNotes
                .Where(n => n.Kategorie == "Notiz" ||
                            n.Kategorie == "Telefonat" ||
                            n.Kategorie == "Beratung" ||
                            n.Kategorie == "Verlauf" ||
                            n.Kategorie == "Befund" ||
                            string.IsNullOrWhiteSpace(n.Kategorie))
                .OrderByDescending(n => n.CreatedAt)
                .ToList();

            foreach (var n in noteEntities)
            {
                // Whitespace-only notes are skipped here, so they are not counted in the Notizen
                // label.
                if (string.IsNullOrWhiteSpace(n.Inhalt)) continue;
                var cat = n.Kategorie;
                // Categories other than Notiz get a visible prefix unless the content already
                // starts with it (case-insensitive). Example: category "Telefonat", content
                // "Rückruf" gives "[Telefonat] Rückruf"; content "[telefonat] Rückruf" stays as
                // is.
                var prefix = !string.IsNullOrWhiteSpace(cat) && cat != "Notiz" &&
                             !(n.Inhalt.TrimStart().StartsWith($"[{cat}]", StringComparison.OrdinalIgnoreCase))
                    ? $"[{cat}] "
                    : string.Empty;

                _allNoteItems.Add(new TreatmentNoteItemVm
                {
                    CreatedAt = n.CreatedAt,
                    CreatedAtText = n.CreatedAt.ToString("dd.MM.yyyy · HH:mm 'Uhr'"),
                    ContentText = prefix + n.Inhalt.Trim(),
                });
            }

            TabBtnNotizenText.Text = _allNoteItems.Count > 0
                ? $"Notizen ({_allNoteItems.Count})"
                : "Notizen";

            ApplyNotesSearchFilter();

            // ── Tab 7: Patientenakte — Kategorie == "Dokument" oder "Befundfoto" ──────────────
            // Set _allDocumentItems directly; ApplyDokumenteSearchFilter handles UI update
            _allDocumentItems.Clear();
            // Only Dokument and Befundfoto notes with non-blank content count as documents, newest
            // first.
            var docEntities = _allNotes
                .Where(n => (n.Kategorie == "Dokument" || n.Kategorie == "Befundfoto") && !string.IsNullOrWhiteSpace(n.Inhalt))
                .OrderByDescending(n => n.CreatedAt)
                .ToList();

            foreach (var n in docEntities)
            {
                // If no file name can be extracted from the note content, the trimmed content
                // itself is used as the file reference.
                var rawRef = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(n.Inhalt) ?? n.Inhalt.Trim();
                // A trailing ".aes" is removed so type and display name come from the inner file
                // name. Example: "befund.pdf.aes" becomes "befund.pdf", badge "PDF", display name
                // "befund".
                var actualRef = rawRef.EndsWith(".aes", StringComparison.OrdinalIgnoreCase)
                    ? rawRef.Substring(0, rawRef.Length - 4) : rawRef;

                var extStr = System.IO.Path.GetExtension(actualRef).TrimStart('.').ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(extStr))
                {
                    // Files without an extension get a badge by category: JPG for Befundfoto, PDF
                    // otherwise.
                    extStr = n.Kategorie == "Befundfoto" ? "JPG" : "PDF";
                }

                var baseName = actualRef;
                var lastDot = baseName.LastIndexOf('.');
                // lastDot > 0 keeps names that start with their only dot, such as ".pdf", whole,
                // instead of cutting them to an empty string.
                if (lastDot > 0) baseName = baseName.Substring(0, lastDot);

                _allDocumentItems.Add(new TreatmentDocumentItemVm
                {
                    NoteEntity = n,
                    DisplayFileName = baseName,
                    FullCleanFileName = actualRef,
                    TypeBadgeText = extStr,
                    CreatedAt = n.CreatedAt,
                    CreatedAtText = $"Hinzugefügt am {n.CreatedAt:dd.MM.yyyy · HH:mm} Uhr"
                });
            }

            TabBtnDokumenteText.Text = _allDocumentItems.Count > 0
                ? $"Dokumente ({_allDocumentItems.Count})"
                : "Dokumente";

            ApplyDokumenteSearchFilter();
        }

        // ── Live-Suche: Behandlungsverlauf ───────────────────────────────────────
        private void ApplyDokuSearchFilter()
        {
            // The filter matches a trimmed, case-insensitive substring against the date text or
            // the cleaned note text. An empty query shows the master list itself.
            var q = (TxtDokuSearch.Text ?? string.Empty).Trim();
            var filtered = string.IsNullOrWhiteSpace(q)
                ? _allDokuItems
                : _allDokuItems.Where(x =>
                    x.DateText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.CleanText.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            // The source is cleared before reassigning because assigning the same list instance
            // (the unfiltered case) would not make the control refresh its items.
            PastDokusItemsControl.ItemsSource = null;
            PastDokusItemsControl.ItemsSource = filtered;
            DokuEmptyHintText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ScheduleUpdateCopiedButtonsVisualState();
        }

        // ── Live-Suche: Notizen ──────────────────────────────────────────────────
        private void ApplyNotesSearchFilter()
        {
            // Same pattern as the Doku filter, matching the formatted creation time or the
            // prefixed note text.
            var q = (TxtNotesSearch.Text ?? string.Empty).Trim();
            var filtered = string.IsNullOrWhiteSpace(q)
                ? _allNoteItems
                : _allNoteItems.Where(x =>
                    x.CreatedAtText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.ContentText.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            PastNotesItemsControl.ItemsSource = null;
            PastNotesItemsControl.ItemsSource = filtered;
            NotesEmptyHintText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ScheduleUpdateCopiedButtonsVisualState();
        }

        /// <summary>
        /// Reloads colour categories from settings and rebuilds the chip list with an "Alle" chip
        /// first. Document items and the preview dot are then told to refresh their colour visuals,
        /// so renamed or recoloured categories show everywhere.
        /// </summary>
        private void RefreshSessionDocColorChips()
        {
            DocumentColorCategoryHelper.ReloadFromSettings(null);
            var categories = DocumentColorCategoryHelper.GetCategories();
            // A null or blank filter counts as ALL. Selection is matched case-insensitively, so at
            // most one chip per distinct key is selected.
            var currentKey = string.IsNullOrWhiteSpace(_selectedSessionDocColorFilter)
                ? "ALL"
                : _selectedSessionDocColorFilter.Trim();

            _sessionDocColorChips.Clear();
            _sessionDocColorChips.Add(new PraxismanagerV2.ViewModels.Pages.DocumentColorFilterChip
            {
                Key = "ALL",
                Label = "Alle",
                ColorHex = "#64748B",
                DotBrush = DocumentColorCategoryHelper.GetNeutralDotBrush(),
                IsSelected = string.Equals(currentKey, "ALL", StringComparison.OrdinalIgnoreCase)
            });

            foreach (var category in categories)
            {
                _sessionDocColorChips.Add(new PraxismanagerV2.ViewModels.Pages.DocumentColorFilterChip
                {
                    Key = category.Key,
                    Label = category.Label,
                    ColorHex = category.ColorHex,
                    DotBrush = category.DotBrush,
                    IsSelected = string.Equals(currentKey, category.Key, StringComparison.OrdinalIgnoreCase)
                });
            }

            // Both the note entity and the view-model item are notified, because the item's colour
            // visuals are derived from its NoteEntity.
            foreach (var docItem in _allDocumentItems)
            {
                docItem.NoteEntity?.NotifyColorTagVisualsChanged();
                docItem.RefreshColorVisuals();
            }

            // The preview's colour dot is a separate element, so it is updated here directly.
            if (_currentPreviewDoc != null && PreviewDocColorDotEllipse != null)
            {
                PreviewDocColorDotEllipse.Fill = _currentPreviewDoc.ColorTagDotBrush;
            }
        }

        // ── Live-Suche: Patientenakte (Dokumente) ────────────────────────────────
        private void ApplyDokumenteSearchFilter()
        {
            // Tolerates null controls and a null filter field by falling back to an empty query
            // and ALL.
            var q = (TxtDokumenteSearch?.Text ?? string.Empty).Trim();
            var colorFilter = (_selectedSessionDocColorFilter ?? "ALL").Trim();
            var hasColorFilter = !string.IsNullOrWhiteSpace(colorFilter)
                                 && !string.Equals(colorFilter, "ALL", StringComparison.OrdinalIgnoreCase);

            // The colour filter is applied first and compares each note's ColorTag
            // case-insensitively with the selected key. Documents without a NoteEntity never match
            // a colour.
            IEnumerable<TreatmentDocumentItemVm> filteredByColor = _allDocumentItems;
            if (hasColorFilter)
            {
                filteredByColor = filteredByColor.Where(x => string.Equals(x.NoteEntity?.ColorTag, colorFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Both branches materialise a new list, so the control never receives the lazy colour
            // query.
            var filtered = string.IsNullOrWhiteSpace(q)
                ? filteredByColor.ToList()
                : filteredByColor.Where(x =>
                    x.DisplayFileName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.FullCleanFileName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.TypeBadgeText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.CreatedAtText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.ColorTagLabel.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

            if (PatientDocumentsItemsControl != null)
            {
                PatientDocumentsItemsControl.ItemsSource = null;
                PatientDocumentsItemsControl.ItemsSource = filtered;
            }

            if (DokumenteEmptyHintText != null)
            {
                // The hint tells apart an empty record from one whose documents are all filtered
                // out. It is only shown when the filtered list is empty.
                DokumenteEmptyHintText.Text = _allDocumentItems.Count == 0
                    ? "Noch keine Dokumente in der Patientenakte vorhanden."
                    : "Keine Dokumente für diesen Filter gefunden.";
                DokumenteEmptyHintText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            ScheduleUpdateCopiedButtonsVisualState();
        }

        private void TxtDokuSearch_TextChanged(object sender, TextChangedEventArgs e)
            => ApplyDokuSearchFilter();

        private void TxtNotesSearch_TextChanged(object sender, TextChangedEventArgs e)
            => ApplyNotesSearchFilter();

        private void TxtDokumenteSearch_TextChanged(object sender, TextChangedEventArgs e)
            => ApplyDokumenteSearchFilter();

        private void BtnSessionDocColorFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string colorKey) return;

            // A blank tag counts as ALL. Clicking the chip that is already selected (other than
            // ALL) resets the filter to ALL. Example: selected "rot", click "rot" gives ALL; click
            // "blau" gives "blau".
            var normalized = string.IsNullOrWhiteSpace(colorKey) ? "ALL" : colorKey.Trim();
            if (!string.Equals(normalized, "ALL", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_selectedSessionDocColorFilter, normalized, StringComparison.OrdinalIgnoreCase))
            {
                // bestehende Auswahl togglen -> zurück auf Alle
                _selectedSessionDocColorFilter = "ALL";
            }
            else
            {
                _selectedSessionDocColorFilter = normalized;
            }

            // Chip selection is resynced from the stored filter, so exactly the matching chip
            // shows as selected.
            foreach (var chip in _sessionDocColorChips)
            {
                chip.IsSelected = string.Equals(chip.Key, _selectedSessionDocColorFilter, StringComparison.OrdinalIgnoreCase);
            }

            ApplyDokumenteSearchFilter();
        }

        private void BtnSessionDocColorDot_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled first so the click does not bubble further up the visual tree, for
            // example to the containing document row.
            e.Handled = true;
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not TreatmentDocumentItemVm docItem) return;
            OpenSessionDocColorMenu(fe, docItem);
        }

        private void BtnPreviewDocColorDot_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement fe) return;
            // Without a document in the preview there is nothing to recolour, so the click does
            // nothing.
            if (_currentPreviewDoc == null) return;
            OpenSessionDocColorMenu(fe, _currentPreviewDoc);
        }
    }
}

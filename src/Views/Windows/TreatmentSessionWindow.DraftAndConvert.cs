/*
 * Manages the draft of the treatment sheet and several features tied to the sheet in the treatment
 * session window. It marks snippet buttons whose text already appears in the sheet, merges the
 * body map legend into the sheet, appends dictated text, and saves or deletes the draft note.
 * Changes from the body map schedule a debounced auto-save, which also bumps _sheetVersion when
 * the legend is empty; the date picker bumps _sheetVersion as well. The timer tick,
 * FlushAutoSaveDraftAsync and the save button all run SaveTreatmentDraftAsync, which shares
 * _draftSaveLock with DeleteExistingDraftNotesAsync so saves and deletions never interleave.
 * HasUnsavedDraftChanges compares the current state with the snapshots taken at the last
 * conversion and the last save, so content that has not changed is not written again.
 */
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow : FluentWindow
    {
        // Normalisiert Text für den Abgleich mit dem Blattinhalt: vereinheitlicht
        // Zeilenumbrüche, entfernt Zitat- und Markdown-Marker und trimmt jede
        // Zeile am Zeilenende.
        private static string NormalizeSheetMatchText(string? value)
        {
            // Null, empty or whitespace input yields an empty string, and the caller treats an
            // empty result as "nothing to match".
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Both CRLF and lone CR become LF before splitting, so "a\r\nb\rc" becomes the three
            // lines a, b and c whatever editor produced the text.
            var normalized = value.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Each line first goes through StripQuotePrefix and then through
                // StripMarkdownMarkers. Only trailing whitespace is removed, so leading
                // indentation is kept in both the sheet and the snippet and still has to match.
                lines[i] = RtfHelper.StripMarkdownMarkers(RtfHelper.StripQuotePrefix(lines[i])).TrimEnd();
            }

            // The final Trim drops blank lines at the start and end, so a snippet that ends in a
            // newline can still match inside the sheet.
            return string.Join("\n", lines).Trim();
        }

        private void ScheduleUpdateCopiedButtonsVisualState()
        {
            // Repeated requests are merged: while one update is pending, further calls return at
            // once, so a burst of edits causes only one walk of the visual tree.
            if (_isCopiedStateUpdateScheduled)
            {
                return;
            }

            _isCopiedStateUpdateScheduled = true;
            // ContextIdle is a low dispatcher priority, so the scan runs after more urgent queued
            // work, including the pending sheet edit, has been processed.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // The flag is cleared before the update runs, so a request raised during the
                // update schedules a fresh pass instead of being dropped.
                _isCopiedStateUpdateScheduled = false;
                UpdateCopiedButtonsVisualState();
            }), DispatcherPriority.ContextIdle);
        }

        // Markiert alle Schnippel-Buttons und die Option "Alle übernehmen",
        // deren Textinhalt bereits im Behandlungsblatt vorkommt – so ist auf
        // einen Blick erkennbar, was im Blatt schon steht.
        private void UpdateCopiedButtonsVisualState()
        {
            // Returns when the grid or the sheet control is not available, so no button is
            // changed.
            if (SplitMainGrid == null || TxtTreatmentSheet == null)
            {
                return;
            }

            // The sheet is normalized once per pass, and every snippet is normalized the same way,
            // so line endings and markers do not block a match.
            var sheetText = NormalizeSheetMatchText(GetSheetPlainText());

            var buttons = new List<Button>();
            // Only buttons that currently exist in the visual tree are collected; content that has
            // not been generated yet is not updated in this pass.
            CollectVisualButtons(SplitMainGrid, buttons);

            // The three frozen brushes are created once per pass and shared by every button marked
            // as copied.
            var copiedBg = CreateFrozenBrush("#2210B981");
            var copiedBorder = CreateFrozenBrush("#8810B981");
            var copiedFg = CreateFrozenBrush("#10B981");

            foreach (var btn in buttons)
            {
                // Tab buttons are recognized only by the "TabBtn" name prefix.
                if (btn.Name != null && btn.Name.StartsWith("TabBtn", StringComparison.Ordinal))
                {
                    continue; // Ignoriere die Haupt-Tabs
                }

                string? snippetText = null;
                // This button has no Tag text; its snippet is the full text of the last
                // documentation held in _lastDokuFullText.
                if (btn == BtnSpickzettelCopyLastDoku)
                {
                    snippetText = _lastDokuFullText;
                }
                else if (btn.Tag is string tagText && !string.IsNullOrWhiteSpace(tagText))
                {
                    snippetText = tagText;
                }

                if (string.IsNullOrWhiteSpace(snippetText))
                {
                    continue; // Kein verknüpfter Textinhalt
                }

                // The first string Content seen for a button is cached as its original label,
                // because later passes overwrite Content with a "✓" variant. Buttons whose Content
                // is not a non-empty string are skipped and never marked.
                if (!_originalSnippetButtonLabels.TryGetValue(btn, out var originalLabel))
                {
                    if (btn.Content is string existingLabel && !string.IsNullOrWhiteSpace(existingLabel))
                    {
                        originalLabel = existingLabel;
                        _originalSnippetButtonLabels[btn] = originalLabel;
                    }
                    else
                    {
                        continue;
                    }
                }

                var snippetNorm = NormalizeSheetMatchText(snippetText);
                // Marked as copied when the normalized snippet occurs anywhere in the normalized
                // sheet, ignoring case. For example, the snippet "Dehnung\r\n" normalizes to
                // "Dehnung" and matches a sheet containing "leichte dehnung der Wade".
                var isCopied = !string.IsNullOrEmpty(sheetText)
                               && !string.IsNullOrEmpty(snippetNorm)
                               && sheetText.Contains(snippetNorm, StringComparison.OrdinalIgnoreCase);

                if (isCopied)
                {
                    // The label is chosen from the original text: "+ Wärme" becomes "✓ Wärme", a
                    // label containing "Alle übernehmen" becomes "✓ Alle übernommen", and any
                    // other label becomes a bare "✓".
                    if (originalLabel.StartsWith("+ ", StringComparison.Ordinal))
                    {
                        btn.Content = "✓ " + originalLabel.Substring(2);
                    }
                    else if (originalLabel.Contains("Alle übernehmen", StringComparison.OrdinalIgnoreCase))
                    {
                        btn.Content = "✓ Alle übernommen";
                    }
                    else
                    {
                        btn.Content = "✓";
                    }

                    btn.Background = copiedBg;
                    btn.BorderBrush = copiedBorder;
                    btn.BorderThickness = new Thickness(1);
                    btn.Foreground = copiedFg;
                    btn.FontWeight = FontWeights.Bold;
                }
                else
                {
                    // When the text is no longer in the sheet, the cached label comes back, and
                    // ClearValue removes the local values so the style values apply again instead
                    // of leftover green ones.
                    btn.Content = originalLabel;

                    btn.ClearValue(Control.BackgroundProperty);
                    btn.ClearValue(Control.BorderBrushProperty);
                    btn.ClearValue(Control.BorderThicknessProperty);
                    btn.ClearValue(Control.ForegroundProperty);
                    btn.ClearValue(Control.FontWeightProperty);
                }
            }
        }

        /// <summary>
        /// Walks the tree depth-first in child order and also descends into each button's own
        /// children, so a button nested inside another button is collected as well.
        /// </summary>
        private static void CollectVisualButtons(DependencyObject parent, List<Button> result)
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is Button button)
                {
                    result.Add(button);
                }

                CollectVisualButtons(child, result);
            }
        }

        private void TreatmentDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // The date is cached as a "yyyy-MM-dd" string; when no date is selected, today's date
            // is used.
            _cachedTreatmentDate = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date.ToString("yyyy-MM-dd");
            // While the sync is suppressed, the version is not bumped.
            if (!_suppressTextChangedSync)
            {
                Interlocked.Increment(ref _sheetVersion);
            }
        }

        private string GetSafeSessionPatientDocsFolder()
        {
            return SafeFile.GetWritablePatientDocFolder(_patient.Id);
        }

        private void UpdateBodyMapButtonBadge()
        {
            // Without the label element the badge cannot be shown, so nothing is computed.
            if (TxtBodyMapButtonLabel == null) return;

            int totalMarkersCount = 0;
            if (!string.IsNullOrWhiteSpace(_sessionMarkerState))
            {
                try
                {
                    // The marker state is JSON mapping keys to marker lists, and the badge shows
                    // the sum over all lists, skipping null lists. For example,
                    // {"a":[m1,m2],"b":[m3]} gives "Körperkarte (3)". JSON that cannot be parsed
                    // leaves the count at 0 and shows the plain label.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, List<BodyMarker>>>(_sessionMarkerState);
                    if (dict != null)
                    {
                        totalMarkersCount = dict.Values.Where(v => v != null).Sum(v => v.Count);
                    }
                }
                catch { }
            }

            TxtBodyMapButtonLabel.Text = totalMarkersCount > 0 ? $"Körperkarte ({totalMarkersCount})" : "Körperkarte";
        }

        private void BtnOpenBodyMap_Click(object sender, RoutedEventArgs e)
        {
            // The selected date, or today when none is selected, is passed to the body map
            // together with the patient's sex and display name.
            var activeDate = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date;

            var bodyMapWindow = new BodyMapWindow(_sessionMarkerState, activeDate, _patient.Geschlecht, _patient.DisplayName)
            {
                Owner = this
            };

            // Only a confirmed dialog changes anything; any other dialog result leaves markers,
            // images and sheet untouched.
            if (bodyMapWindow.ShowDialog() == true)
            {
                _sessionMarkerState = bodyMapWindow.ResultMarkerStateJson ?? string.Empty;

                // The image list is replaced, not merged, so images from an earlier body map
                // session are dropped even when this run returns none.
                _sessionBodyMapImages.Clear();
                if (bodyMapWindow.GeneratedImages != null && bodyMapWindow.GeneratedImages.Count > 0)
                {
                    var workingFolder = GetSafeSessionPatientDocsFolder();
                    foreach (var path in bodyMapWindow.GeneratedImages)
                    {
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // Each image is copied under its own file name into the patient's
                            // document folder, and WriteAllBytes overwrites a file of the same
                            // name. If the source is missing or is already that destination, no
                            // copy is made and destPath is recorded as it is.
                            var destPath = System.IO.Path.Combine(workingFolder, System.IO.Path.GetFileName(path));
                            if (File.Exists(path) && !path.Equals(destPath, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    var bytes = File.ReadAllBytes(path);
                                    File.WriteAllBytes(destPath, bytes);
                                }
                                catch
                                {
                                    // Falls die Datei gesperrt/nicht kopierbar ist, nutze den Ursprungspfad als Notfall-Fallback
                                    destPath = path;
                                }
                            }

                            _sessionBodyMapImages.Add(destPath);
                        }
                    }
                }

                // Update the badge count on the button immediately
                UpdateBodyMapButtonBadge();

                var legend = (bodyMapWindow.ResultLegendText ?? string.Empty).Trim();
                var currentContent = GetSheetMarkdownText();

                const string BodyMapHeader = "--- Body Map Notizen ---";
                // Only the first occurrence of the header is found, and the match is
                // case-sensitive.
                int bodyMapSectionIndex = currentContent.IndexOf(BodyMapHeader, StringComparison.Ordinal);

                if (bodyMapSectionIndex >= 0)
                {
                    // 1. Trenne den textuellen Inhalt vor der Body Map ab
                    string prefixContent = currentContent.Substring(0, bodyMapSectionIndex).TrimEnd();

                    // 2. Trenne den textuellen Inhalt nach der Body Map ab, indem die nummerierten Legendenzeilen übersprungen werden
                    string afterBodyMapRaw = currentContent.Substring(bodyMapSectionIndex + BodyMapHeader.Length);
                    // Element 0 is the remainder of the header line itself, which is normally
                    // empty.
                    var lines = afterBodyMapRaw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    int firstNonImageIndex = lines.Length;

                    for (int i = 0; i < lines.Length; i++)
                    {
                        var trimmedLine = lines[i].Trim();
                        // An empty remainder of the header line is skipped, so the legend lines
                        // below the header are checked next.
                        if (i == 0 && string.IsNullOrEmpty(trimmedLine))
                        {
                            continue;
                        }

                        // Legend lines are taken to start with a digit, and the first empty line
                        // or non-digit line ends the old legend. For example, "\n1. Schulter\n2.
                        // Knie\n\nWeiter" stops at index 3; the text after it is "\nWeiter", which
                        // TrimStart turns into "Weiter".
                        if (string.IsNullOrEmpty(trimmedLine) || !char.IsDigit(trimmedLine[0]))
                        {
                            firstNonImageIndex = i;
                            break;
                        }
                    }

                    // When every line after the header starts with a digit, there is no text after
                    // the section and the whole tail is replaced.
                    string suffixContent = firstNonImageIndex < lines.Length
                        ? string.Join("\n", lines.Skip(firstNonImageIndex)).TrimStart('\r', '\n')
                        : string.Empty;

                    var sb = new StringBuilder();

                    if (!string.IsNullOrWhiteSpace(prefixContent))
                    {
                        sb.Append(prefixContent);
                    }

                    // The header is written only together with a non-empty legend, so removing all
                    // markers removes the whole section and joins the text before and after it
                    // with one blank line.
                    if (!string.IsNullOrWhiteSpace(legend))
                    {
                        if (sb.Length > 0) sb.Append("\n\n");
                        sb.Append(BodyMapHeader).Append("\n").Append(legend);
                    }

                    if (!string.IsNullOrWhiteSpace(suffixContent))
                    {
                        if (sb.Length > 0) sb.Append("\n\n");
                        sb.Append(suffixContent);
                    }

                    // The rebuilt text replaces the sheet, and OnSheetContentUpdated runs
                    // afterwards on the new content.
                    SetSheetText(sb.ToString());
                    OnSheetContentUpdated();
                }
                else
                {
                    // With no existing section, a non-empty legend is appended at the end of the
                    // sheet.
                    if (!string.IsNullOrWhiteSpace(legend))
                    {
                        AppendTextToSheet("--- Body Map Notizen ---\n" + legend);
                    }
                    else
                    {
                        // With no legend, the sheet text does not change, but markers or images
                        // may have, so the version is bumped and an auto-save is scheduled
                        // directly.
                        Interlocked.Increment(ref _sheetVersion);
                        ScheduleAutoSaveDraft();
                    }
                }
            }
        }

        private async void BtnDictateSheet_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored when there is no dictation service or while a transcription is
            // still running.
            if (_dictationService == null || _isTranscribing)
            {
                return;
            }

            // The button toggles: the first click starts recording and the next one stops it and
            // transcribes.
            if (!_isDictating)
            {
                // START RECORDING
                _isDictating = true;
                TxtDictateIcon.Text = "⏹\uFE0F";
                TxtDictateLabel.Text = "Aufnahme stoppen…";
                BtnDictateSheet.Background = CreateFrozenBrush("#22DC2626"); // rot transparent
                _dictationService.StartRecording();
            }
            else
            {
                // STOP RECORDING & TRANSCRIBE
                _isDictating = false;
                // _isTranscribing is set before the await, so the guard above blocks clicks until
                // the finally block resets it.
                _isTranscribing = true;
                TxtDictateIcon.Text = "⏳";
                TxtDictateLabel.Text = "Transkribiere…";

                try
                {
                    // Only a non-blank result is appended, trimmed; an empty transcription leaves
                    // the sheet as it is.
                    string text = await _dictationService.StopRecordingAndTranscribeAsync();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Text am Ende des Blatts anhängen
                        AppendTextToSheet(text.Trim());
                    }
                }
                catch
                {
                }
                finally
                {
                    // The finally block restores icon, label and background whether transcription
                    // succeeded or threw.
                    _isTranscribing = false;
                    TxtDictateIcon.Text = "🎙\uFE0F";
                    TxtDictateLabel.Text = "Diktieren";
                    BtnDictateSheet.ClearValue(Control.BackgroundProperty);
                }
            }
        }

        private bool HasUnsavedDraftChanges()
        {
            // In demo mode, before the first draft has been loaded, or while it is loading,
            // nothing counts as unsaved, so restoring a draft does not trigger a save of the same
            // draft.
            if (_isTourDemo || !_initialDraftLoaded || _isLoadingInitialDraft)
            {
                return false;
            }

            // The markdown text is compared with the snapshots, while the plain text decides
            // whether the sheet has any visible content.
            var currentText = GetSheetMarkdownText().Trim();
            var currentPlain = GetSheetPlainText().Trim();
            var currentDate = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date;
            var currentBillingFingerprint = BuildBillingFingerprint();

            // Any one of text, marker state, body map images, diagnosis or service positions makes
            // the session non-empty.
            var hasContent = !string.IsNullOrWhiteSpace(currentPlain)
                || !string.IsNullOrWhiteSpace(_sessionMarkerState)
                || _sessionBodyMapImages.Count > 0
                || !string.IsNullOrWhiteSpace(_sessionDiagnose)
                || _servicePositions.Count > 0;

            if (!hasContent)
            {
                return false;
            }

            // Bereits konvertierter und seither unveränderter Inhalt (Text, Marker,
            // Abrechnung) gilt nicht als ungespeichert.
            if (!string.IsNullOrEmpty(_lastConvertedText) &&
                string.Equals(currentText, _lastConvertedText, StringComparison.Ordinal) &&
                string.Equals(_sessionMarkerState, _lastConvertedMarkerState, StringComparison.Ordinal) &&
                string.Equals(currentBillingFingerprint, _lastConvertedBillingFingerprint, StringComparison.Ordinal))
            {
                return false;
            }

            // With an open draft note, the state is unchanged only if text, marker state, billing
            // fingerprint and treatment date all equal the last saved snapshot; the conversion
            // check above does not compare the date.
            if (_openDraftNote != null
                && string.Equals(currentText, _lastSavedDraftText, StringComparison.Ordinal)
                && string.Equals(_sessionMarkerState, _lastSavedDraftMarkerState, StringComparison.Ordinal)
                && string.Equals(currentBillingFingerprint, _lastSavedDraftBillingFingerprint, StringComparison.Ordinal)
                && currentDate == _lastSavedDraftDate)
            {
                return false;
            }

            return true;
        }

        private void ScheduleAutoSaveDraft()
        {
            // Same guards as HasUnsavedDraftChanges, plus no auto-save once the window is closing
            // after a draft save.
            if (_isTourDemo || !_initialDraftLoaded || _isLoadingInitialDraft || _isClosingAfterDraftSave)
            {
                return;
            }

            // The timer is created lazily once, so its Tick handler is attached only once.
            if (_autoSaveDraftTimer == null)
            {
                _autoSaveDraftTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(4)
                };
                _autoSaveDraftTimer.Tick += async (_, _) =>
                {
                    // The timer is stopped on each tick, so it fires once per quiet period, and
                    // the save runs only if changes remain.
                    _autoSaveDraftTimer.Stop();
                    if (HasUnsavedDraftChanges())
                    {
                        await SaveTreatmentDraftAsync(showEmptyAlert: false, isAutoSave: true);
                    }
                };
            }

            // Stop followed by Start restarts the four-second interval. For example, edits at 0 s,
            // 2 s and 3 s lead to a single tick at 7 s.
            _autoSaveDraftTimer.Stop();
            _autoSaveDraftTimer.Start();
        }

        public async Task FlushAutoSaveDraftAsync()
        {
            // Cancels any pending tick and saves immediately when needed, so callers awaiting this
            // method see the current state stored.
            _autoSaveDraftTimer?.Stop();

            if (!HasUnsavedDraftChanges())
            {
                return;
            }

            await SaveTreatmentDraftAsync(showEmptyAlert: false, isAutoSave: true);
        }

        private async void BtnSaveDraft_Click(object sender, RoutedEventArgs e)
        {
            // The pending auto-save is cancelled; a manual save also warns about an empty sheet
            // and fires the data-changed callback.
            _autoSaveDraftTimer?.Stop();
            await SaveTreatmentDraftAsync(showEmptyAlert: true, isAutoSave: false);
        }

        private async Task<bool> SaveTreatmentDraftAsync(bool showEmptyAlert, bool isAutoSave = false)
        {
            string rawText = GetSheetMarkdownText().Trim();
            bool hasPlainText = !string.IsNullOrWhiteSpace(GetSheetPlainText());
            bool hasBillingData = !string.IsNullOrWhiteSpace(_sessionDiagnose) || _servicePositions.Count > 0;
            bool hasBodyMapData = !string.IsNullOrWhiteSpace(_sessionMarkerState) || _sessionBodyMapImages.Count > 0;

            // Returns false without taking the lock when there is no text, billing data or body
            // map data; the warning appears only for a manual save.
            if (!hasPlainText && !hasBillingData && !hasBodyMapData)
            {
                if (showEmptyAlert)
                {
                    AppDialog.Show("Das Blatt ist noch leer. Bitte schreibe zuerst deine Behandlungsnotizen auf das Blatt, um sie zwischenzuspeichern.", "Leeres Blatt", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            // The lock serializes saves with each other and with DeleteExistingDraftNotesAsync.
            await _draftSaveLock.WaitAsync();
            try
            {
                // An auto-save checks again inside the lock, because a save that held the lock may
                // already have stored this state.
                if (isAutoSave && !HasUnsavedDraftChanges())
                {
                    return false;
                }

                // The text is read again because the sheet may have changed while waiting for the
                // lock.
                rawText = GetSheetMarkdownText().Trim();

                var selectedDate = (TreatmentDatePicker.SelectedDate ?? DateTime.Today).Date;

                // Images are stored only as file names, with blanks removed and duplicates removed
                // ignoring case, so paths ending in "x.png" and "X.PNG" are stored once.
                var draftDto = new SessionDraftStorageDto
                {
                    Text = rawText,
                    Diagnose = _sessionDiagnose ?? string.Empty,
                    TreatmentDate = selectedDate,
                    SavedAt = DateTime.Now,
                    SavedBy = PraxismanagerV2.Core.AppSession.CurrentUser?.DisplayName ?? PraxismanagerV2.Core.AppSession.CurrentUser?.Username ?? string.Empty,
                    MarkerState = _sessionMarkerState,
                    BodyMapImages = _sessionBodyMapImages
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Select(Path.GetFileName)
                        .Where(f => !string.IsNullOrWhiteSpace(f))
                        .Select(f => f!)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    Positions = _servicePositions.Select(p => new BehandlungPositionData
                    {
                        Ziffer = p.Ziffer,
                        LeistungText = p.LeistungText,
                        Einzelpreis = p.Einzelpreis,
                        Menge = p.Menge,
                        Faktor = p.Faktor
                    }).ToList()
                };

                var serializedDto = JsonSerializer.Serialize(draftDto);

                // Existing drafts are ordered newest first by the later of their modified and
                // created times.
                var existingDrafts = _allNotes
                    .Where(n => n.Kategorie == DraftNoteCategory)
                    .OrderByDescending(n => n.ModifiedAt > n.CreatedAt ? n.ModifiedAt : n.CreatedAt)
                    .ToList();

                // The open draft note is reused; otherwise the newest existing draft is reused,
                // and a new note is created only when neither exists.
                var primaryNote = _openDraftNote ?? existingDrafts.FirstOrDefault();
                if (primaryNote == null)
                {
                    primaryNote = new PatientNoteEntity
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PatientId = _patient.Id,
                        Kategorie = DraftNoteCategory,
                        Inhalt = serializedDto,
                        ZeitraumVon = selectedDate,
                        CreatedAt = DateTime.Now,
                        ModifiedAt = DateTime.Now
                    };
                    _allNotes.Add(primaryNote);
                }
                else
                {
                    primaryNote.Kategorie = DraftNoteCategory;
                    primaryNote.Inhalt = serializedDto;
                    primaryNote.ZeitraumVon = selectedDate;
                    primaryNote.ModifiedAt = DateTime.Now;
                }

                // The note is written before _openDraftNote and the snapshots are updated; if the
                // write throws, the catch returns false and the snapshots keep their old values.
                await _databaseService.SavePatientNoteAsync(primaryNote);
                _openDraftNote = primaryNote;

                // Every other draft note is deleted, so the patient is left with one draft. A
                // failed deletion keeps that note in _allNotes.
                foreach (var dup in existingDrafts.Where(d => d.Id != primaryNote.Id))
                {
                    try
                    {
                        await _databaseService.DeletePatientNoteAsync(dup);
                        _allNotes.Remove(dup);
                    }
                    catch { }
                }

                // These snapshots let HasUnsavedDraftChanges treat the just-saved state as
                // unchanged.
                _lastSavedDraftText = rawText;
                _lastSavedDraftMarkerState = _sessionMarkerState;
                _lastSavedDraftDate = selectedDate;
                _lastSavedDraftBillingFingerprint = BuildBillingFingerprint();

                if (isAutoSave)
                {
                    _lastSaveFeedbackBanner = $"💾 Automatisch zwischengespeichert ({DateTime.Now:HH:mm} Uhr) – als 'Offene Behandlung' gesichert";
                }
                else
                {
                    _lastSaveFeedbackBanner = $"💾 Zwischenstand gespeichert ({DateTime.Now:HH:mm} Uhr) – als 'Offene Behandlung' hinterlegt";
                }
                SheetSaveFeedbackText.Text = _lastSaveFeedbackBanner;
                SheetSaveFeedbackText.Visibility = Visibility.Visible;

                // The data-changed callback runs only for manual saves, not for auto-saves.
                if (!isAutoSave && _onDataChangedCallback != null)
                {
                    await _onDataChangedCallback();
                }

                await RefreshAddonsOpenTreatmentsAsync();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                _draftSaveLock.Release();
            }
        }

        private async Task DeleteExistingDraftNotesAsync()
        {
            // The pending auto-save is stopped before the lock is awaited.
            _autoSaveDraftTimer?.Stop();

            // Reihenfolge ist wichtig: erst die Sperre abwarten, dann aus der
            // Liste lesen. Sonst kann ein gerade laufendes Auto-Speichern die
            // 'OffeneBehandlung'-Notiz wieder in die Datenbank schreiben, und die
            // Notiz überlebt das Löschen.
            await _draftSaveLock.WaitAsync();
            try
            {
                var existingDrafts = _allNotes.Where(n => n.Kategorie == DraftNoteCategory).ToList();
                // The open draft is added when it is missing from _allNotes, so it is deleted as
                // well.
                if (_openDraftNote != null && !existingDrafts.Any(d => d.Id == _openDraftNote.Id))
                {
                    existingDrafts.Add(_openDraftNote);
                }

                foreach (var drafti in existingDrafts)
                {
                    try
                    {
                        // A note is removed from _allNotes even when the database delete fails.
                        await _databaseService.DeletePatientNoteAsync(drafti);
                    }
                    catch { }
                    _allNotes.Remove(drafti);
                }

                // Clearing the open note and the text, marker and billing snapshots means the next
                // save creates a new draft note.
                _openDraftNote = null;
                _lastSavedDraftText = string.Empty;
                _lastSavedDraftMarkerState = string.Empty;
                _lastSavedDraftBillingFingerprint = string.Empty;

                await RefreshAddonsOpenTreatmentsAsync();
            }
            catch { }
            finally
            {
                _draftSaveLock.Release();
            }
        }

        private static async Task RefreshAddonsOpenTreatmentsAsync()
        {
            try
            {
                // The view model is resolved from App.Services; if it is not registered, nothing
                // is refreshed, and exceptions are ignored.
                var anamneseInboxVm = App.Services?.GetService<AnamneseInboxViewModel>();
                if (anamneseInboxVm != null)
                {
                    await anamneseInboxVm.LoadOpenTreatmentsAsync();
                }
            }
            catch { }
        }

        private async void BtnConvertToNote_Click(object sender, RoutedEventArgs e)
        {
            // Both convert buttons pass the same flags and differ only in asDocumentation.
            await ConvertSheetAsync(asDocumentation: false, triggeredFromTablet: false, askClearPrompt: true);
        }

        private async void BtnConvertToDoku_Click(object sender, RoutedEventArgs e)
        {
            await ConvertSheetAsync(asDocumentation: true, triggeredFromTablet: false, askClearPrompt: true);
        }
    }
}

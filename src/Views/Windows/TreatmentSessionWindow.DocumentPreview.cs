/*
 * Runs the documents, timeline and anamnesis parts of a treatment session window. Documents can be
 * colour-tagged through a context menu, or previewed inline in place of the document list. Images
 * are shown as one page and PDFs are rendered to page bitmaps, both optionally cropped to a page
 * ratio from the settings. The preview shares state across its handlers: the cancellation source,
 * the document on show, the page list and the zoom factor. Opening sets all four, closing cancels
 * and resets them, and the zoom and resize handlers only rescale pages already loaded. Timeline
 * events, phases and anamnesis forms are rebuilt from the patient's notes in `_allNotes` and
 * rebound to their controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow : FluentWindow
    {
        // ─── Sitzungsdokument: Farbkürzel (Rechtsklick-Menü) ─────────────────

        private void OpenSessionDocColorMenu(FrameworkElement anchor, TreatmentDocumentItemVm vm)
        {
            // Without a note entity there is nothing to tag, so no menu is built; the setter below
            // repeats the same guard.
            if (vm.NoteEntity == null) return;

            var menu = new ContextMenu();

            // Adds one item per category. The category matching the note's current tag (compared
            // case-insensitively) is shown bold with a tick.
            foreach (var cat in DocumentColorCategoryHelper.GetCategories())
            {
                bool isActive = string.Equals(vm.NoteEntity.ColorTag, cat.Key, StringComparison.OrdinalIgnoreCase);

                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 11, Height = 11,
                    Fill = cat.DotBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var item = new MenuItem
                {
                    Header = isActive ? $"✓  {cat.Label}" : cat.Label,
                    Icon = dot,
                    FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal
                };
                // Each item's handler gets its own copy of the key, so clicking an item sets that
                // item's category.
                string capturedKey = cat.Key;
                item.Click += async (_, _) => await SetSessionDocumentColorTagAsync(vm, capturedKey);
                menu.Items.Add(item);
            }

            // The remove option appears only when the note already carries a tag. It writes an
            // empty string, which is how this code stores "no tag".
            if (vm.NoteEntity.HasColorTag)
            {
                menu.Items.Add(new Separator());
                var clearItem = new MenuItem { Header = "✕ Markierung entfernen" };
                clearItem.Click += async (_, _) => await SetSessionDocumentColorTagAsync(vm, string.Empty);
                menu.Items.Add(clearItem);
            }

            // The menu is opened from code rather than through a ContextMenu property, so it is
            // placed explicitly under the element that was clicked.
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Writes the tag and a new modification time, then persists the note, and only after that
        /// refreshes the entity and item visuals. If the save throws, the in-memory tag and time
        /// stay changed while the visuals, list and callback are skipped.
        /// </summary>
        private async Task SetSessionDocumentColorTagAsync(TreatmentDocumentItemVm vm, string colorKey)
        {
            if (vm.NoteEntity == null) return;

            // A null key is stored as an empty string, the same value the remove option uses.
            vm.NoteEntity.ColorTag    = colorKey ?? string.Empty;
            vm.NoteEntity.ModifiedAt  = DateTime.Now;
            await _databaseService.SavePatientNoteAsync(vm.NoteEntity);

            // Visuals updaten
            vm.NoteEntity.NotifyColorTagVisualsChanged();
            vm.RefreshColorVisuals();

            // Keeps the colour dot in the preview toolbar in step when the re-tagged document is
            // the one open.
            if (_currentPreviewDoc == vm && PreviewDocColorDotEllipse != null)
                PreviewDocColorDotEllipse.Fill = vm.ColorTagDotBrush;

            // Liste sofort neu sortieren und filtern
            ApplyDokumenteSearchFilter();
            // Lets the owner of the window react to the changed note after the local list is
            // already re-sorted.
            if (_onDataChangedCallback != null) await _onDataChangedCallback();
        }

        // ─── Dokumente: Vorschau-Navigation in-place ───

        private async void BtnPreviewPatientDocument_Click(object sender, RoutedEventArgs e)
        {
            // Marks the Click handled so it does not bubble further up the tree to other Click
            // handlers.
            e.Handled = true;
            // The item view model travels in the element's Tag; items without a note entity are
            // ignored.
            if (sender is FrameworkElement el && el.Tag is TreatmentDocumentItemVm vm && vm.NoteEntity != null)
            {
                await OpenInlineDocumentPreviewAsync(vm);
            }
        }

        private async void BtnOpenPatientDocumentExternal_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement el && el.Tag is TreatmentDocumentItemVm vm && vm.NoteEntity != null)
            {
                // Opens the attachment outside this window through the patients view model rather
                // than in the inline preview.
                await PatientsViewModel.OpenPatientDocumentByNoteAsync(_databaseService, _patient, vm.NoteEntity);
            }
        }

        /// <summary>Gesamte Dokumenten-Kachel ist nun klickbar - öffnet direkt In-Session Preview.</summary>
        private async void DocumentCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Klicks auf den Rechts-Button / Stift (eigene Buttons) nicht abfangen
            if (e.OriginalSource is DependencyObject src)
            {
                // Walks from the clicked element up to the card. If a Button lies on that path,
                // the card ignores the click and the button's own handler acts alone.
                DependencyObject? d = src;
                // The walk stops at the card itself, so buttons outside it are never considered.
                // If the chain ends in null first, the click falls through and opens the preview.
                while (d != null && d != sender)
                {
                    if (d is Button) return;
                    // Text elements such as Run are not Visuals, and VisualTreeHelper.GetParent
                    // throws for them, so the logical parent is used for those.
                    d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(d)
                        : LogicalTreeHelper.GetParent(d);
                }
            }

            if (sender is FrameworkElement el && el.Tag is TreatmentDocumentItemVm vm && vm.NoteEntity != null)
            {
                await OpenInlineDocumentPreviewAsync(vm);
            }
        }

        // ─── Inline Preview: Schließen, Zoom, Scroll ───

        private void BtnCloseInlineDocPreview_Click(object sender, RoutedEventArgs e) => CloseInlineDocumentPreview();

        /// <summary>
        /// Cancelling the token makes a load that is still running hit its cancellation checks and
        /// return, instead of filling the page list after the preview has been closed.
        /// </summary>
        private void CloseInlineDocumentPreview()
        {
            // Any exception from Cancel, such as one from a registered callback, is swallowed so
            // that closing always completes.
            try { _inlinePreviewCts?.Cancel(); } catch { }
            // Dropping the source means the next open creates a fresh one, while the old token
            // stays cancelled for any load still holding it.
            _inlinePreviewCts = null;
            _currentPreviewDoc = null;
            _inlinePreviewPages.Clear();
            InlinePreviewLoadingPanel.Visibility = Visibility.Collapsed;
            InlinePreviewFallbackPanel.Visibility = Visibility.Collapsed;
            DokumenteInlinePreviewContainer.Visibility = Visibility.Collapsed;
            DokumenteListContainer.Visibility = Visibility.Visible;
        }

        private async void BtnInlineOpenExternal_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPreviewDoc?.NoteEntity != null)
                await PatientsViewModel.OpenPatientDocumentByNoteAsync(_databaseService, _patient, _currentPreviewDoc.NoteEntity);
        }

        /// <summary>
        /// Buttons step the zoom by 0.2 and the mouse wheel by 0.15; both go through the same
        /// rounding and clamping.
        /// </summary>
        private void BtnInlineZoomOut_Click(object sender, RoutedEventArgs e) => AdjustInlinePreviewZoom(-0.2);
        private void BtnInlineZoomIn_Click(object sender, RoutedEventArgs e) => AdjustInlinePreviewZoom(+0.2);
        private void BtnInlineZoomReset_Click(object sender, RoutedEventArgs e)
        {
            // A reset skips the rounding path and sets exactly 1.0, then rescales every page.
            _inlinePreviewZoom = 1.0;
            BtnInlineZoomReset.Content = "100%";
            UpdateInlinePreviewPageWidths();
        }

        private void AdjustInlinePreviewZoom(double delta)
        {
            // Rounds to a 0.05 grid and clamps to 0.5–3.0. For example, 1.0 + 0.2 = 1.2, times 20
            // is 24, giving 1.2; at 2.9, adding 0.2 gives 3.1, clamped to 3.0; 1.0 − 0.15 gives
            // 0.85.
            _inlinePreviewZoom = Math.Clamp(Math.Round((_inlinePreviewZoom + delta) * 20) / 20.0, 0.5, 3.0);
            // The reset button doubles as the zoom display, for example 1.2 shows "120%".
            BtnInlineZoomReset.Content = $"{(int)Math.Round(_inlinePreviewZoom * 100)}%";
            UpdateInlinePreviewPageWidths();
        }

        private void InlinePreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl+wheel zooms; marking it handled stops the scroll viewer from also
            // scrolling. Any positive delta counts as one step, whatever its size.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                AdjustInlinePreviewZoom(e.Delta > 0 ? +0.15 : -0.15);
            }
        }

        /// <summary>
        /// Height changes are ignored because page width depends only on viewport width, and
        /// nothing is resized while the list is showing instead of the preview.
        /// </summary>
        private void InlinePreviewScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Bild-Breiten bei Fenster-Größenänderung anpassen
            if (e.WidthChanged && DokumenteInlinePreviewContainer.Visibility == Visibility.Visible)
                UpdateInlinePreviewPageWidths();
        }

        private double ComputeInlinePageDisplayWidth()
        {
            // ViewportWidth is used when it looks real. Otherwise ActualWidth is used, for example
            // before layout when the viewport reports 0, and 540 if the viewer is null.
            double viewportW = InlinePreviewScrollViewer?.ViewportWidth ?? 0;
            if (viewportW <= 40) viewportW = InlinePreviewScrollViewer?.ActualWidth ?? 540;
            // Bild-Breite: Viewport abzüglich 36 px Rand, min 260, skaliert mit Zoom
            return Math.Round(Math.Max(260, viewportW - 36) * _inlinePreviewZoom);
        }

        private void UpdateInlinePreviewPageWidths()
        {
            // Nothing is loaded, so there is nothing to rescale.
            if (_inlinePreviewPages.Count == 0) return;
            double w = ComputeInlinePageDisplayWidth();
            // Every page gets the same width, so all pages of a document scale together.
            foreach (var pg in _inlinePreviewPages) pg.DisplayWidth = w;
        }

        // ─── Dokument-Vorschau öffnen ───

        /// <summary>
        /// True when the data starts with the PDF header "%PDF".
        /// </summary>
        private static bool LooksLikePdf(byte[] data)
            => data != null && data.Length >= 4 && data[0] == (byte)'%' && data[1] == (byte)'P' && data[2] == (byte)'D' && data[3] == (byte)'F';

        /// <summary>
        /// Every await is followed by a cancellation check, so a load superseded by a newer open or
        /// a close returns without touching the shared page list or panels. Empty data, unsupported
        /// file types, PDFs with no pages and any other exception all end in the fallback panel.
        /// </summary>
        private async Task OpenInlineDocumentPreviewAsync(TreatmentDocumentItemVm vm)
        {
            if (vm.NoteEntity == null) return;

            // Laufende Vorschau abbrechen
            _inlinePreviewCts?.Cancel();
            // The previous source is cancelled above and then simply replaced; its token stays
            // cancelled for the load that still holds it.
            _inlinePreviewCts = new CancellationTokenSource();
            var ct = _inlinePreviewCts.Token;

            _currentPreviewDoc = vm;
            // The toolbar's copy button inserts the reference of the document shown.
            BtnInlineCopyDocRef.Tag = vm.CopySnippet;
            // Each newly opened document starts empty at 100% zoom, whatever the previous one
            // used.
            _inlinePreviewPages.Clear();
            _inlinePreviewZoom = 1.0;
            BtnInlineZoomReset.Content = "100%";

            // Panel umschalten: Karteien aus, Vorschau ein
            DokumenteListContainer.Visibility = Visibility.Collapsed;
            DokumenteInlinePreviewContainer.Visibility = Visibility.Visible;
            InlinePreviewFallbackPanel.Visibility = Visibility.Collapsed;
            InlinePreviewLoadingPanel.Visibility = Visibility.Visible;
            PreviewDocColorDotEllipse.Fill = vm.ColorTagDotBrush;

            // The page width is taken once before loading; later window resizes are applied
            // through the SizeChanged handler.
            double pageW = ComputeInlinePageDisplayWidth();

            try
            {
                var attachment = await _databaseService.GetNoteAttachmentAsync(vm.NoteEntity.Id);
                var data = attachment?.FileData;
                var fileName = attachment?.FileName;

                // Checked right after the database call, because another document may have been
                // opened or the preview closed while it ran.
                if (ct.IsCancellationRequested) return;

                // A missing attachment or one with zero bytes cannot be shown, so the fallback
                // replaces the loading panel.
                if (data == null || data.Length == 0)
                {
                    InlinePreviewLoadingPanel.Visibility = Visibility.Collapsed;
                    InlinePreviewFallbackPanel.Visibility = Visibility.Visible;
                    return;
                }

                bool success = false;

                // Detection here passes only the file name, so an image stored under a non-image
                // name falls through to the PDF check.
                if (PatientsViewModel.IsImageAttachment(fileName, null))
                {
                    // ── Bild: dekodieren auf UI-Thread (WIC), einmalig anzeigen ──
                    // SourceRect Crop-Logik aus PatientsViewModel beibehalten
                    var _sv = SettingsViewModel.LoadPersisted();
                    int _cropFor = _sv.SourceCropFormat; // 0=Off, 1=A4, 2=A5
                    // The ratio is target width over height. Any crop setting other than 1 or 2
                    // yields null, which means no crop.
                    double? _cropRatio = _cropFor switch { 1 => 1.0 / 1.4142, 2 => 1.0 / 1.1027, _ => null };

                    // With cropping, the image is decoded immediately so its pixel size is known
                    // before cropping. Without cropping, creation is delayed and the bitmap is
                    // frozen for display.
                    var source = PatientsViewModel.DecodeImageSafe(data,
                        _cropRatio.HasValue ? BitmapCreateOptions.None : BitmapCreateOptions.DelayCreation);

                    if (!_cropRatio.HasValue)
                        source.Freeze();

                    if (ct.IsCancellationRequested) return;

                    // Trims the excess side, anchored top-left. For example, 2000×2000 has aspect
                    // 1.0, which is above 0.7071, so the width becomes round(2000×0.7071) = 1414;
                    // 1000×2000 has aspect 0.5, so the height becomes round(1000/0.7071) = 1414.
                    // An exact match keeps the full size.
                    if (_cropRatio.HasValue && source.PixelWidth > 0 && source.PixelHeight > 0)
                    {
                        double imgAspect = (double)source.PixelWidth / source.PixelHeight;
                        int cropW = source.PixelWidth;
                        int cropH = source.PixelHeight;
                        if (imgAspect > _cropRatio.Value)
                            cropW = (int)Math.Round(source.PixelHeight * _cropRatio.Value);
                        else if (imgAspect < _cropRatio.Value)
                            cropH = (int)Math.Round(source.PixelWidth / _cropRatio.Value);

                        var cropped = new CroppedBitmap(source, new Int32Rect(0, 0, cropW, cropH));
                        cropped.Freeze();

                        if (ct.IsCancellationRequested) return;

                        // An image always becomes a single preview page numbered 1.
                        _inlinePreviewPages.Add(new InlineDocPageVm
                        {
                            ImageSource = cropped,
                            PageNumber = 1,
                            DisplayWidth = pageW
                        });
                        success = true;
                    }
                    else
                    {
                        _inlinePreviewPages.Add(new InlineDocPageVm
                        {
                            ImageSource = source,
                            PageNumber = 1,
                            DisplayWidth = pageW
                        });
                        success = true;
                    }
                }
                else
                {
                    // ── PDF: rendern, inkl. Source-Crop ──
                    bool isPdf = (fileName ?? "").EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                                 || LooksLikePdf(data);

                    // Anything that is neither an image nor recognised as PDF by its extension or
                    // its header bytes shows the fallback hint.
                    if (!isPdf)
                    {
                        // Nicht nativ darstellbarer Dateityp → Fallback-Hinweis
                        InlinePreviewLoadingPanel.Visibility = Visibility.Collapsed;
                        InlinePreviewFallbackPanel.Visibility = Visibility.Visible;
                        return;
                    }

                    // PDF als Byte-Array in temporäre Datei schreiben, dann rendern
                    string? tmpPdf = Path.Combine(Path.GetTempPath(), $"NdmPdfPrev_{Guid.NewGuid():N}.pdf");
                    // The renderer takes a file path, so the bytes go to a GUID-named temp file
                    // that the finally block deletes on every exit, including the cancellation
                    // returns.
                    try
                    {
                        // The write observes the token; cancellation throws
                        // OperationCanceledException, which the outer catch swallows.
                        await File.WriteAllBytesAsync(tmpPdf, data, ct);
                        if (ct.IsCancellationRequested) return;

                        // Settings are read on each open, so a changed crop format applies from
                        // the next preview on.
                        var _sv = SettingsViewModel.LoadPersisted();
                        int _cropFor = _sv.SourceCropFormat;
                        double? _cropRatio = _cropFor switch { 1 => 1.0 / 1.4142, 2 => 1.0 / 1.1027, _ => null };

                        // 96 DPI reicht für die Vorschau aus, da die Vorschau-Anzeige ca. 500px breit ist.
                        int thumbDpi = 96;
                        // Rendering on the thread pool keeps the UI responsive. The token passed
                        // to Task.Run only prevents a render that has not started, so the check
                        // after the await is what drops a finished but superseded result.
                        var renderedPages = await Task.Run(() => PdfProfessionalRenderer.RenderAllPages(tmpPdf, thumbDpi), ct);
                        if (ct.IsCancellationRequested) return;

                        // A PDF that yields no pages shows the fallback rather than an empty page
                        // list.
                        if (renderedPages.Count == 0)
                        {
                            InlinePreviewLoadingPanel.Visibility = Visibility.Collapsed;
                            InlinePreviewFallbackPanel.Visibility = Visibility.Visible;
                            return;
                        }

                        foreach (var page in renderedPages)
                        {
                            if (_cropRatio.HasValue && page.PixelWidth > 0 && page.PixelHeight > 0)
                            {
                                // Seitenverhältnis berechnen
                                double imgAspect = (double)page.PixelWidth / page.PixelHeight;
                                // Each page is cropped with the same top-left rule as images:
                                // `crop` is the kept width and `ch` the kept height.
                                int crop = page.PixelWidth, ch = page.PixelHeight;
                                
                                if (imgAspect > _cropRatio.Value)
                                    crop = (int)Math.Round(page.PixelHeight * _cropRatio.Value);
                                else if (imgAspect < _cropRatio.Value)
                                    ch = (int)Math.Round(page.PixelWidth / _cropRatio.Value);

                                var cb = new CroppedBitmap(page, new Int32Rect(0, 0, crop, ch));
                                cb.Freeze();
                                // The list is cleared at open, so Count + 1 gives 1-based
                                // sequential page numbers.
                                _inlinePreviewPages.Add(new InlineDocPageVm
                                {
                                    ImageSource = cb,
                                    PageNumber = _inlinePreviewPages.Count + 1,
                                    DisplayWidth = pageW
                                });
                            }
                            else
                            {
                                _inlinePreviewPages.Add(new InlineDocPageVm
                                {
                                    ImageSource = page,
                                    PageNumber = _inlinePreviewPages.Count + 1,
                                    DisplayWidth = pageW
                                });
                            }
                        }
                        success = true;
                    }
                    finally
                    {
                        // Deletion errors are ignored so that a locked temp file cannot turn a
                        // rendered preview into an error.
                        try { if (File.Exists(tmpPdf)) File.Delete(tmpPdf); } catch { }
                    }
                }

                // A final check, so a superseded load never hides the loading panel of the newer
                // preview.
                if (ct.IsCancellationRequested) return;
                InlinePreviewLoadingPanel.Visibility = Visibility.Collapsed;
                if (!success)
                    InlinePreviewFallbackPanel.Visibility = Visibility.Visible;
            }
            catch (OperationCanceledException) { /* bewusst abgebrochen */ }
            catch (Exception ex)
            {
                // Other errors go to the debug output and show the fallback; deliberate
                // cancellations above are swallowed without any UI change.
                System.Diagnostics.Debug.WriteLine($"[InlinePreview] {ex}");
                InlinePreviewLoadingPanel.Visibility = Visibility.Collapsed;
                InlinePreviewFallbackPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Rebuilds the timeline from notes categorised "Zeitstrahl" (events) and "ZeitstrahlPhase"
        /// (phases), deserialising each note's JSON. Notes that fail to parse are skipped silently.
        /// It then fills one column per year of age, sorts events and phases, and rebinds the three
        /// controls.
        /// </summary>
        private void BuildNaturaTrackLists()
        {
            _timelineEvents.Clear();
            _timelinePhases.Clear();
            _timelineColumns.Clear();

            var serializerEvents = new List<TimelineEventModel>();
            foreach (var note in _allNotes)
            {
                if (note.Kategorie == "Zeitstrahl")
                {
                    try
                    {
                        var item = JsonSerializer.Deserialize<TimelineEventModel>(note.Inhalt);
                        if (item != null)
                        {
                            // With a year: age = year − birth year, or the stored Age without a
                            // birthday; for birth year 1980 and event year 1995, age is 15. With
                            // only an age: year = birth year + age, or the current year − 30 + age
                            // without a birthday. With neither, both stay 0.
                            int ageVal = 0;
                            int yearVal = 0;
                            if (item.Year.HasValue)
                            {
                                yearVal = item.Year.Value;
                                if (_patient.Geburtstag.HasValue)
                                    ageVal = item.Year.Value - _patient.Geburtstag.Value.Year;
                                else
                                    ageVal = item.Age ?? 0;
                            }
                            else if (item.Age.HasValue)
                            {
                                ageVal = item.Age.Value;
                                if (_patient.Geburtstag.HasValue)
                                    yearVal = _patient.Geburtstag.Value.Year + item.Age.Value;
                                else
                                    yearVal = DateTime.Today.Year - 30 + item.Age.Value;
                            }

                            // Events dated before birth give negative ages; these are clamped to 0
                            // so they land in the first column. The year is not clamped.
                            ageVal = Math.Max(0, ageVal);
                            item.CalculatedAge = ageVal;
                            item.CalculatedYear = yearVal;

                            if (string.IsNullOrWhiteSpace(item.Category)) item.Category = "Sonstiges";
                            serializerEvents.Add(item);

                            // UI VM
                            string flagPrefix = item.IsOnset ? "⚡ Beschwerdebeginn" : (item.Marked ? "⭐ Wichtig" : "");
                            // An onset flag outranks the "important" flag, and both outrank the
                            // neutral look; the badge falls back to the category colour.
                            string cardBg = item.IsOnset ? "#0DDC2626" : (item.Marked ? "#0DF59E0B" : "#0864748B");
                            string cardBorder = item.IsOnset ? "#35DC2626" : (item.Marked ? "#35F59E0B" : "#2264748B");
                            string badgeCol = item.IsOnset ? "#DC2626" : (item.Marked ? "#D97706" : item.CategoryColor);

                            // Standard-Brush Referenzen für häufige Farben (0 Allokation, 0 Freeze)
                            Brush badgeBrush;
                            // The default green category reuses the shared application brush. A
                            // new frozen brush is created if there is no application or the
                            // resource is missing.
                            if (!item.IsOnset && !item.Marked && item.CategoryColor == "#5A8F69")
                            {
                                // Exakt derselbe Farbcode wie NdGreenGradient → Referenz
                                badgeBrush = Application.Current?.Resources["NdGreenGradient"] as Brush
                                             ?? CreateFrozenBrush(badgeCol);
                            }
                            else
                            {
                                badgeBrush = CreateFrozenBrush(badgeCol);
                            }

                            _timelineEvents.Add(new TreatmentTimelineEventVm
                            {
                                SortAge = ageVal,
                                SortYear = yearVal,
                                AgeText = $"{ageVal} J.",
                                YearText = yearVal > 0 ? yearVal.ToString() : "–",
                                Category = string.IsNullOrWhiteSpace(item.Category) ? "Lebensereignis" : item.Category,
                                CategoryColor = item.CategoryColor,
                                EventText = item.Event ?? string.Empty,
                                CommentText = item.Comment ?? string.Empty,
                                FlagPrefix = flagPrefix,
                                CardBackground = CreateFrozenBrush(cardBg),
                                CardBorderBrush = CreateFrozenBrush(cardBorder),
                                BadgeBackground = badgeBrush
                            });
                        }
                    }
                    catch { }
                }
                else if (note.Kategorie == "ZeitstrahlPhase")
                {
                    try
                    {
                        var item = JsonSerializer.Deserialize<TimelinePhaseModel>(note.Inhalt);
                        if (item != null)
                        {
                            // Phases are sorted later by FromAge only; the age span is shown as
                            // text.
                            _timelinePhases.Add(new TreatmentTimelinePhaseVm
                            {
                                FromAge = item.FromAge,
                                AgeSpanText = $"{item.FromAge} – {item.ToAge} J.",
                                Title = item.Name ?? string.Empty
                            });
                        }
                    }
                    catch { }
                }
            }

            // The axis runs to the patient's current age, or 40 without a birthday, and is
            // extended further if any event lies at a higher age.
            int maxAge = _patient.Geburtstag.HasValue 
                ? CalculateAge(_patient.Geburtstag.Value.Date, DateTime.Today) 
                : 40;
            maxAge = Math.Max(0, maxAge);

            if (serializerEvents.Count > 0)
            {
                int evMax = serializerEvents.Max(e => e.CalculatedAge);
                if (evMax > maxAge) maxAge = evMax;
            }

            // Creates one column per age from 0 to maxAge inclusive, so maxAge 40 gives 41
            // columns. Each column collects the events whose calculated age matches it.
            for (int age = 0; age <= maxAge; age++)
            {
                var col = new TimelineColumnModel { Age = age };
                foreach (var evt in serializerEvents.Where(e => e.CalculatedAge == age))
                    col.Events.Add(evt);

                // Labels appear on every fifth age, plus the first and last. With maxAge 42, that
                // is 0, 5, …, 40 and 42.
                col.ShowLabel = (age % 5 == 0) || (age == maxAge) || (age == 0);
                _timelineColumns.Add(col);
            }

            // Clearing ItemsSource first makes the control re-read the collection even when the
            // same instance is assigned again.
            VisualTimelineItemsControl.ItemsSource = null;
            VisualTimelineItemsControl.ItemsSource = _timelineColumns;

            // Events are replaced by a new list sorted by age, then year; the columns above keep
            // the notes' original order within each age.
            _timelineEvents = _timelineEvents
                .OrderBy(e => e.SortAge)
                .ThenBy(e => e.SortYear)
                .ToList();

            _timelinePhases = _timelinePhases.OrderBy(p => p.FromAge).ToList();

            NaturaTrackPhasesItemsControl.ItemsSource = null;
            NaturaTrackPhasesItemsControl.ItemsSource = _timelinePhases;
            NaturaTrackPhasesSection.Visibility = _timelinePhases.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            NaturaTrackEventsItemsControl.ItemsSource = null;
            NaturaTrackEventsItemsControl.ItemsSource = _timelineEvents;
            NaturaTrackEmptyHintText.Visibility = _timelineEvents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Horizontale Mausrad-Scrollung im Detailbereich (in Vollbildsitzung)
        private void TimelineScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only when a horizontal scrollbar is showing does the wheel scroll sideways;
            // otherwise normal vertical scrolling goes ahead.
            if (sender is ScrollViewer sv && sv.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            {
                // Subtracting the delta makes wheel-down move right: a delta of −120 increases the
                // offset by 120.
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Forms are numbered newest first, so "Bogen #1" is the most recent. Unparseable notes are
        /// skipped without using up a number. Each parsed form carries its note Id in FirestoreId.
        /// </summary>
        private async Task BuildAnamneseDataAsync()
        {
            // Alle Notizen mit Kategorie "Anamnesebogen" heraussuchen, neueste zuerst.
            _anamnesen.Clear();
            var anamneseNotes = _allNotes
                .Where(n => n.Kategorie == "Anamnesebogen")
                .OrderByDescending(n => n.CreatedAt)
                .ToList();

            var selectList = new List<TreatmentAnamneseSelectVm>();
            int bogenIndex = 1;
            foreach (var note in anamneseNotes)
            {
                try
                {
                    var dto = JsonSerializer.Deserialize<WebAnamneseDto>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (dto != null)
                    {
                        dto.FirestoreId = note.Id;
                        _anamnesen.Add(dto);
                        
                        selectList.Add(new TreatmentAnamneseSelectVm
                        {
                            Dto = dto,
                            DisplayTitle = $"Bogen #{bogenIndex} ({note.CreatedAt:dd.MM.yyyy})"
                        });
                        bogenIndex++;
                    }
                }
                catch { }
            }

            CmbAnamneseSelect.ItemsSource = selectList;
            // The selector is shown only when there is more than one form to choose from.
            CmbAnamneseSelect.Visibility = selectList.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            if (selectList.Count > 0)
            {
                // Selects and renders the newest form. With no forms, the categories are cleared
                // and the empty hint is shown instead.
                CmbAnamneseSelect.SelectedIndex = 0;
                await UpdateAnamneseUiAsync(selectList[0].Dto);
            }
            else
            {
                _currentAnamneseCats.Clear();
                AnamneseCategoriesItemsControl.ItemsSource = null;
                AnamneseEmptyHintText.Visibility = Visibility.Visible;
            }
        }

        private async void CmbAnamneseSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbAnamneseSelect.SelectedItem is TreatmentAnamneseSelectVm selected)
            {
                await UpdateAnamneseUiAsync(selected.Dto);
            }
        }

        /// <summary>
        /// Re-renders the selected form, or the newest parsed form when nothing is selected; with
        /// no forms it does nothing.
        /// </summary>
        private async void TxtAnamneseSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (CmbAnamneseSelect.SelectedItem is TreatmentAnamneseSelectVm selected)
            {
                await UpdateAnamneseUiAsync(selected.Dto);
            }
            else if (_anamnesen.Count > 0)
            {
                await UpdateAnamneseUiAsync(_anamnesen[0]);
            }
        }

        /// <summary>
        /// Same selection rule as the search handler: the selected form, otherwise the newest,
        /// otherwise nothing.
        /// </summary>
        private async void ChkAnamneseOnlyAnswered_Click(object sender, RoutedEventArgs e)
        {
            if (CmbAnamneseSelect.SelectedItem is TreatmentAnamneseSelectVm selected)
            {
                await UpdateAnamneseUiAsync(selected.Dto);
            }
            else if (_anamnesen.Count > 0)
            {
                await UpdateAnamneseUiAsync(_anamnesen[0]);
            }
        }
    }
}

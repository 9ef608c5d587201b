/*
 * Code-behind for a documentation editor window built around WPF RichTextBoxes. It tracks which
 * editor box is the target, drives a bold/italic/underline/bullet toolbar and context menu, and
 * changes Enter and Backspace so that "• " and "- " lines continue and end like a list. Each text
 * change refreshes a word and character status line and restarts a two-second timer that asks the
 * DokuEditorViewModel to save an auto-recovery draft; closing with unsaved changes asks for
 * confirmation and then deletes that draft. A templates overlay offers built-in section schemas,
 * user templates kept as RTF in a JSON file, and a searchable snippet list built from the
 * medication and homework libraries and the settings' document templates. Every insert from the
 * toolbar or overlay appends at the end of the document inside RtfHelper.RunBatchUpdate, after an
 * empty spacer paragraph when content already exists, and then moves the caret from a dispatcher
 * callback queued at Input priority.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Windows;

namespace PraxismanagerV2.Views.Windows;

public partial class DokuEditorWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// User templates shown in the overlay. LoadCustomTemplates fills this collection from the JSON
    /// file, and SaveCustomTemplates writes it back in the order it holds.
    /// </summary>
    public ObservableCollection<DokuCustomTemplateItem> CustomTemplates { get; } = new();
    /// <summary>
    /// The visible snippet list. FilterPracticeSnippets rebuilds it from _allPracticeSnippets and
    /// keeps at most 120 entries.
    /// </summary>
    public ObservableCollection<DokuSnippetEntry> FilteredPracticeSnippets { get; } = new();
    /// <summary>
    /// Every snippet from all three sources. LoadPracticeSnippetsAsync rebuilds it each time the
    /// overlay opens, and the search box only ever reads it.
    /// </summary>
    private readonly List<DokuSnippetEntry> _allPracticeSnippets = new();
    /// <summary>
    /// The editor box that toolbar and menu actions act on. Focus, selection changes and every edit
    /// action update it, and GetTargetRichTextBox checks it first.
    /// </summary>
    private RichTextBox? _activeRichTextBox;
    /// <summary>
    /// Set on the first focus of TxtMainDoku, so the move of the caret to the end happens once per
    /// window.
    /// </summary>
    private bool _initialMainFocusApplied;
    /// <summary>
    /// Stays false until Loaded fires. Text changes raised while the window is still being built
    /// therefore neither schedule an auto-save nor touch the status line early.
    /// </summary>
    private bool _isEditorLoaded;
    /// <summary>
    /// Created lazily by ScheduleAutoSaveDraft and reused afterwards, so only one debounce timer
    /// ever exists.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _autoSaveTimer;
    /// <summary>
    /// True after the template file could not be read or parsed. SaveCustomTemplates refuses to
    /// write while this is set.
    /// </summary>
    private bool _customTemplatesLoadFailed;
    /// <summary>
    /// Result of the last SaveCustomTemplates call. The save button reads it to roll back a
    /// template that was not persisted.
    /// </summary>
    private bool _customTemplatesSaveFailed;

    /// <summary>
    /// A built-in schema. Each section adds one bold heading paragraph, and each bullet string
    /// becomes one paragraph whose text is used exactly as written.
    /// </summary>
    private sealed record BuiltInDokuTemplate(
        string Title,
        string Subtitle,
        (string Heading, string[] Bullets)[] Sections);

    /// <summary>
    /// The position in this array is the index that BtnApplyBuiltInTemplate_Click parses from a
    /// button Tag. Entry 0 is also what the full-schema button inserts.
    /// </summary>
    private static readonly BuiltInDokuTemplate[] BuiltInTemplates =
    {
        new(
            "Komplette Behandlungs-Doku",
            "Anamnese, Befund, Therapie & Empfehlung mit Aufzählung",
            new[]
            {
                ("Anamnese / Verlauf:", new[] { "• " }),
                ("Befund / Untersuchung:", new[] { "• " }),
                ("Durchgeführte Behandlung / Therapie:", new[] { "• " }),
                ("Empfehlung / Weiteres Vorgehen:", new[] { "• " })
            }),

        new(
            "Erstanamnese & Untersuchung",
            "Ausführliche Erstaufnahme inkl. Vitalwerte & naturheilkundlichem Befund",
            new[]
            {
                ("Vorbericht / Hauptbeschwerde:", new[] { "• " }),
                ("Allgemeinbefund & Vitalwerte:", new[] { "• Allgemeinzustand: ", "• Blutdruck / Puls / Temperatur: ", "• Atmung / Haut & Schleimhäute: " }),
                ("Naturheilkundlicher Befund:", new[] { "• " }),
                ("Erste Einschätzung & Therapieplan:", new[] { "• " })
            }),

        new(
            "Verlaufskontrolle / Folgetermin",
            "Rückmeldung des Patienten, Fortschritt & Anpassung",
            new[]
            {
                ("Rückmeldung Patient (seit letztem Termin):", new[] { "• " }),
                ("Kontrollbefund / Fortschritt:", new[] { "• " }),
                ("Durchgeführte Behandlung / Anpassung:", new[] { "• " }),
                ("Weiteres Vorgehen / Nächster Termin:", new[] { "• " })
            }),

        new(
            "Telefonat / Beratung / Kurznotiz",
            "Kompakte Dokumentation für Rücksprachen",
            new[]
            {
                ("Anlass / Rücksprache mit Patient:", new[] { "• " }),
                ("Besprochene Maßnahmen / Änderung:", new[] { "• " }),
                ("Vereinbartes Vorgehen:", new[] { "• " })
            })
    };


    /// <summary>
    /// The view model is injected and set as DataContext. Handlers reach it later by casting
    /// DataContext, so they do nothing if it is replaced by another type.
    /// </summary>
    public DokuEditorWindow(DokuEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        
        // Makes the main box the default target, so toolbar clicks that happen before any editor
        // gets focus still have a box to work on.
        _activeRichTextBox = TxtMainDoku;

        this.Closing += DokuEditorWindow_Closing;
        this.Loaded += DokuEditorWindow_Loaded;
    }

    /// <summary>
    /// Parses a "#AARRGGBB" or "#RRGGBB" string and freezes the brush, which makes it immutable and
    /// lets the static instances below be shared by every toolbar button. A string that fails to
    /// parse yields SeaGreen instead of an exception in the static initialiser.
    /// </summary>
    private static Brush CreateFrozenBrush(string hex)
    {
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch
        {
            return System.Windows.Media.Brushes.SeaGreen;
        }
    }

    /// <summary>
    /// The three highlight brushes use the same green: the background is faint, the border is
    /// half-transparent and the foreground is opaque.
    /// </summary>
    private static readonly Brush ActiveFormatBgBrush = CreateFrozenBrush("#2210B981");
    private static readonly Brush ActiveFormatBorderBrush = CreateFrozenBrush("#8810B981");
    private static readonly Brush ActiveFormatFgBrush = CreateFrozenBrush("#10B981");

    /// <summary>
    /// From here on text changes may schedule auto-saves. The status line and toolbar are refreshed
    /// once so they match the content that was bound before loading.
    /// </summary>
    private void DokuEditorWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _isEditorLoaded = true;
        UpdateEditorStatus();
        UpdateFormattingToolbarState();
    }

    /// <summary>
    /// Debounces auto-save. Every call stops and restarts the timer, so the draft is written 2
    /// seconds after the last keystroke and not on each one. Typing without a pause longer than 2
    /// seconds keeps pushing the save back.
    /// </summary>
    private void ScheduleAutoSaveDraft()
    {
        if (!_isEditorLoaded)
        {
            return;
        }

        if (_autoSaveTimer is null)
        {
            _autoSaveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _autoSaveTimer.Tick += (_, _) =>
            {
                // The timer is stopped before flushing so it fires only once per pause, instead of
                // repeating every 2 seconds.
                _autoSaveTimer.Stop();
                FlushAutoSaveDraft();
            };
        }

        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// Public so that code outside the window can force an immediate draft save. It also cancels
    /// any pending timer tick, so the same draft is not saved twice.
    /// </summary>
    public void FlushAutoSaveDraft()
    {
        _autoSaveTimer?.Stop();

        if (DataContext is DokuEditorViewModel vm)
        {
            vm.SaveAutoRecoveryDraft();
            UpdateEditorStatus();
        }
    }

    /// <summary>
    /// Stops the timer first so no draft save fires while the dialog is open. If the user chooses
    /// No, closing is cancelled. If the user confirms, the recovery draft is deleted. When there
    /// are no unsaved changes, the draft is left as it is.
    /// </summary>
    private void DokuEditorWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _autoSaveTimer?.Stop();
        if (DataContext is DokuEditorViewModel vm && vm.HasUnsavedChanges())
        {
            var result = AppDialog.Show(
                "Achtung, du hast ungespeicherte Eingaben!\n\nMöchtest du das Fenster wirklich schließen? Alle nicht gespeicherten Eingaben gehen verloren.",
                "Ungespeicherte Dokumentation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }
            vm.DeleteAutoRecoveryDraft();
        }
    }

    /// <summary>
    /// Picks the box that edit actions should act on, in this order: the last active box if it is
    /// loaded and editable, then TxtMainDoku if editable, then the last editable RichTextBox found
    /// inside EditorScrollViewer. Returns null if none qualifies, and every caller treats null as
    /// "do nothing".
    /// </summary>
    private RichTextBox? GetTargetRichTextBox()
    {
        if (_activeRichTextBox is not null && _activeRichTextBox.IsLoaded && !_activeRichTextBox.IsReadOnly)
        {
            return _activeRichTextBox;
        }

        if (TxtMainDoku is not null && !TxtMainDoku.IsReadOnly)
        {
            return TxtMainDoku;
        }

        return FindVisualChildren<RichTextBox>(EditorScrollViewer).LastOrDefault(r => !r.IsReadOnly);
    }

    /// <summary>
    /// Walks the visual tree depth-first in pre-order, yielding each parent before its descendants.
    /// LastOrDefault in the caller therefore returns the match that comes last in document order.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null) yield break;

        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                yield return match;
            }

            foreach (T descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// On the first focus of the main box with no selection, the caret jumps to the end of the
    /// document, so typing continues existing text instead of starting at the top.
    /// </summary>
    private void EditorRichTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is RichTextBox rtb)
        {
            _activeRichTextBox = rtb;

            if (rtb == TxtMainDoku && !_initialMainFocusApplied)
            {
                _initialMainFocusApplied = true;
                if (rtb.Selection.IsEmpty)
                {
                    rtb.CaretPosition = rtb.Document.ContentEnd;
                }
            }

            RtfHelper.ScrollCaretIntoView(rtb);
            UpdateFormattingToolbarState();
        }
    }

    private void EditorRichTextBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is RichTextBox rtb)
        {
            _activeRichTextBox = rtb;
            UpdateFormattingToolbarState();
        }
    }

    /// <summary>
    /// Each text change refreshes the counters and pushes the auto-save back by another 2 seconds.
    /// </summary>
    private void EditorRichTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateEditorStatus();
        ScheduleAutoSaveDraft();
    }

    /// <summary>
    /// Builds the status line from TxtMainDoku only, even when another box is active. Zero-width
    /// spaces are removed before counting, and words are runs of non-whitespace. For example, "•
    /// Kopfschmerz seit 3 Tagen" gives 5 words and 26 characters, and the bullet counts as a word.
    /// The view model's auto-draft text, when present, is shown in front of the counts.
    /// </summary>
    private void UpdateEditorStatus()
    {
        if (TxtMainDoku?.Document is null || TxtEditorStatus is null)
        {
            return;
        }

        string plainUnified = RtfHelper.ExtractPlainTextFromDocument(TxtMainDoku.Document);
        string cleanText = plainUnified.Replace('\u200B'.ToString(), "");
        int charCount = cleanText.Length;
        int wordCount = string.IsNullOrWhiteSpace(cleanText) ? 0 : System.Text.RegularExpressions.Regex.Matches(cleanText.Trim(), @"\S+").Count;

        string liveCount = $"{wordCount} {(wordCount == 1 ? "Wort" : "Wörter")} · {charCount} Zeichen";
        string autoSaveStatus = (DataContext as DokuEditorViewModel)?.AutoDraftStatusText ?? string.Empty;
        TxtEditorStatus.Text = string.IsNullOrWhiteSpace(autoSaveStatus) ? liveCount : autoSaveStatus + "  ·  " + liveCount;
    }

    #region Standard Formatting Toolbar

    /// <summary>
    /// Highlights each toolbar button whose format is active at the selection. For a mixed
    /// selection, GetPropertyValue returns UnsetValue, so the button stays unhighlighted. Any
    /// exception while reading properties leaves the buttons as they were.
    /// </summary>
    private void UpdateFormattingToolbarState()
    {
        if (BtnFormatBold is null || BtnFormatItalic is null || BtnFormatUnderline is null || BtnFormatBullet is null)
        {
            return;
        }

        var rtb = GetTargetRichTextBox();
        if (rtb?.Selection is null)
        {
            ApplyFormatButtonActiveStyle(BtnFormatBold, false);
            ApplyFormatButtonActiveStyle(BtnFormatItalic, false);
            ApplyFormatButtonActiveStyle(BtnFormatUnderline, false);
            ApplyFormatButtonActiveStyle(BtnFormatBullet, false);
            return;
        }

        try
        {
            var weightValue = rtb.Selection.GetPropertyValue(Run.FontWeightProperty);
            // Anything from SemiBold (600) upward counts as bold, so SemiBold text also lights the
            // bold button, not only Bold (700).
            bool isBold = weightValue != DependencyProperty.UnsetValue && weightValue is FontWeight w && w >= FontWeights.SemiBold;

            var styleValue = rtb.Selection.GetPropertyValue(Run.FontStyleProperty);
            bool isItalic = styleValue != DependencyProperty.UnsetValue && styleValue.Equals(FontStyles.Italic);

            var decoView = rtb.Selection.GetPropertyValue(Run.TextDecorationsProperty) as TextDecorationCollection;
            bool isUnderline = decoView != null && decoView.Any(d => d.Location == TextDecorationLocation.Underline);

            bool isBulletLine = false;
            // The bullet state follows the paragraph that holds the start of the selection,
            // falling back to the caret's paragraph.
            var currentPara = rtb.Selection.Start?.Paragraph ?? rtb.CaretPosition?.Paragraph;
            if (currentPara != null)
            {
                string lineText = new TextRange(currentPara.ContentStart, currentPara.ContentEnd).Text.TrimEnd('\r', '\n');
                isBulletLine = TryParseBulletLine(lineText, out _, out _);
            }

            ApplyFormatButtonActiveStyle(BtnFormatBold, isBold);
            ApplyFormatButtonActiveStyle(BtnFormatItalic, isItalic);
            ApplyFormatButtonActiveStyle(BtnFormatUnderline, isUnderline);
            ApplyFormatButtonActiveStyle(BtnFormatBullet, isBulletLine);
        }
        catch { }
    }

    /// <summary>
    /// Deactivating clears the local values instead of setting defaults, so the button falls back
    /// to its style and theme values.
    /// </summary>
    private static void ApplyFormatButtonActiveStyle(Button btn, bool isActive)
    {
        if (isActive)
        {
            btn.Background = ActiveFormatBgBrush;
            btn.BorderBrush = ActiveFormatBorderBrush;
            btn.BorderThickness = new Thickness(1);
            btn.Foreground = ActiveFormatFgBrush;
        }
        else
        {
            btn.ClearValue(Control.BackgroundProperty);
            btn.ClearValue(Control.BorderBrushProperty);
            btn.ClearValue(Control.BorderThicknessProperty);
            btn.ClearValue(Control.ForegroundProperty);
        }
    }

    /// <summary>
    /// The box gets focus before the command runs, because the editing command is executed against
    /// that box as its target. Afterwards the document is pushed through
    /// RtfHelper.SyncDocumentToBoundProperty and the status line and toolbar are refreshed.
    /// </summary>
    private void ExecuteFormattingCommand(RichTextBox? rtb, System.Windows.Input.RoutedUICommand command)
    {
        if (rtb is null || rtb.IsReadOnly)
        {
            return;
        }

        _activeRichTextBox = rtb;
        rtb.Focus();
        command.Execute(null, rtb);
        RtfHelper.SyncDocumentToBoundProperty(rtb);
        UpdateEditorStatus();
        UpdateFormattingToolbarState();
    }

    private void BtnFormatBold_Click(object sender, RoutedEventArgs e)
    {
        ExecuteFormattingCommand(GetTargetRichTextBox(), EditingCommands.ToggleBold);
    }

    private void BtnFormatItalic_Click(object sender, RoutedEventArgs e)
    {
        ExecuteFormattingCommand(GetTargetRichTextBox(), EditingCommands.ToggleItalic);
    }

    private void BtnFormatUnderline_Click(object sender, RoutedEventArgs e)
    {
        ExecuteFormattingCommand(GetTargetRichTextBox(), EditingCommands.ToggleUnderline);
    }

    private void BtnFormatBullet_Click(object sender, RoutedEventArgs e)
    {
        ToggleBulletsOnRichTextBox(GetTargetRichTextBox());
    }


    /// <summary>
    /// Undo and redo go through the box's own undo stack. Focus is set even when there is nothing
    /// to undo, so the toolbar click always returns the caret to the editor.
    /// </summary>
    private void BtnUndo_Click(object sender, RoutedEventArgs e)
    {
        var rtb = GetTargetRichTextBox();
        if (rtb is null || rtb.IsReadOnly)
        {
            return;
        }

        rtb.Focus();
        if (rtb.CanUndo)
        {
            rtb.Undo();
            RtfHelper.SyncDocumentToBoundProperty(rtb);
            UpdateEditorStatus();
            UpdateFormattingToolbarState();
        }
    }

    private void BtnRedo_Click(object sender, RoutedEventArgs e)
    {
        var rtb = GetTargetRichTextBox();
        if (rtb is null || rtb.IsReadOnly)
        {
            return;
        }

        rtb.Focus();
        if (rtb.CanRedo)
        {
            rtb.Redo();
            RtfHelper.SyncDocumentToBoundProperty(rtb);
            UpdateEditorStatus();
            UpdateFormattingToolbarState();
        }
    }

    /// <summary>
    /// Returns the box a context menu was opened on, but only when the menu item sits directly in
    /// the ContextMenu. Items nested in a submenu have a MenuItem parent, and for them the fallback
    /// is used.
    /// </summary>
    private static RichTextBox? ResolveContextMenuRichTextBox(object sender, RichTextBox fallback)
    {
        if (sender is MenuItem menuItem
            && menuItem.Parent is ContextMenu contextMenu
            && contextMenu.PlacementTarget is RichTextBox target)
        {
            return target;
        }

        return fallback;
    }

    private void FormatBold_Click(object sender, RoutedEventArgs e)
    {
        ExecuteFormattingCommand(ResolveContextMenuRichTextBox(sender, GetTargetRichTextBox()), EditingCommands.ToggleBold);
    }

    private void FormatItalic_Click(object sender, RoutedEventArgs e)
    {
        ExecuteFormattingCommand(ResolveContextMenuRichTextBox(sender, GetTargetRichTextBox()), EditingCommands.ToggleItalic);
    }

    private void FormatUnderline_Click(object sender, RoutedEventArgs e)
    {
        ExecuteFormattingCommand(ResolveContextMenuRichTextBox(sender, GetTargetRichTextBox()), EditingCommands.ToggleUnderline);
    }

    private void ContextMenuBullet_Click(object sender, RoutedEventArgs e)
    {
        ToggleBulletsOnRichTextBox(ResolveContextMenuRichTextBox(sender, GetTargetRichTextBox()));
    }

    /// <summary>
    /// Toggles bullets as a group. When every selected paragraph already is a bullet line, all
    /// prefixes are removed; otherwise "• " is prepended to each paragraph that is neither a bullet
    /// nor a quote line. Example: selected "• A", "B" and "" become "• A", "• B" and "• ". If the
    /// selection is empty, the caret lands after the last bullet that was added to an empty
    /// paragraph.
    /// </summary>
    private void ToggleBulletsOnRichTextBox(RichTextBox? rtb)
    {
        if (rtb is null || rtb.IsReadOnly)
        {
            return;
        }

        _activeRichTextBox = rtb;
        rtb.Focus();

        RtfHelper.RunBatchUpdate(rtb, () =>
        {
            var paragraphs = GetSelectedParagraphs(rtb);
            // With no paragraph under the selection, a new empty paragraph is appended so the
            // toggle has something to bullet.
            if (paragraphs.Count == 0)
            {
                var newPara = new Paragraph
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    Foreground = rtb.Foreground
                };
                rtb.Document.Blocks.Add(newPara);
                paragraphs.Add(newPara);
            }

            bool allAlreadyBullets = paragraphs.All(p =>
            {
                string line = new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n');
                return TryParseBulletLine(line, out _, out _);
            });

            if (allAlreadyBullets)
            {
                foreach (var p in paragraphs)
                {
                    RemoveBulletPrefixFromParagraph(p);
                }
            }
            else
            {
                Run? focusRun = null;
                foreach (var p in paragraphs)
                {
                    string line = new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n');
                    if (RtfHelper.IsQuoteLine(line) || TryParseBulletLine(line, out _, out _))
                    {
                        continue;
                    }

                    // An empty or whitespace-only paragraph is replaced by the bare prefix and
                    // remembered as the caret target. A paragraph with text keeps its inlines, and
                    // the prefix run is inserted in front of them.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        p.Inlines.Clear();
                        // The prefix run is forced to normal weight and style so it does not take
                        // on bold or italic from the paragraph it is placed in.
                        var run = new Run("• ") { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal };
                        p.Inlines.Add(run);
                        focusRun = run;
                    }
                    else
                    {
                        var bulletRun = new Run("• ") { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal };
                        if (p.Inlines.FirstInline != null)
                        {
                            p.Inlines.InsertBefore(p.Inlines.FirstInline, bulletRun);
                        }
                        else
                        {
                            p.Inlines.Add(bulletRun);
                        }
                    }
                }

                if (focusRun != null && rtb.Selection.IsEmpty)
                {
                    rtb.CaretPosition = focusRun.ContentEnd;
                }
            }
        });

        UpdateEditorStatus();
        UpdateFormattingToolbarState();
    }

    /// <summary>
    /// Returns the top-level paragraphs from the one holding the selection start to the one holding
    /// its end, inclusive. Only direct children of Document.Blocks are scanned. If the start
    /// paragraph sits inside another block, the loop finds nothing and the start paragraph is
    /// returned alone. If the end paragraph is never met, capturing runs to the last paragraph.
    /// </summary>
    private static List<Paragraph> GetSelectedParagraphs(RichTextBox rtb)
    {
        var result = new List<Paragraph>();
        if (rtb?.Document is null)
        {
            return result;
        }

        var startPara = rtb.Selection?.Start?.Paragraph ?? rtb.CaretPosition?.Paragraph;
        var endPara = rtb.Selection?.End?.Paragraph ?? startPara;

        // Without any paragraph at the selection or caret, the last block is used when it is a
        // paragraph; otherwise the result is empty.
        if (startPara is null)
        {
            if (rtb.Document.Blocks.LastBlock is Paragraph lastP)
            {
                result.Add(lastP);
            }
            return result;
        }

        bool capturing = false;
        foreach (var block in rtb.Document.Blocks.OfType<Paragraph>())
        {
            if (block == startPara) capturing = true;
            if (capturing) result.Add(block);
            if (block == endPara) break;
        }

        if (result.Count == 0)
        {
            result.Add(startPara);
        }

        return result;
    }

    /// <summary>
    /// Recognises a bullet line as "• " or "- " followed by text, or a line that is only "•" or
    /// "-". Quote lines are rejected first, even if they would also match. restOfLine receives the
    /// text after the two-character prefix. bulletPrefix is always "• ", even for dash lines.
    /// </summary>
    private static bool TryParseBulletLine(string line, out string bulletPrefix, out string restOfLine)
    {
        bulletPrefix = "• ";
        restOfLine = string.Empty;

        if (string.IsNullOrEmpty(line))
        {
            return false;
        }

        if (RtfHelper.IsQuoteLine(line))
        {
            return false;
        }

        if (line.StartsWith("• ", StringComparison.Ordinal))
        {
            restOfLine = line.Substring(2);
            return true;
        }
        if (line == "•")
        {
            restOfLine = string.Empty;
            return true;
        }

        if (line.StartsWith("- ", StringComparison.Ordinal))
        {
            restOfLine = line.Substring(2);
            return true;
        }
        if (line == "-")
        {
            restOfLine = string.Empty;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes a bullet prefix in place when possible. If nothing follows the prefix, the paragraph
    /// becomes one empty run. Otherwise the prefix is cut from the first top-level Run, which keeps
    /// the formatting of the remaining inlines. Only when that run is shorter than the prefix is
    /// the paragraph rebuilt from the plain rest through
    /// RtfHelper.PopulateInlinesFromFormattedLine.
    /// </summary>
    private static void RemoveBulletPrefixFromParagraph(Paragraph p)
    {
        if (p is null)
        {
            return;
        }

        var range = new TextRange(p.ContentStart, p.ContentEnd);
        var fullLine = range.Text.TrimEnd('\r', '\n');

        if (!TryParseBulletLine(fullLine, out _, out var rest))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rest))
        {
            p.Inlines.Clear();
            p.Inlines.Add(new Run(string.Empty) { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal });
            return;
        }

        int prefixLen = fullLine.StartsWith("• ", StringComparison.Ordinal) || fullLine.StartsWith("- ", StringComparison.Ordinal) ? 2 : 1;
        var firstRun = p.Inlines.OfType<Run>().FirstOrDefault();
        if (firstRun != null && firstRun.Text.Length >= prefixLen)
        {
            firstRun.Text = firstRun.Text.Substring(prefixLen);
        }
        else
        {
            p.Inlines.Clear();
            RtfHelper.PopulateInlinesFromFormattedLine(p.Inlines, rest, false);
        }
    }

    /// <summary>
    /// Drops empty paragraphs from the end, treating a paragraph that holds only CR, LF, spaces or
    /// tabs as empty. It stops at the first non-empty paragraph or at any block that is not a
    /// Paragraph. Inserts call it so that only one spacer separates old and new content.
    /// </summary>
    private static void RemoveTrailingEmptyParagraphs(RichTextBox? rtb)
    {
        if (rtb?.Document is null)
        {
            return;
        }

        while (rtb.Document.Blocks.LastBlock is Paragraph p
            && string.IsNullOrEmpty(new TextRange(p.ContentStart, p.ContentEnd).Text.Trim('\r', '\n', ' ', '\t')))
        {
            rtb.Document.Blocks.Remove(p);
        }
    }

    /// <summary>
    /// Intercepts keys before the RichTextBox handles them. Keys that are marked handled here skip
    /// the default editing behaviour, and every other key falls through to it unchanged.
    /// </summary>
    private void EditorRichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not RichTextBox rtb || rtb.IsReadOnly)
        {
            return;
        }

        // While the templates overlay is visible, Escape only closes it and is consumed, so the
        // editor never sees the key.
        if (e.Key == Key.Escape && VorlagenOverlay is not null && VorlagenOverlay.Visibility == Visibility.Visible)
        {
            VorlagenOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        // Only a plain Enter with an empty selection is customised. Shift+Enter, Ctrl+Enter and
        // Enter over a selection keep the default behaviour.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
        {
            if (rtb.Selection is not null && rtb.Selection.IsEmpty)
            {
                var currentPara = rtb.CaretPosition?.Paragraph;
                if (currentPara != null)
                {
                    string fullParaText = new TextRange(currentPara.ContentStart, currentPara.ContentEnd).Text.TrimEnd('\r', '\n');
                    if (TryParseBulletLine(fullParaText, out _, out string restOfLine))
                    {
                        RtfHelper.RunBatchUpdate(rtb, () =>
                        {
                            // Enter on a bullet that has no text ends the list: the prefix is
                            // removed and the caret stays in the now empty line, instead of a
                            // further bullet being created.
                            if (string.IsNullOrWhiteSpace(restOfLine))
                            {
                                currentPara.Inlines.Clear();
                                var run = new Run(string.Empty) { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal };
                                currentPara.Inlines.Add(run);
                                rtb.CaretPosition = run.ContentEnd;
                            }
                            else
                            {
                                // Splits the bullet line at the caret. Example: "• Kopf|schmerz"
                                // leaves "• Kopf" and inserts "• schmerz" below, with the caret
                                // after its "• ". The moved text is rebuilt as one plain run of
                                // normal weight, so its own formatting is not carried over.
                                var caretRange = new TextRange(rtb.CaretPosition, currentPara.ContentEnd);
                                string textAfterCaret = caretRange.Text.TrimEnd('\r', '\n');
                                if (!string.IsNullOrEmpty(textAfterCaret))
                                {
                                    caretRange.Text = string.Empty;
                                }

                                var bulletRun = new Run("• ") { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal };
                                var newPara = new Paragraph(bulletRun)
                                {
                                    Margin = new Thickness(0, 0, 0, 2),
                                    FontWeight = FontWeights.Normal,
                                    FontStyle = FontStyles.Normal,
                                    Foreground = rtb.Foreground
                                };

                                if (!string.IsNullOrEmpty(textAfterCaret))
                                {
                                    newPara.Inlines.Add(new Run(textAfterCaret) { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal });
                                }

                                rtb.Document.Blocks.InsertAfter(currentPara, newPara);
                                rtb.CaretPosition = bulletRun.ContentEnd;
                                RtfHelper.ScrollCaretIntoView(rtb);
                            }
                        });

                        e.Handled = true;
                        UpdateEditorStatus();
                        UpdateFormattingToolbarState();
                        return;
                    }
                    else
                    {
                        // For a line that is not a bullet, Enter with the caret at the end of a
                        // quote line, a bold line or a section heading inserts a fresh paragraph
                        // in normal weight. Bold or quote styling therefore does not carry over
                        // into the next line. In every other case the default Enter runs.
                        var caretRange = new TextRange(rtb.CaretPosition, currentPara.ContentEnd);
                        string textAfterCaret = caretRange.Text.TrimEnd('\r', '\n');
                        bool isQuote = RtfHelper.IsQuoteLine(fullParaText);
                        var weightValue = rtb.Selection.GetPropertyValue(Run.FontWeightProperty);
                        bool isBold = weightValue != DependencyProperty.UnsetValue && weightValue is FontWeight w && w >= FontWeights.SemiBold;

                        if (string.IsNullOrEmpty(textAfterCaret) && (isQuote || isBold || RtfHelper.IsSectionHeadingLine(fullParaText)))
                        {
                            RtfHelper.RunBatchUpdate(rtb, () =>
                            {
                                // A quote line that has nothing after its quote prefix is cleared
                                // in place, so a second Enter ends the quote without adding a
                                // line.
                                if (isQuote && string.IsNullOrWhiteSpace(RtfHelper.StripQuotePrefix(fullParaText)))
                                {
                                    currentPara.Inlines.Clear();
                                    var run = new Run(string.Empty) { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal };
                                    currentPara.Inlines.Add(run);
                                    rtb.CaretPosition = run.ContentEnd;
                                    return;
                                }

                                var normalRun = new Run(string.Empty) { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal };
                                var normalPara = new Paragraph(normalRun)
                                {
                                    Margin = new Thickness(0, 0, 0, 2),
                                    FontWeight = FontWeights.Normal,
                                    FontStyle = FontStyles.Normal,
                                    Foreground = rtb.Foreground
                                };
                                rtb.Document.Blocks.InsertAfter(currentPara, normalPara);
                                rtb.CaretPosition = normalRun.ContentEnd;
                                RtfHelper.ScrollCaretIntoView(rtb);
                            });

                            e.Handled = true;
                            UpdateEditorStatus();
                            UpdateFormattingToolbarState();
                            return;
                        }
                    }
                }
            }
        }
        else if (e.Key == Key.Back && e.KeyboardDevice.Modifiers == ModifierKeys.None)
        {
            // Backspace with the caret directly after a bare "• " or "•" at the start of the
            // paragraph removes the whole prefix in one step. Dash prefixes are left to the
            // default Backspace.
            if (rtb.Selection is not null && rtb.Selection.IsEmpty)
            {
                var currentPara = rtb.CaretPosition?.Paragraph;
                if (currentPara != null)
                {
                    string textBeforeCaret = new TextRange(currentPara.ContentStart, rtb.CaretPosition).Text;
                    if (textBeforeCaret == "• " || textBeforeCaret == "•")
                    {
                        RtfHelper.RunBatchUpdate(rtb, () =>
                        {
                            RemoveBulletPrefixFromParagraph(currentPara);
                            rtb.CaretPosition = currentPara.ContentStart;
                        });

                        e.Handled = true;
                        UpdateEditorStatus();
                        UpdateFormattingToolbarState();
                        return;
                    }
                }
            }
        }
        else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (e.Key == Key.B || e.Key == Key.I || e.Key == Key.U || e.Key == Key.Z || e.Key == Key.Y)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RtfHelper.SyncDocumentToBoundProperty(rtb);
                    UpdateEditorStatus();
                    UpdateFormattingToolbarState();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }

    /// <summary>
    /// The heading text comes from the sending element's Tag; an empty or missing Tag does nothing.
    /// </summary>
    private void BtnInsertHeading_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string heading && !string.IsNullOrWhiteSpace(heading))
        {
            InsertHeadingIntoRichTextBox(GetTargetRichTextBox(), heading);
        }
    }

    private void BtnInsertFullSchema_Click(object sender, RoutedEventArgs e)
    {
        InsertTemplateSectionsIntoRichTextBox(GetTargetRichTextBox(), BuiltInTemplates[0].Sections);
    }

    /// <summary>
    /// A single heading is inserted as a one-section template with one empty bullet under it.
    /// </summary>
    private void InsertHeadingIntoRichTextBox(RichTextBox? rtb, string heading)
    {
        InsertTemplateSectionsIntoRichTextBox(rtb, new[] { (heading.Trim(), new[] { "• " }) });
    }

    /// <summary>
    /// Appends the sections at the end of the document, never at the caret. Trailing empty
    /// paragraphs are removed first, and one blank spacer is added if content remains. Between
    /// sections goes another blank line, then each section's bold heading and its bullet
    /// paragraphs; an empty bullet list defaults to one "• ". Example: the second built-in template
    /// gives 4 headings, 6 bullet lines and 3 spacers, plus the leading spacer on a non-empty
    /// document.
    /// </summary>
    private void InsertTemplateSectionsIntoRichTextBox(RichTextBox? rtb, (string Heading, string[] Bullets)[] sections)
    {
        if (rtb is null || rtb.IsReadOnly || sections is null || sections.Length == 0)
        {
            return;
        }

        _activeRichTextBox = rtb;
        Run? firstBulletRun = null;

        RtfHelper.RunBatchUpdate(rtb, () =>
        {
            RemoveTrailingEmptyParagraphs(rtb);

            if (rtb.Document.Blocks.Count > 0)
            {
                rtb.Document.Blocks.Add(new Paragraph(new Run(string.Empty))
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    Foreground = rtb.Foreground
                });
            }

            for (int sectionIndex = 0; sectionIndex < sections.Length; sectionIndex++)
            {
                var section = sections[sectionIndex];
                string sectionHeading = section.Heading;
                string[] bullets = section.Bullets;
                if (sectionIndex > 0)
                {
                    rtb.Document.Blocks.Add(new Paragraph(new Run(string.Empty))
                    {
                        Margin = new Thickness(0, 0, 0, 2),
                        Foreground = rtb.Foreground
                    });
                }

                var headingRun = new Run(sectionHeading.Trim()) { FontWeight = FontWeights.Bold, FontStyle = FontStyles.Normal };
                rtb.Document.Blocks.Add(new Paragraph(headingRun)
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    Foreground = rtb.Foreground
                });

                foreach (string bullet in bullets is { Length: > 0 } ? bullets : new[] { "• " })
                {
                    var run = new Run(bullet) { FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal };
                    var para = new Paragraph(run)
                    {
                        Margin = new Thickness(0, 0, 0, 2),
                        FontWeight = FontWeights.Normal,
                        FontStyle = FontStyles.Normal,
                        Foreground = rtb.Foreground
                    };
                    rtb.Document.Blocks.Add(para);
                    // Remembers the first bullet run of the whole insert. The deferred callback
                    // puts the caret there so the user can start typing in the first section.
                    firstBulletRun ??= run;
                }
            }
        });

        UpdateEditorStatus();

        // Focus and caret are set from a callback queued at Input priority, after the batch update
        // and this handler have finished.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            rtb.Focus();
            if (firstBulletRun is not null)
            {
                rtb.CaretPosition = firstBulletRun.ContentEnd;
            }

            RtfHelper.ScrollCaretIntoView(rtb);
            UpdateFormattingToolbarState();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Nothing happens, not even a prompt, when the target box holds only whitespace. After
    /// confirmation all blocks are removed inside a batch update.
    /// </summary>
    private void BtnClearEditor_Click(object sender, RoutedEventArgs e)
    {
        var rtb = GetTargetRichTextBox();
        if (rtb is null || rtb.IsReadOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(RtfHelper.ExtractPlainTextFromDocument(rtb.Document)))
        {
            return;
        }

        var result = AppDialog.Show(
            "Möchtest du den gesamten Text im aktuellen Feld wirklich löschen?",
            "Textfeld leeren",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            RtfHelper.RunBatchUpdate(rtb, () =>
            {
                rtb.Document.Blocks.Clear();
            });
            UpdateEditorStatus();
            UpdateFormattingToolbarState();
            rtb.Focus();
        }
    }

    /// <summary>
    /// Reloads the user templates and all snippets each time the overlay opens, so file or library
    /// changes made in the meantime show up. The search is reset before the overlay becomes
    /// visible. Without a target box, the overlay does not open.
    /// </summary>
    private async void BtnOpenTemplates_Click(object sender, RoutedEventArgs e)
    {
        if (GetTargetRichTextBox() is null) return;
        TxtTemplateSavedHint.Visibility = Visibility.Collapsed;
        LoadCustomTemplates();
        await LoadPracticeSnippetsAsync();
        TxtSnippetSearch.Text = string.Empty;
        FilterPracticeSnippets(string.Empty);
        VorlagenOverlay.Visibility = Visibility.Visible;
    }

    private void BtnCloseTemplatesOverlay_Click(object sender, RoutedEventArgs e)
    {
        VorlagenOverlay.Visibility = Visibility.Collapsed;
        GetTargetRichTextBox()?.Focus();
    }

    /// <summary>
    /// OriginalSource equals the overlay only when the click hits its backdrop and not one of its
    /// children, so clicks inside the panel do not close it.
    /// </summary>
    private void VorlagenOverlay_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource == sender)
        {
            VorlagenOverlay.Visibility = Visibility.Collapsed;
            GetTargetRichTextBox()?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Window-level Escape also returns focus to the editor, which the editor's own Escape handling
    /// does not do.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && VorlagenOverlay is not null && VorlagenOverlay.Visibility == Visibility.Visible)
        {
            VorlagenOverlay.Visibility = Visibility.Collapsed;
            GetTargetRichTextBox()?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The Tag holds the template index as a string. Tags that are not numbers or fall outside the
    /// array are ignored, and the overlay stays open.
    /// </summary>
    private void BtnApplyBuiltInTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string tagStr && 
            int.TryParse(tagStr, out int templateIndex) && 
            templateIndex >= 0 && templateIndex < BuiltInTemplates.Length)
        {
            VorlagenOverlay.Visibility = Visibility.Collapsed;
            InsertTemplateSectionsIntoRichTextBox(GetTargetRichTextBox(), BuiltInTemplates[templateIndex].Sections);
        }
    }

    // ── Eigene Doku-Vorlagen (JSON-Persistenz) ─────────────────────────────────

    private static string GetCustomTemplatesFilePath()
    {
        // The path is MyDocuments\PraxismanagerV2\doku_vorlagen.json, and the folder is created if
        // it is missing. If the Documents path is empty or creating the folder throws,
        // ApplicationData is used instead, and that path is returned even if creating its folder
        // fails.
        try
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrWhiteSpace(docs))
            {
                string dir = Path.Combine(docs, "PraxismanagerV2");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, "doku_vorlagen.json");
            }
        }
        catch { }

        // Fallback auf AppData
        string appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2");
        try { if (!Directory.Exists(appDataDir)) Directory.CreateDirectory(appDataDir); } catch { }
        return Path.Combine(appDataDir, "doku_vorlagen.json");
    }

    private void LoadCustomTemplates()
    {
        // The list is cleared first, so a missing or unreadable file leaves it empty. Read and
        // parse errors are recorded so that a later save does not overwrite the file.
        CustomTemplates.Clear();
        _customTemplatesLoadFailed = false;
        try
        {
            string path = GetCustomTemplatesFilePath();
            if (!File.Exists(path)) return;
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var items = JsonSerializer.Deserialize<List<DokuCustomTemplateItem>>(json);
            // Sorting by CreatedAt, newest first, puts loaded templates in the same order that
            // BtnSaveCustomTemplate_Click creates by inserting at index 0.
            if (items != null)
                foreach (var t in items.OrderByDescending(x => x.CreatedAt))
                    CustomTemplates.Add(t);
        }
        catch { _customTemplatesLoadFailed = true; }
    }

    private void SaveCustomTemplates()
    {
        // The flag starts out as failed, so both the early return after a failed load and any
        // exception leave it set. Only a completed write clears it.
        _customTemplatesSaveFailed = true;
        if (_customTemplatesLoadFailed) return;
        try
        {
            // The whole collection is written in its current order, which is newest first after an
            // insert at index 0. Write errors are recorded in _customTemplatesSaveFailed.
            string path = GetCustomTemplatesFilePath();
            string json = JsonSerializer.Serialize(
                CustomTemplates.ToList(),
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json, System.Text.Encoding.UTF8);
            _customTemplatesSaveFailed = false;
        }
        catch { }
    }

    /// <summary>
    /// Saves the target box's whole document as a template: RTF for inserting later and plain text
    /// for the preview. The Id is a GUID in "N" format, 32 hex digits without hyphens, and
    /// CreatedAt uses local time. An empty editor or an empty title shows a hint and saves nothing.
    /// </summary>
    private void BtnSaveCustomTemplate_Click(object sender, RoutedEventArgs e)
    {
        var rtb = GetTargetRichTextBox();
        if (rtb is null) return;

        string plain = RtfHelper.ExtractPlainTextFromDocument(rtb.Document);
        if (string.IsNullOrWhiteSpace(plain))
        {
            AppDialog.Show(
                "Bitte schreibe oder formatiere zuerst einen Text im Editor, bevor du ihn als Vorlage speicherst.",
                "Editor noch leer",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        string title = TxtNewTemplateTitle.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(title))
        {
            AppDialog.Show(
                "Bitte gib einen Namen für die neue Doku-Vorlage ein.",
                "Titel fehlt",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            TxtNewTemplateTitle.Focus();
            return;
        }

        var newTemplate = new DokuCustomTemplateItem
        {
            Id           = Guid.NewGuid().ToString("N"),
            Title        = title,
            RtfContent   = RtfHelper.ExtractRtfFromDocument(rtb.Document),
            PlainPreview = plain,
            CreatedAt    = DateTime.Now
        };
        // Inserted first so that the save writes it. If saving fails, the template is removed
        // again, so the list never shows a template that is not in the file.
        CustomTemplates.Insert(0, newTemplate);
        SaveCustomTemplates();
        if (_customTemplatesSaveFailed)
        {
            CustomTemplates.Remove(newTemplate);
            AppDialog.Show(
                "Die Vorlagen-Datei konnte nicht gelesen oder geschrieben werden. Die Vorlage wurde nicht gespeichert.",
                "Speichern fehlgeschlagen",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        TxtNewTemplateTitle.Text = string.Empty;

        // Erfolgs-Hinweis anzeigen
        TxtTemplateSavedHint.Text = $"✓ Vorlage „{title}“ gespeichert";
        TxtTemplateSavedHint.Visibility = Visibility.Visible;
    }

    private void BtnInsertCustomTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is DokuCustomTemplateItem t)
        {
            VorlagenOverlay.Visibility = Visibility.Collapsed;
            InsertRtfIntoRichTextBox(GetTargetRichTextBox(), t.RtfContent, t.PlainPreview);
        }
    }

    /// <summary>
    /// Marks the click as handled so it does not bubble on to a containing element's click handler.
    /// The removal is then persisted.
    /// </summary>
    private void BtnDeleteCustomTemplate_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement fe && fe.Tag is DokuCustomTemplateItem t)
        {
            CustomTemplates.Remove(t);
            SaveCustomTemplates();
        }
    }

    // ── Medikamenten-Bibliothek ────────────────────────────────────────────────

    private async Task LoadPracticeSnippetsAsync()
    {
        // Each of the three sources has its own try block. A failing source adds nothing, while
        // entries from the sources read before it are kept.
        _allPracticeSnippets.Clear();

        // 1) Medikamenten-Bibliothek
        try
        {
            var therapieItems = Services.MedicationLibraryService.LoadTherapieLibrary();
            foreach (var item in therapieItems)
            {
                if (string.IsNullOrWhiteSpace(item.Praeparat))
                    continue;

                // The product name is wrapped in ** markers and each filled field becomes a "• "
                // line. Example: "Arnica C30" with dose "3x5 Globuli" and duration "2 Wochen"
                // gives InsertText "**Arnica C30**\n• Dosierung: 3x5 Globuli\n• Dauer: 2 Wochen"
                // and the preview "3x5 Globuli · 2 Wochen".
                var lines = new List<string> { $"**{item.Praeparat.Trim()}**" };
                if (!string.IsNullOrWhiteSpace(item.Dosierung))
                    lines.Add($"• Dosierung: {item.Dosierung.Trim()}");
                if (!string.IsNullOrWhiteSpace(item.Einnahme))
                    lines.Add($"• Anwendung: {item.Einnahme.Trim()}");
                if (!string.IsNullOrWhiteSpace(item.Dauer))
                    lines.Add($"• Dauer: {item.Dauer.Trim()}");
                if (!string.IsNullOrWhiteSpace(item.Anmerkung))
                    lines.Add($"• Hinweis: {item.Anmerkung.Trim()}");

                _allPracticeSnippets.Add(new DokuSnippetEntry
                {
                    Category = string.IsNullOrWhiteSpace(item.Kategorie) ? "Therapie" : item.Kategorie.Trim(),
                    Title = item.Praeparat.Trim(),
                    InsertText = string.Join("\n", lines),
                    PreviewText = string.Join(" · ", new[] { item.Dosierung, item.Einnahme, item.Dauer }
                        .Where(s => !string.IsNullOrWhiteSpace(s)))
                });
            }
        }
        catch { }

        // 2) Hausaufgaben-Bibliothek
        try
        {
            var homeworkItems = Services.MedicationLibraryService.LoadHausaufgabenLibrary();
            foreach (var h in homeworkItems)
            {
                if (string.IsNullOrWhiteSpace(h.Titel))
                    continue;

                string title = h.Titel.Trim();
                // A homework entry whose trimmed title matches any snippet already collected,
                // ignoring case, is skipped. This also drops later homework entries with a
                // repeated title.
                if (_allPracticeSnippets.Any(s => string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var lines = new List<string> { $"**{title}**" };
                if (!string.IsNullOrWhiteSpace(h.Inhalt))
                    lines.Add(h.Inhalt.Trim());
                if (!string.IsNullOrWhiteSpace(h.Dauer))
                    lines.Add($"• Zeitraum / Dauer: {h.Dauer.Trim()}");

                _allPracticeSnippets.Add(new DokuSnippetEntry
                {
                    Category = string.IsNullOrWhiteSpace(h.Kategorie) ? "Therapie" : h.Kategorie.Trim(),
                    Title = title,
                    InsertText = string.Join("\n", lines),
                    PreviewText = h.Inhalt?.Trim() ?? string.Empty
                });
            }
        }
        catch { }

        // 3) Dokumentvorlagen aus den Einstellungen
        try
        {
            // If the service provider or the settings service is missing, this section adds
            // nothing. Settings templates are not checked against titles that already exist.
            var settingsService = App.Services?.GetService<Core.Interfaces.ISettingsService>();
            var appSettings = settingsService != null ? await settingsService.LoadSettingsAsync() : null;
            var docTemplates = appSettings?.DocumentTemplates;
            if (docTemplates is not null)
            {
                foreach (var d in docTemplates.Where(d => !string.IsNullOrWhiteSpace(d.Title) && !string.IsNullOrWhiteSpace(d.Content)))
                {
                    var (rtf, plain) = ConvertDocumentTemplateToRtfAndPlain(d.Content);
                    _allPracticeSnippets.Add(new DokuSnippetEntry
                    {
                        Category = "Dokumentvorlage",
                        Title = d.Title.Trim(),
                        RtfContent = rtf,
                        InsertText = plain,
                        PreviewText = plain
                    });
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Content that ContractRichText does not mark as rich is returned trimmed as plain text with
    /// empty RTF, so the insert button takes the plain-text path. Rich content is rebuilt as a
    /// FlowDocument: alignment "c" and "r" map to centre and right and anything else to left, break
    /// runs become LineBreaks, empty runs are dropped and only bold and italic are kept. That
    /// document is then turned into RTF and plain text.
    /// </summary>
    private static (string rtf, string plain) ConvertDocumentTemplateToRtfAndPlain(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return (string.Empty, string.Empty);

        if (!PraxismanagerV2.Services.ContractRichText.IsRich(content))
            return (string.Empty, content.Trim());

        try
        {
            var paragraphs = PraxismanagerV2.Services.ContractRichText.Parse(content);
            var doc = new FlowDocument();
            foreach (var rp in paragraphs)
            {
                var para = new Paragraph
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    TextAlignment = rp.Align == "c" ? TextAlignment.Center
                                  : rp.Align == "r" ? TextAlignment.Right
                                                      : TextAlignment.Left
                };
                foreach (var run in rp.Runs)
                {
                    if (run.IsBreak)
                        para.Inlines.Add(new LineBreak());
                    else if (!string.IsNullOrEmpty(run.Text))
                    {
                        var r = new Run(run.Text);
                        if (run.Bold) r.FontWeight = FontWeights.Bold;
                        if (run.Italic) r.FontStyle = FontStyles.Italic;
                        para.Inlines.Add(r);
                    }
                }
                doc.Blocks.Add(para);
            }
            string rtf = RtfHelper.ExtractRtfFromDocument(doc);
            string plain = RtfHelper.ExtractPlainTextFromDocument(doc);
            return (rtf, plain);
        }
        catch
        {
            return (string.Empty, content.Trim());
        }
    }

    private void TxtSnippetSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterPracticeSnippets(TxtSnippetSearch?.Text ?? string.Empty);
    }

    /// <summary>
    /// Matches the trimmed query, ignoring case, as a substring of title, category, preview or
    /// insert text. An empty query lists everything. Only the first 120 matches in load order are
    /// shown, and the empty hint appears when nothing matches.
    /// </summary>
    private void FilterPracticeSnippets(string query)
    {
        FilteredPracticeSnippets.Clear();
        string q = (query ?? string.Empty).Trim();

        var results = string.IsNullOrEmpty(q)
            ? _allPracticeSnippets
            : _allPracticeSnippets.Where(s =>
                s.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                s.Category.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                s.PreviewText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                s.InsertText.Contains(q, StringComparison.OrdinalIgnoreCase));

        foreach (var snippet in results.Take(120))
        {
            FilteredPracticeSnippets.Add(snippet);
        }

        if (TxtEmptySnippetsHint is not null)
        {
            TxtEmptySnippetsHint.Visibility = FilteredPracticeSnippets.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void BtnInsertPracticeSnippet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is DokuSnippetEntry snippet)
        {
            VorlagenOverlay.Visibility = Visibility.Collapsed;
            var rtb = GetTargetRichTextBox();
            // A snippet with RTF is inserted with its formatting and its InsertText as a fallback.
            // Without RTF, its text is inserted line by line through the ** and bullet formatting
            // path.
            if (!string.IsNullOrWhiteSpace(snippet.RtfContent))
            {
                InsertRtfIntoRichTextBox(rtb, snippet.RtfContent, snippet.InsertText);
            }
            else
            {
                InsertFormattedTextIntoRichTextBox(rtb, snippet.InsertText);
            }
        }
    }

    /// <summary>
    /// Anything that does not start with "{\rtf" after leading whitespace is treated as plain text.
    /// Otherwise the RTF is loaded into a separate RichTextBox, recoloured to the editor's
    /// foreground, and any "Segoe UI Light" font is replaced by "Segoe UI". If loading throws, the
    /// plain fallback is appended instead.
    /// </summary>
    private void InsertRtfIntoRichTextBox(RichTextBox? rtb, string rtf, string plainFallback)
    {
        if (rtb is null || rtb.IsReadOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rtf) || !rtf.TrimStart().StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase))
        {
            InsertFormattedTextIntoRichTextBox(rtb, plainFallback);
            return;
        }

        _activeRichTextBox = rtb;

        RtfHelper.RunBatchUpdate(rtb, () =>
        {
            var tempRtb = new RichTextBox();
            var tempRange = new TextRange(tempRtb.Document.ContentStart, tempRtb.Document.ContentEnd);
            bool loaded = false;
            try
            {
                using var ms = new MemoryStream(Encoding.Default.GetBytes(rtf));
                tempRange.Load(ms, DataFormats.Rtf);
                tempRange.ApplyPropertyValue(TextElement.ForegroundProperty, rtb.Foreground);
                if (rtf.Contains("Segoe UI Light", StringComparison.OrdinalIgnoreCase))
                    tempRange.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
                loaded = true;
            }
            catch { }

            if (!loaded)
            {
                AppendFormattedLinesCore(rtb, plainFallback);
                return;
            }

            // An editor holding only whitespace is cleared, so the insert starts at the top
            // without a spacer. Otherwise trailing empty lines are trimmed and one spacer is
            // added.
            if (string.IsNullOrWhiteSpace(RtfHelper.ExtractPlainTextFromDocument(rtb.Document)))
            {
                rtb.Document.Blocks.Clear();
            }
            else
            {
                RemoveTrailingEmptyParagraphs(rtb);
                rtb.Document.Blocks.Add(new Paragraph(new Run(string.Empty))
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    Foreground = rtb.Foreground
                });
            }

            // The blocks are copied to a list and detached from the temporary document before
            // being added. A WPF block can belong to only one document, and adding one that still
            // has a parent throws.
            var blocksToAdd = tempRtb.Document.Blocks.ToList();
            tempRtb.Document.Blocks.Clear();
            foreach (var b in blocksToAdd)
            {
                b.Foreground = rtb.Foreground;
                rtb.Document.Blocks.Add(b);
            }
        });

        FocusEndAfterInsert(rtb);
    }

    /// <summary>
    /// Whitespace-only text inserts nothing. Otherwise the lines are appended inside a batch update
    /// and the caret is moved to the end.
    /// </summary>
    private void InsertFormattedTextIntoRichTextBox(RichTextBox? rtb, string text)
    {
        if (rtb is null || rtb.IsReadOnly || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _activeRichTextBox = rtb;

        RtfHelper.RunBatchUpdate(rtb, () =>
        {
            AppendFormattedLinesCore(rtb, text);
        });

        FocusEndAfterInsert(rtb);
    }

    /// <summary>
    /// Splits the trimmed snippet into lines after normalising CRLF and lone CR to LF, and appends
    /// each line as its own paragraph. Empty lines become empty paragraphs, so blank lines inside a
    /// snippet are kept. Example: "**A**\r\n\r\n• b" adds three paragraphs after the spacer.
    /// </summary>
    private static void AppendFormattedLinesCore(RichTextBox rtb, string snippet)
    {
        if (string.IsNullOrWhiteSpace(snippet))
        {
            return;
        }

        RemoveTrailingEmptyParagraphs(rtb);

        if (rtb.Document.Blocks.Count > 0)
        {
            rtb.Document.Blocks.Add(new Paragraph(new Run(string.Empty))
            {
                Margin = new Thickness(0, 0, 0, 2),
                Foreground = rtb.Foreground
            });
        }

        var lines = snippet.Trim().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var line in lines)
        {
            var para = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 2),
                Foreground = rtb.Foreground
            };

            if (!string.IsNullOrEmpty(line))
            {
                RtfHelper.PopulateInlinesFromFormattedLine(para.Inlines, line, forceBold: false);
            }
            else
            {
                para.Inlines.Add(new Run(string.Empty));
            }

            rtb.Document.Blocks.Add(para);
        }
    }

    /// <summary>
    /// The status line is updated at once. Focus, the caret at the end of the document and the
    /// toolbar state wait for a callback queued at Input priority, so they act on the finished
    /// document.
    /// </summary>
    private void FocusEndAfterInsert(RichTextBox rtb)
    {
        UpdateEditorStatus();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            rtb.Focus();
            rtb.CaretPosition = rtb.Document.ContentEnd;
            RtfHelper.ScrollCaretIntoView(rtb);
            UpdateFormattingToolbarState();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
}

#endregion

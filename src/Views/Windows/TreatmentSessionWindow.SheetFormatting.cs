/*
 * Implements the editing behaviour of the treatment sheet rich-text box: toolbar buttons insert
 * headings and toggle bold, italic and bullets, and key handling makes Enter and Backspace work on
 * bullet, quote and heading lines. Every handler that edits the document sets
 * _isInternalSheetUpdating, makes its changes inside try, clears the flag in finally, and only
 * then calls OnSheetContentUpdated. While the flag is set, TextChanged and SelectionChanged return
 * early, so programmatic edits do not re-run quote formatting, restyle the toolbar or scroll the
 * sheet halfway through an edit. OnSheetContentUpdated is the common sink for all content changes.
 * It refreshes the placeholder and the word/character counter, caches the markdown text, bumps the
 * sheet version and schedules the draft auto-save. Bullet detection for buttons, keys and toolbar
 * state all goes through TryParseBulletLine, so changing the accepted prefixes changes all of them
 * together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DragDrop = System.Windows.DragDrop;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace PraxismanagerV2.Views.Windows
{
    public partial class TreatmentSessionWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// The heading text comes from the clicked element's Tag, and blank tags do nothing. The
        /// method appends three blocks: a spacer when the sheet already has content, a bold
        /// heading, and a bullet paragraph with the caret after "• ", so the user can type the
        /// first point straight away. targetBulletRun is declared outside the if so the deferred
        /// callback below can capture it.
        /// </summary>
        private void BtnInsertHeading_Click(object sender, RoutedEventArgs e)
        {
            Run? targetBulletRun = null;
            if (sender is FrameworkElement fe && fe.Tag is string heading && !string.IsNullOrWhiteSpace(heading))
            {
                // Suppresses the TextChanged and SelectionChanged handlers while several blocks
                // are added one by one.
                _isInternalSheetUpdating = true;
                try
                {
                    RemoveTrailingEmptyParagraphs();

                    // The empty spacer paragraph is only added when something precedes the
                    // heading, so a heading on an empty sheet starts at the top without a blank
                    // line.
                    if (TxtTreatmentSheet.Document.Blocks.Count > 0)
                    {
                        TxtTreatmentSheet.Document.Blocks.Add(new Paragraph(new Run(string.Empty)) { Margin = new Thickness(0, 0, 0, 2), Foreground = TxtTreatmentSheet.Foreground });
                    }

                    // Bold is set on the heading run only, and FontStyle is forced to Normal so
                    // that italic state does not leak into the heading.
                    var paragraph = new Paragraph(new Run(heading.Trim()) { FontWeight = System.Windows.FontWeights.Bold, FontStyle = System.Windows.FontStyles.Normal }) { Margin = new Thickness(0, 0, 0, 2), Foreground = TxtTreatmentSheet.Foreground };
                    TxtTreatmentSheet.Document.Blocks.Add(paragraph);

                    // The bullet run is explicitly Normal weight. Without this, text typed after
                    // it would inherit bold from the heading just above.
                    targetBulletRun = new Run("• ") { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                    var bulletParagraph = new Paragraph(targetBulletRun) { Margin = new Thickness(0, 0, 0, 2), FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal, Foreground = TxtTreatmentSheet.Foreground };
                    TxtTreatmentSheet.Document.Blocks.Add(bulletParagraph);

                    TxtTreatmentSheet.Focus();
                    // Places the caret at the end of "• " so typing continues after the bullet,
                    // not before it.
                    TxtTreatmentSheet.CaretPosition = targetBulletRun.ContentEnd;
                    TxtTreatmentSheet.ScrollToEnd();
                }
                finally
                {
                    _isInternalSheetUpdating = false;
                }

                // Called after the flag is cleared so the counter, cache and auto-save see the
                // finished document.
                OnSheetContentUpdated();

                // Defer scroll to next dispatcher cycle so the RTF presenter has
                // completed its layout pass before we query visual positions.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    TxtTreatmentSheet.Focus();
                    if (targetBulletRun != null)
                    {
                        TxtTreatmentSheet.CaretPosition = targetBulletRun.ContentEnd;
                    }
                    TxtTreatmentSheet.ScrollToEnd();
                    RtfHelper.ScrollCaretIntoView(TxtTreatmentSheet);

                    UpdateFormattingToolbarState();
                }));
            }
        }

        /// <summary>
        /// Bold is toggled by the editor's own command on the current selection. The content update
        /// and toolbar refresh run afterwards so the button highlight matches the new formatting.
        /// </summary>
        private void BtnFormatBold_Click(object sender, RoutedEventArgs e)
        {
            TxtTreatmentSheet.Focus();
            EditingCommands.ToggleBold.Execute(null, TxtTreatmentSheet);
            OnSheetContentUpdated();
            UpdateFormattingToolbarState();
        }

        private void BtnFormatItalic_Click(object sender, RoutedEventArgs e)
        {
            TxtTreatmentSheet.Focus();
            EditingCommands.ToggleItalic.Execute(null, TxtTreatmentSheet);
            OnSheetContentUpdated();
            UpdateFormattingToolbarState();
        }

        /// <summary>
        /// Toggles bullets on every paragraph touched by the selection. If all of them already
        /// parse as bullet lines, the bullets are removed. Otherwise a bullet is added only to
        /// those that lack one. For example, with "• A", "B" and "• C" selected, only "B" gets a
        /// bullet. Quote lines are never given a bullet.
        /// </summary>
        private void BtnFormatBullet_Click(object sender, RoutedEventArgs e)
        {
            TxtTreatmentSheet.Focus();
            _isInternalSheetUpdating = true;
            try
            {
                var paragraphs = GetSelectedSheetParagraphs();
                // When no paragraph can be determined, an empty paragraph is appended so the click
                // still produces a bullet line.
                if (paragraphs.Count == 0)
                {
                    var newP = new Paragraph { Margin = new Thickness(0, 0, 0, 2), Foreground = TxtTreatmentSheet.Foreground };
                    TxtTreatmentSheet.Document.Blocks.Add(newP);
                    paragraphs.Add(newP);
                }

                // Trailing CR/LF is trimmed because TextRange.Text of a paragraph ends with a line
                // break, which would otherwise make "•" fail the exact-match checks in
                // TryParseBulletLine.
                bool allAreBullets = paragraphs.All(p =>
                    TryParseBulletLine(new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n'), out _, out _));

                if (allAreBullets)
                {
                    // Remove bullets from all paragraphs
                    foreach (var p in paragraphs)
                    {
                        RemoveBulletPrefixFromParagraph(p);
                    }
                }
                else
                {
                    // Add bullets: if a paragraph has no bullet, add it. (If some already have them, they keep them)
                    Run? lastCreatedBulletRun = null;
                    foreach (var p in paragraphs)
                    {
                        var line = new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n');
                        if (!RtfHelper.IsQuoteLine(line) && !TryParseBulletLine(line, out _, out _))
                        {
                            // An empty or whitespace-only line is replaced entirely by the bullet.
                            // It is remembered as a caret target because it is the natural place
                            // to start typing.
                            if (string.IsNullOrWhiteSpace(line))
                            {
                                // Empty line: clear and place bullet at start
                                p.Inlines.Clear();
                                var bulletRun = new Run("• ") { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                                p.Inlines.Add(bulletRun);
                                lastCreatedBulletRun = bulletRun;
                            }
                            else
                            {
                                var bulletRun = new Run("• ") { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                                // For non-empty lines the bullet is inserted before the first
                                // inline, so the existing runs and their bold/italic formatting
                                // stay untouched.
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
                    }

                    // The caret only moves when nothing is selected, so a multi-line selection the
                    // user made is not collapsed.
                    if (lastCreatedBulletRun != null && TxtTreatmentSheet.Selection.IsEmpty)
                    {
                        TxtTreatmentSheet.CaretPosition = lastCreatedBulletRun.ContentEnd;
                    }
                }
            }
            finally
            {
                _isInternalSheetUpdating = false;
            }

            OnSheetContentUpdated();
            UpdateFormattingToolbarState();
        }

        /// <summary>
        /// Collects the top-level paragraphs from the selection start's paragraph to the selection
        /// end's paragraph, inclusive, in document order. The start falls back to the caret's
        /// paragraph, and the end falls back to the start. If no start paragraph exists, the last
        /// block is used when it is a paragraph. The walk only looks at paragraphs that sit
        /// directly in Document.Blocks. If the start paragraph is not found among them, the result
        /// is empty and the start paragraph alone is returned.
        /// </summary>
        private List<Paragraph> GetSelectedSheetParagraphs()
        {
            var result = new List<Paragraph>();
            if (TxtTreatmentSheet?.Document == null) return result;

            var start = TxtTreatmentSheet.Selection?.Start?.Paragraph ?? TxtTreatmentSheet.CaretPosition?.Paragraph;
            var end = TxtTreatmentSheet.Selection?.End?.Paragraph ?? start;

            if (start == null)
            {
                if (TxtTreatmentSheet.Document.Blocks.LastBlock is Paragraph last)
                {
                    result.Add(last);
                }
                return result;
            }

            bool started = false;
            foreach (var block in TxtTreatmentSheet.Document.Blocks.OfType<Paragraph>())
            {
                if (block == start) started = true;
                if (started) result.Add(block);
                // Break after adding the end paragraph. If the end is never reached, every
                // paragraph from the start to the end of the document is collected.
                if (block == end) break;
            }

            if (result.Count == 0)
            {
                result.Add(start);
            }
            return result;
        }

        /// <summary>
        /// Recognises a bullet line as one starting with "• " or "- ", or consisting only of "•" or
        /// "-". restOfLine receives the text after the prefix. bulletPrefix is always "• ", even
        /// for dash lines. For example, "- Übung" gives true with restOfLine "Übung", while
        /// "-Übung" gives false. Quote lines are rejected before any prefix test.
        /// </summary>
        private static bool TryParseBulletLine(string line, out string bulletPrefix, out string restOfLine)
        {
            bulletPrefix = "• ";
            restOfLine = string.Empty;

            if (string.IsNullOrEmpty(line))
                return false;
            // A quote line must never be treated as a bullet, because bullet toggling and Enter
            // handling would otherwise rewrite quote markers.
            if (RtfHelper.IsQuoteLine(line))
                return false;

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
        /// Removes the bullet from a paragraph. Non-bullet paragraphs are left alone. A bullet with
        /// no text after it becomes a single empty run. Otherwise the prefix length is cut from the
        /// first run, which keeps the formatting of the remaining runs. The last step rebuilds the
        /// inlines from the plain rest of the line, for when the first run is shorter than the
        /// prefix.
        /// </summary>
        private static void RemoveBulletPrefixFromParagraph(Paragraph p)
        {
            if (p == null) return;

            var range = new TextRange(p.ContentStart, p.ContentEnd);
            var currentLine = range.Text.TrimEnd('\r', '\n');

            if (!TryParseBulletLine(currentLine, out _, out var restOfLine))
                return;

            // A lone bullet such as "• " or "-" always ends here, so an empty paragraph remains
            // rather than a removed one.
            if (string.IsNullOrWhiteSpace(restOfLine))
            {
                p.Inlines.Clear();
                p.Inlines.Add(new Run(string.Empty) { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal });
                return;
            }

            int bulletLength = currentLine.StartsWith("• ", StringComparison.Ordinal) || currentLine.StartsWith("- ", StringComparison.Ordinal) ? 2 : 1;
            var firstRun = p.Inlines.OfType<Run>().FirstOrDefault();
            if (firstRun != null && firstRun.Text.Length >= bulletLength)
            {
                // This assumes the bullet characters sit at the start of the first run, which is
                // where every bullet inserted in this file is placed.
                firstRun.Text = firstRun.Text.Substring(bulletLength);
                return;
            }

            RtfHelper.ExtractMarkdownFromDocument(new FlowDocument(new Paragraph(new Run(restOfLine))));
            p.Inlines.Clear();
            // Fallback: the paragraph is rebuilt from the plain rest of the line via the helper,
            // so any formatting in that text is re-derived from the line rather than kept from the
            // old runs.
            RtfHelper.PopulateInlinesFromFormattedLine(p.Inlines, restOfLine, false);
        }

        private void TxtTreatmentSheet_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter with none of Ctrl, Alt or Shift is handled, so Shift+Enter and similar
            // combinations keep the editor's default line-break behaviour.
            if (e.Key == System.Windows.Input.Key.Return && (System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Shift)) == System.Windows.Input.ModifierKeys.None)
            {
                // Only an empty selection is handled. Enter over a selected range falls through to
                // the default, which replaces the selection.
                if (TxtTreatmentSheet.Selection != null && TxtTreatmentSheet.Selection.IsEmpty)
                {
                    var p = TxtTreatmentSheet.CaretPosition?.Paragraph;
                    if (p != null)
                    {
                        var paraText = new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n');
                        if (TryParseBulletLine(paraText, out _, out var innerText))
                        {
                            _isInternalSheetUpdating = true;
                            try
                            {
                                // Enter on an empty bullet ends the list. The bullet is removed
                                // and the caret stays in the now blank paragraph, and no new line
                                // is created.
                                if (string.IsNullOrWhiteSpace(innerText))
                                {
                                    p.Inlines.Clear();
                                    var emptyRun = new Run(string.Empty) { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                                    p.Inlines.Add(emptyRun);
                                    TxtTreatmentSheet.CaretPosition = emptyRun.ContentEnd;
                                }
                                else
                                {
                                    // Splits the line at the caret. For example, "• Knie|schmerz"
                                    // leaves "• Knie" in place and creates "• schmerz" after it,
                                    // with the caret just after the new bullet. The moved text is
                                    // re-added as one plain Normal-weight run.
                                    var carPos = TxtTreatmentSheet.CaretPosition;
                                    var remainStart = carPos;
                                    var remainEnd = p.ContentEnd;
                                    var remainRange = new TextRange(remainStart, remainEnd);
                                    var remainText = remainRange.Text.TrimEnd('\r', '\n');
                                    // The text after the caret is deleted only when there is some,
                                    // so pressing Enter at the end of a bullet line does not touch
                                    // the paragraph.
                                    if (!string.IsNullOrEmpty(remainText))
                                    {
                                        remainRange.Text = string.Empty;
                                    }

                                    var newBulletRun = new Run("• ") { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                                    var newPara = new Paragraph(newBulletRun) { Margin = new Thickness(0, 0, 0, 2), FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal, Foreground = TxtTreatmentSheet.Foreground };
                                    if (!string.IsNullOrEmpty(remainText))
                                    {
                                        newPara.Inlines.Add(new Run(remainText) { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal });
                                    }
                                    TxtTreatmentSheet.Document.Blocks.InsertAfter(p, newPara);
                                    TxtTreatmentSheet.CaretPosition = newBulletRun.ContentEnd;
                                    RtfHelper.ScrollCaretIntoView(TxtTreatmentSheet);
                                }
                                e.Handled = true;
                            }
                            finally
                            {
                                _isInternalSheetUpdating = false;
                            }

                            if (e.Handled)
                            {
                                OnSheetContentUpdated();
                                UpdateFormattingToolbarState();
                            }
                        }
                        else
                        {
                            // For non-bullet lines, Enter is only taken over when the caret is at
                            // the end of the line and the line is a quote, a section heading, or
                            // has SemiBold-or-heavier weight at the caret. A mixed weight yields
                            // no FontWeight value, so it does not count as a heading.
                            var after = new TextRange(TxtTreatmentSheet.CaretPosition, p.ContentEnd).Text.TrimEnd('\r', '\n');
                            var isQuote = RtfHelper.IsQuoteLine(paraText);
                            var isHeading = (TxtTreatmentSheet.Selection.GetPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty) is System.Windows.FontWeight fw && fw >= System.Windows.FontWeights.SemiBold);
                            if (string.IsNullOrEmpty(after) && (isQuote || isHeading || RtfHelper.IsSectionHeadingLine(paraText)))
                            {
                                _isInternalSheetUpdating = true;
                                try
                                {
                                    // Quote and heading lines get a fresh plain paragraph, so the
                                    // text typed next is neither quoted nor bold.
                                    if (isQuote)
                                    {
                                        // Leave the Zitat block on Enter: move caret to a fresh paragraph after the quote block.
                                        if (string.IsNullOrWhiteSpace(RtfHelper.StripQuotePrefix(paraText)))
                                        {
                                            // Empty Zitat line: clear so no quote marker remains on an empty paragraph.
                                            p.Inlines.Clear();
                                            var zr = new Run(string.Empty) { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                                            p.Inlines.Add(zr);
                                            // Quote formatting is re-applied with
                                            // cleanupEmptyQuotes set to false, so the paragraph
                                            // just emptied here is kept.
                                            RtfHelper.ApplyQuoteFormattingToDocument(TxtTreatmentSheet, cleanupEmptyQuotes: false);
                                            TxtTreatmentSheet.CaretPosition = zr.ContentEnd;
                                        }
                                        else
                                        {
                                        var emptyRun = new Run(string.Empty) { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                                        var newPara = new Paragraph(emptyRun) { Margin = new Thickness(0, 0, 0, 2), FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal, Foreground = TxtTreatmentSheet.Foreground };
                                        TxtTreatmentSheet.Document.Blocks.InsertAfter(p, newPara);
                                        TxtTreatmentSheet.CaretPosition = emptyRun.ContentEnd;
                                        RtfHelper.ScrollCaretIntoView(TxtTreatmentSheet);
                                        }
                                    }
                                    else
                                    {
                                        var emptyRun = new Run(string.Empty) { FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal };
                                        var newPara = new Paragraph(emptyRun) { Margin = new Thickness(0, 0, 0, 2), FontWeight = System.Windows.FontWeights.Normal, FontStyle = System.Windows.FontStyles.Normal, Foreground = TxtTreatmentSheet.Foreground };
                                        TxtTreatmentSheet.Document.Blocks.InsertAfter(p, newPara);
                                        TxtTreatmentSheet.CaretPosition = emptyRun.ContentEnd;
                                        RtfHelper.ScrollCaretIntoView(TxtTreatmentSheet);
                                    }
                                    e.Handled = true;
                                }
                                finally
                                {
                                    _isInternalSheetUpdating = false;
                                }

                                OnSheetContentUpdated();
                                UpdateFormattingToolbarState();
                            }
                        }
                    }
                }
            }
            else if (e.Key == System.Windows.Input.Key.Back && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                if (TxtTreatmentSheet.Selection != null && TxtTreatmentSheet.Selection.IsEmpty)
                {
                    var p = TxtTreatmentSheet.CaretPosition?.Paragraph;
                    if (p != null)
                    {
                        var textBeforeCaret = new TextRange(p.ContentStart, TxtTreatmentSheet.CaretPosition).Text;
                        if (textBeforeCaret == "• " || textBeforeCaret == "•")
                        {
                            _isInternalSheetUpdating = true;
                            try
                            {
                                RemoveBulletPrefixFromParagraph(p);
                                // After the bullet is removed, the caret goes to the start of the
                                // paragraph, where the bullet used to be.
                                TxtTreatmentSheet.CaretPosition = p.ContentStart;
                                e.Handled = true;
                            }
                            finally
                            {
                                _isInternalSheetUpdating = false;
                            }
                            OnSheetContentUpdated();
                            UpdateFormattingToolbarState();
                        }
                    }
                }
            }
            else if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                // PreviewKeyDown fires before the editor runs its bold or italic command. Queuing
                // the refresh at Input priority lets the toggle apply first, so the button
                // highlight reflects the new state.
                if (e.Key == System.Windows.Input.Key.B || e.Key == System.Windows.Input.Key.I)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                    {
                        OnSheetContentUpdated();
                        UpdateFormattingToolbarState();
                    }));
                }
            }
        }

        /// <summary>
        /// Skipped during internal edits so intermediate caret moves do not restyle the toolbar or
        /// scroll the view while blocks are still being built.
        /// </summary>
        private void TxtTreatmentSheet_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (_isInternalSheetUpdating)
                return;
            UpdateFormattingToolbarState();
            RtfHelper.ScrollCaretIntoView(TxtTreatmentSheet);
        }

        /// <summary>
        /// Highlights the bold, italic and bullet buttons to match the current selection. Bold
        /// means SemiBold or heavier. Bullet is judged from the paragraph at the selection start. A
        /// mixed selection returns UnsetValue, which leaves bold or italic off. The method returns
        /// early while any of the four controls is still null. Exceptions are swallowed, so a
        /// failure leaves the buttons in their previous state.
        /// </summary>
        private void UpdateFormattingToolbarState()
        {
            if (TxtTreatmentSheet == null || BtnFormatBold == null || BtnFormatItalic == null || BtnFormatBullet == null)
                return;

            try
            {
                var weightVal = TxtTreatmentSheet.Selection.GetPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty);
                bool isBold = weightVal != System.Windows.DependencyProperty.UnsetValue && weightVal is System.Windows.FontWeight fw && fw >= System.Windows.FontWeights.SemiBold;

                var styleVal = TxtTreatmentSheet.Selection.GetPropertyValue(System.Windows.Documents.TextElement.FontStyleProperty);
                bool isItalic = styleVal != System.Windows.DependencyProperty.UnsetValue && styleVal.Equals(System.Windows.FontStyles.Italic);

                bool isBullet = false;
                var para = TxtTreatmentSheet.Selection?.Start?.Paragraph ?? TxtTreatmentSheet.CaretPosition?.Paragraph;
                if (para != null)
                {
                    var line = new TextRange(para.ContentStart, para.ContentEnd).Text.TrimEnd('\r', '\n');
                    isBullet = TryParseBulletLine(line, out _, out _);
                }

                ApplyFormatButtonActiveStyle(BtnFormatBold, isBold);
                ApplyFormatButtonActiveStyle(BtnFormatItalic, isItalic);
                ApplyFormatButtonActiveStyle(BtnFormatBullet, isBullet);
            }
            catch { }
        }

        /// <summary>
        /// An active button gets explicit tinted brushes and a 1-pixel border. ClearValue removes
        /// these local values, so an inactive button falls back to whatever its style or theme
        /// provides, not a hard-coded colour.
        /// </summary>
        private static void ApplyFormatButtonActiveStyle(Button btn, bool isActive)
        {
            if (isActive)
            {
                btn.Background = CreateFrozenBrush("#2210B981");
                btn.BorderBrush = CreateFrozenBrush("#8810B981");
                btn.BorderThickness = new Thickness(1);
                btn.Foreground = CreateFrozenBrush("#10B981");
            }
            else
            {
                btn.ClearValue(Button.BackgroundProperty);
                btn.ClearValue(Button.BorderBrushProperty);
                btn.ClearValue(Button.BorderThicknessProperty);
                btn.ClearValue(Button.ForegroundProperty);
            }
        }

        /// <summary>
        /// Clicks inside the sheet give it keyboard focus, except clicks on its scrollbars. The
        /// loop walks up from the clicked element. Text elements such as Run are not Visuals, so
        /// the walk switches to the logical tree for them, because VisualTreeHelper only accepts
        /// Visual or Visual3D.
        /// </summary>
        private void TxtTreatmentSheet_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as System.Windows.DependencyObject;
            if (dep != null)
            {
                var current = dep;
                while (current != null && current != TxtTreatmentSheet)
                {
                    if (current is System.Windows.Controls.Primitives.ScrollBar)
                    {
                        return;
                    }
                    if (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D)
                    {
                        current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                    }
                    else
                    {
                        current = System.Windows.LogicalTreeHelper.GetParent(current);
                    }
                }
            }

            // Focus is only requested when the sheet does not already hold it, so normal clicks
            // inside text are not disturbed.
            if (!TxtTreatmentSheet.IsKeyboardFocusWithin)
            {
                TxtTreatmentSheet.Focus();
            }
        }


        /// <summary>
        /// Nothing happens when the sheet text, marker state, body-map images, service positions
        /// and diagnosis are all empty and no open draft note exists. Otherwise the user confirms,
        /// with a different message when a draft note exists, and the session state is reset.
        /// </summary>
        private async void BtnClearSheet_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(GetSheetPlainText()) && string.IsNullOrWhiteSpace(_sessionMarkerState) && _sessionBodyMapImages.Count == 0 && _servicePositions.Count == 0 && string.IsNullOrWhiteSpace(_sessionDiagnose) && _openDraftNote == null)
            {
                return;
            }

            var result = AppDialog.Show(_openDraftNote != null ? "Möchtest du den gesamten Text auf dem Blatt sowie die zwischengespeicherte offene Behandlung wirklich verwerfen?" : "Möchtest du den gesamten Text auf dem leeren Blatt wirklich verwerfen?", "Leeres Blatt zurücksetzen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // The auto-save timer is stopped first so a pending tick cannot save the sheet
                // while it is being reset.
                _autoSaveDraftTimer?.Stop();
                ResetSheetAndBillingSessionState();

                // The last-saved baselines are cleared so the next comparison treats the empty
                // sheet as the new reference.
                _lastSavedDraftText = string.Empty;
                _lastSavedDraftMarkerState = string.Empty;
                _lastSavedDraftBillingFingerprint = string.Empty;
                SheetSaveFeedbackText.Visibility = Visibility.Collapsed;

                // A stored draft is only deleted when one was open. The data-changed callback is
                // awaited afterwards so listeners see the state with the draft already removed.
                if (_openDraftNote != null)
                {
                    await DeleteExistingDraftNotesAsync();
                    if (_onDataChangedCallback != null)
                    {
                        await _onDataChangedCallback();
                    }
                }
            }
        }

        /// <summary>
        /// Runs for user edits only. Quote formatting is applied inside the guard flag because it
        /// edits the document itself, and the TextChanged event it raises again then returns at the
        /// first check instead of recursing.
        /// </summary>
        private void TxtTreatmentSheet_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInternalSheetUpdating || TxtTreatmentSheet == null)
                return;

            _isInternalSheetUpdating = true;
            try
            {
                RtfHelper.ApplyQuoteFormattingToDocument(TxtTreatmentSheet, cleanupEmptyQuotes: true);
            }
            finally
            {
                _isInternalSheetUpdating = false;
            }
            OnSheetContentUpdated();
        }

        /// <summary>
        /// Refreshes all derived sheet state after a content change. The sheet version is bumped
        /// and auto-save scheduled unless _suppressTextChangedSync is set. Auto-save is also held
        /// back until the initial draft has finished loading, so loading a draft is not saved back
        /// as a new edit.
        /// </summary>
        private void OnSheetContentUpdated()
        {
            if (TxtTreatmentSheet == null || SheetPlaceholderText == null || SheetStatusText == null)
                return;

            var rawText = GetSheetPlainText();
            // Zero-width spaces are removed before counting, so they neither hide the placeholder
            // nor add to the character count.
            var text = rawText.Replace("\u200B", "");
            SheetPlaceholderText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            var charCount = text.Length;
            // Words are runs of non-whitespace. For example, "Knie  links\nSchmerz" counts 3
            // words, and its 19 characters, including the line break and both spaces, are the
            // character count.
            var wordCount = string.IsNullOrWhiteSpace(text)
                ? 0
                : System.Text.RegularExpressions.Regex.Matches(text.Trim(), @"\S+").Count;
            SheetStatusText.Text = $"{wordCount} {(wordCount == 1 ? "Wort" : "Wörter")} · {charCount} Zeichen";

            // The markdown form is cached on every update, so code reading _cachedSheetText gets
            // the latest sheet content without rebuilding it.
            _cachedSheetText = GetSheetMarkdownText();

            if (!_suppressTextChangedSync)
            {
                // Interlocked.Increment makes the version bump atomic, so the value stays
                // consistent for any code that reads it from another thread.
                System.Threading.Interlocked.Increment(ref _sheetVersion);
                
                if (_initialDraftLoaded && !_isLoadingInitialDraft)
                {
                    ScheduleAutoSaveDraft();
                }
            }

            ScheduleUpdateCopiedButtonsVisualState();
        }

    }
}

/*
 * Edits a template's title, signature flag and rich-text body, converting the body to a
 * FlowDocument on construction and back to a string on save through ContractRichTextWpf. Toolbar
 * buttons go through RunCommand to WPF editing commands, while the font and size combo boxes apply
 * values straight to the selection. After each edit or selection move, UpdateToolbar reads the
 * selection's formatting back into the toggles and combos. Callers read the Edited* properties and
 * IsSaved once the window has closed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// Rich-text editor for a document template (contract). Safe formatting: bold, italic,
/// alignment, font family, font size, undo/redo. No external RTF editor needed.
/// </summary>
public partial class ContractEditorWindow : FluentWindow
{
    /// <summary>
    /// Set while UpdateToolbar writes to the combos, so the font and size change handlers don't
    /// reapply the value just displayed back onto the text.
    /// </summary>
    private bool _updatingToolbar;

    public ContractEditorWindow(string title, bool requiresSignature, string content)
    {
        InitializeComponent();
        // A window cannot own itself, so the main window becomes Owner only when it exists and is
        // a different window.
        if (System.Windows.Application.Current?.MainWindow is Window owner && !ReferenceEquals(owner, this))
        {
            Owner = owner;
        }
        cmbFont.ItemsSource = PraxismanagerV2.Services.ContractRichText.Fonts;
        // Sizes are listed as culture-formatted point strings. UpdateToolbar and
        // Size_SelectionChanged use the same format and culture, so their strings match these
        // entries.
        cmbSize.ItemsSource = PraxismanagerV2.Services.ContractRichText.Sizes.Select(s => s.ToString("0.##", CultureInfo.CurrentCulture)).ToList();
        txtTitle.Text = title ?? string.Empty;
        tglRequiresSignature.IsChecked = requiresSignature;
        var flow = ContractRichTextWpf.ToFlowDocument(content);
        flow.Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        rtbContent.Document = flow;
        // Toolbar state and focus wait for Loaded, when the controls and document are ready.
        Loaded += (_, _) =>
        {
            UpdateToolbar();
            rtbContent.Focus();
        };
    }

    private void Rtb_SelectionChanged(object sender, RoutedEventArgs e) => UpdateToolbar();

    private void UpdateToolbar()
    {
        if (rtbContent?.Selection == null)
        {
            return;
        }

        _updatingToolbar = true;
        try
        {
            var sel = rtbContent.Selection;
            // A mixed selection returns no FontWeight, so the button stays unchecked. SemiBold
            // (600) or heavier counts as bold.
            btnBold.IsChecked = sel.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight w && w.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
            btnItalic.IsChecked = sel.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle s && (s == FontStyles.Italic || s == FontStyles.Oblique);
            // A mixed alignment gives null and leaves all three buttons unchecked. Justify lights
            // the Left button.
            var align = sel.GetPropertyValue(Block.TextAlignmentProperty) as TextAlignment?;
            btnLeft.IsChecked = align is TextAlignment.Left or TextAlignment.Justify;
            btnCenter.IsChecked = align is TextAlignment.Center;
            btnRight.IsChecked = align is TextAlignment.Right;
            if (sel.GetPropertyValue(TextElement.FontFamilyProperty) is FontFamily fam)
            {
                // Only a family whose Source exactly matches a list entry is shown; any other
                // family gives null and an empty combo.
                cmbFont.SelectedItem = PraxismanagerV2.Services.ContractRichText.Fonts.FirstOrDefault(x => x == fam.Source);
            }
            else
            {
                cmbFont.SelectedItem = null;
            }
            if (sel.GetPropertyValue(TextElement.FontSizeProperty) is double px)
            {
                // WPF sizes are in 1/96-inch units, so they are converted to points and rounded to
                // the nearest half: 14 px gives 10.5 pt, and 16 px gives 12 pt.
                var pt = Math.Round(px * 72.0 / 96.0 * 2) / 2.0;
                // A size is shown only if it lies within 0.01 of a listed size; otherwise the
                // combo is cleared.
                cmbSize.SelectedItem = PraxismanagerV2.Services.ContractRichText.Sizes.Any(sz => Math.Abs(sz - pt) < 0.01)
                    ? ((float)pt).ToString("0.##", CultureInfo.CurrentCulture)
                    : null;
            }
            else
            {
                cmbSize.SelectedItem = null;
            }
        }
        finally
        {
            _updatingToolbar = false;
        }
    }

    /// <summary>
    /// Focus comes first so the command acts on the editor's selection. The refresh afterwards
    /// syncs the toggles with the resulting text.
    /// </summary>
    private void RunCommand(RoutedCommand cmd)
    {
        rtbContent.Focus();
        cmd.Execute(null, rtbContent);
        UpdateToolbar();
    }

    private void Bold_Click(object sender, RoutedEventArgs e) => RunCommand(EditingCommands.ToggleBold);
    private void Italic_Click(object sender, RoutedEventArgs e) => RunCommand(EditingCommands.ToggleItalic);
    private void AlignLeft_Click(object sender, RoutedEventArgs e) => RunCommand(EditingCommands.AlignLeft);
    private void AlignCenter_Click(object sender, RoutedEventArgs e) => RunCommand(EditingCommands.AlignCenter);
    private void AlignRight_Click(object sender, RoutedEventArgs e) => RunCommand(EditingCommands.AlignRight);
    private void Undo_Click(object sender, RoutedEventArgs e) => RunCommand(ApplicationCommands.Undo);
    private void Redo_Click(object sender, RoutedEventArgs e) => RunCommand(ApplicationCommands.Redo);

    private void Font_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingToolbar || cmbFont.SelectedItem is not string name) return;
        rtbContent.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(name));
        rtbContent.Focus();
        UpdateToolbar();
    }

    private void Size_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingToolbar || cmbSize.SelectedItem is not string text) return;
        // Parsing uses the same culture as the list; text that fails to parse changes nothing.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var pt)) return;
        // Points back to WPF units: 12 pt becomes 16 px.
        var px = pt * 96.0 / 72.0;
        rtbContent.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, px);
        rtbContent.Focus();
        UpdateToolbar();
    }

    private void InsertPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the placeholder text; a missing, non-string or empty
        // Tag does nothing.
        if (sender is not FrameworkElement fe || fe.Tag is not string token || string.IsNullOrEmpty(token)) return;
        rtbContent.Focus();
        // Replaces any selected text with the token.
        rtbContent.Selection.Text = token;
        var end = rtbContent.Selection.End;
        // Collapses the selection to just after the token, so further typing follows it instead of
        // replacing it.
        rtbContent.Selection.Select(end, end);
        UpdateToolbar();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        EditedTitle = txtTitle.Text?.Trim() ?? string.Empty;
        EditedRequiresSignature = tglRequiresSignature.IsChecked == true;
        EditedContent = ContractRichTextWpf.FromFlowDocument(rtbContent.Document);
        IsSaved = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        IsSaved = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Filled only by Save_Click; after Cancel or a plain close they keep their empty or false
    /// defaults.
    /// </summary>
    public string EditedTitle { get; private set; } = string.Empty;
    public bool EditedRequiresSignature { get; private set; }
    public string EditedContent { get; private set; } = string.Empty;
    public bool IsSaved { get; private set; }
}

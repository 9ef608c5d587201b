/*
 * Edits the Content of the view model's selected document template in a RichTextBox. Content
 * becomes a FlowDocument through ContractRichTextWpf.ToFlowDocument when a template is loaded. It
 * is written back whole through FromFlowDocument on each text change, formatting command or save
 * click, and HasUnsavedTemplateChanges is set. Two flags keep the loops apart: _loading stops
 * write-back while the document is swapped, and _updatingToolbar stops the font and size boxes
 * from reapplying formatting while they only mirror the selection. A fullscreen dialog can replace
 * title, signature flag and content, and then runs the settings save.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PraxismanagerV2.Core;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Views.Controls.Settings
{
    /// <summary>
    /// Einstellungen → Verträge &amp; Dokumente: formatierbare Vertragsvorlagen
    /// im RichText-Editor.
    /// </summary>
    public partial class SettingsVertraegeTab : UserControl
    {
        /// <summary>
        /// The view model whose PropertyChanged is subscribed right now; it is kept so the handler
        /// can be removed before another one is hooked.
        /// </summary>
        private SettingsViewModel? _vm;
        /// <summary>
        /// True while LoadEditor swaps the document, so the TextChanged raised by that swap does
        /// not write back or mark the template dirty.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while UpdateToolbar sets the combo boxes, so their SelectionChanged handlers do not
        /// apply that value back to the text.
        /// </summary>
        private bool _updatingToolbar;

        public SettingsVertraegeTab()
        {
            InitializeComponent();
            cmbFont.ItemsSource = ContractRichText.Fonts;
            // Uses the same culture and "0.##" format as UpdateToolbar, so the selected item there
            // matches a list entry by string equality, e.g. 10.5 becomes "10,5" under a German
            // culture.
            cmbSize.ItemsSource = ContractRichText.Sizes
                .Select(s => s.ToString("0.##", CultureInfo.CurrentCulture)).ToList();

            DataContextChanged += (_, _) => HookViewModel();
            // Rehooking on both events adds no duplicate handlers, because HookViewModel
            // unsubscribes the previous model first.
            Loaded += (_, _) => { HookViewModel(); LoadEditor(); };
        }

        private void HookViewModel()
        {
            if (_vm != null)
            {
                // Without this, a replaced view model would keep reloading this editor, and a
                // repeated hook of the same model would subscribe it twice.
                _vm.PropertyChanged -= Vm_PropertyChanged;
            }

            // A DataContext of any other type gives null, and LoadEditor then builds the document
            // from null content.
            _vm = DataContext as SettingsViewModel;

            if (_vm != null)
            {
                _vm.PropertyChanged += Vm_PropertyChanged;
            }

            LoadEditor();
        }

        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a switch of the selected template reloads the document; other property changes
            // leave the editor and caret as they are.
            if (e.PropertyName == nameof(SettingsViewModel.SelectedDocumentTemplate))
            {
                LoadEditor();
            }
        }

        private void LoadEditor()
        {
            _loading = true;
            try
            {
                rtbContent.Document = ContractRichTextWpf.ToFlowDocument(
                    _vm?.SelectedDocumentTemplate?.Content);
                UpdateToolbar();
            }
            finally
            {
                // Reset in finally so that a failing conversion does not leave every later edit
                // ignored.
                _loading = false;
            }
        }

        private void Rtb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            Sync();
        }

        private void Sync()
        {
            // Checks _loading again because Run, the combo handlers and the save button call Sync
            // directly; without a selected template, edits are not stored.
            if (_loading || _vm?.SelectedDocumentTemplate == null) return;
            _vm.SelectedDocumentTemplate.Content =
                ContractRichTextWpf.FromFlowDocument(rtbContent.Document);
            _vm.HasUnsavedTemplateChanges = true;
        }

        private void Rtb_SelectionChanged(object sender, RoutedEventArgs e) => UpdateToolbar();

        private void UpdateToolbar()
        {
            if (rtbContent?.Selection == null) return;
            _updatingToolbar = true;
            try
            {
                var sel = rtbContent.Selection;
                // GetPropertyValue returns UnsetValue for a mixed selection, which fails every
                // type pattern below and leaves the toggles unchecked.
                object? weight = sel.GetPropertyValue(TextElement.FontWeightProperty);
                btnBold.IsChecked = weight is FontWeight w &&
                                    w.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
                object? style = sel.GetPropertyValue(TextElement.FontStyleProperty);
                btnItalic.IsChecked = style is FontStyle fs && (fs == FontStyles.Italic || fs == FontStyles.Oblique);
                object? align = sel.GetPropertyValue(Block.TextAlignmentProperty);
                // Left is checked for every alignment other than Center and Right, so justified
                // text also shows as left.
                btnLeft.IsChecked = align is TextAlignment a && a != TextAlignment.Center && a != TextAlignment.Right;
                btnCenter.IsChecked = align is TextAlignment b && b == TextAlignment.Center;
                btnRight.IsChecked = align is TextAlignment c && c == TextAlignment.Right;

                object? family = sel.GetPropertyValue(TextElement.FontFamilyProperty);
                // Matched by exact Source string; a family not in the list clears the box.
                cmbFont.SelectedItem = family is FontFamily ff
                    ? ContractRichText.Fonts.FirstOrDefault(x => x == ff.Source)
                    : null;
                object? sizeVal = sel.GetPropertyValue(TextElement.FontSizeProperty);
                if (sizeVal is double dipSize)
                {
                    // FontSize is in device-independent units of 1/96 inch; it is turned into
                    // points and rounded to the nearest half point, e.g. 14 becomes 10.5 and
                    // 14.667 becomes 11.
                    double pt = System.Math.Round(dipSize * 72 / 96 * 2) / 2;
                    // The box shows a size only when it lies within 0.01 of a listed size,
                    // formatted as in the constructor so the string equals an item.
                    cmbSize.SelectedItem = ContractRichText.Sizes.Any(s => System.Math.Abs(s - pt) < 0.01)
                        ? ((float)pt).ToString("0.##", CultureInfo.CurrentCulture) : null;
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

        // Formatierungsbefehle auf die Selektion.
        private void Run(RoutedCommand cmd)
        {
            rtbContent.Focus();
            cmd.Execute(null, rtbContent);
            // Sync writes the formatted document back directly, then UpdateToolbar shows the new
            // state of the toggles.
            Sync();
            UpdateToolbar();
        }

        private void Bold_Click(object sender, RoutedEventArgs e) => Run(EditingCommands.ToggleBold);
        private void Italic_Click(object sender, RoutedEventArgs e) => Run(EditingCommands.ToggleItalic);
        private void AlignLeft_Click(object sender, RoutedEventArgs e) => Run(EditingCommands.AlignLeft);
        private void AlignCenter_Click(object sender, RoutedEventArgs e) => Run(EditingCommands.AlignCenter);
        private void AlignRight_Click(object sender, RoutedEventArgs e) => Run(EditingCommands.AlignRight);

        private void Font_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores a cleared box, whose SelectedItem is null.
            if (_updatingToolbar || cmbFont.SelectedItem is not string name) return;
            rtbContent.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(name));
            rtbContent.Focus();
            Sync();
            UpdateToolbar();
        }

        private void Size_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingToolbar || cmbSize.SelectedItem is not string s) return;
            // Parsed with the same culture it was formatted with.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double pt)) return;
            // Points back to device-independent units, e.g. 12 pt becomes 16.
            rtbContent.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, pt * 96 / 72);
            rtbContent.Focus();
            Sync();
            UpdateToolbar();
        }

        private void SaveContract_Click(object sender, RoutedEventArgs e)
        {
            // Only writes the editor content into the template and sets the unsaved flag; it does
            // not run SaveSettingsCommand.
            Sync();
        }

        private void OpenFullscreenEditor_Click(object sender, RoutedEventArgs e)
        {
            var vm = _vm?.SelectedDocumentTemplate;
            if (vm == null) return;

            // The dialog gets the current title, signature flag and content; they are taken over
            // only when it returns true and reports IsSaved.
            var editor = new ContractEditorWindow(vm.Title, vm.RequiresSignature, vm.Content);
            if (editor.ShowDialog() == true && editor.IsSaved)
            {
                // Verschmelze Bearbeitungen in das ausgewählte Dokument
                vm.Title = editor.EditedTitle;
                vm.RequiresSignature = editor.EditedRequiresSignature;
                vm.Content = editor.EditedContent;

                // Reloads under _loading, so the rebuilt document does not mark the template dirty
                // before the save below.
                LoadEditor(); // aktualisiere mit den Bearbeitungen

                if (_vm!.SaveSettingsCommand.CanExecute(null))
                {
                    _vm.SaveSettingsCommand.Execute(null);
                }
            }
        }

        private void TemplateEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a keyboard-focused box counts, so text set by bindings, such as on a template
            // switch, does not mark changes.
            if (sender is TextBox tb && tb.IsKeyboardFocusWithin) MarkDirty();
        }

        private void TemplateEdit_Click(object sender, RoutedEventArgs e) => MarkDirty();

        private void MarkDirty()
        {
            // Does nothing when the DataContext is not a SettingsViewModel.
            if (DataContext is SettingsViewModel vm) vm.HasUnsavedTemplateChanges = true;
        }
    }
}

/*
 * Builds and shows a modal dialog in code for adding or editing a plan item of the builder window,
 * and defines a lightweight preview row type. ShowAddEditDialog builds a three-row grid with a
 * title bar, a scrolling form and a footer, and fills the fields from the edited item. For
 * medication items it adds a schema row, and every edit there is merged into the dosage text
 * through RezeptItem.ApplySchemaToDosierung. Saving writes the fields back to the item, appending
 * a new item to AktuellerPlan first, then refreshes the plan list and marks the plan unsaved.
 * PreviewPlanItem holds display strings, and its computed flags tell which parts have content.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PraxismanagerV2.Core.Models;
using QRCoder;
using Wpf.Ui.Controls;
using WpfApplication = System.Windows.Application;

namespace PraxismanagerV2.Views.Windows;

public partial class PlanBuilderWindow : FluentWindow
{
    /// <summary>
    /// The face of the family in that weight (e.g. "Poppins Light"), falling back to the family and
    /// then to Segoe UI when it is not installed.
    /// </summary>
    private static FontFamily GetPraxisFontFamily(string family, FontWeight weight)
        => new FontFamily($"{family} {weight}, {family}, Segoe UI");

    /// <summary>
    /// Reads the item from the DataContext of the clicked element, so one handler serves every row
    /// of the plan list. A sender without a PlanItem data context is ignored silently.
    /// </summary>
    private void BtnEditPlanItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is PlanItem item)
            ShowAddEditDialog(item);
    }

    /// <summary>
    /// A null argument means add mode. Nothing is written until Save is clicked, and the call
    /// blocks until the dialog closes.
    /// </summary>
    private void ShowAddEditDialog(PlanItem? itemToEdit = null)
    {
        // A new item counts as information only when the second tab (index 1) is selected. An
        // edited item counts as information only by its own type, whichever tab is active.
        bool isInfo = itemToEdit?.ItemType == "Information" ||
                      (itemToEdit == null && PlanTabs.SelectedIndex == 1);
        // Three titles: new info text, new measure, or editing any existing item, including
        // information items.
        string title = itemToEdit == null
            ? (isInfo ? "Info-Textbaustein anlegen" : "Maßnahme auswählen")
            : "Maßnahme bearbeiten";

        FluentWindow win = new FluentWindow
        {
            Title = title, Width = 580, Height = 730,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            Style = (Style)FindResource("WinModalFrameXP"),
            AllowsTransparency = true, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            MinWidth = 520, MinHeight = 620,
            WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica, ExtendsContentIntoTitleBar = true
        };
        PraxisColors.StyleSegoeWindow(win);

        // The body row takes all remaining height, so the title bar and footer keep their size and
        // only the form scrolls.
        var rootGrid = new Grid();
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // TitleBar
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Body
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer

        // 1.1 Title Bar
        var titleBar = WindowTitleBarPanel.Build(win, title);
        // WindowTitleBarPanel.Build returns a wrapper whose Bar is the element actually placed in
        // the grid.
        Grid.SetRow(titleBar.Bar, 0);
        rootGrid.Children.Add(titleBar.Bar);

        // Middle Body Panel
        var scrollContainer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Every form field is appended to this panel in call order, so the order of the Lbl calls
        // and Children.Add calls below is the visual order of the form.
        var sp = new StackPanel { Margin = new Thickness(28, 22, 28, 22) };
        Grid.SetRow(scrollContainer, 1);
        scrollContainer.Content = sp;
        rootGrid.Children.Add(scrollContainer);

        FontFamily lightFont = GetPraxisFontFamily("Poppins", FontWeights.Light);
        // Appends a label and then a text box to the form and returns the box. Because it adds to
        // the form as a side effect, where it is called decides where the field appears. A null
        // value becomes empty text, and multi switches on Enter, wrapping and top alignment.
        Wpf.Ui.Controls.TextBox Lbl(string label, string value, double height = 40, bool multi = false)
        {
            var tb = new System.Windows.Controls.TextBlock { Text = label, FontFamily = lightFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 5) };
            tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            sp.Children.Add(tb);
            var t = new Wpf.Ui.Controls.TextBox
            {
                Text = value ?? "", MinHeight = height,
                VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center,
                Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 15),
                AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
                FontFamily = lightFont, FontSize = 14,
                Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
            };
            t.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
            sp.Children.Add(t);
            return t;
        }

        // Unlike Lbl, this only creates the narrow box and does not add it anywhere, so the caller
        // places it in the horizontal schema row.
        Wpf.Ui.Controls.TextBox SchemaBox(string val)
        {
            var t = new Wpf.Ui.Controls.TextBox
            {
                Text = val ?? "", PlaceholderText = "0",
                Width = 42, MinHeight = 36, TextAlignment = TextAlignment.Center,
                ClearButtonEnabled = false, Padding = new Thickness(2, 4, 2, 4),
                FontFamily = lightFont, FontSize = 13
            };
            t.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
            return t;
        }

        // These stay null unless the medication section is built. UpdateCombinedDosage and the
        // save handler both check for that.
        Wpf.Ui.Controls.TextBox? txtDos = null;
        Wpf.Ui.Controls.TextBox? txtSchemaMo = null, txtSchemaMi = null, txtSchemaAb = null, txtSchemaNa = null;
        System.Windows.Controls.ComboBox? cmbSchemaEinheit = null, cmbSchemaZeitpunkt = null;

        // Recomputes the dosage text from its current value and the six schema inputs. During a
        // selection change on an editable combo box, the new choice is read from SelectedItem
        // rather than Text. The sender check makes sure only the combo box that fired uses that
        // path.
        void UpdateCombinedDosage(object s, bool isSel)
        {
            // Returns early when no medication section exists, which keeps the non-null assertions
            // below valid.
            if (txtDos == null) return;
            string mo = txtSchemaMo!.Text.Trim();
            string mi = txtSchemaMi!.Text.Trim();
            string ab = txtSchemaAb!.Text.Trim();
            string na = txtSchemaNa!.Text.Trim();
            // For example, picking "Tbl." in the unit box fires with isSel true and s being that
            // box, so "Tbl." is taken from SelectedItem. Typing in it, or any change to the other
            // inputs, reads Text instead. A selected item that is not a string also falls back to
            // Text.
            string ein = isSel && s == cmbSchemaEinheit && cmbSchemaEinheit!.SelectedItem is string sEin ? sEin.Trim() : cmbSchemaEinheit!.Text?.Trim() ?? "";
            string zpt = isSel && s == cmbSchemaZeitpunkt && cmbSchemaZeitpunkt!.SelectedItem is string sZpt ? sZpt.Trim() : cmbSchemaZeitpunkt!.Text?.Trim() ?? "";

            // The previous dosage text is passed in and the merged result replaces it, so each
            // change is applied on top of the last result. The dosage box has no handlers of its
            // own, so this assignment does not fire the merge again.
            txtDos.Text = RezeptItem.ApplySchemaToDosierung(txtDos.Text, mo, mi, ab, na, ein, zpt);
        }

        // The schema section is built only when editing an existing medication item. New items and
        // other types never get it.
        if (itemToEdit is { ItemType: "Medication" })
        {
            var schemaBox = new StackPanel { Margin = new Thickness(0, 0, 0, 15) };
            var lblDoseRow = new DockPanel();
            var lblDose = new System.Windows.Controls.TextBlock { Text = "Einzeldosierung & Schema eingeben:", FontFamily = lightFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 5) };
            lblDose.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            lblDoseRow.Children.Add(lblDose);

            // The dosage box is filled with the stored Dosierung, and every schema change rewrites
            // it in place.
            txtDos = new Wpf.Ui.Controls.TextBox { Text = itemToEdit.Dosierung ?? "", MinHeight = 44, FontFamily = lightFont, FontSize = 13, Margin = new Thickness(0, 0, 0, 8) };
            txtDos.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");

            // The schema inputs always start empty. The stored dosage is not split into them, so
            // the first value typed is applied onto the existing dosage text.
            txtSchemaMo = SchemaBox("");
            txtSchemaMi = SchemaBox("");
            txtSchemaAb = SchemaBox("");
            txtSchemaNa = SchemaBox("");
            cmbSchemaEinheit = new System.Windows.Controls.ComboBox { IsEditable = true, MinWidth = 90, MinHeight = 36, Margin = new Thickness(0, 0, 6, 0), FontFamily = lightFont, FontSize = 13 };
            cmbSchemaZeitpunkt = new System.Windows.Controls.ComboBox { IsEditable = true, MinWidth = 110, MinHeight = 36, FontFamily = lightFont, FontSize = 13 };

            var schemaRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The boxes are added in the order Mo, Mi, Ab, Na, each with a 6 px right gap, before
            // the unit and time combo boxes.
            foreach (var box in new[] { txtSchemaMo, txtSchemaMi, txtSchemaAb, txtSchemaNa })
            {
                box.Margin = new Thickness(0, 0, 6, 0);
                schemaRow.Children.Add(box);
            }
            schemaRow.Children.Add(cmbSchemaEinheit);
            schemaRow.Children.Add(cmbSchemaZeitpunkt);

            // Every schema input triggers the merge, so the dosage box updates live while typing.
            txtSchemaMo.TextChanged += (s, e) => UpdateCombinedDosage(s, false);
            txtSchemaMi.TextChanged += (s, e) => UpdateCombinedDosage(s, false);
            txtSchemaAb.TextChanged += (s, e) => UpdateCombinedDosage(s, false);
            txtSchemaNa.TextChanged += (s, e) => UpdateCombinedDosage(s, false);
            cmbSchemaEinheit.SelectionChanged += (s, e) => UpdateCombinedDosage(s, true);
            // An editable ComboBox has no TextChanged event of its own. Listening for the routed
            // TextBoxBase.TextChangedEvent catches typing that bubbles up from its inner text box.
            cmbSchemaEinheit.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdateCombinedDosage(s, false)));
            cmbSchemaZeitpunkt.SelectionChanged += (s, e) => UpdateCombinedDosage(s, true);
            cmbSchemaZeitpunkt.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdateCombinedDosage(s, false)));

            schemaBox.Children.Add(lblDoseRow);
            schemaBox.Children.Add(txtDos);
            schemaBox.Children.Add(schemaRow);
            // Added before the category field, so for medication items the dosage block is the
            // first thing in the form.
            sp.Children.Add(schemaBox);
        }

        var txtKat = Lbl("Kategorie:", itemToEdit?.Kategorie ?? "");
        var txtTitle = Lbl("Präparatname / Überschrift:", itemToEdit?.Title ?? "");

        var lblDescRow = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        var lblDesc = new Wpf.Ui.Controls.TextBlock { Text = "Ausführliche Informationen / Beschreibung (Freitext):", FontFamily = lightFont, FontSize = 12 };
        lblDesc.SetResourceReference(Wpf.Ui.Controls.TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        lblDescRow.Children.Add(lblDesc);

        // Captured by the expand button's click handler. It records whether the description box is
        // currently in its tall 300 px state.
        bool isDescExpanded = false;
        var btnExpandDesc = new Wpf.Ui.Controls.Button
        {
            Icon = new SymbolIcon { Symbol = SymbolRegular.FullScreenMaximize32, Width = 14, Height = 14, FontSize = 13 },
            Width = 26, Height = 26, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "Textfeld ausklappen / vergrößern"
        };
        // Docked right so the button sits at the row's right edge, while the label takes the
        // remaining width.
        DockPanel.SetDock(btnExpandDesc, Dock.Right);
        lblDescRow.Children.Add(btnExpandDesc);
        sp.Children.Add(lblDescRow);

        var txtDesc = new Wpf.Ui.Controls.TextBox
        {
            Text = itemToEdit?.Description ?? "", MinHeight = 95, Height = 95,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 5), FontFamily = lightFont, FontSize = 13,
            Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
        };
        txtDesc.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        sp.Children.Add(txtDesc);

        // Created here but placed in the footer further down. The caption depends on add or edit
        // mode.
        var btnSave = new Wpf.Ui.Controls.Button { Content = itemToEdit == null ? "Hinzufügen" : "Speichern", MinWidth = 110, MinHeight = 32, Margin = new Thickness(0, 0, 10, 0) };
        ButtonAssist.SetCornerRadius(btnSave, new CornerRadius(5));
        // TryFindResource returns null when the style is missing, so the built-in appearance is
        // used as a fallback.
        var primarySaveStyle = TryFindResource("ButtonPrimary") as Style;
        if (primarySaveStyle != null) btnSave.Style = primarySaveStyle; else btnSave.Appearance = Wpf.Ui.Controls.ControlAppearance.Dark;

        var btnCancel = new Wpf.Ui.Controls.Button { Content = "Abbrechen", MinWidth = 90, MinHeight = 32 };
        ButtonAssist.SetCornerRadius(btnCancel, new CornerRadius(5));
        var subtleCancelStyle = TryFindResource("ButtonSubtle") as Style;
        if (subtleCancelStyle != null) btnCancel.Style = subtleCancelStyle; else btnCancel.Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary;

        var lblLinkRow = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        var lblLink = new Wpf.Ui.Controls.TextBlock { Text = "Referenzquelle / Link (Optional):", FontFamily = lightFont, FontSize = 12 };
        lblLink.SetResourceReference(Wpf.Ui.Controls.TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        lblLinkRow.Children.Add(lblLink);
        sp.Children.Add(lblLinkRow);

        var lblLinkHintRow = new DockPanel { Margin = new Thickness(0, -3, 0, 7) };
        var lblLinkHint = new Wpf.Ui.Controls.TextBlock { Text = "💡 Tipp: Link oder Textkürzel eingeben (wird automatisch in QR-Code umgewandelt!)", FontSize = 10.5, FontStyle = FontStyles.Italic, Opacity = 0.85 };
        lblLinkHint.SetResourceReference(Wpf.Ui.Controls.TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        lblLinkHintRow.Children.Add(lblLinkHint);
        sp.Children.Add(lblLinkHintRow);

        var txtLink = new Wpf.Ui.Controls.TextBox
        {
            Text = itemToEdit?.Link ?? "", Height = 38, VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10, 0, 50, 0), Margin = new Thickness(0, 0, 0, 15), FontFamily = lightFont, FontSize = 14,
            Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
        };
        txtLink.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");

        // The link box sits alone in its own Grid cell.
        var pnlLink = new Grid();
        pnlLink.Children.Add(txtLink);
        sp.Children.Add(pnlLink);

        // PZN, pack size and subtitle are always shown. Save stores PZN and pack size only for
        // medication items, and the subtitle only for other types.
        var txtPzn = Lbl("PZN:", itemToEdit?.PZN ?? "", 36);
        var txtMenge = Lbl("Packungsgröße / Gesamtmenge:", itemToEdit?.Menge ?? "", 36);
        var txtSub = Lbl("Untertitel / Hinweis:", itemToEdit?.Subtitle ?? "");

        // Toggle lang/kurz expand behavior
        btnExpandDesc.Click += (s, e) =>
        {
            // Height, MinHeight and MaxHeight are all set to the same value, which pins the box to
            // exactly 300 or 95 px.
            isDescExpanded = !isDescExpanded;
            double expHeight = isDescExpanded ? 300 : 95;
            txtDesc.Height = expHeight;
            txtDesc.MinHeight = expHeight;
            txtDesc.MaxHeight = expHeight; // Ensures XP styling restrictions do not override it
            btnExpandDesc.Icon = new SymbolIcon(isDescExpanded ? SymbolRegular.SlideShrink32 : SymbolRegular.FullScreenMaximize32, 14, false) { FontSize = 15 };
            btnExpandDesc.ToolTip = isDescExpanded ? "Textfeld wieder einklappen" : "Textfeld ausklappen / vergrößern";

            // Resize and re-center the window to fit content without hiding it behind taskbars or scrolling
            double workAreaHeight = SystemParameters.WorkArea.Height;
            // Example: with a work area 1040 px high, Math.Min(890, 1010) gives 890. That is a
            // delta of 160 over the usual 730, so the window moves up by 80 if its top stays
            // inside the work area; otherwise it grows downward only. Collapsing gives a negative
            // delta, so the window moves back down by half the shrink.
            double targetHeight = isDescExpanded ? Math.Min(890, workAreaHeight - 30) : 730;
            double heightDelta = targetHeight - win.Height;
            win.Height = targetHeight;
            if ((win.Top - (heightDelta / 2)) >= SystemParameters.WorkArea.Top)
            {
                win.Top -= (heightDelta / 2);
            }
            // Focus goes back to the description box so typing can continue right after toggling.
            txtDesc.Focus();
        };

        // Footer buttons
        var footerBorder = new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(45, 55, 65), Color.FromRgb(24, 34, 44), 90d),
            Height = 60,
            BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(25, 0, 25, 0)
        };
        // The footer goes in the third, auto-sized row and holds the right-aligned Save and Cancel
        // buttons.
        Grid.SetRow(footerBorder, 2);
        rootGrid.Children.Add(footerBorder);

        var bp = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        
        // Cancel closes the dialog without touching the item or the plan.
        btnCancel.Click += (s, e) => win.Close();
        btnSave.Click += (s, e) =>
        {
            // A new item is appended to the plan first: an information item when started from
            // the info tab, else a default plan item. The edited item is changed in place. The
            // list holds this same object, so no replacement is needed.
            if (itemToEdit == null)
            {
                itemToEdit = isInfo ? new PlanItem { ItemType = "Information" } : new PlanItem();
                AktuellerPlan.Add(itemToEdit);
            }
            if (itemToEdit != null)
            {
                itemToEdit.Kategorie = txtKat.Text;
                itemToEdit.Title = txtTitle.Text;
                itemToEdit.Description = txtDesc.Text;
                // Only the link is trimmed. Category, title and description are stored exactly as
                // typed.
                itemToEdit.Link = txtLink.Text.Trim();
                if (itemToEdit.ItemType == "Medication")
                {
                    itemToEdit.PZN = txtPzn.Text; itemToEdit.Menge = txtMenge.Text;
                    // Uses the dosage box text, already merged live by UpdateCombinedDosage, and
                    // falls back to empty when no dosage box was built.
                    string combinedDos = txtDos?.Text.Trim() ?? "";

                    if (txtSchemaMo != null && txtSchemaMi != null && txtSchemaAb != null && txtSchemaNa != null)
                    {
                        // Applies the schema once more to the dosage box text, here reading both
                        // combo boxes from Text.
                        combinedDos = RezeptItem.ApplySchemaToDosierung(combinedDos,
                            txtSchemaMo.Text.Trim(), txtSchemaMi.Text.Trim(), txtSchemaAb.Text.Trim(), txtSchemaNa.Text.Trim(),
                            cmbSchemaEinheit?.Text?.Trim(), cmbSchemaZeitpunkt?.Text?.Trim());
                    }

                    itemToEdit.Dosierung = combinedDos;
                    // Medication items clear the subtitle, and all other items clear the dosage,
                    // so each item keeps only the field that matches its type.
                    itemToEdit.Subtitle = "";
                }
                else
                {
                    itemToEdit.Subtitle = txtSub.Text.Trim();
                    itemToEdit.Dosierung = string.Empty;
                }

                // The items are changed in place, so the list re-reads them to show the new
                // values, and the plan is flagged as having unsaved changes.
                lvPlan.Items.Refresh(); MarkAsUnsaved();
            }
            win.Close();
        };

        bp.Children.Add(btnSave);
        bp.Children.Add(btnCancel);

        // Enter triggers Save and Escape triggers Cancel. Inside the multi-line description box,
        // Enter inserts a line break instead.
        btnSave.IsDefault = true;
        btnCancel.IsCancel = true;

        footerBorder.Child = bp;
        win.Content = rootGrid;
        // Blocks until the dialog is closed by Save, Cancel, Escape or the title bar.
        win.ShowDialog();
    }
}

/// <summary>
/// Lite view-model for PDF Vorschau.
/// </summary>
public class PreviewPlanItem
{
    /// <summary>QR bitmap; null when no QR code is shown.</summary>
    public System.Windows.Media.ImageSource? QrImageSource { get; set; }
    /// <summary>
    /// All text fields default to empty rather than null, so the Has checks below only need to test
    /// for whitespace.
    /// </summary>
    public string Kat { get; set; } = string.Empty;
    public string Prep { get; set; } = string.Empty;
    public string Menge { get; set; } = string.Empty;
    public string PZN { get; set; } = string.Empty;
    public string Dos { get; set; } = string.Empty;
    public string ShortDos { get; set; } = string.Empty;
    public string LongDos { get; set; } = string.Empty;
    public string Einn { get; set; } = string.Empty;
    public string LinkDisplay { get; set; } = string.Empty;
    /// <summary>
    /// The accent is held as a hex color string, not as a brush.
    /// </summary>
    public string AccentColor { get; set; } = "#3A5A40";
    /// <summary>
    /// False for empty or whitespace text and for the category "Ordnungstherapie", compared trimmed
    /// and case-insensitive. For example, " ordnungstherapie " gives false, so that category is not
    /// shown as a heading.
    /// </summary>
    public bool HasKat => !string.IsNullOrWhiteSpace(Kat) && !string.Equals(Kat.Trim(), "Ordnungstherapie", StringComparison.OrdinalIgnoreCase);
    public bool HasMenge => !string.IsNullOrWhiteSpace(Menge);
    public bool HasPZN => !string.IsNullOrWhiteSpace(PZN);
    public bool HasDos => !string.IsNullOrWhiteSpace(Dos);
    public bool HasShortDos => !string.IsNullOrWhiteSpace(ShortDos);
    public bool HasLongDos => !string.IsNullOrWhiteSpace(LongDos);
    public bool HasQr => QrImageSource != null;
    /// <summary>
    /// A text link is shown only when there is no QR image, so the QR code and the text link never
    /// show together.
    /// </summary>
    public bool HasTextLink => !HasQr && !string.IsNullOrWhiteSpace(LinkDisplay);
    /// <summary>
    /// The right column is needed when it has a PZN, a short dosage or a QR code. Pack size and
    /// long dosage do not count toward it.
    /// </summary>
    public bool HasRightCol => HasPZN || HasShortDos || HasQr;
    public bool HasEinn => !string.IsNullOrWhiteSpace(Einn);
    /// <summary>
    /// Upper-cases the text using the current culture. The null check covers a Kat that was set to
    /// null after construction.
    /// </summary>
    public string KatUpper => Kat?.ToUpper() ?? "";
}

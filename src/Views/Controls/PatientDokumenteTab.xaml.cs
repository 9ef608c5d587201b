/*
 * Code-behind for a documents tab. It handles file drag-and-drop import and the color-tag menus on
 * document rows. Dragging shows or hides a drop-hint overlay, and dropped paths go to
 * PatientsViewModel.ImportDocumentFilesAsync. Color menus are built in code from
 * DocumentColorCategoryHelper each time they are needed. This happens both for the color-dot
 * button and when a row's context menu opens, so category changes show up without reloading.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using MediaBrush = System.Windows.Media.Brush;
using MessageBox = System.Windows.MessageBox;

namespace PraxismanagerV2.Views.Controls;

public partial class PatientDokumenteTab : System.Windows.Controls.UserControl
{
    public PatientDokumenteTab()
    {
        InitializeComponent();
    }

    // ─── Drag-and-Drop für Dokument-Import ────────────────────────────────

    private void DocsCard_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Copy is offered only if at least one dragged path exists as a file. Both branches set
        // Handled, so the chosen effect is the one that stays.
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            && e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files
            && files.Any(System.IO.File.Exists))
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
            DropHintOverlay.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            e.Effects = System.Windows.DragDropEffects.None;
            DropHintOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }
        e.Handled = true;
    }

    /// <summary>
    /// DragLeave also fires when moving between child elements of the card. The overlay is
    /// therefore hidden only when the pointer is on or past the card's edge.
    /// </summary>
    private void DocsCard_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        // Only hide when leaving the card completely (position outside card bounds)
        var pos = e.GetPosition(DocsCard);
        // For example, on a 400-wide card, X = 400 or X = 0 counts as outside, while X = 399 keeps
        // the overlay.
        if (pos.X <= 0 || pos.Y <= 0 || pos.X >= DocsCard.ActualWidth || pos.Y >= DocsCard.ActualHeight)
            DropHintOverlay.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// The overlay is hidden first so it disappears even when the drop carries no files.
    /// </summary>
    private async void DocsCard_Drop(object sender, System.Windows.DragEventArgs e)
    {
        DropHintOverlay.Visibility = System.Windows.Visibility.Collapsed;

        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        e.Handled = true;
        // If the DataContext is not the view model, the drop is still marked handled but nothing
        // is imported.
        if (this.DataContext is PatientsViewModel viewModel)
            await viewModel.ImportDocumentFilesAsync(files);
    }

    // ─── Farb-Punkt in der Dokumente-Liste ───────────────────────────────────

    /// <summary>Kontextmenü mit Farboptionen am Klick-Punkt holen (nur für das spezifische Dokument).</summary>
    private void BtnDocColorDot_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled first, so the click is stopped from bubbling further even if the checks
        // below bail out.
        e.Handled = true;
        if (sender is not Button btn || btn.Tag is not PatientNoteEntity doc) return;
        if (DataContext is not PatientsViewModel vm) return;

        // Popup-Menü direkt unter dem Farb-Punkt anzeigen
        var cm = new ContextMenu();
        // A new menu is built on every click, so it always reflects the current categories and the
        // document's current tag.
        PopulateColorMenuItems(cm.Items, doc, vm);
        cm.PlacementTarget = btn;
        cm.Placement       = PlacementMode.Bottom;
        cm.IsOpen          = true;
    }

    /// <summary>Root-Farbmenü beim Öffnen dynamisch befüllen (damit die Kategorieliste aktuell ist).</summary>
    private void RowContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu cm) return;
        // The menu's DataContext is the document of the row it belongs to. Menus without one are
        // ignored.
        if (cm.DataContext is not PatientNoteEntity doc) return;
        if (DataContext is not PatientsViewModel vm) return;

        foreach (var item in cm.Items)
        {
            if (item is MenuItem mi && mi.Name == "MenuColorTagRoot")
            {
                // Old entries are cleared before refilling, otherwise each opening would add the
                // list again.
                mi.Items.Clear();
                PopulateColorMenuItems(mi.Items, doc, vm);
                break;
            }
        }
    }

    private static void PopulateColorMenuItems(ItemCollection targetItems, PatientNoteEntity doc, PatientsViewModel vm)
    {
        foreach (var cat in DocumentColorCategoryHelper.GetCategories())
        {
            // Tags match categories ignoring case, so a stored tag in different case still gets
            // the check mark and bold text.
            bool isActive = string.Equals(doc.ColorTag, cat.Key, StringComparison.OrdinalIgnoreCase);

            var dot = new Ellipse
            {
                Width              = 11,
                Height             = 11,
                Fill               = cat.DotBrush,
                VerticalAlignment  = VerticalAlignment.Center,
            };

            var item = new MenuItem
            {
                Header     = isActive ? $"✓  {cat.Label}" : cat.Label,
                Icon       = dot,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal,
            };
            // The key is copied into a local so each item's handler sets its own category.
            var capturedKey = cat.Key;
            item.Click += async (_, _) => await vm.SetDocumentColorTagAsync(doc, capturedKey);
            targetItems.Add(item);
        }

        // The remove entry appears only for tagged documents. It clears the tag by passing an
        // empty string.
        if (doc.HasColorTag)
        {
            targetItems.Add(new Separator());
            var removeItem = new MenuItem { Header = "✕ Markierung entfernen" };
            removeItem.Click += async (_, _) => await vm.SetDocumentColorTagAsync(doc, string.Empty);
            targetItems.Add(removeItem);
        }

        // The settings entry is always added last, after a separator.
        targetItems.Add(new Separator());
        var settingsItem = new MenuItem { Header = "🎨 Kategorien & Farben anpassen…" };
        settingsItem.Click += (_, _) => vm.ShowColorCategoriesOverlayCommand.Execute(null);
        targetItems.Add(settingsItem);
    }
}

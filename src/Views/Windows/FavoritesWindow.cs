/*
 * Shows a borderless popup with six favorite tiles in a 3×2 grid, each slot holding the key of a
 * navigation page or nothing. ShowFor builds the page catalog from the main view model's visible
 * navigation items and keeps at most one window open. Slot keys come from FavoritesStore and are
 * saved back after every change in edit mode. Rebuild redraws all tiles in launch or edit form. A
 * click or keys 1–6 close the window and then navigate to the chosen page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels;
using TextBlock = System.Windows.Controls.TextBlock;
using ComboBox = System.Windows.Controls.ComboBox;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// v10.0.23 — Schwebende Favoriten-Tasten: sechs freie Slots (Tasten 1–6 / Mausklick),
    /// jeder Slot erhält im Bearbeiten-Modus per Auswahl die gewünschte Seite zugewiesen
    /// (fester, individueller Platz, kein automatisches Neu-Anordnen).
    /// </summary>
    public class FavoritesWindow : Window
    {
        /// <summary>
        /// The single open window; cleared by the Closed handler so the next ShowFor creates a new
        /// one.
        /// </summary>
        private static FavoritesWindow? _instance;
        private sealed record Entry(string Key, string Title, Type PageType, SymbolRegular? Symbol);

        /// <summary>
        /// Brings an open window to the front instead of opening a second one; shows nothing when
        /// no navigation item qualifies for the catalog.
        /// </summary>
        public static void ShowFor(Window owner, MainViewModel vm)
        {
            if (_instance != null) { _instance.Activate(); return; }
            var entries = BuildCatalog(vm);
            if (entries.Count == 0) return;
            _instance = new FavoritesWindow(owner, entries);
            _instance.Show();
        }

        /// <summary>
        /// Takes main and footer items that are NavigationViewItems, are visible and have a target
        /// page; the key is the page type's simple Name, the title falls back to that name, and the
        /// symbol is set only for a SymbolIcon.
        /// </summary>
        private static List<Entry> BuildCatalog(MainViewModel vm)
        {
            var list = new List<Entry>();
            foreach (var nav in vm.NavigationItems.Concat(vm.FooterNavigationItems).OfType<NavigationViewItem>())
            {
                if (nav.TargetPageType == null || nav.Visibility != Visibility.Visible) continue;
                var title = nav.Content?.ToString() ?? nav.TargetPageType.Name;
                SymbolRegular? symbol = (nav.Icon as SymbolIcon)?.Symbol;
                list.Add(new Entry(nav.TargetPageType.Name, title, nav.TargetPageType, symbol));
            }
            return list;
        }

        private readonly List<Entry> _catalog;
        /// <summary>
        /// One catalog key or null per slot; the slot index is the tile position and the key digit
        /// minus one.
        /// </summary>
        private readonly string?[] _slots;
        private readonly UniformGrid _grid = new() { Columns = 3, Rows = 2 };
        private readonly TextBlock _hint = new();
        private bool _editMode;
        /// <summary>
        /// Set by the first CloseSafe call so later calls do nothing.
        /// </summary>
        private bool _closing;

        private FavoritesWindow(Window owner, List<Entry> catalog)
        {
            _catalog = catalog;
            // Stale keys are cleared in memory only; they reach the store with the next Save from
            // a combo change.
            _slots = FavoritesStore.Load();
            // Belegungen entfernter/abgewählter Seiten leeren (Slot wird einfach wieder frei).
            for (int i = 0; i < _slots.Length; i++)
                if (_slots[i] != null && !_catalog.Any(c => c.Key == _slots[i])) _slots[i] = null;

            // Borderless and transparent so only the rounded card and its shadow show; the card's
            // 12-pixel margin leaves room for the shadow.
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.WidthAndHeight;

            var card = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(22),
                Margin = new Thickness(12),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35 }
            };
            // Resource references rather than fixed brushes, so the card follows theme changes
            // while open.
            card.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            var stack = new StackPanel();

            var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new TextBlock
            {
                Text = "Favoriten", FontSize = 20, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            header.Children.Add(title);
            var editBtn = new Wpf.Ui.Controls.Button
            {
                Width = 36, Height = 36, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(18), ToolTip = "Favoriten bearbeiten",
                Icon = new SymbolIcon(SymbolRegular.Edit24, 14, false),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Switching mode rebuilds every tile, because edit and launch tiles have different
            // content.
            editBtn.Click += (_, _) => { _editMode = !_editMode; Rebuild(); };
            Grid.SetColumn(editBtn, 1);
            header.Children.Add(editBtn);
            stack.Children.Add(header);

            stack.Children.Add(_grid);
            _hint.FontSize = 11.5;
            _hint.Margin = new Thickness(0, 12, 0, 0);
            _hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            stack.Children.Add(_hint);
            card.Child = stack;
            Content = card;

            // With no slot assigned, the window opens straight in edit mode.
            _editMode = _slots.All(s => s == null);
            Rebuild();
            // Losing focus, for example by clicking the owner window, closes the popup.
            Deactivated += (_, _) => CloseSafe();
            Closed += (_, _) => _instance = null;
            PreviewKeyDown += OnKey;
        }

        /// <summary>
        /// Escape, Deactivated and Launch all call this; the flag lets only the first call close,
        /// and any exception from Close is swallowed.
        /// </summary>
        private void CloseSafe()
        {
            if (_closing) return;
            _closing = true;
            try { Close(); } catch { }
        }

        /// <summary>
        /// Attached as PreviewKeyDown, so it runs before the focused child; Escape works in both
        /// modes, but slot keys only outside edit mode.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { CloseSafe(); e.Handled = true; return; }
            if (_editMode) return;
            // D1..D6 (oberhalb der Buchstaben) sowie Numpad 1..6 starten die Slots.
            int slot = e.Key >= Key.D1 && e.Key <= Key.D6 ? (int)e.Key - (int)Key.D1
                     : e.Key >= Key.NumPad1 && e.Key <= Key.NumPad6 ? (int)e.Key - (int)Key.NumPad1
                     : -1;
            if (slot >= 0)
            {
                Launch(slot);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Empty slots and keys missing from the catalog do nothing.
        /// </summary>
        private void Launch(int slot)
        {
            var key = _slots[slot];
            var entry = key == null ? null : _catalog.FirstOrDefault(c => c.Key == key);
            if (entry == null) return;
            // The page type is taken before closing, and the window closes before navigating; a
            // missing service skips navigation and any error is swallowed.
            var pageType = entry.PageType;
            CloseSafe();
            try
            {
                var nav = App.Services?.GetService(typeof(Wpf.Ui.INavigationService)) as Wpf.Ui.INavigationService;
                nav?.Navigate(pageType);
            }
            catch { }
        }

        private void Rebuild()
        {
            _grid.Children.Clear();
            // Tiles are recreated from scratch each time; the loop reads _slots at indices 0–5.
            for (int i = 0; i < 6; i++) _grid.Children.Add(BuildTile(i));
            _hint.Text = _editMode
                ? "Wähle pro Feld eine Seite aus. Änderungen werden sofort gespeichert. Mit dem Stift-Symbol kehrst du zurück."
                : "Klick oder Taste 1–6 startet den Favoriten. Mit dem Stift-Symbol änderst du die Belegung.";
        }

        /// <summary>
        /// Builds one of three tile forms: a page picker in edit mode, a clickable tile for an
        /// assigned slot, or a "leer" placeholder.
        /// </summary>
        private FrameworkElement BuildTile(int index)
        {
            var assigned = _slots[index] == null ? null : _catalog.FirstOrDefault(c => c.Key == _slots[index]);
            var tile = new Border
            {
                Width = 150, Height = 110, Margin = new Thickness(6),
                CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
                Cursor = _editMode ? Cursors.Arrow : assigned != null ? Cursors.Hand : Cursors.Arrow
            };
            tile.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            tile.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var keyLabel = new TextBlock
            {
                Text = (index + 1).ToString(), FontSize = 11, Opacity = .6,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
            };
            keyLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

            if (_editMode)
            {
                inner.Children.Add(keyLabel);
                var combo = new ComboBox { Width = 130, FontSize = 12 };
                // Item 0 is the empty choice, so catalog entry i sits at item i+1; the second
                // catalog entry is item 2.
                combo.Items.Add("— leer —");
                foreach (var c in _catalog) combo.Items.Add(c.Title);
                // Set before the handler is attached, so the initial selection does not save.
                combo.SelectedIndex = assigned != null ? _catalog.IndexOf(assigned!) + 1 : 0;
                combo.SelectionChanged += (_, _) =>
                {
                    int sel = combo.SelectedIndex;
                    // sel ≤ 0 covers both no selection (−1) and the empty choice; the whole array
                    // is saved on every change.
                    _slots[index] = sel <= 0 ? null : _catalog[sel - 1].Key;
                    FavoritesStore.Save(_slots);
                };
                inner.Children.Add(combo);
            }
            else if (assigned != null)
            {
                inner.Children.Add(keyLabel);
                // Only entries whose navigation icon was a SymbolIcon get an icon.
                if (assigned.Symbol is SymbolRegular sym)
                {
                    var icon = new SymbolIcon(sym, 14, false)
                    {
                        FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center
                    };
                    icon.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
                    inner.Children.Add(icon);
                }
                var name = new TextBlock
                {
                    Text = assigned.Title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(8, 6, 8, 0)
                };
                name.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                inner.Children.Add(name);
                // Hover highlight; only assigned tiles outside edit mode react to the mouse.
                tile.MouseEnter += (_, _) => tile.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
                tile.MouseLeave += (_, _) => tile.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
                tile.MouseLeftButtonUp += (_, _) => Launch(index);
            }
            else
            {
                inner.Children.Add(keyLabel);
                var empty = new TextBlock
                    { Text = "leer", FontSize = 12, Opacity = .6, HorizontalAlignment = HorizontalAlignment.Center };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                inner.Children.Add(empty);
            }

            tile.Child = inner;
            return tile;
        }
    }
}

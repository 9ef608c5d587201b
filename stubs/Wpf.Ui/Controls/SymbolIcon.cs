// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// An icon named by <see cref="SymbolRegular"/>. It draws a plain Unicode sign that fits the
/// name (the real icon font is not part of this stand-in), the same whether filled or not.
/// </summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new FrameworkPropertyMetadata(SymbolRegular.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(SymbolIcon),
            new FrameworkPropertyMetadata(14.0, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure));

    // Checked in order, first match wins: the name without its size digits starts with the key.
    private static readonly (string Key, string Glyph)[] Glyphs =
    [
        ("Add", "+"), ("AlertOn", "\U0001F514"), ("Alert", "\U0001F514"),
        ("ArrowUndo", "\u21B6"), ("ArrowRedo", "\u21B7"), ("ArrowUp", "\u2191"), ("ArrowSort", "\u21C5"),
        ("ArrowSwap", "\u21C4"), ("ArrowCollapse", "\u2199"), ("ArrowExpand", "\u2197"),
        ("ArrowSync", "\u27F3"), ("ArrowCounterclockwise", "\u27F2"), ("Sync", "\u27F3"),
        ("CheckmarkCircle", "\u2714"), ("Checkmark", "\u2713"), ("DismissCircle", "\u2716"), ("Dismiss", "\u2715"),
        ("ErrorCircle", "\u26D4"), ("Warning", "\u26A0"), ("Info", "\u2139"),
        ("Delete", "\U0001F5D1"), ("EyeOff", "\u25CC"), ("Eye", "\U0001F441"),
        ("Lock", "\U0001F512"), ("Password", "\U0001F512"), ("Key", "\U0001F511"), ("Shield", "\U0001F6E1"),
        ("Person", "\U0001F464"), ("People", "\U0001F465"), ("Calendar", "\U0001F4C5"),
        ("Folder", "\U0001F4C1"), ("Document", "\U0001F4C4"), ("Receipt", "\U0001F9FE"), ("Form", "\U0001F4CB"),
        ("Note", "\U0001F4DD"), ("Clipboard", "\U0001F4CB"), ("Mail", "\u2709"), ("Send", "\u27A4"),
        ("Phone", "\u260E"), ("Settings", "\u2699"), ("Wrench", "\U0001F527"), ("Home", "\u2302"),
        ("Cloud", "\u2601"), ("Save", "\U0001F4BE"), ("Print", "\U0001F5B6"), ("Star", "\u2605"),
        ("Clock", "\U0001F552"), ("Timer", "\u23F1"), ("Copy", "\u29C9"), ("Edit", "\u270E"), ("Link", "\U0001F517"),
        ("Money", "\u20AC"), ("Wallet", "\u20AC"), ("CreditCard", "\U0001F4B3"), ("Calculator", "\u2211"),
        ("Globe", "\U0001F310"), ("Chat", "\U0001F4AC"), ("Image", "\U0001F5BC"), ("Flag", "\u2691"),
        ("Tag", "\U0001F3F7"), ("Ticket", "\U0001F3AB"), ("Pill", "\U0001F48A"), ("Video", "\U0001F3A5"),
        ("Sparkle", "\u2728"), ("TextAlign", "\u2261"), ("ListBar", "\u2261"), ("TaskList", "\u2611"),
        ("Book", "\U0001F4D6"), ("Archive", "\U0001F5C4"), ("Chart", "\U0001F4CA"),
    ];

    public SymbolIcon()
    {
    }

    public SymbolIcon(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    /// <summary>
    /// The filled argument is ignored in this stub, unlike Wpf.Ui, whose SymbolIcon keeps it as
    /// Filled and then draws the filled form of the symbol.
    /// </summary>
    public SymbolIcon(SymbolRegular symbol, double fontSize, bool filled = false)
    {
        Symbol = symbol;
        FontSize = fontSize;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    protected override UIElement InitializeChildren()
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI Emoji"),
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Symbol)) { Source = this, Converter = GlyphConverter.Instance });
        text.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(FontSize)) { Source = this });
        text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        return text;
    }

    internal static string GlyphOf(SymbolRegular symbol)
    {
        var name = symbol.ToString().TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        foreach (var (key, glyph) in Glyphs)
        {
            if (name.StartsWith(key, StringComparison.Ordinal))
                return glyph;
        }
        // A name that matches no key draws a bullet and Empty draws nothing here, while Wpf.Ui
        // draws each symbol's own glyph from its icon font.
        return symbol == SymbolRegular.Empty ? string.Empty : "\u2022";
    }

    private sealed class GlyphConverter : IValueConverter
    {
        public static readonly GlyphConverter Instance = new();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is SymbolRegular symbol ? GlyphOf(symbol) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
